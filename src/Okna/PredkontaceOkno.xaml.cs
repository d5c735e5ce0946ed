/*
 * Shows the posting templates from the database in a grid and copies the selected one into an edit
 * form, from which it can be saved, deleted or refilled with defaults. Each action opens its own
 * short-lived UcetniDatabaze context, so the rows bound to the grid are detached copies from the
 * last load, and saving or deleting reads the record again by Id. The _vybranaPredkontace field
 * records which template the form is editing; when it is null, saving inserts a new record. After
 * a save, delete or default refill, the list is reloaded and
 * PredkontaceSluzba.OznamitZmenuPredkontaci is called.
 */
using System.Linq;
using System.Windows;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>
/// Správa číselníku předkontací. Předkontace je zkrácený zápis účetního
/// pravidla: typ pohybu, název, sloupec peněžního deníku,
/// příznak daňové evidence a volitelné pravidlo protiúčtu bankovního importu.
/// </summary>
public partial class PredkontaceOkno : Window
{
    /// <summary>
    /// The template shown in the form, taken from the grid, or null for a new one; only its Id is
    /// relied on when saving.
    /// </summary>
    private Predkontace? _vybranaPredkontace;

    /// <summary>
    /// ID posledního záznamu úspěšně uloženého v tomto dialogu.
    /// </summary>
    public int? PosledniUlozeneId { get; private set; }

    public PredkontaceOkno()
    {
        // Inicializovat and ZajistitVychoziPredkontace run before the first load, so the grid
        // reads what they set up.
        InitializeComponent();

        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat();
            PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        }

