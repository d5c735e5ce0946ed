/*
 * Supplies the tag definitions for the bank, cash and cash-journal lists. Each call builds a new
 * array whose first entry matches everything and is the tag checked at start.
 */
using Účetní.Modely;

namespace Účetní.OvladaciPrvky;

/// <summary>Sjednocené rychlé filtry peněžních dokladů. Je povolený právě jeden štítek současně.</summary>
internal static class FiltryPohybu
{
    /// <summary>
    /// The three bank tags after Vše split the records without overlap: no invoice and no
    /// PredkontaceId, an invoice of either kind, or only a PredkontaceId.
    /// </summary>
    internal static IReadOnlyList<DefiniceFiltru<BankovniDoklad>> Banka() => new[]
    {
        new DefiniceFiltru<BankovniDoklad>("Vše", "#475569", "#F1F5F9", _ => true),
        new DefiniceFiltru<BankovniDoklad>("Nespárované / nezařazené", "#B91C1C", "#FEE2E2",
            d => d.VydanaFakturaId == null && d.PrijataFakturaId == null && d.PredkontaceId == null),
        new DefiniceFiltru<BankovniDoklad>("Spárované s fakturou", "#047857", "#D1FAE5",
            d => d.VydanaFakturaId != null || d.PrijataFakturaId != null),
        new DefiniceFiltru<BankovniDoklad>("Zaúčtované bez faktury", "#0369A1", "#E0F2FE",
            d => d.VydanaFakturaId == null && d.PrijataFakturaId == null && d.PredkontaceId != null)
    };

    internal static IReadOnlyList<DefiniceFiltru<PokladniDoklad>> Pokladna() => new[]
    {
        new DefiniceFiltru<PokladniDoklad>("Vše", "#475569", "#F1F5F9", _ => true),
        new DefiniceFiltru<PokladniDoklad>("Příjmy", "#047857", "#D1FAE5", d => d.Smer == "Příjem"),
        new DefiniceFiltru<PokladniDoklad>("Výdaje", "#B91C1C", "#FEE2E2", d => d.Smer == "Výdej"),
        new DefiniceFiltru<PokladniDoklad>("Nespárované", "#B45309", "#FEF3C7", d => d.PrijataFakturaId == null)
    };

    /// <summary>
    /// Records with StavZauctovani Nezařazeno appear only under Vše and Nezařazené, because the
    /// other three tags exclude them. The two tax tags also require Smer to be exactly Prijem or
    /// Vydej.
    /// </summary>
    internal static IReadOnlyList<DefiniceFiltru<PenezniDenikZaznam>> Denik() => new[]
    {
        new DefiniceFiltru<PenezniDenikZaznam>("Vše", "#475569", "#F1F5F9", _ => true),
        new DefiniceFiltru<PenezniDenikZaznam>("Daňové příjmy", "#047857", "#D1FAE5",
            p => p.JeDanovy && p.Smer == "Prijem" && p.StavZauctovani != "Nezařazeno"),
        new DefiniceFiltru<PenezniDenikZaznam>("Daňové výdaje", "#B91C1C", "#FEE2E2",
            p => p.JeDanovy && p.Smer == "Vydej" && p.StavZauctovani != "Nezařazeno"),
        new DefiniceFiltru<PenezniDenikZaznam>("Nedaňové pohyby", "#0369A1", "#E0F2FE",
            p => !p.JeDanovy && p.StavZauctovani != "Nezařazeno"),
        new DefiniceFiltru<PenezniDenikZaznam>("Nezařazené", "#B45309", "#FEF3C7",
            p => p.StavZauctovani == "Nezařazeno")
    };
}
