/*
 * Posts bank documents to a posting template (predkontace), which is either resolved from a bank
 * posting type or chosen directly. Each path runs inside a database transaction and checks the
 * fiscal year, the cash-transfer link, invoice pairing and direction. It then sets PredkontaceId
 * and calls PenezniDenikSluzba.SynchronizovatBankovniDoklad before one SaveChanges and Commit. The
 * bulk variants share ZauctovatHromadneCore, which validates every document before changing any,
 * so one bad document rejects the whole batch.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class ZauctovaniBankovnihoPohybuSluzba
{
    public static void Zauctovat(Databaze.UcetniDatabaze db, int dokladId, int typId)
    {
        // Any exception below leaves the transaction uncommitted; disposing it rolls back, so
        // nothing is saved partially.
        using var transakce = db.Database.BeginTransaction();
        var doklad = db.BankovniDoklady.Find(dokladId)
            ?? throw new InvalidOperationException("Bankovní doklad již neexistuje.");
        var nastaveni = AgendaSluzba.NacistAgenduProRok(db, doklad.UcetniRok);
        if (nastaveni is null || nastaveni.JeUzavreny)
            throw new InvalidOperationException("Účetní rok není založen nebo je uzamčen.");
        if (doklad.PokladniDokladId.HasValue)
            throw new InvalidOperationException("Bankovní doklad je součástí převodu do pokladny a nelze jej samostatně přeúčtovat.");
        if (doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue)
            throw new InvalidOperationException("Doklad je již spárován s fakturou. Nejprve zrušte párování.");

        // Maps the stored Czech direction to the TypPohybu code a predkontace must have; any other
        // value stops the posting.
        string typPohybu = doklad.Smer switch
        {
            "Příjem" => "Prijem",
            "Výdaj" => "Vydej",
            _ => throw new InvalidOperationException("Bankovní pohyb má neplatný směr.")
        };

        var typ = db.TypyZauctovaniBanky.Find(typId)
            ?? throw new InvalidOperationException("Typ zaúčtování již neexistuje.");
        // A type marked Oba fits both directions; otherwise it must equal the document's Smer
        // exactly.
        if (typ.Smer != "Oba" && typ.Smer != doklad.Smer)
            throw new InvalidOperationException("Typ zaúčtování neodpovídá směru bankovního pohybu.");

        // For system types the exact Nazev selects a fixed Zkratka; an unlisted name gives null.
        string? systemovaZkratka = typ.JeSystemovy
            ? typ.Nazev switch
            {
                "Osobní spotřeba (nedaňové)" => "SPOTREBA",
                "Bankovní poplatek" => "BANK-POPL",
                "Vklad majitele / nedaňový příjem" => "VKLAD",
                "Přijatý přeplatek / omylná platba (nedaňové)" => "PREPLATEK-P",
                "Vrácení přeplatku zákazníkovi (nedaňové)" => "PREPLATEK-V",
                _ => null
            }
            : null;

        // An explicit PredkontaceId wins over the Zkratka; SingleOrDefault throws if several
        // predkontace share that Zkratka.
        var predkontace = typ.PredkontaceId.HasValue
            ? db.Predkontace.Find(typ.PredkontaceId.Value)
            : systemovaZkratka is not null
                ? db.Predkontace.SingleOrDefault(p => p.Zkratka == systemovaZkratka)
                : null;
        // Rejects a missing or inactive predkontace and one whose TypPohybu differs from the
        // document direction, e.g. a Vydej template for a Příjem document.
        if (predkontace is null || !predkontace.Aktivni || predkontace.TypPohybu != typPohybu)
            throw new InvalidOperationException("Typ zaúčtování nemá platnou aktivní předkontaci pro tento směr. Použijte volbu Zaúčtovat bez faktury a vyberte předkontaci ručně.");

        doklad.PredkontaceId = predkontace.Id;
        // The journal sync runs after PredkontaceId is set, so it sees the updated document, and
        // before SaveChanges, so both go in one commit.
        PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, doklad);
        db.SaveChanges();
        transakce.Commit();
    }

    /// <summary>
    /// Resolves the predkontace the same way as Zauctovat, but leaves the null and direction checks
    /// to ZauctovatHromadneCore and passes the type's Smer for the per-document direction test.
    /// </summary>
    public static void ZauctovatHromadne(Databaze.UcetniDatabaze db, IEnumerable<int> dokladyIds, int typId)
    {
        var typ = db.TypyZauctovaniBanky.Find(typId)
            ?? throw new InvalidOperationException("Typ zaúčtování již neexistuje.");

        string? systemovaZkratka = typ.JeSystemovy
            ? typ.Nazev switch
            {
                "Osobní spotřeba (nedaňové)" => "SPOTREBA",
                "Bankovní poplatek" => "BANK-POPL",
                "Vklad majitele / nedaňový příjem" => "VKLAD",
                "Přijatý přeplatek / omylná platba (nedaňové)" => "PREPLATEK-P",
                "Vrácení přeplatku zákazníkovi (nedaňové)" => "PREPLATEK-V",
                _ => null
            }
            : null;

        var predkontace = typ.PredkontaceId.HasValue
            ? db.Predkontace.Find(typ.PredkontaceId.Value)
            : systemovaZkratka is not null
                ? db.Predkontace.SingleOrDefault(p => p.Zkratka == systemovaZkratka)
                : null;

        ZauctovatHromadneCore(db, dokladyIds, predkontace, typ.Smer);
    }

    /// <summary>
    /// Hromadný zápis dokladů do zvolené předkontace.
    /// </summary>
    public static void ZauctovatHromadneSPredkontaci(Databaze.UcetniDatabaze db, IEnumerable<int> dokladyIds, int predkontaceId)
    {
        var predkontace = db.Predkontace.Find(predkontaceId)
            ?? throw new InvalidOperationException("Vybraná předkontace již neexistuje.");
        // Passing null for smerTypu skips the type-direction test; the predkontace's TypPohybu is
        // still checked for each document.
        ZauctovatHromadneCore(db, dokladyIds, predkontace, smerTypu: null);
    }

    private static void ZauctovatHromadneCore(Databaze.UcetniDatabaze db, IEnumerable<int> dokladyIds, Predkontace? predkontace, string? smerTypu)
    {
        // Duplicate ids are removed first so the count comparison below stays correct; an empty
        // selection is rejected before a transaction opens.
        var ids = dokladyIds.Distinct().ToArray();
        if (ids.Length == 0)
            throw new InvalidOperationException("Není vybrán žádný bankovní doklad.");

        using var transakce = db.Database.BeginTransaction();
        var doklady = db.BankovniDoklady.Where(d => ids.Contains(d.Id)).ToList();
        // Fewer loaded rows than distinct ids means at least one id no longer exists.
        if (doklady.Count != ids.Length)
            throw new InvalidOperationException("Některý z vybraných bankovních dokladů již neexistuje.");

        // Validation pass only; nothing is modified until every document has passed, and each
        // message names the failing CisloDokladu.
        foreach (var doklad in doklady)
        {
            var nastaveni = AgendaSluzba.NacistAgenduProRok(db, doklad.UcetniRok);
            if (nastaveni is null || nastaveni.JeUzavreny)
                throw new InvalidOperationException($"Účetní rok dokladu {doklad.CisloDokladu} není založen nebo je uzamčen.");
            if (doklad.PokladniDokladId.HasValue)
                throw new InvalidOperationException($"Bankovní doklad {doklad.CisloDokladu} je součástí převodu do pokladny a nelze jej samostatně přeúčtovat.");
            if (doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue)
                throw new InvalidOperationException($"Doklad {doklad.CisloDokladu} je již spárován s fakturou.");
            if (smerTypu is not null && smerTypu != "Oba" && smerTypu != doklad.Smer)
                throw new InvalidOperationException($"Typ zaúčtování neodpovídá směru dokladu {doklad.CisloDokladu}.");
            string typPohybu = doklad.Smer switch
            {
                "Příjem" => "Prijem",
                "Výdaj" => "Vydej",
                _ => throw new InvalidOperationException($"Doklad {doklad.CisloDokladu} má neplatný směr.")
            };
            // One predkontace serves the whole batch, so a selection that mixes incomes and
            // expenses always fails here for some document.
            if (predkontace is null || !predkontace.Aktivni || predkontace.TypPohybu != typPohybu)
                throw new InvalidOperationException("Typ zaúčtování nemá platnou aktivní předkontaci pro všechny vybrané doklady.");
        }

        foreach (var doklad in doklady)
        {
            // The null-forgiving operator holds because the list is non-empty and the validation
            // loop has already thrown for a null predkontace.
            doklad.PredkontaceId = predkontace!.Id;
            PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, doklad);
        }
        db.SaveChanges();
        transakce.Commit();
    }
}
