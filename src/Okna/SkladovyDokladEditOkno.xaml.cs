/*
 * Builds or edits one stock receipt or stock issue. The constructor checks the accounting year,
 * loads active stock cards and contacts, and either prepares a new document with a previewed
 * number or reloads a stored one with its lines into _polozky, the grid's source. Adding, editing
 * and removing lines each recompute the line total and call AktualizovatSouhrn. Ulozit_Click
 * commits any open edit, validates the lines, re-checks the year inside a transaction, assigns a
 * number when needed, copies the lines into fresh objects and hands _doklad to
 * SkladSluzba.UlozitSkladovyDoklad.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// Formulář příjemky nebo výdejky. Položky jsou vázané na skladové karty.
    /// </summary>
    public partial class SkladovyDokladEditOkno : Window
    {
        /// <summary>
        /// For an existing document the stored TypDokladu wins over the constructor argument,
        /// though the argument must still be one of the two accepted values.
        /// </summary>
        private readonly string _typ;
        /// <summary>
        /// True when no document was passed or its Id is not positive; it picks number preview
        /// versus stored number and enables the lock checks for existing documents.
        /// </summary>
        private readonly bool _novy;
        /// <summary>
        /// Taken from the year's agenda. It only switches labels and messages; the same
        /// CenaZaJednotkuBezDph and CelkemBezDph fields hold the entered price either way.
        /// </summary>
        private readonly bool _jePlatceDph;
        /// <summary>
        /// Either a new instance or a detached copy loaded with AsNoTracking; Ulozit_Click
        /// overwrites its fields and replaces its Polozky.
        /// </summary>
        private readonly SkladovyDoklad _doklad;
        /// <summary>
        /// Bound to the grid; Poradi values here are provisional because saving renumbers the lines
        /// by position.
        /// </summary>
        private readonly ObservableCollection<PolozkaSkladovehoDokladu> _polozky = new();
        /// <summary>
        /// Loaded once in the constructor and bound to the combo box; a restored partner is matched
        /// by Id against _kontakty.
        /// </summary>
        private List<SkladovaPolozka> _karty = new();
        private List<Kontakt> _kontakty = new();

        /// <summary>
        /// Throws ArgumentException for an unknown type and InvalidOperationException when the year
        /// is not created, when an existing document's year is locked, or when the document no
        /// longer exists, so callers must catch before showing it. InitializeComponent runs first
        /// because the named controls are used below.
        /// </summary>
        public SkladovyDokladEditOkno(string typ, SkladovyDoklad? doklad = null)
        {
            InitializeComponent();
            if (typ != "Prijemka" && typ != "Vydejka")
                throw new ArgumentException("Neznámý typ skladového dokladu.", nameof(typ));

            _typ = doklad?.TypDokladu ?? typ;
            _novy = doklad == null || doklad.Id <= 0;

            // The context lives only for the constructor; every entity read here is untracked.
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            // An existing document keeps its own year; a new one uses the year of the working
            // date.
            int ucetniRok = doklad?.UcetniRok ?? NastaveniProgramu.PracovniDatum.Year;
            var agenda = AgendaSluzba.NacistAgenduProRok(db, ucetniRok)
                ?? throw new InvalidOperationException($"Účetní rok {ucetniRok} není založen. Nejprve jej založte v Nastavení agendy.");
            // A new document may open in a locked year; Ulozit_Click checks the lock again before
            // writing.
            if (!_novy && agenda.JeUzavreny)
                throw new InvalidOperationException($"Účetní rok {ucetniRok} je uzamčen. Skladový doklad nelze upravit.");

            _jePlatceDph = agenda.JePlatceDph;
            // Only active cards can be added, while stored lines show their card through the
            // Include below.
            _karty = db.SkladovePolozky.AsNoTracking().Where(p => p.Aktivni).OrderBy(p => p.Nazev).ToList();
            CmbPolozka.ItemsSource = _karty;
            _kontakty = db.Adresar.AsNoTracking().OrderBy(k => k.Nazev).ToList();
            CmbPartner.ItemsSource = _kontakty;

            bool jePrijemka = string.Equals(_typ, "Prijemka", StringComparison.OrdinalIgnoreCase);
            Title = _novy
                ? (jePrijemka ? "Nová příjemka" : "Nová výdejka")
                : (jePrijemka ? "Úprava příjemky" : "Úprava výdejky");
            if (_jePlatceDph)
            {
                LblCenaPolozky.Text = jePrijemka ? "Nákupní cena/MJ bez DPH:" : "Prodejní cena/MJ bez DPH:";
                TxtCena.ToolTip = jePrijemka
                    ? "Jednotková nákupní cena bez DPH (prázdné pole převezme cenu ze skladové karty)"
                    : "Jednotková prodejní cena bez DPH (prázdné pole převezme cenu ze skladové karty)";
                SloupecCena.Header = "Cena/MJ bez DPH ✎";
                SloupecCelkem.Header = "Celkem bez DPH";
            }
            else
            {
                LblCenaPolozky.Text = jePrijemka ? "Nákupní cena/MJ s DPH:" : "Prodejní cena/MJ s DPH:";
                TxtCena.ToolTip = jePrijemka
                    ? "Konečná nákupní cena s DPH (prázdné pole převezme cenu ze skladové karty)"
                    : "Konečná prodejní cena s DPH (prázdné pole převezme cenu ze skladové karty)";
                SloupecCena.Header = "Cena/MJ s DPH ✎";
                SloupecCelkem.Header = "Celkem s DPH";
            }

            if (_novy)
            {
                _doklad = new SkladovyDoklad
                {
                    UcetniRok = ucetniRok,
                    TypDokladu = _typ,
                    Datum = NastaveniProgramu.PracovniDatum.Date
                };
                // Only a preview; the stored number is assigned at save by PridelitDalsiCislo.
                TxtCisloDokladu.Text = CiselneRadySluzba.NahledDalsihoCisla(db, _typ, ucetniRok);
            }
            else
            {
                // Reloads by Id instead of using the passed instance, so the form shows the stored
                // state with lines and cards.
                _doklad = db.SkladoveDoklady.AsNoTracking()
                    .Include(d => d.Polozky)
                    .ThenInclude(p => p.SkladovaPolozka)
                    .SingleOrDefault(d => d.Id == doklad!.Id)
                    ?? throw new InvalidOperationException("Skladový doklad již neexistuje.");

                TxtCisloDokladu.Text = _doklad.CisloDokladu;
                DpDatum.SelectedDate = _doklad.Datum;
                TxtNavaznyDoklad.Text = _doklad.CisloNavaznehoDokladu ?? string.Empty;
                TxtPoznamka.Text = _doklad.Poznamka ?? string.Empty;
                CmbPartner.SelectedItem = _kontakty.FirstOrDefault(k => k.Id == _doklad.KontaktId);
                foreach (var polozka in _doklad.Polozky.OrderBy(p => p.Poradi))
                {
                    // Chybějící kód, název nebo jednotku položky doplní ze skladové karty.
                    if (string.IsNullOrWhiteSpace(polozka.Kod) && polozka.SkladovaPolozka != null)
                        polozka.Kod = polozka.SkladovaPolozka.Kod;
                    if (string.IsNullOrWhiteSpace(polozka.Nazev) && polozka.SkladovaPolozka != null)
                        polozka.Nazev = polozka.SkladovaPolozka.Nazev;
                    if (string.IsNullOrWhiteSpace(polozka.Jednotka) && polozka.SkladovaPolozka != null)
                        polozka.Jednotka = polozka.SkladovaPolozka.Jednotka;
                    // The total is recomputed, not read; for example 3 × 12.345 = 37.035 rounds
                    // away from zero to 37.04.
                    polozka.CelkemBezDph = Math.Round(polozka.Mnozstvi * polozka.CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero);
                    _polozky.Add(polozka);
                }
            }

            // Only a new document reaches this with no date, getting the working date set on
            // _doklad.
            DpDatum.SelectedDate ??= _doklad.Datum;
            TabulkaPolozek.ItemsSource = _polozky;
            AktualizovatSouhrn();
        }

        /// <summary>
        /// Receipts default to the card's purchase price and issues to its sale price.
        /// </summary>
        private decimal VychoziCenaPolozky(SkladovaPolozka karta)
            => string.Equals(_typ, "Prijemka", StringComparison.OrdinalIgnoreCase)
                ? karta.NakupniCenaBezDph
                : karta.ProdejniCenaBezDph;

        /// <summary>
        /// Every numeric input in this dialog is parsed through CeskeDesetinneConverter via this
        /// method.
        /// </summary>
        internal static bool ZkusParsovatDesetinne(string? text, out decimal hodnota)
        {
            return CeskeDesetinneConverter.ZkusParsovatDesetinne(text, out hodnota);
        }

        /// <summary>
        /// Choosing a card overwrites any typed price with the card default; no selection clears
        /// the price, which PridatPolozku_Click then treats as the default.
        /// </summary>
        private void CmbPolozka_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbPolozka.SelectedItem is SkladovaPolozka karta)
                TxtCena.Text = VychoziCenaPolozky(karta).ToString("F2", CultureInfo.GetCultureInfo("cs-CZ"));
            else
                TxtCena.Text = string.Empty;
        }

        /// <summary>
        /// Handles only committed text edits. Setting e.Cancel keeps the cell in edit mode with the
        /// rejected text until the user corrects or cancels it.
        /// </summary>
        private void TabulkaPolozek_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit
                || e.Row.Item is not PolozkaSkladovehoDokladu polozka
                || e.EditingElement is not TextBox textBox)
                return;

            var cs = CultureInfo.GetCultureInfo("cs-CZ");
            if (ReferenceEquals(e.Column, SloupecMnozstvi))
            {
                if (!ZkusParsovatDesetinne(textBox.Text, out decimal mnozstvi) || mnozstvi <= 0)
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "Množství musí být kladné číslo.", "Neplatné množství", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The property is set here and the editor text rewritten in the column's culture
                // and format.
                polozka.Mnozstvi = mnozstvi;
                textBox.Text = mnozstvi.ToString("N2", cs);
            }
            else if (ReferenceEquals(e.Column, SloupecCena))
            {
                if (!ZkusParsovatDesetinne(textBox.Text, out decimal jednotkovaCena) || jednotkovaCena < 0)
                {
                    e.Cancel = true;
                    MessageBox.Show(this, _jePlatceDph ? "Jednotková cena bez DPH nesmí být záporná." : "Jednotková cena s DPH nesmí být záporná.", "Neplatná cena", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                polozka.CenaZaJednotkuBezDph = jednotkovaCena;
                textBox.Text = jednotkovaCena.ToString("N2", cs);
            }

            // Runs for any committed column, so edits to other columns only recompute.
            polozka.CelkemBezDph = Math.Round(polozka.Mnozstvi * polozka.CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero);
            // Deferred so the summary is rebuilt after the handler returns and the cell edit
            // finishes.
            Dispatcher.BeginInvoke(new Action(AktualizovatSouhrn));
        }

        /// <summary>
        /// Requires a card and a positive quantity; an empty price takes the card default and
        /// writes it back to TxtCena. SkladovaCenaZaJednotku comes from the card's purchase price
        /// for both document types.
        /// </summary>
        private void PridatPolozku_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPolozka.SelectedItem is not SkladovaPolozka karta)
            {
                MessageBox.Show(this, "Vyberte skladovou kartu.", "Položka dokladu", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!ZkusParsovatDesetinne(TxtMnozstvi.Text, out decimal mnozstvi) || mnozstvi <= 0)
            {
                MessageBox.Show(this, "Zadejte kladné množství.", "Neplatná položka", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal jednotkovaCena;
            if (string.IsNullOrWhiteSpace(TxtCena.Text))
            {
                jednotkovaCena = VychoziCenaPolozky(karta);
                TxtCena.Text = jednotkovaCena.ToString("F2", CultureInfo.GetCultureInfo("cs-CZ"));
            }
            else if (!ZkusParsovatDesetinne(TxtCena.Text, out jednotkovaCena) || jednotkovaCena < 0)
            {
                MessageBox.Show(this, _jePlatceDph ? "Zadejte nezápornou jednotkovou cenu bez DPH." : "Zadejte nezápornou jednotkovou cenu s DPH.", "Neplatná položka", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _polozky.Add(new PolozkaSkladovehoDokladu
            {
                SkladovaPolozkaId = karta.Id,
                SkladovaPolozka = karta,
                Kod = karta.Kod,
                Nazev = karta.Nazev,
                Mnozstvi = mnozstvi,
                Jednotka = karta.Jednotka,
                CenaZaJednotkuBezDph = jednotkovaCena,
                SkladovaCenaZaJednotku = karta.NakupniCenaBezDph,
                CelkemBezDph = Math.Round(mnozstvi * jednotkovaCena, 2, MidpointRounding.AwayFromZero),
                Poradi = _polozky.Count + 1
            });
            AktualizovatSouhrn();
        }

        /// <summary>
        /// Pending edits are cancelled first because removing an item while the grid's view is in
        /// an edit transaction throws. With nothing selected only the summary refreshes.
        /// </summary>
        private void OdebratPolozku_Click(object sender, RoutedEventArgs e)
        {
            TabulkaPolozek.CancelEdit(DataGridEditingUnit.Cell);
            TabulkaPolozek.CancelEdit(DataGridEditingUnit.Row);
            if (TabulkaPolozek.SelectedItem is PolozkaSkladovehoDokladu polozka)
                _polozky.Remove(polozka);
            AktualizovatSouhrn();
        }

        /// <summary>
        /// Sums the line totals; the suffix names the VAT basis. For example lines of 37.04 and
        /// 10.00 give 2 lines and 47.04.
        /// </summary>
        private void AktualizovatSouhrn()
        {
            decimal castka = _polozky.Sum(p => p.CelkemBezDph);
            string prefix = _jePlatceDph ? "bez DPH" : "s DPH";
            TxtSouhrn.Text = $"{_polozky.Count} položek | Celkem: {castka:N2} Kč {prefix}";
        }

        /// <summary>
        /// Open edits are committed first so a value still typed in a cell is validated and saved.
        /// </summary>
        private void Ulozit_Click(object sender, RoutedEventArgs e)
        {
            TabulkaPolozek.CommitEdit(DataGridEditingUnit.Cell, true);
            TabulkaPolozek.CommitEdit(DataGridEditingUnit.Row, true);

            foreach (var polozka in _polozky)
            {
                if (polozka.Mnozstvi <= 0 || polozka.CenaZaJednotkuBezDph < 0)
                {
                    MessageBox.Show(this, "Zkontrolujte řádek „" + polozka.Nazev + "“: množství musí být kladné a cena nezáporná.", "Neplatná položka", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Totals are recomputed for every line so the saved amounts match quantity and
                // price.
                polozka.CelkemBezDph = Math.Round(polozka.Mnozstvi * polozka.CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero);
            }
            if (_polozky.Count == 0)
            {
                MessageBox.Show(this, "Doklad musí obsahovat alespoň jednu položku.", "Prázdný doklad", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The year follows the chosen date, so a date in another year moves the document to
            // that year.
            DateTime datum = DpDatum.SelectedDate ?? NastaveniProgramu.PracovniDatum.Date;
            int ucetniRok = datum.Year;

            try
            {
                // Checks, numbering and the save share one transaction; an exception disposes it
                // uncommitted, which rolls back any allocated number.
                using var db = new UcetniDatabaze();
                using var transaction = db.Database.BeginTransaction();
                int puvodniRok = _doklad.UcetniRok;
                // An existing document must come from an unlocked year, and the target year must
                // be unlocked and created.
                if (!_novy && AgendaSluzba.JeRokUzamceny(db, puvodniRok))
                    throw new InvalidOperationException("Doklad z uzamčeného účetního roku nelze upravit.");
                if (AgendaSluzba.JeRokUzamceny(db, ucetniRok))
                    throw new InvalidOperationException($"Účetní rok {ucetniRok} je uzamčen.");
                if (AgendaSluzba.NacistAgenduProRok(db, ucetniRok) == null)
                    throw new InvalidOperationException($"Účetní rok {ucetniRok} není založen.");

                _doklad.UcetniRok = ucetniRok;
                _doklad.TypDokladu = _typ;
                _doklad.Datum = datum;
                var vybranyPartner = CmbPartner.SelectedItem as Kontakt;
                // Refreshes the chosen contact, falling back to the selected copy; its name is
                // stored in PartnerNazev as of this save.
                var partner = vybranyPartner == null ? null : VyhledavaniKontaktu.NacistAktualniKontakt(vybranyPartner) ?? vybranyPartner;
                _doklad.KontaktId = partner?.Id;
                _doklad.PartnerNazev = partner?.Nazev;
                _doklad.CisloNavaznehoDokladu = string.IsNullOrWhiteSpace(TxtNavaznyDoklad.Text) ? null : TxtNavaznyDoklad.Text.Trim();
                _doklad.Poznamka = string.IsNullOrWhiteSpace(TxtPoznamka.Text) ? null : TxtPoznamka.Text.Trim();
                // A new document, or one moved to another year, gets a number from that year's
                // series; otherwise the number is kept.
                if (_novy || puvodniRok != ucetniRok)
                    _doklad.CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, _typ, ucetniRok);
                // Fresh line objects carry only the card id and values, without the card
                // navigation or line ids, numbered 1..n in grid order.
                _doklad.Polozky = _polozky.Select((p, index) => new PolozkaSkladovehoDokladu
                {
                    SkladovaPolozkaId = p.SkladovaPolozkaId,
                    Poradi = index + 1,
                    Kod = p.Kod,
                    Nazev = p.Nazev,
                    Mnozstvi = p.Mnozstvi,
                    Jednotka = p.Jednotka,
                    CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                    SkladovaCenaZaJednotku = p.SkladovaCenaZaJednotku,
                    CelkemBezDph = p.CelkemBezDph
                }).ToList();
                SkladSluzba.UlozitSkladovyDoklad(db, _doklad, false);
                transaction.Commit();
                // Setting DialogResult closes the modal dialog and reports success to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Errors go first to ZapisZakazanLicenciDialog.Zpracovat; only if it returns false
                // is the generic message shown. The dialog stays open, and the fields already
                // written to _doklad remain.
                if (!ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    MessageBox.Show(this, "Skladový doklad nebylo možné uložit:\n" + ex.Message, "Sklad", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
