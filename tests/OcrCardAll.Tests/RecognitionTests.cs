using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OcrCardAll.User;
using OcrService;
using Xunit;

namespace OcrCardAll.Tests
{
    /// <summary>一键识别: upload to OSS, submit, track the tasks (HTTP and push), read the results.</summary>
    public class RecognitionTests
    {
        public RecognitionTests() { TestEnv.Ensure(); }

        /// <summary>Logs in as the login dialog does.</summary>
        internal static void LogIn(string user = "vip")
        {
            // Fails the test when the login gives back an empty cookie.
            Assert.NotEqual("", Http2Web.GetHttplogin(Data.siteurl + "user/index_do.php?fmdo=login&dopost=login&gourl=&userid=" + user + "&pwd=secret"));
        }

        /// <summary>A real JPEG of the given size in the test folder.</summary>
        internal static string NewJpg(int w, int h)
        {
            string path = Path.Combine(TestEnv.Root, Guid.NewGuid().ToString("N") + ".jpg");
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(path, ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>
        /// The request of Http2Web.PostStartocr (which takes ListViews): same URL, headers and doubly escaped body.
        /// Returns the batch_id. The coins it costs are added first so other tests keep theirs.
        /// </summary>
        internal static string Submit(List<string> names, string format = "idcardfront")
        {
            // Added before the request, so paying for the batch leaves vip's other coins alone.
            TestEnv.Server.AddCoins("vip", 2 * names.Count);
            // The JSON list is escaped here and again in the body, which gives the doubly escaped
            // form the app sends. The trailing space belongs to that body as well.
            string urls = Uri.EscapeDataString(JsonConvert.SerializeObject(names));
            string body = "keyname=" + Uri.EscapeDataString(Uri.EscapeDataString("")) + "&format=" + format + "&ocrtype=card&image_urls="
                + Uri.EscapeDataString(urls) + " ";
            var request = (HttpWebRequest)WebRequest.Create(Data.start_ocrUrl + "&detect_photo=true&yunbak=true");
            request.Method = "POST";
            request.Headers.Add("Cookie", Data.Cookie());
            request.UserAgent = Data.userAgent;
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            string content;
            using (var r = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8)) content = r.ReadToEnd();
            string batch = (string)JObject.Parse(content)["batch_id"];
            // When no batch_id comes back, the answer text becomes the failure message.
            Assert.False(string.IsNullOrEmpty(batch), content);
            return batch;
        }

        /// <summary>The status poll of OcrBatchProcessor.QueryTaskStatus (it takes ListViews), until the task is final.</summary>
        internal static JObject PollUntilFinal(int id)
        {
            JObject task = null;
            // At most ten polls. The last answer is returned even if it is not final, and the
            // caller's status check then fails.
            for (int n = 0; n < 10; n++)
            {
                GetCookie.ApiThrottle.Wait();
                string json = GetCookie.HttpReturn(Data.get_tasksUrl + "?ocrid=" + id + "&progress=1&retryCount=" + n, Data.Cookie());
                task = JObject.Parse(json);
                string status = (string)task["status"];
                if (status == "completed" || status == "failed" || status == "timeout") return task;
            }
            return task;
        }

        [Fact]
        public void UploadPutsTheImageOnOssAndMarksTheRow()
        {
            LogIn();
            SQLiteCalss.SetDataFileName();
            SQLiteCalss.CreateImageInfoTable();
            string jpg = NewJpg(64, 48);
            // The row starts with OssUploaded 0. The loop below sets it to 1 only after an upload
            // with no error.
            SQLiteCalss.GetOrCreateOcrStatus(1, jpg, jpg, ".jpg", Path.GetFileName(jpg), "2025-01-06 10:00:00");

            // the upload loop of MainWindow.OcrRetState
            Assert.Equal("0", SQLiteCalss.GetFieldValue("OssUploaded", "ocrjpgPath", jpg)?.ToString());
            string name = Http2Web.SetJpgName("idcardfront", 7);
            // Names look like yyyyMM/dd/<Mid>/ followed by a file part.
            Assert.Equal(DateTime.Now.ToString("yyyyMM/dd/") + Data.Mid() + "/", name.Substring(0, name.LastIndexOf('/') + 1));
            string error = Http2Web.HttpRequest_Alioss(jpg, name + ".jpg");
            Assert.Equal("", error);
            SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", jpg, "OssJpgName", name);
            SQLiteCalss.UpdateFieldByCondition("ocrjpgPath", jpg, "OssUploaded", "1");

            // The stored object must match the uploaded file byte for byte.
            byte[] stored = new WebClient().DownloadData(Data.ossurl + "ocrdir/" + name + ".jpg");
            Assert.Equal(File.ReadAllBytes(jpg), stored);
            Assert.Equal("1", SQLiteCalss.GetFieldValue("OssUploaded", "ocrjpgPath", jpg)?.ToString());
            Assert.Equal(jpg, SQLiteCalss.GetImageInfoByOssJpgName(name).FilePath);
        }

        [Fact]
        public void BatchTasksPairWithImagesInOrderAndGiveTheirResults()
        {
            LogIn();
            var jpgs = new[] { NewJpg(40, 30), NewJpg(80, 20) };
            var names = new List<string>();
            for (int i = 0; i < jpgs.Length; i++)
            {
                names.Add(Http2Web.SetJpgName("idcardfront", 20 + i));
                Assert.Equal("", Http2Web.HttpRequest_Alioss(jpgs[i], names[i] + ".jpg"));
            }

            List<int> ids = OcrBatchProcessor.GetTaskIds(Submit(names));
            Assert.Equal(2, ids.Count);
            // Task ids rise in the order of image_urls. That order is how each result is paired
            // with its image.
            Assert.True(ids[0] < ids[1]);
            for (int i = 0; i < ids.Count; i++)
            {
                JObject task = PollUntilFinal(ids[i]);
                Assert.Equal("completed", (string)task["status"]);
                Assert.Equal(names[i], (string)task["jpgurl"]);

                string content = OcrBatchProcessor.DownloadAndReadJson((string)task["filename"]);
                List<JObject> results = OcrBatchProcessor.ParseJsonObjects(content);
                Assert.Single(results);
                Assert.True((bool)results[0]["success"]);
                JObject item = (JObject)results[0]["xlsjson"][0];
                Assert.Equal(names[i], (string)item["ossurl"]);
                Assert.StartsWith(i == 0 ? "宽40 高30" : "宽80 高20", (string)item["姓名"]);
                // no portrait box in the result: the import gets the items as they came
                Assert.True(JToken.DeepEquals(results[0], JObject.Parse(Http2Web.ReplacePhotoValue(content))));
            }
        }

        [Fact]
        public void PushReportsTheBoundTaskDone()
        {
            LogIn();
            string name = Http2Web.SetJpgName("idcardfront", 40);
            Assert.Equal("", Http2Web.HttpRequest_Alioss(NewJpg(50, 50), name + ".jpg"));
            int id = OcrBatchProcessor.GetTaskIds(Submit(new List<string> { name })).Single();

            var pushes = new BlockingCollection<JObject>();
            // Filters to this test's task. The manager is one shared instance, and pushes for
            // other tasks may arrive.
            Action<string, JObject> onDone = (ocrid, msg) => { if (ocrid == id.ToString()) pushes.Add(msg); };
            var ws = OcrWebSocketManager.Instance;
            ws.OnOcrDone += onDone;
            try
            {
                // 8282 is the push port this project's server listens on. The shared manager may
                // already have been started by another test.
                try { ws.Start(Data.webSocke + ":8282"); }
                catch (FileNotFoundException) { } // already started: its "Start 忽略" log line can't load WPF under Mono
                ws.Bind(id.ToString());
                JObject done;
                Assert.True(pushes.TryTake(out done, 20000), "no ocr_done push");
                Assert.Equal("completed", (string)done["status"]);
                Assert.EndsWith("ocrresult/" + id + ".json", (string)done["filename"]);
                // The manager keeps the last push per task, and it is the same object the handler
                // received.
                Assert.Same(done, ws.GetRecentPush(id.ToString()));
            }
            finally
            {
                // Unhooked so pushes for later tests don't land in this collection.
                ws.OnOcrDone -= onDone;
            }
        }

        [Fact]
        public void PushLongerThanTheReceiveBufferKeepsItsCharacters()
        {
            // the first Chinese character starts on the last byte of the 8192-byte receive buffer
            string head = "{\"type\":\"ocr_done\",\"ocrid\":\"7\",\"errorinfo\":\"";
            // The head plus the x's make 8191 ASCII bytes. 张, 3 bytes in UTF-8, then takes byte
            // 8192 and spills two bytes into the next read.
            string text = new string('x', 8191 - head.Length) + string.Concat(Enumerable.Repeat("张三", 100));
            // the stand-in's WebSocket pushes this message as soon as the manager binds task 7
            var server = new OcrWebSocket(IPAddress.Loopback, 0, ocrid => JObject.Parse(head + text + "\"}"));
            server.Start();
            // A separate instance made through the non-public constructor, so the shared manager
            // and its connection are left alone.
            var ws = (OcrWebSocketManager)Activator.CreateInstance(typeof(OcrWebSocketManager), true);
            var pushes = new BlockingCollection<JObject>();
            ws.OnOcrDone += (ocrid, msg) => pushes.Add(msg);
            try
            {
                ws.Start("ws://127.0.0.1:" + server.Port);
                ws.Bind("7");
                JObject done;
                Assert.True(pushes.TryTake(out done, 10000), "no ocr_done push");
                Assert.Equal(text, (string)done["errorinfo"]);
            }
            finally
            {
                ws.Stop();
                server.Dispose();
            }
        }

        [Theory]
        [InlineData("{\"a\":1}{\"b\":2}", 2)]
        [InlineData("{\"a\":1}\n{\"b\":{\"c\":3}}\n", 2)]
        [InlineData("{\"s\":\"}{\"}", 1)]
        [InlineData("{\"s\":\"\\\"}\"}{\"b\":2}", 2)]
        [InlineData("{\"a\":1}{broken}", 1)]
        [InlineData("  ", -1)]
        public void ResultFileSplitsIntoItsObjects(string content, int count)
        {
            // A brace or an escaped quote inside a string does not split an object. An object that
            // can't be parsed is left out. Blank content gives null, not an empty list.
            List<JObject> list = OcrBatchProcessor.ParseJsonObjects(content);
            if (count < 0) Assert.Null(list);
            else Assert.Equal(count, list.Count);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{\"success\":true,\"ocrid\":\"5\"}")]
        public void ResultWithoutItemsGivesNothingToImport(string content)
        {
            // Both null and a result with no items give an empty string.
            Assert.Equal("", Http2Web.ReplacePhotoValue(content));
        }
    }
}
