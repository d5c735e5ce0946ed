namespace Účetní.Sluzby;

/// <summary>
/// Výsledek odeslání odběratelů ze zdrojové firmy nebo od věřitelů do cílové firmy.
/// </summary>
public sealed record VysledekKopieAdresare(int Pridano, int Doplneno, int Preskoceno);
