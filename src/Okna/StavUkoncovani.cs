namespace Účetní.Okna;

/// <summary>
/// Stav kroku při ukončování aplikace.
/// </summary>
internal enum StavUkoncovani
{
    /// <summary>Krok právě probíhá.</summary>
    Probiha,
    /// <summary>Krok je hotový.</summary>
    Hotovo,
    /// <summary>Krok skončil s varováním.</summary>
    Varovani,
    /// <summary>Krok byl přeskočen.</summary>
    Preskoceno
}
