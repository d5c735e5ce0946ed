/*
 * Warns before the database is opened, showing which computer and user last worked with it next to
 * the current computer name. Only Vstoupit returns true, so any other way of closing means the
 * caller should not continue.
 */
using System;
using System.Windows;
using Účetní.Sluzby;
using static Účetní.Sluzby.NastaveniProgramu;

namespace Účetní.Okna
{
    public partial class KontrolaPristupuDatabazeOkno : Window
    {
        internal KontrolaPristupuDatabazeOkno(PosledniPristup pristup)
        {
            InitializeComponent();
            TxtPocitac.Text = $"Poslední počítač: {pristup.Pocitac} (uživatel: {pristup.Uzivatel})";
            TxtAktualniPocitac.Text = "Aktuální počítač: " + Environment.MachineName;
            TxtPosledniPrace.Text = "Poslední práce v programu: " + pristup.LokalniCas;
            // Shows the file time as day.month.year with a 24-hour clock.
            TxtCasSouboru.Text = $"Poslední uložení souboru: {pristup.CasSouboru:dd.MM.yyyy HH:mm:ss}";
        }

        private void Vstoupit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
