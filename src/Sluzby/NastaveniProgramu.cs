/*
 * Stores program settings in a JSON file under the per-user local application data folder and
 * exposes them through static members. Most members follow one read-modify-write path:
 * NacistKonfiguraci rereads and deserializes the whole NastaveniData, falling back to defaults and
 * moving a corrupt file aside, one or more fields change, and UlozitKonfiguraci writes it back
 * through a temporary file. Display and theme values differ: they are cached in static fields on
 * first access and refreshed only by their save methods. Alongside this, the class keeps a change
 * counter for the database and detects cloud-synced locations. It also reads and writes a one-row
 * last-access record in the SQLite database and, at exit, makes a timestamped full backup in a
 * per-database folder that UkliditStareZalohyAsync later prunes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Účetní.Databaze;
using Účetní.Okna;
using Účetní.Sluzby;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Static holder shared by the whole process. Apart from the cached display values, every read
    /// goes back to the configuration file rather than to memory.
    /// </summary>
    public static class NastaveniProgramu
    {
        /// <summary>
        /// Change counter, raised with Interlocked by OznacitZmenuDatabaze and OznamitZmenuAgendy
        /// and read with Volatile.Read, so any thread sees a value that only grows. A caller can
        /// remember the value and compare it later to learn whether anything changed in between.
        /// </summary>
        private static long _verzeZmenDatabaze;

        /// <summary>
        /// Značí, zda v této relaci došlo k jakékoliv písemné úpravě v databázi.
        /// </summary>
        public static bool BylyProvedenyZmenyVDatabazi { get; private set; }
        public static long VerzeZmenDatabaze => Volatile.Read(in _verzeZmenDatabaze);
        /// <summary>
        /// The three allowed values for StylSipkySmeru. NormalizovatStylSmeru maps anything else,
        /// including null, to StylSmeruDoluNahoru.
        /// </summary>
        public const string StylSmeruDoluNahoru = "DoluNahoru";
        public const string StylSmeruDolevaDoprava = "DolevaDoprava";
        public const string StylSmeruText = "Text";
        internal const string KlicZalohyZobrazeni = "NastaveniAplikace:Zobrazeni";
        /// <summary>
        /// Per-user folder holding the configuration file, the renamed copies of corrupt
        /// configurations and the automatic backup folder.
        /// </summary>
        private static readonly string SlozkaKonfigurace = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ucetni");

        private static readonly string SouborKonfigurace =
            Path.Combine(SlozkaKonfigurace, "nastaveni.json");

        /// <summary>
        /// Display cache. Null, or no value for the nullable types, means not loaded yet, so the
        /// first getter call fills every cache field at once through NacistZobrazeniDoPameti.
        /// </summary>
        private static string? _stylSipkySmeru;
        private static bool? _zobrazovatStavoveIkony;

        /// <summary>
        /// Theme cache. Once loaded, the three optional colours hold "" rather than null, so an
        /// unset or invalid colour does not cause the file to be read again on every access.
        /// </summary>
        private static string? _motivAplikace;
        private static string? _vlastniBarvaPlochyHex;
        private static string? _vlastniBarvaPaneluHex;
        private static string? _vlastniBarvaAkcentuHex;
        private static string? _vlastniBarvaTabulkyHex;
        private static string? _vlastniBarvaRameckuHex;
        private static string? _vlastniBarvaTextuHex;
        private static string? _pismoAplikace;
        private static double? _velikostPismaAplikace;

        /// <summary>
        /// Cesta, kam byla přesunuta konfigurace, kterou nešlo načíst jako <see cref="NastaveniData"/>.
        /// </summary>
        internal static string? OdlozenaVadnaKonfigurace { get; private set; }

        /// <summary>
        /// Lets callers tell a first run from an existing configuration. NacistKonfiguraci cannot
        /// tell them apart, because it returns defaults when the file is missing.
        /// </summary>
        internal static bool ExistujeKonfigurace => File.Exists(SouborKonfigurace);
        public static bool JeVyvojar { get; set; } = false;
        public static bool JeAktivniCvicnaAgenda { get; internal set; }
        public static event Action? AktivniAgendaZmenena;

        /// <summary>
        /// Raises the counter without setting BylyProvedenyZmenyVDatabazi. Readers of
        /// VerzeZmenDatabaze see a change, but VytvoritZalohuPriUkonceni still skips the backup
        /// unless OznacitZmenuDatabaze was also called.
        /// </summary>
        internal static void OznamitZmenuAgendy()
        {
            Interlocked.Increment(ref _verzeZmenDatabaze);
            // The event runs on the calling thread after the increment, so handlers already see
            // the new version.
            AktivniAgendaZmenena?.Invoke();
        }

        /// <summary>
        /// Called after a write to the database. It sets the session flag that gates the exit
        /// backup and raises the counter; the flag stays true until ResetovatPriznakZmenyDatabaze
        /// clears it.
        /// </summary>
        public static void OznacitZmenuDatabaze()
        {
            BylyProvedenyZmenyVDatabazi = true;
            Interlocked.Increment(ref _verzeZmenDatabaze);
        }

        /// <summary>
        /// Clears only the flag. The counter keeps its value, so earlier comparisons against
        /// VerzeZmenDatabaze still see the change.
        /// </summary>
        public static void ResetovatPriznakZmenyDatabaze()
        {
            BylyProvedenyZmenyVDatabazi = false;
        }

        /// <summary>
        /// Derived from PracovniDatum, so moving the working date into another year changes the
        /// active year with it.
        /// </summary>
        public static int AktivniUcetniRok => PracovniDatum.Year;

        /// <summary>
        /// Starts as today's date when the class is first touched in the process.
        /// </summary>
        public static DateTime PracovniDatum { get; private set; } = DateTime.Today;
        public static event Action? PracovniDatumZmeneno;

        /// <summary>
        /// Stores only the date part. PracovniDatumZmeneno is raised only when the day actually
        /// changes, so passing the same day with a different time is a no-op.
        /// </summary>
        public static void NastavitPracovniDatum(DateTime noveDatum)
        {
            if (PracovniDatum.Date == noveDatum.Date) return;
            PracovniDatum = noveDatum.Date;
            PracovniDatumZmeneno?.Invoke();
        }

        /// <summary>
        /// Address of the ARES register's subject endpoint, to which the company ID is appended.
        /// The environment variable UCETNI_ARES_URL points it elsewhere, such as a local stand-in.
        /// </summary>
        public static string AdresaRegistruAres =>
            Environment.GetEnvironmentVariable("UCETNI_ARES_URL") is { Length: > 0 } adresa
                ? adresa
                : "https://ares.gov.cz/ekonomicke-subjekty-v-be/rest/ekonomicke-subjekty/";

        /// <summary>
        /// Address of the update manifest; the environment variable UCETNI_AKTUALIZACE_URL points it
        /// elsewhere, such as a local stand-in feed.
        /// </summary>
        public static string UrlManifestuAktualizaci =>
            Environment.GetEnvironmentVariable("UCETNI_AKTUALIZACE_URL") is { Length: > 0 } adresa
                ? adresa
                : AktualizaceSluzba.UrlManifestuAktualizaci;

        public static string VychoziCestaKDatabazi =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Účetní", "ucetni.dbs");

        /// <summary>
        /// Rereads the configuration on every call. A blank stored path falls back to
        /// VychoziCestaKDatabazi in Documents; no folder is created here.
        /// </summary>
        private static string CestaKDatabaziBezVytvoreniSlozky()
        {
            var data = NacistKonfiguraci();
            return string.IsNullOrWhiteSpace(data.CestaKDatabazi)
                ? VychoziCestaKDatabazi
                : data.CestaKDatabazi;
        }

        /// <summary>
        /// Because it goes through NacistKonfiguraci, each access rereads the configuration file
        /// and can move a corrupt one aside.
        /// </summary>
        public static string AktualniCestaKDatabazi => Path.GetFullPath(CestaKDatabaziBezVytvoreniSlozky());

        /// <summary>
        /// Throws when the path has no parent directory, as with a bare root path.
        /// </summary>
        public static string AktualniSlozkaDat =>
            Path.GetDirectoryName(AktualniCestaKDatabazi) ?? throw new InvalidOperationException(
                "Nelze určit složku aktivní databáze.");

        internal static string SlozkaMestnichDat => SlozkaKonfigurace;

        /// <summary>
        /// Parent of the per-database backup subfolders; SlozkaZalohAgendy derives the name of each
        /// one.
        /// </summary>
        public static string SlozkaAutomatickychZaloh => Path.Combine(SlozkaKonfigurace, "Zálohy");

        /// <summary>
        /// Returns true at the first check that matches. The checks run in this order: provider
        /// names anywhere in the path, OneDrive folders from environment variables, Dropbox folders
        /// from info.json, SynologyDrive and Google DriveFS folders under local application data,
        /// and finally placeholder attributes on the path or any ancestor.
        /// </summary>
        public static bool JeCloudovaCesta(string cesta)
        {
            var plnaCesta = Path.GetFullPath(cesta);
            // A plain substring test, so any folder whose name contains one of these words counts;
            // for example, C:\Data\Dropbox-old\firma.dbs is treated as cloud.
            if (new[] { "OneDrive", "SynologyDrive", "Google Drive", "Dropbox", "iCloudDrive", "Nextcloud", "ownCloud" }
                .Any(z => plnaCesta.Contains(z, StringComparison.OrdinalIgnoreCase)))
                return true;

            // Variables that are unset or blank are skipped; set ones go through the prefix test
            // in JePodSlozkou.
            foreach (var promenna in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
            {
                var slozka = Environment.GetEnvironmentVariable(promenna);
                if (!string.IsNullOrWhiteSpace(slozka) && JePodSlozkou(plnaCesta, slozka))
                    return true;
            }

            // The Dropbox profile file is looked for under both the local and the roaming
            // application data folder, and either one can give a match.
            foreach (var kde in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
            {
                var info = Path.Combine(Environment.GetFolderPath(kde), "Dropbox", "info.json");
                if (JeVDropboxu(plnaCesta, info))
                    return true;
            }

            var lokalni = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(lokalni) && new[] { Path.Combine(lokalni, "SynologyDrive"), Path.Combine(lokalni, "Google", "DriveFS") }
                .Any(slozka => JePodSlozkou(plnaCesta, slozka)))
                return true;

            // Walks from the path itself up to the drive root, ending when GetDirectoryName
            // returns null at the root. Any existing entry carrying Offline or a Recall attribute
            // marks the path as cloud, even when no provider name appears in it.
            for (var zbyvajici = plnaCesta; !string.IsNullOrEmpty(zbyvajici); zbyvajici = Path.GetDirectoryName(zbyvajici))
            {
                if ((File.Exists(zbyvajici) || Directory.Exists(zbyvajici))
                    && (File.GetAttributes(zbyvajici) & (FileAttributes.Offline
                        | (FileAttributes)0x40000 | (FileAttributes)0x400000)) != 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Expects cesta to be a full path already. A relative folder is logged and ignored. A
        /// match needs either equality or a prefix ending in a separator: with slozka C:\OneDrive,
        /// C:\OneDrive\a.dbs matches but C:\OneDrive2\a.dbs does not.
        /// </summary>
        private static bool JePodSlozkou(string cesta, string slozka)
        {
            if (!Path.IsPathFullyQualified(slozka))
            {
                Trace.TraceWarning("Cloudová složka nemá absolutní cestu: {0}", slozka);
                return false;
            }

            // The trailing separator is trimmed so that C:\OneDrive\ and C:\OneDrive compare
            // equal. A root such as C:\ keeps its separator after trimming, which is why the
            // prefix is not extended a second time.
            var normalizovana = Path.TrimEndingDirectorySeparator(Path.GetFullPath(slozka));
            return string.Equals(cesta, normalizovana, StringComparison.OrdinalIgnoreCase)
                || cesta.StartsWith(Path.EndsInDirectorySeparator(normalizovana)
                    ? normalizovana : normalizovana + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects a Dropbox info.json whose root is an object of profiles, each holding a string
        /// "path" property; profiles of any other shape are skipped. Read and parse failures are
        /// logged and give false, so an unreadable file does not stop the rest of the cloud check.
        /// </summary>
        internal static bool JeVDropboxu(string cesta, string konfigurace)
        {
            if (!File.Exists(konfigurace))
                return false;

            try
            {
                using var dokument = JsonDocument.Parse(File.ReadAllText(konfigurace));
                if (dokument.RootElement.ValueKind != JsonValueKind.Object)
                    throw new JsonException("Kořen konfigurace Dropboxu není objekt.");

                foreach (var profil in dokument.RootElement.EnumerateObject())
                {
                    if (profil.Value.ValueKind == JsonValueKind.Object
                        && profil.Value.TryGetProperty("path", out var pathElement)
                        && pathElement.ValueKind == JsonValueKind.String)
                    {
                        var slozka = pathElement.GetString();
                        if (!string.IsNullOrWhiteSpace(slozka) && JePodSlozkou(cesta, slozka))
                            return true;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
            {
                Trace.TraceWarning("Nelze ověřit konfiguraci Dropboxu {0}: {1}", konfigurace, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Shows a modal warning owned by vlastnik only when the path is detected as cloud, and
        /// returns silently otherwise.
        /// </summary>
        public static void UpozornitNaCloud(Window vlastnik, string cesta)
        {
            if (!JeCloudovaCesta(cesta))
                return;

            MessageBox.Show(vlastnik,
                "Databáze je v cloudové složce. V Průzkumníku Windows zapněte u složky volbu „Vždy ponechat na tomto zařízení“.\n\n" +
                "Po zavření programu vždy vyčkejte na úplnou synchronizaci, než databázi otevřete na druhém počítači.",
                "Databáze v cloudu", MessageBoxButton.OK, MessageBoxImage.Warning
            );
        }

        /// <summary>
        /// Soubor konfigurace existuje, ale úvodní dialog nebyl úspěšně dokončen.
        /// </summary>
        internal static bool PrvniSpusteniNedokonceno =>
            ExistujeKonfigurace && NacistKonfiguraci().PrvniSpusteniNedokonceno;

        /// <summary>
        /// Existující konfigurace zůstala bez platné cesty, a proto vyžaduje opětovný výběr databáze.
        /// </summary>
        internal static bool ChybiNastavenaCesta =>
            ExistujeKonfigurace && string.IsNullOrWhiteSpace(NacistKonfiguraci().CestaKDatabazi);

        /// <summary>
        /// Poslední zaznamenaný přístup k databázi.
        /// </summary>
        internal record PosledniPristup(
            string Pocitac,
            string Uzivatel,
            string LokalniCas,
            DateTime CasSouboru)
        {
            /// <summary>
            /// Compares the stored computer name with this machine's name, ignoring case. A
            /// database last used on this computer gives false.
            /// </summary>
            public bool JinyPocitac => !string.Equals(Pocitac, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads who last worked with the database without writing to it. Returns null when the
        /// file is missing, the PosledniPristupDatabaze table is missing, or the table has no row
        /// with Id 1. Throws IOException when the file is marked Offline or RecallOnDataAccess, or
        /// when a -wal or -journal file has content, because a read-only connection could not give
        /// a dependable answer then.
        /// </summary>
        internal static PosledniPristup? NacistPosledniPristup(string cesta)
        {
            cesta = Path.GetFullPath(cesta);
            if (!File.Exists(cesta)) return null;
            if ((File.GetAttributes(cesta) & (FileAttributes.Offline | (FileAttributes)0x400000)) != 0)
                throw new IOException("Soubor databáze není plně dostupný v počítači. Vyčkejte na stažení a dokončení synchronizace.");
            // A zero-length sidecar file is ignored; only one with content stops the check.
            foreach (var sidecar in new[] { "-wal", "-journal" })
                if (File.Exists(cesta + sidecar) && new FileInfo(cesta + sidecar).Length > 0)
                    throw new IOException($"Existuje neprázdný {Path.GetFileName(cesta + sidecar)}. Databázi nelze bez zápisu spolehlivě ověřit; ukončete ostatní instance a dokončete synchronizaci.");
            // Held until the method returns. FileShare.Read admits the read-only connection below
            // but makes any attempt to open the file for writing fail, and the open itself fails
            // if another handle already writes. The database therefore cannot change while the
            // time and the record are read.
            using var nasilnyZamek = new FileStream(cesta, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Taken while the lock is held, so the file time matches the state the query reads.
            var casSouboru = File.GetLastWriteTime(cesta);
            using var spojeni = new SqliteConnection(SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(cesta, SqliteOpenMode.ReadOnly, true).ToString());
            spojeni.Open();

            using var dotaz = spojeni.CreateCommand();
            // Checked first so that a database without the table returns null instead of failing
            // on the SELECT.
            dotaz.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'PosledniPristupDatabaze'";
            if (Convert.ToInt64(dotaz.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                return null;

            dotaz.CommandText = "SELECT NazevPocitace, UzivatelWindows, CasPosledniPraceUtc, CasPosledniPraceLokalni FROM PosledniPristupDatabaze WHERE Id = 1";
            using var ctenar = dotaz.ExecuteReader();
            // The record carries the computer, the Windows user, the stored local-time text and
            // the file's write time. Null is returned when no row with Id 1 exists.
            return ctenar.Read()
                ? new PosledniPristup(ctenar.GetString(0), ctenar.GetString(1), ctenar.GetString(3), casSouboru)
                : null;
        }

        /// <summary>
        /// Checks the last access without writing. When another computer worked with the database
        /// last, the warning window is shown through interakce and only its Vstoupit lets the start
        /// go on.
        /// </summary>
        internal static bool OveritPristupKDatabaziReadOnly(string cesta, Action<Action> interakce)
        {
            var pristup = NacistPosledniPristup(cesta);
            if (pristup is null || !pristup.JinyPocitac) return true;
            var vstoupit = false;
            interakce(() => vstoupit = new Okna.KontrolaPristupuDatabazeOkno(pristup).ShowDialog() == true);
            return vstoupit;
        }

        /// <summary>
        /// Writes to the database held by OchranaDatabaze and throws when no active path is set,
        /// rather than writing to some other file.
        /// </summary>
        public static void ZapisPosledniPristupDoDatabaze()
        {
            ZapisPosledniPristupDoDatabaze(OchranaDatabaze.AktivniCesta
                ?? throw new InvalidOperationException("Databáze není chráněna aktivním zámkem."));
        }

        /// <summary>
        /// Keeps a single row: INSERT OR REPLACE with Id 1 overwrites the previous record each
        /// time. UTC is stored as round-trip ISO text, and local time as fixed dd.MM.yyyy HH:mm:ss
        /// text that NacistPosledniPristup returns unchanged.
        /// </summary>
        internal static void ZapisPosledniPristupDoDatabaze(string cesta)
        {
            using var spojeni = new SqliteConnection(SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(cesta, SqliteOpenMode.ReadWrite, false).ToString());
            spojeni.Open();
            NastaveniSqliteSpojeni.Nastavit(spojeni);
            using var prikaz = spojeni.CreateCommand();
            prikaz.CommandText = "INSERT OR REPLACE INTO PosledniPristupDatabaze (Id, NazevPocitace, UzivatelWindows, CasPosledniPraceUtc, CasPosledniPraceLokalni) VALUES (1, $pocitac, $uzivatel, $utc, $lokalni)";
            var ted = DateTime.UtcNow;
            prikaz.Parameters.AddWithValue("$pocitac", Environment.MachineName);
            prikaz.Parameters.AddWithValue("$uzivatel", Environment.UserName);
            prikaz.Parameters.AddWithValue("$utc", ted.ToString("O", CultureInfo.InvariantCulture));
            prikaz.Parameters.AddWithValue("$lokalni", ted.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            prikaz.ExecuteNonQuery();
            // Po zápisu aktualizujeme otisk, aby důsledek právě tohoto zápisu nebyl hlášen jako cizí změna.
            SoubezneZmenySluzba.ZaznamenatRazitkoSouboru(cesta);
        }

        /// <summary>
        /// Runs at exit and does nothing if no write happened in this session. The backup and the
        /// last-access write sit in separate try blocks, so a failed backup still records the
        /// access, and each failure gets its own message box instead of an exception. Because the
        /// access record is written after the backup, the backup does not contain this exit's
        /// record.
        /// </summary>
        public static void VytvoritZalohuPriUkonceni()
        {
            if (!BylyProvedenyZmenyVDatabazi)
                return;

            var cesta = OchranaDatabaze.AktivniCesta;
            if (cesta is null)
            {
                MessageBox.Show("Databáze není chráněna aktivním zámkem. Automatická záloha nebyla vytvořena.",
                    "Chyba zálohování", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // Clears SQLite's connection pools so that no idle pooled connection of this
                // process keeps the database file open while it is being backed up.
                SqliteConnection.ClearAllPools();
                VytvoritZalohuPriUkonceni(cesta, SlozkaAutomatickychZaloh);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Automatickou zálohu se nepodařilo vytvořit. Zkontrolujte databázi a vytvořte zálohu ručně.\n\n" + ex.Message,
                    "Chyba zálohování", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            try
            {
                ZapisPosledniPristupDoDatabaze();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nepodařilo se zapsat poslední přístup.\n\n" + ex.Message,
                    "Chyba databáze", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Backup identity of a database: the SHA-256 of the upper-cased full path as 64 hex
        /// characters. Paths that differ only in letter case therefore share one backup folder.
        /// </summary>
        private static string IdentifikatorZaloh(string cesta)
        {
            var kanonicka = Path.GetFullPath(cesta).ToUpperInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kanonicka)));
        }

        /// <summary>
        /// Returns the backup subfolder of one database, named after the file plus the first 12 hex
        /// characters of the identifier; C:\Data\firma.dbs gives firma_ followed by 12 hex
        /// characters. A .agenda marker inside holds the full identifier and must match before
        /// anything is written there or pruned. With vytvorit false, a folder that does not exist
        /// is returned unchecked.
        /// </summary>
        private static string SlozkaZalohAgendy(string slozka, string cesta, bool vytvorit)
        {
            var identifikator = IdentifikatorZaloh(cesta);
            var nazev = Path.GetFileNameWithoutExtension(cesta);
            var soubor = nazev + "_" + identifikator[..12];
            var vysledna = Path.Combine(slozka, soubor);
            var identitaSouboru = Path.Combine(vysledna, ".agenda");
            if (vytvorit)
            {
                Directory.CreateDirectory(vysledna);
                // An unmarked folder that already has content is refused rather than claimed, so
                // foreign files are never mixed with backups or pruned as backups.
                if (!File.Exists(identitaSouboru)
                    && Directory.EnumerateFileSystemEntries(vysledna).Any())
                {
                    throw new InvalidDataException(
                        "Složka automatických záloh není označena jako složka této databáze; její obsah nebyl změněn.");
                }
                try
                {
                    // CreateNew never overwrites an existing marker. Every run after the first
                    // lands in the catch below, because the marker already exists, and so does a
                    // concurrent instance that made the marker first.
                    using var zapis = new FileStream(identitaSouboru, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    using var writer = new StreamWriter(zapis, Encoding.UTF8);
                    writer.Write(identifikator);
                }
                catch (IOException ex) when (((ex.HResult & 0xffff) is 80 or 183) && File.Exists(identitaSouboru))
                {
                    // Totéž ověřuje souběžná instance; čtení níže zaručí jednoznačný výsledek.
                }
            }
            // Reached only when vytvorit is false and the folder is missing; cleanup then finds no
            // folder and stops.
            if (!Directory.Exists(vysledna)) return vysledna;
            // The marker's content must equal the full identifier in an ordinal comparison, which
            // catches two paths whose file names and 12-character prefixes coincide.
            if (!File.Exists(identitaSouboru)
                || !string.Equals(File.ReadAllText(identitaSouboru), identifikator, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Složka automatických záloh neodpovídá této databázi. Žádné zálohy nebyly změněny.");
            }
            return vysledna;
        }

        /// <summary>
        /// For callers that need the outcome. Returns false when nothing was written in this
        /// session; otherwise it makes the backup, lets any exception propagate, and returns true.
        /// </summary>
        internal static bool VytvoritZalohuPriUkonceniPokudJeTreba(string cesta, string slozka)
        {
            if (!BylyProvedenyZmenyVDatabazi)
                return false;
            SqliteConnection.ClearAllPools();
            VytvoritZalohuPriUkonceni(cesta, slozka, DateTime.Now);
            return true;
        }

        /// <summary>
        /// Uses the current local time for the file name and returns the full path of the new
        /// backup.
        /// </summary>
        internal static string VytvoritZalohuPriUkonceni(string cesta, string slozka)
        {
            return VytvoritZalohuPriUkonceni(cesta, slozka, DateTime.Now);
        }

        /// <summary>
        /// Picks the first free name in the database's verified folder: UcetniKomplet_Zaloha_
        /// followed by dd.MM.yy_HH-mm-ss, with _1, _2 and so on appended when that second's name is
        /// taken. A .dbs database gets .zal and any other extension gets .zip. The loop ends only
        /// on success or on an exception other than the name-taken case.
        /// </summary>
        private static string VytvoritZalohuPriUkonceni(string cesta, string slozka, DateTime cas)
        {
            cesta = Path.GetFullPath(cesta);
            var slozkaAgendy = SlozkaZalohAgendy(slozka, cesta, true);
            var koncovka = string.Equals(Path.GetExtension(cesta), ".dbs", StringComparison.OrdinalIgnoreCase)
                ? ".zal" : ".zip";
            var zaklad = "UcetniKomplet_Zaloha_" + cas.ToString("dd.MM.yy_HH-mm-ss", CultureInfo.InvariantCulture);
            for (var poradi = 0; ; poradi++)
            {
                var vysledna = Path.Combine(slozkaAgendy,
                    zaklad + (poradi == 0 ? "" : "_" + poradi.ToString(CultureInfo.InvariantCulture)) + koncovka);
                if (File.Exists(vysledna))
                    continue;
                try
                {
                    // Writes a Kompletni backup of the database at cesta to the chosen file name.
                    ZalohovaciSluzba.VytvoritZalohu(vysledna, ZalohovaciSluzba.TypZalohy.Kompletni, null, cesta, false);
                    return vysledna;
                }
                catch (IOException ex)
                    when (((ex.HResult & 0xffff) is 80 or 183) && File.Exists(vysledna))
                {
                    // Soubor mezitím vytvořila jiná instance; zkusí se další pořadí.
                }
            }
        }

        /// <summary>
        /// Reads the active database path on the calling thread and throws there if it is missing;
        /// the pruning itself runs on the thread pool. Per-file failures are collected and other
        /// exceptions are caught, and both go to OznamitChybuUklidu. With the defaults, the 30
        /// newest backups are always kept and older ones are deleted only after 30 days.
        /// </summary>
        public static Task UkliditStareZalohyAsync(int pocetDni = 30, int minPocetZaloh = 30)
        {
            var cesta = OchranaDatabaze.AktivniCesta
                ?? throw new InvalidOperationException("Databáze není chráněna aktivním zámkem.");
            return Task.Run(() =>
            {
                try
                {
                    var chyby = new List<string>();
                    UkliditAutomatickeZalohy(SlozkaAutomatickychZaloh, cesta, pocetDni, minPocetZaloh, chyby);
                    if (chyby.Count > 0)
                        OznamitChybuUklidu(string.Join("\n", chyby));
                }
                catch (Exception ex)
                {
                    OznamitChybuUklidu(ex.Message);
                }
            });
        }

        /// <summary>
        /// Confines pruning to this database's verified folder and to names produced by
        /// VytvoritZalohuPriUkonceni, including the _n suffix, so other files in the folder are
        /// left alone. A marker that does not match makes SlozkaZalohAgendy throw
        /// InvalidDataException before anything is deleted.
        /// </summary>
        internal static void UkliditAutomatickeZalohy(string slozka, string cesta, int pocetDni,
            int minPocetZaloh, List<string> chyby)
        {
            UkliditSlozku(SlozkaZalohAgendy(slozka, cesta, false),
                @"^UcetniKomplet_Zaloha_\d{2}\.\d{2}\.\d{2}_\d{2}-\d{2}-\d{2}(?:_\d+)?\.(?:zal|zip)$",
                pocetDni, minPocetZaloh, chyby);
        }

        /// <summary>
        /// Keeps the minPocetZaloh newest matching files whatever their age and deletes the rest
        /// only when they were last written more than pocetDni days ago. For example, with 40
        /// matching files and 30/30, the 30 newest stay, and of the 10 oldest only those older than
        /// 30 days go. Negative arguments throw, and a missing folder is a no-op.
        /// </summary>
        internal static void UkliditSlozku(string slozka, string vzor, int pocetDni, int minPocetZaloh, List<string> chyby)
        {
            if (pocetDni < 0 || minPocetZaloh < 0)
                throw new ArgumentOutOfRangeException(nameof(pocetDni));
            if (!Directory.Exists(slozka)) return;

            // Computed in UTC and compared with LastWriteTimeUtc, so a daylight-saving change does
            // not move the cutoff.
            var hranice = DateTime.UtcNow.AddDays(-pocetDni);
            // ToList fixes the order before Skip and before any file is deleted. Sorting newest
            // first with the name as tie-breaker keeps the same files on every run when write
            // times are equal.
            foreach (var soubor in new DirectoryInfo(slozka)
                .EnumerateFiles()
                .Where(s => Regex.IsMatch(s.Name, vzor, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderByDescending(s => s.LastWriteTimeUtc)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .Skip(minPocetZaloh)
                .Where(s => s.LastWriteTimeUtc < hranice))
            {
                // A file that cannot be deleted is recorded in chyby, and the loop continues with
                // the next file.
                try { soubor.Delete(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    chyby.Add(soubor.FullName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Called from the background task. It always traces first, then posts the message to the
        /// UI thread with BeginInvoke without waiting. Nothing is shown when no application exists
        /// or its dispatcher is already shutting down, so a late failure at exit does not try to
        /// open a window.
        /// </summary>
        private static void OznamitChybuUklidu(string zprava)
        {
            Trace.TraceError("Úklid záloh selhal: {0}", zprava);
            var aplikace = Application.Current;
            if (aplikace is null || aplikace.Dispatcher.HasShutdownStarted)
                return;
            _ = aplikace.Dispatcher.BeginInvoke(() =>
                MessageBox.Show("Některé staré zálohy se nepodařilo uklidit:\n" + zprava,
                    "Úklid záloh", MessageBoxButton.OK, MessageBoxImage.Warning));
        }

        /// <summary>
        /// Finds the stored Ico for a database path. The CestaKIcoDatabaze/IcoDatabaze pair wins
        /// when its path matches; otherwise the first agenda entry with that path and a non-blank
        /// Ico is used. Paths are compared as full paths ignoring case, the result is normalized,
        /// and null means no match.
        /// </summary>
        internal static string? VybratIcoDatabaze(NastaveniData data, string cesta)
        {
            if (!string.IsNullOrWhiteSpace(data.CestaKIcoDatabaze)
                && !string.IsNullOrWhiteSpace(data.IcoDatabaze)
                && string.Equals(Path.GetFullPath(data.CestaKIcoDatabaze), Path.GetFullPath(cesta),
                    StringComparison.OrdinalIgnoreCase))
                return SifrovaniDatabazeSluzba.NormalizovatIco(data.IcoDatabaze);

            var hledanaCesta = Path.GetFullPath(cesta);
            var zaznam = data.Agendy?.FirstOrDefault(a =>
                !string.IsNullOrWhiteSpace(a.CestaKDatabazi)
                && !string.IsNullOrWhiteSpace(a.Ico)
                && string.Equals(Path.GetFullPath(a.CestaKDatabazi), hledanaCesta, StringComparison.OrdinalIgnoreCase));
            return zaznam is null ? null : SifrovaniDatabazeSluzba.NormalizovatIco(zaznam.Ico);
        }

        /// <summary>
        /// Builds the agenda list from the configuration. Entries with blank or invalid paths are
        /// dropped, and duplicates by full path (ignoring case) keep the first entry. The active
        /// database is appended as an extra entry named after its file when it is not listed. An
        /// entry counts as JeCvicnaAgenda when it is flagged or its Ico equals "11111111".
        /// </summary>
        public static List<ZaznamAgendy> NacistSeznamAgend()
        {
            var data = NacistKonfiguraci();
            var vysledek = new List<ZaznamAgendy>();
            var videneCesty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (data.Agendy is not null)
            {
                foreach (var agenda in data.Agendy)
                {
                    if (string.IsNullOrWhiteSpace(agenda.CestaKDatabazi))
                        continue;

                    string plnaCesta;
                    try { plnaCesta = Path.GetFullPath(agenda.CestaKDatabazi); }
                    catch { continue; } // nevalidní/neukazatelná cesta se nezobrazuje

                    if (!videneCesty.Add(plnaCesta))
                        continue;

                    vysledek.Add(new ZaznamAgendy
                    {
                        Nazev = agenda.Nazev ?? string.Empty,
                        Ico = agenda.Ico ?? string.Empty,
                        CestaKDatabazi = plnaCesta,
                        JeCvicnaAgenda = agenda.JeCvicnaAgenda || string.Equals(agenda.Ico, "11111111", StringComparison.Ordinal),
                    });
                }
            }

            if (!string.IsNullOrWhiteSpace(data.CestaKDatabazi))
            {
                try
                {
                    var aktivni = Path.GetFullPath(data.CestaKDatabazi);
                    // Add returns false when an agenda entry already covers the active path, so
                    // the active database never appears twice.
                    if (videneCesty.Add(aktivni))
                    {
                        var ico = VybratIcoDatabaze(data, aktivni) ?? string.Empty;
                        vysledek.Add(new ZaznamAgendy
                        {
                            Nazev = Path.GetFileNameWithoutExtension(aktivni),
                            Ico = ico,
                            CestaKDatabazi = aktivni,
                            JeCvicnaAgenda = string.Equals(ico, "11111111", StringComparison.Ordinal),
                        });
                    }
                }
                catch
                {
                    // Aktivní cesta není validní – ostatní agendy přesto lze nabídnout
                }
            }

            return vysledek;
        }

        /// <summary>
        /// Adds or updates an entry by full path. On update, a blank name or Ico keeps the stored
        /// value, but JeCvicnaAgenda is always replaced with the computed flag. A new entry without
        /// a name is named after the file without its extension. The Ico is normalized before it is
        /// stored.
        /// </summary>
        public static void RegistrovatNeboAktualizovatAgendu(ZaznamAgendy zaznam)
        {
            ArgumentNullException.ThrowIfNull(zaznam);

            if (string.IsNullOrWhiteSpace(zaznam.CestaKDatabazi))
                throw new ArgumentException("Cesta k databázi agendy nesmí být prázdná.", nameof(zaznam));

            var plnaCesta = Path.GetFullPath(zaznam.CestaKDatabazi);
            var ico = string.IsNullOrWhiteSpace(zaznam.Ico) ? string.Empty : SifrovaniDatabazeSluzba.NormalizovatIco(zaznam.Ico);
            var cvicna = zaznam.JeCvicnaAgenda || string.Equals(ico, "11111111", StringComparison.Ordinal);

            var data = NacistKonfiguraci();
            // A configuration without an agenda list gets an empty one so the record can be added.
            data.Agendy ??= [];

            var existujici = data.Agendy.FirstOrDefault(a =>
                !string.IsNullOrWhiteSpace(a.CestaKDatabazi) &&
                string.Equals(Path.GetFullPath(a.CestaKDatabazi), plnaCesta, StringComparison.OrdinalIgnoreCase));

            if (existujici is not null)
            {
                if (!string.IsNullOrWhiteSpace(zaznam.Nazev))
                    existujici.Nazev = zaznam.Nazev.Trim();

                if (!string.IsNullOrWhiteSpace(ico))
                    existujici.Ico = ico;

                existujici.CestaKDatabazi = plnaCesta;
                existujici.JeCvicnaAgenda = cvicna;
            }
            else
            {
                data.Agendy.Add(new ZaznamAgendy
                {
                    Nazev = string.IsNullOrWhiteSpace(zaznam.Nazev)
                        ? Path.GetFileNameWithoutExtension(plnaCesta)
                        : zaznam.Nazev.Trim(),
                    Ico = ico,
                    CestaKDatabazi = plnaCesta,
                    JeCvicnaAgenda = cvicna,
                });
            }

            UlozitKonfiguraci(data);
        }

        /// <summary>
        /// Removes every entry with that full path and clears VychoziCestaAgendy when it points
        /// there. The file is rewritten only when one of these actually changed.
        /// </summary>
        public static void OdebratAgenduZeSeznamu(string cesta)
        {
            if (string.IsNullOrWhiteSpace(cesta)) return;
            var plnaCesta = Path.GetFullPath(cesta);
            var data = NacistKonfiguraci();
            if (data.Agendy is null) return;

            var puvodni = data.Agendy.RemoveAll(a =>
                !string.IsNullOrWhiteSpace(a.CestaKDatabazi) &&
                string.Equals(Path.GetFullPath(a.CestaKDatabazi), plnaCesta, StringComparison.OrdinalIgnoreCase)) > 0;

            // Výchozí agenda pro start aplikace se nesmí odkazovat na odpojenou/smazanou databázi
            if (!string.IsNullOrWhiteSpace(data.VychoziCestaAgendy) &&
                string.Equals(Path.GetFullPath(data.VychoziCestaAgendy), plnaCesta, StringComparison.OrdinalIgnoreCase))
            {
                data.VychoziCestaAgendy = string.Empty;
                puvodni = true;
            }

            if (puvodni) UlozitKonfiguraci(data);
        }

        /// <summary>
        /// An invalid stored default path gives null instead of an exception, so callers see no
        /// default rather than an error.
        /// </summary>
        public static (string? VychoziCestaAgendy, bool ZobrazitVyberPriStartu) NacistStartovniVolbyAgend()
        {
            var data = NacistKonfiguraci();
            string? vychozi = null;
            if (!string.IsNullOrWhiteSpace(data.VychoziCestaAgendy))
            {
                try { vychozi = Path.GetFullPath(data.VychoziCestaAgendy); }
                catch { vychozi = null; }
            }
            return (vychozi, data.ZobrazitVyberAgendyPriStartu);
        }

        /// <summary>
        /// A blank value clears the default; any other value is stored as a full path.
        /// </summary>
        public static void NastavitStartovniVolbyAgend(string? vychoziCestaAgendy, bool zobrazitVyberPriStartu)
        {
            var data = NacistKonfiguraci();
            data.VychoziCestaAgendy = string.IsNullOrWhiteSpace(vychoziCestaAgendy)
                ? string.Empty
                : Path.GetFullPath(vychoziCestaAgendy);
            data.ZobrazitVyberAgendyPriStartu = zobrazitVyberPriStartu;
            UlozitKonfiguraci(data);
        }

        internal static string? NacistIcoDatabaze(string cesta) =>
            VybratIcoDatabaze(NacistKonfiguraci(), cesta);

        /// <summary>
        /// Sets the Ico pair in data without saving it. The path must equal the configured database
        /// path, otherwise it throws, so an Ico is never attached to a database the configuration
        /// no longer points at. Returns false when the pair already holds the same path and
        /// normalized Ico, which lets UlozitIcoDatabaze skip the write.
        /// </summary>
        internal static bool NastavitIcoDatabaze(NastaveniData data, string cesta, string ico)
        {
            var fullPath = Path.GetFullPath(cesta);
            if (string.IsNullOrWhiteSpace(data.CestaKDatabazi)
                || !string.Equals(Path.GetFullPath(data.CestaKDatabazi), fullPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Nastavená cesta databáze se změnila; IČO nebylo uloženo.");

            var normalizovane = SifrovaniDatabazeSluzba.NormalizovatIco(ico);
            if (string.Equals(data.CestaKIcoDatabaze, fullPath, StringComparison.OrdinalIgnoreCase)
                && data.IcoDatabaze == normalizovane)
                return false;
            data.CestaKIcoDatabaze = fullPath;
            data.IcoDatabaze = normalizovane;
            return true;
        }

        internal static void UlozitIcoDatabaze(string cesta, string ico)
        {
            var data = NacistKonfiguraci();
            if (NastavitIcoDatabaze(data, cesta, ico))
                UlozitKonfiguraci(data);
        }

        /// <summary>
        /// Stores novaCesta exactly as given, without turning it into a full path.
        /// </summary>
        public static void UlozitCestuKDatabazi(string novaCesta)
        {
            var data = NacistKonfiguraci();
            data.CestaKDatabazi = novaCesta;
            UlozitKonfiguraci(data);
        }

        internal static void UlozitCestuAIcoDatabaze(string cesta, string ico) =>
            UlozitCestuAIcoDatabazeDoSouboru(SouborKonfigurace, cesta, ico);

        /// <summary>
        /// Saves the chosen database and its Ico in one write to soubor and marks the first run as
        /// finished. The main file is read through NacistKonfiguraci so that a corrupt copy is
        /// recorded in OdlozenaVadnaKonfigurace; any other file is read without that. The database
        /// is then added to the agenda list, or its entry is updated.
        /// </summary>
        internal static void UlozitCestuAIcoDatabazeDoSouboru(string soubor, string cesta, string ico)
        {
            var hlavni = string.Equals(Path.GetFullPath(soubor), Path.GetFullPath(SouborKonfigurace),
                StringComparison.OrdinalIgnoreCase);
            var data = hlavni
                ? NacistKonfiguraci()
                : NacistKonfiguraciZeSouboru(soubor, VychoziCestaKDatabazi);
            data.CestaKDatabazi = Path.GetFullPath(cesta);
            // The path check inside cannot fail here, because CestaKDatabazi was set to the same
            // full path just above. The return value is not needed, since the file is written
            // anyway.
            NastavitIcoDatabaze(data, data.CestaKDatabazi, ico);
            data.PrvniSpusteniNedokonceno = false;

            // Databáze, která dosud nebyla uvedena jako agenda, se do seznamu doplní.
            data.Agendy ??= [];
            var normalizovaneIco = SifrovaniDatabazeSluzba.NormalizovatIco(ico);
            var existujici = data.Agendy.FirstOrDefault(a =>
                !string.IsNullOrWhiteSpace(a.CestaKDatabazi)
                && string.Equals(Path.GetFullPath(a.CestaKDatabazi), data.CestaKDatabazi,
                    StringComparison.OrdinalIgnoreCase));
            if (existujici is not null)
            {
                existujici.Ico = normalizovaneIco;
                existujici.CestaKDatabazi = data.CestaKDatabazi;
                // For an existing entry, JeCvicnaAgenda is only ever set here and never cleared.
                if (string.Equals(normalizovaneIco, "11111111", StringComparison.Ordinal))
                    existujici.JeCvicnaAgenda = true;
            }
            else
            {
                data.Agendy.Add(new ZaznamAgendy
                {
                    Nazev = Path.GetFileNameWithoutExtension(data.CestaKDatabazi),
                    Ico = normalizovaneIco,
                    CestaKDatabazi = data.CestaKDatabazi,
                    JeCvicnaAgenda = string.Equals(normalizovaneIco,
                        "11111111", StringComparison.Ordinal),
                });
            }

            UlozitKonfiguraciDoSouboru(soubor, data);
        }

        /// <summary>
        /// Writes a fresh configuration with PrvniSpusteniNedokonceno set. File.Move without
        /// overwrite throws when the configuration file already exists, so a second instance going
        /// through first run at the same time cannot replace the first one's file. The finally
        /// removes the temp file in every case.
        /// </summary>
        internal static void UlozitPrvniKonfiguraci(string cesta)
        {
            Directory.CreateDirectory(SlozkaKonfigurace);
            var docasnySoubor = SouborKonfigurace + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(docasnySoubor, JsonSerializer.Serialize(new NastaveniData { CestaKDatabazi = cesta, PrvniSpusteniNedokonceno = true }, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(docasnySoubor, SouborKonfigurace);
            }
            finally
            {
                if (File.Exists(docasnySoubor))
                    File.Delete(docasnySoubor);
            }
        }

        /// <summary>
        /// Lets first-run setup switch the chosen path while setup is unfinished. Throws when the
        /// stored configuration is already complete, since that means another instance has finished
        /// setup.
        /// </summary>
        internal static void ZmenitNedokoncenouKonfiguraci(string cesta)
        {
            var data = NacistKonfiguraci();
            if (!data.PrvniSpusteniNedokonceno && !string.IsNullOrWhiteSpace(data.CestaKDatabazi))
                throw new InvalidOperationException("Nastavení již dokončila jiná instance aplikace.");
            data.CestaKDatabazi = cesta;
            data.PrvniSpusteniNedokonceno = true;
            UlozitKonfiguraci(data);
        }

        internal static void DokoncitPrvniKonfiguraci()
        {
            var data = NacistKonfiguraci();
            data.PrvniSpusteniNedokonceno = false;
            UlozitKonfiguraci(data);
        }

        /// <summary>
        /// Returns the whole configuration, not only the e-mail fields. Changes made to it are
        /// saved only through UlozitEmailNastaveni, which copies just the e-mail fields.
        /// </summary>
        public static NastaveniData NacistEmailNastaveni() => NacistKonfiguraci();

        public static event Action? ZobrazeniTabulekZmeneno;

        /// <summary>
        /// The ! after the load holds because NacistZobrazeniDoPameti assigns a non-null value to
        /// every cache field.
        /// </summary>
        public static string StylSipkySmeru
        {
            get
            {
                if (_stylSipkySmeru is null)
                    NacistZobrazeniDoPameti();
                return _stylSipkySmeru!;
            }
        }

        public static bool ZobrazovatStavoveIkony
        {
            get
            {
                if (!_zobrazovatStavoveIkony.HasValue)
                    NacistZobrazeniDoPameti();
                return _zobrazovatStavoveIkony!.Value;
            }
        }

        public static string MotivAplikace
        {
            get
            {
                if (_motivAplikace is null)
                    NacistZobrazeniDoPameti();
                return _motivAplikace!;
            }
        }

        public static string VlastniBarvaPlochyHex
        {
            get
            {
                if (_vlastniBarvaPlochyHex is null)
                    NacistZobrazeniDoPameti();
                return _vlastniBarvaPlochyHex!;
            }
        }

        public static string VlastniBarvaPaneluHex
        {
            get
            {
                if (_vlastniBarvaPaneluHex is null)
                    NacistZobrazeniDoPameti();
                return _vlastniBarvaPaneluHex!;
            }
        }

        public static string VlastniBarvaAkcentuHex
        {
            get
            {
                if (_vlastniBarvaAkcentuHex is null)
                    NacistZobrazeniDoPameti();
                return _vlastniBarvaAkcentuHex!;
            }
        }

        public static string VlastniBarvaTabulkyHex
        {
            get
            {
                if (_vlastniBarvaTabulkyHex is null)
                    NacistZobrazeniDoPameti();
                return _vlastniBarvaTabulkyHex!;
            }
        }

        public static string VlastniBarvaRameckuHex
        {
            get
            {
                if (_vlastniBarvaRameckuHex is null)
                    NacistZobrazeniDoPameti();
                return _vlastniBarvaRameckuHex!;
            }
        }

        public static string VlastniBarvaTextuHex
        {
            get
            {
                if (_vlastniBarvaTextuHex is null)
                    NacistZobrazeniDoPameti();
                return _vlastniBarvaTextuHex!;
            }
        }

        public static string PismoAplikace
        {
            get
            {
                if (_pismoAplikace is null)
                    NacistZobrazeniDoPameti();
                return _pismoAplikace!;
            }
        }

        public static double VelikostPismaAplikace
        {
            get
            {
                if (!_velikostPismaAplikace.HasValue)
                    NacistZobrazeniDoPameti();
                return _velikostPismaAplikace!.Value;
            }
        }

        /// <summary>
        /// Compares ignoring case, although the cached style is always one of the three exact
        /// constants.
        /// </summary>
        public static bool JeSmerVTextu => string.Equals(StylSipkySmeru, StylSmeruText, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Fills every cache field from one read of the configuration. Style and theme are
        /// normalized to known names, the three required colours fall back to fixed defaults, and
        /// the three optional colours become "" unless they are valid hex colours.
        /// </summary>
        private static void NacistZobrazeniDoPameti()
        {
            var data = NacistKonfiguraci();
            _stylSipkySmeru = NormalizovatStylSmeru(data.StylSipkySmeru);
            _zobrazovatStavoveIkony = data.ZobrazovatStavoveIkony;
            _motivAplikace = NormalizovatMotiv(data.MotivAplikace);
            _vlastniBarvaPlochyHex = SpravceMotivuSluzba.NormalizovatHexBarvu(data.VlastniBarvaPlochyHex, "#FFFFFF");
            _vlastniBarvaPaneluHex = SpravceMotivuSluzba.NormalizovatHexBarvu(data.VlastniBarvaPaneluHex, "#F8FAFC");
            _vlastniBarvaAkcentuHex = SpravceMotivuSluzba.NormalizovatHexBarvu(data.VlastniBarvaAkcentuHex, "#005A9E");
            _vlastniBarvaTabulkyHex = SpravceMotivuSluzba.JePlatnaHexBarva(data.VlastniBarvaTabulkyHex)
                ? SpravceMotivuSluzba.NormalizovatHexBarvu(data.VlastniBarvaTabulkyHex, "") : "";
            _vlastniBarvaRameckuHex = SpravceMotivuSluzba.JePlatnaHexBarva(data.VlastniBarvaRameckuHex)
                ? SpravceMotivuSluzba.NormalizovatHexBarvu(data.VlastniBarvaRameckuHex, "") : "";
            _vlastniBarvaTextuHex = SpravceMotivuSluzba.JePlatnaHexBarva(data.VlastniBarvaTextuHex)
                ? SpravceMotivuSluzba.NormalizovatHexBarvu(data.VlastniBarvaTextuHex, "") : "";
            _pismoAplikace = SpravceMotivuSluzba.NormalizovatPismo(data.PismoAplikace);
            _velikostPismaAplikace = SpravceMotivuSluzba.NormalizovatVelikostPisma(data.VelikostPismaAplikace);
        }

        /// <summary>
        /// The match is case-sensitive: any value that is not exactly one of the constants, such as
        /// "dolu" or "text", becomes StylSmeruDoluNahoru.
        /// </summary>
        private static string NormalizovatStylSmeru(string? styl)
        {
            return styl switch
            {
                StylSmeruDolevaDoprava => StylSmeruDolevaDoprava,
                StylSmeruText => StylSmeruText,
                _ => StylSmeruDoluNahoru,
            };
        }

        /// <summary>
        /// A case-sensitive match; any unknown or null theme becomes "KlasickySvetly".
        /// </summary>
        private static string NormalizovatMotiv(string? motiv)
        {
            return motiv switch
            {
                "TeplyKremovy" => "TeplyKremovy",
                "ModrosedySalvejovy" => "ModrosedySalvejovy",
                "TeplyOranzovy" => "TeplyOranzovy",
                "TmavyVsDark" => "TmavyVsDark",
                "Vlastni" => "Vlastni",
                _ => "KlasickySvetly",
            };
        }

        /// <summary>
        /// Updates the cache first, then optionally the file, then raises ZobrazeniTabulekZmeneno.
        /// With zapsatNaDisk false, the change lasts only until the process ends.
        /// </summary>
        public static void UlozitNastaveniZobrazeni(string? stylSipkySmeru, bool zobrazovatStavoveIkony,
            bool zapsatNaDisk = true)
        {
            var normalizovany = NormalizovatStylSmeru(stylSipkySmeru);
            _stylSipkySmeru = normalizovany;
            _zobrazovatStavoveIkony = zobrazovatStavoveIkony;
            if (zapsatNaDisk)
            {
                var data = NacistKonfiguraci();
                data.StylSipkySmeru = normalizovany;
                data.ZobrazovatStavoveIkony = zobrazovatStavoveIkony;
                UlozitKonfiguraci(data);
            }
            ZobrazeniTabulekZmeneno?.Invoke();
        }

        /// <summary>
        /// A null argument keeps the cached value of that field. For the three optional colours, a
        /// non-null but invalid value clears the colour to "", while null keeps it. Font size falls
        /// back to the cache and then to 12. The cache, the optional file write and UplatnitMotiv
        /// run in that order, all with the normalized values.
        /// </summary>
        public static void UlozitMotivAplikace(string? motivAplikace,
            string? vlastniPlochaHex = null, string? vlastniPanelHex = null,
            string? vlastniAkcentHex = null, bool zapsatNaDisk = true,
            string? vlastniTabulkaHex = null, string? vlastniRamecekHex = null, string? vlastniTextHex = null,
            string? pismoAplikace = null, double? velikostPisma = null)
        {
            var normalizovanyMotiv = NormalizovatMotiv(motivAplikace);
            // If the cache has not been loaded yet, the fallback is null, and the normalizer's
            // default colour is used rather than the value stored in the file.
            var plocha = SpravceMotivuSluzba.NormalizovatHexBarvu(vlastniPlochaHex ?? _vlastniBarvaPlochyHex, "#FFFFFF");
            var panel = SpravceMotivuSluzba.NormalizovatHexBarvu(vlastniPanelHex ?? _vlastniBarvaPaneluHex, "#F8FAFC");
            var akcent = SpravceMotivuSluzba.NormalizovatHexBarvu(vlastniAkcentHex ?? _vlastniBarvaAkcentuHex, "#005A9E");
            var tabulka = vlastniTabulkaHex is null
                ? _vlastniBarvaTabulkyHex ?? ""
                : (SpravceMotivuSluzba.JePlatnaHexBarva(vlastniTabulkaHex)
                    ? SpravceMotivuSluzba.NormalizovatHexBarvu(vlastniTabulkaHex, "") : "");
            var ramecek = vlastniRamecekHex is null
                ? _vlastniBarvaRameckuHex ?? ""
                : (SpravceMotivuSluzba.JePlatnaHexBarva(vlastniRamecekHex)
                    ? SpravceMotivuSluzba.NormalizovatHexBarvu(vlastniRamecekHex, "") : "");
            var textVlastni = vlastniTextHex is null
                ? _vlastniBarvaTextuHex ?? ""
                : (SpravceMotivuSluzba.JePlatnaHexBarva(vlastniTextHex)
                    ? SpravceMotivuSluzba.NormalizovatHexBarvu(vlastniTextHex, "") : "");
            var pismo = SpravceMotivuSluzba.NormalizovatPismo(pismoAplikace ?? _pismoAplikace);
            var velikost = SpravceMotivuSluzba.NormalizovatVelikostPisma(velikostPisma ?? _velikostPismaAplikace ?? 12);

            _motivAplikace = normalizovanyMotiv;
            _vlastniBarvaPlochyHex = plocha;
            _vlastniBarvaPaneluHex = panel;
            _vlastniBarvaAkcentuHex = akcent;
            _vlastniBarvaTabulkyHex = tabulka;
            _vlastniBarvaRameckuHex = ramecek;
            _vlastniBarvaTextuHex = textVlastni;
            _pismoAplikace = pismo;
            _velikostPismaAplikace = velikost;

            if (zapsatNaDisk)
            {
                var data = NacistKonfiguraci();
                data.MotivAplikace = normalizovanyMotiv;
                data.VlastniBarvaPlochyHex = plocha;
                data.VlastniBarvaPaneluHex = panel;
                data.VlastniBarvaAkcentuHex = akcent;
                data.VlastniBarvaTabulkyHex = tabulka;
                data.VlastniBarvaRameckuHex = ramecek;
                data.VlastniBarvaTextuHex = textVlastni;
                data.PismoAplikace = pismo;
                data.VelikostPismaAplikace = velikost;
                UlozitKonfiguraci(data);
            }

            SpravceMotivuSluzba.UplatnitMotiv(normalizovanyMotiv, plocha, panel, akcent, tabulka, ramecek, textVlastni, pismo, velikost);
        }

        /// <summary>
        /// Reads through the public getters, so the cache is loaded if needed and only normalized
        /// values are exported.
        /// </summary>
        public static string ExportovatNastaveniZobrazeniJson()
        {
            var dto = new ZalohaZobrazeniDto(
                StylSipkySmeru,
                ZobrazovatStavoveIkony,
                MotivAplikace,
                VlastniBarvaPlochyHex,
                VlastniBarvaPaneluHex,
                VlastniBarvaAkcentuHex,
                VlastniBarvaTabulkyHex,
                VlastniBarvaRameckuHex,
                VlastniBarvaTextuHex,
                PismoAplikace,
                VelikostPismaAplikace);
            return JsonSerializer.Serialize(dto);
        }

        /// <summary>
        /// Restores a display backup. It writes to disk only when a configuration file already
        /// exists, so a restore never creates the file by itself. The theme part is applied only
        /// when the backup names a theme; a backup carrying only the first two fields leaves the
        /// theme unchanged. Malformed JSON is ignored.
        /// </summary>
        public static void ObnovitNastaveniZobrazeniZJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return;

            try
            {
                var dto = JsonSerializer.Deserialize<ZalohaZobrazeniDto>(json);
                if (dto is null)
                    return;

                UlozitNastaveniZobrazeni(dto.StylSipkySmeru, dto.ZobrazovatStavoveIkony, zapsatNaDisk: ExistujeKonfigurace);

                if (!string.IsNullOrWhiteSpace(dto.MotivAplikace))
                {
                    UlozitMotivAplikace(
                        dto.MotivAplikace,
                        dto.VlastniBarvaPlochyHex,
                        dto.VlastniBarvaPaneluHex,
                        dto.VlastniBarvaAkcentuHex,
                        zapsatNaDisk: ExistujeKonfigurace,
                        vlastniTabulkaHex: dto.VlastniBarvaTabulkyHex,
                        vlastniRamecekHex: dto.VlastniBarvaRameckuHex,
                        vlastniTextHex: dto.VlastniBarvaTextuHex,
                        pismoAplikace: dto.PismoAplikace,
                        velikostPisma: dto.VelikostPismaAplikace);
                }
            }
            catch (JsonException)
            {
                // Malformed backup text is ignored; caller can continue with defaults.
            }
        }

        /// <summary>
        /// The optional parameters let backups without the theme fields deserialize. Missing values
        /// arrive as null and then fall back to the cached values in UlozitMotivAplikace.
        /// </summary>
        private sealed record ZalohaZobrazeniDto(
            string? StylSipkySmeru,
            bool ZobrazovatStavoveIkony,
            string? MotivAplikace = null,
            string? VlastniBarvaPlochyHex = null,
            string? VlastniBarvaPaneluHex = null,
            string? VlastniBarvaAkcentuHex = null,
            string? VlastniBarvaTabulkyHex = null,
            string? VlastniBarvaRameckuHex = null,
            string? VlastniBarvaTextuHex = null,
            string? PismoAplikace = null,
            double? VelikostPismaAplikace = null);

        /// <summary>
        /// Rereads the file on each access. An empty result means no version is skipped.
        /// </summary>
        public static string PreskocenaVerzeAktualizace
        {
            get
            {
                var data = NacistKonfiguraci();
                return data.PreskocenaVerzeAktualizace?.Trim() ?? string.Empty;
            }
        }

        /// <summary>
        /// An exact match after trimming, ignoring case: with "2.1" stored, " 2.1 " counts as
        /// skipped but "2.1.0" does not.
        /// </summary>
        public static bool JeVerzeAktualizacePreskocena(string? serverVerze)
        {
            if (string.IsNullOrWhiteSpace(serverVerze)) return false;
            var preskocena = PreskocenaVerzeAktualizace;
            return !string.IsNullOrWhiteSpace(preskocena)
                && string.Equals(preskocena, serverVerze.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or blank clears the skipped version, because an empty stored value matches nothing.
        /// </summary>
        public static void UlozitPreskocenouVerziAktualizace(string? serverVerze)
        {
            var data = NacistKonfiguraci();
            data.PreskocenaVerzeAktualizace = serverVerze?.Trim() ?? string.Empty;
            UlozitKonfiguraci(data);
        }


        /// <summary>
        /// Copies only the five e-mail fields onto a fresh read of the file. Every other field of
        /// nastaveni is ignored, and the other values on disk are kept.
        /// </summary>
        public static void UlozitEmailNastaveni(NastaveniData nastaveni)
        {
            var data = NacistKonfiguraci();
            data.PreferovanyEmailKlient = nastaveni.PreferovanyEmailKlient;
            data.CestaKEmailKlientovi = nastaveni.CestaKEmailKlientovi;
            data.ArgumentyEmailKlienta = nastaveni.ArgumentyEmailKlienta;
            data.VychoziPredmetEmailuFaktury = nastaveni.VychoziPredmetEmailuFaktury;
            data.VychoziTextEmailuFaktury = nastaveni.VychoziTextEmailuFaktury;
            UlozitKonfiguraci(data);
        }

        private static void UlozitKonfiguraci(NastaveniData data)
        {
            UlozitKonfiguraciDoSouboru(SouborKonfigurace, data);
        }

        /// <summary>
        /// Serializes the whole NastaveniData to a uniquely named temp file beside the target, then
        /// replaces the target with a move instead of writing it in place. The finally deletes the
        /// temp file when writing or moving failed.
        /// </summary>
        private static void UlozitKonfiguraciDoSouboru(string soubor, NastaveniData data)
        {
            soubor = Path.GetFullPath(soubor);
            Directory.CreateDirectory(Path.GetDirectoryName(soubor)
                ?? throw new InvalidOperationException("Konfigurace nemá platnou složku."));
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            var docasnySoubor = soubor + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(docasnySoubor, json);
                File.Move(docasnySoubor, soubor, overwrite: true);
            }
            finally
            {
                if (File.Exists(docasnySoubor))
                    File.Delete(docasnySoubor);
            }
        }

        /// <summary>
        /// Every call rereads the file. A corrupt file is moved aside and its new path is stored in
        /// OdlozenaVadnaKonfigurace.
        /// </summary>
        private static NastaveniData NacistKonfiguraci()
        {
            return NacistKonfiguraciZeSouboru(SouborKonfigurace, VychoziCestaKDatabazi, cesta => OdlozenaVadnaKonfigurace = cesta);
        }

        /// <summary>
        /// A missing file or folder gives defaults with vychoziCesta and touches nothing, while
        /// other read errors propagate. Invalid JSON, including a literal null, moves the file to
        /// nastaveni_vadne_ plus a timestamp, reports the new path through odlozeno and returns
        /// defaults. The next save therefore writes a new file rather than overwriting the damaged
        /// one.
        /// </summary>
        internal static NastaveniData NacistKonfiguraciZeSouboru(
            string soubor, string vychoziCesta, Action<string>? odlozeno = null)
        {
            string json;
            try { json = File.ReadAllText(soubor); }
            catch (FileNotFoundException) { return new NastaveniData { CestaKDatabazi = vychoziCesta }; }
            catch (DirectoryNotFoundException) { return new NastaveniData { CestaKDatabazi = vychoziCesta }; }

            try
            {
                return JsonSerializer.Deserialize<NastaveniData>(json)
                    ?? throw new JsonException("Konfigurace nemá platný kořenový objekt.");
            }
            catch (JsonException ex)
            {
                var slozka = Path.GetDirectoryName(Path.GetFullPath(soubor))!;
                var nazev = "nastaveni_vadne_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss",
                    System.Globalization.CultureInfo.InvariantCulture);
                string vysledny;
                for (var poradi = 0;; poradi++)
                {
                    vysledny = Path.Combine(slozka,
                        nazev + (poradi == 0 ? "" : "_" + poradi.ToString(CultureInfo.InvariantCulture)) + ".json");
                    try
                    {
                        // With overwrite false, a taken name throws. The when filter moves on to
                        // the next number only when that name really exists; any other IOException
                        // propagates.
                        File.Move(soubor, vysledny, overwrite: false);
                        break;
                    }
                    catch (IOException) when (File.Exists(vysledny)) { }
                }
                odlozeno?.Invoke(vysledny);
                Trace.TraceWarning("Poškozená konfigurace byla zachována jako {0}: {1}", vysledny, ex.Message);
                return new NastaveniData { CestaKDatabazi = vychoziCesta };
            }
        }
    }
}
