// Stand-in for the game's web server, which can't be had here. It serves what Launcher.exe and
// Game.exe call and nothing more: the update manifest and files, the launcher API (login,
// register, check, logout, ticket), the register page and the game content. Accounts are seeded
// from users.json; accounts and sessions live in memory, so a restart expires every session.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using GameLauncher;

namespace Stubs
{
    public sealed class GameServer
    {
        private readonly HttpListener http = new HttpListener();
        private readonly string root;
        // ten (khong phan biet hoa thuong) -> { ten da luu, mat khau }
        private readonly Dictionary<string, string[]> users = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        /// <summary>
        /// root holds config.json, users.json, update/ and content/; web is the address to listen on.
        /// </summary>
        public GameServer(string root, string web)
        {
            this.root = root;
            http.Prefixes.Add(web.TrimEnd('/') + "/");
            Dictionary<string, object> seed = Json.ReadFile(Path.Combine(root, "users.json"));
            if (seed != null)
                foreach (KeyValuePair<string, object> kv in seed) users[kv.Key] = new[] { kv.Key, Convert.ToString(kv.Value) };
        }

        public static void Main(string[] argv)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string web = argv.Length > 0 ? argv[0] : ServerProfile.Load(Path.Combine(dir, "..")).Web;
            new GameServer(dir, web).Start();
            Console.WriteLine("may chu thu: " + web);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { http.Close(); }

        private void Serve(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath;
                if (c.Request.HttpMethod == "POST" && path.StartsWith("/api/launcher/"))
                {
                    string form = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    Send(c, 200, "application/json", Encoding.UTF8.GetBytes(Json.Write(Api(path.Substring(14), HttpUtility.ParseQueryString(form)))));
                }
                else if (path == "/launcher/manifest.json") Send(c, 200, "application/json", Encoding.UTF8.GetBytes(Json.Write(Manifest())));
                else if (path.StartsWith("/launcher/files/")) SendFile(c, Path.Combine(root, "update"), path.Substring(16), false);
                else if (path == "/register") Send(c, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(RegisterPage));
                else SendFile(c, Path.Combine(root, "content"), path.Substring(1), true);
            }
            catch (Exception ex) { Console.WriteLine("loi: " + ex.Message); }
            finally { c.Response.Close(); }
        }

        private Dictionary<string, object> Manifest()
        {
            string dir = Path.Combine(root, "update");
            List<object> files = new List<object>();
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                files.Add(new Dictionary<string, object>
                {
                    { "path", f.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                    { "size", new FileInfo(f).Length }, { "sha256", Crypto.Sha256File(f) },
                });
            // config.json is read at each request, so a raised epoch takes effect at once.
            return new Dictionary<string, object> { { "files", files }, { "config", Json.ReadFile(Path.Combine(root, "config.json")) } };
        }

        private Dictionary<string, object> Api(string op, NameValueCollection f)
        {
            string user = f["user"] ?? "", pass = f["pass"] ?? "", token = f["token"] ?? "";
            lock (users)
            {
                string[] u;
                switch (op)
                {
                    case "login":
                        if (!users.TryGetValue(user, out u) || u[1] != pass) return Refuse("bad_login", "Sai tên tài khoản hoặc mật khẩu.");
                        return SignIn(u[0]);
                    case "register":
                        if (!Regex.IsMatch(user, "^[A-Za-z0-9_]{4,20}$") || pass.Length < 6 || pass.Length > 32)
                            return Refuse("invalid", "Tên 4–20 ký tự (chữ, số, _), mật khẩu 6–32 ký tự.");
                        if (users.ContainsKey(user)) return Refuse("taken", "Tên tài khoản đã có người dùng.");
                        users[user] = new[] { user, pass };
                        return SignIn(user);
                    case "check":
                        return sessions.ContainsKey(token) ? Ok() : Expired();
                    case "logout":
                        sessions.Remove(token);
                        return Ok();
                    case "ticket":
                        if (!sessions.ContainsKey(token)) return Expired();
                        Dictionary<string, object> r = Ok();
                        r["ticket"] = Guid.NewGuid().ToString("N");
                        return r;
                }
            }
            return Refuse("unknown", "Lệnh không hỗ trợ.");
        }

        private Dictionary<string, object> SignIn(string user)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            sessions[token] = user;
            Dictionary<string, object> r = Ok();
            r["user"] = user;
            r["token"] = token;
            return r;
        }

        private static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        private static Dictionary<string, object> Expired() { return Refuse("session_expired", "Phiên đăng nhập đã hết hạn."); }
        private static Dictionary<string, object> Refuse(string code, string msg)
        {
            return new Dictionary<string, object> { { "ok", false }, { "code", code }, { "msg", msg } };
        }

        private static void SendFile(HttpListenerContext c, string dir, string rel, bool immutable)
        {
            string file = Path.GetFullPath(Path.Combine(dir, Uri.UnescapeDataString(rel)));
            if (!file.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                Send(c, 404, "text/plain", new byte[0]);
                return;
            }
            if (immutable) c.Response.AddHeader("Cache-Control", "public, max-age=31536000, immutable");
            Send(c, 200, MimeMapping.GetMimeMapping(file), File.ReadAllBytes(file));
        }

        private static void Send(HttpListenerContext c, int status, string type, byte[] body)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        private const string RegisterPage = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Tạo tài khoản</title></head><body>"
            + "<h1>Tạo tài khoản</h1><p>Tên 4–20 ký tự (chữ, số, _), mật khẩu 6–32 ký tự.</p>"
            + "<form method=\"post\" action=\"/api/launcher/register\">"
            + "<p><input name=\"user\" placeholder=\"Tên tài khoản\"></p><p><input name=\"pass\" type=\"password\" placeholder=\"Mật khẩu\"></p>"
            + "<p><button type=\"submit\">Tạo tài khoản</button></p></form></body></html>";
    }
}
