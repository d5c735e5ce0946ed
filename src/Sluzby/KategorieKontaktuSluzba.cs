/*
 * Contact categories of the address book. The three system categories always exist; custom ones
 * are rows of KategorieKontaktu. A contact's category is its Skupina text. Deleting a custom
 * category moves its contacts to "Ostatní"; bulk delete removes only contacts without links to
 * documents (VazbyKontaktuSluzba).
 */
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class KategorieKontaktuSluzba
{
    public static readonly IReadOnlyList<string> SystemoveKategorie = new[] { "Odběratelé", "Dodavatelé", "Ostatní" };

    /// <summary>"Vše" is the tree's filter node, so it counts as system too and cannot be deleted.</summary>
    public static bool JeSystemova(string? nazev) =>
        string.IsNullOrWhiteSpace(nazev)
        || string.Equals(nazev.Trim(), "Vše", StringComparison.OrdinalIgnoreCase)
        || SystemoveKategorie.Any(s => string.Equals(s, nazev.Trim(), StringComparison.OrdinalIgnoreCase));

    public static List<string> NacistVlastniKategorie(UcetniDatabaze db) =>
        db.KategorieKontaktu.Select(k => k.Nazev).ToList()
            .Where(n => !JeSystemova(n))
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public static List<string> NacistVsechnyKategorie(UcetniDatabaze db) =>
        SystemoveKategorie.Concat(NacistVlastniKategorie(db)).ToList();

    /// <summary>
    /// Adds a custom category and returns its stored name; an existing one (any letter case) is
    /// returned as it is stored. A system name is refused.
    /// </summary>
    public static string PridatKategorii(UcetniDatabaze db, string nazev)
    {
        string normalizovany = nazev.Trim();
        if (JeSystemova(normalizovany))
            throw new InvalidOperationException($"Kategorie „{normalizovany}“ je systémová.");
        if (normalizovany.Length > 80)
            throw new InvalidOperationException("Název kategorie může mít nejvýše 80 znaků.");

        string? existujici = NacistVlastniKategorie(db)
            .FirstOrDefault(n => string.Equals(n, normalizovany, StringComparison.CurrentCultureIgnoreCase));
        if (existujici != null) return existujici;

        db.KategorieKontaktu.Add(new KategorieKontaktu { Nazev = normalizovany });
        db.SaveChanges();
        return normalizovany;
    }

    public static void ZajistitVlastniKategoriiPokudNeniSystemova(UcetniDatabaze db, string? nazev)
    {
        if (!JeSystemova(nazev)) PridatKategorii(db, nazev!);
    }

    /// <summary>Deletes a custom category and returns how many contacts moved to "Ostatní".</summary>
    public static int SmazatVlastniKategorii(UcetniDatabaze db, string nazev)
    {
        if (JeSystemova(nazev))
            throw new InvalidOperationException("Systémovou kategorii nelze smazat.");

        using var transakce = db.Database.BeginTransaction();
        var kontakty = db.Adresar.ToList()
            .Where(k => string.Equals(k.Skupina?.Trim(), nazev.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        foreach (var kontakt in kontakty) kontakt.Skupina = "Ostatní";
        var radky = db.KategorieKontaktu.ToList()
            .Where(k => string.Equals(k.Nazev.Trim(), nazev.Trim(), StringComparison.CurrentCultureIgnoreCase));
        db.KategorieKontaktu.RemoveRange(radky);
        db.SaveChanges();
        transakce.Commit();
        return kontakty.Count;
    }

    public static int HromadnePresunoutDoKategorie(UcetniDatabaze db, IEnumerable<int> idKontaktu, string kategorie)
    {
        using var transakce = db.Database.BeginTransaction();
        ZajistitVlastniKategoriiPokudNeniSystemova(db, kategorie);
        var idSet = idKontaktu.ToHashSet();
        var kontakty = db.Adresar.Where(k => idSet.Contains(k.Id)).ToList();
        foreach (var kontakt in kontakty) kontakt.Skupina = kategorie.Trim();
        db.SaveChanges();
        transakce.Commit();
        return kontakty.Count;
    }

    public sealed record NesmazanyKontakt(string Nazev, string Duvod);

    public sealed record VysledekHromadnehoSmazani(int Smazano, List<NesmazanyKontakt> Nesmazano);

    /// <summary>Each contact is deleted on its own; one linked to documents is kept and reported.</summary>
    public static VysledekHromadnehoSmazani HromadneSmazatKontakty(UcetniDatabaze db, IEnumerable<int> idKontaktu)
    {
        int smazano = 0;
        var nesmazano = new List<NesmazanyKontakt>();
        foreach (int id in idKontaktu.Distinct())
        {
            var kontakt = db.Adresar.Find(id);
            if (kontakt == null) continue;
            if (VazbyKontaktuSluzba.SmazatPokudBezVazeb(db, kontakt, out var vazby))
                smazano++;
            else
                nesmazano.Add(new NesmazanyKontakt(kontakt.Nazev, VazbyKontaktuSluzba.VytvoritPopis(vazby)));
        }
        return new VysledekHromadnehoSmazani(smazano, nesmazano);
    }
}