        NacistPredkontace();
    }

    /// <summary>
    /// Načte předkontace do tabulky a (nepovinně) vybere konkrétní podle Id.
    /// </summary>
    private void NacistPredkontace(int? vybratId = null)
    {
        using var db = new UcetniDatabaze();

        var seznam = db.Predkontace
            .OrderBy(p => p.TypPohybu)
            .ThenBy(p => p.Zkratka)
            .ToList();

        TabulkaPredkontaci.ItemsSource = seznam;

        // Setting SelectedItem raises SelectionChanged, which fills the form; if the Id is not in
        // the list, the selection becomes null and the handler leaves the form unchanged.
        if (vybratId != null)
        {
            TabulkaPredkontaci.SelectedItem = seznam.FirstOrDefault(p => p.Id == vybratId.Value);
        }
        else if (seznam.Count > 0)
        {
            TabulkaPredkontaci.SelectedIndex = 0;
        }
        else
        {
            PripravitNovou();
        }
    }

    private void TabulkaPredkontaci_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored, so the form and _vybranaPredkontace keep their previous
        // values.
        if (TabulkaPredkontaci.SelectedItem is not Predkontace p) return;
        _vybranaPredkontace = p;

        TxtZkratka.Text = p.Zkratka;
        // Systémovou předkontaci chráníme jako celek: zkratka, klasifikace i viditelnost ve
        // výběru jsou pevnou součástí aplikace. Uživatel může měnit pouze doplňující texty.
        TxtZkratka.IsReadOnly = p.JeSystemovy;
        TxtNazev.Text = p.Nazev;
        CmbTypPohybu.SelectedValue = p.TypPohybu;
        CmbTypPohybu.IsEnabled = !p.JeSystemovy;
        ChkJeDanovy.IsChecked = p.JeDanovy;
        ChkJeDanovy.IsEnabled = !p.JeSystemovy;
        ChkAktivni.IsChecked = p.Aktivni;
        ChkAktivni.IsEnabled = !p.JeSystemovy;
        CmbSloupecDeniku.Text = p.SloupecDeniku;
        TxtPravidloBanka.Text = p.PravidloBanka;
    }

    private void BtnNova_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection first means no row stays highlighted while the form describes a
        // new record.
        TabulkaPredkontaci.SelectedItem = null;
        PripravitNovou();
    }

    /// <summary>
    /// Unlocks the controls that a system template disables; index 0 is the "Prijem" item.
    /// </summary>
    private void PripravitNovou()
    {
        _vybranaPredkontace = null;
        TxtZkratka.IsReadOnly = false;
        TxtZkratka.Text = string.Empty;
        TxtNazev.Text = string.Empty;
        CmbTypPohybu.IsEnabled = true;
        CmbTypPohybu.SelectedIndex = 0;
        ChkJeDanovy.IsEnabled = true;
        ChkJeDanovy.IsChecked = true;
        ChkAktivni.IsEnabled = true;
        ChkAktivni.IsChecked = true;
        CmbSloupecDeniku.Text = "Příjmy ze samostatné činnosti";
        TxtPravidloBanka.Text = string.Empty;
        TxtZkratka.Focus();
    }

    private void BtnUlozit_Click(object sender, RoutedEventArgs e)
    {
        // The code is trimmed and upper-cased, so " ab1 " is stored and checked for duplicates as
        // "AB1".
        var zkratka = TxtZkratka.Text.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(zkratka))
        {
            MessageBox.Show("Vyplňte prosím zkratku předkontace.", "Chybějící údaj",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtZkratka.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(TxtNazev.Text))
        {
            MessageBox.Show("Vyplňte prosím název předkontace.", "Chybějící údaj",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtNazev.Focus();
            return;
        }

        using var db = new UcetniDatabaze();

        // Id 0 marks a new record; a positive Id that no longer loads means the row was deleted
        // after the list was read.
        var aktualniId = _vybranaPredkontace?.Id ?? 0;
        var p = aktualniId > 0
            ? db.Predkontace.FirstOrDefault(x => x.Id == aktualniId)
            : null;
        if (aktualniId > 0 && p is null)
        {
            MessageBox.Show("Předkontace už v databázi neexistuje. Obnovte seznam a zkuste to znovu.",
                "Záznam nenalezen", MessageBoxButton.OK, MessageBoxImage.Warning);
            NacistPredkontace();
            return;
        }
        // A system template always keeps its stored code, whatever the text box holds.
        if (p?.JeSystemovy == true) zkratka = p.Zkratka;

        // Excluding its own Id lets an existing template be saved again with an unchanged code.
        var existujici = db.Predkontace.Any(x => x.Zkratka == zkratka && x.Id != aktualniId);
        if (existujici)
        {
            MessageBox.Show($"Předkontace se zkratkou „{zkratka}“ už v číselníku existuje.",
                "Duplicitní zkratka", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtZkratka.Focus();
            return;
        }

        p ??= new Predkontace();
        p.Zkratka = zkratka;
        p.Nazev = TxtNazev.Text.Trim();
        p.SloupecDeniku = CmbSloupecDeniku.Text.Trim();
        p.PravidloBanka = string.IsNullOrWhiteSpace(TxtPravidloBanka.Text) ? null : TxtPravidloBanka.Text.Trim();
        // Type, tax and active flags of a system template are never overwritten from the form.
        if (!p.JeSystemovy)
        {
            p.TypPohybu = CmbTypPohybu.SelectedValue?.ToString() ?? "Prijem";
            p.JeDanovy = ChkJeDanovy.IsChecked == true;
            p.Aktivni = ChkAktivni.IsChecked == true;
        }

        // A new record gets its Id on this first save, which the recalculation needs; the second
        // save writes the entries that the recalculation changed in the same context.
        if (p.Id == 0) db.Predkontace.Add(p);
        db.SaveChanges();
        PenezniDenikSluzba.PrepocitatPodlePredkontace(db, p.Id);
        db.SaveChanges();

        PosledniUlozeneId = p.Id;
        // Reloading with the saved Id selects that row again, which refills the form from the
        // stored values.
        NacistPredkontace(p.Id);
        PredkontaceSluzba.OznamitZmenuPredkontaci(p.Id);
    }

    private void BtnSmazat_Click(object sender, RoutedEventArgs e)
    {
        // Works from the grid selection, not from _vybranaPredkontace, and re-reads the record so
        // the system flag comes from the database.
        if (TabulkaPredkontaci.SelectedItem is not Predkontace p) return;

        using var db = new UcetniDatabaze();
        var zaznam = db.Predkontace.Find(p.Id);
        if (zaznam is null)
        {
            MessageBox.Show("Předkontace už v databázi neexistuje.", "Záznam nenalezen",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            NacistPredkontace();
            return;
        }
        if (zaznam.JeSystemovy)
        {
            MessageBox.Show("Systémovou předkontaci nelze odstranit.", "Mazání zakázáno",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var r = MessageBox.Show(
            $"Opravdu chcete smazat předkontaci „{p.Zkratka} – {p.Nazev}“?",
            "Potvrzení smazání", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;

        db.Predkontace.Remove(zaznam);
        db.SaveChanges();

        // PosledniUlozeneId is cleared so it never refers to a deleted record.
        if (PosledniUlozeneId == p.Id) PosledniUlozeneId = null;

        NacistPredkontace();
        PredkontaceSluzba.OznamitZmenuPredkontaci(null);
    }

    private void BtnDoplnitVychozi_Click(object sender, RoutedEventArgs e)
    {
        // Runs the same steps as the constructor, then reloads and selects the first row, dropping
        // the current selection.
        using var db = new UcetniDatabaze();
        db.Inicializovat();
        PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        NacistPredkontace();
        PredkontaceSluzba.OznamitZmenuPredkontaci(null);
    }
}
