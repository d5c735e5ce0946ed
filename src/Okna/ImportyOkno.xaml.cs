/*
 * Gives one place to start three imports: invoices and the address book from XML files, and bank
 * movements from a CSV statement. Every import button opens a file dialog that starts in the
 * folder shown in TxtSlozkaImportu, passes the chosen file to its import service, and then shows a
 * summary or an error. The folder defaults to an "Importy" subfolder of the current data folder,
 * which is created when the window opens. DataImportovana tells the caller, after the window
 * closes, whether at least one import finished, so it knows whether to reload its data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Účetní.Databaze;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class ImportyOkno : Window
    {
        /// <summary>
        /// Only ever set to true, after an import returns without an exception. It is not reset
        /// when a later import fails.
        /// </summary>
        public bool DataImportovana { get; private set; } = false;

        public ImportyOkno()
        {
            InitializeComponent();
            TxtSlozkaImportu.Text = NajitNeboVytvoritSlozkuImportu();
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing if the folder already exists, so reopening the
        /// window is harmless and the dialogs always get an existing start folder.
        /// </summary>
        private static string NajitNeboVytvoritSlozkuImportu()
        {
            var slozka = Path.Combine(NastaveniProgramu.AktualniSlozkaDat, "Importy");
            Directory.CreateDirectory(slozka);
            return slozka;
        }

        private void BtnZmenitSlozku_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = "Vyberte výchozí složku pro soubory k importu",
                InitialDirectory = TxtSlozkaImportu.Text
            };

            if (dlg.ShowDialog() == true)
            {
                TxtSlozkaImportu.Text = dlg.FolderName;
            }
        }

        private void BtnOtevritSlozku_Click(object sender, RoutedEventArgs e)
        {
            var sp = TxtSlozkaImportu.Text;
            // The folder is created first so the shell has an existing path to open.
            // UseShellExecute is needed for a folder path to open in the system's file viewer
            // instead of being run as a program.
            Directory.CreateDirectory(sp);
            Process.Start(new ProcessStartInfo { FileName = sp, UseShellExecute = true });
        }

        private void BtnImportMoneyFaktury_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Vyberte XML soubor s fakturami z Money S3",
                InitialDirectory = TxtSlozkaImportu.Text,
                Filter = "XML soubory (*.xml)|*.xml|Všechny soubory (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // Only a .csv extension is rejected here. Any other extension, including one
                // chosen through the "all files" filter, goes on to the XML importer, which
                // reports its own errors through the catch below.
                string ext = Path.GetExtension(dlg.FileName);
                if (ext.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Vybrali jste CSV soubor. Pro import faktur je nutné vybrat XML soubor z Money S3!",
                        "Chybný formát", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var vysl = ImportMoneyFaktury.ImportovatZeSouboru(dlg.FileName);
                // Set only after the importer returns, so a failed import does not tell the caller
                // to reload.
                DataImportovana = true;

                MessageBox.Show(
                    $"Import faktur z Money S3 byl dokončen:\n\n" +
                    $"• Přijaté faktury: {vysl.ImportovanoPrijatych}\n" +
                    $"• Vydané faktury: {vysl.ImportovanoVydanych}\n" +
                    $"• Přeskočeno (již v databázi): {vysl.PreskocenoDuplicit}\n" +
                    $"• Nově doplněné firmy do adresáře: {vysl.NoveKontakty}\n" +
                    $"• Přeskočeno bez platné předkontace: {vysl.PreskocenoBezPredkontace}",
                    "Import dokončen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Zpracovat gets the first look at every exception. When it returns true, the
                // error counts as handled and the generic message is skipped.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;
                MessageBox.Show($"Chyba při importu XML faktur:\n{ex.Message}", "Chyba importu",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnImportMoneyAdresar_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Vyberte XML soubor s adresářem z Money S3",
                InitialDirectory = TxtSlozkaImportu.Text,
                Filter = "XML soubory (*.xml)|*.xml|Všechny soubory (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                string ext = Path.GetExtension(dlg.FileName);
                // Same guard as for invoices: a CSV chosen here would be the bank statement
                // format, not an address book export.
                if (ext.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Vybrali jste CSV soubor. Pro import adresáře je nutné vybrat XML soubor z Money S3!",
                        "Chybný formát", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ImportMoneyAdresar.Importovat(dlg.FileName);
                DataImportovana = true;
                MessageBox.Show("Import adresáře z Money S3 byl úspěšně dokončen.",
                    "Import dokončen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;
                MessageBox.Show($"Chyba při importu adresáře:\n{ex.Message}", "Chyba importu",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnImportCsobCsv_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Vyberte CSV soubor s výpisem z ČSOB",
                InitialDirectory = TxtSlozkaImportu.Text,
                Filter = "CSV soubory (*.csv)|*.csv|Všechny soubory (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // Unlike the XML imports, the file extension is not checked here. Any chosen file
                // goes straight to the CSV importer.
                var vysl = ImportCsobCsvSluzba.ImportovatCsv(dlg.FileName);
                DataImportovana = true;
                MessageBox.Show(
                    $"Import bankovních pohybů z ČSOB byl dokončen:\n\n" +
                    $"• Naimportováno nových pohybů: {vysl.ImportovanoPohybu}\n" +
                    $"• Automaticky spárováno s fakturami: {vysl.SparovanoSFakturami}\n" +
                    $"• Přeskočeno duplicit: {vysl.PreskocenoDuplicit}",
                    "Import dokončen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;
                MessageBox.Show($"Chyba při importu CSV výpisu:\n{ex.Message}", "Chyba importu",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
