/*
 * Runs the data audit against a throwaway SQLite file and damages the data step by step, expecting
 * the audit to report each fault. All steps share one file and build on each other. A clean
 * initialised database must pass. A hand-broken index must be repaired by the transactional
 * REINDEX. The steps then add invoice total differences, dangling references, a one-sided bank and
 * cash link, negative stock, and finally a dropped column and a dropped table. Each audit is
 * started through `Spustit`, which calls the private audit entry point by reflection with only the
 * connection string. Each run therefore reads the file as it is at that moment.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

internal static class AuditConsistencyChecks
{
    internal static void Run(string root)
    {
        // Pooling is off so every `SqliteConnection` below opens the file anew and picks up schema
        // changes made by the connections before it.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(root, "audit.db"),
            Pooling = false
        }.ToString();
        var options = new DbContextOptionsBuilder<UcetniDatabaze>().UseSqlite(connectionString).Options;
        // The `UcetniDatabaze` constructor taking options is non-public, so `Activator` is asked
        // for non-public instance constructors. The context stays open for the whole method and
        // writes the rows the later steps corrupt.
        using (var context = (UcetniDatabaze)Activator.CreateInstance(
            typeof(UcetniDatabaze),
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new object[] { options },
            null)!)
        {
            context.Inicializovat(false);
            // Baseline: right after initialisation the audit must report no findings. Otherwise
            // every later check would be testing a database that is already broken.
            var empty = Spustit(connectionString);
            if (!empty.BezNalezu)
                throw new Exception("Prázdná inicializovaná databáze neprošla auditem: " + empty.Report);

            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using var index = connection.CreateCommand();
                // Builds the index on column A, then rewrites its stored definition to column B.
                // The existing index entries no longer match the table rows, which SQLite's
                // integrity check reports as rows missing from the index.
                index.CommandText =
                    """
                    CREATE TABLE AuditIndexTest (A TEXT, B TEXT);
                    INSERT INTO AuditIndexTest VALUES ('prvni', 'druhy');
                    CREATE INDEX AuditIndex ON AuditIndexTest(A);
                    PRAGMA writable_schema=ON;
                    UPDATE sqlite_schema SET sql='CREATE INDEX AuditIndex ON AuditIndexTest(B)' WHERE name='AuditIndex';
                    PRAGMA writable_schema=OFF;
                    """;
                index.ExecuteNonQuery();
                // After editing `sqlite_schema` under `writable_schema`, SQLite needs the schema
                // version raised. Otherwise open connections keep the old parsed schema. Reading
                // the version and writing it back plus one forces the edited definition to be
                // reloaded.
                index.CommandText = "PRAGMA schema_version";
                var version = (long)index.ExecuteScalar()!;
                index.CommandText = $"PRAGMA schema_version = {version + 1}";
                index.ExecuteNonQuery();
            }

            var indexFault = Spustit(connectionString);
            // The damaged index must be flagged as fixable by reindexing, and the report must
            // carry SQLite's own "missing from index" wording.
            if (!indexFault.LzeReindexovat ||
                !indexFault.Report.Contains("missing from index", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Poškozený index nebyl rozpoznán jako opravitelný: " + indexFault.Report);
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                // Calls the private static repair on an already open connection. The audit after
                // it must come back empty, which shows the rebuild really fixed the index.
                typeof(AuditDatSluzba)
                    .GetMethod("OpravitIndexyTransakcne", BindingFlags.NonPublic | BindingFlags.Static)!
                    .Invoke(null, new object[] { connection });
            }
            if (!Spustit(connectionString).BezNalezu)
                throw new Exception("Kontrola po transakční opravě REINDEX není v pořádku.");
            // The helper table is dropped so it cannot affect the invoice and stock checks that
            // follow.
            using (var cleanup = new SqliteConnection(connectionString))
            {
                cleanup.Open();
                using var drop = cleanup.CreateCommand();
                drop.CommandText = "DROP TABLE AuditIndexTest;";
                drop.ExecuteNonQuery();
            }

            // The header total is 100.01 and the only item totals 100.00. The difference of 0.01
            // must be tolerated, so the invoice number must not appear in the report.
            var tolerance = new VydanaFaktura
            {
                CisloDokladu = "FA-TOLERANCE",
                CelkemBezDph = 100.01M,
                CelkemSDph = 100.01M,
                Polozky = new List<PolozkaVydaneFaktury>
                {
                    new() { CelkemBezDph = 100M, CelkemSDph = 100M }
                }
            };
            context.VydaneFaktury.Add(tolerance);
            context.SaveChanges();
            if (Spustit(connectionString).Report.Contains("FA-TOLERANCE", StringComparison.Ordinal))
                throw new Exception("Rozdíl 0,01 Kč musí zůstat v toleranci.");
            // The invoice is still tracked by the context, so this `SaveChanges` updates it. The
            // difference becomes 100.02 − 100.00 = 0.02, just over the tolerance, and must now be
            // reported. An invoice with no items is added in the same save.
            tolerance.CelkemBezDph = tolerance.CelkemSDph = 100.02M;
            context.VydaneFaktury.Add(new VydanaFaktura { CisloDokladu = "FA-BEZ-POLOZEK" });
            context.SaveChanges();
            var toleranceResult = Spustit(connectionString).Report;
            if (!toleranceResult.Contains("FA-TOLERANCE", StringComparison.Ordinal))
                throw new Exception("Rozdíl nad 0,01 Kč nebyl nalezen.");
            if (!toleranceResult.Contains("FA-BEZ-POLOZEK: nemá žádné položky", StringComparison.Ordinal))
                throw new Exception("Faktura bez položek nebyla nalezena.");

            var product = new SkladovaPolozka
            {
                Kod = "K-TEST",
                Nazev = "Karta test",
                SledovatSklad = true,
                MnozstviSkladem = 5
            };
            context.SkladovePolozky.Add(product);
            // The service order points at contact and invoice ID 9999. The test never creates
            // either ID, so the audit must name both references as dangling.
            context.ServisniZakazky.Add(new ServisniZakazka
            {
                UcetniRok = 2026,
                CisloZakazky = "SR-AUDIT",
                DatumPrijeti = new DateTime(2026, 1, 1),
                KontaktId = 9999,
                VydanaFakturaId = 9999,
                ZakaznikNazev = "Test",
                ZarizeniNazev = "Zařízení",
                PopisZavadyZakaznikem = "Závada"
            });
            // The bank and cash documents are saved unlinked here. The raw SQL below links them
            // from one side only.
            var bank = new BankovniDoklad
            {
                UcetniRok = 2026,
                CisloDokladu = "BA-AUDIT",
                DatumUhrady = new DateTime(2026, 1, 1),
                Castka = 100,
                Smer = "Výdaj"
            };
            var cash = new PokladniDoklad
            {
                UcetniRok = 2026,
                CisloDokladu = "PO-AUDIT",
                DatumUhrady = new DateTime(2026, 1, 1),
                Castka = 100,
                Smer = "Příjem"
            };
            context.BankovniDoklady.Add(bank);
            context.PokladniDoklady.Add(cash);
            context.SaveChanges();
            var inbound = new SkladovyDoklad
            {
                UcetniRok = 2026,
                TypDokladu = "Prijemka",
                CisloDokladu = "PR-AUDIT",
                Datum = new DateTime(2026, 1, 1),
                Polozky = new List<PolozkaSkladovehoDokladu>
                {
                    new()
                    {
                        // `product.Id` is filled because the card was saved at the earlier
                        // `SaveChanges`. The item is first written with a valid reference and then
                        // redirected to 9999 below.
                        SkladovaPolozkaId = product.Id,
                        Mnozstvi = 1
                    }
                }
            };
            context.SkladoveDoklady.Add(inbound);
            context.SaveChanges();
            // Releases the context's own connection before the raw edits on separate connections.
            context.Database.CloseConnection();
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using var corrupt = connection.CreateCommand();
                // With foreign keys off, the stock item can be pointed at the nonexistent card
                // 9999. The transfer-pair trigger is dropped so the bank document can reference
                // the cash document while the cash document does not reference back. The audit
                // must report that the two have no mutual link.
                corrupt.CommandText =
                    """
                    PRAGMA foreign_keys=OFF;
                    DROP TRIGGER TR_BankovniDoklad_ValidateTransferPair;
                    UPDATE PolozkySkladovychDokladu SET SkladovaPolozkaId=9999;
                    UPDATE BankovniDoklady SET PokladniDokladId=$pokladna WHERE Id=$banka;
                    """;
                corrupt.Parameters.AddWithValue("$pokladna", cash.Id);
                corrupt.Parameters.AddWithValue("$banka", bank.Id);
                corrupt.ExecuteNonQuery();
            }
            var crossCheck = Spustit(connectionString);
            if (crossCheck.BezNalezu)
                throw new Exception("Audit neodhalil nesrovnalosti.");
            // Each text must appear in the report, compared case-insensitively. This covers the
            // service order, both of its dangling IDs, the card named by its code, the stock item
            // and its bad card ID, and the one-sided transfer.
            foreach (var requiredText in new[]
                     {
                         "servisní zakázka", "KontaktId = 9999", "VydanaFakturaId = 9999",
                         "skladová karta K-TEST", "položka skladového dokladu", "SkladovaPolozkaId = 9999",
                         "nemají vzájemnou vazbu"
                     })
                if (!crossCheck.Report.Contains(requiredText, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Audit neobsahuje očekávaný údaj " + requiredText + ": " +
                                         crossCheck.Report);
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using var negative = connection.CreateCommand();
                // The negative quantity is written with raw SQL so it skips any application-level
                // check. The audit must report a negative stock level.
                negative.CommandText =
                    "UPDATE SkladovePolozky SET MnozstviSkladem='-1' WHERE Kod='K-TEST';";
                negative.ExecuteNonQuery();
            }
            var negativeStock = Spustit(connectionString);
            if (!negativeStock.Report.Contains("záporný stav", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Záporný stav skladu nebyl nalezen.");

            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using var mismatch = connection.CreateCommand();
                // Removing a column the model expects must be reported as a missing column by
                // name, and the audit must then not pass as clean.
                mismatch.CommandText =
                    "ALTER TABLE ServisniZakazky DROP COLUMN PopisZavadyZakaznikem;";
                mismatch.ExecuteNonQuery();
            }
            var missingColumn = Spustit(connectionString);
            if (missingColumn.BezNalezu ||
                !missingColumn.Report.Contains("chybí sloupec PopisZavadyZakaznikem",
                                               StringComparison.OrdinalIgnoreCase))
                throw new Exception("Audit neoznámil chybějící sloupec: " + missingColumn.Report);

            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using var missingTable = connection.CreateCommand();
                // Foreign keys are turned off so the table can be dropped. The report must name
                // the missing table and also say the audit was not completed, because checks that
                // read this table cannot run.
                missingTable.CommandText = "PRAGMA foreign_keys=OFF; DROP TABLE ServisniZakazky;";
                missingTable.ExecuteNonQuery();
            }
            var missing = Spustit(connectionString);
            if (missing.BezNalezu ||
                !missing.Report.Contains("chybí tabulka ServisniZakazky", StringComparison.OrdinalIgnoreCase) ||
                !missing.Report.Contains("nebyla dokončena", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Audit neoznámil chybějící tabulku a neúplnou kontrolu: " + missing.Report);
            Console.WriteLine("AuditConsistency: zdravá databáze, sklad, servis, převod a chybějící tabulka OK.");
        }
    }

    /// <summary>
    /// Looks up the private static audit method by reflection and runs it with just the connection
    /// string, returning its `VysledekAuditu`. Every call audits the current state of the file.
    /// </summary>
    private static VysledekAuditu Spustit(string connectionString)
    {
        var method = typeof(AuditDatSluzba).GetMethod("ProvestSeSpojenim",
            BindingFlags.NonPublic | BindingFlags.Static)!;
        return (VysledekAuditu)method.Invoke(null, new object[] { connectionString })!;
    }
}
