/*
 * Links outgoing bank and cash records that have no invoice yet to received invoices whose
 * normalized variable symbol matches, and then updates each invoice's paid total and payment date.
 * One path starts from an invoice and collects every fitting bank record and then every fitting
 * cash record. The other starts from a single bank record and looks for exactly one invoice. Both
 * paths skip an invoice that has no PredkontaceId or whose linked payments already add up to more
 * than its recorded paid total.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static class SparovaniUhradPrijateFakturySluzba
{
    public static int AutomatickySparovatPrijateFaktury(UcetniDatabaze db, PrijataFaktura faktura)
    {
        var vs = NormalizovatVariabilniSymbol(faktura.VariabilniSymbol);
        if (vs == null || faktura.Id == 0)
            return 0;

        // Normalization runs in memory, so unpaid invoices are loaded before filtering by symbol.
        var nezaplacenePodleVs = db.PrijateFaktury
            .Where(f => f.UhrazenoCelkem < f.CelkemSDph)
            .ToList()
            .Where(f => NormalizovatVariabilniSymbol(f.VariabilniSymbol) == vs)
            .ToList();
        // Matching goes ahead only when this invoice is the sole unpaid invoice with the symbol.
        if (nezaplacenePodleVs.Count != 1 ||
            nezaplacenePodleVs[0].Id != faktura.Id ||
            faktura.PredkontaceId == null)
            return 0;

        if (SoucetNavazanychUhrad(db, faktura.Id) > faktura.UhrazenoCelkem)
            return 0;

        decimal puvodniUhrazeno = faktura.UhrazenoCelkem;
        // The clamp keeps zbyva at zero for an invoice that is already overpaid, so LzePriradit
        // then rejects every record.
        decimal zbyva = Math.Max(0, faktura.CelkemSDph - puvodniUhrazeno);
        // Dates of payments already linked are gathered so that the final payment date covers them
        // as well as the new ones.
        var datumy = db.BankovniDoklady
            .Where(b => b.PrijataFakturaId == faktura.Id && b.Smer == "Výdaj")
            .Select(b => b.DatumUhrady)
            .ToList();
        datumy.AddRange(db.PokladniDoklady
            .Where(p => p.PrijataFakturaId == faktura.Id && p.Smer == "Výdej")
            .Select(p => p.DatumUhrady)
            .ToList());
        decimal pridano = 0;
        int pocet = 0;

        // Oldest records are assigned first. A record larger than what remains is skipped, but
        // later ones can still fit: with 1000 due and records of 600, 500 and 400, the 600 and the
        // 400 are linked and the 500 is not.
        var bankovni = db.BankovniDoklady
            .Where(b => b.PrijataFakturaId == null &&
                        b.VydanaFakturaId == null &&
                        b.PokladniDokladId == null &&
                        b.Smer == "Výdaj" &&
                        b.VariabilniSymbol != null)
            .ToList()
            .Where(b => NormalizovatVariabilniSymbol(b.VariabilniSymbol) == vs)
            .OrderBy(b => b.DatumUhrady)
            .ThenBy(b => b.Id)
            .ToList();
        foreach (var doklad in bankovni)
        {
            if (!LzePriradit(doklad.Castka, zbyva))
                continue;

            doklad.PrijataFakturaId = faktura.Id;
            doklad.KontaktId = faktura.KontaktId;
            doklad.PredkontaceId = faktura.PredkontaceId;
            PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, doklad);

            zbyva -= doklad.Castka;
            pridano += doklad.Castka;
            datumy.Add(doklad.DatumUhrady);
            pocet++;
        }

        var pokladni = db.PokladniDoklady
            .Where(p => p.PrijataFakturaId == null &&
                        p.Smer == "Výdej" &&
                        p.VariabilniSymbol != null)
            .ToList()
            .Where(p => NormalizovatVariabilniSymbol(p.VariabilniSymbol) == vs)
            .OrderBy(p => p.DatumUhrady)
            .ThenBy(p => p.Id)
            .ToList();
        foreach (var doklad in pokladni)
        {
            if (!LzePriradit(doklad.Castka, zbyva))
                continue;

            doklad.PrijataFakturaId = faktura.Id;
            doklad.KontaktId = faktura.KontaktId;
            doklad.PredkontaceId = faktura.PredkontaceId;
            PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, doklad);

            zbyva -= doklad.Castka;
            pridano += doklad.Castka;
            datumy.Add(doklad.DatumUhrady);
            pocet++;
        }

        faktura.UhrazenoCelkem = puvodniUhrazeno + pridano;
        // The date is cleared only when this call linked something and the invoice is still short.
        // Otherwise an existing date stays as it is.
        if (faktura.UhrazenoCelkem >= faktura.CelkemSDph && datumy.Count > 0)
            faktura.DatumUhrady = datumy.Max();
        else if (faktura.UhrazenoCelkem < faktura.CelkemSDph && pocet > 0)
            faktura.DatumUhrady = null;

        return pocet;
    }

    public static bool AutomatickySparovatBankovniDoklad(UcetniDatabaze db, BankovniDoklad doklad)
    {
        if (doklad.Smer != "Výdaj" ||
            doklad.PrijataFakturaId != null ||
            doklad.VydanaFakturaId != null ||
            doklad.PokladniDokladId != null ||
            doklad.Castka <= 0)
            return false;

        var vs = NormalizovatVariabilniSymbol(doklad.VariabilniSymbol);
        if (vs == null) return false;

        var kandidati = db.PrijateFaktury
            .Where(f => f.UhrazenoCelkem < f.CelkemSDph)
            .ToList()
            .Where(f => NormalizovatVariabilniSymbol(f.VariabilniSymbol) == vs)
            .ToList();
        // If several invoices share the symbol, only those whose remaining amount equals the
        // payment exactly are kept. With 500 and 800 due, a payment of 800 picks the second. With
        // 800 due on both, nothing is matched.
        if (kandidati.Count > 1)
            kandidati = kandidati.Where(f => f.CelkemSDph - f.UhrazenoCelkem == doklad.Castka).ToList();
        if (kandidati.Count != 1) return false;

        var faktura = kandidati[0];
        if (faktura.PredkontaceId == null) return false;
        if (SoucetNavazanychUhrad(db, faktura.Id) > faktura.UhrazenoCelkem)
            return false;

        decimal puvodniUhrazeno = faktura.UhrazenoCelkem;
        decimal zbyva = faktura.CelkemSDph - puvodniUhrazeno;
        if (!LzePriradit(doklad.Castka, zbyva)) return false;

        doklad.PrijataFakturaId = faktura.Id;
        doklad.KontaktId = faktura.KontaktId;
        doklad.PredkontaceId = faktura.PredkontaceId;

        faktura.UhrazenoCelkem = puvodniUhrazeno + doklad.Castka;
        if (faktura.UhrazenoCelkem >= faktura.CelkemSDph)
        {
            // The query reads stored rows, where this record is not yet linked, so its date is
            // added explicitly.
            var datumy = db.BankovniDoklady
                .Where(b => b.PrijataFakturaId == faktura.Id && b.Smer == "Výdaj")
                .Select(b => b.DatumUhrady)
                .ToList();
            datumy.AddRange(db.PokladniDoklady
                .Where(p => p.PrijataFakturaId == faktura.Id && p.Smer == "Výdej")
                .Select(p => p.DatumUhrady)
                .ToList());
            datumy.Add(doklad.DatumUhrady);
            faktura.DatumUhrady = datumy.Max();
        }
        else
        {
            faktura.DatumUhrady = null;
        }

        return true;
    }

    /// <summary>
    /// The nullable cast with ?? 0m gives zero when no records are linked.
    /// </summary>
    private static decimal SoucetNavazanychUhrad(UcetniDatabaze db, int fakturaId)
        => (db.BankovniDoklady.Where(b => b.PrijataFakturaId == fakturaId && b.Smer == "Výdaj").Sum(b => (decimal?)b.Castka) ?? 0m) +
           (db.PokladniDoklady.Where(p => p.PrijataFakturaId == fakturaId && p.Smer == "Výdej").Sum(p => (decimal?)p.Castka) ?? 0m);

    /// <summary>
    /// Rejects zero and negative amounts and any amount that would overpay: 300 fits 300 but not
    /// 299.
    /// </summary>
    private static bool LzePriradit(decimal castka, decimal zbyva)
        => castka > 0m && castka <= zbyva && zbyva > 0m;

    private static string? NormalizovatVariabilniSymbol(string? variabilniSymbol)
    {
        if (string.IsNullOrWhiteSpace(variabilniSymbol)) return null;
        var normalized = variabilniSymbol.Trim();
        // Numeric symbols are re-printed so that leading zeros don't matter ("00123" becomes
        // "123"). Other text is only trimmed, and blank input yields null.
        return long.TryParse(normalized, out var vs) ? vs.ToString() : normalized;
    }
}
