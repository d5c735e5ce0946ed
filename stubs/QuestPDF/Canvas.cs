// Stand-in for QuestPDF (not served): drawing through PDFsharp 6.2.4, with fonts taken from the
// system's font folders (Windows fonts, or any TrueType family with Czech letters such as DejaVu).
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal sealed class Canvas
    {
        private readonly XGraphics _g;
        public int PageNumber { get; }
        public int TotalPages { get; }

        public Canvas(XGraphics g, int pageNumber, int totalPages)
        {
            _g = g;
            PageNumber = pageNumber;
            TotalPages = totalPages;
        }

        private static readonly XGraphics Measurer;
        private static readonly Dictionary<(string, double, bool, bool), XFont> FontCache = new();

        static Canvas()
        {
            GlobalFontSettings.FontResolver ??= new SystemFontResolver();
            Measurer = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        }

        public static XFont Font(TextStyle s)
        {
            // Only the first listed family is used. In QuestPDF, the further families given to
            // FontFamily(params string[]) act as fallbacks for glyphs the first one lacks. Here,
            // missing glyphs are left to the one font chosen.
            var family = s.Families?.FirstOrDefault() ?? "Arial";
            var key = (family, (double)(s.Size ?? 12), s.IsBold == true, s.IsItalic == true);
            lock (FontCache)
            {
                if (!FontCache.TryGetValue(key, out var font))
                {
                    var style = (key.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (key.Item4 ? XFontStyleEx.Italic : XFontStyleEx.Regular);
                    FontCache[key] = font = new XFont(family, key.Item2, style);
                }
                return font;
            }
        }

        public static double Measure(string text, XFont font)
        {
            lock (Measurer) return Measurer.MeasureString(text, font).Width;
        }

        public static (double Width, double Height) ImageSize(byte[] data)
        {
            using var image = OpenImage(data);
            return (Math.Max(1, image.PointWidth), Math.Max(1, image.PointHeight));
        }

        /// <summary>
        /// PDFsharp's own decoder reads only some PNG forms (not, for example, the palette PNG of a
        /// QR code); anything it refuses is re-encoded as 32-bit PNG through SkiaSharp, which the
        /// page-image renderer brings along.
        /// </summary>
        private static XImage OpenImage(byte[] data)
        {
            try { return XImage.FromStream(new MemoryStream(data)); }
            catch (InvalidOperationException)
            {
                using var bitmap = SkiaSharp.SKBitmap.Decode(data) ?? throw new InvalidOperationException("Unsupported image format.");
                using var rgba = bitmap.Copy(SkiaSharp.SKColorType.Rgba8888);
                using var encoded = SkiaSharp.SKImage.FromBitmap(rgba).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                return XImage.FromStream(new MemoryStream(encoded.ToArray()));
            }
        }

        public static XColor Color(string? hex)
        {
            var h = (hex ?? "#000000").TrimStart('#');
            var v = Convert.ToUInt32(h, 16);
            return h.Length == 8 ? XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF))
                                 : XColor.FromArgb((int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF));
        }

        public void FillRect(string color, double x, double y, double w, double h)
            => _g.DrawRectangle(new XSolidBrush(Color(color)), x, y, w, h);

        public void Line(string color, double thickness, double x1, double y1, double x2, double y2)
            => _g.DrawLine(new XPen(Color(color), thickness), x1, y1, x2, y2);

        public void Text(string text, TextStyle style, double x, double y)
            => _g.DrawString(text, Font(style), new XSolidBrush(Color(style.Color)), x, y, XStringFormats.TopLeft);

        public void Image(byte[] data, double x, double y, double w, double h)
        {
            using var image = OpenImage(data);
            _g.DrawImage(image, x, y, w, h);
        }
    }

    /// <summary>Finds a TrueType file for a family: the family's own Windows file where present, else a system sans family.</summary>
    internal sealed class SystemFontResolver : IFontResolver
    {
        private static readonly Dictionary<string, string[]> WindowsFiles = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = new[] { "arial", "arialbd", "ariali", "arialbi" },
            ["Calibri"] = new[] { "calibri", "calibrib", "calibrii", "calibriz" },
            ["Segoe UI"] = new[] { "segoeui", "segoeuib", "segoeuii", "segoeuiz" },
            ["Times New Roman"] = new[] { "times", "timesbd", "timesi", "timesbi" },
            ["Verdana"] = new[] { "verdana", "verdanab", "verdanai", "verdanaz" },
        };

        private static readonly string[][] Fallbacks =
        {
            new[] { "DejaVuSans", "DejaVuSans-Bold", "DejaVuSans-Oblique", "DejaVuSans-BoldOblique" },
            new[] { "LiberationSans-Regular", "LiberationSans-Bold", "LiberationSans-Italic", "LiberationSans-BoldItalic" },
        };

        private static readonly Lazy<Dictionary<string, string>> Files = new(() =>
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" })
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                foreach (var f in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                    files.TryAdd(Path.GetFileNameWithoutExtension(f), f);
            }
            return files;
        });

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var index = (bold ? 1 : 0) + (italic ? 2 : 0);
            var candidates = WindowsFiles.TryGetValue(familyName, out var own) ? new[] { own }.Concat(Fallbacks) : Fallbacks;
            foreach (var set in candidates)
            {
                if (Files.Value.TryGetValue(set[index], out var path) || Files.Value.TryGetValue(set[0], out path))
                    return new FontResolverInfo(path);
            }
            var any = Files.Value.Values.FirstOrDefault()
                ?? throw new InvalidOperationException("No TrueType font found in the system font folders.");
            return new FontResolverInfo(any);
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
