/*
 * Fills an edit dialog from a low-value asset card, keeps the net, gross and tax price fields in
 * step, and on save validates the input and writes it back into the same entity object. The
 * constructor loads suppliers and active expense pre-postings, and holds _inicializuji while it
 * fills controls so the change handlers ignore those writes. The price handlers set _prepocitavam
 * around their own text writes so one recalculation doesn't start another. For a new card,
 * changing the category or the acquisition year regenerates the inventory number. Saving checks
 * the input, locked or unopened years and inventory number uniqueness, may ask the user to confirm
 * possible duplicate journal expenses, then sets DialogResult; the journal choices are exposed
 * through public properties and nothing is saved to the database here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class DrobnyMajetekEditOkno : Window
    {
        private readonly UcetniDatabaze _db;
        private readonly DrobnyMajetek _majetek;
        /// <summary>
        /// True when the dialog creates a card. It unlocks category and year changes and shows the
        /// journal panel.
        /// </summary>
        private readonly bool _novy;
        private bool _inicializuji;
        private bool _prepocitavam;
        /// <summary>
        /// Becomes true on any change of the placement date after initialization; from then on the
        /// acquisition-date handler stops copying its date into the placement picker.
        /// </summary>
        private bool _datumZarazeniRucne;
        /// <summary>
        /// Can only be true for a new card, because the journal panel is collapsed otherwise.
        /// </summary>
        public bool ZapsatDoDeniku => _novy && ChkZapsat.IsChecked == true;
        public int? PredkontaceId => CmbPredkontace.SelectedValue as int?;
        /// <summary>
        /// IDs of possible duplicate journal entries the user chose to ignore; stays empty unless
        /// the warning was shown and confirmed.
        /// </summary>
        public IReadOnlyList<int> PotvrzeneDuplicityIds { get; private set; } = Array.Empty<int>();

        public DrobnyMajetekEditOkno(UcetniDatabaze db, DrobnyMajetek majetek, bool novy)
        {
            InitializeComponent();
            _db = db; _majetek = majetek; _novy = novy; _inicializuji = true;
            CmbDodavatel.ItemsSource = db.Adresar.OrderBy(k => k.Nazev).ToList();
            CmbPredkontace.ItemsSource = db.Predkontace.Where(p => p.Aktivni && p.TypPohybu == "Vydej").OrderBy(p => p.Zkratka).ToList();
            // The handler is attached to a member reached through the service type, so it is
            // detached on Closed; otherwise the service would keep calling a closed window.
            PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
            Closed += (_, __) => PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;
            int rok = majetek.UcetniRok;
            bool platceDph = AgendaSluzba.NacistAgenduProRok(db, rok)?.JePlatceDph == true;
            CmbKategorie.SelectedIndex = majetek.Kategorie == "Nehmotný" ? 1 : 0;
            // A new card with a blank inventory number gets the next generated number for its year
            // and category; an existing card keeps its stored number.
            TxtInventarniCislo.Text = novy && string.IsNullOrWhiteSpace(majetek.InventarniCislo) ? MajetekSluzba.GenerovatDalsiInventarniCislo(db, rok, majetek.Kategorie) : majetek.InventarniCislo;
            TxtNazev.Text = majetek.Nazev; TxtVyrobniCislo.Text = majetek.VyrobniCislo; TxtUmisteni.Text = majetek.Umisteni;
            // With no stored placement date, the acquisition date is shown.
            DpDatumPorizeni.SelectedDate = majetek.DatumPorizeni; DpDatumZarazeni.SelectedDate = majetek.DatumZarazeni ?? majetek.DatumPorizeni;
            TxtCisloDokladu.Text = majetek.CisloDokladuPorizeni;
            CmbDodavatel.SelectedValue = majetek.KontaktId;
            if (CmbDodavatel.SelectedItem is Kontakt kOnload)
                _majetek.DodavatelNazev = kOnload.Nazev;
            TxtCenaBezDph.Text = majetek.PorizovaciCenaBezDph.ToString("N2");
            // A VAT payer whose card has rate 0 starts at 21 %. A non-payer is always shown 0 %,
            // so the gross price equals the net price.
            VybratSazbu(platceDph ? (majetek.SazbaDph == 0 ? 21 : majetek.SazbaDph) : 0);
            TxtCenaSDph.Text = majetek.PorizovaciCenaSDph.ToString("N2");
            TxtCenaBezDph.IsEnabled = platceDph;
            CmbSazbaDph.IsEnabled   = platceDph;
            // A payer edits the net price and the gross price is derived. For a non-payer the net
            // and rate fields are disabled and the gross price field is what they edit.
            TxtCenaSDph.IsReadOnly  = platceDph;
            TxtCenaSDph.IsEnabled   = true;
            TxtDanovaCena.Text = majetek.UplatnenaDanovaCena.ToString("N2");
            CmbStav.SelectedIndex = majetek.JeVyrazeny ? 1 : 0; DpDatumVyrazeni.SelectedDate = majetek.DatumVyrazeni; TxtZpusobVyrazeni.Text = majetek.ZpusobVyrazeni;
            TxtPoznamka.Text = majetek.Poznamka;
            PanelZapis.Visibility = novy ? Visibility.Visible : Visibility.Collapsed;
            // A new card with a zero net price runs one recalculation so the gross and tax fields
            // match the loaded rate.
            if (novy)
            { ChkZapsat.IsChecked = false; CmbPredkontace.SelectedValue = db.Predkontace.FirstOrDefault(p => p.Aktivni && p.TypPohybu == "Vydej")?.Id; if (majetek.PorizovaciCenaBezDph == 0) PrepocitatCeny(); }
            else CmbKategorie.IsEnabled = false;
            _inicializuji = false;
            // Sets whether the disposal fields are enabled to match the status loaded above.
            AktualizovatDostupnostVyrazeni();
        }

        private void OnPredkontaceZmeneny(int? novaId) => ObnovitPredkontace(novaId);
        private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
        {
            var okno = new PredkontaceOkno { Owner = this };
            okno.ShowDialog();
            ObnovitPredkontace(okno.PosledniUlozeneId);
        }
        private void ObnovitPredkontace(int? preferovaneId = null)
        {
            int? puvodniId = CmbPredkontace.SelectedValue as int?;
            // Uses a separate no-tracking context so entities already tracked by _db don't hide
            // pre-postings that another context has just saved.
            using var svezi = new UcetniDatabaze();
            var data = svezi.Predkontace.AsNoTracking().Where(p => p.Aktivni && p.TypPohybu == "Vydej")
                .OrderBy(p => p.Zkratka).ToList();
            CmbPredkontace.ItemsSource = data;
            // Selection order: the preferred ID if it is still in the list, otherwise the previous
            // choice, otherwise nothing.
            if (preferovaneId.HasValue && data.Any(p => p.Id == preferovaneId.Value))
                CmbPredkontace.SelectedValue = preferovaneId.Value;
            else if (puvodniId.HasValue && data.Any(p => p.Id == puvodniId.Value))
                CmbPredkontace.SelectedValue = puvodniId.Value;
            else
                CmbPredkontace.SelectedValue = null;
        }

        private void CmbKategorie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inicializuji || CmbKategorie.SelectedItem is not ComboBoxItem item) return;
            string kategorie = item.Content?.ToString() ?? "Hmotný"; _majetek.Kategorie = kategorie;
            if (_novy) TxtInventarniCislo.Text = MajetekSluzba.GenerovatDalsiInventarniCislo(_db, _majetek.UcetniRok, kategorie);
        }
        private void DpDatumPorizeni_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inicializuji || DpDatumPorizeni.SelectedDate is not DateTime datum) return;
            if (!_datumZarazeniRucne) DpDatumZarazeni.SelectedDate = datum;
            // Only a new card may change its fiscal year. Picking a date in another year moves the
            // card to that year and takes a number from that year's sequence.
            if (_novy && datum.Year != _majetek.UcetniRok)
            {
                _majetek.UcetniRok = datum.Year;
                if (CmbKategorie.SelectedItem is ComboBoxItem item) TxtInventarniCislo.Text = MajetekSluzba.GenerovatDalsiInventarniCislo(_db, datum.Year, item.Content?.ToString() ?? "Hmotný");
            }
        }
        private void DpDatumZarazeni_SelectedDateChanged(object sender, SelectionChangedEventArgs e) { if (!_inicializuji) _datumZarazeniRucne = true; }
        private void CmbDodavatel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDodavatel.SelectedItem is Kontakt kontakt) _majetek.DodavatelNazev = kontakt.Nazev;
        }
        private void Cena_TextChanged(object sender, TextChangedEventArgs e) { if (!_inicializuji && !_prepocitavam) PrepocitatCeny(); }
        private void CenaSDph_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs only for a non-payer, whose gross field is editable. Without VAT the gross
            // price is copied into both the net and tax price fields.
            if (_inicializuji || _prepocitavam || TxtCenaSDph.IsReadOnly) return;
            // Parses with the current culture first, then invariant. If both fail, TryParse leaves
            // 0.
            if (!decimal.TryParse(TxtCenaSDph.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out decimal sDph))
                decimal.TryParse(TxtCenaSDph.Text, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out sDph);
            _prepocitavam = true;
            TxtCenaBezDph.Text  = sDph.ToString("N2");
            TxtDanovaCena.Text  = sDph.ToString("N2");
            _prepocitavam = false;
        }
        private void CmbSazbaDph_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_inicializuji && !_prepocitavam) PrepocitatCeny(); }
        private void CmbStav_SelectionChanged(object sender, SelectionChangedEventArgs e) => AktualizovatDostupnostVyrazeni();
        private void AktualizovatDostupnostVyrazeni()
        { bool vyrazeny = CmbStav.SelectedIndex == 1; DpDatumVyrazeni.IsEnabled = vyrazeny; TxtZpusobVyrazeni.IsEnabled = vyrazeny; }
        /// <summary>
        /// Matches by the item's Tag. A rate with no matching item clears the selection, and
        /// NacistSazbu then reads 0.
        /// </summary>
        private void VybratSazbu(int sazba) =>
            CmbSazbaDph.SelectedItem = CmbSazbaDph.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == sazba.ToString(System.Globalization.CultureInfo.InvariantCulture));
        private int NacistSazbu() => CmbSazbaDph.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int sazba) ? sazba : 0;
        private void PrepocitatCeny()
        {
            if (!decimal.TryParse(TxtCenaBezDph.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out decimal bezDph))
                decimal.TryParse(TxtCenaBezDph.Text, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out bezDph);
            int sazba = NacistSazbu();
            // Example: net 1000 at 21 % gives round(1000 × 121 / 100, 2) = 1210.00.
            decimal sDph = decimal.Round(bezDph * (100m + sazba) / 100m, 2);
            // Payer status is read again on each call for the card's current year, because a new
            // card may have moved to another year.
            bool platceDph = AgendaSluzba.NacistAgenduProRok(_db, _majetek.UcetniRok)?.JePlatceDph == true;
            _prepocitavam = true;
            // Pro plátce: uživatel edituje bez DPH, sDph je readonly.
            // U neplátce: uživatel edituje s DPH (= s DPH), bez-dph je readonly.
            TxtCenaSDph.Text   = sDph.ToString("N2");
            // The tax price is the net price for a payer and the gross price for a non-payer; in
            // the example that is 1000.00 or 1210.00.
            TxtDanovaCena.Text = (platceDph ? bezDph : sDph).ToString("N2");
            _prepocitavam = false;
        }
        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            if (DpDatumPorizeni.SelectedDate is not DateTime porizeni || string.IsNullOrWhiteSpace(TxtNazev.Text) || string.IsNullOrWhiteSpace(TxtInventarniCislo.Text))
            { Chyba("Vyplňte název, inventární číslo a datum pořízení.", TxtNazev); return; }
            // The net field is read even for a non-payer, because their edits copy the gross price
            // into it.
            if (!NacistCastku(TxtCenaBezDph.Text, out decimal porizovaci) || porizovaci < 0
                || !NacistCastku(TxtDanovaCena.Text, out decimal danova) || danova < 0)
            { Chyba("Zadejte platné nezáporné pořizovací a daňové ceny.", TxtCenaBezDph); return; }
            // An existing card must stay in its fiscal year; a new card takes its year from the
            // acquisition date at save.
            if (porizeni.Year != _majetek.UcetniRok && !_novy)
            { Chyba("Datum pořízení musí být ve stejném účetním roce jako karta majetku.", DpDatumPorizeni); return; }
            // Blocks the save if the card's stored year, the acquisition year or the year of any
            // chosen disposal date is locked.
            if (AgendaSluzba.JeRokUzamceny(_db, _majetek.UcetniRok) || AgendaSluzba.JeRokUzamceny(_db, porizeni.Year)
                || (DpDatumVyrazeni.SelectedDate is DateTime provedeniZachytu && AgendaSluzba.JeRokUzamceny(_db, provedeniZachytu.Year)))
            { MessageBox.Show(this, "Majetek z uzamčeného účetního roku nelze vytvořit ani upravit.", "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            int rok = porizeni.Year;
            if (AgendaSluzba.NacistAgenduProRok(_db, rok) == null)
            { MessageBox.Show(this, $"Účetní rok {rok} ještě není založen.", "Účetní rok není založen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            string inventarni = TxtInventarniCislo.Text.Trim();
            // The inventory number must be unique across all asset cards other than this one.
            if (_db.DrobnyMajetek.Any(m => m.Id != _majetek.Id && m.InventarniCislo == inventarni))
            { Chyba("Toto inventární číslo už je použité.", TxtInventarniCislo); return; }

            _majetek.UcetniRok = rok; _majetek.InventarniCislo = inventarni; _majetek.Nazev = TxtNazev.Text.Trim();
            _majetek.Kategorie = (CmbKategorie.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? _majetek.Kategorie;
            _majetek.DatumPorizeni = porizeni.Date; _majetek.DatumZarazeni = DpDatumZarazeni.SelectedDate?.Date;
            _majetek.PorizovaciCenaBezDph = decimal.Round(porizovaci, 2); _majetek.SazbaDph = NacistSazbu();
            // The gross price is recomputed from the net price and rate rather than read from its
            // field; at rate 0 it equals the net price.
            _majetek.PorizovaciCenaSDph = decimal.Round(porizovaci * (100m + _majetek.SazbaDph) / 100m, 2);
            _majetek.UplatnenaDanovaCena = decimal.Round(danova, 2); _majetek.VyrobniCislo = PrazdneNaNull(TxtVyrobniCislo.Text);
            _majetek.Umisteni = PrazdneNaNull(TxtUmisteni.Text); _majetek.CisloDokladuPorizeni = PrazdneNaNull(TxtCisloDokladu.Text);
            _majetek.KontaktId = CmbDodavatel.SelectedValue as int?;
            var dodavatel = CmbDodavatel.SelectedItem as Kontakt;
            // Takes the supplier name from the freshly loaded contact when one is found, otherwise
            // from the list item.
            var aktualizovanyDodavatel = dodavatel == null
                ? null
                : VyhledavaniKontaktu.NacistAktualniKontakt(dodavatel) ?? dodavatel;
            _majetek.DodavatelNazev = aktualizovanyDodavatel?.Nazev;
            // If the card counts as disposed and no date was chosen, today's date is used;
            // otherwise the disposal date and method are cleared.
            _majetek.Stav = CmbStav.SelectedIndex == 1 ? "Vyřazeno" : "Aktivní"; _majetek.DatumVyrazeni = _majetek.JeVyrazeny ? (DpDatumVyrazeni.SelectedDate ?? DateTime.Today).Date : null;
            _majetek.ZpusobVyrazeni = _majetek.JeVyrazeny ? PrazdneNaNull(TxtZpusobVyrazeni.Text) : null; _majetek.Poznamka = PrazdneNaNull(TxtPoznamka.Text);

            if (ZapsatDoDeniku)
            {
                if (PredkontaceId == null) { Chyba("Vyberte výdajovou předkontaci pro zápis do peněžního deníku.", CmbPredkontace); return; }
                // The full list of possible duplicates is loaded only when the single-match lookup
                // finds something; otherwise the list is empty and no warning is shown.
                IReadOnlyList<PenezniDenikZaznam> duplicity = MajetekSluzba.NajitMoznouDuplicituVDeniku(_db, _majetek) != null
                    ? MajetekSluzba.NajitMozneDuplicityVDeniku(_db, _majetek)
                    : Array.Empty<PenezniDenikZaznam>();
                if (duplicity.Count > 0)
                {
                    string textDuplicit = string.Join("\n", duplicity.Select(z =>
                        $"• ID {z.Id}, {z.Datum:dd.MM.yyyy}, {z.CisloDokladu}, {z.VydajCelkem:N2} Kč – {z.Popis}"));
                    // Any answer other than Yes leaves the dialog open without a result, but the
                    // card's fields have already been set above.
                    if (MessageBox.Show(this,
                        $"Byly nalezeny možné shodné výdaje v peněžním deníku:\n{textDuplicit}\n\nPokračovat i přes riziko dvojího uplatnění výdaje?",
                        "Možná duplicita výdaje", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;

                    PotvrzeneDuplicityIds = duplicity.Select(z => z.Id).ToList();
                }
            }
            // Setting DialogResult closes the modal dialog with success. The caller reads the card
            // and the public properties.
            DialogResult = true;
        }
        /// <summary>
        /// The same parse as for the price fields: current culture first, then invariant.
        /// </summary>
        private static bool NacistCastku(string text, out decimal castka)
            => decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out castka)
               || decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out castka);
        private static string PrazdneNaNull(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        /// <summary>
        /// Shows the message without an owner window, then moves focus to the field that needs
        /// fixing.
        /// </summary>
        private static void Chyba(string zprava, Control ovladac)
        { MessageBox.Show(zprava, "Neplatné údaje", MessageBoxButton.OK, MessageBoxImage.Warning); ovladac.Focus(); }
    }
}
