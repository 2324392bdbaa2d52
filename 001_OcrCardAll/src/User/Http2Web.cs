/*
 * Client-side helpers for a desktop card-OCR program: they post error logs, start batch OCR jobs
 * on uploaded image URLs, upload images to OSS object storage with a server-issued signature, and
 * log in while storing the returned account fields in Cache and config. An upload runs
 * HttpRequest_Alioss, which gets an access key and signature from Data.sign_CS, reads the file
 * with GetPictureData and PUTs it with a Date header set through CallPrivateMethod. PostStartocr
 * then sends the uploaded URLs and passes the returned batch_id to OcrBatchProcessor. Results are
 * stored by OcrFileSave, which runs ReplacePhotoValue before SQLiteCalss.InsertPerson. Most
 * methods catch their own exceptions, log them through MainClass.WriteLog and return an empty
 * string, false or null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OcrCardAll.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace OcrCardAll.User
{
    /// <summary>
    /// Static-only helper class; its only shared state is the reflection cache and the HttpClient
    /// below, and every other setting is read from Data, Settings.Default or Cache at call time.
    /// </summary>
    class Http2Web
    {
        /// <summary>
        /// Two-level cache from a type to a method name to its non-public instance MethodInfo; null
        /// entries are stored too, so a method that does not exist is searched for only once per
        /// type.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, System.Reflection.MethodInfo>> methodCache =
                    new Dictionary<Type, Dictionary<string, System.Reflection.MethodInfo>>();

        /// <summary>
        /// One HttpClient reused by every GetStatusCodeAsync call instead of creating one per
        /// request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();


        #region Err2Web错误消息联网记录
        /// <summary>
        /// 获取最后一级目录名并去除非法字符（仅保留字母、数字、中文和空白）
        /// </summary>
        /// <param name="path">目标路径（支持文件或目录）</param>
        /// <returns>清洁后的目录名（空路径返回空字符串）</returns>
        public static string GetLastDirectoryName(string path)
        {
            // Returns the name of the directory that holds the last path element, not the last
            // element itself: "C:\a\b\file.jpg" gives "b", and "C:\x.jpg" gives "C:", which cleans
            // to "C".
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // 分割路径获取最后一级元素
            int pos = path.LastIndexOf('\\');
            // Only backslashes count as separators, so a path written with forward slashes, or a
            // bare file name, yields an empty string.
            if (pos < 0) return string.Empty;
            // Cutting at the last backslash drops the file (or last folder) name; a trailing
            // backslash, as in "C:\a\b\", leaves "C:\a\b", so the result is then "b".
            string path1 = path.Substring(0, pos);

            int pos1 = path1.LastIndexOf('\\');
            // When the remaining text has no further backslash, pos1 is -1 and Substring(0) keeps
            // all of it.
            string nameWithInvalidChars = path1.Substring(pos1 + 1);

            // Everything except word characters, the listed CJK range and whitespace is removed,
            // so "my-dir.v2" becomes "mydirv2".
            string cleanedName = System.Text.RegularExpressions.Regex.Replace(
                nameWithInvalidChars,
                @"[^\w\u4e00-\u9fa5\s]", // 保留中文字符
                ""
            );

            return cleanedName;
        }

        /// <summary>
        /// Sends one error line as a form POST to errlogtxt.php on the site URL. Only a
        /// WebException is caught and shown in a message box; anything else, such as a null poststr
        /// reaching Regex.Replace, propagates to the caller.
        /// </summary>
        public static void ErrLogPost(string mid, string poststr)
        {

            // These defaults are used only for the "8899" mid; any other mid replaces all four
            // values with the ones held in Data.
            string userAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64; OcrcardAll.exe)";
            string value = "888";
            string servername = "888";
            string siteurl = Data.service ?? "https://it.example/";

            if (mid != "8899")
            { //8899为OcrID出问题时的标识
                userAgent = Data.userAgent;
                value = Data.Value;
                servername = Data.servername;
                siteurl = Data.siteurl;
            }

            // servername is appended to the query without URL encoding, so it must already be
            // URL-safe.
            string url = siteurl + "user/pcapp/errlogtxt.php?servername=" + servername;
            try
            {
                //去除数据流中换行与回车替换成空格
                poststr = System.Text.RegularExpressions.Regex.Replace(poststr, "\n", " ");
                // Carriage returns and line feeds both become spaces, so a Windows "\r\n" turns
                // into two spaces.
                poststr = System.Text.RegularExpressions.Regex.Replace(poststr, "\r", " ");
                // The body is built by plain concatenation and never URL-encoded, so a raw "&"
                // would start a new form field; it is turned into " @ ". Other special characters
                // such as "=" or "+" are sent unchanged.
                poststr = System.Text.RegularExpressions.Regex.Replace(poststr, "&", " @ ");
                int strlen = poststr.Length;
                // Text longer than 1006 characters is cut to its first 1000, while text of 1001 to
                // 1006 characters is kept whole: 1003 stays 1003, and 1010 becomes 1000.
                if (strlen > 1006) {
                    poststr = poststr.Substring(0, 1000);
                }

                // The server receives three fields: mid, value, and v holding the cleaned text.
                var request_data = System.Text.Encoding.UTF8.GetBytes("mid=" + mid + "&value=" + value + "&v=" + poststr);
                MainClass.HttpsSSLFalse();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                request.UserAgent = userAgent;
                request.ContentLength = request_data.Length;
                Stream request_stream = request.GetRequestStream();

                request_stream.Write(request_data, 0, request_data.Length);

                request_stream.Close();
                // The response body is never read; the request counts as done once GetResponse
                // returns without throwing.
                request.GetResponse().Close();
            }
            catch (WebException ex)
            {
                // The dialog is shown for any network failure, including HTTP error statuses,
                // since HttpWebRequest raises those as WebException.
                System.Windows.Forms.MessageBox.Show("联网异常，请联系support.example解决，谢谢！");
            }
        }


        #endregion
        #region Err2Web错误消息联网记录
        /// <summary>
        /// Asks the server to OCR images already uploaded and returns true only when the response
        /// has no error_code and the batch was handed to OcrBatchProcessor. Error responses go to
        /// MainClass.NotVipMsn; exceptions, including unparsable JSON, are shown, logged, and end
        /// in false.
        /// </summary>
        public static bool PostStartocr(List<string> ossurls, ListView lvMain, ListView ocrCardlistView, TextBlock datatj, ProgressBar pb)
        {
            string content = "";
            // 预先读取并处理配置数据
            string jsonStructure = EditFieldsWindow.ReadAllJiegouText();
            // The field-structure text is trimmed before it is encoded, so surrounding whitespace
            // or newlines never reach the server.
            jsonStructure = jsonStructure.Trim();
            // bool.ToString gives "True" or "False"; only "True" is rewritten, so a false setting
            // is sent as "False" while a true one is sent as "true".
            string yunbak = System.Text.RegularExpressions.Regex.Replace(Settings.Default.Yunbak.ToString(), "True", "true");
            string detect_photo = System.Text.RegularExpressions.Regex.Replace(Settings.Default.Detect_photo.ToString(), "True", "true");
            // Data.start_ocrUrl must already contain a query string, because the flags are
            // appended with "&".
            string url = Data.start_ocrUrl + "&detect_photo=" + detect_photo + "&yunbak=" + yunbak;
            string str = Newtonsoft.Json.JsonConvert.SerializeObject(ossurls);

            try
            {
                MainClass.HttpsSSLFalse();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                // Timeout is in milliseconds, so 380000 allows 380 seconds, since the server
                // handles the whole list in this one request.
                request.Timeout = 380000;
                request.Headers.Add("Cookie", Data.Cookie());
                request.UserAgent = Data.userAgent;

                // URL编码JSON结构和图片URL列表以避免+号转义问题
                string encodedJsonStructure = Uri.EscapeDataString(jsonStructure);
                // Both the structure and the URL list are escaped twice: once here and once more
                // while the body is built. A "+" becomes "%2B" and then "%252B", so the server
                // must decode twice to restore it.
                str = Uri.EscapeDataString(str);
                // format is taken from Settings unencoded, and a trailing space is appended after
                // the image list.
                string postdataparms = "keyname=" + Uri.EscapeDataString(encodedJsonStructure) + "&format=" + Settings.Default.format + "&ocrtype=card&image_urls="
                                    + Uri.EscapeDataString(str) + " ";

                byte[] UTF8postBytes = System.Text.Encoding.UTF8.GetBytes(postdataparms);

                // 设置请求头
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = UTF8postBytes.Length;

                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(UTF8postBytes, 0, UTF8postBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream, System.Text.Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }

                // 解析返回的JSON，检测是否为错误消息
                JObject jsonResponse = JObject.Parse(content);
                // The reply counts as an error only when error_code is present and non-empty;
                // error_msg falls back to a fixed text when it is absent.
                string errorCode = jsonResponse["error_code"]?.ToString();
                bool isErrorResponse = !string.IsNullOrEmpty(errorCode);
                string errorMsg = jsonResponse["error_msg"]?.ToString() ?? "未知错误";

                string batchId = jsonResponse["batch_id"]?.ToString();

                // batch_id is not checked: a success reply without it passes null to ProcessBatch.
                if (isErrorResponse)
                {
                    //错误文本返回到前端
                    MainClass.NotVipMsn(pb,errorMsg);
                    return false;
                }
                else
                {
                    // 调用批次处理器
                    OcrBatchProcessor.ProcessBatch(
                        batchId,
                        lvMain,
                        ossurls,
                        ocrCardlistView,
                        datatj
                    );

                    return true;
                }

            }
            catch (WebException ex)
            {
                // Network failures are logged under the WebException status name, such as Timeout
                // or ProtocolError; other failures are logged with the full exception text.
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(ex.Status.ToString(), ex));
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(ex.ToString(), ex));
            }
            // Reached only after an exception, so false covers both network and parse failures.
            return false;
        }

        
        #endregion

        #region 获取图片数据
        /// <summary>
        /// Returns null when the file cannot be opened. HttpRequest_Alioss then sends an empty
        /// body, so callers must treat null as "no image".
        /// </summary>
        public static byte[] GetPictureData(string imagepath)
        {//将图片文件读取为byte[] 
            FileStream files = null;
            byte[] imgbyte = null;
            try
            {
                //根据图片文件的路径使用文件流打开，并保存为byte[]   
                files = new FileStream(imagepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); //可以是其他重载方法   
                // The whole file is loaded into one array sized from the stream length;
                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing.
                imgbyte = new byte[files.Length];
                files.Read(imgbyte, 0, imgbyte.Length);
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(imagepath, ex));
            }
            finally
            {
                files?.Close();
            }
            // A failure after allocation leaves a zero-filled array of the file's size rather than
            // null.
            return imgbyte;
        }
        #endregion

        /// <summary>
        /// Checks only the first element of the array: [] and null give false, [{"a":1}] gives
        /// true, [{"a":1,"b":2}] gives false, and a scalar first element has no children, so it
        /// gives true.
        /// </summary>
        public static Boolean JsonStructureSimilar(JArray arrayB)
        {
            try
            {
                if (arrayB == null)
                {
                    return false; // Handle null array
                }

                // Check the first element's structure
                var firstElementB = arrayB.FirstOrDefault();
                if (firstElementB == null)
                {
                    return false; // Handle empty array
                }

                // For a JObject, Count() counts its properties, because enumerating a JObject
                // yields its JProperty children.
                int firstElementKeysCount = firstElementB.Count();

                if (firstElementKeysCount > 1)
                {
                    return false;
                }
                // Later elements are never inspected, so [{"a":1},{"a":1,"b":2}] still returns
                // true.
                return true;
    
            }
            catch (Exception ex)
            {

                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(arrayB.ToString(), ex));
                return false;
            }
        }

        /// <summary>
        /// 判断是否是合法的Json
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static String GetJson(String content)
        {
            //判断返回的JSON数据是否合法
            JObject jobject = null;
            // Checks that the text parses as a JSON object, but returns the edited string, not the
            // parsed object. Callers must compare the result with the two Chinese sentinel strings
            // to detect failure.
            try
            {
                //content只去除\n换行，其他字符不去除
                content = content.Replace("\n", "");
                // Line feeds are dropped and each "<n>" marker becomes a space before parsing, and
                // the returned text keeps these edits.
                content = content.Replace("<n>", " ");
                // JObject.Parse accepts only an object at the top level, so a valid JSON array,
                // such as "[1]", also ends in the parse-error sentinel.
                jobject = JObject.Parse(content);
            }
            catch (JsonReaderException jsonReaderException)
            {
                MainClass.ExMsnStr(jsonReaderException.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(content, jsonReaderException));
                // A null input does not reach this handler; its NullReferenceException from
                // Replace lands in the general handler below and returns "发生异常".
                return "JSON解析错误";
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(content, ex));
                return "发生异常";
            }

            // The result is the cleaned text, such as "{\"a\":1}" for "{\"a\":\n1}".
            return content;

        }


        /// <summary>
        /// 对卡证照片数据替换BASE64数据后写入SQLite数据库缓存，并更新OCR状态
        /// </summary>
        public static bool OcrFileSave(string content, string picpathname, ListView ocrCardlistView, TextBlock datatj ,string ossurl = "")
        {
            // Stores one OCR result: the portrait field is swapped for Base64 by
            // ReplacePhotoValue, the row is inserted through SQLiteCalss.InsertPerson, and the
            // image is then marked as OCR'd. Returns true when the insert succeeds, whatever the
            // status update returns.
            string yuanwenjstr = Cache.GetCache("Yuanwenj");
            // NpoiClass.FigureToBase64 cuts the portrait (照片) out of the uploaded picture of that OSS name, else out of this one
            string upjpgname = string.IsNullOrEmpty(ossurl) ? null : SQLiteCalss.GetFieldValue("ocrjpgPath", "OssJpgName", ossurl) as string;
            // Cache is updated before ReplacePhotoValue runs, so the portrait cut by
            // NpoiClass.FigureToBase64 uses this picture name; with no OSS name, or no database
            // match, the local picpathname is used.
            Cache.UpdateContent("upjpgname", upjpgname ?? picpathname);
            try
            {

                // With the Yuanwenj setting off, an empty path is passed to InsertPerson.
                if (!Settings.Default.Yuanwenj)
                {

                    picpathname = "";

                }
                // The result can be "" (no xlsjson) or null (parse failure); either is still
                // passed to InsertPerson, which decides whether to insert.
                string jsoncontent = ReplacePhotoValue(content);


                // The status update matches rows by OssJpgName equal to ossurl, so with the
                // default empty ossurl it targets rows whose OssJpgName is empty.
                if (SQLiteCalss.InsertPerson(jsoncontent, ocrCardlistView, datatj, picpathname))
                {
                    
                    // 更新为已ocr状态
                    bool off = SQLiteCalss.UpdateFieldByCondition("OssJpgName", ossurl, "OcrStatus", "1");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ex:" + ex);
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
                return false;
            }
        }

        /// <summary>
        /// 转换身份证人像信息
        /// </summary>
        public static string ReplacePhotoValue(string jsonString)
        {
            // Converts only the first xlsjson element holding the photo key: its value goes
            // through NpoiClass.FigureToBase64, the result is written under the portrait key, and
            // the photo key is removed. Returns "" when the input is null or has no xlsjson, and
            // null on any exception.
            try
            {
                // Null and "missing xlsjson" both return "", which callers cannot tell apart from
                // each other.
                if (jsonString == null)
                {
                    return "";
                }

                JObject jsonObj = JObject.Parse(jsonString);

                // 确保 "xlsjson" 数组存在
                if (jsonObj["xlsjson"] == null)
                {
                    // JSON that lacks xlsjson is dropped entirely rather than returned unchanged.
                    return "";
                }

                // 查找包含照片键的对象
                var photoObject = jsonObj["xlsjson"]
                    .FirstOrDefault(x => x[Data.cardid_zhaop_key] != null);

                if (photoObject != null)
                {
                    JToken token = jsonObj["xlsjson"]
                    .FirstOrDefault(x => x[Data.cardid_zhaop_key] != null)?[Data.cardid_zhaop_key];

                    // token is the photo value of the same element found above, because both
                    // lookups use the same predicate on the same array.
                    string Base64Str = NpoiClass.FigureToBase64(token.ToString());
                    // Existing portrait values are overwritten; the photo key's JProperty, its
                    // parent, is then removed, so the stored row holds only the Base64 portrait.
                    photoObject[Data.cardid_toux_key] = Base64Str; // 替换头像的值
                    
                    //移除照片键，以免传到数据库
                    photoObject[Data.cardid_zhaop_key].Parent.Remove();
                }

                // Re-serialized with indentation, so the returned text is formatted differently
                // from the input even when nothing was replaced.
                return jsonObj.ToString();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(jsonString, ex));
                // null is distinct from the "" returned for missing input, and it signals a
                // failure while processing.
                return null; // 发生错误时返回null表示处理失败
            }
        }

        #region 其他方法
        /// <summary>
        /// 根据传入的字符判断是否TXT错误内容
        /// </summary>
        public static bool ErrOcrMsn(string str)
        {
            // Flags OCR text as wrong when its size in the system default encoding is under 6
            // bytes; "" is never flagged, and null throws from GetBytes.
            bool wrong = false;
            if (str == "")
            {
                return wrong;
            }
            // The count is in bytes, not characters: "abc" is 3 bytes and flagged, while three CJK
            // characters under a double-byte code page make 6 bytes and pass.
            int len = System.Text.Encoding.Default.GetBytes(str).Length;
            if (len < 6)
            {
                wrong = true;
            }

            return wrong;

        }

        /// <summary>
        /// 根据传入的参数截取一个字符串的中间部分字符
        /// </summary>
        public static string GetValue(string str, string s, string e)
        {
            // Returns the shortest text between the first match of s and the next match of e:
            // GetValue("AutoUpVer=1.2.3,x", "AutoUpVer=", ",") gives "1.2.3", and no match gives
            // "".
            System.Text.RegularExpressions.Regex rg = null;
            try
            {
                // s and e go into the pattern unescaped, so characters like "." or "?" in them act
                // as regex syntax; Singleline lets the captured text span line breaks.
                rg = new System.Text.RegularExpressions.Regex("(?<=(" + s + "))[.\\s\\S]*?(?=(" + e + "))",
                        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Singleline);
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

            // The lookbehind and lookahead keep the delimiters out of Value, so only the text
            // between them is returned.
            return rg.Match(str).Value;

        }

        /// <summary>
        /// 根据传入的字符删除空白和标点字符
        /// </summary>
        public static string RemoveAllChineseAndSymbol(string str)
        {
            // Removes whitespace and Unicode punctuation only, not letters: "00:1A-2B 3C" becomes
            // "001A2B3C", and "not_mac" becomes "notmac" because underscore counts as punctuation.
            string ReValue = "";
            try
            {
                // A null str throws ArgumentNullException here; it is logged and "" is returned.
                ReValue = System.Text.RegularExpressions.Regex.Replace(str,
                        @"[\s\p{P}]", "");// 过滤空白和标点
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

            return ReValue;

        }

        /// <summary>
        /// 删除图片文件名中的英文逗号
        /// </summary>
        public static string RemoveJpgSymbol(string jpgpathname)
        {
            // Returns only the file name with its commas removed; the directory part is dropped,
            // so "C:\dir\a,b.jpg" becomes "ab.jpg".
            string strName = "";

            if (jpgpathname == "" || jpgpathname == null) { return ""; }

            // Commas in the extension are kept, because only the name part goes through the
            // replace.
            String name = Path.GetFileNameWithoutExtension(jpgpathname);

            string extName = Path.GetExtension(jpgpathname);

            try
            {   //删除英文逗号
                strName = System.Text.RegularExpressions.Regex.Replace(name, ",", "");
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(jpgpathname, ex));
            }

            // If the replace throws, strName stays "" and only the extension is returned.
            return strName + extName;

        }


        /// <summary>
        /// 显示图标，传入图片全路径
        /// </summary>
        public static string PicBase64(string PicPathName)
        {

            // Reads a local file and returns its bytes as Base64, or "" on an empty path or any
            // read failure. A null path passes this check, then fails to open and also yields "".
            if (PicPathName == "") { return ""; }
            FileStream files = null;
            BinaryReader br = null;
            byte[] filesByte = null;
            string Base64Str = "";
            try
            {//改成先判断路径编码再决定是否进行转换
                // URL-decoding also turns "+" into a space, so a real path containing "+" is
                // changed and may no longer be found; "a%20b.jpg" becomes "a b.jpg".
                string decodedPathv = HttpUtility.UrlDecode(PicPathName);
                if (decodedPathv != PicPathName) {
                    PicPathName = decodedPathv;
                }
                // The file is opened without sharing write access, so a file held open for writing
                // by another process fails here and yields "".
                files = new FileStream(PicPathName, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(files);
                filesByte = br.ReadBytes((int)files.Length);
                System.Text.Encoding _encode = System.Text.Encoding.GetEncoding("utf-8");
                Base64Str = Convert.ToBase64String(filesByte);
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            finally
            {
                br?.Close();
                files?.Close();
            }
            return Base64Str;
        }

        #region 业务安全检测
        //更新自动升级组件

        public static void UpAutoExe(string autoexe)
        {
            // Compares the local version of autoexe with the AutoUpVer value from
            // GetCookie.Setuptime. When the configured version is higher, it opens
            // Data.dowmcounturl and ends the process. Nothing happens when the file is absent, and
            // errors are only shown and logged.
            try
            {
                int soft_number = 0;
                int config_number = 0;
                string content = GetCookie.Setuptime();
                // The configured version is the text between "AutoUpVer=" and the next comma.
                string softexe = GetValue(content, "AutoUpVer=", ",");
                //检测软件版本
                String softUpUrl = Data.UpUrl + autoexe;
                string softfile = Data.ExePath + autoexe;

                //软件
                if (File.Exists(softfile))
                {
                    System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(softfile);
                    string verstion = fileVersion.FileVersion.ToString();
                    if (verstion.Contains("."))
                    {
                        verstion = verstion.Replace(".", "");
                    }

                    if (softexe.Contains("."))
                    {
                        softexe = softexe.Replace(".", "");
                    }
                    // A value that is not numeric after removing dots stays 0; a non-numeric
                    // config therefore never triggers an update, since 0 <= soft_number.
                    if (MainClass.IsNumeric(verstion))
                    {
                        soft_number = int.Parse(verstion);
                    }

                    if (MainClass.IsNumeric(softexe))
                    {
                        config_number = int.Parse(softexe);
                    }

                    // Equal or lower configured versions return with nothing done.
                    if (config_number <= soft_number)
                    {
                        return;
                    }

                    // Environment.Exit ends the process right after the download page is opened,
                    // so the lines after it do not run.
                    MainClass.OpenUrl(Data.dowmcounturl);
                    System.Environment.Exit(0);

                    string imfomsn = "程序关键组件有更新，点击确定下载";
                    bool? msn = MainClass.ChoiceMsn(null,"Choice",imfomsn);
                    if (msn == false)
                    {
                        return;
                    }

                    System.Diagnostics.Process.Start(Data.ExePath + "\\AutoUpdaterJm.exe", "null " + Data.UpUrl + autoexe + " false");
                }
                else
                {
                    if (autoexe == Data.AutoUpdater)
                    {
                    }
                    else
                    {
                    }

                }

            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(autoexe, ex));
            }
        }
        //检测dll组件
        public static void UpZipDll()
        {//原AutoUpdates.exe替代dll文件版本检测
            string dllUpUrl = Data.UpUrl + "ICSharpCode.SharpZipLib_1.1.0.145.dll";
            try
            {
                //检测dll版本
                if (File.Exists(Data.ExePath + "/ICSharpCode.SharpZipLib.dll"))
                {
                    System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Data.ExePath + "\\ICSharpCode.SharpZipLib.dll");
                    string verstion = fileVersion.FileVersion;
                    // The comparison is exact string equality, so a newer version also counts as
                    // outdated.
                    if (verstion != "1.1.0.145")
                    {
                        MainClass.InfoMsn("您的DLL文件过旧，请下载新的安装包重新安装，谢谢！");

                        MainClass.OpenUrl(Data.dowmcounturl + "&servername=" + Data.servername);
                        System.Environment.Exit(0);
                    }
                }
                else
                {//不存在旧文件,但是新安装包又没有，改成提示下载新程序
                    // The missing-file case opens the download URL without the servername
                    // parameter that the wrong-version case adds.
                    MainClass.InfoMsn("请下载新的安装包重新安装！");

                    MainClass.OpenUrl(Data.dowmcounturl);
                    System.Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // 处理异常
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }


        /// <summary>
        /// Reads one top-level value from a JSON object as a string and returns "" when the text is
        /// shorter than 3 characters, lacks the key text, or cannot be read. A null JsonData throws
        /// here, before the try block.
        /// </summary>
        public static string JsonToStr(string JsonData,string str)
        {
            if (JsonData.Length < 3)
            {
                return "";
            }

            // A plain substring test, so a key name that appears only inside a value passes and is
            // then looked up below.
            if (JsonData.Contains(str) == false)
            {
                return "";
            }
            Dictionary<string, object> ds = null;
            string value = "";

            try
            {
                JavaScriptSerializer jss = new JavaScriptSerializer();
                // The cast needs a JSON object at the top level; an array fails the cast, and the
                // exception is caught, shown and logged, giving "".
                ds = (Dictionary<string, object>)jss.DeserializeObject(JsonData);
                // A key that is missing from the dictionary throws KeyNotFoundException here; that
                // is caught, and "" is returned.
                if (ds[str] == null || ds[str].ToString().Length < 1)
                {
                    return "";
                }
                // Values go through ToString, so numbers come back as text, such as 123 giving
                // "123", while nested objects or arrays give a .NET type name, not JSON.
                value = ds[str] == null ? "" : ds[str].ToString();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(JsonData, ex));
            }
            return value;
        }

        /// <summary>
        /// Builds a machine identifier: the adapter MAC with its punctuation removed, followed by
        /// the volume serial of drive C. For example, "00:1A:2B:3C:4D:5E" and "1234ABCD" give
        /// "001A2B3C4D5E1234ABCD". Any exception makes the whole result "".
        /// </summary>
        public static string GetRegNumStr()
        {
            string MacStr = "";
            string NumStr = "";
            try
            {
                // When the WMI service is not running, the placeholder is set, but WMI is still
                // queried; any adapter MAC found below replaces it.
                if (!IsServiceStart("Winmgmt"))
                {
                    MacStr = "not_mac";
                }
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                // Each IP-enabled adapter with a MAC overwrites the previous one, so the MAC of
                // the last such adapter in WMI order is used.
                foreach (ManagementObject mo in moc)

                {
                    if (mo["IPEnabled"] != null)
                    {
                        if (mo["IPEnabled"].ToString() == "True")
                        {
                            if (mo["MacAddress"] != null)
                            {
                                MacStr = mo["MacAddress"].ToString();
                            }

                        }
                    }
                }
                // This also turns the placeholder into "notmac".
                MacStr = RemoveAllChineseAndSymbol(MacStr);
                ManagementObject disk = new
                       ManagementObject("win32_logicaldisk.deviceid=\"C:\"");
                disk.Get();
                string diskid = "";
                if (null != disk.GetPropertyValue("VolumeSerialNumber"))
                {
                    diskid = disk.GetPropertyValue("VolumeSerialNumber").ToString();
                }
                // NumStr is assigned only here, so a failure at any earlier step returns ""
                // instead of a partial identifier.
                NumStr = MacStr + diskid;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

            return NumStr;
        }

        /// <summary>
        /// Returns true for any status other than Stopped, including pending or paused states; a
        /// service that does not exist throws when Status is read, which is caught and yields
        /// false.
        /// </summary>
        public static Boolean IsServiceStart(string pscstr)
        {
            Boolean blean = false;
            ServiceController scc = new ServiceController(pscstr);
            try
            {
                if (!scc.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    blean = true;
                }

            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            return blean;

        }

        public static void UpDirZip(string dll)
        {
            string zipflie = System.IO.Path.GetFileNameWithoutExtension(dll) + ".zip";

            string dllUpUrl = Data.UpUrl + zipflie;

            try
            {
                //检测QRCoder版本
                if (File.Exists(Data.ExePath + "/" + dll))
                {
                    System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Data.ExePath + "/" + dll);
                    if (dll == "QRCoder.dll")
                    {
                        if (fileVersion.FileVersion != "1.4.3.0")
                        {
                            MainClass.DownloadNewFile(Data.AutoUpdater, dll, "true");
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                // 处理异常
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Uploads one local image to object storage under Data.objectName plus the decoded image
        /// name. It returns "" on success; on failure it returns the WebException status name, or
        /// the storage error Code parsed from the XML error body. The API throttle is waited on
        /// twice per call, once at entry and once before the signature request.
        /// </summary>
        public static string HttpRequest_Alioss(string imagepath, string imagename)
        {
            // 添加API速率限制控制
            GetCookie.ApiThrottle.Wait();

            // Both arguments arrive URL-encoded and are decoded as UTF-8 here, so the object key
            // and file path use the raw names.
            Stream requestStream;
            string error = "";
            imagepath = HttpUtility.UrlDecode(imagepath, System.Text.Encoding.UTF8);
            imagename = HttpUtility.UrlDecode(imagename, System.Text.Encoding.UTF8);
            string BucketName = Data.objectName +imagename;

            string varb = "PUT";
            string content_type = "image/jpeg";//image/jpeg 图片格式
            string bucketName = "hd-hz-oss";
            string gulpFileBucket = "oss-cn-hangzhou.aliyuncs.com";
            // The same timestamp is sent to the signing service and placed in the Date header; a
            // signature only matches a request whose Date equals the time that was signed.
            string timeGMT = ToGMTString();
            string str = "";

            // Data.service, when set, replaces the default virtual-hosted bucket address as the
            // upload base.
            string ossurl = Data.service != null ? Data.service + BucketName : "http://" + bucketName + "." + gulpFileBucket + "/" + BucketName;

            // These fields are what the signing service needs to build the string to sign: verb,
            // content type, date, bucket and object key.
            str = "time1=" + timeGMT + "&content_type=" + content_type
                 + "&varb=" + varb + "&BucketName=" + bucketName + "&fileName=" + BucketName + "&mkey=" + Data.Mkey();

            // The whole query is URL-encoded into one ossget parameter, so its own "&" and "="
            // reach the signing service intact.
            string geturlstr = HttpUtility.UrlEncode(str, System.Text.Encoding.UTF8);

            string url = Data.sign_CS + "?ossget=" + geturlstr;

            GetCookie.ApiThrottle.Wait();
            string content = GetCookie.HttpReturn(url, Data.Cookie());

            // A reply without these keys gives empty strings, and the request then goes out with
            // an empty "OSS :" authorization, which the storage service rejects.
            string s_accesskey = JsonToStr(content, "accessKeyId");
            string s_sign = JsonToStr(content, "signature");



            // 配置请求头
            try
            {
                MainClass.HttpsSSLFalse();
                // A null result, from an unreadable file, leads to the zero-length PUT set up
                // below.
                var data = GetPictureData(imagepath); //转换图片
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ossurl);
                request.Method = varb;
                request.Timeout = 150000;
                request.Headers.Add("Authorization", "OSS " + s_accesskey + ":" + s_sign);
                // Date is a restricted header that Headers.Add refuses on HttpWebRequest, so the
                // non-public SetSpecialHeaders is invoked by reflection to set it.
                CallPrivateMethod(request, "SetSpecialHeaders", "Date", timeGMT); // 仅能传递两个参数
                request.ContentType = content_type;
                // Errors while writing the body are shown and logged but do not stop the method;
                // it still goes on to read the response.
                if (data != null)
                {
                    request.ContentLength = data.Length; //字节流长度
                    try
                    {
                        requestStream = request.GetRequestStream();  //接收响应
                        requestStream.Write(data, 0, data.Length);  //写入图片数据
                        requestStream.Close();
                    }
                    catch (Exception ex)
                    {

                        MainClass.WriteLog(MainClass.GetErrLog(imagepath + " | imagename： |" + imagename, ex));
                        MainClass.InfoMsn("异常提示: " + ex.Message);
                    }
                }
                else
                {
                    MainClass.WriteLog("HttpRequest_Alioss_datas | " + data?.ToString() + " 为NULL，imagename： |" + imagename);
                    // A zero-length PUT still creates the object, so an unreadable local file
                    // leaves an empty object in storage.
                    request.ContentLength = 0; // 设置内容长度
                }



                try
                {
                    
                    // Exceptions here are handled by the inner handlers, which set error only for
                    // a WebException.
                    using (HttpWebResponse response = (request.GetResponse() as HttpWebResponse))
                    {
                        //获取请求的ID
                        if (response != null)
                        {
                            string id = response.Headers.GetValues("x-oss-request-id")[0];
                        }
                        else
                        {
                            MainClass.WriteLog("Response is null.");
                        }
                    }
                }
                catch (WebException ex)
                {
                    // error holds the WebException status name, such as ProtocolError, and the
                    // caller treats any non-empty value as failure.
                    error = ex.Status.ToString();
                    MainClass.WriteLog(MainClass.GetErrLog(imagepath + " | imagename： |" + imagename, ex));
                    MainClass.InfoMsn("异常提示: " + ex.Message);
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog(imagepath + " | imagename： |" + imagename, ex));
                    MainClass.InfoMsn("异常提示: " + ex.Message);
                }
            }
            catch (WebException ex)
            {
                MainClass.InfoMsn("异常提示: " + ex.Message);
                //返回的错误体解析
                HttpWebResponse rp = (HttpWebResponse)ex.Response;
                // The storage service reports errors as XML with Code and RequestId elements, and
                // the returned error is the Code text.
                Stream stream = rp.GetResponseStream();
                stream.Position = 0;
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                string returnMsg = System.Text.Encoding.UTF8.GetString(buffer);
                StringReader read = new StringReader(returnMsg);
                XmlDocument readMsg = new XmlDocument();
                readMsg.XmlResolver = null;
                readMsg.Load(read);
                error = readMsg.GetElementsByTagName("Code")[0].InnerText;
                String requestId = readMsg.GetElementsByTagName("RequestId")[0].InnerText;
                MainClass.WriteLog(MainClass.GetErrLog(error + "|" + requestId, ex));
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(imagepath + " | imagename： |" + imagename, ex));
                MainClass.InfoMsn("异常提示: " + ex.Message);
            }
            // Empty means success, because error is set only in the WebException handlers.
            return error;

        }

        
        // 反射调用方法
        public static void CallPrivateMethod(object instance, string name, params object[] parameters)
        {
            // Calls a non-public instance method by name on instance, using the cached lookup. A
            // missing method or an exception thrown inside it is only logged, so the caller cannot
            // tell whether the call worked.
            var type = instance.GetType();

            
            // GetMethod is looked up by name only, so argument types are not matched against
            // parameters; a mismatch shows up as an exception when the method is invoked.
            var method = GetCachedMethodInfo(type, name);

            if (method != null)
            {
                try
                {
                    method.Invoke(instance, parameters);
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog(name, ex));
                }
                
            }
            else
            {
                MainClass.WriteLog($"私有方法 '{name}' 不存在于类型 '{type.FullName}' 中。");
            }
        }

        // 辅助方法：获取并缓存 MethodInfo
        private static System.Reflection.MethodInfo GetCachedMethodInfo(Type type, string name)
        {
            // Fills the cache on first use of each type and name, then returns the stored
            // MethodInfo, which is null when no such non-public instance method exists.
            if (!methodCache.ContainsKey(type))
            {
                methodCache[type] = new Dictionary<string, System.Reflection.MethodInfo>();
            }

            if (!methodCache[type].ContainsKey(name))
            {
                System.Reflection.BindingFlags flag = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var method = type.GetMethod(name, flag);
                // null is cached on purpose, so later calls skip the reflection search and go
                // straight to the "not found" log.
                methodCache[type][name] = method; // 也可能为 null，表示不存在
            }

            return methodCache[type][name];
        }


        /// <summary>
        /// Formats the current time in RFC 1123 form ending in "GMT", as HTTP Date headers need.
        /// </summary>
        public static string ToGMTString()
        {
            DateTime time = DateTime.Now;
            time = time.ToUniversalTime(); //时间转化成世界标准时间（格林尼治标准时间）
            // The "r" format does not convert time zones itself, which is why the time was
            // converted to UTC on the line above.
            return time.ToString("r");
        }

        //生存批卡文件夹名和卡证图片文件名
        public static string SetJpgName(string format = "", int i = 0)
        {  //设置上传数据名
            // Builds an upload object key shaped "yyyyMM/dd/<mid>/<timestamp>_<format><i>", so a
            // call with format "jpg" and i 3 ends in "_jpg3". The timestamp and the date are read
            // separately, so around midnight they can refer to different days.
            string timeStamp = MainClass.GetTimeStamp();
            string manydatadir = "many_" + timeStamp + "/";
            DateTime dt = new DateTime();
            dt = DateTime.Now;
            string year = dt.Year.ToString();
            string month = dt.Month.ToString();
            // Month and day are zero-padded to two digits: 3 becomes "03".
            if (month.Length < 2)
            {
                month = "0" + month;
            }

            string day = dt.Day.ToString();
            if (day.Length < 2)
            {
                day = "0" + day;
            }
            // The year and month form one folder, and the day forms a nested folder under it.
            string date = year + month + "/";
            string datedir = date + day + "/";
            string midtxt = datedir + Data.Mid() + "/";
            return midtxt + timeStamp + "_" + format + i.ToString();

        }

        /// <summary>
        /// 返回会员ID和MD5校验码
        /// </summary>
        public static string GetHttplogin(string url)
        {
            // Logs in with url plus the machine identifier and returns a cookie string
            // "DedeUserID=...;DedeUserID__ckMd5=...", or "" when the returned mid is 48 or less or
            // any step throws. On success, the account fields go to Cache and the cookie to
            // config.
            string loginCookie = "";

            try
            {
                // This raises the per-host connection limit for every HttpWebRequest in the
                // process, not just this call.
                ServicePointManager.DefaultConnectionLimit = 50;
                // url must already carry a query string, because the extra parameters are appended
                // with "&".
                url = url + "&regnumstr=" + GetRegNumStr() + "&getmid=1&servername=" + Data.servername;

                string content = GetCookie.HttpReturn(url,"");
                string DedeUserID = JsonToStr(content,"mid");
                string DedeUserID__ckMd5 = JsonToStr(content,"mmd5");

                // A mid that is missing or not numeric gives "" and cannot pass the check below;
                // the result then depends on what Data.DataStingToint returns for it.
                int mid = Data.DataStingToint(DedeUserID);
                //大于48则正常
                if (mid > 48)
                {
                    // Only mids above 48 reach this point.
                    loginCookie = "DedeUserID=" + DedeUserID + ";DedeUserID__ckMd5=" + DedeUserID__ckMd5;
                    //更新账户名
                    string keyyouxiao = JsonToStr(content,"mkey");
                    string uname = JsonToStr(content,"name");
                    string money = JsonToStr(content,"money");
                    string rankinfo = JsonToStr(content,"rank");
                    string rank = JsonToStr(content,"intrank");

                    string email = JsonToStr(content,"email");
                    string logintime = JsonToStr(content,"logintime");
                    string face_base64 = JsonToStr(content, "face_base64");
                    string ieface = JsonToStr(content, "face");

                    // Empty strings from JsonToStr are written too, so a field missing from the
                    // reply clears its cached value.
                    Cache.UpdateContent("mkey", keyyouxiao);
                    Cache.UpdateContent("uname", uname);
                    Cache.UpdateContent("money", money);
                    Cache.UpdateContent("rankinfo", rankinfo);
                    Cache.UpdateContent("rank", rank);
                    Cache.UpdateContent("email", email);
                    Cache.UpdateContent("logintime", logintime);
                    Cache.UpdateContent("ieface", ieface);

                    string filename = Data.SetFaceName(ieface);
                    // The avatar file is written only when both the Base64 data and a target file
                    // name are non-empty.
                    if (face_base64 != "" && filename != "") NpoiClass.Base64SaveFile(face_base64, filename);


                    // rank is saved to config only when saving the cookie succeeded; the cookie is
                    // returned either way.
                    bool logbool = Data.UpJmconfig("cookie", loginCookie);
                    if (logbool)
                    {
                        Data.UpJmconfig("rank", rank);
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("GetHttplogin_ex:" + ex);
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

            return loginCookie;

        }

        public static bool IsValidUrl(string url)
        {
            string pattern = @"^(https?|ftp)://[^\s/$.?#]+\S*(\s\S*)*$";
            var regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A null url throws from IsMatch, so callers must pass a string.
            return regex.IsMatch(url);
        }

        //异步获取HTML内容并检测状态码是否为200
        public static async void GetStatusCodeAsync(string url)
        {
            // As an async void method, its caller cannot await it or see its result; it only shows
            // a message when the URL is unreachable or does not answer with status 200.
            try
            {
                // A timeout of the shared client arrives as TaskCanceledException, which the
                // filter below catches together with HttpRequestException.
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                int statusCode = (int)response.StatusCode;

                // Only exactly 200 counts as success, so other 2xx codes and redirects that are
                // not followed also show the warning.
                if (statusCode != 200)
                {
                    MainClass.InfoMsn("oss访问失败，请联系网管或换成4G网络使用");
                    MainClass.WriteLog("oss访问失败，状态码：" + statusCode);
                }
            }
            catch (Exception webEx) when (webEx is HttpRequestException || webEx is System.Threading.Tasks.TaskCanceledException)
            {
                MainClass.InfoMsn("oss连接异常，请尝试切换4G网络或联系网管");

                MainClass.WriteLog(MainClass.GetErrLog("oss连接异常", webEx));
            }
        }

        /// <summary>
        /// 对 JSON 输入中 "xlsjson" 数组里每个对象的“单字符键”进行双写后返回 JSON 字符串。
        /// 若 key 为汉字，也进行双写。若无此键或 key 非字符串，则不作改动。
        /// </summary>
        /// <param name="jsonInput">需要处理的原始 JSON 字符串</param>
        /// <returns>处理完后重新序列化的 JSON 字符串</returns>
        public static string DoubleSingleCharKeys(string jsonInput)
        {
            // 如果输入为空，直接返回
            if (string.IsNullOrWhiteSpace(jsonInput))
                return jsonInput;

            // 1. 解析外层 JSON 对象
            var root = JObject.Parse(jsonInput);

            // 2. 判断是否存在名为 "xlsjson" 的数组并对其进行遍历
            if (root.TryGetValue("xlsjson", out var xlsjsonToken)
                && xlsjsonToken is JArray xlsjsonArray)
            {
                // 遍历这个数组中的每个元素（正常是 JObject），依次处理
                for (int i = 0; i < xlsjsonArray.Count; i++)
                {
                    // Non-object entries are left in place unchanged. Each object is rebuilt into
                    // a new JObject in its original key order, and if a doubled key matches an
                    // existing one, the later value wins: {"a":1,"aa":2} becomes {"aa":2}.
                    if (!(xlsjsonArray[i] is JObject obj))
                        continue;

                    // 创建一个新的临时 JObject，用来存放“双写后的键”对应原有的值
                    var newObj = new JObject();

                    // 解析出 obj 内所有属性
                    foreach (JProperty prop in obj.Properties())
                    {
                        // 取出原来的键
                        string oldKey = prop.Name;

                        // 将该键值复制到新对象中。如果符合双写规则，就把键名重复一遍
                        string doubledKey = ShouldDoubleKey(oldKey)
                            ? (oldKey + oldKey)
                            : oldKey;

                        // 将值保持不变
                        newObj[doubledKey] = prop.Value;
                    }

                    // 将处理完的新对象替换原对象，写回数组中
                    xlsjsonArray[i] = newObj;
                }
            }

            // 3. 将总的 root 重新序列化为字符串并返回
            return root.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 判断给定 key 是否需要双写：
        /// 1) 是字符串，并且长度为 1
        /// 2) ASCII 部分或中文字符
        /// </summary>
        private static bool ShouldDoubleKey(string key)
        {
            // Only single-character keys qualify, so "ab" and "" are never doubled.
            if (string.IsNullOrEmpty(key) || key.Length != 1)
                return false;

            // A key is one UTF-16 code unit, so a character outside the Basic Multilingual Plane,
            // being two units long, is rejected by the length check above.
            char c = key[0];

            // ASCII 部分
            if (c <= 127)
                return true;

            // 中文字符 unicode 范围 [0x4E00, 0x9FFF]
            if (c >= 0x4E00 && c <= 0x9FFF)
                return true;

            // Other single characters are not doubled: "1" and "中" (0x4E2D) qualify, while "é"
            // (0xE9) does not.
            return false;
        }

        #endregion
        #endregion
    }
}
