/*
 * Shows the address book as a category tree and a contact grid, and runs contact and category
 * changes against the database. Every change opens a short-lived UcetniDatabaze, calls a service
 * or saves directly, then starts NacistAdresarAsync, which reloads all contacts and their document
 * links. FiltrovatTabulku then rebuilds both the tree and the grid from that data. Two fields
 * drive what is shown: the search text and _vybranaSkupina, the tag of the selected tree node.
 * Checkbox marks for bulk move and delete live on the loaded Kontakt objects and survive reloads
 * by Id. In selection mode the window returns the chosen contact through VybranyKontakt instead of
 * editing it.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class AdresarOkno : Window
    {
        /// <summary>
        /// Set only in BtnVybrat_Click, just before DialogResult closes the window, so a caller
        /// reads it after ShowDialog returns true.
        /// </summary>
        public Kontakt? VybranyKontakt { get; private set; }
        /// <summary>
        /// All contacts from the last load, in name order. The JeVybrany bulk marks are kept on
        /// these objects, including contacts hidden by the current filter.
        /// </summary>
        private List<Kontakt> _vsechnyKontakty = new List<Kontakt>();
        /// <summary>
        /// The subset that passes both the text and the category filter. It is the grid's
        /// ItemsSource, and the header checkbox acts on it.
        /// </summary>
        private List<Kontakt> _zobrazeneKontakty = new List<Kontakt>();
        /// <summary>
        /// Custom category names from the last load. They appear as children of the "Ostatní" tree
        /// node and after the system categories in the bulk-move combo.
        /// </summary>
        private List<string> _vlastniKategorie = new List<string>();
        /// <summary>
        /// In selection mode the checkbox column and bulk panel are hidden, the "Vybrat" button is
        /// shown, and Enter or double-click picks a contact instead of editing it.
        /// </summary>
        private readonly bool _rezimVyberu;
        /// <summary>
        /// Tag of the selected tree node. "Vše" applies no category filter. It is matched to tree
        /// nodes case-insensitively in VytvoritUzelKategorie.
        /// </summary>
        private string _vybranaSkupina = "Vše";
        /// <summary>
        /// True while ObnovitStromKategorii clears and refills the tree. Clearing the items and
        /// setting IsSelected on the new nodes raise SelectedItemChanged, and the handler ignores
        /// those events while this is set.
        /// </summary>
        private bool _aktualizujiStrom;

        /// <summary>
        /// A blank or whitespace vychoziSkupina keeps "Vše". Data is loaded only once the window's
        /// Loaded event fires, through the same reload used after every change.
        /// </summary>
        public AdresarOkno(bool rezimVyberu = false, string? vychoziSkupina = null)
        {
            InitializeComponent();
            _rezimVyberu = rezimVyberu;
            if (!string.IsNullOrWhiteSpace(vychoziSkupina))
            {
                _vybranaSkupina = vychoziSkupina;
            }

            PanelVyberu.Visibility = rezimVyberu ? Visibility.Visible : Visibility.Collapsed;
            if (rezimVyberu)
            {
                ColVyber.Visibility = Visibility.Collapsed;
            }

            Loaded += async (_, _) => { await NacistAdresarAsync(); };
        }

        /// <summary>
        /// Reloads contacts, links and custom categories, then refreshes the combo, tree and grid.
        /// The database work runs inside NacitaciOkno.NacistAsync with its own context, which is
        /// disposed before the results come back as a tuple. Callers start it without awaiting, so
        /// it finishes after the handler that started it has returned.
        /// </summary>
        private async Task NacistAdresarAsync()
        {
            // The loaded Kontakt objects are new instances, so the marks are taken by Id first and
            // reapplied afterwards. For example, if contacts 3 and 7 were checked, the reloaded 3
            // and 7 are checked again. A checked contact that no longer exists simply drops out.
            // Callers that must not keep the marks clear them before calling.
            var vybraneIds = _vsechnyKontakty.Where(k => k.JeVybrany).Select(k => k.Id).ToHashSet();

            var data = await NacitaciOkno.NacistAsync(this, "Načítám adresář kontaktů…", () =>
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();

                var kontakty = db.Adresar.OrderBy(k => k.Nazev).ToList();
                // Links are fetched once for all contacts and looked up per contact by Id. A
                // contact with no entry, or with an empty list, keeps the flag values it was
                // loaded with.
                var vazby = VazbyKontaktuSluzba.ZjistitVsechny(db);
                foreach (var kontakt in kontakty)
                {
                    if (vazby.TryGetValue(kontakt.Id, out var vazbyKontaktu) && vazbyKontaktu.Count > 0)
                    {
                        kontakt.MaVazbyNaDoklady = true;
                        kontakt.PopisVazebNaDoklady = VazbyKontaktuSluzba.VytvoritPopis(vazbyKontaktu);
                    }
                }
                var kategorie = KategorieKontaktuSluzba.NacistVlastniKategorie(db);
                return (kontakty, kategorie);
            });

            _vsechnyKontakty = data.kontakty;
            foreach (var kontakt in _vsechnyKontakty)
            {
                if (vybraneIds.Contains(kontakt.Id)) kontakt.JeVybrany = true;
            }
            _vlastniKategorie = data.kategorie;
            NaplnitComboHromadnychKategorii();
            FiltrovatTabulku();
        }

        /// <summary>
        /// Fills the bulk-move target list with the system categories followed by the custom ones.
        /// The earlier choice is kept if it is still offered; otherwise "Ostatní" is chosen. For
        /// example, after the custom category "Paušální" is deleted, the combo falls back to
        /// "Ostatní".
        /// </summary>
        private void NaplnitComboHromadnychKategorii()
        {
            var puvodni = CmbHromadnaKategorie.SelectedItem as string;
            var nabidka = new List<string>(KategorieKontaktuSluzba.SystemoveKategorie);
            nabidka.AddRange(_vlastniKategorie);
            CmbHromadnaKategorie.ItemsSource = nabidka;
            CmbHromadnaKategorie.SelectedItem = puvodni != null && nabidka.Contains(puvodni)
                ? puvodni
                : "Ostatní";
        }

        /// <summary>
        /// Filters in two stages. The search text narrows the full list, and that narrowed list
        /// feeds both the tree counts and the category filter for the grid. Example: the search
        /// matches 5 contacts, 2 of them suppliers. The tree shows "Vše (5)" and "Dodavatelé (2)",
        /// and with "Dodavatelé" selected the grid shows 2 of the total.
        /// </summary>
        private void FiltrovatTabulku()
        {
            string hledanyText = TxtHledat.Text.Trim();
            var podleTextu = string.IsNullOrEmpty(hledanyText)
                ? _vsechnyKontakty
                : _vsechnyKontakty.Where(k => VyhledavaniKontaktu.Odpovida(k, hledanyText)).ToList();

            ObnovitStromKategorii(podleTextu);
            // The clear-filter button appears when either filter is active: non-empty search text,
            // or any category other than "Vše".
            BtnVymazatFiltr.Visibility = (!string.IsNullOrEmpty(hledanyText) || _vybranaSkupina != "Vše")
                ? Visibility.Visible
                : Visibility.Collapsed;

            _zobrazeneKontakty = podleTextu.Where(k => VyhledavaniKontaktu.OdpovidaSkupine(k, _vybranaSkupina)).ToList();
            // A new list object is assigned on every pass, and that reassignment is what makes the
            // grid show the new rows.
            TabulkaAdresar.ItemsSource = _zobrazeneKontakty;
            AktualizovatStavHromadnehoVyberu();

            // Counts linked contacts among the shown rows only. The record count shows shown rows
            // against all loaded contacts.
            int poctySVazbami = _zobrazeneKontakty.Count(k => k.MaVazbyNaDoklady);
            TxtStav.Text = $"Zobrazeno záznamů: {_zobrazeneKontakty.Count} / {_vsechnyKontakty.Count} | Provázáno s doklady: {poctySVazbami} | Kategorie: {_vybranaSkupina}";
        }

        /// <summary>
        /// Rebuilds the whole tree with counts taken from the text-filtered contacts. The node
        /// whose tag equals _vybranaSkupina comes back selected, and the guard flag keeps those
        /// rebuild events from re-entering filtering.
        /// </summary>
        private void ObnovitStromKategorii(List<Kontakt> podleTextu)
        {
            _aktualizujiStrom = true;
            try
            {
                // Remembers whether the "Ostatní" node was expanded before it is discarded. On the
                // first build the tree is empty, so the lookup finds nothing and the default is
                // expanded.
                var kategorie = StromKategorii.Items.OfType<TreeViewItem>()
                    .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), "Ostatní", StringComparison.OrdinalIgnoreCase))?.IsExpanded ?? true;

                StromKategorii.Items.Clear();
                StromKategorii.Items.Add(VytvoritUzelKategorie("Vše", "Vše", podleTextu.Count, tucne: true));
                StromKategorii.Items.Add(VytvoritUzelKategorie("Odběratelé", "Odběratelé",
                    podleTextu.Count(k => VyhledavaniKontaktu.OdpovidaSkupine(k, "Odběratelé")), tucne: true));
                StromKategorii.Items.Add(VytvoritUzelKategorie("Dodavatelé", "Dodavatelé",
                    podleTextu.Count(k => VyhledavaniKontaktu.OdpovidaSkupine(k, "Dodavatelé")), tucne: true));

                int pocetOstatnich = podleTextu.Count(k => VyhledavaniKontaktu.OdpovidaSkupine(k, "Ostatní"));
                var uzelOstatni = VytvoritUzelKategorie("Ostatní", "Ostatní", pocetOstatnich, tucne: true);

                // Each custom category becomes a child of "Ostatní" with its own count from the
                // same text-filtered list.
                foreach (var vlastni in _vlastniKategorie)
                {
                    int pocetVlastni = podleTextu.Count(k => VyhledavaniKontaktu.OdpovidaSkupine(k, vlastni));
                    var uzelVlastni = VytvoritUzelKategorie(vlastni, vlastni, pocetVlastni);
                    uzelOstatni.Items.Add(uzelVlastni);
                }

                // "Ostatní" is also expanded when the selected category is a custom one, so its
                // selected child node is visible.
                uzelOstatni.IsExpanded = kategorie || _vlastniKategorie.Any(v =>
                    string.Equals(v, _vybranaSkupina, StringComparison.OrdinalIgnoreCase));
                StromKategorii.Items.Add(uzelOstatni);

                // Repeated here because the selected category can change without a tree click, for
                // example after a category is created or deleted.
                BtnSmazatKategorii.IsEnabled = !KategorieKontaktuSluzba.JeSystemova(_vybranaSkupina);
            }
            finally
            {
                // Runs even if building a node throws, so tree clicks are never ignored
                // afterwards.
                _aktualizujiStrom = false;
            }
        }

        /// <summary>
        /// Only user-driven selections get here. The filtering called below rebuilds the tree
        /// itself, and its own selection events stop at the flag check.
        /// </summary>
        private void StromKategorii_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_aktualizujiStrom) return;

            if (StromKategorii.SelectedItem is TreeViewItem vybrany && vybrany.Tag is string tag)
            {
                _vybranaSkupina = tag;
                BtnSmazatKategorii.IsEnabled = !KategorieKontaktuSluzba.JeSystemova(_vybranaSkupina);
                FiltrovatTabulku();
            }
        }

        /// <summary>
        /// Does nothing when the dialog is cancelled or the name is blank. The name returned by
        /// PridatKategorii becomes the selected category, so after the reload its new node is
        /// selected. When ZapisZakazanLicenciDialog.Zpracovat returns true it has dealt with the
        /// exception, and no second message is shown.
        /// </summary>
        private void BtnNovaKategorie_Click(object sender, RoutedEventArgs e)
        {
            var nazev = ZadatNazevKategorie();
            if (string.IsNullOrWhiteSpace(nazev)) return;

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                string normalizovany = KategorieKontaktuSluzba.PridatKategorii(db, nazev);
                _vybranaSkupina = normalizovany;
                _ = NacistAdresarAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, ex.Message, "Nová kategorie", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnSmazatKategorii_Click(object sender, RoutedEventArgs e)
        {
            // This check also covers paths where the button's enabled state does not apply.
            if (KategorieKontaktuSluzba.JeSystemova(_vybranaSkupina))
            {
                MessageBox.Show(this, "Systémovou kategorii nelze smazat.", "Smazat kategorii", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string nazevKategorie = _vybranaSkupina;
            // This count comes from the loaded contacts and is used only in the confirmation text.
            // The message after deletion uses the number returned by the service.
            int pocetKontaktu = _vsechnyKontakty.Count(k => VyhledavaniKontaktu.OdpovidaSkupine(k, nazevKategorie));

            string zprava = $"Opravdu chcete smazat vlastní kategorii „{nazevKategorie}“?\n\n" +
                (pocetKontaktu > 0
                    ? $"Všechny přiřazené kontakty ({pocetKontaktu}) se automaticky a bezpečně přeřadí do kategorie „Ostatní“."
                    : "V této kategorii momentálně nejsou žádné kontakty.");

            if (MessageBox.Show(this, zprava, "Smazat vlastní kategorii", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                // The service returns how many contacts it reassigned. Selection then moves to
                // "Ostatní", where those contacts now appear.
                int presunuto = KategorieKontaktuSluzba.SmazatVlastniKategorii(db, nazevKategorie);
                _vybranaSkupina = "Ostatní";
                _ = NacistAdresarAsync();
                if (presunuto > 0)
                {
                    MessageBox.Show(this, $"Kategorie „{nazevKategorie}“ byla smazána a {presunuto} kontaktů bylo přeřazeno do kategorie „Ostatní“.", "Kategorie smazána", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Kategorii se nepodařilo smazat:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a small modal input window in code with a label, a text box and two buttons.
        /// Returns the trimmed text when "Vytvořit" is clicked, and null on cancel or close.
        /// </summary>
        private string? ZadatNazevKategorie()
        {
            var dlg = new Window
            {
                Title = "Nová vlastní kategorie kontaktů",
                Width = 380,
                Height = 165,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = this
            };

            var grid = new Grid { Margin = new Thickness(14) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock { Text = "Název nové kategorie (např. Paušální):", Margin = new Thickness(0,0,0,6) };
            var txt = new TextBox { Padding = new Thickness(5), Margin = new Thickness(0,0,0,12) };

            var pnl = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault lets Enter trigger this button. The cancel button's IsCancel lets Esc
            // close the dialog with a false result.
            var btnOk = new Button { Content = "Vytvořit", Width = 85, Padding = new Thickness(0, 5, 0, 5), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var btnCancel = new Button { Content = "Zrušit", Width = 80, Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
            btnOk.Click += (_, _) => { dlg.DialogResult = true; };
            pnl.Children.Add(btnOk); pnl.Children.Add(btnCancel);

            Grid.SetRow(label, 0);
            Grid.SetRow(txt, 1);
            Grid.SetRow(pnl, 2);

            grid.Children.Add(label);
            grid.Children.Add(txt);
            grid.Children.Add(pnl);
            dlg.Content = grid;

            // Focus is set after loading so the user can type at once.
            dlg.Loaded += (_, _) => txt.Focus();
            return dlg.ShowDialog() == true ? txt.Text.Trim() : null;
        }

        /// <summary>
        /// Applies the header checkbox state only to the rows now shown. Contacts hidden by the
        /// filter keep their marks.
        /// </summary>
        private void ChkVybratVse_Click(object sender, RoutedEventArgs e)
        {
            bool stav = ChkVybratVse.IsChecked == true;
            foreach (var kontakt in _zobrazeneKontakty)
            {
                kontakt.JeVybrany = stav;
            }
            AktualizovatStavHromadnehoVyberu();
        }

        private void ChkRadekVyber_Click(object sender, RoutedEventArgs e)
        {
            AktualizovatStavHromadnehoVyberu();
        }

        /// <summary>
        /// The count covers every checked contact, hidden ones too, while the header checkbox
        /// reflects only the shown rows. Example: 10 rows shown with 4 checked, and 2 more checked
        /// but filtered out, gives "Vybráno kontaktů: 6" and an indeterminate (null) header box.
        /// With no rows shown, the header box is unchecked.
        /// </summary>
        private void AktualizovatStavHromadnehoVyberu()
        {
            // In selection mode the bulk panel stays hidden whatever is marked.
            if (_rezimVyberu)
            {
                PanelHromadnychAkci.Visibility = Visibility.Collapsed;
                return;
            }

            int pocet = _vsechnyKontakty.Count(k => k.JeVybrany);
            PanelHromadnychAkci.Visibility = pocet > 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtVybranoHromadne.Text = $"Vybráno kontaktů: {pocet}";
            if (_zobrazeneKontakty.Count == 0)
            {
                ChkVybratVse.IsChecked = false;
                return;
            }

            if (_zobrazeneKontakty.All(k => k.JeVybrany))
            {
                ChkVybratVse.IsChecked = true;
            }
            else if (_zobrazeneKontakty.Any(k => k.JeVybrany))
            {
                ChkVybratVse.IsChecked = null;
            }
            else
            {
                ChkVybratVse.IsChecked = false;
            }
        }

        /// <summary>
        /// Clears marks on all contacts, not only the shown ones.
        /// </summary>
        private void BtnZrusitVyberHromadne_Click(object sender, RoutedEventArgs e)
        {
            foreach (var kontakt in _vsechnyKontakty)
            {
                kontakt.JeVybrany = false;
            }
            AktualizovatStavHromadnehoVyberu();
        }

        private void BtnHromadnePresunout_Click(object sender, RoutedEventArgs e)
        {
            // Takes every checked contact, including those hidden by the current filter.
            var idKontaktu = _vsechnyKontakty.Where(k => k.JeVybrany).Select(k => k.Id).ToList();
            if (idKontaktu.Count == 0) return;

            string? cilovaKategorie = CmbHromadnaKategorie.SelectedItem as string;
            if (cilovaKategorie == null || string.IsNullOrWhiteSpace(cilovaKategorie))
            {
                MessageBox.Show(this, "Vyberte cílovou kategorii.", "Hromadný přesun", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                int pocetPresunutych = KategorieKontaktuSluzba.HromadnePresunoutDoKategorie(db, idKontaktu, cilovaKategorie);
                // Marks are cleared before the reload starts. Otherwise the reload would read them
                // by Id and check the moved contacts again.
                foreach (var k in _vsechnyKontakty) k.JeVybrany = false;
                _ = NacistAdresarAsync();
                MessageBox.Show(this, $"Do kategorie „{cilovaKategorie}“ bylo přesunuto {pocetPresunutych} kontaktů.", "Hromadný přesun", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Kontakty se nepodařilo přesunout:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The lock count in the confirmation comes from link flags of the last load. The service
        /// decides which contacts are actually deleted and reports the rest with a reason.
        /// </summary>
        private void BtnHromadneSmazat_Click(object sender, RoutedEventArgs e)
        {
            var oznacene = _vsechnyKontakty.Where(k => k.JeVybrany).ToList();
            if (oznacene.Count == 0) return;

            int poctySVazbami = oznacene.Count(k => k.MaVazbyNaDoklady);
            string zprava = $"Opravdu chcete smazat označené kontakty ({oznacene.Count})?";
            if (poctySVazbami > 0)
            {
                zprava += $"\n\nPoznámka: {poctySVazbami} označených kontaktů je navázáno na účetní doklady (🔒) – ty zůstanou chráněny a nesmažou se.";
            }

            if (MessageBox.Show(this, zprava, "Hromadné smazání kontaktů", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                var vysledek = KategorieKontaktuSluzba.HromadneSmazatKontakty(db, oznacene.Select(k => k.Id));

                // Cleared before the reload for the same reason as in the bulk move: the reload
                // restores any marks it finds.
                foreach (var k in _vsechnyKontakty) k.JeVybrany = false;
                _ = NacistAdresarAsync();

                string vysledkovaZprava = $"Smazáno kontaktů: {vysledek.Smazano}.";
                if (vysledek.Nesmazano.Count > 0)
                {
                    // Lists at most 12 kept contacts. Example: 15 kept gives 12 lines plus "… a
                    // dalších 3 kontaktů".
                    var nesmazaneNazvy = vysledek.Nesmazano.Take(12).Select(x => $"• {x.Nazev} ({x.Duvod})");
                    vysledkovaZprava += $"\n\nNásledující kontakty ({vysledek.Nesmazano.Count}) nebyly smazány, protože jsou provázány s doklady:\n" + string.Join("\n", nesmazaneNazvy);
                    if (vysledek.Nesmazano.Count > 12)
                    {
                        vysledkovaZprava += $"\n… a dalších {vysledek.Nesmazano.Count - 12} kontaktů.";
                    }
                }

                MessageBox.Show(this, vysledkovaZprava, "Výsledek hromadného mazání", MessageBoxButton.OK, vysledek.Nesmazano.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Hromadné smazání selhalo:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The category is reset before the text. Clearing non-empty text raises TextChanged, whose
        /// filtering then already uses "Vše". The explicit call covers the case where the text was
        /// already empty and no event fires.
        /// </summary>
        private void BtnVymazatFiltr_Click(object sender, RoutedEventArgs e)
        {
            _vybranaSkupina = "Vše";
            TxtHledat.Text = string.Empty;
            FiltrovatTabulku();
        }

        /// <summary>
        /// After the dialog is confirmed, the custom category is created first if the chosen one is
        /// not a system category, so the saved contact's category exists in the list. The contact
        /// is then added and saved.
        /// </summary>
        private void BtnNovy_Click(object sender, RoutedEventArgs e)
        {
            var kontaktOkno = new KontaktOkno();
            kontaktOkno.Owner = this;

            if (kontaktOkno.ShowDialog() == true)
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                KategorieKontaktuSluzba.ZajistitVlastniKategoriiPokudNeniSystemova(db, kontaktOkno.VyslednyKontakt.Skupina);
                db.Adresar.Add(kontaktOkno.VyslednyKontakt);
                db.SaveChanges();
                _ = NacistAdresarAsync();
            }
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            UpravitVybranyKontakt();
        }

        /// <summary>
        /// Shared by the button, double-click and Enter, and does nothing without a selected row.
        /// The contact came from a context that is already disposed, so Update on a fresh context
        /// marks the result as modified for saving.
        /// </summary>
        private void UpravitVybranyKontakt()
        {
            if (TabulkaAdresar.SelectedItem is not Kontakt vybrany) return;

            var kontaktOkno = new KontaktOkno(vybrany);
            kontaktOkno.Owner = this;

            if (kontaktOkno.ShowDialog() == true)
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                KategorieKontaktuSluzba.ZajistitVlastniKategoriiPokudNeniSystemova(db, kontaktOkno.VyslednyKontakt.Skupina);
                db.Adresar.Update(kontaktOkno.VyslednyKontakt);
                db.SaveChanges();
                _ = NacistAdresarAsync();
            }
        }

        /// <summary>
        /// The button warns when no row is selected. The Delete key path below stays silent
        /// instead.
        /// </summary>
        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            if (TabulkaAdresar.SelectedItem is not Kontakt vybrany)
            {
                MessageBox.Show(this, "Vyberte prosím kontakt ze seznamu, který chcete smazat.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SmazatKontakt(vybrany);
        }

        private void SmazatVybranyKontakt()
        {
            if (TabulkaAdresar.SelectedItem is Kontakt vybrany)
            {
                SmazatKontakt(vybrany);
            }
        }

        /// <summary>
        /// Re-reads the contact by Id. If it no longer exists, the list is just reloaded.
        /// </summary>
        private void SmazatKontakt(Kontakt vybrany)
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat();
            var kontakt = db.Adresar.Find(vybrany.Id);
            if (kontakt == null)
            {
                _ = NacistAdresarAsync();
                return;
            }

            // Checked before asking, so a linked contact gets the explanation instead of a
            // confirmation.
            var vazby = VazbyKontaktuSluzba.Zjistit(db, kontakt.Id);
            if (vazby.Count > 0)
            {
                ZobrazitBlokaciSmazani(kontakt, vazby);
                return;
            }

            if (MessageBox.Show(this, $"Opravdu chcete smazat kontakt „{kontakt.Nazev}“?", "Potvrzení smazání", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Links are checked again at delete time because the first check ran before the
            // confirmation dialog. The links found then are what the blocking message shows.
            if (!VazbyKontaktuSluzba.SmazatPokudBezVazeb(db, kontakt, out var aktualniVazby))
            {
                ZobrazitBlokaciSmazani(kontakt, aktualniVazby);
                return;
            }

            _ = NacistAdresarAsync();
        }

        private void ZobrazitBlokaciSmazani(Kontakt kontakt, IReadOnlyList<VazbaKontaktu> vazby)
        {
            MessageBox.Show(this,
                $"Kontakt „{kontakt.Nazev}“ nelze smazat, protože je navázán na účetní doklady ({VazbyKontaktuSluzba.VytvoritPopis(vazby)}).",
                "Nelze smazat kontakt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Bound to the "Vybrat" button, which is visible only in selection mode. Setting
        /// DialogResult closes the window.
        /// </summary>
        private void BtnVybrat_Click(object sender, RoutedEventArgs e)
        {
            if (TabulkaAdresar.SelectedItem is not Kontakt vybrany)
            {
                MessageBox.Show(this, "Nejprve vyberte kontakt.", "Adresář", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            VybranyKontakt = vybrany;
            DialogResult = true;
        }

        private void TabulkaAdresar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reacts only to double-clicks on a row. Clicks on the header or empty space do not
            // open an editor or pick a contact.
            if (ItemsControl.ContainerFromElement(TabulkaAdresar, e.OriginalSource as DependencyObject) is not DataGridRow)
            {
                return;
            }

            if (_rezimVyberu)
            {
                BtnVybrat_Click(sender, e);
            }
            else
            {
                UpravitVybranyKontakt();
            }
        }

        /// <summary>
        /// Keyboard shortcuts on the grid: Insert adds, Enter picks or edits, Delete removes. Each
        /// is marked handled so the grid's own handling of these keys does not also run.
        /// </summary>
        private void TabulkaAdresar_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Insert)
            {
                e.Handled = true;
                BtnNovy_Click(sender, e);
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (_rezimVyberu)
                {
                    BtnVybrat_Click(sender, e);
                }
                else
                {
                    UpravitVybranyKontakt();
                }
            }
            else if (e.Key == Key.Delete)
            {
                e.Handled = true;
                SmazatVybranyKontakt();
            }
        }

        private void BtnKopirovatZAgendy_Click(object sender, RoutedEventArgs e)
        {
            // Nabídka jiných agend se souborem databáze – po výběru se adresář jediným
            // kliknutím zkopíruje do právě otevřené agendy.
            string aktualniCesta = Path.GetFullPath(OchranaDatabaze.AktivniCesta ?? NastaveniProgramu.AktualniCestaKDatabazi);
            // Offers only registered agendas whose database file exists and whose full path
            // differs from the open one, compared case-insensitively.
            var jineAgendy = NastaveniProgramu.NacistSeznamAgend()
                .Where(a => !string.IsNullOrWhiteSpace(a.CestaKDatabazi)
                            && File.Exists(a.CestaKDatabazi)
                            && !string.Equals(Path.GetFullPath(a.CestaKDatabazi), aktualniCesta,
                                              StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (jineAgendy.Count == 0)
            {
                // Jiné agendy nejsou registrované – stále lze ručně zvolit soubor .dbs.
                KopirovatZeSouboruDbs();
                return;
            }

            // The menu is rebuilt on each click, and each item's handler captures its own agenda.
            // The address book is reloaded only when the copy reports success.
            var menu = new ContextMenu();
            foreach (var agenda in jineAgendy)
            {
                // Practice agendas get a warning marker and a suffix so they stand out from real
                // ones.
                string popis = agenda.JeCvicnaAgenda
                    ? $"⚠️ {agenda.Nazev} (IČO {agenda.Ico}, cvičná)"
                    : $"🏢 {agenda.Nazev} (IČO {agenda.Ico})";
                var polozka = new MenuItem { Header = popis };
                polozka.Click += (_, _) =>
                {
                    if (SpravaAgendOkno.SpustitKopiiAdresareZAgendy(this, agenda))
                    {
                        _ = NacistAdresarAsync();
                    }
                };
                menu.Items.Add(polozka);
            }

            menu.Items.Add(new Separator());
            var jinyDbs = new MenuItem { Header = "📂 Vybrat jiný soubor databáze (.dbs)…" };
            jinyDbs.Click += (_, _) => KopirovatZeSouboruDbs();
            menu.Items.Add(jinyDbs);

            // Opened under the button in code, since the button has no menu attached of its own.
            menu.PlacementTarget = BtnKopirovatZAgendy;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Copies from a database file picked by hand. Picking the file that is already open is
        /// refused with a message.
        /// </summary>
        private void KopirovatZeSouboruDbs()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vyberte zdrojovou šifrovanou databázi (.dbs)",
                Filter = "Šifrovaná databáze Účetní (*.dbs)|*.dbs",
                CheckFileExists = true
            };
            if (ofd.ShowDialog(this) != true) return;

            string cestaZdrojove = Path.GetFullPath(ofd.FileName);
            string aktualniCesta = Path.GetFullPath(OchranaDatabaze.AktivniCesta ?? NastaveniProgramu.AktualniCestaKDatabazi);
            if (string.Equals(cestaZdrojove, aktualniCesta, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Zdrojová databáze je totožná s aktuálně otevřenou agendou.",
                    "Kopírování adresáře", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A one-off agenda record is built for the copy. The name comes from the file name,
            // and the IČO is read from the file or left empty when none is found.
            var agenda = new ZaznamAgendy
            {
                Nazev = Path.GetFileNameWithoutExtension(cestaZdrojove),
                Ico = NastaveniProgramu.NacistIcoDatabaze(cestaZdrojove) ?? string.Empty,
                CestaKDatabazi = cestaZdrojove
            };
            if (SpravaAgendOkno.SpustitKopiiAdresareZAgendy(this, agenda))
            {
                _ = NacistAdresarAsync();
            }
        }

        /// <summary>
        /// Imports contacts from an XML address-book export, reports how many were added, and
        /// reloads. Any exception is shown as an import error.
        /// </summary>
        private void BtnImportovatXml_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vyberte XML export adresáře z Money S3",
                Filter = "XML soubory (*.xml)|*.xml|Všechny soubory (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    int pocet = ImportMoneyAdresar.Importovat(openFileDialog.FileName);
                    MessageBox.Show($"Import byl úspěšně dokončen.\nNově přidaných kontaktů: {pocet}", "Import z Money S3", MessageBoxButton.OK, MessageBoxImage.Information);
                    _ = NacistAdresarAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Chyba při načítání XML souboru:\n" + ex.Message, "Chyba importu", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Filtering runs on every keystroke.
        /// </summary>
        private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e)
        {
            FiltrovatTabulku();
        }

        /// <summary>
        /// Node headers read as "name (count)", for example "Dodavatelé (2)". The node is selected
        /// when its tag matches the current category, ignoring case, and that selection raises the
        /// event the guard flag suppresses.
        /// </summary>
        private TreeViewItem VytvoritUzelKategorie(string nazev, string tag, int pocet, bool tucne = false)
        {
            var uzel = new TreeViewItem
            {
                Header = $"{nazev} ({pocet})",
                Tag = tag,
                Padding = new Thickness(4, 3, 4, 3),
                FontWeight = tucne ? FontWeights.SemiBold : FontWeights.Normal
            };
            if (string.Equals(tag, _vybranaSkupina, StringComparison.OrdinalIgnoreCase))
            {
                uzel.IsSelected = true;
            }
            return uzel;
        }

        /// <summary>
        /// The duplicates window is modal, and the address book is reloaded after it closes,
        /// however it was closed.
        /// </summary>
        private void BtnKontrolaDuplicit_Click(object sender, RoutedEventArgs e)
        {
            var okno = new DuplicityOkno();
            okno.Owner = this;
            okno.ShowDialog();
            _ = NacistAdresarAsync();
        }
    }
}
