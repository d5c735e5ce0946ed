/*
 * Turns invoice data into a Czech SPAYD payment string and a PNG QR code, and spells CZK amounts
 * in Czech words. SestavitZpravuPlatby builds the message text, and GenerovatQrPlatbuPng passes it
 * with the IBAN, amount and variable symbol to SestavitSpaydRetezec. That method validates each
 * value, throws on bad input, and appends the fields in the order ACC, AM, CC, X-VS, MSG. Both
 * message paths use NormalizovatSpaydZpravu, whose output is unchanged by a second pass, so
 * normalizing a built message again is harmless. CastkaSlovy stands alone and uses Cislo for the
 * word groups, and no state is kept between calls.
 */
using System.Globalization;
using System.Text;
using QRCoder;

namespace Účetní.Sluzby;

public static class SpaydQrSluzba
{
    /// <summary>
    /// Sestaví zprávu pro příjemce QR platby s přesným limitem SPAYD MSG 60 znaků.
    /// Variabilní symbol se do MSG nepřidává: banky jej čtou z pole X-VS. Do zprávy
    /// proto vždy vloží celý identifikátor dokladu a zbylý prostor využije pro název
    /// odběratele, aby se zpráva vešla bez uřezávání identifikátoru.
    /// </summary>
    public static string SestavitZpravuPlatby(string? nazevOdberatele, string? cisloFaktury)
    {
        string doklad = NormalizovatSpaydZpravu(cisloFaktury);
        string odberatel = NormalizovatSpaydZpravu(nazevOdberatele);

        if (odberatel.Length == 0)
            return doklad;
        if (doklad.Length == 0)
            return odberatel;

        // The one is the separating space, so with a six-character document number such as FA-123
        // the customer name may keep 53 characters and the joined result stays within 60.
        int maximalniDelkaOdberatele = 60 - doklad.Length - 1;
        // A document number of 59 or 60 characters leaves no room for the name, so only the number
        // is returned.
        if (maximalniDelkaOdberatele <= 0)
            return doklad;

        if (odberatel.Length > maximalniDelkaOdberatele)
            odberatel = odberatel[..maximalniDelkaOdberatele].TrimEnd();

        return (odberatel + " " + doklad).Trim();
    }

    /// <summary>
    /// Sestaví textový řetězec QR platby podle standardu SPAYD (Short Payment
    /// Descriptor) pro bankovní aplikace.
    /// Viz https://qr-platba.cz/pro-vyvojare/specifikace-formatu/
    /// </summary>
    public static string SestavitSpaydRetezec(
        string iban,
        decimal castka,
        string variabilniSymbol,
        string? zprava = null)
    {
        // All whitespace is removed, including spaces between IBAN groups, before the length and
        // checksum checks.
        string ibanCisty = new([.. (iban ?? string.Empty).Where(c => !char.IsWhiteSpace(c))]);
        ibanCisty = ibanCisty.ToUpperInvariant();
        // The length and character checks run first through short-circuiting, so PlatnyIban only
        // ever sees 15 or more letters and digits.
        if (ibanCisty.Length is < 15 or > 34
            || !ibanCisty.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9')
            || !PlatnyIban(ibanCisty))
            throw new ArgumentException("IBAN není platný.", nameof(iban));

        // Rejects zero, negatives and values such as 10.005 that need a third decimal, so the
        // formatting below never rounds.
        if (castka <= 0 || decimal.Round(castka, 2) != castka)
            throw new ArgumentOutOfRangeException(nameof(castka), "Částka QR platby musí být kladná a mít nejvýše dvě desetinná místa.");

        string vs = variabilniSymbol?.Trim() ?? string.Empty;
        if (vs.Length > 10 || vs.Any(c => c is < '0' or > '9'))
            throw new ArgumentException("Variabilní symbol smí obsahovat nejvýše 10 číslic.", nameof(variabilniSymbol));

        // The amount is written with a dot and two decimals in any culture, e.g. 1500 becomes
        // AM:1500.00.
        string payload = "SPD*1.0*ACC:" + ibanCisty
            + "*AM:" + castka.ToString("0.00", CultureInfo.InvariantCulture)
            + "*CC:CZK";

        // An empty variable symbol is allowed and leaves out the X-VS field.
        if (vs.Length > 0)
            payload += "*X-VS:" + vs;

        string zpravaNormalizovana = NormalizovatSpaydZpravu(zprava);
        if (zpravaNormalizovana.Length > 0)
            payload += "*MSG:" + zpravaNormalizovana;

        return payload;
    }

