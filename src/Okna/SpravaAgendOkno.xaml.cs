/*
 * Lets the user manage the program's list of encrypted databases, either as a management dialog
 * or, in start mode, as a picker that opens one database. NacistSeznam reads the list and startup
 * options from NastaveniProgramu and wraps each record in a PolozkaAgendyVm row. It sorts the
 * rows, binds them to the grid and restores a selection. AktualizovatStavTlacitek then enables
 * each button from that row's flags. Each action calls a SpravaAgendSluzba or NastaveniProgramu
 * method and reloads the list. Actions that pick a database fill VybranaAgenda and set
 * DialogResult, which closes the dialog for its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// Okno pro správu agend (šifrovaných databází). Umožňuje:
    ///  - vytvořit novou agendu (+ volba cvičné),
    ///  - připojit existující databázi (ověření pomocí IČO),
    ///  - nastavit výchozí agendu, kterou program otevře při startu,
    ///  - volitelně zobrazit tento dialog při spuštění,
    ///  - klonovat agendu do cvičné,
    ///  - kopírovat kompletní adresář z jiné agendy (s volbou doplňování prázdných polí),
    ///  - odebrat agendu ze seznamu programu.
    /// </summary>
    public partial class SpravaAgendOkno : Window
    {
        /// <summary>
        /// Start mode: relabels the dialog, hides the clone and copy buttons, and lets any existing
        /// row be opened.
        /// </summary>
        private readonly bool _rezimStartu;
        /// <summary>
        /// Path of the database open when the dialog was created; stays null in start mode, so no
        /// row is marked active there.
        /// </summary>
        private readonly string _aktualniCesta;
        /// <summary>
        /// Startup default path as last read by NacistSeznam; ChkZobrazitPriStartu_Click saves it
        /// back unchanged next to the checkbox value.
        /// </summary>
        private string _vychoziCesta;

        /// <summary>
        /// Vrací vybranou agendu, kterou chce uživatel otevřít jako aktuální.
        /// </summary>
        public ZaznamAgendy? VybranaAgenda { get; private set; }

        /// <summary>Příznak, že byla nově vytvořena agenda a má se ihned přepnout.</summary>
        public bool JeNovaAgenda { get; private set; }

        /// <summary>
        /// Příznak, že kopírováním adresáře z jiné agendy byla změněna
        /// aktuálně otevřená databáze.
        /// </summary>
        public bool ByloZmenenoAktualniDb { get; private set; }

        /// <summary>
        /// Replaced by a new list on every reload, so row flags are snapshots taken at load time.
        /// </summary>
        private List<PolozkaAgendyVm> _polozky = new();

        /// <summary>
        /// The text and visibility changes run after InitializeComponent, because the named
        /// controls exist only once the XAML is loaded.
        /// </summary>
        public SpravaAgendOkno(bool rezimStartu = false)
        {
            InitializeComponent();
            _rezimStartu = rezimStartu;
            // Read once, so switching databases elsewhere while this dialog is open does not move
            // the active marker.
            _aktualniCesta = rezimStartu ? null : OchranaDatabaze.AktivniCesta;

            if (_rezimStartu)
            {
                Title = "Výběr agendy při spuštění";
                TxtNadpis.Text = "🏢 Výběr agendy při spuštění programu";
                TxtPodnadpis.Text = "Vyberte databázi .dbs, kterou chcete otevřít. Volbu lze kdykoliv změnit v okně Správa agend.";
                BtnPrepnout.Content = "▶ Otevřít vybranou agendu";
                BtnZavrit.Content = "Ukončit";
                BtnKlonovatCvicnou.Visibility = Visibility.Collapsed;
                BtnKopirovatAdresar.Visibility = Visibility.Collapsed;
            }

            NacistSeznam();
        }

        /// <summary>
        /// Rebuilds every row and reselects vybratCestu if a row matches it. Otherwise it falls
        /// back to the default row whose file exists, then the active row, then the first row.
        /// Every action that changes the list or the settings calls it.
        /// </summary>
        private void NacistSeznam(string vybratCestu = null)
        {
            // Reloading the checkbox here keeps it in step with the saved options after
            // BtnNastavitVychozi_Click writes them.
            var (vychoziCesta, zobrazit) = NastaveniProgramu.NacistStartovniVolbyAgend();
            _vychoziCesta = vychoziCesta;
            ChkZobrazitPriStartu.IsChecked = zobrazit;

            var seznam = NastaveniProgramu.NacistSeznamAgend();
            // Paths go through Path.GetFullPath and are compared ignoring case, so two spellings
            // of the same file still match. Sort example: active "Beta", default "Alfa", live
            // "Cézar", practice "Alfa cvičná" give Beta, Alfa, Cézar, Alfa cvičná, because
            // descending puts true first and ascending puts live (false) before practice.
            _polozky = seznam.Select(a => new PolozkaAgendyVm
            {
                Zaznam = a,
                JeAktivni = !string.IsNullOrWhiteSpace(_aktualniCesta) &&
                            string.Equals(Path.GetFullPath(_aktualniCesta), Path.GetFullPath(a.CestaKDatabazi), StringComparison.OrdinalIgnoreCase),
                JeVychozi = !string.IsNullOrWhiteSpace(_vychoziCesta) &&
                            string.Equals(Path.GetFullPath(_vychoziCesta), Path.GetFullPath(a.CestaKDatabazi), StringComparison.OrdinalIgnoreCase),
                SouborExistuje = File.Exists(Path.GetFullPath(a.CestaKDatabazi))
            })
            .OrderByDescending(p => p.JeAktivni)
            .ThenByDescending(p => p.JeVychozi)
            .ThenBy(p => p.Zaznam.JeCvicnaAgenda)
            .ThenBy(p => p.Nazev, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

            GridAgendy.ItemsSource = _polozky;

            // With no default row, the text says the last opened database is used at startup.
            var vychozi = _polozky.FirstOrDefault(p => p.JeVychozi);
            TxtVychoziAgendaInfo.Text = vychozi != null
                ? $"Výchozí (hlavní) agenda při startu: ⭐ {vychozi.Nazev} (IČO {vychozi.Ico})"
                : "Výchozí (hlavní) agenda při startu: naposledy otevřená";

            PolozkaAgendyVm vyber = null;
            if (!string.IsNullOrWhiteSpace(vybratCestu))
                vyber = _polozky.FirstOrDefault(p => string.Equals(p.CestaKDatabazi, Path.GetFullPath(vybratCestu), StringComparison.OrdinalIgnoreCase));
            // A default row whose file is missing is skipped here, so the initial selection is one
            // that can be opened; on an empty list vyber stays null and the buttons are disabled.
            if (vyber == null)
                vyber = _polozky.FirstOrDefault(p => p.JeVychozi && p.SouborExistuje)
                     ?? _polozky.FirstOrDefault(p => p.JeAktivni)
                     ?? _polozky.FirstOrDefault();

            GridAgendy.SelectedItem = vyber;
            AktualizovatStavTlacitek();
        }

        /// <summary>
        /// Null when nothing is selected or the grid is empty.
        /// </summary>
        private PolozkaAgendyVm VybranaPolozka => GridAgendy.SelectedItem as PolozkaAgendyVm;

        /// <summary>
        /// Recomputed on every selection change and reload, since each button depends on the
        /// selected row's file and active flags.
        /// </summary>
        private void AktualizovatStavTlacitek()
        {
            var p = VybranaPolozka;
            bool maPolozku = p != null;
            bool souborOk = p?.SouborExistuje ?? false;
            bool jeAktivni = p?.JeAktivni ?? false;

            // Outside start mode the already open database cannot be switched to again; in start
            // mode no row is active, so only a missing file blocks opening.
            BtnPrepnout.IsEnabled = maPolozku && souborOk && (_rezimStartu || !jeAktivni);
            BtnKlonovatCvicnou.IsEnabled = !_rezimStartu && maPolozku && souborOk;
            BtnKopirovatAdresar.IsEnabled = !_rezimStartu && maPolozku && souborOk && !jeAktivni;
            BtnNastavitVychozi.IsEnabled = maPolozku && souborOk;
            // Removal is allowed even when the file is missing, so stale entries can be cleared,
            // but never for the open database.
            BtnOdebrat.IsEnabled = maPolozku && !jeAktivni;
        }

        private void GridAgendy_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AktualizovatStavTlacitek();
        }

        /// <summary>
        /// Reuses the button's enabled state, so a double click obeys the same rules as the button.
        /// </summary>
        private void GridAgendy_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BtnPrepnout.IsEnabled) BtnPrepnout_Click(sender, e);
        }

        /// <summary>
        /// The file check is repeated because it may have vanished since the list was loaded; if
        /// so, the list is reloaded to show the missing state.
        /// </summary>
        private void BtnPrepnout_Click(object sender, RoutedEventArgs e)
        {
            var p = VybranaPolozka;
            if (p == null) return;

            if (!File.Exists(p.CestaKDatabazi))
            {
                MessageBox.Show(this, "Soubor vybrané databáze na disku neexistuje.", "Agenda nenalezena",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NacistSeznam();
                return;
            }

            // A record without an IČO asks for one and passes the updated record to
            // RegistrovatNeboAktualizovatAgendu, so the caller receives VybranaAgenda with its IČO
            // set.
            string ico = p.Zaznam.Ico;
            if (string.IsNullOrWhiteSpace(ico))
            {
                var dlg = new PristupDatabazeOkno(false) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                ico = dlg.Ico;
                p.Zaznam.Ico = ico;
                NastaveniProgramu.RegistrovatNeboAktualizovatAgendu(p.Zaznam);
            }

            // Setting DialogResult closes the modal dialog; the caller reads VybranaAgenda
            // afterwards.
            VybranaAgenda = p.Zaznam;
            DialogResult = true;
        }

        /// <summary>
        /// Resets the form each time it opens; IsReadOnly is cleared because an earlier practice
        /// check may have locked the IČO box.
        /// </summary>
        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            TxtNovyNazev.Text = string.Empty;
            TxtNoveIco.Text = string.Empty;
            TxtNoveIco.IsReadOnly = false;
            ChkNovaCvicna.IsChecked = false;
            PanelNovaAgenda.Visibility = Visibility.Visible;
            TxtNovyNazev.Focus();
        }

        /// <summary>
        /// Při zaškrtnutí "cvičná" automaticky nastaví pevné IČO cvičné agendy a pole "IČO" uzamkne.
        /// Po odškrtnutí se IČO vyčistí zpět k ručnímu zadání.
        /// </summary>
        private void ChkNovaCvicna_Changed(object sender, RoutedEventArgs e)
        {
            if (ChkNovaCvicna.IsChecked == true)
            {
                TxtNoveIco.Text = SpravaAgendSluzba.CvicneIco;
                TxtNoveIco.IsReadOnly = true;
            }
            else
            {
                // Clears only the fixed practice value, so leaving the box empty is what the user
                // sees after unchecking.
                if (TxtNoveIco.Text == SpravaAgendSluzba.CvicneIco) TxtNoveIco.Text = string.Empty;
                TxtNoveIco.IsReadOnly = false;
            }
        }

        private void BtnZrusitNovouAgendu_Click(object sender, RoutedEventArgs e)
        {
            PanelNovaAgenda.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Takes a name, a normalised IČO and a target file from the user, then creates the
        /// database through SpravaAgendSluzba.VytvoritNovouAgendu.
        /// </summary>
        private void BtnPotvrditNovouAgendu_Click(object sender, RoutedEventArgs e)
        {
            bool isCvicna = ChkNovaCvicna.IsChecked == true;
            string nazev = TxtNovyNazev.Text.Trim();
            // For a practice database the fixed IČO is used whatever the text box holds.
            string icoVstup = isCvicna ? SpravaAgendSluzba.CvicneIco : TxtNoveIco.Text.Trim();

            string ico;
            try
            {
                // NormalizovatIco signals bad input with ArgumentException, whose message is shown
                // before focus returns to the IČO box.
                ico = SifrovaniDatabazeSluzba.NormalizovatIco(icoVstup);
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(this, ex.Message, "Neplatné IČO", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtNoveIco.Focus();
                return;
            }

            // The suggested file name falls back to "agenda_" plus the normalised IČO; the raw,
            // possibly empty name is still what VytvoritNovouAgendu receives.
            string navrh = string.IsNullOrWhiteSpace(nazev) ? "agenda_" + ico : nazev;
            // Characters not allowed in file names become underscores, e.g. "Firma: A/B" becomes
            // "Firma_ A_B".
            string navrhSoubor = string.Concat(navrh.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            // The check is ordinal and ignores only case, so a name with diacritics such as
            // "Cvičná firma" still gets the suffix: "Cvičná firma_cvicna".
            if (isCvicna && !navrhSoubor.Contains("cvicna", StringComparison.OrdinalIgnoreCase))
                navrhSoubor += "_cvicna";

            // The folder defaults to that of the current database; GetDirectoryName returns null
            // for a null or root path, and then Documents is used.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Uložit novou databázi agendy (.dbs)",
                Filter = "Šifrovaná databáze Účetní (*.dbs)|*.dbs",
                DefaultExt = ".dbs",
                AddExtension = true,
                OverwritePrompt = false,
                FileName = navrhSoubor + ".dbs",
                InitialDirectory = Path.GetDirectoryName(NastaveniProgramu.AktualniCestaKDatabazi)
                                   ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // The wait cursor is reset in finally, so a failed creation does not leave it
                // stuck.
                Mouse.OverrideCursor = Cursors.Wait;
                var novaAgenda = SpravaAgendSluzba.VytvoritNovouAgendu(nazev, ico, dlg.FileName, isCvicna);

                PanelNovaAgenda.Visibility = Visibility.Collapsed;
                // Reloading with the new path selects the created row.
                NacistSeznam(novaAgenda.CestaKDatabazi);

                var odpoved = MessageBox.Show(this,
                    $"Nová agenda „{novaAgenda.Nazev}“ (IČO {novaAgenda.Ico}) byla úspěšně vytvořena.\n\n" +
                    $"Soubor: {novaAgenda.CestaKDatabazi}\n\nChcete se na ni ihned přepnout?",
                    "Nová agenda vytvořena", MessageBoxButton.YesNo, MessageBoxImage.Information);
                // JeNovaAgenda tells the caller the selected database was just created.
                if (odpoved == MessageBoxResult.Yes)
                {
                    VybranaAgenda = novaAgenda;
                    JeNovaAgenda = true;
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Novou agendu se nepodařilo vytvořit:\n\n" + ex.Message, "Chyba vytvoření agendy",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Both the file and the IČO must be given; cancelling either dialog leaves the list
        /// untouched. Errors from the check or unlock are shown rather than thrown.
        /// </summary>
        private void BtnPripojit_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Připojit existující šifrovanou databázi (.dbs)",
                Filter = "Šifrovaná databáze Účetní (*.dbs)|*.dbs",
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;

            var icoDlg = new PristupDatabazeOkno(false) { Owner = this };
            if (icoDlg.ShowDialog() != true) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The returned record's path is used for reselection and the message, so the row
                // shown is the one that was registered.
                var zaznam = SpravaAgendSluzba.PripojitExistujiciAgendu(dlg.FileName, icoDlg.Ico);
                NacistSeznam(zaznam.CestaKDatabazi);
                NastaveniProgramu.UpozornitNaCloud(this, zaznam.CestaKDatabazi);
                MessageBox.Show(this, $"Agenda „{zaznam.Nazev}“ (IČO {zaznam.Ico}) byla ověřena a přidána do seznamu agend.",
                    "Agenda připojena", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Databázi se nepodařilo připojit nebo odemknout zadaným IČO:\n\n" + ex.Message, "Chyba připojení agendy",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Copies the selected database into a practice database chosen by the user and offers to
        /// switch to it.
        /// </summary>
        private void BtnKlonovatCvicnou_Click(object sender, RoutedEventArgs e)
        {
            var p = VybranaPolozka;
            if (p == null || !p.SouborExistuje) return;

            // An IČO asked for here is used only for this clone and is not written back to the
            // record.
            string ico = p.Zaznam.Ico;
            if (string.IsNullOrWhiteSpace(ico))
            {
                var dlg = new PristupDatabazeOkno(false) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                ico = dlg.Ico;
            }

            // Suggests the source's own folder and name with "_cvicna", e.g. firma.dbs becomes
            // firma_cvicna.dbs.
            string nazevSouboru = Path.GetFileNameWithoutExtension(p.CestaKDatabazi);
            var saveDlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Uložit klonovanou cvičnou agendu (.dbs)",
                Filter = "Šifrovaná databáze Účetní (*.dbs)|*.dbs",
                DefaultExt = ".dbs",
                AddExtension = true,
                OverwritePrompt = false,
                FileName = nazevSouboru + "_cvicna.dbs",
                InitialDirectory = Path.GetDirectoryName(p.CestaKDatabazi)
                                   ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (saveDlg.ShowDialog(this) != true) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The source file, its IČO and the new path go to the service; the practice IČO is
                // applied to the copy there, as the message below states.
                var klon = SpravaAgendSluzba.NaklonovatDoCvicneAgendy(p.CestaKDatabazi, ico, saveDlg.FileName, p.Nazev, true);

                NacistSeznam(klon.CestaKDatabazi);

                var odpoved = MessageBox.Show(this,
                    $"Cvičná agenda „{klon.Nazev}“ byla vytvořena.\n\n" +
                    $"• IČO je trvale nastaveno na {SpravaAgendSluzba.CvicneIco} (nelze změnit).\n" +
                    $"• Databáze je samostatně zašifrovaná a neovlivní ostrá data.\n" +
                    $"• Soubor: {klon.CestaKDatabazi}\n\nChcete se do cvičné agendy ihned přepnout?",
                    "Cvičná agenda vytvořena", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (odpoved == MessageBoxResult.Yes)
                {
                    VybranaAgenda = klon;
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Naklonování do cvičné agendy se nezdařilo:\n\n" + ex.Message, "Chyba klonování",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The active database is excluded because it is the target of the copy.
        /// </summary>
        private void BtnKopirovatAdresar_Click(object sender, RoutedEventArgs e)
        {
            var p = VybranaPolozka;
            if (p == null || !p.SouborExistuje || p.JeAktivni) return;

            // The callback records that the open database changed, so the caller can tell after
            // the dialog closes.
            SpustitKopiiAdresareZAgendy(this, p.Zaznam, () => ByloZmenenoAktualniDb = true);
        }

        /// <summary>
        /// Zeptá se na IČO zdrojové agendy (je-li v záznamu prázdné) a volbu doplňování,
        /// pak zavolá <see cref="SpravaAgendSluzba.KopirovatAdresarZAgendy"/>. Pokud byly
        /// kontakty přidány nebo doplněny, volá <paramref name="poZmene"/>.
        /// </summary>
        public static bool SpustitKopiiAdresareZAgendy(Window vlastnik, ZaznamAgendy zdroj, Action poZmene = null)
        {
            // Static, so other windows can start the same copy with their own owner. If the source
            // record has no IČO, the user must enter one.
            string ico = zdroj.Ico;
            if (string.IsNullOrWhiteSpace(ico))
            {
                var dlg = new PristupDatabazeOkno(false) { Owner = vlastnik };
                if (dlg.ShowDialog() != true) return false;
                ico = dlg.Ico;
            }

            // Yes fills empty fields of existing contacts, No skips them, and Cancel stops before
            // any database is touched.
            var volba = MessageBox.Show(vlastnik,
                $"Zkopírovat kontakty z agendy „{zdroj.Nazev}“ (IČO {ico}) do aktuálně otevřené agendy?\n\n" +
                "• Nové kontakty budou přidány (deduplikace podle IČO a následně podle názvu).\n" +
                "• Klikněte na ANO, pokud chcete u již existujících kontaktů doplnit chybějící prázdná pole (e-mail, účet, adresu…).\n" +
                "• Klikněte na NE, pokud chcete existující kontakty beze změny přeskočit.\n" +
                "• Klikněte na STORNO pro zrušení.",
                "Kopírování adresáře mezi agendami", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (volba == MessageBoxResult.Cancel) return false;
            bool doplnovat = volba == MessageBoxResult.Yes;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The target is a new UcetniDatabaze instance, disposed when the method returns on
                // any path.
                using var novaDb = new Účetní.Databaze.UcetniDatabaze();
                var vysledek = SpravaAgendSluzba.KopirovatAdresarZAgendy(zdroj.CestaKDatabazi, ico, novaDb, doplnovat);
                // The callback runs only when something was added or filled, before the summary is
                // shown; the return value uses the same test.
                if (vysledek.Pridano > 0 || vysledek.Doplneno > 0)
                    poZmene?.Invoke();
                MessageBox.Show(vlastnik,
                    $"Kopírování adresáře z agendy „{zdroj.Nazev}“ bylo dokončeno:\n\n" +
                    $"• Přidáno nových kontaktů: {vysledek.Pridano}\n" +
                    $"• Doplněno existujících kontaktů: {vysledek.Doplneno}\n" +
                    $"• Přeskočeno (již existují): {vysledek.Preskoceno}",
                    "Kopírování adresáře", MessageBoxButton.OK, MessageBoxImage.Information);
                return vysledek.Pridano > 0 || vysledek.Doplneno > 0;
            }
            catch (ZapisZakazanLicenciException ex)
            {
                // Licence nepovoluje zápis do cílové databáze.
                if (!ZapisZakazanLicenciDialog.Zpracovat(vlastnik, ex))
                    MessageBox.Show(vlastnik, ex.Message, "Režim pouze pro čtení",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                // ZapisZakazanLicenciDialog.Zpracovat returns false when it did not handle the
                // exception; a plain message is shown then. Both paths report no change.
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(vlastnik, "Kopírování adresáře selhalo:\n\n" + ex.Message, "Chyba kopírování adresáře",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Toggles the default: clicking the current default passes null, so startup falls back to
        /// the last opened database. The show-at-start choice is kept from the checkbox.
        /// </summary>
        private void BtnNastavitVychozi_Click(object sender, RoutedEventArgs e)
        {
            var p = VybranaPolozka;
            if (p == null) return;

            NastaveniProgramu.NastavitStartovniVolbyAgend(
                p.JeVychozi ? null : p.CestaKDatabazi,
                ChkZobrazitPriStartu.IsChecked == true);

            NacistSeznam(p.CestaKDatabazi);
        }

        /// <summary>
        /// Click fires only on user action, so setting IsChecked in NacistSeznam does not save
        /// anything.
        /// </summary>
        private void ChkZobrazitPriStartu_Click(object sender, RoutedEventArgs e)
        {
            // The stored default path is passed back as it is, so only the show-at-start flag
            // changes.
            NastaveniProgramu.NastavitStartovniVolbyAgend(_vychoziCesta,
                ChkZobrazitPriStartu.IsChecked == true);
        }

        /// <summary>
        /// Removes only the list entry; the confirmation text tells the user the file stays on
        /// disk.
        /// </summary>
        private void BtnOdebrat_Click(object sender, RoutedEventArgs e)
        {
            var p = VybranaPolozka;
            if (p == null || p.JeAktivni) return;

            var odpoved = MessageBox.Show(this,
                $"Odebrat agendu „{p.Nazev}“ ze seznamu programu?\n\n" +
                $"Soubor databáze na disku ({p.CestaKDatabazi}) zůstane zachován a můžete jej kdykoliv znovu připojit.",
                "Odebrat ze seznamu", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (odpoved != MessageBoxResult.Yes) return;

            // Reloaded without a path, so selection falls back to the default, active or first
            // row.
            NastaveniProgramu.OdebratAgenduZeSeznamu(p.CestaKDatabazi);
            NacistSeznam();
        }

        /// <summary>
        /// Also the cancel action via IsCancel; in start mode the button reads "Ukončit", and the
        /// caller sees DialogResult false.
        /// </summary>
        private void BtnZavrit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// One grid row. Its flags are fixed when built, and the other properties are derived from
        /// them and from the record for the XAML bindings.
        /// </summary>
        private sealed class PolozkaAgendyVm
        {
            public required ZaznamAgendy Zaznam { get; init; }
            /// <summary>
            /// Records without a name show the file name without its extension, e.g.
            /// C:\Data\firma.dbs shows as "firma".
            /// </summary>
            public string Nazev => string.IsNullOrWhiteSpace(Zaznam.Nazev)
                ? Path.GetFileNameWithoutExtension(Zaznam.CestaKDatabazi)
                : Zaznam.Nazev;
            public string Ico => Zaznam.Ico;
            public string CestaKDatabazi => Zaznam.CestaKDatabazi;
            public bool JeAktivni { get; init; }
            public bool JeVychozi { get; init; }
            public bool SouborExistuje { get; init; }

            public string VychoziZnak => JeVychozi ? "⭐" : string.Empty;
            public string TypPopis => Zaznam.JeCvicnaAgenda ? "⚠\uFE0F CVIČNÁ" : "Ostrá";
            public Brush TypBarva => Zaznam.JeCvicnaAgenda
                ? new SolidColorBrush(Color.FromRgb(194, 65, 12))
                : new SolidColorBrush(Color.FromRgb(15, 118, 110));
            /// <summary>
            /// A missing file takes precedence, so an active database whose file has vanished shows
            /// as missing.
            /// </summary>
            public string StavPopis => !SouborExistuje ? "Soubor chybí" : (JeAktivni ? "● Aktivní" : "Dostupná");
            public Brush StavBarva => !SouborExistuje
                ? new SolidColorBrush(Color.FromRgb(185, 28, 28))
                : (JeAktivni ? new SolidColorBrush(Color.FromRgb(22, 163, 74)) : new SolidColorBrush(Color.FromRgb(71, 85, 105)));
            public System.Windows.FontWeight StavTlousta => JeAktivni ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        }
    }
}
