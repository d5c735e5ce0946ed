/*
 * Finds groups of likely duplicate contacts, merges one contact into another and checks whether a
 * contact is referenced by documents. NajitDuplicity works on an in-memory list and returns
 * SkupinaDuplicit objects. SloucitKontakty and MaZavislosti each open their own UcetniDatabaze,
 * call Inicializovat(false) and work by contact Id.
 */
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// One reported group: KriteriumShody holds the label of the rule that matched and Hodnota the
/// shared normalized key.
/// </summary>
public class SkupinaDuplicit
{
    public string KriteriumShody { get; set; } = string.Empty; // "Shodné IČO", "Shodný telefon", "Shodný e-mail"
    public string Hodnota { get; set; } = string.Empty;
    public List<Kontakt> Kontakty { get; set; } = new();
}

public static class DuplicitySpravce
{
    /// <summary>
    /// Rules run in the order IČO, phone, e-mail. IČO keys are trimmed and need more than three
    /// characters, phone keys are digits only and need at least six, e-mail keys are trimmed and
    /// lowercased. A later group is dropped whole if any of its contacts is already in an earlier
    /// group, so each contact lands in at most one group. Example: A and B share an IČO, B and C a
    /// phone; the phone group {B, C} is dropped and C is not reported.
    /// </summary>
    public static List<SkupinaDuplicit> NajitDuplicity(List<Kontakt> vsechnyKontakty)
    {
        var skupiny = new List<SkupinaDuplicit>();

        // Duplicita podle IČO
        var skupinyPodleIco = vsechnyKontakty
            .Where(k => !string.IsNullOrWhiteSpace(k.Ico) && k.Ico.Trim().Length > 3)
            .GroupBy(k => k.Ico.Trim())
            .Where(g => g.Count() > 1);

        foreach (var skupina in skupinyPodleIco)
        {
            skupiny.Add(new SkupinaDuplicit
            {
                KriteriumShody = "Shodné IČO",
                Hodnota = skupina.Key,
                Kontakty = skupina.ToList()
            });
        }

        // Duplicita podle Telefonu
        var skupinyPodleTelefonu = vsechnyKontakty
            .Where(k => !string.IsNullOrWhiteSpace(k.Telefon))
            .GroupBy(k => NormalizujTelefon(k.Telefon))
            .Where(g => g.Key.Length >= 6 && g.Count() > 1);

        foreach (var skupina in skupinyPodleTelefonu)
        {
            if (!skupiny.Any(s => s.Kontakty.Any(k => skupina.Select(x => x.Id).Contains(k.Id))))
            {
                skupiny.Add(new SkupinaDuplicit
                {
                    KriteriumShody = "Shodný telefon",
                    Hodnota = skupina.Key,
                    Kontakty = skupina.ToList()
                });
            }
        }

        // Duplicita podle E-mailu
        var skupinyPodleEmail = vsechnyKontakty
            .Where(k => !string.IsNullOrWhiteSpace(k.Email1))
            .GroupBy(k => k.Email1.Trim().ToLowerInvariant())
            .Where(g => g.Count() > 1);

        foreach (var skupina in skupinyPodleEmail)
        {
            if (!skupiny.Any(s => s.Kontakty.Any(k => skupina.Select(x => x.Id).Contains(k.Id))))
            {
                skupiny.Add(new SkupinaDuplicit
                {
                    KriteriumShody = "Shodný e-mail",
                    Hodnota = skupina.Key,
                    Kontakty = skupina.ToList()
                });
            }
        }

        return skupiny;
    }

