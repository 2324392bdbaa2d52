/*
 * Runs the OCR tasks of one upload batch to completion, one at a time, and reflects each task's
 * state in the ImageItem rows of a WPF ListView. The batch's task ids are fetched, sorted and
 * paired by position with the uploaded image urls. Each task is then waited on, first through a
 * WebSocket push and then through HTTP status polling. A finished task's result JSON is downloaded
 * and written to the local file cache. It is then indexed in SQLite and imported on the UI thread.
 * Row updates are posted to the dispatcher and matched to rows by Ossjpg, and the batch ends with
 * a success/failure tally shown in the main window.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using OcrCardAll.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace OcrCardAll.User
{
    /// <summary>
    /// All members are static and the class holds no per-batch state, so a batch's progress lives
    /// only in the ImageItem rows and in the locals of the running call.
    /// </summary>
    public class OcrBatchProcessor
    {
        
        /// <summary>
        /// Bounds the HTTP fallback loop in PollTask; each round sleeps 3000 ms, so 260 rounds are
        /// about 13 minutes of sleeping plus request time before a task is shown as timed out.
        /// </summary>
        public static readonly int _maxRetries = 260;
        public static readonly int _retryIntervalMilliseconds = 1000;
        public static readonly int _pendingThresholdRetries = 280;
        public static string jsonfile = "";

        /// <summary>
        /// Blocks until every paired task has finished, failed or timed out, because PollTask waits
        /// on each task in turn, so it has to be run off the UI thread.
        /// </summary>
        public static void ProcessBatch(
            string batchId,
            ListView lvMain,
            List<string> ossurls,
            ListView ocrCardlistView,
            TextBlock datatj)
        {
            if (string.IsNullOrWhiteSpace(batchId)) return;

            // The ids come back sorted ascending, and the i-th id is paired with the i-th url, so
            // the pairing holds only if the server numbers tasks in upload order.
            List<int> taskIds = GetTaskIds(batchId);
            if (taskIds.Count == 0) return;

            // A mismatch is only reported, not fatal; with 5 ids and 4 urls the message is shown,
            // count becomes 4 and the fifth id is never polled.
            if (taskIds.Count != ossurls.Count)
            {
                MainClass.InfoMsn(string.Format("批次任务数({0})和图片数({1})不一致",
                    taskIds.Count, ossurls.Count));
            }

            int count = Math.Min(taskIds.Count, ossurls.Count);

            // Every paired row is set to queued before any polling starts, so rows whose turn has
            // not come yet show a waiting state.
            for (int i = 0; i < count; i++)
            {
                UpdateItemStatus(lvMain, ossurls[i], "排队", "等待识别...");
            }

            int OkCount = 0;
            int failCount = 0;

            for (int i = 0; i < count; i++)
            {
                int taskId = taskIds[i];
                string ossurl = ossurls[i];

                OcrTaskManager.UpdateOcrUi(lvMain, "ID", "识别中..");

                // PollTask returns only after its task reaches a final state, so at most one task
                // of the batch is being watched at any time.
                bool ok = PollTask(taskId, lvMain, ossurl, ocrCardlistView, datatj);
                if (ok) OkCount++;
                else failCount++;
            }

            // The tally picks one of three messages: 0 failures gives all-succeeded, 0 successes
            // gives all-failed, and for example 3 ok and 1 failed gives the mixed count.
            string finalMsg;
            if (failCount == 0) finalMsg = string.Format("全部识别成功（{0} 张）", OkCount);
            else if (OkCount == 0) finalMsg = string.Format("全部识别失败（{0} 张）", failCount);
            else finalMsg = string.Format("识别成功 {0} 张，失败 {1} 张", OkCount, failCount);

            UpdateCountTxt(finalMsg);
        }

        /// <summary>
        /// Returns an empty list on non-JSON, on a code 404 object, on an empty or missing list,
        /// and on any exception, so callers only have to check Count.
        /// </summary>
        public static List<int> GetTaskIds(string batchId)
        {
            List<int> taskIds = new List<int>();

            string url = Data.get_tasksUrl + "?batch_id=" + batchId;
            // Copy of the url with every '&' changed to '-', used only in log text.
            string logUrl = System.Text.RegularExpressions.Regex.Replace(url, "&", "-");

            try
            {
                GetCookie.ApiThrottle.Wait();
                string response = GetCookie.HttpReturn(url, Data.Cookie());

                JToken root;
                try
                {
                    // Parse failures are caught here so the raw response can be logged; returning
                    // the empty list makes ProcessBatch stop quietly.
                    root = JToken.Parse(response);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                    MainClass.WriteLog("[GetTaskIds] batch=" + batchId + " 非 JSON: " + response);
                    return taskIds;
                }

                // Two response shapes are accepted: a bare JSON array of tasks, or an object
                // carrying the tasks under "list".
                JArray tasksArray = null;

                if (root.Type == JTokenType.Array)
                {
                    tasksArray = (JArray)root;
                }
                else if (root.Type == JTokenType.Object)
                {
                    JObject obj = (JObject)root;

                    // A code of 404 means the batch has no tasks, which is reported as an empty
                    // list rather than as an error.
                    if (obj["code"] != null && ((JToken)obj["code"]).Value<int>() == 404)
                        return taskIds;

                    JArray list = obj["list"] as JArray;
                    if (list != null)
                        tasksArray = list;
                }

                if (tasksArray == null || tasksArray.Count == 0)
                    return taskIds;

                foreach (JToken t in tasksArray)
                {
                    JObject task = t as JObject;
                    if (task == null) continue;

                    JToken idTok = task["id"];
                    if (idTok == null) continue;

                    // An id may come as a JSON number or as a string; a non-numeric string throws
                    // into the outer catch, which returns the ids gathered so far without the sort
                    // below.
                    int id = idTok.Type == JTokenType.Integer
                        ? idTok.Value<int>()
                        : int.Parse(idTok.ToString());

                    taskIds.Add(id);
                }

                // Sorting fixes the order used for pairing ids with urls in ProcessBatch.
                taskIds.Sort();
            }
            catch (WebException we)
            {
                MainClass.ExMsnStr(we.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(we.Status.ToString() + logUrl, we));
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(logUrl, ex));
            }

            return taskIds;
        }

      
        /// <summary>
        /// Returns true only after a success seen by push or by HTTP; a bad id, a failed status,
        /// 260 fruitless HTTP rounds or an exception all give false, and the row's status text is
        /// set on every path except the exception.
        /// </summary>
        public static bool PollTask(
            int taskId,
            ListView lvMain,
            string ossurl,
            ListView ocrCardlistView,
            TextBlock datatj)
        {
            // Ids of zero or less cannot be polled, so the row is failed at once without touching
            // the WebSocket manager.
            if (taskId <= 0)
            {
                MainClass.WriteLog(string.Format("[PollTask] 非法 taskId={0}", taskId));
                UpdateItemStatus(lvMain, ossurl, "失败", "任务ID无效");
                return false;
            }

            int retryCount = 0;
            string errorinfo = "";
            string ocridStr = taskId.ToString();
            // Start time of this poll; a cached push is replayed below only if its "time" is at or
            // after this moment, so a result left over from an earlier run of the same id is not
            // taken as fresh.
            DateTime dateTime = DateTime.Now;

            // WS 推送信号（比轮询更及时）
            bool pushReceived = false;
            // These flags and errorinfo are captured by the push handler and read by the wait
            // loops; the handler sets pushSuccess before pushReceived, and the loops read
            // pushReceived first.
            bool pushSuccess = false;
            // Set by the handler on a final push so the 500 ms waits below wake at once instead of
            // running out.
            ManualResetEventSlim pushSignal = new ManualResetEventSlim(false);

            // 启动前先把 ImageItem.id 准确设为真实 taskId
            WriteItemId(lvMain, ossurl, taskId);

            // 订阅 WS 全局推送
            Action<string, JObject> onDone = (ocrid, msg) =>
            {
                // The event is shared by all listeners, so each handler drops pushes for other
                // task ids.
                if (ocrid != ocridStr) return;

                string status = msg["status"]?.ToString();
                string fileUrl = msg["filename"]?.ToString();
                // A missing progress is read as 0, and a processing push with 0 is still shown as
                // 1 so the row visibly moves.
                int progress = msg["progress"]?.Value<int>() ?? 0;
                // Overwritten by every push for this task, including processing ones, so the
                // failure text shown is whatever the last matching push carried, or null.
                errorinfo = msg["errorinfo"]?.ToString();

                // ★ 处理中的推送：进度/状态显示，不设置 pushReceived（那是终整态信号）
                if (status == "processing")
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateProgressIfLarger(lvMain, ossurl, progress > 0 ? progress : 1);
                        UpdateItemStatus(lvMain, ossurl, "识别中", "正在识别...");
                    }));
                    return;
                }

                // ★ 双保险：如果推送的是 "completed" 但没拿到 URL，先等一下再退化到 HTTP（由轮询处理）
                if (status == "completed" && string.IsNullOrEmpty(fileUrl) && progress < 100)
                {
                    // 半成品状态，让主循环继续轮询而不退出
                    return;
                }

                // ★ 处理整态（completed / failed / timeout）
                if (status != "completed" && status != "failed" && status != "timeout")
                    return;

                // 真正的终止推送
                // A push that reports success with no file url still counts as a success here, but
                // nothing is downloaded for it.
                pushSuccess = (status == "completed");

                // 再写一次 id 确保正确
                WriteItemId(lvMain, ossurl, taskId);

                // For a successful push with a url, the result of ProcessOcrResult replaces
                // pushSuccess; if it throws, the exception is logged and pushSuccess stays true.
                if (pushSuccess && !string.IsNullOrEmpty(fileUrl))
                {
                    try
                    {
                        // The download and import happen inside the handler before pushReceived
                        // and the signal are set, so the result is imported by the time the wait
                        // loop reports success; a result file that can't be had is a failure.
                        pushSuccess = ProcessOcrResult(fileUrl, taskId, ossurl, lvMain, ocrCardlistView, datatj);
                    }
                    catch (Exception ex)
                    {
                        MainClass.WriteLog(MainClass.GetErrLog("ProcessOcrResult 失败", ex));
                    }
                }

                // Set only after the download and import above, so a loop that sees pushReceived
                // can report at once.
                pushReceived = true;
                pushSignal.Set();
            };

            var wsMgr = OcrWebSocketManager.Instance;
            wsMgr.OnOcrDone += onDone;
            // The handler is attached before binding, so a push sent straight after binding is not
            // missed.
            wsMgr.Bind(ocridStr);

            // 绑定后：检查缓存里是否已有本轮任务的"整态"推送（处理中途丢线路 Ping/Pong 期间的推送）
            var recent = wsMgr.GetRecentPush(ocridStr);
            // A final push may have arrived while the socket was reconnecting; it is replayed
            // through the same handler on this thread, so its download and import finish before
            // the wait loop starts.
            if (recent != null)
            {
                string rs = recent["status"]?.ToString();
                string rt = recent["time"]?.ToString();
                bool isFinal = (rs == "completed" || rs == "failed" || rs == "timeout");
                bool isFresh = DateTime.TryParse(rt, out var rtv) && rtv >= dateTime;
                // Pushes that are not final, or are too old, or have an unparsable time are
                // dropped from the cache instead of being replayed.
                if (isFinal && isFresh) onDone(ocridStr, recent);
                else wsMgr.ClearRecentPush(ocridStr);
            }

            try
            {
                // ★ 等 WS 推送（最多 20 秒），之后回退到 HTTP 轮询
                int waitSec = 0;
                // waitSec and lastHttpSec count milliseconds: the loop runs 40 times of 500 ms,
                // which is the 20 seconds of push waiting.
                int lastHttpSec = 0;
                // Progress shown while nothing is heard: with lastHttpSec starting at 0, it rises
                // by 3 at 2000, 4000 … 18000 ms, nine times, so it reaches 27 here and the cap of
                // 70 is not hit within this loop.
                double fakeProgress = 0;
                const int fakeProgressStartMs = 1000;
                const int fakeProgressStep = 3;
                const int fakeProgressCap = 70;

                while (waitSec < 20000)
                {
                    if (pushReceived)
                    {
                        if (pushSuccess) { UpdateItemStatus(lvMain, ossurl, "完成", "成功（推送）"); return true; }
                        else { UpdateItemStatus(lvMain, ossurl, "失败", errorinfo); return false; }
                    }

                    // The 2000 ms spacing keeps the fake progress from climbing faster than once
                    // every four waits.
                    if (waitSec >= fakeProgressStartMs && (waitSec - lastHttpSec) >= 2000)
                    {
                        lastHttpSec = waitSec;
                        fakeProgress += fakeProgressStep;
                        if (fakeProgress > fakeProgressCap) fakeProgress = fakeProgressCap;

                        UpdateProgressIfLarger(lvMain, ossurl, (int)fakeProgress);
                        UpdateItemStatus(lvMain, ossurl, "识别中", "正在识别...");
                    }

                    // Wait returns true as soon as the handler calls Set; a false return just
                    // means 500 ms passed without a final push.
                    bool got = pushSignal.Wait(500);
                    if (got && pushReceived)
                    {
                        if (pushSuccess) { UpdateItemStatus(lvMain, ossurl, "完成", "成功（推送）"); return true; }
                        else { UpdateItemStatus(lvMain, ossurl, "失败", errorinfo); return false; }
                    }
                    waitSec += 500;
                }

                // ★ 20 秒推送超时，回退 HTTP
                MainClass.WriteLog(string.Format("[PollTask] taskId={0} WS 20秒无推送，进入 HTTP 兜底", taskId));

                // From here the HTTP status is the main source, but a push can still end the loop
                // at the top of any round.
                retryCount = 0;
                while (retryCount < _maxRetries)
                {
                    // 推送可能刚到
                    if (pushReceived)
                    {
                        if (pushSuccess) { UpdateItemStatus(lvMain, ossurl, "完成", "成功（推送）"); return true; }
                        else { UpdateItemStatus(lvMain, ossurl, "失败", errorinfo); return false; }
                    }

                    // QueryTaskStatus also downloads, caches and imports the result when it judges
                    // the task successful, so a true return below means the result is already
                    // imported.
                    ProcessResult result = QueryTaskStatus(taskId, lvMain, ossurl, retryCount, ocrCardlistView, datatj);

                    // Null covers network errors, 429 backoff, unparsable replies, a missing list
                    // row and a result file that could not be downloaded; all of them use up one
                    // of the 260 rounds.
                    if (result == null)
                    {
                        retryCount++;
                        Thread.Sleep(3000);
                        continue;
                    }

                    // A pending task that already reports progress is treated as processing; a
                    // pending one with 0 progress keeps its queued display.
                    if (result.Status == "processing" || (result.Status == "pending" && result.Progress > 0))
                    {
                        UpdateProgressIfLarger(lvMain, ossurl, result.Progress);
                        UpdateItemStatus(lvMain, ossurl, "识别中", "正在识别...");
                    }
                    else if (result.Status == "pending")
                    {
                        UpdateItemStatus(lvMain, ossurl, "排队", "等待识别...");
                    }
                    else if (result.Success)
                    {
                        // Success is only reported with progress at 90 or more, so the row is
                        // pushed to 100 here.
                        MainClass.UpListProgress(lvMain, 100, ossurl);
                        UpdateItemStatus(lvMain, ossurl, "完成", "成功");
                        return true;
                    }
                    else if (IsFailedStatus(result.Status))
                    {
                        // The server's error text is preferred; failing that, the last pushed
                        // errorinfo is shown.
                        UpdateItemStatus(lvMain, ossurl, "失败", result.ErrorMessage ?? errorinfo);
                        return false;
                    }

                    // Any other status, such as completed with progress under 90 or without a file
                    // url, falls through to another round.
                    retryCount++;
                    Thread.Sleep(3000);
                }

                // Reached after 260 rounds without a final state.
                UpdateItemStatus(lvMain, ossurl, "超时", "图片可能太大");
                return false;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("PollTask 异常 taskId=" + taskId, ex));
                return false;
            }
            finally
            {
                // The handler is always detached and the id unbound, whatever path left the
                // method; each step is guarded so one failure cannot skip the others.
                try { wsMgr.OnOcrDone -= onDone; } catch { }
                try { wsMgr.Unbind(ocridStr); } catch { }
                try { pushSignal.Dispose(); } catch { }
            }
        }

        private static void WriteItemId(ListView lvMain, string ossurl, int taskId)
        {
            // Rows are matched by Ossjpg ignoring case, and the first match wins if several rows
            // share a url.
            var item = lvMain.Items.Cast<ImageItem>()
                .FirstOrDefault(x => string.Equals(x.Ossjpg, ossurl, StringComparison.OrdinalIgnoreCase));

            if (item != null)
            {
                // The id write is posted to the dispatcher only when it differs, so repeated calls
                // with a correct id do nothing.
                if (item.id != taskId)
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { item.id = taskId; }));
            }
            else
            {
                MainClass.WriteLog(string.Format("[PollTask] 找不到 ImageItem taskId={0} ossurl={1}", taskId, ossurl));
            }
        }

        private static void UpdateProgressIfLarger(ListView lvMain, string ossurl, int progress)
        {
            // Zero or negative progress is ignored, so an unreported progress cannot reset a row.
            if (progress <= 0) return;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = lvMain.Items.Cast<ImageItem>()
                    .FirstOrDefault(x => string.Equals(x.Ossjpg, ossurl, StringComparison.OrdinalIgnoreCase));
                // Progress only ever moves up: a row at 40 ignores a later 30, so fake progress
                // and real server progress can be mixed without the bar going back.
                if (item != null && progress > item.Value)
                {
                    item.Value = progress;
                }
            }));
        }

        private static void UpdateItemStatus(ListView lvMain, string ossurl, string status, string errorMessage)
        {
            // Posted rather than invoked, so the calling worker thread never waits for the UI; the
            // dispatcher runs these posts in the order they were made.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = lvMain.Items.Cast<ImageItem>()
                    .FirstOrDefault(x => string.Equals(x.Ossjpg, ossurl, StringComparison.OrdinalIgnoreCase));
                if (item != null)
                {
                    item.Ocrzt = status;
                    item.ErrorMessage = errorMessage;
                }
            }));
        }

        public static ProcessResult QueryTaskStatus(
            int taskId,
            ListView lvMain,
            string ossurl,
            int retryCount,
            ListView ocrCardlistView,
            TextBlock datatj)
        {
            // retryCount is sent with each query, so the server sees which round the request
            // belongs to.
            string url = string.Format("{0}?ocrid={1}&progress=1&retryCount={2}",
                Data.get_tasksUrl, taskId, retryCount);
            string logUrl = System.Text.RegularExpressions.Regex.Replace(url, "&", "-");

            try
            {
                GetCookie.ApiThrottle.Wait();
                string response = GetCookie.HttpReturn(url, Data.Cookie());

                // An empty reply is treated like a failed request: null, and the caller tries
                // again.
                if (string.IsNullOrEmpty(response)) return null;

                // A leading byte order mark or zero-width space would make JToken.Parse fail, so
                // both are trimmed off along with whitespace.
                response = response.Trim().Trim('\uFEFF', '\u200B');

                JToken root;
                try
                {
                    root = JToken.Parse(response);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                    MainClass.WriteLog(string.Format("[QueryTaskStatus] taskId={0} 非 JSON: {1}",
                        taskId, response.Substring(0, Math.Min(300, response.Length))));
                    return null;
                }

                JObject data = null;

                // An array reply is read through its first element only; an empty array is treated
                // as no answer.
                if (root.Type == JTokenType.Array)
                {
                    JArray list0 = (JArray)root;
                    if (list0.Count == 0) return null;
                    data = list0[0] as JObject;
                }
                else if (root.Type == JTokenType.Object)
                {
                    JObject el = (JObject)root;
                    // An object that carries "code" is taken as an error envelope rather than task
                    // data.
                    if (el["code"] != null)
                    {
                        int code = ((JToken)el["code"]).Value<int>();
                        // 404 is the only code turned into a definite failure, which ends
                        // PollTask; any other code returns null and is retried.
                        if (code == 404)
                        {
                            WriteItemId(lvMain, ossurl, taskId);
                            return new ProcessResult
                            {
                                TaskId = taskId,
                                Status = "failed",
                                Success = false,
                                ErrorMessage = el["msg"]?.ToString() ?? "任务不存在",
                            };
                        }
                        return null;
                    }
                    data = el;
                }

                if (data == null) return null;

                // Lowercased so status checks here and in PollTask do not depend on the server's
                // casing.
                string status = data["status"]?.ToString()?.ToLowerInvariant();
                int progress = ((JToken)data["progress"])?.Value<int>() ?? 0;
                string batchId = data["batch_id"]?.ToString();
                string fileUrl = data["filename"]?.ToString();
                string createTime = data["created_at"]?.ToString();
                // The error text comes from "errorinfo" and falls back to "beizhu" when that field
                // is absent.
                string errorMessage = data["errorinfo"]?.ToString()
                                   ?? data["beizhu"]?.ToString();

                // All three conditions are needed: for example completed at progress 85, or
                // completed with no filename, gives Success false and the caller polls again.
                bool success = (status == "completed") && (progress >= 90) && !string.IsNullOrEmpty(fileUrl);

                var matchedItem = lvMain.Items.Cast<ImageItem>()
                    .FirstOrDefault(x => string.Equals(x.Ossjpg, ossurl, StringComparison.OrdinalIgnoreCase));

                // Without a matching row there is nothing to update, so null is returned and the
                // caller keeps polling.
                if (matchedItem == null)
                {
                    MainClass.WriteLog(string.Format(
                        "[QueryTaskStatus] taskId={0} 找不到 ImageItem ossurl={1}", taskId, ossurl));
                    return null;
                }

                if (matchedItem.id != taskId)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        matchedItem.id = taskId;
                    }));
                }

                // Only a successful status triggers the download, cache write, index upsert and
                // import below.
                if (success)
                {
                    GetCookie.ApiThrottle.Wait();
                    string contentjson = DownloadAndReadJson(fileUrl);
                    // A result file that can't be downloaded leaves the task not done: null, so the
                    // caller polls again.
                    if (string.IsNullOrEmpty(contentjson)) return null;

                    // These row fields are set directly on the calling thread, unlike the
                    // dispatcher posts used elsewhere.
                    matchedItem.Ocrzt = "完成";
                    matchedItem.Value = 100;

                    if (!string.IsNullOrEmpty(fileUrl))
                    {
                        try
                        {
                            string ocrid = taskId.ToString();
                            if (!string.IsNullOrEmpty(contentjson))
                            {
                                // The cache file is named by task id, so a later result for the
                                // same id overwrites it.
                                string cachePath = Path.Combine(LocalOcrFileCache.Dir, ocrid + ".json");
                                File.WriteAllText(cachePath, contentjson, Encoding.UTF8);
                                LocalOcrFileCache.Mark(ocrid, cachePath);
                                string picName = null;
                                string folderName = null;
                                string ossUrl = null;
                                try
                                {
                                    // Picture name, folder and url are read from the first entry
                                    // of "xlsjson" in the first row of "list", or from the root
                                    // when there is no "list"; any parse problem is swallowed and
                                    // leaves them null.
                                    var parsed = SimpleJsonParser.Parse(contentjson) as System.Collections.Generic.Dictionary<string, object>;
                                    if (parsed != null)
                                    {
                                        System.Collections.Generic.Dictionary<string, object> row = parsed;
                                        if (parsed.ContainsKey("list")) { var outerList = parsed["list"] as System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>; if (outerList != null && outerList.Count > 0) { row = outerList[0]; } }
                                        System.Collections.Generic.Dictionary<string, object> xls = null;
                                        if (row.ContainsKey("xlsjson")) { var xlsList = row["xlsjson"] as System.Collections.Generic.List<object>; if (xlsList != null && xlsList.Count > 0) { xls = xlsList[0] as System.Collections.Generic.Dictionary<string, object>; } }
                                        if (xls != null) { picName = GetStringFromDict(xls, "图片名称"); folderName = GetStringFromDict(xls, "文件夹"); ossUrl = GetStringFromDict(xls, "ossurl"); }
                                    }
                                }
                                catch { }
                                // Indexed as completed with progress 100; createTime here comes
                                // from the status reply, not from the result file.
                                SQLiteCalss.UpsertLocalOcrIndex(ocrid, cachePath, picName, folderName, createTime, ossUrl, 0L, "completed", "", "", "", "", 100, 1, "", "");
                            }
                        }
                        catch (Exception exCache)
                        {
                            MainClass.WriteLog(MainClass.GetErrLog("QueryTaskStatus 落本地失败 " + taskId, exCache));
                        }
                        // Invoke rather than BeginInvoke, so the import has finished on the UI
                        // thread before the success result is returned.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The index row is marked imported and the main card page refreshed
                            // only when the import reports success; a failed import still returns
                            // a successful status.
                            bool isSuccess = OcrTaskManager.Import_Data(contentjson);
                            if (isSuccess)
                            {
                                try { SQLiteCalss.MarkLocalOcrImported(taskId.ToString()); } catch (Exception exM) { MainClass.WriteLog(MainClass.GetErrLog("MarkLocalOcrImported 失败 " + taskId, exM)); }
                                try { MainWindow.RefreshMainCardPage(); } catch { }
                            }
                        });
                    }
                }

                return new ProcessResult
                {
                    Progress = progress,
                    TaskId = taskId,
                    Status = status,
                    Success = success,
                    ErrorMessage = errorMessage,
                    BatchId = batchId,
                    FileUrl = fileUrl
                };
            }
            catch (WebException wex)
            {
                // HTTP 429 is handled by honouring Retry-After in seconds, 10 by default, both
                // through the shared throttle and by sleeping this thread.
                var resp = wex.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == (HttpStatusCode)429)
                {
                    int waitSec = 10;
                    string retryAfter = resp.Headers["Retry-After"];
                    int val;
                    // A Retry-After that is not a plain integer keeps the 10 second default.
                    if (!string.IsNullOrEmpty(retryAfter) && int.TryParse(retryAfter, out val)) waitSec = val;
                    MainClass.InfoMsn(string.Format("触发 429，等待 {0} 秒", waitSec));
                    GetCookie.ApiThrottle.Backoff(waitSec);
                    Thread.Sleep(waitSec * 1000);
                    return null;
                }
                // Other web errors return null without logging and are retried by the caller.
                return null;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog(logUrl, ex));
            }

            return null;
        }

        private static string GetStringFromDict(System.Collections.Generic.Dictionary<string, object> dict, string key)
        {
            // Null dictionaries, missing keys and null values all yield an empty string, so
            // callers never get null from here.
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return "";
            return dict[key].ToString();
        }

        public static string GetPicname(ListView lv, string ossurl)
        {
            // Unlike the other lookups this compares Ossjpg exactly, case included, and returns
            // the row's Path, or an empty string when no row matches.
            foreach (ImageItem item in lv.Items)
            {
                if (item.Ossjpg == ossurl) return item.Path;
            }
            return "";
        }
        public static string DownloadAndReadJson(string fileUrl)
        {
            GetCookie.ApiThrottle.Wait();
            // The throttle wait happens before the blank check, so even a blank url waits for a
            // slot.
            if (string.IsNullOrWhiteSpace(fileUrl)) return null;

            int maxRetries = 3;
            int retryDelayMs = 1000;

            // Up to three attempts: a 429 waits its Retry-After and uses an attempt, another web
            // error retries at once, and any other exception waits 1000 ms except on the last
            // attempt.
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        return client.DownloadString(fileUrl);
                    }
                }
                catch (WebException wex)
                {
                    var resp = wex.Response as System.Net.HttpWebResponse;
                    // Three 429 replies in a row without Retry-After mean 30 seconds of waiting
                    // and then null.
                    if (resp != null && resp.StatusCode == (System.Net.HttpStatusCode)429)
                    {
                        int waitSec = 10;
                        string ra = resp.Headers["Retry-After"];
                        int v;
                        if (!string.IsNullOrEmpty(ra) && int.TryParse(ra, out v)) waitSec = v;
                        MainClass.InfoMsn(string.Format("下载 JSON 触发 429，等待 {0} 秒", waitSec));
                        GetCookie.ApiThrottle.Backoff(waitSec);
                        Thread.Sleep(waitSec * 1000);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    MainClass.WriteLog(MainClass.GetErrLog("", ex));
                    MainClass.InfoMsn("异常提示: " + ex.Message);
                    // On the final attempt null is returned at once instead of sleeping first.
                    if (i == maxRetries - 1) return null;
                    Thread.Sleep(retryDelayMs);
                }
            }
            return null;
        }
        private static bool IsFailedStatus(string status)
        {
            // Null or blank status is never a failure, so PollTask keeps polling such a task.
            if (string.IsNullOrWhiteSpace(status)) return false;
            status = status.Trim().ToLowerInvariant();
            // Four spellings count as failure after trimming and lowercasing; for example " Error
            // " matches.
            return status == "failed" || status == "fail" || status == "failure" || status == "error";
        }

        private static void UpdateCountTxt(string text)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The count text and the button are looked up by element name; if the main window
                // or either element is missing, that update is skipped.
                MainWindow main = Application.Current.MainWindow as MainWindow;
                if (main != null)
                {
                    TextBlock cnt = main.FindName("countTxt") as TextBlock;
                    if (cnt != null) cnt.Text = text;

                    Button b = main.FindName("ocrdj") as Button;
                    if (b != null) b.Content = "识别记录";
                }
            }));
        }
    
        /// <summary>
        /// Splits text holding several JSON objects back to back, or separated by other text, into
        /// parsed objects by tracking brace depth outside string literals.
        /// </summary>
        public static List<JObject> ParseJsonObjects(string content)
        {
            List<JObject> list = new List<JObject>();
            // Blank input returns null, while input without any complete object returns an empty
            // list.
            if (string.IsNullOrWhiteSpace(content)) return null;

            // depth counts open braces outside strings, and start marks where the current
            // top-level object began, -1 when none is open.
            int depth = 0;
            int start = -1;
            bool inStr = false;
            bool esc = false;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                // The character after a backslash inside a string is skipped, so an escaped quote
                // does not end the string.
                if (esc) { esc = false; continue; }
                if (inStr)
                {
                    if (c == '\\') esc = true;
                    else if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                // Only a brace opened at depth 0 starts a new object; nested braces just raise the
                // depth.
                if (c == '{') { if (depth == 0) start = i; depth++; continue; }
                if (c == '}')
                {
                    depth--;
                    // For input like {"a":1}x{"b":"}"} two objects come out: the brace inside the
                    // string is ignored and the x between them is skipped.
                    if (depth == 0 && start >= 0)
                    {
                        string buf = content.Substring(start, i - start + 1);
                        // A balanced chunk that is still invalid JSON is dropped silently and
                        // scanning goes on.
                        try { list.Add(JObject.Parse(buf)); } catch { }
                        start = -1;
                    }
                    continue;
                }
            }
            return list;
        }

        /// <summary>
        /// Handles a successful pushed result. It downloads, caches and indexes the result, then
        /// imports it on the UI thread. Failures are logged and give false: no result file, or an
        /// error before the import ran.
        /// </summary>
        private static bool ProcessOcrResult(
            string fileUrl,
            int taskId,
            string ossurl,
            ListView lvMain,
            ListView ocrCardlistView,
            TextBlock datatj)
        {
            try
            {
                GetCookie.ApiThrottle.Wait();
                string contentjson = OcrBatchProcessor.DownloadAndReadJson(fileUrl);

                if (string.IsNullOrEmpty(contentjson))
                {
                    MainClass.WriteLog("[PollTask] 下载 json 失败 taskId=" + taskId);
                    return false;
                }

                // Same cache file naming as QueryTaskStatus, so a push result and a polled result
                // for one task share the file.
                string ocrid = taskId.ToString();
                string cachePath = System.IO.Path.Combine(LocalOcrFileCache.Dir, ocrid + ".json");
                System.IO.File.WriteAllText(cachePath, contentjson, System.Text.Encoding.UTF8);
                LocalOcrFileCache.Mark(ocrid, cachePath);

                string picName = null;
                string folderName = null;
                string ossUrl = null;
                string createdAt = null;
                try
                {
                    var parsed = SimpleJsonParser.Parse(contentjson) as System.Collections.Generic.Dictionary<string, object>;
                    if (parsed != null)
                    {
                        System.Collections.Generic.Dictionary<string, object> row = parsed;
                        if (parsed.ContainsKey("list"))
                        {
                            var outerList = parsed["list"] as System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;
                            if (outerList != null && outerList.Count > 0) row = outerList[0];
                        }
                        System.Collections.Generic.Dictionary<string, object> xls = null;
                        if (row.ContainsKey("xlsjson"))
                        {
                            var xlsList = row["xlsjson"] as System.Collections.Generic.List<object>;
                            if (xlsList != null && xlsList.Count > 0) xls = xlsList[0] as System.Collections.Generic.Dictionary<string, object>;
                        }
                        if (xls != null)
                        {
                            picName = GetStringFromDict(xls, "图片名称");
                            folderName = GetStringFromDict(xls, "文件夹");
                            ossUrl = GetStringFromDict(xls, "ossurl");
                        }
                        // The creation time is read from the result row, "created_at" first and
                        // then "create_time"; the status reply is not used on this path.
                        createdAt = GetStringFromDict(row, "created_at");
                        if (string.IsNullOrEmpty(createdAt)) createdAt = GetStringFromDict(row, "create_time");
                    }
                }
                catch { }

                // Indexed as completed at progress 100, like the polled path, before the import is
                // attempted.
                SQLiteCalss.UpsertLocalOcrIndex(
                    ocrid,
                    cachePath,
                    picName,
                    folderName,
                    createdAt,
                    ossUrl,
                    0L,
                    "completed",
                    "", "", "", "",
                    100,
                    1,
                    "", "");

                // Invoke blocks this thread until the import has run, so the true returned below
                // comes after the import whether or not it reported success.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    bool ok = OcrTaskManager.Import_Data(contentjson);
                    if (ok)
                    {
                        try { SQLiteCalss.MarkLocalOcrImported(ocrid); } catch (Exception exM) { MainClass.WriteLog(MainClass.GetErrLog("MarkLocalOcrImported 失败 " + ocrid, exM)); }
                        try { MainWindow.RefreshMainCardPage(); } catch (Exception exR) { MainClass.WriteLog(MainClass.GetErrLog("RefreshMainCardPage 失败", exR)); }
                        // Only on this push path, and only after a successful import, is the
                        // remote task deleted when Settings.Default.Yunbak is false.
                        if (!Settings.Default.Yunbak)
                        {
                            int tid;
                            if (int.TryParse(ocrid, out tid))
                            {
                                // The delete runs on the thread pool and is not awaited, so its
                                // outcome does not affect the result of this method.
                                System.Threading.Tasks.Task.Run(() => OcrTaskManager.DeleteRemote(tid, false));
                            }
                        }
                    }
                });
                // True means the result was downloaded, cached, indexed and handed to the import.
                return true;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("ProcessOcrResult 异常 taskId=" + taskId, ex));
                return false;
            }
        }
    }
}
