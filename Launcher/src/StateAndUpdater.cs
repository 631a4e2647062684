/*
 * Keeps the launcher's saved accounts and settings in launcher.json and brings the install
 * directory in line with a server manifest. LauncherState.Load fills the fields from disk. Upsert
 * and Save write them back through a temp file, with tokens passed through
 * Crypto.Protect/Unprotect. Updater.Run fetches the manifest, hashes local files to choose which
 * to fetch, downloads each one to a ".dl" file, verifies it and moves it into place. A file that
 * cannot be deleted is renamed to ".old" so that CleanOld can remove it on a later start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace GameLauncher
{
    // DU LIEU - luu launcher.json
    internal sealed class Account
    {
        /// <summary>
        /// Lookups match on this name ignoring case.
        /// </summary>
        public string User = "";
        /// <summary>
        /// Slot numbers start at 1; Load drops accounts whose slot is not positive.
        /// </summary>
        public int Slot = 1;
        /// <summary>
        /// Held as plain text in memory; only the copy written to disk goes through Crypto.Protect.
        /// </summary>
        public string Token = "";
    }

    internal sealed class LauncherState
    {
        /// <summary>
        /// Full path of launcher.json inside the directory given to the constructor.
        /// </summary>
        private readonly string file;
        /// <summary>
        /// Serializes Save so two callers cannot write the temp file at the same time.
        /// </summary>
        private readonly object gate = new object();
        public List<Account> Accounts = new List<Account>();
        public string Last = "";
        public bool AutoReconnect = true;
        public long CacheEpoch;
        public long SettingsEpoch;
        /// <summary>
        /// Stays null when the file has no "config" object; Save then omits the key.
        /// </summary>
        public Dictionary<string, object> Config;

        public LauncherState(string dir) { file = Path.Combine(dir, "launcher.json"); }

        public void Load()
        {
            // A null result means nothing could be read, so every field keeps its default.
            Dictionary<string, object> o = Json.ReadFile(file);
            if (o == null) return;
            Last = Json.Str(o, "last");
            AutoReconnect = Json.Bool(o, "autoReconnect", true);   // nhap may la BAT tu nhien
            CacheEpoch = Json.Num(o, "cacheEpoch", 0);
            SettingsEpoch = Json.Num(o, "settingsEpoch", 0);
            Config = Json.Obj(o, "config");
            // Entries that are not JSON objects are skipped, as are ones with an empty user or a
            // slot of zero or less.
            foreach (object raw in Json.Arr(o, "accounts"))
            {
                Dictionary<string, object> x = raw as Dictionary<string, object>;
                if (x == null) continue;
                Account a = new Account
                {
                    User = Json.Str(x, "user"),
                    Slot = (int)Json.Num(x, "slot"),
                    Token = Crypto.Unprotect(Json.Str(x, "token")),
                };
                if (a.User.Length > 0 && a.Slot > 0) Accounts.Add(a);
            }
        }

        public void Save()
        {
            lock (gate)
            {
                var list = new List<object>();
                foreach (Account a in Accounts)
                    list.Add(new Dictionary<string, object>
                    {
                        { "user", a.User }, { "slot", a.Slot },
                        { "token", Crypto.Protect(a.Token) },
                    });
                var o = new Dictionary<string, object>
                {
                    { "accounts", list }, { "last", Last }, { "autoReconnect", AutoReconnect },
                    { "cacheEpoch", CacheEpoch }, { "settingsEpoch", SettingsEpoch },
                };
                // Save writes Config back exactly as loaded, so keys this class does not know
                // survive a round trip.
                if (Config != null) o["config"] = Config;
                try
                {
                    string tmp = file + ".tmp";   // ghi ra tep tam roi doi ten - khong ghi do be file neu mat dien giua chung
                    File.WriteAllText(tmp, Json.Write(o), new UTF8Encoding(false));
                    // The old file is removed first because File.Move will not overwrite an
                    // existing target.
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(tmp, file);
                }
                catch (Exception ex) { Log.W("luu trang thai loi: " + ex.Message); }
            }
        }

        public Account Find(string user)
        {
            foreach (Account a in Accounts) if (string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        public Account Upsert(string user, string token)
        {
            // An existing account keeps its slot; only a new user gets one allocated.
            Account a = Find(user);
            if (a == null)
            {
                // Takes the lowest free slot; with slots 1 and 3 in use, the loop stops at 2.
                int slot = 1;
                while (Accounts.Exists(delegate(Account x) { return x.Slot == slot; })) slot++;
                a = new Account { User = user, Slot = slot };
                Accounts.Add(a);
            }
            a.User = user;     // giu nguyen hoa thuong cua may chu
            a.Token = token;
            // Makes this user the last one used and saves at once, so every upsert reaches disk.
            Last = user;
            Save();
            return a;
        }

        public string Flash(string key, string def)
        {
            // Looks the key up in the "flash" object under Config and returns def when it is not
            // found there.
            return Json.Str(Json.Obj(Config, "flash"), key, def);
        }
    }

    // DONG BO
    internal sealed class Updater
    {
        private readonly ServerProfile server;
        /// <summary>
        /// Called with a status text and a percent; -1 is passed while a check is running or when
        /// the total size is zero.
        /// </summary>
        public Action<string, int> Progress;
        /// <summary>
        /// Set only when a replaced file has the same full path as the running executable.
        /// </summary>
        public bool SelfReplaced;     // launcher vua tu thay minh (xong moi restart)

        public Updater(ServerProfile server) { this.server = server; }

        // don cac tep .old do lan cap nhat truoc de lai
        public static void CleanOld()
        {
            try
            {
                // Searches every subfolder, and a file that cannot be deleted is left for the next
                // run.
                foreach (string f in Directory.GetFiles(AppPaths.InstallDir, "*.old", SearchOption.AllDirectories))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        // tra ve null khi co loi (error), hoac bien ket noi moi
        public Dictionary<string, object> Run(out string error)
        {
            error = null;
            Dictionary<string, object> man;
            try
            {
                Report("Đang kiểm tra cập nhật…", -1);
                // Waits up to 10000 ms for the manifest; a network failure becomes the error text
                // through Http.Explain.
                man = Json.Parse(Http.Get(server.Web + "/launcher/manifest.json", 10000));
                if (man == null) { error = "Máy chủ trả dữ liệu cập nhật không đọc được."; return null; }
            }
            catch (Exception ex) { error = Http.Explain(ex); return null; }

            // giai doan 1: danh sach tep can doi qua
            var need = new List<Dictionary<string, object>>();
            long total = 0;
            object[] files = Json.Arr(man, "files");
            int n = 0;
            foreach (object raw in files)
            {
                n++;
                Dictionary<string, object> f = raw as Dictionary<string, object>;
                string rel = Json.Str(f, "path");
                // Paths that SafeRel rejects are silently skipped rather than failing the whole
                // update.
                if (!SafeRel(rel)) continue;
                if (rel.Equals("server.json", StringComparison.OrdinalIgnoreCase)) continue; // bien nhung ben khac
                string local = LocalPath(rel);
                // With no size in the manifest this is -1, so no local file can match and it is
                // always fetched, adding 0 to total.
                long size = Json.Num(f, "size", -1);
                // The length check runs first so the SHA-256 hash is computed only for files of
                // the right size.
                bool same = File.Exists(local) && new FileInfo(local).Length == size
                            && string.Equals(Crypto.Sha256File(local), Json.Str(f, "sha256"), StringComparison.OrdinalIgnoreCase);
                if (!same) { need.Add(f); total += Math.Max(0, size); }
                Report("Đang kiểm tra tệp " + n + "/" + files.Length + "…", files.Length == 0 ? 0 : (n * 100 / files.Length));
            }

            // giai doan 2: tai
            long done = 0;
            // Stops at the first failed download and returns null; files already moved into place
            // stay updated.
            foreach (Dictionary<string, object> f in need)
            {
                string rel = Json.Str(f, "path");
                try { Download(rel, Json.Str(f, "sha256"), ref done, total); }
                catch (Exception ex) { error = "Tải " + rel + " lỗi: " + (ex is WebException ? Http.Explain(ex) : ex.Message); return null; }
            }
            if (need.Count > 0) Log.W("da cap nhat " + need.Count + " tep");

            Dictionary<string, object> cfg = Json.Obj(man, "config");
            // On success the result is never null, even when the manifest has no config.
            return cfg ?? new Dictionary<string, object>();
        }

        private static bool SafeRel(string rel)
        {
            // Rejects empty paths, any "..", a leading slash or backslash, and any colon, since a
            // colon would allow a drive letter.
            if (rel.Length == 0) return false;
            if (rel.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            if (rel.StartsWith("/") || rel.StartsWith("\\") || rel.IndexOf(':') >= 0) return false;
            return true;
        }

        /// <summary>
        /// Manifest paths use forward slashes; they become backslashes under InstallDir.
        /// </summary>
        private static string LocalPath(string rel) { return Path.Combine(AppPaths.InstallDir, rel.Replace('/', '\\')); }

        private void Download(string rel, string sha, ref long done, long total)
        {
            string local = LocalPath(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            string tmp = local + ".dl";
            var url = new StringBuilder(server.Web + "/launcher/files");
            // Each segment is escaped separately so the slashes stay separators; "data/my
            // file.pak" becomes ".../launcher/files/data/my%20file.pak".
            foreach (string seg in rel.Split('/')) url.Append('/').Append(Uri.EscapeDataString(seg));

            HttpWebRequest req = Http.Req(url.ToString(), "GET", 30000);
            using (WebResponse res = req.GetResponse())
            using (Stream s = res.GetResponseStream())
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[65536];
                int read;
                while ((read = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, read);
                    // done is shared across all files, so the percent covers the whole update; 512
                    // KB done of 2048 KB reports 25.
                    done += read;
                    Report("Đang tải " + rel + "  (" + (done / 1024) + " / " + (total / 1024) + " KB)",
                           total > 0 ? (int)Math.Min(100, done * 100 / total) : -1);
                }
            }
            // The hash is checked only after the stream is closed, and a bad download never
            // replaces the existing file.
            if (!string.Equals(Crypto.Sha256File(tmp), sha, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                throw new IOException("tệp tải về bị hỏng (sai mã kiểm tra)");
            }

            bool self = string.Equals(Path.GetFullPath(local), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
            if (File.Exists(local))
            {
                // Deleting fails on a locked file such as the running launcher, which can still be
                // renamed aside.
                try { File.Delete(local); }
                catch (Exception)
                {
                    string old = local + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(local, old);   // tep dang chay: doi ten roi thay sau
                }
            }
            File.Move(tmp, local);
            // Lets the caller restart the launcher once the update has finished.
            if (self) SelfReplaced = true;
        }

        private void Report(string s, int pct) { if (Progress != null) Progress(s, pct); }
    }
}
