using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using OcrCardAll.User;
using OcrService;
using Xunit;

namespace OcrCardAll.Tests
{
    /// <summary>Password login, session restore and sync, and the rank/coin values the purchase gates read (J5, J9, J12, J29).</summary>
    public class AccountTests
    {
        public AccountTests() { TestEnv.Ensure(); }

        /// <summary>The login dialog's way: clear the stored cookie, then GetHttplogin with the index_do.php URL.</summary>
        static string Login(string user, string pwd)
        {
            // Cleared first, so the checks see only what this login stored.
            Data.UpJmconfig("cookie", "");
            return Http2Web.GetHttplogin(Data.siteurl + "user/index_do.php?fmdo=login&dopost=login&gourl=&userid=" + user + "&pwd=" + pwd);
        }

        [Fact]
        public void PasswordLoginStoresSessionAndAvatar()
        {
            string cookie = Login("vip", "secret");

            Assert.True(GetCookie.IsCookie(cookie));
            Assert.Equal(cookie, Data.Readjson("cookie"));
            Assert.Equal(cookie, Data.Cookie());
            Assert.Equal(21, Data.Rank());
            Assert.Equal(100, Data.Money());
            Assert.True(Data.Mkey().Length >= 10);
            Assert.True(File.Exists(Data.SetFaceName(Cache.GetCache("ieface"))));
        }

        [Fact]
        public void WrongPasswordLeavesUserLoggedOut()
        {
            // An empty string is what a refused login gives back, and no cookie is kept.
            Assert.Equal("", Login("vip", "wrong"));
            Assert.False(GetCookie.IsCookie(Data.Cookie()));
        }

        [Fact]
        public void LoginGetsNothingWhenServiceDoesNotAnswer()
        {
            Data.UpJmconfig("cookie", "");
            // A free port with nothing listening, so the request fails instead of getting an
            // answer.
            string dead = "http://127.0.0.1:" + OcrServer.FreeTcpPort() + "/user/index_do.php?fmdo=login&dopost=login&gourl=&userid=vip&pwd=secret";

            Assert.Equal("", Http2Web.GetHttplogin(dead));
            Assert.Equal("", Data.Readjson("cookie"));
        }

        [Fact]
        public void SyncReadsServerRankAndCoins()
        {
            string cookie = Login("vip", "secret");
            TestEnv.Server.AddCoins("vip", 3);
            // Read back from the server rather than computed, because other tests also add coins
            // to vip.
            int coins = TestEnv.Server.GetCoins("vip");

            string[] info = GetCookie.UserIfoArray(Data.Cookie());

            Assert.Equal("21", info[3]);
            Assert.Equal(coins, Data.Money());
            Assert.Equal("vip", Data.Uname());
            Assert.Equal("45", Cache.GetCache("remainDays"));
            Assert.Equal(cookie, Data.Cookie());
        }

        [Fact]
        public void StaleCookieCountsAsLoggedOut()
        {
            // well formed, but the service does not know it: {"login":"not"}
            string[] info = GetCookie.UserIfoArray("DedeUserID=1001;DedeUserID__ckMd5=00000000000000000000000000000000");

            Assert.NotNull(info);
            Assert.True(Data.DataStingToint(info[3]) < 8); // the start-up check then clears the session
        }

        [Theory]
        [InlineData("a/zxkf.html?")]              // a web page, not JSON
        [InlineData("user/PcApp/userifo.php?")]   // JSON without the user keys
        public void UnexpectedUserInfoAnswerMeansNoUserInfo(string answeredBy)
        {
            string site = Data.siteurl;
            // Points the user-info request at an answer of the wrong shape. siteurl is static and
            // shared, so it is put back in finally.
            Data.siteurl = site + answeredBy;
            try { Assert.Null(GetCookie.UserIfoArray("DedeUserID=1001;DedeUserID__ckMd5=00000000000000000000000000000000")); }
            finally { Data.siteurl = site; }
        }

        [Fact]
        public async Task UploadsGiveTheirConnectionBack()
        {
            Login("vip", "secret");
            var point = ServicePointManager.FindServicePoint(new Uri(Data.ossurl));
            int limit = point.ConnectionLimit;
            point.ConnectionLimit = 1; // an upload that keeps its connection stalls the next request
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    string jpg = Path.Combine(TestEnv.Root, "upload" + i + ".jpg"), name = Http2Web.SetJpgName("idcardfront", 60 + i) + ".jpg";
                    // Only the JPEG start and end markers. The upload does not look at the
                    // picture.
                    File.WriteAllBytes(jpg, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                    var upload = Task.Run(() => Http2Web.HttpRequest_Alioss(jpg, name));
                    // Bounded at 20 seconds: if the first upload kept the single connection, the
                    // second would hang here instead of finishing.
                    Assert.Same(upload, await Task.WhenAny(upload, Task.Delay(20000)));
                    Assert.Equal("", await upload);
                }
            }
            finally { point.ConnectionLimit = limit; }
        }

        [Fact]
        public void NoCookieMeansNoUserInfo()
        {
            // Both an empty cookie and one without the ckMd5 part give null, not an array.
            Assert.Null(GetCookie.UserIfoArray(""));
            Assert.Null(GetCookie.UserIfoArray("DedeUserID=1001"));
        }
    }
}
