using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public enum ButtonKind { Primary, Secondary, Link }

    /// <summary>A flat, rounded button with an optional glyph; it sizes itself to its text.</summary>
    public class FlatButton : Control
    {
        private readonly Theme theme;
        private readonly ButtonKind kind;
        private string glyph;
        private bool compact;
        private bool hover;
        private bool down;

        public FlatButton(Theme t, string text, ButtonKind kind, string glyph)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            theme = t;
            this.kind = kind;
            this.glyph = glyph;
            Text = text;
            AccessibleName = text;
            AccessibleRole = AccessibleRole.PushButton;
            TabStop = true;
            Cursor = Cursors.Hand;
            BackColor = Palette.Card;
            Size = Preferred();
        }

        /// <summary>A lower button with less padding, for rows of actions inside a card.</summary>
        public bool Compact
        {
            get { return compact; }
            set { compact = value; Size = Preferred(); Invalidate(); }
        }

        public string Glyph
        {
            get { return glyph; }
            set { glyph = value; Size = Preferred(); Invalidate(); }
        }

        public void SetText(string text)
        {
            Text = text;
            AccessibleName = text;
            Size = Preferred();
            Invalidate();
        }

        private bool ShowsGlyph { get { return !String.IsNullOrEmpty(glyph) && theme.Icons != null; } }

        private Font TextFont { get { return kind == ButtonKind.Primary ? theme.BodyBold : theme.Body; } }

        private Size Preferred()
        {
            Font f = TextFont;
            int pad = theme.S(compact ? 12 : 16);
            int w = Ui.Measure(Text, f).Width + pad * 2;
            if (ShowsGlyph) w += Ui.Measure(glyph, theme.Icons).Width + theme.S(8);
            if (kind == ButtonKind.Link) w -= pad;
            return new Size(w, theme.S(compact ? 32 : 36));
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Return || keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float rad = theme.F(8);
            Color fg;
            switch (kind)
            {
                case ButtonKind.Primary:
                    Ui.Fill(g, !Enabled ? Palette.Faint : down ? Color.FromArgb(0x37, 0x30, 0xA3) : hover ? Color.FromArgb(0x43, 0x38, 0xCA) : Palette.Indigo, r, rad);
                    fg = Color.White;
                    break;
                case ButtonKind.Secondary:
                    Ui.Fill(g, down ? Palette.Track : hover ? Palette.Hover : Palette.Card, r, rad);
                    Ui.Stroke(g, hover ? Palette.Faint : Palette.Border, 1f, r, rad);
                    fg = Enabled ? Palette.Text : Palette.Faint;
                    break;
                default:
                    if (hover) Ui.Fill(g, Palette.IndigoSoft, r, rad);
                    fg = Enabled ? Palette.Indigo : Palette.Faint;
                    break;
            }
            Font f = TextFont;
            Size ts = Ui.Measure(Text, f);
            int x = kind == ButtonKind.Link ? theme.S(compact ? 6 : 8) : theme.S(compact ? 12 : 16);
            if (ShowsGlyph)
            {
                Size gs = Ui.Measure(glyph, theme.Icons);
                Ui.TextAt(g, glyph, theme.Icons, fg, x, (Height - gs.Height) / 2 + theme.S(1));
                x += gs.Width + theme.S(8);
            }
            Ui.TextAt(g, Text, f, fg, x, (Height - ts.Height) / 2);
            if (Focused && ShowFocusCues)
                using (Pen p = new Pen(kind == ButtonKind.Primary ? Color.White : Palette.Indigo, 1f) { DashStyle = DashStyle.Dot })
                using (GraphicsPath gp = Ui.Rounded(new RectangleF(theme.F(3), theme.F(3), Width - theme.F(6), Height - theme.F(6)), rad - theme.F(2)))
                    g.DrawPath(p, gp);
        }
    }

    /// <summary>
    /// A white rounded card on the page, with a title and an optional note beside it. The window
    /// lays cards out by Span (of 12 columns) and makes each as tall as its MeasureHeight.
    /// </summary>
    public class CardBase : Control
    {
        private string title;
        private string titleNote;

        public CardBase(Theme t)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            T = t;
            Span = 12;
            BackColor = Palette.Page;
        }

        public Theme T { get; private set; }

        /// <summary>Columns of the 12-column row this card takes.</summary>
        public int Span { get; set; }

        public string Title
        {
            get { return title; }
            set { title = value; AccessibleName = value; Invalidate(); }
        }

        public string TitleNote
        {
            get { return titleNote; }
            set { titleNote = value; Invalidate(); }
        }

        public int Pad { get { return T.S(22); } }

        /// <summary>The room the title takes above the content; 0 without a title.</summary>
        public int TitleHeight { get { return String.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.Heading).Height + T.S(14); } }

        public void AddButton(FlatButton b)
        {
            Controls.Add(b);
        }

        public virtual int MeasureHeight(int width)
        {
            return Pad * 2 + TitleHeight;
        }

        /// <summary>Places child controls for the current Width; runs on every resize, even during construction.</summary>
        protected virtual void LayoutChildren()
        {
        }

        protected virtual void PaintContent(Graphics g)
        {
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutChildren();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Palette.Page);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Ui.Fill(g, Palette.Card, r, T.F(14));
            Ui.Stroke(g, Palette.Border, 1f, r, T.F(14));
            if (!String.IsNullOrEmpty(title))
            {
                Ui.TextFit(g, title, T.Heading, Palette.Text, Pad, Pad, Width - Pad * 2);
                if (!String.IsNullOrEmpty(titleNote))
                {
                    Size ts = Ui.Measure(title, T.Heading), ns = Ui.Measure(titleNote, T.Small);
                    int x = Pad + ts.Width + T.S(12);
                    Ui.TextFit(g, titleNote, T.Small, Palette.Muted, x, Pad + ts.Height - ns.Height - T.S(1), Width - Pad - x);
                }
            }
            PaintContent(g);
            base.OnPaint(e);
        }
    }
}
