using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GameLauncher
{
    // Trò chơi NGUYÊN VẸN, chạy trong sub-process riêng — nhưng KHÔNG có thanh
    // tiêu đề của Windows: thanh tiêu đề là của cửa sổ này, dán ÔM SÁT mép trò
    // chơi, kéo đi thì trò chơi đi theo.
    //
    // Nút: Thu nhỏ, Toàn màn hình, Đóng.
    // F11 bật/tắt toàn màn hình. Có xác nhận trước khi đóng.
    internal sealed class GameForm : Form
    {
        /// <summary>
        /// Height of the custom title bar; the bar control is created with exactly this height.
        /// </summary>
        private const int TitleH = 36;
        private const int Edge = 5;

        private readonly Brand brand;
        private readonly GameArgs args;
        private readonly string gameUrl;

        private readonly TitleBar bar;
        private readonly Panel host;                   // vùng chứa trò chơi
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();

        private Process proc;
        private IntPtr game = IntPtr.Zero;

        private bool fullscreen;
        private bool f11Down;
        private Rectangle restoreBounds;
        private FormWindowState restoreState;
        private string status = "Đang khởi động…";
        private int nudgeTicks;   // buộc Flash vẽ lại hoàn chỉnh rồi ngừng ép — xem NudgeGame

        public GameForm(Brand brand, GameArgs args, string gameUrl)
        {
            this.brand = brand;
            this.args = args;
            this.gameUrl = gameUrl;

            // OnPaint clears every pixel itself, so background erasing is skipped and drawing is
            // double-buffered to avoid flicker while moving.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            FormBorderStyle = FormBorderStyle.None;    // ← không thanh tiêu đề của Windows
            StartPosition = FormStartPosition.CenterScreen;
            // With the 5/0/5/5 padding and the 36 px bar, the game panel starts at 1270 × 739
            // (1280 − 10, 780 − 36 − 5).
            ClientSize = new Size(1280, 780);
            BackColor = Theme.Bg;
            Text = brand.Name + " — " + args.Account;
            Padding = new Padding(Edge, 0, Edge, Edge); // viền mỏng để bắt kéo giãn cửa sổ
            Icon = Ui.AppIcon();

            host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            // Math.Max keeps a longer countdown that is already running, such as the 40 set by
            // Embed. Starting from 5, the 100 ms tick reaches 1 after about 400 ms and nudges
            // once.
            host.Resize += (s, e) => { FitGame(); nudgeTicks = Math.Max(nudgeTicks, 5); };   // dựng lại ngay
            host.MouseDown += (s, e) => FocusGame();      // bấm vào thì trò chơi nhận phím
            host.Paint += PaintHost;

            bar = new TitleBar(this, brand, args.Account) { Dock = DockStyle.Top, Height = TitleH };

            // Order matters: docking lays out the last-added control first, so the bar claims the
            // top strip before the panel fills what is left.
            Controls.Add(host);
            Controls.Add(bar);

            // StartFlash blocks for up to 30 s while polling, so it runs off the UI thread.
            // Waiting for Shown ensures the handle exists before its BeginInvoke calls.
            Shown += (s, e) => ThreadPool.QueueUserWorkItem(a => StartFlash());
            // One 100 ms timer drives exit detection, F11 polling and the redraw countdown.
            tick.Interval = 100;
            tick.Tick += OnTick;
            tick.Start();
            // The player is killed so it never outlives this window. Errors are swallowed because
            // the process can exit between the check and Kill.
            FormClosing += (s, e) => { tick.Stop(); try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { } };
        }

        // — co giãn cửa sổ + chống che vùng screen ——————————————————————————————
        //
        // Phóng to: vì borderless, Windows TỰ phóng cửa sổ phủ cả vùng
        // taskbar. Phải KẸP vào WorkingArea — trừ thanh tác vụ. Nếu không thì
        // thanh tiêu đề của game nằm dưới taskbar, không thấy, không bấm được.
        public bool IsFullscreen { get { return fullscreen; } }

        // — màn hình chờ: logo + trạng thái, cho đến khi cửa sổ Flash được nhúng —
        private void PaintHost(object s, PaintEventArgs e)
        {
            // Once the player is embedded it covers the panel, so the splash is drawn only before
            // that.
            if (game != IntPtr.Zero) return;
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            Rectangle r = host.ClientRectangle;
            // A 64 px logo is centred horizontally with its top 70 px above the middle. The status
            // text starts 10 px below the middle.
            Theme.DrawLogo(g, new Rectangle(r.Width / 2 - 32, r.Height / 2 - 70, 64, 64), brand);
            using (Font f = Theme.Ui(11f, FontStyle.Regular))
            using (SolidBrush b = new SolidBrush(Theme.Muted))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
            {
                g.DrawString(status, f, b, new RectangleF(0f, r.Height / 2 + 10, r.Width, 60f), sf);
            }
        }

        private void SetStatus(string s)
        {
            // Callers run on pool threads, so the field write and repaint are marshalled to the UI
            // thread. BeginInvoke on a disposed form would throw.
            if (IsDisposed) return;
            BeginInvoke((MethodInvoker)(() => { status = s; host.Invalidate(); }));
        }

        // — chạy trình phát Flash, chờ cửa sổ chính của nó rồi nhúng vào —
        private void StartFlash()
        {
            if (!File.Exists(AppPaths.FlashExe))
            {
                SetStatus("Thiếu file data\\player.exe. Mở launcher và bấm Sửa chữa.");
                return;
            }
            try
            {
                // The URL goes as one quoted argument. Embedded quotes become %22 so they cannot
                // end the argument early, and a null URL gives an empty quoted argument.
                ProcessStartInfo psi = new ProcessStartInfo(AppPaths.FlashExe, "\"" + (gameUrl ?? "").Replace("\"", "%22") + "\"");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(AppPaths.FlashExe);
                proc = Process.Start(psi);
            }
            catch (Exception e)
            {
                SetStatus("Không mở được trò chơi: " + e.Message);
                return;
            }

            IntPtr h = IntPtr.Zero;
            // 300 polls × 100 ms gives the 30 s limit.
            for (int i = 0; i < 300; i++)              // tối đa 30 giây
            {
                if (proc.HasExited)
                {
                    SetStatus("Trò chơi tự đóng ngay khi mở.");
                    return;
                }
                // Process caches its window information; without Refresh a handle that appears
                // later would not be seen.
                proc.Refresh();
                h = proc.MainWindowHandle;
                if (h != IntPtr.Zero) break;
                Thread.Sleep(100);
            }
            if (h == IntPtr.Zero)
            {
                SetStatus("Không thấy cửa sổ trò chơi sau 30 giây.");
                return;
            }
            // Hidden before reparenting so the top-level player window does not flash on screen.
            Native.ShowWindow(h, 0);                   // SW_HIDE — ẩn cho tới khi nhúng xong
            // game is only assigned on the UI thread, which is the thread that reads it in OnTick
            // and PaintHost.
            BeginInvoke((MethodInvoker)(() => { game = h; Embed(); }));
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x20000;                   // WS_MINIMIZEBOX
                cp.ClassStyle |= 0x20000;              // CS_DROPSHADOW
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // client = toàn bộ cửa sổ ⇒ không có khung không-client.
            if (m.Msg == Native.WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                m.Result = IntPtr.Zero;
                return;
            }

            // WM_GETMINMAXINFO: kẹp vùng phóng to vào WorkingArea
            if (m.Msg == 0x0024) FixMaxBounds();

            // không vẽ khung không-client; WM_NCACTIVATE trả 1 để Windows không vẽ viền
            if (m.Msg == 0x0085) { m.Result = IntPtr.Zero; return; }    // WM_NCPAINT
            if (m.Msg == 0x0086) { m.Result = (IntPtr)1; return; }      // WM_NCACTIVATE

            base.WndProc(ref m);
        }

        // Phóng to chỉ trong vùng có thể dùng của màn hình — không đè lên thanh tác vụ.
        private void FixMaxBounds()
        {
            Screen s = Screen.FromHandle(Handle);
            Rectangle wa = s.WorkingArea;
            Rectangle b = s.Bounds;
            // MaximizedBounds is relative to the monitor's origin. For a 1920 × 1080 monitor at
            // (1920,0) with a 40 px bottom taskbar, the working area (1920,0,1920,1040) becomes
            // (0,0,1920,1040).
            MaximizedBounds = new Rectangle(wa.X - b.X, wa.Y - b.Y, wa.Width, wa.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // vẽ tay MỌI pixel ⇒ không còn Aero xám bên dưới để lộ qua khi move
            e.Graphics.Clear(Theme.Bg);
            // The 1 px border sits in the 5 px padding, which is removed in fullscreen.
            if (!fullscreen)
            {
                using (Pen pen = new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        // — nhúng cửa sổ Flash vào panel —————————————————————————————————————————

        private void Embed()
        {
            // The player can die between being found and being embedded; the form then closes.
            if (!Native.IsWindow(game)) { Close(); return; }

            int style = Native.GetWindowLong(game, Native.GWL_STYLE);
            style &= ~unchecked((int)0x80CF0000);      // WS_POPUP | WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
            // WS_CHILD makes the reparented player behave as a child of the panel rather than a
            // floating top-level window.
            style |= Native.WS_VISIBLE | Native.WS_CHILD;
            Native.SetWindowLong(game, Native.GWL_STYLE, style);

            int ex = Native.GetWindowLong(game, Native.GWL_EXSTYLE);
            // Removing WS_EX_APPWINDOW keeps the player off the taskbar.
            ex &= ~0x40301;                            // WS_EX_DLGMODALFRAME | WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE | WS_EX_APPWINDOW
            Native.SetWindowLong(game, Native.GWL_EXSTYLE, ex);

            Native.SetParent(game, host.Handle);
            // SWP_FRAMECHANGED makes Windows recalculate the removed frame, and SWP_SHOWWINDOW
            // undoes the earlier SW_HIDE.
            Native.SetWindowPos(game, IntPtr.Zero, 0, 0, host.ClientSize.Width, host.ClientSize.Height,
                0x64u);                                // SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW
            FitGame();
            // dựng lại NHIỀU lần cho đến khi Flash vẽ đủ khung.
            NudgeGame();
            // Starting from 40, the countdown nudges once more when it reaches 1, about 3.9 s
            // later.
            nudgeTicks = 40;
            FocusGame();
            Log.W("da nhung cua so Flash");
        }

        private void FitGame()
        {
            if (game != IntPtr.Zero && Native.IsWindow(game))
                Native.MoveWindow(game, 0, 0, host.ClientSize.Width, host.ClientSize.Height, true);
        }

        private void NudgeGame()
        {
            // BẮT Flash phải vẽ LẠI / TÍNH LẠI khung hình: co một điểm ảnh rồi
            // phóng lại về đúng kích thước ⇒ Flash dựng lại khung hình và vẽ vào đó.
            if (game == IntPtr.Zero || !Native.IsWindow(game)) return;
            int w = host.ClientSize.Width, h = host.ClientSize.Height;
            // Below 4 px there is no room for the shrink-by-one step.
            if (w < 4 || h < 4) return;
            // Two real size changes are needed; moving to the current size alone would not count
            // as a resize.
            Native.MoveWindow(game, 0, 0, w - 1, h, true);
            Native.MoveWindow(game, 0, 0, w, h, true);
        }

        private void FocusGame()
        {
            if (game == IntPtr.Zero || !Native.IsWindow(game)) return;
            uint pid;
            uint theirs = Native.GetWindowThreadProcessId(game, out pid);
            uint mine = Native.GetCurrentThreadId();
            // SetFocus works only for windows on the caller's input queue, so this thread is
            // attached briefly to the player's thread. Attaching a thread to itself fails, so that
            // case is skipped.
            bool attached = theirs != mine && Native.AttachThreadInput(mine, theirs, true);
            Native.SetFocus(game);
            if (attached) Native.AttachThreadInput(mine, theirs, false);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            FocusGame();
        }

        // Bỏ tiến trình Flash cũ và KHỞI ĐỘNG LẠI y như lần đầu.
        public void RestartFlash()
        {
            Log.W("nap lai Flash de dang nhap lai");
            // proc and game are cleared before the kill so that OnTick, which needs both, does not
            // close the form when the old player exits.
            Process old = proc;
            proc = null;
            game = IntPtr.Zero;
            status = "Đang kết nối lại…";
            host.Invalidate();
            // This blocks the UI thread for up to 3 s while the old player dies.
            try { if (old != null && !old.HasExited) { old.Kill(); old.WaitForExit(3000); } } catch { }
            ThreadPool.QueueUserWorkItem(a => StartFlash());
        }

        private void OnTick(object s, EventArgs e)
        {
            // trò chơi tự thoát ⇒ đóng theo
            Process p = proc;
            // Only an embedded player's exit closes the form; a failure before embedding leaves
            // its status message on screen.
            if (p != null && game != IntPtr.Zero && p.HasExited) { tick.Stop(); Close(); return; }

            // F11 chỉ bật/tắt toàn màn hình KHI cửa sổ này đang ở tiêu điểm.
            IntPtr fg = Native.GetForegroundWindow();
            // This counts the form itself or any window whose root is the form.
            bool focused = fg == Handle || Native.GetAncestor(fg, Native.GA_ROOT) == Handle;
            // The key is polled because keystrokes go to the player's thread, not to this form.
            // 0x8000 is the key-down bit.
            bool down = focused && (Native.GetAsyncKeyState(Native.VK_F11) & 0x8000) != 0;
            // Edge-triggered: one toggle per press, and holding F11 does not repeat it.
            if (down && !f11Down) ToggleFullscreen();
            f11Down = down;

            // Buộc Flash dựng lại khung vài lần sau khi nhúng hoặc đổi kích thước.
            if (nudgeTicks > 0)
            {
                nudgeTicks--;
                if (nudgeTicks == 180 || nudgeTicks == 140 || nudgeTicks == 90 ||
                    nudgeTicks == 40 || nudgeTicks == 1) NudgeGame();
            }
        }

        // F11 / nút: phủ kín màn hình, KHÔNG viền.
        // Bỏ thanh tiêu đề đi; mọi thứ còn lại y như cũ.
        public void ToggleFullscreen()
        {
            // Ẩn thanh tiêu đề ⇒ game phủ kín màn hình đang chứa cửa sổ.
            if (!fullscreen)
            {
                restoreState = WindowState;
                // While maximized, Bounds holds the maximized rectangle, so the normal rectangle
                // is taken from RestoreBounds.
                restoreBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                fullscreen = true;
                // The form must leave Maximized first, or the Bounds assignment below would not
                // move the window.
                WindowState = FormWindowState.Normal;     // borderless ⇒ tự đặt Bounds phủ màn hình
                bar.Visible = false;
                Padding = Padding.Empty;                  // ẩn viền lúc toàn màn hình
                // Screen bounds, not WorkingArea: fullscreen covers the taskbar too.
                Bounds = Screen.FromHandle(Handle).Bounds;
            }
            else
            {
                fullscreen = false;
                bar.Visible = true;
                Padding = new Padding(Edge, 0, Edge, Edge);
                Bounds = restoreBounds;
                // Bounds is restored before maximizing so the normal rectangle stays as the
                // restore size.
                if (restoreState == FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
            }
            bar.Invalidate();
            Invalidate();
            FitGame();
            FocusGame();
        }

        // phóng = TOÀN MÀN HÌNH, không phải WindowState.Maximized.
        public void ToggleMaximize()
        {
            ToggleFullscreen();
        }

        public void AskClose()
        {
            DialogResult r = MessageBox.Show(this,
                "Bạn có chắc muốn thoát game không?",
                brand.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Closing raises FormClosing, which kills the player.
            if (r == DialogResult.Yes) Close();
        }
    }

}
