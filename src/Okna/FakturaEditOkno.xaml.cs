/*
 * Edits one issued invoice. The constructor either takes a saved invoice to edit, or builds a new
 * one: blank with the active year's agenda defaults, or from a prepared draft (a template or a
 * received order), whose number, variable symbol, dates, payment, reminders and item ids are
 * reset. Event handlers stay idle until _pripraveno is set, so filling the form does not write back
 * into _data; the overall discount is read back from the stored totals. Item dialogs and discount
 * edits end in PreroctetSouhrn, which recomputes the totals kept in _data. Saving copies the
 * controls into _data and, inside one transaction, numbers a new invoice from the VydanaFaktura
 * series (the variable symbol defaults to the digits of that number), marks a linked received order
 * as done, writes the invoice, re-posts linked journal rows when the pre-posting rule changed, and
 * issues stock for item lines tied to a stock card and not issued yet.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>Editor vydané faktury.</summary>
public partial class FakturaEditOkno : Window
{
    /// <summary>Id of the saved invoice after a successful save; null otherwise.</summary>
    public int? UlozenaFakturaId { get; private set; }
    /// <summary>The invoice being edited, or null for a new one.</summary>
    private readonly VydanaFaktura? _existujici;
    /// <summary>
    /// For an edited invoice this is the very object passed in, the same one held in _existujici.
    /// For a new invoice it is the prepared draft or a fresh blank invoice. Every control reads
    /// from it and saving writes back into it.
    /// </summary>
    private readonly VydanaFaktura _data;
    /// <summary>
    /// Holds the active rules plus the invoice's current rule even when that rule is inactive, so a
    /// stored choice can still be shown. AktualizovatNabidkuPredkontaci narrows this list by
    /// movement type, and BtnNovaPredkontace_Click reloads it.
    /// </summary>
    private readonly List<Predkontace> _predkontace = [];
    /// <summary>
    /// Agenda settings of the invoice's year, falling back to the active year's agenda, and
    /// possibly null. The item dialogs receive it, and it supplies their default unit, otherwise
    /// "hod.".
    /// </summary>
    private NastaveniAgendy? _agenda;
    /// <summary>
    /// Stays false while the constructor fills the controls and is never reset afterwards.
    /// </summary>
    private bool _pripraveno;

    /// <summary>A new invoice from a prepared draft, such as a template filled for today.</summary>
    public static FakturaEditOkno VytvoritZVoru(VydanaFaktura navrh) => new(navrh, novaZeVoru: true);

    /// <summary>
    /// A new invoice for a received order: customer and items in Poradi order are copied, and the
    /// order stays linked by PrijataObjednavkaId and its number in CisloObjednavky.
    /// </summary>
    public static FakturaEditOkno VytvoritZPrijateObjednavky(PrijataObjednavka objednavka)
    {
        // The copied lines carry no SkladovaPolozkaId, no Id and no issue document. Dates, number
        // and defaults are left to PripravitNovouFakturu in the constructor.
        var faktura = new VydanaFaktura
        {
            UcetniRok = objednavka.UcetniRok,
            PrijataObjednavkaId = objednavka.Id,
            CisloObjednavky = objednavka.CisloDokladu,
            KontaktId = objednavka.KontaktId,
            OdberatelNazev = objednavka.OdberatelNazev,
            OdberatelIco = objednavka.OdberatelIco,
            OdberatelDic = objednavka.OdberatelDic,
            OdberatelUlice = objednavka.OdberatelUlice,
            OdberatelMesto = objednavka.OdberatelMesto,
            OdberatelPsc = objednavka.OdberatelPsc,
            Polozky = objednavka.Polozky.OrderBy(p => p.Poradi).Select(p => new PolozkaVydaneFaktury
            {
                Popis = p.Popis,
                Mnozstvi = p.Mnozstvi,
                Jednotka = p.Jednotka,
                CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                SazbaDph = p.SazbaDph
            }).ToList()
        };
        // The flag routes the draft through the new-invoice branch, so it gets fresh defaults and
        // a number on save.
        return new FakturaEditOkno(faktura, novaZeVoru: true);
    }

    /// <summary>
    /// No argument creates a blank invoice; an invoice edits it, unless novaZeVoru makes it the
    /// draft of a new one.
    /// </summary>
    public FakturaEditOkno(VydanaFaktura? faktura = null, bool novaZeVoru = false)
    {
        InitializeComponent();
        // This context serves only the loading below and is disposed before the form is shown.
        // Saving opens its own context.
        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            // The working date from program settings, not the system clock, sets the new invoice's
            // defaults and the year whose agenda supplies them.
            var datum = NastaveniProgramu.PracovniDatum.Date;
            // Only an invoice with a positive Id and no draft flag is edited. A template passed
            // with novaZeVoru, even one with Id 12, becomes a new invoice.
            if (faktura is { Id: > 0 } && !novaZeVoru)
            {
                _existujici = faktura;
                _data = faktura;
            }
            else
            {
                // When the working date's year has no agenda, a blank invoice gets "Převodem" as
                // its payment method and no text above the items.
                var agendaNova = AgendaSluzba.NacistAgenduProRok(db, datum.Year);
                _data = faktura ?? new VydanaFaktura
                {
                    TypDokladu = "Faktura",
                    FormaUhrady = agendaNova?.VychoziFormaUhrady ?? "Převodem",
                    TextNadPolozkami = agendaNova?.VychoziTextPredPolozkami
                };
                VzorFakturySluzba.PripravitNovouFakturu(_data, datum, agendaNova);
            }
            // The invoice's own year is tried first. If that year has no agenda, the active
            // accounting year's agenda is used, which may also be missing.
            _agenda = AgendaSluzba.NacistAgenduProRok(db, _data.UcetniRok)
                ?? AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok);
            // A new invoice shows only a preview of the next number. The number is assigned on
            // save, for the year of the issue date at that moment, so it can differ from the one
            // shown here.
            TxtCisloDokladu.Text = _existujici?.CisloDokladu
                ?? CiselneRadySluzba.NahledDalsihoCisla(db, "VydanaFaktura", _data.UcetniRok);
            // Untracked and sorted by name. NaplnitFormular later searches this same list for the
            // stored KontaktId.
            CmbAdresar.ItemsSource = db.Adresar.AsNoTracking().OrderBy(a => a.Nazev).ToList();
            // The default rules are ensured to exist before the rule list is read.
            PredkontaceSluzba.ZajistitVychoziPredkontace(db);
            _predkontace.AddRange(db.Predkontace.AsNoTracking().Where(p => p.Aktivni || p.Id == _data.PredkontaceId).OrderBy(p => p.Zkratka).ToList());
        }

        Title = _existujici == null ? "Nová vydaná faktura" : "Vydaná faktura " + _existujici.CisloDokladu;
        // Only non-VAT-payer invoices are issued in this version, as in the template editor and
        // the service invoice.
        _data.VystavenoPlatcemDph = false;
        // Connects the search box to the address combo, with lookup in the public company register
        // enabled.
        VyhledavaniKontaktu.Pripojit(TxtHledatKontakt, CmbAdresar, hledatVAresari: true);
        // Filling runs while _pripraveno is false, so the selection and text handlers it triggers
        // return early. Totals are then computed once, from the discount text read back from the
        // stored totals.
        NaplnitFormular();
        _pripraveno = true;
        PreroctetSouhrn();
    }

    private void NaplnitFormular()
    {
        // Picks the item whose Tag equals TypDokladu. If none matches, no item is selected, and
        // saving then falls back to "Faktura".
        foreach (ComboBoxItem item in CmbTypDokladu.Items)
            if (item.Tag?.ToString() == _data.TypDokladu) { CmbTypDokladu.SelectedItem = item; break; }
        // Matched by exact, case-sensitive content. A value missing from the list, such as an
        // agenda default, is appended below as a new item so that saving keeps it.
        CmbFormaUhrady.SelectedItem = CmbFormaUhrady.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Content?.ToString(), _data.FormaUhrady, StringComparison.Ordinal));
        if (CmbFormaUhrady.SelectedItem == null)
        {
            var novaPolozka = new ComboBoxItem { Content = string.IsNullOrWhiteSpace(_data.FormaUhrady) ? "Převodem" : _data.FormaUhrady };
            CmbFormaUhrady.Items.Add(novaPolozka);
            CmbFormaUhrady.SelectedItem = novaPolozka;
        }
        DpDatumVystaveni.SelectedDate = _data.DatumVystaveni;
        DpDatumSplatnosti.SelectedDate = _data.DatumSplatnosti;
        DpDatumZdanitelnehoPlneni.SelectedDate = _data.DatumZdanitelnehoPlneni;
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
        // If the stored contact no longer exists, nothing is selected. The buyer text fields still
        // show the values stored on the invoice.
        if (_data.KontaktId.HasValue)
            CmbAdresar.SelectedItem = (CmbAdresar.ItemsSource as IEnumerable<Kontakt> ?? Array.Empty<Kontakt>()).FirstOrDefault(k => k.Id == _data.KontaktId.Value);
        // Passing the stored rule keeps it selected when it suits the document's movement.
        AktualizovatNabidkuPredkontaci(_data.PredkontaceId);
        // The overall discount has no field of its own. It is derived from the stored totals, and
        // the box stays empty when the service returns null.
        TxtCelkovaSleva.Text = VzorFakturySluzba.SlevaZUlozenychSouctu(_data) ?? string.Empty;
        // The grid binds straight to _data.Polozky, so edits in dialogs change the invoice's own
        // lines.
        GridPolozky.ItemsSource = _data.Polozky;
    }

    private void CmbTypDokladu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Switching to "Dobropis" changes the movement from income to expense. The current rule
        // survives only if it is offered for the new movement, otherwise saving asks for a new
        // one.
        if (!_pripraveno) return;
        if (CmbTypDokladu.SelectedItem is ComboBoxItem { Tag: string typ })
        {
            _data.TypDokladu = typ;
            AktualizovatNabidkuPredkontaci();
        }
    }

    private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
    {
        // The dialog's result is not checked. The list is reloaded from the database either way,
        // and a rule saved in the dialog is preferred if it suits the movement.
        var okno = new PredkontaceOkno { Owner = this };
        okno.ShowDialog();
        using var db = new UcetniDatabaze();
        _predkontace.Clear();
        _predkontace.AddRange(db.Predkontace.AsNoTracking().Where(p => p.Aktivni || p.Id == _data.PredkontaceId).OrderBy(p => p.Zkratka).ToList());
        AktualizovatNabidkuPredkontaci(okno.PosledniUlozeneId);
    }

    /// <summary>
    /// Offers the rules of the document's movement (a credit note is an expense) and keeps the
    /// preferred, else the previous, selection when it is still offered.
    /// </summary>
    private void AktualizovatNabidkuPredkontaci(int? preferovaneId = null)
    {
        // The current selection is read before ItemsSource is replaced, so it can be restored
        // afterwards.
        int? vybranaId = CmbPredkontace.SelectedValue is int id ? id : null;
        // Only "Dobropis" maps to an expense movement. Every other type, including an unknown one,
        // maps to income.
        var typPohybu = _data.TypDokladu == "Dobropis" ? "Vydej" : "Prijem";
        var nabidka = _predkontace.Where(p => p.TypPohybu == typPohybu).ToList();
        CmbPredkontace.ItemsSource = nabidka;
        // Selection order is the preferred id, then the previous selection, then nothing. For
        // example, a Faktura with an income rule switched to Dobropis offers neither, so the
        // selection becomes null.
        if (preferovaneId.HasValue && nabidka.Any(p => p.Id == preferovaneId.Value)) CmbPredkontace.SelectedValue = preferovaneId.Value;
        else if (vybranaId.HasValue && nabidka.Any(p => p.Id == vybranaId.Value)) CmbPredkontace.SelectedValue = vybranaId.Value;
        else CmbPredkontace.SelectedValue = null;
    }

    private void CmbPredkontace_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run before the info text block exists, so it returns while that block is
        // null.
        if (TxtInfoPredkontace == null) return;
        if (CmbPredkontace.SelectedItem is Predkontace predkontace)
        {
            TxtInfoPredkontace.Text = $"{predkontace.DanovyDopadPopis} {predkontace.TypPohybuPopis} – {predkontace.SloupecDeniku}";
            // Tax-relevant rules are shown in green, all others in blue.
            TxtInfoPredkontace.Foreground = predkontace.JeDanovy ? Brushes.ForestGreen : Brushes.SteelBlue;
        }
        else TxtInfoPredkontace.Text = string.Empty;
    }

    private void CmbAdresar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pripraveno) return;
        if (CmbAdresar.SelectedItem is Kontakt vybranyKontakt)
        {
            // Fresh data from the database is preferred over the cached list entry. Clearing the
            // selection does not reach this branch, so the buyer fields keep their text.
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
        TxtHledatKontakt.Clear();
        // The picker is given this handler, so choosing a contact fills the buyer fields as a
        // manual selection would.
        VyhledavaniKontaktu.VybratZAdresare(this, CmbAdresar, CmbAdresar_SelectionChanged);
    }

    /// <summary>
    /// Only the link is dropped. The typed buyer details stay, and the invoice is saved with a null
    /// KontaktId.
    /// </summary>
    private void BtnZrusitKontakt_Click(object sender, RoutedEventArgs e) => CmbAdresar.SelectedItem = null;

    private void BtnPridatPolozku_Click(object sender, RoutedEventArgs e) => PridatPolozku(null);

    private void BtnKopirovatPolozku_Click(object sender, RoutedEventArgs e)
    {
        if (GridPolozky.SelectedItem is not PolozkaVydaneFaktury puvodni) return;
        // A copy is a new line: it is not issued from stock yet and has no serial number.
        PridatPolozku(new PolozkaVydaneFaktury
        {
            Popis = puvodni.Popis,
            Mnozstvi = puvodni.Mnozstvi,
            Jednotka = puvodni.Jednotka,
            CenaZaJednotkuBezDph = puvodni.CenaZaJednotkuBezDph,
            SazbaDph = puvodni.SazbaDph,
            ZarucniDoba = puvodni.ZarucniDoba,
            SkladovaPolozkaId = puvodni.SkladovaPolozkaId
        });
    }

    private void PridatPolozku(PolozkaVydaneFaktury? predloha)
    {
        // The VAT-payer flag passed here is always false, since the constructor sets it.
        var okno = new PolozkaEditOkno(predloha, _data.VystavenoPlatcemDph, _agenda, _agenda?.VychoziJednotka ?? "hod.") { Owner = this };
        if (okno.ShowDialog() != true) return;
        // A confirmed line is appended with the next position. With three lines, the new one gets
        // Poradi 4. A cancelled dialog adds nothing.
        okno.Polozka.Poradi = _data.Polozky.Count + 1;
        _data.Polozky.Add(okno.Polozka);
        ObnovitTabulkuPolozek();
    }

    private void BtnUpravitPolozku_Click(object sender, RoutedEventArgs e) => UpravitVybranouPolozku();

    private void GridPolozky_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a double-click inside a row opens editing. Clicks on the header or the empty area
        // are ignored.
        if (ItemsControl.ContainerFromElement(GridPolozky, e.OriginalSource as DependencyObject) is DataGridRow) UpravitVybranouPolozku();
    }

    private void UpravitVybranouPolozku()
    {
        if (GridPolozky.SelectedItem is not PolozkaVydaneFaktury polozka) return;
        var okno = new PolozkaEditOkno(polozka, _data.VystavenoPlatcemDph, _agenda, _agenda?.VychoziJednotka ?? "hod.") { Owner = this };
        // The line object itself goes to the dialog. Only a confirmed dialog refreshes the grid
        // and the totals.
        if (okno.ShowDialog() == true) ObnovitTabulkuPolozek();
    }

    private void BtnSmazatPolozku_Click(object sender, RoutedEventArgs e)
    {
        if (GridPolozky.SelectedItem is not PolozkaVydaneFaktury polozka) return;
        _data.Polozky.Remove(polozka);
        // Remaining lines are renumbered without gaps. Deleting the second of four lines leaves
        // positions 1, 2, 3.
        for (var i = 0; i < _data.Polozky.Count; i++) _data.Polozky[i].Poradi = i + 1;
        ObnovitTabulkuPolozek();
    }

    private void ObnovitTabulkuPolozek()
    {
        // Clearing ItemsSource first makes the grid re-read the same list instance.
        GridPolozky.ItemsSource = null;
        GridPolozky.ItemsSource = _data.Polozky;
        PreroctetSouhrn();
    }

    private void TxtCelkovaSleva_TextChanged(object sender, TextChangedEventArgs e) { if (_pripraveno) PreroctetSouhrn(); }

    /// <summary>Recomputes the totals kept in _data the way the template editor does, and shows them.</summary>
    private void PreroctetSouhrn()
    {
        // Returns when the total controls are not created yet.
        if (TxtCelkovaSleva == null || TxtCelkemBezDph == null) return;
        // Writes CelkemBezDph, CelkemDph and CelkemSDph into _data from the lines and the discount
        // text. NaplnitFormular later derives the discount back from these stored values.
        VzorFakturySluzba.SpocitatSouhrn(_data, TxtCelkovaSleva.Text);
        // "N2" follows the current culture: 12345.5 shows as "12 345,50" under Czech settings.
        TxtCelkemBezDph.Text = _data.CelkemBezDph.ToString("N2");
        TxtCelkemDph.Text = _data.CelkemDph.ToString("N2");
        TxtCelkemSDph.Text = _data.CelkemSDph.ToString("N2");
    }

    private void BtnUlozit_Click(object sender, RoutedEventArgs e)
    {
        // Issue and due dates are required. The taxable supply date may stay empty and is then
        // stored as null.
        if (DpDatumVystaveni.SelectedDate is not DateTime vystaveno || DpDatumSplatnosti.SelectedDate is not DateTime splatnost)
        {
            MessageBox.Show(this, "Zadejte datum vystavení a splatnosti.", "Uložit fakturu", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // SelectedValue is the rule's Id. Saving without a rule is refused.
        if (CmbPredkontace.SelectedValue is not int predkontaceId)
        {
            MessageBox.Show(this, "Vyberte předkontaci.", "Uložit fakturu", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _data.TypDokladu = (CmbTypDokladu.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Faktura";
        // The accounting year follows the issue date. Moving the date from December 2024 to
        // January 2025 moves the invoice into 2025, and the lock and agenda checks below use that
        // year.
        _data.UcetniRok = vystaveno.Year;
        _data.DatumVystaveni = vystaveno.Date;
        _data.DatumSplatnosti = splatnost.Date;
        _data.DatumZdanitelnehoPlneni = DpDatumZdanitelnehoPlneni.SelectedDate?.Date;
        // Text fields are trimmed, and a blank field is stored as an empty string, not null.
        _data.VariabilniSymbol = TxtVariabilniSymbol.Text.Trim();
        _data.KonstantniSymbol = TxtKonstantniSymbol.Text.Trim();
        _data.SpecifickySymbol = TxtSpecifickySymbol.Text.Trim();
        _data.CisloObjednavky = TxtCisloObjednavky.Text.Trim();
        _data.FormaUhrady = (CmbFormaUhrady.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Převodem";
        _data.KontaktId = (CmbAdresar.SelectedItem as Kontakt)?.Id;
        _data.OdberatelNazev = TxtOdberatelNazev.Text.Trim();
        _data.OdberatelIco = TxtOdberatelIco.Text.Trim();
        _data.OdberatelDic = TxtOdberatelDic.Text.Trim();
        _data.OdberatelUlice = TxtOdberatelUlice.Text.Trim();
        _data.OdberatelMesto = TxtOdberatelMesto.Text.Trim();
        _data.OdberatelPsc = TxtOdberatelPsc.Text.Trim();
        _data.PredkontaceId = predkontaceId;
        _data.TextNadPolozkami = TxtTextNadPolozkami.Text.Trim();
        _data.Poznamka = TxtPoznamka.Text.Trim();
        // Totals are recomputed from the current discount text, so the stored totals match what
        // the form shows.
        PreroctetSouhrn();
        try
        {
            // A fresh context: a new invoice is added from _data, and an existing one is reloaded
            // and overwritten by value.
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat(false);
                // Both the original year and the new year must be unlocked, so an invoice cannot
                // be moved out of or into a locked year. For a new invoice both checks test the
                // same year.
                if (AgendaSluzba.JeRokUzamceny(db, _existujici?.UcetniRok ?? _data.UcetniRok) || AgendaSluzba.JeRokUzamceny(db, _data.UcetniRok))
                    throw new InvalidOperationException("Doklad z uzamčeného účetního roku nelze vytvořit ani upravit.");
                if (AgendaSluzba.NacistAgenduProRok(db, _data.UcetniRok) == null)
                    throw new InvalidOperationException($"Účetní rok {_data.UcetniRok} ještě není založen.");
                // If an exception leaves this block before Commit, the transaction is disposed
                // uncommitted and everything written through db in it is rolled back.
                using var transakce = db.Database.BeginTransaction();
                VydanaFaktura ulozena;
                if (_existujici == null)
                {
                    // The number is assigned only now, within the final year.
                    _data.CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, "VydanaFaktura", _data.UcetniRok);
                    if (string.IsNullOrWhiteSpace(_data.VariabilniSymbol))
                        _data.VariabilniSymbol = new string(_data.CisloDokladu.Where(char.IsDigit).ToArray());
                    if (_data.PrijataObjednavkaId is int objednavkaId)
                    {
                        // The linked order must still exist, otherwise the whole save fails. Its
                        // new status is written by the same SaveChanges.
                        var objednavka = db.PrijateObjednavky.Find(objednavkaId)
                            ?? throw new InvalidOperationException("Navázaná přijatá objednávka již v databázi neexistuje.");
                        objednavka.Stav = "Vyřízená";
                    }
                    db.VydaneFaktury.Add(_data);
                    // SaveChanges gives the invoice and its lines database Ids, which the stock
                    // issue below passes on.
                    db.SaveChanges();
                    ulozena = _data;
                }
                else
                {
                    // Reloaded with its lines tracked, so the old lines can be removed.
                    ulozena = db.VydaneFaktury.Include(f => f.Polozky).SingleOrDefault(f => f.Id == _existujici.Id)
                        ?? throw new InvalidOperationException("Upravovaná faktura již v databázi neexistuje.");
                    // Compared before SetValues overwrites the stored PredkontaceId. Journal rows
                    // are re-posted only when the rule actually changed.
                    if (ulozena.PredkontaceId != _data.PredkontaceId)
                        PenezniDenikSluzba.PreuctovatNavazaneZaznamyFaktury(db, ulozena.Id, true, _data.PredkontaceId);
                    // The header is copied field by field; the items are replaced, keeping each
                    // line's link to its issue document.
                    _data.VerzeZaznamu = ulozena.VerzeZaznamu;
                    // SetValues copies scalar properties only. The Polozky collection is left
                    // alone, hence the replacement below.
                    db.Entry(ulozena).CurrentValues.SetValues(_data);
                    db.PolozkyVydaneFaktury.RemoveRange(ulozena.Polozky.ToList());
                    ulozena.Polozky = new List<PolozkaVydaneFaktury>();
                    foreach (var polozka in _data.Polozky)
                    {
                        // Id 0 makes each line an insert. VydejkaDokladId is untouched, so lines
                        // already issued are skipped by the stock loop.
                        polozka.Id = 0;
                        polozka.VydanaFakturaId = ulozena.Id;
                        ulozena.Polozky.Add(polozka);
                    }
                    db.SaveChanges();
                }
                // Only lines with a stock card and no issue document are issued, so saving again
                // does not issue twice. The list is copied first, since issuing works on the same
                // tracked lines.
                foreach (var polozka in ulozena.Polozky.Where(p => p.SkladovaPolozkaId is > 0 && p.VydejkaDokladId == null).ToList())
                    SkladSluzba.VyskladnitPolozkuVydaneFaktury(db, ulozena.DatumVystaveni, ulozena.KontaktId, ulozena.OdberatelNazev,
                        ulozena.CisloDokladu, ulozena.Id, polozka.Id, polozka.SkladovaPolozkaId!.Value, polozka.Mnozstvi, polozka.CenaZaJednotkuBezDph);
                // UlozenaFakturaId is set only after a successful commit.
                transakce.Commit();
                UlozenaFakturaId = ulozena.Id;
            }
            // Closes the dialog with success. The caller can then read UlozenaFakturaId.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // A failed first save is rolled back, so the invoice is inserted afresh next time.
            if (_existujici == null)
            {
                // Ids and the number may already have been assigned before a later step failed.
                // They are cleared, along with issue links whose documents were rolled back.
                _data.Id = 0;
                _data.CisloDokladu = string.Empty;
                foreach (var polozka in _data.Polozky) { polozka.Id = 0; polozka.VydanaFakturaId = 0; polozka.VydejkaDokladId = null; }
            }
            // A write refused by the licence gets its own dialog. Any other error is shown, and
            // the window stays open for another attempt.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
            MessageBox.Show(this, "Fakturu se nepodařilo uložit:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnStorno_Click(object sender, RoutedEventArgs e) => Close();
}
