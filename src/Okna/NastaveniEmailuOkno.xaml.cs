/*
 * Shows and edits the e-mail settings. The constructor loads them from NastaveniProgramu into the
 * fields, and the Vybrat button fills the program path from a file picker. The save handler
 * validates the fields and then passes them back as a new NastaveniData. The read-only PDF folder
 * is derived from the current database path through EmailOdeslaniSluzba, and the last button opens
 * that folder in the shell if it exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Účetní.Sluzby;
using Microsoft.Win32;

namespace Účetní.Okna;

public partial class NastaveniEmailuOkno : Window
{
    public NastaveniEmailuOkno()
    {
        InitializeComponent();
        var nastaveni = NastaveniProgramu.NacistEmailNastaveni();
        TxtTentoPocitac.Text = $"Tento počítač: {Environment.MachineName} · Uživatel: {Environment.UserName}";
        // Selects the combo item whose Tag equals the saved client name. When none matches,
        // FirstOrDefault yields null and nothing is selected, so saving fails until the user picks
        // a client.
        CmbEmailKlient.SelectedItem = CmbEmailKlient.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(x => (string?)x.Tag == nastaveni.PreferovanyEmailKlient);
        TxtEmailKlient.Text = nastaveni.CestaKEmailKlientovi;
        TxtEmailArgumenty.Text = nastaveni.ArgumentyEmailKlienta;
        TxtEmailPredmet.Text = nastaveni.VychoziPredmetEmailuFaktury;
        TxtEmailText.Text = nastaveni.VychoziTextEmailuFaktury;
        TxtSlozkaPdf.Text = EmailOdeslaniSluzba.SlozkaPripravenychPdf(NastaveniProgramu.AktualniCestaKDatabazi);
    }

    private void BtnVybratEmailKlient_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Programy (*.exe)|*.exe", Title = "Vyberte e-mailový klient" };
        if (dialog.ShowDialog() == true)
            TxtEmailKlient.Text = dialog.FileName;
    }

    private void BtnUlozitEmail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each failed check below throws, and the catch turns it into an error box, so nothing
            // is stored unless every check passes. Only the path is trimmed; the arguments,
            // subject and text are saved exactly as typed.
            string preferovany = (CmbEmailKlient.SelectedItem as ComboBoxItem)?.Tag as string
                ?? throw new InvalidOperationException("Vyberte e-mailového klienta.");
            string cesta = TxtEmailKlient.Text.Trim();
            if (preferovany == "VlastniProgram" && !File.Exists(cesta))
                throw new FileNotFoundException("Vyberte existující program pro odesílání e-mailu.", cesta);
            // The arguments go to EmailOdeslaniSluzba for checking only for the custom program and
            // only when they are not blank. Anything that call throws lands in the catch below.
            if (preferovany == "VlastniProgram" && !string.IsNullOrWhiteSpace(TxtEmailArgumenty.Text))
                EmailOdeslaniSluzba.OveritVlastniArgumenty(TxtEmailArgumenty.Text);
            NastaveniProgramu.UlozitEmailNastaveni(new NastaveniData
            {
                PreferovanyEmailKlient = preferovany,
                CestaKEmailKlientovi = cesta,
                ArgumentyEmailKlienta = TxtEmailArgumenty.Text,
                VychoziPredmetEmailuFaktury = TxtEmailPredmet.Text,
                VychoziTextEmailuFaktury = TxtEmailText.Text
            });
            MessageBox.Show(this, "Nastavení e-mailu bylo uloženo pro tohoto uživatele a počítač.",
                "Nastavení", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Nastavení e-mailu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnOtevritSlozku_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var slozka = TxtSlozkaPdf.Text;
            // A missing folder is reported here, not created.
            if (!Directory.Exists(slozka))
            {
                MessageBox.Show(this, "Složka zatím neexistuje. Vytvoří se při přípravě prvního e-mailu.",
                    "PDF pro e-mail", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Process.Start(new ProcessStartInfo(slozka) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, $"Složku se nepodařilo otevřít:\n{ex.Message}", "PDF pro e-mail",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
