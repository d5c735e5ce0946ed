/*
 * Lets the user edit one line of a received invoice and returns it through Polozka when it is
 * saved with DialogResult true. The constructor picks one of three layouts from _souhrn and
 * _jePlatce. In the summary layout only a description and a total are shown. In the second layout
 * either price can be typed. In the third the price with VAT is entered and the price without VAT
 * is only informative. While the user types, the TextChanged handlers keep the two price boxes in
 * step through PrepocitatZBezDph and PrepocitatZSDph, and _uzivatelPiseBezDph remembers which box
 * was typed last. BtnUlozit_Click validates the boxes, builds a new item from them and the
 * original's identifiers, and calls its Prepocitat.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using Účetní.Modely;

namespace Účetní.Okna
{
    public partial class PolozkaPrijateFakturyEditOkno : Window
    {
        private readonly bool _jePlatce;
        private readonly bool _souhrn;
        /// <summary>
        /// May be null for a new item; only its Id, SkladovaPolozkaId and PrijemkaDokladId are
        /// carried over to the saved item.
        /// </summary>
        private readonly PolozkaPrijateFaktury _puvodni;
        /// <summary>
        /// True while the code itself writes into the boxes; every TextChanged handler returns
        /// early then, otherwise writing one price box would fire the other box's handler and the
        /// two would keep recalculating each other.
        /// </summary>
        private bool _aktualizuji;
        /// <summary>
        /// Which price box the user typed into last: it decides which box drives recalculation when
        /// the rate changes and which box is read on save.
        /// </summary>
        private bool _uzivatelPiseBezDph;

        /// <summary>
        /// Replaced only by a successful save; until then it is an empty item.
        /// </summary>
        public PolozkaPrijateFaktury Polozka { get; private set; } = new();

        public PolozkaPrijateFakturyEditOkno(PolozkaPrijateFaktury polozka, bool jePlatce, bool souhrn = false, int vychoziSazba = 21, bool jeVzor = false)
        {
            InitializeComponent();
            if (jeVzor)
            {
                PanelSymbolu.Visibility = Visibility.Visible;
                PanelSymbolu.Nadpis = "Zástupné symboly pro vzory (do popisu položky)";
                PanelSymbolu.NastavitVlozeni(symbol => Účetní.OvladaciPrvky.PanelZastupnychSymbolu.VlozitDoTextBoxu(TxtPopis, symbol), "Vložit symbol do popisu položky");
            }
            _puvodni = polozka;
            _souhrn = souhrn;
            _jePlatce = false;
            bool sazbaJePovinna = _jePlatce && !_souhrn;
            Title = _souhrn ? "Souhrnná částka faktury" : "Položka přijaté faktury";
            // Setting Text below raises TextChanged, so the flag is held for the whole setup and
            // cleared in finally even if a step throws.
            _aktualizuji = true;
            try
            {
                TxtPopis.Text = polozka?.Popis ?? (_souhrn ? "Souhrn faktury" : string.Empty);
                // Without an item the defaults are a quantity of 1, unit "ks" (or "souhrn" in
                // summary mode) and prices of 0.
                TxtMnozstvi.Text = (polozka?.Mnozstvi ?? 1m).ToString(CeskaKultura);
                TxtJednotka.Text = polozka?.Jednotka ?? (_souhrn ? "souhrn" : "ks");
                // A missing item gets vychoziSazba only when the rate is required, otherwise 0.
                int sazba = polozka?.SazbaDph ?? (sazbaJePovinna ? vychoziSazba : 0);
                decimal bez = polozka?.CenaZaJednotkuBezDph ?? 0m;
                // Rozpisový editor pracuje s cenami bez DPH; konečnou cenu s DPH dopočítáme.
                decimal s = polozka == null ? 0m : Math.Round(bez * (1 + sazba / 100m), 2, MidpointRounding.AwayFromZero);
                // A stored 100 without VAT at rate 21 shows as 100,00 and 121,00, because numbers
                // are formatted in the Czech culture with a decimal comma.
                TxtCenaBezDph.Text = bez.ToString("0.00", CeskaKultura);
                TxtCena.Text = s.ToString("0.00", CeskaKultura);
                TxtSazba.Text = sazba.ToString(CeskaKultura);
                if (_souhrn)
                {
                    // Hidden boxes keep their values: save still validates the quantity box and
                    // reads the total from TxtCena with a rate of 0.
                    LblMnozstvi.Visibility = TxtMnozstvi.Visibility = LblJednotka.Visibility = TxtJednotka.Visibility = LblCenaBezDph.Visibility = TxtCenaBezDph.Visibility = LblSazba.Visibility = TxtSazba.Visibility = Visibility.Collapsed;
                    LblCena.Text = "Celková částka (Kč):";
                    TxtInformace.Text = "Celková částka se uloží jako jedna souhrnná položka bez rozpisu DPH.";
                    _uzivatelPiseBezDph = false;
                }
                else if (sazbaJePovinna)
                {
                    LblCenaBezDph.Text = "Cena za MJ bez DPH:";
                    LblCena.Text = "Cena za MJ s DPH:";
                    LblSazba.Text = "Sazba DPH (%):";
                    TxtCenaBezDph.IsEnabled = true;
                    TxtCena.IsEnabled = true;
                    TxtSazba.IsEnabled = true;
                    TxtInformace.Text = "Zadejte základ bez DPH nebo cenu s DPH a sazbu DPH podle přijatého dokladu.";
                    _uzivatelPiseBezDph = true;
                }
                else
                {
                    LblCenaBezDph.Text = "Cena za MJ bez DPH (info):";
                    LblCena.Text = "Konečná cena/MJ s DPH:";
                    LblSazba.Text = "Sazba DPH z dokladu (%):";
                    TxtCenaBezDph.IsEnabled = false;
                    TxtCenaBezDph.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "BarvaPozadiUzamcenehoPole");
                    TxtCenaBezDph.ToolTip = "Neplátce DPH: pole bez DPH je pouze informativní a dopočítává se z konečné ceny s DPH.";
                    TxtCena.IsEnabled = true;
                    TxtSazba.IsEnabled = true;
                    TxtSazba.ToolTip = "Volitelná sazba DPH z dokladu dodavatele (0, 12, 21) pro informativní výpočet základu; do daňových výdajů vždy vstupuje celá částka s DPH.";
                    TxtInformace.Text = "Neplátce DPH: zadejte konečnou cenu s DPH (do peněžního deníku vstupuje jako daňový výdaj vždy celá částka s DPH). Pole bez DPH se dopočítává jen informativně.";
                    _uzivatelPiseBezDph = false;
                }
            }
            finally { _aktualizuji = false; }
        }

        /// <summary>
        /// Accepts Czech or dot notation by removing all whitespace, including no-break and narrow
        /// no-break spaces, and turning a dot into a comma, so "1 234.5" becomes "1234,5" and
        /// parses as 1234.5. Thousands separators are not allowed by the styles, so a text with
        /// both a dot and a comma such as "1.234,5" fails, and hodnota is then 0.
        /// </summary>
        private static bool ZkusitCislo(string text, out decimal hodnota)
        {
            hodnota = 0m;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Odebere krajové i vnitřní mezery včetně non-breaking/narrow no-break.
            string normalizovany = Regex.Replace(text.Trim(), @"[\s\u00A0\u202F]+", string.Empty).Replace('.', ',');
            return decimal.TryParse(normalizovany, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CeskaKultura, out hodnota);
        }


        private static readonly CultureInfo CeskaKultura = CultureInfo.GetCultureInfo("cs-CZ");
        /// <summary>
        /// Used only for live recalculation: an empty, non-numeric or out-of-range rate counts as 0
        /// rather than raising a warning, so the prices stay in step while the rate is still being
        /// typed.
        /// </summary>
        private int NacistSazbuBezChyby()
        {
            return int.TryParse(TxtSazba.Text.Trim(), out int sazba) && sazba >= 0 && sazba <= 100 ? sazba : 0;
        }

        private void TxtCenaBezDph_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Acts only for a VAT payer outside summary mode; there this box becomes the source of
            // the price with VAT.
            if (_aktualizuji || !_jePlatce || _souhrn) return;
            _uzivatelPiseBezDph = true;
            PrepocitatZBezDph();
        }

        private void TxtCena_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Typing the price with VAT makes it the source again in every mode except summary.
            if (_aktualizuji || _souhrn) return;
            _uzivatelPiseBezDph = false;
            PrepocitatZSDph();
        }

        private void TxtSazba_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_aktualizuji || _souhrn) return;
            // A rate change recalculates from whichever box was typed into last, leaving that box
            // untouched.
            if (_jePlatce && _uzivatelPiseBezDph) PrepocitatZBezDph();
            else PrepocitatZSDph();
        }

        private void PrepocitatZBezDph()
        {
            // Leaves the price with VAT unchanged while the base is not a readable number. For
            // example, 100 at rate 21 gives 121.00, rounded to cents with halves away from zero.
            if (!ZkusitCislo(TxtCenaBezDph.Text, out decimal bez)) return;
            int sazba = NacistSazbuBezChyby();
            decimal s = Math.Round(bez * (1 + sazba / 100m), 2, MidpointRounding.AwayFromZero);
            _aktualizuji = true;
            try { TxtCena.Text = s.ToString("0.00", CeskaKultura); }
            finally { _aktualizuji = false; }
        }

        private void PrepocitatZSDph()
        {
            // Inverse direction: 121 at rate 21 is divided by 1.21 to give 100.00. Only the other
            // box is rewritten, so typing 0,03 with VAT gives 0,02 without VAT and the typed 0,03
            // stays.
            if (!ZkusitCislo(TxtCena.Text, out decimal s)) return;
            int sazba = NacistSazbuBezChyby();
            decimal koef = 1m + sazba / 100m;
            decimal bez = koef > 0 ? Math.Round(s / koef, 2, MidpointRounding.AwayFromZero) : s;
            _aktualizuji = true;
            try { TxtCenaBezDph.Text = bez.ToString("0.00", CeskaKultura); }
            finally { _aktualizuji = false; }
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            // Checks description, quantity and rate in that order and stops at the first problem
            // with a warning, leaving the dialog open.
            if (string.IsNullOrWhiteSpace(TxtPopis.Text)) { MessageBox.Show(this, "Zadejte popis.", "Položka", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!ZkusitCislo(TxtMnozstvi.Text, out decimal mnozstvi) || mnozstvi <= 0) { MessageBox.Show(this, "Zadejte platné kladné množství.", "Položka", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            int sazba = _souhrn ? 0 : 0;
            if (!_souhrn)
            {
                // An empty rate box is accepted as 0, unlike an unparsable one.
                if (string.IsNullOrWhiteSpace(TxtSazba.Text))
                {
                    sazba = 0;
                }
                else if (!int.TryParse(TxtSazba.Text.Trim(), out sazba) || sazba < 0 || sazba > 100)
                {
                    MessageBox.Show(this, "Zadejte sazbu DPH jako celé číslo od 0 do 100.", "Položka", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            decimal bezDph;
            // Only a VAT payer who typed the base last saves that base as typed; every other case
            // derives it from the price with VAT.
            if (_jePlatce && !_souhrn && _uzivatelPiseBezDph)
            {
                if (!ZkusitCislo(TxtCenaBezDph.Text, out bezDph) || bezDph < 0) { MessageBox.Show(this, "Zadejte platnou nezápornou cenu bez DPH.", "Položka", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }
            else
            {
                if (!ZkusitCislo(TxtCena.Text, out decimal sDph) || sDph < 0) { MessageBox.Show(this, "Zadejte platnou nezápornou cenu.", "Položka", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                decimal koef = 1m + sazba / 100m;
                // The base keeps four decimals rather than the two shown, so 100 with VAT at rate
                // 21 is saved as 82.6446. At rate 0, which includes summary mode, the price is
                // stored unchanged.
                bezDph = sazba > 0 ? Math.Round(sDph / koef, 4, MidpointRounding.AwayFromZero) : sDph;
            }
            try
            {
                // A new object is built, so the item passed in is not modified by this dialog.
                var novaPolozka = new PolozkaPrijateFaktury
                {
                    Id = _puvodni?.Id ?? 0,
                    Popis = TxtPopis.Text.Trim(),
                    Mnozstvi = mnozstvi,
                    Jednotka = string.IsNullOrWhiteSpace(TxtJednotka.Text) ? "ks" : TxtJednotka.Text.Trim(),
                    CenaZaJednotkuBezDph = bezDph,
                    SazbaDph = _souhrn ? 0 : sazba,
                    SkladovaPolozkaId = _puvodni?.SkladovaPolozkaId,
                    PrijemkaDokladId = _puvodni?.PrijemkaDokladId
                };
                novaPolozka.Prepocitat();
                // Polozka is assigned before DialogResult closes the dialog, so the caller reads
                // the finished item.
                Polozka = novaPolozka;
                DialogResult = true;
            }
            catch (OverflowException)
            {
                // An overflow while building or recalculating the item keeps the dialog open with
                // a warning.
                MessageBox.Show(this, "Množství nebo cena jsou příliš vysoké pro výpočet.", "Položka", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
