/*
 * Runs a borderless, topmost panel near the taskbar that shows live PC data, load bars, network
 * rate and, when a sensor answers, CPU temperature. After a password login it swaps to a paged
 * service area of action, maintenance, download, folder and tool buttons. The constructor computes
 * a fixed vertical layout in 96-dpi units once from the drive count and the temperature flag,
 * creates every child control and wires its clicks. A 2-second timer refreshes the values, rotates
 * tips and ends an expired login. Painting draws in layout pixels through Paint1x and records the
 * clickable metric rectangles that the mouse handlers hit-test later. Slow work runs on
 * thread-pool threads or through WebClient's async events, and the results land in status,
 * loginMsg and the update fields that the paint code draws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TalriZa {
    class MainForm : Form {
        /// <summary>
        /// Layout width and header height in 96-dpi units. Drawing uses them as they are because
        /// OnPaint scales the Graphics by Theme.K, while control positions and sizes go through
        /// Theme.S instead.
        /// </summary>
        const int Wd = 440, HeaderH = 150;

        /// <summary>
        /// Selects what DrawTip shows and whether OverTip reacts. None shows the rotating tip and
        /// is not clickable. Available and Error make the card a click target for StartUpdate.
        /// Downloading shows a progress bar and ignores clicks, so a running download is never
        /// restarted.
        /// </summary>
        enum UpdState { None, Available, Downloading, Error }

        /// <summary>
        /// True while logged in. It switches Paint1x between DrawAdmin and DrawInfo, enables the
        /// digit-key page switching and turns off the metric hit-testing.
        /// </summary>
        bool admin;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so its handler can change fields and call
        /// Invalidate directly. ShowNearTray starts it and HidePanel stops it, so values refresh
        /// only while the panel is shown.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly Random rnd = new Random();

        // Systemwerte
        string pcName, user, win, build, cpuName;
        /// <summary>
        /// Refreshed on every timer tick by RefreshValues. The values are stored as display text.
        /// </summary>
        string ip, uptime;
        /// <summary>
        /// A negative cpu means no reading, which DrawInfo shows as a dash. ramUsed and ramTotal
        /// are used only when ramOk reports that the memory query succeeded.
        /// </summary>
        double cpu, ramUsed, ramTotal;
        bool ramOk;
        double netDown, netUp;
        /// <summary>
        /// -1 marks "no reading". hasTemp is fixed once in the constructor, so the number of load
        /// bars, and with it the layout height, never changes afterwards.
        /// </summary>
        double temp = -1; bool hasTemp;
        /// <summary>
        /// Byte counters and time of the previous network sample. A counter of zero means no
        /// earlier sample exists yet, so no rate is computed on the first pass.
        /// </summary>
        long ndLast, nuLast; DateTime netLast;
        /// <summary>
        /// The drive count captured at startup sizes the layout. RefreshValues swaps in new drive
        /// data only when the count is still the same.
        /// </summary>
        List<DriveData> drives = new List<DriveData>();

        /// <summary>
        /// status is drawn only in the service area and loginMsg only above the password card. An
        /// empty string means nothing is drawn for that slot.
        /// </summary>
        string status = "", loginMsg = "";
        Color statusColor = Theme.Muted;
        TextBox pw;
        FlatButton btnLogin, bWall, bDark, bLight, bLogout, bHelp, bUpdLogin, bSplash, bClip;
        readonly List<FlatButton> dlButtons = new List<FlatButton>(), winButtons = new List<FlatButton>(), toolButtons = new List<FlatButton>();

        // Update
        UpdState upd = UpdState.None;
        /// <summary>
        /// Last download percentage shown in the update card. The progress handler compares against
        /// it so that it repaints only on a change.
        /// </summary>
        int updPct;
        /// <summary>
        /// Version and installer address reported by the updater, plus the error text shown when
        /// the update card is in the Error state.
        /// </summary>
        string updVer = "", updUrl = "", updErr = "";
        /// <summary>
        /// Update card rectangle in 1× units, set on each paint by DrawTip. It is empty whenever
        /// the plain tip is shown.
        /// </summary>
        RectangleF updRect;
        /// <summary>
        /// tipIdx indexes Config.Tips. tipTicks counts timer ticks so the tip changes every fourth
        /// tick.
        /// </summary>
        int tipIdx, tipTicks;

        // klickbare Werte (Verlaufs-Fenster)
        readonly List<KeyValuePair<RectangleF, string[]>> metricHits = new List<KeyValuePair<RectangleF, string[]>>();

        /// <summary>
        /// Set by HidePanel to the moment the panel disappeared and exposed publicly.
        /// </summary>
        public DateTime LastHidden = DateTime.MinValue;
        /// <summary>
        /// OnDeactivate ignores focus loss until this moment. Opening a chart, report, dialog or
        /// splash window sets it a few seconds ahead, so the panel is not hidden just because the
        /// new window took focus.
        /// </summary>
        DateTime suppressHideUntil = DateTime.MinValue;
        /// <summary>
        /// End of the login session: 10 minutes after a successful DoLogin. Logging out resets it
        /// to MinValue. The timer and ShowNearTray log out once DateTime.Now passes it.
        /// </summary>
        DateTime authUntil = DateTime.MinValue;
        /// <summary>
        /// Invoked after the update installer has been started. If nothing is attached, StartUpdate
        /// falls back to Application.Exit.
        /// </summary>
        public Action ExitRequested;
        /// <summary>
        /// Close box in scaled device pixels, because it is tested against raw mouse coordinates.
        /// The metric and update rectangles are kept in 1× units instead.
        /// </summary>
        Rectangle closeRect;
        bool closeHover, footerHover;

        // berechnete Startpositionen (in 96-dpi-Pixeln) – einmalig aufgebaut
        int yInfo, yLoad, yTip, yHelp, yWall, yBottomAct, yFooterLine;
        /// <summary>
        /// Top of the status strip in the service area, 40 units above the bottom action row.
        /// </summary>
        int adminStatusY;
        /// <summary>
        /// Total layout height in 96-dpi units. It is never smaller than 910, and the footer and
        /// bottom rows are anchored to it.
        /// </summary>
        int H;
        AdminPanel adminPanel;   // Service-Bereich mit Seiten-Navigation

        /// <summary>
        /// The constructor takes the static system facts once, then derives every y position from
        /// the content. Next it builds the login controls and the five admin pages, and last it
        /// wires the refresh timer.
        /// </summary>
        public MainForm() {
            Text = "TalriZa Service";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.None;      // Dialog-Skalierung aus – sonst weicht der Text
            Icon = Res.AppIcon(new Size(32, 32));
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            pcName = Environment.MachineName;
            user = Environment.UserName;
            win = SysInfo.WindowsName();
            build = SysInfo.WindowsBuild();
            cpuName = SysInfo.Cpu();
            drives = SysInfo.Drives();
            temp = SysInfo.CpuTemp();
            hasTemp = temp >= 0;
            tipIdx = rnd.Next(Config.Tips.Length);
            // The result is discarded. As in ShowNearTray, this call starts a CPU measurement so
            // that the reading taken in RefreshValues has a reference point.
            SysInfo.CpuLoad();
            RefreshValues();

            // Höhe anhand des Inhalts
            yInfo = 164;
            // Seven info rows of 24 units below a 26-unit section title, plus a 12-unit gap: 164 +
            // 26 + 168 + 12 = 370.
            yLoad = yInfo + 26 + 7 * 24 + 12;
            // One bar each for CPU, RAM and network, one per drive, and one for temperature if a
            // sensor answered. With two drives and a sensor that gives 6 bars.
            int nLoad = 2 + drives.Count + 1 + (hasTemp ? 1 : 0);
            // Each bar takes 42 units. With 6 bars: 370 + 26 + 252 + 4 = 652, and the 72-unit tip
            // card then ends at 724.
            yTip = yLoad + 26 + nLoad * 42 + 4;
            int yEnd = yTip + 72;
            // The window grows with the content but never drops below 910. With 6 bars, H =
            // max(724 + 220, 910) = 944. With one drive and no sensor, yEnd is 640 and H stays
            // 910.
            H = Math.Max(yEnd + 220, 910);
            // The remaining rows are stacked upward from the bottom edge. With H = 910: footer
            // 880, bottom actions 824, remote help 748, update button 700, and admin status 784.
            // When H is yEnd + 220, the update button lands exactly 10 units below the tip card.
            yFooterLine = H - 30;
            yBottomAct = yFooterLine - 12 - 44;
            yHelp = yBottomAct - 20 - 56;
            yWall = yHelp - 8 - 40;
            adminStatusY = yBottomAct - 10 - 30;
            // The logical size is converted to device pixels, because AutoScaleMode is off and the
            // form does no scaling of its own.
            ClientSize = new Size(Theme.S(Wd), Theme.S(H));

            // Anmeldung
            pw = new TextBox {
                UseSystemPasswordChar = true, BorderStyle = BorderStyle.None,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = new Font("Segoe UI", 11F),
                Location = new Point(Theme.S(36), Theme.S(yBottomAct + 12)), Width = Theme.S(234), MaxLength = 64
            };
            // Enter submits the login. SuppressKeyPress keeps the key from also being processed by
            // the text box.
            pw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoLogin(); } };
            // Any typing clears a previous error message so the caption returns to its normal
            // text.
            pw.TextChanged += (s, e) => { if (loginMsg != "") { loginMsg = ""; Invalidate(); } };
            // An empty context menu replaces the text box's default right-click menu.
            pw.ContextMenu = new ContextMenu();
            Controls.Add(pw);
            btnLogin = new FlatButton {
                Title = "Anmelden", Primary = true,
                Location = new Point(Theme.S(300), Theme.S(yBottomAct)), Size = new Size(Theme.S(120), Theme.S(44))
            };
            btnLogin.Click += (s, e) => DoLogin();
            Controls.Add(btnLogin);

            // Service-Bereich (im angemeldeten Zustand, mit Seiten-Navigation)
            int apY = 220;
            // The service panel fills the space from 220 down to 6 units above the status strip.
            // With H = 910 that is 784 - 6 - 220 = 558 units.
            int apH = (adminStatusY - 6) - apY;
            adminPanel = new AdminPanel {
                Location = new Point(0, Theme.S(apY)), Size = new Size(ClientSize.Width, Theme.S(apH)),
                Visible = false
            };
            adminPanel.PagerY = apH - 22;
            Controls.Add(adminPanel);

            // Aktionen – Seitenaufbau
            int cx0 = 20, cardW = 400, gap = 8;
            // Three columns in a 400-unit card with two 8-unit gaps: (400 - 16) / 3 = 128 units,
            // using integer division.
            int colW = (cardW - 2 * gap) / 3;
            int cy0 = 36, step = 50, bh = 44;
            var pgAktion = new List<Control>();
            var pgWartung = new List<Control>();
            var pgOrdner = new List<Control>();
            // Action-page buttons are stacked at a 50-unit pitch with a 44-unit height, leaving 6
            // units between them. The ninth button ends at 36 + 8 × 50 + 44 = 480.
            bWall = new FlatButton { Title = "Hintergrund ändern", Sub = "TalriZa Bild als Desktop setzen", Icon = Glyph.Picture, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 0 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            FlatButton bLock = new FlatButton { Title = "Login-Hintergrund ändern", Sub = "Hintergrund des Windows-Anmeldebildschirms", Icon = Glyph.Picture, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 1 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            FlatButton bLockReset = new FlatButton { Title = "Login-Hintergrund zurücksetzen", Sub = "Anmeldebildschirm auf Windows-Standard", Icon = Glyph.Tool, IconName = "gear", IconColor = Theme.Muted, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 2 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            FlatButton bDesktopText = new FlatButton { Title = "Desktop-Text (Name)", Sub = "z. B. „Büro PC 01“ unten rechts anzeigen", Icon = Glyph.Tool, IconName = "monitor", IconColor = Theme.GreenLight, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 3 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            bDark = new FlatButton { Title = "Dark Design", Sub = "Windows und Apps auf dunkel stellen", Icon = Glyph.Moon, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 4 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            bLight = new FlatButton { Title = "Helles Design", Sub = "Zurück zum hellen Windows-Design", Icon = Glyph.Sun, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 5 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            // A check-style toggle whose initial state comes from Settings. SetAdmin reloads it on
            // every login, so changes made elsewhere show up.
            bClip = new FlatButton { Title = "Zwischenablage-Verlauf", Sub = "Mehrere Einträge mit Windows-Taste + V", Icon = Glyph.Tool, IconName = "clipboard", IconColor = Theme.Cyan, ShowCheck = true, Checked = Settings.ClipboardHistory, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 6 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            FlatButton bSplashTest = new FlatButton { Title = "Startfenster testen", Sub = "Das Begrüßungsfenster vom Hochfahren zeigen", Icon = Glyph.Tool, IconName = "rocket", IconColor = Theme.Warn, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 7 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            bSplash = new FlatButton { Title = "Startfenster zeigen", Sub = "Begrüßungsfenster beim Hochfahren", Icon = Glyph.Tool, IconName = "rocket", IconColor = Theme.Warn, ShowCheck = true, Checked = Settings.ShowSplash, Location = new Point(Theme.S(cx0), Theme.S(cy0 + 8 * step)), Size = new Size(Theme.S(cardW), Theme.S(bh)) };
            // RunAction runs the delegate off the UI thread and reports its returned text, or the
            // exception message, in the status strip.
            bWall.Click += (s, e) => RunAction(bWall, WinActions.SetWallpaper);
            bLock.Click += (s, e) => SetLoginBackground();
            bLockReset.Click += (s, e) => SetLoginBackgroundReset();
            bDesktopText.Click += (s, e) => OpenDesktopLabelConfig();
            // The theme switch and the success text are bundled into one delegate, so RunAction
            // can treat it like any other action.
            bDark.Click += (s, e) => RunAction(bDark, () => { WinActions.SetTheme(true); return "Dark Design ist aktiv."; });
            bLight.Click += (s, e) => RunAction(bLight, () => { WinActions.SetTheme(false); return "Helles Design ist aktiv."; });
            bClip.Click += (s, e) => {
                // The toggle flips first, then the new state is persisted, so the button and
                // Settings agree. The status text is then chosen from the same flag.
                bClip.Checked = !bClip.Checked;
                Settings.ClipboardHistory = bClip.Checked;
                status = bClip.Checked ? "Zwischenablage-Verlauf aktiviert (Windows-Taste + V)." : "Zwischenablage-Verlauf ausgeschaltet.";
                statusColor = Theme.GreenLight;
                bClip.Invalidate(); Invalidate();
            };
            bSplashTest.Click += (s, e) => ShowSplashTest();
            bSplash.Click += (s, e) => {
                // Same toggle pattern as the clipboard button: flip, persist to Settings, then
                // report the new state.
                bSplash.Checked = !bSplash.Checked;
                Settings.ShowSplash = bSplash.Checked;
                status = bSplash.Checked ? "Startfenster beim Hochfahren: eingeschaltet." : "Startfenster beim Hochfahren: ausgeschaltet.";
                statusColor = Theme.GreenLight;
                bSplash.Invalidate(); Invalidate();
            };
            pgAktion.AddRange(new Control[] { bWall, bLock, bLockReset, bDesktopText, bDark, bLight, bClip, bSplashTest, bSplash });

            // Seite „Wartung"
            int wx0 = 20, wy0 = 36, wStep = 50, whh = 44;
            FlatButton bClean = new FlatButton { Title = "PC aufräumen", Sub = "Temp, Papierkorb und Update-Cache leeren", Icon = Glyph.Tool, IconName = "gear", IconColor = Theme.Cyan, Location = new Point(Theme.S(wx0), Theme.S(wy0 + 0 * wStep)), Size = new Size(Theme.S(cardW), Theme.S(whh)) };
            FlatButton bRepair = new FlatButton { Title = "Windows-Reparatur", Sub = "Systemdateien prüfen (sfc + DISM)", Icon = Glyph.Tool, IconName = "gear", IconColor = Theme.Warn, Location = new Point(Theme.S(wx0), Theme.S(wy0 + 1 * wStep)), Size = new Size(Theme.S(cardW), Theme.S(whh)) };
            FlatButton bNet = new FlatButton { Title = "Netzwerk reparieren", Sub = "DNS, IP und Winsock zurücksetzen", Icon = Glyph.Folder, IconName = "network", IconColor = Theme.Cyan, Location = new Point(Theme.S(wx0), Theme.S(wy0 + 2 * wStep)), Size = new Size(Theme.S(cardW), Theme.S(whh)) };
            FlatButton bAutostart = new FlatButton { Title = "Autostart verwalten", Sub = "Startprogramme an- und abschalten", Icon = Glyph.Tool, IconName = "rocket", IconColor = Theme.Warn, Location = new Point(Theme.S(wx0), Theme.S(wy0 + 3 * wStep)), Size = new Size(Theme.S(cardW), Theme.S(whh)) };
            FlatButton bCheck = new FlatButton { Title = "Schnelltest", Sub = "Festplatte, Akku, RAM und Autostart", Icon = Glyph.Tool, IconName = "pulse", IconColor = Theme.GreenLight, Location = new Point(Theme.S(wx0), Theme.S(wy0 + 4 * wStep)), Size = new Size(Theme.S(cardW), Theme.S(whh)) };
            FlatButton bBattery = new FlatButton { Title = "Akku-Bericht", Sub = "Ladezyklen, Verschleiß & Verlauf (HTML)", Icon = Glyph.Tool, IconName = "battery", IconColor = Theme.GreenLight, Location = new Point(Theme.S(wx0), Theme.S(wy0 + 5 * wStep)), Size = new Size(Theme.S(cardW), Theme.S(whh)) };
            FlatButton bErrors = new FlatButton { Title = "Letzte Fehler", Sub = "Wichtige Windows-Ereignisse anzeigen", Icon = Glyph.Tool, IconName = "list", IconColor = Theme.Warn, Location = new Point(Theme.S(wx0), Theme.S(wy0 + 6 * wStep)), Size = new Size(Theme.S(cardW), Theme.S(whh)) };
            // Each maintenance entry hands a named line list to Elevated, which starts it through
            // an administrator prompt and reports whether the prompt was refused.
            bClean.Click += (s, e) => Elevated("PC aufraeumen", Maint.CleanLines);
            bRepair.Click += (s, e) => Elevated("Windows-Reparatur", Maint.RepairLines);
            bNet.Click += (s, e) => Elevated("Netzwerk reparieren", Maint.NetLines);
            bAutostart.Click += (s, e) => OpenAutostart();
            // The quick test and the error list both open an output window and fill it with the
            // captured output of a script.
            bCheck.Click += (s, e) => OpenReport("Schnelltest", Maint.DiagScript);
            bBattery.Click += (s, e) => BatteryReport();
            bErrors.Click += (s, e) => OpenReport("Letzte Fehler", Maint.EventScript);
            pgWartung.AddRange(new Control[] { bClean, bRepair, bNet, bAutostart, bCheck, bBattery, bErrors });

            // Seite „Downloads"
            var pgDl = new List<Control>();
            // Download buttons fill a three-column grid. i % 3 picks the column and i / 3 the row,
            // with a 46-unit row pitch. For i = 4 the button sits at x = 20 + 1 × 136 = 156 and y
            // = 36 + 46 = 82.
            for (int i = 0; i < Config.Downloads.Length; i++) {
                string[] d = Config.Downloads[i];
                var b = new FlatButton { Title = d[0], Icon = Glyph.Download, TitlePt = 8.6f, Location = new Point(Theme.S(cx0 + (i % 3) * (colW + gap)), Theme.S(cy0 + (i / 3) * (44 + 2))), Size = new Size(Theme.S(colW), Theme.S(40)) };
                // Entry 0 is the title and entry 1 the URL. The copies are locals of the loop
                // body, so each click handler keeps its own button, label and URL.
                string url = d[1], label = d[0];
                b.Click += (s, e) => StartDownload(b, label, url);
                dlButtons.Add(b);
                pgDl.Add(b);
            }

            // Seite „Ordner"
            for (int i = 0; i < Config.WinFolders.Length; i++) {
                // Folder entries are title, shell target and icon name. Rows are 52 units apart
                // because these buttons are 46 units tall.
                string[] w = Config.WinFolders[i];
                var b = new FlatButton { Title = w[0], Icon = Glyph.Folder, IconName = w[2], IconColor = Theme.Cyan, TitlePt = 8.3f, Location = new Point(Theme.S(cx0 + (i % 3) * (colW + gap)), Theme.S(cy0 + (i / 3) * (44 + 8))), Size = new Size(Theme.S(colW), Theme.S(46)) };
                string cmd = w[1], label = w[0];
                b.Click += (s, e) => OpenShell(label, cmd);
                winButtons.Add(b);
                pgOrdner.Add(b);
            }

            // Seite „Tools"
            var pgTl = new List<Control>();
            for (int i = 0; i < Config.WinTools.Length; i++) {
                string[] t = Config.WinTools[i];
                // Tool entries are title, program, arguments and icon name, laid out in the same
                // three-column grid as the folders.
                var b = new FlatButton { Title = t[0], Icon = Glyph.Tool, IconName = t[3], IconColor = Theme.Warn, TitlePt = 8.3f, Location = new Point(Theme.S(cx0 + (i % 3) * (colW + gap)), Theme.S(cy0 + (i / 3) * (44 + 8))), Size = new Size(Theme.S(colW), Theme.S(46)) };
                string file = t[1], args = t[2], label = t[0];
                b.Click += (s, e) => OpenTool(label, file, args);
                toolButtons.Add(b);
                pgTl.Add(b);
            }

            // Pages and PageTitles must stay in the same order, because they are matched by index.
            // OnKeyDown maps digit keys 1 to 5 onto these indexes.
            adminPanel.Pages = new List<List<Control>> { pgAktion, pgWartung, pgDl, pgOrdner, pgTl };
            adminPanel.PageTitles = new List<string> { "Aktionen", "Wartung", "Downloads (in den Download-Ordner)", "Windows-Ordner öffnen", "Windows-Tools" };
            // Every page control starts hidden and becomes a child of the admin panel, so only
            // what the panel itself reveals is shown.
            foreach (List<Control> pg in adminPanel.Pages) foreach (Control c in pg) { c.Visible = false; adminPanel.Controls.Add(c); }

            // Abmelden-Schaltfläche
            bLogout = new FlatButton { Title = "Abmelden", Icon = Glyph.Logout, Location = new Point(Theme.S(20), Theme.S(yBottomAct)), Size = new Size(Theme.S(400), Theme.S(44)), Visible = false };
            // Logging out goes through SetAdmin(false), which also clears the session expiry and
            // the messages.
            bLogout.Click += (s, e) => SetAdmin(false);
            Controls.Add(bLogout);

            // Remote-Hilfe im Anmeldebereich
            bHelp = new FlatButton { Title = "Fernwartung starten", Sub = "Hilfe von TalriZa per RealVNC", Icon = Glyph.Help, OrangeStyle = true, Location = new Point(Theme.S(20), Theme.S(yHelp)), Size = new Size(Theme.S(400), Theme.S(56)) };
            // Offered only in the logged-out view. SetAdmin hides it while logged in.
            bHelp.Click += (s, e) => StartRemoteHelp();
            Controls.Add(bHelp);

            // Update-Suche im Anmeldebereich
            bUpdLogin = new FlatButton { Title = "Nach Update suchen", Sub = "Prüfen, ob eine neue Version bereitsteht", Icon = Glyph.Tool, IconName = "download", IconColor = Theme.GreenLight, Location = new Point(Theme.S(20), Theme.S(yWall)), Size = new Size(Theme.S(400), Theme.S(40)) };
            // The result appears in this button's subtitle, and a newer version also switches the
            // tip card into its update state.
            bUpdLogin.Click += (s, e) => CheckUpdateButton(bUpdLogin);
            Controls.Add(bUpdLogin);

            // Every 2 s: refresh the values, and advance the tip after four ticks (8 s), wrapping
            // with the modulo. A running lockout rewrites the login message with the remaining
            // seconds, and an expired session is logged out.
            timer.Interval = 2000;
            timer.Tick += (s, e) => { RefreshValues();
                if (++tipTicks >= 4) { tipTicks = 0; tipIdx = (tipIdx + 1) % Config.Tips.Length; }
                // Sperrung aktualisieren + Service-Bereich nach Zeit abmelden
                if (Auth.LockSeconds > 0) loginMsg = "Zu viele Versuche – bitte " + Auth.LockSeconds + " s warten.";
                if (admin && DateTime.Now > authUntil) SetAdmin(false);
                Invalidate(); };
        }

        protected override CreateParams CreateParams {
            // Adds a class-style bit and the tool-window extended style. As a tool window, the
            // form stays out of the Alt+Tab list, in line with ShowInTaskbar being false.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; cp.ExStyle |= Native.WS_EX_TOOLWINDOW; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Both native calls are wrapped so that a failure leaves the window usable. The second
            // one passes the text "Passwort" to the password box's handle.
            try { int p = 2; Native.DwmSetWindowAttribute(Handle, 33, ref p, 4); } catch { }
            try { Native.SendMessage(pw.Handle, 0x1501, (IntPtr)1, "Passwort"); } catch { }
        }

        /// <summary>Systemwerte aktualisieren.</summary>
        void RefreshValues() {
            // Values are refreshed in place. The drive list is swapped only when its count
            // matches, because a different count would no longer fit the layout computed in the
            // constructor.
            ip = SysInfo.Ip();
            uptime = SysInfo.Uptime();
            cpu = SysInfo.CpuLoad();
            ramOk = SysInfo.Memory(out ramUsed, out ramTotal);
            var ds = SysInfo.Drives();
            if (ds.Count == drives.Count) drives = ds;

            long rx, tx;
            SysInfo.NetBytes(out rx, out tx);
            // The elapsed time since the last sample. The very first sample assumes 2 s, the timer
            // interval.
            double dt = netLast == default(DateTime) ? 2 : (DateTime.Now - netLast).TotalSeconds;
            // Converts the byte delta into Mbit/s. For 10,000,000 new bytes over 2 s: 10,000,000 ×
            // 8 / 1,000,000 / 2 = 40. A counter that drops, or no earlier sample, leaves the
            // previous rate in place.
            if (dt > 0 && ndLast > 0 && rx >= ndLast) netDown = (rx - ndLast) * 8.0 / 1000000.0 / dt;
            if (dt > 0 && nuLast > 0 && tx >= nuLast) netUp = (tx - nuLast) * 8.0 / 1000000.0 / dt;
            ndLast = rx; nuLast = tx; netLast = DateTime.Now;

            // A failed read returns a negative value, in which case the last good temperature is
            // kept.
            if (hasTemp) { double t = SysInfo.CpuTemp(); if (t >= 0) temp = t; }
        }

        public void ShowNearTray() {
            // The panel is placed 12 units from the working-area corner that lies next to the
            // taskbar. By default that is bottom-right. If the working area starts below or to the
            // right of the screen bounds, the taskbar is at the top or left and the panel moves
            // there. With a 1920 × 1040 working area and a 440-pixel form, x = 1920 - 440 - 12 =
            // 1468.
            var wa = Screen.PrimaryScreen.WorkingArea;
            var bo = Screen.PrimaryScreen.Bounds;
            int m = Theme.S(12);
            int x = wa.Right - Width - m, y = wa.Bottom - Height - m;
            if (wa.Top > bo.Top) y = wa.Top + m;
            if (wa.Left > bo.Left) x = wa.Left + m;
            // Clamps the top edge, and pins a panel taller than the working area to its top.
            if (y < wa.Top) y = wa.Top;
            if (Height > wa.Height) y = wa.Top;
            Location = new Point(x, y);
            // An expired session is logged out before the panel shows, so the service area never
            // appears after its time is up.
            if (admin && DateTime.Now > authUntil) SetAdmin(false);
            RefreshValues();
            SysInfo.CpuLoad();        // Messstart für den ersten Messpunkt
            Show();
            Activate();
            BringToFront();
            timer.Start();
            // When logged out, the password box gets focus so the user can type right away.
            if (!admin) pw.Focus();
        }

        public void HidePanel() {
            // The timer stops while hidden, and the password and login message are cleared so they
            // don't reappear the next time the panel opens.
            timer.Stop();
            Hide();
            LastHidden = DateTime.Now;
            pw.Text = ""; loginMsg = "";
        }

        // Nur das eigene Fenster ausblenden – nie alle Programme schließen
        protected override void OnDeactivate(EventArgs e) {
            base.OnDeactivate(e);
            if (!Visible) return;                              // schon versteckt (z. B. per Escape/Menü)
            if (DateTime.Now < suppressHideUntil) return;
            if (ActiveForm is ChartForm) return;               // Mini-Chart kurz im Vordergrund
            // Any other loss of focus hides the panel.
            HidePanel();
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // Escape always hides the panel. KeyPreview makes the form see the key before the
            // focused child does.
            if (e.KeyCode == Keys.Escape) { HidePanel(); return; }
            if (admin && adminPanel.Visible) {          // Zahlentasten schalten die Seiten um
                int pi = -1;
                // Keys 1 to 9 on the main row or the number pad map to page indexes 0 to 8. Only
                // existing indexes are used: 3 opens index 2, the downloads page, while 7 to 9 do
                // nothing with five pages.
                if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9) pi = (int)e.KeyCode - (int)Keys.D1;
                else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9) pi = (int)e.KeyCode - (int)Keys.NumPad1;
                if (pi >= 0 && pi < adminPanel.Pages.Count) { adminPanel.ShowPage(pi); e.SuppressKeyPress = true; return; }
            }
            base.OnKeyDown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // A user close only hides the panel. Closes for other reasons pass through.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HidePanel(); }
            base.OnFormClosing(e);
        }

        // ---------------------------------------------------------------------
        void DoLogin() {
            // A running lockout rejects the attempt before the password is looked at.
            if (Auth.LockSeconds > 0) { loginMsg = "Zu viele Versuche – bitte " + Auth.LockSeconds + " s warten."; Invalidate(); return; }
            // An empty password is rejected here and never reaches Auth.Check.
            if (pw.Text.Length == 0) { loginMsg = "Bitte Passwort eingeben."; Invalidate(); return; }
            Cursor = Cursors.WaitCursor;
            // The check runs synchronously on the UI thread, so the wait cursor is shown around
            // it.
            bool ok = Auth.Check(pw.Text);
            Cursor = Cursors.Default;
            // The password text is cleared whatever the result.
            pw.Text = "";
            // A successful check opens a 10-minute session, which the timer and ShowNearTray
            // enforce.
            if (ok) { authUntil = DateTime.Now.AddMinutes(10); SetAdmin(true); }
            else {
                // After a failed check, Auth may now report a lockout, and that message takes
                // precedence over "wrong password".
                loginMsg = Auth.LockSeconds > 0 ? "Zu viele Versuche – bitte " + Auth.LockSeconds + " s warten." : "Passwort ist falsch.";
                Invalidate(); pw.Focus();
            }
        }

        // ----- Downloads -----
        /// <summary>Tatsächlicher Download-Ordner (berücksichtigt verschobene Windows-Ordner,
        /// z. B. auf das D:-Laufwerk).</summary>
        static string DownloadsFolder() {
            try {
                IntPtr p;
                // Asks the shell for the known folder's path. On success (0), the returned buffer
                // is copied into a string and then freed with FreeCoTaskMem.
                if (Native.SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0) {
                    string s = Marshal.PtrToStringUni(p);
                    Marshal.FreeCoTaskMem(p);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            } catch { }
            // The fallback is "Downloads" under the user profile, used when the shell call fails,
            // throws or returns an empty path.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        void StartDownload(FlatButton b, string label, string url) {
            // A busy button ignores clicks, so one download per button runs at a time.
            if (b.Busy) return;
            string dir = DownloadsFolder();                         // Windows-Standard-Download-Ordner
            // The file name is the last segment of the URL path, so a query string is not part of
            // it. A URL ending in "/tools/setup.exe" saves as setup.exe.
            string name = Path.GetFileName(new Uri(url).AbsolutePath);
            string target = Path.Combine(dir, name);
            // The download goes to a ".part" file and is renamed only after it completes, so a
            // broken transfer never occupies the final name.
            string tmp = target + ".part";
            b.Busy = true; b.BusyText = "0 %"; b.Invalidate();
            status = label + " wird heruntergeladen …"; statusColor = Theme.Muted; Invalidate();

            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.UserAgent] = "TalriZa Service/" + Config.Version;
            wc.DownloadProgressChanged += (s, e) => {
                // Shows a percentage when the server sent a size. Otherwise it shows megabytes
                // received, so 3,145,728 bytes shows as 3.0 MB in the current culture's decimal
                // format.
                string t = e.TotalBytesToReceive > 0 ? e.ProgressPercentage + " %" : ((e.BytesReceived / 1048576.0).ToString("0.0") + " MB");
                // Repaints only when the text changes, which limits repaints to one per visible
                // step.
                if (t != b.BusyText) { b.BusyText = t; b.Invalidate(); }
            };
            // WebClient raises its completion event through the synchronization context it was
            // started on, here the UI thread, so the handler can update the button and status
            // directly.
            wc.DownloadFileCompleted += (s, e) => {
                b.Busy = false; b.Invalidate();
                wc.Dispose();
                try {
                    // A transfer error is rethrown so that one catch block handles network errors
                    // and file errors alike.
                    if (e.Error != null) throw e.Error;
                    // An empty file is treated as a failed download.
                    if (new FileInfo(tmp).Length == 0) throw new Exception("Datei ist leer.");
                    // An existing file with the same name is deleted first, because File.Move
                    // fails when the target exists.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(tmp, target);
                    status = label + " gespeichert im Download-Ordner: " + name;
                    statusColor = Theme.GreenLight; Invalidate();
                    try { if (Visible) { Activate(); BringToFront(); } } catch { }
                } catch (Exception ex) {
                    // The partial file is removed after any failure, and errors during that
                    // cleanup are ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    var we = ex as WebException;
                    var resp = we != null ? we.Response as HttpWebResponse : null;
                    // For an HTTP error the text names the status code and description, for
                    // example "Server meldet 404 (Not Found)". Any other error shows its message.
                    string why = resp != null ? "Server meldet " + (int)resp.StatusCode + " (" + resp.StatusDescription + ")" : ex.Message;
                    status = label + ": Download fehlgeschlagen – " + why; statusColor = Theme.Bad; Invalidate();
                }
            };
            try {
                // Creating an existing directory does nothing. Errors thrown while starting the
                // transfer clear the busy state right here, because the completion handler will
                // not run.
                Directory.CreateDirectory(dir);
                wc.DownloadFileAsync(new Uri(url), tmp);
            } catch (Exception ex) {
                b.Busy = false; b.Invalidate();
                status = label + ": " + ex.Message; statusColor = Theme.Bad; Invalidate();
            }
        }

        void StartRemoteHelp() {
            // The helper program is expected next to this executable. If it is missing, the user
            // is shown a phone number instead.
            string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "On-Demand-Assist.exe");
            try {
                if (!File.Exists(path)) throw new FileNotFoundException();
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
                // The panel hides only after the helper has started.
                HidePanel();
            } catch (FileNotFoundException) {
                ShowMsg("Fernwartung nicht gefunden – bitte 0123 - 4567890 anrufen.");
            } catch (Win32Exception ex) {
                // Error 1223 is passed over without a message. Other start errors are shown
                // through ShowMsg.
                if (ex.NativeErrorCode != 1223) ShowMsg("Fernwartung konnte nicht starten: " + ex.Message);
            } catch (Exception ex) { ShowMsg("Fernwartung konnte nicht starten: " + ex.Message); }
        }

        void OpenShell(string label, string cmd) {
            try {
                // The target is quoted and passed to explorer.exe as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + cmd + "\"") { UseShellExecute = true });
                status = label + " wurde geöffnet."; statusColor = Theme.Muted;
                Invalidate();
            } catch (Exception ex) { status = label + ": " + ex.Message; statusColor = Theme.Bad; Invalidate(); }
        }

        void OpenChart(string key, string title) {
            // Focus loss is ignored for 1.5 s while the chart window opens, and OnDeactivate also
            // skips hiding while a ChartForm is active.
            suppressHideUntil = DateTime.Now.AddSeconds(1.5);
            try { new ChartForm(key, title).Show(); } catch { }
        }

        /// <summary>Öffnet den Desktop-Text-Dialog; nach Übernehmen das Panel neu aufbauen.</summary>
        void OpenDesktopLabelConfig() {
            // Focus loss is ignored for 4 s while the dialog opens.
            suppressHideUntil = DateTime.Now.AddSeconds(4);
            try {
                var f = new DesktopLabelConfig();
                f.TopMost = true;
                f.FormClosed += (s, e) => {
                    // Only an applied change logs out. SetAdmin clears the status, so the
                    // confirmation text is set after it to survive.
                    if (f.Applied) {
                        SetAdmin(false);
                        status = "Desktop-Text gespeichert: „" + Settings.LabelText + "“.";
                        statusColor = Theme.Muted;
                        Invalidate();
                    }
                };
                f.Show();
            } catch (Exception ex) {
                status = "Desktop-Text: " + ex.Message; statusColor = Theme.Bad; Invalidate();
            }
        }

        /// <summary>Apps, die Administratorrechte brauchen, einzeln mit UAC starten.</summary>
        void Elevated(string title, string[] lines) {
            try {
                // A thrown Win32Exception with code 1223 is reported as a cancelled administrator
                // prompt, in the Warn color. Other errors show their message.
                Maint.RunElevatedBat(title, lines);
                status = title + " läuft – bitte Administrator bestätigen.";
                statusColor = Theme.Muted;
            } catch (Win32Exception ex) {
                status = ex.NativeErrorCode == 1223 ? "Abgebrochen – Administrator-Bestätigung nötig." : "Fehler: " + ex.Message;
                statusColor = Theme.Warn;
            } catch (Exception ex) { status = "Fehler: " + ex.Message; statusColor = Theme.Bad; }
            Invalidate();
        }

        /// <summary>Lange Ausgabe eines Berichts im Ausgabefenster – ohne das Panel zu schließen.</summary>
        void OpenReport(string title, string script) {
            // The window appears at once with a waiting note. The script then runs on a pool
            // thread and replaces the text, and any exception from that SetText call is ignored.
            suppressHideUntil = DateTime.Now.AddSeconds(3);
            var w = new OutputWindow(title) { TopMost = true };
            w.Show();
            w.SetText(title + " läuft … bitte einen Moment warten.");
            ThreadPool.QueueUserWorkItem(delegate {
                string txt = Maint.RunCapture(script);
                try { w.SetText(txt); } catch { }
            });
            status = title + " wird geöffnet …"; statusColor = Theme.Muted;
            Invalidate();
        }

        void BatteryReport() {
            // Focus loss is ignored for 3 s so the new window can take focus without hiding the
            // panel. The autostart window below uses the same delay.
            suppressHideUntil = DateTime.Now.AddSeconds(3);
            try {
                var f = new BatteryWindow();
                f.TopMost = true;
                f.Show();
                status = "Akku-Fenster geöffnet."; statusColor = Theme.Muted;
            } catch (Exception ex) { status = "Fehler: " + ex.Message; statusColor = Theme.Bad; }
            Invalidate();
        }

        void OpenAutostart() {
            suppressHideUntil = DateTime.Now.AddSeconds(3);
            try {
                var w = new AutostartWindow();
                w.TopMost = true;
                w.Show();
            } catch (Exception ex) { status = "Fehler: " + ex.Message; statusColor = Theme.Bad; Invalidate(); }
        }

        void OpenUrl(string url) {
            // Errors while opening the address are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        void ShowSplashTest() {
            // The splash gets the longest grace period, 6 s, before focus loss can hide the panel.
            suppressHideUntil = DateTime.Now.AddSeconds(6);
            try { new SplashForm().Show(); } catch { }
        }

        void OpenTool(string label, string file, string args) {
            try {
                // Missing arguments become an empty string, and the file is started through the
                // shell.
                Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = true });
                status = label + " wurde geöffnet."; statusColor = Theme.Muted;
                Invalidate();
            } catch (Exception ex) { status = label + ": " + ex.Message; statusColor = Theme.Bad; Invalidate(); }
        }

        /// <summary>
        /// Routes a message to the slot the current mode draws: status when logged in, loginMsg
        /// when logged out.
        /// </summary>
        void ShowMsg(string m) { if (admin) { status = m; statusColor = Theme.Bad; } else loginMsg = m; Invalidate(); }

        void SetAdmin(bool on) {
            // Clears both messages. When logging out, the session expiry is reset too, so the next
            // login gets a fresh 10 minutes.
            admin = on;
            status = ""; loginMsg = "";
            if (!on) authUntil = DateTime.MinValue;
            // Login controls and admin controls are mutually exclusive: the password box, login,
            // help and update buttons show only when logged out, and the logout button only when
            // logged in.
            pw.Visible = btnLogin.Visible = !on;
            bHelp.Visible = !on;
            bUpdLogin.Visible = !on;
            bLogout.Visible = on;

            adminPanel.Visible = on;
            // On login the toggles are reloaded from Settings and page 0 opens. The panel and
            // logout button are raised so they lie above the hidden login controls.
            if (on) {
                bSplash.Checked = Settings.ShowSplash;
                bClip.Checked = Settings.ClipboardHistory;
                adminPanel.ShowPage(0);
                adminPanel.BringToFront();
                bLogout.BringToFront();
            }
            // After logout the password box gets focus again if the panel is visible.
            if (!on && Visible) pw.Focus();
            Invalidate();
        }

        // ----- Aktionen -----
        void RunAction(FlatButton b, Func<string> act) {
            // A busy button ignores clicks. The button stays busy until the result is posted back.
            if (b.Busy) return;
            b.Busy = true; b.Invalidate();
            status = "";
            Invalidate();
            // The action runs on a pool thread. Its text, or "Fehler: " plus the exception
            // message, returns to the UI thread through BeginInvoke, with green for success and
            // Bad for failure. If posting fails, for example because the handle no longer exists,
            // the result is dropped.
            ThreadPool.QueueUserWorkItem(delegate {
                string msg; bool ok = true;
                try { msg = act(); }
                catch (Exception ex) { msg = "Fehler: " + ex.Message; ok = false; }
                try {
                    BeginInvoke(new Action(() => {
                        b.Busy = false; b.Invalidate();
                        status = msg; statusColor = ok ? Theme.GreenLight : Theme.Bad;
                        Invalidate();
                    }));
                } catch { }
            });
        }

        // ----- Zeiger & Klicks -----

        /// <summary>Prüft, ob der Mauszeiger über einem klickbaren Messwert steht (Koordinaten in 1×).</summary>
        bool OverMetric(Point p, out string[] m) {
            m = null;
            // When logged in there are no value histories to open.
            if (admin) return false;          // im Service-Bereich gibt es keine Werte-Verläufe
            // Mouse coordinates are divided by Theme.K to match the 1× rectangles stored by Bar.
            // At K = 1.5, the point (300, 600) becomes (200, 400).
            float x = p.X / Theme.K, y = p.Y / Theme.K;
            foreach (var kv in metricHits)
                if (kv.Key.Contains(x, y)) { m = kv.Value; return true; }
            return false;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            string[] m;
            // Hover over the close box repaints only that box. Hover over the footer repaints
            // everything, because the footer text changes color.
            bool hc = closeRect.Contains(e.Location);
            bool hm = OverMetric(e.Location, out m);
            if (hc != closeHover) { closeHover = hc; Invalidate(closeRect); }
            bool hf = OverFooter(e.Location);
            if (hf != footerHover) { footerHover = hf; Invalidate(); }
            // The hand cursor appears over every clickable area: close box, metric, active update
            // card and footer.
            Cursor = (hc || hm || hf || OverTip(e.Location)) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            // Clicks are tested in order: close box, metric bar (opens its chart using key and
            // title), update card (starts the update), footer (opens the address).
            if (closeRect.Contains(e.Location)) { HidePanel(); return; }
            string[] m;
            if (OverMetric(e.Location, out m)) { OpenChart(m[0], m[1]); return; }
            if (OverTip(e.Location)) { StartUpdate(); return; }
            if (OverFooter(e.Location)) { OpenUrl("https://talriza.example"); return; }
            base.OnMouseClick(e);
        }

        // ---------------- Zeichnen ----------------
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // All later drawing uses 96-dpi layout units. The single scale transform converts them
            // to device pixels.
            Theme.Hq(g);
            float k = Theme.K;
            g.ScaleTransform(k, k);
            Paint1x(g);
        }

        /// <summary>Inhalt in Layout-Pixeln zeichnen (96 dpi) – auch fürs Vorschau-Rendern.</summary>
        public void Paint1x(Graphics g) {
            // Draws back to front: background, header, then either the service area or the info
            // view, footer, and a faint 1-unit border placed just inside the layout size.
            g.Clear(Theme.Bg);
            DrawHeader(g);
            if (admin) DrawAdmin(g); else DrawInfo(g);
            DrawFooter(g);
            using (var borderP = new Pen(Color.FromArgb(60, 255, 255, 255))) g.DrawRectangle(borderP, 0, 0, Wd - 1, H - 1);
        }

        void DrawHeader(Graphics g) {
            // Firmen-Hintergrundbild, gleichmäßig abgedunkelt
            RectangleF hr = new RectangleF(0, 0, Wd, HeaderH);
            Image bg = Res.Img("bg.png");
            // Takes the middle 55 % of the source image's width and a height matching the header's
            // aspect ratio, starting 3 % down. For a 2000-pixel-wide image: cw = 1100, ch = 1100 ×
            // 150 / 440 = 375, source x = 450.
            float cw = bg.Width * 0.55F, ch = cw * HeaderH / Wd;
            g.DrawImage(bg, hr, new RectangleF((bg.Width - cw) / 2F, bg.Height * 0.03F, cw, ch), GraphicsUnit.Pixel);
            // The ColorBlend overrides the brush's two start colors. Top to bottom it goes from
            // alpha 90 to alpha 120 at 60 % and then to the solid background, so the image fades
            // into the form.
            using (var tint = new LinearGradientBrush(new RectangleF(0, -1, Wd, HeaderH + 2), Color.FromArgb(70, 5, 10, 25), Theme.Bg, 90F)) {
                tint.InterpolationColors = new ColorBlend {
                    Colors = new[] { Color.FromArgb(90, 5, 10, 25), Color.FromArgb(120, 8, 14, 30), Theme.Bg },
                    Positions = new[] { 0f, 0.6f, 1f }
                };
                g.FillRectangle(tint, 0, 0, Wd, HeaderH + 1);
            }

            // Logo mittig im Header
            Image lg = Res.Img("logo.png");
            // The logo is drawn 340 units wide with its height from the image's aspect ratio, so a
            // 1000 × 300 logo is 102 units tall.
            float lw = 340f, lh = lw * lg.Height / lg.Width;
            g.DrawImage(lg, (Wd - lw) / 2f, 16f, lw, lh);

            // Schließen-Button
            closeRect = new Rectangle(Theme.S(402), Theme.S(8), Theme.S(30), Theme.S(30));
            // The same close box in 1× units for drawing. closeRect, just above it, holds the
            // scaled copy used for mouse hits.
            var cr = new RectangleF(402, 8, 30, 30);
            if (closeHover)
                using (var hb = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                using (var path = Theme.Round(cr, 8))
                    g.FillPath(hb, path);
            using (var xp = new Pen(Color.FromArgb(220, 255, 255, 255), 1.8F) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                // The two strokes of the X are inset 10 units from each corner of the 30-unit box.
                g.DrawLine(xp, cr.X + 10, cr.Y + 10, cr.Right - 10, cr.Bottom - 10);
                g.DrawLine(xp, cr.Right - 10, cr.Y + 10, cr.X + 10, cr.Bottom - 10);
            }

            using (Font f = Theme.F(8f))
            using (var br = new SolidBrush(Color.FromArgb(200, 255, 255, 255))) {
                string ver = "v" + Config.Version;
                var sz = g.MeasureString(ver, f);
                // The version pill is 10 units wider than the text. A radius of half its height
                // gives the pill fully rounded ends.
                var pill = new RectangleF(10, 10, sz.Width + 10, sz.Height + 2);
                using (var pb = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                using (var pp = Theme.Round(pill, pill.Height / 2))
                    g.FillPath(pb, pp);
                g.DrawString(ver, f, br, pill.X + 5, pill.Y + 1);
            }
        }

        void SectionTitle(Graphics g, string t, float y) {
            using (Font f = Theme.FS(8.5f))
            using (var br = new SolidBrush(Theme.GreenLight)) {
                // The title is drawn in capitals, and a rule runs from 6 units after the text to
                // the right margin, 9 units down.
                g.DrawString(t.ToUpperInvariant(), f, br, 20, y);
                float w = g.MeasureString(t.ToUpperInvariant(), f).Width;
                using (var p = new Pen(Theme.Border)) g.DrawLine(p, 20 + w + 6, y + 9, Wd - 20, y + 9);
            }
        }

        void DrawInfo(Graphics g) {
            // Bar refills metricHits on every paint, so stale rectangles from the last layout are
            // dropped first.
            metricHits.Clear();
            // Systemdaten
            SectionTitle(g, "Dieser PC", yInfo);
            string[][] rows = {
                new[]{"PC-Name", pcName}, new[]{"Benutzer", user}, new[]{"Windows", win},
                new[]{"Build", build}, new[]{"Prozessor", cpuName + "  (" + Environment.ProcessorCount + " Threads)"},
                new[]{"IP-Adresse", ip}, new[]{"Laufzeit", uptime}
            };
            using (Font kf = Theme.F(9.5f))
            using (Font vf = Theme.FS(9.5f))
            using (var kb = new SolidBrush(Theme.Muted))
            using (var vb = new SolidBrush(Theme.Text)) {
                var sf = new StringFormat { Alignment = StringAlignment.Far, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                float ry = yInfo + 26;
                for (int i = 0; i < rows.Length; i++) {
                    // Every even row gets a faint rounded background, which stripes the info
                    // table.
                    if (i % 2 == 0)
                        using (var fb = new SolidBrush(Color.FromArgb(9, 255, 255, 255)))
                        using (var p = Theme.Round(new RectangleF(14, ry - 2, Wd - 28, 24f), 6))
                            g.FillPath(fb, p);
                    g.DrawString(rows[i][0], kf, kb, 22, ry + 1);
                    // A null value is drawn as a dash. Values are right-aligned on one line, and
                    // long ones end in an ellipsis inside the 298-unit box.
                    g.DrawString(rows[i][1] ?? "–", vf, vb,
                        new RectangleF(120, ry + 1, Wd - 142, 20), sf);
                    ry += 24f;
                }
            }

            // Auslastungen
            SectionTitle(g, "Auslastung", yLoad);
            using (Font hint = Theme.F(8f)) {
                using (var hb = new SolidBrush(Theme.Cyan))
                    g.DrawString("Klick öffnet den Verlauf", hint, hb,
                        new RectangleF(20, yLoad, Wd - 40, 14), new StringFormat { Alignment = StringAlignment.Far });
            }
            float cy = yLoad + 26;
            // A negative CPU reading shows a dash, and Bar clamps its fill to 0.
            Bar(g, cy, "Prozessor", cpu >= 0 ? cpu.ToString("0") + " %" : "–", cpu, "cpu", "Prozessor"); cy += 42;
            // RAM fill is the used share: 6 GB of 16 GB gives 37.5 %.
            if (ramOk)
                Bar(g, cy, "Arbeitsspeicher", SysInfo.GB(ramUsed) + " von " + SysInfo.GB(ramTotal), ramUsed * 100 / ramTotal, "ram", "Arbeitsspeicher");
            else Bar(g, cy, "Arbeitsspeicher", "–", 0, "ram", "Arbeitsspeicher");
            cy += 42;
            foreach (DriveData d in drives) {
                double used = d.TotalGB - d.FreeGB;
                string nm = "Festplatte " + d.Name + (string.IsNullOrEmpty(d.Label) ? "" : "  " + d.Label);
                // Drive fill is the used share. Math.Max keeps a zero-size drive from dividing by
                // zero, and 120 GB free of 500 GB gives 76 %.
                Bar(g, cy, nm,
                    SysInfo.GB(d.FreeGB) + " frei von " + SysInfo.GB(d.TotalGB), used * 100 / Math.Max(0.001, d.TotalGB),
                    "disk:" + d.Name, "Festplatte " + d.Name);
                cy += 42;
            }
            // The temperature in °C is used directly as the fill percentage, so 65 °C fills 65 %,
            // capped at 100.
            if (hasTemp) { Bar(g, cy, "Temperatur (CPU)", temp.ToString("0") + " °C", temp, "temp", "Temperatur (CPU)"); cy += 42; }
            // The download rate in Mbit/s is used as the percentage, so 100 Mbit/s or more fills
            // the bar. The upload rate appears only in the text.
            Bar(g, cy, "Netzwerk", "↓ " + netDown.ToString("0.0") + "  ↑ " + netUp.ToString("0.0") + " Mbit/s", Math.Min(100, netDown), "net", "Netzwerk (Download)"); cy += 42;

            // Tipp / Update-Anzeige
            DrawTip(g, yTip);

            // Anmeldung
            var cardR = new RectangleF(20, yBottomAct, 270, 44);
            // The card is drawn behind the borderless TextBox, which sits at x 36 on the same row.
            // Its border turns green while the box has focus.
            using (var cb = Theme.Round(cardR, 10))
            using (var sb = new SolidBrush(Theme.Card))
            using (var bp = new Pen(pw.Focused ? Theme.GreenLight : Theme.Border)) {
                g.FillPath(sb, cb); g.DrawPath(bp, cb);
            }
            Theme.DrawLock(g, new RectangleF(cardR.Right - 26, cardR.Y + 14, 14, 16), Theme.Muted);

            // An error message takes the caption's place above the card.
            if (loginMsg != "") {
                using (Font f = Theme.F(8.5f)) using (var br = new SolidBrush(Theme.Bad))
                    g.DrawString(loginMsg, f, br, 22, yBottomAct - 18);
            } else {
                using (Font f = Theme.F(8.5f)) using (var br = new SolidBrush(Theme.Muted))
                    g.DrawString("Service-Login", f, br, 22, yBottomAct - 18);
            }
        }

        void Bar(Graphics g, float y, string label, string val, double pct, string key = null, string title = null) {
            // With a key, a 34-unit-high strip from 3 units above the label down past the bar
            // becomes clickable, holding the chart key and title.
            if (key != null) metricHits.Add(new KeyValuePair<RectangleF, string[]>(new RectangleF(14, y - 3, Wd - 28, 34), new[] { key, title }));
            // The percentage is clamped to 0–100 before it sizes the fill.
            pct = Math.Max(0, Math.Min(100, pct));
            using (Font f = Theme.F(9f))
            using (Font v = Theme.F(9f))
            using (var lb = new SolidBrush(Theme.Text))
            using (var vb = new SolidBrush(Theme.Muted)) {
                g.DrawString(label, f, lb, 20, y);
                var sf = new StringFormat { Alignment = StringAlignment.Far };
                g.DrawString(val, v, vb, new RectangleF(160, y, 260, 20), sf);
            }
            // Balken
            var back = new RectangleF(20, y + 22, Wd - 40, 8);
            using (var bb = Theme.Round(back, 4))
            using (var bg = new SolidBrush(Color.FromArgb(22, 255, 255, 255)))
                g.FillPath(bg, bb);
            float wFill = (float)(back.Width * pct / 100);
            // The track is 400 units wide, so a fill under 8 units, below 2 %, is not drawn and
            // only the empty track shows.
            if (wFill >= 8) {
                // The fill runs left to right from a darker shade of the load color to the full
                // color. The shade takes 60 off red and green and 40 off blue, never going below
                // 0.
                Color fc = Theme.LoadColor(pct);
                var fill = new RectangleF(back.X, back.Y, wFill, back.Height);
                using (var fb = Theme.Round(fill, 4))
                using (var lg = new LinearGradientBrush(new RectangleF(back.X - 1, back.Y, wFill + 2, back.Height),
                    Color.FromArgb(Math.Max(0, fc.R - 60), Math.Max(0, fc.G - 60), Math.Max(0, fc.B - 40)), fc, 0F))
                    g.FillPath(lg, fb);
            }
        }

        void DrawTip(Graphics g, float y) {
            var r = new RectangleF(20, y, Wd - 40, 72);
            // In any update state this card replaces the tip and records its rectangle for
            // OverTip. An error gets the Bad accent, every other state green.
            if (upd != UpdState.None) {
                updRect = r;
                var ac = upd == UpdState.Error ? Theme.Bad : Theme.GreenLight;
                using (var path = Theme.Round(r, 10))
                using (var lg = new LinearGradientBrush(r, Color.FromArgb(60, ac.R, ac.G, ac.B), Color.FromArgb(22, ac.R, ac.G, ac.B), 0F))
                using (var p = new Pen(Color.FromArgb(160, ac.R, ac.G, ac.B), 1.4F)) {
                    g.FillPath(lg, path); g.DrawPath(p, path);
                }
                using (var ab = new SolidBrush(ac))
                using (var bar = Theme.Round(new RectangleF(20, y + 12, 4, 48), 2))
                    g.FillPath(ab, bar);
                string head, txt;
                if (upd == UpdState.Downloading) { head = "SOFTWARE-UPDATE"; txt = "Wird heruntergeladen … " + updPct + " %"; }
                else if (upd == UpdState.Error) { head = "UPDATE FEHLGESCHLAGEN"; txt = updErr + "  –  klicken zum erneut Versuchen"; }
                else { head = "SOFTWARE-UPDATE VERFÜGBAR"; txt = "Version " + updVer + " – klicken zum Herunterladen und Installieren"; }
                using (Font hf = Theme.FS(8.5f)) using (var hb = new SolidBrush(ac))
                    g.DrawString(head, hf, hb, 36, y + 9);
                using (Font f = Theme.F(10f)) using (var tb = new SolidBrush(Theme.Text))
                    g.DrawString(txt, f, tb, new RectangleF(36, y + 26, Wd - 66, 30), new StringFormat { Trimming = StringTrimming.EllipsisCharacter });
                if (upd == UpdState.Downloading) {
                    var bar = new RectangleF(36, y + 54, Wd - 76, 6);
                    using (var t = Theme.Round(bar, 3)) using (var bg = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(bg, t);
                    // The progress fill is a share of the 364-unit bar, so 50 % fills 182 units.
                    // Fills of 4 units or less are skipped.
                    float w = bar.Width * updPct / 100;
                    if (w > 4) using (var p = Theme.Round(new RectangleF(bar.X, bar.Y, w, bar.Height), 3))
                        using (var fb = new SolidBrush(Theme.GreenLight)) g.FillPath(fb, p);
                }
            } else {
                // An empty rectangle makes OverTip ignore clicks while the plain tip is shown.
                updRect = RectangleF.Empty;
            using (var path = Theme.Round(r, 10))
            using (var lg = new LinearGradientBrush(r, Color.FromArgb(40, 128, 142, 46), Color.FromArgb(20, 40, 200, 235), 0F))
            using (var p = new Pen(Color.FromArgb(80, 165, 186, 62))) {
                g.FillPath(lg, path); g.DrawPath(p, path);
            }
            using (var ab = new SolidBrush(Theme.GreenLight))
            using (var bar = Theme.Round(new RectangleF(20, y + 12, 4, 48), 2))
                g.FillPath(ab, bar);
            using (Font hf = Theme.FS(8.5f))
            using (var hb = new SolidBrush(Theme.GreenLight))
                g.DrawString("TIPP VON TALRIZA", hf, hb, 36, y + 10);
            using (Font f = Theme.F(10.5f))
            using (var tb = new SolidBrush(Theme.Text))
                g.DrawString(Config.Tips[tipIdx], f, tb, new RectangleF(36, y + 28, 370, 40));
            }
        }

        bool OverFooter(Point p) {
            // Everything at or below the footer line, in 1× units, counts as the footer.
            return p.Y / Theme.K >= yFooterLine;
        }

        bool OverTip(Point p) {
            // The card is clickable only in the Available and Error states, so a running download
            // can't be started twice.
            if (upd == UpdState.None || upd == UpdState.Downloading || updRect.IsEmpty) return false;
            return updRect.Contains(p.X / Theme.K, p.Y / Theme.K);
        }

        // ----- Update -----
        public void SetUpdate(string ver, string url) {
            // Puts the card into the Available state. A missing URL falls back to the default
            // installer address.
            upd = UpdState.Available; updVer = ver;
            updUrl = string.IsNullOrEmpty(url) ? "https://talriza.example/TalriZa-Service-Setup.exe" : url;
            Invalidate();
        }

        void CheckUpdate(bool manual) {
            if (manual) { status = "Suche nach Update …"; statusColor = Theme.Muted; Invalidate(); }
            ThreadPool.QueueUserWorkItem(delegate {
                string v, u;
                bool newer = Updater.Check(out v, out u);
                try {
                    BeginInvoke(new Action(() => {
                        if (newer) { SetUpdate(v, u); if (manual) StartUpdate(); }
                        else if (manual) { status = "Sie haben bereits die aktuelle Version (" + Config.Version + ")."; statusColor = Theme.GreenLight; Invalidate(); }
                    }));
                } catch { }
            });
        }

        void CheckUpdateButton(FlatButton b) {
            // The update check runs on a pool thread. Its answer comes back through BeginInvoke,
            // clears the busy state and writes into the button's subtitle. A newer version also
            // switches the tip card into its update state.
            if (b.Busy) return;
            b.Busy = true; b.BusyText = "Suche nach Update …"; b.Invalidate();
            ThreadPool.QueueUserWorkItem(delegate {
                string v, u;
                bool newer = Updater.Check(out v, out u);
                try {
                    BeginInvoke(new Action(() => {
                        b.Busy = false;
                        if (newer) { SetUpdate(v, u); b.Sub = "Update " + v + " verfügbar – klicken Sie oben"; }
                        else b.Sub = "Sie haben die aktuelle Version " + Config.Version;
                        b.Invalidate(); Invalidate();
                    }));
                } catch { }
            });
        }

        /// <summary>Hintergrund des Anmeldebildschirms auf Windows-Standard zurücksetzen (mit UAC).</summary>
        void SetLoginBackgroundReset() {
            try {
                // Starts this program again with the given switch and the "runas" verb, which asks
                // Windows to run it elevated. Code 1223 is reported as a cancelled administrator
                // prompt.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--reset-lockscreen") { UseShellExecute = true, Verb = "runas" });
                status = "Anmelde-Hintergrund wird zurückgesetzt – bitte Administrator bestätigen.";
                statusColor = Theme.Muted;
            } catch (Win32Exception ex) {
                status = ex.NativeErrorCode == 1223 ? "Abgebrochen – Administrator-Bestätigung nötig." : "Fehler: " + ex.Message;
                statusColor = Theme.Warn;
            } catch (Exception ex) { status = "Fehler: " + ex.Message; statusColor = Theme.Bad; }
            Invalidate();
        }

        void SetLoginBackground() {
            try {
                // Same elevated restart with a different switch. A cancelled prompt shows in Warn,
                // every other error in Bad.
                var psi = new ProcessStartInfo(Application.ExecutablePath, "--set-lockscreen") {
                    UseShellExecute = true, Verb = "runas"
                };
                Process.Start(psi);
                status = "Anmelde-Hintergrund wird gesetzt – bitte Administrator bestätigen.";
                statusColor = Theme.Muted;
                Invalidate();
            } catch (Win32Exception ex) {
                if (ex.NativeErrorCode == 1223) { status = "Abgebrochen – dafür ist eine Administrator-Bestätigung nötig."; statusColor = Theme.Warn; }
                else { status = "Fehler: " + ex.Message; statusColor = Theme.Bad; }
                Invalidate();
            } catch (Exception ex) { status = "Fehler: " + ex.Message; statusColor = Theme.Bad; Invalidate(); }
        }

        /// <summary>Update herunterladen und starten – die neue Installation beendet diese Version.</summary>
        void StartUpdate() {
            // A second start while downloading is ignored. The installer is always written to the
            // same temp file, replacing any earlier copy.
            if (upd == UpdState.Downloading) return;
            string url = string.IsNullOrEmpty(updUrl) ? "https://talriza.example/TalriZa-Service-Setup.exe" : updUrl;
            string tmp = Path.Combine(Path.GetTempPath(), "TalriZa-Service-Update.exe");
            upd = UpdState.Downloading; updPct = 0; Invalidate();
            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.UserAgent] = "TalriZa Service/" + Config.Version;
            // Repaints only when the percentage changes.
            wc.DownloadProgressChanged += (s, e) => {
                if (e.ProgressPercentage != updPct) { updPct = e.ProgressPercentage; Invalidate(); }
            };
            wc.DownloadFileCompleted += (s, e) => {
                wc.Dispose();
                try {
                    if (e.Error != null) throw e.Error;
                    // A file under 100,000 bytes is treated as incomplete, so a small error page
                    // saved in its place puts the card in the Error state instead of being run.
                    if (new FileInfo(tmp).Length < 100000) throw new Exception("Datei unvollständig.");
                    // After the installer starts, this program exits: through ExitRequested if
                    // something is attached, otherwise through Application.Exit.
                    Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
                    if (ExitRequested != null) ExitRequested();
                    else Application.Exit();
                } catch (Exception ex) {
                    // Any failure switches the card to the Error state, which makes it clickable
                    // again to retry. HTTP failures show just the status code.
                    upd = UpdState.Error;
                    var we = ex as WebException;
                    var resp = we != null ? we.Response as HttpWebResponse : null;
                    updErr = resp != null ? "Server meldet " + (int)resp.StatusCode : ex.Message;
                    Invalidate();
                }
            };
            try { wc.DownloadFileAsync(new Uri(url), tmp); }
            catch (Exception ex) { upd = UpdState.Error; updErr = ex.Message; Invalidate(); }
        }

        void DrawAdmin(Graphics g) {
            // Clearing the metric rectangles keeps logged-in clicks from hitting bars that are no
            // longer drawn.
            metricHits.Clear();
            using (Font f = Theme.FS(15f))
            using (var br = new SolidBrush(Theme.Text))
                g.DrawString("Service-Bereich", f, br, 18, 156);
            using (Font f = Theme.F(9f))
            using (var br = new SolidBrush(Theme.Muted))
                g.DrawString("Angemeldet  ·  " + pcName + "  ·  Design: " + (WinActions.IsDark() ? "dunkel" : "hell"),
                    f, br, 21, 188);
            using (var gb = new SolidBrush(Theme.GreenLight))
                g.FillEllipse(gb, 408, 168, 10, 10);
            // The status strip appears only while there is a message, tinted with the message
            // color at low alpha.
            if (status != "") {
                var sr = new RectangleF(20, adminStatusY, Wd - 40, 30);
                using (var path = Theme.Round(sr, 8))
                using (var sb = new SolidBrush(Color.FromArgb(30, statusColor.R, statusColor.G, statusColor.B)))
                    g.FillPath(sb, path);
                using (Font f = Theme.FS(9f))
                using (var br = new SolidBrush(statusColor))
                    g.DrawString(status, f, br, new RectangleF(32, adminStatusY, Wd - 64, 30),
                        new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter });
            }
        }

        void DrawFooter(Graphics g) {
            float fy = yFooterLine;
            // The footer text is centered in the strip between the footer line and the bottom
            // edge, 30 units tall.
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, 0, fy, Wd, fy);
            using (Font f = Theme.F(8.5f))
            using (var br = new SolidBrush(footerHover ? Theme.Cyan : Theme.Muted)) {
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("talriza.example   ·   0123 - 4567890   ·   service@talriza.example",
                    f, br, new RectangleF(0, fy, Wd, H - fy), sf);
            }
        }
    }
}
