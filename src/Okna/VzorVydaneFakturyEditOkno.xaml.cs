/*
 * Edits one saved invoice template. The constructor either reloads an existing template from the
 * database and deserializes it, or builds a new invoice with defaults from the active year's
 * agenda settings. It also loads contacts and posting rules and fills the controls. Event handlers
 * stay idle until _pripraveno is set, so filling the form does not write back into _data. Item
 * dialogs and discount edits end in PreroctetSouhrn, which recomputes the totals kept in _data.
 * Saving copies the controls into _data, clears the document number, serializes to JSON, and
 * inserts or updates the row inside a transaction.
 */
using System.Globalization;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>Editor vzoru vydané faktury. Vzor nikdy neukládá číslo dokladu.</summary>
public partial class VzorVydaneFakturyEditOkno : Window
{
    /// <summary>
    /// Set during saving from the Id of the inserted or updated row. It stays null when the dialog
    /// is cancelled or saving fails before that point.
    /// </summary>
    public int? UlozenyVzorId { get; private set; }
    /// <summary>
    /// Null for a new template. Its Id decides between insert and update when saving.
    /// </summary>
    private readonly VzorFaktury? _vzor;
    /// <summary>
    /// Working copy that every control reads from and writes to. It is built in memory and only its
    /// serialized JSON reaches the database.
    /// </summary>
    private readonly VydanaFaktura _data;
    /// <summary>
    /// Holds active posting rules plus the one _data currently references, even if inactive, so an
    /// older template keeps its selection. It is filtered by movement type before being shown.
    /// </summary>
    private readonly List<Predkontace> _predkontace = [];
    /// <summary>
    /// Settings for the template's year, falling back to the active year. It may be null, in which
    /// case item dialogs get null and the default unit "hod.".
    /// </summary>
    private NastaveniAgendy? _agenda;
    /// <summary>
    /// Stays false while the constructor fills the controls, so the SelectionChanged and
    /// TextChanged handlers raised by that filling neither overwrite _data nor recompute the totals
    /// early.
    /// </summary>
    private bool _pripraveno;
    /// <summary>
    /// The last of the note, text-above-items or order-number boxes to receive keyboard focus.
    /// Symbols are inserted there, or into the note while it is null.
    /// </summary>
    private TextBox? _posledniTextovePole;

