/*
 * Loads every invoice template from the database and turns each one into a grid row. Each template
 * is deserialized into an issued invoice to get its customer, type label, item count, total,
 * payment method and joined item descriptions. The rows are cached in _vzory and filtered in
 * memory by the search box, so typing never queries the database. Every create, edit, copy, delete
 * or issue action opens its own database context and then calls NacistVzory with the id to select,
 * which rebuilds the cache and reapplies the filter. Context menu items, double-click, Enter and
 * Delete all call the same button handlers.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class VzoryFakturOkno : Window
{
    /// <summary>
    /// Becomes true the first time an invoice editor opened from a template returns true, and
    /// nothing resets it, so a later cancelled attempt leaves it true.
    /// </summary>
    public bool BylaVytvorenaFaktura { get; private set; }

    /// <summary>
    /// Every template in name order, rebuilt by each NacistVzory call, and the only source
    /// FiltrovatTabulku reads from.
    /// </summary>
    private List<VzorFakturySeznam> _vzory = new();

    public VzoryFakturOkno()
    {
        InitializeComponent();
        SpravceRozlozeniOken.Pripojit(this, "VzoryFakturOkno");
        SpravceRozlozeniDataGridu.NacistAUplatnit(GridVzory, "VzoryFaktur");
        // A failure while saving the column layout is swallowed so that it does not stop the
        // window from closing.
        Closing += (_, _) =>
        {
            try { SpravceRozlozeniDataGridu.Ulozit(GridVzory, "VzoryFaktur"); } catch { }
        };
        // Runs after InitializeComponent because loading fills GridVzory and reads TxtHledat.
        NacistVzory();
    }

    /// <summary>
    /// A null vybranyId lets FiltrovatTabulku fall back to the row that is currently selected.
    /// </summary>
    private void NacistVzory(int? vybranyId = null)
    {
        using var db = new UcetniDatabaze();
        db.Inicializovat();

        // Loaded without tracking because the entities outlive the context and are later handed to
        // the edit window and the draft builder.
        var vzory = db.VzoryFaktur
            .AsNoTracking()
            .OrderBy(v => v.Nazev)
            .ToList();

        _vzory = vzory
            .Select(v =>
            {
                var faktura = VzorFakturySluzba.Deserializovat(v);
                var celkem = SpocitatCelkem(faktura);
                // Any other value, including null, is labelled "Faktura".
                var typ = faktura.TypDokladu switch
                {
                    "ZalohovaFaktura" => "Záloha",
                    "Dobropis" => "Dobropis",
                    _ => "Faktura"
                };
                // Not shown as a column, and joined with spaces only so the search can match any
                // item's description.
                var textPolozek = string.Join(" ", faktura.Polozky.Select(p => p.Popis));
                return new VzorFakturySeznam(
                    v,
                    faktura.OdberatelNazev,
                    faktura.OdberatelIco ?? string.Empty,
                    typ,
                    faktura.Polozky.Count,
                    celkem,
                    string.IsNullOrWhiteSpace(faktura.FormaUhrady) ? "Převodem" : faktura.FormaUhrady,
                    textPolozek);
            })
            .ToList();

        FiltrovatTabulku(vybranyId);
    }

    /// <summary>
    /// A nonzero stored total wins. Otherwise each item is recalculated on the deserialized copy
    /// and summed, for example items of 121 and 60.5 give 181.5.
    /// </summary>
    private static decimal SpocitatCelkem(VydanaFaktura faktura)
    {
        if (faktura.CelkemSDph != 0)
            return faktura.CelkemSDph;

        decimal celkem = 0;
        foreach (var polozka in faktura.Polozky)
        {
            polozka.Prepocitat(faktura.VystavenoPlatcemDph);
            celkem += polozka.CelkemSDph;
        }
        return celkem;
    }

    private void FiltrovatTabulku(int? vybranyId = null)
    {
        // Guards calls made while the named controls are not yet connected.
        if (TxtHledat is null)
            return;

        // Reads the current selection before ItemsSource is replaced, because replacing it clears
        // the selection. An explicit id takes priority.
        var zachovatId = vybranyId
            ?? (GridVzory.SelectedItem as VzorFakturySeznam)?.Vzor.Id;

        var hledat = TxtHledat.Text.Trim();
        // With an empty search the cache itself is shown. Otherwise a row matches if the text
        // appears, ignoring case, in any of six fields, so "novák" finds customer "Novák s.r.o.".
        var filtrovane = string.IsNullOrEmpty(hledat)
            ? _vzory
            : _vzory.Where(v =>
                v.Nazev.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                v.OdberatelNazev.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                v.OdberatelIco.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                v.TypDokladuPopis.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                v.FormaUhrady.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                v.TextPolozek .Contains(hledat, StringComparison.OrdinalIgnoreCase))
            .ToList();

        GridVzory.ItemsSource = filtrovane;

        // If the kept id was filtered out, FirstOrDefault yields null and the next check selects
        // the first visible row instead.
        if (zachovatId is not null)
            GridVzory.SelectedItem = filtrovane.FirstOrDefault(v => v.Vzor.Id == zachovatId.Value);
        if (GridVzory.SelectedItem is null && filtrovane.Count > 0)
            GridVzory.SelectedIndex = 0;

        TxtStav.Text = string.IsNullOrEmpty(hledat)
            ? $"Počet vzorů: {_vzory.Count}"
            : $"Zobrazeno vzorů: {filtrovane.Count} z {_vzory.Count}";
    }

    /// <summary>
    /// Shared by every action: returns the selected template entity, or warns and returns null so
    /// the caller stops.
    /// </summary>
    private VzorFaktury? VybratVzor()
    {
        if (GridVzory.SelectedItem is VzorFakturySeznam vybrany)
            return vybrany.Vzor;

        MessageBox.Show(this, "Vyberte prosím vzor faktury.", "Upozornění",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }

    private void BtnNovy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var okno = new VzorVydaneFakturyEditOkno(null) { Owner = this };
            // UlozenyVzorId selects the newly saved template. If it is null, the previous
            // selection is kept.
            if (okno.ShowDialog() == true)
                NacistVzory(okno.UlozenyVzorId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Nový vzor se nepodařilo otevřít:\n" + ex.Message, "Chyba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPouzit_Click(object sender, RoutedEventArgs e)
    {
        var vzor = VybratVzor();
        if (vzor is null)
            return;

        VydanaFaktura navrh;
        try
        {
            // The context is disposed before the draft is built. The permission check signals
            // refusal by throwing, which the catch below handles.
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat();
                PripominkySluzba.OveritOpravneniVystaveniZeVzoru(db);
            }

            // The draft is dated from the program's working date.
            navrh = PripominkySluzba.PripravitVydanouFakturuZeVzoru(vzor, NastaveniProgramu.PracovniDatum);
        }
        catch (Exception ex)
        {
            // The licence dialog gets the first chance at any failure. When it reports the
            // exception as handled, no generic error is shown.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                return;

            MessageBox.Show(this, "Vzor se nepodařilo načíst:\n" + ex.Message, "Chyba",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Opened after the try, so the "could not load" message covers only the permission check
        // and draft preparation.
        var okno = FakturaEditOkno.VytvoritZVoru(navrh);
        okno.Owner = this;
        if (okno.ShowDialog() == true)
        {
            BylaVytvorenaFaktura = true;
            // Reloads with the template's id so the same row stays selected.
            NacistVzory(vzor.Id);
        }
    }

    private void BtnUpravit_Click(object sender, RoutedEventArgs e)
    {
        var vybrany = VybratVzor();
        if (vybrany is null)
            return;

        try
        {
            var okno = new VzorVydaneFakturyEditOkno(vybrany) { Owner = this };
            if (okno.ShowDialog() == true)
                NacistVzory(okno.UlozenyVzorId ?? vybrany.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Vzor se nepodařilo otevřít:\n" + ex.Message, "Chyba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnDuplikovat_Click(object sender, RoutedEventArgs e)
    {
        var vzor = VybratVzor();
        if (vzor is null)
            return;

        // Prefilled with "<name> (kopie)". A cancelled dialog or a blank name aborts the copy.
        var novyNazev = NazevVzoruDialog.Zobrazit(
            this,
            "Duplikovat vzor faktury",
            $"Zadejte název kopie vzoru „{vzor.Nazev}“:",
            $"{vzor.Nazev} (kopie)");
        if (string.IsNullOrWhiteSpace(novyNazev))
            return;

        try
        {
            int novyId;
            // The working window is disposed when this block ends, so it closes before NacistVzory
            // reloads the list.
            using (PracujiOkno.Zobrazit(this, "Program pracuje…", "Vytvářím kopii vzoru…"))
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();

                // Rereads the template from the database rather than using the cached entity, so
                // the copy gets the stored DataJson. A template deleted in the meantime throws and
                // ends in the error message.
                var puvodni = db.VzoryFaktur.AsNoTracking().FirstOrDefault(v => v.Id == vzor.Id)
                              ?? throw new InvalidOperationException("Vybraný vzor již v databázi neexistuje.");
                var kopie = new VzorFaktury
                {
                    Nazev = novyNazev,
                    DataJson = puvodni.DataJson
                };
                db.VzoryFaktur.Add(kopie);
                db.SaveChanges();
                // The generated key is available only after SaveChanges, and the new copy is then
                // selected.
                novyId = kopie.Id;
            }

            NacistVzory(novyId);
        }
        catch (Exception ex)
        {
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                return;

            MessageBox.Show(this, "Vzor se nepodařilo duplikovat:\n" + ex.Message, "Chyba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnSmazat_Click(object sender, RoutedEventArgs e)
    {
        var vybrany = VybratVzor();
        if (vybrany is null)
            return;

        if (MessageBox.Show(
                this,
                $"Opravdu chcete smazat vzor „{vybrany.Nazev}“?",
                "Smazat vzor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            using var db = new UcetniDatabaze();
            // If the template is already gone, NacistVzory() keeps the old selection's id. That id
            // is no longer in the list, so the first row gets selected.
            var vzor = db.VzoryFaktur.Find(vybrany.Id);
            if (vzor is null)
            {
                MessageBox.Show(this, "Vybraný vzor již v databázi neexistuje.", "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                NacistVzory();
                return;
            }

            db.VzoryFaktur.Remove(vzor);
            db.SaveChanges();
            // The deleted id no longer matches any row, so selection moves to the first row.
            NacistVzory();
        }
        catch (Exception ex)
        {
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                return;

            MessageBox.Show(this, "Vzor se nepodařilo smazat:\n" + ex.Message, "Chyba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e)
    {
        FiltrovatTabulku();
    }

    private void GridVzory_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Dvojklik jen na dvojklik po řádku (ne na hlavičku sloupce — ta taky je vizuální prvek).
        if (ItemsControl.ContainerFromElement(GridVzory, e.OriginalSource as DependencyObject) is DataGridRow)
            BtnUpravit_Click(sender, e);
    }

    private void GridVzory_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Pravý klik má řádek pod kurzorem nejdřív označit (WPF to samo neudělá).
        var radek = NajitPredka<DataGridRow>(e.OriginalSource as DependencyObject);
        if (radek is null)
            return;
        if (!radek.IsSelected)
        {
            // Selecting here, before ContextMenuOpening, means the menu acts on the row under the
            // cursor.
            GridVzory.SelectedItem = radek.Item;
            radek.IsSelected = true;
        }
    }

    private void GridVzory_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Pravý klik na hlavičku sloupce → nabídka výběru viditelných sloupců.
        if (SpravceRozlozeniDataGridu.JeHlavickaSloupce(e.OriginalSource as DependencyObject))
            return;
        // Suppresses the menu when no template is selected, for example after a right-click below
        // the last row.
        if (GridVzory.SelectedItem is not VzorFakturySeznam)
        {
            e.Handled = true;
            return;
        }

        // Rebuilt on every opening. Each item calls the matching button handler, which again
        // checks the selection through VybratVzor.
        var nabidka = new ContextMenu();

        var poleVystavit = new MenuItem { Header = "✨ Vystavit fakturu ze vzoru", FontWeight = FontWeights.Bold };
        poleVystavit.Click += (_, _) => BtnPouzit_Click(this, new RoutedEventArgs());
        nabidka.Items.Add(poleVystavit);

        var poleUpravit = new MenuItem { Header = "✏\uFE0F Upravit vzor" };
        poleUpravit.Click += (_, _) => BtnUpravit_Click(this, new RoutedEventArgs());
        nabidka.Items.Add(poleUpravit);

        var poleDuplikovat = new MenuItem { Header = "📋 Duplikovat vzor" };
        poleDuplikovat.Click += (_, _) => BtnDuplikovat_Click(this, new RoutedEventArgs());
        nabidka.Items.Add(poleDuplikovat);

        nabidka.Items.Add(new Separator());

        var poleSmazat = new MenuItem { Header = "🗑\uFE0F Smazat vzor" };
        poleSmazat.Click += (_, _) => BtnSmazat_Click(this, new RoutedEventArgs());
        nabidka.Items.Add(poleSmazat);

        GridVzory.ContextMenu = nabidka;
    }

    private void GridVzory_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marked handled so the DataGrid does not also process Enter.
            e.Handled = true;
            BtnUpravit_Click(sender, e);
        }
        else if (e.Key == System.Windows.Input.Key.Delete)
        {
            e.Handled = true;
            BtnSmazat_Click(sender, e);
        }
    }

    /// <summary>
    /// Starts from the element itself and returns the first match, or null at the root. Visual and
    /// Visual3D nodes climb through the visual tree, and content elements such as a Run inside a
    /// cell's TextBlock climb through their logical or content parent.
    /// </summary>
    private static T? NajitPredka<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T nalez)
                return nalez;

            element = element switch
            {
                System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    => System.Windows.Media.VisualTreeHelper.GetParent(element),
                System.Windows.FrameworkContentElement fce => fce.Parent,
                System.Windows.ContentElement ce => System.Windows.ContentOperations.GetParent(ce),
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// Also reached by Escape, because the XAML button has IsCancel set.
    /// </summary>
    private void BtnZavrit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One grid row. Nazev forwards to the entity so the "Název" column binds like the other
    /// columns, and CelkemKc is shown in N2 format.
    /// </summary>
    private sealed record VzorFakturySeznam(
        VzorFaktury Vzor,
        string OdberatelNazev,
        string OdberatelIco,
        string TypDokladuPopis,
        int PocetPolozek,
        decimal CelkemKc,
        string FormaUhrady,
        string TextPolozek)
    {
        public string Nazev => Vzor.Nazev;
    }
}
