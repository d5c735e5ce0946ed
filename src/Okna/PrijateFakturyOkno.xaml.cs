/*
 * Loads every received invoice with its items into memory and fills each one's posting-template
 * (předkontace) abbreviation and tooltip text. It then hands the list to a FiltryDokladu instance
 * that owns the year tabs and quick filters. FiltrovatTabulku combines the search box with those
 * filters and refreshes the grid and the status-bar totals. Each action opens its own short-lived
 * UcetniDatabaze context and reads the invoice again by Id. Actions that change invoices finish by
 * reloading the whole list. A right mouse press records the clicked cell and selects its row
 * first, so the context menu built when it opens matches that selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PrijateFakturyOkno : Window
    {
        /// <summary>
        /// The full unfiltered list from the last load. Search and filters always work on this
        /// in-memory copy, and its size is the "celkem v databázi" count in the status bar.
        /// </summary>
        private List<PrijataFaktura> _vsechnyFaktury = new List<PrijataFaktura>();
        /// <summary>
        /// Gets the year-tab panel, the quick-filter panel, the year selector and FiltrovatTabulku
        /// as its refresh callback. It is assigned only after InitializeComponent, so
        /// FiltrovatTabulku returns early while it is still null.
        /// </summary>
        private FiltryDokladu<PrijataFaktura> _filtry;

        // Hodnota a sloupec právě kliknuté buňky
        // pro položku „Kopírovat obsah buňky“ v kontextové nabídce.
        private string? _kliknutaBunkaText;
        /// <summary>
        /// Both fields are reset on each right mouse press. They stay null when the press misses a
        /// cell, and the copy-cell menu item is then left out.
        /// </summary>
        private string? _kliknutaBunkaSloupec;

        public PrijateFakturyOkno()
        {
            InitializeComponent();
            // Invoices are grouped into year tabs by UcetniRok. FiltryFaktur.Vytvorit builds the
            // quick filters from the paid amount, the total with VAT and the due date.
            _filtry = new FiltryDokladu<PrijataFaktura>(OuskaRoku, RychleFiltry, f => f.UcetniRok,
                FiltryFaktur.Vytvorit<PrijataFaktura>(f => f.UhrazenoCelkem, f => f.CelkemSDph, f => f.DatumSplatnosti),
                FiltrovatTabulku);
            // Restores the saved column layout under the key "PrijateFaktury". The Closing handler
            // saves it under the same key.
            SpravceRozlozeniDataGridu.NacistAUplatnit(TabulkaPrijateFaktury, "PrijateFaktury");
            Closing += (_, e) =>
            {
                try { SpravceRozlozeniDataGridu.Ulozit(TabulkaPrijateFaktury, "PrijateFaktury"); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Rozložení tabulky přijatých faktur se nepodařilo uložit:\n" + ex.Message,
                        "Chyba ukládání rozložení", MessageBoxButton.OK, MessageBoxImage.Error);
                    // If saving the layout throws, the error is shown and closing is cancelled, so
                    // the window stays open.
                    e.Cancel = true;
                }
            };

            // Skryté vývojářské ovládání pouze pro vývojáře.
            bool jeVyvojar = NastaveniProgramu.JeVyvojar;
            // The separator and the wipe button are shown only when settings mark the user as a
            // developer.
            SepVyvojar.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;
            BtnVymazatVse.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;
            // The first load waits for Loaded, so it runs through the asynchronous loader with its
            // progress window instead of in the constructor.
            Loaded += async (_, _) => await NacistFakturyAsync();
        }

        // ====================== VÝVOJÁŘSKÉ ČIŠTĚNÍ ======================
        private void BtnVymazatVse_Click(object sender, RoutedEventArgs e)
        {
            var vysledek = MessageBox.Show("Opravdu chcete VYPRAZDNIT tabulku přijatých faktur?\nTato akce nevratně smaže všechny přijaté faktury i jejich položky v databázi!",
                                           "⚠️ Vývojářské čištění dat", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (vysledek == MessageBoxResult.Yes)
            {
                try
                {
                    using var db = new UcetniDatabaze();
                    db.Inicializovat();
                    var faktury = db.PrijateFaktury.ToList();
                    // The whole wipe is refused if any invoice belongs to a locked accounting
                    // year. This is checked before anything is removed.
                    if (faktury.Any(f => AgendaSluzba.JeRokUzamceny(db, f.UcetniRok)))
                    {
                        MessageBox.Show("Čištění nelze provést, protože přijaté faktury obsahují uzamčený účetní rok.",
                            "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // The wipe is also refused if any invoice counts as paid by MaUhradu. That
                    // check may query bank and cash records for each invoice.
                    if (faktury.Any(f => MaUhradu(f, db)))
                    {
                        MessageBox.Show("Nelze vyčistit přijaté faktury, dokud jsou v evidenci uhrazené nebo spárované doklady.",
                            "Mazání blokováno", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Items are removed explicitly before their invoices, and both removals are
                    // written by the single SaveChanges that follows.
                    db.PolozkyPrijateFaktury.RemoveRange(db.PolozkyPrijateFaktury);
                    db.PrijateFaktury.RemoveRange(db.PrijateFaktury);
                    db.SaveChanges();
                    // The reload is started without awaiting it, so the success message can appear
                    // while loading is still running.
                    _ = NacistFakturyAsync();
                    MessageBox.Show("Tabulka přijatých faktur byla úspěšně vyčištěna.", "Hotovo",
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // ZapisZakazanLicenciDialog.Zpracovat gets the first chance at the exception.
                    // When it returns true, the generic error box is skipped.
                    if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                    MessageBox.Show("Chyba při čištění databáze:\n" + ex.Message, "Chyba",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // ====================== ČTENÍ — na pozadí, rychlé UI thread ======================
        private async System.Threading.Tasks.Task NacistFakturyAsync()
        {
            // NacistAsync runs the delegate while showing the given message. The delegate creates
            // and disposes its own UcetniDatabaze, so it shares no context with the window.
            _vsechnyFaktury = await NacitaciOkno.NacistAsync(this, "Načítám přijaté faktury…", () =>
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();

                // Posting templates are fetched once into a dictionary keyed by Id. Decorating the
                // invoices then costs one lookup each instead of one query each.
                var predkontace = db.Predkontace.AsNoTracking().ToDictionary(p => p.Id);
                // Read untracked because the list is only displayed; editing reads the invoice
                // again by Id. Highest Id comes first.
                var faktury = db.PrijateFaktury.AsNoTracking().Include(f => f.Polozky).OrderByDescending(f => f.Id).ToList();
                foreach (var faktura in faktury)
                {
                    // An invoice with no PredkontaceId, or one whose template is not in the
                    // dictionary, keeps its abbreviation and tooltip unset.
                    if (!faktura.PredkontaceId.HasValue || !predkontace.TryGetValue(faktura.PredkontaceId.Value, out var p)) continue;
                    faktura.PredkontaceZkratka = p.Zkratka;
                    // Example: Zkratka "A1" and Nazev "Material" give "A1 – Material" on the first
                    // line. The second line holds the tax-impact text, the movement-type text, a
                    // dash and the journal column.
                    faktura.PredkontacePopis = $"{p.Zkratka} – {p.Nazev}\n{p.DanovyDopadPopis} {p.TypPohybuPopis} – {p.SloupecDeniku}";
                }
                return faktury;
            });
            // The fresh list goes to the filters together with the active accounting year from
            // settings, and then the grid is redrawn.
            _filtry.Nacist(_vsechnyFaktury, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();
        }

        /// <summary>
        /// Synchronous counterpart of NacistFakturyAsync, used after actions. It runs on the
        /// calling thread with no loading window, and its query is not marked AsNoTracking.
        /// </summary>
        private void NacistFaktury()
        {
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat();
                var predkontace = db.Predkontace.AsNoTracking().ToDictionary(p => p.Id);
                _vsechnyFaktury = db.PrijateFaktury
                    .Include(f => f.Polozky)
                    .OrderByDescending(f => f.Id)
                    .ToList();
                foreach (var faktura in _vsechnyFaktury)
                {
                    if (!faktura.PredkontaceId.HasValue || !predkontace.TryGetValue(faktura.PredkontaceId.Value, out var p)) continue;
                    faktura.PredkontaceZkratka = p.Zkratka;
                    faktura.PredkontacePopis = $"{p.Zkratka} – {p.Nazev}\n{p.DanovyDopadPopis} {p.TypPohybuPopis} – {p.SloupecDeniku}";
                }
                _filtry.Nacist(_vsechnyFaktury, NastaveniProgramu.AktivniUcetniRok);
                FiltrovatTabulku();
            }
        }

        /// <summary>
        /// Text search runs first and _filtry.Vyfiltrovat runs on its result. The status-bar count
        /// and sums cover only the rows shown.
        /// </summary>
        private void FiltrovatTabulku()
        {
            // Covers calls that arrive before the constructor has created _filtry or before the
            // search box exists.
            if (_filtry == null || TxtHledat == null) return;
            // Surrounding spaces are ignored. An empty string lets every invoice through.
            string hledat = TxtHledat.Text.Trim();

            // Case-insensitive substring match on document number, registration number, order
            // number, supplier name and variable symbol. A null order number simply does not
            // match. Example: "0015" matches variable symbol "20150015".
            var vyfiltrovane = _vsechnyFaktury.Where(f => string.IsNullOrEmpty(hledat)
                || f.CisloDokladu.Contains(hledat, StringComparison.OrdinalIgnoreCase)
                || f.EvidencniCisloDokladu.Contains(hledat, StringComparison.OrdinalIgnoreCase)
                || (f.CisloObjednavky?.Contains(hledat, StringComparison.OrdinalIgnoreCase) ?? false)
                || f.DodavatelNazev.Contains(hledat, StringComparison.OrdinalIgnoreCase)
                || f.VariabilniSymbol.Contains(hledat, StringComparison.OrdinalIgnoreCase));

            // Vyfiltrovat applies the year tab and the quick filter. Its result is bound to the
            // grid and also used for Count and the sums.
            var zobrazene = _filtry.Vyfiltrovat(vyfiltrovane);
            TabulkaPrijateFaktury.ItemsSource = zobrazene;
            // Example: two shown invoices of 1000 and 500, of which 1000 is paid, give "Celkem: 1
            // 500,00 Kč | Uhrazeno: 1 000,00 Kč" under a Czech culture.
            TxtStav.Text = $"Zobrazeno přijatých faktur: {zobrazene.Count} (celkem v databázi: {_vsechnyFaktury.Count}) | " +
                           $"Celkem: {zobrazene.Sum(f => f.CelkemSDph):N2} Kč | " +
                           $"Uhrazeno: {zobrazene.Sum(f => f.UhrazenoCelkem):N2} Kč";
        }

        // ====================== AKCE ======================
        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            PrijataFakturaEditOkno okno;
            // The progress window covers only building the editor. It is disposed before
            // ShowDialog, so it does not stay over the modal dialog.
            using (NacitaciOkno.Zobrazit(this, "Připravuji novou přijatou fakturu…"))
                okno = new PrijataFakturaEditOkno { Owner = this };
            // The list is reloaded only when the editor returns true.
            if (okno.ShowDialog() == true) NacistFaktury();
        }

        private void BtnVzory_Click(object sender, RoutedEventArgs e)
        {
            // The list is reloaded whatever the template window returns.
            new VzoryPrijateFakturyOkno { Owner = this }.ShowDialog();
            NacistFaktury();
        }

        private void BtnImportIsdoc_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Vyberte jednu fakturu ve formátu ISDOC",
                Filter = "Faktury ISDOC (*.isdoc;*.xml)|*.isdoc;*.xml"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // Parse failures from IsdocPrijataFakturaSluzba.Nacist reach the catch below as an
                // import error, before any database access.
                var faktura = IsdocPrijataFakturaSluzba.Nacist(dialog.FileName);
                using (var db = new UcetniDatabaze())
                {
                    db.Inicializovat();
                    // A duplicate means the same registration number and the same supplier IČO. It
                    // is checked before the editor opens, so a duplicate never reaches the editor.
                    if (db.PrijateFaktury.Any(f => f.EvidencniCisloDokladu == faktura.EvidencniCisloDokladu &&
                                                   f.DodavatelIco == faktura.DodavatelIco))
                    {
                        MessageBox.Show("Faktura se stejným číslem a IČO dodavatele už v databázi je.",
                                        "Duplicitní faktura", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                // Nothing has been stored at this point. The list is reloaded only if the editor
                // returns true.
                var okno = new PrijataFakturaEditOkno(faktura) { Owner = this };
                if (okno.ShowDialog() == true) NacistFaktury();
            }
            catch (Exception ex)
            {
                MessageBox.Show("ISDOC fakturu se nepodařilo načíst:\n" + ex.Message, "Chyba importu",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            UpravitVybranou();
        }

        private void UpravitVybranou()
        {
            // Take(2) is enough to tell exactly one selected row from none or several.
            var vybrane = TabulkaPrijateFaktury.SelectedItems.OfType<PrijataFaktura>().Take(2).ToList();
            if (vybrane.Count != 1)
            {
                MessageBox.Show("Vyberte právě jednu fakturu k úpravě.", "Upozornění",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            PrijataFaktura vybrana = vybrane[0];
            using (var db = new UcetniDatabaze())
            {
                // The invoice is read again with its items instead of reusing the grid object, so
                // the editor starts from the current database state.
                PrijataFaktura faktura = db.PrijateFaktury.AsNoTracking().Include(f => f.Polozky).FirstOrDefault(f => f.Id == vybrana.Id);
                if (faktura == null)
                {
                    MessageBox.Show("Faktura už v databázi neexistuje.", "Chyba",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    // A row that has vanished since the last load triggers a reload, so the grid
                    // stops offering it.
                    NacistFaktury();
                    return;
                }
                PrijataFakturaEditOkno okno;
                using (NacitaciOkno.Zobrazit(this, "Načítám detail přijaté faktury…"))
                    okno = new PrijataFakturaEditOkno(faktura) { Owner = this };
                if (okno.ShowDialog() == true) NacistFaktury();
            }
        }

        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            // The Delete key and the single-invoice menu item also end up here. Several selected
            // rows are refused with a pointer to the batch delete.
            if (TabulkaPrijateFaktury.SelectedItems.Count > 1)
            {
                MessageBox.Show("Pro smazání jedné faktury vyberte pouze jeden řádek; hromadné smazání je v kontextové nabídce.",
                                "Více vybraných faktur", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var vybrana = TabulkaPrijateFaktury.SelectedItem as PrijataFaktura;
            if (vybrana == null) return;

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                // Loaded tracked and with its items, so Remove below acts on this instance.
                var faktura = db.PrijateFaktury
                    .Include(f => f.Polozky)
                    .SingleOrDefault(f => f.Id == vybrana.Id);

                if (faktura == null)
                {
                    MessageBox.Show("Faktura už v databázi neexistuje.", "Chyba",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    NacistFaktury();
                    return;
                }

                // Checks run in order: locked year, then payments, then confirmation. Only an
                // invoice that passes both checks reaches the question.
                if (AgendaSluzba.JeRokUzamceny(db, faktura.UcetniRok))
                {
                    MessageBox.Show("Fakturu z uzamčeného účetního roku nelze smazat.", "Účetní rok je uzamčen",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (MaUhradu(faktura, db))
                {
                    MessageBox.Show($"Fakturu {faktura.CisloDokladu} nelze smazat, protože je uhrazená nebo navázaná na bankovní či pokladní úhradu. Nejprve zrušte příslušnou úhradu.",
                                    "Nelze smazat doklad", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var vysledek = MessageBox.Show($"Opravdu chcete smazat přijatou fakturu {faktura.CisloDokladu}?",
                                               "Potvrzení smazání", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (vysledek != MessageBoxResult.Yes) return;

                // An issued order linked to the invoice goes back to "Nová" only when no other
                // received invoice still points at it. Example: order 7 linked to invoices 10 and
                // 11 stays unchanged when 10 is deleted.
                if (faktura.VydanaObjednavkaId.HasValue)
                {
                    int objednavkaId = faktura.VydanaObjednavkaId.Value;
                    var objednavka = db.VydaneObjednavky.Find(objednavkaId);
                    if (objednavka != null &&
                        !db.PrijateFaktury.Any(f => f.Id != faktura.Id && f.VydanaObjednavkaId == objednavkaId))
                        objednavka.Stav = "Nová";
                }

                // The order's status change and the invoice removal are written by the same
                // SaveChanges.
                db.PrijateFaktury.Remove(faktura);
                db.SaveChanges();
                NacistFaktury();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show("Fakturu se nepodařilo smazat:\n" + ex.Message, "Chyba",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An invoice counts as paid if any one of these holds: a positive paid total, a set
        /// payment date, a linked bank record with direction "Výdaj", or a linked cash record with
        /// direction "Výdej". Example: nothing paid and no date, but one such bank record, still
        /// counts as paid.
        /// </summary>
        private static bool MaUhradu(PrijataFaktura faktura, UcetniDatabaze db)
        {
            return faktura.UhrazenoCelkem > 0m
                || faktura.DatumUhrady.HasValue
                || db.BankovniDoklady.Any(b => b.PrijataFakturaId == faktura.Id && b.Smer == "Výdaj")
                || db.PokladniDoklady.Any(p => p.PrijataFakturaId == faktura.Id && p.Smer == "Výdej");
        }

        // ====================== KONTEXTOVÁ NABÍDKA ======================
        private void TabulkaPrijateFaktury_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Nad hlavičkou sloupce se nabídka faktur nesestavuje.
            if (SpravceRozlozeniDataGridu.JeHlavickaSloupce(e.OriginalSource as DependencyObject)) return;

            // PreviewMouseRightButtonDown has already adjusted the selection, so right-clicking an
            // unselected row builds the menu for that row alone.
            var faktury = TabulkaPrijateFaktury.SelectedItems.OfType<PrijataFaktura>().ToList();
            // With nothing selected, the opening is marked handled and no menu appears.
            if (faktury.Count == 0) { e.Handled = true; return; }

            // A new menu is built on each opening and assigned to the grid at the end, so its
            // items match the current selection.
            var menu = new ContextMenu();

            if (faktury.Count == 1)
            {
                var faktura = faktury[0];
                var upravit = new MenuItem { Header = "✏️ Upravit / detail faktury...", FontWeight = FontWeights.Bold };
                // UpravitVybranou reads the grid selection again when clicked; it does not use the
                // captured invoice.
                upravit.Click += (_, _) => UpravitVybranou();
                menu.Items.Add(upravit);

                var podrobnosti = new MenuItem { Header = "🔎 Podrobnosti faktury a úhrad..." };
                podrobnosti.Click += (_, _) => OtevritPodrobnosti(faktura.Id);
                menu.Items.Add(podrobnosti);

                var predkontace = new MenuItem { Header = "🏷️ Změnit předkontaci..." };
                predkontace.Click += (_, _) => ZmenitPredkontaci(faktury);
                menu.Items.Add(predkontace);

                var ulozitJakoVzor = new MenuItem { Header = "⭐ Uložit fakturu jako vzor…" };
                ulozitJakoVzor.Click += (_, _) => UlozitFakturuJakoVzor(faktura.Id);
                menu.Items.Add(ulozitJakoVzor);

                // The stock entry is added only when SkladSluzba.JeModulSkladDostupny returns
                // true. A context is opened just for that check while the menu is being built.
                using (var db = new UcetniDatabaze())
                    if (SkladSluzba.JeModulSkladDostupny(db))
                    {
                        var naskladnit = new MenuItem { Header = "📦 Naskladnit položky na sklad…" };
                        naskladnit.Click += (_, _) => NaskladnitFakturu(faktura.Id);
                        menu.Items.Add(naskladnit);
                    }

                menu.Items.Add(new Separator());

                // Buňka, na kterou uživatel kliknul před otevřením nabídky.
                if (!string.IsNullOrWhiteSpace(_kliknutaBunkaText))
                {
                    string nazev = string.IsNullOrWhiteSpace(_kliknutaBunkaSloupec)
                        ? "📋 Kopírovat obsah buňky"
                        : "📋 Kopírovat obsah buňky (" + _kliknutaBunkaSloupec + ")";
                    var kopirovatBunku = new MenuItem { Header = nazev };
                    // The lambda reads _kliknutaBunkaText at click time, not at the time the menu
                    // is built.
                    kopirovatBunku.Click += (_, _) => KopirovatDoSchranky(_kliknutaBunkaText);
                    menu.Items.Add(kopirovatBunku);
                }

                var kopirovatRadek = new MenuItem { Header = "📑 Kopírovat celý řádek" };
                kopirovatRadek.Click += (_, _) => KopirovatRadky(faktury);
                menu.Items.Add(kopirovatRadek);

                menu.Items.Add(new Separator());

                var vyhledat = new MenuItem { Header = "🔎 Vyhledat podobné faktury (stejný partner)" };
                // Setting the search text raises TextChanged, so the grid filters to that supplier
                // name at once.
                vyhledat.Click += (_, _) => TxtHledat.Text = faktura.DodavatelNazev;
                menu.Items.Add(vyhledat);

                menu.Items.Add(new Separator());

                var smazat = new MenuItem { Header = "🗑️ Smazat fakturu..." };
                // Reuses the toolbar delete with all its checks. It acts on SelectedItem, which
                // here is the single selected invoice.
                smazat.Click += (_, _) => BtnSmazat_Click(this, new RoutedEventArgs());
                menu.Items.Add(smazat);
            }
            else
            {
                int pocet = faktury.Count;

                // Single and batch re-categorising both pass the whole selection to
                // ZmenitPredkontaci.
                var predkontace = new MenuItem { Header = $"🏷️ Hromadně změnit předkontaci ({pocet} faktur)..." };
                predkontace.Click += (_, _) => ZmenitPredkontaci(faktury);
                menu.Items.Add(predkontace);

                var kopirovat = new MenuItem { Header = $"📑 Kopírovat vybrané řádky ({pocet})" };
                kopirovat.Click += (_, _) => KopirovatRadky(faktury);
                menu.Items.Add(kopirovat);

                var hromadne = new MenuItem { Header = $"🗑️ Hromadně smazat vybrané faktury ({pocet})..." };
                hromadne.Click += (_, _) => HromadneSmazat(faktury);
                menu.Items.Add(hromadne);
            }

            TabulkaPrijateFaktury.ContextMenu = menu;
        }

        /// <summary>
        /// Builds a template from a fresh copy of the invoice and stores it serialised in
        /// VzoryPrijateFaktury. The invoice itself is not written back.
        /// </summary>
        private void UlozitFakturuJakoVzor(int fakturaId)
        {
            try
            {
                PrijataFaktura faktura;
                using (var eval = new UcetniDatabaze())
                {
                    eval.Inicializovat();
                    // Read untracked in a throwaway context, so the changes made to the object
                    // below stay in memory only.
                    faktura = eval.PrijateFaktury.AsNoTracking().Include(f => f.Polozky)
                        .FirstOrDefault(f => f.Id == fakturaId);
                }
                if (faktura == null)
                {
                    MessageBox.Show(this, "Vybraná faktura již v databázi neexistuje.", "Uložit jako vzor",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // An invoice with no items but a positive gross total gets one summary item in
                // memory. Example: net 1000, VAT 210 and gross 1210 give rate round(210/1000*100)
                // = 21 and a unit price of 1000.
                if (faktura.Polozky.Count == 0 && faktura.CelkemSDph > 0m)
                {
                    // When the net total is not positive, the gross total is used as the unit
                    // price, and the rate becomes VAT divided by gross.
                    decimal cenaBezDph = faktura.CelkemBezDph > 0m ? faktura.CelkemBezDph : faktura.CelkemSDph;
                    // Rounding goes away from zero, so 12.5 % becomes 13.
                    int sazba = cenaBezDph > 0m ? (int)Math.Round(faktura.CelkemDph / cenaBezDph * 100m, MidpointRounding.AwayFromZero) : 0;
                    faktura.Polozky.Add(new PolozkaPrijateFaktury
                    {
                        Poradi = 1,
                        Popis = string.IsNullOrWhiteSpace(faktura.Popis) ? "Souhrnná položka dokladu" : faktura.Popis,
                        Mnozstvi = 1m,
                        Jednotka = "ks",
                        CenaZaJednotkuBezDph = cenaBezDph,
                        SazbaDph = sazba,
                        CelkemBezDph = faktura.CelkemBezDph,
                        CastkaDph = faktura.CelkemDph,
                        CelkemSDph = faktura.CelkemSDph
                    });
                }

                // The default name is "Vzor – " plus the supplier name, or "Vzor " plus the
                // document number when the supplier name is blank.
                string vychozi = string.IsNullOrWhiteSpace(faktura.DodavatelNazev) ? "Vzor " + faktura.CisloDokladu : "Vzor – " + faktura.DodavatelNazev;
                string? nazev = NazevVzoruDialog.Zobrazit(this, "Uložit fakturu jako vzor", "Zadejte název vzoru pro přijatou fakturu " + faktura.CisloDokladu + ":", vychozi);
                // Cancelling, or a blank name, stops without writing anything.
                if (string.IsNullOrWhiteSpace(nazev)) return;

                using (PracujiOkno.Zobrazit(this, "Program pracuje…", "Ukládám vzor přijaté faktury…"))
                using (var db = new UcetniDatabaze())
                {
                    db.Inicializovat();
                    // The insert runs in an explicit transaction committed after SaveChanges. If
                    // anything throws first, the transaction is disposed without Commit and rolled
                    // back.
                    using var transakce = db.Database.BeginTransaction();
                    db.VzoryPrijateFaktury.Add(new VzorPrijateFaktury { Nazev = nazev, DataJson = VzoryPrijateFakturySluzba.Serializovat(faktura) });
                    db.SaveChanges();
                    transakce.Commit();
                }
                MessageBox.Show(this, $"Přijatá faktura {faktura.CisloDokladu} byla uložena jako vzor „{nazev}“.\n\nVzor najdete v okně Vzory přijatých.",
                    "Vzor uložen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Fakturu se nepodařilo uložit jako vzor:\n" + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens NaskladnitZFakturyOkno filled from the invoice. No reload follows.
        /// </summary>
        private void NaskladnitFakturu(int fakturaId)
        {
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                var faktura = db.PrijateFaktury.AsNoTracking().Include(f => f.Polozky)
                    .SingleOrDefault(f => f.Id == fakturaId);
                if (faktura == null)
                {
                    MessageBox.Show(this, "Faktura již neexistuje.", "Naskladnění",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (faktura.Polozky.Count == 0)
                {
                    MessageBox.Show(this, "Faktura nemá žádné položky k naskladnění.", "Naskladnění",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // VAT-payer status comes from the agenda of the invoice's own accounting year, not
                // the active year. A missing agenda counts as not a payer.
                bool platceDph = AgendaSluzba.NacistAgenduProRok(db, faktura.UcetniRok)?.JePlatceDph == true;
                // The reference passed on is the registration number, or the document number when
                // the registration number is an empty string.
                var okno = new NaskladnitZFakturyOkno(
                    faktura.DatumPrijeti, faktura.KontaktId, faktura.DodavatelNazev,
                    faktura.EvidencniCisloDokladu != "" ? faktura.EvidencniCisloDokladu : faktura.CisloDokladu,
                    faktura.Polozky, platceDph, faktura.Id) { Owner = this };
                okno.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Naskladnění se nepodařilo otevřít:\n" + ex.Message, "Naskladnění",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OtevritPodrobnosti(int id)
        {
            try
            {
                // Failures while building or showing the details window are reported here, and
                // nothing is reloaded.
                var okno = new PodrobnostiDokladuOkno(DruhPodrobnosti.PrijataFaktura, id) { Owner = this };
                okno.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Podrobnosti faktury se nepodařilo načíst:\n" + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Zapamatuje si, na kterou buňku uživatel kliknul PŘED otevřením nabídky,
        // a případně vybere podkladový řádek (pravým tlačítkem bez levého kliknutí).
        private void TabulkaPrijateFaktury_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reset first, so a press outside any cell leaves no old cell text for the menu.
            _kliknutaBunkaText = null;
            _kliknutaBunkaSloupec = null;

            var puvodni = e.OriginalSource as DependencyObject;
            var bunka = NajitPredka<DataGridCell>(puvodni);
            // The row is found from the cell when a cell was hit, otherwise straight from the
            // clicked element.
            var radek = bunka == null ? NajitPredka<DataGridRow>(puvodni) : NajitPredka<DataGridRow>(bunka);
            if (radek == null) return;
            // Pressing on an unselected row replaces the selection. Pressing inside an existing
            // multi-selection keeps it, so the batch actions stay available.
            if (!radek.IsSelected)
            {
                TabulkaPrijateFaktury.SelectedItems.Clear();
                radek.IsSelected = true;
            }

            if (bunka == null) return;
            // Stores the displayed cell text and the column header for the copy-cell menu item.
            _kliknutaBunkaText = TextBunky(bunka.Content as FrameworkElement);
            _kliknutaBunkaSloupec = HlavickaTextu(bunka.Column);
        }

        // Hromadná změna předkontace: povolena jen když jsou všechny vybrané faktury stejného směru.
        private void ZmenitPredkontaci(List<PrijataFaktura> faktury)
        {
            // Each invoice maps to a direction: credit notes ("Dobropis") to "Prijem", everything
            // else to "Vydej". Example: two invoices plus one credit note give two directions, and
            // the change is refused.
            var smery = faktury.Select(TypPohybuPredkontace).Distinct(StringComparer.Ordinal).ToArray();
            if (smery.Length != 1)
            {
                MessageBox.Show(this,
                    "Hromadná změna předkontace vyžaduje faktury se stejným směrem účtování. Vyberte pouze faktury stejného typu.",
                    "Nesourodý výběr", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The current template is preselected only for a single invoice. For a batch, the
            // dialog starts with none.
            var okno = new VyberPredkontaceOkno(smery[0], faktury.Count == 1 ? faktury[0].PredkontaceId : null) { Owner = this };
            // Saves only when the dialog returns true and a template was actually chosen.
            if (okno.ShowDialog() == true && okno.PredkontaceId.HasValue)
                UlozitPredkontaci(faktury.Select(f => f.Id).ToArray(), okno.PredkontaceId.Value);
        }

        private static string TypPohybuPredkontace(PrijataFaktura faktura)
            => faktura.TypDokladu == "Dobropis" ? "Prijem" : "Vydej";

        /// <summary>
        /// Everything runs in one transaction. All invoices are validated before any is changed, so
        /// one failing invoice leaves all of them untouched.
        /// </summary>
        private void UlozitPredkontaci(int[] ids, int predkontaceId)
        {
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                using var transakce = db.Database.BeginTransaction();
                var faktury = db.PrijateFaktury.Where(f => ids.Contains(f.Id)).ToList();
                // A count mismatch means an invoice vanished since the last load, and the whole
                // operation stops.
                if (faktury.Count != ids.Length)
                    throw new InvalidOperationException("Některá vybraná faktura již neexistuje.");
                var predkontace = db.Predkontace.Find(predkontaceId) ??
                    throw new InvalidOperationException("Předkontace již neexistuje.");
                foreach (var faktura in faktury)
                {
                    if (AgendaSluzba.JeRokUzamceny(db, faktura.UcetniRok))
                        throw new InvalidOperationException($"Faktura {faktura.CisloDokladu} je v uzamčeném účetním roce.");
                    // The template must be active, and its TypPohybu must equal the direction
                    // derived for each invoice.
                    if (!predkontace.Aktivni || predkontace.TypPohybu != TypPohybuPredkontace(faktura))
                        throw new InvalidOperationException("Předkontace není aktivní nebo neodpovídá typu některé faktury.");
                }
                foreach (var faktura in faktury)
                {
                    // Invoices already on this template are skipped, so their linked records are
                    // not posted again.
                    if (faktura.PredkontaceId == predkontace.Id) continue;
                    // PenezniDenikSluzba re-posts the invoice's linked records to the new template
                    // within the same context and transaction. This happens before the invoice's
                    // own PredkontaceId changes.
                    PenezniDenikSluzba.PreuctovatNavazaneZaznamyFaktury(
                        db, faktura.Id, false, predkontace.Id);
                    faktura.PredkontaceId = predkontace.Id;
                }
                db.SaveChanges();
                transakce.Commit();
                // The reload after commit picks up the new abbreviations and tooltips.
                NacistFaktury();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Předkontaci se nepodařilo změnit:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Hromadné smazání vybraných přijatých faktur najednou (jen faktury bez úhrady).
        private void HromadneSmazat(List<PrijataFaktura> vybrane)
        {
            var vysledek = MessageBox.Show(this, $"Opravdu chcete smazat {vybrane.Count} vybraných přijatých faktur?",
                                           "Hromadné smazání", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (vysledek != MessageBoxResult.Yes) return;

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                // All checks and deletions share one transaction. An exception from any invoice's
                // check leaves the whole batch undeleted.
                using var transakce = db.Database.BeginTransaction();

                int[] ids = vybrane.Select(f => f.Id).ToArray();
                var faktury = db.PrijateFaktury.Include(f => f.Polozky).Where(f => ids.Contains(f.Id)).ToList();

                // The same existence check as in UlozitPredkontaci.
                if (faktury.Count != ids.Length)
                    throw new InvalidOperationException("Některá vybraná faktura již neexistuje.");
                foreach (var f in faktury)
                {
                    if (AgendaSluzba.JeRokUzamceny(db, f.UcetniRok))
                        throw new InvalidOperationException($"Faktura {f.CisloDokladu} je v uzamčeném účetním roce.");
                    if (MaUhradu(f, db))
                        throw new InvalidOperationException($"Faktura {f.CisloDokladu} je uhrazená nebo má navázanou úhradu.");
                }

                // Vydaná objednávka, na kterou nezůstane navázaná žádná jiná faktura, se vrací do stavu „Nová“.
                foreach (int objednavkaId in faktury.Where(f => f.VydanaObjednavkaId.HasValue).Select(f => f.VydanaObjednavkaId.Value).Distinct().ToArray())
                {
                    // "Other" invoices are those outside the deleted set. Example: deleting
                    // invoices 10 and 11, both linked to order 7, resets the order to "Nová". A
                    // third linked invoice 12 would keep it as it is.
                    if (!db.PrijateFaktury.Any(f => !ids.Contains(f.Id) && f.VydanaObjednavkaId == objednavkaId))
                    {
                        var objednavka = db.VydaneObjednavky.Find(objednavkaId);
                        if (objednavka != null) objednavka.Stav = "Nová";
                    }
                }

                // Items are removed explicitly along with their invoices. Everything is written by
                // one SaveChanges before the commit.
                db.PolozkyPrijateFaktury.RemoveRange(faktury.SelectMany(f => f.Polozky));
                db.PrijateFaktury.RemoveRange(faktury);
                db.SaveChanges();
                transakce.Commit();
                NacistFaktury();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Vybrané faktury se nepodařilo smazat:\n" + ex.Message, "Chyba",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ====================== KOPÍROVÁNÍ (schránka, formát pro Excel) ======================
        private void KopirovatRadky(IEnumerable<PrijataFaktura> faktury)
        {
            // Only visible columns are copied, in their current on-screen order, so the copy
            // follows the user's arrangement.
            var sloupce = TabulkaPrijateFaktury.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();

            // Cells are separated by tabs and rows by CRLF, which spreadsheets paste as a grid.
            // Example: two rows of three columns give "a\tb\tc\r\nd\te\tf".
            var radky = faktury.Select(f => string.Join("\t", sloupce.Select(c => TextBunky(c, f))));
            KopirovatDoSchranky(string.Join("\r\n", radky));
        }

        // Text buňky: nejdřív zobrazený obsah buňky, jinak hodnota přes binding sloupce (včetně StringFormat).
        private static string TextBunky(DataGridColumn sloupec, object item)
        {
            // GetCellContent returns an element only for rows that have been generated. Rows
            // scrolled out of view fall through to reading the binding path below.
            string? viditelny = TextBunky(sloupec.GetCellContent(item));
            if (viditelny != null) return viditelny;

            // Template columns, such as the posting-template column, are not DataGridBoundColumn.
            // When their row is not generated, they give an empty string.
            if (sloupec is DataGridBoundColumn sloupecNavazany && sloupecNavazany.Binding is Binding binding
                && !string.IsNullOrWhiteSpace(binding.Path?.Path))
            {
                object? hodnota = item;
                // Follows a dotted path property by property using reflection. A missing property
                // or a null anywhere along the way ends in null.
                foreach (string castCesty in binding.Path.Path.Split('.'))
                    hodnota = hodnota?.GetType().GetProperty(castCesty)?.GetValue(hodnota);
                // A null value uses the binding's TargetNullValue if one is set, otherwise an
                // empty string.
                if (hodnota == null) return binding.TargetNullValue?.ToString() ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(binding.StringFormat))
                {
                    string format = binding.StringFormat;
                    // A format that contains a placeholder, such as "{0:N2} Kč", is used as it is.
                    // A bare one like "N2" is wrapped into "{0:N2}". Example: 1234.5 with "N2"
                    // under a Czech culture gives "1 234,50".
                    return format.Contains("{0", StringComparison.Ordinal)
                        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, format, hodnota)
                        : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:" + format + "}", hodnota);
                }

                // Without a format, values that implement IFormattable still use the current
                // culture, for example the decimal comma.
                return hodnota is IFormattable fmt
                    ? fmt.ToString(null, System.Globalization.CultureInfo.CurrentCulture)
                    : hodnota.ToString() ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Only text-bearing elements are read. Anything else returns null, so the caller falls
        /// back to the binding.
        /// </summary>
        private static string? TextBunky(FrameworkElement? element) => element switch
        {
            TextBlock tt => tt.Text,
            TextBox tx => tx.Text,
            ContentPresenter cp => cp.Content is string s ? s : PrvniTextBlock(cp)?.Text,
            _ => null
        };

        private static TextBlock? PrvniTextBlock(DependencyObject rodic)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(rodic); i++)
            {
                var dite = System.Windows.Media.VisualTreeHelper.GetChild(rodic, i);
                var nalezeny = dite as TextBlock ?? PrvniTextBlock(dite);
                if (nalezeny != null) return nalezeny;
            }
            return null;
        }

        /// <summary>
        /// A TextBlock header is read through its Text. Any other header goes through ToString, and
        /// a missing header gives an empty string.
        /// </summary>
        private static string HlavickaTextu(DataGridColumn c)
            => c.Header is TextBlock tb ? tb.Text : c.Header?.ToString() ?? string.Empty;

        // Zkopíruje text do systémové schránky.
        private void KopirovatDoSchranky(string? text)
        {
            // Null or empty text is ignored without a message.
            if (string.IsNullOrEmpty(text)) return;
            // Clipboard.SetText can throw while another process holds the clipboard. The error is
            // shown instead of being passed on.
            try { Clipboard.SetText(text); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Obsah se nepodařilo zkopírovat:\n" + ex.Message, "Schránka",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Climbs from the element until it finds a T. Visual and Visual3D use their visual parent,
        /// FrameworkContentElement (such as a Run inside a TextBlock) its logical Parent, and other
        /// content elements ContentOperations. Any other element stops with null.
        /// </summary>
        private static T? NajitPredka<T>(DependencyObject? element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T hledany) return hledany;
                if (element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D)
                    element = System.Windows.Media.VisualTreeHelper.GetParent(element);
                else if (element is FrameworkContentElement textovyPrvek)
                    element = textovyPrvek.Parent;
                else if (element is ContentElement anyContentElement)
                    element = ContentOperations.GetParent(anyContentElement);
                else
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Each keystroke filters the whole in-memory list again.
        /// </summary>
        private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e) => FiltrovatTabulku();

        private void TabulkaPrijateFaktury_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var grid = (DataGrid)sender;
            var src = e.OriginalSource as DependencyObject;
            // Only a double-click inside a row container opens the editor. Clicks on headers or on
            // the empty space below the rows do nothing.
            if (ItemsControl.ContainerFromElement(grid, src) is DataGridRow) UpravitVybranou();
        }

        private void TabulkaPrijateFaktury_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete and Enter are caught in the preview phase and marked handled, so the
            // DataGrid's own Enter handling, moving to the next row, does not run.
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                BtnSmazat_Click(sender, e);
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                UpravitVybranou();
            }
        }
    }
}
