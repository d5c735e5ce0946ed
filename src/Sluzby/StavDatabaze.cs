using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Windows;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Sluzby;

/// <summary>
/// Stav kontroly databáze.
/// </summary>
public enum StavDatabaze
{
    /// <summary>
    /// Databáze je v pořádku.
    /// </summary>
    VPoradku,

    /// <summary>
    /// Database neexistuje.
    /// </summary>
    SouborNeexistuje,

    /// <summary>
    /// Stara verze databaze - bez sifrovani.
    /// </summary>
    StaraNesifrovanaDb,

    /// <summary>
    /// Chybné heslo nebo IČO.
    /// </summary>
    ChybneHesloNeboIco,

    /// <summary>
    /// Chybí konfigurace s názvem IČO.
    /// </summary>
    ChybiKonfiguraceIco,

    /// <summary>
    /// Poškozená struktura.
    /// </summary>
    PoskozenaStruktura,

    /// <summary>
    /// Soubor databáze je uzamčen jiným procesem.
    /// </summary>
    SouborUzamcen
}
