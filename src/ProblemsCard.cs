/*
 * Two dashboard cards. The problems card shows the devices that need attention, up to a limit, and
 * each entry's icon, chips, identity line, advice steps, hardware ID box and action buttons.
 * Measuring, laying out buttons and painting all run through Entry: a null Graphics measures only,
 * and apply moves the buttons, so all three passes agree on every height. The lookup card parses a
 * pasted ID, matches it against the device list passed to SetDevices, and draws label/value rows
 * through Arrange in the same three-pass way. Both cards report user actions through delegate
 * properties, and a click does nothing while its delegate is null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
namespace LanmeLio.DriverInspector {
  /// <summary>
  /// Groups one or more devices under a single title and advice, and the first device stands for
  /// the group.
  /// </summary>
  internal sealed class ProblemEntry {
    public ProblemEntry(){ Devices=new List<DeviceRecord>(); }
    public List<DeviceRecord> Devices{get;private set;}
    /// <summary>
    /// Null when the list is empty.
    /// </summary>
    public DeviceRecord Device{get{return Devices.Count>0?Devices[0]:null;}}
    public string Title{get;set;}
    public ProblemAdvice Advice{get;set;}
  }
  internal sealed class ProblemsCard:CardBase {
    /// <summary>
    /// Kept parallel with buttons: buttons[i] holds the button row for entries[i].
    /// </summary>
    private readonly List<ProblemEntry> entries=new List<ProblemEntry>();
    private readonly List<FlatButton[]> buttons=new List<FlatButton[]>();
    /// <summary>
    /// Count of problems beyond max, shown as a footer; for example 9 problems with max 5 leaves 4
    /// here.
    /// </summary>
    private int more;
    public ProblemsCard(Theme t):base(t){ Title="Devices that need attention"; }
    public Action<string> CopyText{get;set;}
    public Action<DeviceRecord> SearchId{get;set;}
    public Action OpenDeviceManager{get;set;}
    public void Set(IEnumerable<ProblemEntry> list,int max){
      // Old buttons are removed and disposed first, so repeated calls never pile up controls.
      foreach(var row in buttons)foreach(FlatButton b in row){Controls.Remove(b);b.Dispose();}
      buttons.Clear();entries.Clear();
      // Listed once so Take and Count read the same snapshot of the sequence.
      var all=list.ToList();
      entries.AddRange(all.Take(max));
      more=all.Count-entries.Count;
      foreach(var e in entries){
        var row=new List<FlatButton>();
        var d=e.Device;
        // The ID buttons depend on the first device's ID, but the copied text joins the IDs of
        // every device that has one.
        if(d.PrimaryId!=null){
          var ids=string.Join(Environment.NewLine, e.Devices.Select(x=>x.PrimaryId).Where(x=>x!=null));
          // The label follows the device count, even when some devices have no ID.
          row.Add(Make(e.Devices.Count>1?"Copy hardware IDs":"Copy hardware ID","\uE8C8",delegate{ if(CopyText!=null)CopyText(ids); }));
          row.Add(Make("Search the web for this ID","\uE774",delegate{ if(SearchId!=null)SearchId(d); }));
        }
        // Added for every entry, so each button row has at least one button.
        row.Add(Make("Open Device Manager","\uE713",delegate{ if(OpenDeviceManager!=null)OpenDeviceManager(); }));
        buttons.Add(row.ToArray());
      }
      LayoutChildren();Invalidate();
    }
    /// <summary>
    /// Wraps the action in a compact secondary button and registers it with the card.
    /// </summary>
    private FlatButton Make(string text,string glyph,Action action){
      FlatButton b=new FlatButton(T,text,ButtonKind.Secondary,glyph);
      b.Compact=true;
      b.Click+=delegate{action();};
      AddButton(b);
      return b;
    }
    /// <summary>
    /// Shortens the device name by a leading vendor name, compared without case; vendor "Realtek"
    /// and name "Realtek RTL8111" give "RTL8111". Falls back to the class text when there is no
    /// name.
    /// </summary>
    private static string What(DeviceRecord d){
      IdInfo id=d.Id;
      string s=id.DeviceName;
      // The trailing space in the test keeps a name that only begins with the vendor's letters
      // from being cut.
      if(s!=null && id.VendorName!=null && s.StartsWith(id.VendorName+" ",StringComparison.OrdinalIgnoreCase))s=s.Substring(id.VendorName.Length+1);
      return s ?? id.ClassText;
    }
    /// <summary>
    /// Returns null when there is no vendor ID, and Entry then skips the identity line.
    /// Multi-device entries get a counted "parts of the …" phrase, with the kind label lowercased
    /// and " component" dropped.
    /// </summary>
    private static string Identity(ProblemEntry e){
      DeviceRecord d=e.Device;IdInfo id=d.Id;
      if(id.VendorId==null)return null;
      // Takes the first device's board vendor, else the first one found among the others.
      string board=id.BoardVendorName ?? e.Devices.Select(x=>x.Id.BoardVendorName).FirstOrDefault(x=>x!=null);
      if(e.Devices.Count>1)return "Identified from their hardware IDs: "+UiX.Join(id.VendorName ?? "Unknown vendor",Fmt.Plural(e.Devices.Count,"part","parts")+" of the "+(IdDb.KindLabel(d.Kind) ?? "device").ToLowerInvariant().Replace(" component",""),board!=null?"made for "+board:null);
      // ACPI and display IDs are joined without a separator; other buses read as "BusLabel
      // VEN:DEV".
      string dev=id.Bus=="ACPI"?("ACPI ID "+id.VendorId+id.DeviceId):id.Bus=="MONITOR"?("display ID "+id.VendorId+id.DeviceId):(id.BusLabel+" "+id.VendorId+":"+id.DeviceId);
      string sent=UiX.Join(id.VendorName ?? "Unknown vendor",What(d),dev,board!=null?"made for "+board:null);
      return (d.IsUnknown?"Identified from its hardware ID: ":string.Empty)+sent;
    }
    private int Entry(Graphics g,int i,int top,int width,bool apply){
      ProblemEntry e=entries[i];DeviceRecord d=e.Device;ProblemAdvice a=e.Advice;
      // The text column begins 44 scaled pixels past Pad to leave room for the 28-pixel status
      // icon, and it is never narrower than 140 scaled pixels.
      int left=Pad+T.S(44);int w=Math.Max(T.S(140),width-left-Pad);
      int y=top;
      // Every y step below sits outside the g checks, so a null-Graphics measure returns the same
      // height that painting uses.
      if(g!=null)Ui.StatusIcon(g,a.Tone,new RectangleF(Pad,y+T.F(1),T.F(28),T.F(28)));
      int titleH=Ui.Measure("Ag",T.BodyBold).Height;
      if(g!=null)Ui.TextFit(g,e.Title ?? d.DisplayName,T.BodyBold,Palette.Text,left,y+T.S(4),w);
      y+=titleH+T.S(4);
      y+=T.S(6);
      if(g!=null){
        var chips=new List<KeyValuePair<string,Tone>>();
        chips.Add(new KeyValuePair<string,Tone>("Code "+a.Code.ToString(CultureInfo.InvariantCulture)+" · "+a.Label,a.Tone));
        chips.Add(new KeyValuePair<string,Tone>(d.GroupTitle,Tone.Neutral));
        string ck=IdDb.KindLabel(d.Kind);
        // The kind chip appears only when it does not repeat the group. For group "Display
        // adapters" and kind "Display adapter", the group starts with "Display", so the chip is
        // dropped.
        if(ck!=null && !ck.StartsWith(d.GroupTitle,StringComparison.OrdinalIgnoreCase))
          if(!d.GroupTitle.StartsWith(ck.Split(' ')[0],StringComparison.OrdinalIgnoreCase))chips.Add(new KeyValuePair<string,Tone>(ck,Tone.Info));
        int cx=left;
        foreach(var c in chips){
          int cw=Ui.ChipWidth(T,c.Key);
          // Chips that would overflow end the row, but the first chip is always drawn (cx>left
          // fails for it).
          if(cx+cw>left+w && cx>left)break;
          cx+=Ui.Chip(g,T,c.Key,c.Value,cx,y)+T.S(6);
        }
      }
      // Chip height is added even when measuring, where no chips are built.
      y+=Ui.ChipHeight(T);
      string identity=Identity(e);
      if(identity!=null){
        y+=T.S(10);
        int h=Ui.WrappedHeight(identity,T.Small,w);
        if(g!=null)Ui.Wrapped(g,identity,T.Small,Palette.Ink(Tone.Info),new Rectangle(left,y,w,h));
        y+=h;
      }
      y+=T.S(8);
      int mh=Ui.WrappedHeight(a.Meaning,T.Body,w);
      if(g!=null)Ui.Wrapped(g,a.Meaning,T.Body,Palette.Muted,new Rectangle(left,y,w,mh));
      y+=mh;
      if(a.Steps.Count>0){
        y+=T.S(14);
        if(g!=null)Ui.TextAt(g,"WHAT TO DO",T.Label,Palette.Muted,left,y);
        y+=Ui.Measure("A",T.Label).Height;
        int indent=T.S(24);
        for(int s=0;s<a.Steps.Count;s++){
          y+=T.S(6);
          int sh=Ui.WrappedHeight(a.Steps[s],T.Body,w-indent);
          if(g!=null){
            Ui.TextAt(g,(s+1).ToString(CultureInfo.InvariantCulture)+".",T.BodyBold,Palette.Indigo,left,y);
            Ui.Wrapped(g,a.Steps[s],T.Body,Palette.Text,new Rectangle(left+indent,y,w-indent,sh));
          }
          y+=sh;
        }
      }
      // Up to six hardware IDs behind this entry.
      var idLines=e.Devices.Where(dv=>dv.PrimaryId!=null).Take(6).ToList();
      if(idLines.Count>0){
        y+=T.S(14);
        Size idh=Ui.Measure("Ag",T.Mono);int rowH=idh.Height;int step=rowH+T.S(8);
        // Each row takes rowH plus 8, plus 14 of padding less the last row's 8 gap. Three IDs at
        // rowH 16, unscaled, give 3*24+14-8=78.
        int idsH=idLines.Count*step+T.S(14)-T.S(8);
        if(g!=null){
          Ui.Fill(g,Palette.GreySoft,new RectangleF(left,y,w,idsH),T.F(8));
          string label=idLines.Count>1?"HARDWARE IDS":"HARDWARE ID";
          Size lk=Ui.Measure(label,T.Label);
          Ui.TextAt(g,label,T.Label,Palette.Muted,left+T.S(12),y+T.S(7)+((rowH-lk.Height)/2));
          // The offset uses the plural label's width, so the IDs start at the same x whether the
          // label is singular or plural.
          int tx=left+T.S(12)+Ui.Measure("HARDWARE IDS",T.Label).Width+T.S(14);
          int ty=y+T.S(7);
          int room=left+w-T.S(12)-tx;
          // The device-name column starts past the widest ID plus 24, and names show only while at
          // least 60 more pixels fit.
          int colw=idLines.Max(dv=>Ui.Measure(dv.PrimaryId,T.Mono).Width)+T.S(24);
          foreach(var dv in idLines){
            Ui.TextFit(g,dv.PrimaryId,T.Mono,Palette.Text,tx,ty,room);
            // Names are shown only when an entry groups several devices.
            string nm=idLines.Count>1?What(dv):null;
            if(nm!=null && colw+T.S(60)<room)Ui.TextFit(g,nm,T.Small,Palette.Muted,tx+colw,ty+((rowH-Ui.Measure("Ag",T.Small).Height)/2),room-colw);
            ty+=step;
          }
        }
        y+=idsH;
      }
      // Relies on Set having built one row per entry.
      FlatButton[] row=buttons[i];
      if(row.Length>0){
        y+=T.S(14);
        // Flow wraps the buttons within w and returns the y below them, and it moves them only
        // when apply is true.
        y=UiX.Flow(row,left,y,w,T.S(8),apply);
      }
      return y-top;
    }
    /// <summary>
    /// Space between entries; painting draws a separator across its middle.
    /// </summary>
    private int Gap{get{return T.S(40);}}
    public override int MeasureHeight(int width){
      int y=Pad+TitleHeight;
      // Gap is added only between entries, matching PaintContent.
      for(int i=0;i<entries.Count;i++)y+=Entry(null,i,0,width,false)+(i<entries.Count-1?Gap:0);
      // Matches the footer PaintContent draws: an 18-pixel gap plus one body line.
      if(more>0)y+=T.S(18)+Ui.Measure("Ag",T.Body).Height;
      return y+Pad+T.S(4);
    }
    protected override void LayoutChildren(){
      int y=Pad+TitleHeight;
      // Positions each row's buttons at the y the painted entry will use.
      for(int i=0;i<entries.Count && i<buttons.Count;i++)y+=Entry(null,i,y,Width,true)+Gap;
    }
    protected override void PaintContent(Graphics g){
      int y=Pad+TitleHeight;
      for(int i=0;i<entries.Count;i++){
        y+=Entry(g,i,y,Width,false);
        if(i<entries.Count-1){
          using(Pen p=new Pen(Palette.Track,1f))g.DrawLine(p,Pad,y+Gap/2,Width-Pad,y+Gap/2);
          y+=Gap;
        }
      }
      if(more>0){
        y+=T.S(18);
        // The footer lines up with the entries' text column.
        Ui.TextFit(g,"+ "+Fmt.Plural(more,"more device needs","more devices need")+" attention — pick the Problems filter in “Devices and drivers” below.",T.Body,Palette.Muted,Pad+T.S(44),y,Width-Pad*2-T.S(44));
      }
    }
  }
  // Decodes a pasted hardware ID against the built-in table and matches it to this PC's devices.
  internal sealed class LookupCard:CardBase {
    private const string Intro="Paste a hardware ID from Device Manager › Properties › Details › Hardware Ids to see who made the device and what it is. Works offline with a built-in table of PCI, USB, ACPI and monitor vendors.";
    private readonly TextBox box;
    private readonly FlatButton go,web,copy;
    /// <summary>
    /// Trimmed text of the last lookup, or null when it was blank.
    /// </summary>
    private string input;
    private IdInfo result;
    private DeviceRecord match;
    /// <summary>
    /// Number of devices that matched; match holds the best-ranked one.
    /// </summary>
    private int matchCount;
    private Rectangle fieldRect;
    private List<DeviceRecord> devices=new List<DeviceRecord>();
    /// <summary>
    /// Theme whose font was last given to the box, so the font is reset only when the theme
    /// changes.
    /// </summary>
    private Theme applied;
    /// <summary>
    /// These flags set both the visibility of the buttons and which ones join the flowed row.
    /// </summary>
    private bool showWeb,showCopy;
    public LookupCard(Theme t):base(t){
      Title="Hardware ID lookup";
      Span=6;
      box=UiX.MakeBox(t);
      box.AccessibleName="Hardware ID";
      // Enter runs the lookup, and the key is marked handled so the text box does not also process
      // it.
      box.KeyDown+=delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Return){Lookup(box.Text);e.Handled=true;e.SuppressKeyPress=true;} };
      // Focus changes repaint, because the field frame is drawn in its focused state.
      box.GotFocus+=delegate{Invalidate();};
      box.LostFocus+=delegate{Invalidate();};
      Controls.Add(box);
      UiX.SetCue(box,"e.g. PCI\\VEN_10EC&DEV_5287 or USB\\VID_046D&PID_C52B");
      go=new FlatButton(t,"Look up",ButtonKind.Primary,"\uE946");go.Click+=delegate{Lookup(box.Text);};AddButton(go);
      web=new FlatButton(t,"Search the web",ButtonKind.Secondary,"\uE774");web.Compact=true;
      // Searches the short ID when parsing produced one, else the whole input.
      web.Click+=delegate{ if(SearchWeb!=null && result!=null)SearchWeb(result.ShortId ?? input); };AddButton(web);
      copy=new FlatButton(t,"Copy",ButtonKind.Secondary,"\uE8C8");copy.Compact=true;
      copy.Click+=delegate{ if(CopyText!=null && input!=null)CopyText(input); };AddButton(copy);
      // Hidden until a lookup sets the flags.
      web.Visible=false;copy.Visible=false;
    }
    public Action<string> SearchWeb{get;set;}
    public Action<string> CopyText{get;set;}
    public Action RelayoutRequest{get;set;}
    /// <summary>
    /// Reruns the last lookup, so the match reflects the new device list.
    /// </summary>
    public void SetDevices(IEnumerable<DeviceRecord> list){
      devices=list.ToList();
      if(input!=null)Lookup(input);
    }
    /// <summary>
    /// Resets to the empty state, and Changed then hides both buttons.
    /// </summary>
    public void Clear(){
      box.Text=string.Empty;input=null;result=null;match=null;
      Changed();
    }
    public void Lookup(string text){
      string s=(text ?? string.Empty).Trim();
      // Writes back only when the text differs, so the box's text is not set again needlessly.
      if(box.Text!=s)box.Text=s;
      input=s.Length==0?null:s;
      result=input==null?null:IdDb.Parse(input,null);
      match=null;matchCount=0;

      // Each device's hardware and compatible IDs are uppercased and searched for this key as a
      // substring.
      string key=IdDb.MatchKey(result);
      if(key!=null){
        // A device with a problem leads, then one whose id starts with the short id, then the
        // shortest id.
        var hits=devices.Where(d=>d.HardwareIds.Concat(d.CompatibleIds).Any(h=>h.ToUpperInvariant().Contains(key))).ToList();
        matchCount=hits.Count;
        string shortId=result.ShortId ?? string.Empty;
        // Descending order on a bool puts true first. Of three hits, a working device whose ID
        // starts with the short ID still ranks below a problem device.
        match=hits.OrderByDescending(d=>d.NeedsAttention).ThenByDescending(d=>d.PrimaryId!=null && d.PrimaryId.StartsWith(shortId,StringComparison.OrdinalIgnoreCase)).ThenBy(d=>(d.PrimaryId ?? string.Empty).Length).FirstOrDefault();
        // Filling in the class lets the device on this PC complete a bare vendor/device ID: the
        // user sees it is a keyboard, not just that some unnamed device exists.
        if(match!=null && result.ClassText==null)result.ClassText=IdDb.Parse(input,match.CompatibleIds.Concat(match.HardwareIds)).ClassText ?? IdDb.KindLabel(match.Kind);
      }
      Changed();
    }
    /// <summary>
    /// Web search is offered for any input, copy only for a recognized ID. The host is asked to
    /// relayout because the card's height can change.
    /// </summary>
    private void Changed(){
      bool usable=result!=null && result.Recognized;
      showWeb=input!=null;
      showCopy=usable;
      web.Visible=showWeb;copy.Visible=showCopy;
      LayoutChildren();
      if(RelayoutRequest!=null)RelayoutRequest();
      Invalidate();
    }
    /// <summary>
    /// Empty when there is no result, which makes Arrange show the hint instead of rows; an
    /// unrecognized ID yields one explanatory row.
    /// </summary>
    private List<KeyValuePair<string,string>> Lines(){
      var rows=new List<KeyValuePair<string,string>>();
      if(result==null)return rows;
      if(!result.Recognized){
        rows.Add(new KeyValuePair<string,string>("Result","Not recognized. Copy the ID from Device Manager › Details › Hardware Ids — the part like VEN_xxxx&DEV_xxxx or VID_xxxx&PID_xxxx is what counts."));
        return rows;
      }
      rows.Add(new KeyValuePair<string,string>("Type",UiX.Join(result.BusLabel,result.ClassText)));
      rows.Add(new KeyValuePair<string,string>("Vendor",result.VendorText));
      rows.Add(new KeyValuePair<string,string>("Device",result.DeviceName!=null?result.DeviceName+" ("+result.DeviceId+")":result.DeviceId+" — not in the built-in list; search the web for the full ID"));
      if(result.BoardVendorName!=null)rows.Add(new KeyValuePair<string,string>("Made for",result.BoardVendorName+" (subsystem "+result.BoardVendorId+")"));
      if(result.Revision!=null)rows.Add(new KeyValuePair<string,string>("Revision",result.Revision));
      string on;
      // "—" when no device list has been supplied, as opposed to a list with no match.
      if(match==null)on=devices.Count==0?"—":"Not found among this PC's devices";
      else {
        on=match.DisplayName+" — "+(match.NeedsAttention?Advice.Label(match.Problem).ToLowerInvariant()+" (code "+match.Problem.ToString(CultureInfo.InvariantCulture)+")":"working");
        // Three hits read "(+2 related)".
        if(matchCount>1)on=on+" (+"+(matchCount-1).ToString(CultureInfo.InvariantCulture)+" related)";
      }
      rows.Add(new KeyValuePair<string,string>("On this PC",on));
      return rows;
    }
    private int LabelWidth{get{return T.S(96);}}
    /// <summary>
    /// Serves measuring (g null, apply false), layout (apply true) and painting (g set), and it
    /// returns the total height.
    /// </summary>
    private int Arrange(Graphics g,int width,bool apply){
      int left=Pad,w=Math.Max(T.S(140),width-Pad*2);
      int y=Pad+TitleHeight;
      int ih=Ui.WrappedHeight(Intro,T.Small,w);
      if(g!=null)Ui.Wrapped(g,Intro,T.Small,Palette.Muted,new Rectangle(left,y,w,ih));
      y+=ih+T.S(14);
      int rowH=go.Height;
      // The field leaves room for the Look up button plus a 10-pixel gap, and it is never narrower
      // than 80 scaled pixels.
      int fieldW=Math.Max(T.S(80),w-go.Width-T.S(10));
      if(apply){
        fieldRect=new Rectangle(left,y,fieldW,rowH);
        // The text box sits centred vertically and inset 12 pixels on each side inside the drawn
        // field.
        box.SetBounds(left+T.S(12),y+((rowH-box.Height)/2),fieldW-T.S(24),box.Height);
        go.Location=new Point(left+fieldW+T.S(10),y);
      }
      if(g!=null)UiX.Field(g,T,new Rectangle(left,y,fieldW,rowH),box.Focused);
      y+=rowH;

      var rows=Lines();
      if(rows.Count==0){
        y+=T.S(14);
        string hint="The vendor tells you whose driver you need. Hardware IDs never contain serial numbers, so they are safe to share or search for.";
        int hh=Ui.WrappedHeight(hint,T.Small,w);
        if(g!=null)Ui.Wrapped(g,hint,T.Small,Palette.Faint,new Rectangle(left,y,w,hh));
        y+=hh;
      } else {
        y+=T.S(12);
        int vx=left+LabelWidth,vw=w-LabelWidth;
        foreach(var kv in rows){
          y+=T.S(6);
          // A row is at least one line high, even for an empty value.
          int h=Math.Max(Ui.Measure("Ag",T.BodyBold).Height,Ui.WrappedHeight(kv.Value,T.BodyBold,vw));
          if(g!=null){
            Ui.TextFit(g,kv.Key,T.Body,Palette.Muted,left,y,LabelWidth-T.S(8));
            // Only the "On this PC" row takes the problem's tone, and only when the matched device
            // needs attention.
            Color c=kv.Key=="On this PC" && match!=null && match.NeedsAttention?Palette.Ink(Advice.ToneOf(match.Problem)):Palette.Text;
            Ui.Wrapped(g,kv.Value,T.BodyBold,c,new Rectangle(vx,y,vw,h));
          }
          y+=h;
        }
      }
      var row=new List<Control>();
      if(showWeb)row.Add(web);
      if(showCopy)row.Add(copy);
      if(row.Count>0){
        y+=T.S(14);
        y=UiX.Flow(row,left,y,w,T.S(8),apply);
      }
      return y+Pad;
    }
    public override int MeasureHeight(int width){ return Arrange(null,width,false); }
    protected override void LayoutChildren(){
      // Returns early when box or go is not yet assigned.
      if(box==null || go==null)return;
      if(!ReferenceEquals(applied,T)){applied=T;box.Font=T.Body;}
      Arrange(null,Width,true);
    }
    protected override void PaintContent(Graphics g){ Arrange(g,Width,false); }
  }
}
