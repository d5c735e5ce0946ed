/*
 * Shows an unexpected-error report in a read-only monospaced box, under an intro sentence chosen
 * by whether the report was saved to disk and whether the application will exit. Three buttons
 * then act on the same stored report and path: prepare an e-mail through DiagnostikaChybSluzba,
 * copy the text to the clipboard, or open the folder holding the saved file. Each action catches
 * only its expected exception types and reports a failure in a warning box owned by this window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class ChybaAplikaceOkno : Window
    {
        private readonly string? _cesta;
        private readonly string _report;

        /// <summary>
        /// A null cesta means the report could not be written to disk; aplikaceSeUkonci changes
        /// only the wording of the intro.
        /// </summary>
        public ChybaAplikaceOkno(string? cesta, string report, bool aplikaceSeUkonci)
        {
            InitializeComponent();
            _cesta = cesta;
            _report = report;
            TxtDetail.Text = report;
            TxtUvod.Text =
                "V aplikaci Účetní došlo k neočekávané chybě. " +
                (cesta == null
                    ? "Diagnostický záznam se nepodařilo uložit na disk."
                    : "Diagnostický záznam byl uložen na disk. Můžete jej připravit k odeslání autorovi programu.") +
                (aplikaceSeUkonci
                    ? " Aplikace se po zavření ukončí."
                    : " Zkontrolujte rozpracovaná data; pokračování nemusí být bezpečné.");
            // Slozka_Click uses _cesta with no null check, so the folder button is enabled only
            // when a path exists.
            BtnSlozka.IsEnabled = cesta != null;
        }

        private void Odeslat_Click(object sender, RoutedEventArgs e)
        {
            // The path is passed as it is and may be null when the report was not saved.
            try { DiagnostikaChybSluzba.OtevritEmailAutorovi("Účetní – hlášení chyby", _report, _cesta); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { MessageBox.Show(this, "Návrh zprávy se nepodařilo připravit: " + ex.Message, "Diagnostika", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Kopirovat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_report);
                MessageBox.Show(this, "Diagnostický záznam je ve schránce.", "Diagnostika", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
            { MessageBox.Show(this, "Záznam nelze zkopírovat: " + ex.Message, "Diagnostika", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Slozka_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is set so that the shell opens the directory in its default handler;
            // without it, starting a folder path as a process fails.
            try { Process.Start(new ProcessStartInfo(Path.GetDirectoryName(_cesta)!) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            { MessageBox.Show(this, "Složku nelze otevřít: " + ex.Message, "Diagnostika", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
