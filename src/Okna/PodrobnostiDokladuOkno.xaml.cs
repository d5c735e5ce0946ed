/*
 * Builds the window's whole layout in code and fills it once, inside the constructor, from a
 * database context that is either passed in or created and disposed there. The constructor picks
 * one loader by document kind. Each loader reads its record without change tracking and throws if
 * the record is missing. It then fills the header through Souhrn, adds an items tab and a
 * linked-documents tab, and writes the footer note. Double-clicking a linked row opens a nested
 * modal window, either this class again or the bank-document window, each reading through a fresh
 * context of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Okna;

/// <summary>
/// Every loader runs during construction, so an exception from a missing record propagates out of
/// the constructor and no window is created.
/// </summary>
public sealed class PodrobnostiDokladuOkno : Window
{
    /// <summary>
    /// Header area; Souhrn adds exactly three text blocks to it per loaded document.
    /// </summary>
    private readonly StackPanel _hlavicka = new();
    /// <summary>
    /// Tabs are added in call order: items first where the document has any, links last.
    /// </summary>
    private readonly TabControl _zalozky = new();
    /// <summary>
    /// Footer note; either Info or the loader sets it, and PrijataFaktura appends to it afterwards.
    /// </summary>
    private readonly TextBlock _info = new()
    {
        Margin = new Thickness(0, 8, 0, 0),
        Foreground = Brushes.SlateGray,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Used by the double-click handler, so each nested window opens and disposes its own database
    /// context.
    /// </summary>
    public PodrobnostiDokladuOkno(DruhPodrobnosti druh, int id) : this(druh, id, null) { }
    /// <summary>
    /// A passed-in context stays owned by the caller and is not disposed here. An unknown kind
    /// matches no case, leaving the header and tabs empty.
    /// </summary>
    internal PodrobnostiDokladuOkno(DruhPodrobnosti druh, int id, UcetniDatabaze? databaze)
    {
        Title = "Podrobnosti dokladu"; Width = 1000; Height = 650; MinWidth = 650; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        // DockPanel docks children in the order they are added. The button goes in before _info,
        // so the button sits at the very bottom with the note above it. _zalozky is added last and
        // fills the remaining space.
        DockPanel.SetDock(_hlavicka, Dock.Top); root.Children.Add(_hlavicka);
        // There is no Click handler; closing relies on IsCancel, which makes Esc or a click cancel
        // a window shown as a dialog.
        var zavritBtn = new Button { Content = "Zavřít", Width = 100, Padding = new Thickness(8, 5, 8, 5), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), IsCancel = true };
        DockPanel.SetDock(zavritBtn, Dock.Bottom); root.Children.Add(zavritBtn);
        DockPanel.SetDock(_info, Dock.Bottom); root.Children.Add(_info);
        root.Children.Add(_zalozky);
        Content = root;

        // The context is disposed when the constructor returns. Every query must therefore be
        // fully materialized before then, which SingleOrDefault, ToList and the Include of items
        // ensure.
        using var own = databaze == null ? new UcetniDatabaze() : null;
        var db = databaze ?? own!;
        switch (druh)
        {
            case DruhPodrobnosti.VydanaFaktura: VydanaFaktura(db, id); break;
            case DruhPodrobnosti.PrijataFaktura: PrijataFaktura(db, id); break;
            case DruhPodrobnosti.PrijataObjednavka: PrijataObjednavka(db, id); break;
            case DruhPodrobnosti.VydanaObjednavka: VydanaObjednavka(db, id); break;
            case DruhPodrobnosti.PokladniDoklad: PokladniDoklad(db, id); break;
        }
    }

    private void VydanaFaktura(UcetniDatabaze db, int id)
    {
        // Templates are filtered out, so a template's id throws the same "no longer exists" error
        // as a deleted invoice.
        var f = db.VydaneFaktury.AsNoTracking().Include(x => x.Polozky).SingleOrDefault(x => x.Id == id && !x.JeVzor)
            ?? throw new InvalidOperationException("Faktura již neexistuje.");
        Souhrn($"Vydaná faktura {f.CisloDokladu} – {f.OdberatelNazev}",
            $"Vystaveno: {f.DatumVystaveni:dd.MM.yyyy}   Splatnost: {f.DatumSplatnosti:dd.MM.yyyy}   VS: {f.VariabilniSymbol}   Úhrada: {f.FormaUhrady}",
            $"Celkem: {f.CelkemSDph:N2} Kč   Uhrazeno: {f.UhrazenoCelkem:N2} Kč   Zbývá: {f.ZbyvaUhradit:N2} Kč   Stav: {f.StavUhradyPopis}");
        ZobrazPolozky(f.Polozky.OrderBy(p => p.Poradi).Select(p => new Polozka(p.Popis, p.Mnozstvi, p.Jednotka, p.CenaZaJednotkuBezDph, p.CelkemSDph)));
        // Only bank documents pointing at this invoice through the foreign key are listed here,
        // oldest payment first.
        var transakce = db.BankovniDoklady.AsNoTracking().Where(b => b.VydanaFakturaId == id).OrderBy(b => b.DatumUhrady).ToList();
        // Protistrana joins the non-blank parts of counter-account and account name with " / ".
        // With only a name it is just the name; with both blank it is an empty string.
        var vazby = new List<Vazba>(transakce.Select(b => new Vazba("Bankovní doklad", b.CisloDokladu, b.DatumUhrady, b.Smer, b.Castka, "Přímá vazba", b.Id, null, b.VariabilniSymbol,
            string.Join(" / ", new[] { b.Protiucet, b.NazevProtiuctu }.Where(s => !string.IsNullOrWhiteSpace(s))))));
        // The foreign key wins over the order number. A key that points at a deleted order yields
        // a placeholder row with no Detail, and double-clicking it does nothing.
        if (f.PrijataObjednavkaId is { } oid)
        {
            var o = db.PrijateObjednavky.AsNoTracking().SingleOrDefault(x => x.Id == oid);
            vazby.Add(o == null ? new Vazba("Přijatá objednávka", $"ID {oid} – nenalezena", null, "", 0, "Chybějící vazba", oid, null) :
                new Vazba("Přijatá objednávka", o.CisloDokladu, o.DatumVystaveni, o.Stav, o.CelkemSDph, "Přímá vazba", o.Id, DruhPodrobnosti.PrijataObjednavka));
        }
        else if (!string.IsNullOrWhiteSpace(f.CisloObjednavky))
        {
            // Fallback matching by number may return several orders or none. They are flagged for
            // checking because a shared number proves no link.
            vazby.AddRange(db.PrijateObjednavky.AsNoTracking().Where(o => o.CisloDokladu == f.CisloObjednavky).ToList().Select(o =>
                new Vazba("Přijatá objednávka", o.CisloDokladu, o.DatumVystaveni, o.Stav, o.CelkemSDph, "Shoda čísla – prověřit", o.Id, DruhPodrobnosti.PrijataObjednavka)));
        }
        ZobrazVazby(vazby);
        // Only incoming bank rows count. For example, recorded 1 000 against linked receipts of
        // 600 makes Info append the mismatch sentence.
        Info(f.UhrazenoCelkem, transakce.Where(p => p.Smer == "Příjem").Sum(p => p.Castka));
    }

    private void PrijataFaktura(UcetniDatabaze db, int id)
    {
        var f = db.PrijateFaktury.AsNoTracking().Include(x => x.Polozky).SingleOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("Faktura již neexistuje.");
        Souhrn($"Přijatá faktura {f.CisloDokladu} – {f.DodavatelNazev}",
            $"Číslo dodavatele: {f.EvidencniCisloDokladu}   Vystaveno: {f.DatumVystaveni:dd.MM.yyyy}   Splatnost: {f.DatumSplatnosti:dd.MM.yyyy}   VS: {f.VariabilniSymbol}   Úhrada: {f.FormaUhrady}",
            $"Celkem: {f.CelkemSDph:N2} Kč   Uhrazeno: {f.UhrazenoCelkem:N2} Kč   Zbývá: {f.ZbyvaUhradit:N2} Kč   Stav: {f.StavUhradyPopis}");
        ZobrazPolozky(f.Polozky.OrderBy(p => p.Poradi).Select(p => new Polozka(p.Popis, p.Mnozstvi, p.Jednotka, p.CenaZaJednotkuBezDph, p.CelkemSDph)));
        // Received invoices can be paid both by bank and in cash, so both sources are queried.
        var bd = db.BankovniDoklady.AsNoTracking().Where(b => b.PrijataFakturaId == id).ToList();
        var pd = db.PokladniDoklady.AsNoTracking().Where(p => p.PrijataFakturaId == id).ToList();
        // Payments are merged and sorted by date; order rows are appended after the sort, so they
        // always follow the payments.
        var vazby = bd.Select(b => new Vazba("Bankovní doklad", b.CisloDokladu, b.DatumUhrady, b.Smer, b.Castka, "Přímá vazba", b.Id, null, b.VariabilniSymbol,
            string.Join(" / ", new[] { b.Protiucet, b.NazevProtiuctu }.Where(s => !string.IsNullOrWhiteSpace(s)))))
            .Concat(pd.Select(p => new Vazba("Pokladní doklad", p.CisloDokladu, p.DatumUhrady, p.Smer, p.Castka, "Přímá vazba", p.Id, null, p.VariabilniSymbol, p.JmenoOsoby)))
            .OrderBy(x => x.Datum).ToList();
        if (f.VydanaObjednavkaId is { } oid)
        {
            var o = db.VydaneObjednavky.AsNoTracking().SingleOrDefault(x => x.Id == oid);
            vazby.Add(o == null ? new Vazba("Vydaná objednávka", $"ID {oid} – nenalezena", null, "", 0, "Chybějící vazba", oid, null) :
                new Vazba("Vydaná objednávka", o.CisloDokladu, o.DatumVystaveni, o.Stav, o.CelkemSDph, "Přímá vazba", o.Id, DruhPodrobnosti.VydanaObjednavka));
        }
        else if (!string.IsNullOrWhiteSpace(f.CisloObjednavky))
        {
            vazby.AddRange(db.VydaneObjednavky.AsNoTracking().Where(o => o.CisloDokladu == f.CisloObjednavky).ToList().Select(o =>
                new Vazba("Vydaná objednávka", o.CisloDokladu, o.DatumVystaveni, o.Stav, o.CelkemSDph, "Shoda čísla – prověřit", o.Id, DruhPodrobnosti.VydanaObjednavka)));
        }
        ZobrazVazby(vazby);
        // Outgoing payments are summed per source, each filtered by the direction string that
        // source uses: "Výdaj" for bank rows and "Výdej" for cash rows.
        Info(f.UhrazenoCelkem, bd.Where(b => b.Smer == "Výdaj").Sum(b => b.Castka) + pd.Where(p => p.Smer == "Výdej").Sum(p => p.Castka));
        // Appended after Info has set the text, so this sentence always comes last. The number is
        // shown as printed on the invoice, not looked up.
        if (!string.IsNullOrWhiteSpace(f.CisloUhradovehoDokladu))
            _info.Text += " Číslo úhradového dokladu uvedené na faktuře: " + f.CisloUhradovehoDokladu + " (bez ověření přímé vazby).";
    }

    private void PrijataObjednavka(UcetniDatabaze db, int id)
    {
        var o = db.PrijateObjednavky.AsNoTracking().Include(x => x.Polozky).SingleOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("Objednávka již neexistuje.");
        Souhrn($"Přijatá objednávka {o.CisloDokladu} – {o.OdberatelNazev}",
            $"Objednávka zákazníka: {o.CisloObjednavkyZakaznika}   Vystaveno: {o.DatumVystaveni:dd.MM.yyyy}   VS: {o.VariabilniSymbol}",
            $"Celkem: {o.CelkemSDph:N2} Kč   Stav: {o.Stav}");
        ZobrazPolozky(o.Polozky.OrderBy(p => p.Poradi).Select(p => new Polozka(p.Popis, p.Mnozstvi, p.Jednotka, p.CenaZaJednotkuBezDph, p.CelkemSDph)));
        // Without this guard an order with a blank number would match every unlinked invoice whose
        // order number is equally blank.
        var maCislo = !string.IsNullOrWhiteSpace(o.CisloDokladu);
        // Number matching considers only invoices without a foreign key, so an invoice linked
        // directly to some other order is never pulled in.
        var faktury = db.VydaneFaktury.AsNoTracking().Where(f => !f.JeVzor && (f.PrijataObjednavkaId == id || (maCislo && f.PrijataObjednavkaId == null && f.CisloObjednavky == o.CisloDokladu))).ToList();
        // The link label is chosen per row: the foreign key equal to this id gives "Přímá vazba",
        // otherwise the row came from a number match.
        ZobrazVazby(faktury.Select(f => new Vazba("Vydaná faktura", f.CisloDokladu, f.DatumVystaveni, f.StavUhradyPopis, f.CelkemSDph,
            f.PrijataObjednavkaId == id ? "Přímá vazba" : "Shoda čísla – prověřit", f.Id, DruhPodrobnosti.VydanaFaktura)));
        _info.Text = "Dvojklikem otevřete podrobnosti navázané faktury včetně jejích úhrad. Shoda čísla sama o sobě neprokazuje vazbu.";
    }

    private void VydanaObjednavka(UcetniDatabaze db, int id)
    {
        var o = db.VydaneObjednavky.AsNoTracking().Include(x => x.Polozky).SingleOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("Objednávka již neexistuje.");
        Souhrn($"Vydaná objednávka {o.CisloDokladu} – {o.DodavatelNazev}",
            $"Vystaveno: {o.DatumVystaveni:dd.MM.yyyy}   VS: {o.VariabilniSymbol}", $"Celkem: {o.CelkemSDph:N2} Kč   Stav: {o.Stav}");
        ZobrazPolozky(o.Polozky.OrderBy(p => p.Poradi).Select(p => new Polozka(p.Popis, p.Mnozstvi, p.Jednotka, p.CenaZaJednotkuBezDph, p.CelkemSDph)));
        var maCislo = !string.IsNullOrWhiteSpace(o.CisloDokladu);
        // Mirrors PrijataObjednavka for the supplier side, with the same blank-number guard and
        // foreign-key precedence.
        var faktury = db.PrijateFaktury.AsNoTracking().Where(f => f.VydanaObjednavkaId == id || (maCislo && f.VydanaObjednavkaId == null && f.CisloObjednavky == o.CisloDokladu)).ToList();
        ZobrazVazby(faktury.Select(f => new Vazba("Přijatá faktura", f.CisloDokladu, f.DatumVystaveni, f.StavUhradyPopis, f.CelkemSDph,
            f.VydanaObjednavkaId == id ? "Přímá vazba" : "Shoda čísla – prověřit", f.Id, DruhPodrobnosti.PrijataFaktura)));
        _info.Text = "Dvojklikem otevřete podrobnosti navázané faktury včetně jejích úhrad. Shoda čísla sama o sobě neprokazuje vazbu.";
    }

    private void PokladniDoklad(UcetniDatabaze db, int id)
    {
        // Cash documents have no item lines, so only the links tab is created.
        var p = db.PokladniDoklady.AsNoTracking().SingleOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("Pokladní doklad již neexistuje.");
        Souhrn($"Pokladní doklad {p.CisloDokladu} – {p.JmenoOsoby}", $"Datum: {p.DatumUhrady:dd.MM.yyyy}   VS: {p.VariabilniSymbol}   Popis: {p.Popis}", $"{p.Smer}: {p.Castka:N2} Kč");
        var vazby = new List<Vazba>();
        // At most one linked row can exist, the invoice this receipt pays. A dangling key shows a
        // placeholder row that cannot be opened.
        if (p.PrijataFakturaId is { } fid)
        {
            var f = db.PrijateFaktury.AsNoTracking().SingleOrDefault(x => x.Id == fid);
            vazby.Add(f == null ? new Vazba("Přijatá faktura", $"ID {fid} – nenalezena", null, "", 0, "Chybějící vazba", fid, null) :
                new Vazba("Přijatá faktura", f.CisloDokladu, f.DatumVystaveni, f.StavUhradyPopis, f.CelkemSDph, "Přímá vazba", f.Id, DruhPodrobnosti.PrijataFaktura));
        }
        ZobrazVazby(vazby);
        _info.Text = "Dvojklikem otevřete navázanou fakturu včetně všech přímo připojených úhrad.";
    }

    /// <summary>
    /// Called exactly once per loader; a second call would stack another header beneath the first.
    /// </summary>
    private void Souhrn(string nadpis, string udaje, string castky)
    {
        _hlavicka.Children.Add(new TextBlock { Text = nadpis, FontWeight = FontWeights.Bold, FontSize = 17, TextWrapping = TextWrapping.Wrap });
        _hlavicka.Children.Add(new TextBlock { Text = udaje, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        _hlavicka.Children.Add(new TextBlock { Text = castky, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 12), TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Column binding paths must match the property names of Polozka.
    /// </summary>
    private void ZobrazPolozky(IEnumerable<Polozka> polozky)
    {
        var grid = Vytvor();
        Sloupec(grid, "Popis", "Popis", "*"); Sloupec(grid, "Množství", "Mnozstvi", "100", "N2"); Sloupec(grid, "MJ", "Jednotka", "70");
        Sloupec(grid, "Cena za MJ bez DPH", "CenaZaJednotkuBezDph", "140", "N2"); Sloupec(grid, "Celkem Kč", "CelkemSDph", "120", "N2");
        // ToList runs the projection once, over the item collection already loaded by Include.
        grid.ItemsSource = polozky.ToList();
        _zalozky.Items.Add(new TabItem { Header = "Položky", Content = grid });
    }

    private void ZobrazVazby(IEnumerable<Vazba> vazby)
    {
        var grid = Vytvor();
        Sloupec(grid, "Typ", "Typ", "140"); Sloupec(grid, "Doklad", "Cislo", "130");
        Sloupec(grid, "Datum", "Datum", "100", "dd.MM.yyyy"); Sloupec(grid, "Stav / směr", "Stav", "130");
        Sloupec(grid, "Částka Kč", "Castka", "110", "N2"); Sloupec(grid, "VS", "VariabilniSymbol", "100");
        Sloupec(grid, "Protiúčet / osoba", "Protistrana", "150"); Sloupec(grid, "Vazba", "DruhVazby", "170");
        // Column paths must match Vazba's property names. Rows without VariabilniSymbol or
        // Protistrana simply show blank cells.
        grid.ItemsSource = vazby.ToList();
        grid.MouseDoubleClick += (_, e) =>
        {
            // Maps the clicked element to its row. Clicks on headers, scrollbars or empty space
            // find no DataGridRow and are ignored.
            if (ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) is not DataGridRow { Item: Vazba v }) return;
            try
            {
                // Detail takes precedence over Typ. Cash documents carry no Detail and are
                // recognized by their type text instead, and unknown rows fall through silently.
                if (v.Detail is { } d) new PodrobnostiDokladuOkno(d, v.Id) { Owner = this }.ShowDialog();
                else if (v.Typ == "Pokladní doklad") new PodrobnostiDokladuOkno(DruhPodrobnosti.PokladniDoklad, v.Id) { Owner = this }.ShowDialog();
                else if (v.Typ == "Bankovní doklad")
                {
                    // The context lives until the end of this block, so it is disposed only after
                    // the modal dialog closes.
                    using var db = new UcetniDatabaze();
                    new DetailSparovanehoDokladuOkno(db.BankovniDoklady.AsNoTracking().SingleOrDefault(b => b.Id == v.Id) ?? throw new InvalidOperationException("Bankovní doklad již neexistuje.")) { Owner = this }.ShowDialog();
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "Podrobnosti se nepodařilo načíst:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
        _zalozky.Items.Add(new TabItem { Header = "Navázané doklady a úhrady", Content = grid });
        // Selects the links tab on open; for a cash document it is the only tab.
        _zalozky.SelectedIndex = _zalozky.Items.Count - 1;
    }

    /// <summary>
    /// Compares the invoice's recorded paid total with the sum of directly linked payments. Any
    /// difference, in either direction, adds the warning sentence.
    /// </summary>
    private void Info(decimal evidovano, decimal navazano)
    {
        _info.Text = $"Součet přímo navázaných úhrad: {navazano:N2} Kč. Dvojklikem otevřete fakturu, objednávku nebo platební doklad. Shoda čísla objednávky sama o sobě neprokazuje vazbu.";
        if (evidovano != navazano) _info.Text += " Evidovaná úhrada se liší; může zahrnovat importované nebo jinak nedoložené úhrady.";
    }

    /// <summary>
    /// Read-only grid with explicit columns only, so Polozka and Vazba properties missing from the
    /// Sloupec calls are not shown.
    /// </summary>
    private static DataGrid Vytvor() => new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, AlternatingRowBackground = Brushes.AliceBlue, SelectionUnit = DataGridSelectionUnit.FullRow };
    /// <summary>
    /// The width string goes through DataGridLengthConverter: "*" takes the remaining space and
    /// "100" is 100 pixels. A format such as "N2" becomes the binding string "{0:N2}".
    /// </summary>
    private static void Sloupec(DataGrid grid, string header, string cesta, string sirka, string? format = null)
        => grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(cesta) { StringFormat = format == null ? null : "{0:" + format + "}" }, Width = (DataGridLength)new DataGridLengthConverter().ConvertFromInvariantString(sirka)! });
    private sealed record Polozka(string Popis, decimal Mnozstvi, string Jednotka, decimal CenaZaJednotkuBezDph, decimal CelkemSDph);
    /// <summary>
    /// Detail picks which kind of window opens on double-click; null means it is chosen by Typ or
    /// nothing opens.
    /// </summary>
    private sealed record Vazba(string Typ, string Cislo, System.DateTime? Datum, string Stav, decimal Castka, string DruhVazby, int Id, DruhPodrobnosti? Detail, string? VariabilniSymbol = null, string? Protistrana = null);
}
