/*
 * Records for pairing payments with invoices: success or error, the amount still due after partial
 * payment, and split overpayment details.
 */
namespace Účetní.Sluzby;

public sealed record VysledekParovani(
    bool Uspech,
    string? Chyba = null,
    bool BylaCastecnaUhrada = false,
    decimal ZbyvaDoplatit = 0m,
    bool BylRozdelenPreplatek = false,
    decimal CastkaPreplatku = 0m,
    string? CisloDokladuPreplatku = null,
    string? CisloFaktury = null);

public sealed record InfoPreplatku(
    bool JePreplatek,
    decimal ZbyvaUhradit,
    decimal Preplatek,
    string CisloFaktury);
