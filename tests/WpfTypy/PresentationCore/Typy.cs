// Test helper: the few WPF media types that the non-UI services touch on Linux (type names for
// reflection, and the colour values the theme palette is built from when a backup exports the
// display settings).
namespace System.Windows.Media;

public abstract class Brush;

public struct Color
{
    public byte A { get; set; }
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }

    public static Color FromRgb(byte r, byte g, byte b) => new() { A = 255, R = r, G = g, B = b };
}

public static class Colors
{
    public static Color White => Color.FromRgb(255, 255, 255);
    public static Color Black => Color.FromRgb(0, 0, 0);
}

public static class ColorConverter
{
    /// <summary>Reads "#RRGGBB", the only form the palette passes.</summary>
    public static object ConvertFromString(string hex) => Color.FromRgb(
        Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));
}
