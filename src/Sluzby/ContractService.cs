/*
 * Immutable report data rows with value equality: totals per predefined entry, asset and liability
 * balances, open invoices and assets in use.
 */
using System;

namespace Účetní.Sluzby;

public sealed record RozpisPredkontacePodkladu(
    string Zkratka,
    string Nazev,
    int PocetZaznamu,
    decimal Celkem
);

/// <summary>
/// Holds one item's balance at 1 January and at 31 December, with an optional note.
/// </summary>
public sealed record StavMajetkuAZavazku(
    string Polozka,
    decimal K1Lednu,
    decimal K31Prosinci,
    string? Poznamka = null
);

/// <summary>
/// Carries both the total including VAT and the amount still unpaid.
/// </summary>
public sealed record OtevrenaFakturaPodklad(
    string CisloDokladu,
    string PartnerNazev,
    string PartnerIco,
    DateTime DatumVystaveni,
    DateTime DatumSplatnosti,
    decimal CelkemSDph,
    decimal ZbyvaUhradit
);

public sealed record MajetekVUzivaniPodklad(
    string InventarniCislo,
    string Nazev,
    string Kategorie,
    DateTime DatumPorizeni,
    decimal PorizovaciCena
);
