using Účetní.Okna;

namespace Účetní.Sluzby;

/// <summary>
/// Druh konkrétní položky připomínkovače podle jejího původu a stavu splatnosti.
/// </summary>
public enum DruhPolozkyPripominkovace
{
    /// <summary>
    /// Připomínka podle pravidla.
    /// </summary>
    Pravidlo,

    /// <summary>
    /// Vydaná faktura, která je po splatnosti.
    /// </summary>
    VydanaFakturaPoSplatnosti,

    /// <summary>
    /// Vydaná faktura, která je před splatností.
    /// </summary>
    VydanaFakturaPredSplatnosti,

    /// <summary>
    /// Přijatá faktura, která je po splatnosti.
    /// </summary>
    PrijataFakturaPoSplatnosti,

    /// <summary>
    /// Přijatá faktura, která je před splatností.
    /// </summary>
    PrijataFakturaPredSplatnosti
}
