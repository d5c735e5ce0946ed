/*
 * Imports received (FaktPrij) and issued (FaktVyd) invoices from an XML export of another
 * accounting program. Each invoice needs a pre-posting rule: its PrKont code must match the
 * abbreviation of an active Predkontace, or the invoice is skipped. Received invoices already
 * imported are recognised by their GUID, issued ones by their number and year. The partner
 * (DodOdb) is looked up or added to the address book as ImportMoneyAdresar does. Everything is
 * written in one transaction.
 */
using System.Globalization;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using static Účetní.Sluzby.ImportMoneyAdresar;

namespace Účetní.Sluzby;

/// <summary>
/// Every invoice element raises exactly one of the imported, duplicate or no-rule counters.
/// NoveKontakty counts partners added along the way.
/// </summary>
public sealed class VysledekImportuMoney
{
    public int ImportovanoPrijatych { get; set; }
    public int ImportovanoVydanych { get; set; }
    public int PreskocenoDuplicit { get; set; }
    public int NoveKontakty { get; set; }
    public int PreskocenoBezPredkontace { get; set; }
}

public static class ImportMoneyFaktury
{
    public static VysledekImportuMoney ImportovatZeSouboru(string cestaKSouboru)
    {
        var xml = XDocument.Load(cestaKSouboru);
        var vysledek = new VysledekImportuMoney();
        using var db = new UcetniDatabaze();
        // Nothing is committed until the end. An exception rolls back everything, including
        // contacts saved midway through the import.
        using var transakce = db.Database.BeginTransaction();
        // Loading the address book lets NajitNeboPridatKontakt search the Local view, which also
        // holds contacts added earlier in this import.
        db.Adresar.Load();
        var predkontace = db.Predkontace.AsNoTracking().Where(p => p.Aktivni).ToList();

        foreach (var f in xml.Descendants().Where(e => e.Name.LocalName is "FaktPrij" or "FaktVyd"))
        {
            bool prijata = f.Name.LocalName == "FaktPrij";
            string cislo = Hodnota(f, "Doklad") ?? "";
            string? guid = Hodnota(f, "GUID");
            // A missing or unreadable issue date falls back to today's system date, and that date
            // also sets the year.
            DateTime vystaveno = Datum(f, "DatVyst") ?? DateTime.Today;
            // A received invoice without a GUID is never treated as a duplicate. An issued one is
            // a duplicate when an invoice with its number exists in the same year, for example
            // "FV001" in 2024.
            bool duplicita = prijata
                ? guid != null && db.PrijateFaktury.Any(x => x.MoneyGuid == guid)
                : db.VydaneFaktury.Any(x => x.CisloDokladu == cislo && x.UcetniRok == vystaveno.Year);
            if (duplicita)
            {
                vysledek.PreskocenoDuplicit++;
                continue;
            }
            var kod = Hodnota(f, "PrKont");
            // Matched against active rules only, ignoring letter case.
            var pk = predkontace.FirstOrDefault(p => string.Equals(p.Zkratka, kod, StringComparison.OrdinalIgnoreCase));
            if (pk == null)
            {
                vysledek.PreskocenoBezPredkontace++;
                continue;
            }

            Kontakt? kontakt = null;
            var partner = f.Elements().FirstOrDefault(e => e.Name.LocalName == "DodOdb");
            // Without a DodOdb element, the contact stays null and the invoice gets empty partner
            // fields.
            if (partner != null && NajitNeboPridatKontakt(db, partner, out kontakt))
            {
                // Saved at once so the invoice can point at the new contact's Id.
                db.SaveChanges();
                vysledek.NoveKontakty++;
            }

            // A missing total becomes 0.
            decimal celkem = Castka(f, "Celkem");
            decimal dph = 0;
            var souhrn = f.Elements().FirstOrDefault(e => e.Name.LocalName == "SouhrnDPH");
            // VAT is the sum of every summary child whose name starts with "DPH", and the base is
            // total minus VAT. A total of 1210 with VAT 210 gives a base of 1000.
            if (souhrn != null)
                dph = souhrn.Elements().Where(e => e.Name.LocalName.StartsWith("DPH", StringComparison.Ordinal)).Sum(e => Cislo(e.Value));
            // The due date falls back to the issue date.
            var splatnost = Datum(f, "DatSplat") ?? vystaveno;
            var plneni = Datum(f, "DatZdPln");
            var vs = Hodnota(f, "VarSymb") ?? "";
            var popis = Hodnota(f, "Popis");

            if (prijata)
            {
                // Partner fields come from the found or added contact. No item lines are created,
                // only totals. The registration number and receipt date fall back to the document
                // number and issue date.
                db.PrijateFaktury.Add(new PrijataFaktura
                {
                    MoneyGuid = guid,
                    UcetniRok = vystaveno.Year,
                    CisloDokladu = cislo,
                    EvidencniCisloDokladu = Hodnota(f, "PrijatDokl") ?? cislo,
                    VariabilniSymbol = vs,
                    DatumVystaveni = vystaveno,
                    DatumPrijeti = Datum(f, "DatUcPr") ?? vystaveno,
                    DatumSplatnosti = splatnost,
                    DatumZdanitelnehoPlneni = plneni,
                    KontaktId = kontakt?.Id,
                    DodavatelNazev = kontakt?.Nazev ?? "",
                    DodavatelIco = kontakt?.Ico ?? "",
                    DodavatelDic = kontakt?.Dic,
                    DodavatelUlice = kontakt?.Ulice ?? "",
                    DodavatelMesto = kontakt?.Mesto ?? "",
                    DodavatelPsc = kontakt?.Psc ?? "",
                    PredkontaceId = pk.Id,
                    CelkemSDph = celkem,
                    CelkemDph = dph,
                    CelkemBezDph = celkem - dph,
                    Popis = popis
                });
                vysledek.ImportovanoPrijatych++;
            }
            else
            {
                // The description goes to TextNadPolozkami. Like received invoices, issued ones
                // get totals without item lines.
                db.VydaneFaktury.Add(new VydanaFaktura
                {
                    UcetniRok = vystaveno.Year,
                    CisloDokladu = cislo,
                    VariabilniSymbol = vs,
                    DatumVystaveni = vystaveno,
                    DatumSplatnosti = splatnost,
                    DatumZdanitelnehoPlneni = plneni,
                    KontaktId = kontakt?.Id,
                    OdberatelNazev = kontakt?.Nazev ?? "",
                    OdberatelIco = kontakt?.Ico ?? "",
                    OdberatelDic = kontakt?.Dic,
                    OdberatelUlice = kontakt?.Ulice ?? "",
                    OdberatelMesto = kontakt?.Mesto ?? "",
                    OdberatelPsc = kontakt?.Psc ?? "",
                    PredkontaceId = pk.Id,
                    CelkemSDph = celkem,
                    CelkemDph = dph,
                    CelkemBezDph = celkem - dph,
                    TextNadPolozkami = popis
                });
                vysledek.ImportovanoVydanych++;
            }
        }
        // One final save for everything still pending, then the commit.
        db.SaveChanges();
        transakce.Commit();
        return vysledek;
    }

    /// <summary>
    /// Parsed with the invariant culture, with the time of day dropped. An unreadable value gives
    /// null, so callers use their fallbacks.
    /// </summary>
    private static DateTime? Datum(XElement e, string nazev) =>
        DateTime.TryParse(Hodnota(e, nazev), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;

    private static decimal Castka(XElement e, string nazev) => Cislo(Hodnota(e, nazev) ?? "0");

    /// <summary>
    /// A decimal comma is turned into a dot, so "1234,50" reads as 1234.50. Anything unparsable
    /// becomes 0.
    /// </summary>
    private static decimal Cislo(string text) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var c) ? c : 0m;
}
