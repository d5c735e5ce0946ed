using System.Runtime.CompilerServices;

namespace Účetní.Databaze;

/// <summary>
/// Inicializuje SQLite provider podporující šifrování databáze (SQLCipher).
/// </summary>
internal static class InicializaceSqlCipher
{
    /// <summary>
    /// Spustí se za běhu před jakýmkoli spojením s databází. Registrace SQLCipher providera musí
    /// proběhnout dřív, než se databáze otevře.
    /// </summary>
    [ModuleInitializer]
    internal static void Inicializovat() => SQLitePCL.Batteries_V2.Init();
}
