/*
 * Defines a positional record holding a string TypDokladu and a count.
 */
namespace Účetní.Sluzby
{
    public sealed record VazbaKontaktu(string TypDokladu, int Pocet);
}
