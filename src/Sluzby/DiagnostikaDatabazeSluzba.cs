/*
 * Returns the StavDatabaze for a database file by passing NastaveniProgramu.NacistIcoDatabaze to
 * another overload.
 */
namespace Účetní.Sluzby;

public static partial class DiagnostikaDatabazeSluzba
{
    public static StavDatabaze DiagnostikovatSouborDatabaze(string cestaKDb)
        => DiagnostikovatSouborDatabaze(cestaKDb, NastaveniProgramu.NacistIcoDatabaze);
}
