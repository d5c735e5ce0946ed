/*
 * Runs in two phases, each with its own UcetniDatabaze. First the data are assembled, rendered to
 * PDF and opened. Then, only if the year was not already locked, the user must pass a lock dialog
 * and a Yes/No confirmation before the lock is written. Every failure or refusal ends in false,
 * and errors from the first phase are logged by exception type name as well as shown.
 */
using System;
using System.Windows;
using Účetní.Databaze;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// Sdílená akce „Podklady pro daňové přiznání" – PDF tisk podkladů za § 7
    /// a následné nabídnutí uzamčení účetního roku. Vrací true, když byl rok po této akci zamčen.
    /// </summary>
    internal static class DanovePodkladyAkce
    {
        internal static bool SpustitTisk(Window vlastnik, int ucetniRok)
        {
            // Set only inside the try; the catch always returns, so the value is known when the
            // lock check runs.
            bool jizBylZamcen;
            string defaultniNazev = $"Podklady_DPFO_paragraf_7_{ucetniRok}";
            try
            {
                byte[] pdfBytes;
                using (var db = new UcetniDatabaze())
                {
                    db.Inicializovat();
                    var data = DanovePodkladySluzba.SestavitPodklady(db, ucetniRok);
                    // The lock state comes from the same assembled data as the PDF, so an already
                    // locked year skips the lock offer below.
                    jizBylZamcen = data.JeRokUzamcen;
                    pdfBytes = PdfTiskSluzba.GenerovatDanovePodkladyPdf(data);
                }
                PdfTiskSluzba.OtevritPdfVProhlizeci(pdfBytes, defaultniNazev);
                DanovePodkladySluzba.ZalogovatAkci($"Vygenerovány a otevřeny PDF podklady pro daňové přiznání (DPFO – § 7) za účetní rok {ucetniRok} ({defaultniNazev}.pdf).");
            }
            catch (Exception ex)
            {
                DanovePodkladySluzba.ZalogovatAkci($"Chyba generování PDF podkladů pro rok {ucetniRok}: {ex.GetType().Name}");
                MessageBox.Show(vlastnik, "Podklady pro daňové přiznání se nepodařilo vygenerovat:\n" + ex.Message, "Tisk podkladů pro daňové přiznání", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (jizBylZamcen)
            {
                return false;
            }

            var dialog = new ZamknoutRokDotazOkno(ucetniRok) { Owner = vlastnik };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            // MessageBoxResult.No is the default button, so pressing Enter does not lock the year.
            if (MessageBox.Show(vlastnik, $"Opravdu chcete zamknout účetní rok {ucetniRok} proti úpravám?\n\nÚčetní rok půjde kdykoliv znovu odemknout v okně Nastavení agendy.", $"Potvrzení uzamčení účetního roku {ucetniRok}", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return false;
            }

            try
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat();
                // A false result falls through to return false with no message.
                if (DanovePodkladySluzba.ZamknoutUcetniRok(db, ucetniRok))
                {
                    MessageBox.Show(vlastnik, $"Účetní rok {ucetniRok} byl úspěšně uzamčen proti úpravám dokladů.\n\nV případě potřeby jej kdykoliv odemknete v okně Nastavení agendy → Roční režim a uzamčení.", "Účetní rok uzamčen", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A true result means that handler has dealt with the exception, so no second
                // error box is shown.
                if (ZapisZakazanLicenciDialog.Zpracovat(vlastnik, ex))
                {
                    return false;
                }
                MessageBox.Show(vlastnik, $"Účetní rok {ucetniRok} se nepodařilo uzamknout:\n{ex.Message}", "Uzamčení účetního roku", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }
    }
}
