/*
 * Shows cash-book entries in a grid with year tabs, quick filters, a tax filter, text search and
 * totals. NacistZaznamyAsync reads all entries inside a loading window, marks entries paired with
 * an invoice through their bank or cash document, and hands the list to FiltryDokladu.
 * FiltrovatTabulku narrows that cached list and recomputes the totals. Adding, deleting, clearing
 * and the bulk fix each write through a short-lived UcetniDatabaze context and then reload
 * everything through NacistZaznamyAsync. Deleting is limited to manual entries with no bank or
 * cash link whose accounting year is not locked.
 */
using System.Windows;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PenezniDenikOkno : Window
    {
        /// <summary>
        /// Unfiltered result of the last load; FiltrovatTabulku always starts from this list, so
        /// changing filters never queries the database.
        /// </summary>
        private List<PenezniDenikZaznam> _vsechnyZaznamy = new List<PenezniDenikZaznam>();
        /// <summary>
        /// Stays null until the constructor builds it; FiltrovatTabulku returns early while it is
        /// null.
        /// </summary>
        private FiltryDokladu<PenezniDenikZaznam>? _filtry;

        public PenezniDenikOkno()
        {
            InitializeComponent();

            // Year tabs go into OuskaRoku and quick filters into RychleFiltry, grouped by
            // UcetniRok; FiltrovatTabulku is the callback, so clicking a tab or a quick filter
            // refilters the grid.
            _filtry = new FiltryDokladu<PenezniDenikZaznam>(OuskaRoku, RychleFiltry,
                p => p.UcetniRok, FiltryPohybu.Denik(), FiltrovatTabulku, false);

            // The separator and the bulk-clear button are shown only in developer mode.
            bool vyvojar = NastaveniProgramu.JeVyvojar;
            SepVyvojar.Visibility = vyvojar ? Visibility.Visible : Visibility.Collapsed;
            BtnVymazatVse.Visibility = vyvojar ? Visibility.Visible : Visibility.Collapsed;

            // FiltrovatTabulku compares these exact strings, so renaming an item here silently
            // turns that choice into "show all". Setting SelectedIndex raises SelectionChanged,
            // which refilters the still-empty list.
            CmbDanovyFiltr.ItemsSource = new[] { "Vše", "Pouze daňové", "Pouze nedaňové" };
            CmbDanovyFiltr.SelectedIndex = 0;

            UplatnitSirkySloupcuZobrazeni();
            // The event is static, so the Closed handler unsubscribes; otherwise the settings
            // would keep a reference to the closed window and keep resizing its columns.
            NastaveniProgramu.ZobrazeniTabulekZmeneno += UplatnitSirkySloupcuZobrazeni;
            Closed += (_, _) => NastaveniProgramu.ZobrazeniTabulekZmeneno -= UplatnitSirkySloupcuZobrazeni;

            // Loading waits for Loaded so the loading window can use this already shown window as
            // its owner.
            Loaded += async (_, _) => await NacistZaznamyAsync();
        }

        /// <summary>
        /// Each column gets two widths and a flag from the display settings; the flag decides which
        /// of the two widths applies, e.g. ColSmer gets 46 or 78.
        /// </summary>
        private void UplatnitSirkySloupcuZobrazeni()
        {
            // The settings event may be raised off the UI thread; column widths can only be
            // changed on the dispatcher thread, so the method re-posts itself there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)UplatnitSirkySloupcuZobrazeni); return; }
            bool ciselneSmery = NastaveniProgramu.JeSmerVTextu == false;
            bool ikonyStavu = NastaveniProgramu.ZobrazovatStavoveIkony;
            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColSmer, 46, 78, ciselneSmery);
            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColAgenda, 44, 90, ikonyStavu);
            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColDanovy, 44, 75, ikonyStavu);
            NastaveniZobrazeniBinding.NastavitSirkuSloupce(ColStav, 48, 145, ikonyStavu);
        }

        private async Task NacistZaznamyAsync()
        {
            // The context is created and disposed inside the loader lambda. Rows are untracked
            // because they are only displayed, and are sorted newest first, with the higher Id
            // first for entries on the same date.
            _vsechnyZaznamy = await NacitaciOkno.NacistAsync(this, "Načítám peněžní deník…", () =>
            {
                using UcetniDatabaze db = new UcetniDatabaze();
                db.Inicializovat(false);
                List<PenezniDenikZaznam> zaznamy = db.PenezniDenikZaznamy
                    .AsNoTracking()
                    .OrderByDescending(p => p.Datum)
                    .ThenByDescending(p => p.Id)
                    .ToList();
                // Invoice links must be resolved before the context is disposed at the end of the
                // lambda.
                DoplnitVazbyFaktur(db, zaznamy);
                return zaznamy;
            });
            // Year tabs are rebuilt from the fresh list with the active accounting year
            // preselected, then the grid is refiltered.
            _filtry?.Nacist(_vsechnyZaznamy, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();
        }

        /// <summary>
        /// Loads invoice numbers and the invoice-linked bank and cash documents into dictionaries,
        /// using four queries however many entries there are, then matches entries in memory. A
        /// bank link wins: a matched entry skips the cash check. Within a document, the issued
        /// invoice is tried before the received one. Example: an entry with BankovniDokladId 7,
        /// whose document 7 has VydanaFakturaId 3, gets issued invoice 3's number. If the invoice
        /// id is missing from the dictionary, the entry is still flagged as paired but its number
        /// stays null. Entries whose document has no invoice link are left unchanged.
        /// </summary>
        private static void DoplnitVazbyFaktur(UcetniDatabaze db, List<PenezniDenikZaznam> zaznamy)
        {
            Dictionary<int, string> vydane = db.VydaneFaktury.AsNoTracking()
                .Select(f => new { f.Id, f.CisloDokladu })
                .ToDictionary(f => f.Id, f => f.CisloDokladu);
            Dictionary<int, string> prijate = db.PrijateFaktury.AsNoTracking()
                .Select(f => new { f.Id, f.CisloDokladu })
                .ToDictionary(f => f.Id, f => f.CisloDokladu);
            Dictionary<int, (int Id, int? VydanaFakturaId, int? PrijataFakturaId)> bankDoklady =
                db.BankovniDoklady.AsNoTracking()
                  .Where(d => d.VydanaFakturaId != null || d.PrijataFakturaId != null)
                  .Select(d => new { d.Id, d.VydanaFakturaId, d.PrijataFakturaId })
                  .ToDictionary(d => d.Id, d => (d.Id, d.VydanaFakturaId, d.PrijataFakturaId));
            Dictionary<int, (int Id, int? VydanaFakturaId, int? PrijataFakturaId)> pokladniDoklady =
                db.PokladniDoklady.AsNoTracking()
                  .Where(d => d.VydanaFakturaId != null || d.PrijataFakturaId != null)
                  .Select(d => new { d.Id, d.VydanaFakturaId, d.PrijataFakturaId })
                  .ToDictionary(d => d.Id, d => (d.Id, d.VydanaFakturaId, d.PrijataFakturaId));
            foreach (PenezniDenikZaznam zaznam in zaznamy)
            {
                if (zaznam.BankovniDokladId != null
                    && bankDoklady.TryGetValue(zaznam.BankovniDokladId.Value, out var doklad))
                {
                    zaznam.JeSparovanoSFakturou = true;
                    zaznam.CisloSparovaneFaktury = doklad.VydanaFakturaId != null
                        && vydane.TryGetValue(doklad.VydanaFakturaId.Value, out string? cv) ? cv
                        : doklad.PrijataFakturaId != null
                            && prijate.TryGetValue(doklad.PrijataFakturaId.Value, out string? cp) ? cp
                        : null;
                    // Prevents a cash-document match from overwriting the bank-document result.
                    continue;
                }
                if (zaznam.PokladniDokladId != null
                    && pokladniDoklady.TryGetValue(zaznam.PokladniDokladId.Value, out var pokladna))
                {
                    zaznam.JeSparovanoSFakturou = true;
                    zaznam.CisloSparovaneFaktury = pokladna.VydanaFakturaId != null
                        && vydane.TryGetValue(pokladna.VydanaFakturaId.Value, out string? cv) ? cv
                        : pokladna.PrijataFakturaId != null
                            && prijate.TryGetValue(pokladna.PrijataFakturaId.Value, out string? cp) ? cp
                        : null;
                }
            }
        }

        private void NacistZaznamy()
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            _vsechnyZaznamy = db.PenezniDenikZaznamy
                .OrderByDescending(p => p.Datum)
                .ThenByDescending(p => p.Id)
                .ToList();
            DoplnitVazbyFaktur(db, _vsechnyZaznamy);
            _filtry?.Nacist(_vsechnyZaznamy, NastaveniProgramu.AktivniUcetniRok);
            FiltrovatTabulku();
        }

        private void FiltrovatTabulku()
        {
            // Guards against TextChanged or SelectionChanged firing before the constructor has
            // created the filters or controls.
            if (_filtry == null || CmbDanovyFiltr == null || TxtHledat == null) return;
            var hledat = TxtHledat.Text.Trim();
            string? danovyFiltr = CmbDanovyFiltr.SelectedItem as string;

            // Any selection other than the two tax choices, including null, keeps every entry.
            // Search is case-insensitive over document number, description and journal column. An
            // empty or whitespace-only search matches all.
            IEnumerable<PenezniDenikZaznam> filtrovane = _vsechnyZaznamy.Where(p =>
                (danovyFiltr == "Pouze daňové" ? p.JeDanovy
                    : danovyFiltr == "Pouze nedaňové" ? !p.JeDanovy
                    : true)
                && (string.IsNullOrEmpty(hledat)
                    || p.CisloDokladu.Contains(hledat, StringComparison.OrdinalIgnoreCase)
                    || p.Popis.Contains(hledat, StringComparison.OrdinalIgnoreCase)
                    || p.SloupecDeniku.Contains(hledat, StringComparison.OrdinalIgnoreCase)));

            // Year tabs and quick filters are applied last, and the grid and all totals use this
            // final list.
            List<PenezniDenikZaznam> vyfiltrovane = _filtry.Vyfiltrovat(filtrovane);
            TabulkaPenezniDenik.ItemsSource = vyfiltrovane;

            // Only Smer values "Prijem" and "Vydej" are summed, so an entry with any other
            // direction appears in the grid but in no total. Example: taxable income 10 000 and
            // taxable expenses 4 000 give a tax base of 6 000.
            decimal danPrijem = vyfiltrovane.Where(p => p.JeDanovy && p.Smer == "Prijem").Sum(p => p.Castka);
            decimal danVydej = vyfiltrovane.Where(p => p.JeDanovy && p.Smer == "Vydej").Sum(p => p.Castka);
            decimal nedanPrijem = vyfiltrovane.Where(p => !p.JeDanovy && p.Smer == "Prijem").Sum(p => p.Castka);
            decimal nedanVydej = vyfiltrovane.Where(p => !p.JeDanovy && p.Smer == "Vydej").Sum(p => p.Castka);

            TxtDanovePrijmy.Text = $"Daňové příjmy: {danPrijem:N2} Kč";
            TxtDanoveVydaje.Text = $"Daňové výdaje: {danVydej:N2} Kč";
            TxtDanovyZaklad.Text = $"Daňový základ: {(danPrijem - danVydej):N2} Kč";
            TxtNedanovePrijmy.Text = $"Nedaňové příjmy: {nedanPrijem:N2} Kč";
            TxtNedanoveVydaje.Text = $"Nedaňové výdaje: {nedanVydej:N2} Kč";
            TxtStav.Text = $"Záznamů: {vyfiltrovane.Count}";
        }

        private void BtnTisk_Click(object sender, RoutedEventArgs e)
        {
            // Printing uses the active accounting year, not the selected tab, unlike the tax
            // papers button.
            int rok = NastaveniProgramu.AktivniUcetniRok;
            try
            {
                using UcetniDatabaze db = new UcetniDatabaze();
                db.Inicializovat(false);
                PdfTiskSluzba.OtevritPdfVProhlizeci(
                    PdfTiskSluzba.GenerovatPenezniDenikPdf(db, rok), $"Penezni_denik_{rok}");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Deník se nepodařilo vytisknout:\n" + ex.Message, "Tisk",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnTiskDanovychPodkladu_Click(object sender, RoutedEventArgs e)
        {
            // Uses the year of the selected tab and falls back to the active accounting year when
            // the filters or their selected year are null.
            int rok = _filtry?.VybranyRok ?? NastaveniProgramu.AktivniUcetniRok;
            DanovePodkladyAkce.SpustitTisk(this, rok);
        }

        private void BtnHromadneDoplnitPredkontace_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult odpoved = MessageBox.Show(
                "Provede se sjednocení předkontací, jejich doplnění z faktur a bankovních pravidel a následný přepočet peněžního deníku. Pokračovat?",
                "Hromadná oprava předkontací",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (odpoved != MessageBoxResult.Yes) return;

            try
            {
                string vysledek;
                // The context is disposed before the reload, which opens its own context.
                using (var db = new UcetniDatabaze())
                {
                    db.Inicializovat(false);
                    vysledek = PenezniDenikSluzba.HromadneDoplnitAPrepocitatPredkontace(db);
                }
                // The reload is not awaited, so the result message is shown while the grid is
                // still reloading.
                _ = NacistZaznamyAsync();
                MessageBox.Show(vysledek, "Hromadná oprava dokončena",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // When this returns true the exception has already been reported, so the generic
                // error is skipped.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;
                MessageBox.Show("Hromadnou opravu předkontací se nepodařilo dokončit:\n" + ex.Message,
                    "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnNovy_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PenezniDenikRucniZapisOkno { Owner = this };
            // Nothing is saved if the dialog is cancelled or returns no entry.
            if (dialog.ShowDialog() != true || dialog.Vysledek == null) return;

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                db.PenezniDenikZaznamy.Add(dialog.Vysledek);
                db.SaveChanges();
                _ = NacistZaznamyAsync();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;
                MessageBox.Show("Ruční zápis se nepodařilo uložit:\n" + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            if (TabulkaPenezniDenik.SelectedItem is not PenezniDenikZaznam zaznam) return;
            // Only manual entries without a bank or cash document can be deleted here, because
            // linked entries belong to their source document.
            if (zaznam.ZdrojAgenda != "Rucni"
                || zaznam.BankovniDokladId != null
                || zaznam.PokladniDokladId != null)
            {
                MessageBox.Show(
                    "Záznam vytvořený z bankovního nebo pokladního dokladu nelze mazat samostatně. Smažte zdrojový doklad.",
                    "Záznam je navázán",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show("Opravdu chcete smazat ruční zápis " + zaznam.CisloDokladu + "?",
                    "Potvrzení smazání",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // The entry is re-read by Id so the lock check uses the stored year, not the displayed
            // copy. If it no longer exists, nothing is removed, but the grid is still reloaded.
            using var db = new UcetniDatabaze();
            var aktualni = db.PenezniDenikZaznamy.Find(zaznam.Id);
            if (aktualni != null && AgendaSluzba.JeRokUzamceny(db, aktualni.UcetniRok))
            {
                MessageBox.Show("Záznam z uzamčeného účetního roku nelze smazat.", "Účetní rok je uzamčen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (aktualni != null) db.PenezniDenikZaznamy.Remove(aktualni);
            db.SaveChanges();
            _ = NacistZaznamyAsync();
        }

        private void BtnVymazatVse_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    "Opravdu chcete smazat všechny ruční zápisy? Záznamy vytvořené z bankovních a pokladních dokladů zůstanou zachovány.",
                    "⚠️ Vývojářské čištění dat",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            // Uses the same rule as single deletion: manual entries with no bank or cash link.
            List<PenezniDenikZaznam> vymazat = db.PenezniDenikZaznamy
                .Where(z => z.ZdrojAgenda == "Rucni" && z.BankovniDokladId == null && z.PokladniDokladId == null)
                .ToList();
            // All or nothing: if any matching entry falls in a locked year, none are deleted.
            if (vymazat.Any(z => AgendaSluzba.JeRokUzamceny(db, z.UcetniRok)))
            {
                MessageBox.Show("Čištění nelze provést, protože deník obsahuje ruční zápisy z uzamčeného účetního roku.",
                    "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            db.PenezniDenikZaznamy.RemoveRange(vymazat);
            db.SaveChanges();
            _ = NacistZaznamyAsync();
        }

        private void TxtHledat_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => FiltrovatTabulku();
        private void Filtr_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => FiltrovatTabulku();

        private void TabulkaPenezniDenik_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Marked handled so the grid does not also process the Delete key; the key then
                // goes through the same checks and confirmation as the button.
                e.Handled = true;
                BtnSmazat_Click(sender, e);
            }
        }
    }
}
