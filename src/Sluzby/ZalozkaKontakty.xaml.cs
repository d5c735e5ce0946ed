using System.Collections.Generic;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Výsledek hromadného mazání ve správě kontaktů.
    /// </summary>
    public sealed record VysledekHromadnehoMazaniKontaktu(
        int Smazano,
        IReadOnlyList<(string Nazev, string Duvod)> Nesmazano);
}
