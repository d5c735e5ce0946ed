/*
 * Bundles the reminder inputs into one positional record whose properties are init-only.
 */
namespace Účetní.Sluzby;

/// <summary>
/// Record equality compares Prijemci by list reference, not by its contents.
/// </summary>
public sealed record PodkladyUpominky(
    int FakturaId,
    string CisloDokladu,
    string VariabilniSymbol,
    DateTime DatumSplatnosti,
    int DniPoSplatnosti,
    decimal CelkemSDph,
    decimal ZbyvaUhradit,
    List<string> Prijemci,
    string Predmet,
    string Telo);
