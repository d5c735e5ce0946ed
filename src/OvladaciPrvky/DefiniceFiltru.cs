namespace Účetní.OvladaciPrvky;

/// <summary>
/// Jeden pojmenovaný filtr mřížky: název, barva, podklad a
/// samotná podmínka filtrování (nebo null bez podmínky).
/// </summary>
internal sealed record DefiniceFiltru<T>(string Nazev, string Barva, string Podklad, Func<T, bool>? Podminka);
