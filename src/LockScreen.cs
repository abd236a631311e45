/*
 * Sets or clears a system-wide image for the Windows lock screen. Apply converts the embedded
 * bg.png into a JPEG under the common application data folder. It then stores that path in the
 * HKLM Personalization policy value and in the PersonalizationCSP values. Reset deletes those
 * values and the file. Both report success, or the exception message, in a message box, and both
 * need write access to HKLM.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalriZa
{
    static class LockScreen
    {
        /* setzt das eingebettete Hintergrundbild für den Windows-Anmeldebildschirm */
        public static void Apply()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalriZa");
                Directory.CreateDirectory(dir);
                string jpg = Path.Combine(dir, "lockscreen.jpg");
                using (System.IO.Stream s = Res.Stream("bg.png"))
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(s))
                {
                    System.Drawing.Imaging.ImageCodecInfo jc = null;
                    // Picks the JPEG encoder so that quality 92 can be passed; if none is found,
                    // the image is saved with default JPEG settings.
                    foreach (System.Drawing.Imaging.ImageCodecInfo ci in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                        if (ci.MimeType == "image/jpeg") jc = ci;
                    System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1);
                    ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                    if (jc != null) bmp.Save(jpg, jc, ep); else bmp.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                // CreateSubKey opens the key, or creates it when missing.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Personalization"))
                    k.SetValue("LockScreenImage", jpg, RegistryValueKind.String);
                using (RegistryKey csp = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP"))
                {
                    // Status 1, plus a path and a URL that both point to the local file, are
                    // written alongside the policy value.
                    csp.SetValue("LockScreenImageStatus", 1, RegistryValueKind.DWord);
                    csp.SetValue("LockScreenImagePath", jpg, RegistryValueKind.String);
                    csp.SetValue("LockScreenImageUrl", jpg, RegistryValueKind.String);
                }
                MessageBox.Show("Der Hintergrund des Windows-Anmeldebildschirms wurde gesetzt.\n\nSichtbar nach dem nächsten Sperren (Windows-Taste + L) oder nach einem Neustart.",
                    "TalriZa Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Der Anmelde-Hintergrund konnte nicht gesetzt werden:\n" + ex.Message, "TalriZa Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void Reset()
        {
            try
            {
                // OpenSubKey returns null for a missing key, and DeleteValue with false ignores
                // missing values, so resetting an already unset state still reports success.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Personalization", true))
                    if (k != null) k.DeleteValue("LockScreenImage", false);
                using (RegistryKey csp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP", true))
                    if (csp != null) { csp.DeleteValue("LockScreenImageStatus", false); csp.DeleteValue("LockScreenImagePath", false); csp.DeleteValue("LockScreenImageUrl", false); }
                // Deleting the file has its own catch, so a locked file does not turn the reset
                // into an error message.
                try { string jpg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalriZa", "lockscreen.jpg"); if (File.Exists(jpg)) File.Delete(jpg); } catch { }
                MessageBox.Show("Der Anmeldebildschirm wurde auf die Windows-Standardeinstellung zurückgesetzt.\n\nSichtbar nach dem nächsten Sperren (Windows-Taste + L) oder nach einem Neustart.",
                    "TalriZa Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Das Zurücksetzen ist fehlgeschlagen:\n" + ex.Message, "TalriZa Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
