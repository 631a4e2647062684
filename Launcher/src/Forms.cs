/*
 * Draws a set of owner-painted WinForms controls, each with its own colours and shapes from Theme:
 * a four-style button, a rounded text field that wraps a real TextBox, a checkbox, a text label
 * and title-bar window buttons. Each control turns on user paint and double buffering, keeps a
 * little hover, press or focus state, and calls Invalidate when that state changes so OnPaint
 * redraws from it. Ui holds two helpers that catch their own errors, one to open a URL through the
 * shell and one to load the executable's icon.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;

namespace GameLauncher
{
    // NUT BAM - 4 kieu
    internal sealed class FlatButton : Control
    {
        /// <summary>
        /// Assigning Kind after the button is shown does not repaint it; the new style appears on
        /// the next Invalidate.
        /// </summary>
        public BtnKind Kind = BtnKind.Secondary;
        public float FontSize = 10.5f;
        /// <summary>
        /// hot follows the pointer over the control and down follows a held mouse button; OnPaint
        /// reads both to pick the fill.
        /// </summary>
        private bool hot, down;

        public FlatButton(string text, BtnKind kind)
        {
            Text = text;
            Kind = kind;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(140, 40);
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Clearing down as well as hot means dragging out while pressed does not leave the button
        /// drawn pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hot = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // Below 4 pixels the six-pixel rounded path would have no room, so nothing is drawn.
            if (Width < 4 || Height < 4) return;
            // One pixel less than the control on each axis, so the outline pen stays inside the
            // client area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color textColor = Theme.Text;
            using (GraphicsPath p = Theme.Round(r, 6))
            {
                // Disabled wins over every Kind, so a disabled Primary or Danger button looks the
                // same as any other disabled button.
                if (!Enabled)
                {
                    using (SolidBrush b = new SolidBrush(Theme.Panel)) g.FillPath(b, p);
                    textColor = Theme.Muted;
                }
                else if (Kind == BtnKind.Primary)
                {
                    // Vang/cam
                    Color top = down ? Theme.AccentDark : hot ? Theme.AccentLight : Theme.Accent;
                    // A vertical gradient from a lighter shade (15% mixed with white) down to the
                    // state colour; the state colour is chosen as pressed, then hovered, then
                    // normal.
                    using (LinearGradientBrush b = new LinearGradientBrush(r, Theme.Mix(top, Color.White, .15f), top, 90f))
                        g.FillPath(b, p);
                    textColor = Color.FromArgb(28, 16, 2);
                }
                else if (Kind == BtnKind.Danger)
                {
                    // Danger has no pressed look, only normal and hovered fills with a fixed
                    // border.
                    using (SolidBrush b = new SolidBrush(hot ? Color.FromArgb(90, 34, 34) : Color.FromArgb(60, 28, 30))) g.FillPath(b, p);
                    using (Pen pen = new Pen(Color.FromArgb(140, 60, 60))) g.DrawPath(pen, p);
                }
                else if (Kind == BtnKind.Ghost)
                {
                    // Ghost fills only while hovered, so it is transparent at rest.
                    if (hot) using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 255, 255, 255))) g.FillPath(b, p);
                    textColor = hot ? Theme.Text : Theme.Muted;
                }
                else
                {
                    // Secondary and any other Kind value: the fill darkens or lightens for pressed
                    // and hovered, with a Theme.Line border.
                    using (SolidBrush b = new SolidBrush(down ? Theme.Field : hot ? Theme.Line : Theme.Panel)) g.FillPath(b, p);
                    using (Pen pen = new Pen(Theme.Line)) g.DrawPath(pen, p);
                }
            }
            // The font is created and disposed on every paint, so a change to FontSize shows on
            // the next repaint.
            using (Font f = Theme.Ui(FontSize, FontStyle.Bold))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush tb = new SolidBrush(textColor))
                g.DrawString(Text, f, tb, new RectangleF(0, 0, Width, Height), sf);
        }
    }

    // O NHAP LIEU - bao quanh TextBox that
    internal sealed class InputBox : Control
    {
        /// <summary>
        /// The real edit control; the outer control only paints the rounded frame around it.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        public string Hint = "";
        private bool focused;

        public InputBox(string hint, bool password)
        {
            Hint = hint;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(320, 42);
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = Theme.Field;
            Box.ForeColor = Theme.Text;
            Box.Font = Theme.Ui(11f);
            Box.UseSystemPasswordChar = password;
            // Focus lives on the inner TextBox, so the outer control tracks it here to switch the
            // border to the accent colour.
            Box.GotFocus += delegate { focused = true; Invalidate(); };
            Box.LostFocus += delegate { focused = false; Invalidate(); };
            Box.TextChanged += delegate { Invalidate(); };
            Controls.Add(Box);
            Cursor = Cursors.IBeam;
            // A click in the padding around the TextBox moves focus into it.
            MouseDown += delegate { Box.Focus(); };
        }

        /// <summary>
        /// Text goes straight to the inner TextBox, so reading and writing it bypass the Control's
        /// own text.
        /// </summary>
        public override string Text { get { return Box.Text; } set { Box.Text = value; } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Leaves 14 pixels on each side; with the default 320x42 size the TextBox is 292 wide
            // and centred vertically.
            Box.Width = Width - 28;
            Box.Location = new Point(14, (Height - Box.Height) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = Theme.Round(r, 6))
            {
                using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillPath(b, p);
                // The focused border is both accent coloured and thicker (1.6 instead of 1).
                using (Pen pen = new Pen(focused ? Theme.Accent : Theme.Line, focused ? 1.6f : 1f))
                    g.DrawPath(pen, p);
            }
        }

        // hint chu mo trong o
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The Hint is sent again whenever the inner TextBox's handle is created, because state
            // set through a window message goes away when the handle is recreated.
            Box.HandleCreated += delegate { SendMessage(Box.Handle, 0x1501, (IntPtr)1, Hint); };
            // If the inner handle already exists, the HandleCreated event will not fire for it, so
            // the Hint is sent now.
            if (Box.IsHandleCreated) SendMessage(Box.Handle, 0x1501, (IntPtr)1, Hint);
        }
    }

    // CHECKBOX tu toa
    internal sealed class Tick : Control
    {
        private bool on;
        public event EventHandler Changed;
        public Tick(string text, bool value)
        {
            Text = text;
            on = value;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(260, 26);
        }
        public bool Checked
        {
            get { return on; }
            // Changed fires only on a real change; setting the same value neither repaints nor
            // raises the event.
            set { if (on != value) { on = value; Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty); } }
        }
        /// <summary>
        /// Toggling goes through the Checked setter, so a click raises Changed.
        /// </summary>
        protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // An 18x18 box centred vertically, one pixel in from the left edge.
            Rectangle box = new Rectangle(1, (Height - 18) / 2, 18, 18);
            using (GraphicsPath p = Theme.Round(box, 4))
            {
                using (SolidBrush b = new SolidBrush(on ? Theme.Accent : Theme.Field)) g.FillPath(b, p);
                using (Pen pen = new Pen(on ? Theme.Accent : Theme.Line)) g.DrawPath(pen, p);
            }
            if (on)
                using (Pen pen = new Pen(Color.FromArgb(28, 16, 2), 2.2f))
                    g.DrawLines(pen, new[] { new Point(box.X + 4, box.Y + 9), new Point(box.X + 8, box.Y + 13), new Point(box.X + 14, box.Y + 5) });
            using (Font f = Theme.Ui(10f))
            using (SolidBrush b = new SolidBrush(Theme.Text))
                g.DrawString(Text, f, b, 26f, (Height - f.GetHeight(g)) / 2f);
        }
    }

    // NHAN CHU VE TU TOA
    internal sealed class TextLabel : Control
    {
        public FontStyle Style = FontStyle.Regular;
        public Color Color = Theme.Text;
        public float FontSize = 10f;
        public ContentAlignment Align = ContentAlignment.MiddleLeft;
        /// <summary>
        /// When set, the text is drawn underlined and the cursor becomes a hand on hover.
        /// </summary>
        public bool Link;
        public TextLabel(string text)
        {
            Text = text;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(300, 22);
        }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnMouseEnter(EventArgs e)
        {
            if (Link) { Cursor = Cursors.Hand; Invalidate(); }
            base.OnMouseEnter(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            using (Font f = Theme.Ui(FontSize, Link ? Style | FontStyle.Underline : Style))
            using (SolidBrush b = new SolidBrush(Color))
            using (StringFormat sf = new StringFormat
            {
                Alignment = Align == ContentAlignment.MiddleCenter ? StringAlignment.Center
                            : Align == ContentAlignment.MiddleRight ? StringAlignment.Far : StringAlignment.Near,
                LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord })
                g.DrawString(Text, f, b, new RectangleF(0, 0, Width, Height), sf);
        }
    }

    // NUT PHONG TO/THU NHO/DONG
    internal sealed class WinButton : Control
    {
        public int Kind; // 0 thu nho 1 phong to 2 thu nho-vao-khay 3 dong
        /// <summary>
        /// Asked at paint time to choose between the single square and the overlapped squares; when
        /// null, Kind 1 always draws the single square.
        /// </summary>
        public Func<bool> IsMaximized;
        private bool hot;
        public WinButton(int kind)
        {
            Kind = kind;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(46, 36);
        }
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (hot)
                using (SolidBrush b = new SolidBrush(Kind == 3 ? Color.FromArgb(200, 50, 60) : Color.FromArgb(40, 255, 255, 255)))
                    g.FillRectangle(b, ClientRectangle);
            // Every glyph is drawn around the centre point and reaches 5 pixels from it.
            int cx = Width / 2, cy = Height / 2;
            using (Pen p = new Pen(hot && Kind == 3 ? Color.White : Theme.Text, 1f))
            {
                switch (Kind)
                {
                    case 0: g.DrawLine(p, cx - 5, cy, cx + 5, cy); break;
                    case 1:
                        if (IsMaximized != null && IsMaximized())
                        {
                            // The front square is offset down and left and the back square shows
                            // only as an outline along its top and right.
                            g.DrawRectangle(p, cx - 5, cy - 2, 7, 7);
                            g.DrawLines(p, new[] { new Point(cx - 2, cy - 2), new Point(cx - 2, cy - 5), new Point(cx + 5, cy - 5), new Point(cx + 5, cy + 2), new Point(cx + 2, cy + 2) });
                        }
                        else g.DrawRectangle(p, cx - 5, cy - 5, 10, 10);
                        break;
                    case 2: // thu nho vao khay
                        // Four L-shaped corner marks, each with 3-pixel arms, one per corner of
                        // the 10x10 area.
                        g.DrawLines(p, new[] { new Point(cx - 5, cy - 2), new Point(cx - 5, cy - 5), new Point(cx - 2, cy - 5) });
                        g.DrawLines(p, new[] { new Point(cx + 2, cy - 5), new Point(cx + 5, cy - 5), new Point(cx + 5, cy - 2) });
                        g.DrawLines(p, new[] { new Point(cx + 5, cy + 2), new Point(cx + 5, cy + 5), new Point(cx + 2, cy + 5) });
                        g.DrawLines(p, new[] { new Point(cx - 2, cy + 5), new Point(cx - 5, cy + 5), new Point(cx - 5, cy + 2) });
                        break;
                    case 3:
                        // Only the diagonal cross turns on smoothing; the straight glyphs are
                        // drawn with the Graphics object's default settings.
                        Theme.Smooth(g);
                        g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5);
                        g.DrawLine(p, cx + 5, cy - 5, cx - 5, cy + 5);
                        break;
                }
            }
        }
    }

    internal static class Ui
    {
        /// <summary>
        /// Null or empty URLs do nothing, and any exception from starting the process is swallowed,
        /// so the caller gets no sign of failure.
        /// </summary>
        internal static void Open(string url) { if (!string.IsNullOrEmpty(url)) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } } }

        internal static Icon AppIcon()
        {
            // Returns null when the icon cannot be read, so callers must allow for a null icon.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; }
        }
    }
}
