using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TalriZa
{
    /// <summary>Eingebettete Bilder (Resources/), einmal geladen und dann aus dem Zwischenspeicher</summary>
    static class Res
    {
        static readonly Dictionary<string, Image> cache = new Dictionary<string, Image>();

        public static Stream Stream(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        public static Image Img(string name)
        {
            lock (cache)
            {
                Image img;
                if (!cache.TryGetValue(name, out img))
                    using (Stream s = Stream(name)) cache[name] = img = new Bitmap(Image.FromStream(s));
                return img;
            }
        }

        public static Icon AppIcon(Size size)
        {
            using (Stream s = Stream("app.ico")) return new Icon(s, size);
        }
    }
}
