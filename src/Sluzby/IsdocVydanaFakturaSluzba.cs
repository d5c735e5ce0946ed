/*
 * Builds an electronic issued invoice as XML in the Ns namespace. The data comes from a
 * VydanaFaktura, the first MojeFirma row and the agenda settings for the invoice's year, and the
 * XML can also be packed with a generated PDF into a ZIP archive. GenerovatIsdocXml builds the
 * whole tree in a fixed order: header, parties, lines, tax subtotals per rate, monetary totals,
 * payment details and, when a PDF is supplied, a supplement entry carrying its SHA-1 digest.
 * GenerovatIsdocxBytes renders the PDF first, takes both file names from SestavitCistyZakladNazvu,
 * and passes the same PDF bytes to GenerovatIsdocXml, so the digest matches the file it zips
 * beside the XML and a manifest. Amounts are rounded half away from zero to two decimals, and
 * numbers and dates use the invariant culture.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Generuje elektronické vydané faktury ve formátu ISDOC 6.0.2 (XML) a ISDOCX (ZIP s XML a volitelnou PDF přílohou).
    /// </summary>
    public static class IsdocVydanaFakturaSluzba
    {
        // ── Jmenné prostory ──────────────────────────────────────────────────────

        private static readonly XNamespace Ns = "http://isdoc.cz/namespace/2013";

        /// <summary>
        /// Used only for the manifest root and its maindocument child; the filename attribute on
        /// that child has no namespace.
        /// </summary>
        private static readonly XNamespace ManifestNs = "http://isdoc.cz/namespace/2013/manifest";

        // ── Veřejné metody ───────────────────────────────────────────────────────

        /// <summary>Sestaví čistý základ názvu souboru z čísla dokladu (bez přípony).</summary>
        public static string SestavitCistyZakladNazvu(string cisloDokladu)
        {
            // Null is treated as empty. Every invalid file-name character, control character or
            // whitespace becomes '_', and then leading and trailing '_', '.' and ' ' are trimmed,
            // so "FV/17 A" becomes "FV_17_A" and " /x/ " becomes "x".
            string safe = new string((cisloDokladu ?? string.Empty)
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) || char.IsWhiteSpace(c) ? '_' : c)
                .ToArray()).Trim('_', '.', ' ');
            // Input that is null or made only of replaced and trimmed characters falls back to
            // "doklad", so the result is never just "Faktura_".
            if (string.IsNullOrWhiteSpace(safe)) safe = "doklad";
            // Caps the base at 40 characters and trims again, so the cut does not leave a trailing
            // separator; the returned name is "Faktura_" plus at most 40 characters.
            if (safe.Length > 40) safe = safe[..40].TrimEnd('_', '.', ' ');
            return $"Faktura_{safe}";
        }

        /// <summary>Generuje ISDOC XML (UTF-8, bez BOM) pro interní vydanou fakturu.</summary>
        public static string GenerovatIsdocXml(
            UcetniDatabaze db, VydanaFaktura faktura,
            string? nazevPrilohyPdf = null, byte[]? prilohaPdfBytes = null)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(faktura);

            // Only the first MojeFirma row is used. If there is none, no XML is produced and the
            // caller gets an InvalidOperationException.
            MojeFirma vlastni = db.MojeFirma.AsNoTracking().FirstOrDefault()
                ?? throw new InvalidOperationException("Nejsou vyplněny údaje o vlastní firmě.");

            NastaveniAgendy? agenda = AgendaSluzba.NacistAgenduProRok(db, faktura.UcetniRok);
            // The agenda setting for the invoice's year takes priority, and the invoice's own flag
            // is used only when no agenda is found. A ZalohovaFaktura is always treated as
            // non-VAT, which zeroes VAT amounts in the lines, the subtotals and the document total
            // below.
            bool platceDph = (agenda?.JePlatceDph ?? faktura.VystavenoPlatcemDph) && faktura.TypDokladu != "ZalohovaFaktura";

            // Items already on the entity are used as they are. Only a saved invoice (Id not 0)
            // with no loaded items is read from the database, untracked. Sorting by Poradi sets
            // the order in which line IDs are assigned.
            List<PolozkaVydaneFaktury> polozky = (faktura.Polozky.Count > 0 || faktura.Id == 0
                    ? faktura.Polozky
                    : db.PolozkyVydaneFaktury.AsNoTracking().Where(p => p.VydanaFakturaId == faktura.Id).ToList())
                .OrderBy(p => p.Poradi).ToList();

            // Ensures InvoiceLines and TaxTotal are never empty: with no items, one line is made
            // that carries the invoice header totals at rate 0.
            if (polozky.Count == 0)
            {
                polozky.Add(new PolozkaVydaneFaktury
                {
                    Poradi = 1,
                    Popis = "Fakturované položky",
                    Mnozstvi = 1m,
                    Jednotka = "ks",
                    CenaZaJednotkuBezDph = faktura.CelkemBezDph,
                    SazbaDph = 0,
                    CelkemBezDph = faktura.CelkemBezDph,
                    CastkaDph = faktura.CelkemDph,
                    CelkemSDph = faktura.CelkemSDph,
                });
            }

            // Dobropis maps to "2", ZalohovaFaktura to "4", and any other type, including null, to
            // "1".
            string isdocType = faktura.TypDokladu switch
            {
                "Dobropis" => "2",
                "ZalohovaFaktura" => "4",
                _ => "1",
            };

            // The UUID is derived only from the own ICO, the document number and the issue date.
            // Regenerating the same invoice therefore repeats it, while changing any of the three
            // changes it.
            string uuid = VytvoritDeterministickeUuid(vlastni.Ico, faktura.CisloDokladu, faktura.DatumVystaveni);
            Version? asmVer = typeof(IsdocVydanaFakturaSluzba).Assembly.GetName().Version;
            string issuingSystem = asmVer is null ? "Účetní" : $"Účetní {asmVer.Major}.{asmVer.Minor}.{asmVer.Build}";

            XElement root = new(Ns + "Invoice",
                new XAttribute("version", "6.0.2"),
                new XElement(Ns + "DocumentType", isdocType),
                new XElement(Ns + "ID", faktura.CisloDokladu),
                new XElement(Ns + "UUID", uuid),
                new XElement(Ns + "IssuingSystem", issuingSystem),
                new XElement(Ns + "IssueDate", Datum(faktura.DatumVystaveni)));

            // The tax point date is written only for VAT payers whose invoice has one; otherwise
            // the element is omitted.
            if (platceDph && faktura.DatumZdanitelnehoPlneni is not null)
            {
                root.Add(new XElement(Ns + "TaxPointDate", Datum(faktura.DatumZdanitelnehoPlneni.Value)));
            }

            root.Add(new XElement(Ns + "VATApplicable", platceDph ? "true" : "false"));
            root.Add(new XElement(Ns + "ElectronicPossibilityAgreementReference", string.Empty));

            // Joins the trimmed texts and skips blank ones: "A" and null give "A", "A" and "B"
            // give "A | B", and two blanks give an empty string, so Note is left out.
            string? poznamkaIsdoc = string.Join(" | ",
                new[] { faktura.TextNadPolozkami?.Trim(), faktura.Poznamka?.Trim() }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(poznamkaIsdoc))
            {
                root.Add(new XElement(Ns + "Note", poznamkaIsdoc));
            }

            // The document is always declared in CZK at rate 1; amounts are written without any
            // conversion.
            root.Add(
                new XElement(Ns + "LocalCurrencyCode", "CZK"),
                new XElement(Ns + "CurrRate", "1"),
                new XElement(Ns + "RefCurrRate", "1"));

            // The same order number fills both SalesOrderID and ExternalOrderID, and the block is
            // omitted when the number is blank.
            if (!string.IsNullOrWhiteSpace(faktura.CisloObjednavky))
            {
                root.Add(new XElement(Ns + "OrderReferences",
                    new XElement(Ns + "OrderReference",
                        new XElement(Ns + "SalesOrderID", faktura.CisloObjednavky),
                        new XElement(Ns + "ExternalOrderID", faktura.CisloObjednavky))));
            }

            // Only the supplier gets telephone and email. The customer call passes none, so its
            // Contact element is never written.
            root.Add(
                new XElement(Ns + "AccountingSupplierParty",
                    SestavitStranu(vlastni.Nazev, vlastni.Ico, vlastni.Dic, vlastni.Ulice, vlastni.Mesto, vlastni.Psc, vlastni.Telefon, vlastni.Email)),
                new XElement(Ns + "AccountingCustomerParty",
                    SestavitStranu(faktura.OdberatelNazev, faktura.OdberatelIco, faktura.OdberatelDic,
                        faktura.OdberatelUlice, faktura.OdberatelMesto, faktura.OdberatelPsc)));

            XElement invoiceLines = new(Ns + "InvoiceLines");
            // Line IDs run 1, 2, 3… in sorted order, whatever the Poradi values are.
            int radek = 1;
            foreach (PolozkaVydaneFaktury p in polozky)
            {
                // For non-payers every line gets rate 0 and VAT 0, and its tax-inclusive amounts
                // equal the net ones.
                int sazba = platceDph ? p.SazbaDph : 0;
                decimal lineCenaBezDph = Math.Round(p.CelkemBezDph, 2, MidpointRounding.AwayFromZero);
                decimal lineCastkaDph = platceDph ? Math.Round(p.CastkaDph, 2, MidpointRounding.AwayFromZero) : 0m;
                decimal lineCenaSDph = platceDph ? Math.Round(p.CelkemSDph, 2, MidpointRounding.AwayFromZero) : lineCenaBezDph;
                decimal unitCenaBezDph = Math.Round(p.CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero);
                // The gross unit price is computed from the rounded net unit price rather than
                // stored: 99.99 at 21 % gives 120.9879, which becomes 120.99.
                decimal unitCenaSDph = platceDph
                    ? Math.Round(unitCenaBezDph * (1m + sazba / 100m), 2, MidpointRounding.AwayFromZero)
                    : unitCenaBezDph;

                invoiceLines.Add(new XElement(Ns + "InvoiceLine",
                    new XElement(Ns + "ID", radek.ToString(CultureInfo.InvariantCulture)),
                    new XElement(Ns + "InvoicedQuantity",
                        new XAttribute("unitCode", string.IsNullOrWhiteSpace(p.Jednotka) ? "ks" : p.Jednotka),
                        Cislo(p.Mnozstvi)),
                    new XElement(Ns + "LineExtensionAmount", Castka(lineCenaBezDph)),
                    new XElement(Ns + "LineExtensionAmountTaxInclusive", Castka(lineCenaSDph)),
                    new XElement(Ns + "LineExtensionTaxAmount", Castka(lineCastkaDph)),
                    new XElement(Ns + "UnitPrice", Castka(unitCenaBezDph)),
                    new XElement(Ns + "UnitPriceTaxInclusive", Castka(unitCenaSDph)),
                    new XElement(Ns + "ClassifiedTaxCategory",
                        new XElement(Ns + "Percent", sazba.ToString(CultureInfo.InvariantCulture)),
                        new XElement(Ns + "VATCalculationMethod", "0"),
                        new XElement(Ns + "VATApplicable", platceDph ? "true" : "false")),
                    new XElement(Ns + "Item",
                        new XElement(Ns + "Description", string.IsNullOrWhiteSpace(p.Popis) ? "Položka" : p.Popis))));
                radek++;
            }

            root.Add(invoiceLines);

            XElement taxTotal = new(Ns + "TaxTotal");
            // Groups by effective rate, giving a single group at 0 for non-payers, in ascending
            // order. Item values are summed unrounded and rounded once per group, so two lines of
            // 0.005 show 0.01 each but 0.01 in total.
            foreach (IGrouping<int, PolozkaVydaneFaktury> skupina in polozky
                .GroupBy(p => platceDph ? p.SazbaDph : 0)
                .OrderBy(g => g.Key))
            {
                decimal taxableAmount = Math.Round(skupina.Sum(p => p.CelkemBezDph), 2, MidpointRounding.AwayFromZero);
                decimal taxAmount = platceDph ? Math.Round(skupina.Sum(p => p.CastkaDph), 2, MidpointRounding.AwayFromZero) : 0m;
                decimal taxInclusive = platceDph ? Math.Round(skupina.Sum(p => p.CelkemSDph), 2, MidpointRounding.AwayFromZero) : taxableAmount;

                // Nothing is treated as already claimed, so each Difference value equals the full
                // subtotal.
                taxTotal.Add(new XElement(Ns + "TaxSubTotal",
                    new XElement(Ns + "TaxableAmount", Castka(taxableAmount)),
                    new XElement(Ns + "TaxAmount", Castka(taxAmount)),
                    new XElement(Ns + "TaxInclusiveAmount", Castka(taxInclusive)),
                    new XElement(Ns + "AlreadyClaimedTaxableAmount", "0.00"),
                    new XElement(Ns + "AlreadyClaimedTaxAmount", "0.00"),
                    new XElement(Ns + "AlreadyClaimedTaxInclusiveAmount", "0.00"),
                    new XElement(Ns + "DifferenceTaxableAmount", Castka(taxableAmount)),
                    new XElement(Ns + "DifferenceTaxAmount", Castka(taxAmount)),
                    new XElement(Ns + "DifferenceTaxInclusiveAmount", Castka(taxInclusive)),
                    new XElement(Ns + "TaxCategory",
                        new XElement(Ns + "Percent", skupina.Key.ToString(CultureInfo.InvariantCulture)),
                        new XElement(Ns + "VATApplicable", platceDph ? "true" : "false"))));
            }

            // Document totals come from the invoice header fields, not from the line sums. The
            // gross total is used as stored even for non-payers.
            decimal celkemBezDph = Math.Round(faktura.CelkemBezDph, 2, MidpointRounding.AwayFromZero);
            decimal celkemDph = platceDph ? Math.Round(faktura.CelkemDph, 2, MidpointRounding.AwayFromZero) : 0m;
            decimal celkemSDph = Math.Round(faktura.CelkemSDph, 2, MidpointRounding.AwayFromZero);

            // The overall TaxAmount is appended after all TaxSubTotal elements, so it follows them
            // inside TaxTotal.
            taxTotal.Add(new XElement(Ns + "TaxAmount", Castka(celkemDph)));
            root.Add(taxTotal);

            // No rounding difference or paid deposits are deducted, so PayableAmount equals the
            // gross total.
            root.Add(new XElement(Ns + "LegalMonetaryTotal",
                new XElement(Ns + "TaxExclusiveAmount", Castka(celkemBezDph)),
                new XElement(Ns + "TaxInclusiveAmount", Castka(celkemSDph)),
                new XElement(Ns + "AlreadyClaimedTaxExclusiveAmount", "0.00"),
                new XElement(Ns + "AlreadyClaimedTaxInclusiveAmount", "0.00"),
                new XElement(Ns + "DifferenceTaxExclusiveAmount", Castka(celkemBezDph)),
                new XElement(Ns + "DifferenceTaxInclusiveAmount", Castka(celkemSDph)),
                new XElement(Ns + "PayableRoundingAmount", "0.00"),
                new XElement(Ns + "PaidDepositsAmount", "0.00"),
                new XElement(Ns + "PayableAmount", Castka(celkemSDph))));

            // "Hotově" maps to "10", "Kartou" to "48", and anything else, including null, to "42".
            string paymentMeansCode = faktura.FormaUhrady switch
            {
                "Hotově" => "10",
                "Kartou" => "48",
                _ => "42",
            };

            // Bank details come from the own company. Null values become empty elements, so these
            // elements are always present.
            XElement details = new(Ns + "Details",
                new XElement(Ns + "PaymentDueDate", Datum(faktura.DatumSplatnosti)),
                new XElement(Ns + "ID", vlastni.CisloUctu ?? string.Empty),
                new XElement(Ns + "BankCode", vlastni.KodBanky ?? string.Empty),
                new XElement(Ns + "Name", vlastni.Nazev),
                new XElement(Ns + "IBAN", vlastni.Iban ?? string.Empty),
                new XElement(Ns + "BIC", vlastni.Swift ?? string.Empty),
                new XElement(Ns + "VariableSymbol", faktura.VariabilniSymbol ?? string.Empty));

            // Constant and specific symbols are appended after VariableSymbol, and only when they
            // are not blank.
            if (!string.IsNullOrWhiteSpace(faktura.KonstantniSymbol))
            {
                details.Add(new XElement(Ns + "ConstantSymbol", faktura.KonstantniSymbol));
            }

            if (!string.IsNullOrWhiteSpace(faktura.SpecifickySymbol))
            {
                details.Add(new XElement(Ns + "SpecificSymbol", faktura.SpecifickySymbol));
            }

            // PaidAmount repeats the full gross total.
            root.Add(new XElement(Ns + "PaymentMeans",
                new XElement(Ns + "Payment",
                    new XElement(Ns + "PaidAmount", Castka(celkemSDph)),
                    new XElement(Ns + "PaymentMeansCode", paymentMeansCode),
                    details)));

            // The supplement is added only when both the name is non-blank and the bytes are
            // non-empty, which never happens through GenerovatIsdocBytes. The digest is Base64 of
            // SHA-1 over these exact bytes, so the archived PDF must be the same array.
            if (!string.IsNullOrWhiteSpace(nazevPrilohyPdf) && prilohaPdfBytes is { Length: > 0 })
            {
                string digestValue = Convert.ToBase64String(SHA1.HashData(prilohaPdfBytes));
                root.Add(new XElement(Ns + "SupplementsList",
                    new XElement(Ns + "Supplement",
                        new XAttribute("preview", "true"),
                        new XElement(Ns + "Filename", nazevPrilohyPdf),
                        new XElement(Ns + "DigestMethod",
                            new XAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1")),
                        new XElement(Ns + "DigestValue", digestValue))));
            }

            // Saving through Utf8StringWriter makes the declaration say utf-8, where a plain
            // StringWriter would report utf-16. The result is still a .NET string, and callers
            // encode it without a BOM.
            XDocument document = new(new XDeclaration("1.0", "utf-8", null), root);
            using Utf8StringWriter sw = new();
            document.Save(sw);
            return sw.ToString();
        }

        /// <summary>Vrátí ISDOC XML dokument jako UTF-8 bajty (bez přílohy).</summary>
        public static byte[] GenerovatIsdocBytes(UcetniDatabaze db, VydanaFaktura faktura)
            => new UTF8Encoding(false).GetBytes(GenerovatIsdocXml(db, faktura));

        /// <summary>Vygeneruje ISDOCX ZIP archiv: manifest.xml, ISDOC XML a PDF příloha.</summary>
        public static byte[] GenerovatIsdocxBytes(
            UcetniDatabaze db, VydanaFaktura faktura, TiskovaSablona? sablona = null)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(faktura);

            // When no template is given, the default template for the invoice's document type is
            // used.
            TiskovaSablona vybranaSablona = sablona ?? PdfTiskSluzba.VychoziSablona(db, faktura.TypDokladu);
            byte[] pdfData = PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, faktura, vybranaSablona);

            // Both names share one base, so the Filename written into the XML matches the PDF
            // entry in the archive.
            string safeName = SestavitCistyZakladNazvu(faktura.CisloDokladu);
            string isdocFileName = $"{safeName}.isdoc";
            string pdfFileName = $"{safeName}.pdf";

            // The PDF generated above is passed in, so the digest in the XML covers exactly the
            // bytes zipped at the end.
            string isdocXml = GenerovatIsdocXml(db, faktura, pdfFileName, pdfData);
            byte[] isdocBytes = new UTF8Encoding(false).GetBytes(isdocXml);

            XDocument manifestDoc = new(new XDeclaration("1.0", "utf-8", null),
                new XElement(ManifestNs + "manifest",
                    new XElement(ManifestNs + "maindocument",
                        new XAttribute("filename", isdocFileName))));

            string manifestXml;
            // The manifest is serialized the same way as the invoice, so its declaration also says
            // utf-8.
            using (Utf8StringWriter sw = new())
            {
                manifestDoc.Save(sw);
                manifestXml = sw.ToString();
            }

            byte[] manifestBytes = new UTF8Encoding(false).GetBytes(manifestXml);

            using MemoryStream ms = new();
            // leaveOpen keeps the memory stream usable after the archive is disposed. The archive
            // must be disposed before ToArray, because the ZIP central directory is written on
            // dispose.
            using (ZipArchive zip = new(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Entries are written in this order: manifest, invoice XML, PDF.
                ZapsatPolozkuZip(zip, "manifest.xml", manifestBytes);
                ZapsatPolozkuZip(zip, isdocFileName, isdocBytes);
                ZapsatPolozkuZip(zip, pdfFileName, pdfData);
            }

            return ms.ToArray();
        }

        // ── Soukromé pomocné metody ──────────────────────────────────────────────

        private static void ZapsatPolozkuZip(ZipArchive zip, string nazev, byte[] data)
        {
            using Stream entryStream = zip.CreateEntry(nazev, CompressionLevel.Optimal).Open();
            // The using closes this entry's stream before the next CreateEntry, because create
            // mode allows only one open entry at a time.
            entryStream.Write(data, 0, data.Length);
        }

        private static XElement SestavitStranu(
            string nazev, string? ico, string? dic, string? ulice, string? mesto, string? psc,
            string? telefon = null, string? email = null)
        {
            // Missing values become empty elements, BuildingNumber is always empty, and the
            // country is fixed to CZ.
            XElement party = new(Ns + "Party",
                new XElement(Ns + "PartyIdentification",
                    new XElement(Ns + "ID", ico ?? string.Empty)),
                new XElement(Ns + "PartyName",
                    new XElement(Ns + "Name", nazev ?? string.Empty)),
                new XElement(Ns + "PostalAddress",
                    new XElement(Ns + "StreetName", ulice ?? string.Empty),
                    new XElement(Ns + "BuildingNumber", string.Empty),
                    new XElement(Ns + "CityName", mesto ?? string.Empty),
                    new XElement(Ns + "PostalZone", psc ?? string.Empty),
                    new XElement(Ns + "Country",
                        new XElement(Ns + "IdentificationCode", "CZ"),
                        new XElement(Ns + "Name", "Česká republika"))));

            // The tax scheme block is added only for a non-blank DIC.
            if (!string.IsNullOrWhiteSpace(dic))
                party.Add(new XElement(Ns + "PartyTaxScheme",
                    new XElement(Ns + "CompanyID", dic),
                    new XElement(Ns + "TaxScheme", "VAT")));

            // Contact appears only if at least one of the two values is present, and each child is
            // added on its own.
            if (!string.IsNullOrWhiteSpace(telefon) || !string.IsNullOrWhiteSpace(email))
            {
                XElement contact = new(Ns + "Contact");
                if (!string.IsNullOrWhiteSpace(telefon)) contact.Add(new XElement(Ns + "Telephone", telefon));
                if (!string.IsNullOrWhiteSpace(email)) contact.Add(new XElement(Ns + "ElectronicMail", email));
                party.Add(contact);
            }

            return party;
        }

        /// <summary>
        /// Vytvoří deterministické UUID (verze 5, odvozené z SHA256) ze zadaných klíčů.
        /// </summary>
        private static string VytvoritDeterministickeUuid(string ico, string cislo, DateTime vystaveni)
        {
            // Only the date part of the issue date is used, so re-issuing on the same day with the
            // same ICO and number gives the same source string.
            string src = $"UCETNI-ISDOC|{ico}|{cislo}|{vystaveni:yyyy-MM-dd}";
            // The first 16 of the 32 SHA-256 bytes become the GUID bytes.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(src));
            Span<byte> b = hash.AsSpan(0, 16);
            // Sets the high four bits of byte 7 to 0101 and the top two bits of byte 8 to 10,
            // leaving the other bits from the hash.
            b[7] = (byte)((b[7] & 0x0F) | 0x50);
            b[8] = (byte)((b[8] & 0x3F) | 0x80);
            // The GUID is written in its hyphenated form in upper case.
            return new Guid(b).ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Writes the date only, so any time of day is dropped.
        /// </summary>
        private static string Datum(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Rounding again leaves already-rounded values unchanged. The output always has two
        /// decimals, a dot and no grouping, so 1234.5 gives "1234.50".
        /// </summary>
        private static string Castka(decimal hodnota)
            => Math.Round(hodnota, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Quantities keep up to four decimals and drop trailing zeros: 2.5000 gives "2.5", 3 gives
        /// "3" and 1.23456 gives "1.2346".
        /// </summary>
        private static string Cislo(decimal hodnota)
            => hodnota.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>StringWriter s vynuceným UTF-8 bez BOM pro XDocument.Save.</summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// A UTF-8 encoding without BOM is reported, which is what XDocument.Save writes into
            /// the XML declaration.
            /// </summary>
            public override Encoding Encoding => new UTF8Encoding(false);
        }
    }
}
