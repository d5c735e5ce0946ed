/*
 * Shows received orders in a read-only grid that is filtered in memory, and routes the toolbar,
 * keys, double-click and context actions to editing, invoicing, detail and delete operations. Each
 * operation opens its own short-lived UcetniDatabaze and calls Inicializovat(false) before
 * querying. Loading fills _vsechnyObjednavky with every order and the number of its linked issued
 * invoice, and FiltrovatTabulku then builds the visible rows from that list. UlozitObjednavku is
 * handed to the editor as its save callback: it checks the accounting year, the number series and
 * number uniqueness, then writes inside a transaction. A successful edit, invoice, delete or clear
 * reloads the list from the database.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Účetní.OvladaciPrvky;
using KlavesaInput = System.Windows.Input.Key;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PrijateObjednavkyOkno : Window
    {
        /// <summary>
        /// Unfiltered cache of every order from the last load, newest Id first. Search filters this
        /// list without touching the database.
        /// </summary>
        private List<PrijataObjednavka> _vsechnyObjednavky = new();

        public PrijateObjednavkyOkno()
        {
            InitializeComponent();
            // Registers the grid's order actions. The invoice and delete handlers are reused by
            // passing this window and empty event args, because they read only the grid selection
            // and ignore the args.
            NabidkaObjednavek.Pripojit(
                TabulkaPrijateObjednavky, this,
                OtevritPodrobnosti,
                () => UpravitVybranou(),
                () => BtnVystavitFakturu_Click(this, new RoutedEventArgs()),
                () => BtnSmazat_Click(this, new RoutedEventArgs()),
                nazev: "objednávku");

            // The clear-all button and its separator show only in developer mode. Otherwise they
            // are collapsed, so they take no toolbar space.
            var jeVyvojar = NastaveniProgramu.JeVyvojar;
            SepVyvojar.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;
            BtnVymazatVse.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;

            // The first load starts once the window has loaded, not in the constructor. The
            // handler awaits it, so the grid fills when the task finishes.
            Loaded += async (_, _) => await NacistObjednavkyAsync();
        }
        
        /// <summary>
        /// Loads all orders with their items and sets each order's CisloNavazujiciFaktury. The
        /// database work runs in the delegate given to NacitaciOkno.NacistAsync, and the context is
        /// created inside that delegate, so it lives only for that work.
        /// </summary>
        private async Task NacistObjednavkyAsync()
        {
            // Načtení i navázající faktury probíhá na pozadí s indikací načítání.
            _vsechnyObjednavky = await NacitaciOkno.NacistAsync(this, "Načítám přijaté objednávky…", () =>
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);

                var objednavky = db.PrijateObjednavky
                    .Include(o => o.Polozky)
                    .OrderByDescending(o => o.Id)
                    .ToList();

                // Template invoices are skipped. Only three columns are projected, which keeps the
                // invoice list small, because the matching happens in memory.
                var faktury = db.VydaneFaktury
                    .Where(f => !f.JeVzor)
                    .Select(f => new { f.PrijataObjednavkaId, f.CisloObjednavky, f.CisloDokladu })
                    .ToList();

                // Example: an order with Id 7 and number OBJ-7 gets the first invoice whose
                // PrijataObjednavkaId is 7, or an invoice with no ID link and CisloObjednavky
                // OBJ-7. An invoice linked to Id 9 with the same text number does not match. If
                // several invoices match, the first in the loaded list wins. With no match the
                // value is null and the Faktura column stays blank.
                foreach (var objednavka in objednavky)
                {
                    // Prefer vazba ID. Dohledání podle textového čísla je jen zpětná kompatibilita.
                    objednavka.CisloNavazujiciFaktury = faktury.FirstOrDefault(f =>
                        f.PrijataObjednavkaId == objednavka.Id ||
                        (f.PrijataObjednavkaId == null && f.CisloObjednavky == objednavka.CisloDokladu))?.CisloDokladu;
                }
                return objednavky;
            });

            // The continuation after the await runs back on the UI thread, so the grid and status
            // text can be updated here.
            FiltrovatTabulku();
        }


        /// <summary>
        /// Does the same load as NacistObjednavkyAsync, but synchronously on the calling thread and
        /// without the loading indicator. It is used after invoicing, deleting and clearing.
        /// </summary>
        private void NacistObjednavky()
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);

            _vsechnyObjednavky = db.PrijateObjednavky
                .Include(o => o.Polozky)
                .OrderByDescending(o => o.Id)
                .ToList();

            var faktury = db.VydaneFaktury
                .Where(f => !f.JeVzor)
                .Select(f => new { f.PrijataObjednavkaId, f.CisloObjednavky, f.CisloDokladu })
                .ToList();

            foreach (var objednavka in _vsechnyObjednavky)
            {
                // Prefer vazba ID. Dohledání podle textového čísla je jen zpětná kompatibilita.
                objednavka.CisloNavazujiciFaktury = faktury.FirstOrDefault(f =>
                    f.PrijataObjednavkaId == objednavka.Id ||
                    (f.PrijataObjednavkaId == null && f.CisloObjednavky == objednavka.CisloDokladu))?.CisloDokladu;
            }

            FiltrovatTabulku();
        }

        /// <summary>
        /// Rebuilds the visible rows from the cache on every search keystroke and after each load.
        /// </summary>
        private void FiltrovatTabulku()
        {
            // The text is trimmed, so a search of only spaces shows every order.
            string text = TxtHledat.Text.Trim();
            // Matching is a case-insensitive substring search over the number, the customer's
            // number, the customer name, the variable symbol and the note. Only the customer's
            // number and the note are null-checked. Example: "obj-1" matches both OBJ-12 and
            // OBJ-1/5. Empty text reuses the cache list itself rather than a copy.
            var filtrovane = string.IsNullOrEmpty(text)
                ? _vsechnyObjednavky
                : _vsechnyObjednavky.Where(o =>
                    o.CisloDokladu.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    (o.CisloObjednavkyZakaznika != null && o.CisloObjednavkyZakaznika.Contains(text, StringComparison.OrdinalIgnoreCase)) ||
                    o.OdberatelNazev.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    o.VariabilniSymbol.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    (o.Poznamka != null && o.Poznamka.Contains(text, StringComparison.OrdinalIgnoreCase))).ToList();

            TabulkaPrijateObjednavky.ItemsSource = filtrovane;
            // Shows the visible count against the cached total, e.g. 3 of 120 while a search is
            // active.
            TxtStav.Text = $"Zobrazeno přijatých objednávek: {filtrovane.Count} (celkem v databázi: {_vsechnyObjednavky.Count})";
        }

        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            OtevritEditor(null);
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            UpravitVybranou();
        }

        /// <summary>
        /// Shared by the Upravit button, double-click, Enter and the context action. JedinyVyber
        /// checks the selection before the editor opens.
        /// </summary>
        private void UpravitVybranou()
        {
            if (!NabidkaObjednavek.JedinyVyber(TabulkaPrijateObjednavky, this))
            {
                return;
            }

            if (TabulkaPrijateObjednavky.SelectedItem is PrijataObjednavka objednavka)
            {
                OtevritEditor(objednavka);
            }
        }

        /// <summary>
        /// Null opens the editor for a new order. The using scope ends before ShowDialog, so the
        /// loading indicator covers only the editor's construction. A true dialog result starts an
        /// asynchronous reload whose task is discarded.
        /// </summary>
        private void OtevritEditor(PrijataObjednavka? objednavka)
        {
            PrijataObjednavkaEditOkno editor;
            using (NacitaciOkno.Zobrazit(this, objednavka == null
                ? "Připravuji novou přijatou objednávku…"
                : "Načítám přijatou objednávku…"))
            {
                editor = new PrijataObjednavkaEditOkno(objednavka, UlozitObjednavku)
                {
                    Owner = this
                };
            }

            if (editor.ShowDialog() == true)
            {
                _ = NacistObjednavkyAsync();
            }
        }

        /// <summary>
        /// Save callback for the editor: it validates the order, then writes it in one transaction.
        /// It returns false after showing a warning, and true only after commit. When rucniCislo is
        /// true, the editor supplies the number instead of the series.
        /// </summary>
        private bool UlozitObjednavku(PrijataObjednavka upravena, bool rucniCislo)
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);

            // Nejde zakládat/měnit doklady v účetním roce, u kterého není vytvořena účetní agenda.
            if (AgendaSluzba.NacistAgenduProRok(db, upravena.UcetniRok) == null)
            {
                MessageBox.Show($"Účetní rok {upravena.UcetniRok} ještě není založen.",
                    "Účetní rok není založen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Uzavřený rok nepřijímá doklady a jeho doplňky nelze upravovat.
            if (AgendaSluzba.JeRokUzamceny(db, upravena.UcetniRok))
            {
                MessageBox.Show("Objednávky z uzamčeného účetního roku nelze vytvořit ani upravit.",
                    "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Only new orders with automatic numbering need a series. The default series for the
            // year are ensured first, then an active PrijataObjednavka series must exist for that
            // year.
            if (upravena.Id == 0 && !rucniCislo)
            {
                CiselneRadySluzba.ZajistitVychoziRady(db, upravena.UcetniRok);
                var radaKontrola = db.CiselneRady.Any(r => r.UcetniRok == upravena.UcetniRok && r.Agenda == "PrijataObjednavka" && r.Aktivni);
                if (!radaKontrola)
                {
                    MessageBox.Show("Pro přijaté objednávky není v tomto roce aktivní číselná řada.", "Chybí číselná řada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            // Number allocation, the later checks and the write share this transaction. Returning
            // before Commit disposes it uncommitted, which rolls it back.
            using var transaction = db.Database.BeginTransaction();

            if (upravena.Id == 0 && !rucniCislo)
            {
                upravena.CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, "PrijataObjednavka", upravena.UcetniRok);
            }

            // Catches numbers entered by hand that are empty or whitespace.
            if (string.IsNullOrWhiteSpace(upravena.CisloDokladu))
            {
                MessageBox.Show("Vyplňte interní číslo objednávky.", "Neúplná objednávka", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Excluding the order's own Id lets an edited order keep its number. The check covers
            // orders from every year.
            var existujeStejneCislo = db.PrijateObjednavky.Any(o => o.Id != upravena.Id && o.CisloDokladu == upravena.CisloDokladu);
            if (existujeStejneCislo)
            {
                MessageBox.Show($"Interní číslo {upravena.CisloDokladu} již používá jiná přijatá objednávka. Zvolte jiné číslo nebo upravte číselnou řadu.",
                    "Duplicitní číslo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The variable symbol is rebuilt from the digits of the number on every save, e.g.
            // OBJ-15/7 becomes 157. A number without digits gives an empty symbol.
            upravena.VariabilniSymbol = new string(upravena.CisloDokladu.Where(char.IsDigit).ToArray());

            if (upravena.Id == 0)
            {
                // Editor pracuje s detached entitou. Tu nenavazujeme po ukončení jiného
                // trackovaného kontextu, aby se nereferenciovaly entity s duplicitním Id.
                db.PrijateObjednavky.Add(upravena);
            }
            else
            {
                // Editing loads the stored entity with its items and copies fields onto it, rather
                // than attaching the editor's instance.
                var ulozena = db.PrijateObjednavky
                    .Include(o => o.Polozky)
                    .FirstOrDefault(o => o.Id == upravena.Id);

                if (ulozena == null)
                {
                    MessageBox.Show("Objednávka již v databázi neexistuje.", "Uložení objednávky",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // The stored year is checked as well, so changing UcetniRok cannot move an order
                // out of a locked year.
                if (AgendaSluzba.JeRokUzamceny(db, ulozena.UcetniRok))
                {
                    MessageBox.Show("Objednávku z uzamčeného účetního roku nelze upravit.",
                        "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Změna čísla dokladu je povolena jen tehdy, když na původní číslo neodkazuje vydaná faktura.
                var cisloZmeneno = ulozena.CisloDokladu != upravena.CisloDokladu;
                // Only invoices that reference the old number as text block the change, and the
                // query runs only when the number actually changed.
                var maNavaznouFakturu = cisloZmeneno && db.VydaneFaktury.Any(f => !f.JeVzor &&
                    f.CisloObjednavky == ulozena.CisloDokladu);
                if (maNavaznouFakturu)
                {
                    MessageBox.Show("Interní číslo nelze změnit, protože na něj odkazuje vydaná faktura. Změna by mohla narušit existující vazby.",
                        "Objednávka je propojena", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Every editable header field is copied onto the stored entity; its Id stays as
                // stored.
                ulozena.UcetniRok = upravena.UcetniRok;
                ulozena.CisloDokladu = upravena.CisloDokladu;
                ulozena.CisloObjednavkyZakaznika = upravena.CisloObjednavkyZakaznika;
                ulozena.VariabilniSymbol = upravena.VariabilniSymbol;
                ulozena.DatumVystaveni = upravena.DatumVystaveni;
                ulozena.DatumDodani = upravena.DatumDodani;
                ulozena.Stav = upravena.Stav;
                ulozena.KontaktId = upravena.KontaktId;
                ulozena.OdberatelNazev = upravena.OdberatelNazev;
                ulozena.OdberatelIco = upravena.OdberatelIco;
                ulozena.OdberatelDic = upravena.OdberatelDic;
                ulozena.OdberatelUlice = upravena.OdberatelUlice;
                ulozena.OdberatelMesto = upravena.OdberatelMesto;
                ulozena.OdberatelPsc = upravena.OdberatelPsc;
                ulozena.Poznamka = upravena.Poznamka;
                ulozena.CelkemBezDph = upravena.CelkemBezDph;
                ulozena.CelkemDph = upravena.CelkemDph;
                ulozena.CelkemSDph = upravena.CelkemSDph;

                // Items are replaced wholesale: old rows are deleted, and new ones are built
                // without an Id so they are inserted as new rows. The editor's own item instances
                // stay untracked.
                db.PolozkyPrijateObjednavky.RemoveRange(ulozena.Polozky);
                ulozena.Polozky = upravena.Polozky.Select(p => new PolozkaPrijateObjednavky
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

            db.SaveChanges();
            transaction.Commit();

            return true;
        }

        /// <summary>
        /// Blocks a second invoice for the same order, then opens the invoice editor prefilled from
        /// the order. Unlike loading, an invoice matches here by ID or by text number, even when it
        /// has an ID link.
        /// </summary>
        private void BtnVystavitFakturu_Click(object sender, RoutedEventArgs e)
        {
            if (!NabidkaObjednavek.JedinyVyber(TabulkaPrijateObjednavky, this))
            {
                return;
            }

            if (!(TabulkaPrijateObjednavky.SelectedItem is PrijataObjednavka objednavka))
            {
                MessageBox.Show("Vyberte objednávku, ze které chcete vystavit fakturu.", "Upozornění",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var db = new UcetniDatabaze();
            db.Inicializovat(false);

            var existujeFaktura = db.VydaneFaktury.Any(f => !f.JeVzor &&
                (f.PrijataObjednavkaId == objednavka.Id || f.CisloObjednavky == objednavka.CisloDokladu));
            if (existujeFaktura)
            {
                MessageBox.Show($"K objednávce {objednavka.CisloDokladu} už existuje navázaná vydaná faktura.",
                    "Objednávka již vyfakturována", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var okno = FakturaEditOkno.VytvoritZPrijateObjednavky(objednavka);
            okno.Owner = this;
            // A confirmed invoice triggers a synchronous reload, so the Faktura column shows the
            // new invoice number.
            if (okno.ShowDialog() == true)
            {
                NacistObjednavky();
            }
        }

        /// <summary>
        /// Steps run in order: selection, locked year, linked invoice, confirmation, then delete.
        /// Each failed step returns, with a message or silently.
        /// </summary>
        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            if (!NabidkaObjednavek.JedinyVyber(TabulkaPrijateObjednavky, this))
            {
                return;
            }

            if (TabulkaPrijateObjednavky.SelectedItem is not PrijataObjednavka vybrana)
            {
                return;
            }

            using var db = new UcetniDatabaze();
            db.Inicializovat(false);

            // Uses the year from the grid's cached copy, not from a freshly loaded row.
            if (AgendaSluzba.JeRokUzamceny(db, vybrana.UcetniRok))
            {
                MessageBox.Show("Objednávku z uzamčeného účetního roku nelze smazat.",
                    "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MaNavaznouFakturu(db, vybrana))
            {
                MessageBox.Show($"Přijatou objednávku {vybrana.CisloDokladu} nelze smazat, protože je navázána na vydanou fakturu. Nejprve odstraňte nebo odpojte navazující fakturu.",
                    "Objednávka je propojena", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var potvrzeni = MessageBox.Show(
                $"Opravdu chcete smazat přijatou objednávku {vybrana.CisloDokladu}?",
                "Potvrzení smazání",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (potvrzeni != MessageBoxResult.Yes) return;

            // Re-fetches the order by Id. If it no longer exists, nothing is deleted and the list
            // simply reloads.
            var objednavka = db.PrijateObjednavky.Find(vybrana.Id);
            if (objednavka != null)
            {
                db.PrijateObjednavky.Remove(objednavka);
                try
                {
                    db.SaveChanges();
                }
                catch (DbUpdateException ex)
                {
                    // A database error on delete is reported as an invoice link, with the
                    // underlying message appended.
                    MessageBox.Show($"Objednávku nelze smazat, protože je navázána na fakturu.\n{ex.GetBaseException().Message}",
                        "Objednávka je propojena", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            NacistObjednavky();
        }

        /// <summary>
        /// True when any non-template invoice points at the order by Id or by its number text.
        /// </summary>
        private static bool MaNavaznouFakturu(UcetniDatabaze db, PrijataObjednavka objednavka) => db.VydaneFaktury.Any(f =>
            !f.JeVzor && (f.PrijataObjednavkaId == objednavka.Id || f.CisloObjednavky == objednavka.CisloDokladu));

        /// <summary>
        /// Developer-only clear of all orders and their items after one confirmation. Any invoice
        /// link cancels the whole clear before anything is removed.
        /// </summary>
        private void BtnVymazatVse_Click(object sender, RoutedEventArgs e)
        {
            var akce = MessageBox.Show(
                "Opravdu chcete VYPRAZDNIT tabulku přijatých objednávek?\nTato akce nevratně smaže všechny objednávky i jejich položky v databázi!",
                "⚠️ Vývojářské čištění dat",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (akce == MessageBoxResult.Yes)
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                var vsechno = db.PrijateObjednavky.ToList();
                // Runs one invoice query per order.
                var existujeVazba = vsechno.Any(o => MaNavaznouFakturu(db, o));
                if (existujeVazba)
                {
                    MessageBox.Show("Nelze vyčistit objednávky, protože alespoň jedna je navázána na vydanou fakturu.",
                        "Objednávky jsou propojené", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Every item row is removed, not only items of the loaded orders, together with
                // the orders, and both are saved in one SaveChanges.
                db.PolozkyPrijateObjednavky.RemoveRange(db.PolozkyPrijateObjednavky);
                db.PrijateObjednavky.RemoveRange(vsechno);

                db.SaveChanges();
                NacistObjednavky();
            }
        }

        /// <summary>
        /// Opens the detail window for the selected order. Errors while building or showing it are
        /// reported in a message instead of propagating.
        /// </summary>
        private void OtevritPodrobnosti()
        {
            if (TabulkaPrijateObjednavky.SelectedItem is not PrijataObjednavka vybrana) return;
            try
            {
                var okno = new PodrobnostiDokladuOkno(DruhPodrobnosti.PrijataObjednavka, vybrana.Id) { Owner = this };
                okno.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Podrobnosti objednávky se nepodařilo načíst:\n" + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e)
        {
            FiltrovatTabulku();
        }

        private void TabulkaPrijateObjednavky_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Edits only when the click lands inside a row. Clicks on headers, scrollbars or empty
            // grid space find no DataGridRow and are ignored.
            if (ItemsControl.ContainerFromElement((DataGrid)sender, e.OriginalSource as DependencyObject) is DataGridRow)
            {
                UpravitVybranou();
            }
        }

        private void TabulkaPrijateObjednavky_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled is set before acting so the grid does not also process Delete or Enter. For
            // Enter, this keeps the selection from moving to the next row before editing.
            if (e.Key == KlavesaInput.Delete)
            {
                e.Handled = true;
                BtnSmazat_Click(sender, e);
            }
            else if (e.Key == KlavesaInput.Enter)
            {
                e.Handled = true;
                UpravitVybranou();
            }
        }
    }
}
