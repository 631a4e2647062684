/*
 * Runs a borderless launcher window that checks for updates, handles login and starts one game
 * process per logged-in account. When the window is first shown, UpdateWork runs on the thread
 * pool: it runs the Updater, applies the cache and settings epochs from the returned config,
 * checks the saved session token, and ends on the login page or the home page. Worker threads
 * reach the UI only through BeginInvoke. An account counts as logged in exactly when its Token is
 * non-empty. Started games are kept in the running dictionary, and every access to it takes a lock
 * on that dictionary. While games run, closing the window hides it to the tray, and HandlePipe
 * answers SHOW and TICKET lines from the game using the stored tokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GameLauncher
{
    /// <summary>
    /// Cửa sổ launcher: Cập nhật -> (Đăng nhập) -> Trang chính -> CHƠI.
    /// Nhiều tài khoản cùng lúc; mỗi tài khoản một cửa sổ game riêng (slot).
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Fixed client width; every page and header control is laid out from it.
        /// </summary>
        const int W = 380;
        /// <summary>
        /// Current client height, written only by SetHeight.
        /// </summary>
        int H = 300;

        readonly Brand brand;
        readonly ServerProfile server;
        readonly LauncherState state;

        // tai khoan -> dang chay
        readonly Dictionary<string, Process> running = new Dictionary<string, Process>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tray icon, shown only while some game process is alive or the window is hidden to the
        /// tray.
        /// </summary>
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Set only when the launcher itself decides to exit. OnClosing then stops hiding to the
        /// tray, and OnGameExit stops re-showing the window.
        /// </summary>
        bool quitting;

        Panel pStatus, pLogin, pHome;

        // --- Status
        TextLabel stText;
        /// <summary>
        /// Progress percent for the status bar; -1 means no known percent, drawn as a full, faded
        /// bar.
        /// </summary>
        int stPct = -1;
        /// <summary>
        /// When true, the status page paints no bar and shows the retry button instead.
        /// </summary>
        bool stFailed;
        FlatButton stRetry;

        // --- Login
        bool regMode;
        TextLabel lgTitle;
        FlowLayoutPanel lgSaved;
        InputBox lgUser, lgPass, lgPass2;
        TextLabel lgErr, lgSwitch;
        FlatButton lgGo, lgBack;

        // --- Home
        FlowLayoutPanel hmAccounts;
        FlatButton hmPlay, hmLogout, hmAdd;
        FlatButton btnSettings;
        TextLabel hmInfo;
        /// <summary>
        /// User name of the highlighted chip on the home page; Play and Logout act on this account.
        /// </summary>
        string selected = "";
        /// <summary>
        /// Message from the last failed Api call, read by callers right after Api returns null.
        /// </summary>
        string lastNetError = "";

        public LauncherForm(Brand brand, ServerProfile server, LauncherState state)
        {
            // Brand, server and state are shared with every page, and state.Save is called after
            // each change to accounts or epochs.
            this.brand = brand;
            this.server = server;
            this.state = state;

            // UserPaint with double buffering lets OnPaintBackground draw the whole header without
            // flicker; ResizeRedraw repaints it when SetHeight changes the size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            SetHeight(300);
            MaximizeBox = false;
            BackColor = Theme.Bg;
            Text = brand.Name;
            Icon = Ui.AppIcon();
            KeyPreview = true;

            // Nút tối thiểu / đóng (vẽ, không dùng ControlBox mặc định)
            var min = new WinButton(0) { Location = new Point(W - 92, 0) };
            // Both buttons are placed against the right edge of the fixed width W.
            var close = new WinButton(3) { Location = new Point(W - 46, 0) };
            min.Click += delegate { WindowState = FormWindowState.Minimized; };
            close.Click += delegate { Close(); };
            Controls.Add(min); Controls.Add(close);

            btnSettings = new FlatButton("Cài đặt", BtnKind.Ghost);
            btnSettings.SetBounds(W - 170, 6, 70, 28);
            btnSettings.FontSize = 9.5f;
            btnSettings.Click += delegate { ShowSettings(); };
            Controls.Add(btnSettings);

            // Kéo cửa sổ bằng vùng trống (paint-based form không có title bar riêng)
            pStatus = Page(); pLogin = Page(); pHome = Page();
            Panel[] pages = new Panel[] { pStatus, pLogin, pHome };
            foreach (Panel p in pages)
            {
                // Each page starts 40 px down, below the painted header. Its 420 px height fits
                // the tallest layout, the 460 px login form.
                p.SetBounds(0, 40, W, 420);
                p.Visible = false;
                Controls.Add(p);
                p.MouseDown += DragOnEmpty;
            }
            // Only clicks on the bare form or a bare page start a drag; clicks on child controls
            // do not reach this handler.
            MouseDown += DragOnEmpty;

            BuildStatus();
            BuildLogin();
            BuildHome();
            BuildTray();

            FormClosing += OnClosing;
            // StartUpdate is deferred to Shown so the window handle exists before the worker
            // thread calls BeginInvoke.
            Shown += delegate { StartUpdate(); };
        }

        void SetHeight(int h)
        {
            // Min and max size are cleared first because the previous call locked them to the old
            // size, which would block the new ClientSize. They are then locked to the new Size so
            // the user cannot resize the window. Example: the home page at 300 becomes 460 tall on
            // the login page, and both limits then equal the 460-high outer size.
            H = h;
            MinimumSize = new Size(0, 0);
            MaximumSize = new Size(0, 0);
            ClientSize = new Size(W, H);
            MinimumSize = MaximumSize = Size;
        }

        static Panel Page() { return new Panel { BackColor = Color.Transparent }; }

        void DragOnEmpty(object s, MouseEventArgs e)
        {
            // Only the left button starts a native window drag, since the form has no title bar.
            if (e.Button == MouseButtons.Left) Native.DragWindow(Handle);
        }

        protected override CreateParams CreateParams
        {
            // Adds bits to the window style and class style before the handle is created.
            get { var cp = base.CreateParams; cp.Style |= 0x00020000; cp.ClassStyle |= 0x00020000; return cp; }
        }

        // --- Vẽ nền + khung + header ---
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Paints the header: background, icon, brand name, a one-pixel border, and the server
            // address in the bottom-right corner. That corner moves as SetHeight changes Height.
            Graphics g = e.Graphics;
            using (var b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, ClientRectangle);
            Theme.Smooth(g);
            if (Icon != null) g.DrawIcon(Icon, new Rectangle(14, 10, 20, 20));
            using (Font f = Theme.Ui(10.5f, FontStyle.Bold))
            using (var b = new SolidBrush(Theme.Text)) g.DrawString(brand.Name, f, b, 40, 10);
            using (var pen = new Pen(Theme.Line)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

            // Máy chủ
            using (Font f = Theme.Ui(8f, FontStyle.Regular))
            using (var b = new SolidBrush(Theme.Muted))
            {
                // The label and separator are added only when Label is non-empty. With an empty
                // Label, only HostPort is drawn.
                string host = (server.Label.Length > 0 ? server.Label + " · " : "") + server.HostPort;
                SizeF s = g.MeasureString(host, f);
                g.DrawString(host, f, b, W - s.Width - 10, Height - s.Height - 6);
            }
        }

        void ShowPage(Panel p)
        {
            // Exactly one page is visible at a time.
            foreach (Panel x in new Panel[] { pStatus, pLogin, pHome }) x.Visible = (x == p);
            // Thanh cu (Cai dat) chi hien o trang chu & dang nhap, KHONG hien khi dang cap nhat
            btnSettings.Visible = p != pStatus;
            // Only the login page needs the taller 460 px window for its extra input rows.
            SetHeight(p == pLogin ? 460 : 300);
            Invalidate();
        }

        // ==================================================================
        // Trang cập nhật
        // ==================================================================
        void BuildStatus()
        {
            // The status text sits under the progress bar, and the retry button below it appears
            // only after Fail.
            stText = new TextLabel("");
            stText.SetBounds(20, 150, W - 40, 44);
            stText.Align = ContentAlignment.MiddleCenter;
            stText.Color = Theme.Muted; stText.FontSize = 10.5f;
            pStatus.Controls.Add(stText);

            stRetry = new FlatButton("Thử lại", BtnKind.Primary);
            stRetry.SetBounds(W / 2 - 60, 200, 120, 34);
            stRetry.Visible = false;
            stRetry.Click += delegate { StartUpdate(); };
            pStatus.Controls.Add(stRetry);

            // Draws the brand title and, unless the update failed, a rounded track with a fill
            // sized from stPct.
            pStatus.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Theme.Smooth(g);
                // logo
                using (Font f = Theme.Ui(18f, FontStyle.Bold))
                using (var b = new SolidBrush(Theme.Text))
                using (var f2 = new StringFormat { Alignment = StringAlignment.Center })
                    g.DrawString(brand.Name, f, b, new RectangleF(0, 50, W, 36), f2);

                if (!stFailed)
                {
                    Rectangle bar = new Rectangle(50, 120, W - 100, 6);
                    using (GraphicsPath p = Theme.Round(bar, 3))
                    using (var b = new SolidBrush(Theme.Panel)) g.FillPath(b, p);
                    int pct = stPct < 0 ? 100 : stPct;
                    // The fill is at least 6 px so its rounded ends stay visible at 0%. Example:
                    // the bar is 280 px wide (380 - 100), so 50% gives a 140 px fill and -1 gives
                    // the full 280 px.
                    Rectangle fill = new Rectangle(bar.X, bar.Y, Math.Max(6, bar.Width * pct / 100), bar.Height);
                    using (GraphicsPath p = Theme.Round(fill, 3))
                    using (var b = new LinearGradientBrush(bar, Theme.AccentDark, Theme.AccentLight, 0f))
                    using (var lo = new SolidBrush(Color.FromArgb(90, Theme.Accent)))
                    {
                        // A known percent gets the gradient; the unknown (-1) state gets a
                        // translucent solid accent.
                        if (stPct < 0) g.FillPath(lo, p); else g.FillPath(b, p);
                    }
                }
            };
        }

        void SetProgress(string text, int pct)
        {
            // Called from the Updater's worker thread through u.Progress, so the change is posted
            // to the UI thread. It also clears any earlier failure state.
            if (IsDisposed) return;
            BeginInvoke((MethodInvoker)delegate { stFailed = false; stPct = pct; stText.Text = text; stText.Color = Theme.Muted; stRetry.Visible = false; pStatus.Invalidate(); });
        }
        void Fail(string text)
        {
            // Puts the status page into its failed state: red text, no bar, and a visible retry
            // button. The work is posted because callers run on the worker thread.
            BeginInvoke((MethodInvoker)delegate { stFailed = true; stText.Text = text; stText.Color = Theme.Err; stRetry.Visible = true; pStatus.Invalidate(); });
        }

        void StartUpdate()
        {
            // Used on first show, by the retry button, and by the settings Repair button. Each
            // call restarts the whole update and session check.
            ShowPage(pStatus);
            stFailed = false; stRetry.Visible = false; pStatus.Invalidate();
            // The network work runs on the thread pool so the window stays responsive; UpdateWork
            // posts every UI change back.
            ThreadPool.QueueUserWorkItem(delegate { UpdateWork(); });
        }

        void UpdateWork()
        {
            // Only logs here; the Updater decides what to download.
            if (!File.Exists(AppPaths.FlashExe) && !File.Exists(Path.Combine(AppPaths.InstallDir, "Game.exe")))
            { /* thiếu tệp game -> luôn cần tải về */ Log.W("thieu tep game — se tai lai theo manifest"); }

            Updater u = new Updater(server);
            u.Progress = SetProgress;
            string err;
            Dictionary<string, object> cfg = u.Run(out err);

            // A null config means the update failed, with err holding the reason. The launcher
            // stays on the status page until the user retries.
            if (cfg == null)
            {
                Log.W("cap nhat loi: " + err);
                Fail(err);
                return; // ở lại launcher, bấm Thử lại tải lại manifest
            }

            // After the launcher replaced its own executable, it starts the new copy with
            // --updated and exits this one. quitting is set first so OnClosing does not cancel the
            // close into the tray.
            if (u.SelfReplaced)
            {
                Log.W("launcher da tu cap nhat -> khoi dong lai");
                BeginInvoke((MethodInvoker)delegate
                {
                    try { Process.Start(Application.ExecutablePath, "--updated"); } catch (Exception) { }
                    quitting = true;
                    Program.ReleaseMutex();
                    Application.Exit();
                });
                return;
            }

            // Epochs are applied and stored in state before the config is saved, so the next start
            // compares against the updated counters.
            ApplyEpochs(cfg, false);
            state.Config = cfg;
            state.Save();

            // Tệp game phải có thật (file có thể đã xoá thủ công mà không tải lại)
            if (!File.Exists(AppPaths.FlashExe) || !File.Exists(Path.Combine(AppPaths.InstallDir, "Game.exe")))
            { Fail("Thiếu tệp trò chơi (Game.exe / data\\player.exe). Bấm Thử lại để tải lại."); return; }

            SetProgress("Đang kiểm tra phiên đăng nhập…", 100);

            // Phiên sẵn có
            Account last = state.Find(state.Last);
            // Only the last-used account is verified with the server. A network failure (null) or
            // any code other than session_expired keeps the token, so GoHome(null) below still
            // picks that account as logged in.
            if (last != null && last.Token.Length > 0)
            {
                Dictionary<string, object> r = Api("check", "token", last.Token);
                if (r != null && Json.Bool(r, "ok", false))
                {
                    // GoHome needs the UI thread, so it is posted rather than called.
                    BeginInvoke((MethodInvoker)delegate { GoHome(last.User); });
                    return;
                }
                if (r != null && Json.Str(r, "code", "") == "session_expired")
                {
                    last.Token = "";
                    state.Save();
                }
            }
            BeginInvoke((MethodInvoker)delegate { GoHome(null); });
        }

        void ApplyEpochs(Dictionary<string, object> cfg, bool force)
        {
            // Missing keys read as 0, which never exceeds a stored epoch, so nothing is deleted
            // unless force is set.
            long cacheEpoch = Json.Num(cfg, "cacheEpoch", 0);
            long settingsEpoch = Json.Num(cfg, "settingsEpoch", 0);

            // Cache data is deleted when the server's counter is higher than the stored one, or
            // when force is set. The stored value only grows. Example: stored 3 and server 5
            // clears the cache and stores 5; force with server 2 and stored 5 clears it and keeps
            // 5.
            if (force || cacheEpoch > state.CacheEpoch)
            {
                // Uses -1 to show the unknown-progress bar while the delete runs.
                SetProgress("Đang xoá dữ liệu tạm cũ…", -1);
                DeleteDir(AppPaths.CacheDir(brand, server));
                Log.W("xoa cache (epoch " + state.CacheEpoch + " -> " + cacheEpoch + (force ? ", tay" : "") + ")");
                state.CacheEpoch = Math.Max(cacheEpoch, state.CacheEpoch);
            }
            // The same rule applies to the Flash data directories, tracked by their own counter.
            if (force || settingsEpoch > state.SettingsEpoch)
            {
                foreach (string d in AppPaths.FlashDataDirs()) DeleteDir(d);
                Log.W("xoa du lieu Flash (epoch " + state.SettingsEpoch + " -> " + settingsEpoch + (force ? ", tay" : "") + ")");
                state.SettingsEpoch = Math.Max(settingsEpoch, state.SettingsEpoch);
            }
        }

        static void DeleteDir(string d)
        {
            // Deletes the whole tree. Any failure is logged and swallowed, so the update or the
            // settings action goes on.
            try { if (Directory.Exists(d)) Directory.Delete(d, true); }
            catch (Exception ex) { Log.W("xoa " + d + " loi: " + ex.Message); }
        }

        // ==================================================================
        // Trang đăng nhập
        // ==================================================================
        void BuildLogin()
        {
            // Rows are stacked from y with fixed steps. lgErr starts at the same y as lgPass2, and
            // SetRegMode moves the rows below into place for each mode.
            int x = 30, y = 24;
            lgTitle = new TextLabel("ĐĂNG NHẬP");
            lgTitle.SetBounds(x, y, W - 60, 36);
            lgTitle.FontSize = 17f; lgTitle.Style = FontStyle.Bold; lgTitle.Color = Theme.Text;
            y += 44;

            lgSaved = new FlowLayoutPanel();
            lgSaved.SetBounds(x, y, W - 60, 34);
            lgSaved.BackColor = Color.Transparent;
            lgSaved.WrapContents = false; lgSaved.AutoScroll = false;
            y += 40;

            lgUser = new InputBox("Tên tài khoản", false);
            lgUser.SetBounds(x, y, W - 60, 44);
            y += 54;
            lgPass = new InputBox("Mật khẩu", true);
            lgPass.SetBounds(x, y, W - 60, 44);
            y += 54;
            lgPass2 = new InputBox("Nhập lại mật khẩu", true);
            lgPass2.SetBounds(x, y, W - 60, 44);

            lgErr = new TextLabel("");
            lgErr.SetBounds(x, y, W - 60, 40);
            lgErr.Color = Theme.Err; lgErr.FontSize = 9.5f;

            lgGo = new FlatButton("ĐĂNG NHẬP", BtnKind.Primary);
            lgGo.SetBounds(x, y + 48, W - 60, 46);
            lgGo.FontSize = 12f;

            lgSwitch = new TextLabel("Chưa có tài khoản? Tạo tài khoản");
            lgSwitch.SetBounds(x, y + 104, W - 60, 24);
            lgSwitch.Align = ContentAlignment.MiddleCenter;
            lgSwitch.Color = Theme.AccentLight;
            lgSwitch.Link = true;

            lgBack = new FlatButton("← Quay lại", BtnKind.Ghost);
            // The back button has a fixed position near the bottom, independent of the mode
            // layout.
            lgBack.SetBounds(x, 384, 110, 28);
            lgBack.FontSize = 9.5f;

            lgGo.Click += delegate { DoLogin(); };
            lgSwitch.Click += delegate { SetRegMode(!regMode); };
            // Back returns to the home page for the current selection; GoLogin shows it only when
            // some account is still logged in.
            lgBack.Click += delegate { GoHome(selected); };

            // Enter in any of the three fields submits, and SuppressKeyPress stops the key from
            // reaching the text box.
            foreach (InputBox b in new InputBox[] { lgUser, lgPass, lgPass2 })
                b.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoLogin(); } };

            pLogin.Controls.AddRange(new Control[] { lgTitle, lgSaved, lgUser, lgPass, lgPass2, lgErr, lgGo, lgSwitch, lgBack });
        }

        void SetRegMode(bool reg)
        {
            // Sets titles, the second password row and the positions of the rows below it for the
            // chosen mode.
            regMode = reg;
            lgTitle.Text = reg ? "TẠO TÀI KHOẢN" : "ĐĂNG NHẬP";
            lgGo.Text = reg ? "TẠO TÀI KHOẢN" : "ĐĂNG NHẬP";
            lgSwitch.Text = reg ? "Đã có tài khoản? Đăng nhập" : "Chưa có tài khoản? Tạo tài khoản";
            lgPass2.Visible = reg;
            lgPass2.Text = "";
            // dịch các thành phần phía dưới theo chế độ
            int baseY = lgPass2.Top + (reg ? 54 : 0);
            // baseY is the second password's top in login mode, or one 54 px row lower in register
            // mode. The error, button and link are placed 0, 44 and 100 px below baseY.
            lgErr.Top = baseY;
            lgGo.Top = baseY + 44;
            lgSwitch.Top = baseY + 100;

            lgErr.Text = reg ? "Tên 4–20 ký tự (chữ, số, _), mật khẩu 6–32 ký tự." : "";
            lgErr.Color = reg ? Theme.Muted : Theme.Err;

            // Choosing register mode opens the web registration page and then calls itself with
            // false. The form therefore returns to login mode before this method ends.
            if (reg)
            {
                // Chế độ tạo tài khoản: mở trang đăng ký trên web rồi quay lại chế độ đăng nhập.
                string url = brand.RegisterUrl.Length > 0 ? brand.RegisterUrl : server.Web.TrimEnd('/') + "/register";
                Ui.Open(url);
                SetRegMode(false);
                return;
            }
        }

        void GoLogin(string user, string message)
        {
            // Each visit to the login page starts in login mode with the saved-account row
            // rebuilt.
            SetRegMode(false);
            while (lgSaved.Controls.Count > 0) lgSaved.Controls[0].Dispose();
            // Chips are offered only for known accounts without a token; logged-in accounts
            // already appear on the home page.
            foreach (Account a in state.Accounts)
            {
                if (a.Token.Length > 0) continue; // tài khoản đang đăng nhập thì không cần
                // The loop variable is copied so each click handler keeps its own account.
                Account acc = a;
                FlatButton b = new FlatButton(a.User, BtnKind.Secondary);
                b.FontSize = 9f;
                // Chip width is the text width plus 30 px, capped at 170.
                using (Font f = Theme.Ui(9f, FontStyle.Bold))
                    b.Size = new Size(Math.Min(170, 30 + TextRenderer.MeasureText(a.User, f).Width), 30);
                b.Margin = new Padding(0, 0, 6, 0);
                b.Click += delegate { lgUser.Text = acc.User; lgPass.Text = ""; lgPass.Box.Focus(); };
                lgSaved.Controls.Add(b);
            }
            // The row is hidden when no logged-out account is saved.
            lgSaved.Visible = lgSaved.Controls.Count > 0;

            lgUser.Text = user ?? "";
            lgPass.Text = "";
            lgErr.Text = message ?? "";
            lgErr.Color = Theme.Err;
            // Back is offered only if someone is still logged in; otherwise GoHome would send the
            // user straight back here.
            lgBack.Visible = LoggedIn().Count > 0;
            ShowPage(pLogin);
            // With a prefilled user name, the cursor goes to the password field.
            if (lgUser.Text.Length > 0) lgPass.Box.Focus(); else lgUser.Box.Focus();
        }

        void DoLogin()
        {
            // The user name is trimmed and the password is used as typed; either one empty stops
            // before any request.
            string u = lgUser.Text.Trim(), p = lgPass.Text;
            if (u.Length == 0 || p.Length == 0) { lgErr.Color = Theme.Err; lgErr.Text = "Nhập tên tài khoản và mật khẩu."; return; }
            if (regMode && p != lgPass2.Text) { lgErr.Color = Theme.Err; lgErr.Text = "Hai lần nhập mật khẩu không khớp."; return; }

            // The button stays disabled until the response arrives, which stops double submits.
            lgGo.Enabled = false;
            lgErr.Color = Theme.Muted;
            lgErr.Text = regMode ? "Đang tạo tài khoản…" : "Đang đăng nhập…";
            // The mode is captured now so the request and the log use the mode in force at submit
            // time.
            bool reg = regMode;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Api blocks, so it runs on the thread pool, and the result is handled in a posted
                // delegate on the UI thread.
                Dictionary<string, object> r = Api(reg ? "register" : "login", "user", u, "pass", p);
                BeginInvoke((MethodInvoker)delegate
                {
                    lgGo.Enabled = true;
                    // A null result means the request itself failed, and lastNetError holds the
                    // explanation.
                    if (r == null) { lgErr.Color = Theme.Err; lgErr.Text = lastNetError; return; }
                    if (!Json.Bool(r, "ok", false)) { lgErr.Color = Theme.Err; lgErr.Text = Json.Str(r, "msg", "Đăng nhập thất bại."); return; }

                    // The user name returned by the server is preferred over the typed one when
                    // storing the account and its token.
                    Account acc = state.Upsert(Json.Str(r, "user", u), Json.Str(r, "token", ""));
                    Log.W((reg ? "tao tai khoan " : "dang nhap ") + acc.User + " (slot " + acc.Slot + ")");
                    GoHome(acc.User);
                });
            });
        }

        // ==================================================================
        // Trang chính
        // ==================================================================
        void BuildHome()
        {
            // The account chips go in a single non-wrapping row under the painted label.
            hmAccounts = new FlowLayoutPanel();
            hmAccounts.SetBounds(30, 44, W - 60, 36);
            hmAccounts.BackColor = Color.Transparent;
            hmAccounts.WrapContents = false;

            hmAdd = new FlatButton("+ Thêm tài khoản", BtnKind.Secondary);
            hmAdd.SetBounds(30, 90, 150, 30);
            hmAdd.FontSize = 9f;
            hmAdd.Click += delegate { GoLogin(null, null); };

            hmLogout = new FlatButton("Đăng xuất", BtnKind.Ghost);
            hmLogout.SetBounds(W - 30 - 90, 90, 90, 30);
            hmLogout.FontSize = 9f;
            hmLogout.Click += delegate { Logout(selected); };

            hmPlay = new FlatButton("CHƠI", BtnKind.Primary);
            hmPlay.SetBounds(30, 140, W - 60, 52);
            hmPlay.FontSize = 15f;
            hmPlay.Click += delegate { Play(); };

            hmInfo = new TextLabel("");
            hmInfo.SetBounds(30, 200, W - 60, 22);
            hmInfo.Color = Theme.Muted; hmInfo.FontSize = 9f;

            pHome.Controls.AddRange(new Control[] { hmAccounts, hmPlay, hmInfo, hmAdd, hmLogout });
            pHome.Paint += delegate(object s, PaintEventArgs e)
            {
                // "Tài khoản" nhãn nhỏ phía trên hàng chip
                Theme.Smooth(e.Graphics);
                using (Font f = Theme.Ui(9f, FontStyle.Bold))
                using (var b = new SolidBrush(Theme.Muted))
                    e.Graphics.DrawString("Tài khoản", f, b, 30, 20);
            };
        }

        List<Account> LoggedIn()
        {
            // A non-empty token is the only test for logged in, used by the home page, GoLogin and
            // GoHome.
            return state.Accounts.FindAll(delegate(Account a) { return a.Token.Length > 0; });
        }

        void GoHome(string user)
        {
            // With no logged-in account, the home page cannot be shown, so it falls back to login
            // prefilled with the last user.
            List<Account> live = LoggedIn();
            if (live.Count == 0) { GoLogin(state.Last, null); return; }

            // The selection falls back in order: the requested user, then the last user, then the
            // first logged-in account; each candidate must still hold a token.
            Account pick = user != null ? state.Find(user) : null;
            if (pick == null || pick.Token.Length == 0) pick = state.Find(state.Last);
            if (pick == null || pick.Token.Length == 0) pick = live[0];
            selected = pick.User;
            // The choice is saved as Last so the next start verifies this account's session.
            state.Last = pick.User;
            state.Save();

            // The chips are rebuilt before the page is shown, so the selection and running markers
            // are current.
            RefreshHome();
            ShowPage(pHome);
            hmPlay.Focus();
        }

        void RefreshHome()
        {
            // Disposing a chip also removes it from the row.
            while (hmAccounts.Controls.Count > 0) hmAccounts.Controls[0].Dispose();
            // One chip per logged-in account. A running game adds a dot prefix, and the selected
            // account uses the primary style.
            foreach (Account a in LoggedIn())
            {
                Account acc = a;
                bool isSel = string.Equals(a.User, selected, StringComparison.OrdinalIgnoreCase);
                bool isRun = IsRunning(a.User);
                FlatButton b = new FlatButton((isRun ? "● " : "") + a.User, isSel ? BtnKind.Primary : BtnKind.Secondary);
                b.FontSize = 9.5f;
                // Chip width is the text width plus 34 px, capped at 180.
                using (Font f = Theme.Ui(9.5f, FontStyle.Bold))
                    b.Size = new Size(Math.Min(180, 34 + TextRenderer.MeasureText(b.Text, f).Width), 34);
                b.Margin = new Padding(0, 0, 8, 0);
                // Clicking a chip changes the selection, saves it and redraws the row.
                b.Click += delegate { selected = acc.User; state.Last = acc.User; state.Save(); RefreshHome(); };
                hmAccounts.Controls.Add(b);
            }

            // The play button switches to a secondary "running" look when the selected account's
            // game is alive; clicking it then brings that window forward.
            bool running = IsRunning(selected);
            hmPlay.Text = running ? "ĐANG CHẠY" : "CHƠI";
            hmPlay.Kind = running ? BtnKind.Secondary : BtnKind.Primary;
            hmInfo.Text = running ? "Bấm để mở lại cửa sổ game của " + selected + "." : "Vào game bằng tài khoản " + selected + ".";
            hmPlay.Invalidate();
        }

        bool IsRunning(string user)
        {
            // The dictionary is locked because the other running checks and QuitAll also use it
            // under this lock.
            lock (running)
            {
                Process p;
                // A null user is looked up as an empty key.
                if (running.TryGetValue(user ?? "", out p))
                {
                    // If HasExited throws, the process is treated as exited. Exited entries are
                    // removed and disposed, so later lookups find only live processes.
                    try { if (!p.HasExited) return true; } catch (Exception) { }
                    running.Remove(user);
                    p.Dispose();
                }
                return false;
            }
        }

        void Play()
        {
            Account a = state.Find(selected);
            // A missing or logged-out account is sent to login prefilled with that name.
            if (a == null || a.Token.Length == 0) { GoLogin(selected, null); return; }

            // Đã mở -> kéo lên trước
            Process existing;
            lock (running) { running.TryGetValue(a.User, out existing); }
            // If the game is already running, its window is raised instead of starting a second
            // copy. Refresh updates MainWindowHandle first, and any failure is ignored.
            if (existing != null && IsRunning(a.User))
            {
                try { existing.Refresh(); Native.BringToFront(existing.MainWindowHandle); } catch (Exception) { }
                return;
            }

            string exe = Path.Combine(AppPaths.InstallDir, "Game.exe");
            // The game receives the account, its slot number and three values from the stored
            // Flash config. Each has a fallback used when the config lacks that key.
            string args =
                "--account " + Quote(a.User) +
                " --slot " + a.Slot +
                " --ver " + Quote(state.Flash("ver", "37")) +
                " --filelist " + Quote(state.Flash("fileList", "f7084949d9e7e2159da4e4a75cc14a37.xml")) +
                " --resconfig " + Quote(state.Flash("resConfig", "resConfig.cub"));

            try
            {
                var psi = new ProcessStartInfo(exe, args);
                // Runs Game.exe directly, with the install folder as working directory.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = AppPaths.InstallDir;
                Process proc = Process.Start(psi);
                // Exited fires only with EnableRaisingEvents set. The handler runs off the UI
                // thread, so OnGameExit is posted.
                proc.EnableRaisingEvents = true;
                proc.Exited += delegate { if (!IsDisposed) BeginInvoke((MethodInvoker)OnGameExit); };
                // The new process replaces any earlier entry for this user.
                lock (running) { running[a.User] = proc; }
                Log.W("mo Game.exe cho " + a.User + " (slot " + a.Slot + ")");
                // Launcher KHONG đóng: giữ mutex + pipe cho đăng nhập lại/ MSG vá.
            }
            catch (Exception ex)
            {
                // When the start fails, the error is shown and the home page is left unchanged.
                MessageBox.Show(this, "Không mở được trò chơi: " + ex.Message, brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            RefreshHome();
        }

        /// <summary>
        /// Embedded double quotes are removed before wrapping the value in quotes. A name
        /// containing a quote therefore cannot split into extra arguments.
        /// </summary>
        static string Quote(string s) { return "\"" + s.Replace("\"", "") + "\""; }

        // ==================================================================
        // Dong game -> trở về launcher
        // ==================================================================
        void OnGameExit()
        {
            // Redraws the chips so the exited game loses its dot. IsRunning also drops the dead
            // entry.
            RefreshHome();
            bool anyRunning = false;
            lock (running)
            {
                foreach (KeyValuePair<string, Process> kv in running)
                {
                    try { if (!kv.Value.HasExited) anyRunning = true; } catch (Exception) { }
                }
            }
            // Quay lại màn chính sau khi chơi xong (kể cả khi launcher đang ẩn dưới khay)
            if (!anyRunning && !quitting) ShowMe();
        }

        void Logout(string user)
        {
            // Unknown users are ignored.
            Account a = state.Find(user);
            if (a == null) return;
            // A running game is not stopped; the user only confirms logging out while it runs.
            if (IsRunning(user))
            {
                if (MessageBox.Show(this, "Game của " + user + " đang chạy. Vẫn đăng xuất?", brand.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // The token is cleared and saved locally before the server call, which runs in the
            // background with the captured old token and has its result ignored.
            string tok = a.Token;
            a.Token = "";
            state.Save();
            ThreadPool.QueueUserWorkItem(delegate { Api("logout", "token", tok); });
            Log.W("dang xuat " + user);
            // GoHome(null) selects another logged-in account or falls back to the login page.
            GoHome(null);
        }

        // ==================================================================
        // Cai dat
        // ==================================================================
        void ShowSettings()
        {
            // A modal borderless dialog, disposed when ShowDialog returns. Esc and the Close
            // button both close it.
            using (Form dlg = new Form())
            {
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(460, 330);
                dlg.BackColor = Theme.Panel;
                dlg.ShowInTaskbar = false;
                dlg.KeyPreview = true;
                dlg.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) dlg.Close(); };
                dlg.Paint += delegate(object s, PaintEventArgs e)
                {
                    Theme.Smooth(e.Graphics);
                    using (var pen = new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, dlg.Width - 1, dlg.Height - 1);
                    using (Font f = Theme.Ui(13f, FontStyle.Bold))
                    using (var b = new SolidBrush(Theme.Text)) e.Graphics.DrawString("CÀI ĐẶT", f, b, 24, 18);
                };
                dlg.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Native.DragWindow(dlg.Handle); };

                Tick auto = new Tick("Tự đăng nhập lại khi mất kết nối", state.AutoReconnect);
                auto.SetBounds(24, 64, 410, 28);
                // The setting is saved at once. HandlePipe reads it to answer reconnect requests.
                auto.Changed += delegate { state.AutoReconnect = auto.Checked; state.Save(); };

                TextLabel autoNote = new TextLabel("Tắt thì bị ngắt kết nối sẽ dừng ở màn Đăng nhập rút gọn.");
                autoNote.SetBounds(50, 92, 390, 20);
                autoNote.Color = Theme.Muted; autoNote.FontSize = 8.5f;

                FlatButton clear = new FlatButton("Xoá dữ liệu game", BtnKind.Secondary);
                clear.SetBounds(24, 132, 200, 38);
                FlatButton repair = new FlatButton("Sửa chữa", BtnKind.Secondary);
                repair.SetBounds(24 + 212, 132, 200, 38);

                TextLabel note = new TextLabel("Xoá dữ liệu: xoá tệp tạm và dữ liệu Flash của game (không đụng tài khoản). Sửa chữa: kiểm tra và tải lại tệp hỏng.");
                note.SetBounds(24, 178, 412, 48);
                note.Color = Theme.Muted; note.FontSize = 8.5f;

                // Shows the server address, the stored data version and both stored epoch
                // counters.
                TextLabel info = new TextLabel("Máy chủ " + server.HostPort + " · dữ liệu v" + state.Flash("ver", "?") + " · epoch " + state.CacheEpoch + "/" + state.SettingsEpoch);
                info.SetBounds(24, 232, 412, 20);
                info.Color = Theme.Muted; info.FontSize = 8.5f;

                FlatButton close = new FlatButton("Đóng", BtnKind.Primary);
                close.SetBounds(316, 272, 120, 38);
                close.Click += delegate { dlg.Close(); };

                clear.Click += delegate
                {
                    // Both data actions refuse to run while any game process is alive.
                    if (AnyRunning()) { MessageBox.Show(dlg, "Hãy thoát mọi cửa sổ game trước.", brand.Name); return; }
                    // Chấp nhận epoch hiện tại + xoá luôn
                    if (state.Config != null) ApplyEpochs(state.Config, true);
                    state.Save();
                    note.Text = "Đã xoá dữ liệu game. Lần vào sau sẽ tải lại tài nguyên.";
                    note.Color = Theme.Ok;
                };
                repair.Click += delegate
                {
                    if (AnyRunning()) { MessageBox.Show(dlg, "Hãy thoát mọi cửa sổ game trước.", brand.Name); return; }
                    // Repair closes the dialog and reruns the full update from the status page.
                    dlg.Close();
                    StartUpdate();
                };

                dlg.Controls.AddRange(new Control[] { auto, autoNote, clear, repair, note, info, close });
                dlg.ShowDialog(this);
            }
        }

        bool AnyRunning()
        {
            // Unlike IsRunning, this check leaves exited entries in the dictionary.
            lock (running)
            {
                foreach (KeyValuePair<string, Process> kv in running)
                {
                    try { if (!kv.Value.HasExited) return true; } catch (Exception) { }
                }
                return false;
            }
        }

        // ==================================================================
        // Khay + cửa sổ
        // ==================================================================
        void BuildTray()
        {
            // Falls back to the system application icon when the form has none.
            tray.Icon = Icon ?? SystemIcons.Application;
            tray.Text = brand.Name;
            ContextMenuStrip menu = new ContextMenuStrip();
            // The tray menu and a double-click both reopen the window; Exit goes through QuitAll's
            // confirmation.
            menu.Items.Add("Mở " + brand.Name, null, delegate { ShowMe(); });
            menu.Items.Add("Thoát", null, delegate { QuitAll(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowMe(); };
        }

        public void ShowMe()
        {
            if (IsDisposed) return;
            // Can be called from any thread: off the UI thread it re-posts itself and returns.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)ShowMe); return; }
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // The tray icon stays only while a game is running.
            tray.Visible = AnyRunning();
            Activate();
            Native.BringToFront(Handle);
        }

        void OnClosing(object s, FormClosingEventArgs e)
        {
            // Only a user close while games run is turned into hiding to the tray. Other close
            // reasons, and closes after quitting is set, go ahead.
            if (!quitting && AnyRunning() && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                tray.Visible = true;
                Hide();
                tray.ShowBalloonTip(2500, brand.Name, "Launcher vẫn chạy dưới khay để giữ đăng nhập cho game.", ToolTipIcon.Info);
                return;
            }
            tray.Visible = false;
        }

        void QuitAll()
        {
            // Asks once before killing every live game process. Answering No leaves the launcher
            // and all games running.
            if (AnyRunning())
            {
                ShowMe();
                if (MessageBox.Show(this, "Thoát launcher sẽ đóng cả các cửa sổ game. Tiếp tục?", brand.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                lock (running)
                {
                    foreach (KeyValuePair<string, Process> kv in running)
                    {
                        try { if (!kv.Value.HasExited) kv.Value.Kill(); } catch (Exception) { }
                    }
                }
            }
            // quitting lets OnClosing finish the close and stops OnGameExit from re-showing the
            // window.
            quitting = true;
            tray.Visible = false;
            Close();
        }

        // ==================================================================
        // HTTP
        // ==================================================================
        Dictionary<string, object> Api(string op, params string[] kv)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Arguments are read as key/value pairs, and an odd trailing key is ignored. Example:
            // ("token", t, "mode", m) gives a form with token=t and mode=m.
            for (int i = 0; i + 1 < kv.Length; i += 2) form[kv[i]] = kv[i + 1];
            try
            {
                // Posts to the web base plus /api/launcher/ and the operation name. The call
                // blocks, so callers use worker threads or the pipe caller's thread.
                return Http.PostForm(server.Web + "/api/launcher/" + op, form, 12000);
            }
            catch (Exception ex)
            {
                // Any exception becomes a null result, with a readable message left in
                // lastNetError for the caller.
                lastNetError = Http.Explain(ex);
                Log.W("api " + op + " loi: " + ex.Message);
                return null;
            }
        }

        // ==================================================================
        // Pipe (lenh tu game)
        // ==================================================================
        public string HandlePipe(string line)
        {
            // Lines are tab-separated. Replies are "OK", "OK" plus a tab and the ticket, "QUIT",
            // or "ERR" plus a tab and a message. The Api call runs on the caller's thread, and UI
            // work is posted through ShowMe and ShowLoginFor.
            if (line == null) return "ERR\t?";
            string[] p = line.Split('\t');
            if (p[0] == "SHOW") { ShowMe(); return "OK"; }

            // TICKET <user> <instance> <mode>   mode = start|reconnect
            if (p[0] != "TICKET" || p.Length < 4) return "ERR\tlệnh lạ";
            // A TICKET line needs at least four fields: command, user, instance and mode.
            string user = p[1], inst = p[2], mode = p[3];

            // Example: "TICKET", a user, "2" and "reconnect" with auto-reconnect off gets "QUIT"
            // without contacting the server.
            if (mode == "reconnect" && !state.AutoReconnect) return "QUIT";

            Account a = state.Find(user);
            // Without a local token, the window is brought up on the login page for that user, and
            // the game receives an error telling the player to log in there.
            if (a == null || a.Token.Length == 0)
            {
                ShowLoginFor(user, "Đăng nhập lại để tiếp tục chơi " + user + ".");
                return "ERR\tChưa đăng nhập ở launcher. Đăng nhập lại ở launcher rồi bấm Đăng nhập.";
            }

            Dictionary<string, object> r = Api("ticket", "token", a.Token, "instance", inst, "mode", mode);
            if (r == null) return "ERR\t" + lastNetError;
            // Success forwards the server's ticket to the game.
            if (Json.Bool(r, "ok", false)) return "OK\t" + Json.Str(r, "ticket", "");

            string code = Json.Str(r, "code", "");
            string msg = Json.Str(r, "msg", "Không lấy được phiên vào game.");
            Log.W("ve bi tu choi " + user + ": " + code);
            // An expired session clears and saves the token, then opens login for that user as
            // well as returning an error to the game.
            if (code == "session_expired")
            {
                a.Token = "";
                state.Save();
                ShowLoginFor(user, "Phiên đăng nhập của " + user + " đã hết hạn.");
                return "ERR\tPhiên đăng nhập hết hạn. Đăng nhập lại ở launcher rồi bấm Đăng nhập.";
            }
            return "ERR\t" + msg;
        }

        void ShowLoginFor(string user, string msg)
        {
            // Posts ShowMe and GoLogin to the UI thread because HandlePipe may run on another
            // thread.
            if (IsDisposed) return;
            BeginInvoke((MethodInvoker)delegate
            {
                ShowMe();
                GoLogin(user, msg);
            });
        }
    }
}
