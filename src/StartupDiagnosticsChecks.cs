/*
 * Checks startup recovery from missing or broken configuration and the diagnosis of database
 * files. Configuration is read through the non-public NacistKonfiguraciZeSouboru with a fallback
 * database path: a missing file must yield the fallback without creating the folder. Each broken
 * content must yield the fallback and be set aside unchanged as nastaveni_vadne_*.json, while a
 * valid file is honoured. Database files are then diagnosed as missing, legacy unencrypted,
 * locked, structurally broken and encrypted. The encrypted case is run with three different lookup
 * results.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Účetní.Sluzby;

internal static class StartupDiagnosticsChecks
{
    internal static void Run(string root)
    {
        var settingsType = typeof(NastaveniProgramu);
        var readMethod = settingsType.GetMethod("NacistKonfiguraciZeSouboru",
            BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new MissingMethodException("Čtení konfigurace nebylo nalezeno.");
        string configDir = Path.Combine(root, "config-check");
        string configPath = Path.Combine(configDir, "nastaveni.json");
        string fallback = Path.Combine(root, "default.db");

        // Each call re-reads the file with the same path and fallback and passes null as the third
        // argument.
        NastaveniData Read() => (NastaveniData)readMethod.Invoke(null, new object?[] { configPath, fallback, null })!;
        // A missing configuration must not create its folder as a side effect.
        if (Read().CestaKDatabazi != fallback || Directory.Exists(configDir))
            throw new Exception("Chybějící konfigurace nebyla bezpečně načtena.");
        Directory.CreateDirectory(configDir);
        // For each of the three contents the file must be moved away, leaving configPath free for
        // the next iteration.
        foreach (string broken in new[] { "", "{invalid", "null" })
        {
            File.WriteAllText(configPath, broken);
            if (Read().CestaKDatabazi != fallback || File.Exists(configPath))
                throw new Exception("Neplatná konfigurace nebyla bezpečně odložena.");
        }
        var preserved = Directory.GetFiles(configDir, "nastaveni_vadne_*.json");
        // All three set-aside files must survive with unchanged contents. Both sides are sorted
        // because GetFiles gives no order tied to the write order.
        if (preserved.Length != 3 || !preserved.Select(File.ReadAllText).OrderBy(x => x)
            .SequenceEqual(new[] { "", "{invalid", "null" }.OrderBy(x => x)))
            throw new Exception("Poškozené soubory nebyly všechny zachovány beze změny.");
        File.WriteAllText(configPath, """{"CestaKDatabazi":"X"}""");
        if (Read().CestaKDatabazi != "X")
            throw new Exception("Platná konfigurace se nenačetla.");

        string plain = Path.Combine(root, "diagnostic.db");
        if (DiagnostikaDatabazeSluzba.DiagnostikovatSouborDatabaze(plain) != StavDatabaze.SouborNeexistuje)
            throw new Exception("Chybějící databáze nebyla rozpoznána.");
        var plainBuilder = new SqliteConnectionStringBuilder { DataSource = plain, Pooling = false };
        using (var connection = new SqliteConnection(plainBuilder.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE MojeFirma(Id INTEGER); CREATE TABLE Adresar(Id INTEGER); CREATE TABLE VydaneFaktury(Id INTEGER); CREATE TABLE PrijateFaktury(Id INTEGER);";
            command.ExecuteNonQuery();
        }
        // A plain database with these four tables is expected to be recognised as
        // StaraNesifrovanaDb.
        if (DiagnostikaDatabazeSluzba.DiagnostikovatSouborDatabaze(plain) != StavDatabaze.StaraNesifrovanaDb)
            throw new Exception("Starší databáze nebyla rozpoznána.");
        // A ".lock" file next to the database must yield SouborUzamcen. It is deleted afterwards
        // so it cannot affect later checks.
        File.WriteAllText(plain + ".lock", "test");
        if (DiagnostikaDatabazeSluzba.DiagnostikovatSouborDatabaze(plain) != StavDatabaze.SouborUzamcen)
            throw new Exception("Zámek nebyl rozpoznán.");
        File.Delete(plain + ".lock");
        string corrupt = Path.Combine(root, "diagnostic-corrupt.db");
        // Plain text in place of SQLite content must be reported as PoskozenaStruktura.
        File.WriteAllText(corrupt, "poškozený soubor");
        if (DiagnostikaDatabazeSluzba.DiagnostikovatSouborDatabaze(corrupt) != StavDatabaze.PoskozenaStruktura)
            throw new Exception("Poškozený soubor nebyl rozpoznán.");
        // The password comes from VytvoritHeslo with the same value that is stored in
        // MojeFirma.Ico below.
        var protectionOfficialIco = typeof(NastaveniProgramu).Assembly
            .GetType("Účetní.Sluzby.SifrovaniDatabazeSluzba", true)!.GetMethod("VytvoritHeslo",
                BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object?[] { "12345678", null })!;
        string encrypted = Path.Combine(root, "diagnostic-encrypted.dbs");
        var encryptedBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = encrypted,
            Password = (string)protectionOfficialIco,
            Pooling = false
        };
        using (var connection = new SqliteConnection(encryptedBuilder.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE MojeFirma(Id INTEGER, Ico TEXT); INSERT INTO MojeFirma VALUES (1, '12345678'); CREATE TABLE Adresar(Id INTEGER); CREATE TABLE VydaneFaktury(Id INTEGER); CREATE TABLE PrijateFaktury(Id INTEGER);";
            command.ExecuteNonQuery();
        }
        // This non-public overload receives a lookup delegate; the lambda ignores its argument and
        // returns ico. Null must give ChybiKonfiguraceIco, a different value ChybneHesloNeboIco,
        // and the matching value Otevrena.
        var optionalDiagnose = typeof(DiagnostikaDatabazeSluzba).GetMethod("DiagnostikovatSouborDatabaze",
            BindingFlags.Static | BindingFlags.NonPublic)!;
        StavDatabaze DiagnoseOptional(string? ico) => (StavDatabaze)optionalDiagnose.Invoke(null,
            new object?[] { encrypted, new Func<string, string>(_ => ico!) })!;
        if (DiagnoseOptional(null) != StavDatabaze.ChybiKonfiguraceIco ||
            DiagnoseOptional("87654321") != StavDatabaze.ChybneHesloNeboIco ||
            DiagnoseOptional("12345678") != StavDatabaze.VPoradku)
            throw new Exception("Diagnostika šifrované databáze nebo IČO selhala.");

        Console.WriteLine("StartupDiagnosticsChecks: missing and corrupt configuration, legacy and encrypted database, missing and locked files OK.");
    }
}
