namespace Účetní.Sluzby;

/// <summary>Souhrn hodnoty skladových zásob.</summary>
/// <param name="PocetAktivnichKaret">Počet aktivních skladových karet.</param>
/// <param name="PocetKaretSkladem">Počet karet s kladným aktuálním stavem.</param>
/// <param name="PocetPodMinimem">Počet karet s aktuálním stavem pod nastaveným minimem.</param>
/// <param name="CelkovaNakupniHodnotaBezDph">Součet nákupní hodnoty bez DPH.</param>
/// <param name="CelkovaProdejniHodnotaBezDph">Součet prodejní hodnoty bez DPH.</param>
/// <param name="PotencialniMarzeBezDph">Rozdíl mezi prodejní a nákupní hodnotou bez DPH.</param>
public sealed record HodnotaSkladuSouhrn(
    int PocetAktivnichKaret,
    int PocetKaretSkladem,
    int PocetPodMinimem,
    decimal CelkovaNakupniHodnotaBezDph,
    decimal CelkovaProdejniHodnotaBezDph,
    decimal PotencialniMarzeBezDph);
