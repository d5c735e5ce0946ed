/*
 * Returns the StavDatabaze for a database file by passing NastaveniProgramu.NacistIcoDatabaze to
 * another overload.
 */
using Microsoft.Data.Sqlite;

namespace Účetní.Sluzby;

public static partial class DiagnostikaDatabazeSluzba
{
    public static StavDatabaze DiagnostikovatSouborDatabaze(string cestaKDb)
        => DiagnostikovatSouborDatabaze(cestaKDb, NastaveniProgramu.NacistIcoDatabaze);

    /// <summary>
    /// Reads the file only: a lock file or unsaved WAL/journal means another session owns it, a
    /// plain SQLite header is the old unencrypted format, and anything else is opened read-only
    /// with the key built from the IČO that nacistIco gives for the path.
    /// </summary>
    private static StavDatabaze DiagnostikovatSouborDatabaze(string cestaKDb, Func<string, string?> nacistIco)
    {
        var cesta = Path.GetFullPath(cestaKDb);
        if (!File.Exists(cesta))
            return StavDatabaze.SouborNeexistuje;
        if (File.Exists(cesta + ".lock")
            || new[] { "-wal", "-journal" }.Any(k => File.Exists(cesta + k) && new FileInfo(cesta + k).Length > 0))
            return StavDatabaze.SouborUzamcen;

        var hlavicka = new byte[16];
        long delka;
        using (var soubor = new FileStream(cesta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            delka = soubor.Length;
            soubor.ReadAtLeast(hlavicka, hlavicka.Length, throwOnEndOfStream: false);
        }
        // Every SQLite file, encrypted or not, is a whole number of pages of at least 512 bytes.
        if (delka < 512 || delka % 512 != 0)
            return StavDatabaze.PoskozenaStruktura;
        if (System.Text.Encoding.ASCII.GetString(hlavicka) == "SQLite format 3\0")
            return MaTabulkyProgramu(new SqliteConnectionStringBuilder { DataSource = cesta, Mode = SqliteOpenMode.ReadOnly, Pooling = false })
                ? StavDatabaze.StaraNesifrovanaDb
                : StavDatabaze.PoskozenaStruktura;

        var ico = nacistIco(cesta);
        if (string.IsNullOrWhiteSpace(ico))
            return StavDatabaze.ChybiKonfiguraceIco;
        string klic;
        try { klic = SifrovaniDatabazeSluzba.VytvoritHeslo(ico); }
        catch (ArgumentException) { return StavDatabaze.ChybneHesloNeboIco; }

        try
        {
            return MaTabulkyProgramu(SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, klic, readOnly: true))
                ? StavDatabaze.VPoradku
                : StavDatabaze.PoskozenaStruktura;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 26)
        {
            // SQLITE_NOTADB: the key does not decrypt the first page.
            return StavDatabaze.ChybneHesloNeboIco;
        }
    }

    private static bool MaTabulkyProgramu(SqliteConnectionStringBuilder builder)
    {
        try
        {
            using var spojeni = new SqliteConnection(builder.ToString());
            spojeni.Open();
            using var dotaz = spojeni.CreateCommand();
            dotaz.CommandText = "PRAGMA quick_check";
            if (!string.Equals(dotaz.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                return false;
            dotaz.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('MojeFirma', 'Adresar', 'VydaneFaktury', 'PrijateFaktury')";
            return Convert.ToInt32(dotaz.ExecuteScalar()) == 4;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode != 26)
        {
            return false;
        }
    }
}
