/*
 * Reads an XML bank statement file, detects from its root element whether it is a FINSTA or a
 * CAMT.053 document, and turns each movement into a PolozkaImportuBanky that is passed, with a
 * source label, to ImportCsobCsvSluzba.ImportovatPolozky. Both parsers walk statements and
 * movements in document order, reject non-CZK amounts, derive a signed amount from a credit/debit
 * indicator, pick a booking date, keep a running balance, and resolve the counterparty account,
 * name, symbols and message through shared helpers. Element lookups match local names
 * case-insensitively and ignore namespaces. Every validation failure throws InvalidDataException
 * while the list is still being built, so no partial list reaches the import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Import bankovních výpisů ve formátu XML (ČSOB FINSTA a ISO 20022 CAMT.053)
/// prostřednictvím stávajícího importního rozhraní pro bankovní výpisy.
/// </summary>
public static partial class ImportBankovniXmlSluzba
{
    // Maximální akceptovaný počet znaků dokumentu. Chrání před vyčerpáním
    // paměti při parsování neověřeného XML importu.
    private const long MaxZnakuXml = 20_000_000L;

    /// <summary>
    /// ZkusitDatum tries these in order with the invariant culture; the K suffix accepts either Z
    /// or a numeric offset, and fractional seconds may have up to three digits. Anything else falls
    /// through to the looser parses.
    /// </summary>
    private static readonly string[] FormatyDatumu =
    [
        "dd.MM.yyyy",
        "d.M.yyyy",
        "yyyy-MM-dd",
        "dd.MM.yyyy HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ssK",
        "yyyy-MM-ddTHH:mm:ss.fK",
        "yyyy-MM-ddTHH:mm:ss.ffK",
        "yyyy-MM-ddTHH:mm:ss.fffK"
    ];

    /// <summary>
    /// Načte XML bankovní výpis a uloží jeho položky pomocí rozhraní
    /// <see cref="ImportCsobCsvSluzba.ImportovatPolozky"/>.
    /// </summary>
    public static VysledekImportuBanky ImportovatXml(string cestaKSouboru)
    {
        // This overload owns the database context and disposes it once the import returns or
        // throws.
        using var db = new UcetniDatabaze();
        return ImportovatXml(cestaKSouboru, db);
    }

    /// <inheritdoc cref="ImportovatXml(string)"/>
    public static VysledekImportuBanky ImportovatXml(string cestaKSouboru, UcetniDatabaze db)
    {
        // Checked first so that a missing path gives FileNotFoundException rather than an XML
        // error.
        if (!File.Exists(cestaKSouboru))
            throw new FileNotFoundException("Soubor s bankovním výpisem nebyl nalezen.");

        // Podpora kódových stránek (např. Windows-1250).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        XDocument dokument;
        try
        {
            // With DTDs prohibited, any DOCTYPE raises an XmlException, and the null resolver
            // means no external resources are fetched. A document longer than MaxZnakuXml
            // characters also raises an XmlException, which is reported below as invalid data.
            var nastaveni = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxZnakuXml
            };
            // The reader opens the file itself, so it honours the encoding named in the XML
            // declaration. This is why the code-page provider has to be registered beforehand.
            using var cteni = XmlReader.Create(cestaKSouboru, nastaveni);
            dokument = XDocument.Load(cteni);
        }
        catch (XmlException ex)
        {
            // Wrapping the exception means callers only have to handle InvalidDataException for
            // malformed content, with the parser message kept in the text.
            throw new InvalidDataException("Soubor není platný XML dokument: " + ex.Message, ex);
        }

        var koren = dokument.Root ?? throw new InvalidDataException("Soubor neobsahuje platný XML dokument.");

        List<PolozkaImportuBanky> polozky;
        // FINSTA is recognised by the root name alone. Any other root must pass JeCamt053, or the
        // file is rejected with a message that names the root element.
        if (JeNazev(koren, "FINSTA"))
        {
            polozky = NactiFinsta(koren);
            return ImportCsobCsvSluzba.ImportovatPolozky(polozky, db, "ČSOB FINSTA (XML)");
        }

        if (JeCamt053(koren))
        {
            polozky = NactiCamt053(koren);
            return ImportCsobCsvSluzba.ImportovatPolozky(polozky, db, "ISO 20022 CAMT.053 (XML)");
        }

        throw new InvalidDataException(
            $"Nepodporovaný formát XML bankovního výpisu (kořenový element '{koren.Name.LocalName}'). " +
            "Podporované formáty jsou ČSOB FINSTA (<FINSTA>) a ISO 20022 CAMT.053 (<Document><BkToCstmrStmt>).");
    }

    #region Rozpoznání formátu

    /// <summary>
    /// A Document root qualifies if its namespace contains camt.053 or it has a direct
    /// BkToCstmrStmt child. A root that matches only through its namespace but lacks that child is
    /// still rejected later in NactiCamt053.
    /// </summary>
    private static bool JeCamt053(XElement koren) =>
        JeNazev(koren, "Document")
        && (koren.Name.NamespaceName.Contains("camt.053", StringComparison.OrdinalIgnoreCase)
            || Potomek(koren, "BkToCstmrStmt") is not null);

    #endregion

    #region Parsování FINSTA

    /// <summary>
    /// Only FINSTA03 elements directly under the root and FINSTA05 elements directly under each
    /// statement are read. Each statement supplies the account and the opening value of the running
    /// balance for its movements.
    /// </summary>
    private static List<PolozkaImportuBanky> NactiFinsta(XElement koren)
    {
        var vypisy = koren.Elements().Where(e => JeNazev(e, "FINSTA03")).ToList();
        if (vypisy.Count == 0)
            throw new InvalidDataException("Soubor FINSTA neobsahuje žádný výpis (<FINSTA03>).");

        var polozky = new List<PolozkaImportuBanky>();
        // The counter is shared across all statements, so an error message gives the movement's
        // position in the whole file rather than within its statement.
        int cisloPohybu = 0;

        foreach (var vypis in vypisy)
        {
            // Číslo účtu se přebírá z <S25_CISLO_UCTU> beze změny.
            string ucet = Hodnota(vypis, "S25_CISLO_UCTU") ?? string.Empty;
            // A missing account in any statement aborts the whole file, even when earlier
            // statements were fine, because nothing has been returned yet.
            if (string.IsNullOrWhiteSpace(ucet))
                throw new InvalidDataException("Výpis FINSTA neobsahuje číslo účtu (<S25_CISLO_UCTU>). Import nebyl proveden.");

            string? menaVypisu = Hodnota(vypis, "S60_MENA");
            // The statement-level signed amount seeds the running balance. If it is missing or
            // unparseable, the balance stays null until some movement carries its own ACC_BAL.
            decimal? zustatek = ParsovatPodepsanouCastkuFinsta(Hodnota(vypis, "S60_CASTKA"), Hodnota(vypis, "S60_CD_INDIK"));

            foreach (var pohyb in vypis.Elements().Where(e => JeNazev(e, "FINSTA05")))
            {
                cisloPohybu++;

                // The movement's currency overrides the statement's. If neither is present, the
                // empty string fails the CZK check, so the currency has to be stated somewhere.
                string mena = Hodnota(pohyb, "S61_MENA") ?? menaVypisu ?? string.Empty;
                if (!string.Equals(mena, "CZK", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Pohyb #{cisloPohybu} ve výpisu FINSTA není v měně CZK ({mena}). Import nebyl proveden.");

                // Rozhodující je datum <DPROCD>, jinak <S61_DATUM>.
                if (!ZkusitDatum(Hodnota(pohyb, "DPROCD") ?? Hodnota(pohyb, "S61_DATUM"), out var datum))
                    throw new InvalidDataException($"Pohyb #{cisloPohybu} ve výpisu FINSTA neobsahuje platné datum zaúčtování. Import nebyl proveden.");

                // The throwing fallback guarantees that castka has a value for every later use of
                // castka.Value.
                decimal? castka = ParsovatPodepsanouCastkuFinsta(Hodnota(pohyb, "S61_CASTKA"), Hodnota(pohyb, "S61_CD_INDIK"))
                                  ?? throw new InvalidDataException($"Pohyb #{cisloPohybu} ve výpisu FINSTA neobsahuje platnou částku. Import nebyl proveden.");

                // Bez zůstatku u pohybu se průběžný zůstatek dopočítá jako součet.
                decimal? zustatekPohybu = ParsovatPodepsanouCastkuFinsta(Hodnota(pohyb, "ACC_BAL"), Hodnota(pohyb, "S62M_CD_INDIK"));
                // A balance reported by the bank resets the running value. Example: a seed of 1000
                // and a movement of -200 without ACC_BAL give 800; a next movement with ACC_BAL
                // 750 gives 750, and later movements continue from 750.
                if (zustatekPohybu is not null)
                    zustatek = zustatekPohybu;
                else if (zustatek is not null)
                    zustatek += castka.Value;

                // The account is combined with the bank code as number/code. The result is empty
                // when there is no number, and the code is not appended when the number already
                // contains a slash.
                string? protiucet = SestavitProtiucet(Hodnota(pohyb, "PART_ACCNO"), Hodnota(pohyb, "PART_BANK_ID"));
                string nazev = Hodnota(pohyb, "PART_ACC_ID") ?? string.Empty;

                // The first non-zero of our own and the partner's variable symbol is taken and
                // then normalised by the shared bank service. Constant and specific symbols are
                // stored as found, apart from trimming.
                string? vs = ImportCsobCsvSluzba.NormalizovatSymbol(VybratNenulovySymbol(Hodnota(pohyb, "S86_VARSYMOUR"), Hodnota(pohyb, "S86_VARSYMPAR")));
                string? ks = VybratNenulovySymbol(Hodnota(pohyb, "S86_KONSTSYM"));
                string? ss = VybratNenulovySymbol(Hodnota(pohyb, "S86_SPECSYMOUR"), Hodnota(pohyb, "S86_SPECSYMPAR"));

                string zprava = SestavitZpravuFinsta(pohyb);

                polozky.Add(new PolozkaImportuBanky(ucet, datum, castka.Value, zustatek, protiucet, nazev, vs, ks, ss, zprava));
            }
        }

        return polozky;
    }

    #endregion

    #region Parsování CAMT.053

    /// <summary>
    /// CAMT.053 is read as Stmt elements directly under BkToCstmrStmt, and Ntry elements directly
    /// under each Stmt. Each statement's entries are checked against its closing balance once they
    /// have all been read.
    /// </summary>
    private static List<PolozkaImportuBanky> NactiCamt053(XElement koren)
    {
        var bkToCustmrStmt = Potomek(koren, "BkToCstmrStmt")
                             ?? throw new InvalidDataException("Soubor CAMT.053 neobsahuje element <BkToCstmrStmt>.");

        var vypisy = bkToCustmrStmt.Elements().Where(e => JeNazev(e, "Stmt")).ToList();
        if (vypisy.Count == 0)
            throw new InvalidDataException("Soubor CAMT.053 neobsahuje žádný výpis (<Stmt>).");

        var polozky = new List<PolozkaImportuBanky>();
        int cisloPohybu = 0;

        foreach (var vypis in vypisy)
        {
            // Český IBAN z <Acct><Id><IBAN> se převede na domácí formát.
            // Ostatní IBANy se zachovají doslova.
            var acct = Potomek(vypis, "Acct");
            // For a Czech IBAN this yields prefix-number/bank. For another IBAN it yields the
            // compacted IBAN, and otherwise Othr/Id with the servicer's bank id.
            string ucet = ZiskatUcetCamt(acct);
            if (string.IsNullOrWhiteSpace(ucet))
                throw new InvalidDataException("Výpis CAMT.053 neobsahuje číslo účtu (<Acct><Id>). Import nebyl proveden.");

            // The account currency is used only for entries whose Amt element has no Ccy
            // attribute.
            string? menaUctu = Hodnota(acct, "Ccy");

            // Počáteční zůstatek: opening booked (OPBD), jinak předchozí
            // uzavřený (PRCD); konečný zůstatek: closing booked (CLBD).
            decimal? zustatek = ZiskatZustatekCamt(vypis, "OPBD", "PRCD");
            // zustatek keeps the opening value for the final check, while zustatekPrubezny is
            // advanced by each booked entry.
            decimal? zustatekZaz = ZiskatZustatekCamt(vypis, "CLBD");
            decimal? zustatekPrubezny = zustatek;

            foreach (var ntry in vypis.Elements().Where(e => JeNazev(e, "Ntry")))
            {
                // Pouze zaúčtované pohyby (BOOK) nebo pohyby bez uvedeného stavu.
                string? sts = Hodnota(Potomek(ntry, "Sts"), "Cd") ?? Hodnota(ntry, "Sts");
                // The status is read from Sts/Cd or, failing that, from the text of Sts itself.
                // Entries with any other status, such as PDNG, are skipped before the counter is
                // incremented and never enter the running balance or the closing check.
                if (!string.IsNullOrWhiteSpace(sts) && !string.Equals(sts, "BOOK", StringComparison.OrdinalIgnoreCase))
                    continue;

                cisloPohybu++;

                var amt = Potomek(ntry, "Amt");
                // The Ccy attribute on the entry amount takes precedence over the account
                // currency.
                string? mena = amt?.Attribute("Ccy")?.Value?.Trim() ?? menaUctu ?? string.Empty;
                if (!string.Equals(mena, "CZK", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Pohyb #{cisloPohybu} ve výpisu CAMT.053 není v měně CZK ({mena}). Import nebyl proveden.");

                // Unlike FINSTA, a missing or unrecognised CdtDbtInd is an error here, because
                // ParsovatPodepsanouCastkuCamt returns null in that case.
                decimal? castka = ParsovatPodepsanouCastkuCamt(amt?.Value, Hodnota(ntry, "CdtDbtInd"))
                                  ?? throw new InvalidDataException($"Pohyb #{cisloPohybu} ve výpisu CAMT.053 neobsahuje platnou částku nebo směr (CRDT/DBIT). Import nebyl proveden.");

                // Účetní datum (BookgDt), jinak datum valuty (ValDt).
                if (!ZkusitDatum(ZiskatDatumCamt(Potomek(ntry, "BookgDt")) ?? ZiskatDatumCamt(Potomek(ntry, "ValDt")), out var datum))
                    throw new InvalidDataException($"Pohyb #{cisloPohybu} ve výpisu CAMT.053 neobsahuje platné datum zaúčtování. Import nebyl proveden.");

                // Zůstatek po pohybu se dopočítá z počátečního zůstatku.
                decimal? zustatekPohybu = null;
                // Without an opening or previous balance, every entry gets a null balance and the
                // closing check below is skipped.
                if (zustatekPrubezny is not null)
                {
                    zustatekPrubezny += castka.Value;
                    zustatekPohybu = zustatekPrubezny;
                }

                // Only the first TxDtls of the first NtryDtls is read. Potomek passes null
                // through, so each missing level simply yields null further down.
                var txDtls = Potomek(Potomek(ntry, "NtryDtls"), "TxDtls");

                // Kladná částka = protistranou je příkazce, záporná = příjemce.
                bool kredit = castka.Value >= 0;
                // A zero amount counts as a credit here, so its counterparty is taken from the
                // debtor side.
                var rltdPties = Potomek(txDtls, "RltdPties");
                var rltdAgts = Potomek(txDtls, "RltdAgts");
                var strana = Potomek(rltdPties, kredit ? "Dbtr" : "Cdtr");
                var straneUcet = Potomek(rltdPties, kredit ? "DbtrAcct" : "CdtrAcct");
                var stranaBanka = Potomek(rltdAgts, kredit ? "DbtrAgt" : "CdtrAgt");

                // The name is taken from the party's Nm, then from its nested Pty/Nm, then from
                // the account's Nm, and the empty string when none is present.
                string nazev = Hodnota(strana, "Nm")
                               ?? Hodnota(Potomek(strana, "Pty"), "Nm")
                               ?? Hodnota(straneUcet, "Nm")
                               ?? string.Empty;

                string? protiucet = ZiskatProtiucetCamt(straneUcet, stranaBanka);

                // The symbols come from the structured remittance blocks and the references of the
                // same TxDtls. When it is missing, all three are null.
                var (vs, ks, ss) = ZiskatSymbolyCamt(txDtls);

                string zprava = ZiskatZpravuCamt(ntry, txDtls);

                // As in FINSTA, only the variable symbol is normalised.
                polozky.Add(new PolozkaImportuBanky(
                    ucet,
                    datum,
                    castka.Value,
                    zustatekPohybu,
                    protiucet,
                    nazev,
                    ImportCsobCsvSluzba.NormalizovatSymbol(vs),
                    ks,
                    ss,
                    zprava));
            }

            // Pokud je k dispozici počáteční i konečný zůstatek, musí součet pohybů
            // dosáhnout přesně konečného zůstatku. Neshoda signalizuje neúplný
            // XML soubor a import se neprovede.
            if (zustatek is not null && zustatekZaz is not null && zustatekPrubezny != zustatekZaz)
            {
                // The comparison is exact in decimal. Example: an opening balance of 1000 with
                // entries +500 and -300 gives 1200, so a closing balance of 1200 passes and 1250
                // throws.
                throw new InvalidDataException(
                    $"Součet pohybů ve výpisu CAMT.053 ({zustatekPrubezny:N2} Kč) neodpovídá konečnému zůstatku ({zustatekZaz:N2} Kč). Import nebyl proveden.");
            }
        }

        return polozky;
    }

    #endregion

    #region Poznámka, symboly a účty

    /// <summary>
    /// The six fields are read in a fixed order, and blanks and case-insensitive repeats are
    /// skipped. Example: PART_ID1_1 "ABC" and PART_MSG_1 "abc" produce just "ABC".
    /// </summary>
    private static string SestavitZpravuFinsta(XElement pohyb)
    {
        string[] casti = ["PART_ID1_1", "PART_ID1_2", "PART_ID2_1", "PART_ID2_2", "PART_MSG_1", "PART_MSG_2"];

        var hodnoty = new List<string>();
        foreach (var nazev in casti)
        {
            string? hodnota = Hodnota(pohyb, nazev);
            if (!string.IsNullOrWhiteSpace(hodnota)
                && !hodnoty.Contains(hodnota, StringComparer.OrdinalIgnoreCase))
            {
                hodnoty.Add(hodnota);
            }
        }

        if (hodnoty.Count > 0)
            return string.Join(" ", hodnoty);

        // Záloha pro pohyby bez identifikátorů a zpráv – popis pohybu
        // a případně poznámka (REMARK).
        string? popis = Hodnota(pohyb, "S61_POST_NAR");
        // A lone "-" is treated as an empty placeholder, both here and for REMARK.
        if (!string.IsNullOrWhiteSpace(popis) && popis != "-")
            return popis;

        string? remark = Hodnota(pohyb, "REMARK");
        return string.IsNullOrWhiteSpace(remark) || remark == "-" ? string.Empty : remark;
    }

    /// <summary>
    /// All non-blank Ustrd lines are joined with spaces. If there are none, the fallback is
    /// AddtlTxInf, then AddtlNtryInf, then the empty string.
    /// </summary>
    private static string ZiskatZpravuCamt(XElement ntry, XElement? txDtls)
    {
        var rmtInf = Potomek(txDtls, "RmtInf");
        if (rmtInf is not null)
        {
            var casti = rmtInf.Elements()
                .Where(e => JeNazev(e, "Ustrd"))
                .Select(e => e.Value.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            if (casti.Count > 0)
                return string.Join(" ", casti);
        }

        return Hodnota(txDtls, "AddtlTxInf") ?? Hodnota(ntry, "AddtlNtryInf") ?? string.Empty;
    }

    /// <summary>
    /// The pattern matches a slash, the type in any case, an optional colon and a run of letters or
    /// digits. Example: "/VS123456/SS77" gives VS 123456 and SS 77, because each value stops at the
    /// next slash.
    /// </summary>
    [GeneratedRegex(@"/(?<typ>VS|KS|SS):?(?<hodnota>[A-Za-z0-9]+)", RegexOptions.IgnoreCase)]
    private static partial Regex SymbolyRegex();

    /// <summary>CAMT.053: symboly se hledají v <c>&lt;RmtInf&gt;&lt;Strd&gt;</c> a v <c>&lt;Refs&gt;</c>.</summary>
    private static (string? vs, string? ks, string? ss) ZiskatSymbolyCamt(XElement? txDtls)
    {
        if (txDtls is null)
            return (null, null, null);

        string? vs = null;
        string? ks = null;
        string? ss = null;

        // For each symbol, the first non-zero value found wins, and later sources cannot overwrite
        // it. A text that starts with a prefix is taken whole after the prefix (for example "VS:
        // 0012345" gives "0012345") and is not scanned with the pattern.
        void Zpracovat(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            string t = text.Trim();

            // Celý text je samotná hodnota s prefixem (typické u <Ref>/<CdtrRefInf>).
            if (t.StartsWith("VS:", StringComparison.OrdinalIgnoreCase))
            {
                if (vs is null) vs = VybratNenulovySymbol(t.Substring(3));
                return;
            }
            if (t.StartsWith("KS:", StringComparison.OrdinalIgnoreCase))
            {
                if (ks is null) ks = VybratNenulovySymbol(t.Substring(3));
                return;
            }
            if (t.StartsWith("SS:", StringComparison.OrdinalIgnoreCase))
            {
                if (ss is null) ss = VybratNenulovySymbol(t.Substring(3));
                return;
            }

            // Běžný text – symboly ve tvaru /VS…, /KS…, /SS….
            foreach (Match shoda in SymbolyRegex().Matches(t))
            {
                // The pattern ignores case, so the type is upper-cased to reach the switch cases.
                // An all-zero value leaves the symbol null, so a later source can still fill it.
                string typ = shoda.Groups["typ"].Value.ToUpperInvariant();
                string hodnota = shoda.Groups["hodnota"].Value;

                switch (typ)
                {
                    case "VS" when vs is null:
                        vs = VybratNenulovySymbol(hodnota);
                        break;
                    case "KS" when ks is null:
                        ks = VybratNenulovySymbol(hodnota);
                        break;
                    case "SS" when ss is null:
                        ss = VybratNenulovySymbol(hodnota);
                        break;
                }
            }
        }

        // Sources are searched in priority order: each Strd block's CdtrRefInf/Ref and then its
        // AddtlRmtInf texts, followed by EndToEndId, InstrId and PmtInfId from Refs.
        var rmtInf = Potomek(txDtls, "RmtInf");
        if (rmtInf is not null)
        {
            // Prohledají se všechny bloky <Strd>: <CdtrRefInf><Ref> i <AddtlRmtInf>.
            foreach (var strd in rmtInf.Elements().Where(e => JeNazev(e, "Strd")))
            {
                var cdtrRefInf = Potomek(strd, "CdtrRefInf");
                Zpracovat(Hodnota(cdtrRefInf, "Ref"));

                foreach (var addtl in strd.Elements().Where(e => JeNazev(e, "AddtlRmtInf")))
                    Zpracovat(addtl.Value);
            }
        }

        var refs = Potomek(txDtls, "Refs");
        if (refs is not null)
        {
            Zpracovat(Hodnota(refs, "EndToEndId"));
            Zpracovat(Hodnota(refs, "InstrId"));
            Zpracovat(Hodnota(refs, "PmtInfId"));
        }

        return (vs, ks, ss);
    }

    /// <summary>
    /// A missing Acct, or one with neither an IBAN nor Othr/Id, yields the empty string, which
    /// makes the caller reject the statement.
    /// </summary>
    private static string ZiskatUcetCamt(XElement? acct)
    {
        if (acct is null)
            return string.Empty;

        var id = Potomek(acct, "Id");

        string? iban = Hodnota(id, "IBAN");
        if (!string.IsNullOrWhiteSpace(iban))
            return PrevestIbanNaDomaciUcet(iban);

        string? cislo = Hodnota(Potomek(id, "Othr"), "Id");
        string? kodBanky = Hodnota(Potomek(Potomek(Potomek(acct, "Svcr"), "FinInstnId"), "Othr"), "Id");
        return SestavitProtiucet(cislo, kodBanky);
    }

    /// <summary>
    /// This resolves the counterparty like ZiskatUcetCamt, but takes the bank id from the party's
    /// agent. Any missing element yields the empty string instead of an error.
    /// </summary>
    private static string ZiskatProtiucetCamt(XElement? partyAcct, XElement? partyAgt)
    {
        var id = Potomek(partyAcct, "Id");

        string? iban = Hodnota(id, "IBAN");
        if (!string.IsNullOrWhiteSpace(iban))
            return PrevestIbanNaDomaciUcet(iban);

        string? cislo = Hodnota(Potomek(id, "Othr"), "Id");
        string? kodBanky = Hodnota(Potomek(Potomek(partyAgt, "FinInstnId"), "Othr"), "Id");
        return SestavitProtiucet(cislo, kodBanky);
    }

    /// <summary>
    /// Převede český tuzemský IBAN (<c>CZkkBBBBcccccccccccc</c>) na domácí formát
    /// <c>[předčíslí-]číslo/kód banky</c>. Ostatní IBANy se vrací beze změny.
    /// </summary>
    internal static string PrevestIbanNaDomaciUcet(string iban)
    {
        // Example: "CZ12 0100 0000 0000 1234 5678" compacts to 24 characters, giving bank 0100, an
        // all-zero prefix that is dropped, and number 0012345678, for a result of "12345678/0100".
        // Other input is returned without spaces and in upper case.
        string normalizovany = iban.Replace(" ", "").Trim().ToUpperInvariant();

        if (normalizovany.Length == 24
            && normalizovany.StartsWith("CZ", StringComparison.Ordinal)
            && normalizovany.Skip(2).All(char.IsAsciiDigit))
        {
            string kodBanky = normalizovany.Substring(4, 4);
            string predcisli = normalizovany.Substring(8, 6).TrimStart('0');
            string cislo = normalizovany.Substring(14, 10).TrimStart('0');

            // An all-zero number is kept as "0", so the result always has a number before the
            // slash.
            if (cislo.Length == 0)
                cislo = "0";

            return predcisli.Length > 0
                ? $"{predcisli}-{cislo}/{kodBanky}"
                : $"{cislo}/{kodBanky}";
        }

        return normalizovany;
    }

    /// <summary>
    /// The preferred codes are tried in order, and for each code the first Bal whose
    /// Tp/CdOrPrtry/Cd matches it is used. The result is null when no code matches or when the
    /// amount or its indicator cannot be parsed. A blank currency is accepted, but any other
    /// non-CZK currency throws.
    /// </summary>
    private static decimal? ZiskatZustatekCamt(XElement stmt, params string[] preferovaneKody)
    {
        var baly = stmt.Elements().Where(e => JeNazev(e, "Bal")).ToList();

        foreach (string kod in preferovaneKody)
        {
            var bal = baly.FirstOrDefault(b => string.Equals(Hodnota(Potomek(Potomek(b, "Tp"), "CdOrPrtry"), "Cd"), kod, StringComparison.OrdinalIgnoreCase));
            if (bal is null)
                continue;

            var amt = Potomek(bal, "Amt");
            string? mena = amt?.Attribute("Ccy")?.Value?.Trim();

            if (!string.IsNullOrWhiteSpace(mena) && !string.Equals(mena, "CZK", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Zůstatek výpisu CAMT.053 ({kod}) není v měně CZK ({mena}). Import nebyl proveden.");

            return ParsovatPodepsanouCastkuCamt(amt?.Value, Hodnota(bal, "CdtDbtInd"));
        }

        return null;
    }

    /// <summary>
    /// Sestaví protiúčet ve formátu <c>číslo/kód banky</c>.
    /// </summary>
    private static string SestavitProtiucet(string? cisloUctu, string? kodBanky)
    {
        string cislo = cisloUctu?.Trim() ?? string.Empty;
        string banka = kodBanky?.Trim() ?? string.Empty;

        // A blank number yields the empty string even when a bank code is present.
        if (string.IsNullOrWhiteSpace(cislo))
            return string.Empty;

        // Pokud už protiúčet obsahuje '/', nepřidávat kód banky dvakrát.
        if (cislo.Contains('/') || string.IsNullOrWhiteSpace(banka))
            return cislo;

        return $"{cislo}/{banka}";
    }

    /// <summary>Vrátí první nenulovou hodnotu symbolu, jinak <c>null</c>.</summary>
    private static string? VybratNenulovySymbol(params string?[] hodnoty)
    {
        // Each value is trimmed, and blank or all-zero values are skipped. Example: ("0000", " 123
        // ") gives "123", and ("0", "") gives null.
        foreach (var hodnota in hodnoty)
        {
            if (string.IsNullOrWhiteSpace(hodnota))
                continue;

            string vycistena = hodnota.Trim();
            if (vycistena.All(c => c == '0'))
                continue;

            return vycistena;
        }

        return null;
    }

    #endregion

    #region Parsování hodnot

    /// <summary>FINSTA: indikátor D = debet, C = kredit.</summary>
    private static decimal? ParsovatPodepsanouCastkuFinsta(string? text, string? cdIndikator)
    {
        // Ordinary and non-breaking spaces are removed first. The Czech culture is tried first, so
        // "1234,50" reads as 1234.50, and the invariant culture handles "1234.50". D or C forces
        // the sign onto the absolute value, while any other indicator keeps the parsed sign; for
        // example, "-150,00" with C gives 150.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string citelny = text.Trim().Replace(" ", "").Replace("\u00A0", "");
        if (citelny == "-")
            return null;

        if (!decimal.TryParse(citelny, NumberStyles.Number, CultureInfo.GetCultureInfo("cs-CZ"), out decimal hodnota)
            && !decimal.TryParse(citelny, NumberStyles.Number, CultureInfo.InvariantCulture, out hodnota))
        {
            return null;
        }

        if (string.Equals(cdIndikator?.Trim(), "D", StringComparison.OrdinalIgnoreCase))
            return -Math.Abs(hodnota);

        if (string.Equals(cdIndikator?.Trim(), "C", StringComparison.OrdinalIgnoreCase))
            return Math.Abs(hodnota);

        return hodnota;
    }

    /// <summary>CAMT.053: indikátor CRDT/DBIT.</summary>
    private static decimal? ParsovatPodepsanouCastkuCamt(string? text, string? cdtDbtInd)
    {
        // Here the invariant culture is tried first, because CAMT amounts use a dot. An absent or
        // unknown indicator yields null instead of the unsigned value.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string citelny = text.Trim().Replace(" ", "").Replace("\u00A0", "");
        if (!decimal.TryParse(citelny, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal hodnota)
            && !decimal.TryParse(citelny, NumberStyles.Number, CultureInfo.GetCultureInfo("cs-CZ"), out hodnota))
        {
            return null;
        }

        if (string.Equals(cdtDbtInd?.Trim(), "DBIT", StringComparison.OrdinalIgnoreCase))
            return -Math.Abs(hodnota);

        if (string.Equals(cdtDbtInd?.Trim(), "CRDT", StringComparison.OrdinalIgnoreCase))
            return Math.Abs(hodnota);

        return null;
    }

    /// <summary>
    /// The date-only Dt element is preferred over DtTm.
    /// </summary>
    private static string? ZiskatDatumCamt(XElement? datumElement)
        => Hodnota(datumElement, "Dt") ?? Hodnota(datumElement, "DtTm");

    /// <summary>
    /// The exact formats are tried first, then a DateTimeOffset parse, then a general Czech parse,
    /// and the time is dropped in every case. In the exact parse, a value with an offset keeps the
    /// clock time as written, so .Date gives the day as written.
    /// </summary>
    private static bool ZkusitDatum(string? text, out DateTime datum)
    {
        datum = default;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        string vycistena = text.Trim();

        if (DateTimeOffset.TryParseExact(vycistena, FormatyDatumu, CultureInfo.InvariantCulture, DateTimeStyles.None, out var presne))
        {
            datum = presne.Date;
            return true;
        }

        if (DateTimeOffset.TryParse(vycistena, CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset))
        {
            datum = offset.Date;
            return true;
        }

        if (DateTime.TryParse(vycistena, CultureInfo.GetCultureInfo("cs-CZ"), DateTimeStyles.None, out var obecne))
        {
            datum = obecne.Date;
            return true;
        }

        return false;
    }

    #endregion

    #region Pomocné metody pro XML

    /// <summary>
    /// Ignoring namespace and case lets different CAMT schema namespaces and differently cased
    /// FINSTA tags be read by the same code.
    /// </summary>
    private static bool JeNazev(XElement element, string localName)
        => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first direct child is returned. A null parent yields null, so chained lookups
    /// collapse to null instead of throwing.
    /// </summary>
    private static XElement? Potomek(XElement? rodic, string localName)
        => rodic?.Elements().FirstOrDefault(e => JeNazev(e, localName));

    /// <summary>
    /// The result is the element's full text including descendants, trimmed, or null when it is
    /// blank, so callers can chain alternatives with ??.
    /// </summary>
    private static string? Hodnota(XElement? rodic, string localName)
    {
        string? text = Potomek(rodic, localName)?.Value;
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    #endregion
}
