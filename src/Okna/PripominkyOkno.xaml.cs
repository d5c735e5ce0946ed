/*
 * Loads reminder rules, invoice templates and the unpaid-invoice watch settings from a new
 * database context, shows the rules in a read-only grid and edits one rule at a time in the side
 * form. NacistData is the shared refresh path: saving, deleting and returning from the today
 * dialog all call it, passing the id to reselect. The _nacitam flag makes the selection handlers
 * ignore changes made by code while the grid or form is being filled. _editovaneId decides whether
 * Save updates an existing row or inserts a new one, and each handler opens and disposes its own
 * UcetniDatabaze.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PripominkyOkno : Window
    {
        /// <summary>
        /// Grid rows for the last loaded reminders; each refresh builds a new list and assigns it
        /// to the grid's ItemsSource.
        /// </summary>
        private List<PripominkaRadek> _radky = new();
        /// <summary>
        /// Null means the form holds a new reminder; otherwise it is the Id that Save updates and
        /// Delete removes.
        /// </summary>
        private int? _editovaneId;
        /// <summary>
        /// True while code changes the grid selection or the form, so the SelectionChanged handlers
        /// return early.
        /// </summary>
        private bool _nacitam;

        /// <summary>
        /// Template Id/name pairs for issued and received invoices, loaded by NacistData;
        /// AktualizovatPanelVzoru puts one of these lists into CmbVzor depending on the chosen
        /// action.
        /// </summary>
        private List<VzorPolozka> _vzoryVydane = new();
        private List<VzorPolozka> _vzoryPrijate = new();

        public PripominkyOkno()
        {
            InitializeComponent();

            // SelectedValuePath is Kod, so the form reads and writes action and repeat codes as
            // strings. These lists are filled before NacistData because NaplnitFormular selects
            // items by code, which can only match once the items exist.
            CmbTypAkce.ItemsSource = PripominkySluzba.TypyAkci
                .Select(x => new PolozkaCombo(x.Kod, x.Popis)).ToList();
            CmbOpakovani.ItemsSource = PripominkySluzba.TypyOpakovani
                .Select(x => new PolozkaCombo(x.Kod, x.Popis)).ToList();
            NacistData();
        }

        /// <summary>
        /// vybratId chooses the row to reselect: null selects the first row, and an id that is no
        /// longer in the list leaves nothing selected and opens an empty new form.
        /// </summary>
        private void NacistData(int? vybratId = null)
        {
            // Reassigning ItemsSource and SelectedItem raises SelectionChanged events. Without the
            // flag, the action combo's handler would run AktualizovatPanelVzoru(null) and replace
            // the record's template with the first template in the list.
            _nacitam = true;
            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();

                // Nastavení hlídání neuhrazených faktur
                var hlidaci = PripominkySluzba.NacistNastaveniHlidaniFaktur(db);
                ChkHlidatVydane.IsChecked = hlidaci.HlidatVydanePoSplatnosti;
                ChkHlidatPrijate.IsChecked = hlidaci.HlidatPrijatePoSplatnosti;
                // The boxes show the Efektivni interval values. Save writes the issued value into
                // both IntervalDni and IntervalPoSplatnostiVydaneDni.
                TxtIntervalVydaneDni.Text = hlidaci.EfektivniIntervalVydane.ToString();
                TxtIntervalPrijateDni.Text = hlidaci.EfektivniIntervalPrijate.ToString();
                ChkHlidatVydanePredSplatnosti.IsChecked = hlidaci.HlidatVydanePredSplatnosti;
                TxtDnyPredVydane.Text = hlidaci.DnyPredSplatnostiVydane.ToString();
                ChkHlidatPrijatePredSplatnosti.IsChecked = hlidaci.HlidatPrijatePredSplatnosti;
                TxtDnyPredPrijate.Text = hlidaci.DnyPredSplatnostiPrijate.ToString();

                // Vzory faktur pro vazbu připomínky
                _vzoryVydane = db.VzoryFaktur.AsNoTracking().OrderBy(v => v.Nazev)
                    .Select(v => new VzorPolozka(v.Id, v.Nazev)).ToList();
                _vzoryPrijate = db.VzoryPrijateFaktury.AsNoTracking().OrderBy(v => v.Nazev)
                    .Select(v => new VzorPolozka(v.Id, v.Nazev)).ToList();

                // Descending on a bool puts active rules before inactive ones, then the earliest
                // next date comes first, then the name breaks ties.
                var zaznamy = db.Pripominky.AsNoTracking()
                    .OrderByDescending(p => p.Aktivni)
                    .ThenBy(p => p.DatumDalsihoPripomenuti)
                    .ThenBy(p => p.Nazev)
                    .ToList();

                _radky = zaznamy.Select(p => new PripominkaRadek { Zaznam = p }).ToList();
                TabulkaPripominek.ItemsSource = _radky;

                // Counts everything due on the program's working date, not the system date. The
                // status text labels this count as including invoices.
                var dnesPocet = PripominkySluzba.NacistVsechnySplatne(
                    db, NastaveniProgramu.PracovniDatum).Count;
                TxtPocetPravidel.Text = $"Pravidla připomínek ({_radky.Count})";
                TxtStav.Text = $"Pravidel: {_radky.Count} (aktivních {zaznamy.Count(p => p.Aktivni)})" +
                               $" | Splatných celkem k {NastaveniProgramu.PracovniDatum:dd.MM.yyyy} (vč. faktur): {dnesPocet}";

                // Example: vybratId 7 with row 7 present selects it. vybratId 7 after row 7 is
                // gone gives null and a new form. vybratId null selects the top row, or a new form
                // if the list is empty.
                var vybrany = vybratId is int id
                    ? _radky.FirstOrDefault(r => r.Zaznam.Id == id)
                    : _radky.FirstOrDefault();

                if (vybrany is not null)
                {
                    TabulkaPripominek.SelectedItem = vybrany;
                    NaplnitFormular(vybrany.Zaznam);
                }
                else
                {
                    PripravitNovyFormular();
                }
            }
            finally
            {
                _nacitam = false;
            }
        }

        /// <summary>
        /// Checks the fields in order and stops at the first bad one, focusing it without saving
        /// anything. Intervals must be 1–365 and days-before 0–365, so "0" is rejected as an
        /// interval but accepted as days-before.
        /// </summary>
        private void BtnUlozitHlidaniFaktur_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(TxtIntervalVydaneDni.Text.Trim(), out var intVydane) || intVydane < 1 || intVydane > 365)
            {
                MessageBox.Show(this, "Zadejte platný interval po splatnosti u vydaných faktur v rozmezí 1 až 365 dní.",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtIntervalVydaneDni.Focus();
                return;
            }
            if (!int.TryParse(TxtIntervalPrijateDni.Text.Trim(), out var intPrijate) || intPrijate < 1 || intPrijate > 365)
            {
                MessageBox.Show(this, "Zadejte platný interval po splatnosti u přijatých faktur v rozmezí 1 až 365 dní.",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtIntervalPrijateDni.Focus();
                return;
            }
            if (!int.TryParse(TxtDnyPredVydane.Text.Trim(), out var dnyPredVydane) || dnyPredVydane < 0 || dnyPredVydane > 365)
            {
                MessageBox.Show(this, "Zadejte platný počet dnů před splatností u vydaných faktur (0 až 365).",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDnyPredVydane.Focus();
                return;
            }
            if (!int.TryParse(TxtDnyPredPrijate.Text.Trim(), out var dnyPredPrijate) || dnyPredPrijate < 0 || dnyPredPrijate > 365)
            {
                MessageBox.Show(this, "Zadejte platný počet dnů před splatností u přijatých faktur (0 až 365).",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDnyPredPrijate.Focus();
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                // Loads the stored settings and overwrites only the fields this form shows before
                // saving them back.
                var nastaveni = PripominkySluzba.NacistNastaveniHlidaniFaktur(db);
                nastaveni.HlidatVydanePoSplatnosti = ChkHlidatVydane.IsChecked == true;
                nastaveni.HlidatPrijatePoSplatnosti = ChkHlidatPrijate.IsChecked == true;
                nastaveni.IntervalDni = intVydane;
                nastaveni.IntervalPoSplatnostiVydaneDni = intVydane;
                nastaveni.IntervalPoSplatnostiPrijateDni = intPrijate;
                nastaveni.HlidatVydanePredSplatnosti = ChkHlidatVydanePredSplatnosti.IsChecked == true;
                nastaveni.DnyPredSplatnostiVydane = dnyPredVydane;
                nastaveni.HlidatPrijatePredSplatnosti = ChkHlidatPrijatePredSplatnosti.IsChecked == true;
                nastaveni.DnyPredSplatnostiPrijate = dnyPredPrijate;
                PripominkySluzba.UlozitNastaveniHlidaniFaktur(db, nastaveni);

                // Reloads with the current id so the same reminder stays selected; the reminder
                // form is then refilled from the stored record.
                NacistData(_editovaneId);
                MessageBox.Show(this, "Nastavení hlídání neuhrazených faktur bylo uloženo.",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // When Zpracovat reports that it handled the exception, the generic error box is
                // skipped.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;

                MessageBox.Show(this, $"Nastavení se nepodařilo uložit:\n{ex.Message}",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Defaults for a new reminder: a text action, monthly repeat, the working date and active.
        /// BtnSmazat is disabled because there is no Id to delete.
        /// </summary>
        private void PripravitNovyFormular()
        {
            _editovaneId = null;
            TxtEditorNadpis.Text = "Nová připomínka";
            TxtNazev.Text = string.Empty;
            TxtPopis.Text = string.Empty;
            // These codes must match Kod values in the service lists; if one does not match,
            // nothing is selected and Save falls back to its own defaults.
            CmbTypAkce.SelectedValue = "Textova";
            CmbOpakovani.SelectedValue = "Mesicne";
            DpDatum.SelectedDate = NastaveniProgramu.PracovniDatum.Date;
            ChkAktivni.IsChecked = true;
            AktualizovatPanelVzoru(null);
            BtnSmazat.IsEnabled = false;
        }

        /// <summary>
        /// The action code is set before AktualizovatPanelVzoru, because that method reads
        /// CmbTypAkce.SelectedValue to pick the template list.
        /// </summary>
        private void NaplnitFormular(Pripominka p)
        {
            _editovaneId = p.Id;
            TxtEditorNadpis.Text = $"Úprava připomínky #{p.Id}";
            TxtNazev.Text = p.Nazev;
            TxtPopis.Text = p.Popis ?? string.Empty;
            CmbTypAkce.SelectedValue = p.TypAkce;
            CmbOpakovani.SelectedValue = p.Opakovani;
            DpDatum.SelectedDate = p.DatumDalsihoPripomenuti.Date;
            ChkAktivni.IsChecked = p.Aktivni;
            AktualizovatPanelVzoru(p.VzorId);
            BtnSmazat.IsEnabled = true;
        }

        /// <summary>Panel vzoru faktury se ukazuje jen u akcí, které faktury generují.</summary>
        private void AktualizovatPanelVzoru(int? vzorId)
        {
            // With vzorId null, the first template by name is preselected. If there are no
            // templates, SelectedValue stays null and Save refuses to continue.
            var akce = CmbTypAkce.SelectedValue as string;
            if (akce == "VydanaFakturaZeVzoru")
            {
                PanelVzor.Visibility = Visibility.Visible;
                CmbVzor.ItemsSource = _vzoryVydane;
                CmbVzor.SelectedValue = vzorId ?? _vzoryVydane.FirstOrDefault()?.Id;
            }
            else if (akce == "PrijataFakturaZeVzoru")
            {
                PanelVzor.Visibility = Visibility.Visible;
                CmbVzor.ItemsSource = _vzoryPrijate;
                CmbVzor.SelectedValue = vzorId ?? _vzoryPrijate.FirstOrDefault()?.Id;
            }
            else
            {
                PanelVzor.Visibility = Visibility.Collapsed;
                // Clearing the list leaves no template to choose for actions that do not generate
                // invoices.
                CmbVzor.ItemsSource = null;
            }
        }

        private void TabulkaPripominek_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by code; only user clicks refill the form here.
            if (_nacitam) return;
            if (TabulkaPripominek.SelectedItem is PripominkaRadek radek)
            {
                // The flag stays set while filling so the action combo's handler does not reset
                // the record's template to the default.
                _nacitam = true;
                try { NaplnitFormular(radek.Zaznam); }
                finally { _nacitam = false; }
            }
        }

        private void CmbTypAkce_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the user changes the action, the matching template list is loaded and the first
            // template is preselected; any earlier template choice is dropped.
            if (_nacitam) return;
            AktualizovatPanelVzoru(null);
        }

        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            // Clearing SelectedItem raises SelectionChanged, and the flag stops the handler from
            // reacting. Focus is moved only after the flag is reset.
            _nacitam = true;
            try
            {
                TabulkaPripominek.SelectedItem = null;
                PripravitNovyFormular();
            }
            finally
            {
                _nacitam = false;
            }
            TxtNazev.Focus();
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            var nazev = TxtNazev.Text.Trim();
            if (string.IsNullOrWhiteSpace(nazev))
            {
                MessageBox.Show(this, "Zadejte název připomínky.", "Připomínkovač",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtNazev.Focus();
                return;
            }
            if (DpDatum.SelectedDate is not DateTime datum)
            {
                MessageBox.Show(this, "Vyberte datum dalšího připomenutí.", "Připomínkovač",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // These fallbacks apply only when a combo has no selection. Note that the repeat
            // fallback "Jednorazove" differs from the new-form default "Mesicne".
            var typAkce = CmbTypAkce.SelectedValue as string ?? "Textova";
            var opakovani = CmbOpakovani.SelectedValue as string ?? "Jednorazove";

            // Při generování faktur musí být vybraný vzor.
            int? vzorId = null;
            if (typAkce == "VydanaFakturaZeVzoru" || typAkce == "PrijataFakturaZeVzoru")
            {
                // SelectedValue is an int only when a template is actually selected; an empty
                // template list gives null and the save is aborted.
                if (CmbVzor.SelectedValue is int v)
                {
                    vzorId = v;
                }
                else
                {
                    MessageBox.Show(this,
                        "Pro zvolenou akci musíte nejprve vybrat (nebo vytvořit) vzor faktury.",
                        "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();

                Pripominka zaznam;
                if (_editovaneId is int id)
                {
                    // If another action deleted the record in the meantime, this throws and the
                    // catch below shows the message.
                    zaznam = db.Pripominky.SingleOrDefault(p => p.Id == id)
                             ?? throw new InvalidOperationException("Připomínka již neexistuje.");
                }
                else
                {
                    zaznam = new Pripominka();
                    db.Pripominky.Add(zaznam);
                }

                zaznam.Nazev = nazev;
                zaznam.Popis = string.IsNullOrWhiteSpace(TxtPopis.Text) ? null : TxtPopis.Text.Trim();
                zaznam.TypAkce = typAkce;
                zaznam.VzorId = vzorId;
                zaznam.Opakovani = opakovani;
                // Only the date part is stored. Every save clears OdlozenoDo and
                // OdlozenoNaPristiSpusteni, so any postponement on the rule is dropped.
                zaznam.DatumDalsihoPripomenuti = datum.Date;
                zaznam.OdlozenoDo = null;
                zaznam.OdlozenoNaPristiSpusteni = false;
                zaznam.Aktivni = ChkAktivni.IsChecked == true;

                db.SaveChanges();
                // Notifies listeners only after a successful SaveChanges. After an insert, EF has
                // filled zaznam.Id, so the new row is reselected.
                PripominkySluzba.OznamitZmenu();
                NacistData(zaznam.Id);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;

                MessageBox.Show(this, $"Připomínku se nepodařilo uložit:\n{ex.Message}",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSmazat_Click(object sender, RoutedEventArgs e)
        {
            // Without an edited Id there is nothing to delete; the button is also disabled in that
            // state.
            if (_editovaneId is not int id) return;
            if (MessageBox.Show(this, "Opravdu chcete smazat vybranou připomínku?",
                    "Smazat připomínku", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                using var db = new UcetniDatabaze();
                var zaznam = db.Pripominky.SingleOrDefault(p => p.Id == id);
                // If the record is already gone, nothing is removed and no change is announced,
                // but the list is still reloaded.
                if (zaznam is not null)
                {
                    db.Pripominky.Remove(zaznam);
                    db.SaveChanges();
                    PripominkySluzba.OznamitZmenu();
                }
                // Called without an id, so the first remaining row is selected, or a new form
                // opens if no rows are left.
                NacistData();
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;

                MessageBox.Show(this, $"Připomínku se nepodařilo smazat:\n{ex.Message}",
                    "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOtevritDnesni_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal; once it closes, rules and counts are read again with the
            // current selection kept.
            new DnesniPripominkyOkno(false) { Owner = this }.ShowDialog();
            NacistData(_editovaneId);
        }

        /// <summary>
        /// Combo items: PolozkaCombo exposes Kod as its value and VzorPolozka exposes Id, matching
        /// each ComboBox's SelectedValuePath.
        /// </summary>
        private sealed record PolozkaCombo(string Kod, string Popis);
        private sealed record VzorPolozka(int Id, string Nazev);

        /// <summary>
        /// Read-only grid row. Its text properties are computed from Zaznam each time the grid
        /// reads them, using the service's effective date rather than the stored date.
        /// </summary>
        private sealed class PripominkaRadek
        {
            public required Pripominka Zaznam { get; init; }
            public string Nazev => Zaznam.Nazev;
            public string DalsiTerminText =>
                PripominkySluzba.EfektivniDatum(Zaznam).ToString("dd.MM.yyyy");
            public string OpakovaniText =>
                PripominkySluzba.PopisOpakovani(Zaznam.Opakovani);
            public string AkceText =>
                PripominkySluzba.PopisTypuAkce(Zaznam.TypAkce);
            public string StavText
            {
                get
                {
                    // An inactive rule shows "Neaktivní" whatever its date. Otherwise an effective
                    // date of, say, 10.03 with working date 10.03 is "Splatné", and 11.03 is
                    // "Naplánováno".
                    if (!Zaznam.Aktivni) return "Neaktivní";
                    return PripominkySluzba.EfektivniDatum(Zaznam) <= NastaveniProgramu.PracovniDatum.Date
                        ? "🔔 Splatné"
                        : "Naplánováno";
                }
            }
        }
    }
}
