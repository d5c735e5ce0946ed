/*
 * The verdict on one licence key: whether it is valid for this company and program series, and
 * which modules it unlocks.
 */
namespace Účetní.Sluzby;

/// <summary>
/// Výsledek ověření licenčního klíče.
/// </summary>
public sealed record VysledekOvereniLicence(
    bool JePlatny,
    ModulyLicence Moduly,
    bool JePlatnyProJinouHlavniVerzi,
    int? HlavniVerzeKlice,
    string? PopisHlavniRady);
