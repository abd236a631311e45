using System;
using System.Security.Cryptography;
using System.Text;

namespace TalriZa
{
    /// <summary>Service-Passwort: gesalzener SHA-256-Wert im Programm; nach zu vielen Fehlversuchen gesperrt</summary>
    static class Auth
    {
        const string Salt = "TalriZa-Service|4f1c9e";
        const string Hash = "64f0d57f1f84f2f517b6f1b270d3e4c7002a52cb6b886007f4c2e9e8ab38a179";
        const int MaxTries = 5, LockSec = 60;
        static int fails;
        static DateTime lockUntil = DateTime.MinValue;

        /// <summary>Restliche Sperrzeit in Sekunden, 0 wenn nicht gesperrt</summary>
        public static int LockSeconds
        {
            get { double s = (lockUntil - DateTime.Now).TotalSeconds; return s > 0 ? (int)Math.Ceiling(s) : 0; }
        }

        public static bool Check(string password)
        {
            if (LockSeconds > 0) return false;
            if (Sha256(Salt + password) == Hash) { fails = 0; return true; }
            if (++fails >= MaxTries) { fails = 0; lockUntil = DateTime.Now.AddSeconds(LockSec); }
            return false;
        }

        static string Sha256(string s)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
