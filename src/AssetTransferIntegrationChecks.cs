/*
 * Runs end-to-end checks of the accounting domain against real SQLite files. Each check builds its
 * own database under the given root folder, drives the service classes and EF saves, and throws a
 * plain Exception with a Czech message at the first mismatch, so reaching the console summaries
 * means the check passed. Run covers contacts, assets, the bank-to-cash transfer and the asset
 * quota, then calls the stock, service and change-tracking checks in that order. Contexts, backup
 * operations and the conditional shutdown backup are reached through non-public members by
 * reflection. The change-tracking check depends on a process-wide flag in NastaveniProgramu, which
 * it resets before each step.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

/// <summary>
/// Spustitelná integrační kontrola. Nejde o jednotkový test frameworku;
/// testuje skutečné SQLite triggery a EF uložení.
/// </summary>
internal static class AssetTransferIntegrationChecks
{
    /// <summary>
    /// Spustí všechny doménové kontroly.
    /// </summary>
    internal static void Run(string root)
    {
        // Each check uses its own file name under root, so the asset, stock, service and
        // change-tracking data never share a database. Pooling = false stops Microsoft.Data.Sqlite
        // from keeping the file open in a connection pool after a context is disposed.
        string path = Path.Combine(root, "asset-transfer.db");
        DbContextOptions<UcetniDatabaze> options = new DbContextOptionsBuilder<UcetniDatabaze>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString())
            .Options;

        // Dvojí inicializace ověřuje idempotenci schématu.
        using (UcetniDatabaze db = CreateContext(options))
        {
            // Calling initialization twice on the same file must neither throw nor duplicate
            // schema objects; that is the idempotence the comment above refers to.
            db.Inicializovat(false);
            db.Inicializovat(false);

            // The 2026 agenda settings row is added only when initialization didn't already create
            // one, and VAT payer status is left off.
            if (!db.NastaveniAgendy.Any(a => a.UcetniRok == 2026))
            {
                db.NastaveniAgendy.Add(new NastaveniAgendy { UcetniRok = 2026, JePlatceDph = false });
                db.SaveChanges();
            }

            // The contact is saved first so that kontakt.Id is generated before the eight
            // documents below use it as their KontaktId.
            Kontakt kontakt = new() { Nazev = "Kontakt s doklady", Skupina = "Dodavatelé" };
            db.Adresar.Add(kontakt);
            db.SaveChanges();
            db.VydaneFaktury.Add(new VydanaFaktura { KontaktId = kontakt.Id, CisloDokladu = "VF-KONTAKT" });
            db.PrijateFaktury.Add(new PrijataFaktura { KontaktId = kontakt.Id, CisloDokladu = "PF-KONTAKT" });
            db.BankovniDoklady.Add(new BankovniDoklad { KontaktId = kontakt.Id, CisloDokladu = "B-KONTAKT", DatumUhrady = new DateTime(2026, 1, 1) });
            db.PokladniDoklady.Add(new PokladniDoklad { KontaktId = kontakt.Id, CisloDokladu = "P-KONTAKT", DatumUhrady = new DateTime(2026, 1, 1) });
            db.PenezniDenikZaznamy.Add(new PenezniDenikZaznam { KontaktId = kontakt.Id, UcetniRok = 2026, Datum = new DateTime(2026, 1, 1), CisloDokladu = "D-KONTAKT", Popis = "Test vazby", SloupecDeniku = "Výdaje" });
            db.DrobnyMajetek.Add(new DrobnyMajetek { KontaktId = kontakt.Id, UcetniRok = 2026, InventarniCislo = "DHM-KONTAKT", Nazev = "Majetek s dodavatelem", DatumPorizeni = new DateTime(2026, 1, 1) });
            db.SkladoveDoklady.Add(new SkladovyDoklad { UcetniRok = 2026, TypDokladu = "Prijemka", CisloDokladu = "PR-KONTAKT", Datum = new DateTime(2026, 1, 1), KontaktId = kontakt.Id });
            db.ServisniZakazky.Add(new ServisniZakazka { UcetniRok = 2026, CisloZakazky = "SR-KONTAKT", DatumPrijeti = new DateTime(2026, 1, 1), KontaktId = kontakt.Id, ZakaznikNazev = kontakt.Nazev, ZarizeniNazev = "Testovací zařízení", PopisZavadyZakaznikem = "Test vazby" });
            db.SaveChanges();

            // The condition is read left to right. SmazatPokudBezVazeb must return false, meaning
            // the deletion was refused. The out list must hold exactly 8 links, one per document
            // type added above. The description must list each type with count 1 in exactly this
            // order and wording, and the contact row must still exist. Short-circuit evaluation
            // means vazby is read only after the call has assigned it.
            if (VazbyKontaktuSluzba.SmazatPokudBezVazeb(db, kontakt, out IReadOnlyList<VazbaKontaktu> vazby) ||
                vazby.Count != 8 ||
                VazbyKontaktuSluzba.VytvoritPopis(vazby) != "Vydané faktury: 1, Přijaté faktury: 1, Bankovní doklady: 1, Pokladní doklady: 1, Záznamy peněžního deníku: 1, Drobný majetek: 1, Skladové doklady: 1, Servisní zakázky: 1"
                || !db.Adresar.Any(k => k.Id == kontakt.Id))
            {
                throw new Exception("Mazání navázaného kontaktu nebylo zablokováno s přesným rozpisem vazeb.");
            }

            // The first tangible number for 2026 must be DHM-2026-001 even though DHM-KONTAKT from
            // the same year already exists. So a number outside the series pattern must not
            // advance the counter.
            string inventarniCislo = MajetekSluzba.GenerovatDalsiInventarniCislo(db, 2026, "Hmotný");
            if (inventarniCislo != "DHM-2026-001")
            {
                throw new Exception("První inventární číslo majetku není správné.");
            }

            DrobnyMajetek majetek = new()
            {
                UcetniRok = 2026,
                InventarniCislo = inventarniCislo,
                Nazev = "Testovací notebook",
                Kategorie = "Hmotný",
                DatumPorizeni = new DateTime(2026, 6, 15),
                DatumZarazeni = new DateTime(2026, 6, 15),
                PorizovaciCenaBezDph = 1000m,
                PorizovaciCenaSDph = 1210m,
                SazbaDph = 21,
                UplatnenaDanovaCena = 1210m,
                Stav = "Aktivní"
            };
            db.DrobnyMajetek.Add(majetek);
            db.SaveChanges();

            // Disposal is recorded through status, date and method, then saved. The next number
            // must then be DHM-2026-002, so a disposed asset keeps its place in the series.
            majetek.Stav = "Vyřazeno";
            majetek.DatumVyrazeni = new DateTime(2026, 9, 1);
            majetek.ZpusobVyrazeni = "Likvidace";
            db.SaveChanges();
            if (!majetek.JeVyrazeny || MajetekSluzba.GenerovatDalsiInventarniCislo(db, 2026, "Hmotný") != "DHM-2026-002")
            {
                throw new Exception("Vyřazení majetku nebo pokračování číselné řady nefunguje.");
            }
            // Status goes back to active only in memory, with no SaveChanges here; the journal
            // posting below works on this tracked instance.
            majetek.Stav = "Aktivní";

            // An existing expense with the asset's acquisition date and an amount equal to
            // UplatnenaDanovaCena (1210) is what the duplicate search is expected to match.
            PenezniDenikZaznam existujiciVydaj = new()
            {
                UcetniRok = 2026,
                Datum = majetek.DatumPorizeni,
                CisloDokladu = "FA-TEST-1",
                Popis = "Existující bankovní výdaj",
                Castka = majetek.UplatnenaDanovaCena,
                Smer = "Vydej",
                VydajCelkem = majetek.UplatnenaDanovaCena,
                JeDanovy = true,
                SloupecDeniku = "Výdaje",
                ZdrojAgenda = "Rucni"
            };
            db.PenezniDenikZaznamy.Add(existujiciVydaj);
            db.SaveChanges();

            PenezniDenikZaznam duplicita = MajetekSluzba.NajitMoznouDuplicituVDeniku(db, majetek) ?? throw new Exception("Možná duplicita výdaje nebyla nalezena.");
            if (duplicita.Id != existujiciVydaj.Id)
            {
                throw new Exception("Detekce duplicity vrátila jiný záznam.");
            }

            // Without an acknowledged duplicate list, the posting must be refused with
            // InvalidOperationException. Passing the found row's Id as the fourth argument lets
            // the same call go through.
            ExpectInvalidOperation(() => MajetekSluzba.ZapsatPorizeniDoPeneznihoDeniku(db, majetek));
            MajetekSluzba.ZapsatPorizeniDoPeneznihoDeniku(db, majetek, null, [duplicita.Id]);

            // Exactly one journal row may point to the asset through DrobnyMajetekId, and
            // ZapsanoDoDeniku must be set on the tracked entity.
            if (!majetek.ZapsanoDoDeniku || db.PenezniDenikZaznamy.Count(z => z.DrobnyMajetekId == majetek.Id) != 1)
            {
                throw new Exception("Zápis pořízení do deníku nebyl uložen přesně jednou.");
            }
            // A second posting is refused. A raw DELETE that bypasses EF must be rejected by the
            // database itself; ExecuteSqlRaw turns {0} into a parameter, not into text.
            ExpectInvalidOperation(() => MajetekSluzba.ZapsatPorizeniDoPeneznihoDeniku(db, majetek));
            ExpectSqliteFailure(() => db.Database.ExecuteSqlRaw("DELETE FROM \"DrobnyMajetek\" WHERE \"Id\" = {0}", majetek.Id));

            // A 2500 bank withdrawal is the source movement for the bank-to-cash transfer.
            BankovniDoklad banka = new()
            {
                UcetniRok = 2026,
                CisloDokladu = "B-ATM-1",
                DatumUhrady = new DateTime(2026, 10, 4),
                Smer = "Výdaj",
                Castka = 2500m,
                ZpravaProPrijemce = "Výběr z bankomatu"
            };
            db.BankovniDoklady.Add(banka);
            db.SaveChanges();

            // The transfer must create a cash receipt that mirrors the bank row: same amount 2500,
            // same year 2026, same date. Each row must store the other's Id, so either side can
            // find its counterpart.
            PokladniDoklad pokladna = PrevodBankyDoPokladnySluzba.Prevest(db, banka.Id);
            if (banka.PokladniDokladId != pokladna.Id || pokladna.BankovniDokladId != banka.Id)
            {
                throw new Exception("Převod neuložil obousměrné ID vazby.");
            }
            if (pokladna.Smer != "Příjem" || pokladna.Castka != banka.Castka || pokladna.UcetniRok != banka.UcetniRok || pokladna.DatumUhrady != banka.DatumUhrady)
            {
                throw new Exception("Příjmový pokladní doklad neodpovídá zdrojovému bankovnímu pohybu.");
            }

            // The query takes journal rows linked to either side of the transfer. Exactly two must
            // exist, both non-taxable and in the Průběžné položky column, so the transfer counts
            // as neither income nor expense.
            List<PenezniDenikZaznam> zaznamyPrevodu = db.PenezniDenikZaznamy.Where(z => z.BankovniDokladId == banka.Id || z.PokladniDokladId == pokladna.Id).ToList();
            if (zaznamyPrevodu.Count != 2 || zaznamyPrevodu.Any(z => z.JeDanovy || z.SloupecDeniku != "Průběžné položky"))
            {
                throw new Exception("Oba pohyby převodu nejsou v peněžním deníku jako nedaňové průběžné položky.");
            }
            // Transferring the same bank row a second time must fail.
            ExpectInvalidOperation(() => PrevodBankyDoPokladnySluzba.Prevest(db, banka.Id));

            // Raw SQL that deletes either linked row, or edits the amount or date of one, must
            // each be rejected with SqliteException. This shows the guards live in the database
            // and not only in EF code.
            ExpectSqliteFailure(() => db.Database.ExecuteSqlRaw("DELETE FROM \"BankovniDoklady\" WHERE \"Id\" = {0}", banka.Id));
            ExpectSqliteFailure(() => db.Database.ExecuteSqlRaw("DELETE FROM \"PokladniDoklady\" WHERE \"Id\" = {0}", pokladna.Id));
            ExpectSqliteFailure(() => db.Database.ExecuteSqlRaw("UPDATE \"BankovniDoklady\" SET \"Castka\" = '99' WHERE \"Id\" = {0}", banka.Id));
            ExpectSqliteFailure(() => db.Database.ExecuteSqlRaw("UPDATE \"PokladniDoklady\" SET \"DatumUhrady\" = '2026-01-01' WHERE \"Id\" = {0}", pokladna.Id));

            // Dosažení zkušebního limitu pro majetek.
            for (int i = 3; i <= 40; i++)
            {
                // Before this loop, this database holds two assets: DHM-KONTAKT and DHM-2026-001.
                // Numbers 003 through 040 add 38 more, reaching 40, and this batch must save.
                db.DrobnyMajetek.Add(new DrobnyMajetek { UcetniRok = 2026, InventarniCislo = $"DHM-2026-{i:000}", Nazev = $"Limit {i}", DatumPorizeni = new DateTime(2026, 1, 1) });
            }
            db.SaveChanges();
            // The 41st asset must make SaveChanges throw the licence exception with the
            // trial-limit flag. If the save succeeds, the plain Exception thrown next doesn't
            // match the catch filter and fails the run.
            db.DrobnyMajetek.Add(new DrobnyMajetek { UcetniRok = 2026, InventarniCislo = "DHM-2026-041", Nazev = "Překročení limitu", DatumPorizeni = new DateTime(2026, 1, 1) });
            try
            {
                db.SaveChanges();
                throw new Exception("Zkušební limit majetku nebyl v EF ukládání vynucen.");
            }
            catch (ZapisZakazanLicenciException ex) when (ex.JeLimitZkusebniVerze)
            {
            }

            Console.WriteLine("AssetTransferIntegrationChecks: linked-contact deletion counts and guard, asset creation/disposal, duplicate warning gate, one-time journal entry, reciprocal transfer IDs, nontaxable journal rows, duplicate transfer, database deletion/edit guards, schema idempotence and trial quota OK.");
            // The remaining checks run while this context is still open, but each uses its own
            // database file.
            RunSkladChecks(root);
            RunServisChecks(root);
            // The async check is blocked on with GetAwaiter().GetResult(), which rethrows its
            // exception directly rather than wrapped in an AggregateException.
            RunDatabaseChangeTrackingChecks(root).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Checks the stock module on a fresh file: default receipt and issue numbering, weighted
    /// average purchase prices, portfolio valuation, the negative-stock guard, reversal when a
    /// document is deleted, and separate trial limits for stock cards and stock documents.
    /// </summary>
    private static void RunSkladChecks(string root)
    {
        string path = Path.Combine(root, "stock-ledger.db");
        DbContextOptions<UcetniDatabaze> options = new DbContextOptionsBuilder<UcetniDatabaze>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString())
            .Options;

        using UcetniDatabaze db = CreateContext(options);
        db.Inicializovat(false);
        // Default series for 2026 must exist before NahledDalsihoCisla can preview them. The
        // expected previews are prefix, year and a four-digit counter starting at 0001.
        CiselneRadySluzba.ZajistitVychoziRady(db, 2026);
        if (CiselneRadySluzba.NahledDalsihoCisla(db, "Prijemka", 2026) != "PR20260001"
            || CiselneRadySluzba.NahledDalsihoCisla(db, "Vydejka", 2026) != "VY20260001")
        {
            throw new Exception("Výchozí číselné řady příjemek a výdejek nejsou správné.");
        }

        // MinimalniMnozstvi 2 and sale price 10 feed the valuation check below.
        SkladovaPolozka karta = new() { Kod = "HW-001", Nazev = "Testovací disk", Jednotka = "ks", MinimalniMnozstvi = 2, ProdejniCenaBezDph = 10m };
        db.SkladovePolozky.Add(karta);
        db.SaveChanges();

        // Doklad is the local function declared at the end of this method; it builds a one-line
        // document for karta dated 1 April 2026.
        SkladovyDoklad prijemka1 = Doklad("Prijemka", "PR20260001", 10m, 4m);
        SkladSluzba.UlozitSkladovyDoklad(db, prijemka1, false);
        SkladovyDoklad prijemka2 = Doklad("Prijemka", "PR20260002", 10m, 6m);
        SkladSluzba.UlozitSkladovyDoklad(db, prijemka2, false);
        // Worked numbers: 10 units at 4 plus 10 units at 6 give 20 units worth 40 + 60 = 100. The
        // weighted average price is therefore 100 / 20 = 5, and the first receipt's own total is
        // 10 × 4 = 40.
        if (karta.MnozstviSkladem != 20m || karta.NakupniCenaBezDph != 5m || prijemka1.CelkemNakupniBezDph != 40m)
        {
            throw new Exception("Příjemky nezvýšily stav nebo správně nepřepočetly váženou nákupní cenu.");
        }
        // One active card holds 20 units at 5. Purchase value is 20 × 5 = 100, sale value is 20 ×
        // 10 = 200, and potential margin is 200 − 100 = 100. Since 20 is above the minimum of 2,
        // no card is under the minimum.
        HodnotaSkladuSouhrn hodnota = SkladSluzba.SpocitatHodnotuPortfolia(db);
        if (hodnota.PocetAktivnichKaret != 1 || hodnota.PocetKaretSkladem != 1 || hodnota.PocetPodMinimem != 0
            || hodnota.CelkovaNakupniHodnotaBezDph != 100m || hodnota.CelkovaProdejniHodnotaBezDph != 200m || hodnota.PotencialniMarzeBezDph != 100m)
        {
            throw new Exception("Souhrn hodnoty skladového portfolia není správný.");
        }
        SkladovyDoklad vydejka = new()
        {
            UcetniRok = 2026,
            TypDokladu = "Vydejka",
            CisloDokladu = "VY20260001",
            Datum = new DateTime(2026, 4, 2),
            Polozky = [new PolozkaSkladovehoDokladu { SkladovaPolozkaId = karta.Id, Mnozstvi = 6m, CenaZaJednotkuBezDph = 12m }]
        };
        SkladSluzba.UlozitSkladovyDoklad(db, vydejka, false);
        // Issuing 6 units leaves 20 − 6 = 14. Purchase valuation uses the average price, 6 × 5 =
        // 30, while sale valuation uses the line price, 6 × 12 = 72.
        if (karta.MnozstviSkladem != 14m || vydejka.CelkemNakupniBezDph != 30m || vydejka.CelkemProdejniBezDph != 72m)
        {
            throw new Exception("Výdejka nezměnila množství nebo neuložila pořizovací a prodejní ocenění.");
        }

        // Asking for 15 units when only 14 are in stock must be refused.
        SkladovyDoklad zakazanyVydej = new()
        {
            UcetniRok = 2026,
            TypDokladu = "Vydejka",
            CisloDokladu = "VY-NEPOVOLENY",
            Datum = new DateTime(2026, 4, 3),
            Polozky = [new PolozkaSkladovehoDokladu { SkladovaPolozkaId = karta.Id, Mnozstvi = 15m, CenaZaJednotkuBezDph = 12m }]
        };
        // Only an InvalidOperationException whose message names the card counts as the expected
        // refusal; any other exception propagates.
        try
        {
            SkladSluzba.UlozitSkladovyDoklad(db, zakazanyVydej, false);
            throw new Exception("Výdej do mínusu nebyl zablokován.");
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains(karta.Nazev, StringComparison.Ordinal))
        {
        }
        // Clearing the tracker makes the next query read the stored quantity. Otherwise EF would
        // return the already tracked karta instance with whatever values it holds in memory.
        db.ChangeTracker.Clear();
        if (db.SkladovePolozky.Single(p => p.Id == karta.Id).MnozstviSkladem != 14m)
        {
            throw new Exception("Neúspěšný výdej změnil množství na skladě.");
        }

        // Deleting the issue returns its 6 units (14 → 20), and deleting the second receipt
        // removes its 10 units (20 → 10). Each result is read back by a fresh query.
        SkladSluzba.SmazatSkladovyDoklad(db, vydejka.Id);
        if (db.SkladovePolozky.Single(p => p.Id == karta.Id).MnozstviSkladem != 20m)
        {
            throw new Exception("Smazání výdejky nevrátilo vydané zboží na sklad.");
        }
        SkladSluzba.SmazatSkladovyDoklad(db, prijemka2.Id);
        if (db.SkladovePolozky.Single(p => p.Id == karta.Id).MnozstviSkladem != 10m)
        {
            throw new Exception("Smazání příjemky neodečetlo její původní příjem ze skladu.");
        }

        // Range(2, 9) yields 2 to 10, so cards HW-002 to HW-010 join HW-001 for ten cards in
        // total. The eleventh card must be refused with the stock-module trial-limit exception.
        db.SkladovePolozky.AddRange(Enumerable.Range(2, 9).Select(i => new SkladovaPolozka { Kod = $"HW-{i:000}", Nazev = $"Karta {i}" }));
        db.SaveChanges();
        db.SkladovePolozky.Add(new SkladovaPolozka { Kod = "HW-011", Nazev = "Karta nad limitem" });
        try
        {
            db.SaveChanges();
            throw new Exception("Zkušební limit skladových karet nebyl vynucen.");
        }
        catch (ZapisZakazanLicenciException ex) when (ex.JeModulSklad && ex.JeLimitZkusebniVerze)
        {
            // After the failed save, the refused card stays tracked as Added, so it is cleared
            // here; otherwise the next SaveChanges would try to insert it again.
            db.ChangeTracker.Clear();
        }

        // Range(3, 9) yields 3 to 11, giving nine receipts without lines, named PR-LIMIT-3 to
        // PR-LIMIT-11. The receipt added after them must be refused with the stock-module
        // trial-limit exception.
        List<SkladovyDoklad> dalsiDoklady = Enumerable.Range(3, 9)
            .Select(i => new SkladovyDoklad { UcetniRok = 2026, TypDokladu = "Prijemka", CisloDokladu = $"PR-LIMIT-{i}", Datum = new DateTime(2026, 1, 1) })
            .ToList();
        db.SkladoveDoklady.AddRange(dalsiDoklady);
        db.SaveChanges();
        db.SkladoveDoklady.Add(new SkladovyDoklad { UcetniRok = 2026, TypDokladu = "Prijemka", CisloDokladu = "PR-LIMIT-11", Datum = new DateTime(2026, 1, 1) });
        try
        {
            db.SaveChanges();
            throw new Exception("Zkušební limit skladových dokladů nebyl vynucen.");
        }
        catch (ZapisZakazanLicenciException ex) when (ex.JeModulSklad && ex.JeLimitZkusebniVerze)
        {
        }

        // As a local function it is declared last but can be called from the top of the method. It
        // captures karta, so it is only usable once karta has been saved and has an Id.
        SkladovyDoklad Doklad(string typ, string cislo, decimal mnozstvi, decimal cena) => new()
        {
            UcetniRok = 2026,
            TypDokladu = typ,
            CisloDokladu = cislo,
            Datum = new DateTime(2026, 4, 1),
            Polozky = [new PolozkaSkladovehoDokladu { SkladovaPolozkaId = karta.Id, Mnozstvi = mnozstvi, CenaZaJednotkuBezDph = cena }]
        };

        Console.WriteLine("SkladIntegrationChecks: PR/VY numbering, weighted-average receipts, inventory valuation, issue and negative-stock guard, document reversal and separate trial limits OK.");
    }

    /// <summary>
    /// Checks the service module on its own file: SR numbering, the contact link guard, both PDF
    /// protocols, invoicing a finished order and the ten-order trial limit. It then exports Data,
    /// Agenda and complete backups and restores the complete one into a separate file, confirming
    /// that orders and their invoice link survive.
    /// </summary>
    private static void RunServisChecks(string root)
    {
        string path = Path.Combine(root, "service-ledger.db");
        string cilCompleteZalohy = Path.Combine(root, "service-complete.zal");
        string cilDataZalohy = Path.Combine(root, "service-data.zal");
        string cilAgendaZalohy = Path.Combine(root, "service-agenda.zal");
        string cilObnovy = Path.Combine(root, "service-restored.db");
        DbContextOptions<UcetniDatabaze> options = new DbContextOptionsBuilder<UcetniDatabaze>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString())
            .Options;

        using (UcetniDatabaze db = CreateContext(options))
        {
            db.Inicializovat(false);
            db.MojeFirma.Add(new MojeFirma { Nazev = "Servis Test s.r.o.", Ico = "12345678", Ulice = "Testovací 1", Mesto = "Praha", Psc = "110 00" });
            // The settings row is reused if initialization created one. An Id of 0 means it isn't
            // stored yet, so it is added.
            NastaveniAgendy nastaveni = db.NastaveniAgendy.SingleOrDefault(a => a.UcetniRok == 2026) ?? new NastaveniAgendy { UcetniRok = 2026 };
            if (nastaveni.Id == 0)
            {
                db.NastaveniAgendy.Add(nastaveni);
            }
            nastaveni.JePlatceDph = false;
            Predkontace servisniPredkontace = new() { Zkratka = "SERV", Nazev = "Servisní práce", TypPohybu = "Prijem", SloupecDeniku = "Příjmy" };
            db.Predkontace.Add(servisniPredkontace);
            // The entry template is saved first so its generated Id exists before the second
            // SaveChanges makes it the default template for issued documents.
            db.SaveChanges();
            nastaveni.VychoziPredkontaceVydaneId = servisniPredkontace.Id;
            db.SaveChanges();

            Kontakt zakaznik = new() { Nazev = "Zákazník servisu", Skupina = "Zákazníci", Telefon = "123456789", Email1 = "zakaznik@example.cz" };
            db.Adresar.Add(zakaznik);
            db.SaveChanges();
            CiselneRadySluzba.ZajistitVychoziRady(db, 2026);
            if (CiselneRadySluzba.NahledDalsihoCisla(db, "Servis", 2026) != "SR20260001")
            {
                throw new Exception("Výchozí číselná řada servisních zakázek není správná.");
            }

            // The order is passed in without CisloZakazky; the check below expects the service to
            // assign SR20260001 from the default series.
            ServisniZakazka prvn = ServisSluzba.UlozitZakazku(db, new ServisniZakazka
            {
                DatumPrijeti = new DateTime(2026, 4, 2),
                KontaktId = zakaznik.Id,
                ZakaznikNazev = zakaznik.Nazev,
                ZakaznikTelefon = zakaznik.Telefon,
                ZakaznikEmail = zakaznik.Email1,
                ZarizeniNazev = "Testovací notebook",
                VyrobceModel = "Model T",
                VyrobniCislo = "SN-123",
                Prislusenstvi = "Napájecí adaptér",
                PopisZavadyZakaznikem = "Nespustí se",
                OdhadovanaCenaBezDph = 500m,
                KonecnaCenaBezDph = 1000m,
                KonecnaCenaSDph = 1000m,
                SazbaDph = 0
            });
            // A newly saved order must not be closed. Its customer must be protected from
            // deletion, with a link description of exactly one service order.
            if (prvn.CisloZakazky != "SR20260001" || prvn.JeUzavrena || VazbyKontaktuSluzba.SmazatPokudBezVazeb(db, zakaznik, out IReadOnlyList<VazbaKontaktu> vazby)
                || VazbyKontaktuSluzba.VytvoritPopis(vazby) != "Servisní zakázky: 1")
            {
                throw new Exception("Servisní zakázka nebyla správně založena nebo nechrání navázaný kontakt.");
            }

            byte[] prijmovyProtokol = PdfTiskSluzba.GenerovatPrijmovyServisniProtokolPdf(db, prvn);
            byte[] vyjadreni = PdfTiskSluzba.GenerovatServisniVyjadreniPdf(db, prvn);
            // Both byte arrays must start with the five ASCII bytes %PDF-, the PDF header; nothing
            // past the header is checked.
            if (System.Text.Encoding.ASCII.GetString(prijmovyProtokol, 0, 5) != "%PDF-" || System.Text.Encoding.ASCII.GetString(vyjadreni, 0, 5) != "%PDF-")
            {
                throw new Exception("Servisní protokoly se nevygenerovaly jako platná PDF.");
            }

            // The invoice is created only after the order is moved to the finished status, which
            // the failure message below calls a completed order.
            ServisSluzba.ZmenitStav(db, prvn.Id, "Opraveno / Vyřízeno");
            VydanaFaktura faktura = ServisSluzba.VytvoritFakturu(db, prvn.Id);
            int? fakturaId = prvn.VydanaFakturaId;
            // fakturaId is read from the tracked order instance; if it is null, the lifted
            // comparison with faktura.Id is false and the check fails. The variable symbol must
            // equal the digits of the document number: a number such as VF20260001 gives 20260001.
            if (!(fakturaId == faktura.Id) || faktura.Polozky.Count != 1 || faktura.VariabilniSymbol != new string(faktura.CisloDokladu.Where(char.IsDigit).ToArray()))
            {
                throw new Exception("Dokončená servisní zakázka nevytvořila správně navázanou fakturu.");
            }

            // Nine more orders, dated 2 to 10 April, bring the count to ten. The eleventh save
            // must throw the service-module trial-limit exception.
            for (int i = 2; i <= 10; i++)
            {
                ServisSluzba.UlozitZakazku(db, new ServisniZakazka
                {
                    DatumPrijeti = new DateTime(2026, 4, i),
                    ZakaznikNazev = "Testovací zákazník",
                    ZarizeniNazev = $"Zařízení {i}",
                    PopisZavadyZakaznikem = "Test limitu"
                });
            }
            try
            {
                ServisSluzba.UlozitZakazku(db, new ServisniZakazka
                {
                    DatumPrijeti = new DateTime(2026, 4, 15),
                    ZakaznikNazev = "Testovací zákazník",
                    ZarizeniNazev = "Zařízení nad limitem",
                    PopisZavadyZakaznikem = "Překročení limitu"
                });
                throw new Exception("Zkušební limit 10 servisních zakázek nebyl vynucen.");
            }
            catch (ZapisZakazanLicenciException ex) when (ex.JeModulServis && ex.JeLimitZkusebniVerze)
            {
            }
        }

        // The backup operations are non-public static members, found by reflection with exact
        // parameter types; a changed signature yields null and the MissingMethodException.
        System.Reflection.MethodInfo metodaVytvoreniZalohy = typeof(ZalohovaciSluzba).GetMethod(
            "VytvoritZalohu",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
            null,
            [typeof(string), typeof(ZalohovaciSluzba.TypZalohy), typeof(string), typeof(string), typeof(bool)],
            null) ?? throw new MissingMethodException("Interní metoda vytvoření zálohy nebyla nalezena.");
        System.Reflection.MethodInfo metodaOtevreniZalohy = typeof(ZalohovaciSluzba).GetMethod(
            "OtevritZalohu",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
            null,
            [typeof(string), typeof(string), typeof(string)],
            null) ?? throw new MissingMethodException("Interní metoda otevření zálohy nebyla nalezena.");

        // Backs up path into cil as the given type, reopens the backup as a memory stream and
        // requires a servisni_zakazky.json entry in the zip. leaveOpen keeps the stream alive so
        // its own using disposes it.
        void VytvoritAOveritZalohu(string cil, ZalohovaciSluzba.TypZalohy typ)
        {
            // Any exception thrown by a method called through Invoke arrives wrapped in
            // TargetInvocationException.
            metodaVytvoreniZalohy.Invoke(null, [cil, typ, null, path, true]);
            using MemoryStream citanyPlatnyProud = (MemoryStream)(metodaOtevreniZalohy.Invoke(null, [cil, null, null]) ?? throw new InvalidOperationException("Otevření zálohy nevrátilo datový proud."));
            using ZipArchive archiv = new(citanyPlatnyProud, ZipArchiveMode.Read, leaveOpen: true);
            if (archiv.GetEntry("servisni_zakazky.json") == null)
            {
                throw new Exception($"Záloha typu {typ} neobsahuje servisní zakázky.");
            }
        }

        // These run after the service context above has been disposed, so the database file is no
        // longer held open while it is read.
        VytvoritAOveritZalohu(cilDataZalohy, ZalohovaciSluzba.TypZalohy.Data);
        VytvoritAOveritZalohu(cilAgendaZalohy, ZalohovaciSluzba.TypZalohy.Agenda);
        VytvoritAOveritZalohu(cilCompleteZalohy, ZalohovaciSluzba.TypZalohy.Kompletni);
        System.Reflection.MethodInfo metodaObnovySouboru = typeof(ZalohovaciSluzba).GetMethod(
            "ObnovitZalohu",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
            null,
            [typeof(string), typeof(string), typeof(string)],
            null) ?? throw new MissingMethodException("Interní metoda obnovy zálohy nebyla nalezena.");
        // The complete backup is restored into a separate file, which leaves the original service
        // database unchanged.
        metodaObnovySouboru.Invoke(null, [cilCompleteZalohy, null, cilObnovy]);

        DbContextOptions<UcetniDatabaze> obnovaOptions = new DbContextOptionsBuilder<UcetniDatabaze>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = cilObnovy, Pooling = false }.ToString())
            .Options;
        using UcetniDatabaze obnovenaDb = CreateContext(obnovaOptions);
        // The restored file is opened and initialized like any other database before it is
        // queried.
        obnovenaDb.Inicializovat(false);
        int? zachovanaFaktura;
        // Ten orders must survive, and SR20260001 must still carry an invoice Id. The assignment
        // inside the condition runs only if the count check passed.
        if (obnovenaDb.ServisniZakazky.Count() != 10 || !(zachovanaFaktura = obnovenaDb.ServisniZakazky.Single(z => z.CisloZakazky == "SR20260001").VydanaFakturaId).HasValue)
        {
            throw new Exception("Kompletní záloha/obnova nezachovala servisní zakázky a jejich vazbu na fakturu.");
        }

        Console.WriteLine("ServisIntegrationChecks: SR numbering, contact deletion guard, 10-order trial quota, completed-order invoice, Data/Agenda/Complete backup export and restore, and both PDF protocols OK.");
    }

    /// <summary>
    /// Checks the process-wide change flag in NastaveniProgramu and the shutdown backup that
    /// depends on it. Initialization and reads must leave the flag clear and produce no backup. An
    /// insert must set the flag and produce backup files, and after a reset, an update and a delete
    /// must each set it again.
    /// </summary>
    private static async Task RunDatabaseChangeTrackingChecks(string root)
    {
        string path = Path.Combine(root, "change-tracking.db");
        DbContextOptions<UcetniDatabaze> options = new DbContextOptionsBuilder<UcetniDatabaze>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString())
            .Options;
        // A new GUID in N format (32 hex digits) gives a temp folder that doesn't exist yet, so
        // its presence afterwards proves a backup was written.
        string backupFolder = Path.Combine(Path.GetTempPath(), "Uct" + Guid.NewGuid().ToString("N"));
        System.Reflection.MethodInfo metodaZalohy = typeof(NastaveniProgramu).GetMethod(
            "VytvoritZalohuPriUkonceniPokudJeTreba",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
            null,
            [typeof(string), typeof(string)],
            null) ?? throw new MissingMethodException("Metoda podmíněné zálohy nebyla nalezena.");
        // The flag is static and earlier checks in this run have already saved data, so it must be
        // cleared before the first assertion.
        NastaveniProgramu.ResetovatPriznakZmenyDatabaze();

        int testovacíKontaktId;
        using (UcetniDatabaze readOnlyDb = CreateContext(options))
        {
            readOnlyDb.Inicializovat(false);
            if (NastaveniProgramu.BylyProvedenyZmenyVDatabazi)
            {
                throw new Exception("Inicializace databáze nesmí být označena jako uživatelská změna.");
            }
            _ = readOnlyDb.Adresar.AsNoTracking().Count();
            if (NastaveniProgramu.BylyProvedenyZmenyVDatabazi)
            {
                throw new Exception("Pouhé čtení dat nesmí označit databázi jako změněnou.");
            }
            // While nothing has changed, the conditional backup must return false and must not
            // even create the folder.
            if ((bool)(metodaZalohy.Invoke(null, [path, backupFolder]) ?? throw new InvalidOperationException("Metoda podmíněné zálohy nevrátila výsledek.")) || Directory.Exists(backupFolder))
            {
                throw new Exception("Při pouhém čtení byla vytvořena automatická záloha.");
            }

            Kontakt kontakt = new() { Nazev = "Záznam testu změn", Skupina = "Dodavatelé" };
            readOnlyDb.Adresar.Add(kontakt);
            readOnlyDb.SaveChanges();
            // The Id is kept so the later context can load the same row again by it.
            testovacíKontaktId = kontakt.Id;
        }
        // The finally block removes the temp folder whether or not the check passes.
        try
        {
            bool vytvorenaZaloha = (bool)(metodaZalohy.Invoke(null, [path, backupFolder]) ?? throw new InvalidOperationException("Metoda podmíněné zálohy nevrátila výsledek."));
            // Any file at any depth in the folder counts as backup output.
            bool jsouSouboryZalohy = Directory.Exists(backupFolder) && Directory.EnumerateFiles(backupFolder, "*", SearchOption.AllDirectories).Any();
            if (!NastaveniProgramu.BylyProvedenyZmenyVDatabazi || !vytvorenaZaloha || !jsouSouboryZalohy)
            {
                throw new Exception("Po vložení záznamu nebyla označena změna nebo vytvořena automatická záloha.");
            }
        }
        finally
        {
            if (Directory.Exists(backupFolder))
            {
                Directory.Delete(backupFolder, recursive: true);
            }
        }

        using UcetniDatabaze changeDb = CreateContext(options);
        // The flag is reset before each write so that each assertion proves this particular update
        // or delete set it.
        NastaveniProgramu.ResetovatPriznakZmenyDatabaze();
        Kontakt ulozenyKontakt = changeDb.Adresar.Single(k => k.Id == testovacíKontaktId);
        ulozenyKontakt.Nazev = "Upravený záznam testu změn";
        // The update goes through SaveChangesAsync and the delete through SaveChanges, so both
        // save paths must set the flag.
        await changeDb.SaveChangesAsync();
        if (!NastaveniProgramu.BylyProvedenyZmenyVDatabazi)
        {
            throw new Exception("Úprava záznamu neoznačila databázi jako změněnou.");
        }

        NastaveniProgramu.ResetovatPriznakZmenyDatabaze();
        changeDb.Adresar.Remove(ulozenyKontakt);
        changeDb.SaveChanges();
        if (!NastaveniProgramu.BylyProvedenyZmenyVDatabazi)
        {
            throw new Exception("Smazání záznamu neoznačilo databázi jako změněnou.");
        }

        Console.WriteLine("DatabaseChangeTrackingChecks: read-only session skips backup; successful insert/update/delete mark changes; changed session creates backup OK.");
    }

    /// <summary>
    /// The context constructor that takes options is non-public, so it is found and called by
    /// reflection; a changed signature gives MissingMethodException.
    /// </summary>
    private static UcetniDatabaze CreateContext(DbContextOptions<UcetniDatabaze> options)
    {
        return (UcetniDatabaze)(typeof(UcetniDatabaze).GetConstructor(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
            null,
            [typeof(DbContextOptions<UcetniDatabaze>)],
            null)
            ?? throw new MissingMethodException("Interní konstruktor UcetniDatabaze nebyl nalezen.")).Invoke([options]);
    }

    /// <summary>
    /// Passes only when the action throws InvalidOperationException or a type derived from it.
    /// Other exceptions propagate, and normal completion throws.
    /// </summary>
    private static void ExpectInvalidOperation(Action action)
    {
        try
        {
            action();
        }
        catch (InvalidOperationException)
        {
            return;
        }
        throw new Exception("Očekávaná InvalidOperationException nenastala.");
    }

    /// <summary>
    /// Passes only when the action throws SqliteException, which is how Microsoft.Data.Sqlite
    /// reports a statement rejected inside SQLite. Other exceptions propagate, and normal
    /// completion throws.
    /// </summary>
    private static void ExpectSqliteFailure(Action action)
    {
        try
        {
            action();
        }
        catch (SqliteException)
        {
            return;
        }
        throw new Exception("Očekávané zamítnutí databázovým triggerem nenastalo.");
    }
}
