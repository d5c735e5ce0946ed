/*
 * Imports the address book from an XML export of another accounting program (root MoneyData,
 * companies as Firma elements). A company already in the address book, found by its GUID or by
 * its company ID, is left as it is; every other one becomes a new contact that remembers the GUID
 * in MoneyGuid. Element names are compared without namespaces.
 */
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class ImportMoneyAdresar
{
    /// <summary>Returns the number of newly added contacts.</summary>
    public static int Importovat(string cestaKSouboru)
    {
        var xml = XDocument.Load(cestaKSouboru);
        using var db = new UcetniDatabaze();
        db.Adresar.Load();
        int pridano = 0;
        foreach (var firma in xml.Descendants().Where(e => e.Name.LocalName == "Firma"))
            if (NajitNeboPridatKontakt(db, firma, out _)) pridano++;
        db.SaveChanges();
        return pridano;
    }

    /// <summary>
    /// Finds the contact for a company element by GUID or company ID among the loaded contacts
    /// (db.Adresar.Load() first), those added in this import included, or adds a new one. Returns
    /// true when a contact was added.
    /// </summary>
    internal static bool NajitNeboPridatKontakt(UcetniDatabaze db, XElement firma, out Kontakt kontakt)
    {
        string? guid = Hodnota(firma, "GUID");
        string ico = Hodnota(firma, "ICO") ?? "";
        var nalezeny = db.Adresar.Local.FirstOrDefault(k =>
            (guid != null && k.MoneyGuid == guid) || (ico.Length > 0 && k.Ico == ico));
        if (nalezeny != null)
        {
            kontakt = nalezeny;
            return false;
        }
        var adresa = firma.Elements().FirstOrDefault(e => e.Name.LocalName is "Adresa" or "ObchAdresa") ?? firma;
        kontakt = new Kontakt
        {
            MoneyGuid = guid,
            Nazev = Hodnota(firma, "Nazev") ?? Hodnota(firma, "ObchNazev") ?? "",
            Ico = ico,
            Dic = Hodnota(firma, "DIC"),
            JePlatceDph = Hodnota(firma, "PlatceDPH") is "1" or "true",
            Ulice = Hodnota(adresa, "Ulice") ?? "",
            Mesto = Hodnota(adresa, "Misto") ?? "",
            Psc = Hodnota(adresa, "PSC") ?? "",
            Telefon = Hodnota(firma, "Tel"),
            Email1 = Hodnota(firma, "EMail"),
            Skupina = "Ostatní"
        };
        db.Adresar.Add(kontakt);
        return true;
    }

    /// <summary>Trimmed text of the first child with this local name; null when missing or blank.</summary>
    internal static string? Hodnota(XElement rodic, string nazev)
    {
        var text = rodic.Elements().FirstOrDefault(e => e.Name.LocalName == nazev)?.Value.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
