/*
 * Fills a context menu for a bank document with two kinds of actions. The first is posting without
 * an invoice through a dialog. The others post the document as one of the stored posting types
 * whose direction matches the document's or is "Oba". Every item is disabled when the document is
 * linked to an issued or received invoice. `poUlozeni` runs only after the dialog returns true or
 * the posting service finishes without throwing.
 */
using System.Windows;
using System.Windows.Controls;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>
/// Sdílená nabídka zaúčtování bankovního pohybu.
/// </summary>
public static class NabidkaZauctovaniBanky
{
    /// <param name="poUlozeni">Volá se jen po skutečném uložení.</param>
    public static void Naplnit(ContextMenu menu, Window vlastnik, BankovniDoklad doklad, Action poUlozeni)
    {
        // A link to either invoice kind disables all the items. The separator still appears.
        var jeNaVystupu = doklad.VydanaFakturaId.HasValue || doklad.PrijataFakturaId.HasValue;

        var volna = new MenuItem { Header = "Zaúčtovat bez faktury…", IsEnabled = !jeNaVystupu };
        volna.Click += (_, _) =>
        {
            try
            {
                if (new ZauctovaniBankyOkno(doklad) { Owner = vlastnik }.ShowDialog() == true)
                    poUlozeni();
            }
            catch (Exception ex)
            {
                MessageBox.Show(vlastnik, "Zaúčtování nelze otevřít:\n" + ex.Message,
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        menu.Items.Add(volna);
        menu.Items.Add(new Separator());

        // This context serves only to read the types while the menu is built. It is disposed
        // before any item can be clicked, so each click opens its own.
        using var db = new UcetniDatabaze();
        var typy = db.TypyZauctovaniBanky
            .Where(t => t.Smer == doklad.Smer || t.Smer == "Oba")
            .OrderBy(t => t.Id).ToList();
        foreach (var typ in typy)
        {
            var mi = new MenuItem { Header = "Zaúčtovat jako: " + typ.Nazev, IsEnabled = !jeNaVystupu };
            mi.Click += (_, _) =>
            {
                try
                {
                    using var db = new UcetniDatabaze();
                    // The document is read again by id when clicked, because the menu may have
                    // been built long before. A document deleted in the meantime ends in the error
                    // message.
                    var ulozenyDoklad = db.BankovniDoklady.Find(doklad.Id)
                        ?? throw new InvalidOperationException("Bankovní doklad již neexistuje.");
                    // When a posting template is already set, replacing it needs a Yes. Any other
                    // answer leaves the document unchanged and skips `poUlozeni`.
                    if (ulozenyDoklad.PredkontaceId != null)
                    {
                        if (MessageBox.Show(vlastnik, "Doklad již má předkontaci. Nahradit jeho zaúčtování?",
                                "Změna zaúčtování", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;
                    }
                    ZauctovaniBankovnihoPohybuSluzba.Zauctovat(db, doklad.Id, typ.Id);
                    MessageBox.Show(vlastnik, "Doklad byl zaúčtován jako: " + typ.Nazev,
                        "Hotovo", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The callback runs only after `Zauctovat` returned without throwing. A
                    // failure goes to the `catch` and the callback is skipped.
                    poUlozeni();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(vlastnik, "Zaúčtování se nezdařilo:\n" + ex.Message,
                        "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            menu.Items.Add(mi);
        }
    }
}
