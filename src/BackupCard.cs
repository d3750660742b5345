using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector {
    /// <summary>Card that backs up installed drivers, opens the backup folder and creates a restore point.</summary>
    internal sealed class BackupCard : CardBase {
        private readonly FlatButton backupButton;
        private readonly FlatButton openButton;
        private readonly FlatButton restoreButton;
        private string detail;
        private string footnote;
        private Tone tone;
        /// <summary>
        /// Mirrors the last canOpen passed to SetState; Arrange uses it to decide whether the open
        /// button joins the button row.
        /// </summary>
        private bool canOpenFolder;
        private string intro = string.Empty;
        private string status = string.Empty;
        /// <summary>
        /// A negative value means no progress bar is drawn or reserved; any value of 0 or more
        /// shows the bar.
        /// </summary>
        private double fraction = -1d;

        public BackupCard(Theme t) : base(t) {
            Title = "Driver backup";
            Span = 6;
            backupButton = new FlatButton(t, "Back up drivers", ButtonKind.Primary, "\uE74E");
            // Each click handler checks for null first, so a click with no Action assigned does
            // nothing.
            backupButton.Click += (sender, e) => {
                if (BackupClicked != null) BackupClicked();
            };
            AddButton(backupButton);
            openButton = new FlatButton(t, "Open folder", ButtonKind.Secondary, "\uE8E5");
            openButton.Click += (sender, e) => {
                if (OpenClicked != null) OpenClicked();
            };
            AddButton(openButton);
            restoreButton = new FlatButton(t, "Create a restore point", ButtonKind.Link, "\uEA18");
            restoreButton.Click += (sender, e) => {
                if (RestoreClicked != null) RestoreClicked();
            };
            AddButton(restoreButton);
            // Hidden until SetState passes canOpen as true.
            openButton.Visible = false;
        }

        public Action BackupClicked { get; set; }

        public Action OpenClicked { get; set; }

        public Action RestoreClicked { get; set; }

        /// <summary>
        /// A null intro is stored as empty text, while a null or empty footnote is simply skipped
        /// by Arrange; layout is redone because the card height depends on both.
        /// </summary>
        public void SetText(string newIntro, string newFootnote) {
            intro = newIntro ?? string.Empty;
            footnote = newFootnote;
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// While running is true the backup button is disabled and relabelled, which blocks a
        /// second backup from starting; canOpen both shows the open button and adds it to the
        /// flowed row.
        /// </summary>
        public void SetState(Tone newTone, string newStatus, string newDetail, double newFraction, bool running, bool canOpen) {
            tone = newTone;
            status = newStatus ?? string.Empty;
            detail = newDetail;
            fraction = newFraction;
            backupButton.Enabled = !running;
            backupButton.SetText(running ? "Backing up…" : "Back up drivers");
            canOpenFolder = canOpen;
            openButton.Visible = canOpen;
            LayoutChildren();
            Invalidate();
        }

        /// <summary>Lays out (and, with a Graphics, paints) the card; returns the total height.</summary>
        private int Arrange(Graphics g, int width, bool apply) {
            int left = Pad;
            // Content width never drops below the scaled 140, even on very narrow cards.
            int contentWidth = Math.Max(T.S(140), width - Pad * 2);
            int y = Pad + TitleHeight;

            int introHeight = Ui.WrappedHeight(intro, T.Body, contentWidth);
            if (g != null) {
                Ui.Wrapped(g, intro, T.Body, Palette.Muted, new Rectangle(left, y, contentWidth, introHeight));
            }
            y += introHeight + T.S(16);

            // Status and detail text are indented by 34 scaled units to leave room for the 22-unit
            // status icon at the left edge.
            int textLeft = left + T.S(34);
            int textWidth = contentWidth - T.S(34);
            if (g != null) {
                Ui.StatusIcon(g, tone, new RectangleF(left, y + T.F(1), T.F(22), T.F(22)));
            }
            // The status row is at least as tall as the icon, so one short line still clears it.
            int statusHeight = Math.Max(T.S(22), Ui.WrappedHeight(status, T.BodyBold, textWidth));
            if (g != null) {
                Ui.Wrapped(g, status, T.BodyBold, Palette.Text, new Rectangle(textLeft, y + T.S(1), textWidth, statusHeight));
            }
            y += statusHeight;

            if (!string.IsNullOrEmpty(detail)) {
                y += T.S(2);
                int detailHeight = Ui.WrappedHeight(detail, T.Small, textWidth);
                if (g != null) {
                    Ui.Wrapped(g, detail, T.Small, Palette.Muted, new Rectangle(textLeft, y, textWidth, detailHeight));
                }
                y += detailHeight;
            }

            // For example, a fraction of 0.5 adds a 10-unit gap and an 8-unit bar, so y grows by
            // 18 scaled units.
            if (fraction >= 0d) {
                y += T.S(10);
                if (g != null) {
                    Ui.Bar(g, new RectangleF(textLeft, y, textWidth, T.F(8)), fraction,
                        Palette.Of(tone == default(Tone) ? Tone.Info : tone), Palette.Track);
                }
                y += T.S(8);
            }

            y += T.S(18);
            // Buttons flow in a fixed order: backup, then open when allowed, then restore; Flow
            // returns the y below the last row.
            List<Control> buttons = new List<Control> { backupButton };
            if (canOpenFolder) {
                buttons.Add(openButton);
            }
            buttons.Add(restoreButton);
            y = UiX.Flow(buttons, left, y, contentWidth, T.S(8), apply);

            if (!string.IsNullOrEmpty(footnote)) {
                y += T.S(14);
                int footnoteHeight = Ui.WrappedHeight(footnote, T.Small, contentWidth);
                if (g != null) {
                    Ui.Wrapped(g, footnote, T.Small, Palette.Faint, new Rectangle(left, y, contentWidth, footnoteHeight));
                }
                y += footnoteHeight;
            }
            // Bottom padding is added so the returned value is the full card height.
            return y + Pad;
        }

        public override int MeasureHeight(int width) {
            return Arrange(null, width, false);
        }

        protected override void LayoutChildren() {
            // Skips layout until both buttons exist, since the fields stay null until the
            // constructor assigns them.
            if (backupButton == null || restoreButton == null) return;
            Arrange(null, Width, true);
        }

        protected override void PaintContent(Graphics g) {
            // Painting passes apply as false, so drawing never moves child controls.
            Arrange(g, Width, false);
        }
    }
}
