/*
 * Builds one editable row per supplied invoice line and pre-matches each row to an active stock
 * card, first by its stored link, then by code or barcode, then by name. The grid binds to these
 * rows, and its card column reads MoznostiKaret through the window's DataContext. On confirm, the
 * checked rows become SkladSluzba.PolozkaKNaskladneni records, which are passed to
 * SkladSluzba.NaskladnitPolozky on a fresh database context. The returned receipt is exposed
 * through VytvorenaPrijemka, and its items are copied back onto the source invoice lines by
 * position. DialogResult is set to true only after the receipt is created.
 */
namespace Účetní.Okna;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

/// <summary>
/// Dialog pro ruční naskladnění položek z přijaté faktury.
/// </summary>
public partial class NaskladnitZFakturyOkno : Window
{
    /// <summary>
    /// A combo option for the card column; Id 0 is the "create a new card automatically" choice,
    /// which the click handler sends on as a null card id.
    /// </summary>
    public sealed record MoznostKarty(int Id, string Popis);

    private readonly DateTime _datum;
    private readonly int? _kontaktId;
    private readonly string _dodavatelNazev;
    private readonly string _cisloFaktury;
    private readonly int? _prijataFakturaId;
    /// <summary>
    /// Row order matters, because the click handler pairs the checked rows with receipt items by
    /// index.
    /// </summary>
    private readonly ObservableCollection<RadekNaskladneni> _radky = new();

    /// <summary>
    /// Stays null until a successful click, so callers should read it only after the dialog returns
    /// true.
    /// </summary>
    public SkladovyDoklad? VytvorenaPrijemka { get; private set; }

    /// <summary>Karty, do kterých lze libovolnou položku dohledat a spojit.</summary>
    public List<MoznostKarty> MoznostiKaret { get; } = new();

    public NaskladnitZFakturyOkno(DateTime datum,
                                  int? kontaktId,
                                  string dodavatelNazev,
                                  string cisloFaktury,
                                  IEnumerable<PolozkaPrijateFaktury> polozky,
                                  bool jePlatceDph,
                                  int? prijataFakturaId = null,
                                  bool jednaPolozka = false)
    {
        InitializeComponent();
        _datum = datum;
        _kontaktId = kontaktId;
        _dodavatelNazev = dodavatelNazev;
        _cisloFaktury = cisloFaktury;
        _prijataFakturaId = prijataFakturaId;
        if (jednaPolozka)
            Title = "Naskladnit položku z přijaté faktury";

        // The context is disposed when the constructor ends; cards are loaded without tracking and
        // are used only for matching and display.
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);

        List<SkladovaPolozka> karty = db.SkladovePolozky
            .AsNoTracking()
            .Where(k => k.Aktivni)
            .OrderBy(k => k.Nazev)
            .ToList();

        // The Id 0 entry comes first, so a row whose SkladovaPolozkaId is 0 shows and selects it.
        MoznostiKaret.Add(new MoznostKarty(0, "➕ Založit novou skladovou kartu automaticky"));
        foreach (var k in karty)
            MoznostiKaret.Add(new MoznostKarty(k.Id, $"{k.Kod} – {k.Nazev} (skladem {k.MnozstviSkladem:N2} {k.Jednotka})"));

        SloupecCena.Header = jePlatceDph
            ? "Nákupní cena/MJ bez DPH"
            : "Nákupní cena/MJ s DPH";
        TxtHlavicka.Text = $"Příjemka z přijaté faktury {(string.IsNullOrWhiteSpace(cisloFaktury) ? "(neuložená)" : cisloFaktury)} | Dodavatel: {(string.IsNullOrWhiteSpace(dodavatelNazev) ? "—" : dodavatelNazev)} | Datum: {datum:dd.MM.yyyy}";

        foreach (PolozkaPrijateFaktury polozka in polozky)
        {
            string vyrazKey = polozka.Popis?.Trim() ?? string.Empty;
            // A stored link counts only when it is above zero and points to one of the loaded
            // active cards; otherwise the trimmed description is compared case-insensitively with
            // code or barcode, and only after that with the name.
            SkladovaPolozka? shoda = polozka.SkladovaPolozkaId is > 0 and var vazbaId
                ? karty.FirstOrDefault(k => k.Id == vazbaId)
                : null;
            shoda ??= karty.FirstOrDefault(k =>
                string.Equals(k.Kod?.Trim(), vyrazKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(k.CarovyKod?.Trim(), vyrazKey, StringComparison.OrdinalIgnoreCase))
                ?? karty.FirstOrDefault(k => string.Equals(k.Nazev?.Trim(), vyrazKey, StringComparison.OrdinalIgnoreCase));
            // A VAT payer uses the net unit price; otherwise the gross total is divided by
            // quantity and rounded to 2 places away from zero (100 over 3 gives 33.33), and a
            // quantity of 0 or less keeps the whole total.
            decimal cenaMj = jePlatceDph
                ? polozka.CenaZaJednotkuBezDph
                : polozka.Mnozstvi > 0m
                    ? Math.Round(polozka.CelkemSDph / polozka.Mnozstvi, 2, MidpointRounding.AwayFromZero)
                    : polozka.CelkemSDph;
            // Lines already stocked start unchecked, a quantity of 0 or less becomes 1, and a
            // blank unit becomes "ks". PuvodniShodaId keeps the automatic match so the click
            // handler can tell when the user switched a row to a new card.
            _radky.Add(new RadekNaskladneni
            {
                Vybrat = !polozka.JeNaskladneno,
                JeJizNaskladneno = polozka.JeNaskladneno,
                Nazev = polozka.Popis ?? string.Empty,
                SkladovaPolozkaId = shoda?.Id ?? 0,
                PuvodniShodaId = shoda?.Id ?? 0,
                Mnozstvi = polozka.Mnozstvi > 0m ? polozka.Mnozstvi : 1m,
                Jednotka = string.IsNullOrWhiteSpace(polozka.Jednotka) ? "ks" : polozka.Jednotka,
                Cena = cenaMj,
                SazbaDph = jePlatceDph ? polozka.SazbaDph : 0,
                ZdrojovaPolozka = polozka
            });
        }

        // The combo column's ItemsSource binding resolves MoznostiKaret through this DataContext.
        DataContext = this;
        GridNaskladneni.ItemsSource = _radky;
    }

