/*
 * Small assets: the inventory number series per year and category (DHM-2026-001, ...), the search
 * for an expense already in the cash book that may be the same purchase, and the one posting of
 * an asset's acquisition into the cash book.
 */
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class MajetekSluzba
{
    /// <summary>Series prefix of a category; an unknown category falls back to the tangible one.</summary>
    private static string PrefixKategorie(string? kategorie) => kategorie switch
    {
        "Nehmotný" => "DNM",
        "Věcné břemeno" => "VB",
        "Drobný majetek" => "DM",
        _ => "DHM"
    };

    /// <summary>
    /// The next number of the series "PREFIX-YEAR-NNN": the highest number of that year and
    /// category plus one. Numbers outside the pattern do not advance the series; disposed assets
    /// keep their place in it.
    /// </summary>
    public static string GenerovatDalsiInventarniCislo(UcetniDatabaze db, int rok, string? kategorie)
    {
        string zaklad = $"{PrefixKategorie(kategorie)}-{rok}-";
        int nejvyssi = db.DrobnyMajetek
            .Where(m => m.InventarniCislo.StartsWith(zaklad))
            .Select(m => m.InventarniCislo)
            .ToList()
            .Select(c => int.TryParse(c.Substring(zaklad.Length), out int n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        return $"{zaklad}{nejvyssi + 1:000}";
    }

    /// <summary>
    /// Expenses not linked to an asset, dated on the acquisition date, with the asset's tax price
    /// as their amount.
    /// </summary>
    public static IReadOnlyList<PenezniDenikZaznam> NajitMozneDuplicityVDeniku(UcetniDatabaze db, DrobnyMajetek majetek)
    {
        DateTime den = majetek.DatumPorizeni.Date;
        decimal castka = majetek.UplatnenaDanovaCena;
        return db.PenezniDenikZaznamy
            .Where(z => z.DrobnyMajetekId == null && z.Smer == "Vydej" && z.Datum >= den && z.Datum < den.AddDays(1))
            .ToList()
            .Where(z => z.VydajCelkem == castka || z.Castka == castka)
            .OrderBy(z => z.Id)
            .ToList();
    }

    public static PenezniDenikZaznam? NajitMoznouDuplicituVDeniku(UcetniDatabaze db, DrobnyMajetek majetek) =>
        NajitMozneDuplicityVDeniku(db, majetek).FirstOrDefault();

    /// <summary>
    /// Writes the acquisition as one expense row linked to the asset and saves. Refused when the
    /// asset is already posted, and when a possible duplicate exists that the user has not
    /// confirmed (its Id is not in potvrzeneDuplicity).
    /// </summary>
    public static PenezniDenikZaznam ZapsatPorizeniDoPeneznihoDeniku(
        UcetniDatabaze db,
        DrobnyMajetek majetek,
        int? predkontaceId = null,
        IReadOnlyCollection<int>? potvrzeneDuplicity = null)
    {
        if (majetek.ZapsanoDoDeniku || db.PenezniDenikZaznamy.Any(z => z.DrobnyMajetekId == majetek.Id))
            throw new InvalidOperationException("Toto pořízení je již zapsáno v peněžním deníku.");

        var nepotvrzene = NajitMozneDuplicityVDeniku(db, majetek)
            .Where(z => potvrzeneDuplicity == null || !potvrzeneDuplicity.Contains(z.Id))
            .ToList();
        if (nepotvrzene.Count > 0)
            throw new InvalidOperationException(
                "V peněžním deníku je možná shodný výdaj (ID " + string.Join(", ", nepotvrzene.Select(z => z.Id)) +
                "). Potvrďte jej, nebo zápis neprovádějte.");

        Predkontace? predkontace = predkontaceId.HasValue ? db.Predkontace.Find(predkontaceId.Value) : null;
        var zaznam = new PenezniDenikZaznam
        {
            UcetniRok = majetek.UcetniRok,
            Datum = majetek.DatumPorizeni,
            CisloDokladu = string.IsNullOrWhiteSpace(majetek.CisloDokladuPorizeni) ? majetek.InventarniCislo : majetek.CisloDokladuPorizeni,
            Popis = "Pořízení majetku: " + majetek.Nazev,
            Castka = majetek.UplatnenaDanovaCena,
            Smer = "Vydej",
            VydajCelkem = majetek.UplatnenaDanovaCena,
            JeDanovy = predkontace?.JeDanovy ?? false,
            SloupecDeniku = predkontace?.SloupecDeniku ?? "Nezařazeno (chybí předkontace)",
            ZdrojAgenda = "DrobnyMajetek",
            DrobnyMajetekId = majetek.Id,
            KontaktId = majetek.KontaktId,
            PredkontaceId = predkontace?.Id
        };
        db.PenezniDenikZaznamy.Add(zaznam);
        majetek.ZapsanoDoDeniku = true;
        db.SaveChanges();
        return zaznam;
    }
}
