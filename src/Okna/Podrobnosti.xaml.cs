using Microsoft.EntityFrameworkCore;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>
/// Typ podrobnosti dokladu k zobrazení.
/// </summary>
public enum DruhPodrobnosti
{
    /// <summary>Vydaná faktura.</summary>
    VydanaFaktura,
    /// <summary>Přijatá faktura.</summary>
    PrijataFaktura,
    /// <summary>Přijatá objednávka.</summary>
    PrijataObjednavka,
    /// <summary>Vydaná objednávka.</summary>
    VydanaObjednavka,
    /// <summary>Pokladní doklad.</summary>
    PokladniDoklad
}
