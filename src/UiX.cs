using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector
{
    /// <summary>
    /// Small primitives the shared kit doesn't have: a rounded search box, a pill
    /// filter button, and flow-wrap for a toolbar.
    /// </summary>
    internal static class UiX
    {
        // Segoe MDL2 Assets glyphs. "\uE721" is the search lens.
        public const string ChevronRight = "\uE76C";
        public const string ChevronDown = "\uE70D";
        public const string Search = "\uE721";

        // TextBox cue banner, drawn by the native edit control.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// wParam 1 keeps the cue visible while the box has focus. The handler resends the cue
        /// because a recreated handle does not keep it.
        /// </summary>
        public static void SetCue(TextBox box, string text)
        {
            if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, new IntPtr(1), text);
            box.HandleCreated += delegate { SendMessage(box.Handle, EM_SETCUEBANNER, new IntPtr(1), text); };
        }

        /// <summary>A borderless text box that sits inside a card.</summary>
        public static TextBox MakeBox(Theme t)
        {
            return new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Palette.Card,
                ForeColor = Palette.Text,
                Font = t.Body,
            };
        }

        /// <summary>The card that hosts the box, with the accent ring when it has focus.</summary>
        public static void Field(Graphics g, Theme t, Rectangle r, bool focused)
        {
            if (r.Width <= 0) return;
            // The half-pixel inset puts the 1 px stroke on whole pixels so its edges are not
            // clipped.
            RectangleF fr = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
            Ui.Fill(g, Palette.Card, fr, t.F(8));
            // The focused ring is at least 1 px even when scaling would make it thinner.
            Ui.Stroke(g, focused ? Palette.Indigo : Palette.Border, focused ? Math.Max(1f, t.F(1.5)) : 1f, fr, t.F(8));
        }

        /// <summary>
        /// Lays controls out left to right and wraps to a new row instead of being
        /// clipped. Returns the bottom edge of the last row.
        /// </summary>
        public static int Flow(IEnumerable<Control> controls, int x, int y, int width, int gap, bool apply)
        {
            // With no controls, the result is y.
            int cx = x, cy = y, rowH = 0, bottom = y;
            foreach (Control c in controls)
            {
                // A control wraps only if it would overflow and the row already has something, so
                // a control wider than the width still gets a row of its own. With x=0, width=200
                // and gap=8, controls 120 and 90 wide place the second at 128; 218 > 200, so it
                // wraps.
                if (cx + c.Width > x + width && cx > x) { cx = x; cy += rowH + gap; rowH = 0; }
                // With apply false, nothing moves; this only measures the height the layout would
                // take.
                if (apply) c.Location = new Point(cx, cy);
                cx += c.Width + gap;
                rowH = Math.Max(rowH, c.Height);
                bottom = cy + rowH;
            }
            return bottom;
        }

        /// <summary>Joins the non-empty pieces with a middot.</summary>
        public static string Join(params string[] parts)
        {
            // Null and empty pieces are dropped, so no doubled separators appear.
            return string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
    }

    /// <summary>
    /// A filter pill: fully rounded, solid indigo when on, a light grey fill when off
    /// with a faint border on hover. The selected state is shown by the fill and the
    /// colour of the label.
    /// </summary>
    internal sealed class ToggleChip : Control
    {
        private Theme theme;
        private bool selected;
        private bool hover;

        public ToggleChip(Theme t, string text)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With double-click off, two quick clicks count as two separate toggles.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            theme = t;
            Text = text;
            TabStop = true;
            Cursor = Cursors.Hand;
            // The chip is announced as a radio button; Selected sets the description that reports
            // its state.
            AccessibleRole = AccessibleRole.RadioButton;
            AccessibleName = text;
            BackColor = Palette.Card;
            // The size is the measured label plus scaled padding. It is recomputed whenever the
            // theme or label changes.
            Size = Preferred();
        }

        public bool Selected
        {
            get { return selected; }
            set { if (selected != value) { selected = value; AccessibleDescription = value ? "Selected" : null; Invalidate(); } }
        }

        public void SetTheme(Theme t) { theme = t; Size = Preferred(); Invalidate(); }

        public void SetLabel(string text)
        {
            Text = text;
            AccessibleName = text;
            Size = Preferred();
            Invalidate();
        }

        private Size Preferred()
        {
            return new Size(Ui.Measure(Text, theme.SmallBold).Width + theme.S(26), theme.S(30));
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        /// <summary>
        /// Return and Space are marked as input keys so they reach OnKeyDown instead of being
        /// handled as dialog keys.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Return: case Keys.Space: return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                OnClick(EventArgs.Empty);
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to BackColor paints the corners outside the rounded pill.
            g.Clear(BackColor);
            Ui.Smooth(g);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // A radius of half the height gives fully round ends.
            float rad = r.Height / 2f;

            Color fg;
            if (selected)
            {
                // Filled pill, white label.
                Ui.Fill(g, Palette.Indigo, r, rad);
                fg = Color.White;
            }
            else
            {
                // Off: grey fill, with a faint border that appears on hover.
                Ui.Fill(g, hover ? Palette.Hover : Palette.GreySoft, r, rad);
                Ui.Stroke(g, hover ? Palette.Faint : Palette.Border, 1f, r, rad);
                fg = Palette.Text;
            }
            Size ts = Ui.Measure(Text, theme.SmallBold);
            Ui.TextAt(g, Text, theme.SmallBold, fg, (Width - ts.Width) / 2, (Height - ts.Height) / 2);

            // The focus ring is inset by a scaled 2.5 and its radius is reduced to match. It is
            // white on the indigo fill so it stays visible.
            if (Focused && ShowFocusCues)
                using (Pen p = new Pen(selected ? Color.White : Palette.Indigo, Math.Max(1f, theme.F(1.2))))
                using (GraphicsPath gp = Ui.Rounded(new RectangleF(theme.F(2.5), theme.F(2.5), Width - theme.F(5), Height - theme.F(5)), rad - theme.F(2)))
                {
                    p.DashStyle = DashStyle.Dot;
                    g.DrawPath(p, gp);
                }
        }
    }
}
