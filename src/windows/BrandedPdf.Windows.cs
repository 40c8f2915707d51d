using PdfSharp.Fonts;

namespace MarkdownReader;

// The Windows edition's font resolver for BrandedPdf. Not built on Linux.
internal static partial class BrandedPdf
{
    /// <summary>Serves every family as regular or bold (italic gets the upright face) from Segoe UI, falling back to Arial.</summary>
    sealed class WindowsFontResolver : IFontResolver, IFontResolverMarker
    {
        static readonly string Fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        /// <summary>
        /// Every family maps to one of two faces, so italic requests get the upright face.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new(bold ? "bold" : "regular");
        public byte[] GetFont(string faceName)
        {
            foreach (var file in faceName == "bold" ? new[] { "segoeuib.ttf", "arialbd.ttf" } : new[] { "segoeui.ttf", "arial.ttf" })
            {
                var p = Path.Combine(Fonts, file);
                if (File.Exists(p)) return File.ReadAllBytes(p);
            }
            // Throws when neither Segoe UI nor Arial is installed.
            throw new FileNotFoundException("Couldn't find Segoe UI or Arial in " + Fonts);
        }
    }
}
