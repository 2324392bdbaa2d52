/*
 * Runs a login page in an embedded browser window and watches each navigation. The starting URL is
 * sent with a custom User-Agent header and cached under a key that the error log reads back. When
 * the browser reaches an index_do.php address, that URL goes to Http2Web.GetHttplogin, and a
 * non-empty answer sets Result before the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OcrCardAll.User
{
    /// <summary>
    /// Loginweb.xaml 的交互逻辑
    /// </summary>
    public partial class Loginweb : Window
    {
        public static int _count = 0;
        /// <summary>
        /// Stays false unless the login call returns a non-empty string, so callers read it once
        /// the window has closed.
        /// </summary>
        public bool Result = false;
        public Loginweb(string url)
        {
            InitializeComponent();
            LoginWebBrowser.Navigate(url, null, null, "User-Agent: " + Data.userAgent);
            Cache.UpdateContent("loninurl", url);
        }

        private void LoginWebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            if (e == null || e.Uri == null)
            {
                return;
            }
            string haserr = e.Uri.ToString();
            if (haserr.Contains("/a/ocr/") || haserr.Contains("/user/index.php"))
            {
                // Only swaps the displayed page; the index_do.php check below still runs for the
                // same URL.
                LoginWebBrowser.NavigateToString("<html><body><h1>Navigation cancelled.</h1></body></html>");
            }
            if (haserr.Contains("index_do.php"))
            {
                LoginWebBrowser.Visibility = System.Windows.Visibility.Hidden;
                var l = Http2Web.GetHttplogin(haserr);
                if (l != null && l != "")
                {
                    Result = true;
                    Close();
                }
                else
                {
                    MainClass.WriteLog("登录出错，cookie为空," + Cache.GetCache("loninurl"));
                    // The window closes before the message is shown, so the notice appears without
                    // the login page behind it.
                    Close();
                    MainClass.InfoMsn("登录出错，请更换登录类型！");
                }
            }
        }
    }
}
