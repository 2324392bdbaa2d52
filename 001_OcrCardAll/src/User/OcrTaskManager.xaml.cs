/*
 * Shows OCR tasks for the current format in a paged grid, filtered by status, that is read from a
 * local SQLite index, and fills that index from a remote task API. On load, a background pass
 * prepares the caches, syncs the index by max id (full, incremental or none, then active tasks),
 * sets _firstSyncDone and loads the grid; a 30-second timer then reloads silently. Processing
 * tasks, or else the lowest pending one, are bound to the WebSocket manager and polled every two
 * seconds, with HTTP checks only after three minutes without a push. Results are saved as
 * <ocrid>.json under LocalOcrFileCache.Dir, indexed, and imported through Import_Data, while
 * OcridCache records which ocrids were imported.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OcrCardAll;
using OcrCardAll.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OcrCardAll.User
{
    public partial class OcrTaskManager : UserControl
    {
        /// <summary>
        /// Prefix for every URL built by BuildUrl and for relative paths in BuildFileUrl. While it
        /// is empty, BuildUrl yields _apiPath plus the query, and BuildFileUrl turns "out/1.json"
        /// into "/out/1.json".
        /// </summary>
        private string _baseUrl = "";
        /// <summary>
        /// Endpoint for every request built through BuildUrl. RetryTask, DeleteRemote and
        /// DoClearAll read Data.get_tasksUrl directly and append their query by hand, so their keys
        /// and values are not escaped the way BuildUrl escapes them.
        /// </summary>
        private readonly string _apiPath = Data.get_tasksUrl;

        /// <summary>
        /// Upper bound on polls per task, counted in _taskPollTotalCounts. Polls numbered 1 to 200
        /// run, and the tick that reaches 201 stops the timer. At one poll every
        /// POLL_INTERVAL_SECONDS, a single uninterrupted run lasts about 400 seconds.
        /// </summary>
        private const int POLL_MAX_RETRIES = 200;
        private const int POLL_INTERVAL_SECONDS = 2;
        /// <summary>
        /// Created in UserControl_Loaded and stopped and set to null in UserControl_Unloaded. Each
        /// tick reloads the grid silently from the local index.
        /// </summary>
        private DispatcherTimer _globalRefreshTimer;

        private const int IMPORT_PAGE_SIZE = 20;
        /// <summary>
        /// Page size for the getretrylist requests of the batch retry, used both for the first page
        /// and for every later page the worker fetches.
        /// </summary>
        private const int RETRY_PAGE_SIZE = 20;

        /// <summary>
        /// Interval of _globalRefreshTimer. A tick that finds a load already running returns at the
        /// in-flight gate and waits for the next interval.
        /// </summary>
        private const int GLOBAL_REFRESH_SECONDS = 30;

        /// <summary>
        /// Page size for the paged syncs against the server: full, incremental, refresh button and
        /// import list. SyncActiveTasks asks for 100 per page instead.
        /// </summary>
        private const int FIRST_SYNC_PAGE_SIZE = 50;
        /// <summary>
        /// Worker that CancelImport_Click can cancel. Only DoBatchImportFromLocal and
        /// DownloadAllNotDownloaded set it, and their completion handlers set it back to null. The
        /// batch-retry worker is never stored here.
        /// </summary>
        private BackgroundWorker _currentImportWorker;
        /// <summary>
        /// How long a task relies on WebSocket pushes alone. PollSingleTask divides it by
        /// POLL_INTERVAL_SECONDS: 180 / 2 = 90. Polls 1 to 90 only check for a push, and from poll
        /// 91 on the server is also asked over HTTP.
        /// </summary>
        private const int WS_WAIT_SECONDS = 3 * 60;

        /// <summary>
        /// Age limit in hours, used in two places: the startup sweep of non-success index rows, and
        /// CheckRetryExpiry, which refuses a retry once a task's creation time lies further back
        /// than this.
        /// </summary>
        private const int TASK_EXPIRE_HOURS = 1124;

        /// <summary>
        /// Every task of the last load, newest Id first. The four status collections hold the same
        /// OcrTaskItem instances, so a change made to an item is seen through every collection that
        /// holds it.
        /// </summary>
        private ObservableCollection<OcrTaskItem> _allTasks = new ObservableCollection<OcrTaskItem>();
        private ObservableCollection<OcrTaskItem> _displayTasks = new ObservableCollection<OcrTaskItem>();

        /// <summary>
        /// Status buckets, refilled on every apply. Tasks with status "timeout" go into
        /// _failedTasks. A status other than completed, failed, timeout, processing or pending
        /// lands only in _allTasks.
        /// </summary>
        private ObservableCollection<OcrTaskItem> _successTasks = new ObservableCollection<OcrTaskItem>();
        private ObservableCollection<OcrTaskItem> _failedTasks = new ObservableCollection<OcrTaskItem>();
        private ObservableCollection<OcrTaskItem> _processingTasks = new ObservableCollection<OcrTaskItem>();
        private ObservableCollection<OcrTaskItem> _pendingTasks = new ObservableCollection<OcrTaskItem>();

        /// <summary>
        /// null means no filter; otherwise one of "success", "failed", "processing" or "pending".
        /// It picks the bucket shown in the grid and, in LoadTasksFromLocal, the count that the
        /// page total is computed from.
        /// </summary>
        private string _currentFilter = null;
        /// <summary>
        /// Copy of the current run's poll count, kept only while the task's timer exists.
        /// StopPollingTask and StopAllPolling remove it.
        /// </summary>
        private Dictionary<int, int> _pollingRetryCounts = new Dictionary<int, int>();
        /// <summary>
        /// One DispatcherTimer per task being polled. An entry here makes StartPollingTask return
        /// early and makes EnsureSingleTaskPolling leave the task alone.
        /// </summary>
        private Dictionary<int, DispatcherTimer> _pollingTimers = new Dictionary<int, DispatcherTimer>();

        /// <summary>
        /// Polls made for a task across runs. StopPollingTask leaves the entry in place, so a
        /// restarted poll continues the count. It is removed when a task completes, fails or is
        /// retried, and StopAllPolling clears it. EnsureSingleTaskPolling restarts nothing once the
        /// count reaches POLL_MAX_RETRIES.
        /// </summary>
        private Dictionary<int, int> _taskPollTotalCounts = new Dictionary<int, int>();

        /// <summary>
        /// Returned by GetCachedFilenames. The local apply fills it with &lt;Id&gt;.json paths
        /// under LocalOcrFileCache.Dir. The remote apply fills it with file URLs of completed .json
        /// results that are not yet imported.
        /// </summary>
        private List<string> _cachedFilenames = new List<string>();

        private int _totalCount = 0;
        /// <summary>
        /// Shown in txtLimit. Only the remote apply changes it, taking the server's "limit"; the
        /// local path only displays it.
        /// </summary>
        private int _pageLimit = 20;
        private int _successCount = 0;
        private int _failedCount = 0;
        private int _processingCount = 0;
        private int _pendingCount = 0;

        /// <summary>
        /// Paging state. The pager and filter handlers set _currentPage, each apply sets
        /// _totalPage, and _pageSize is the slice size in ApplyFilterLocal as well as the "limit"
        /// that LoadTasks sends.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPage = 1;
        private int _pageSize = 20;

        /// <summary>
        /// Either 0 or 1, switched with Interlocked so that only one of LoadTasksFromLocal and
        /// LoadTasks runs at a time. A call made while a load is running returns at once and is not
        /// queued. The flag goes back to 0 on the UI thread once the result has been applied.
        /// </summary>
        private int _loadTasksInFlight = 0;

        /// <summary>
        /// Written by the startup background task after the sync step and read on the UI thread
        /// through ShouldUseLocal, hence volatile. It is set even when both the smart sync and the
        /// fallback sync threw.
        /// </summary>
        private volatile bool _firstSyncDone = false;
        private readonly object _firstSyncLock = new object();

        /// <summary>
        /// True from the moment ClearAll_Click is confirmed until DoClearAll returns. While it is
        /// set, StartPollingTask and EnsureSingleTaskPolling start nothing, so a reload cannot
        /// restart polling in the middle of the clear.
        /// </summary>
        private volatile bool _isClearing = false;

        /// <summary>
        /// Static and shared with every caller of Import_Data. It turns true when Import_Data skips
        /// an ocrid that OcridCache already holds, and both batch loops set it back to false before
        /// each entry. ossjpgurl below holds the last ossurl that Import_Data read.
        /// </summary>
        public static bool isydy = false;
        public static string ossjpgurl;

        /// <summary>
        /// Ocrids this control has bound on the WebSocket manager, used as a set; the byte value is
        /// always 1. UserControl_Unloaded walks it to Unbind and ClearRecentPush each one, while
        /// StopPollingTask and the WebSocket handler remove single entries.
        /// </summary>
        private readonly Dictionary<string, byte> _boundOcridsForWs =
            new Dictionary<string, byte>();

        public OcrTaskManager()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the control up each time it is loaded. It subscribes to WebSocket completions,
        /// shows the import overlay, runs the startup sync on a thread-pool thread and only then
        /// loads the grid, and starts the periodic refresh. The refresh timer starts at once, so a
        /// tick during a long sync loads whatever the index holds at that moment.
        /// </summary>
        public void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateFormatDisplay();

            try
            {
                // UserControl_Unloaded undoes this subscription. A failure here is logged and
                // loading continues; completions then arrive only through stored pushes and
                // polling.
                OcrWebSocketManager.Instance.OnOcrDone += OnOcrDoneFromWebSocket;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("[OcrTaskManager] 订阅 WebSocket 失败", ex));
            }

            // The import overlay also serves as the sync progress view. The cancel button is
            // disabled because no import worker exists yet and the sync itself cannot be
            // cancelled.
            importOverlay.Visibility = Visibility.Visible;
            importProgressBar.Minimum = 0;
            importProgressBar.Maximum = 100;
            importProgressBar.Value = 0;
            importProgressText.Text = "正在检查更新...";
            btnCancelImport.IsEnabled = false;
            btnCancelImport.Content = "同步中...";

            Task.Run(() =>
            {
                try
                {
                    // Both caches are prepared before the sync, whose full pass checks
                    // LocalOcrFileCache.Contains for every task. A failure here is only logged,
                    // and the sync still runs.
                    OcridCache.EnsureReady();
                    LocalOcrFileCache.EnsureReady();
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("预热缓存失败", ex));
                }

                try
                {
                    // Progress is marshalled to the UI thread. With a known total, the bar gets
                    // cur / total as a truncated percent, capped at 100; for example, 37 of 150
                    // gives 24. With a total of 0, only the count is shown.
                    SyncSmartStartup((cur, total, msg) =>
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (total > 0)
                            {
                                int p = (int)((double)cur / total * 100);
                                if (p > 100) p = 100;
                                importProgressBar.Value = p;
                                importProgressText.Text = $"{msg} {cur} / {total} 条";
                            }
                            else
                            {
                                importProgressText.Text = $"{msg} {cur} 条...";
                            }
                        }));
                    });
                }
                catch (Exception ex)
                {
                    // Only an exception thrown out of SyncSmartStartup reaches this fallback; a
                    // false return from the sync inside it does not. The fallback is a full
                    // index-only pass with its own progress text, and its return value is ignored.
                    MainClass.WriteLog(MainClass.GetErrLog("智能同步失败，走全量兜底", ex));
                    try
                    {
                        SyncAllIndexOnly((cur, total) =>
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (total > 0)
                                {
                                    int p = (int)((double)cur / total * 100);
                                    if (p > 100) p = 100;
                                    importProgressBar.Value = p;
                                    importProgressText.Text = $"全量同步 {cur} / {total} 条";
                                }
                                else
                                {
                                    importProgressText.Text = $"全量同步 {cur} 条...";
                                }
                            }));
                        });
                    }
                    catch (Exception ex2)
                    {
                        MainClass.WriteLog(MainClass.GetErrLog("兜底全量同步失败", ex2));
                    }
                }
                // 首次同步到此结束，之后按本地索引加载
                _firstSyncDone = true;

                // Runs after the sync whatever the sync's outcome. The number of removed rows is
                // logged only when it is above zero, and a failure does not stop the first load
                // below.
                try
                {
                    int swept = SQLiteCalss.DeleteExpiredNonSuccessRecords(TASK_EXPIRE_HOURS);
                    if (swept > 0)
                        MainClass.WriteLog($"[首次加载] 清理超时非成功记录 {swept} 条");
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("首次加载清理失败", ex));
                }

                // Back on the UI thread: the overlay and cancel button return to their import
                // role, and page 1 is loaded from the local index. _firstSyncDone is already true
                // here, so later handlers also take the local path.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    importOverlay.Visibility = Visibility.Collapsed;
                    btnCancelImport.IsEnabled = true;
                    btnCancelImport.Content = "取消导入";
                    _currentPage = 1;
                    LoadTasksFromLocal();
                }));
            });

            // Ticks run on the dispatcher. A tick that finds a load in flight returns at the gate
            // in LoadTasksFromLocal, and any exception is swallowed so the timer keeps running.
            _globalRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(GLOBAL_REFRESH_SECONDS)
            };
            _globalRefreshTimer.Tick += (s, ev) =>
            {
                try { LoadTasksFromLocal(true); }
                catch { }
            };
            _globalRefreshTimer.Start();
        }

        /// <summary>
        /// Tears down what loading and polling set up: stops WebSocket delivery, unbinds every
        /// ocrid this control bound, stops all poll timers, then stops the refresh timer. Each
        /// WebSocket step is wrapped on its own, so one failure does not stop the rest.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                OcrWebSocketManager.Instance.OnOcrDone -= OnOcrDoneFromWebSocket;
            }
            catch { }

            try
            {
                // ToList copies the entries before the loop, and the dictionary is cleared once
                // after it.
                foreach (var kv in _boundOcridsForWs.ToList())
                {
                    try { OcrWebSocketManager.Instance.Unbind(kv.Key); } catch { }
                    try { OcrWebSocketManager.Instance.ClearRecentPush(kv.Key); } catch { }
                }
                _boundOcridsForWs.Clear();
            }
            catch { }

            // StopAllPolling also drops the poll counters, so polling on a later load starts
            // counting from zero.
            StopAllPolling();

            if (_globalRefreshTimer != null)
            {
                _globalRefreshTimer.Stop();
                _globalRefreshTimer = null;
            }
        }

        /// <summary>
        /// Shows the display name of the format stored in the settings. The same setting is sent as
        /// "format" on list requests and stored with every index row.
        /// </summary>
        private void UpdateFormatDisplay()
        {
            string format = OcrCardAll.Properties.Settings.Default.format;
            string displayName = CaiDuanObject.GetFormatDisplayName(format);
            txtCurrentFormatName.Text = displayName;
        }

        /// <summary>
        /// Returns _firstSyncDone. Callers use it to choose between the local pair
        /// (LoadTasksFromLocal and ApplyFilterLocal) and the remote pair (LoadTasks and
        /// ApplyFilter). Nothing here sets it back to false, so the local pair is used once startup
        /// is done.
        /// </summary>
        private bool ShouldUseLocal()
        {
            if (!_firstSyncDone) return false;
            return true;
        }

        /// <summary>
        /// Blocking download of one result into LocalOcrFileCache.Dir as &lt;ocrid&gt;.json,
        /// followed by an index upsert and a cache mark. It sleeps between attempts, so callers run
        /// it on a worker thread. The optional arguments carry task metadata into the index row.
        /// Returns true once the file is on disk, even if the index write afterwards fails.
        /// </summary>
        private bool DownloadToLocalOnly(string remoteUrl, string ocrid, string serverTime = null,
                                       string status = null, string batchId = null,
                                       string jpgUrl = null, string errorInfo = null, int progress = 0)
        {
            if (string.IsNullOrEmpty(remoteUrl) || string.IsNullOrEmpty(ocrid)) return false;
            // Anything other than an absolute http or https URL is refused with a message. A local
            // file path taken from the index ends here.
            if (!remoteUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !remoteUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                MainClass.InfoMsn("网络不畅或远程文件已过期");
                return false;
            }

            string downloadUrl = remoteUrl;
            try
            {
                var ub = new UriBuilder(remoteUrl);
                string path = ub.Path;
                if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    int lastDot = path.LastIndexOf('.');
                    if (lastDot != -1) ub.Path = path.Substring(0, lastDot) + ".json";
                    downloadUrl = ub.Uri.ToString();
                }
            }
            catch
            {
                downloadUrl = remoteUrl;
            }

            string content = null;
            Exception lastEx = null;
            // Up to three attempts. An HTTP 429 calls ApiThrottle.Backoff(10) and waits 1500 * 2^i
            // ms, which gives 1.5 s, 3 s and then 6 s. Other exceptions wait 500 ms. An empty body
            // without an exception is retried at once, with no wait.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    content = OcrBatchProcessor.DownloadAndReadJson(downloadUrl);
                    if (!string.IsNullOrEmpty(content)) break;
                }
                catch (WebException wex)
                {
                    lastEx = wex;
                    var resp = wex.Response as HttpWebResponse;
                    if (resp != null && (int)resp.StatusCode == 429)
                    {
                        GetCookie.ApiThrottle.Backoff(10);
                        int backoffMs = 1500 * (int)Math.Pow(2, i);
                        Thread.Sleep(backoffMs);
                        continue;
                    }
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Thread.Sleep(500);
                }
            }

            // No content after three attempts means failure. The error is logged only when an
            // exception happened; an empty body leaves no log entry.
            if (string.IsNullOrEmpty(content))
            {
                if (lastEx != null)
                    MainClass.WriteLog(MainClass.GetErrLog("DownloadToLocalOnly 下载失败 " + ocrid, lastEx));
                return false;
            }

            // Any earlier file for this ocrid is overwritten.
            string savePath = Path.Combine(LocalOcrFileCache.Dir, ocrid + ".json");
            try
            {
                File.WriteAllText(savePath, content, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DownloadToLocalOnly 写盘失败 " + ocrid, ex));
                return false;
            }

            // Reads display fields from the file just saved. The record is the first element of
            // "list" when that is present and non-empty, otherwise the top object. Its first
            // "xlsjson" item supplies the image name, folder and ossurl keys. Parse errors are
            // swallowed, and the index row is then written with these fields left null.
            string fileName = null;
            string folderName = null;
            string ossJpgName = null;
            try
            {
                var parsed = SimpleJsonParser.Parse(content) as Dictionary<string, object>;
                if (parsed != null)
                {
                    Dictionary<string, object> hitRec = parsed;
                    if (parsed.ContainsKey("list"))
                    {
                        var list = parsed["list"] as List<Dictionary<string, object>>;
                        if (list != null && list.Count > 0) hitRec = list[0];
                    }
                    if (hitRec.ContainsKey("xlsjson"))
                    {
                        var xlsArr = hitRec["xlsjson"] as List<object>;
                        if (xlsArr != null && xlsArr.Count > 0)
                        {
                            var first = xlsArr[0] as Dictionary<string, object>;
                            if (first != null)
                            {
                                fileName = GetString(first, "图片名称");
                                folderName = GetString(first, "文件夹");
                                ossJpgName = GetString(first, "ossurl");
                            }
                        }
                    }
                    // A server time passed in by the caller wins; create_time from the file is
                    // used only when none was given.
                    if (string.IsNullOrEmpty(serverTime))
                        serverTime = GetString(hitRec, "create_time");
                }
            }
            catch { }

            // Without a jpgUrl from the caller, the ossurl name is expanded the same way as in
            // MapTaskItemBackground: Data.ossurl + "ocrdir/" + name + ".jpg".
            if (string.IsNullOrEmpty(jpgUrl) && !string.IsNullOrEmpty(ossJpgName))
                jpgUrl = Data.ossurl + "ocrdir/" + ossJpgName + ".jpg";

            try
            {
                // isImported is written as 0, so a repeated download marks the row as not imported
                // until MarkLocalOcrImported runs. A missing status defaults to "completed",
                // beizhu repeats errorInfo, and the original name falls back to "" rather than
                // null.
                SQLiteCalss.UpsertLocalOcrIndex(
                    ocrid: ocrid,
                    localPath: savePath,
                    filename: fileName,
                    folderName: folderName,
                    serverTime: serverTime,
                    ossJpgName: ossJpgName,
                    fileSize: 0L,
                    status: status ?? "completed",
                    batchId: batchId ?? "",
                    format: OcrCardAll.Properties.Settings.Default.format,
                    jpgUrl: jpgUrl ?? "",
                    errorInfo: errorInfo ?? "",
                    progress: progress,
                    isImported: 0,
                    beizhu: errorInfo ?? "",
                    originalName: fileName ?? "");
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("UpsertLocalOcrIndex 失败 " + ocrid, ex));
            }

            // Marked even when the upsert threw, so LocalOcrFileCache.Contains reports this file
            // from now on.
            LocalOcrFileCache.Mark(ocrid, savePath);
            return true;
        }

        /// <summary>
        /// Walks the import list page by page and downloads, one at a time, every result whose
        /// ocrid is not yet in LocalOcrFileCache. A failed or empty page ends the walk. A failed
        /// single download is logged and the walk moves on.
        /// </summary>
        private void SyncNewFilesOnce()
        {
            int page = 1;
            int totalPage = 1, totalCount = 0;
            while (true)
            {
                List<ImportFileEntry> files;
                bool ok = FetchImportPageSync(page, FIRST_SYNC_PAGE_SIZE, out files, out totalPage, out totalCount);
                if (!ok || files == null || files.Count == 0) break;

                foreach (var f in files)
                {
                    if (string.IsNullOrEmpty(f.Ocrid)) continue;

                    // Files already cached are left untouched, so a second run only fetches new
                    // ocrids.
                    if (LocalOcrFileCache.Contains(f.Ocrid))
                    {
                    }
                    else
                    {
                        try { DownloadToLocalOnly(f.Url, f.Ocrid); }
                        catch (Exception ex)
                        {
                            MainClass.WriteLog(MainClass.GetErrLog("增量同步单文件失败 " + f.Ocrid, ex));
                        }
                    }
                }
                // totalPage comes from each page response, so it is read afresh on every page.
                if (page >= totalPage) break;
                page++;
            }
        }

        /// <summary>
        /// Always takes the local path, whatever ShouldUseLocal returns; the filter handlers call
        /// it.
        /// </summary>
        private void LoadTasksLocalOrRemote(bool silent = false)
        {
            LoadTasksFromLocal(silent);
        }

        /// <summary>
        /// Rebuilds the grid from the local index. Filter, page and page size are copied on the UI
        /// thread first. The background task reads every index row, turns each one into an
        /// OcrTaskItem and counts statuses; the UI thread then applies the bundle and slices out
        /// the page. Every call reads the whole index, not just one page.
        /// </summary>
        private void LoadTasksFromLocal(bool silent = false)
        {
            if (Interlocked.CompareExchange(ref _loadTasksInFlight, 1, 0) != 0) return;

            var filterSnapshot = _currentFilter;
            int pageSnapshot = _currentPage;
            int pageSizeSnapshot = _pageSize;

            if (!silent) loadingOverlay.Visibility = Visibility.Visible;

            Task.Run(() =>
            {
                ParsedTaskBundle bundle = new ParsedTaskBundle();
                try
                {
                    // Makes sure LocalOcrFileCache is loaded before ApplyParsedBundleLocal queries
                    // it for every item.
                    LocalOcrFileCache.EnsureReady();

                    var allLocal = SQLiteCalss.GetAllLocalOcrIndex();

                    var parsed = new List<OcrTaskItem>(allLocal.Count);
                    foreach (var r in allLocal)
                    {
                        try
                        {
                            string ocrid = r.Ocrid;
                            if (string.IsNullOrEmpty(ocrid)) continue;

                            // Checks the disk directly. ApplyParsedBundleLocal later recomputes
                            // the download state from the in-memory caches and overwrites what
                            // this sets.
                            bool localExists = !string.IsNullOrEmpty(r.LocalPath) && File.Exists(r.LocalPath);

                            var item = new OcrTaskItem();
                            int idInt;
                            // A non-numeric ocrid leaves Id unset, but the item is still added.
                            if (int.TryParse(ocrid, out idInt)) item.Id = idInt;
                            item.BatchId = r.BatchId ?? "";
                            // Rows without a status count as completed, and a progress of 0 or
                            // less shows as 100. A pending row stored with progress 0 therefore
                            // appears at 100.
                            item.Status = string.IsNullOrEmpty(r.Status) ? "completed" : r.Status;
                            item.Progress = r.Progress > 0 ? r.Progress : 100;
                            // Both fields carry the local file path, or "" when the row has none.
                            // _cachedFilenames later keeps only items whose Filename is non-empty,
                            // which means rows with a local path.
                            item.Filename = r.LocalPath ?? "";
                            item.Url = r.LocalPath ?? "";
                            item.ErrorInfo = r.ErrorInfo ?? "";
                            item.JpgUrl = r.JpgUrl ?? "";
                            item.Ossjpg = r.OssJpgName ?? "";
                            // ServerTime wins over CreatedAt. The raw value feeds CheckRetryExpiry
                            // through TryParseTaskTime, and the formatted one is displayed.
                            string timeRaw = !string.IsNullOrEmpty(r.ServerTime) ? r.ServerTime : r.CreatedAt;
                            item.CreatedAtRaw = timeRaw;
                            item.CreatedAt = FormatTime(timeRaw);

                            bool imported = r.IsImported;
                            item.UpdateDownloadState(localExists, imported);
                            item.IsImported = imported;

                            item.StatusStr = GetStatusText(item.Status);
                            // ?? only skips null. An OriginalName of "", which DownloadToLocalOnly
                            // writes when it found no name, is used as it is and gives an empty
                            // type.
                            item.OffceType = GetFileType(r.OriginalName ?? r.FileName ?? "");

                            // Only failed and timed-out rows get a retry label here.
                            if (item.Status == "failed" || item.Status == "timeout")
                                item.RetTapText = "重试";

                            item.UpdateComputedProperties();

                            parsed.Add(item);
                        }
                        catch (Exception ex)
                        {
                            // A row that throws while being mapped is left out, and only a debug
                            // line records it.
                            Debug.WriteLine("本地索引解析失败 " + r.Ocrid + " : " + ex.Message);
                        }
                    }

                    // Counts cover every row, not just one page. "timeout" is counted as failed,
                    // matching the buckets in ApplyParsedBundleLocal.
                    bundle.AllTasks = parsed;
                    bundle.TotalCount = parsed.Count;
                    bundle.SuccessCount = parsed.Count(t => t.Status == "completed");
                    bundle.FailedCount = parsed.Count(t => t.Status == "failed" || t.Status == "timeout");
                    bundle.ProcessingCount = parsed.Count(t => t.Status == "processing");
                    bundle.PendingCount = parsed.Count(t => t.Status == "pending");

                    bundle.CurrentPage = pageSnapshot;
                    bundle.PageSize = pageSizeSnapshot;
                    bundle.PageLimit = pageSizeSnapshot;

                    int filteredCount;
                    // The page total follows the active filter. For example, 45 failed rows with
                    // page size 20 give ceil(2.25) = 3 pages. Zero rows still give 1 page, and a
                    // page size of 0 is treated as 1.
                    switch (filterSnapshot)
                    {
                        case "success": filteredCount = bundle.SuccessCount; break;
                        case "failed": filteredCount = bundle.FailedCount; break;
                        case "processing": filteredCount = bundle.ProcessingCount; break;
                        case "pending": filteredCount = bundle.PendingCount; break;
                        default: filteredCount = bundle.TotalCount; break;
                    }
                    bundle.TotalPage = Math.Max(1, (int)Math.Ceiling((double)filteredCount / Math.Max(pageSizeSnapshot, 1)));
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("LoadTasksFromLocal 失败", ex));
                }

                // Applied on the UI thread because the collections and controls belong to it. The
                // finally block hides the overlay and opens the gate even when applying throws.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        ApplyParsedBundleLocal(bundle);
                    }
                    catch (Exception ex)
                    {
                        ShowTip($"加载本地任务失败：{ex.Message}");
                    }
                    finally
                    {
                        loadingOverlay.Visibility = Visibility.Collapsed;
                        Interlocked.Exchange(ref _loadTasksInFlight, 0);
                    }
                }));
            });
        }

        /// <summary>
        /// Applies a local bundle. Unlike ApplyParsedBundle, it leaves _currentPage and _pageSize
        /// as they are. It recomputes each item's download and import state from LocalOcrFileCache
        /// and OcridCache, sorts items into status buckets, then refreshes counters, page slice,
        /// pager and polling in that order.
        /// </summary>
        private void ApplyParsedBundleLocal(ParsedTaskBundle bundle)
        {
            _totalCount = bundle.TotalCount;
            _successCount = bundle.SuccessCount;
            _failedCount = bundle.FailedCount;
            _processingCount = bundle.ProcessingCount;
            _pendingCount = bundle.PendingCount;
            _totalPage = bundle.TotalPage;

            _allTasks.Clear();
            _successTasks.Clear();
            _failedTasks.Clear();
            _processingTasks.Clear();
            _pendingTasks.Clear();

            if (bundle.AllTasks != null)
            {
                var sorted = bundle.AllTasks.OrderByDescending(x => x.Id).ToList();

                foreach (var t in sorted)
                {
                    string ocrid = t.Id.ToString();
                    bool localExists = LocalOcrFileCache.Contains(ocrid);
                    bool imported = OcridCache.Contains(ocrid);
                    t.UpdateDownloadState(localExists, imported);
                    t.IsImported = imported;
                    t.UpdateComputedProperties();

                    _allTasks.Add(t);

                    if (t.Status == "completed") _successTasks.Add(t);
                    else if (t.Status == "failed" || t.Status == "timeout") _failedTasks.Add(t);
                    else if (t.Status == "processing") _processingTasks.Add(t);
                    else if (t.Status == "pending") _pendingTasks.Add(t);
                }
            }

            // Paths are built from Id, not from Filename, so they point where DownloadToLocalOnly
            // stores the file.
            _cachedFilenames = _allTasks
                .Where(t => !string.IsNullOrEmpty(t.Filename))
                .Select(t => Path.Combine(LocalOcrFileCache.Dir, t.Id.ToString() + ".json"))
                .ToList();

            txtLimit.Text = _pageLimit.ToString();
            UpdateStatistics();
            ApplyFilterLocal();
            UpdatePagerUI();
            // Runs last because it reads _allTasks, which has just been refilled.
            EnsureSingleTaskPolling();
        }

        /// <summary>
        /// Shows one page of the chosen bucket. Page 3 with size 20 skips 40 items and takes the
        /// next 20, in descending Id order; a page past the end gives an empty grid. ItemsSource
        /// gets a new list each time, so the grid is rebuilt rather than updated.
        /// </summary>
        private void ApplyFilterLocal()
        {
            ObservableCollection<OcrTaskItem> source;
            if (_currentFilter == "success") source = _successTasks;
            else if (_currentFilter == "failed") source = _failedTasks;
            else if (_currentFilter == "processing") source = _processingTasks;
            else if (_currentFilter == "pending") source = _pendingTasks;
            else source = _allTasks;

            int skip = (_currentPage - 1) * _pageSize;
            dgTasks.ItemsSource = source
                                .OrderByDescending(x => x.Id)
                                .Skip(skip)
                                .Take(_pageSize)
                                .ToList();
        }

        /// <summary>
        /// Fills gaps in index rows from the items of a remote load. The snapshot is taken on the
        /// UI thread so the background loop does not enumerate _allTasks while the UI thread clears
        /// and refills it. Only rows whose file is cached and which lack ServerTime, BatchId,
        /// Format or JpgUrl are rewritten, and those are then marked imported.
        /// </summary>
        private void BackfillLocalIndexFromRemote()
        {
            var snapshot = _allTasks.ToList();
            Task.Run(() =>
            {
                foreach (var t in snapshot)
                {
                    // Rows whose file is not in the local cache are skipped, whatever they lack.
                    string ocrid = t.Id.ToString();
                    if (!LocalOcrFileCache.Contains(ocrid)) continue;
                    try
                    {
                        var r = SQLiteCalss.GetLocalOcrIndex(ocrid);
                        if (r == null) continue;

                        bool needRefill = string.IsNullOrEmpty(r.ServerTime)
                                       || string.IsNullOrEmpty(r.BatchId)
                                       || string.IsNullOrEmpty(r.Format)
                                       || string.IsNullOrEmpty(r.JpgUrl);

                        if (!needRefill) continue;

                        SQLiteCalss.UpsertLocalOcrIndex(
                            ocrid: ocrid,
                            localPath: r.LocalPath,
                            filename: r.FileName,
                            folderName: r.FolderName,
                            serverTime: !string.IsNullOrEmpty(r.ServerTime) ? r.ServerTime : t.CreatedAt,
                            ossJpgName: r.OssJpgName,
                            fileSize: r.FileSize,
                            status: t.Status,
                            batchId: t.BatchId,
                            format: OcrCardAll.Properties.Settings.Default.format,
                            jpgUrl: t.JpgUrl,
                            errorInfo: t.ErrorInfo,
                            progress: t.Progress,
                            isImported: 1,
                            beizhu: t.ErrorInfo,
                            originalName: t.Filename);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("回填本地索引失败 " + ocrid + " : " + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Sync behind the refresh button: pages through every remote task and upserts each into
        /// the index. Existing rows keep their local fields but take the server's status, progress,
        /// batch, image URL and error, and are marked imported. New rows get no local fields and
        /// isImported 0. A failed or empty page ends the walk.
        /// </summary>
        private void SyncRemoteToLocal()
        {
            int page = 1;
            int totalPage = 1, totalCount = 0;
            int inserted = 0, updated = 0, failed = 0, skipped = 0;

            while (true)
            {
                List<RemoteTaskEntry> tasks;
                bool ok = FetchAllTasksPageSync(page, FIRST_SYNC_PAGE_SIZE, out tasks, out totalPage, out totalCount);
                if (!ok || tasks == null || tasks.Count == 0) break;

                foreach (var t in tasks)
                {
                    // Tasks without an ocrid are skipped. A write that throws is logged, and the
                    // next task follows.
                    if (string.IsNullOrEmpty(t.Ocrid)) { skipped++; continue; }
                    try
                    {
                        var existed = SQLiteCalss.GetLocalOcrIndex(t.Ocrid);
                        if (existed != null)
                        {
                            SQLiteCalss.UpsertLocalOcrIndex(
                                ocrid: t.Ocrid,
                                localPath: existed.LocalPath,
                                filename: existed.FileName,
                                folderName: existed.FolderName,
                                serverTime: !string.IsNullOrEmpty(existed.ServerTime) ? existed.ServerTime : t.CreatedAt,
                                ossJpgName: existed.OssJpgName,
                                fileSize: existed.FileSize,
                                status: t.Status,
                                batchId: t.BatchId ?? "",
                                format: OcrCardAll.Properties.Settings.Default.format,
                                jpgUrl: t.JpgUrl ?? existed.JpgUrl ?? "",
                                errorInfo: t.ErrorInfo ?? "",
                                progress: t.Progress,
                                isImported: 1,
                                beizhu: t.ErrorInfo ?? "",
                                originalName: existed.OriginalName);
                            updated++;
                        }
                        else
                        {
                            SQLiteCalss.UpsertLocalOcrIndex(
                                ocrid: t.Ocrid,
                                localPath: null,
                                filename: null,
                                folderName: null,
                                serverTime: t.CreatedAt,
                                ossJpgName: null,
                                fileSize: 0,
                                status: t.Status,
                                batchId: t.BatchId ?? "",
                                format: OcrCardAll.Properties.Settings.Default.format,
                                jpgUrl: t.JpgUrl ?? "",
                                errorInfo: t.ErrorInfo ?? "",
                                progress: t.Progress,
                                isImported: 0,
                                beizhu: t.ErrorInfo ?? "",
                                originalName: null);
                            inserted++;
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        MainClass.WriteLog(MainClass.GetErrLog("SyncRemoteToLocal 写索引失败 " + t.Ocrid, ex));
                    }
                }

                if (page >= totalPage) break;
                page++;
            }
        }

        /// <summary>
        /// Full index sync that leaves locally cached files alone. Cached ocrids are skipped
        /// outright. Known rows only get their status refreshed. False when a page fetch failed.
        /// </summary>
        private bool SyncAllIndexOnly(Action<int, int> onProgress = null)
        {
            // Progress is limited to one report every 300 ms. lastReport is reset to
            // DateTime.MinValue at the start and end of each page, so those two reports always go
            // out. When the server gives no count, the reported total equals processed.
            int page = 1;
            int totalPage = 1, totalCount = 0;
            int inserted = 0, skipped = 0, failed = 0;
            int processed = 0;
            DateTime lastReport = DateTime.MinValue;

            Action fireProgress = () =>
            {
                if (onProgress == null) return;
                if ((DateTime.Now - lastReport).TotalMilliseconds < 300) return;
                lastReport = DateTime.Now;
                onProgress(processed, totalCount > 0 ? totalCount : processed);
            };

            while (true)
            {
                List<RemoteTaskEntry> tasks;
                bool ok = FetchAllTasksPageSync(page, FIRST_SYNC_PAGE_SIZE, out tasks, out totalPage, out totalCount);
                // A failed fetch returns false at once, and rows from earlier pages stay written.
                // In SyncSmartStartup's full-sync branch, this keeps the sync marker from being
                // saved.
                if (!ok) return false;
                // An empty page ends the walk normally, the same as reaching the last page.
                if (tasks == null || tasks.Count == 0)
                {
                    break;
                }

                lastReport = DateTime.MinValue;
                fireProgress();

                foreach (var t in tasks)
                {
                    if (string.IsNullOrEmpty(t.Ocrid))
                    {
                        skipped++;
                        processed++;
                        fireProgress();
                        continue;
                    }

                    if (LocalOcrFileCache.Contains(t.Ocrid))
                    {
                        skipped++;
                        processed++;
                        fireProgress();
                        continue;
                    }

                    // The lookup is outside any try, so a database error here leaves the method
                    // with an exception; at startup, that lands in the fallback path. Existing
                    // rows are refreshed from the server, with isImported 1 only when LocalPath is
                    // set, and are counted as skipped.
                    var existed = SQLiteCalss.GetLocalOcrIndex(t.Ocrid);
                    if (existed != null)
                    {
                        try
                        {
                            int localFlag = string.IsNullOrEmpty(existed.LocalPath) ? 0 : 1;
                            SQLiteCalss.UpsertLocalOcrIndex(
                                ocrid: t.Ocrid,
                                localPath: existed.LocalPath,
                                filename: existed.FileName,
                                folderName: existed.FolderName,
                                serverTime: !string.IsNullOrEmpty(existed.ServerTime) ? existed.ServerTime : t.CreatedAt,
                                ossJpgName: existed.OssJpgName,
                                fileSize: existed.FileSize,
                                status: t.Status,
                                batchId: t.BatchId ?? "",
                                format: OcrCardAll.Properties.Settings.Default.format,
                                jpgUrl: t.JpgUrl ?? existed.JpgUrl ?? "",
                                errorInfo: "",
                                progress: t.Progress,
                                isImported: localFlag,
                                beizhu: t.ErrorInfo ?? "",
                                originalName: existed.OriginalName);
                        }
                        catch (Exception ex)
                        {
                            MainClass.WriteLog(MainClass.GetErrLog("更新索引失败 " + t.Ocrid, ex));
                        }
                        skipped++;
                        processed++;
                        fireProgress();
                        continue;
                    }

                    // Unknown ocrids become bare index rows: no local path, no file name,
                    // isImported 0, and the error text stored only in beizhu. A write failure is
                    // logged and the next task follows.
                    try
                    {
                        SQLiteCalss.UpsertLocalOcrIndex(
                            ocrid: t.Ocrid,
                            localPath: null,
                            filename: null,
                            folderName: null,
                            serverTime: t.CreatedAt,
                            ossJpgName: null,
                            fileSize: 0,
                            status: t.Status,
                            batchId: t.BatchId ?? "",
                            format: OcrCardAll.Properties.Settings.Default.format,
                            jpgUrl: t.JpgUrl ?? "",
                            errorInfo: "",
                            progress: t.Progress,
                            isImported: 0,
                            beizhu: t.ErrorInfo ?? "",
                            originalName: null);
                        inserted++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        MainClass.WriteLog(MainClass.GetErrLog("首次写索引失败 " + t.Ocrid, ex));
                    }
                    processed++;
                    fireProgress();
                }

                lastReport = DateTime.MinValue;
                fireProgress();

                if (page >= totalPage)
                {
                    break;
                }
                page++;
            }

            // A final report whose total equals processed, so the bar ends at 100 percent whatever
            // the server count said.
            onProgress?.Invoke(processed, processed);
            return true;
        }

        /// <summary>
        /// Remote load of one page for the current filter, sharing the in-flight gate with
        /// LoadTasksFromLocal. The response arrives on a thread-pool thread, is parsed on another,
        /// and is applied on the UI thread. The network error path opens the gate again and shows a
        /// tip unless the load is silent.
        /// </summary>
        private void LoadTasks(bool silent = false)
        {
            if (Interlocked.CompareExchange(ref _loadTasksInFlight, 1, 0) != 0) return;

            if (!silent) loadingOverlay.Visibility = Visibility.Visible;

            var query = new Dictionary<string, string>
            {
                { "getfiledata", "ok" },
                { "filetype", "json" },
                { "format", OcrCardAll.Properties.Settings.Default.format },
                { "page", _currentPage.ToString() },
                { "limit", _pageSize.ToString() },
                { "time", GetCurrentTimestampMillis().ToString() }
            };

            // Maps the UI filter to the server's status value; no filter sends no status.
            if (_currentFilter == "success") query["status"] = "completed";
            else if (_currentFilter == "failed") query["status"] = "failed";
            else if (_currentFilter == "processing") query["status"] = "processing";
            else if (_currentFilter == "pending") query["status"] = "pending";

            string url = BuildUrl(_apiPath, query);
            HttpGetAsync(url, json =>
            {
                Task.Run(() =>
                {
                    ParsedTaskBundle bundle = null;
                    try
                    {
                        bundle = ParseTaskListInBackground(json);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("后台解析失败: " + ex.Message);
                    }

                    // A parse failure leaves bundle null. Nothing is applied then, but the overlay
                    // still hides and the gate opens in finally.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (bundle != null) ApplyParsedBundle(bundle);
                        }
                        catch (Exception ex)
                        {
                            ShowTip($"加载任务列表失败：{ex.Message}");
                            MainClass.ExMsnStr(ex.ToString());
                            MainClass.WriteLog(MainClass.GetErrLog("加载任务列表失败", ex));
                        }
                        finally
                        {
                            loadingOverlay.Visibility = Visibility.Collapsed;
                            Interlocked.Exchange(ref _loadTasksInFlight, 0);
                        }
                    }));
                });
            }, err =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    loadingOverlay.Visibility = Visibility.Collapsed;
                    Interlocked.Exchange(ref _loadTasksInFlight, 0);
                    if (!silent) ShowTip("加载任务列表失败，请刷新页面");
                }));
            });
        }

        /// <summary>
        /// Returns the current list itself, not a copy. Each apply replaces the list rather than
        /// changing it.
        /// </summary>
        public List<string> GetCachedFilenames()
        {
            return _cachedFilenames ?? new List<string>();
        }

        /// <summary>
        /// Accepts either a bare array of tasks or an object carrying counts, paging fields, "list"
        /// and lists per status. Empty input, null or a quoted "null" gives an empty bundle.
        /// Numeric fields go through Convert.ToInt32, so a non-numeric value throws, and LoadTasks
        /// then logs it and applies nothing.
        /// </summary>
        private ParsedTaskBundle ParseTaskListInBackground(string json)
        {
            var bundle = new ParsedTaskBundle();

            if (string.IsNullOrEmpty(json) || json == "\"null\"" || json == "null")
                return bundle;

            object root = SimpleJsonParser.Parse(json);
            if (root == null) return bundle;

            List<Dictionary<string, object>> listItems = null;
            List<Dictionary<string, object>> successItems = null;
            List<Dictionary<string, object>> failedItems = null;
            List<Dictionary<string, object>> pendingItems = null;
            List<Dictionary<string, object>> processingItems = null;

            // A bare array carries no paging data: its length becomes the total and the page limit
            // is fixed at 20.
            if (root is List<Dictionary<string, object>> simpleList)
            {
                listItems = simpleList;
                bundle.TotalCount = listItems.Count;
                bundle.PageLimit = 20;
            }
            else if (root is Dictionary<string, object> dict)
            {
                if (dict.ContainsKey("count")) bundle.TotalCount = Convert.ToInt32(dict["count"]);
                if (dict.ContainsKey("success_count")) bundle.SuccessCount = Convert.ToInt32(dict["success_count"]);
                if (dict.ContainsKey("failed_count")) bundle.FailedCount = Convert.ToInt32(dict["failed_count"]);
                if (dict.ContainsKey("processing_count")) bundle.ProcessingCount = Convert.ToInt32(dict["processing_count"]);
                if (dict.ContainsKey("pending_count")) bundle.PendingCount = Convert.ToInt32(dict["pending_count"]);
                if (dict.ContainsKey("page")) bundle.CurrentPage = Convert.ToInt32(dict["page"]);

                // PageSize follows "limit" only when the server sends it.
                if (dict.ContainsKey("limit"))
                {
                    bundle.PageLimit = Convert.ToInt32(dict["limit"]);
                    bundle.PageSize = bundle.PageLimit;
                }
                if (dict.ContainsKey("total_page")) bundle.TotalPage = Convert.ToInt32(dict["total_page"]);

                // A missing or wrongly typed "list" gives an empty task list rather than null.
                if (dict.ContainsKey("list") && dict["list"] is List<Dictionary<string, object>> x)
                    listItems = x;
                else
                    listItems = new List<Dictionary<string, object>>();

                if (dict.ContainsKey("list_success") && dict["list_success"] is List<Dictionary<string, object>> y)
                    successItems = y;

                if (dict.ContainsKey("list_failed") && dict["list_failed"] is List<Dictionary<string, object>> z)
                    failedItems = z;

                if (dict.ContainsKey("list_pending") && dict["list_pending"] is List<Dictionary<string, object>> w)
                    pendingItems = w;

                if (dict.ContainsKey("list_processing") && dict["list_processing"] is List<Dictionary<string, object>> p)
                    processingItems = p;
            }

            if (listItems == null) listItems = new List<Dictionary<string, object>>();
            bundle.AllTasks = listItems.Select(t => MapTaskItemBackground(t)).ToList();

            if (successItems != null)
                bundle.SuccessTasks = successItems.Select(t => MapTaskItemBackground(t)).ToList();
            if (failedItems != null)
                bundle.FailedTasks = failedItems.Select(t => MapTaskItemBackground(t)).ToList();
            if (pendingItems != null)
                bundle.PendingTasks = pendingItems.Select(t => MapTaskItemBackground(t)).ToList();
            if (processingItems != null)
                bundle.ProcessingTasks = processingItems.Select(t => MapTaskItemBackground(t)).ToList();

            return bundle;
        }

        /// <summary>
        /// Maps one server record to a grid item. Error text falls back from errorinfo to beizhu,
        /// time from created_at to create_time, and the image from jpgurl to image_url, thumb and
        /// img. CreatedAtRaw is not set here.
        /// </summary>
        private OcrTaskItem MapTaskItemBackground(Dictionary<string, object> dict)
        {
            var item = new OcrTaskItem();
            item.Id = GetInt(dict, "id");
            item.BatchId = GetString(dict, "batch_id");
            item.Status = GetString(dict, "status");
            item.Progress = GetInt(dict, "progress");
            item.Filename = GetString(dict, "filename");
            // Url holds the server's relative filename; BuildFileUrl turns it into a full URL
            // where one is needed.
            item.Url = item.Filename;

            item.ErrorInfo = GetString(dict, "errorinfo");
            if (string.IsNullOrEmpty(item.ErrorInfo))
                item.ErrorInfo = GetString(dict, "beizhu");

            string createdAt = GetString(dict, "created_at");
            if (string.IsNullOrEmpty(createdAt))
                createdAt = GetString(dict, "create_time");
            item.CreatedAt = FormatTime(createdAt);
            item.OffceType = GetFileType(item.Filename);
            item.StatusStr = GetStatusText(item.Status);
            if (item.Status == "failed" || item.Status == "timeout")
                item.RetTapText = "重试";
            else
                item.RetTapText = "";

            string ufileurl = GetString(dict, "jpgurl");
            if (string.IsNullOrEmpty(ufileurl)) ufileurl = GetString(dict, "image_url");
            if (string.IsNullOrEmpty(ufileurl)) ufileurl = GetString(dict, "thumb");
            if (string.IsNullOrEmpty(ufileurl)) ufileurl = GetString(dict, "img");

            // A bare image name is expanded, so "abc" becomes Data.ossurl + "ocrdir/abc.jpg".
            // Values starting with "http" or "/" are kept as they are, and Ossjpg holds only the
            // raw jpgurl.
            if (!string.IsNullOrEmpty(ufileurl) && !ufileurl.StartsWith("http") && !ufileurl.StartsWith("/"))
                ufileurl = Data.ossurl + "ocrdir/" + ufileurl + ".jpg";

            item.JpgUrl = ufileurl;
            item.Ossjpg = GetString(dict, "jpgurl");

            return item;
        }

        /// <summary>
        /// Applies a remote bundle. Paging comes from the server, including _currentPage, _pageSize
        /// and _pageLimit, and the grid shows the whole returned list because the server already
        /// paged it. Items take their state from the local caches, the index is backfilled in the
        /// background, and polling is set up.
        /// </summary>
        private void ApplyParsedBundle(ParsedTaskBundle bundle)
        {
            _totalCount = bundle.TotalCount;
            _successCount = bundle.SuccessCount;
            _failedCount = bundle.FailedCount;
            _processingCount = bundle.ProcessingCount;
            _pendingCount = bundle.PendingCount;
            _currentPage = bundle.CurrentPage;
            _pageLimit = bundle.PageLimit;
            _pageSize = bundle.PageSize;
            _totalPage = bundle.TotalPage;

            _allTasks.Clear();
            _successTasks.Clear();
            _failedTasks.Clear();
            _processingTasks.Clear();
            _pendingTasks.Clear();

            if (bundle.AllTasks != null)
            {
                var sorted = bundle.AllTasks.OrderByDescending(x => x.Id).ToList();

                foreach (var t in sorted)
                {
                    string ocrid = t.Id.ToString();
                    bool localExists = LocalOcrFileCache.Contains(ocrid);
                    bool imported = OcridCache.Contains(ocrid);
                    t.UpdateDownloadState(localExists, imported);
                    t.IsImported = imported;
                    t.UpdateComputedProperties();

                    _allTasks.Add(t);

                    if (t.Status == "completed") _successTasks.Add(t);
                    else if (t.Status == "failed" || t.Status == "timeout") _failedTasks.Add(t);
                    else if (t.Status == "processing") _processingTasks.Add(t);
                    else if (t.Status == "pending") _pendingTasks.Add(t);
                }
            }

            // Keeps only .json results that are neither failed nor timed out, and for which
            // IsSuccess is true and IsImported false, as full URLs built by BuildFileUrl.
            _cachedFilenames = _allTasks
                .Where(t => !string.IsNullOrEmpty(t.Filename) &&
                            t.Filename.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
                            t.Status != "failed" && t.Status != "timeout")
                .Where(t => t.IsSuccess && !t.IsImported)
                .Select(t => BuildFileUrl(t.Filename))
                .ToList();

            txtLimit.Text = _pageLimit.ToString();
            UpdateStatistics();
            ApplyFilter();
            UpdatePagerUI();

            EnsureSingleTaskPolling();

            BackfillLocalIndexFromRemote();
        }

        /// <summary>
        /// Sets up status tracking. When any task is processing, every processing task is bound and
        /// tracked; otherwise only the pending task with the lowest Id is. A task with a stored
        /// push is handled from that push at once. Otherwise a timer starts, unless one already
        /// runs or the task has already used POLL_MAX_RETRIES polls.
        /// </summary>
        private void EnsureSingleTaskPolling()
        {
            // Nothing starts while ClearAll is removing everything.
            if (_isClearing) return;

            var processingTasks = _allTasks
                .Where(t => t.Status == "processing")
                .OrderBy(t => t.Id).ToList();

            if (processingTasks.Count > 0)
            {
                foreach (var t in processingTasks)
                {
                    string ocrid = t.Id.ToString();
                    try
                    {
                        OcrWebSocketManager.Instance.Bind(ocrid);
                        _boundOcridsForWs[ocrid] = 1;
                    }
                    catch { }
                    // When a push is stored, no timer is started on this pass, whatever the push's
                    // status. OnOcrDoneFromWebSocket queues the handling and acts only on
                    // completed, progress 100 or failed.
                    var pushed = OcrWebSocketManager.Instance.GetRecentPush(ocrid);
                    if (pushed != null)
                    {
                        try { OnOcrDoneFromWebSocket(ocrid, pushed); } catch { }
                    }
                    else if (!_pollingTimers.ContainsKey(t.Id))
                    {
                        int doneCount;
                        // A missing entry reads as 0. A task whose count reached 201 after a full
                        // run is not restarted here until the count is removed by completion,
                        // failure, a retry or StopAllPolling.
                        _taskPollTotalCounts.TryGetValue(t.Id, out doneCount);
                        if (doneCount < POLL_MAX_RETRIES)
                            StartPollingTask(t.Id, POLL_MAX_RETRIES);
                    }
                }
            }
            else
            {
                // With nothing processing, only the oldest pending task is considered, so this
                // pass starts at most one timer.
                var firstPending = _allTasks
                    .Where(t => t.Status == "pending")
                    .OrderBy(t => t.Id)
                    .FirstOrDefault();
                if (firstPending != null)
                {
                    string ocrid = firstPending.Id.ToString();
                    try
                    {
                        OcrWebSocketManager.Instance.Bind(ocrid);
                        _boundOcridsForWs[ocrid] = 1;
                    }
                    catch { }
                    var pushed = OcrWebSocketManager.Instance.GetRecentPush(ocrid);
                    if (pushed != null)
                    {
                        try { OnOcrDoneFromWebSocket(ocrid, pushed); } catch { }
                    }
                    else if (!_pollingTimers.ContainsKey(firstPending.Id))
                    {
                        int doneCount;
                        _taskPollTotalCounts.TryGetValue(firstPending.Id, out doneCount);
                        if (doneCount < POLL_MAX_RETRIES)
                            StartPollingTask(firstPending.Id, POLL_MAX_RETRIES);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the counts stored by the last apply; UpdateTaskInList does not change them. The
        /// batch retry button is enabled when failed (timeouts included) plus pending is above
        /// zero, for example with 0 failed and 3 pending.
        /// </summary>
        private void UpdateStatistics()
        {
            txtFileCount.Text = _totalCount.ToString();
            txtSuccessCount.Text = _successCount.ToString();
            txtFailedCount.Text = _failedCount.ToString();
            txtProcessingCount.Text = _processingCount.ToString();
            txtPendingCount.Text = _pendingCount.ToString();

            UpdateFilterHighlight("success", filterSuccessBorder, _currentFilter == "success");
            UpdateFilterHighlight("failed", filterFailedBorder, _currentFilter == "failed");
            UpdateFilterHighlight("processing", filterProcessingBorder, _currentFilter == "processing");
            UpdateFilterHighlight("pending", filterPendingBorder, _currentFilter == "pending");

            if (_currentFilter != null)
            {
                var filterNames = new Dictionary<string, string>
                {
                    { "success", "✅ 成功" },
                    { "failed", "❌ 失败" },
                    { "processing", "⏳ 识别中" },
                    { "pending", "🕓 待识别" }
                };
                // A filter value without a label is shown as its raw key.
                txtFilterStatusText.Text = filterNames.ContainsKey(_currentFilter) ? filterNames[_currentFilter] : _currentFilter;
                filterStatusDisplay.Visibility = Visibility.Visible;
            }
            else
            {
                filterStatusDisplay.Visibility = Visibility.Collapsed;
            }

            btnBatchRetry.IsEnabled = (_failedCount + _pendingCount) > 0;
        }

        /// <summary>
        /// Active filter: a fixed highlight background and white text on every TextBlock inside the
        /// border. Inactive: a transparent background and the status colour from
        /// RestoreChildrenForeground.
        /// </summary>
        private void UpdateFilterHighlight(string status, Border border, bool active)
        {
            if (active)
            {
                border.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x6E, 0x8C));
                SetChildrenForeground(border, Brushes.White);
            }
            else
            {
                border.Background = Brushes.Transparent;
                RestoreChildrenForeground(border, status);
            }
        }

        /// <summary>
        /// Walks the visual tree depth first. Only children already in the visual tree are reached,
        /// so a border whose content has not been built into it yet keeps its colours.
        /// </summary>
        private void SetChildrenForeground(DependencyObject parent, Brush brush)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock tb) tb.Foreground = brush;
                SetChildrenForeground(child, brush);
            }
        }

        /// <summary>
        /// The same walk, with a colour picked by status key; an unknown key gets the default
        /// brush. The map is built again at every level of the recursion.
        /// </summary>
        private void RestoreChildrenForeground(DependencyObject parent, string status)
        {
            var colorMap = new Dictionary<string, SolidColorBrush>
            {
                { "success", new SolidColorBrush(Color.FromRgb(0x1e, 0x7b, 0x48)) },
                { "failed", new SolidColorBrush(Color.FromRgb(0xc2, 0x3d, 0x2e)) },
                { "processing", new SolidColorBrush(Color.FromRgb(0xc4, 0x6f, 0x1a)) },
                { "pending", new SolidColorBrush(Color.FromRgb(0x7a, 0x7a, 0x7a)) }
            };
            var brush = colorMap.ContainsKey(status) ? colorMap[status] : new SolidColorBrush(Color.FromRgb(0x2c, 0x3e, 0x4e));

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock tb) tb.Foreground = brush;
                RestoreChildrenForeground(child, status);
            }
        }

        /// <summary>
        /// Returns early while txtPageInfo is null. On page 1 of 1, all four navigation buttons end
        /// up disabled.
        /// </summary>
        private void UpdatePagerUI()
        {
            if (txtPageInfo == null) return;
            txtPageInfo.Text = $"第 {_currentPage} / {_totalPage} 页 (共 {_totalCount} 条)";
            btnPrevPage.IsEnabled = _currentPage > 1;
            btnNextPage.IsEnabled = _currentPage < _totalPage;
            if (btnFirstPage != null) btnFirstPage.IsEnabled = _currentPage > 1;
            if (btnLastPage != null) btnLastPage.IsEnabled = _currentPage < _totalPage;
        }

        /// <summary>
        /// The pager handlers only change _currentPage and reload from the local index;
        /// ApplyFilterLocal takes the slice.
        /// </summary>
        private void FirstPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage == 1) return;
            _currentPage = 1;
            LoadTasksFromLocal();
        }
        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage <= 1) return;
            _currentPage--;
            LoadTasksFromLocal();
        }
        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage >= _totalPage) return;
            _currentPage++;
            LoadTasksFromLocal();
        }
        private void LastPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage == _totalPage) return;
            _currentPage = _totalPage;
            LoadTasksFromLocal();
        }
        /// <summary>
        /// Rejects text that is not a number and pages outside 1.._totalPage. With 5 pages, "7"
        /// shows the range tip and keeps the current page.
        /// </summary>
        private void JumpPage_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(txtJumpPage.Text, out int targetPage))
            {
                ShowTip("请输入有效页码");
                return;
            }
            if (targetPage < 1 || targetPage > _totalPage)
            {
                ShowTip($"页码超出范围（1-{_totalPage}）");
                return;
            }
            _currentPage = targetPage;
            LoadTasksFromLocal();
        }

        /// <summary>
        /// Remote counterpart of ApplyFilterLocal. It shows the whole bucket, because LoadTasks
        /// already asked the server for a single page.
        /// </summary>
        private void ApplyFilter()
        {
            ObservableCollection<OcrTaskItem> source = null;

            if (_currentFilter == "success") source = _successTasks;
            else if (_currentFilter == "failed") source = _failedTasks;
            else if (_currentFilter == "processing") source = _processingTasks;
            else if (_currentFilter == "pending") source = _pendingTasks;
            else source = _allTasks;

            dgTasks.ItemsSource = source.ToList();
        }

        /// <summary>
        /// Clicking the active filter again clears it, and any change of filter goes back to page
        /// 1.
        /// </summary>
        private void FilterSuccess_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = (_currentFilter == "success") ? null : "success";
            _currentPage = 1;
            LoadTasksLocalOrRemote();
        }

        private void FilterFailed_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = (_currentFilter == "failed") ? null : "failed";
            _currentPage = 1;
            LoadTasksLocalOrRemote();
        }

        private void FilterProcessing_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = (_currentFilter == "processing") ? null : "processing";
            _currentPage = 1;
            LoadTasksLocalOrRemote();
        }

        private void FilterPending_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = (_currentFilter == "pending") ? null : "pending";
            _currentPage = 1;
            LoadTasksLocalOrRemote();
        }

        private void ClearFilter_Click(object sender, MouseButtonEventArgs e)
        {
            _currentFilter = null;
            _currentPage = 1;
            LoadTasksLocalOrRemote();
        }

        /// <summary>
        /// Starts tracking one task: binds it on the WebSocket manager, polls once right away, then
        /// polls once every POLL_INTERVAL_SECONDS. Each poll first increments the stored total.
        /// When the total passes maxRetries, the timer stops and is removed, but the task stays
        /// bound and the total stays, so EnsureSingleTaskPolling will not restart it.
        /// </summary>
        private void StartPollingTask(int taskId, int maxRetries = POLL_MAX_RETRIES)
        {
            if (_isClearing) return;
            if (_pollingTimers.ContainsKey(taskId)) return;

            string ocrid = taskId.ToString();
            try
            {
                OcrWebSocketManager.Instance.Bind(ocrid);
                _boundOcridsForWs[ocrid] = 1;
            }
            catch { }

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(POLL_INTERVAL_SECONDS)
            };

            timer.Tick += (s, ev) =>
            {
                int doneCount;
                _taskPollTotalCounts.TryGetValue(taskId, out doneCount);
                doneCount++;
                _taskPollTotalCounts[taskId] = doneCount;
                _pollingRetryCounts[taskId] = doneCount;

                if (doneCount > maxRetries)
                {
                    timer.Stop();
                    _pollingTimers.Remove(taskId);
                    _pollingRetryCounts.Remove(taskId);
                    return;
                }

                // Moves progress along while waiting: processing or pending tasks below 80 go up
                // by 1 per tick. 78 becomes 79, then 80, and stays there until a real status
                // arrives.
                var task = _allTasks.FirstOrDefault(t => t.Id == taskId);
                if (task != null && (task.Status == "processing" || task.Status == "pending") && task.Progress < 80)
                {
                    int newProgress = task.Progress + 1;
                    if (newProgress > 80) newProgress = 80;
                    task.Progress = newProgress;
                    task.UpdateComputedProperties();
                }

                PollSingleTask(taskId, doneCount);
            };

            _pollingTimers[taskId] = timer;

            // The immediate poll counts like a tick. For a task with no history, this poll is
            // number 1 and the first tick is number 2.
            int doneCountNow;
            _taskPollTotalCounts.TryGetValue(taskId, out doneCountNow);
            doneCountNow++;
            _taskPollTotalCounts[taskId] = doneCountNow;
            _pollingRetryCounts[taskId] = doneCountNow;
            PollSingleTask(taskId, doneCountNow);

            timer.Start();
        }

        /// <summary>
        /// Stops and removes the task's timer, drops the run counter and unbinds the ocrid. The
        /// total in _taskPollTotalCounts is kept; callers that end or retry a task remove it
        /// themselves.
        /// </summary>
        private void StopPollingTask(int taskId)
        {
            if (_pollingTimers.ContainsKey(taskId))
            {
                _pollingTimers[taskId].Stop();
                _pollingTimers.Remove(taskId);
            }
            _pollingRetryCounts.Remove(taskId);

            string ocrid = taskId.ToString();
            try
            {
                OcrWebSocketManager.Instance.Unbind(ocrid);
            }
            catch { }
            _boundOcridsForWs.Remove(ocrid);
        }

        /// <summary>
        /// Stops every timer and clears all three counter maps. WebSocket bindings and
        /// _boundOcridsForWs are left as they are.
        /// </summary>
        private void StopAllPolling()
        {
            foreach (var kvp in _pollingTimers.ToList())
            {
                kvp.Value.Stop();
            }
            _pollingTimers.Clear();
            _pollingRetryCounts.Clear();
            _taskPollTotalCounts.Clear();
        }

        /// <summary>
        /// One status check for a task. A stored WebSocket push is used first. Otherwise the ocrid
        /// is bound again and, only after WS_WAIT_SECONDS' worth of polls, the server is asked over
        /// HTTP. The HTTP answer is handled on the UI thread.
        /// </summary>
        private void PollSingleTask(int taskId, int retryCount)
        {
            string taskIdStr = taskId.ToString();

            var pushed = OcrWebSocketManager.Instance.GetRecentPush(taskIdStr);
            if (pushed != null)
            {
                string wsStatus = pushed["status"]?.ToString();
                string wsFilename = pushed["filename"]?.ToString();
                // A push without "progress" counts as 100. Because the completed branch is checked
                // first, such a push is handled as completed whatever its status.
                int wsProgress = pushed["progress"] != null ? (int)pushed["progress"] : 100;

                // Completion order: update the item, stop polling, drop the count, write
                // completion to the index and reload, then trigger another reload.
                if (wsStatus == "completed" || wsProgress >= 100)
                {
                    UpdateTaskInList(taskId, "completed", wsFilename, 100, "");
                    StopPollingTask(taskId);
                    _taskPollTotalCounts.Remove(taskId);
                    HandleCompletedTaskFromWs(taskId, wsFilename);
                    TriggerGlobalRefreshAfterTaskEnd();
                    return;
                }
                else if (wsStatus == "failed")
                {
                    string wsError = pushed["errorinfo"]?.ToString() ?? "识别失败";
                    UpdateTaskInList(taskId, "failed", null, wsProgress, wsError);
                    StopPollingTask(taskId);
                    _taskPollTotalCounts.Remove(taskId);
                    TriggerGlobalRefreshAfterTaskEnd();
                    return;
                }
            }

            try
            {
                OcrWebSocketManager.Instance.Bind(taskIdStr);
                _boundOcridsForWs[taskIdStr] = 1;
            }
            catch { }

            // 90 with the current constants. Polls 1 to 90 return here after the push check, poll
            // 91 logs the switch once, and every later poll also sends an HTTP request.
            int httpFallbackStart = WS_WAIT_SECONDS / POLL_INTERVAL_SECONDS;
            if (retryCount <= httpFallbackStart) return;

            if (retryCount == httpFallbackStart + 1)
            {
                MainClass.WriteLog($"[OcrTaskManager] taskId={taskId} WebSocket 3分钟无推送，进入 HTTP 兜底");
            }

            // retryCount carries the poll number to the server.
            string url = BuildUrl(_apiPath, new Dictionary<string, string>
            {
                { "ocrid", taskId.ToString() },
                { "progress", "1" },
                { "retryCount", retryCount.ToString() },
                { "time", GetCurrentTimestampMillis().ToString() }
            });

            HttpGetAsync(url, json =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (string.IsNullOrEmpty(json) || json == "\"null\"" || json == "null") return;

                        object data = SimpleJsonParser.Parse(json);
                        Dictionary<string, object> task = null;

                        if (data is Dictionary<string, object> dict)
                        {
                            // An "error" reply ends tracking. Its "notmax" text is shown when
                            // present, otherwise the error text.
                            if (dict.ContainsKey("error"))
                            {
                                string errorMsg = dict.ContainsKey("notmax") ? dict["notmax"].ToString() : dict["error"].ToString();
                                ShowTip(errorMsg);
                                StopPollingTask(taskId);
                                _taskPollTotalCounts.Remove(taskId);
                                return;
                            }

                            // The record is looked up by id in "list", or the object itself is
                            // taken; a bare array is searched by id the same way. No match means
                            // no change.
                            if (dict.ContainsKey("list") && dict["list"] is List<Dictionary<string, object>> list)
                                task = list.FirstOrDefault(t => GetInt(t, "id") == taskId);
                            else
                                task = dict;
                        }
                        else if (data is List<Dictionary<string, object>> list)
                            task = list.FirstOrDefault(t => GetInt(t, "id") == taskId);

                        if (task == null) return;

                        string status = GetString(task, "status");
                        int progress = GetInt(task, "progress");
                        string filename = GetString(task, "filename");

                        // Progress of 100 or more counts as completed even when the status says
                        // otherwise.
                        if (status == "completed" || progress >= 100)
                        {
                            UpdateTaskInList(taskId, "completed", filename, 100, "");
                            StopPollingTask(taskId);
                            _taskPollTotalCounts.Remove(taskId);
                            HandleCompletedTaskFromWs(taskId, filename);
                            TriggerGlobalRefreshAfterTaskEnd();
                        }
                        else if (status == "failed")
                        {
                            string errMsg = GetString(task, "errorinfo");
                            if (string.IsNullOrEmpty(errMsg)) errMsg = "识别失败";
                            UpdateTaskInList(taskId, "failed", null, progress, errMsg);
                            StopPollingTask(taskId);
                            _taskPollTotalCounts.Remove(taskId);
                            TriggerGlobalRefreshAfterTaskEnd();
                        }
                        else if (status == "pending")
                        {
                            UpdateTaskInList(taskId, "pending", null, progress, "");
                        }
                        else if (status == "processing")
                        {
                            // Keeps the larger of the server's progress and the locally advanced
                            // one, so the bar never steps back. Local 45 with server 30 stays at
                            // 45.
                            var localTask = _allTasks.FirstOrDefault(t => t.Id == taskId);
                            int finalProgress = progress;
                            if (localTask != null && localTask.Progress > finalProgress)
                                finalProgress = localTask.Progress;
                            UpdateTaskInList(taskId, "processing", null, finalProgress, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("轮询解析异常: " + ex.Message);
                    }
                }));
            }, err =>
            {
                Debug.WriteLine("轮询网络异常: " + err);
            });
        }

        /// <summary>
        /// Silent local reload after a task ends. It is skipped at the gate when another load is
        /// already running.
        /// </summary>
        private void TriggerGlobalRefreshAfterTaskEnd()
        {
            LoadTasksFromLocal(silent: true);
        }

        /// <summary>
        /// Changes one in-memory item and writes the new status to the index in the background. The
        /// item stays in the status bucket the last apply gave it, and the counters stay unchanged,
        /// until the next load; only the grid is refreshed here. An unknown taskId changes nothing,
        /// the index included.
        /// </summary>
        private void UpdateTaskInList(int taskId, string status, string filename, int progress, string errorInfo = "")
        {
            var task = _allTasks.FirstOrDefault(t => t.Id == taskId);
            if (task == null) return;

            task.Status = status;
            task.Progress = progress;
            task.StatusStr = GetStatusText(status);
            // On completion, the filename is replaced only when one was given, and the download
            // state is taken from the local caches.
            if (status == "completed" || status == "success")
            {
                if (!string.IsNullOrEmpty(filename))
                {
                    task.Filename = filename;
                    task.Url = filename;
                }
                task.RetTapText = "";
                task.ErrorInfo = "";
                string ocrid = taskId.ToString();
                bool localExists = LocalOcrFileCache.Contains(ocrid);
                bool imported = OcridCache.Contains(ocrid);
                task.UpdateDownloadState(localExists, imported);
                task.IsImported = imported;
            }
            else if (status == "failed")
            {
                task.ErrorInfo = errorInfo;
                task.RetTapText = "重试";
            }
            else if (status == "processing")
            {
                task.RetTapText = "重试中...";
            }
            else if (status == "timeout")
            {
                task.RetTapText = "重试";
            }
            task.UpdateComputedProperties();

            // Writes only when an index row exists. The error column is cleared and the message
            // goes into beizhu: a failure with text stores that text, completion stores "", and
            // other statuses keep the stored error. isImported is 1 exactly when LocalPath is set.
            Task.Run(() =>
            {
                try
                {
                    var idx = SQLiteCalss.GetLocalOcrIndex(taskId.ToString());
                    if (idx != null)
                    {
                        string beizhu = idx.ErrorInfo;
                        if (status == "failed" && !string.IsNullOrEmpty(errorInfo))
                            beizhu = errorInfo;
                        else if (status == "completed" || status == "success")
                            beizhu = "";
                        int isImported = string.IsNullOrEmpty(idx.LocalPath) ? 0 : 1;
                        SQLiteCalss.UpsertLocalOcrIndex(
                            ocrid: taskId.ToString(),
                            localPath: idx.LocalPath,
                            filename: idx.FileName,
                            folderName: idx.FolderName,
                            serverTime: idx.ServerTime,
                            ossJpgName: idx.OssJpgName,
                            fileSize: idx.FileSize,
                            status: status,
                            batchId: idx.BatchId,
                            format: idx.Format,
                            jpgUrl: idx.JpgUrl,
                            errorInfo: "",
                            progress: progress,
                            isImported: isImported,
                            beizhu: beizhu,
                            originalName: idx.OriginalName);
                    }
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("UpdateTaskInList 写索引失败 " + taskId.ToString(), ex));
                }
            });

            UpdateStatistics();
            if (ShouldUseLocal()) ApplyFilterLocal();
            else ApplyFilter();
        }

        /// <summary>
        /// Pulls the whole remote list into the index on a worker thread, then reloads page 1 from
        /// the local index. A sync failure is logged, and the reload still happens.
        /// </summary>
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            _currentPage = 1;
            Task.Run(() =>
            {
                try { SyncRemoteToLocal(); }
                catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("刷新同步失败", ex)); }
                this.Dispatcher.BeginInvoke(new Action(() => LoadTasksFromLocal()));
            });
        }

        /// <summary>
        /// Download or import for one row. The item's state is first refreshed from the caches.
        /// Already imported gives a message only. Downloaded but not imported imports the local
        /// file, or downloads again if the file has vanished. Not downloaded goes to
        /// DoDownloadThenImport.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var task = btn?.Tag as OcrTaskItem;
            if (task == null) return;

            string ocrid = task.Id.ToString();
            bool localExists = LocalOcrFileCache.Contains(ocrid);
            bool imported = OcridCache.Contains(ocrid);
            task.UpdateDownloadState(localExists, imported);

            if (task.DownloadState == OcrTaskItem.OcrDownloadState.DownloadedAndImported)
            {
                ShowTip($"ID: {task.Id} 已下载并导入，无需重复操作");
                return;
            }
            if (task.DownloadState == OcrTaskItem.OcrDownloadState.DownloadedNotImported)
            {
                string localPath = LocalOcrFileCache.GetLocalPath(ocrid);
                if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
                {
                    task.DownloadState = OcrTaskItem.OcrDownloadState.NotDownloaded;
                    task.UpdateComputedProperties();
                    ShowTip($"ID: {task.Id} 本地文件已丢失，将重新下载");
                    DoDownloadThenImport(task, btn);
                    return;
                }

                loadingOverlay.Visibility = Visibility.Visible;
                loadingOverlayText.Text = "正在从本地导入数据库...";
                if (btn != null) btn.IsEnabled = false;

                // File reading and import run on a worker. The continuation runs on the UI thread
                // because the click handler's synchronization context is the dispatcher's.
                Task.Run(() =>
                {
                    try
                    {
                        string content = File.ReadAllText(localPath, Encoding.UTF8);
                        return Import_Data(content);
                    }
                    catch { return false; }
                })
                .ContinueWith(t =>
                {
                    // The worker lambda catches its own errors, so a failure shows up as a false
                    // result rather than a fault.
                    bool ok = !t.IsFaulted && t.Result;
                    if (ok)
                    {
                        // On success, the import is recorded in memory and in the index before
                        // this grid and the main card page are refreshed.
                        OcridCache.Mark(ocrid);
                        SQLiteCalss.MarkLocalOcrImported(ocrid);
                        task.UpdateDownloadState(true, true);
                        task.IsImported = true;
                        task.UpdateComputedProperties();
                        ShowTip($"ID: {task.Id} 导入成功");
                        if (ShouldUseLocal()) LoadTasksFromLocal(silent: true);
                        else LoadTasks(true);
                        MainWindow.RefreshMainCardPage();
                    }
                    else
                    {
                        ShowTip($"ID: {task.Id} 导入失败，可能为网络不畅或该远程文件已过期");
                    }
                    loadingOverlay.Visibility = Visibility.Collapsed;
                    if (btn != null) btn.IsEnabled = true;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else if (task.DownloadState == OcrTaskItem.OcrDownloadState.NotDownloaded)
            {
                DoDownloadThenImport(task, btn);
            }
        }

        /// <summary>
        /// Download then import for one task, with the continuation run on the UI thread. When the
        /// task has no http(s) Url (a local load puts the local path there), the server is asked
        /// for one.
        /// </summary>
        private void DoDownloadThenImport(OcrTaskItem task, Button btn)
        {
            string ocrid = task.Id.ToString();
            if (task == null) return;

            loadingOverlay.Visibility = Visibility.Visible;
            loadingOverlayText.Text = "正在下载文件...";
            if (btn != null) btn.IsEnabled = false;

            Task.Run(() =>
            {
                string fileUrl = task.Url;

                if (string.IsNullOrEmpty(fileUrl) || !fileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    fileUrl = FetchRemoteFileUrl(task.Id);
                }

                if (string.IsNullOrEmpty(fileUrl)) return false;

                // The task's metadata is passed on so that the index row written by
                // DownloadToLocalOnly keeps the grid item's status, batch, image and error.
                bool saved = DownloadToLocalOnly(fileUrl, ocrid,
                    serverTime: task.CreatedAtRaw,
                    status: task.Status,
                    batchId: task.BatchId,
                    jpgUrl: task.JpgUrl,
                    errorInfo: task.ErrorInfo,
                    progress: task.Progress);
                if (!saved) return false;

                // The path is read back from the cache rather than built here, and is checked on
                // disk before reading.
                string localPath = LocalOcrFileCache.GetLocalPath(ocrid);
                if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath)) return false;

                try
                {
                    string content = File.ReadAllText(localPath, Encoding.UTF8);
                    return Import_Data(content);
                }
                catch { return false; }
            })
            .ContinueWith(t =>
            {
                // On success, both caches and the index record the import. A silent local reload
                // follows in either outcome.
                bool ok = !t.IsFaulted && t.Result;
                if (ok)
                {
                    OcridCache.Mark(ocrid);
                    SQLiteCalss.MarkLocalOcrImported(ocrid);
                    task.UpdateDownloadState(true, true);
                    task.IsImported = true;
                    task.UpdateComputedProperties();
                    ShowTip($"ID: {task.Id} 下载并导入成功");
                    LoadTasksFromLocal(silent: true);
                    MainWindow.RefreshMainCardPage();
                }
                else
                {
                    // The message tells the two failures apart by the cache. A cached file means
                    // the download worked and the import returned false, which Import_Data also
                    // returns when every record was already imported.
                    bool localExists = LocalOcrFileCache.Contains(ocrid);
                    task.UpdateDownloadState(localExists, false);
                    task.UpdateComputedProperties();

                    ShowTip($"ID: {task.Id} 操作失败（{(localExists ? "已下载但导入失败，该数据可能已存在" : "下载失败，可能为网络不畅或该远程文件已过期")}）");
                    LoadTasksFromLocal(silent: true);
                }
                loadingOverlay.Visibility = Visibility.Collapsed;
                if (btn != null) btn.IsEnabled = true;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Blocking lookup of one task's result URL. The reply is parsed twice: first with JToken,
        /// to reject empty arrays and objects that carry an error_code, whose error_msg is then
        /// shown; then with SimpleJsonParser, to read the first record. That record's id must match
        /// the request, and its filename goes through BuildFileUrl. Any failure returns null.
        /// </summary>
        private string FetchRemoteFileUrl(int ocrid)
        {
            try
            {
                string url = BuildUrl(_apiPath, new Dictionary<string, string>
                {
                    { "gettasksbyid", "ok" },
                    { "taskid", ocrid.ToString() },
                    { "time", GetCurrentTimestampMillis().ToString() }
                });

                string json = HttpGetSync(url, 15000);
                if (string.IsNullOrEmpty(json)) return null;

                var data = SimpleJsonParser.Parse(json);
                JObject resultObj = null;

                try
                {
                    var token = JToken.Parse(json);

                    if (token.Type == JTokenType.Array)
                    {
                        var array = (JArray)token;
                        if (array.Count > 0 && array[0].Type == JTokenType.Object)
                        {
                            resultObj = (JObject)array[0];
                        }
                        else
                        {
                            MainClass.InfoMsn("返回数据为数组，但内容为空或非对象格式");
                            return null;
                        }
                    }
                    else if (token.Type == JTokenType.Object)
                    {
                        resultObj = (JObject)token;
                    }
                    else
                    {
                        return null;
                    }

                    // A non-empty error_code, whatever its value, shows error_msg (or a default)
                    // and returns null.
                    var errorCode = resultObj["error_code"]?.ToString();
                    bool success = !string.IsNullOrEmpty(errorCode);
                    var errorMsg = resultObj["error_msg"]?.ToString() ?? "未知错误";
                    var batchId = resultObj["batch_id"]?.ToString();

                    if (success)
                    {
                        MainClass.InfoMsn(errorMsg);
                        return null;
                    }
                }
                catch (JsonReaderException ex)
                {
                    MainClass.InfoMsn("JSON解析失败: " + ex.Message);
                    return null;
                }
                var fullList = data as List<Dictionary<string, object>>;
                if (fullList != null && fullList.Count > 0)
                {
                    var t = fullList[0];
                    int tid = GetInt(t, "id");
                    if (tid != ocrid)
                    {
                        MainClass.WriteLog($"[FetchRemoteFileUrl] taskid={ocrid} 但服务端返回 id={tid}，不匹配");
                        return null;
                    }
                    string filename = GetString(t, "filename");
                    if (!string.IsNullOrEmpty(filename)) return BuildFileUrl(filename);
                }
                else if (data is Dictionary<string, object> hit &&
                         hit.ContainsKey("list") &&
                         hit["list"] is List<Dictionary<string, object>> hl &&
                         hl.Count > 0)
                {
                    var t = hl[0];
                    int tid = GetInt(t, "id");
                    if (tid != ocrid) return null;
                    string filename = GetString(t, "filename");
                    if (!string.IsNullOrEmpty(filename)) return BuildFileUrl(filename);
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("FetchRemoteFileUrl 失败 taskid=" + ocrid, ex));
            }
            return null;
        }

        /// <summary>
        /// Imports result objects into the main window's card list. Each object needs an "xlsjson"
        /// array and "success" true. Ocrids already in OcridCache are skipped and set isydy. The
        /// return value is that of the last OcrFileSave call, so when every object is skipped it
        /// stays false.
        /// </summary>
        public static bool Import_Data(string content)
        {
            TextBlock datatj = null;
            ListView ocrCardlistView = null;
            bool isok = false;

            var jobjects = OcrBatchProcessor.ParseJsonObjects(content);
            if (jobjects == null) return false;

            // The controls are looked up on the UI thread with a blocking Invoke, so callers on
            // worker threads can use this method.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWin = Application.Current.MainWindow as MainWindow;
                if (mainWin != null)
                {
                    datatj = mainWin.FindName("datatj") as TextBlock;
                    ocrCardlistView = mainWin.FindName("ocrCardlistView") as ListView;
                }
            });
            // Without the main window's list, nothing is saved and the method returns false.
            if (ocrCardlistView == null) return false;

            foreach (var jobject in jobjects)
            {
                var xlsArr = jobject["xlsjson"] as JArray;
                if (xlsArr == null) continue;
                // A missing "success" counts as false, and the object is skipped.
                if (!((bool?)jobject["success"] ?? false)) continue;

                // The ocrid comes from the object itself, or else from its first xlsjson item.
                string ocrid = jobject["ocrid"]?.ToString();
                if (string.IsNullOrEmpty(ocrid) && xlsArr.Count > 0)
                    ocrid = xlsArr[0]["ocrid"]?.ToString();

                if (!string.IsNullOrEmpty(ocrid) && OcridCache.Contains(ocrid))
                {
                    isydy = true;
                    continue;
                }

                string localPath = "";
                ossjpgurl = null;
                foreach (var item in xlsArr.Cast<JObject>())
                {
                    // ossjpgurl is static but cleared for each result object. An item with no
                    // "ossurl" keeps the value from the previous item of the same object.
                    if (item["ossurl"] != null) ossjpgurl = item["ossurl"]?.ToString();

                    if (!string.IsNullOrEmpty(ossjpgurl))
                    {
                        // Looks up the local image for this ossurl name. For a FilePath such as
                        // "D:\scans\batch1\card7.jpg", the folder becomes "batch1" and the image
                        // name "card7", replacing the server's values, and the ocrid is stamped on
                        // the item. localPath keeps the last hit among the items.
                        var rec = SQLiteCalss.GetImageInfoByOssJpgName(ossjpgurl);
                        if (rec != null && !string.IsNullOrEmpty(rec.FilePath))
                        {
                            localPath = rec.FilePath;
                            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(localPath);
                            string dirName = Path.GetFileName(Path.GetDirectoryName(localPath.TrimEnd('\\', '/')));

                            item.Remove("文件夹");
                            item.Remove("图片名称");
                            item["文件夹"] = dirName;
                            item["图片名称"] = fileNameWithoutExt;
                            item["ocrid"] = ocrid;
                        }
                    }
                    // ossurl is removed from every item, matched or not, before saving.
                    item.Remove("ossurl");
                }

                // These keys are dropped from the top object, leaving them only on the items.
                jobject.Remove("文件夹");
                jobject.Remove("图片名称");
                jobject.Remove("ocrid");

                // Saves one object with the last local image path and ossurl seen. Only a
                // successful save with a known ocrid is recorded in OcridCache.
                isok = Http2Web.OcrFileSave(jobject.ToString(), localPath, ocrCardlistView, datatj, ossjpgurl);
                if (isok && !string.IsNullOrEmpty(ocrid)) OcridCache.Mark(ocrid);
            }

            // The list is refreshed once after all objects, even when none was saved.
            SQLiteCalss.RefreshCardListView(ocrCardlistView, datatj);
            return isok;
        }

        /// <summary>
        /// Opens the task's image. A bare name becomes Data.ossurl + "ocrdir/&lt;name&gt;.jpg", and
        /// a failure to start is both shown and logged.
        /// </summary>
        private void ViewJpg_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var task = btn?.Tag as OcrTaskItem;
            if (task == null || string.IsNullOrEmpty(task.JpgUrl)) return;

            string jpgUrl = task.JpgUrl;
            if (!jpgUrl.StartsWith("http")) jpgUrl = Data.ossurl + $"ocrdir/{jpgUrl}.jpg";

            try
            {
                Process.Start(jpgUrl);
            }
            catch (Exception ex)
            {
                string warn = "预览图片异常：" + jpgUrl;
                MainClass.InfoMsn(warn);
                MainClass.WriteLog(MainClass.GetErrLog(warn, ex));
            }
        }

        private void ViewFailReason_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var task = btn?.Tag as OcrTaskItem;
            ViewFailReason(task);
        }

        private void StatusBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            var task = border?.DataContext as OcrTaskItem;
            ViewFailReason(task);
        }

        /// <summary>
        /// Only failed or timed-out tasks react. After the expiry check, the error (or a default)
        /// is shown with a question about retrying. Any answer other than an explicit false, null
        /// included, goes on to retry with the poll count reset.
        /// </summary>
        private void ViewFailReason(OcrTaskItem task)
        {
            if (task == null) return;
            if (task.Status == "failed" || task.Status == "timeout")
            {
                if (!CheckRetryExpiry(task)) return;
                string msg = string.IsNullOrEmpty(task.ErrorInfo) ? "未知错误" : task.ErrorInfo;
                msg = msg + " 是否重新识别？";
                bool? isyes = MainClass.ChoiceMsn(null, "Choice", msg);
                if (isyes == false) return;
                _taskPollTotalCounts.Remove(task.Id);
                RetryTask(task.Id);
            }

        }

        /// <summary>
        /// Asks the server to retry one task. The reply is accepted unless it parses to an object
        /// whose "code" is 0 or less, or parsing throws: "{}" is accepted, while {"code":0} is
        /// refused. On acceptance the item shows processing at 0, and polling starts from a fresh
        /// count.
        /// </summary>
        private void RetryTask(int taskId, int retryCount = 0)
        {
            string url = $"{Data.get_tasksUrl}?ocrid={taskId}&progress=1&retryCount={retryCount}";
            HttpGetAsync(url, json =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    bool success = true;
                    try
                    {
                        object data = SimpleJsonParser.Parse(json);
                        if (data is Dictionary<string, object> dict && dict.ContainsKey("code"))
                        {
                            success = Convert.ToInt32(dict["code"]) > 0;
                        }
                    }
                    catch { success = false; }

                    if (!success)
                    {
                        ShowTip($"任务 {taskId} 重试请求失败：" + json);
                        return;
                    }

                    UpdateTaskInList(taskId, "processing", null, 0);
                    _taskPollTotalCounts.Remove(taskId);
                    StartPollingTask(taskId);
                }));
            }, err =>
            {
                ShowTip($"任务 {taskId} 重试请求失败：" + err);
            });
        }

        /// <summary>
        /// Returns true unless the task is older than TASK_EXPIRE_HOURS. A time that cannot be
        /// parsed is logged and the retry is allowed. A task created 1200 hours ago gives 1200 &gt;
        /// 1124 and a refusal message.
        /// </summary>
        private bool CheckRetryExpiry(OcrTaskItem task)
        {
            if (task == null) return false;

            DateTime createdAt;
            if (!TryParseTaskTime(task.CreatedAtRaw, out createdAt))
            {
                MainClass.WriteLog($"[CheckRetryExpiry] 解析失败 CreatedAtRaw='{task.CreatedAtRaw}'");
                return true;
            }
            double hoursPassed = (DateTime.Now - createdAt).TotalHours;

            if (hoursPassed > TASK_EXPIRE_HOURS)
            {
                MainClass.InfoMsn($"该记录已超过 {TASK_EXPIRE_HOURS} 小时，无法重试。");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a stored task time. Whitespace, BOM and zero-width-space characters are trimmed
        /// from both ends. Whole numbers of 12 or more digits are read as Unix milliseconds and
        /// shorter ones as seconds, both converted to local time. Other text is tried against the
        /// fixed formats and then with a general invariant-culture parse.
        /// </summary>
        private bool TryParseTaskTime(string timeStr, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (string.IsNullOrEmpty(timeStr)) return false;

            timeStr = timeStr.Trim().Trim('\uFEFF', '\u200B', '\r', '\n', '\t');

            long ts;
            if (long.TryParse(timeStr, out ts))
            {
                if (ts > 99999999999L)
                {
                    dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ts).ToLocalTime();
                }
                else
                {
                    dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts).ToLocalTime();
                }
                return true;
            }

            string[] formats = { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm" };
            if (DateTime.TryParseExact(timeStr, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                return true;

            if (DateTime.TryParse(timeStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                return true;

            Console.WriteLine("TryParseTaskTime 失败: '" + timeStr + "'");
            return false;
        }

        /// <summary>
        /// Batch retry in three steps. The first page of retryable ids is fetched on a worker. The
        /// total is confirmed on the UI thread; a null answer goes ahead like a yes. Then a
        /// BackgroundWorker walks all pages and retries each id synchronously.
        /// </summary>
        private void BatchRetry_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;

            loadingOverlay.Visibility = Visibility.Visible;
            loadingOverlayText.Text = "正在获取可重试任务清单...";

            Task.Run(() =>
            {
                List<int> firstPageIds;
                int totalCount, totalPage;
                bool ok = FetchRetryPageSync(1, RETRY_PAGE_SIZE, out firstPageIds, out totalPage, out totalCount);

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    loadingOverlay.Visibility = Visibility.Collapsed;
                    if (btn != null) btn.IsEnabled = true;

                    // A failed fetch and an empty list give the same message.
                    if (!ok || firstPageIds == null || totalCount == 0)
                    {
                        ShowTip("没有可重试的任务（仅失败 / 超时 / 待识别 可重试）");
                        return;
                    }

                    string warn = $"⚠\uFE0F 共发现 {totalCount} 条可重试任务，分 {totalPage} 页提交。\n" +
                                  $"（失败/超时/待识别将重新进入识别队列）\n是否开始？";
                    bool? isyes = MainClass.ChoiceMsn(null, "Choice", warn);
                    if (isyes == false) return;

                    if (btn != null) btn.IsEnabled = false;

                    importOverlay.Visibility = Visibility.Visible;
                    importProgressBar.Maximum = Math.Max(totalCount, 1);
                    importProgressBar.Value = 0;
                    importProgressText.Text = $"0 / {totalCount}";

                    // This worker does not support cancellation and is not stored in
                    // _currentImportWorker, so the cancel button does not reach it.
                    var worker = new BackgroundWorker { WorkerReportsProgress = true };
                    worker.DoWork += (s, args) =>
                    {
                        int done = 0;
                        int success = 0;
                        int failed = 0;

                        for (int page = 1; page <= totalPage; page++)
                        {
                            List<int> pageIds;
                            // Page 1 reuses the ids fetched for the question; later pages are
                            // fetched here. A page that fails is reported and skipped without
                            // advancing done, so the bar can end below the total.
                            if (page == 1)
                            {
                                pageIds = firstPageIds;
                            }
                            else
                            {
                                int tp, tc;
                                bool okPage = FetchRetryPageSync(page, RETRY_PAGE_SIZE, out pageIds, out tp, out tc);
                                if (!okPage || pageIds == null)
                                {
                                    worker.ReportProgress(done, string.Format("第 {0} 页拉取失败", page));
                                    continue;
                                }
                            }

                            foreach (int id in pageIds)
                            {
                                bool ok2 = RetryTaskSync(id);
                                if (ok2)
                                {
                                    int tid = id;
                                    // Each accepted id is handed to the UI thread, which shows it
                                    // as processing and starts its own poll timer; a large batch
                                    // therefore runs many timers at once.
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        _taskPollTotalCounts.Remove(tid);
                                        UpdateTaskInList(tid, "processing", null, 0);
                                        StartPollingTask(tid);
                                    }));
                                    success++;
                                }
                                else
                                {
                                    failed++;
                                }
                                done++;
                                worker.ReportProgress(done, string.Format("id={0}", id));
                            }
                        }
                        args.Result = new int[] { success, failed };
                    };

                    worker.ProgressChanged += (s, args) =>
                    {
                        // ProgressPercentage carries the number of ids done, not a percent. The
                        // bar's Maximum is totalCount, so the bar still fills in step.
                        importProgressBar.Value = args.ProgressPercentage;
                        importProgressText.Text = $"{args.ProgressPercentage} / {totalCount}";
                    };

                    worker.RunWorkerCompleted += (s, args) =>
                    {
                        importOverlay.Visibility = Visibility.Collapsed;
                        if (btn != null) btn.IsEnabled = true;

                        if (args.Error != null)
                        {
                            ShowTip("批量重试出错：" + args.Error.Message);
                        }
                        else
                        {
                            int[] counts = args.Result as int[];
                            int success = (counts != null && counts.Length > 0) ? counts[0] : 0;
                            int failed = (counts != null && counts.Length > 1) ? counts[1] : 0;
                            string msg = $"批量重试完成：成功 {success} 条";
                            if (failed > 0) msg += $"，失败 {failed} 条";
                            ShowTip(msg);
                        }

                        if (ShouldUseLocal()) LoadTasksFromLocal(true);
                        else LoadTasks(true);
                    };

                    worker.RunWorkerAsync();
                }));
            });
        }

        /// <summary>
        /// Blocking fetch of one page of retryable task ids. Up to three requests are made one
        /// second apart, with a sleep even after the last empty one. totalPage comes from
        /// "total_page", or else from ceil(count / limit): 45 with limit 20 gives 3. Ids of 0 or
        /// below are dropped, and a reply that is not an object gives true with no ids.
        /// </summary>
        private bool FetchRetryPageSync(int page, int limit, out List<int> retryIds, out int totalPage, out int totalCount)
        {
            retryIds = new List<int>();
            totalPage = 1; totalCount = 0;

            string url = BuildUrl(_apiPath, new Dictionary<string, string>
            {
                { "getretrylist", "ok" },
                { "filetype", "json" },
                { "format", OcrCardAll.Properties.Settings.Default.format },
                { "page", page.ToString() },
                { "limit", limit.ToString() },
                { "time", GetCurrentTimestampMillis().ToString() }
            });

            string json = null;
            for (int retry = 0; retry < 3; retry++)
            {
                json = HttpGetSync(url, 15000);
                if (!string.IsNullOrEmpty(json)) break;
                System.Threading.Thread.Sleep(1000);
            }
            if (string.IsNullOrEmpty(json)) return false;

            try
            {
                object root = SimpleJsonParser.Parse(json);
                var dict = root as Dictionary<string, object>;
                if (dict != null)
                {
                    if (dict.ContainsKey("count"))
                        totalCount = Convert.ToInt32(dict["count"]);

                    bool hasTotalPage = false;
                    if (dict.ContainsKey("total_page"))
                    {
                        totalPage = Convert.ToInt32(dict["total_page"]);
                        hasTotalPage = true;
                    }

                    if (!hasTotalPage && limit > 0 && totalCount > 0)
                        totalPage = (int)Math.Ceiling((double)totalCount / limit);

                    if (dict.ContainsKey("list") &&
                        dict["list"] is List<Dictionary<string, object>> list)
                    {
                        foreach (var t in list)
                        {
                            int tid = GetInt(t, "id");
                            if (tid > 0) retryIds.Add(tid);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("FetchRetryPageSync 解析失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Synchronous retry used by the batch. Stricter than RetryTask: the reply must be an
        /// object with "code" above 0, and anything else gives false.
        /// </summary>
        private bool RetryTaskSync(int taskId)
        {
            string url = BuildUrl(_apiPath, new Dictionary<string, string>
            {
                { "ocrid", taskId.ToString() },
                { "progress", "1" },
                { "retryCount", "0" },
                { "time", GetCurrentTimestampMillis().ToString() }
            });
            string json = HttpGetSync(url, 15000);
            if (string.IsNullOrEmpty(json)) return false;
            try
            {
                object data = SimpleJsonParser.Parse(json);
                if (data is Dictionary<string, object> dict && dict.ContainsKey("code"))
                    return Convert.ToInt32(dict["code"]) > 0;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes one task. After confirmation (null counts as yes), the server delete runs first.
        /// Only when it succeeds are the local json file, the index row and the cache entry
        /// removed, each step logging its own failure, before a silent reload.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var task = btn?.Tag as OcrTaskItem;
            if (task == null) return;

            string warn = $"⚠\uFE0F 确定要删除 ID 为 {task.Id} 的记录吗？";
            bool? isyes = MainClass.ChoiceMsn(null, "Choice", warn);
            if (isyes == false) return;

            int ocrid = task.Id;
            string ocridStr = ocrid.ToString();

            loadingOverlay.Visibility = Visibility.Visible;
            loadingOverlayText.Text = "正在删除...";
            if (btn != null) btn.IsEnabled = false;

            Task.Run(() =>
            {
                bool okRemote = DeleteRemote(ocrid, showTip: false);
                if (!okRemote)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowTip($"❌ ID: {ocrid} 删除失败（远程未成功）");
                        loadingOverlay.Visibility = Visibility.Collapsed;
                        if (btn != null) btn.IsEnabled = true;
                    }));
                    return;
                }

                try
                {
                    string localPath = LocalOcrFileCache.GetLocalPath(ocridStr);
                    if (!string.IsNullOrEmpty(localPath) && File.Exists(localPath))
                        File.Delete(localPath);
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("Delete_Click 删本地文件失败 " + ocridStr, ex));
                }

                try { SQLiteCalss.DeleteLocalOcrIndex(ocridStr); }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("Delete_Click 删本地索引失败 " + ocridStr, ex));
                }

                try { LocalOcrFileCache.Remove(ocridStr); }
                catch { }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowTip($"✅ ID: {ocrid} 删除成功");
                    loadingOverlay.Visibility = Visibility.Collapsed;
                    if (btn != null) btn.IsEnabled = true;

                    if (ShouldUseLocal()) LoadTasksFromLocal(silent: true);
                    else LoadTasks(silent: true);
                }));
            });
        }

        /// <summary>
        /// Clears the server and all local data. Polling stops on the UI thread before the worker
        /// waits 1.5 s and calls DoClearAll. _isClearing goes back to false on both the normal and
        /// the exception path before the UI is told. WebSocket bindings are not touched.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            string warn = "⚠\uFE0F 确定要清空所有记录吗？此操作不可恢复！";
            bool? isyes = MainClass.ChoiceMsn(null, "Choice", warn);
            if (isyes == false) return;

            _isClearing = true;
            StopAllPolling();

            Task.Run(() =>
            {
                try
                {
                    System.Threading.Thread.Sleep(1500);

                    bool remoteOk = DoClearAll(clearLocalCache: true);

                    _isClearing = false;

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (remoteOk)
                        {
                            ShowTip("✅ 清空成功！");
                            _currentPage = 1;

                            if (ShouldUseLocal()) LoadTasksFromLocal(silent: true);
                            else LoadTasks(silent: true);

                            MainWindow.RefreshMainCardPage();
                        }
                        else
                        {
                            ShowTip("❌ 清空失败");
                        }
                    }));
                }
                catch (Exception ex)
                {
                    _isClearing = false;
                    MainClass.WriteLog(MainClass.GetErrLog("ClearAll_Click 失败", ex));
                    this.Dispatcher.BeginInvoke(new Action(() => ShowTip("❌ 清空异常：" + ex.Message)));
                }
            });
        }

        /// <summary>
        /// Asks the server to delete one task and returns true only for a "code" above 0. The reply
        /// is read with JToken and, if that throws a JsonReaderException, with SimpleJsonParser
        /// instead. A non-positive id returns false at once. A reply that parses to something other
        /// than an object leaves false with no message.
        /// </summary>
        public static bool DeleteRemote(int ocrid, bool showTip = true)
        {
            if (ocrid <= 0) return false;

            bool ok = false;
            string serverMsg = null;

            try
            {
                string url = $"{Data.get_tasksUrl}?deleteid={ocrid}&deletesql=1&time={GetCurrentTimestampMillis()}";
                string json = HttpGetSync(url);

                if (string.IsNullOrEmpty(json))
                {
                    serverMsg = "无响应";
                }
                else
                {
                    try
                    {
                        var token = JToken.Parse(json);
                        if (token is JObject obj)
                        {
                            if (obj["code"] != null)
                            {
                                int code = obj["code"].Value<int>();
                                ok = code > 0;
                                if (!ok) serverMsg = obj["msg"]?.ToString();
                            }
                            else
                            {
                                serverMsg = "响应缺少 code 字段";
                            }
                        }
                    }
                    catch (JsonReaderException)
                    {
                        var parsed = SimpleJsonParser.Parse(json);
                        if (parsed is Dictionary<string, object> dict && dict.ContainsKey("code"))
                        {
                            int code = Convert.ToInt32(dict["code"]);
                            ok = code > 0;
                            if (!ok && dict.ContainsKey("msg")) serverMsg = dict["msg"]?.ToString();
                        }
                        else
                        {
                            serverMsg = "无法解析响应";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog($"DeleteRemote 异常 ocrid={ocrid}", ex));
                serverMsg = ex.Message;
            }

            if (showTip)
            {
                string tip = ok ? $"✅ ID: {ocrid} 删除成功"
                                : $"❌ ID: {ocrid} 删除失败" + (string.IsNullOrEmpty(serverMsg) ? "" : "：" + serverMsg);
                MainClass.InfoMsn(tip);
            }

            return ok;
        }

        /// <summary>
        /// Only requests cancellation. The running loop checks it before each entry, so the current
        /// file still finishes, and the worker's completion handler re-enables the button.
        /// </summary>
        private void CancelImport_Click(object sender, RoutedEventArgs e)
        {
            if (_currentImportWorker != null && _currentImportWorker.IsBusy)
            {
                _currentImportWorker.CancelAsync();
                btnCancelImport.IsEnabled = false;
                btnCancelImport.Content = "正在取消...";
            }
        }

        /// <summary>
        /// Chooses between two batch actions: importing files that are downloaded but not imported,
        /// or, when there are none, downloading and importing completed tasks missing from the
        /// cache. The counts are gathered on a worker, and the choice is made on the UI thread.
        /// </summary>
        private void MergeDownload_Click(object sender, RoutedEventArgs e)
        {
            btnMergeDownload.IsEnabled = false;
            loadingOverlay.Visibility = Visibility.Visible;
            loadingOverlayText.Text = "正在检查待下载数据...";

            Task.Run(() =>
            {
                var downloadedNotImported = GetLocalPendingImportEntries();
                var allLocal = SQLiteCalss.GetAllLocalOcrIndex();
                // Only rows with status completed or success count as downloadable.
                int notDownloadedCount = allLocal.Count(r =>
                    (r.Status == "completed" || r.Status == "success") &&
                    !LocalOcrFileCache.Contains(r.Ocrid));

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    loadingOverlay.Visibility = Visibility.Collapsed;
                    btnMergeDownload.IsEnabled = true;

                    if (downloadedNotImported != null && downloadedNotImported.Count > 0)
                    {
                        string warn = $"⚠\uFE0F 发现 {downloadedNotImported.Count} 个本地已下载未导入的文件。\n" +
                                      $"是否从本地导入到数据库？";
                        bool? isyes = MainClass.ChoiceMsn(null, "Choice", warn);
                        if (isyes == false) return;
                        DoBatchImportFromLocal(downloadedNotImported);
                    }
                    else if (notDownloadedCount > 0)
                    {
                        DownloadAllNotDownloaded();
                    }
                    else
                    {
                        ShowTip("没有可下载或可导入的数据");
                    }
                }));
            });
        }

        /// <summary>
        /// Index rows with an empty ImportedTime whose file exists on disk. The entry's Url holds
        /// the local path, not a remote URL.
        /// </summary>
        private List<ImportFileEntry> GetLocalPendingImportEntries()
        {
            var result = new List<ImportFileEntry>();
            try
            {
                var list = SQLiteCalss.GetAllLocalOcrIndex();
                foreach (var r in list)
                {
                    if (string.IsNullOrEmpty(r.Ocrid)) continue;
                    if (!string.IsNullOrEmpty(r.ImportedTime)) continue;

                    string localPath = LocalOcrFileCache.GetLocalPath(r.Ocrid);
                    if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath)) continue;

                    result.Add(new ImportFileEntry
                    {
                        Ocrid = r.Ocrid,
                        Url = localPath
                    });
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("GetLocalPendingImportEntries 失败", ex));
            }
            return result;
        }

        /// <summary>
        /// Imports the given local files one by one in a BackgroundWorker that can be cancelled,
        /// reporting a ProgressState after each. Entries already in OcridCache count as skipped. A
        /// missing file, a false import or an exception counts as a failure. A success is recorded
        /// in OcridCache and in the index.
        /// </summary>
        private void DoBatchImportFromLocal(List<ImportFileEntry> localEntries)
        {
            if (localEntries == null || localEntries.Count == 0) return;

            importOverlay.Visibility = Visibility.Visible;
            importProgressBar.Maximum = Math.Max(localEntries.Count, 1);
            importProgressBar.Value = 0;
            importProgressText.Text = $"0 / {localEntries.Count}";
            btnCancelImport.IsEnabled = true;
            btnCancelImport.Content = "取消导入";

            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _currentImportWorker = worker;
            int totalCount = localEntries.Count;

            worker.DoWork += (s, args) =>
            {
                int finished = 0, success = 0, skipped = 0, fail = 0;
                bool cancelled = false;

                foreach (var f in localEntries)
                {
                    if (worker.CancellationPending) { cancelled = true; break; }

                    isydy = false;
                    if (OcridCache.Contains(f.Ocrid))
                    {
                        skipped++;
                    }
                    else
                    {
                        try
                        {
                            string localPath = LocalOcrFileCache.GetLocalPath(f.Ocrid);
                            if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
                            {
                                fail++;
                            }
                            else
                            {
                                string content = File.ReadAllText(localPath, Encoding.UTF8);
                                bool ok = Import_Data(content);
                                if (ok)
                                {
                                    OcridCache.Mark(f.Ocrid);
                                    SQLiteCalss.MarkLocalOcrImported(f.Ocrid);
                                    success++;
                                }
                                else
                                {
                                    fail++;
                                }
                            }
                        }
                        catch
                        {
                            fail++;
                        }
                    }

                    finished++;
                    worker.ReportProgress(finished, new ProgressState
                    {
                        Page = 1,
                        TotalPage = 1,
                        Finished = finished,
                        Total = totalCount,
                        Msg = f.Ocrid,
                        Skipped = skipped,
                        Success = success,
                        Fail = fail
                    });
                }

                args.Result = new ImportResult
                {
                    Cancelled = cancelled,
                    Finished = finished,
                    Success = success,
                    Skipped = skipped,
                    Fail = fail
                };
            };

            worker.ProgressChanged += (s, args) =>
            {
                var st = args.UserState as ProgressState;
                if (st == null) return;
                importProgressBar.Value = st.Finished;
                importProgressText.Text = $"进度 {st.Finished} / {st.Total} 条\n" +
                                          $"新导入 {st.Success}   已跳过 {st.Skipped}   失败 {st.Fail}";
            };

            // Runs on the UI thread whether the loop finished, was cancelled or threw, and
            // refreshes the grid and the main card page in every case.
            worker.RunWorkerCompleted += (s, args) =>
            {
                importOverlay.Visibility = Visibility.Collapsed;
                btnMergeDownload.IsEnabled = true;
                btnCancelImport.IsEnabled = true;
                btnCancelImport.Content = "取消导入";
                _currentImportWorker = null;

                if (args.Error != null)
                {
                    ShowTip("导入过程中发生错误：" + args.Error.Message);
                }
                else
                {
                    var result = args.Result as ImportResult;
                    if (result != null)
                    {
                        string head = result.Cancelled ? "已取消。" : "全部处理完成：";
                        ShowTip($"{head}共 {result.Finished} 条（新导入 {result.Success}，已跳过 {result.Skipped}，失败 {result.Fail}）");
                    }
                }

                if (ShouldUseLocal()) LoadTasksFromLocal(silent: true);
                else LoadTasks(true);
                MainWindow.RefreshMainCardPage();
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Blocking fetch of one page of the import list, with the same retry and page-count rules
        /// as FetchRetryPageSync. A record is kept only when it has a "url". Its ocrid comes from
        /// "id", or else from "ocrid", and may stay empty.
        /// </summary>
        private bool FetchImportPageSync(int page, int limit, out List<ImportFileEntry> files, out int totalPage, out int totalCount)
        {
            files = new List<ImportFileEntry>();
            totalPage = 1; totalCount = 0;

            string url = BuildUrl(_apiPath, new Dictionary<string, string>
            {
                { "getimportlist", "ok" },
                { "filetype", "json" },
                { "format", OcrCardAll.Properties.Settings.Default.format },
                { "page", page.ToString() },
                { "limit", limit.ToString() },
                { "time", GetCurrentTimestampMillis().ToString() }
            });

            string json = null;
            for (int retry = 0; retry < 3; retry++)
            {
                json = HttpGetSync(url, 15000);
                if (!string.IsNullOrEmpty(json)) break;
                System.Threading.Thread.Sleep(1000);
            }
            if (string.IsNullOrEmpty(json)) return false;

            try
            {
                object root = SimpleJsonParser.Parse(json);
                var dict = root as Dictionary<string, object>;
                if (dict != null)
                {
                    if (dict.ContainsKey("count"))
                        totalCount = Convert.ToInt32(dict["count"]);

                    bool hasTotalPage = false;
                    if (dict.ContainsKey("total_page"))
                    {
                        totalPage = Convert.ToInt32(dict["total_page"]);
                        hasTotalPage = true;
                    }

                    if (!hasTotalPage && limit > 0 && totalCount > 0)
                        totalPage = (int)Math.Ceiling((double)totalCount / limit);

                    if (dict.ContainsKey("list") &&
                        dict["list"] is List<Dictionary<string, object>> list)
                    {
                        foreach (var t in list)
                        {
                            string fileUrl = GetString(t, "url");
                            string ocrid = GetString(t, "id");
                            if (string.IsNullOrEmpty(ocrid))
                                ocrid = GetString(t, "ocrid");
                            if (!string.IsNullOrEmpty(fileUrl))
                                files.Add(new ImportFileEntry
                                {
                                    Ocrid = ocrid,
                                    Url = fileUrl,
                                    CreatedAt = GetString(t, "created_at")
                                });
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("FetchImportPageSync 解析失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Marks the click as handled so it does not travel further up the element tree.
        /// </summary>
        private void PreviewContent_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Runs on the UI thread up to the confirmation: collects completed rows without a cached
        /// file and asks whether to go on. The worker then fetches each result URL from the server,
        /// downloads it and imports it; the stored URL is not used. A non-numeric ocrid throws in
        /// int.Parse and counts as a failure.
        /// </summary>
        private void DownloadAllNotDownloaded()
        {
            var allLocal = SQLiteCalss.GetAllLocalOcrIndex();
            var toDownload = new List<SQLiteCalss.LocalOcrIndexRecord>();
            foreach (var r in allLocal)
            {
                if (r.Status != "completed" && r.Status != "success") continue;
                if (LocalOcrFileCache.Contains(r.Ocrid)) continue;
                toDownload.Add(r);
            }

            if (toDownload.Count == 0)
            {
                ShowTip("没有需要下载的文件");
                return;
            }

            string warn = $"⚠\uFE0F 共发现 {toDownload.Count} 个未下载文件，是否开始下载并导入？";
            bool? isyes = MainClass.ChoiceMsn(null, "Choice", warn);
            if (isyes == false) return;

            importOverlay.Visibility = Visibility.Visible;
            importProgressBar.Maximum = toDownload.Count;
            importProgressBar.Value = 0;
            importProgressText.Text = $"0 / {toDownload.Count}";
            btnCancelImport.IsEnabled = true;
            btnCancelImport.Content = "取消导入";

            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _currentImportWorker = worker;
            int totalCount = toDownload.Count;

            worker.DoWork += (s, args) =>
            {
                int finished = 0, success = 0, skipped = 0, fail = 0;
                bool cancelled = false;

                foreach (var r in toDownload)
                {
                    if (worker.CancellationPending) { cancelled = true; break; }

                    isydy = false;
                    if (OcridCache.Contains(r.Ocrid))
                    {
                        skipped++;
                    }
                    else
                    {
                        try
                        {
                            string url = null;
                            url = FetchRemoteFileUrl(int.Parse(r.Ocrid));
                            if (string.IsNullOrEmpty(url))
                            {
                                fail++;
                            }
                            else
                            {
                                bool saved = DownloadToLocalOnly(url, r.Ocrid,
                                    serverTime: r.CreatedAt,
                                    status: r.Status,
                                    batchId: r.BatchId,
                                    jpgUrl: r.JpgUrl,
                                    errorInfo: r.ErrorInfo,
                                    progress: r.Progress);
                                if (!saved) fail++;
                                else
                                {
                                    string localPath = LocalOcrFileCache.GetLocalPath(r.Ocrid);
                                    if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
                                    {
                                        fail++;
                                    }
                                    else
                                    {
                                        string content = File.ReadAllText(localPath, Encoding.UTF8);
                                        bool ok = Import_Data(content);
                                        if (ok)
                                        {
                                            OcridCache.Mark(r.Ocrid);
                                            SQLiteCalss.MarkLocalOcrImported(r.Ocrid);
                                            success++;
                                        }
                                        else fail++;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            fail++;
                        }
                    }

                    finished++;
                    worker.ReportProgress(finished, new ProgressState
                    {
                        Page = 1,
                        TotalPage = 1,
                        Finished = finished,
                        Total = totalCount,
                        Msg = r.Ocrid,
                        Skipped = skipped,
                        Success = success,
                        Fail = fail
                    });
                }

                args.Result = new ImportResult
                {
                    Cancelled = cancelled,
                    Finished = finished,
                    Success = success,
                    Skipped = skipped,
                    Fail = fail
                };
            };

            worker.ProgressChanged += (s, args) =>
            {
                var st = args.UserState as ProgressState;
                if (st == null) return;
                importProgressBar.Value = st.Finished;
                importProgressText.Text = $"进度 {st.Finished} / {st.Total} 条\n" +
                                          $"新导入 {st.Success}   已跳过 {st.Skipped}   失败 {st.Fail}";
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                importOverlay.Visibility = Visibility.Collapsed;
                btnMergeDownload.IsEnabled = true;
                btnCancelImport.IsEnabled = true;
                btnCancelImport.Content = "取消导入";
                _currentImportWorker = null;

                if (args.Error != null) ShowTip("导入过程中发生错误：" + args.Error.Message);
                else
                {
                    var result = args.Result as ImportResult;
                    if (result != null)
                    {
                        string head = result.Cancelled ? "已取消。" : "全部处理完成：";
                        ShowTip($"{head}共 {result.Finished} 条（新导入 {result.Success}，已跳过 {result.Skipped}，失败 {result.Fail}）");
                    }
                }

                LoadTasksFromLocal(silent: true);
                MainWindow.RefreshMainCardPage();
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Parses the value's string form as a whole number. A missing key, a null value or a
        /// non-integer value such as "12.0" gives 0.
        /// </summary>
        private static long GetLong(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.ContainsKey(key) && dict[key] != null)
            {
                long result;
                if (long.TryParse(dict[key].ToString(), out result)) return result;
            }
            return 0L;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, sent as "time" so that each request URL
        /// differs.
        /// </summary>
        private static long GetCurrentTimestampMillis()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Appends the parameters, escaped with Uri.EscapeDataString, in the dictionary's
        /// enumeration order, using "&amp;" when the path already has a query. With an empty base,
        /// path "/t" with page=2 and format="a b" gives "/t?page=2&amp;format=a%20b".
        /// </summary>
        private string BuildUrl(string path, Dictionary<string, string> queryParams)
        {
            string url = _baseUrl + path;
            if (queryParams != null && queryParams.Count > 0)
            {
                var sb = new StringBuilder();
                sb.Append(url);
                sb.Append(url.Contains("?") ? "&" : "?");
                bool first = true;
                foreach (var kvp in queryParams)
                {
                    if (!first) sb.Append("&");
                    sb.Append(Uri.EscapeDataString(kvp.Key));
                    sb.Append("=");
                    sb.Append(Uri.EscapeDataString(kvp.Value));
                    first = false;
                }
                url = sb.ToString();
            }
            return url;
        }

        /// <summary>
        /// Builds a file URL. "" stays "", anything starting with "http" is kept as it is, "/x"
        /// becomes base + "/x", and "x" becomes base + "/x".
        /// </summary>
        private string BuildFileUrl(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return "";
            if (filePath.StartsWith("http")) return filePath;
            if (filePath.StartsWith("/")) return _baseUrl + filePath;
            return _baseUrl + "/" + filePath;
        }

        /// <summary>
        /// Maps the lowercased extension to a type key. "a.XLSX" gives "excel", no extension or an
        /// unlisted one gives "file", and an empty name gives "".
        /// </summary>
        private static string GetFileType(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return "";
            string ext = Path.GetExtension(filename)?.TrimStart('.')?.ToLower() ?? "";
            var typeMap = new Dictionary<string, string>
            {
                { "xlsx", "excel" },
                { "xls", "excel" },
                { "json", "json" },
                { "docx", "word" },
                { "doc", "word" },
                { "pdf", "pdf" },
                { "txt", "text" }
            };
            return typeMap.ContainsKey(ext) ? typeMap[ext] : "file";
        }

        /// <summary>
        /// Display text for the four known statuses. Any other value, "timeout" and "success"
        /// included, is shown as it is.
        /// </summary>
        private static string GetStatusText(string status)
        {
            var statusMap = new Dictionary<string, string>
            {
                { "completed", "成功" },
                { "processing", "识别中" },
                { "pending", "待识别" },
                { "failed", "失败" }
            };
            return statusMap.ContainsKey(status) ? statusMap[status] : status;
        }

        /// <summary>
        /// Uses the same number rules as TryParseTaskTime, then a current-culture parse. The result
        /// is "MM-dd HH:mm" without the year, and text that cannot be parsed is returned unchanged.
        /// </summary>
        private static string FormatTime(string timeStr)
        {
            if (string.IsNullOrEmpty(timeStr)) return "";
            long ts;
            if (long.TryParse(timeStr, out ts))
            {
                if (ts > 99999999999L)
                {
                    var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ts).ToLocalTime();
                    return dt.ToString("MM-dd HH:mm");
                }
                else
                {
                    var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts).ToLocalTime();
                    return dt.ToString("MM-dd HH:mm");
                }
            }

            DateTime d;
            if (DateTime.TryParse(timeStr, out d)) return d.ToString("MM-dd HH:mm");
            return timeStr;
        }

        /// <summary>
        /// Never returns null: a missing key or a null value gives "", and anything else gives its
        /// ToString().
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null)
                return "";
            return dict[key].ToString();
        }

        /// <summary>
        /// Reads through ToString, so "7" and 7 both give 7, while "7.5" or a missing key give 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null)
                return 0;
            int result;
            if (int.TryParse(dict[key].ToString(), out result))
                return result;
            return 0;
        }

        private void ShowTip(string msg)
        {
            MainClass.InfoMsn(msg);
        }

        /// <summary>
        /// Sets the page text inside the given list view and the OCR button caption on the main
        /// window, synchronously on the UI thread. Either part is skipped when its control is not
        /// found.
        /// </summary>
        public static void UpdateOcrUi(ListView lvMain, string pagenumNameText, string ocrButtonText)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (lvMain != null)
                {
                    var pagenum = lvMain.FindName("pagenum") as TextBlock;
                    if (pagenum != null)
                    {
                        pagenum.Text = pagenumNameText;
                    }
                }

                var mainWin = Application.Current.MainWindow as MainWindow;
                if (mainWin != null)
                {
                    var ocrdj = mainWin.FindName("ocrdj") as Button;
                    if (ocrdj != null)
                    {
                        ocrdj.Content = ocrButtonText;
                    }
                }
            });
        }

        /// <summary>
        /// Sends a GET on a thread-pool thread and returns through callbacks that also run there,
        /// so callers marshal to the UI themselves. It waits on ApiThrottle first and sends the
        /// cookie, and a 429 calls Backoff(15). Errors are logged and passed to onError; an
        /// exception thrown inside onSuccess is caught by the same handler and also reaches
        /// onError.
        /// </summary>
        private void HttpGetAsync(string url, Action<string> onSuccess, Action<string> onError)
        {
            Task.Run(() =>
            {
                try
                {
                    GetCookie.ApiThrottle.Wait();
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    request.Timeout = 15000;
                    request.ReadWriteTimeout = 15000;
                    request.Accept = "application/json";
                    request.Headers.Add("Cookie", Data.Cookie());

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string json = reader.ReadToEnd();
                        onSuccess?.Invoke(json);
                    }
                }
                catch (WebException webEx)
                {
                    var response = webEx.Response as HttpWebResponse;
                    if (response != null && (int)response.StatusCode == 429)
                    {
                        GetCookie.ApiThrottle.Backoff(15);
                    }
                    webEx.Response?.Close();
                    MainClass.ExMsnStr(webEx.ToString());
                    MainClass.WriteLog(MainClass.GetErrLog(webEx.Status.ToString(), webEx));
                    onError?.Invoke(webEx.Message);
                }
                catch (Exception ex)
                {
                    MainClass.ExMsnStr(ex.ToString());
                    MainClass.WriteLog(MainClass.GetErrLog(url, ex));
                    onError?.Invoke(ex.Message);
                }
            });
        }

        /// <summary>
        /// Blocking version with a timeout chosen by the caller, used by the sync and batch
        /// helpers. Any failure returns null after a debug line, and a 429 also calls Backoff(15).
        /// </summary>
        private static string HttpGetSync(string url, int timeoutMs = 15000)
        {
            try
            {
                OcrCardAll.User.GetCookie.ApiThrottle.Wait();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.Accept = "application/json";
                request.Headers.Add("Cookie", Data.Cookie());

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                var response = wex.Response as HttpWebResponse;
                if (response != null && (int)response.StatusCode == 429)
                {
                    OcrCardAll.User.GetCookie.ApiThrottle.Backoff(15);
                }
                wex.Response?.Close();
                System.Diagnostics.Debug.WriteLine("HttpGetSync 失败: " + wex.Message);
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("HttpGetSync 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Asks the server to clear every task. With clearLocalCache it also wipes local state: the
        /// json files and _index.txt in the cache folder, both in-memory caches, the index table
        /// and the saved sync marker. The local part runs even when the server call failed, and the
        /// return value reflects only the server.
        /// </summary>
        public static bool DoClearAll(bool clearLocalCache = false)
        {
            bool remoteOk = false;

            try
            {
                // The clear request goes through GetCookie.HttpReturn after ApiThrottle.Wait, not
                // through HttpGetSync. Success needs an object reply with "code" above 0.
                string url = $"{Data.get_tasksUrl}?Clear=1&time={GetCurrentTimestampMillis()}";
                OcrCardAll.User.GetCookie.ApiThrottle.Wait();
                string json = OcrCardAll.User.GetCookie.HttpReturn(url, Data.Cookie());
                if (!string.IsNullOrEmpty(json))
                {
                    var data = SimpleJsonParser.Parse(json);
                    if (data is Dictionary<string, object> dict && dict.ContainsKey("code"))
                        remoteOk = Convert.ToInt32(dict["code"]) > 0;
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("DoClearAll 远程清空异常", ex));
                remoteOk = false;
            }

            if (clearLocalCache)
            {
                string localDir = null;
                try { localDir = LocalOcrFileCache.Dir; }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("DoClearAll 获取本地目录失败", ex));
                }

                int jsonDeleted = 0;
                int jsonDeleteFail = 0;
                try
                {
                    if (!string.IsNullOrEmpty(localDir) && Directory.Exists(localDir))
                    {
                        // Only *.json files directly inside the folder are deleted. A failure on
                        // one file is logged and does not stop the others.
                        var files = Directory.GetFiles(localDir, "*.json");
                        foreach (var f in files)
                        {
                            try { File.Delete(f); jsonDeleted++; }
                            catch (Exception ex)
                            {
                                jsonDeleteFail++;
                                MainClass.WriteLog("[DoClearAll] 删除 json 失败 " + f + ": " + ex.Message);
                            }
                        }
                        try
                        {
                            string indexPath = Path.Combine(localDir, "_index.txt");
                            if (File.Exists(indexPath)) File.Delete(indexPath);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("DoClearAll 删除 json 文件异常", ex));
                }

                try
                {
                    OcridCache.Reset();
                    LocalOcrFileCache.Reset();
                    MainClass.WriteLog("[DoClearAll] 内存索引已清空");
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("DoClearAll 清内存索引异常", ex));
                }

                try
                {
                    SQLiteCalss.ClearLocalOcrIndex();
                    MainClass.WriteLog("[DoClearAll] 数据库索引表已清空");
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("DoClearAll 清数据库索引表异常", ex));
                }

                try
                {
                    Task.Run(() =>
                    {
                        try { OcridCache.EnsureReady(); }
                        catch (Exception ex)
                        {
                            MainClass.WriteLog(MainClass.GetErrLog("DoClearAll 预热 OcridCache 失败", ex));
                        }
                    });
                }
                catch { }

                try
                {
                    // With the index table also cleared, the next SyncSmartStartup takes the
                    // full-sync branch, and a LastMaxOcrid of 0 means any remote max id counts as
                    // new.
                    OcrCardAll.Properties.Settings.Default.LastMaxOcrid = 0L;
                    OcrCardAll.Properties.Settings.Default.LastMaxOcridFormat = "";
                    OcrCardAll.Properties.Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("DoClearAll 清 Settings 失败", ex));
                }
            }

            return remoteOk;
        }

        /// <summary>
        /// Handler for pushes. It may be raised off the UI thread, so the work is queued on the
        /// dispatcher. Only tasks in the current list are updated, and only completed, progress 100
        /// or failed pushes change anything; other statuses are ignored. It is also called directly
        /// with stored pushes.
        /// </summary>
        private void OnOcrDoneFromWebSocket(string ocrid, JObject msg)
        {
            try
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        int taskId;
                        if (!int.TryParse(ocrid, out taskId)) return;

                        var task = _allTasks.FirstOrDefault(t => t.Id == taskId);
                        if (task == null) return;

                        string wsStatus = msg["status"]?.ToString();
                        string wsFilename = msg["filename"]?.ToString();
                        // As in PollSingleTask, a missing progress counts as 100 and takes the
                        // completed branch, which is checked first.
                        int wsProgress = msg["progress"] != null ? (int)msg["progress"] : 100;

                        if (wsStatus == "completed" || wsProgress >= 100)
                        {
                            UpdateTaskInList(taskId, "completed", wsFilename, 100, "");
                            StopPollingTask(taskId);
                            _taskPollTotalCounts.Remove(taskId);
                            _boundOcridsForWs.Remove(ocrid);
                            HandleCompletedTaskFromWs(taskId, wsFilename);
                            TriggerGlobalRefreshAfterTaskEnd();
                        }
                        else if (wsStatus == "failed")
                        {
                            string wsError = msg["errorinfo"]?.ToString() ?? "识别失败";
                            UpdateTaskInList(taskId, "failed", null, wsProgress, wsError);
                            StopPollingTask(taskId);
                            _taskPollTotalCounts.Remove(taskId);
                            _boundOcridsForWs.Remove(ocrid);
                            TriggerGlobalRefreshAfterTaskEnd();
                        }
                    }
                    catch (Exception ex)
                    {
                        MainClass.WriteLog(MainClass.GetErrLog("OnOcrDoneFromWebSocket 异常", ex));
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Marks a task completed in the index on a worker, then reloads silently. A missing row is
        /// created with the current local time in "yyyy-MM-ddTHH:mm:ss" form. An existing row keeps
        /// its fields, gets progress 100 and is marked imported. The reload runs after the write,
        /// so it shows the change even if the caller's earlier reload did not.
        /// </summary>
        private void HandleCompletedTaskFromWs(int taskId, string filename)
        {
            string ocrid = taskId.ToString();

            Task.Run(() =>
            {
                try
                {
                    var idx = SQLiteCalss.GetLocalOcrIndex(ocrid);
                    if (idx == null)
                    {
                        SQLiteCalss.UpsertLocalOcrIndex(
                            ocrid: ocrid,
                            localPath: null, filename: null, folderName: null,
                            serverTime: DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            ossJpgName: null, fileSize: 0,
                            status: "completed", batchId: "", format: OcrCardAll.Properties.Settings.Default.format,
                            jpgUrl: "", errorInfo: "", progress: 100,
                            isImported: 0, beizhu: "", originalName: null);
                    }
                    else
                    {
                        SQLiteCalss.UpsertLocalOcrIndex(
                            ocrid: ocrid,
                            localPath: idx.LocalPath,
                            filename: idx.FileName,
                            folderName: idx.FolderName,
                            serverTime: idx.ServerTime,
                            ossJpgName: idx.OssJpgName,
                            fileSize: idx.FileSize,
                            status: "completed",
                            batchId: idx.BatchId,
                            format: idx.Format,
                            jpgUrl: idx.JpgUrl,
                            errorInfo: idx.ErrorInfo,
                            progress: 100,
                            isImported: 1,
                            beizhu: idx.ErrorInfo,
                            originalName: idx.OriginalName);
                    }
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("HandleCompletedTaskFromWs 更新索引失败 " + ocrid, ex));
                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        LoadTasksFromLocal(silent: true);
                    }
                    catch { }
                }));
            });
        }

        /// <summary>
        /// Blocking fetch of one page of the task list, with an optional "minid" for incremental
        /// runs. Three tries are made one second apart, and the page count comes from "total_page"
        /// or ceil(count / limit). Records with an id of 0 or less are dropped. Url is set only for
        /// completed records with a filename. Image and error fall back as in
        /// MapTaskItemBackground, but a bare image name is not expanded.
        /// </summary>
        private bool FetchAllTasksPageSync(int page, int limit, out List<RemoteTaskEntry> tasks,
                                            out int totalPage, out int totalCount, long minId = 0)
        {
            tasks = new List<RemoteTaskEntry>();
            totalPage = 1; totalCount = 0;

            var query = new Dictionary<string, string>
            {
                { "getfiledata", "ok" },
                { "filetype", "json" },
                { "format", OcrCardAll.Properties.Settings.Default.format },
                { "page", page.ToString() },
                { "limit", limit.ToString() },
                { "time", GetCurrentTimestampMillis().ToString() }
            };
            if (minId > 0) query["minid"] = minId.ToString();

            string url = BuildUrl(_apiPath, query);
            string json = null;
            for (int retry = 0; retry < 3; retry++)
            {
                json = HttpGetSync(url, 15000);
                if (!string.IsNullOrEmpty(json)) break;
                Thread.Sleep(1000);
            }
            if (string.IsNullOrEmpty(json)) return false;

            try
            {
                object root = SimpleJsonParser.Parse(json);
                var dict = root as Dictionary<string, object>;
                if (dict != null)
                {
                    if (dict.ContainsKey("count")) totalCount = Convert.ToInt32(dict["count"]);
                    if (dict.ContainsKey("total_page")) totalPage = Convert.ToInt32(dict["total_page"]);
                    else if (limit > 0 && totalCount > 0) totalPage = (int)Math.Ceiling((double)totalCount / limit);

                    if (dict.ContainsKey("list") && dict["list"] is List<Dictionary<string, object>> list)
                    {
                        foreach (var t in list)
                        {
                            int ocId = GetInt(t, "id");
                            if (ocId <= 0) continue;

                            string filename = GetString(t, "filename");
                            string status = GetString(t, "status");
                            string real = null;
                            if (status == "completed" && !string.IsNullOrEmpty(filename))
                                real = BuildFileUrl(filename);

                            string jpg = GetString(t, "jpgurl");
                            if (string.IsNullOrEmpty(jpg)) jpg = GetString(t, "image_url");
                            if (string.IsNullOrEmpty(jpg)) jpg = GetString(t, "thumb");
                            if (string.IsNullOrEmpty(jpg)) jpg = GetString(t, "img");

                            string errInfo = GetString(t, "errorinfo");
                            if (string.IsNullOrEmpty(errInfo)) errInfo = GetString(t, "beizhu");

                            tasks.Add(new RemoteTaskEntry
                            {
                                Ocrid = ocId.ToString(),
                                Url = real,
                                CreatedAt = GetString(t, "created_at"),
                                Status = status,
                                BatchId = GetString(t, "batch_id"),
                                JpgUrl = jpg,
                                ErrorInfo = errInfo,
                                Progress = GetInt(t, "progress")
                            });
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("FetchAllTasksPageSync 解析失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Chooses the startup sync from the server's max id and the saved marker. No max id: full
        /// sync only. Format changed or index empty: full sync. Remote max above the saved one:
        /// incremental. Active tasks are then refreshed in every case except the first. For
        /// example, saved 500 and remote 520 gives an incremental sync with minid 500, while remote
        /// 500 gives no list sync and saves 500 again.
        /// </summary>
        private void SyncSmartStartup(Action<int, int, string> onProgress = null)
        {
            var maxResult = FetchMaxId();

            if (maxResult == null)
            {
                onProgress?.Invoke(0, 0, "正在全量同步...");
                SyncAllIndexOnly((cur, total) =>
                {
                    onProgress?.Invoke(cur, total, "全量同步");
                });
                return;
            }

            long localMaxId = OcrCardAll.Properties.Settings.Default.LastMaxOcrid;
            string lastFormat = OcrCardAll.Properties.Settings.Default.LastMaxOcridFormat ?? "";
            string currentFormat = OcrCardAll.Properties.Settings.Default.format ?? "";

            bool formatChanged = lastFormat != currentFormat;
            bool hasIncrement = maxResult.MaxId > localMaxId;

            var allLocal = SQLiteCalss.GetAllLocalOcrIndex();
            bool localEmpty = allLocal == null || allLocal.Count == 0;
            bool synced = true;

            if (formatChanged || localEmpty)
            {
                // The starting total is the server's "total" cast to int; 0 shows a text with the
                // count only.
                onProgress?.Invoke(0, maxResult.Total > 0 ? (int)maxResult.Total : 0, "正在全量同步...");
                synced = SyncAllIndexOnly((cur, total) =>
                {
                    onProgress?.Invoke(cur, total, "全量同步");
                });
            }
            else if (hasIncrement)
            {
                onProgress?.Invoke(0, 0, "正在增量同步...");
                synced = SyncIncremental(localMaxId, maxResult.MaxId, (cur, total) =>
                {
                    onProgress?.Invoke(cur, total, "增量同步");
                });
            }

            // The outcome of this step does not affect synced.
            SyncActiveTasks((cur, total) =>
            {
                onProgress?.Invoke(cur, total, "同步非成功任务");
            });

            // Saved last and only after every page came, so a sync that throws or misses a page
            // leaves the old marker and the next start retries the same range.
            if (!synced) return;
            OcrCardAll.Properties.Settings.Default.LastMaxOcrid = maxResult.MaxId;
            OcrCardAll.Properties.Settings.Default.LastMaxOcridFormat = currentFormat;
            OcrCardAll.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Blocking read of the max id, total and active count for the current format. Returns null
        /// for no reply, a reply that is not an object, or an exception. Missing fields read as 0,
        /// so a reply without max_id never counts as new.
        /// </summary>
        private MaxIdInfo FetchMaxId()
        {
            try
            {
                string url = BuildUrl(_apiPath, new Dictionary<string, string>
                {
                    { "getmaxid", "ok" },
                    { "format", OcrCardAll.Properties.Settings.Default.format },
                    { "time", GetCurrentTimestampMillis().ToString() }
                });

                string json = HttpGetSync(url, 15000);
                if (string.IsNullOrEmpty(json)) return null;

                object root = SimpleJsonParser.Parse(json);
                var dict = root as Dictionary<string, object>;
                if (dict != null)
                {
                    return new MaxIdInfo
                    {
                        MaxId = GetLong(dict, "max_id"),
                        Total = GetLong(dict, "total"),
                        ActiveCount = GetLong(dict, "active_count")
                    };
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("FetchMaxId 失败", ex));
            }
            return null;
        }

        /// <summary>
        /// Fetches only tasks above localMaxId (sent as "minid") and upserts them. remoteMaxId is
        /// not used to stop the paging. False when a page fetch failed.
        /// </summary>
        private bool SyncIncremental(long localMaxId, long remoteMaxId, Action<int, int> onProgress = null)
        {
            // Uses the same 300 ms progress limit and page-boundary reports as SyncAllIndexOnly.
            // Unlike that pass, cached ocrids are not skipped here, so every returned task is
            // written.
            int page = 1;
            int totalPage = 1, totalCount = 0;
            int inserted = 0, updated = 0, failed = 0;
            int processed = 0;
            DateTime lastReport = DateTime.MinValue;

            Action fireProgress = () =>
            {
                if (onProgress == null) return;
                if ((DateTime.Now - lastReport).TotalMilliseconds < 300) return;
                lastReport = DateTime.Now;
                onProgress(processed, totalCount > 0 ? totalCount : processed);
            };

            while (true)
            {
                List<RemoteTaskEntry> tasks;
                bool ok = FetchAllTasksPageSync(page, FIRST_SYNC_PAGE_SIZE, out tasks, out totalPage, out totalCount, minId: localMaxId);
                if (!ok) return false;
                if (tasks == null || tasks.Count == 0) break;

                lastReport = DateTime.MinValue;
                fireProgress();

                foreach (var t in tasks)
                {
                    if (string.IsNullOrEmpty(t.Ocrid)) { processed++; fireProgress(); continue; }
                    try
                    {
                        var existed = SQLiteCalss.GetLocalOcrIndex(t.Ocrid);
                        if (existed != null)
                        {
                            // Existing rows keep their local fields. isImported follows whether a
                            // local path is set, the error column is cleared, and the server's
                            // error goes into beizhu.
                            int localFlag = string.IsNullOrEmpty(existed.LocalPath) ? 0 : 1;
                            SQLiteCalss.UpsertLocalOcrIndex(
                                ocrid: t.Ocrid,
                                localPath: existed.LocalPath,
                                filename: existed.FileName,
                                folderName: existed.FolderName,
                                serverTime: !string.IsNullOrEmpty(existed.ServerTime) ? existed.ServerTime : t.CreatedAt,
                                ossJpgName: existed.OssJpgName,
                                fileSize: existed.FileSize,
                                status: t.Status,
                                batchId: t.BatchId ?? "",
                                format: OcrCardAll.Properties.Settings.Default.format,
                                jpgUrl: t.JpgUrl ?? existed.JpgUrl ?? "",
                                errorInfo: "",
                                progress: t.Progress,
                                isImported: localFlag,
                                beizhu: t.ErrorInfo ?? "",
                                originalName: existed.OriginalName);
                            updated++;
                        }
                        else
                        {
                            SQLiteCalss.UpsertLocalOcrIndex(
                                ocrid: t.Ocrid,
                                localPath: null, filename: null, folderName: null,
                                serverTime: t.CreatedAt,
                                ossJpgName: null, fileSize: 0,
                                status: t.Status, batchId: t.BatchId ?? "",
                                format: OcrCardAll.Properties.Settings.Default.format,
                                jpgUrl: t.JpgUrl ?? "", errorInfo: "",
                                progress: t.Progress, isImported: 0,
                                beizhu: t.ErrorInfo ?? "", originalName: null);
                            inserted++;
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        MainClass.WriteLog(MainClass.GetErrLog("SyncIncremental 写索引失败 " + t.Ocrid, ex));
                    }
                    processed++;
                    fireProgress();
                }

                lastReport = DateTime.MinValue;
                fireProgress();

                if (page >= totalPage) break;
                page++;
            }

            // A final report of processed over processed fills the bar.
            onProgress?.Invoke(processed, processed);
            return true;
        }

        /// <summary>
        /// Refreshes status, progress and related fields of index rows for the server's active
        /// tasks, 100 per page. Tasks without an index row are skipped, not inserted. A failed or
        /// empty page ends the walk, and nothing is returned to the caller.
        /// </summary>
        private void SyncActiveTasks(Action<int, int> onProgress = null)
        {
            int page = 1;
            int totalPage = 1, totalCount = 0;
            int updated = 0;

            while (true)
            {
                List<RemoteTaskEntry> tasks;
                bool ok = FetchActiveTasksPageSync(page, 100, out tasks, out totalPage, out totalCount);
                if (!ok || tasks == null || tasks.Count == 0) break;

                foreach (var t in tasks)
                {
                    if (string.IsNullOrEmpty(t.Ocrid)) continue;
                    try
                    {
                        var existed = SQLiteCalss.GetLocalOcrIndex(t.Ocrid);
                        if (existed == null) continue;

                        int localFlag = string.IsNullOrEmpty(existed.LocalPath) ? 0 : 1;
                        SQLiteCalss.UpsertLocalOcrIndex(
                            ocrid: t.Ocrid,
                            localPath: existed.LocalPath,
                            filename: existed.FileName,
                            folderName: existed.FolderName,
                            serverTime: !string.IsNullOrEmpty(existed.ServerTime) ? existed.ServerTime : t.CreatedAt,
                            ossJpgName: existed.OssJpgName,
                            fileSize: existed.FileSize,
                            status: t.Status,
                            batchId: t.BatchId ?? existed.BatchId,
                            format: OcrCardAll.Properties.Settings.Default.format,
                            jpgUrl: t.JpgUrl ?? existed.JpgUrl,
                            errorInfo: "",
                            progress: t.Progress,
                            isImported: localFlag,
                            beizhu: t.ErrorInfo ?? existed.ErrorInfo,
                            originalName: existed.OriginalName);
                        updated++;
                    }
                    catch (Exception ex)
                    {
                        MainClass.WriteLog(MainClass.GetErrLog("SyncActiveTasks 更新失败 " + t.Ocrid, ex));
                    }
                }

                if (page >= totalPage) break;
                page++;
            }
        }

        /// <summary>
        /// Same request shape and parsing as FetchAllTasksPageSync, but against "getactive" and
        /// without "minid".
        /// </summary>
        private bool FetchActiveTasksPageSync(int page, int limit, out List<RemoteTaskEntry> tasks, out int totalPage, out int totalCount)
        {
            tasks = new List<RemoteTaskEntry>();
            totalPage = 1; totalCount = 0;

            string url = BuildUrl(_apiPath, new Dictionary<string, string>
            {
                { "getactive", "ok" },
                { "filetype", "json" },
                { "format", OcrCardAll.Properties.Settings.Default.format },
                { "page", page.ToString() },
                { "limit", limit.ToString() },
                { "time", GetCurrentTimestampMillis().ToString() }
            });

            string json = null;
            for (int retry = 0; retry < 3; retry++)
            {
                json = HttpGetSync(url, 15000);
                if (!string.IsNullOrEmpty(json)) break;
                Thread.Sleep(1000);
            }
            if (string.IsNullOrEmpty(json)) return false;

            try
            {
                object root = SimpleJsonParser.Parse(json);
                var dict = root as Dictionary<string, object>;
                if (dict != null)
                {
                    if (dict.ContainsKey("count")) totalCount = Convert.ToInt32(dict["count"]);
                    if (dict.ContainsKey("total_page")) totalPage = Convert.ToInt32(dict["total_page"]);
                    else if (limit > 0 && totalCount > 0) totalPage = (int)Math.Ceiling((double)totalCount / limit);

                    if (dict.ContainsKey("list") && dict["list"] is List<Dictionary<string, object>> list)
                    {
                        foreach (var t in list)
                        {
                            int ocId = GetInt(t, "id");
                            if (ocId <= 0) continue;

                            string filename = GetString(t, "filename");
                            string status = GetString(t, "status");
                            string real = null;
                            if (status == "completed" && !string.IsNullOrEmpty(filename))
                                real = BuildFileUrl(filename);

                            string jpg = GetString(t, "jpgurl");
                            if (string.IsNullOrEmpty(jpg)) jpg = GetString(t, "image_url");
                            if (string.IsNullOrEmpty(jpg)) jpg = GetString(t, "thumb");
                            if (string.IsNullOrEmpty(jpg)) jpg = GetString(t, "img");

                            string errInfo = GetString(t, "errorinfo");
                            if (string.IsNullOrEmpty(errInfo)) errInfo = GetString(t, "beizhu");

                            tasks.Add(new RemoteTaskEntry
                            {
                                Ocrid = ocId.ToString(),
                                Url = real,
                                CreatedAt = GetString(t, "created_at"),
                                Status = status,
                                BatchId = GetString(t, "batch_id"),
                                JpgUrl = jpg,
                                ErrorInfo = errInfo,
                                Progress = GetInt(t, "progress")
                            });
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("FetchActiveTasksPageSync 解析失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Progress payload for the two import workers; both set Page and TotalPage to 1 and Msg to
        /// the ocrid.
        /// </summary>
        private class ProgressState
        {
            public int Page;
            public int TotalPage;
            public int Finished;
            public int Total;
            public string Msg;
            public int Skipped;
            public int Success;
            public int Fail;
        }

        /// <summary>
        /// Result of the import workers, read in their completion handlers. Finished counts the
        /// entries handled before any cancellation.
        /// </summary>
        private class ImportResult
        {
            public bool Cancelled;
            public int Finished;
            public int Success;
            public int Skipped;
            public int Fail;
        }

        /// <summary>
        /// Url holds a remote URL when it comes from FetchImportPageSync, or a local path when it
        /// comes from GetLocalPendingImportEntries.
        /// </summary>
        private class ImportFileEntry
        {
            public string Ocrid;
            public string Url;
            public string CreatedAt;
        }

        /// <summary>
        /// One task from a list page. Url is null unless the task is completed and has a filename.
        /// </summary>
        private class RemoteTaskEntry
        {
            public string Ocrid;
            public string Url;
            public string CreatedAt;
            public string Status;
            public string BatchId;
            public string JpgUrl;
            public string ErrorInfo;
            public int Progress;
        }

        /// <summary>
        /// Reply of FetchMaxId. SyncSmartStartup reads MaxId and Total.
        /// </summary>
        private class MaxIdInfo
        {
            public long MaxId;
            public long Total;
            public long ActiveCount;
        }
    }
}
