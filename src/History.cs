/*
 * Records system readings every 15 seconds on a thread-pool timer, keeps them in memory and
 * appends each one to a semicolon-separated file in the data directory. Start first loads the
 * file, dropping samples older than seven days and removing them from disk, then starts the timer.
 * Take reads values from SysInfo and derives network rates from the previous byte counters. All
 * access to the sample list goes through the gate lock, so Series and RecentAllAbove can run on
 * other threads while samples are added. Seed replaces the list with generated data and writes
 * nothing to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace TalriZa
{
    static class History
    {
        /// <summary>
        /// T is Unix seconds in UTC; Cpu, Ram and disk values are percentages; Temp below zero
        /// means no reading; Down and Up are bytes per second.
        /// </summary>
        public struct Sample
        {
            public long T; public float Cpu, Ram, Temp, Down, Up;
            public Dictionary<string, float> Disks;
        }

        static readonly List<Sample> data = new List<Sample>();
        static readonly object gate = new object();
        /// <summary>
        /// Previous cumulative byte counters and the time they were read, used only by Take to
        /// compute rates.
        /// </summary>
        static long nlD, nlU;
        static DateTime nlT;
        /// <summary>
        /// Held in a static field, which keeps the timer from being garbage-collected.
        /// </summary>
        static Timer timer;
        const int IntervalSec = 15;
        public const int GapSec = 60;
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        static string FilePath
        {
            get { return Path.Combine(WinActions.DataDir, "verlauf.csv"); }
        }

        public static void Start()
        {
            try { Load(); } catch { }
            // The first sample comes after 2 seconds; exceptions are swallowed so the callback
            // keeps running on later ticks.
            timer = new Timer(_ => { try { Take(); } catch { } }, null, 2 * 1000, IntervalSec * 1000);
        }

        static void Load()
        {
            if (!File.Exists(FilePath)) return;
            // The cutoff is seven days back: now minus 604800 seconds.
            long cut = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 7 * 24 * 3600;
            List<Sample> keep = new List<Sample>();
            bool trimmed = false;
            foreach (string ln in File.ReadAllLines(FilePath))
            {
                // The line format is time;cpu;ram;disk=percent,...;temp;down;up. Lines with fewer
                // than seven fields still load, with Temp -1 and zero rates.
                string[] p = ln.Split(';');
                if (p.Length < 3) continue;
                long t; if (!long.TryParse(p[0], out t)) continue;
                if (t < cut) { trimmed = true; continue; }
                // A failed parse leaves the value at 0.
                float cpu, ram; float.TryParse(p[1], NumberStyles.Float, IC, out cpu); float.TryParse(p[2], NumberStyles.Float, IC, out ram);
                Dictionary<string, float> disks = new Dictionary<string, float>();
                if (p.Length >= 4 && p[3].Length > 0)
                    foreach (string d in p[3].Split(','))
                    {
                        int e = d.IndexOf('=');
                        // Entries without a name before '=' are skipped.
                        if (e <= 0) continue;
                        float v; if (float.TryParse(d.Substring(e + 1), NumberStyles.Float, IC, out v)) disks[d.Substring(0, e)] = v;
                    }
                float temp = -1, dn = 0, up = 0;
                if (p.Length >= 7) { float.TryParse(p[4], NumberStyles.Float, IC, out temp); float.TryParse(p[5], NumberStyles.Float, IC, out dn); float.TryParse(p[6], NumberStyles.Float, IC, out up); }
                keep.Add(new Sample { T = t, Cpu = cpu, Ram = ram, Temp = temp, Down = dn, Up = up, Disks = disks });
            }
            lock (gate) { data.Clear(); data.AddRange(keep); }
            // The file is rewritten only when old lines were dropped; otherwise it is only ever
            // appended to.
            if (trimmed) { try { File.WriteAllLines(FilePath, keep.ConvertAll(Fmt)); } catch { } }
        }

        static string Fmt(Sample s)
        {
            StringBuilder sb = new StringBuilder();
            // Numbers use invariant culture with at most one decimal, so 12.34 is written as 12.3;
            // rates are truncated to whole bytes.
            sb.Append(s.T).Append(';').Append(s.Cpu.ToString("0.#", IC)).Append(';').Append(s.Ram.ToString("0.#", IC)).Append(';');
            bool first = true;
            foreach (KeyValuePair<string, float> kv in s.Disks)
            {
                if (!first) sb.Append(',');
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("0.#", IC));
                first = false;
            }
            sb.Append(';').Append(s.Temp.ToString("0.#", IC)).Append(';').Append((long)s.Down).Append(';').Append((long)s.Up);
            return sb.ToString();
        }

        static void Take()
        {
            Sample s = new Sample();
            s.T = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            s.Cpu = (float)SysInfo.CpuSpot();
            double used, total;
            // RAM use in percent: 6 of 16 used gives 37.5; 0 when the reading fails.
            s.Ram = SysInfo.Memory(out used, out total) && total > 0 ? (float)(used * 100.0 / total) : 0;
            s.Disks = new Dictionary<string, float>();
            foreach (DriveData d in SysInfo.Drives())
                if (d.TotalGB > 0) s.Disks[d.Name] = (float)((d.TotalGB - d.FreeGB) * 100.0 / d.TotalGB);
            s.Temp = (float)SysInfo.CpuTemp();
            long rx, tx;
            SysInfo.NetBytes(out rx, out tx);
            // The first call has no previous time and assumes one interval.
            double dt = nlT == default(DateTime) ? IntervalSec : (DateTime.UtcNow - nlT).TotalSeconds;
            if (dt <= 0) dt = IntervalSec;
            // A rate is set only once a previous counter exists and the counter has not gone
            // backwards; otherwise it stays 0. Example: 1,500,000 then 3,000,000 bytes over 15 s
            // gives 100,000 bytes/s.
            if (nlD > 0 && rx >= nlD) s.Down = (float)((rx - nlD) / dt);
            if (nlU > 0 && tx >= nlU) s.Up = (float)((tx - nlU) / dt);
            nlD = rx; nlU = tx; nlT = DateTime.UtcNow;
            lock (gate) { data.Add(s); }
            try { File.AppendAllText(FilePath, Fmt(s) + Environment.NewLine); } catch { }
        }

        public static List<KeyValuePair<DateTime, float>> Series(string key, DateTime fromLocal)
        {
            // fromLocal is taken as local time unless its Kind is Utc.
            long from = new DateTimeOffset(fromLocal).ToUnixTimeSeconds();
            List<KeyValuePair<DateTime, float>> res = new List<KeyValuePair<DateTime, float>>();
            lock (gate)
            {
                foreach (Sample s in data)
                {
                    if (s.T < from) continue;
                    float v;
                    bool ok = true;
                    // The keys cpu, ram and temp select a field, with temp skipping samples that
                    // have no reading. net converts Down to Mbit/s, so 1,250,000 bytes/s gives 10.
                    // Any other key is read as a five-character prefix followed by a drive name,
                    // and samples lacking that drive are left out.
                    if (key == "cpu") v = s.Cpu;
                    else if (key == "ram") v = s.Ram;
                    else if (key == "temp") { v = s.Temp; ok = s.Temp >= 0; }
                    else if (key == "net") v = (float)(s.Down * 8.0 / 1000000.0); /* Mbit/s */
                    else ok = s.Disks.TryGetValue(key.Substring(5), out v);
                    if (ok) res.Add(new KeyValuePair<DateTime, float>(DateTimeOffset.FromUnixTimeSeconds(s.T).LocalDateTime, v));
                }
            }
            return res;
        }

        /// <summary>True wenn die letzten count Messwerte alle >= thr sind (und genug da sind)</summary>
        public static bool RecentAllAbove(string key, float thr, int count)
        {
            lock (gate)
            {
                if (data.Count < count) return false;
                int n = 0;
                // Walks back from the newest sample over exactly count entries. Keys other than
                // cpu and ram return false, and a count of 0 returns true.
                for (int i = data.Count - 1; i >= 0 && n < count; i--, n++)
                {
                    float v;
                    if (key == "cpu") v = data[i].Cpu;
                    else if (key == "ram") v = data[i].Ram;
                    else return false;
                    if (v < thr) return false;
                }
                return n >= count;
            }
        }

        public static void Seed()
        {
            lock (gate)
            {
                data.Clear();
                // The fixed seed makes the generated curve the same on every call.
                Random rnd = new Random(7);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                double cur = 32;
                int total = 3 * 24 * 60; /* 1 Tag im 20-s-Raster */
                for (int i = total; i >= 0; i--)
                {
                    // Over the 61 steps from gapStart-60 to gapStart the CPU value is held at 98;
                    // elsewhere it follows a random walk clamped to 4..99.
                    int gapStart = (int)(total * 0.62);
                    if (i <= gapStart && i >= gapStart - GapSec)
                        cur = 98;
                    else
                        cur += (rnd.NextDouble() - 0.5) * 7;
                    cur = Math.Max(4, Math.Min(99, cur));
                    // With 4320 steps, indices 3240 to 3456 produce no sample.
                    if (i <= (int)(total * 0.8) && i >= (int)(total * 0.75)) continue; /* kleine Lücke */
                    // Index i counts 20-second steps back from now, so i = 0 is the newest sample.
                    long t = now - i * 20;
                    data.Add(new Sample
                    {
                        T = t,
                        Cpu = (float)cur,
                        Ram = (float)Math.Min(99, cur * 0.6 + 28),
                        Temp = (float)(42 + cur * 0.35),
                        Down = (float)(rnd.NextDouble() * 1500000 + 50000),
                        Up = (float)(rnd.NextDouble() * 300000),
                        Disks = new Dictionary<string, float> { { "C:", 63 } }
                    });
                }
            }
        }
    }
}
