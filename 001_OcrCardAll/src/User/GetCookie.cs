/*
 * Gets a session cookie and a user profile from a remote site over HTTP GET and copies the results
 * into the Cache key store. LogingTxt requests a cookie string. When IsCookie accepts it,
 * LogingTxt stores it, clears the cached "getpcid" value and passes it to UserIfoArray, which
 * sends the cookie with a profile request, parses the JSON reply and writes each field to Cache.
 * Setuptime sends a counter request unless a cached reply longer than six characters already
 * exists. HttpReturn is the shared GET helper: it logs failures and returns an empty string
 * instead of throwing, and ApiThrottle spaces calls made through Wait.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace OcrCardAll.User
{
    internal class GetCookie
    {


        /// <summary>
        /// 离线登录
        /// </summary>
        public static string LogingTxt()
        {
            string html = "";
            // The cached pcid is sent as the state parameter; after a valid cookie arrives, the
            // key is emptied, so the next call sends an empty state.
            string pcid = Cache.GetCache("getpcid");
            string url = Data.getcookieurl + "?state=" + pcid + "&servername=" +Data.servername+
                 "&regnumstr=" + Http2Web.GetRegNumStr() + "&time=" + MainClass.GetTimeStamp() + "&delCookieFile=ok" +
                 "&exevalue="+Data.Value;
            try
            {
                // If IsCookie rejects the reply, nothing is cached, but the raw reply, possibly
                // empty, is still returned to the caller.
                html = HttpReturn(url);
                if (IsCookie(html))
                {
                    Cache.UpdateContent("cookie", html);
                    Cache.UpdateContent("getpcid", "");
                    UserIfoArray(html);
                }
            }
            catch (WebException hEx)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", hEx));
            }
            return html;
        }
        /// <summary>
        /// 更新用户及显示用的localVersion
        /// </summary>
        public static string[] UserIfoArray(string Usercookies, bool ispayok = false)
        {
            // Anything IsCookie rejects gives null, so callers must handle null as well as the
            // eight-element "not" array and the nine-element success array.
            if (!IsCookie(Usercookies)) { return null; }
            // ServicePointManager.DefaultConnectionLimit is process-wide, so this changes the
            // limit for every later request in the application.
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            string ifourl = Data.siteurl + "user/appm/userifo.php?get=userifo&ocrbs=1&tim=" + MainClass.GetTimeStamp()+ "&servername=" + Data.servername;
            string[] userifo = null;
            string remainDays = "0";
            string DataAppLocalVersion, name = "", money = "", rankinfo = "", rank = "", email = "", logintime = "", face = "", ip = "", ieface = "", istr = "0", reg_user = "",phone="";
            try
            {
                string htstr = HttpReturn(ifourl,Usercookies);
                if (htstr == null || htstr == "") return null;
                JObject jsons = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(htstr);
                if (jsons == null) return null;
                // JObject returns null for a missing key, so ToString throws here or in the reads
                // below; the catch at the end then returns null. Because every read comes before
                // the first Cache write, a missing key leaves Cache unchanged.
                string islogin = jsons["login"].ToString();
                if ((islogin == null || islogin == "")) { return null; }
                if (islogin == "not")
                {
                    // Logged-out replies return eight elements (no phone), with istr always "0".
                    userifo = new string[] { name, money, rankinfo, rank, email, logintime, ieface, istr };
                    return userifo;
                }
                DataAppLocalVersion = jsons["mkey"].ToString();
                phone = jsons["phone"].ToString();
                name = jsons["name"].ToString();
                money = jsons["money"].ToString();
                rankinfo = jsons["rank"].ToString();
                rank = jsons["intrank"].ToString();
                email = jsons["email"].ToString();
                logintime = jsons["logintime"].ToString();
                face = jsons["face"].ToString();
                ip = jsons["ip"].ToString();
                ieface = jsons["ieface"].ToString();
                reg_user = jsons["reg_user"].ToString();
                remainDays = jsons["remainDays"].ToString();
                // The previous cached money must be read before "money" is overwritten below. With
                // ispayok set, cached "10" and new "30" show the success message, while new "10"
                // shows the cancellation message.
                int paylastmkey = Data.DataStingToint(Cache.GetCache("money"));
                if (ispayok && Data.DataStingToint(money) > paylastmkey) { MainClass.InfoMsn("恭喜您，支付成功，感谢您的支持！"); }
                else if (ispayok && !(Data.DataStingToint(money) > paylastmkey)) { MainClass.InfoMsn("支付取消，请点击导航卡上的“充值升级”"); }
                Cache.UpdateContent("mkey", DataAppLocalVersion);
                Cache.UpdateContent("ip", ip);
                Cache.UpdateContent("uname", name);
                Cache.UpdateContent("money", money);
                Cache.UpdateContent("rankinfo", rankinfo);
                Cache.UpdateContent("rank", rank);
                Cache.UpdateContent("email", email);
                Cache.UpdateContent("logintime", logintime);
                Cache.UpdateContent("reg_user", reg_user);
                Cache.UpdateContent("ieface", ieface);
                Cache.UpdateContent("remainDays", remainDays);
                Cache.UpdateContent("phone", phone);
                string imgname = Data.SetFaceName(ieface);
                // The face image is saved only when both the face data and the derived file name
                // are non-empty.
                if (face != "" && imgname!="") NpoiClass.Base64SaveFile(face, imgname);
                userifo = new string[] { name, money, rankinfo, rank, email, logintime, ieface, istr,phone };
            }
            catch (Exception hEx) { MainClass.WriteLog(MainClass.GetErrLog(ifourl, hEx)); }
            return userifo;

        }
        /// <summary>
        /// 更新心跳计数
        /// </summary>
        public static string Setuptime()
        {
            // A cached reply longer than six characters is returned with no network call. Shorter
            // replies, including the empty string left by a failure, are stored at the end, so the
            // next call tries again.
            if (Cache.GetCache("HttpCoun").Length > 6) { return Cache.GetCache("HttpCoun"); }
            string value = Data.Value;
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            string url = Data.siteurl + "user/PcApp/userifo.php?update=" + MainClass.GetTimeStamp() + "&PName=" + Data.PName + "&Value=" + value + "&servername=" + Data.servername;
            string html = "";
            try
            {
                // "aaa" is shorter than eleven characters, so IsCookie rejects it and no Cookie
                // header is sent.
                html = HttpReturn(url, "aaa");
            }
            catch (WebException hEx)
            {
                MainClass.ExMsnStr(hEx.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", hEx));
            }
            Cache.UpdateContent("HttpCoun", html);
            return html;
        }
        /// <summary>
        /// 系统HttpWebRequest请求获取网页
        /// </summary>
        public static string HttpReturn(string url, string cookie = "")
        {
            string html = "";
            // phpurl only labels entries in the error log.
            string phpurl = Http2Web.GetValue(url, "user/", "php");
            phpurl = Http2Web.RemoveJpgSymbol(phpurl);
            try
            {
                MainClass.HttpsSSLFalse();
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "GET";
                webRequest.ContentType = "text/html;charset=UTF-8";
                webRequest.UserAgent = Data.userAgent;
                webRequest.KeepAlive = true;
                // All three timeouts are 180000 ms, three minutes.
                webRequest.ContinueTimeout = 180 * 1000;
                webRequest.ReadWriteTimeout = 180 * 1000;
                webRequest.Timeout = 180 * 1000;


                // The default empty cookie fails IsCookie, so plain calls send no Cookie header.
                if (IsCookie(cookie))
                {
                    webRequest.Headers.Add("Cookie", cookie);
                }
                Encoding encode = System.Text.Encoding.UTF8;
                HttpWebResponse httpWebResponse = null;
                try
                {
                    // GetResponse throws WebException for error status codes. The catch below logs
                    // the server's error body when there is one, and html stays empty.
                    using (HttpWebResponse response = httpWebResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        using (StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream(), encode))
                        {
                            html = reader.ReadToEnd();
                        }
                    }
                }
                catch (WebException ex)
                {
                    Console.WriteLine("ex: " + url + ex?.ToString());
                    MainClass.WriteLog(MainClass.GetErrLog(phpurl, ex));
                    if (ex.Response != null)
                    {
                        using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                        {
                            using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string responseText = reader.ReadToEnd();
                                MainClass.WriteLog("Error Response: " + responseText);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog(phpurl, ex)); }
            return html;
        }
        /// <summary>
        /// check string is cookie
        /// </summary>
        public static bool IsCookie(string cookie)
        {
            // A null cookie passes this check, then throws on Length inside the try; the throw is
            // logged and the method returns false.
            if (cookie == "") return false;
            bool ok = false;
            // A string counts as a cookie only if it is longer than 10 characters and contains
            // "ckMd5".
            try { if (cookie.Length > 10 && cookie.Contains("ckMd5")) { ok = true; } }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("", ex)); }
            return ok;

        }
        /// <summary>
        /// Sends a HEAD request with a 5-second timeout and returns true only for status 200. Any
        /// exception, including the WebException thrown for error statuses or timeouts, gives
        /// false.
        /// </summary>
        public static bool IsUrlAccessible(string url)
        {
            try
            {
                MainClass.HttpsSSLFalse();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD"; // 使用 HEAD 请求，减少流量
                request.Timeout = 5000; // 设置超时时间 5 秒

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true; // URL 正常
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception )
            {
                return false;
            }
        }
        /// <summary>
        /// Callers share one global next-allowed time, protected by _lock.
        /// </summary>
        public static class ApiThrottle
        {
            private static readonly object _lock = new object();
            private static DateTime _nextAllowed = DateTime.MinValue;
            private static int _minIntervalMs = 800; // 最低请求间隔

            // 等待直到允许发起下一次请求
            public static void Wait()
            {
                // The lock is held while sleeping, so concurrent callers queue up. Three threads
                // arriving together proceed at about 0, 800 and 1600 ms.
                lock (_lock)
                {
                    var now = DateTime.Now;
                    if (now < _nextAllowed)
                    {
                        // The cast truncates any fractional milliseconds.
                        int sleepMs = (int)(_nextAllowed - now).TotalMilliseconds;
                        if (sleepMs > 0) Thread.Sleep(sleepMs);
                    }
                    // The next slot is measured from after the sleep, so consecutive calls are at
                    // least 800 ms apart.
                    _nextAllowed = DateTime.Now.AddMilliseconds(_minIntervalMs);
                }
            }

            // 遇到 429 时进行退避（简单策略）
            public static void Backoff(int seconds)
            {
                lock (_lock)
                {
                    // Replaces the next-allowed time rather than extending it. After Backoff(5),
                    // the next Wait sleeps up to five seconds, and later calls return to 800 ms
                    // spacing.
                    _nextAllowed = DateTime.Now.AddSeconds(seconds);
                }
            }
        }
    }
}
