/*
 * Works out where the program keeps its data, its settings file and its results, builds the
 * service addresses it calls, and checks whether output files are held open elsewhere. Data's
 * static fields are set in order when the type is first used, and some of them touch the disk,
 * probe folders or can end the process. Most path methods look in the Cache first and write what
 * they compute back to it, so later calls reuse one answer. When nothing is cached, MyDocPath
 * falls back to JmOcrSavePath, which probes candidate folders for write access. The settings file
 * jmconfig.data, kept in MyDocPath, is created by SetJsonFile, read by Readjson and changed by
 * UpJmconfig. FileStatus is used before results are written, to see whether the target xlsx, docx
 * or pdf is held open by another program.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace OcrCardAll.User
{
    class Data
    {
        public static string PName = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().GetName().Name);
        public static string Value = "V" + System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Data).Assembly.Location).FileVersion;

        // The environment setting OCRCARDALL_SERVICE (e.g. http://127.0.0.1:8090/) points every service address at a server on this machine.
        public static string service = Environment.GetEnvironmentVariable("OCRCARDALL_SERVICE");
        public static string UpUrl = service != null ? service + "dll/" : "https://soft.ocrcloud.example/dll/";
        public static string siteurl = service ?? "https://it.ocrcloud.example/";
        public static string webSocke = service != null ? "ws://" + new Uri(service).Host : "ws://it.ocrcloud.example";
        public static string otherLoginurl = siteurl;
        public static string ossurl = service ?? "http://oss.ocrcloud.example/";
        /// <summary>
        /// These addresses are joined by plain concatenation, so siteurl must end with "/";
        /// moneyurl and dowmcounturl use ConcatenateUrl, which does not need that.
        /// </summary>
        public static string sign_CS = siteurl + "user/lib/alisdk/oss/php/sign_CS_mkey.php";
        public static string objectName = "ocrdir/";
        public static string ocrpcdir = siteurl + "user/lib/";
        public static string excelphpfile = ocrpcdir + "OcrPcXslxJson.NPOI.php";
        public static string cardphpfile = ocrpcdir + "OcrPcCard.NPOI.php";
        public static string company = "示例软件公司";
        public static string getcookieurl = siteurl + "user/pcapp/login.loading.php";

        /// <summary>
        /// Carries the entry assembly name, so each program built on this class sends its own agent
        /// string.
        /// </summary>
        public static string userAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64; CSPC;" + PName + ".exe)";

        public static string HbFolderName = "hbfile";
        public static int picMax = 3900;//切图最大高度

        /// <summary>
        /// Holds the local application data folder, not Documents. It is the first folder
        /// JmOcrSavePath tries, and IsDirectoryWriteLine tests it differently from the others.
        /// </summary>
        public static string MyDocuments = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static string DesktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        public static string OcrSaveDirName = "ocr_jm189cn";
        public static string SqliteSaveDirName = "jm189cnOcrData";
        public static string ExePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The probe image that IsJpgWrite copies into a candidate folder to prove it can be
        /// written.
        /// </summary>
        public static string sourceFacePng = Path.Combine(ExePath, "face.png");
        public static string loginExe = Path.Combine(ExePath, "loginweb", "GeckoFX.exe");

        public static int MaxPageVip = 100;
        public static int MaxPage = 200;
        public static int MaxSqldata = 99999;
        public static int Mfpicwh = 3900;

        public static int pageSize = 30;
        public static string getcookie = "getcookie";
        public static bool yuanwenjian = false;

        public static int cutAuto = 3800;
        public static int maxhbint = 20;
        public static int maxJpgZip = 3800;

        /// <summary>
        /// Calls MyDocPath while the type is being set up, so the first use of Data already runs
        /// the folder probe, which ends the process when no candidate folder is writable.
        /// </summary>
        public static string sFileName = Path.Combine(MyDocPath(), "colname.txt");
        public static int lodindexV = 9999;
        /// <summary>
        /// Read once, through Pic.RedText, when the type is set up.
        /// </summary>
        public static string columnNameTrue = Pic.RedText(sFileName);

        public static string sqlConfigTabName = "Config";
        public static string sqlConfigColName = "sindex";

        public static string AutoUpdater = "AutoUpdater.exe";
        public static string configname = "config_card.json";


        public static string winTitle = "眼精星"; //Win显示名称
        public static string jianch = "眼精星";

        public static string DataTabname = "OcrCardAll";
        public static string Upname = DataTabname + "_setup.exe";
        public static string opnefileName = "yanjxcn_ocr_auto.exe";

        /// <summary>
        /// Static initializers run top to bottom, so configname and AutoUpdater must stay above
        /// this line. Moved below it, they would still be null when ReadConfigjsonArr runs.
        /// ReadConfigjsonArr stores all three keys, with null for any it could not read, so the
        /// lookups below find each key.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> setwin = ReadConfigjsonArr();
        public static string sheetname = setwin["sheetname"];
        public static string servername = setwin["servername"];
        public static string titleindex = setwin["titleindex"];
        public static int maxdata = 300;
        /// <summary>
        /// ConcatenateUrl leaves exactly one slash at the join, so the trailing "/" of siteurl and
        /// the leading "/" here do not double.
        /// </summary>
        public static string moneyurl = ConcatenateUrl(siteurl, "/user/publicClass/moneylist.json");

        /// <summary>
        /// Named per entry assembly, so two programs using this class keep separate status files.
        /// </summary>
        public static string ocrStatus_FilePath = Path.Combine(MyDocPath(), "ocrStatus_" + PName + ".json");
        public static string base64key = "源文件";
        public static string cardid_toux_key = "头像";
        public static string cardid_zhaop_key = "照片";
        public static string dowmcounturl = ConcatenateUrl(siteurl, "/a/soft/ocrcard9999.html?PName=" + PName);
        public static string Jiegou_FilePath = Path.Combine(MyDocPath(), "jiegou_name.txt");
        public static string get_tasksUrl = siteurl + "user/httpAsync/get_tasks.php";
        public static string start_ocrUrl = siteurl + "user/httpAsync/start_ocr.php?ispc=true&imgd=true";




        /// <summary>
        /// The face name comes from the argument, then the cached "ieface", then "ocr_" + sheetname
        /// + "face". The png path is placed under MyDocPath\face, and that folder is not created
        /// here.
        /// </summary>
        public static string SetFaceName(string ieface = "")
        {
            if (ieface == "")
            {
                ieface = Cache.GetCache("ieface");
            }
            if (ieface == "")
            {
                ieface = "ocr_" + sheetname + "face";
            }
            string UniqueNumber = Http2Web.RemoveAllChineseAndSymbol(ieface);
            // Only the last 10 characters left after RemoveAllChineseAndSymbol are kept (all of
            // them when fewer remain), so two names that end the same share one png.
            UniqueNumber = UniqueNumber.Substring(Math.Max(0, UniqueNumber.Length - 10)) + ".png";
            string FacePng = Path.Combine(MyDocPath(), "face", UniqueNumber);
            return FacePng;
        }

        /// <summary>
        /// Ten digits of month, day, hour, minute and second, then a random number from 100 to 998,
        /// since the upper bound of Next is excluded. Each call seeds a new Random from a fresh
        /// Guid, so calls in the same tick still differ.
        /// </summary>
        public static string Sjint()
        {
            string sj = DateTime.Now.ToString("MMddHHmmss") + new Random(Guid.NewGuid().GetHashCode()).Next(100, 999).ToString();
            return sj;
        }
        /// <summary>
        /// Null, "" and "0" all give 0. Any other text goes to int.Parse, which throws on text that
        /// is not a number or on a value out of int range.
        /// </summary>
        public static int DataStingToint(string varue)
        {
            int maxOrigPageIndex = 0;
            if (varue != "" && varue != "0" && varue != null)
            {
                maxOrigPageIndex = int.Parse(varue);
            }
            return maxOrigPageIndex;
        }


        //查询列表排序号，用于识别前效验，为1时跳过效验，等于0 时开启效验
        public static int Rank()
        {
            int orderly;
            string Rank = Cache.GetCache("rank");
            // A cached value shorter than two characters, such as "1", is not used. The "rank" key
            // of jmconfig.data is read instead.
            if (Rank.Length < 2)
            {
                Rank = Data.Readjson("rank");
            }
            orderly = DataStingToint(Rank);
            return orderly;
        }

        /// <summary>
        /// Returns the text between "UserID=" and the next ";" in the cookie, or "" when the cookie
        /// is five characters or shorter. Cookie() is called twice here, and each call can read the
        /// settings file.
        /// </summary>
        public static string Mid()
        {
            string mid = "";
            if (Cookie().Length > 5)
            {
                mid = Http2Web.GetValue(Cookie(), "UserID=", ";");
            }
            return mid;
        }
        public static int Money()
        {
            int money = DataStingToint(Cache.GetCache("money"));
            return money;
        }

        public static string Mkey()
        {
            string mkey = Cache.GetCache("mkey");
            return mkey;
        }

        /// <summary>
        /// A cached cookie is used only if GetCookie.IsCookie accepts it; otherwise the "cookie"
        /// key of jmconfig.data is used.
        /// </summary>
        public static string Cookie()
        {
            string cookie = Cache.GetCache("cookie");
            if (!GetCookie.IsCookie(cookie))
            {
                cookie = Data.Readjson("cookie");
            }
            return cookie;
        }

        public static string Uname()
        {
            string uname = Cache.GetCache("uname");
            return uname;
        }
        public static string Url()
        {
            string url = Cache.GetCache("djurl");
            return url;
        }

        //数据保存文件夹
        public static string OcrSavePath()
        {
            // Once cached, the path is returned without checking that it still exists or still
            // matches jmconfig.data.
            string path;
            string OcrSave1 = Cache.GetCache("OcrSavePath");
            if (OcrSave1 != null && OcrSave1 != "")
            {
                return OcrSave1;
            }

            // SetJmconfigFileName creates the MyDocPath folder as a side effect of this check.
            if (File.Exists(SetJmconfigFileName("jmconfig.data")))//jmconfig.data
            {
                path = Data.Readjson("OcrSavePath");
            }
            else
            {
                path = Jm189cnFile();
            }
            // A path that contains "beldarex" is used as given. Any other path gets OcrSaveDirName
            // added, so "D:\out" becomes "D:\out\ocr_jm189cn".
            if (!path.Contains("beldarex"))
            {
                path = Path.Combine(path, OcrSaveDirName);
            }
            Pic.CreateFolder(path);

            Cache.UpdateContent("OcrSavePath", path);
            return path;
        }

        public static string HbFile()
        {
            // Every call goes through OcrSavePath and recreates the folder if it is gone.
            // HbFileLShi puts "lingshi" below it in the same way.
            string hbFile = Path.Combine(Data.OcrSavePath(), Data.HbFolderName);
            Pic.CreateFolder(hbFile);
            return hbFile;
        }
        public static string HbFileLShi()
        {
            string hbFile = Path.Combine(HbFile(), "lingshi");
            Pic.CreateFolder(hbFile);
            return hbFile;
        }
        public static string Rankinfo()
        {
            string rankinfo = Cache.GetCache("rankinfo");
            return rankinfo;
        }
        # region 保存文件夹
        /// <summary>
        /// Tries local application data, the desktop, then "jmkjdata" on drives D to G, in that
        /// order. The first folder that passes IsDirectoryWriteLine wins, and the result is [its
        /// jm189cnOcrData subfolder, the folder itself]. MyDocPath uses index 0, and
        /// JmOcrResultSaveFile uses index 1. If none passes, an error is posted and the process
        /// exits. After an exception this returns null, which callers index directly.
        /// </summary>
        public static string[] JmOcrSavePath()
        {
            string folderName = "jmkjdata";
            try
            {
                string DDrive = Path.Combine("d:\\", folderName);
                string EDrive = Path.Combine("e:\\", folderName);
                string FDrive = Path.Combine("f:\\", folderName);
                string GDrive = Path.Combine("g:\\", folderName);
                //文件夹1
                string savefile1 = Path.Combine(MyDocuments, Data.SqliteSaveDirName);
                string savefile2 = Path.Combine(DesktopDirectory, Data.SqliteSaveDirName);
                string savefile3 = Path.Combine(DDrive, Data.SqliteSaveDirName);
                string savefile4 = Path.Combine(EDrive, Data.SqliteSaveDirName);
                string savefile5 = Path.Combine(FDrive, Data.SqliteSaveDirName);
                string savefile6 = Path.Combine(GDrive, Data.SqliteSaveDirName);
                if (IsDirectoryWriteLine(MyDocuments))
                {
                    Pic.CreateFolder(savefile1);
                    return new[] { savefile1, MyDocuments };
                }
                else
                if (IsDirectoryWriteLine(DesktopDirectory))
                {
                    Pic.CreateFolder(savefile2);
                    return new[] { savefile2, DesktopDirectory };
                }
                else
                if (IsDirectoryWriteLine(DDrive))
                {
                    Pic.CreateFolder(savefile3);
                    return new[] { savefile3, DDrive };
                }
                else
                if (IsDirectoryWriteLine(EDrive))
                {
                    Pic.CreateFolder(savefile4);
                    return new[] { savefile4, EDrive };
                }
                else
                if (IsDirectoryWriteLine(FDrive))
                {
                    Pic.CreateFolder(savefile5);
                    return new[] { savefile5, FDrive };
                }
                else
                if (IsDirectoryWriteLine(GDrive))
                {
                    Pic.CreateFolder(savefile6);
                    return new[] { savefile6, GDrive };
                }
                else
                {
                    Http2Web.ErrLogPost("8899", "创建OCR文件保存文件夹失败");
                    MainClass.InfoMsn("创建OCR文件保存文件夹失败，程序没找到有写入权限的磁盘，或联系" + Data.sheetname + "解决！");
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("JmOcrSavePath_ex:" + ex);
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            return null;
        }
        /// <summary>
        /// Every candidate is created first, so probing D to G can leave empty "jmkjdata" folders
        /// behind. Other folders must first accept a full-control rule for the current user and
        /// then pass the image copy test. For MyDocuments the copy test runs only when the source
        /// face.png exists and no face.png is already there; otherwise the folder passes as long as
        /// it exists.
        /// </summary>
        public static bool IsDirectoryWriteLine(string direcory)
        {
            string targetFacePng = Path.Combine(direcory, "face.png");
            Pic.CreateFolder(direcory);
            if (direcory != MyDocuments)
            {
                if (SetFileRole(direcory))
                {
                    return IsJpgWrite(targetFacePng);
                }
            }
            else
            {
                if (!Directory.Exists(direcory))
                {
                    return false;
                }
                try
                {
                    if (File.Exists(Data.sourceFacePng) && !File.Exists(targetFacePng))
                    {
                        //复制文件,是否完整，是否能打开成功
                        return IsJpgWrite(targetFacePng);
                    }
                    return true;

                }
                catch (System.Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog(direcory + "无写权限", ex));
                    return false;
                }

            }
            return false;
        }


        /// <summary>
        /// Write access is proved by copying the probe image, loading it as an image and saving it
        /// again as "&lt;target&gt;.jpg". Pic.CopyFile or Pic.DeleteFile returning 0 counts as
        /// failure, and so does any exception.
        /// </summary>
        public static bool IsJpgWrite(string targetFacePng)
        {
            try
            {
                //复制文件,是否完整，是否能打开成功
                int copyFileRet = Pic.CopyFile(Data.sourceFacePng, targetFacePng, false);
                if (copyFileRet == 0)
                {
                    return false;
                }
                // Image.FromFile keeps the file locked until it is disposed, so this using block
                // must end before the DeleteFile below.
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(targetFacePng))
                {
                    //创建测试文件成功，保存jpg格式头部
                    image.Save(targetFacePng + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                }

                //移除测试文件
                if (File.Exists(targetFacePng))
                {
                    int deleteFlag = Pic.DeleteFile(targetFacePng);
                    if (deleteFlag == 0)
                    {
                        return false;
                    }
                    Pic.DeleteFile(targetFacePng + ".jpg");
                    return true;
                }
                // Reached only when the copy is already gone after the save; the ".jpg" test file
                // is then not deleted.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 方法名：WriteTextBool
        // 功能描述：尝试将文件写入到dirPath地址，以此测试文本可写性
        // 参数dirPath：要测试可写性的目录路径
        // 返回值：如果能成功写入文件则返回true，否则返回false
        // 异常处理：捕获所有非致命异常，并返回false表示写入失败
        public static bool WriteTextBool(string dirPath)
        {
            try
            {
                // 使用using语句确保文件创建后被正确释放资源
                using (File.Create(
                    Path.Combine(dirPath, Path.GetRandomFileName()), // 生成随机文件名以避免覆盖现有文件
                    1, // 缓冲区大小
                    FileOptions.DeleteOnClose)) // 退出using范围后自动删除文件
                { }

                return true;
            }
            catch
            {
                return false;
            }
        }


        public static bool IsHb()
        {
            return MainClass.GetCacheLbool()["ishb"];
        }


        // 设置JSON文件
        public static void SetJsonFile(bool shouldCreate = false)
        {
            // These defaults are what a new jmconfig.data holds: rank 0, an empty cookie and the
            // current version string.
            int maxOrigPageIndex = 0;
            string cookie = "";
            // This is worked out, and its folders are created, even when the file already exists
            // and nothing is written.
            string ocrsave = Jm189cnFile();
            string jmconfigName = SetJmconfigFileName("jmconfig.data");

            try
            {
                // The file is written when it is missing or when shouldCreate is true; Readjson
                // passes true to rebuild a file it could not read. The result is one line of JSON
                // such as {"rank":0,"OcrSavePath":"...","cookie":"","ver":"V..."}.
                if (!File.Exists(jmconfigName) | shouldCreate)
                {
                    var config = new
                    {
                        rank = maxOrigPageIndex,
                        OcrSavePath = ocrsave,
                        cookie = cookie,
                        ver = Data.Value
                    };

                    string jsonData = JsonConvert.SerializeObject(config); // 转换为JSON字符串
                    File.WriteAllText(jmconfigName, jsonData);

                }
            }
            catch (System.Exception ex)
            {
                // Errors are only logged, so a caller cannot tell whether the file was written.
                Console.WriteLine("设置 JSON 文件时出现异常：" + ex.Message); // 显示异常信息
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Sets one key of jmconfig.data to v, creating the file first if needed. A value that is a
        /// rooted path is normalized and stored as a string, and any other value is stored
        /// unchanged. A key the file lacks is added. Returns false, after showing and logging the
        /// error, if reading, parsing or writing fails.
        /// </summary>
        public static bool UpJmconfig(string key, string v)
        {
            string jmconfigPath = SetJmconfigFileName("jmconfig.data");

            try
            {
                // 规范化路径
                string correctedPath = NormalizePathIfNeeded(v);

                if (!File.Exists(jmconfigPath))
                {
                    Data.SetJsonFile();
                }

                string json = File.ReadAllText(jmconfigPath);
                dynamic jsonObj = JsonConvert.DeserializeObject(json);

                // 替换原始值
                jsonObj[key] = correctedPath;

                string updatedJson = JsonConvert.SerializeObject(jsonObj, Formatting.None);

                File.WriteAllText(jmconfigPath, updatedJson);
                return true;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(key + " |v:" + v + " |UpJmconfig_ex:", ex));
                return false;
            }
        }

        /// <summary>
        /// 生成Jmconfig.data文件的完整路径。
        /// </summary>
        /// <param name="dataname">数据文件名称</param>
        /// <returns>完整的文件路径字符串</returns>
        public static string SetJmconfigFileName(string dataname = "jmconfig.data")
        {
            // Creating MyDocPath here means that any read or write of the settings file can
            // trigger the folder probe on first use.
            Pic.CreateFolder(MyDocPath());
            return Path.Combine(MyDocPath(), dataname);
        }

        /// <summary>
        /// Returns the string value of key from jmconfig.data. A rooted path is normalized first. A
        /// missing file is created with defaults, and "" is returned without reading it.
        /// </summary>
        public static string Readjson(string key)
        {
            string jmconfigName = SetJmconfigFileName("jmconfig.data");
            string name = "";
            if (!File.Exists(jmconfigName))
            {
                Data.SetJsonFile();
                return "";
            }else using (StreamReader file = File.OpenText(jmconfigName))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                try
                {
                    JObject o2 = (JObject)JToken.ReadFrom(reader);
                    // If the key is absent, o2[key] is null and ToString throws. The catch below
                    // then deletes the whole file and rebuilds it with defaults, so one missing
                    // key resets every stored setting.
                    name = NormalizePathIfNeeded(o2[key].ToString());

                    // An OcrSavePath that is not rooted or does not exist only raises a warning;
                    // it is still returned.
                    if (key == "OcrSavePath" && (!IsPath(name) || !Directory.Exists(name)))
                    {
                        Console.WriteLine("Readjson路径非法：" + name);
                        MainClass.WriteLog("Readjson路径非法：" + name);
                        MainClass.InfoMsn("非法路径，请更换！");
                    }

                    file.Close();
                    (reader as IDisposable).Dispose();
                }
                catch (Exception ex)
                {
                    MainClass.ExMsnStr(ex.ToString());
                    // The reader is closed before Pic.DeleteFile, because an open handle on the
                    // file could keep the delete from succeeding.
                    file.Close();
                    (reader as IDisposable).Dispose();
                    Pic.DeleteFile(jmconfigName);
                    Data.SetJsonFile(true);
                    MainClass.WriteLog(MainClass.GetErrLog(jmconfigName, ex));
                    return "";
                }
            }
            return name;
        }
        /// <summary>
        /// Gives the current user full control of the folder, inherited by its subfolders and
        /// files, through a new DirectorySecurity that holds only that one rule. Returns false and
        /// logs if the call throws, for example when the process is not allowed to change the
        /// folder's access rules.
        /// </summary>
        public static bool SetFileRole(string foldPath)
        {
            bool isok = true;
            try
            {
                DirectorySecurity dirSecurity = new DirectorySecurity();
                string user = Environment.UserName;

                dirSecurity.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));

                // 应用许可权限
                Directory.SetAccessControl(foldPath, dirSecurity);
            }
            catch (System.Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(foldPath, ex));
                isok = false;
            }
            return isok;
        }

        /// <summary>
        /// Returns [jpg folder, temporary jpg folder, result folder]. Cached values are used first.
        /// The defaults are MyDocPath\JmOcrFile, its lingshi subfolder, and the writable base
        /// folder that JmOcrSavePath found, not its data subfolder. All three are written back to
        /// the cache and created. On an exception the result is null.
        /// </summary>
        public static string[] JmOcrResultSaveFile()
        {
            string melvitoFile, melvitoFile_ls, ocrKqFile;
            string[] arr = null;
            try
            {
                string ocrsave = Cache.GetCache("ocrsave");

                string jpgsave = Cache.GetCache("jpgsave");
                if (jpgsave != null && jpgsave != "")
                {
                    melvitoFile = jpgsave;
                }
                else
                {
                    melvitoFile = Path.Combine(Data.MyDocPath(), "JmOcrFile");
                }

                string jpgsavels = Cache.GetCache("jpgsavels");
                if (jpgsavels != null && jpgsavels != "")
                {
                    melvitoFile_ls = jpgsavels;
                }
                else
                {
                    melvitoFile_ls = Path.Combine(Data.MyDocPath(), "JmOcrFile", "lingshi");
                }

                if (ocrsave != null && ocrsave != "")
                {
                    ocrKqFile = ocrsave;
                }
                else
                {
                    ocrKqFile = Data.JmOcrSavePath()[1];
                }
                // An invalid result folder only triggers a warning; it is still cached and
                // returned.
                if (!Data.IsPath(ocrKqFile) || !Directory.Exists(ocrKqFile))
                {
                    Console.WriteLine("JmOcrResultSaveFile路径非法：" + ocrKqFile);
                    MainClass.WriteLog("JmOcrResultSaveFile路径非法：" + ocrKqFile);
                    MainClass.InfoMsn("非法路径，请更换！");
                }
                Cache.UpdateContent("jpgsave", melvitoFile);
                Cache.UpdateContent("jpgsavels", melvitoFile_ls);
                Cache.UpdateContent("ocrsave", ocrKqFile);

                arr = new[] { melvitoFile, melvitoFile_ls, ocrKqFile };

                Pic.CreateFolder(melvitoFile);
                Pic.CreateFolder(melvitoFile_ls);
                Pic.CreateFolder(ocrKqFile);

            }
            catch (Exception ex)
            {
                Console.WriteLine("JmOcrResultSaveFile_ex:" + ex);
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            return arr;
        }
        public static string Pdf2FlilePath()
        {
            // Uses the cached "JpgFilePath" if set, or OcrSavePath\Pdf2Jpg. The answer is cached
            // and the folder created.
            string pdf2jpgpath = Cache.GetCache("JpgFilePath");
            string saveFilePath;
            if (pdf2jpgpath != null && pdf2jpgpath != "")
            {
                saveFilePath = pdf2jpgpath;
            }
            else
            {
                saveFilePath = Path.Combine(Data.OcrSavePath(), "Pdf2Jpg");
            }
            Cache.UpdateContent("JpgFilePath", saveFilePath);
            Pic.CreateFolder(saveFilePath);
            return saveFilePath;
        }
        public static string MyDocPath()
        {
            string mydoc = Cache.GetCache("MyDocPath");
            if (mydoc != null && mydoc != "")
            {
                return mydoc;
            }
            // Only index 0 of the probe is used here. The return below runs the probe again
            // instead of returning this value, so an uncached call probes twice.
            mydoc = Data.JmOcrSavePath()[0];
            Pic.CreateFolder(mydoc);

            Cache.UpdateContent("MyDocPath", mydoc);
            return Data.JmOcrSavePath()[0];
        }
        /// <summary>
        /// Each of these three calls JmOcrResultSaveFile in full, re-reading the cache and
        /// recreating all three folders, then picks one index.
        /// </summary>
        public static string JmOcrFile()
        {
            return JmOcrResultSaveFile()[0];
        }
        public static string JmOcrFileLs()
        {
            return JmOcrResultSaveFile()[1];
        }
        public static string Jm189cnFile()
        {
            string jm189cnFile = JmOcrResultSaveFile()[2];
            Pic.CreateFolder(jm189cnFile);
            return jm189cnFile;
        }
        #endregion

        #region 页面
        /// <summary>
        /// Only the exact cached text "True" gives true; "true" or any other text gives false.
        /// </summary>
        public static bool GetPicAutoAngle()
        {
            bool ishb = false;
            string mPicAutoAngle = Cache.GetCache("PicAutoAngle");
            if (mPicAutoAngle == "True")
            {
                ishb = true;
            }
            return ishb;
        }
        /// <summary>
        /// Returns sheetname only when the cached "Tabname" is exactly "True"; otherwise it returns
        /// the literal "stname".
        /// </summary>
        public static string TabName()
        {
            string tabname = Data.sheetname;
            string isTabname = Cache.GetCache("Tabname");
            if (isTabname != "True")
            {
                tabname = "stname";
            }
            return tabname;
        }
        /// <summary>
        /// Any non-empty cached "stop" value shows the message and returns true.
        /// </summary>
        public static bool IsShop()
        {
            bool stop = false;
            string stopV = Cache.GetCache("stop");
            if (stopV != "")
            {
                MainClass.InfoMsn("完成识别前不允许修改此项");
                stop = true;
            }
            return stop;
        }
        #endregion


        public static System.Collections.Generic.Dictionary<string, string> ReadConfigjsonArr()
        {
            // 定义要查询的属性名称列表
            string[] propertyNames = new string[] { "servername", "titleindex", "sheetname" };
            System.Collections.Generic.Dictionary<string, string> propertyValues = new System.Collections.Generic.Dictionary<string, string>();
            // The config beside the program's exe is read, whatever the working folder. Without
            // it the updater is asked to fetch it and the process exits, so the return after Exit
            // is never reached.
            string configPath = Path.Combine(Path.GetDirectoryName(typeof(Data).Assembly.Location), Data.configname);
            if (!File.Exists(configPath))
            {
                MainClass.DownloadNewFile(Data.AutoUpdater, Data.configname, "true");
                Environment.Exit(0);
                return propertyValues;
            }

            using (StreamReader file = File.OpenText(configPath))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                // Each of the three keys gets its value, normalized when it is a rooted path, or
                // null when the file lacks the key. A file whose root is not a JSON object throws
                // in JObject.Load and ends in the catch.
                try
                {
                    JObject o2 = JObject.Load(reader);

                    // 遍历属性名称列表，从JSON对象中提取并存储属性值
                    foreach (string propertyName in propertyNames)
                    {
                        JProperty p = o2.Property(propertyName);
                        string v = p != null ? NormalizePathIfNeeded(p.Value.ToString()) : null;
                        if (p != null)
                        {
                            propertyValues[propertyName] = v;
                        }
                        else
                        {
                            propertyValues[propertyName] = null;
                        }
                    }

                    file.Close();
                    (reader as IDisposable).Dispose();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ReadConfigjsonArr_ex:" + ex);
                    // Keys not read are stored as null, as for a key missing from the file.
                    foreach (string propertyName in propertyNames) { if (!propertyValues.ContainsKey(propertyName)) propertyValues[propertyName] = null; }
                    file.Close();
                    (reader as IDisposable).Dispose();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    MainClass.WriteLog(MainClass.GetErrLog(Data.configname, ex));
                }
            }
            return propertyValues;
        }

        /// <summary>
        /// 拼接网站域名与相对路径。
        /// </summary>
        public static string ConcatenateUrl(string siteUrl, string relativePath)
        {
            return siteUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }

        /// <summary>
        /// 如果输入是文件路径格式，则规范化路径，否则返回原始输入。
        /// </summary>
        public static string NormalizePathIfNeeded(string input)
        {
            // Null, blank and non-rooted input is returned unchanged. Path.GetFullPath throws on
            // characters a path cannot contain, and each caller here catches that.
            if (IsPath(input))
            {
                // This is normalized with trailing separators removed, except on a drive root. For
                // example, "D:\data\" becomes "D:\data" and "D:\" stays "D:\".
                string full = Path.GetFullPath(input);
                return full == Path.GetPathRoot(full) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            return input;
        }

        /// <summary>
        /// 判断输入是否为有效的路径格式（包括绝对路径以及根相对路径）
        /// </summary>
        public static bool IsPath(string input)
        {
            // Path.IsPathRooted also accepts a path with no drive, such as "\data", which
            // GetFullPath then resolves against the current drive; "data\x" is not accepted.
            return !string.IsNullOrWhiteSpace(input) && Path.IsPathRooted(input);
        }
    }

    /// <summary>
    /// 检测文件是否被占用
    /// </summary>
    internal class FileStatus
    {
        /// <summary>
        /// The value _lopen returns when it cannot open the file.
        /// </summary>
        private static readonly IntPtr HFILE_ERROR = new IntPtr(-1);
        private const int OF_READWRITE = 2;
        /// <summary>
        /// Combined with OF_READWRITE to ask for read and write access; a file held open by another
        /// program then fails to open.
        /// </summary>
        private const int OF_SHARE_DENY_NONE = 64;

        /// <summary>
        /// 打开文件，具体描述
        /// </summary>
        /// <param name="lpPathName">文件的绝对路径</param>
        /// <param name="iReadWrite">文件的打开属性</param>
        [DllImport("kernel32.dll", EntryPoint = "_lopen")]
        private static extern IntPtr _lopen(string lpPathName, int iReadWrite);

        /// <summary>
        /// 关闭文件，具体描述
        /// </summary>
        /// <param name="hObject">返回文件的句柄</param>
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr hObject);


        /// <summary>
        /// 判断文件是否已被其他应用程序占用
        /// </summary>
        /// <param name="fileFullName">文件完整路径</param>
        /// <returns>1 已被占用，0 未被占用，-1 文件不存在，-2  出现异常</returns>
        public static int FileIsOpen(string fileFullName)
        {
            try
            {
                // Any failure of _lopen, not only a sharing conflict, is reported as 1; a
                // read-only file or one this process may not write also counts as in use.
                if (!File.Exists(fileFullName)) return -1;
                IntPtr vHandle = _lopen(fileFullName, OF_READWRITE | OF_SHARE_DENY_NONE);
                if (vHandle == HFILE_ERROR)
                {
                    return 1;
                }
                //文件被打开后要及时关闭，否则会有"sharing violation"异常
                CloseHandle(vHandle);
                return 0;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
                return -2;
            }
        }

        /// <summary>
        /// Returns a message naming one open output file, or "" when none applies. The filename is
        /// added straight after OcrSavePath(), which has no trailing separator, so it is expected
        /// to begin with one.
        /// </summary>
        public static string IsPostOpenFile(string filename, string format, string Extension)
        {
            string errMessage = "";
            string subName = "请在提交识别前先关闭已打开的文件：";//请在提交识别前先关闭已打开的文件：
            try
            {
                string xlsxPath = Data.OcrSavePath() + filename + ".xlsx";
                string docPath = Data.OcrSavePath() + filename + ".docx";
                string pdfPath = Data.OcrSavePath() + filename + ".pdf";


                int xlsInt = FileStatus.FileIsOpen(xlsxPath);
                int docInt = FileStatus.FileIsOpen(docPath);
                int pdfInt = FileStatus.FileIsOpen(pdfPath);

                bool bXlsx = (Extension == ".xlsx" && xlsInt == 1);
                // A ".pdf" extension also checks the .docx file, as well as the .pdf file below.
                bool bDoc = ((Extension == ".docx" || Extension == ".pdf") && docInt == 1); ;
                bool bPdf = (Extension == ".pdf" && pdfInt == 1);

                // A format containing "_hb" checks each output type the format names, whatever the
                // extension.
                bool cXlsx = ((format).Contains("xls") && (format).Contains("_hb") && xlsInt == 1);
                bool cDoc = ((format).Contains("doc") && (format).Contains("_hb") && docInt == 1);
                bool cPdf = ((format).Contains("pdf") && (format).Contains("_hb") && pdfInt == 1);

                // Later matches overwrite the message, so only one file is named, with pdf first,
                // then docx, then xlsx. For example, with Extension ".pdf", an open .docx and a
                // closed .pdf, the message names the .docx.
                if (bXlsx || cXlsx)
                {
                    errMessage = subName + filename + ".xlsx";
                }

                if (bDoc || cDoc)
                {
                    errMessage = subName + filename + ".docx";
                }

                if (bPdf || cPdf)
                {
                    errMessage = subName + filename + ".pdf";
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
                return errMessage;
            }

            return errMessage;
        }



    }





}
