using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalriZa.Tests
{
    /// <summary>Reaches the program's private members, pumps the UI and fills the server stand-in's folder.</summary>
    static class H
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object o, string name) { return (T)Member(o, name).GetValue(o is Type ? null : o); }
        public static void Set(object o, string name, object v) { Member(o, name).SetValue(o is Type ? null : o, v); }
        static FieldInfo Member(object o, string name) { return (o as Type ?? o.GetType()).GetField(name, All); }

        public static object Call(object o, string name, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            MethodInfo m = null;
            for (; m == null && t != null; t = t.BaseType) m = t.GetMethods(All).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(o is Type ? null : o, args);
        }

        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }

        /// <summary>The panel as the tray opens it, logged in to the service area when asked.</summary>
        public static MainForm Panel(bool admin)
        {
            var f = new MainForm();
            f.ShowNearTray();
            // As DoLogin does: the session lasts 10 minutes, or the panel's timer logs out at its next tick.
            if (admin) { Set(f, "authUntil", DateTime.Now.AddMinutes(10)); Call(f, "SetAdmin", true); }
            return f;
        }

        public static FlatButton Button(MainForm f, string title)
        {
            return Get<AdminPanel>(f, "adminPanel").Controls.OfType<FlatButton>().First(b => b.Title == title);
        }

        /// <summary>Runs the UI thread's messages until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> until, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }

        public static string Server(string path, string text)
        {
            string f = Path.Combine(Environment.GetEnvironmentVariable("TALRIZA_SERVER_DIR"), path);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
            return f;
        }

        /// <summary>The batch file that Maint wrote last, since the given time.</summary>
        public static string NewestBat(DateTime since)
        {
            return Directory.GetFiles(Path.GetTempPath(), "TalriZa-*.bat").Select(p => new FileInfo(p)).Where(i => i.LastWriteTime >= since).OrderBy(i => i.LastWriteTime).Last().FullName;
        }

        public static string StubLog()
        {
            string f = Environment.GetEnvironmentVariable("WINSTUB_LOG");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        public static string Pixels(Bitmap b)
        {
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] px = new byte[d.Stride * d.Height];
            System.Runtime.InteropServices.Marshal.Copy(d.Scan0, px, 0, px.Length);
            b.UnlockBits(d);
            return Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(px));
        }
    }
}
