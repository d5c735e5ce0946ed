namespace Účetní.Sluzby;

/// <summary>
/// Vysledek integritniho auditu databaze.
/// </summary>
public sealed record VysledekAuditu(
    string Report,
    bool BezNalezu,
    bool LzeReindexovat);
