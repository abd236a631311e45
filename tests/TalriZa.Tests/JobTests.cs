/*
 * End-to-end tests that drive the program's forms and static classes through the H helpers.
 * Private fields and methods are reached by reflection, clicks go through OnClick, and background
 * work is awaited by pumping the UI message loop until a status string, balloon title or log entry
 * appears. Several tests share the user's registry and files in the program's data folder, such as
 * verlauf.csv and the offer cache, which works because the assembly turns off parallel test runs.
 * Outside effects are checked through the log file named by WINSTUB_LOG, and server responses are
 * written with H.Server into the folder named by TALRIZA_SERVER_DIR.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TalriZa.Tests
{
    /// <summary>One test a job of shared/JOBS.md, through the program's own classes.</summary>
    public class JobTests
    {
        /// <summary>
        /// The tests fill this file and then call History.Load, so whatever it held before a test
        /// is lost.
        /// </summary>
        static string Csv { get { return Path.Combine(WinActions.DataDir, "verlauf.csv"); } }
        /// <summary>
        /// Unix seconds in UTC, the format of the first CSV column in these tests.
        /// </summary>
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        [Fact]
        public void Start_ShowsPanel_OrSplashAtAutostart()
        {
            // The first argument selects autostart mode; each app gets its own auto-reset event,
            // which is never signalled here.
            var manual = new TrayApp(false, new EventWaitHandle(false, EventResetMode.AutoReset));
            var auto = new TrayApp(true, new EventWaitHandle(false, EventResetMode.AutoReset));
            try
            {
                Assert.True(H.Get<MainForm>(manual, "main").Visible);
                Assert.False(H.Get<MainForm>(auto, "main").Visible);
                // At autostart the panel stays hidden and a SplashForm must be open instead.
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is SplashForm);
            }
            finally { H.Call(manual, "ExitApp"); H.Call(auto, "ExitApp"); }
        }

        [Fact]
        public void Panel_BarClickOpensChartForItsKey()
        {
            var f = new MainForm();
            // Painting once into an off-screen bitmap comes before reading metricHits, so the
            // rectangles match the layout that was just drawn.
            using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height)) using (var g = Graphics.FromImage(bmp)) f.Paint1x(g);
            var hits = H.Get<List<KeyValuePair<RectangleF, string[]>>>(f, "metricHits").ToList();
            // One key each for processor, memory, the first listed drive and network; each click
            // must open a ChartForm whose key field equals the clicked key.
            foreach (string key in new[] { "cpu", "ram", "disk:" + SysInfo.Drives()[0].Name, "net" })
            {
                RectangleF r = hits.First(h => h.Value[0] == key).Key;
                // Clicking the centre of the float rectangle keeps the point inside it after the
                // cast to int.
                H.Call(f, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, (int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2), 0));
                Assert.Contains(Application.OpenForms.OfType<ChartForm>(), c => H.Get<string>(c, "key") == key);
            }
            // Closing the charts keeps them out of Application.OpenForms for later tests.
            foreach (var c in Application.OpenForms.OfType<ChartForm>().ToList()) c.Close();
        }

        [Fact]
        public void History_LoadsSeriesAndCutsOldLines()
        {
            // t is ten minutes ago, inside the one-hour window used below; old is eight days ago
            // and must be dropped from the file by Load.
            long t = Now - 600, old = Now - 8 * 24 * 3600;
            // Fields are seconds;cpu;ram;disks;temp;down;up, as History.Fmt writes them; the
            // "kaputt" line and the two-field line must be skipped, and the last line has only cpu
            // and ram.
            File.WriteAllLines(Csv, new[] {
                old + ";50;50;C:=10;40;0;0",
                t + ";12.5;40;C:=63.5,D:=20;55;1250000;300",
                (t + 15) + ";20;41;C:=64;-1;2500000;0",
                "kaputt;1;2", "1;2",
                (t + 30) + ";30;42" });
            H.Call(typeof(History), "Load");
            DateTime from = DateTime.Now.AddHours(-1);
            // All three readable lines give a cpu point, even the one without disk, temp and
            // network fields.
            Assert.Equal(new[] { 12.5f, 20f, 30f }, History.Series("cpu", from).Select(p => p.Value));
            Assert.Equal(new[] { 63.5f, 64f }, History.Series("disk:C:", from).Select(p => p.Value));
            // A temp of -1 means no reading, so only 55 remains.
            Assert.Equal(new[] { 55f }, History.Series("temp", from).Select(p => p.Value));
            // The last line has no network fields and must still give a point of 0 instead of
            // being skipped.
            Assert.Equal(new[] { 10f, 20f, 0f }, History.Series("net", from).Select(p => p.Value));
            // The eight-day-old timestamp must be gone once Load has rewritten the file.
            Assert.DoesNotContain(old.ToString(), File.ReadAllText(Csv));
        }

        [Fact]
        public void Warnings_HighCpuWarnsOncePerHour()
        {
            // Five samples 15 s apart over the last minute (Now-60, -45, -30, -15, 0) with CPU at
            // 90 to 94 %, each with only cpu and ram fields.
            File.WriteAllLines(Csv, Enumerable.Range(0, 5).Select(i => (Now - 60 + i * 15) + ";" + (90 + i) + ";40"));
            H.Call(typeof(History), "Load");
            var app = new TrayApp(true, new EventWaitHandle(false, EventResetMode.AutoReset));
            var tray = H.Get<NotifyIcon>(app, "tray");
            try
            {
                // WarnCheck is called directly instead of waiting for the app's timer; the balloon
                // title is polled for up to 15 s.
                H.Call(app, "WarnCheck");
                Assert.True(H.Pump(() => tray.BalloonTipTitle == "TalriZa: Hohe CPU-Last"));
                // Clearing the title lets the second check show that no new balloon comes within
                // the hour; 500 ms of pumping gives a queued balloon time to appear.
                tray.BalloonTipTitle = "";
                H.Call(app, "WarnCheck");
                H.Pump(() => false, 500);
                Assert.Equal("", tray.BalloonTipTitle);
            }
            finally { H.Call(app, "ExitApp"); }
        }

        [Fact]
        public void Update_CheckFindsNewerVersion_AndShortSetupShowsErrorCard()
        {
            string v, u;
            // Check must pick both the version and the setup link out of surrounding HTML.
            H.Server("version.php", "<p>Version 9.1.0: https://talriza.example/setup/TalriZa-Setup-9.1.0.exe</p>");
            Assert.True(Updater.Check(out v, out u));
            Assert.Equal("9.1.0", v);
            Assert.Equal("https://talriza.example/setup/TalriZa-Setup-9.1.0.exe", u);
            // A page that carries the running version, or no version at all, must report no
            // update.
            H.Server("version.php", "Version " + Config.Version);
            Assert.False(Updater.Check(out v, out u));
            H.Server("version.php", "Wartungsarbeiten");
            Assert.False(Updater.Check(out v, out u));

            // A file that starts like an executable but is far too short; StartUpdate must end in
            // the Error state with the incomplete-file message.
            H.Server("setup/kurz.exe", "MZ zu kurz");
            var f = new MainForm();
            f.SetUpdate("9.1.0", "https://talriza.example/setup/kurz.exe");
            H.Call(f, "StartUpdate");
            // upd is compared through ToString, so the test does not need the type of that field.
            Assert.True(H.Pump(() => H.Get<object>(f, "upd").ToString() == "Error"));
            Assert.Equal("Datei unvollständig.", H.Get<string>(f, "updErr"));
        }

        [Fact]
        public void Offer_FetchesTextAndImage_DropsImage_AndLoadsCache()
        {
            // H.Server first writes an empty file, then Save overwrites it with a real 40x20 PNG
            // next to the offer page.
            using (var bmp = new Bitmap(40, 20)) bmp.Save(H.Server("werbung/platte.png", ""));
            // Pipe-separated offer: title, subtitle and an image file name in the same folder.
            H.Server("werbung/werbung.php", "Festplatte 2 TB | Nur 69,90 € | platte.png");
            Ad.Fetch();
            Assert.Equal("Festplatte 2 TB", Ad.Title);
            Assert.Equal("Nur 69,90 €", Ad.Sub);
            Assert.Equal(40, Ad.Img.Width);
            // Newline-separated text without an image: Fetch must clear Img and delete the cached
            // image file.
            H.Server("werbung/werbung.php", "Drucker-Service\nVor Ort in 24 h");
            Ad.Fetch();
            Assert.Null(Ad.Img);
            Assert.False(File.Exists(Path.Combine(WinActions.DataDir, "werbung.img")));
            // Clearing the fields before LoadCache proves the values come from the cache on disk;
            // clearing them again afterwards keeps this offer out of later tests such as the
            // splash test.
            Ad.Title = Ad.Sub = "";
            Ad.LoadCache();
            Assert.Equal("Drucker-Service", Ad.Title);
            Assert.Equal("Vor Ort in 24 h", Ad.Sub);
            Ad.Title = Ad.Sub = "";
        }

        [Fact]
        public void Splash_ShowsAvailableOffer()
        {
            // Ad is static, so its state is reset first to make sure the first render has no
            // offer.
            Ad.Title = Ad.Sub = ""; Ad.Img = null;
            string plain, withAd;
            using (var b = SplashForm.RenderBase("Tipp")) plain = H.Pixels(b);
            Ad.Title = "Angebot";
            using (var b = SplashForm.RenderBase("Tipp")) withAd = H.Pixels(b);
            Ad.Title = "";
            // The renders are compared by a SHA-1 hash of their raw pixels, so any drawing of the
            // offer title changes the result.
            Assert.NotEqual(plain, withAd);
        }

        [Fact]
        public void Login_RightPasswordOpens_TooManyWrongOnesLock()
        {
            var f = new MainForm();
            var pw = H.Get<TextBox>(f, "pw");
            // After the correct password, SetAdmin(false) ends the session so that the following
            // attempts start logged out.
            pw.Text = "Service-2026!"; H.Call(f, "DoLogin");
            Assert.True(H.Get<bool>(f, "admin"));
            H.Call(f, "SetAdmin", false);
            // Five wrong attempts in a row must bring up the lock message.
            for (int i = 0; i < 5; i++) { pw.Text = "falsch"; H.Call(f, "DoLogin"); }
            Assert.StartsWith("Zu viele Versuche", H.Get<string>(f, "loginMsg"));
            // While the lock lasts even the correct password is refused; Auth is static, so the
            // lock is not tied to this form.
            pw.Text = "Service-2026!"; H.Call(f, "DoLogin");
            Assert.False(H.Get<bool>(f, "admin"));
            Assert.True(Auth.LockSeconds > 0);
        }

        [Fact]
        public void Actions_DesignWallpaperDesktopTextClipboard()
        {
            // A logged-in panel; buttons are found on the admin panel by their Title.
            var f = H.Panel(true);
            H.Click(H.Button(f, "Dark Design"));
            // The status text appears only when the action has finished, so it is polled instead
            // of read right after the click.
            Assert.True(H.Pump(() => H.Get<string>(f, "status") == "Dark Design ist aktiv."));
            Assert.True(WinActions.IsDark());
            H.Click(H.Button(f, "Helles Design"));
            Assert.True(H.Pump(() => H.Get<string>(f, "status") == "Helles Design ist aktiv."));
            Assert.False(WinActions.IsDark());

            H.Click(H.Button(f, "Hintergrund ändern"));
            Assert.True(H.Pump(() => H.Get<string>(f, "status") == "Hintergrund wurde geändert (eingebautes Bild)."));
            string file = Path.Combine(WinActions.DataDir, "hintergrund.png");
            Assert.True(File.Exists(file));
            // The desktop key must hold the same path that the log named by WINSTUB_LOG shows was
            // passed to SystemParametersInfo.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop")) Assert.Equal(file, k.GetValue("Wallpaper"));
            Assert.Contains("SystemParametersInfo 20 " + file, H.StubLog());

            // The dialog is shown so its controls exist; Übernehmen must store the text and the
            // enabled flag in Settings and open a visible DesktopLabelForm.
            var dlg = new DesktopLabelConfig(); dlg.Show();
            H.Get<TextBox>(dlg, "text").Text = "Büro PC 07";
            H.Get<CheckBox>(dlg, "enabled").Checked = true;
            H.Click(dlg.Controls.OfType<FlatButton>().First(b => b.Title == "Übernehmen"));
            Assert.True(dlg.Applied);
            Assert.Equal("Büro PC 07", Settings.LabelText);
            Assert.True(Settings.LabelEnabled);
            Assert.Contains(Application.OpenForms.Cast<Form>(), x => x is DesktopLabelForm && x.Visible);
            dlg = new DesktopLabelConfig(); dlg.Show();
            // With an empty text, the label window must be closed after Übernehmen.
            H.Get<TextBox>(dlg, "text").Text = "";
            H.Click(dlg.Controls.OfType<FlatButton>().First(b => b.Title == "Übernehmen"));
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), x => x is DesktopLabelForm);

            // The clipboard-history button toggles, so the result is compared with the value read
            // before the click.
            bool clip = Settings.ClipboardHistory;
            H.Click(H.Button(f, "Zwischenablage-Verlauf"));
            Assert.Equal(!clip, Settings.ClipboardHistory);
        }

        [Fact]
        public void Maintenance_ReportCleanupAutostartBattery()
        {
            var f = H.Panel(true);
            H.Click(H.Button(f, "Schnelltest"));
            var w = Application.OpenForms.OfType<OutputWindow>().Last();
            var tx = H.Get<TextBox>(w, "tx");
            // Schnelltest writes its output into the newest OutputWindow; the test waits up to 60
            // s for the memory section, and the text so far is shown if it fails.
            Assert.True(H.Pump(() => tx.Text.Contains("=== Arbeitsspeicher ==="), 60000), tx.Text);
            w.Close();

            DateTime before = DateTime.Now.AddSeconds(-1);
            H.Click(H.Button(f, "PC aufräumen"));
            // The newest TalriZa-*.bat in the temp folder written since one second before the
            // click is the cleanup batch.
            string bat = H.NewestBat(before);
            // Read with code page 1252, which is why the title spells the umlaut as ae.
            string text = File.ReadAllText(bat, System.Text.Encoding.GetEncoding(1252));
            Assert.Contains("title TalriZa Service - PC aufraeumen", text);
            // Maint.CleanLines must appear in order, joined by the platform line break.
            Assert.Contains(string.Join(Environment.NewLine, Maint.CleanLines), text);

            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // An ExpandString value lets the second toggle prove that the value kind is restored,
            // not only the text.
            using (var k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue("Helfer", @"C:\Helfer\helfer.exe", RegistryValueKind.ExpandString);
            var aw = new AutostartWindow();
            // A function, so each call finds the row in the list as it is at that moment.
            Func<FlatButton> row = () => H.Get<Panel>(aw, "list").Controls.OfType<FlatButton>().First(b => b.Title == "Helfer");
            // The first click removes the Run value and unchecks the row; the second click must
            // write it back with its original kind.
            H.Click(row());
            using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k.GetValue("Helfer"));
            Assert.False(row().Checked);
            H.Click(row());
            using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal(RegistryValueKind.ExpandString, k.GetValueKind("Helfer"));
            aw.Close();

            Environment.SetEnvironmentVariable("POWERCFG_REPORT", RuleTests.BatteryXml());
            H.Click(H.Button(f, "Akku-Bericht"));
            var bw = Application.OpenForms.OfType<BatteryWindow>().Last();
            Assert.True(H.Pump(() => !H.Get<bool>(bw, "loading"), 30000));
            var data = H.Get<BatteryInfo.Result>(bw, "data");
            Assert.True(data.Ok);
            // Health 84 is 43500 of 52000 design capacity, 83.65 % rounded; the second battery in
            // the report must not count.
            Assert.Equal(84, data.Health);
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", null);
            // Without the variable and without a saved report in the data folder, Collect must
            // report that no battery was found.
            File.Delete(Path.Combine(WinActions.DataDir, "Akkubericht.xml"));
            Assert.StartsWith("Kein Akku gefunden", BatteryInfo.Collect().Msg);
        }

        [Fact]
        public void Downloads_LandInDownloadFolder_MissingShowsServerError()
        {
            // A file that exists on the server is saved under the user's Downloads folder with its
            // own name; one that is missing must show the server's 404.
            var f = H.Panel(true);
            H.Server("downloads/TalriZa-Handbuch.pdf", "%PDF-1.4 Handbuch");
            H.Click(H.Button(f, "Handbuch (PDF)"));
            Assert.True(H.Pump(() => H.Get<string>(f, "status").Contains("gespeichert")), H.Get<string>(f, "status"));
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TalriZa-Handbuch.pdf");
            Assert.Equal("%PDF-1.4 Handbuch", File.ReadAllText(target));
            H.Click(H.Button(f, "VLC Player"));
            Assert.True(H.Pump(() => H.Get<string>(f, "status").Contains("Server meldet 404")), H.Get<string>(f, "status"));
        }

        [Fact]
        public void FoldersAndTools_OpenTheirTarget()
        {
            var f = H.Panel(true);
            H.Click(H.Button(f, "Dokumente"));
            Assert.Equal("Dokumente wurde geöffnet.", H.Get<string>(f, "status"));
            H.Click(H.Button(f, "Geräte-Manager"));
            Assert.Equal("Geräte-Manager wurde geöffnet.", H.Get<string>(f, "status"));
            // The status is read at once, but the process starts are polled from the log because
            // they may appear there later.
            Assert.True(H.Pump(() => H.StubLog().Contains("explorer.exe shell:Personal") && H.StubLog().Contains("mmc.exe devmgmt.msc")), H.StubLog());
        }

        [Fact]
        public void RemoteHelp_PhoneNumberWhenMissing_StartedWhenPresent()
        {
            // The remote help program is expected next to the running executable; deleting it
            // first forces the path that shows the phone number.
            string assist = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "On-Demand-Assist.exe");
            File.Delete(assist);
            var f = H.Panel(false);
            H.Call(f, "StartRemoteHelp");
            Assert.Equal("Fernwartung nicht gefunden – bitte 0123 - 4567890 anrufen.", H.Get<string>(f, "loginMsg"));
            // record.sh from the folder named by TALRIZA_ROOT is copied under the tool's name, and
            // starting it must leave its name in the WINSTUB_LOG file.
            File.Copy(Path.Combine(Environment.GetEnvironmentVariable("TALRIZA_ROOT"), "stubs", "record.sh"), assist);
            try
            {
                H.Call(f, "StartRemoteHelp");
                // A successful start hides the panel.
                Assert.False(f.Visible);
                Assert.True(H.Pump(() => H.StubLog().Contains("On-Demand-Assist.exe")));
            }
            finally { File.Delete(assist); }
        }

        [Fact]
        public void Preview_WritesAllPictures()
        {
            // A fresh folder under temp, so the count of prev-*.png files covers only this run.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prev-" + Guid.NewGuid().ToString("N"))).FullName;
            Preview.Run(dir);
            Assert.Equal(14, Directory.GetFiles(dir, "prev-*.png").Length);
            // The preview forms sit at X -3000 or further left; disposing them keeps them out of
            // Application.OpenForms for later tests.
            foreach (var c in Application.OpenForms.Cast<Form>().Where(x => x.Location.X <= -3000).ToList()) c.Dispose();
        }

        [Fact]
        public void LockScreen_SwitchesSetAndResetImageAndValues()
        {
            string jpg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalriZa", "lockscreen.jpg");
            Func<string> values = () =>
            {
                // Mono stores its LocalMachine registry as values.xml files under this folder, so
                // the policy and CSP keys are read straight from those files; a missing file adds
                // no text.
                string reg = "/etc/mono/registry/LocalMachine/software/";
                return string.Concat(new[] { "policies/microsoft/windows/personalization", "microsoft/windows/currentversion/personalizationcsp" }
                    .Select(k => Path.Combine(reg, k, "values.xml")).Where(File.Exists).Select(File.ReadAllText));
            };
            // The quotes around LockScreenImage matter because it is a prefix of the other three
            // names; without them the check would also pass on those names alone.
            string[] names = { "\"LockScreenImage\"", "LockScreenImageStatus", "LockScreenImagePath", "LockScreenImageUrl" };
            // The set switch must write all four names and the image; the reset switch must remove
            // all of them and the file.
            RunSwitch("--set-lockscreen", () => names.All(n => values().Contains(n)));
            Assert.True(File.Exists(jpg));
            Assert.Contains(jpg, values());
            RunSwitch("--reset-lockscreen", () => !names.Any(n => values().Contains(n)) && !File.Exists(jpg));
        }

        /// <summary>Starts the program with the switch and ends it once the work is done, while its message box is open.</summary>
        static void RunSwitch(string arg, Func<bool> done)
        {
            // The program runs as a separate mono process with the switch, and the test polls for
            // its effect instead of waiting for it to exit.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arg) { UseShellExecute = false }))
            {
                bool ok = H.Pump(done, 30000);
                // A short pause lets the process finish after its effect appears; if it is still
                // running, as while its message box is open, it is killed before the assert, so it
                // never outlives a failed test.
                Thread.Sleep(300);
                bool exited = p.HasExited;
                if (!exited) p.Kill();
                Assert.True(ok, arg);
            }
        }
    }
}
