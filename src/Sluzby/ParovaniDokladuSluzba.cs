/*
 * Pairs bank and cash payment records with issued or received invoices, keeps each invoice's paid
 * total and payment date in step, and reverses such pairings. A public pairing call runs guard
 * checks (transfer link, split-off overpayment, locked year, existing pairing, direction, positive
 * amount) and then hands off to one of four private routines, one per record kind and invoice
 * kind, that follow the same sequence. When a payment exceeds what is still owed and splitting is
 * allowed, the payment is cut to the owed amount and a new record carrying the excess is created
 * with ZdrojovyDokladPreplatkuId pointing back to it. That back-link is what the unpair and delete
 * methods use to refuse acting on the split-off record and to fold it back into its source.
 * Affected records are passed to PenezniDenikSluzba after each change, and this class calls
 * SaveChanges only right after adding a freshly created overpayment record.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using System;
using System.Collections.Generic;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Stateless; every method works on the UcetniDatabaze passed in, so pairing, split and unpair
    /// changes accumulate in that context's change tracker.
    /// </summary>
    public static class ParovaniDokladuSluzba
    {
        /// <summary>
        /// Predicts, before pairing, whether castkaDokladu would overpay the invoice, so the caller
        /// can ask the user about splitting. Remaining is CelkemSDph minus UhrazenoCelkem: total
        /// 1000, paid 600 and payment 500 give remaining 400 and overpayment 100.
        /// </summary>
        public static InfoPreplatku OveritPreplatek(UcetniDatabaze db, decimal castkaDokladu, int fakturaId, bool jeVydanaFaktura)
        {
            if (jeVydanaFaktura)
            {
                var faktura = db.VydaneFaktury.Find(fakturaId);
                // A missing issued invoice, or one marked JeVzor, yields an all-empty result that
                // reports no overpayment.
                if (faktura == null || faktura.JeVzor) return new InfoPreplatku(false, 0, 0, string.Empty);
                decimal zbyvaUhradit = faktura.CelkemSDph - faktura.UhrazenoCelkem;
                // Only a positive remainder counts, so an invoice already fully or over paid
                // reports no overpayment; the pairing routines refuse such an invoice separately
                // as fully paid.
                bool jePreplatek = zbyvaUhradit > 0 && castkaDokladu > zbyvaUhradit;
                return new InfoPreplatku(jePreplatek, zbyvaUhradit, jePreplatek ? castkaDokladu - zbyvaUhradit : 0, faktura.CisloDokladu);
            }
            else
            {
                // Received invoices are looked up without a JeVzor test; otherwise the arithmetic
                // matches the issued branch.
                var faktura = db.PrijateFaktury.Find(fakturaId);
                if (faktura == null) return new InfoPreplatku(false, 0, 0, string.Empty);
                decimal zbyvaUhradit = faktura.CelkemSDph - faktura.UhrazenoCelkem;
                bool jePreplatek = zbyvaUhradit > 0 && castkaDokladu > zbyvaUhradit;
                return new InfoPreplatku(jePreplatek, zbyvaUhradit, jePreplatek ? castkaDokladu - zbyvaUhradit : 0, faktura.CisloDokladu);
            }
        }

        /// <summary>
        /// Builds the split confirmation question from an InfoPreplatku produced by
        /// OveritPreplatek. The three amounts use N2 in the current culture, and the text reads
        /// sensibly only for a result that reports an overpayment.
        /// </summary>
        public static string SestavitTextPotvrzeniPreplatku(decimal castkaDokladu, InfoPreplatku info)
        {
            return $"Přijatá platba ({castkaDokladu:N2} Kč) je o {info.Preplatek:N2} Kč vyšší než zbývající dluh na faktuře č. {info.CisloFaktury} ({info.ZbyvaUhradit:N2} Kč).\n\n" +
                   $"Chcete doklad automaticky rozdělit?\n" +
                   $"• {info.ZbyvaUhradit:N2} Kč se spáruje jako plná úhrada faktury\n" +
                   $"• {info.Preplatek:N2} Kč se oddělí jako nedaňový přeplatek (k vrácení nebo zápočtu)";
        }

        /// <summary>
        /// The stated original amount is main plus overpayment, e.g. 1200 + 300 = 1500, which
        /// matches what the unpair loop restores by adding the linked record's amount back.
        /// </summary>
        public static string SestavitTextPotvrzeniZruseniSPreplatkem(string cisloHlavniho, decimal castkaHlavniho, string cisloPreplatku, decimal castkaPreplatku)
        {
            return $"Zrušením párování se zároveň zruší a odstraní oddělený přeplatek {cisloPreplatku} ({castkaPreplatku:N2} Kč) a doklad {cisloHlavniho} se vrátí na původní celkovou částku {castkaHlavniho + castkaPreplatku:N2} Kč.";
        }

        /// <summary>
        /// Returned whenever pairing, unpairing or deleting is tried on a split-off overpayment
        /// record; it points the user to the main record, whose unpair merges both.
        /// </summary>
        public static string SestavitTextOchranyPreplatku(string cisloHlavniho)
        {
            return $"Tento přeplatek vznikl rozdělením dokladu {cisloHlavniho} při párování s fakturou. Pro jeho zrušení použijte akci Zrušit párování u hlavního dokladu {cisloHlavniho}, čímž se oba doklady opět sloučí do původní částky.";
        }

        /// <summary>
        /// Finds a split-off record created from the given bank record through its back-link, or
        /// null if there is none.
        /// </summary>
        public static BankovniDoklad? NajitNavazanyPreplatekBanky(UcetniDatabaze db, int zdrojovyBankovniDokladId)
            => db.BankovniDoklady.FirstOrDefault(x => x.ZdrojovyDokladPreplatkuId == zdrojovyBankovniDokladId);

        /// <summary>
        /// Cash counterpart of the bank lookup, using the same back-link field on cash records.
        /// </summary>
        public static PokladniDoklad? NajitNavazanyPreplatekPokladny(UcetniDatabaze db, int zdrojovyPokladniDokladId)
            => db.PokladniDoklady.FirstOrDefault(x => x.ZdrojovyDokladPreplatkuId == zdrojovyPokladniDokladId);


        /// <summary>
        /// Returns the posting template for overpayments, PREPLATEK-P for income and PREPLATEK-V
        /// for expense. If it is missing, PredkontaceSluzba is asked to create the defaults and the
        /// lookup repeats; Single throws if the code is then absent or present more than once.
        /// </summary>
        public static Predkontace ZajistitPredkontaciPreplatku(UcetniDatabaze db, bool jePrijem)
        {
            string zkratka = jePrijem ? "PREPLATEK-P" : "PREPLATEK-V";
            var predkontace = db.Predkontace.FirstOrDefault(p => p.Zkratka == zkratka);
            if (predkontace != null) return predkontace;
            PredkontaceSluzba.ZajistitVychoziPredkontace(db);
            return db.Predkontace.Single(p => p.Zkratka == zkratka);
        }

        /// <summary>
        /// Entry point for pairing a bank record. Every check runs before anything is modified, so
        /// a refusal leaves the record and the invoice untouched. With povolitRozdeleniPreplatku
        /// false, a payment larger than the remainder is refused instead of split.
        /// </summary>
        public static VysledekParovani SparovatBankovniDoklad(UcetniDatabaze db, BankovniDoklad bankDoklad, int fakturaId, bool jeVydanaFaktura, bool povolitRozdeleniPreplatku = false)
        {
            // A record tied to a cash transfer cannot be paired.
            if (bankDoklad.PokladniDokladId.HasValue)
                return new VysledekParovani(false, "Bankovní doklad je již součástí převodu do pokladny a nelze jej spárovat s fakturou.", false, 0, false, 0);
            // A split-off overpayment record is protected; the message names its source record, or
            // the source ID if that record can no longer be found.
            if (bankDoklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var zdroj = db.BankovniDoklady.Find(bankDoklad.ZdrojovyDokladPreplatkuId.Value)?.CisloDokladu ?? $"ID {bankDoklad.ZdrojovyDokladPreplatkuId.Value}";
                return new VysledekParovani(false, SestavitTextOchranyPreplatku(zdroj), false, 0, false, 0);
            }
            // The year lock is checked on the payment record's UcetniRok, not on the invoice.
            if (AgendaSluzba.JeRokUzamceny(db, bankDoklad.UcetniRok))
                return new VysledekParovani(false, "Párování záznamu v uzamčeném účetním roce nelze změnit.", false, 0, false, 0);
            // A record carries at most one invoice link; an existing link of either kind must
            // first be removed with ZrusitParovaniBankovnihoDokladu.
            if (bankDoklad.VydanaFakturaId.HasValue || bankDoklad.PrijataFakturaId.HasValue)
                return new VysledekParovani(false, "Bankovní doklad už je spárován s fakturou.", false, 0, false, 0);

            var smerFaktury = jeVydanaFaktura ? "Příjem" : "Výdaj";
            // Issued invoices take only income records and received invoices only expense records,
            // compared as direction text.
            if (bankDoklad.Smer != smerFaktury)
                return new VysledekParovani(false, "Směr bankovního dokladu neodpovídá zvolenému typu faktury.", false, 0, false, 0);
            // Zero and negative amounts are refused, so the split below always deals with a
            // positive payment.
            if (bankDoklad.Castka <= 0)
                return new VysledekParovani(false, "Částka úhrady musí být kladná.", false, 0, false, 0);

            // From here on the invoice kind selects the routine; both routines do their own
            // invoice checks before any change.
            if (jeVydanaFaktura) return SparovatBankuSVydanouFakturou(db, bankDoklad, fakturaId, povolitRozdeleniPreplatku);
            return SparovatBankuSPrijatouFakturou(db, bankDoklad, fakturaId, povolitRozdeleniPreplatku);
        }

        /// <summary>
        /// Applies the payment to an issued invoice. It validates the invoice, checks existing
        /// links against UhrazenoCelkem, optionally splits off the excess, links the record, raises
        /// UhrazenoCelkem, refreshes the payment date and synchronizes the journal. It returns the
        /// remaining amount and any split details.
        /// </summary>
        private static VysledekParovani SparovatBankuSVydanouFakturou(UcetniDatabaze db, BankovniDoklad bankDoklad, int fakturaId, bool povolitRozdeleniPreplatku)
        {
            var faktura = db.VydaneFaktury.Find(fakturaId);
            if (faktura == null || faktura.JeVzor)
                return new VysledekParovani(false, "Vybraná vydaná faktura již neexistuje nebo je vzorem.", false, 0, false, 0);
            // The invoice must carry a posting template whose TypPohybu is income; the record then
            // takes over that template.
            if (!faktura.PredkontaceId.HasValue || db.Predkontace.Find(faktura.PredkontaceId.Value)?.TypPohybu != "Prijem")
                return new VysledekParovani(false, "Faktura nemá platnou příjmovou předkontaci. Nejprve ji upravte.", false, 0, false, 0);

            // Payments already linked to this invoice; the record being paired is not among them
            // because the entry method refused records that already have a link.
            var bankyFaktury = db.BankovniDoklady.Where(b => b.VydanaFakturaId == faktura.Id && b.Smer == "Příjem").ToList();
            var pokladnyFaktury = db.PokladniDoklady.Where(p => p.VydanaFakturaId == faktura.Id && p.Smer == "Příjem").ToList();
            // Consistency guard: linked payments may add up to at most UhrazenoCelkem. Links
            // summing to 700 against a recorded 600 stop the pairing.
            if (bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka) > faktura.UhrazenoCelkem)
                return new VysledekParovani(false, "Navázané úhrady převyšují evidovanou úhradu faktury. Proveďte audit dat.", false, 0, false, 0);

            // UhrazenoCelkem, not the sum of links, is the base for the remainder.
            decimal uhrazenoPredNavazanimi = faktura.UhrazenoCelkem;
            decimal zbyvaPredNavazanimi = faktura.CelkemSDph - uhrazenoPredNavazanimi;
            // A fully or over paid invoice accepts no further payment.
            if (zbyvaPredNavazanimi <= 0)
                return new VysledekParovani(false, "Faktura je již plně uhrazena.", false, 0, false, 0);

            decimal preplatek = 0;
            BankovniDoklad? navazanyPreplatek = null;
            // Split case: a record of 1500 against a remainder of 1200 becomes 1200, a new record
            // for 300 is built, and a note of the 300 is added to the message, trimmed to 255
            // characters.
            if (bankDoklad.Castka > zbyvaPredNavazanimi)
            {
                if (!povolitRozdeleniPreplatku)
                    return new VysledekParovani(false, "Částka dokladu převyšuje zbývající částku k úhradě faktury.", false, 0, false, 0);

                preplatek = bankDoklad.Castka - zbyvaPredNavazanimi;
                bankDoklad.Castka = zbyvaPredNavazanimi;
                bankDoklad.ZpravaProPrijemce = PridatPoznamkuRozdeleni(bankDoklad.ZpravaProPrijemce, preplatek, 255);
                // The new record is only built here; it is added to the context further down,
                // after the invoice totals are set.
                navazanyPreplatek = VytvoritNavazanyBankovniPreplatek(db, bankDoklad, preplatek, faktura.CisloDokladu, faktura.KontaktId, jePrijem: true);
            }

            // The record takes the invoice's contact and posting template, overwriting whatever it
            // had.
            bankDoklad.VydanaFakturaId = faktura.Id;
            bankDoklad.KontaktId = faktura.KontaktId;
            bankDoklad.PredkontaceId = faktura.PredkontaceId;
            // The new total is the old total plus the record's possibly cut amount, so a split
            // pairing pays the invoice exactly in full.
            faktura.UhrazenoCelkem = uhrazenoPredNavazanimi + bankDoklad.Castka;
            // Dates of all linked payments plus this one; the latest becomes the invoice's payment
            // date once it is fully paid, otherwise the date is cleared.
            var datumyUhrad = bankyFaktury.Select(b => b.DatumUhrady)
                .Concat(pokladnyFaktury.Select(p => p.DatumUhrady))
                .Append(bankDoklad.DatumUhrady);
            faktura.DatumUhrady = faktura.UhrazenoCelkem >= faktura.CelkemSDph ? datumyUhrad.Max() : null;
            if (navazanyPreplatek != null)
            {
                db.BankovniDoklady.Add(navazanyPreplatek);
                // Saving right after Add gives the new record its generated key before it goes to
                // the journal sync; the other changes are part of the same save only because they
                // are already tracked.
                db.SaveChanges();
                PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, navazanyPreplatek);
            }
            PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, bankDoklad);
            // Clamped at 0, so an invoice paid beyond its total reports nothing left to pay.
            decimal zbyvaUhradit = Math.Max(0, faktura.CelkemSDph - faktura.UhrazenoCelkem);
            // Result fields by position: success, message, whether something remains, the
            // remaining amount, whether a split happened, the excess, the new record's number and
            // the invoice number.
            return new VysledekParovani(true, null, zbyvaUhradit > 0, zbyvaUhradit, navazanyPreplatek != null, preplatek, navazanyPreplatek?.CisloDokladu, faktura.CisloDokladu);
        }

        /// <summary>
        /// Received-invoice version of the bank routine: the same steps with the expense direction,
        /// an expense posting-template check and the PrijataFakturaId link.
        /// </summary>
        private static VysledekParovani SparovatBankuSPrijatouFakturou(UcetniDatabaze db, BankovniDoklad bankDoklad, int fakturaId, bool povolitRozdeleniPreplatku)
        {
            var faktura = db.PrijateFaktury.Find(fakturaId);
            if (faktura == null)
                return new VysledekParovani(false, "Vybraná přijatá faktura již neexistuje.", false, 0, false, 0);
            if (!faktura.PredkontaceId.HasValue || db.Predkontace.Find(faktura.PredkontaceId.Value)?.TypPohybu != "Vydej")
                return new VysledekParovani(false, "Faktura nemá platnou výdajovou předkontaci. Nejprve ji upravte.", false, 0, false, 0);

            var bankyFaktury = db.BankovniDoklady.Where(b => b.PrijataFakturaId == faktura.Id && b.Smer == "Výdaj").ToList();
            var pokladnyFaktury = db.PokladniDoklady.Where(p => p.PrijataFakturaId == faktura.Id && p.Smer == "Výdej").ToList();
            if (bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka) > faktura.UhrazenoCelkem)
                return new VysledekParovani(false, "Navázané úhrady převyšují evidovanou úhradu faktury. Proveďte audit dat.", false, 0, false, 0);

            decimal uhrazenoPredNavazanimi = faktura.UhrazenoCelkem;
            decimal zbyvaPredNavazanimi = faktura.CelkemSDph - uhrazenoPredNavazanimi;
            if (zbyvaPredNavazanimi <= 0)
                return new VysledekParovani(false, "Faktura je již plně uhrazena.", false, 0, false, 0);

            decimal preplatek = 0;
            BankovniDoklad? navazanyPreplatek = null;
            if (bankDoklad.Castka > zbyvaPredNavazanimi)
            {
                if (!povolitRozdeleniPreplatku)
                    return new VysledekParovani(false, "Částka dokladu převyšuje zbývající částku k úhradě faktury.", false, 0, false, 0);

                preplatek = bankDoklad.Castka - zbyvaPredNavazanimi;
                bankDoklad.Castka = zbyvaPredNavazanimi;
                bankDoklad.ZpravaProPrijemce = PridatPoznamkuRozdeleni(bankDoklad.ZpravaProPrijemce, preplatek, 255);
                // jePrijem false selects the expense overpayment template and reverses the balance
                // adjustment made for the source record.
                navazanyPreplatek = VytvoritNavazanyBankovniPreplatek(db, bankDoklad, preplatek, faktura.CisloDokladu, faktura.KontaktId, jePrijem: false);
            }

            bankDoklad.PrijataFakturaId = faktura.Id;
            bankDoklad.KontaktId = faktura.KontaktId;
            bankDoklad.PredkontaceId = faktura.PredkontaceId;
            faktura.UhrazenoCelkem = uhrazenoPredNavazanimi + bankDoklad.Castka;
            var datumyUhrad = bankyFaktury.Select(b => b.DatumUhrady)
                .Concat(pokladnyFaktury.Select(p => p.DatumUhrady))
                .Append(bankDoklad.DatumUhrady);
            faktura.DatumUhrady = faktura.UhrazenoCelkem >= faktura.CelkemSDph ? datumyUhrad.Max() : null;
            if (navazanyPreplatek != null)
            {
                db.BankovniDoklady.Add(navazanyPreplatek);
                db.SaveChanges();
                PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, navazanyPreplatek);
            }
            PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, bankDoklad);
            decimal zbyvaUhradit = Math.Max(0, faktura.CelkemSDph - faktura.UhrazenoCelkem);
            return new VysledekParovani(true, null, zbyvaUhradit > 0, zbyvaUhradit, navazanyPreplatek != null, preplatek, navazanyPreplatek?.CisloDokladu, faktura.CisloDokladu);
        }

        /// <summary>
        /// Builds, without adding it to the context, the bank record that carries the excess. It
        /// copies date, direction, counterparty account and symbols from the source, replaces the
        /// message with an overpayment note and prefers the invoice's contact. The back-link is set
        /// to zdroj.Id, so the source must already have its key.
        /// </summary>
        private static BankovniDoklad VytvoritNavazanyBankovniPreplatek(UcetniDatabaze db, BankovniDoklad zdroj, decimal preplatek, string cisloFaktury, int? kontaktId, bool jePrijem)
        {
            var predkontace = ZajistitPredkontaciPreplatku(db, jePrijem);
            // The year's number series must exist before a number is drawn from it.
            CiselneRadySluzba.ZajistitVychoziRady(db, zdroj.UcetniRok);
            string noveCislo;
            // Draws numbers from the bank series until one turns up that no bank record uses yet,
            // in any year.
            do
            {
                noveCislo = CiselneRadySluzba.PridelitDalsiCislo(db, "BankovniDoklad", zdroj.UcetniRok);
            } while (db.BankovniDoklady.Any(b => b.CisloDokladu == noveCislo));

            // The running balance after the movement is divided between the two records: the new
            // record keeps the source's original balance, and the source gets the balance as if
            // only its cut amount had moved. Income, balance 10000, excess 300: source 9700, new
            // 10000. Expense, balance 8000: source 8300, new 8000.
            var noveZustatek = zdroj.ZustatekBankyPoPohybu;
            if (noveZustatek.HasValue) zdroj.ZustatekBankyPoPohybu = jePrijem ? noveZustatek.Value - preplatek : noveZustatek.Value + preplatek;
            return new BankovniDoklad
            {
                UcetniRok = zdroj.UcetniRok,
                CisloDokladu = noveCislo,
                DatumUhrady = zdroj.DatumUhrady,
                Smer = zdroj.Smer,
                Castka = preplatek,
                Protiucet = zdroj.Protiucet,
                NazevProtiuctu = zdroj.NazevProtiuctu,
                VariabilniSymbol = zdroj.VariabilniSymbol,
                KonstantniSymbol = zdroj.KonstantniSymbol,
                SpecifickySymbol = zdroj.SpecifickySymbol,
                ZpravaProPrijemce = Zkratit($"[Přeplatek k faktuře {cisloFaktury}]", 255),
                ZustatekBankyPoPohybu = noveZustatek,
                ImportovanyUcet = zdroj.ImportovanyUcet,
                JeOverenyImportem = zdroj.JeOverenyImportem,
                KontaktId = kontaktId ?? zdroj.KontaktId,
                PredkontaceId = predkontace.Id,
                ZdrojovyDokladPreplatkuId = zdroj.Id
            };
        }

        /// <summary>
        /// Cash counterpart of SparovatBankovniDoklad with the same order of checks; expense cash
        /// records are matched by the direction text Výdej.
        /// </summary>
        public static VysledekParovani SparovatPokladniDoklad(UcetniDatabaze db, PokladniDoklad pokladniDoklad, int fakturaId, bool jeVydanaFaktura, bool povolitRozdeleniPreplatku = false)
        {
            // A cash record that came from a bank transfer cannot be paired.
            if (pokladniDoklad.BankovniDokladId.HasValue)
                return new VysledekParovani(false, "Pokladní doklad je součástí převodu z banky a nelze jej spárovat s fakturou.", false, 0, false, 0);
            if (pokladniDoklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var zdroj = db.PokladniDoklady.Find(pokladniDoklad.ZdrojovyDokladPreplatkuId.Value)?.CisloDokladu ?? $"ID {pokladniDoklad.ZdrojovyDokladPreplatkuId.Value}";
                return new VysledekParovani(false, SestavitTextOchranyPreplatku(zdroj), false, 0, false, 0);
            }
            if (AgendaSluzba.JeRokUzamceny(db, pokladniDoklad.UcetniRok))
                return new VysledekParovani(false, "Párování záznamu v uzamčeném účetním roce nelze změnit.", false, 0, false, 0);
            if (pokladniDoklad.VydanaFakturaId.HasValue || pokladniDoklad.PrijataFakturaId.HasValue)
                return new VysledekParovani(false, "Pokladní doklad už je spárován s fakturou.", false, 0, false, 0);

            var smerFaktury = jeVydanaFaktura ? "Příjem" : "Výdej";
            if (pokladniDoklad.Smer != smerFaktury)
                return new VysledekParovani(false, "Směr pokladního dokladu neodpovídá zvolenému typu faktury.", false, 0, false, 0);
            if (pokladniDoklad.Castka <= 0)
                return new VysledekParovani(false, "Částka úhrady musí být kladná.", false, 0, false, 0);

            if (jeVydanaFaktura) return SparovatPokladnuSVydanouFakturou(db, pokladniDoklad, fakturaId, povolitRozdeleniPreplatku);
            return SparovatPokladnuSPrijatouFakturou(db, pokladniDoklad, fakturaId, povolitRozdeleniPreplatku);
        }

        /// <summary>
        /// Issued-invoice routine for cash records. Beyond the bank version, it fills an empty
        /// person name and variable symbol from the invoice and leaves non-blank values as they
        /// are.
        /// </summary>
        private static VysledekParovani SparovatPokladnuSVydanouFakturou(UcetniDatabaze db, PokladniDoklad pokladniDoklad, int fakturaId, bool povolitRozdeleniPreplatku)
        {
            var faktura = db.VydaneFaktury.Find(fakturaId);
            if (faktura == null || faktura.JeVzor)
                return new VysledekParovani(false, "Vybraná vydaná faktura již neexistuje nebo je vzorem.", false, 0, false, 0);
            if (!faktura.PredkontaceId.HasValue || db.Predkontace.Find(faktura.PredkontaceId.Value)?.TypPohybu != "Prijem")
                return new VysledekParovani(false, "Faktura nemá platnou příjmovou předkontaci. Nejprve ji upravte.", false, 0, false, 0);
            // Both bank and cash links count toward the consistency guard and the payment date, so
            // an invoice can be paid by a mix of both.
            var bankyFaktury = db.BankovniDoklady.Where(b => b.VydanaFakturaId == faktura.Id && b.Smer == "Příjem").ToList();
            var pokladnyFaktury = db.PokladniDoklady.Where(p => p.VydanaFakturaId == faktura.Id && p.Smer == "Příjem").ToList();
            if (bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka) > faktura.UhrazenoCelkem)
                return new VysledekParovani(false, "Navázané úhrady převyšují evidovanou úhradu faktury. Proveďte audit dat.", false, 0, false, 0);

            decimal uhrazenoPredNavazanimi = faktura.UhrazenoCelkem;
            decimal zbyvaPredNavazanimi = faktura.CelkemSDph - uhrazenoPredNavazanimi;
            if (zbyvaPredNavazanimi <= 0)
                return new VysledekParovani(false, "Faktura je již plně uhrazena.", false, 0, false, 0);

            decimal preplatek = 0;
            PokladniDoklad? navazanyPreplatek = null;
            if (pokladniDoklad.Castka > zbyvaPredNavazanimi)
            {
                if (!povolitRozdeleniPreplatku)
                    return new VysledekParovani(false, "Částka dokladu převyšuje zbývající částku k úhradě faktury.", false, 0, false, 0);

                preplatek = pokladniDoklad.Castka - zbyvaPredNavazanimi;
                pokladniDoklad.Castka = zbyvaPredNavazanimi;
                pokladniDoklad.Popis = PridatPoznamkuRozdeleni(pokladniDoklad.Popis, preplatek, 255);
                // The customer name is passed so the split-off record gets a person name when the
                // source has none.
                navazanyPreplatek = VytvoritNavazanyPokladniPreplatek(db, pokladniDoklad, preplatek, faktura.CisloDokladu, faktura.KontaktId, faktura.OdberatelNazev, jePrijem: true);
            }

            pokladniDoklad.VydanaFakturaId = faktura.Id;
            pokladniDoklad.KontaktId = faktura.KontaktId;
            pokladniDoklad.PredkontaceId = faktura.PredkontaceId;
            // Filled only when blank, after the split, so the split-off record took the source's
            // name as it was before this fill.
            if (string.IsNullOrWhiteSpace(pokladniDoklad.JmenoOsoby)) pokladniDoklad.JmenoOsoby = faktura.OdberatelNazev;
            if (string.IsNullOrWhiteSpace(pokladniDoklad.VariabilniSymbol)) pokladniDoklad.VariabilniSymbol = faktura.VariabilniSymbol;
            faktura.UhrazenoCelkem = uhrazenoPredNavazanimi + pokladniDoklad.Castka;
            // Same rule as for bank pairing: the latest date among all linked payments, used only
            // when the invoice ends fully paid.
            var datumyUhrad = bankyFaktury.Select(b => b.DatumUhrady).Concat(pokladnyFaktury.Select(p => p.DatumUhrady)).Append(pokladniDoklad.DatumUhrady);
            faktura.DatumUhrady = faktura.UhrazenoCelkem >= faktura.CelkemSDph ? datumyUhrad.Max() : null;
            if (navazanyPreplatek != null)
            {
                db.PokladniDoklady.Add(navazanyPreplatek);
                db.SaveChanges();
                PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, navazanyPreplatek);
            }
            PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, pokladniDoklad);
            decimal zbyvaUhradit = Math.Max(0, faktura.CelkemSDph - faktura.UhrazenoCelkem);
            return new VysledekParovani(true, null, zbyvaUhradit > 0, zbyvaUhradit, navazanyPreplatek != null, preplatek, navazanyPreplatek?.CisloDokladu, faktura.CisloDokladu);
        }

        /// <summary>
        /// Received-invoice routine for cash records; the supplier name fills blanks instead of the
        /// customer name.
        /// </summary>
        private static VysledekParovani SparovatPokladnuSPrijatouFakturou(UcetniDatabaze db, PokladniDoklad pokladniDoklad, int fakturaId, bool povolitRozdeleniPreplatku)
        {
            var faktura = db.PrijateFaktury.Find(fakturaId);
            if (faktura == null)
                return new VysledekParovani(false, "Vybraná přijatá faktura již neexistuje.", false, 0, false, 0);
            if (!faktura.PredkontaceId.HasValue || db.Predkontace.Find(faktura.PredkontaceId.Value)?.TypPohybu != "Vydej")
                return new VysledekParovani(false, "Faktura nemá platnou výdajovou předkontaci. Nejprve ji upravte.", false, 0, false, 0);
            var bankyFaktury = db.BankovniDoklady.Where(b => b.PrijataFakturaId == faktura.Id && b.Smer == "Výdaj").ToList();
            var pokladnyFaktury = db.PokladniDoklady.Where(p => p.PrijataFakturaId == faktura.Id && p.Smer == "Výdej").ToList();
            if (bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka) > faktura.UhrazenoCelkem)
                return new VysledekParovani(false, "Navázané úhrady převyšují evidovanou úhradu faktury. Proveďte audit dat.", false, 0, false, 0);

            decimal uhrazenoPredNavazanimi = faktura.UhrazenoCelkem;
            decimal zbyvaPredNavazanimi = faktura.CelkemSDph - uhrazenoPredNavazanimi;
            if (zbyvaPredNavazanimi <= 0)
                return new VysledekParovani(false, "Faktura je již plně uhrazena.", false, 0, false, 0);

            decimal preplatek = 0;
            PokladniDoklad? navazanyPreplatek = null;
            if (pokladniDoklad.Castka > zbyvaPredNavazanimi)
            {
                if (!povolitRozdeleniPreplatku)
                    return new VysledekParovani(false, "Částka dokladu převyšuje zbývající částku k úhradě faktury.", false, 0, false, 0);

                preplatek = pokladniDoklad.Castka - zbyvaPredNavazanimi;
                pokladniDoklad.Castka = zbyvaPredNavazanimi;
                pokladniDoklad.Popis = PridatPoznamkuRozdeleni(pokladniDoklad.Popis, preplatek, 255);
                navazanyPreplatek = VytvoritNavazanyPokladniPreplatek(db, pokladniDoklad, preplatek, faktura.CisloDokladu, faktura.KontaktId, faktura.DodavatelNazev, jePrijem: false);
            }

            pokladniDoklad.PrijataFakturaId = faktura.Id;
            pokladniDoklad.KontaktId = faktura.KontaktId;
            pokladniDoklad.PredkontaceId = faktura.PredkontaceId;
            if (string.IsNullOrWhiteSpace(pokladniDoklad.JmenoOsoby)) pokladniDoklad.JmenoOsoby = faktura.DodavatelNazev;
            if (string.IsNullOrWhiteSpace(pokladniDoklad.VariabilniSymbol)) pokladniDoklad.VariabilniSymbol = faktura.VariabilniSymbol;
            faktura.UhrazenoCelkem = uhrazenoPredNavazanimi + pokladniDoklad.Castka;
            var datumyUhrad = bankyFaktury.Select(b => b.DatumUhrady).Concat(pokladnyFaktury.Select(p => p.DatumUhrady)).Append(pokladniDoklad.DatumUhrady);
            faktura.DatumUhrady = faktura.UhrazenoCelkem >= faktura.CelkemSDph ? datumyUhrad.Max() : null;
            if (navazanyPreplatek != null)
            {
                db.PokladniDoklady.Add(navazanyPreplatek);
                db.SaveChanges();
                PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, navazanyPreplatek);
            }
            PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, pokladniDoklad);
            decimal zbyvaUhradit = Math.Max(0, faktura.CelkemSDph - faktura.UhrazenoCelkem);
            return new VysledekParovani(true, null, zbyvaUhradit > 0, zbyvaUhradit, navazanyPreplatek != null, preplatek, navazanyPreplatek?.CisloDokladu, faktura.CisloDokladu);
        }

        /// <summary>
        /// Builds the cash record for the excess, with no balance to adjust. Income splits draw
        /// from PokladnaPrijem and expense splits from PokladnaVydej, repeating until the number is
        /// unused among cash records.
        /// </summary>
        private static PokladniDoklad VytvoritNavazanyPokladniPreplatek(UcetniDatabaze db, PokladniDoklad zdroj, decimal preplatek, string cisloFaktury, int? kontaktId, string jmenoPartnera, bool jePrijem)
        {
            var predkontace = ZajistitPredkontaciPreplatku(db, jePrijem);
            CiselneRadySluzba.ZajistitVychoziRady(db, zdroj.UcetniRok);
            string rada = jePrijem ? "PokladnaPrijem" : "PokladnaVydej";
            string noveCislo;
            do { noveCislo = CiselneRadySluzba.PridelitDalsiCislo(db, rada, zdroj.UcetniRok); } while (db.PokladniDoklady.Any(p => p.CisloDokladu == noveCislo));
            return new PokladniDoklad
            {
                UcetniRok = zdroj.UcetniRok,
                CisloDokladu = noveCislo,
                DatumUhrady = zdroj.DatumUhrady,
                Smer = zdroj.Smer,
                Castka = preplatek,
                JmenoOsoby = string.IsNullOrWhiteSpace(zdroj.JmenoOsoby) ? jmenoPartnera : zdroj.JmenoOsoby,
                Popis = $"[Přeplatek k faktuře {cisloFaktury}]",
                VariabilniSymbol = zdroj.VariabilniSymbol,
                KontaktId = kontaktId ?? zdroj.KontaktId,
                PredkontaceId = predkontace.Id,
                ZdrojovyDokladPreplatkuId = zdroj.Id
            };
        }

        /// <summary>
        /// Undoes a bank pairing. It verifies the link, subtracts the record's amount from the
        /// invoice, recomputes the payment date, merges back split-off records, strips the split
        /// note and resyncs the journal. vymazatPredkontaci false keeps the posting template. A
        /// record with no invoice link passes through to the merge and cleanup, which
        /// SmazatBankovniDoklad relies on.
        /// </summary>
        public static (bool, string) ZrusitParovaniBankovnihoDokladu(UcetniDatabaze db, BankovniDoklad doklad, bool vymazatPredkontaci = true)
        {
            if (doklad.PokladniDokladId.HasValue)
                return (false, $"Doklad {doklad.CisloDokladu} je součástí převodu do pokladny a jeho zaúčtování nelze samostatně zrušit.");
            if (doklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var dokladHlavni = db.BankovniDoklady.Find(doklad.ZdrojovyDokladPreplatkuId.Value);
                return (false, SestavitTextOchranyPreplatku(dokladHlavni?.CisloDokladu ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}"));
            }
            if (AgendaSluzba.JeRokUzamceny(db, doklad.UcetniRok))
                return (false, $"Doklad {doklad.CisloDokladu} je v uzamčeném účetním roce.");
            // Refuses broken links: both kinds set at once, or a link to an invoice that no longer
            // exists. Passing this check means the Find calls in the branches below return an
            // invoice.
            if ((doklad.VydanaFakturaId.HasValue && doklad.PrijataFakturaId.HasValue)
                || (doklad.VydanaFakturaId.HasValue && db.VydaneFaktury.Find(doklad.VydanaFakturaId.Value) == null)
                || (doklad.PrijataFakturaId.HasValue && db.PrijateFaktury.Find(doklad.PrijataFakturaId.Value) == null))
                return (false, "Vazba dokladu na fakturu není platná. Proveďte audit dat a údaje prověřte.");

            if (doklad.VydanaFakturaId.HasValue)
            {
                var faktura = db.VydaneFaktury.Find(doklad.VydanaFakturaId.Value);
                // Other payments of this invoice, with this record excluded by Id.
                var bankyFaktury = db.BankovniDoklady.Where(b => b.Id != doklad.Id && b.VydanaFakturaId == faktura!.Id && b.Smer == "Příjem").ToList();
                var pokladnyFaktury = db.PokladniDoklady.Where(p => p.VydanaFakturaId == faktura!.Id && p.Smer == "Příjem").ToList();
                decimal ostatni = bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka);
                // This record must be a positive income payment, and UhrazenoCelkem must cover it
                // plus the other links: recorded 1000, others 400 and this 700 give 1000 < 1100,
                // refused.
                if (doklad.Smer != "Příjem" || doklad.Castka <= 0 || faktura!.UhrazenoCelkem < ostatni + doklad.Castka)
                    return (false, "Částky navázaných úhrad nesouhlasí s fakturou. Před odpojením proveďte audit a údaje prověřte.");
                doklad.VydanaFakturaId = null;
                faktura.UhrazenoCelkem -= doklad.Castka;
                // At or below 0 the total clamps to 0 and the date clears; below the invoice total
                // the date clears; while still fully paid, the date is reset to the latest
                // remaining link only when those links exactly make up UhrazenoCelkem, and is
                // otherwise left as it was.
                if (faktura.UhrazenoCelkem <= 0) { faktura.UhrazenoCelkem = 0; faktura.DatumUhrady = null; }
                else if (faktura.UhrazenoCelkem < faktura.CelkemSDph) faktura.DatumUhrady = null;
                else
                {
                    var datumyZbylych = bankyFaktury.Select(b => b.DatumUhrady)
                        .Concat(pokladnyFaktury.Select(p => p.DatumUhrady)).ToList();
                    if (faktura.UhrazenoCelkem == ostatni && datumyZbylych.Count > 0)
                        faktura.DatumUhrady = datumyZbylych.Max();
                }
            }
            else if (doklad.PrijataFakturaId.HasValue)
            {
                // Received-invoice branch, identical except for the expense direction and the
                // PrijataFakturaId link.
                var faktura = db.PrijateFaktury.Find(doklad.PrijataFakturaId.Value);
                var bankyFaktury = db.BankovniDoklady.Where(b => b.Id != doklad.Id && b.PrijataFakturaId == faktura!.Id && b.Smer == "Výdaj").ToList();
                var pokladnyFaktury = db.PokladniDoklady.Where(p => p.PrijataFakturaId == faktura!.Id && p.Smer == "Výdej").ToList();
                decimal ostatni = bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka);
                if (doklad.Smer != "Výdaj" || doklad.Castka <= 0 || faktura!.UhrazenoCelkem < ostatni + doklad.Castka)
                    return (false, "Částky navázaných úhrad nesouhlasí s fakturou. Před odpojením proveďte audit a údaje prověřte.");
                doklad.PrijataFakturaId = null;
                faktura.UhrazenoCelkem -= doklad.Castka;
                if (faktura.UhrazenoCelkem <= 0) { faktura.UhrazenoCelkem = 0; faktura.DatumUhrady = null; }
                else if (faktura.UhrazenoCelkem < faktura.CelkemSDph) faktura.DatumUhrady = null;
                else
                {
                    var datumyZbylych = bankyFaktury.Select(b => b.DatumUhrady)
                        .Concat(pokladnyFaktury.Select(p => p.DatumUhrady)).ToList();
                    if (faktura.UhrazenoCelkem == ostatni && datumyZbylych.Count > 0)
                        faktura.DatumUhrady = datumyZbylych.Max();
                }
            }

            // Merges split-off records back after the invoice subtraction, so the invoice loses
            // only the cut amount it had received. Each record's journal entries are deleted, its
            // amount is added back (1200 + 300 gives 1500), and it is removed.
            foreach (var navazany in db.BankovniDoklady.Where(x => x.ZdrojovyDokladPreplatkuId == doklad.Id).ToList())
            {
                PenezniDenikSluzba.SmazatProBankovniDoklad(db, navazany.Id);
                doklad.Castka += navazany.Castka;
                // The split-off record holds the pre-split balance, so copying it back undoes the
                // adjustment made when the split was created.
                if (navazany.ZustatekBankyPoPohybu.HasValue) doklad.ZustatekBankyPoPohybu = navazany.ZustatekBankyPoPohybu;
                db.BankovniDoklady.Remove(navazany);
            }
            // Removes the split note added at pairing; the field becomes null if nothing else was
            // in it.
            doklad.ZpravaProPrijemce = OdstranitPoznamkuRozdeleni(doklad.ZpravaProPrijemce);
            // Clearing the template is the default; KontaktId set during pairing is not touched
            // here.
            if (vymazatPredkontaci) doklad.PredkontaceId = null;
            PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, doklad);
            return (true, null);
        }

        /// <summary>
        /// Cash counterpart of ZrusitParovaniBankovnihoDokladu. Here the record is excluded from
        /// the cash list of other links, and the merge restores only amounts because cash splits
        /// adjust no balance.
        /// </summary>
        public static (bool, string) ZrusitParovaniPokladnihoDokladu(UcetniDatabaze db, PokladniDoklad doklad, bool vymazatPredkontaci = true)
        {
            if (doklad.BankovniDokladId.HasValue)
                return (false, $"Doklad {doklad.CisloDokladu} je součástí převodu z banky a jeho zaúčtování nelze samostatně zrušit.");
            if (doklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var dokladHlavni = db.PokladniDoklady.Find(doklad.ZdrojovyDokladPreplatkuId.Value);
                return (false, SestavitTextOchranyPreplatku(dokladHlavni?.CisloDokladu ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}"));
            }
            if (AgendaSluzba.JeRokUzamceny(db, doklad.UcetniRok))
                return (false, $"Doklad {doklad.CisloDokladu} je v uzamčeném účetním roce.");
            if ((doklad.VydanaFakturaId.HasValue && doklad.PrijataFakturaId.HasValue)
                || (doklad.VydanaFakturaId.HasValue && db.VydaneFaktury.Find(doklad.VydanaFakturaId.Value) == null)
                || (doklad.PrijataFakturaId.HasValue && db.PrijateFaktury.Find(doklad.PrijataFakturaId.Value) == null))
                return (false, "Vazba dokladu na fakturu není platná. Proveďte audit dat a údaje prověřte.");

            if (doklad.VydanaFakturaId.HasValue)
            {
                var faktura = db.VydaneFaktury.Find(doklad.VydanaFakturaId.Value);
                var bankyFaktury = db.BankovniDoklady.Where(b => b.VydanaFakturaId == faktura!.Id && b.Smer == "Příjem").ToList();
                // Exclusion by Id is on the cash list here, since the record being unpaired is a
                // cash record.
                var pokladnyFaktury = db.PokladniDoklady.Where(p => p.Id != doklad.Id && p.VydanaFakturaId == faktura!.Id && p.Smer == "Příjem").ToList();
                decimal ostatni = bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka);
                if (doklad.Smer != "Příjem" || doklad.Castka <= 0 || faktura!.UhrazenoCelkem < ostatni + doklad.Castka)
                    return (false, "Částky navázaných úhrad nesouhlasí s fakturou. Před odpojením proveďte audit a údaje prověřte.");
                doklad.VydanaFakturaId = null;
                faktura.UhrazenoCelkem -= doklad.Castka;
                if (faktura.UhrazenoCelkem <= 0) { faktura.UhrazenoCelkem = 0; faktura.DatumUhrady = null; }
                else if (faktura.UhrazenoCelkem < faktura.CelkemSDph) faktura.DatumUhrady = null;
                else
                {
                    var datumyZbylych = bankyFaktury.Select(b => b.DatumUhrady)
                        .Concat(pokladnyFaktury.Select(p => p.DatumUhrady)).ToList();
                    if (faktura.UhrazenoCelkem == ostatni && datumyZbylych.Count > 0)
                        faktura.DatumUhrady = datumyZbylych.Max();
                }
            }
            else if (doklad.PrijataFakturaId.HasValue)
            {
                var faktura = db.PrijateFaktury.Find(doklad.PrijataFakturaId.Value);
                var bankyFaktury = db.BankovniDoklady.Where(b => b.PrijataFakturaId == faktura!.Id && b.Smer == "Výdaj").ToList();
                var pokladnyFaktury = db.PokladniDoklady.Where(p => p.Id != doklad.Id && p.PrijataFakturaId == faktura!.Id && p.Smer == "Výdej").ToList();
                decimal ostatni = bankyFaktury.Sum(b => b.Castka) + pokladnyFaktury.Sum(p => p.Castka);
                if (doklad.Smer != "Výdej" || doklad.Castka <= 0 || faktura!.UhrazenoCelkem < ostatni + doklad.Castka)
                    return (false, "Částky navázaných úhrad nesouhlasí s fakturou. Před odpojením proveďte audit a údaje prověřte.");
                doklad.PrijataFakturaId = null;
                faktura.UhrazenoCelkem -= doklad.Castka;
                if (faktura.UhrazenoCelkem <= 0) { faktura.UhrazenoCelkem = 0; faktura.DatumUhrady = null; }
                else if (faktura.UhrazenoCelkem < faktura.CelkemSDph) faktura.DatumUhrady = null;
                else
                {
                    var datumyZbylych = bankyFaktury.Select(b => b.DatumUhrady)
                        .Concat(pokladnyFaktury.Select(p => p.DatumUhrady)).ToList();
                    if (faktura.UhrazenoCelkem == ostatni && datumyZbylych.Count > 0)
                        faktura.DatumUhrady = datumyZbylych.Max();
                }
            }
            // Merge loop for cash splits: journal entries of each split-off record are deleted
            // before its amount is added back and it is removed.
            foreach (var navazany in db.PokladniDoklady.Where(x => x.ZdrojovyDokladPreplatkuId == doklad.Id).ToList())
            {
                PenezniDenikSluzba.SmazatProPokladniDoklad(db, navazany.Id);
                doklad.Castka += navazany.Castka;
                db.PokladniDoklady.Remove(navazany);
            }
            doklad.Popis = OdstranitPoznamkuRozdeleni(doklad.Popis);
            if (vymazatPredkontaci) doklad.PredkontaceId = null;
            PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, doklad);
            return (true, null);
        }
        /// <summary>
        /// Deletes a bank record after the lock, transfer and overpayment checks. A paired record,
        /// or one with split-off records, is unpaired first, which also merges and removes those
        /// records. If unpairing refuses, its result is returned and nothing is deleted. The
        /// removal is only tracked here; nothing is saved.
        /// </summary>
        public static (bool, string) SmazatBankovniDoklad(UcetniDatabaze db, BankovniDoklad doklad)
        {
            if (AgendaSluzba.JeRokUzamceny(db, doklad.UcetniRok))
                return (false, "Bankovní doklad z uzamčeného účetního roku nelze smazat.");
            if (doklad.PokladniDokladId.HasValue)
                return (false, "Jde o spárovaný převod do pokladny. Samostatné smazání není povoleno; nejprve je nutné bezpečně zrušit celý převod.");
            if (doklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var dokladHlavni = db.BankovniDoklady.Find(doklad.ZdrojovyDokladPreplatkuId.Value);
                return (false, SestavitTextOchranyPreplatku(dokladHlavni?.CisloDokladu ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}"));
            }

            // The Any test catches a record that still has split-off children but no invoice link.
            if (doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue
                || db.BankovniDoklady.Any(x => x.ZdrojovyDokladPreplatkuId == doklad.Id))
            {
                var zrusitParovani = ZrusitParovaniBankovnihoDokladu(db, doklad);
                if (!zrusitParovani.Item1) return zrusitParovani;
            }
            // Journal entries are removed before the record itself.
            PenezniDenikSluzba.SmazatProBankovniDoklad(db, doklad.Id);
            db.BankovniDoklady.Remove(doklad);
            return (true, null);
        }

        /// <summary>
        /// Cash counterpart of SmazatBankovniDoklad; a record that came from a bank transfer must
        /// be handled through that transfer instead.
        /// </summary>
        public static (bool, string) SmazatPokladniDoklad(UcetniDatabaze db, PokladniDoklad doklad)
        {
            if (AgendaSluzba.JeRokUzamceny(db, doklad.UcetniRok))
                return (false, "Pokladní doklad z uzamčeného účetního roku nelze smazat.");
            if (doklad.BankovniDokladId.HasValue)
                return (false, "Tento pokladní doklad vznikl převodem z bankovního dokladu a nelze jej samostatně smazat. Zrušte převod v Bankovních dokladech.");
            if (doklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var dokladHlavni = db.PokladniDoklady.Find(doklad.ZdrojovyDokladPreplatkuId.Value);
                return (false, SestavitTextOchranyPreplatku(dokladHlavni?.CisloDokladu ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}"));
            }

            if (doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue
                || db.PokladniDoklady.Any(x => x.ZdrojovyDokladPreplatkuId == doklad.Id))
            {
                var zrusitParovani = ZrusitParovaniPokladnihoDokladu(db, doklad);
                if (!zrusitParovani.Item1) return zrusitParovani;
            }
            PenezniDenikSluzba.SmazatProPokladniDoklad(db, doklad.Id);
            db.PokladniDoklady.Remove(doklad);
            return (true, null);
        }

        /// <summary>
        /// Matches a split note together with any whitespace before it, so removing it also drops
        /// the space that PridatPoznamkuRozdeleni inserted.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RegexPoznamkaRozdeleni = new(@"\s*\[Rozdělen přeplatek [^\]]+\]", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Replaces any earlier split note rather than stacking a second one: Platba with an excess
        /// of 300 becomes Platba followed by the bracketed note, whose amount is in N2 of the
        /// current culture. A blank text gets the note alone, and the result is cut to maxDelka.
        /// </summary>
        private static string PridatPoznamkuRozdeleni(string? puvodni, decimal preplatek, int maxDelka)
        {
            var kep = OdstranitPoznamkuRozdeleni(puvodni) ?? string.Empty;
            var pripoj = $"[Rozdělen přeplatek {preplatek:N2} Kč]";
            return Zkratit(string.IsNullOrWhiteSpace(kep) ? pripoj : kep + " " + pripoj, maxDelka);
        }
        /// <summary>
        /// Null or whitespace input comes back unchanged; otherwise every split note is removed and
        /// the rest trimmed, and an emptied text turns into null.
        /// </summary>
        private static string? OdstranitPoznamkuRozdeleni(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            var vycisteno = RegexPoznamkaRozdeleni.Replace(text, string.Empty).Trim();
            return string.IsNullOrWhiteSpace(vycisteno) ? null : vycisteno;
        }
        /// <summary>
        /// Keeps the first maxDelka characters; text that is already short enough is returned as
        /// is.
        /// </summary>
        private static string Zkratit(string text, int maxDelka) => text.Length <= maxDelka ? text : text[..maxDelka];
    }
}
