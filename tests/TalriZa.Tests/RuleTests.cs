/*
 * Checks the rules the jobs rest on: chart scale and value text, version comparison, battery
 * report reading, registry setting defaults, escaping of batch titles, paging of the service area
 * and session expiry, and the history line format in both directions. Private members are reached
 * through H, as in JobTests. Several tests change state that later code in the same process sees:
 * the current culture, environment variables, the user's TalriZa settings key and verlauf.csv.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TalriZa.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>A battery report as powercfg writes it; a second battery's values must not count.</summary>
        public static string BatteryXml()
        {
            // A unique name per call, so each report is written to its own file.
            string f = Path.Combine(Path.GetTempPath(), "akku-" + Guid.NewGuid().ToString("N") + ".xml");
            // The first battery holds the expected values; the second, with 99000 and 1000, would
            // change every figure if it counted. The AC times add up to 15 h (10 + 5) and the DC
            // times to 3.5 h (2 + 1.5).
            File.WriteAllText(f, "<BatteryReport xmlns=\"http://schemas.microsoft.com/battery/2012\"><Batteries>" +
                "<Battery><DesignCapacity>52000</DesignCapacity><FullChargeCapacity>43500</FullChargeCapacity><CycleCount>312</CycleCount></Battery>" +
                "<Battery><DesignCapacity>99000</DesignCapacity><FullChargeCapacity>1000</FullChargeCapacity><CycleCount>7</CycleCount></Battery></Batteries>" +
                "<History><HistoryEntry ActiveAcTime=\"PT10H\" CsAcTime=\"PT5H\" ActiveDcTime=\"PT2H\" CsDcTime=\"PT1H30M\" /></History></BatteryReport>");
            return f;
        }

        [Fact]
        public void Chart_ScaleRoundsUp_AndValueTexts()
        {
            // With the invariant culture FmtVal uses a dot as its decimal separator, as the
            // expected strings need; the culture stays set for the rest of this thread.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // NiceMax rounds up to the top of a scale: 0.4 and 1 give 1, 37 gives 50, 120 gives
            // 200 and 5 stays 5.
            Assert.Equal(new[] { 1f, 1f, 50f, 200f, 5f }, new[] { 0.4f, 1f, 37f, 120f, 5f }.Select(v => (float)H.Call(typeof(ChartForm), "NiceMax", v)));
            var net = new ChartForm("net", "Netzwerk");
            var cpu = new ChartForm("cpu", "Prozessor");
            // For net, 12.34 keeps one decimal (12.3) and 123.4 none (123); cpu shows no decimals,
            // so 12.6 rounds to 13.
            Assert.Equal("12.3", H.Call(net, "FmtVal", 12.34));
            Assert.Equal("123", H.Call(net, "FmtVal", 123.4));
            Assert.Equal("13", H.Call(cpu, "FmtVal", 12.6));
            net.Dispose(); cpu.Dispose();
        }

        [Fact]
        public void Update_VersionsCompareAsNumbers()
        {
            string v, u;
            // 1.10 must count as newer and 1.6.1 as not newer, which needs a numeric compare per
            // part: as text, 1.10 sorts below 1.6.1. A bare version without a link falls back to
            // the default setup address.
            H.Server("version.php", "1.10");
            Assert.True(Updater.Check(out v, out u));
            Assert.Equal("https://talriza.example/TalriZa-Service-Setup.exe", u);
            H.Server("version.php", "1.6.1");
            Assert.False(Updater.Check(out v, out u));
        }

        [Fact]
        public void Battery_CapacitiesAndDurationsFromReport()
        {
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", BatteryXml());
            var r = BatteryInfo.Collect();
            Assert.True(r.Ok);
            Assert.Equal(new long[] { 52000, 43500, 312 }, new long[] { r.Design, r.Full, r.Cycles });
            // The precision of 3 compares to three decimals.
            Assert.Equal(15.0, r.AcHours, 3);
            Assert.Equal(3.5, r.DcHours, 3);
            Assert.Null(r.Msg);
            string empty = Path.Combine(Path.GetTempPath(), "leer.xml");
            // A report with no batteries must give the message about values that could not be
            // read, not an error.
            File.WriteAllText(empty, "<BatteryReport />");
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", empty);
            Assert.Equal("Einige Werte konnte Windows nicht auslesen.", BatteryInfo.Collect().Msg);
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", null);
        }

        [Fact]
        public void Settings_DefaultsAndWrongTypedValues()
        {
            // Deleting the settings key (false means no error if it is absent) makes every
            // property fall back to its default.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\TalriZa\Service", false);
            Assert.True(Settings.ShowSplash);
            Assert.Equal(28, Settings.LabelSizePx);
            Assert.Equal(Color.White.ToArgb(), Settings.LabelColor.ToArgb());
            Assert.False(Settings.LabelEnabled);
            Assert.Equal("", Settings.LabelText);
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\TalriZa\Service"))
            {
                // Strings stored where a size, a colour and a flag are expected must read back as
                // the defaults instead of throwing.
                k.SetValue("LabelSize", "groß"); k.SetValue("LabelColor", "rot"); k.SetValue("LabelEnabled", "ja");
            }
            Assert.Equal(28, Settings.LabelSizePx);
            Assert.Equal(Color.White.ToArgb(), Settings.LabelColor.ToArgb());
            Assert.False(Settings.LabelEnabled);
            // The setter must round-trip the full ARGB value.
            Settings.LabelColor = Color.FromArgb(255, 10, 20, 30);
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), Settings.LabelColor.ToArgb());
        }

        [Fact]
        public void Batch_EscapesTitleForCmd()
        {
            DateTime before = DateTime.Now.AddSeconds(-1);
            // Any exception from running the batch is ignored; only the file it writes is checked.
            try { Maint.RunElevatedBat("50% & mehr | <x> ^", new[] { "echo 100%" }); } catch { }
            string bat = H.NewestBat(before);
            string text = File.ReadAllText(bat);
            string nl = Environment.NewLine;
            // For cmd, % is doubled and &, |, <, > and ^ each get a caret, so the title cannot end
            // the command or start a pipe or redirection.
            Assert.Contains("title TalriZa Service - 50%% ^& mehr ^| ^<x^> ^^" + nl, text);
            // Command lines are written as given, so their % is not doubled.
            Assert.Contains(nl + "echo 100%" + nl, text);
        }

        [Fact]
        public void ServiceArea_PagesClampAndFollowDotsAndKeys_SessionExpires()
        {
            var f = H.Panel(true);
            var ap = H.Get<AdminPanel>(f, "adminPanel");
            // ShowPage clamps the index to 0..4, so -1 gives the first page and 9 the last.
            ap.ShowPage(-1); Assert.Equal(0, ap.Page);
            ap.ShowPage(9); Assert.Equal(4, ap.Page);
            Assert.True(ap.Pages[4].All(c => c.Visible) && ap.Pages[0].All(c => !c.Visible));
            // Digit keys pick pages counting from one: D2 shows index 1, while D9 is out of range
            // and must be ignored, not clamped.
            H.Call(f, "OnKeyDown", new KeyEventArgs(Keys.D2)); Assert.Equal(1, ap.Page);
            H.Call(f, "OnKeyDown", new KeyEventArgs(Keys.D9)); Assert.Equal(1, ap.Page);
            // Drawing once fills dotRects with the bounds of the page dots, which the click below
            // needs.
            using (var bmp = new Bitmap(ap.Width, ap.Height)) ap.DrawToBitmap(bmp, new Rectangle(0, 0, ap.Width, ap.Height));
            Rectangle dot = H.Get<List<Rectangle>>(ap, "dotRects")[3];
            H.Call(ap, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, dot.X + dot.Width / 2, dot.Y + dot.Height / 2, 0));
            Assert.Equal(3, ap.Page);
            // A session time in the past must make ShowNearTray log out.
            H.Set(f, "authUntil", DateTime.Now.AddMinutes(-1));
            f.ShowNearTray();
            Assert.False(H.Get<bool>(f, "admin"));
            f.HidePanel();
        }

        [Fact]
        public void History_LineFormatBothWays()
        {
            // One minute ago, inside the five-minute window used below.
            long t = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60;
            var s = new History.Sample { T = t, Cpu = 12.34f, Ram = 40f, Temp = -1, Down = 1234.7f, Up = 5f, Disks = new Dictionary<string, float> { { "C:", 50.24f }, { "D:", 7f } } };
            string line = (string)H.Call(typeof(History), "Fmt", s);
            // Fmt gives cpu and disk values one decimal, leaves out a trailing .0, keeps a temp of
            // -1 and writes the network values as whole numbers, so 1234.7 becomes 1234.
            Assert.Equal(t + ";12.3;40;C:=50.2,D:=7;-1;1234;5", line);
            File.WriteAllLines(Path.Combine(WinActions.DataDir, "verlauf.csv"), new[] { line });
            H.Call(typeof(History), "Load");
            DateTime from = DateTime.Now.AddMinutes(-5);
            Assert.Equal(12.3f, History.Series("cpu", from).Single().Value);
            Assert.Equal(7f, History.Series("disk:D:", from).Single().Value);
            // A temp of -1 is stored in the line but must not load as a point.
            Assert.Empty(History.Series("temp", from));
        }
    }
}
