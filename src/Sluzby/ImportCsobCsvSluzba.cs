/*
 * Reads a semicolon-delimited windows-1250 CSV statement. It checks the column header row and, for
 * each row, the account, date, amount, balance and CZK currency, then turns the rows into
 * PolozkaImportuBanky records. ImportovatPolozky first confirms that every year in the batch has
 * an agenda and is not locked. Then, inside one database transaction, it either matches each
 * movement to an existing bank document of the same day and direction or creates a new numbered
 * BankovniDoklad. Matched documents get missing data filled in. New documents are paired with an
 * issued or received invoice and synced to the cash journal. Symbols and accounts are compared
 * through normalization helpers that ignore leading zeros and spaces.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic.FileIO;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Importuje bankovní výpis ČSOB z CSV souboru (středník jako oddělovač, kódování windows-1250)
/// a uloží jeho položky jako BankovniDoklady. Příjmové pohyby se podle variabilního symbolu párují s vydanými
/// fakturami, výdajové s přijatými fakturami. Duplicitní pohyby (datum + částka + protiúčet + variabilní symbol)
/// se nenaimportují znovu, ale chybějící údaje z výpisu se doplní k existujícímu dokladu.
/// Nové pohyby se zapisují do peněžního deníku.
/// </summary>
public static class ImportCsobCsvSluzba
{
    /// <summary>
    /// Convenience overload that opens its own UcetniDatabaze, which is disposed when the import
    /// returns.
    /// </summary>
    public static VysledekImportuBanky ImportovatCsv(string cestaKSouboru)
    {
        using var db = new UcetniDatabaze();
        return ImportovatCsv(cestaKSouboru, db);
    }

    /// <summary>
    /// All rows are parsed into memory before ImportovatPolozky runs, so any validation error here
    /// throws before anything is written to the database.
    /// </summary>
    public static VysledekImportuBanky ImportovatCsv(string cestaKSouboru, UcetniDatabaze db)
    {
        if (!File.Exists(cestaKSouboru))
        {
            throw new FileNotFoundException("Soubor s bankovním výpisem nebyl nalezen.");
        }

        // Registration is needed on .NET for windows-1250 to be available from
        // Encoding.GetEncoding, because the base runtime ships only a few encodings.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        using var parser = new TextFieldParser(cestaKSouboru, Encoding.GetEncoding("windows-1250"))
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true
        };

        parser.SetDelimiters(";");
        // The first line is read and thrown away, so the column names must be on the second line.
        parser.ReadFields();
        var hlavicka = parser.ReadFields();   // druhý řádek obsahuje názvy sloupců
        // Keys are column positions and values are the expected names, compared trimmed and
        // case-insensitively. Positions not listed here are never validated.
        var ocekavaneSloupce = new Dictionary<int, string>
        {
            [0] = "číslo účtu",
            [1] = "datum zaúčtování",
            [2] = "částka",
            [3] = "měna",
            [4] = "zůstatek",
            [5] = "číslo protiúčtu",
            [6] = "kód banky protiúčtu",
            [7] = "jméno protistrany",
            [10] = "variabilní symbol",
            [15] = "zpráva"
        };
        // The length test runs first and short-circuits, so the lookup up to index 15 only happens
        // when at least 16 columns exist.
        if (hlavicka == null ||
            hlavicka.Length < 16 ||
            ocekavaneSloupce.Any(s => !string.Equals(hlavicka[s.Key].Trim(), s.Value, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Soubor nemá očekávanou hlavičku výpisu ČSOB se sloupcem zůstatek.");
        }

        var polozky = new List<PolozkaImportuBanky>();
        while (!parser.EndOfData)
        {
            // Captured before ReadFields so the error messages name the row that is about to be
            // parsed.
            var cisloRadku = parser.LineNumber;
            var radek = parser.ReadFields();
            if (radek == null)
            {
                continue;
            }

            // A single invalid row aborts the whole import. Column 2 is the signed movement amount
            // and column 4 is the bank balance after the movement, both parsed with Czech
            // formatting.
            if (radek.Length < 16 ||
                string.IsNullOrWhiteSpace(radek[0]) ||
                !DateTime.TryParse(radek[1], CultureInfo.GetCultureInfo("cs-CZ"), DateTimeStyles.None, out var datum) ||
                !ZkusitCastku(radek[2], out var castka) ||
                !ZkusitCastku(radek[4], out var zustatek))
            {
                throw new InvalidDataException($"Řádek {cisloRadku} neobsahuje platný účet, datum, částku nebo bankovní zůstatek. Import nebyl proveden.");
            }
            if (!string.Equals(radek[3].Trim(), "CZK", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Řádek {cisloRadku} není v měně CZK. Import nebyl proveden.");
            }

            var ucet = radek[0].Trim();
            var cislo = radek[5].Trim();
            var kodBanky = radek[6].Trim();
            var nazev = radek[7].Trim();
            var vs = radek[10].Trim();
            var zprava = radek[15].Trim();

            // A symbol that contains a dot and parses as a number is cut to its integer part, so
            // "1234.0" becomes "1234" and "1234.5" also becomes "1234".
            if (!string.IsNullOrEmpty(vs) && vs.Contains('.') && decimal.TryParse(vs, NumberStyles.Any, CultureInfo.InvariantCulture, out var vsFormule))
                vs = ((long)vsFormule).ToString();

            // For example, number "123" with bank code "4567" gives "123/4567", and an empty code
            // leaves only "123".
            var protiucet = string.IsNullOrEmpty(kodBanky) ? cislo : $"{cislo}/{kodBanky}";

            // The two nulls are the constant and specific symbols, which this CSV layout does not
            // provide.
            polozky.Add(new PolozkaImportuBanky(ucet, datum, castka, zustatek, protiucet, nazev, vs, null, null, zprava));
        }

        return ImportovatPolozky(polozky, db, "ČSOB (CSV)");
    }

    internal static VysledekImportuBanky ImportovatPolozky(
        IReadOnlyList<PolozkaImportuBanky> polozky, UcetniDatabaze db, string? rozpoznanyFormat = null)
    {
        // rozpoznanyFormat is only copied into the result; it does not affect processing.
        var vysledek = new VysledekImportuBanky { RozpoznanyFormat = rozpoznanyFormat };

        db.Inicializovat(false);

        // Every distinct year is checked before the transaction opens, so a batch that touches a
        // missing or locked year fails without changing anything.
        foreach (var rok in polozky.Select(r => r.Datum.Year).Distinct())
        {
            if (AgendaSluzba.NacistAgenduProRok(db, rok) == null || AgendaSluzba.JeRokUzamceny(db, rok))
            {
                throw new InvalidOperationException(
                    $"Import nelze provést: účetní rok {rok} není založen nebo je uzamčen. Import nebyl zahájen.");
            }
        }

        // Everything the batch writes shares this transaction. Intermediate SaveChanges calls are
        // rolled back if an exception leaves the method before Commit, because the transaction is
        // then disposed without being committed.
        using var transakce = db.Database.BeginTransaction();
        var vytvoreneDoklady = new HashSet<BankovniDoklad>();
        foreach (var polozka in polozky)
        {
            var ucet = polozka.Ucet.Trim();
            // A zero amount counts as Příjem. The stored amount is always positive and the
            // direction carries the sign, so -1500 becomes Výdaj with 1500.
            var smer = polozka.PodepsanaCastka >= 0 ? "Příjem" : "Výdaj";
            var absolutniCastka = Math.Abs(polozka.PodepsanaCastka);
            // Values are truncated before matching, so duplicates are compared in the same form in
            // which they are stored.
            var protiucet = Zkratit(polozka.Protiucet.Trim(), 50);
            var nazevProtiuctu = Zkratit(polozka.NazevProtistrany.Trim(), 150);
            // Matching uses the untruncated normalized symbol, while the stored symbol is that
            // same value truncated, so "00123" is saved as "123".
            var normVs = NormalizovatSymbol(polozka.VariabilniSymbol);
            var vs = Zkratit(normVs, 50);
            var konstantniSymbol = string.IsNullOrWhiteSpace(polozka.KonstantniSymbol) ? null : Zkratit(polozka.KonstantniSymbol.Trim(), 20);
            var specifickySymbol = string.IsNullOrWhiteSpace(polozka.SpecifickySymbol) ? null : Zkratit(polozka.SpecifickySymbol.Trim(), 20);
            var zpravaProPrijemce = Zkratit(polozka.Zprava.Trim(), 255);

            var normProtiucet = NormalizovatProtiucet(protiucet);

            // Only the filter on date and direction runs in the database. Every comparison that
            // uses the normalization helpers runs in memory on this list.
            var shodneSKandidaty = db.BankovniDoklady
                .Where(b => b.DatumUhrady.Date == polozka.Datum.Date && b.Smer == smer)
                .ToList()
                .Where(b => !vytvoreneDoklady.Contains(b))
                .ToList();
            // Candidates that point to a source through ZdrojovyDokladPreplatkuId are summed per
            // source id. A source whose own amount plus that sum equals the bank amount still
            // matches: a source of 800 with linked documents totalling 200 matches an imported
            // 1000.
            var souctyPreplatku = shodneSKandidaty
                .Where(b => b.ZdrojovyDokladPreplatkuId.HasValue)
                .GroupBy(b => b.ZdrojovyDokladPreplatkuId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Castka));
            // Documents that carry a ZdrojovyDokladPreplatkuId can never be matches themselves;
            // they only contribute to their source's total.
            var mozneShody = shodneSKandidaty
                .Where(b => !b.ZdrojovyDokladPreplatkuId.HasValue &&
                            (b.Castka == absolutniCastka ||
                             (souctyPreplatku.TryGetValue(b.Id, out var preplatek) && b.Castka + preplatek == absolutniCastka)))
                .ToList();

            // An exact match needs the same normalized counter-account and symbol, and two empty
            // values count as equal.
            var shody = mozneShody
                .Where(b =>
                    NormalizovatProtiucet(b.Protiucet) == normProtiucet &&
                    NormalizovatSymbol(b.VariabilniSymbol) == normVs)
                .ToList();

            // Fallback for stored documents that have no counter-account. It applies only when a
            // symbol exists, so a blank movement is never matched on its amount alone.
            if (shody.Count == 0 && !string.IsNullOrEmpty(normVs))
            {
                shody = mozneShody
                    .Where(b => string.IsNullOrWhiteSpace(b.Protiucet) && NormalizovatSymbol(b.VariabilniSymbol) == normVs)
                    .ToList();
            }

            // Every match counts as a skipped duplicate, even an ambiguous one, and no new
            // document is created for it.
            if (shody.Count > 0)
            {
                vysledek.PreskocenoDuplicit++;

                var existujici = shody[0];
                // The account may be confirmed or filled in only when the stored one is null, the
                // imported one is blank, or both are equal after normalization.
                var ucetLzeDoplnit = existujici.ImportovanyUcet == null ||
                                     string.IsNullOrWhiteSpace(ucet) ||
                                     string.Equals(NormalizovatProtiucet(existujici.ImportovanyUcet), NormalizovatProtiucet(ucet), StringComparison.OrdinalIgnoreCase);

                var souctObjekt = souctyPreplatku.ContainsKey(existujici.Id);
                // For a source with linked documents, the balance is taken from the first linked
                // document found in the database, and that lookup is not limited to the same day.
                var zustatekEx = souctObjekt
                    ? db.BankovniDoklady.FirstOrDefault(b => b.ZdrojovyDokladPreplatkuId == existujici.Id)?.ZustatekBankyPoPohybu
                    : existujici.ZustatekBankyPoPohybu;

                // When linked documents exist, this is always true. Otherwise the check fails only
                // when the stored balance is set and differs from the imported one, including when
                // the imported balance is null.
                var zustatekSouhlasi = zustatekEx == null ||
                                       (!souctObjekt && existujici.ZustatekBankyPoPohybu == null) ||
                                       souctObjekt ||
                                       zustatekEx == polozka.Zustatek;

                // Changes are made only for a single match that passes both checks; anything else
                // is counted as ambiguous and left untouched.
                if (shody.Count == 1 && ucetLzeDoplnit && zustatekSouhlasi)
                {
                    if (!souctObjekt && polozka.Zustatek.HasValue && existujici.ZustatekBankyPoPohybu == null)
                    {
                        vysledek.DoplnenoZustatku++;
                        existujici.ZustatekBankyPoPohybu = polozka.Zustatek;
                    }

                    if (!string.IsNullOrWhiteSpace(ucet) && string.IsNullOrWhiteSpace(existujici.ImportovanyUcet))
                    {
                        existujici.ImportovanyUcet = ucet;
                    }

                    if (!string.IsNullOrWhiteSpace(protiucet) && string.IsNullOrWhiteSpace(existujici.Protiucet))
                    {
                        existujici.Protiucet = protiucet;
                    }

                    // Both matching paths require the normalized symbols to be equal, so this only
                    // rewrites the stored format, for example from "00123" to "123".
                    if (!string.IsNullOrEmpty(vs) && !string.Equals(existujici.VariabilniSymbol, vs, StringComparison.Ordinal))
                    {
                        existujici.VariabilniSymbol = vs;
                    }

                    // The flag is set even when no other field changed.
                    existujici.JeOverenyImportem = true;

                    // Pairing is tried only for a document that is not yet linked to an invoice, a
                    // predkontace or a cash document, and that has a symbol and a positive amount.
                    var potrebujePridelitPolozku =
                        !existujici.VydanaFakturaId.HasValue
                        && !existujici.PrijataFakturaId.HasValue
                        && !existujici.PredkontaceId.HasValue
                        && !existujici.PokladniDokladId.HasValue
                        && !string.IsNullOrWhiteSpace(existujici.VariabilniSymbol)
                        && existujici.Castka > 0;

                    // Income is paired with issued invoices and expenses through the
                    // received-invoice service. The journal is synced only when pairing succeeds.
                    if (potrebujePridelitPolozku &&
                        (existujici.Smer == "Příjem" ? SparovatVydanouFakturu(db, existujici) : SparovaniUhradPrijateFakturySluzba.AutomatickySparovatBankovniDoklad(db, existujici)))
                    {
                        vysledek.SparovanoSFakturami++;
                        PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, existujici);
                    }

                    db.SaveChanges();
                }
                else
                {
                    vysledek.NejednoznacnychShod++;
                }
                continue;
            }

            // Default series are created for the year if needed, but an active bank-document
            // series must still exist.
            CiselneRadySluzba.ZajistitVychoziRady(db, polozka.Datum.Year);
            if (!db.CiselneRady.Any(r =>
                    r.UcetniRok == polozka.Datum.Year &&
                    r.Agenda == "BankovniDoklad" &&
                    r.Aktivni))
            {
                throw new InvalidOperationException(
                    $"Pro účetní rok {polozka.Datum.Year} není aktivní číselná řada bankovních dokladů. Import nebyl proveden.");
            }

            string cisloDokladu;
            // A drawn number is discarded if any bank document in any year already uses it, and
            // the next one is drawn.
            do
            {
                cisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, "BankovniDoklad", polozka.Datum.Year);
            }
            while (db.BankovniDoklady.Any(b => b.CisloDokladu == cisloDokladu));

            var doklad = new BankovniDoklad
            {
                UcetniRok = polozka.Datum.Year,
                CisloDokladu = cisloDokladu,
                DatumUhrady = polozka.Datum,
                Smer = smer,
                Castka = absolutniCastka,
                Protiucet = protiucet,
                NazevProtiuctu = nazevProtiuctu,
                VariabilniSymbol = vs,
                KonstantniSymbol = konstantniSymbol,
                SpecifickySymbol = specifickySymbol,
                ZpravaProPrijemce = zpravaProPrijemce,
                ZustatekBankyPoPohybu = polozka.Zustatek,
                ImportovanyUcet = string.IsNullOrWhiteSpace(ucet) ? null : ucet,
                JeOverenyImportem = true
            };

            // Pairing runs before the first save. As a result, the database queries for
            // already-linked documents in SparovatVydanouFakturu do not yet include this document.
            db.BankovniDoklady.Add(doklad);
            vytvoreneDoklady.Add(doklad);

            if (smer == "Příjem" ? SparovatVydanouFakturu(db, doklad) : SparovaniUhradPrijateFakturySluzba.AutomatickySparovatBankovniDoklad(db, doklad))
            {
                vysledek.SparovanoSFakturami++;
            }

            // The document is saved before SynchronizovatBankovniDoklad runs, and the journal
            // changes are then saved separately.
            db.SaveChanges();
            PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, doklad);
            db.SaveChanges();

            vysledek.ImportovanoPohybu++;
        }

        // Saves anything still pending, then commits, which makes the whole batch permanent at
        // once.
        db.SaveChanges();
        transakce.Commit();

        return vysledek;
    }

    private static string Zkratit(string text, int maxDelka)
    {
        // Cuts the text to maxDelka UTF-16 characters; shorter text is returned unchanged.
        return text.Length <= maxDelka ? text : text[..maxDelka];
    }

    /// <summary>
    /// Blank input becomes "". A symbol made only of ASCII digits loses its leading zeros, so
    /// "00420" becomes "420" and "000" becomes "". Any other symbol is returned trimmed, with its
    /// case kept.
    /// </summary>
    internal static string NormalizovatSymbol(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return string.Empty;
        }

        var t = symbol.Trim();

        if (!t.All(char.IsAsciiDigit))
        {
            return t;
        }

        return t.TrimStart('0');
    }

    /// <summary>
    /// Removes spaces and strips leading zeros from the prefix and the base number, but keeps the
    /// bank code as written. For example, "000019-0001234567/1234" becomes "19-1234567/1234", and a
    /// prefix of only zeros is dropped entirely.
    /// </summary>
    internal static string NormalizovatProtiucet(string? ucet)
    {
        if (string.IsNullOrWhiteSpace(ucet))
        {
            return string.Empty;
        }

        var celek = ucet.Trim().Replace(" ", "");
        var indexLomitka = celek.IndexOf('/');

        // Without a slash, the whole string is treated as one part, so "0012-345" becomes "12-345"
        // and the zeros after the dash stay.
        if (indexLomitka < 0)
        {
            return NormalizovatCastUctu(celek);
        }

        var casti = celek[..indexLomitka];
        var kod = celek[(indexLomitka + 1)..];
        var indexPomlcky = casti.IndexOf('-');

        if (indexPomlcky >= 0)
        {
            var predpona = NormalizovatCastUctu(casti[..indexPomlcky]);
            var zakladni = NormalizovatCastUctu(casti[(indexPomlcky + 1)..]);

            return string.IsNullOrEmpty(predpona)
                ? $"{zakladni}/{kod}"
                : $"{predpona}-{zakladni}/{kod}";
        }

        return NormalizovatCastUctu(casti) + "/" + kod;
    }

    private static string NormalizovatCastUctu(string cast)
    {
        var t = cast.TrimStart('0');
        return t.Length == 0 ? string.Empty : t;
    }

    private static bool ZkusitCastku(string text, out decimal hodnota)
    {
        // Removes ordinary and non-breaking spaces used as thousand separators, then parses with
        // the Czech decimal comma and an optional leading sign, so "-1 234,50" gives -1234.50.
        return decimal.TryParse(
            text.Replace(" ", "").Replace("\u00A0", ""),
            NumberStyles.Number,
            CultureInfo.GetCultureInfo("cs-CZ"),
            out hodnota);
    }

    /// <summary>
    /// Returns true only when the document was actually linked to an invoice. The guards repeat the
    /// conditions checked by the callers, so the method also holds up when called on its own.
    /// </summary>
    private static bool SparovatVydanouFakturu(UcetniDatabaze db, BankovniDoklad bankDoklad)
    {
        if (bankDoklad.Smer != "Příjem"
            || bankDoklad.VydanaFakturaId.HasValue
            || bankDoklad.PrijataFakturaId.HasValue
            || bankDoklad.PokladniDokladId.HasValue
            || string.IsNullOrWhiteSpace(bankDoklad.VariabilniSymbol)
            || bankDoklad.Castka <= 0)
        {
            return false;
        }

        var symbol = NormalizovatSymbol(bankDoklad.VariabilniSymbol);
        if (string.IsNullOrEmpty(symbol))
        {
            return false;
        }

        // Templates, empty symbols and fully paid invoices are filtered out in the database. The
        // symbol is then compared in memory through NormalizovatSymbol.
        var shodneKandidaty = db.VydaneFaktury
            .Where(f => !f.JeVzor && f.VariabilniSymbol != "" && f.UhrazenoCelkem < f.CelkemSDph)
            .ToList()
            .Where(f => NormalizovatSymbol(f.VariabilniSymbol) == symbol)
            .ToList();

        // When several invoices share the symbol, only those whose unpaid remainder equals the
        // amount exactly are kept. A single candidate is kept even if the amount differs and is
        // checked against the remainder later.
        if (shodneKandidaty.Count > 1)
        {
            shodneKandidaty = shodneKandidaty
                .Where(f => f.CelkemSDph - f.UhrazenoCelkem == bankDoklad.Castka)
                .ToList();
        }

        if (shodneKandidaty.Count != 1)
        {
            return false;
        }

        var faktura = shodneKandidaty[0];
        // Invoices without a predkontace are never paired, because their predkontace is copied
        // onto the bank document.
        if (!faktura.PredkontaceId.HasValue)
        {
            return false;
        }

        var navazaneDoklady = db.BankovniDoklady
            .Where(b => b.VydanaFakturaId == faktura.Id && b.Smer == "Příjem")
            .ToList();
        var navazanePokladniDoklady = db.PokladniDoklady
            .Where(p => p.VydanaFakturaId == faktura.Id && p.Smer == "Příjem")
            .ToList();

        // If the income already linked through bank and cash documents exceeds the recorded
        // UhrazenoCelkem, the invoice is left alone.
        if (navazaneDoklady.Sum(b => b.Castka) + navazanePokladniDoklady.Sum(p => p.Castka) > faktura.UhrazenoCelkem)
        {
            return false;
        }

        var puvodniUhrazeno = faktura.UhrazenoCelkem;
        var zbyva = faktura.CelkemSDph - puvodniUhrazeno;
        // Partial payments are allowed but overpayments are not. With a total of 10000 and 4000
        // already paid, a payment of up to 6000 pairs, while 6500 does not.
        if (bankDoklad.Castka > zbyva)
        {
            return false;
        }

        bankDoklad.KontaktId = faktura.KontaktId;
        bankDoklad.PredkontaceId = faktura.PredkontaceId;
        bankDoklad.VydanaFakturaId = faktura.Id;
        faktura.UhrazenoCelkem = puvodniUhrazeno + bankDoklad.Castka;
        // On full payment, the payment date becomes the latest date among the linked bank and cash
        // documents and this one. A partial payment clears the date.
        if (faktura.UhrazenoCelkem >= faktura.CelkemSDph)
        {
            faktura.DatumUhrady = navazaneDoklady
                .Select(b => b.DatumUhrady)
                .Concat(navazanePokladniDoklady.Select(p => p.DatumUhrady))
                .Append(bankDoklad.DatumUhrady)
                .Max();
        }
        else
        {
            faktura.DatumUhrady = null;
        }
        return true;
    }
}
