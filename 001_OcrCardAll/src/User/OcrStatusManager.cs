/*
 * Keeps a per-image OCR record list (key, source path, last-modified text, recognized flag) as an
 * indented JSON array at JsonFilePath. Nothing is held in memory between calls: each query reloads
 * the file, and each change loads, edits and rewrites the whole list through SaveOcrStatus.
 * GetJpgName turns an incoming name or path into the URL-encoded key that every lookup uses.
 * UpdateOcrStatus fills new records from GetOcrJson, which prefers a stored record and otherwise
 * uses the cache and the source file's write time. The cleanup methods decode keys back to base
 * names and check for the matching .jpg under JmOcrFile().
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Web;
using System.Text;
using static OcrCardAll.User.MainClass;
using static OcrCardAll.User.Data;

namespace OcrCardAll.User
{
    public static class OcrStatusManager
    {
        public static string JsonFilePath = ocrStatus_FilePath;

        // 加载OCR状态列表
        public static List<ImageOcrStatus> LoadOcrStatus()
        {
            try
            {
                if (File.Exists(JsonFilePath))
                {
                    string strJson = File.ReadAllText(JsonFilePath);
                    // Content of ten characters or fewer, such as "[]" or an empty file, is
                    // returned as a new empty list without being parsed.
                    if (strJson.Length>10)
                    {
                        return JsonConvert.DeserializeObject<List<ImageOcrStatus>>(strJson);

                    }
                   else
                    {
                        return new List<ImageOcrStatus>();
                    }
                   
                }
                else
                {
                    return new List<ImageOcrStatus>();
                }
            }
            catch (Exception ex)
            {
                // 捕获异常并处理
                Console.WriteLine("Error occurred while loading OCR status. Exception message: " + ex.Message);
                // Read or parse failures are logged and become an empty list, so a save that
                // follows in the same call rewrites the file starting from that empty list.
                WriteLog(GetErrLog("", ex));
                return new List<ImageOcrStatus>();
            }
        }
        // 保存OCR状态列表
        public static void SaveOcrStatus(List<ImageOcrStatus> ocrStatusList)
        {
            // The file is replaced, not appended to, so callers must pass the full list they
            // loaded; write errors are not caught here and reach the caller.
            string jsonString = JsonConvert.SerializeObject(ocrStatusList, Formatting.Indented);
            File.WriteAllText(JsonFilePath, jsonString);
            
        }
        // 更新OCR状态
        public static void UpdateOcrStatus(string fileName, bool isRecognized = false, bool remove = false)

        {
            // 获取要识别的路径名，这里使用文件名作为路径名
            string jpgname = GetJpgName(fileName);
            // With remove set, the record is deleted and the method returns at once; isRecognized
            // is ignored.
            if (remove)
            {
                DeleteOcrStatus(jpgname);
                return;
            }

            // 加载OCR状态列表
            List<ImageOcrStatus> ocrStatusList = LoadOcrStatus();
            // 如果文件名为空，则直接返回
            if (jpgname == "")
            {
                return;
            }

            // 获取完整的路径名
            string pathname = GetOcrJson(jpgname)["pathname"];

            // 获取LastModified
            string LastModified = GetOcrJson(jpgname)["getlastModified"];

            // 在OCR状态列表中查找匹配的路径名
            var existingStatus = ocrStatusList.Find(i => i.FileName == jpgname);
            // An existing record keeps its stored path and time; IsRecognized only moves from
            // false to true, so passing false never clears it.
            if (existingStatus != null)
            {
                // 如果原识别状态为假，则更新为真
                if (!existingStatus.IsRecognized && isRecognized)
                {
                    existingStatus.IsRecognized = isRecognized;
                }

            }
            else
            {
                // 否则，添加新的OCR状态到列表中
                ocrStatusList.Add(new ImageOcrStatus
                {
                    FileName = jpgname,
                    Pathname = pathname,
                    LastModified = LastModified,
                    IsRecognized = isRecognized
                });
            }

            // 保存更新后的OCR状态列表
            SaveOcrStatus(ocrStatusList);


        }



        // 获取OCR状态
        public static bool GetOcrStatus(string fileName)
        {
            // 获取要识别的文件名
            string jpgname = GetJpgName(fileName);
            // 加载OCR状态列表
            List<ImageOcrStatus> ocrStatusList = LoadOcrStatus();

            // 在OCR状态列表中查找匹配的文件名
            var existingStatus = ocrStatusList.Find(i => i.FileName == jpgname);
            if (existingStatus != null)
            {
                // 返回识别状态
                return existingStatus.IsRecognized;
            }
            else
            {
                // 如果未找到匹配的文件名，则返回false
                return false;
            }
        }
        //获取最后修改时间
        public static string GetOcrLastModified(string fileName)
        {
            string jpgname = GetJpgName(fileName);
            // 加载OCR状态列表
            List<ImageOcrStatus> ocrStatusList = LoadOcrStatus();

            // 在OCR状态列表中查找匹配的文件名
            var existingStatus = ocrStatusList.Find(i => i.FileName == jpgname);
            // The empty string is what GetOcrJson takes to mean that no stored record exists.
            if (existingStatus != null)
            {
                // 返回最后修改时间
                return existingStatus.LastModified;
            }
            else
            {
                // 如果未找到匹配的文件名，则返回空字符串
                return "";
            }
        }
        //获取识别路径
        public static string GetOcrPathname(string fileName)
        {
            string jpgname = GetJpgName(fileName);
            // 加载OCR状态列表
            List<ImageOcrStatus> ocrStatusList = LoadOcrStatus();

            // 在OCR状态列表中查找匹配的文件名
            var existingStatus = ocrStatusList.Find(i => i.FileName == jpgname);
            if (existingStatus != null)
            {
                // 返回识别路径
                return existingStatus.Pathname;
            }
            else
            {
                // 如果未找到匹配的文件名，则返回空字符串
                return "";
            }
        }
        //删除
        public static void DeleteOcrStatus(string fileName)
        {
            string jpgname = GetJpgName(fileName);
            // 加载OCR状态列表
            List<ImageOcrStatus> ocrStatusList = LoadOcrStatus();

            // 在OCR状态列表中查找匹配的文件名
            var existingStatus = ocrStatusList.Find(i => i.FileName == jpgname);
            if (existingStatus != null)
            {
                // Only the first match is removed, and the file is saved only when a match was
                // found.
                ocrStatusList.Remove(existingStatus);
                // 保存更新后的OCR状态列表
                SaveOcrStatus(ocrStatusList);
                return;
            }
        }


        /// <summary>
        /// Builds the record key from a name or path: it percent-decodes twice, reduces the name to
        /// a base name, decodes twice more, then URL-encodes unless IsPossiblyDoubleEncoded reports
        /// true. HttpUtility.UrlEncode writes a space as "+", so a base name "a b" is stored as
        /// "a+b"; the cleanup methods reverse this with UrlDecode.
        /// </summary>
        public static  string GetJpgName(string fileName)
        {
            // Two decodes undo double encoding, e.g. "%2520" becomes "%20" and then " ".
            fileName = Uri.UnescapeDataString(fileName);
            fileName = Uri.UnescapeDataString(fileName);
            string s;
            string p;
            string d = Path.GetDirectoryName(fileName);
            string ext= Path.GetExtension(fileName);
            // Names over ten characters whose directory part IsPath accepts lose both directory
            // and extension; a .jpg name whose directory IsPath rejects loses only the extension;
            // any other input is kept whole, extension included.
            if (fileName.Length>10 && IsPath(d))
            {
                s= Path.GetFileName(fileName);
                s = Path.GetFileNameWithoutExtension(s);
            }
            else if (string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) && !IsPath(d))
            {
                s = Path.GetFileNameWithoutExtension(fileName);
            }
            else
            {
                s=fileName;
            }
         
            s = Uri.UnescapeDataString(s);
            s = Uri.UnescapeDataString(s);
            if (!IsPossiblyDoubleEncoded(s))
            {
                s = HttpUtility.UrlEncode(s, Encoding.UTF8);

            }


            return s;
        }

        //清除缓存文件
        /// <summary>
        /// //删除缓存超过48小时的文件
        /// </summary>
        public static void DeleteFileIfOlderThan48Hours()
        {
            try
            {
                if (File.Exists(JsonFilePath))
                {
                    // Both times are local. After more than 48 hours without a write, the whole
                    // status file is deleted and LoadOcrStatus returns empty lists; every save
                    // resets the write time, so a file that keeps being updated is kept.
                    DateTime lastModifiedTime = File.GetLastWriteTime(JsonFilePath);
                    TimeSpan elapsedTime = DateTime.Now - lastModifiedTime;

                    // 如果文件修改时间与当前时间的差值大于48小时，则删除文件
                    if (elapsedTime.TotalHours > 48)
                    {
                        Pic.DeleteFile(JsonFilePath);
                        Console.WriteLine("文件已删除");
                    }

                }
       

            }
            catch (Exception ex)
            { WriteLog(GetErrLog("", ex)); }
        }
        //删除不存在的文件

        public static void DeleteFileIfOnFile()
        {
            // 加载OCR状态列表
            List<ImageOcrStatus> ocrStatusList = LoadOcrStatus();

            // The index advances only when an entry is kept, because RemoveAt shifts the next
            // entry into slot i; the file is saved after each removal.
            int i = 0;
            while (i < ocrStatusList.Count)
            {
                var existingStatus = ocrStatusList[i];
                string fileName = HttpUtility.UrlDecode(existingStatus.FileName, Encoding.UTF8);
                // Keys are decoded back to base names and expected as "<name>.jpg" under
                // JmOcrFile(); an empty name or a missing image drops the entry.
                string fnjpg = Path.Combine(JmOcrFile(), fileName + ".jpg");
                if (fileName == "" || !File.Exists(fnjpg))
                {
                    ocrStatusList.RemoveAt(i);
                    SaveOcrStatus(ocrStatusList);
                }
                else
                {
                    i++;

                }

            }

        }
      //删除OCR识别是1的文件和状态

        public static void DeleteFileOK()
        {
            // 加载OCR状态列表
            List<ImageOcrStatus> ocrStatusList = LoadOcrStatus();
            int i = 0;
            while (i < ocrStatusList.Count)
            {
                var existingStatus = ocrStatusList[i];
                string fileName = HttpUtility.UrlDecode(existingStatus.FileName, Encoding.UTF8);
                string fnjpg = Path.Combine(JmOcrFile(), fileName + ".jpg");
                // GetOcrStatus rereads the file, so once DeleteOcrStatus has removed this record,
                // the same index reads false on the next pass and the loop moves on; the local
                // list itself is never shortened.
                bool IsRecognized =GetOcrStatus(fnjpg);

                if (IsRecognized)
                {
                    Pic.DeleteFile(fnjpg);
                    
                    OcrStatusManager.DeleteOcrStatus(fnjpg);
                }
                else
                {
                    i++;

                }
            }
        }




        //获取OCR记录值  ："getlastModified":"", "pathname":""
        public static Dictionary<string, string> GetOcrJson(string jpgname)

        {
            Dictionary<string, string> existingStatus = new Dictionary<string, string>();

            try
            {
                DateTime lastModified = DateTime.MinValue;
                string pathname = "";
                string getlastModified = "";
                //从文件获取最后记录
                string retLastModified = GetOcrLastModified(jpgname);
                //如果不为空则使用记录
                if (retLastModified != "")
                {




                    // A stored record with a non-empty time supplies both values, so neither the
                    // cache nor the source file is read for that key.
                    pathname = GetOcrPathname(jpgname);
                    getlastModified = retLastModified;

                }
                else
                {

                    // With no record, the path is read from the cache under "<key without
                    // extension>_path"; when that is empty, the time stays DateTime.MinValue in
                    // its string form.
                    pathname = Cache.GetCache(Path.GetFileNameWithoutExtension(jpgname) + "_path");

                    if (pathname != "")
                    {
                        // 创建一个FileInfo对象
                        FileInfo fileInfo = new FileInfo(pathname);

                        // 获取最后修改时间
                        lastModified = fileInfo.LastWriteTime;

                    }
                    getlastModified = lastModified.ToString();


                }

                existingStatus.Add("pathname", pathname);

                // The text is parsed with the current culture. A time that parses is returned and
                // also written to the cache under "getlastModified"; otherwise the fixed 1900
                // value is returned and the cache is left untouched.
                if (DateTime.TryParse(getlastModified, out lastModified))
                {
                    existingStatus.Add("getlastModified", getlastModified);
                    Cache.UpdateContent("getlastModified", getlastModified);

                }
                else
                {
                    string tt = "1900-01-01 01:01:01";
                    existingStatus.Add("getlastModified", tt);

                }


            }
            catch (Exception ex)
            {
                ExMsnStr(ex.ToString());
                WriteLog(GetErrLog("", ex));
                // Both keys stay present after an exception, as UpdateOcrStatus indexes both directly.
                if (!existingStatus.ContainsKey("pathname")) existingStatus.Add("pathname", "");
                if (!existingStatus.ContainsKey("getlastModified")) existingStatus.Add("getlastModified", "1900-01-01 01:01:01");
            }
            return existingStatus;



        }




    }
}
