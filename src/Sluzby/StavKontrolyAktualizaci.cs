using Microsoft.EntityFrameworkCore;
using System.Windows;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Stav kontroly dostupnosti aktualizace.
/// </summary>
public enum StavKontrolyAktualizaci
{
    /// <summary>
    /// Aplikace je aktuální, není dostupná žádná novější verze.
    /// </summary>
    Aktualni,

    /// <summary>
    /// Je dostupná novější verze.
    /// </summary>
    DostupnaAktualizace,

    /// <summary>
    /// Kontrola selhala kvůli síťové chybě nebo nedostupnosti služby.
    /// </summary>
    ChybaPripojeni
}
