/*
 * Lists the current user's autostart entries as one checkable row per registry value, reading them
 * from the Windows Run key and from a separate backup key that holds disabled entries. Clicking a
 * row makes Toggle move that value to the other key, keeping its data and value kind. Build then
 * discards every row and rereads both keys, so the list always shows what the registry holds
 * rather than tracking state in the rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalriZa
{
    class AutostartWindow : Form
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Disabled entries are parked here under the same value name, and re-enabling one moves it
        /// back to RunKey.
        /// </summary>
        const string BakKey = @"Software\TalriZa\Service\AutostartDeaktiviert";

        readonly Panel list;

        public AutostartWindow()
        {
            Text = "TalriZa – Autostart verwalten";
            BackColor = Theme.Bg; ForeColor = Theme.Text; Icon = Res.AppIcon(new Size(32, 32)); AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(Theme.S(640), Theme.S(520));

            Label hint = new Label { Text = "Programme, die mit Windows starten (für diesen Benutzer). Haken raus = startet nicht mehr mit.", ForeColor = Theme.Muted, Dock = DockStyle.Top, Height = Theme.S(44), Padding = new Padding(Theme.S(14), Theme.S(13), Theme.S(14), 0), BackColor = Theme.Bg };
            list = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(Theme.S(10)) };
            Controls.Add(list); Controls.Add(hint);
            Build();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Any failure of the native call is swallowed, so the window still opens where the
            // attribute is not supported.
            try { int v = 1; Native.DwmSetWindowAttribute(Handle, 20, ref v, 4); } catch { }
        }

        void Build()
        {
            // Disposing a row also takes it out of the list and frees its window handle.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            // Rows stack downward from y, and w is the client width less a fixed margin.
            int y = Theme.S(6), w = ClientSize.Width - Theme.S(44);
            AddEntries(RunKey, true, ref y, w);
            AddEntries(BakKey, false, ref y, w);
            // This is reached when both keys are missing or contain no values.
            if (list.Controls.Count == 0)
                list.Controls.Add(new Label { Text = "Keine Autostart-Einträge für diesen Benutzer gefunden.", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(Theme.S(14), Theme.S(14)) });
        }

        void AddEntries(string key, bool enabled, ref int y, int w)
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(key))
            {
                if (rk == null) return;
                foreach (string name in rk.GetValueNames())
                {
                    string cmd = Convert.ToString(rk.GetValue(name));
                    FlatButton fb = new FlatButton { Title = name, Sub = (enabled ? "Aktiv" : "Deaktiviert") + "   ·   " + Trim(cmd), ShowCheck = true, Checked = enabled, TitlePt = 10, Icon = Glyph.Tool, IconName = "rocket", IconColor = enabled ? Theme.GreenLight : Theme.Muted, Location = new Point(Theme.S(12), y), Size = new Size(w, Theme.S(50)) };
                    // The values are copied into per-iteration locals so that each click handler
                    // captures its own entry name and state.
                    string nm = name; bool en = enabled;
                    // Rebuilding after the toggle rereads both keys, so the clicked row reappears
                    // in its new state with an updated caption and check mark.
                    fb.Click += delegate { Toggle(nm, en); Build(); };
                    list.Controls.Add(fb); y += Theme.S(56);
                }
            }
        }

        void Toggle(string name, bool enabled)
        {
            try
            {
                string from = enabled ? RunKey : BakKey, to = enabled ? BakKey : RunKey;
                using (RegistryKey src = Registry.CurrentUser.OpenSubKey(from, true))
                using (RegistryKey dst = Registry.CurrentUser.CreateSubKey(to))
                {
                    if (src == null) return;
                    object val = src.GetValue(name);
                    if (val == null) return;
                    // The value is written to the destination before it is deleted from the
                    // source, so a failure between the two steps leaves a duplicate instead of
                    // losing the entry. Any exception is swallowed, and the rebuilt list simply
                    // shows the registry as it is.
                    dst.SetValue(name, val, src.GetValueKind(name));
                    src.DeleteValue(name, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// A 100-character command shows its first 64 characters followed by an ellipsis, while
        /// null and shorter strings pass through unchanged.
        /// </summary>
        static string Trim(string s) { return s != null && s.Length > 64 ? s.Substring(0, 64) + "…" : s; }
    }
}