    private static string NormalizovatSpaydZpravu(string? zprava)
    {
        if (string.IsNullOrWhiteSpace(zprava))
            return string.Empty;

        // SPAYD MSG je prostý ASCII text. České znaky proto nahradíme jejich
        // základními variantami a nepublikujeme diakritické nebo jiné speciální
        // znaky, jejichž podpora se mezi bankami liší. Znak * používá SPAYD jako
        // oddělovač, takže jej do MSG nepřebíráme.
        string rozlozeno = zprava.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(60);
        bool posledniJeMezera = false;

        foreach (char znak in rozlozeno)
        {
            // Form D splits a letter such as č into c plus a combining caron, and dropping the
            // mark leaves the base letter.
            if (CharUnicodeInfo.GetUnicodeCategory(znak) == UnicodeCategory.NonSpacingMark)
                continue;
            // Only printable ASCII from space to tilde is kept, so tabs, line breaks and
            // non-breaking spaces are dropped rather than turned into spaces, and "A\tB" becomes
            // "AB".
            if (znak < ' ' || znak > '~' || znak == '*')
                continue;

            if (char.IsWhiteSpace(znak))
            {
                // Leading spaces and runs of spaces are skipped, so "  a   b" yields "A B".
                if (sb.Length == 0 || posledniJeMezera)
                    continue;
                sb.Append(' ');
                posledniJeMezera = true;
            }
            else
            {
                sb.Append(char.ToUpperInvariant(znak));
                posledniJeMezera = false;
            }

            // Stops at 60 characters, and the final Trim removes any trailing space kept here.
            if (sb.Length >= 60)
                break;
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Vytvoří PNG obrázek QR kódu s daty SPAYD pro bankovní aplikaci.
    /// </summary>
    public static byte[] GenerovatQrPlatbuPng(
        string iban,
        decimal castka,
        string variabilniSymbol,
        string? zprava = null)
    {
        string payload = SestavitSpaydRetezec(iban, castka, variabilniSymbol, zprava);

        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(
            payload, QRCodeGenerator.ECCLevel.M, forceUtf8: false);
        using var png = new PngByteQRCode(data);
        // The argument is the size of one QR module in pixels.
        return png.GetGraphic(10);
    }

    /// <summary>
    /// Ověří kontrolní součet IBAN algoritmem mod-97 (ISO 13616).
    /// </summary>
    private static bool PlatnyIban(string iban)
    {
        if (!(iban[0] is >= 'A' and <= 'Z' && iban[1] is >= 'A' and <= 'Z'
            && iban[2] is >= '0' and <= '9' && iban[3] is >= '0' and <= '9'))
            return false;

        int zbytek = 0;
        // Moves the country code and check digits to the end, as the mod-97 check requires.
        string preskupeny = iban[4..] + iban[..4];
        foreach (char znak in preskupeny)
        {
            // Digits map to 0–9 and letters to 10–35, e.g. C is 12 and Z is 35.
            int hodnota = znak - (znak >= 'A' ? 'A' - 10 : '0');
            // A letter value has two digits, so the remainder shifts by 100 instead of 10.
            // Reducing at every step keeps the value below 9,800, so the int cannot overflow.
            zbytek = hodnota < 10 ? (zbytek * 10 + hodnota) % 97 : (zbytek * 100 + hodnota) % 97;
        }
        // The checksum is valid only when the remainder is exactly 1.
        return zbytek == 1;
    }

    /// <summary>
    /// Převede částku v CZK na text slovy pro tisk na faktuře.
    /// Příklad: CastkaSlovy(4950.50) → "čtyři tisíce devět set padesát korun českých 50/100"
    /// </summary>
    public static string CastkaSlovy(decimal castka)
    {
        // Rounding away from zero turns 0.125 into 0.13 and -0.125 into -0.13 before the limit
        // check.
        var curka = Math.Round(castka, 2, MidpointRounding.AwayFromZero);
        // The limit keeps the billions group at 999 or less, which Cislo can spell.
        if (Math.Abs(curka) >= 1_000_000_000_000m)
            throw new ArgumentOutOfRangeException(nameof(castka), "Částka musí být menší než bilion korun.");

        bool zaporna = curka < 0;
        curka = Math.Abs(curka);

        long cele = (long)decimal.Truncate(curka);
        // After rounding to two places, the fraction times 100 is a whole number of hellers, e.g.
        // 4950.50 gives 50.
        int halire = (int)((curka - cele) * 100);

        // Cislo returns an empty string for zero, so zero is spelled here and gets korun českých.
        string slovy = cele == 0 ? "nula" : Cislo(cele);

        string tvarKorun;
        long posledniDve = cele % 100;
        // Amounts ending in 11 to 14 take the genitive plural, so 12 gives dvanáct korun českých
        // while 22 gives dvacet dvě koruny české.
        if (posledniDve >= 11 && posledniDve <= 14)
        {
            tvarKorun = "korun českých";
        }
        else
        {
            tvarKorun = (cele % 10) switch
            {
                1 => "koruna česká",
                >= 2 and <= 4 => "koruny české",
                _ => "korun českých",
            };
        }

        // Hellers are always printed as two digits, e.g. 5 hellers as 05/100.
        return $"{(zaporna ? "minus " : string.Empty)}{slovy} {tvarKorun} {halire:00}/100";
    }

    private static string Cislo(long cislo)
    {
        // Picks the noun form for a group count by the same 11–14 rule, e.g. 3 gives tisíce and 13
        // gives tisíc.
        string Tvar(int n, string jeden, string dva, string mnoho)
        {
            n %= 100;
            if (n >= 11 && n <= 14) return mnoho;
            n %= 10;
            return n switch
            {
                1 => jeden,
                >= 2 and <= 4 => dva,
                _ => mnoho,
            };
        }

        string[] jednotky = { "", "jeden", "dva", "tři", "čtyři", "pět", "šest", "sedm", "osm", "devět" };
        string[] desitky = { "", "deset", "dvacet", "třicet", "čtyřicet", "padesát", "šedesát", "sedmdesát", "osmdesát", "devadesát" };
        string[] desetAzDevatenact = { "deset", "jedenáct", "dvanáct", "třináct", "čtrnáct", "patnáct", "šestnáct", "sedmnáct", "osmnáct", "devatenáct" };
        string[] stovky = { "", "sto", "dvě stě", "tři sta", "čtyři sta", "pět set", "šest set", "sedm set", "osm set", "devět set" };

        // Spells one group of 1–999. The zensky flag turns 1 and 2 into the feminine jedna and
        // dvě, which are used for billions and for the last group.
        string Tri(int n, bool zensky)
        {
            var cast = new List<string>();
            if (n >= 100) cast.Add(stovky[n / 100]);
            n %= 100;
            if (n >= 10 && n < 20)
            {
                cast.Add(desetAzDevatenact[n - 10]);
            }
            else
            {
                if (n >= 20) cast.Add(desitky[n / 10]);
                int j = n % 10;
                if (j > 0) cast.Add(zensky && j <= 2 ? (j == 1 ? "jedna" : "dvě") : jednotky[j]);
            }
            return string.Join(" ", cast);
        }

        var slova = new List<string>();
        // The number is split into three-digit groups, e.g. 2 001 950 gives miliony 2, tisice 1
        // and sta 950, spelled dva miliony jeden tisíc devět set padesát.
        int miliardy = (int)(cislo / 1_000_000_000);
        int miliony = (int)((cislo / 1_000_000) % 1000);
        int tisice = (int)((cislo / 1000) % 1000);
        int sta = (int)(cislo % 1000);

        // Groups equal to zero are skipped, so 1 000 000 becomes just jeden milion.
        if (miliardy > 0)
            slova.Add(Tri(miliardy, true) + " " + Tvar(miliardy, "miliarda", "miliardy", "miliard"));
        if (miliony > 0)
            slova.Add(Tri(miliony, false) + " " + Tvar(miliony, "milion", "miliony", "milionů"));
        if (tisice > 0)
            slova.Add(Tri(tisice, false) + " " + Tvar(tisice, "tisíc", "tisíce", "tisíc"));
        if (sta > 0)
            slova.Add(Tri(sta, true));

        return string.Join(" ", slova);
    }
}
