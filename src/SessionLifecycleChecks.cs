/*
 * Drives one encrypted SQLite database through a whole session and checks that only real
 * accounting changes raise the change flag exposed by DataChanged, while locking, access records,
 * statistics reads and table-setting reads leave it clear. After seeding, the flag is reset, and
 * every later technical step is followed by AssertTechnicalState. The shutdown routine
 * ProvestAsync then runs three times through reflection with injected delegates: a clean session,
 * a session with real changes that needs a backup, and one where the backup and access steps
 * throw. The delegates record their order in sequence and the progress callback records step
 * statuses in statuses. The finally block releases a lock still held, clears the active
 * credentials and deletes the metadata file it created.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

internal static class SessionLifecycleChecks
{
    internal static void Run(string root)
    {
        // Database and backup folder both live under root, so the backup checks below see only
        // files made by this run.
        var path = Path.Combine(root, "session.dbs");
        string backups = Path.Combine(root, "session-backups");

        var assembly = typeof(UcetniDatabaze).Assembly;
        var secretsType = assembly.GetType("Účetní.Sluzby.SifrovaniDatabazeSluzba", throwOnError: true)!;
        var protectionType = typeof(OchranaDatabaze);
        var shutdownType = assembly.GetType("Účetní.Sluzby.UkoncovaniSluzba", throwOnError: true)!;
        string userRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ucetni");
        // The metadata name is derived from a SHA-256 hash of the upper-cased full database path.
        // The run refuses to start if that file already exists, because the finally block deletes
        // it unconditionally.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
        string metadata = Path.Combine(userRoot, $"verze_{hash}.json");
        if (File.Exists(metadata))
            throw new IOException("Testovací metadata již existují; test je nepřepíše.");

        // Tracks whether the sharing lock is currently held, so the finally block calls
        // ZrusitBezZapisu only when a step left it acquired.
        bool locked = false;
        try
        {
            // Active credentials must be set before AktivniKlic is read, because that key becomes
            // the SQLite password and must match what the services use to open the same file.
            secretsType.GetMethod("NastavitAktivniUdaje",
                    BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, new object?[] { "12345678" });
            string password = (string)secretsType
                .GetProperty("AktivniKlic", BindingFlags.Static | BindingFlags.NonPublic)!
                .GetValue(null)!;
            // Pooling is off, so each context's connection is really closed on dispose rather than
            // kept open in a pool between steps.
            var options = new DbContextOptionsBuilder<UcetniDatabaze>()
                .UseSqlite(new SqliteConnectionStringBuilder { DataSource = path, Password = password, Pooling = false }.ToString())
                .Options;
            using (var context = CreateContext(options))
            {
                context.Inicializovat(false);
                context.BankovniDoklady.Add(new BankovniDoklad
                {
                    UcetniRok = 2026,
                    CisloDokladu = "B-SESSION",
                    DatumUhrady = new DateTime(2026, 11, 20),
                    Smer = "Příjem",
                    Castka = 100m
                });
                context.SaveChanges();
                // Synchronising creates a journal row linked to the bank document; the later
                // UPDATE relies on exactly one such row existing.
                PenezniDenikSluzba.SynchronizovatVsechnyDoklady(context);
            }
            // Clears the flag set by seeding, so every later assertion measures only the step it
            // follows.
            NastaveniProgramu.ResetovatPriznakZmenyDatabaze();
            typeof(NastaveniProgramu).GetMethod("NacistPosledniPristup",
                    BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object?[] { path });
            AssertTechnicalState("kontrola přístupu");
            // Acquiring the lock must succeed and leave a path + ".lock" file on disk.
            if (!OchranaDatabaze.OveritAZabezpecitDatabaziPredStartem(path))
                throw new Exception("Testovací zámek nebyl získán.");
            locked = true;
            if (!File.Exists(path + ".lock"))
                throw new Exception("Testovací zámek nevznikl.");
            AssertTechnicalState("získání zámku");

            // The startup order is lock -> inicializovat -> zapsat přístup ->
            // načíst přehled/rozložení. Those accesses are not life cycle changes.
            using (var context = CreateContext(options))
            {
                context.Inicializovat(false);
                AssertTechnicalState("inicializace");
                NastaveniProgramu.ZapisPosledniPristupDoDatabaze();
                AssertTechnicalState("simulovaný zápis přístupu při startu");
                StatistikySluzba.Nacist(context, 2026, new DateTime(2026, 11, 20));
                context.NastaveniTabulek.AsNoTracking().ToList();
                AssertTechnicalState("načtení přehledu a rozložení");
            }

            var sequence = new List<string>();
            var statuses = new List<string>();
            var shutdown = shutdownType.GetMethod("ProvestAsync",
                    BindingFlags.Static | BindingFlags.NonPublic)!;
            // The fourth parameter of ProvestAsync is the progress delegate type. An expression
            // tree builds a matching delegate that boxes the status and forwards it with the step
            // number to CollectStatus, because the status type is not referenced directly here.
            var progressType = shutdown
                .GetParameters()[3].ParameterType;
            var progressParameter = Expression.Parameter(typeof(int));
            var valueParameter = Expression.Parameter(progressType.GenericTypeArguments[1]);
            var collect = typeof(SessionLifecycleChecks).GetMethod(nameof(CollectStatus),
                BindingFlags.Static | BindingFlags.NonPublic)!;
            var progress = Expression.Lambda(progressType,
                Expression.Call(collect, Expression.Constant(statuses), progressParameter,
                    Expression.Convert(valueParameter, typeof(object))),
                progressParameter, valueParameter).Compile();
            // In the clean session, the access write is also checked to leave the flag clear.
            Action writeAccess = () =>
            {
                sequence.Add("access");
                NastaveniProgramu.ZapisPosledniPristupDoDatabaze();
                AssertTechnicalState("zápis přístupu při ukončení");
            };
            Func<bool> backup = () =>
            {
                sequence.Add("backup");
                return (bool)Call(typeof(NastaveniProgramu), "VytvoritZalohuPriUkonceniPokudJeTreba", path, backups)!;
            };
            Action releaseLock = () =>
            {
                sequence.Add("unlock");
                OchranaDatabaze.Ukoncit();
                locked = false;
                AssertTechnicalState("uvolnění zámku");
            };
            // Delegates are passed as access, backup, unlock, but the expected call order is
            // backup, access, unlock. The clean run must report no problems, and step 2 must
            // report Preskoceno.
            var problems = ((Task<List<string>>)shutdown
                .Invoke(null, new object[] { writeAccess, backup, releaseLock, progress })!)
                .GetAwaiter().GetResult();
            if (problems.Count != 0 || !sequence.SequenceEqual(new[] { "backup", "access", "unlock" })
                || !statuses.Contains("2:Preskoceno"))
                throw new Exception("Ukončení čisté relace selhalo nebo neproběhlo ve správném pořadí: " + string.Join("; ", problems));
            // A clean shutdown must remove the lock file and leave the backup folder absent or
            // without any files.
            if (File.Exists(path + ".lock") || Directory.Exists(backups) && Directory.EnumerateFiles(backups, "*", SearchOption.AllDirectories).Any())
                throw new Exception("Čistá relace ponechala zámek nebo vytvořila zálohu.");
            var access = typeof(NastaveniProgramu).GetMethod("NacistPosledniPristup",
                    BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object?[] { path });
            // The last access stored during shutdown must carry this machine's name, which proves
            // the write reached the database.
            if (access == null || (string)access.GetType().GetProperty("Pocitac")!.GetValue(access)! != Environment.MachineName)
                throw new Exception("Závěrečný přístup se neuložil do databáze.");
            AssertTechnicalState("čtení posledního přístupu");

            // Reacquire the sharing lock before the changed-session shutdown.
            if (!OchranaDatabaze.OveritAZabezpecitDatabaziPredStartem(path))
                throw new Exception("Testovací zámek nebyl znovu získán.");
            locked = true;
            using (var context = CreateContext(options))
            {
                // Raw SQL makes the journal row disagree with its bank document before
                // Inicializovat runs. Initialisation must rewrite the Popis and count this as a
                // real change.
                context.Database.ExecuteSqlRaw("UPDATE PenezniDenikZaznamy "
                    + "SET Popis = 'Nesouhlasící řádek' "
                    + "WHERE BankovniDokladId IS NOT NULL");
                context.Inicializovat(false);
                if (!DataChanged()
                    || context.PenezniDenikZaznamy.Single(z => z.BankovniDokladId != null).Popis
                        == "Nesouhlasící řádek")
                    throw new Exception("Synchronizace skutečné změny účetních dat při inicializaci nebyla označena.");

                // A second real change goes through EF change tracking, so the flag must stay set
                // after SaveChanges.
                context.Adresar.Add(new Kontakt
                {
                    Nazev = "Změna v relaci"
                });
                context.SaveChanges();
            }
            // A technical access write after real changes must not reset the flag.
            NastaveniProgramu.ZapisPosledniPristupDoDatabaze();
            if (!DataChanged())
                throw new Exception("Technický zápis nesmí vymazat příznak skutečné změny.");
            sequence.Clear();
            statuses.Clear();
            // These delegates skip AssertTechnicalState, because the flag is now expected to be
            // set.
            Action acceptedAccess = () => { sequence.Add("access"); NastaveniProgramu.ZapisPosledniPristupDoDatabaze(); };
            Action acceptedUnlock = () => { sequence.Add("unlock"); OchranaDatabaze.Ukoncit(); locked = false; };
            problems = ((Task<List<string>>)shutdown
                .Invoke(null, new object[] { acceptedAccess, backup, acceptedUnlock, progress })!)
                .GetAwaiter().GetResult();
            // With real changes, step 2 must report Hotovo and exactly one .zal file must exist
            // anywhere under the backup folder.
            if (problems.Count != 0 || !sequence.SequenceEqual(new[] { "backup", "access", "unlock" })
                || !statuses.Contains("2:Hotovo")
                || !Directory.Exists(backups)
                || Directory.EnumerateFiles(backups, "*.zal", SearchOption.AllDirectories).Count() != 1)
                throw new Exception("Po skutečné změně nevznikla právě jedna šifrovaná automatická záloha: " + string.Join("; ", problems));

            sequence.Clear();
            statuses.Clear();
            // Backup and access both throw, while the unlock step does not release the real lock.
            // This leaves locked true, so the finally block cleans up.
            Func<bool> failingBackup = () => { sequence.Add("backup"); throw new IOException("Test chyby zálohy"); };
            Action failingAccess = () => { sequence.Add("access"); throw new IOException("Test chyby přístupu"); };
            Action finalUnlock = () => { sequence.Add("unlock"); };
            problems = ((Task<List<string>>)shutdown
                .Invoke(null, new object[] { failingAccess, failingBackup, finalUnlock, progress })!)
                .GetAwaiter().GetResult();
            // Both failures must come back as two problems with warnings on steps 1 and 2, and
            // unlock must still run after them.
            if (problems.Count != 2 || !sequence.SequenceEqual(new[] { "backup", "access", "unlock" })
                || !statuses.Contains("2:Varovani") || !statuses.Contains("1:Varovani"))
                throw new Exception("Chyby zálohy nebo přístupu zabránily dalším krokům ukončení.");

            Console.WriteLine("SessionLifecycleChecks: encrypted read-only and changed sessions, backup order, failure handling and lock release verified.");
        }
        finally
        {
            if (locked)
                protectionType.GetMethod("ZrusitBezZapisu",
                        BindingFlags.Static | BindingFlags.NonPublic)!
                    .Invoke(null, Array.Empty<object?>());
            // Credentials are cleared even after a failure, so other checks in the same process
            // start without active data.
            secretsType.GetMethod("ZrusitAktivniUdaje",
                    BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, Array.Empty<object?>());
            if (File.Exists(metadata))
                File.Delete(metadata);
        }
    }

    /// <summary>
    /// Formats an entry such as step 2 with status Hotovo into "2:Hotovo", the form matched by the
    /// Contains checks.
    /// </summary>
    private static void CollectStatus(List<string> statuses, int step, object status)
        => statuses.Add($"{step}:{status}");

    /// <summary>
    /// Uses the non-public constructor that takes options and throws MissingMethodException if that
    /// constructor is not found.
    /// </summary>
    private static UcetniDatabaze CreateContext(DbContextOptions<UcetniDatabaze> options)
        => (UcetniDatabaze?)typeof(UcetniDatabaze)
               .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                   new[] { typeof(DbContextOptions<UcetniDatabaze>) }, null)
               ?.Invoke(new object[] { options })
           ?? throw new MissingMethodException("Interní konstruktor UcetniDatabaze nebyl nalezen.");

    /// <summary>
    /// Invokes a static non-public method by name and returns its boxed result.
    /// </summary>
    internal static object? Call(Type type, string name, params object?[] args)
        => type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    internal static bool DataChanged()
        => NastaveniProgramu.BylyProvedenyZmenyVDatabazi;

    /// <summary>
    /// Fails with the step name whenever a step that should be purely technical has set the change
    /// flag.
    /// </summary>
    internal static void AssertTechnicalState(string step)
    {
        if (DataChanged())
            throw new Exception("Technický krok " + step + " označil databázi za změněnou.");
    }
}
