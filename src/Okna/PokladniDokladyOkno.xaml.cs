/*
 * Runs the cash-book window. It loads every cash voucher together with the number of its paired
 * invoice, narrows the list by search text and by the year and quick filters, and shows totals and
 * the opening and closing cash balance. Most commands open their own short-lived UcetniDatabaze
 * context and re-read the selected voucher by Id. They then check guards such as bank-transfer
 * origin, split-off overpayment or a locked year, and write inside a transaction that is committed
 * only at the end. Pairing, unpairing, deletion and overpayments go through ParovaniDokladuSluzba,
 * and the two ZmenitUhradu methods shift an invoice's paid total when a paired voucher's amount is
 * edited. After each successful write the list is reloaded asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PokladniDokladyOkno : Window
    {
        /// <summary>
        /// Builds the year tabs and quick filters and applies them to a sequence of vouchers. It is
        /// assigned in the constructor, and FiltrovatTabulku does nothing until it exists.
        /// </summary>
        private Účetní.OvladaciPrvky.FiltryDokladu<PokladniDoklad> _filtry;
        /// <summary>
        /// Unfiltered list of every cash voucher from the last load. Search and filters always
        /// start from it, and its count is shown as the database total in the status line.
        /// </summary>
        private List<PokladniDoklad> _vsechnyDoklady = new List<PokladniDoklad>();

        public PokladniDokladyOkno()
        {
            InitializeComponent();

            // Created after InitializeComponent because it needs the year-tab and quick-filter
            // panels. It groups vouchers by UcetniRok, uses the cash-book filter set and is handed
            // FiltrovatTabulku as its refresh callback.
            _filtry = new Účetní.OvladaciPrvky.FiltryDokladu<PokladniDoklad>(
                OuskaRoku,
                RychleFiltry,
                d => d.UcetniRok,
                Účetní.OvladaciPrvky.FiltryPohybu.Pokladna(),
                FiltrovatTabulku,
                false);

            // Attaches shared grid behaviour from NabidkaObjednavek and passes this window's
            // detail, edit, delete and print actions. Delete and print reuse the button handlers
            // with a fresh RoutedEventArgs, and the slot given null gets no action.
            Účetní.OvladaciPrvky.NabidkaObjednavek.Pripojit(
                TabulkaPokladniDoklady,
                this,
                () => OtevritPodrobnosti(),
                () => UpravitVybrany(),
                null,
                () => BtnSmazat_Click(this, new RoutedEventArgs()),
                () => BtnTisk_Click(this, new RoutedEventArgs()),
                "pokladní doklad");

            // These are static program-wide events. A working-date change recomputes the balance
            // texts, and a table-display change re-applies the column widths.
            NastaveniProgramu.PracovniDatumZmeneno += AktualizovatZustatek;
            NastaveniProgramu.ZobrazeniTabulekZmeneno += UplatnitSirkySloupcuZobrazeni;
            // Detaching on Closed keeps the static events from holding on to the closed window and
            // from updating its controls after it is gone.
            Closed += (_, _) =>
            {
                NastaveniProgramu.PracovniDatumZmeneno -= AktualizovatZustatek;
                NastaveniProgramu.ZobrazeniTabulekZmeneno -= UplatnitSirkySloupcuZobrazeni;
            };
            // Applied once at start-up so the columns match the current settings before any change
            // event arrives.
            UplatnitSirkySloupcuZobrazeni();

            // The separator and the bulk-delete button are shown only in developer mode and
            // collapsed otherwise.
            bool jeVyvojar = NastaveniProgramu.JeVyvojar;
            SepVyvojar.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;
            BtnVymazatVse.Visibility = jeVyvojar ? Visibility.Visible : Visibility.Collapsed;

            // Loading waits for Loaded, so the window is already shown when the loading window is
            // opened over it.
            Loaded += async (_, _) => await NacistDokladyAsync();
        }

        /// <summary>
        /// Sets the widths of the direction and invoice columns from the display settings. It can
        /// be reached through a settings event, so it first makes sure it runs on the window's
        /// dispatcher.
        /// </summary>
        private void UplatnitSirkySloupcuZobrazeni()
        {
            // When called from another thread, the call is re-queued on the dispatcher and this
            // pass returns without touching the columns, which only the UI thread may change.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(new Action(UplatnitSirkySloupcuZobrazeni));
                return;
            }

            // The flag passed for the direction column is true when the direction is not shown as
            // text. The invoice column follows the status-icon setting.
            OvladaciPrvky.NastaveniZobrazeniBinding.NastavitSirkuSloupce(
                ColSmer,
                46,
                78,
                !NastaveniProgramu.JeSmerVTextu);
            OvladaciPrvky.NastaveniZobrazeniBinding.NastavitSirkuSloupce(
                ColStav,
                48,
                105,
                NastaveniProgramu.ZobrazovatStavoveIkony);
        }

        /// <summary>
        /// Fills CisloSparovaneFaktury on each voucher from the invoice tables. It loads every
        /// invoice's Id and number once per table into a dictionary instead of querying once per
        /// voucher.
        /// </summary>
        private static void DoplnitCislaSparovanychFaktur(
            UcetniDatabaze db,
            List<PokladniDoklad> doklady)
        {
            var vydane = db.VydaneFaktury.AsNoTracking()
                .Select(f => new { f.Id, f.CisloDokladu })
                .ToDictionary(f => f.Id, f => f.CisloDokladu);
            var prijate = db.PrijateFaktury.AsNoTracking()
                .Select(f => new { f.Id, f.CisloDokladu })
                .ToDictionary(f => f.Id, f => f.CisloDokladu);

            // An issued invoice wins. For example, a voucher with VydanaFakturaId 7 gets the
            // number of issued invoice 7 and skips the received lookup. A voucher whose Ids match
            // no invoice keeps its current CisloSparovaneFaktury.
            foreach (var doklad in doklady)
            {
                if (doklad.VydanaFakturaId is int vydanaId
                    && vydane.TryGetValue(vydanaId, out var cisloVydane))
                {
                    doklad.CisloSparovaneFaktury = cisloVydane;
                    continue;
                }

                if (doklad.PrijataFakturaId is int prijataId
                    && prijate.TryGetValue(prijataId, out var cisloPrijate))
                {
                    doklad.CisloSparovaneFaktury = cisloPrijate;
                }
            }
        }

        /// <summary>
        /// Reloads the vouchers newest first by Id, their invoice numbers and the opening and
        /// closing cash balance behind a loading window. The results are then applied to the
        /// controls.
        /// </summary>
        private async Task NacistDokladyAsync()
        {
            var data = await NacitaciOkno.NacistAsync(this,
                "Načítám pokladní doklady…",
                () =>
                {
                    // The work opens and disposes its own context. Vouchers are read without
                    // tracking because they are only displayed and later re-read by Id for any
                    // change.
                    using var db = new UcetniDatabaze();
                    db.Inicializovat(vynutit: false);
                    var doklady = db.PokladniDoklady.AsNoTracking()
                        .OrderByDescending(p => p.Id).ToList();
                    DoplnitCislaSparovanychFaktur(db, doklady);
                    // The balances use the year of the working date, a setting separate from the
                    // active accounting year passed to the filters below. When there is no agenda
                    // for that year, the opening balance is 0.
                    int rok = NastaveniProgramu.PracovniDatum.Year;
                    var pocatecni = AgendaSluzba.NacistAgenduProRok(db, rok)?.PocatecniStavPokladna
                        ?? 0m;
                    var konecny = AgendaSluzba.SpocitatKonecnyStavPokladny(db, rok, NastaveniProgramu.PracovniDatum);

                    return (doklady, pocatecni, konecny);
                });
            // After the await, the master list is replaced, the filters are rebuilt for the active
            // year and the grid is redrawn. The balance texts and the pairing buttons follow from
            // the same loaded data.
            _vsechnyDoklady = data.doklady;
            _filtry.Nacist(_vsechnyDoklady, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();
            TxtPocatecniStav.Text = $"Počáteční stav: {data.pocatecni:N2} Kč";
            TxtZustatek.Text = $"Zůstatek všech pohybů k {NastaveniProgramu.PracovniDatum:dd.MM.yyyy}: {data.konecny:N2} Kč";
            AktualizovatTlacitkaParovani();
        }

        /// <summary>
        /// Synchronous counterpart of NacistDokladyAsync with no loading window. It reads tracked
        /// entities and refreshes the balances through AktualizovatZustatek.
        /// </summary>
        private void NacistDoklady()
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            _vsechnyDoklady = db.PokladniDoklady.OrderByDescending(p => p.Id).ToList();
            DoplnitCislaSparovanychFaktur(db, _vsechnyDoklady);

            _filtry.Nacist(_vsechnyDoklady, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();
            AktualizovatZustatek();
            AktualizovatTlacitkaParovani();
        }

        /// <summary>
        /// Recomputes the opening balance and the balance at the working date for the working
        /// date's year. It is also the handler of the working-date change event.
        /// </summary>
        private void AktualizovatZustatek()
        {
            using var db = new UcetniDatabaze();
            int rok = NastaveniProgramu.PracovniDatum.Year;
            var pocatecni = AgendaSluzba.NacistAgenduProRok(db, rok)?.PocatecniStavPokladna ?? 0m;
            var konecny = AgendaSluzba.SpocitatKonecnyStavPokladny(db, rok, NastaveniProgramu.PracovniDatum);
            TxtPocatecniStav.Text = $"Počáteční stav: {pocatecni:N2} Kč";
            TxtZustatek.Text = $"Zůstatek všech pohybů k {NastaveniProgramu.PracovniDatum:dd.MM.yyyy}: {konecny:N2} Kč";
        }

        /// <summary>
        /// Applies the search text first, then the year and quick filters. It binds the result to
        /// the grid and writes counts and the income and expense totals to the status line.
        /// </summary>
        private void FiltrovatTabulku()
        {
            // Returns early when _filtry or the search box does not exist yet, for instance while
            // the constructor is still running.
            if (_filtry == null || TxtHledat == null) return;

            // The text is trimmed, so "  12 " searches for "12". An empty or blank box keeps every
            // voucher.
            string hledany = TxtHledat.Text.Trim();

            // Case-insensitive substring match on number, person, description or variable symbol.
            // The nullable fields are skipped when null, while CisloDokladu is read directly.
            var zakladFiltru = _vsechnyDoklady.Where(p =>
                string.IsNullOrEmpty(hledany) ||
                p.CisloDokladu.Contains(hledany, StringComparison.OrdinalIgnoreCase) ||
                (p.JmenoOsoby != null && p.JmenoOsoby.Contains(hledany, StringComparison.OrdinalIgnoreCase)) ||
                (p.Popis != null && p.Popis.Contains(hledany, StringComparison.OrdinalIgnoreCase)) ||
                (p.VariabilniSymbol != null && p.VariabilniSymbol.Contains(hledany, StringComparison.OrdinalIgnoreCase)));

            var filtrovany = _filtry.Vyfiltrovat(zakladFiltru);

            TabulkaPokladniDoklady.ItemsSource = filtrovany;

            // Totals cover only the filtered vouchers: Castka is summed for Smer "Příjem" as
            // income and for "Výdej" as expense. A voucher with any other Smer value counts in
            // neither total.
            TxtStav.Text = $"Zobrazeno pokladních dokladů: {filtrovany.Count} (celkem v databázi: {_vsechnyDoklady.Count}) | " +
                           $"Příjmy: {filtrovany.Where(d => d.Smer == "Příjem").Sum(d => d.Castka):N2} Kč | " +
                           $"Výdaje: {filtrovany.Where(d => d.Smer == "Výdej").Sum(d => d.Castka):N2} Kč";
        }

        /// <summary>
        /// Prints one voucher. It re-reads the selected row so the PDF reflects the stored record,
        /// builds the PDF and opens it in a viewer, and any failure becomes an error message.
        /// </summary>
        private void BtnTisk_Click(object sender, RoutedEventArgs e)
        {
            // Each single-voucher command starts with JedinyVyber and stops when it returns false.
            if (!OvladaciPrvky.NabidkaObjednavek.JedinyVyber(TabulkaPokladniDoklady, this))
            {
                return;
            }

            if (TabulkaPokladniDoklady.SelectedItem is not PokladniDoklad smazanyZaznam)
            {
                MessageBox.Show("Vyberte pokladní doklad k tisku.", "Tisk", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);

                // A voucher removed since the last load throws here, and the catch turns that into
                // a message.
                var zaznam = db.PokladniDoklady.Find(smazanyZaznam.Id)
                    ?? throw new InvalidOperationException("Doklad již neexistuje.");

                var pdf = PdfTiskSluzba.GenerovatPokladniDokladPdf(db, zaznam, null);
                PdfTiskSluzba.OtevritPdfVProhlizeci(pdf, zaznam.CisloDokladu);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Doklad se nepodařilo vytisknout:\n" + ex.Message,
                    "Tisk", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates a voucher. The dialog shows a preview number, and the real number is allocated
        /// only after the user confirms, inside the transaction, from the income or expense series
        /// that matches the chosen direction.
        /// </summary>
        private void BtnNovy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);

                // A new voucher goes into the active accounting year and carries the working date
                // as its payment date.
                int rokDokladu = NastaveniProgramu.AktivniUcetniRok;

                // The number is only a preview from the income series. It is replaced below, so
                // the saved number can differ from what the dialog showed.
                var novyZaznam = new PokladniDoklad
                {
                    UcetniRok = rokDokladu,
                    CisloDokladu = CiselneRadySluzba.NahledDalsihoCisla(db, "PokladnaPrijem", rokDokladu),
                    DatumUhrady = NastaveniProgramu.PracovniDatum
                };

                var predkontace = db.Predkontace.OrderBy(p => p.Zkratka).ToList();
                PokladniDokladEditOkno? editOkno;
                // The loading window covers only the construction of the edit window and closes
                // before ShowDialog.
                using (NacitaciOkno.Zobrazit(this, "Připravuji nový pokladní doklad…"))
                {
                    editOkno = new PokladniDokladEditOkno(novyZaznam, predkontace) { Owner = this };
                }

                // Cancelling, or a null Vysledek, saves nothing; no transaction has been opened
                // yet.
                if (editOkno.ShowDialog() != true || editOkno.Vysledek == null) return;

                using var transaction = db.Database.BeginTransaction();
                string radaKod = editOkno.Vysledek.Smer == "Výdej"
                    ? "PokladnaVydej" : "PokladnaPrijem";

                editOkno.Vysledek.CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(
                    db, radaKod, editOkno.Vysledek.UcetniRok);
                db.PokladniDoklady.Add(editOkno.Vysledek);
                // This first SaveChanges writes the voucher row so that it has its key before the
                // pairing or the journal sync runs on it.
                db.SaveChanges();

                // A voucher paired in the dialog takes the pairing path, which asks about
                // overpayments. An unpaired voucher only gets its cash-journal entry synchronised.
                if (editOkno.VybranaFakturaId.HasValue)
                {
                    if (!SparovatFakturuVPokladne(db, editOkno.Vysledek,
                        editOkno.VybranaFakturaId.Value, editOkno.JeVydanaFaktura))
                    {
                        // Returning here disposes the transaction uncommitted, so the voucher
                        // saved above is rolled back as well.
                        return;
                    }
                }
                else
                {
                    PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, editOkno.Vysledek);
                }

                db.SaveChanges();
                transaction.Commit();

                // The reload is started without being awaited.
                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                // ZapisZakazanLicenciDialog gets the first chance at the exception and returns
                // true when it has dealt with it. Otherwise a generic error message is shown.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show("Pokladní doklad se nepodařilo uložit:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// U dokladu vzniklého v pokladně spáruje pokladní doklad s fakturou.
        /// </summary>
        private void BtnSparovat_Click(object sender, RoutedEventArgs e)
        {
            if (!OvladaciPrvky.NabidkaObjednavek.JedinyVyber(TabulkaPokladniDoklady, this))
            {
                return;
            }

            if (TabulkaPokladniDoklady.SelectedItem is not PokladniDoklad vybranyZaznam)
            {
                MessageBox.Show(this,
                    "Nejprve vyberte pokladní doklad ke spárování.",
                    "Spárovat s fakturou",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);

                // The voucher is re-read because the grid row can be stale. If the voucher has
                // disappeared, the user is told and the list is reloaded.
                var doklad = db.PokladniDoklady.Find(vybranyZaznam.Id);
                if (doklad == null)
                {
                    MessageBox.Show(this, "Pokladní doklad již neexistuje.", "Chyba", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    _ = NacistDokladyAsync();
                    return;
                }

                // Guards run in this order: a split-off overpayment voucher, a voucher created by
                // a bank transfer, a voucher already paired, and a voucher in a locked year. Each
                // one cannot be paired.
                if (doklad.ZdrojovyDokladPreplatkuId != null)
                {
                    // The message names the source voucher by its number, or by "ID n" when the
                    // source voucher no longer exists.
                    string cisloZdroje = db.PokladniDoklady.Find(
                        doklad.ZdrojovyDokladPreplatkuId.Value)?.CisloDokladu
                        ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}";
                    MessageBox.Show(this,
                        ParovaniDokladuSluzba.SestavitTextOchranyPreplatku(cisloZdroje),
                        "Oddělený přeplatek",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (doklad.BankovniDokladId != null)
                {
                    MessageBox.Show(this,
                        "Pokladní doklad z převodu z banky nelze párovat s fakturou.",
                        "Nelze spárovat",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                                
                if (doklad.VydanaFakturaId != null || doklad.PrijataFakturaId != null)
                {
                    MessageBox.Show(this, 
                        "Vybraný pokladní doklad je již spárován s fakturou.", 
                        "Spárovat s fakturou", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                    return;
                }

                if (AgendaSluzba.JeRokUzamceny(db, doklad.UcetniRok))
                {
                    MessageBox.Show(this,
                        "Párování záznamu v uzamčeném účetním roce nelze změnit.",
                        "Účetní rok je uzamčen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The invoice picker runs with no transaction open; only its confirmed choice
                // leads to a write.
                var dialog = new RucniVyberFakturyOkno(doklad, true)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && dialog.VybranaFakturaId != null)
                {
                    int fakturaId = dialog.VybranaFakturaId.Value;

                    // The pairing is written through a fresh context and transaction. It therefore
                    // works on the voucher as stored after the dialog closes, not on the entity
                    // read before it.
                    using var dbParovani = new UcetniDatabaze();
                    dbParovani.Inicializovat(vynutit: false);
                    using var transaction = dbParovani.Database.BeginTransaction();
                    
                    // Musíme original znovu načíst v novém kontextu
                    var freshDoklad = dbParovani.PokladniDoklady.Find(vybranyZaznam.Id)
                        ?? throw new InvalidOperationException("Pokladní doklad již neexistuje.");

                    if (!SparovatFakturuVPokladne(
                        dbParovani, freshDoklad, fakturaId, dialog.JeVydanaFaktura))
                    {
                        // A declined overpayment or a refused pairing leaves the transaction
                        // uncommitted, so nothing is written.
                        return;
                    }

                    dbParovani.SaveChanges();
                    transaction.Commit();

                    _ = NacistDokladyAsync();
                }
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show(this,
                    "Pokladní doklad se nepodařilo spárovat:\n" + ex.Message,
                    "Chyba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Spáruje pokladní doklad s fakturou, přeplatek nechá nejprve potvrdit uživatelem.
        /// </summary>
        private bool SparovatFakturuVPokladne(
            UcetniDatabaze db,
            PokladniDoklad pokladniDoklad,
            int fakturaId,
            bool jeVydanaFaktura)
        {
            // First checks whether the voucher's amount exceeds what the invoice still needs. Only
            // an overpayment asks the user, and a Yes is passed on as povolitPreplatek.
            var infoPreplatku = ParovaniDokladuSluzba.OveritPreplatek(
                db, pokladniDoklad.Castka, fakturaId, jeVydanaFaktura);
            bool povolitPreplatek = false;
            if (infoPreplatku.JePreplatek)
            {
                var odpoved = MessageBox.Show(
                    this,
                    ParovaniDokladuSluzba.SestavitTextPotvrzeniPreplatku(
                        pokladniDoklad.Castka, infoPreplatku),
                    "Přeplatek na faktuře",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (odpoved != MessageBoxResult.Yes)
                {
                    return false;
                }

                povolitPreplatek = true;
            }

            // The method returns false without saving when the user declines or the service
            // refuses, and callers then skip their commit. On success, saving is still left to the
            // caller.
            var vysledek = ParovaniDokladuSluzba.SparovatPokladniDoklad(
                db, pokladniDoklad, fakturaId, jeVydanaFaktura, povolitPreplatek);
            if (!vysledek.Uspech)
            {
                MessageBox.Show(
                    this,
                    vysledek.Chyba ?? "Pokladní doklad nelze spárovat.",
                    "Nelze spárovat",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Three outcomes are reported. The voucher was split with the surplus moved to a
            // separate non-tax voucher, or it was a partial payment with an amount left to pay, or
            // it paid the invoice in full.
            if (vysledek.BylRozdelenPreplatek)
            {
                MessageBox.Show(
                    this,
                    $"Faktura č. {vysledek.CisloFaktury} byla plně uhrazena " +
                    $"({pokladniDoklad.Castka:N2} Kč).\n\n" +
                    $"Přeplatek {vysledek.CastkaPreplatku:N2} Kč byl oddělen " +
                    $"jako nedaňový pokladní doklad {vysledek.CisloDokladuPreplatku}.",
                    "Doklad rozdělen a spárován",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else if (vysledek.BylaCastecnaUhrada)
            {
                MessageBox.Show(
                    this,
                    $"Částečná úhrada {pokladniDoklad.Castka:N2} Kč byla spárována " +
                    $"s fakturou č. {vysledek.CisloFaktury}.\n\n" +
                    $"Na faktuře zbývá doplatit: {vysledek.ZbyvaDoplatit:N2} Kč.",
                    "Částečná úhrada spárována",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    this,
                    "Doklad byl úspěšně spárován a faktura č. " +
                    $"{vysledek.CisloFaktury} je plně uhrazena.",
                    "Hotovo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return true;
        }

        /// <summary>
        /// Unpairs the selected voucher after a confirmation that mentions any linked overpayment
        /// voucher. The service is called with true here, and the message states that the voucher
        /// itself is kept.
        /// </summary>
        private void BtnZrusitSparovani_Click(object sender, RoutedEventArgs e)
        {
            if (!OvladaciPrvky.NabidkaObjednavek.JedinyVyber(TabulkaPokladniDoklady, this))
            {
                return;
            }

            if (TabulkaPokladniDoklady.SelectedItem is not PokladniDoklad vybranyZaznam)
            {
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);

                var doklad = db.PokladniDoklady.Find(vybranyZaznam.Id);
                if (doklad == null)
                {
                    return;
                }

                // A split-off overpayment voucher cannot be unpaired on its own. The button can be
                // enabled for such a voucher, so the click shows the protection text instead.
                if (doklad.ZdrojovyDokladPreplatkuId != null)
                {
                    string cisloZdroje = db.PokladniDoklady.Find(
                        doklad.ZdrojovyDokladPreplatkuId.Value)?.CisloDokladu
                        ?? $"ID {doklad.ZdrojovyDokladPreplatkuId.Value}";
                    MessageBox.Show(this,
                        ParovaniDokladuSluzba.SestavitTextOchranyPreplatku(cisloZdroje),
                        "Oddělený přeplatek",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (doklad.VydanaFakturaId == null && doklad.PrijataFakturaId == null)
                {
                    MessageBox.Show(this,
                        "Vybraný pokladní doklad není spárován s fakturou.",
                        "Zrušení párování",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // When a linked overpayment voucher exists, the confirmation switches to the
                // service's text, which lists both vouchers and their amounts.
                var preplatek = ParovaniDokladuSluzba.NajitNavazanyPreplatekPokladny(
                    db, doklad.Id);
                string zprava =
                    "Opravdu chcete zrušit párování pokladního dokladu "
                    + $"{doklad.CisloDokladu} s fakturou? Pokladní doklad zůstane zachován a úhrada faktury se přepočítá.";
                if (preplatek != null)
                {
                    zprava = ParovaniDokladuSluzba
                        .SestavitTextPotvrzeniZruseniSPreplatkem(
                            doklad.CisloDokladu,
                            doklad.Castka,
                            preplatek.CisloDokladu,
                            preplatek.Castka)
                        + "\n\nChcete pokračovat?";
                }

                if (MessageBox.Show(
                    this,
                    zprava,
                    "Zrušit párování",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The transaction starts only after the user confirms. If the service refuses, the
                // method returns without committing.
                using var transaction = db.Database.BeginTransaction();
                var (uspech, chyba) = ParovaniDokladuSluzba
                    .ZrusitParovaniPokladnihoDokladu(db, doklad, true);
                if (!uspech)
                {
                    MessageBox.Show(this,
                        chyba ?? "Párování nelze zrušit.",
                        "Zrušení párování",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                db.SaveChanges();
                transaction.Commit();

                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show(this,
                    "Párování se nepodařilo zrušit:\n" + ex.Message,
                    "Chyba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnUpravit_Click(object sender, RoutedEventArgs e)
        {
            UpravitVybrany();
        }

        /// <summary>
        /// Edits the selected voucher. It blocks bank-transfer and overpayment vouchers, lets
        /// PokladniDokladEditOkno change the tracked entity, and then unpairs, pairs or adjusts the
        /// paired invoice's paid amount. All of this is committed in one transaction.
        /// </summary>
        private void UpravitVybrany()
        {
            if (!OvladaciPrvky.NabidkaObjednavek.JedinyVyber(TabulkaPokladniDoklady, this))
            {
                return;
            }

            if (TabulkaPokladniDoklady.SelectedItem is not PokladniDoklad vybranyZaznam)
            {
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);

                var zaznam = db.PokladniDoklady.Find(vybranyZaznam.Id)
                    ?? throw new InvalidOperationException("Pokladní doklad už v databázi neexistuje.");
                // A bank-transfer voucher throws, so the catch shows the message that directs the
                // user to cancel the transfer in the bank vouchers.
                if (zaznam.BankovniDokladId != null)
                {
                    throw new InvalidOperationException("Tento pokladní doklad vznikl převodem z bankovního dokladu a nelze jej samostatně měnit. Zrušte převod v Bankovních dokladech.");
                }
                if (zaznam.ZdrojovyDokladPreplatkuId != null)
                {
                    string cisloZdroje = db.PokladniDoklady.Find(
                        zaznam.ZdrojovyDokladPreplatkuId.Value)?.CisloDokladu
                        ?? $"ID {zaznam.ZdrojovyDokladPreplatkuId.Value}";
                    MessageBox.Show(this,
                        ParovaniDokladuSluzba.SestavitTextOchranyPreplatku(cisloZdroje),
                        "Oddělený přeplatek",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The amount and the pairing state are captured before the dialog. The dialog
                // edits this tracked entity, and its Castka afterwards is read as the new amount.
                var predchoziStavDokladu = zaznam.Castka;
                bool zaznamJeSparovan = zaznam.VydanaFakturaId != null ||
                                        zaznam.PrijataFakturaId != null;

                PokladniDokladEditOkno? editOkno;
                using (NacitaciOkno.Zobrazit(this, "Načítám pokladní doklad…"))
                {
                    editOkno = new PokladniDokladEditOkno(
                        zaznam,
                        db.Predkontace.OrderBy(p => p.Zkratka).ToList())
                    { Owner = this };
                }

                // A cancelled dialog returns without SaveChanges, so any edits to the entity are
                // dropped together with the context.
                if (!editOkno.ShowDialog().GetValueOrDefault())
                {
                    return;
                }

                using var transaction = db.Database.BeginTransaction();

                // Three cases follow. The voucher is unpaired on request; or it is paired when it
                // was unpaired and an invoice was picked; or the pairing is kept and the invoice's
                // paid amount moves from the old to the new voucher amount.
                if (zaznamJeSparovan && editOkno.PozadavekOdparovatFakturu)
                {
                    var preplatek = ParovaniDokladuSluzba.NajitNavazanyPreplatekPokladny(
                        db, zaznam.Id);
                    if (preplatek != null)
                    {
                        string potvrzeni = ParovaniDokladuSluzba
                            .SestavitTextPotvrzeniZruseniSPreplatkem(
                                zaznam.CisloDokladu,
                                predchoziStavDokladu,
                                preplatek.CisloDokladu,
                                preplatek.Castka)
                            + "\n\nChcete pokračovat?";
                        if (MessageBox.Show(this, potvrzeni, "Odpárovat fakturu",
                            MessageBoxButton.YesNo, MessageBoxImage.Question)
                            != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }

                    // Restores the pre-edit amount before unpairing, so the unpairing works with
                    // the amount the voucher had when it was loaded. In this case an amount typed
                    // in the dialog is overwritten.
                    zaznam.Castka = predchoziStavDokladu;
                    var (uspech, chyba) = ParovaniDokladuSluzba
                        .ZrusitParovaniPokladnihoDokladu(db, zaznam, vymazatPredkontaci: true);
                    if (!uspech)
                    {
                        throw new InvalidOperationException(chyba ?? "Fakturu nelze odpárovat.");
                    }
                }
                else if (!zaznamJeSparovan && editOkno.VybranaFakturaId.HasValue)
                {
                    if (!SparovatFakturuVPokladne(
                        db,
                        zaznam,
                        editOkno.VybranaFakturaId.Value,
                        editOkno.JeVydanaFaktura))
                    {
                        return;
                    }
                }
                else
                {
                    // For a paired voucher, the invoice's paid total is shifted by the amount
                    // change before the cash-journal entry is synchronised. An unpaired voucher
                    // only gets the sync.
                    if (zaznam.PrijataFakturaId != null)
                    {
                        ZmenitUhraduPrijateFaktury(db, zaznam, predchoziStavDokladu, zaznam.Castka);
                    }
                    else if (zaznam.VydanaFakturaId != null)
                    {
                        ZmenitUhraduVydaneFaktury(db, zaznam, predchoziStavDokladu, zaznam.Castka);
                    }

                    PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, zaznam);
                }
                db.SaveChanges();
                transaction.Commit();

                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show("Pokladní doklad se nepodařilo upravit:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected voucher through ParovaniDokladuSluzba. The confirmation first warns
        /// about the invoice pairing and about a linked overpayment voucher that is removed along
        /// with it.
        /// </summary>
        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            if (!OvladaciPrvky.NabidkaObjednavek.JedinyVyber(TabulkaPokladniDoklady, this))
            {
                return;
            }

            if (TabulkaPokladniDoklady.SelectedItem is not PokladniDoklad smazanyZaznam)
            {
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);

                PokladniDoklad original = db.PokladniDoklady.Find(smazanyZaznam.Id)
                    ?? throw new InvalidOperationException("Pokladní doklad už v databázi neexistuje.");
                // A split-off overpayment voucher cannot be deleted alone, and the message names
                // the voucher it was split from.
                if (original.ZdrojovyDokladPreplatkuId != null)
                {
                    string cisloZdroje = db.PokladniDoklady.Find(
                        original.ZdrojovyDokladPreplatkuId.Value)?.CisloDokladu
                        ?? $"ID {original.ZdrojovyDokladPreplatkuId.Value}";
                    MessageBox.Show(
                        this,
                        ParovaniDokladuSluzba
                            .SestavitTextOchranyPreplatku(cisloZdroje),
                        "Nelze smazat přeplatek samostatně",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var preplatek = ParovaniDokladuSluzba.NajitNavazanyPreplatekPokladny(
                    db, original.Id);
                string zprava = $"Opravdu chcete smazat pokladní doklad {original.CisloDokladu} ({original.Castka:N2} Kč)?";
                if (original.VydanaFakturaId.HasValue || original.PrijataFakturaId.HasValue)
                {
                    zprava += "\n\nDoklad je spárován s fakturou. Jeho částka bude odečtena od evidované úhrady faktury.";
                }
                if (preplatek != null)
                {
                    zprava += "\n\nSoučasně bude odstraněn i navázaný doklad přeplatku "
                        + $"{preplatek.CisloDokladu} ({preplatek.Castka:N2} Kč) včetně zápisu v peněžním deníku.";
                }

                if (MessageBox.Show(
                    this,
                    zprava,
                    "Potvrzení smazání",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                using var transaction = db.Database.BeginTransaction();
                // The service carries out the deletion. If it refuses, the transaction is left
                // uncommitted and the reason is shown.
                var (uspech, chyba) = ParovaniDokladuSluzba.SmazatPokladniDoklad(db, original);
                if (!uspech)
                {
                    MessageBox.Show(
                        this,
                        chyba ?? "Pokladní doklad nelze smazat.",
                        "Nelze smazat",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                db.SaveChanges();
                transaction.Commit();

                _ = NacistDokladyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                {
                    return;
                }

                MessageBox.Show("Pokladní doklad se nepodařilo smazat:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Změní evidovanou úhradu přijaté faktury podle změny částky jejího pokladního dokladu.
        /// </summary>
        private static void ZmenitUhraduPrijateFaktury(
            UcetniDatabaze db,
            PokladniDoklad doklad,
            decimal puvodniCastka,
            decimal novaCastka)
        {
            // Called only when PrijataFakturaId is set, hence the null-forgiving read.
            int fakturaId = doklad.PrijataFakturaId!.Value;

            var faktura = db.PrijateFaktury.Find(fakturaId)
                ?? throw new InvalidOperationException(
                    "Navázaná faktura neexistuje. Proveďte audit dat.");

            // The other payments of the same invoice are bank vouchers with Smer "Výdaj" and other
            // cash vouchers with Smer "Výdej", excluding this one.
            var souvisejiciBanka = db.BankovniDoklady
                .Where(d => d.PrijataFakturaId == fakturaId && d.Smer == "Výdaj")
                .ToList();

            var souvisejiciPokladna = db.PokladniDoklady
                .Where(d => d.PrijataFakturaId == fakturaId
                    && d.Id != doklad.Id
                    && d.Smer == "Výdej")
                .ToList();

            decimal jinaSouvisejiciUhrada =
                souvisejiciBanka.Sum(d => d.Castka) +
                souvisejiciPokladna.Sum(d => d.Castka);

            // A consistency check runs before anything changes. This voucher must be an expense
            // with a positive old amount, and the invoice's paid total must cover all linked
            // payments; for example, bank 400 plus old 600 needs UhrazenoCelkem of at least 1000.
            if (doklad.Smer != "Výdej"
                || puvodniCastka <= 0
                || faktura.UhrazenoCelkem < jinaSouvisejiciUhrada + puvodniCastka)
            {
                throw new InvalidOperationException(
                    "Částky navázaných úhrad nesouhlasí s fakturou. Proveďte audit dat.");
            }

            // The old amount is swapped for the new one: paid 1000, old 600 and new 500 give 900.
            decimal novaCelkovaUhrada =
                faktura.UhrazenoCelkem - puvodniCastka + novaCastka;

            // Only an increase is limited by the invoice total. With CelkemSDph 1000 and paid
            // 1000, raising 600 to 700 gives 1100 and throws, while a decrease always passes.
            if (novaCastka > puvodniCastka && novaCelkovaUhrada > faktura.CelkemSDph)
            { 
                throw new InvalidOperationException(
                    "Částka by překročila zbývající úhradu faktury.");
            }

            faktura.UhrazenoCelkem = novaCelkovaUhrada;

            // Collects the dates of all linked payments, adding this voucher's date only when its
            // new amount is positive.
            var prislusenstvi = souvisejiciBanka.Select(d => d.DatumUhrady)
                .Concat(souvisejiciPokladna.Select(d => d.DatumUhrady))
                .ToList();
            if (novaCastka > 0)
            {
                prislusenstvi.Add(doklad.DatumUhrady);
            }

            // Below the invoice total the payment date is cleared. At or above the total, the date
            // becomes the latest linked date only when the paid total equals the linked payments
            // exactly; for example, total 1000, bank 400 and the voucher changed from 700 to 600
            // give 1000 = 400 + 600. In any other case the existing date is kept.
            if (novaCelkovaUhrada < faktura.CelkemSDph)
            {
                faktura.DatumUhrady = null;
            }
            else if (novaCelkovaUhrada == jinaSouvisejiciUhrada + novaCastka && prislusenstvi.Count > 0)
            {
                // Data úhrady se bere pouze u plně uhrazené faktury.
                faktura.DatumUhrady = prislusenstvi.Max();
            }
        }

        /// <summary>
        /// Změní evidovanou úhradu vydané faktury podle změny částky jejího pokladního příjmu.
        /// </summary>
        private static void ZmenitUhraduVydaneFaktury(
            UcetniDatabaze db,
            PokladniDoklad doklad,
            decimal puvodniCastka,
            decimal novaCastka)
        {
            // Works like ZmenitUhraduPrijateFaktury but for issued invoices. Incoming bank
            // vouchers and cash vouchers with Smer "Příjem" count as the other payments, and this
            // voucher must itself be an income.
            int fakturaId = doklad.VydanaFakturaId!.Value;

            var faktura = db.VydaneFaktury.Find(fakturaId)
                ?? throw new InvalidOperationException(
                    "Navázaná vydaná faktura neexistuje. Proveďte audit dat.");

            var souvisejiciBanka = db.BankovniDoklady
                .Where(d => d.VydanaFakturaId == fakturaId && d.Smer == "Příjem")
                .ToList();

            var souvisejiciPokladna = db.PokladniDoklady
                .Where(d => d.VydanaFakturaId == fakturaId
                    && d.Id != doklad.Id
                    && d.Smer == "Příjem")
                .ToList();

            decimal jinaSouvisejiciUhrada =
                souvisejiciBanka.Sum(d => d.Castka) +
                souvisejiciPokladna.Sum(d => d.Castka);

            if (doklad.Smer != "Příjem"
                || puvodniCastka <= 0
                || faktura.UhrazenoCelkem < jinaSouvisejiciUhrada + puvodniCastka)
            {
                throw new InvalidOperationException(
                    "Částky navázaných úhrad nesouhlasí s fakturou. Proveďte audit dat.");
            }

            // Uses the same arithmetic as for received invoices. Paid 1200 on a 1200 invoice, with
            // old 500 and new 300, gives 1000, which then clears the payment date.
            decimal novaCelkovaUhrada =
                faktura.UhrazenoCelkem - puvodniCastka + novaCastka;

            // An increase beyond CelkemSDph throws; a decrease is never limited.
            if (novaCastka > puvodniCastka && novaCelkovaUhrada > faktura.CelkemSDph)
            {
                throw new InvalidOperationException(
                    "Částka by překročila zbývající úhradu faktury.");
            }

            faktura.UhrazenoCelkem = novaCelkovaUhrada;

            var prislusenstvi = souvisejiciBanka.Select(d => d.DatumUhrady)
                .Concat(souvisejiciPokladna.Select(d => d.DatumUhrady))
                .ToList();
            if (novaCastka > 0)
            {
                prislusenstvi.Add(doklad.DatumUhrady);
            }

            // The payment date follows the rule for received invoices: it is cleared below the
            // total and set to the latest linked date only when the paid total is exactly the
            // linked sum.
            if (novaCelkovaUhrada < faktura.CelkemSDph)
            {
                faktura.DatumUhrady = null;
            }
            else if (novaCelkovaUhrada == jinaSouvisejiciUhrada + novaCastka
                && prislusenstvi.Count > 0)
            {
                faktura.DatumUhrady = prislusenstvi.Max();
            }
        }

        /// <summary>
        /// Developer-only bulk delete of cash vouchers, written with a single SaveChanges. Vouchers
        /// created by bank transfers are always skipped and counted.
        /// </summary>
        private void BtnVymazatVse_Click(object sender, RoutedEventArgs e)
        {
            var odpoved = MessageBox.Show(
                "Opravdu chcete VYPRAZDNIT tabulku pokladních dokladů?\nTato akce nevratně smaže všechny záznamy v databázi!",
                "⚠\uFE0F Vývojářské čištění dat",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (odpoved == MessageBoxResult.Yes)
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);

                var vsechny = db.PokladniDoklady.ToList();
                // For example, with 5 vouchers of which 2 came from bank transfers, 3 are
                // candidates and the final message reports 2 skipped.
                int prevodyPreskoceny = vsechny.Count(d => d.BankovniDokladId != null);
                var doklady = vsechny.Where(d => d.BankovniDokladId == null).ToList();
                // The whole operation is refused if any candidate lies in a locked year or is
                // paired with an invoice, so nothing is deleted in part. The locked-year check
                // runs before the empty-list check.
                if (doklady.Any(d => AgendaSluzba.JeRokUzamceny(db, d.UcetniRok)))
                {
                    MessageBox.Show(
                        "Čištění nelze provést, protože pokladna obsahuje doklady z uzamčeného účetního roku.",
                        "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (doklady.Count == 0)
                {
                    MessageBox.Show(this, "Všechny pokladní doklady jsou převody z banky a byly ponechány beze změny.",
                        "Převody zachovány", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (doklady.Any(d => d.VydanaFakturaId != null || d.PrijataFakturaId != null))
                {
                    MessageBox.Show(
                        "Hromadné mazání nelze provést, dokud pokladní doklady souvisejí s fakturami. Smažte je jednotlivě.",
                        "Nelze vymazat doklady", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Cash-journal entries are removed for each voucher before the vouchers themselves
                // are removed, and one SaveChanges follows.
                foreach (var doklad in doklady)
                {
                    PenezniDenikSluzba.SmazatProPokladniDoklad(db, doklad.Id);
                }
                db.PokladniDoklady.RemoveRange(doklady);
                db.SaveChanges();

                // The message about skipped transfers appears while the reload runs unawaited.
                _ = NacistDokladyAsync();
                if (prevodyPreskoceny > 0)
                {
                    MessageBox.Show(this,
                        $"Smazání dokončeno. {prevodyPreskoceny} pokladních dokladů propojených s bankou bylo kvůli zachování převodu přeskočeno.",
                        "Převody zachovány", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Every keystroke refilters the in-memory list; no database query is made.
        /// </summary>
        private void TxtHledat_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            FiltrovatTabulku();
        }

        /// <summary>
        /// Otevře podrobnosti dokladu odpovídající právě vybranému řádku.
        /// </summary>
        private void OtevritPodrobnosti()
        {
            // Uses SelectedItem directly, with no single-selection check as the editing commands
            // have.
            if (TabulkaPokladniDoklady.SelectedItem is not PokladniDoklad vybrany)
            {
                return;
            }

            try
            {
                var okno = new PodrobnostiDokladuOkno(
                    DruhPodrobnosti.PokladniDoklad, vybrany.Id)
                {
                    Owner = this
                };
                okno.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Podrobnosti dokladu se nepodařilo načíst:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TabulkaPokladniDoklady_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AktualizovatTlacitkaParovani();
        }

        /// <summary>
        /// Enables the pairing buttons from the current selection. Distinct with Take(2) is enough
        /// to tell exactly one voucher from none or several.
        /// </summary>
        private void AktualizovatTlacitkaParovani()
        {
            // Returns while any of the named controls is still null.
            if (BtnZrusitSparovani == null
                || BtnSparovat == null
                || TabulkaPokladniDoklady == null)
            {
                return;
            }

            var vybrany = TabulkaPokladniDoklady.SelectedItems
                .OfType<PokladniDoklad>()
                .Distinct()
                .Take(2)
                .ToList();
            PokladniDoklad? jedenVybrany = vybrany.Count == 1 ? vybrany[0] : null;

            // Unpair is enabled for paired vouchers and also for split-off overpayment vouchers,
            // whose click then shows the protection text. Pair is enabled only for unpaired
            // vouchers that come neither from a bank transfer nor from an overpayment split.
            // Locked years are checked only on click.
            BtnZrusitSparovani.IsEnabled = jedenVybrany != null
                && (jedenVybrany.VydanaFakturaId != null
                    || jedenVybrany.PrijataFakturaId != null
                    || jedenVybrany.ZdrojovyDokladPreplatkuId != null);
            BtnSparovat.IsEnabled = jedenVybrany != null
                && jedenVybrany.VydanaFakturaId == null
                && jedenVybrany.PrijataFakturaId == null
                && jedenVybrany.BankovniDokladId == null
                && jedenVybrany.ZdrojovyDokladPreplatkuId == null;
        }

        private void TabulkaPokladniDoklady_MouseDoubleClick(
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            // Mimo tělo tabulky nemá prázdné místo pod posledním dokladem smysl.
            var tabulka = (System.Windows.Controls.DataGrid)sender;
            // Finds the row that contains the clicked element. A double-click on a column header
            // or outside any row gives null and does nothing.
            var radek = System.Windows.Controls.ItemsControl.ContainerFromElement(
                tabulka, e.OriginalSource as DependencyObject)
                as System.Windows.Controls.DataGridRow;
            if (radek != null)
            {
                UpravitVybrany();
            }
        }

        /// <summary>
        /// Klávesou Enter upraví a klávesou Delete smaže vybraný pokladní doklad.
        /// </summary>
        private void TabulkaPokladniDoklady_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Klávesa Delete funguje stejně jako tlačítko Smazat.
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                // Marking Delete as handled keeps the grid from acting on it; the button handler
                // then asks for confirmation.
                e.Handled = true;
                BtnSmazat_Click(sender, e);
                return;
            }

            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            // Marking Enter as handled in the preview phase stops the grid from moving the
            // selection to the next row before the edit opens.
            e.Handled = true;
            UpravitVybrany();
        }
    }
}
