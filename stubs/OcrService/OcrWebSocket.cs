// Stand-in for the service's push channel ws://<host>:8282 (plain ws, no path, no sub-protocol, no
// authentication). Mono's HttpListener cannot accept WebSockets, so this is a TcpListener doing the RFC 6455
// handshake and framing by hand. Text frames carry JSON: the client sends bind / ping, the server answers
// bind_ack / pong and pushes ocr_done when a bound task finishes.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OcrService
{
    internal sealed class OcrWebSocket : IDisposable
    {
        private class Conn
        {
            public TcpClient Client;
            public Stream Stream;
            public readonly object SendLock = new object();
            public readonly HashSet<string> Bound = new HashSet<string>();
        }

        private readonly TcpListener _listener;
        private readonly Func<string, JObject> _finalMessage;
        private readonly List<Conn> _conns = new List<Conn>();
        private readonly object _lock = new object();
        private volatile bool _stopped;

        public int Port { get; private set; }

        /// <param name="finalMessage">the ocr_done message of a task that has already finished, or null</param>
        public OcrWebSocket(IPAddress address, int port, Func<string, JObject> finalMessage)
        {
            _listener = new TcpListener(address, port);
            _finalMessage = finalMessage;
        }

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "OcrWebSocket.accept" }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            try { _listener.Stop(); } catch { }
            foreach (var c in Snapshot()) Close(c);
        }

        /// <summary>True when some connection waits for this task.</summary>
        public bool IsBound(string ocrid)
        {
            lock (_lock) return _conns.Any(c => c.Bound.Contains(ocrid));
        }

        /// <summary>Sends the message to every connection bound to the task; they are unbound after it.</summary>
        public void Push(string ocrid, JObject message)
        {
            List<Conn> targets;
            lock (_lock)
            {
                targets = _conns.Where(c => c.Bound.Remove(ocrid)).ToList();
            }
            foreach (var c in targets) Send(c, message);
        }

        private List<Conn> Snapshot()
        {
            lock (_lock) return _conns.ToList();
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { return; } // stopped
                new Thread(() => Serve(client)) { IsBackground = true, Name = "OcrWebSocket.conn" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var c = new Conn { Client = client, Stream = client.GetStream() };
            try
            {
                if (!Handshake(c.Stream)) return;
                lock (_lock) _conns.Add(c);

                var message = new MemoryStream();
                while (!_stopped)
                {
                    bool fin;
                    int opcode;
                    byte[] payload;
                    if (!ReadFrame(c.Stream, out fin, out opcode, out payload)) break;

                    if (opcode == 0x8) // close: answer it and end
                    {
                        SendFrame(c, 0x8, payload.Take(2).ToArray());
                        break;
                    }
                    if (opcode == 0xA) continue;                                   // pong frame
                    if (opcode == 0x1 || opcode == 0x2) message.SetLength(0);
                    message.Write(payload, 0, payload.Length);
                    if (fin) OnText(c, Encoding.UTF8.GetString(message.ToArray()));
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_lock) _conns.Remove(c);
                Close(c);
            }
        }

        private void OnText(Conn c, string text)
        {
            JObject msg;
            try { msg = JObject.Parse(text); }
            catch (JsonException) { return; }

            string type = (string)msg["type"];
            if (type == "ping") Send(c, new JObject { ["type"] = "pong" });
            else if (type == "bind")
            {
                string ocrid = (string)msg["ocrid"] ?? "";
                Send(c, new JObject { ["type"] = "bind_ack", ["ocrid"] = ocrid });
                lock (_lock) c.Bound.Add(ocrid);
                // a task that finished while nobody listened is pushed at once (unless Push just did)
                JObject done = _finalMessage(ocrid);
                bool still = false;
                if (done != null) lock (_lock) still = c.Bound.Remove(ocrid);
                if (still) Send(c, done);
            }
        }

        /// <summary>Reads the HTTP upgrade request and answers 101 with Sec-WebSocket-Accept.</summary>
        private static bool Handshake(Stream s)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (s.Read(one, 0, 1) != 1 || head.Length > 16384) return false;
                head.Append((char)one[0]);
            }
            string key = null;
            foreach (string line in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
            }
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
            return true;
        }

        private static bool ReadExactly(Stream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        private static bool ReadFrame(Stream s, out bool fin, out int opcode, out byte[] payload)
        {
            fin = false; opcode = 0; payload = null;
            var h = new byte[8];
            if (!ReadExactly(s, h, 2)) return false;
            fin = (h[0] & 0x80) != 0;
            opcode = h[0] & 0x0F;
            bool masked = (h[1] & 0x80) != 0;
            long len = h[1] & 0x7F;
            if (len == 126)
            {
                if (!ReadExactly(s, h, 2)) return false;
                len = (h[0] << 8) | h[1];
            }
            else if (len == 127)
            {
                if (!ReadExactly(s, h, 8)) return false;
                len = 0;
                for (int i = 0; i < 8; i++) len = (len << 8) | h[i];
                if (len > 16 * 1024 * 1024) return false;
            }
            var mask = new byte[4];
            if (masked && !ReadExactly(s, mask, 4)) return false;
            payload = new byte[len];
            if (!ReadExactly(s, payload, (int)len)) return false;
            if (masked) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
            return true;
        }

        private static void Send(Conn c, JObject message)
        {
            SendFrame(c, 0x1, Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));
        }

        /// <summary>One unmasked final frame (server frames are never masked).</summary>
        private static void SendFrame(Conn c, int opcode, byte[] payload)
        {
            var f = new MemoryStream();
            f.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) f.WriteByte((byte)payload.Length);
            else if (payload.Length <= 0xFFFF)
            {
                f.WriteByte(126);
                f.WriteByte((byte)(payload.Length >> 8)); f.WriteByte((byte)payload.Length);
            }
            else
            {
                f.WriteByte(127);
                for (int i = 7; i >= 0; i--) f.WriteByte((byte)((long)payload.Length >> (8 * i)));
            }
            f.Write(payload, 0, payload.Length);
            byte[] frame = f.ToArray();
            try
            {
                lock (c.SendLock) { c.Stream.Write(frame, 0, frame.Length); c.Stream.Flush(); }
            }
            catch (Exception) { } // the reader side notices the broken connection
        }

        private static void Close(Conn c)
        {
            try { c.Client.Close(); } catch { }
        }
    }
}
