/*
 * Learns and applies per-supplier rules for reading invoice fields from PDF text. NaucitPravidlo
 * looks up or creates a rule, merges the confirmed values into it and saves it; for each field it
 * builds a regex from the words printed before the value and stores it only after running it on
 * the same text gives the value back. NajitPravidlo picks a rule for a new invoice without
 * tracking it. AplikovatPravidlo then runs the stored patterns through ZkusitRegex, which has a
 * time limit and reads capture group 1, and parses the dates and amounts it finds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

    /// <summary>Výsledek aplikace naučeného pravidla na konkrétní text PDF (pole, která šlo regexem vytáhnout).</summary>
    public sealed record VysledekPravidlaDodavatele(
        PravidloRozpoznaniDodavatele Pravidlo,
        int? PredkontaceId,
        string? CisloDokladu,
        string? VariabilniSymbol,
        DateTime? DatumVystaveni,
        DateTime? DatumSplatnosti,
        int? ObvyklaSplatnostDny,
        decimal? CelkemBezDph,
        decimal? CelkemSDph,
        string? FormaUhrady,
        string? Popis);

/// <summary>
/// Vlastní učební báze pro rozpoznávání textu z PDF faktur dodavatelů (viz <see cref="PravidloRozpoznaniDodavatele"/>).
/// Pravidlo se typicky najde podle napojeného IČO/kontaktu nebo výskytem unikátních klíčových slov v textu PDF,
/// pole se pak vytáhnou z textu regexem s několika pojmenovanými skupinami.
/// </summary>
public static class UceniRozpoznaniFakturSluzba
{
    /// <summary>Pevný časový strop proti katastrofickému backtrackingu ve vlastním regexu uživatele.</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(150);

    /// <summary>Ponechá z IČO jen číslice.</summary>
    public static string NormalizovatIco(string? ico)
        => new((ico ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Naučí (nebo aktualizuje) pravidlo dodavatele podle ručně potvrzených polí faktury.
    /// Pokud je k dispozici text PDF <paramref name="textOcr"/>, odvodí z něj regexy pro jednotlivá pole.
    /// </summary>
    public static PravidloRozpoznaniDodavatele NaucitPravidlo(
        UcetniDatabaze db,
        int? kontaktId,
        string? dodavatelIco,
        string? dodavatelNazev,
        int? predkontaceId,
        string? formaUhrady,
        string? popis,
        string? cisloDokladu,
        string? variabilniSymbol,
        DateTime? datumVystaveni,
        DateTime? datumSplatnosti,
        decimal? celkemBezDph,
        decimal? celkemSDph,
        string? textOcr)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Keeps only the digits, so an IČO typed with spaces or a country prefix matches the
        // digits-only value stored on the rule.
        var ico = NormalizovatIco(dodavatelIco);
        var nazev = (dodavatelNazev ?? string.Empty).Trim();
        // At least one identifier is needed, because the lookups below and later matching by text
        // depend on one of them.
        if (kontaktId == null && string.IsNullOrWhiteSpace(ico) && string.IsNullOrWhiteSpace(nazev))
            throw new InvalidOperationException("Pro naučení pravidla nejprve vyberte dodavatele nebo vyplňte jeho IČO či název.");

        // Looks up by contact, then IČO, then name ignoring case, and takes the first hit of each
        // query, so an earlier identifier wins even if a later one points to a different rule.
        PravidloRozpoznaniDodavatele? uloha = null;
        if (kontaktId != null)
            uloha = db.PravidlaRozpoznaniDodavatelu.FirstOrDefault(p => p.KontaktId == kontaktId.Value);
        if (uloha == null && ico.Length > 0)
            uloha = db.PravidlaRozpoznaniDodavatelu.FirstOrDefault(p => p.DodavatelIco == ico);
        if (uloha == null && nazev.Length > 0)
            uloha = db.PravidlaRozpoznaniDodavatelu.FirstOrDefault(p => p.DodavatelNazev.ToLower() == nazev.ToLower());

        // A new rule is only added to the context here; it gets written at SaveChanges below
        // together with the filled fields.
        if (uloha == null)
        {
            uloha = new PravidloRozpoznaniDodavatele();
            db.PravidlaRozpoznaniDodavatelu.Add(uloha);
        }

        // Only non-empty inputs overwrite, so a blank field in this call keeps the value learned
        // from earlier invoices.
        if (kontaktId != null) uloha.KontaktId = kontaktId;
        if (ico.Length > 0) uloha.DodavatelIco = ico;
        if (nazev.Length > 0) uloha.DodavatelNazev = nazev;
        if (predkontaceId != null) uloha.PredkontaceId = predkontaceId;
        if (!string.IsNullOrWhiteSpace(formaUhrady)) uloha.ObvyklaFormaUhrady = formaUhrady.Trim();
        if (!string.IsNullOrWhiteSpace(popis)) uloha.ObvyklyPopis = popis.Trim();

        if (datumVystaveni != null && datumSplatnosti != null)
        {
            // Only whole days count, because times are dropped. Issued on the 1st and due on the
            // 15th of the same month gives 14. A negative gap or more than 180 days leaves the
            // previous value.
            var dny = (datumSplatnosti.Value.Date - datumVystaveni.Value.Date).Days;
            if (dny >= 0 && dny <= 180) uloha.ObvyklaSplatnostDny = dny;
        }

        // Keywords are merged with the existing list, not replaced, so names learned earlier stay
        // usable for matching by text.
        uloha.KlicovaSlovaDodavatele = SestavitKlicovaSlova(uloha.KlicovaSlovaDodavatele, nazev, ico);

        if (!string.IsNullOrWhiteSpace(textOcr))
        {
            // Each pattern is replaced only when derivation succeeds, so a value that cannot be
            // found in this text keeps the earlier pattern. The value class accepts 3 to 32
            // characters, and it matches lowercase too because ZkusitRegex ignores case.
            var vzorDokladu = OdvoditVzorTextoveHodnoty(textOcr, cisloDokladu, @"[A-Z0-9][A-Z0-9./_-]{2,31}");
            if (vzorDokladu != null) uloha.VzorCislaDokladu = vzorDokladu;

            var vzorVs = OdvoditVzorTextoveHodnoty(textOcr, variabilniSymbol, @"[0-9]{1,20}");
            if (vzorVs != null) uloha.VzorVariabilnihoSymbolu = vzorVs;

            var vzorVystaveni = OdvoditVzorDatumu(textOcr, datumVystaveni);
            if (vzorVystaveni != null) uloha.VzorDataVystaveni = vzorVystaveni;

            var vzorSplatnosti = OdvoditVzorDatumu(textOcr, datumSplatnosti);
            if (vzorSplatnosti != null) uloha.VzorDataSplatnosti = vzorSplatnosti;

            var vzorBezDph = OdvoditVzorCastky(textOcr, celkemBezDph);
            if (vzorBezDph != null) uloha.VzorCastkyBezDph = vzorBezDph;

            var vzorCelkem = OdvoditVzorCastky(textOcr, celkemSDph);
            if (vzorCelkem != null) uloha.VzorCastkyCelkem = vzorCelkem;
        }

        // Local time, not UTC.
        uloha.PosledniAktualizace = DateTime.Now;
        db.SaveChanges();
        return uloha;
    }

    /// <summary>
    /// Najde pravidlo podle kontaktId, IČO nebo klíčových slov v textu — podle textu jen tehdy,
    /// odpovídá-li mu právě jedno pravidlo.
    /// </summary>
    public static PravidloRozpoznaniDodavatele? NajitPravidlo(
        UcetniDatabaze db, int? kontaktId, string? dodavatelIco, string? textOcr)
    {
        ArgumentNullException.ThrowIfNull(db);

        if (kontaktId != null)
        {
            // AsNoTracking returns detached entities, so changes to the returned rule are not
            // saved by this context.
            var napojene = db.PravidlaRozpoznaniDodavatelu.AsNoTracking().FirstOrDefault(p => p.KontaktId == kontaktId.Value);
            if (napojene != null) return napojene;
        }

        var ico = NormalizovatIco(dodavatelIco);
        if (ico.Length > 0)
        {
            var podleIco = db.PravidlaRozpoznaniDodavatelu.AsNoTracking().FirstOrDefault(p => p.DodavatelIco == ico);
            if (podleIco != null) return podleIco;
        }

        // Matching by text loads every rule into memory and tests each one. Zero matches or two
        // and more fall through to null, so an ambiguous keyword never picks a supplier.
        if (!string.IsNullOrWhiteSpace(textOcr))
        {
            var vsechnaPravidla = db.PravidlaRozpoznaniDodavatelu.AsNoTracking().ToList();
            var shody = new List<PravidloRozpoznaniDodavatele>();
            foreach (var p in vsechnaPravidla)
                if (OdpovidaTextu(p, textOcr)) shody.Add(p);
            if (shody.Count == 1) return shody[0];
        }

        return null;
    }

    /// <summary>
    /// Aplikuje naučené pravidlo na konkrétní text PDF faktury. Co se v textu nenajde, zůstane null;
    /// chybějící splatnost se dopočte z obvyklého počtu dní splatnosti.
    /// </summary>
    public static VysledekPravidlaDodavatele AplikovatPravidlo(PravidloRozpoznaniDodavatele pravidlo, string textOcr)
    {
        ArgumentNullException.ThrowIfNull(pravidlo);

        // A missing pattern or empty text gives null through ZkusitRegex, but the stored defaults
        // such as PredkontaceId, payment form and description are still returned.
        var cisloDokladu = ZkusitRegex(textOcr, pravidlo.VzorCislaDokladu);
        var variabilniSymbol = ZkusitRegex(textOcr, pravidlo.VzorVariabilnihoSymbolu);
        var datumVystaveni = ZkusitDatum(textOcr, pravidlo.VzorDataVystaveni);
        var datumSplatnosti = ZkusitDatum(textOcr, pravidlo.VzorDataSplatnosti);
        // Only a due date that is not in the text gets filled: issue date plus the usual days,
        // using the same 0–180 range as when learning.
        if (datumSplatnosti == null && datumVystaveni != null && pravidlo.ObvyklaSplatnostDny is { } dny and >= 0 and <= 180)
            datumSplatnosti = datumVystaveni.Value.AddDays(dny);
        var celkemBezDph = ZkusitCastku(textOcr, pravidlo.VzorCastkyBezDph);
        var celkemSDph = ZkusitCastku(textOcr, pravidlo.VzorCastkyCelkem);

        return new VysledekPravidlaDodavatele(
            pravidlo,
            pravidlo.PredkontaceId,
            cisloDokladu,
            variabilniSymbol,
            datumVystaveni,
            datumSplatnosti,
            pravidlo.ObvyklaSplatnostDny,
            celkemBezDph,
            celkemSDph,
            pravidlo.ObvyklaFormaUhrady,
            pravidlo.ObvyklyPopis);
    }

    /// <summary>
    /// An IČO is tried only when it has at least 8 characters, and keywords shorter than 4 are
    /// skipped, so short fragments do not match almost every invoice; the first hit returns true.
    /// </summary>
    private static bool OdpovidaTextu(PravidloRozpoznaniDodavatele p, string text)
    {
        if (!string.IsNullOrWhiteSpace(p.DodavatelIco) && p.DodavatelIco.Length >= 8)
            if (text.Contains(p.DodavatelIco, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var slovo in (p.KlicovaSlovaDodavatele ?? string.Empty)
                     .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Where(s => s.Length >= 4))
        {
            if (text.Contains(slovo, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string SestavitKlicovaSlova(string? stavajici, string nazev, string ico)
    {
        // The set ignores case, so a name already stored in different casing is not added twice.
        var slova = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(stavajici))
            foreach (var s in stavajici.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (s.Length >= 4) slova.Add(s);
        if (ico.Length >= 8) slova.Add(ico);
        if (nazev.Length >= 4)
        {
            slova.Add(nazev);
            // Strips legal-form suffixes such as s.r.o., a.s., v.o.s. or k.s. and trims leftover
            // spaces, commas and dots, so a name printed without its legal form on the PDF can
            // still match.
            var samostatna = Regex.Replace(nazev, @"\b(s\.?\s*r\.?\s*o\.?|a\.?\s*s\.?|spol\.\s*s\s*r\.?\s*o\.?|v\.?\s*o\.?\s*s\.?|k\.?\s*s\.?)\b", "", RegexOptions.IgnoreCase).Trim(' ', ',', '.');
            if (samostatna.Length >= 4) slova.Add(samostatna);
        }
        // Joined with "; "; the readers split on ';' and trim each entry.
        return string.Join("; ", slova);
    }

    /// <summary>Odvodí regex, který umí v faktuře stejnou hodnotu znovu najít jako <paramref name="cilovaHodnota"/>.</summary>
    internal static string? OdvoditVzorTextoveHodnoty(string textOcr, string? cilovaHodnota, string hodnotaRegex)
    {
        var c = (cilovaHodnota ?? string.Empty).Trim();
        // Values of one character are not learned, since a label plus a single character would
        // match too easily.
        if (c.Length < 2) return null;
        return OdvoditVzorPodleTokenu(textOcr, new[] { c }, hodnotaRegex);
    }

    private static string? OdvoditVzorDatumu(string textOcr, DateTime? datum)
    {
        if (datum == null) return null;
        var d = datum.Value.Date;
        // These are the ways the date may be printed. The value regex passed on accepts any of
        // them, so the stored pattern finds other dates behind the same label.
        var varianty = new[]
        {
            d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            d.ToString("d.M.yyyy", CultureInfo.InvariantCulture),
            d.ToString("d. M. yyyy", CultureInfo.InvariantCulture),
            d.ToString("dd. MM. yyyy", CultureInfo.InvariantCulture),
            d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };
        return OdvoditVzorPodleTokenu(textOcr, varianty,
            @"\d{1,2}\.\s*\d{1,2}\.\s*\d{2,4}|\d{4}-\d{2}-\d{2}");
    }

    private static string? OdvoditVzorCastky(string textOcr, decimal? castka)
    {
        // Zero or negative amounts are not learned.
        if (castka == null || castka.Value <= 0) return null;
        var cz = CultureInfo.GetCultureInfo("cs-CZ");
        // For 1234.5 the variants are 1 234,50 with the culture's group separator, 1234,50,
        // 1234.50, and the grouped form with U+00A0 turned into a plain space. Distinct drops
        // repeats, such as amounts under 1000 where N2 and 0.00 agree.
        var varianty = new[]
        {
            castka.Value.ToString("N2", cz),
            castka.Value.ToString("0.00", cz),
            castka.Value.ToString("0.00", CultureInfo.InvariantCulture),
            castka.Value.ToString("N2", cz).Replace('\u00A0', ' '),
        };
        return OdvoditVzorPodleTokenu(textOcr, varianty.Distinct().ToArray(), @"[0-9][0-9 .\u00A0]*[,.][0-9]{2}");
    }

    private static string? OdvoditVzorPodleTokenu(string textOcr, IReadOnlyList<string> variantyHodnoty, string hodnotaRegex)
    {
        // Goes line by line and tries every variant on each line. The first candidate that passes
        // the check wins.
        foreach (var radek in textOcr.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var cilova in variantyHodnoty)
            {
                var idx = radek.IndexOf(cilova, StringComparison.OrdinalIgnoreCase);
                // A value at position 0 or 1 has no label before it to anchor the pattern.
                if (idx <= 1) continue;

                // Separators between the label and the value are dropped here and matched again in
                // the pattern by an optional [:#=\-–].
                var pred = radek[..idx].TrimEnd(' ', '\t', ':', '#', '=', '-', '–');
                if (pred.Length < 2) continue;
                if (pred.Length > 45) pred = pred[^45..].TrimStart();

                var syro = pred.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // Uses the last four words at most, escaped and joined by \s+, so a different
                // amount of whitespace still matches. From the line "Variabilní symbol: 123456"
                // the pattern becomes Variabilní\s+symbol\s*[:#=\-–]?\s*([0-9]{1,20}).
                var tokeny = syro.TakeLast(Math.Min(4, syro.Length)).Select(Regex.Escape).ToArray();
                var navesti = string.Join(@"\s+", tokeny);
                if (navesti.Length < 2) continue;

                var vzor = navesti + @"\s*[:#=\-–]?\s*(" + hodnotaRegex + ")";
                // Checks the candidate on the whole text: its first match must equal the target
                // once whitespace is removed and case is ignored. If the same label appears
                // earlier with a different value, the candidate is rejected.
                var najdena = ZkusitRegex(textOcr, vzor);
                if (najdena != null && NormalizovatPorovnani(najdena) == NormalizovatPorovnani(cilova))
                    return vzor;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes all whitespace, including U+00A0, and uppercases, so "1 234,50" and "1234,50"
    /// compare equal.
    /// </summary>
    private static string NormalizovatPorovnani(string s)
        => Regex.Replace(s.Trim(), @"[\s\u00A0]+", string.Empty).ToUpperInvariant();

    /// <summary>
    /// Returns the first capture group, trimmed. A pattern without a group, an invalid pattern
    /// (ArgumentException) or one that runs past RegexTimeout gives null instead of throwing, so
    /// one bad stored rule does not stop recognition.
    /// </summary>
    private static string? ZkusitRegex(string text, string? vzor)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(vzor)) return null;
        try
        {
            var shoda = Regex.Match(text, vzor, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
            return shoda.Success && shoda.Groups.Count > 1 ? shoda.Groups[1].Value.Trim() : null;
        }
        catch (RegexMatchTimeoutException) { return null; }
        catch (ArgumentException) { return null; }
    }

    private static DateTime? ZkusitDatum(string text, string? vzor)
    {
        var dt = ZkusitRegex(text, vzor);
        if (string.IsNullOrWhiteSpace(dt)) return null;
        // Whitespace is removed first, so a date printed with spaces after the dots parses with
        // the compact formats. Two-digit years are accepted. The culture-aware parse of the
        // original string is the last fallback.
        if (DateTime.TryParseExact(Regex.Replace(dt, @"\s+", string.Empty),
                ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd.MM.yy", "d.M.yy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var vysledek))
            return vysledek;
        return DateTime.TryParse(dt, CultureInfo.GetCultureInfo("cs-CZ"), DateTimeStyles.None, out vysledek) ? vysledek : null;
    }

    private static decimal? ZkusitCastku(string text, string? vzor)
    {
        var castka = ZkusitRegex(text, vzor);
        if (string.IsNullOrWhiteSpace(castka)) return null;
        var oddelena = Regex.Replace(castka, @"[\s\u00A0]+", string.Empty);
        // With a comma, dots count as thousands separators and the comma as the decimal mark:
        // "1.234,50" becomes 1234.50. Without a comma the dot stays the decimal mark: "1234.50"
        // stays as it is.
        oddelena = oddelena.Contains(',') ? oddelena.Replace(".", string.Empty).Replace(',', '.') : oddelena;
        return decimal.TryParse(oddelena, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : null;
    }
}
