/*
 * Backs the purchase order list window: it loads every order with its items, attaches the number
 * of any linked received invoice in memory, and keeps that full list in _vsechnyObjednavky for the
 * search box to filter into the grid. New, edit, invoice, delete and print run from the buttons,
 * from the callbacks given to NabidkaObjednavek.Pripojit, from double-click and from keys. Each
 * action opens its own short-lived database context and checks the accounting year or invoice link
 * before saving. After a successful change, the list is reloaded synchronously and the filter is
 * applied again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class VydaneObjednavkyOkno : Window
    {
        /// <summary>
        /// Unfiltered list from the last load; FiltrovatTabulku shows a subset of it, and its count
        /// is the "celkem v databázi" figure. Each reload replaces it as a whole.
        /// </summary>
        private List<VydanaObjednavka> _vsechnyObjednavky = new();

        public VydaneObjednavkyOkno()
        {
            InitializeComponent();
            // The actions are wrapped as calls to the button handlers with a fresh
            // RoutedEventArgs, so they go through the same selection, year and link checks as the
            // buttons.
            NabidkaObjednavek.Pripojit(
                TabulkaVydaneObjednavky,
                this,
                OtevritPodrobnosti,
                () => BtnUpravit_Click(this, new RoutedEventArgs()),
                () => BtnPrijataFaktura_Click(this, new RoutedEventArgs()),
                () => BtnSmazat_Click(this, new RoutedEventArgs()),
                () => BtnTisk_Click(this, new RoutedEventArgs()),
                "objednávku");
            // The first load starts once the window has loaded; later refreshes mostly use the
            // synchronous NacistObjednavky.
            Loaded += async (_, _) => await NacistObjednavkyAsync();
        }

        /// <summary>
        /// Async loader shown behind NacitaciOkno, used for the first load and when an edited order
        /// has vanished. The context lives only inside the delegate, and AsNoTracking is used
        /// because the entities are only displayed.
        /// </summary>
        private async Task NacistObjednavkyAsync()
        {
            var objednavky = await NacitaciOkno.NacistAsync(
                this,
                "Načítám vydané objednávky…",
                () =>
                {
                    using var db = new UcetniDatabaze();
                    db.Inicializovat();
                    var list = db.VydaneObjednavky
                        .Include(o => o.Polozky)
                        .AsNoTracking()
                        .OrderByDescending(o => o.Id)
                        .ToList();

                    // Only the three columns needed for matching are read, in a single query, so
                    // each order is matched in memory without a query of its own.
                    var navaznePrijataFaktura = db.PrijateFaktury
                        .AsNoTracking()
                        .Select(f => new
                        {
                            f.VydanaObjednavkaId,
                            f.CisloObjednavky,
                            f.CisloDokladu
                        })
                        .ToList();

                    foreach (var objednavka in list)
                    {
                        // An invoice matches when its VydanaObjednavkaId equals the order Id, or,
                        // only if it has no Id link, when its CisloObjednavky equals the order
                        // number. For example, an order with Id 5 and number "OBJ-3" matches an
                        // invoice (null, "OBJ-3") but not one with (7, "OBJ-3"). With several
                        // matches, the first one in query order wins; with none, the cell stays
                        // empty.
                        objednavka.CisloNavazujiciFaktury = navaznePrijataFaktura
                            .FirstOrDefault(f =>
                                f.VydanaObjednavkaId == objednavka.Id ||
                                (f.VydanaObjednavkaId == null && f.CisloObjednavky == objednavka.CisloDokladu))
                            ?.CisloDokladu;
                    }

                    return list;
                });

            // After the await, execution is back on the window's dispatcher context, so the grid
            // can be updated here.
            _vsechnyObjednavky = objednavky;
            FiltrovatTabulku();
        }

        /// <summary>
        /// Synchronous reload used after saving, deleting or creating an invoice, with no loading
        /// window. It uses the same matching rule as NacistObjednavkyAsync; the context is disposed
        /// at the end, so tracking does not outlive this method.
        /// </summary>
        private void NacistObjednavky()
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat();
            _vsechnyObjednavky = db.VydaneObjednavky
                .Include(o => o.Polozky)
                .OrderByDescending(o => o.Id)
                .ToList();
            var navaznePrijataFaktura = db.PrijateFaktury
                .Select(f => new
                {
                    f.VydanaObjednavkaId,
                    f.CisloObjednavky,
                    f.CisloDokladu
                })
                .ToList();

            foreach (var objednavka in _vsechnyObjednavky)
            {
                objednavka.CisloNavazujiciFaktury = navaznePrijataFaktura
                    .FirstOrDefault(f =>
                        f.VydanaObjednavkaId == objednavka.Id ||
                        (f.VydanaObjednavkaId == null && f.CisloObjednavky == objednavka.CisloDokladu))
                    ?.CisloDokladu;
            }
            FiltrovatTabulku();
        }

        private void FiltrovatTabulku()
        {
            // Trimmed, case-insensitive substring search over number, supplier name, variable
            // symbol and note. A null note simply does not match; for example, "abc" finds
            // supplier "ABC s.r.o.". Empty text shows the full list itself.
            var text = TxtHledat.Text.Trim();
            var filtrovane = string.IsNullOrEmpty(text)
                ? _vsechnyObjednavky
                : _vsechnyObjednavky.Where(o =>
                    o.CisloDokladu.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    o.DodavatelNazev.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    o.VariabilniSymbol.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    (o.Poznamka?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

            TabulkaVydaneObjednavky.ItemsSource = filtrovane;
            TxtStav.Text = $"Zobrazeno vydaných objednávek: {filtrovane.Count} (celkem v databázi: {_vsechnyObjednavky.Count})";
        }

        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            OtevritEditor(null);
        }

        private void BtnTisk_Click(object sender, RoutedEventArgs e)
        {
            // Continues only when NabidkaObjednavek.JedinyVyber accepts the current grid
            // selection.
            if (!NabidkaObjednavek.JedinyVyber(TabulkaVydaneObjednavky, this))
                return;
            var objednavka = TabulkaVydaneObjednavky.SelectedItem as VydanaObjednavka;
            if (objednavka == null)
            {
                MessageBox.Show("Vyberte objednávku k tisku.", "Tisk", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                // The order is read again by Id, so the PDF shows the stored items rather than the
                // grid copy. If the order was deleted meanwhile, the exception ends up in the
                // message below.
                var vybrana = db.VydaneObjednavky
                    .Include(x => x.Polozky)
                    .AsNoTracking()
                    .FirstOrDefault(x => x.Id == objednavka.Id)
                    ?? throw new InvalidOperationException("Objednávka již neexistuje.");

                var data = PdfTiskSluzba.GenerovatVydanouObjednavkuPdf(
                    db,
                    vybrana,
                    PdfTiskSluzba.VychoziSablona(db, "VydanaObjednavka"));
                PdfTiskSluzba.OtevritPdfVProhlizeci(data, vybrana.CisloDokladu);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Objednávku se nepodařilo vytisknout:\n" + ex.Message, "Tisk", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            if (!NabidkaObjednavek.JedinyVyber(TabulkaVydaneObjednavky, this))
                return;
            if (TabulkaVydaneObjednavky.SelectedItem is VydanaObjednavka objednavka)
                OtevritEditor(objednavka);
        }

        /// <summary>
        /// A null argument means a new order. Nothing is written unless the dialog returns true,
        /// and the target year exists and is not locked.
        /// </summary>
        private void OtevritEditor(VydanaObjednavka? objednavka)
        {
            VydanaObjednavka upravena;
            VydanaObjednavkaEditOkno editor;
            // Disposing the returned object ends the loading indicator once the editor has been
            // constructed, before the modal dialog is shown.
            using (NacitaciOkno.Zobrazit(this, objednavka == null
                ? "Připravuji novou vydanou objednávku…"
                : "Načítám vydanou objednávku…"))
            {
                editor = new VydanaObjednavkaEditOkno(objednavka) { Owner = this };
            }
            if (editor.ShowDialog() != true)
                return;

            using var db = new UcetniDatabaze();
            db.Inicializovat();
            upravena = editor.Objednavka;

            // These checks use the year chosen in the editor. For an existing order, the original
            // year is checked again below, so an order cannot be moved into or out of a locked
            // year.
            var rok = AgendaSluzba.NacistAgenduProRok(db, upravena.UcetniRok);
            if (rok == null)
            {
                MessageBox.Show($"Účetní rok {upravena.UcetniRok} ještě není založen.",
                    "Účetní rok není založen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (AgendaSluzba.JeRokUzamceny(db, upravena.UcetniRok))
            {
                MessageBox.Show(
                    "Objednávky z uzamčeného účetního roku nelze vytvořit ani upravit.",
                    "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (upravena.Id == 0)
            {
                // Only new orders get a number from the year's number series. The variable symbol
                // is that number's digits alone, e.g. "VO-0015" gives "0015".
                upravena.CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, "VydanaObjednavka", upravena.UcetniRok);
                upravena.VariabilniSymbol = new string(upravena.CisloDokladu.Where(char.IsDigit).ToArray());
                db.VydaneObjednavky.Add(upravena);
            }
            else
            {
                // The stored order is loaded with tracking and items so that its fields and item
                // rows can be replaced in this context.
                var existujici = db.VydaneObjednavky
                    .Include(o => o.Polozky)
                    .FirstOrDefault(o => o.Id == upravena.Id);
                if (existujici == null)
                {
                    MessageBox.Show("Objednávka již v databázi neexistuje.",
                        "Uložení objednávky", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The refresh is started without awaiting it, so the method returns while the
                    // list reloads.
                    _ = NacistObjednavkyAsync();
                    return;
                }
                if (AgendaSluzba.JeRokUzamceny(db, existujici.UcetniRok))
                {
                    MessageBox.Show(
                        "Objednávku z uzamčeného účetního roku nelze upravit.",
                        "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Header fields are copied one by one; CisloDokladu is not among them, so an
                // edited order keeps its number.
                existujici.UcetniRok = upravena.UcetniRok;
                existujici.VariabilniSymbol = upravena.VariabilniSymbol;
                existujici.DatumVystaveni = upravena.DatumVystaveni;
                existujici.DatumDodani = upravena.DatumDodani;
                existujici.Stav = upravena.Stav;
                existujici.KontaktId = upravena.KontaktId;
                existujici.DodavatelNazev = upravena.DodavatelNazev;
                existujici.DodavatelIco = upravena.DodavatelIco;
                existujici.DodavatelDic = upravena.DodavatelDic;
                existujici.DodavatelUlice = upravena.DodavatelUlice;
                existujici.DodavatelMesto = upravena.DodavatelMesto;
                existujici.DodavatelPsc = upravena.DodavatelPsc;
                existujici.Poznamka = upravena.Poznamka;
                existujici.CelkemBezDph = upravena.CelkemBezDph;
                existujici.CelkemDph = upravena.CelkemDph;
                existujici.CelkemSDph = upravena.CelkemSDph;
                // Old item rows are removed and replaced by new item entities without Ids, so each
                // edit rewrites every item row, keeping the editor's order and values.
                db.PolozkyVydaneObjednavky.RemoveRange(existujici.Polozky);
                existujici.Polozky = upravena.Polozky.Select(p => new PolozkaVydaneObjednavky
                {
                    Poradi = p.Poradi,
                    Popis = p.Popis,
                    Mnozstvi = p.Mnozstvi,
                    Jednotka = p.Jednotka,
                    CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                    SazbaDph = p.SazbaDph,
                    CelkemBezDph = p.CelkemBezDph,
                    CastkaDph = p.CastkaDph,
                    CelkemSDph = p.CelkemSDph
                }).ToList();
            }
            // One SaveChanges writes either the insert or the update together with the item
            // changes.
            db.SaveChanges();
            NacistObjednavky();
        }

        private void BtnPrijataFaktura_Click(object sender, RoutedEventArgs e)
        {
            if (!NabidkaObjednavek.JedinyVyber(TabulkaVydaneObjednavky, this))
                return;
            if (TabulkaVydaneObjednavky.SelectedItem is not VydanaObjednavka objednavka)
            {
                MessageBox.Show("Vyberte vydanou objednávku, ke které chcete zaevidovat fakturu dodavatele.",
                    "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var db = new UcetniDatabaze();
            db.Inicializovat();
            // Any invoice already linked by Id or number stops a second invoice from being created
            // for the order.
            if (MaNavaznouFakturu(db, objednavka))
            {
                MessageBox.Show($"K objednávce {objednavka.CisloDokladu} už existuje navázaná přijatá faktura.",
                    "Objednávka již vyřízena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var okno = PrijataFakturaEditOkno.VytvoritZVydaneObjednavky(objednavka);
            okno.Owner = this;
            // The list is reloaded only when the invoice dialog returns true, so the new link
            // shows in the grid.
            if (okno.ShowDialog() == true)
                NacistObjednavky();
        }

        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            if (!NabidkaObjednavek.JedinyVyber(TabulkaVydaneObjednavky, this))
                return;
            if (TabulkaVydaneObjednavky.SelectedItem is not VydanaObjednavka objednavka)
                return;

            using var db = new UcetniDatabaze();
            db.Inicializovat();
            // The year comes from the grid copy loaded earlier, not from a fresh read.
            if (AgendaSluzba.JeRokUzamceny(db, objednavka.UcetniRok))
            {
                MessageBox.Show(
                    "Objednávku z uzamčeného účetního roku nelze smazat.",
                    "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MaNavaznouFakturu(db, objednavka))
            {
                MessageBox.Show(
                    $"Vydanou objednávku {objednavka.CisloDokladu} nelze smazat, protože je navázána na přijatou fakturu. Nejprve odstraňte nebo odpojte navazující fakturu.",
                    "Objednávka je propojena", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var odpoved = MessageBox.Show($"Opravdu chcete smazat vydanou objednávku {objednavka.CisloDokladu}?",
                "Potvrzení smazání", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (odpoved != MessageBoxResult.Yes) return;

            // If another action already removed the order, nothing is deleted, but the list is
            // still reloaded.
            var f = db.VydaneObjednavky.Find(objednavka.Id);
            if (f != null)
            {
                db.VydaneObjednavky.Remove(f);
                try
                {
                    db.SaveChanges();
                }
                catch (DbUpdateException ex)
                {
                    MessageBox.Show(
                        "Objednávku nelze smazat, protože je navázána na fakturu.\n" + ex.GetBaseException().Message,
                        "Objednávka je propojena", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            NacistObjednavky();
        }

        /// <summary>
        /// Stricter than the matching at load time: here a number match counts even when the
        /// invoice is linked by Id to another order. An order can therefore show an empty invoice
        /// cell yet still be refused for deletion or invoicing.
        /// </summary>
        private static bool MaNavaznouFakturu(UcetniDatabaze db, VydanaObjednavka objednavka)
        {
            return db.PrijateFaktury.Any(f =>
                f.VydanaObjednavkaId == objednavka.Id ||
                f.CisloObjednavky == objednavka.CisloDokladu);
        }

        private void OtevritPodrobnosti()
        {
            if (TabulkaVydaneObjednavky.SelectedItem is not VydanaObjednavka objednavka) return;
            try
            {
                // Opens the detail window by Id, so the record is read again by that window; any
                // failure while it loads is shown instead of propagating.
                var okno = new PodrobnostiDokladuOkno(DruhPodrobnosti.VydanaObjednavka, objednavka.Id) { Owner = this };
                okno.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Podrobnosti objednávky se nepodařilo načíst:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e)
        {
            FiltrovatTabulku();
        }

        private void TabulkaVydaneObjednavky_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reacts only when the double-click lands inside a row, so clicks on headers or on
            // empty space below the rows do nothing.
            if (ItemsControl.ContainerFromElement(sender as DataGrid, e.OriginalSource as DependencyObject) is DataGridRow)
                BtnUpravit_Click(sender, e);
        }

        private void TabulkaVydaneObjednavky_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in PreviewKeyDown and marked handled, so the grid's own Enter and Delete
            // handling does not also run. Delete deletes; Enter edits.
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                BtnSmazat_Click(sender, e);
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BtnUpravit_Click(sender, e);
            }
        }
    }
}
