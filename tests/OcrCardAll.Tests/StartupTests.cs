using System;
using System.IO;
using System.Linq;
using System.Threading;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.Tests
{
    /// <summary>DLL check, error log, update check and formats menu (jobs J2, J3, J6, J8).</summary>
    public class StartupTests
    {
        public StartupTests() { TestEnv.Ensure(); }

        [Fact]
        public void ErrorLogWritesDayFileAndReportsToService()
        {
            string line = "testsA error " + Guid.NewGuid().ToString("N");
            MainClass.WriteLog(line + "\r\nsecond line");

            string file = Path.Combine(Data.MyDocPath(), "log", "OperationLog", DateTime.Now.ToString("yyyyMM"), "log" + DateTime.Now.ToString("dd") + ".log");
            string text = File.ReadAllText(file);
            Assert.Contains("---" + line, text);
            Assert.DoesNotContain("second line", text);

            // the report is posted without reading the answer, so the stand-in may get it a little later
            Func<System.Collections.Generic.Dictionary<string, string>, bool> ours = d => d.ContainsKey("v") && d["v"].Contains(line);
            for (int i = 0; i < 50 && !TestEnv.Server.ErrLogs.Any(ours); i++) Thread.Sleep(100);
            var sent = TestEnv.Server.ErrLogs.Single(ours);
            Assert.Equal(Data.Value, sent["value"]);
        }

        [Fact]
        public void UpdateCheckReadsOfferAndServerTime()
        {
            TestEnv.Server.NewerVersion = "99.0.0.0";
            try
            {
                Cache.Delkey("HttpCoun"); // Setuptime asks once per process
                string soft = GetCookie.Setuptime();

                Assert.Equal("true", Http2Web.JsonToStr(soft, "isup"));
                Assert.Contains("99.0.0.0", Http2Web.JsonToStr(soft, "UpdateStr"));
                string webtime = Http2Web.GetValue(soft, "webtime=", ",");
                Assert.True(long.Parse(webtime) > 0);
                Assert.True(MainClass.IsLocalTimestampOk(webtime));
                Assert.Equal(soft, GetCookie.Setuptime()); // cached for the process
            }
            finally
            {
                TestEnv.Server.NewerVersion = null;
                Cache.Delkey("HttpCoun");
            }
        }

        [Fact]
        public void DllCheckWantsFileAtLeastTargetVersion()
        {
            // the test host's own folder is the base directory, so the DLL is named by its full path
            string magick = Path.Combine(Directory.GetCurrentDirectory(), "Magick.NET-Q8-AnyCPU.dll");
            Assert.True(MainClass.IsVersionValid(magick, "14.17.2"));
            Assert.False(MainClass.IsVersionValid(magick, "99.0.0"));
            Assert.False(MainClass.IsVersionValid("NoSuch.dll", "1.0"));
        }

        [Fact]
        public void FormatsMenuNamesFormatCodes()
        {
            Cache.Delkey("caiduanjson");

            Assert.Equal("身份证正面", CaiDuanObject.GetFormatDisplayName("idcardfront"));
            Assert.Equal("火车票", CaiDuanObject.GetFormatDisplayName("train_ticket"));
            Assert.Equal("no_such_format", CaiDuanObject.GetFormatDisplayName("no_such_format"));
            Assert.Equal("未知", CaiDuanObject.GetFormatDisplayName(""));
            Assert.Contains("billArr", Cache.GetCache("caiduanjson"));
        }
    }
}
