/*
 * Shows issued invoices, leaving out saved templates, in a grid fed from an in-memory list that is
 * reloaded from the database after changes and then narrowed twice: first by the search box text,
 * then by the year tabs and quick filters of FiltryDokladu. Toolbar buttons, keys and a context
 * menu rebuilt on each right-click route the selected row or rows to printing, e-mail, ISDOC
 * export, editing, posting changes, saving as a template, copying and deletion. Most actions open
 * their own short-lived UcetniDatabaze context and reread the invoice by Id rather than relying on
 * the grid's copy. The right-click handler runs before the menu opens, fixing the selection and
 * recording the clicked cell that the menu then uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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
    public partial class VydaneFakturyOkno : Window
    {
        // Nabídnuté volby jedna proti druhé – učetní si vybere v okamžiku kliknutí.
        private static readonly (TypPrilohyEmailu Typ, string Popis)[] VolbyPrilohEmailu =
        {
            (TypPrilohyEmailu.PouzePdf, "📄 Jen PDF"),
            (TypPrilohyEmailu.PdfAIsdoc, "📄 + 🧾 PDF + ISDOC"),
            (TypPrilohyEmailu.PdfAIsdocx, "📄 + 📦 PDF + ISDOCX"),
            (TypPrilohyEmailu.PouzeIsdoc, "🧾 Jen ISDOC"),
            (TypPrilohyEmailu.PouzeIsdocx, "📦 Jen ISDOCX")
        };

        /// <summary>
        /// With a button, opens a popup anchored to it that offers one item per entry of
        /// VolbyPrilohEmailu. Nothing is sent until an item is clicked, and the clicked item passes
        /// its own attachment type.
        /// </summary>
        private void ZobrazitMenuEmailu(Button? tlacitko, VydanaFaktura faktura)
        {
            if (tlacitko == null)
            {
                // Bez tlačítka – spustí okamžitě výchozí volbu Jen PDF.
                OdeslatEmailem(faktura, TypPrilohyEmailu.PouzePdf);
                return;
            }

            // The popup is opened directly through IsOpen rather than assigned to the button's
            // ContextMenu property, so a new menu is built on every click.
            var menu = new ContextMenu { PlacementTarget = tlacitko };
            foreach (var (typ, popis) in VolbyPrilohEmailu)
            {
                var polozka = new MenuItem { Header = popis };
                // The deconstructed foreach variables are new on each pass, so each lambda keeps
                // its own typ and does not end up with the last option in the list.
                polozka.Click += (_, _) => OdeslatEmailem(faktura, typ);
                menu.Items.Add(polozka);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds the same attachment choices as a submenu for the grid's context menu. It reads
        /// the same VolbyPrilohEmailu array as the toolbar popup, so both offer the same options in
        /// the same order.
        /// </summary>
        private MenuItem VytvoritPodnabidkuEmailu(VydanaFaktura faktura)
        {
            var podnabidka = new MenuItem
            {
                Header = "Odeslat e-mailem",
                Icon = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M 1,3 L 19,3 19,15 1,15 Z M 1,3 L 10,10 19,3"),
                    Stroke = System.Windows.Media.Brushes.SteelBlue,
                    StrokeThickness = 1.5,
                    Width = 16,
                    Height = 13,
                    Stretch = System.Windows.Media.Stretch.Uniform
                }
            };
            foreach (var (typ, popis) in VolbyPrilohEmailu)
            {
                var polozka = new MenuItem { Header = popis };
                polozka.Click += (_, _) => OdeslatEmailem(faktura, typ);
                podnabidka.Items.Add(polozka);
            }

            return podnabidka;
        }

        /// <summary>
        /// Needs exactly one selected invoice. When the sender is a Button, it shows a popup with
        /// the plain ISDOC and ISDOCX choices. Any other sender exports plain ISDOC at once.
        /// </summary>
        private void BtnExportIsdoc_Click(object sender, RoutedEventArgs e)
        {
            var vybrane = TabulkaVydaneFaktury.SelectedItems
                .OfType<VydanaFaktura>()
                .ToList();
            // Zero rows and several rows are both rejected. With three rows selected, only the
            // message appears and nothing is exported.
            if (vybrane.Count != 1)
            {
                MessageBox.Show(this, "Vyberte právě jednu fakturu k exportu do ISDOC / ISDOCX.",
                    "Export ISDOC", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var faktura = vybrane[0];

            // Nabídka z tlačítka – ISDOC, nebo ISDOCX (PDF + ISDOC v jednom archivu).
            if (sender is Button btnIsdoc)
            {
                var menu = new ContextMenu { PlacementTarget = btnIsdoc };
                var polozkaIsdoc = new MenuItem { Header = "🧾 Exportovat do ISDOC (.isdoc)…" };
                polozkaIsdoc.Click += (_, _) => ExportovatIsdoc(faktura, false);
                var polozkaIsdocx = new MenuItem { Header = "📦 Exportovat do ISDOCX (.isdocx – včetně PDF)…" };
                polozkaIsdocx.Click += (_, _) => ExportovatIsdoc(faktura, true);
                menu.Items.Add(polozkaIsdoc);
                menu.Items.Add(polozkaIsdocx);
                menu.IsOpen = true;
            }
            else
            {
                ExportovatIsdoc(faktura, false);
            }
        }

        /// <summary>
        /// Asks for the target file first, then rereads the invoice with its items, so the file
        /// reflects what is stored and not the grid's copy. Any failure in the lookup, the
        /// generation or the write ends in one error message, and nothing is written.
        /// </summary>
        private void ExportovatIsdoc(VydanaFaktura faktura, bool jeIsdocx)
        {
            try
            {
                // The service turns the document number into the base file name. The extension is
                // then added to match the chosen format.
                var cisteJmeno = IsdocVydanaFakturaSluzba.SestavitCistyZakladNazvu(faktura.CisloDokladu);
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = jeIsdocx ? "Export faktury do ISDOCX (včetně PDF)" : "Export faktury do ISDOC",
                    FileName = jeIsdocx ? cisteJmeno + ".isdocx" : cisteJmeno + ".isdoc",
                    DefaultExt = jeIsdocx ? ".isdocx" : ".isdoc",
                    Filter = jeIsdocx
                        ? "ISDOCX elektronická faktura s PDF (*.isdocx)|*.isdocx"
                        : "ISDOC elektronická faktura (*.isdoc)|*.isdoc"
                };
                // ShowDialog returns null or false when the dialog is cancelled, and only true
                // continues. On cancel, the database is never opened.
                if (dlg.ShowDialog(this) != true)
                {
                    return;
                }

                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                // Templates are excluded here too, so an invoice that became a template or was
                // deleted since the grid loaded throws and shows the export error.
                var aktualni = db.VydaneFaktury
                    .AsNoTracking()
                    .Include(f => f.Polozky)
                    .FirstOrDefault(f => f.Id == faktura.Id && !f.JeVzor)
                    ?? throw new InvalidOperationException("Faktura již neexistuje.");

                var obsah = jeIsdocx
                    ? IsdocVydanaFakturaSluzba.GenerovatIsdocxBytes(db, aktualni)
                    : IsdocVydanaFakturaSluzba.GenerovatIsdocBytes(db, aktualni);
                // The absolute path is shown in the success message. File.WriteAllBytes replaces
                // any existing file at that path.
                var cesta = Path.GetFullPath(dlg.FileName);
                File.WriteAllBytes(cesta, obsah);
                MessageBox.Show(this,
                    "Faktura byla úspěšně exportována do souboru:\n" + cesta,
                    "Export dokončen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Export faktury se nepodařilo dokončit:\n" + ex.Message,
                    "Export ISDOC", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Offers the same two export choices as the toolbar popup, as a context-menu submenu. Each
        /// item exports the invoice captured when the menu was built.
        /// </summary>
        private MenuItem VytvoritPodnabidkuIsdoc(VydanaFaktura faktura)
        {
            // Submenu s dvěma jasně pojmenovanými volbami ISDOC a ISDOCX.
            var submenu = new MenuItem { Header = "🧾 Exportovat ISDOC / ISDOCX" };
            var polozkaIsdoc = new MenuItem { Header = "🧾 Exportovat do ISDOC (.isdoc)…" };
            polozkaIsdoc.Click += (_, _) => ExportovatIsdoc(faktura, false);
            var polozkaIsdocx = new MenuItem { Header = "📦 Exportovat do ISDOCX (.isdocx – včetně PDF)…" };
            polozkaIsdocx.Click += (_, _) => ExportovatIsdoc(faktura, true);
            submenu.Items.Add(polozkaIsdoc);
            submenu.Items.Add(polozkaIsdocx);
            return submenu;
        }

        /// <summary>
        /// Wraps the e-mail service, so that a failure becomes a message box instead of an
        /// exception escaping a click handler.
        /// </summary>
        private void OdeslatEmailem(VydanaFaktura faktura, TypPrilohyEmailu typPrilohy)
        {
            try
            {
                EmailOdeslaniSluzba.OdeslatFakturuEmailem(faktura, typPrilohy);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "E-mail se nepodařilo připravit:\n" + ex.Message,
                    "E-mail", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The full list from the last load, before any search or filter. FiltrovatTabulku derives
        /// the grid contents from it, and its count is shown as the total in the status line. Each
        /// load replaces it as a whole.
        /// </summary>
        private List<VydanaFaktura> _vsechnyFaktury = new();
        /// <summary>
        /// Assigned in the constructor right after InitializeComponent. FiltrovatTabulku checks it
        /// for null in case it is called before that assignment.
        /// </summary>
        private FiltryDokladu<VydanaFaktura> _filtry;
        /// <summary>
        /// The text and column header of the cell under the last right-click, or null. The
        /// right-click handler resets both on every click, so a menu never offers a cell from an
        /// earlier click.
        /// </summary>
        private string? _kliknutaBunkaText;
        private string? _kliknutaBunkaSloupec;

        /// <summary>
        /// InitializeComponent must run first so that the named elements exist for the filters and
        /// layout code. The filters get the year tab panel, the quick-filter panel, a year
        /// selector, quick filters built from paid amount, total and due date, and FiltrovatTabulku
        /// as the callback to run when a filter changes. Data loading waits for Loaded.
        /// </summary>
        public VydaneFakturyOkno()
        {
            InitializeComponent();

            // Rychlé filtry (rok, částečně uhrazené, po splatnosti) – nad existujícím hledáním.
            _filtry = new FiltryDokladu<VydanaFaktura>(OuskaRoku, RychleFiltry,
                f => f.UcetniRok, FiltryFaktur.Vytvorit<VydanaFaktura>(f => f.UhrazenoCelkem, f => f.CelkemSDph, f => f.DatumSplatnosti),
                FiltrovatTabulku);

            // Načtení a ukládání rozložení tabulky.
            SpravceRozlozeniDataGridu.NacistAUplatnit(TabulkaVydaneFaktury, "VydaneFaktury");

            // If saving the layout throws, the close is cancelled after the message, so the window
            // stays open, and each later close attempt tries to save again.
            this.Closing += (_, e) =>
            {
                try
                {
                    SpravceRozlozeniDataGridu.Ulozit(TabulkaVydaneFaktury, "VydaneFaktury");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Rozložení tabulky vydaných faktur se nepodařilo uložit:\n" + ex.Message,
                        "Chyba ukládání rozložení", MessageBoxButton.OK, MessageBoxImage.Error);
                    e.Cancel = true;
                }
            };
            // The developer flag is read once here. Collapsed also removes the separator and the
            // wipe button from the toolbar layout.
            bool vyvojar = NastaveniProgramu.JeVyvojar;
            SepVyvojar.Visibility = vyvojar ? Visibility.Visible : Visibility.Collapsed;
            BtnVymazatVse.Visibility = vyvojar ? Visibility.Visible : Visibility.Collapsed;

            // Loading starts only once the window is shown, so the loading window has a visible
            // owner.
            Loaded += async (_, _) => await NacistFakturyAsync();
        }

        /// <summary>
        /// The query runs inside NacitaciOkno.NacistAsync, and the lambda opens and disposes its
        /// own context. All postings are read once into a dictionary keyed by Id, so each invoice
        /// needs a lookup and not a query. An invoice with PredkontaceId 7 whose posting exists
        /// gets that posting's abbreviation and a two-line description. An invoice with no id, or
        /// with an id that is not in the dictionary, keeps whatever values it already had.
        /// </summary>
        private async Task NacistFakturyAsync()
        {
            _vsechnyFaktury = await NacitaciOkno.NacistAsync(this, "Načítám vydané faktury…", () =>
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                var predkontace = db.Predkontace.AsNoTracking()
                    .ToDictionary(p => p.Id);
                var faktury = db.VydaneFaktury
                    .AsNoTracking()
                    .Include(f => f.Polozky)
                    .Where(f => !f.JeVzor)
                    .OrderByDescending(f => f.Id)
                    .ToList();
                foreach (var faktura in faktury)
                {
                    if (faktura.PredkontaceId is int id && predkontace.TryGetValue(id, out var zvolena))
                    {
                        faktura.PredkontaceZkratka = zvolena.Zkratka;
                        faktura.PredkontacePopis = $"{zvolena.Zkratka} – {zvolena.Nazev}\n{zvolena.DanovyDopadPopis} {zvolena.TypPohybuPopis} – {zvolena.SloupecDeniku}";
                    }
                }
                return faktury;
            });
            // The filters receive the new list and the active accounting year before the grid is
            // refreshed. FiltrovatTabulku relies on them already holding the current data.
            _filtry.Nacist(_vsechnyFaktury, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();
        }

        /// <summary>
        /// A synchronous version of NacistFakturyAsync with no loading window. It runs the query on
        /// the calling thread and without AsNoTracking, and otherwise fills the posting fields and
        /// refreshes the filters in the same way.
        /// </summary>
        private void NacistFaktury()
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            var predkontace = db.Predkontace.AsNoTracking()
                .ToDictionary(p => p.Id);
            _vsechnyFaktury = db.VydaneFaktury
                .Include(f => f.Polozky)
                .Where(f => !f.JeVzor)
                .OrderByDescending(f => f.Id)
                .ToList();
            foreach (var faktura in _vsechnyFaktury)
            {
                if (faktura.PredkontaceId is int id && predkontace.TryGetValue(id, out var zvolena))
                {
                    faktura.PredkontaceZkratka = zvolena.Zkratka;
                    faktura.PredkontacePopis = $"{zvolena.Zkratka} – {zvolena.Nazev}\n{zvolena.DanovyDopadPopis} {zvolena.TypPohybuPopis} – {zvolena.SloupecDeniku}";
                }
            }
            _filtry.Nacist(_vsechnyFaktury, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();
        }

        /// <summary>
        /// The search text is trimmed and matched as a case-insensitive substring against the
        /// document number, customer name, variable symbol and note. An empty search keeps every
        /// invoice. FiltryDokladu then applies the year and quick filters. The status line compares
        /// the displayed count with the loaded total and sums the displayed rows only.
        /// </summary>
        private void FiltrovatTabulku()
        {
            // Guards against calls made before the constructor has assigned the filters, or before
            // the search box exists.
            if (_filtry == null || TxtHledat == null)
            {
                return;
            }

            var hledat = TxtHledat.Text.Trim();

            // The query is lazy and is only evaluated inside Vyfiltrovat. Contains is called
            // directly on the number, customer and variable symbol, so those must be non-null;
            // only Poznamka is checked. A search for "alfa" matches a customer "ALFA s.r.o." as
            // well as a note containing "Alfa".
            var filtrovane = _vsechnyFaktury.Where(f =>
                string.IsNullOrEmpty(hledat) ||
                f.CisloDokladu.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                f.OdberatelNazev.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                f.VariabilniSymbol.Contains(hledat, StringComparison.OrdinalIgnoreCase) ||
                (f.Poznamka != null && f.Poznamka.Contains(hledat, StringComparison.OrdinalIgnoreCase)));

            var zobrazene = _filtry.Vyfiltrovat(filtrovane);
            TabulkaVydaneFaktury.ItemsSource = zobrazene;

            // The sums use N2 in the current culture, with a fixed Kč suffix. With two rows of
            // 1000 and 210.50 shown, it reads Celkem: 1 210,50 Kč under a Czech culture.
            TxtStav.Text = $"Zobrazeno vydaných faktur: {zobrazene.Count} (celkem v databázi: {_vsechnyFaktury.Count}) | " +
                           $"Celkem: {zobrazene.Sum(f => f.CelkemSDph):N2} Kč | Uhrazeno: {zobrazene.Sum(f => f.UhrazenoCelkem):N2} Kč";
        }

        /// <summary>
        /// The template window is modal. The list is reloaded only when that window reports that it
        /// created an invoice, and the reload task is discarded, so the handler returns while
        /// loading continues.
        /// </summary>
        private void BtnVzory_Click(object sender, RoutedEventArgs e)
        {
            var okno = new VzoryFakturOkno
            {
                Owner = this
            };
            okno.ShowDialog();
            if (okno.BylaVytvorenaFaktura)
            {
                _ = NacistFakturyAsync();
            }
        }

        /// <summary>
        /// Shared by print, delivery note and other-template actions. More than one selected row,
        /// or no selection at all, shows a message and returns null, so callers only act on a
        /// non-null result.
        /// </summary>
        private VydanaFaktura? VybratFakturu()
        {
            if (TabulkaVydaneFaktury.SelectedItems.Count > 1)
            {
                MessageBox.Show("K tisku vyberte pouze jednu fakturu.",
                    "Více vybraných faktur", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            if (TabulkaVydaneFaktury.SelectedItem is VydanaFaktura faktura)
            {
                return faktura;
            }

            MessageBox.Show("Vyberte fakturu k tisku.", "Tisk", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        /// <summary>
        /// A null template id means TisknoutFakturu uses the default template for the invoice's own
        /// document type.
        /// </summary>
        private void BtnTisk_Click(object sender, RoutedEventArgs e)
        {
            var faktura = VybratFakturu();
            if (faktura != null)
            {
                TisknoutFakturu(faktura.Id, null, false);
            }
        }

        /// <summary>
        /// The sender is passed as a Button, or as null when it is not one. With null,
        /// ZobrazitMenuEmailu sends a PDF-only e-mail at once without offering a choice.
        /// </summary>
        private void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            var vybrane = TabulkaVydaneFaktury.SelectedItems
                .OfType<VydanaFaktura>()
                .ToList();
            if (vybrane.Count != 1)
            {
                MessageBox.Show(this, "Vyberte právě jednu fakturu k odeslání.",
                    "E-mail", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ZobrazitMenuEmailu(sender as Button, vybrane[0]);
        }

        /// <summary>
        /// A one-choice variant that always sends PDF only, with the same error handling as the
        /// overload that takes an attachment type.
        /// </summary>
        private void OdeslatEmailem(VydanaFaktura faktura)
        {
            try
            {
                EmailOdeslaniSluzba.OdeslatFakturuEmailem(faktura, TypPrilohyEmailu.PouzePdf);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "E-mail se nepodařilo připravit:\n" + ex.Message,
                    "E-mail", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Setting dodaciList to true makes TisknoutFakturu use DodaciList templates and the
        /// delivery-note generator.
        /// </summary>
        private void BtnDodaciList_Click(object sender, RoutedEventArgs e)
        {
            var faktura = VybratFakturu();
            if (faktura != null)
            {
                TisknoutFakturu(faktura.Id, null, true);
            }
        }

        /// <summary>
        /// Needs one selected invoice and a Button to anchor the popup. It lists print templates
        /// whose TypDokladu equals the invoice's, sorted by name, with the default marked by a
        /// star. Having no templates is thrown as an exception, so it shows the same message as a
        /// failed load.
        /// </summary>
        private void BtnJinaSablona_Click(object sender, RoutedEventArgs e)
        {
            var faktura = VybratFakturu();
            if (faktura == null || sender is not Button btn)
            {
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                var sablony = db.TiskoveSablony
                    .AsNoTracking()
                    .Where(s => s.TypDokladu == faktura.TypDokladu)
                    .OrderBy(s => s.Nazev)
                    .ToList();
                if (sablony.Count == 0)
                {
                    throw new InvalidOperationException("Pro tento typ dokladu nejsou žádné tiskové šablony.");
                }
                var menu = new ContextMenu { PlacementTarget = btn };
                foreach (var sablona in sablony)
                {
                    var item = new MenuItem
                    {
                        Header = (sablona.JeVychozi ? "⭐ " : "") + sablona.Nazev
                    };
                    // Each item captures its own template from the foreach variable.
                    // TisknoutFakturu checks again that this template still exists and matches the
                    // document type.
                    item.Click += (_, _) => TisknoutFakturu(faktura.Id, sablona.Id, false);
                    menu.Items.Add(item);
                }
                menu.IsOpen = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Šablony se nepodařilo načíst:\n" + ex.Message,
                    "Tisk", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rereads the invoice with its items by Id, leaving out templates. The template type is
        /// DodaciList for a delivery note and the invoice's own TypDokladu otherwise. A credit note
        /// (Dobropis) therefore prints with Dobropis templates, but as a delivery note it uses
        /// DodaciList templates. The PDF bytes are opened in a viewer under the document number.
        /// </summary>
        private void TisknoutFakturu(int id, int? sablonaId, bool dodaciList)
        {
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                var faktura = db.VydaneFaktury
                    .AsNoTracking()
                    .Include(x => x.Polozky)
                    .FirstOrDefault(x => x.Id == id && !x.JeVzor)
                    ?? throw new InvalidOperationException("Faktura již neexistuje.");
                var typ = dodaciList ? "DodaciList" : faktura.TypDokladu;
                // Because ?? binds tighter than ?:, the throw applies only to an explicit template
                // id that no longer exists with the required type. The default branch passes on
                // whatever VychoziSablona returns.
                var sablona = sablonaId == null
                    ? PdfTiskSluzba.VychoziSablona(db, typ)
                    : db.TiskoveSablony.AsNoTracking().FirstOrDefault(x => x.Id == sablonaId && x.TypDokladu == typ)
                      ?? throw new InvalidOperationException("Tisková šablona již neexistuje.");

                var bytes = dodaciList
                    ? PdfTiskSluzba.GenerovatDodaciListPdf(db, faktura, sablona)
                    : PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, faktura, sablona);
                PdfTiskSluzba.OtevritPdfVProhlizeci(bytes, faktura.CisloDokladu);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Doklad se nepodařilo vytisknout:\n" + ex.Message,
                    "Tisk", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A reload happens only when the editor closes with DialogResult true. Cancelling leaves
        /// the list as it is.
        /// </summary>
        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            var okno = new FakturaEditOkno
            {
                Owner = this
            };
            if (okno.ShowDialog() == true)
            {
                _ = NacistFakturyAsync();
            }
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            UpravitVybranou();
        }

        /// <summary>
        /// Shared by the toolbar button, double-click, the Enter key and the context menu. The
        /// invoice is reread from the database. If it has disappeared, the list is reloaded so that
        /// the stale row goes away. The loading window covers only the construction of the editor
        /// and is disposed before ShowDialog, so it does not stay open behind the modal editor.
        /// </summary>
        private void UpravitVybranou()
        {
            // Take(2) is enough to tell one row from many. With 50 rows selected, it stops after
            // two, sees a count of 2, and rejects the request.
            var vybrane = TabulkaVydaneFaktury.SelectedItems.OfType<VydanaFaktura>().Take(2).ToList();
            if (vybrane.Count != 1)
            {
                MessageBox.Show("Vyberte právě jednu fakturu k úpravě.",
                    "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var db = new UcetniDatabaze();
            var aktualni = db.VydaneFaktury
                .AsNoTracking()
                .Include(f => f.Polozky)
                .FirstOrDefault(f => !f.JeVzor && f.Id == vybrane[0].Id);
            if (aktualni == null)
            {
                MessageBox.Show("Faktura už v databázi neexistuje.", "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                _ = NacistFakturyAsync();
                return;
            }

            FakturaEditOkno faktoryOkno;
            using (NacitaciOkno.Zobrazit(this, "Načítám detail vydané faktury…"))
            {
                faktoryOkno = new FakturaEditOkno(aktualni)
                {
                    Owner = this
                };
            }

            if (faktoryOkno.ShowDialog() == true)
            {
                _ = NacistFakturyAsync();
            }
        }

        /// <summary>
        /// Deletes one invoice, and is also reached from the Delete key and the context menu. With
        /// no selection it returns silently. A locked year blocks deletion, and so does any sign of
        /// payment in the grid's copy. Even a paid amount of 0.01 blocks. After confirmation, a
        /// second context removes the items and the stored invoice.
        /// </summary>
        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            if (TabulkaVydaneFaktury.SelectedItems.Count > 1)
            {
                MessageBox.Show("Pro smazání jedné faktury vyberte pouze jeden řádek; hromadné smazání je v kontextové nabídce.",
                    "Více vybraných faktur", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var faktura = TabulkaVydaneFaktury.SelectedItem as VydanaFaktura;
            if (faktura == null) return;

            using var db = new UcetniDatabaze();
            // This context is used only for the locked-year check. The deletion itself runs in
            // dbFaktury.
            if (AgendaSluzba.JeRokUzamceny(db, faktura.UcetniRok))
            {
                MessageBox.Show("Fakturu z uzamčeného účetního roku nelze smazat.",
                    "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (faktura.UhrazenoCelkem > 0 || faktura.JeUhrazeno || faktura.DatumUhrady != null)
            {
                MessageBox.Show($"Fakturu {faktura.CisloDokladu} nelze smazat, protože je již zcela nebo částečně uhrazena (uhrazeno {faktura.UhrazenoCelkem:N2} Kč)!\n\nNejprve musíte zrušit její úhradu v bance nebo v pokladně.",
                    "Nelze smazat doklad", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Opravdu chcete smazat neuhrazenou vydanou fakturu {faktura.CisloDokladu}?", "Potvrzení smazání", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                using var dbFaktury = new UcetniDatabaze();
                // These items come from the grid's list, which was loaded with Include, so they
                // are the rows stored at the time of the last load.
                if (faktura.Polozky != null && faktura.Polozky.Count > 0)
                {
                    dbFaktury.PolozkyVydaneFaktury.RemoveRange(faktura.Polozky);
                }
                var ulozenaFaktura = dbFaktury.VydaneFaktury.Find(faktura.Id);
                if (ulozenaFaktura?.PrijataObjednavkaId is int objednavkaId)
                {
                    var objednavka = dbFaktury.PrijateObjednavky.Find(objednavkaId);
                    // The order returns to Nová only when no other non-template invoice points at
                    // it, either by id or by its document number in CisloObjednavky. If invoices A
                    // and B both came from order O, deleting A leaves O unchanged, and deleting B
                    // afterwards resets it.
                    if (objednavka != null && !dbFaktury.VydaneFaktury.Any(f => f.Id != ulozenaFaktura.Id &&
                            !f.JeVzor && (f.PrijataObjednavkaId == objednavkaId ||
                                          f.CisloObjednavky == objednavka.CisloDokladu)))
                    {
                        objednavka.Stav = "Nová";
                    }
                }
                // If the invoice row is already gone, SaveChanges still saves the item removals
                // and any change to the order's state.
                if (ulozenaFaktura != null)
                {
                    dbFaktury.VydaneFaktury.Remove(ulozenaFaktura);
                }
                dbFaktury.SaveChanges();
                _ = NacistFakturyAsync();
            }
        }

        /// <summary>
        /// Reachable only through the developer-only toolbar button, and only after a warning
        /// confirmation. Items and invoices are removed through the change tracker, which first
        /// loads every row of both tables. The invoice set has no JeVzor condition, so saved
        /// invoice templates are removed as well.
        /// </summary>
        private void BtnVymazatVse_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Opravdu chcete VYPRAZDNIT tabulku vydaných faktur?\nTato akce nevratně smaže všechny faktury i jejich položky v databázi!", "⚠️ Vývojářské čištění dat", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                if (db.VydaneFaktury.Any(f => AgendaSluzba.JeRokUzamceny(db, f.UcetniRok)))
                {
                    MessageBox.Show("Čištění nelze provést, protože vydané faktury obsahují uzamčený účetní rok.",
                        "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                db.PolozkyVydaneFaktury.RemoveRange(db.PolozkyVydaneFaktury);
                db.VydaneFaktury.RemoveRange(db.VydaneFaktury);
                db.SaveChanges();
                _ = NacistFakturyAsync();
            }
        }

        /// <summary>
        /// Over a column header, it returns without handling the event, so the header's own menu
        /// can open. With no selection, the menu is suppressed. Otherwise a new menu is built each
        /// time and assigned to the grid: the full set of actions for one invoice, and bulk
        /// posting, copying and deletion for several. It depends on the right-click handler having
        /// already fixed the selection.
        /// </summary>
        private void TabulkaVydaneFaktury_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (SpravceRozlozeniDataGridu.JeHlavickaSloupce(e.OriginalSource as DependencyObject))
            {
                return;
            }

            var faktury = TabulkaVydaneFaktury.SelectedItems.OfType<VydanaFaktura>().ToList();

            if (faktury.Count == 0)
            {
                e.Handled = true;
                return;
            }

            var kontextoveMenu = new ContextMenu();

            if (faktury.Count == 1)
            {
                var faktura = faktury[0];

                var polozkaUpravit = new MenuItem { Header = "✏️ Upravit / detail faktury...", FontWeight = FontWeights.Bold };
                polozkaUpravit.Click += (_, _) => UpravitVybranou();
                kontextoveMenu.Items.Add(polozkaUpravit);

                var polozkaPodrobnosti = new MenuItem { Header = "🔎 Podrobnosti faktury a úhrad..." };
                polozkaPodrobnosti.Click += (_, _) => OtevritPodrobnosti(faktura.Id);
                kontextoveMenu.Items.Add(polozkaPodrobnosti);

                kontextoveMenu.Items.Add(VytvoritPodnabidkuEmailu(faktura));

                kontextoveMenu.Items.Add(VytvoritPodnabidkuIsdoc(faktura));

                // Upomínka je dostupná až po splatnosti a jen u ještě neuhrazené faktury.
                if (EmailOdeslaniSluzba.JePoSplatnostiNeuhrazena(faktura))
                {
                    var polozkaUpominka = new MenuItem
                    {
                        Header = "⚠️ Odeslat upomínku po splatnosti…",
                        Foreground = System.Windows.Media.Brushes.DarkRed,
                        FontWeight = FontWeights.SemiBold
                    };
                    polozkaUpominka.Click += (_, _) => OdeslatUpominku(faktura);
                    kontextoveMenu.Items.Add(polozkaUpominka);
                }

                var polozkaZmenitPredkontaci = new MenuItem { Header = "🏷️ Změnit předkontaci..." };
                // A list holding only this invoice is passed, so the posting dialog preselects its
                // current posting.
                polozkaZmenitPredkontaci.Click += (_, _) => ZmenitPredkontaci(faktury);
                kontextoveMenu.Items.Add(polozkaZmenitPredkontaci);

                var polozkaUlozitVzor = new MenuItem { Header = "⭐ Uložit fakturu jako vzor…" };
                polozkaUlozitVzor.Click += (_, _) => UlozitFakturuJakoVzor(faktura.Id);
                kontextoveMenu.Items.Add(polozkaUlozitVzor);

                kontextoveMenu.Items.Add(new Separator());

                // The cell copy item appears only when the right-click captured non-blank text.
                // Its header names the column in parentheses when the header text is known.
                if (!string.IsNullOrWhiteSpace(_kliknutaBunkaText))
                {
                    var polozkaKopirovatBunku = new MenuItem
                    {
                        Header = string.IsNullOrWhiteSpace(_kliknutaBunkaSloupec)
                            ? "📋 Kopírovat obsah buňky"
                            : "📋 Kopírovat obsah buňky (" + _kliknutaBunkaSloupec + ")"
                    };
                    // The field is read when the item is clicked. It changes only on the next
                    // right-click, so it still holds the cell that opened this menu.
                    polozkaKopirovatBunku.Click += (_, _) => KopirovatDoSchranky(_kliknutaBunkaText);
                    kontextoveMenu.Items.Add(polozkaKopirovatBunku);
                }

                var polozkaKopirovatRadek = new MenuItem { Header = "📑 Kopírovat celý řádek" };
                polozkaKopirovatRadek.Click += (_, _) => KopirovatRadky(faktury);
                kontextoveMenu.Items.Add(polozkaKopirovatRadek);

                kontextoveMenu.Items.Add(new Separator());

                var polozkaVyhledat = new MenuItem { Header = "🔎 Vyhledat podobné faktury (stejný partner)" };
                // Setting the text raises TextChanged, which refilters the list. Because the
                // search is a substring match over several fields, other customers whose names
                // contain this one, and notes that mention it, are listed too.
                polozkaVyhledat.Click += (_, _) =>
                {
                    TxtHledat.Text = faktura.OdberatelNazev;
                };
                kontextoveMenu.Items.Add(polozkaVyhledat);

                kontextoveMenu.Items.Add(new Separator());

                var polozkaSmazat = new MenuItem { Header = "🗑️ Smazat fakturu...", Foreground = System.Windows.Media.Brushes.Red };
                // The delete item reuses the button handler, which checks the selection count, the
                // locked year and the payment state again.
                polozkaSmazat.Click += (_, _) => BtnSmazat_Click(this, new RoutedEventArgs());
                kontextoveMenu.Items.Add(polozkaSmazat);
            }
            else
            {
                // HROMADNÉ AKCE
                int pocet = faktury.Count;
                var polozkaZmenitHromadne = new MenuItem { Header = $"🏷️ Hromadně změnit předkontaci ({pocet} faktur)..." };
                polozkaZmenitHromadne.Click += (_, _) => ZmenitPredkontaci(faktury);
                kontextoveMenu.Items.Add(polozkaZmenitHromadne);

                var polozkaKopirovatRadky = new MenuItem { Header = $"📑 Kopírovat vybrané řádky ({pocet})" };
                polozkaKopirovatRadky.Click += (_, _) => KopirovatRadky(faktury);
                kontextoveMenu.Items.Add(polozkaKopirovatRadky);

                var polozkaSmazatHromadne = new MenuItem { Header = $"🗑️ Hromadně smazat vybrané faktury ({pocet})...", Foreground = System.Windows.Media.Brushes.Red };
                polozkaSmazatHromadne.Click += (_, _) => HromadneSmazat(faktury);
                kontextoveMenu.Items.Add(polozkaSmazatHromadne);
            }

            TabulkaVydaneFaktury.ContextMenu = kontextoveMenu;
        }

        /// <summary>
        /// The invoice is read in a context that is closed before the name dialog, so no context
        /// stays open while the user types. The default name is "Faktura – " plus the customer, or
        /// "Faktura " plus the document number when the customer is blank. A blank or cancelled
        /// name stops here. The serialized invoice, items included, is stored as a new VzorFaktury
        /// inside a transaction.
        /// </summary>
        private void UlozitFakturuJakoVzor(int fakturaId)
        {
            try
            {
                VydanaFaktura? faktura;
                using (var readDb = new UcetniDatabaze())
                {
                    readDb.Inicializovat(false);
                    faktura = readDb.VydaneFaktury
                        .AsNoTracking()
                        .Include(f => f.Polozky)
                        .FirstOrDefault(f => f.Id == fakturaId && !f.JeVzor);
                }
                if (faktura == null)
                {
                    MessageBox.Show(this, "Vybraná faktura již v databázi neexistuje.",
                        "Uložit jako vzor", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var vychoziNazev = string.IsNullOrWhiteSpace(faktura.OdberatelNazev)
                    ? "Faktura " + faktura.CisloDokladu
                    : "Faktura – " + faktura.OdberatelNazev;
                var nazev = NazevVzoruDialog.Zobrazit(this, "Uložit fakturu jako vzor",
                    "Zadejte název vzoru pro fakturu " + faktura.CisloDokladu + ":", vychoziNazev);
                if (string.IsNullOrWhiteSpace(nazev))
                {
                    return;
                }

                // The usings are disposed in reverse order, so the working window closes only
                // after the context, once the commit has finished.
                using (PracujiOkno.Zobrazit(this, "Program pracuje…", "Ukládám vzor vydané faktury…"))
                using (var db = new UcetniDatabaze())
                {
                    db.Inicializovat(false);
                    using var transaction = db.Database.BeginTransaction();
                    db.VzoryFaktur.Add(new VzorFaktury
                    {
                        Nazev = nazev,
                        DataJson = VzorFakturySluzba.Serializovat(faktura)
                    });
                    db.SaveChanges();
                    transaction.Commit();
                }

                MessageBox.Show(this,
                    $"Faktura {faktura.CisloDokladu} byla uložena jako vzor „{nazev}“.\n\n" +
                    "Vzor najdete v okně Vytvořit fakturu ze vzoru…",
                    "Vzor uložen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // When the licence dialog reports that it has dealt with the exception, the
                // generic error message is skipped.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show(this, "Fakturu se nepodařilo uložit jako vzor:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Preparing the reminder can throw before any window opens, and that failure ends in the
        /// error message. The list is reloaded only when the reminder window reports a
        /// confirmation.
        /// </summary>
        private void OdeslatUpominku(VydanaFaktura faktura)
        {
            try
            {
                // Obsah upomínky se připraví ještě před otevřením modálního okna.
                var okno = new UpominkaEmailOkno(EmailOdeslaniSluzba.PripravitUpominku(faktura))
                {
                    Owner = this
                };
                okno.ShowDialog();
                if (okno.UpominkaPotvrzena)
                {
                    _ = NacistFakturyAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Upomínku se nepodařilo připravit:\n" + ex.Message,
                    "Upomínka po splatnosti", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the details window by Id as a modal dialog. The list is not reloaded afterwards.
        /// </summary>
        private void OtevritPodrobnosti(int id)
        {
            try
            {
                var okno = new PodrobnostiDokladuOkno(DruhPodrobnosti.VydanaFaktura, id)
                {
                    Owner = this
                };
                okno.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Podrobnosti faktury se nepodařilo načíst:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The click source is walked up to a cell and then a row. A click outside any row, such as
        /// on a header or empty space, leaves the selection alone. Right-clicking an unselected row
        /// replaces the selection with it. Right-clicking a row inside a three-row selection keeps
        /// all three, so the menu offers the bulk actions.
        /// </summary>
        private void TabulkaVydaneFaktury_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _kliknutaBunkaText = null;
            _kliknutaBunkaSloupec = null;
            var puvodni = e.OriginalSource as DependencyObject;
            var bunka = NajitPredka<DataGridCell>(puvodni);
            // A row is searched for upward from the cell when a cell was found, and from the raw
            // source otherwise, such as when the click lands on the row header.
            var radek = bunka != null ? NajitPredka<DataGridRow>(bunka) : NajitPredka<DataGridRow>(puvodni);
            if (radek == null)
            {
                return;
            }
            if (!radek.IsSelected)
            {
                TabulkaVydaneFaktury.SelectedItems.Clear();
                radek.IsSelected = true;
            }
            if (bunka == null)
            {
                return;
            }
            _kliknutaBunkaText = TextBunky(bunka.Content as FrameworkElement);
            _kliknutaBunkaSloupec = HlavickaTextu(bunka.Column);
        }

        /// <summary>
        /// The chosen invoices must share one booking direction. Two invoices together with a
        /// credit note give Prijem and Vydej, which is two directions, so the request is rejected.
        /// The dialog is limited to that direction and preselects a posting only when a single
        /// invoice is chosen. Cancelling, or confirming with no posting, changes nothing.
        /// </summary>
        private void ZmenitPredkontaci(System.Collections.Generic.List<VydanaFaktura> faktury)
        {
            var skupinyPohybu = faktury.Select(TypPohybuPredkontace)
                .Distinct(System.StringComparer.Ordinal).ToArray();
            if (skupinyPohybu.Length != 1)
            {
                MessageBox.Show(this, "Hromadná změna předkontace vyžaduje faktury se stejným směrem účtování. Vyberte pouze faktury stejného typu.",
                    "Nesourodý výběr", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new VyberPredkontaceOkno(skupinyPohybu[0], faktury.Count == 1 ? faktury[0].PredkontaceId : null) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.PredkontaceId is not int predkontaceId)
            {
                return;
            }
            UlozitPredkontaci(faktury.Select(f => f.Id).ToArray(), predkontaceId);
        }

        /// <summary>
        /// Only the Dobropis document type maps to Vydej; every other type maps to Prijem.
        /// UlozitPredkontaci compares this value with the posting's TypPohybu.
        /// </summary>
        private static string TypPohybuPredkontace(VydanaFaktura faktura) =>
            faktura.TypDokladu == "Dobropis" ? "Vydej" : "Prijem";

        /// <summary>
        /// Everything runs in one transaction. A missing invoice, a locked year, or a posting that
        /// is inactive or has the wrong direction throws before any commit, so the whole batch is
        /// dropped. With ten invoices where the tenth is in a locked year, none of them change.
        /// </summary>
        private void UlozitPredkontaci(int[] ids, int predkontaceId)
        {
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                using var transaction = db.Database.BeginTransaction();
                var faktury = db.VydaneFaktury.Where(f => !f.JeVzor && ids.Contains(f.Id)).ToList();
                // The count drops when a chosen invoice has been deleted or turned into a template
                // since the grid loaded.
                if (faktury.Count != ids.Length)
                {
                    throw new InvalidOperationException("Některá vybraná faktura již neexistuje.");
                }
                var predkontace = db.Predkontace.Find(predkontaceId)
                    ?? throw new InvalidOperationException("Předkontace již neexistuje.");
                foreach (var faktura in faktury)
                {
                    if (AgendaSluzba.JeRokUzamceny(db, faktura.UcetniRok))
                    {
                        throw new InvalidOperationException("Faktura " + faktura.CisloDokladu +
                            " je v uzamčeném účetním roce.");
                    }
                    if (!predkontace.Aktivni || predkontace.TypPohybu != TypPohybuPredkontace(faktura))
                    {
                        throw new InvalidOperationException("Předkontace není aktivní nebo neodpovídá typu některé faktury.");
                    }
                    // Invoices that already use the chosen posting are skipped. If three are
                    // selected and one already has it, only two have their linked journal records
                    // rebooked.
                    if (faktura.PredkontaceId != predkontace.Id)
                    {
                        PenezniDenikSluzba.PreuctovatNavazaneZaznamyFaktury(db, faktura.Id, true,
                            predkontace.Id);
                        faktura.PredkontaceId = predkontace.Id;
                    }
                }
                db.SaveChanges();
                transaction.Commit();
                _ = NacistFakturyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show(this, "Předkontaci se nepodařilo změnit:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// After confirmation, all checks and deletions run in one transaction. Each invoice must
        /// still exist as a non-template, lie in an unlocked year, show no payment, and have no
        /// bank document that refers to it. One failure aborts the whole batch. Received orders
        /// left with no remaining invoice return to Nová before the items and invoices are removed.
        /// </summary>
        private void HromadneSmazat(System.Collections.Generic.List<VydanaFaktura> vybrane)
        {
            if (MessageBox.Show(this, $"Opravdu chcete smazat {vybrane.Count} vybraných vydaných faktur?",
                "Hromadné smazání", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                using var transaction = db.Database.BeginTransaction();
                var ids = vybrane.Select(f => f.Id).ToArray();
                var faktury = db.VydaneFaktury
                    .Include(f => f.Polozky)
                    .Where(f => !f.JeVzor && ids.Contains(f.Id))
                    .ToList();
                if (faktury.Count != ids.Length)
                {
                    throw new InvalidOperationException("Některá vybraná faktura již neexistuje.");
                }
                foreach (var faktura in faktury)
                {
                    if (AgendaSluzba.JeRokUzamceny(db, faktura.UcetniRok))
                    {
                        throw new InvalidOperationException("Faktura " + faktura.CisloDokladu +
                            " je v uzamčeném účetním roce.");
                    }
                    if (faktura.UhrazenoCelkem > 0 || faktura.JeUhrazeno
                        || faktura.DatumUhrady.HasValue
                        || db.BankovniDoklady.Any(b => b.VydanaFakturaId == faktura.Id))
                    {
                        throw new InvalidOperationException("Faktura " + faktura.CisloDokladu +
                            " je uhrazená nebo má navázanou bankovní úhradu.");
                    }
                }
                foreach (var objednavkaId in faktury.Where(f => f.PrijataObjednavkaId.HasValue)
                             .Select(f => f.PrijataObjednavkaId!.Value).Distinct().ToArray())
                {
                    var objednavka = db.PrijateObjednavky.Find(objednavkaId);
                    // The ids of every invoice being deleted are left out of the search. Two
                    // deleted invoices that share one order therefore do not keep that order away
                    // from Nová for each other.
                    if (objednavka != null &&
                        !db.VydaneFaktury.Any(f => !ids.Contains(f.Id) && !f.JeVzor &&
                            (f.PrijataObjednavkaId == objednavkaId ||
                             f.CisloObjednavky == objednavka.CisloDokladu)))
                    {
                        objednavka.Stav = "Nová";
                    }
                }
                db.PolozkyVydaneFaktury.RemoveRange(faktury.SelectMany(f => f.Polozky));
                db.VydaneFaktury.RemoveRange(faktury);
                db.SaveChanges();
                transaction.Commit();
                _ = NacistFakturyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show(this, "Vybrané faktury se nepodařilo smazat:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies visible columns in their displayed order, in case the user has moved them. Cells
        /// are separated by tabs and rows by CRLF, so the result pastes into a spreadsheet grid.
        /// Rows follow the order of the list passed in.
        /// </summary>
        private void KopirovatRadky(System.Collections.Generic.IEnumerable<VydanaFaktura> faktury)
        {
            var sloupce = TabulkaVydaneFaktury.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            KopirovatDoSchranky(string.Join("\r\n", faktury.Select(f =>
                string.Join("\t", sloupce.Select(c => TextBunky(c, f))))));
        }

        /// <summary>
        /// The realized cell's text is tried first. GetCellContent gives null for rows that
        /// virtualization has not created. Otherwise the binding path is followed by reflection,
        /// one dot-separated part at a time, and a missing property or null value at any step gives
        /// null. For StringFormat N2, a value of 1234.5 is formatted as "{0:N2}" in the current
        /// culture.
        /// </summary>
        private static string TextBunky(DataGridColumn sloupec, object item)
        {
            var text = TextBunky(sloupec.GetCellContent(item));
            if (text != null)
            {
                return text;
            }
            if (sloupec is not DataGridBoundColumn vazanySloupec ||
                vazanySloupec.Binding is not Binding vazba ||
                string.IsNullOrWhiteSpace(vazba.Path?.Path))
            {
                return string.Empty;
            }
            object? hodnota = item;
            foreach (var cast in vazba.Path.Path.Split('.'))
            {
                hodnota = hodnota?.GetType().GetProperty(cast)?.GetValue(hodnota);
            }
            if (hodnota == null)
            {
                return vazba.TargetNullValue?.ToString() ?? string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(vazba.StringFormat))
            {
                var format = vazba.StringFormat;
                // A format that already contains {0 is used as a composite format. A bare format
                // such as d or N2 is wrapped into {0:…}.
                return format.Contains("{0", StringComparison.Ordinal)
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture, format, hodnota)
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:" + format + "}", hodnota);
            }
            return hodnota is System.IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.CurrentCulture)
                : (hodnota.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Text columns show a TextBlock, or a TextBox while editing. A ContentPresenter falls back
        /// to its content's ToString. Any other element gives null, which makes the column overload
        /// fall back to the binding.
        /// </summary>
        private static string? TextBunky(FrameworkElement? element) =>
            element switch
            {
                TextBlock textBlock => textBlock.Text,
                TextBox textBox => textBox.Text,
                ContentPresenter presenter => presenter.Content?.ToString(),
                _ => null
            };

        /// <summary>
        /// A null header gives an empty string, which the context menu treats as having no column
        /// name for its label.
        /// </summary>
        private static string HlavickaTextu(DataGridColumn c) =>
            c.Header is TextBlock hlavicka ? hlavicka.Text : c.Header?.ToString() ?? string.Empty;

        /// <summary>
        /// Empty or null text is ignored. Clipboard.SetText can throw, for example when another
        /// process holds the clipboard, so the failure is shown as a message.
        /// </summary>
        private void KopirovatDoSchranky(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            try
            {
                Clipboard.SetText(text);
            }
            catch (Exception schranka)
            {
                MessageBox.Show(this, "Obsah se nepodařilo zkopírovat:\n" + schranka.Message,
                    "Schránka", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The starting element is tested first, so a DataGridCell passed in is returned itself.
        /// Visuals move up through their visual parent. Content elements such as a Run inside a
        /// TextBlock have no visual parent, so they move up through their logical parent instead.
        /// Any other element stops the walk with null.
        /// </summary>
        private static T? NajitPredka<T>(DependencyObject? element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T nalezeny)
                {
                    return nalezeny;
                }
                if (element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D)
                {
                    element = System.Windows.Media.VisualTreeHelper.GetParent(element);
                }
                else if (element is FrameworkContentElement obsahovyPrvek)
                {
                    element = obsahovyPrvek.Parent;
                }
                else if (element is ContentElement prvek)
                {
                    element = ContentOperations.GetParent(prvek);
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Every keystroke refilters the whole loaded list.
        /// </summary>
        private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e)
        {
            FiltrovatTabulku();
        }

        /// <summary>
        /// ContainerFromElement yields a row only when the click landed inside one. Double-clicks
        /// on headers or empty space do not open the editor.
        /// </summary>
        private void TabulkaVydaneFaktury_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsControl.ContainerFromElement(TabulkaVydaneFaktury, e.OriginalSource as DependencyObject) is DataGridRow)
            {
                UpravitVybranou();
            }
        }

        /// <summary>
        /// Marking the event handled stops the grid's own handling of these keys. Without it, Enter
        /// would move the selection to the next row before the editor opened.
        /// </summary>
        private void TabulkaVydaneFaktury_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                BtnSmazat_Click(sender, e);
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                UpravitVybranou();
            }
        }
    }
}
