/*
 * Turns an ISDOC invoice XML file into a PrijataFaktura with supplier data, dates, payment symbols
 * and line items with VAT. Nacist loads the XML with restricted reader settings and checks the
 * root element. It then reads values through Potomek, Hodnota, Cislo and Datum, which match
 * elements by local name only, so any namespace or prefix is accepted. Items come from every
 * InvoiceLine element, and when there are none, one summary item is built from LegalMonetaryTotal.
 * The result is returned only if its gross total is non-zero and the file is within the size
 * limit.
 */
namespace Účetní.Sluzby;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Účetní.Modely;

/// <summary>
/// Načítá přijatou fakturu ze souboru ISDOC (XML) bez změny zdrojového souboru.
/// </summary>
public static class IsdocPrijataFakturaSluzba
{
    /// <summary>
    /// Size limit in bytes (25 × 1024 × 1024), compared with the file length on disk.
    /// </summary>
    private const int MaxVelikostPrilohy = 25 * 1024 * 1024;

    public static PrijataFaktura Nacist(string cesta)
    {
        // DTDs are prohibited, so a document containing one makes loading throw. No resolver
        // fetches external resources, and the character cap bounds how much the reader will
        // consume.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 10_000_000
        };
        using XmlReader reader = XmlReader.Create(cesta, settings);
        XElement root = XDocument.Load(reader).Root
            ?? throw new InvalidDataException("Soubor neobsahuje platný XML dokument.");

