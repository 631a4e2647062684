/*
 * Starts the game window for one account: it picks up the last signed-in account when none is
 * given, allows one window per account through a named mutex, runs a local proxy for the account's
 * slot and shows GameForm on a loader URL served by that proxy. The proxy calls Ticket for
 * sessions. Ticket limits repeated non-manual requests, asks a running launcher over the pipe or
 * else the web server directly, and answers in a four-line reply. The pending-ticket fields are
 * shared between Ticket calls and are only touched under the autoTries lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GameLauncher {

// ================= Entry =================
static class GameProgram
{
    /// <summary>
    /// Ticket from a non-auto request, held for one later auto request; pendingAt records when it
    /// was stored, and it is dropped once 100 seconds have passed.
    /// </summary>
    static string pendingTicket;
    static DateTime pendingAt;

    // Form hiện tại để điều khiển từ ngoài proxy
    internal static GameForm Form;

    [STAThread]
    static int Main(string[] argv)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Brand and theme accent are loaded first because logging, the mutex names and the forms
        // all use them.
        Brand brand = Brand.Load(AppPaths.InstallDir);
        Theme.Accent = brand.Accent;

        GameArgs a = GameArgs.Parse(argv);
        Log.Init(brand, "game-" + a.Slot);
        ServerProfile sp = ServerProfile.Load(AppPaths.InstallDir);
        // Trimming the trailing slash keeps later joins such as sp.Web plus an API path from
        // producing a double slash.
        if (a.Web != null) sp.Web = a.Web.TrimEnd('/');

        // With no account argument, ResumeLast fills a from launcher.json; if that fails, the
        // launcher is opened and the process exits with 1.
        if (a.Account.Length == 0)
        {
            if (!ResumeLast(brand, sp, a))
            {
                Log.W("mo Game.exe khong co phien dang nhap -> mo launcher");
                StartLauncher(null);
                return 1;
            }
            // ResumeLast tu chon tai khoan -> khoi tao lai log
            Log.Init(brand, "game-" + a.Slot);
            Log.W("mo Game.exe truc tiep -> vao thang " + a.Account);
        }

        // Gives the game process its own app ID, brand.Id plus ".game"; failure is ignored.
        try { Native.SetCurrentProcessExplicitAppUserModelID(brand.Id + ".game"); }
        catch (Exception) { }

        // mỗi slot một proxy/cache riêng, mỗi tài khoản một cửa sổ.
        // Mở lại đúng tài khoản đang chơi -> dựng cửa sổ sẵn có lên trên.
        bool created;
        // The mutex name is built from brand, server and account, so a second start for the same
        // account sees created as false; the mutex stays held until Application.Run returns.
        using (Mutex once = new Mutex(true, Ipc.GameMutex(brand, sp, a.Account), out created))
        {
            if (!created)
            {
                Log.W("tai khoan " + a.Account + " da co cua so game -> dua len truoc");
                string title = brand.Name + " — " + a.Account;
                int self = Process.GetCurrentProcess().Id;
                // Finds other processes of this executable by exact window title and raises them;
                // errors from processes that exited or cannot be read are skipped, then the
                // process exits with 2.
                foreach (Process p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
                {
                    try { if (p.Id != self && p.MainWindowTitle == title) Native.BringToFront(p.MainWindowHandle); }
                    catch (Exception) { }
                }
                return 2;
            }

            GameForm form = null;
            string host = AppPaths.SlotHost(a.Slot);
            string web = sp.Web;
            string cacheDir = AppPaths.CacheDir(brand, sp);
            Func<string, string> ticket = (string mode) => Ticket(brand, sp, a, mode);
            // form is still null when the proxy is built and is assigned later, so the close
            // callback checks it and uses BeginInvoke to run Close on the form's UI thread.
            LocalProxy proxy = new LocalProxy(host, web, cacheDir, ticket,
                delegate ()
                {
                    if (form != null && !form.IsDisposed)
                        form.BeginInvoke((MethodInvoker)delegate () { form.Close(); });
                });
            try
            {
                proxy.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không khởi động được: " + ex.Message, brand.Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }

            string origin = proxy.Origin;
            // Query values come from the args; libMd5 is built from the version, so Ver "5" gives
            // TankLib5.dat.
            string url = origin + "/TankLoader.swf"
                + "?rezbase=" + origin + "/"
                + "&version=" + a.Ver
                + "&fileListMd5=" + a.FileList
                + "&resConfigMd5=" + a.ResConfig
                + "&libMd5=TankLib" + a.Ver + ".dat"
                + "&userId=guest&accessToken=guest&sid=1&timestamp=0&passport=guest&cm=0";
            Log.W("mo game " + a.Account + " slot " + a.Slot + ": " + url);

            form = new GameForm(brand, a, url);
            // Published so Ticket can restart Flash in this window.
            Form = form;
            Application.Run(form);
            proxy.Stop();
            GC.KeepAlive(once);
        }
        return 0;
    }

    // ================= Cổng cấp-phiên =================
    static readonly List<DateTime> autoTries = new List<DateTime>();

    /// <summary>
    /// Returns a reply made by Reply; mode "manual" skips the rate limit, and mode "auto" first
    /// tries the stored pending ticket.
    /// </summary>
    static string Ticket(Brand brand, ServerProfile sp, GameArgs a, string mode)
    {
        // ve CU con tran o proxy: dung ngay, khong goi launcher nua
        if (mode == "auto")
        {
            lock (autoTries)
            {
                // A stored ticket is handed out once and then cleared; one older than 100 seconds
                // is discarded on the next line.
                if (pendingTicket != null && (DateTime.UtcNow - pendingAt).TotalSeconds < 100)
                {
                    string t = pendingTicket; pendingTicket = null;
                    Log.W("ve (auto): dung ve da xin truoc khi nap lai Flash");
                    return Reply("OK", a.Account, t);
                }
                pendingTicket = null;
            }
        }

        // chan vong lap reconnect
        if (mode != "manual")
        {
            lock (autoTries)
            {
                DateTime now = DateTime.UtcNow;
                // Allows at most 3 non-manual requests per 60 seconds: with calls at 0, 10 and 20
                // s, a call at 30 s is refused, while at 61 s the first call has aged out and the
                // request goes through.
                autoTries.RemoveAll(delegate (DateTime t) { return (now - t).TotalSeconds > 60; });
                if (autoTries.Count >= 3)
                    return Reply("ERR", a.Account, "Tự kết nối lại thất bại nhiều lần. Bấm Đăng nhập để thử lại.");
                autoTries.Add(now);
            }
        }

        bool hasLauncher = false;
        Mutex lm;
        // An existing launcher mutex means the launcher is running; the handle is closed right
        // away because only its presence matters.
        if (Mutex.TryOpenExisting(Ipc.LauncherMutex(brand, sp), out lm)) { hasLauncher = true; lm.Close(); }

        // pipe 1 luoc: qua launcher khi dang dang nhap, khong thi tu xin
        string resp = hasLauncher
            ? Ipc.Call(brand, sp, "TICKET\t" + a.Account + "\t" + a.Instance + "\t" + mode, 15000)
            : null;
        // A null pipe result, whether from no launcher or a failed call, falls back to asking the
        // server directly.
        if (resp == null)
        {
            resp = DirectTicket(brand, sp, a, mode);
            // Only the status field is logged, so the ticket itself never reaches the log.
            Log.W("ve (" + mode + ", khong qua launcher" + (hasLauncher ? ", pipe loi" : "") + "): " + resp.Split('\t')[0]);
        }
        else Log.W("ve (" + mode + "): " + resp.Split('\t')[0]);

        // Splitting into at most two parts keeps any tabs inside the ticket or message text.
        string[] p = resp.Split(new char[] { '\t' }, 2);
        if (p[0] == "OK" && p.Length == 2)
        {
            if (mode == "auto") return Reply("OK", a.Account, p[1]);
            // không phải auto: lưu ticket cho lần nạp lại Flash rồi khởi động lại Flash.
            lock (autoTries) { pendingTicket = p[1]; pendingAt = DateTime.UtcNow; }
            // For non-auto modes the ticket is stored instead of returned, Flash is restarted on
            // the UI thread, and this caller gets QUIT.
            GameForm f = Form;
            if (f != null && !f.IsDisposed)
                f.BeginInvoke((MethodInvoker)delegate () { f.RestartFlash(); });
            return Reply("QUIT", a.Account, "-");
        }
        if (p[0] == "QUIT") return Reply("QUIT", a.Account, "-");
        return Reply("ERR", a.Account, p.Length > 1 ? p[1] : "Không lấy được phiên vào game.");
    }

    static Dictionary<string, object> ReadState(Brand brand, ServerProfile sp)
    {
        return Json.ReadFile(Path.Combine(AppPaths.ServerDir(brand, sp), "launcher.json"));
    }

    /// <summary>
    /// An empty user means the account named by "last"; the first case-insensitive match is
    /// returned only if its decrypted token is non-empty, otherwise null.
    /// </summary>
    static Dictionary<string, object> FindAccount(Dictionary<string, object> st, string user, out string token)
    {
        token = "";
        if (st == null) return null;
        if (user.Length == 0) user = Json.Str(st, "last", "");
        foreach (object o in Json.Arr(st, "accounts"))
        {
            Dictionary<string, object> acc = o as Dictionary<string, object>;
            if (acc != null && string.Equals(Json.Str(acc, "user", ""), user, StringComparison.OrdinalIgnoreCase))
            {
                token = Crypto.Unprotect(Json.Str(acc, "token", ""));
                return token.Length > 0 ? acc : null;
            }
        }
        return null;
    }

    // Game.exe tự chọn lại đúng tài khoản trước đó và thông số Flash mới nhất.
    // Token được kiểm tra trên server, không hiển thị hoặc ghi log.
    static bool ResumeLast(Brand brand, ServerProfile sp, GameArgs a)
    {
        Dictionary<string, object> st = ReadState(brand, sp);
        string token;
        Dictionary<string, object> acc = FindAccount(st, "", out token);
        if (acc == null) return false;

        int slot = (int)Json.Num(acc, "slot", 0);
        Dictionary<string, object> cfg = Json.Obj(Json.Obj(st, "config"), "flash");
        // A stored slot of 0 or less, or no flash config, means there is nothing to resume.
        if (slot <= 0 || cfg == null) return false;

        try
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            form["token"] = token;
            // The server must confirm the stored token within 8 seconds; a refusal or any
            // exception leaves a unchanged and returns false.
            Dictionary<string, object> r = Http.PostForm(sp.Web + "/api/launcher/check", form, 8000);
            if (r == null || !Json.Bool(r, "ok", false))
            {
                Log.W("phien het han: " + Json.Str(r, "code", "?"));
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.W("khong kiem tra duoc phien: " + ex.Message);
            return false;
        }

        // Fields missing from the flash config keep their current values in a.
        a.Account = Json.Str(acc, "user", "");
        a.Slot = slot;
        a.Ver = Json.Str(cfg, "ver", a.Ver);
        a.FileList = Json.Str(cfg, "fileList", a.FileList);
        a.ResConfig = Json.Str(cfg, "resConfig", a.ResConfig);
        return a.Account.Length > 0;
    }

    static string DirectTicket(Brand brand, ServerProfile sp, GameArgs a, string mode)
    {
        // Returns "OK", "ERR" or "QUIT" followed by a tab and text, the same format Ticket parses
        // from the pipe; reconnect stops with QUIT when autoReconnect is set to false.
        Dictionary<string, object> st = ReadState(brand, sp);
        // tắt tự kết nối lại -> thoát
        if (mode == "reconnect" && !Json.Bool(st, "autoReconnect", true)) return "QUIT";
        string token;
        Dictionary<string, object> acc = FindAccount(st, a.Account, out token);
        if (acc == null)
        {
            StartLauncher(null);
            return "ERR\tChưa đăng nhập. Đăng nhập ở launcher rồi bấm Đăng nhập.";
        }
        try
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            form["token"] = token;
            form["instance"] = a.Instance;
            form["mode"] = mode;
            Dictionary<string, object> r = Http.PostForm(sp.Web + "/api/launcher/ticket", form, 12000);
            // A missing ticket field still gives "OK" with empty text.
            if (r != null && Json.Bool(r, "ok", false)) return "OK\t" + Json.Str(r, "ticket", "");
            string code = Json.Str(r, "code", "");
            if (code == "session_expired")
            {
                StartLauncher(null);
                return "ERR\tPhiên đăng nhập hết hạn. Đăng nhập lại ở launcher rồi bấm Đăng nhập.";
            }
            return "ERR\t" + Json.Str(r, "msg", "Không lấy được phiên vào game.");
        }
        catch (Exception ex)
        {
            return "ERR\t" + Http.Explain(ex);
        }
    }

    static string Reply(string kind, string acct, string text)
    {
        // Line breaks in text are flattened so the reply always has exactly four lines.
        return "BB1\n" + kind + "\n" + acct + "\n" + text.Replace("\n", " ").Replace("\r", "");
    }

    static void StartLauncher(string args)
    {
        try
        {
            string exe = Path.Combine(AppPaths.InstallDir, "Launcher.exe");
            // Nothing is started when Launcher.exe is absent, and start errors are ignored.
            if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe, args ?? "") { WorkingDirectory = AppPaths.InstallDir });
        }
        catch (Exception) { }
    }
}
}
