/*
 * Lets a user create or edit one stock card, keeping the purchase price, the sale price, their
 * VAT-inclusive forms and the markup percentage in step as any one of them is typed. The
 * constructor works on a copy of the given card, fills the controls and locks the net-price fields
 * and the rate when the business is not a VAT payer. Such users enter gross prices, which at rate
 * 0 equal net ones. Each price handler writes its dependent fields while _aktualizujiCeny is set,
 * so those programmatic writes return early instead of cascading. The margin line is refreshed
 * after each change, and the save handler validates the input, writes the controls back into
 * Polozka and sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Pomocné;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class SkladovaPolozkaEditOkno : Window
    {
        /// <summary>
        /// Fixed for the dialog's lifetime. It decides whether net prices and the rate are
        /// editable, and which field is read as the purchase and sale price.
        /// </summary>
        private readonly bool _jePlatceDph;

        /// <summary>
        /// Probíhá programové nastavení polí.
        /// </summary>
        private bool _aktualizujiCeny;

        /// <summary>
        /// The working copy the caller reads after a true DialogResult. It carries over the Id and
        /// the stock quantity, which this dialog neither shows nor changes.
        /// </summary>
        public SkladovaPolozka Polozka { get; private set; }

        /// <summary>
        /// When jePlatceDph is null, the VAT status is read from the agenda of the active
        /// accounting year. A missing agenda counts as a non-payer.
        /// </summary>
        public SkladovaPolozkaEditOkno(SkladovaPolozka? polozka = null, bool? jePlatceDph = null)
        {
            InitializeComponent();

            // Formulář se sjednotil s fakturačními položkami: každá poloha má
            // nákupní cenu bez DPH, prodejní cenu bez DPH a jednu sazbu DPH.
            // Neplátce nemají v UI a v této verzi ani reálně jinou
            // daňovou cestu než "DPH 0 %"; sazba pro ně je proto logicky zamčená.
            if (jePlatceDph != null)
            {
                _jePlatceDph = jePlatceDph.Value;
            }
            else
            {
                // Aktivní agendu čteme ve vlastním kontextu. Neuvolněné sledované entity
                // z nadřazeného okna by jinak mohly při zavření dialogu uložit nepotvrzenou změnu.
                using var db = new UcetniDatabaze();
                var agenda = AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok);
                _jePlatceDph = agenda?.JePlatceDph ?? false;
            }

            // The card is copied field by field, so typing in the form never touches the passed-in
            // instance; edits reach the caller only through Polozka.
            if (polozka != null)
            {
                Polozka = new SkladovaPolozka
                {
                    Id = polozka.Id,
                    Kod = polozka.Kod,
                    CarovyKod = polozka.CarovyKod,
                    Nazev = polozka.Nazev,
                    Kategorie = polozka.Kategorie,
                    Jednotka = polozka.Jednotka,
                    SledovatSklad = polozka.SledovatSklad,
                    MnozstviSkladem = polozka.MnozstviSkladem,
                    MinimalniMnozstvi = polozka.MinimalniMnozstvi,
                    NakupniCenaBezDph = polozka.NakupniCenaBezDph,
                    ProdejniCenaBezDph = polozka.ProdejniCenaBezDph,
                    SazbaDph = polozka.SazbaDph,
                    UmisteniVSkladu = polozka.UmisteniVSkladu,
                    Aktivni = polozka.Aktivni,
                    Poznamka = polozka.Poznamka
                };
            }
            else
            {
                // New cards start at 21 percent for a payer and 0 for a non-payer.
                Polozka = new SkladovaPolozka { SazbaDph = _jePlatceDph ? 21 : 0 };
            }

            // Setting control texts and the selected rate fires the change handlers. With the flag
            // raised they return at once, so half-filled fields cannot overwrite each other. The
            // finally lowers the flag even if filling throws.
            _aktualizujiCeny = true;
            try
            {
                TxtKod.Text = Polozka.Kod;
                TxtCarovyKod.Text = Polozka.CarovyKod;
                TxtNazev.Text = Polozka.Nazev;
                CmbKategorie.Text = Polozka.Kategorie ?? string.Empty;
                TxtJednotka.Text = Polozka.Jednotka;
                ChkSledovatSklad.IsChecked = Polozka.SledovatSklad;
                TxtMinimalniMnozstvi.Text = Polozka.MinimalniMnozstvi.ToString(CultureInfo.CurrentCulture);

                // A non-payer is shown rate 0, whatever rate the stored card holds.
                int vychoziSazba = _jePlatceDph ? Polozka.SazbaDph : 0;
                // Picks the item whose Tag equals the rate. A stored rate with no matching item,
                // say 15, falls back to the 21 or 0 item according to payer status.
                CmbSazbaDph.SelectedItem = CmbSazbaDph.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => Convert.ToInt32(i.Tag, CultureInfo.InvariantCulture) == vychoziSazba)
                    ?? CmbSazbaDph.Items.OfType<ComboBoxItem>().First(i => (string)i.Tag == (_jePlatceDph ? "21" : "0"));

                TxtNakupniCena.Text = FormatovatCenu(Polozka.NakupniCenaBezDph);
                TxtProdejniCena.Text = FormatovatCenu(Polozka.ProdejniCenaBezDph);
                // The gross fields are derived from the stored net prices, e.g. net 100 at 21
                // percent shows 121.00.
                decimal postupniKoefDph = 1 + (AktualniSazba() / 100m);
                TxtNakupniCenaSDph.Text = FormatovatCenu(Math.Round(Polozka.NakupniCenaBezDph * postupniKoefDph, 2, MidpointRounding.AwayFromZero));
                TxtProdejniCenaSDph.Text = FormatovatCenu(Math.Round(Polozka.ProdejniCenaBezDph * postupniKoefDph, 2, MidpointRounding.AwayFromZero));

                // The markup stays empty unless both prices are positive. An empty markup fails
                // ZkusitProcento, so later purchase-price edits leave the sale price alone.
                if (Polozka.NakupniCenaBezDph > 0 && Polozka.ProdejniCenaBezDph > 0)
                {
                    TxtPrirazkaProcenta.Text = FormatovatProcento(VypocitatPrirazkuProcenta(
                        Polozka.NakupniCenaBezDph, Polozka.ProdejniCenaBezDph));
                }
                else
                {
                    TxtPrirazkaProcenta.Text = string.Empty;
                }

                // Non-payers type into the gross fields, which stay enabled below; at rate 0 the
                // net fields only mirror them.
                TxtNakupniCena.IsEnabled = _jePlatceDph;
                TxtProdejniCena.IsEnabled = _jePlatceDph;
                CmbSazbaDph.IsEnabled = _jePlatceDph;

                if (!_jePlatceDph)
                {
                    TxtNakupniCena.SetResourceReference(BackgroundProperty, "BarvaPozadiUzamcenehoPole");
                    TxtProdejniCena.SetResourceReference(BackgroundProperty, "BarvaPozadiUzamcenehoPole");
                    TxtNakupniCena.ToolTip = "Neplátce DPH: zadávejte konečnou nákupní cenu/MJ s DPH níže.";
                    TxtProdejniCena.ToolTip = "Neplátce DPH: zadávejte konečnou prodejní cenu/MJ s DPH níže (nebo přirážku v %).";
                    CmbSazbaDph.ToolTip = "V této verzi programu (1.0.8-beta) je podporována pouze evidence pro neplátce DPH.";
                }

                TxtNakupniCenaSDph.IsEnabled = true;
                TxtProdejniCenaSDph.IsEnabled = true;

                TxtUmisteni.Text = Polozka.UmisteniVSkladu;
                ChkAktivni.IsChecked = Polozka.Aktivni;
                TxtPoznamka.Text = Polozka.Poznamka;
            }
            finally
            {
                _aktualizujiCeny = false;
            }

            // Runs once, after the flag is lowered, so the margin line reflects the filled form.
            AktualizovatMarzi();
        }

        /// <summary>
        /// Example: purchase 80 with markup 15 gives 80 × 1.15 = 92.00. The result is rounded to
        /// cents with midpoints away from zero.
        /// </summary>
        internal static decimal VypocitatProdejniBezDph(decimal nakupniBezDph, decimal prirazkaProcenta)
        {
            return Math.Round(nakupniBezDph * (1 + (prirazkaProcenta / 100m)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Example: 92 at rate 21 gives 111.32. Rate 0 returns the price rounded to cents.
        /// </summary>
        internal static decimal VypocitatCenuSDph(decimal cenaBezDph, int sazbaDph)
        {
            return Math.Round(cenaBezDph * (1 + (sazbaDph / 100m)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Markup is relative to the purchase price: 100 and 125 give 25. A zero or negative
        /// purchase price yields 0 instead of dividing. The result is unrounded; FormatovatProcento
        /// rounds it for display.
        /// </summary>
        internal static decimal VypocitatPrirazkuProcenta(decimal nakupniBezDph, decimal prodejniBezDph)
        {
            return nakupniBezDph <= 0 ? 0 : ((prodejniBezDph - nakupniBezDph) / nakupniBezDph) * 100m;
        }

        /// <summary>
        /// For a payer it is the Tag of the selected item, or 21 if nothing is selected; for a
        /// non-payer it is 0 regardless of the combo box.
        /// </summary>
        private int AktualniSazba()
        {
            if (_jePlatceDph)
            {
                if (CmbSazbaDph.SelectedItem is not ComboBoxItem polozka)
                    return 21;
                return Convert.ToInt32(polozka.Tag, CultureInfo.InvariantCulture);
            }

            return 0;
        }

        /// <summary>
        /// ZkusitDesetinne strips spaces and no-break spaces, so text formatted here with such
        /// group separators parses back.
        /// </summary>
        private static string FormatovatCenu(decimal hodnota) => hodnota.ToString("N2", CultureInfo.CurrentCulture);
        private static string FormatovatProcento(decimal procento)
        {
            var zaokrouhleno = Math.Round(procento, 2, MidpointRounding.AwayFromZero);
            // Replaces any zero result, whatever sign or scale it carries, with a plain zero
            // before formatting.
            if (zaokrouhleno == 0) zaokrouhleno = 0;
            // "0.##" drops trailing zeros: 15 shows as 15, and 25.5 keeps one decimal in the
            // culture's separator.
            return zaokrouhleno.ToString("0.##", CultureInfo.CurrentCulture);
        }

        private static bool ZkusitDesetinne(string text, out decimal hodnota)
        {
            hodnota = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // Spaces and no-break spaces are removed before parsing, so digits split into groups
            // are read as one number.
            var normalizovano = text.Trim().Replace("\u00A0", string.Empty).Replace(" ", string.Empty);
            // The current culture is tried first; text it rejects gets a second try with invariant
            // rules.
            return decimal.TryParse(normalizovano, NumberStyles.Number, CultureInfo.CurrentCulture, out hodnota)
                || decimal.TryParse(normalizovano, NumberStyles.Number, CultureInfo.InvariantCulture, out hodnota);
        }

        private static bool ZkusitProcento(string text, out decimal procenta)
        {
            procenta = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string normalizovano = text.Trim().Replace("\u00A0", string.Empty).Replace(" ", string.Empty);
            // Partial input that JePlatnyVstupPrirazky lets through is refused here, so a
            // half-typed markup never counts as a number.
            if (normalizovano == "-" || normalizovano == "," || normalizovano == "." || normalizovano == "-," || normalizovano == "-.")
                return false;
            // Either separator is mapped to a point and parsed invariantly, so "12,5" and "12.5"
            // both give 12.5. Group separators and exponents are not accepted.
            return decimal.TryParse(normalizovano.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out procenta);
        }

        /// <summary>
        /// Povoluje průběžný tvar zadání: prázdno, znaménko minus jako první znak,
        /// číslice a nejvýše jednu desetinnou čárku/tečku.
        /// Neúplný vstup se proto nepovažuje za chybu; o platnosti čísla rozhoduje až přepočet ceny.
        /// </summary>
        private static bool JePlatnyVstupPrirazky(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return true;

            bool desetinneMisto = false;
            for (int i = 0; i < text.Length; i++)
            {
                char znak = text[i];
                if (char.IsDigit(znak))
                    continue;
                // A minus is allowed only as the first character.
                if (znak == '-' && i == 0)
                    continue;
                // Only one separator of either kind is accepted: "1,5" passes, but "1,5." is
                // refused.
                if ((znak == ',' || znak == '.') && !desetinneMisto)
                {
                    desetinneMisto = true;
                    continue;
                }
                return false;
            }
            return true;
        }

        private bool ZkusitAktualniNakupniBezDph(out decimal nakupniBezDph)
        {
            // A non-payer enters the gross purchase price. At rate 0 it equals the net one, so it
            // is used directly as net.
            return ZkusitDesetinne(_jePlatceDph ? TxtNakupniCena.Text : TxtNakupniCenaSDph.Text, out nakupniBezDph);
        }

        private void TxtPrirazkaProcenta_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox text)
                return;
            // Builds the text as it would read after the keystroke replaces the selection, so
            // typing over a selected part is judged on the result.
            string kandidat = text.Text.Remove(text.SelectionStart, text.SelectionLength)
                .Insert(text.SelectionStart, e.Text);
            // Handled set to true swallows the keystroke.
            e.Handled = !JePlatnyVstupPrirazky(kandidat);
        }

        private void TxtPrirazkaProcenta_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data is refused outright.
            if (sender is not TextBox text || !e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            // Spaces are stripped from the pasted text before the check, matching what
            // ZkusitProcento ignores.
            string vlozeno = ((string?)e.DataObject.GetData(DataFormats.Text) ?? string.Empty)
                .Trim().Replace("\u00A0", string.Empty).Replace(" ", string.Empty);
            string kandidat = text.Text.Remove(text.SelectionStart, text.SelectionLength)
                .Insert(text.SelectionStart, vlozeno);
            if (!JePlatnyVstupPrirazky(kandidat))
                e.CancelCommand();
        }

        private void BtnRychlaPrirazka_Click(object sender, RoutedEventArgs e)
        {
            // The preset value comes from the button's Tag. A button without a parseable string
            // Tag does nothing.
            if (sender is not Button tlacitko || tlacitko.Tag is not string procentaText || !ZkusitProcento(procentaText, out decimal procenta))
                return;

            // The markup text is set under the flag so TxtPrirazkaProcenta_TextChanged does not
            // also fire. The recalculation then runs once, explicitly.
            _aktualizujiCeny = true;
            try
            {
                TxtPrirazkaProcenta.Text = FormatovatProcento(procenta);
            }
            finally
            {
                _aktualizujiCeny = false;
            }
            PrepocitatProdejniZPrirazky();
            AktualizovatMarzi();
        }

        private void TxtPrirazkaProcenta_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns while other handlers write a markup derived from a sale price, so that
            // markup never recomputes the sale price and rounding cannot drift.
            if (_aktualizujiCeny)
                return;
            PrepocitatProdejniZPrirazky();
            AktualizovatMarzi();
        }

        private void PrepocitatProdejniZPrirazky()
        {
            // Nothing changes while the markup or purchase price does not parse, so partial input
            // like "-" leaves the sale prices as they were.
            if (!ZkusitProcento(TxtPrirazkaProcenta.Text, out decimal prirazka)
                || !ZkusitAktualniNakupniBezDph(out decimal nakupniBezDph))
                return;

            // Example: purchase 80, markup 15, rate 21 gives a net sale price of 92.00 and a gross
            // one of 111.32.
            int sazba = AktualniSazba();
            decimal prodejniBezDph = VypocitatProdejniBezDph(nakupniBezDph, prirazka);
            decimal prodejniSDph = VypocitatCenuSDph(prodejniBezDph, sazba);

            // Both sale fields are written under the flag so their own handlers do not recompute
            // the markup from rounded values.
            _aktualizujiCeny = true;
            try
            {
                TxtProdejniCena.Text = FormatovatCenu(prodejniBezDph);
                TxtProdejniCenaSDph.Text = FormatovatCenu(prodejniSDph);
            }
            finally
            {
                _aktualizujiCeny = false;
            }
        }

        /// <summary>
        /// Wired to the minimum quantity box; it only refreshes the margin line.
        /// </summary>
        private void VstupCeny_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_aktualizujiCeny) return;
            AktualizovatMarzi();
        }

        private void CmbSazbaDph_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Net prices are held fixed and the gross ones recomputed at the new rate. The markup
            // is unaffected because it rests on net prices.
            if (_aktualizujiCeny) return;

            _aktualizujiCeny = true;
            try
            {
                int sazba = AktualniSazba();
                // An unparseable net field leaves its gross partner unchanged.
                if (ZkusitDesetinne(TxtNakupniCena.Text, out decimal ncBezDph))
                    TxtNakupniCenaSDph.Text = FormatovatCenu(VypocitatCenuSDph(ncBezDph, sazba));
                if (ZkusitDesetinne(TxtProdejniCena.Text, out decimal pcBezDph))
                    TxtProdejniCenaSDph.Text = FormatovatCenu(VypocitatCenuSDph(pcBezDph, sazba));
            }
            finally
            {
                _aktualizujiCeny = false;
            }
            AktualizovatMarzi();
        }

        private void TxtNakupniCena_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_aktualizujiCeny) return;

            // The net purchase price drives the gross purchase price. When a markup is present it
            // also drives both sale fields, keeping the markup and changing the sale price.
            if (ZkusitDesetinne(TxtNakupniCena.Text, out decimal nakupniBezDph))
            {
                int sazba = AktualniSazba();
                _aktualizujiCeny = true;
                try
                {
                    TxtNakupniCenaSDph.Text = FormatovatCenu(VypocitatCenuSDph(nakupniBezDph, sazba));

                    if (ZkusitProcento(TxtPrirazkaProcenta.Text, out decimal prirazka))
                    {
                        decimal prodejniBezDph = VypocitatProdejniBezDph(nakupniBezDph, prirazka);
                        TxtProdejniCena.Text = FormatovatCenu(prodejniBezDph);
                        TxtProdejniCenaSDph.Text = FormatovatCenu(VypocitatCenuSDph(prodejniBezDph, sazba));
                    }
                }
                finally
                {
                    _aktualizujiCeny = false;
                }
            }
            // Runs even when parsing fails, so the margin line switches to its prompt.
            AktualizovatMarzi();
        }

        private void TxtNakupniCenaSDph_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_aktualizujiCeny) return;

            // The net price is derived back from the gross one: 121 at rate 21 gives 100.00.
            if (ZkusitDesetinne(TxtNakupniCenaSDph.Text, out decimal nakupniSDph))
            {
                int sazba = AktualniSazba();
                decimal koef = 1 + (sazba / 100m);
                // The koef check avoids dividing by zero.
                decimal nakupniCena = Math.Round(koef > 0 ? (nakupniSDph / koef) : nakupniSDph, 2, MidpointRounding.AwayFromZero);

                _aktualizujiCeny = true;
                try
                {
                    TxtNakupniCena.Text = FormatovatCenu(nakupniCena);
                    // Same cascade as the net-field handler: the existing markup is kept and the
                    // sale price is recomputed from the new net purchase price.
                    if (ZkusitProcento(TxtPrirazkaProcenta.Text, out decimal prirazka))
                    {
                        decimal prodejniBezDph = VypocitatProdejniBezDph(nakupniCena, prirazka);
                        TxtProdejniCena.Text = FormatovatCenu(prodejniBezDph);
                        TxtProdejniCenaSDph.Text = FormatovatCenu(VypocitatCenuSDph(prodejniBezDph, sazba));
                    }
                }
                finally
                {
                    _aktualizujiCeny = false;
                }
            }
            AktualizovatMarzi();
        }

        private void TxtProdejniCena_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_aktualizujiCeny) return;

            // Editing a sale price reverses the markup cascade: the purchase price stays and the
            // markup is recomputed, e.g. purchase 100 and sale 125 give 25.
            if (ZkusitDesetinne(TxtProdejniCena.Text, out decimal prodejniBezDph))
            {
                int sazba = AktualniSazba();
                _aktualizujiCeny = true;
                try
                {
                    TxtProdejniCenaSDph.Text = FormatovatCenu(VypocitatCenuSDph(prodejniBezDph, sazba));

                    // A zero purchase price leaves the markup text as it was, since no percentage
                    // can be formed.
                    if (ZkusitAktualniNakupniBezDph(out decimal nakBezDph) && nakBezDph > 0)
                    {
                        TxtPrirazkaProcenta.Text = FormatovatProcento(VypocitatPrirazkuProcenta(nakBezDph, prodejniBezDph));
                    }
                }
                finally
                {
                    _aktualizujiCeny = false;
                }
            }
            AktualizovatMarzi();
        }

        private void TxtProdejniCenaSDph_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_aktualizujiCeny) return;

            if (ZkusitDesetinne(TxtProdejniCenaSDph.Text, out decimal prodejniSDph))
            {
                int sazba = AktualniSazba();
                decimal koef = 1 + (sazba / 100m);
                // For example, gross 111.32 at rate 21 gives a net price of 92.00.
                decimal prodejniBezDph = Math.Round(koef > 0 ? (prodejniSDph / koef) : prodejniSDph, 2, MidpointRounding.AwayFromZero);

                _aktualizujiCeny = true;
                try
                {
                    TxtProdejniCena.Text = FormatovatCenu(prodejniBezDph);

                    if (ZkusitAktualniNakupniBezDph(out decimal nakBezDph) && nakBezDph > 0)
                    {
                        TxtPrirazkaProcenta.Text = FormatovatProcento(VypocitatPrirazkuProcenta(nakBezDph, prodejniBezDph));
                    }
                }
                finally
                {
                    _aktualizujiCeny = false;
                }
            }
            AktualizovatMarzi();
        }

        private void AktualizovatMarzi()
        {
            // Both values come from the kind of field the user types in: net for a payer, gross
            // for a non-payer.
            bool ncOk = ZkusitAktualniNakupniBezDph(out decimal nakupni);
            // Uživateli ukazuje marži v tom tvaru, v jakém zadává ceny:
            // neplátce v konečných cenách s DPH, plátce ve výpočetních bez DPH.
            bool pcOk = ZkusitDesetinne(_jePlatceDph ? TxtProdejniCena.Text : TxtProdejniCenaSDph.Text, out decimal prodejni);

            // If either price is missing or unparseable, the line shows a prompt and the colour is
            // left as it was.
            if (!ncOk || !pcOk)
            {
                TxtMarze.Text = "Zadejte platné ceny.";
                return;
            }

            // Example: purchase 100 and sale 125 give a profit of +25.00 per unit and +25.00
            // percent, shown in green. A loss gets a minus sign and red. A zero purchase price
            // reports 0 percent.
            decimal zisk = prodejni - nakupni;
            decimal procento = nakupni == 0 ? 0 : (zisk / nakupni) * 100m;
            string castka = zisk.ToString("+#,##0.00;-#,##0.00;0.00", CultureInfo.CurrentCulture);
            string procentoText = procento.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture);
            TxtMarze.Text = $"{castka} Kč/MJ ({procentoText} % z nákupní ceny)";
            TxtMarze.Foreground = zisk >= 0 ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.Firebrick;
        }

        private void Ulozit_Click(object sender, RoutedEventArgs e)
        {
            // Code and name are checked first, then the unit, then the numbers, so the user sees
            // one message at a time.
            if (string.IsNullOrWhiteSpace(TxtKod.Text) || string.IsNullOrWhiteSpace(TxtNazev.Text))
            {
                MessageBox.Show(this, "Vyplňte kód a název skladové karty.", "Neúplné údaje", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtJednotka.Text))
            {
                MessageBox.Show(this, "Zadejte měrnou jednotku.", "Neúplné údaje", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Prices come from the fields the user types in, so a non-payer's gross values are
            // stored as net prices; at rate 0 they match.
            bool nakupniOk = ZkusitAktualniNakupniBezDph(out decimal nakupni);
            bool prodejniOk = ZkusitDesetinne(_jePlatceDph ? TxtProdejniCena.Text : TxtProdejniCenaSDph.Text, out decimal prodejni);

            // A negative or unparseable minimum quantity or price blocks saving with one shared
            // message.
            if (!ZkusitDesetinne(TxtMinimalniMnozstvi.Text, out decimal minMnozstvi) || minMnozstvi < 0 || !nakupniOk || nakupni < 0 || !prodejniOk || prodejni < 0)
            {
                MessageBox.Show(this, "Minimální množství a ceny musí být nezáporná čísla.", "Neplatné údaje", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Text is trimmed, and optional fields left blank are stored as null rather than as
            // empty strings.
            Polozka.Kod = TxtKod.Text.Trim();
            Polozka.CarovyKod = string.IsNullOrWhiteSpace(TxtCarovyKod.Text) ? null : TxtCarovyKod.Text.Trim();
            Polozka.Nazev = TxtNazev.Text.Trim();
            Polozka.Kategorie = string.IsNullOrWhiteSpace(CmbKategorie.Text) ? null : CmbKategorie.Text.Trim();
            Polozka.Jednotka = TxtJednotka.Text.Trim();
            Polozka.SledovatSklad = ChkSledovatSklad.IsChecked == true;
            Polozka.MinimalniMnozstvi = minMnozstvi;
            Polozka.NakupniCenaBezDph = nakupni;
            Polozka.ProdejniCenaBezDph = prodejni;
            // Through AktualniSazba, a non-payer's card is saved with rate 0.
            Polozka.SazbaDph = AktualniSazba();
            Polozka.UmisteniVSkladu = string.IsNullOrWhiteSpace(TxtUmisteni.Text) ? null : TxtUmisteni.Text.Trim();
            Polozka.Aktivni = ChkAktivni.IsChecked == true;
            Polozka.Poznamka = string.IsNullOrWhiteSpace(TxtPoznamka.Text) ? null : TxtPoznamka.Text.Trim();

            // Polozka is fully written back before DialogResult signals the caller to take it.
            DialogResult = true;
        }
    }
}