        // Only the local name is compared, case-insensitively, and the namespace is not checked.
        if (!string.Equals(root.Name.LocalName, "Invoice", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Soubor není rozpoznán jako ISDOC faktura. Pro XML z Money S3 použijte Importy → Import faktur z Money S3.");

        // Potomek searches the whole tree, so this is the first ID element in document order at
        // any depth below the root.
        string cislo = Hodnota(root, "ID")
            ?? throw new InvalidDataException("V ISDOC souboru chybí číslo faktury (ID).");
        XElement supplier = Potomek(root, "AccountingSupplierParty");
        // If the supplier element has no Party descendant, the supplier element itself is searched
        // for the name, identification and address.
        XElement? subjekt = supplier == null ? null : Potomek(supplier, "Party") ?? supplier;
        XElement? identifikace = subjekt == null ? null : Potomek(subjekt, "PartyIdentification");
        XElement? danovaIdentifikace = subjekt == null ? null : Potomek(subjekt, "PartyTaxScheme");
        XElement? adresa = subjekt == null ? null : Potomek(subjekt, "PostalAddress");
        // A missing issue date defaults to today and a missing due date to the issue date; the
        // accounting year follows the issue date.
        DateTime vystaveni = Datum(root, "IssueDate") ?? DateTime.Today;
        DateTime splatnost = Datum(root, "PaymentDueDate") ?? vystaveni;
        string? poznamka = Hodnota(root, "Note");

        // The variable symbol falls back to the invoice number. The street joins street name and
        // building number with a space and skips blank parts, e.g. "Hlavní" and "12" give "Hlavní
        // 12".
        PrijataFaktura faktura = new()
        {
            UcetniRok = vystaveni.Year,
            TypDokladu = "Faktura",
            EvidencniCisloDokladu = cislo,
            CisloObjednavky = Hodnota(Potomek(root, "OrderReference"), "ID"),
            VariabilniSymbol = Hodnota(root, "PaymentID") ?? cislo,
            KonstantniSymbol = Hodnota(root, "ConstantSymbol"),
            DatumVystaveni = vystaveni,
            DatumPrijeti = DateTime.Today,
            DatumSplatnosti = splatnost,
            DatumZdanitelnehoPlneni = Datum(root, "TaxPointDate"),
            FormaUhrady = "Převodem",
            DodavatelNazev = Hodnota(subjekt, "Name") ?? string.Empty,
            DodavatelIco = Hodnota(identifikace, "ID") ?? string.Empty,
            DodavatelDic = Hodnota(danovaIdentifikace, "CompanyID"),
            DodavatelUlice = string.Join(" ", new[] { Hodnota(adresa, "StreetName"), Hodnota(adresa, "BuildingNumber") }
                .Where(v => !string.IsNullOrWhiteSpace(v))),
            DodavatelMesto = Hodnota(adresa, "CityName") ?? string.Empty,
            DodavatelPsc = Hodnota(adresa, "PostalZone") ?? string.Empty,
            Popis = poznamka
        };

        // Each InvoiceLine becomes one item, numbered from 1 in document order.
        foreach (XElement radek in root.Descendants().Where(e => e.Name.LocalName == "InvoiceLine").ToList())
        {
            XElement? polozka = Potomek(radek, "Item");
            // Quantity defaults to 1 and unit price to 0. The net amount is taken from the file,
            // or else it is quantity times price rounded to 2 places, e.g. 2 × 10.50 gives 21.00.
            decimal mnozstvi = Cislo(radek, "InvoicedQuantity") ?? 1m;
            decimal jednotka = Cislo(radek, "UnitPrice") ?? 0m;
            decimal bez = Cislo(radek, "LineExtensionAmount") ?? Math.Round(mnozstvi * jednotka, 2);
            // The rate is rounded to a whole percent, so 21.0 becomes 21. VAT is the net amount
            // times the rate over 100, rounded to 2 places, e.g. 100.00 at 21 gives 21.00.
            int sazba = (int)Math.Round(Cislo(Potomek(radek, "ClassifiedTaxCategory"), "Percent") ?? 0m);
            decimal dph = Math.Round(bez * sazba / 100m, 2);
            faktura.Polozky.Add(new PolozkaPrijateFaktury
            {
                Poradi = faktura.Polozky.Count + 1,
                Popis = Hodnota(polozka, "Description") ?? Hodnota(radek, "Note") ?? "Položka faktury",
                Mnozstvi = mnozstvi,
                Jednotka = Potomek(radek, "InvoicedQuantity")?.Attribute("unitCode")?.Value ?? "ks",
                CenaZaJednotkuBezDph = jednotka,
                SazbaDph = sazba,
                CelkemBezDph = bez,
                CastkaDph = dph,
                CelkemSDph = bez + dph
            });
        }

        // Bez řádků položek se částky berou ze souhrnu dokladu.
        if (faktura.Polozky.Count > 0)
        {
            faktura.CelkemBezDph = faktura.Polozky.Sum(p => p.CelkemBezDph);
            faktura.CelkemDph = faktura.Polozky.Sum(p => p.CastkaDph);
            // The gross total prefers the document's TaxInclusiveAmount, then PayableAmount, so it
            // can differ from the items' summed net plus VAT.
            faktura.CelkemSDph = Cislo(Potomek(root, "LegalMonetaryTotal"), "TaxInclusiveAmount")
                ?? Cislo(Potomek(root, "LegalMonetaryTotal"), "PayableAmount")
                ?? faktura.Polozky.Sum(p => p.CelkemSDph);
        }
        else
        {
            // Without items, VAT is the difference of the totals, e.g. net 1000 and gross 1210
            // give 210. When no gross amount is present, the gross equals the net and VAT is 0.
            XElement? souhrn = Potomek(root, "LegalMonetaryTotal");
            faktura.CelkemBezDph = Cislo(souhrn, "TaxExclusiveAmount") ?? 0m;
            faktura.CelkemSDph = Cislo(souhrn, "TaxInclusiveAmount") ?? Cislo(souhrn, "PayableAmount") ?? faktura.CelkemBezDph;
            faktura.CelkemDph = faktura.CelkemSDph - faktura.CelkemBezDph;
            // A zero gross total adds no item and is rejected by the check below.
            if (faktura.CelkemSDph != 0)
                faktura.Polozky.Add(new PolozkaPrijateFaktury
                {
                    Poradi = 1,
                    Popis = string.IsNullOrWhiteSpace(poznamka) ? "Faktura" : poznamka,
                    Mnozstvi = 1m,
                    Jednotka = "ks",
                    CenaZaJednotkuBezDph = faktura.CelkemBezDph,
                    CelkemBezDph = faktura.CelkemBezDph,
                    CastkaDph = faktura.CelkemDph,
                    CelkemSDph = faktura.CelkemSDph
                });
        }

        if (faktura.CelkemSDph == 0)
            throw new InvalidDataException("Z ISDOC souboru se nepodařilo načíst celkovou částku. Fakturu lze založit ručně a údaje zkontrolovat podle původního souboru.");

        var info = new FileInfo(cesta);
        if (info.Length > MaxVelikostPrilohy)
            throw new InvalidDataException("ISDOC soubor je příliš velký (limit 25 MB).");

        return faktura;
    }

    /// <summary>
    /// Returns the element itself or its first descendant in document order with that local name.
    /// It returns null when the element is null or nothing matches.
    /// </summary>
    private static XElement? Potomek(XElement? element, string localName)
        => element?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// Takes the trimmed text of the whole matched element, including nested text; blank text
    /// counts as missing.
    /// </summary>
    private static string? Hodnota(XElement? element, string localName)
    {
        string? value = Potomek(element, localName)?.Value.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Parses with the invariant culture, so the decimal separator is a period. Missing or
    /// unparsable values give null, which lets callers apply their defaults.
    /// </summary>
    private static decimal? Cislo(XElement? element, string localName)
        => decimal.TryParse(Hodnota(element, localName), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : null;

    /// <summary>
    /// Dates follow the same pattern: an unparsable or missing date gives null rather than an
    /// exception.
    /// </summary>
    private static DateTime? Datum(XElement? element, string localName)
        => DateTime.TryParse(Hodnota(element, localName), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime v) ? v : null;
}
