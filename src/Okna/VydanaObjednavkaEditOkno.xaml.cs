/*
 * Edits a supplier purchase order on a working copy. The constructor either builds a new order or
 * deep-copies the one passed in, so the caller's object is never modified. Lines live in an
 * observable collection bound to the grid. Adding, editing and copying go through one line editor
 * that works on invoice-line objects, and the results are converted back. Supplier fields come
 * from the address book, except while the form is being filled. Saving checks the supplier name,
 * writes the form and recalculated line totals into the copy, and sets DialogResult to true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class VydanaObjednavkaEditOkno : Window
    {
        /// <summary>
        /// Working list of lines, seeded from Objednavka.Polozky and used as the grid's
        /// ItemsSource. It is written back to the order only on save, so cancelling discards line
        /// changes.
        /// </summary>
        private readonly ObservableCollection<PolozkaVydaneObjednavky> _polozky;
        private readonly NastaveniAgendy? _agenda;
        /// <summary>
        /// True while NacistFormular sets controls. This lets CmbAdresar_SelectionChanged ignore
        /// the programmatic selection instead of overwriting the stored supplier text with current
        /// address-book data.
        /// </summary>
        private bool _plnimFormular;

        /// <summary>
        /// The copy the dialog edits. After DialogResult is true it holds the saved values for the
        /// caller to read.
        /// </summary>
        public VydanaObjednavka Objednavka { get; }

        public VydanaObjednavkaEditOkno(VydanaObjednavka? objednavka = null)
        {
            InitializeComponent();

            Objednavka = objednavka == null
                ? VytvoritNovou()
                : Kopirovat(objednavka);
            _polozky = new ObservableCollection<PolozkaVydaneObjednavky>(Objednavka.Polozky);
            GridPolozky.ItemsSource = _polozky;

            // The context is used only to load the address book and agenda settings, and is
            // disposed when the constructor returns.
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            CmbAdresar.ItemsSource = db.Adresar.OrderBy(k => k.Nazev).ToList();
            // May be null. The line editor then gets "not a VAT payer" and the unit "ks".
            _agenda = AgendaSluzba.NacistAgenduProRok(db, Objednavka.UcetniRok);

            // Must run after CmbAdresar.ItemsSource is set, because the stored contact is looked
            // up among the combo's items.
            NacistFormular();
            VyhledavaniKontaktu.Pripojit(TxtHledatKontakt, CmbAdresar, false);
        }

        private static VydanaObjednavka VytvoritNovou()
        {
            // A new order takes its year and number from the active accounting year. On save the
            // year is reset from the issue date, but the number is not regenerated.
            int ucetniRok = NastaveniProgramu.AktivniUcetniRok;
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            return new VydanaObjednavka
            {
                UcetniRok = ucetniRok,
                CisloDokladu = CiselneRadySluzba.NahledDalsihoCisla(db, nameof(VydanaObjednavka), ucetniRok),
                DatumVystaveni = NastaveniProgramu.PracovniDatum
            };
        }

        /// <summary>
        /// Copies every field, including the ids, and builds new line objects. Edits made here
        /// therefore never reach the source order or its lines.
        /// </summary>
        private static VydanaObjednavka Kopirovat(VydanaObjednavka zdroj) => new()
        {
            Id = zdroj.Id,
            UcetniRok = zdroj.UcetniRok,
            CisloDokladu = zdroj.CisloDokladu,
            VariabilniSymbol = zdroj.VariabilniSymbol,
            DatumVystaveni = zdroj.DatumVystaveni,
            DatumDodani = zdroj.DatumDodani,
            Stav = zdroj.Stav,
            KontaktId = zdroj.KontaktId,
            DodavatelNazev = zdroj.DodavatelNazev,
            DodavatelIco = zdroj.DodavatelIco,
            DodavatelDic = zdroj.DodavatelDic,
            DodavatelUlice = zdroj.DodavatelUlice,
            DodavatelMesto = zdroj.DodavatelMesto,
            DodavatelPsc = zdroj.DodavatelPsc,
            CelkemBezDph = zdroj.CelkemBezDph,
            CelkemDph = zdroj.CelkemDph,
            CelkemSDph = zdroj.CelkemSDph,
            Poznamka = zdroj.Poznamka,
            Polozky = zdroj.Polozky.Select(p => new PolozkaVydaneObjednavky
            {
                Id = p.Id,
                VydanaObjednavkaId = p.VydanaObjednavkaId,
                Poradi = p.Poradi,
                Popis = p.Popis,
                Mnozstvi = p.Mnozstvi,
                Jednotka = p.Jednotka,
                CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                SazbaDph = p.SazbaDph,
                CelkemBezDph = p.CelkemBezDph,
                CastkaDph = p.CastkaDph,
                CelkemSDph = p.CelkemSDph
            }).ToList()
        };

        private void NacistFormular()
        {
            _plnimFormular = true;
            // Yields null when KontaktId is null or not in the loaded list, which leaves the combo
            // empty while the stored supplier text is still shown.
            CmbAdresar.SelectedItem = CmbAdresar.Items.Cast<Kontakt>()
                .FirstOrDefault(k => k.Id == Objednavka.KontaktId);
            TxtCislo.Text = Objednavka.CisloDokladu;
            DatDatumVystaveni.SelectedDate = Objednavka.DatumVystaveni;
            DatDatumDodani.SelectedDate = Objednavka.DatumDodani;
            TxtDodavatelNazev.Text = Objednavka.DodavatelNazev;
            TxtDodavatelIco.Text = Objednavka.DodavatelIco;
            TxtDodavatelDic.Text = Objednavka.DodavatelDic;
            TxtDodavatelUlice.Text = Objednavka.DodavatelUlice;
            TxtDodavatelMesto.Text = Objednavka.DodavatelMesto;
            TxtDodavatelPsc.Text = Objednavka.DodavatelPsc;
            TxtPoznamka.Text = Objednavka.Poznamka;
            _plnimFormular = false;
            // Runs after the flag is cleared, so the totals label reflects the lines loaded from
            // the order.
            AktualizovatSoucty();
        }

        private void CmbAdresar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips programmatic selection during form filling and deselection, where SelectedItem
            // is null.
            if (_plnimFormular || CmbAdresar.SelectedItem is not Kontakt vybrany)
                return;

            // Falls back to the list item loaded at dialog open when the lookup returns null.
            Kontakt kontakt = VyhledavaniKontaktu.NacistAktualniKontakt(vybrany) ?? vybrany;
            Objednavka.KontaktId = kontakt.Id;
            TxtDodavatelNazev.Text = kontakt.Nazev;
            TxtDodavatelIco.Text = kontakt.Ico;
            TxtDodavatelDic.Text = kontakt.Dic;
            TxtDodavatelUlice.Text = kontakt.Ulice;
            TxtDodavatelMesto.Text = kontakt.Mesto;
            TxtDodavatelPsc.Text = kontakt.Psc;
        }

        private void BtnOtevritAdresar_Click(object sender, RoutedEventArgs e)
        {
            TxtHledatKontakt.Clear();
            VyhledavaniKontaktu.VybratZAdresare(this, CmbAdresar, CmbAdresar_SelectionChanged);
        }

        /// <summary>
        /// The editor works on PolozkaVydaneFaktury, so only the input fields of the source line
        /// are copied. The totals come back from the editor's result. With no source the editor
        /// opens empty.
        /// </summary>
        private PolozkaEditOkno VytvoritEditorPolozky(PolozkaVydaneObjednavky? zdroj = null)
        {
            PolozkaVydaneFaktury? kopie = null;
            if (zdroj != null)
                kopie = new PolozkaVydaneFaktury
                {
                    Popis = zdroj.Popis,
                    Mnozstvi = zdroj.Mnozstvi,
                    Jednotka = zdroj.Jednotka,
                    CenaZaJednotkuBezDph = zdroj.CenaZaJednotkuBezDph,
                    SazbaDph = zdroj.SazbaDph
                };
            return new PolozkaEditOkno(kopie, _agenda?.JePlatceDph ?? false, _agenda, _agenda?.VychoziJednotka ?? "ks", false)
            {
                Owner = this
            };
        }

        private void BtnPridatPolozku_Click(object sender, RoutedEventArgs e)
        {
            var editor = VytvoritEditorPolozky();
            if (editor.ShowDialog() != true)
                return;

            // The new line gets count + 1 as its position. For example, with three lines it gets
            // 4. This depends on positions staying 1..n, which removal and save keep.
            PolozkaVydaneObjednavky nova = PrevestPolozku(editor.Polozka, _polozky.Count + 1);
            _polozky.Add(nova);
            GridPolozky.SelectedItem = nova;
            GridPolozky.Items.Refresh();
            AktualizovatSoucty();
        }

        private void BtnUpravitPolozku_Click(object sender, RoutedEventArgs e)
        {
            if (GridPolozky.SelectedItem is not PolozkaVydaneObjednavky vybrana)
            {
                MessageBox.Show("Vyberte položku, kterou chcete upravit.", "Upravit položku", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var editor = VytvoritEditorPolozky(vybrana);
            if (editor.ShowDialog() != true)
                return;

            // Values are copied into the existing object, so its Id and position stay the same.
            PolozkaVydaneFaktury upravena = editor.Polozka;
            vybrana.Popis = upravena.Popis;
            vybrana.Mnozstvi = upravena.Mnozstvi;
            vybrana.Jednotka = upravena.Jednotka;
            vybrana.CenaZaJednotkuBezDph = upravena.CenaZaJednotkuBezDph;
            vybrana.SazbaDph = upravena.SazbaDph;
            vybrana.CelkemBezDph = upravena.CelkemBezDph;
            vybrana.CastkaDph = upravena.CastkaDph;
            vybrana.CelkemSDph = upravena.CelkemSDph;
            // Redraws the rows, so the properties changed in place above show in the grid.
            GridPolozky.Items.Refresh();
            AktualizovatSoucty();
        }

        private void BtnKopirovatPolozku_Click(object sender, RoutedEventArgs e)
        {
            if (GridPolozky.SelectedItem is not PolozkaVydaneObjednavky vybrana)
            {
                MessageBox.Show("Vyberte položku, kterou chcete zkopírovat.", "Kopírovat položku", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var editor = VytvoritEditorPolozky(vybrana);
            if (editor.ShowDialog() != true)
                return;

            // A copy is appended at the end as a new line. The selected original is left
            // unchanged.
            PolozkaVydaneObjednavky kopirovana = PrevestPolozku(editor.Polozka, _polozky.Count + 1);
            _polozky.Add(kopirovana);
            GridPolozky.SelectedItem = kopirovana;
            GridPolozky.Items.Refresh();
            AktualizovatSoucty();
        }

        /// <summary>
        /// Id and VydanaObjednavkaId stay at their defaults, so the result is a new line rather
        /// than a reference to an existing one.
        /// </summary>
        private static PolozkaVydaneObjednavky PrevestPolozku(PolozkaVydaneFaktury zdroj, int poradi) => new()
        {
            Poradi = poradi,
            Popis = zdroj.Popis,
            Mnozstvi = zdroj.Mnozstvi,
            Jednotka = zdroj.Jednotka,
            CenaZaJednotkuBezDph = zdroj.CenaZaJednotkuBezDph,
            SazbaDph = zdroj.SazbaDph,
            CelkemBezDph = zdroj.CelkemBezDph,
            CastkaDph = zdroj.CastkaDph,
            CelkemSDph = zdroj.CelkemSDph
        };

        private void BtnOdebratPolozku_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected it silently does nothing, unlike edit and copy, which show a
            // message.
            if (GridPolozky.SelectedItem is PolozkaVydaneObjednavky vybrana)
            {
                _polozky.Remove(vybrana);
                for (int i = 0; i < _polozky.Count; i++)
                    _polozky[i].Poradi = i + 1;
                GridPolozky.Items.Refresh();
                AktualizovatSoucty();
            }
        }

        private void GridPolozky_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? zdroj = e.OriginalSource as DependencyObject;
            // Maps the clicked element to its row. Double-clicks on headers or empty grid space
            // find no DataGridRow and do not open the editor.
            if (ItemsControl.ContainerFromElement(GridPolozky, zdroj) is DataGridRow)
                BtnUpravitPolozku_Click(sender, e);
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            // Only the supplier name is required. An order with no lines can still be saved.
            if (string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text))
            {
                MessageBox.Show("Vyplňte název dodavatele.", "Neúplná objednávka", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDodavatelNazev.Focus();
                return;
            }

            // An empty date falls back to the working date. An issue date in another year moves
            // the order to that accounting year.
            Objednavka.DatumVystaveni = DatDatumVystaveni.SelectedDate ?? NastaveniProgramu.PracovniDatum;
            Objednavka.UcetniRok = Objednavka.DatumVystaveni.Year;
            Objednavka.DatumDodani = DatDatumDodani.SelectedDate;
            // Taken from the combo again, so KontaktId becomes null when no contact is selected.
            Objednavka.KontaktId = (CmbAdresar.SelectedItem as Kontakt)?.Id;
            Objednavka.DodavatelNazev = TxtDodavatelNazev.Text.Trim();
            Objednavka.DodavatelIco = TxtDodavatelIco.Text.Trim();
            Objednavka.DodavatelDic = TxtDodavatelDic.Text.Trim();
            Objednavka.DodavatelUlice = TxtDodavatelUlice.Text.Trim();
            Objednavka.DodavatelMesto = TxtDodavatelMesto.Text.Trim();
            Objednavka.DodavatelPsc = TxtDodavatelPsc.Text.Trim();
            // A blank note is stored as null rather than as an empty string.
            Objednavka.Poznamka = string.IsNullOrWhiteSpace(TxtPoznamka.Text) ? null : TxtPoznamka.Text.Trim();

            decimal bezDph = 0;
            decimal dph = 0;
            int poradi = 1;
            foreach (PolozkaVydaneObjednavky polozka in _polozky)
            {
                polozka.Poradi = poradi++;
                // Line totals are recomputed rather than trusted from the editor. Decimal
                // Math.Round rounds midpoints to even: 3 × 12.345 = 37.035 becomes 37.04, then 21
                // % VAT gives 7.7784, which becomes 7.78, for a total of 44.82.
                polozka.CelkemBezDph = Math.Round(polozka.Mnozstvi * polozka.CenaZaJednotkuBezDph, 2);
                polozka.CastkaDph = Math.Round(polozka.CelkemBezDph * (decimal)polozka.SazbaDph / 100m, 2);
                polozka.CelkemSDph = polozka.CelkemBezDph + polozka.CastkaDph;
                bezDph += polozka.CelkemBezDph;
                dph += polozka.CastkaDph;
            }

            // Copies the working list into the order so the caller gets a plain list.
            Objednavka.Polozky = _polozky.ToList();
            Objednavka.CelkemBezDph = bezDph;
            Objednavka.CelkemDph = dph;
            Objednavka.CelkemSDph = bezDph + dph;
            // Keeps only the digits of the document number. For example, "VO12/3" becomes "123".
            Objednavka.VariabilniSymbol = new string(Objednavka.CisloDokladu.Where(char.IsDigit).ToArray());
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void AktualizovatSoucty()
        {
            // Computed from quantity and price with the same rounding as save, not from the stored
            // line totals, so the label matches what save writes.
            decimal bezDph = _polozky.Sum(p => Math.Round(p.Mnozstvi * p.CenaZaJednotkuBezDph, 2));
            decimal dph = _polozky.Sum(p => Math.Round(Math.Round(p.Mnozstvi * p.CenaZaJednotkuBezDph, 2) * (decimal)p.SazbaDph / 100m, 2));
            TxtSoucty.Text = $"Bez DPH: {bezDph:N2} Kč   DPH: {dph:N2} Kč   Celkem: {bezDph + dph:N2} Kč";
        }

        private void BtnStorno_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with false. Objednavka is a copy, so the caller's order is
            // unchanged.
            DialogResult = false;
        }
    }
}
