/*
 * Edits a reusable template of a received invoice, held as a `PrijataFaktura` in `_data`. The
 * constructor opens one short-lived database context. It either reloads the stored template and
 * deserializes it, or builds a new invoice from the agenda defaults for the active year. It then
 * fills the form, and `_pripraveno` keeps selection handlers from acting while that happens. Items
 * live in `_polozky`, which is the grid source, and every change to them ends in
 * `PrepoctitSouhrn`. Saving copies the form back into `_data`, serializes it and writes the name
 * and JSON to the template row inside a transaction, leaving the saved Id in `UlozenyVzorId` for
 * the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class VzorPrijateFakturyEditOkno
{
    /// <summary>
    /// Null marks a new template: the title, and whether saving inserts or updates a row, both
    /// depend on it.
    /// </summary>
    private readonly VzorPrijateFaktury _vzor;
    /// <summary>
    /// Working copy that the form is filled from and written back into only on save, so until then
    /// its `PredkontaceId` and `TypDokladu` are the loaded values (`TypDokladu` also follows the
    /// combo after setup).
    /// </summary>
    private readonly PrijataFaktura _data;
    private readonly ObservableCollection<PolozkaPrijateFaktury> _polozky = new();
    private readonly NastaveniAgendy? _agenda;
    /// <summary>
    /// Stays false until the constructor finishes, so `CmbTypDokladu_SelectionChanged` ignores the
    /// selection set while filling the form.
    /// </summary>
    private bool _pripraveno;
    /// <summary>
    /// The last of the description, note and order-number boxes to get focus; symbols from the
    /// panel go there, or into the note if none has had focus yet.
    /// </summary>
    private TextBox? _posledniTextovePole;
    public int? UlozenyVzorId { get; private set; }

    public VzorPrijateFakturyEditOkno(VzorPrijateFaktury? vzor = null)
    {
        InitializeComponent();
        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(vynutit: false);
            if (vzor != null && vzor.Id > 0)
            {
                // The template is reloaded by Id rather than taken from the argument, and editing
                // fails at once if the row has been deleted meanwhile.
                _vzor = db.VzoryPrijateFaktury.AsNoTracking().SingleOrDefault(v => v.Id == vzor.Id)
                    ?? throw new InvalidOperationException("Upravovaný vzor přijaté faktury již v databázi neexistuje.");
                _data = VzoryPrijateFakturySluzba.Deserializovat(_vzor);
            }
            else
            {
                _vzor = null!;
                var row = AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok);
                _data = new PrijataFaktura
                {
                    UcetniRok = NastaveniProgramu.AktivniUcetniRok,
                    TypDokladu = "Faktura",
                    FormaUhrady = row?.VychoziFormaUhrady ?? "Převodem",
                    PredkontaceId = row?.VychoziPredkontacePrijateId
                };
            }
            // The agenda of the template's own year is preferred; if that year has none, the
            // active year's agenda decides VAT mode and the default rate.
            _agenda = AgendaSluzba.NacistAgenduProRok(db, _data.UcetniRok) ?? AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok);
            CmbDodavatele.ItemsSource = db.Adresar.AsNoTracking().OrderBy(a => a.Nazev).ToList();
            // Runs before `NacistPredkontace` below first queries posting rules through its own
            // context.
            PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        }

        Title = _vzor == null ? "Nový vzor přijaté faktury" : "Úprava vzoru přijaté faktury";
        TxtNazevVzoru.Text = _vzor?.Nazev ?? string.Empty;
        VyhledavaniKontaktu.Pripojit(TxtHledatKontakt, CmbDodavatele, true);
        TxtPopis.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtPopis;
        TxtPoznamka.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtPoznamka;
        TxtCisloObjednavky.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtCisloObjednavky;
        PanelSymbolu.NastavitDatum(NastaveniProgramu.PracovniDatum);
        PanelSymbolu.NastavitVlozeni(symbol =>
            PanelZastupnychSymbolu.VlozitDoTextBoxu(_posledniTextovePole ?? TxtPoznamka, symbol),
            "Vložit symbol do popisu dokladu nebo poznámky");
        PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
        // The handler is attached to an event on the service type, which would keep referring to
        // this window after it closes unless it is detached here.
        Closed += (_, _) => PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;
        // Must run before `NaplnitFormular`, which sets `CmbPredkontace.SelectedValue` and so
        // needs the list already loaded for the document type in `_data`.
        NacistPredkontace(_data.PredkontaceId);
        NaplnitFormular();
        AktualizovatRezimDph();
        _pripraveno = true;
    }

    private void NaplnitFormular()
    {
        foreach (ComboBoxItem item in CmbTypDokladu.Items)
        {
            if (item.Tag?.ToString() == _data.TypDokladu) { CmbTypDokladu.SelectedItem = item; break; }
        }
        TxtEvidencniCislo.Text = _data.EvidencniCisloDokladu ?? string.Empty;
        TxtVariabilniSymbol.Text = _data.VariabilniSymbol ?? string.Empty;
        TxtKonstantniSymbol.Text = _data.KonstantniSymbol ?? string.Empty;
        TxtCisloObjednavky.Text = _data.CisloObjednavky ?? string.Empty;
        TxtPopis.Text = _data.Popis ?? string.Empty;
        TxtPoznamka.Text = _data.Poznamka ?? string.Empty;
        TxtDodavatelNazev.Text = _data.DodavatelNazev ?? string.Empty;
        TxtDodavatelIco.Text = _data.DodavatelIco ?? string.Empty;
        TxtDodavatelDic.Text = _data.DodavatelDic ?? string.Empty;
        TxtDodavatelUlice.Text = _data.DodavatelUlice ?? string.Empty;
        TxtDodavatelMesto.Text = _data.DodavatelMesto ?? string.Empty;
        TxtDodavatelPsc.Text = _data.DodavatelPsc ?? string.Empty;
        // Detached so that selecting the stored contact does not overwrite the supplier fields
        // saved in the template with the contact's current address-book data.
        CmbDodavatele.SelectionChanged -= CmbDodavatele_SelectionChanged;
        if (_data.KontaktId.HasValue)
        {
            CmbDodavatele.SelectedItem = (CmbDodavatele.ItemsSource as System.Collections.Generic.IEnumerable<Kontakt> ?? Array.Empty<Kontakt>())
                .FirstOrDefault(k => k.Id == _data.KontaktId.Value);
        }
        CmbDodavatele.SelectionChanged += CmbDodavatele_SelectionChanged;
        // Matching is ordinal: a stored value that differs from the fixed items even in letter
        // case gets its own added item below, so the stored text is kept on save; an empty or
        // whitespace value becomes "Převodem".
        CmbFormaUhrady.SelectedItem = CmbFormaUhrady.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Content?.ToString(), _data.FormaUhrady, StringComparison.Ordinal));
        if (CmbFormaUhrady.SelectedItem == null)
        {
            var item = new ComboBoxItem { Content = string.IsNullOrWhiteSpace(_data.FormaUhrady) ? "Převodem" : _data.FormaUhrady };
            CmbFormaUhrady.Items.Add(item);
            CmbFormaUhrady.SelectedItem = item;
        }
        CmbPredkontace.SelectedValue = _data.PredkontaceId;
        AktualizovatInfoPredkontace();
        // The grid holds the deserialized item objects themselves, in `Poradi` order.
        foreach (var polozka in _data.Polozky.OrderBy(x => x.Poradi)) _polozky.Add(polozka);
        GridPolozky.ItemsSource = _polozky;
        PrepoctitSouhrn();
    }

    private void AktualizovatRezimDph()
    {
        // VAT columns and the base and VAT totals show only when an agenda was found and it is a
        // VAT payer; the gross total always shows.
        var viditelne = _agenda?.JePlatceDph == true ? Visibility.Visible : Visibility.Collapsed;
        SloupecCenaBezDph.Visibility = SloupecSazbaDph.Visibility = SloupecZaklad.Visibility = SloupecDph.Visibility = viditelne;
        TxtCelkemBezDph.Visibility = TxtCelkemDph.Visibility = viditelne;
    }

    private void CmbTypDokladu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pripraveno || CmbTypDokladu.SelectedItem is not ComboBoxItem item || item.Tag is not string typ) return;
        _data.TypDokladu = typ;
        // Passing null keeps the current selection only if it has the new movement type; switching
        // from Faktura to Dobropis changes the filter from "Vydej" to "Prijem", so a previous rule
        // drops out and the selection is cleared.
        NacistPredkontace(null);
    }

    private void OnPredkontaceZmeneny(int? novaId) => NacistPredkontace(novaId);

    private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
    {
        var okno = new PredkontaceOkno { Owner = this };
        okno.ShowDialog();
        // If nothing was saved in the dialog, the preferred Id is presumably null and the current
        // selection is kept when it is still listed.
        NacistPredkontace(okno.PosledniUlozeneId);
    }

    private void NacistPredkontace(int? preferovaneId = null)
    {
        using var db = new UcetniDatabaze();
        var vybranaId = CmbPredkontace.SelectedValue is int id ? id : (int?)null;
        var typPohybu = _data.TypDokladu == "Dobropis" ? "Prijem" : "Vydej";
        // Inactive rules are hidden except the one the template was loaded with, so an old
        // template still shows its rule.
        var polozky = db.Predkontace.AsNoTracking()
            .Where(p => p.TypPohybu == typPohybu && (p.Aktivni || p.Id == _data.PredkontaceId))
            .OrderBy(p => p.Zkratka)
            .ToList();
        CmbPredkontace.ItemsSource = polozky;
        // Preference order: the requested Id, then the current selection, then nothing; an Id is
        // taken only if it survived the filter.
        if (preferovaneId.HasValue && polozky.Any(p => p.Id == preferovaneId.Value))
            CmbPredkontace.SelectedValue = preferovaneId.Value;
        else if (vybranaId.HasValue && polozky.Any(p => p.Id == vybranaId.Value))
            CmbPredkontace.SelectedValue = vybranaId.Value;
        else
            CmbPredkontace.SelectedValue = null;
        AktualizovatInfoPredkontace();
    }

    private void CmbPredkontace_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AktualizovatInfoPredkontace();
    }

    private void AktualizovatInfoPredkontace()
    {
        // Guards against calls made before the named text block exists.
        if (TxtInfoPredkontace == null) return;
        if (CmbPredkontace.SelectedItem is Predkontace predkontace)
        {
            TxtInfoPredkontace.Text = $"{predkontace.DanovyDopadPopis} {predkontace.TypPohybuPopis} – {predkontace.SloupecDeniku}";
            TxtInfoPredkontace.Foreground = predkontace.JeDanovy
                ? System.Windows.Media.Brushes.ForestGreen
                : System.Windows.Media.Brushes.SteelBlue;
        }
        else
        {
            TxtInfoPredkontace.Text = string.Empty;
        }
    }

    private void CmbDodavatele_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection returns here, so the supplier text fields keep their values while
        // the saved `KontaktId` becomes null.
        if (CmbDodavatele.SelectedItem is not Kontakt kontakt) return;
        // Falls back to the combo's copy of the contact when no current record is returned.
        var aktualni = VyhledavaniKontaktu.NacistAktualniKontakt(kontakt) ?? kontakt;
        TxtDodavatelNazev.Text = aktualni.Nazev;
        TxtDodavatelIco.Text = aktualni.Ico;
        TxtDodavatelDic.Text = aktualni.Dic ?? string.Empty;
        TxtDodavatelUlice.Text = aktualni.Ulice;
        TxtDodavatelMesto.Text = aktualni.Mesto;
        TxtDodavatelPsc.Text = aktualni.Psc;
    }

    private void BtnZrusitKontakt_Click(object sender, RoutedEventArgs e) => CmbDodavatele.SelectedItem = null;

    private void BtnOtevritAdresar_Click(object sender, RoutedEventArgs e)
    {
        TxtHledatKontakt.Clear();
        VyhledavaniKontaktu.VybratZAdresare(this, CmbDodavatele, CmbDodavatele_SelectionChanged);
    }

    private async void BtnAres_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the typed IČO is not usable; the request is not sent.
        var ico = IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text);
        if (ico == null)
        {
            MessageBox.Show(this, "Zadejte IČO obsahující nejvýše osm číslic.", "ARES", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Disabled for the duration of the await so repeated clicks do not start overlapping
        // requests; `finally` re-enables it on every path.
        BtnAres.IsEnabled = false;
        try
        {
            var subjekt = await AresSluzba.NacistPodleIcoAsync(ico);
            if (subjekt == null)
            {
                MessageBox.Show(this, "Subjekt nebyl v ARES nalezen.", "ARES", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The contact is cleared first; its handler returns early on null, so the fields below
            // take the register data and the template no longer links to an address-book contact.
            CmbDodavatele.SelectedItem = null;
            TxtDodavatelIco.Text = subjekt.Ico;
            TxtDodavatelNazev.Text = subjekt.Nazev;
            TxtDodavatelDic.Text = subjekt.Dic ?? string.Empty;
            TxtDodavatelUlice.Text = subjekt.Ulice;
            TxtDodavatelMesto.Text = subjekt.Mesto;
            TxtDodavatelPsc.Text = subjekt.Psc;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or ArgumentException)
        {
            MessageBox.Show(this, "Údaje z ARES se nepodařilo načíst:\n" + ex.Message, "ARES", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnAres.IsEnabled = true;
        }
    }

    private void PridatPolozku(bool souhrn)
    {
        // A summary amount may only be the first item of an empty template.
        if (souhrn && _polozky.Count > 0)
        {
            MessageBox.Show(this, "Vzor už obsahuje položky. Souhrnnou částku lze zadat pouze do prázdného vzoru.", "Souhrnná částka", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The default rate is the agenda's base rate rounded to a whole number, or 21 without an
        // agenda.
        var okno = new PolozkaPrijateFakturyEditOkno(null, _agenda?.JePlatceDph == true, souhrn, (int)Math.Round(_agenda?.ZakladniSazbaDph ?? 21), jeVzor: true) { Owner = this };
        if (okno.ShowDialog() != true) return;
        // Appends at the end: with three items the new one gets `Poradi` 4.
        okno.Polozka.Poradi = _polozky.Count + 1;
        _polozky.Add(okno.Polozka);
        GridPolozky.SelectedItem = okno.Polozka;
        PrepoctitSouhrn();
    }

    private void BtnPridatPolozku_Click(object sender, RoutedEventArgs e) => PridatPolozku(false);
    private void BtnSouhrn_Click(object sender, RoutedEventArgs e) => PridatPolozku(true);

    private void UpravitPolozku(bool kopirovat)
    {
        if (GridPolozky.SelectedItem is not PolozkaPrijateFaktury puvodni)
        {
            MessageBox.Show(this, "Vyberte položku.", "Položky vzoru", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var okno = new PolozkaPrijateFakturyEditOkno(puvodni, _agenda?.JePlatceDph == true, false, 21, jeVzor: true) { Owner = this };
        if (okno.ShowDialog() != true) return;
        var upravena = okno.Polozka;
        // A copy goes to the end with the next number; an edit takes the original's place and
        // number.
        if (kopirovat) { upravena.Poradi = _polozky.Count + 1; _polozky.Add(upravena); }
        else { upravena.Poradi = puvodni.Poradi; _polozky[_polozky.IndexOf(puvodni)] = upravena; }
        GridPolozky.SelectedItem = upravena;
        PrepoctitSouhrn();
    }

    private void BtnUpravitPolozku_Click(object sender, RoutedEventArgs e) => UpravitPolozku(false);
    private void BtnKopirovatPolozku_Click(object sender, RoutedEventArgs e) => UpravitPolozku(true);

    private void GridPolozky_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks that land inside a row open the editor, not those on headers or empty
        // grid space.
        if (ItemsControl.ContainerFromElement(GridPolozky, e.OriginalSource as DependencyObject) is DataGridRow)
            UpravitPolozku(false);
    }

    private void BtnOdebratPolozku_Click(object sender, RoutedEventArgs e)
    {
        if (GridPolozky.SelectedItem is not PolozkaPrijateFaktury polozka) return;
        _polozky.Remove(polozka);
        // Renumbers so `Poradi` stays 1..n without gaps: removing item 2 of three turns 1, 3 into
        // 1, 2.
        for (int i = 0; i < _polozky.Count; i++) _polozky[i].Poradi = i + 1;
        PrepoctitSouhrn();
    }

    private void PrepoctitSouhrn()
    {
        decimal zaklad = 0, dph = 0, celkem = 0;
        foreach (var polozka in _polozky)
        {
            // Each item is recalculated before its amounts are added, so totals never use stale
            // values.
            polozka.Prepocitat();
            zaklad += polozka.CelkemBezDph;
            dph += polozka.CastkaDph;
            celkem += polozka.CelkemSDph;
        }
        TxtCelkemBezDph.Text = $"Základ: {zaklad:N2} Kč";
        TxtCelkemDph.Text = $"DPH: {dph:N2} Kč";
        TxtCelkemSDph.Text = $"Celkem: {celkem:N2} Kč";
        // Refreshes the rows so recalculated amounts and changed numbers appear in the grid.
        GridPolozky.Items.Refresh();
    }

    private void BtnUlozitVzor_Click(object sender, RoutedEventArgs e)
    {
        var nazev = TxtNazevVzoru.Text.Trim();
        if (string.IsNullOrWhiteSpace(nazev))
        {
            MessageBox.Show(this, "Zadejte název vzoru.", "Uložit vzor", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtNazevVzoru.Focus();
            return;
        }
        // Document type and payment method fall back to "Faktura" and "Převodem" when nothing is
        // selected.
        _data.TypDokladu = (CmbTypDokladu.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Faktura";
        // A template carries no document number.
        _data.CisloDokladu = string.Empty;
        _data.EvidencniCisloDokladu = TxtEvidencniCislo.Text.Trim();
        // Optional fields store null when blank; the others store trimmed text, possibly empty.
        _data.CisloObjednavky = string.IsNullOrWhiteSpace(TxtCisloObjednavky.Text) ? null : TxtCisloObjednavky.Text.Trim();
        _data.VariabilniSymbol = TxtVariabilniSymbol.Text.Trim();
        _data.KonstantniSymbol = string.IsNullOrWhiteSpace(TxtKonstantniSymbol.Text) ? null : TxtKonstantniSymbol.Text.Trim();
        _data.FormaUhrady = (CmbFormaUhrady.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Převodem";
        _data.KontaktId = (CmbDodavatele.SelectedItem as Kontakt)?.Id;
        _data.DodavatelNazev = TxtDodavatelNazev.Text.Trim();
        _data.DodavatelIco = TxtDodavatelIco.Text.Trim();
        _data.DodavatelDic = string.IsNullOrWhiteSpace(TxtDodavatelDic.Text) ? null : TxtDodavatelDic.Text.Trim();
        _data.DodavatelUlice = TxtDodavatelUlice.Text.Trim();
        _data.DodavatelMesto = TxtDodavatelMesto.Text.Trim();
        _data.DodavatelPsc = TxtDodavatelPsc.Text.Trim();
        _data.PredkontaceId = CmbPredkontace.SelectedValue is int predkontaceId ? predkontaceId : (int?)null;
        _data.Popis = string.IsNullOrWhiteSpace(TxtPopis.Text) ? null : TxtPopis.Text.Trim();
        _data.Poznamka = string.IsNullOrWhiteSpace(TxtPoznamka.Text) ? null : TxtPoznamka.Text.Trim();
        // Items are copied into new objects numbered by their position, with only the listed
        // fields and trimmed descriptions, after each original is recalculated.
        _data.Polozky = _polozky.Select((p, index) =>
        {
            p.Prepocitat();
            return new PolozkaPrijateFaktury
            {
                Poradi = index + 1,
                Popis = p.Popis.Trim(),
                Mnozstvi = p.Mnozstvi,
                Jednotka = p.Jednotka,
                CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                SazbaDph = p.SazbaDph,
                CelkemBezDph = p.CelkemBezDph,
                CastkaDph = p.CastkaDph,
                CelkemSDph = p.CelkemSDph
            };
        }).ToList();
        // Header totals are sums of the copied item amounts, matching what the summary line
        // showed.
        _data.CelkemBezDph = _data.Polozky.Sum(p => p.CelkemBezDph);
        _data.CelkemDph = _data.Polozky.Sum(p => p.CastkaDph);
        _data.CelkemSDph = _data.Polozky.Sum(p => p.CelkemSDph);
        var data = VzoryPrijateFakturySluzba.Serializovat(_data);
        try
        {
            using (PracujiOkno.Zobrazit(this, "Program pracuje…", "Ukládám vzor přijaté faktury…"))
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat(vynutit: false);
                // Insert or update and commit happen as one step; an exception before `Commit`
                // leaves the transaction uncommitted.
                using var transakce = db.Database.BeginTransaction();
                if (_vzor == null)
                {
                    var vzor = new VzorPrijateFaktury { Nazev = nazev, DataJson = data };
                    db.VzoryPrijateFaktury.Add(vzor);
                    db.SaveChanges();
                    UlozenyVzorId = vzor.Id;
                }
                else
                {
                    // Fails if the template was deleted while the dialog was open.
                    var ulozen = db.VzoryPrijateFaktury.Find(_vzor.Id) ?? throw new InvalidOperationException("Upravovaný vzor již v databázi neexistuje.");
                    ulozen.Nazev = nazev;
                    ulozen.DataJson = data;
                    db.SaveChanges();
                    UlozenyVzorId = ulozen.Id;
                }
                transakce.Commit();
            }
            // Reached only after the progress object and the context have been disposed at the end
            // of the block.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // When the licence dialog reports that it handled the exception, the generic error box
            // is skipped; in both cases the window stays open with the entered data.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
            MessageBox.Show(this, "Vzor se nepodařilo uložit:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnStorno_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
