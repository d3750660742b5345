/*
 * Shows a device list as one custom-painted card: a search field, filter chips with counts, and
 * collapsible groups of device rows that expand into a detail panel. SetData loads records and
 * resets state. Search text (after a debounce), chip clicks and row clicks change the query,
 * filter, expanded groups, selection or page limit, and then call Changed. Regroup turns the
 * filtered records into sorted groups. BuildRows walks those groups into a flat list of rows with
 * fixed tops and heights, which it either stores for painting and hit testing or only sums for
 * MeasureHeight. The copy and web buttons are real controls, placed inside the selected device's
 * detail panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector {
  // -------------------------------------------------------------
  //  The categories card -- search bar, filter chips, grouped tree
  // -------------------------------------------------------------
  //
  //  The device list is data, not controls: rows are built into a list and
  //  painted in PaintContent. MeasureHeight builds the same rows without
  //  touching any control, and painting only draws the rows inside the clip.

  sealed class DriversCard : CardBase {
    // ---- how much to paint at once -------------------------------
    // After this many device rows an explicit "show more" row ends the list.
    // Keeps the page height bounded even if a machine reports thousands of
    // devices.
    const int PageRows = 150;

    /// <summary>
    /// Order matters: chips[i] belongs to Filters[i], and SetData and SetFilter use that index when
    /// they set labels and the selected chip.
    /// </summary>
    static readonly DriverFilter[] Filters = new DriverFilter[] {
      DriverFilter.All, DriverFilter.Problems, DriverFilter.ThirdParty,
      DriverFilter.Microsoft, DriverFilter.Old
    };

    /// <summary>
    /// Base label for each filter chip; SetData appends a device count, e.g. "Problems  3".
    /// </summary>
    static string FilterName(DriverFilter f) {
      switch (f) {
        case DriverFilter.Problems:   return "Problems";
        case DriverFilter.ThirdParty: return "Third-party";
        case DriverFilter.Microsoft:  return "Microsoft";
        case DriverFilter.Old:        return "Older than " + DeviceRecord.OldYears.ToString(CultureInfo.InvariantCulture) + " years";
        default:                      return "All";
      }
    }

    // ---- model ---------------------------------------------------

    sealed class Group {
      /// <summary>
      /// Title is the case-insensitive grouping key as Regroup received it; Problems and Old are
      /// counted once in Regroup and drive the group's status chips.
      /// </summary>
      public string Title;
      public readonly List<DeviceRecord> Devices = new List<DeviceRecord>();
      public int Problems, Old;
    }

    /// <summary>
    /// Header exists only in the wide layout, Detail directly follows the selected device, More
    /// ends the list at `limit`, and Empty stands alone when no group survives filtering.
    /// </summary>
    enum RowKind { Header, Group, Device, Detail, More, Empty }
    /// <summary>
    /// Rows are contiguous: each Top equals the previous Top plus Height, because AddRow returns
    /// the running bottom.
    /// </summary>
    sealed class Row {
      public RowKind Kind;
      public int Top, Height;
      public Group Group;       // owning group for Group rows and member rows
      public DeviceRecord Device;
    }

    /// <summary>
    /// The full scan result; filtering never removes anything from it, only from `groups`.
    /// </summary>
    readonly List<DeviceRecord> devices = new List<DeviceRecord>();
    /// <summary>
    /// Keyed by group title with the same case-insensitive comparer GroupBy uses, so one entry
    /// matches one group.
    /// </summary>
    readonly HashSet<string> expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    List<Group> groups = new List<Group>();
    List<Row> rows = new List<Row>();
    /// <summary>
    /// -1 never equals a control width, so setting it makes the next EnsureRows rebuild.
    /// </summary>
    int rowsWidth = -1;                // card width `rows` were built for

    string query = string.Empty;
    DriverFilter filter;
    DeviceRecord selected;
    /// <summary>
    /// Index into `rows` of the hovered clickable row, or -1; Changed resets it because indices
    /// shift when rows are rebuilt.
    /// </summary>
    int hover = -1;
    /// <summary>
    /// Maximum device rows before the More row; each More click adds PageRows, and Regroup resets
    /// it.
    /// </summary>
    int limit = PageRows;
    /// <summary>
    /// Every IsOld check uses the scan time passed to SetData, not the current clock.
    /// </summary>
    DateTime now = DateTime.Now;
    SupportTarget support = new SupportTarget();

    // ---- controls ------------------------------------------------
    readonly TextBox box;
    readonly ToggleChip[] chips;
    readonly FlatButton toggleAll;
    readonly FlatButton copyButton;
    readonly FlatButton webButton;
    readonly Timer debounce;
    Theme applied;                   // theme the controls were last styled with
    Rectangle fieldRect;             // the search field's painted border
    /// <summary>
    /// Lets SetData clear the box without TextChanged restarting the debounce.
    /// </summary>
    bool settingText;                // set while the box text is changed from code

    public DriversCard(Theme t) : base(t) {
      Title = "Devices and drivers";
      SetStyle(ControlStyles.OptimizedDoubleBuffer, false);   // we buffer ourselves
      SetStyle(ControlStyles.StandardDoubleClick, false);     // never a double click

      // The query is applied 220 ms after typing stops.
      debounce = new Timer();
      // Each keystroke restarts the timer, so Tick fires only after a 220 ms pause; stopping it in
      // Tick makes it fire once.
      debounce.Interval = 220;
      debounce.Tick += delegate {
        debounce.Stop();
        // ApplyQuery ignores text that trims to the current query, so a tick after Enter has
        // already applied it does nothing.
        ApplyQuery(box.Text);
      };
      box = UiX.MakeBox(t);
      box.TextChanged += delegate {
        // Stop followed by Start restarts the full interval instead of keeping the time already
        // elapsed.
        if (!settingText) { debounce.Stop(); debounce.Start(); }
      };
      box.KeyDown += delegate(object s, KeyEventArgs e) {
        // Escape with an empty box is left unhandled and goes on to normal handling. Clearing
        // raises TextChanged, so the empty query arrives through the debounce.
        if (e.KeyCode == Keys.Escape && box.TextLength > 0) {
          box.Text = string.Empty;            // Escape clears rather than closing
          e.Handled = true; e.SuppressKeyPress = true;
        } else if (e.KeyCode == Keys.Return) {
          // Enter applies the text at once instead of waiting for the debounce.
          debounce.Stop();
          ApplyQuery(box.Text);
          e.Handled = true; e.SuppressKeyPress = true;
        }
      };
      // Repaint the field border when focus changes.
      box.GotFocus += delegate { Invalidate(Rectangle.Inflate(fieldRect, 2, 2)); };
      // The invalidated area extends 2 px past fieldRect on every side, so the border can be
      // redrawn in its focused or unfocused style.
      box.LostFocus += delegate { Invalidate(Rectangle.Inflate(fieldRect, 2, 2)); };
      box.AccessibleName = "Search devices and drivers";
      Controls.Add(box);
      UiX.SetCue(box, "Search devices, drivers or hardware IDs");

      chips = new ToggleChip[Filters.Length];
      for (int i = 0; i < Filters.Length; i++) {
        // Copied into a loop-local variable so each Click closure keeps its own filter; capturing
        // the shared loop variable `i` would give every chip the final value.
        DriverFilter f = Filters[i];
        ToggleChip chip = new ToggleChip(t, FilterName(f));
        chip.Click += delegate { SetFilter(f); };
        chips[i] = chip;
        Controls.Add(chip);
      }
      // Matches the All chip at startup; SetData and SetFilter re-sync the selection later.
      chips[0].Selected = true;

      toggleAll = new FlatButton(t, "Expand all", ButtonKind.Link, null);
      toggleAll.Compact = true;
      toggleAll.Click += delegate { ToggleAll(); };
      AddButton(toggleAll);

      // The per-device actions, shown only with a selected device.
      copyButton = new FlatButton(t, "Copy hardware ID", ButtonKind.Secondary, "\uE8C8");
      copyButton.Compact = true;
      // Does nothing unless a device is selected and the host has set the callback.
      copyButton.Click += delegate { if (selected != null && CopyId != null) CopyId(selected); };
      AddButton(copyButton);
      webButton = new FlatButton(t, "Search the web for this ID", ButtonKind.Secondary, "\uE774");
      webButton.Compact = true;
      webButton.Click += delegate { if (selected != null && SearchId != null) SearchId(selected); };
      AddButton(webButton);
      // Hidden until LayoutChildren finds a Detail row to place them in.
      copyButton.Visible = webButton.Visible = false;
      copyButton.BackColor = webButton.BackColor = Palette.Page;
    }

    /// <summary>
    /// Invoked by Changed after content height may have changed, so the host can call MeasureHeight
    /// again and restack the cards.
    /// </summary>
    public Action RelayoutRequest { get; set; }
    // Both act on the selected device.
    public Action<DeviceRecord> CopyId { get; set; }
    public Action<DeviceRecord> SearchId { get; set; }

    // ---- filtering -----------------------------------------------

    public void SetData(IEnumerable<DeviceRecord> list, DateTime scanTime, SupportTarget target) {
      // Replaces the records and resets selection, filter and query, so nothing from a previous
      // scan carries over.
      devices.Clear();
      devices.AddRange(list);
      now = scanTime;
      support = target ?? new SupportTarget();
      selected = null;           // a new scan invalidates the previous selection
      filter = DriverFilter.All;
      query = string.Empty;
      // The query field is already cleared directly, so the box is emptied with the debounce
      // suppressed.
      settingText = true; box.Text = string.Empty; settingText = false;

      for (int i = 0; i < chips.Length; i++) {
        // Chip counts cover all devices under that filter and ignore the search text. Count runs
        // at once inside the iteration, so capturing `i` here is immediate.
        chips[i].SetLabel(FilterName(Filters[i]) + "  " + devices.Count(d => Matches(d, Filters[i])).ToString(CultureInfo.InvariantCulture));
        chips[i].Selected = Filters[i] == filter;
      }

      // Counted with the same case-insensitive comparer Regroup groups by, so the title note
      // agrees with the number of group rows under the All filter with no search.
      int groupCount = devices.Select(d => d.GroupTitle).Distinct(StringComparer.OrdinalIgnoreCase).Count();
      TitleNote = Fmt.Plural(devices.Count, "device", "devices") + " in " + Fmt.Plural(groupCount, "class", "classes");

      // Default expansion is recomputed for the new data before Changed rebuilds rows.
      Regroup(true);
      Changed();
    }

    /// <summary>
    /// Also the chip Click handler; it resets expansion to the defaults for the new filter.
    /// </summary>
    public void SetFilter(DriverFilter f) {
      filter = f;
      for (int i = 0; i < chips.Length; i++) chips[i].Selected = Filters[i] == f;
      Regroup(true);
      Changed();
    }

    void ApplyQuery(string text) {
      // Trimmed so leading or trailing spaces alone do not regroup and reset expansion.
      string q = (text ?? string.Empty).Trim();
      if (q == query) return;
      query = q;
      Regroup(true);
      Changed();
    }

    bool Matches(DeviceRecord d, DriverFilter f) {
      switch (f) {
        case DriverFilter.Problems:   return d.NeedsAttention;
        case DriverFilter.ThirdParty: return d.IsThirdParty;
        // Microsoft requires an installed driver, so a driverless device that is not third-party
        // appears under neither of these two filters.
        case DriverFilter.Microsoft:  return d.HasDriver && !d.IsThirdParty;
        case DriverFilter.Old:        return d.IsOld(now);
        default:                      return true;
      }
    }

    /// <summary>
    /// Pipeline: filter chip, then search tokens (all must match), then grouping, then sorting.
    /// Also resets the page limit and forces a row rebuild.
    /// </summary>
    void Regroup(bool resetExpansion) {
      string q = query.ToUpperInvariant();
      string[] tokens = q.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      IEnumerable<DeviceRecord> filtered = devices.Where(d => Matches(d, filter));
      // Tokens are ANDed. For example, "usb hub" keeps only devices whose Haystack contains both
      // "USB" and "HUB", since the query was upper-cased with the invariant culture.
      if (tokens.Length > 0) filtered = filtered.Where(d => tokens.All(tk => d.Haystack.Contains(tk)));

      // Groups come out ordered by title, case-insensitively, matching the order of the group
      // rows.
      groups = filtered.GroupBy(d => d.GroupTitle, StringComparer.OrdinalIgnoreCase)
        .Select(g => {
          Group grp = new Group();
          grp.Title = g.Key;
          // Problems first: a healthy list is hundreds of rows and the few that
          // need attention should not have to be hunted for.
          grp.Devices.AddRange(g.OrderBy(d => d.NeedsAttention ? 0 : 1).ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase));
          grp.Problems = grp.Devices.Count(d => d.NeedsAttention);
          grp.Old = grp.Devices.Count(d => d.IsOld(now));
          return grp;
        })
        .OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase)
        .ToList();

      // With resetExpansion false the current expanded set is kept as is.
      if (resetExpansion) {
        expanded.Clear();
        // A narrowed view opens every group; otherwise only groups with problems,
        // or small groups with older drivers, start open.
        bool narrow = filter != DriverFilter.All || tokens.Length > 0;
        foreach (Group g in groups) {
          // For example, a group of 10 devices with one old driver and no problems opens, while a
          // group of 20 with old drivers stays closed.
          if (narrow || g.Problems > 0 || (g.Old > 0 && g.Devices.Count <= 16)) expanded.Add(g.Title);
        }
      }
      // A selected device that is no longer in any group loses its selection, so no Detail row or
      // action buttons refer to a hidden device.
      if (selected != null && !groups.Any(g => g.Devices.Contains(selected))) selected = null;
      limit = PageRows;
      rowsWidth = -1;
    }

    void ToggleAll() {
      // If every group is open, all collapse; otherwise all open. With no groups `all` is false
      // and nothing is added.
      bool all = groups.Count > 0 && groups.All(g => expanded.Contains(g.Title));
      expanded.Clear();
      if (!all) foreach (Group g in groups) expanded.Add(g.Title);
      Changed();
    }

    /// <summary>
    /// The single step after any state change: rows are invalidated, hover is cleared because row
    /// indices change, and then controls, host layout and painting are refreshed.
    /// </summary>
    void Changed() {
      rowsWidth = -1;
      hover = -1;
      // Uses the same test as ToggleAll, so the label always names the action a click would take.
      bool all = groups.Count > 0 && groups.All(g => expanded.Contains(g.Title));
      toggleAll.SetText(all ? "Collapse all" : "Expand all");
      LayoutChildren();
      if (RelayoutRequest != null) RelayoutRequest();
      Invalidate();
    }

    // ---- layout + measuring --------------------------------------

    bool Wide(int width) { return (width - Pad * 2) >= T.S(860); }

    protected override void LayoutChildren() {
      if (box == null || chips == null) return;                 // mid-construction

      // Controls are restyled only when the theme object itself changes, compared by reference,
      // and that also invalidates rows because sizes may change.
      if (!object.ReferenceEquals(applied, T)) {
        applied = T;
        box.Font = T.Body;
        foreach (ToggleChip chip in chips) chip.SetTheme(T);
        rowsWidth = -1;
      }

      // The toolbar comes before EnsureRows, and rows before the buttons, because the detail
      // buttons are positioned from the Detail row's Top.
      LayoutToolbar(Width, true);
      EnsureRows();

      // There is at most one Detail row, since only the selected device gets one.
      Row detail = rows.FirstOrDefault(r => r.Kind == RowKind.Detail);
      copyButton.Visible = detail != null; webButton.Visible = detail != null;
      if (detail != null) {
        int y = DetailButtonsTop(detail), bx = DetailPanel(detail).X + T.S(14);
        copyButton.Location = new Point(bx, y);
        webButton.Location = new Point(bx + copyButton.Width + T.S(8), y);
        // A device without a primary hardware ID keeps the buttons visible but disabled.
        bool enabled = detail.Device.PrimaryId != null; copyButton.Enabled = webButton.Enabled = enabled;
      }
    }

    // Toolbar = search box + filter chips (+ the Expand all action). Returns the
    // y where the rows begin. When `apply` is false this is a pure measurement
    // used by MeasureHeight, which must not move child controls from inside that
    // call.
    int LayoutToolbar(int width, bool apply) {
      int x = Pad, y = Pad + TitleHeight;
      int innerW = Math.Max(T.S(120), width - Pad * 2);

      int fieldH = T.S(36);
      // Breakpoints (scaled): an inner width of 1000 or more gives a 380 px field, 660 to 999
      // gives 300, and anything narrower gives the full width, which pushes every chip to later
      // lines.
      int searchW = innerW >= T.S(1000) ? T.S(380) : (innerW >= T.S(660) ? T.S(300) : innerW);
      int cx = x + searchW + T.S(16);
      // The first chip line is centred vertically on the search field.
      int cy = y + (fieldH - ChipRow) / 2;
      int bottom = y + fieldH;
      bool firstWrap = true;

      List<Control> items = new List<Control>(chips);
      items.Add(toggleAll);
      foreach (Control c in items) {
        // Wrap only if the item would cross the right edge and is not already at the line start,
        // so an item wider than the line still takes a line of its own.
        if (cx + c.Width > x + innerW && cx > x) {
          cx = x;
          // The first wrap drops below the field with a 10 px gap; each later wrap steps one chip
          // row plus 8.
          cy = firstWrap ? y + fieldH + T.S(10) : cy + ChipRow + T.S(8);
          firstWrap = false;
        }
        if (apply) c.Location = new Point(cx, cy + (ChipRow - c.Height) / 2);
        cx += c.Width + T.S(8);
        bottom = Math.Max(bottom, cy + ChipRow);
      }

      if (apply) {
        fieldRect = new Rectangle(x, y, searchW, fieldH);
        int h = box.Height;              // single-line height for the current font
        // The text box is inset 38 px to leave room for the search icon PaintContent draws at
        // X+13, and it is 50 px narrower than the field, but never narrower than 40.
        box.SetBounds(x + T.S(38), y + (fieldH - h) / 2, Math.Max(T.S(40), searchW - T.S(50)), h);
      }
      // Rows begin 16 px below the lowest field or chip line.
      return bottom + T.S(16);
    }

    // The height of one chip row.
    int ChipRow { get { return T.S(30); } }

    // One device row. The wide layout is a six-column table; the narrow one stacks
    // two lines. Both are fixed heights so the row list can be indexed for hit
    // testing and so MeasureHeight needs no per-row arithmetic at all.
    int RowHeight(RowKind k, bool wide) {
      // Detail rows are sized by DetailHeight; Empty falls to the 60 px default.
      switch (k) {
        case RowKind.Header: return T.S(30);
        case RowKind.Group:  return T.S(46);
        case RowKind.Device: return wide ? T.S(50) : T.S(58);
        case RowKind.More:   return T.S(48);
        default:             return T.S(60);
      }
    }

    int DetailHeight(int width, DeviceRecord d) {
      // Same width as DetailPanel (Width - Pad - (Pad + 40), at least 100), so wrapped-note
      // heights agree between measuring, painting and button placement.
      int innerW = Math.Max(T.S(100), width - Pad - (Pad + T.S(40)));
      // Mirrors DetailPanel and DetailButtonsTop: 2 px panel offset, 12 px top padding, 25 px per
      // line. At scale 1 with 5 lines, no note and button height B, the total is
      // 2+12+125+12+B+14+12 = 177+B.
      int h = T.S(2) + T.S(12) + DetailLines(d).Count * T.S(25);
      string note = DetailNote(d);
      if (note != null) h += T.S(8) + Ui.WrappedHeight(note, T.Small, innerW - T.S(28));
      return h + T.S(12) + copyButton.Height + T.S(14) + T.S(12);
    }

    // Measure only -- never touches controls. Returns the total height needed so
    // the page can stack this card's exact size above the one below.
    public override int MeasureHeight(int width) {
      // Passing a null target sums heights without storing rows, so this works from any width
      // without disturbing the cached list.
      return BuildRows(width, null);
    }

    // ---- row model -----------------------------------------------

    void EnsureRows() {
      // The cache is keyed on width; state changes force a rebuild by setting rowsWidth to -1.
      if (rowsWidth == Width) return;
      List<Row> made = new List<Row>();
      BuildRows(Width, made);
      rows = made; rowsWidth = Width;
    }

    // Builds (or measures) the row list. When `target` is null this is a
    // pure measurement and does not touch fields. Returns the total height in px.
    int BuildRows(int width, List<Row> target) {
      // Rows start under the toolbar, measured without moving any control.
      int bottom = LayoutToolbar(width, false);
      bool wide = Wide(width);

      if (wide) bottom = AddRow(target, RowKind.Header, bottom, RowHeight(RowKind.Header, true), null, null);

      // With no groups the loop below adds nothing, so this row alone follows the toolbar.
      if (groups.Count == 0) {
        bottom = AddRow(target, RowKind.Empty, bottom, RowHeight(RowKind.Empty, wide), null, null);
      }

      // `drawn` counts only device rows across all groups. With limit 150, group A (100 devices)
      // and group B (80), both open: all of A shows, 50 of B, then More, and later groups get no
      // rows at all.
      int drawn = 0;
      bool stop = false;
      foreach (Group g in groups) {
        if (stop) break;          // limit reached -- Show more row already emitted
        bottom = AddRow(target, RowKind.Group, bottom, RowHeight(RowKind.Group, wide), g, null);
        if (!expanded.Contains(g.Title)) continue;
        foreach (DeviceRecord d in g.Devices) {
          if (drawn >= limit) {
            bottom = AddRow(target, RowKind.More, bottom, RowHeight(RowKind.More, wide), null, null);
            stop = true;
            break;
          }
          bottom = AddRow(target, RowKind.Device, bottom, RowHeight(RowKind.Device, wide), g, d);
          drawn++;
          // The Detail row sits directly under its device, so hit testing and painting see it in
          // list order.
          if (!object.ReferenceEquals(d, selected)) continue;
          bottom = AddRow(target, RowKind.Detail, bottom, DetailHeight(width, d), g, d);
        }
      }
      return bottom + Pad - T.S(6);
    }

    /// <summary>
    /// Returns the new running bottom whether or not a row is stored.
    /// </summary>
    static int AddRow(List<Row> target, RowKind kind, int top, int height, Group g, DeviceRecord d) {
      if (target != null) target.Add(new Row { Kind = kind, Top = top, Height = height, Group = g, Device = d });
      return top + height;
    }

    // ---- painting ------------------------------------------------

    protected override void OnPaintBackground(PaintEventArgs e) {
    }

    protected override void OnPaint(PaintEventArgs e) {
      Rectangle clip = e.ClipRectangle;
      // An empty clip has nothing to paint.
      if (clip.Width <= 0 || clip.Height <= 0) return;
      // A very tall region is painted directly rather than through one huge buffer.
      if (clip.Height > T.S(2400)) {
        base.OnPaint(e);
        return;
      }
      // The buffer is only as large as the clip, which keeps memory bounded for partial repaints.
      using (BufferedGraphics buffer = BufferedGraphicsManager.Current.Allocate(e.Graphics, clip)) {
        // The buffer covers only the clip, so drawing outside it is discarded. Where the buffer
        // starts at its own origin (Mono) it is moved so card coordinates land on the clip.
        if (buffer.Graphics.VisibleClipBounds.Location != (PointF)clip.Location) buffer.Graphics.TranslateTransform(-clip.X, -clip.Y);
        buffer.Graphics.SetClip(clip);
        // Base painting runs against the buffer graphics, and the result is copied to the screen
        // in one step.
        base.OnPaint(new PaintEventArgs(buffer.Graphics, clip));
        buffer.Render(e.Graphics);
      }
    }

    protected override void PaintContent(Graphics g) {
      // Rebuilds rows first if the width or state changed since the last layout.
      EnsureRows();

      UiX.Field(g, T, fieldRect, box.Focused);
      if (T.Icons != null) {
        Size s = Ui.Measure(UiX.Search, T.Icons);
        // The icon sits at X+13; the text box begins at X+38.
        Ui.TextAt(g, UiX.Search, T.Icons, Palette.Faint, fieldRect.X + T.S(13), fieldRect.Y + (fieldRect.Height - s.Height) / 2 + T.S(1));
      }

      // ---- rows ---------------------------------------------------

      RectangleF clip = g.ClipBounds;
      bool wide = Wide(Width);
      int[] cols = Columns(Width);

      // The first group gets no separator above it. Skipped group rows also clear the flag, so a
      // visible group lower down still gets its line.
      bool firstGroup = true;                // true until the first group row is passed
      for (int i = 0; i < rows.Count; i++) {
        Row r = rows[i];
        bool isGroup = r.Kind == RowKind.Group;
        // Rows wholly outside the clip are skipped; because each row's Top is stored, no
        // arithmetic is needed.
        if (r.Top > clip.Bottom || r.Top + r.Height < clip.Top) {
          if (isGroup) firstGroup = false;
          continue;                          // outside the invalidated region
        }
        switch (r.Kind) {
          case RowKind.Header: PaintHeader(g, r, cols); break;
          case RowKind.Group:  PaintGroup(g, r, i, firstGroup); break;
          case RowKind.Device: PaintDevice(g, r, i, wide, cols); break;
          case RowKind.Detail: PaintDetail(g, r); break;
          case RowKind.More: {
            // The count is devices in open groups minus limit, floored at 0 and capped at
            // PageRows. With 400 such devices and limit 150 it reads 150; with 200 it reads 50.
            string label = "Show " + Math.Min(PageRows, Math.Max(0, groups.Where(gr => expanded.Contains(gr.Title)).Sum(gr => gr.Devices.Count) - limit)).ToString(CultureInfo.InvariantCulture) + " more devices";
            if (i == hover) Ui.Fill(g, Palette.IndigoSoft, new RectangleF(Pad, r.Top + T.F(4), Width - Pad * 2, r.Height - T.F(8)), T.F(8));
            Ui.TextCentered(g, label, T.BodyBold, Palette.Indigo, Pad, r.Top + (r.Height - Ui.Measure("Ag", T.BodyBold).Height) / 2, Width - Pad * 2);
            break;
          }
          case RowKind.Empty:
            // The message depends on whether a search query is active.
            Ui.TextFit(g, query.Length > 0 ? "No devices match “" + query + "”." : "No devices in this filter.",
              T.Body, Palette.Muted, Pad + T.S(4), r.Top + T.S(18), Width - Pad * 2);
            break;
        }
        if (isGroup) firstGroup = false;
      }
    }

    // Column x-positions (left edges) plus a final right edge, as fractions of the
    // usable width from the first column's left indent.
    int[] Columns(int width) {
      // The sixth fraction runs to the right edge; the returned array has seven entries, and c[6]
      // is that edge.
      double[] f = { 0.31, 0.18, 0.16, 0.10, 0.10, 0.15 };   // must total exactly 1.0
      // Indent so columns read as nested under a group's icon.
      int left = Pad + T.S(40);
      int usable = width - Pad - left;
      int[] c = new int[f.Length + 1];
      c[0] = left;
      double acc = 0;
      // Each edge is computed from the running sum rather than by adding widths, so truncation
      // does not build up; with usable 1000, c[1] is about left + 310.
      for (int k = 0; k < f.Length; k++) { acc += f[k]; c[k + 1] = left + (int)(usable * acc); }
      return c;
    }

    void PaintHeader(Graphics g, Row r, int[] cols) {
      string[] names = { "DEVICE", "DRIVER PROVIDER", "VERSION", "DATE", "SIGNATURE", "DRIVER PACKAGE" };
      int h = Ui.Measure("A", T.Label).Height;
      for (int k = 0; k < names.Length; k++) {
        // Each label is fitted to its column width minus 10 px.
        Ui.TextFit(g, names[k], T.Label, Palette.Muted, cols[k], r.Top + (r.Height - h) / 2, cols[k + 1] - cols[k] - T.S(10));
      }
      using (Pen p = new Pen(Palette.Border)) g.DrawLine(p, Pad, r.Top + r.Height - 1, Width - Pad, r.Top + r.Height - 1);
    }

    void PaintGroup(Graphics g, Row r, int index, bool first) {
      Group grp = r.Group;
      bool open = expanded.Contains(grp.Title);

      // The hover fill replaces the separator line for that row.
      if (index == hover) Ui.Fill(g, Palette.Hover, new RectangleF(Pad - T.F(6), r.Top + T.F(3), Width - Pad * 2 + T.F(12), r.Height - T.F(6)), T.F(8));
      else if (!first) using (Pen p = new Pen(Palette.Track)) g.DrawLine(p, Pad, r.Top, Width - Pad, r.Top);

      int cy = r.Top + r.Height / 2;
      if (T.Icons != null) {
        string chev = open ? UiX.ChevronDown : UiX.ChevronRight;
        Size s = Ui.Measure(chev, T.Icons);
        // The chevron is drawn from the icon font when present; otherwise a plus or dash stands
        // in.
        Ui.TextAt(g, chev, T.Icons, Palette.Muted, Pad + T.S(12) - s.Width / 2 + T.S(6), cy - s.Height / 2 + T.S(1));
      } else {
        Ui.TextAt(g, open ? "–" : "+", T.BodyBold, Palette.Muted, Pad + T.S(10), cy - Ui.Measure("+", T.BodyBold).Height / 2);
      }

      // ---- status chips, right to left ----------------------------
      List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();
      // The attention chip takes the most serious tone among the group's flagged devices.
      if (grp.Problems > 0) chips.Add(new KeyValuePair<string, Tone>(Fmt.Plural(grp.Problems, "needs attention", "need attention"), Worst(grp.Devices)));
      if (grp.Old > 0) chips.Add(new KeyValuePair<string, Tone>(Fmt.Plural(grp.Old, "older driver", "older drivers"), Tone.Info));

      int right = Width - Pad;
      int cheight = Ui.ChipHeight(T);
      // Laid out right to left from the card edge, so the last chip sits rightmost and `right`
      // ends at the left edge of the leftmost chip minus 8.
      for (int k = chips.Count - 1; k >= 0; k--) {
        int cw = Ui.ChipWidth(T, chips[k].Key);
        right -= cw;
        Ui.Chip(g, T, chips[k].Key, chips[k].Value, right, cy - cheight / 2);
        right -= T.S(8);
      }

      // ---- title and count ----------------------------------------
      int tx = Pad + T.S(40);
      Size ts = Ui.Measure(grp.Title, T.BodyBold);
      // Leaves 60 px after the title for the count pill, but never allows the title less than 60
      // px.
      int pillMaxW = Math.Max(T.S(60), right - tx - T.S(60));
      Ui.TextFit(g, grp.Title, T.BodyBold, Palette.Text, tx, cy - ts.Height / 2, pillMaxW);

      string count = grp.Devices.Count.ToString(CultureInfo.InvariantCulture);
      Size cs = Ui.Measure(count, T.Small);
      // The pill follows the title's drawn width, clamped when the title was truncated.
      int pillX = tx + Math.Min(ts.Width, pillMaxW) + T.S(10);
      Ui.Fill(g, Palette.GreySoft, new RectangleF(pillX - T.F(7), cy - cs.Height / 2f - T.F(2), cs.Width + T.F(14), cs.Height + T.F(4)), (cs.Height + T.F(4)) / 2f);
      Ui.TextAt(g, count, T.Small, Palette.Muted, pillX, cy - cs.Height / 2);
    }

    // The most serious tone among a group's devices, for the warning/error chip.
    static Tone Worst(IEnumerable<DeviceRecord> list) {
      // Ranks Bad 3, Warn 2, Info 1, anything else 0. The strict > keeps the first device at the
      // top rank, and a list with nothing flagged returns Neutral.
      Tone worst = Tone.Neutral; int rank = -1;
      foreach (DeviceRecord d in list) {
        if (!d.NeedsAttention) continue;
        Tone t = Advice.ToneOf(d.Problem);
        int r = t == Tone.Bad ? 3 : t == Tone.Warn ? 2 : t == Tone.Info ? 1 : 0;
        if (r > rank) { rank = r; worst = t; }
      }
      return worst;
    }

    // Expands the group holding the first device that matches `predicate` and
    // selects that device.
    public void Select(Func<DeviceRecord, bool> predicate) {
      // Only filtered groups are searched. With no match nothing changes and Changed is not
      // called.
      foreach (Group g in groups) {
        DeviceRecord hit = g.Devices.FirstOrDefault(predicate);
        if (hit != null) { expanded.Add(g.Title); selected = hit; Changed(); return; }
      }
    }

    void PaintDevice(Graphics g, Row r, int index, bool wide, int[] cols) {
      DeviceRecord d = r.Device;
      // Selection takes precedence over hover for the row fill.
      RectangleF full = new RectangleF(Pad - T.F(6), r.Top + T.F(2), Width - Pad * 2 + T.F(12), r.Height - T.F(4));
      if (object.ReferenceEquals(d, selected)) Ui.Fill(g, Palette.IndigoSoft, full, T.F(8));
      else if (index == hover) Ui.Fill(g, Palette.Hover, full, T.F(8));

      float dia = T.F(18);
      if (d.NeedsAttention) {
        // The status icon sits in the indent to the left of the first column.
        Ui.StatusIcon(g, Advice.ToneOf(d.Problem), new RectangleF(cols[0] - T.F(28), r.Top + (r.Height - dia) / 2f, dia, dia));
      }

      bool old = d.IsOld(now);
      // A null label means the device gets no signature chip.
      Tone ptone; string psig = d.SignatureLabel(out ptone);

      Size h2 = Ui.Measure("Ag", T.Body), h1 = Ui.Measure("Ag", T.Small);
      if (wide) {
        // Name and manufacturer are stacked and centred as a pair in the row.
        int nameY = r.Top + (r.Height - h2.Height - h1.Height) / 2;
        int nameW = cols[1] - cols[0] - T.S(14);
        Ui.TextFit(g, d.DisplayName, T.Body, Palette.Text, cols[0], nameY, nameW);
        Ui.TextFit(g, d.Manufacturer ?? IdDb.KindLabel(d.Kind) ?? "", T.Small, Palette.Muted, cols[0], nameY + h2.Height, nameW);

        int midY = r.Top + (r.Height - h2.Height) / 2;
        if (d.HasDriver) Ui.TextFit(g, d.DriverProvider ?? "—", T.Body, Palette.Text, cols[1], midY, cols[2] - cols[1] - T.S(12));
        else Ui.TextFit(g, "No driver", T.Body, d.HasError ? Palette.Ink(Tone.Warn) : Palette.Faint, cols[1], midY, cols[2] - cols[1] - T.S(12));
        Ui.TextFit(g, d.DriverVersion ?? "", T.Body, Palette.Text, cols[2], midY, cols[3] - cols[2] - T.S(12));

        // A third-party date shows in normal text unless its year is before 2000; other dates are
        // faint. An old driver overrides both with the info colour and a dot.
        bool vendorDate = d.IsThirdParty && !(d.DriverDate.HasValue && d.DriverDate.Value.Year < 2000);
        Color dateColor = old ? Palette.Ink(Tone.Info) : (vendorDate ? Palette.Text : Palette.Faint);
        if (old) Ui.Dot(g, Palette.Indigo, cols[3] - T.F(7), r.Top + r.Height / 2f, T.F(3));
        Ui.TextFit(g, d.DateText ?? "", T.Body, dateColor, cols[3], midY, cols[4] - cols[3] - T.S(10));

        if (psig != null) Ui.Chip(g, T, psig, ptone, cols[4], r.Top + (r.Height - Ui.ChipHeight(T)) / 2);

        // Driver package file, flush in its own column so it can never wrap.
        Ui.TextFit(g, d.InfOriginal ?? d.InfName ?? "", T.Body, Palette.Muted, cols[5], midY, cols[6] - cols[5]);
      } else {
        // The narrow layout uses two lines: the name plus a right-aligned chip, then a summary
        // line.
        int twoY = r.Top + (r.Height - h2.Height - h1.Height - T.S(2)) / 2;
        int chipW = psig != null ? Ui.ChipWidth(T, psig) : 0;
        int x2 = Width - Pad - T.S(8);
        if (psig != null) Ui.Chip(g, T, psig, ptone, x2 - chipW, twoY);
        // The name's width shrinks by the chip width so the two never overlap.
        Ui.TextFit(g, d.DisplayName, T.Body, Palette.Text, cols[0], twoY, x2 - cols[0] - chipW - T.S(10));

        string second = d.HasDriver ? UiX.Join(new string[] { d.DriverProvider, d.DriverVersion, d.DateText, d.InfOriginal ?? d.InfName }) : "No driver installed";
        if (old) second += " · older than " + DeviceRecord.OldYears.ToString(CultureInfo.InvariantCulture) + " years";
        Ui.TextFit(g, second, T.Small, old ? Palette.Ink(Tone.Info) : Palette.Muted, cols[0], twoY + h2.Height + T.S(2), x2 - cols[0]);
      }
    }

    /// <summary>
    /// Uses the same vertical steps as DetailHeight and DetailButtonsTop; change all three
    /// together.
    /// </summary>
    void PaintDetail(Graphics g, Row r) {
      Rectangle panel = DetailPanel(r);
      // The half-pixel inset puts the 1 px stroke on whole pixels.
      RectangleF f = new RectangleF(panel.X + 0.5f, panel.Y + 0.5f, panel.Width - 1f, panel.Height - 1f);
      Ui.Fill(g, Palette.Page, f, T.F(10));
      Ui.Stroke(g, Palette.Border, 1f, f, T.F(10));

      int x = panel.X + T.S(14);
      int keyW = T.S(124);
      int valX = x + keyW + T.S(10);
      int valW = panel.Right - T.S(14) - valX;
      int y = panel.Y + T.S(12);
      int keyH = Ui.Measure("Ag", T.Body).Height;
      int monoH = Ui.Measure("Ag", T.Small).Height;
      int monoVH = Ui.Measure("Ag", T.Mono).Height;
      int lineH = T.S(25);

      foreach (KeyValuePair<string, string> kv in DetailLines(r.Device)) {
        // ID values use the mono font and are centred against the body line height.
        bool mono = kv.Key == "Hardware ID" || kv.Key == "Compatible ID";
        Ui.TextFit(g, kv.Key, T.Small, Palette.Muted, x, y + (keyH - monoH) / 2 + T.S(1), keyW);
        Ui.TextFit(g, kv.Value, mono ? T.Mono : T.Body, Palette.Text, valX, y + (mono ? (keyH - monoVH) / 2 : 0), valW);
        y += lineH;
      }

      string note = DetailNote(r.Device);
      if (note != null) {
        y += T.S(8);
        int nh = Ui.WrappedHeight(note, T.Small, panel.Width - T.S(28));
        // A note about an old driver uses the info colour, matching the old-date styling in the
        // row.
        Ui.Wrapped(g, note, T.Small, r.Device.IsOld(now) ? Palette.Ink(Tone.Info) : Palette.Muted, new Rectangle(x, y, panel.Width - T.S(28), nh));
      }
    }

    /// <summary>
    /// Indented 40 px like the columns; its height stops 12 px short of the row to leave a gap
    /// below.
    /// </summary>
    Rectangle DetailPanel(Row r) {
      int x = Pad + T.S(40);
      return new Rectangle(x, r.Top + T.S(2), Math.Max(T.S(100), Width - Pad - x), r.Height - T.S(12));
    }
    /// <summary>
    /// LayoutChildren places the buttons here, just below the lines and the optional note.
    /// </summary>
    int DetailButtonsTop(Row r) {
      Rectangle rect = DetailPanel(r);
      int y = rect.Y + T.S(12) + DetailLines(r.Device).Count * T.S(25);
      string note = DetailNote(r.Device);
      if (note != null) y += T.S(8) + Ui.WrappedHeight(note, T.Small, rect.Width - T.S(28));
      return y + T.S(12);
    }

    /// <summary>
    /// Optional lines appear only when their data exist. The line count feeds height and position
    /// in three places, so it must be the same for a given record each time.
    /// </summary>
    List<KeyValuePair<string, string>> DetailLines(DeviceRecord d) {
      List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
      IdInfo id = d.Id;
      l.Add(new KeyValuePair<string, string>("Status", d.NeedsAttention ? "Code " + d.Problem.ToString(CultureInfo.InvariantCulture) + " — " + Advice.Label(d.Problem) : "Working properly"));
      l.Add(new KeyValuePair<string, string>("Hardware ID", d.PrimaryId ?? "—"));
      string compat = d.CompatibleIds.FirstOrDefault();
      if (compat != null) l.Add(new KeyValuePair<string, string>("Compatible ID", compat));
      if (id.VendorText != null) l.Add(new KeyValuePair<string, string>("Vendor", id.VendorText + (id.BoardVendorName != null ? " · made for " + id.BoardVendorName : "")));
      // ClassText is used only when there is no DeviceName.
      string kind = UiX.Join(new string[] { IdDb.KindLabel(d.Kind), id.DeviceName, id.DeviceName == null ? id.ClassText : null });
      if (kind.Length > 0) l.Add(new KeyValuePair<string, string>("Device type", kind));

      l.Add(new KeyValuePair<string, string>("Driver", d.HasDriver ? UiX.Join(new string[] { d.DriverProvider, d.DriverVersion, d.DateText }) : "No driver installed"));
      if (d.PackageText != null) l.Add(new KeyValuePair<string, string>("Driver package", d.PackageText + (d.IsInbox ? " · built into Windows" : "")));
      if (!string.IsNullOrEmpty(d.Service)) l.Add(new KeyValuePair<string, string>("Service", d.Service));
      if (!string.IsNullOrEmpty(d.Signer)) l.Add(new KeyValuePair<string, string>("Signed by", d.Signer));
      return l;
    }

    /// <summary>
    /// The first matching case wins: old driver, then a placeholder vendor date, then a device
    /// needing attention; otherwise there is no note.
    /// </summary>
    string DetailNote(DeviceRecord d) {
      if (d.IsOld(now)) return "This driver is from " + d.DriverDate.Value.Year.ToString(CultureInfo.InvariantCulture) + ". That's not a problem by itself, but it may be worth checking " + support.Phrase + " for a newer version.";
      if (d.IsThirdParty && d.DriverDate.HasValue && d.DriverDate.Value.Year < 2000) return "The date " + d.DriverDate.Value.Year.ToString(CultureInfo.InvariantCulture) + " is a placeholder the vendor uses on purpose (common for Intel chipset files), not the real age.";
      if (d.NeedsAttention) return "See “Devices that need attention” above for what this means and how to fix it.";
      return null;
    }

    // ---- input ---------------------------------------------------

    int RowAt(int y) {
      // Rows are contiguous; a scan is fine and needs no parallel index array
      // that could drift out of sync with `rows`.
      for (int i = 0; i < rows.Count; i++) {
        // Half-open range, so a y on a boundary belongs to the lower row.
        if (y >= rows[i].Top && y < rows[i].Top + rows[i].Height) return i;
      }
      return -1;
    }

    /// <summary>
    /// Header, Detail and Empty rows ignore hover and clicks.
    /// </summary>
    bool Clickable(int i) {
      if (i < 0 || i >= rows.Count) return false;
      RowKind k = rows[i].Kind;
      return k == RowKind.Group || k == RowKind.Device || k == RowKind.More;
    }

    void InvalidateRow(int i) {
      if (i < 0 || i >= rows.Count) return;
      // Repaints the full width, covering hover fills that extend past Pad.
      Invalidate(new Rectangle(0, rows[i].Top, Width, rows[i].Height));
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      // Hit testing needs rows for the current width and state.
      EnsureRows();
      int i = RowAt(e.Y);
      if (!Clickable(i)) i = -1;
      // Only the previous and new hover rows are repainted.
      if (i != hover) { InvalidateRow(hover); hover = i; InvalidateRow(hover); }
      Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
    }
    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e);
      // InvalidateRow ignores -1, so leaving with no hover is harmless.
      InvalidateRow(hover); hover = -1;
    }
    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      // Only the left button acts.
      if (e.Button != MouseButtons.Left) return;
      EnsureRows();
      int i = RowAt(e.Y);
      if (!Clickable(i)) return;
      Row r = rows[i];
      switch (r.Kind) {
        case RowKind.Group:
          // Remove returns false when the group was closed, so the same line toggles in both
          // directions.
          if (!expanded.Remove(r.Group.Title)) expanded.Add(r.Group.Title);
          // Collapsing the group that holds the selection clears it, so the action buttons hide.
          if (selected != null && r.Group.Devices.Contains(selected) && !expanded.Contains(r.Group.Title)) selected = null;
          break;
        case RowKind.Device:
          // Clicking the selected device again deselects it.
          selected = object.ReferenceEquals(selected, r.Device) ? null : r.Device;
          break;
        case RowKind.More:
          // Reveals one more page of device rows.
          limit += PageRows;
          break;
      }
      // Rebuilds rows, resets hover and repaints after any of the three actions.
      Changed();
    }

    protected override void Dispose(bool disposing) {
      // The timer is disposed only on explicit disposal, not from a finalizer.
      if (disposing) debounce.Dispose();
      base.Dispose(disposing);
    }
  }

}
