/*
 * Loads the company's own record from the database into the form and saves it back. On open, the
 * IČO field is locked for the practice agenda and for encrypted agendas. The user can fill name
 * and address from the ARES register. Logo and stamp images are kept as byte arrays, and the
 * previews are rebuilt from those arrays after every pick or removal. Saving checks the name, the
 * locked IČO and any licence tied to the old IČO, then copies every field into `_firma`. It
 * inserts or updates that record, leaving the stored licence key untouched.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class MojeFirmaOkno : Window
{
    /// <summary>
    /// Entity loaded in `NacistUdaje` and reused by `BtnUlozit_Click`. Its `Id` decides whether
    /// saving inserts or updates.
    /// </summary>
    private MojeFirma _firma = new();
    /// <summary>
    /// Pending image bytes, which change only in memory until Save writes them into `_firma`. A
    /// null value means no image.
    /// </summary>
    private byte[]? _logoBytes;
    private byte[]? _razitkoBytes;

    public MojeFirmaOkno()
    {
        InitializeComponent();
        NacistUdaje();
    }

    private void NacistUdaje()
    {
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);
        // Only the first row is used. When the table is empty, a new entity with `Id` 0 makes Save
        // insert a row instead of updating one.
        _firma = db.MojeFirma.FirstOrDefault() ?? new MojeFirma();

        TxtNazev.Text = _firma.Nazev;
        TxtIco.Text = _firma.Ico;
        // The practice agenda is recognised by its flag or by its IČO. The IČO is trimmed and
        // left-padded with zeros to 8 digits, so " 11111111 " matches, while "1111111" becomes
        // "01111111" and does not.
        bool cviceneZamceni = _firma.JeCvicnaAgenda
            || string.Equals((_firma.Ico ?? string.Empty).Trim().PadLeft(8, '0'), "11111111", StringComparison.Ordinal);
        // The field is locked while an encrypted agenda is active or in the practice agenda.
        // `BtnUlozit_Click` repeats the encrypted-agenda check, so typing cannot get around this
        // lock.
        TxtIco.IsReadOnly = SifrovaniDatabazeSluzba.AktivniIco != null || cviceneZamceni;
        if (cviceneZamceni)
        {
            TxtIco.ToolTip = "Cvičná agenda má trvale uzamčené IČO (11111111).";
            BtnAres.IsEnabled = false;
            BtnAres.ToolTip = "V cvičné agendě nelze načítat ostré IČO z ARES.";
            Title = "Moje firma – [CVIČNÁ AGENDA]";
        }
        else if (TxtIco.IsReadOnly)
        {
            TxtIco.ToolTip = "IČO šifrované agendy nelze měnit. Pro jiný subjekt založte novou agendu.";
        }
        TxtDic.Text = _firma.Dic;
        // The VAT-payer box is always shown unchecked and disabled, whatever is stored. Save
        // likewise always writes `false`.
        ChkPlatceDph.IsChecked = false;
        ChkPlatceDph.IsEnabled = false;
        TxtPoznamkaDph.Visibility = Visibility.Visible;
        TxtUlice.Text = _firma.Ulice;
        TxtMesto.Text = _firma.Mesto;
        TxtPsc.Text = _firma.Psc;
        TxtTelefon.Text = _firma.Telefon;
        TxtEmail.Text = _firma.Email;
        TxtWeb.Text = _firma.Web;
        TxtCisloUctu.Text = _firma.CisloUctu;
        TxtKodBanky.Text = _firma.KodBanky;
        TxtIban.Text = _firma.Iban;
        TxtSwift.Text = _firma.Swift;
        TxtZapisVRejstriku.Text = _firma.ZapisVRejstriku;
        TxtSplatnost.Text = _firma.VychoziSplatnostDny.ToString();
        CmbSazbaDph.Text = _firma.VychoziSazbaDph.ToString();

        _logoBytes = _firma.LogoObrazek;
        _razitkoBytes = _firma.RazitkoObrazek;
        // Previews must follow the byte fields set above, or they would show nothing until the
        // first image change.
        AktualizovatNahledyObrazku();
        TxtIco.Focus();
    }

    private async void BtnAres_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtIco.Text))
        {
            MessageBox.Show("Zadejte nejprve IČO do políčka vlevo.", "Chybí IČO", MessageBoxButton.OK, MessageBoxImage.Information);
            TxtIco.Focus();
            return;
        }

        // The button is disabled while the request runs, so the lookup cannot be started twice.
        // The `finally` block re-enables it on every path, including the not-found `return`.
        BtnAres.IsEnabled = false;
        BtnAres.Content = "Načítám...";
        try
        {
            var subjekt = await AresSluzba.NacistPodleIcoAsync(TxtIco.Text);
            if (subjekt == null)
            {
                MessageBox.Show("Subjekt se zadaným IČO nebyl v registru ARES nalezen.", "Nenalezeno", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Found data overwrites the typed values, including the IČO in the form returned by
            // the register. Fields the register does not supply keep what the user entered.
            TxtIco.Text = subjekt.Ico;
            TxtNazev.Text = subjekt.Nazev;
            TxtDic.Text = subjekt.Dic ?? string.Empty;
            ChkPlatceDph.IsChecked = false;
            TxtUlice.Text = subjekt.Ulice;
            TxtMesto.Text = subjekt.Mesto;
            TxtPsc.Text = subjekt.Psc;

            // ARES údaj o formuláři firmy používá, ale automaticky nepřevzatý obchodní rejstřík doplníme aspoň pro fyzické osoby.
            if (string.IsNullOrWhiteSpace(TxtZapisVRejstriku.Text) && subjekt.PravniFormaKod == "101")
            {
                TxtZapisVRejstriku.Text = "Fyzická osoba zapsaná v živnostenském rejstříku";
            }
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "Neplatné IČO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Nepodařilo se spojit s registrem ARES:\n{ex.Message}", "Chyba komunikace", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnAres.Content = "Načíst z ARES";
            BtnAres.IsEnabled = true;
        }
    }

    private void AktualizovatNahledyObrazku()
    {
        ImgLogo.Source = NacistObrazek(_logoBytes);
        // The placeholder text shows exactly when no bitmap was produced, because there are no
        // bytes, the array is empty or the bytes cannot be decoded.
        TxtLogoPrazdne.Visibility = ImgLogo.Source == null ? Visibility.Visible : Visibility.Collapsed;
        ImgRazitko.Source = NacistObrazek(_razitkoBytes);
        TxtRazitkoPrazdne.Visibility = ImgRazitko.Source == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private static BitmapImage? NacistObrazek(byte[]? data)
    {
        // Null and empty arrays both mean no image, so a removed image and a never-set image look
        // the same.
        if (data == null || data.Length == 0) return null;
        using var ms = new MemoryStream(data);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // `OnLoad` decodes the whole stream during `EndInit`, so the `using` can dispose the
        // `MemoryStream` afterwards. `Freeze` makes the bitmap read-only.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        try
        {
            bmp.EndInit();
        }
        catch (Exception)
        {
            return null;
        }
        bmp.Freeze();
        return bmp;
    }

    private byte[]? VybratSouborObrazku(string titulek)
    {
        var dialog = new OpenFileDialog
        {
            Title = titulek,
            Filter = "Obrázky (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };
        // Returns null when the dialog is cancelled or the file is not a readable image, and
        // callers then keep the previous image.
        if (dialog.ShowDialog() != true) return null;

        var velikost = new FileInfo(dialog.FileName).Length;
        // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. Larger files only trigger a notice and
        // are still read and returned.
        if (velikost > 2 * 1024 * 1024)
        {
            MessageBox.Show("Vybraný obrázek je větší než 2 MB. Doporučujeme použít menší rozlišení, aby databáze a PDF faktury zůstaly malé a rychlé.",
                "Velký soubor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        var data = File.ReadAllBytes(dialog.FileName);
        if (NacistObrazek(data) == null)
        {
            MessageBox.Show("Vybraný soubor nelze načíst jako obrázek.", "Neplatný obrázek", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return data;
    }

    private void BtnVybratLogo_Click(object sender, RoutedEventArgs e)
    {
        var data = VybratSouborObrazku("Vyberte obrázek loga firmy");
        if (data != null)
        {
            _logoBytes = data;
            AktualizovatNahledyObrazku();
        }
    }

    private void BtnOdebratLogo_Click(object sender, RoutedEventArgs e)
    {
        _logoBytes = null;
        AktualizovatNahledyObrazku();
    }

    private void BtnVybratRazitko_Click(object sender, RoutedEventArgs e)
    {
        var data = VybratSouborObrazku("Vyberte obrázek razítka s podpisem");
        if (data != null)
        {
            _razitkoBytes = data;
            AktualizovatNahledyObrazku();
        }
    }

    private void BtnOdebratRazitko_Click(object sender, RoutedEventArgs e)
    {
        _razitkoBytes = null;
        AktualizovatNahledyObrazku();
    }

    private static string NormalizovatIcoProPorovnani(string ico)
        => new string(ico.Where(char.IsDigit).ToArray()).PadLeft(8, '0');

    private void BtnUlozit_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtNazev.Text))
        {
            MessageBox.Show("Vyplňte prosím název firmy nebo vaše jméno.", "Chybějící údaj", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtNazev.Focus();
            return;
        }

        // This check applies only when an encrypted agenda is active. It blocks saving when the
        // entered IČO does not match that agenda's IČO.
        if (SifrovaniDatabazeSluzba.AktivniIco != null && !SifrovaniDatabazeSluzba.OdpovidaAktivnimuIcu(TxtIco.Text))
        {
            MessageBox.Show(this, "IČO šifrované agendy nelze změnit. Pro jiný subjekt založte novou agendu.",
                "IČO agendy", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var puvodniIco = _firma.Ico.Trim();
        var noveIco = TxtIco.Text.Trim();
        bool zmenaIco = !string.Equals(NormalizovatIcoProPorovnani(puvodniIco), NormalizovatIcoProPorovnani(noveIco), StringComparison.Ordinal);
        // The licence is validated against the IČO it was stored with, not the new one. The
        // warning therefore appears only when a currently valid licence would stop matching.
        bool licenceAktivni = !string.IsNullOrWhiteSpace(_firma.LicencniKlic)
            && LicencniAlgoritmus.OveritKlic(puvodniIco, _firma.LicencniKlic).Platny;
        if (zmenaIco && licenceAktivni)
        {
            var odpoved = MessageBox.Show(
                this,
                "Změna IČO způsobí, že licenční klíč vázaný na původní IČO přestane být platný. Pro nové IČO bude potřeba odpovídající licenční klíč. Chcete IČO přesto změnit?",
                "Změna IČO a licence",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (odpoved != MessageBoxResult.Yes) return;
        }

        // Non-numeric or negative due days fall back to 14. For example, "-3" and "abc" both give
        // 14, and "30" stays 30.
        if (!int.TryParse(TxtSplatnost.Text.Trim(), out var defaultSplatnost) || defaultSplatnost < 0)
        {
            defaultSplatnost = 14;
        }

        // Any text that is not an integer falls back to 21. An integer typed into the editable
        // combo box is taken as entered, so "15" stays 15.
        if (!int.TryParse(CmbSazbaDph.Text, out var defaultSazba))
        {
            defaultSazba = 21;
        }

        _firma.Nazev = TxtNazev.Text.Trim();
        _firma.Ico = TxtIco.Text.Trim();
        // Optional fields are stored as null when blank, and trimmed otherwise. Name, IČO and
        // address are always stored as trimmed strings.
        _firma.Dic = string.IsNullOrWhiteSpace(TxtDic.Text) ? null : TxtDic.Text.Trim();
        _firma.JePlatceDph = false;
        _firma.Ulice = TxtUlice.Text.Trim();
        _firma.Mesto = TxtMesto.Text.Trim();
        _firma.Psc = TxtPsc.Text.Trim();
        _firma.Telefon = string.IsNullOrWhiteSpace(TxtTelefon.Text) ? null : TxtTelefon.Text.Trim();
        _firma.Email = string.IsNullOrWhiteSpace(TxtEmail.Text) ? null : TxtEmail.Text.Trim();
        _firma.Web = string.IsNullOrWhiteSpace(TxtWeb.Text) ? null : TxtWeb.Text.Trim();
        _firma.CisloUctu = string.IsNullOrWhiteSpace(TxtCisloUctu.Text) ? null : TxtCisloUctu.Text.Trim();
        _firma.KodBanky = string.IsNullOrWhiteSpace(TxtKodBanky.Text) ? null : TxtKodBanky.Text.Trim();
        _firma.Iban = string.IsNullOrWhiteSpace(TxtIban.Text) ? null : TxtIban.Text.Trim();
        _firma.Swift = string.IsNullOrWhiteSpace(TxtSwift.Text) ? null : TxtSwift.Text.Trim();
        _firma.ZapisVRejstriku = string.IsNullOrWhiteSpace(TxtZapisVRejstriku.Text) ? null : TxtZapisVRejstriku.Text.Trim();
        _firma.VychoziSplatnostDny = defaultSplatnost;
        _firma.VychoziSazbaDph = defaultSazba;
        _firma.LogoObrazek = _logoBytes;
        _firma.RazitkoObrazek = _razitkoBytes;

        using var db = new UcetniDatabaze();
        // An `Id` of 0 means the record was never saved, so it is added. Otherwise the detached
        // entity is attached and all its columns are marked modified.
        if (_firma.Id == 0)
        {
            db.MojeFirma.Add(_firma);
        }
        else
        {
            // U běžných existujících záznamů nesmí hodnotu zpět zapsat z okna se starými údaji.
            db.MojeFirma.Update(_firma);
            // The licence key is excluded from the update. The value loaded when the window opened
            // therefore does not overwrite a key stored in the meantime.
            db.Entry(_firma).Property(f => f.LicencniKlic).IsModified = false;
        }
        db.SaveChanges();
        // Setting `DialogResult` closes the dialog and reports the save to the caller. A failed
        // `SaveChanges` throws before reaching this line, so the window stays open.
        DialogResult = true;
    }
}
