/*
 * Reports how many accounting records point at an address-book contact, either for one contact or
 * for every contact at once, and deletes a contact only when that count is zero. Zjistit runs one
 * count query per record table for a single contact and keeps only the non-zero results.
 * ZjistitVsechny builds the same kind of result for all contacts with one grouped query per table,
 * merging the results into a dictionary keyed by contact id. SmazatPokudBezVazeb calls Zjistit
 * inside a database transaction before removing the contact. VytvoritPopis turns either result
 * into a single comma-separated line of text.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class VazbyKontaktuSluzba
{
    /// <summary>
    /// Each Count call runs its own query immediately, so this issues ten queries against the same
    /// context in the order listed. The result keeps that order and holds only tables with at least
    /// one matching record, so a contact with no links yields an empty array.
    /// </summary>
    public static IReadOnlyList<VazbaKontaktu> Zjistit(
        UcetniDatabaze db,
        int kontaktId)
    {
        // For issued invoices, records with JeVzor set are not counted, unlike in every other
        // table here; ZjistitVsechny applies the same filter so both methods agree.
        List<VazbaKontaktu> vazby = new()
        {
            new VazbaKontaktu(
                "Vydané faktury",
                db.VydaneFaktury.Count(d =>
                    !d.JeVzor &&
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Přijaté faktury",
                db.PrijateFaktury.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Bankovní doklady",
                db.BankovniDoklady.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Pokladní doklady",
                db.PokladniDoklady.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Záznamy peněžního deníku",
                db.PenezniDenikZaznamy.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Drobný majetek",
                db.DrobnyMajetek.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Přijaté objednávky",
                db.PrijateObjednavky.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Vydané objednávky",
                db.VydaneObjednavky.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Skladové doklady",
                db.SkladoveDoklady.Count(d =>
                    d.KontaktId == kontaktId)),

            new VazbaKontaktu(
                "Servisní zakázky",
                db.ServisniZakazky.Count(d =>
                    d.KontaktId == kontaktId))
        };

        // Dropping zero counts is what lets callers use Count > 0 as the test for any links:
        // counts of 3 issued invoices and 0 elsewhere give one entry ("Vydané faktury", 3).
        return vazby
            .Where(v => v.Pocet > 0)
            .ToArray();
    }
    
    /// <summary>
    /// Issues exactly ten grouped queries however many contacts exist, and the grouping and
    /// counting happen in the database. Each query drops rows with a null KontaktId before
    /// grouping, which keeps KontaktId!.Value from failing, and switches to in-memory evaluation
    /// with AsEnumerable only to turn the anonymous rows into tuples. Contacts without any linked
    /// record do not appear as keys at all, so callers must treat a missing key as no links.
    /// </summary>
    public static Dictionary<int, IReadOnlyList<VazbaKontaktu>> ZjistitVsechny(
        UcetniDatabaze db)
    {
        // The lists stay mutable while the ten queries are merged, and the dictionary is converted
        // to read-only values only at the end.
        Dictionary<int, List<VazbaKontaktu>> mapa = new();

        // Called once per table in a fixed order, so each contact's list ends up in the same table
        // order as the one Zjistit returns.
        void pridat(
            IEnumerable<(int Id, int Pocet)> polozky,
            string typ)
        {
            foreach ((int id, int pocet) in polozky)
            {
                // Skipping non-positive counts means a contact is added to the dictionary only
                // when at least one of its counts is positive.
                if (pocet <= 0)
                {
                    continue;
                }

                // The first table that reports a contact creates that contact's list, and later
                // tables append to it. For example, 2 received invoices and then 1 cash document
                // give [("Přijaté faktury", 2), ("Pokladní doklady", 1)].
                if (!mapa.TryGetValue(id, out List<VazbaKontaktu>? seznam))
                {
                    mapa[id] = seznam = new();
                }

                seznam.Add(new VazbaKontaktu(typ, pocet));
            }
        }

        // -------------------------------------------------------------
        // VYDANÉ FAKTURY
        // -------------------------------------------------------------

        pridat(
            db.VydaneFaktury
                .AsNoTracking()
                .Where(d => !d.JeVzor && d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Vydané faktury");

        // -------------------------------------------------------------
        // PŘIJATÉ FAKTURY
        // -------------------------------------------------------------

        pridat(
            db.PrijateFaktury
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Přijaté faktury");

        // -------------------------------------------------------------
        // BANKOVNÍ DOKLADY
        // -------------------------------------------------------------

        pridat(
            db.BankovniDoklady
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Bankovní doklady");

        // -------------------------------------------------------------
        // POKLADNÍ DOKLADY
        // -------------------------------------------------------------

        pridat(
            db.PokladniDoklady
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Pokladní doklady");

        // -------------------------------------------------------------
        // ZÁZNAMY PENĚŽNÍHO DENÍKU
        // -------------------------------------------------------------

        pridat(
            db.PenezniDenikZaznamy
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Záznamy peněžního deníku");

        // -------------------------------------------------------------
        // DROBNÝ MAJETEK
        // -------------------------------------------------------------

        pridat(
            db.DrobnyMajetek
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Drobný majetek");

        // -------------------------------------------------------------
        // PŘIJATÉ OBJEDNÁVKY
        // -------------------------------------------------------------

        pridat(
            db.PrijateObjednavky
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Přijaté objednávky");

        // -------------------------------------------------------------
        // VYDANÉ OBJEDNÁVKY
        // -------------------------------------------------------------

        pridat(
            db.VydaneObjednavky
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Vydané objednávky");

        // -------------------------------------------------------------
        // SKLADOVÉ DOKLADY
        // -------------------------------------------------------------

        pridat(
            db.SkladoveDoklady
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Skladové doklady");

        // -------------------------------------------------------------
        // SERVISNÍ ZAKÁZKY
        // -------------------------------------------------------------

        pridat(
            db.ServisniZakazky
                .AsNoTracking()
                .Where(d => d.KontaktId != null)
                .GroupBy(d => d.KontaktId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Pocet = g.Count()
                })
                .AsEnumerable()
                .Select(x => (x.Id, x.Pocet)),
            "Servisní zakázky");

        // The cast only changes the static type of each list; the values are the same list
        // instances, not copies.
        return mapa.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<VazbaKontaktu>)kv.Value);
    }

    /// <summary>
    /// Starts the transaction before counting so that the check and the delete run inside one
    /// transaction. Returns true only after the delete is committed. On false, vazby holds the
    /// links that blocked the delete, ready for VytvoritPopis.
    /// </summary>
    public static bool SmazatPokudBezVazeb(
        UcetniDatabaze db,
        Kontakt kontakt,
        out IReadOnlyList<VazbaKontaktu> vazby)
    {
        using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            db.Database.BeginTransaction();

        // The out parameter is assigned here, before either return path, so callers always receive
        // the link list, including an empty one after a successful delete.
        vazby = Zjistit(db, kontakt.Id);

        if (vazby.Count > 0)
        {
            // Nothing was changed yet, so rolling back only ends the transaction.
            transaction.Rollback();
            return false;
        }

        // Remove only marks the contact as deleted; SaveChanges sends the delete. If SaveChanges
        // throws, Commit is never reached and disposing the uncommitted transaction rolls it back.
        db.Adresar.Remove(kontakt);
        db.SaveChanges();

        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Formats each link as "type: count" joined by ", ", keeping the list's order. For example,
    /// [("Vydané faktury", 3), ("Bankovní doklady", 1)] becomes "Vydané faktury: 3, Bankovní
    /// doklady: 1".
    /// </summary>
    public static string VytvoritPopis(
        IReadOnlyList<VazbaKontaktu> vazby)
    {
        return string.Join(
            ", ",
            vazby.Select(v => $"{v.TypDokladu}: {v.Pocet}"));
    }
}
