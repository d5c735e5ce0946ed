/*
 * Builds a read-only yearly summary for one accounting year. It loads that year's journal records,
 * issued invoices (excluding templates), received invoices and bank documents into memory once,
 * then aggregates them with LINQ to Objects into income and expense totals, overdue amounts, a
 * count of unmatched bank movements, monthly taxable figures, a per-template breakdown and the top
 * five partners. Bank and cash balances and the year's settings come from AgendaSluzba, and order
 * and contact counts are queried directly. The cutoff date drives the overdue checks and the
 * balances, while the income and expense totals ignore it.
 */
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

// Statistiky (roční přehled účetní agendy). Metody NEUKLÁDAJÍ nic;
// staví nad agregacemi z DB a z existujících služeb.

/// <summary>
/// Statistiky agendy — startovací dashboard (čísla v kostce + úkoly) + analytické
/// rozpady (měsíce, předkontace, partneři). Používá se JEN pro zobrazení — žádný
/// zápis do DB, žádná vazba na UI.
/// </summary>
public static class StatistikySluzba
{
    /// <summary>Načte přehled za daný účetní rok ke dni `keDni` (default = dnešek). Zůstatky
    /// banky a pokladny se berou z AgendaSluzba.</summary>
    public static PrehledAgendy Nacist(UcetniDatabaze db, int ucetniRok, DateTime? keDni = null)
    {
        // Time is dropped so the cutoff compares day-exact with DatumSplatnosti.Date. For example,
        // keDni 2024-03-10 with ucetniRok 2024 keeps the cutoff at 2024-03-10, but with ucetniRok
        // 2023 it becomes 2023-12-31.
        var dnes = (keDni ?? DateTime.Today).Date;
        var konecOdbobi = dnes;
        // Pokud parametr `keDni` míří do jiného roku než `ucetniRok` (typicky
        // explicitní rok v testu), agreguje se za CELÝ rok —
        // konec = 31.12. daného `ucetniRok`.
        if (konecOdbobi.Year != ucetniRok) konecOdbobi = new DateTime(ucetniRok, 12, 31);

        // Načtení za rok naráz — pak lokální LINQ to Objects.
        var zaznamy = db.PenezniDenikZaznamy.Where(z => z.UcetniRok == ucetniRok).ToList();
        // Invoices flagged JeVzor are left out, so they never reach the totals, the overdue
        // figures or the top customers.
        var faktVydane = db.VydaneFaktury.Where(f => !f.JeVzor && f.UcetniRok == ucetniRok).ToList();
        var faktPrijate = db.PrijateFaktury.Where(f => f.UcetniRok == ucetniRok).ToList();
        var doklBanka = db.BankovniDoklady.Where(d => d.UcetniRok == ucetniRok).ToList();
        var doklPokl = db.PokladniDoklady.Where(d => d.UcetniRok == ucetniRok).ToList();

        // Banka — spárováno = pohyb v deníku s doplněnou předkontací.
        var bankovniDokladyVDeniku = zaznamy
            .Where(z => z.BankovniDokladId != null && z.PredkontaceId != null)
            .Select(z => z.BankovniDokladId!.Value)
            .ToHashSet();
        // A bank document counts as unmatched only when it has no issued-invoice link, no
        // received-invoice link and no template of its own, and no journal record with a template
        // points to it. Any one of these is enough to treat it as matched.
        var nespMovements = doklBanka.Count(d =>
            d.VydanaFakturaId == null && d.PrijataFakturaId == null && d.PredkontaceId == null
            && !bankovniDokladyVDeniku.Contains(d.Id));

        // Po splatnosti — Částka = SUMA zbývá-k-úhradě (Celkem - UhrazenoCelkem).
        // Negativní zbytek (přeplatek) se v součtu NEpouští.
        var vydaneUhrazenoCelkem = faktVydane.Sum(f => f.UhrazenoCelkem);
        var prijateUhrazenoCelkem = faktPrijate.Sum(f => f.UhrazenoCelkem);
        // An invoice is overdue when its due date is strictly before the cutoff and something is
        // still owed, so one due on the cutoff day is not overdue. For example, a total of 1000
        // with 400 paid adds 600, while 1200 paid gives 0 and is skipped.
        var ftf = faktVydane.Where(f => f.DatumSplatnosti.Date < konecOdbobi && Zbyva(f.CelkemSDph, f.UhrazenoCelkem) > 0).Sum(f => Zbyva(f.CelkemSDph, f.UhrazenoCelkem));
        var ftz = faktPrijate.Where(f => f.DatumSplatnosti.Date < konecOdbobi && Zbyva(f.CelkemSDph, f.UhrazenoCelkem) > 0).Sum(f => Zbyva(f.CelkemSDph, f.UhrazenoCelkem));

        // ── Analytika — rozpady nad načtenými záznamy. ─────────────────────────────────

        // Předkontace — klíč = (PredkontaceId, Smer, JeDanovy).
        var predkontace = db.Predkontace.ToDictionary(p => p.Id);
        // Each distinct template id, direction and tax flag forms its own row, so records without
        // a template split into up to four rows, one for each direction and flag. Rows are sorted
        // from the largest total down.
        var rozpadP = zaznamy
            .GroupBy(z => new { z.PredkontaceId, z.Smer, z.JeDanovy })
            .Select(g =>
            {
                // The empty branch relies on TryGetValue having set p. The else branch covers a
                // null id, where TryGetValue is not called, and an id missing from the dictionary.
                if (g.Key.PredkontaceId is not null && predkontace.TryGetValue(g.Key.PredkontaceId.Value, out var p)) { }
                else p = null;
                // Any direction other than "Vydej" is labelled as income here.
                return new RozpadPredkontace
                {
                    Zkratka = p?.Zkratka ?? "—",
                    Nazev = p?.Nazev ?? "Bez předkontace",
                    Smer = g.Key.Smer == "Vydej" ? "Výdaj" : "Příjem",
                    DanovyDopad = g.Key.JeDanovy ? "Daňový" : "Nedaňový",
                    Celkem = g.Sum(z => z.Castka),
                };
            })
            .OrderByDescending(r => r.Celkem)
            .ToList();

        // Měsíce — 12 buněk (pro sloupcový pruh), jen daňové záznamy daného `ucetniRok`.
        var mesice = Enumerable.Range(1, 12)
            .Select(m =>
            {
                // This also filters by the calendar year of Datum, so a record of this UcetniRok
                // dated in another year counts in the yearly totals but in no month.
                var zm = zaznamy.Where(z => z.Datum.Year == ucetniRok && z.Datum.Month == m && z.JeDanovy);
                // Directions are matched as exact strings, so a record with any other value falls
                // into neither sum.
                var prij = zm.Where(z => z.Smer == "Prijem").Sum(z => z.Castka);
                var vyd = zm.Where(z => z.Smer == "Vydej").Sum(z => z.Castka);
                return new MesicniPrehled
                {
                    Mesic = m,
                    NazevMesice = NazvyMesicu[m - 1],
                    DanovePrijmy = prij,
                    DanoveVydaje = vyd,
                };
            })
            .ToList();

        // Sums all of the year's records with the given tax flag and direction, regardless of the
        // cutoff date.
        decimal SoucetSmeru(bool danovy, string smer) =>
            zaznamy.Where(z => z.JeDanovy == danovy && z.Smer == smer).Sum(z => z.Castka);

        // Open orders count both received and issued orders of the year whose status is neither
        // "Vyřízená" nor "Zrušená". The contact count covers the whole address book, not just one
        // year.
        return new PrehledAgendy
        {
            UcetniRok = ucetniRok,
            DanovePrijmy = SoucetSmeru(true, "Prijem"),
            DanoveVydaje = SoucetSmeru(true, "Vydej"),
            NastaveniAgendy = AgendaSluzba.NacistAgenduProRok(db, ucetniRok),
            NedanovePrijmy = SoucetSmeru(false, "Prijem"),
            NedanoveVydaje = SoucetSmeru(false, "Vydej"),
            ZustatekBanka = AgendaSluzba.SpocitatKonecnyStavBanky(db, ucetniRok, konecOdbobi),
            ZustatekPokladna = AgendaSluzba.SpocitatKonecnyStavPokladny(db, ucetniRok, konecOdbobi),
            VydaneCelkem = faktVydane.Sum(f => f.CelkemSDph),
            VydaneUhrazeno = vydaneUhrazenoCelkem,
            VydaneZbyvaUhradit = faktVydane.Sum(f => Zbyva(f.CelkemSDph, f.UhrazenoCelkem)),
            VydanePoSplatnostiCastka = ftf,
            VydanePoSplatnostiPocet = faktVydane.Count(f => f.DatumSplatnosti.Date < konecOdbobi && Zbyva(f.CelkemSDph, f.UhrazenoCelkem) > 0),
            PrijateCelkem = faktPrijate.Sum(f => f.CelkemSDph),
            PrijateUhrazeno = prijateUhrazenoCelkem,
            PrijateZbyvaUhradit = faktPrijate.Sum(f => Zbyva(f.CelkemSDph, f.UhrazenoCelkem)),
            PrijatePoSplatnostiCastka = ftz,
            PrijatePoSplatnostiPocet = faktPrijate.Count(f => f.DatumSplatnosti.Date < konecOdbobi && Zbyva(f.CelkemSDph, f.UhrazenoCelkem) > 0),
            NespárovaneBankovniPohybyPocet = nespMovements,
            OtevreneObjednavkyPocet = db.PrijateObjednavky.Count(o => o.UcetniRok == ucetniRok && o.Stav != "Vyřízená" && o.Stav != "Zrušená")
                                   + db.VydaneObjednavky.Count(o => o.UcetniRok == ucetniRok && o.Stav != "Vyřízená" && o.Stav != "Zrušená"),
            PocetKontaktu = db.Adresar.Count(),

            Mesice = mesice,
            RozpadPredkontaci = rozpadP,
            TopOdberatele = NejvyssiPartneri(faktVydane.Select(f => (f.OdberatelNazev, f.CelkemSDph))),
            TopDodavatele = NejvyssiPartneri(faktPrijate.Select(f => (f.DodavatelNazev, f.CelkemSDph))),
        };
    }