    private void BtnNaskladnit_Click(object sender, RoutedEventArgs e)
    {
        var vybrane = _radky.Where(r => r.Vybrat).ToList();
        if (vybrane.Count == 0)
        {
            MessageBox.Show(this, "Zaškrtněte alespoň jednu dosud nenaskladněnou položku.", "Naskladnění",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any answer other than Yes aborts without creating a receipt.
        if (vybrane.Any(r => r.JeJizNaskladneno) &&
            MessageBox.Show(this,
                "Některé zaškrtnuté položky jsou již označeny jako naskladněné. Opravdu je chcete naskladnit znovu?",
                "Opakované naskladnění", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            // A card id of 0 becomes null, which requests a new card. The source line id is passed
            // only when above 0. The last flag is true when a row had an automatic match but the
            // user chose "new card" instead.
            var polozkyProNaskladneni = vybrane.Select(r => new SkladSluzba.PolozkaKNaskladneni(
                r.SkladovaPolozkaId > 0 ? r.SkladovaPolozkaId : null,
                string.Empty,
                r.Nazev,
                r.Jednotka,
                r.Mnozstvi,
                r.Cena,
                r.SazbaDph,
                r.ZdrojovaPolozka?.Id > 0 ? r.ZdrojovaPolozka.Id : null,
                r.SkladovaPolozkaId == 0 && r.PuvodniShodaId > 0)).ToList();

            // The note text includes the invoice number only when one is present.
            VytvorenaPrijemka = SkladSluzba.NaskladnitPolozky(
                db,
                _datum,
                _kontaktId,
                _dodavatelNazev,
                _cisloFaktury,
                string.IsNullOrWhiteSpace(_cisloFaktury) ? "Naskladněno z přijaté faktury" : "Naskladněno z přijaté faktury " + _cisloFaktury,
                polozkyProNaskladneni,
                _prijataFakturaId);

            // Assumes receipt items come back in the order of the input; the loop stops at the
            // shorter list and updates only the in-memory invoice lines, without saving them here.
            for (int i = 0; i < vybrane.Count && i < VytvorenaPrijemka.Polozky.Count; i++)
            {
                var polozka = vybrane[i].ZdrojovaPolozka;
                if (polozka is null) continue;
                polozka.SkladovaPolozkaId = VytvorenaPrijemka.Polozky[i].SkladovaPolozkaId;
                polozka.PrijemkaDokladId = VytvorenaPrijemka.Id;
            }

            MessageBox.Show(this,
                $"Příjemka {VytvorenaPrijemka.CisloDokladu} byla úspěšně vytvořena ({vybrane.Count} položek naskladněno).",
                "Naskladněno", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // When Zpracovat reports it handled the exception, the generic error box is skipped;
            // on any failure the dialog stays open.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
            MessageBox.Show(this, "Položky se nepodařilo naskladnit:\n" + ex.Message,
                "Naskladnění", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A grid row with plain auto-properties and no change notification; edits in the grid write
    /// into it through the bindings.
    /// </summary>
    public sealed class RadekNaskladneni
    {
        public bool Vybrat { get; set; } = true;
        public bool JeJizNaskladneno { get; init; }
        /// <summary>
        /// Derived from JeJizNaskladneno, so it is fixed once the row is created.
        /// </summary>
        public string StavText => JeJizNaskladneno ? "✓ Naskladněno" : "K naskladnění";
        public string Nazev { get; set; } = string.Empty;
        public int SkladovaPolozkaId { get; set; }
        public int PuvodniShodaId { get; init; }
        public decimal Mnozstvi { get; set; } = 1m;
        public string Jednotka { get; set; } = "ks";
        public decimal Cena { get; set; }
        public int SazbaDph { get; set; }
        public PolozkaPrijateFaktury? ZdrojovaPolozka { get; init; }
    }
}
