/*
 * A dialog that either creates backups or restores one, depending on the mode passed to the
 * constructor. In backup mode each button calls ProvestZalohu with a backup type and a default
 * name. That method checks the password pair, makes sure a "zálohy" folder exists under the data
 * folder, picks .zal or .zip, asks for a target and calls ZalohovaciSluzba.VytvoritZalohu. Whether
 * SifrovaniDatabazeSluzba.AktivniKlic is set decides the labels, the file filters and whether only
 * .zal is accepted, for both backup and restore. The password lives in a PasswordBox and a plain
 * TextBox that the show/hide toggle and two change handlers keep in step, and ZiskatHeslo reads
 * whichever one is current.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class ZalohovaciOkno : Window
{
    public enum RezimDialogu { Zaloha, Obnova }
    /// <summary>
    /// The parameterless constructor opens in backup mode.
    /// </summary>
    public ZalohovaciOkno() : this(RezimDialogu.Zaloha) { }

    public ZalohovaciOkno(RezimDialogu rezim)
    {
        InitializeComponent();
        SekceExportu.Visibility = rezim == RezimDialogu.Zaloha ? Visibility.Visible : Visibility.Collapsed;
        SekceImportu.Visibility = rezim == RezimDialogu.Obnova ? Visibility.Visible : Visibility.Collapsed;
        // The confirmation box, its label and the ZIP note matter only when a backup is written,
        // so restore mode hides them.
        TxtHesloKontrola.Visibility = rezim == RezimDialogu.Zaloha ? Visibility.Visible : Visibility.Collapsed;
        LblHesloKontrola.Visibility = rezim == RezimDialogu.Zaloha ? Visibility.Visible : Visibility.Collapsed;
        LblNezabezpecenyZip.Visibility = rezim == RezimDialogu.Zaloha ? Visibility.Visible : Visibility.Collapsed;
        // When a key is active, the unencrypted-ZIP note is replaced and an extra notice about IČO
        // and the backup password is filled in.
        if (SifrovaniDatabazeSluzba.AktivniKlic != null)
        {
            LblNezabezpecenyZip.Text = "Záloha je chráněna IČO agendy; volitelné heslo zálohy poskytne další ochranu. Bez hesla je ochrana slabá.";
            LblDocasneSoubory.Text = "Pro obnovení zálohy je třeba stejné IČO agendy a případně heslo zálohy. Starší zálohy mohou obsahovat nešifrovaná data.";
        }
        Title = rezim == RezimDialogu.Zaloha ? "Vytvoření zálohy" : "Obnovení ze zálohy";
    }

    private void BtnZalohaData_Click(object sender, RoutedEventArgs e) => ProvestZalohu(ZalohovaciSluzba.TypZalohy.Data, "UcetniData_Zaloha");
    private void BtnZalohaAgenda_Click(object sender, RoutedEventArgs e) => ProvestZalohu(ZalohovaciSluzba.TypZalohy.Agenda, "UcetniAgenda_Zaloha");
    private void BtnZalohaKomplet_Click(object sender, RoutedEventArgs e) => ProvestZalohu(ZalohovaciSluzba.TypZalohy.Kompletni, "UcetniKomplet_Zaloha");

    private void ProvestZalohu(ZalohovaciSluzba.TypZalohy typ, string predvolenyNazev)
    {
        string heslo = ZiskatHeslo();
        // Skipped when the password is empty or the confirmation box is disabled, which happens
        // while the password is shown in plain text; for example, "abc" against "abd" with the box
        // enabled shows the warning and writes nothing.
        if (!string.IsNullOrEmpty(heslo) && TxtHesloKontrola.IsEnabled && heslo != TxtHesloKontrola.Password)
        {
            MessageBox.Show("Zadaná hesla se neshodují. Zkontrolujte je prosím.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string slozkaZaloh;
        try
        {
            // Only IO, access and invalid-operation errors are caught here; any other exception
            // leaves the method uncaught.
            slozkaZaloh = Path.Combine(NastaveniProgramu.AktualniSlozkaDat, "zálohy");
            Directory.CreateDirectory(slozkaZaloh);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { MessageBox.Show("Složku záloh nelze vytvořit: " + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        bool bezpecnyExport = SifrovaniDatabazeSluzba.AktivniKlic != null;
        // .zip is chosen only when no key is active and no password was given; for example, no key
        // and password "x" gives .zal.
        string pripona = bezpecnyExport || !string.IsNullOrEmpty(heslo) ? ".zal" : ".zip";
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = bezpecnyExport ? "Šifrované zálohy Účetní (*.zal)|*.zal" : "Účetní zálohy (*.zip;*.zal)|*.zip;*.zal|Všechny soubory (*.*)|*.*",
            FileName = predvolenyNazev + "_" + DateTime.Now.ToString("dd.MM.yy", CultureInfo.InvariantCulture) + pripona,
            InitialDirectory = slozkaZaloh,
            AddExtension = true,
            DefaultExt = pripona,
            OverwritePrompt = true
        };
        if (sfd.ShowDialog() == true)
        {
            try
            {
                // A typed name can get past the filter, so with an active key any extension other
                // than .zal is rejected here before anything is written, and the catch below
                // reports it.
                if (bezpecnyExport && !string.Equals(Path.GetExtension(sfd.FileName), ".zal", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Šifrovaná agenda ukládá zálohy pouze ve formátu .zal.");
                ZalohovaciSluzba.VytvoritZalohu(sfd.FileName, typ, string.IsNullOrEmpty(heslo) ? null : heslo);
                // The message says "unencrypted" only when there is no key and no password,
                // matching the .zip case above.
                MessageBox.Show(!bezpecnyExport && string.IsNullOrEmpty(heslo) ? "Nezašifrovaná záloha byla úspěšně vytvořena." : "Zašifrovaná záloha byla úspěšně vytvořena.", "Hotovo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Chyba při vytváření zálohy: " + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Tells which of the two password controls holds the current value: the plain TextBox when
    /// true, the PasswordBox when false.
    /// </summary>
    private bool jeHesloViditelne = false;

    private void BtnOko_Click(object sender, RoutedEventArgs e)
    {
        jeHesloViditelne = !jeHesloViditelne;
        if (jeHesloViditelne)
        {
            // The flag is already flipped, so the TextChanged event this raises writes the same
            // text back into TxtHeslo, and PasswordChanged then does nothing.
            TxtHesloPlain.Text = TxtHeslo.Password;

            TxtHeslo.Visibility = Visibility.Collapsed;
            TxtHesloPlain.Visibility = Visibility.Visible;
            BtnOko.Content = "🔒 Skrýt";

            // The confirmation box is filled with the visible text and disabled, which makes
            // ProvestZalohu skip the match check while the password is shown.
            TxtHesloKontrola.Password = TxtHesloPlain.Text;
            TxtHesloKontrola.IsEnabled = false;
            TxtHesloKontrola.Opacity = 0.5;
        }
        else
        {
            // The flag is already false here, so the PasswordChanged event this raises copies the
            // same value back into the plain box, and TextChanged does nothing.
            TxtHeslo.Password = TxtHesloPlain.Text;

            TxtHesloPlain.Visibility = Visibility.Collapsed;
            TxtHeslo.Visibility = Visibility.Visible;
            BtnOko.Content = "👁️ Zobrazit";

            TxtHesloKontrola.IsEnabled = true;
            TxtHesloKontrola.Opacity = 1;
        }
    }

    private void TxtHeslo_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // The flag check lets only the currently used control push its value to the other, so the
        // two handlers never echo each other endlessly.
        if (!jeHesloViditelne)
        {
            TxtHesloPlain.Text = TxtHeslo.Password;
        }
    }

    private void TxtHesloPlain_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (jeHesloViditelne)
        {
            TxtHeslo.Password = TxtHesloPlain.Text;
        }
    }

    private string ZiskatHeslo()
    {
        return jeHesloViditelne ? TxtHesloPlain.Text : TxtHeslo.Password;
    }

    private void BtnZalohaSablony_Click(object sender, RoutedEventArgs e)
    {
        ProvestZalohu(ZalohovaciSluzba.TypZalohy.Sablony, "UcetniSablony_Zaloha");
    }

    private void BtnObnovitZalohu_Click(object sender, RoutedEventArgs e)
    {
        // Same key test as in ProvestZalohu, so restore accepts only .zal whenever backups are
        // encrypted.
        bool bezpecnyImport = SifrovaniDatabazeSluzba.AktivniKlic != null;
        var sfd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = bezpecnyImport ? "Šifrované zálohy Účetní (*.zal)|*.zal" : "Účetní zálohy (*.zip;*.zal)|*.zip;*.zal|Všechny soubory (*.*)|*.*"
        };
        if (sfd.ShowDialog() == true)
        {
            // A typed file name can bypass the .zal filter, so the extension is checked again
            // after the dialog.
            if (bezpecnyImport && !string.Equals(Path.GetExtension(sfd.FileName), ".zal", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("V šifrovaném režimu lze obnovit pouze zálohu .zal. Starší ZIP zálohy nejsou podporovány.", "Nepodporovaný formát zálohy", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var vysledek = MessageBox.Show(bezpecnyImport
                ? "Obnova použije šifrovanou zálohu .zal stejné účetní agendy. Staré soubory ZIP nejsou podporovány. Před obnovou existující databáze se vytvoří pojistná kopie. Pokračovat?"
                : "Obnova sloučí data z rozpoznaných JSON souborů zálohy: existující záznamy se stejným ID aktualizuje a ostatní ponechá. Platí pro částečné i kompletní zálohy; SQLite snapshot kompletní zálohy se při běžné obnově nepoužije. Používejte zálohu stejné účetní databáze. Nerozpoznané nebo poškozené archivy budou odmítnuty.\n\nPřed obnovou existující databáze se vytvoří pojistná kopie. Pokračovat?", "Potvrzení obnovy", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (vysledek == MessageBoxResult.Yes)
            {
                try
                {
                    // The password is read only after confirmation, and an empty one becomes null.
                    string heslo = ZiskatHeslo();
                    // The return value is the path of the safety copy made before restoring; null
                    // or empty means there was no existing database to copy.
                    string? pojistna = ZalohovaciSluzba.ObnovitZalohu(sfd.FileName, string.IsNullOrEmpty(heslo) ? null : heslo);
                    MessageBox.Show(string.IsNullOrEmpty(pojistna)
                        ? "Záloha byla úspěšně obnovena. Před obnovou nebyla k dispozici existující databáze k vytvoření pojistné kopie."
                        : "Záloha byla úspěšně obnovena. Pojistná kopie před obnovou:\n" + pojistna,
                        "Hotovo", MessageBoxButton.OK, MessageBoxImage.Information);
                    // DialogResult true signals a successful restore to the opener; any exception
                    // instead shows the error and keeps the dialog open.
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                { MessageBox.Show("Chyba při obnově zálohy (zkontrolujte správnost hesla):\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }
    }
}