    /// <summary>
    /// Indexed by month minus one, so month 1 maps to element 0.
    /// </summary>
    private static readonly string[] NazvyMesicu =
        { "Leden", "Únor", "Březen", "Duben", "Květen", "Červen", "Červenec", "Srpen", "Září", "Říjen", "Listopad", "Prosinec" };

    // ── Pomocné — zbývá k úhradě a agregace partnerů pro "Top odběratelé/dodavatelé" ───────────
    // Zbývá = max(0, Celkem - Uhrazeno); přeplatek se počítá jako nula.
    internal static decimal Zbyva(decimal celkem, decimal uhrazeno) => Math.Max(0m, celkem - uhrazeno);

    // Top-5 partnerů podle součtu fakturované částky.
    internal static IReadOnlyList<TopPartner> NejvyssiPartneri(IEnumerable<(string Nazev, decimal Celkem)> zdroj)
    {
        // Names are trimmed and grouped case-insensitively under the current culture, and each
        // group keeps the form it first met. Blank or null names are pooled under one placeholder.
        // Ties on the total are ordered by name, and fewer than five groups give a shorter list.
        return zdroj
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Nazev) ? "(Neznámý partner)" : x.Nazev.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new TopPartner { Nazev = g.Key, PocetDokladu = g.Count(), Celkem = g.Sum(x => x.Celkem) })
            .OrderByDescending(x => x.Celkem)
            .ThenBy(x => x.Nazev)
            .Take(5)
            .ToList();
    }
}
