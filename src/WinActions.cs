/*
 * Changes the current user's desktop look. SetWallpaper copies a built-in image into the program's
 * data folder, points the desktop registry values at it and applies it through
 * SystemParametersInfo. SetTheme writes the two light-theme flags under the Personalize key and
 * broadcasts a setting change, and IsDark reads one of those flags back. DataDir creates its
 * folder on every read, so callers can write into the returned path at once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TalriZa
{
    /// <summary>Aktionen am Windows-Desktop: Hintergrundbild und helles/dunkles Design</summary>
    static class WinActions
    {
        /// <summary>
        /// Shared by SetTheme and IsDark so that both use the same key; IsDark reads only the
        /// AppsUseLightTheme value of it.
        /// </summary>
        const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>Datenordner des Programms unter den lokalen Anwendungsdaten (wird angelegt)</summary>
        public static string DataDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalriZa");
                // CreateDirectory does not fail when the folder already exists, so every read can
                // create it again without harm.
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static string SetWallpaper()
        {
            // File.Create truncates an existing file, so an image left from an earlier call is
            // replaced, not appended to.
            string file = Path.Combine(DataDir, "hintergrund.png");
            using (Stream s = Res.Stream("bg.png"))
            using (FileStream f = File.Create(file))
                s.CopyTo(f);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                // WallpaperStyle 10 = Ausfüllen
                k.SetValue("Wallpaper", file, RegistryValueKind.String);
                k.SetValue("WallpaperStyle", "10", RegistryValueKind.String);
                // A TileWallpaper of 0 turns tiling off, so the style set above applies.
                k.SetValue("TileWallpaper", "0", RegistryValueKind.String);
            }
            // This call applies the file now and saves it to the profile; a false return becomes a
            // Win32Exception with the last error code, so the caller never gets the success text.
            if (!Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, file, Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return "Hintergrund wurde geändert (eingebautes Bild).";
        }

        public static void SetTheme(bool dark)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Personalize))
            {
                // Dark writes 0 into both values, light writes 1.
                k.SetValue("AppsUseLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
                k.SetValue("SystemUsesLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
            }
            // Laufende Programme über die Änderung informieren
            IntPtr res;
            // Waits at most 3000 ms per window and skips hung ones; the result is not checked, so
            // a slow program cannot stop the switch.
            Native.SendMessageTimeout(Native.HWND_BROADCAST, Native.WM_SETTINGCHANGE, IntPtr.Zero, "ImmersiveColorSet", Native.SMTO_ABORTIFHUNG, 3000, out res);
        }

        public static bool IsDark()
        {
            // A missing key or value counts as light (default 1), and any read or conversion error
            // also yields false.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Personalize)) return k != null && Convert.ToInt32(k.GetValue("AppsUseLightTheme", 1)) == 0; }
            catch { return false; }
        }
    }
}
