/*
 * A recovery dialog for a database that could not be opened. The constructor shows the path and
 * error it was given, then runs a diagnosis of the file that also decides whether the unlock
 * button appears. Each action button first reads the IČO through ZiskejIco, may ask for files, and
 * passes the real work to ZachranaDatabazeSluzba through Provest. Provest closes the dialog with
 * DialogResult true only when the action did not throw, so a failure leaves the window open for
 * another try.
 */
using System.IO;
using System.Windows;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class ZachranaDatabazeOkno : Window
{
    /// <summary>
    /// Original database path as passed in; it may be blank, which ZobrazitDiagnozu,
    /// Odemknout_Click and VybratVolnyCil each check before using it.
    /// </summary>
    private readonly string _cesta;
    /// <summary>
    /// True only after Nova_Click's action succeeded; reconnecting and restoring leave it false.
    /// </summary>
    public bool NovaDatabaze { get; private set; }

    public ZachranaDatabazeOkno(string cesta, string chyba)
    {
        InitializeComponent();
        _cesta = cesta;
        TxtCesta.Text = string.IsNullOrWhiteSpace(cesta) ? "Cesta k databázi není k dispozici." : "Původní databáze: " + cesta;
        TxtChyba.Text = string.IsNullOrWhiteSpace(chyba) ? "Příčina potíží nebyla sdělena." : "Původní chyba: " + chyba;
        // Must run after InitializeComponent and after _cesta is set, because it reads the path
        // and writes to TxtDiagnoza and BtnOdemknout.
        ZobrazitDiagnozu();
    }

    private void ZobrazitDiagnozu()
    {
        if (string.IsNullOrWhiteSpace(_cesta))
        {
            // Without a path BtnOdemknout keeps the Collapsed state set in XAML.
            TxtDiagnoza.Text = "Diagnostika: není zadána cesta k databázi.";
            return;
        }
        try
        {
            var stav = DiagnostikaDatabazeSluzba.DiagnostikovatSouborDatabaze(_cesta);
            // The button is offered only for the two states whose messages point at the IČO; every
            // other state hides it.
            BtnOdemknout.Visibility = stav == StavDatabaze.ChybneHesloNeboIco || stav == StavDatabaze.ChybiKonfiguraceIco ? Visibility.Visible : Visibility.Collapsed;
            TxtDiagnoza.Text = "Diagnostika: " + stav switch
            {
                StavDatabaze.VPoradku => "databáze prošla kontrolou.",
                StavDatabaze.SouborNeexistuje => "soubor nebyl nalezen.",
                StavDatabaze.StaraNesifrovanaDb => "starý nešifrovaný formát není podporován.",
                StavDatabaze.ChybneHesloNeboIco => "nesprávné IČO nebo poškozený soubor; tyto příčiny nelze spolehlivě rozlišit.",
                StavDatabaze.ChybiKonfiguraceIco => "v nastavení chybí IČO; zkuste databázi připojit se správným IČO.",
                StavDatabaze.PoskozenaStruktura => "struktura databáze není rozpoznána nebo je poškozená.",
                StavDatabaze.SouborUzamcen => "soubor je uzamčen nebo má neuložené změny.",
                _ => "stav databáze není znám."
            };
        }
        catch (Exception ex)
        {
            TxtDiagnoza.Text = "Diagnostiku se nepodařilo dokončit: " + ex.Message;
            // If the diagnosis itself throws, unlocking is still offered when the path ends in
            // .dbs in any letter case (for example UCETNI.DBS) and the file exists.
            if (string.Equals(Path.GetExtension(_cesta), ".dbs", StringComparison.OrdinalIgnoreCase) && File.Exists(_cesta))
            {
                BtnOdemknout.Visibility = Visibility.Visible;
            }
        }
    }

    private void Odemknout_Click(object sender, RoutedEventArgs e)
    {
        // Reopens the original file with the typed IČO, with no file dialog; passing false keeps
        // NovaDatabaze false.
        if (!ZiskejIco(out string? ico) || string.IsNullOrWhiteSpace(_cesta)) return;
        Provest(() => ZachranaDatabazeSluzba.Pripojit(_cesta, ico), false);
    }

    private void Pripojit_Click(object sender, RoutedEventArgs e)
    {
        if (!ZiskejIco(out string? ico)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Vyberte existující šifrovanou databázi",
            Filter = "Šifrovaná databáze (*.dbs)|*.dbs",
            CheckFileExists = true
        };
        // ShowDialog returns bool?, so "!= true" treats both cancel and null as cancel.
        if (dialog.ShowDialog(this) != true) return;
        NastaveniProgramu.UpozornitNaCloud(this, dialog.FileName);
        Provest(() => ZachranaDatabazeSluzba.Pripojit(dialog.FileName, ico), false);
    }

    private void Obnovit_Click(object sender, RoutedEventArgs e)
    {
        if (!ZiskejIco(out string? ico)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Vyberte úplnou zálohu",
            Filter = "Zálohy (*.zal;*.zip)|*.zal;*.zip",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        NastaveniProgramu.UpozornitNaCloud(this, dialog.FileName);
        // With povolitPuvodni false any existing target is refused, so the out flag can never be
        // true here and is discarded.
        var cil = VybratVolnyCil(false, out _);
        if (cil == null) return;
        // An empty password box becomes null rather than an empty string.
        var heslo = string.IsNullOrEmpty(TxtHeslo.Password) ? null : TxtHeslo.Password;
        Provest(() => ZachranaDatabazeSluzba.Obnovit(dialog.FileName, heslo, cil, ico), false);
    }

    private void Nova_Click(object sender, RoutedEventArgs e)
    {
        if (!ZiskejIco(out string? ico)) return;
        if (MessageBox.Show(this, "Vznikne prázdná agenda, nikoli obnova původních údajů. Po spuštění otevřete Nástroje a nastavení → Moje firma a doplňte údaje firmy. Pokračovat?", "Nová databáze", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var cil = VybratVolnyCil(true, out bool odlozitPuvodni);
        if (cil == null) return;
        // The target equals the original path, so the service moves the original aside and returns
        // its new name; the message runs inside the action, so it appears only after success and
        // before the dialog closes.
        if (odlozitPuvodni)
        {
            Provest(() =>
            {
                var odlozeny = ZachranaDatabazeSluzba.VytvoritNaPuvodniCeste(cil, _cesta, ico);
                MessageBox.Show(this, "Původní soubor zůstal zachován jako:\n" + odlozeny, "Nová databáze", MessageBoxButton.OK, MessageBoxImage.Information);
            }, true);
        }
        else Provest(() => ZachranaDatabazeSluzba.VytvoritNovou(cil, ico), true);
    }

    /// <summary>
    /// Hands the raw, untrimmed text to OveritIco; an ArgumentException from it becomes a warning
    /// and returns false, so the caller stops before any dialog; other exceptions are not caught
    /// here.
    /// </summary>
    private bool ZiskejIco(out string? ico)
    {
        ico = TxtIco.Text;
        try { ZachranaDatabazeSluzba.OveritIco(ico); return true; }
        catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "Neplatné IČO", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
    }

    private string? VybratVolnyCil(bool povolitPuvodni, out bool odlozitPuvodni)
    {
        odlozitPuvodni = false;
        // OverwritePrompt is off because the method does its own existence check below.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Vyberte nový soubor databáze",
            Filter = "Šifrovaná databáze (*.dbs)|*.dbs",
            DefaultExt = ".dbs",
            AddExtension = true,
            OverwritePrompt = false,
            FileName = "ucetni.dbs"
        };
        if (dialog.ShowDialog(this) != true) return null;
        if (File.Exists(dialog.FileName) || Directory.Exists(dialog.FileName))
        {
            if (!povolitPuvodni || !File.Exists(dialog.FileName) || string.IsNullOrWhiteSpace(_cesta) || !string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(_cesta), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Zvolený soubor již existuje. Vyberte jinou cestu; žádný soubor nebyl změněn.", "Obsazený cíl", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            if (MessageBox.Show(this, "Původní soubor " + dialog.FileName + " bude zachován pod jedinečným názvem .vadna a na jeho místě vznikne prázdná databáze. Pokračovat?", "Odložení původní databáze", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return null;
            odlozitPuvodni = true;
        }
        NastaveniProgramu.UpozornitNaCloud(this, dialog.FileName);
        return dialog.FileName;
    }

    /// <summary>
    /// nova is copied to NovaDatabaze only after akce returns, and any exception is shown without
    /// closing the window.
    /// </summary>
    private void Provest(Action akce, bool nova)
    {
        try { akce(); NovaDatabaze = nova; DialogResult = true; }
        catch (Exception ex) { MessageBox.Show(this, "Operace se nezdařila: " + ex.Message, "Záchrana databáze", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Also reached through Esc, because the button has IsCancel set.
    /// </summary>
    private void Ukoncit_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
