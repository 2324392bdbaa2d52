/*
 * Keeps one process-wide WebSocket connection to an OCR result server, reconnecting with backoff,
 * and turns each ocr_done push into a cached result and an OnOcrDone event. Start normalises the
 * URL and launches one background ConnectLoopAsync, which keeps calling ConnectAndReceiveAsync:
 * connect with a 10 s timeout, start a 20 s ping timer, resend a bind for each ocrid in
 * _boundOcrids, then feed every text message to HandleMessage until the socket closes or fails.
 * Bind records an ocrid and tries to send it for about 10 s, and the record lets each later
 * reconnect resend it. Sends from callers, the heartbeat timer and the rebind all pass through
 * _sendLock. Stop sets _isStopped, aborts the socket and waits briefly for the loop to end.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OcrCardAll.User
{
    public class OcrWebSocketManager
    {
        /// <summary>
        /// Lazy builds the single instance on first use of Instance; the private constructor keeps
        /// any other instance from being created.
        /// </summary>
        private static readonly Lazy<OcrWebSocketManager> _instance = new Lazy<OcrWebSocketManager>(() => new OcrWebSocketManager());
        public static OcrWebSocketManager Instance => _instance.Value;

        private readonly object _lock = new object();
        private readonly object _startLock = new object();
        /// <summary>
        /// The live socket, or null between connections; most readers copy it to a local first,
        /// because ConnectAndReceiveAsync and Stop can replace or clear it from other threads.
        /// </summary>
        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Guarded by _lock and set for the whole run of ConnectAndReceiveAsync, so an overlapping
        /// call returns at once instead of opening a second socket.
        /// </summary>
        private bool _isConnecting = false;
        /// <summary>
        /// Volatile because the timer, background tasks and caller threads read it without a lock;
        /// Start clears it and Stop sets it.
        /// </summary>
        private volatile bool _isStopped = false;
        private volatile bool _connectLoopRunning = false;
        /// <summary>
        /// Current wait between reconnect attempts: it doubles after each wait up to
        /// MaxReconnectDelayMs and goes back to 1000 after any successful connect.
        /// </summary>
        private int _reconnectDelayMs = 1000;
        private const int MaxReconnectDelayMs = 30000;
        private System.Threading.Timer _heartbeatTimer;
        private string _serverUrl;
        /// <summary>
        /// Used as a set, with the byte value ignored: ocrids still waiting for a result. Each new
        /// connection resends a bind for every one, and an entry leaves on Unbind or when its
        /// ocr_done arrives.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _boundOcrids = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// 已收到 ocr_done 推送的缓存。
        /// </summary>
        private readonly ConcurrentDictionary<string, JObject> _recentPushes = new ConcurrentDictionary<string, JObject>();

        /// <summary>
        /// 串行化所有 _ws.SendAsync 调用。System.Net.WebSockets.ClientWebSocket 的 Send 不是
        /// 线程安全的：两次并发 Send 会出 "operation has already started" 类的 InvalidOperation。
        /// 连接器线程（Rebind）、心跳 timer 线程（ping / bind）、业务线程（Bind/SendJson）可能同时
        /// 发，所以用一把异步锁把消息帧原子化。
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Raised on the receive thread with the ocrid and the whole message; an exception from a
        /// handler is logged and receiving goes on.
        /// </summary>
        public event Action<string, JObject> OnOcrDone;

        private OcrWebSocketManager() { }

        public void Start(string serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                MainClass.WriteLog("[WS] Start 失败：serverUrl 为空");
                return;
            }

            serverUrl = serverUrl.Trim();
            if (!serverUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
                && !serverUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                if (serverUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    serverUrl = "wss://" + serverUrl.Substring("https://".Length);
                else if (serverUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    serverUrl = "ws://" + serverUrl.Substring("http://".Length);
                else
                    serverUrl = "ws://" + serverUrl;
            }
            // 去掉尾部斜杠
            serverUrl = serverUrl.TrimEnd('/');

            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsedUri))
            {
                MainClass.WriteLog("[WS] Start 失败：URI 无效 -> " + serverUrl);
                return;
            }
            if (parsedUri.Scheme != "ws" && parsedUri.Scheme != "wss")
            {
                MainClass.WriteLog("[WS] Start 失败：scheme 必须是 ws 或 wss -> " + serverUrl);
                return;
            }

            // 全局单例：原子检查 + 抢占。保证任一时刻至多一个 ConnectLoop 在跑。
            // 用独立的 _connectLoopRunning 标志而不是 _ws==null，避免 ws 已被 Stop()
            // 清空但 ConnectAndReceiveAsync 还在 ws.ConnectAsync 中阻塞时被重复启动。
            lock (_startLock)
            {
                if (_connectLoopRunning)
                {
                    MainClass.WriteLog("[WS] Start 忽略（连接循环已在跑）: " + serverUrl);
                    return;
                }
                // A second guard: an open socket that is not stopped means there is nothing to
                // start.
                if (_ws != null && _ws.State == WebSocketState.Open && !_isStopped)
                {
                    MainClass.WriteLog("[WS] Start 忽略（已连接）: " + serverUrl);
                    return;
                }
                _connectLoopRunning = true;
            }

            // Everything from here runs outside _startLock; the flag set above keeps a second
            // Start out until the loop task clears it.
            _serverUrl = serverUrl;
            _isStopped = false;
            // Cancelling the previous source ends any token still held by earlier work before a
            // fresh token is handed to the new loop.
            try { _cts?.Cancel(); } catch { }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // 取消时冒泡的 OperationCanceledException 在这里吞掉，避免 fire-and-forget 抛出未观察异常。
            Task.Run(async () =>
            {
                try
                {
                    await ConnectLoopAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (ex is OperationCanceledException || ex is AggregateException
                        || ex is TaskCanceledException || token.IsCancellationRequested
                        || _isStopped)
                    {
                        // 正常退出原因
                    }
                    else
                    {
                        MainClass.WriteLog(MainClass.GetErrLog("[WS] ConnectLoop 异常退出", ex));
                    }
                }
                finally
                {
                    // Cleared however the loop exits, so a later Start can launch a new loop.
                    _connectLoopRunning = false;
                }
            });
        }

        /// <summary>
        /// 订阅指定 ocrid 的推送结果。OCR 请求创建后立即调一次。
        /// 连接建立期间先把 bind 入队，连接建立后自动重新 bind。
        /// </summary>
        public void Bind(string ocrid)
        {
            if (string.IsNullOrEmpty(ocrid)) return;
            // Recorded before any send is tried, so RebindAllAsync on the next connection resends
            // it even if this attempt times out.
            _boundOcrids[ocrid] = 1;
            var ocridCapture = ocrid;
            Task.Run(async () =>
            {
                // 最多等 10 秒（100ms * 100）让连接就绪。覆盖正常建连窗口：若连接稍后建立，Bind 补发。
                for (int i = 0; i < 100; i++)
                {
                    if (_isStopped) return;
                    var ws = _ws;
                    if (ws != null && ws.State == WebSocketState.Open)
                    {
                        try
                        {
                            var obj = new JObject { ["type"] = "bind", ["ocrid"] = ocridCapture };
                            var bytes = Encoding.UTF8.GetBytes(obj.ToString());
                            await _sendLock.WaitAsync();
                            try
                            {
                                // The socket is read again after the lock is acquired, because it
                                // can close or be replaced while waiting; on continue the finally
                                // still releases the lock.
                                ws = _ws;
                                if (ws == null || ws.State != WebSocketState.Open)
                                {
                                    await Task.Delay(100);
                                    continue;
                                }
                                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                            }
                            finally
                            {
                                _sendLock.Release();
                            }
                            // Only a completed send ends the task early; a socket or dispose error
                            // falls through to the 100 ms delay and the next try.
                            return;
                        }
                        catch (WebSocketException)
                        {
                            if (_isStopped) return;
                        }
                        catch (ObjectDisposedException)
                        {
                            if (_isStopped) return;
                        }
                        catch (Exception ex)
                        {
                            if (_isStopped) return;
                            MainClass.WriteLog("[WS] Bind 发送失败: ocrid=" + ocridCapture + " err=" + ex.Message);
                        }
                    }
                    try { await Task.Delay(100); }
                    catch { return; }
                }
                if (!_isStopped)
                {
                    MainClass.WriteLog("[WS] Bind 超时未发送: ocrid=" + ocridCapture);
                }
            });
        }

        public void Unbind(string ocrid)
        {
            if (string.IsNullOrEmpty(ocrid)) return;
            // Only stops future reconnects from resending it: no message goes to the server, and a
            // Bind task already retrying can still send.
            _boundOcrids.TryRemove(ocrid, out _);
        }

        /// <summary>
        /// 查询是否已收到某个 ocrid 的推送结果。取走不会删除（多次调用返回同一份）。
        /// </summary>
        public JObject GetRecentPush(string ocrid)
        {
            if (string.IsNullOrEmpty(ocrid)) return null;
            // The entry stays until ClearRecentPush, and a later ocr_done for the same ocrid
            // replaces it.
            return _recentPushes.TryGetValue(ocrid, out var r) ? r : null;
        }

        /// <summary>
        /// 清除某个 ocrid 的推送缓存。
        /// </summary>
        public void ClearRecentPush(string ocrid)
        {
            if (string.IsNullOrEmpty(ocrid)) return;
            _recentPushes.TryRemove(ocrid, out _);
        }

        public void Stop()
        {
            try
            {
                // Set first, so loops, sends and timer callbacks all see the stop and stay quiet
                // in the logs during shutdown.
                _isStopped = true;
                StopHeartbeat();

                var wsToClose = _ws;
                if (wsToClose != null)
                {
                    // Abort is what ends a blocked receive, because ReceiveAsync is called with
                    // CancellationToken.None and cancelling _cts alone would not interrupt it.
                    try { wsToClose.Abort(); } catch { }
                }

                try { _cts?.Cancel(); } catch { }

                // 给连接循环一个宽限期让其真正退出（最多 2s）。
                try
                {
                    // This blocks the calling thread for at most 2 s, polling every 50 ms, so the
                    // loop's own finally can run before the socket is disposed here.
                    var deadline = System.Diagnostics.Stopwatch.StartNew();
                    while (_connectLoopRunning && deadline.ElapsedMilliseconds < 2000)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                }
                catch { }

                if (wsToClose != null)
                {
                    try { wsToClose.Dispose(); } catch { }
                }
                _ws = null;
                // Forced to false even if the loop outlived the 2 s wait.
                _connectLoopRunning = false;
            }
            catch (Exception ex)
            {
                try { MainClass.WriteLog("[WS] Stop 异常: " + ex.Message); } catch { }
            }
        }

        private async Task ConnectLoopAsync(CancellationToken token)
        {
            int consecutiveFailures = 0;
            while (!token.IsCancellationRequested && !_isStopped)
            {
                try
                {
                    await ConnectAndReceiveAsync(token).ConfigureAwait(false);
                    // A return without an exception counts as success and resets the counter. This
                    // includes a server close and the early return while _isConnecting is set, and
                    // the loop still waits before reconnecting.
                    consecutiveFailures = 0;
                }
                catch (Exception ex)
                {
                    // Only a stop or the loop's own cancelled token ends the loop; anything else,
                    // the connect timeout's cancellation included, is counted and retried.
                    if (token.IsCancellationRequested || _isStopped)
                    {
                        break;
                    }
                    consecutiveFailures++;
                    // 前 3 次及之后每 10 次记一次，避免日志洪水
                    if (consecutiveFailures <= 3 || consecutiveFailures % 10 == 0)
                    {
                        MainClass.WriteLog("[WS] 连接失败(第" + consecutiveFailures + "次) url=" + _serverUrl + " err=" + ex.Message);
                    }
                }

                if (token.IsCancellationRequested || _isStopped) break;

                try
                {
                    await Task.Delay(_reconnectDelayMs).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
                if (token.IsCancellationRequested || _isStopped) break;

                // Trace from 1000: the waits are 1000, 2000, 4000, 8000 and 16000, then 30000 from
                // then on, because 32000 is capped.
                _reconnectDelayMs = Math.Min(_reconnectDelayMs * 2, MaxReconnectDelayMs);
            }
        }

        private async Task ConnectAndReceiveAsync(CancellationToken token)
        {
            lock (_lock)
            {
                // This return comes before the try, so the finally below does not clear a flag
                // owned by another call.
                if (_isConnecting) return;
                _isConnecting = true;
            }

            ClientWebSocket ws = null;
            try
            {
                ws = new ClientWebSocket();
                // Published before ConnectAsync, so Stop can Abort a connect that is still in
                // progress.
                _ws = ws;
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // A 10s timeout joined with the loop token; a timeout surfaces as an
                    // OperationCanceledException, which ConnectLoopAsync counts as a failure and
                    // retries.
                    connectCts.CancelAfter(10000);
                    await ws.ConnectAsync(new Uri(_serverUrl), connectCts.Token).ConfigureAwait(false);
                }
                _reconnectDelayMs = 1000;

                StartHeartbeat();

                // Rebinding happens before the first receive, so subscriptions are back in place
                // as soon as messages are read.
                await RebindAllAsync(ws, token).ConfigureAwait(false);

                var buffer = new byte[8192];
                // Sized to the largest char count 8192 bytes can decode to, so one GetChars call
                // cannot overflow it.
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                var decoder = Encoding.UTF8.GetDecoder();
                var sb = new StringBuilder();
                while (ws.State == WebSocketState.Open && !_isStopped)
                {
                    sb.Clear();
                    try
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            // A wait here ends only on data, a close, a socket error, Abort or
                            // disposal.
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);

                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                try
                                {
                                    // Answers the server's close and returns; the finally disposes
                                    // the socket and ConnectLoopAsync reconnects after its delay.
                                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                                }
                                catch { }
                                return;
                            }

                            // One decoder for the whole message keeps the bytes of a UTF-8
                            // character split across the 8192-byte buffer until the rest arrives.
                            sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                        }
                        while (!result.EndOfMessage);
                    }
                    catch (WebSocketException wex)
                    {
                        if (!_isStopped)
                        {
                            MainClass.WriteLog("[WS] ReceiveAsync WebSocketException: state=" + ws.State + " err=" + wex.Message);
                        }
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        // 正常退出
                        break;
                    }

                    // Empty messages are skipped instead of being parsed.
                    if (sb.Length > 0)
                    {
                        HandleMessage(sb.ToString());
                    }
                }
            }
            finally
            {
                _isConnecting = false;
                // The heartbeat stops with the connection, so pings do not pile up as dropped
                // sends while reconnecting.
                StopHeartbeat();
                try { ws?.Dispose(); } catch { }
                // Clears _ws only if it still holds this socket, so a newer socket is not erased.
                if (ReferenceEquals(_ws, ws))
                {
                    _ws = null;
                }
            }
        }

        private void HandleMessage(string message)
        {
            try
            {
                // Invalid JSON, or a message that is not a JSON object, throws here and is logged
                // with the full message text.
                var msgJson = JObject.Parse(message);
                var msgType = msgJson["type"]?.ToString();

                if (msgType == "pong") return;
                if (msgType == "bind_ack") return;

                if (msgType == "ping")
                {
                    // A server ping gets a fire-and-forget pong through the same serialised send
                    // path.
                    SendJson(new JObject { ["type"] = "pong" });
                    return;
                }

                if (msgType == "ocr_done")
                {
                    var oid = msgJson["ocrid"]?.ToString();
                    if (!string.IsNullOrEmpty(oid))
                    {
                        // Cached before the ocrid is unbound and the event fires, so a handler
                        // calling GetRecentPush already sees it.
                        _recentPushes[oid] = msgJson;
                        // Once the result has arrived, later reconnects no longer resend a bind
                        // for this ocrid.
                        _boundOcrids.TryRemove(oid, out _);

                        try
                        {
                            OnOcrDone?.Invoke(oid, msgJson);
                        }
                        catch (Exception ex)
                        {
                            MainClass.WriteLog(MainClass.GetErrLog("OnOcrDone 回调异常", ex));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("WebSocket 消息解析失败: " + message, ex));
            }
        }

        private void SendJson(JObject obj)
        {
            // The type is captured here only to label log lines written by the background send.
            var type = obj?["type"]?.ToString() ?? "unknown";
            Task.Run(async () =>
            {
                await SendJsonAsync(obj, type).ConfigureAwait(false);
            });
        }

        private async Task SendJsonAsync(JObject obj, string type)
        {
            if (_isStopped) return;
            var ws = _ws;
            // This early check drops the message without waiting for the lock when no connection
            // is open.
            if (ws == null || ws.State != WebSocketState.Open)
            {
                if (!_isStopped)
                    MainClass.WriteLog("[WS] SendJson 丢弃（连接未就绪）: type=" + type + " state=" + (ws?.State.ToString() ?? "null"));
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(obj.ToString());
            await _sendLock.WaitAsync();
            try
            {
                // Checked again under the lock, because the connection may have closed or been
                // replaced while waiting.
                ws = _ws;
                if (_isStopped || ws == null || ws.State != WebSocketState.Open)
                {
                    if (!_isStopped)
                        MainClass.WriteLog("[WS] SendJson 丢弃（等锁期间连接断开）: type=" + type);
                    return;
                }
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
                // 连接已关闭，预期内，ConnectLoop 会重连
            }
            catch (ObjectDisposedException)
            {
                // 正常退出
            }
            catch (Exception ex)
            {
                if (!_isStopped)
                    MainClass.WriteLog(MainClass.GetErrLog("WebSocket SendAsync 异常 type=" + type, ex));
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task RebindAllAsync(ClientWebSocket ws, CancellationToken token)
        {
            // Iterates the recorded ocrids, sending each one on its own under the send lock.
            foreach (var ocrid in _boundOcrids.Keys)
            {
                if (_isStopped || token.IsCancellationRequested) break;
                try
                {
                    var obj = new JObject { ["type"] = "bind", ["ocrid"] = ocrid };
                    var bytes = Encoding.UTF8.GetBytes(obj.ToString());
                    // Cancelling the loop token during this wait throws
                    // OperationCanceledException, which ends the rebind.
                    await _sendLock.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        // Uses the current _ws rather than the ws parameter; this break still runs
                        // the finally, so the lock is released.
                        if (_isStopped || _ws == null || _ws.State != WebSocketState.Open) break;
                        await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        _sendLock.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (WebSocketException)
                {
                    if (_isStopped || token.IsCancellationRequested) break;
                    // A failed send for one ocrid is logged and the rest are still tried.
                    MainClass.WriteLog("[WS] Rebind WebSocketException ocrid=" + ocrid);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_isStopped || token.IsCancellationRequested) break;
                    MainClass.WriteLog(MainClass.GetErrLog("WebSocket Rebind 失败 ocrid=" + ocrid, ex));
                }
            }
        }

        private void StartHeartbeat()
        {
            // Disposing the old timer first ensures a reconnect does not leave two timers sending
            // pings.
            StopHeartbeat();
            // Fires first after 20 s and then every 20 s on a thread-pool thread; SendJson drops
            // the ping if the connection is not open.
            _heartbeatTimer = new System.Threading.Timer(_ =>
            {
                try
                {
                    if (_isStopped) return;
                    SendJson(new JObject { ["type"] = "ping" });
                }
                catch (Exception ex)
                {
                    if (!_isStopped)
                        MainClass.WriteLog(MainClass.GetErrLog("[WS] 心跳发送异常", ex));
                }
            }, null, 20000, 20000);
        }

        private void StopHeartbeat()
        {
            try
            {
                _heartbeatTimer?.Dispose();
                _heartbeatTimer = null;
            }
            catch { }
        }
    }
}
