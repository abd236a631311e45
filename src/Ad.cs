/*
 * Downloads a short text and an optional image from a fixed web address and keeps them in the
 * public fields. It also caches them in the data directory, so LoadCache can restore them at
 * startup without the network. Fetch parses the response and downloads the image only when its
 * address changed or the cached file is missing. It then rewrites the text cache and refreshes the
 * fields. A failure before the text cache is rewritten leaves the fields and the cache unchanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace TalriZa
{
    /// <summary>Holt Text + optionales Bild vom Server, cached lokal</summary>
    static class Ad
    {
        /// <summary>
        /// Empty strings and a null Img mean there is nothing to show; Available checks all three.
        /// </summary>
        public static string Title = string.Empty, Sub = string.Empty;
        public static Image Img;

        static string Dir { get { return WinActions.DataDir; } }
        static string TxtPath { get { return Path.Combine(Dir, "werbung.txt"); } }
        static string ImgPath { get { return Path.Combine(Dir, "werbung.img"); } }
        const string Url = "https://talriza.example/werbung/werbung.php";

        public static bool Available
        {
            get { return Title.Length > 0 || Sub.Length > 0 || Img != null; }
        }

        public static void LoadCache()
        {
            try
            {
                if (File.Exists(TxtPath))
                {
                    // The text cache holds the title, the subtitle and, on a third line, the image
                    // address last downloaded, which only Fetch reads.
                    string[] ln = File.ReadAllLines(TxtPath);
                    Title = ln.Length > 0 ? ln[0] : string.Empty;
                    Sub = ln.Length > 1 ? ln[1] : string.Empty;
                }
                // The bytes are read into memory and copied into a new Bitmap, so Img depends
                // neither on the open file nor on the stream.
                if (File.Exists(ImgPath)) using (Image src = Image.FromStream(new MemoryStream(File.ReadAllBytes(ImgPath)))) Img = new Bitmap(src);
            }
            catch { }
        }

        public static void Fetch()
        {
            if (string.IsNullOrEmpty(Url)) return;
            try
            {
                // Adds TLS 1.2 to the enabled protocols without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string body;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "TalriZa Service/" + Config.Version;
                    body = wc.DownloadString(Url);
                }
                // A vertical bar in the response counts as a line break, so a one-line reply such
                // as title|subtitle|image yields three lines.
                body = body.Replace("|", "\n").Replace("\r", string.Empty);
                string img = null;
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                foreach (string raw in body.Split('\n'))
                {
                    string l = raw.Trim();
                    if (l.Length == 0) continue;
                    Match im = Regex.Match(l, @"(?:https?://)?\S+\.(?:jpg|jpeg|png|gif|webp|bmp)", RegexOptions.IgnoreCase);
                    // Only the first line that looks like an image file name becomes the image
                    // address; any later such line is kept as text.
                    if (im.Success && img == null)
                    {
                        string u = im.Value;
                        // A relative name is appended to Url up to and including its last slash,
                        // after leading slashes and spaces are trimmed; '/img/a.png' becomes the
                        // directory of Url plus 'img/a.png'.
                        if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            int slash = Url.LastIndexOf('/');
                            string baseUrl = slash > 0 ? Url.Substring(0, slash + 1) : Url;
                            u = baseUrl + u.TrimStart('/', ' ');
                        }
                        img = u;
                    }
                    else lines.Add(l);
                }
                string t = lines.Count > 0 ? lines[0] : string.Empty;
                string s = lines.Count > 1 ? lines[1] : string.Empty;

                /* nur laden wenn neu oder fehlend */
                string old = string.Empty;
                // The third cache line holds the image address downloaded last time.
                try { if (File.Exists(TxtPath)) { string[] o = File.ReadAllLines(TxtPath); if (o.Length > 2) old = o[2]; } } catch { }
                if (!string.IsNullOrEmpty(img) && (img != old || !File.Exists(ImgPath)))
                {
                    string tmp = ImgPath + ".tmp";
                    using (WebClient wc = new WebClient()) wc.DownloadFile(img, tmp);
                    // Opening the temporary file throws for data that is not an image, which jumps
                    // to the outer catch before the text cache or the fields change.
                    using (Image test = Image.FromFile(tmp)) { } /* prüfen ob gültig */
                    if (File.Exists(ImgPath)) File.Delete(ImgPath);
                    File.Move(tmp, ImgPath);
                }
                else if (string.IsNullOrEmpty(img))
                {
                    // A response without an image removes the cached one.
                    try { if (File.Exists(ImgPath)) File.Delete(ImgPath); } catch { }
                }

                File.WriteAllLines(TxtPath, new[] { t, s, img ?? string.Empty });
                Title = t;
                Sub = s;
                try
                {
                    // Img is reassigned before the previous image is disposed.
                    Image oldImg = Img, fresh = null;
                    if (File.Exists(ImgPath)) using (Image src = Image.FromStream(new MemoryStream(File.ReadAllBytes(ImgPath)))) fresh = new Bitmap(src);
                    Img = fresh;
                    if (oldImg != null) oldImg.Dispose();
                }
                catch { }
            }
            catch { }
        }
    }
}
