/*
 * The data of a payment that a new received invoice is prefilled from, when the user creates the
 * invoice while pairing a bank document that no invoice matches yet.
 */
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Údaje úhrady, podle kterých se předvyplní nová přijatá faktura.
/// </summary>
public sealed record KontextUhrady(
    string? VariabilniSymbol,
    string? Popis,
    string FormaUhrady,
    int? KontaktId,
    string? NazevProtistrany,
    decimal Castka)
{
    /// <summary>
    /// Takes the bank document with the message as the user has typed it in the pairing window.
    /// </summary>
    public static KontextUhrady ZBanky(BankovniDoklad doklad, string? zprava) =>
        new(doklad.VariabilniSymbol, zprava, "Převodem", doklad.KontaktId, doklad.NazevProtiuctu, doklad.Castka);
}
