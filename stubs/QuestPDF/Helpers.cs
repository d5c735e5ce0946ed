// Stand-in for QuestPDF (not served): page sizes, colours and font names the printing code names.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        public float Width { get; }
        public float Height { get; }
        public PageSize(float width, float height, Unit unit = Unit.Point)
        {
            Width = Units.ToPoints(width, unit);
            Height = Units.ToPoints(height, unit);
        }
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(210, 297, Unit.Millimetre);
    }

    public static class Fonts
    {
        public const string Calibri = "Calibri";
    }

    /// <summary>Colours as #RRGGBB strings, usable wherever the code passes its own hex strings.</summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5";
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten1 = "#BDBDBD";
            public const string Darken1 = "#757575";
        }

        public static class Blue
        {
            public const string Darken2 = "#1976D2";
        }

        public static class BlueGrey
        {
            public const string Darken4 = "#263238";
        }
    }
}
