/*
 * Writes and restores ZIP backups of the accounting database. A backup first snapshots the
 * database with the SQLite backup API into a working folder beside the target. It exports chosen
 * tables of that snapshot as JSON entries of an in-memory ZIP, adding template files and, for a
 * complete backup, the snapshot and a manifest. It then checks the size and encrypts or copies the
 * result to a temporary file that is moved onto the target. A restore decrypts the archive into
 * memory, validates its layout and every JSON entry, then either merges the JSON into an existing
 * database in one transaction after a safety copy, or builds a fresh database in a temporary
 * folder and publishes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Účetní.Databaze;
using Účetní.Modely;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Účetní.Sluzby
{
    public static partial class ZalohovaciSluzba
    {
        /// <summary>
        /// Data exports the document tables, Agenda the company, year-setting and list tables,
        /// Sablony the print templates and template files, and Kompletni all three groups plus the
        /// database snapshot and a manifest.
        /// </summary>
        public enum TypZalohy { Data, Agenda, Sablony, Kompletni }

        /// <summary>
        /// Entry point for the active database, which must be an encrypted .dbs file, judged only
        /// by its extension; an existing target file is overwritten because povolitPrepsani is
        /// true.
        /// </summary>
        public static void VytvoritZalohu(string cilovaCestaSouboru, TypZalohy typ, string? heslo = null)
        {
            var zdrojDatabaze = NastaveniProgramu.AktualniCestaKDatabazi;
            if (!JeSifrovanaDatabaze(zdrojDatabaze))
                throw new InvalidOperationException("Podporována je pouze šifrovaná databáze .dbs.");
            VytvoritZalohu(cilovaCestaSouboru, typ, heslo, zdrojDatabaze, true);
        }

        /// <summary>
        /// Builds the archive for any database path. povolitPrepsani goes to the final File.Move,
        /// so false makes the call fail when the target already exists. Nothing is written at the
        /// target until the finished archive sits complete in a temporary file, so a failure
        /// earlier leaves an existing target untouched.
        /// </summary>
        internal static void VytvoritZalohu(string cilovaCestaSouboru, TypZalohy typ, string? heslo, string cestaDatabaze, bool povolitPrepsani)
        {
            var cil = Path.GetFullPath(cilovaCestaSouboru);
            var cilovaSlozka = Path.GetDirectoryName(cil)!;
            var zdrojDatabaze = Path.GetFullPath(cestaDatabaze);
            // Comparing full paths case-insensitively stops a backup from being written over the
            // database being read, for example when a relative target and an absolute source name
            // the same file.
            if (string.Equals(cil, zdrojDatabaze, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Zálohu nelze uložit přes právě otevřený soubor databáze.");
            if (!File.Exists(zdrojDatabaze)) throw new FileNotFoundException("Aktivní soubor databáze nebyl nalezen.", zdrojDatabaze);
            bool jeSifrovana = JeSifrovanaDatabaze(zdrojDatabaze);
            // For an encrypted database the active SQLCipher key is needed to read the snapshot
            // and may also protect the archive; without it no backup can be made.
            string? klicDatabaze = jeSifrovana ? SifrovaniDatabazeSluzba.AktivniKlic : null;
            if (jeSifrovana && klicDatabaze == null)
                throw new InvalidOperationException("Pro zálohu šifrované databáze není dostupný klíč SQLCipher.");
            // When an encrypted database is backed up without a password, the database key itself
            // becomes the archive password; a supplied password always takes precedence.
            bool pouzitKlicDatabaze = jeSifrovana
                                      && string.IsNullOrEmpty(heslo);
            string? silneHeslo = pouzitKlicDatabaze ? klicDatabaze : heslo;
            Directory.CreateDirectory(cilovaSlozka);

            // The working folder is created next to the target under a random name, so the final
            // File.Move stays within one folder tree and parallel backups never share files; it
            // holds the snapshot and temporary archive files until the finally block deletes it.
            var pracovniSlozka = Path.Combine(cilovaSlozka, ".z" + Guid.NewGuid().ToString("N"));
            // The snapshot keeps the source's extension and is written with the same key, so for a
            // .dbs source it stays encrypted on disk.
            var docasnaDataBaze = Path.Combine(pracovniSlozka, jeSifrovana ? "s.dbs" : "s.db");
            var vystup = Path.Combine(pracovniSlozka, "vystup.zal");
            Directory.CreateDirectory(pracovniSlozka);
            // The whole archive is assembled in memory, so its size is bounded only by the 256 MiB
            // check after it is built; the buffer is wiped in the finally block.
            using var zipStream = new MemoryStream();
            // The first error and whether the target has been written are recorded so the cleanup
            // handler can report both together.
            Exception? ulozeniPuvodniChyba = null;
            bool cilPublikovan = false;
            try
            {
                // The SQLite backup API copies a consistent image even while the live database has
                // WAL content; every export query below reads this copy, never the live file.
                ExportovatDatabazi(zdrojDatabaze, docasnaDataBaze, klicDatabaze, klicDatabaze);
            var optBuilder = new DbContextOptionsBuilder<UcetniDatabaze>();
            // The export context is requested read-only over the snapshot, so the export steps are
            // not meant to change it.
            optBuilder.UseSqlite(VytvoritSpojeni(docasnaDataBaze, klicDatabaze, true).ToString());
            var optionsExport = optBuilder.Options;

            // leaveOpen is true so that disposing the archive, which writes the ZIP central
            // directory, keeps zipStream usable for the size check and output that follow; the
            // archive has to be disposed before zipStream is read.
            using (var archiv = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                using var db = new UcetniDatabaze(optionsExport);

                // The Data and Agenda blocks are separate ifs, so Kompletni runs both. Tables
                // tested through sqlite_master are optional, so a snapshot that lacks them still
                // exports.
                if (typ == TypZalohy.Kompletni || typ == TypZalohy.Data)
                {
                    // Store tables are exported only when the count equals 3, so a snapshot
                    // holding just part of the set exports none of them.
                    var maProvozniSklad =
                        db.Database.SqlQueryRaw<int>(
                            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name IN ('SkladovePolozky', 'SkladoveDoklady', 'PolozkySkladovychDokladu')"
                        ).Single() == 3;
                    if (maProvozniSklad)
                    {
                        ExportovatTabulkuDoJson(db, archiv, "skladove_polozky.json", db.SkladovePolozky.ToList());
                        ExportovatTabulkuDoJson(db, archiv, "skladove_doklady.json", db.SkladoveDoklady.ToList());
                        ExportovatTabulkuDoJson(db, archiv, "polozky_skladovych_dokladu.json", db.PolozkySkladovychDokladu.ToList());
                    }

                    var maServisniZakazky =
                        db.Database.SqlQueryRaw<int>(
                            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'ServisniZakazky'"
                        ).Single() == 1;
                    if (maServisniZakazky)
                    {
                        ExportovatTabulkuDoJson(db, archiv, "servisni_zakazky.json", db.ServisniZakazky.ToList());
                    }

                    // NacistVydaneFakturyBezpecne tolerates a snapshot without the reminder
                    // columns, so an unmigrated database still exports its invoices.
                    ExportovatTabulkuDoJson(db, archiv, "vydane_faktury.json", NacistVydaneFakturyBezpecne(db));
                    ExportovatTabulkuDoJson(db, archiv, "polozky_vydanych_faktur.json", db.PolozkyVydaneFaktury.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "vzory_faktur.json", db.VzoryFaktur.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "prijate_faktury.json", db.PrijateFaktury.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "polozky_prijatych_faktur.json", db.PolozkyPrijateFaktury.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "vzory_prijate_faktury.json", db.VzoryPrijateFaktury.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "bankovni_doklady.json", db.BankovniDoklady.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "pokladni_doklady.json", db.PokladniDoklady.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "penezni_denik.json", db.PenezniDenikZaznamy.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "prijate_objednavky.json", db.PrijateObjednavky.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "prijate_objednavky_polozky.json", db.PolozkyPrijateObjednavky.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "vydane_objednavky.json", db.VydaneObjednavky.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "vydane_objednavky_polozky.json", db.PolozkyVydaneObjednavky.ToList());
                }

                if (typ == TypZalohy.Agenda || typ == TypZalohy.Kompletni)
                {
                    // The query is only composed here; Single on the next test runs it.
                    // DrobnyMajetek belongs to Agenda and Kompletni backups only.
                    var existujeDrobnyMajetek =
                        db.Database.SqlQueryRaw<int>(
                            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'DrobnyMajetek'");
                    if (existujeDrobnyMajetek.Single() == 1)
                    {
                        var drobnyMajetekDb = db.DrobnyMajetek.ToList();
                        ExportovatTabulkuDoJson(db, archiv, "drobny_majetek.json", drobnyMajetekDb);
                    }

                    var maEvidenceSkladu =
                        db.Database.SqlQueryRaw<int>(
                            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name IN ('SkladovePolozky', 'SkladoveDoklady', 'PolozkySkladovychDokladu')"
                        ).Single() == 3;
                    // The store tables are taken here only for Agenda: a Kompletni backup already
                    // wrote them in the Data block, and a second entry with the same name would
                    // make restore refuse the archive as holding duplicates.
                    if ((typ == TypZalohy.Agenda) && maEvidenceSkladu)
                    {
                        ExportovatTabulkuDoJson(db, archiv, "skladove_polozky.json", db.SkladovePolozky.ToList());
                        ExportovatTabulkuDoJson(db, archiv, "skladove_doklady.json", db.SkladoveDoklady.ToList());
                        ExportovatTabulkuDoJson(db, archiv, "polozky_skladovych_dokladu.json", db.PolozkySkladovychDokladu.ToList());
                    }

                    // The same rule holds for servisni_zakazky.json; the && short-circuits, so a
                    // Kompletni backup does not query sqlite_master here at all.
                    var maServisniZakazky =
                        typ == TypZalohy.Agenda
                        && db.Database.SqlQueryRaw<int>(
                            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'ServisniZakazky'"
                        ).Single() == 1;
                    if (maServisniZakazky)
                    {
                        ExportovatTabulkuDoJson(db, archiv, "servisni_zakazky.json", db.ServisniZakazky.ToList());
                    }

                    // NacistMojiFirmuBezpecne tolerates a MojeFirma table without the
                    // JeCvicnaAgenda column.
                    ExportovatTabulkuDoJson(db, archiv, "moje_firma.json", NacistMojiFirmuBezpecne(db));
                    // Ordering by UcetniRok gives the year settings a stable order in the exported
                    // file.
                    ExportovatTabulkuDoJson(db, archiv, "nastaveni_agendy.json", db.NastaveniAgendy.OrderBy(a => a.UcetniRok).ToList());
                    ExportovatTabulkuDoJson(db, archiv, "adresar.json", db.Adresar.ToList());
                    // The exported list carries rows that are not stored in the snapshot: the
                    // program's display settings and, for the active database, layouts from the
                    // XML store.
                    ExportovatTabulkuDoJson(db, archiv, "nastaveni_tabulek.json", SestavitNastaveniTabulekProZalohu(db, zdrojDatabaze));
                    ExportovatTabulkuDoJson(db, archiv, "predkontace.json", db.Predkontace.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "ciselne_rady.json", db.CiselneRady.ToList());
                    ExportovatTabulkuDoJson(db, archiv, "typy_zauctovani_banky.json", db.TypyZauctovaniBanky.ToList());

                    var maPripominky =
                        db.Database.SqlQueryRaw<int>(
                            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'Pripominky'"
                        ).Single() == 1;
                    if (maPripominky)
                    {
                        ExportovatTabulkuDoJson(db, archiv, "pripominky.json", db.Pripominky.ToList());
                    }

                    var maPravidlaRozpoznaniDodavatelu =
                        db.Database.SqlQueryRaw<int>(
                            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'PravidlaRozpoznaniDodavatelu'"
                        ).Single() == 1;
                    if (maPravidlaRozpoznaniDodavatelu)
                    {
                        ExportovatTabulkuDoJson(db, archiv, "pravidla_rozpoznani_dodavatelu.json", db.PravidlaRozpoznaniDodavatelu.ToList());
                    }
                }

                if (typ == TypZalohy.Sablony || typ == TypZalohy.Kompletni)
                {
                    ExportovatTabulkuDoJson(db, archiv, "tiskove_sablony.json", db.TiskoveSablony.ToList());

                    // Files are read recursively from the Sablony folder beside the program; a
                    // missing folder simply adds no files.
                    string zakladSablon = Path.Combine(AppContext.BaseDirectory, "Sablony");
                    if (Directory.Exists(zakladSablon))
                    {
                        foreach (var soubor in Directory.EnumerateFiles(
                                     zakladSablon,
                                     "*",
                                     SearchOption.AllDirectories))
                        {
                            // Entry names keep the relative folder structure with forward slashes,
                            // e.g. Sablony\faktury\a.xml becomes Sablony/faktury/a.xml; restore
                            // accepts either separator and refuses names that leave the folder.
                            string relativni =
                                Path.GetRelativePath(
                                    zakladSablon,
                                    soubor);

                            var entry = archiv.CreateEntry(
                                Path.Combine("Sablony", relativni)
                                    .Replace('\\', '/'),
                                CompressionLevel.Optimal);

                            // FileShare.Read lets the template be read while another reader has it
                            // open; a writer holding it open makes the open fail and aborts the
                            // backup.
                            using var source =
                                new FileStream(
                                    soubor,
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.Read);

                            using var target = entry.Open();
                            source.CopyTo(target);
                        }
                    }
                }

                // A complete backup also stores the raw snapshot file, encrypted when the source
                // was, and a manifest whose three values OveritTypArchivu later requires exactly.
                if (typ == TypZalohy.Kompletni)
                {
                    var dbEntry = archiv.CreateEntry("ucetni.db", CompressionLevel.Optimal);
                    using (var dbSoubor = new FileStream(docasnaDataBaze, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var dbTarget = dbEntry.Open()) dbSoubor.CopyTo(dbTarget);

                    using var manifestStream = archiv.CreateEntry("ucetni-zaloha.json").Open();
                    // UTF8Encoding(false) writes no byte-order mark, so the manifest begins
                    // directly with the JSON object.
                    using var manifestWriter = new StreamWriter(manifestStream, new System.Text.UTF8Encoding(false));
                    manifestWriter.Write(JsonSerializer.Serialize(new { format = "UcetniKompletniZaloha", version = 1, database = "ucetni.db" }));
                }
            }

            // Rewinding is needed because building the archive left the position at the end; the
            // size check reads the archive and moves it again, hence the second rewind.
            zipStream.Position = 0;
                OveritVelikostZalohy(zipStream);
                zipStream.Position = 0;
                // Three outputs: an encrypted database goes through SifrovanyArchiv with either
                // the database key or the user password; an unencrypted database with a password
                // gets the ZIP wrapped in this class's AES format; otherwise the plain ZIP is
                // published as it is.
                if (jeSifrovana)
                {
                    // CreateNew with FileShare.None keeps other handles out while the archive is
                    // written, and Flush(true) pushes the bytes to disk before the move publishes
                    // the file.
                    using (var fs = new FileStream(vystup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // When the user password protects the archive, the database key is passed
                        // as a further argument; when the key itself is the password, that
                        // argument is null.
                        SifrovanyArchiv.Zapsat(zipStream, fs, silneHeslo!, pouzitKlicDatabaze, pouzitKlicDatabaze ? null : klicDatabaze);
                        fs.Flush(true);
                    }
                    // Publishing is a single File.Move out of the working folder, so the target
                    // only ever receives a complete file.
                    File.Move(vystup, cil, povolitPrepsani);
                }
                else if (!string.IsNullOrEmpty(heslo))
                {
                    // The plain ZIP is first written to a.zip because ZasifrovatSouborAes reads
                    // its input from a file; this unencrypted copy is removed together with the
                    // working folder.
                    string docasnaCesta = Path.Combine(pracovniSlozka, "a.zip");
                    using (var fs = new FileStream(docasnaCesta, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        zipStream.CopyTo(fs);
                        fs.Flush(true);
                    }
                    ZasifrovatSouborAes(docasnaCesta, vystup, heslo);
                    File.Move(vystup, cil, povolitPrepsani);
                }
                else
                {
                    string docasnaCesta = Path.Combine(pracovniSlozka, "a.zip");
                    using (var fs = new FileStream(docasnaCesta, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        zipStream.CopyTo(fs);
                        fs.Flush(true);
                    }
                    File.Move(docasnaCesta, cil, povolitPrepsani);
                }
                // Set only after the move, so the cleanup message can tell whether a backup file
                // exists.
                cilPublikovan = true;
            }
            catch (Exception ex)
            {
                // Kept so a later cleanup failure is reported together with this error instead of
                // replacing it.
                ulozeniPuvodniChyba = ex;
                throw;
            }
            finally
            {
                // A MemoryStream made with its parameterless constructor exposes its buffer, so
                // the unencrypted archive bytes are overwritten with zeros before the stream is
                // disposed.
                if (zipStream.TryGetBuffer(out ArraySegment<byte> citlivyArchiv))
                {
                    CryptographicOperations.ZeroMemory(citlivyArchiv.AsSpan());
                }
                zipStream.Dispose();
                // The working folder may still hold the snapshot and temporary archives; if it
                // cannot be removed after the retries, the caller gets an exception even when the
                // backup itself was written.
                try
                {
                    OdstranitPracovniSlozkuZalohy(pracovniSlozka);
                }
                catch (Exception cleanupEx) when (cleanupEx is IOException || cleanupEx is UnauthorizedAccessException)
                {
                    // With an earlier failure both exceptions travel in an AggregateException;
                    // otherwise an InvalidOperationException carries the cleanup error, and the
                    // message says the backup file was created but not checked for restore.
                    string outcome = cilPublikovan
                        ? $"Záložní soubor byl vytvořen: {cil}. Jeho obnovení nebylo ověřeno."
                        : "Vytvoření zálohy nebylo dokončeno.";
                    string message = $"{outcome} Pracovní složku {pracovniSlozka} se nepodařilo odstranit; může obsahovat citlivá data. Zkontrolujte oprávnění a synchronizaci.\n\n{cleanupEx.Message}";
                    if (ulozeniPuvodniChyba != null) throw new AggregateException(message, ulozeniPuvodniChyba, cleanupEx);
                    throw new InvalidOperationException(message, cleanupEx);
                }
            }
        }

        /// <summary>
        /// Builds the nastaveni_tabulek.json rows: all stored rows read without tracking, so
        /// changes here never reach the snapshot, plus a row with the current display settings and,
        /// for the active database only, the XML layouts. New rows get ids after the highest
        /// present, e.g. stored ids 1, 2 and 5 give the display row 6. Duplicate NazevTabulky
        /// values make ToDictionary throw.
        /// </summary>
        private static List<NastaveniTabulky> SestavitNastaveniTabulekProZalohu(UcetniDatabaze db, string zdrojDatabaze)
        {
            var nastaveniTabulek = db.NastaveniTabulek.AsNoTracking().ToList();
            var indexPodleNazvu = nastaveniTabulek.ToDictionary(n => n.NazevTabulky, StringComparer.Ordinal);
            int dalsiId = nastaveniTabulek.Count == 0 ? 1 : nastaveniTabulek.Max(n => n.Id) + 1;

            // Aktuální nastavení zobrazení programu se zálohuje jako zvláštní záznam nastavení tabulek.
            string nastaveniZobrazeniJson = NastaveniProgramu.ExportovatNastaveniZobrazeniJson();
            // An existing display row is overwritten with the current settings rather than added a
            // second time.
            if (indexPodleNazvu.TryGetValue("NastaveniAplikace:Zobrazeni", out var zobrazeni))
            {
                zobrazeni.KonfiguraceJson = nastaveniZobrazeniJson;
            }
            else
            {
                var novy = new NastaveniTabulky
                {
                    Id = dalsiId++,
                    NazevTabulky = "NastaveniAplikace:Zobrazeni",
                    KonfiguraceJson = nastaveniZobrazeniJson
                };
                nastaveniTabulek.Add(novy);
                indexPodleNazvu["NastaveniAplikace:Zobrazeni"] = novy;
            }

            // Rozvržení uložená v XML se přebírají jen při záloze právě otevřené databáze,
            // aby se do zálohy jiné agendy nedostala rozvržení aktivní agendy.
            string aktivni = OchranaDatabaze.AktivniCesta ?? string.Empty;
            // Paths are compared in full form and case-insensitively; with no active path the XML
            // layouts are skipped.
            bool exportujLayoutyZAppdatu = !string.IsNullOrWhiteSpace(aktivni)
                && string.Equals(
                    Path.GetFullPath(zdrojDatabaze),
                    Path.GetFullPath(aktivni),
                    StringComparison.OrdinalIgnoreCase);

            if (exportujLayoutyZAppdatu)
            {
                var xmlLayouty = UlozisteRozlozeniXml.ExportovatProZalohu();
                if (xmlLayouty.Count > 0)
                {
                    // The index and next id are rebuilt after the display row was added, so layout
                    // rows continue the numbering, e.g. ids 1 to 3 plus display row 4 give layouts
                    // 5, 6 and onward.
                    var indexPoZobrazeni = nastaveniTabulek.ToDictionary(n => n.NazevTabulky, StringComparer.Ordinal);
                    int dalsiIdRozlozeni = nastaveniTabulek.Count == 0 ? 1 : nastaveniTabulek.Max(n => n.Id) + 1;
                    foreach (var (klic, hodnota) in xmlLayouty)
                    {
                        // Only keys that JeKlicRozlozeni accepts are exported; other entries from
                        // the XML store are skipped.
                        if (!UlozisteRozlozeniXml.JeKlicRozlozeni(klic)) continue;
                        // A layout already stored under the same name takes the XML value, so the
                        // XML store wins over the database copy.
                        if (indexPoZobrazeni.TryGetValue(klic, out var existujici))
                        {
                            existujici.KonfiguraceJson = hodnota;
                        }
                        else
                        {
                            var novy = new NastaveniTabulky
                            {
                                Id = dalsiIdRozlozeni++,
                                NazevTabulky = klic,
                                KonfiguraceJson = hodnota
                            };
                            nastaveniTabulek.Add(novy);
                            indexPoZobrazeni[klic] = novy;
                        }
                    }
                }
            }

            return nastaveniTabulek;
        }

        private static List<MojeFirma> NacistMojiFirmuBezpecne(UcetniDatabaze db)
        {
            // Obnova staré zálohy nebo stále nemigrované databáze může mít tabulku MojeFirma
            // bez sloupce JeCvicnaAgenda. Neotvírat kvůli tomu celý export.
            var maCvicnaAgenda = db.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM pragma_table_info('MojeFirma') WHERE name = 'JeCvicnaAgenda'").Single() == 1;
            // When the column is missing, the projection names only the listed columns, so the
            // generated SQL never references JeCvicnaAgenda and every exported row carries false
            // for it.
            return maCvicnaAgenda
                ? db.MojeFirma.AsNoTracking().ToList()
                : db.MojeFirma.AsNoTracking().Select(f => new MojeFirma
                {
                    Id = f.Id,
                    Nazev = f.Nazev,
                    Ico = f.Ico,
                    JeCvicnaAgenda = false,
                    LicencniKlic = f.LicencniKlic,
                    Dic = f.Dic,
                    JePlatceDph = f.JePlatceDph,
                    Ulice = f.Ulice,
                    Mesto = f.Mesto,
                    Psc = f.Psc,
                    Telefon = f.Telefon,
                    Email = f.Email,
                    Web = f.Web,
                    CisloUctu = f.CisloUctu,
                    KodBanky = f.KodBanky,
                    Iban = f.Iban,
                    Swift = f.Swift,
                    ZapisVRejstriku = f.ZapisVRejstriku,
                    VychoziSplatnostDny = f.VychoziSplatnostDny,
                    VychoziSazbaDph = f.VychoziSazbaDph,
                    LogoObrazek = f.LogoObrazek,
                    RazitkoObrazek = f.RazitkoObrazek
                }).ToList();
        }

        /// <summary>
        /// Same pattern for VydaneFaktury: both reminder columns must exist, so the count must be
        /// 2; if either is missing, the projection leaves them out of the SQL and exports
        /// PocetUpominek 0 and DatumPosledniUpominky null.
        /// </summary>
        private static List<VydanaFaktura> NacistVydaneFakturyBezpecne(UcetniDatabaze db)
        {
            var jeAktualni = db.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM pragma_table_info('VydaneFaktury') WHERE name IN ('PocetUpominek', 'DatumPosledniUpominky')").Single() == 2;
            return jeAktualni
                ? db.VydaneFaktury.AsNoTracking().ToList()
                : db.VydaneFaktury.AsNoTracking().Select(f => new VydanaFaktura
                {
                    Id = f.Id,
                    UcetniRok = f.UcetniRok,
                    TypDokladu = f.TypDokladu,
                    CisloDokladu = f.CisloDokladu,
                    VariabilniSymbol = f.VariabilniSymbol,
                    KonstantniSymbol = f.KonstantniSymbol,
                    SpecifickySymbol = f.SpecifickySymbol,
                    CisloObjednavky = f.CisloObjednavky,
                    PrijataObjednavkaId = f.PrijataObjednavkaId,
                    JeVzor = f.JeVzor,
                    DatumVystaveni = f.DatumVystaveni,
                    DatumSplatnosti = f.DatumSplatnosti,
                    DatumZdanitelnehoPlneni = f.DatumZdanitelnehoPlneni,
                    DatumUhrady = f.DatumUhrady,
                    FormaUhrady = f.FormaUhrady,
                    KontaktId = f.KontaktId,
                    OdberatelNazev = f.OdberatelNazev,
                    OdberatelIco = f.OdberatelIco,
                    OdberatelDic = f.OdberatelDic,
                    OdberatelUlice = f.OdberatelUlice,
                    OdberatelMesto = f.OdberatelMesto,
                    OdberatelPsc = f.OdberatelPsc,
                    PredkontaceId = f.PredkontaceId,
                    VystavenoPlatcemDph = f.VystavenoPlatcemDph,
                    CelkemBezDph = f.CelkemBezDph,
                    CelkemDph = f.CelkemDph,
                    CelkemSDph = f.CelkemSDph,
                    UhrazenoCelkem = f.UhrazenoCelkem,
                    PocetUpominek = 0,
                    DatumPosledniUpominky = null,
                    TextNadPolozkami = f.TextNadPolozkami,
                    Poznamka = f.Poznamka
                }).ToList();
        }

        /// <summary>
        /// Deletes the working folder recursively with up to 11 attempts 200 ms apart, about 2
        /// seconds in all, retrying only IOException and UnauthorizedAccessException; the last
        /// failure and any other exception propagate. A folder that is already gone counts as
        /// success.
        /// </summary>
        internal static void OdstranitPracovniSlozkuZalohy(string cesta)
        {
            // Antivir/indexace Windows mohou ještě krátce držet případný dočasný SQLite soubor.
            for (int pokus = 0; ; pokus++)
            {
                try
                {
                    Directory.Delete(cesta, true);
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    return;
                }
                catch (Exception ex) when (pokus < 10 && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Restores into the active database unless the licence service reports read-only mode;
        /// returns the path of the safety copy made before the import.
        /// </summary>
        public static string ObnovitZalohu(string cestaSouboruZalohy, string? heslo = null)
        {
            // The context is opened only for the licence check and stays open until the restore
            // returns, since it is a using declaration.
            using var db = new UcetniDatabaze();
            if (new SpravaLicenceSluzba(db).JePouzeProCteni())
                throw new InvalidOperationException("V režimu pouze pro čtení nelze obnovit data do aktivní databáze. Nejprve aktivujte licenci s modulem Agenda v okně O programu.");
            return ObnovitZalohu(cestaSouboruZalohy, heslo, NastaveniProgramu.AktualniCestaKDatabazi);
        }

        /// <summary>
        /// Builds a new encrypted database at cil from a complete backup. The key must be non-empty;
        /// an in-memory connection checks the encryption provider before any file is touched. Work
        /// happens in a private temporary folder, the result is published only after integrity
        /// checks, and the method returns an empty string because no safety copy is made.
        /// </summary>
        internal static string ObnovitKompletniZalohuDoNoveDatabaze(string cestaZalohy, string heslo, string cil, string klicDatabaze)
        {
            ArgumentException.ThrowIfNullOrEmpty(klicDatabaze);
            var cilovaDatabaze = Path.GetFullPath(cil);
            var overeni = new SqliteConnectionStringBuilder
            {
                DataSource = ":memory:",
                Pooling = false
            };
            // An in-memory connection with pooling off lets encryption support be checked without
            // creating any file (the provider sets no key on an in-memory database).
            using (var kontroler = new SqliteConnection(overeni.ToString()))
            {
                kontroler.Open();
                SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(kontroler);
            }

            // CreateTempSubdirectory makes a unique folder under the system temp path, so names
            // inside it such as u.dbs cannot collide with other runs.
            string pracovniSlozka = Directory.CreateTempSubdirectory("u").FullName;
            string docasnaCesta = Path.Combine(pracovniSlozka, "u.dbs");
            Exception? puvodniChyba = null;
            try
            {
                string klicArchivu = klicDatabaze ?? SifrovaniDatabazeSluzba.AktivniKlic;
                // The archive is opened with the user password, with klicArchivu as the key to use
                // for archives protected by the database key.
                using var zipStream = OtevritZalohu(cestaZalohy, heslo, klicArchivu);
                using var archiv = new ZipArchive(zipStream, ZipArchiveMode.Read, true);
                // OveritTypArchivu tells a snapshot archive from a JSON-only complete backup;
                // NacistPodporovaneJson with true then requires a complete archive of either kind
                // and validates each JSON entry, even when only the snapshot will be used.
                bool jePlna = OveritTypArchivu(archiv);
                var json = NacistPodporovaneJson(archiv, true);
                if (jePlna)
                {
                    using var sqliteStream = archiv.GetEntry("ucetni.db")!.Open();
                    var hlavicka = new byte[16];
                    // The first 16 bytes are read before copying; with throwOnEndOfStream false a
                    // shorter snapshot returns fewer bytes and is refused as incomplete.
                    if (sqliteStream.ReadAtLeast(hlavicka, hlavicka.Length, false) != hlavicka.Length)
                    {
                        throw new InvalidDataException("SQLite snapshot je neúplný.");
                    }
                    // A snapshot starting with the plain SQLite header is unencrypted and is
                    // refused, so only an encrypted snapshot can become the new .dbs database.
                    if (System.Text.Encoding.ASCII.GetString(hlavicka) == "SQLite format 3\0")
                    {
                        throw new InvalidDataException("Nešifrovaný SQLite snapshot není podporován. Původní záloha nebyla změněna.");
                    }
                    // The copied snapshot is checked with the key for the three core tables and
                    // integrity_check, then copied through the backup API, so the published file
                    // is a fresh database written with the key.
                    var sqliteArchiv = ZkopirovatSQLiteZArchivu(archiv, pracovniSlozka, true);
                    OveritSQLiteDatabazi(sqliteArchiv, klicDatabaze);
                    ExportovatDatabazi(sqliteArchiv, docasnaCesta, klicDatabaze, klicDatabaze);
                }
                else
                {
                    // A JSON-only archive is imported into a new file at docasnaCesta, with no
                    // safety copy since nothing existed there before.
                    ImportovatJsonDoDatabaze(json, docasnaCesta, false, klicDatabaze);
                }

                // Checked again after creation, so a failed import or copy never reaches
                // publication.
                OveritSQLiteDatabazi(docasnaCesta, klicDatabaze);
                // A non-empty -wal or -journal file would hold pages not yet in the main file;
                // moving the main file alone would lose them, so publication is refused.
                foreach (var vedlejsi in new[] { "-wal", "-journal" })
                {
                    if (File.Exists(docasnaCesta + vedlejsi) && new FileInfo(docasnaCesta + vedlejsi).Length > 0)
                        throw new IOException("Obnovená databáze má neuložené změny ve vedlejším souboru; nelze ji bezpečně přesunout.");
                }
                PublikovatDatabaziBezPrepsani(docasnaCesta, cilovaDatabaze);
                // Template files are written after the database is published, so an error here is
                // raised with the new database already in place.
                ObnovitSouborySablonZArchivu(archiv);
                return string.Empty;
            }
            catch (Exception ex)
            {
                puvodniChyba = ex;
                throw;
            }
            finally
            {
                // Deletion is tried once; any failure becomes an IOException naming the folder,
                // combined with the original error in an AggregateException when the restore had
                // failed too.
                try
                {
                    if (Directory.Exists(pracovniSlozka)) Directory.Delete(pracovniSlozka, true);
                }
                catch (Exception cleanupEx)
                {
                    var cleanupUpozorneni = new IOException(
                        $"Nepodařilo se odstranit pracovní složku obnovy {pracovniSlozka}; mohou v ní zůstat šifrované pracovní soubory.",
                        cleanupEx);
                    if (puvodniChyba != null) throw new AggregateException("Obnova selhala a následně se nepodařilo uklidit pracovní soubory.", puvodniChyba, cleanupUpozorneni);
                    throw cleanupUpozorneni;
                }
            }
        }

        /// <summary>
        /// Merges a backup into the existing database at cestaDatabaze. Any accepted archive,
        /// complete or selective, is restored through its JSON entries; the snapshot in a complete
        /// archive is validated but not used. Returns the safety-copy path from
        /// ImportovatJsonDoDatabaze.
        /// </summary>
        internal static string ObnovitZalohu(string cestaSouboruZalohy, string? heslo, string cestaDatabaze)
        {
            string plnaCestaDatabaze = Path.GetFullPath(cestaDatabaze);
            if (!File.Exists(cestaSouboruZalohy)) throw new FileNotFoundException("Soubor zálohy nebyl nalezen.", cestaSouboruZalohy);
            // Whether the target is encrypted is judged from its .dbs extension; only then is the
            // active key used to open it.
            bool jeCilSifrovany = JeSifrovanaDatabaze(plnaCestaDatabaze);
            string? klicDatabaze = jeCilSifrovany ? SifrovaniDatabazeSluzba.AktivniKlic : null;
            if (jeCilSifrovany && klicDatabaze == null)
                throw new InvalidOperationException("Pro obnovu do šifrované databáze není dostupný klíč SQLCipher.");
            // This key matches the backup side, where an encrypted database backed up without a
            // password uses its key as the archive password.
            string klicArchivu = klicDatabaze ?? SifrovaniDatabazeSluzba.AktivniKlic;
            using var zipStream = OtevritZalohu(cestaSouboruZalohy, heslo, klicArchivu);
            using var archiv = new ZipArchive(zipStream, ZipArchiveMode.Read, true);
            var json = NacistPodporovaneJson(archiv, false);
            string zprava = ImportovatJsonDoDatabaze(json, plnaCestaDatabaze, true, klicDatabaze);
            // Template files are written only after the database transaction has committed.
            ObnovitSouborySablonZArchivu(archiv);
            return zprava;
        }

        /// <summary>
        /// Refuses a target when the file itself, any SQLite side file or the lock file already
        /// exists as a file or folder, e.g. for a.dbs it checks a.dbs, a.dbs-wal, a.dbs-shm,
        /// a.dbs-journal and a.dbs.lock.
        /// </summary>
        private static void OveritVolnyCilObnovy(string cil)
        {
            // Cílový soubor ani žádný z jeho vedlejších souborů SQLite nesmí existovat; nic se nepřepisuje.
            foreach (string pripona in new[] { "", "-wal", "-shm", "-journal", ".lock" })
            {
                if (File.Exists(cil + pripona) || Directory.Exists(cil + pripona))
                    throw new IOException("Cílový soubor nebo jeho vedlejší soubor již existuje; nebude přepsán.");
            }
        }

        /// <summary>
        /// Resolves the path and returns the stream SifrovanyArchiv.Otevrit builds from the backup
        /// file; the file handle closes on return, so callers read the archive from the returned
        /// MemoryStream.
        /// </summary>
        private static MemoryStream OtevritZalohu(string cestaSouboru, string? heslo, string automatickyKlic)
        {
            string plnaCestaSouboru = Path.GetFullPath(cestaSouboru);
            if (!File.Exists(plnaCestaSouboru)) throw new FileNotFoundException("Soubor zálohy nebyl nalezen.", plnaCestaSouboru);
            using var fs = new FileStream(plnaCestaSouboru, FileMode.Open, FileAccess.Read, FileShare.Read);
            return SifrovanyArchiv.Otevrit(fs, heslo, automatickyKlic);
        }

        /// <summary>
        /// Merges validated JSON into the database at cestaDatabaze. With uchovatPojistnouKopii and
        /// an existing file, a safety copy is written first and its path returned; otherwise the
        /// result is empty. All table writes run in one transaction, so a failure leaves the tables
        /// unchanged while the safety copy remains.
        /// </summary>
        private static string ImportovatJsonDoDatabaze(IReadOnlyDictionary<string, string> data, string cestaDatabaze, bool uchovatPojistnouKopii, string? klicDatabaze)
        {
            string plnaCestaDatabaze = Path.GetFullPath(cestaDatabaze);
            string pojistnaKopiePredObnovou = string.Empty;
            if (uchovatPojistnouKopii && File.Exists(plnaCestaDatabaze))
                pojistnaKopiePredObnovou = VytvoritPojistnouZalohuPredObnovou(plnaCestaDatabaze, klicDatabaze);
            var optBuilder = new DbContextOptionsBuilder<UcetniDatabaze>();
            optBuilder.UseSqlite(VytvoritSpojeni(plnaCestaDatabaze, klicDatabaze, false).ToString());
            var optionsImport = optBuilder.Options;

            using var db = new UcetniDatabaze(optionsImport);
            // Inicializovat runs before the transaction opens, so its work on the database is not
            // undone if the import later fails.
            db.Inicializovat(true); // upgrade nejdřív, pak replace transakce

            // Disposing the transaction without Commit rolls it back, so an exception below
            // discards every import change, including Predkontace rows already written by their
            // own SaveChanges calls.
            using var transakce = db.Database.BeginTransaction();

            // Order matters: Adresar comes before the supplier rules, which accept a KontaktId
            // only for known contacts; Predkontace come before each table that carries a
            // Predkontace id, because they produce the mapping; document headers precede their
            // item tables.
            ImportovatTabulkuZJson(data, "moje_firma.json", db.MojeFirma);
            ImportovatTabulkuZJson(data, "adresar.json", db.Adresar);
            ImportovatNastaveniTabulek(data, db);

            // Maps Predkontace ids from the backup to ids in this database; every later call that
            // passes mapovaniPredkontaci relies on it.
            var mapovaniPredkontaci = ImportovatPredkontaceZJson(data, db);
            ImportovatNastaveniAgendyZJson(data, db, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "ciselne_rady.json", db.CiselneRady);
            ImportovatTypyZauctovaniBankyZJson(data, db, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "pripominky.json", db.Pripominky);
            ImportovatPravidlaRozpoznaniDodavateluZJson(data, db, mapovaniPredkontaci);
            ImportovatTiskoveSablony(data, db);

            ImportovatTabulkuZJson(data, "vydane_faktury.json", db.VydaneFaktury, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "polozky_vydanych_faktur.json", db.PolozkyVydaneFaktury);
            ImportovatTabulkuZJson(data, "vzory_faktur.json", db.VzoryFaktur, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "prijate_faktury.json", db.PrijateFaktury, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "polozky_prijatych_faktur.json", db.PolozkyPrijateFaktury);
            ImportovatTabulkuZJson(data, "vzory_prijate_faktury.json", db.VzoryPrijateFaktury, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "skladove_polozky.json", db.SkladovePolozky);
            ImportovatTabulkuZJson(data, "skladove_doklady.json", db.SkladoveDoklady);
            ImportovatTabulkuZJson(data, "polozky_skladovych_dokladu.json", db.PolozkySkladovychDokladu);
            ImportovatTabulkuZJson(data, "servisni_zakazky.json", db.ServisniZakazky);
            ImportovatTabulkuZJson(data, "bankovni_doklady.json", db.BankovniDoklady, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "pokladni_doklady.json", db.PokladniDoklady, mapovaniPredkontaci);
            ImportovatTabulkuZJson(data, "drobny_majetek.json", db.DrobnyMajetek);

            // peněžní deník
            ImportovatTabulkuZJson(data, "penezni_denik.json", db.PenezniDenikZaznamy, mapovaniPredkontaci);

            // Obě strany objednávek.
            ImportovatTabulkuZJson(data, "prijate_objednavky.json", db.PrijateObjednavky);
            ImportovatTabulkuZJson(data, "prijate_objednavky_polozky.json", db.PolozkyPrijateObjednavky);
            ImportovatTabulkuZJson(data, "vydane_objednavky.json", db.VydaneObjednavky);
            ImportovatTabulkuZJson(data, "vydane_objednavky_polozky.json", db.PolozkyVydaneObjednavky);

            // One SaveChanges writes all tracked changes; Inicializovat then runs again inside the
            // transaction, before the commit.
            db.SaveChanges();
            db.Inicializovat(true);
            transakce.Commit();
            PredatNastaveniTabulekPoObnove(data, plnaCestaDatabaze);
            // The template cache is refreshed only after the commit, so it never shows uncommitted
            // templates.
            MezipametSablonSluzba.ObnovitZDatabaze(db);
            return pojistnaKopiePredObnovou;
        }

        /// <summary>
        /// Moves a finished database file to its final path. The target and its side files must not
        /// exist yet, so an existing agenda is never replaced.
        /// </summary>
        internal static void PublikovatDatabaziBezPrepsani(string zdroj, string cil)
        {
            cil = Path.GetFullPath(cil);
            foreach (string pripona in new[] { "", "-wal", "-shm", "-journal", ".lock" })
            {
                if (File.Exists(cil + pripona) || Directory.Exists(cil + pripona))
                    throw new IOException("Cílový soubor " + Path.GetFileName(cil + pripona) + " již existuje. Nebude přepsán.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(cil)!);
            File.Move(zdroj, cil, false);
        }

        /// <summary>
        /// Copies the database through the backup API into the zálohy folder beside it, under a
        /// name made of the current time and a GUID, e.g.
        /// ucetni_pred_obnovou_&lt;time&gt;_&lt;guid&gt;.dbs when a key is given. The copy goes to
        /// a .tmp file moved into place without overwrite, so only a complete copy ever carries the
        /// final name.
        /// </summary>
        private static string VytvoritPojistnouZalohuPredObnovou(string zdroj, string? klicDatabaze)
        {
            // Původní databáze bezprostředně před zápisem hotové obnovy. Pokud by po ní další krok selhal,
            // zůstane uživateli bezpečný bod obnovy pro konkrétně vybranou agendu.
            if (!File.Exists(zdroj)) throw new FileNotFoundException("Aktivní databáze před obnovou chybí.", zdroj);
            string slozka = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(zdroj))!, "zálohy");
            Directory.CreateDirectory(slozka);
            // The extension follows the key: a keyed copy is written encrypted and named .dbs,
            // otherwise .db.
            bool sifrovana = klicDatabaze != null;
            string cesta = Path.Combine(slozka, $"ucetni_pred_obnovou_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Guid.NewGuid():N}{(sifrovana ? ".dbs" : ".db")}");
            string docasna = cesta + ".tmp";
            try
            {
                ExportovatDatabazi(zdroj, docasna, klicDatabaze, klicDatabaze);
                File.Move(docasna, cesta, false);
                return cesta;
            }
            finally
            {
                // After a successful move the .tmp file is gone and only leftover side files are
                // deleted; after a failure the partial copy is removed as well.
                foreach (string pripona in new[] { "", "-wal", "-shm", "-journal" })
                {
                    if (File.Exists(docasna + pripona)) File.Delete(docasna + pripona);
                }
            }
        }

        /// <summary>
        /// Applies the 256 MiB limit, 268,435,456 bytes, twice: to the compressed stream and to the
        /// sum of the entries' uncompressed lengths, so a small archive that expands too far is
        /// refused as well. The archive uses leaveOpen, so the caller must rewind the stream
        /// afterwards.
        /// </summary>
        private static void OveritVelikostZalohy(Stream zipStream)
        {
            if (zipStream.Length > 256L * 1024L * 1024L) throw new InvalidDataException("Záloha překračuje maximální podporovanou velikost 256 MiB a nebyla uložena.");
            using var archiv = new ZipArchive(zipStream, ZipArchiveMode.Read, true);
            if (archiv.Entries.Sum(e => e.Length) > 256L * 1024L * 1024L) throw new InvalidDataException("Rozbalená záloha překračuje maximální podporovanou velikost 256 MiB a nebyla uložena.");
        }

        /// <summary>
        /// Returns true for a snapshot archive and false for a JSON-only complete archive. An
        /// archive with neither the manifest nor ucetni.db is checked as a JSON complete backup;
        /// one with only one of them, or either name more than once, is refused. The manifest must
        /// be a JSON object with format UcetniKompletniZaloha, version 1 and database ucetni.db.
        /// </summary>
        private static bool OveritTypArchivu(ZipArchive archiv)
        {
            var nazvy = archiv.Entries.Select(z => z.FullName).ToArray();
            bool manifest = nazvy.Contains("ucetni-zaloha.json", StringComparer.Ordinal);
            bool sqlite = nazvy.Contains("ucetni.db", StringComparer.Ordinal);
            if (!manifest && !sqlite) { OveritJSONKompletnost(archiv); return false; }
            if (!manifest || !sqlite || nazvy.Count(n => n == "ucetni-zaloha.json") != 1 || nazvy.Count(n => n == "ucetni.db") != 1)
                throw new InvalidDataException("Archiv obsahuje neúplný nebo nejednoznačný formát kompletní zálohy.");
            using (var ms = archiv.GetEntry("ucetni-zaloha.json")!.Open())
            using (var doc = JsonDocument.Parse(ms))
            {
                // Any missing property or other value fails; a format or database value that is
                // not a string makes GetString throw, which also stops the restore.
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("format", out var format) || format.GetString() != "UcetniKompletniZaloha"
                    || !doc.RootElement.TryGetProperty("version", out var version) || !version.TryGetInt32(out int verze) || verze != 1
                    || !doc.RootElement.TryGetProperty("database", out var database) || database.GetString() != "ucetni.db")
                    throw new InvalidDataException("Manifest kompletní zálohy není platný nebo používá nepodporovaný formát.");
            }
            OveritJSONKompletnost(archiv);
            return true;
        }

        /// <summary>
        /// Requires all 21 names in PovinneSouboryStareKompletniZalohy, checks each of them and
        /// each optional file present to be a single JSON array of objects, and keeps the sum of
        /// all entry sizes under 256 MiB.
        /// </summary>
        private static void OveritJSONKompletnost(ZipArchive archiv)
        {
            if (archiv.Entries.Sum(e => e.Length) > 256L * 1024L * 1024L)
                throw new InvalidDataException("Rozbalený archiv překračuje maximální podporovanou velikost 256 MiB.");
            var nazvy = archiv.Entries.Select(z => z.FullName).ToArray();
            var chybejici = PovinneSouboryStareKompletniZalohy.Where(n => !nazvy.Contains(n, StringComparer.Ordinal)).ToArray();
            if (chybejici.Length > 0)
                throw new InvalidDataException("Archiv není rozpoznaná kompletní záloha. Chybí soubory: " + string.Join(", ", chybejici));
            ValidovatJSONZaznamy(archiv, PovinneSouboryStareKompletniZalohy);
            // Intersect yields distinct names, so each optional file is parsed once; repeated
            // entries are still caught inside ValidovatJSONZaznamy.
            var volitelne = archiv.Entries.Select(e => e.FullName).Intersect(VolitelneSouboryZalohy, StringComparer.Ordinal).ToArray();
            ValidovatJSONZaznamy(archiv, volitelne);
        }

        /// <summary>Validuje obsah zálohy ještě před spuštěním importu nebo restore.
        /// Přijímá kompletní staré/nové zálohy i selektivní zálohy jednotlivých tabulek
        /// a hlídá limit rozbaleného JSON a duplicitní soubory.
        /// Nerozpoznané JSON soubory záměrně ignoruje.</summary>
        private static IReadOnlyDictionary<string, string> NacistPodporovaneJson(ZipArchive archiv, bool vyzadovatKompletni)
        {
            // Complete validation runs when requested or when the archive holds the manifest or
            // snapshot name, so a half-complete archive cannot pass as a selective one.
            var nazvy = archiv.Entries.Select(z => z.FullName).ToArray();
            bool maManifest = nazvy.Contains("ucetni-zaloha.json", StringComparer.Ordinal);
            bool maSqlite = nazvy.Contains("ucetni.db", StringComparer.Ordinal);
            if (vyzadovatKompletni || maManifest || maSqlite) OveritTypArchivu(archiv);

            // Only names from the two lists are read; template files, the snapshot, the manifest
            // and unknown entries stay out of the result.
            var polozky = archiv.Entries
                .Where(e => PovinneSouboryStareKompletniZalohy.Contains(e.FullName, StringComparer.Ordinal)
                         || VolitelneSouboryZalohy.Contains(e.FullName, StringComparer.Ordinal))
                .ToList();
            if (polozky.Count == 0) throw new InvalidDataException("Archiv neobsahuje žádné rozpoznané účetní JSON soubory.");

            // A ZipArchive can hold several entries with one name; any repeat of a known file is
            // refused, since it would be unclear which copy to restore.
            var duplicity = polozky.GroupBy(e => e.FullName, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
            if (duplicity.Length > 0) throw new InvalidDataException("Archiv obsahuje duplicitní soubory: " + string.Join(", ", duplicity));
            if (polozky.Sum(e => e.Length) > 256L * 1024L * 1024L)
                throw new InvalidDataException("Rozbalený obsah zálohy překračuje maximální podporovanou velikost 256 MiB.");

            // Před načtením se každý vybraný soubor ověří jako JSON pole objektů.
            ValidovatJSONZaznamy(archiv, polozky.Select(e => e.FullName).ToArray());
            // Maps each entry name to its full text; a leading byte-order mark is honoured, so
            // UTF-8 files read the same with or without one.
            var json = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in polozky)
            {
                using var stream = entry.Open();
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
                json.Add(entry.FullName, reader.ReadToEnd());
            }
            return json;
        }

        /// <summary>
        /// Each named entry must occur exactly once, parse as JSON with an array root and hold only
        /// objects, e.g. [{"Id":1}] passes while {"Id":1} or [1] fails. An empty array passes, and
        /// a parse error from JsonDocument.Parse also stops the restore.
        /// </summary>
        private static void ValidovatJSONZaznamy(ZipArchive archiv, IReadOnlyCollection<string> soubory)
        {
            foreach (var nazev in soubory)
            {
                if (archiv.Entries.Count(e => e.FullName == nazev) != 1)
                    throw new InvalidDataException("Archiv obsahuje duplicitní soubor " + nazev + ".");
                using var stream = archiv.GetEntry(nazev)!.Open();
                using var doc = JsonDocument.Parse(stream);
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("Soubor " + nazev + " neobsahuje JSON seznam.");
                foreach (var zaznam in doc.RootElement.EnumerateArray())
                {
                    if (zaznam.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException("Soubor " + nazev + " obsahuje neplatný záznam.");
                }
            }
        }

        /// <summary>
        /// Copies the snapshot entry to a new file in the working folder after checking its
        /// declared uncompressed size; CreateNew fails rather than overwrite an existing file. The
        /// sifrovana flag only picks the .dbs or .db name.
        /// </summary>
        private static string ZkopirovatSQLiteZArchivu(ZipArchive archiv, string pracovniSlozka, bool sifrovana)
        {
            var entry = archiv.GetEntry("ucetni.db") ?? throw new InvalidDataException("Kompletní záloha neobsahuje ucetni.db.");
            if (entry.Length > 256L * 1024L * 1024L) throw new InvalidDataException("SQLite snapshot překračuje maximální podporovanou velikost 256 MiB.");
            var cesta = Path.Combine(pracovniSlozka, sifrovana ? "s.dbs" : "s.db");
            using var zdroj = entry.Open();
            using var cil = new FileStream(cesta, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            zdroj.CopyTo(cil);
            return cesta;
        }

        /// <summary>
        /// Encryption is decided by the .dbs extension alone, case-insensitively, never by reading
        /// the file.
        /// </summary>
        private static bool JeSifrovanaDatabaze(string cesta) => string.Equals(Path.GetExtension(cesta), ".dbs", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// With a key the connection string comes from SifrovaniDatabazeSluzba, and a writable
        /// request forces ReadWriteCreate so a missing target can be created. Without a key,
        /// pooling is off, so the file handle is released when the connection is disposed and
        /// working files can be moved or deleted right afterwards.
        /// </summary>
        private static SqliteConnectionStringBuilder VytvoritSpojeni(string cesta, string? klic, bool pouzeCteni)
        {
            if (klic != null)
            {
                var builder = SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, klic, pouzeCteni);
                if (!pouzeCteni) builder.Mode = SqliteOpenMode.ReadWriteCreate;
                return builder;
            }
            return new SqliteConnectionStringBuilder
            {
                DataSource = Path.GetFullPath(cesta),
                Mode = pouzeCteni ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
        }

        /// <summary>
        /// Each caller passes the same key for source and target, so the copy is encrypted exactly
        /// when the source is; the target may not exist yet, and ReadWriteCreate lets SQLite create
        /// it.
        /// </summary>
        private static void ExportovatDatabazi(string zdrojovaCesta, string cilovaCesta, string? klicZdroj, string? klicCil)
        {
            // SQLite backup API zachovává konzistenci živé/WAL databáze; obyčejný kopírovací Stream nikoliv.
            using var zdroj = new SqliteConnection(VytvoritSpojeni(zdrojovaCesta, klicZdroj, true).ToString());
            var spojeniCil = VytvoritSpojeni(cilovaCesta, klicCil, false);
            spojeniCil.Mode = SqliteOpenMode.ReadWriteCreate;
            using var cil = new SqliteConnection(spojeniCil.ToString());
            zdroj.Open();
            cil.Open();
            // BackupDatabase replaces the whole content of the target with the pages of the
            // source.
            zdroj.BackupDatabase(cil);
        }

        /// <summary>
        /// Reads the first 16 bytes with FileShare.ReadWrite, so a file another connection holds
        /// open can still be checked; a shorter file or any other header gives false.
        /// </summary>
        private static bool JePlatnySqliteSoubor(string cesta)
        {
            if (!File.Exists(cesta)) return false;
            var hlavicka = new byte[16];
            using var fs = new FileStream(cesta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return fs.Read(hlavicka, 0, hlavicka.Length) == hlavicka.Length
                   && System.Text.Encoding.ASCII.GetString(hlavicka) == "SQLite format 3\0";
        }

        /// <summary>
        /// Requests a read-only connection and requires the tables MojeFirma, VydaneFaktury and
        /// NastaveniAgendy plus an integrity_check result of ok. Without a key the plain SQLite
        /// header is checked first; with a key that check is skipped, since an encrypted file does
        /// not begin with the plain header.
        /// </summary>
        private static void OveritSQLiteDatabazi(string cesta, string? klic = null)
        {
            if (klic == null && !JePlatnySqliteSoubor(cesta))
                throw new InvalidDataException("Archiv neobsahuje úplný soubor SQLite databáze.");
            using var connection = new SqliteConnection(VytvoritSpojeni(cesta, klic, true).ToString());
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('MojeFirma', 'VydaneFaktury', 'NastaveniAgendy')";
                if (Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != 3)
                    throw new InvalidDataException("SQLite soubor v archivu neobsahuje očekávanou strukturu účetní databáze.");
            }
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA integrity_check";
                // integrity_check returns the single row ok for a sound file; otherwise
                // ExecuteScalar yields the first problem line, which fails the comparison.
                string result = Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SQLite databáze v záloze neprošla kontrolou integrity.");
            }
        }

        /// <summary>
        /// Each entity becomes a dictionary from EF property name to current value;
        /// EntityEntry.Properties lists scalar properties only, so navigation properties and their
        /// cycles never reach the JSON. The Select is lazy, so db.Entry runs per item while the
        /// serializer writes, and untracked items stay detached.
        /// </summary>
        private static void ExportovatTabulkuDoJson<T>(UcetniDatabaze db, ZipArchive archiv, string nazevSouboru, List<T> data) where T : class
        {
            var serializableData = data.Select(item => db.Entry(item).Properties.ToDictionary(vlastnost => vlastnost.Metadata.Name, vlastnost => vlastnost.CurrentValue));
            var entry = archiv.CreateEntry(nazevSouboru, CompressionLevel.Optimal);
            using var entryStream = entry.Open();
            JsonSerializer.Serialize(entryStream, serializableData, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Upserts table-layout rows by NazevTabulky, adding new rows without an id so the database
        /// assigns one; a row without a name is refused, and SingleOrDefault throws if the database
        /// holds a name twice.
        /// </summary>
        private static void ImportovatNastaveniTabulek(IReadOnlyDictionary<string, string> data, UcetniDatabaze db)
        {
            if (!data.TryGetValue("nastaveni_tabulek.json", out var obsah))
                return;

            var zalohyNastaveni = JsonSerializer.Deserialize<List<NastaveniTabulky>>(obsah)
                ?? throw new InvalidDataException("Soubor nastavení tabulek neobsahuje platný seznam.");

            foreach (var zaloha in zalohyNastaveni)
            {
                if (string.IsNullOrWhiteSpace(zaloha.NazevTabulky))
                    throw new InvalidDataException("Záloha obsahuje rozložení tabulky bez názvu.");

                var existujici = db.NastaveniTabulek.SingleOrDefault(n => n.NazevTabulky == zaloha.NazevTabulky);
                if (existujici == null)
                {
                    db.NastaveniTabulek.Add(new NastaveniTabulky
                    {
                        NazevTabulky = zaloha.NazevTabulky,
                        KonfiguraceJson = zaloha.KonfiguraceJson
                    });
                }
                else
                {
                    existujici.KonfiguraceJson = zaloha.KonfiguraceJson;
                }
            }
        }

        /// <summary>
        /// Passes restored layouts and display settings to the program, only after the commit and
        /// only when the target is the active database.
        /// </summary>
        private static void PredatNastaveniTabulekPoObnove(IReadOnlyDictionary<string, string> data, string cestaDatabaze)
        {
            if (!data.TryGetValue("nastaveni_tabulek.json", out var obsah))
                return;
            string aktivni = OchranaDatabaze.AktivniCesta ?? string.Empty;
            if (string.IsNullOrWhiteSpace(aktivni)
                || !string.Equals(Path.GetFullPath(cestaDatabaze), Path.GetFullPath(aktivni), StringComparison.OrdinalIgnoreCase))
                return;
            var zalohyNastaveni = JsonSerializer.Deserialize<List<NastaveniTabulky>>(obsah) ?? new List<NastaveniTabulky>();

            // Obnovená rozvržení se předají i do úložiště rozvržení v XML.
            UlozisteRozlozeniXml.NacistPoObnoveZalohy(zalohyNastaveni, null);

            // Obnovit stejnou hodnotu do in-memory statických NastaveniProgramu.* —
            // ty jsou jinak jednorázově načtené na startu a obnova v paměti by zůstala stará.
            var payloadZobrazeni = zalohyNastaveni
                .FirstOrDefault(n => string.Equals(n.NazevTabulky, "NastaveniAplikace:Zobrazeni", StringComparison.Ordinal));
            if (payloadZobrazeni != null)
            {
                NastaveniProgramu.ObnovitNastaveniZobrazeniZJson(payloadZobrazeni.KonfiguraceJson);
            }
        }

        /// <summary>
        /// Upserts print templates field by field. The list and a JsonDocument are parsed from the
        /// same text, so index i addresses the same template in both, which shows whether a
        /// property was absent from the file rather than just default.
        /// </summary>
        private static void ImportovatTiskoveSablony(IReadOnlyDictionary<string, string> data, UcetniDatabaze db)
        {
            if (!data.TryGetValue("tiskove_sablony.json", out var obsah))
                return;

            var zalohy = JsonSerializer.Deserialize<List<TiskovaSablona>>(obsah)
                ?? throw new InvalidDataException("Soubor tiskových šablon neobsahuje platný seznam.");
            using var doc = JsonDocument.Parse(obsah);
            var obecneSablony = db.TiskoveSablony.ToList();

            for (int i = 0; i < zalohy.Count; i++)
            {
                var zaloha = zalohy[i];
                // An older backup without a ZobrazitDolozku property gets true for the one layout
                // style named here; any other style keeps the deserialized value.
                if (!doc.RootElement[i].TryGetProperty(nameof(TiskovaSablona.ZobrazitDolozku), out _) &&
                    zaloha.StylRozvrzeni == "KlasickyMoneyS3")
                {
                    zaloha.ZobrazitDolozku = true;
                }
                // Šablona se páruje podle názvu a typu dokladu, jinak podle ID; nevytváří se duplicitní kopie.
                var podleId = zaloha.Id > 0 ? obecneSablony.FirstOrDefault(s => s.Id == zaloha.Id) : null;
                var podleNazvu = obecneSablony.FirstOrDefault(s => s.Nazev == zaloha.Nazev && s.TypDokladu == zaloha.TypDokladu);
                if (podleId != null && podleNazvu != null && !ReferenceEquals(podleId, podleNazvu))
                    throw new InvalidDataException($"Šablonu {zaloha.Nazev} nelze obnovit: její ID a název odpovídají různým existujícím šablonám.");
                var sablona = podleNazvu ?? podleId;
                if (sablona == null)
                {
                    // A new template starts with defaults and no id, and joins obecneSablony so a
                    // later backup row with the same name and type updates it instead of adding
                    // another.
                    sablona = new TiskovaSablona(); db.TiskoveSablony.Add(sablona); obecneSablony.Add(sablona);
                }

                // Id is never copied, so a matched template keeps its own id while all listed
                // fields take the backup values.
                sablona.Nazev = zaloha.Nazev; sablona.TypDokladu = zaloha.TypDokladu; sablona.JeVychozi = zaloha.JeVychozi;
                sablona.StylRozvrzeni = zaloha.StylRozvrzeni; sablona.HlavniBarvaHex = zaloha.HlavniBarvaHex; sablona.VelikostPisma = zaloha.VelikostPisma;
                sablona.ZobrazitLogo = zaloha.ZobrazitLogo; sablona.PoziceLoga = zaloha.PoziceLoga; sablona.VelikostLoga = zaloha.VelikostLoga; sablona.PosunLogaX = zaloha.PosunLogaX; sablona.PosunLogaY = zaloha.PosunLogaY;
                sablona.ZobrazitRazitko = zaloha.ZobrazitRazitko; sablona.RazitkoPozice = zaloha.RazitkoPozice; sablona.PosunRazitkaX = zaloha.PosunRazitkaX; sablona.PosunRazitkaY = zaloha.PosunRazitkaY;
                sablona.ZobrazitQrPlatbu = zaloha.ZobrazitQrPlatbu; sablona.PosunQrX = zaloha.PosunQrX; sablona.PosunQrY = zaloha.PosunQrY;
                sablona.ZobrazitBankovniUdaje = zaloha.ZobrazitBankovniUdaje; sablona.ZobrazitPoznamku = zaloha.ZobrazitPoznamku; sablona.NadpisDokladu = zaloha.NadpisDokladu;
                sablona.UvodniText = zaloha.UvodniText; sablona.TextPaticky = zaloha.TextPaticky; sablona.RozvrzeniHlavicky = zaloha.RozvrzeniHlavicky;
                sablona.ZobrazitKontaktyDodavatele = zaloha.ZobrazitKontaktyDodavatele; sablona.OddelitDodavateleAOdberateleRameckem = zaloha.OddelitDodavateleAOdberateleRameckem;
                sablona.StylPopiskuHodnot = zaloha.StylPopiskuHodnot; sablona.PismoRodina = zaloha.PismoRodina; sablona.ZvyraznitCelkovouCastku = zaloha.ZvyraznitCelkovouCastku;
                sablona.ZebraRadkyTabulky = zaloha.ZebraRadkyTabulky; sablona.StylOhraniceniTabulky = zaloha.StylOhraniceniTabulky;
                sablona.VelikostPismaPaticky = zaloha.VelikostPismaPaticky; sablona.PatickaTucne = zaloha.PatickaTucne; sablona.BarvaTextuPaticky = zaloha.BarvaTextuPaticky;
                sablona.OddelovaciCaraNadPatickou = zaloha.OddelovaciCaraNadPatickou;
                sablona.PoziceQrKodu = zaloha.PoziceQrKodu; sablona.VelikostQrKodu = zaloha.VelikostQrKodu; sablona.PosunAdresyFirmyX = zaloha.PosunAdresyFirmyX; sablona.PosunAdresyFirmyY = zaloha.PosunAdresyFirmyY; sablona.PosunAdresyProtistranyX = zaloha.PosunAdresyProtistranyX; sablona.PosunAdresyProtistranyY = zaloha.PosunAdresyProtistranyY; sablona.MezeraPredTabulkou = zaloha.MezeraPredTabulkou; sablona.BarvaCelkemKUhrade = zaloha.BarvaCelkemKUhrade;
                sablona.ZobrazitKonecnehoPrijemce = zaloha.ZobrazitKonecnehoPrijemce; sablona.ZobrazitRekapitulaciPlateb = zaloha.ZobrazitRekapitulaciPlateb; sablona.ZobrazitPotvrzeniPrevzeti = zaloha.ZobrazitPotvrzeniPrevzeti; sablona.TextDodaciListADolozky = zaloha.TextDodaciListADolozky;
                sablona.ZobrazitPatickuVytiskl = zaloha.ZobrazitPatickuVytiskl;
                sablona.ZobrazitDolozku = zaloha.ZobrazitDolozku;
                sablona.RozsireneUdajeFaktury = zaloha.RozsireneUdajeFaktury;
                sablona.StylHlavickyTabulky = zaloha.StylHlavickyTabulky;
            }
        }

        /// <summary>Importuje předkontace a vrací mapování původních ID ze zálohy na ID v cílové databázi.
        /// Párování je přes zkratku.</summary>
        private static IReadOnlyDictionary<int, int> ImportovatPredkontaceZJson(IReadOnlyDictionary<string, string> data, UcetniDatabaze db)
        {
            // With no predkontace.json the mapping is empty, and PrevestPredkontaciId then keeps
            // only ids that exist in this database.
            if (!data.TryGetValue("predkontace.json", out var obsah))
                return new Dictionary<int, int>();

            var zalohy = JsonSerializer.Deserialize<List<Predkontace>>(obsah) ?? new List<Predkontace>();
            var mapovani = new Dictionary<int, int>();

            foreach (var zaloha in zalohy)
            {
                // Rows match by Zkratka. A new row keeps its backup id if free, otherwise 0 lets
                // the database assign one; SaveChanges runs at once so that id is known for the
                // mapping. Example: backup id 12 stays 12 when free; if 12 is taken, the row gets
                // a new id and the mapping records 12 to it.
                var existujici = db.Predkontace.FirstOrDefault(p => p.Zkratka == zaloha.Zkratka);
                if (existujici == null)
                {
                    existujici = new Predkontace
                    {
                        Id = db.Predkontace.Any(p => p.Id == zaloha.Id) ? 0 : zaloha.Id,
                        Zkratka = zaloha.Zkratka,
                        Nazev = zaloha.Nazev,
                        TypPohybu = zaloha.TypPohybu,
                        JeDanovy = zaloha.JeDanovy,
                        SloupecDeniku = zaloha.SloupecDeniku,
                        PravidloBanka = zaloha.PravidloBanka,
                        Aktivni = zaloha.Aktivni,
                        JeSystemovy = zaloha.JeSystemovy || PredkontaceSluzba.JeVychoziSystemovaZkratka(zaloha.Zkratka)
                    };
                    db.Predkontace.Add(existujici);
                    db.SaveChanges();
                }
                else
                {
                    existujici.Nazev = zaloha.Nazev;
                    existujici.TypPohybu = zaloha.TypPohybu;
                    existujici.JeDanovy = zaloha.JeDanovy;
                    existujici.SloupecDeniku = zaloha.SloupecDeniku;
                    existujici.PravidloBanka = zaloha.PravidloBanka;
                    existujici.Aktivni = zaloha.Aktivni;
                    // JeSystemovy is only ever raised here, never cleared, so a system row stays
                    // system whatever the backup says.
                    if (zaloha.JeSystemovy || PredkontaceSluzba.JeVychoziSystemovaZkratka(zaloha.Zkratka))
                        existujici.JeSystemovy = true;
                    db.SaveChanges();
                }

                // Keyed by the backup id; a later backup row with the same id overwrites the
                // entry.
                mapovani[zaloha.Id] = existujici.Id;
            }

            return mapovani;
        }

        /// <summary>Importuje nastavení agendy; záznamy se párují podle účetního roku.</summary>
        private static void ImportovatNastaveniAgendyZJson(IReadOnlyDictionary<string, string> data, UcetniDatabaze db, IReadOnlyDictionary<int, int> mapovaniPredkontaci)
        {
            // Rows match by UcetniRok; a new year keeps its backup id if free, otherwise 0 lets
            // the database assign one. Nothing is saved here; the caller's SaveChanges writes
            // these rows.
            if (!data.TryGetValue("nastaveni_agendy.json", out var obsah))
                return;

            var zalohy = JsonSerializer.Deserialize<List<NastaveniAgendy>>(obsah) ?? new List<NastaveniAgendy>();

            foreach (var zaloha in zalohy)
            {
                var nastaveni = db.NastaveniAgendy.FirstOrDefault(a => a.UcetniRok == zaloha.UcetniRok);
                if (nastaveni == null)
                {
                    nastaveni = new NastaveniAgendy
                    {
                        Id = db.NastaveniAgendy.Any(a => a.Id == zaloha.Id) ? 0 : zaloha.Id,
                        UcetniRok = zaloha.UcetniRok
                    };
                    db.NastaveniAgendy.Add(nastaveni);
                }

                nastaveni.JeUzavreny = zaloha.JeUzavreny;
                nastaveni.RezimVydaju = zaloha.RezimVydaju;
                nastaveni.PausalProcento = zaloha.PausalProcento;
                nastaveni.JePlatceDph = zaloha.JePlatceDph;
                nastaveni.ZakladniSazbaDph = zaloha.ZakladniSazbaDph;
                nastaveni.SnizenaSazbaDph = zaloha.SnizenaSazbaDph;
                nastaveni.LimitObratuDph = zaloha.LimitObratuDph;
                nastaveni.PocatecniStavBanka = zaloha.PocatecniStavBanka;
                nastaveni.PocatecniStavPokladna = zaloha.PocatecniStavPokladna;
                nastaveni.VychoziSplatnostDny = zaloha.VychoziSplatnostDny;
                nastaveni.VychoziFormaUhrady = zaloha.VychoziFormaUhrady;
                nastaveni.VychoziJednotka = zaloha.VychoziJednotka;
                // Default Predkontace ids go through the mapping, so they point at the matching
                // rows in this database or become null.
                nastaveni.VychoziPredkontaceVydaneId = PrevestPredkontaciId(zaloha.VychoziPredkontaceVydaneId, db, mapovaniPredkontaci);
                nastaveni.VychoziPredkontacePrijateId = PrevestPredkontaciId(zaloha.VychoziPredkontacePrijateId, db, mapovaniPredkontaci);
                nastaveni.VychoziTextPredPolozkami = zaloha.VychoziTextPredPolozkami;
                nastaveni.VychoziTextPaticka = zaloha.VychoziTextPaticka;
                nastaveni.ZaokrouhleniBezhotovostne = zaloha.ZaokrouhleniBezhotovostne;
                nastaveni.ZaokrouhleniHotovost = zaloha.ZaokrouhleniHotovost;
            }
        }

        /// <summary>Obnoví soubory šablon ze složky Sablony v archivu do složky programu.
        /// Cesty mimo cílovou složku se odmítnou.</summary>
        private static void ObnovitSouborySablonZArchivu(ZipArchive archiv)
        {
            // Entries with an empty Name are folder entries and are skipped; both separators are
            // accepted after the prefix, which is matched case-insensitively.
            var soubory = archiv.Entries
                .Where(e => !string.IsNullOrEmpty(e.Name)
                         && (e.FullName.StartsWith("Sablony/", StringComparison.OrdinalIgnoreCase)
                             || e.FullName.StartsWith("Sablony\\", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (soubory.Count == 0)
                return;

            // The base path ends with a separator before the prefix test, so a sibling such as
            // Sablony2 does not count as inside Sablony.
            string zakladSablon = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Sablony"));
            string zakladSOddelovacem = zakladSablon.EndsWith(Path.DirectorySeparatorChar)
                ? zakladSablon
                : zakladSablon + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(zakladSablon);

            foreach (var entry in soubory)
            {
                // Both accepted prefixes have eight characters, so cutting "Sablony/".Length works
                // for either; remaining separators are turned into the platform's own.
                string relativni = entry.FullName.Substring("Sablony/".Length)
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Replace('\\', Path.DirectorySeparatorChar);
                if (string.IsNullOrWhiteSpace(relativni))
                    continue;

                // Example: Sablony/../x.txt resolves outside the base and is refused, while files
                // already written stay in place. FileMode.Create overwrites existing template
                // files.
                string cilovaCesta = Path.GetFullPath(Path.Combine(zakladSablon, relativni));
                if (!cilovaCesta.StartsWith(zakladSOddelovacem, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Archiv obsahuje neplatnou cestu souboru šablony: " + entry.FullName);

                Directory.CreateDirectory(Path.GetDirectoryName(cilovaCesta)!);
                using var zdroj = entry.Open();
                using var cil = new FileStream(cilovaCesta, FileMode.Create, FileAccess.Write, FileShare.None);
                zdroj.CopyTo(cil);
            }
        }

        /// <summary>Importuje přiložené přednastavení bankovních typů zaúčtování.
        /// Párování je přes název + směr; při shodě se přepisuje jen výchozí předkontace
        /// a příznak systémového typu, případné uživatelské úpravy ostatních polí zůstanou.</summary>
        private static void ImportovatTypyZauctovaniBankyZJson(IReadOnlyDictionary<string, string> data, UcetniDatabaze db, IReadOnlyDictionary<int, int> mapovaniPredkontaci)
        {
            // Rows match case-insensitively on Nazev plus Smer, also against rows added earlier in
            // this loop; rows without a name are skipped and new rows get no id.
            if (!data.TryGetValue("typy_zauctovani_banky.json", out var obsah))
                return;

            var zalohy = JsonSerializer.Deserialize<List<TypZauctovaniBanky>>(obsah)
                ?? throw new InvalidDataException("Soubor typů zaúčtování banky neobsahuje platný seznam.");

            var stavajici = db.TypyZauctovaniBanky.ToList();

            foreach (var zaloha in zalohy)
            {
                if (string.IsNullOrWhiteSpace(zaloha.Nazev))
                    continue;

                // The id is remapped before matching, and an existing row takes it even when null,
                // so a Predkontace unknown here clears the link.
                int? predkontaceId = PrevestPredkontaciId(zaloha.PredkontaceId, db, mapovaniPredkontaci);
            var existujici = stavajici.FirstOrDefault(t =>
                    string.Equals(t.Nazev, zaloha.Nazev, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(t.Smer, zaloha.Smer, StringComparison.OrdinalIgnoreCase));

                if (existujici == null)
                {
                    existujici = new TypZauctovaniBanky
                    {
                        Nazev = zaloha.Nazev,
                        Smer = zaloha.Smer,
                        PredkontaceId = predkontaceId,
                        JeSystemovy = zaloha.JeSystemovy
                    };
                    db.TypyZauctovaniBanky.Add(existujici);
                    stavajici.Add(existujici);
                }
                else
                {
                    existujici.PredkontaceId = predkontaceId;
                    // As with Predkontace, JeSystemovy is only raised, never cleared.
                    if (zaloha.JeSystemovy) existujici.JeSystemovy = true;
                }
            }
        }

        /// <summary>Importuje pravidla rozpoznání dodavatelů. Deduplikace probíhá
        /// podle IČO (preferováno), pak podle normalizovaného názvu dodavatele a nakonec podle ID.
        /// Při shodě se aktualizuje identita, sampled metadata faktury i předkontace;
        /// nové záznamy se přidají.</summary>
        private static void ImportovatPravidlaRozpoznaniDodavateluZJson(IReadOnlyDictionary<string, string> data, UcetniDatabaze db, IReadOnlyDictionary<int, int> mapovaniPredkontaci)
        {
            if (!data.TryGetValue("pravidla_rozpoznani_dodavatelu.json", out var obsah))
                return;

            var zalohy = JsonSerializer.Deserialize<List<PravidloRozpoznaniDodavatele>>(obsah)
                ?? throw new InvalidDataException("Soubor pravidel rozpoznání dodavatelů neobsahuje platný seznam.");

            var stavajici = db.PravidlaRozpoznaniDodavatelu.ToList();

            foreach (var zaloha in zalohy)
            {
                // Both keys are trimmed and stored trimmed, and matching ignores case, so a backup
                // IČO with surrounding spaces matches the stored value without them.
                string normIco = (zaloha.DodavatelIco ?? string.Empty).Trim();
                string normNazev = (zaloha.DodavatelNazev ?? string.Empty).Trim();
                int? predkontaceId = PrevestPredkontaciId(zaloha.PredkontaceId, db, mapovaniPredkontaci);
                // A contact id survives only if that contact exists, either tracked from this
                // import in Adresar.Local and not yet saved, or in the database; otherwise the
                // link becomes null.
                int? kontaktId = (zaloha.KontaktId.HasValue && (db.Adresar.Local.Any(k => k.Id == zaloha.KontaktId.Value)
                                                                  || db.Adresar.Any(k => k.Id == zaloha.KontaktId.Value)))
                    ? zaloha.KontaktId
                    : null;

                // Matching falls through IČO, then name, then Id, and the first hit decides; a new
                // rule is added when nothing matches, and also to stavajici so later backup rows
                // can match it.
                PravidloRozpoznaniDodavatele? existujici = null;
                if (!string.IsNullOrWhiteSpace(normIco))
                {
                    existujici = stavajici.FirstOrDefault(p => string.Equals((p.DodavatelIco ?? string.Empty).Trim(), normIco, StringComparison.OrdinalIgnoreCase));
                }

                if (existujici == null && !string.IsNullOrWhiteSpace(normNazev))
                {
                    existujici = stavajici.FirstOrDefault(p => string.Equals((p.DodavatelNazev ?? string.Empty).Trim(), normNazev, StringComparison.OrdinalIgnoreCase));
                }

                // Pokud ani IČO ani název nesedí, ale importovaný záznam má ID a v DB existuje
                // pravidlo se stejným ID → merge podle ID (UPSERT pro edge-case bez IČO/názvu).
                if (existujici == null && zaloha.Id > 0)
                {
                    existujici = stavajici.FirstOrDefault(p => p.Id == zaloha.Id);
                }

                if (existujici == null)
                {
                    existujici = new PravidloRozpoznaniDodavatele();
                    db.PravidlaRozpoznaniDodavatelu.Add(existujici);
                    stavajici.Add(existujici);
                }

                // Identita dodavatele + sampled metadata
                existujici.KontaktId = kontaktId;
                existujici.DodavatelIco = normIco;
                existujici.DodavatelNazev = normNazev;
                existujici.PredkontaceId = predkontaceId;
                existujici.KlicovaSlovaDodavatele = zaloha.KlicovaSlovaDodavatele;
                existujici.VzorCislaDokladu = zaloha.VzorCislaDokladu;
                existujici.VzorVariabilnihoSymbolu = zaloha.VzorVariabilnihoSymbolu;
                existujici.VzorDataVystaveni = zaloha.VzorDataVystaveni;
                existujici.VzorDataSplatnosti = zaloha.VzorDataSplatnosti;
                existujici.VzorCastkyBezDph = zaloha.VzorCastkyBezDph;
                existujici.VzorCastkyCelkem = zaloha.VzorCastkyCelkem;
                existujici.ObvyklaSplatnostDny = zaloha.ObvyklaSplatnostDny;
                existujici.ObvyklaFormaUhrady = zaloha.ObvyklaFormaUhrady;
                existujici.ObvyklyPopis = zaloha.ObvyklyPopis;
                // A missing timestamp deserializes as default(DateTime) and is replaced by the
                // current local time.
                existujici.PosledniAktualizace = zaloha.PosledniAktualizace == default ? DateTime.Now : zaloha.PosledniAktualizace;
            }
        }

        /// <summary>
        /// A mapped id takes its new value; an unmapped id is kept only if that Predkontace exists
        /// here, else null. Example with mapping 5 to 9: 5 gives 9, 7 gives 7 when row 7 exists, 8
        /// gives null when it does not.
        /// </summary>
        private static int? PrevestPredkontaciId(int? puvodniId, UcetniDatabaze db, IReadOnlyDictionary<int, int> mapovaniPredkontaci)
        {
            if (!puvodniId.HasValue)
                return null;

            if (mapovaniPredkontaci.TryGetValue(puvodniId.Value, out var novyId))
                return novyId;

            return db.Predkontace.Any(p => p.Id == puvodniId.Value) ? puvodniId : null;
        }

        /// <summary>
        /// Generic upsert by primary key. Each record must be non-null with a positive Id unique in
        /// the file. A record whose Id exists is updated only in properties present in its JSON
        /// object, so fields an older backup lacks keep their current values; otherwise it is added
        /// with its backup Id.
        /// </summary>
        private static void ImportovatTabulkuZJson<T>(IReadOnlyDictionary<string, string> data, string nazevSouboru, DbSet<T> dbSet, IReadOnlyDictionary<int, int>? mapovaniPredkontaci = null) where T : class
        {
            if (!data.TryGetValue(nazevSouboru, out var jsonData))
                return;

            var pomocnaData = JsonSerializer.Deserialize<List<T>>(jsonData)
                ?? throw new InvalidDataException("Soubor " + nazevSouboru + " neobsahuje platný seznam.");
            // Parsed again as a document so the merge below can see which properties the i-th
            // object actually contains.
            using var dokument = JsonDocument.Parse(jsonData);
            if (pomocnaData.Any(z => z == null))
                throw new InvalidDataException("Soubor " + nazevSouboru + " obsahuje prázdný záznam.");

            var idVeSouboru = new HashSet<object>();
            for (int i = 0; i < pomocnaData.Count; i++)
            {
                T zaznam = pomocnaData[i];
                // Zpětná konverze starých záloh: záznamy hotovostních příjmů/výdajů
                // s nulovou Castka (uložené jako PrijemCelkem/VydajCelkem) se přemapují
                // na dnešní schéma Castka + Smer.
                if (zaznam is PenezniDenikZaznam pzaznam && pzaznam.Castka == 0m)
                {
                    if (pzaznam.PrijemCelkem > 0m || pzaznam.VydajCelkem > 0m)
                    {
                        pzaznam.Castka = pzaznam.PrijemCelkem > 0m ? pzaznam.PrijemCelkem : pzaznam.VydajCelkem;
                        pzaznam.Smer = pzaznam.VydajCelkem > 0m ? "Vydej" : "Prijem";
                    }
                }

                // Přemap předkontace ID na ID v cílové databázi:
                // 1) top-level `PredkontaceId` property (V*Faktura, PokladniDoklad, BankovniDoklad, PenezniDenikZaznam)
                // 2) PredkontaceId uložené v `DataJson` záznamu
                if (mapovaniPredkontaci != null)
                {
                    // Reflection reads PredkontaceId on any type that has it; an int? with a value
                    // boxes as int, so the pattern matches nullable and plain ids alike, while
                    // null or unmapped ids are left unchanged.
                    var pid = typeof(T).GetProperty("PredkontaceId")?.GetValue(zaznam);
                    if (pid is int staryId && mapovaniPredkontaci.TryGetValue(staryId, out var novyId))
                    {
                        typeof(T).GetProperty("PredkontaceId")!.SetValue(zaznam, novyId);
                    }
                }

                if (mapovaniPredkontaci != null)
                {
                    var dataJsonProp = typeof(T).GetProperty("DataJson");
                    if (dataJsonProp?.GetValue(zaznam) is string dataJsonStr && !string.IsNullOrWhiteSpace(dataJsonStr))
                    {
                        // Only a DataJson that is a JSON object with an integer PredkontaceId is
                        // rewritten; other shapes pass unchanged, and malformed JSON makes
                        // JsonNode.Parse throw.
                        var node = JsonNode.Parse(dataJsonStr) as JsonObject;
                        if (node != null)
                        {
                            if (node["PredkontaceId"] is JsonValue jv
                                && jv.TryGetValue<int>(out int staryId)
                                && mapovaniPredkontaci.TryGetValue(staryId, out var novyId))
                            {
                                node["PredkontaceId"] = novyId;
                                dataJsonProp.SetValue(zaznam, node.ToJsonString());
                            }
                        }
                    }
                }

                // The entry of a detached record is used only to read its key; asking for it does
                // not start tracking.
                var entryBase = dbSet.Entry(zaznam);
                object? id = entryBase.Property("Id").CurrentValue;
                // Boxed ids compare by value in the HashSet, so a repeated Id 4 in one file is
                // refused, as are zero and negative ids.
                if (id == null || Convert.ToInt64(id) <= 0 || !idVeSouboru.Add(id))
                    throw new InvalidDataException("Soubor " + nazevSouboru + " obsahuje neplatné nebo duplicitní ID.");
                // Find checks tracked entities first and the database second, so a record added
                // earlier in this import is found as well.
                var existujiciZaznam = dbSet.Find(id);

                if (existujiciZaznam == null)
                {
                    dbSet.Add(zaznam);
                }
                else
                {
                    var zaznamEntry = dbSet.Entry(existujiciZaznam);
                    var jsonEntry = dbSet.Entry(zaznam);
                    foreach (var property in zaznamEntry.Properties)
                    {
                        // Key properties are skipped so the found entity keeps its own key; an
                        // older backup object without a newer column leaves that column's current
                        // value untouched.
                        if (!property.Metadata.IsPrimaryKey())
                        {
                            if (dokument.RootElement[i].TryGetProperty(property.Metadata.Name, out _))
                                property.CurrentValue = jsonEntry.Property(property.Metadata.Name).CurrentValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for files under 32 bytes, the size of the salt and IV header; otherwise
        /// true unless the file begins with 0x50 0x4B, the ZIP signature.
        /// </summary>
        private static bool JeSouborAesZasifrovany(string cestaSouboru)
        {
            using var fs = new FileStream(cestaSouboru, FileMode.Open, FileAccess.Read);
            if (fs.Length < 32) return false;
            var prvniBajty = new byte[2];
            fs.ReadExactly(prvniBajty, 0, 2);
            return !(prvniBajty[0] == 0x50 && prvniBajty[1] == 0x4B);
        }

        /// <summary>
        /// Writes a 16-byte random salt and a 16-byte random IV, then the AES ciphertext of the
        /// input. The key is 32 bytes from PBKDF2 with SHA-256 and 100,000 iterations, so AES runs
        /// with a 256-bit key in its default mode.
        /// </summary>
        private static void ZasifrovatSouborAes(string vstupniSoubor, string vystupniSoubor, string heslo)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16); byte[] iv = RandomNumberGenerator.GetBytes(16);
            byte[] klic = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(heslo), salt, 100000, HashAlgorithmName.SHA256, 32);
            using Aes aes = Aes.Create();
            aes.Key = klic;
            aes.IV = iv;
            using var fs = new FileStream(vystupniSoubor, FileMode.Create);
            fs.Write(salt, 0, salt.Length);
            fs.Write(iv, 0, iv.Length);
            // Using declarations dispose in reverse order: the input closes first, then the
            // CryptoStream writes its final block into fs, then fs closes; reordering these
            // declarations could cut off that last block.
            using var cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write);
            using var fsInput = new FileStream(vstupniSoubor, FileMode.Open, FileAccess.Read);
            fsInput.CopyTo(cs);
        }

        /// <summary>
        /// Reverses ZasifrovatSouborAes: reads salt and IV from the first 32 bytes, derives the
        /// same key from the password and decrypts the rest into the output, which is created or
        /// overwritten. A file shorter than 32 bytes makes ReadExactly throw.
        /// </summary>
        public static void DesifrovatSouborAes(string vstupniSoubor, string vystupniSoubor, string heslo)
        {
            using var fsInput = new FileStream(vstupniSoubor, FileMode.Open, FileAccess.Read);
            byte[] salt = new byte[16];
            fsInput.ReadExactly(salt, 0, 16);
            byte[] iv = new byte[16];
            fsInput.ReadExactly(iv, 0, 16);
            byte[] klic = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(heslo), salt, 100000, HashAlgorithmName.SHA256, 32);
            using Aes aes = Aes.Create();
            aes.Key = klic;
            aes.IV = iv;
            using var cs = new CryptoStream(fsInput, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var fsOutput = new FileStream(vystupniSoubor, FileMode.Create);
            cs.CopyTo(fsOutput);
        }

        /// <summary>
        /// The 21 JSON files every complete backup must contain; a Kompletni backup writes each of
        /// them whichever optional tables exist.
        /// </summary>
        private static readonly string[] PovinneSouboryStareKompletniZalohy = { "moje_firma.json", "nastaveni_agendy.json", "adresar.json", "nastaveni_tabulek.json", "predkontace.json", "ciselne_rady.json", "typy_zauctovani_banky.json", "tiskove_sablony.json", "vydane_faktury.json", "polozky_vydanych_faktur.json", "vzory_faktur.json", "prijate_faktury.json", "polozky_prijatych_faktur.json", "vzory_prijate_faktury.json", "bankovni_doklady.json", "pokladni_doklady.json", "penezni_denik.json", "prijate_objednavky.json", "prijate_objednavky_polozky.json", "vydane_objednavky.json", "vydane_objednavky_polozky.json" };
        /// <summary>
        /// Files written only when their table exists; restore reads them when present but never
        /// requires them.
        /// </summary>
        private static readonly string[] VolitelneSouboryZalohy = { "drobny_majetek.json", "skladove_polozky.json", "skladove_doklady.json", "polozky_skladovych_dokladu.json", "servisni_zakazky.json", "pripominky.json", "pravidla_rozpoznani_dodavatelu.json" };
    }
}
