/*
 * Loads one issued invoice, skipping rows flagged JeVzor, plus the bank records linked to it by
 * VydanaFakturaId, and fills the window's text blocks and grid once in the constructor. Both
 * queries are materialized before the context is disposed, and the sum of incoming records decides
 * whether a mismatch note is appended.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;

namespace Účetní.Okna
{
    public partial class PodrobnostiVydaneFakturyOkno : Window
    {
        public PodrobnostiVydaneFakturyOkno(int fakturaId)
        {
            InitializeComponent();

            using var db = new UcetniDatabaze();
            // Throwing aborts the constructor, so no window object is produced.
            var f = db.VydaneFaktury.AsNoTracking().SingleOrDefault(x => x.Id == fakturaId && !x.JeVzor)
                ?? throw new InvalidOperationException("Faktura již neexistuje.");
            var doklady = db.BankovniDoklady.AsNoTracking()
                .Where(b => b.VydanaFakturaId == fakturaId)
                .OrderBy(b => b.DatumUhrady)
                .ThenBy(b => b.Id)
                .ToList();

            TxtFaktura.Text = f.TypDokladuPopis + " " + f.CisloDokladu + " – " + f.OdberatelNazev;
            TxtUdaje.Text = "Vystaveno: " + f.DatumVystaveni.ToString("dd.MM.yyyy") +
                            "    Splatnost: " + f.DatumSplatnosti.ToString("dd.MM.yyyy") +
                            "    VS: " + f.VariabilniSymbol +
                            "    Forma úhrady: " + f.FormaUhrady;
            TxtSouhrn.Text = "Celkem: " + f.CelkemSDph.ToString("N2") + " Kč    Uhrazeno: " + f.UhrazenoCelkem.ToString("N2") +
                             " Kč    Zbývá: " + f.ZbyvaUhradit.ToString("N2") + " Kč    Stav: " + f.StavUhradyPopis;
            GridUhrady.ItemsSource = doklady;
            // Only Smer "Příjem" counts: incoming 600 and 400 with outgoing 100 sum to 1000,
            // though the grid lists all three.
            var soucetIn = doklady.Where(b => b.Smer == "Příjem").Sum(b => b.Castka);
            TxtInfo.Text = "Navázáno bankovních dokladů: " + doklady.Count.ToString() +
                           "; součet příchozích plateb: " + soucetIn.ToString("N2") +
                           " Kč. Zobrazeny jsou pouze doklady přímo spárované s touto fakturou, nikoli jen se shodným variabilním symbolem.";
            // This is an exact comparison: a recorded 1000 against that 1000 adds nothing, while a
            // recorded 1200 appends the note.
            if (soucetIn != f.UhrazenoCelkem)
            {
                TxtInfo.Text += " Evidovaná úhrada se liší od navázaných bankovních plateb; může pocházet z importu nebo jiného zdroje.";
            }
        }
    }
}
