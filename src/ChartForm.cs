/*
 * Shows one measurement series from History in a resizable window, with a row of pill buttons that
 * pick a time span from 15 minutes to 7 days. Each paint fetches the points for that span and
 * draws the grid, gaps, line, statistics and a hover tooltip, plus a critical threshold when one
 * is set. OnPaint scales the Graphics by Theme.K and passes Paint1x an unscaled width and height,
 * so all layout constants are in unscaled units. Paint1x refills rangeRects on every paint, and
 * OnMouseMove and OnMouseClick hit-test against that list. A one-second timer repaints so the
 * window keeps moving with the current time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace TalriZa{
/// <summary>Fenster mit groesserem Verlaufsdiagramm (15 Min bis 7 Tage).</summary>
class ChartForm : Form{
  readonly string key,title;
  readonly float thr,cmax;
  readonly string unit;
  readonly Timer timer=new Timer();
  readonly List<Rectangle> rangeRects=new List<Rectangle>();
  /// <summary>
  /// range indexes RLabel and RSec in parallel and starts at 1, the 1-hour span; hoverRange -1
  /// means the pointer is over no button.
  /// </summary>
  int range=1,hoverRange=-1;
  static readonly string[] RLabel={"15 Min","1 Std.","6 Std.","12 Std.","24 Std.","4 Tage","7 Tage"};
  /// <summary>
  /// Spans in seconds, in the same order as RLabel, e.g. 21600 = 6 × 3600 for "6 Std.".
  /// </summary>
  static readonly int[] RSec={900,3600,21600,43200,86400,345600,604800};
  public ChartForm(string key,string title){
    this.key=key;this.title=title;
    // key selects the unit, a fixed axis maximum and the red threshold; "net" sets both to 0, so
    // Paint1x auto-scales the axis through NiceMax and draws no threshold line, red bands or red
    // dots.
    if(key=="temp"){unit="°C";cmax=100;thr=85;}
    else if(key=="net"){unit=" Mbit/s";cmax=0;thr=0;}
    else{unit="%";cmax=100;thr=90;}
    Text="Verlauf – "+title;BackColor=Theme.Bg;ForeColor=Theme.Text;
    Icon=Res.AppIcon(new Size(32,32));
    DoubleBuffered=true;
    AutoScaleMode=AutoScaleMode.None;
    TopMost=true;ShowInTaskbar=true;StartPosition=FormStartPosition.Manual;
    var wa=Screen.PrimaryScreen.WorkingArea;
    // openCount is shared by all instances and grows with every new window, so windows are offset
    // diagonally by multiples of Theme.S(28); the seventh lands on the first one's spot again
    // because the remainder cycles through 0..5.
    int cas=(openCount++%6)*Theme.S(28);
    ClientSize=new Size(Theme.S(770),Theme.S(480));
    Location=new Point(wa.X+(wa.Width-Theme.S(770))/2+cas,wa.Y+(wa.Height-Theme.S(480))/2+cas);
    MinimumSize=new Size(Theme.S(540),Theme.S(380));
    SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    timer.Interval=1000;
    // Repaints each second even without new input, because from is recomputed from DateTime.Now on
    // every paint and the x-axis slides along.
    timer.Tick+=delegate{Invalidate();};
    timer.Start();
    FormClosed+=delegate{timer.Dispose();};
  }
  static int openCount=0;
  /// <summary>
  /// Percent and temperature show whole numbers; other units show one decimal below 100 and none
  /// from 100 upwards, so 12.34 gives "12.3" and 150.2 gives "150".
  /// </summary>
  string FmtVal(double v){return unit=="%"||unit=="°C"?v.ToString("0"):v.ToString(v>=100?"0":"0.0");}
  /// <summary>
  /// Rounds up to 1, 2, 5 or 10 times a power of ten, with a floor of 1: 37 gives mag 10, n 3.7,
  /// result 50; 120 gives mag 100, n 1.2, result 200; 100 stays 100.
  /// </summary>
  static float NiceMax(float v){
    if(v<=1)return 1;
    double mag=Math.Pow(10,Math.Floor(Math.Log10(v)));
    double n=v/mag;
    double k=n<=1?1:n<=2?2:n<=5?5:10;
    return (float)(k*mag);
  }
  protected override void OnHandleCreated(EventArgs e){
    base.OnHandleCreated(e);
    try{int dark=1;Native.DwmSetWindowAttribute(Handle,20,ref dark,4);}catch{}
    try{int rb=2;Native.DwmSetWindowAttribute(Handle,33,ref rb,4);}catch{}
  }
  protected override void OnPaint(PaintEventArgs e){
    Graphics g=e.Graphics;Theme.Hq(g);g.ScaleTransform(Theme.K,Theme.K);
    // The client size is divided by Theme.K to match the ScaleTransform above, so Paint1x lays out
    // in the same units it draws in.
    Paint1x(g,(int)Math.Round(ClientSize.Width/Theme.K),(int)Math.Round(ClientSize.Height/Theme.K));
  }
  public void Paint1x(Graphics g,int W,int H){
    g.Clear(Theme.Bg);
    using(var f=Theme.FS(13f))using(var br=new SolidBrush(Theme.Text))
      g.DrawString(title,f,br,20,14);
    // Points since the start of the selected span, fetched again on every paint.
    var pts=History.Series(key,DateTime.Now.AddSeconds(-RSec[range]));
    // Cleared and rebuilt here so hit-testing always matches the buttons just drawn, whose widths
    // depend on measured text.
    rangeRects.Clear();
    float rx=20f,ry=46f;
    using(var f=Theme.FS(8.5f))
      for(int i=0;i<RLabel.Length;i++){
        float rw=g.MeasureString(RLabel[i],f).Width+18f,rh=26f;
        var rr=new RectangleF(rx,ry,rw,rh);
        bool sel=i==range;
        using(var p=Theme.Round(rr,13f)){
          using(var br=new SolidBrush(sel?Theme.Green:hoverRange==i?Theme.CardHover:Theme.Card))g.FillPath(br,p);
          using(var pen=new Pen(sel?Theme.GreenLight:Theme.Border))g.DrawPath(pen,p);
        }
        using(var br=new SolidBrush(sel?Color.White:Theme.Muted))g.DrawString(RLabel[i],f,br,rx+9,ry+5);
        // Stored through Theme.S in the coordinates that OnMouseMove and OnMouseClick compare
        // against e.Location, not in the drawing units used above.
        rangeRects.Add(new Rectangle(Theme.S(rx),Theme.S(ry),Theme.S(rw),Theme.S(rh)));
        rx+=rw+7;
      }
    // Plot area in unscaled units: with W=770 and H=480 it spans x 46..750 (pw 704) and y 96..426
    // (ph 330).
    const float left=46f;float top=96f,right=W-20,bottom=H-54;
    float pw=right-left,ph=bottom-top;
    using(var f=Theme.F(8f))using(var br=new SolidBrush(Theme.Muted))
      g.DrawString((thr>0?"Rot = kritisch (ab "+thr.ToString("0")+unit+")    ·    ":"")+"graue Fläche = PC war aus / keine Daten",f,br,left,top-18);
    float max=cmax;
    // Without a fixed maximum the axis fits the largest value, at least 1, rounded by NiceMax; a
    // peak of 37 Mbit/s gives an axis up to 50.
    if(max<=0){float md=1;foreach(var p in pts)md=Math.Max(md,p.Value);max=NiceMax(md);}
    using(var gp=new Pen(Color.FromArgb(28,255,255,255)))using(var f=Theme.F(8f))using(var br=new SolidBrush(Theme.Muted)){
      // Five grid lines at quarters of the axis, labelled from max at the top down to 0; only
      // percent gets a suffix on these labels.
      for(int i=0;i<=4;i++){float y=top+ph*i/4f;g.DrawLine(gp,left,y,right,y);
        g.DrawString(FmtVal(max*(4-i)/4f)+(unit=="%" ? "%":""),f,br,6,y-7);}}
    if(thr>0){
      using(var tp=new Pen(Color.FromArgb(120,235,80,80),1f){DashStyle=DashStyle.Dash}){
        float ty=bottom-ph*thr/max;g.DrawLine(tp,left,ty,right,ty);}}
    var from=DateTime.Now.AddSeconds(-RSec[range]);
    // Maps a time linearly across the plot: with the 1-hour span, a point 1800 s after from lands
    // at left+pw/2.
    Func<DateTime,float> sx=t=>left+(float)((t-from).TotalSeconds/RSec[range])*pw;
    // Values are clamped to 0..max before scaling, so outliers above a fixed axis stick to the top
    // edge instead of leaving the plot.
    Func<float,float> sy=v=>bottom-Math.Max(0,Math.Min(max,v))/max*ph;
    if(pts.Count==0){
      using(var f=Theme.F(11f))using(var br=new SolidBrush(Theme.Muted))
      using(var sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})
        g.DrawString("Für diesen Zeitraum liegen noch keine Messwerte vor.",f,br,new RectangleF(left,top,pw,ph),sf);
    }else{
      for(int i=0;i<pts.Count;i++){
        // Neighbouring samples further apart than History.GapSec mark a span without data, shaded
        // grey; the same test splits the line further below.
        if(i>0&&(pts[i].Key-pts[i-1].Key).TotalSeconds>History.GapSec)
          using(var gb=new SolidBrush(Color.FromArgb(24,150,160,180)))
            g.FillRectangle(gb,sx(pts[i-1].Key),top,Math.Max(1,sx(pts[i].Key)-sx(pts[i-1].Key)),ph);
        if(thr>0&&pts[i].Value>=thr){
          // The red band reaches halfway to each neighbour, or only to the point itself at either
          // end, with a minimum width of 1.5 so single points stay visible.
          float x1=i>0?(sx(pts[i-1].Key)+sx(pts[i].Key))/2f:sx(pts[i].Key);
          float x2=i<pts.Count-1?(sx(pts[i].Key)+sx(pts[i+1].Key))/2f:sx(pts[i].Key);
          using(var rb=new SolidBrush(Color.FromArgb(32,235,80,80)))g.FillRectangle(rb,x1,top,Math.Max(1.5f,x2-x1),ph);
        }
      }
      int segStart=0;
      // i runs up to pts.Count inclusive so the last segment is flushed; each break draws points
      // segStart..i-1 and starts the next segment at i.
      for(int i=1;i<=pts.Count;i++){
        bool brk=i==pts.Count||(pts[i].Key-pts[i-1].Key).TotalSeconds>History.GapSec;
        if(!brk)continue;
        var seg=new List<PointF>();
        for(int j=segStart;j<i;j++)seg.Add(new PointF(sx(pts[j].Key),sy(pts[j].Value)));
        // A one-point segment is drawn as a dot, because DrawLines needs at least two points.
        if(seg.Count==1)using(var br=new SolidBrush(Theme.GreenLight))g.FillEllipse(br,seg[0].X-2,seg[0].Y-2,4,4);
        else if(seg.Count>1){
          // The area under the segment is closed down to bottom and filled with a vertical
          // gradient before the line is drawn over it.
          using(var area=new GraphicsPath()){area.AddLines(seg.ToArray());area.AddLine(seg[seg.Count-1].X,bottom,seg[0].X,bottom);area.CloseFigure();
            using(var br=new LinearGradientBrush(new RectangleF(left,top,pw,ph),Color.FromArgb(75,128,142,46),Color.FromArgb(5,40,200,235),90f))g.FillPath(br,area);}
          using(var cp=new Pen(Theme.GreenLight,2f){LineJoin=LineJoin.Round})g.DrawLines(cp,seg.ToArray());
        }
        segStart=i;
      }
      if(thr>0)using(var redB=new SolidBrush(Theme.Bad))
        foreach(var p in pts)if(p.Value>=thr)g.FillEllipse(redB,sx(p.Key)-2.5f,sy(p.Value)-2.5f,5,5);
      // The else branch guarantees at least one point, so the average never divides by zero and mn
      // is always replaced.
      float mn=float.MaxValue,mx=0,sum=0;
      foreach(var p in pts){mn=Math.Min(mn,p.Value);mx=Math.Max(mx,p.Value);sum+=p.Value;}
      float avg=sum/pts.Count,last=pts[pts.Count-1].Value;
      // Latest value, top right; with a threshold its colour comes from Theme.LoadColor, otherwise
      // it is cyan.
      using(var f=Theme.FS(21f))using(var br=new SolidBrush(thr>0?Theme.LoadColor(last):Theme.Cyan))
      {string s=FmtVal(last)+unit;var sz=g.MeasureString(s,f);g.DrawString(s,f,br,right-sz.Width,8);}
      using(var f=Theme.F(8.5f))using(var br=new SolidBrush(Theme.Muted))g.DrawString("aktuell",f,br,right-42,40);
      using(var f=Theme.F(9f))using(var br=new SolidBrush(Theme.Muted))
        g.DrawString("Ø "+FmtVal(avg)+unit+"    Min "+FmtVal(mn)+unit+"    Max "+FmtVal(mx)+unit+"    "+pts.Count+" Messungen",f,br,left,bottom+10);
    }
    using(var f=Theme.F(8f))using(var br=new SolidBrush(Theme.Muted)){
      // Spans longer than 24 hours (4 and 7 days) add the date to the six axis labels, which sit
      // at fifths of the span.
      bool days=RSec[range]>86400;
      using(var sf=new StringFormat{Alignment=StringAlignment.Center})
      for(int i=0;i<=5;i++){var curT=from.AddSeconds((double)RSec[range]*i/5);
        g.DrawString(days?curT.ToString("dd.MM. HH:mm"):curT.ToString("HH:mm"),f,br,new RectangleF(left+pw*i/5-45,bottom+28,90,14),sf);}}
    if(hover&&pts.Count>0){
      // hx and hy are raw client coordinates, so they are divided by Theme.K to match the drawing
      // units; the tooltip shows inside the plot and up to 8 units above or below it.
      float px=hx/Theme.K,py=hy/Theme.K;
      if(px>=left&&px<=right&&py>=top-8&&py<=bottom+8){
        double secs=RSec[range]*(px-left)/pw;
        DateTime curT=from.AddSeconds(secs);
        int bi=0;double best=double.MaxValue;
        // Picks the sample closest in time to the pointer; the dashed line always snaps to it.
        for(int i=0;i<pts.Count;i++){double d=Math.Abs((pts[i].Key-curT).TotalSeconds);if(d<best){best=d;bi=i;}}
        float bx=sx(pts[bi].Key);
        using(var lp=new Pen(Color.FromArgb(150,40,200,235),1f){DashStyle=DashStyle.Dash})
          g.DrawLine(lp,bx,top,bx,bottom);
        // The dot and value show only when that sample is within 90 seconds of the pointer time;
        // otherwise the tooltip says "keine Daten", which is how gaps appear.
        bool hit=best<=90;
        if(hit){
          float by=sy(pts[bi].Value);
          using(var db=new SolidBrush(Theme.Cyan))g.FillEllipse(db,bx-4,by-4,8,8);
          using(var wb=new SolidBrush(Color.White))g.FillEllipse(wb,bx-1.6f,by-1.6f,3.2f,3.2f);
        }
        // The time format gets coarser with the span: seconds up to 1 hour, minutes up to 24
        // hours, date and time beyond that.
        string tag=RSec[range]<=3600?pts[bi].Key.ToString("HH:mm:ss"):RSec[range]<=86400?pts[bi].Key.ToString("HH:mm"):pts[bi].Key.ToString("dd.MM. HH:mm");
        string valTxt=hit?FmtVal(pts[bi].Value)+unit:"keine Daten";
        using(var f1=Theme.FS(11.5f))using(var f2=Theme.F(8.5f)){
          float bw=Math.Max(g.MeasureString(valTxt,f1).Width,g.MeasureString(tag,f2).Width)+18;
          float boxH=42;
          // The box sits right of the line, flips to the left if it would pass right, and is
          // finally clamped to left.
          float boxX=bx+12;if(boxX+bw>right)boxX=bx-12-bw;if(boxX<left)boxX=left;
          float boxY=top+6;
          using(var p=Theme.Round(new RectangleF(boxX,boxY,bw,boxH),7)){
            using(var bg=new SolidBrush(Color.FromArgb(240,16,28,50)))g.FillPath(bg,p);
            using(var pen=new Pen(Color.FromArgb(160,40,200,235)))g.DrawPath(pen,p);
          }
          using(var br=new SolidBrush(hit?Theme.LoadColor(pts[bi].Value):Theme.Muted))
            g.DrawString(valTxt,f1,br,boxX+9,boxY+3);
          using(var br=new SolidBrush(Theme.Muted))g.DrawString(tag,f2,br,boxX+9,boxY+25);
        }
      }
    }
    using(var p=new Pen(Color.FromArgb(50,255,255,255)))g.DrawRectangle(p,0,0,W-1,H-1);
  }
  bool hover;int hx,hy;
  protected override void OnMouseMove(MouseEventArgs e){
    int hr=-1;
    for(int i=0;i<rangeRects.Count;i++)if(rangeRects[i].Contains(e.Location)){hr=i;break;}
    // The cursor changes only when the hovered button changes, not on every move.
    if(hr!=hoverRange){hoverRange=hr;Cursor=hr>=0?Cursors.Hand:Cursors.Default;}
    // Every move repaints so the tooltip follows the pointer.
    hx=e.X;hy=e.Y;hover=true;Invalidate();base.OnMouseMove(e);
  }
  protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnMouseClick(MouseEventArgs e){
    // A click on a button switches the span; the next paint fetches the new points and rebuilds
    // rangeRects.
    for(int i=0;i<rangeRects.Count;i++)if(rangeRects[i].Contains(e.Location)){range=i;Invalidate();break;}
    base.OnMouseClick(e);
  }
}
}
