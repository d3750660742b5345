/*
 * Cards for the kit's page, each a CardBase that AppWindow.Relayout sizes by calling MeasureHeight
 * for a column width, then places with SetBounds. Span asks for a share of the 12 columns;
 * LayoutChildren places child buttons and PaintContent draws the rest. ItemsCard, KeyValueCard and
 * MessageCard route measuring, placing and painting through one Arrange method, with a null
 * Graphics meaning measure only, so the height a card reports matches what it draws. MessageCard
 * can also animate a busy row of dots and ask the window to lay it out again when it gains
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>A full-width strip with an icon, a line of text and one action.</summary>
    public sealed class NoticeCard : CardBase
    {
        private readonly FlatButton action;
        private Action onAction;
        private Tone tone;
        private string text;

        public NoticeCard(Theme t) : base(t)
        {
            action = new FlatButton(t, " ", ButtonKind.Secondary, null) { Compact = true };
            // The handler is read at click time, so Set can swap it without touching the button's
            // events.
            action.Click += delegate { if (onAction != null) onAction(); };
            AddButton(action);
        }

        /// <summary>
        /// A null actionText hides the button, and the text then gets the button's width back
        /// through TextWidth.
        /// </summary>
        public void Set(Tone newTone, string newText, string actionText, Action newAction)
        {
            tone = newTone;
            text = newText;
            onAction = newAction;
            action.SetText(actionText ?? String.Empty);
            action.Visible = actionText != null;
            // Placing the button before repainting keeps it at the right edge after its new label
            // changes its width.
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Width left for the text: card width minus padding on both sides, 36 scaled pixels for
        /// the icon, and the button plus a 16 gap when shown, never below 120. At scale 1 with the
        /// button hidden, a 600-wide card gives 600 − 2·Pad − 36.
        /// </summary>
        private int TextWidth(int width) { return Math.Max(T.S(120), width - Pad * 2 - T.S(36) - (action.Visible ? action.Width + T.S(16) : 0)); }

        public override int MeasureHeight(int width)
        {
            // The taller of the button and the wrapped text, plus 16 above and below; PaintContent
            // centres both within this height.
            return Math.Max(action.Height, Ui.WrappedHeight(text, T.Body, TextWidth(width))) + T.S(16) * 2;
        }

        protected override void LayoutChildren()
        {
            // The readonly action is null only until this constructor assigns it, so the guard
            // covers any call made earlier.
            if (action == null) return;
            action.Location = new Point(Width - Pad - action.Width, (Height - action.Height) / 2);
        }

        protected override void PaintContent(Graphics g)
        {
            // Tints the white card that CardBase painted.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Ui.Fill(g, Palette.Soft(tone), r, T.F(14));
            // The border is the tone's colour at alpha 60 of 255.
            Ui.Stroke(g, Color.FromArgb(60, Palette.Of(tone)), 1f, r, T.F(14));
            Ui.StatusIcon(g, tone, new RectangleF(Pad, (Height - T.F(22)) / 2, T.F(22), T.F(22)));
            int h = Ui.WrappedHeight(text, T.Body, TextWidth(Width));
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(Pad + T.S(36), (Height - h) / 2, TextWidth(Width), h));
        }
    }

    /// <summary>A small card with a label, one big number and a line of detail.</summary>
    public sealed class StatCard : CardBase
    {
        private readonly string label;
        private string value, unit, detail;
        private Tone tone;

        public StatCard(Theme t, string label) : base(t)
        {
            this.label = label;
            // Three of twelve columns, so four stat cards share a row unless the window is narrow,
            // when each takes the full width.
            Span = 3;
        }

        /// <summary>A chip in the corner, in the card's tone; null for none.</summary>
        public string ChipText { get; set; }

        public void Set(string newValue, string newUnit, string newDetail, Tone newTone)
        {
            value = newValue;
            unit = newUnit;
            detail = newDetail;
            tone = newTone;
            Invalidate();
        }

        public override int MeasureHeight(int width)
        {
            // Label line, gap, one line of the big font, gap, then the detail wrapped to the inner
            // width but never less than one small line, so an empty detail keeps its space.
            return Pad * 2 + Ui.Measure("A", T.Label).Height + T.S(8) + Ui.Measure("0", T.Big).Height + T.S(6)
                + Math.Max(Ui.Measure("Ag", T.Small).Height, Ui.WrappedHeight(detail, T.Small, width - Pad * 2));
        }

        protected override void PaintContent(Graphics g)
        {
            int y = Pad, w = Width - Pad * 2;
            Ui.TextFit(g, label.ToUpperInvariant(), T.Label, Palette.Muted, Pad, y, w);
            if (ChipText != null)
            {
                int cw = Ui.ChipWidth(T, ChipText);
                // The chip sits right-aligned and 4 scaled pixels above the label's top.
                Ui.Chip(g, T, ChipText, tone, Width - Pad - cw, y - T.S(4));
            }
            y += Ui.Measure("A", T.Label).Height + T.S(8);
            Size vs = Ui.Measure(value, T.Big);
            // Neutral and Good values use the normal text colour; other tones use their ink
            // colour.
            Ui.TextAt(g, value, T.Big, tone == Tone.Neutral || tone == Tone.Good ? Palette.Text : Palette.Ink(tone), Pad, y);
            if (unit != null)
            {
                Size us = Ui.Measure(unit, T.Body);
                // The unit's bottom sits 4 scaled pixels above the value's bottom, and it is
                // clipped to the width left beside the value.
                Ui.TextFit(g, unit, T.Body, Palette.Muted, Pad + vs.Width + T.S(6), y + vs.Height - us.Height - T.S(4), w - vs.Width - T.S(6));
            }
            y += vs.Height + T.S(6);
            Ui.Wrapped(g, detail, T.Small, Palette.Muted, new Rectangle(Pad, y, w, Ui.WrappedHeight(detail, T.Small, w)));
        }
    }

    /// <summary>One row of an ItemsCard: an icon, a title, a text and at most one action.</summary>
    public sealed class Item
    {
        public Item(Tone tone, string title, string text)
        {
            Tone = tone;
            Title = title;
            Text = text;
        }

        public Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Text { get; private set; }
        /// <summary>A Segoe MDL2 glyph shown instead of the status icon where the glyph font exists.</summary>
        public string Glyph { get; set; }
        /// <summary>
        /// A null ActionText makes ItemsCard.SetItems give the item no button.
        /// </summary>
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }

        /// <summary>
        /// Returns the same item, so it can be chained onto the constructor.
        /// </summary>
        public Item WithAction(string text, string glyph, Action action)
        {
            ActionText = text;
            ActionGlyph = glyph;
            Action = action;
            return this;
        }
    }

    /// <summary>A titled list of items, each with its own action button.</summary>
    public sealed class ItemsCard : CardBase
    {
        private readonly List<Item> items = new List<Item>();
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t)
        {
            Title = title;
        }

        public void SetItems(IEnumerable<Item> list)
        {
            // Entries are null for items without an action, so only real buttons are removed and
            // disposed.
            foreach (FlatButton b in buttons) if (b != null) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            items.Clear();
            items.AddRange(list);
            foreach (Item it in items)
            {
                FlatButton b = null;
                if (it.ActionText != null)
                {
                    Action act = it.Action;
                    b = new FlatButton(T, it.ActionText, ButtonKind.Secondary, it.ActionGlyph) { Compact = true };
                    b.Click += delegate { if (act != null) act(); };
                    AddButton(b);
                }
                // One entry per item, null when it has no action, so buttons[i] always belongs to
                // items[i].
                buttons.Add(b);
            }
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Walks the items top to bottom; g null measures only, apply moves the buttons, and the
        /// return value is the card's full height. The text column starts 44 scaled pixels right of
        /// the padding to leave room for the 30-pixel icon.
        /// </summary>
        private int Arrange(Graphics g, int width, bool apply)
        {
            int left = Pad + T.S(44), w = Math.Max(T.S(120), width - left - Pad);
            int y = Pad + TitleHeight;
            for (int i = 0; i < items.Count && i < buttons.Count; i++)
            {
                Item it = items[i];
                if (i > 0)
                {
                    // The separator is drawn in the middle of the 20-pixel gap between items.
                    if (g != null) using (Pen p = new Pen(Palette.Track)) g.DrawLine(p, left, y + T.S(10), width - Pad, y + T.S(10));
                    y += T.S(20);
                }
                if (g != null)
                {
                    RectangleF icon = new RectangleF(Pad, y, T.F(30), T.F(30));
                    // The glyph is used only when the theme has an icon font; a Neutral item then
                    // borrows Info's colours for its tile and glyph.
                    if (it.Glyph != null && T.Icons != null)
                    {
                        Ui.Fill(g, Palette.Soft(it.Tone == Tone.Neutral ? Tone.Info : it.Tone), icon, T.F(8));
                        Size gs = Ui.Measure(it.Glyph, T.Icons);
                        Ui.TextAt(g, it.Glyph, T.Icons, Palette.Ink(it.Tone == Tone.Neutral ? Tone.Info : it.Tone),
                            Pad + (T.S(30) - gs.Width) / 2, y + (T.S(30) - gs.Height) / 2);
                    }
                    else Ui.StatusIcon(g, it.Tone, new RectangleF(Pad + T.F(3), y + T.F(3), T.F(24), T.F(24)));
                }
                int th = Ui.WrappedHeight(it.Title, T.BodyBold, w);
                if (g != null) Ui.Wrapped(g, it.Title, T.BodyBold, Palette.Text, new Rectangle(left, y + T.S(4), w, th));
                // The title gets 4 scaled pixels above and below it before the item's text.
                y += T.S(4) + th + T.S(4);
                int xh = Ui.WrappedHeight(it.Text, T.Body, w);
                if (g != null) Ui.Wrapped(g, it.Text, T.Body, Palette.Muted, new Rectangle(left, y, w, xh));
                y += xh;
                // An item's button sits 10 below its text, at the text's left edge.
                if (buttons[i] != null)
                {
                    y += T.S(10);
                    if (apply) buttons[i].Location = new Point(left, y);
                    y += buttons[i].Height;
                }
            }
            return y + Pad;
        }

        public override int MeasureHeight(int width) { return Arrange(null, width, false); }

        protected override void LayoutChildren() { if (buttons != null) Arrange(null, Width, true); }

        /// <summary>
        /// The same pass with a Graphics draws, and leaves the buttons where LayoutChildren put
        /// them.
        /// </summary>
        protected override void PaintContent(Graphics g) { Arrange(g, Width, false); }
    }

    /// <summary>A titled table of key and value rows.</summary>
    public sealed class KeyValueCard : CardBase
    {
        private readonly List<Tuple<string, string, Tone>> rows = new List<Tuple<string, string, Tone>>();

        public KeyValueCard(Theme t, string title) : base(t)
        {
            Title = title;
            Span = 6;
        }

        public void Clear()
        {
            rows.Clear();
            Invalidate();
        }

        /// <summary>A null value adds no row.</summary>
        public void Add(string key, string value, Tone tone = Tone.Neutral)
        {
            // Callers can pass optional values directly; a missing one simply leaves the row out.
            if (value == null) return;
            rows.Add(Tuple.Create(key, value, tone));
            Invalidate();
        }

        private int KeyWidth { get { return T.S(170); } }

        private int Arrange(Graphics g, int width)
        {
            // Values start after a fixed key column and wrap in what is left, at least 80 scaled
            // pixels.
            int y = Pad + TitleHeight, vx = Pad + KeyWidth, vw = Math.Max(T.S(80), width - Pad - vx);
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0)
                {
                    if (g != null) using (Pen p = new Pen(Palette.Track)) g.DrawLine(p, Pad, y + T.S(6), width - Pad, y + T.S(6));
                    y += T.S(12);
                }
                var row = rows[i];
                // A row is at least one body line tall, and taller when the value wraps.
                int h = Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(row.Item2, T.Body, vw));
                if (g != null)
                {
                    // Keys do not wrap; they are clipped 10 short of the value column.
                    Ui.TextFit(g, row.Item1, T.Body, Palette.Muted, Pad, y, KeyWidth - T.S(10));
                    Ui.Wrapped(g, row.Item2, T.Body, row.Item3 == Tone.Neutral ? Palette.Text : Palette.Ink(row.Item3), new Rectangle(vx, y, vw, h));
                }
                y += h;
            }
            return y + Pad;
        }

        public override int MeasureHeight(int width) { return Arrange(null, width); }

        protected override void PaintContent(Graphics g) { Arrange(g, Width); }
    }

    /// <summary>The kit's last card: where the other tools are.</summary>
    public sealed class ToolsCard : CardBase
    {
        private const string Line = "Small, private tools for your PC from LanmeLio — no account, no ads, nothing sent anywhere.";
        private readonly FlatButton link;

        public ToolsCard(Theme t, AppWindow window) : base(t)
        {
            Title = "More free tools";
            Span = 6;
            link = new FlatButton(t, "See all tools on lanmelio.com", ButtonKind.Link, "\uE774") { Compact = true };
            link.Click += delegate { Links.Open(window, SiteLinks.Site + "/apps"); };
            AddButton(link);
        }

        private int TextHeight(int width) { return Ui.WrappedHeight(Line, T.Body, width - Pad * 2); }

        /// <summary>
        /// Must add up to the link's position in LayoutChildren, or the link would fall outside the
        /// card.
        /// </summary>
        public override int MeasureHeight(int width) { return Pad + TitleHeight + TextHeight(width) + T.S(12) + link.Height + Pad; }

        protected override void LayoutChildren()
        {
            if (link != null) link.Location = new Point(Pad - T.S(6), Pad + TitleHeight + TextHeight(Width) + T.S(12));
        }

        protected override void PaintContent(Graphics g)
        {
            Ui.Wrapped(g, Line, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, Width - Pad * 2, TextHeight(Width)));
        }
    }

    /// <summary>The page's only card while the window is busy or has something to say.</summary>
    public sealed class MessageCard : CardBase
    {
        private readonly Tone tone;
        private readonly string title, text;
        private readonly bool busy;
        private readonly List<FlatButton> actions = new List<FlatButton>();
        /// <summary>
        /// Created only for busy cards; each tick advances phase and repaints.
        /// </summary>
        private readonly Timer spin;
        private int phase;

        public MessageCard(Theme t, Tone tone, string title, string text, bool busy) : base(t)
        {
            this.tone = tone;
            this.text = text;
            this.busy = busy;
            this.title = title;
            AccessibleName = title;
            if (busy)
            {
                // A Windows Forms timer ticks on the window's thread; at 120 ms with five dots,
                // the lit dot makes a full round in 600 ms.
                spin = new Timer { Interval = 120 };
                spin.Tick += delegate { phase++; Invalidate(); };
                spin.Start();
            }
        }

        /// <summary>
        /// Returns the card for chaining; each button starts a new slot in the single row below the
        /// text.
        /// </summary>
        public MessageCard AddAction(string label, ButtonKind kind, string glyph, Action action)
        {
            FlatButton b = new FlatButton(T, label, kind, glyph);
            b.Click += delegate { action(); };
            actions.Add(b);
            AddButton(b);
            LayoutChildren();
            Invalidate();
            // Only ShowMessage sets Changed, so actions added to a busy card do not trigger a
            // relayout.
            if (Changed != null) Changed();
            return this;
        }

        /// <summary>Set by the window, so a card that grows is laid out again.</summary>
        internal Action Changed { get; set; }

        /// <summary>
        /// Leaves room for the 32-pixel status icon drawn at the padding.
        /// </summary>
        private int TextLeft { get { return Pad + T.S(48); } }

        private int Arrange(Graphics g, int width, bool apply)
        {
            int w = Math.Max(T.S(120), width - TextLeft - Pad);
            int y = Pad + T.S(4);
            int h = Ui.WrappedHeight(title, T.Heading, w);
            if (g != null) Ui.Wrapped(g, title, T.Heading, Palette.Text, new Rectangle(TextLeft, y, w, h));
            y += h + T.S(8);
            h = Ui.WrappedHeight(text, T.Body, w);
            if (g != null) Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(TextLeft, y, w, h));
            y += h;
            if (busy)
            {
                y += T.S(16);
                if (g != null)
                    for (int i = 0; i < 5; i++)
                        Ui.Dot(g, i == phase % 5 ? Palette.Indigo : Palette.Track, TextLeft + T.F(5 + i * 16), y + T.F(5), T.F(5));
                y += T.S(10);
            }
            if (actions.Count > 0)
            {
                y += T.S(18);
                int x = TextLeft;
                foreach (FlatButton b in actions)
                {
                    if (apply) b.Location = new Point(x, y);
                    x += b.Width + T.S(8);
                }
                // The buttons form one unwrapped row, as tall as its tallest button.
                y += actions.Max(b => b.Height);
            }
            return y + Pad;
        }

        public override int MeasureHeight(int width) { return Arrange(null, width, false); }

        protected override void LayoutChildren() { if (actions != null) Arrange(null, Width, true); }

        protected override void PaintContent(Graphics g)
        {
            Ui.StatusIcon(g, tone, new RectangleF(Pad, Pad, T.F(32), T.F(32)));
            Arrange(g, Width, false);
        }

        protected override void Dispose(bool disposing)
        {
            // AppWindow.ShowCards disposes message cards it drops, which stops the spinner here.
            if (disposing && spin != null) spin.Dispose();
            base.Dispose(disposing);
        }
    }
}
