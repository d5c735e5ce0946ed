/*
 * Edits a single business contact. The same window handles a new contact and an existing one. The
 * constructor fills the category list from the database and copies an existing contact into the
 * fields. The ARES button can fill in the company details from the public register by IČO. The
 * save button checks the name, then writes every field back into VyslednyKontakt, which the caller
 * reads after a true DialogResult.
 */
using System;
using System.Linq;
using System.Windows;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class KontaktOkno : Window
    {
        public Kontakt VyslednyKontakt { get; private set; }

        /// <summary>
        /// Passing null creates a new Kontakt. Passing an existing one makes the window edit that
        /// same instance, so the caller's object changes only when the user saves.
        /// </summary>
        public KontaktOkno(Kontakt existujiciKontakt = null)
        {
            InitializeComponent();
            // Called before the fields are filled, so the category list is loaded before
            // CmbSkupina.Text is set.
            NacistKategorie();

            if (existujiciKontakt != null)
            {
                Title = $"Úprava kontaktu – {existujiciKontakt.Nazev}";
                VyslednyKontakt = existujiciKontakt;
                TxtNazev.Text = existujiciKontakt.Nazev;
                CmbSkupina.Text = existujiciKontakt.Skupina;
                TxtIco.Text = existujiciKontakt.Ico;
                TxtDic.Text = existujiciKontakt.Dic;
                ChkPlatceDph.IsChecked = existujiciKontakt.JePlatceDph;
                TxtUlice.Text = existujiciKontakt.Ulice;
                TxtMesto.Text = existujiciKontakt.Mesto;
                TxtPsc.Text = existujiciKontakt.Psc;
                TxtTelefon.Text = existujiciKontakt.Telefon;
                TxtEmail1.Text = existujiciKontakt.Email1;
                TxtEmail2.Text = existujiciKontakt.Email2;
                TxtEmail3.Text = existujiciKontakt.Email3;
                TxtCisloUctu.Text = existujiciKontakt.CisloUctu;
                TxtKodBanky.Text = existujiciKontakt.KodBanky;
            }
            else
            {
                Title = "Nový kontakt";
                VyslednyKontakt = new Kontakt();
                CmbSkupina.Text = "Odběratelé";
            }

            TxtNazev.Focus();
        }

        private void NacistKategorie()
        {
            try
            {
                using var db = new UcetniDatabaze();
                // vytvorReferencniUdaje is false because the window only reads categories and
                // should not seed reference data.
                db.Inicializovat(vynutit: false);

                CmbSkupina.Items.Clear();
                foreach (var kat in KategorieKontaktuSluzba.NacistVsechnyKategorie(db))
                {
                    CmbSkupina.Items.Add(kat);
                }
            }
            catch
            {
                // Ignorovat chybu načítání seznamu – uživatel může psát volně
            }
        }

        /// <summary>
        /// Načte subjekt z veřejného registru ARES podle IČO a doplní pole.
        /// </summary>
        private async void BtnAres_Click(object sender, RoutedEventArgs e)
        {
            // Keeps only the digits, so "CZ 123 45 678" becomes "12345678" (8 digits). Anything
            // with no digits, or with more than 8, is rejected below. Shorter values such as 6
            // digits are passed on as they are.
            var ico = new string((TxtIco.Text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(ico) || ico.Length > 8)
            {
                MessageBox.Show(this, "Zadejte platné IČO (nejvýše 8 číslic).",
                    "ARES", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtIco.Focus();
                return;
            }

            // The button is disabled while the request is waiting, so the user cannot start a
            // second lookup. The finally block turns it back on on every path, including the
            // not-found return.
            BtnAres.IsEnabled = false;
            BtnAres.Content = "Načítám...";
            try
            {
                var subjekt = await AresSluzba.NacistPodleIcoAsync(ico);
                if (subjekt == null)
                {
                    MessageBox.Show(this, "Subjekt s tímto IČO nebyl v registru ARES nalezen.",
                        "ARES", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The name and address fields are overwritten only when the register returns
                // non-blank values, so the user's own entries stay otherwise. DIČ and the VAT flag
                // are always replaced, and DIČ is cleared when the register returns none.
                TxtIco.Text = subjekt.Ico;
                if (!string.IsNullOrWhiteSpace(subjekt.Nazev)) TxtNazev.Text = subjekt.Nazev;
                TxtDic.Text = subjekt.Dic ?? string.Empty;
                ChkPlatceDph.IsChecked = subjekt.JePlatceDph;
                if (!string.IsNullOrWhiteSpace(subjekt.Ulice)) TxtUlice.Text = subjekt.Ulice;
                if (!string.IsNullOrWhiteSpace(subjekt.Mesto)) TxtMesto.Text = subjekt.Mesto;
                if (!string.IsNullOrWhiteSpace(subjekt.Psc)) TxtPsc.Text = subjekt.Psc;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Nepodařilo se načíst údaje z registru ARES:\n{ex.Message}",
                    "Chyba ARES", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnAres.Content = "🔍 ARES";
                BtnAres.IsEnabled = true;
            }
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtNazev.Text))
            {
                MessageBox.Show("Vyplňte prosím název firmy nebo jméno.", "Chybějící údaj",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtNazev.Focus();
                return;
            }

            // A blank group falls back to "Ostatní", so a saved contact never has an empty group.
            var skupina = string.IsNullOrWhiteSpace(CmbSkupina.Text) ? "Ostatní" : CmbSkupina.Text.Trim();

            // Zápis dat do výsledného objektu
            VyslednyKontakt.Nazev = TxtNazev.Text.Trim();
            VyslednyKontakt.Skupina = skupina;
            // IČO is saved trimmed as typed, not in the digit-only form used for the lookup. IČO
            // and the address fields become empty strings when blank, while the phone, e-mail and
            // bank fields below become null.
            VyslednyKontakt.Ico = TxtIco.Text.Trim();
            VyslednyKontakt.Dic = string.IsNullOrWhiteSpace(TxtDic.Text) ? null : TxtDic.Text.Trim();
            VyslednyKontakt.JePlatceDph = ChkPlatceDph.IsChecked == true;
            VyslednyKontakt.Ulice = TxtUlice.Text.Trim();
            VyslednyKontakt.Mesto = TxtMesto.Text.Trim();
            VyslednyKontakt.Psc = TxtPsc.Text.Trim();
            VyslednyKontakt.Telefon = string.IsNullOrWhiteSpace(TxtTelefon.Text) ? null : TxtTelefon.Text.Trim();
            VyslednyKontakt.Email1 = string.IsNullOrWhiteSpace(TxtEmail1.Text) ? null : TxtEmail1.Text.Trim();
            VyslednyKontakt.Email2 = string.IsNullOrWhiteSpace(TxtEmail2.Text) ? null : TxtEmail2.Text.Trim();
            VyslednyKontakt.Email3 = string.IsNullOrWhiteSpace(TxtEmail3.Text) ? null : TxtEmail3.Text.Trim();
            VyslednyKontakt.CisloUctu = string.IsNullOrWhiteSpace(TxtCisloUctu.Text) ? null : TxtCisloUctu.Text.Trim();
            VyslednyKontakt.KodBanky = string.IsNullOrWhiteSpace(TxtKodBanky.Text) ? null : TxtKodBanky.Text.Trim();

            // Setting DialogResult closes the window. Only this path returns true, so the caller
            // should use VyslednyKontakt only then.
            DialogResult = true;
        }
    }
}
