/*
 * Lists, creates, edits and deletes document numbering series and shows a live preview of the next
 * document number. The grid is reloaded from a fresh UcetniDatabaze after every change. Selecting
 * a row copies it into the edit form and stores it in _vybranaRada, which decides whether saving
 * updates that row or inserts a new one. Number fields are parsed leniently: digit count and
 * current number fall back to defaults both in the preview and on save, while only the name and
 * the year can block saving.
 */
using System;
using System.Linq;
using System.Windows;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class CiselneRadyOkno : Window
    {
        /// <summary>
        /// Null means the form describes a new series; otherwise its Id picks the database row to
        /// update on save.
        /// </summary>
        private CiselnaRada? _vybranaRada = null;

        public CiselneRadyOkno()
        {
            InitializeComponent();
            BtnDoplnitVychozi.Content = $"Doplnit výchozí řady pro rok {NastaveniProgramu.AktivniUcetniRok}";
            // Default series for the active year are ensured before the first load; the button
            // caption names the same year.
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat();
                CiselneRadySluzba.ZajistitVychoziRady(db, NastaveniProgramu.AktivniUcetniRok);
            }
            NacistRady();
        }

        /// <summary>
        /// Loads all series, newest year first, and selects vybratId if given, else the first row;
        /// setting the selection raises TabulkaRad_SelectionChanged, which fills the form. With no
        /// rows at all, the form is prepared for a new series instead.
        /// </summary>
        private void NacistRady(int? vybratId = null)
        {
            using var db = new UcetniDatabaze();
            var rady = db.CiselneRady
                .OrderByDescending(r => r.UcetniRok).ThenBy(r => r.Id)
                .ToList();
            TabulkaRad.ItemsSource = rady;

            if (vybratId.HasValue)
            {
                TabulkaRad.SelectedItem = rady.FirstOrDefault(r => r.Id == vybratId.Value);
            }
            else if (rady.Count > 0)
            {
                TabulkaRad.SelectedIndex = 0;
            }
            else
            {
                PripravitNovouRadu();
            }
        }

        private void TabulkaRad_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the selection also lands here; returning leaves the form alone, so
            // BtnNova_Click can fill it itself.
            if (TabulkaRad.SelectedItem is not CiselnaRada r)
            {
                return;
            }
            _vybranaRada = r;
            TxtRok.Text = r.UcetniRok.ToString();
            // Agenda is matched against the Tag of the combo items.
            CmbAgenda.SelectedValue = r.Agenda;
            TxtNazev.Text = r.Nazev;
            TxtPrefix.Text = r.Prefix;
            TxtPocetMist.Text = r.PocetMist.ToString();
            TxtAktualniCislo.Text = r.AktualniCislo.ToString();
            ChkAktivni.IsChecked = r.Aktivni;
            AktualizovatNahled();
        }

        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            TabulkaRad.SelectedItem = null;
            PripravitNovouRadu();
        }

        private void PripravitNovouRadu()
        {
            _vybranaRada = null;
            TxtRok.Text = NastaveniProgramu.AktivniUcetniRok.ToString();
            CmbAgenda.SelectedIndex = 0;
            TxtNazev.Text = string.Empty;
            TxtPrefix.Text = NastaveniProgramu.AktivniUcetniRok.ToString();
            TxtPocetMist.Text = "4";
            TxtAktualniCislo.Text = "0";
            ChkAktivni.IsChecked = true;
            AktualizovatNahled();
            TxtNazev.Focus();
        }

        private void AktualizovatNahled_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => AktualizovatNahled();

        private void AktualizovatNahled()
        {
            // The handler is wired to text boxes declared before TxtNahled in the XAML, so it can
            // run before that element exists.
            if (TxtNahled == null)
            {
                return;
            }
            string prefix = TxtPrefix.Text.Trim();
            // Same fallbacks as on save: a digit count outside 1–10 becomes 4, and a missing or
            // negative current number becomes 0.
            if (!int.TryParse(TxtPocetMist.Text.Trim(), out int mista) || mista < 1 || mista > 10)
            {
                mista = 4;
            }
            if (!int.TryParse(TxtAktualniCislo.Text.Trim(), out int aktualni) || aktualni < 0)
            {
                aktualni = 0;
            }
            // Example: prefix 2026, 4 places and current number 7 give 20260008. PadLeft never
            // truncates, so current number 99999 with 4 places gives the prefix followed by
            // 100000.
            TxtNahled.Text = prefix + (aktualni + 1).ToString().PadLeft(mista, '0');
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtNazev.Text))
            {
                MessageBox.Show("Vyplňte prosím název číselné řady.", "Chybějící údaj", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtNazev.Focus();
                return;
            }
            // Only a missing name or a year outside 2000–2100 stops saving; the remaining numeric
            // fields are corrected silently below.
            if (!int.TryParse(TxtRok.Text.Trim(), out int rok) || rok < 2000 || rok > 2100)
            {
                MessageBox.Show("Zadejte platný účetní rok (např. 2026).", "Neplatný rok", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtRok.Focus();
                return;
            }
            if (!int.TryParse(TxtPocetMist.Text.Trim(), out int pocetMist) || pocetMist < 1 || pocetMist > 10)
            {
                pocetMist = 4;
            }
            if (!int.TryParse(TxtAktualniCislo.Text.Trim(), out int aktualniCislo) || aktualniCislo < 0)
            {
                aktualniCislo = 0;
            }
            // With no agenda selected, the first combo item's Tag is used.
            string agenda = CmbAgenda.SelectedValue?.ToString() ?? "VydanaFaktura";

            using var db = new UcetniDatabaze();
            // If the selected row's Id is no longer found in the database, a new entity is created
            // and inserted instead.
            var rada = _vybranaRada == null ? new CiselnaRada() : db.CiselneRady.FirstOrDefault(r => r.Id == _vybranaRada.Id) ?? new CiselnaRada();

            rada.UcetniRok = rok;
            rada.Agenda = agenda;
            rada.Nazev = TxtNazev.Text.Trim();
            rada.Prefix = TxtPrefix.Text.Trim();
            rada.PocetMist = pocetMist;
            rada.AktualniCislo = aktualniCislo;
            rada.Aktivni = ChkAktivni.IsChecked ?? false;

            // Id 0 marks an entity not yet stored; after SaveChanges EF Core fills in the
            // generated Id, which NacistRady then selects.
            if (rada.Id == 0)
            {
                db.CiselneRady.Add(rada);
            }
            db.SaveChanges();
            NacistRady(rada.Id);
        }

        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            if (TabulkaRad.SelectedItem is not CiselnaRada vybrana)
            {
                return;
            }
            if (MessageBox.Show($"Opravdu chcete smazat číselnou řadu „{vybrana.Nazev}“?", "Potvrzení smazání", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            using var db = new UcetniDatabaze();
            // vybrana was loaded by another context for the grid; Remove attaches it to this one
            // and deletes it by its key.
            db.CiselneRady.Remove(vybrana);
            db.SaveChanges();
            NacistRady();
        }

        private void BtnDoplnitVychozi_Click(object sender, RoutedEventArgs e)
        {
            using var db = new UcetniDatabaze();
            // Runs the same defaults step as the constructor for the current active year, then
            // reloads without keeping the selection.
            CiselneRadySluzba.ZajistitVychoziRady(db, NastaveniProgramu.AktivniUcetniRok);
            NacistRady();
        }
    }
}
