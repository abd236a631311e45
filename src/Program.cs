/*
 * Startup entry point: reads the command line, sets the scale factor and TLS 1.2, and installs
 * handlers that append unhandled exceptions to fehler.log. It then either runs a one-shot
 * lock-screen command, renders preview snapshots, or becomes the single per-user tray instance. A
 * named mutex per user name decides which instance starts TrayApp. A named auto-reset event lets a
 * later launch ask that instance to open its window. Preview drives the real forms off screen and
 * reaches their private fields by reflection before painting them to PNG files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TalriZa
{
 static class Program
 {
  [STAThread]
  static void Main(string[] args)
  {
   bool autostart=Array.Exists(args,delegate(string a){ return a.Equals("--autostart",StringComparison.OrdinalIgnoreCase); });
   string preview=null;
   // The loop stops one short of the end so args[i+1] always exists. A trailing "--preview" with
   // no value is ignored, and if the switch appears twice the last one wins.
   for(int i=0;i<args.Length-1;i++) if(args[i]=="--preview") preview=args[i+1];
   // Only a normal run marks the process DPI aware. Preview sets Theme.K itself from BIU_K,
   // overwriting the value computed on the next line.
   if(preview==null) try{ Native.SetProcessDPIAware(); }catch{}
   // The screen DPI is divided by 96 and floored at 1. For example, 144 DPI gives 1.5, while 96
   // DPI or anything lower gives 1.
   try{ using(Graphics g=Graphics.FromHwnd(IntPtr.Zero)) Theme.K=Math.Max(1f,g.DpiX/96f); }catch{}
   try{ System.Net.ServicePointManager.SecurityProtocol|=System.Net.SecurityProtocolType.Tls12; }catch{}
   try{ Ad.LoadCache(); }catch{}
   // CatchException sends UI-thread exceptions to ThreadException below instead of the default
   // dialog. Both handlers swallow their own write errors, so a failed log write cannot raise a
   // second exception.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
   Application.ThreadException += delegate(object s,ThreadExceptionEventArgs ex)
   { try{ File.AppendAllText(Path.Combine(WinActions.DataDir,"fehler.log"),DateTime.Now+"  "+ex.Exception+Environment.NewLine); }catch{} };
   AppDomain.CurrentDomain.UnhandledException += delegate(object s,UnhandledExceptionEventArgs ex)
   { try{ File.AppendAllText(Path.Combine(WinActions.DataDir,"fehler.log"),DateTime.Now+"  "+ex.ExceptionObject+Environment.NewLine); }catch{} };
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   // Each lock-screen switch does its work and returns before any single-instance check, so it
   // runs even while a tray instance is active.
   if(Array.Exists(args,delegate(string a){ return a.Equals("--set-lockscreen",StringComparison.OrdinalIgnoreCase); })) { LockScreen.Apply(); return; }
   if(Array.Exists(args,delegate(string a){ return a.Equals("--reset-lockscreen",StringComparison.OrdinalIgnoreCase); })) { LockScreen.Reset(); return; }
   if(preview!=null) { Preview.Run(preview); return; }
   bool created;
   // The event is opened or created before the mutex. The out flag it sets is overwritten by the
   // mutex constructor, and only the mutex result is used.
   EventWaitHandle showEvent=new EventWaitHandle(false,EventResetMode.AutoReset,"TalriZaService_Show_"+Environment.UserName,out created);
   using(new Mutex(true,"TalriZaService_"+Environment.UserName,out created))
   {
    // When the mutex already existed, another instance owns it. A manual launch sets the event,
    // which wakes that instance's watcher thread to open its panel. An autostart launch exits
    // silently.
    if(!created) { if(!autostart) showEvent.Set(); return; }
    try{ History.Start(); }catch{}
    // The using block keeps the mutex owned for as long as Application.Run runs, so the name stays
    // taken until the tray app exits.
    Application.Run(new TrayApp(autostart,showEvent));
   }
  }
 }

 static class Preview
 {
  public static void Run(string dir)
  {
   // The value is parsed with the invariant culture, so "1.5" reads as 1.5 on any locale. A
   // missing variable means 1, and an unparsable value throws FormatException.
   Theme.K=float.Parse(Environment.GetEnvironmentVariable("BIU_K")??"1",System.Globalization.CultureInfo.InvariantCulture);
   // The form is shown at -3000,-3000 so it gets a handle and lays out without appearing on
   // screen. DoEvents lets it finish that work before the first snapshot.
   var f=new MainForm(); f.Location=new System.Drawing.Point(-3000,-3000); f.Show(); Application.DoEvents();
   Snap(f,Path.Combine(dir,"prev-info.png"));
   // Members are looked up by their private names. If one is renamed, GetMethod or GetField
   // returns null and the following Invoke or SetValue throws NullReferenceException.
   f.GetType().GetMethod("SetAdmin",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Invoke(f,new object[]{true});
   f.GetType().GetField("status",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(f,"Hintergrund wurde geändert (eingebautes Bild).");
   f.GetType().GetField("statusColor",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(f,Theme.GreenLight);
   Snap(f,Path.Combine(dir,"prev-admin.png"));
   var ap=(AdminPanel)f.GetType().GetField("adminPanel",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(f);
   // Pages are painted in the order 1, 4, 2, 3, each after DoEvents, and the panel is left back on
   // page 0.
   ap.ShowPage(1); Application.DoEvents(); Snap(f,Path.Combine(dir,"prev-wartung.png"));
   ap.ShowPage(4); Application.DoEvents(); Snap(f,Path.Combine(dir,"prev-admin2.png"));
   ap.ShowPage(2); Application.DoEvents(); Snap(f,Path.Combine(dir,"prev-admin-dl.png"));
   ap.ShowPage(3); Application.DoEvents(); Snap(f,Path.Combine(dir,"prev-admin-fo.png"));
   ap.ShowPage(0); Application.DoEvents();
   using(Bitmap bmp=SplashForm.RenderBase(Config.Tips[0])) using(Bitmap small=SplashForm.RenderFrame(bmp,0.62,3.0)) small.Save(Path.Combine(dir,"prev-splash.png"));
   f.GetType().GetMethod("SetAdmin",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Invoke(f,new object[]{false});
   var upd=f.GetType().GetField("upd",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);
   // The enum value is parsed against the field's own type, so only the member names "Available"
   // and "None" must exist.
   upd.SetValue(f,Enum.Parse(upd.FieldType,"Available"));
   f.GetType().GetField("updVer",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(f,"1.7.0");
   Snap(f,Path.Combine(dir,"prev-update.png"));
   upd.SetValue(f,Enum.Parse(upd.FieldType,"None"));

   Ad.Title="Externe Festplatte 2 TB"; Ad.Sub="Jetzt nur 69,90 € – solange der Vorrat reicht!";
   // If the image cannot be loaded, the exception is swallowed and Ad.Img keeps its previous
   // value. The splash is then rendered without this image.
   try{ using(var st=Res.Stream("bg.png")) using(var src=Image.FromStream(st)) Ad.Img=new Bitmap(src); }catch{}
   using(Bitmap bmp=SplashForm.RenderBase(Config.Tips[0])) using(Bitmap small=SplashForm.RenderFrame(bmp,0.62,3.0)) small.Save(Path.Combine(dir,"prev-splash-ad.png"));
   // The fields set for this snapshot are cleared again after the splash is saved.
   Ad.Title=""; Ad.Sub=""; Ad.Img=null;

   History.Seed();
   var cc=new ChartForm("cpu","Prozessor"); cc.StartPosition=FormStartPosition.Manual; cc.Location=new System.Drawing.Point(-4000,-4000); cc.Show(); Application.DoEvents();
   cc.GetType().GetField("hover",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(cc,true);
   cc.GetType().GetField("hx",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(cc,Theme.S(430));
   cc.GetType().GetField("hy",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(cc,Theme.S(250));
   cc.Invalidate(); Application.DoEvents();
   using(Bitmap bmp=new Bitmap(cc.ClientSize.Width,cc.ClientSize.Height)) { cc.DrawToBitmap(bmp,new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(dir,"prev-chart.png")); }
   // The same chart is painted a second time after range is set to 4, and saved as
   // prev-chart24.png.
   cc.GetType().GetField("range",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(cc,4);
   cc.Invalidate(); Application.DoEvents();
   using(Bitmap bmp=new Bitmap(cc.ClientSize.Width,cc.ClientSize.Height)) { cc.DrawToBitmap(bmp,new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(dir,"prev-chart24.png")); }
   var cn=new ChartForm("net","Netzwerk (Download)"); cn.StartPosition=FormStartPosition.Manual; cn.Location=new System.Drawing.Point(-4000,-4000); cn.Show(); Application.DoEvents();
   using(Bitmap bmp=new Bitmap(cn.ClientSize.Width,cn.ClientSize.Height)) { cn.DrawToBitmap(bmp,new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(dir,"prev-chartnet.png")); }

   var bw=new BatteryWindow(); bw.StartPosition=FormStartPosition.Manual; bw.Location=new System.Drawing.Point(-4000,-4000); bw.Show(); Application.DoEvents();
   var rt=typeof(BatteryInfo).GetNestedType("Result");
   object res=Activator.CreateInstance(rt);
   // Each value must match its field's type exactly. Design and Full take longs, so passing 52000
   // without the L would make SetValue throw ArgumentException.
   rt.GetField("Ok").SetValue(res,true); rt.GetField("ChargePct").SetValue(res,72); rt.GetField("Design").SetValue(res,52000L); rt.GetField("Full").SetValue(res,43500L); rt.GetField("Cycles").SetValue(res,312); rt.GetField("DcHours").SetValue(res,540.0); rt.GetField("AcHours").SetValue(res,1820.0); rt.GetField("HtmlPath").SetValue(res,"x");
   typeof(BatteryWindow).GetField("data",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(bw,res);
   // The injected result is assigned first and loading is cleared afterwards, then the window is
   // invalidated so the next paint uses them.
   typeof(BatteryWindow).GetField("loading",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(bw,false);
   bw.Invalidate(); Application.DoEvents();
   using(Bitmap bmp=new Bitmap(bw.ClientSize.Width,bw.ClientSize.Height)) { bw.DrawToBitmap(bmp,new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(dir,"prev-battery.png")); }
   Settings.LabelText="Büro PC 01";
   var dl=new DesktopLabelConfig(); dl.StartPosition=FormStartPosition.Manual; dl.Location=new System.Drawing.Point(-4000,-4000); dl.Show(); Application.DoEvents();
   using(Bitmap bmp=new Bitmap(dl.ClientSize.Width,dl.ClientSize.Height)) { dl.DrawToBitmap(bmp,new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(dir,"prev-desklabel.png")); }
  }
  /// <summary>
  /// Builds the form image in layers: the form's own painting first, then each visible child
  /// control drawn to its own bitmap and composited at its Location, in Controls order. TextBoxes
  /// are skipped.
  /// </summary>
  static void Snap(MainForm f,string file)
  {
   using(Bitmap bmp=new Bitmap(f.ClientSize.Width,f.ClientSize.Height))
   {
    // Paint1x draws in unscaled units, and ScaleTransform enlarges them by Theme.K. At 1.5, a
    // 100-unit edge covers 150 pixels of the client-sized bitmap.
    using(Graphics g=Graphics.FromImage(bmp)) { Theme.Hq(g); g.ScaleTransform(Theme.K,Theme.K); f.Paint1x(g); }
    foreach(Control c in f.Controls)
    {
     if(!c.Visible || c is TextBox) continue;
     if(c is AdminPanel)
     {
      using(Bitmap child=new Bitmap(c.Width,c.Height))
      {
       c.DrawToBitmap(child,new System.Drawing.Rectangle(0,0,c.Width,c.Height));
       // For the admin panel, each visible child is also drawn separately and pasted at its own
       // Location onto the panel image before the panel is composited onto the form image.
       using(Graphics gg=Graphics.FromImage(child)) foreach(Control k in c.Controls) if(k.Visible) using(Bitmap child2=new Bitmap(k.Width,k.Height)) { k.DrawToBitmap(child2,new System.Drawing.Rectangle(0,0,k.Width,k.Height)); gg.DrawImage(child2,k.Location); }
       using(Graphics gg=Graphics.FromImage(bmp)) gg.DrawImage(child,c.Location);
      }
      continue;
     }
     using(Bitmap child=new Bitmap(c.Width,c.Height))
     {
      c.DrawToBitmap(child,new System.Drawing.Rectangle(0,0,c.Width,c.Height));
      using(Graphics gg=Graphics.FromImage(bmp)) gg.DrawImage(child,c.Location);
     }
    }
    bmp.Save(file);
   }
  }
 }
}
