/*
 * Lets the user pick an unpaid invoice to pair with a bank or cash payment, and returns the choice
 * through VybranaFakturaId and JeVydanaFaktura with DialogResult true. Each constructor fills the
 * read-only header from the payment, sets the direction flag and then calls NacistFaktury. That
 * method lists issued invoices for incoming payments and received invoices for outgoing ones, and
 * marks rows whose amount equals the payment. For a bank payment opened without select-only mode,
 * the message text is saved to the bank record and its cash book entry before pairing or before
 * the posting menu opens. Cash payments run in select-only mode with no bank record, so each
 * write-back path returns early.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Okna;
using Účetní.Sluzby;

namespace Účetní
{
    public partial class RucniVyberFakturyOkno : Window
    {
        /// <summary>
        /// Compared with each invoice's remaining amount and with its total to set JeShodnaCastka.
        /// </summary>
        private readonly decimal _hledanaCastka;
        /// <summary>
        /// Null when the window is opened for a cash document, which turns off every action that
        /// writes to the bank record.
        /// </summary>
        private readonly BankovniDoklad? _doklad;
        /// <summary>
        /// True for an incoming payment, which lists issued invoices; false lists received
        /// invoices. The cash constructor also sets it.
        /// </summary>
        private readonly bool _jePrijemBankovnihoDokladu;
        /// <summary>
        /// When true, the message is read-only, the posting and new-invoice buttons are hidden, and
        /// confirming saves nothing.
        /// </summary>
        private readonly bool _jenVyber;

        /// <summary>
        /// Set only when the user confirms a row, so it stays null after cancelling.
        /// </summary>
        public int? VybranaFakturaId { get; private set; }
        /// <summary>
        /// Tells the caller whether VybranaFakturaId refers to an issued or a received invoice,
        /// because the Id alone doesn't say which.
        /// </summary>
        public bool JeVydanaFaktura { get; private set; }

        public RucniVyberFakturyOkno(BankovniDoklad doklad, bool jenVyber = false)
        {
            InitializeComponent();
            _doklad = doklad;
            _jenVyber = jenVyber;
            _hledanaCastka = doklad.Castka;

            // Select-only mode hides posting and locks the message, so nothing on the bank record
            // can change.
            if (jenVyber)
            {
                BtnZauctovat.Visibility = Visibility.Collapsed;
                TxtZprava.IsReadOnly = true;
            }

            // An unknown direction throws before any field is filled, so the window never opens
            // without knowing which invoices to list.
            _jePrijemBankovnihoDokladu = doklad.Smer switch
            {
                "Příjem" => true,
                "Výdaj" => false,
                _ => throw new System.InvalidOperationException($"Neznámý směr bankovního dokladu: {doklad.Smer}.")
            };

            TxtBankovniCislo.Text = doklad.CisloDokladu;
            TxtDatum.Text = doklad.DatumUhrady.ToString("dd.MM.yyyy");
            TxtCastka.Text = $"{doklad.Smer} – {doklad.Castka:N2} Kč";
            TxtVs.Text = doklad.VariabilniSymbol ?? "";
            TxtNazevProtiuctu.Text = doklad.NazevProtiuctu ?? "";
            TxtProtiucet.Text = doklad.Protiucet ?? "";
            TxtZprava.Text = doklad.ZpravaProPrijemce ?? "";
            TxtNadpisFaktur.Text = _jePrijemBankovnihoDokladu ? "Vyberte neuhrazenou vydanou fakturu ze seznamu:" : "Vyberte neuhrazenou přijatou fakturu ze seznamu:";

            // A new received invoice is offered only for an outgoing bank payment outside
            // select-only mode; for example, "Výdaj" with jenVyber false shows the button.
            BtnNovaPrijata.Visibility = _jePrijemBankovnihoDokladu || _jenVyber
                ? Visibility.Collapsed
                : Visibility.Visible;
            BtnNovaPrijata.ToolTip = "Přijatou fakturu lze párovat s výdajem z banky.";

            NacistFaktury();
        }

        /// <summary>
        /// Vstup z pokladny: jen párování (Příjem = vydané, Výdej = přijaté), žádný zpětný zápis.
        /// </summary>
        public RucniVyberFakturyOkno(PokladniDoklad doklad, bool jenVyber = false)
        {
            InitializeComponent();
            _doklad = null;
            // The jenVyber argument is ignored here, because a cash document is always
            // select-only.
            _jenVyber = true;
            _hledanaCastka = doklad.Castka;

            BtnZauctovat.Visibility = Visibility.Collapsed;
            TxtZprava.IsReadOnly = true;

            // The outgoing cash direction is spelled "Výdej", while the bank constructor expects
            // "Výdaj"; each switch accepts only its own spelling.
            _jePrijemBankovnihoDokladu = doklad.Smer switch
            {
                "Příjem" => true,
                "Výdej" => false,
                _ => throw new System.InvalidOperationException($"Neznámý směr pokladního dokladu: {doklad.Smer}.")
            };

            TxtBankovniCislo.Text = doklad.CisloDokladu;
            TxtDatum.Text = doklad.DatumUhrady.ToString("dd.MM.yyyy");
            TxtCastka.Text = $"{doklad.Smer} – {doklad.Castka:N2} Kč";
            TxtVs.Text = doklad.VariabilniSymbol ?? "";
            TxtNazevProtiuctu.Text = doklad.JmenoOsoby ?? "";
            TxtProtiucet.Text = "Pokladna (hotovost)";
            TxtZprava.Text = doklad.Popis ?? "";
            TxtNadpisFaktur.Text = _jePrijemBankovnihoDokladu ? "Vyberte neuhrazenou vydanou fakturu ze seznamu:" : "Vyberte neuhrazenou přijatou fakturu ze seznamu:";

            BtnNovaPrijata.Visibility = Visibility.Collapsed;
            NacistFaktury();
        }

        private void NacistFaktury()
        {
            // A new context for each load is disposed after ToList, so the grid holds plain
            // FakturaVyber rows and no tracked entities.
            using var db = new UcetniDatabaze();

            if (_jePrijemBankovnihoDokladu)
            {
                // Templates and fully paid invoices are left out. A row turns green when either
                // the remaining or the total amount equals the payment: total 1210 and paid 210
                // leave 1000, so a payment of 1000 or of 1210 matches.
                DgNeuhrazeneFaktury.ItemsSource = db.VydaneFaktury
                    .Where(f => !f.JeVzor && f.UhrazenoCelkem < f.CelkemSDph)
                    .Select(f => new FakturaVyber
                    {
                        Id = f.Id,
                        TypFaktury = "Vydaná",
                        CisloDokladu = f.CisloDokladu,
                        NazevKontaktu = f.OdberatelNazev != "" ? f.OdberatelNazev : "Neznámý odběratel",
                        VariabilniSymbol = f.VariabilniSymbol,
                        DatumVystaveni = f.DatumVystaveni,
                        CelkemSDph = f.CelkemSDph,
                        ZbyvaUhradit = f.CelkemSDph - f.UhrazenoCelkem,
                        JeVydana = true,
                        JeShodnaCastka = (f.CelkemSDph - f.UhrazenoCelkem == _hledanaCastka)
                                      || (f.CelkemSDph == _hledanaCastka)
                    })
                    .ToList();
            }
            else
            {
                // Received invoices have no template filter; only unpaid ones are listed, and the
                // match rule is the same as for issued invoices.
                DgNeuhrazeneFaktury.ItemsSource = db.PrijateFaktury
                    .Where(f => f.UhrazenoCelkem < f.CelkemSDph)
                    .Select(f => new FakturaVyber
                    {
                        Id = f.Id,
                        TypFaktury = "Přijatá",
                        CisloDokladu = f.CisloDokladu,
                        NazevKontaktu = f.DodavatelNazev != "" ? f.DodavatelNazev : "Neznámý dodavatel",
                        VariabilniSymbol = f.VariabilniSymbol,
                        DatumVystaveni = f.DatumVystaveni,
                        CelkemSDph = f.CelkemSDph,
                        ZbyvaUhradit = f.CelkemSDph - f.UhrazenoCelkem,
                        JeVydana = false,
                        JeShodnaCastka = (f.CelkemSDph - f.UhrazenoCelkem == _hledanaCastka)
                                      || (f.CelkemSDph == _hledanaCastka)
                    })
                    .ToList();
            }
        }

        private void BtnNovaPrijata_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_doklad is null) return;
                // The context carries the payment and the message as it is now typed, including
                // unsaved edits.
                var kontext = KontextUhrady.ZBanky(_doklad, TxtZprava.Text);
                var editOkno = new PrijataFakturaEditOkno(null, null, false, false, true, kontext)
                {
                    Owner = this
                };
                // If the editor is cancelled or saves no invoice, the list isn't reloaded.
                if (editOkno.ShowDialog() != true || !editOkno.UlozenaFakturaId.HasValue)
                    return;

                int ulozenaId = editOkno.UlozenaFakturaId.Value;
                // Reloads the list so the new invoice appears as a row that can be selected.
                NacistFaktury();

                // The saved invoice is missing from the reloaded list if it is already fully paid,
                // because the query keeps only unpaid invoices.
                var ulozena = DgNeuhrazeneFaktury.Items.OfType<FakturaVyber>()
                    .FirstOrDefault(f => !f.JeVydana && f.Id == ulozenaId);
                if (ulozena is null)
                {
                    MessageBox.Show(this, "Faktura byla uložena, ale není v seznamu neuhrazených faktur. Zkontrolujte její částku a stav úhrady.", "Faktura uložena", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                DgNeuhrazeneFaktury.SelectedItem = ulozena;
                DgNeuhrazeneFaktury.ScrollIntoView(ulozena);
                MessageBox.Show(this,
                    "Faktura byla uložena a vybrána. Pro navázání bankovního dokladu zvolte Spárovat. Pokud párování zrušíte, faktura zůstane uložená.",
                    "Faktura uložena", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, $"Fakturu se nepodařilo otevřít nebo obnovit seznam:\n{ex.Message}", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnZauctovat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_doklad is null) return;

                // Saves the message first, so posting starts from the text shown in the box.
                UlozitZpravuDokladu();

                var menu = new ContextMenu { PlacementTarget = BtnZauctovat };
                // The callback sets DialogResult false, which closes this dialog without a
                // selection once a posting action finishes.
                NabidkaZauctovaniBanky.Naplnit(menu, this, _doklad, () => DialogResult = false);
                menu.IsOpen = true;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, $"Zprávu nebo nabídku zaúčtování se nepodařilo uložit/načíst:\n{ex.Message}", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSparovat_Click(object sender, RoutedEventArgs e) => PotvrditVyber();

        private void DgNeuhrazeneFaktury_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => PotvrditVyber();

        private void PotvrditVyber()
        {
            if (DgNeuhrazeneFaktury.SelectedItem is not FakturaVyber vybrana)
            {
                MessageBox.Show("Nejprve vyberte fakturu ze seznamu.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The message is saved before the result is set; if saving throws, the catch shows
                // the error and the window stays open with no selection.
                if (!_jenVyber)
                    UlozitZpravuDokladu();

                VybranaFakturaId = vybrana.Id;
                JeVydanaFaktura = vybrana.JeVydana;
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, $"Zprávu k bankovnímu dokladu se nepodařilo uložit:\n{ex.Message}", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UlozitZpravuDokladu()
        {
            if (_doklad is null) return;
            // Blank or whitespace-only text is stored as null; other text is trimmed.
            string? zprava = string.IsNullOrWhiteSpace(TxtZprava.Text) ? null : TxtZprava.Text.Trim();
            using var db = new UcetniDatabaze();
            // Reloads the record in a new context so the change can be saved; a document deleted
            // in the meantime throws, and the callers show the error.
            var skutecnyDoklad = db.BankovniDoklady.Find(_doklad.Id)
                ?? throw new System.InvalidOperationException("Bankovní doklad již neexistuje.");
            skutecnyDoklad.ZpravaProPrijemce = zprava;
            // The description of the linked cash book entry follows the message, falling back to
            // the counterparty name and then to the document number when the message is null.
            var zaznam = db.PenezniDenikZaznamy.FirstOrDefault(z => z.BankovniDokladId == skutecnyDoklad.Id);
            if (zaznam is not null)
                zaznam.Popis = zprava ?? skutecnyDoklad.NazevProtiuctu ?? skutecnyDoklad.CisloDokladu;
            db.SaveChanges();
            // Updates the caller's instance only after SaveChanges succeeds, so it never shows a
            // message that was not stored.
            _doklad.ZpravaProPrijemce = zprava;
        }

        private void BtnZrusit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Row model for the grid; JeShodnaCastka drives the LightGreen row trigger, and JeVydana
        /// tells which table Id refers to.
        /// </summary>
        private sealed class FakturaVyber
        {
            public int Id { get; set; }
            public System.DateTime DatumVystaveni { get; set; }
            public decimal CelkemSDph { get; set; }
            public decimal ZbyvaUhradit { get; set; }
            public bool JeVydana { get; set; }
            public bool JeShodnaCastka { get; set; }
            public string TypFaktury { get; set; } = "";
            public string CisloDokladu { get; set; } = "";
            public string NazevKontaktu { get; set; } = "";
            public string VariabilniSymbol { get; set; } = "";
        }
    }
}
