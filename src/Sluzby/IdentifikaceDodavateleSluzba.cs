/*
 * Numbers are normalized to eight digits by PlatneIco, so the label search can drop the user's own
 * number and NajitShody can compare contacts regardless of leading zeros or spacing. NajitIco
 * accepts a result only when exactly one distinct candidate remains; without a valid number,
 * contacts match by whitespace-normalized name and address.
 */
using System.Text.RegularExpressions;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Samostatná pomocná služba pro IČO dodavatele.
/// Rozpozná kandidáty na IČO a nikdy sama nic nepíše ani nepřiřazuje.
/// </summary>
public static class IdentifikaceDodavateleSluzba
{
    /// <summary>Vrátí IČO doplněné na 8 číslic, nebo null pokud není plausibilní.</summary>
    public static string? PlatneIco(string? hodnota)
    {
        var cista = (hodnota ?? "").Trim();
        // Only digits and whitespace, at most 16 characters, pass; empty or blank input fails
        // here.
        if (!Regex.IsMatch(cista, @"^[0-9\s]{1,16}$")) return null;
        var cisla = new string(cista.Where(char.IsAsciiDigit).ToArray());
        int delka = cisla.Length;
        if (delka < 1 || delka > 8) return null;
        // Example: " 123 45 " becomes "12345", then "00012345".
        return cisla.PadLeft(8, '0');
    }

    /// <summary>Najde nejvýše dva navzájem odlišené osmimístné kandidáty s etiketou IČO, kromě vlastního IČO.</summary>
    public static List<string> NajitIcoKandidaty(string text, string? vlastniIco)
    {
        string? vlastni = PlatneIco(vlastniIco);
        // Matches IČ, IČO, IC or ICO in any case as a standalone word, an optional colon or
        // period, then exactly eight digits with no ninth; two distinct candidates already prove
        // ambiguity, so the search stops there.
        return Regex.Matches(
                text,
                @"(?<![\p{L}\p{N}])I[ČC](?:O)?(?![\p{L}\p{N}])\s*[:.]?\s*([0-9]{8})(?![0-9])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Select(m => m.Groups[1].Value)
            .Where(ico => ico != vlastni)
            .Distinct()
            .Take(2)
            .ToList();
    }

    /// <summary>Jediný nalezený IČO kandidát, nebo null při nejednoznačnosti či nenalezení.</summary>
    public static string? NajitIco(string text, string? vlastniIco)
    {
        var kandidati = NajitIcoKandidaty(text, vlastniIco);
        if (kandidati.Count != 1) return null;
        return kandidati[0];
    }

    /// <summary>Shody nad dodanými objekty: podle doplněného IČO nebo podle identičního normalizovaného názvu, ulice, města a PSČ.</summary>
    public static List<Kontakt> NajitShody(IEnumerable<Kontakt> kontakty, string? ico, string? nazev, string? ulice, string? mesto, string? psc)
    {
        var cislo = PlatneIco(ico);
        // A valid number decides alone, and name and address are ignored.
        if (cislo != null) return kontakty.Where(k => PlatneIco(k.Ico) == cislo).ToList();
        if (string.IsNullOrWhiteSpace(nazev) || string.IsNullOrWhiteSpace(ulice) ||
            string.IsNullOrWhiteSpace(mesto) || string.IsNullOrWhiteSpace(psc))
            return [];
        // Postcodes also lose inner spaces, so "110 00" equals "11000".
        return kontakty.Where(k =>
            ant(k.Nazev) == ant(nazev) && ant(k.Ulice) == ant(ulice) &&
            ant(k.Mesto) == ant(mesto) && ant(k.Psc).Replace(" ", "") == ant(psc).Replace(" ", "")).ToList();
    }
    /// <summary>
    /// Example: "  Nová   ulice" becomes "NOVÁ ULICE".
    /// </summary>
    internal static string ant(string? s) => string.Join(" ", s!
        .Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
