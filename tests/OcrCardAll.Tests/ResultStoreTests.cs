using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.Tests
{
    /// <summary>The local database: image queue, results, field names, and backup / restore / reset.</summary>
    public class ResultStoreTests
    {
        public ResultStoreTests()
        {
            TestEnv.Ensure();
            // as at start-up
            SQLiteCalss.SetDataFileName();
            SQLiteCalss.CreateImageInfoTable();
            SQLiteCalss.CreateImageInfoBackupTable();
            SQLiteCalss.CreateLocalOcrIndexTable();
            SQLiteCalss.InitBuiltInTemplates();
        }

        private static string NewRow(int status = 0, string oss = null)
        {
            string path = Path.Combine(TestEnv.Root, "JmOcrFile", Guid.NewGuid().ToString("N") + ".jpg");
            // The source path is the image path plus ".src", so the tests can tell the source
            // apart from the working copy.
            SQLiteCalss.GetOrCreateOcrStatus(1, path + ".src", path, ".jpg", Path.GetFileName(path), "2025-01-06 10:00:00");
            if (oss != null)
            {
                SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", path, "OssJpgName", oss);
                SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", path, "OssUploaded", "1");
            }
            if (status != 0) SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", path, "OcrStatus", status.ToString());
            return path;
        }

        [Fact]
        public void ImageRowGoesFromWaitingToRecognised()
        {
            string p = NewRow(0, "oss/" + Guid.NewGuid().ToString("N"));
            string oss = SQLiteCalss.GetFieldValue("OssJpgName", "ocrjpgPath", p).ToString();
            // A new row starts out unrecognised.
            Assert.Contains(p, SQLiteCalss.GetUnrecognizedImagePaths());

            // the import marks the row by its OSS name; an empty name marks nothing
            Assert.False(SQLiteCalss.UpdateFieldByCondition("OssJpgName", "", "OcrStatus", "1"));
            Assert.True(SQLiteCalss.UpdateFieldByCondition("OssJpgName", oss, "OcrStatus", "1"));

            // adding the same image again keeps its row and status
            Assert.Equal(1, SQLiteCalss.GetOrCreateOcrStatus(2, "other", p, ".jpg", "x.jpg", ""));
            Assert.Equal(1, SQLiteCalss.GetOcrStatusByOcrJpgPath(p));
            Assert.DoesNotContain(p, SQLiteCalss.GetUnrecognizedImagePaths());
            Assert.Equal(p + ".src", SQLiteCalss.GetImageInfoByOssJpgName(oss).FilePath);
            // A path with no row gives null.
            Assert.Null(SQLiteCalss.GetFieldValue("OssJpgName", "ocrjpgPath", p + ".none"));
        }

        [Fact]
        public void ClearingTheListKeepsWaitingRowsAndTheSourceOfUploadedOnes()
        {
            string waiting = NewRow(0);
            string oss = "oss/" + Guid.NewGuid().ToString("N");
            string done = NewRow(1, oss);

            // This call removes the recognised row and keeps the waiting one.
            SQLiteCalss.DeleteRecordsByStatus(false, 0);
            Assert.Contains(waiting, SQLiteCalss.GetUnrecognizedImagePaths());
            Assert.Null(SQLiteCalss.GetFieldValue("Id", "ocrjpgPath", done));
            // a late result still finds its source picture
            Assert.Equal(done + ".src", SQLiteCalss.GetImageInfoByOssJpgName(oss).FilePath);

            // With true, the waiting rows go as well.
            SQLiteCalss.DeleteRecordsByStatus(true);
            Assert.Empty(SQLiteCalss.GetUnrecognizedImagePaths());
        }

        [Fact]
        public void RemovingOneImageKeepsTheSourceOfItsUpload()
        {
            string oss = "oss/" + Guid.NewGuid().ToString("N");
            string p = NewRow(1, oss);

            SQLiteCalss.DeleteRecordsByOcrJpgPath(p);
            Assert.Null(SQLiteCalss.GetFieldValue("Id", "ocrjpgPath", p));
            Assert.Equal(p + ".src", SQLiteCalss.GetImageInfoByOssJpgName(oss).FilePath);
        }

        [Fact]
        public void ExpiredUploadsAreUploadedAgain()
        {
            string oldOss = "oss/" + Guid.NewGuid().ToString("N"), newOss = "oss/" + Guid.NewGuid().ToString("N");
            string old = NewRow(0, oldOss), fresh = NewRow(0, newOss);
            // Eleven days old against a ten-day limit, so only this row expires.
            SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", old, "CreatedTime", DateTime.Now.AddDays(-11).ToString("yyyy-MM-dd HH:mm:ss"));

            SQLiteCalss.DeleteExpiredOssRecords(10);

            // An expired row goes back to not uploaded with an empty OSS name, so the upload loop
            // sends it again.
            Assert.Equal("0", SQLiteCalss.GetFieldValue("OssUploaded", "ocrjpgPath", old).ToString());
            Assert.Equal("", SQLiteCalss.GetFieldValue("OssJpgName", "ocrjpgPath", old).ToString());
            Assert.Equal("1", SQLiteCalss.GetFieldValue("OssUploaded", "ocrjpgPath", fresh).ToString());
            // The old OSS name still leads to the source, for results that arrive late.
            Assert.Equal(old + ".src", SQLiteCalss.GetImageInfoByOssJpgName(oldOss).FilePath);
        }

        /// <summary>Two imported results (InsertPerson takes a ListView, so they are written straight into the file).</summary>
        private static void PutResults(params string[] ocrids)
        {
            // Starts from an empty results table, then adds the two columns the tests read.
            SQLiteCalss.DeleteTab();
            using (var conn = new SQLiteConnection("Data Source=" + SQLiteCalss.DataFilePathName))
            {
                conn.Open();
                string tab = "\"" + Data.TabName() + "\"";
                new SQLiteCommand("ALTER TABLE " + tab + " ADD COLUMN ocrid TEXT", conn).ExecuteNonQuery();
                new SQLiteCommand("ALTER TABLE " + tab + " ADD COLUMN 姓名 TEXT", conn).ExecuteNonQuery();
                foreach (string id in ocrids)
                {
                    var cmd = new SQLiteCommand("INSERT INTO " + tab + " (ocrid, 姓名) VALUES (@id, '张三')", conn);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void ImportedOcridsAreKnown()
        {
            PutResults("501", "502");
            Assert.Equal(new[] { "501", "502" }, SQLiteCalss.GetAllOcrids().OrderBy(s => s));
            Assert.True(SQLiteCalss.IsOcridExists("502"));
            Assert.False(SQLiteCalss.IsOcridExists("503"));

            OcridCache.Reset();
            Assert.True(OcridCache.Contains("501"));   // before loading: asks the database
            OcridCache.EnsureReady();
            // Once loaded, only ids already present in the results pass the filter.
            Assert.Equal(new[] { "502" }, OcridCache.FilterExisting(new[] { "502", "503" }));
            OcridCache.Reset();
        }

        [Fact]
        public void ClearedResultsComeBackFromTheBak()
        {
            PutResults("601", "602");
            string db = SQLiteCalss.DataFilePathName;
            OcridCache.EnsureReady();

            // 清空数据 (MainClass.Delete_SQL)
            Assert.Equal(1, Pic.CopyFile(db, db + ".bak", true));
            // Returns the number of rows removed, two here.
            Assert.Equal(2, SQLiteCalss.DeleteTab());
            Assert.Empty(SQLiteCalss.GetAllOcrids());
            Assert.False(OcridCache.Contains("601"));   // 识别记录 may import it again

            // The cache is loaded again while the table is empty, so the restore itself must
            // refresh it for 601 to be found.
            OcridCache.EnsureReady();
            Assert.True(MainClass.RestoreSqlData());
            Assert.True(OcridCache.Contains("601"));
            Assert.True(SQLiteCalss.IsOcridExists("601"));
            Assert.True(SQLiteCalss.IsOcridExists("602"));
            SQLiteCalss.DeleteTab();
        }

        [Fact]
        public void FieldConfigsAreSavedChosenAndDeleted()
        {
            SQLiteCalss.SaveFieldConfig("测试配置", "甲,乙");
            Assert.Contains("测试配置", SQLiteCalss.GetFieldConfigNames());
            Assert.Equal("测试配置", SQLiteCalss.GetCurrentFieldConfigName());
            Assert.Equal("甲,乙", SQLiteCalss.GetCurrentFieldConfigValue());

            // An unknown name leaves the current config as it was.
            SQLiteCalss.SetCurrentFieldConfig("没有这个");
            Assert.Equal("测试配置", SQLiteCalss.GetCurrentFieldConfigName());
            SQLiteCalss.SetCurrentFieldConfig("名片");
            Assert.Equal(SQLiteCalss.GetFieldConfigValue("名片"), SQLiteCalss.GetCurrentFieldConfigValue());
            Assert.Equal("甲,乙", SQLiteCalss.GetFieldConfigValue("测试配置"));

            Assert.True(SQLiteCalss.DeleteFieldConfig("测试配置"));
            // A second delete finds nothing and gives false.
            Assert.False(SQLiteCalss.DeleteFieldConfig("测试配置"));
            Assert.DoesNotContain("测试配置", SQLiteCalss.GetFieldConfigNames());
        }

        [Fact]
        public void ColumnListOffersTheResultColumnsWithTheShownOnesTicked()
        {
            PutResults("801");
            string shown = Data.columnNameTrue;
            // Of the two names shown, only 姓名 is among the offered columns, so it is the only one
            // ticked.
            Data.columnNameTrue = "[ID],[姓名]";
            var options = new ViewModel().FilterOptions;
            // Put back before the checks, so a failing check does not leave the shared value
            // changed.
            Data.columnNameTrue = shown;

            Assert.Equal(new[] { "ocrid", "姓名" }, options.Select(o => o.Name));
            Assert.Equal(new[] { "姓名" }, options.Where(o => o.IsSelected).Select(o => o.Name));
            SQLiteCalss.DeleteTab();
        }

        [Fact]
        public void ChosenFormatIsReadBack()
        {
            string format = "format_" + Guid.NewGuid().ToString("N");
            SQLiteCalss.UpdateFormatValueInConfigTable(format, "Config", "format", "business");
            // Saved under the key business and read under business_card. The test expects both
            // keys to reach the same entry.
            Assert.Equal(format, SQLiteCalss.ReadFormatValueFromConfigTable("business_card", "Config", "format"));
        }

        [Fact]
        public void BuiltInTemplatesAreRestoredOnlyWhenOverwriting()
        {
            string original = SQLiteCalss.GetFieldConfigValue("身份证");
            Assert.Contains("公民身份号码", original);
            // Overwrites the built-in 身份证 template with a single field.
            SQLiteCalss.SaveFieldConfig("身份证", "姓名");

            SQLiteCalss.InitBuiltInTemplates(false);   // the field-name window
            Assert.Equal("姓名", SQLiteCalss.GetFieldConfigValue("身份证"));
            SQLiteCalss.InitBuiltInTemplates(true);    // start-up and reset
            Assert.Equal(original, SQLiteCalss.GetFieldConfigValue("身份证"));
        }

        [Fact]
        public void BackupRestoresTheEarlierDatabase()
        {
            SQLiteCalss.SaveFieldConfig("备份前", "a");
            string bak = SQLiteCalss.BackupDatabase();
            Assert.True(File.Exists(bak));
            Assert.Equal(SQLiteCalss.GetBackupDir(), Path.GetDirectoryName(bak));
            Assert.Contains(bak, SQLiteCalss.ListBackupFiles());
            SQLiteCalss.SaveFieldConfig("备份后", "b");
            // Counted after both saves, so the copy the restore makes of the current database
            // shows up as one more.
            int count = SQLiteCalss.ListBackupFiles().Count;

            Assert.True(SQLiteCalss.RestoreDatabase(bak));
            Assert.Contains("备份前", SQLiteCalss.GetFieldConfigNames());
            Assert.DoesNotContain("备份后", SQLiteCalss.GetFieldConfigNames());
            Assert.Equal(count + 1, SQLiteCalss.ListBackupFiles().Count);   // the replaced database was saved first

            // Restoring from a file that does not exist gives false.
            Assert.False(SQLiteCalss.RestoreDatabase(bak + ".missing"));
            SQLiteCalss.DeleteFieldConfig("备份前");
        }

        [Fact]
        public void ResetEmptiesTheDatabaseAfterABackup()
        {
            string p = NewRow(0);
            SQLiteCalss.SaveFieldConfig("重置前", "a");
            int count = SQLiteCalss.ListBackupFiles().Count;

            // 重置数据库 (BtnResetDatabase_Click): one backup, then the reset
            SQLiteCalss.BackupDatabase();
            Assert.True(SQLiteCalss.ResetDatabase());
            // Only one more backup: the explicit call above. The reset makes none of its own.
            Assert.Equal(count + 1, SQLiteCalss.ListBackupFiles().Count);
            Assert.DoesNotContain(p, SQLiteCalss.GetUnrecognizedImagePaths());
            Assert.Empty(SQLiteCalss.GetFieldConfigNames());
            // The reset also emptied the field configs, so the built-ins are put back for the
            // tests that follow.
            SQLiteCalss.InitBuiltInTemplates();
        }

        [Fact]
        public void OldBackupsAreCleanedDownToTheNewest()
        {
            // Four backups in a row. CleanOldBackup(2) must keep two of them, and the newest must
            // be one of the two.
            for (int i = 0; i < 3; i++) SQLiteCalss.BackupDatabase();
            string newest = SQLiteCalss.BackupDatabase();

            SQLiteCalss.CleanOldBackup(2);
            Assert.Equal(2, SQLiteCalss.ListBackupFiles().Count);
            Assert.Contains(newest, SQLiteCalss.ListBackupFiles());
        }
    }
}
