/*
 * Edits one cash-register document in memory and, on a valid save, writes the form back into the
 * instance it was given, exposes it as Vysledek and closes with DialogResult true; the dialog
 * itself writes nothing to the database. The constructor fills the form and loads the posting
 * templates. Direction changes, invoice picks and template refreshes all go through
 * NacistPredkontace, which filters the shared template list by direction. Invoice linking is only
 * recorded in VybranaFakturaId, JeVydanaFaktura and PozadavekOdparovatFakturu for the caller to
 * read. Save validates the input, then checks the contact, the locked years and the fiscal year
 * against a short-lived database context before touching the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PokladniDokladEditOkno : Window
    {
        /// <summary>
        /// The caller's instance; it is changed only at the end of a save that passed every check,
        /// so a cancelled or refused save leaves it as it was.
        /// </summary>
        private readonly PokladniDoklad _doklad;
        /// <summary>
        /// A private copy made with ToList, so ObnovitPredkontaceZDatabaze can clear and refill it
        /// without touching the caller's collection.
        /// </summary>
        private readonly List<Predkontace> _predkontace;
        /// <summary>
        /// Fixed at construction; it decides whether the second invoice button unlinks an existing
        /// pairing or just drops an unsaved pick, and whether a direction change may clear the
        /// pick.
        /// </summary>
        private readonly bool _bylPuvodneSparovan;
        /// <summary>
        /// Cleared whenever the person's name text changes, so it is set only after the text has
        /// been written.
        /// </summary>
        private int? _kontaktId;
        /// <summary>
        /// Carried over from the document, or replaced by the variable symbol of a picked invoice,
        /// and written back on save.
        /// </summary>
        private string? _variabilniSymbol;

        public PokladniDoklad? Vysledek { get; private set; }

        // ID faktury navázané na pohyb (u již spárovaného dokladu se převezme z existující vazby,
        // aby ho bylo možné tlačítkem odpárovat).
        public int? VybranaFakturaId { get; private set; }
        /// <summary>
        /// Tells the caller which table VybranaFakturaId refers to: true for an issued invoice,
        /// false for a received one.
        /// </summary>
        public bool JeVydanaFaktura { get; private set; }
        /// <summary>
        /// Set only by the unlink button on an originally paired document; picking an invoice
        /// resets it to false.
        /// </summary>
        public bool PozadavekOdparovatFakturu { get; private set; }

        public PokladniDokladEditOkno(PokladniDoklad doklad, IEnumerable<Predkontace> predkontace)
        {
            InitializeComponent();

            _doklad            = doklad;
            _predkontace       = predkontace.ToList();
            // A document counts as paired when either invoice link is set.
            _bylPuvodneSparovan = doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue;
            _variabilniSymbol  = doklad.VariabilniSymbol;

            TxtCisloDokladu.Text     = doklad.CisloDokladu;
            DpDatum.SelectedDate     = doklad.DatumUhrady;
            CmbSmer.SelectedIndex    = doklad.Smer == "Výdej" ? 1 : 0;
            CmbSmer.IsEnabled        = !_bylPuvodneSparovan;  // změna směru by rozbila vazbu na fakturu
            // "N2" adds group separators, which the NumberStyles.Number parsing in this dialog
            // accepts again.
            TxtCastka.Text           = doklad.Castka.ToString("N2", CultureInfo.CurrentCulture);
            TxtJmenoOsoby.Text       = doklad.JmenoOsoby;
            // Must follow the name assignment above, because that assignment fires
            // TxtJmenoOsoby_TextChanged and clears the contact id.
            _kontaktId               = doklad.KontaktId;
            TxtPopis.Text            = doklad.Popis;

            NacistPredkontace(doklad.PredkontaceId);

            if (_bylPuvodneSparovan)
            {
                // U spárovaného dokladu uzamkneme výběr faktury (jinak by se vazba tiše zrušila)
                // a nabídneme explicitní odpárování tlačítkem.
                VybranaFakturaId = doklad.VydanaFakturaId ?? doklad.PrijataFakturaId;
                JeVydanaFaktura  = doklad.VydanaFakturaId != null;

                // Picking another invoice stays disabled for the whole session of a paired
                // document, even after an unlink is requested.
                BtnVybratFakturu.IsEnabled = false;
                BtnZrusitFakturu.Content   = "Odpárovat fakturu";
                BtnZrusitFakturu.IsEnabled = true;   // odpárování je akce, ne stav výběru
                using (UcetniDatabaze db = new())
                {
                    // Reads the invoice number from the table chosen by JeVydanaFaktura; if the
                    // invoice is not found, the text shows "ID" and the raw id instead.
                    string cisloFaktury = (!JeVydanaFaktura
                        ? db.PrijateFaktury.Find(VybranaFakturaId!.Value)?.CisloDokladu
                        : db.VydaneFaktury.Find(VybranaFakturaId!.Value)?.CisloDokladu)
                        ?? $"ID {VybranaFakturaId}";
                    var preplatek = ParovaniDokladuSluzba.NajitNavazanyPreplatekPokladny(db, doklad.Id);
                    TxtVybranaFaktura.Text = preplatek == null
                        ? $"Spárováno s {(JeVydanaFaktura ? "vydanou" : "přijatou")} fakturou č. {cisloFaktury}."
                        : $"Spárováno s {(JeVydanaFaktura ? "vydanou" : "přijatou")} fakturou č. {cisloFaktury} " +
                          $"(navázán přeplatek {preplatek.CisloDokladu} na {preplatek.Castka:N2} Kč).";

                    // Pokud už byl z tohoto úhradového dokladu vystaven přeplatek, nelze částku
                    // měnit — jinak by v knize zůstal přeplatek vystavený na dřívější částku.
                    if (preplatek != null)
                    {
                        // Stays read-only until the user requests unlinking, which lifts the lock.
                        TxtCastka.IsReadOnly = true;
                    }
                }
            }

            // The event is reached through the type name, so the handler is removed on Closed to
            // stop refreshes being pushed into a closed window.
            PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
            Closed += (_, _) => PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;
        }

        // Ručně opravené jméno osoby přestává patřit k (jiným údajům) známému kontaktu.
        private void TxtJmenoOsoby_TextChanged(object sender, TextChangedEventArgs e) => _kontaktId = null;

        private void BtnVybratKontakt_Click(object sender, RoutedEventArgs e)
        {
            // Returns null when the user makes no choice, and then the current name and contact
            // stay unchanged.
            Kontakt? vybrany = VyhledavaniKontaktu.VybratKontakt(this, null);
            if (vybrany != null)
            {
                PouzitKontakt(vybrany);
            }
        }

        private void PouzitKontakt(Kontakt kontakt)
        {
            // The name is set before the id because the text change clears _kontaktId.
            TxtJmenoOsoby.Text = kontakt.Nazev;
            _kontaktId = kontakt.Id;
        }

        private void CmbSmer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early when CmbPredkontace is not yet assigned or no direction item with text
            // content is selected.
            if (CmbPredkontace == null || CmbSmer.SelectedItem is not ComboBoxItem polozka
                || polozka.Content is not string smerText)
            {
                return;
            }

            // Změna směru pohybu je ruční zásah — navázaná faktura již neodpovídá směru.
            if (!_bylPuvodneSparovan && VybranaFakturaId.HasValue)
            {
                ZrusitVyberFaktury();
            }

            // The old selection is passed on but survives only if a template of the new type has
            // the same id; a receipt template cannot match a payment filter, so normally the
            // selection is cleared.
            int? zachovaneId = CmbPredkontace.SelectedValue is int vybraneId ? vybraneId : null;
            // Maps the displayed "Výdej" to the stored type value "Vydej"; any other text maps to
            // "Prijem".
            NacistPredkontace(zachovaneId, smerText == "Výdej" ? "Vydej" : "Prijem");
        }

        private void BtnVybratFakturu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CmbSmer.SelectedItem is not ComboBoxItem polozka || polozka.Content is not string smerText)
                {
                    Chyba("Vyberte směr pokladního pohybu.", CmbSmer);
                    return;
                }

                decimal castka = 0m;
                // Tries the current culture first and then the invariant culture, so text such as
                // "1250.50" still parses where the comma is the decimal separator. If both fail,
                // castka stays 0, which later counts as an empty amount.
                if (!decimal.TryParse(TxtCastka.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out castka))
                {
                    decimal.TryParse(TxtCastka.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out castka);
                }

                // An unsaved document built only to pass the current form values to the invoice
                // picker; _doklad is not changed here.
                PokladniDoklad filtrDoklad = new()
                {
                    CisloDokladu = TxtCisloDokladu.Text,
                    DatumUhrady  = DpDatum.SelectedDate ?? _doklad.DatumUhrady,
                    Smer         = smerText,
                    Castka       = castka,
                    JmenoOsoby   = string.IsNullOrWhiteSpace(TxtJmenoOsoby.Text) ? null : TxtJmenoOsoby.Text.Trim(),
                    Popis        = string.IsNullOrWhiteSpace(TxtPopis.Text) ? null : TxtPopis.Text.Trim(),
                    VariabilniSymbol = _variabilniSymbol
                };

                // The result is read only after ShowDialog returns true with an id.
                RucniVyberFakturyOkno vyberOkno = new(filtrDoklad, jenVyber: true)
                {
                    Owner = this
                };
                if (vyberOkno.ShowDialog() != true || !vyberOkno.VybranaFakturaId.HasValue)
                {
                    return;
                }

                int vybraneId = vyberOkno.VybranaFakturaId.Value;

                using UcetniDatabaze db = new();
                string cisloFaktury;
                string? nazevDodavatele;
                string? variabilniSymbol;
                int? predkontaceId;
                int? kontaktId;
                decimal zbyvaUhradit;

                if (vyberOkno.JeVydanaFaktura)
                {
                    VydanaFaktura? faktura = db.VydaneFaktury.Find(vybraneId);
                    // An invoice flagged JeVzor is treated like a missing one.
                    if (faktura == null || faktura.JeVzor)
                    {
                        Chyba("Vybraná faktura již neexistuje.", CmbSmer);
                        return;
                    }

                    cisloFaktury   = faktura.CisloDokladu;
                    nazevDodavatele = faktura.OdberatelNazev;
                    variabilniSymbol = faktura.VariabilniSymbol;
                    predkontaceId  = faktura.PredkontaceId;
                    kontaktId      = faktura.KontaktId;
                    // Remaining amount, e.g. 1 000.00 total with 400.00 paid gives 600.00; zero or
                    // less is rejected below.
                    zbyvaUhradit   = faktura.CelkemSDph - faktura.UhrazenoCelkem;
                }
                else
                {
                    PrijataFaktura? faktura = db.PrijateFaktury.Find(vybraneId);
                    if (faktura == null)
                    {
                        Chyba("Vybraná faktura již neexistuje.", CmbSmer);
                        return;
                    }

                    cisloFaktury   = faktura.CisloDokladu;
                    nazevDodavatele = faktura.DodavatelNazev;
                    variabilniSymbol = faktura.VariabilniSymbol;
                    predkontaceId  = faktura.PredkontaceId;
                    kontaktId      = faktura.KontaktId;
                    zbyvaUhradit   = faktura.CelkemSDph - faktura.UhrazenoCelkem;
                }

                Predkontace? predkontace = predkontaceId == null ? null : db.Predkontace.Find(predkontaceId.Value);
                // An issued invoice is paid by a receipt and a received invoice by a payment, so
                // the invoice's template must have the matching type.
                string ocekavanyTyp = vyberOkno.JeVydanaFaktura ? "Prijem" : "Vydej";
                if (predkontace == null || predkontace.TypPohybu != ocekavanyTyp || zbyvaUhradit <= 0m)
                {
                    // A template that exists and has the matching type means the remaining amount
                    // caused the failure, so the message names that; otherwise it names the
                    // template.
                    Chyba(
                        predkontace != null && predkontace.TypPohybu == ocekavanyTyp
                            ? "Faktura již nemá zbývající částku k úhradě."
                            : "Faktura nemá platnou předkontaci odpovídající směru pohybu. Nejprve ji upravte.",
                        CmbSmer);
                    return;
                }

                VybranaFakturaId = vybraneId;
                JeVydanaFaktura  = vyberOkno.JeVydanaFaktura;
                PozadavekOdparovatFakturu = false;

                // Replaces the document's variable symbol with the invoice's, which then goes
                // through to the save.
                _variabilniSymbol = variabilniSymbol;

                // Částka z pokladního dokladu se nepřepisuje automaticky — je to částka výplaty
                // hotovosti (nominál), nikoli částka faktury. Navázaná faktura v ní může být jen
                // uhrazena. Prázdné pole se předvyplní zbývající částkou k úhradě.
                if (castka <= 0m)
                {
                    // Only a missing, zero or negative amount is replaced, e.g. an empty field
                    // becomes 600.00 for the invoice traced above.
                    TxtCastka.Text = zbyvaUhradit.ToString("N2", CultureInfo.CurrentCulture);
                }

                // Jméno osoby a kontakt se převezmou z faktury.
                TxtJmenoOsoby.Text = nazevDodavatele;
                // Set after the name so the TextChanged handler does not wipe it.
                _kontaktId = kontaktId;

                if (string.IsNullOrWhiteSpace(TxtPopis.Text))
                {
                    TxtPopis.Text = "Úhrada faktury č. " + cisloFaktury;
                }

                // Reloads the combo under the current direction, selecting the invoice's template
                // if it is in that filtered list.
                NacistPredkontace(predkontaceId);

                TxtVybranaFaktura.Text =
                    $"{(JeVydanaFaktura ? "Vydaná" : "Přijatá")} faktura {cisloFaktury} – zbývá {zbyvaUhradit:N2} Kč (předkontace {predkontace.Zkratka}). " +
                    "Částku můžete upravit pro částečnou úhradu nebo přeplatek.";
                BtnZrusitFakturu.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any failure, including database errors, is shown and the dialog stays open with
                // its earlier state.
                MessageBox.Show(this, "Fakturu se nepodařilo vybrat:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnZrusitFakturu_Click(object sender, RoutedEventArgs e)
        {
            // U původně spárovaného dokladu tlačítko slouží k odpárování —
            // eviduje se požadavek, který se provede při uložení.
            if (_bylPuvodneSparovan)
            {
                // Nothing is unlinked here; the caller reads this flag after the dialog closes.
                // Clearing the id and unlocking the amount lets the user enter an amount no longer
                // tied to an overpayment.
                PozadavekOdparovatFakturu = true;
                VybranaFakturaId = null;
                BtnZrusitFakturu.IsEnabled = false;
                TxtCastka.IsReadOnly = false;
                TxtVybranaFaktura.Text = "Faktura bude po kliknutí na Uložit odpárována (případný oddělený přeplatek se sloučí zpět).";
                return;
            }

            ZrusitVyberFaktury();
        }

        private void ZrusitVyberFaktury()
        {

            // Only used for picks made in this session; an original pairing is dropped only
            // through PozadavekOdparovatFakturu.
            VybranaFakturaId = null;
            TxtVybranaFaktura.Text = "Bez navázané faktury (přímý pokladní doklad).";
            BtnZrusitFakturu.IsEnabled = false;
        }

        private void OnPredkontaceZmeneny(int? novaId)
        {
            ObnovitPredkontaceZDatabaze(novaId);
        }

        private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
        {
            PredkontaceOkno okno = new()
            {
                Owner = this
            };
            okno.ShowDialog();
            // PosledniUlozeneId is passed as the preferred selection, so a template just created
            // is selected if it matches the current direction.
            ObnovitPredkontaceZDatabaze(okno.PosledniUlozeneId);
        }

        private void ObnovitPredkontaceZDatabaze(int? preferovaneId = null)
        {
            // Read before the list is refilled so the user's choice survives the reload when
            // nothing is preferred.
            int? puvodneVybranaId = CmbPredkontace.SelectedValue is int puvodniId ? puvodniId : null;
            using UcetniDatabaze databaze = new();
            _predkontace.Clear();
            // Loads all templates, active or not, sorted by Zkratka; NacistPredkontace does the
            // filtering.
            _predkontace.AddRange(
                databaze.Predkontace
                    .OrderBy(predkontace => predkontace.Zkratka)
                    .ToList());

            NacistPredkontace(puvodneVybranaId, preferovaneId: preferovaneId);
        }

        private void NacistPredkontace(int? vybraneId, string? typPohybu = null, int? preferovaneId = null)
        {
            // Without an explicit type, the direction shown in CmbSmer decides, with anything but
            // "Výdej" meaning "Prijem".
            string typ = typPohybu ?? (CmbSmer.SelectedItem is ComboBoxItem polozka && polozka.Content?.ToString() == "Výdej"
                ? "Vydej"
                : "Prijem");
            // Inactive templates appear only when they are the one already selected, so an old
            // document keeps its template while new choices exclude inactive ones.
            List<Predkontace> filtrovane = _predkontace
                .Where(predkontace => predkontace.Aktivni || predkontace.Id == vybraneId)
                .Where(predkontace => predkontace.TypPohybu == typ)
                .ToList();

            CmbPredkontace.ItemsSource = filtrovane;

            // Priority is the preferred id, then the previous selection, then no selection, and
            // each is used only if it is present in the filtered list.
            if (preferovaneId != null && filtrovane.Any(predkontace => predkontace.Id == preferovaneId.Value))
            {
                CmbPredkontace.SelectedValue = preferovaneId.Value;
                return;
            }

            if (vybraneId != null && filtrovane.Any(predkontace => predkontace.Id == vybraneId.Value))
            {
                CmbPredkontace.SelectedValue = vybraneId.Value;
                return;
            }

            CmbPredkontace.SelectedValue = null;
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            if (DpDatum.SelectedDate is not DateTime datum)
            {
                Chyba("Vyberte datum pokladního pohybu.", DpDatum);
                return;
            }

            // && binds tighter than ||, so the amount fails when neither culture parses it or when
            // the parsed value is zero or negative.
            if (!decimal.TryParse(TxtCastka.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal castka)
                && !decimal.TryParse(TxtCastka.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out castka)
                || castka <= 0)
            {
                Chyba("Zadejte platnou částku větší než nula.", TxtCastka);
                return;
            }

            if (CmbSmer.SelectedItem is not ComboBoxItem polozka || polozka.Content is not string smerText)
            {
                Chyba("Vyberte směr pokladního pohybu.", CmbSmer);
                return;
            }

            if (CmbPredkontace.SelectedValue is not int predkontaceId)
            {
                Chyba("Vyberte předkontaci odpovídající směru pohybu.", CmbPredkontace);
                return;
            }

            using (UcetniDatabaze db = new())
            {
                // The contact and year checks below run against this context and it is disposed
                // before the document is changed.
                db.Inicializovat(false);

                if (_kontaktId is int vybranyKontaktId
                    && !db.Adresar.Any(kontakt => kontakt.Id == vybranyKontaktId))
                {
                    Chyba("Vybraný kontakt již v adresáři neexistuje. Vyberte jiný nebo upravte jméno osoby.", TxtJmenoOsoby);
                    return;
                }

                // Both the document's current year and the year of the new date are checked, so a
                // document can be neither moved out of a locked year nor into one.
                if (AgendaSluzba.JeRokUzamceny(db, _doklad.UcetniRok) || AgendaSluzba.JeRokUzamceny(db, datum.Year))
                {
                    MessageBox.Show("Pokladní doklad z uzamčeného účetního roku nelze vytvořit ani upravit.",
                        "Účetní rok je uzamčen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The year of the new date must already have an agenda.
                if (AgendaSluzba.NacistAgenduProRok(db, datum.Year) == null)
                {
                    MessageBox.Show($"Účetní rok {datum.Year} ještě není založen.",
                        "Účetní rok není založen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            _doklad.DatumUhrady     = datum.Date;
            _doklad.UcetniRok       = datum.Year;
            _doklad.Smer            = smerText;
            // decimal.Round defaults to banker's rounding, so 10.125 is stored as 10.12 and 10.135
            // as 10.14.
            _doklad.Castka          = decimal.Round(castka, 2);
            _doklad.JmenoOsoby      = string.IsNullOrWhiteSpace(TxtJmenoOsoby.Text) ? null : TxtJmenoOsoby.Text.Trim();
            _doklad.KontaktId       = _kontaktId;
            _doklad.Popis           = string.IsNullOrWhiteSpace(TxtPopis.Text) ? null : TxtPopis.Text.Trim();
            _doklad.VariabilniSymbol = _variabilniSymbol;
            _doklad.PredkontaceId   = predkontaceId;

            Vysledek = _doklad;
            // Setting DialogResult closes the modal dialog; the caller reads Vysledek together
            // with the invoice properties.
            DialogResult = true;
        }

        private static void Chyba(string zprava, Control ovladac)
        {
            MessageBox.Show(zprava, "Neplatné údaje", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Moves focus to the field named in the warning so the user can correct it right away.
            ovladac.Focus();
        }
    }
}
