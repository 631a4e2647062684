/*
 * Runs a small HTTP server on the given local address that stands between the game and the remote
 * server. A background thread accepts connections and hands each one to the thread pool. Each
 * connection gets exactly one request read and one response written, then closes. Two special
 * paths are answered locally through the ticket and quit callbacks, and any other path under that
 * prefix gets a 404. Everything else is served from the disk cache when the entry exists, or
 * forwarded to `remote`. In text bodies, occurrences of `remote` are replaced with `Origin`, so
 * follow-up requests come back to this proxy; `Start` must run first for `Port` and `Origin` to be
 * meaningful.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GameLauncher
{
    // Cổng cục bộ nằm giữa trò chơi và máy chủ.
    //
    // Chuyển tiếp yêu cầu ĐÚNG BYTE như trò chơi gửi, thay địa chỉ máy chủ
    // trong các tệp văn bản bằng địa chỉ cổng cục bộ, và tự trả lời
    // /__bb/ticket, /__bb/quit.
    //
    // Bộ nhớ đệm tệp: câu trả lời 200 có Cache-Control chứa "immutable" được
    // ghi xuống đĩa, khoá theo SHA-1 của đường dẫn + truy vấn; lần sau đọc thẳng
    // từ đĩa. Ghi qua tệp tạm rồi đổi tên để hai lần khởi động không tự làm
    // hỏng nhau.
    internal sealed class LocalProxy
    {
        /// <summary>
        /// `Start` tries this port and the next 39 (47800–47839), so up to 40 instances can run
        /// side by side, each on its own port.
        /// </summary>
        public const int BasePort = 47800;
        private readonly string host;
        private readonly string remote;
        private readonly string cacheDir;
        /// <summary>
        /// Called with the `mode` query value (default "auto"); the returned string is sent back as
        /// a UTF-8 plain-text body.
        /// </summary>
        private readonly Func<string, string> ticket;
        private readonly Action quit;

        private TcpListener listener;
        /// <summary>
        /// Stays 0 until `Start` binds a port, and `Origin`, which `Rewrite` inserts into bodies,
        /// is built from it.
        /// </summary>
        public int Port;
        public string Origin { get { return "http://" + host + ":" + Port; } }

        public LocalProxy(string host, string remote, string cacheDir, Func<string, string> ticket, Action quit)
        {
            this.host = host;
            this.remote = remote.TrimEnd('/');
            this.cacheDir = cacheDir;
            this.ticket = ticket;
            this.quit = quit;
        }

        public void Start()
        {
            Exception last = null;
            for (int port = BasePort; port < BasePort + 40; port++)
            {
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Parse(host), port);
                    // With exclusive use, a port already bound by another instance fails here and
                    // the loop moves on to the next one.
                    l.ExclusiveAddressUse = true;
                    l.Start(64);
                    listener = l;
                    Port = port;
                    break;
                }
                catch (Exception e) { last = e; }
            }
            // Reached only when all 40 ports failed; the message carries the last bind error.
            if (listener == null) throw new IOException("không mở được cổng cục bộ: " + (last == null ? "?" : last.Message));

            Thread th = new Thread(AcceptLoop) { IsBackground = true, Name = "proxy-accept" };
            th.Start();
            Log.W("proxy " + Origin + " -> " + remote);
        }

        /// <summary>
        /// Stopping the listener makes the blocked `AcceptTcpClient` throw, which ends
        /// `AcceptLoop`; any exception here is swallowed.
        /// </summary>
        public void Stop() { try { listener.Stop(); } catch { } }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient c;
                // Any accept failure ends the loop for good; there is no retry.
                try { c = listener.AcceptTcpClient(); }
                catch { break; }
                ThreadPool.QueueUserWorkItem(param => Serve((TcpClient)param), c);
            }
        }

        private void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    c.NoDelay = true;
                    // A client that stalls while sending headers or body makes a read throw after
                    // 30 s; the catch below logs it and the connection closes.
                    c.ReceiveTimeout = 30000;
                    NetworkStream s = c.GetStream();
                    Request rq = ReadRequest(s);
                    // Null means the client closed early, the headers passed 64 KiB, or the
                    // request line was malformed; the connection closes with no response.
                    if (rq == null) return;
                    Handle(rq, s);
                }
                catch (Exception e) { Log.W("proxy loi: " + e.Message); }
            }
        }

        private sealed class Request
        {
            public string Method;
            public string Target;     // /path?query, ĐÚNG BYTE như trò chơi gửi — KHÔNG re-encode
            public string ContentType = "";
            public byte[] Body = new byte[0];
        }

        private static Request ReadRequest(Stream s)
        {
            MemoryStream head = new MemoryStream();
            // `w` holds the last four bytes read, so it equals CR LF CR LF exactly when the blank
            // line ending the headers arrives.
            uint w = 0;
            while (w != 0x0D0A0D0A)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                head.WriteByte((byte)b);
                if (head.Length > 65536) return null;
                w = (w << 8) | (uint)b;
            }
            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] rl = lines[0].Split(' ');
            // Only the method and target are used; the HTTP version is ignored.
            if (rl.Length < 2) return null;
            Request rq = new Request { Method = rl[0].ToUpperInvariant(), Target = rl[1] };
            int len = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                int k = lines[i].IndexOf(':');
                // Lines with no colon, or a colon in first position, are skipped; this covers the
                // request line and the trailing empty lines.
                if (k <= 0) continue;
                string name = lines[i].Substring(0, k).Trim().ToLowerInvariant();
                string value = lines[i].Substring(k + 1).Trim();
                // An unparseable Content-Length leaves `len` at 0, so no body is read.
                if (name == "content-length") int.TryParse(value, out len);
                else if (name == "content-type") rq.ContentType = value;
            }
            // một số trình khách gửi URL ĐẦY ĐỦ, không phải đường dẫn
            if (rq.Target.StartsWith("http://"))
            {
                int q = rq.Target.IndexOf('/', 7);
                rq.Target = (q < 0) ? "/" : rq.Target.Substring(q);
            }
            // A length of 8 MiB or more is not read, so `Body` stays empty. If the client closes
            // early, the unread tail of `Body` stays zero-filled.
            if (len > 0 && len < 8 * 1024 * 1024)
            {
                rq.Body = new byte[len];
                int got = 0;
                while (got < len)
                {
                    int r = s.Read(rq.Body, got, len - got);
                    if (r <= 0) break;
                    got += r;
                }
            }
            return rq;
        }

        private void Handle(Request rq, Stream outp)
        {
            string path = rq.Target, query = "";
            int q = path.IndexOf('?');
            // The bare path drives routing and `IsText`, while the full `Target`, query included,
            // is used for the cache key and for the upstream URL.
            if (q >= 0) { query = path.Substring(q + 1); path = path.Substring(0, q); }

            // ticket và quit trả lời THẲNG ở cổng cục bộ.
            if (path == "/__bb/ticket")
            {
                string mode = "auto";
                // If `mode=` appears more than once, the last one wins; the value is
                // percent-decoded.
                foreach (string kv in query.Split('&'))
                    if (kv.StartsWith("mode=")) mode = Uri.UnescapeDataString(kv.Substring(5));
                Send(outp, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ticket(mode)));
                return;
            }
            if (path == "/__bb/quit")
            {
                Send(outp, 200, "text/plain", Encoding.ASCII.GetBytes("OK"));
                // `quit` runs only after the "OK" reply has been written and flushed.
                quit();
                return;
            }
            if (path.StartsWith("/__bb/")) { Send(outp, 404, "text/plain", new byte[0]); return; }

            // — bộ nhớ đệm tệp —
            // CHỈ cho GET. Khoá = SHA-1 của đường dẫn + truy vấn, chia thư mục
            // con theo 2 ký tự đầu của khoá.
            bool isGet = rq.Method == "GET";
            // The key covers the query too, so URLs that differ only in their query are cached
            // separately.
            string key = isGet ? Crypto.Sha1(rq.Target) : null;
            // Entries are bucketed into subfolders named after the first two characters of the
            // key.
            string cfile = key != null ? Path.Combine(Path.Combine(cacheDir, key.Substring(0, 2)), key) : null;
            if (cfile != null && File.Exists(cfile))
            {
                try
                {
                    // The content type lives in a ".t" file beside the body; if that file is
                    // missing, the type falls back to octet-stream.
                    string ct = File.Exists(cfile + ".t") ? File.ReadAllText(cfile + ".t") : "application/octet-stream";
                    byte[] body = File.ReadAllBytes(cfile);
                    // Cached bytes are rewritten on every hit, so they always carry this
                    // instance's current `Origin`.
                    Send(outp, 200, ct, IsText(path, ct) ? Rewrite(body) : body);
                    return;
                }
                catch { /* đệm bể ⇒ đi hỏi máy chủ */ }
            }

            int status;
            string ctype;
            string cache = "";
            byte[] data;
            try
            {
                HttpWebRequest u = Http.Req(remote + rq.Target, rq.Method, 60000);
                u.KeepAlive = true;
                if (rq.Method == "POST" || rq.Method == "PUT")
                {
                    // Only POST and PUT bodies are forwarded; a body sent with any other method is
                    // dropped.
                    u.ContentType = rq.ContentType.Length > 0 ? rq.ContentType : "application/x-www-form-urlencoded";
                    u.ContentLength = rq.Body.Length;
                    using (var rs = u.GetRequestStream()) rs.Write(rq.Body, 0, rq.Body.Length);
                }
                HttpWebResponse r;
                try { r = (HttpWebResponse)u.GetResponse(); }
                catch (WebException we) { r = we.Response as HttpWebResponse; if (r == null) throw; }

                using (r)
                {
                    status = (int)r.StatusCode;
                    ctype = r.ContentType ?? "application/octet-stream";
                    cache = r.Headers["Cache-Control"] ?? "";
                    using (var mem = new MemoryStream())
                    using (var rs = r.GetResponseStream()) { rs.CopyTo(mem); data = mem.ToArray(); }
                }
            }
            catch (Exception e)
            {
                Log.W("upstream loi " + rq.Target + ": " + e.Message);
                Send(outp, 502, "text/plain", Encoding.UTF8.GetBytes("502"));
                return;
            }

            // Copies are stored as the server sent them and rewritten on each cache hit, because
            // the local address differs between slots and can differ between starts.
            byte[] raw = data;
            // `data` goes to the game, while `raw` keeps the server's original bytes for the
            // cache.
            if (IsText(path, ctype))
                data = Rewrite(data);

            // Storing needs all three conditions: a GET, status 200, and "immutable" somewhere in
            // Cache-Control (case-insensitive).
            if (cfile != null && status == 200 && cache.IndexOf("immutable", StringComparison.OrdinalIgnoreCase) >= 0)
                Store(cfile, ctype, raw);

            Send(outp, status, ctype, data);
        }

        private static bool IsText(string path, string ctype)
        {
            string p = path.ToLowerInvariant();
            // Extensions are checked first, so these files are rewritten even if the server labels
            // them as binary.
            if (p.EndsWith(".xml") || p.EndsWith(".cub") || p.EndsWith(".txt") || p.EndsWith(".html") || p.EndsWith(".json")) return true;
            string c = ctype.ToLowerInvariant();
            return c.StartsWith("text/") || c.Contains("xml") || c.Contains("json");
        }

        private byte[] Rewrite(byte[] data)
        {
            // The match is byte-exact, so only the same spelling and case as `remote` is replaced.
            byte[] needle = Encoding.ASCII.GetBytes(remote);
            if (IndexOf(data, needle, 0) < 0) return data;
            byte[] repl = Encoding.ASCII.GetBytes(Origin);
            MemoryStream outp = new MemoryStream(data.Length + 64);
            int from = 0, at;
            while ((at = IndexOf(data, needle, from)) >= 0)
            {
                outp.Write(data, from, at - from);
                outp.Write(repl, 0, repl.Length);
                from = at + needle.Length;
            }
            outp.Write(data, from, data.Length - from);
            return outp.ToArray();
        }

        private static int IndexOf(byte[] h, byte[] n, int from)
        {
            for (int i = from; i <= h.Length - n.Length; i++)
            {
                int j = 0;
                for (; j < n.Length && h[i + j] == n[j]; j++) ;
                if (j == n.Length) return i;
            }
            return -1;
        }

        private static void Store(string cfile, string ctype, byte[] data)
        {
            try
            {
                // An existing entry is never overwritten; the first writer wins.
                if (File.Exists(cfile)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(cfile));
                // A random suffix per call keeps concurrent writers from sharing a temp file.
                string tmp = "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                File.WriteAllText(cfile + ".t" + tmp, ctype);
                // The move throws if the target already exists (another writer got there first),
                // and the temp file is deleted. The type file is placed before the body because
                // lookups test for the body file.
                try { File.Move(cfile + ".t" + tmp, cfile + ".t"); } catch { File.Delete(cfile + ".t" + tmp); }
                File.WriteAllBytes(cfile + tmp, data);
                try { File.Move(cfile + tmp, cfile); } catch { File.Delete(cfile + tmp); }
            }
            catch (Exception e) { Log.W("cache ghi loi: " + e.Message); }
        }

        private static void Send(Stream s, int status, string ctype, byte[] body)
        {
            // The reason phrase is "OK" for 200 and "X" for every other status.
            string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "X") + "\r\n" +
                          "Content-Type: " + ctype + "\r\n" +
                          "Content-Length: " + body.Length + "\r\n" +
                          "Cache-Control: no-store\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            s.Write(hb, 0, hb.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }
    }
}
