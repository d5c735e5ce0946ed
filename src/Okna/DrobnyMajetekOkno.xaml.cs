/*
 * Shows small-asset cards from the SQLite database, lets the user search and filter them, and runs
 * each edit as its own short database operation. The full list is loaded once into _vsechny.
 * FiltrovatTabulku then narrows it by search text and by the year tabs and quick-filter chips
 * managed by _filtry, and rebinds the grid and totals. New, edit, retire, delete and cash-journal
 * posting each open a fresh UcetniDatabaze context and re-read the card by Id. After a successful
 * write they reload the whole list through NacistData. If the DrobnyMajetek table does not exist,
 * the list stays empty and the edit buttons are disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>Agenda evidence drobného majetku.</summary>
public partial class DrobnyMajetekOkno : Window
{
    /// <summary>
    /// Builds the year tabs in OuskaRoku and the quick-filter chips in RychleFiltry, and is given
    /// FiltrovatTabulku to re-filter when the user changes them.
    /// </summary>
    private readonly FiltryDokladu<DrobnyMajetek> _filtry;
    /// <summary>
    /// Every loaded card, unfiltered; the search starts from this list and the status bar uses its
    /// count as the denominator.
    /// </summary>
    private List<DrobnyMajetek> _vsechny = new();
    /// <summary>
    /// False when the database has no DrobnyMajetek table; BtnNovy checks it and reloads instead of
    /// creating a card.
    /// </summary>
    private bool _tabulkaDostupna = true;

    public DrobnyMajetekOkno()
    {
        InitializeComponent();
        // The year selector is UcetniRok. The category chips compare exact strings, so a card
        // whose Kategorie is neither "Hmotný" nor "Nehmotný" shows only under "Vše" and the
        // active/retired chips.
        _filtry = new FiltryDokladu<DrobnyMajetek>(
            OuskaRoku,
            RychleFiltry,
            m => m.UcetniRok,
            new[]
            {
                new DefiniceFiltru<DrobnyMajetek>("Vše", "#475569", "#F1F5F9", _ => true),
                new DefiniceFiltru<DrobnyMajetek>("Aktivní majetek", "#047857", "#D1FAE5", m => !m.JeVyrazeny),
                new DefiniceFiltru<DrobnyMajetek>("Vyřazený majetek", "#B45309", "#FEF3C7", m => m.JeVyrazeny),
                new DefiniceFiltru<DrobnyMajetek>("Hmotný", "#0369A1", "#E0F2FE", m => m.Kategorie == "Hmotný"),
                new DefiniceFiltru<DrobnyMajetek>("Nehmotný", "#6D28D9", "#EDE9FE", m => m.Kategorie == "Nehmotný")
            },
            FiltrovatTabulku,
            true);
        // Restores the grid column layout under the key "DrobnyMajetek"; the Closing handler saves
        // it under the same key.
        Účetní.Sluzby.SpravceRozlozeniDataGridu.NacistAUplatnit(TabulkaDrobnyMajetek, "DrobnyMajetek");
        // If saving the layout throws, the close is cancelled and an error is shown, so the window
        // stays open; closing again retries the save.
        Closing += (_, e) =>
        {
            try { Účetní.Sluzby.SpravceRozlozeniDataGridu.Ulozit(TabulkaDrobnyMajetek, "DrobnyMajetek"); }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Rozložení tabulky majetku se nepodařilo uložit:\n" + ex.Message, "Chyba ukládání rozložení", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                e.Cancel = true;
            }
        };
        // Data loading starts only after the window has been loaded.
        Loaded += async (_, _) => await NacistDataAsync();
    }

    /// <summary>
    /// The database work runs inside the lambda passed to NacitaciOkno.NacistAsync and returns a
    /// tuple (table exists, cards); window fields and controls are updated only after it returns.
    /// The cards are read AsNoTracking and are never saved directly, because every action re-reads
    /// its card by Id in a new context.
    /// </summary>
    private async System.Threading.Tasks.Task NacistDataAsync()
    {
        var nacteno = await NacitaciOkno.NacistAsync(this, "Načítám evidenci drobného majetku…", () =>
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            // SqlQueryRaw<int> maps a scalar result from a column named Value, hence the alias;
            // the count is 1 exactly when the table exists.
            var tabulkaJeDostupna = db.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'DrobnyMajetek'").Single() == 1;
            if (!tabulkaJeDostupna) return (false, new List<DrobnyMajetek>());
            // Newest acquisition date first; cards with the same date are ordered by inventory
            // number as text.
            var seznam = db.DrobnyMajetek.AsNoTracking()
                .OrderByDescending(m => m.DatumPorizeni)
                .ThenBy(m => m.InventarniCislo)
                .ToList();
            return (true, seznam);
        });
        _tabulkaDostupna = nacteno.Item1;
        // Without the table, an empty list is bound, the reason is shown in the status bar and all
        // four action buttons are disabled; _filtry is not given any data.
        if (!_tabulkaDostupna)
        {
            _vsechny = new List<DrobnyMajetek>();
            TabulkaDrobnyMajetek.ItemsSource = _vsechny;
            TxtStav.Text = "Evidence majetku není v této starší databázi dostupná v režimu pouze pro čtení. Po povolení zápisu se schéma bezpečně doplní.";
            BtnNovy.IsEnabled = BtnUpravit.IsEnabled = BtnVyrazit.IsEnabled = BtnSmazat.IsEnabled = false;
            return;
        }
        _vsechny = nacteno.Item2;
        // _filtry receives the full list and the active accounting year before the table is
        // filtered for display.
        _filtry.Nacist(_vsechny, NastaveniProgramu.AktivniUcetniRok);
        FiltrovatTabulku();
    }

    /// <summary>
    /// Synchronous counterpart of NacistDataAsync, called after every write. It uses the same table
    /// check and ordering but runs directly on the UI thread, and it also updates _tabulkaDostupna.
    /// </summary>
    private void NacistData()
    {
        using var db = new UcetniDatabaze();
        db.Inicializovat(vynutit: false);
        _tabulkaDostupna = db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'DrobnyMajetek'").Single() == 1;
        if (!_tabulkaDostupna)
        {
            _vsechny = new List<DrobnyMajetek>();
            TabulkaDrobnyMajetek.ItemsSource = _vsechny;
            TxtStav.Text = "Evidence majetku není v této starší databázi dostupná v režimu pouze pro čtení. Po povolení zápisu se schéma bezpečně doplní.";
            BtnNovy.IsEnabled = BtnUpravit.IsEnabled = BtnVyrazit.IsEnabled = BtnSmazat.IsEnabled = false;
            return;
        }
        _vsechny = db.DrobnyMajetek
            .OrderByDescending(m => m.DatumPorizeni)
            .ThenBy(m => m.InventarniCislo).ToList();
        _filtry.Nacist(_vsechny, NastaveniProgramu.AktivniUcetniRok);
        FiltrovatTabulku();
    }

    private void FiltrovatTabulku()
    {
        // This can run before the constructor assigns _filtry (for example from a search-box
        // TextChanged or a filter callback during setup), so it does nothing until both exist.
        if (_filtry == null || TxtHledat == null) return;
        // An empty trimmed query matches every card. Otherwise the query is a case-insensitive
        // substring of the name, inventory number or one of the three optional fields, and a null
        // optional field counts as no match. For example, " lap " becomes "lap" and matches a card
        // named "Laptop".
        var q = TxtHledat.Text.Trim();
        var podleText = _vsechny.Where(m =>
            string.IsNullOrEmpty(q) ||
            m.Nazev.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            m.InventarniCislo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            (m.VyrobniCislo?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (m.DodavatelNazev?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (m.Umisteni?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        // Search text is applied first, then the year and quick filter; the result is bound to the
        // grid and reused for the totals.
        var filtr = _filtry.Vyfiltrovat(podleText);
        TabulkaDrobnyMajetek.ItemsSource = filtr;
        // Totals count only rows that are shown and not retired. For example, active rows at
        // 1200.50 and 800 show 2000.50 in N2 format with the current culture's separators. The
        // second count covers all loaded cards across all years.
        var aktivni = filtr.Where(m => !m.JeVyrazeny).ToList();
        TxtStav.Text = $"Zobrazeno: {filtr.Count} / {_vsechny.Count} | Aktivní pořizovací hodnota: {aktivni.Sum(m => m.PorizovaciCenaSDph):N2} Kč | Daňově uplatněno: {aktivni.Sum(m => m.UplatnenaDanovaCena):N2} Kč";
    }

    /// <summary>
    /// The card is prepared in the same context that the edit dialog receives, and it is added only
    /// after the dialog is confirmed. The insert and the optional journal posting share one
    /// transaction; if the posting throws, the transaction is disposed without Commit and the
    /// inserted card is rolled back as well.
    /// </summary>
    private void BtnNovy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            // With the table missing, reloading rechecks it and keeps the buttons disabled.
            if (!_tabulkaDostupna) { NacistData(); return; }
            var aktivniRok = NastaveniProgramu.AktivniUcetniRok;
            var pracovni = NastaveniProgramu.PracovniDatum.Date;
            var polozka = new DrobnyMajetek
            {
                UcetniRok = aktivniRok,
                DatumPorizeni = pracovni,
                DatumZarazeni = pracovni
            };
            // The inventory number is generated from the active year and the default Kategorie of
            // the new object, before the user can change the category in the dialog.
            polozka.InventarniCislo = MajetekSluzba.GenerovatDalsiInventarniCislo(db, aktivniRok, polozka.Kategorie);
            var okno = new DrobnyMajetekEditOkno(db, polozka, novy: true) { Owner = this };
            if (okno.ShowDialog() != true) return;
            using var transakce = db.Database.BeginTransaction();
            db.DrobnyMajetek.Add(polozka);
            // Saves the card first so it exists in the database before the journal posting runs in
            // the same transaction.
            db.SaveChanges();
            if (okno.ZapsatDoDeniku)
                MajetekSluzba.ZapsatPorizeniDoPeneznihoDeniku(db, polozka, okno.PredkontaceId, okno.PotvrzeneDuplicityIds);
            // Persists whatever the journal posting added to the context.
            db.SaveChanges();
            transakce.Commit();
            NacistData();
        }
        catch (Exception ex) { Chyba("Nový majetek se nepodařilo uložit", ex); }
    }

    private void BtnUpravit_Click(object sender, RoutedEventArgs e) => UpravitVybrany();

    /// <summary>
    /// Edits a tracked copy loaded by Id. SaveChanges runs only when the dialog returns true, and a
    /// cancelled edit is discarded when the context is disposed. A card deleted in the meantime
    /// raises an exception that Chyba reports.
    /// </summary>
    private void UpravitVybrany()
    {
        var vybrany = VybratJediny();
        if (vybrany == null) return;
        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            var polozka = db.DrobnyMajetek.Find(vybrany.Id) ?? throw new InvalidOperationException("Karta majetku již neexistuje.");
            var okno = new DrobnyMajetekEditOkno(db, polozka, novy: false) { Owner = this };
            if (okno.ShowDialog() != true) return;
            db.SaveChanges();
            NacistData();
        }
        catch (Exception ex) { Chyba("Kartu majetku se nepodařilo upravit", ex); }
    }

    /// <summary>
    /// The already-retired check uses the displayed copy so the user is not asked for a date
    /// needlessly. Once the dialog is confirmed, the card is re-read and refused if either its own
    /// accounting year or the year of the retirement date is locked. For example, a card from year
    /// N retired with a date in year N+1 is refused if either year is locked.
    /// </summary>
    private void BtnVyrazit_Click(object sender, RoutedEventArgs e)
    {
        var vybrany = VybratJediny();
        if (vybrany == null) return;
        if (vybrany.JeVyrazeny)
        {
            System.Windows.MessageBox.Show(this, "Majetek je již vyřazen.", "Vyřazení majetku", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        var dialog = new DialogVyrazeni { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            var majetek = db.DrobnyMajetek.Find(vybrany.Id) ?? throw new InvalidOperationException("Karta majetku již neexistuje.");
            if (AgendaSluzba.JeRokUzamceny(db, majetek.UcetniRok) || AgendaSluzba.JeRokUzamceny(db, dialog.Datum.Year)) throw new InvalidOperationException("Majetek z uzamčeného účetního roku nelze vyřadit.");
            // Retirement is recorded as the literal state "Vyřazeno" together with the dialog's
            // date and method.
            majetek.Stav = "Vyřazeno";
            majetek.DatumVyrazeni = dialog.Datum;
            majetek.ZpusobVyrazeni = dialog.Zpusob;
            db.SaveChanges();
            NacistData();
        }
        catch (Exception ex) { Chyba("Majetek se nepodařilo vyřadit", ex); }
    }

    /// <summary>
    /// Deletion is refused in a locked year or when the purchase is in the cash journal. The
    /// journal check looks at both the card's flag and any journal row pointing to its Id. The
    /// confirmation is asked only after these checks pass.
    /// </summary>
    private void BtnSmazat_Click(object sender, RoutedEventArgs e)
    {
        var vybrany = VybratJediny();
        if (vybrany == null) return;
        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            var majetek = db.DrobnyMajetek.Find(vybrany.Id) ?? throw new InvalidOperationException("Karta majetku již neexistuje.");
            if (AgendaSluzba.JeRokUzamceny(db, majetek.UcetniRok)) throw new InvalidOperationException("Majetek z uzamčeného účetního roku nelze smazat.");
            if (majetek.ZapsanoDoDeniku || db.PenezniDenikZaznamy.Any(z => z.DrobnyMajetekId == majetek.Id))
                throw new InvalidOperationException("Kartu nelze smazat, protože její pořízení je zapsáno v peněžním deníku.");
            if (System.Windows.MessageBox.Show(this, $"Opravdu chcete smazat majetek {majetek.InventarniCislo} – {majetek.Nazev}?", "Smazat majetek", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                return;
            db.DrobnyMajetek.Remove(majetek);
            db.SaveChanges();
            NacistData();
        }
        catch (Exception ex) { Chyba("Majetek se nepodařilo smazat", ex); }
    }

    /// <summary>
    /// Posts the purchase of an existing card. A quick single-match lookup decides whether the full
    /// candidate list is fetched; the user must accept the listed candidates, and their Ids are
    /// then passed to the posting as confirmed.
    /// </summary>
    private void ZapsatDoDeniku(DrobnyMajetek vybrany)
    {
        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            var majetek = db.DrobnyMajetek.Find(vybrany.Id) ?? throw new InvalidOperationException("Karta majetku již neexistuje.");
            if (majetek.ZapsanoDoDeniku) throw new InvalidOperationException("Toto pořízení je již zapsáno v peněžním deníku.");
            var riziko = MajetekSluzba.NajitMoznouDuplicituVDeniku(db, majetek) != null;
            var moznostiDuplicity = riziko ? MajetekSluzba.NajitMozneDuplicityVDeniku(db, majetek) : Array.Empty<PenezniDenikZaznam>();
            // Stays empty when no candidates were found, so the posting gets no confirmed Ids.
            var potvrzeneMoznosti = Array.Empty<int>();
            if (moznostiDuplicity.Count > 0)
            {
                var popis = string.Join("\n",
                    moznostiDuplicity.Select(z => $"• ID {z.Id}, {z.Datum:dd.MM.yyyy}, {z.CisloDokladu}, {z.VydajCelkem:N2} Kč – {z.Popis}"));
                if (System.Windows.MessageBox.Show(this, "Možné duplicitní výdaje v peněžním deníku:\n" + popis + "\n\nPokračovat i přes riziko dvojího uplatnění výdaje?", "Možná duplicita", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                    return;
                potvrzeneMoznosti = moznostiDuplicity.Select(z => z.Id).ToArray();
            }
            // Only active templates of movement type "Vydej" are offered, sorted by abbreviation.
            // With none, the chooser's OK only warns, so the user can just close it.
            var predkontace = db.Predkontace.Where(p => p.Aktivni && p.TypPohybu == "Vydej").OrderBy(p => p.Zkratka).ToList();
            var okno = new VyberPredkontaceOkno(predkontace) { Owner = this };
            // Closing the chooser or having no selected template ends the posting without writing
            // anything.
            if (okno.ShowDialog() != true || okno.PredkontaceId is not int predkontaceId) return;
            MajetekSluzba.ZapsatPorizeniDoPeneznihoDeniku(db, majetek, predkontaceId, potvrzeneMoznosti);
            NacistData();
        }
        catch (Exception ex) { Chyba("Výdaj se nepodařilo zapsat do peněžního deníku", ex); }
    }

    /// <summary>
    /// Suppresses the menu when no row is selected. The menu is rebuilt on every opening so that
    /// the journal item's enabled state matches the current card. Edit, retire and delete go
    /// through VybratJediny, while the journal item uses the card captured here.
    /// </summary>
    private void TabulkaDrobnyMajetek_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (TabulkaDrobnyMajetek.SelectedItem is not DrobnyMajetek vybrany)
        {
            e.Handled = true;
            return;
        }
        var menu = new System.Windows.Controls.ContextMenu();
        PridatPolozku(menu, "✏️ Upravit", delegate { UpravitVybrany(); });
        PridatPolozku(menu, "📤 Vyřadit", delegate { BtnVyrazit_Click(this, new RoutedEventArgs()); });
        PridatPolozku(menu, "🗑️ Smazat", delegate { BtnSmazat_Click(this, new RoutedEventArgs()); });
        menu.Items.Add(new System.Windows.Controls.Separator());
        PridatPolozku(menu, "📒 Zapsat výdaj do peněžního deníku", delegate { ZapsatDoDeniku(vybrany); }, enabled: !vybrany.ZapsanoDoDeniku);
        TabulkaDrobnyMajetek.ContextMenu = menu;
    }

    /// <summary>
    /// Adds one clickable item; enabled defaults to true.
    /// </summary>
    private static void PridatPolozku(System.Windows.Controls.ContextMenu menu, string titulek, RoutedEventHandler akce, bool enabled = true)
    {
        var item = new System.Windows.Controls.MenuItem { Header = titulek, IsEnabled = enabled };
        item.Click += akce;
        menu.Items.Add(item);
    }

    /// <summary>
    /// Selects the row under a right-click so the context menu acts on it. A right-click inside an
    /// existing multi-selection keeps that selection, and VybratJediny then asks for a single row.
    /// </summary>
    private void TabulkaDrobnyMajetek_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var radek = System.Windows.Controls.ItemsControl.ContainerFromElement(TabulkaDrobnyMajetek, e.OriginalSource as DependencyObject) as DataGridRow;
        if (radek != null && !radek.IsSelected)
        {
            TabulkaDrobnyMajetek.SelectedItems.Clear();
            radek.IsSelected = true;
        }
    }

    /// <summary>
    /// Reacts only to double-clicks on a row, not on headers or empty grid space.
    /// </summary>
    private void TabulkaDrobnyMajetek_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (System.Windows.Controls.ItemsControl.ContainerFromElement(TabulkaDrobnyMajetek, e.OriginalSource as DependencyObject) is DataGridRow)
            UpravitVybrany();
    }

    /// <summary>
    /// Handling Enter keeps the DataGrid from moving the selection to the next row and opens the
    /// editor instead; Delete goes through the normal delete checks and confirmation.
    /// </summary>
    private void TabulkaDrobnyMajetek_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            UpravitVybrany();
        }
        if (e.Key == System.Windows.Input.Key.Delete)
        {
            e.Handled = true;
            BtnSmazat_Click(sender, e);
        }
    }

    /// <summary>
    /// Every card action requires exactly one selected row; otherwise it shows a message and
    /// returns null.
    /// </summary>
    private DrobnyMajetek? VybratJediny()
    {
        if (TabulkaDrobnyMajetek.SelectedItems.Count != 1 || TabulkaDrobnyMajetek.SelectedItem is not DrobnyMajetek vybrany)
        {
            System.Windows.MessageBox.Show(this, "Vyberte jeden záznam majetku.", "Výběr majetku", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return null;
        }
        return vybrany;
    }

    private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e) { FiltrovatTabulku(); }

    /// <summary>
    /// Modal retirement dialog built in code, with today's date and "Likvidace" as defaults. OK is
    /// accepted only with a non-blank method. A cleared date falls back to today, and the method is
    /// returned trimmed.
    /// </summary>
    private sealed class DialogVyrazeni : Window
    {
        private readonly System.Windows.Controls.DatePicker _datum = new() { SelectedDate = DateTime.Today, Margin = new Thickness(0, 4, 0, 8) };
        private readonly System.Windows.Controls.TextBox _zpusob = new() { Text = "Likvidace", Margin = new Thickness(0, 4, 0, 12) };
        public DateTime Datum => _datum.SelectedDate?.Date ?? DateTime.Today;
        public string Zpusob => _zpusob.Text.Trim();
        public DialogVyrazeni()
        {
            Title = "Vyřadit majetek"; Width = 360; Height = 190; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Datum vyřazení" });
            panel.Children.Add(_datum);
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Způsob vyřazení" });
            panel.Children.Add(_zpusob);
            var ok = new System.Windows.Controls.Button { Content = "Vyřadit", IsDefault = true, Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            ok.Click += (_, _) => { if (string.IsNullOrWhiteSpace(_zpusob.Text)) { System.Windows.MessageBox.Show(this, "Vyplňte způsob vyřazení.", "Vyřazení", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; } DialogResult = true; };
            panel.Children.Add(ok);
            Content = panel;
        }
    }
    /// <summary>
    /// Modal template chooser that preselects the first template and reads the Id as the selected
    /// value; PredkontaceId is null when the list is empty.
    /// </summary>
    private sealed class VyberPredkontaceOkno : Window
    {
        private readonly System.Windows.Controls.ComboBox _combo = new() { DisplayMemberPath = nameof(Predkontace.ZobrazeniVRoletce), SelectedValuePath = nameof(Predkontace.Id), Margin = new Thickness(0, 8, 0, 12) };
        public int? PredkontaceId => _combo.SelectedValue is int id ? id : null;
        public VyberPredkontaceOkno(IEnumerable<Predkontace> predkontace)
        {
            Title = "Výdajová předkontace"; Width = 440; Height = 150; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            _combo.ItemsSource = predkontace.ToList(); _combo.SelectedIndex = 0;
            var ok = new System.Windows.Controls.Button { Content = "Pokračovat", IsDefault = true, Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            ok.Click += (_, _) => { if (PredkontaceId == null) { System.Windows.MessageBox.Show(this, "Není dostupná výdajová předkontace.", "Předkontace", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; } DialogResult = true; };
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Vyberte předkontaci pro zápis do peněžního deníku." });
            panel.Children.Add(_combo); panel.Children.Add(ok);
            Content = panel;
        }
    }
    /// <summary>
    /// ZapisZakazanLicenciDialog.Zpracovat gets the exception first; only when it returns false is
    /// the generic error message shown.
    /// </summary>
    private void Chyba(string uvod, Exception ex)
    {
        if (Okna.ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
        System.Windows.MessageBox.Show(this, uvod + ":\n" + ex.Message, "Chyba", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
}
