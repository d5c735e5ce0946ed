/*
 * Edits one invoice line in a modal dialog and writes the results into Polozka when the user
 * saves. The constructor fills the fields from an existing line, or from defaults for a new one,
 * decides whether the stock picker can be used, and fills the VAT rate list. PreroctetVypocty does
 * nothing until the window is loaded, so the Loaded handler runs the first real recalculation.
 * After that, every change to the quantity, either unit price or the rate goes through
 * PreroctetVypocty. It uses _uzivatelPiseBezDph to pick which price is the source and rewrites the
 * other one, and _isUpdating keeps its own writes from being taken as typing. Saving parses the
 * fields the same way and stores the net unit price.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;
using System.Collections.Generic;
using System;
using System.Globalization;

namespace Účetní.Okna
{
    public partial class PolozkaEditOkno : Window
    {
        /// <summary>
        /// Sets the pricing mode. When true, the net price and the rate are editable and can drive
        /// the gross price. When false, the gross price is the only price input, the rate counts as
        /// 0 and the net total box is hidden.
        /// </summary>
        private bool _jePlatceDph;
        /// <summary>
        /// Set while PreroctetVypocty writes into the price boxes. The price TextChanged handlers
        /// return early while it is set, so a write from code does not change _uzivatelPiseBezDph
        /// or start a nested recalculation.
        /// </summary>
        private bool _isUpdating = false;
        private readonly NastaveniAgendy? _agenda;
        private readonly string _vychoziJednotka;
        private static readonly CultureInfo CeskaKultura = CultureInfo.GetCultureInfo("cs-CZ");

        /// <summary>
        /// The name or description box that last had keyboard focus. The placeholder panel inserts
        /// symbols there, or into the name box if neither has been focused yet.
        /// </summary>
        private TextBox? _posledniTextovePole;
        public PolozkaVydaneFaktury Polozka { get; private set; }

        /// <summary>
        /// Names the price box that is the source. True means the net price is parsed and the gross
        /// price derived from it; false means the reverse. It changes when the user types in either
        /// price box and when a stock card is picked.
        /// </summary>
        private bool _uzivatelPiseBezDph = true;

        public PolozkaEditOkno(PolozkaVydaneFaktury? polozka = null, bool jePlatceDph = true, NastaveniAgendy? agenda = null, string vychoziJednotka = "ks", bool jeVzor = false)
        {
            InitializeComponent();

            TxtNazev.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtNazev;
            TxtPopis.GotKeyboardFocus += (_, _) => _posledniTextovePole = TxtPopis;

            // The placeholder panel is shown only for templates, and each symbol goes into
            // whichever of the name and description boxes was focused last.
            if (jeVzor)
            {
                PanelSymbolu.Visibility = Visibility.Visible;
                PanelSymbolu.Nadpis = "Zástupné symboly pro vzory (do názvu / popisu položky)";
                PanelSymbolu.NastavitVlozeni(symbol => PanelZastupnychSymbolu.VlozitDoTextBoxu(_posledniTextovePole ?? TxtNazev, symbol), "Vložit symbol do názvu nebo popisu položky");
            }
            this.Loaded += PolozkaEditOkno_Loaded;
            _jePlatceDph = false;
            _agenda = agenda;
            // A blank or whitespace-only default unit falls back to "ks".
            _vychoziJednotka = string.IsNullOrWhiteSpace(vychoziJednotka) ? "ks" : vychoziJednotka;
            TxtCenaBezDph.IsEnabled = _jePlatceDph;
            TxtCenaSDph.IsEnabled = true;
            CmbSazbaDph.IsEnabled = _jePlatceDph;
            _uzivatelPiseBezDph = _jePlatceDph;
            if (!_jePlatceDph)
            {
                TxtCenaBezDph.SetResourceReference(Control.BackgroundProperty, "BarvaPozadiUzamcenehoPole");
                TxtCenaBezDph.ToolTip = "Neplátce DPH: pole ceny bez DPH je zablokováno, zadejte konečnou cenu s DPH níže.";
                LblCenaSDph.Text = "Konečná cena za MJ (s DPH):";
                LblCenaSDph.FontWeight = FontWeights.SemiBold;
                CmbSazbaDph.ToolTip = "V této verzi programu (1.0.8-beta) je podporována pouze evidence pro neplátce DPH.";
                
                LblCelkem.Text = "Celkem (Kč):";
                TxtCelkemBezDph.Visibility = Visibility.Collapsed;
            }

            // The stock button is hidden when the stock module is not available, and disabled when
            // no active card exists. A database error only disables the button and puts the
            // message in its tooltip, so the dialog still opens.
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                if (!SkladSluzba.JeModulSkladDostupny(db))
                {
                    BtnVybratZeSkladu.Visibility = Visibility.Collapsed;
                }
                else
                {
                    BtnVybratZeSkladu.Visibility = Visibility.Visible;
                    BtnVybratZeSkladu.IsEnabled = db.SkladovePolozky.AsNoTracking().Any(p => p.Aktivni);
                }
            }
            catch (Exception ex)
            {
                BtnVybratZeSkladu.IsEnabled = false;
                BtnVybratZeSkladu.ToolTip = "Skladové karty nelze načíst: " + ex.Message;
            }
            // Passing the line's own rate lets NastavitSazbyDph add a rate that is not in the
            // standard list, so VybratSazbu below can select it.
            NastavitSazbyDph(polozka?.SazbaDph); // Naplnit ComboBox sazby

            if (polozka != null)
            {
                Polozka = polozka;
                
                // Popis holds the name and the description together, split at the first newline;
                // this reverses the join in BtnUlozit_Click. A count of 2 keeps any later newlines
                // inside the description, and TrimStart drops the tab added on save. Example:
                // "Kabel\n\tdélka 2 m" gives the name "Kabel" and the description "délka 2 m".
                if (Polozka.Popis.Contains('\n'))
                {
                    var parts = Polozka.Popis.Split(new[] { '\n' }, 2);
                    TxtNazev.Text = parts[0].Trim();
                    TxtPopis.Text = parts[1].TrimStart(new[] { ' ', '\t' });
                }
                else
                {
                    TxtNazev.Text = Polozka.Popis;
                    TxtPopis.Text = string.Empty;
                }
                
                // Up to 28 optional decimals print the stored quantity without trailing zeros and
                // with a decimal comma, so 2.500 shows as "2,5".
                TxtMnozstvi.Text = Polozka.Mnozstvi.ToString("0.############################", CeskaKultura);
                TxtJednotka.Text = Polozka.Jednotka;
                TxtCenaBezDph.Text = FormatEditCena(Polozka.CenaZaJednotkuBezDph);
                // The gross price is not stored but derived: net 100 at rate 21 shows 121,00. With
                // the rate forced to 0, gross equals net.
                var sazbaProCenu = _jePlatceDph ? Polozka.SazbaDph : 0;
                var cenaSDph = Polozka.CenaZaJednotkuBezDph * (1 + (sazbaProCenu / 100m));
                // Setting the price boxes raises their TextChanged handlers, and each one sets
                // _uzivatelPiseBezDph. The gross box is written last here and in the new-line
                // branch, so the gross price is the source when the dialog opens.
                TxtCenaSDph.Text = FormatEditCena(cenaSDph);
                TxtZaruka.Text = Polozka.ZarucniDoba ?? string.Empty;
                TxtSerioveCislo.Text = Polozka.SerioveCislo ?? string.Empty;

                VybratSazbu(sazbaProCenu);
                if (!_jePlatceDph)
                {
                    // For a non-payer the line itself is set to rate 0 at once, before any save.
                    Polozka.SazbaDph = 0;
                }
            }
            else
            {
                // Výchozí nová položka
                int vychoziSazba = _jePlatceDph ? (int)Math.Round(_agenda?.ZakladniSazbaDph ?? 21m) : 0;

                // A new line starts with quantity 1, the default unit and a zero price. Its rate
                // is the agenda's base rate rounded to a whole percent (21 without an agenda), or
                // 0 in non-payer mode.
                Polozka = new PolozkaVydaneFaktury
                {
                    Mnozstvi = 1m,
                    Jednotka = _vychoziJednotka,
                    SazbaDph = vychoziSazba,
                    CenaZaJednotkuBezDph = 0m
                };
                
                TxtMnozstvi.Text = "1";
                TxtJednotka.Text = _vychoziJednotka;
                VybratSazbu(vychoziSazba);
                
                TxtCenaBezDph.Text = "0,00";
                TxtCenaSDph.Text = "0,00";
            }

            // This call returns at once because the window is not loaded yet;
            // PolozkaEditOkno_Loaded repeats it.
            PreroctetVypocty();
        }

        /// <summary>
        /// Two decimals with a Czech comma and no thousands separator, so the text parses back
        /// through ZkusitCislo. Example: 1234.5 becomes "1234,50".
        /// </summary>
        private static string FormatEditCena(decimal hodnota)
        {
            return hodnota.ToString("0.00", CeskaKultura);
        }

        // Omezení vstupu na čísla, tečku/čárku a minus (jen u cen) na začátku.
        private void PovolitPouzeCisla_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                throw new InvalidOperationException("Validaci čísla lze použít pouze pro textové pole.");
            }

            // Checks the text as it would look after the input, with the typed text replacing the
            // selection, and rejects the input if that result does not fit the pattern.
            var budouziText = textBox.Text
                .Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, e.Text);

            // Whitespace, including no-break and narrow no-break spaces, is removed only for this
            // check. Typed spaces are blocked by ZakazatMezery_PreviewKeyDown.
            var ocistenyText = Regex.Replace(budouziText, @"[\s\u00A0\u202F]+", string.Empty);
            // Both patterns allow digits with at most one dot or comma, and an empty text so the
            // box can be cleared. Only the two price boxes also allow one leading minus. Examples:
            // "-12,5" is allowed in a price box, while "12,5," and "-1" in the quantity box are
            // rejected.
            var vzor = textBox == TxtCenaBezDph || textBox == TxtCenaSDph
                ? @"^-?[0-9]*(?:[.,][0-9]*)?$"
                : @"^[0-9]*(?:[.,][0-9]*)?$";

            e.Handled = !Regex.IsMatch(ocistenyText, vzor);
        }

        private void PovolitPouzeCelaCisla_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                throw new InvalidOperationException("Validaci celého čísla lze použít pouze pro textové pole.");
            }

            var budouziText = textBox.Text
                .Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, e.Text);
            // The warranty box accepts only digits; an empty result is allowed so the box can be
            // cleared.
            e.Handled = !Regex.IsMatch(budouziText, @"^[0-9]*$");
        }

        private void ZakazatMezery_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                // Swallows the space key in the numeric boxes that use this handler.
                e.Handled = true;
            }
        }

        /// <summary>
        /// The one parser for all numbers typed by the user. Empty or whitespace text fails and
        /// gives 0. All whitespace is removed, such as the thousands groups in pasted text, and a
        /// dot becomes the Czech decimal comma. Only a decimal separator and a leading sign are
        /// allowed. Example: "1 234.5" parses as 1234.5, while "1,2,3" fails.
        /// </summary>
        private static bool ZkusitCislo(string text, out decimal hodnota)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                hodnota = 0;
                return false;
            }

            // Při copy/paste může obsahovat mezery jako tisícový oddělovač.
            var ocistenyText = Regex.Replace(text.Trim(), @"[\s\u00A0\u202F]+", string.Empty);
            return decimal.TryParse(
                ocistenyText.Replace('.', ','),
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                CeskaKultura,
                out hodnota);
        }

        /// <summary>
        /// Builds a picker window in code and, if a card is chosen, fills the line from it. Any
        /// exception, including one from OveritOpravneniSkladu, first goes to
        /// ZapisZakazanLicenciDialog.Zpracovat; a general error box is shown only if that call does
        /// not handle it.
        /// </summary>
        private void BtnVybratZeSkladu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                SpravaLicenceSluzba.OveritOpravneniSkladu(db);
                // Active cards are read once without tracking and sorted by name; the search box
                // then filters this list in memory.
                var karty = db.SkladovePolozky
                    .AsNoTracking()
                    .Where(p => p.Aktivni)
                    .OrderBy(p => p.Nazev)
                    .ToList();

                var hledat = new TextBox
                {
                    Margin = new Thickness(8),
                    Padding = new Thickness(5),
                    ToolTip = "Hledat podle kódu, EAN nebo názvu"
                };
                var tabulka = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    SelectionMode = DataGridSelectionMode.Single,
                    SelectionUnit = DataGridSelectionUnit.FullRow,
                    ItemsSource = karty,
                    Margin = new Thickness(8, 0, 8, 8)
                };
                tabulka.Columns.Add(new DataGridTextColumn { Header = "Kód", Binding = new System.Windows.Data.Binding(nameof(SkladovaPolozka.Kod)), Width = 100 });
                tabulka.Columns.Add(new DataGridTextColumn { Header = "Název", Binding = new System.Windows.Data.Binding(nameof(SkladovaPolozka.Nazev)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
                tabulka.Columns.Add(new DataGridTextColumn { Header = "Skladem", Binding = new System.Windows.Data.Binding(nameof(SkladovaPolozka.MnozstviSkladem)), Width = 85 });
                tabulka.Columns.Add(new DataGridTextColumn { Header = "Prodejní cena", Binding = new System.Windows.Data.Binding(nameof(SkladovaPolozka.ProdejniCenaBezDph)) { StringFormat = "N2" }, Width = 110 });

                var okno = new Window
                {
                    Title = "Vybrat skladovou kartu",
                    Owner = this,
                    Width = 650,
                    Height = 440,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                var obsah = new DockPanel();
                var prikazy = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(8)
                };
                var btnOk = new Button
                {
                    Content = "Vybrat",
                    IsDefault = true,
                    Padding = new Thickness(14, 6, 14, 6),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                var btnStorno = new Button
                {
                    Content = "Storno",
                    IsCancel = true,
                    Padding = new Thickness(14, 6, 14, 6)
                };
                prikazy.Children.Add(btnOk);
                prikazy.Children.Add(btnStorno);
                DockPanel.SetDock(prikazy, Dock.Bottom);
                DockPanel.SetDock(hledat, Dock.Top);
                obsah.Children.Add(prikazy);
                obsah.Children.Add(hledat);
                obsah.Children.Add(tabulka);
                okno.Content = obsah;

                // Each change to the search text swaps ItemsSource for a filtered copy of the
                // loaded list. Matching ignores case and looks at the code, the EAN and the name;
                // a card without an EAN can still match by its code or name.
                hledat.TextChanged += (_, _) => tabulka.ItemsSource = karty.Where(p =>
                    p.Kod.Contains(hledat.Text, StringComparison.OrdinalIgnoreCase) ||
                    p.CarovyKod?.Contains(hledat.Text, StringComparison.OrdinalIgnoreCase) == true ||
                    p.Nazev.Contains(hledat.Text, StringComparison.OrdinalIgnoreCase)).ToList();
                // The OK button closes the picker only when a row is selected and otherwise asks
                // for a selection. A double click closes it with no message, and only when a row
                // is selected.
                btnOk.Click += (_, _) =>
                {
                    if (tabulka.SelectedItem is SkladovaPolozka)
                        okno.DialogResult = true;
                    else
                        MessageBox.Show(okno, "Vyberte skladovou kartu.", "Sklad", MessageBoxButton.OK, MessageBoxImage.Information);
                };
                tabulka.MouseDoubleClick += (_, _) =>
                {
                    if (tabulka.SelectedItem is SkladovaPolozka)
                        okno.DialogResult = true;
                };
                // Cancel, closing the window or having no selected row leaves the line as it was.
                if (okno.ShowDialog() != true || tabulka.SelectedItem is not SkladovaPolozka vybrana)
                    return;

                // The line keeps the Id of the chosen card, and its name and unit replace the
                // values typed so far.
                Polozka.SkladovaPolozkaId = vybrana.Id;
                TxtNazev.Text = vybrana.Nazev;
                TxtJednotka.Text = vybrana.Jednotka;
                // In payer mode the card's net sale price goes into the net box and becomes the
                // source, and the card's rate is added to the list if it is missing. Otherwise the
                // same price goes into the gross box as the final price, with rate 0.
                if (_jePlatceDph)
                {
                    TxtCenaBezDph.Text = FormatEditCena(vybrana.ProdejniCenaBezDph);
                    _uzivatelPiseBezDph = true;
                    NastavitSazbyDph(vybrana.SazbaDph);
                    VybratSazbu(vybrana.SazbaDph);
                }
                else
                {
                    TxtCenaSDph.Text = FormatEditCena(vybrana.ProdejniCenaBezDph);
                    _uzivatelPiseBezDph = false;
                    VybratSazbu(0);
                }
                // The text writes above have already recalculated with the rate that was selected
                // then; this call recalculates with the rate selected last.
                PreroctetVypocty();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
                MessageBox.Show(this, "Skladové karty se nepodařilo načíst:\n" + ex.Message, "Sklad", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the list from the agenda's base and reduced rates, each rounded to a whole
        /// percent (21 and 12 without an agenda), plus 0. A non-negative rate not already in the
        /// list is appended. Distinct removes duplicates, for example when the reduced rate is also
        /// 0. Tag holds the rate as text, which the calculations parse back. Clearing the items
        /// drops the current selection, so callers select a rate again afterwards.
        /// </summary>
        private void NastavitSazbyDph(int? aktualniSazba = null)
        {
            CmbSazbaDph.Items.Clear();

            var zakladni = (int)Math.Round(_agenda?.ZakladniSazbaDph ?? 21m);
            var snizena = (int)Math.Round(_agenda?.SnizenaSazbaDph ?? 12m);
            var sazby = new List<int> { zakladni, snizena, 0 };
            if (aktualniSazba.HasValue && aktualniSazba.Value >= 0 && !sazby.Contains(aktualniSazba.Value))
            {
                sazby.Add(aktualniSazba.Value);
            }

            foreach (var sazba in sazby.Distinct())
            {
                CmbSazbaDph.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = $"{sazba} %",
                    Tag = sazba.ToString()
                });
            }

            CmbSazbaDph.IsEnabled = _jePlatceDph;
        }

        /// <summary>
        /// Matches by the Tag text. If the rate is not in the list, nothing is selected, and the
        /// calculations then use 21 in payer mode.
        /// </summary>
        private void VybratSazbu(int sazba)
        {
            CmbSazbaDph.SelectedItem = CmbSazbaDph.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(item =>
                (item.Tag?.ToString()) == sazba.ToString());
        }

        private void PolozkaEditOkno_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_jePlatceDph)
            {
                // In non-payer mode, rate 0 is selected again before the first real recalculation.
                VybratSazbu(0);
            }
            PreroctetVypocty();
        }

        /// <summary>
        /// A quantity change recalculates without changing which price is the source.
        /// </summary>
        private void TxtMnozstvi_TextChanged(object sender, TextChangedEventArgs e) => PreroctetVypocty();

        private void TxtCenaBezDph_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            _uzivatelPiseBezDph = true;
            PreroctetVypocty();
        }

        private void TxtCenaSDph_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            _uzivatelPiseBezDph = false;
            PreroctetVypocty();
        }

        private void CmbSazbaDph_SelectionChanged(object sender, SelectionChangedEventArgs e) => PreroctetVypocty();
        /// <summary>
        /// Does nothing until the window is loaded, and while a recalculation is already running.
        /// If the quantity does not parse, nothing changes. If the source price does not parse, the
        /// other price and the totals keep their old text. Example with net as the source: quantity
        /// 3, net 100, rate 21 gives a gross box of 121,00 and totals of 300,00 and 363,00.
        /// </summary>
        private void PreroctetVypocty()
        {
            if (!IsLoaded || _isUpdating) return;
            _isUpdating = true;

            if (ZkusitCislo(TxtMnozstvi.Text, out decimal mnozstvi))
            {
                var sazbaDph = 0;
                if (_jePlatceDph)
                {
                    // Uses 21 when no rate is selected or its Tag does not parse.
                    sazbaDph = 21;
                    if (CmbSazbaDph.SelectedItem is ComboBoxItem cbi && int.TryParse(cbi.Tag?.ToString(), out int pSazba)) sazbaDph = pSazba;
                }

                if (_jePlatceDph && _uzivatelPiseBezDph)
                {
                    if (ZkusitCislo(TxtCenaBezDph.Text, out decimal cenaBezDph))
                    {
                        var cenaSDph = cenaBezDph * (1 + (sazbaDph / 100m));
                        TxtCenaSDph.Text = FormatEditCena(cenaSDph);

                        var celkemBez = mnozstvi * cenaBezDph;
                        var celkemS = mnozstvi * cenaSDph;
                        TxtCelkemBezDph.Text = celkemBez.ToString("N2", CeskaKultura);
                        TxtCelkemSDph.Text = celkemS.ToString("N2", CeskaKultura);
                    }
                }
                else
                {
                    if (ZkusitCislo(TxtCenaSDph.Text, out decimal cenaSDph))
                    {
                        // Net is gross divided by (1 + rate/100); for example, 121 at rate 21
                        // gives 100,00. The divisor is positive for any rate above -100 %;
                        // otherwise the gross price is used as it is. The totals use the unrounded
                        // net, so gross 100 at rate 21 shows a net of 82,64, and quantity 3 gives
                        // a net total of 247,93.
                        var delitel = 1 + (sazbaDph / 100m);
                        var cenaBezDph = delitel > 0 ? cenaSDph / delitel : cenaSDph;
                        TxtCenaBezDph.Text = FormatEditCena(cenaBezDph);

                        var celkemBez = mnozstvi * cenaBezDph;
                        var celkemS = mnozstvi * cenaSDph;
                        TxtCelkemBezDph.Text = celkemBez.ToString("N2", CeskaKultura);
                        TxtCelkemSDph.Text = celkemS.ToString("N2", CeskaKultura);
                    }
                }
            }

            _isUpdating = false;
        }

        /// <summary>
        /// Checks the name, then a quantity greater than 0, then the source price, and writes to
        /// Polozka only after all three pass. Zero and negative prices are accepted.
        /// </summary>
        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            var nazev = TxtNazev.Text.Trim();
            if (string.IsNullOrWhiteSpace(nazev))
            {
                MessageBox.Show("Zadejte název položky.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtNazev.Focus();
                return;
            }

            if (!ZkusitCislo(TxtMnozstvi.Text, out decimal mnozstvi) || mnozstvi <= 0)
            {
                MessageBox.Show("Zadejte platné množství.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtMnozstvi.Focus();
                return;
            }

            var sazbaDph = 0;
            if (_jePlatceDph)
            {
                // Uses the same rate rule as PreroctetVypocty: 0 in non-payer mode, otherwise the
                // selected rate or 21.
                sazbaDph = 21;
                if (CmbSazbaDph.SelectedItem is ComboBoxItem cbi && int.TryParse(cbi.Tag?.ToString(), out int pSazba)) sazbaDph = pSazba;
            }

            decimal cenaBezDph;
            if (_jePlatceDph && _uzivatelPiseBezDph)
            {
                if (!ZkusitCislo(TxtCenaBezDph.Text, out cenaBezDph))
                {
                    MessageBox.Show("Zadejte platnou cenu za MJ.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtCenaBezDph.Focus();
                    return;
                }
            }
            else
            {
                if (!ZkusitCislo(TxtCenaSDph.Text, out decimal cenaSDph))
                {
                    MessageBox.Show("Zadejte platnou cenu za MJ s DPH.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtCenaSDph.Focus();
                    return;
                }
                var delitel = 1 + (sazbaDph / 100m);
                // When the gross price is the source, the stored net price is not rounded; for
                // example, 100 at rate 21 stores 100/1.21.
                cenaBezDph = delitel > 0 ? cenaSDph / delitel : cenaSDph;
            }

            var popisZadany = TxtPopis.Text.Trim();
            // The name and description are stored as "name\n\tdescription", which the constructor
            // splits apart again. A blank description stores only the name.
            var kompletniPopis = nazev;
            if (!string.IsNullOrWhiteSpace(popisZadany))
            {
                kompletniPopis = $"{nazev}\n\t{popisZadany}";
            }

            Polozka.Popis = kompletniPopis;
            Polozka.Mnozstvi = mnozstvi;
            // A blank unit is saved as "ks", not as the dialog's default unit.
            Polozka.Jednotka = string.IsNullOrWhiteSpace(TxtJednotka.Text) ? "ks" : TxtJednotka.Text.Trim();
            Polozka.CenaZaJednotkuBezDph = cenaBezDph;
            Polozka.SazbaDph = sazbaDph;
            // An empty warranty or serial number is saved as an empty string, not as null.
            Polozka.ZarucniDoba = TxtZaruka.Text.Trim();
            Polozka.SerioveCislo = TxtSerioveCislo.Text.Trim();
            
            Polozka.Prepocitat(_jePlatceDph);

            // DialogResult true tells the caller to read Polozka; Storno sets it to false.
            DialogResult = true;
            Close();
        }

        private void BtnStorno_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
