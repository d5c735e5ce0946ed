/*
 * Edits a received customer order in a modal window, working on a copy: the constructor builds
 * that copy (a new order with a suggested number, or a field-by-field clone of a given one), loads
 * the address book and the year's settings, then fills the controls. Picking a contact copies its
 * details into the customer fields, and for unsaved orders the issue date and the manual-number
 * box refresh the suggested number. Item buttons open a separate item editor, keep the grid's row
 * numbers consecutive and refresh a running-totals label. Saving copies the controls back, checks
 * and recomputes every item, sums the totals and hands the order to the save callback, closing
 * only if it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>Okno pro ruční zadání a editaci přijaté objednávky.</summary>
public partial class PrijataObjednavkaEditOkno : Window
{
    /// <summary>
    /// Rows shown in the grid, seeded from the working copy's items; on save this list replaces
    /// Objednavka.Polozky.
    /// </summary>
    private readonly ObservableCollection<PolozkaPrijateObjednavky> _polozky;
    /// <summary>
    /// Save callback taking the order and whether the number was entered by hand; the window closes
    /// only when it returns true.
    /// </summary>
    private readonly Func<PrijataObjednavka, bool, bool>? _ulozit;
    /// <summary>
    /// Number the order had when the window opened, restored by ObnovitCislo for orders that
    /// already have an Id.
    /// </summary>
    private readonly string _puvodniCislo;
    /// <summary>
    /// Settings for the order's year, loaded once when the window opens and null when that year has
    /// none; later date changes do not reload it.
    /// </summary>
    private readonly NastaveniAgendy? _agenda;
    /// <summary>
    /// True while NacistFormular fills the controls, so the contact selection handler returns early
    /// instead of reloading the contact.
    /// </summary>
    private bool _plnimFormular;
    /// <summary>
    /// Stays false until the constructor finishes, so the date change raised while the form is
    /// filled does not replace the number.
    /// </summary>
    private bool _pripraveno;

    /// <summary>
    /// Working copy edited by the form; for an existing order it is a clone, so the object passed
    /// in is not changed here.
    /// </summary>
    public PrijataObjednavka Objednavka { get; }

    public PrijataObjednavkaEditOkno(PrijataObjednavka? objednavka, Func<PrijataObjednavka, bool, bool>? ulozit)
    {
        InitializeComponent();
        _ulozit = ulozit;
        // Both branches give a new object, so Storno discards edits without touching the caller's
        // order.
        Objednavka = objednavka == null ? VytvoritNovou() : Kopirovat(objednavka);
        _puvodniCislo = Objednavka.CisloDokladu;
        _polozky = new ObservableCollection<PolozkaPrijateObjednavky>(Objednavka.Polozky);
        GridPolozky.ItemsSource = _polozky;

        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            CmbAdresar.ItemsSource = db.Adresar.OrderBy(k => k.Nazev).ToList();
            // The agenda follows the order's stored year, not the current issue date.
            _agenda = AgendaSluzba.NacistAgenduProRok(db, Objednavka.UcetniRok);
        }

        NacistFormular();
        VyhledavaniKontaktu.Pripojit(TxtHledatKontakt, CmbAdresar, false);
        _pripraveno = true;
    }

    private static PrijataObjednavka VytvoritNovou()
    {
        // A new order takes the active year, and gets a suggested number only if that year has an
        // agenda; otherwise the number stays empty.
        int rok = NastaveniProgramu.AktivniUcetniRok;
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);
        return new PrijataObjednavka
        {
            UcetniRok = rok,
            CisloDokladu = AgendaSluzba.NacistAgenduProRok(db, rok) == null
                ? string.Empty : CiselneRadySluzba.NahledDalsihoCisla(db, "PrijataObjednavka", rok),
            DatumVystaveni = NastaveniProgramu.PracovniDatum
        };
    }

    /// <summary>Pracovní kopie objednávky i jejích položek — původní objekt se při editaci nemění.</summary>
    private static PrijataObjednavka Kopirovat(PrijataObjednavka zdroj) => new()
    {
        Id = zdroj.Id,
        UcetniRok = zdroj.UcetniRok,
        CisloDokladu = zdroj.CisloDokladu,
        CisloObjednavkyZakaznika = zdroj.CisloObjednavkyZakaznika,
        VariabilniSymbol = zdroj.VariabilniSymbol,
        DatumVystaveni = zdroj.DatumVystaveni,
        DatumDodani = zdroj.DatumDodani,
        Stav = zdroj.Stav,
        KontaktId = zdroj.KontaktId,
        OdberatelNazev = zdroj.OdberatelNazev,
        OdberatelIco = zdroj.OdberatelIco,
        OdberatelDic = zdroj.OdberatelDic,
        OdberatelUlice = zdroj.OdberatelUlice,
        OdberatelMesto = zdroj.OdberatelMesto,
        OdberatelPsc = zdroj.OdberatelPsc,
        CelkemBezDph = zdroj.CelkemBezDph,
        CelkemDph = zdroj.CelkemDph,
        CelkemSDph = zdroj.CelkemSDph,
        Poznamka = zdroj.Poznamka,
        Polozky = zdroj.Polozky.Select(p => new PolozkaPrijateObjednavky
        {
            Id = p.Id,
            PrijataObjednavkaId = p.PrijataObjednavkaId,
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
        // Picks the address book entry whose Id matches the stored KontaktId; with no match or no
        // contact the combo is left with no selection.
        CmbAdresar.SelectedItem = CmbAdresar.Items.Cast<Kontakt>().FirstOrDefault(k => k.Id == Objednavka.KontaktId);
        TxtCisloDokladu.Text = Objednavka.CisloDokladu;
        TxtCisloObjednavkyZakaznika.Text = Objednavka.CisloObjednavkyZakaznika ?? string.Empty;
        DatDatumVystaveni.SelectedDate = Objednavka.DatumVystaveni;
        DatDatumDodani.SelectedDate = Objednavka.DatumDodani;
        TxtOdberatelNazev.Text = Objednavka.OdberatelNazev;
        TxtOdberatelIco.Text = Objednavka.OdberatelIco;
        TxtOdberatelDic.Text = Objednavka.OdberatelDic;
        TxtOdberatelUlice.Text = Objednavka.OdberatelUlice;
        TxtOdberatelMesto.Text = Objednavka.OdberatelMesto;
        TxtOdberatelPsc.Text = Objednavka.OdberatelPsc;
        TxtPoznamka.Text = Objednavka.Poznamka;
        _plnimFormular = false;
        // Totals are worked out from quantity and price, not from the item totals stored in the
        // order.
        AktualizovatSoucty();
    }

    private void DatDatumVystaveni_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only unsaved orders without a manual number are renumbered, because the number series
        // depends on the issue date's year.
        if (_pripraveno && Objednavka.Id == 0 && !(ChkRucne.IsChecked ?? false))
            ObnovitCislo();
    }

    private void ChkRucne_Unchecked(object sender, RoutedEventArgs e)
    {
        // Leaving manual mode puts back an automatic number: the original one for saved orders, a
        // fresh preview for new ones.
        if (_pripraveno) ObnovitCislo();
    }

    private void ObnovitCislo()
    {
        if (Objednavka.Id != 0)
        {
            TxtCisloDokladu.Text = _puvodniCislo;
            return;
        }
        // With no date picked the working date decides the year, the same fallback BtnUlozit_Click
        // uses.
        int rok = (DatDatumVystaveni.SelectedDate ?? NastaveniProgramu.PracovniDatum).Year;
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);
        TxtCisloDokladu.Text = AgendaSluzba.NacistAgenduProRok(db, rok) == null
            ? string.Empty : CiselneRadySluzba.NahledDalsihoCisla(db, "PrijataObjednavka", rok);
    }

    private void CmbAdresar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_plnimFormular || CmbAdresar.SelectedItem is not Kontakt kontakt) return;
        // Falls back to the selected entry when no current version of the contact comes back.
        var aktualni = VyhledavaniKontaktu.NacistAktualniKontakt(kontakt) ?? kontakt;
        Objednavka.KontaktId = aktualni.Id;
        // These values overwrite whatever the user already typed in the customer fields.
        TxtOdberatelNazev.Text = aktualni.Nazev;
        TxtOdberatelIco.Text = aktualni.Ico;
        TxtOdberatelDic.Text = aktualni.Dic;
        TxtOdberatelUlice.Text = aktualni.Ulice;
        TxtOdberatelMesto.Text = aktualni.Mesto;
        TxtOdberatelPsc.Text = aktualni.Psc;
    }

    private void BtnOtevritAdresar_Click(object sender, RoutedEventArgs e)
    {
        TxtHledatKontakt.Clear();
        VyhledavaniKontaktu.VybratZAdresare(this, CmbAdresar, CmbAdresar_SelectionChanged);
    }

    /// <summary>
    /// The item editor works with invoice items, so an existing row is mapped into one with only
    /// its input fields; without a source the editor starts empty.
    /// </summary>
    private PolozkaEditOkno VytvoritEditorPolozky(PolozkaPrijateObjednavky? zdroj = null)
    {
        var rezim = zdroj == null ? null : new PolozkaVydaneFaktury
        {
            Popis = zdroj.Popis,
            Mnozstvi = zdroj.Mnozstvi,
            Jednotka = zdroj.Jednotka,
            CenaZaJednotkuBezDph = zdroj.CenaZaJednotkuBezDph,
            SazbaDph = zdroj.SazbaDph
        };
        // With no agenda the editor runs as for a non-VAT payer and uses "ks" as the default unit.
        return new PolozkaEditOkno(rezim, _agenda?.JePlatceDph ?? false, _agenda, _agenda?.VychoziJednotka ?? "ks", false)
        {
            Owner = this
        };
    }

    private void BtnPridatPolozku_Click(object sender, RoutedEventArgs e)
    {
        var editor = VytvoritEditorPolozky();
        if (!(editor.ShowDialog() ?? false)) return;
        // New rows go to the end, so their number is the current count plus one.
        _polozky.Add(PrevestPolozku(editor.Polozka, _polozky.Count + 1));
        GridPolozky.Items.Refresh();
        AktualizovatSoucty();
    }

    private void BtnUpravitPolozku_Click(object sender, RoutedEventArgs e)
    {
        if (GridPolozky.SelectedItem is not PolozkaPrijateObjednavky vybrana)
        {
            MessageBox.Show("Vyberte položku, kterou chcete upravit.", "Upravit položku",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var editor = VytvoritEditorPolozky(vybrana);
        if (!(editor.ShowDialog() ?? false)) return;
        var upravena = editor.Polozka; // editor pracuje s PolozkaVydaneFaktury
        // Values are written into the existing row in place, so its Id, parent Id and row number
        // stay as they were.
        vybrana.Popis = upravena.Popis;
        vybrana.Mnozstvi = upravena.Mnozstvi;
        vybrana.Jednotka = upravena.Jednotka;
        vybrana.CenaZaJednotkuBezDph = upravena.CenaZaJednotkuBezDph;
        vybrana.SazbaDph = upravena.SazbaDph;
        vybrana.CelkemBezDph = upravena.CelkemBezDph;
        vybrana.CastkaDph = upravena.CastkaDph;
        vybrana.CelkemSDph = upravena.CelkemSDph;
        GridPolozky.Items.Refresh();
        AktualizovatSoucty();
    }

    private void BtnKopirovatPolozku_Click(object sender, RoutedEventArgs e)
    {
        if (GridPolozky.SelectedItem is not PolozkaPrijateObjednavky vybrana)
        {
            MessageBox.Show("Vyberte položku, kterou chcete zkopírovat.", "Kopírovat položku",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var editor = VytvoritEditorPolozky(vybrana);
        if (!(editor.ShowDialog() ?? false)) return;
        // The copy starts from the selected row's values but is a new item with no Id, added at
        // the end and then selected.
        var kopie = PrevestPolozku(editor.Polozka, _polozky.Count + 1);
        _polozky.Add(kopie);
        GridPolozky.SelectedItem = kopie;
        GridPolozky.Items.Refresh();
        AktualizovatSoucty();
    }

    /// <summary>
    /// Id and PrijataObjednavkaId are left at their defaults, so every converted item counts as
    /// new.
    /// </summary>
    private static PolozkaPrijateObjednavky PrevestPolozku(PolozkaVydaneFaktury zdroj, int poradi) => new()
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

    private void GridPolozky_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a double-click inside a data row opens the editor; clicks on headers or empty space
        // are ignored.
        if (ItemsControl.ContainerFromElement(GridPolozky, e.OriginalSource as DependencyObject) is DataGridRow)
            BtnUpravitPolozku_Click(sender, e);
    }

    private void BtnOdebratPolozku_Click(object sender, RoutedEventArgs e)
    {
        // With no selection the click does nothing and shows no message.
        if (GridPolozky.SelectedItem is PolozkaPrijateObjednavky polozka)
        {
            _polozky.Remove(polozka);
            // Renumbers from 1 so the numbers stay consecutive, e.g. removing row 2 of 3 leaves
            // rows 1 and 2.
            for (int i = 0; i < _polozky.Count; i++) _polozky[i].Poradi = i + 1;
            GridPolozky.Items.Refresh();
            AktualizovatSoucty();
        }
    }

    private void BtnUlozit_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtOdberatelNazev.Text))
        {
            MessageBox.Show("Vyplňte název odběratele.", "Neúplná objednávka",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtOdberatelNazev.Focus();
            return;
        }

        // All form values are written to the working copy before the items are checked, so a
        // rejected save leaves them already changed.
        Objednavka.DatumVystaveni = DatDatumVystaveni.SelectedDate ?? NastaveniProgramu.PracovniDatum;
        // The accounting year always follows the issue date's year.
        Objednavka.UcetniRok = Objednavka.DatumVystaveni.Year;
        Objednavka.CisloDokladu = TxtCisloDokladu.Text.Trim();
        // Empty optional fields become null, while IČO and the address become empty strings.
        Objednavka.CisloObjednavkyZakaznika = string.IsNullOrWhiteSpace(TxtCisloObjednavkyZakaznika.Text)
            ? null : TxtCisloObjednavkyZakaznika.Text.Trim();
        Objednavka.DatumDodani = DatDatumDodani.SelectedDate;
        Objednavka.KontaktId = (CmbAdresar.SelectedItem as Kontakt)?.Id;
        Objednavka.OdberatelNazev = TxtOdberatelNazev.Text.Trim();
        Objednavka.OdberatelIco = TxtOdberatelIco.Text.Trim();
        Objednavka.OdberatelDic = string.IsNullOrWhiteSpace(TxtOdberatelDic.Text) ? null : TxtOdberatelDic.Text.Trim();
        Objednavka.OdberatelUlice = TxtOdberatelUlice.Text.Trim();
        Objednavka.OdberatelMesto = TxtOdberatelMesto.Text.Trim();
        Objednavka.OdberatelPsc = TxtOdberatelPsc.Text.Trim();
        Objednavka.Poznamka = string.IsNullOrWhiteSpace(TxtPoznamka.Text) ? null : TxtPoznamka.Text.Trim();

        decimal bezDph = 0, dph = 0;
        int poradi = 1;
        foreach (var p in _polozky)
        {
            // Checking stops at the first invalid row; rows before it have already been renumbered
            // and recomputed.
            if (string.IsNullOrWhiteSpace(p.Popis) || p.Mnozstvi <= 0 || p.CenaZaJednotkuBezDph < 0 || p.SazbaDph < 0)
            {
                MessageBox.Show("Zkontrolujte položky: vyplňte popis, kladné množství a nezápornou cenu i sazbu DPH.",
                    "Neplatná položka", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            p.Poradi = poradi++;
            // Math.Round on decimal rounds half to even, e.g. 2 × 10.50 at 21 % gives 21.00 net,
            // 4.41 VAT and 25.41 gross.
            p.CelkemBezDph = Math.Round(p.Mnozstvi * p.CenaZaJednotkuBezDph, 2);
            p.CastkaDph = Math.Round(p.CelkemBezDph * p.SazbaDph / 100m, 2);
            p.CelkemSDph = p.CelkemBezDph + p.CastkaDph;
            // Totals add the rounded item values, so they equal the sum of the rows shown in the
            // grid.
            bezDph += p.CelkemBezDph;
            dph += p.CastkaDph;
        }
        Objednavka.Polozky = _polozky.ToList();
        Objednavka.CelkemBezDph = bezDph;
        Objednavka.CelkemDph = dph;
        Objednavka.CelkemSDph = bezDph + dph;

        // If the callback returns false the window stays open for further changes.
        if (_ulozit!(Objednavka, ChkRucne.IsChecked ?? false))
            DialogResult = true;
    }

    private void AktualizovatSoucty()
    {
        // Uses the same rounding steps as the save, so the label shows what will be saved even
        // before the items' stored totals are updated.
        decimal bezDph = _polozky.Sum(p => Math.Round(p.Mnozstvi * p.CenaZaJednotkuBezDph, 2));
        decimal dph = _polozky.Sum(p => Math.Round(Math.Round(p.Mnozstvi * p.CenaZaJednotkuBezDph, 2) * p.SazbaDph / 100m, 2));
        TxtSoucty.Text = $"Bez DPH: {bezDph:N2} Kč   DPH: {dph:N2} Kč   Celkem: {bezDph + dph:N2} Kč";
    }

    /// <summary>
    /// Closes without calling the save callback; the working copy is dropped.
    /// </summary>
    private void BtnStorno_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
