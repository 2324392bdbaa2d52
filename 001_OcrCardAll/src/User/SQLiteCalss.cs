using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OcrCardAll.User
{
    /// <summary>
    /// 本地 SQLite 数据库：图片信息表(+备份表)、识别结果表、Config 表、字段名配置、本地 OCR 记录索引，以及备份/还原/重置
    /// </summary>
    public static class SQLiteCalss
    {
        /// <summary>当前数据库文件路径（SetDataFileName 设置）</summary>
        public static string DataFilePathName;

        private const string ImageTab = "ImageInfo";          // 图片信息表，ocrjpgPath 唯一
        private const string ImageBakTab = "ImageInfoBak";    // 图片信息备份表：删除/清除 OSS 名之前的行，供按 OssJpgName 找回原图路径
        private const string IndexTab = "LocalOcrIndex";      // 本地 OCR 记录索引
        private const string FieldTab = "FieldConfig";        // 字段名配置
        /// <summary>
        /// Both tables share this column list. A column added to ImageInfo must also be added here
        /// and to ImageInfoBak, or the copy fails.
        /// </summary>
        private const string ImageCols = "Id,SortId,ocrjpgPath,FilePath,Extension,FileName,ModifiedTime,OssUploaded,OssJpgName,Format,OcrStatus,CreatedTime";

        // 最近一次分页参数，RefreshCardListView 用
        private static int _lastPageIndex = 1;
        /// <summary>
        /// Paging starts at page 1 with 20 rows until CardDetailsWindow first succeeds.
        /// </summary>
        private static int _lastPageSize = 20;

        /// <summary>识别结果表名</summary>
        private static string CardTab => Data.TabName();

        /// <summary>本地 OCR 记录索引的一行</summary>
        public class LocalOcrIndexRecord
        {
            public string Ocrid { get; set; }
            public string LocalPath { get; set; }
            public string FileName { get; set; }
            public string FolderName { get; set; }
            public string ServerTime { get; set; }
            public string OssJpgName { get; set; }
            public long FileSize { get; set; }
            public string Status { get; set; }
            public string BatchId { get; set; }
            public string Format { get; set; }
            public string JpgUrl { get; set; }
            public string ErrorInfo { get; set; }
            public int Progress { get; set; }
            public bool IsImported { get; set; }
            public string OriginalName { get; set; }
            public string CreatedAt { get; set; }
            public string ImportedTime { get; set; }
        }

        /// <summary>GetImageInfoByOssJpgName 的结果</summary>
        public class ImageInfoRecord
        {
            public string FilePath { get; set; }
        }

        #region 基础
        public static void SetDataFileName()
        {
            DataFilePathName = Path.Combine(Data.MyDocPath(), Data.DataTabname + ".db");
        }

        internal static SQLiteConnection Open(string file = null)
        {
            // Each call opens a new connection that the caller must dispose. With no file it uses
            // DataFilePathName, so SetDataFileName must run first.
            var conn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file ?? DataFilePathName }.ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>标识符加双引号</summary>
        private static string QuoteIdentifier(string name)
        {
            // Embedded double quotes are doubled, so any JSON key or table name works as an
            // identifier: a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static SQLiteCommand CreateCommand(SQLiteConnection conn, string sql, params object[] nameValues)
        {
            var cmd = new SQLiteCommand(sql, conn);
            // Arguments come as name/value pairs. A trailing unpaired item is ignored, and null is
            // bound as SQL NULL.
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                cmd.Parameters.Add(new SQLiteParameter((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value));
            }
            return cmd;
        }

        private static int ExecuteNonQuery(SQLiteConnection conn, string sql, params object[] nameValues)
        {
            using (var cmd = CreateCommand(conn, sql, nameValues)) return cmd.ExecuteNonQuery();
        }

        private static object ExecuteScalar(SQLiteConnection conn, string sql, params object[] nameValues)
        {
            using (var cmd = CreateCommand(conn, sql, nameValues)) return cmd.ExecuteScalar();
        }

        internal static List<string> GetColumns(SQLiteConnection conn, string table)
        {
            var cols = new List<string>();
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + QuoteIdentifier(table) + ")", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read()) cols.Add(reader["name"].ToString());
            }
            return cols;
        }

        private static string GetNowTime()
        {
            // Other code relies on this sortable format. DeleteExpiredOssRecords compares
            // CreatedTime as text with a cutoff in the same format, and julianday parses it in
            // DeleteExpiredNonSuccessRecords.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static string DbValueToString(object v)
        {
            // Both null (no row) and DBNull (a NULL value) become null.
            return v == null || v == DBNull.Value ? null : v.ToString();
        }
        #endregion

        #region 建表
        public static void CreateImageInfoTable()
        {
            using (var conn = Open())
            {
                // The UNIQUE ocrjpgPath makes the INSERT OR IGNORE in GetOrCreateOcrStatus a no-op
                // for a known image.
                ExecuteNonQuery(conn, "CREATE TABLE IF NOT EXISTS " + ImageTab + " (Id INTEGER PRIMARY KEY AUTOINCREMENT, SortId INTEGER, " +
                    "ocrjpgPath TEXT UNIQUE, FilePath TEXT, Extension TEXT, FileName TEXT, ModifiedTime TEXT, " +
                    "OssUploaded TEXT DEFAULT '0', OssJpgName TEXT DEFAULT '', Format TEXT DEFAULT '', OcrStatus INTEGER DEFAULT 0, CreatedTime TEXT)");
                CreateCardTable(conn);  // 结果表也在启动时建好，读取时不再另建
            }
        }

        public static void CreateImageInfoBackupTable()
        {
            using (var conn = Open())
            {
                // There is no unique key, so backing up the same row again adds another copy.
                // Lookups take the highest BakId.
                ExecuteNonQuery(conn, "CREATE TABLE IF NOT EXISTS " + ImageBakTab + " (BakId INTEGER PRIMARY KEY AUTOINCREMENT, Id INTEGER, SortId INTEGER, " +
                    "ocrjpgPath TEXT, FilePath TEXT, Extension TEXT, FileName TEXT, ModifiedTime TEXT, " +
                    "OssUploaded TEXT, OssJpgName TEXT, Format TEXT, OcrStatus INTEGER, CreatedTime TEXT)");
            }
        }

        public static void CreateLocalOcrIndexTable()
        {
            using (var conn = Open())
            {
                ExecuteNonQuery(conn, "CREATE TABLE IF NOT EXISTS " + IndexTab + " (Ocrid TEXT PRIMARY KEY, LocalPath TEXT, FileName TEXT, FolderName TEXT, " +
                    "ServerTime TEXT, OssJpgName TEXT, FileSize INTEGER DEFAULT 0, Status TEXT, BatchId TEXT, Format TEXT, JpgUrl TEXT, " +
                    "ErrorInfo TEXT, Progress INTEGER DEFAULT 0, IsImported INTEGER DEFAULT 0, Beizhu TEXT, OriginalName TEXT, " +
                    "CreatedAt TEXT, ImportedTime TEXT)");
            }
        }

        private static void CreateCardTable(SQLiteConnection conn)
        {
            // Only ID is created here; InsertPerson adds the other columns as results arrive.
            ExecuteNonQuery(conn, "CREATE TABLE IF NOT EXISTS " + QuoteIdentifier(CardTab) + " (ID INTEGER PRIMARY KEY AUTOINCREMENT)");
        }

        private static void CreateFieldConfigTable(SQLiteConnection conn)
        {
            ExecuteNonQuery(conn, "CREATE TABLE IF NOT EXISTS " + FieldTab + " (Name TEXT PRIMARY KEY, Value TEXT, IsCurrent INTEGER DEFAULT 0, " +
                "IsBuiltIn INTEGER DEFAULT 0)");
        }
        #endregion

        #region 图片信息表
        /// <summary>
        /// 复制图片信息行到备份表（只复制有 OSS 名的行，备份表只用于按 OssJpgName 找回原图）
        /// </summary>
        private static void CopyToImageBak(SQLiteConnection conn, string where, params object[] nameValues)
        {
            // The caller's condition is wrapped in parentheses so an OR inside it cannot bypass
            // the OssJpgName filter. This must run before the DELETE or UPDATE in the same
            // transaction, or the rows are already gone.
            ExecuteNonQuery(conn, "INSERT INTO " + ImageBakTab + " (" + ImageCols + ") SELECT " + ImageCols + " FROM " + ImageTab +
                " WHERE IFNULL(OssJpgName,'') <> '' AND (" + where + ")", nameValues);
        }

        /// <summary>
        /// 取图片识别状态，不存在则插入新记录（状态 0=待识别，1=已识别）
        /// </summary>
        public static int GetOrCreateOcrStatus(int id, string filePath, string ocrjpgPath, string extension, string fileName, string lastWriteTime)
        {
            try
            {
                using (var conn = Open())
                {
                    // An existing row keeps its status and other fields. id is stored as SortId,
                    // not as the Id key. Format is taken from settings at first insert.
                    ExecuteNonQuery(conn, "INSERT OR IGNORE INTO " + ImageTab + " (SortId, ocrjpgPath, FilePath, Extension, FileName, ModifiedTime, OssUploaded, OssJpgName, Format, OcrStatus, CreatedTime) " +
                        "VALUES (@sortId, @ocrjpgPath, @filePath, @ext, @fileName, @mtime, '0', '', @format, 0, @ctime)",
                        "@sortId", id, "@ocrjpgPath", ocrjpgPath, "@filePath", filePath, "@ext", extension, "@fileName", fileName,
                        "@mtime", lastWriteTime, "@format", OcrCardAll.Properties.Settings.Default.format, "@ctime", GetNowTime());
                    object v = ExecuteScalar(conn, "SELECT OcrStatus FROM " + ImageTab + " WHERE ocrjpgPath=@p", "@p", ocrjpgPath);
                    return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetOrCreateOcrStatus " + ocrjpgPath, ex));
                // An error returns 0, the same as "not yet recognized".
                return 0;
            }
        }

        public static int GetOcrStatusByOcrJpgPath(string ocrjpgPath)
        {
            try
            {
                using (var conn = Open())
                {
                    object v = ExecuteScalar(conn, "SELECT OcrStatus FROM " + ImageTab + " WHERE ocrjpgPath=@p", "@p", ocrjpgPath);
                    // A path with no row also returns 0.
                    return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetOcrStatusByOcrJpgPath " + ocrjpgPath, ex));
                return 0;
            }
        }

        /// <summary>所有未识别（OcrStatus=0）的图片路径</summary>
        public static List<string> GetUnrecognizedImagePaths()
        {
            var list = new List<string>();
            try
            {
                // SQLite sorts NULL SortId first; Id breaks ties in insertion order.
                using (var conn = Open())
                using (var cmd = CreateCommand(conn, "SELECT ocrjpgPath FROM " + ImageTab + " WHERE OcrStatus=0 ORDER BY SortId, Id"))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string p = DbValueToString(reader[0]);
                        if (!string.IsNullOrEmpty(p)) list.Add(p);
                    }
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetUnrecognizedImagePaths", ex));
            }
            return list;
        }

        /// <summary>
        /// all=true 删除全部记录（清空列表）；all=false 只保留 OcrStatus=status 的记录，其余删除
        /// （启动时 (false,0)：去掉已识别的，留下待识别的重建列表）。有 OSS 名的行先复制到备份表。
        /// </summary>
        public static void DeleteRecordsByStatus(bool all, int status = 0)
        {
            try
            {
                using (var conn = Open())
                using (var tran = conn.BeginTransaction())
                {
                    // "1=1" matches every row.
                    string where = all ? "1=1" : "OcrStatus <> @status";
                    // Copy and delete share one transaction, so both happen or neither does.
                    CopyToImageBak(conn, where, "@status", status);
                    ExecuteNonQuery(conn, "DELETE FROM " + ImageTab + " WHERE " + where, "@status", status);
                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DeleteRecordsByStatus", ex));
            }
        }

        public static void DeleteRecordsByOcrJpgPath(string ocrjpgPath)
        {
            try
            {
                using (var conn = Open())
                using (var tran = conn.BeginTransaction())
                {
                    CopyToImageBak(conn, "ocrjpgPath=@p", "@p", ocrjpgPath);
                    ExecuteNonQuery(conn, "DELETE FROM " + ImageTab + " WHERE ocrjpgPath=@p", "@p", ocrjpgPath);
                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DeleteRecordsByOcrJpgPath " + ocrjpgPath, ex));
            }
        }

        /// <summary>
        /// 超过 days 天的已上传记录，OSS 上的图片已过期：清除上传标记和 OSS 名，下次识别重新上传（旧行先复制到备份表）
        /// </summary>
        public static void DeleteExpiredOssRecords(int days)
        {
            try
            {
                string cutoff = DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss");
                using (var conn = Open())
                using (var tran = conn.BeginTransaction())
                {
                    // A missing CreatedTime becomes '', which is less than any cutoff, so such
                    // rows count as expired. days = 0 puts the cutoff at the current time.
                    string where = "OssUploaded='1' AND IFNULL(CreatedTime,'') < @cutoff";
                    CopyToImageBak(conn, where, "@cutoff", cutoff);
                    // The rows are kept; only the upload mark and the OSS name are reset.
                    ExecuteNonQuery(conn, "UPDATE " + ImageTab + " SET OssUploaded='0', OssJpgName='' WHERE " + where, "@cutoff", cutoff);
                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DeleteExpiredOssRecords", ex));
            }
        }

        /// <summary>
        /// 图片信息表按条件取一个字段值，无记录返回 null
        /// </summary>
        public static object GetFieldValue(string column, string whereColumn, string whereValue)
        {
            try
            {
                using (var conn = Open())
                {
                    // The result is DBNull.Value when the row exists but the column is NULL.
                    return ExecuteScalar(conn, "SELECT " + QuoteIdentifier(column) + " FROM " + ImageTab + " WHERE " + QuoteIdentifier(whereColumn) + "=@v LIMIT 1", "@v", whereValue);
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetFieldValue " + column, ex));
                return null;
            }
        }

        /// <summary>
        /// 图片信息表按条件更新一个字段，有行被更新返回 true；条件值为空时不更新
        /// </summary>
        public static bool UpdateFieldByCondition(string whereColumn, string whereValue, string column, string value)
        {
            // Rows default to OssJpgName '', so an empty value would match every row that has not
            // been uploaded.
            if (string.IsNullOrEmpty(whereValue)) return false;
            try
            {
                using (var conn = Open())
                {
                    // Every matching row is updated, not just one.
                    return ExecuteNonQuery(conn, "UPDATE " + ImageTab + " SET " + QuoteIdentifier(column) + "=@value WHERE " + QuoteIdentifier(whereColumn) + "=@v",
                        "@value", value, "@v", whereValue) > 0;
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("UpdateFieldByCondition " + column, ex));
                return false;
            }
        }

        /// <summary>
        /// 按 OSS 名找图片信息（先查图片信息表，再查备份表最新的一行），找不到返回 null
        /// </summary>
        public static ImageInfoRecord GetImageInfoByOssJpgName(string ossJpgName)
        {
            try
            {
                using (var conn = Open())
                {
                    // ORDER BY Id DESC picks the newest row when several share the name.
                    object v = ExecuteScalar(conn, "SELECT FilePath FROM " + ImageTab + " WHERE OssJpgName=@n ORDER BY Id DESC LIMIT 1", "@n", ossJpgName);
                    // The backup table is searched only when the main table has no row. Its rows
                    // outlive deletion and the OSS-name clearing in DeleteExpiredOssRecords.
                    if (v == null)
                        v = ExecuteScalar(conn, "SELECT FilePath FROM " + ImageBakTab + " WHERE OssJpgName=@n ORDER BY BakId DESC LIMIT 1", "@n", ossJpgName);
                    if (v == null) return null;
                    return new ImageInfoRecord { FilePath = DbValueToString(v) };
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetImageInfoByOssJpgName " + ossJpgName, ex));
                return null;
            }
        }
        #endregion

        #region 识别结果表
        /// <summary>
        /// 写入识别结果：json 为 {"xlsjson":[{...},...]}，每项一行，项的键即列名（缺列自动加列）；
        /// picPath 非空时写入源文件列。写入后刷新结果列表。
        /// </summary>
        public static bool InsertPerson(string json, ListView cardList, TextBlock datatj, string picPath)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                JArray items = JObject.Parse(json)["xlsjson"] as JArray;
                if (items == null || items.Count == 0) return false;

                int inserted = 0;
                using (var conn = Open())
                using (var tran = conn.BeginTransaction())
                {
                    CreateCardTable(conn);
                    // The set is case-insensitive like SQLite identifiers, so "Name" is not added
                    // when "name" exists.
                    var cols = new HashSet<string>(GetColumns(conn, CardTab), StringComparer.OrdinalIgnoreCase);
                    foreach (var obj in items.OfType<JObject>())
                    {
                        var row = new List<KeyValuePair<string, string>>();
                        foreach (var prop in obj.Properties())
                        {
                            string name = prop.Name.Trim();
                            // ID belongs to the table's AUTOINCREMENT key and is never taken from
                            // the JSON.
                            if (name == "" || name.Equals("ID", StringComparison.OrdinalIgnoreCase)) continue;
                            // Strings and nulls are stored as they are. Numbers, booleans, objects
                            // and arrays are stored as compact JSON text, e.g. 12 becomes "12".
                            string value = prop.Value.Type == JTokenType.String || prop.Value.Type == JTokenType.Null
                                ? (string)prop.Value
                                : prop.Value.ToString(Formatting.None);
                            row.Add(new KeyValuePair<string, string>(name, value));
                        }
                        // An item that already has this key (exact-case match) keeps its own
                        // value.
                        if (!string.IsNullOrEmpty(picPath) && !row.Any(kv => kv.Key == Data.base64key))
                        {
                            row.Add(new KeyValuePair<string, string>(Data.base64key, picPath));
                        }
                        if (row.Count == 0) continue;

                        foreach (var kv in row)
                        {
                            // Add is true only for a new name, so each missing column is added
                            // once. SQLite allows ALTER TABLE inside the transaction, so a failed
                            // batch also loses the columns it added.
                            if (cols.Add(kv.Key))
                            {
                                ExecuteNonQuery(conn, "ALTER TABLE " + QuoteIdentifier(CardTab) + " ADD COLUMN " + QuoteIdentifier(kv.Key) + " TEXT");
                            }
                        }
                        var args = new List<object>();
                        for (int i = 0; i < row.Count; i++)
                        {
                            args.Add("@p" + i);
                            args.Add(row[i].Value);
                        }
                        // Each row names only its own keys; columns an item lacks stay NULL.
                        string sql = "INSERT INTO " + QuoteIdentifier(CardTab) + " (" + string.Join(",", row.Select(kv => QuoteIdentifier(kv.Key))) + ") VALUES (" +
                            string.Join(",", row.Select((kv, i) => "@p" + i)) + ")";
                        inserted += ExecuteNonQuery(conn, sql, args.ToArray());
                    }
                    // Without Commit, disposing the transaction rolls back every row of the batch.
                    tran.Commit();
                }
                // The list is refreshed only after the commit, and only when rows were added.
                if (inserted > 0 && cardList != null)
                {
                    RefreshCardListView(cardList, datatj);
                }
                return inserted > 0;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(json, ex));
                return false;
            }
        }

        /// <summary>
        /// 分页显示识别结果（最新在前），列取 Data.columnNameTrue 中存在的列（没有则显示全部列，头像除外）；
        /// datatj 显示总数；返回总记录数
        /// </summary>
        public static int CardDetailsWindow(ListView cardList, TextBlock datatj, int pageIndex, int pageSize)
        {
            int total = 0;
            try
            {
                var table = new DataTable();
                var showCols = new List<string>();
                using (var conn = Open())
                {
                    var cols = GetColumns(conn, CardTab);
                    total = Convert.ToInt32(ExecuteScalar(conn, "SELECT COUNT(*) FROM " + QuoteIdentifier(CardTab)));

                    // "[ID],[姓名],[性别]" -> 列名
                    foreach (Match m in Regex.Matches(Data.columnNameTrue ?? "", @"\[([^\]]*)\]"))
                    {
                        // Configured names are matched case-insensitively to real columns. Unknown
                        // names and duplicates are dropped.
                        string c = cols.FirstOrDefault(x => x.Equals(m.Groups[1].Value.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (c != null && !showCols.Contains(c)) showCols.Add(c);
                    }
                    // A configuration containing only ID, or nothing, shows every column except
                    // the avatar column.
                    if (!showCols.Any(c => !c.Equals("ID", StringComparison.OrdinalIgnoreCase)))
                    {
                        showCols = cols.Where(c => c != Data.cardid_toux_key).ToList();
                    }
                    var selectCols = new List<string>(showCols);
                    // ID is always selected so each row carries its key even when the ID column is
                    // not shown.
                    if (!selectCols.Any(c => c.Equals("ID", StringComparison.OrdinalIgnoreCase))) selectCols.Insert(0, "ID");

                    // Example: pageIndex 3 with pageSize 20 gives OFFSET 40, which is rows 41–60
                    // counting from the newest.
                    using (var cmd = CreateCommand(conn, "SELECT " + string.Join(",", selectCols.Select(QuoteIdentifier)) + " FROM " + QuoteIdentifier(CardTab) +
                        " ORDER BY ID DESC LIMIT @size OFFSET @offset", "@size", pageSize, "@offset", (pageIndex - 1) * pageSize))
                    using (var adapter = new SQLiteDataAdapter(cmd))
                    {
                        adapter.Fill(table);
                    }
                }
                // These are saved only after the query succeeds, for RefreshCardListView.
                _lastPageIndex = pageIndex;
                _lastPageSize = pageSize;

                // The local copy holds the total that the UI delegate shows.
                int count = total;
                if (cardList != null)
                {
                    // Dispatcher.Invoke lets this method run on a worker thread. It blocks until
                    // the list is rebuilt.
                    cardList.Dispatcher.Invoke(new Action(() =>
                    {
                        var gridView = new GridView();
                        foreach (string c in showCols)
                        {
                            // "[name]" binds through the DataRowView indexer, so the column name
                            // is used unchanged.
                            gridView.Columns.Add(new GridViewColumn { Header = c, DisplayMemberBinding = new Binding("[" + c + "]") });
                        }
                        cardList.View = gridView;
                        cardList.ItemsSource = table.DefaultView;
                        // Selecting the first row fires the list's selection handlers.
                        if (table.Rows.Count > 0) cardList.SelectedIndex = 0;
                        if (datatj != null) datatj.Text = "共" + count + "条数据";
                    }));
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("CardDetailsWindow", ex));
            }
            return total;
        }

        /// <summary>按最近一次的页码和每页条数重新显示结果列表</summary>
        public static void RefreshCardListView(ListView cardList, TextBlock datatj)
        {
            CardDetailsWindow(cardList, datatj, _lastPageIndex, _lastPageSize);
        }

        /// <summary>
        /// 详情面板显示一条结果的全部字段，返回头像 base64（没有返回 ""）
        /// </summary>
        public static string SetCardInfo(int id, StackPanel panel)
        {
            string photo = "";
            try
            {
                var fields = new List<KeyValuePair<string, string>>();
                using (var conn = Open())
                {
                    using (var cmd = CreateCommand(conn, "SELECT * FROM " + QuoteIdentifier(CardTab) + " WHERE ID=@id", "@id", id))
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string name = reader.GetName(i);
                                string value = DbValueToString(reader.GetValue(i)) ?? "";
                                // The avatar value is returned rather than shown, and ID is
                                // hidden.
                                if (name == Data.cardid_toux_key) { photo = value; continue; }
                                if (name.Equals("ID", StringComparison.OrdinalIgnoreCase)) continue;
                                fields.Add(new KeyValuePair<string, string>(name, value));
                            }
                        }
                    }
                }
                if (panel != null)
                {
                    panel.Dispatcher.Invoke(new Action(() =>
                    {
                        // An unknown id leaves the panel empty.
                        panel.Children.Clear();
                        foreach (var kv in fields)
                        {
                            panel.Children.Add(new TextBlock
                            {
                                Text = kv.Key + "：" + kv.Value,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 2, 0, 2)
                            });
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("SetCardInfo " + id, ex));
            }
            return photo;
        }

        /// <summary>
        /// 取全部识别结果（按 ID 顺序，每行含全部列，空值为 ""），供导出 Excel
        /// </summary>
        public static JArray QueryData(string where, ProgressBar pb, ListView cardList)
        {
            var result = new JArray();
            try
            {
                using (var conn = Open())
                {
                    using (var cmd = CreateCommand(conn, "SELECT * FROM " + QuoteIdentifier(CardTab) + " ORDER BY ID"))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var obj = new JObject();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // NULL becomes "" so every object has every column.
                                obj[reader.GetName(i)] = DbValueToString(reader.GetValue(i)) ?? "";
                            }
                            result.Add(obj);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("QueryData", ex));
            }
            return result;
        }

        /// <summary>清空识别结果表（删表重建，旧的列一并去掉），返回删除的行数</summary>
        public static int DeleteTab()
        {
            try
            {
                using (var conn = Open())
                using (var tran = conn.BeginTransaction())
                {
                    // The table is created first so COUNT and DROP succeed even when it is
                    // missing.
                    CreateCardTable(conn);
                    int rows = Convert.ToInt32(ExecuteScalar(conn, "SELECT COUNT(*) FROM " + QuoteIdentifier(CardTab)));
                    // DROP rather than DELETE removes the columns added by InsertPerson. The
                    // table's AUTOINCREMENT sequence goes with it, so IDs start again from 1.
                    ExecuteNonQuery(conn, "DROP TABLE " + QuoteIdentifier(CardTab));
                    CreateCardTable(conn);
                    tran.Commit();
                    // This runs only after the commit has succeeded.
                    OcridCache.Reset();
                    return rows;
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DeleteTab", ex));
                return 0;
            }
        }

        /// <summary>结果表 ocrid 列中的全部 ocrid</summary>
        public static List<string> GetAllOcrids()
        {
            var list = new List<string>();
            using (var conn = Open())
            {
                // The ocrid column exists only after a result has carried that key. Checking first
                // avoids a "no such column" error.
                if (!GetColumns(conn, CardTab).Contains("ocrid", StringComparer.OrdinalIgnoreCase)) return list;
                using (var cmd = CreateCommand(conn, "SELECT DISTINCT ocrid FROM " + QuoteIdentifier(CardTab) + " WHERE IFNULL(ocrid,'') <> ''"))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) list.Add(reader[0].ToString());
                }
            }
            return list;
        }

        public static bool IsOcridExists(string ocrid)
        {
            if (string.IsNullOrEmpty(ocrid)) return false;
            using (var conn = Open())
            {
                if (!GetColumns(conn, CardTab).Contains("ocrid", StringComparer.OrdinalIgnoreCase)) return false;
                return ExecuteScalar(conn, "SELECT 1 FROM " + QuoteIdentifier(CardTab) + " WHERE ocrid=@id LIMIT 1", "@id", ocrid) != null;
            }
        }
        #endregion

        #region Config 表
        /// <summary>
        /// 读 Config 表(单行)的 column 值；表、列、行不存在时创建，值为空时写入并返回 defaultValue
        /// </summary>
        public static string ReadFormatValueFromConfigTable(string defaultValue, string table, string column)
        {
            try
            {
                using (var conn = Open())
                {
                    EnsureConfigCell(conn, table, column);
                    // The table is used as a single row, and the first row by Id is read.
                    string v = DbValueToString(ExecuteScalar(conn, "SELECT " + QuoteIdentifier(column) + " FROM " + QuoteIdentifier(table) + " ORDER BY Id LIMIT 1"));
                    // An empty string counts as unset and is replaced by the default.
                    if (string.IsNullOrEmpty(v))
                    {
                        // With no WHERE, every row gets the value. EnsureConfigCell guarantees at
                        // least one row.
                        ExecuteNonQuery(conn, "UPDATE " + QuoteIdentifier(table) + " SET " + QuoteIdentifier(column) + "=@v", "@v", defaultValue);
                        v = defaultValue;
                    }
                    return v;
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("ReadFormatValueFromConfigTable " + column, ex));
                return defaultValue;
            }
        }

        /// <summary>
        /// 重新加载格式设置：确保 Config 表及 format/sindex 默认值存在，返回 format
        /// </summary>
        public static string ReadFormatValueFromConfigTable()
        {
            // This call only creates the sqlConfigColName cell with default "0"; its value is
            // discarded.
            ReadFormatValueFromConfigTable("0", Data.sqlConfigTabName, Data.sqlConfigColName);
            return ReadFormatValueFromConfigTable("business_card", Data.sqlConfigTabName, "format");
        }

        /// <summary>
        /// 写 Config 表(单行)的 column 值（表、列、行不存在时创建）；value 为 null 时写 defaultValue
        /// </summary>
        public static void UpdateFormatValueInConfigTable(string value, string table, string column, string defaultValue)
        {
            try
            {
                using (var conn = Open())
                {
                    EnsureConfigCell(conn, table, column);
                    ExecuteNonQuery(conn, "UPDATE " + QuoteIdentifier(table) + " SET " + QuoteIdentifier(column) + "=@v", "@v", value ?? defaultValue);
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("UpdateFormatValueInConfigTable " + column, ex));
            }
        }

        private static void EnsureConfigCell(SQLiteConnection conn, string table, string column)
        {
            // Order matters: table, then column, then a row. A column added to an existing row
            // starts as NULL, which the reader treats as unset.
            ExecuteNonQuery(conn, "CREATE TABLE IF NOT EXISTS " + QuoteIdentifier(table) + " (Id INTEGER PRIMARY KEY AUTOINCREMENT)");
            if (!GetColumns(conn, table).Contains(column, StringComparer.OrdinalIgnoreCase))
                ExecuteNonQuery(conn, "ALTER TABLE " + QuoteIdentifier(table) + " ADD COLUMN " + QuoteIdentifier(column) + " TEXT");
            if (Convert.ToInt32(ExecuteScalar(conn, "SELECT COUNT(*) FROM " + QuoteIdentifier(table))) == 0)
                ExecuteNonQuery(conn, "INSERT INTO " + QuoteIdentifier(table) + " DEFAULT VALUES");
        }
        #endregion

        #region 字段名配置
        private static readonly string[][] BuiltInTemplates =
        {
            new[] { "身份证", "姓名,性别,民族,出生,住址,公民身份号码" },
            new[] { "增值税发票", "发票代码,发票号码,开票日期,购买方名称,购买方纳税人识别号,销售方名称,销售方纳税人识别号,金额,税额,价税合计" },
            new[] { "营业执照", "名称,统一社会信用代码,类型,法定代表人,注册资本,成立日期,营业期限,住所" },
            new[] { "名片", "姓名,职位,公司,电话,手机,邮箱,地址" },
        };

        /// <summary>
        /// 内置模板入库。overwrite=true（启动/重置时）用代码中的模板覆盖同名配置；false 只补上缺少的模板
        /// </summary>
        public static void InitBuiltInTemplates(bool overwrite = true)
        {
            try
            {
                using (var conn = Open())
                using (var tran = conn.BeginTransaction())
                {
                    CreateFieldConfigTable(conn);
                    foreach (var t in BuiltInTemplates)
                    {
                        // The update changes only Value and IsBuiltIn, so IsCurrent survives a
                        // restart. A user config saved under a built-in name is overwritten and
                        // marked built-in.
                        string sql = "INSERT INTO " + FieldTab + " (Name, Value, IsCurrent, IsBuiltIn) VALUES (@n, @v, 0, 1) " +
                            (overwrite ? "ON CONFLICT(Name) DO UPDATE SET Value=excluded.Value, IsBuiltIn=1"
                                       : "ON CONFLICT(Name) DO NOTHING");
                        ExecuteNonQuery(conn, sql, "@n", t[0], "@v", t[1]);
                    }
                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("InitBuiltInTemplates", ex));
            }
        }

        public static List<string> GetFieldConfigNames()
        {
            var list = new List<string>();
            using (var conn = Open())
            {
                CreateFieldConfigTable(conn);
                // Built-in templates come first, then the rest in insertion order.
                using (var cmd = CreateCommand(conn, "SELECT Name FROM " + FieldTab + " ORDER BY IsBuiltIn DESC, rowid"))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) list.Add(reader[0].ToString());
                }
            }
            return list;
        }

        public static string GetCurrentFieldConfigName()
        {
            try
            {
                using (var conn = Open())
                {
                    CreateFieldConfigTable(conn);
                    return DbValueToString(ExecuteScalar(conn, "SELECT Name FROM " + FieldTab + " WHERE IsCurrent=1 LIMIT 1")) ?? "";
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetCurrentFieldConfigName", ex));
                return "";
            }
        }

        public static void SetCurrentFieldConfig(string name)
        {
            using (var conn = Open())
            {
                CreateFieldConfigTable(conn);
                // An unknown name changes nothing, so the current selection is never cleared by a
                // missing name.
                if (ExecuteScalar(conn, "SELECT 1 FROM " + FieldTab + " WHERE Name=@n", "@n", name) == null) return;
                // The same statement sets every other row to 0, so at most one config is current.
                ExecuteNonQuery(conn, "UPDATE " + FieldTab + " SET IsCurrent = CASE WHEN Name=@n THEN 1 ELSE 0 END", "@n", name);
            }
        }

        public static string GetFieldConfigValue(string name)
        {
            using (var conn = Open())
            {
                CreateFieldConfigTable(conn);
                return DbValueToString(ExecuteScalar(conn, "SELECT Value FROM " + FieldTab + " WHERE Name=@n", "@n", name)) ?? "";
            }
        }

        /// <summary>当前配置的字段名（逗号分隔），没有当前配置返回 ""</summary>
        public static string GetCurrentFieldConfigValue()
        {
            using (var conn = Open())
            {
                CreateFieldConfigTable(conn);
                return DbValueToString(ExecuteScalar(conn, "SELECT Value FROM " + FieldTab + " WHERE IsCurrent=1 LIMIT 1")) ?? "";
            }
        }

        /// <summary>保存（新建或覆盖）配置，并设为当前配置</summary>
        public static void SaveFieldConfig(string name, string value)
        {
            using (var conn = Open())
            using (var tran = conn.BeginTransaction())
            {
                CreateFieldConfigTable(conn);
                // A built-in name keeps IsBuiltIn=1 here, so its edited value is replaced on the
                // next InitBuiltInTemplates(true). A null value is stored as "".
                ExecuteNonQuery(conn, "INSERT INTO " + FieldTab + " (Name, Value, IsCurrent, IsBuiltIn) VALUES (@n, @v, 0, 0) " +
                    "ON CONFLICT(Name) DO UPDATE SET Value=excluded.Value", "@n", name, "@v", value ?? "");
                ExecuteNonQuery(conn, "UPDATE " + FieldTab + " SET IsCurrent = CASE WHEN Name=@n THEN 1 ELSE 0 END", "@n", name);
                tran.Commit();
            }
        }

        public static bool DeleteFieldConfig(string name)
        {
            try
            {
                using (var conn = Open())
                {
                    CreateFieldConfigTable(conn);
                    // Deleting the current config leaves none current, and
                    // GetCurrentFieldConfigValue then returns "". A deleted built-in comes back on
                    // the next InitBuiltInTemplates.
                    return ExecuteNonQuery(conn, "DELETE FROM " + FieldTab + " WHERE Name=@n", "@n", name) > 0;
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DeleteFieldConfig " + name, ex));
                return false;
            }
        }
        #endregion

        #region 本地 OCR 记录索引
        /// <summary>
        /// 插入或更新一条本地 OCR 记录
        /// </summary>
        public static void UpsertLocalOcrIndex(string ocrid, string localPath, string filename, string folderName, string serverTime,
            string ossJpgName, long fileSize, string status, string batchId, string format, string jpgUrl, string errorInfo,
            int progress, int isImported, string beizhu, string originalName)
        {
            // Rows are keyed by ocrid, so an empty one is not stored.
            if (string.IsNullOrEmpty(ocrid)) return;
            try
            {
                using (var conn = Open())
                {
                    // CreatedAt is not in the update list, so it keeps the time of the first
                    // insert. ImportedTime is never touched here.
                    ExecuteNonQuery(conn, "INSERT INTO " + IndexTab + " (Ocrid, LocalPath, FileName, FolderName, ServerTime, OssJpgName, FileSize, Status, BatchId, " +
                        "Format, JpgUrl, ErrorInfo, Progress, IsImported, Beizhu, OriginalName, CreatedAt) VALUES (@ocrid, @localPath, @fileName, @folderName, " +
                        "@serverTime, @oss, @fileSize, @status, @batchId, @format, @jpgUrl, @errorInfo, @progress, @isImported, @beizhu, @originalName, @createdAt) " +
                        "ON CONFLICT(Ocrid) DO UPDATE SET LocalPath=excluded.LocalPath, FileName=excluded.FileName, FolderName=excluded.FolderName, " +
                        "ServerTime=excluded.ServerTime, OssJpgName=excluded.OssJpgName, FileSize=excluded.FileSize, Status=excluded.Status, " +
                        "BatchId=excluded.BatchId, Format=excluded.Format, JpgUrl=excluded.JpgUrl, ErrorInfo=excluded.ErrorInfo, " +
                        "Progress=excluded.Progress, IsImported=excluded.IsImported, Beizhu=excluded.Beizhu, OriginalName=excluded.OriginalName",
                        "@ocrid", ocrid, "@localPath", localPath, "@fileName", filename, "@folderName", folderName, "@serverTime", serverTime,
                        "@oss", ossJpgName, "@fileSize", fileSize, "@status", status, "@batchId", batchId, "@format", format, "@jpgUrl", jpgUrl,
                        "@errorInfo", errorInfo, "@progress", progress, "@isImported", isImported, "@beizhu", beizhu, "@originalName", originalName,
                        "@createdAt", GetNowTime());
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("UpsertLocalOcrIndex " + ocrid, ex));
            }
        }

        private static LocalOcrIndexRecord ReadIndexRecord(SQLiteDataReader r)
        {
            // Numeric NULLs read as 0, and a NULL IsImported reads as false.
            return new LocalOcrIndexRecord
            {
                Ocrid = DbValueToString(r["Ocrid"]),
                LocalPath = DbValueToString(r["LocalPath"]),
                FileName = DbValueToString(r["FileName"]),
                FolderName = DbValueToString(r["FolderName"]),
                ServerTime = DbValueToString(r["ServerTime"]),
                OssJpgName = DbValueToString(r["OssJpgName"]),
                FileSize = r["FileSize"] == DBNull.Value ? 0L : Convert.ToInt64(r["FileSize"]),
                Status = DbValueToString(r["Status"]),
                BatchId = DbValueToString(r["BatchId"]),
                Format = DbValueToString(r["Format"]),
                JpgUrl = DbValueToString(r["JpgUrl"]),
                // 错误说明多数以 beizhu 保存（errorInfo 传空），界面显示的 ErrorInfo 取保存的那一份
                ErrorInfo = !string.IsNullOrEmpty(DbValueToString(r["Beizhu"])) ? DbValueToString(r["Beizhu"]) : DbValueToString(r["ErrorInfo"]),
                Progress = r["Progress"] == DBNull.Value ? 0 : Convert.ToInt32(r["Progress"]),
                IsImported = r["IsImported"] != DBNull.Value && Convert.ToInt32(r["IsImported"]) != 0,
                OriginalName = DbValueToString(r["OriginalName"]),
                CreatedAt = DbValueToString(r["CreatedAt"]),
                ImportedTime = DbValueToString(r["ImportedTime"]),
            };
        }

        public static LocalOcrIndexRecord GetLocalOcrIndex(string ocrid)
        {
            try
            {
                using (var conn = Open())
                using (var cmd = CreateCommand(conn, "SELECT * FROM " + IndexTab + " WHERE Ocrid=@id", "@id", ocrid))
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? ReadIndexRecord(reader) : null;
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetLocalOcrIndex " + ocrid, ex));
                return null;
            }
        }

        public static List<LocalOcrIndexRecord> GetAllLocalOcrIndex()
        {
            var list = new List<LocalOcrIndexRecord>();
            try
            {
                // The cast sorts ids as numbers, so "10" comes before "9" in descending order. A
                // non-numeric id casts to its leading digits, or 0 if it has none.
                using (var conn = Open())
                using (var cmd = CreateCommand(conn, "SELECT * FROM " + IndexTab + " ORDER BY CAST(Ocrid AS INTEGER) DESC"))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) list.Add(ReadIndexRecord(reader));
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetAllLocalOcrIndex", ex));
            }
            return list;
        }

        public static void MarkLocalOcrImported(string ocrid)
        {
            try
            {
                using (var conn = Open())
                {
                    ExecuteNonQuery(conn, "UPDATE " + IndexTab + " SET IsImported=1, ImportedTime=@t WHERE Ocrid=@id", "@t", GetNowTime(), "@id", ocrid);
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("MarkLocalOcrImported " + ocrid, ex));
            }
        }

        public static void DeleteLocalOcrIndex(string ocrid)
        {
            using (var conn = Open())
            {
                ExecuteNonQuery(conn, "DELETE FROM " + IndexTab + " WHERE Ocrid=@id", "@id", ocrid);
            }
        }

        public static void ClearLocalOcrIndex()
        {
            using (var conn = Open())
            {
                ExecuteNonQuery(conn, "DELETE FROM " + IndexTab);
            }
        }

        /// <summary>
        /// 删除超过 hours 小时仍未成功（状态不是 completed/success）的记录，时间取 ServerTime，没有则取 CreatedAt；返回删除条数
        /// </summary>
        public static int DeleteExpiredNonSuccessRecords(int hours)
        {
            using (var conn = Open())
            {
                // Rows with an empty status are kept. Dividing by 24.0 keeps the fraction, so
                // hours = 1 works; integer division would give 0. Example: hours = 48 removes
                // records older than two days. 'localtime' matches the local times from
                // GetNowTime. A time julianday cannot parse yields NULL, and the row is kept.
                return ExecuteNonQuery(conn, "DELETE FROM " + IndexTab + " WHERE IFNULL(Status,'') NOT IN ('', 'completed', 'success') " +
                    "AND julianday(COALESCE(NULLIF(ServerTime,''), CreatedAt)) < julianday('now','localtime') - @hours / 24.0", "@hours", hours);
            }
        }
        #endregion

        #region 备份 / 还原 / 重置
        /// <summary>备份目录：用户设置 BackupDir，未设置则为 MyDocPath\backup</summary>
        public static string GetBackupDir()
        {
            string dir = OcrCardAll.Properties.Settings.Default.BackupDir;
            if (string.IsNullOrWhiteSpace(dir)) dir = Path.Combine(Data.MyDocPath(), "backup");
            // A failed create is logged and the path is still returned; the later write then
            // fails.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("GetBackupDir " + dir, ex)); }
            return dir;
        }

        /// <summary>备份当前数据库到备份目录，返回备份文件路径，失败返回 ""</summary>
        public static string BackupDatabase()
        {
            try
            {
                // With no current database file there is nothing to back up, and "" is returned.
                if (!File.Exists(DataFilePathName)) return "";
                // Milliseconds in the name keep two backups from the same second apart. The name
                // must match the DataTabname + "_*.db" pattern that ListBackupFiles searches.
                string dest = Path.Combine(GetBackupDir(), Data.DataTabname + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".db");
                using (var src = Open())
                using (var dst = Open(dest))
                {
                    // SQLite's online backup copies a consistent snapshot, and -1 copies all pages
                    // in one step. Open(dest) creates the file.
                    src.BackupDatabase(dst, "main", "main", -1, null, 0);
                }
                return dest;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("BackupDatabase", ex));
                return "";
            }
        }

        /// <summary>备份目录下的备份文件，最新的在前</summary>
        public static List<string> ListBackupFiles()
        {
            try
            {
                // Files are ordered by last write time, not by the timestamp in the name.
                return Directory.GetFiles(GetBackupDir(), Data.DataTabname + "_*.db")
                    .OrderByDescending(f => File.GetLastWriteTime(f)).ToList();
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("ListBackupFiles", ex));
                return new List<string>();
            }
        }

        /// <summary>只保留最新的 keep 个备份</summary>
        public static void CleanOldBackup(int keep)
        {
            // keep = 0 deletes every backup. One failed delete does not stop the rest.
            foreach (string f in ListBackupFiles().Skip(keep))
            {
                try { File.Delete(f); }
                catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("CleanOldBackup " + f, ex)); }
            }
        }

        /// <summary>用备份覆盖当前数据库（先把当前数据库另存一份，另存失败则不还原）</summary>
        public static bool RestoreDatabase(string backupPath)
        {
            try
            {
                if (string.IsNullOrEmpty(backupPath) || !File.Exists(backupPath)) return false;
                // Restore is also refused when the current database file does not exist, because
                // BackupDatabase then returns "".
                if (BackupDatabase() == "") return false;
                using (var src = Open(backupPath))
                using (var dst = Open())
                {
                    // The backup's pages replace the live database's contents.
                    src.BackupDatabase(dst, "main", "main", -1, null, 0);
                }
                // Tables missing from the restored file are created empty.
                CreateTables();
                OcridCache.Reset();
                return true;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("RestoreDatabase " + backupPath, ex));
                return false;
            }
        }

        /// <summary>删除全部表并重建空表（调用方先备份）</summary>
        public static bool ResetDatabase()
        {
            try
            {
                using (var conn = Open())
                {
                    // sqlite_ internal tables such as sqlite_sequence cannot be dropped, so the
                    // query skips them.
                    var tables = new List<string>();
                    using (var cmd = CreateCommand(conn, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'"))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) tables.Add(reader[0].ToString());
                    }
                    // Config and field configurations are dropped too, and built-in templates are
                    // not reinserted here.
                    foreach (string t in tables) ExecuteNonQuery(conn, "DROP TABLE IF EXISTS " + QuoteIdentifier(t));
                    // VACUUM fails inside a transaction, and none is open here. It shrinks the
                    // file after the drops.
                    ExecuteNonQuery(conn, "VACUUM");
                }
                CreateTables();
                OcridCache.Reset();
                return true;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("ResetDatabase", ex));
                return false;
            }
        }

        private static void CreateTables()
        {
            // CreateImageInfoTable also creates the result table. The second CreateCardTable below
            // is a no-op because of IF NOT EXISTS.
            CreateImageInfoTable();
            CreateImageInfoBackupTable();
            CreateLocalOcrIndexTable();
            using (var conn = Open())
            {
                CreateCardTable(conn);
                CreateFieldConfigTable(conn);
            }
        }
        #endregion
    }
}
