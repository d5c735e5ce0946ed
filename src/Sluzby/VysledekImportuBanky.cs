/*
 * Counts what one bank statement import did; the import window shows them to the user.
 */
namespace Účetní.Sluzby;

/// <summary>
/// Výsledek importu bankovního výpisu.
/// </summary>
public sealed class VysledekImportuBanky
{
    public string? RozpoznanyFormat { get; init; }
    public int ImportovanoPohybu { get; set; }
    public int SparovanoSFakturami { get; set; }
    public int PreskocenoDuplicit { get; set; }
    public int DoplnenoZustatku { get; set; }
    public int NejednoznacnychShod { get; set; }
}
