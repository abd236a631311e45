/*
 * Builds and launches maintenance jobs in two ways. RunCapture writes a PowerShell script such as
 * DiagScript or EventScript to a temp file, runs it hidden and returns its text output as one
 * string. OutputWindow.SetText can show that text from any thread. RunElevatedBat wraps batch
 * lines such as CleanLines, RepairLines or NetLines in a framed batch file in the temp folder,
 * starts it through UAC and returns without waiting; the batch file deletes itself after a key
 * press.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
namespace TalriZa{
/// <summary>Wartung: Diagnose, Events, Reparatur, Bereinigung.</summary>
static class Maint{
  /// <summary>
  /// Errors are silenced, so a missing battery or WMI class leaves a section short instead of
  /// filling it with error text. Wear is 1 minus full over design capacity: 42000 of 50000 mWh
  /// gives 16 %. Memory sizes arrive in kilobytes, so dividing by 1MB yields gigabytes.
  /// </summary>
  public const string DiagScript=
    "$ErrorActionPreference='SilentlyContinue'\n"+
    "Write-Output '=== Festplatten (Gesundheit) ==='\n"+
    "Get-PhysicalDisk | Select-Object FriendlyName,MediaType,HealthStatus,OperationalStatus,@{N='GB';E={[math]::Round($_.Size/1GB)}} | Format-Table -AutoSize | Out-String\n"+
    "Write-Output '=== Akku ==='\n"+
    "$b = Get-CimInstance Win32_Battery\n"+
    "if ($b) {\n"+
    "  Write-Output (\"Ladung: $($b.EstimatedChargeRemaining) %   Status: $($b.Status)\")\n"+
    "  $full = (Get-CimInstance -Namespace root/wmi -ClassName BatteryFullChargedCapacity).FullChargedCapacity\n"+
    "  $des  = (Get-CimInstance -Namespace root/wmi -ClassName BatteryStaticData).DesignedCapacity\n"+
    "  $cyc  = (Get-CimInstance -Namespace root/wmi -ClassName BatteryCycleCount).CycleCount\n"+
    "  if ($des -and $full) { $wear=[math]::Round((1-($full/$des))*100,1); Write-Output (\"Design-Kapazitaet: $des mWh   Aktuell voll: $full mWh   Verschleiss: $wear %\") }\n"+
    "  if ($cyc) { Write-Output (\"Ladezyklen: $cyc\") }\n"+
    "  Write-Output 'Tipp: Ausfuehrlicher Verlauf ueber den Button Akku-Bericht.'\n"+
    "} else { 'Kein Akku gefunden (Desktop-PC).' }\n"+
    "Write-Output ''\n"+
    "Write-Output '=== Arbeitsspeicher ==='\n"+
    "$os = Get-CimInstance Win32_OperatingSystem\n"+
    "$tot=[math]::Round($os.TotalVisibleMemorySize/1MB,1); $free=[math]::Round($os.FreePhysicalMemory/1MB,1)\n"+
    "Write-Output (\"Gesamt: $tot GB   Frei: $free GB   Belegt: $([math]::Round($tot-$free,1)) GB\")\n"+
    "Write-Output ''\n"+
    "Write-Output '=== Autostart-Programme ==='\n"+
    "Get-CimInstance Win32_StartupCommand | Select-Object Name,Location,Command | Format-Table -AutoSize | Out-String";

  /// <summary>
  /// Levels 1, 2 and 3 are critical, error and warning; the application log shows only the first
  /// two. Each message is cut to its first line, and Out-String -Width 170 keeps the wide table
  /// from being truncated.
  /// </summary>
  public const string EventScript=
    "$ErrorActionPreference='SilentlyContinue'\n"+
    "Write-Output '=== Letzte System-Fehler und -Warnungen ==='\n"+
    "Get-WinEvent -FilterHashtable @{LogName='System';Level=1,2,3} -MaxEvents 20 | Select-Object @{N='Zeit';E={$_.TimeCreated}},Id,@{N='Stufe';E={$_.LevelDisplayName}},@{N='Quelle';E={$_.ProviderName}},@{N='Text';E={($_.Message -split \"`n\")[0]}} | Format-Table -AutoSize -Wrap | Out-String -Width 170\n"+
    "Write-Output '=== Letzte Anwendungs-Fehler ==='\n"+
    "Get-WinEvent -FilterHashtable @{LogName='Application';Level=1,2} -MaxEvents 20 | Select-Object @{N='Zeit';E={$_.TimeCreated}},Id,@{N='Quelle';E={$_.ProviderName}},@{N='Text';E={($_.Message -split \"`n\")[0]}} | Format-Table -AutoSize -Wrap | Out-String -Width 170";

  /// <summary>
  /// Escapes cmd metacharacters with a caret and doubles percent signs, so "A&amp;B 50%" becomes
  /// "A^&amp;B 50%%" and echoes exactly as typed; null gives an empty string.
  /// </summary>
  static string CmdEsc(string s){
    if(s==null)return "";
    return s.Replace("^","^^").Replace("&","^&").Replace("|","^|").Replace("<","^<").Replace(">","^>").Replace("%","%%");
  }

  public static void RunElevatedBat(string title,string[] lines){
    // A random eight-character name keeps concurrent jobs from sharing a file.
    string bat=Path.Combine(Path.GetTempPath(),"TalriZa-"+Guid.NewGuid().ToString("N").Substring(0,8)+".bat");
    var sb=new StringBuilder();
    sb.AppendLine("@echo off");
    // Switches the console to the same code page the file is written in below.
    sb.AppendLine("chcp 1252>nul");
    // Only title is escaped; lines are appended verbatim, so each entry must already be valid
    // batch syntax.
    sb.AppendLine("title TalriZa Service - "+CmdEsc(title));
    sb.AppendLine("color 0B");
    sb.AppendLine("echo ==================================================");
    sb.AppendLine("echo   "+CmdEsc(title));
    sb.AppendLine("echo ==================================================");
    sb.AppendLine("echo.");
    foreach(var l in lines)sb.AppendLine(l);
    sb.AppendLine("echo.");
    sb.AppendLine("echo ==================================================");
    sb.AppendLine("echo   Fertig. Dieses Fenster koennen Sie schliessen.");
    // Waits for a key so the window stays open for reading, then deletes %~f0, the script's own
    // path.
    sb.AppendLine("pause>nul");
    sb.AppendLine("del \"%~f0\">nul 2>&1");
    var enc=Encoding.GetEncoding(1252); // ANSI fuer cmd
    File.WriteAllText(bat,sb.ToString(),enc);
    // Verb "runas" requires UseShellExecute=true. Declining the UAC prompt (1223) makes
    // Process.Start throw to the caller; the script that never ran is deleted first.
    try{Process.Start(new ProcessStartInfo(bat){UseShellExecute=true,Verb="runas"});}
    catch(System.ComponentModel.Win32Exception ex){if(ex.NativeErrorCode==1223)try{File.Delete(bat);}catch{}throw;}
  }

  public static string RunCapture(string psScript){
    try{
      string f=Path.Combine(Path.GetTempPath(),"TalriZa-"+Guid.NewGuid().ToString("N").Substring(0,8)+".ps1");
      // The byte order mark makes Windows PowerShell read the script as UTF-8 rather than in the
      // ANSI code page.
      File.WriteAllText(f,psScript,new UTF8Encoding(true));
      var psi=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+f+"\""){
        UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true,
        StandardOutputEncoding=Encoding.UTF8};
      var p=Process.Start(psi);
      // Output is read to the end before waiting; WaitForExit then waits at most 90 seconds.
      string o=p.StandardOutput.ReadToEnd();
      string e=p.StandardError.ReadToEnd();
      p.WaitForExit(90000);p.Dispose();
      try{File.Delete(f);}catch{}
      // Stderr holding only whitespace is dropped; anything else is appended under a "[Hinweise]"
      // header.
      if(!string.IsNullOrEmpty(e)&&e.Trim().Length>0)o=o+"\r\n[Hinweise]\r\n"+e;
      // Converts to CRLF for the TextBox without doubling existing CRLFs: "a\r\nb\n" becomes
      // "a\r\r\nb\r\n" and then "a\r\nb\r\n". Any exception, including a failed start, returns
      // "Fehler: " plus its message instead of throwing.
      return string.IsNullOrWhiteSpace(o)?"Keine Daten erhalten.":o.Replace("\n","\r\n").Replace("\r\r","\r");
    }catch(Exception ex){return "Fehler: "+ex.Message;}
  }

  /// <summary>
  /// These lines rely on %~f0, so they only work inside a batch file such as the one RunElevatedBat
  /// writes. The update and BITS services are stopped before their download cache is deleted and
  /// started again afterwards, and each deletion discards its output so that only the echo lines
  /// show.
  /// </summary>
  public static readonly string[] CleanLines=new[]{
    "echo Papierkorb wird geleert...",
    "PowerShell -NoProfile -Command \"Clear-RecycleBin -Force -ErrorAction SilentlyContinue\"",
    "echo Temp-Dateien werden geloescht...",
    // del skips hidden files: the script hides itself while %TEMP% is emptied, or cmd would lose
    // the running script there and stop before the steps below.
    "attrib +h \"%~f0\"",
    "del /q /f /s \"%TEMP%\\*\" >nul 2>&1",
    "attrib -h \"%~f0\"",
    "del /q /f /s \"%SystemRoot%\\Temp\\*\" >nul 2>&1",
    "echo Windows-Update-Cache wird geleert...",
    "net stop wuauserv >nul 2>&1",
    "net stop bits >nul 2>&1",
    "del /q /f /s \"%SystemRoot%\\SoftwareDistribution\\Download\\*\" >nul 2>&1",
    "net start wuauserv >nul 2>&1",
    "net start bits >nul 2>&1",
    "echo Prefetch wird geleert...",
    "del /q /f /s \"%SystemRoot%\\Prefetch\\*\" >nul 2>&1",
    "echo Freier Speicher:",
    "PowerShell -NoProfile -Command \"Get-PSDrive C | Select-Object @{N='Frei_GB';E={[math]::Round($_.Free/1GB,1)}} | Format-Table -AutoSize\""};

  /// <summary>
  /// DISM repairs the component store first, and sfc then uses that store as its source when it
  /// replaces damaged system files.
  /// </summary>
  public static readonly string[] RepairLines=new[]{
    "echo DISM-Pruefung (kann einige Minuten dauern)...",
    "DISM /Online /Cleanup-Image /RestoreHealth",
    "echo.",
    "echo Systemdatei-Pruefung (sfc /scannow)...",
    "sfc /scannow"};

  /// <summary>
  /// The address is released before it is renewed; the Winsock and TCP/IP resets take effect only
  /// after a restart, as the last echo tells the user.
  /// </summary>
  public static readonly string[] NetLines=new[]{
    "echo DNS-Cache wird geleert...",
    "ipconfig /flushdns",
    "echo IP-Adresse wird erneuert...",
    "ipconfig /release",
    "ipconfig /renew",
    "echo Winsock wird zurueckgesetzt...",
    "netsh winsock reset",
    "echo TCP/IP wird zurueckgesetzt...",
    "netsh int ip reset",
    "echo.",
    "echo Bitte starten Sie den PC neu, damit alles greift."};
}

/// <summary>Fenster: scrollbarer Text (Diagnose, Event-Log).</summary>
class OutputWindow : Form{
  readonly TextBox tx;
  public OutputWindow(string title){
    Text="TalriZa – "+title;BackColor=Theme.Bg;ForeColor=Theme.Text;
    Icon=Res.AppIcon(new Size(32,32));
    AutoScaleMode=AutoScaleMode.None;
    StartPosition=FormStartPosition.CenterScreen;
    ClientSize=new Size(Theme.S(760),Theme.S(540));
    MinimumSize=new Size(Theme.S(520),Theme.S(360));
    var pan=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Bg,Padding=new Padding(Theme.S(12))};
    // WordWrap off and a fixed-width font keep the column tables from the PowerShell output
    // aligned.
    tx=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,BorderStyle=BorderStyle.None,
      BackColor=Theme.Card,ForeColor=Theme.Text,Font=new Font("Consolas",9.5f),Dock=DockStyle.Fill};
    pan.Controls.Add(tx);
    Controls.Add(pan);
  }
  protected override void OnHandleCreated(EventArgs e){
    base.OnHandleCreated(e);
    try{int dark=1;Native.DwmSetWindowAttribute(Handle,20,ref dark,4);}catch{}
  }
  /// <summary>
  /// Can be called from any thread: off the UI thread it queues itself through BeginInvoke and
  /// returns at once, swallowing any exception from that call, and a disposed window ignores the
  /// call.
  /// </summary>
  public void SetText(string s){
    if(this.IsDisposed)return;
    if(this.InvokeRequired){try{this.BeginInvoke(new Action(delegate{SetText(s);}));}catch{}return;}
    tx.Text=s;
    // Moves the caret to the start so the text shows from its top.
    tx.SelectionStart=0;tx.ScrollToCaret();
  }
}
}
