using System.IO;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.Tests
{
    public class StorageTests
    {
        public StorageTests() { TestEnv.Ensure(); }

        [Fact]
        public void StartUpCreatesDataFolderAndTables()
        {
            // The data folder follows XDG_DATA_HOME as TestEnv sets it, so the database is created
            // under the test root.
            Assert.StartsWith(System.Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Data.MyDocPath());
            // Called in startup order: file name, then tables, then built-in templates.
            SQLiteCalss.SetDataFileName();
            SQLiteCalss.CreateImageInfoTable();
            SQLiteCalss.CreateImageInfoBackupTable();
            SQLiteCalss.CreateLocalOcrIndexTable();
            SQLiteCalss.InitBuiltInTemplates();
            Assert.True(File.Exists(SQLiteCalss.DataFilePathName));
            Assert.Contains("身份证", SQLiteCalss.GetFieldConfigNames());
        }
    }
}