    /// <summary>
    /// Pass an existing template to edit it; pass null, or one with Id 0, to create a new one.
    /// </summary>
    public VzorVydaneFakturyEditOkno(VzorFaktury? vzor = null)
    {
        InitializeComponent();
        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            if (vzor is { Id: > 0 })
            {
                // Rereads the row instead of using the passed object. This throws if the template
                // was deleted in the meantime.
                _vzor = db.VzoryFaktur.AsNoTracking().SingleOrDefault(v => v.Id == vzor.Id)
                    ?? throw new InvalidOperationException("Upravovaný vzor vydané faktury již v databázi neexistuje.");
                _data = VzorFakturySluzba.Deserializovat(_vzor);
            }
            else
            {
                _vzor = null;
                var agendaNova = AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok);
                _data = new VydanaFaktura
                {
                    UcetniRok = NastaveniProgramu.AktivniUcetniRok,
                    TypDokladu = "Faktura",
                    FormaUhrady = agendaNova?.VychoziFormaUhrady ?? "Převodem",
                    VystavenoPlatcemDph = agendaNova?.JePlatceDph ?? false,
                    PredkontaceId = agendaNova?.VychoziPredkontaceVydaneId,
                    TextNadPolozkami = agendaNova?.VychoziTextPredPolozkami
                };
            }
            // Agenda for the template's own year. The fallback covers a year that has no settings.
            _agenda = AgendaSluzba.NacistAgenduProRok(db, _data.UcetniRok)
                ?? AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok);
            CmbAdresar.ItemsSource = db.Adresar.AsNoTracking().OrderBy(a => a.Nazev).ToList();
            PredkontaceSluzba.ZajistitVychoziPredkontace(db);
            // The OR keeps an inactive rule that the template already uses.
            _predkontace.AddRange(db.Predkontace.AsNoTracking().Where(p => p.Aktivni || p.Id == _data.PredkontaceId).OrderBy(p => p.Zkratka).ToList());
        }

        Title = _vzor == null ? "Nový vzor vydané faktury" : "Úprava vzoru vydané faktury";
        TxtNazevVzoru.Text = _vzor?.Nazev ?? string.Empty;
        // The flag is forced off whatever the template held, and the checkbox is disabled. As a
        // result, PreroctetSouhrn zeroes every item's VAT rate and saving stores false.
        _data.VystavenoPlatcemDph = false;
        ChkPlatceDph.IsChecked = _data.VystavenoPlatcemDph;
        ChkPlatceDph.IsEnabled = false;
        ChkPlatceDph.ToolTip = "V této verzi programu (1.0.8-beta) je podporována pouze evidence pro neplátce DPH.";
        VyhledavaniKontaktu.Pripojit(TxtHledatKontakt, CmbAdresar, hledatVAresari: true);
        TxtPoznamka.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtPoznamka;
        TxtTextNadPolozkami.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtTextNadPolozkami;
        TxtCisloObjednavky.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtCisloObjednavky;
        PanelSymbolu.NastavitDatum(NastaveniProgramu.PracovniDatum);
        PanelSymbolu.NastavitVlozeni(s => PanelZastupnychSymbolu.VlozitDoTextBoxu(_posledniTextovePole ?? TxtPoznamka, s), "Vložit symbol do poznámky nebo naposledy vybraného textového pole");
        // Subscribes to a static event, so the handler is removed on Closed. Otherwise the closed
        // window would stay referenced and keep reacting.
        PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
        Closed += (_, _) => PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;

        // Order matters: fill the controls while handlers are idle, then enable them, then compute
        // the totals once.
        NaplnitFormular();
        _pripraveno = true;
        PreroctetSouhrn();
    }

    private void NaplnitFormular()
    {
        // Matches on Tag. If no item matches, the selection from the XAML stays.
        foreach (ComboBoxItem item in CmbTypDokladu.Items)
            if (item.Tag?.ToString() == _data.TypDokladu) { CmbTypDokladu.SelectedItem = item; break; }
        CmbFormaUhrady.SelectedItem = CmbFormaUhrady.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Content?.ToString(), _data.FormaUhrady, StringComparison.Ordinal));
        // A payment form missing from the list is added as a new item, so saving keeps it. An
        // empty value becomes "Převodem".
        if (CmbFormaUhrady.SelectedItem == null)
        {
            var novaPolozka = new ComboBoxItem { Content = string.IsNullOrWhiteSpace(_data.FormaUhrady) ? "Převodem" : _data.FormaUhrady };
            CmbFormaUhrady.Items.Add(novaPolozka);
            CmbFormaUhrady.SelectedItem = novaPolozka;
        }
        TxtCisloObjednavky.Text = _data.CisloObjednavky ?? string.Empty;
        TxtVariabilniSymbol.Text = _data.VariabilniSymbol ?? string.Empty;
        TxtKonstantniSymbol.Text = _data.KonstantniSymbol ?? string.Empty;
        TxtSpecifickySymbol.Text = _data.SpecifickySymbol ?? string.Empty;
        TxtOdberatelNazev.Text = _data.OdberatelNazev ?? string.Empty;
        TxtOdberatelIco.Text = _data.OdberatelIco ?? string.Empty;
        TxtOdberatelDic.Text = _data.OdberatelDic ?? string.Empty;
        TxtOdberatelUlice.Text = _data.OdberatelUlice ?? string.Empty;
        TxtOdberatelMesto.Text = _data.OdberatelMesto ?? string.Empty;
        TxtOdberatelPsc.Text = _data.OdberatelPsc ?? string.Empty;
        TxtPoznamka.Text = _data.Poznamka ?? string.Empty;
        TxtTextNadPolozkami.Text = _data.TextNadPolozkami ?? string.Empty;
        // Selecting the contact here does not copy address-book data, because _pripraveno is still
        // false. The customer fields keep the values stored in the template.
        if (_data.KontaktId.HasValue)
            CmbAdresar.SelectedItem = (CmbAdresar.ItemsSource as IEnumerable<Kontakt> ?? Array.Empty<Kontakt>()).FirstOrDefault(k => k.Id == _data.KontaktId.Value);
        AktualizovatNabidkuPredkontaci(_data.PredkontaceId);
        // A saved total at or above the item sum leaves the box unchanged.
        if (VzorFakturySluzba.SlevaZUlozenychSouctu(_data) is { } sleva) TxtCelkovaSleva.Text = sleva;
        GridPolozky.ItemsSource = _data.Polozky;
    }

    /// <summary>
    /// Reacts only to user changes after initialization. The grid is refreshed because
    /// recalculation changes values inside the items.
    /// </summary>
    private void ChkPlatceDph_Changed(object sender, RoutedEventArgs e)
    {
        if (!_pripraveno) return;
        _data.VystavenoPlatcemDph = ChkPlatceDph.IsChecked == true;
        PreroctetSouhrn();
        GridPolozky.Items.Refresh();
    }

    /// <summary>
    /// Switching between invoice and credit note changes which posting rules apply, so the offer is
    /// rebuilt.
    /// </summary>
    private void CmbTypDokladu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pripraveno) return;
        if (CmbTypDokladu.SelectedItem is ComboBoxItem { Tag: string typ })
        {
            _data.TypDokladu = typ;
            AktualizovatNabidkuPredkontaci();
        }
    }

    /// <summary>
    /// Reloads the rule list after a rule is created or changed elsewhere, and prefers the Id
    /// reported by the event.
    /// </summary>
    private void OnPredkontaceZmeneny(int? novaId)
    {
        if (!_pripraveno) return;
        using var db = new UcetniDatabaze();
        _predkontace.Clear();
        _predkontace.AddRange(db.Predkontace.AsNoTracking().Where(p => p.Aktivni || p.Id == _data.PredkontaceId).OrderBy(p => p.Zkratka).ToList());
        AktualizovatNabidkuPredkontaci(novaId);
    }

    private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
    {
        var okno = new PredkontaceOkno { Owner = this };
        okno.ShowDialog();
        // Runs even when the dialog was cancelled. A null Id then keeps the current selection if
        // it is still offered.
        OnPredkontaceZmeneny(okno.PosledniUlozeneId);
    }

    /// <summary>
    /// Selection preference is the requested Id, then the previous selection, then none; each is
    /// used only if present in the new list. For example, switching to Dobropis drops a previously
    /// selected Prijem rule, so the selection is cleared.
    /// </summary>
    private void AktualizovatNabidkuPredkontaci(int? preferovaneId = null)
    {
        // Captured before ItemsSource is replaced, because replacing the source can reset
        // SelectedValue.
        int? vybranaId = CmbPredkontace.SelectedValue is int id ? id : null;
        var typPohybu = _data.TypDokladu == "Dobropis" ? "Vydej" : "Prijem";
        var nabidka = _predkontace.Where(p => p.TypPohybu == typPohybu).ToList();
        CmbPredkontace.ItemsSource = nabidka;
        if (preferovaneId.HasValue && nabidka.Any(p => p.Id == preferovaneId.Value)) CmbPredkontace.SelectedValue = preferovaneId.Value;
        else if (vybranaId.HasValue && nabidka.Any(p => p.Id == vybranaId.Value)) CmbPredkontace.SelectedValue = vybranaId.Value;
        else CmbPredkontace.SelectedValue = null;
        AktualizovatInfoPredkontace();
    }

    private void CmbPredkontace_SelectionChanged(object sender, SelectionChangedEventArgs e) => AktualizovatInfoPredkontace();

    private void AktualizovatInfoPredkontace()
    {
        // The handler can fire during InitializeComponent, before this text block exists.
        if (TxtInfoPredkontace == null) return;
        if (CmbPredkontace.SelectedItem is Predkontace predkontace)
        {
            TxtInfoPredkontace.Text = $"{predkontace.DanovyDopadPopis} {predkontace.TypPohybuPopis} – {predkontace.SloupecDeniku}";
            // Tax-relevant rules are shown in green, the others in blue.
            TxtInfoPredkontace.Foreground = predkontace.JeDanovy ? Brushes.ForestGreen : Brushes.SteelBlue;
        }
        else TxtInfoPredkontace.Text = string.Empty;
    }

    /// <summary>
    /// Copies the current address-book data into the customer fields; a fresh read is preferred
    /// over the cached list item. Clearing the selection leaves the fields as they are.
    /// </summary>
    private void CmbAdresar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pripraveno) return;
        if (CmbAdresar.SelectedItem is Kontakt vybranyKontakt)
        {
            var kontakt = VyhledavaniKontaktu.NacistAktualniKontakt(vybranyKontakt) ?? vybranyKontakt;
            TxtOdberatelNazev.Text = kontakt.Nazev;
            TxtOdberatelIco.Text = kontakt.Ico ?? string.Empty;
            TxtOdberatelDic.Text = kontakt.Dic ?? string.Empty;
            TxtOdberatelUlice.Text = kontakt.Ulice ?? string.Empty;
            TxtOdberatelMesto.Text = kontakt.Mesto ?? string.Empty;
            TxtOdberatelPsc.Text = kontakt.Psc ?? string.Empty;
        }
    }

    private void BtnOtevritKontakt_Click(object sender, RoutedEventArgs e)
    {
        // Clears the quick-search text before the picker opens.
        TxtHledatKontakt.Clear();
        VyhledavaniKontaktu.VybratZAdresare(this, CmbAdresar, CmbAdresar_SelectionChanged);
    }

    private void BtnZrusitKontakt_Click(object sender, RoutedEventArgs e) => CmbAdresar.SelectedItem = null;

    /// <summary>
    /// Fills the customer fields from the public company register. The selected contact is not
    /// changed, so KontaktId stays as it was.
    /// </summary>
    private async void BtnNacistAres_Click(object sender, RoutedEventArgs e)
    {
        var ico = TxtOdberatelIco.Text.Trim();
        // An empty value or one longer than 8 characters is rejected before any request is made.
        if (string.IsNullOrWhiteSpace(ico) || ico.Length > 8)
        {
            MessageBox.Show(this, "Zadejte platné 8místné IČO.", "ARES", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ico = ico.PadLeft(8, '0');
        TxtOdberatelIco.Text = ico;
        // Disabled during the request to prevent repeated clicks. The finally block re-enables it
        // on every path out of the try, including the not-found return.
        BtnNacistAres.IsEnabled = false;
        try
        {
            var data = await AresSluzba.NacistPodleIcoAsync(ico);
            if (data == null)
            {
                MessageBox.Show(this, "Subjekt s tímto IČO nebyl v registru ARES nalezen.", "ARES", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            TxtOdberatelNazev.Text = data.Nazev;
            TxtOdberatelDic.Text = data.Dic ?? string.Empty;
            TxtOdberatelUlice.Text = data.Ulice;
            TxtOdberatelMesto.Text = data.Mesto;
            TxtOdberatelPsc.Text = data.Psc;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or ArgumentException)
        {
            MessageBox.Show(this, "Údaje z ARES se nepodařilo načíst:\n" + ex.Message, "ARES", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { BtnNacistAres.IsEnabled = true; }
    }

    private void BtnPridatPolozku_Click(object sender, RoutedEventArgs e)
    {
        // New items are appended, and Poradi continues the sequence as count + 1.
        var okno = new PolozkaEditOkno(null, _data.VystavenoPlatcemDph, _agenda, _agenda?.VychoziJednotka ?? "hod.", jeVzor: true) { Owner = this };
        if (okno.ShowDialog() == true)
        {
            var polozka = okno.Polozka;
            polozka.Poradi = _data.Polozky.Count + 1;
            _data.Polozky.Add(polozka);
            ObnovitTabulkuPolozek();
        }
    }

    private void BtnUpravitPolozku_Click(object sender, RoutedEventArgs e) => UpravitVybranouPolozku();
    private void GridPolozky_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opens the editor only when the double-click lands on a row, not on headers or empty
        // space.
        if (ItemsControl.ContainerFromElement(GridPolozky, e.OriginalSource as DependencyObject) is System.Windows.Controls.DataGridRow) UpravitVybranouPolozku();
    }

    private void UpravitVybranouPolozku()
    {
        if (GridPolozky.SelectedItem is not PolozkaVydaneFaktury polozka)
        {
            MessageBox.Show(this, "Vyberte prosím položku, kterou chcete upravit.", "Položky vzoru", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var okno = new PolozkaEditOkno(polozka, _data.VystavenoPlatcemDph, _agenda, _agenda?.VychoziJednotka ?? "hod.", jeVzor: true) { Owner = this };
        // The dialog edits the item in place, so only a refresh and recalculation are needed.
        if (okno.ShowDialog() == true) ObnovitTabulkuPolozek();
    }

    private void BtnKopirovatPolozku_Click(object sender, RoutedEventArgs e)
    {
        if (GridPolozky.SelectedItem is not PolozkaVydaneFaktury puvodni)
        {
            MessageBox.Show(this, "Vyberte prosím položku, kterou chcete zkopírovat.", "Položky vzoru", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Copies the item's fields into a new object, clearing the serial number. Poradi is
        // assigned only when the dialog is confirmed; cancelling discards the copy.
        var kopie = new PolozkaVydaneFaktury
        {
            Popis = puvodni.Popis,
            Mnozstvi = puvodni.Mnozstvi,
            Jednotka = puvodni.Jednotka,
            CenaZaJednotkuBezDph = puvodni.CenaZaJednotkuBezDph,
            SazbaDph = puvodni.SazbaDph,
            ZarucniDoba = puvodni.ZarucniDoba,
            SerioveCislo = string.Empty,
            SkladovaPolozkaId = puvodni.SkladovaPolozkaId
        };
        var okno = new PolozkaEditOkno(kopie, _data.VystavenoPlatcemDph, _agenda, _agenda?.VychoziJednotka ?? "hod.", jeVzor: true) { Owner = this };
        if (okno.ShowDialog() == true)
        {
            var polozka = okno.Polozka;
            polozka.Poradi = _data.Polozky.Count + 1;
            _data.Polozky.Add(polozka);
            ObnovitTabulkuPolozek();
        }
    }

    private void BtnSmazatPolozku_Click(object sender, RoutedEventArgs e)
    {
        if (GridPolozky.SelectedItem is not PolozkaVydaneFaktury polozka) return;
        _data.Polozky.Remove(polozka);
        // Renumbers from 1 to keep the order contiguous. For example, removing the second of three
        // items leaves Poradi 1 and 2.
        for (var i = 0; i < _data.Polozky.Count; i++) _data.Polozky[i].Poradi = i + 1;
        ObnovitTabulkuPolozek();
    }

    private void ObnovitTabulkuPolozek()
    {
        // Rebinding through null makes the grid reread the collection and the changed item values.
        GridPolozky.ItemsSource = null;
        GridPolozky.ItemsSource = _data.Polozky;
        PreroctetSouhrn();
    }

    private void TxtCelkovaSleva_TextChanged(object sender, TextChangedEventArgs e) { if (_pripraveno) PreroctetSouhrn(); }

    /// <summary>
    /// Recalculates every item and sums the totals, then applies the overall discount and stores
    /// the rounded results in _data. Those stored totals are what gets serialized.
    /// </summary>
    private void PreroctetSouhrn()
    {
        // Guards against calls made before the named controls exist.
        if (TxtCelkovaSleva == null || TxtCelkemBezDph == null) return;
        VzorFakturySluzba.SpocitatSouhrn(_data, TxtCelkovaSleva.Text);
        TxtCelkemBezDph.Text = _data.CelkemBezDph.ToString("N2");
        TxtCelkemDph.Text = _data.CelkemDph.ToString("N2");
        TxtCelkemSDph.Text = _data.CelkemSDph.ToString("N2");
    }

    /// <summary>
    /// Validates the name, discount and payment form in that order, and stops at the first failure.
    /// The document number is always cleared before serializing.
    /// </summary>
    private void BtnUlozitVzor_Click(object sender, RoutedEventArgs e)
    {
        var nazev = TxtNazevVzoru.Text.Trim();
        if (string.IsNullOrWhiteSpace(nazev))
        {
            MessageBox.Show(this, "Zadejte název vzoru.", "Uložit vzor", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtNazevVzoru.Focus();
            return;
        }
        // Empty text fails parsing, so saving needs an explicit number; 0 is allowed here.
        if (!decimal.TryParse(TxtCelkovaSleva.Text.Replace(".", ","), out var slevaUlozena)
            || slevaUlozena < 0 || slevaUlozena > 100)
        {
            MessageBox.Show(this, "Zadejte platnou slevu od 0 do 100 %.", "Chybná sleva", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtCelkovaSleva.Focus();
            return;
        }
        if (CmbFormaUhrady.SelectedItem is not ComboBoxItem { Content: string formaUhrady })
        {
            MessageBox.Show(this, "Vyberte formu úhrady.", "Uložit vzor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _data.TypDokladu = (CmbTypDokladu.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Faktura";
        // Templates never carry a document number.
        _data.CisloDokladu = string.Empty;
        _data.VariabilniSymbol = TxtVariabilniSymbol.Text.Trim();
        _data.KonstantniSymbol = TxtKonstantniSymbol.Text.Trim();
        _data.SpecifickySymbol = TxtSpecifickySymbol.Text.Trim();
        _data.CisloObjednavky = TxtCisloObjednavky.Text.Trim();
        _data.FormaUhrady = formaUhrady;
        _data.KontaktId = (CmbAdresar.SelectedItem as Kontakt)?.Id;
        _data.OdberatelNazev = TxtOdberatelNazev.Text.Trim();
        _data.OdberatelIco = TxtOdberatelIco.Text.Trim();
        _data.OdberatelDic = TxtOdberatelDic.Text.Trim();
        _data.OdberatelUlice = TxtOdberatelUlice.Text.Trim();
        _data.OdberatelMesto = TxtOdberatelMesto.Text.Trim();
        _data.OdberatelPsc = TxtOdberatelPsc.Text.Trim();
        _data.PredkontaceId = CmbPredkontace.SelectedValue is int predkontaceId ? predkontaceId : null;
        // Reads the disabled checkbox, which is always unchecked.
        _data.VystavenoPlatcemDph = ChkPlatceDph.IsChecked == true;
        _data.TextNadPolozkami = TxtTextNadPolozkami.Text.Trim();
        _data.Poznamka = TxtPoznamka.Text.Trim();
        // Recomputed so the stored net total reflects the current discount text. The form later
        // derives the percentage back from that total.
        PreroctetSouhrn();
        var json = VzorFakturySluzba.Serializovat(_data);
        try
        {
            // The progress window closes when this using block ends, before the dialog result is
            // set.
            using (var zprava = PracujiOkno.Zobrazit(this, "Program pracuje…", "Ukládám vzor vydané faktury…"))
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat(false);
                // The insert or update and its SaveChanges are committed together, or not at all.
                using var transakce = db.Database.BeginTransaction();
                if (_vzor == null)
                {
                    var novy = new VzorFaktury { Nazev = nazev, DataJson = json };
                    db.VzoryFaktur.Add(novy);
                    db.SaveChanges();
                    UlozenyVzorId = novy.Id;
                }
                else
                {
                    // Find returns a tracked entity, so changing the two properties is enough for
                    // SaveChanges. A missing row throws and ends in the catch below.
                    var ulozeny = db.VzoryFaktur.Find(_vzor.Id) ?? throw new InvalidOperationException("Upravovaný vzor již v databázi neexistuje.");
                    ulozeny.Nazev = nazev;
                    ulozeny.DataJson = json;
                    db.SaveChanges();
                    UlozenyVzorId = ulozeny.Id;
                }
                transakce.Commit();
            }
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // If the helper handles the exception it returns true and no further message is shown.
            // On any failure the window stays open with the user's edits.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
            MessageBox.Show(this, "Vzor se nepodařilo uložit:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closes without saving; UlozenyVzorId stays null.
    /// </summary>
    private void BtnStorno_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
