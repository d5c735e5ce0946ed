/*
 * Marks each bank statement entry with how it matches the cash journal and, where possible, with
 * the ledger balance after it. Vypocitat groups entries by fiscal year and sets each entry's match
 * state from the journal rows linked to it, using StavZaznamu. It then walks the days in date
 * order, starting from the year's opening bank balance. Within a day, UrcitPoradi rebuilds the
 * statement order from the bank's own balances; when it cannot, only the day's total is carried
 * forward. Only the objects passed in are changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Read-only běhový správce kontroly návaznosti zůstatků bankovního výpisu a účetního deníku. Pracuje pouze s
    /// předem načtenými daty a ukládá výsledek do přechodných polí bankovních dokladů; nemění databázi.
    /// </summary>
    public static class PorovnaniBankovnichZustatkuSluzba
    {
        public static void Vypocitat(IEnumerable<BankovniDoklad> doklady, IEnumerable<NastaveniAgendy> agendy,
            IEnumerable<PenezniDenikZaznam> denik)
        {
            // ToDictionary throws if two settings share a fiscal year; the value is that year's
            // opening bank balance, where the running total starts.
            var banky = agendy.ToDictionary(a => a.UcetniRok, a => a.PocatecniStavBanka);
            // Journal rows with no bank document id are dropped. The lookup yields an empty
            // sequence for an entry with no linked rows, so the count below tells missing,
            // duplicate and single matches apart.
            var zaznamyBanky = denik.Where(z => z.BankovniDokladId.HasValue)
                .ToLookup(z => z.BankovniDokladId!.Value);

            foreach (var rok in doklady.GroupBy(d => d.UcetniRok))
            {
                foreach (var pohyb in rok)
                {
                    // Explicitní NULL brání tomu, aby se při více kandidátech z dřívějšího běhu zobrazila stará hodnota.
                    pohyb.ZustatekUcetnictviPoPohybu = null;
                    pohyb.PocetNezarazenychDoPohybu = null;
                    pohyb.PoradiVeDni = 0;
                    var kandidati = zaznamyBanky[pohyb.Id].ToList();
                    pohyb.StavZarazeni = kandidati.Count == 0 ? "Chybí v deníku"
                        : kandidati.Count != 1 ? "Nesoulad deníku" : StavZaznamu(pohyb, kandidati[0]);
                }

                if (!banky.TryGetValue(rok.Key, out var zustatek))
                    continue;

                // Více účtů v jednom roce sdílí jeden deník, proto jejich finanční zůstatky neslučujeme.
                bool viceUctu = rok.Select(d => d.ImportovanyUcet)
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any();
                // PodepsanaCastka would treat any other direction as an expense, so such a year
                // gets no balances at all.
                if (viceUctu || rok.Any(d => d.Smer is not ("Příjem" or "Výdaj")))
                    continue;

                int nezarazene = 0;
                foreach (var den in rok.GroupBy(d => d.DatumUhrady.Date).OrderBy(g => g.Key))
                {
                    var skupina = den.ToList();
                    var serazene = UrcitPoradi(skupina);
                    if (serazene == null)
                    {
                        // Bez bezpečného pořadí pohybů se započte pouze denní součet.
                        zustatek += skupina.Where(d => d.StavZarazeni == "Zařazeno").Sum(PodepsanaCastka);
                        // Entries of such a day keep the null balances and order 0 set at the
                        // start of the year loop.
                        nezarazene += skupina.Count(d => d.StavZarazeni != "Zařazeno");
                        continue;
                    }

                    int poradi = 0;
                    foreach (var pohyb in serazene)
                    {
                        pohyb.PoradiVeDni = ++poradi;
                        // Only matched entries move the balance; unmatched ones are counted, so
                        // each row shows how many entries of the year so far are missing from its
                        // figure.
                        if (pohyb.StavZarazeni == "Zařazeno")
                            zustatek += PodepsanaCastka(pohyb); else nezarazene++;
                        pohyb.ZustatekUcetnictviPoPohybu = zustatek;
                        pohyb.PocetNezarazenychDoPohybu = nezarazene;
                    }
                }
            }
        }

        /// <summary>
        /// Needs the Banka agenda, the same year, day, amount and template, and the same direction
        /// (the journal spells it without diacritics). A full match with no template gives
        /// Nezařazeno.
        /// </summary>
        private static string StavZaznamu(BankovniDoklad d, PenezniDenikZaznam z)
            => z.ZdrojAgenda == "Banka" && z.UcetniRok == d.UcetniRok
               && z.Datum.Date == d.DatumUhrady.Date && z.Castka == d.Castka
               && ((d.Smer == "Příjem" && z.Smer == "Prijem") || (d.Smer == "Výdaj" && z.Smer == "Vydej"))
               && z.PredkontaceId == d.PredkontaceId
               ? (z.PredkontaceId.HasValue ? "Zařazeno" : "Nezařazeno") : "Nesoulad deníku";

        private static decimal PodepsanaCastka(BankovniDoklad d)
            => d.Smer == "Příjem" ? d.Castka : -d.Castka;

        /// <summary>Sestaví pořadí pouze tehdy, když pro každý pohyb existuje jeden průchod rozdílem zůstatků.</summary>
        private static List<BankovniDoklad>? UrcitPoradi(List<BankovniDoklad> pohyby)
        {
            if (pohyby.Count == 1)
                return pohyby;
            if (pohyby.Any(d => !d.ZustatekBankyPoPohybu.HasValue))
                return null;

            // Balance before an entry is its bank balance after it minus its signed amount; an
            // income of 200 ending at 1200 started at 1000.
            var pred = pohyby.ToDictionary(d => d, d => d.ZustatekBankyPoPohybu!.Value - PodepsanaCastka(d));
            // The opening balance is the one value that occurs once more as a before-balance than
            // as an after-balance. With A (income 200, 1000→1200) and B (expense 50, 1200→1150),
            // 1000 scores 1, 1200 scores 0 and 1150 scores −1, so the chain starts at 1000.
            var nezname = pohyby.Select(d => d.ZustatekBankyPoPohybu!.Value)
                .Concat(pred.Values).Distinct().Where(v => pred.Values.Count(p => p == v)
                    - pohyby.Count(d => d.ZustatekBankyPoPohybu == v) == 1).ToList();
            if (nezname.Count != 1)
                return null;

            var serazene = new List<BankovniDoklad>();
            var zbyle = new List<BankovniDoklad>(pohyby);
            var stav = nezname[0];
            while (zbyle.Count > 0)
            {
                // In the example this picks A, then B. If no entry starts at the current balance,
                // the chain breaks and the day is treated as unordered.
                var kandidati = zbyle.Where(d => pred[d] == stav).Take(2).ToList();
                if (kandidati.Count != 1)
                    return null; // Více pohybů se stejnou předchozí hodnotou by vynutilo libovolné pořadí.

                var dalsi = kandidati[0];
                serazene.Add(dalsi);
                zbyle.Remove(dalsi);
                stav = dalsi.ZustatekBankyPoPohybu!.Value;
            }

            return serazene;
        }
    }
}
