/*
 * Compares the version published on a web page with Config.Version and reports the newer version
 * and an installer address. Check takes the first dotted number and the first https link ending in
 * .exe from the page, or a fixed fallback address when no link is found. Any network or parse
 * failure yields false.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace TalriZa
{
    static class Updater
    {
        /// <summary>Fragt die Versionsseite ab; gibt Version + Download-URL zurück wenn neuer</summary>
        public static bool Check(out string ver, out string url)
        {
            ver = string.Empty; url = string.Empty;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "TalriZa Service/" + Config.Version;
                    string body = wc.DownloadString("https://talriza.example/version.php");
                    // Matches two or three numeric parts, e.g. '2.10.1'.
                    Match m = Regex.Match(body, @"\d+\.\d+(?:\.\d+)?");
                    if (!m.Success) return false;
                    ver = m.Value;
                    Match u = Regex.Match(body, @"https://[^\s""'<>]+\.exe", RegexOptions.IgnoreCase);
                    url = u.Success ? u.Value : "https://talriza.example/TalriZa-Service-Setup.exe";
                    return Newer(ver);
                }
            }
            catch { return false; }
        }

        static bool Newer(string v)
        {
            // A version string that cannot be parsed counts as not newer.
            try { return new Version(Pad(v)) > new Version(Pad(Config.Version)); }
            catch { return false; }
        }

        static string Pad(string v)
        {
            string[] p = (v + ".0.0.0").Split('.');
            return p[0] + "." + p[1] + "." + p[2];
        }
    }
}
