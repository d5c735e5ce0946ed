/*
 * Guards one database file per process at startup and shutdown, keeping all state in static
 * fields. OveritAZabezpecitDatabaziPredStartem runs three steps in order. It waits until the
 * database and its -wal, -shm and -journal files are local and can be opened exclusively, then
 * creates a .lock file holding a random token, then refuses to go on while a version record exists
 * but the database is missing. Ukoncit checkpoints the WAL, writes a version record named by a
 * hash of the path, and releases the lock. Every dialog goes through ZobrazitZpravu, which can
 * hand it to the interakce callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Účetní.Databaze;

namespace Účetní.Sluzby;

public static class OchranaDatabaze
{
    private static readonly string Slozka = NastaveniProgramu.SlozkaMestnichDat;
    /// <summary>
    /// Second folder searched for version records, so a database recorded there still counts as
    /// previously used.
    /// </summary>
    private static readonly string StaraSlozka = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Účetní");
    /// <summary>
    /// Null until the startup check succeeds, and null again after Ukoncit or ZrusitBezZapisu.
    /// </summary>
    internal static string? AktivniCesta => _aktivni ? _cesta : null;
    /// <summary>
    /// Throws unless this process holds the lock for this exact path; full paths are compared
    /// case-insensitively, so "C:\Data\a.db" and "c:\data\A.DB" match.
    /// </summary>
    internal static void OveritAktivniZamek(string cesta)
    {
        if (!_aktivni || _zamek is null || _cesta is null || !string.Equals(Path.GetFullPath(cesta), _cesta, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Databáze není chráněna aktivním zámkem. Aplikaci nelze bezpečně spustit.");
    }
    /// <summary>
    /// Returns true only with the lock held and AktivniCesta set; each false result follows a
    /// message box. When interakce is given, each message box call is handed to it to run.
    /// </summary>
    public static bool OveritAZabezpecitDatabaziPredStartem(string? zvolenaCesta = null, Action<Action>? interakce = null)
    {
        try
        {
            var cesta = Path.GetFullPath(zvolenaCesta ?? NastaveniProgramu.AktualniCestaKDatabazi);
            // A missing folder is created so a new path can proceed; a missing database file is
            // allowed at this point.
            Directory.CreateDirectory(Path.GetDirectoryName(cesta)!);
            while (true)
            {
                try
                {
                    OveritSoubor(cesta);
                    foreach (var pripona in new[] { "-wal", "-shm", "-journal" })
                    {
                        // A companion file without the main file is treated as an unfinished sync
                        // and retried, rather than letting a new database start beside it.
                        if (!File.Exists(cesta) && File.Exists(cesta + pripona)) throw new IOException($"Chybí databáze, ale existuje doprovodný soubor {Path.GetFileName(cesta + pripona)}.");
                        OveritSoubor(cesta + pripona);
                    }
                    break;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Cancel ends startup; OK waits 2 seconds and repeats all four file checks.
                    if (!Opakovat("Databázi nebo její doprovodné soubory nelze bezpečně otevřít: " + e.Message + "\n\nZkontrolujte dostupnost a dokončení synchronizace.", interakce)) return false;
                    System.Threading.Thread.Sleep(2000);
                }
            }
            // The lock is taken before the existence check, so that check runs while no other
            // instance can get past this point.
            if (!Zamknout(cesta, interakce)) return false;
            // The lock is released here because _aktivni is still false.
            if (!OveritExistenciDatabaze(cesta, interakce)) { Uvolnit(); return false; }
            // _aktivni is set last, so AktivniCesta and OveritAktivniZamek stay inactive if any
            // earlier step fails.
            _cesta = cesta;
            _aktivni = true;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException or JsonException or InvalidOperationException)
        {
            ZobrazitZpravu("Databázi se nepodařilo zabezpečit; aplikace se nespustí.\n\n" + e.Message, "Ochrana databáze", MessageBoxButton.OK, MessageBoxImage.Error, interakce);
            // Uvolnit can throw when another instance has changed the lock; that error is reported
            // after the original one.
            try { Uvolnit(); }
            catch (Exception uvolneniZamku) when (uvolneniZamku is IOException or UnauthorizedAccessException or InvalidOperationException)
            { ZobrazitZpravu("Zámek databáze se nepodařilo uvolnit: " + uvolneniZamku.Message, "Ochrana databáze", MessageBoxButton.OK, MessageBoxImage.Error, interakce); }
            return false;
        }
    }
    private static void OveritSoubor(string cesta)
    {
        // Absent files pass; whether a file must exist is decided by the callers.
        if (!File.Exists(cesta)) return;
        var polozka = new DirectoryInfo(Path.GetDirectoryName(cesta)!).EnumerateFileSystemInfos(Path.GetFileName(cesta)).FirstOrDefault();
        // The flag bits CloudOffline on the file or RecallOnOpen on its directory entry make the
        // file count as not fully available locally, thrown as an IOException so the caller offers
        // a retry.
        if ((File.GetAttributes(cesta) & CloudOffline) != 0 || (polozka is not null && (polozka.Attributes & RecallOnOpen) != 0))
            throw new IOException($"Soubor {Path.GetFileName(cesta)} není celý dostupný v počítači.");
        // Opening with FileShare.None shows no other process has the file open; one retry after
        // 100 ms allows for a brief hold, and a second failure propagates.
        try { using var soubor = new FileStream(cesta, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { Thread.Sleep(100); using var soubor = new FileStream(cesta, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
    }
    private static MessageBoxResult ZobrazitZpravu(string text, string nadpis, MessageBoxButton tlacitka, MessageBoxImage ikona, Action<Action>? interakce)
    {
        // Stays None if interakce never runs the delegate, which Opakovat treats as cancel.
        MessageBoxResult vysledek = default;
        if (interakce is null) vysledek = MessageBox.Show(text, nadpis, tlacitka, ikona);
        else interakce(() => vysledek = MessageBox.Show(text, nadpis, tlacitka, ikona));
        return vysledek;
    }
    private static bool Opakovat(string zprava, Action<Action>? interakce) => ZobrazitZpravu(zprava + "\n\nZvolte OK pro další pokus nebo Storno pro ukončení.", "Ochrana databáze", MessageBoxButton.OKCancel, MessageBoxImage.Warning, interakce) == MessageBoxResult.OK;
    /// <summary>
    /// Loops until the lock file is created or the user cancels.
    /// </summary>
    private static bool Zamknout(string cesta, Action<Action>? interakce)
    {
        var zamek = cesta + ".lock";
        while (true)
        {
            try
            {
                // A fresh token is made for each attempt; it becomes the lock file's first line,
                // which Uvolnit checks before deleting.
                _token = Guid.NewGuid().ToString("N");
                // CreateNew fails when the file already exists, so only one instance can create
                // it. FileShare.Read lets other instances read the owner details while this handle
                // stays open.
                _zamek = new FileStream(zamek, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                _cesta = cesta;
                var obsah = System.Text.Encoding.UTF8.GetBytes(_token + "\nPočítač: " + Environment.MachineName + "\nUživatel: " + Environment.UserName + "\nProces: " + Environment.ProcessId + "\nOtevřeno: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                // Flush(true) pushes the owner details to disk so other instances can read them.
                _zamek.Write(obsah); _zamek.Flush(true);
                return true;
            }
            catch (IOException) when (_zamek is null && File.Exists(zamek))
            {
                // Reached only when creation failed because the lock already exists. If the write
                // fails after opening, _zamek is set, so the error propagates and the outer
                // handler releases the lock.
                string podrobnosti;
                try { using var soubor = new FileStream(zamek, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); using var ctec = new StreamReader(soubor); podrobnosti = ctec.ReadToEnd(); }
                catch (IOException) { podrobnosti = "Podrobnosti zámku nejsou dostupné."; }
                var odpoved = ZobrazitZpravu("Databáze může být otevřená v jiné instanci:\n\n" + podrobnosti + "\n\nAno = zkusit znovu; Ne = nouzové odstranění zámku; Storno = ukončit.\nNouzové odstranění zámku je možné jen po ukončení všech ostatních instancí.", "Zámek databáze", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, interakce);
                if (odpoved == MessageBoxResult.Cancel) return false;
                // Yes waits 2 seconds. No asks for a second confirmation, and declining that
                // returns to the first dialog.
                if (odpoved == MessageBoxResult.Yes) { Thread.Sleep(2000); continue; }
                if (ZobrazitZpravu("Opravdu odstranit starý zámek? Pokračujte jen pokud jsou všechny ostatní počítače a instance vypnuté a synchronizace dokončena. Hrozí ztráta dat.", "Nouzové odemčení", MessageBoxButton.YesNo, MessageBoxImage.Warning, interakce) != MessageBoxResult.Yes) continue;
                // After deletion the loop tries CreateNew again; if another instance creates the
                // lock first, the dialog simply reappears.
                File.Delete(zamek); continue;
            }
        }
    }
    /// <summary>
    /// The path is uppercased before hashing, so case variants share one record file, matching the
    /// case-insensitive check in OveritAktivniZamek.
    /// </summary>
    private static string SouborVerze(string cesta, string slozka)
    { var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cesta.ToUpperInvariant()))); return Path.Combine(slozka, "verze_" + hash + ".json"); }
    internal static bool ExistujeZaznamDatabaze(string cesta, string slozka, string staraSlozka)
    { return File.Exists(SouborVerze(cesta, slozka)) || File.Exists(SouborVerze(cesta, staraSlozka)); }
    /// <summary>
    /// A database with no record passes, so a missing file is accepted only for a database never
    /// closed through Ukoncit here.
    /// </summary>
    private static bool OveritExistenciDatabaze(string cesta, Action<Action>? interakce)
    {
        while (ExistujeZaznamDatabaze(cesta, Slozka, StaraSlozka) && !File.Exists(cesta))
        {
            if (!Opakovat("Dříve používaný soubor databáze chybí. Vyčkejte na synchronizaci nebo obnovte databázi; nová prázdná databáze nebude vytvořena.", interakce)) return false;
            Thread.Sleep(2000);
        }
        return true;
    }
    /// <summary>
    /// Releases the lock without the checkpoint or version record that Ukoncit writes.
    /// </summary>
    internal static void ZrusitBezZapisu()
    {
        _aktivni = false;
        Uvolnit();
    }
    public static void Ukoncit()
    {
        // When inactive, this only releases a lock left by an unfinished start.
        if (!_aktivni || _cesta is null) { Uvolnit(); return; }
        try
        {
            // Clears pooled connections so they do not keep the WAL in use during the checkpoint.
            SqliteConnection.ClearAllPools();
            if (!File.Exists(_cesta)) throw new FileNotFoundException("Aktivní databáze při ukončení chybí.", _cesta);
            using var spojeni = new SqliteConnection(SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(_cesta, SqliteOpenMode.ReadWrite, false).ToString());
            spojeni.Open(); using var prikaz = spojeni.CreateCommand(); prikaz.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            // The first result column of wal_checkpoint is the busy flag. A non-zero value means
            // the checkpoint did not finish, so no version record is written.
            using var ctec = prikaz.ExecuteReader(); if (ctec.Read() && ctec.GetInt32(0) != 0) throw new IOException("Změny databáze nebylo možné bezpečně zapsat z WAL. Zkontrolujte otevřená spojení a synchronizaci.");
            Directory.CreateDirectory(Slozka);
            var soubor = new FileInfo(_cesta); var konecna = SouborVerze(_cesta, Slozka); var docasna = konecna + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The record goes to a unique temp file and is moved over the final name, so a partly
            // written record is never seen. The finally block removes the temp file if the move
            // failed.
            try { File.WriteAllText(docasna, JsonSerializer.Serialize(new Verze(_cesta, soubor.LastWriteTimeUtc, soubor.Length))); File.Move(docasna, konecna, true); }
            finally { if (File.Exists(docasna)) File.Delete(docasna); }
        }
        finally { _aktivni = false; Uvolnit(); }
    }
    private static void Uvolnit()
    {
        // With no lock held this does nothing and leaves the caches untouched.
        if (_zamek is null || _cesta is null) return;
        var zamek = _cesta + ".lock";
        // The own handle is closed first because its share mode does not allow the file to be
        // deleted.
        _zamek.Dispose(); _zamek = null;
        try
        {
            // A missing lock counts as released, and a foreign token throws without deleting.
            // Other IOExceptions are retried after 200 ms while pokus is below 5, so the sixth
            // failure propagates.
            for (var pokus = 0; ; pokus++)
            {
                try
                {
                    if (File.ReadLines(zamek).FirstOrDefault() != _token) throw new InvalidOperationException("Zámek databáze byl změněn jinou instancí; nebyl odstraněn.");
                    File.Delete(zamek);
                    break;
                }
                catch (FileNotFoundException) { break; }
                catch (IOException) when (pokus < 5) { Thread.Sleep(200); }
            }
        }
        finally
        {
            // State is cleared even if deletion failed, and the database initialization and
            // template cache are reset with it.
            _token = null; _cesta = null;
            UcetniDatabaze.ResetovatInicializaci(null); MezipametSablonSluzba.Zneplatnit();
        }
    }
    private sealed record Verze(string Cesta, DateTime CasUtc, long Velikost);
    private const FileAttributes CloudOffline = (FileAttributes)0x401000;
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private static string? _cesta, _token;
    private static FileStream? _zamek;
    /// <summary>
    /// True only between a successful start and Ukoncit or ZrusitBezZapisu.
    /// </summary>
    private static bool _aktivni;
}
