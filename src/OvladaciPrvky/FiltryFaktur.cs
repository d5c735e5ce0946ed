/*
 * Returns the four invoice payment filters for any invoice type, reading the paid amount, total
 * and due date through the given accessors.
 */
using Účetní.Modely;

namespace Účetní.OvladaciPrvky;

/// <summary>
/// Sjednocené filtry úhrad faktur. Klientský pohled pouze zobrazuje vydané faktury,
/// dodavatelský pouze přijaté — stavové podmínky jsou ale v obou pohledech stejné.
/// </summary>
internal static class FiltryFaktur
{
    /// <summary>
    /// Paid equal to total counts as paid. Po splatnosti is a subset of Nezaplacené and compares
    /// dates only, so an invoice due today is not yet overdue.
    /// </summary>
    internal static IReadOnlyList<DefiniceFiltru<T>> Vytvorit<T>(
        Func<T, decimal> uhrazeno, Func<T, decimal> celkem, Func<T, DateTime> splatnost) => new[]
        {
            new DefiniceFiltru<T>("Vše", "#475569", "#F1F5F9", _ => true),
            new DefiniceFiltru<T>("Nezaplacené", "#B45309", "#FEF3C7", f => uhrazeno(f) < celkem(f)),
            new DefiniceFiltru<T>("Po splatnosti", "#B91C1C", "#FEE2E2",
                f => uhrazeno(f) < celkem(f) && splatnost(f).Date < DateTime.Today),
            new DefiniceFiltru<T>("Uhrazené v pořádku", "#047857", "#D1FAE5", f => uhrazeno(f) >= celkem(f))
        };
}
