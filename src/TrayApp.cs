/*
 * Runs the tray-resident session. It builds the notification icon and menu, keeps the main form
 * hidden with a live handle, and opens or hides it on clicks. Three thread-pool timers drive
 * background work: one update check after 5 s, resource warnings from 25 s every 2 minutes, and
 * Ad.Fetch from 3 s every 6 hours. Every UI change from those threads or the watcher thread goes
 * through main.BeginInvoke. Warnings are throttled per key to one balloon per hour.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TalriZa
{
 internal class TrayApp:ApplicationContext
 {
  readonly NotifyIcon tray; readonly MainForm main; readonly EventWaitHandle showEvent;
  readonly System.Collections.Generic.Dictionary<string,DateTime> warned=new System.Collections.Generic.Dictionary<string,DateTime>();
  // Held in fields: a timer that nothing references can be collected and then never fires again.
  readonly System.Threading.Timer updTimer, warnTimer, adTimer;
  public TrayApp(bool autostart, EventWaitHandle ev)
  {
   showEvent=ev;
   // Reading Handle forces the window handle to exist. BeginInvoke from the timers or the watcher
   // would otherwise throw before the form is first shown.
   main=new MainForm(); main.CreateControl(); IntPtr h=main.Handle;
   var menu=new ContextMenuStrip();
   menu.Items.Add("Öffnen",null,delegate{ Toggle(true); });
   menu.Items.Add(new ToolStripSeparator());
   menu.Items.Add("Beenden",null,delegate{ ExitApp(); });
   tray=new NotifyIcon{ Icon=Res.AppIcon(SystemInformation.SmallIconSize), Text="TalriZa · "+Environment.MachineName, ContextMenuStrip=menu, Visible=true };
   tray.MouseClick+=delegate(object s,MouseEventArgs e){ if(e.Button==MouseButtons.Left) Toggle(false); };
   // Each Set on the auto-reset event releases one wait and queues one forced open. Any exception,
   // for example BeginInvoke after the form is gone, ends the loop. The thread is a background
   // thread, so it never keeps the process alive.
   var watcher=new Thread(delegate(){ while(true){ try{ showEvent.WaitOne(); main.BeginInvoke((Action)delegate{ Toggle(true); });}catch{break;} }}); watcher.IsBackground=true; watcher.Start();
   main.ExitRequested=delegate{ ExitApp(); };
   tray.BalloonTipClicked+=delegate{ Toggle(true); };
   // A period of Timeout.Infinite makes this a single check. Updater.Check runs on a pool thread,
   // and only the result is marshaled to the form.
   updTimer=new System.Threading.Timer(delegate{
    string v,u;
    if(Updater.Check(out v,out u))
    { try{ main.BeginInvoke((Action)delegate{ main.SetUpdate(v,u); tray.BalloonTipTitle="TalriZa Service"; tray.BalloonTipText="Es gibt ein Software-Update (Version "+v+"). Klicken zum Öffnen."; tray.ShowBalloonTip(8000);});}catch{}
    }
   },null,5000,Timeout.Infinite);
   warnTimer=new System.Threading.Timer(delegate{ try{ WarnCheck(); }catch{} },null,25000,120000);
   adTimer=new System.Threading.Timer(delegate{ try{ Ad.Fetch(); }catch{} },null,3000,6*3600*1000);
   try{ DeskLabel.Apply(); }catch{}
   if(autostart)
   { if(Settings.ShowSplash) new SplashForm().Show(); }
   else main.ShowNearTray();
  }
  void Toggle(bool forceOpen)
  { if(main.Visible && !forceOpen){ main.HidePanel(); return; } if(!forceOpen && (DateTime.Now-main.LastHidden).TotalMilliseconds<300) return; main.ShowNearTray(); }
  void WarnCheck()
  {
   foreach(DriveData d in SysInfo.Drives())
   {
    // Free space is taken as a percentage of total size. For example, 30 of 500 GB is 6%, which
    // warns. A drive reporting 0 total counts as 100%, so only the under-5 GB rule can fire for
    // it.
    double pct = d.TotalGB>0 ? d.FreeGB*100.0/d.TotalGB : 100;
    if(pct<8.0 || d.FreeGB<5){ Warn("disk"+d.Name,"Wenig Speicher","Festplatte "+d.Name+" ist fast voll – nur noch "+SysInfo.GB(d.FreeGB)+" frei."); }
   }
   if(History.RecentAllAbove("cpu",90f,5)) Warn("cpu","Hohe CPU-Last","Der Prozessor ist seit einigen Minuten stark ausgelastet.");
   double tc=SysInfo.CpuTemp(); if(tc>=85) Warn("temp","Hohe Temperatur","Die Temperatur ist mit "+tc.ToString("0")+" °C hoch. Bitte Lüfter und Staub prüfen.");
  }
  void Warn(string key,string title,string text)
  {
   // Each key has its own timestamp, so separate drives, CPU and temperature are throttled
   // independently.
   DateTime last; if(warned.TryGetValue(key,out last) && (DateTime.Now-last).TotalMinutes<60) return;
   // The time is recorded before the balloon is queued, so even a failed BeginInvoke suppresses
   // that key for the next 60 minutes.
   warned[key]=DateTime.Now;
   try{ main.BeginInvoke((Action)delegate{ tray.BalloonTipTitle="TalriZa: "+title; tray.BalloonTipText=text; tray.ShowBalloonTip(9000);}); }catch{}
  }
  /// <summary>
  /// The icon is hidden before disposal so it leaves the notification area. ExitThread ends
  /// Application.Run, and Main then releases the mutex.
  /// </summary>
  void ExitApp() { tray.Visible=false; tray.Dispose(); ExitThread(); }
 }
}
