using System;
using System.Linq;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.Tests
{
    /// <summary>The rules the account, update and error-log jobs rest on.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Calling Ensure runs TestEnv's static constructor, so the service address and data folder
        /// are set before any Data member is first touched.
        /// </summary>
        public RulesTests() { TestEnv.Ensure(); }

        [Theory]
        [InlineData("", 0)]
        [InlineData(null, 0)]
        [InlineData("0", 0)]
        [InlineData("21", 21)]
        public void RankAndCoinTextBecomesNumber(string text, int number)
        {
            // Empty, null and "0" all give 0, so a missing rank or coin value reads as zero rather
            // than throwing.
            Assert.Equal(number, Data.DataStingToint(text));
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("ckMd5=abc", false)]                       // too short
        [InlineData("DedeUserID=1001;session=abcdef", false)]  // no ckMd5
        [InlineData("DedeUserID=1001;DedeUserID__ckMd5=abc", true)]
        public void CookieNeedsLengthAndCkMd5(string cookie, bool ok)
        {
            // A cookie passes only with both enough length and a ckMd5 part; each failing row
            // lacks exactly one of them.
            Assert.Equal(ok, GetCookie.IsCookie(cookie));
        }

        [Fact]
        public void SessionValuesFallBackToJmconfig()
        {
            string rank = Cache.GetCache("rank"), cookie = Cache.GetCache("cookie");
            string fileRank = Data.Readjson("rank"), fileCookie = Data.Readjson("cookie");
            // The cached and jmconfig values saved above are put back in finally, because every
            // test in the run shares one data folder.
            try
            {
                Data.UpJmconfig("rank", "21");
                Data.UpJmconfig("cookie", "DedeUserID=1001;DedeUserID__ckMd5=fromfile");

                Cache.UpdateContent("rank", "");
                Assert.Equal(21, Data.Rank());
                // A cached rank is taken only from two characters up, so "8" falls back to the
                // file's 21 while "20" wins.
                Cache.UpdateContent("rank", "8");   // one character: the file wins
                Assert.Equal(21, Data.Rank());
                Cache.UpdateContent("rank", "20");
                Assert.Equal(20, Data.Rank());

                Cache.UpdateContent("cookie", "");
                Assert.Equal("DedeUserID=1001;DedeUserID__ckMd5=fromfile", Data.Cookie());
                Cache.UpdateContent("cookie", "DedeUserID=1002;DedeUserID__ckMd5=cached");
                Assert.Equal("DedeUserID=1002;DedeUserID__ckMd5=cached", Data.Cookie());
            }
            finally
            {
                Cache.UpdateContent("rank", rank);
                Cache.UpdateContent("cookie", cookie);
                Data.UpJmconfig("rank", fileRank);
                Data.UpJmconfig("cookie", fileCookie);
            }
        }

        [Fact]
        public void EmptyUpdateAnswerOffersAndWarnsNothing()
        {
            Assert.Equal("", Http2Web.JsonToStr("", "isup"));
            // With no update answer, webtime is empty and must count as a good clock, so an
            // unreachable service raises no warning.
            Assert.True(MainClass.IsLocalTimestampOk(Http2Web.GetValue("", "webtime=", ",")));
        }

        [Fact]
        public void ClockWarningAfterTenMinutes()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // 590 seconds passes and 700 fails on either side, so the ten-minute limit (600 s)
            // holds both ways.
            Assert.True(MainClass.IsLocalTimestampOk((now - 590).ToString()));
            Assert.False(MainClass.IsLocalTimestampOk((now - 700).ToString()));
            Assert.False(MainClass.IsLocalTimestampOk((now + 700).ToString()));
        }

        [Fact]
        public void OnlyLongBase64IsTakenForAnImage()
        {
            // 600 bytes give 800 base64 characters; its first 400 are refused, so a short field
            // value is not taken for an image.
            string image = Convert.ToBase64String(Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray());

            Assert.True(MainClass.IsBase64Formatted(image));
            Assert.False(MainClass.IsBase64Formatted(image.Substring(0, 400)));      // short field value
            Assert.False(MainClass.IsBase64Formatted("#" + image.Substring(1)));     // not base64
        }

        [Fact]
        public void ErrorIsReportedOncePerCallChain()
        {
            var ex = new InvalidOperationException("testsA");

            Assert.Contains("errlog:System.InvalidOperationException: testsA", MainClass.GetErrLog("first", ex));
            // The same exception yields an empty log the second time, so one rethrown up several
            // frames is reported once.
            Assert.Equal("", MainClass.GetErrLog("again", ex));
        }
    }
}
