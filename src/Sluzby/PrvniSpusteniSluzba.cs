/*
 * Sets up the company database on first run, either as a new encrypted file or restored from a
 * backup. All work happens on a copy in a fresh temporary directory. That copy is tied to the
 * company registration number, checkpointed, integrity-checked and re-read before it is published
 * to the target path, and the target is never overwritten. The encryption key comes only from the
 * normalized registration number, so the public check method can rebuild the same key later from
 * the number alone.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Modely = Účetní.Modely;
using System.IO;

namespace Účetní.Sluzby;

internal static class PrvniSpusteniSluzba
{
    /// <summary>
    /// Steps run in a fixed order: validate the inputs, build the working copy, bind the
    /// registration number, flush the WAL, verify, then publish. The temporary directory is deleted
    /// in finally, so a failure at any step leaves no partial file behind.
    /// </summary>
    internal static void PripravitSifrovanouDatabazi(Okna.VolbaPrvnihoSpusteni volba, string zdroj, string heslo, string ico, string cil)
    {
        string ik = SifrovaniDatabazeSluzba.NormalizovatIco(ico);
        string klic = SifrovaniDatabazeSluzba.VytvoritHeslo(ik);
        cil = Path.GetFullPath(cil);
        // The comparison ignores case, so "Firma.DBS" is accepted but "firma.db" throws before any
        // file is touched.
        if (!string.Equals(Path.GetExtension(cil), ".dbs", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Cílový soubor musí mít příponu .dbs.", nameof(cil));
        OveritVolnyCil(cil);
        // Opening an in-memory database shows whether the encryption provider is loaded before any
        // temporary file is created (the provider sets no key on an in-memory database).
        OveritPodporuSifrovani(klic);

        string pracovniAdresar = Directory.CreateTempSubdirectory("u").FullName; string pracovni = Path.Combine(pracovniAdresar, "u.dbs");
        try
        {
            // A restore with an empty source path falls through to the exception, just like an
            // unknown option.
            if (volba == Okna.VolbaPrvnihoSpusteni.Nova) VytvoritSifrovanouDatabazi(pracovni, klic);
            else if (volba == Okna.VolbaPrvnihoSpusteni.Obnovit && !string.IsNullOrEmpty(zdroj)) ZalohovaciSluzba.ObnovitKompletniZalohuDoNoveDatabaze(zdroj, heslo, pracovni, klic);
            else throw new InvalidOperationException("Nebyla vybrána platná možnost prvního spuštění.");

            UlozitNeboOveritIco(pracovni, klic, ik);
            ZkontrolovatSifrovanePracovniDatabaze(pracovni, klic);
            OveritSifrovanouDatabazi(pracovni, klic, ik);
            // The target is checked a second time because a file could appear there while the
            // working copy was being prepared.
            OveritVolnyCil(cil);
            ZalohovaciSluzba.PublikovatDatabaziBezPrepsani(pracovni, cil);
        }
        finally { if (Directory.Exists(pracovniAdresar)) Directory.Delete(pracovniAdresar, true); }
    }

    private static void OveritPodporuSifrovani(string klic) { using SqliteConnection spojeni = new(new SqliteConnectionStringBuilder { DataSource = ":memory:", Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()); spojeni.Open(); SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(spojeni); }
    private static void VytvoritSifrovanouDatabazi(string cesta, string klic)
    {
        SqliteConnectionStringBuilder builder = new() { DataSource = cesta, Password = klic, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
        using UcetniDatabaze databaze = new(new DbContextOptionsBuilder<UcetniDatabaze>().UseSqlite(builder.ToString()).Options); databaze.Inicializovat();
        using SqliteConnection spojeni = new(builder.ToString()); spojeni.Open(); SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(spojeni);
    }
    /// <summary>
    /// A restored database may already hold a number, which must match; otherwise the first company
    /// row gets the number, or a new row is created when the table is empty.
    /// </summary>
    private static void UlozitNeboOveritIco(string cesta, string klic, string ico)
    {
        SqliteConnectionStringBuilder overeni = SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, klic, true);
        string? hodnota;
        using (SqliteConnection spojeni = new(overeni.ToString()))
        {
            spojeni.Open(); SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(spojeni); OveritDatabazi(spojeni);
            using SqliteCommand dotaz = spojeni.CreateCommand(); dotaz.CommandText = "SELECT Ico FROM MojeFirma ORDER BY Id LIMIT 1";
            hodnota = Convert.ToString(dotaz.ExecuteScalar());
        }
        // A stored number that fails normalization or differs from the entered one aborts without
        // writing; a match returns with the file unchanged.
        if (!string.IsNullOrWhiteSpace(hodnota)) { string existujici; try { existujici = SifrovaniDatabazeSluzba.NormalizovatIco(hodnota); } catch (ArgumentException ex) { throw new InvalidDataException("Databáze obsahuje neplatné IČO firmy; obsah nebyl změněn.", ex); } if (!string.Equals(existujici, ico, StringComparison.Ordinal)) throw new InvalidDataException("IČO neodpovídá údajům firmy v obnovené databázi; obsah nebyl změněn."); return; }
        overeni = SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, klic, false); using UcetniDatabaze ukladani = new(new DbContextOptionsBuilder<UcetniDatabaze>().UseSqlite(overeni.ToString()).Options);
        Modely.MojeFirma? firma = ukladani.MojeFirma.OrderBy(f => f.Id).FirstOrDefault();
        ukladani.Database.OpenConnection();
        // The new file's first row goes in through plain SQL: SaveChanges would compare it with the
        // IČO of the agenda that is open now and refuse it.
        if (firma is null) { try { using var vlozeni = ukladani.Database.GetDbConnection().CreateCommand(); vlozeni.CommandText = "INSERT INTO MojeFirma (Nazev, Ico, JeCvicnaAgenda, JePlatceDph, Ulice, Mesto, Psc, VychoziSplatnostDny, VychoziSazbaDph) VALUES ('', $ico, 0, 0, '', '', '', 14, 21)"; vlozeni.Parameters.Add(new SqliteParameter("$ico", ico)); vlozeni.ExecuteNonQuery(); } finally { ukladani.Database.CloseConnection(); } return; }
        // The WHERE clause writes only into an empty or whitespace-only value, so a number that
        // appears in the meantime is never overwritten; anything other than exactly one affected
        // row is treated as failure.
        try { using var dotaz = ukladani.Database.GetDbConnection().CreateCommand(); dotaz.CommandText = "UPDATE MojeFirma SET Ico = $ico WHERE Id = $id AND (Ico IS NULL OR trim(Ico) = '')"; dotaz.Parameters.Add(new SqliteParameter("$ico", ico)); dotaz.Parameters.Add(new SqliteParameter("$id", firma.Id)); if (dotaz.ExecuteNonQuery() != 1) throw new InvalidDataException("IČO firmy se nepodařilo bezpečně uložit; obsah databáze se nezměnil."); }
        finally { ukladani.Database.CloseConnection(); }
    }
    private static void ZkontrolovatSifrovanePracovniDatabaze(string cesta, string klic)
    {
        // Releasing pooled connections left by earlier steps keeps them from holding the file
        // while the checkpoint runs.
        SqliteConnection.ClearAllPools();
        SqliteConnectionStringBuilder builder = SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, klic, false);
        using SqliteConnection spojeni = new(builder.ToString());
        spojeni.Open(); SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(spojeni);
        using SqliteCommand dotaz = spojeni.CreateCommand();
        // TRUNCATE moves all WAL content into the main file and empties the WAL, so the single
        // published file is complete on its own.
        dotaz.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        using SqliteDataReader citac = dotaz.ExecuteReader();
        // The first column of the checkpoint result is the busy flag: 0 when the checkpoint
        // finished, 1 when it was blocked, which throws.
        if (citac.Read() && citac.GetInt32(0) != 0) throw new IOException("Změny šifrované databáze nelze bezpečně uložit.");
        citac.Close();
        Databaze.NastaveniSqliteSpojeni.Nastavit(spojeni);
    }
    private static void OveritSifrovanouDatabazi(string cesta, string klic, string ico)
    {
        string ocekavane = SifrovaniDatabazeSluzba.NormalizovatIco(ico);
        SqliteConnectionStringBuilder builder = SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, klic, true);
        using SqliteConnection spojeni = new(builder.ToString());
        spojeni.Open(); SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(spojeni); OveritDatabazi(spojeni);
        using SqliteCommand dotaz = spojeni.CreateCommand(); dotaz.CommandText = "SELECT Ico FROM MojeFirma ORDER BY Id LIMIT 1";
        string? hodnota = Convert.ToString(dotaz.ExecuteScalar());
        if (string.IsNullOrWhiteSpace(hodnota)) throw new InvalidDataException("Šifrovaná databáze neobsahuje IČO firmy.");
        string skutecne; try { skutecne = SifrovaniDatabazeSluzba.NormalizovatIco(hodnota); } catch (ArgumentException ex) { throw new InvalidDataException("Šifrovaná databáze obsahuje neplatné IČO firmy.", ex); }
        if (!string.Equals(skutecne, ocekavane, StringComparison.Ordinal)) throw new InvalidDataException("IČO firmy se po ověření databáze neshoduje.");
    }
    /// <summary>
    /// Checks an already published file using only the registration number, rebuilding the key the
    /// same way setup does.
    /// </summary>
    internal static void OveritSifrovanouDatabazi(string cesta, string ico)
    {
        string normalizovane = SifrovaniDatabazeSluzba.NormalizovatIco(ico);
        string klic = SifrovaniDatabazeSluzba.VytvoritHeslo(normalizovane);
        using FileStream stabilita = new(cesta, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Nonempty WAL or journal files would be ignored under immutable mode, so their presence
        // is rejected instead of reading stale content.
        OveritVedlejsiSoubory(cesta);
        // The immutable=1 URI parameter makes SQLite treat the file as unchangeable, so it uses no
        // locks and reads no sidecar files.
        SqliteConnectionStringBuilder builder = SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, klic, true); builder.DataSource = new Uri(Path.GetFullPath(cesta)).AbsoluteUri + "?immutable=1";
        using SqliteConnection spojeni = new(builder.ToString());
        spojeni.Open(); SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(spojeni); OveritDatabazi(spojeni);
        using SqliteCommand dotaz = spojeni.CreateCommand(); dotaz.CommandText = "SELECT Ico FROM MojeFirma ORDER BY Id LIMIT 1";
        string? hodnota = Convert.ToString(dotaz.ExecuteScalar());
        if (string.IsNullOrWhiteSpace(hodnota)) throw new InvalidDataException("Šifrovaná databáze neobsahuje IČO firmy.");
        string skutecne; try { skutecne = SifrovaniDatabazeSluzba.NormalizovatIco(hodnota); } catch (ArgumentException ex) { throw new InvalidDataException("Šifrovaná databáze obsahuje neplatné IČO firmy.", ex); }
        if (!string.Equals(skutecne, normalizovane, StringComparison.Ordinal)) throw new InvalidDataException("Zadané IČO neodpovídá IČO uloženému v databázi.");
    }
    /// <summary>
    /// Each suffix is appended to the full path, so for "firma.dbs" it checks "firma.dbs-wal",
    /// "firma.dbs.lock" and so on, including directories of those names.
    /// </summary>
    private static void OveritVolnyCil(string cesta) { foreach (string koncovka in new[] { "", "-wal", "-shm", "-journal", ".lock" }) { string kandidat = cesta + koncovka; if (File.Exists(kandidat) || Directory.Exists(kandidat)) throw new IOException("Cílový soubor " + Path.GetFileName(kandidat) + " již existuje. Nebude přepsán."); } }
    private static void OveritDatabazi(SqliteConnection spojeni)
    {
        using SqliteCommand dotaz = spojeni.CreateCommand();
        dotaz.CommandText = "PRAGMA quick_check";
        if (!string.Equals(dotaz.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Kontrola databáze selhala.");
        // The query counts only the four required table names, so a file missing any of them
        // yields fewer than 4 and is rejected.
        dotaz.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('MojeFirma', 'Adresar', 'VydaneFaktury', 'PrijateFaktury')";
        if (Convert.ToInt32(dotaz.ExecuteScalar()) != 4) throw new InvalidDataException("Soubor není rozpoznán jako databáze programu Účetní.");
    }
    private static void OveritVedlejsiSoubory(string cesta)
    {
        foreach (string koncovka in new[] { "-wal", "-journal" })
        {
            string kandidat = cesta + koncovka;
            // A zero-length sidecar file holds no pending changes and is allowed.
            if (File.Exists(kandidat) && new FileInfo(kandidat).Length > 0) throw new IOException("Databáze má neprázdný WAL nebo journal. Nejprve bezpečně dokončete práci s databází a synchronizaci.");
        }
    }
}
