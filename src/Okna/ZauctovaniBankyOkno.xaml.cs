/*
 * Lets the user assign a posting template to a bank movement that is not paired with an invoice.
 * The constructor maps the movement's direction to a template type and loads the active templates
 * of that type. The list reloads whenever the template service announces a change. Saving either
 * only returns the chosen id in select-only mode, or writes it to the movement inside a
 * transaction and has the cash-book service resynchronise it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class ZauctovaniBankyOkno : Window
{
    private readonly int _id;
    /// <summary>
    /// When true, Ulozit_Click only sets VybranaPredkontaceId and closes, without touching the
    /// database.
    /// </summary>
    private readonly bool _jenVybratPredkontaci;
    /// <summary>
    /// Template type code taken from the movement direction. Only Příjem and Výdaj are accepted;
    /// any other direction throws in the constructor.
    /// </summary>
    private readonly string _typPohybu;

    public int? VybranaPredkontaceId { get; private set; }

    public ZauctovaniBankyOkno(BankovniDoklad doklad) : this(doklad, false)
    {
    }

    public ZauctovaniBankyOkno(BankovniDoklad doklad, bool jenVybratPredkontaci)
    {
        InitializeComponent();
        _id = doklad.Id;
        _jenVybratPredkontaci = jenVybratPredkontaci;
        TxtDoklad.Text = $"{doklad.CisloDokladu} – {doklad.Smer} {doklad.Castka:N2} Kč";
        _typPohybu = doklad.Smer switch
        {
            "Příjem" => "Prijem",
            "Výdaj" => "Vydej",
            _ => throw new System.InvalidOperationException("Bankovní pohyb má neplatný směr.")
        };

        NacistPredkontace(doklad.PredkontaceId);
        PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
        // The service event is static, so unsubscribing on close keeps it from holding the closed
        // window and reloading its list.
        Closed += (_, _) => PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;
    }

    private void OnPredkontaceZmeneny(int? novaId)
    {
        NacistPredkontace(novaId);
    }

    /// <summary>
    /// After reloading, the selection goes to the preferred id if it is among the loaded templates,
    /// otherwise to the previous selection if it is still present, otherwise to nothing. For
    /// example, a deactivated template drops out of the list and the combo box is cleared.
    /// </summary>
    private void NacistPredkontace(int? preferovaneId = null)
    {
        var puvodniId = CmbPredkontace.SelectedValue is int id ? id : (int?)null;
        using var db = new UcetniDatabaze();
        var predkontace = db.Predkontace.AsNoTracking()
            .Where(p => p.Aktivni && p.TypPohybu == _typPohybu)
            .OrderBy(p => p.Nazev)
            .ToList();
        CmbPredkontace.ItemsSource = predkontace;
        if (preferovaneId.HasValue && predkontace.Any(p => p.Id == preferovaneId.Value))
        {
            CmbPredkontace.SelectedValue = preferovaneId.Value;
        }
        else if (puvodniId.HasValue && predkontace.Any(p => p.Id == puvodniId.Value))
        {
            CmbPredkontace.SelectedValue = puvodniId.Value;
        }
        else
        {
            CmbPredkontace.SelectedValue = null;
        }
    }

    private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
    {
        var okno = new PredkontaceOkno { Owner = this };
        okno.ShowDialog();
        // PosledniUlozeneId selects a template just saved in that window, but only if it matches
        // this movement's direction.
        NacistPredkontace(okno.PosledniUlozeneId);
    }

    private void Predkontace_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early if the event fires before the description text block has been assigned.
        if (TxtDopad is null)
        {
            return;
        }
        TxtDopad.Text = CmbPredkontace.SelectedItem is Predkontace p
            ? $"{p.DanovyDopadPopis} {p.TypPohybuPopis.ToLowerInvariant()} – {p.SloupecDeniku}"
            : "Vyberte předkontaci odpovídající účelu platby.";
    }

    private void Ulozit_Click(object sender, RoutedEventArgs e)
    {
        if (CmbPredkontace.SelectedItem is not Predkontace vybrana)
        {
            MessageBox.Show(this, "Vyberte předkontaci.", "Zaúčtování", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_jenVybratPredkontaci)
        {
            VybranaPredkontaceId = vybrana.Id;
            DialogResult = true;
            return;
        }

        try
        {
            using var db = new UcetniDatabaze();
            using var transakce = db.Database.BeginTransaction();
            // The movement, its year's agenda, its direction and the template are all re-read and
            // rechecked here, because any of them may have changed since the window loaded its
            // list.
            var doklad = db.BankovniDoklady.Find(_id) ?? throw new System.InvalidOperationException("Bankovní doklad již neexistuje.");
            var agenda = AgendaSluzba.NacistAgenduProRok(db, doklad.UcetniRok);
            if (agenda is null || agenda.JeUzavreny)
            {
                throw new System.InvalidOperationException("Účetní rok není založen nebo je uzamčen.");
            }
            if (doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue)
            {
                throw new System.InvalidOperationException("Doklad je spárován s fakturou. Předkontace se přebírá z faktury.");
            }
            var typ = doklad.Smer switch
            {
                "Příjem" => "Prijem",
                "Výdaj" => "Vydej",
                _ => throw new System.InvalidOperationException("Bankovní pohyb má neplatný směr.")
            };
            if (!db.Predkontace.Any(p => p.Id == vybrana.Id && p.Aktivni && p.TypPohybu == typ))
            {
                throw new System.InvalidOperationException("Vybraná předkontace již není aktivní nebo neodpovídá směru pohybu.");
            }
            doklad.PredkontaceId = vybrana.Id;
            PenezniDenikSluzba.SynchronizovatBankovniDoklad(db, doklad);
            db.SaveChanges();
            // If an exception comes before Commit, disposing the transaction discards the template
            // assignment and the cash-book changes together.
            transakce.Commit();
            DialogResult = true;
        }
        catch (System.Exception ex)
        {
            // Licence and trial refusals get their own dialog; only other failures show the raw
            // exception message.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
            {
                return;
            }
            MessageBox.Show(this, "Zaúčtování se nepodařilo uložit:\n" + ex.Message,
                "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
