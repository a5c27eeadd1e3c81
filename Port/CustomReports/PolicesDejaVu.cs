/*
 * Makes PDFsharp draw every font with DejaVu Sans Mono files read from a fixed system folder. Any
 * family maps to the regular or bold face, italic is ignored, and GetFont reads the face name plus
 * .ttf from disk.
 */
using System.IO;
using PdfSharp.Fonts;

namespace CustomReports
{
    /// <summary>Les polices des PDF : DejaVu Sans Mono du système (paquet fonts-dejavu-core), quelle que soit la famille demandée.</summary>
    public class PolicesDejaVu : IFontResolver
    {
        private const string Dossier = "/usr/share/fonts/truetype/dejavu";
        private static readonly object Verrou = new object();

        public static void Installer()
        {
            // The lock makes concurrent callers install the resolver only once. A resolver that is
            // already set, even a different one, is left in place.
            lock (Verrou)
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new PolicesDejaVu();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            return new FontResolverInfo(bold ? "DejaVuSansMono-Bold" : "DejaVuSansMono");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine(Dossier, faceName + ".ttf"));
        }
    }
}
