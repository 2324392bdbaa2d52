using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.Tests
{
    /// <summary>识别记录: the local index of recognition tasks, its caches, and the task service behind it.</summary>
    public class OcrRecordTests
    {
        public OcrRecordTests()
        {
            TestEnv.Ensure();
            // Each test instance sets the database file and makes sure the index table exists
            // before using it.
            SQLiteCalss.SetDataFileName();
            SQLiteCalss.CreateLocalOcrIndexTable();
        }

        private static void Upsert(string id, string localPath, string serverTime, string status, int progress,
            string errorInfo = "", string beizhu = "")
        {
            // Batch b1, format idcardfront and jpgurl "jpg/" plus the id are fixed. Only the
            // fields these tests check vary.
            SQLiteCalss.UpsertLocalOcrIndex(id, localPath, null, null, serverTime, null, 0, status, "b1", "idcardfront", "jpg/" + id,
                errorInfo, progress, 0, beizhu, null);
        }

        private static string Ago(double hours)
        {
            // Local time in the stored form. For example, Ago(3) is three hours before now.
            return DateTime.Now.AddHours(-hours).ToString("yyyy-MM-dd HH:mm:ss");
        }

        [Theory]
        [InlineData("", "xyz", "xyz")]   // the records window saves the server's error as beizhu
        [InlineData("abc", "", "abc")]
        public void RecordShowsTheSavedError(string errorInfo, string beizhu, string shown)
        {
            Upsert("71", null, Ago(0), "failed", 0, errorInfo, beizhu);
            // ErrorInfo is errorInfo when it is set, and beizhu otherwise.
            Assert.Equal(shown, SQLiteCalss.GetLocalOcrIndex("71").ErrorInfo);
            SQLiteCalss.DeleteLocalOcrIndex("71");
        }

        [Fact]
        public void RecordIsUpdatedMarkedAndRemoved()
        {
            SQLiteCalss.ClearLocalOcrIndex();
            Upsert("9", "/data/json/9.json", Ago(0), "processing", 50);
            Upsert("9", "/data/json/9.json", Ago(0), "completed", 100);   // a sync passes the recorded path back
            Upsert("10", null, Ago(0), "pending", 0);

            // The second upsert of 9 replaced the first: one row per id, holding the later fields.
            var rec = SQLiteCalss.GetLocalOcrIndex("9");
            Assert.Equal("/data/json/9.json", rec.LocalPath);
            Assert.Equal("completed", rec.Status);
            Assert.Equal(100, rec.Progress);
            Assert.False(rec.IsImported);
            Assert.Equal(new[] { "10", "9" }, SQLiteCalss.GetAllLocalOcrIndex().Select(r => r.Ocrid));

            SQLiteCalss.MarkLocalOcrImported("9");
            rec = SQLiteCalss.GetLocalOcrIndex("9");
            Assert.True(rec.IsImported);
            Assert.False(string.IsNullOrEmpty(rec.ImportedTime));

            SQLiteCalss.DeleteLocalOcrIndex("9");
            Assert.Null(SQLiteCalss.GetLocalOcrIndex("9"));
            SQLiteCalss.ClearLocalOcrIndex();
            Assert.Empty(SQLiteCalss.GetAllLocalOcrIndex());
        }

        [Fact]
        public void OnlyOldUnfinishedRecordsExpire()
        {
            SQLiteCalss.ClearLocalOcrIndex();
            Upsert("81", null, Ago(3), "failed", 0);
            Upsert("82", null, Ago(3), "pending", 0);
            Upsert("83", null, Ago(3), "completed", 100);
            Upsert("84", null, Ago(0.5), "failed", 0);

            // Cut-off is 2 hours. Only 81 (failed) and 82 (pending), both 3 hours old, go. 83 is
            // completed, and 84 is half an hour old.
            Assert.Equal(2, SQLiteCalss.DeleteExpiredNonSuccessRecords(2));
            Assert.Equal(new[] { "84", "83" }, SQLiteCalss.GetAllLocalOcrIndex().Select(r => r.Ocrid));
            SQLiteCalss.ClearLocalOcrIndex();
        }

        [Fact]
        public void DownloadedFileIsFoundOnlyWhileOnDisk()
        {
            // Digits only, varied by clock ticks, so repeated runs don't hit each other's cached
            // files.
            string id = "9" + DateTime.Now.Ticks % 100000;
            string file = Path.Combine(LocalOcrFileCache.Dir, id + ".json");
            File.WriteAllText(file, "{}");

            LocalOcrFileCache.Mark(id, file);
            Assert.True(LocalOcrFileCache.Contains(id));
            Assert.Equal(file, LocalOcrFileCache.GetLocalPath(id));
            // The cache keeps an index file of "id<TAB>path" lines next to the files.
            Assert.Contains(id + "\t" + file, File.ReadAllLines(Path.Combine(LocalOcrFileCache.Dir, "_index.txt")));

            File.Delete(file);
            // Contains also needs the file on disk. An index entry alone is not enough.
            Assert.False(LocalOcrFileCache.Contains(id));
            Assert.Null(LocalOcrFileCache.GetLocalPath(id));

            File.WriteAllText(file, "{}");
            // Remove drops the entry even while the file is still there.
            LocalOcrFileCache.Remove(id);
            Assert.False(LocalOcrFileCache.Contains(id));

            LocalOcrFileCache.Mark(id, file);
            LocalOcrFileCache.Reset();
            Assert.False(LocalOcrFileCache.Contains(id));
            // Reset removes the index file as well.
            Assert.False(File.Exists(Path.Combine(LocalOcrFileCache.Dir, "_index.txt")));
        }

        [Fact]
        public void ExitCleanUpDeletesOnlyRecognisedImages()
        {
            // Random names keep these files apart from others in the shared JmOcrFile folder and
            // status list.
            string done = "exit_done_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string wait = "exit_wait_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string doneJpg = Path.Combine(Data.JmOcrFile(), done + ".jpg"), waitJpg = Path.Combine(Data.JmOcrFile(), wait + ".jpg");
            Directory.CreateDirectory(Data.JmOcrFile());
            File.WriteAllText(doneJpg, "x");
            File.WriteAllText(waitJpg, "x");
            OcrStatusManager.SaveOcrStatus(new List<ImageOcrStatus>
            {
                new ImageOcrStatus { FileName = done, Pathname = "/src/" + done + ".jpg", LastModified = "2025-01-06 10:00:00", IsRecognized = true },
                new ImageOcrStatus { FileName = wait, Pathname = "/src/" + wait + ".jpg", LastModified = "2025-01-06 10:00:00", IsRecognized = false },
            });

            // Deletes the local copies of recognised images and drops them from the saved status
            // list. Waiting ones stay.
            OcrStatusManager.DeleteFileOK();

            Assert.False(File.Exists(doneJpg));
            Assert.True(File.Exists(waitJpg));
            Assert.Equal(new[] { wait }, OcrStatusManager.LoadOcrStatus().Select(s => s.FileName));
            // The waiting image still maps back to its source path.
            Assert.Equal("/src/" + wait + ".jpg", OcrStatusManager.GetOcrPathname(waitJpg));
        }

        [Theory]
        [InlineData("[{\"id\":1},{\"id\":2}]", typeof(List<Dictionary<string, object>>))]
        [InlineData("[1,\"a\"]", typeof(List<object>))]
        [InlineData("12", typeof(int))]
        [InlineData("5000000000", typeof(long))]
        [InlineData("0.5", typeof(double))]
        [InlineData("true", typeof(bool))]
        [InlineData("\"\\u4e2d\\\"x\"", typeof(string))]
        public void TaskJsonValuesGetTheirTypes(string value, Type type)
        {
            // Spaces around the colon and comma, and the trailing null, are part of the input.
            // 5000000000 is above int.MaxValue, so it must come back as long.
            var root = (Dictionary<string, object>)SimpleJsonParser.Parse("{ \"v\" : " + value + " , \"w\":null}");
            Assert.IsType(type, root["v"]);
            Assert.Null(root["w"]);
            if (type == typeof(string)) Assert.Equal("中\"x", root["v"]);
        }

        /// <summary>A task service request as OcrTaskManager makes it (GET with the cookie, parsed by SimpleJsonParser).</summary>
        private static Dictionary<string, object> Tasks(string query)
        {
            // Waits on the app's own throttle, so these calls keep to its request rate.
            GetCookie.ApiThrottle.Wait();
            string json = GetCookie.HttpReturn(Data.get_tasksUrl + "?" + query + "&time=" + DateTimeOffset.Now.ToUnixTimeMilliseconds(), Data.Cookie());
            return (Dictionary<string, object>)SimpleJsonParser.Parse(json);
        }

        [Fact]
        public void FailedTaskIsSyncedRetriedAndDeleted()
        {
            RecognitionTests.LogIn();
            // never uploaded, so the recognition fails
            string name = Http2Web.SetJpgName("idcardfront", 90);
            // One name submitted, so exactly one task id.
            int id = OcrBatchProcessor.GetTaskIds(RecognitionTests.Submit(new List<string> { name })).Single();
            Assert.Equal("failed", (string)RecognitionTests.PollUntilFinal(id)["status"]);

            var max = Tasks("getmaxid=ok&format=idcardfront");
            // The highest id for this format is at least this task's.
            Assert.True(Convert.ToInt32(max["max_id"]) >= id);

            // incremental sync (SyncIncremental): the task goes into the local index with its error as beizhu
            var page = Tasks("getfiledata=ok&filetype=json&format=idcardfront&page=1&limit=50&minid=" + (id - 1));
            // minid of id - 1 keeps this task on the page.
            var t = ((List<Dictionary<string, object>>)page["list"]).Single(x => Convert.ToInt32(x["id"]) == id);
            SQLiteCalss.UpsertLocalOcrIndex(id.ToString(), null, null, null, (string)t["created_at"], null, 0, (string)t["status"],
                (string)t["batch_id"], "idcardfront", (string)t["jpgurl"], "", Convert.ToInt32(t["progress"]), 0, (string)t["errorinfo"], null);
            var rec = SQLiteCalss.GetLocalOcrIndex(id.ToString());
            Assert.Equal("failed", rec.Status);
            Assert.Equal(name, rec.JpgUrl);
            Assert.Contains("图片不存在", rec.ErrorInfo);

            // retry (RetryTask) is accepted with code > 0
            Assert.True(Convert.ToInt32(Tasks("ocrid=" + id + "&progress=1&retryCount=0")["code"]) > 0);

            // delete (DeleteRemote) then the local record
            Assert.True(Convert.ToInt32(Tasks("deleteid=" + id + "&deletesql=1")["code"]) > 0);
            SQLiteCalss.DeleteLocalOcrIndex(id.ToString());
            Assert.Null(SQLiteCalss.GetLocalOcrIndex(id.ToString()));
            // Once deleted, the service answers a status request for the task with code 404.
            Assert.Equal(404, Convert.ToInt32(Tasks("ocrid=" + id + "&progress=1&retryCount=1")["code"]));
        }
    }
}
