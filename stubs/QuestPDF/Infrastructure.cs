// Stand-in for QuestPDF (not served): the infrastructure types the printing code names.
namespace QuestPDF
{
    /// <summary>Global settings the program sets once; the stand-in keeps them and has no licence tiers.</summary>
    public static class Settings
    {
        public static QuestPDF.Infrastructure.LicenseType? License { get; set; }
        public static bool UseSystemFonts { get; set; } = true;
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public enum ImageFormat { Png }

    public class ImageGenerationSettings
    {
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
        public int RasterDpi { get; set; } = 144;
    }

    /// <summary>A slot in the layout tree that holds one element.</summary>
    public interface IContainer { }

    /// <summary>A described document, rendered by GeneratePdf / GenerateImages.</summary>
    public interface IDocument { }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>Immutable text style; unset values come from the enclosing style.</summary>
    public sealed record TextStyle
    {
        internal string[]? Families { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }

        public static TextStyle Default { get; } = new();

        internal TextStyle Over(TextStyle parent) => new()
        {
            Families = Families ?? parent.Families,
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold,
            IsItalic = IsItalic ?? parent.IsItalic,
        };

        public TextStyle FontFamily(params string[] families) => this with { Families = families };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };
        public TextStyle Bold() => this with { IsBold = true };
        public TextStyle SemiBold() => this with { IsBold = true };
        public TextStyle Italic() => this with { IsItalic = true };
    }

    internal static class Units
    {
        internal static float ToPoints(float value, Unit unit) => unit switch
        {
            Unit.Millimetre => value * 72f / 25.4f,
            Unit.Centimetre => value * 72f / 2.54f,
            Unit.Inch => value * 72f,
            _ => value,
        };
    }
}
