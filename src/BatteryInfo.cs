/*
 * Builds a battery summary by having powercfg write its battery report twice, once as HTML to keep
 * for viewing and once as XML to parse, and by reading the live charge level from WMI. Collect
 * feeds every XML element and attribute through Scan, which keeps the first design capacity,
 * full-charge capacity and cycle count it finds and adds up duration values into battery and mains
 * time. BatteryWindow runs Collect on a thread-pool thread while a timer animates a waiting
 * message. It then hands the Result to the UI thread and paints the charge level, tiles, usage
 * hours and a button that opens the HTML report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace TalriZa
{
    static class BatteryInfo
    {
        /// <summary>
        /// Ok is false when no report could be parsed, and ChargePct stays -1 when WMI returns no
        /// battery. HtmlPath is null if the HTML report was not written.
        /// </summary>
        public struct Result { public bool Ok; public string Msg, HtmlPath; public int ChargePct; public long Design, Full; public int Cycles; public double DcHours, AcHours;
                        /// <summary>
                        /// Health is the full-charge capacity as a rounded percentage of the design
                        /// capacity, so Full 42000 and Design 50000 give 84. It is -1 when either
                        /// value is missing, and the window then skips the tiles that depend on it.
                        /// </summary>
                        public int Health { get { return Design > 0 && Full > 0 ? (int)Math.Round(Full * 100.0 / Design) : -1; } } }

        static void Run(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Process p = Process.Start(psi);
            // Both streams are drained before the wait, so a child with a lot of output cannot
            // block on a full pipe. The wait is capped at 20 seconds and the exit code is ignored,
            // because success is judged later by whether the output file exists.
            p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
            p.WaitForExit(20000); p.Dispose();
        }

        static string Digits(string s)
        {
            // Strips everything but digits so that values containing units or separators still
            // parse, e.g. "50,000 mWh" becomes "50000". A null input gives an empty string, which
            // fails TryParse and leaves the target at 0.
            return new string((s ?? string.Empty).Where(char.IsDigit).ToArray());
        }
        static double Dur(string v)
        {
            // Parses an xs:duration such as "PT1H30M" into 5400 seconds, and counts any value that
            // cannot be parsed as 0.
            try { return XmlConvert.ToTimeSpan(v).TotalSeconds; } catch { return 0; }
        }

        public static Result Collect()
        {
            Result res = new Result();
            try
            {
                string dir = WinActions.DataDir;
                string html = Path.Combine(dir, "Akkubericht.html"), xml = Path.Combine(dir, "Akkubericht.xml");
                // powercfg writes one format per call, so the HTML and XML reports need two
                // separate runs.
                Run("powercfg.exe", "/batteryreport /output \"" + html + "\"");
                Run("powercfg.exe", "/batteryreport /output \"" + xml + "\" /xml");
                res.HtmlPath = File.Exists(html) ? html : null;

                // Ladezustand live aus WMI
                res.ChargePct = -1;
                try
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining FROM Win32_Battery"))
                        foreach (ManagementObject o in s.Get()) { res.ChargePct = Convert.ToInt32(o["EstimatedChargeRemaining"]); break; }
                }
                catch { }

                // Without a battery powercfg writes no report, so a missing XML file is reported
                // as "no battery". ChargePct and HtmlPath have already been set on the returned
                // result.
                if (!File.Exists(xml)) { res.Ok = false; res.Msg = "Kein Akku gefunden – auf Desktop-PCs gibt es keinen Akku-Bericht."; return res; }

                XDocument doc = XDocument.Load(xml);
                long design = 0, full = 0; int cycles = 0; double dc = 0, ac = 0;
                // The report is walked generically rather than by a fixed path. Every element's
                // text and every attribute goes through Scan, so the values are found wherever
                // they appear.
                foreach (XElement el in doc.Descendants())
                {
                    Scan(el.Name.LocalName, el.Value, ref design, ref full, ref cycles, ref dc, ref ac);
                    foreach (XAttribute a in el.Attributes()) Scan(a.Name.LocalName, a.Value, ref design, ref full, ref cycles, ref dc, ref ac);
                }
                res.Design = design; res.Full = full; res.Cycles = cycles;
                // Seconds are converted to hours, e.g. 5400 s becomes 1.5 h.
                res.DcHours = dc / 3600.0; res.AcHours = ac / 3600.0;
                res.Ok = true;
                // If all three core figures are zero, nothing was found, but the result stays Ok
                // and carries a hint that the window shows.
                if (design == 0 && full == 0 && cycles == 0) res.Msg = "Einige Werte konnte Windows nicht auslesen.";
                return res;
            }
            catch (Exception ex) { res.Ok = false; res.Msg = "Fehler: " + ex.Message; return res; }
        }

        static void Scan(string name, string val, ref long design, ref long full, ref int cycles, ref double dc, ref double ac)
        {
            if (string.IsNullOrEmpty(val)) return;
            // A value that starts with P and contains T is treated as a duration. It is routed by
            // its name and never reaches the capacity checks below.
            if (val.Length > 0 && (val[0] == 'P' || val[0] == 'p') && val.IndexOf('T') >= 0)
            {
                // Names that contain "Dc" in any case but no case-sensitive "Ac" count as battery
                // time. The next test catches names ending in Dc or DcTime, and the remaining
                // names containing "Ac" count as mains time. Durations that match none of these
                // tests are dropped.
                if (name.IndexOf("Dc", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("Ac", StringComparison.Ordinal) < 0) dc += Dur(val);
                else if (name.EndsWith("Dc") || name.EndsWith("DcTime")) dc += Dur(val);
                else if (name.IndexOf("Ac", StringComparison.Ordinal) >= 0) ac += Dur(val);
                return;
            }
            // Each capacity and the cycle count are taken only while still 0, so the first
            // occurrence in document order wins.
            if (name == "DesignCapacity" && design == 0) long.TryParse(Digits(val), out design);
            else if (name == "FullChargeCapacity" && full == 0) long.TryParse(Digits(val), out full);
            else if (name == "CycleCount" && cycles == 0) int.TryParse(Digits(val), out cycles);
        }
    }

    class BatteryWindow : Form
    {
        readonly System.Windows.Forms.Timer spin = new System.Windows.Forms.Timer();
        /// <summary>
        /// data is meaningful only once loading is false, and dots drives the animated ellipsis.
        /// btnRect is the report button's hit area in device pixels and stays empty until the
        /// button is painted.
        /// </summary>
        BatteryInfo.Result data; int dots; Rectangle btnRect; bool loading = true;

        public BatteryWindow()
        {
            Text = "TalriZa – Akku"; BackColor = Theme.Bg; ForeColor = Theme.Text;
            Icon = Res.AppIcon(new Size(32, 32));
            AutoScaleMode = AutoScaleMode.None; StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            ClientSize = new Size(Theme.S(560), Theme.S(548));
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Cycles dots through 0 to 3 every 350 ms and repaints to animate the waiting text.
            spin.Interval = 350; spin.Tick += delegate { dots = (dots + 1) % 4; Invalidate(); }; spin.Start();
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                BatteryInfo.Result r = BatteryInfo.Collect();
                // BeginInvoke moves the result onto the UI thread. If the call throws, for example
                // because the window has already closed, the exception is swallowed and the result
                // is dropped.
                try { BeginInvoke((Action)(() => { data = r; loading = false; spin.Stop(); Invalidate(); })); } catch { }
            });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { int v = 1; Native.DwmSetWindowAttribute(Handle, 20, ref v, 4); } catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Hq(g);
            // Layout is written in unscaled units and the transform scales it by Theme.K. w and h
            // are the client size converted back into those units.
            g.ScaleTransform(Theme.K, Theme.K);
            int w = (int)Math.Round(ClientSize.Width / Theme.K), h = (int)Math.Round(ClientSize.Height / Theme.K);
            g.Clear(Theme.Bg);
            using (Font titFont = Theme.FS(15))
            using (SolidBrush tb = new SolidBrush(Theme.Text))
                g.DrawString("Akku-Zustand", titFont, tb, 20, 16);

            if (loading)
            {
                using (Font f = Theme.F(11)) using (SolidBrush b = new SolidBrush(Theme.Muted))
                    g.DrawString("Windows erstellt den Akku-Bericht" + new string('.', dots), f, b, new RectangleF(0, 60, w, h - 100), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                return;
            }

            float y = 52;
            if (data.ChargePct >= 0)
            {
                // The colour is picked from 100 minus the charge, so a lower charge passes a
                // higher value to LoadColor.
                using (Font fHero = Theme.FS(40)) using (SolidBrush tg = new SolidBrush(Theme.LoadColor(100 - data.ChargePct)))
                    g.DrawString(data.ChargePct + " %", fHero, tg, 20, y);
                using (Font fLb = Theme.F(9.5f)) using (SolidBrush mu = new SolidBrush(Theme.Muted))
                    g.DrawString("aktueller Ladezustand", fLb, mu, 24, y + 56);
            }
            // y advances even when no charge is shown, so the tiles always start at the same
            // place.
            y += 92;

            // Kacheln
            List<string[]> tiles = new List<string[]>();
            if (data.Health >= 0) tiles.Add(new[] { "Akku-Gesundheit", data.Health + " %", "der Akku fasst noch so viel" });
            tiles.Add(new[] { "Ladezyklen", data.Cycles > 0 ? data.Cycles.ToString() : "–", "vollständige Lade\u00ADvorgänge" });
            if (data.Design > 0) tiles.Add(new[] { "Design-Kapazität", Wh(data.Design), "Kapazität ab Werk" });
            if (data.Full > 0) tiles.Add(new[] { "Aktuelle Kapazität", Wh(data.Full), "volle Ladung heute" });
            if (data.Health >= 0) tiles.Add(new[] { "Verschleiß", (100 - data.Health) + " %", "Verlust gegenüber Werk" });
            tiles.Add(new[] { "Beobachtet", (data.AcHours + data.DcHours).ToString("0") + " h", "seit Windows-Installation" });

            // The tiles form two columns with 20-unit outer margins and a 14-unit gap. They fill
            // left then right, row by row.
            float tw = (w - 20 - 20 - 14) / 2f, th = 72, x0 = 20;
            for (int i = 0; i < tiles.Count; i++)
            {
                // Tile index 3 lands in column 1, row 1, at x0 + tw + 14 and y + 84.
                float px = x0 + (i % 2) * (tw + 14), py = y + (i / 2) * (th + 12);
                Tile(g, new RectangleF(px, py, tw, th), tiles[i][0], tiles[i][1], tiles[i][2]);
            }
            // The tile count is rounded up to whole rows, so 5 tiles take 3 rows.
            y += ((tiles.Count + 1) / 2) * (th + 12) + 6;

            RectangleF stripe = new RectangleF(20, y, w - 40, 56);
            using (GraphicsPath gp = Theme.Round(stripe, 10)) { using (SolidBrush sb = new SolidBrush(Theme.Card)) g.FillPath(sb, gp); using (Pen pn = new Pen(Theme.Border)) g.DrawPath(pn, gp); }
            using (Font stripeFont = Theme.FS(8.5f))
            using (SolidBrush gl = new SolidBrush(Theme.GreenLight))
                g.DrawString("SEIT WINDOWS-INSTALLATION", stripeFont, gl, stripe.X + 14, stripe.Y + 9);
            using (Font stripeBodyFont = Theme.FS(12))
            using (SolidBrush wh = new SolidBrush(Theme.Text))
            {
                g.DrawString("Am Akku:  " + data.DcHours.ToString("0") + " h", stripeBodyFont, wh, stripe.X + 14, stripe.Y + 28);
                g.DrawString("Am Netzteil:  " + data.AcHours.ToString("0") + " h", stripeBodyFont, wh, stripe.X + stripe.Width / 2, stripe.Y + 28);
            }
            y += 68;

            if (!string.IsNullOrEmpty(data.Msg))
                using (Font hintFont = Theme.F(8.5f)) using (SolidBrush wa = new SolidBrush(Theme.Warn))
                    g.DrawString(data.Msg, hintFont, wa, 20, y - 2);

            if (data.HtmlPath != null)
            {
                RectangleF bb = new RectangleF(20, h - 56, w - 40, 40);
                // The hit rectangle is built in device pixels through Theme.S because mouse
                // coordinates are not affected by the paint transform. bb, by contrast, is in
                // layout units.
                btnRect = new Rectangle(Theme.S(20), Theme.S(h - 56), Theme.S(w - 40), Theme.S(40));
                using (GraphicsPath gp = Theme.Round(bb, 9)) { using (SolidBrush sb = new SolidBrush(Theme.Card)) g.FillPath(sb, gp); using (Pen pn = new Pen(Theme.GreenLight)) g.DrawPath(pn, gp); }
                using (Font bf = Theme.FS(10.5f)) using (SolidBrush gr = new SolidBrush(Theme.GreenLight))
                    g.DrawString("Vollständigen Windows-Bericht öffnen", bf, gr, bb, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
            }
        }

        void Tile(Graphics g, RectangleF r, string label, string val, string hint)
        {
            using (GraphicsPath gp = Theme.Round(r, 10)) { using (SolidBrush sb = new SolidBrush(Theme.Card)) g.FillPath(sb, gp); using (Pen pn = new Pen(Theme.Border)) g.DrawPath(pn, gp); }
            using (Font labelFont = Theme.F(8.5f)) using (SolidBrush mu = new SolidBrush(Theme.Muted))
                g.DrawString(label.ToUpperInvariant(), labelFont, mu, r.X + 12, r.Y + 9);
            using (Font valFont = Theme.FS(17)) using (SolidBrush wh = new SolidBrush(Theme.Text))
                g.DrawString(val, valFont, wh, r.X + 11, r.Y + 24);
            using (Font hintFont = Theme.F(7.5f)) using (SolidBrush hi = new SolidBrush(Theme.Muted))
                g.DrawString(hint, hintFont, hi, new RectangleF(r.X + 12, r.Y + 52, r.Width - 16, 16), new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
        }

        static string Wh(long mWh) { return (mWh / 1000.0).ToString("0.0") + " Wh"; }

        protected override void OnMouseMove(MouseEventArgs e) { Cursor = (!loading && !btnRect.IsEmpty && btnRect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default; base.OnMouseMove(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // A click counts only after loading has finished and the button has been painted. A
            // failure to open the report in its default viewer is ignored.
            if (!loading && !btnRect.IsEmpty && btnRect.Contains(e.Location) && data.HtmlPath != null)
                try { Process.Start(new ProcessStartInfo(data.HtmlPath) { UseShellExecute = true }); } catch { }
            base.OnMouseClick(e);
        }
        /// <summary>
        /// The timer is disposed together with the form so that it stops ticking.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) spin.Dispose(); base.Dispose(disposing); }
    }
}
