/*
 * Draws the custom title strip docked at the top of `GameForm` and turns mouse input on it into
 * window actions. The four button rectangles are recomputed from the current size each time they
 * are hit-tested or painted, so a resize needs no extra bookkeeping. `hot` holds the hovered
 * button and drives the highlight. A press on empty space hands the drag to `Native.DragWindow`,
 * while double-clicks and button clicks call back into the form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GameLauncher
{
    // Thanh tiêu đề tự vẽ của cửa sổ trò chơi — nằm TRONG cửa sổ game, không
    // phải cửa sổ riêng: logo, tên, tài khoản và các nút thu nhỏ, phóng to,
    // toàn màn hình, đóng.
    internal sealed class TitleBar : Control
    {
        private readonly GameForm form;
        private readonly Brand brand;

        /// <summary>
        /// The index order here must match the cases in `OnMouseClick` and `DrawIcon`.
        /// </summary>
        private readonly Rectangle[] btn = new Rectangle[4];   // thu nhỏ, phóng to, toàn màn hình, đóng
        /// <summary>
        /// -1 means no button is hovered.
        /// </summary>
        private int hot = -1;
        private readonly string account;

        public TitleBar(GameForm f, Brand brand, string account)
        {
            this.form = f;
            this.brand = brand;
            this.account = account;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg2;
        }

        private void LayoutBtns()
        {
            // Four 46 px buttons sit flush right; at a width of 1280 they start at x = 1096, 1142,
            // 1188 and 1234.
            int bw = 46, h = Height, right = Width;
            int x = right - bw * 4;
            for (int i = 0; i < 4; i++) btn[i] = new Rectangle(x + i * bw, 0, bw, h);
        }

        private int HitBtn(Point p)
        {
            // Laying out on every hit test keeps the rectangles in line with the current `Width`,
            // even before the first paint.
            LayoutBtns();
            for (int i = 0; i < 4; i++) if (btn[i].Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitBtn(e.Location);
            // Repaints only when the hovered button changes.
            if (h != hot) { hot = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // kéo cửa sổ ⇒ nhường cho hệ thống
            if (e.Button == MouseButtons.Left && HitBtn(e.Location) < 0 && e.Clicks == 1)
            {
                Native.DragWindow(form.Handle);
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // `ToggleMaximize` just calls `ToggleFullscreen`, so a double-click, button 1 and
            // button 2 all toggle full screen.
            if (e.Button == MouseButtons.Left && HitBtn(e.Location) < 0) form.ToggleMaximize();
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            switch (HitBtn(e.Location))
            {
                // Minimizing relies on the `WS_MINIMIZEBOX` style that `GameForm` adds in
                // `CreateParams`.
                case 0: form.WindowState = FormWindowState.Minimized; break;
                case 1: form.ToggleMaximize(); break;
                case 2: form.ToggleFullscreen(); break;
                case 3: form.AskClose(); break;
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            g.Clear(Theme.Bg2);
            using (Pen line = new Pen(Theme.Line)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);

            // logo
            Theme.DrawLogo(g, new Rectangle(12, 8, 20, 20), brand);

            float x = 42;
            using (Font fb = Theme.Ui(10f, FontStyle.Bold)) using (SolidBrush t = new SolidBrush(Theme.Text))
            {
                // `x` advances by the measured name width plus a 6 px gap, so the account text
                // follows right after the name.
                g.DrawString(brand.Name, fb, t, x, 9); x += g.MeasureString(brand.Name, fb).Width + 6;
            }
            using (Font fr = Theme.Ui(9.5f, FontStyle.Regular)) using (SolidBrush t2 = new SolidBrush(Theme.AccentLight))
            {
                g.DrawString("· " + account, fr, t2, x, 10);
            }

            LayoutBtns();
            for (int i = 0; i < 4; i++)
            {
                Rectangle r = btn[i];
                if (i == hot)
                {
                    // Only the close button turns red on hover, with a white icon; the other
                    // buttons use the line colour.
                    using (SolidBrush b = new SolidBrush(i == 3 ? Color.FromArgb(200, 50, 60) : Theme.Line))
                        g.FillRectangle(b, r);
                }
                DrawIcon(g, i, r, (i == hot && i == 3) ? Color.White : Theme.Text);
            }
        }

        private void DrawIcon(Graphics g, int i, Rectangle r, Color c)
        {
            // Icons are drawn without anti-aliasing for crisp 1 px lines; only the close cross
            // switches it on, and the next call resets it.
            g.SmoothingMode = SmoothingMode.None;      // viền nét
            using (Pen pen = new Pen(c, 1f))
            {
                // Each icon is about 10 px across, centred in its button rectangle.
                int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                switch (i)
                {
                    case 0: g.DrawLine(pen, cx - 5, cy + 3, cx + 5, cy + 3); break;
                    case 1: g.DrawRectangle(pen, cx - 5, cy - 5, 10, 10); break;   // phóng to: khung vuông
                    case 2: // toàn màn hình: ngoặc góc
                        g.DrawLines(pen, new[] { new Point(cx - 5, cy - 2), new Point(cx - 5, cy - 5), new Point(cx - 2, cy - 5) });
                        g.DrawLines(pen, new[] { new Point(cx + 2, cy - 5), new Point(cx + 5, cy - 5), new Point(cx + 5, cy - 2) });
                        g.DrawLines(pen, new[] { new Point(cx + 5, cy + 2), new Point(cx + 5, cy + 5), new Point(cx + 2, cy + 5) });
                        g.DrawLines(pen, new[] { new Point(cx - 2, cy + 5), new Point(cx - 5, cy + 5), new Point(cx - 5, cy + 2) });
                        break;
                    case 3: g.SmoothingMode = SmoothingMode.AntiAlias; g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(pen, cx + 5, cy - 5, cx - 5, cy + 5); break;
                }
            }
        }
    }
}
