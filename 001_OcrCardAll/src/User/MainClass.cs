/*
 * Brings files into a WPF OCR desktop tool and turns them into JPG images in a temporary OCR
 * folder, records them in SQLite and shows them as ImageItem rows in a ListView; it also handles
 * dialogs, logging, version and library checks, and exporting or clearing the card list. Files
 * arrive through OpenFile, Drop, Folder or ScanWia, pass the count limit in MsgMaxJpg, then go one
 * at a time through PicHandle, which sends them on to NotTif, Pic.FileToPic or
 * Pic.ConvertTiff2Jpeg; each converted image ends in AddImageItemToListView and
 * AddImageItemIfNotExists. Methods share state through Cache keys such as "filecount",
 * "sxThumPic", "isexcel" and "notmsn", and through two static counters. Most UI work goes through
 * Application.Current.Dispatcher.Invoke, which is synchronous, so a worker-thread caller waits
 * until the UI update is done. Errors go through GetErrLog, which returns an empty string for a
 * call chain it has already seen, so WriteLog writes each chain once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ImageMagick;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OcrCardAll.Properties;
using WIA;
using static OcrCardAll.User.Http2Web;

namespace OcrCardAll.User
{
    /// <summary>
    /// Holds only static members, so its counters and settings last for the whole process and every
    /// method is called without an instance.
    /// </summary>
    class MainClass
    {
        /// <summary>
        /// The open-dialog filter offers more extensions than PicHandle accepts; a file that passes
        /// the dialog but is in neither of PicHandle's lists, such as .ppt or .pptx, is rejected
        /// there with a message.
        /// </summary>
        public static string PicFilter = "图片/PDF/word/ppt|*.jpg;*.jpeg;*.png;*.heic;*.gif;*.bmp;*.tif;*.tiif;*.pdf;*.doc;*.docx;*.ppt;*.pptx";
        /// <summary>
        /// Lasts for the whole process; OcrRedMsn increments it on every qualifying submission but
        /// asks for confirmation only while the new value is below 3, so only the first two
        /// submissions prompt.
        /// </summary>
        public static int alieduction_count = 0;//ali合同提交识别次数
        /// <summary>
        /// Works like the counter above, but for the "xlsx_hb" format: OcrRedMsn increments it and
        /// asks for confirmation only on the first two qualifying submissions.
        /// </summary>
        public static int xlsx_hb_count = 0;//回单合并excel
        /// <summary>
        /// 在界面线程上执行
        /// </summary>
        internal static void hs(Action action) { var d = Application.Current?.Dispatcher; if (d == null || d.CheckAccess()) action(); else d.Invoke(action); }
        /// <summary>
        /// 使用扫描仪获取图像
        /// </summary>
        public static void ScanWia(ListView lvMain, ProgressBar pb, TextBlock countTxt, Button ocrdj)
        {
            // Gets one page from a WIA scanner through the system dialog, saves it as a JPG in the
            // temporary OCR folder and passes it to PicHandle as item 1 of 1, which sets the
            // progress bar to 100. Every failure, including the user cancelling, ends in the catch
            // below.
            try
            {
                // The folder must exist before SaveFile writes the scanned image into it.
                Pic.CreateFolder(Data.JmOcrFileLs());
                //使用WIA从扫描仪扫描图像
                string WiapicName = Path.Combine(Data.JmOcrFileLs(), Data.Sjint() + ".jpg"); ;

                ImageFile WiaImageFile = null;
                CommonDialogClass wiaCommonDialog = new CommonDialogClass();
                // ShowAcquireImage shows the scanner dialog and blocks until it closes. It asks
                // for a scanner device, text intent and maximum-quality bias, and passes the three
                // trailing flags straight through.
                WiaImageFile = wiaCommonDialog.ShowAcquireImage(
                    WiaDeviceType.ScannerDeviceType,
                    WiaImageIntent.TextIntent,
                    WiaImageBias.MaximizeQuality,
                    "{00000000-0000-0000-0000-000000000000}",
                    true,
                    true,
                    false);
                // A null result means no image was acquired, so neither the list nor the button
                // caption changes.
                if (WiaImageFile != null)
                {
                    WiaImageFile.SaveFile(WiapicName);
                    // Both calls go through hs, so they run on the UI thread even when the scan
                    // started on a worker thread. The recognition button then gets its default
                    // caption back.
                    hs(new Action(() => PicHandle(1, lvMain, pb, countTxt, WiapicName, 1)));
                    hs(new Action(() => ocrdj.Content = "一键识别"));
                }

            }
            catch (Exception exx)
            {
                Console.WriteLine("ex: " + exx?.ToString());
                // Cancelling, an unsupported device and a missing device all arrive here as
                // exceptions, so the user always sees the generic text followed by the exception
                // message.
                hs(new Action(() => MainClass.NotVipMsn(pb, "用户取消或扫描仪不支持或未连接!" + exx.Message)));
                // An exception whose message carries this HRESULT text is shown but not logged.
                // All others go to GetErrLog, which itself drops repeats of the same call chain.
                if (!exx.Message.Contains("HRESULT:0x80210015"))
                {
                    MainClass.WriteLog(MainClass.GetErrLog("", exx));
                }
            }
        }
        /// <summary>
        /// 添加图片，单张或多张
        /// </summary>
        /// <param name="lvMain"></param>
        public static void OpenFile(ListView lvMain, ProgressBar pb, TextBlock countTxt)
        {
            // Lets the user pick several files, checks the count against the rank limits, then
            // runs each file through PicHandle in order on the calling thread before refreshing
            // the recognition controls. Cancelling the dialog only hides the progress controls.
            try
            {
                int number = 0;
                OpenFileDialog openFileDialog = new OpenFileDialog();
                //打开多个文件，适用于图片格式
                openFileDialog.Multiselect = true;
                openFileDialog.Filter = PicFilter;
                if (openFileDialog.ShowDialog() == true)
                {
                    number = openFileDialog.FileNames.Length;
                    if (number < 1) { InfoMsn("没有图片被添加"); return; }
                    // MsgMaxJpg shows its own message and returns false when the selection, or the
                    // number of files already in the OCR folder, is over the limit for the user's
                    // rank. Nothing is added in that case.
                    if (!MsgMaxJpg(number, pb)) return;
                    countTxt.Visibility = Visibility.Visible;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        countTxt.Text = "正在处理，请稍候...";
                    }));
                    // Each file is processed fully before the next one starts. PicHandle sets the
                    // bar to i*100/number, so with 4 files it reads 0, 25, 50 and 75, and it is
                    // hidden at the end.
                    for (int i = 0; i < number; i++)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            countTxt.Text = "正在处理第 " + i + " 张图片";
                        }));
                        PicHandle(i, lvMain, pb, countTxt, openFileDialog.FileNames[i], number);
                    }
                    // OcrTaskManager.UpdateOcrUi is called once after the batch with these two
                    // captions, not once per file.
                    OcrTaskManager.UpdateOcrUi(lvMain, "页数", "一键识别");
                    openFileDialog = null;
                    // Forces a full collection after the batch, because PicHandle's conversions
                    // allocate large image objects.
                    GC.Collect();
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pb.Visibility = Visibility.Hidden;
                        countTxt.Visibility = Visibility.Hidden;
                    }));
                }
            }
            catch (Exception ex) { MainClass.ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
            // Runs after a finished batch, after a cancelled dialog and after a caught exception;
            // the two early returns for an empty or over-limit selection skip it.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                pb.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Handles a drag-and-drop of files and folders. Each dropped folder counts as one entry in
        /// the limit check and is then expanded by Folder, which checks its own file count again.
        /// </summary>
        public static void Drop(ListView lvMain, ProgressBar pb, TextBlock countTxt, object sender, DragEventArgs e)
        {
            string physicalPath = "Drop";
            try
            {
                int number = 0;
                // A drag that carries no file list, for example plain text, is ignored apart from
                // hiding the progress bar.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pb.Visibility = Visibility.Hidden;
                    }));
                    return;
                }

                // The FileDrop payload is an array of full paths; its length, with every folder
                // counted as a single entry, is what MsgMaxJpg checks here.
                number = ((object[])e.Data.GetData(DataFormats.FileDrop)).Length;
                if (number < 1) { InfoMsn("没有图片被添加"); return; }
                if (!MsgMaxJpg(number, pb)) return;

                // countTxt is set directly here, not through the dispatcher, so Drop must run on
                // the UI thread, as a drag-and-drop handler does.
                countTxt.Visibility = Visibility.Visible;
                countTxt.Text = "正在处理，请稍候...";
                for (int i = 0; i < number; i++)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        countTxt.Text = "正在处理第 " + i + " 张图片";
                    }));
                    // The payload is read again on each pass; entry i can be a file or a folder.
                    physicalPath = ((object[])e.Data.GetData(DataFormats.FileDrop)).GetValue(i).ToString();
                    FileInfo file = new FileInfo(physicalPath);
                    // A folder goes to Folder, which lists its files recursively and applies the
                    // limit to that list. A plain file goes to PicHandle, with the dropped-entry
                    // count as the total for the progress bar.
                    if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        Folder(lvMain, pb, countTxt, physicalPath);
                    }
                    else
                    {
                        PicHandle(i, lvMain, pb, countTxt, physicalPath, number);
                    }
                }

                OcrTaskManager.UpdateOcrUi(lvMain, "页数", "一键识别");
            }
            catch (Exception ex) { MainClass.ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                pb.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// 添加文件夹
        /// </summary>
        /// <param name="lvMain"></param>
        public static void OpenFolder(ListView lvMain, ProgressBar pb, TextBlock countTxt)
        {
            int number = 0;
            CommonOpenFileDialog dialog = null;
            try
            {
                // IsFolderPicker makes the Code Pack dialog return a folder instead of a file.
                dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                CommonFileDialogResult result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    // Folder does the listing, the limit check and the per-file processing. It
                    // returns 0 when the folder is empty or over the limit, and the branch below
                    // then shows the waiting text and hides the bar.
                    number = Folder(lvMain, pb, countTxt, dialog.FileName);
                    if (number < 1)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            countTxt.Visibility = Visibility.Visible;
                            countTxt.Text = "正在处理，请稍候...";
                            pb.Visibility = Visibility.Hidden;
                        }));
                    }
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => pb.Visibility = Visibility.Hidden));
                }

            }
            catch (Exception ex) { MainClass.ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
        }

        /// <summary>
        /// Lists every file under the folder, including subfolders, checks the count with
        /// MsgMaxJpg, then passes each path to PicHandle in listing order. Returns the number of
        /// files found, or 0 when the folder is empty or over the limit. The listing runs outside
        /// the try, so an exception from it, such as an unreadable subfolder, reaches the caller;
        /// OpenFolder and Drop catch it in their own handlers.
        /// </summary>
        public static int Folder(ListView lvMain, ProgressBar pb, TextBlock countTxt, string folder)
        {
            // 获取文件夹中所有的子文件夹和文件
            string[] filePaths = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);
            int number = 0;
            try
            {
                // 计算文件数量
                number = filePaths.Length;
                // Every file is counted whatever its extension; files PicHandle does not support
                // are rejected one at a time inside it.
                if (number < 1) { InfoMsn("没有图片被添加"); return 0; }
                if (!MsgMaxJpg(number, pb)) return 0;

                for (var i = 0; i < number; i++)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        countTxt.Text = "正在处理第 " + i + " 张图片";
                    }));
                    // The whole folder's count is the total, so the bar stays in proportion across
                    // the folder: file index 3 of 10 sets it to 30.
                    PicHandle(i, lvMain, pb, countTxt, filePaths[i], filePaths.Length);
                }
                OcrTaskManager.UpdateOcrUi(lvMain, "页数", "一键识别");
            }
            catch (Exception ex) { MainClass.ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                pb.Visibility = Visibility.Hidden;
            }));

            // Returns the listed count even when some PicHandle calls failed, because PicHandle
            // handles its own exceptions.
            return number;
        }

        //缩短文件名
        public static string RenameFile(string filePath, ProgressBar pb)
        {
            // Shortens a long name by copying the file beside the original under a new name: the
            // first 30 characters of the bare name plus the login id, keeping the extension. A
            // bare name of 40 characters therefore gives "<first 30 chars><loginid>.pdf" for a
            // PDF. Bare names shorter than 36 characters return the path unchanged.
            try
            {
                // 获取目录和不带扩展名的文件名
                string FileName = Path.GetDirectoryName(filePath);
                string Extension = Path.GetFileNameWithoutExtension(filePath);
                string FileFoatName = "";
                string newFilePath = "";
                if (Extension.Length >= 36)
                {
                    FileFoatName = Extension.Substring(0, 30) + QQIdea.GetLoginid();
                    newFilePath = Path.Combine(FileName, FileFoatName + Path.GetExtension(filePath));
                    // File.Copy does not overwrite, so if a copy with this name already exists the
                    // catch below shows the shorten-name message and the original path is
                    // returned.
                    File.Copy(filePath, newFilePath);
                    return newFilePath;
                }
                else
                {
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                WriteLog(GetErrLog(filePath, ex));
                MainClass.NotVipMsn(pb, "文件名过长，缩短文件名失败，请自行将文件名缩短至70个字以内！");
                return filePath;
            }
        }

        /// <summary>
        /// 处理图片
        /// </summary>
        /// <param name="i">序号</param>
        /// <param name="lvMain">图片列表</param>
        /// <param name="pb">进度条</param>
        /// <param name="countTxt">处理进度文字</param>
        /// <param name="pathString">文件路径</param>
        /// <param name="count">图片总数</param>
        public static void PicHandle(int i, ListView lvMain, ProgressBar pb, TextBlock countTxt, string pathString, int count)
        {
            // Main entry for a single file. It checks the controls, runs the library check,
            // shortens very long paths, caches the name-to-path mapping, rejects unsupported
            // extensions and moves the progress bar. PDFs and Word files then go to Pic.FileToPic,
            // TIFFs to Pic.ConvertTiff2Jpeg and other images to NotTif. Exceptions are only
            // printed to the console, so one failing file does not stop the caller's loop.
            try
            {
                // When any control is null, the user is told, the nulls are logged and the file is
                // skipped, instead of an exception being thrown.
                if (pb == null || countTxt == null || lvMain == null)
                {
                    InfoMsn("添加图片失败，请关闭杀软及防火墙重启程序或联系我们");
                    string msnlog = "pb:" + pb + " | countTxt:" + countTxt + " | lvMain:" + lvMain;
                    WriteLog(msnlog + ", pb,tb,grid为空");
                    return;
                }
                // UpdateDll runs for every file, so a missing library is found before a conversion
                // needs it. It can end the process if the user accepts a reinstall.
                UpdateDll();
                int pathlength = pathString.Length;
                // Only paths longer than 150 characters are passed on; RenameFile also requires
                // the bare file name to be at least 36 characters before it makes a copy.
                if (pathlength > 150) pathString = RenameFile(pathString, pb);

                Pic.CreateFolder(Data.JmOcrFileLs());
                FileInfo myjpg = new FileInfo(pathString);
                string fName = Http2Web.RemoveJpgSymbol(pathString);        //去默认文件名中.jpg后缀
                string fileName = Path.GetFileNameWithoutExtension(fName);  //获取不带后缀的文件名
                fileName = Path.GetFileNameWithoutExtension(fileName);      //没有后缀的文件名
                string fExten = Path.GetExtension(pathString).ToLower();    //后缀
                // IsAddJpg later looks up a short name in this way to tell whether a file has been
                // added; the URL-encoded name with "_path" added is a second key that points to
                // the same path.
                Cache.AddCache(fileName, pathString);                       //缓存文件名及对应文件的路径
                fileName = HttpUtility.UrlEncode(fileName, System.Text.Encoding.UTF8);
                Cache.UpdateContent(fileName + "_path", pathString);        //缓存文件名及对应文件的路径
                // The extension was lowered, so "SCAN.PDF" is handled like "scan.pdf". Extensions
                // in neither list stop at the check below, which hides the bar and returns.
                bool isPdf_doc = (fExten == ".pdf" || fExten == ".doc" || fExten == ".docx");
                bool isjpg_tif = (fExten == ".jpg" || fExten == ".jpeg" || fExten == ".heic" || fExten == ".png" || fExten == ".gif" || fExten == ".bmp" || fExten == ".tif");
                if (!isPdf_doc && !isjpg_tif)
                {
                    InfoMsn("文件格式不支持，仅支持：图片/PDF/word！"); Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pb.Visibility = Visibility.Hidden;
                    }));
                    return; //如果是支持的图片格式或.pdf,继续执行
                }

                double value = 0;
                // The value is computed inside the dispatcher call and applied through the bar's
                // own dispatcher at Background priority; i = 1 and count = 2 give 50.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    pb.Visibility = Visibility.Visible;
                    value = (i * 100.0) / count;// 进度条当前值
                    pb.Dispatcher.Invoke(DispatcherPriority.Background, new Action<DependencyProperty, object>(pb.SetValue), ProgressBar.ValueProperty, value);
                }));

                if (isPdf_doc)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pb.Visibility = Visibility.Visible;
                    }));
                    // Pic.FileToPic converts PDF and Word files; the list and both progress
                    // controls are passed on to it.
                    Pic.FileToPic(lvMain, pathString, Path.Combine(Data.JmOcrFileLs(), fName), pb, countTxt);
                }
                else
                {
                    // A full collection is forced before a new image is decoded, because image
                    // objects can be large.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    if (fExten != ".tif")
                    {
                        string tmpImgPath = NotTif(lvMain, pb, countTxt, pathString, fExten, fName);
                        // "filecount" = "1" allows a name made only of digits to become a row's
                        // sort id, in LoadImagesFromFolde and AddImageItemToListView, while the
                        // value is below 2. It is set after NotTif has already added its rows, so
                        // it affects later list builds.
                        Cache.UpdateContent("filecount", "1");
                        // NotTif returns "" on failure or when no thumbnail was made, so only a
                        // converted image gets the narrow-image check.
                        if (tmpImgPath.Length > 5)
                        {
                            PicTooNarrow(tmpImgPath, false);
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // TIFF files go to their own converter, which receives the list and
                        // progress controls in the same way.
                        Pic.ConvertTiff2Jpeg(lvMain, pb, countTxt, pathString);
                    }
                }

            }
            catch (Exception ex) { MainClass.ExMsnStr(ex.ToString()); }
        }

        // 列出图片
        public static int LoadImagesFromFolde(ListView lvMain, TextBlock countTxt)
        {
            // Rebuilds the list from SQLite. Records matching the (false, 0) filter are deleted
            // first, the remaining unrecognised image paths are made into pending rows, and the
            // rows are added, sorted and counted in a single dispatcher call. Returns the number
            // of rows added, or 0 for a null list or an error.
            try
            {
                if (lvMain == null) return 0;
                SQLiteCalss.DeleteRecordsByStatus(false, 0);
                // 从SQLite数据库中查询所有未识别的图片
                List<String> imgPaths = SQLiteCalss.GetUnrecognizedImagePaths();
                // Items.Clear runs on the calling thread, unlike the additions below, so the
                // caller must already be on the list's thread.
                lvMain.Items.Clear();
                var itemsToAdd = new List<object>(); // 临时存储要添加的

                foreach (string imgPath in imgPaths)
                {
                    FileInfo file = new FileInfo(imgPath);
                    string picname = file.Name;
                    // The sort id defaults to the page number that Pic.FilePage reads from the
                    // name. It is replaced by the name itself when that name is a whole integer
                    // and the cached "filecount" is set and below 2; for "12.jpg" with filecount
                    // "1" the id becomes 12.
                    int id = Pic.FilePage(picname);
                    string upid = MainClass.ListPicName(picname)[0];
                    string fileock = Cache.GetCache("filecount");
                    int filecount = Data.DataStingToint(fileock);
                    if (int.TryParse(upid, out int result) && fileock != "" && filecount < 2) { id = result; }
                    // The modification time stored in the record is used first; the file's
                    // last-write time is used when the record has none or the value does not parse
                    // as a date.
                    object value = SQLiteCalss.GetFieldValue("ModifiedTime", "ocrjpgPath", imgPath);
                    DateTime LastModified;

                    if (value != null && DateTime.TryParse(value.ToString(), out DateTime dateTimeValue))
                    {
                        LastModified = dateTimeValue; // 将DateTime对象存储到LastModified
                    }
                    else
                    {
                        LastModified = file.LastWriteTime; // 使用文件的最后修改时间
                    }
                    // The record's Id column becomes the row's Pid.
                    object PID2 = SQLiteCalss.GetFieldValue("Id", "ocrjpgPath", imgPath);

                    itemsToAdd.Add(new ImageItem
                    {
                        Pid = Data.DataStingToint(PID2.ToString()),
                        id = id,
                        FileName = picname,
                        Picname = upid,
                        Path = file.FullName,
                        Creationtime = file.CreationTime,
                        DelFile = "删除",
                        LastModified = LastModified,
                        Value = 0, //读取条0，进度条
                        Ocrzt = "待识别",
                    });
                }

                // All rows are built first and added in a single Invoke, so the UI thread is
                // entered once rather than once per file.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    foreach (var item in itemsToAdd)
                    {
                        lvMain.Items.Add(item);
                    }

                    // id is added first, so it is the main sort key and Picname orders only rows
                    // with equal ids. SortListView adds to the existing sort descriptions rather
                    // than replacing them.
                    SortListView(lvMain, "id", ListSortDirection.Ascending);
                    SortListView(lvMain, "Picname", ListSortDirection.Ascending);
                    countTxt.Text = "待识别图片数量:" + itemsToAdd.Count.ToString() + "张";
                }));

                return itemsToAdd.Count;
            }
            catch (Exception ex)
            {
                Console.WriteLine("LoadImagesFromFolde: " + ex.Message);
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
            return 0;
        }

        /// <summary>
        /// 根据值自动判断SQL语句是否加引号，用于生成SQL插入语句
        /// </summary>
        /// <param name="fileName">图片名称，为整型将不加引号</param>
        /// <returns></returns>
        public static object GetFileNameValue(string fileName)
        {
            // Returns an int for text that int.TryParse accepts, such as "12" or "-5", and the
            // original string for "12a" or "scan", so a caller building SQL can leave integers
            // unquoted.
            try
            {
                if (int.TryParse(fileName, out int intValue))
                {
                    return intValue;
                }
                else
                {
                    return fileName;
                }
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); return fileName; }
        }

        /// <summary>
        /// OCR上传OSS进度条
        /// </summary>
        /// <param name="lv">页面列表名称</param>
        /// <param name="progress">进度</param>
        /// <param name="ossurl">oss地址</param>
        public static void UpListProgress(ListView lv, int progress, string ossurl)
        {
            // Sets the progress of the first row whose Ossjpg equals the address and stops there;
            // later rows with the same address are not touched, and an unknown address changes
            // nothing. The list is walked on the calling thread and only the assignment is
            // dispatched.
            foreach (ImageItem item in lv.Items)
            {
                if (item.Ossjpg == ossurl)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        item.Value = progress;
                    }));
                    break;
                }
            }
        }
        /// <summary>
        /// 根据图片路径查找OCR临时原图目录并更新
        /// </summary>
        /// <param name="lv">列表页面名</param>
        /// <param name="ossjpg">oss缩略图地址</param>
        /// <param name="pathname">图片路径名</param>
        public static void UpListJOssjpg(ListView lv, string ossjpg, string pathname)
        {
            // Matches a row by its Path, the OCR image path, and stores the uploaded thumbnail
            // address on the first match; UpListProgress then finds the row by that address.
            foreach (ImageItem item in lv.Items)
            {
                if (item.Path == pathname)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        item.Ossjpg = ossjpg;
                    }));
                    break;
                }
            }
        }
        /// <summary>
        /// 添加文件成功后添加数据到表格
        /// </summary>
        /// <param name="lvMain">表格名称</param>
        /// <param name="pathString">原图片地址</param>
        /// <param name="ocrjpgPath"></param>
        /// <param name="countTxt">数量文本控件名</param>
        public static void AddImageItemToListView(ListView lvMain, string pathString, string ocrjpgPath, TextBlock countTxt)
        {
            // Builds a single row for a converted image and passes it to AddImageItemIfNotExists.
            // pathString is the source file, whose name and write time go into the row; ocrjpgPath
            // is the converted image and becomes the row's Path.
            FileInfo file = new FileInfo(pathString);
            string picname = file.Name;
            string oldname = file.LastWriteTime.ToString();
            string fileName = Path.GetFileNameWithoutExtension(picname);
            int id = Pic.FilePage(picname);
            string upid = MainClass.ListPicName(picname)[0];
            string fileock = Cache.GetCache("filecount");
            int filecount = Data.DataStingToint(fileock);
            if (int.TryParse(upid, out int result) && fileock != "" && filecount < 2) { id = result; }
            string pidName = Path.GetFileNameWithoutExtension(ocrjpgPath);
            // The final sort id is taken from the digits at the end of the converted file's name:
            // "scan.tif3" gives 3, while "scan0" gives 0, which is raised to 1 below.
            int i = pidName.Length - 1;
            while (i >= 0 && char.IsDigit(pidName[i]))
                i--;
            string result2 = pidName.Substring(i + 1);
            id = Data.DataStingToint(result2);
            if (id < 1) { id = 1; }
            DateTime LastModified = file.LastWriteTime;
            object value = SQLiteCalss.GetFieldValue("ModifiedTime", "ocrjpgPath", ocrjpgPath);

            // Nothing is added when the converted file is missing, so a failed conversion leaves
            // no row.
            if (ocrjpgPath == null || ocrjpgPath == "" || !File.Exists(ocrjpgPath)) { return; }
            // GetOrCreateOcrStatus is given the id, both paths, the extension, the name and the
            // time, and returns a state. State 1 makes a finished row at 100; any other value
            // makes a pending row at 0.
            var state = SQLiteCalss.GetOrCreateOcrStatus(id, pathString, ocrjpgPath, Path.GetExtension(picname), fileName, file.LastWriteTime.ToString());
            object PID = SQLiteCalss.GetFieldValue("Id", "ocrjpgPath", ocrjpgPath);
            string PID2;
            // A missing record gives Pid 0.
            if (PID == null) { PID2 = "0"; } else { PID2 = PID.ToString(); }
            int Pid = Data.DataStingToint(PID2);
            string ocrzt;
            string delfile;
            double value2;
            if (state == 1)
            {
                ocrzt = "完成";
                delfile = "删除";
                value2 = 100;
            }
            else
            {
                ocrzt = "待识别";
                delfile = "删除";
                value2 = 0;
            }
            var newItem = new ImageItem
            {
                Pid = Pid,  //ID
                id = id,  //排序编号
                FileName = picname,         //文件名具后缀
                Picname = upid,             //不带后缀的文件名
                Path = ocrjpgPath,          //OCR图片路径
                Creationtime = file.LastWriteTime,   //文件修改时间
                DelFile = delfile,          //删除文件字样
                LastModified = file.LastWriteTime,  //文件修改时间
                Value = value2,                 //进度
                Ossjpg = "",
                Ocrzt = ocrzt,     //识别状态
            };

            MainClass.AddImageItemIfNotExists(lvMain, newItem, countTxt);
        }

        /// <summary>
        /// 检查列表中是否已存在当前项目，如果存在则不重复添加
        /// </summary>
        /// <param name="lvMain"></param>
        /// <param name="newItem"></param>
        public static void AddImageItemIfNotExists(ListView lvMain, ImageItem newItem, TextBlock countTxt)
        {
            // Both null checks return without a message. countTxt is not checked, and it is used
            // inside the dispatcher call.
            if (lvMain == null || newItem == null) return;

            // 使用 Invoke 确保在主线程中更新 ListView
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 检查列表中是否已存在当前项目
                bool exists = lvMain.Items.Cast<ImageItem>().Any(item => item.Path == newItem.Path);

                // 如果不存在，则添加新项目
                if (!exists)
                {
                    // Rows are unique by Path: adding the same converted image twice keeps one
                    // row, while the counter, the sort and the button still refresh.
                    lvMain.Items.Add(newItem);
                }

                // 更新计数文本
                countTxt.Text = "待识别图片数量:" + lvMain.Items.Count.ToString() + "张";
                // The counter above shows every row in the list, finished ones included.
                SortListView(lvMain, "id", ListSortDirection.Ascending);
                SortListView(lvMain, "Picname", ListSortDirection.Ascending);
                // This caption is shown while rows are being added; OpenFile, Drop and Folder call
                // UpdateOcrUi again with their own caption when the batch ends.
                OcrTaskManager.UpdateOcrUi(lvMain, "页数", "优化中..");
            });
        }

        /// <summary>
        /// 查看单张图片
        /// </summary>
        /// <param name="lvMain"></param>
        /// <param name="sender"></param>
        public static string[] GetPicDataRow(ListView lvMain, object sender)
        {
            // Selects the row behind a clicked TextBlock and returns its fields. Returns null when
            // the list or sender is null, nothing ends up selected, the row is not an ImageItem,
            // or an exception occurs.
            string[] picDataRow = null;
            if (lvMain == null || sender == null)
            {
                return null;
            }
            // A sender that is not a TextBlock makes the cast yield null and the DataContext
            // access throw; the catch below treats this as a click error.
            try
            {
                // 设置ListView的选中项为点击的行内容
                lvMain.SelectedItem = (sender as TextBlock).DataContext;

                // 检查是否有选中项
                if (lvMain.SelectedItem == null)
                {
                    return null;
                }

                string picpathname;
                string picname;
                string ocrzt;
                string picid;
                string picerrmsn;
                if (lvMain.SelectedItem is ImageItem selectedRow)
                {
                    // 获取选中行的特定列数据
                    picpathname = selectedRow.Path;
                    picname = selectedRow.FileName;
                    ocrzt = selectedRow.Ocrzt;
                    picid = selectedRow.id.ToString();
                    picerrmsn = selectedRow.ErrorMessage;
                    string ossjpg = selectedRow.Ossjpg;
                    // The array order is file name, OCR path, status, sort id, error message,
                    // thumbnail address; the path is also cached under "picpathname" for other
                    // code to read.
                    picDataRow = new string[] { picname, picpathname, ocrzt, picid, picerrmsn, ossjpg };
                    // 将列数据存储在Cache中，供其他部分使用
                    Cache.UpdateContent("picpathname", picpathname);
                }
                else
                {
                    InfoMsn("没点中，请重点");
                }

            }
            catch (Exception ex)
            {
                InfoMsn("点击异常，请放慢点击速度！");
                WriteLog(GetErrLog(lvMain.ToString(), ex));
            }

            return picDataRow;
        }

        /// <summary>
        /// 读取缓存中的数字及日期开关
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, bool> GetCacheLbool()
        {
            // Reads the "isnum" and "isdate" switches from the cache as booleans; an empty value
            // counts as false.
            Dictionary<string, bool> dic = new Dictionary<string, bool>();
            bool pin = false;
            bool isDate = false;
            string isnumS = "";
            string isdateS = "";

            string txt = Cache.GetCache("format");
            int v = Data.DataStingToint(Cache.GetCache("picCount"));
            string fileExtension = Cache.GetCache("Extension");

            try
            {
                isnumS = Cache.GetCache("isnum");
                isdateS = Cache.GetCache("isdate");
                // bool.Parse accepts only "true" or "false" (any case). Any other text throws
                // before either key is added, so after the catch logs it the dictionary is empty;
                // callers should not index it without checking.
                if (isnumS == "")
                {
                    pin = false;
                }
                else
                {
                    pin = bool.Parse(isnumS);
                }
                if (isdateS == "")
                {
                    isDate = false;
                }
                else
                {
                    isDate = bool.Parse(isdateS);
                }
                dic.Add("isnum", pin);
                dic.Add("isdate", isDate);
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            return dic;
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="strLog"></param>
        public static void WriteLog(string strLog)
        {
            // Messages under 3 characters are dropped. This skips the empty string that GetErrLog
            // returns for a call chain it has already logged.
            if (strLog.Length < 3) { return; }
            try
            {
                string userId = Data.Mkey().ToString();
                // Namespace-like prefixes are removed to shorten the class names in the log line.
                if (strLog.Contains("ocr_beldarex.")) strLog = Regex.Replace(strLog, "ocr_beldarex.", "");
                if (strLog.Contains("User.")) strLog = Regex.Replace(strLog, "User.", "");
                string docPath = Data.JmOcrSavePath()[0];
                // One folder per month and one file per day: "<save
                // path>\log\OperationLog\yyyyMM\logdd.log".
                string createlogPath = docPath + "\\log\\OperationLog\\" + DateTime.Now.ToString("yyyyMM");
                string logPath = "log" + DateTime.Now.ToString("dd") + ".log";
                logPath = createlogPath + "\\" + logPath;
                if (!Directory.Exists(createlogPath))
                {
                    Directory.CreateDirectory(createlogPath);
                }
                // Only the first line is kept and carriage returns are replaced, so a full
                // exception text with its stack trace becomes a single timestamped line.
                string[] strLogs = Regex.Split(strLog, "\n");
                string strLogNew = strLogs[0];
                strLogNew = strLogNew.Replace("\n", " ");
                strLogNew = strLogNew.Replace("\r", " ");
                strLogNew = strLogNew.Replace("\r\n", " ");
                strLogNew = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---" + strLogNew;
                WriteText(logPath, strLogNew);
                // The same line is also posted with the user key. Only WebException is caught
                // here, so an error while building the path or creating the folder reaches the
                // caller.
                Http2Web.ErrLogPost(userId, strLogNew);
            }
            catch (WebException) { }
        }
        /// <summary>
        /// 写入文本
        /// </summary>
        /// <param name="sFileName"></param>
        /// <param name="str"></param>
        /// <param name="ansi"></param>
        /// <param name="newstr"></param>
        /// <returns></returns>
        public static bool WriteText(string sFileName, string str, bool ansi = false, bool newstr = false)
        {
            // Writes str as one line. newstr = true creates or truncates the file; otherwise the
            // text is appended. ansi selects the system default code page instead of UTF-8.
            // Returns true once written, and false after logging a failure.
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(sFileName, (newstr ? FileMode.Create : FileMode.Append), System.IO.FileAccess.Write))
                {
                    using (StreamWriter sw = ansi ? new StreamWriter(fs, Encoding.Default) : new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw.WriteLine(str);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("WriteText_ex:" + ex?.ToString());
                WriteLog(GetErrLog(sFileName, ex));
            }
            return false;
        }

        /// <summary>
        /// 创建文本
        /// </summary>
        /// <param name="sFileName"></param>
        /// <param name="str"></param>
        public static void WriteTextCreate(string sFileName, string str)
        {
            try
            {
                // The file is deleted and then created again, so it ends up holding only str and a
                // line break; the share flags let other handles read or write while it is open.
                Pic.DeleteFile(sFileName);
                //创建写入流
                using (System.IO.FileStream fs = new System.IO.FileStream(sFileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    //写入信息
                    sw.WriteLine(str);
                }
            }
            catch (Exception ex) { WriteLog(GetErrLog(sFileName, ex)); }
        }

        /// <summary>
        /// 显示会员充值界面
        /// </summary>
        /// <param name="DialogResult"></param>
        public static void BuyWin(bool? DialogResult)
        {
            // Opens the purchase window modally on the UI thread and blocks until it closes.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Buy signWin = new Buy();
                signWin.ShowDialog();
                DialogResult = true;
            }));
        }
        /// <summary>
        /// 金币不足时提示充值
        /// </summary>
        public static bool MoneyNotBuy()
        {

            // The second field of the user info parsed from the cookie is read as the coin
            // balance. Below 2, the purchase prompt opens and false is returned. A non-numeric
            // field throws out of the method, which has no catch.
            string[] ifo = GetCookie.UserIfoArray(Data.Cookie());
            int mmm = int.Parse(ifo[1]);
            if (mmm < 2)
            {
                string msg = "金币不足，是否充值？";
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Msn msn = new Msn("buy", msg);
                    msn.ShowDialog();
                }));
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// 获取当前时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            // Epoch milliseconds currently have 13 digits, so keeping the first 10 gives whole
            // seconds: 1234567890123 becomes "1234567890".
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds).ToString().Substring(0, 10);
        }

        #region 更新

        /// <summary>
        /// 更新处理
        /// </summary>
        /// <returns></returns>
        public static bool UpdateSoft()
        {
            // Reads the server's setup info, warns when the local clock is off, and offers an
            // update when "isup" is "true". Returns false when there is no update, the updater is
            // missing or the user declines; returns true after the user accepts, unless the
            // updater starts and the process exits.
            string soft = GetCookie.Setuptime();
            string Updatemsg = JsonToStr(soft, "UpdateStr");
            string ver = JsonToStr(soft, "isup");
            string ifo = "检测到有新版本,是否现在升级?\r" + Updatemsg;

            // The server time is the text between "webtime=" and the next comma.
            string webtime = Http2Web.GetValue(soft, "webtime=", ",");
            if (!IsLocalTimestampOk(webtime))
            {
                InfoMsn("电脑日期与时间不正确，可能会造成程序异常。");
            }

            if (ver == "true")
            {
                if (!File.Exists(Path.Combine(Data.ExePath, Data.AutoUpdater)))
                {
                    InfoMsn("缺少升级程序，请重新下载安装！");
                    OpenUrl(Data.dowmcounturl);
                    return false;
                }
                else
                {
                    System.Nullable<bool> dr = ChoiceMsn(null, "Choice", ifo);
                    // The prompt contains "重新安装" only when the server's update text does. In that
                    // case declining opens the download page and exits instead of returning false.
                    if (dr == false && ifo.Contains("重新安装"))
                    {
                        OpenUrl(Data.dowmcounturl);
                        Environment.Exit(0);
                    }
                    if (dr == false && !ifo.Contains("重新安装"))
                    {
                        return false;
                    }
                    else
                    {
                        // 调用方法使用
                        if (CheckUpdateAndLaunch())
                        {
                            // The process exits only when the updater actually started. If
                            // starting it failed, the method still returns true and the program
                            // keeps running.
                            Environment.Exit(0); // 只有在成功启动更新程序后退出当前程序
                        }
                        return true;
                    }
                }
            }
            else return false;
        }

        /// <summary>
        /// Starts the updater through the shell with two quoted arguments, the remote update
        /// address and the full path of the current executable, so paths with spaces stay single
        /// arguments. It does not wait for the updater. Returns false when the updater file is
        /// absent or starting it throws.
        /// </summary>
        private static bool CheckUpdateAndLaunch()
        {
            try
            {
                // 构造更新程序路径
                string updaterPath = Path.Combine(Data.ExePath, Data.AutoUpdater);
                // 构造当前可执行文件路径（包含文件名）
                string currentExe = Path.Combine(Data.ExePath, Data.opnefileName);
                // 更新基础URL
                string updateBaseUrl = Data.UpUrl + Data.Upname;

                // 确保更新程序存在
                if (!File.Exists(updaterPath))
                {

                    return false;
                }

                // 指定更新程序的执行参数
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    // 传递两个参数：远程URL和当前exe文件名
                    Arguments = $"\"{updateBaseUrl}\" \"{currentExe}\"",
                    UseShellExecute = true // 使用shell执行
                };

                // 启动更新程序，不等待结果
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("检查更新失败：" + ex.Message);
                return false; // 失败时不退出当前程序
            }
        }
        // 比较版本号的方法
        private static int CompareVersion(string version1, string version2)
        {
            // 分割版本号为各个部分
            string[] parts1 = version1.Split('.');
            string[] parts2 = version2.Split('.');

            // 确保每个部分存在，不足的用0填充
            int maxParts = Math.Max(parts1.Length, parts2.Length);
            for (int i = 0; i < maxParts; i++)
            {
                int v1Part = (i < parts1.Length && int.TryParse(parts1[i], out int result1)) ? result1 : 0;
                int v2Part = (i < parts2.Length && int.TryParse(parts2[i], out int result2)) ? result2 : 0;

                if (v1Part != v2Part)
                    return v1Part - v2Part; // 返回差值，方便比较
            }
            return 0; // 版本相等
        }

        /// <summary>
        /// 指定本地电脑时间是否正确
        /// </summary>
        /// <param name="webtime">时间戳，与网络时间差超过600表示电脑时间不正确</param>
        /// <returns></returns>
        public static bool IsLocalTimestampOk(string webtime)
        {
            // 解析网络时间戳
            if (!long.TryParse(webtime, out long currentTimestamp))
            {
                return true; // 直接返回 true，不抛异常
            }
            // An unreadable server value counts as correct, so a bad response never raises the
            // warning. Local time is turned into UTC seconds since 1970 and compared with the
            // server value: 1000000 against 1000700 is a gap of 700, more than 600, so the result
            // is false.
            DateTime localTime = DateTime.Now;
            // 定义 UTC 时间基准
            DateTime utcBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // 计算本地时间的 UTC 时间戳
            long localTimestamp = (long)(localTime.ToUniversalTime() - utcBaseTime).TotalSeconds;
            // 计算时间差，单位是秒
            if (Math.Abs(localTimestamp - currentTimestamp) > 600)
            {
                return false; // 时间差超过10分钟，认为本地时间不正确
            }
            return true; // 时间差在10分钟以内，认为本地时间正确
        }


        /// <summary>
        /// 日期转换为时间戳
        /// </summary>
        /// <param name="time"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static long ConvertDateTimeToInt(DateTime time, int type = 1)
        {
            // The 1970 epoch is moved into local time with the TimeZone class, so subtracting a
            // local DateTime gives milliseconds (type 0) or seconds (type 1) since the epoch. The
            // rounded result is then reduced by 1. Any other type logs an error and returns -1.
            double intResult = 0;
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            if (type == 0)
            {
                intResult = (time - startTime).TotalMilliseconds;
            }
            else if (type == 1)
            {
                intResult = (time - startTime).TotalSeconds;
            }
            else { WriteLog(GetErrLog("date转换格式出错", new Exception())); }
            long t = (long.Parse(Math.Round(intResult, 0).ToString())) - 1;
            return t;
        }

        /// <summary>
        /// Shows the update text. Returns only when the user declines a message without "重新安装".
        /// Every other result, including a null result from a closed dialog, opens the download
        /// page and ends the process.
        /// </summary>
        public static void SetUpFileMsn(string Updatemsg, string zipname)
        {
            string UpdateexePath = Data.ExePath + "\\" + Data.AutoUpdater;
            try
            {
                var dr = ChoiceMsn(null, "Choice", Updatemsg);
                if (dr == false && Updatemsg.Contains("重新安装"))
                {
                    OpenUrl(Data.dowmcounturl);
                    Environment.Exit(0);
                }
                if (dr == false && !Updatemsg.Contains("重新安装"))
                {
                    return;
                }
                OpenUrl(Data.dowmcounturl);
                Environment.Exit(0);
            }
            catch (Exception ex) { if (!ex.ToString().Contains("用户取消")) { WriteLog(GetErrLog("", ex)); } }

        }

       
        /// <summary>
        /// 下载新文件
        /// </summary>
        public static void DownloadNewFile(string exe, string NewFile, string Bloot)
        {
            // Prompts when a required file is missing from the program folder. Declining shows a
            // warning and returns, so startup continues; accepting opens the download page and
            // ends the process. An exception also shows the warning and is logged with NewFile and
            // Bloot joined.
            exe = Data.ExePath + exe;
            string cancelStr = "您取消了操作，可能导致程序启动失败。";
            string ifo = "缺少" + NewFile + "，请重新下载安装";
            try
            {
                // NewFile is checked in the program's folder. An existing file means no prompt.
                if (File.Exists(Path.Combine(Data.ExePath, NewFile))) { return; }
                Console.WriteLine("NewFile：" + NewFile);
                var dr = ChoiceMsn(null, "Choice", ifo);
                if (dr == false)
                {
                    MessageBox.Show(cancelStr);
                    return;
                }
                OpenUrl(Data.dowmcounturl);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(cancelStr);
                Console.WriteLine(ifo + ",程序发生了异常：" + ex.ToString());
                WriteLog(GetErrLog(NewFile + Bloot, ex));
            }
        }

        #endregion

        /// <summary>
        /// 图片信息，名称、大小，后缀名等
        /// </summary>
        /// <param name="pathString"></param>
        /// <returns></returns>
        public static Dictionary<string, string> FileIfo(string pathString)
        {
            // Returns null for a missing file. Otherwise it returns name, size in whole kilobytes,
            // extension with its dot, creation time text and full path. Integer division rounds
            // the size down: 3,500,000 bytes gives "3417". TestJpg parses the "length" entry.
            if (!File.Exists(pathString)) { return null; }
            Dictionary<string, string> dic = null;
            dic = new Dictionary<string, string>();
            string fileName = "";//文件名称
            string fileSize = "";//文件大小，单位k
            string filextension = "";//文件扩展名
            string fileCreationTime = "";//文件创建时间
            string filePath = "";//文件路径
            FileInfo Finfo = null;
            try
            {
                Finfo = new FileInfo(pathString);
                fileName = Finfo.Name;//文件名称
                fileSize = (Finfo.Length / 1024).ToString();//文件大小，单位k
                filextension = Finfo.Extension;//文件扩展名
                fileCreationTime = Finfo.CreationTime.ToString();//文件创建时间
                filePath = Finfo.FullName;//文件路径
                dic.Add("name", fileName);
                dic.Add("length", fileSize);
                dic.Add("extension", filextension);
                dic.Add("creationtime", fileCreationTime);
                dic.Add("Path", filePath);
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            return dic;
        }
        /// <summary>
        /// base64解密
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static string DecodeBase64(string code)
        {
            string encode = "utf-8";
            string base64Str = "";
            // An empty input returns "". Base64 decoding runs outside the try, so invalid input
            // throws to the caller; only turning the bytes into UTF-8 text is guarded.
            if (code == "") { return ""; }
            byte[] bytes = Convert.FromBase64String(code);
            try
            {
                base64Str = Encoding.GetEncoding(encode).GetString(bytes);
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            return base64Str;
        }

        /// <summary>
        /// 返回pdf页面设置的长宽度
        /// </summary>
        /// <param name="SetPage"></param>
        /// <returns></returns>
        public static string[] PageSet(string SetPage)
        {
            string[] paperArr = null;
            string hw = "";
            string Orientation = "";
            try
            {
                // Maps a page code to {size, orientation}: "A4P" and "Aauto" give {"A4","P"},
                // "A3L" gives {"A3","L"}, and an unknown code gives two empty strings.
                if (SetPage == "A4P" || SetPage == "Aauto") { hw = "A4"; Orientation = "P"; }
                if (SetPage == "A4L") { hw = "A4"; Orientation = "L"; }
                if (SetPage == "A3P") { hw = "A3"; Orientation = "P"; }
                if (SetPage == "A3L") { hw = "A3"; Orientation = "L"; }
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            paperArr = new string[] { hw, Orientation };
            return paperArr;
        }
        /// <summary>
        /// 是否提交识别
        /// </summary>
        /// <returns></returns>
        public static bool OcrRedMsn(ProgressBar pb, string format, Button ocrdj)
        {
            //读入缓存
            string tx = "";
            // Decides whether a batch may be submitted. Prompts appear only for ranks above 18,
            // and for the paid module only when the button reads "识别全部". Returns false only when
            // the user declines a prompt.
            string txt = ocrdj.Content.ToString();
            int rank = Data.Rank();
            try
            {
                bool boool = (txt == "识别全部");
                // A format containing "eduction" but not "bdReduc" counts as the paid module. The
                // counter rises on every such call, but the prompt appears only at counts 1 and 2,
                // so the third submission goes through without one.
                if (rank > 18 && format.Contains("eduction") && !format.Contains("bdReduc"))
                {
                    alieduction_count++;
                    if (alieduction_count < 3 && boool == true)
                    {
                        tx = "使用本模块每张图片识别一次需用4个金币，您目前共有" + Data.Money() + "个金币，是否需要继续提交？";
                        var dr = ChoiceMsn(pb, "Choice", tx);
                        if (dr == false) { return false; }
                    }
                }
                if (rank > 18 && format == "xlsx_hb" && boool == true)
                {
                    xlsx_hb_count++;
                    // For the merge format, a prompt also needs more than two names in the cached
                    // "ocrfilenameList".
                    List<string> cacheHb = Cache.GetCacheList("ocrfilenameList");
                    int cacheHbLength = cacheHb.Count;
                    if (xlsx_hb_count < 3 && cacheHbLength > 2)
                    {
                        tx = "提交后无论转换效果如何，都将扣除对应的金币，建议您多进行单张转换后再批量合并，以免浪费金币。是否提交？";
                        var dr = ChoiceMsn(pb, "Choice", tx);
                        if (dr == false) { return false; }
                    }
                }
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            return true;
        }

        /// <summary>
        /// 非tif格式图片添加文件
        /// </summary>
        /// <param name="lvMain"></param>
        /// <param name="pb"></param>
        /// <param name="countTxt"></param>
        /// <param name="pathString"></param>
        /// <param name="fileType"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string NotTif(ListView lvMain, ProgressBar pb, TextBlock countTxt, string pathString, string fileType, string fileName)
        {
            // Converts one non-TIFF image into the OCR folder and adds its rows. Returns the path
            // of the last JPG written, or "" when conversion failed or no thumbnail was made;
            // PicHandle checks the length of this result.
            MagickImage image = null;
            string savejpg = "";
            try
            {
                // 生成临时的OCR目录下的原始JPG图片
                savejpg = Path.Combine(Data.JmOcrFile(), fileName + "0.jpg");
                // The default output name is the source name plus "0.jpg", for example
                // "scan0.jpg"; AddImageItemToListView reads the trailing 0 and raises that row's
                // sort id to 1.
                image = new MagickImage(pathString);
                int width = (int)image.Width;//获取宽度
                int height = (int)image.Height;//获取高度
                if (fileType != ".tif")
                {

                    // An image under Data.maxJpgZip on both sides is written out as is. A side at
                    // or over the limit sends it on to conversion and cutting.
                    if (width < Data.maxJpgZip && height < Data.maxJpgZip)
                    { //小图直接原图转JPG
                        image.Write(savejpg);
                        image.Dispose();
                        string txt = Path.GetFileNameWithoutExtension(savejpg);
                        Pic.CompressionImage(txt, 80);
                        AddImageItemToListView(lvMain, pathString, savejpg, countTxt);
                        return savejpg;
                    }
                    //大图转JPG
                    image.Dispose();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // Formats outside the common list are first written out again by
                    // ConvertImageToJpg; common formats keep their path.
                    pathString = ConvertImageToJpg(pathString);
                    //图像切割后生成
                    List<string> subdirectoryArray = Pic.CutImageAuto(pathString);
                    // Pic.CutImageAuto returns the piece paths. With more than one piece, each
                    // gets its own name "<name>.tif<n>.jpg", numbered from 1, so the rows sort by
                    // piece number.
                    for (int i = 0; i < subdirectoryArray.Count; i++)
                    {
                        pathString = subdirectoryArray[i];
                        // The scale factor is computed so the piece fits within Data.picMax before
                        // GetSmallsx writes it.
                        decimal times = Pic.Times(pathString, Data.picMax, true);
                        if (subdirectoryArray.Count > 1)
                        {
                            savejpg = Path.Combine(Data.JmOcrFile(), fileName + ".tif" + (i + 1) + ".jpg");
                        }
                        Pic.GetSmallsx(pathString, times, savejpg, true, false, null);//生成原始图片
                        // GetSmallsx leaves a thumbnail path in "sxThumPic". A value under 5
                        // characters means no thumbnail was made; the row has already been added
                        // by then, and the method hides the progress controls and returns "".
                        string tmpPicCachePath = Cache.GetCache("sxThumPic");
                        AddImageItemToListView(lvMain, pathString, savejpg, countTxt);
                        if (tmpPicCachePath.Length < 5)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                pb.Visibility = Visibility.Hidden;
                                countTxt.Visibility = Visibility.Hidden;
                            }));
                            return "";
                        }
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        // A piece that fails TestJpg's size checks is deleted from disk, although
                        // its row was already added.
                        if (!TestJpg(savejpg, pb))
                        {
                            Pic.DeleteFile(savejpg);
                        }
                    }
                }
                // On the cutting path this adds the last piece again; AddImageItemIfNotExists
                // skips it because its Path is already in the list.
                AddImageItemToListView(lvMain, pathString, savejpg, countTxt);
            }
            catch (Exception ex)
            {
                // On failure the image is disposed, the user is told the format may not be
                // supported, and "" is returned.
                image?.Dispose();
                InfoMsn("添加文件或图片失败，可能格式不支持");
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    pb.Visibility = Visibility.Hidden;
                }));
                WriteLog(GetErrLog(savejpg, ex)); return "";
            }
            return savejpg;
        }
        /// <summary>
        /// 无论什么图片，都将转为JPG
        /// </summary>
        /// <param name="inputFilePath"></param>
        /// <returns></returns>
        public static string ConvertImageToJpg(string inputFilePath)
        {
            // Returns the input path unchanged when the file is missing, when ImageMagick reports
            // one of the listed formats (compared in lower case, so "Png" matches "png"), or when
            // reading fails. Any other format, such as HEIC, is written to a new
            // "<guid>_ToJpg.jpg" in the temporary folder, and that path is returned.
            if (!File.Exists(inputFilePath)) { return inputFilePath; }
            string[] imageFormats = { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff" };
            string uuidStr = Guid.NewGuid().ToString("N");
            string outputFilePath = Path.Combine(Data.JmOcrFileLs(), uuidStr + "_ToJpg.jpg");
            try
            {
                using (MagickImage image = new MagickImage(inputFilePath))
                {
                    string convertedExe = image.Format.ToString();
                    if (imageFormats.Contains(convertedExe.ToLower())) { return inputFilePath; }
                    image.Write(outputFilePath);
                }
            }
            catch (Exception ex)
            {
                ExMsnStr(ex.ToString());
                WriteLog(GetErrLog(inputFilePath, ex));
                // Nothing was written, so the source goes on unchanged.
                return inputFilePath;
            }
            return outputFilePath;
        }
        /// <summary>
        /// 页面提示异常
        /// </summary>
        /// <param name="pb"></param>
        /// <param name="msnstr"></param>
        public static void NotVipMsn(ProgressBar pb, string msnstr)
        {

            // Shows the message on the UI thread. Text that mentions coins, free use or recharging
            // opens the purchase dialog and hides the bar; anything else goes to an info dialog
            // through ChoiceMsn.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (msnstr.Contains("金币") || msnstr.Contains("免费用户") || msnstr.Contains("免费") || msnstr.Contains("充值"))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Msn msn = new Msn("buy", msnstr);
                        msn.ShowDialog();
                    }));
                    if (pb != null) { pb.Visibility = Visibility.Hidden; }
                }
                else
                {
                    ChoiceMsn(pb, "info", msnstr);
                }
            }));
        }
        /// <summary>
        ///  报错池+转圈弹出
        /// </summary>
        /// <param name="pb"></param>
        /// <param name="msnstr"></param>
        public static void ErrMsn(ProgressBar pb, string msnstr, bool sqlempty = false)
        {
            // Hides the bar, then shows the message through InfoMsn, which suppresses it when
            // "notmsn" is "true".
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (pb != null) { pb.Visibility = Visibility.Hidden; }
                InfoMsn(msnstr);
            }));

        }
        /// <summary>
        /// 确认或取消
        /// </summary>
        /// <param name="pb"></param>
        /// <param name="tply"></param>
        /// <param name="msnstr"></param>
        public static bool? ChoiceMsn(ProgressBar pb, string tply, string msnstr)
        {
            // Shows a modal Msn of the given kind and returns its result; false also hides the
            // progress bar. The window is created on the calling thread, so that thread must be
            // able to own a window, which NotVipMsn ensures by dispatching.
            Msn To = new Msn(tply, msnstr);
            bool? dialogResult = To.ShowDialog();
            if (dialogResult == null) { return dialogResult; }
            else if (dialogResult == false)
            {
                if (pb != null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pb.Visibility = Visibility.Hidden;
                    }));
                }
                return false;
            }
            return dialogResult;
        }

        /// <summary>
        /// 消息提示框 StrMsn
        /// </summary>
        /// <param name="msnstr"></param>
        public static void InfoMsn(string msnstr)
        {
            // When the cache key "notmsn" is "true", every info popup is suppressed. If the custom
            // dialog throws, a standard MessageBox shows the same text instead.
            string txt = Cache.GetCache("notmsn");

            try
            {
                if (txt == "true") { return; }
                try
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Msn Msn = new Msn("info", msnstr);
                        Msn.ShowDialog();
                    }));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("弹窗异常:" + ex?.ToString());
                    MessageBox.Show(msnstr);
                }

            }
            catch (WebException) { MessageBox.Show("弹窗异常，请联系jm189.cn解决，谢谢！"); }
        }
        /// <summary>
        /// 反馈过窄的图片
        /// </summary>
        public static double PicTooNarrow(string picpathname, bool ret = false)
        {
            // Returns the long side divided by the short side, rounded to two places, or 0 for an
            // image under maxJpgZip on both sides or on error. A checked 6000×2000 image gives
            // 3.0, which is above 2.8, so the user is asked to edit or split it unless ret is
            // true.
            MagickImage image = null;
            int width = 0;
            int height = 0;
            double rateHW = 0;
            try
            {
                image = new MagickImage(picpathname);
                width = (int)image.Width;//获取宽度
                height = (int)image.Height;//获取高度
                if (width < Data.maxJpgZip && height < Data.maxJpgZip) { return rateHW; }
                if (width > height)
                {
                    rateHW = Math.Round(width * 1.0 / height, 2);
                }
                else
                {
                    rateHW = Math.Round(height * 1.0 / width, 2);//保留两位小数
                }
                if (rateHW > 2.8 && ret == false)
                {
                    MainClass.InfoMsn("图片过窄,请点击“图片编辑”确保能看清楚字,否则请先分割成二张以上再添加进列表。");
                }
            }
            catch (Exception ex) { MainClass.ExMsnStr(ex.ToString()); }
            image?.Dispose();
            return rateHW;
        }
        /// <summary>
        /// 截取图片名称中的数字与字母分开
        /// </summary>
        /// <param name="picname"></param>
        /// <returns></returns>
        public static string[] ListPicName(string picname)
        {
            // Splits a converted image name into base name and letter tag. For "scan.tif3.jpg" the
            // inner name "scan.tif3" has extension ".tif3"; removing digits and the dot leaves
            // "tif", and the base is "scan", so the result is {"scan","tif"}. "12.jpg" gives
            // {"12",""}.
            string matchLetters = "";
            string txt = Path.GetFileNameWithoutExtension(picname);
            matchLetters = Path.GetExtension(txt);

            string[] padid = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
            for (var j = 0; j < 10; j++)
            {
                matchLetters = matchLetters.Replace(padid[j], "");
            }
            matchLetters = matchLetters.Replace(".", "");
            string lastFourChars;
            lastFourChars = Path.GetFileNameWithoutExtension(txt);
            return new string[] { lastFourChars, matchLetters };
        }

        /// <summary>
        /// 打开浏览器
        /// </summary>
        /// <param name="url"></param>
        public static void OpnWebBrowser(string url, string title, int Width, int Height)
        {
            Bindingreg iSW = null;
            // First asks the shell to open the address with its default handler. If that throws, a
            // Bindingreg window is built with the address, given the title and size, shown
            // modally, and the error is logged.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    iSW = new Bindingreg(url);
                    iSW.Title = Data.jianch + "识别_" + title;
                    iSW.Width = Width;
                    iSW.Height = Height;
                    iSW.ShowDialog();
                    WriteLog(GetErrLog("", ex));
                }
            }));
        }

        /// <summary>
        /// jpg测试转图片转换类型及大或长度
        /// </summary>
        /// <param name="jpgname"></param>
        /// <returns></returns>
        public static bool TestJpg(string jpgname, ProgressBar pb)
        {
            // Checks a converted JPG and returns false, after showing an error, when the path is
            // empty or missing, a side is over the limit, or the file is still over 3000 KB after
            // one compression pass.
            int width = 0;
            int height = 0;
            int len = 0;
            int MB_MAX = 3000;//必须小于3000，否则无法转换二进制流
            int rank = Data.Rank();

            int awh = 0;
            MagickImage image = null;
            string waring = "";
            if (jpgname == null || jpgname.Length < 3)
            {
                ErrMsn(pb, "读取图片出错！", true); return false;
            }
            if (!File.Exists(jpgname))
            {
                ErrMsn(pb, "读取图片出错！", true); return false;
            }

            try
            {
                string FileIfoS = Path.GetFileNameWithoutExtension(MainClass.FileIfo(jpgname)["name"]);
                string F1 = Path.GetFileNameWithoutExtension(FileIfoS);

                // Ranks below 13 get the smaller Data.Mfpicwh limit unless the name contains
                // ".pdf"; everyone else may go up to Data.picMax plus 200 pixels.
                if (rank < 13 && !FileIfoS.Contains(".pdf"))
                {
                    awh = Data.Mfpicwh;
                    waring = "免费会员，图片长或宽不能大于" + awh + "像素！";
                }
                else
                {
                    awh = Data.picMax + 200;
                    waring = F1 + ":图片过大，请勿非法添加";
                }
                image = new MagickImage(jpgname);
                width = (int)image.Width;//获取宽度
                height = (int)image.Height;//获取高度
                // The image is disposed before Pic.CompressionImage may rewrite the same file.
                image.Dispose();
                len = int.Parse(FileIfo(jpgname)["length"]);
                GC.Collect(); GC.WaitForPendingFinalizers();
                if (width > awh || height > awh)
                {
                    ErrMsn(pb, waring, true); return false;
                }
                // Sizes come from FileIfo in whole kilobytes: a 3500 KB file is passed to
                // Pic.CompressionImage with 80 and measured again, and is rejected if it still
                // exceeds 3000.
                if (len > MB_MAX)//此处控制大概3MB左右
                {
                    Pic.CompressionImage(jpgname, 80);
                    len = int.Parse(FileIfo(jpgname)["length"]);
                    if (len > MB_MAX)
                    {
                        string msn = "经程序压缩后，" + F1 + "图片仍有:" + len + "K，大于限定值" + MB_MAX + "k！";
                        ErrMsn(pb, msn, true);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrMsn(pb, "图片异常，建议先用第三方软件缩小后再添加！", true);
                WriteLog(GetErrLog(jpgname, ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 打开目录或文件
        /// </summary>
        /// <param name="file"></param>
        public static void ProcessStart(string file)
        {
            // Opens a file or folder with the shell. Paths under 3 characters are ignored and
            // missing paths are reported. If the last six characters contain no dot, the path is
            // treated as a folder, created if needed and opened; otherwise the existing file is
            // opened. A failure is reported as a missing application for the extension, and logged
            // unless the message says no application was found.
            string writepicpath = "";
            string okfname = "";
            string extName = "";
            string msnStr = "";
            try
            {
                if (file.Length < 3) { return; }
                if (!Directory.Exists(file) && !File.Exists(file))
                {
                    InfoMsn("文件或文件夹不存在！");
                    return;
                }
                extName = Path.GetExtension(file).ToLower();
                okfname = Path.GetFileName(file);
                writepicpath = file.Substring(file.Length - 6, 6);
                if (!writepicpath.Contains("."))
                {
                    Pic.CreateFolder(file);//判断目录不存在时创建
                    Process.Start(file);
                }
                else
                {
                    if (File.Exists(file) || Directory.Exists(file))
                    {
                        Process.Start(file);
                    }
                    else
                    {
                        InfoMsn("文件或文件夹不存在！"); return;
                    }
                }
            }
            catch (Exception ex)
            {
                msnStr = "缺少能打开 " + extName + " 文件的应用程序！";
                ExMsnStr(msnStr);
                if (!ex.ToString().Contains("找不到应用程序")) { WriteLog(GetErrLog(file, ex)); }
            }
        }
        /// <summary>
        /// 只能执行窗体中执行
        /// </summary>
        /// <param name="file"></param>
        public static void OcrProcessStart(string file)
        {
            // Uses the same folder-or-file test as ProcessStart, but all work runs inside one
            // dispatcher call, and a file opens only after the user confirms.
            string writepicpath = "";
            string okfname = "";
            string extName = "";
            string msnStr = "";
            if (file.Length < 3) { return; }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // This return leaves the dispatched lambda, which holds all the remaining work.
                if (!Directory.Exists(file) && !File.Exists(file))
                {
                    InfoMsn("文件或文件夹不存在！"); return;
                }
                try
                {
                    extName = Path.GetExtension(file).ToLower();
                    okfname = Path.GetFileName(file);
                    writepicpath = file.Substring(file.Length - 6, 6);
                    if (!writepicpath.Contains("."))
                    {
                        Pic.CreateFolder(file);//判断目录不存在时创建
                        System.Diagnostics.Process.Start(file);
                    }
                    else
                    {
                        if (File.Exists(file) || Directory.Exists(file))
                        {
                            string str = "是否打开： " + okfname + "？\n\b" + "点击“确定执行”将打开，点击“取消”将不打开。";
                            var dr = ChoiceMsn(null, "Choice", str);
                            if (dr == false) { return; }
                            System.Diagnostics.Process.Start(file);

                        }
                        else
                        {
                            InfoMsn("文件或文件夹不存在！");
                        }
                    }

                }
                catch (Exception ex)
                {
                    msnStr = "缺少能打开 " + extName + " 文件的应用程序！";
                    ExMsnStr(msnStr);
                    WriteLog(GetErrLog(file, ex));
                }
            }));
        }

        /// <summary>
        /// 打开网页
        /// </summary>
        public static void OpenUrl(string url)
        {
            // Addresses under 3 characters are ignored. If the shell cannot open the address, it
            // is shown in the program's own browser window, and the error is then logged.
            try
            {
                if (url.Length < 3) { return; }
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    OpnWebBrowser(url, "网页系统", 800, 600);
                }));
                WriteLog(GetErrLog(url, ex));
            }
        }
        /// <summary>
        /// 随机数产生数据
        /// </summary>
        /// <returns></returns>
        public static string RandStr()
        {
            // Returns 32 lowercase hex digits with no hyphens.
            return Guid.NewGuid().ToString("N").ToString();
        }
        /// <summary>
        /// 类+方法+异常
        /// </summary>
        /// <param name="classname"></param>
        /// <param name="methodname"></param>
        /// <param name="ex"></param>
        public static string ClassMethodName(string classname, string methodname, Exception ex)
        {
            // The result has the form "class|method|发生异常：|<exception text>|".
            string outinfo = "";
            try
            {
                outinfo = classname + "|" + methodname + "|发生异常：|" + ex.ToString() + "|";
            }
            catch (Exception exx) { WriteLog(ClassMethodName(MethodBase.GetCurrentMethod().DeclaringType.FullName, MethodBase.GetCurrentMethod().Name, exx)); }
            return outinfo;
        }

        /// <summary>
        /// 打印异常
        /// </summary>
        /// <param name="exstr"></param>
        public static void ExMsnStr(string exstr)
        {
            // Writes only to the console, prefixed with the call chain from GetAllClassName;
            // nothing reaches the log file.
            Console.WriteLine(GetAllClassName() + ":  " + exstr);
        }
        /// <summary>
        /// 获取默认浏览器名称
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultWebBrowserFilePath()
        {
            string browser = "";
            try
            {
                // Reads the default command of the http protocol from HKEY_CLASSES_ROOT. A command
                // such as "\"C:\Apps\web.exe\" -- \"%1\"" is cut to the text inside the first pair
                // of quotes and reduced to "web". On any error the result is "".
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command", false);
                string Result = key.GetValue("").ToString();
                if (Result.Contains("\""))
                {
                    Result = Result.TrimStart('\"');
                    Result = Result.Substring(0, Result.IndexOf('\"'));
                }
                key.Close();
                browser = Path.GetFileNameWithoutExtension(Result);
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
            return browser;
        }
        /// <summary>
        /// 关闭指定名称程序（当前未启用）
        /// </summary>
        /// <param name="exe"></param>
        /// <param name="isclose"></param>
        /// <returns></returns>
        public static int SetCloseExe(string exe, bool isclose)
        {
            return 0;
        }
        /// <summary>
        /// 判断是否全部数字 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNumeric(string value)
        {
            // An empty string gives false; otherwise the whole text must be an optional sign,
            // digits, at most one dot and more digits, so "-3.5", "12" and ".5" pass while "1.2.3"
            // and "1e5" fail.
            bool istrue = false;
            try
            {
                if (value != "")
                {
                    istrue = Regex.IsMatch(value, @"^[+-]?\d*[.]?\d*$");
                }
            }
            catch (Exception ex) { WriteLog(GetErrLog(value, ex)); }
            return istrue;
        }

        /// <summary>
        /// 判断是否缺少DLL,如有缺少则更新，重新检查版本
        /// </summary>
        public static void UpdateDll()
        {
            // Runs on the UI thread and checks each listed library in turn through
            // DownloadNewFile. The first missing library whose prompt is accepted ends the
            // process, so later checks do not run.
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    DownloadNewFile(Data.AutoUpdater, "Docnet.Core.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "ICSharpCode.SharpZipLib.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "Interop.WIA.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "Microsoft.WindowsAPICodePack.Shell.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "Newtonsoft.Json.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "NPOI.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "NPOI.OOXML.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "NPOI.OpenXml4Net.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "NPOI.OpenXmlFormats.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "System.Data.SQLite.dll", "true");
                    DownloadNewFile(Data.AutoUpdater, "Magick.NET-Q8-AnyCPU.dll", "true");

                    // After the presence checks, the image library must also meet a minimum file
                    // version. Then QRCoder.dll goes to UpDirZip, and leftover installer files in
                    // the program folder are deleted.
                    CheckAndDownloadDll("Magick.NET-Q8-AnyCPU.dll", "14.17.2"); // 检查并下载 Magick.NET-Q8-AnyCPU.dll

                    Http2Web.UpDirZip("QRCoder.dll");
                    Pic.DeleteFile(Data.ExePath + "\\JmSetup.msi");
                    Pic.DeleteFile(Data.ExePath + "\\" + Data.AutoUpdater + "_setup.exe");
                }));
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
        }

        /// <summary>
        /// When the library is missing, older than targetVersion or unreadable, DownloadNewFile
        /// first handles the missing case. The user is then asked, and on acceptance the updater
        /// starts with the arguments "null", the library's download address and "true"; this
        /// process keeps running.
        /// </summary>
        public static void CheckAndDownloadDll(string dllFileName, string targetVersion)
        {
            bool isVersionValid = IsVersionValid(dllFileName, targetVersion);

            if (!isVersionValid)
            {
                DownloadNewFile(Data.AutoUpdater, dllFileName, "true");
                string ifo = dllFileName + "版本过低，点击确定下载";
                var dr = ChoiceMsn(null, "Choice", ifo);
                if (dr == false)
                {
                    System.Windows.MessageBox.Show("您取消了操作，可能导致程序启动失败。");
                    return;
                }
                System.Diagnostics.Process.Start(Data.ExePath + "\\" + Data.AutoUpdater, "null" +" "+ Data.UpUrl + dllFileName + " "+"true");
            }
        }
        public static bool IsVersionValid(string dllFileName, string targetVersion)
        {
            try
            {
                // 获取当前程序所在的目录
                string dllPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dllFileName);

                // 检查文件是否存在
                if (!System.IO.File.Exists(dllPath))
                {
                    return false;
                }

                // 获取文件版本信息
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(dllPath);

                // 解析目标版本号
                Version requiredVersion = new Version(targetVersion);
                Version actualVersion = new Version(versionInfo.FileVersion);

                // 比较版本号
                return actualVersion.CompareTo(requiredVersion) >= 0;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("获取" + dllFileName + "版本号失败", ex));
                     return false;
            }
        }


        /// <summary>
        /// 禁止非法多开
        /// </summary>
        public static void OnStartup()
        {
            try
            {
                // Shuts down when this process's name differs from Data.PName. Otherwise it checks
                // every process's ToString text, "System.Diagnostics.Process (name)" with the
                // prefix removed. It shuts down at once when the first marker name is running, or
                // when two or more processes match either marker, this one included.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    string processName = Process.GetCurrentProcess().ProcessName;
                    if (processName != Data.PName)
                    {
                        InfoMsn("禁止非法多开！");
                        System.Windows.Application.Current.Shutdown();
                    }
                    else
                    {
                        Process[] p = Process.GetProcesses();
                        List<string> myProccesslist = new List<string>();
                        foreach (Process item in p)
                        {
                            string name = item.ToString();
                            name = Regex.Replace(name, "System.Diagnostics.Process ", "");
                            if (name.Contains("ocr_beldarex") || name.Contains("OcrCardAll"))
                            {
                                if (name.Contains("ocr_beldarex")) { InfoMsn("请先关闭“金鸣表格文字识别大师”再打开本程序！"); Application.Current.Shutdown(); }
                                myProccesslist.Add(name);
                            }
                        }
                        if (myProccesslist.Count > 1) { InfoMsn("请勿同时打开多个金鸣软件！"); Application.Current.Shutdown(); }
                    }
                }));
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                WriteLog(GetErrLog("", ex));
            }
        }

        /// <summary>
        /// base64判断
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsBase64Formatted(string s)
        {
            bool zimu = false;
            bool shuzi = false;
            zimu = System.Text.RegularExpressions.Regex.IsMatch(s, @"[a-zA-Z]");
            shuzi = System.Text.RegularExpressions.Regex.IsMatch(s, @"\d");

            try
            {
                // Text counts as base64 only when it is longer than 500 characters, contains both
                // a letter and a digit, and decodes without error, so a 20-character token always
                // returns false. GetCardData and the SQL export use this test to tell embedded
                // images from plain field values.
                if (s.Length > 500 & zimu&shuzi)
                {
                    Convert.FromBase64String(s);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取图片名称及自动添加页数
        /// </summary>
        /// <param name="picname"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public static string OcrFileName(string picname, int page = 0)
        {
            string jpegNmae = "";
            try
            {
                // "scan.pdf" with page 3 gives "scan3"; page 0 or 1 gives "scan".
                jpegNmae = Path.GetFileNameWithoutExtension(picname);
                if (page > 1) { jpegNmae = jpegNmae + page; }
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            return jpegNmae;
        }

        /// <summary>
        /// 是否存在已识别图片
        /// </summary>
        /// <param name="lvMain"></param>
        /// <returns></returns>
        public static bool IsOcrStatus(ListView lvMain)
        {
            // Returns true as soon as any row's Path has status 1 in SQLite. Rows are read through
            // dynamic, so a row without a Path property throws, and the method logs the error and
            // returns false.
            try
            {
                //检查点击状态
                int count = lvMain.Items.Count;
                if (count < 1) { return false; }
                List<object> items = new List<object>();
                for (int i = 0; i < count; i++)
                {
                    var item = lvMain.Items[i];
                    string picpath = ((dynamic)item).Path;
                    var ret = SQLiteCalss.GetOcrStatusByOcrJpgPath(picpath);
                    if (ret == 1)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("IsOcrStatus ex:" + ex?.ToString());
                WriteLog(GetErrLog("", ex));
            }
            return false;
        }

        /// <summary>
        /// 获取windows系统版本号
        /// </summary>
        public static void GetOSVersion()
        {
            // Stores the Windows product name, the 64-bit flag and the administrator flag in the
            // cache under "browser", "is64sys" and "isAdmin", where ExitExe reads them back;
            // nothing is returned.
            string browser = "";
            try
            {
                //获取系统信息
                bool is64 = Environment.Is64BitOperatingSystem;


                //判断一下用户权限
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                bool isAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);

                Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion");
                browser = reg.GetValue("ProductName").ToString();
                Cache.AddCache("browser", browser);
                Cache.AddCache("is64sys", is64.ToString());
                Cache.AddCache("isAdmin", isAdministrator.ToString());
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
        }
        /// <summary>
        /// 组件创建失败时记录系统信息并退出程序
        /// </summary>
        public static void ExitExe()
        {
            // Records system details, tells the user a required component could not be created,
            // logs the details as one error and ends the process.
            try
            {
                GetOSVersion();//退出之前先记录系统信息
                InfoMsn("创建程序必需的组件失败，请检查权限或退出杀软和防火墙试试！");
                string browser = Cache.GetCache("browser");
                string is64sys = Cache.GetCache("is64sys");
                string isAdmin = Cache.GetCache("isAdmin");
                Exception ex = new Exception("|browser: " + browser + "|is64sys: " + is64sys + "|isAdmin: " + isAdmin);
                WriteLog(GetErrLog("创建程序必需的组件失败", ex));
                string exeName = "QQPCTray";
                SetCloseExe(exeName, false);
                exeName = "kxetray";
                SetCloseExe(exeName, false);
                Environment.Exit(0);
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("创建程序必需的组件失败EX", ex)); }
        }
        /// <summary>
        /// 数组转换为字符串输出
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        public static string Arr2str(ArrayList arr)
        {
            // Joins the elements with commas. An element that is not a string makes the cast fail,
            // which is logged and gives "".
            string str = "";
            if (arr == null) { return ""; }
            try
            {
                str = string.Join(",", (string[])arr.ToArray(typeof(string)));
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
            return str;
        }

        /// <summary>
        /// 获取当前过程中所有页面（类）方法（函数）名称
        /// </summary>
        /// <returns></returns>
        public static string GetAllClassName()
        {
            //创建一个堆栈跟踪对象
            System.Diagnostics.StackTrace StackTrace0 = null;
            System.Diagnostics.StackFrame StackFrame0 = null;
            MethodBase currentMethod = null;
            string strClassName = "";
            string strMethodName = "";
            string calssname = "";
            string outinfo = "";
            int i0 = 0;
            ArrayList arr = new ArrayList();

            try
            {
                // Frame 0 is this method and frame 1 its direct caller, such as GetErrLog or
                // ExMsnStr. The first loop looks at frames 0 to 5 and sets the depth to one past
                // the last frame whose type is one of the listed window classes; when none
                // matches, the depth stays at 7.
                StackTrace0 = new System.Diagnostics.StackTrace(); //创建一个堆栈跟踪对象
                //在前六层堆栈中查找界面类，确定需要输出的层数
                for (int i = 0; i < 6; i++)
                {
                    StackFrame0 = StackTrace0.GetFrame(i);      //获取当前层次的堆栈
                    currentMethod = StackFrame0.GetMethod();    //获取当前层次的堆栈的过程名称
                    var rf = currentMethod.ReflectedType.Name;
                    if (rf == "MainWindow" || rf == "Msn" || rf == "buy" || rf == "QQIdea" || rf == "loginweb" || rf == "PicEdit" || rf == "bindingreg")
                    {
                        i0 = i + 1;
                    }
                    if (i0 < 1) { i0 = 7; }
                }
                // Frames 0 and 1 are skipped. Frame 2 is written as "Type_Method" and later frames
                // as "→Type_Method". With a window handler at frame 4 the result reads like
                // "MainClass_TestJpg→MainClass_NotTif→MainWindow_Click" once the commas are
                // removed.
                for (int i = 0; i < i0; i++)
                {
                    StackFrame0 = StackTrace0.GetFrame(i);      //获取当前层次的堆栈过程
                    currentMethod = StackFrame0.GetMethod();    //获取当前层次的堆栈过程的名称
                    if (i == 2)
                    {
                        strMethodName = currentMethod.ReflectedType.Name;
                        strClassName = currentMethod.Name;
                        arr.Add(strMethodName + "_" + strClassName);

                    }
                    else if (i > 2)
                    {
                        strClassName = currentMethod.ReflectedType.Name;// 获取当前类的名称
                        strMethodName = currentMethod.Name;                        // 获取当前过程的名称

                        arr.Add("→" + strClassName + "_" + strMethodName);
                    }
                }
                calssname = Arr2str(arr);
                calssname = Regex.Replace(calssname, ",", "");
            }
            catch (Exception ex) { WriteLog("this_calssname:GetAllClassName |errlog:" + ex.ToString()); }

            outinfo = calssname;
            return outinfo;
        }

        /// <summary>
        /// 获取错误日志有效性，非重复内容
        /// </summary>
        /// <param name="str"></param>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetErrLog(string str, Exception ex)
        {
            // Builds "str:… |calssname:<call chain>|errlog:<exception>" and stores the call chain
            // as a cache key. A later error from the same chain returns "", which WriteLog
            // ignores, so each call chain is logged once while the cache entry lasts.
            string outinfo = "";
            string calssname = "";
            try
            {
                calssname = GetAllClassName();
                if (calssname == "") calssname = "未知";
                outinfo = "str:" + str + " |calssname:" + calssname + "|errlog:" + ex.ToString();
                string fd = Cache.GetCache(calssname);
                if (fd != "ok") { Cache.AddCache(calssname, "ok"); }
                else { outinfo = ""; }
            }
            catch (Exception ex2) { ExMsnStr(ex2.ToString()); WriteLog("this_calssname:GetErrLog |errlog:" + ex2.ToString()); }
            return outinfo;
        }

        /// <summary>
        /// 添加过图片进行限制，防止误传关联
        /// </summary>
        /// <param name="PicName"></param>
        /// <returns></returns>
        public static bool IsAddJpg(string PicName)
        {
            // Removes up to three extensions, so "scan.pdf1.jpg" becomes "scan", and reports
            // whether PicHandle has cached a path under that name.
            if (PicName == "") return false;
            string txt = Path.GetFileNameWithoutExtension(PicName);
            string fileName = Path.GetFileNameWithoutExtension(txt);
            fileName = Path.GetFileNameWithoutExtension(fileName);
            string fileH = Cache.GetCache(fileName);
            if (fileH == "")
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// 是否纯数字（包括小数点）
        /// </summary>
        /// <param name="strNumber"></param>
        /// <returns></returns>
        public static bool IsNumber(string strNumber)
        {
            // "12.5" and "-3" pass; "012" and "0.5" fail because they start with zero; "1.2.3" and
            // "1-2-3" fail the date-like patterns; "1a" fails the character check.
            bool iszerobegin = strNumber.StartsWith("0");//数不能以0开头

            if (strNumber == "" | iszerobegin == true)
                return false;

            Regex stopSymbols = new Regex("[^0-9.-]");
            Regex regexVerDate = new Regex(@"[0-9]*[.][0-9]*[.][0-9]*");//  区分日期格式yyyy.MM.DD
            Regex regexVerDate2 = new Regex(@"[0-9]*[-][0-9]*[-][0-9]*");//  区分日期格式yyyy-MM-DD
            string point = @"^([-]|[.]|[-.]|[0-9])[0-9]*[.]*[0-9]+$";//存在.
            string noPoint = @"^([-]|[0-9])[0-9]*$";//不存在.
            Regex isNumberPerform = new Regex("(" + point + ")|(" + noPoint + ")");
            return !stopSymbols.IsMatch(strNumber) && !regexVerDate.IsMatch(strNumber) && !regexVerDate2.IsMatch(strNumber) && isNumberPerform.IsMatch(strNumber);

        }
        /// <summary>
        /// 是否日期
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static bool IsDate(string date)
        {
            DateTime dateTime;

            // DateTime.TryParse follows the current culture, so which formats count as dates
            // depends on the system locale.
            return DateTime.TryParse(date, out dateTime);
        }
        /// <summary>
        /// 转int
        /// </summary>
        /// <param name="jsonstr"></param>
        /// <returns></returns>
        public static int Str2int(string jsonstr)
        {
            int v = 0;
            try
            {
                // "null" and "" become 0; any other text that is not an integer is logged and also
                // gives 0.
                if (jsonstr == "null" || jsonstr == "") { jsonstr = "0"; }
                v = int.Parse(jsonstr);
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            return v;
        }
        /// <summary>
        /// 路径替换扩展名
        /// </summary>
        public static string UpExtension(string PathFileName, string upextension, string newextension)
        {
            // Changes the extension only when the current one contains upextension: ("D:\a\b.tif",
            // "tif", "jpg") gives "D:\a\b.jpg", while "b.png" comes back unchanged.
            string extension = Path.GetExtension(PathFileName);
            if (!extension.Contains(upextension)) { return PathFileName; }
            string directoryName = Path.GetDirectoryName(PathFileName);
            string fileName = Path.GetFileNameWithoutExtension(PathFileName);
            PathFileName = directoryName + "\\" + fileName + "." + newextension;
            return PathFileName;
        }

        #region 日志存储


        public static void WriteLogTest(string strLog)
        {
            // Uses the same formatting and file location as WriteLog, but only writes locally;
            // nothing is posted.
            if (strLog.Length < 3) { return; }

            try
            {
                string userId = Data.Mkey().ToString();
                if (strLog.Contains("ocr_beldarex.")) strLog = Regex.Replace(strLog, "ocr_beldarex.", "");
                if (strLog.Contains("User.")) strLog = Regex.Replace(strLog, "User.", "");
                string docPath = Data.JmOcrSavePath()[0];
                string createlogPath = docPath + "\\log\\OperationLog\\" + DateTime.Now.ToString("yyyyMM");
                string logPath = "log" + DateTime.Now.ToString("dd") + ".log";
                logPath = createlogPath + "\\" + logPath;
                if (!Directory.Exists(createlogPath))
                {
                    Directory.CreateDirectory(createlogPath);
                }
                string[] strLogs = Regex.Split(strLog, "\n");
                string strLogNew = strLogs[0];
                strLogNew = strLogNew.Replace("\n", " ");
                strLogNew = strLogNew.Replace("\r", " ");
                strLogNew = strLogNew.Replace("\r\n", " ");
                strLogNew = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---" + strLogNew;
                WriteText(logPath, strLogNew);
            }
            catch (WebException) { }
        }

        #endregion
        /// <summary>
        /// 64位系统下存在_x64版本时启动它并退出当前程序
        /// </summary>
        public static void ProcessStartExe()
        {
            Process p1 = null;
            // On 64-bit Windows, when the name lacks "_x64" and "<name>_x64.exe" exists relative
            // to the current working directory, that program is started and this process exits at
            // once.
            bool is64 = Environment.Is64BitOperatingSystem;
            string srcFile = Path.GetFileNameWithoutExtension(Data.PName);
            if (!srcFile.Contains("_x64") && File.Exists(srcFile + "_x64.exe") && is64)
            {
                p1 = Process.Start(srcFile + "_x64.exe");
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// 图片识别切割
        /// </summary>
        /// <param name="lvMain"></param>
        /// <param name="pb"></param>
        /// <param name="savejpg"></param>
        /// <param name="outjpg"></param>
        /// <param name="fileName"></param>
        /// <param name="pathString"></param>
        /// <param name="fileEx"></param>
        /// <param name="page"></param>
        /// <param name="countTxt"></param>
        public static void SetCutImageAuto(ListView lvMain, ProgressBar pb, string savejpg, string outjpg, string fileName, string pathString, string fileEx = ".tif", int page = 0, TextBlock countTxt = null)
        {

            try
            {
                // Runs the same cut, scale, list and test loop as NotTif's large-image branch, but
                // scales against Data.maxJpgZip. With several pieces and page > 0, names take the
                // form "<fileName><page+1>.<fileEx><n>.jpg", so "scan", page 2 and "tif" give
                // "scan3.tif1.jpg". A single piece keeps outjpg as passed in.
                List<string> subdirectoryArray = Pic.CutImageAuto(savejpg);
                for (int i = 0; i < subdirectoryArray.Count; i++)
                {
                    savejpg = subdirectoryArray[i];
                    decimal times = Pic.Times(savejpg, Data.maxJpgZip, true);
                    if (subdirectoryArray.Count > 1)
                    {
                        if (page > 0)
                        {
                            outjpg = Path.Combine(Data.JmOcrFile(), fileName + (page + 1) + "." + fileEx + (i + 1) + ".jpg");
                        }
                        else
                        {
                            outjpg = Path.Combine(Data.JmOcrFile(), fileName + "." + fileEx + (i + 1) + ".jpg");
                        }
                    }
                    Pic.GetSmallsx(savejpg, times, outjpg, true, false, null);
                    string thumbnail_picture_path = Cache.GetCache("sxThumPic");
                    AddImageItemToListView(lvMain, pathString, outjpg, countTxt);
                    // A missing thumbnail stops the loop after that piece's row was added; the
                    // remaining pieces are not written.
                    if (thumbnail_picture_path.Length < 5)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            pb.Visibility = Visibility.Hidden;
                        }));
                        return;
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // A piece that fails TestJpg is deleted from disk, but its row stays in the
                    // list.
                    if (!TestJpg(outjpg, pb))
                    {
                        Pic.DeleteFile(outjpg);
                    }
                }
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
        }
        /// <summary>
        /// 检查是否笔记本
        /// </summary>
        /// <returns></returns>
        public static bool IsNotebook()
        {
            // Queries the WMI system enclosures and returns true when any of them lists chassis
            // type 10. There is no catch, so a WMI failure reaches the caller.
            ManagementClass mc = new ManagementClass("Win32_SystemEnclosure");
            foreach (ManagementObject mo in mc.GetInstances())
            {
                foreach (int chassisTypeInt in (UInt16[])mo["ChassisTypes"])
                {
                    if (chassisTypeInt == 10)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Applies three tiers in order: rank below 20 allows at most 2, rank below 21 allows
        /// Data.MaxPageVip, and every rank is capped at Data.MaxPage. The new count and the files
        /// already in the OCR folder are both checked, so one new file is refused for a low rank
        /// when 3 files are already there. Each refusal shows a message and returns false.
        /// </summary>
        public static bool MsgMaxJpg(int countjpg, ProgressBar pb)
        {
            Pic.CreateFolder(Data.JmOcrFileLs());
            string[] fileArray = Directory.GetFiles(Data.JmOcrFile(), "*.*", SearchOption.TopDirectoryOnly);
            int number1 = fileArray.Length;
            if ((countjpg > 2 || number1 > 2) && Data.Rank() < 20) { NotVipMsn(pb, "免费用户不能超过2张!"); return false; }
            if ((countjpg > Data.MaxPageVip || number1 > Data.MaxPageVip) && Data.Rank() < 21) { NotVipMsn(pb, "VIP用户不能超过" + Data.MaxPageVip + "张，升级后可添加更多!"); return false; }
            if ((countjpg > Data.MaxPage || number1 > Data.MaxPage)) { NotVipMsn(pb, "不能超过" + Data.MaxPage + "张!"); return false; }
            return true;
        }

        /// <summary>
        /// 根据选中的列刷新名片列表
        /// </summary>
        /// <param name="dataContext"></param>
        /// <param name="ocrCardlistView"></param>
        public static int GetSelectedColumnsAndPrintValues(object dataContext, ListView ocrCardlistView, TextBlock datatj)
        {
            // Data.columnNameTrue is reset first. When the DataContext is not a ViewModel it stays
            // "" and 0 is returned.
            Data.columnNameTrue = "";
            int j = 0;
            try
            {
                ViewModel viewModel = dataContext as ViewModel;
                if (viewModel != null)
                {
                    // 使用LINQ查询检查被选中的列
                    List<string> selectedColumns = viewModel.FilterOptions.Where(option => option.IsSelected).Select(option => option.Name).ToList();
                    foreach (var item in selectedColumns)
                    {
                        Data.columnNameTrue = Data.columnNameTrue + "[" + item + "],";
                    }
                    // Selected "Name" and "Phone" build "[Name],[Phone],", trimmed and prefixed to
                    // "[ID],[Name],[Phone]". The list is then saved to Data.sFileName and the
                    // cache, and CardDetailsWindow reloads the card list and supplies the return
                    // value.
                    Data.columnNameTrue = "[ID]," + Data.columnNameTrue.TrimEnd(',', ' ');

                    WriteTextCreate(Data.sFileName, Data.columnNameTrue);
                    Cache.UpdateContent("columnNameTrue", Data.columnNameTrue);
                    j = SQLiteCalss.CardDetailsWindow(ocrCardlistView, datatj, 1, 20);
                }
            }
            catch (Exception ex) { WriteLog(GetErrLog("", ex)); }
            return j;
        }
        /// <summary>
        /// 显示名片详情
        /// </summary>
        /// <param name="ocrCardlistView"></param>
        /// <param name="cardinfo"></param>
        /// <param name="GridCardinfo"></param>
        /// <param name="faceCard"></param>
        public static void GetCardData(ListView ocrCardlistView, Grid cardinfo, Grid GridCardinfo, Image faceCard)
        {
            try
            {
                // Shows the detail panes for the first selected row. If that row is not a
                // DataRowView, the panes become visible but nothing is filled in.
                if (ocrCardlistView.SelectedItems.Count > 0)
                {
                    cardinfo.Visibility = Visibility.Visible;
                    GridCardinfo.Visibility = Visibility.Visible;
                    DataRowView dataRow1 = ocrCardlistView.SelectedItems[0] as DataRowView;
                    if (dataRow1 != null)
                    {
                        RowDefinition GridCardinfo_Row0 = GridCardinfo.RowDefinitions[0];
                        double H0 = GridCardinfo_Row0.ActualHeight;
                        // A first row shorter than 10 px is treated as collapsed and opened to 200
                        // px.
                        if (H0 < 10) { GridCardinfo_Row0.Height = new GridLength(200); }
                        string Id = dataRow1["ID"].ToString();
                        int Id2 = Data.DataStingToint(Id);
                        Window mainWindow = Application.Current.MainWindow;
                        StackPanel datacolumn0 = mainWindow.FindName("datacolumn0") as StackPanel;
                        StackPanel datacolumn1 = mainWindow.FindName("datacolumn1") as StackPanel;

                        ColumnDefinition GridSplitterCard_colum1 = cardinfo.ColumnDefinitions[1];
                        // SetCardInfo fills the first column for this Id and returns a value.
                        // Base64-like text shows the photo column at 113 px and decodes the image;
                        // anything else collapses that column to zero width.
                        string txt = SQLiteCalss.SetCardInfo(Id2, datacolumn0);
                        if (IsBase64Formatted(txt))
                        {
                            datacolumn1.Visibility = Visibility.Visible;
                            GridSplitterCard_colum1.Width = new GridLength(113);
                            SetImageFromBase64(txt, faceCard);
                        }
                        else
                        {
                            GridSplitterCard_colum1.Width = new GridLength(0);
                            datacolumn1.Visibility = Visibility.Hidden;
                        }


                    }
                }
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
        }
        /// <summary>
        /// 单表画像返回
        /// </summary>
        /// <param name="base64String"></param>
        /// <param name="faceCard"></param>
        public static void SetImageFromBase64(string base64String, Image faceCard)
        {
            try
            {
                // Invalid base64 or image data is printed and logged, and the current image is
                // left as it was.
                byte[] imageBytes = Convert.FromBase64String(base64String);
                using (MemoryStream ms = new MemoryStream(imageBytes))
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms;
                    // OnLoad reads the whole stream during EndInit, so the image stays usable
                    // after the using block disposes the MemoryStream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();

                    faceCard.Source = bitmapImage;
                }
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
        }
        /// <summary>
        /// 过滤数据
        /// </summary>
        /// <param name="ocrCardlistView"></param>
        /// <param name="cardinfo"></param>
        /// <param name="GridCardinfo"></param>
        /// <param name="ocrCardinfo"></param>
        /// <param name="faceCard"></param>
        /// <param name="toggleBtn"></param>
        public static void OLCardData(ListView ocrCardlistView, Grid cardinfo, Grid GridCardinfo, Grid ocrCardinfo, Image faceCard, ToggleButton toggleBtn, TextBlock datatj)
        {
            // Collapses the toggle row, reloads the card list and, when it has rows, shows details
            // for the selected row.
            RowDefinition ocrCardinfo_Row0 = ocrCardinfo.RowDefinitions[0];
            ocrCardinfo_Row0.Height = new GridLength(0);
            toggleBtn.Height = 0;
            toggleBtn.Visibility = Visibility.Hidden;
            int j = SQLiteCalss.CardDetailsWindow(ocrCardlistView, datatj, 1, 20);
            if (j > 0)
            {
                MainClass.GetCardData(ocrCardlistView, cardinfo, GridCardinfo, faceCard);
            }
        }
        /// <summary>
        /// 点击列表显示名片详情
        /// </summary>
        /// <param name="cardinfo"></param>
        /// <param name="GridCardinfo"></param>
        /// <param name="ocrCardinfo"></param>
        /// <param name="faceCard"></param>
        /// <param name="toggleBtn"></param>
        public static void MyListView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e, Grid ocrCardinfo, Grid GridCardinfo, Grid cardinfo, Image faceCard, ListView ocrCardlistView, ToggleButton toggleBtn, StackPanel datacolumn0)
        {
            // The old fields and photo are cleared first, so nothing from the previous card
            // remains when the new one has fewer fields or no photo; the toggle is then shown at
            // 15 px.
            datacolumn0.Children.Clear();
            faceCard.Source = null;
            MainClass.GetCardData(ocrCardlistView, cardinfo, GridCardinfo, faceCard);
            toggleBtn.Visibility = Visibility.Visible;
            toggleBtn.Height = 15;
            RowDefinition ocrCardinfo_Row0 = ocrCardinfo.RowDefinitions[0];
            ocrCardinfo_Row0.Height = new GridLength(15);
        }
        /// <summary>
        /// 导出到Excel或SQL文件
        /// </summary>
        /// <param name="pb"></param>
        /// <param name="ocrCardlistView"></param>
        public static void ExportCardExcel2(ProgressBar pb, ListView ocrCardlistView)
        {
            try
            {
                // The whole export runs inside one dispatcher call. An .xlsx export goes to
                // NpoiClass without setting "isexcel"; an .sql export writes the generated
                // statements, sets "isexcel" and offers to open the file.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                    {
                        Filter = "Excel Files (*.xlsx)|*.xlsx|SQL Files (*.sql)|*.sql",
                        Title = "选择保存文件的位置和格式",
                        FileName = "exported_file_beldarex.cn"
                    };
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        string filePath = saveFileDialog.FileName;
                        JArray queryData = SQLiteCalss.QueryData("", pb, ocrCardlistView);

                        if (filePath.EndsWith(".xlsx"))
                        {
                            // Export to Excel
                            NpoiClass.ExportCardExcel(queryData, filePath, true);
                        }
                        else if (filePath.EndsWith(".sql"))
                        {
                            // SQL export needs rank 21 or above; lower ranks get the purchase
                            // prompt and nothing is written.
                            if (Data.Rank() < 21) { NotVipMsn(null, "级别不够，请选择具SVIP以上级别的套餐充值"); return; }
                            // Export to SQL
                            string sqlStatement = GenerateCreateTableAndInsertSQL(queryData);
                            File.WriteAllText(filePath, sqlStatement);
                            Cache.UpdateContent("isexcel", "true");
                            // 询问用户是否打开导出的文件
                            string msg = "导出成功，需要打开此文件吗？";
                            var dr = ChoiceMsn(null, "Choice", msg);
                            if (dr == false) { return; }
                            Process.Start(filePath);
                        }
                        else
                        {
                            InfoMsn("导出失败，请选择有效的文件格式。");
                        }
                    }
                }));
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); }
        }

        /// <summary>
        /// Builds one CREATE TABLE and one multi-row INSERT for the table jmocrdata. Column names
        /// and types come from the first row only: ID becomes INT, base64-like values TEXT,
        /// everything else VARCHAR(255).
        /// </summary>
        public static string GenerateCreateTableAndInsertSQL(JArray queryData)
        {
            string tableName = "jmocrdata";
            List<string> columnNames = new List<string>();
            Dictionary<string, string> columnTypes = new Dictionary<string, string>();

            // 确定列名和数据类型
            if (queryData.Count > 0)
            {
                // Properties that appear only in later rows are not among the columns and are left
                // out of the INSERT.
                JObject firstRow = (JObject)queryData[0];
                columnNames.AddRange(firstRow.Properties().Select(p => p.Name));

                foreach (var columnName in columnNames)
                {
                    string value = firstRow[columnName]?.ToString();
                    string columnType = "VARCHAR(255)"; // 默认类型  

                    // 判断是否为IsBase64Formatted 类型  
                    if (!string.IsNullOrEmpty(value) && MainClass.IsBase64Formatted(value))
                    {
                        columnType = "TEXT";
                    }

                    // 设置ID列的类型  
                    if (columnName == "ID") columnType = "INT";

                    columnTypes[columnName] = columnType;
                }
            }

            // 生成创建表的SQL语句
            string createTableSql = $"CREATE TABLE `{tableName}` (\n";
            for (int i = 0; i < columnNames.Count; i++)
            {
                string columnName = columnNames[i];
                createTableSql += $"    `{columnName}` {columnTypes[columnName]}";
                if (i < columnNames.Count - 1)
                {
                    createTableSql += ",\n";
                }
                else
                {
                    createTableSql += "\n";
                }
            }
            createTableSql += ");";

            // 生成插入数据的SQL语句
            string insertSql = $"INSERT INTO {tableName} ({string.Join(", ", columnNames.Select(c => $"`{c}`"))}) VALUES ";

            // 生成并拼接插入数据的SQL语句
            List<string> values = new List<string>();
            foreach (JObject row in queryData)
            {
                List<string> rowValues = new List<string>();
                foreach (var columnName in columnNames)
                {
                    // A column missing from a row becomes NULL. Other values are quoted, with
                    // backslashes doubled and single quotes doubled, so it's becomes 'it''s'.
                    string value = row.Property(columnName) != null ? row[columnName].ToString() : null;
                    if (value != null)
                    {
                        rowValues.Add($"'{value.Replace("\\", "\\\\").Replace("'", "''")}'");
                    }
                    else
                    {
                        rowValues.Add("NULL");
                    }
                }
                values.Add($"({string.Join(", ", rowValues)})");
            }
            insertSql += string.Join(", ", values) + ";";

            // 将建表SQL和插入数据SQL拼接在一起
            string fullSql = $"{createTableSql}\n\n{insertSql}";

            return fullSql;
        }
        /// <summary>
        /// 返回名片列表的行数
        /// </summary>
        /// <param name="ocrCardlistView"></param>
        /// <returns></returns>
        public static int ShezhiPopup(ListView ocrCardlistView)
        {
            // Returns the list's current item count.
            int count = ocrCardlistView.Items.Count;
            return count;
        }
        /// <summary>
        /// 从配置表中读取format，并保持到到当前模块
        /// </summary>
        /// <param name="outformatCard"></param>
        public static void OutformatCard_Loaded(ComboBox outformatCard)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The second read gives the stored combo box index as text, which is converted and
                // selected.
                SQLiteCalss.ReadFormatValueFromConfigTable("business_card", "Config", "format");
                string NameStr = SQLiteCalss.ReadFormatValueFromConfigTable("0", Data.sqlConfigTabName, Data.sqlConfigColName);
                // 将 read_format_value 转换为整数并赋值给 SelectedIndex
                int index = Data.DataStingToint(NameStr);
                outformatCard.SelectedIndex = index;
            }));
        }

        /// <summary>
        /// 恢复数据
        /// </summary>
        /// <returns></returns>
        public static bool RestoreSqlData()
        {
            // Copies the ".bak" file that Delete_SQL made back over the database file, up to five
            // attempts. An IOException, such as a locked file, waits one second before the next
            // attempt; other errors retry at once. On success OcridCache is reset and true is
            // returned.
            string src = SQLiteCalss.DataFilePathName;
            string dest = src + ".bak";
            int retryCount = 0;
            while (retryCount < 5)
            {
                try
                {
                    // The backup is opened for reading and the database file is created again,
                    // which empties it before the copy.
                    using (FileStream srcStream = new FileStream(dest, FileMode.Open, FileAccess.Read))
                    using (FileStream destStream = new FileStream(src, FileMode.Create, FileAccess.Write)) { srcStream.CopyTo(destStream); OcridCache.Reset(); return true; }
                }
                catch (IOException ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog(src, ex)); Thread.Sleep(1000); }
                catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog(src, ex)); }
                retryCount++;
            }
            return false;
        }

        /// <summary>
        /// An empty list needs no clearing and returns true. Otherwise EnsureExportedBeforeClear
        /// must confirm or perform an export first, and only then does Delete_SQL ask for the final
        /// confirmation.
        /// </summary>
        public static async Task<bool> BtnDelete_SQL(ListView ocrCardlistView, Grid cardinfo, Grid GridCardinfo, ProgressBar pb, Grid ocrCardinfo, System.Windows.Controls.Primitives.ToggleButton toggleButton)
        {
            int listcount = ocrCardlistView.Items.Count;
            if (listcount < 1) return true;
            // 清空前先确认已导出
            if (!await MainClass.EnsureExportedBeforeClear(pb, ocrCardlistView))  return false;
            // 执行清空逻辑
            return Delete_SQL(ocrCardlistView, GridCardinfo, pb, ocrCardinfo, toggleButton);
        }

        /// <summary>
        /// 清空表格数据（同时备份本地数据)
        /// </summary>
        /// <returns></returns>
        public static bool Delete_SQL(ListView ocrCardlistView, Grid GridCardinfo, ProgressBar pb, Grid ocrCardinfo, System.Windows.Controls.Primitives.ToggleButton toggleButton)
        {
            try
            {
                // 在清空数据之前询问用户
                string msg = "本操作将清空数据，清空后不可还原，确定要清空吗？";
                var dr = ChoiceMsn(pb, "Choice", msg);
                if (dr == false) { return false; }
                // The backup is made before DeleteTab, so RestoreSqlData can undo the clear.
                Pic.CopyFile(SQLiteCalss.DataFilePathName, SQLiteCalss.DataFilePathName +".bak", true);                
                int rowsAffected = SQLiteCalss.DeleteTab();
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // The list and the panes are reset only when rows were actually deleted.
                    if (rowsAffected > 0)
                    {
                        ocrCardlistView.ItemsSource = null;
                        MainClass.ToggleBtn(GridCardinfo, ocrCardinfo, toggleButton);
                    }
                }));
                // Resetting both keys means the next clear again requires an export.
                Cache.UpdateContent("isexcel", "false");
                Cache.UpdateContent("exported_file_path", "");
                return true;
            }
            catch (Exception ex) { ExMsnStr(ex.ToString()); WriteLog(GetErrLog("", ex)); return false; }
        }

        /// <summary>
        /// 清空表格时修改控件大小
        /// </summary>
        /// <param name="GridCardinfo"></param>
        /// <param name="ocrCardinfo"></param>
        /// <param name="toggleButton"></param>
        public static void ToggleBtn(Grid GridCardinfo, Grid ocrCardinfo, System.Windows.Controls.Primitives.ToggleButton toggleButton)
        {
            // Acts only when the detail grid is visible: it collapses the first row of both grids
            // and hides the toggle button.
            if (GridCardinfo.Visibility == Visibility.Visible)
            {
                RowDefinition ocrCardinfo_Row0 = ocrCardinfo.RowDefinitions[0];
                RowDefinition GridCardinfo_Row0 = GridCardinfo.RowDefinitions[0];
                ocrCardinfo_Row0.Height = new GridLength(0);
                GridCardinfo_Row0.Height = new GridLength(0);
                toggleButton.Height = 0;
                toggleButton.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 检查依据照片动态加行
        /// </summary>
        /// <param name="detect_photo"></param>
        /// <param name="selectedName"></param>
        public static void IsDetect_photo(CheckBox detect_photo, string selectedName = "")
        {
            // With no name given, the format stored in the Config table decides; the
            // photo-detection box is shown only for "idcardfront".
            if (selectedName == "")
            {
                selectedName = SQLiteCalss.ReadFormatValueFromConfigTable("business_card", "Config", "format");
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (selectedName != "idcardfront")
                    {
                        detect_photo.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        detect_photo.Visibility = Visibility.Visible;
                    }
                }));
        }
        /// <summary>
        /// 更改图标标题
        /// </summary>
        public static string SetWinTitle(ComboBox outformatCard)
        {
            // Stores the current index in the cache as "lodsindex", then branches on
            // Data.titleindex. When it equals Data.lodindexV, the general title is used and the
            // Config table is synced from the saved settings format if that differs from
            // "business_card". Otherwise that index is selected, the other items are hidden, and
            // the title and both Config values come from the selected item.
            string title = "";
            string format_value_str = "business_card";
            int inedx = outformatCard.SelectedIndex;
            Cache.UpdateContent("lodsindex", inedx.ToString());
            int lodsindex = Data.DataStingToint(Data.titleindex);
            string read_format_value = OcrCardAll.Properties.Settings.Default.format;
            // In the sync branch the combo box index is read back from the config table after the
            // format is written, and both values are written again.
            if (lodsindex == Data.lodindexV)
            {
                title = "眼精星票证识别系统";
                if (read_format_value != format_value_str)
                {
                    SQLiteCalss.UpdateFormatValueInConfigTable(read_format_value, "Config", "format", "business");
                    string read_format_name = SQLiteCalss.ReadFormatValueFromConfigTable("0", Data.sqlConfigTabName, Data.sqlConfigColName);
                    int formatname = Data.DataStingToint(read_format_name);

                    outformatCard.SelectedIndex = formatname;
                    SQLiteCalss.UpdateFormatValueInConfigTable(read_format_value, "Config", "format", "business");
                    SQLiteCalss.UpdateFormatValueInConfigTable(read_format_name, Data.sqlConfigTabName, Data.sqlConfigColName, "0");
                }
            }
            else
            {

                // Casting SelectedItem to ComboBoxItem assumes the index points to a ComboBoxItem;
                // an index outside the list leaves SelectedItem null and selectedItem.Name throws.
                outformatCard.SelectedIndex = lodsindex;
                // 获取 ComboBox 中选定项
                ComboBoxItem selectedItem = (ComboBoxItem)outformatCard.SelectedItem;

                // 获取 ComboBox 选定项目的名称
                format_value_str = selectedItem.Name;
                RemoveComboBoxItemsExcept(outformatCard, format_value_str);
                title = "眼精星" + selectedItem.Content.ToString() + "识别系统";
                SQLiteCalss.UpdateFormatValueInConfigTable(format_value_str, "Config", "format", "business");
                SQLiteCalss.UpdateFormatValueInConfigTable(lodsindex.ToString(), Data.sqlConfigTabName, Data.sqlConfigColName, "0");
            }
            return title;
        }
        // 隐藏除指定名称外的下拉菜单项
        public static void RemoveComboBoxItemsExcept(ComboBox outformatCard, string name)
        {
            // Items are collapsed, not removed, so indexes stay stable; entries that are not
            // ComboBoxItem stay visible.
            try
            {
                for (int i = outformatCard.Items.Count - 1; i >= 0; i--)
                {
                    if (outformatCard.Items[i] is ComboBoxItem comboBoxItem)
                    {
                        if (comboBoxItem.Name != name)
                        {
                            comboBoxItem.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除下拉菜单项时发生错误：" + ex.Message);
            }
        }


        /// <summary>
        /// Extracts key=value pairs: "{a=1, b = x}" gives a → "1" and b → "x". A repeated key keeps
        /// its last value, and a null input is caught and returns null.
        /// </summary>
        public static Dictionary<string, string> ParseString(string inputString)
        {
            try
            {
                Regex regex = new Regex(@"(\w+)\s*=\s*([^,}]+)"); // 匹配等号左右的键值对  
                MatchCollection matches = regex.Matches(inputString);
                Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
                foreach (Match match in matches)
                {
                    string key = match.Groups[1].Value.Trim();
                    string value = match.Groups[2].Value.Trim();
                    keyValuePairs[key] = value;
                }
                return keyValuePairs;
            }
            catch (Exception ex)
            {
                // 处理异常  
                Console.WriteLine("解析字符串时出现异常：" + ex.Message);
                WriteLog(GetErrLog("", ex));
                return null; // 返回默认值表示解析失败  
            }
        }


        /// <summary>
        /// 排序Listview
        /// </summary>
        /// <param name="listView">ListView实例</param>
        /// <param name="sortBy">要排序的字段名称</param>
        /// <param name="direction">排序方向，默认为 Ascending（升序）</param>
        public static void SortListView(ListView listView, string sortBy, ListSortDirection direction = ListSortDirection.Ascending)
        {
            // A null list throws inside the try and is only logged.
            try
            {
                if (listView == null)
                {
                    throw new ArgumentNullException(nameof(listView), "ListView is null.");
                }
                // Each call adds a SortDescription; descriptions from earlier calls stay and take
                // precedence over this one.
                listView.Items.SortDescriptions.Add(new SortDescription(sortBy, direction));

            }
            catch (Exception ex)
            {
                // 处理异常  
                Console.WriteLine("排序时出现异常：" + ex.Message);
                WriteLog(GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Looks for "%25" followed by two hex digits: "%2520" matches, while "%20" and a lone
        /// "%25" do not.
        /// </summary>
        public static bool IsPossiblyDoubleEncoded(string input)
        {
            // 检查是否存在多重编码的特征，例如 %25 是 % 的编码
            string pattern = @"%25[0-9A-Fa-f]{2}";
            MatchCollection matches = Regex.Matches(input, pattern);

            return matches.Count > 0; // 如果找到匹配，表示可能是多重编码
        }
        public static bool IsSystemVersionLowerThanRequired()
        {
            Version version = Environment.OSVersion.Version;
            // Windows 7 is 6.1
            int requiredMajor = 6;
            int requiredMinor = 1;
            int requiredBuild = 7601; // Service Pack 1
            int requiredRevision = 17514;

            // 检查主次版本号  
            if (version.Major < requiredMajor)
            {
                // The version is compared part by part against 6.1.7601.17514, stopping at the
                // first difference: 6.0 and 6.1.7600 are lower, while 6.2 and 10.0 are not.
                return true;
            }
            if (version.Major == requiredMajor)
            {
                if (version.Minor < requiredMinor)
                {
                    return true;
                }
                if (version.Minor == requiredMinor)
                {
                    if (version.Build < requiredBuild)
                    {
                        return true;
                    }
                    if (version.Build == requiredBuild)
                    {
                        if (version.Revision < requiredRevision)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        // 设置TLS协议及连接参数
        public static void HttpsSSLFalse()
        {
            // Enables TLS 1.0, 1.1 and 1.2 for later HttpWebRequest and WebClient calls in the
            // process, raises the per-host connection limit to 200 and keeps idle connections for
            // 200 seconds.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 200;
            ServicePointManager.MaxServicePointIdleTime = 200000;
            // The callback accepts a server certificate only when sslPolicyErrors is None.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
        }
        /// <summary>
        /// 是否基础版win7
        /// </summary>
        /// <returns></returns>
        public static bool IsWindows7BelowSP1()
        {
            // 获取操作系统版本
            Version version = Environment.OSVersion.Version;
            // 检查是否为 Windows 7，但不是 SP1 版本
            string FullVersion = Environment.OSVersion.ToString();
            // On version 6.1, the result depends only on whether the OSVersion text contains
            // "Service Pack 1".
            if (version.Major == 6 && version.Minor == 1) // Windows 7 的主次版本为 6.1
            {
                if (!FullVersion.Contains("Service Pack 1"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 是否sp1版win7
        /// </summary>
        /// <returns></returns>
        public static bool IsWindows7SP1()
        {
            // 获取操作系统版本
            Version version = Environment.OSVersion.Version;
            // 检查是否为 Windows 7 SP1 版本
            string FullVersion = Environment.OSVersion.ToString();
            // Uses the same test as IsWindows7BelowSP1 with the opposite result on 6.1; every
            // other version gives false in both.
            if (version.Major == 6 && version.Minor == 1) // Windows 7 的主次版本为 6.1
            {
                if (FullVersion.Contains("Service Pack 1"))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// 添加结构AI按钮
        /// </summary>
        /// <param name="ComboBoxName"></param>
        /// <returns></returns>
        public static void JieGouButton_IsVisible(string ComboBoxName, Button boxname)
        {
            // Shows the button only for the same three format names that IsAiocr accepts.
            if (ComboBoxName != "jiegou_tx" && ComboBoxName !="AIocr" && ComboBoxName!= "RecognizeGeneralStructure")
            {
                boxname.Visibility = Visibility.Hidden;
            }
            else
            {
                boxname.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// 是否结构AI
        /// </summary>
        /// <param name="selectedName"></param>
        /// <returns></returns>
        public static bool IsAiocr(string selectedName)
        {
            bool boolocr = false;
            // True only for "jiegou_tx", "AIocr" and "RecognizeGeneralStructure".
            if (selectedName == "jiegou_tx" || selectedName == "AIocr"  ||selectedName == "RecognizeGeneralStructure")
            {
                boolocr = true;
            }
            return boolocr;
        }
        /// <summary>
        /// 导出名片excel
        /// </summary>
        /// <param name="pb"></param>
        /// <param name="ocrCardlistView"></param>
        public static async Task<bool> ExportCardExcel(ProgressBar pb, ListView ocrCardlistView)
        {
            string tmpPath = "";
            try
            {
                // Exports the card list to .xlsx through a temporary file and replaces the target
                // only after the export succeeded. Returns false on cancel, wrong extension, no
                // data or any failure, and true after the file is in place.
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    Title = "选择保存文件的位置和格式",
                    FileName = "exported_file_beldarex.cn"
                };
                if (saveFileDialog.ShowDialog() != true) return false;

                string filePath = saveFileDialog.FileName;
                if (!filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    InfoMsn("仅支持导出 .xlsx 文件");
                    return false;
                }

                var queryData = SQLiteCalss.QueryData("", pb, ocrCardlistView);
                if (queryData == null || queryData.Count == 0)
                {
                    InfoMsn("没有可导出的数据");
                    return false;
                }

                // The progress window is modeless and owned by the main window; it is closed in
                // finally whatever the export result.
                var progress = new Msn("progress", "正在导出 Excel...", true) { Owner = System.Windows.Application.Current.MainWindow };
                progress.Show();

                // The temporary file sits beside the target, for example "out.xlsx.<32
                // hex>.tmp.xlsx", so a failed export leaves any existing file at the chosen path
                // untouched.
                tmpPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp.xlsx";

                bool ok = false;
                try
                {
                    ok = await NpoiClass.ExportCardExcelAsync(queryData, tmpPath, true, progress);
                }
                catch (Exception exportEx)
                {
                    WriteLog(GetErrLog("ExportCardExcelAsync", exportEx));
                    ok = false;
                }
                finally
                {
                    try { progress?.Close(); } catch { }
                }

                if (!ok || !File.Exists(tmpPath))
                {
                    // 导出未成功，删除临时文件（若存在），不执行后续删除 DB 的流程
                    TryDeleteFile(tmpPath);
                    InfoMsn("导出未完成或文件无效，未执行删除");
                    return false;
                }

                // 成功：替换目标文件（覆盖），然后更新缓存并提示打开
                try
                {
                    // File.Move does not overwrite, so an existing target is deleted first.
                    if (File.Exists(filePath)) File.Delete(filePath);
                    File.Move(tmpPath, filePath);
                }
                catch (Exception moveEx)
                {
                    TryDeleteFile(tmpPath);
                    InfoMsn("导出文件替换失败：" + moveEx.Message);
                    WriteLog(GetErrLog("导出文件替换失败", moveEx));
                    return false;
                }

                var dr = ChoiceMsn(pb, "Choice", "导出成功，现在打开吗？");
                if (dr == true) OpenUrl(filePath);

                // "isexcel" is set only after a successful replace, which lets
                // EnsureExportedBeforeClear allow the next clear.
                Cache.UpdateContent("isexcel", "true");
                Cache.UpdateContent("exported_file_path", filePath);

                return true;
            }
            catch (Exception ex)
            {
                TryDeleteFile(tmpPath);
                ExMsnStr(ex.ToString());
                WriteLog(GetErrLog("ExportCardExcel", ex));
                return false;
            }
        }

        // 删除文件，失败时记录日志
        private static void TryDeleteFile(string path)
        {
            // Ignores empty paths and missing files; a failed delete is logged, not thrown.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch (Exception ex) { WriteLog(GetErrLog("TryDeleteFile:" + path, ex)); }
        }


        /// <summary>
        /// 用于在清空数据库前提醒没有导出时它先帮你进行导出（针对名片扫描模块）
        /// </summary>
        /// <param name="pb"></param>
        /// <param name="ocrCardlistView"></param>
        /// <returns>true：无需导出或导出已完成；false：用户取消或导出未完成</returns>
        public static async Task<bool> EnsureExportedBeforeClear(ProgressBar pb, ListView ocrCardlistView)
        {
            // An empty list needs no export. A previous successful export is accepted through
            // "isexcel", which stays set until Delete_SQL resets it.
            int listcount = ocrCardlistView.Items.Count;
            if (listcount < 1) return true;
            if (Cache.GetCache("isexcel") == "true") return true; // 已经导出，直接放行
                                                                  // 询问用户是否需要先导出
            string msg = "本操作需先导出数据，确定要导出数据吗？";
            var dr = ChoiceMsn(pb, "Choice", msg);
            if (dr == false) return false; // 用户取消
            bool exportOk = await ExportCardExcel(pb, ocrCardlistView);
            if (!exportOk)
            {
                // 导出未完成或失败
                InfoMsn("导出未完成，已取消操作");
                return false;
            }
            // 导出完成
            return true;
        }


        /// <summary>
        /// 未绑定电话时提示加微信领取金币
        /// </summary>
        public static void GetPhone()
        {
            // Runs only when no phone number is cached.
            string phone = Cache.GetCache("phone");
            if (phone == null || phone == "")
            {
                // Ranks 9 to 20 and ranks above 20 get different copyable prompts; ranks up to 8
                // see nothing.
                if (Data.Rank() > 8 && Data.Rank() < 21)
                {
                    Msn.InfoMsnWithCopy("加微信送20个金币，微信号：demo_wx01", "demo_wx01");
                }
                else if (Data.Rank() > 20)
                {
                    Msn.InfoMsnWithCopy("加微信送30个金币，微信号：demo_wx01", "demo_wx01");
                }
            }
        }
    }
}
