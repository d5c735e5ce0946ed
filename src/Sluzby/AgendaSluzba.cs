/*
 * Keeps one settings row per accounting year and derives year-end bank and cash balances as the
 * stored opening balance plus that year's receipts minus its expenses. Every settings read goes
 * through NacistAgenduProRok, so the non-VAT-payer override applies to all callers.
 * ZalozitNovyUcetniRok creates a new year from any earlier year, copying its settings and closing
 * balances and optionally locking it. PrevestKonecneStavyZPredchozihoRoku refreshes the opening
 * balances of an existing year from the year directly before it.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Práce s celým daňovým/účetním rokem jako agendou.
    /// Podpora plátců DPH zůstává připravená i v datovém modelu, ale v aktivní verzi programu
    /// ji UI uživateli nenabízí a plnění DPH nepočítá.
    /// </summary>
    public static class AgendaSluzba
    {
        /// <summary>
        /// While false, loaded payer records read as non-payers and new years are created as
        /// non-payers.
        /// </summary>
        public const bool PodporovatPlatceDph = false;

        public const string PoznamkaNeplatceDph = "V této verzi programu (1.0.8-beta) je podporována pouze evidence pro neplátce DPH.";

        /// <summary>
        /// Returns null when the year has no settings row. Marking the flag as unmodified stops a
        /// later SaveChanges on the same context, such as those in this class, from writing the
        /// forced false back, so the stored payer value is kept.
        /// </summary>
        public static NastaveniAgendy? NacistAgenduProRok(UcetniDatabaze db, int rok)
        {
            var agenda = db.NastaveniAgendy.FirstOrDefault(a => a.UcetniRok == rok);

            // Starší záznam plátce DPH se v paměti přepne na neplátce, ale změna se do databáze neukládá.
            if (!PodporovatPlatceDph && agenda != null && agenda.JePlatceDph)
            {
                agenda.JePlatceDph = false;
                db.Entry(agenda).Property(a => a.JePlatceDph).IsModified = false;
            }

            return agenda;
        }

        public static bool JeRokUzamceny(UcetniDatabaze db, int rok)
        {
            // A year with no settings row counts as unlocked.
            return NacistAgenduProRok(db, rok)?.JeUzavreny == true;
        }

        /// <summary>
        /// Only documents of the given year count, and a missing settings row gives an opening
        /// balance of 0. Sums run in memory after ToList. Example: opening 10 000, receipts 5 000,
        /// expenses 3 000 gives 12 000.
        /// </summary>
        public static decimal SpocitatKonecnyStavBanky(UcetniDatabaze db, int rok, DateTime? keDni = null)
        {
            var agenda = NacistAgenduProRok(db, rok);
            decimal pocatecni = agenda?.PocatecniStavBanka ?? 0m;

            var doklady = db.BankovniDoklady.Where(d => d.UcetniRok == rok);

            // The cutoff compares dates only and is inclusive, so a document paid at any time on
            // keDni is counted.
            if (keDni.HasValue)
                doklady = doklady.Where(d => d.DatumUhrady.Date <= keDni.Value.Date);

            var seznam = doklady.ToList();

            // Only the exact direction strings "Příjem" and "Výdaj" are summed; documents with any
            // other value have no effect on the balance.
            decimal prijmy = seznam.Where(d => d.Smer == "Příjem").Sum(d => d.Castka);
            decimal vydaje = seznam.Where(d => d.Smer == "Výdaj").Sum(d => d.Castka);

            return pocatecni + prijmy - vydaje;
        }

        /// <summary>
        /// Same computation as the bank balance, but over cash documents and starting from the
        /// opening cash balance.
        /// </summary>
        public static decimal SpocitatKonecnyStavPokladny(UcetniDatabaze db, int rok, DateTime? keDni = null)
        {
            var agenda = NacistAgenduProRok(db, rok);
            decimal pocatecni = agenda?.PocatecniStavPokladna ?? 0m;

            var doklady = db.PokladniDoklady.Where(d => d.UcetniRok == rok);

            if (keDni.HasValue)
                doklady = doklady.Where(d => d.DatumUhrady.Date <= keDni.Value.Date);

            var seznam = doklady.ToList();

            decimal prijmy = seznam.Where(d => d.Smer == "Příjem").Sum(d => d.Castka);
            // Cash expenses match the exact string "Výdej"; any other direction value is ignored.
            decimal vydaje = seznam.Where(d => d.Smer == "Výdej").Sum(d => d.Castka);

            return pocatecni + prijmy - vydaje;
        }

        /// <summary>
        /// Vloží do počátečních stavů cílového roku konečné zůstatky zdrojového ročníku.
        /// Původní doklady se nemění.
        /// </summary>
        public static void PrevestKonecneStavyZPredchozihoRoku(UcetniDatabaze db, int cilovyRok)
        {
            // The source is always the year directly before the target and both must exist; the
            // target's opening balances are overwritten regardless of its lock flag.
            var cil = NacistAgenduProRok(db, cilovyRok);

            if (cil == null)
                throw new InvalidOperationException($"Účetní rok {cilovyRok} ještě není založen.");

            int zdrojovyRok = cilovyRok - 1;
            var zdroj = NacistAgenduProRok(db, zdrojovyRok);

            if (zdroj == null)
                throw new InvalidOperationException($"Předchozí účetní rok {zdrojovyRok} není založen.");

            cil.PocatecniStavBanka = SpocitatKonecnyStavBanky(db, zdrojovyRok);
            cil.PocatecniStavPokladna = SpocitatKonecnyStavPokladny(db, zdrojovyRok);

            db.SaveChanges();
        }

        public static void ZalozitNovyUcetniRok(UcetniDatabaze db, int zdrojovyRok, int novyRok, bool uzamknoutZdrojovyRok)
        {
            // Gaps between years are allowed: going from 2023 to 2025, the new year takes its
            // opening balances from 2023, not 2024.
            if (novyRok <= zdrojovyRok)
                throw new ArgumentOutOfRangeException(nameof(novyRok), "Cílový rok musí být vyšší než zdrojový rok.");

            // Checked first, so an existing year is never replaced.
            if (NacistAgenduProRok(db, novyRok) != null)
                throw new InvalidOperationException($"Účetní rok {novyRok} už je založen.");

            var zdrojI = NacistAgenduProRok(db, zdrojovyRok);

            if (zdrojI == null)
                throw new InvalidOperationException($"Zdrojový účetní rok {zdrojovyRok} není založen.");

            var novaAgenda = KopirovatNastaveni(zdrojI, novyRok);
            novaAgenda.JeUzavreny = false;
            novaAgenda.PocatecniStavBanka = SpocitatKonecnyStavBanky(db, zdrojovyRok);
            novaAgenda.PocatecniStavPokladna = SpocitatKonecnyStavPokladny(db, zdrojovyRok);

            // The new row is saved before the number series are set up for the new year, and the
            // source is locked only afterwards in a separate save. A failure in a later step
            // therefore leaves the new year saved and the source unlocked.
            db.NastaveniAgendy.Add(novaAgenda);
            db.SaveChanges();

            CiselneRadySluzba.ZajistitVychoziRady(db, novyRok);

            if (uzamknoutZdrojovyRok)
            {
                zdrojI.JeUzavreny = true;
                db.SaveChanges();
            }
        }

        public static NastaveniAgendy KopirovatNastaveni(NastaveniAgendy zdroj, int novyRok)
        {
            // Copies the expense mode, VAT rates and limit, defaults and rounding, but not the
            // opening balances or lock flag, which the caller must set. The payer flag is forced
            // to false while support is off, even though the rates are still copied.
            return new NastaveniAgendy
            {
                UcetniRok = novyRok,
                RezimVydaju = zdroj.RezimVydaju,
                PausalProcento = zdroj.PausalProcento,

                // V této verzi se nový ročník zakládá jako neplátce DPH, bez ohledu na starší uložené nastavení.
                JePlatceDph = PodporovatPlatceDph ? zdroj.JePlatceDph : false,
                ZakladniSazbaDph = zdroj.ZakladniSazbaDph,
                SnizenaSazbaDph = zdroj.SnizenaSazbaDph,
                LimitObratuDph = zdroj.LimitObratuDph,

                VychoziSplatnostDny = zdroj.VychoziSplatnostDny,
                VychoziFormaUhrady = zdroj.VychoziFormaUhrady,
                VychoziJednotka = zdroj.VychoziJednotka,
                VychoziPredkontaceVydaneId = zdroj.VychoziPredkontaceVydaneId,
                VychoziPredkontacePrijateId = zdroj.VychoziPredkontacePrijateId,
                VychoziTextPredPolozkami = zdroj.VychoziTextPredPolozkami,
                VychoziTextPaticka = zdroj.VychoziTextPaticka,

                ZaokrouhleniBezhotovostne = zdroj.ZaokrouhleniBezhotovostne,
                ZaokrouhleniHotovost = zdroj.ZaokrouhleniHotovost
            };
        }
    }
}
