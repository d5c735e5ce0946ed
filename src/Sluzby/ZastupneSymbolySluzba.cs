/*
 * Expands date placeholders in template text and builds a preview list of them, both from one
 * reference date. ZiskatPrehled and Dosadit derive the same values in the same way, so the preview
 * shown for a date matches what substitution will produce; a change to one format must be mirrored
 * in the other.
 */
using System.Globalization;

namespace Účetní.Sluzby;

/// <summary>
/// Zastupné symboly používané ve vzorových textech dokladů.
/// </summary>
public sealed record PopisZastupnehoSymbolu(string Symbol, string Nazev, string Vysvetleni, string Ukazka);

public static class ZastupneSymbolySluzba
{
    public const string MinulyMesic = "{MINULY_MESIC}";
    public const string AktualniMesic = "{AKTUALNI_MESIC}";
    public const string PristiMesic = "{PRISTI_MESIC}";
    public const string Rok = "{ROK}";
    public const string MinulyRok = "{MINULY_ROK}";
    public const string AktualniCtvrtleti = "{AKTUALNI_CTVRTLETI}";

    /// <summary>
    /// Returns one entry per placeholder with a sample value for the given date; for 15 Jan 2024
    /// the previous month shows 12/2023 and the quarter Q1/2024.
    /// </summary>
    public static IReadOnlyList<PopisZastupnehoSymbolu> ZiskatPrehled(DateTime datum)
    {
        var minuly = datum.AddMonths(-1);
        var pristi = datum.AddMonths(1);
        // Integer division maps months 1–3 to 1, 4–6 to 2 and so on; e.g. May gives (5-1)/3+1 = 2.
        var ctvrtleti = (datum.Month - 1) / 3 + 1;

        return
        [
            new PopisZastupnehoSymbolu(MinulyMesic, "Minulý měsíc", "ideální pro pravidelnou fakturaci zpětně", minuly.ToString("MM'/'yyyy", CultureInfo.InvariantCulture)),
            new PopisZastupnehoSymbolu(AktualniMesic, "Aktuální měsíc", "měsíc podle data vystavení dokladu", datum.ToString("MM'/'yyyy", CultureInfo.InvariantCulture)),
            new PopisZastupnehoSymbolu(PristiMesic, "Příští měsíc", "např. předplatné nebo záloha dopředu", pristi.ToString("MM'/'yyyy", CultureInfo.InvariantCulture)),
            new PopisZastupnehoSymbolu(Rok, "Aktuální rok", "rok podle data vystavení dokladu", datum.ToString("yyyy", CultureInfo.InvariantCulture)),
            new PopisZastupnehoSymbolu(MinulyRok, "Minulý rok", "předchozí kalendářní rok", datum.AddYears(-1).ToString("yyyy", CultureInfo.InvariantCulture)),
            new PopisZastupnehoSymbolu(AktualniCtvrtleti, "Aktuální čtvrtletí", "čtvrtletí podle data vystavení dokladu", $"Q{ctvrtleti}/{datum:yyyy}")
        ];
    }

    public static string Dosadit(string text, DateTime datum)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var minuly = datum.AddMonths(-1);
        var pristi = datum.AddMonths(1);
        var ctvrtleti = (datum.Month - 1) / 3 + 1;

        // Matching ignores case, so {rok} is replaced like {ROK}; AddMonths carries over the year,
        // so a January date yields December of the previous year.
        return text
            .Replace(MinulyMesic, minuly.ToString("MM'/'yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(AktualniMesic, datum.ToString("MM'/'yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(PristiMesic, pristi.ToString("MM'/'yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(Rok, datum.ToString("yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(MinulyRok, datum.AddYears(-1).ToString("yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(AktualniCtvrtleti, $"Q{ctvrtleti}/{datum:yyyy}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike Dosadit, which turns null or empty text into an empty string, this keeps null as
    /// null.
    /// </summary>
    public static string? DosaditVolitelne(string? text, DateTime datum)
        => text is null ? null : Dosadit(text, datum);
}
