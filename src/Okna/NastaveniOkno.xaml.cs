/*
 * Gathers the database and backup actions in one window. It shows the active database path, opens
 * the audit, backup and restore dialogs, and opens the automatic-backup folder. It can also copy
 * the active database to a new file or switch to another existing one. Both relocation paths store
 * the new path and IČO through NastaveniProgramu and then call PozadatOUkonceni, so the change
 * takes effect only on the next start. Zmeneno records a successful restore for whoever opened the
 * window.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Účetní.Sluzby;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Účetní.Okna;

public partial class NastaveniOkno : Window
{
    public bool Zmeneno { get; private set; }

    public NastaveniOkno()
    {
        InitializeComponent();
        TxtCesta.Text = NastaveniProgramu.AktualniCestaKDatabazi;
    }

    private async void BtnAudit_Click(object sender, RoutedEventArgs e)
    {
        await AuditDatOkno.SpustitAsync(this);
    }

    private void BtnNouzoveZalohy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so the shell is never
            // asked to open a missing path.
            Directory.CreateDirectory(NastaveniProgramu.SlozkaAutomatickychZaloh);
            Process.Start(new ProcessStartInfo(NastaveniProgramu.SlozkaAutomatickychZaloh) { UseShellExecute=true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, $"Složku automatických záloh nelze otevřít:\n{ex.Message}", "Zálohy", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnZalohovat_Click(object sender, RoutedEventArgs e)
        => new ZalohovaciOkno(ZalohovaciOkno.RezimDialogu.Zaloha){ Owner=this }.ShowDialog();

    private void BtnObnovit_Click(object sender, RoutedEventArgs e)
    {
        if (new ZalohovaciOkno(ZalohovaciOkno.RezimDialogu.Obnova){ Owner=this }.ShowDialog()==true)
            Zmeneno=true;
    }


    private void BtnPresunout_Click(object sender, RoutedEventArgs e)
    {
        // An active encryption key marks the current database as encrypted. The target's extension
        // must be .dbs exactly when this is true.
        bool sifrovana = SifrovaniDatabazeSluzba.AktivniKlic != null;
        var dialog = new SaveFileDialog
        {
            Title = "Vyberte novou složku pro uložení databáze",
            FileName = "ucetni.dbs",
            Filter = "Šifrovaná databáze (*.dbs)|*.dbs",
            DefaultExt = ".dbs",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;

        string zdroj = NastaveniProgramu.AktualniCestaKDatabazi;
        string cil = dialog.FileName;
        if (string.Equals(zdroj, cil, StringComparison.OrdinalIgnoreCase)) return;
        NastaveniProgramu.UpozornitNaCloud(this, cil);
        try
        {
            if (sifrovana != string.Equals(Path.GetExtension(cil), ".dbs", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Přípona cílového souboru musí odpovídat typu databáze.");
            // The target and each of these companion names must be absent, so the copy never lands
            // beside leftover SQLite journal, WAL or shared-memory files.
            foreach (var soubor in new[] { cil, cil + "-wal", cil + "-shm", cil + "-journal", cil + ".lock" })
                if (File.Exists(soubor))
                    throw new IOException("Cílový soubor nebo jeho doprovodný soubor již existuje. Vyberte nový název.");
            if (!File.Exists(zdroj))
                throw new FileNotFoundException("Aktivní databáze nebyla nalezena.", zdroj);

            var odpoved = MessageBox.Show(
                "Vytvoří se úplná kopie databáze a aplikace se ukončí. Při dalším spuštění se otevře nové umístění. Původní databáze zůstane zachována jako pojistka. Pokračovat?",
                "Změna umístění", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (odpoved != MessageBoxResult.Yes) return;

            // CreateNew reserves the target and fails if the file appeared after the checks above.
            // The empty file is needed because a ReadWrite connection in Microsoft.Data.Sqlite
            // only opens an existing file and does not create one.
            using (new FileStream(cil, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            var spojeniZdroje = SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(zdroj, SqliteOpenMode.ReadOnly);
            var spojeniCile = SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(cil, SqliteOpenMode.ReadWrite);
            using (var zdrojKonekce = new SqliteConnection(spojeniZdroje.ToString()))
            using (var cilKonekce = new SqliteConnection(spojeniCile.ToString()))
            {
                zdrojKonekce.Open();
                cilKonekce.Open();
                zdrojKonekce.BackupDatabase(cilKonekce);
                using var kontrola = cilKonekce.CreateCommand();
                kontrola.CommandText = "PRAGMA integrity_check";
                if (!string.Equals(kontrola.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Kopie databáze neprošla kontrolou integrity.");
            }

            // The path is saved only after a verified copy. A missing IČO throws while the
            // argument is evaluated, so UlozitCestuAIcoDatabaze is never called.
            NastaveniProgramu.UlozitCestuAIcoDatabaze(cil, SifrovaniDatabazeSluzba.AktivniIco
                ?? throw new InvalidOperationException("Chybí IČO šifrované databáze."));
            MessageBox.Show("Kopie byla vytvořena. Spusťte aplikaci znovu; původní databáze zůstala zachována.",
                "Změna umístění", MessageBoxButton.OK, MessageBoxImage.Information);
            PozadatOUkonceni();
        }
        catch (Exception ex)
        {
            // The source is only read, so it stays usable after any failure. A partly written
            // target stays on disk, as the message says.
            MessageBox.Show($"Nepodařilo se zkopírovat databázi:\n{ex.Message}\n\nPokud už byl vytvořen cílový soubor, může být neúplný. Původní databáze zůstala zachována.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPripojit_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Vyberte existující soubor databáze",
            Filter = "Šifrovaná databáze (*.dbs)|*.dbs"
        };
        if (dialog.ShowDialog() != true) return;
        // Full paths are compared, so a relative or differently written form of the current file
        // still counts as the same file and nothing happens.
        if (string.Equals(Path.GetFullPath(NastaveniProgramu.AktualniCestaKDatabazi),
                Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase)) return;
        NastaveniProgramu.UpozornitNaCloud(this, dialog.FileName);

        var odpoved = MessageBox.Show(
            "Vybraná databáze se nyní zkontroluje. Po změně umístění se aplikace ukončí. Pokračovat?",
            "Změna databáze", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (odpoved != MessageBoxResult.Yes) return;

        try
        {
            if (!string.Equals(Path.GetExtension(dialog.FileName), ".dbs", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Vyberte šifrovanou databázi s příponou .dbs.");

            // PristupDatabazeOkno supplies the IČO, and cancelling it returns without saving.
            // OveritSifrovanouDatabazi checks the selected file with that IČO before its path is
            // stored.
            var heslo = new PristupDatabazeOkno(false) { Owner = this };
            if (heslo.ShowDialog() != true) return;
            PrvniSpusteniSluzba.OveritSifrovanouDatabazi(dialog.FileName, heslo.Ico);

            NastaveniProgramu.UlozitCestuAIcoDatabaze(dialog.FileName, heslo.Ico);
            MessageBox.Show("Spusťte aplikaci znovu pro připojení k vybrané databázi.", "Změna databáze",
                MessageBoxButton.OK, MessageBoxImage.Information);
            PozadatOUkonceni();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Změnu databáze se nepodařilo uložit:\n{ex.Message}", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Sets the App flag before anything closes, then closes this window. Closing the main window
    /// is queued on the dispatcher, so it runs after this click handler and this window's close
    /// have finished.
    /// </summary>
    private void PozadatOUkonceni()
    {
        ((App)Application.Current).CekaNaUkonceni = true;
        Close();
        Application.Current.Dispatcher.BeginInvoke(() => Application.Current.MainWindow?.Close());
    }
}
