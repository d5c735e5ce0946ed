/*
 * Shows stock cards, goods receipts and issue notes from the database, filters them in memory, and
 * passes add, edit, delete and print actions to dialogs and services. Each change opens its own
 * short-lived database context, saves, and then calls NacistData. That call re-reads all three
 * lists, rebuilds the year tabs, reapplies every filter and recomputes the value summary. The
 * search text, the quick filter label and the selected year of each document list are held in
 * fields and read again on every refilter, so they survive a reload. The first load runs
 * asynchronously from Loaded, and the _inicializovano flag keeps the document search handlers idle
 * until the lists exist.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class SkladOkno : Window
{
    /// <summary>
    /// Unfiltered lists from the last load; filters only narrow these lists and never query the
    /// database.
    /// </summary>
    private List<SkladovaPolozka> _karty = [];
    private List<SkladovyDoklad> _prijemky = [];
    private List<SkladovyDoklad> _vydejky = [];
    /// <summary>
    /// Label of the active quick filter; it must equal one of the button labels in
    /// VytvoritFiltryKaret and one of the cases in FiltrovatKarty, and the default matches the
    /// first button.
    /// </summary>
    private string _filtrKaret = "Vše";
    /// <summary>
    /// Selected year tab for each document list; null means all years and matches the tab whose Tag
    /// is null.
    /// </summary>
    private int? _rokPrijemky;
    private int? _rokVydejky;
    /// <summary>
    /// Set only after a full load, so the document search handlers do nothing while the lists are
    /// still empty.
    /// </summary>
    private bool _inicializovano;
    /// <summary>
    /// Read once in the constructor for the active accounting year; it changes only column headers
    /// and label suffixes, not which values are shown.
    /// </summary>
    private bool _jePlatceDph;

    public SkladOkno()
    {
        InitializeComponent();
        try
        {
            // Settings are read in their own context; any failure is reported, and the window
            // still opens with the XAML headers and the flag left false.
            using var db = new UcetniDatabaze();
            db.Inicializovat();
            // A missing agenda for the active year yields null here, and comparing with true turns
            // that into false.
            _jePlatceDph = AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok)?.JePlatceDph == true;
            SloupecHodnotaPrijemky.Header = _jePlatceDph ? "Hodnota bez DPH" : "Hodnota s DPH";
            SloupecHodnotaVydejky.Header = _jePlatceDph ? "Hodnota bez DPH" : "Hodnota s DPH";
            LblProdejniHodnota.Text = _jePlatceDph ? "Prodejní hodnota bez DPH" : "Prodejní hodnota s DPH";
            // The saved column layout of the cards grid is applied here and saved again under the
            // same key in UlozitRozlozeni.
            SpravceRozlozeniDataGridu.NacistAUplatnit(TabulkaSkladoveKarty, "SkladoveKarty");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Nastavení skladu se nepodařilo načíst:\n" + ex.Message, "Sklad", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        VytvoritFiltryKaret();
        // Data are loaded once the window has loaded, not in the constructor; Closing saves the
        // grid layout.
        Loaded += async (_, _) =>
        {
            try { await NacistDataAsync(); }
            catch (Exception ex) { ZobrazitChybu("Sklad se nepodařilo načíst", ex); }
        };
        Closing += UlozitRozlozeni;
    }

    /// <summary>
    /// Counterpart of NacistData for the first load: the delegate does all database work in one
    /// context and returns a tuple, and only after it completes are the fields, tabs, filters and
    /// summary texts set. Its queries are the same as those in NacistData and need to stay that
    /// way.
    /// </summary>
    private async Task NacistDataAsync()
    {
        (var karty, var prijemky, var vydejky, var souhrn) = await NacitaciOkno.NacistAsync(
            this, "Načítám sklad a doklady…",
            () =>
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                // Runs before any query, so the quantities read afterwards reflect the
                // synchronised state.
                SkladSluzba.SynchronizovatStavySkladu(db);
                var karty = db.SkladovePolozky.AsNoTracking().OrderBy(p => p.Nazev).ToList();
                // Documents are loaded with their items; newest first, with Id breaking ties
                // between documents of the same date.
                var prijemky = db.SkladoveDoklady.AsNoTracking().Include(d => d.Polozky)
                    .Where(d => d.TypDokladu == "Prijemka")
                    .OrderByDescending(d => d.Datum).ThenByDescending(d => d.Id).ToList();
                var vydejky = db.SkladoveDoklady.AsNoTracking().Include(d => d.Polozky)
                    .Where(d => d.TypDokladu == "Vydejka")
                    .OrderByDescending(d => d.Datum).ThenByDescending(d => d.Id).ToList();
                var souhrn = SkladSluzba.SpocitatHodnotuPortfolia(db);
                return (karty, prijemky, vydejky, souhrn);
            });
        _karty = karty;
        _prijemky = prijemky;
        _vydejky = vydejky;
        // Tabs are rebuilt before filtering so the highlight reflects the year kept in
        // _rokPrijemky and _rokVydejky.
        VytvoritOuska(OuskaPrijemky, _prijemky, true);
        VytvoritOuska(OuskaVydejky, _vydejky, false);
        FiltrovatKarty();
        FiltrovatDoklady(true);
        FiltrovatDoklady(false);
        TxtNakupniHodnota.Text = $"{souhrn.CelkovaNakupniHodnotaBezDph:N2} Kč";
        TxtProdejniHodnota.Text = $"{souhrn.CelkovaProdejniHodnotaBezDph:N2} Kč";
        TxtMarze.Text = $"{souhrn.PotencialniMarzeBezDph:N2} Kč";
        TxtPocetStavu.Text = $"{souhrn.PocetKaretSkladem} / {souhrn.PocetPodMinimem}";
        // Set last, after every list and filter is in place.
        _inicializovano = true;
    }

    /// <summary>
    /// Synchronous reload called after each successful change; one context serves both the lists
    /// and AktualizovatPortfolio.
    /// </summary>
    private void NacistData()
    {
        using var db = new UcetniDatabaze();
        db.Inicializovat();
        SkladSluzba.SynchronizovatStavySkladu(db);
        _karty = db.SkladovePolozky.AsNoTracking().OrderBy(p => p.Nazev).ToList();
        _prijemky = db.SkladoveDoklady.AsNoTracking().Include(d => d.Polozky)
            .Where(d => d.TypDokladu == "Prijemka")
            .OrderByDescending(d => d.Datum).ThenByDescending(d => d.Id).ToList();
        _vydejky = db.SkladoveDoklady.AsNoTracking().Include(d => d.Polozky)
            .Where(d => d.TypDokladu == "Vydejka")
            .OrderByDescending(d => d.Datum).ThenByDescending(d => d.Id).ToList();
        VytvoritOuska(OuskaPrijemky, _prijemky, true);
        VytvoritOuska(OuskaVydejky, _vydejky, false);
        FiltrovatKarty();
        FiltrovatDoklady(true);
        FiltrovatDoklady(false);
        // The summary is computed in the same context as the lists, after synchronisation, so both
        // read the same state.
        AktualizovatPortfolio(db);
        _inicializovano = true;
    }

    /// <summary>
    /// Formats the four summary figures with N2, which uses the current culture's separators and
    /// two decimals; the last field shows cards in stock and cards below minimum, e.g. "12 / 3".
    /// </summary>
    private void AktualizovatPortfolio(UcetniDatabaze db)
    {
        var souhrn = SkladSluzba.SpocitatHodnotuPortfolia(db);
        TxtNakupniHodnota.Text = $"{souhrn.CelkovaNakupniHodnotaBezDph:N2} Kč";
        TxtProdejniHodnota.Text = $"{souhrn.CelkovaProdejniHodnotaBezDph:N2} Kč";
        TxtMarze.Text = $"{souhrn.PotencialniMarzeBezDph:N2} Kč";
        TxtPocetStavu.Text = $"{souhrn.PocetKaretSkladem} / {souhrn.PocetPodMinimem}";
    }

    /// <summary>
    /// Builds one button per quick filter; the label doubles as the Tag that the click handler
    /// copies into _filtrKaret.
    /// </summary>
    private void VytvoritFiltryKaret()
    {
        foreach (var filtr in new[] { "Vše", "Skladem (> 0)", "Pod minimem / Nulový stav", "Neskladové služby" })
        {
            var tlacitko = new Button { Content = filtr, Tag = filtr, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 5, 10, 5), Cursor = Cursors.Hand };
            tlacitko.Click += (_, _) =>
            {
                _filtrKaret = (string)tlacitko.Tag;
                AktualizovatBarvyFiltru();
                FiltrovatKarty();
            };
            FiltryKaret.Children.Add(tlacitko);
        }
        // Colours are set once all buttons exist, so the default "Vše" button starts highlighted.
        AktualizovatBarvyFiltru();
    }

    /// <summary>
    /// Highlights the button whose Tag equals _filtrKaret; resource references instead of fixed
    /// brushes let the colours follow changes to those resources.
    /// </summary>
    private void AktualizovatBarvyFiltru()
    {
        foreach (Button tlacitko in FiltryKaret.Children)
        {
            var vybrany = Equals(tlacitko.Tag, _filtrKaret);
            tlacitko.SetResourceReference(Control.BackgroundProperty, vybrany ? "BarvaRadkuVyber" : "BarvaTlacitkoNeutralniBg");
            tlacitko.SetResourceReference(Control.ForegroundProperty, vybrany ? "BarvaTextuVyber" : "BarvaTlacitkoNeutralniFg");
            tlacitko.SetResourceReference(BorderBrushProperty, vybrany ? "BarvaAkcentu" : "BarvaTlacitkoNeutralniBorder");
        }
    }

    /// <summary>
    /// Applies the search text first, then the quick filter, and gives the grid a new list each
    /// time.
    /// </summary>
    private void FiltrovatKarty()
    {
        // Returns early if called before the grid field is set.
        if (TabulkaSkladoveKarty is null) return;
        // An empty or whitespace-only search matches every card; otherwise a card matches if the
        // text occurs, ignoring case, in code, barcode, name or category, and a null barcode or
        // category counts as no match.
        var hledat = TxtHledatKarty.Text.Trim();
        IEnumerable<SkladovaPolozka> data = _karty.Where(p =>
            string.IsNullOrEmpty(hledat) ||
            p.Kod.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
            (p.CarovyKod?.Contains(hledat, StringComparison.OrdinalIgnoreCase) ?? false) ||
            p.Nazev.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
            (p.Kategorie?.Contains(hledat, StringComparison.OrdinalIgnoreCase) ?? false));
        // Example: under "Skladem (> 0)" a card with quantity 5 but SledovatSklad false is hidden,
        // because only tracked cards count. A label with no case here shows all search matches.
        data = _filtrKaret switch
        {
            "Skladem (> 0)" => data.Where(p => p.SledovatSklad && p.MnozstviSkladem > 0),
            "Pod minimem / Nulový stav" => data.Where(p => p.JePodMinimem),
            "Neskladové služby" => data.Where(p => !p.SledovatSklad),
            _ => data
        };
        TabulkaSkladoveKarty.ItemsSource = data.ToList();
    }

    /// <summary>
    /// Clears and rebuilds the year tabs of one list: first an all-years tab with the total count,
    /// then one tab per distinct UcetniRok, newest first. Example: two receipts in 2023 and three
    /// in 2024 give "Všechny roky (5)", "2024 (3)", "2023 (2)".
    /// </summary>
    private void VytvoritOuska(StackPanel panel, IReadOnlyCollection<SkladovyDoklad> doklady, bool prijemka)
    {
        panel.Children.Clear();
        var roky = doklady.Select(d => d.UcetniRok).Distinct().OrderByDescending(r => r).ToList();
        PridatOusko(panel, "Všechny roky", null, doklady.Count, prijemka);
        foreach (var rok in roky)
            PridatOusko(panel, rok.ToString(CultureInfo.InvariantCulture), rok, doklady.Count(d => d.UcetniRok == rok), prijemka);
    }

    /// <summary>
    /// The tab's Tag holds its year, or null for all years; a click stores it in the matching
    /// field, recolours every tab in the same panel and refilters only that list.
    /// </summary>
    private void PridatOusko(StackPanel panel, string nazev, int? rok, int pocet, bool prijemka)
    {
        var tlacitko = new Button { Content = $"{nazev} ({pocet})", Tag = rok, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4) };
        tlacitko.Click += (_, _) =>
        {
            if (prijemka) _rokPrijemky = rok;
            else _rokVydejky = rok;
            foreach (Button item in panel.Children)
            {
                // Equals compares boxed years by value, and null equals null, so the all-years tab
                // is matched when the year is null.
                var vybrany = Equals(item.Tag, rok);
                item.SetResourceReference(Control.BackgroundProperty, vybrany ? "BarvaRadkuVyber" : "BarvaTlacitkoNeutralniBg");
                item.SetResourceReference(Control.ForegroundProperty, vybrany ? "BarvaTextuVyber" : "BarvaTlacitkoNeutralniFg");
                item.SetResourceReference(BorderBrushProperty, vybrany ? "BarvaAkcentu" : "BarvaTlacitkoNeutralniBorder");
            }
            FiltrovatDoklady(prijemka);
        };
        // The initial colour uses the year kept from before the reload; if that year no longer has
        // a tab, none is highlighted, while the filter still uses that year.
        var vybrany = Equals(prijemka ? _rokPrijemky : _rokVydejky, rok);
        tlacitko.SetResourceReference(Control.BackgroundProperty, vybrany ? "BarvaRadkuVyber" : "BarvaTlacitkoNeutralniBg");
        tlacitko.SetResourceReference(Control.ForegroundProperty, vybrany ? "BarvaTextuVyber" : "BarvaTlacitkoNeutralniFg");
        tlacitko.SetResourceReference(BorderBrushProperty, vybrany ? "BarvaAkcentu" : "BarvaTlacitkoNeutralniBorder");
        panel.Children.Add(tlacitko);
    }

    /// <summary>
    /// Filters one document list by the selected year and by search text in number, partner, linked
    /// document number or note, ignoring case; null optional fields don't match.
    /// </summary>
    private void FiltrovatDoklady(bool prijemka)
    {
        var hledat = (prijemka ? TxtHledatPrijemky.Text : TxtHledatVydejky.Text).Trim();
        var rok = prijemka ? _rokPrijemky : _rokVydejky;
        var data = (prijemka ? _prijemky : _vydejky)
            .Where(d => (!rok.HasValue || d.UcetniRok == rok.Value)
                && (string.IsNullOrEmpty(hledat)
                    || d.CisloDokladu.Contains(hledat, StringComparison.OrdinalIgnoreCase)
                    || (d.PartnerNazev?.Contains(hledat, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (d.CisloNavaznehoDokladu?.Contains(hledat, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (d.Poznamka?.Contains(hledat, StringComparison.OrdinalIgnoreCase) ?? false)))
            .ToList();
        // The suffix changes only the status text; the summed properties are the same whatever the
        // flag is.
        var popisceny = _jePlatceDph ? "bez DPH" : "s DPH";
        if (prijemka)
        {
            TabulkaPrijemky.ItemsSource = data;
            // Count and total cover only the rows shown, e.g. two receipts worth 100 and 250.5
            // give a count of 2 and a total of 350.50.
            TxtStavPrijemky.Text = $"Zobrazeno příjemek: {data.Count} | Součet: {data.Sum(d => d.CelkemNakupniBezDph):N2} Kč {popisceny}";
        }
        else
        {
            TabulkaVydejky.ItemsSource = data;
            TxtStavVydejky.Text = $"Zobrazeno výdejek: {data.Count} | Součet: {data.Sum(d => d.CelkemProdejniBezDph):N2} Kč {popisceny}";
        }
    }

    /// <summary>
    /// The licence check runs before the dialog, so a refused licence never opens the editor; its
    /// exception goes through ZobrazitChybu.
    /// </summary>
    private void NovaKarta_Click(object s, RoutedEventArgs e)
    {
        try
        {
            using var ult = new UcetniDatabaze();
            SpravaLicenceSluzba.OveritOpravneniSkladu(ult);
        }
        catch (Exception ex)
        {
            ZobrazitChybu("Kartu nelze založit", ex);
            return;
        }
        var okno = new SkladovaPolozkaEditOkno { Owner = this };
        if (okno.ShowDialog() != true) return;
        try
        {
            using var db = new UcetniDatabaze();
            // The dialog's card is added as returned; the reload then shows it with the values
            // read back from the database.
            db.SkladovePolozky.Add(okno.Polozka);
            db.SaveChanges();
            NacistData();
        }
        catch (Exception ex) { ZobrazitChybu("Kartu se nepodařilo uložit", ex); }
    }

    /// <summary>
    /// The dialog starts from the selected card; its result is copied onto a freshly found tracked
    /// entity, so only the copied fields change.
    /// </summary>
    private void UpravitKartu_Click(object s, RoutedEventArgs e)
    {
        if (TabulkaSkladoveKarty.SelectedItem is not SkladovaPolozka puvodni)
        {
            MessageBox.Show(this, "Vyberte skladovou kartu.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var okno = new SkladovaPolozkaEditOkno(puvodni) { Owner = this };
        if (okno.ShowDialog() != true) return;
        try
        {
            using var db = new UcetniDatabaze();
            // A card deleted in the meantime raises here and reaches the error message instead of
            // being saved.
            var cil = db.SkladovePolozky.Find(puvodni.Id) ?? throw new InvalidOperationException("Skladová karta již neexistuje.");
            KopirovatKartu(okno.Polozka, cil);
            db.SaveChanges();
            // The recalculation runs after the save, so it sees the new field values, such as
            // SledovatSklad or the minimum.
            SkladSluzba.PrepocitatStavKarty(db, cil.Id);
            NacistData();
        }
        catch (Exception ex) { ZobrazitChybu("Kartu se nepodařilo upravit", ex); }
    }

    /// <summary>
    /// Copies the editable fields; Id and the stock quantity are left as they are on the target.
    /// </summary>
    private static void KopirovatKartu(SkladovaPolozka zdroj, SkladovaPolozka cil)
    {
        cil.Kod = zdroj.Kod;
        cil.CarovyKod = zdroj.CarovyKod;
        cil.Nazev = zdroj.Nazev;
        cil.Kategorie = zdroj.Kategorie;
        cil.Jednotka = zdroj.Jednotka;
        cil.SledovatSklad = zdroj.SledovatSklad;
        cil.MinimalniMnozstvi = zdroj.MinimalniMnozstvi;
        cil.NakupniCenaBezDph = zdroj.NakupniCenaBezDph;
        cil.ProdejniCenaBezDph = zdroj.ProdejniCenaBezDph;
        cil.SazbaDph = zdroj.SazbaDph;
        cil.UmisteniVSkladu = zdroj.UmisteniVSkladu;
        cil.Aktivni = zdroj.Aktivni;
        cil.Poznamka = zdroj.Poznamka;
    }

    /// <summary>
    /// With no selection it returns silently; deletion needs confirmation, and any refusal by the
    /// database is shown with the message about card history.
    /// </summary>
    private void SmazatKartu_Click(object s, RoutedEventArgs e)
    {
        if (TabulkaSkladoveKarty.SelectedItem is not SkladovaPolozka karta) return;
        if (MessageBox.Show(this, "Opravdu smazat skladovou kartu „" + karta.Nazev + "“?", "Smazat kartu", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var db = new UcetniDatabaze();
            var cil = db.SkladovePolozky.Find(karta.Id) ?? throw new InvalidOperationException("Skladová karta již neexistuje.");
            db.SkladovePolozky.Remove(cil);
            db.SaveChanges();
            NacistData();
        }
        catch (Exception ex) { ZobrazitChybu("Kartu nelze smazat. Pokud je použita v dokladu, nejprve je nutné zachovat její historii.", ex); }
    }

    private void NovaPrijemka_Click(object s, RoutedEventArgs e) => OtevritEditorDokladu("Prijemka");
    private void NovaVydejka_Click(object s, RoutedEventArgs e) => OtevritEditorDokladu("Vydejka");

    private void UpravitPrijemku_Click(object s, RoutedEventArgs e)
    {
        if (TabulkaPrijemky.SelectedItem is not SkladovyDoklad doklad)
        {
            MessageBox.Show(this, "Vyberte příjemku k úpravě.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OtevritEditorDokladu("Prijemka", doklad);
    }

    private void UpravitVydejku_Click(object s, RoutedEventArgs e)
    {
        if (TabulkaVydejky.SelectedItem is not SkladovyDoklad doklad)
        {
            MessageBox.Show(this, "Vyberte výdejku k úpravě.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OtevritEditorDokladu("Vydejka", doklad);
    }

    /// <summary>
    /// ContainerFromElement finds the row that holds the clicked element; double clicks on headers
    /// or empty space give no row and are ignored.
    /// </summary>
    private void Prijemka_DoubleClick(object? s, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(TabulkaPrijemky, e.OriginalSource as DependencyObject) is DataGridRow)
            UpravitPrijemku_Click(s, e);
    }

    private void Vydejka_DoubleClick(object? s, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(TabulkaVydejky, e.OriginalSource as DependencyObject) is DataGridRow)
            UpravitVydejku_Click(s, e);
    }

    /// <summary>
    /// Shared path for new and edited documents: the licence check comes first, then the lock check
    /// on the year of an existing document; new documents skip the lock check. The lists reload
    /// only when the dialog returns true.
    /// </summary>
    private void OtevritEditorDokladu(string typ, SkladovyDoklad? doklad = null)
    {
        try
        {
            using var db = new UcetniDatabaze();
            SpravaLicenceSluzba.OveritOpravneniSkladu(db);
            if (doklad is not null && AgendaSluzba.JeRokUzamceny(db, doklad.UcetniRok))
            {
                MessageBox.Show(this, "Doklad z uzamčeného účetního roku nelze upravit.", "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            ZobrazitChybu("Skladový doklad nelze otevřít k zápisu", ex);
            return;
        }
        var okno = new SkladovyDokladEditOkno(typ, doklad) { Owner = this };
        if (okno.ShowDialog() == true)
            NacistData();
    }

    /// <summary>
    /// The lock check comes before the confirmation, so a locked document is refused without
    /// asking.
    /// </summary>
    private void SmazatDoklad(bool prijemka)
    {
        var doklad = prijemka ? TabulkaPrijemky.SelectedItem as SkladovyDoklad : TabulkaVydejky.SelectedItem as SkladovyDoklad;
        if (doklad is null)
        {
            MessageBox.Show(this, "Vyberte skladový doklad.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            using var db = new UcetniDatabaze();
            if (AgendaSluzba.JeRokUzamceny(db, doklad.UcetniRok))
            {
                MessageBox.Show(this, "Doklad z uzamčeného účetního roku nelze smazat.", "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(this, "Smazání dokladu " + doklad.CisloDokladu + " vrátí jeho skladové pohyby. Pokračovat?", "Smazat skladový doklad", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Deletion goes through the service by document Id, then everything reloads so the
            // cards and summary show the result.
            SkladSluzba.SmazatSkladovyDoklad(db, doklad.Id);
            NacistData();
        }
        catch (Exception ex) { ZobrazitChybu("Skladový doklad se nepodařilo smazat", ex); }
    }

    private void SmazatPrijemku_Click(object s, RoutedEventArgs e) => SmazatDoklad(true);
    private void SmazatVydejku_Click(object s, RoutedEventArgs e) => SmazatDoklad(false);

    private void TiskPrijemky_Click(object s, RoutedEventArgs e)
        => TisknoutDoklad(TabulkaPrijemky.SelectedItem is not SkladovyDoklad doklad ? null : doklad);

    private void TiskVydejky_Click(object s, RoutedEventArgs e)
        => TisknoutDoklad(TabulkaVydejky.SelectedItem is not SkladovyDoklad doklad ? null : doklad);

    /// <summary>
    /// Reloads the document with its items from the database by Id instead of printing the grid's
    /// row; if it was deleted since, the exception is shown as a print error.
    /// </summary>
    private void TisknoutDoklad(SkladovyDoklad? vybrany)
    {
        if (vybrany is null)
        {
            MessageBox.Show(this, "Vyberte skladový doklad k tisku.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat();
            var doklad = db.SkladoveDoklady.AsNoTracking().Include(d => d.Polozky)
                .SingleOrDefault(d => d.Id == vybrany.Id)
                ?? throw new InvalidOperationException("Skladový doklad již neexistuje.");
            // The generated PDF is handed to the viewer together with the document number.
            PdfTiskSluzba.OtevritPdfVProhlizeci(PdfTiskSluzba.GenerovatSkladovyDokladPdf(db, doklad), doklad.CisloDokladu);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Doklad se nepodařilo vytisknout:\n" + ex.Message, "Tisk", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The card search has no _inicializovano guard; the null check in FiltrovatKarty covers the
    /// early case.
    /// </summary>
    private void TxtHledatKarty_TextChanged(object s, TextChangedEventArgs e) => FiltrovatKarty();
    private void FiltrPrijemek_TextChanged(object s, TextChangedEventArgs e) { if (_inicializovano) FiltrovatDoklady(true); }
    private void FiltrVydejek_TextChanged(object s, TextChangedEventArgs e) { if (_inicializovano) FiltrovatDoklady(false); }

    /// <summary>
    /// If saving the layout fails, the close is cancelled and the window stays open after the error
    /// message.
    /// </summary>
    private void UlozitRozlozeni(object? s, CancelEventArgs e)
    {
        try { SpravceRozlozeniDataGridu.Ulozit(TabulkaSkladoveKarty, "SkladoveKarty"); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Rozložení skladových karet se nepodařilo uložit:\n" + ex.Message, "Sklad", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Cancel = true;
        }
    }

    /// <summary>
    /// The licence dialog sees the exception first; when it handles it, no generic message appears.
    /// </summary>
    private void ZobrazitChybu(string titulek, Exception ex)
    {
        if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
        MessageBox.Show(this, titulek + ":\n" + ex.Message, "Sklad", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
