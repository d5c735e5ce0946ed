/*
 * Statistics window for one accounting year. On load, it collects every year found in the database
 * plus the active year, fills the year combo box, and shows the overview that StatistikySluzba
 * computes for the active year. Picking another year reloads the overview synchronously and
 * rebinds the same summary texts, tables and chart. The _nacitamRoky flag stops the combo box's
 * selection event from starting a second load while the first fill sets its items.
 */
using System;
using System.Linq;
using System.Windows;
using Účetní.Databaze;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// Souhrnné přehledy podnikání: roční daňové příjmy a výdaje, graf po měsících,
    /// rozpad podle pokladny a banky a žebříčky obchodních partnerů.
    /// </summary>
    public partial class StatistikyOkno : Window
    {
        /// <summary>Položka grafu sloupcového diagramu vykresleného z datové vazby.</summary>
        private sealed class SloupecMesice
        {
            /// <summary>
            /// Nazev holds at most the first three characters of the month name. Both heights are
            /// bound straight to the Rectangle heights of the bars.
            /// </summary>
            public string Nazev { get; init; } = string.Empty;
            public double VyskaPrijmu { get; init; }
            public double VyskaVydaju { get; init; }
            public string PopisPrijmu { get; init; } = string.Empty;
            public string PopisVydaju { get; init; } = string.Empty;
        }

        /// <summary>
        /// True only while NacistRokyAsync assigns ItemsSource and SelectedItem, so the
        /// SelectionChanged handler does not reload data that is already loaded.
        /// </summary>
        private bool _nacitamRoky;

        public StatistikyOkno()
        {
            InitializeComponent();
            // Data loading starts only once the window has been loaded.
            Loaded += async (_, _) => await NacistRokyAsync();
        }

        /// <summary>
        /// Připraví výběr roků a načte samotné statistiky asynchronně v okně načítání.
        /// </summary>
        private async System.Threading.Tasks.Task NacistRokyAsync()
        {
            // The delegate opens its own database context and returns a named tuple. That tuple is
            // deconstructed here after the awaited call.
            var (roky, aktivni, prehled) = await NacitaciOkno.NacistAsync(this,
                "Načítám přehled a statistiky podnikání…", () =>
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(vynutit: false);
                int rok = NastaveniProgramu.AktivniUcetniRok;
                // Gathers years from agenda settings, cash journal entries, issued invoices
                // without templates, and received invoices. The first Distinct and ToList run on
                // the database; the active year is then appended and de-duplicated, so it appears
                // even when it has no data. Example: data in 2023 and 2024 with active year 2025
                // gives 2025, 2024, 2023.
                var seznamRoku = db.NastaveniAgendy.Select(a => a.UcetniRok)
                    .Concat(db.PenezniDenikZaznamy.Select(z => z.UcetniRok))
                    .Concat(db.VydaneFaktury.Where(f => !f.JeVzor).Select(f => f.UcetniRok))
                    .Concat(db.PrijateFaktury.Select(f => f.UcetniRok))
                    .Distinct().ToList()
                    .Append(rok).Distinct().OrderByDescending(r => r)
                    .ToList();
                // For the active year, the overview is computed up to the program's working date.
                var pohledAgendy = StatistikySluzba.Nacist(db, rok, NastaveniProgramu.PracovniDatum);
                return (roky: seznamRoku, aktivni: rok, prehled: pohledAgendy);
            });

            _nacitamRoky = true;
            CmbRok.ItemsSource = roky;
            CmbRok.SelectedItem = aktivni;
            _nacitamRoky = false;
            ZobrazitPrehled(prehled);
        }

        /// <summary>
        /// Vykreslí souhrn i graf a naplní přehledové tabulky pro vybraný rok.
        /// </summary>
        private void ZobrazitPrehled(PrehledAgendy prehled)
        {
            TxtPrijmy.Text = Castka(prehled.DanovePrijmy);
            TxtVydaje.Text = Castka(prehled.DanoveVydaje);
            TxtZisk.Text = Castka(prehled.CistyDanovyZisk);
            TxtZisk.Foreground = prehled.CistyDanovyZisk >= 0
                ? System.Windows.Media.Brushes.ForestGreen
                : System.Windows.Media.Brushes.Firebrick;
            // Annual income is always divided by 12, whatever number of months have data. For
            // example, 120 000 gives 10 000 per month.
            TxtPrumernyPrijem.Text = Castka(prehled.DanovePrijmy / 12m);

            GridMesice.ItemsSource = prehled.Mesice;
            GridPredkontace.ItemsSource = prehled.RozpadPredkontaci;
            GridOdberatele.ItemsSource = prehled.TopOdberatele;
            GridDodavatele.ItemsSource = prehled.TopDodavatele;

            // The scale maximum covers both incomes and expenses of all months. DefaultIfEmpty
            // makes it 0 when Mesice is empty, so Max does not throw.
            double maximum = (double)(prehled.Mesice.SelectMany(m => new[] { m.DanovePrijmy, m.DanoveVydaje })
                .DefaultIfEmpty(0m).Max());
            // Vyska scales each bar to at most 132 units of the 160-unit chart and keeps a
            // non-zero bar at least 2 high. With maximum 50 000, an income of 25 000 gives 66.
            // When the maximum is 0, every bar is 0.
            GrafMesicu.ItemsSource = prehled.Mesice.Select(m => new SloupecMesice
            {
                Nazev = m.NazevMesice[..Math.Min(3, m.NazevMesice.Length)],
                VyskaPrijmu = Vyska((double)m.DanovePrijmy, maximum),
                VyskaVydaju = Vyska((double)m.DanoveVydaje, maximum),
                PopisPrijmu = $"{m.NazevMesice} – daňové příjmy: {Castka(m.DanovePrijmy)}",
                PopisVydaju = $"{m.NazevMesice} – daňové výdaje: {Castka(m.DanoveVydaje)}"
            }).ToList();
        }

        /// <summary>
        /// Spočítá výšku sloupce (v logických jednotkách) vůči nejvyššímu měsíci roku.
        /// Zachová aspoň dva body viditelné i u měsíců s nulovou částkou.
        /// </summary>
        private static double Vyska(double castka, double maximum) =>
            maximum <= 0 ? 0 : Math.Max(2, 132.0 * castka / maximum);

        private void CmbRok_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips the reload while the combo box is being filled and before the window has been
            // initialized.
            if (!_nacitamRoky && IsInitialized)
                Aktualizovat();
        }

        private void Aktualizovat()
        {
            // Returns without change when nothing is selected or the selected item is not an int.
            if (CmbRok.SelectedItem is not int rok)
                return;
            using var db = new UcetniDatabaze();
            db.Inicializovat(vynutit: false);
            // The active year is evaluated to the working date, and any other year to its 31
            // December. For example, choosing 2023 uses 31.12.2023.
            var prehled = StatistikySluzba.Nacist(db, rok,
                rok == NastaveniProgramu.AktivniUcetniRok ? NastaveniProgramu.PracovniDatum : new DateTime(rok, 12, 31));

            // The same display steps as ZobrazitPrehled follow, run on the UI thread without the
            // loading window.
            TxtPrijmy.Text = Castka(prehled.DanovePrijmy);
            TxtVydaje.Text = Castka(prehled.DanoveVydaje);
            TxtZisk.Text = Castka(prehled.CistyDanovyZisk);
            TxtZisk.Foreground = prehled.CistyDanovyZisk >= 0 ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.Firebrick;
            TxtPrumernyPrijem.Text = Castka(prehled.DanovePrijmy / 12m);

            GridMesice.ItemsSource = prehled.Mesice;
            GridPredkontace.ItemsSource = prehled.RozpadPredkontaci;
            GridOdberatele.ItemsSource = prehled.TopOdberatele;
            GridDodavatele.ItemsSource = prehled.TopDodavatele;

            double maximum = (double)(prehled.Mesice.SelectMany(m => new[] { m.DanovePrijmy, m.DanoveVydaje })
                .DefaultIfEmpty(0m).Max());
            GrafMesicu.ItemsSource = prehled.Mesice.Select(m => new SloupecMesice
            {
                Nazev = m.NazevMesice[..Math.Min(3, m.NazevMesice.Length)],
                VyskaPrijmu = Vyska((double)m.DanovePrijmy, maximum),
                VyskaVydaju = Vyska((double)m.DanoveVydaje, maximum),
                PopisPrijmu = $"{m.NazevMesice} – daňové příjmy: {Castka(m.DanovePrijmy)}",
                PopisVydaju = $"{m.NazevMesice} – daňové výdaje: {Castka(m.DanoveVydaje)}"
            }).ToList();
        }

        /// <summary>
        /// N2 uses the current culture's separators and always shows two decimal places.
        /// </summary>
        private static string Castka(decimal castka) => $"{castka:N2} Kč";
    }
}
