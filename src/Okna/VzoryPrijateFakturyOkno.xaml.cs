/*
 * Lists stored received-invoice templates in a grid. Each row is built by deserializing the
 * template's stored data and deriving the supplier, a type label, the item count, a total and the
 * payment method. NacistVzory reloads everything from the database into _vzory and then calls
 * FiltrovatTabulku, which applies the search text and restores a selection. Every action that
 * changes data ends with NacistVzory and the id that should stay selected. Toolbar buttons, the
 * context menu, double-click and the Enter and Delete keys all go through the same click handlers,
 * which call Vybrat to get the selected template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Okna
{
    public partial class VzoryPrijateFakturyOkno : Window
    {
        /// <summary>
        /// One grid row: the entity plus display values computed once at load, so filtering never
        /// deserializes again; TextPolozek joins item descriptions for searching and has no column
        /// of its own.
        /// </summary>
        private sealed record VzorSeznam(
            VzorPrijateFaktury Vzor,
            string Dodavatel,
            string DodavatelIco,
            string TypDokladuPopis,
            int PocetPolozek,
            decimal CelkemKc,
            string FormaUhrady,
            string TextPolozek)
        {
            public string Nazev => Vzor.Nazev;
        }

        /// <summary>
        /// Full unfiltered list from the last reload; FiltrovatTabulku always filters from this in
        /// memory, and the status line counts it.
        /// </summary>
        private List<VzorSeznam> _vzory = new();

        public VzoryPrijateFakturyOkno()
        {
            InitializeComponent();
            // Window and grid layouts are restored before any data is loaded.
            Sluzby.SpravceRozlozeniOken.Pripojit(this, "VzoryPrijateFakturyOkno");
            Sluzby.SpravceRozlozeniDataGridu.NacistAUplatnit(GridVzory, "VzoryPrijateFaktury");
            Closing += (_, _) =>
            {
                // Any exception while saving the grid layout is swallowed, so closing the window
                // always goes ahead.
                try { Sluzby.SpravceRozlozeniDataGridu.Ulozit(GridVzory, "VzoryPrijateFaktury"); } catch { }
            };
            NacistVzory();
        }

        /// <summary>
        /// id is the template to select after reloading; null means FiltrovatTabulku keeps the
        /// current selection if that row still exists.
        /// </summary>
        private void NacistVzory(int? id = null)
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat();
            // Sorting by name runs in the database; ToList comes before Select because
            // deserializing and totalling run in memory.
            _vzory = db.VzoryPrijateFaktury
                .AsNoTracking()
                .OrderBy(v => v.Nazev)
                .ToList()
                .Select(v =>
                {
                    var faktura = Sluzby.VzoryPrijateFakturySluzba.Deserializovat(v);
                    decimal celkem = SpocitatCelkem(faktura);
                    // Any document type other than the two known values, including null, is shown
                    // as an ordinary invoice.
                    var typ = faktura.TypDokladu switch
                    {
                        "ZalohovaFaktura" => "Záloha",
                        "Dobropis" => "Dobropis",
                        _ => "Faktura"
                    };
                    var texty = string.Join(" ", faktura.Polozky.Select(p => p.Popis));
                    // A null IČO becomes empty so the Contains calls in FiltrovatTabulku do not
                    // fail; a blank payment method is shown as "Převodem".
                    return new VzorSeznam(v, faktura.DodavatelNazev, faktura.DodavatelIco ?? string.Empty,
                        typ, faktura.Polozky.Count, celkem,
                        string.IsNullOrWhiteSpace(faktura.FormaUhrady) ? "Převodem" : faktura.FormaUhrady,
                        texty);
                })
                .ToList();
            FiltrovatTabulku(id);
        }

        /// <summary>
        /// Uses the stored total when it is nonzero; otherwise it recalculates each item and sums
        /// them. For example, a stored total of 0 with items of 121 and 242 gives 363, and with no
        /// items the result is 0.
        /// </summary>
        private static decimal SpocitatCelkem(PrijataFaktura faktura)
        {
            if (faktura.CelkemSDph != 0) return faktura.CelkemSDph;
            decimal celkem = 0;
            foreach (var polozka in faktura.Polozky)
            {
                polozka.Prepocitat();
                celkem += polozka.CelkemSDph;
            }
            return celkem;
        }

        private void FiltrovatTabulku(int? vybranyId = null)
        {
            // Returns early if the search box does not exist yet.
            if (TxtHledat == null) return;
            // The explicit id wins over the current selection, and both are read before
            // ItemsSource is replaced, because replacing it clears the selection.
            int? zachovatId = vybranyId ?? (GridVzory.SelectedItem as VzorSeznam)?.Vzor.Id;
            string hledat = TxtHledat.Text.Trim();
            // An empty search reuses _vzory itself; otherwise a row matches when any of six fields
            // contains the text, ignoring case. Typing "nájem" finds a template whose item
            // description contains "Nájem".
            List<VzorSeznam> vysledek = string.IsNullOrEmpty(hledat)
                ? _vzory
                : _vzory.Where(v =>
                    v.Nazev.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                    v.Dodavatel.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                    v.DodavatelIco.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                    v.TypDokladuPopis.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                    v.FormaUhrady.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                    v.TextPolozek.Contains(hledat, StringComparison.OrdinalIgnoreCase)).ToList();

            GridVzory.ItemsSource = vysledek;
            if (zachovatId.HasValue)
            {
                // If the kept row is filtered out, SelectedItem becomes null and the next check
                // selects the first row instead.
                GridVzory.SelectedItem = vysledek.FirstOrDefault(v => v.Vzor.Id == zachovatId.Value);
            }
            if (GridVzory.SelectedItem == null && vysledek.Count > 0)
            {
                GridVzory.SelectedIndex = 0;
            }
            TxtStav.Text = string.IsNullOrEmpty(hledat)
                ? $"Počet vzorů přijatých faktur: {_vzory.Count}"
                : $"Zobrazeno vzorů: {vysledek.Count} z {_vzory.Count}";
        }

        /// <summary>
        /// Shows a warning and returns null when nothing is selected; callers simply return.
        /// </summary>
        private VzorPrijateFaktury? Vybrat()
        {
            if (GridVzory.SelectedItem is VzorSeznam seznam) return seznam.Vzor;
            MessageBox.Show(this, "Vyberte vzor přijaté faktury.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        private void BtnNovy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var okno = new VzorPrijateFakturyEditOkno(null) { Owner = this };
                // The list reloads only when the dialog confirms, and it selects the id the dialog
                // reports as saved.
                if (okno.ShowDialog() == true) NacistVzory(okno.UlozenyVzorId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nový vzor se nepodařilo otevřít:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPouzit_Click(object sender, RoutedEventArgs e)
        {
            var vzor = Vybrat();
            if (vzor == null) return;
            try
            {
                // The permission check uses its own short-lived context, which is disposed before
                // the invoice window opens; if the check throws, no invoice is prepared.
                using (var kontrolaDb = new UcetniDatabaze())
                {
                    kontrolaDb.Inicializovat();
                    Sluzby.PripominkySluzba.OveritOpravneniVystaveniZeVzoru(kontrolaDb);
                }

                // The new invoice is prepared from the template using the program's working date.
                var faktura = Sluzby.PripominkySluzba.PripravitPrijatouFakturuZeVzoru(vzor, Sluzby.NastaveniProgramu.PracovniDatum);
                var okno = new PrijataFakturaEditOkno(faktura, null, false, true, false, null) { Owner = this };
                if (okno.ShowDialog() == true) NacistVzory(vzor.Id);
            }
            catch (Exception ex)
            {
                // Zpracovat returns true when it has already dealt with the exception, so no
                // second error box appears.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;
                MessageBox.Show(this, "Vzor se nepodařilo použít:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            var vzor = Vybrat();
            if (vzor == null) return;
            try
            {
                var okno = new VzorPrijateFakturyEditOkno(vzor) { Owner = this };
                // Falls back to the edited template's id when the dialog reports none.
                if (okno.ShowDialog() == true) NacistVzory(okno.UlozenyVzorId ?? vzor.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Vzor se nepodařilo otevřít:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDuplikovat_Click(object sender, RoutedEventArgs e)
        {
            var vzor = Vybrat();
            if (vzor == null) return;
            string? novyNazev = NazevVzoruDialog.Zobrazit(this, "Duplikovat vzor přijaté faktury",
                "Zadejte název kopie vzoru „" + vzor.Nazev + "“:", vzor.Nazev + " (kopie)");
            // Cancelling or entering a blank name ends here without touching the database.
            if (string.IsNullOrWhiteSpace(novyNazev)) return;
            try
            {
                int novyId;
                // The busy window is disposed at the end of this block, before the grid reloads.
                using (PracujiOkno.Zobrazit(this, "Program pracuje…", "Vytvářím kopii vzoru…"))
                {
                    using var db = new UcetniDatabaze();
                    db.Inicializovat();
                    // Reads the stored row again rather than using the grid's copy, so the
                    // duplicate takes the current DataJson; a missing row throws and reaches the
                    // catch.
                    var puvodni = db.VzoryPrijateFaktury.AsNoTracking().FirstOrDefault(v => v.Id == vzor.Id)
                        ?? throw new InvalidOperationException("Vybraný vzor již v databázi neexistuje.");
                    // The copy takes only the new name and the data; its Id is filled in by
                    // SaveChanges and read just below.
                    var kopie = new VzorPrijateFaktury { Nazev = novyNazev, DataJson = puvodni.DataJson };
                    db.VzoryPrijateFaktury.Add(kopie);
                    db.SaveChanges();
                    novyId = kopie.Id;
                }
                NacistVzory(novyId);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Vzor se nepodařilo duplikovat:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            var vzor = Vybrat();
            if (vzor == null) return;
            if (MessageBox.Show(this, "Opravdu chcete smazat vzor „" + vzor.Nazev + "“?", "Smazat vzor",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                using var db = new UcetniDatabaze();
                var smazat = db.VzoryPrijateFaktury.Find(vzor.Id);
                // The row was removed elsewhere: report it and reload so the stale row disappears.
                if (smazat == null)
                {
                    MessageBox.Show(this, "Vzor už v databázi neexistuje.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                    NacistVzory();
                    return;
                }
                db.VzoryPrijateFaktury.Remove(smazat);
                db.SaveChanges();
                // Reloads with no id; the deleted row is gone, so the first row becomes selected.
                NacistVzory();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Vzor se nepodařilo smazat:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e) => FiltrovatTabulku();

        private void GridVzory_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click inside a row opens the editor, not one on a header or on empty
            // space.
            if (ItemsControl.ContainerFromElement(GridVzory, e.OriginalSource as DependencyObject) is DataGridRow)
                BtnUpravit_Click(sender, e);
        }

        private void GridVzory_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Selects the row under the pointer before the context menu opens, so the menu acts on
            // the row that was clicked.
            var radek = NajitPredka<DataGridRow>(e.OriginalSource as DependencyObject);
            if (radek == null) return;
            if (!radek.IsSelected)
            {
                GridVzory.SelectedItem = radek.Item;
                radek.IsSelected = true;
            }
        }

        private void GridVzory_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Right-clicks on a column header return without building the template menu.
            if (Sluzby.SpravceRozlozeniDataGridu.JeHlavickaSloupce(
                e.OriginalSource as DependencyObject)) return;
            // With no row selected, marking the event handled stops any menu from opening.
            if (GridVzory.SelectedItem is not VzorSeznam)
            {
                e.Handled = true;
                return;
            }
            // The menu is rebuilt each time it opens, and its items call the same handlers as the
            // toolbar buttons.
            var menu = new ContextMenu();
            var pouzit = new MenuItem { Header = "✨ Vytvořit fakturu ze vzoru", FontWeight = FontWeights.Bold };
            pouzit.Click += (_, _) => BtnPouzit_Click(this, new RoutedEventArgs());
            menu.Items.Add(pouzit);
            var upravit = new MenuItem { Header = "✏️ Upravit vzor" };
            upravit.Click += (_, _) => BtnUpravit_Click(this, new RoutedEventArgs());
            menu.Items.Add(upravit);
            var duplikovat = new MenuItem { Header = "📋 Duplikovat vzor" };
            duplikovat.Click += (_, _) => BtnDuplikovat_Click(this, new RoutedEventArgs());
            menu.Items.Add(duplikovat);
            menu.Items.Add(new Separator());
            var smazat = new MenuItem { Header = "🗑️ Smazat vzor" };
            smazat.Click += (_, _) => BtnSmazat_Click(this, new RoutedEventArgs());
            menu.Items.Add(smazat);
            GridVzory.ContextMenu = menu;
        }

        private void GridVzory_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the keys handled stops the DataGrid's own handling, such as Enter moving to
            // the next row.
            if (e.Key == Key.Enter) { e.Handled = true; BtnUpravit_Click(sender, e); }
            else if (e.Key == Key.Delete) { e.Handled = true; BtnSmazat_Click(sender, e); }
        }

        /// <summary>
        /// Walks up from the element: visual parents for Visual and Visual3D, logical parents for
        /// content elements. Returns null when it reaches the top or an element of another kind
        /// without finding T.
        /// </summary>
        private static T? NajitPredka<T>(DependencyObject? element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T typed) return typed;
                if (element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D)
                    element = System.Windows.Media.VisualTreeHelper.GetParent(element);
                else if (element is FrameworkContentElement fce) element = fce.Parent;
                else if (element is ContentElement ce) element = ContentOperations.GetParent(ce);
                else return null;
            }
            return null;
        }

        /// <summary>
        /// Closing raises the Closing handler set in the constructor, which saves the grid layout.
        /// </summary>
        private void BtnZavrit_Click(object sender, RoutedEventArgs e) => Close();
    }
}
