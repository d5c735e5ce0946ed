namespace Účetní.Modely;

/// <summary>
/// Rozhraní pro entity s optimistickým konkurenčním přístupem.
/// Verze záznamu se automaticky inkrementuje při každém uložení.
/// </summary>
public interface IVerzovanaEntita
{
    /// <summary>
    /// Verze záznamu pro optimistický konkurenční přístup.
    /// </summary>
    int VerzeZaznamu { get; set; }
}
