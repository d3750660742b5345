using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>The symbol drawn in the header's mark, one per program.</summary>
    public enum MarkStyle { Drivers }

    /// <summary>The window's top bar: the mark, the product name, a subtitle and the buttons, right-aligned.</summary>
    public sealed class AppHeader : Control
    {
        private readonly Theme theme;
        private readonly MarkStyle mark;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private string subtitle = String.Empty;

        internal AppHeader(Theme t, MarkStyle mark)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            theme = t;
            this.mark = mark;
            Dock = DockStyle.Top;
            Height = t.S(76);
            BackColor = Palette.Card;
        }

        internal void Add(FlatButton b)
        {
            buttons.Add(b);
            Controls.Add(b);
            LayoutButtons();
        }

        internal string Subtitle
        {
            set { subtitle = value ?? String.Empty; Invalidate(); }
        }

        public void Relabel(FlatButton button, string text)
        {
            button.SetText(text);
            LayoutButtons();
        }

        public void LayoutButtons()
        {
            int x = Width - theme.S(24);
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, (Height - buttons[i].Height) / 2);
                x -= theme.S(8);
            }
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutButtons();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Palette.Card);
            using (Pen p = new Pen(Palette.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            float m = theme.F(40), mx = theme.F(24), my = (Height - m) / 2;
            Ui.Fill(g, Palette.Indigo, new RectangleF(mx, my, m, m), theme.F(10));
            if (mark == MarkStyle.Drivers)
            {
                // A chip with pins on each side.
                RectangleF chip = new RectangleF(mx + m * 0.3f, my + m * 0.3f, m * 0.4f, m * 0.4f);
                Ui.Stroke(g, Color.White, theme.F(2), chip, theme.F(2));
                using (Pen p = new Pen(Color.White, theme.F(2)))
                    for (int i = 0; i < 3; i++)
                    {
                        float o = chip.X + chip.Width * (0.2f + 0.3f * i);
                        g.DrawLine(p, o, chip.Y - m * 0.12f, o, chip.Y);
                        g.DrawLine(p, o, chip.Bottom, o, chip.Bottom + m * 0.12f);
                        float v = chip.Y + chip.Height * (0.2f + 0.3f * i);
                        g.DrawLine(p, chip.X - m * 0.12f, v, chip.X, v);
                        g.DrawLine(p, chip.Right, v, chip.Right + m * 0.12f, v);
                    }
            }
            int tx = (int)(mx + m) + theme.S(14);
            int room = (buttons.Count > 0 ? buttons.Min(b => b.Left) : Width) - tx - theme.S(16);
            int th = Ui.Measure("Ag", theme.Heading).Height, sh = Ui.Measure("Ag", theme.Small).Height;
            int ty = (Height - th - sh - theme.S(2)) / 2;
            Ui.TextFit(g, AppInfo.ProductName, theme.Heading, Palette.Text, tx, ty, room);
            Ui.TextFit(g, subtitle, theme.Small, Palette.Muted, tx, ty + th + theme.S(2), room);
        }
    }

    /// <summary>
    /// A kit window: the header, and below it a scrolling page of cards laid out in rows of 12
    /// columns. While work runs the page holds a busy card; a message replaces the cards.
    /// </summary>
    public class AppWindow : Form, IMessageFilter
    {
        private readonly Panel page;
        private readonly Panel content;
        private readonly ToolTip tips = new ToolTip();
        private CardBase[] cards = new CardBase[0];
        private int generation;

        public AppWindow(MarkStyle mark)
        {
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;
            T = new Theme(scale);
            Text = AppInfo.ProductName;
            Font = T.Body;
            BackColor = Palette.Page;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(T.S(720), T.S(480));

            page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Palette.Page };
            content = new Panel { Location = Point.Empty, BackColor = Palette.Page };
            page.Controls.Add(content);
            page.Resize += delegate { Relayout(); };
            Application.AddMessageFilter(this);
            Header = new AppHeader(T, mark);
            Controls.Add(page);
            Controls.Add(Header);
        }

        public Theme T { get; private set; }

        public AppHeader Header { get; private set; }

        /// <summary>What the Privacy button shows.</summary>
        public string PrivacyText { get; set; }

        /// <summary>The window's size at start, kept inside the screen.</summary>
        public Size InitialSize
        {
            get { return Size; }
            set
            {
                Rectangle screen = Screen.PrimaryScreen.WorkingArea;
                Size = new Size(Math.Min(T.S(value.Width), screen.Width), Math.Min(T.S(value.Height), screen.Height));
            }
        }

        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph) { Compact = true };
            b.Click += delegate { action(); };
            if (tooltip != null) tips.SetToolTip(b, tooltip);
            Header.Add(b);
            return b;
        }

        /// <summary>The buttons every kit program has: privacy, and the program's page on the site.</summary>
        public void AddStandardButtons(string sitePath)
        {
            AddHeaderButton("Privacy", "\uE72E", ButtonKind.Link, "What this app reads and sends", () =>
                MessageBox.Show(this, PrivacyText, AppInfo.ProductName + " — privacy", MessageBoxButtons.OK, MessageBoxIcon.Information));
            AddHeaderButton("lanmelio.com", "\uE774", ButtonKind.Link, "This app's page on lanmelio.com", () =>
                Links.Open(this, SiteLinks.Site + sitePath));
        }

        public void SetSubtitle(string text)
        {
            Header.Subtitle = text;
        }

        public void ShowBusy(string title, string text)
        {
            ShowCards(new MessageCard(T, Tone.Info, title, text, true));
            Cursor = Cursors.AppStarting;
        }

        public MessageCard ShowMessage(Tone tone, string title, string text)
        {
            MessageCard m = new MessageCard(T, tone, title, text, false);
            m.Changed = Relayout;
            ShowCards(m);
            Cursor = Cursors.Default;
            return m;
        }

        /// <summary>The page is complete: back to the top, with the normal cursor.</summary>
        public void ContentReady()
        {
            Cursor = Cursors.Default;
            page.AutoScrollPosition = Point.Empty;
        }

        public void ShowCards(params CardBase[] list)
        {
            content.SuspendLayout();
            foreach (CardBase c in cards)
            {
                if (list.Contains(c)) continue;
                content.Controls.Remove(c);
                // Message cards belong to the window; the program's own cards are shown again later.
                if (c is MessageCard) c.Dispose();
            }
            cards = list;
            foreach (CardBase c in cards) if (c.Parent != content) content.Controls.Add(c);
            content.ResumeLayout(false);
            Relayout();
            // Under Mono a window whose focus nobody holds gets no keys, so the program's shortcuts would not reach it.
            if (!ContainsFocus) page.Focus();
        }

        /// <summary>Lays the cards out again, each as tall as it measures for its width.</summary>
        public void Relayout()
        {
            // Laid out first beside a scroll bar; again at full width when everything fits without one.
            for (int pass = 0; pass < 2; pass++)
            {
                int width = page.Width - (pass == 0 ? SystemInformation.VerticalScrollBarWidth : 0);
                int outer = T.S(24), gap = T.S(16), inner = Math.Max(T.S(200), width - outer * 2);
                bool narrow = inner < T.S(760);
                int y = outer, used = 0, rowHeight = 0;
                foreach (CardBase c in cards)
                {
                    int span = narrow ? 12 : Math.Max(1, Math.Min(12, c.Span));
                    if (used + span > 12) { y += rowHeight + gap; used = 0; rowHeight = 0; }
                    int x = outer + (int)Math.Round(used * (inner + gap) / 12.0);
                    int w = (int)Math.Round((used + span) * (inner + gap) / 12.0) - gap - (x - outer);
                    int h = c.MeasureHeight(w);
                    c.SetBounds(x, y, w, h);
                    c.Invalidate();
                    used += span;
                    rowHeight = Math.Max(rowHeight, h);
                }
                content.Size = new Size(width, y + rowHeight + outer);
                if (content.Height > page.Height) break;
            }
        }

        /// <summary>
        /// Runs work on a worker thread and calls done or failed back on the window's thread. A new
        /// foreground run makes the results of earlier ones drop; background runs always report.
        /// </summary>
        public void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed, bool background = false)
        {
            int run = background ? 0 : ++generation;
            Thread worker = new Thread(() =>
            {
                TResult result = default(TResult);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        if (!background && run != generation) return;
                        if (error != null) failed(error);
                        else done(result);
                    }));
                }
                catch (InvalidOperationException) { }   // the window closed meanwhile
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>The wheel scrolls the page under the pointer, whichever card or control has the focus.</summary>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            const int WM_MOUSEWHEEL = 0x020A;
            if (m.Msg != WM_MOUSEWHEEL || ActiveForm != this || !page.RectangleToScreen(page.ClientRectangle).Contains(Cursor.Position)) return false;
            int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
            page.AutoScrollPosition = new Point(0, Math.Max(0, -page.AutoScrollPosition.Y - delta * T.S(120) / 120));
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Application.RemoveMessageFilter(this); tips.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
