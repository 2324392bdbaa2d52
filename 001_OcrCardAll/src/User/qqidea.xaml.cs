/*
 * Hosts a login window with a user name and password login plus several third-party logins, and a
 * small lenient JSON reader. Password login posts the credentials in a query string through
 * Http2Web.GetHttplogin and raises ChangeTextEvent when the reply is non-empty. The other logins
 * go through OtherLogin, which launches the external Data.loginExe helper and then starts a
 * background named-pipe server that waits for the helper to send back one line. A line containing
 * "https" is fetched by RefreshData, which marks the session in Cache, raises ChangeTextEvent and
 * closes the window; "500" or a pipe failure leads to LoginErrIsSp1 guidance. SimpleJsonParser
 * turns JSON text into nested Dictionary, List, string, int, long, double, bool and null values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace OcrCardAll.User
{
    /// <summary>
    /// qqidea.xaml 的交互逻辑
    /// </summary>
    public partial class QQIdea : Window
    {
        /// <summary>
        /// Keeps the pipe loop in StartPipeServer running; only Stop clears it, and nothing sets it
        /// back to true.
        /// </summary>
        private bool _isRunning = true; 
        /// <summary>
        /// The current pipe instance, replaced on every loop cycle and disposed both by the loop's
        /// finally block and by Stop.
        /// </summary>
        private NamedPipeServerStream _pipeServer;
        private Thread _pipeThread;
        /// <summary>
        /// Counts password login attempts; it is static, so every window shares it, and the
        /// constructor resets it to zero.
        /// </summary>
        public static int _count = 0;
        /// <summary>
        /// Held by the pipe loop for one whole create, wait, read and dispose cycle.
        /// </summary>
        private static readonly object _pipeLock = new object(); // 用于同步的对象

        // 定义事件
        public event ChangeTextHandler ChangeTextEvent;
        /// <summary>
        /// Resetting the static counter gives each new window a fresh budget of failed attempts.
        /// </summary>
        public QQIdea()
        {
            InitializeComponent();
            _count = 0;

        }

        /// <summary>
        /// The whole attempt is queued on the UI dispatcher, so the checkbox, text boxes and
        /// password box are read on the UI thread. The order is: agreement check, count the
        /// attempt, clear the stored "cookie" config, build the query, reject empty fields, then
        /// request.
        /// </summary>
        public void Login_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsYsok())
                    {
                        MainClass.InfoMsn("请先同意隐私条款！"); return;
                    }
                    _count = _count + 1;
                    Data.UpJmconfig("cookie", "");
                    // Turns the SecurePassword into a BSTR and then into a managed string so it
                    // can be escaped into the URL.
                    IntPtr unsecurePassword = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(userPasstxt.SecurePassword);
                    string passwordString = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(unsecurePassword);

                    // Because gourl starts with "&", the final URL has an empty gourl parameter
                    // followed by separate userid and pwd parameters. For example, user "a b"
                    // becomes userid=a%20b.
                    String gourl = "&userid=" + Uri.EscapeDataString(userNametxt.Text) + "&pwd=" + Uri.EscapeDataString(passwordString);
                    if (passwordString == "" || userNametxt.Text == "")
                    {
                        MainClass.InfoMsn("用户名或密码不能为空！"); return;
                    }
                    // Data.siteurl is used as the base, so it is expected to end with a slash.
                    var posturl = Data.siteurl + "user/index_do.php?fmdo=login&dopost=login&gourl=" + gourl;

                    String downloadStr = Http2Web.GetHttplogin(posturl);
                    if (downloadStr == "" || downloadStr == null)
                    {
                        MainClass.InfoMsn("用户名或密码错误！");
                        // The eleventh failed attempt, not the tenth, shows the timeout hint and
                        // sets DialogResult to true, which closes this dialog.
                        if (_count > 10)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MainClass.InfoMsn("登录超时，如忘记用户名或密码，请点击找回！"); DialogResult = true;
                            }));
                        }
                        return;
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ChangeTextEvent?.Invoke();
                        }));
                    }
                }));

            }
            catch (System.Net.WebException webex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", webex));
                return;
            }
        }
        /// <summary>
        /// Builds the registration page URL from a fresh login id, the registration number string
        /// and the server name, then opens it through OtherLogin on the dispatcher.
        /// </summary>
        private void Reg_Click(object sender, RoutedEventArgs e)
        {
            if (!IsYsok()) { MainClass.InfoMsn("请先同意隐私条款！"); return; }
            try
            {
                var url = "";
                url = Data.siteurl + "user/reg.pc.new.php?time=" + QQIdea.GetLoginid() + "&regnumstr=" + Http2Web.GetRegNumStr() + "&getmid=1&servername=" + Data.servername;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => OtherLogin(url)));
            }
            catch (Exception ex2)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex2));
            }
        }
        /// <summary>
        /// Returns "newocr" followed by a GUID in "N" format, which is 32 hex digits with no
        /// hyphens, so every id is 38 characters long. That length passes the length-below-10 check
        /// in SetOtrLoginUrl.
        /// </summary>
        public static string GetLoginid()
        {
            return "newocr" + Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Opens the password reset page in the browser; unlike the other buttons, it skips the
        /// agreement check.
        /// </summary>
        private void Zhao_Click(object sender, RoutedEventArgs e)
        {
            var url = Data.siteurl + "user/resetpassword.php?time=" + GetLoginid() + "&servername=" + Data.servername;
            MainClass.OpenUrl(url);

        }
        /// <summary>
        /// IsChecked is a nullable bool, and a null value prints as an empty string. So only an
        /// explicit false blocks the caller, and an indeterminate checkbox counts as agreed.
        /// </summary>
        private bool IsYsok()
        {
            string isstr = ysok.IsChecked.ToString();
            bool isys = true;
            if (isstr == "False")
            {
                isys = false;
            }
            return isys;
        }
        private void YsOk_Click(object sender, RoutedEventArgs e)
        {
            var url = Data.otherLoginurl + "m/appdow/xyhw.html";
            MainClass.OpenUrl(url);
        }

        /// <summary>
        /// Uses the site's own page rather than the "wx" entry built by SetOtrLoginUrl.
        /// </summary>
        private void Wxlogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = "";
                url = Data.siteurl + "plus/wxdlpc.html";
                Application.Current.Dispatcher.BeginInvoke(new Action(() => OtherLogin(url)));
            }
            catch (Exception ex2)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex2));
            }
        }

        /// <summary>
        /// Passing true makes SetOtrLoginUrl create and cache a pcid when none is stored, so the
        /// "qq" URL carries a usable state value.
        /// </summary>
        private void Qqlogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = QQIdea.SetOtrLoginUrl(true)["qq"];
                Application.Current.Dispatcher.BeginInvoke(new Action(() => OtherLogin(url)));
            }
            catch (Exception ex2)
            {
                Console.WriteLine("QQex:" + ex2);
                MainClass.WriteLog(MainClass.GetErrLog("", ex2));
            }

        }

        /// <summary>
        /// Makes a new id on every click and does not cache it. The id travels only as the state
        /// value inside the redirect address.
        /// </summary>
        private void Zfblogin_Click(object sender, RoutedEventArgs e)
        {
            var pcid = GetLoginid();
            var url = "https://openauth.alipay.com/oauth2/publicAppAuthorize.htm?app_id=YOUR_ALIPAY_APP_ID&scope=auth_user&redirect_uri=" + Data.siteurl + "user/login.ali.pc.php?state=" + pcid;
            Application.Current.Dispatcher.BeginInvoke(new Action(() => OtherLogin(url)));
        }
        /// <summary>
        /// DragMove throws if the left button is no longer down, and that exception is ignored
        /// here.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Returns a dictionary with exactly the keys "wx", "qq" and "url", all carrying the same
        /// pcid as state. A cached "getpcid" of 10 or more characters is reused. When isgetpcid is
        /// true and the cached value is shorter, for example the empty string stored after a
        /// successful login, a new 38-character id is made and cached. With isgetpcid false, the
        /// cached value is used as it is.
        /// </summary>
        public static Dictionary<string, string> SetOtrLoginUrl(bool isgetpcid = false)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            string pcName = Data.PName;  //电脑名称
            string wxstr = "", qqstr = "";
            var pcid = "";
            var url = "";
            string ouid = Cache.GetCache("getpcid");
            if (isgetpcid && ouid.Length < 10)
            {
                pcid = QQIdea.GetLoginid();
                Cache.UpdateContent("getpcid", pcid);
            }
            else
                pcid = ouid;

            url = "https://portal.example/";

            // The redirect target is made from the base url kept in the "url" entry.
            wxstr = "https://open.weixin.qq.com/connect/qrconnect?appid=YOUR_WECHAT_APP_ID&redirect_uri=" + url + "plus/wx_login.php?response_type=code&scope=snsapi_login&state=" + pcid + "#wechat_redirect";
            qqstr = "https://graph.qq.com/oauth2.0/show?which=Login&display=pc&response_type=code&client_id=YOUR_QQ_CLIENT_ID&redirect_uri=https://portal.example/qqLoginpc/callback.php&state=" + pcid + "&scope=";
            res.Add("wx", wxstr);
            res.Add("qq", qqstr);
            res.Add("url", url);
            return res;
        }
        /// <summary>
        /// Runs on the pipe thread with the URL sent by the login helper, and the HTTP request
        /// happens off the UI thread. An empty reply is logged together with the URL saved under
        /// "loninurl". Dispatcher.Invoke blocks the pipe thread, still holding _pipeLock, until the
        /// UI work is done.
        /// </summary>
        private void RefreshData(string currentUrl) //目标网页
        {
            var infomsg = "登录出错，请绑定或注册一个新用户，用用户名和密码登录！";

            string userCookies = Http2Web.GetHttplogin(currentUrl);

            if (string.IsNullOrEmpty(userCookies))
            {
                MainClass.WriteLog("登录出错，cookie为空," + Cache.GetCache("loninurl"));
                MainClass.InfoMsn(infomsg);
            }
               
            Application.Current.Dispatcher.Invoke(() =>
            {
                // On success, sets the "out" and Data.getcookie cache flags and clears "getpcid"
                // so the next third-party login gets a new state id. It then notifies listeners
                // and sets the owner's DialogResult.
                if (!string.IsNullOrEmpty(userCookies))
                {

                    Cache.UpdateContent("out", "ok");
                    Cache.UpdateContent(Data.getcookie, "ok");
                    Cache.UpdateContent("getpcid", "");
                    ChangeTextEvent?.Invoke();
                    Window winret = this.Owner;
                    if (winret != null)
                        winret.DialogResult = false;
                }
                // Runs on success and on failure alike, so a failed helper login still closes this
                // window.
                this.Close();
            });
          
        }
        /// <summary>
        /// Works like RefreshData but queues the UI work without waiting. On success it hides
        /// loginwin and sets this window's own DialogResult instead of the owner's.
        /// </summary>
        private void RefreshData2(string currentUrl) //目标网页
        {
            var infomsg = "登录出错，请绑定或注册一个新用户，用用户名和密码登录！";
            // 请求HTML内容
            string htmlContent = Http2Web.GetHttplogin(currentUrl);
            
            if (htmlContent != "" && htmlContent!=null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Cache.UpdateContent("out", "ok");
                    Cache.UpdateContent(Data.getcookie, "ok");
                    Cache.UpdateContent("getpcid", "");
                    ChangeTextEvent?.Invoke();
                    loginwin.Visibility = Visibility.Hidden;
                    this.DialogResult = false;
                    this.Close();
                }));
            }
            else
            {
                MainClass.WriteLog("登录出错，cookie为空," + Cache.GetCache("loninurl"));
                Application.Current.Dispatcher.BeginInvoke(new Action(() => Close()));
                MainClass.InfoMsn(infomsg);
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }
        /// <summary>
        /// Picks the hover image by the control's Tag: "close" gets the close image and any other
        /// tag gets the minimize image. A control without a Tag throws, and that is ignored.
        /// </summary>
        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                var mini = sender as System.Windows.Controls.Image;
                if (mini.Tag.ToString() == "close")
                {
                    var uri = new Uri("../Images/close1.png", UriKind.Relative);
                    var imgsource = new BitmapImage(uri);
                    mini.Source = imgsource;
                }
                else
                {
                    var uri = new Uri("../Images/mini1.png", UriKind.Relative);
                    var imgsource = new BitmapImage(uri);
                    mini.Source = imgsource;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Restores the normal images chosen by the same Tag rule as Image_MouseEnter.
        /// </summary>
        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                var mini = sender as System.Windows.Controls.Image;
                if (mini.Tag.ToString() == "close")
                {
                    var uri = new Uri("../Images/close0.png", UriKind.Relative);
                    var imgsource = new BitmapImage(uri);
                    mini.Source = imgsource;
                }
                else
                {
                    var uri = new Uri("../Images/mini0.png", UriKind.Relative);
                    var imgsource = new BitmapImage(uri);
                    mini.Source = imgsource;

                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// The "close" tag hides and then closes the window through the dispatcher; any other tag
        /// minimizes it.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image mini = sender as System.Windows.Controls.Image;
                if (mini.Tag.ToString() == "close")
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { this.Hide(); this.Close(); }));
                }
                else
                    this.WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            { MainClass.WriteLog(MainClass.GetErrLog("",ex)); }
        }
        /// <summary>
        /// Shared entry for every browser-based login. The order is: helper presence, agreement,
        /// then OS version. Without the helper it shows a message and opens the download page. On
        /// Windows 7 before SP1 it opens the registration page in the default browser and returns
        /// before "loninurl" is stored.
        /// </summary>
        private void OtherLogin(string url)
        {
            if (!File.Exists(Data.loginExe))
            {
                MainClass.InfoMsn("程序已升级，缺少登录组件，请重新安装！");
                MainClass.OpenUrl(Data.dowmcounturl);
                return;
            }
            if (!IsYsok()) { MainClass.InfoMsn("请先同意隐私条款！"); return; }
            var otrLoginurl = "https://portal.example/user/reg.php";
            try
            {
                if (MainClass.IsWindows7BelowSP1())
                {
                    MainClass.InfoMsn("系统版本低于SP1，请用用户名和密码登录");
                    // 如果需要通过默认浏览器打开URL
                    System.Diagnostics.Process.Start(otrLoginurl);

                    return;
                }
            else
                {
                    // The helper gets the login URL and Data.PName as its command-line text,
                    // separated by one space. The pipe server starts only after Process.Start
                    // returns.
                    var t = System.Diagnostics.Process.Start(Data.loginExe, url + " " + Data.PName);
                    Start();

                }

                // Saved so that RefreshData can log which URL failed.
                Cache.UpdateContent("loninurl", url);
            }
            catch (Exception ex2)
            {
                // Any failure while launching falls back to the embedded Loginweb dialog. Its
                // successful Result applies the same cache updates and event as RefreshData.
                Console.WriteLine("OtherLoginEx:" + ex2);
                var path = MainClass.GetDefaultWebBrowserFilePath();
                MainClass.SetCloseExe(path, true);
                // 登录组件启动失败时，改用内嵌的登录窗口
                Loginweb._count++;
                Loginweb loginweb = new Loginweb(url) { Owner = this };
                loginweb.ShowDialog();
                if (loginweb.Result)
                {
                    Cache.UpdateContent("out", "ok");
                    Cache.UpdateContent(Data.getcookie, "ok");
                    Cache.UpdateContent("getpcid", "");
                    ChangeTextEvent?.Invoke();
                    this.Close();
                }
            }
        }
        /// <summary>
        /// Each call creates another background thread, so it does not keep the process alive at
        /// exit. Repeated OtherLogin calls therefore run several loops, which take turns on
        /// _pipeLock.
        /// </summary>
        public void Start()
        {
            _pipeThread = new Thread(StartPipeServer);
            _pipeThread.IsBackground = true;
            _pipeThread.Start();
        }

        /// <summary>
        /// Disposing the pipe ends a pending WaitForConnection with an exception. Clearing
        /// _isRunning first makes the loop's catch skip the error prompt and exit. Join then waits
        /// for the thread to finish.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            if (_pipeThread != null && _pipeThread.IsAlive)
            {
                // WaitForConnection returns only on a connection; closing the pipe ends the wait.
                _pipeServer?.Dispose();
                _pipeThread.Join();
            }
        }

        /// <summary>
        /// The SP1 check is done once per thread. Each cycle creates an inbound byte pipe named
        /// "login" with the maximum number of server instances, waits for one client, reads one
        /// line, and disposes the pipe in finally. It then sleeps a second before the next cycle.
        /// </summary>
        private void StartPipeServer()
        {
            bool iswin7sp1 = MainClass.IsWindows7SP1();
            while (_isRunning)
            {
                lock (_pipeLock)
                {
                    try
                    {
                        if (_pipeServer != null)
                        {
                            // Clears any instance left from an earlier cycle so that only the new
                            // pipe is current.
                            _pipeServer.Close();
                            _pipeServer.Dispose();
                            _pipeServer = null;
                        }

                        _pipeServer = new NamedPipeServerStream("login", PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        _pipeServer.WaitForConnection();

                        using (var reader = new StreamReader(_pipeServer, Encoding.UTF8))
                        {
                            // Only the first line is read; anything else the client sends is
                            // dropped when the reader disposes the pipe.
                            string message = reader.ReadLine(); // Assuming each message ends with a newline
                            // A line containing "https" is treated as the URL to fetch. The exact
                            // text "500" is treated as a failure report from the helper.
                            if (message.Contains("https"))
                            {
                                RefreshData(message);
                            }
                            if (message == "500")
                            {
                                LoginErrIsSp1(iswin7sp1);
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        // The _isRunning guard keeps the disposal done by Stop from showing the
                        // outdated-system prompt.
                        if (_isRunning) LoginErrIsSp1(iswin7sp1);
                        MainClass.WriteLog(MainClass.GetErrLog("", ex));
                    }
                    catch (Exception ex)
                    {
                        if (_isRunning) LoginErrIsSp1(iswin7sp1);
                        MainClass.WriteLog(MainClass.GetErrLog("", ex));
                    }
                    finally
                    {
                        if (_pipeServer != null)
                        {
                            _pipeServer.Close();
                            _pipeServer.Dispose();
                            _pipeServer = null;
                        }
                    }
                }
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// On Windows 7 SP1, names the update package for the OS bitness and launches it from the
        /// loginweb folder under Data.ExePath. On other systems it shows a message and opens the
        /// registration page in the default browser.
        /// </summary>
        public static void LoginErrIsSp1(bool iswin7sp1)
        {
            if (iswin7sp1)
            {
                var kbfile = "Windows6.1-KB2999226-x86.msu";
                if (Environment.Is64BitOperatingSystem)
                    kbfile = "Windows6.1-KB2999226-x64.msu";
                var msg = "缺少KB2999226补丁，请先安装";
                MainClass.InfoMsn(msg);
                System.Diagnostics.Process.Start(Path.Combine(Data.ExePath, "loginweb", kbfile));
            }
            else
            {
                MainClass.InfoMsn("系统太旧，请用用户名和密码登录");
                // 如果需要通过默认浏览器打开URL
                var otrLoginurl = "https://portal.example/user/reg.php";
                System.Diagnostics.Process.Start(otrLoginurl);
            }

        }
    }

    /// <summary>
    /// 简单的JSON解析器
    /// </summary>
    public static class SimpleJsonParser
    {
        /// <summary>
        /// Null or empty input gives null. After trimming, one value is read from position 0 and
        /// any text after it is ignored.
        /// </summary>
        public static object Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            json = json.Trim();
            int pos = 0;
            return ParseValue(json, ref pos);
        }

        /// <summary>
        /// Chooses the parser by the first character after whitespace. An unexpected character
        /// falls to ParseNumber, which consumes nothing and returns 0.
        /// </summary>
        private static object ParseValue(string json, ref int index)
        {
            SkipWhitespace(json, ref index);
            if (index >= json.Length)
                return null;

            char ch = json[index];
            switch (ch)
            {
                case '{':
                    return ParseObject(json, ref index);
                case '[':
                    return ParseArray(json, ref index);
                case '"':
                    return ParseString(json, ref index);
                case 't':
                case 'f':
                    return ParseBool(json, ref index);
                case 'n':
                    // Skips four characters without checking that they spell "null".
                    index += 4; // null
                    return null;
                default:
                    return ParseNumber(json, ref index);
            }
        }

        /// <summary>
        /// Lenient reader: stray commas are skipped, a missing colon is tolerated, and a repeated
        /// key keeps its last value, so {"a":1,"a":2} gives a=2. A missing closing brace returns
        /// whatever was read so far.
        /// </summary>
        private static Dictionary<string, object> ParseObject(string json, ref int index)
        {
            var obj = new Dictionary<string, object>();
            index++; // 跳过 {
            SkipWhitespace(json, ref index);
            if (index < json.Length && json[index] == '}')
            {
                index++;
                return obj;
            }

            while (index < json.Length)
            {
                SkipWhitespace(json, ref index);
                if (index >= json.Length)
                    break;
                if (json[index] == '}')
                {
                    index++;
                    break;
                }
                if (json[index] == ',')
                {
                    index++;
                    continue;
                }

                // A key that does not start with a quote gives null and ends the object with the
                // pairs read so far.
                string key = ParseString(json, ref index);
                if (key == null)
                    break;
                SkipWhitespace(json, ref index);
                if (index < json.Length && json[index] == ':')
                    index++;
                SkipWhitespace(json, ref index);
                obj[key] = ParseValue(json, ref index);
            }
            return obj;
        }

        /// <summary>
        /// Returns List&lt;Dictionary&lt;string, object&gt;&gt; when every element is an object and
        /// List&lt;object&gt; otherwise, so callers must handle both. For example, [{},{}] gives
        /// the first type, while [{}, 2] and the empty list give the second.
        /// </summary>
        private static object ParseArray(string json, ref int index)
        {
            var list = new List<object>();
            index++; // 跳过 [
            SkipWhitespace(json, ref index);
            if (index < json.Length && json[index] == ']')
            {
                index++;
                return list;
            }

            while (index < json.Length)
            {
                SkipWhitespace(json, ref index);
                if (index >= json.Length)
                    break;
                if (json[index] == ']')
                {
                    index++;
                    break;
                }
                if (json[index] == ',')
                {
                    index++;
                    continue;
                }
                int before = index;
                list.Add(ParseValue(json, ref index));
                // A value that does not move the index, such as a bad bool, would otherwise repeat
                // forever.
                if (index == before) break; // 无法解析的元素不前进，停止以免死循环
            }

            // 全部是对象时返回对象列表
            if (list.Count > 0 && list.All(item => item is Dictionary<string, object>))
                return list.Cast<Dictionary<string, object>>().ToList();
            return list;
        }

        private static string ParseString(string json, ref int index)
        {
            if (index >= json.Length || json[index] != '"')
                return null;
            index++; // 跳过开头的引号

            var sb = new StringBuilder();
            while (index < json.Length)
            {
                char ch = json[index];
                if (ch == '\\')
                {
                    index++;
                    if (index >= json.Length)
                        break;
                    char esc = json[index];
                    switch (esc)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            // Needs the four hex digits at index+1 through index+4 to exist;
                            // otherwise the escape is dropped.
                            if (index + 4 < json.Length)
                            {
                                string hex = json.Substring(index + 1, 4);
                                int code;
                                if (int.TryParse(hex, NumberStyles.HexNumber, null, out code))
                                    sb.Append((char)code);
                                // Invalid hex appends nothing but still skips four characters. The
                                // shared index++ below then steps past the last digit.
                                index += 4;
                            }
                            break;
                        default:
                            sb.Append(esc);
                            break;
                    }
                }
                else if (ch == '"')
                {
                    index++; // 跳过结尾的引号
                    return sb.ToString();
                }
                else
                {
                    sb.Append(ch);
                }
                index++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Scans an optional minus, digits, an optional fraction and an optional signed exponent. A
        /// '.' or 'e' makes the value a double, parsed with the invariant culture. For example,
        /// "1e3" gives 1000.0, "42" gives an int, and "3000000000" gives a long. Unparseable text
        /// gives 0.
        /// </summary>
        private static object ParseNumber(string json, ref int index)
        {
            int start = index;
            if (index < json.Length && json[index] == '-')
                index++;
            while (index < json.Length && char.IsDigit(json[index]))
                index++;

            bool isDouble = false;
            if (index < json.Length && json[index] == '.')
            {
                isDouble = true;
                index++;
                while (index < json.Length && char.IsDigit(json[index]))
                    index++;
            }
            if (index < json.Length && (json[index] == 'e' || json[index] == 'E'))
            {
                isDouble = true;
                index++;
                if (index < json.Length && (json[index] == '+' || json[index] == '-'))
                    index++;
                while (index < json.Length && char.IsDigit(json[index]))
                    index++;
            }

            string numStr = json.Substring(start, index - start);
            if (isDouble)
            {
                double d;
                return double.TryParse(numStr, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0d;
            }

            long l;
            if (!long.TryParse(numStr, out l))
                return 0;
            // Values that fit in an int are boxed as int, so callers see int for small numbers and
            // long only beyond the int range.
            if (l >= int.MinValue && l <= int.MaxValue)
                return (int)l;
            return l;
        }

        /// <summary>
        /// Text that is neither "true" nor "false" gives null without moving the index. ParseArray
        /// then stops on its no-progress check, and ParseObject ends at its next key.
        /// </summary>
        private static object ParseBool(string json, ref int index)
        {
            string rest = json.Substring(index);
            if (rest.StartsWith("true"))
            {
                index += 4;
                return true;
            }
            if (rest.StartsWith("false"))
            {
                index += 5;
                return false;
            }
            return null;
        }

        /// <summary>
        /// Uses char.IsWhiteSpace, which accepts more characters than the JSON space, tab, CR and
        /// LF.
        /// </summary>
        private static void SkipWhitespace(string json, ref int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
                index++;
        }
    }
}
