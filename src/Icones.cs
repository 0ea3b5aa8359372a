/*
 * Reads the window icon and the logo from embedded resources named "PescaAuto." plus the file
 * name. The icon is cached after the first attempt, even a failed one, while Logo reads the
 * resource again on every call.
 */
using System.Drawing;
using System.IO;

namespace PescaAuto
{
    public static class Icones
    {
        static Icon janela;
        /// <summary>
        /// Set before loading, so a missing or broken icon isn't retried and keeps returning null.
        /// </summary>
        static bool tentou;

        static Stream Abrir(string nome) { return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PescaAuto." + nome); }

        /// <summary>O ícone da janela, lido uma só vez dos recursos (null se não houver).</summary>
        public static Icon Janela
        {
            get
            {
                if (tentou) { return janela; }
                tentou = true;
                try
                {
                    using (Stream s = Abrir("janela.ico"))
                    {
                        if (s != null) { janela = new Icon(s); }
                    }
                }
                catch { janela = null; }
                return janela;
            }
        }

        /// <summary>O logótipo dos recursos, ou null se não houver.</summary>
        public static Bitmap Logo()
        {
            try
            {
                using (Stream s = Abrir("logo.png"))
                {
                    if (s == null) { return null; }
                    using (Bitmap b = new Bitmap(s))
                    {
                        // A Bitmap made from a stream needs that stream for its lifetime, so a
                        // copy is returned and the stream and temporary bitmap are disposed; the
                        // caller owns the copy.
                        return new Bitmap(b);    // cópia
                    }
                }
            }
            catch { return null; }
        }
    }
}
