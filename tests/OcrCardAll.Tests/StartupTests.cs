using System;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.XSSF.UserModel;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.Tests
{
    /// <summary>Config and face name, DLL check, error log, update check, formats menu and invoice Excel append (jobs J1, J2, J3, J6, J8, J33).</summary>
    public class StartupTests
    {
        public StartupTests() { TestEnv.Ensure(); }

        [Fact]
        public void ErrorLogWritesDayFileAndReportsToService()
        {
            // The GUID keeps this line apart from anything else written to the same day file.
            string line = "testsA error " + Guid.NewGuid().ToString("N");
            MainClass.WriteLog(line + "\r\nsecond line");

            // One folder per month, holding one file per day of the month.
            string file = Path.Combine(Data.MyDocPath(), "log", "OperationLog", DateTime.Now.ToString("yyyyMM"), "log" + DateTime.Now.ToString("dd") + ".log");
            string text = File.ReadAllText(file);
            Assert.Contains("---" + line, text);
            // Only the first line of the message follows the "---" marker.
            Assert.DoesNotContain("second line", text);

            // the stand-in may record the report a little after it answers
            Func<System.Collections.Generic.Dictionary<string, string>, bool> ours = d => d.ContainsKey("v") && d["v"].Contains(line);
            // At most 50 tries of 100 ms, about five seconds, before Single fails.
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
                // Without this the cached answer would be returned and no request would reach the
                // service.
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
            // A file present but below the wanted version is refused; a missing file gives false
            // rather than an exception.
            Assert.False(MainClass.IsVersionValid(magick, "99.0.0"));
            Assert.False(MainClass.IsVersionValid("NoSuch.dll", "1.0"));
        }

        [Fact]
        public void ConfigIsReadFromTheProgramFolderWhateverTheWorkingFolder()
        {
            string cwd = Directory.GetCurrentDirectory();
            string other = Path.Combine(TestEnv.Root, "otherwd");
            Directory.CreateDirectory(other);
            // This config in the working folder must be ignored; servername still comes from the
            // program folder.
            File.WriteAllText(Path.Combine(other, "config_card.json"), "{\"servername\":\"other\",\"titleindex\":\"0\",\"sheetname\":\"other\"}");
            try
            {
                Directory.SetCurrentDirectory(other);
                Assert.Equal("ocrcardall", Data.ReadConfigjsonArr()["servername"]);
            }
            finally { Directory.SetCurrentDirectory(cwd); }
        }

        [Fact]
        public void FaceNameKeepsShortNamesWhole()
        {
            // a two-character sheet name gives "ocr_发票face", 9 characters once the "_" is gone
            Assert.Equal(Path.Combine(Data.MyDocPath(), "face", "ocr发票face.png"), Data.SetFaceName("ocr_发票face"));
        }

        [Fact]
        public void InvoiceAppendedToAWorkbookSavedUncompressedIsWholeAfterwards()
        {
            // a workbook another program saved without compression, so the rewrite comes out shorter
            string path = Path.Combine(TestEnv.Root, "invoice.xlsx");
            var old = new XSSFWorkbook();
            old.CreateSheet("发票信息").CreateRow(0).CreateCell(0).SetCellValue("发票号码");
            old.CreateSheet("商品信息").CreateRow(0).CreateCell(0).SetCellValue("名称");
            var ms = new MemoryStream();
            old.Write(ms);
            using (var zin = new ZipInputStream(new MemoryStream(ms.ToArray())))
            using (var zout = new ZipOutputStream(File.Create(path)))
            {
                // Level 0 stores entries uncompressed, so the file is longer than what the append
                // writes; any leftover tail would make the reopen below fail.
                zout.SetLevel(0);
                for (ZipEntry e; (e = zin.GetNextEntry()) != null;) { zout.PutNextEntry(new ZipEntry(e.Name)); zin.CopyTo(zout); }
            }

            // Under key "k", fpword fills the first sheet and goods the second, each value placed
            // in row 1 beneath the matching header in row 0.
            NpoiClass.InBdFpData2ExcelV20(path, "{\"k\":{\"fpword\":{\"发票号码\":\"No1\"},\"goods\":[{\"名称\":\"笔\"}]}}", "k");

            var wb = new XSSFWorkbook(path);
            Assert.Equal("No1", wb.GetSheetAt(0).GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("笔", wb.GetSheetAt(1).GetRow(1).GetCell(0).StringCellValue);
        }

        [Fact]
        public void FormatsMenuNamesFormatCodes()
        {
            // Dropping the cached menu makes the lookups load it afresh and cache it again.
            Cache.Delkey("caiduanjson");

            Assert.Equal("身份证正面", CaiDuanObject.GetFormatDisplayName("idcardfront"));
            Assert.Equal("火车票", CaiDuanObject.GetFormatDisplayName("train_ticket"));
            // An unknown code comes back unchanged; only an empty one becomes "未知".
            Assert.Equal("no_such_format", CaiDuanObject.GetFormatDisplayName("no_such_format"));
            Assert.Equal("未知", CaiDuanObject.GetFormatDisplayName(""));
            Assert.Contains("billArr", Cache.GetCache("caiduanjson"));
        }
    }
}