    /// <summary>
    /// Keeps only digits, so 777 123 456 and 777-123-456 both give 777123456; a leading + is
    /// dropped.
    /// </summary>
    private static string NormalizujTelefon(string telefon)
    {
        return new string(telefon.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Does nothing if either Id is not found. Blank phone, e-mail and DIČ of the main contact are
    /// filled from the duplicate; non-blank values are kept.
    /// </summary>
    public static void SloucitKontakty(int hlavniId, int duplicitniId)
    {
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);

        var hlavni = db.Adresar.Find(hlavniId);
        var duplicita = db.Adresar.Find(duplicitniId);

        if (hlavni == null || duplicita == null) return;

        // Doplnit chybějící data v hlavním kontaktu z duplicitního
        if (string.IsNullOrWhiteSpace(hlavni.Telefon) && !string.IsNullOrWhiteSpace(duplicita.Telefon))
            hlavni.Telefon = duplicita.Telefon;

        if (string.IsNullOrWhiteSpace(hlavni.Email1) && !string.IsNullOrWhiteSpace(duplicita.Email1))
            hlavni.Email1 = duplicita.Email1;

        if (string.IsNullOrWhiteSpace(hlavni.Dic) && !string.IsNullOrWhiteSpace(duplicita.Dic))
            hlavni.Dic = duplicita.Dic;

        // The address is copied as a block when the main street is blank, so the main contact's
        // city and PSČ are overwritten even if they were set.
        if (string.IsNullOrWhiteSpace(hlavni.Ulice) && !string.IsNullOrWhiteSpace(duplicita.Ulice))
        {
            hlavni.Ulice = duplicita.Ulice;
            hlavni.Mesto = duplicita.Mesto;
            hlavni.Psc = duplicita.Psc;
        }

        // Přeřadit všechny doklady a finance duplicitního kontaktu na hlavní kontakt
        foreach (var faktura in db.VydaneFaktury.Where(x => x.KontaktId == duplicitniId))
            faktura.KontaktId = hlavniId;

        foreach (var doklad in db.BankovniDoklady.Where(x => x.KontaktId == duplicitniId))
            doklad.KontaktId = hlavniId;

        foreach (var doklad in db.PokladniDoklady.Where(x => x.KontaktId == duplicitniId))
            doklad.KontaktId = hlavniId;

        foreach (var obj in db.PrijateObjednavky.Where(x => x.KontaktId == duplicitniId))
            obj.KontaktId = hlavniId;

        foreach (var zaznam in db.PenezniDenikZaznamy.Where(x => x.KontaktId == duplicitniId))
            zaznam.KontaktId = hlavniId;

        foreach (var faktura in db.PrijateFaktury.Where(x => x.KontaktId == duplicitniId))
            faktura.KontaktId = hlavniId;

        foreach (var obj in db.VydaneObjednavky.Where(x => x.KontaktId == duplicitniId))
            obj.KontaktId = hlavniId;

        foreach (var doklad in db.SkladoveDoklady.Where(x => x.KontaktId == duplicitniId))
            doklad.KontaktId = hlavniId;

        foreach (var zakazka in db.ServisniZakazky.Where(x => x.KontaktId == duplicitniId))
            zakazka.KontaktId = hlavniId;

        foreach (var majetek in db.DrobnyMajetek.Where(x => x.KontaktId == duplicitniId))
            majetek.KontaktId = hlavniId;

        foreach (var pravidlo in db.PravidlaRozpoznaniDodavatelu.Where(x => x.KontaktId == duplicitniId))
            pravidlo.KontaktId = hlavniId;

        // The duplicate is removed only after its records in every table with a KontaktId point
        // to the main contact, and one SaveChanges writes the moves and the removal together.
        db.Adresar.Remove(duplicita);
        db.SaveChanges();
    }

    /// <summary>
    /// Returns true if any of six tables references the contact; issued invoices with JeVzor set
    /// are not counted. Each check runs as a separate query.
    /// </summary>
    public static bool MaZavislosti(int kontaktId)
    {
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);

        var maVydaneFaktury = db.VydaneFaktury.Any(x => !x.JeVzor && x.KontaktId == kontaktId);
        var maPrijateFaktury = db.PrijateFaktury.Any(x => x.KontaktId == kontaktId);
        var maBankovniDoklady = db.BankovniDoklady.Any(x => x.KontaktId == kontaktId);
        var maPokladniDoklady = db.PokladniDoklady.Any(x => x.KontaktId == kontaktId);
        var maObjednavky = db.PrijateObjednavky.Any(x => x.KontaktId == kontaktId);
        var maDenik = db.PenezniDenikZaznamy.Any(x => x.KontaktId == kontaktId);

        return maVydaneFaktury || maPrijateFaktury || maBankovniDoklady || maPokladniDoklady || maObjednavky || maDenik;
    }
}
