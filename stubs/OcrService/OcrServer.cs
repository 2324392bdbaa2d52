// Stand-in for the program's web service (the site, its OSS object storage and the recognition task
// service). One HttpListener on the service base address (OCRCARDALL_SERVICE, e.g. http://127.0.0.1:8090/)
// answers every request of the protocol the client parses; OcrWebSocket serves the push channel on the same
// host's port 8282. State is kept in memory; uploaded JPEGs and result files go to the data folder it is
// given. Recognition is plain: the values are computed from the stored image.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace OcrService
{
    public sealed class OcrServer : IDisposable
    {
        private const string Secret = "ocr-stand-in-secret";          // signs the cookie (mmd5) and mkey
        private const string AccessKeyId = "STANDINOSSKEY0001";         // OSS access key of the stand-in
        private const string AccessKeySecret = "stand-in-oss-secret";
        private const string Bucket = "hd-hz-oss";                      // the bucket the client names

        private class User
        {
            public string Name, Password, RemainDays, LoginTime = "";
            public int Rank, Coins, Mid;
        }

        private class OcrTask
        {
            public int Id, Mid, Step, Progress;
            public string BatchId, Format, JpgUrl, Status = "pending", ErrorInfo = "", Filename = "", CreatedAt;
            public string[] Fields;
            public bool Final { get { return Status == "completed" || Status == "failed" || Status == "timeout"; } }
        }

        private readonly object _lock = new object();
        private readonly string _basePath;
        private readonly JObject _data;
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly SortedDictionary<int, OcrTask> _tasks = new SortedDictionary<int, OcrTask>();
        private readonly List<Dictionary<string, string>> _errLogs = new List<Dictionary<string, string>>();
        private readonly int _wsPortWanted;
        private int _nextTaskId = 100, _nextBatch;
        private HttpListener _listener;
        private OcrWebSocket _ws;
        private Timer _timer;

        public string BaseUrl { get; }
        public string DataFolder { get; }
        /// <summary>The version offered by user/PcApp/userifo.php (null: no update).</summary>
        public string NewerVersion { get; set; }
        /// <summary>The WebSocket port actually bound (after Start).</summary>
        public int WsPort { get { return _ws != null ? _ws.Port : _wsPortWanted; } }
        /// <summary>Receives one line per request when set (the console program prints them).</summary>
        public Action<string> Log { get; set; }

        /// <param name="baseUrl">service base, e.g. http://127.0.0.1:8090/ (the trailing slash is added if missing)</param>
        /// <param name="usersFile">one account a line: user,password,intrank,coins[,remainDays] (blank lines and # comments skipped)</param>
        /// <param name="dataFolder">stores ocrdir/ (uploaded JPEGs), ocrresult/ (result files); dll/ is served as the update folder</param>
        /// <param name="wsPort">WebSocket port on the same host (the client always uses 8282; 0 picks a free one)</param>
        /// <param name="newerVersion">version offered as an update, e.g. 9.0.0.0 (null: none)</param>
        public OcrServer(string baseUrl, string usersFile, string dataFolder, int wsPort = 8282, string newerVersion = null)
        {
            BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            _basePath = new Uri(BaseUrl).AbsolutePath;
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            _wsPortWanted = wsPort;
            NewerVersion = newerVersion;

            int n = 0;
            foreach (string raw in File.ReadAllLines(usersFile, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                string[] p = line.Split(',');
                if (p.Length < 4) throw new FormatException("users file line is not user,password,intrank,coins: " + line);
                n++;
                _users[p[0].Trim()] = new User
                {
                    Name = p[0].Trim(),
                    Password = p[1].Trim(),
                    Rank = int.Parse(p[2].Trim()),
                    Coins = int.Parse(p[3].Trim()),
                    RemainDays = p.Length > 4 ? p[4].Trim() : "",
                    Mid = 1000 + n
                };
            }

            using (var s = typeof(OcrServer).Assembly.GetManifestResourceStream("service.json"))
            using (var r = new StreamReader(s, Encoding.UTF8))
                _data = JObject.Parse(r.ReadToEnd());
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(ListenLoop) { IsBackground = true, Name = "OcrServer.http" }.Start();

            _ws = new OcrWebSocket(HostAddress(new Uri(BaseUrl).Host), _wsPortWanted, FinalMessage);
            _ws.Start();
            _timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        public void Dispose()
        {
            try { _timer?.Dispose(); } catch { }
            try { _listener?.Close(); } catch { }
            try { _ws?.Dispose(); } catch { }
        }

        /// <summary>The only way coins rise: a payment never completes.</summary>
        public void AddCoins(string user, int n)
        {
            lock (_lock) { FindUser(user).Coins += n; }
        }

        public int GetCoins(string user)
        {
            lock (_lock) { return FindUser(user).Coins; }
        }

        /// <summary>What user/pcapp/errlogtxt.php received, oldest first (keys: time, servername, buydj, user, mid, value, v).</summary>
        public List<Dictionary<string, string>> ErrLogs
        {
            get { lock (_lock) { return _errLogs.Select(d => new Dictionary<string, string>(d)).ToList(); } }
        }

        /// <summary>A free loopback TCP port, for tests that start the server in their own process.</summary>
        public static int FreeTcpPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private User FindUser(string name)
        {
            User u;
            if (!_users.TryGetValue(name, out u)) throw new ArgumentException("no such user: " + name);
            return u;
        }

        private static IPAddress HostAddress(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip)) return ip;
            if (host == "localhost") return IPAddress.Loopback;
            return Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        #region HTTP

        private void ListenLoop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; } // closed
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status = 500;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            try
            {
                string rel = path.StartsWith(_basePath, StringComparison.OrdinalIgnoreCase) ? path.Substring(_basePath.Length) : path.TrimStart('/');
                string low = rel.ToLowerInvariant();
                NameValueCollection q = HttpUtility.ParseQueryString(req.Url.Query, Encoding.UTF8);

                if (rel == "") status = Html(ctx, "首页");
                else if (low.StartsWith("ocrdir/")) status = Oss(ctx, rel);
                else if (low.StartsWith("ocrresult/")) status = ServeFile(ctx, Path.Combine(DataFolder, "ocrresult"), rel.Substring(10), "application/json; charset=utf-8");
                else if (low.StartsWith("dll/")) status = ServeFile(ctx, Path.Combine(DataFolder, "dll"), rel.Substring(4), "application/octet-stream");
                else if (low == "user/index_do.php") status = Json(ctx, Login(q));
                else if (low == "user/appm/userifo.php") status = Json(ctx, UserInfo(req));
                else if (low == "user/pcapp/userifo.php") status = Json(ctx, Update(q));
                else if (low == "user/pcapp/errlogtxt.php") status = ErrLog(ctx, q);
                else if (low == "user/publicclass/getcaidan.json") status = Json(ctx, Menu());
                else if (low == "user/publicclass/moneylist.json") status = Json(ctx, MoneyList());
                else if (low == "user/appm/buytaocanup.json") status = Json(ctx, _data["buytaocanup"]);
                else if (low == "user/lib/alisdk/oss/php/sign_cs_mkey.php") status = Json(ctx, Sign(req, q));
                else if (low == "user/httpasync/start_ocr.php") status = Json(ctx, StartOcr(req, q));
                else if (low == "user/httpasync/get_tasks.php") status = Json(ctx, GetTasks(req, q));
                else if (Pages.ContainsKey(low)) status = Html(ctx, Pages[low]);
                else status = Send(ctx, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("404 Not Found"));
            }
            catch (Exception ex)
            {
                try { status = Send(ctx, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ex.ToString())); } catch { }
            }
            Log?.Invoke(req.HttpMethod + " " + req.Url.PathAndQuery + " -> " + status);
        }

        private static int Send(HttpListenerContext ctx, int status, string contentType, byte[] body, params string[] headers)
        {
            var resp = ctx.Response;
            resp.StatusCode = status;
            resp.ContentType = contentType;
            for (int i = 0; i + 1 < headers.Length; i += 2) resp.AddHeader(headers[i], headers[i + 1]);
            resp.ContentLength64 = body.Length;
            if (ctx.Request.HttpMethod != "HEAD") resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
            return status;
        }

        private static int Json(HttpListenerContext ctx, JToken json)
        {
            return Send(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        /// <summary>Sign-in, registration, payment and help pages: not rebuilt, each says it is a stand-in.</summary>
        private static readonly Dictionary<string, string> Pages = new Dictionary<string, string>
        {
            { "pay/pay.html", "扫码支付" },
            { "pay/buy.bs/buyWin.html".ToLowerInvariant(), "购买会员" },
            { "user/reg.pc.new.php", "注册" },
            { "plus/wxdlpc.html", "微信登录" },
            { "user/login.ali.pc.php", "支付宝登录" },
            { "user/resetpassword.php", "找回密码" },
            { "user/reg.addu.pc.php", "绑定用户名" },
            { "user/resetuser.php", "找回用户名" },
            { "m/appdow/xyhw.html", "隐私条款" },
            { "a/zxkf.html", "在线客服" },
            { "a/soft/ocrcard9999.html", "软件下载" },
        };

        private static int Html(HttpListenerContext ctx, string title)
        {
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + "</title></head><body><h1>" + title
                + "</h1><p>本页面由本地替身服务提供：登录、注册与支付不在此重建，支付永远不会完成。</p>"
                + "<p>This page is served by the local stand-in of the web service; sign-in, registration and payment are not rebuilt here.</p></body></html>";
            return Send(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }

        private static int ServeFile(HttpListenerContext ctx, string folder, string name, string contentType)
        {
            string file = Path.Combine(folder, name);
            if (!File.Exists(file)) return Send(ctx, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("404 Not Found"));
            return Send(ctx, 200, contentType, File.ReadAllBytes(file));
        }

        private static string Md5(string s)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        private static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }

        private static long UnixNow() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        #endregion

        #region accounts

        private static string Mmd5(int mid) { return Md5(mid + Secret); }
        private static string Mkey(User u) { return Md5(u.Name + "|mkey|" + Secret).Substring(0, 16); }
        private static string FaceId(User u) { return "face" + Md5(u.Name + "|face").Substring(0, 12); }

        private static string RankText(int rank)
        {
            if (rank >= 21) return "SVIP会员";
            if (rank >= 18) return "VIP会员";
            if (rank >= 8) return "普通会员";
            return "游客";
        }

        /// <summary>The user named by the cookie DedeUserID=&lt;mid&gt;;DedeUserID__ckMd5=&lt;mmd5&gt;, or null.</summary>
        private User CookieUser(HttpListenerRequest req)
        {
            string cookie = req.Headers["Cookie"] ?? "";
            string mid = null, ck = null;
            foreach (string part in cookie.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string k = part.Substring(0, eq).Trim(), v = part.Substring(eq + 1).Trim();
                if (k == "DedeUserID") mid = v;
                else if (k == "DedeUserID__ckMd5") ck = v;
            }
            int m;
            if (mid == null || ck == null || !int.TryParse(mid, out m) || ck != Mmd5(m)) return null;
            lock (_lock) return _users.Values.FirstOrDefault(u => u.Mid == m);
        }

        private JObject Login(NameValueCollection q)
        {
            User u = null;
            if (q["fmdo"] == "login" && q["userid"] != null)
            {
                lock (_lock)
                {
                    if (_users.TryGetValue(q["userid"], out u) && u.Password == q["pwd"]) u.LoginTime = Now();
                    else u = null;
                }
            }
            if (u == null) return new JObject { ["mid"] = 0, ["mmd5"] = "" };
            lock (_lock)
            {
                return new JObject
                {
                    ["mid"] = u.Mid,
                    ["mmd5"] = Mmd5(u.Mid),
                    ["mkey"] = Mkey(u),
                    ["name"] = u.Name,
                    ["money"] = u.Coins.ToString(),
                    ["rank"] = RankText(u.Rank),
                    ["intrank"] = u.Rank.ToString(),
                    ["email"] = "",
                    ["logintime"] = u.LoginTime,
                    ["face_base64"] = Convert.ToBase64String(FacePng(u.Name)),
                    ["face"] = FaceId(u)
                };
            }
        }

        private JObject UserInfo(HttpListenerRequest req)
        {
            User u = CookieUser(req);
            if (u == null) return new JObject { ["login"] = "not" };
            lock (_lock)
            {
                return new JObject
                {
                    ["login"] = "ok",
                    ["mkey"] = Mkey(u),
                    ["phone"] = "",
                    ["name"] = u.Name,
                    ["money"] = u.Coins.ToString(),
                    ["rank"] = RankText(u.Rank),
                    ["intrank"] = u.Rank.ToString(),
                    ["email"] = "",
                    ["logintime"] = u.LoginTime,
                    ["face"] = Convert.ToBase64String(FacePng(u.Name)),
                    ["ip"] = req.RemoteEndPoint.Address.ToString(),
                    ["ieface"] = FaceId(u),
                    ["reg_user"] = "1",
                    ["remainDays"] = u.RemainDays
                };
            }
        }

        private JObject Update(NameValueCollection q)
        {
            string newer = NewerVersion;
            bool isup = newer != null && CompareVersion(newer, (q["Value"] ?? "").TrimStart('V', 'v')) > 0;
            return new JObject
            {
                ["isup"] = isup ? "true" : "false",
                ["UpdateStr"] = isup ? "新版本V" + newer + "已发布。" : "",
                ["info"] = "webtime=" + UnixNow() + ","
            };
        }

        private static int CompareVersion(string a, string b)
        {
            string[] pa = a.Split('.'), pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x - y;
            }
            return 0;
        }

        /// <summary>Error reports (POST mid=&amp;value=&amp;v=, the text not encoded) and the buy-window note (GET buydj=ok).</summary>
        private int ErrLog(HttpListenerContext ctx, NameValueCollection q)
        {
            var entry = new Dictionary<string, string>
            {
                ["time"] = Now(),
                ["servername"] = q["servername"] ?? "",
                ["buydj"] = q["buydj"] ?? "",
                ["user"] = CookieUser(ctx.Request)?.Name ?? ""
            };
            if (ctx.Request.HasEntityBody)
            {
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                // v is last and may hold anything but '&', so the body is cut at the first two '&' only.
                foreach (string part in body.Split(new[] { '&' }, 3))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0) entry[part.Substring(0, eq)] = part.Substring(eq + 1);
                }
            }
            lock (_lock) _errLogs.Add(entry);
            return Send(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("ok"));
        }

        /// <summary>A 32×32 PNG avatar drawn from the user name (stored deflate blocks, so no image library is needed).</summary>
        private static byte[] FacePng(string name)
        {
            byte[] h;
            using (var md5 = MD5.Create()) h = md5.ComputeHash(Encoding.UTF8.GetBytes(name));
            const int size = 32;
            var raw = new MemoryStream();
            for (int y = 0; y < size; y++)
            {
                raw.WriteByte(0); // filter: none
                for (int x = 0; x < size; x++)
                {
                    int cx = Math.Min(x, size - 1 - x) / 4, cy = y / 4;          // mirrored 4×8 cell grid
                    bool on = ((h[cy % 16] >> (cx % 8)) & 1) == 1;
                    raw.WriteByte(on ? h[0] : (byte)(240 - x));
                    raw.WriteByte(on ? h[1] : (byte)(240 - y));
                    raw.WriteByte(on ? h[2] : (byte)230);
                }
            }
            byte[] data = raw.ToArray();
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x01);
            z.WriteByte(1); // final stored block
            z.WriteByte((byte)data.Length); z.WriteByte((byte)(data.Length >> 8));
            z.WriteByte((byte)~data.Length); z.WriteByte((byte)(~data.Length >> 8));
            z.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            WriteBE(z, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, size); WriteBE(ihdr, size);
            ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5); // 8-bit RGB
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            WriteBE(s, (uint)data.Length);
            byte[] td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td, 0, td.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte d in td)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            WriteBE(s, ~crc);
        }

        #endregion

        #region menus and price lists

        private JObject Menu()
        {
            var menu = new JObject();
            foreach (string arr in new[] { "cardbuyArr", "billArr" })
                menu[arr] = new JArray(_data[arr].Select(f => new JObject { ["format"] = f["format"], ["tag"] = f["tag"], ["name"] = f["name"] }));
            return menu;
        }

        private JObject MoneyList()
        {
            int price = (int)_data["pricePerImage"];
            var cards = _data["cardbuyArr"].Concat(_data["billArr"])
                .Select(f => new JObject { ["format"] = f["format"], ["money"] = price, ["name"] = f["name"] });
            return new JObject
            {
                ["cardbuyarr"] = new JArray(cards),
                ["tabbuyarr"] = new JArray(),
                ["txtbuyarr"] = new JArray(),
                ["redbuyarr"] = new JArray()
            };
        }

        /// <summary>The field names of a format from the data file, or null for an unknown format.</summary>
        private string[] FormatFields(string format)
        {
            var f = _data["cardbuyArr"].Concat(_data["billArr"]).FirstOrDefault(x => (string)x["format"] == format);
            return f?["fields"]?.Select(x => (string)x).ToArray();
        }

        #endregion

        #region OSS

        private static string OssSignature(string verb, string contentType, string date, string resource)
        {
            string toSign = verb + "\n\n" + contentType + "\n" + date + "\n" + resource;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(AccessKeySecret)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
        }

        /// <summary>ossget = time1=&lt;GMT&gt;&amp;content_type=&amp;varb=&amp;BucketName=&amp;fileName=&amp;mkey= (already decoded once).</summary>
        private JObject Sign(HttpListenerRequest req, NameValueCollection q)
        {
            if (CookieUser(req) == null) return new JObject { ["error"] = "not login" };
            var p = new Dictionary<string, string>();
            foreach (string part in (q["ossget"] ?? "").Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) p[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            string time1, type, verb, bucket, file;
            if (!p.TryGetValue("time1", out time1) || !p.TryGetValue("content_type", out type) || !p.TryGetValue("varb", out verb)
                || !p.TryGetValue("BucketName", out bucket) || !p.TryGetValue("fileName", out file))
                return new JObject { ["error"] = "bad ossget" };
            return new JObject
            {
                ["accessKeyId"] = AccessKeyId,
                ["signature"] = OssSignature(verb, type, time1, "/" + bucket + "/" + file)
            };
        }

        private static int OssError(HttpListenerContext ctx, int status, string code, string message)
        {
            string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error>\n  <Code>" + code + "</Code>\n  <Message>" + System.Security.SecurityElement.Escape(message)
                + "</Message>\n  <RequestId>" + id + "</RequestId>\n  <HostId>" + Bucket + ".stand-in</HostId>\n</Error>\n";
            return Send(ctx, status, "application/xml", Encoding.UTF8.GetBytes(xml), "x-oss-request-id", id);
        }

        /// <summary>PUT (signed), GET and HEAD of objects under ocrdir/.</summary>
        private int Oss(HttpListenerContext ctx, string key)
        {
            var req = ctx.Request;
            string file = Path.Combine(DataFolder, key);

            if (req.HttpMethod == "PUT")
            {
                string auth = req.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("OSS ") || auth.IndexOf(':') < 0)
                    return OssError(ctx, 403, "AccessDenied", "Authorization header is missing or malformed.");
                string id = auth.Substring(4, auth.IndexOf(':') - 4), sig = auth.Substring(auth.IndexOf(':') + 1);
                if (id != AccessKeyId) return OssError(ctx, 403, "InvalidAccessKeyId", "The OSS Access Key Id you provided does not exist in our records.");
                string expected = OssSignature("PUT", req.ContentType ?? "", req.Headers["Date"] ?? "", "/" + Bucket + "/" + key);
                if (sig != expected) return OssError(ctx, 403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided.");

                var body = new MemoryStream();
                req.InputStream.CopyTo(body);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, body.ToArray());
                string etag;
                using (var md5 = MD5.Create()) etag = string.Concat(md5.ComputeHash(body.ToArray()).Select(b => b.ToString("X2")));
                return Send(ctx, 200, "text/plain", new byte[0], "x-oss-request-id", Guid.NewGuid().ToString("N").ToUpperInvariant(), "ETag", "\"" + etag + "\"");
            }
            if (!File.Exists(file)) return OssError(ctx, 404, "NoSuchKey", "The specified key does not exist.");
            return Send(ctx, 200, "image/jpeg", File.ReadAllBytes(file), "x-oss-request-id", Guid.NewGuid().ToString("N").ToUpperInvariant());
        }

        #endregion

        #region recognition

        /// <summary>POST body keyname=&lt;enc(enc(fields))&gt;&amp;format=&amp;ocrtype=card&amp;image_urls=&lt;enc(enc(JSON array))&gt;; 2 coins an image.</summary>
        private JObject StartOcr(HttpListenerRequest req, NameValueCollection q)
        {
            User u = CookieUser(req);
            if (u == null) return new JObject { ["error_code"] = "1002", ["error_msg"] = "请先登录" };

            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body, Encoding.UTF8);
            string keyname = Uri.UnescapeDataString((form["keyname"] ?? "").Trim());
            string format = (form["format"] ?? q["format"] ?? "").Trim();

            List<string> images;
            try { images = JArray.Parse(Uri.UnescapeDataString((form["image_urls"] ?? "").Trim())).Select(t => (string)t).ToList(); }
            catch (Exception) { images = new List<string>(); }
            if (images.Count == 0 || images.Any(string.IsNullOrWhiteSpace))
                return new JObject { ["error_code"] = "1004", ["error_msg"] = "没有可识别的图片" };

            string[] fields = keyname.Split(new[] { ',', '，', '、', ';', '；', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s != "").ToArray();
            if (fields.Length == 0) fields = FormatFields(format);
            if (fields == null || fields.Length == 0)
                return new JObject { ["error_code"] = "1005", ["error_msg"] = "不支持的识别格式：" + format };

            lock (_lock)
            {
                int cost = (int)_data["pricePerImage"] * images.Count;
                if (u.Coins < cost)
                    return new JObject { ["error_code"] = "1001", ["error_msg"] = "金币不足，请充值（需要" + cost + "金币，剩余" + u.Coins + "金币）" };
                u.Coins -= cost;

                string batch = DateTime.Now.ToString("yyyyMMddHHmmss") + (++_nextBatch).ToString("D4");
                foreach (string img in images)
                {
                    var t = new OcrTask { Id = ++_nextTaskId, Mid = u.Mid, BatchId = batch, Format = format, JpgUrl = img, Fields = fields, CreatedAt = Now() };
                    _tasks[t.Id] = t;
                }
                return new JObject { ["batch_id"] = batch };
            }
        }

        private JObject TaskJson(OcrTask t)
        {
            return new JObject
            {
                ["id"] = t.Id,
                ["batch_id"] = t.BatchId,
                ["status"] = t.Status,
                ["progress"] = t.Progress,
                ["filename"] = t.Filename,
                ["errorinfo"] = t.ErrorInfo,
                ["beizhu"] = "",
                ["created_at"] = t.CreatedAt,
                ["create_time"] = t.CreatedAt,
                ["jpgurl"] = t.JpgUrl
            };
        }

        /// <summary>One step: pending → processing 30 → processing 60 → completed (or failed); true when it became final.</summary>
        private bool Advance(OcrTask t)
        {
            if (t.Final) return false;
            t.Step++;
            if (t.Step < 3)
            {
                t.Status = "processing";
                t.Progress = 30 * t.Step;
                return false;
            }
            Recognize(t);
            return true;
        }

        /// <summary>Writes the result file of a task from its stored image, or fails the task when there is none.</summary>
        private void Recognize(OcrTask t)
        {
            string image = Path.Combine(DataFolder, "ocrdir/" + t.JpgUrl + ".jpg");
            byte[] bytes = File.Exists(image) ? File.ReadAllBytes(image) : null;
            int w = 0, h = 0;
            if (bytes != null) JpegSize(bytes, out w, out h);
            if (bytes == null || w == 0)
            {
                t.Status = "failed";
                t.Progress = 0;
                t.ErrorInfo = bytes == null ? "图片不存在（上传未完成或失败）" : "不是有效的JPEG图片";
                return;
            }

            string hash = Md5(Convert.ToBase64String(bytes));
            var item = new JObject();
            foreach (string f in t.Fields)
                item[f] = "宽" + w + " 高" + h + " " + bytes.Length + "字节 " + Md5(f + hash).Substring(0, 8);
            int slash = t.JpgUrl.LastIndexOf('/');
            item["ossurl"] = t.JpgUrl;
            item["文件夹"] = slash > 0 ? t.JpgUrl.Substring(0, slash) : "";
            item["图片名称"] = t.JpgUrl.Substring(slash + 1);
            var result = new JObject
            {
                ["success"] = true,
                ["ocrid"] = t.Id.ToString(),
                ["created_at"] = Now(),
                ["xlsjson"] = new JArray(item)
            };
            string dir = Path.Combine(DataFolder, "ocrresult");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, t.Id + ".json"), result.ToString(Formatting.None), new UTF8Encoding(false));

            t.Status = "completed";
            t.Progress = 100;
            t.ErrorInfo = "";
            t.Filename = BaseUrl + "ocrresult/" + t.Id + ".json";
        }

        /// <summary>Width and height from the first SOF marker of a JPEG (0 when it is not one).</summary>
        private static void JpegSize(byte[] b, out int w, out int h)
        {
            w = h = 0;
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return;
            int i = 2;
            while (i + 8 < b.Length)
            {
                if (b[i] != 0xFF) { i++; continue; }
                byte m = b[i + 1];
                if (m == 0xFF) { i++; continue; }
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD8)) { i += 2; continue; }
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    h = (b[i + 5] << 8) | b[i + 6];
                    w = (b[i + 7] << 8) | b[i + 8];
                    return;
                }
                i += 2 + ((b[i + 2] << 8) | b[i + 3]);
            }
        }

        /// <summary>The ocr_done message of a finished task, or null (asked by the WebSocket on bind).</summary>
        private JObject FinalMessage(string ocrid)
        {
            int id;
            OcrTask t;
            lock (_lock)
            {
                if (!int.TryParse(ocrid, out id) || !_tasks.TryGetValue(id, out t) || !t.Final) return null;
                return DoneMessage(t);
            }
        }

        private static JObject DoneMessage(OcrTask t)
        {
            return new JObject
            {
                ["type"] = "ocr_done",
                ["ocrid"] = t.Id.ToString(),
                ["status"] = t.Status,
                ["progress"] = t.Progress,
                ["filename"] = t.Filename,
                ["errorinfo"] = t.ErrorInfo,
                ["time"] = Now()
            };
        }

        /// <summary>Every second, tasks someone waits for on the WebSocket move one step; finished ones are pushed.</summary>
        private void Tick()
        {
            var done = new List<JObject>();
            try
            {
                lock (_lock)
                {
                    foreach (var t in _tasks.Values)
                        if (!t.Final && _ws.IsBound(t.Id.ToString()) && Advance(t)) done.Add(DoneMessage(t));
                }
                foreach (var m in done) _ws.Push((string)m["ocrid"], m);
            }
            catch (Exception) { }
        }

        private JToken GetTasks(HttpListenerRequest req, NameValueCollection q)
        {
            User u = CookieUser(req);
            if (u == null) return new JObject { ["code"] = 0, ["error"] = "请先登录", ["msg"] = "请先登录" };

            JObject pushed = null;
            JToken answer;
            lock (_lock)
            {
                var mine = _tasks.Values.Where(t => t.Mid == u.Mid).ToList();
                string format = q["format"];
                var ofFormat = string.IsNullOrEmpty(format) ? mine : mine.Where(t => t.Format == format).ToList();
                int page = Math.Max(1, ParseInt(q["page"], 1)), limit = Math.Min(1000, Math.Max(1, ParseInt(q["limit"], 20)));
                OcrTask task;

                if (q["batch_id"] != null)
                {
                    var list = mine.Where(t => t.BatchId == q["batch_id"]).OrderBy(t => t.Id).ToList();
                    answer = list.Count == 0 ? (JToken)new JObject { ["code"] = 404, ["msg"] = "批次不存在" } : new JArray(list.Select(TaskJson));
                }
                else if (q["ocrid"] != null)
                {
                    task = mine.FirstOrDefault(t => t.Id.ToString() == q["ocrid"]);
                    if (task == null) answer = new JObject { ["code"] = 404, ["msg"] = "任务不存在" };
                    else if (q["retryCount"] == "0" && (task.Status == "failed" || task.Status == "timeout" || task.Status == "pending"))
                    {
                        // a retry: the task is queued again
                        task.Status = "pending"; task.Step = 0; task.Progress = 0; task.ErrorInfo = ""; task.Filename = "";
                        answer = new JObject { ["code"] = 1, ["msg"] = "已重新排队" };
                    }
                    else
                    {
                        if (Advance(task)) pushed = DoneMessage(task);
                        answer = TaskJson(task);
                    }
                }
                else if (q["getmaxid"] != null)
                {
                    answer = new JObject
                    {
                        ["max_id"] = ofFormat.Count == 0 ? 0 : ofFormat.Max(t => t.Id),
                        ["total"] = ofFormat.Count,
                        ["active_count"] = ofFormat.Count(t => !t.Final)
                    };
                }
                else if (q["getfiledata"] != null)
                {
                    int minid = ParseInt(q["minid"], 0);
                    var set = ofFormat.Where(t => t.Id > minid).OrderByDescending(t => t.Id).ToList();
                    string status = q["status"];
                    var list = string.IsNullOrEmpty(status) ? set : set.Where(t => t.Status == status).ToList();
                    var o = Paged(list, page, limit);
                    o["success_count"] = set.Count(t => t.Status == "completed");
                    o["failed_count"] = set.Count(t => t.Status == "failed" || t.Status == "timeout");
                    o["processing_count"] = set.Count(t => t.Status == "processing");
                    o["pending_count"] = set.Count(t => t.Status == "pending");
                    o["list_success"] = Page(set.Where(t => t.Status == "completed"), page, limit);
                    o["list_failed"] = Page(set.Where(t => t.Status == "failed" || t.Status == "timeout"), page, limit);
                    o["list_pending"] = Page(set.Where(t => t.Status == "pending"), page, limit);
                    o["list_processing"] = Page(set.Where(t => t.Status == "processing"), page, limit);
                    answer = o;
                }
                else if (q["getactive"] != null)
                    answer = Paged(ofFormat.Where(t => !t.Final).OrderByDescending(t => t.Id).ToList(), page, limit);
                else if (q["getretrylist"] != null)
                    answer = Paged(ofFormat.Where(t => t.Status == "failed" || t.Status == "timeout" || t.Status == "pending").OrderByDescending(t => t.Id).ToList(), page, limit);
                else if (q["gettasksbyid"] != null)
                {
                    task = mine.FirstOrDefault(t => t.Id.ToString() == q["taskid"]);
                    answer = task == null ? (JToken)new JObject { ["error_code"] = "404", ["error_msg"] = "任务不存在" } : new JArray(TaskJson(task));
                }
                else if (q["deleteid"] != null)
                {
                    task = mine.FirstOrDefault(t => t.Id.ToString() == q["deleteid"]);
                    if (task == null) answer = new JObject { ["code"] = 0, ["msg"] = "任务不存在" };
                    else
                    {
                        Remove(task);
                        answer = new JObject { ["code"] = 1, ["msg"] = "已删除" };
                    }
                }
                else if (q["Clear"] == "1")
                {
                    foreach (var t in mine) Remove(t);
                    answer = new JObject { ["code"] = 1, ["count"] = mine.Count };
                }
                else answer = new JObject { ["code"] = 400, ["msg"] = "未知请求" };
            }
            if (pushed != null) _ws.Push((string)pushed["ocrid"], pushed);
            return answer;
        }

        private void Remove(OcrTask t)
        {
            _tasks.Remove(t.Id);
            string result = Path.Combine(DataFolder, "ocrresult", t.Id + ".json");
            if (File.Exists(result)) File.Delete(result);
        }

        private JArray Page(IEnumerable<OcrTask> list, int page, int limit)
        {
            return new JArray(list.Skip((page - 1) * limit).Take(limit).Select(TaskJson));
        }

        private JObject Paged(List<OcrTask> list, int page, int limit)
        {
            return new JObject
            {
                ["count"] = list.Count,
                ["total_page"] = Math.Max(1, (list.Count + limit - 1) / limit),
                ["page"] = page,
                ["limit"] = limit,
                ["list"] = Page(list, page, limit)
            };
        }

        private static int ParseInt(string s, int def)
        {
            int v;
            return int.TryParse(s, out v) ? v : def;
        }

        #endregion
    }
}
