/*
 * Shows bank transactions in a grid and runs the actions on them. NacistDokladyAsync reads all
 * rows into _vsechnyDoklady, and FiltrovatTabulku narrows that list in memory by search text and
 * by the year and quick filters in _filtry, so typing never queries the database. Each write
 * action opens its own short-lived database context, mostly inside a transaction, leaves the
 * pairing, deletion, booking or transfer to a service, then restarts the load. Edits are refused
 * for cash-desk transfers, split-off overpayments and paired rows, and overpayments cannot be
 * deleted or unpaired on their own. The context menu is rebuilt at each opening from the selection
 * and the cell remembered on right-click.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Microsoft.Win32;
using Účetní.Modely;
using Účetní.Sluzby;
using System.Collections.Generic;

namespace Účetní.Okna
{
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Účetní.OvladaciPrvky;

    public partial class BankovniDokladyOkno : Window
    {
        // Celý seznam bankovních dokladů načtený z databáze – slouží jako zdroj pro filtrování (hledání i filtry dle roku).
        private List<Účetní.Modely.BankovniDoklad> _vsechnyDoklady = new();
        /// <summary>
        /// Set right after InitializeComponent in the constructor; FiltrovatTabulku tests it for
        /// null, so a call before that point does nothing instead of failing.
        /// </summary>
        private FiltryDokladu<Účetní.Modely.BankovniDoklad> _filtry = null!;

        // Kliknutá buňka, kterou si záznam bere po celou dobu života kontextového menu. Při dalším pravém
        // kliknutí na tabulku se přepíše (nebo vyčistí, pokud buňka neexistuje, např. klik na hlavičku).
        private string? _kliknutaBunkaText;
        /// <summary>
        /// Header text of the clicked cell's column, used only to label the copy item; when it is
        /// blank the item falls back to the generic label.
        /// </summary>
        private string? _kliknutaBunkaSloupec;

        public BankovniDokladyOkno()
        {
            // InitializeComponent must run first, because the filter object, the layout manager
            // and the visibility switches below all use named elements it creates.
            InitializeComponent();

            // Filtrování se řeší čistě v paměti okna nad `_vsechnyDoklady` (filtryVLinqDotazu je false),
            // hledací pole ani rychlé filtry nezasahují do načítání z databáze.
            _filtry = new FiltryDokladu<Účetní.Modely.BankovniDoklad>(
                roky: OuskaRoku,
                filtry: RychleFiltry,
                rok: d => d.UcetniRok,
                definice: FiltryPohybu.Banka(),
                zmeneno: FiltrovatTabulku);

            // Restores the saved column layout under the key "BankovniDoklady"; the Closing
            // handler saves under the same key, so the two must change together.
            SpravceRozlozeniDataGridu.NacistAUplatnit(TabulkaBankovniDoklady, "BankovniDoklady");

            // If saving the layout throws, the error is shown and e.Cancel keeps the window open,
            // so the user sees the failure while the window is still there.
            this.Closing += (_, e) =>
            {
                try
                {
                    SpravceRozlozeniDataGridu.Ulozit(TabulkaBankovniDoklady, "BankovniDoklady");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        "Rozložení tabulky bankovních dokladů se nepodařilo uložit:\n" + ex.Message,
                        "Chyba ukládání rozložení",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    e.Cancel = true;
                }
            };

            // Both events are static, so they keep a reference to this window until the Closed
            // handler below detaches the same two methods; any subscription added here needs its
            // removal there.
            NastaveniProgramu.PracovniDatumZmeneno += AktualizovatZustatek;
            NastaveniProgramu.ZobrazeniTabulekZmeneno += UplatnitSirkySloupcuZobrazeni;
            // Applies the current display settings now instead of waiting for the first change
            // notification.
            UplatnitSirkySloupcuZobrazeni();
            this.Closed += (_, _) =>
            {
                NastaveniProgramu.PracovniDatumZmeneno -= AktualizovatZustatek;
                NastaveniProgramu.ZobrazeniTabulekZmeneno -= UplatnitSirkySloupcuZobrazeni;
            };

            bool jeVyvojar = NastaveniProgramu.JeVyvojar;
            // The separator and the bulk-erase button are shown only when the developer flag is
            // set.
            SepVyvojar.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;
            BtnVymazatVse.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;

            // The initial read runs on Loaded, not in the constructor; the async lambda awaits it,
            // so the grid fills once the data arrives.
            Loaded += async (_, _) => await NacistDokladyAsync();
        }

        private void UplatnitSirkySloupcuZobrazeni()
        {
            // When called from a thread other than the UI thread, the method re-posts itself
            // through the dispatcher and returns; column widths are set only on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UplatnitSirkySloupcuZobrazeni));
                return;
            }

            // The direction column gets isMaxWidth when JeSmerVTextu is false; the three status
            // columns (V deníku, Rozdíl, Stav) all follow ZobrazovatStavoveIkony.
            bool smerVTextu = !NastaveniProgramu.JeSmerVTextu;
            bool stavoveIkony = NastaveniProgramu.ZobrazovatStavoveIkony;

            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColSmer, 46, 78, smerVTextu);
            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColVDeniku, 46, 82, stavoveIkony);
            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColRozdil, 46, 105, stavoveIkony);
            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColStav, 48, 105, stavoveIkony);
        }

        // Doplní všem načteným dokladům číslo spárované faktury (vydané, jinak přijaté) dvěma projekcemi
        // (Id → číslo) místo samostatného dotazu na každý doklad.
        private static void DoplnitCislaSparovanychFaktur(
            Účetní.Databaze.UcetniDatabaze db,
            List<Účetní.Modely.BankovniDoklad> doklady)
        {
            // Both maps cover every invoice, not only the referenced ones, so the cost is two
            // queries whatever the number of bank rows.
            var vydane = db.VydaneFaktury.AsNoTracking().Select(f => new { f.Id, f.CisloDokladu }).ToDictionary(f => f.Id, f => f.CisloDokladu);
            var prijate = db.PrijateFaktury.AsNoTracking().Select(f => new { f.Id, f.CisloDokladu }).ToDictionary(f => f.Id, f => f.CisloDokladu);

            foreach (var b in doklady)
            {
                // An issued invoice wins when both ids are set. Because the lookup is part of the
                // condition, an issued id with no matching invoice falls through to the received
                // one: VydanaFakturaId 5 missing and PrijataFakturaId 7 present gives the number
                // of received invoice 7. With neither found the property is left as it was.
                if (b.VydanaFakturaId.HasValue && vydane.TryGetValue(b.VydanaFakturaId.Value, out var cv))
                {
                    b.CisloSparovaneFaktury = cv;
                }
                else if (b.PrijataFakturaId.HasValue && prijate.TryGetValue(b.PrijataFakturaId.Value, out var cp))
                {
                    b.CisloSparovaneFaktury = cp;
                }
            }
        }

        private async Task NacistDokladyAsync()
        {
            // All database work happens inside the delegate with one context; the window fields
            // and status texts are set only after the await, from the returned tuple.
            var stav = await NacitaciOkno.NacistAsync(this, "Načítám bankovní doklady…", () =>
            {
                using var db = new Účetní.Databaze.UcetniDatabaze();
                db.Inicializovat();
                // AsNoTracking, since these rows are only displayed; the edit, delete and pairing
                // handlers look a document up again by Id in their own context.
                var doklady = db.BankovniDoklady.AsNoTracking().ToList();
                // Receives only the diary entries that point at a bank document, together with the
                // agenda settings, and works on the same list that is then sorted and displayed.
                PorovnaniBankovnichZustatkuSluzba.Vypocitat(
                    doklady,
                    db.NastaveniAgendy.AsNoTracking().ToList(),
                    db.PenezniDenikZaznamy.AsNoTracking().Where(z => z.BankovniDokladId != null).ToList());
                DoplnitCislaSparovanychFaktur(db, doklady);
                // Newest first by calendar day, ignoring the time of day; within one day a higher
                // PoradiVeDni comes first and Id breaks the remaining ties, so the order stays
                // stable between reloads. Example: two rows on the same day with PoradiVeDni 2 and
                // 1 show 2 above 1.
                doklady = doklady
                    .OrderByDescending(b => b.DatumUhrady.Date)
                    .ThenByDescending(b => b.PoradiVeDni)
                    .ThenByDescending(b => b.Id)
                    .ToList();

                // The balances use the calendar year of the working date, while the filter tabs
                // below use the active accounting year; the two can differ.
                int rok = NastaveniProgramu.PracovniDatum.Year;
                // A year without an agenda shows an opening balance of 0.
                decimal pocatecniStav = AgendaSluzba.NacistAgenduProRok(db, rok)?.PocatecniStavBanka ?? 0m;
                decimal konecnyStav = AgendaSluzba.SpocitatKonecnyStavBanky(db, rok, NastaveniProgramu.PracovniDatum);
                return (doklady, pocatecniStav, konecnyStav);
            });

            _vsechnyDoklady = stav.doklady;
            // The filter gets the full list first, so its year tabs and quick filters reflect all
            // rows before the first filtering pass.
            _filtry.Nacist(_vsechnyDoklady, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();

            TxtPocatecniStav.Text = $"Počáteční stav: {stav.pocatecniStav:N2} Kč";
            TxtZustatek.Text = $"Zůstatek všech pohybů k {NastaveniProgramu.PracovniDatum:dd.MM.yyyy}: {stav.konecnyStav:N2} Kč";
        }

        /// <summary>
        /// Synchronous twin of NacistDokladyAsync with the same diary query, invoice-number fill
        /// and ordering, but with tracked reads and no loading window; it is passed as the refresh
        /// callback to NabidkaZauctovaniBanky.Naplnit.
        /// </summary>
        private void NacistDoklady()
        {
            using var db = new Účetní.Databaze.UcetniDatabaze();
            db.Inicializovat();

            _vsechnyDoklady = db.BankovniDoklady.ToList();

            PorovnaniBankovnichZustatkuSluzba.Vypocitat(
                _vsechnyDoklady,
                db.NastaveniAgendy.ToList(),
                db.PenezniDenikZaznamy.Where(z => z.BankovniDokladId != null).ToList());

            DoplnitCislaSparovanychFaktur(db, _vsechnyDoklady);

            _vsechnyDoklady = _vsechnyDoklady
                .OrderByDescending(b => b.DatumUhrady.Date)
                .ThenByDescending(b => b.PoradiVeDni)
                .ThenByDescending(b => b.Id)
                .ToList();

            _filtry.Nacist(_vsechnyDoklady, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();

            // Balances are refreshed in a separate context after the grid is filled.
            AktualizovatZustatek();
        }

        /// <summary>
        /// Also the handler for PracovniDatumZmeneno: it recomputes only the two balance texts for
        /// the new working date and leaves the grid rows as they are.
        /// </summary>
        private void AktualizovatZustatek()
        {
            using var db = new UcetniDatabaze();
            int rok = NastaveniProgramu.PracovniDatum.Year;
            var agenda = AgendaSluzba.NacistAgenduProRok(db, rok);
            decimal pocatecniStav = agenda?.PocatecniStavBanka ?? 0m;
            decimal konecnyStav = AgendaSluzba.SpocitatKonecnyStavBanky(db, rok, NastaveniProgramu.PracovniDatum);

            TxtPocatecniStav.Text = $"Počáteční stav: {pocatecniStav:N2} Kč";
            TxtZustatek.Text = $"Zůstatek všech pohybů k {NastaveniProgramu.PracovniDatum:dd.MM.yyyy}: {konecnyStav:N2} Kč";
        }

        /// <summary>
        /// The import service does the parsing, duplicate skipping and auto-pairing; this handler
        /// only reports its counters and restarts the load, without awaiting it, once the message
        /// box is closed.
        /// </summary>
        private void BtnImportXml_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "XML soubory (*.xml)|*.xml|Všechny soubory (*.*)|*.*",
                Title = "Vyberte XML soubor s bankovním výpisem"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var vysledek = ImportBankovniXmlSluzba.ImportovatXml(dialog.FileName);
                    // A blank recognised-format name falls back to the label "XML".
                    string format = string.IsNullOrWhiteSpace(vysledek.RozpoznanyFormat) ? "XML" : vysledek.RozpoznanyFormat;
                    MessageBox.Show($"Import bankovního výpisu ({format}) byl úspěšně dokončen.\n\n" +
                                    $"- Naimportováno nových pohybů: {vysledek.ImportovanoPohybu}\n" +
                                    $"- Automaticky spárováno s fakturami: {vysledek.SparovanoSFakturami}\n" +
                                    $"- Přeskočeno duplicit: {vysledek.PreskocenoDuplicit}\n" +
                                    $"- Doplněno zůstatků u starších dokladů: {vysledek.DoplnenoZustatku}\n" +
                                    $"- Nejednoznačných či konfliktních shod bez doplnění: {vysledek.NejednoznacnychShod}", "Výsledek importu", MessageBoxButton.OK, MessageBoxImage.Information);
                    _ = NacistDokladyAsync();
                }
                catch (Exception ex)
                {
                    // Zpracovat returning true means it has already handled the exception with its
                    // own dialog, so the generic error box is skipped.
                    if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                    MessageBox.Show("Chyba při zpracování XML souboru: " + ex.Message, "Chyba importu", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Same flow as the XML import but with the CSV service; unlike it, every exception goes
        /// straight to the generic error box.
        /// </summary>
        private void BtnImportCsob_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV soubory (*.csv)|*.csv|Všechny soubory (*.*)|*.*",
                Title = "Vyberte soubor s historií pohybů z ČSOB"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var vysledek = ImportCsobCsvSluzba.ImportovatCsv(dialog.FileName);
                    MessageBox.Show($"Import výpisu z ČSOB byl úspěšně dokončen.\n\n" +
                                    $"- Naimportováno nových pohybů: {vysledek.ImportovanoPohybu}\n" +
                                    $"- Automaticky spárováno s fakturami: {vysledek.SparovanoSFakturami}\n" +
                                    $"- Přeskočeno duplicit: {vysledek.PreskocenoDuplicit}\n" +
                                    $"- Doplněno zůstatků u starších dokladů: {vysledek.DoplnenoZustatku}\n" +
                                    $"- Nejednoznačných či konfliktních shod bez doplnění: {vysledek.NejednoznacnychShod}", "Výsledek importu", MessageBoxButton.OK, MessageBoxImage.Information);
                    _ = NacistDokladyAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Chyba při zpracování CSV souboru: " + ex.Message, "Chyba importu", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void FiltrovatTabulku()
        {
            if (_filtry == null || TxtHledat == null) return;
            // Trimmed once per call; an empty or whitespace-only search lets every row through.
            string hledany = TxtHledat.Text.Trim();

            // The predicate is lazy and runs when Vyfiltrovat enumerates it. Matching is a
            // case-insensitive substring test on document number, counterparty name, account,
            // variable symbol and message; null fields are skipped.
            var filtr = _vsechnyDoklady.Where(b =>
            {
                if (string.IsNullOrEmpty(hledany)) return true;

                if (b.CisloDokladu.Contains(hledany, StringComparison.OrdinalIgnoreCase)) return true;
                if (b.NazevProtiuctu != null && b.NazevProtiuctu.Contains(hledany, StringComparison.OrdinalIgnoreCase)) return true;
                if (b.Protiucet != null && b.Protiucet.Contains(hledany, StringComparison.OrdinalIgnoreCase)) return true;
                if (b.VariabilniSymbol != null && b.VariabilniSymbol.Contains(hledany, StringComparison.OrdinalIgnoreCase)) return true;
                if (b.ZpravaProPrijemce != null && b.ZpravaProPrijemce.Contains(hledany, StringComparison.OrdinalIgnoreCase)) return true;

                return false;
            });

            var doklady = _filtry.Vyfiltrovat(filtr);
            TabulkaBankovniDoklady.ItemsSource = doklady;

            // Counts and totals cover only the filtered rows. Any StavZarazeni other than exactly
            // "Zařazeno" counts as unassigned or mismatched, and income and expenses sum Castka by
            // the Smer text. Example: rows Příjem 1000, Příjem 500 and Výdaj 300 give income 1500
            // and expenses 300.
            TxtStav.Text = $"Zobrazeno: {doklady.Count} / {_vsechnyDoklady.Count} | Nezařazeno / nesoulad: {doklady.Count(d => d.StavZarazeni != "Zařazeno")} | Příjmy: {doklady.Where(d => d.Smer == "Příjem").Sum(d => d.Castka):N2} Kč | Výdaje: {doklady.Where(d => d.Smer == "Výdaj").Sum(d => d.Castka):N2} Kč";
        }

        private void BtnNovy_Click(object sender, RoutedEventArgs e)
        {
            // The dialog shows only a preview of the next number; the real number is allocated
            // inside the transaction of UlozitNovyDoklad, so it can differ if another document
            // took the previewed number meanwhile.
            int rok = NastaveniProgramu.PracovniDatum.Year;
            using var db = new UcetniDatabaze();
            db.Inicializovat();
            var novyDoklad = new BankovniDoklad
            {
                UcetniRok = rok,
                CisloDokladu = CiselneRadySluzba.NahledDalsihoCisla(db, "BankovniDoklad", rok),
                DatumUhrady = NastaveniProgramu.PracovniDatum,
            };
            BankovniDokladEditOkno okno;
            // The loading window covers only the construction of the edit window and is disposed
            // before ShowDialog.
            using (NacitaciOkno.Zobrazit(this, "Připravuji nový bankovní doklad…"))
                okno = new BankovniDokladEditOkno(novyDoklad, UlozitNovyDoklad) { Owner = this };

            if (okno.ShowDialog() == true)
            {
                _ = NacistDokladyAsync();
            }
        }

        /// <summary>
        /// Save callback for the new-document dialog; returns true only after the transaction
        /// commits. Every false return leaves the transaction uncommitted, and disposing it rolls
        /// back everything written through db, including the insert and any pairing.
        /// </summary>
        private bool UlozitNovyDoklad(BankovniDoklad novyDoklad, int? fakturaId, bool jeVydanaFaktura)
        {
            try
            {
                using var db = new Účetní.Databaze.UcetniDatabaze();
                using var transakce = db.Database.BeginTransaction();
                // Do nezaloženého nebo uzamčeného účetního roku se nový doklad uložit nesmí.
                if (AgendaSluzba.JeRokUzamceny(db, novyDoklad.UcetniRok)
                    || AgendaSluzba.NacistAgenduProRok(db, novyDoklad.UcetniRok) == null)
                    throw new InvalidOperationException("Účetní rok není založen nebo je uzamčen.");

                // Číslo dokladu se přidělí v téže transakci jako samotný zápis dokladu.
                novyDoklad.CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, "BankovniDoklad", novyDoklad.UcetniRok);
                // The first SaveChanges gives the new row a database Id, which the pairing and
                // diary steps below refer to.
                db.BankovniDoklady.Add(novyDoklad);
                db.SaveChanges();

                if (fakturaId.HasValue)
                {
                    // Declining the overpayment prompt or a refused pairing returns false; Id is
                    // reset to 0 so the object kept by the dialog no longer carries the Id of the
                    // rolled-back row.
                    if (!SparovatFakturu(db, novyDoklad, fakturaId.Value, jeVydanaFaktura))
                    {
                        novyDoklad.Id = 0;
                        return false;
                    }
                }
                else
                {
                    // Only the unpaired branch calls the diary sync here.
                    PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, novyDoklad);
                }

                // Second save for whatever pairing or diary sync changed, still inside the
                // transaction.
                db.SaveChanges();

                transakce.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // After a failure the Id and the invoice, predkontace and contact links are
                // cleared, so the dialog's object looks unsaved and unlinked for another attempt;
                // CisloDokladu keeps the allocated value.
                novyDoklad.Id = 0;
                novyDoklad.VydanaFakturaId = null;
                novyDoklad.PrijataFakturaId = null;
                novyDoklad.PredkontaceId = null;
                novyDoklad.KontaktId = null;
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return false;
                MessageBox.Show("Bankovní doklad se nepodařilo uložit:\n" + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            UpravitVybrany();
        }

        // Sdílená logika úpravy bankovního dokladu – volá se buď z tlačítka „Upravit“, nebo klávesou
        // Enter (viz TabulkaBankovniDoklady_PreviewKeyDown).
        private void UpravitVybrany()
        {
            // Three guards run in order on the grid copy: a cash-desk transfer, a split-off
            // overpayment and a paired row are each refused with their own message before the
            // document is reloaded for editing.
            var vybranyDoklad = VybratJedinyDoklad();
            if (vybranyDoklad == null) return;

            if (vybranyDoklad.PokladniDokladId.HasValue)
            {
                MessageBox.Show(this,
                    "Tento bankovní doklad je součástí převodu do pokladny. Datum, směr ani částku nelze samostatně měnit.",
                    "Doklad je převeden do pokladny",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            if (vybranyDoklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                // The source document's number is looked up only for the message; if it no longer
                // exists the text shows "ID" and the stored id.
                using var dbP = new Účetní.Databaze.UcetniDatabaze();
                var zdrojP = dbP.BankovniDoklady.Find(vybranyDoklad.ZdrojovyDokladPreplatkuId.Value);
                string cisloZdrojeP = zdrojP?.CisloDokladu ?? $"ID {vybranyDoklad.ZdrojovyDokladPreplatkuId.Value}";
                MessageBox.Show(this, ParovaniDokladuSluzba.SestavitTextOchranyPreplatku(cisloZdrojeP),
                    "Oddělený přeplatek", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Spárovaný doklad nelze upravovat, protože by se tím změnila úhrada faktury. Nejprve je třeba
            // zrušit párování, pak jej lze upravit jako nespárovaný.
            if (vybranyDoklad.VydanaFakturaId.HasValue || vybranyDoklad.PrijataFakturaId.HasValue)
            {
                MessageBox.Show("Spárovaný bankovní doklad nelze upravovat, protože by se tím změnila úhrada faktury. Nejprve zrušte párování.",
                    "Nelze upravit spárovaný doklad", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var db = new Účetní.Databaze.UcetniDatabaze();
                // The grid row is a detached snapshot, so the document is reloaded by Id into this
                // context; a row deleted meanwhile is reported and the list refreshed.
                var dokladKUprave = db.BankovniDoklady.Find(vybranyDoklad.Id);
                if (dokladKUprave == null)
                {
                    MessageBox.Show("Bankovní doklad už v databázi neexistuje.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                    _ = NacistDokladyAsync();
                    return;
                }

                BankovniDokladEditOkno okno;
                using (NacitaciOkno.Zobrazit(this, "Načítám bankovní doklad…"))
                    okno = new BankovniDokladEditOkno(dokladKUprave) { Owner = this };

                if (okno.ShowDialog() == true)
                {
                    // The instance passed to the dialog is tracked by db, so whatever was changed
                    // on it is written by the SaveChanges below together with the diary sync.
                    Účetní.Sluzby.PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, dokladKUprave);
                    db.SaveChanges();
                    _ = NacistDokladyAsync();
                }
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show("Bankovní doklad se nepodařilo upravit:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            // Also reached through the Delete key. The selected grid row is used only for its Id
            // and the confirmation text; all checks run on a fresh copy from this context.
            var vybranyDoklad = VybratJedinyDoklad();
            if (vybranyDoklad == null) return;

            using var db = new Účetní.Databaze.UcetniDatabaze();
            db.Inicializovat();

            var doklad = db.BankovniDoklady.Find(vybranyDoklad.Id);
            if (doklad == null) return;
            // Oddělený přeplatek nelze smazat samostatně – odstraní se jen společně s hlavním dokladem.
            if (doklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var zdroj = db.BankovniDoklady.Find(doklad.ZdrojovyDokladPreplatkuId.Value);
                string cisloZdrojeP = zdroj?.CisloDokladu ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}";
                MessageBox.Show(this, ParovaniDokladuSluzba.SestavitTextOchranyPreplatku(cisloZdrojeP),
                    "Nelze smazat přeplatek samostatně", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // U hlavního dokladu se navázaný přeplatek smaže společně s ním a uživatel je na to upozorněn.
            var navazanyPreplatek = ParovaniDokladuSluzba.NajitNavazanyPreplatekBanky(db, doklad.Id);

            // The confirmation grows with the consequences: a note when the row is paired with an
            // invoice and another when a linked overpayment will be removed with it.
            string zprava = $"Opravdu chcete smazat bankovní doklad {vybranyDoklad.CisloDokladu} ({vybranyDoklad.Castka:N2} Kč)?";
            if (doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue)
            {
                zprava += "\n\nDoklad je spárován s fakturou. Jeho částka bude odečtena od evidované úhrady faktury.";
            }
            if (navazanyPreplatek != null)
            {
                zprava += $"\n\nSoučasně bude odstraněn i navázaný doklad přeplatku {navazanyPreplatek.CisloDokladu} ({navazanyPreplatek.Castka:N2} Kč) včetně zápisu v peněžním deníku.";
            }

            if (MessageBox.Show(this, zprava, "Potvrzení smazání bankovního dokladu",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // The service reports a refusal through its tuple instead of an exception;
                    // returning then leaves the transaction uncommitted, so disposal rolls back
                    // anything it changed.
                    using var transakce = db.Database.BeginTransaction();
                    var (smazan, chyba) = ParovaniDokladuSluzba.SmazatBankovniDoklad(db, doklad);
                    if (!smazan)
                    {
                        MessageBox.Show(this, chyba ?? "Bankovní doklad nelze smazat.",
                            "Nelze smazat", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    db.SaveChanges();
                    transakce.Commit();
                    // The reload starts before the success box, so the grid refreshes behind it.
                    _ = NacistDokladyAsync();
                    MessageBox.Show(this, "Bankovní doklad byl smazán.", "Smazáno", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                    MessageBox.Show(this, "Bankovní doklad se nepodařilo smazat:\n" + ex.Message,
                        "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // Zrušení párování vybraného dokladu z nástrojové lišty; navázaný přeplatek se zruší spolu s ním.
        private void BtnZrusitSparovani_Click(object sender, RoutedEventArgs e)
        {
            // Unpairing from the toolbar: the selected row is reloaded, a split-off overpayment is
            // refused with a pointer to its source, and an unpaired row gets an information
            // message only.
            var vybranyDoklad = VybratJedinyDoklad();
            if (vybranyDoklad == null) return;

            using var db = new Účetní.Databaze.UcetniDatabaze();
            db.Inicializovat();

            var doklad = db.BankovniDoklady.Find(vybranyDoklad.Id);
            if (doklad == null) return;
            if (doklad.ZdrojovyDokladPreplatkuId.HasValue)
            {
                var zdroj = db.BankovniDoklady.Find(doklad.ZdrojovyDokladPreplatkuId.Value);
                string cisloZdroje = zdroj?.CisloDokladu ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}";
                MessageBox.Show(this, ParovaniDokladuSluzba.SestavitTextOchranyPreplatku(cisloZdroje),
                    "Oddělený přeplatek", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!doklad.VydanaFakturaId.HasValue && !doklad.PrijataFakturaId.HasValue)
            {
                MessageBox.Show("Vybraný bankovní doklad není spárován s fakturou.", "Zrušení párování",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var navazanyPreplatek = ParovaniDokladuSluzba.NajitNavazanyPreplatekBanky(db, doklad.Id);
            // With a linked overpayment the service builds the confirmation text and a question is
            // appended; otherwise a plain question says the bank document stays and the invoice
            // payment is recomputed.
            string zprava = navazanyPreplatek != null
                ? ParovaniDokladuSluzba.SestavitTextPotvrzeniZruseniSPreplatkem(
                    doklad.CisloDokladu, doklad.Castka, navazanyPreplatek.CisloDokladu, navazanyPreplatek.Castka)
                  + "\n\nChcete pokračovat?"
                : $"Opravdu chcete zrušit párování bankovního dokladu {doklad.CisloDokladu} s fakturou? Bankovní doklad zůstane zachován a úhrada faktury se přepočítá.";

            if (MessageBox.Show(this, zprava, "Zrušit párování", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using var transakce = db.Database.BeginTransaction();
                // Same call and flag value as the per-document loop in
                // ZrusitParovaniNeboZauctovani; a refusal returns before Commit, so nothing is
                // kept.
                var (uspech, chyba) = ParovaniDokladuSluzba.ZrusitParovaniBankovnihoDokladu(db, doklad, true);
                if (!uspech)
                {
                    MessageBox.Show(this, chyba ?? "Párování nelze zrušit.", "Zrušení párování",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                db.SaveChanges();
                transakce.Commit();
                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Párování se nepodařilo zrušit:\n" + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Developer-only erase of bank documents. The whole run is refused when any row belongs to
        /// a locked year, rows linked to the cash desk are skipped and counted, and paired rows
        /// stop the run. Example: 10 unpaired rows of which 3 are cash transfers delete 7 rows and
        /// report 3 skipped.
        /// </summary>
        private void BtnVymazatVse_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Opravdu chcete VYPRAZDNIT tabulku bankovních dokladů?\nTato akce nevratně smaže všechny záznamy v databázi!", "⚠️ Vývojářské čištění dat", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                using var db = new Účetní.Databaze.UcetniDatabaze();
                db.Inicializovat();

                var doklady = db.BankovniDoklady.ToList();
                // JeRokUzamceny is asked per row before anything is removed, so one locked-year
                // row blocks the entire erase.
                if (doklady.Any(d => Účetní.Sluzby.AgendaSluzba.JeRokUzamceny(db, d.UcetniRok)))
                {
                    MessageBox.Show("Čištění nelze provést, protože banka obsahuje doklady z uzamčeného účetního roku.",
                        "Účetní rok je uzamčen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                int preskoceno = doklady.Count(d => d.PokladniDokladId.HasValue);
                doklady = doklady.Where(d => !d.PokladniDokladId.HasValue).ToList();
                // When every row is a cash transfer nothing is deleted and the user is told so.
                if (doklady.Count == 0)
                {
                    MessageBox.Show(this,
                        "Všechny bankovní doklady jsou součástí převodu do pokladny a byly ponechány beze změny.",
                        "Převod chráněn", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (doklady.Any(d => d.VydanaFakturaId.HasValue || d.PrijataFakturaId.HasValue))
                {
                    MessageBox.Show("Hromadné mazání nelze provést, dokud jsou doklady spárovány s fakturami. Nejprve jednotlivě zrušte párování.",
                        "Nelze vymazat doklady", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var vydaneFaktury = doklady.Where(d => d.VydanaFakturaId != null).Select(d => d.VydanaFakturaId!.Value).Distinct().ToList();
                var prijateFaktury = doklady.Where(d => d.PrijataFakturaId != null).Select(d => d.PrijataFakturaId!.Value).Distinct().ToList();

                // Each row's diary entries are handled by the service before the rows themselves
                // are marked for removal with RemoveRange.
                foreach (var doklad in doklady)
                {
                    PenezniDenikSluzba.SmazatProBankovniDoklad(db, doklad.Id);
                }
                db.BankovniDoklady.RemoveRange(doklady);

                foreach (var fId in vydaneFaktury)
                {
                    var f = db.VydaneFaktury.Find(fId);
                    if (f != null)
                    {
                        f.UhrazenoCelkem = 0;
                        f.DatumUhrady = null;
                    }
                }

                foreach (var fId in prijateFaktury)
                {
                    var f = db.PrijateFaktury.Find(fId);
                    if (f != null)
                    {
                        // Úhrada se přepočítá jen z hotovostních výdajů pokladny, které hromadné smazání banky nezasahuje.
                        var hotovostniUhrady = db.PokladniDoklady
                            .Where(p => p.PrijataFakturaId == fId && p.Smer == "Výdej")
                            .ToList();
                        // The paid amount is the sum of cash-desk payments (Smer "Výdej") for that
                        // invoice, capped at the invoice total; the payment date is the latest of
                        // them only when the invoice is fully covered. Example: total 1000 with
                        // cash payments 600 and 500 gives paid 1000 and the later date; with only
                        // 600 the date becomes null.
                        f.UhrazenoCelkem = Math.Min(f.CelkemSDph, hotovostniUhrady.Sum(p => p.Castka));
                        f.DatumUhrady = f.UhrazenoCelkem >= f.CelkemSDph && hotovostniUhrady.Count > 0
                            ? hotovostniUhrady.Max(p => p.DatumUhrady)
                            : null;
                    }
                }

                // A single SaveChanges without an explicit transaction writes the removals and the
                // invoice updates together.
                db.SaveChanges();
                _ = NacistDokladyAsync();

                if (preskoceno > 0)
                {
                    MessageBox.Show(this,
                        $"Smazání dokončeno. {preskoceno} bankovních dokladů propojených s pokladnou bylo kvůli zachování převodu přeskočeno.",
                        "Převody zachovány", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void TxtHledat_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every text change re-filters the in-memory list without touching the database.
            FiltrovatTabulku();
        }

        // Dvojklik na bankovní doklad:
        //  - doklad je spárovaný nebo zaúčtovaný → otevře se detail dokladu;
        //  - jinak se v otevřeném účetním roce otevře ruční výběr faktury ke spárování.
        private void TabulkaBankovniDoklady_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // upozornit is false, so a double-click with several rows selected does nothing
            // instead of showing a message.
            var vybranyDoklad = VybratJedinyDoklad(upozornit: false);
            if (vybranyDoklad == null) return;

            using var db = new Účetní.Databaze.UcetniDatabaze();
            // A paired row, or one whose diary entry already has a predkontace, opens the detail
            // instead of the pairing picker.
            if (JeSparovany(vybranyDoklad)
                || db.PenezniDenikZaznamy.Any(z => z.BankovniDokladId == vybranyDoklad.Id
                                                   && z.PredkontaceId != null))
            {
                OtevritDetailSparovanehoDokladu(vybranyDoklad);
                return;
            }

            // The manual pairing picker is reached only outside locked years.
            if (Účetní.Sluzby.AgendaSluzba.JeRokUzamceny(db, vybranyDoklad.UcetniRok))
            {
                MessageBox.Show("Párování záznamu v uzamčeném účetním roce nelze změnit.",
                    "Účetní rok je uzamčen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var okno = new RucniVyberFakturyOkno(vybranyDoklad) { Owner = this };
            if (okno.ShowDialog() == true && okno.VybranaFakturaId.HasValue)
            {
                // ProvedRucniSparovani reloads the document by Id in its own context; the grid row
                // is handed only to the picker.
                ProvedRucniSparovani(vybranyDoklad.Id, okno.VybranaFakturaId.Value, okno.JeVydanaFaktura);
            }

            // Reloads after every path past the lock check, including a cancelled picker.
            _ = NacistDokladyAsync();
        }

        // Otevře úpravu zprávy / poznámky dokladu a po uložení obnoví tabulku.
        private void OtevritUpravuZpravy(Účetní.Modely.BankovniDoklad doklad)
        {
            // The dialog gets the grid row itself; the list is reloaded only when ShowDialog
            // returns true.
            var okno = new UpravaZpravyBankyOkno(doklad) { Owner = this };
            if (okno.ShowDialog() == true)
            {
                _ = NacistDokladyAsync();
            }
        }

        /// <summary>
        /// Pairs one bank document with one invoice in its own context and transaction and returns
        /// true only after commit. A missing document, a declined overpayment or a refusal from the
        /// service each return false without committing.
        /// </summary>
        public bool ProvedRucniSparovani(int bankovniDokladId, int fakturaId, bool jeVydanaFaktura)
        {
            try
            {
                using var db = new Účetní.Databaze.UcetniDatabaze();
                db.Inicializovat();
                using var transakce = db.Database.BeginTransaction();
                var bankDoklad = db.BankovniDoklady.Find(bankovniDokladId);
                if (bankDoklad == null)
                {
                    MessageBox.Show(this, "Bankovní doklad již neexistuje.", "Nelze spárovat",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                if (!SparovatFakturu(db, bankDoklad, fakturaId, jeVydanaFaktura))
                    return false;

                db.SaveChanges();
                transakce.Commit();
                _ = NacistDokladyAsync();
                return true;
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return false;
                MessageBox.Show(this, "Bankovní doklad se nepodařilo spárovat:\n" + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // Spáruje bankovní doklad s fakturou. Převyšuje-li úhrada zbývající dluh, nechá nejprve potvrdit
        // oddělení přeplatku jako samostatného dokladu; po spárování oznámí výsledek.
        private static bool SparovatFakturu(Účetní.Databaze.UcetniDatabaze db, BankovniDoklad bankDoklad, int fakturaId, bool jeVydanaFaktura)
        {
            // Writes through the caller's context but never calls SaveChanges or Commit; both
            // callers do so after a true result. Answering No to the overpayment prompt returns
            // false before the pairing service is called. The message boxes have no owner because
            // the method is static.
            var navrh = ParovaniDokladuSluzba.OveritPreplatek(db, bankDoklad.Castka, fakturaId, jeVydanaFaktura);
            bool prijmoutPreplatek = false;
            if (navrh.JePreplatek)
            {
                if (MessageBox.Show(ParovaniDokladuSluzba.SestavitTextPotvrzeniPreplatku(bankDoklad.Castka, navrh),
                        "Přeplatek na faktuře", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return false;
                prijmoutPreplatek = true;
            }

            var vysledek = ParovaniDokladuSluzba.SparovatBankovniDoklad(db, bankDoklad, fakturaId, jeVydanaFaktura, prijmoutPreplatek);
            if (!vysledek.Uspech)
            {
                MessageBox.Show(vysledek.Chyba ?? "Bankovní doklad nelze spárovat.", "Nelze spárovat",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The result message is chosen in order: a split-off overpayment first, then a partial
            // payment, otherwise full payment.
            if (vysledek.BylRozdelenPreplatek)
                MessageBox.Show(
                    $"Faktura č. {vysledek.CisloFaktury} byla plně uhrazena ({bankDoklad.Castka:N2} Kč).\n\n" +
                    $"Přeplatek {vysledek.CastkaPreplatku:N2} Kč byl oddělen jako nedaňový bankovní doklad {vysledek.CisloDokladuPreplatku}.",
                    "Doklad rozdělen a spárován", MessageBoxButton.OK, MessageBoxImage.Information);
            else if (vysledek.BylaCastecnaUhrada)
                MessageBox.Show(
                    $"Částečná úhrada {bankDoklad.Castka:N2} Kč byla spárována s fakturou č. {vysledek.CisloFaktury}.\n\n" +
                    $"Na faktuře zbývá doplatit: {vysledek.ZbyvaDoplatit:N2} Kč.",
                    "Částečná úhrada spárována", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show($"Doklad byl úspěšně spárován a faktura č. {vysledek.CisloFaktury} je plně uhrazena.",
                    "Hotovo", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        private void TabulkaBankovniDoklady_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Na hlavičce sloupce zůstává její vlastní menu; akce řádků by se tam mohly omylem provést
            // nad nesprávným dokladem.
            if (SpravceRozlozeniDataGridu.JeHlavickaSloupce(e.OriginalSource as DependencyObject))
                return;

            // The menu object is replaced on each opening with one built for the current
            // selection, which the right-click handler has already moved to the clicked row; with
            // nothing selected the event is marked handled and no menu appears.
            var vybrane = TabulkaBankovniDoklady.SelectedItems.OfType<BankovniDoklad>().ToList();
            if (vybrane.Count == 0)
            {
                e.Handled = true;
                return;
            }

            var cm = new ContextMenu();
            // One row gets the detailed menu, several rows the bulk menu.
            if (vybrane.Count == 1) NaplnitMenuJednoho(cm, vybrane[0]);
            else NaplnitMenuHromadnych(cm, vybrane);

            TabulkaBankovniDoklady.ContextMenu = cm;
        }

        private void NaplnitMenuJednoho(ContextMenu menu, BankovniDoklad doklad)
        {
            // JeZauctovany may query the database, so both flags are computed once per menu build
            // and reused below.
            var sparovany = JeSparovany(doklad);
            var zauctovany = JeZauctovany(doklad);

            var detail = new MenuItem
            {
                Header = "🔍 Detail dokladu a zaúčtování...",
                FontWeight = FontWeights.Bold
            };
            // The detail item is added for every single row, paired or not.
            detail.Click += (_, _) => OtevritDetailSparovanehoDokladu(doklad);
            menu.Items.Add(detail);

            var upravaZpravy = new MenuItem { Header = "✏️ Upravit zprávu / poznámku..." };
            upravaZpravy.Click += (_, _) => OtevritUpravuZpravy(doklad);
            menu.Items.Add(upravaZpravy);

            if (sparovany)
            {
                var faktura = new MenuItem { Header = "📄 Otevřít spárovanou fakturu..." };
                faktura.Click += (_, _) => OtevritSparovanouFakturu(doklad);
                menu.Items.Add(faktura);
            }

            menu.Items.Add(new Separator());
            // The copy-cell item appears only when the last right-click landed on a cell with
            // visible text; the click handler reads the field at click time.
            if (!string.IsNullOrWhiteSpace(_kliknutaBunkaText))
            {
                var kopirovatBunku = new MenuItem
                {
                    Header = string.IsNullOrWhiteSpace(_kliknutaBunkaSloupec)
                        ? "📋 Kopírovat obsah buňky"
                        : $"📋 Kopírovat buňku ({_kliknutaBunkaSloupec})"
                };
                kopirovatBunku.Click += (_, _) => KopirovatDoSchranky(_kliknutaBunkaText);
                menu.Items.Add(kopirovatBunku);
            }
            var kopirovatRadek = new MenuItem { Header = "📑 Kopírovat celý řádek" };
            // Copies this row in the same tab-separated form as the bulk copy.
            kopirovatRadek.Click += (_, _) => KopirovatRadky(new[] { doklad });
            menu.Items.Add(kopirovatRadek);
            menu.Items.Add(new Separator());
            var podobne = new MenuItem { Header = "🔎 Vyhledat podobné platby" };
            podobne.Click += (_, _) => VyhledatPodobnePlatby(doklad);
            menu.Items.Add(podobne);
            menu.Items.Add(new Separator());

            // Platba, která už byla převedena do pokladny, zůstává v bance viditelná, ale dál se nesmí
            // zúčtovat, spárovat ani převést znovu.
            if (doklad.PokladniDokladId.HasValue)
            {
                // A disabled item only shows that the transfer exists.
                menu.Items.Add(new MenuItem { Header = "✅ Převedeno do pokladny (navázaný pokladní doklad)", IsEnabled = false });
            }
            else
            {
                // Převod do pokladny se nabízí jen u nespárovaného výdaje (výběr z bankomatu).
                if (doklad.Smer == "Výdaj" && !sparovany)
                {
                    var prevod = new MenuItem { Header = "💵 Převést do pokladny (výběr z bankomatu)..." };
                    prevod.Click += (_, _) => PrevestDoPokladny(doklad);
                    menu.Items.Add(prevod);
                }

                if (sparovany || zauctovany)
                {
                    var zrusit = new MenuItem { Header = "❌ Zrušit párování / zaúčtování" };
                    zrusit.Click += (_, _) => ZrusitParovaniNeboZauctovani(new List<BankovniDoklad> { doklad });
                    menu.Items.Add(zrusit);
                }
            }

            // Pairing and manual booking are offered only for rows that are neither paired, booked
            // nor transferred; the booking menu gets NacistDoklady, the synchronous loader, as its
            // refresh callback.
            if (!sparovany && !zauctovany && !doklad.PokladniDokladId.HasValue)
            {
                var sparovat = new MenuItem { Header = "Spárovat s fakturou..." };
                // The pairing item reuses the double-click handler, which for such a row ends in
                // the invoice picker.
                sparovat.Click += MenuSparovat_Click;
                menu.Items.Add(sparovat);
                NabidkaZauctovaniBanky.Naplnit(menu, this, doklad, NacistDoklady);
            }
        }

        /// <summary>
        /// Asks for confirmation, then lets the transfer service create the cash-desk receipt in
        /// its own context and shows the returned receipt number; no transaction is opened at this
        /// level.
        /// </summary>
        private void PrevestDoPokladny(BankovniDoklad vybrany)
        {
            if (MessageBox.Show(this,
                $"Převést výběr z bankomatu {vybrany.Castka:N2} Kč ze dne {vybrany.DatumUhrady:dd.MM.yyyy} jako průběžnou položku do pokladny?",
                "Převod do pokladny",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                using var db = new Účetní.Databaze.UcetniDatabaze();
                db.Inicializovat();
                var pokladni = PrevodBankyDoPokladnySluzba.Prevest(db, vybrany.Id);
                _ = NacistDokladyAsync();
                MessageBox.Show(this, $"Převod byl vytvořen. Příjmový pokladní doklad: {pokladni.CisloDokladu}.",
                    "Převod dokončen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Převod do pokladny se nepodařilo dokončit:\n" + ex.Message,
                    "Chyba převodu", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copying and bulk note editing are always offered. Bulk booking needs every row unpaired
        /// and not transferred and all rows sharing one Smer under ordinal comparison; example: two
        /// Příjem rows and one Výdaj row get no booking items.
        /// </summary>
        private void NaplnitMenuHromadnych(ContextMenu menu, List<BankovniDoklad> doklady)
        {
            int pocet = doklady.Count;
            var kopirovat = new MenuItem { Header = $"📑 Kopírovat vybrané řádky ({pocet})" };
            kopirovat.Click += (_, _) => KopirovatRadky(doklady);
            menu.Items.Add(kopirovat);
            var upravaZpravy = new MenuItem { Header = $"✏️ Hromadně upravit zprávu / poznámku ({pocet})..." };
            upravaZpravy.Click += (_, _) => HromadneUpravitZpravu(doklady);
            menu.Items.Add(upravaZpravy);

            bool vsechnyNesparovane = doklady.All(d => !JeSparovany(d) && !d.PokladniDokladId.HasValue);
            bool stejnySmer = doklady.Select(d => d.Smer).Distinct(StringComparer.Ordinal).Count() == 1;

            if (vsechnyNesparovane && stejnySmer)
            {
                menu.Items.Add(new Separator());
                var hromadneZauctovani = new MenuItem { Header = $"Zaúčtovat hromadně bez faktury ({pocet})..." };
                hromadneZauctovani.Click += (_, _) => OtevritHromadneZauctovani(doklady);
                menu.Items.Add(hromadneZauctovani);
                using var db = new Účetní.Databaze.UcetniDatabaze();
                // Booking types are listed for the first row's direction or marked "Oba", in Id
                // order; each item books all selected rows with that type, and ZauctovatHromadne
                // then asks before replacing an existing predkontace.
                foreach (var typ in db.TypyZauctovaniBanky.Where(t => t.Smer == doklady[0].Smer || t.Smer == "Oba").OrderBy(t => t.Id).ToList())
                {
                    var polozka = new MenuItem { Header = $"Zaúčtovat hromadně jako: {typ.Nazev} ({pocet})" };
                    polozka.Click += (_, _) => ZauctovatHromadne(doklady, typ.Id, false);
                    menu.Items.Add(polozka);
                }
            }

            // Any() stops at the first paired or booked row, but JeZauctovany opens a context for
            // each unbooked row it checks.
            if (doklady.Any(d => JeSparovany(d) || JeZauctovany(d)))
            {
                menu.Items.Add(new Separator());
                var zrusit = new MenuItem { Header = $"❌ Hromadně zrušit párování / zaúčtování ({pocet})" };
                zrusit.Click += (_, _) => ZrusitParovaniNeboZauctovani(doklady);
                menu.Items.Add(zrusit);
            }
        }

        private bool JeZauctovany(BankovniDoklad doklad)
        {
            // A predkontace on the row itself settles it; otherwise a diary entry for this row
            // with a predkontace counts as booked.
            if (doklad.PredkontaceId.HasValue) return true;

            using var db = new Účetní.Databaze.UcetniDatabaze();
            return db.PenezniDenikZaznamy.Any(z => z.BankovniDokladId == doklad.Id && z.PredkontaceId != null);
        }

        private static bool JeSparovany(BankovniDoklad doklad) => doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue;

        private void KopirovatDoSchranky(string? text)
        {
            // Blank text is ignored. Clipboard access can throw when another process holds the
            // clipboard, so the error is shown instead of escaping the click handler.
            if (string.IsNullOrWhiteSpace(text)) return;

            try
            {
                Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Obsah se nepodařilo zkopírovat:\n" + ex.Message, "Schránka",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void KopirovatRadky(IEnumerable<BankovniDoklad> doklady)
        {
            // Only visible columns are copied, in the order the user sees them after any
            // reordering; cells are tab-separated and rows end with CRLF, so a paste into a
            // spreadsheet lands in separate cells.
            var sloupce = TabulkaBankovniDoklady.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();

            string text = string.Join("\r\n", doklady.Select(d => string.Join("\t",
                sloupce.Select(c => TextBunky(c.GetCellContent(d))))));
            KopirovatDoSchranky(text);
        }

        private static string TextBunky(FrameworkElement? element)
        {
            // Tries the cheapest sources first: a visible TextBlock, a TextBox, or a presenter
            // holding a string.
            if (element == null) return string.Empty;

            // Skrytý text se přeskočí; nemá-li buňka žádný viditelný text, použije se její ToolTip.
            if (element is TextBlock tb && tb.Visibility == Visibility.Visible)
                return tb.Text;
            if (element is TextBox txb)
                return txb.Text;
            if (element is ContentPresenter cp && cp.Content is string presenterText)
                return presenterText;
            // Template columns produce a ContentPresenter whose content is the BankovniDoklad, not
            // a string, so their text is found by walking the generated visual tree; the tooltip
            // is the fallback when no visible text exists.
            string? viditelnyText = NajitViditelnyTextVeStrome(element);
            if (!string.IsNullOrWhiteSpace(viditelnyText))
                return viditelnyText!;

            string? toolTipText = NajitToolTipVeStrome(element);
            if (!string.IsNullOrWhiteSpace(toolTipText))
                return toolTipText!;

            // Last resort: the element's Content property as text, or an empty string.
            return element.GetValue(ContentControl.ContentProperty)?.ToString() ?? string.Empty;
        }

        private static string? NajitViditelnyTextVeStrome(DependencyObject root)
        {
            // Depth-first, pre-order search; the first TextBlock that is itself visible and not
            // blank wins, checked before its own children.
            int poceabratelnyObjektu = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < poceabratelnyObjektu; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock tb && tb.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(tb.Text))
                    return tb.Text;

                string? textDeti = NajitViditelnyTextVeStrome(child);
                if (!string.IsNullOrWhiteSpace(textDeti))
                    return textDeti;
            }

            return null;
        }

        private static string? NajitToolTipVeStrome(DependencyObject root)
        {
            // Checks the element itself before its children; only tooltips that are plain strings
            // count, such as the bound ToolTip of the Směr and Stav cells.
            if (root is FrameworkElement fe && fe.ToolTip is string text && !string.IsNullOrWhiteSpace(text))
                return text;

            int poceabratelnyObjektu = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < poceabratelnyObjektu; i++)
            {
                string? textDeti = NajitToolTipVeStrome(VisualTreeHelper.GetChild(root, i));
                if (!string.IsNullOrWhiteSpace(textDeti))
                    return textDeti;
            }

            return null;
        }

        private void VyhledatPodobnePlatby(BankovniDoklad doklad)
        {
            // Klíčem hledání je první vyplněný údaj: název protiúčtu, protiúčet, smysluplná zpráva,
            // variabilní symbol.
            string? klic = new[] { doklad.NazevProtiuctu, doklad.Protiucet, SmysluplnaZprava(doklad.ZpravaProPrijemce), doklad.VariabilniSymbol }
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            if (string.IsNullOrWhiteSpace(klic))
            {
                MessageBox.Show(this, "U dokladu nebyl nalezen vhodný údaj pro vyhledání podobných plateb.",
                    "Vyhledávání", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Setting the search text raises TextChanged, which runs FiltrovatTabulku; the caret
            // moves to the end so further typing appends. Example: with no counterparty name or
            // account, the message "Platba: nájem" gives the search key "nájem".
            TxtHledat.Text = klic.Trim();
            TxtHledat.CaretIndex = TxtHledat.Text.Length;
        }

        private static string? SmysluplnaZprava(string? zprava)
        {
            if (string.IsNullOrWhiteSpace(zprava)) return null;

            string text = zprava.Trim();
            // Prefixes are tested in the listed order, each once and case-insensitively, so two
            // stacked prefixes can both go: "Platba: Úhrada: abc" becomes "abc", which at three
            // characters is kept, while "Platba: ab" becomes "ab" and returns null.
            foreach (string predpona in new[] { "Platba:", "Úhrada:", "Platba ", "Uhrada " })
            {
                if (text.StartsWith(predpona, StringComparison.OrdinalIgnoreCase))
                    text = text.Substring(predpona.Length).Trim();
            }

            // Příliš krátké zprávy by vracely mnoho náhodných shod.
            return text.Length >= 3 ? text : null;
        }

        private void OtevritSparovanouFakturu(BankovniDoklad doklad)
        {
            try
            {
                // An issued invoice is opened when its id is set, otherwise the received one; each
                // is loaded with its items into a context that stays open while its edit dialog is
                // shown.
                if (doklad.VydanaFakturaId is int vydanaId)
                {
                    using var db = new UcetniDatabaze();
                    var faktura = db.VydaneFaktury.Include(f => f.Polozky)
                        .SingleOrDefault(f => f.Id == vydanaId) ?? throw new InvalidOperationException("Spárovaná vydaná faktura již neexistuje.");
                    new FakturaEditOkno(faktura) { Owner = this }.ShowDialog();
                }
                else if (doklad.PrijataFakturaId is int prijataId)
                {
                    using var db = new UcetniDatabaze();
                    var faktura = db.PrijateFaktury.Include(f => f.Polozky)
                        .SingleOrDefault(f => f.Id == prijataId) ?? throw new InvalidOperationException("Spárovaná přijatá faktura již neexistuje.");
                    new PrijataFakturaEditOkno(faktura) { Owner = this }.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Spárovanou fakturu se nepodařilo otevřít:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The list is reloaded whatever happened, including when no invoice was opened or an
            // error was shown.
            _ = NacistDokladyAsync();
        }

        private void HromadneUpravitZpravu(List<BankovniDoklad> doklady)
        {
            // The dialog is pre-filled with the first row's message only; the result is written to
            // every selected row.
            var okno = new UpravaZpravyBankyOkno(doklady[0].ZpravaProPrijemce) { Owner = this };
            if (okno.ShowDialog() != true) return;

            try
            {
                using var db = new UcetniDatabaze();
                using var transakce = db.Database.BeginTransaction();
                var ids = doklady.Select(d => d.Id).ToArray();
                var aktualni = db.BankovniDoklady.Where(d => ids.Contains(d.Id)).ToList();
                // A count mismatch means a selected row was deleted meanwhile; the exception skips
                // Commit, so no row is changed.
                if (aktualni.Count != ids.Length) throw new InvalidOperationException("Některý vybraný bankovní doklad již neexistuje.");
                foreach (var d in aktualni)
                {
                    d.ZpravaProPrijemce = okno.VyslednaZprava;
                    var zaznam = db.PenezniDenikZaznamy.FirstOrDefault(z => z.BankovniDokladId == d.Id);
                    // Only the first diary entry for each row gets the new description, falling
                    // back to the counterparty name and then the document number when the message
                    // is null. Example: a null message with counterparty "X" sets the description
                    // to "X".
                    if (zaznam != null) zaznam.Popis = okno.VyslednaZprava ?? d.NazevProtiuctu ?? d.CisloDokladu;
                }
                db.SaveChanges();
                transakce.Commit();
                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Poznámky se nepodařilo hromadně uložit:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OtevritHromadneZauctovani(List<BankovniDoklad> doklady)
        {
            // The booking dialog is opened for the first row in bulk mode; the predkontace chosen
            // there is applied to all rows.
            var okno = new ZauctovaniBankyOkno(doklady[0], jenVybratPredkontaci: true) { Owner = this };
            if (okno.ShowDialog() == true && okno.VybranaPredkontaceId.HasValue)
            {
                ZauctovatHromadne(doklady, okno.VybranaPredkontaceId.Value, true);
            }
        }

        private void ZauctovatHromadne(List<BankovniDoklad> doklady, int typId, bool jePredkontace)
        {
            // The replace prompt looks at PredkontaceId on the grid snapshot, not the database.
            // typId is a predkontace id when jePredkontace is true and a booking-type id
            // otherwise, so the flag selects the matching service call.
            if (doklady.Any(d => d.PredkontaceId.HasValue) &&
                MessageBox.Show(this, "Některý vybraný doklad již má předkontaci. Nahradit zaúčtování u všech vybraných dokladů?",
                    "Hromadné zaúčtování", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                if (jePredkontace)
                {
                    ZauctovaniBankovnihoPohybuSluzba.ZauctovatHromadneSPredkontaci(db, doklady.Select(d => d.Id), typId);
                }
                else
                {
                    ZauctovaniBankovnihoPohybuSluzba.ZauctovatHromadne(db, doklady.Select(d => d.Id), typId);
                }
                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Hromadné zaúčtování se nezdařilo:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Zruší párování nebo zaúčtování vybraných dokladů v jedné transakci. Oddělený přeplatek se
        // samostatně zrušit nesmí – ruší se jen celý pár z hlavního dokladu.
        private void ZrusitParovaniNeboZauctovani(List<BankovniDoklad> doklady)
        {
            // Checks and confirmation use a first context that is disposed before the work starts
            // in a second one; the work phase reloads the rows and relies on nothing read here.
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat();

                var idsKontrola = doklady.Select(d => d.Id).ToArray();
                var nactene = db.BankovniDoklady.Where(d => idsKontrola.Contains(d.Id)).ToList();

                // Any split-off overpayment in the selection blocks the whole run, and the message
                // names only the first one's source.
                var preplatky = nactene.Where(d => d.ZdrojovyDokladPreplatkuId.HasValue).ToList();
                if (preplatky.Count > 0)
                {
                    var zdrojP = db.BankovniDoklady.Find(preplatky[0].ZdrojovyDokladPreplatkuId!.Value);
                    string cisloZdrojeP = zdrojP?.CisloDokladu ?? $"ID {preplatky[0].ZdrojovyDokladPreplatkuId!.Value}";
                    MessageBox.Show(this, ParovaniDokladuSluzba.SestavitTextOchranyPreplatku(cisloZdrojeP),
                        "Oddělený přeplatek", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string zprava;
                // A single row gets the service's text when it has a linked overpayment; several
                // rows get a count of linked overpayments whose source is among the selected ids.
                if (nactene.Count == 1)
                {
                    var d = nactene[0];
                    var navazanyPreplatek = ParovaniDokladuSluzba.NajitNavazanyPreplatekBanky(db, d.Id);
                    zprava = navazanyPreplatek != null
                        ? ParovaniDokladuSluzba.SestavitTextPotvrzeniZruseniSPreplatkem(
                            d.CisloDokladu, d.Castka, navazanyPreplatek.CisloDokladu, navazanyPreplatek.Castka)
                          + "\n\nChcete pokračovat?"
                        : $"Opravdu chcete zrušit párování / zaúčtování bankovního dokladu {d.CisloDokladu}? Úhrady faktur budou přepočítány.";
                }
                else
                {
                    int pocetNavazanychPreplatku = db.BankovniDoklady.Count(x => x.ZdrojovyDokladPreplatkuId != null
                        && idsKontrola.Contains(x.ZdrojovyDokladPreplatkuId!.Value));
                    zprava = $"Opravdu chcete zrušit párování / zaúčtování u {doklady.Count} vybraných dokladů? Úhrady faktur budou přepočítány.";
                    if (pocetNavazanychPreplatku > 0)
                    {
                        zprava += $"\n\nSoučasně bude odstraněno {pocetNavazanychPreplatku} oddělených přeplatků a hlavní doklady se vrátí na původní celkovou částku.";
                    }
                }
                if (MessageBox.Show(this, zprava, "Potvrzení", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                using var transakce = db.Database.BeginTransaction();
                var ids = doklady.Select(d => d.Id).ToArray();
                var pred = db.BankovniDoklady.Where(d => ids.Contains(d.Id)).ToList();
                // All or nothing: a vanished row or any refusal throws, Commit is skipped and
                // disposing the transaction rolls back every row already processed.
                if (pred.Count != ids.Length)
                    throw new InvalidOperationException("Některý vybraný bankovní doklad již neexistuje.");
                foreach (var d in pred)
                {
                    var (uspech, chyba) = ParovaniDokladuSluzba.ZrusitParovaniBankovnihoDokladu(db, d, true);
                    if (!uspech)
                        throw new InvalidOperationException(chyba ?? $"Párování dokladu {d.CisloDokladu} nelze bezpečně zrušit.");
                    // Changes are saved after each row so later service calls, which query the
                    // database, see them; they stay uncommitted until Commit.
                    db.SaveChanges();
                }
                transakce.Commit();
                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Párování / zaúčtování se nepodařilo zrušit:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Pravé kliknutí vybere řádek pod kurzorem a zapamatuje si text a sloupec kliknuté buňky pro
        // kontextové menu; mimo buňku (prázdno, hlavička) se zapamatovaný text vyčistí.
        private void TabulkaBankovniDoklady_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _kliknutaBunkaText = null;
            _kliknutaBunkaSloupec = null;

            var bunka = NajitPredka<DataGridCell>(e.OriginalSource as DependencyObject);
            // Without a cell, for example on the row header, the row is looked up from the
            // original source directly.
            var radek = bunka != null
                ? NajitPredka<DataGridRow>(bunka)
                : NajitPredka<DataGridRow>(e.OriginalSource as DependencyObject);
            if (radek == null) return;

            // Right-clicking a row already in the selection keeps a multi-selection, so the bulk
            // menu can open; a row outside it replaces the selection with that row alone.
            if (!radek.IsSelected)
            {
                TabulkaBankovniDoklady.SelectedItems.Clear();
                radek.IsSelected = true;
            }

            if (bunka == null) return;

            _kliknutaBunkaText = TextBunky(bunka.Content as FrameworkElement);
            // A header can be a TextBlock, a string or another object; the last is used through
            // ToString.
            _kliknutaBunkaSloupec = bunka.Column.Header is TextBlock tb ? tb.Text :
                bunka.Column.Header as string ?? bunka.Column.Header?.ToString();
        }

        // Vrátí nejbližšího předka typu T ve vizuálním i obsahovém stromu.
        private static T? NajitPredka<T>(DependencyObject? element) where T : DependencyObject
        {
            // Walks the visual parent for visuals and the logical parent for content elements such
            // as a Run inside a TextBlock, which have no visual parent; any other node ends the
            // search with null.
            while (element != null)
            {
                if (element is T match) return match;
                if (element is Visual or System.Windows.Media.Media3D.Visual3D)
                    element = VisualTreeHelper.GetParent(element);
                else if (element is FrameworkContentElement fce)
                    element = fce.Parent;
                else if (element is ContentElement ce)
                    element = ContentOperations.GetParent(ce);
                else
                    return null;
            }
            return null;
        }

        private void OtevritDetailSparovanehoDokladu(BankovniDoklad doklad)
        {
            try
            {
                DetailSparovanehoDokladuOkno okno;
                using (NacitaciOkno.Zobrazit(this, "Načítám detail spárovaného dokladu…"))
                    okno = new DetailSparovanehoDokladuOkno(doklad) { Owner = this };
                okno.ShowDialog();
                // Only a saved note triggers a reload; closing the detail otherwise leaves the
                // list as it is.
                if (okno.BylaUlozenaPoznamka)
                    _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Detail spárované faktury se nepodařilo otevřít:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MenuSparovat_Click(object sender, RoutedEventArgs e)
        {
            // The double-click handler reads neither argument and works from the current
            // selection, so a null event argument is passed.
            TabulkaBankovniDoklady_MouseDoubleClick(sender, null!);
        }

        // Pokud je v tabulce právě jeden bankovní doklad vybraný, vrátí ho, jinak vrátí null. Při výběru více
        // dokladů zobrazí upozornění (jen je-li upozornit=true); upozornit=false slouží pro tichý návrat.
        private BankovniDoklad? VybratJedinyDoklad(bool upozornit = true)
        {
            // Distinct and Take(2) are enough to tell none, one and more than one apart without
            // walking the whole selection; no selection returns null silently even when upozornit
            // is true.
            var vybrane = TabulkaBankovniDoklady.SelectedItems.OfType<BankovniDoklad>().Distinct().Take(2).ToList();
            if (vybrane.Count > 1)
            {
                if (upozornit)
                    MessageBox.Show("Pro tuto akci vyberte pouze jeden bankovní doklad.", "Více vybraných dokladů", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            return vybrane.Count == 1 ? vybrane[0] : null;
        }

        // Tlačítko zrušení párování je aktivní jen u jediného vybraného spárovaného dokladu nebo
        // odděleného přeplatku.
        private void TabulkaBankovniDoklady_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AktualizovatTlacitkoParovani();
        }

        private void TabulkaBankovniDoklady_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Handling SelectedCellsChanged as well keeps the button in step with selection
            // changes reported through cells.
            AktualizovatTlacitkoParovani();
        }

        private void AktualizovatTlacitkoParovani()
        {
            // Během InitializeComponent se výběr může změnit dřív, než jsou pojmenované prvky okna přiřazeny.
            if (BtnZrusitSparovani == null || TabulkaBankovniDoklady == null) return;
            // For an overpayment the click handler only shows which source document to unpair, so
            // an enabled button does not mean unpairing will run.
            var vybranyDoklad = VybratJedinyDoklad(upozornit: false);
            BtnZrusitSparovani.IsEnabled = vybranyDoklad != null
                && (vybranyDoklad.VydanaFakturaId.HasValue || vybranyDoklad.PrijataFakturaId.HasValue
                    || vybranyDoklad.ZdrojovyDokladPreplatkuId.HasValue);
        }

        // Klávesové zkratky nad tabulkou bankovních dokladů:
        //  - Delete → smazání vybraného dokladu (se stejnými podmínkami jako tlačítko Smazat),
        //  - Enter  → úprava vybraného dokladu,
        //  - F2     → úprava zprávy / poznámky vybraného dokladu.
        private void TabulkaBankovniDoklady_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                // KeyEventArgs derives from RoutedEventArgs, so it can be passed to the click
                // handler unchanged.
                BtnSmazat_Click(sender, e);
                return;
            }
            if (e.Key == Key.Enter)
            {
                // Enter is marked handled even without a single selection, so the grid does not
                // move to the next row.
                e.Handled = true;
                UpravitVybrany();
                return;
            }
            if (e.Key == Key.F2)
            {
                // F2 is handled only with exactly one row selected; otherwise the key continues to
                // the grid.
                var vybranyDoklad = VybratJedinyDoklad(upozornit: false);
                if (vybranyDoklad != null)
                {
                    e.Handled = true;
                    OtevritUpravuZpravy(vybranyDoklad);
                }
            }
        }
    }
}
