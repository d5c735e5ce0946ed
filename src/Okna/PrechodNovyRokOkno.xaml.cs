/*
 * Lets the user open the next accounting year from an existing one. The constructor lists the
 * years stored in NastaveniAgendy and preselects one, which fires CmbZdrojovyRok_SelectionChanged.
 * That handler proposes the following year as the target and fills in the source year's summary
 * through AktualizovatSouhrn. The summary is recomputed from the database on each change and after
 * tax documents are printed. BtnZalozit_Click passes both years and the lock choice to
 * AgendaSluzba.ZalozitNovyUcetniRok.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PrechodNovyRokOkno : Window
    {
        public PrechodNovyRokOkno()
        {
            InitializeComponent();
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            // Years are listed newest first; the active year is preselected when it exists,
            // otherwise the newest one.
            var roky = db.NastaveniAgendy
                .OrderByDescending(a => a.UcetniRok)
                .Select(a => a.UcetniRok)
                .ToList();
            CmbZdrojovyRok.ItemsSource = roky;
            CmbZdrojovyRok.SelectedItem = roky.Contains(NastaveniProgramu.AktivniUcetniRok)
                ? NastaveniProgramu.AktivniUcetniRok
                : roky.FirstOrDefault();
        }

        private void CmbZdrojovyRok_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CmbZdrojovyRok.SelectedItem is not int zdrojovyRok) return;
            // The target is always proposed as the source plus one, overwriting anything typed
            // there earlier.
            TxtCilovyRok.Text = (zdrojovyRok + 1).ToString(CultureInfo.InvariantCulture);
            AktualizovatSouhrn(zdrojovyRok);
        }

        private void TxtCilovyRok_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The summary depends only on the source year, so editing the target recalculates the
            // same figures.
            if (CmbZdrojovyRok?.SelectedItem is int zdrojovyRok) AktualizovatSouhrn(zdrojovyRok);
        }

        private void AktualizovatSouhrn(int rok)
        {
            using var db = new UcetniDatabaze();
            // All records of the year are loaded into memory and the figures below are computed
            // there.
            var zaznamy = db.PenezniDenikZaznamy.Where(z => z.UcetniRok == rok).ToList();
            // Counts records with no PredkontaceId, except those whose ZdrojAgenda is "Rucni".
            int nezarazene = zaznamy.Count(z => z.PredkontaceId == null && z.ZdrojAgenda != "Rucni");
            // Only records marked JeDanovy count. For example, income of 500 000 and expenses of
            // 320 000 give a tax base of 180 000, and the base can also come out negative.
            decimal prijmy = zaznamy.Where(z => z.JeDanovy && z.Smer == "Prijem").Sum(z => z.Castka);
            decimal vydaje = zaznamy.Where(z => z.JeDanovy && z.Smer == "Vydej").Sum(z => z.Castka);
            TxtNezarazene.Text = $"Nezařazené doklady bez předkontace: {nezarazene}";
            TxtDanovePrijmy.Text = $"Daňové příjmy: {prijmy:N2} Kč";
            TxtDanoveVydaje.Text = $"Daňové výdaje: {vydaje:N2} Kč";
            TxtDanovyZaklad.Text = $"Daňový základ: {prijmy - vydaje:N2} Kč";
            TxtKonecnyStavBanka.Text = $"Konečný stav banky: {AgendaSluzba.SpocitatKonecnyStavBanky(db, rok):N2} Kč";
            TxtKonecnyStavPokladna.Text = $"Konečný stav pokladny: {AgendaSluzba.SpocitatKonecnyStavPokladny(db, rok):N2} Kč";
        }

        private void BtnTiskDanovychPodkladu_Click(object sender, RoutedEventArgs e)
        {
            // With no year selected, printing uses the active year.
            int zdrojovyRok = CmbZdrojovyRok.SelectedItem is int r ? r : NastaveniProgramu.AktivniUcetniRok;
            // A true result ticks the lock box and refreshes the summary; a false one changes
            // nothing.
            if (DanovePodkladyAkce.SpustitTisk(this, zdrojovyRok))
            {
                ChkUzamknoutZdroj.IsChecked = true;
                AktualizovatSouhrn(zdrojovyRok);
            }
        }

        private void BtnZalozit_Click(object sender, RoutedEventArgs e)
        {
            // The target year is only checked here to be an integer.
            if (CmbZdrojovyRok.SelectedItem is not int zdrojovyRok || !int.TryParse(TxtCilovyRok.Text, out int cilovyRok))
            {
                MessageBox.Show("Vyberte platný zdrojový a cílový rok.", "Neplatný rok", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                // An unset check box counts as not locking.
                AgendaSluzba.ZalozitNovyUcetniRok(db, zdrojovyRok, cilovyRok, ChkUzamknoutZdroj.IsChecked == true);
                MessageBox.Show($"Účetní rok {cilovyRok} byl založen. Počáteční stavy byly převzaty ze zdrojového roku {zdrojovyRok}.", "Rok založen", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult closes the window and reports success; it is reached only
                // after the year was created.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // ZapisZakazanLicenciDialog gets the exception first; when it reports that it
                // handled it, the generic warning is skipped.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(ex.Message, "Přechod na nový rok", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
