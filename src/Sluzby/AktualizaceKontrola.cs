/*
 * Describes the JSON update manifest and the result of one update check. Each property binds to
 * its lower-camel JSON name, and properties missing from the JSON keep their empty defaults
 * instead of null.
 */
using System.Text.Json.Serialization;

namespace Účetní.Sluzby;

public sealed class ManifestAktualizace
{
    [JsonPropertyName("verze")] public string Verze { get; set; } = string.Empty;
    [JsonPropertyName("datumVydani")] public string DatumVydani { get; set; } = string.Empty;
    [JsonPropertyName("urlStazeni")] public string UrlStazeni { get; set; } = string.Empty;
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("velikostBajtu")] public long VelikostBajtu { get; set; }
    [JsonPropertyName("novinky")] public List<string> Novinky { get; set; } = new();
}

public sealed record VysledekKontrolyAktualizaci(
    StavKontrolyAktualizaci Stav,
    string AktualniVerze,
    ManifestAktualizace? Manifest,
    string? Zprava,
    string? DetailChyby,
    int? HttpStavKod,
    long DobaOdezvyMs,
    DateTime CasKontroly);
