/*
 * WPF converter that shows decimals in Czech format and reads typed text back, accepting a comma
 * or dot as the decimal separator and spaces as digit grouping.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Účetní.OvladaciPrvky;

public sealed class CeskeDesetinneConverter : IValueConverter
{
    private static readonly CultureInfo CeskaKultura = CultureInfo.GetCultureInfo("cs-CZ");

    public static bool ZkusParsovatDesetinne(string? text, out decimal hodnota)
    {
        hodnota = 0m;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Odstraní běžné i nezlomitelné mezery (U+00A0, U+202F) a desetinnou čárku
        // nahradí tečkou, aby se text dal parsovat v invariantní kultuře.
        var zrenovaneTreti = text.Trim()
            .Replace("\u00A0", string.Empty)
            .Replace("\u202F", string.Empty)
            .Replace(" ", string.Empty)
            .Replace(",", ".");

        // E.g. "1 234,50" becomes "1234.50" and parses to 1234.50; NumberStyles.Number also allows
        // a leading sign.
        return decimal.TryParse(zrenovaneTreti, NumberStyles.Number, CultureInfo.InvariantCulture, out hodnota);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is decimal hodnota)
        {
            // A non-blank string ConverterParameter overrides the default N2 format, e.g. N0.
            var format = parameter is string textovyFormat && !string.IsNullOrWhiteSpace(textovyFormat)
                ? textovyFormat
                : "N2";
            return hodnota.ToString(format, CeskaKultura);
        }

        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is already decimal passes through unchanged.
        if (value is decimal hotovaHodnota)
            return hotovaHodnota;

        // Unparsable text returns Binding.DoNothing, so the source property keeps its previous
        // value.
        return ZkusParsovatDesetinne(value?.ToString(), out var parsovanaHodnota)
            ? parsovanaHodnota
            : Binding.DoNothing;
    }
}
