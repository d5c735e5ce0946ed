/*
 * Edits one repair-shop job in a modal window. The constructor loads an untracked copy of the job,
 * or starts a new one on the working date, fills the controls, and reads the VAT status of the
 * receipt year. TextChanged handlers keep net and gross prices in step; the _nacitam and
 * _prepocitavam flags stop them from reacting to their own writes. Ulozit checks the form, builds
 * a fresh job object from the controls and passes it to ServisSluzba.UlozitZakazku, then keeps the
 * returned object. Issuing an invoice and printing both call Ulozit first and stop if it fails.
 * Each database use opens its own short-lived context.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class ServisniZakazkaEditOkno : Window
{
    /// <summary>
    /// The job as last loaded or saved; Id 0 means it has never been stored. Invoicing and printing
    /// read its Id and number after Ulozit replaces it.
    /// </summary>
    private Modely.ServisniZakazka _zakazka;
    /// <summary>
    /// Starts true because InitializeComponent and the constructor's assignments raise change
    /// events; while it is set, price handlers and the contact handler do nothing.
    /// </summary>
    private bool _nacitam = true;
    /// <summary>
    /// Re-entrancy guard, set while one price box is written from another, so the TextChanged
    /// raised by that write is ignored instead of recomputing back.
    /// </summary>
    private bool _prepocitavam;
    /// <summary>
    /// VAT payer flag of the receipt year. It picks the authoritative price box: net for payers,
    /// gross for non-payers, in recalculation, stock additions and saving.
    /// </summary>
    private bool _jePlatceDph;
    /// <summary>
    /// Year last applied by AktualizovatRok; the default VAT rate is reset only when the receipt
    /// year moves to a different year.
    /// </summary>
    private int? _rokDph;

    /// <summary>
    /// Set after a successful save or invoice, even when the window later closes without
    /// DialogResult true, for example after printing.
    /// </summary>
    public bool ZmenyUlozeny { get; private set; }

    /// <summary>
    /// Throws InvalidOperationException when the job no longer exists or its accounting year is
    /// locked, so the caller must catch it. A null argument starts a new job.
    /// </summary>
    public ServisniZakazkaEditOkno(Modely.ServisniZakazka? zakazka = null)
    {
        InitializeComponent();
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);
        // For an existing job, only the Id of the passed object is used; values are reread from
        // the database without tracking.
        _zakazka = zakazka == null ? new Modely.ServisniZakazka { DatumPrijeti = NastaveniProgramu.PracovniDatum.Date } : db.ServisniZakazky.AsNoTracking().SingleOrDefault(z => z.Id == zakazka.Id) ?? throw new InvalidOperationException("Zakázka již neexistuje.");
        if (zakazka != null && AgendaSluzba.JeRokUzamceny(db, _zakazka.UcetniRok)) throw new InvalidOperationException($"Zakázku z uzamčeného účetního roku {_zakazka.UcetniRok} nelze upravit.");
        // The stock button appears only when the stock module is available; the handler checks
        // this again before opening the picker.
        BtnPridatZeSkladu.Visibility = SkladSluzba.JeModulSkladDostupny(db) ? Visibility.Visible : Visibility.Collapsed;
        CmbTyp.ItemsSource = ServisSluzba.PlatneTypyDokladu;
        CmbStav.ItemsSource = ServisSluzba.PlatneStavy;
        CmbKontakt.ItemsSource = db.Adresar.AsNoTracking().OrderBy(k => k.Nazev).ToList();
        // Only 0, 12 and 21 are offered. The items are boxed ints, which the later "is int sazba"
        // checks rely on.
        CmbDph.ItemsSource = new[] { 0, 12, 21 };
        CmbTyp.SelectedItem = _zakazka.TypDokladu;
        CmbStav.SelectedItem = _zakazka.Stav;
        DpPrijeti.SelectedDate = _zakazka.DatumPrijeti;
        DpPredpoklad.SelectedDate = _zakazka.PredpokladaneDokonceni;
        DpDokonceni.SelectedDate = _zakazka.DatumDokonceni;
        DpPredani.SelectedDate = _zakazka.DatumPredani;
        // The contact is matched by Id because the list comes from a separate query and holds
        // different instances. With no KontaktId, or no matching Id, nothing is selected.
        CmbKontakt.SelectedItem = CmbKontakt.Items.OfType<Modely.Kontakt>().FirstOrDefault(k => k.Id == _zakazka.KontaktId);
        TxtZakaznik.Text = _zakazka.ZakaznikNazev;
        TxtTelefon.Text = _zakazka.ZakaznikTelefon ?? string.Empty;
        TxtEmail.Text = _zakazka.ZakaznikEmail ?? string.Empty;
        TxtZarizeni.Text = _zakazka.ZarizeniNazev;
        TxtModel.Text = _zakazka.VyrobceModel ?? string.Empty;
        TxtSn.Text = _zakazka.VyrobniCislo ?? string.Empty;
        TxtPrislusenstvi.Text = _zakazka.Prislusenstvi ?? string.Empty;
        TxtZavada.Text = _zakazka.PopisZavadyZakaznikem;
        TxtDiagnostika.Text = _zakazka.ZjistenyStavDiagnostika ?? string.Empty;
        TxtPrace.Text = _zakazka.ProvedenePraceAVyjadreni ?? string.Empty;
        // A new job takes the default rate of the receipt year's agenda; an existing job keeps its
        // stored rate.
        int sazba = zakazka == null ? VychoziSazba(AgendaSluzba.NacistAgenduProRok(db, _zakazka.DatumPrijeti.Year)) : _zakazka.SazbaDph;
        CmbDph.SelectedItem = sazba;
        TxtOdhad.Text = _zakazka.OdhadovanaCenaBezDph.ToString("0.##", CultureInfo.CurrentCulture);
        // VAT is rounded to two places away from zero before adding. Example: 1000 at 21 % gives
        // 1000 + 210.00 = 1210.
        decimal odhadSDph = _zakazka.OdhadovanaCenaBezDph + Math.Round(_zakazka.OdhadovanaCenaBezDph * sazba / 100m, 2, MidpointRounding.AwayFromZero);
        TxtOdhadSDph.Text = odhadSDph.ToString("0.##", CultureInfo.CurrentCulture);
        TxtBezDph.Text = _zakazka.KonecnaCenaBezDph.ToString("0.##", CultureInfo.CurrentCulture);
        // A new job shows a gross price of 0; an existing job shows its stored gross.
        TxtSDph.Text = (_zakazka.Id == 0 ? 0m : _zakazka.KonecnaCenaSDph).ToString("0.##", CultureInfo.CurrentCulture);
        TxtPoznamka.Text = _zakazka.Poznamka ?? string.Empty;
        // Handlers react from here on. AktualizovatRok(false) keeps the loaded rate and only sets
        // enablement and the number preview; PrepocitatCenu then rebuilds the derived boxes.
        _nacitam = false;
        AktualizovatRok(db, false);
        PrepocitatCenu();
    }

    /// <summary>
    /// Runs only for user changes with a date set. The rate is reset when the year changes, and
    /// errors are shown instead of thrown.
    /// </summary>
    private void DatumPrijeti_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_nacitam || !DpPrijeti.SelectedDate.HasValue) return;
        try
        {
            using var db = new UcetniDatabaze();
            AktualizovatRok(db, true);
        }
        catch (Exception ex) { MessageBox.Show(this, "Údaje účetního roku se nepodařilo načíst:\n" + ex.Message, "Servis", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Reads the agenda for the year of the picked date, falling back to the job's date, and sets
    /// the payer flag. For non-payers the net boxes are disabled because the gross boxes are
    /// authoritative.
    /// </summary>
    private void AktualizovatRok(UcetniDatabaze db, bool zmenitSazbu)
    {
        int rok = (DpPrijeti.SelectedDate ?? _zakazka.DatumPrijeti).Year;
        var agenda = AgendaSluzba.NacistAgenduProRok(db, rok);
        _jePlatceDph = agenda?.JePlatceDph == true;
        if (zmenitSazbu && _rokDph != rok) CmbDph.SelectedItem = VychoziSazba(agenda);
        // A non-payer with a stored non-zero rate keeps the combo enabled so the user can switch
        // it to 0, which Ulozit requires.
        CmbDph.IsEnabled = _jePlatceDph || (CmbDph.SelectedItem is int s && s != 0);
        TxtOdhad.IsEnabled = _jePlatceDph;
        TxtOdhadSDph.IsEnabled = true;
        TxtBezDph.IsEnabled = _jePlatceDph;
        TxtSDph.IsEnabled = true;
        _rokDph = rok;
        if (_zakazka.Id == 0)
        {
            // For a new job, the preview uses the first active "Servis" series of the year by Id.
            // With no series at all it shows an SR{year}0001 pattern. When series exist but none
            // is active it shows a warning text, matching the case Ulozit rejects.
            var rady = db.CiselneRady.AsNoTracking().Where(r => r.Agenda == "Servis" && r.UcetniRok == rok).OrderBy(r => r.Id).ToList();
            var rada = rady.FirstOrDefault(r => r.Aktivni);
            TxtCislo.Text = rada?.NahledDalsihoCisla ?? (rady.Count == 0 ? $"SR{rok}0001" : "Není aktivní číselná řada");
        }
        else TxtCislo.Text = _zakazka.CisloZakazky;
        PrepocitatCenu();
    }

    /// <summary>
    /// Returns 0 for a missing agenda or a non-payer, otherwise the base rate. The rate must be 0,
    /// 12 or 21 to match the combo items, else this throws; for example 21.0m gives 21.
    /// </summary>
    private static int VychoziSazba(Modely.NastaveniAgendy? agenda)
    {
        if (agenda?.JePlatceDph != true) return 0;
        decimal sazba = agenda.ZakladniSazbaDph;
        if (sazba != 0m && sazba != 12m && sazba != 21m)
            throw new InvalidOperationException("Základní sazba DPH v nastavení agendy není podporována pro servisní zakázky.");
        return (int)agenda.ZakladniSazbaDph;
    }

    /// <summary>
    /// The search fills CmbKontakt and calls Kontakt_Changed, so the customer fields are copied as
    /// for a direct selection.
    /// </summary>
    private void VybratZAdresare_Click(object sender, RoutedEventArgs e) => VyhledavaniKontaktu.VybratZAdresare(this, CmbKontakt, Kontakt_Changed);

    /// <summary>
    /// Overwrites the customer name, phone and e-mail with the selected contact, preferring a
    /// freshly loaded copy and falling back to the list item. The e-mail is the first non-blank of
    /// the three. Clearing the selection leaves the fields unchanged.
    /// </summary>
    private void Kontakt_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_nacitam || CmbKontakt.SelectedItem is not Modely.Kontakt kontakt) return;
        var aktualni = VyhledavaniKontaktu.NacistAktualniKontakt(kontakt) ?? kontakt;
        TxtZakaznik.Text = aktualni.Nazev;
        TxtTelefon.Text = aktualni.Telefon ?? string.Empty;
        TxtEmail.Text = new[] { aktualni.Email1, aktualni.Email2, aktualni.Email3 }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
    }

    /// <summary>
    /// Only removes the link to the address book; the customer text fields stay as they are.
    /// </summary>
    private void OdpojitKontakt_Click(object sender, RoutedEventArgs e) => CmbKontakt.SelectedItem = null;

    /// <summary>
    /// Builds a picker window in code from active stock items. On confirmation it appends a
    /// descriptive line to TxtPrace and adds the line total to the authoritative final price box,
    /// whose TextChanged then updates the other box.
    /// </summary>
    private void BtnPridatZeSkladu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DataGrid tabulka;
            List<Modely.SkladovaPolozka> karty;
            TextBox hledat;
            Window okno;
            TextBox txtMnozstvi;
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat(false);
                // Returns silently when the stock module is unavailable.
                if (!SkladSluzba.JeModulSkladDostupny(db)) return;
                karty = db.SkladovePolozky.AsNoTracking().Where(p => p.Aktivni).OrderBy(p => p.Nazev).ToList();
                if (karty.Count == 0) { MessageBox.Show(this, "Ve skladu zatím nejsou žádné aktivní skladové položky.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                hledat = new TextBox { Margin = new Thickness(8, 8, 8, 6), Padding = new Thickness(5), ToolTip = "Hledat podle kódu, EAN nebo názvu" };
                tabulka = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow, ItemsSource = karty, Margin = new Thickness(8, 0, 8, 8) };
                tabulka.Columns.Add(new DataGridTextColumn { Header = "Kód", Binding = new Binding("Kod"), Width = 100 });
                tabulka.Columns.Add(new DataGridTextColumn { Header = "Název", Binding = new Binding("Nazev"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
                tabulka.Columns.Add(new DataGridTextColumn { Header = "Skladem", Binding = new Binding("MnozstviSkladem"), Width = 80 });
                tabulka.Columns.Add(new DataGridTextColumn { Header = _jePlatceDph ? "Prodejní bez DPH" : "Prodejní cena", Binding = new Binding("ProdejniCenaBezDph") { StringFormat = "N2" }, Width = 115 });
                txtMnozstvi = new TextBox { Text = "1", Width = 70, Padding = new Thickness(4), Margin = new Thickness(6, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center };
                okno = new Window { Title = "Vybrat materiál / díl ze skladu", Owner = this, Width = 680, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                var obsah = new DockPanel();
                var akce = new DockPanel { Margin = new Thickness(8) };
                var panelMnozstvi = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                panelMnozstvi.Children.Add(new TextBlock { Text = "Množství:", VerticalAlignment = VerticalAlignment.Center });
                panelMnozstvi.Children.Add(txtMnozstvi);
                var potvrdit = new Button { Content = "Přidat do zakázky", IsDefault = true, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
                var storno = new Button { Content = "Storno", IsCancel = true, Padding = new Thickness(14, 6, 14, 6) };
                var tlacitka = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                tlacitka.Children.Add(potvrdit);
                tlacitka.Children.Add(storno);
                DockPanel.SetDock(panelMnozstvi, Dock.Left);
                akce.Children.Add(panelMnozstvi);
                akce.Children.Add(tlacitka);
                DockPanel.SetDock(akce, Dock.Bottom);
                DockPanel.SetDock(hledat, Dock.Top);
                obsah.Children.Add(akce);
                obsah.Children.Add(hledat);
                obsah.Children.Add(tabulka);
                okno.Content = obsah;
                // Filters the loaded list in memory by code, barcode (which may be null) or name,
                // ignoring case. Empty text matches every item because Contains("") is true.
                hledat.TextChanged += (_, _) => tabulka.ItemsSource = karty.Where(p => p.Kod.Contains(hledat.Text, StringComparison.OrdinalIgnoreCase) || (p.CarovyKod?.Contains(hledat.Text, StringComparison.OrdinalIgnoreCase) ?? false) || p.Nazev.Contains(hledat.Text, StringComparison.OrdinalIgnoreCase)).ToList();
                // Closes the picker only when a row is selected and the quantity is positive.
                // ZkusitCenu accepts 0, so zero needs this separate check.
                void Potvrdit()
                {
                    if (tabulka.SelectedItem is not Modely.SkladovaPolozka) { MessageBox.Show(okno, "Vyberte skladovou položku.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    if (!ZkusitCenu(txtMnozstvi.Text, out var mnoz) || mnoz <= 0m) { MessageBox.Show(okno, "Zadejte kladné množství.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    okno.DialogResult = true;
                }
                potvrdit.Click += (_, _) => Potvrdit();
                tabulka.MouseDoubleClick += (_, _) => Potvrdit();
                // Cancel, a missing selection or an unreadable quantity leave the job unchanged;
                // otherwise the quantity is parsed again after closing.
                if (okno.ShowDialog() != true || tabulka.SelectedItem is not Modely.SkladovaPolozka vybrana || !ZkusitCenu(txtMnozstvi.Text, out var mnozstvi)) return;
                // Example: 2.5 × 99.90 = 249.75, rounded to two places away from zero.
                decimal celkem = Math.Round(mnozstvi * vybrana.ProdejniCenaBezDph, 2, MidpointRounding.AwayFromZero);
                string radek = $"• {vybrana.Nazev} [{vybrana.Kod}]: {mnozstvi} {vybrana.Jednotka} × {vybrana.ProdejniCenaBezDph:N2} Kč = {celkem:N2} Kč";
                TxtPrace.Text = string.IsNullOrWhiteSpace(TxtPrace.Text) ? radek : TxtPrace.Text.TrimEnd() + Environment.NewLine + radek;
                // When the target box holds no number, TryParse leaves 0, so the box ends up
                // holding only this item's total.
                if (_jePlatceDph)
                {
                    ZkusitCenu(TxtBezDph.Text, out var bezDph);
                    TxtBezDph.Text = (bezDph + celkem).ToString("0.##", CultureInfo.CurrentCulture);
                }
                else
                {
                    ZkusitCenu(TxtSDph.Text, out var sDph);
                    TxtSDph.Text = (sDph + celkem).ToString("0.##", CultureInfo.CurrentCulture);
                }
            }
        }
        catch (Exception ex) { MessageBox.Show(this, "Položku ze skladu se nepodařilo přidat:\n" + ex.Message, "Sklad", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Also used for quantities. Trims the text, drops spaces and non-breaking spaces (group
    /// separators), turns '.' into ',' and parses as cs-CZ; negative values return false. Example:
    /// "1 234.50" becomes "1234,50", which is 1234.50.
    /// </summary>
    private static bool ZkusitCenu(string text, out decimal cena)
        => decimal.TryParse(text.Trim().Replace(" ", "").Replace("\u00A0", "").Replace('.', ','), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("cs-CZ"), out cena) && cena >= 0;

    /// <summary>
    /// Estimate net to gross, with the same rounding as the constructor: 500 at 12 % gives 560.
    /// </summary>
    private void OdhadBezDph_Changed(object sender, TextChangedEventArgs e)
    {
        if (_nacitam || _prepocitavam) return;
        if (!ZkusitCenu(TxtOdhad.Text, out var bezDph) || CmbDph.SelectedItem is not int sazba) return;
        _prepocitavam = true;
        TxtOdhadSDph.Text = (bezDph + Math.Round(bezDph * sazba / 100m, 2, MidpointRounding.AwayFromZero)).ToString("0.##", CultureInfo.CurrentCulture);
        _prepocitavam = false;
    }

    /// <summary>
    /// Estimate gross to net, dividing by 1 + rate/100: 1210 at 21 % gives 1210 / 1.21 = 1000.00.
    /// </summary>
    private void OdhadSDph_Changed(object sender, TextChangedEventArgs e)
    {
        if (_nacitam || _prepocitavam) return;
        if (!ZkusitCenu(TxtOdhadSDph.Text, out var sDph) || CmbDph.SelectedItem is not int sazba) return;
        _prepocitavam = true;
        decimal delitel = 1 + sazba / 100m;
        TxtOdhad.Text = Math.Round(delitel > 0 ? sDph / delitel : sDph, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.CurrentCulture);
        _prepocitavam = false;
    }

    /// <summary>
    /// Shared by the net final price TextChanged and the rate SelectionChanged, which is why it
    /// takes RoutedEventArgs.
    /// </summary>
    private void Cena_Changed(object sender, RoutedEventArgs e) { if (!_nacitam && !_prepocitavam) PrepocitatCenu(); }

    /// <summary>
    /// Final gross to final net. It runs for non-payers too, where the net box is disabled but
    /// still written.
    /// </summary>
    private void CenaSDph_Changed(object sender, TextChangedEventArgs e)
    {
        if (_nacitam || _prepocitavam) return;
        if (!ZkusitCenu(TxtSDph.Text, out var sDph) || CmbDph.SelectedItem is not int sazba) return;
        _prepocitavam = true;
        decimal delitel = 1 + sazba / 100m;
        TxtBezDph.Text = Math.Round(delitel > 0 ? sDph / delitel : sDph, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.CurrentCulture);
        _prepocitavam = false;
    }

    /// <summary>
    /// For payers, net is authoritative and both gross boxes are derived from it. For non-payers,
    /// gross is copied into net because no VAT applies. It returns early until InitializeComponent
    /// has created the controls.
    /// </summary>
    private void PrepocitatCenu()
    {
        if (TxtBezDph == null || TxtSDph == null || CmbDph == null || _prepocitavam) return;
        _prepocitavam = true;
        try
        {
            if (CmbDph.SelectedItem is not int sazba) return;
            if (_jePlatceDph)
            {
                // An unreadable net price replaces the gross text with a message; for payers
                // Ulozit reads the net box, not this text.
                if (!ZkusitCenu(TxtBezDph.Text, out var bezDph)) { TxtSDph.Text = "Neplatná cena"; return; }
                // N2 adds group separators, which ZkusitCenu strips when the text is read back in
                // Czech formatting: 1000 at 21 % shows "1 210,00".
                TxtSDph.Text = (bezDph + Math.Round(bezDph * sazba / 100m, 2, MidpointRounding.AwayFromZero)).ToString("N2", CultureInfo.CurrentCulture);
                if (ZkusitCenu(TxtOdhad.Text, out var odhad))
                    TxtOdhadSDph.Text = (odhad + Math.Round(odhad * sazba / 100m, 2, MidpointRounding.AwayFromZero)).ToString("N2", CultureInfo.CurrentCulture);
            }
            else
            {
                if (ZkusitCenu(TxtSDph.Text, out var celkem)) TxtBezDph.Text = celkem.ToString("N2", CultureInfo.CurrentCulture);
                if (ZkusitCenu(TxtOdhadSDph.Text, out var odhadCelkem)) TxtOdhad.Text = odhadCelkem.ToString("N2", CultureInfo.CurrentCulture);
            }
        }
        catch (OverflowException) { TxtSDph.Text = "Cena je příliš vysoká"; }
        finally { _prepocitavam = false; }
    }

    /// <summary>
    /// Validates the form in order and throws on the first problem, which the catch shows,
    /// returning false. Prices come from the net boxes for payers and from the gross boxes for
    /// non-payers.
    /// </summary>
    private bool Ulozit()
    {
        try
        {
            if (DpPrijeti.SelectedDate is not DateTime datum) throw new InvalidOperationException("Zadejte datum přijetí.");
            if (CmbTyp.SelectedItem is not string typ || CmbStav.SelectedItem is not string stav) throw new InvalidOperationException("Vyberte typ dokladu a stav zakázky.");
            bool odhadOk = ZkusitCenu(_jePlatceDph ? TxtOdhad.Text : TxtOdhadSDph.Text, out decimal odhad);
            bool cenaOk = ZkusitCenu(_jePlatceDph ? TxtBezDph.Text : TxtSDph.Text, out decimal cena);
            if (!odhadOk || !cenaOk) throw new InvalidOperationException("Zadejte platné nezáporné ceny.");
            using var db = new UcetniDatabaze();
            var agenda = AgendaSluzba.NacistAgenduProRok(db, datum.Year) ?? throw new InvalidOperationException($"Účetní rok {datum.Year} není založen. Nejprve jej založte v nastavení agendy.");
            // Both the new receipt year and, for an existing job, its stored year must be
            // unlocked.
            if (AgendaSluzba.JeRokUzamceny(db, datum.Year) || (_zakazka.Id != 0 && AgendaSluzba.JeRokUzamceny(db, _zakazka.UcetniRok))) throw new InvalidOperationException("Zakázku v uzamčeném účetním roce nelze uložit.");
            if (_zakazka.Id != 0 && datum.Year != _zakazka.UcetniRok) throw new InvalidOperationException("U uložené zakázky nelze změnit rok přijetí. Založte novou zakázku v požadovaném roce.");
            // Matches the preview: series exist for the year but none is active. A year with no
            // series at all is allowed.
            if (_zakazka.Id == 0 && db.CiselneRady.Any(r => r.Agenda == "Servis" && r.UcetniRok == datum.Year) && !db.CiselneRady.Any(r => r.Agenda == "Servis" && r.UcetniRok == datum.Year && r.Aktivni)) throw new InvalidOperationException("Pro tento rok není aktivní žádná číselná řada servisu. Aktivujte ji v nastavení číselných řad.");
            // A non-payer year accepts only 0 %, so its gross price equals its net price.
            if (CmbDph.SelectedItem is not int sazba || (!agenda.JePlatceDph && sazba != 0)) throw new InvalidOperationException("Sazba DPH neodpovídá nastavení účetního roku. Pro neplátce zvolte 0 %.");
            if (string.IsNullOrWhiteSpace(TxtZakaznik.Text) || string.IsNullOrWhiteSpace(TxtZarizeni.Text) || string.IsNullOrWhiteSpace(TxtZavada.Text)) throw new InvalidOperationException("Vyplňte zákazníka, název zařízení a popis závady.");
            // Builds a new object instead of changing _zakazka. The number is empty for a new job
            // and read back from the returned object. Gross is derived from net: 1000 at 21 % is
            // stored as 1210.
            var pracovnaVerze = new Modely.ServisniZakazka
            {
                Id = _zakazka.Id,
                CisloZakazky = _zakazka.Id == 0 ? string.Empty : _zakazka.CisloZakazky,
                UcetniRok = datum.Year,
                DatumPrijeti = datum.Date,
                PredpokladaneDokonceni = DpPredpoklad.SelectedDate,
                DatumDokonceni = DpDokonceni.SelectedDate,
                DatumPredani = DpPredani.SelectedDate,
                KontaktId = (CmbKontakt.SelectedItem as Modely.Kontakt)?.Id,
                ZakaznikNazev = TxtZakaznik.Text.Trim(),
                ZakaznikTelefon = Volitelny(TxtTelefon.Text),
                ZakaznikEmail = Volitelny(TxtEmail.Text),
                ZarizeniNazev = TxtZarizeni.Text.Trim(),
                VyrobceModel = Volitelny(TxtModel.Text),
                VyrobniCislo = Volitelny(TxtSn.Text),
                Prislusenstvi = Volitelny(TxtPrislusenstvi.Text),
                PopisZavadyZakaznikem = TxtZavada.Text.Trim(),
                ZjistenyStavDiagnostika = Volitelny(TxtDiagnostika.Text),
                ProvedenePraceAVyjadreni = Volitelny(TxtPrace.Text),
                Stav = stav,
                TypDokladu = typ,
                OdhadovanaCenaBezDph = odhad,
                KonecnaCenaBezDph = cena,
                KonecnaCenaSDph = cena + Math.Round(cena * sazba / 100m, 2, MidpointRounding.AwayFromZero),
                SazbaDph = sazba,
                VydanaFakturaId = _zakazka.VydanaFakturaId,
                Poznamka = Volitelny(TxtPoznamka.Text)
            };
            // Keeping the returned object gives later saves, invoices and prints the stored Id and
            // number.
            _zakazka = ServisSluzba.UlozitZakazku(db, pracovnaVerze);
            ZmenyUlozeny = true;
            TxtCislo.Text = _zakazka.CisloZakazky;
            return true;
        }
        catch (Exception ex) { if (!ZapisZakazanLicenciDialog.Zpracovat(this, ex)) MessageBox.Show(this, "Zakázku se nepodařilo uložit:\n" + ex.Message, "Servis", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
    }

    /// <summary>
    /// Blank text becomes null; any other text is trimmed.
    /// </summary>
    private static string? Volitelny(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Closes the window only when saving succeeds; on failure Ulozit has already shown the error.
    /// </summary>
    private void Ulozit_Click(object sender, RoutedEventArgs e)
    {
        if (Ulozit()) DialogResult = true;
    }

    /// <summary>
    /// Refuses when an invoice exists or the job is not finished. It saves first, then creates the
    /// invoice from the stored job and can open it for editing.
    /// </summary>
    private void VystavitFakturu_Click(object sender, RoutedEventArgs e)
    {
        if (_zakazka.VydanaFakturaId != null)
        {
            MessageBox.Show(this, $"K této zakázce již byla vystavena faktura (ID {_zakazka.VydanaFakturaId.Value}).", "Servis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string? stav = CmbStav.SelectedItem as string;
        // These literals must match entries of ServisSluzba.PlatneStavy exactly, or invoicing is
        // never offered.
        if (stav != "Opraveno / Vyřízeno" && stav != "Předáno")
        {
            MessageBox.Show(this, "Fakturu lze vystavit až pro dokončenou zakázku ve stavu „Opraveno / Vyřízeno“ nebo „Předáno“.", "Servis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, "Před vystavením faktury se zakázka uloží v aktuální podobě. Pokračovat?", "Vystavit fakturu", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes || !Ulozit()) return;
        try
        {
            Modely.VydanaFaktura faktura;
            using (var db = new UcetniDatabaze())
                faktura = ServisSluzba.VytvoritFakturu(db, _zakazka.Id);
            // Stored only in memory, so a repeated click is refused; the next Ulozit copies this
            // Id into the saved object.
            _zakazka.VydanaFakturaId = faktura.Id;
            ZmenyUlozeny = true;
            if (MessageBox.Show(this, "Faktura " + faktura.CisloDokladu + " byla vystavena a uložena.\n\nChcete ji nyní otevřít k úpravě (např. pro přidání dalších položek nebo zboží)?", "Servis", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                using var db = new UcetniDatabaze();
                // Items are included so the editor gets the full invoice.
                var uplnaFaktura = db.VydaneFaktury.AsNoTracking().Include(f => f.Polozky).SingleOrDefault(f => f.Id == faktura.Id);
                if (uplnaFaktura != null) new FakturaEditOkno(uplnaFaktura) { Owner = this }.ShowDialog();
            }
        }
        catch (Exception ex) { if (!ZapisZakazanLicenciDialog.Zpracovat(this, ex)) MessageBox.Show(this, "Fakturu se nepodařilo vystavit:\n" + ex.Message, "Servis", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void PrijemPdf_Click(object sender, RoutedEventArgs e) => Tisknout(true);
    private void VyjadreniPdf_Click(object sender, RoutedEventArgs e) => Tisknout(false);

    /// <summary>
    /// Saves after confirmation, then creates the intake protocol (true) or the service statement
    /// (false) and opens it under the job number plus a suffix. The error text says the job was
    /// saved because Ulozit succeeded before printing started.
    /// </summary>
    private void Tisknout(bool prijem)
    {
        if (MessageBox.Show(this, "Před tiskem se zakázka uloží v aktuální podobě. Pokračovat?", "Tisk servisního protokolu", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes || !Ulozit()) return;
        try
        {
            using var db = new UcetniDatabaze();
            var pdf = prijem ? PdfTiskSluzba.GenerovatPrijmovyServisniProtokolPdf(db, _zakazka, null) : PdfTiskSluzba.GenerovatServisniVyjadreniPdf(db, _zakazka, null);
            PdfTiskSluzba.OtevritPdfVProhlizeci(pdf, _zakazka.CisloZakazky + "_" + (prijem ? "prijem" : "vyjadreni"));
        }
        catch (Exception ex) { MessageBox.Show(this, "Zakázka byla uložena, ale protokol se nepodařilo otevřít:\n" + ex.Message, "Tisk", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
