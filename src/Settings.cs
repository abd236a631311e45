/*
 * Wraps per-user registry values as typed static properties. Most of them live under the key in
 * Path and go through Get and Set. ShowSplash and ClipboardHistory open their keys themselves, the
 * latter under the system clipboard key. Getters fall back to a default when the key or value is
 * missing or unreadable, and setters ignore write errors.
 */
using System;
using System.Drawing;
using Microsoft.Win32;

namespace TalriZa
{
    static class Settings
    {
        const string Path = @"Software\TalriZa\Service";

        public static bool ShowSplash
        {
            // A missing key counts as enabled; only a stored 0 turns the splash off.
            get { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Path)) return k == null || Convert.ToInt32(k.GetValue("ShowSplash", 1)) != 0; } catch { return true; } }
            set { try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Path)) k.SetValue("ShowSplash", value ? 1 : 0, RegistryValueKind.DWord); } catch { } }
        }

        public static bool ClipboardHistory /* Windows-Zwischenablage-Verlauf (Einstellung des Systems) */
        {
            // A missing key or value counts as off.
            get { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Clipboard")) return k != null && Convert.ToInt32(k.GetValue("EnableClipboardHistory", 0)) != 0; } catch { return false; } }
            set { try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Clipboard")) k.SetValue("EnableClipboardHistory", value ? 1 : 0, RegistryValueKind.DWord); } catch { } }
        }

        public static string LabelText
        {
            get { return Convert.ToString(Get("LabelText", string.Empty)); }
            set { Set("LabelText", value ?? string.Empty, RegistryValueKind.String); }
        }
        public static int LabelSizePx
        {
            // A stored value that is not a number falls back to 28.
            get { try { return Convert.ToInt32(Get("LabelSize", 28)); } catch { return 28; } }
            set { Set("LabelSize", value, RegistryValueKind.DWord); }
        }
        public static Color LabelColor
        {
            // The colour is stored as its 32-bit ARGB value; the default is white.
            get { try { return Color.FromArgb(Convert.ToInt32(Get("LabelColor", Color.White.ToArgb()))); } catch { return Color.White; } }
            set { Set("LabelColor", value.ToArgb(), RegistryValueKind.DWord); }
        }
        public static bool LabelEnabled
        {
            get { try { return Convert.ToInt32(Get("LabelEnabled", 0)) != 0; } catch { return false; } }
            set { Set("LabelEnabled", value ? 1 : 0, RegistryValueKind.DWord); }
        }
        public static bool LabelTopmost
        {
            get { try { return Convert.ToInt32(Get("LabelTopmost", 0)) != 0; } catch { return false; } }
            set { Set("LabelTopmost", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        static object Get(string n, object def)
        {
            // Returns def when the key or the named value is absent.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Path)) return k == null ? def : (k.GetValue(n) ?? def); } catch { return def; }
        }
        static void Set(string n, object v, RegistryValueKind t)
        {
            // CreateSubKey creates the key path on the first write.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Path)) k.SetValue(n, v, t); } catch { }
        }
    }
}
