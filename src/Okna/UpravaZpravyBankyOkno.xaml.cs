/*
 * Edits a bank transaction's message to the payee and hands the result back through
 * VyslednaZprava. Built from a BankovniDoklad, it saves the message to that record itself and also
 * rewrites the description of the linked cash-book entry. Built from a plain string, it only
 * returns the edited text and touches no database. Blank text becomes null in both modes.
 */
using System;
using System.Linq;
using System.Windows;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Okna
{
    /// <summary>
    /// Zobrazuje zprávu pro příjemce bankovního dokladu a umožňuje ji upravit.
    /// </summary>
    public partial class UpravaZpravyBankyOkno : Window
    {
        /// <summary>
        /// Null in string mode, which tells BtnUlozit_Click to skip the database.
        /// </summary>
        private readonly int? _bankovniDokladId;

        public string VyslednaZprava { get; private set; }

        /// <summary>
        /// Chains to the string constructor first, so the text box is filled before the id is
        /// stored.
        /// </summary>
        public UpravaZpravyBankyOkno(BankovniDoklad doklad)
            : this(doklad.ZpravaProPrijemce)
        {
            _bankovniDokladId = doklad.Id;
        }

        public UpravaZpravyBankyOkno(string puvodniZprava)
        {
            InitializeComponent();
            TxtZprava.Text = puvodniZprava ?? string.Empty;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TxtZprava.Focus();
            TxtZprava.SelectAll();
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text becomes null; other text is trimmed, e.g. "  Nájem \n" gives
            // "Nájem".
            string nova = string.IsNullOrWhiteSpace(TxtZprava.Text) ? null : TxtZprava.Text.Trim();

            if (_bankovniDokladId == null)
            {
                VyslednaZprava = nova;
                DialogResult = true;
                return;
            }

            try
            {
                using var db = new UcetniDatabaze();
                // A fresh context re-reads the record by id, because it may have been deleted
                // since the dialog opened.
                var doklad = db.BankovniDoklady.Find(_bankovniDokladId.Value);
                if (doklad == null)
                {
                    MessageBox.Show(this, "Bankovní doklad již neexistuje.",
                        "Nelze uložit poznámku", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                VyslednaZprava = nova;
                doklad.ZpravaProPrijemce = nova;

                // Only the first cash-book entry linked to this record is updated.
                var zaznam = db.PenezniDenikZaznamy.FirstOrDefault(z => z.BankovniDokladId == doklad.Id);
                if (zaznam != null)
                    zaznam.Popis = nova ?? doklad.NazevProtiuctu ?? doklad.CisloDokladu;

                db.SaveChanges();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // If the helper reports it handled the exception, the generic error box is
                // skipped, and the dialog stays open either way.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;

                MessageBox.Show(this, $"Zprávu / poznámku se nepodařilo uložit:\n{ex.Message}",
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
