/*
 * Drives the program's main window for batch OCR of card and bill images: it builds the image
 * list, uploads each image, submits the batch for recognition and shows the results in a paged
 * card table. Startup prepares the database tables, folders and login state, and the Loaded
 * handler then restores the saved format, radio button and checkbox settings. One OCR run at a
 * time executes on a static STA thread, mainThread. While it is alive, IsStopOcr blocks most
 * buttons, and SetIsEnabled locks and unlocks the controls around each long operation. Page state
 * (_pageIndex, _pageSize, _totalCount) is shared by RefreshCardPage, the pager buttons and the
 * static RefreshMainCardPage, and every change ends in RefreshCardPage. Login checks go through
 * IfLogin, which opens a modal login dialog and reports success back through Frm_ChangeTextEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OcrCardAll.User;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace OcrCardAll
{
    public partial class MainWindow : Window
    {
        #region ===== 常量 / 字段 =====
        /// <summary>
        /// Dependency property holding the same "controls enabled" flag that SetIsEnabled writes.
        /// Its default metadata value is true, so the window starts unlocked. As a dependency
        /// property it can be observed by WPF bindings and triggers, unlike a plain field.
        /// </summary>
        public static readonly DependencyProperty ItemsEnabledProperty =
            DependencyProperty.Register(
                "ItemsEnabled",
                typeof(bool),
                typeof(MainWindow),
                new PropertyMetadata(true));

        /// <summary>
        /// CLR wrapper over ItemsEnabledProperty. It only gets and sets the dependency value, so
        /// any logic must live in SetIsEnabled and not here.
        /// </summary>
        public bool ItemsEnabled
        {
            get { return (bool)GetValue(ItemsEnabledProperty); }
            set { SetValue(ItemsEnabledProperty, value); }
        }

        /// <summary>分页：当前页、每页条数、总条数</summary>
        private int _pageIndex = 1;
        /// <summary>
        /// The page size is read once from Data.pageSize when the window is constructed. Later
        /// changes to Data.pageSize do not affect an open window.
        /// </summary>
        private int _pageSize = OcrCardAll.User.Data.pageSize;
        private int _totalCount = 0;
        /// <summary>
        /// Ceiling division over the total row count, with a floor of one page. For example, 45
        /// rows at a page size of 20 give (45 + 19) / 20 = 64 / 20 = 3 pages, and 0 rows give 1, so
        /// the "page x/y" label never shows 0 pages.
        /// </summary>
        private int TotalPages => _totalCount <= 0 ? 1 : (_totalCount + _pageSize - 1) / _pageSize;

        /// <summary>
        /// StartPopCloseTimer replaces this timer on each call after stopping the old one.
        /// Pop1_MouseEnter and Login_aniu stop it so that a pending tick cannot close the popup the
        /// user has just reached.
        /// </summary>
        private DispatcherTimer _popCloseTimer;  // 定时关闭 pop1
        private bool _isOverPop1 = false;// 鼠标是否停留在 pop1 上

        /// <summary>
        /// Holds the most recent login dialog created by IfLogin. Frm_ChangeTextEvent uses it to
        /// close the dialog once the login succeeds.
        /// </summary>
        private QQIdea isw;
        /// <summary>
        /// Both of these are reloaded from the saved settings at the start of
        /// SetComboBoxIndexAndExportData. They hold the last confirmed combo index and radio index,
        /// and the code rolls back to them when the user cancels a format switch or the export
        /// fails.
        /// </summary>
        private int _previousValue;
        private int _radioindex;
        /// <summary>
        /// Created lazily by UpdateUIBasedOnSelection the first time an AI/structured format is
        /// chosen. It stays null until then, which is why SetIsEnabled checks it for null.
        /// </summary>
        private Button injiegou_but;
        #endregion

        /// <summary>
        /// Runs the startup sequence inside a single try block. It shows the splash screen and
        /// builds the XAML tree, then prepares the database and folders, checks for updates, sets
        /// up the login UI and starts the WebSocket manager. Any exception in this sequence ends
        /// the process after logging and showing a message.
        /// </summary>
        public MainWindow()
        {
            try
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // With autoClose set to true, the WPF splash image closes itself once the
                // application has finished loading, so no explicit Close call is needed.
                SplashScreen splash = new SplashScreen("Images/loading.png");
                splash.Show(true);
                InitializeComponent();
                // ConvertPic_Click takes countTxt as a third parameter, so XAML cannot wire it
                convertPic.Click += (s, e) => ConvertPic_Click(s, null, countTxt);
                // The data file name must be set before any table is created. The built-in
                // templates are inserted only after their tables exist.
                SQLiteCalss.SetDataFileName();
                SQLiteCalss.CreateImageInfoTable();            // 建表
                SQLiteCalss.CreateImageInfoBackupTable();      // 建备份表（若不存在）
                SQLiteCalss.CreateLocalOcrIndexTable();        // 本地 OCR 记录索引表
                SQLiteCalss.InitBuiltInTemplates();// 内置模板库（code 模板入库）
                // Expired upload records are purged on the thread pool with the argument 10, so
                // startup does not wait for it. A failure there is only logged and never reaches
                // the outer catch.
                Task.Run(() =>
                {
                    try { SQLiteCalss.DeleteExpiredOssRecords(10); }
                    catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("启动清理失败", ex)); }
                });
                Http2Web.GetStatusCodeAsync( Data.ossurl);
                MainClass.UpdateDll();                
                // Loads the saved card results into the card list and its detail panels before the
                // login UI is evaluated.
                MainClass.OLCardData(ocrCardlistView, cardinfo, GridCardinfo, ocrCardinfo, faceCard, ToggleBtn, datatj);
                // IsNotData creates the working folders and the JSON config only when
                // jmconfig.data does not exist yet. Its result is ignored here.
                IsNotData();
                MainClass.UpdateSoft();
                MainClass.OnStartup();
                // IsLoginUpUi decides whether the header shows the login link or the avatar and
                // buy buttons, based on the rank and cookie read at startup.
                IsLoginUpUi();
                maintitle.Text = "眼精星票证识别系统" + Data.Value;
                wintitle.Title = maintitle.Text;
                MainClass.IsDetect_photo(detect_photo);
                OcrStatusManager.DeleteFileIfOlderThan48Hours();
                // The WebSocket endpoint is formed by appending ":8282" to Data.webSocke. X_Click
                // calls Stop on the same singleton before exiting.
                OcrWebSocketManager.Instance.Start(Data.webSocke + ":8282");
                // The combo boxes and radio buttons are restored in MainWindow_Loaded rather than
                // here, after the window has finished loading.
                this.Loaded += MainWindow_Loaded;
            }
            catch (Exception ex)
            {
                // Startup failures write the full exception to the console, show a contact
                // message, open the download page, post the error text to the server and exit with
                // code 0.
                Console.WriteLine("程序启动时发生了异常：" + ex.ToString());
                System.Windows.Forms.MessageBox.Show("程序启动异常，请联系jm189.example解决！");
                MainClass.OpenUrl(Data.dowmcounturl);
                Http2Web.ErrLogPost("8899", ex.ToString());
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Delegates to TEST.TestThread. ConvertPic_Click and AddFolder_Click call it first, before
        /// any of their own work.
        /// </summary>
        private void Test()
        {
            TEST.TestThread();
        }

        #region pdf doc 组合图片
        /// <summary>
        /// Converts user-selected PDF and Word files to images in the Data.Pdf2FlilePath folder,
        /// then opens that folder. The countTxt parameter comes from the constructor's lambda
        /// wiring. The e argument is always null because of that wiring, so this method must not
        /// read it.
        /// </summary>
        private void ConvertPic_Click(object sender, MouseButtonEventArgs e, TextBlock countTxt)
        {
            Test();
            string result = "not";
            Microsoft.Win32.OpenFileDialog dlg = null;
            // The output folder is resolved once, before the dialog opens. All files selected in
            // this run are written under it.
            string ptoc = Data.Pdf2FlilePath();

            try
            {
                dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Multiselect = true,
                    Filter = "PDF/word|*.pdf; *.doc; *.docx;"
                };

                // ShowDialog returns true only when the user confirms. Cancel or closing the
                // dialog goes to the else branch, which hides the progress bar.
                if (dlg.ShowDialog() == true)
                {
                    // 遍历用户选择的文件
                    foreach (string filename in dlg.FileNames)
                    {
                        string jpgName = System.IO.Path.GetFileName(filename);
                        // The extension is lowercased so that "A.PDF" and "b.Docx" still match.
                        // Any other extension is silently skipped, although the dialog filter
                        // already restricts the choice.
                        string extension = System.IO.Path.GetExtension(filename).ToLower();

                        if (extension == ".pdf")
                        {
                            // The target passed to the converter is the output folder plus the
                            // source file's full name, extension included. For example,
                            // C:\in\a.pdf becomes <ptoc>\a.pdf, and Pic.PdfToImg decides how the
                            // page images are named from it.
                            Pic.PdfToImg(filename, ptoc + "\\" + jpgName, pb, countTxt, result);
                        }
                        else
                        {
                            if (extension == ".doc" || extension == ".docx")
                            {
                                Pic.DocToImg(filename, ptoc + "\\" + jpgName,pb, countTxt, result);
                            }
                        }
                    }
                    // Opens the output folder once, after the whole selection has been handed to
                    // the converters, and not once per file.
                    MainClass.ProcessStart(ptoc);
                    dlg = null;
                    GC.Collect();

                    // 在完成所有操作后更新 countTxt
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {

                        // This handler already runs on the UI thread, so the Invoke executes
                        // synchronously. The text is shown after the conversions have been
                        // started.
                        countTxt.Visibility = Visibility.Visible;
                        countTxt.Text = "正在处理，请稍候...";
                    }));
                }
                else
                {
                    // 用户取消了操作
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // Cancel hides the progress bar that may have been made visible by earlier
                        // work.
                        pb.Visibility = Visibility.Hidden;
                    }));
                }
            }
            catch (Exception ex)
            {
                // Any exception hides the progress bar, then shows and logs the full exception
                // text. Files converted before the failure stay in the output folder.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    pb.Visibility = Visibility.Hidden;
                }));
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        #endregion

        #region 更新
        /// <summary>
        /// Manual update check. It is refused while an OCR thread is alive, because an update could
        /// interrupt the running batch.
        /// </summary>
        private void Upsoft_Click(object sender, EventArgs e)
        {
            if (IsStopOcr())
            {
                return;
            }
            // UpdateSoft returning false is taken to mean that no newer version exists, so the
            // user is told the version is current. The startup constructor calls the same method
            // and ignores its result.
            if (!MainClass.UpdateSoft())
            {
                MainClass.InfoMsn("已是最新版本，无需升级！");
            };
        }
        #endregion

        #region 会员绑定、头像
        /// <summary>
        /// Opens the account-binding web page for a logged-in user, unless the cache already marks
        /// the account as bound.
        /// </summary>
        private void BindingUser_Click(object sender, EventArgs e)
        {
            if (!IfLogin())
            {
                return;
            }

            string isregUser = Cache.GetCache("reg_user");
            // Only the exact string "1" in the "reg_user" cache entry counts as already bound. A
            // null or any other value opens the binding page.
            if (isregUser == "1")
            {
                MainClass.NotVipMsn(pb, "您已绑定用户名，无需重复绑定！");
            }
            else
            {
                // The page URL carries the machine key and server name as query parameters. The
                // page opens in a 600×680 browser window.
                string posturl = Data.siteurl + "user/reg.addu.pc.php?mkey=" + Data.Mkey() + "&servername=" + Data.servername;

                string title = "绑定用户名";
                MainClass.OpnWebBrowser(posturl, title, 600, 680);

            }
            return;

        }
        public void ResetUser_Click(object sender, EventArgs e)
        {
            // The recovery URL combines the server name, the registration number, a timestamp and
            // pc=1, and opens in a 600×600 window. No login check is done here, because it serves
            // users who cannot log in.
            string posturl = Data.siteurl + "user/resetUser.php?servername=" + Data.servername + "&pcRegNum=" + Http2Web.GetRegNumStr() + "&time=" + MainClass.GetTimeStamp() + "&pc=1";
            MainClass.OpnWebBrowser(posturl, "找回用户名", 600, 600);
        }

        /// <summary>
        /// First-run setup: when jmconfig.data is missing, it creates the working folders and
        /// writes the default JSON config. It returns false only if a required folder cannot be
        /// created. Any exception is logged, shown and ends the program.
        /// </summary>
        private bool IsNotData()
        {
            try
            {
                if (File.Exists(Data.SetJmconfigFileName("jmconfig.data")) == false)
                {
                    // The OCR folder, the OCR temp folder and the Jm189cn folder are required.
                    // Because && short-circuits, the temp folder is not attempted when the OCR
                    // folder fails, and either failure aborts the setup before any config is
                    // written.
                    if (!(Pic.CreateFolder(Data.JmOcrFile()) && Pic.CreateFolder(Data.JmOcrFileLs())) || !Pic.CreateFolder(Data.Jm189cnFile()))
                    {
                        MainClass.InfoMsn("创建配置文件夹失败，请确保该磁盘有写权限！");
                        return false;
                    }
                    // These two folders are created without checking the result, so a failure here
                    // does not stop first-run setup.
                    Pic.CreateFolder(Data.HbFile());
                    Pic.CreateFolder(Data.HbFileLShi());
                    Data.SetJsonFile();
                    return true;
                }
            }
            catch (Exception excepz)
            {
                // A setup exception is treated as fatal: it is logged and shown, ExitExe is
                // called, and false is returned only if ExitExe lets execution continue.
                MainClass.WriteLog(MainClass.GetErrLog("", excepz));
                MainClass.ExMsnStr(excepz.ToString());
                MainClass.ExitExe();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 根据登录状态和 rank（会员等级）刷新界面。
        /// </summary>
        private void IsLoginUpUi()
        {
            // Rebuilds the header from the rank and cookie. A rank below 8 or an invalid cookie
            // means logged out. A short machine key (under 10 characters) forces a second rank
            // check taken from the cookie itself.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // This is the same logged-out test that IfLogin uses. When it is true, the
                    // avatar and buy buttons are hidden and the login/register link is shown.
                    if (Data.Rank() < 8 || GetCookie.IsCookie(Data.Cookie()) == false)
                    {
                        LogReg.Text = "登录/注册";
                        face.Visibility = Visibility.Hidden;
                        LogReg.Visibility = Visibility.Visible;
                        buyclick.Visibility = Visibility.Hidden;
                        rmbpng.Visibility = Visibility.Hidden;
                    }
                    else if (GetCookie.IsCookie(Data.Cookie()) == true)
                    {
                        // With a machine key shorter than 10 characters, the rank is re-read from
                        // element 3 of the cookie's user array instead of trusting Data.Rank().
                        // For example, a cookie rank of "5" is below 8 and logs the user out.
                        if (Data.Mkey().Length < 10)
                        {
                            string rank = GetCookie.UserIfoArray(Data.Cookie())[3];
                            if (Data.DataStingToint(rank) < 8)//判断是否免费用户，
                            {
                                // The cookie and rank are cleared in both the persistent jmconfig
                                // and the in-memory cache. If only one were cleared, the next
                                // Data.Rank()/Cookie() read could restore the stale login.
                                Data.UpJmconfig("cookie", "");
                                Data.UpJmconfig("rank", "");
                                Cache.UpdateContent("cookie", "");
                                Cache.UpdateContent("rank", "");
                                LogReg.Text = "登录/注册";
                                face.Visibility = Visibility.Hidden;
                                LogReg.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                //获取头像并设置
                                FaceSource();
                                face.Visibility = Visibility.Visible;
                                LogReg.Text = "";
                                LogReg.Visibility = Visibility.Hidden;
                                buyclick.Visibility = Visibility.Visible;
                                rmbpng.Visibility = Visibility.Visible;
                            }
                        }
                        else
                        {
                            //获取头像并设置
                            FaceSource();
                            // With a long machine key the avatar is shown without touching the buy
                            // buttons. They keep whatever visibility they already had.
                            face.Visibility = Visibility.Visible;
                            LogReg.Text = "";
                            LogReg.Visibility = Visibility.Hidden;
                        }
                    }
                }
                catch (Exception excepz)
                {
                    // Header refresh errors are only logged. The window stays in whatever state it
                    // reached before the exception.
                    MainClass.WriteLog(MainClass.GetErrLog("", excepz));
                }
            }));
        }

        #endregion

        // 登录和注册层推出登录
        #region 注销 登录  以及 登录qq框 Visibility
        private void Signout_Click(object sender, RoutedEventArgs e)
        {
            // Logs out by clearing the cookie and rank from the config and the cache, and the
            // machine key from the cache only. It then resets the header and closes the user
            // popup. It is refused while OCR is running.
            try
            {
                if (IsStopOcr())
                {
                    return;
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Data.UpJmconfig("cookie", "");
                    Data.UpJmconfig("rank", "");
                    Cache.UpdateContent("cookie", "");
                    Cache.UpdateContent("rank", "");
                    Cache.UpdateContent("mkey", "");
                    // The popup is both hidden and closed. Setting IsOpen to false is what
                    // actually dismisses a Popup, while Visibility affects its content.
                    pop1.Visibility = Visibility.Hidden;
                    LogReg.Text = "登录/注册";
                    face.Visibility = Visibility.Hidden;
                    LogReg.Visibility = Visibility.Visible;
                    pop1.IsOpen = false;
                }));
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Hover handler for the user area. For a logged-in user it fills the popup with nickname,
        /// rank, remaining days and coins, then opens it. For a logged-out user, IfLogin shows the
        /// login dialog instead.
        /// </summary>
        public void Login_aniu(object sender, MouseEventArgs e)
        {
            if (IfLogin())
            {
                LogReg.Visibility = Visibility.Hidden;
                try
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        FaceSource();
                        LogReg.Text = Data.Uname();
                        rank.Text = "您是:" + Data.Rankinfo() + " 余:" + Cache.GetCache("remainDays")+"天";
                        username.Text = "昵称:" + Data.Uname();
                        // Only ranks above 18 show the coin balance. Lower ranks see the slogan
                        // line.
                        if (Data.Rank() > 18)
                        {
                            money.Text = "剩:" + Data.Money().ToString() + "个金币";
                        }
                        else
                        {
                            money.Text = Data.jianch + ",专注精准识别！";
                        }
                        signout.Text = "退出";
                        // The close timer is stopped before opening, so a tick left over from an
                        // earlier mouse-leave cannot close the popup the moment it appears.
                        _popCloseTimer?.Stop();
                        pop1.IsOpen = true;
                    }));
                }
                catch (Exception ex)
                {
                    MainClass.ExMsnStr(ex.ToString());
                    MainClass.WriteLog(MainClass.GetErrLog("", ex));
                }
            }
        }


        //登录QQ窗口
        public bool IfLogin()
        {

            // Returns true when the user counts as logged in: rank 8 or higher and a valid cookie.
            // Otherwise it resets the avatar, shows a modal login dialog and returns false.
            // Callers simply abort on false, and a later successful login is delivered through
            // ChangeTextEvent.
            try
            {
                if (Data.Rank() < 8 || GetCookie.IsCookie(Data.Cookie()) == false)
                {
                    pb.Visibility = Visibility.Hidden;
                    LogReg.Text = "登录/注册";
                    // The avatar falls back to face.png next to the executable when that file
                    // exists. Otherwise the previous image stays.
                    if(File.Exists(Data.ExePath+"face.png"))
                    {
                        face.Source = Pic.GetImage(Data.ExePath + "face.png");
                        GC.SuppressFinalize(face.Source);
                        GC.Collect();

                    }
             
                    // A new dialog is created on every call and stored in isw, replacing the
                    // reference to any earlier one.
                    isw = new QQIdea
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };

                    isw.ChangeTextEvent += Frm_ChangeTextEvent;
                    isw.Title = Data.jianch+"识别会员登录";
                    // ShowDialog blocks until the dialog closes. The method returns false
                    // regardless of what happened inside it, so the user must repeat the action
                    // after logging in.
                    isw.ShowDialog();
                    return false;
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
                return false;
                
            }
            // Reached only when neither the check nor the dialog path ran, that is, when the user
            // is already logged in.
            return true;

        }

        /// <summary>
        /// Handler for the login dialog's ChangeTextEvent. It re-checks the login and, on success,
        /// shows the avatar and buy buttons and closes the stored dialog. If the check still fails,
        /// IfLogin opens another login dialog.
        /// </summary>
        private void Frm_ChangeTextEvent()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (IfLogin())
                {

                    FaceSource();
                    LogReg.Visibility = Visibility.Hidden;
                    face.Visibility = Visibility.Visible;
                    pop1.IsOpen = false;
                    buyclick.Visibility = Visibility.Visible;
                    rmbpng.Visibility = Visibility.Visible;
                    if(isw !=null)
                    {
                        isw.Close();
                    }
                }
            }));

        }
        /// <summary>
        /// Resolves the avatar file through Data.SetFaceName and Pic.FaceToPng, and shows it only
        /// if the returned path exists. Errors are logged and leave the current avatar unchanged.
        /// </summary>
        private void FaceSource()
        {
            string downowface = "";
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                try
                {
                    string fileuk = Data.SetFaceName("");
                    downowface = Pic.FaceToPng(fileuk);
                    if (File.Exists(downowface))
                    {
                        face.Source = Pic.GetImage(downowface);
                        GC.SuppressFinalize(face.Source);
                        GC.Collect();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("down.ex:" + ex?.ToString());
                    MainClass.WriteLog(MainClass.GetErrLog("", ex));
                    // This return only leaves the lambda passed to Invoke, not FaceSource itself.
                    return;
                }

            }));
        }
        #endregion

        #region  鼠标离开时拉系 pop1窗口
        /// <summary>
        /// popuser失去鼠标关闭pop1定时器
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Popuser_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the user area does not close the popup at once. It arms a 250 ms timer, so
            // the pointer can travel from the user area into the popup.
            StartPopCloseTimer();
        }

        /// <summary>
        /// Restarts the delayed close. The previous timer is stopped and a new one created, so only
        /// the most recent leave event can close the popup.
        /// </summary>
        private void StartPopCloseTimer()
        {
            _popCloseTimer?.Stop();

            _popCloseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };

            // The timer fires once: it stops itself first, then closes the popup only if the
            // pointer is over neither the user area nor the popup.
            _popCloseTimer.Tick += (s, args) =>
            {
                _popCloseTimer.Stop();

                // _isOverPop1 is maintained by the popup's own enter and leave handlers, because
                // IsMouseOver on the owner does not cover the popup's separate window.
                if (!popuser.IsMouseOver && !_isOverPop1)
                {
                    pop1.IsOpen = false;
                }
            };

            _popCloseTimer.Start();
        }

        /// <summary>
        /// pop1 窗口进入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Pop1_MouseEnter(object sender, MouseEventArgs e)
        {
            // Entering the popup marks the pointer as inside and cancels any pending close.
            _isOverPop1 = true;
            _popCloseTimer?.Stop();
        }

        /// <summary>
        /// pop1 窗口离开
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Pop1_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the popup clears the flag and arms the same delayed close used for the user
            // area.
            _isOverPop1 = false;
            StartPopCloseTimer();
        }

        #endregion

        /// <summary>
        /// 设置窗体可以任意拖动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is not pressed at
                // the time of the call. The empty catch discards that case.
                DragMove();
            }
            catch (Exception)
            {

            }
        }

        #region =====【 程序关闭 / 添加文件 / 清空列表 / 移除单行 / 修改字段 】=====

        /// <summary>
        /// 程序关闭按钮
        /// </summary>
        private void X_Click(object sender, RoutedEventArgs e)
        {
            // Close button. If an OCR thread is alive, the user must confirm. It then removes the
            // OCR status file and temp folder, persists the rank and cookie, trims the backups,
            // stops the WebSocket manager and exits the process.
            bool isthread = false;
            if (mainThread != null)
            {
                isthread = mainThread.IsAlive;
            }

            try
            {
                string msnstr = "识别中，重启程序后请点击“识别记录”查看结果，是否现在关闭？";

                // The confirmation appears only while the OCR thread is alive. With no thread, or
                // a finished one, the window closes without asking.
                if (isthread && MainClass.ChoiceMsn(pb, "Choice", msnstr) == false)
                {
                    return;
                }

                OcrStatusManager.DeleteFileOK();
                Pic.DeleteFolder(Data.JmOcrFileLs());
                // The current rank and cookie are written to jmconfig so the next start can
                // restore the login without asking.
                Data.UpJmconfig("rank", Data.Rank().ToString());
                Data.UpJmconfig("cookie", Data.Cookie());
                // 清理旧备份，保留最新 30 个
                SQLiteCalss.CleanOldBackup(30);
                // The WebSocket manager is stopped before Environment.Exit, which ends the process
                // without running further window code.
                OcrWebSocketManager.Instance.Stop();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // The failure path repeats the status-file, temp-folder and login persistence
                // steps but skips the backup trim and WebSocket stop, then exits as well.
                OcrStatusManager.DeleteFileOK();
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(lvMain.ToString(), ex));
                Pic.DeleteFolder(Data.JmOcrFileLs());
                Data.UpJmconfig("rank", Data.Rank().ToString());
                Data.UpJmconfig("cookie", Data.Cookie());
                Environment.Exit(0);
            }
        }

        private void ___Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void WindowMax_Click(object sender, EventArgs e)
        {
            // Toggles between maximized and normal. A minimized window becomes maximized, because
            // only the Maximized state takes the first branch.
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Scanner import. It requires login and rank 18 or higher, and is refused during OCR. The
        /// scan runs on the thread pool and only the OCR button is disabled meanwhile.
        /// </summary>
        public async void AnunWia_Click(object sender, RoutedEventArgs e)
        {
            if (!IfLogin()) return;
            // Ranks below 18 get the free-user message. Rank 18 itself is allowed.
            if (Data.Rank() < 18) { MainClass.NotVipMsn(pb, "免费用户不能使用扫描仪！"); return; }
            if (IsStopOcr()) return;
            Pic.CreateFolder(Data.JmOcrFile());
            pb.Visibility = Visibility.Hidden;
            countTxt.Visibility = Visibility.Visible;
            countTxt.Text = "正在处理，请稍候...";
            ocrdj.IsEnabled = false;

            try
            {
                // The scan runs off the UI thread. After the await, execution resumes on the UI
                // thread, so countTxt can be set directly.
                await Task.Run(() => MainClass.ScanWia(lvMain, pb, countTxt,ocrdj));
                countTxt.Text = "扫描完毕";
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
                pb.Visibility = Visibility.Hidden;
                countTxt.Visibility = Visibility.Hidden;
            }
            finally
            {
                // The OCR button is re-enabled in finally, so a failed scan does not leave it
                // locked.
                ocrdj.IsEnabled = true;
            }
        }

        /// <summary>
        /// 拖拽选择图片文件/文件夹
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Drop_Click(object sender, DragEventArgs e)
        {
            // Handles files and folders dropped onto the window: each dropped path is imported on
            // the thread pool, with controls locked and the loading picture shown. Unlike
            // AddFile_Click, the OCR-running check comes before the login check here.
            if (IsStopOcr()) return;
            if (!IfLogin())
            {
                return;
            }
            // The OCR folder is ensured before the background work starts, because the import
            // helpers write into it.
            Pic.CreateFolder(Data.JmOcrFile());
            string[] paths = null;
            // Drops that carry no file list leave paths null, and the background task reports "no
            // images added" instead of failing.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            countTxt.Visibility = Visibility.Visible;
            countTxt.Text = "正在处理，请稍候...";
            SetIsEnabled(false, true, true);

            try
            {
                // The loop runs on a pool thread. Every UI touch inside it goes through the UI
                // helper, which marshals to the dispatcher.
                await Task.Run(() =>
        {
            if (paths == null || paths.Length < 1)
            {
                UI(() => MainClass.InfoMsn("没有图片被添加"));
                return;
            }

            int pathslength = paths.Length;
            // MsgMaxJpg enforces the per-batch image limit on the number of dropped paths. A
            // folder counts as one path here, whatever it contains.
            if (!MainClass.MsgMaxJpg(pathslength, pb)) return;

            for (int i = 0; i < pathslength; i++)
            {
                // idx is a per-iteration copy, so the queued text update shows the index of this
                // iteration and not the loop variable's later value.
                int idx = i;
                UI(() => countTxt.Text = "正在处理第 " + idx + " 张图片");

                string path = paths[i];
                FileInfo fi = new FileInfo(path);
                // A directory is expanded by MainClass.Folder. A plain file goes to PicHandle
                // together with its position and the total count of dropped paths.
                if ((fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    MainClass.Folder(lvMain, pb, countTxt, path);
                }
                else
                {
                    MainClass.PicHandle(i, lvMain, pb, countTxt, path, pathslength);
                }
            }
            OcrTaskManager.UpdateOcrUi(lvMain, "页数", "一键识别");
        });
                // This line is reached on the UI thread after the await. It resets the button
                // caption only when the import completed without an exception.
                ocrdj.Content = "一键识别";
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
                pb.Visibility = Visibility.Hidden;
                countTxt.Visibility = Visibility.Hidden;
            }
            finally
            {
                // Unlocks the controls and hides the loading picture (isocrall false) whether the
                // import succeeded or failed.
                SetIsEnabled(true,false, true);
                pb.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Imports images chosen in a file dialog. It locks the controls, yields so that the lock
        /// and status text render, then runs the import on the UI thread and flashes the taskbar if
        /// any jpg files are now in the OCR folder.
        /// </summary>
        public async void AddFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (IsStopOcr())
                {
                    return;
                }
                if (!IfLogin())
                {
                    return;
                }

                countTxt.Visibility = Visibility.Visible;
                countTxt.Text = "正在处理，请稍候...";
                SetIsEnabled(false, true, true);

                // Yielding at Background priority lets the dispatcher render the disabled controls
                // and the "processing" text before the synchronous import blocks the UI thread.
                await Dispatcher.Yield(DispatcherPriority.Background);
                Pic.CreateFolder(Data.JmOcrFile());
                MainClass.OpenFile(lvMain, pb, countTxt);
                // 只检查第一层
                string[] jpgcount = Directory.GetFiles(Data.JmOcrFile(), "*.jpg", SearchOption.TopDirectoryOnly);
                // Any jpg in the OCR folder's top level counts, including files imported earlier.
                // The window flashes 5 times at 500 ms intervals.
                if (jpgcount.Length != 0)
                {
                    Twinkle.FlashWindow(this, 5, 500);
                    ocrdj.Content = "一键识别";
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            finally
            {
                SetIsEnabled(true, false, true);
            }
        }
        /// <summary>
        /// Imports a whole folder chosen by the user. It needs login and rank 20 or higher, and
        /// uses the same lock, yield and import pattern as AddFile_Click.
        /// </summary>
        public async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            Test();
            try
            {
                if (IsStopOcr())
                {
                    return;
                }
                if (!IfLogin())
                {
                    return;
                }
                // Unlike the scanner's threshold of 18, folder import needs rank 20. Ranks 18 and
                // 19 get the free-user message here.
                if (Data.Rank() < 20)
                {
                    MainClass.NotVipMsn(pb, "免费用户不能使用此功能！");
                    return;
                }
                Pic.CreateFolder(Data.JmOcrFile());
                countTxt.Visibility = Visibility.Visible;
                countTxt.Text = "正在处理，请稍候...";
                SetIsEnabled(false, true, true);
                await Dispatcher.Yield(DispatcherPriority.Background);
                MainClass.OpenFolder(lvMain, pb, countTxt);
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            finally
            {
                SetIsEnabled(true, false, true);
            }
        }

        /// <summary>
        /// Runs an action on the UI thread. It calls directly when there is no dispatcher or the
        /// caller is already on the UI thread, and otherwise waits on a synchronous Invoke. Calls
        /// from background work therefore block until the UI update is done.
        /// </summary>
        public static void UI(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }

        /// <summary>
        /// 清空列表
        /// </summary>
        private void BtnDelete_qinkong(object sender, RoutedEventArgs e)
        {
            // Clears the image list: it deletes records by status, empties the list, removes the
            // temp and OCR folders and recreates an empty OCR folder. It is refused while OCR
            // runs.
            try
            {
                if (IsStopOcr())
                {
                    return;
                }

                // Database rows are deleted before the files and folders, so a later file-deletion
                // failure leaves no rows that point at images which still exist.
                SQLiteCalss.DeleteRecordsByStatus(true);
                lvMain.Items.Clear();
                Pic.DeleteFolder(Data.JmOcrFileLs());
                Pic.DeleteFolder(Data.JmOcrFile());

                // The OCR folder is recreated because the import handlers expect it to exist.
                if (!Directory.Exists(Data.JmOcrFile()))
                {
                    Pic.CreateFolder(Data.JmOcrFile());
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    countTxt.Text = "图片数量:0张";
                    countTxt.Visibility = Visibility.Hidden;
                }));
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// 移除单行
        /// </summary>
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Removes one list row together with its database record and image file. The row is
            // located through MainClass.GetPicDataRow from the clicked element.
            if (lvMain == null || sender == null || e == null)
            {
                return;
            }

            try
            {
                if (IsStopOcr())
                {
                    return;
                }

                string[] picarray = MainClass.GetPicDataRow(lvMain, sender);

                // Element 1 of the row data is the image path. A null path or one shorter than 6
                // characters ends the handler with nothing deleted.
                var ocrJpgPath = picarray[1];
                if (ocrJpgPath == null || ocrJpgPath.Length < 6)
                {
                    return;
                }

                SQLiteCalss.DeleteRecordsByOcrJpgPath(ocrJpgPath);
                Pic.DeleteFile(ocrJpgPath);
                // The row removed is the list's current selection, so the clicked row must be the
                // selected one. Any exception, including an index out of range, shows the
                // "deleting too fast" hint and is logged.
                lvMain.Items.RemoveAt(lvMain.SelectedIndex);
                lvMain.Items.Refresh();
                // The count label is rebuilt from the remaining items. For example, after deleting
                // one of 5 images it reads 4.
                countTxt.Text = "图片数量:" + lvMain.Items.Count.ToString() + "张";
            }
            catch (Exception ex)
            {
                MainClass.InfoMsn("删除太快了，也可点击清空哦！");
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// 点击文字触发事件
        /// </summary>
        private void PicEdit_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens the picture editor for the clicked row's image path. It requires no running
            // OCR, a non-null sender and a logged-in user.
            try
            {
                if (IsStopOcr())
                {
                    return;
                }
                if (lvMain == null || sender == null)
                {
                    return;
                }
                if (!IfLogin())
                {
                    return;
                }
                string[] filearr = MainClass.GetPicDataRow(lvMain, sender);
                if (filearr == null)
                {
                    return;
                }
                string picid = filearr[2];
                string jpgPath = filearr[1];
                PicEdit pce = new PicEdit(jpgPath)
                {
                    picpath = jpgPath
                };
                // ShowDialog keeps the editor modal, so the list cannot change while the image is
                // being edited.
                pce.ShowDialog();
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// 重新识别
        /// </summary>
        private void StatusText_Click(object sender, MouseButtonEventArgs e)
        {
            // Click on a row's status text. A "queued" row offers to open the OCR records. A
            // "failed" row with a valid task id offers a retry, which queries the task state and,
            // if it is not already finished, polls it on a background worker.
            string oleText = "";
            var item = (sender as TextBlock)?.DataContext as ImageItem;
            if (item == null) return;

            // After the records window closes, control falls through to the failed check. Because
            // the status is still "queued", that check returns.
            if (item.Ocrzt == "排队")
            {
                oleText = "本任务已进入后台排队识别，关闭程序不影响，是否查看识别记录？";
                if (MainClass.ChoiceMsn(pb, "Choice", oleText) == false)
                    return;
                OcrJiLu_Click(sender, e);
            }
            if (item.Ocrzt != "失败") return;

            // Without a positive task id there is nothing to query, so the user is asked to
            // refresh the list.
            if (item.id <= 0)
            {
                MainClass.InfoMsn("任务ID丢失，无法重试，请刷新列表后重试。");
                return;
            }

            oleText = item.ErrorMessage + " 是否重新识别？";
            if (MainClass.ChoiceMsn(pb, "Choice", oleText) == false)
                return;

            // The status and error are cleared before the worker starts, so the row stops showing
            // "failed" while the retry runs.
            item.Ocrzt = "";
            item.ErrorMessage = null;

            // A BackgroundWorker keeps the query and polling off the UI thread. Its exceptions are
            // logged with the task id and are not shown to the user.
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += (s, args) =>
            {
                try
                {
                    ProcessResult result = OcrBatchProcessor.QueryTaskStatus(item.id, lvMain, item.Ossjpg, 0, ocrCardlistView, datatj);
                    // If the task already reports success, the row is set to done at 100% through
                    // BeginInvoke and no polling happens.
                    if (result != null && result.Success)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)delegate
                        {
                            item.Ocrzt = "完成";
                            item.Value = 100;
                        }, new object[0]);
                        return;
                    }
                    // Otherwise PollTask keeps checking the same task id and updates the list, the
                    // card view and the totals label.
                    OcrBatchProcessor.PollTask(item.id, lvMain, item.Ossjpg, ocrCardlistView, datatj);
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("重试失败 taskId=" + item.id, ex));
                }
            };
            bgw.RunWorkerAsync();
        }
        #endregion

        #region  充值下载队列
        /// <summary>
        /// 充值会员vip
        /// 独立窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Buy_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // 阻止冒泡
            // Buying requires a logged-in user. IfLogin opens the login dialog otherwise.
            if (!IfLogin())
            {
                return;
            }
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // BuyWin receives this window's DialogResult value.
                MainClass.BuyWin(DialogResult);
            }));
        }

        /// <summary>
        /// 导出Excel格式
        /// </summary>
        private async void ExportCardExcel_Click(object sender, RoutedEventArgs e)
        {
            // Exports the card table to Excel and, on success, offers to open the file. The path
            // is read from the "exported_file_path" cache entry that the export writes.
            try
            {
                bool ok = await MainClass.ExportCardExcel(pb, ocrCardlistView);
                if (!ok) return;
                // 导出成功，询问是否打开
                string filePath = Cache.GetCache("exported_file_path");
                // The open prompt appears only when that cache entry is set and the file exists on
                // disk. Process.Start then opens the file with its associated program.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    if (MainClass.ChoiceMsn(null, "Choice", "导出成功，需要打开文件吗？") == true)
                        Process.Start(filePath);
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("ExportCardExcel_Click", ex));
            }
        }
        #endregion

        #region 登录 和 同步数据

        /// <summary>
        /// 点击同步按钮
        /// 会重新请求服务器用户的 rank、等级等信息。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void TongBu_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes the popup's rank, nickname and coin lines for a logged-in user.
            if (!IfLogin())
            {
                return;
            }
            else
            {
                // The user array returned from the cookie is not used here. The labels that follow
                // are rebuilt from the Data getters.
                GetCookie.UserIfoArray(Data.Cookie());
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    rank.Text = "您是：" + Data.Rankinfo();
                    username.Text = "昵称:" + Data.Uname();
                    // As in Login_aniu, only ranks above 18 see the coin count.
                    if (Data.Rank() > 18)
                    {
                        money.Text = "共有:" + Data.Money().ToString() + "个金币";
                    }
                    else
                    {
                        money.Text = Data.jianch + ",专注精准识别！";
                    }
                }));
            }
        }

        //客服的二维码
        public void Effect_Click(object sender, RoutedEventArgs e)
        {
            // Opens the customer-service page under Data.otherLoginurl.
            MainClass.OpenUrl(Data.otherLoginurl + "a/zxkf.html");
        }
        #endregion

        #region page属性 键值转输出  转excel输出
        /// <summary>
        /// 更新识别记录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OcrJiLu_Click(object sender, RoutedEventArgs e)
        {
            // Shows the OCR task records: an OcrTaskManager page is hosted as the content of a new
            // 900×800 window opened modally. It needs login.
            if (!IfLogin())
            {
                return;
            }

            
            // 1. 创建页面实例
            var page = new OcrTaskManager();

            // 2. 创建窗口并设置内容
            var win = new Window
            {
                Title = "识别记录",
                Content = page,
                Width = 900,
                Height = 800
            };

            // 3. 显示为弹窗
            win.ShowDialog();
        }
        #endregion

        /// <summary>
        /// 格式转换改变值
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private async void Format_Click(object sender, EventArgs e)
        {
            // The format switch is ignored unless the parsed Data.titleindex is at least
            // Data.lodindexV. A sender that is not a ComboBox, or an empty selection, is also
            // ignored.
            if (Data.DataStingToint(Data.titleindex) < Data.lodindexV) return;
            if (!(sender is ComboBox comboBox))
            {
                return;
            }

            int selectedIndex = comboBox.SelectedIndex;
            if (comboBox.SelectedItem != null)
            {
                await SetComboBoxIndexAndExportData(selectedIndex);
            }
        }

        /// <summary>
        /// Applies a new output format or card/bill mode. If it differs from the saved values and
        /// the card table holds rows, the user must confirm, and the table is exported and then
        /// cleared before the switch. Cancel, export failure and clear failure each restore the
        /// previous combo or radio state.
        /// </summary>
        private async Task SetComboBoxIndexAndExportData(int selectedIndex)
        {
            // The live radio index comes from the panel. The stored index and combo index come
            // from the settings, and the comparison between them decides whether a switch is
            // happening.
            int radioindex = GetSelectedRadioButtonIndex(caiduanGrid);

            _radioindex = Properties.Settings.Default.radioindex;//从配置文件 读取当前状态

            int itemCount = ocrCardlistView.Items.Count;
            _previousValue = Properties.Settings.Default.ComboBoxIndex;
            
            // Export and clear apply only when something changed and the card table has rows. For
            // example, the same radio and combo index with 12 rows skips straight to applying, and
            // a changed index with 0 rows does too.
            if ((_radioindex != radioindex || !selectedIndex.Equals(_previousValue)) && itemCount > 0)
            {
                string msg = "本操作需先导出后清空数据，确定要导出吗？";
                // A radio change is confirmed once. On cancel, GetSetRadioButtons re-checks the
                // radio button saved in the settings.
                if (_radioindex != radioindex && MainClass.ChoiceMsn(pb, "Choice", msg) == false)
                {
                    GetSetRadioButtons();
                    return;
                }
                // When only the combo changed, the prompt is repeated per mode, and cancel
                // restores the combo belonging to the active mode to its stored index.
                if (_radioindex == radioindex)
                {
                    if (radioindex == 0 && MainClass.ChoiceMsn(pb, "Choice", msg) == false)
                    {
                        outformatCard.SelectedIndex = _previousValue;
                        return;
                    }
                    if (radioindex == 1 && MainClass.ChoiceMsn(pb, "Choice", msg) == false)
                    {
                        outformatBill.SelectedIndex = _previousValue;
                        return;
                    }
                    
                }
                // Export must succeed before the clear, so rows are never deleted without an Excel
                // copy from this step.
                bool exportOk = await MainClass.ExportCardExcel(pb, ocrCardlistView);
                if (!exportOk)
                {
                    MainClass.InfoMsn("导出未完成，已取消切换");
                    if (radioindex == 0) outformatCard.SelectedIndex = _previousValue; else outformatBill.SelectedIndex = _previousValue;
                    GetSetRadioButtons();
                    return;
                }
                // The clear runs only after a successful export. If it fails, the combo and radio
                // are rolled back in the same way.
                bool isdeldata = await MainClass.BtnDelete_SQL(ocrCardlistView, cardinfo, GridCardinfo, pb, ocrCardinfo, ToggleBtn);
                if (!isdeldata) {
                    if (radioindex == 0) outformatCard.SelectedIndex = _previousValue; else outformatBill.SelectedIndex = _previousValue;
                    GetSetRadioButtons(); 
                    return; }
                huany.Visibility = Visibility.Collapsed;
            }
            // The new selection is applied and the radio index saved only after the export and
            // clear succeeded or were not needed. ResetListViewProgress then marks every listed
            // image as not yet recognized in the new format.
            GetselectedNameSetSelectedIndex(selectedIndex);
            Properties.Settings.Default.radioindex = radioindex;
            Properties.Settings.Default.Save();
            ocrdj.Content = "一键识别";
            ResetListViewProgress();
        }

        /// <summary>
        /// Returns the position of the first checked RadioButton among all children of the panel,
        /// or 0 if none is checked. Non-radio children still count toward the position.
        /// </summary>
        private int GetSelectedRadioButtonIndex(Panel container)
        {
            for (int i = 0; i < container.Children.Count; i++)
            {
                if (container.Children[i] is RadioButton radioButton && radioButton.IsChecked == true)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Commits the combo choice for the active mode and returns the format name. For card mode
        /// it also updates the structured-format button. It saves the index and format to the
        /// settings, re-applies both saved combo indexes and publishes the format to the "format"
        /// cache entry.
        /// </summary>
        private string GetselectedNameSetSelectedIndex(int selectedIndex)
        {
            int index = GetSelectedRadioButtonIndex(caiduanGrid);
            // The selected items are captured before SelectedIndex is set below, so the format
            // name comes from the item selected when the method starts. Callers pass the index of
            // that same combo.
            var selectedCardItem = outformatCard.SelectedItem as CaiDuanObject.Item;
            var selectedBillItem = outformatBill.SelectedItem as CaiDuanObject.Item;
          
            string selectedName = "";
            // Mode 1 (bill) stores BillIndex and mode 0 (card) stores CardIndex. Any other radio
            // index matches neither branch and leaves selectedName empty.
            if (index == 1 && selectedBillItem != null)
            {
                outformatBill.SelectedIndex = selectedIndex;
                selectedName = selectedBillItem.Format.ToString();
                Properties.Settings.Default.BillIndex = selectedIndex;
            }
            if (index == 0 && selectedCardItem != null)
            {
                selectedName = selectedCardItem.Format.ToString();
                UpdateUIBasedOnSelection(selectedName);
                outformatCard.SelectedIndex = selectedIndex;
                Properties.Settings.Default.CardIndex = selectedIndex;
                // With istsh false, SetJieGonHuaXls takes neither of its branches, so no prompt
                // appears on this path.
                SetJieGonHuaXls(selectedName, false);
            }
            string SelectedIndex = selectedIndex.ToString();
            MainClass.IsDetect_photo(detect_photo, selectedName);
            // An empty name, for example when the combo has no selected item, keeps the previously
            // saved format and index instead of writing blanks.
            if (!string.IsNullOrEmpty(selectedName))
            {
                Properties.Settings.Default.ComboBoxIndex = selectedIndex;
                Properties.Settings.Default.format = selectedName;
            }
            else
            {
                selectedName = Properties.Settings.Default.format;
            }
            Properties.Settings.Default.Save();
            // Both combos are reset from the saved settings. The one not being edited keeps its
            // stored index, and the edited one gets the value just saved.
            int style = Properties.Settings.Default.CardIndex;
            outformatCard.SelectedIndex = style;

            int styleA = Properties.Settings.Default.BillIndex;
            outformatBill.SelectedIndex = styleA;
            Cache.UpdateContent("format", selectedName);
            ocrdj.Content = "一键识别";
            return selectedName;
        }

        /// <summary>
        /// Guards the structured format "jiegouhua" when istsh is true. Ranks below 22 are sent to
        /// customer service and the combo reverts. Higher ranks must confirm the format's limits or
        /// the combo reverts. With istsh false nothing happens.
        /// </summary>
        private void SetJieGonHuaXls(string selectedName, bool istsh = false)
        {
            if (istsh && selectedName == "jiegouhua" && Data.Rank() < 22)
            {
                MainClass.InfoMsn("请先与客服确认您的图片是否支持本结构化");
                MainClass.OpenUrl(Data.otherLoginurl + "a/zxkf.html");
                outformatCard.SelectedIndex = _previousValue;

            }
            else if (istsh && selectedName == "jiegouhua" && Data.Rank() > 21)
            {
                string msg = "不支持票证，仅支持k:v上下结构、列名清晰、表头无跨列的图片表格，或先咨询客服，确定要选这个？";
                if (MainClass.ChoiceMsn(pb, "Choice", msg) == false)
                {
                    outformatCard.SelectedIndex = _previousValue;
                    return;
                }
            }
        }
        /// <summary>
        /// Switching to card mode shows the card combo, hides the bill combo and runs the same
        /// change flow with the card combo's current index.
        /// </summary>
        private async void CardFormat_Checked(object sender, RoutedEventArgs e)
        {
            outformatCard.Visibility = Visibility.Visible;
            outformatBill.Visibility = Visibility.Collapsed;
            ComboBox comboBox = outformatCard;
            int selectedIndex = comboBox.SelectedIndex;
            await SetComboBoxIndexAndExportData(selectedIndex);
        }

        /// <summary>
        /// The bill-mode counterpart: it shows the bill combo and runs the change flow with its
        /// index.
        /// </summary>
        private async void BillFormat_Checked(object sender, RoutedEventArgs e)
        {
            outformatCard.Visibility = Visibility.Collapsed;
            outformatBill.Visibility = Visibility.Visible;
            ComboBox comboBox = outformatBill;
            int selectedIndex = comboBox.SelectedIndex;
            await SetComboBoxIndexAndExportData(selectedIndex);
        }
        #region 执行文字识别
        /// <summary>
        /// 执行OCR操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AllOcr_Click(object sender, RoutedEventArgs e)
        {
            // The one-click recognize button. It requires login. When the button's caption reads
            // "识别记录" it opens the records window instead. Otherwise it validates the list and
            // coins, confirms a re-charge for already recognized images, locks the controls and
            // starts the OCR thread.
            if (!IfLogin())
            {
                return;
            }
            try
            {
                // Rank and coins are read once here, so all later checks in this handler use these
                // values.
                int rank = Data.Rank();
                int money = Data.Money();
                int lvminCount = lvMain.Items.Count;

                if (ocrdj.Content.ToString() == "识别记录")
                {
                    OcrJiLu_Click(sender, e);
                    return;
                }

                GetCookie.UserIfoArray(Data.Cookie());
                Cache.UpdateContent("name", "");
                // The format saved in the settings is read here.
                string selectedName = Properties.Settings.Default.format;

                // 1 UI 初始化
                pb.Visibility = Visibility.Visible;
                Pic.DelOcrOkFile();
                // The progress bar is reset to 0 through a Background-priority BeginInvoke, so the
                // reset is queued behind pending UI work and does not run immediately.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    double i = 0;
                    pb.Dispatcher.BeginInvoke(
                                   System.Windows.Threading.DispatcherPriority.Background,
                                 new Action<DependencyProperty, object>(pb.SetValue),
                                 ProgressBar.ValueProperty,
                                   i
                                );
                }));

                // 2 基础校验
                if (lvminCount < 1) { MainClass.NotVipMsn(pb, "请先添加或拖拽文件、图片进列表！"); return; }
                // At least 2 coins are needed to submit anything.
                if (money < 2) { MainClass.NotVipMsn(pb, "金币不足，请充值！"); return; }
                if (!MainClass.MsgMaxJpg(lvminCount, pb)) return;
                // Uses integer division, allowing at most money / 2 images. For example, 9 coins
                // give 9 / 2 = 4, so a list of 5 images is refused, while 10 coins allow 5.
                if (lvminCount > money / 2)
                {
                    MainClass.NotVipMsn(pb, "您只有" + money + "个金币，金币不足，请先充值或删除列表中的部分图片再提交识别！");
                    return;
                }

                bool isstaue = MainClass.IsOcrStatus(lvMain);
                // A start position left at or beyond the list length is treated as a fresh run
                // from the first image.
                if (startPosition >= lvminCount) startPosition = 0;
                // The re-charge warning appears only on a fresh run (start position 0) when some
                // listed image already has a recognized status.
                if (isstaue && startPosition < 1 &&
                    MainClass.ChoiceMsn(pb, "Choice", "存在已识别图片，提交识别将再次扣费。是否提交？") == false)
                    return;

                // The "stop" cache flag is cleared before the thread starts.
                Cache.UpdateContent("stop", "");
                // This locks the controls. isocrall false hides the loading picture, because
                // progress during OCR is shown in the list rows and countTxt.
                SetIsEnabled(false, false, true);
                OcrDj();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// The one OCR worker thread, shared through a static field. IsStopOcr and X_Click read its
        /// IsAlive to block conflicting actions, and OcrDj replaces it on each run.
        /// </summary>
        public static Thread mainThread = null;
        /// <summary>
        /// 处理OCR
        /// </summary>
        public void OcrDj()
        {
            try
            {
                // The thread is STA and a background thread. Being a background thread, it does
                // not keep the process alive after the window exits.
                mainThread = new Thread(OcrWork);
                mainThread.SetApartmentState(ApartmentState.STA);
                mainThread.IsBackground = true;
                mainThread.Start();
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        // 提交OCR任务
        private static int startPosition = 0;
        /// <summary>
        /// Index after the last processed list row, kept across calls. isOcrAllOk reports whether
        /// the last full pass was accepted, and OcrRetState resets it to false at the start of each
        /// run.
        /// </summary>
        private static bool isOcrAllOk = false;
        public static bool shouldStop = false;

        // ocrAll
        public void OcrWork()
        {
            // Body of the OCR thread. It runs the upload and submit pass, then on the UI thread
            // hides the progress bar and, when the pass succeeded, reveals the card detail panels
            // and collapses the first row of the detail grid if it is taller than 10.
            bool isocrallok = OcrRetState();

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                pb.Visibility = Visibility.Hidden;
                if (isocrallok)
                {
                    cardinfo.Visibility = Visibility.Visible;
                    GridCardinfo.Visibility = Visibility.Visible;
                    // Row 0 is collapsed only when its rendered height exceeds 10, so the detail
                    // view reopens with that row folded.
                    RowDefinition Row0 = GridCardinfo.RowDefinitions[0];
                    double rowHeight = Row0.ActualHeight;
                    if (rowHeight > 10)
                    {
                        Row0.Height = new GridLength(0);//重新加载
                    }
                }
            }));
        }
        /// <summary>
        /// 批量提交OCR + 轮询管理器
        /// </summary>
        /// <returns></returns>
        private bool OcrRetState()
        {
            // Uploads every listed image that is not yet uploaded, collects the upload name for
            // each row, submits the batch with PostStartocr and, after a full pass, unlocks the UI
            // and reloads page 1. It runs on the OCR thread and returns isOcrAllOk.
            int rank = Data.Rank();
            int OcrOkCount = 0;
            isOcrAllOk = false;
            try
            {
                int lvminCount = lvMain.Items.Count;
                List<string> ocrfilenameList = new List<string>();
                Cache.UpdateContent("picCount", lvMain.Items.Count.ToString());

                List<string> ossFilenameList = new List<string>();
                for (int i = 0; i < lvminCount; i++)
                {
                    // Each row is accessed dynamically. Path is the local image and Pid the
                    // database id used to match the row after an upload.
                    dynamic item = lvMain.Items[i];
                    string fileUk = item.Path;
                    var selecteName = Properties.Settings.Default.format;
                    var format = selecteName;
                    string ossJpgName = "";

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        countTxt.Text = $"正上传第{i}张图,共{lvminCount}张";
                        ocrdj.Content = "传图片..";
                    }));
                    // 已经上传过，直接跳过上传
                    var uploadedObj = SQLiteCalss.GetFieldValue("OssUploaded", "ocrjpgPath", fileUk);
                    // The database flag OssUploaded decides between uploading now ("0") and
                    // reusing the stored upload name (any other value).
                    string isStatus = uploadedObj.ToString();

                    string httpCode = "";
                    if (isStatus == "0")
                    {
                        // A new name is derived from the format and the row index, and ".jpg" is
                        // appended for the upload. An empty httpCode is treated as success
                        // everywhere below.
                        ossJpgName = Http2Web.SetJpgName(format, i);
                        httpCode = Http2Web.HttpRequest_Alioss(fileUk, ossJpgName + ".jpg");

                        int pid = Data.DataStingToint(SQLiteCalss.GetFieldValue("Id", "ocrjpgPath", fileUk).ToString());
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // The list item is matched against the database Id by Pid before its
                            // progress is set to 100, so a row the user reordered or replaced is
                            // not marked by mistake. A failed upload is not marked.
                            if (httpCode == "" && item.Pid == pid)
                            {
                                item.Value = 100;
                            }
                        }));
                    }
                    else
                    {
                        // Reused rows take their stored name, and httpCode stays empty, so their
                        // name joins the batch list below.
                        var obj = SQLiteCalss.GetFieldValue("OssJpgName", "ocrjpgPath", fileUk);
                        ossJpgName = obj.ToString();
                    }
                    // The upload name and the uploaded flag are stored only after a new upload
                    // succeeds, so a failed row is uploaded again on the next run.
                    if (httpCode == "" && isStatus == "0")
                    {
                        SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", fileUk, "OssJpgName", ossJpgName);
                        SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", fileUk, "OssUploaded", "1");//表示已经上传
                    }
                    // A row whose upload failed is left out of the submission. For example, with 3
                    // rows and a failure on the second, the list holds 2 names, while
                    // startPosition still advances to 3.
                    if (httpCode == "") ossFilenameList.Add(ossJpgName);
                    MainClass.UpListJOssjpg(lvMain, ossJpgName, fileUk);
                    // startPosition is set after every row, including failed ones, so a full loop
                    // ends with it equal to the row count.
                    startPosition = i + 1;
                }
                // ResetListViewProgress clears each row's status and progress and writes the
                // current format and OcrStatus "0" to the database before the submission starts.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    countTxt.Text = "识别中...";
                    ResetListViewProgress();
                });
                bool ocrState = false;
                // PostStartocr receives the upload names in list order. Rows that reused an
                // earlier upload contribute their stored name; a row whose upload failed is left
                // out.
                ocrState = Http2Web.PostStartocr(ossFilenameList, lvMain, ocrCardlistView, datatj, pb);

                Cache.UpdateList("ocrfilenameList", ocrfilenameList);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    countdownTextBlock.Visibility = Visibility.Hidden;
                    // Only a full pass over the list counts as finished. Finishing resets
                    // startPosition to 0, sets isOcrAllOk to whether the service took the batch,
                    // re-enables the UI and jumps the results table back to page 1.
                    if (startPosition == lvminCount)
                    {
                          Twinkle.FlashWindow(this, 5, 500);
                          startPosition = 0;
                          isOcrAllOk = ocrState;
                          ocrdj.Content = "一键识别";
                          SetIsEnabled(true, false, true);

                            // 本批识别完成后刷新结果表
                            _pageIndex = 1;
                            RefreshCardPage();

                    }
                }));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ocrall:" + ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
                // On any failure the end-of-run state is restored as on success: startPosition
                // 0, buttons re-enabled and page 1 reloaded, otherwise the window would stay
                // locked. isOcrAllOk is false, so no result panel is shown.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Twinkle.FlashWindow(this, 5, 500);
                    startPosition = 0;
                    ocrdj.Content = "一键识别";
                    isOcrAllOk = false;
                    SetIsEnabled(true, false, true);
                    // 异常时也刷新
                    _pageIndex = 1;
                    RefreshCardPage();
                }));
            }
            // The count stored in the cache is the local OcrOkCount.
            Cache.UpdateContent("OcrOkCount", OcrOkCount.ToString());
            // isOcrAllOk is false at each start; true only after a full pass the service took.
            return isOcrAllOk;
        }

        #endregion

        #region FILELIST AND CARDDATAROW
        /// <summary>
        /// Row clicks in the card list are forwarded to MainClass together with the detail panels
        /// and the toggle it updates.
        /// </summary>
        private void MyListView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainClass.MyListView_MouseLeftButtonUp(sender, e, ocrCardinfo, GridCardinfo, cardinfo, faceCard, ocrCardlistView, ToggleBtn, datacolumn0);
        }
        #endregion

        #region 数据库
        /// <summary>
        /// Returns true, after showing a "recognition in progress" message, only while the OCR
        /// thread exists and is alive. Before the first run, and after a run ends, it returns false
        /// silently.
        /// </summary>
        public static bool IsStopOcr()
        {
            if (mainThread == null)
            {
                return false;
            }

            if (mainThread.IsAlive)
            {
                MainClass.InfoMsn("识别中，禁止此操作！");
                return true;
            }

            return false;
        }
        /// <summary>
        /// 批量删除 全部数据并备份到bak表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnDelete_SQL(object sender, RoutedEventArgs e)
        {
            // Deletes all card data through MainClass.BtnDelete_SQL, which also backs it up to the
            // backup table. On success the pager returns to page 1 and reloads. It is refused
            // during OCR.
            try
            {
                if (IsStopOcr())
                {
                    return;
                }
                bool isqkok = await MainClass.BtnDelete_SQL(ocrCardlistView, cardinfo, GridCardinfo, pb, ocrCardinfo, ToggleBtn);
                if (isqkok)
                {
                        _pageIndex = 1;
                        RefreshCardPage();
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("BtnDelete_SQL", ex));
            }
        }

        /// <summary>
        /// 重置数据库按钮
        /// </summary>
        private async void BtnResetDatabase_Click(object sender, RoutedEventArgs e)
        {
            // Full database reset. It is refused during OCR, requires the export check to pass and
            // needs explicit confirmation. It then backs up the database, clears the UI and image
            // list, resets the database and reloads the format settings and built-in templates.
            if (IsStopOcr()) return;
            bool canProceed = await MainClass.EnsureExportedBeforeClear(pb, ocrCardlistView);//清空之前判断导出
            if (!canProceed) return;
            var msg = "此操作将彻底删除全部数据库文件并重建空库，且不可恢复！确定要继续吗？";
            if (MainClass.ChoiceMsn(pb, "Choice", msg) == false)
                return;
            try
            {
                // 1. 自动备份现有数据库
                SQLiteCalss.BackupDatabase();

                // 切到 UI 线程操作界面控件
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // 清空界面状态
                    if (ocrCardlistView != null)  ocrCardlistView.ItemsSource = null;
                    if (datatj != null) datatj.Text = "";
                    // The image list is cleared through BtnDelete_qinkong before the reset, so its
                    // records and files are removed while the old tables still exist.
                    BtnDelete_qinkong(sender, e);

                    // 执行重置
                    bool ok = SQLiteCalss.ResetDatabase();

                    // On success the card view gets a fresh empty GridView, the totals label shows
                    // 0 rows, and the exported flags are cleared so the next clear asks for an
                    // export again.
                    if (ok)
                    {
                        // 重新加载格式设置

                        SQLiteCalss.ReadFormatValueFromConfigTable();

                        // 清空当前表体与绑定
                        ocrCardlistView.View = new GridView();
                        ocrCardlistView.ItemsSource = null;
                        datatj.Text = "共0条数据";

                        Cache.UpdateContent("isexcel", "false");
                        Cache.UpdateContent("exported_file_path", "");
                        MainClass.InfoMsn("数据库已重置完成");
                        // The built-in templates are inserted again after the reset, as at
                        // startup.
                        SQLiteCalss.InitBuiltInTemplates();// 内置模板库（code 模板入库）
                    }
                    else
                    {
                        MainClass.ErrMsn(null, "重置数据库失败！", false);
                    }
                }));
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("BtnResetDatabase_Click", ex));
                MainClass.ErrMsn(null, "重置数据库时发生异常！", false);
            }
        }

        /// <summary>
        /// 还原数据库按钮
        /// </summary>
        private async void BtnRestoreDatabase_Click(object sender, RoutedEventArgs e)
        {
            // Restores the database from a user-chosen backup. It is refused during OCR and needs
            // confirmation. It offers an Excel export first, then opens RestoreDatabaseWindow and,
            // if that reports success, clears and reloads the list, page 1 and card data.
            if (IsStopOcr()) return;

            var msg = "此操作会用选定的备份覆盖当前数据库，当前数据会被先自动另存一份。确定要继续吗？";
            if (MainClass.ChoiceMsn(pb, "Choice", msg) == false)
                return;
            // 检查列表是否有数据
            int listcount = ocrCardlistView.Items.Count;
            // The export offer appears only when the card list has rows. Declining it goes
            // straight to the restore. A failed export asks again whether to continue.
            if (listcount > 0)
            {
                string isexcelmsg = $"当前列表有 {listcount} 条数据，是否先导出为 Excel？\n"+ "（选择取消将直接进入还原流程）";
                if (MainClass.ChoiceMsn(pb, "Choice", isexcelmsg) == true)
                {
                    bool exportOk = await MainClass.ExportCardExcel(pb, ocrCardlistView);
                    if (!exportOk)
                    {
                        if (MainClass.ChoiceMsn(pb, "Choice", "导出未完成，是否仍要继续还原数据库？") == false)
                            return;
                    }
                    else
                    {
                        // A successful export sets "isexcel" to "true" in the cache.
                        Cache.UpdateContent("isexcel", "true");
                    }
                }
            }
            try
            {
                // 1) 打开选择备份文件的对话框
                RestoreDatabaseWindow win = new RestoreDatabaseWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                bool? ok = win.ShowDialog();
                // Both the dialog result and the window's own RestoreOk flag must be true. Closing
                // the dialog or a failed restore leaves the current UI untouched.
                if (ok != true || !win.RestoreOk) return;
                // 2) 切到UI线程重载界面状态
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (ocrCardlistView != null) ocrCardlistView.ItemsSource = null;
                    if (datatj != null) datatj.Text = "";
                    // After the list is cleared and the formats reloaded, page 1 is refreshed and
                    // OLCardData also reloads the card panels. If the totals label is still empty,
                    // it falls back to "0 rows".
                    BtnDelete_qinkong(sender, e);
                    SQLiteCalss.ReadFormatValueFromConfigTable();
                    _pageIndex = 1;
                    RefreshCardPage();
                    // 在主窗口上下文中重新加载数据
                    MainClass.OLCardData(ocrCardlistView, cardinfo, GridCardinfo, ocrCardinfo, faceCard, ToggleBtn, datatj);
                    if (datatj != null && string.IsNullOrEmpty(datatj.Text)) 
                    { datatj.Text = "共0条数据"; }
                    MainClass.InfoMsn("数据库已还原，界面已刷新。建议重启程序以确保所有模块使用新数据。");
                }));
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("BtnRestoreDatabase_Click", ex));
                MainClass.ErrMsn(null, "还原数据库时发生异常！", false);
            }
        }

        private void SwitchToAnotherProgram_Click(object sender, RoutedEventArgs e)
        {
            // The companion program's name is derived from this process's file name. For example,
            // App.exe becomes App_Invoke.exe in Data.ExePath. If that file exists it is started
            // and this process exits, otherwise a "program not found" message is shown.
            string currentExeName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
            string targetExeName = $"{currentExeName}_Invoke.exe";
            string exePath = Data.ExePath;
            string targetExePath = Path.Combine(exePath, targetExeName);
            if (!File.Exists(targetExePath))
            {
                MainClass.InfoMsn("程序不存在");
            }
            else
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetExePath,
                    WorkingDirectory = exePath,  // For safety, set to the file's folder.
                    UseShellExecute = true       // Ensures proper handling of .exe files.
                });
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// 还原数据库按钮
        /// </summary>
        private void Huany_SQL(object sender, RoutedEventArgs e)
        {
            // Rolls the card data back through MainClass.RestoreSqlData after confirmation, and
            // reloads the card panels on success. It is refused during OCR.
            try
            {
                if (IsStopOcr())
                {
                    return;
                }
                string msnstr = "还原后新数据将被旧数据覆盖，确定要还原吗？";
                bool isResutl;
                if (MainClass.ChoiceMsn(pb, "Choice", msnstr) == false)
                {
                    return;
                }
                isResutl = MainClass.RestoreSqlData();
                if (isResutl)
                {
                    MainClass.OLCardData(ocrCardlistView, cardinfo, GridCardinfo, ocrCardinfo, faceCard, ToggleBtn, datatj);
                    MainClass.InfoMsn("数据库还原成功！");
                }
                else
                {
                    MainClass.InfoMsn("数据库还原失败，请联系我们解决");
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        #endregion

        /// <summary>
        /// 开启折叠功能
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Forwards the fold/unfold toggle to MainClass with the detail grid, card info and
            // button.
            MainClass.ToggleBtn(GridCardinfo, ocrCardinfo, ToggleBtn);
        }
        //识别时禁止操作
        private void SetIsEnabled(bool isenabled, bool isocrall = false, bool isloapic = true)
        {
            // Locks or unlocks the editing controls. lvMain and ocrCardlistView stay enabled in
            // both cases. isocrall and isloapic control the loading picture: it is shown only when
            // both are true, hidden when isocrall is false, and left unchanged when isocrall is
            // true and isloapic is false.
            if (lvMain != null)
            {
                lvMain.IsEnabled = true;
            }

            // The dependency property mirrors the flag, so anything observing ItemsEnabled follows
            // the same lock state.
            ItemsEnabled = isenabled;
            if (ocrCardlistView != null)
            {
                ocrCardlistView.IsEnabled = true;
            }
            buttonAddfile.IsEnabled = isenabled;
            popuser.IsEnabled = isenabled;
            detect_photo.IsEnabled = isenabled;
            yunbak.IsEnabled = isenabled;
            yuanwenj.IsEnabled = isenabled;
            row1.IsEnabled = isenabled;
            caiduanGrid.IsEnabled = isenabled;
            outformatCard.IsEnabled = isenabled;
            outformatBill.IsEnabled = isenabled;
            idname.IsEnabled = isenabled;
            Picname.IsEnabled = isenabled;
            LastModified.IsEnabled = isenabled;
            ExportExcelBtn.IsEnabled = isenabled;
            ShezhiBtn.IsEnabled = isenabled;
            pop1.IsEnabled = isenabled;
            ocrdj.IsEnabled = isenabled;
            dibu_bat.IsEnabled = isenabled;
            if (injiegou_but != null)
            {
                injiegou_but.IsEnabled = isenabled;
            }
            if (detect_photo != null)
            {
                detect_photo.IsEnabled = isenabled;
            }

            // While locked, the records button is hidden. Unlocking shows it along with the
            // restore and clear buttons, which SetComboBoxIndexAndExportData may have collapsed.
            if (!isenabled)
            {
                shibie_jilu.Visibility = Visibility.Hidden;
            }
            else
            {
                 shibie_jilu.Visibility = Visibility.Visible;
                    huany.Visibility = Visibility.Visible;
                deleteqk.Visibility = Visibility.Visible;
            }


            if (isocrall)
            {
                if (isloapic)
                    loadingPic.Visibility = Visibility.Visible;
            }
            else
            {
                loadingPic.Visibility = Visibility.Hidden;
            }
            if (pagerBar != null) pagerBar.IsEnabled = isenabled;
        }

        /// <summary>
        /// AI and structured formats hide the photo checkbox and show a "fill in field names"
        /// button placed in the same grid cell. Other formats show the checkbox again and collapse
        /// that button.
        /// </summary>
        private void UpdateUIBasedOnSelection(string selectedName)
        {
            if (MainClass.IsAiocr(selectedName))
            {                                 //AIocr // jiegou_tx // RecognizeGeneralStructure
                detect_photo.Visibility = Visibility.Hidden;
                // 新界面插入填写字段名button
                if (injiegou_but == null)
                {
                    // detect_photo 和 injiegou_but 放在同一个 Grid 中
                    if (detect_photo.Parent is Grid parentGrid)
                    {
                        // The button is built only once, when detect_photo's parent is a Grid, and
                        // then reused. Its Click handler is therefore attached a single time.
                        injiegou_but = new Button
                        {
                            Content = "填写字段名",
                            Style = (Style)FindResource("k2Button"),
                            FontSize = 14,
                            Margin = new Thickness(1, -3, 0, 0),
                            HorizontalAlignment = detect_photo.HorizontalAlignment,
                            VerticalAlignment = detect_photo.VerticalAlignment,
                            Padding = new Thickness(0),
                            Visibility = Visibility.Visible
                        };
                        injiegou_but.Click += InJiegou_Click;

                        // 添加到父容器
                        parentGrid.Children.Add(injiegou_but);

                        // 继承相同的行列位置   
                        Grid.SetColumn(injiegou_but, Grid.GetColumn(detect_photo));
                        Grid.SetRow(injiegou_but, Grid.GetRow(detect_photo));
                    }
                }
                injiegou_but.Visibility = Visibility.Visible;
            }
            else
            {
                // Non-AI formats reset the checkbox caption and visibility. The button is
                // collapsed rather than removed, so it can be shown again without rebuilding it.
                detect_photo.Content = "显头像";
                detect_photo.Visibility = Visibility.Visible;
                if (injiegou_but != null)
                    injiegou_but.Visibility = Visibility.Collapsed;
            }
        }
        #region Inline fields
        private void InJiegou_Click(object sender, RoutedEventArgs e)
        {
            InJiegou();
        }
        private void InJiegou()
        {
            // Opens the field-name editor modally. The title text is passed to the constructor and
            // also set on Title.
            var win = new EditFieldsWindow("填写字段名(选填)")
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            win.Title = "填写字段名(选填)";
            win.ShowDialog();
        }

        /// <summary>
        /// For the three AI/structured formats named in the cache, the saved field names must not
        /// be blank. If they are, the editor opens and false is returned even if the user fills it
        /// in, so the caller stops and the action must be repeated. Other formats return true.
        /// </summary>
        public bool IsNullKeyText()
        {
            string format = Cache.GetCache("format");
            if (format == "AIocr" || format == "jiegou_tx" || format == "RecognizeGeneralStructure")
            {
                string fieldsText = EditFieldsWindow.ReadAllJiegouText();
                if (string.IsNullOrWhiteSpace(fieldsText))
                {
                    InJiegou();
                    return false;
                }
            }
            return true;
        }
        #endregion
        private void ResetListViewProgress()
        {
            // Runs on the UI thread and clears each ImageItem's status, progress and error. For
            // each row it also writes the current saved format and OcrStatus "0" to the database,
            // so every row counts as unrecognized in that format. Items of other types are
            // skipped.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                string selectedName = Properties.Settings.Default.format;
                try
                {
                    if (lvMain == null) { return; }                // 清空 ListView 上的进度显示
                    foreach (var item in lvMain.Items)
                    {
                        if (item is ImageItem entry)
                        {
                            entry.Ocrzt = "";
                            entry.Value = 0;// 设置为 0 表示没有进度
                            entry.ErrorMessage = null;
                            // These database writes happen once per row inside the dispatcher
                            // call, so a long list holds the UI thread for that many updates.
                            SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", entry.Path, "Format", selectedName);
                            SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", entry.Path, "OcrStatus", "0");
                        }
                    }
                    // 刷新 UI
                    lvMain.Items.Refresh();
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("", ex));
                }
            }));
        }
        #region page window
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            shezhiPopup.IsOpen = false;
        }

        /// <summary>
        /// Applies the column choice from the settings popup. A positive result reloads the card
        /// details, and the popup closes either way.
        /// </summary>
        private void GetSelectedColumnsAndPrintValues(object sender, RoutedEventArgs e)
        {
            var result = MainClass.GetSelectedColumnsAndPrintValues(this.DataContext, ocrCardlistView, datatj);
            if (result > 0)
            {
                MainClass.GetCardData(ocrCardlistView, cardinfo, GridCardinfo, faceCard);
            }
            shezhiPopup.IsOpen = false;
        }

        /// <summary>
        /// 设置排序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Shezhi_Click(object sender, RoutedEventArgs e)
        {
            // Opens the column/sort settings popup only when the card list has data. It sets a
            // fresh ViewModel as the DataContext and marks Data.yuanwenjian as true.
            int ocrcount = MainClass.ShezhiPopup(ocrCardlistView);
            if (ocrcount < 1)
            {
                MainClass.NotVipMsn(pb, "无数据，请先识别");
            }
            else
            {
                this.DataContext = new ViewModel();
                shezhiPopup.IsOpen = true;
                Data.yuanwenjian = true;
            }
        }
        #endregion

        #region 启动选项 
        /// <summary>
        /// Restores the saved UI state once the window has loaded: it fills both format combos,
        /// applies the saved card and bill indexes (negative values become 0), restores the three
        /// checkboxes, loads the image list, selects the saved radio button, commits the format and
        /// shows page 1.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The combos are filled before SelectedIndex is set, because an index only selects an
            // item that already exists.
            CaiDuanObject.GetCaiDuan(outformatCard);
            CaiDuanObject.GetCaiDuan(outformatBill);

            int style = Properties.Settings.Default.CardIndex;
            int styleA = Properties.Settings.Default.BillIndex;

            if (style < 0) { style = 0; }
            if (styleA < 0) { styleA = 0; }

            outformatCard.SelectedIndex = style;
            outformatBill.SelectedIndex = styleA;
            yunbak.IsChecked = Properties.Settings.Default.Yunbak;
            yuanwenj.IsChecked = Properties.Settings.Default.Yuanwenj;
            detect_photo.IsChecked = Properties.Settings.Default.Detect_photo;
            // The image list is loaded before the format is committed.
            MainClass.LoadImagesFromFolde(lvMain, countTxt);
            int radioindex = GetSetRadioButtons();
            GetSetSelectedIndex(radioindex, style, styleA);
            _pageIndex = 1;
            RefreshCardPage();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        /// <summary>
        /// Saves the three checkboxes to the settings. A null IsChecked, which a three-state
        /// checkbox can produce, is saved as true.
        /// </summary>
        private void SaveSettings()
        {
            Properties.Settings.Default.Detect_photo = detect_photo.IsChecked ?? true;
            Properties.Settings.Default.Yunbak = yunbak.IsChecked ?? true;
            Properties.Settings.Default.Yuanwenj = yuanwenj.IsChecked ?? true;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Checks the radio button saved in the settings and returns the stored index. An
        /// out-of-range value checks the first radio but still returns the original number. For
        /// example, a stored 5 with two radios checks the first, yet GetSetSelectedIndex then takes
        /// the bill index because 5 is not 0.
        /// </summary>
        private int GetSetRadioButtons()
        {
            int radioindex = Properties.Settings.Default.radioindex;
            // Indexes here count only RadioButton children, while GetSelectedRadioButtonIndex
            // counts all children. The two agree only while the radios come before any other child
            // of the panel.
            var radioButtons = caiduanGrid.Children.OfType<RadioButton>().ToList();

            if (radioindex >= 0 && radioindex < radioButtons.Count)
            {
                radioButtons[radioindex].IsChecked = true;
            }
            else
            {
                radioButtons[0].IsChecked = true;
            }

            return radioindex;
        }

        /// <summary>
        /// Index 0 selects the card combo's saved index and any other value the bill index, then
        /// commits it through GetselectedNameSetSelectedIndex.
        /// </summary>
        private void GetSetSelectedIndex(int radioindex, int cardIndex, int billIndex)
        {
            int startIndex;

            if (radioindex == 0)
            {
                startIndex = cardIndex;
            }
            else
            {
                startIndex = billIndex;
            }
            GetselectedNameSetSelectedIndex(startIndex);
        }
        #endregion

        #region SortDescription
        /// <summary>
        /// 设置排序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetAscendingOrDescendingID_Click(object sender, RoutedEventArgs e)
        {
            // Each sort handler sorts by its column, then shows only that column's arrow image and
            // hides the other two.
            SetAscendingOrDescending("id", idname);
            idname.Visibility = Visibility.Visible;
            Picname.Visibility = Visibility.Hidden;
            LastModified.Visibility = Visibility.Hidden;
        }

        private void SetAscendingOrDescendingPicname_Click(object sender, RoutedEventArgs e)
        {
            SetAscendingOrDescending("Picname", Picname);
            Picname.Visibility = Visibility.Visible;
            idname.Visibility = Visibility.Hidden;
            LastModified.Visibility = Visibility.Hidden;
        }

        private void SetAscendingOrDescendingLastModified_Click(object sender, RoutedEventArgs e)
        {
            SetAscendingOrDescending("LastModified", LastModified);
            LastModified.Visibility = Visibility.Visible;
            Picname.Visibility = Visibility.Hidden;
            idname.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// One direction is shared by all three columns. For example, sorting by id flips it to
        /// descending, and then clicking picture name flips it back to ascending rather than
        /// starting fresh.
        /// </summary>
        private ListSortDirection lastSortDirection = ListSortDirection.Ascending;

        private void SetAscendingOrDescending(string sortBy, Image image)
        {
            try
            {
                // Rank exactly 20 is refused with an upgrade message. Every other rank may sort.
                if (Data.Rank() == 20)
                {
                    MainClass.NotVipMsn(null, "级别不够，请选择具SVIP以上级别的套餐充值");
                    return;
                }

                // Each call flips the direction and swaps the arrow image: jiantou2.png marks
                // descending and jiantou.png ascending.
                if (lastSortDirection == ListSortDirection.Ascending)
                {
                    BitmapImage downBitmap = new BitmapImage(new Uri("Images/jiantou2.png", UriKind.Relative));
                    image.Source = downBitmap;
                    lastSortDirection = ListSortDirection.Descending;
                }
                else
                {
                    BitmapImage upBitmap = new BitmapImage(new Uri("Images/jiantou.png", UriKind.Relative));
                    image.Source = upBitmap;
                    lastSortDirection = ListSortDirection.Ascending;
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // The existing sort is cleared first, so the list is ordered by the last
                    // clicked column only.
                    lvMain.Items.SortDescriptions.Clear();
                    lvMain.Items.SortDescriptions.Add(new SortDescription(sortBy, lastSortDirection));
                }));
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("排序异常", ex));
            }
        }
        /// <summary>
        /// Reloads the current page of the card table. SQLiteCalss.CardDetailsWindow fills the view
        /// for _pageIndex and returns the total row count, from which the page index is clamped and
        /// the pager buttons updated.
        /// </summary>
        private void RefreshCardPage()
        {
            if (ocrCardlistView == null) return;
            _totalCount = SQLiteCalss.CardDetailsWindow(ocrCardlistView, datatj, _pageIndex, _pageSize);
            // The clamp runs after the page has been loaded. For example, page 4 with 45 rows at
            // 20 per page becomes page 3 for the label and for later navigation.
            if (_totalCount == 0) _pageIndex = 1;
            else if (_pageIndex > TotalPages) _pageIndex = TotalPages;
            UpdatePageButtons();
        }
        private void UpdatePageButtons()
        {
            // Runs on the UI thread so it can be called from OCR thread code paths. Missing pager
            // controls are logged instead of throwing.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (txtPageInfo == null || btnFirstPage == null || btnPrevPage == null ||
                        btnNextPage == null || btnLastPage == null)
                    {
                        MainClass.WriteLog("UpdatePageButtons: 分页控件为 null，检查 XAML 是否替换/重新生成");
                        return;
                    }
                    // On page 1 of 3, First and Prev are disabled and Next and Last enabled. On
                    // page 3 of 3 it is the reverse. With a single page all four are disabled.
                    txtPageInfo.Text = $"第 {_pageIndex}/{TotalPages} 页";
                    btnFirstPage.IsEnabled = _pageIndex > 1;
                    btnPrevPage.IsEnabled = _pageIndex > 1;
                    btnNextPage.IsEnabled = _pageIndex < TotalPages;
                    btnLastPage.IsEnabled = _pageIndex < TotalPages;
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("UpdatePageButtons 失败", ex));
                }
            });
        }
        private void BtnFirstPage_Click(object sender, RoutedEventArgs e)
        {
            // The navigation handlers return without reloading when already at the bound, so
            // repeated clicks at an edge do not query the database.
            if (_pageIndex <= 1) return;
            _pageIndex = 1;
            RefreshCardPage();
        }

        private void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_pageIndex <= 1) return;
            _pageIndex--;
            RefreshCardPage();
        }

        private void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_pageIndex >= TotalPages) return;
            _pageIndex++;
            RefreshCardPage();
        }

        private void BtnLastPage_Click(object sender, RoutedEventArgs e)
        {
            if (_pageIndex >= TotalPages) return;
            _pageIndex = TotalPages;
            RefreshCardPage();
        }

        /// <summary>
        /// 给外部用：导出前/修改后刷新当前页显示
        /// </summary>
        public static void RefreshMainCardPage()
        {
            // Lets other windows reset the main card table to page 1. It does nothing when the
            // application's main window is not a MainWindow, and errors are logged.
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (Application.Current.MainWindow is MainWindow win)
                    {
                        // Because this is a static method, it reaches the instance fields through
                        // the found window, on the UI thread through Invoke.
                        win._pageIndex = 1;
                        win.RefreshCardPage();
                    }
                });
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("RefreshMainCardPage 失败", ex));
            }
        }
        #endregion
    }
}
