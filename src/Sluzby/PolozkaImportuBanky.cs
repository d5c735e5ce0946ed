/*
 * Defines an immutable positional record, so two imported lines whose field values all match
 * compare as equal.
 */
using System;

namespace Účetní.Sluzby;

public sealed record PolozkaImportuBanky(
    string Ucet,
    DateTime Datum,
    decimal PodepsanaCastka,
    decimal? Zustatek,
    string? Protiucet,
    string? NazevProtistrany,
    string? VariabilniSymbol,
    string? KonstantniSymbol,
    string? SpecifickySymbol,
    string? Zprava
);
