/*
 * A reusable WPF message window whose title, button labels, icon and text layout depend on a type
 * string: "buy", "Choice", "QQ", "info", or a progress mode. The basic constructor fills the
 * controls, and the click handlers later read the title text back to decide what a button does.
 * The three-argument constructor turns the window into a cancellable progress dialog. In that mode
 * a worker calls SetMax and Report, listens on Token, and calls Finish to close it.
 * InfoMsnWithCopy shows an info dialog whose copy button first copies text to the clipboard and,
 * on a second click, closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;

namespace OcrCardAll.User
{
    /// <summary>
    /// Msn.xaml 的交互逻辑
    /// </summary>
    public partial class Msn : Window
    {
        /// <summary>
        /// Folder prefix for the icons; the constructor appends bare file names such as "rmb.png"
        /// to it.
        /// </summary>
        public static string imgPath = Data.ExePath;
        /// <summary>
        /// The QQ and Choice titles are set in the constructor and compared again in Ok_Click, so
        /// the same strings both label the window and select its behaviour.
        /// </summary>
        public static string qqMsntitle = "是否反馈异常";
        public static string chiceMsntitle = "请选择执行";
        /// <summary>
        /// Length threshold for the text layout: text longer than 23 characters uses the first
        /// alternative layout, and text longer than 46 uses the second.
        /// </summary>
        private int maxtxt = 23;
        private string _copyText = "";
        private bool _hasCopied = false;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Volatile because Report reads it from the calling worker thread, while Finish and
        /// OnClosed set it.
        /// </summary>
        private volatile bool _closed;

        public Msn(string typle, string msntextstr)
        {
            InitializeComponent();
            // The "don't show again" checkbox is hidden by default and shown only for the "info"
            // type.
            notmsn.Visibility = Visibility.Hidden;
            string str = Cache.GetCache("notmsn");
            try
            {
                Application.Current.Dispatcher.Invoke(delegate
                {
                    string empty = "";
                    string empty2 = "";
                    string arg = "";
                    arg = imgPath + "fce.png";
                    // Each type check sets the title, the left button label and the icon; an
                    // unknown type keeps the empty labels and the "fce.png" icon.
                    if (typle == "buy")
                    {
                        empty = "请充值";
                        empty2 = "点击充值";
                        arg = imgPath + "rmb.png";
                    }
                    if (typle == "Choice")
                    {
                        empty = chiceMsntitle;
                        empty2 = "确定执行";
                        arg = imgPath + "confirm.png";
                    }
                    if (typle == "QQ")
                    {
                        empty = qqMsntitle;
                        empty2 = "反馈异常";
                        arg = imgPath + "confirm.png";
                    }
                    if (typle == "info")
                    {
                        notmsn.Visibility = Visibility.Visible;
                        msnl.Visibility = Visibility.Hidden;
                        msnr.Margin = new Thickness(260.0, 170.0, 0.0, 188.0);
                        msnimg.Margin = new Thickness(119.0, 106.0, 398.0, 235.0);
                        msntxt.Margin = new Thickness(173.0, 120.0, 0.0, 247.0);
                        arg = imgPath + "fce.png";
                        empty = "温馨提示";
                    }
                    // Both length checks can match. A 30-character text takes only this block, but
                    // a 50-character text also runs the next block, whose margins then override
                    // these.
                    if (msntextstr.Length > maxtxt)
                    {
                        if ((typle == "buy" || typle == "Choice") || typle == "QQ")
                        {
                            msnimg.Margin = new Thickness(68.0, 86.0, 403.0, 255.0);
                            msntxt.Margin = new Thickness(146.0, 93.0, 0.0, 235.0);
                        }
                        if (typle == "info")
                        {
                            notmsn.Visibility = Visibility.Visible;
                            msntxt.Margin = new Thickness(173.0, 111.0, 0.0, 235.0);
                        }
                    }
                    if (msntextstr.Length > (maxtxt * 2))
                    {
                        if ((typle == "buy" || typle == "Choice") || typle == "QQ")
                        {
                            msnimg.Margin = new Thickness(68.0, 86.0, 403.0, 255.0);
                            msntxt.Margin = new Thickness(146.0, 83.0, 0.0, 235.0);
                        }
                        if (typle == "info")
                        {
                            notmsn.Visibility = Visibility.Visible;
                            msntxt.Margin = new Thickness(173.0, 106.0, 0.0, 235.0);
                        }
                    }
                    msntitle.Content = empty;
                    msntxt.Text = msntextstr;
                    msnl.Content = empty2;
                    msnr.Content = "点击取消";
                    msnimg.Source = Pic.GetImage(arg);
                    GC.SuppressFinalize(msnimg.Source);
                });
                GC.Collect();
            }
            catch (Exception exception)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", exception));
            }
        }

        /// <summary>
        /// Only writes "true" to the cache when the box is checked; unchecking it later does not
        /// remove the entry.
        /// </summary>
        private void Notmsn_Click(object sender, EventArgs e)
        {
            if (notmsn.IsChecked.GetValueOrDefault())
            {
                Cache.AddCache("notmsn", "true");
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer down, so the exception is swallowed.
            Application.Current.Dispatcher.Invoke(delegate
            {
                try
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        base.DragMove();
                    }
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// In progress mode the button only cancels the token and leaves the window open; Finish is
        /// what closes it.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isProgressMode)
                {
                    _cts.Cancel();
                    return;
                }

                // The mode is recognised by the title text written in the constructor. "Buy" opens
                // the purchase window, and Choice or QQ set DialogResult to true, which closes a
                // window shown with ShowDialog.
                if (msntitle.Content.ToString() == "请充值")
                {
                    MainClass.BuyWin(base.DialogResult);
                    return;
                }
                if (msntitle.Content.ToString() == chiceMsntitle || msntitle.Content.ToString() == qqMsntitle)
                {
                    base.DialogResult = true;
                }
                else
                {
                    base.Close();
                    base.DialogResult = false;
                }
            }
            catch (Exception exception)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", exception));
            }
        }

        /// <summary>
        /// Same progress-mode cancel as Ok_Click, but it also replaces the text so the user sees
        /// that cancelling has started.
        /// </summary>
        private void Not_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isProgressMode)
                {
                    _cts.Cancel();
                    msntxt.Text = "正在取消...";
                    return;
                }
                // For a Choice prompt whose text names a .dll, the window refuses to close and
                // explains that the component is required.
                if ((msntitle.Content.ToString() == "请选择执行") && msntxt.Text.ToString().Contains(".dll"))
                {
                    MessageBox.Show("此DLL为程序依赖组件，缺少将不能正常运行，请点击确定执行，谢谢！", "错误警告");
                }
                else
                {
                    base.Close();
                }
            }
            catch (Exception exception)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", exception));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Swaps the close or minimize icon for its hover image, chosen by the image's Tag. A
        /// sender that is not an Image throws, and the exception is swallowed.
        /// </summary>
        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Image image = sender as Image;
                    if (image.Tag.ToString() == "close")
                    {
                        Uri uriSource = new Uri("../Images/close1.png", UriKind.Relative);
                        BitmapImage image3 = new BitmapImage(uriSource);
                        image.Source = image3;
                    }
                    else
                    {
                        Uri uri2 = new Uri("../Images/mini1.png", UriKind.Relative);
                        BitmapImage image4 = new BitmapImage(uri2);
                        image.Source = image4;
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restores the normal close or minimize icon; this mirrors Image_MouseEnter.
        /// </summary>
        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Image image = sender as Image;
                    if (image.Tag.ToString() == "close")
                    {
                        Uri uriSource = new Uri("../Images/close0.png", UriKind.Relative);
                        BitmapImage image3 = new BitmapImage(uriSource);
                        image.Source = image3;
                    }
                    else
                    {
                        Uri uri2 = new Uri("../Images/mini0.png", UriKind.Relative);
                        BitmapImage image4 = new BitmapImage(uri2);
                        image.Source = image4;
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The "close" image repeats the Not_Click rules (cancel in progress mode, block dll
        /// prompts, otherwise close); any other Tag minimizes the window.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image image = sender as Image;
                if (image.Tag.ToString() == "close")
                {
                    if (_isProgressMode)
                    {
                        _cts.Cancel();
                        msntxt.Text = "正在取消...";
                        return;
                    }
                    if ((msntitle.Content.ToString() == "请选择执行") && msntxt.Text.ToString().Contains(".dll"))
                    {
                        MessageBox.Show("此DLL为程序依赖组件，缺少将不能正常运行，请点击确定下载，谢谢！", "错误警告");
                    }
                    else
                    {
                        base.Close();
                    }
                }
                else
                {
                    base.WindowState = WindowState.Minimized;
                }
            }
            catch (Exception exception)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", exception));
            }
        }

        /// <summary>
        /// Token that the three cancel paths signal; a background worker passes it along or polls
        /// it.
        /// </summary>
        public CancellationToken Token => _cts.Token;

        private bool _isProgressMode = false;

        /// <summary>
        /// Chains to the basic constructor, so the type-based layout is applied first and then
        /// overwritten here. With isProgress false the window is identical to the two-argument
        /// form.
        /// </summary>
        public Msn(string typle, string msntextstr, bool isProgress) : this(typle, msntextstr)
        {
            if (!isProgress) return;

            _isProgressMode = true;

            Application.Current.Dispatcher.Invoke(delegate
            {
                msntitle.Content = "导出进度";
                // An empty or null message falls back to a default export text.
                msntxt.Text = string.IsNullOrEmpty(msntextstr) ? "正在导出 Excel..." : msntextstr;
                // Only the right button stays visible, relabelled as cancel, and the progress bar
                // starts at 0.
                msnl.Visibility = Visibility.Hidden;
                msnr.Content = "取消导出";
                msnr.Margin = new Thickness(240.0, 200.0, 0.0, 150.0);

                msnPb.Visibility = Visibility.Visible;
                msnPb.Value = 0;

                msnimg.Margin = new Thickness(68.0, 86.0, 403.0, 255.0);
                msntxt.Margin = new Thickness(146.0, 93.0, 0.0, 235.0);
            });
        }

        /// <summary>
        /// Safe to call from a worker thread because it marshals onto the window's dispatcher.
        /// _closed is checked again inside the delegate because the window may close between the
        /// first check and the delegate running.
        /// </summary>
        public void Report(int percent, string text)
        {
            if (_closed) return;
            try
            {
                Dispatcher.Invoke(delegate
                {
                    if (_closed) return;
                    msnPb.Value = percent;
                    msntxt.Text = text;
                });
            }
            catch (ObjectDisposedException) { }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Sets _closed before closing so that Report calls racing with the close become no-ops.
        /// </summary>
        public void Finish()
        {
            _closed = true;
            try
            {
                Dispatcher.Invoke(delegate { Close(); });
            }
            catch { }
        }

        /// <summary>
        /// Ignored outside progress mode. The maximum is clamped to at least 1, so SetMax(0) sets
        /// Maximum to 1.
        /// </summary>
        public void SetMax(int max)
        {
            if (!_isProgressMode) return;
            Dispatcher.Invoke(delegate { msnPb.Maximum = Math.Max(1, max); });
        }

        /// <summary>
        /// Runs on every close path (buttons, Finish, dialog result), marking the window closed for
        /// Report before disposing the token source.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
            try { _cts?.Dispose(); } catch { }
        }

        /// <summary>
        /// The copy text is stored and the button shown before ShowDialog, which blocks until the
        /// window closes. A null copy text becomes empty, and then the copy button does nothing.
        /// </summary>
        public static void InfoMsnWithCopy(string msntextstr, string copyText)
        {
            Msn msn = new Msn("info", msntextstr);
            msn._copyText = copyText ?? "";
            msn.ShowCopyButton();
            msn.ShowDialog();
        }

        /// <summary>
        /// Replaces the cancel button with the copy button in the same bottom slot.
        /// </summary>
        private void ShowCopyButton()
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                msnCopy.Visibility = Visibility.Visible;
                msnCopy.Content = "点击复制";
                // Move copy button to bottom center, hide 点击取消
                msnr.Visibility = Visibility.Hidden;
                msnCopy.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                msnCopy.Margin = new Thickness(0.0, 170.0, 0.0, 188.0);
            });
        }

        /// <summary>
        /// Two-step button: the first click with non-empty text copies it, rewrites the message and
        /// relabels the button; any later click closes the window.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_hasCopied)
                {
                    Close();
                    return;
                }
                if (!string.IsNullOrEmpty(_copyText))
                {
                    System.Windows.Clipboard.SetText(_copyText);
                    _hasCopied = true;
                    msntxt.Text = "微信号已复制：" + _copyText + " ,请打开微信粘贴并加为好友。";
                    msnCopy.Content = "点击关闭";
                }
            }
            catch (Exception exception)
            {
                MainClass.WriteLog(MainClass.GetErrLog("Msn.Copy_Click", exception));
            }
        }
    }
}
