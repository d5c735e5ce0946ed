/*
 * Edits one accounting year's agenda settings and the program-wide appearance settings in a single
 * window, with a live theme preview. On opening, the years are loaded and the active year is
 * selected, and that selection fills the form through NaplnitFormular. Saving validates the
 * numbers, writes the year's record with SaveChanges, and then stores the appearance settings
 * through NastaveniProgramu. Theme, colour and font changes are applied to the running app at
 * once. If the window closes without a successful appearance save, the stored theme is applied
 * again. The _nacitam flag is set while the code fills controls itself, so the change handlers do
 * not react to those writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// Okno nastavení agendy (účetní jednotky) pro konkrétní účetní rok. Obsahuje obecné parametry
    /// (paušál, sazby a limit DPH, počáteční stavy banky a pokladny) a výchozí hodnoty nově zakládaných
    /// dokladů (splatnost, forma úhrady, jednotka, předkontace, texty, zaokrouhlení).
    /// Tlačítko „Převést konečné stavy“ přenese zůstatek pokladny a banky z předchozího roku jako počáteční stav.
    /// Dále se zde nastavuje vzhled aplikace (motiv, vlastní barvy, písmo).
    /// </summary>
    public partial class NastaveniAgendyOkno : Window
    {
        /// <summary>
        /// Years that have an agenda record, newest first, used as the item source of CmbRok.
        /// </summary>
        private List<int> _roky = new List<int>();
        /// <summary>
        /// All posting templates ordered by abbreviation, active and inactive alike; the template
        /// combo boxes are filtered from this list.
        /// </summary>
        private List<Predkontace> _predkontace = new List<Predkontace>();
        /// <summary>
        /// True while controls are filled from code; the selection and text handlers return early
        /// during that time, so a form fill does not trigger live theme application or reload a
        /// year.
        /// </summary>
        private bool _nacitam;
        /// <summary>
        /// Set only after the appearance settings are saved; the Closed handler checks it to decide
        /// whether to undo the live preview.
        /// </summary>
        private bool _motivUlozen;

        public NastaveniAgendyOkno()
        {
            InitializeComponent();
            // Setting CmbRok.SelectedItem inside this call raises CmbRok_SelectionChanged, which
            // fills the form for the selected year.
            NacistSeznamRoku();

            // The event is static, so the handler is removed on Closed; otherwise the event would
            // keep a reference to the closed window and keep calling it.
            PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
            Closed += (_, _) =>
            {
                PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;
                // Zavřeno bez uložení → vrátit dříve uložený motiv
                if (!_motivUlozen)
                {
                    // The preview applies themes to the whole running app, so a close without
                    // saving would leave an unsaved theme in place; this applies the stored theme
                    // again.
                    SpravceMotivuSluzba.UplatnitUlozenyMotiv();
                }
            };
        }

        private void NacistSeznamRoku()
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat();
            // Each year comes from one agenda record, so the list order sets the order of the year
            // combo box.
            _roky = db.NastaveniAgendy.OrderByDescending(a => a.UcetniRok).Select(a => a.UcetniRok).ToList();
            // Načíst číselník všech předkontací
            _predkontace = db.Predkontace.OrderBy(p => p.Zkratka).ToList();

            CmbRok.ItemsSource = _roky;
            // The active program year is preferred; if it has no agenda record, the first item,
            // which is the newest year, is chosen.
            CmbRok.SelectedItem = _roky.Contains(NastaveniProgramu.AktivniUcetniRok) ? NastaveniProgramu.AktivniUcetniRok : _roky.FirstOrDefault();
        }

        private void OnPredkontaceZmeneny(int? novaId)
        {
            // Číselník předkontací se změnil — přenačíst oba dropdowny a zachovat výběr
            ObnovitPredkontace(novaId);
        }

        private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
        {
            var okno = new PredkontaceOkno { Owner = this };
            okno.ShowDialog();
            ObnovitPredkontace(okno.PosledniUlozeneId);
        }

        private void ObnovitPredkontace(int? preferovaneId = null)
        {
            // Both current selections are read before the item sources are replaced, because
            // setting ItemsSource can clear SelectedValue.
            int? vydaneId = CmbPredkontaceVydane.SelectedValue as int?;
            int? prijateId = CmbPredkontacePrijate.SelectedValue as int?;
            using var db = new UcetniDatabaze();
            // The template list is read again from the database, so a template just created or
            // changed elsewhere appears here.
            _predkontace = db.Predkontace.OrderBy(p => p.Zkratka).ToList();
            // Inactive templates are left out, except the one currently selected in that combo
            // box, so an existing selection does not disappear.
            var prijem = _predkontace.Where(p => (p.Aktivni || p.Id == vydaneId) && p.TypPohybu == "Prijem").ToList();
            var vydej = _predkontace.Where(p => (p.Aktivni || p.Id == prijateId) && p.TypPohybu == "Vydej").ToList();
            CmbPredkontaceVydane.ItemsSource = prijem;
            CmbPredkontacePrijate.ItemsSource = vydej;
            // Selection priority: preferovaneId if it belongs to this list's movement type, then
            // the previous selection if it is still listed, otherwise nothing. Example: a new
            // Vydej template with Id 7 is selected in CmbPredkontacePrijate, while
            // CmbPredkontaceVydane keeps its previous Prijem selection.
            CmbPredkontaceVydane.SelectedValue = preferovaneId.HasValue && prijem.Any(p => p.Id == preferovaneId.Value) ? preferovaneId.Value
                : vydaneId.HasValue && prijem.Any(p => p.Id == vydaneId.Value) ? vydaneId.Value : null;
            CmbPredkontacePrijate.SelectedValue = preferovaneId.HasValue && vydej.Any(p => p.Id == preferovaneId.Value) ? preferovaneId.Value
                : prijateId.HasValue && vydej.Any(p => p.Id == prijateId.Value) ? prijateId.Value : null;
        }

        private void CmbRok_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that the code makes while filling the form.
            if (_nacitam) return;
            if (CmbRok.SelectedItem is not int rok) return;
            using var db = new UcetniDatabaze();
            var agenda = AgendaSluzba.NacistAgenduProRok(db, rok);
            // If no record exists for the year, the form keeps whatever it showed before.
            if (agenda != null) NaplnitFormular(db, agenda);
        }

        private void NaplnitFormular(UcetniDatabaze db, NastaveniAgendy agenda)
        {
            // The flag stays on until the end of this method, so each control write below does not
            // start a live theme application.
            _nacitam = true;
            // The expense mode is matched on the item Tag; with no match nothing is selected, and
            // saving then stores "Skutecne".
            CmbRezimVydaju.SelectedItem = CmbRezimVydaju.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == agenda.RezimVydaju);
            // Numbers are written in the current culture, and ZkusitDecimal tries that culture
            // first, so displayed values parse back unchanged.
            TxtPausalProcento.Text = agenda.PausalProcento.ToString(CultureInfo.CurrentCulture);
            ChkUzavreny.IsChecked = agenda.JeUzavreny;
            // Plátcovství DPH zatím není podporováno — ukládá se vždy jako neplátce
            ChkJePlatceDph.IsChecked = false;
            ChkJePlatceDph.IsEnabled = false;
            TxtPoznamkaDph.Visibility = Visibility.Visible;
            TxtZakladniSazba.Text = agenda.ZakladniSazbaDph.ToString(CultureInfo.CurrentCulture);
            TxtSnizenaSazba.Text = agenda.SnizenaSazbaDph.ToString(CultureInfo.CurrentCulture);
            TxtLimitObratu.Text = agenda.LimitObratuDph.ToString(CultureInfo.CurrentCulture);
            TxtPocatecniBanka.Text = agenda.PocatecniStavBanka.ToString(CultureInfo.CurrentCulture);
            TxtPocatecniPokladna.Text = agenda.PocatecniStavPokladna.ToString(CultureInfo.CurrentCulture);
            // Převod stavů jen pokud existuje předchozí rok
            BtnPrevestStavy.IsEnabled = db.NastaveniAgendy.Any(a => a.UcetniRok == agenda.UcetniRok - 1);

            // These lists are not filtered by Aktivni, so a stored default that points at an
            // inactive template is still shown.
            CmbPredkontaceVydane.ItemsSource = _predkontace.Where(p => p.TypPohybu == "Prijem").ToList();
            CmbPredkontacePrijate.ItemsSource = _predkontace.Where(p => p.TypPohybu == "Vydej").ToList();

            TxtSplatnost.Text = agenda.VychoziSplatnostDny.ToString(CultureInfo.CurrentCulture);
            TxtFormaUhrady.Text = agenda.VychoziFormaUhrady;
            TxtJednotka.Text = agenda.VychoziJednotka;
            CmbPredkontaceVydane.SelectedValue = agenda.VychoziPredkontaceVydaneId;
            CmbPredkontacePrijate.SelectedValue = agenda.VychoziPredkontacePrijateId;
            TxtTextPredPolozkami.Text = agenda.VychoziTextPredPolozkami ?? string.Empty;
            TxtTextPaticka.Text = agenda.VychoziTextPaticka ?? string.Empty;
            // Zaokrouhlení dokladů (bezhotovostně / v hotovosti)
            TxtZaokrouhleniBezhotovostne.Text = agenda.ZaokrouhleniBezhotovostne.ToString(CultureInfo.CurrentCulture);
            TxtZaokrouhleniHotovost.Text = agenda.ZaokrouhleniHotovost.ToString(CultureInfo.CurrentCulture);
            // Vzhled — globální nastavení programu (společné pro celou aplikaci)
            CmbStylSipkySmeru.SelectedItem = CmbStylSipkySmeru.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == NastaveniProgramu.StylSipkySmeru)
                ?? CmbStylSipkySmeru.Items.OfType<ComboBoxItem>().FirstOrDefault();
            RbStavIkony.IsChecked = NastaveniProgramu.ZobrazovatStavoveIkony;
            RbStavText.IsChecked = !NastaveniProgramu.ZobrazovatStavoveIkony;
            TxtVlastniPlocha.Text = NastaveniProgramu.VlastniBarvaPlochyHex;
            TxtVlastniPanel.Text = NastaveniProgramu.VlastniBarvaPaneluHex;
            TxtVlastniAkcent.Text = NastaveniProgramu.VlastniBarvaAkcentuHex;
            TxtVlastniTabulka.Text = NastaveniProgramu.VlastniBarvaTabulkyHex;
            TxtVlastniRamecek.Text = NastaveniProgramu.VlastniBarvaRameckuHex;
            TxtVlastniText.Text = NastaveniProgramu.VlastniBarvaTextuHex;

            // The font name is compared without regard to case; with no match the first font item
            // is used.
            CmbPismoAplikace.SelectedItem = CmbPismoAplikace.Items.OfType<ComboBoxItem>()
                                            .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), NastaveniProgramu.PismoAplikace, StringComparison.OrdinalIgnoreCase))
                                            ?? CmbPismoAplikace.Items.OfType<ComboBoxItem>().FirstOrDefault();

            // The stored size is rounded to a whole number to match the item tags. Example: 12.6
            // becomes "13". With no matching tag, the second item is chosen.
            string velikostTag = ((int)Math.Round(NastaveniProgramu.VelikostPismaAplikace)).ToString(CultureInfo.InvariantCulture);
            CmbVelikostPisma.SelectedItem = CmbVelikostPisma.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == velikostTag)
                                            ?? CmbVelikostPisma.Items.OfType<ComboBoxItem>().Skip(1).FirstOrDefault();

            CmbMotivAplikace.SelectedItem = CmbMotivAplikace.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == NastaveniProgramu.MotivAplikace)
                                            ?? CmbMotivAplikace.Items.OfType<ComboBoxItem>().FirstOrDefault();
            // With false the palette is only built for the preview controls and not applied to the
            // app, so loading the form does not change the running theme.
            AktualizovatNahledMotivu(false);

            _nacitam = false;
        }

        // „Převést konečné stavy z <rok-1>" — zkopíruje konečné stavy pokladny a banky z předchozího
        // roku jako počáteční stavy zvoleného roku.
        private void BtnPrevestStavy_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected year there is nothing to transfer to.
            if (CmbRok.SelectedItem is not int rok) return;

            try
            {
                using var db = new UcetniDatabaze();
                // The service changes the opening balances in the database itself; any unsaved
                // edits in the form are then replaced by the refill below.
                AgendaSluzba.PrevestKonecneStavyZPredchozihoRoku(db, rok);
                var agenda = AgendaSluzba.NacistAgenduProRok(db, rok);
                // The form is refilled from the reloaded record, so the transferred balances
                // appear in the bank and cash fields.
                NaplnitFormular(db, agenda);
            }
            catch (Exception ex)
            {
                // Any failure of the transfer or the reload ends here and is shown as a warning
                // with the exception text; the window stays open.
                MessageBox.Show(ex.Message, "Převod stavů", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            if (CmbRok.SelectedItem is not int rok)
            {
                return;
            }

            // Allowed ranges: flat-rate percentage 0–100, due days 0 or more, both rounding values
            // 0–6. The decimal fields have no range and only need to parse. One failing field
            // stops the whole save.
            if (!int.TryParse(TxtPausalProcento.Text, out int pausal) || pausal < 0 || pausal > 100
                || !int.TryParse(TxtSplatnost.Text, out int splatnost) || splatnost < 0
                || !int.TryParse(TxtZaokrouhleniBezhotovostne.Text, out int zaokrBez) || zaokrBez < 0 || zaokrBez > 6
                || !int.TryParse(TxtZaokrouhleniHotovost.Text, out int zaokrHot) || zaokrHot < 0 || zaokrHot > 6
                || !ZkusitDecimal(TxtZakladniSazba.Text, out decimal zakladniSazba)
                || !ZkusitDecimal(TxtSnizenaSazba.Text, out decimal snizenaSazba)
                || !ZkusitDecimal(TxtLimitObratu.Text, out decimal limitObratu)
                || !ZkusitDecimal(TxtPocatecniBanka.Text, out decimal pocatecniBanka)
                || !ZkusitDecimal(TxtPocatecniPokladna.Text, out decimal pocatecniPokladna))
            {
                MessageBox.Show("Zkontrolujte číselné hodnoty nastavení.", "Neplatné nastavení", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var db = new UcetniDatabaze();
            // The record is loaded again on this context, so SaveChanges below writes only to the
            // selected year.
            var agenda = AgendaSluzba.NacistAgenduProRok(db, rok);
            if (agenda == null)
            {
                MessageBox.Show("Zvolený účetní rok nebyl nalezen.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // With no selection or no Tag, "Skutecne" is stored.
            agenda.RezimVydaju = (CmbRezimVydaju.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Skutecne";
            agenda.PausalProcento = pausal;
            agenda.JeUzavreny = ChkUzavreny.IsChecked == true;
            // Plátcovství DPH zatím není podporováno — ukládá se vždy jako neplátce
            agenda.JePlatceDph = false;
            agenda.ZakladniSazbaDph = zakladniSazba;
            agenda.SnizenaSazbaDph = snizenaSazba;
            agenda.LimitObratuDph = limitObratu;
            agenda.PocatecniStavBanka = pocatecniBanka;
            agenda.PocatecniStavPokladna = pocatecniPokladna;
            agenda.VychoziSplatnostDny = splatnost;
            agenda.VychoziFormaUhrady = TxtFormaUhrady.Text.Trim();
            agenda.VychoziJednotka = TxtJednotka.Text.Trim();
            // With no template selected, SelectedValue is null and the default is stored as null.
            agenda.VychoziPredkontaceVydaneId = CmbPredkontaceVydane.SelectedValue as int?;
            agenda.VychoziPredkontacePrijateId = CmbPredkontacePrijate.SelectedValue as int?;
            // Blank texts are stored as null, and NaplnitFormular shows null as an empty box.
            agenda.VychoziTextPredPolozkami = PrazdneNaNull(TxtTextPredPolozkami.Text);
            agenda.VychoziTextPaticka = PrazdneNaNull(TxtTextPaticka.Text);
            agenda.ZaokrouhleniBezhotovostne = zaokrBez;
            agenda.ZaokrouhleniHotovost = zaokrHot;
            // The agenda record is committed here, before the colours are checked, so an invalid
            // custom colour below stops only the appearance part of the save.
            db.SaveChanges();

            // Vzhled — globální nastavení programu (včetně vlastních barev motivu)
            string stylSipky = (CmbStylSipkySmeru.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "DoluNahoru";
            string motivVolba = (CmbMotivAplikace.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "KlasickySvetly";
            // The custom theme needs valid plot, panel and accent colours; the table, border and
            // text colours may be blank, but if filled in they must be valid as well.
            if (motivVolba == "Vlastni"
                && (!SpravceMotivuSluzba.JePlatnaHexBarva(TxtVlastniPlocha.Text)
                    || !SpravceMotivuSluzba.JePlatnaHexBarva(TxtVlastniPanel.Text)
                    || !SpravceMotivuSluzba.JePlatnaHexBarva(TxtVlastniAkcent.Text)
                    || (!string.IsNullOrWhiteSpace(TxtVlastniTabulka.Text) && !SpravceMotivuSluzba.JePlatnaHexBarva(TxtVlastniTabulka.Text))
                    || (!string.IsNullOrWhiteSpace(TxtVlastniRamecek.Text) && !SpravceMotivuSluzba.JePlatnaHexBarva(TxtVlastniRamecek.Text))
                    || (!string.IsNullOrWhiteSpace(TxtVlastniText.Text) && !SpravceMotivuSluzba.JePlatnaHexBarva(TxtVlastniText.Text))))
            {
                MessageBox.Show("Barvy vlastního stylu musí být ve formátu #RRGGBB (např. #FFFBEB), nebo ponechte volitelná pole prázdná.",
                    "Neplatná barva", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string pismo = (CmbPismoAplikace.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Segoe UI";
            string velikostTag = (CmbVelikostPisma.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // The size tag is parsed with the invariant culture; a missing or unparsable tag gives
            // 12.
            double velikost = double.TryParse(velikostTag, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 12;

            // The icon radio button counts as checked unless it is explicitly false, so a null
            // state also selects icons.
            NastaveniProgramu.UlozitNastaveniZobrazeni(stylSipky, RbStavIkony.IsChecked != false);
            NastaveniProgramu.UlozitMotivAplikace(
                motivVolba,
                TxtVlastniPlocha.Text,
                TxtVlastniPanel.Text,
                TxtVlastniAkcent.Text,
                true,
                TxtVlastniTabulka.Text,
                TxtVlastniRamecek.Text,
                TxtVlastniText.Text,
                pismo,
                velikost);
            // From here on, closing the window keeps the current theme instead of applying the
            // stored one again.
            _motivUlozen = true;
            MessageBox.Show("Nastavení agendy bylo uloženo.", "Uloženo", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CmbMotivAplikace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_nacitam)
            {
                return;
            }
            // A user's theme change is applied to the app at once as a live preview.
            AktualizovatNahledMotivu(true);
        }

        private void VlastniBarva_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_nacitam) return;
            // Živý náhled se přepočítá, jen když je aktivní vlastní styl
            var volba = (CmbMotivAplikace.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "KlasickySvetly";
            // The custom colour boxes affect the palette only for the "Vlastni" theme, so other
            // themes do not re-apply on every keystroke.
            if (volba == "Vlastni")
            {
                AktualizovatNahledMotivu(true);
            }
        }

        private void PismoAplikace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_nacitam)
            {
                return;
            }
            // True applies the font change to the running app at once, just like a theme change.
            AktualizovatNahledMotivu(true);
        }

        private void BtnObnovitVlastniSvetly_Click(object sender, RoutedEventArgs e)
        {
            // The flag stops each of the six text changes from re-applying the theme; one
            // application follows after all fields are set.
            _nacitam = true;
            TxtVlastniPlocha.Text = "#EEF1F5";
            TxtVlastniPanel.Text = "#F8FAFC";
            TxtVlastniAkcent.Text = "#005A9E";
            TxtVlastniTabulka.Text = "#FFFFFF";
            TxtVlastniRamecek.Text = "#CBD5E1";
            // The text colour is left blank, which the save check allows for the optional fields.
            TxtVlastniText.Text = "";
            _nacitam = false;
            AktualizovatNahledMotivu(true);
        }

        private void BtnObnovitVlastniTmavy_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the light preset: set all fields quietly, then apply once.
            _nacitam = true;
            TxtVlastniPlocha.Text = "#1E1E1E";
            TxtVlastniPanel.Text = "#252526";
            TxtVlastniAkcent.Text = "#007ACC";
            TxtVlastniTabulka.Text = "#1E1E1E";
            TxtVlastniRamecek.Text = "#3E3E42";
            TxtVlastniText.Text = "";
            _nacitam = false;
            AktualizovatNahledMotivu(true);
        }

        private void BtnVzorekBarvy_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag has the form "Field:#hex", for example "Akcent:#005A9E".
            if (sender is not Button btn || btn.Tag is not string tag)
            {
                return;
            }
            int dvojtecka = tag.IndexOf(':');
            // -1 means no colon and 0 means an empty field name; both are ignored.
            if (dvojtecka <= 0)
            {
                return;
            }
            // Example: "Akcent:#005A9E" gives pole "Akcent" and hex "#005A9E". An unknown field
            // name matches no case and changes nothing.
            string pole = tag.Substring(0, dvojtecka);
            string hex = tag.Substring(dvojtecka + 1);
            switch (pole)
            {
                // The flag is not set here, so each write raises VlastniBarva_TextChanged and
                // updates the preview when the custom theme is active.
                case "Plocha": TxtVlastniPlocha.Text = hex; break;
                case "Panel": TxtVlastniPanel.Text = hex; break;
                case "Akcent": TxtVlastniAkcent.Text = hex; break;
                case "Tabulka": TxtVlastniTabulka.Text = hex; break;
                case "Ramecek": TxtVlastniRamecek.Text = hex; break;
                case "Text": TxtVlastniText.Text = hex; break;
            }
        }

        private void AktualizovatNahledMotivu(bool aplikovatZive)
        {
            // Selection handlers can run while InitializeComponent is still building the window,
            // before these named fields are set, so the method returns early.
            if (CmbMotivAplikace == null || PanelVlastniMotiv == null) return;
            var volba = (CmbMotivAplikace.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "KlasickySvetly";
            PanelVlastniMotiv.Visibility = volba == "Vlastni" ? Visibility.Visible : Visibility.Collapsed;
            // The preview takes the font from the combo boxes and falls back to the stored program
            // settings when nothing is selected.
            var pismo = (CmbPismoAplikace?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? NastaveniProgramu.PismoAplikace;
            var velikostTagNahled = (CmbVelikostPisma?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            double velikost = double.TryParse(velikostTagNahled, NumberStyles.Any, CultureInfo.InvariantCulture, out double velNahled) ? velNahled : NastaveniProgramu.VelikostPismaAplikace;

            // Při živém náhledu se motiv rovnou uplatní (bez uložení), jinak se jen sestaví paleta pro náhled.
            PaletaMotivu paleta = aplikovatZive
                ? SpravceMotivuSluzba.UplatnitMotiv(
                    volba,
                    TxtVlastniPlocha.Text,
                    TxtVlastniPanel.Text,
                    TxtVlastniAkcent.Text,
                    TxtVlastniTabulka.Text,
                    TxtVlastniRamecek.Text,
                    TxtVlastniText.Text,
                    pismo,
                    velikost)
                : SpravceMotivuSluzba.SestavitPaletu(
                    volba,
                    TxtVlastniPlocha.Text,
                    TxtVlastniPanel.Text,
                    TxtVlastniAkcent.Text,
                    TxtVlastniTabulka.Text,
                    TxtVlastniRamecek.Text,
                    TxtVlastniText.Text);
            NahledPlocha.Background = new System.Windows.Media.SolidColorBrush(paleta.PozadiPlochy);
            NahledPanel.Background = new System.Windows.Media.SolidColorBrush(paleta.PozadiPanelu);
            NahledAkcent.Background = new System.Windows.Media.SolidColorBrush(paleta.Akcent);
            VzorekPlocha.Background = new System.Windows.Media.SolidColorBrush(paleta.PozadiPlochy);
            VzorekPanel.Background = new System.Windows.Media.SolidColorBrush(paleta.PozadiPanelu);
            VzorekAkcent.Background = new System.Windows.Media.SolidColorBrush(paleta.Akcent);
            // These three swatches are checked for null on their own, apart from the earlier
            // guard.
            if (VzorekTabulka != null)
            {
                VzorekTabulka.Background = new System.Windows.Media.SolidColorBrush(paleta.PozadiTabulky);
            }
            if (VzorekRamecek != null)
            {
                VzorekRamecek.Background = new System.Windows.Media.SolidColorBrush(paleta.Ramecek);
            }
            if (VzorekText != null)
            {
                VzorekText.Background = new System.Windows.Media.SolidColorBrush(paleta.TextHlavni);
            }
            // The palette reports whether the theme is dark, and that picks the text-mode wording.
            // The contrast ratio is shown with one decimal and the size rounded to whole points,
            // for example "4.5 : 1" and "12 pt".
            string textRezim = paleta.JeTmavy ? "světlý text na tmavém podkladu" : "tmavý text na světlém podkladu";
            TxtKontrastInfo.Text = $"✓ Pojistka čitelnosti (WCAG): {textRezim} (kontrast {paleta.KontrastTextuNaPlose:N1} : 1) · písmo {pismo} {velikost:0} pt.";
        }

        /// <summary>
        /// The current culture is tried first, then the invariant one. Example: with a comma
        /// decimal separator, "21,5" parses on the first try and "21.5" only on the second, as
        /// 21.5.
        /// </summary>
        private static bool ZkusitDecimal(string text, out decimal hodnota)
            => decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out hodnota)
               || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out hodnota);

        /// <summary>
        /// Whitespace-only input gives null; any other text is trimmed.
        /// </summary>
        private static string? PrazdneNaNull(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
