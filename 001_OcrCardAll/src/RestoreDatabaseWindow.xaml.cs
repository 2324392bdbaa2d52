/*
 * Lists, creates, restores and deletes database backup files through SQLiteCalss. The constructor
 * shows the directory from GetBackupDir and calls LoadBackups, which rebuilds the list from
 * ListBackupFiles; every action that changes files or the directory calls LoadBackups again.
 * Choosing a new folder stores it in the BackupDir setting before reloading. A successful restore
 * sets RestoreOk and DialogResult to true and closes the window, and both delete paths refuse the
 * entry equal to SQLiteCalss.DataFilePathName.
 */
using OcrCardAll.User;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;

namespace OcrCardAll
{
    /// <summary>
    /// 数据库备份/还原窗口
    /// </summary>
    public partial class RestoreDatabaseWindow : Window
    {
        /// <summary>
        /// 是否已成功还原（供外层判断是否需要刷新）
        /// </summary>
        public bool RestoreOk { get; private set; } = false;

        /// <summary>
        /// 备份文件列表的显示绑定类
        /// </summary>
        private class BackupItem
        {
            /// <summary>
            /// Full path used by restore and delete; Display is only the text shown in the list.
            /// </summary>
            public string FilePath { get; set; }
            public string Display { get; set; }
        }

        public RestoreDatabaseWindow()
        {
            InitializeComponent();
            backupDirBox.Text = SQLiteCalss.GetBackupDir();
            LoadBackups();
        }

        /// <summary>
        /// 标题栏拖动
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The exception DragMove throws when the left button is not down is swallowed.
            try { this.DragMove(); } catch { }
        }

        /// <summary>
        /// 加载备份目录下的所有备份文件
        /// </summary>
        private void LoadBackups()
        {
            try
            {
                // A new list is assigned to ItemsSource on each call, so the selection starts
                // over.
                var items = new List<BackupItem>();
                var files = SQLiteCalss.ListBackupFiles();
                foreach (string path in files)
                {
                    var fi = new FileInfo(path);
                    items.Add(new BackupItem
                    {
                        FilePath = path,
                        Display = $"{fi.Name}    {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}    {fi.Length / 1024} KB"
                    });
                }
                backupListBox.ItemsSource = items;
                // Selecting the first entry gives Restore and Delete a target; an empty list
                // leaves nothing selected.
                if (items.Count > 0) backupListBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // On failure the error is only logged and the list keeps its previous contents.
                MainClass.WriteLog(MainClass.GetErrLog("LoadBackups 失败", ex));
            }
        }

        /// <summary>
        /// 更换备份目录
        /// </summary>
        private void ChooseDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "请选择数据库备份目录";
                    dialog.ShowNewFolderButton = true;
                    dialog.SelectedPath = SQLiteCalss.GetBackupDir();
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // A blank path is ignored and the setting is left as it was.
                        if (string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
                        Properties.Settings.Default.BackupDir = dialog.SelectedPath;
                        // Save keeps the chosen folder for later runs of the program.
                        Properties.Settings.Default.Save();
                        backupDirBox.Text = dialog.SelectedPath;
                        LoadBackups();
                    }
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("ChooseDir_Click 失败", ex));
                MainClass.InfoMsn("选择目录失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 立即备份当前数据库
        /// </summary>
        private void BackupNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = SQLiteCalss.BackupDatabase();
                // An empty or null path gives no message and no refresh.
                if (!string.IsNullOrEmpty(path))
                {
                    MainClass.InfoMsn("备份成功");
                    LoadBackups();
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("BackupNow_Click 失败", ex));
                MainClass.InfoMsn("备份失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 刷新列表
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadBackups();
        }

        /// <summary>
        /// 用选中的备份文件还原数据库
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            var item = backupListBox.SelectedItem as BackupItem;
            if (item == null)
            {
                MainClass.InfoMsn("请先选择一个备份文件");
                return;
            }

            string str = "确定要用此备份覆盖当前数据库吗？注意：当前数据库会先自动另存一份，再被覆盖。";
            bool? res = MainClass.ChoiceMsn(null, "Choice", str);
            // A false answer returns before anything is touched.
            if (res == false) return;

            // On success the window closes with DialogResult true; on failure it stays open so
            // another backup can be tried.
            bool ok = SQLiteCalss.RestoreDatabase(item.FilePath);
            if (ok)
            {
                RestoreOk = true;
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MainClass.InfoMsn("还原失败，请查看日志。");
            }
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// 删除当前列表中选中的一个备份文件
        /// </summary>
        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var item = backupListBox.SelectedItem as BackupItem;
            if (item == null)
            {
                MainClass.InfoMsn("请先选择一个备份文件");
                return;
            }
            // Compared without regard to case, as Windows paths are, so the database in use cannot
            // be picked for deletion.
            if (string.Equals(item.FilePath, SQLiteCalss.DataFilePathName, StringComparison.OrdinalIgnoreCase))
            {
                MainClass.InfoMsn("这是当前正在使用的数据库，不能删除");
                return;
            }
            string msg = "确定要删除此备份文件吗？此操作不可恢复。 ";
            bool? choice = MainClass.ChoiceMsn(null, "Choice", msg);
            if (choice == false) return;

            try
            {
                // A file already gone is not an error; the list is still refreshed and the success
                // message still shown.
                if (File.Exists(item.FilePath))
                {
                    File.Delete(item.FilePath);
                    MainClass.WriteLog("已删除备份：" + item.FilePath);
                }
                LoadBackups();
                MainClass.InfoMsn("已删除该备份文件");
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DeleteSelected_Click 失败", ex));
                MainClass.InfoMsn("删除失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 清空备份目录下的所有备份文件
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            var files = SQLiteCalss.ListBackupFiles();
            if (files == null || files.Count == 0)
            {
                MainClass.InfoMsn("备份目录已经是空的");
                return;
            }
            string msg = $"确定要清空全部 {files.Count} 个备份文件吗？此操作不可恢复";
            bool? choice = MainClass.ChoiceMsn(null, "Choice", msg);
            if (choice == false) return;

            // Each file has its own try, so one failure does not stop the rest, e.g. five files
            // with one locked give 4 deleted and 1 failed.
            int deleted = 0, failed = 0;
            foreach (var path in files)
            {
                // A skipped entry is counted as neither deleted nor failed.
                if (string.Equals(path, SQLiteCalss.DataFilePathName, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // 跳过当前正在使用的数据库
                }
                try
                {
                    File.Delete(path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    failed++;
                    MainClass.WriteLog(MainClass.GetErrLog("清空备份失败：" + path, ex));
                }
            }
            LoadBackups();
            MainClass.InfoMsn($"已清空 {deleted} 个备份文件" + (failed > 0 ? $"，{failed} 个删除失败" : ""));
        }
    }
}
