using Gecko;
using System;
using System.Windows;
using System.Windows.Forms;

namespace GeckoFX
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private GeckoWebBrowser geckoWebBrowser;
        public MainWindow(string url, string exename)
        {
            InitializeComponent();
            string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string xulPath = System.IO.Path.Combine(currentDirectory, "Firefox");

            try
            {
                // Must run before any preference is set or the browser control is created, using
                // the Firefox folder beside the executable.
                Xpcom.Initialize(xulPath);
                // The string ends with exename plus ".exe" and has no closing parenthesis; a null
                // exename yields just ".exe".
                string userAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64; CSPC;" + exename + ".exe";

                GeckoPreferences.User["general.useragent.override"] = userAgent;

                geckoWebBrowser = new GeckoWebBrowser
                {
                    Dock = DockStyle.Fill,
                };

                geckoWebBrowser.DocumentCompleted += (sender, e) =>
                {
                    // Fires for every completed document, so only the page whose address contains
                    // "index_do.php" is reported, once, before exit code 0.
                    var u = geckoWebBrowser.Url.ToString();
                    if (u.Contains("index_do.php"))
                    {
                        App.SetPipes(u);
                        Environment.Exit(0);
                    }
                };

                windowsFormsHost.Child = geckoWebBrowser;

                geckoWebBrowser.Navigate(url);
                this.Closing += MainWindow_Closing;
            }
            catch (Exception ex)
            {
                App.HandleStartupException(ex, "maiwin.log", xulPath);
            }

        }
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (geckoWebBrowser != null)
                {
                    geckoWebBrowser.Dispose();
                    geckoWebBrowser = null;
                }
                App.HandleStartupException(null, "info.log", "登录窗口正常关闭");
            }
            catch (Exception ex)
            {
                App.HandleStartupException(ex, "maiwin.log", "窗口关闭异常");
                // Cancelling the close is moot, because the handler above has already exited the
                // process.
                e.Cancel = true;
            }
        }
    }
}
