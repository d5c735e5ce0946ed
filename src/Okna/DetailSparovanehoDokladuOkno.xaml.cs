/*
 * Shows one bank transaction in a detail window and lets the user edit and save its note. The
 * constructor fills the transaction fields from the passed entity. NacistZauctovani then opens its
 * own database context to resolve the posting template and the cash-journal record. NacistFakturu
 * opens another to load the matched invoice with its items, or to reveal the counter-account panel
 * instead. The entity itself is not kept, only its id; saving re-reads the transaction by that id
 * in a fresh context and writes the trimmed note to it and to its journal record.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Okna;

public partial class DetailSparovanehoDokladuOkno : Window
{
    /// <summary>
    /// Row shape for the items grid; the property names must match the DataGrid column bindings in
    /// the XAML, and a renamed property leaves its column empty without a compile error.
    /// </summary>
    private sealed class PoložkaFakturyZobrazeni
    {
        public string Popis { get; init; } = string.Empty;
        public decimal Mnozstvi { get; init; }
        public string Jednotka { get; init; } = string.Empty;
        public decimal CenaZaJednotkuBezDph { get; init; }
        public int SazbaDph { get; init; }
        public decimal CelkemSDph { get; init; }
    }

    private readonly int _bankovniDokladId;
    /// <summary>
    /// Suggested note built while loading an invoice; it stays empty when no invoice is matched,
    /// and the take-over button then does nothing.
    /// </summary>
    private string _navrhPoznamkyZFaktury = string.Empty;
    /// <summary>
    /// Set to true after a successful save so the opener can tell the transaction text changed;
    /// nothing resets it, so a later failed save leaves it true.
    /// </summary>
    public bool BylaUlozenaPoznamka { get; private set; }

    public DetailSparovanehoDokladuOkno(BankovniDoklad doklad)
    {
        InitializeComponent();
        _bankovniDokladId = doklad.Id;

        TxtBankovniCislo.Text = doklad.CisloDokladu;
        TxtDatum.Text = doklad.DatumUhrady.ToString("dd.MM.yyyy");
        TxtCastka.Text = $"{doklad.Smer} – {doklad.Castka:N2}";
        // Joins account number and name and skips null or blank parts, so a number with a blank
        // name shows only the number, and two missing parts give an empty string.
        TxtProtiucet.Text = string.Join(
            " / ",
            new[] { doklad.Protiucet, doklad.NazevProtiuctu }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        TxtVs.Text = doklad.VariabilniSymbol ?? string.Empty;
        TxtPoznamka.Text = doklad.ZpravaProPrijemce ?? string.Empty;

        // An InvalidOperationException from NacistFakturu, raised when a matched invoice no longer
        // exists, propagates out of the constructor, so the window is never created.
        NacistZauctovani(doklad);
        NacistFakturu(doklad);
    }

    private void NacistZauctovani(BankovniDoklad bankovniDoklad)
    {
        using var databaze = new UcetniDatabaze();
        // SingleOrDefault throws if two journal records point at the same transaction, so at most
        // one per transaction is expected.
        var denikZaznam = databaze.PenezniDenikZaznamy
            .SingleOrDefault(z => z.BankovniDokladId == bankovniDoklad.Id);

        // The transaction's own template wins over the journal record's; with neither id set, no
        // template query is run.
        int? predkontaceId = bankovniDoklad.PredkontaceId ?? denikZaznam?.PredkontaceId;
        Predkontace? predkontace = predkontaceId is int id
            ? databaze.Predkontace.SingleOrDefault(p => p.Id == id)
            : null;

        TxtPredkontace.Text = predkontace == null
            ? "Neuvedena"
            : predkontace.Zkratka + " – " + predkontace.Nazev;

        // The tax flag falls back from template to journal record to false, e.g. no template and a
        // journal flag of true still gives the green tax-relevant text.
        var jeDanovy = predkontace?.JeDanovy ?? denikZaznam?.JeDanovy ?? false;
        TxtDanovyDopad.Text = jeDanovy
            ? "Daňový pohyb (vstupuje do základu daně)"
            : "Nedaňový pohyb (neovlivňuje základ daně)";
        TxtDanovyDopad.Foreground = jeDanovy ? Brushes.ForestGreen : Brushes.SteelBlue;

        TxtSloupecDeniku.Text = predkontace?.SloupecDeniku
            ?? denikZaznam?.SloupecDeniku
            ?? "Neuveden";

        // Any matched invoice overrides the journal's own state text; the record number is
        // prefixed only when a record exists, e.g. record 15 with no invoice shows "Záznam č. 15 –
        // " plus its state.
        var stavZauctovani = bankovniDoklad.VydanaFakturaId is not null || bankovniDoklad.PrijataFakturaId is not null
            ? "Spárováno s fakturou"
            : denikZaznam?.StavZauctovani ?? "Bez záznamu v peněžním deníku";
        TxtStavDeniku.Text = denikZaznam == null
            ? stavZauctovani
            : $"Záznam č. {denikZaznam.Id} – {stavZauctovani}";

        // The no-invoice panel is filled even when an invoice exists; only NacistFakturu decides
        // which panel is visible.
        TxtTypZauctovani.Text = predkontace == null
            ? "Vlastní zaúčtování bez faktury"
            : predkontace.Zkratka + " – " + predkontace.Nazev;
        TxtProtiucetDetail.Text = bankovniDoklad.Protiucet ?? "—";
        TxtNazevProtiuctuDetail.Text = bankovniDoklad.NazevProtiuctu ?? "—";
        TxtKonstantniSymbol.Text = bankovniDoklad.KonstantniSymbol ?? "—";
        TxtSpecifickySymbol.Text = bankovniDoklad.SpecifickySymbol ?? "—";
        TxtVariabilniSymbolDetail.Text = bankovniDoklad.VariabilniSymbol ?? "—";
        TxtZpravaDetail.Text = bankovniDoklad.ZpravaProPrijemce ?? "—";
    }

    private void NacistFakturu(BankovniDoklad bankovniDoklad)
    {
        var maFakturu = bankovniDoklad.VydanaFakturaId is not null
            || bankovniDoklad.PrijataFakturaId is not null;
        GrpFaktura.Visibility = maFakturu ? Visibility.Visible : Visibility.Collapsed;
        GrpBezFaktury.Visibility = maFakturu ? Visibility.Collapsed : Visibility.Visible;
        // The take-over button is shown only when an invoice exists, which is the only case where
        // a suggestion can be built.
        BtnPrevzitPopis.Visibility = maFakturu ? Visibility.Visible : Visibility.Collapsed;
        if (!maFakturu) return;

        using var databaze = new UcetniDatabaze();
        // The issued invoice is checked first, so if both ids are set the received one is ignored;
        // Include loads the items in the same query.
        if (bankovniDoklad.VydanaFakturaId is int vydanaId)
        {
            var faktura = databaze.VydaneFaktury
                .Include(f => f.Polozky)
                .SingleOrDefault(f => f.Id == vydanaId)
                ?? throw new InvalidOperationException("Spárovaná vydaná faktura již v databázi neexistuje.");

            TxtTypFaktury.Text = "Vydaná faktura – " + faktura.TypDokladuPopis;
            TxtCisloFaktury.Text = faktura.CisloDokladu;
            TxtPartner.Text = faktura.OdberatelNazev;
            TxtDatumVystaveni.Text = faktura.DatumVystaveni.ToString("dd.MM.yyyy");
            TxtDatumSplatnosti.Text = faktura.DatumSplatnosti.ToString("dd.MM.yyyy");
            TxtCelkem.Text = $"{faktura.CelkemSDph:N2} Kč";
            // Issued invoices have no evidence number, so that row is collapsed; the received
            // branch leaves it at its XAML default of visible.
            StackEvidencniCislo.Visibility = Visibility.Collapsed;
            // The first item by Poradi supplies the goods description for the suggestion; with no
            // items it is null.
            var prvniPolozka = faktura.Polozky.OrderBy(p => p.Poradi).Select(p => p.Popis).FirstOrDefault();
            _navrhPoznamkyZFaktury = SestavitNavrhPoznamky(faktura.CisloDokladu, faktura.OdberatelNazev, prvniPolozka, faktura.Poznamka);
            DgPolozky.ItemsSource = faktura.Polozky.OrderBy(p => p.Poradi).Select(p => new PoložkaFakturyZobrazeni
            {
                Popis = p.Popis, Mnozstvi = p.Mnozstvi, Jednotka = p.Jednotka,
                CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph, SazbaDph = p.SazbaDph, CelkemSDph = p.CelkemSDph
            }).ToList();
            TxtPoznamkaFaktury.Text = faktura.Poznamka ?? string.Empty;
            return;
        }

        if (bankovniDoklad.PrijataFakturaId is int prijataId)
        {
            var faktura = databaze.PrijateFaktury
                .Include(f => f.Polozky)
                .SingleOrDefault(f => f.Id == prijataId)
                ?? throw new InvalidOperationException("Spárovaná přijatá faktura již v databázi neexistuje.");

            TxtTypFaktury.Text = "Přijatá faktura";
            TxtCisloFaktury.Text = faktura.CisloDokladu;
            TxtPartner.Text = faktura.DodavatelNazev;
            TxtDatumVystaveni.Text = faktura.DatumVystaveni.ToString("dd.MM.yyyy");
            TxtDatumSplatnosti.Text = faktura.DatumSplatnosti.ToString("dd.MM.yyyy");
            TxtCelkem.Text = $"{faktura.CelkemSDph:N2} Kč";
            TxtEvidencniCislo.Text = faktura.EvidencniCisloDokladu;
            var prvniPolozka = faktura.Polozky.OrderBy(p => p.Poradi).Select(p => p.Popis).FirstOrDefault();
            // A received invoice falls back to its Popis when the note is null, both here and in
            // the displayed note.
            _navrhPoznamkyZFaktury = SestavitNavrhPoznamky(faktura.CisloDokladu, faktura.DodavatelNazev, prvniPolozka, faktura.Poznamka ?? faktura.Popis);
            DgPolozky.ItemsSource = faktura.Polozky.OrderBy(p => p.Poradi).Select(p => new PoložkaFakturyZobrazeni
            {
                Popis = p.Popis, Mnozstvi = p.Mnozstvi, Jednotka = p.Jednotka,
                CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph, SazbaDph = p.SazbaDph, CelkemSDph = p.CelkemSDph
            }).ToList();
            TxtPoznamkaFaktury.Text = faktura.Poznamka ?? faktura.Popis ?? string.Empty;
            return;
        }

        throw new InvalidOperationException("Bankovní doklad není spárován s fakturou.");
    }
    /// <summary>
    /// Builds "number – partner – description", skipping blank parts; the description is the first
    /// item's text, or the invoice note when that is blank, e.g. number "FV1", partner "Alfa",
    /// blank item and null note give "FV1 – Alfa".
    /// </summary>
    private static string SestavitNavrhPoznamky(string cislo, string partner, string? popisPolozky, string? poznamka)
    {
        var popisPlneni = string.IsNullOrWhiteSpace(popisPolozky) ? poznamka ?? "" : popisPolozky;
        return string.Join(" – ", new[] { cislo, partner, popisPlneni }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    private void BtnPrevzitPopis_Click(object sender, RoutedEventArgs e)
    {
        // An empty suggestion leaves the user's current text untouched.
        if (!string.IsNullOrWhiteSpace(_navrhPoznamkyZFaktury))
            TxtPoznamka.Text = _navrhPoznamkyZFaktury;
    }

    private void BtnUlozitPoznamku_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var databaze = new UcetniDatabaze();
            // The window holds only the id, so the transaction is found again in a new context
            // that can track and save it.
            var bankovniDoklad = databaze.BankovniDoklady.Find(_bankovniDokladId)
                ?? throw new InvalidOperationException("Bankovní doklad již neexistuje.");
            // Blank input is stored as null; otherwise it is stored trimmed.
            var zprava = string.IsNullOrWhiteSpace(TxtPoznamka.Text) ? null : TxtPoznamka.Text.Trim();
            bankovniDoklad.ZpravaProPrijemce = zprava;
            var denikZaznam = databaze.PenezniDenikZaznamy.SingleOrDefault(z => z.BankovniDokladId == _bankovniDokladId);
            if (denikZaznam != null)
                denikZaznam.Popis = zprava ?? bankovniDoklad.NazevProtiuctu ?? bankovniDoklad.CisloDokladu;
            // Both entities are written by one SaveChanges call, which EF Core commits in a single
            // transaction.
            databaze.SaveChanges();
            BylaUlozenaPoznamka = true;
            MessageBox.Show(this, "Poznámka bankovního pohybu byla uložena.", "Uloženo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // When Zpracovat returns true the exception counts as handled, and the generic error
            // box is skipped.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                return;
            MessageBox.Show(this, "Poznámku se nepodařilo uložit:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
