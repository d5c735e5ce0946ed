/*
 * Builds cash-journal rows (PenezniDenikZaznam) from bank and cash documents and keeps each row's
 * posting template, tax flag and journal column in line with the template on the document or its
 * invoice. The two Synchronizovat methods copy a document onto its single linked row, creating the
 * row when none exists. The re-posting method pushes an invoice's template onto its linked
 * payments and their rows, first relinking unlinked rows by document number. The bulk repair
 * remaps templates, aligns payments with invoices, assigns templates to bank documents by keyword
 * and then resynchronises every row. Every public method works on the caller's EF Core context;
 * only SynchronizovatVsechnyDoklady and HromadneDoplnitAPrepocitatPredkontace call SaveChanges,
 * and the rest leave tracked changes for the caller to save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    public static class PenezniDenikSluzba
    {
        /// <summary>
        /// Loads every bank and cash document, brings each one's journal row up to date, and then
        /// saves once. Rows that are not linked to any document are left untouched.
        /// </summary>
        public static void SynchronizovatVsechnyDoklady(UcetniDatabaze db)
        {
            // ToList materialises the documents before the loop, because each synchronisation runs
            // its own queries on the same context.
            foreach (BankovniDoklad b in db.BankovniDoklady.ToList())
                SynchronizovatBankovniDoklad(db, b);

            foreach (PokladniDoklad d in db.PokladniDoklady.ToList())
                SynchronizovatPokladniDoklad(db, d);

            db.SaveChanges();
        }

        /// <summary>
        /// Returns the journal row linked to the bank document, created and added to the context
        /// when none exists. It does not save, so the caller must call SaveChanges.
        /// </summary>
        public static PenezniDenikZaznam SynchronizovatBankovniDoklad(
            UcetniDatabaze db,
            BankovniDoklad doklad)
        {
            // A database query does not return rows that were added but not yet saved, so the
            // context's Local cache is searched first. Without it, calling this twice before
            // saving would create two rows for one document. Unsaved documents (Id 0) skip this
            // lookup, so they cannot pick up another new row that also carries 0.
            PenezniDenikZaznam? zaznam =
                doklad.Id > 0
                    ? db.PenezniDenikZaznamy.Local.FirstOrDefault(z =>
                        z.BankovniDokladId == doklad.Id)
                    : null;

            // Falls back to the database when the row is not already tracked.
            zaznam ??= db.PenezniDenikZaznamy
                .FirstOrDefault(z => z.BankovniDokladId == doklad.Id);

            if (zaznam == null)
            {
                zaznam = new PenezniDenikZaznam
                {
                    BankovniDokladId = doklad.Id,
                    ZdrojAgenda = "Banka"
                };
            }

            // Find returns a tracked template without a query and otherwise loads it. A missing or
            // unset template leaves the row untaxed and puts it in the fallback column below.
            Predkontace? predkontace = doklad.PredkontaceId.HasValue
                ? db.Predkontace.Find(doklad.PredkontaceId.Value)
                : null;

            zaznam.UcetniRok = doklad.UcetniRok;
            zaznam.Datum = doklad.DatumUhrady;
            zaznam.CisloDokladu = doklad.CisloDokladu;
            // The ?? operator only skips nulls, so an empty message is kept as the description
            // rather than falling through to the counterparty name.
            zaznam.Popis = doklad.ZpravaProPrijemce
                         ?? doklad.NazevProtiuctu
                         ?? doklad.CisloDokladu;
            zaznam.Castka = doklad.Castka;
            // Only the exact text "Výdaj" maps to "Vydej". Any other value, null included, becomes
            // "Prijem".
            zaznam.Smer = doklad.Smer == "Výdaj" ? "Vydej" : "Prijem";
            zaznam.JeDanovy = predkontace?.JeDanovy ?? false;
            zaznam.SloupecDeniku =
                predkontace?.SloupecDeniku ?? "Nezařazeno (chybí předkontace)";
            zaznam.ZdrojAgenda = "Banka";
            zaznam.KontaktId = doklad.KontaktId;
            zaznam.PredkontaceId = doklad.PredkontaceId;
            // Exactly one of the two totals carries the amount. For example, Castka 1200 with
            // direction Vydej gives PrijemCelkem 0 and VydajCelkem 1200.
            zaznam.PrijemCelkem = zaznam.Smer == "Prijem" ? zaznam.Castka : 0;
            zaznam.VydajCelkem = zaznam.Smer == "Vydej" ? zaznam.Castka : 0;

            // Id 0 means the row has never been saved. A row found in Local that is still Added
            // also has Id 0, and adding it again keeps it in the Added state, so repeated calls do
            // not duplicate it.
            if (zaznam.Id == 0)
                db.PenezniDenikZaznamy.Add(zaznam);

            return zaznam;
        }

        /// <summary>
        /// Does the same for cash documents: the same lookup order and totals, with the description
        /// falling back from Popis to JmenoOsoby and then to the document number. It does not save.
        /// </summary>
        public static PenezniDenikZaznam SynchronizovatPokladniDoklad(
            UcetniDatabaze db,
            PokladniDoklad doklad)
        {
            PenezniDenikZaznam? zaznam =
                doklad.Id > 0
                    ? db.PenezniDenikZaznamy.Local.FirstOrDefault(z =>
                        z.PokladniDokladId == doklad.Id)
                    : null;

            zaznam ??= db.PenezniDenikZaznamy
                .FirstOrDefault(z => z.PokladniDokladId == doklad.Id);

            if (zaznam == null)
            {
                zaznam = new PenezniDenikZaznam
                {
                    PokladniDokladId = doklad.Id,
                    ZdrojAgenda = "Pokladna"
                };
            }

            Predkontace? predkontace = doklad.PredkontaceId.HasValue
                ? db.Predkontace.Find(doklad.PredkontaceId.Value)
                : null;

            zaznam.UcetniRok = doklad.UcetniRok;
            zaznam.Datum = doklad.DatumUhrady;
            zaznam.CisloDokladu = doklad.CisloDokladu;
            zaznam.Popis = doklad.Popis
                         ?? doklad.JmenoOsoby
                         ?? doklad.CisloDokladu;
            zaznam.Castka = doklad.Castka;
            zaznam.Smer = doklad.Smer == "Výdej" ? "Vydej" : "Prijem";
            zaznam.JeDanovy = predkontace?.JeDanovy ?? false;
            zaznam.SloupecDeniku =
                predkontace?.SloupecDeniku ?? "Nezařazeno (chybí předkontace)";
            zaznam.ZdrojAgenda = "Pokladna";
            zaznam.KontaktId = doklad.KontaktId;
            zaznam.PredkontaceId = doklad.PredkontaceId;
            zaznam.PrijemCelkem = zaznam.Smer == "Prijem" ? zaznam.Castka : 0;
            zaznam.VydajCelkem = zaznam.Smer == "Vydej" ? zaznam.Castka : 0;

            if (zaznam.Id == 0)
                db.PenezniDenikZaznamy.Add(zaznam);

            return zaznam;
        }

        /// <summary>
        /// Sets predkontaceId on every payment tied to the invoice and on their journal rows, and
        /// recomputes the tax flag, column and totals of those rows. When vydana is true the
        /// invoice is an issued invoice; otherwise it is a received one. Every check that can throw
        /// runs before the template is written. The method does not save.
        /// </summary>
        public static void PreuctovatNavazaneZaznamyFaktury(
            UcetniDatabaze db,
            int fakturaId,
            bool vydana,
            int? predkontaceId)
        {
            // A null predkontaceId clears the template. A non-null id whose template no longer
            // exists throws before anything is read or changed. The variable holds the template,
            // not an invoice.
            Predkontace? faktura = predkontaceId.HasValue
                ? db.Predkontace.Find(predkontaceId.Value)
                  ?? throw new InvalidOperationException(
                      "Předkontace faktury již neexistuje.")
                : null;

            // Payments linked through the foreign key that matches the invoice kind.
            List<BankovniDoklad> bankovni = db.BankovniDoklady
                .Where(d => vydana
                    ? d.VydanaFakturaId == fakturaId
                    : d.PrijataFakturaId == fakturaId)
                .ToList();

            List<PokladniDoklad> pokladni = db.PokladniDoklady
                .Where(d => vydana
                    ? d.VydanaFakturaId == fakturaId
                    : d.PrijataFakturaId == fakturaId)
                .ToList();

            // Journal rows with no document link that carry the received invoice's payment number.
            // This list is only filled when no bank or cash document carries that number.
            var dosudDeleni = new List<PenezniDenikZaznam>();

            if (!vydana)
            {
                // Single throws when no received invoice has this Id.
                string cisloUhrady = db.PrijateFaktury
                    .Where(f => f.Id == fakturaId)
                    .Select(f => f.CisloUhradovehoDokladu)
                    .Single();

                // For received invoices, the payment document number written on the invoice is a
                // second way to find the payment, in addition to the foreign key.
                if (!string.IsNullOrWhiteSpace(cisloUhrady))
                {
                    List<BankovniDoklad> shodneBanka = db.BankovniDoklady
                        .Where(d => d.CisloDokladu == cisloUhrady)
                        .ToList();

                    List<PokladniDoklad> shodnePokladna = db.PokladniDoklady
                        .Where(d => d.CisloDokladu == cisloUhrady)
                        .ToList();

                    // Unlinked rows are only searched for when no document matches, so they cannot
                    // compete with a real document.
                    if (shodneBanka.Count + shodnePokladna.Count == 0)
                    {
                        dosudDeleni = db.PenezniDenikZaznamy
                            .Where(z => z.CisloDokladu == cisloUhrady
                                     && z.BankovniDokladId == null
                                     && z.PokladniDokladId == null
                                     && (z.ZdrojAgenda == "Banka"
                                      || z.ZdrojAgenda == "Pokladna"))
                            .ToList();
                    }

                    // The number must point to exactly one target. For example, one matching bank
                    // document and no rows gives 1 and passes, while a bank document plus a cash
                    // document gives 2 and throws.
                    int pocetNalezu =
                        shodneBanka.Count + shodnePokladna.Count + dosudDeleni.Count;

                    if (pocetNalezu > 0)
                    {
                        // Another received invoice citing the same payment number makes the match
                        // ambiguous.
                        bool konfliktniDo = db.PrijateFaktury
                            .Any(f => f.Id != fakturaId
                                   && f.CisloUhradovehoDokladu == cisloUhrady);

                        // A bank document already tied to an issued invoice, or to a different
                        // received invoice, belongs to another invoice.
                        bool konfliktniBanka = shodneBanka.Any(d =>
                            d.VydanaFakturaId.HasValue
                         || (d.PrijataFakturaId.HasValue
                          && d.PrijataFakturaId.Value != fakturaId));

                        bool konfliktniPokladna = shodnePokladna.Any(d =>
                            d.VydanaFakturaId.HasValue
                         || (d.PrijataFakturaId.HasValue
                          && d.PrijataFakturaId.Value != fakturaId));

                        if (pocetNalezu != 1
                            || konfliktniDo
                            || konfliktniBanka
                            || konfliktniPokladna)
                        {
                            throw new InvalidOperationException(
                                "Úhradu " + cisloUhrady +
                                " uvedenou na faktuře nelze jednoznačně přiřadit.");
                        }
                    }

                    // Documents found by number are merged into the foreign-key lists, compared by
                    // Id so none appears twice.
                    foreach (BankovniDoklad doklad in shodneBanka.Where(d =>
                        bankovni.All(b => b.Id != d.Id)))
                    {
                        bankovni.Add(doklad);
                    }

                    foreach (PokladniDoklad doklad in shodnePokladna.Where(d =>
                        pokladni.All(p => p.Id != d.Id)))
                    {
                        pokladni.Add(doklad);
                    }
                }
            }

            // Plain Id arrays let EF Core translate the Contains calls below into an SQL IN list.
            int[] bankovniIds = bankovni.Select(d => d.Id).ToArray();
            int[] pokladniIds = pokladni.Select(d => d.Id).ToArray();

            List<PenezniDenikZaznam> zaznamy = db.PenezniDenikZaznamy
                .Where(z =>
                    (z.BankovniDokladId != null
                     && bankovniIds.Contains(z.BankovniDokladId.Value))
                 || (z.PokladniDokladId != null
                     && pokladniIds.Contains(z.PokladniDokladId.Value)))
                .ToList();

            // Unlinked rows found by payment number are re-posted together with the linked rows.
            zaznamy.AddRange(dosudDeleni);

            foreach (BankovniDoklad doklad in bankovni)
            {
                // Unlinked bank-sourced rows with the same year and document number are treated as
                // this document's rows.
                List<PenezniDenikZaznam> stare = db.PenezniDenikZaznamy
                    .Where(z =>
                        z.BankovniDokladId == null
                     && z.PokladniDokladId == null
                     && z.ZdrojAgenda == "Banka"
                     && z.UcetniRok == doklad.UcetniRok
                     && z.CisloDokladu == doklad.CisloDokladu)
                    .ToList();

                if (stare.Count > 0)
                {
                    // Such rows may only be claimed when the year and number identify exactly one
                    // bank document. For example, two bank documents numbered alike in one year
                    // make the count 2, and the method throws.
                    int shoda = db.BankovniDoklady.Count(d =>
                        d.UcetniRok == doklad.UcetniRok
                     && d.CisloDokladu == doklad.CisloDokladu);

                    if (shoda != 1)
                    {
                        throw new InvalidOperationException(
                            "Starší záznam deníku pro bankovní doklad " +
                            doklad.CisloDokladu +
                            " nelze jednoznačně přiřadit.");
                    }
                }

                // A single unlinked row is relinked to the document, but only when the document
                // does not already have a linked row among the collected ones. Several unlinked
                // rows are re-posted without being relinked.
                if (stare.Count == 1
                    && !zaznamy.Any(z =>
                        z.BankovniDokladId == doklad.Id))
                {
                    stare[0].BankovniDokladId = doklad.Id;
                }

                zaznamy.AddRange(stare);
            }

            // Same relinking for cash documents, limited to rows whose source is Pokladna.
            foreach (PokladniDoklad doklad in pokladni)
            {
                List<PenezniDenikZaznam> stare = db.PenezniDenikZaznamy
                    .Where(z =>
                        z.BankovniDokladId == null
                     && z.PokladniDokladId == null
                     && z.ZdrojAgenda == "Pokladna"
                     && z.UcetniRok == doklad.UcetniRok
                     && z.CisloDokladu == doklad.CisloDokladu)
                    .ToList();

                if (stare.Count > 0)
                {
                    int shoda = db.PokladniDoklady.Count(d =>
                        d.UcetniRok == doklad.UcetniRok
                     && d.CisloDokladu == doklad.CisloDokladu);

                    if (shoda != 1)
                    {
                        throw new InvalidOperationException(
                            "Starší záznam deníku pro pokladní doklad " +
                            doklad.CisloDokladu +
                            " nelze jednoznačně přiřadit.");
                    }
                }

                if (stare.Count == 1
                    && !zaznamy.Any(z =>
                        z.PokladniDokladId == doklad.Id))
                {
                    stare[0].PokladniDokladId = doklad.Id;
                }

                zaznamy.AddRange(stare);
            }

            // Gathers every year touched by a payment or a journal row, so a locked year anywhere
            // aborts the call before the template is written below.
            var roky = bankovni.Select(d => d.UcetniRok)
                .Concat(pokladni.Select(d => d.UcetniRok))
                .Concat(zaznamy.Select(z => z.UcetniRok))
                .Distinct();

            foreach (int rok in roky)
            {
                if (AgendaSluzba.JeRokUzamceny(db, rok))
                {
                    throw new InvalidOperationException(
                        $"Navázaná úhrada nebo záznam deníku je v uzamčeném účetním roce {rok}.");
                }
            }

            foreach (BankovniDoklad doklad in bankovni)
                doklad.PredkontaceId = predkontaceId;

            foreach (PokladniDoklad doklad in pokladni)
                doklad.PredkontaceId = predkontaceId;

            // Distinct drops rows gathered twice, such as an unlinked row found both by payment
            // number and by year and number.
            foreach (PenezniDenikZaznam z in zaznamy.Distinct())
            {
                z.PredkontaceId = predkontaceId;
                z.JeDanovy = faktura?.JeDanovy ?? false;
                z.SloupecDeniku =
                    faktura?.SloupecDeniku ?? "Nezařazeno (chybí předkontace)";

                // Totals are recomputed from the stored direction, so a row with Smer Prijem and
                // Castka 500 ends with PrijemCelkem 500 and VydajCelkem 0.
                z.PrijemCelkem = z.Smer == "Prijem" ? z.Castka : 0;
                z.VydajCelkem = z.Smer == "Vydej" ? z.Castka : 0;
            }
        }

        /// <summary>
        /// Marks the first journal row linked to the bank document for deletion, or does nothing
        /// when there is none. The deletion only takes effect when the caller saves.
        /// </summary>
        public static void SmazatProBankovniDoklad(
            UcetniDatabaze db,
            int bankovniDokladId)
        {
            PenezniDenikZaznam? zaznam = db.PenezniDenikZaznamy
                .FirstOrDefault(z => z.BankovniDokladId == bankovniDokladId);

            if (zaznam != null)
                db.PenezniDenikZaznamy.Remove(zaznam);
        }

        /// <summary>
        /// Cash-document counterpart of the method above, with the same behaviour and the same need
        /// for the caller to save.
        /// </summary>
        public static void SmazatProPokladniDoklad(
            UcetniDatabaze db,
            int pokladniDokladId)
        {
            PenezniDenikZaznam? zaznam = db.PenezniDenikZaznamy
                .FirstOrDefault(z => z.PokladniDokladId == pokladniDokladId);

            if (zaznam != null)
                db.PenezniDenikZaznamy.Remove(zaznam);
        }

        /// <summary>
        /// Copies the template's tax flag and journal column onto every row that references it.
        /// Amounts and totals are left unchanged, and an unknown template id makes the call return
        /// with no effect. The method does not save.
        /// </summary>
        public static void PrepocitatPodlePredkontace(
            UcetniDatabaze db,
            int predkontaceId)
        {
            Predkontace? predkontace = db.Predkontace.Find(predkontaceId);
            if (predkontace == null)
                return;

            List<PenezniDenikZaznam> zaznamy = db.PenezniDenikZaznamy
                .Where(z => z.PredkontaceId == predkontaceId)
                .ToList();

            foreach (PenezniDenikZaznam z in zaznamy)
            {
                z.JeDanovy = predkontace.JeDanovy;
                z.SloupecDeniku = predkontace.SloupecDeniku;
            }
        }


        /// <summary>
        /// Runs the repair in a fixed order: invoices first, then payment remapping, invoice
        /// alignment, keyword matching and finally full journal resynchronisation. Everything is
        /// saved in one SaveChanges at the end, and a summary is returned. Any exception thrown
        /// before that point leaves nothing saved.
        /// </summary>
        public static string HromadneDoplnitAPrepocitatPredkontace(UcetniDatabaze db)
        {
            // Templates are loaded once and reused as in-memory objects. IT-SLUZBY and PROVOZ must
            // exist, or the run stops before any change.
            List<Predkontace> predkontace = db.Predkontace.ToList();
            Predkontace sluzby =
                predkontace.FirstOrDefault(p => p.Zkratka == "IT-SLUZBY")
                ?? throw new InvalidOperationException("Systémová předkontace IT-SLUZBY nebyla nalezena.");
            Predkontace provoz =
                predkontace.FirstOrDefault(p => p.Zkratka == "PROVOZ")
                ?? throw new InvalidOperationException("Systémová předkontace PROVOZ nebyla nalezena.");

            int opravaFaktur = 0;
            int opravaBank = 0;
            int aktualizaceDeniku = 0;

            // Maps every template whose abbreviation starts with P5 or V1 (case-insensitive) to
            // its replacement. A P5 template maps to IT-SLUZBY and a V1 template maps to PROVOZ.
            // For example, a template "p5-web" with Id 7 maps to the Id of IT-SLUZBY.
            var fakturaVydanaKmen = predkontace.Where(p =>
                p.Zkratka.StartsWith("P5", StringComparison.OrdinalIgnoreCase) ||
                p.Zkratka.StartsWith("V1", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(p => p.Id,
                    p => p.Zkratka.StartsWith("P5", StringComparison.OrdinalIgnoreCase)
                        ? sluzby.Id
                        : provoz.Id);

            // Issued invoices flagged JeVzor are left out of the repair.
            List<VydanaFaktura> vydane = db.VydaneFaktury
                .Where(f => !f.JeVzor)
                .ToList();

            foreach (VydanaFaktura faktura in vydane)
            {
                // The target template is the mapped replacement, or the current template when it
                // is not mapped, or IT-SLUZBY when the invoice has none. An invoice whose template
                // is neither mapped nor missing keeps it and is skipped.
                int cil = faktura.PredkontaceId != null
                    && fakturaVydanaKmen.TryGetValue(faktura.PredkontaceId.Value, out int zamer)
                    ? zamer
                    : faktura.PredkontaceId ?? sluzby.Id;

                if (faktura.PredkontaceId != cil)
                {
                    // An invoice in a locked year that needs a change stops the whole run.
                    if (AgendaSluzba.JeRokUzamceny(db, faktura.UcetniRok))
                    {
                        throw new InvalidOperationException(
                            $"Faktura {faktura.CisloDokladu} je v uzamčeném účetním roce {faktura.UcetniRok}.");
                    }

                    // The linked payments and rows are re-posted to the target before the invoice
                    // itself is updated and counted.
                    PreuctovatNavazaneZaznamyFaktury(db, faktura.Id, true, cil);
                    faktura.PredkontaceId = cil;
                    opravaFaktur++;
                }
            }

            List<PrijataFaktura> prijate = db.PrijateFaktury.ToList();
            foreach (PrijataFaktura faktura in prijate)
            {
                // Received invoices follow the same rule, except that an invoice with no template
                // defaults to PROVOZ.
                int cil = faktura.PredkontaceId != null
                    && fakturaVydanaKmen.TryGetValue(faktura.PredkontaceId.Value, out int zamer)
                    ? zamer
                    : faktura.PredkontaceId ?? provoz.Id;

                if (faktura.PredkontaceId != cil)
                {
                    if (AgendaSluzba.JeRokUzamceny(db, faktura.UcetniRok))
                    {
                        throw new InvalidOperationException(
                            $"Faktura {faktura.CisloDokladu} je v uzamčeném účetním roce {faktura.UcetniRok}.");
                    }

                    PreuctovatNavazaneZaznamyFaktury(db, faktura.Id, false, cil);
                    faktura.PredkontaceId = cil;
                    opravaFaktur++;
                }
            }

            List<BankovniDoklad> banky = db.BankovniDoklady.ToList();
            foreach (BankovniDoklad doklad in banky)
            {
                // Bank documents that use a mapped template are switched to its replacement. This
                // count is replaced further down.
                if (doklad.PredkontaceId != null
                    && fakturaVydanaKmen.TryGetValue(doklad.PredkontaceId.Value, out int idBanky)
                    && doklad.PredkontaceId != idBanky)
                {
                    doklad.PredkontaceId = idBanky;
                    opravaBank++;
                }
            }

            List<PokladniDoklad> pokladny = db.PokladniDoklady.ToList();
            foreach (PokladniDoklad doklad in pokladny)
            {
                // Cash documents and journal rows are remapped the same way without being counted.
                if (doklad.PredkontaceId != null
                    && fakturaVydanaKmen.TryGetValue(doklad.PredkontaceId.Value, out int idPokladny))
                {
                    doklad.PredkontaceId = idPokladny;
                }
            }

            foreach (PenezniDenikZaznam zaznam in db.PenezniDenikZaznamy.ToList())
            {
                if (zaznam.PredkontaceId != null
                    && fakturaVydanaKmen.TryGetValue(zaznam.PredkontaceId.Value, out int idDeniku))
                {
                    zaznam.PredkontaceId = idDeniku;
                }
            }

            // Collects the Ids of bank documents changed by invoice alignment or keyword matching,
            // so each document is counted once.
            var dosouladene = new HashSet<int>();
            IEnumerable<BankovniDoklad> kandidatiIdentity =
                banky.Where(d => d.VydanaFakturaId != null || d.PrijataFakturaId != null);

            foreach (BankovniDoklad doklad in kandidatiIdentity)
            {
                // The invoice is looked up in the lists already updated above, and the issued
                // invoice wins when both links are set. An issued invoice flagged JeVzor is not in
                // that list, so it gives null and changes nothing.
                int? idPredkontaceFaktury = doklad.VydanaFakturaId != null
                    ? vydane.FirstOrDefault(f => f.Id == doklad.VydanaFakturaId)?.PredkontaceId
                    : prijate.FirstOrDefault(f => f.Id == doklad.PrijataFakturaId)?.PredkontaceId;

                int? idKontaktuFaktury = doklad.VydanaFakturaId != null
                    ? vydane.FirstOrDefault(f => f.Id == doklad.VydanaFakturaId)?.KontaktId
                    : prijate.FirstOrDefault(f => f.Id == doklad.PrijataFakturaId)?.KontaktId;

                bool zmena = false;

                // The template is taken from the invoice only when the invoice has one, while the
                // contact only fills an empty value.
                if (idPredkontaceFaktury != null
                    && doklad.PredkontaceId != idPredkontaceFaktury)
                {
                    doklad.PredkontaceId = idPredkontaceFaktury;
                    zmena = true;
                }

                if (doklad.KontaktId == null && idKontaktuFaktury != null)
                {
                    doklad.KontaktId = idKontaktuFaktury;
                    zmena = true;
                }

                if (zmena)
                    dosouladene.Add(doklad.Id);
            }

            // Cash documents are aligned the same way, but without any change tracking.
            foreach (PokladniDoklad doklad in pokladny.Where(d =>
                d.VydanaFakturaId != null || d.PrijataFakturaId != null))
            {
                int? idPredkontaceFaktury = doklad.VydanaFakturaId != null
                    ? vydane.FirstOrDefault(f => f.Id == doklad.VydanaFakturaId)?.PredkontaceId
                    : prijate.FirstOrDefault(f => f.Id == doklad.PrijataFakturaId)?.PredkontaceId;

                int? idKontaktuFaktury = doklad.VydanaFakturaId != null
                    ? vydane.FirstOrDefault(f => f.Id == doklad.VydanaFakturaId)?.KontaktId
                    : prijate.FirstOrDefault(f => f.Id == doklad.PrijataFakturaId)?.KontaktId;

                if (idPredkontaceFaktury != null)
                    doklad.PredkontaceId = idPredkontaceFaktury;

                if (doklad.KontaktId == null && idKontaktuFaktury != null)
                    doklad.KontaktId = idKontaktuFaktury;
            }

            // Poplatky banky za vedení patří do kmenového účtu bankovních poplatků.
            Predkontace? bankaPoplatky = predkontace.FirstOrDefault(p =>
                p.Zkratka == "BANK-POPL");
            // The null-conditional chain yields false when the template or its rule is missing. An
            // exact "poplatek" rule is widened to two keywords.
            if (bankaPoplatky?.PravidloBanka?.Trim()
                .Equals("poplatek", StringComparison.OrdinalIgnoreCase) == true)
            {
                bankaPoplatky.PravidloBanka = "poplatek;za vedení";
            }

            // Active templates with a non-blank bank rule are turned into keyword lists split on
            // semicolons. For example, "poplatek;za vedení" gives ["poplatek", "za vedení"], while
            // a rule of only separators gives an empty list and is dropped.
            var bankovniPravidla = predkontace
                .Where(p => p.Aktivni && !string.IsNullOrWhiteSpace(p.PravidloBanka))
                .Select(p => new
                {
                    Predkontace = p,
                    KlicovaSlova = p.PravidloBanka!.Split(';',
                        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                })
                .Where(p => p.KlicovaSlova.Length > 0)
                .ToList();

            // Only bank documents still without a template after invoice alignment are matched by
            // keyword.
            foreach (BankovniDoklad doklad in banky.Where(d => d.PredkontaceId == null))
            {
                // string.Join treats null parts as empty, so missing fields only leave extra
                // spaces.
                string textDokladu = string.Join(" ",
                    doklad.ZpravaProPrijemce,
                    doklad.NazevProtiuctu,
                    doklad.Protiucet);
                string typPohybu = doklad.Smer == "Výdaj" ? "Vydej" : "Prijem";

                // The first template in load order wins when it has the same direction and any of
                // its keywords appears in the text, ignoring case.
                var shoda = bankovniPravidla.FirstOrDefault(p =>
                    p.Predkontace.TypPohybu == typPohybu &&
                    p.KlicovaSlova.Any(klic =>
                        textDokladu.Contains(klic, StringComparison.OrdinalIgnoreCase)));

                if (shoda != null)
                {
                    doklad.PredkontaceId = shoda.Predkontace.Id;
                    dosouladene.Add(doklad.Id);
                }
            }

            // The reported bank count is the number of distinct bank documents aligned with an
            // invoice or matched by keyword. It replaces the value from the remap loop.
            opravaBank = dosouladene.Count;

            // Snapshots every row before resynchronisation, keyed by bank link, cash link or own
            // Id. Tracked rows come back with their in-memory values, so the template remap above
            // is already in the snapshot. ToDictionary throws if two rows link to the same
            // document.
            Dictionary<string, PenezniDenikZaznam> puvodni = db.PenezniDenikZaznamy
                .ToList()
                .ToDictionary(
                    z => z.BankovniDokladId != null
                        ? $"B:{z.BankovniDokladId}"
                        : z.PokladniDokladId != null
                            ? $"P:{z.PokladniDokladId}"
                            : $"R:{z.Id}",
                    z => new PenezniDenikZaznam
                    {
                        UcetniRok = z.UcetniRok,
                        Datum = z.Datum,
                        CisloDokladu = z.CisloDokladu,
                        Popis = z.Popis,
                        Castka = z.Castka,
                        Smer = z.Smer,
                        JeDanovy = z.JeDanovy,
                        SloupecDeniku = z.SloupecDeniku,
                        ZdrojAgenda = z.ZdrojAgenda,
                        KontaktId = z.KontaktId,
                        PredkontaceId = z.PredkontaceId,
                        PrijemCelkem = z.PrijemCelkem,
                        VydajCelkem = z.VydajCelkem
                    });

            // A bank document without a snapshot had no row, so JeZaznamZmenen counts the newly
            // created row as updated.
            foreach (BankovniDoklad doklad in banky)
            {
                string klic = "B:" + doklad.Id;
                puvodni.TryGetValue(klic, out PenezniDenikZaznam? stary);

                PenezniDenikZaznam aktualni = SynchronizovatBankovniDoklad(db, doklad);
                if (JeZaznamZmenen(stary, aktualni))
                    aktualizaceDeniku++;
            }

            // Cash documents are resynchronised and counted the same way.
            foreach (PokladniDoklad doklad in pokladny)
            {
                string klic = "P:" + doklad.Id;
                puvodni.TryGetValue(klic, out PenezniDenikZaznam? stary);

                PenezniDenikZaznam aktualni = SynchronizovatPokladniDoklad(db, doklad);
                if (JeZaznamZmenen(stary, aktualni))
                    aktualizaceDeniku++;
            }

            // Invoice re-postings, document edits and journal rows are all committed together
            // here.
            db.SaveChanges();

            // Counted after keyword matching, so only bank documents that no rule could classify
            // remain.
            int bezPredkontace = banky.Count(d => d.PredkontaceId == null);

            return "Opravené faktury: " + opravaFaktur + "\n" +
                   "Opravené bankovní doklady: " + opravaBank + "\n" +
                   "Aktualizované řádky peněžního deníku: " + aktualizaceDeniku + "\n" +
                   "Bankovní doklady bez předkontace: " + bezPredkontace;
        }

        /// <summary>
        /// Returns true for a missing original or when any copied field differs. The row's Id and
        /// document links are not compared.
        /// </summary>
        private static bool JeZaznamZmenen(
            PenezniDenikZaznam? puvodni,
            PenezniDenikZaznam aktualni)
        {
            return
                puvodni == null ||
                puvodni.UcetniRok != aktualni.UcetniRok ||
                puvodni.Datum != aktualni.Datum ||
                puvodni.CisloDokladu != aktualni.CisloDokladu ||
                puvodni.Popis != aktualni.Popis ||
                puvodni.Castka != aktualni.Castka ||
                puvodni.Smer != aktualni.Smer ||
                puvodni.JeDanovy != aktualni.JeDanovy ||
                puvodni.SloupecDeniku != aktualni.SloupecDeniku ||
                puvodni.ZdrojAgenda != aktualni.ZdrojAgenda ||
                puvodni.KontaktId != aktualni.KontaktId ||
                puvodni.PredkontaceId != aktualni.PredkontaceId ||
                puvodni.PrijemCelkem != aktualni.PrijemCelkem ||
                puvodni.VydajCelkem != aktualni.VydajCelkem;
        }
    }
}
