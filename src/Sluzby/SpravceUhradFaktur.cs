/*
 * Sets an invoice's cached paid amount from bank and cash records that share its trimmed reference
 * symbol. A received invoice counts as paid when a bank or cash record in the matching expense
 * direction exists; an issued invoice counts as paid when an income record exists. A match pays
 * the whole total with VAT regardless of the record's own amount, so partial payments aren't
 * tracked. No match, or a blank symbol, gives zero. Each call opens and disposes its own database
 * context and changes only the invoice object, which the caller must save.
 */
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Odvozuje uhrazenou výši faktury z bankovních a pokladních dokladů
/// se shodným variabilním symbolem.
/// </summary>
public static class SpravceUhradFaktur
{
    /// <summary>
    /// Upraví cachovanou uhrazenou částku přijaté faktury.
    /// Caller odpovídá za uložení.
    /// </summary>
    public static void ZkontrolovatAUpravitUhraduPrijateFaktury(PrijataFaktura faktura)
    {
        // A blank symbol resets the amount without touching the database.
        if (string.IsNullOrWhiteSpace(faktura.VariabilniSymbol))
        {
            faktura.UhrazenoCelkem = 0m;
            return;
        }

        using var db = new UcetniDatabaze();
        db.Inicializovat(false);

        var vs = faktura.VariabilniSymbol.Trim();

        // Direction texts are compared exactly as written, and stored symbols are trimmed before
        // comparing, so surrounding spaces on either side don't block a match.
        var bankaPray = db.BankovniDoklady.Any(b =>
            b.Smer == "Výdaj" &&
            b.VariabilniSymbol != null &&
            b.VariabilniSymbol.Trim() == vs);

        var pokladnaPray = db.PokladniDoklady.Any(p =>
            p.Smer == "Výdej" &&
            p.VariabilniSymbol != null &&
            p.VariabilniSymbol.Trim() == vs);

        // Example: invoice total 12 100 and one cash record of 100 with the same symbol gives a
        // paid amount of 12 100.
        if (bankaPray || pokladnaPray)
        {
            faktura.UhrazenoCelkem = faktura.CelkemSDph;
            return;
        }

        faktura.UhrazenoCelkem = 0m;
    }

    /// <summary>
    /// Upraví cachovanou uhrazenou částku vydané faktury.
    /// Caller odpovídá za uložení.
    /// </summary>
    public static void ZkontrolovatAUpravitUhraduVydaneFaktury(VydanaFaktura faktura)
    {
        if (string.IsNullOrWhiteSpace(faktura.VariabilniSymbol))
        {
            faktura.UhrazenoCelkem = 0m;
            return;
        }

        using var db = new UcetniDatabaze();
        db.Inicializovat(false);

        var vs = faktura.VariabilniSymbol.Trim();

        var bankaPrijem = db.BankovniDoklady.Any(b =>
            b.Smer == "Příjem" &&
            b.VariabilniSymbol != null &&
            b.VariabilniSymbol.Trim() == vs);

        var pokladnaPrijem = db.PokladniDoklady.Any(p =>
            p.Smer == "Příjem" &&
            p.VariabilniSymbol != null &&
            p.VariabilniSymbol.Trim() == vs);

        if (bankaPrijem || pokladnaPrijem)
        {
            faktura.UhrazenoCelkem = faktura.CelkemSDph;
            return;
        }

        faktura.UhrazenoCelkem = 0m;
    }
}
