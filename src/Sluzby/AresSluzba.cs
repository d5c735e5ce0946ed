/*
 * Looks up an economic subject in the ARES REST service by IČO and maps the JSON answer to
 * SubjektAres. NacistPodleIcoAsync normalizes the input to eight digits, treats 404 as "not found"
 * and throws on other HTTP errors. It then reads name, DIČ, legal form, VAT status and the seat
 * address through lenient helpers that turn missing or mistyped values into empty text.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Účetní.Sluzby;

/// <summary>
/// Address fields default to empty text; Dic and PravniFormaKod are null when ARES leaves them out
/// or empty.
/// </summary>
public class SubjektAres
{
    public string Ico { get; set; } = string.Empty;
    public string Nazev { get; set; } = string.Empty;
    public string Ulice { get; set; } = string.Empty;
    public string Mesto { get; set; } = string.Empty;
    public string Psc { get; set; } = string.Empty;
    public string? Dic { get; set; }
    public bool JePlatceDph { get; set; }
    public string? PravniFormaKod { get; set; }
}

public static class AresSluzba
{
    // Instance HttpClient je sdílena (doporučený vzor pro HttpClient v WPF desktopu).
    private static readonly HttpClient _http = VytvoritKlienta();

    private static HttpClient VytvoritKlienta()
    {
        var klient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        klient.DefaultRequestHeaders.UserAgent.ParseAdd("UcetniWPF/1.0");
        return klient;
    }

    public static async Task<SubjektAres?> NacistPodleIcoAsync(string zadaneIco)
    {
        // Non-digits are dropped, so "123 456 78" becomes "12345678"; "12345" is later padded to
        // "00012345".
        var cisteIco = new string(zadaneIco.Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(cisteIco) || cisteIco.Length > 8)
        {
            throw new ArgumentException("IČO musí obsahovat maximálně 8 číslic.");
        }

        cisteIco = cisteIco.PadLeft(8, '0');

        var url = NastaveniProgramu.AdresaRegistruAres.TrimEnd('/') + "/" + cisteIco;
        // No cancellation token is passed, so only the 10-second client timeout ends a slow
        // request.
        using var odpoved = await _http.GetAsync(url);

        if (odpoved.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        odpoved.EnsureSuccessStatusCode();

        var json = await odpoved.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var subjekt = new SubjektAres
        {
            Ico = cisteIco,
            Nazev = ZiskejText(root, "obchodniJmeno"),
            Dic = ZiskejVolitelnyText(root, "dic"),
            PravniFormaKod = ZiskejVolitelnyText(root, "pravniForma")
        };

        // Parsování DPH ze seznamu registrací
        if (root.TryGetProperty("seznamRegistraci", out var registrace) &&
            registrace.TryGetProperty("stavZdrojeDph", out var stavDph))
        {
            // Only the value "AKTIVNI", in any case, marks a VAT payer; a missing field leaves the
            // default false.
            subjekt.JePlatceDph = string.Equals(stavDph.GetString(), "AKTIVNI", StringComparison.OrdinalIgnoreCase);
        }

        // Parsování adresy sídla
        if (root.TryGetProperty("sidlo", out var sidlo))
        {
            var nazevObce = ZiskejText(sidlo, "nazevObce");
            var nazevCastiObce = ZiskejText(sidlo, "nazevCastiObce");
            var nazevUlice = ZiskejText(sidlo, "nazevUlice");

            var cisloDomovni = ZiskejHodnotuJakoText(sidlo, "cisloDomovni");
            var cisloOrientacni = ZiskejHodnotuJakoText(sidlo, "cisloOrientacni");
            var cisloOrientacniPismeno = ZiskejText(sidlo, "cisloOrientacniPismeno");

            // Number 123 with orientation number 5 and letter "a" gives "123/5a"; without an
            // orientation number it is just "123".
            var cisloKompletni = !string.IsNullOrEmpty(cisloDomovni) && !string.IsNullOrEmpty(cisloOrientacni)
                ? $"{cisloDomovni}/{cisloOrientacni}{cisloOrientacniPismeno}"
                : cisloDomovni;

            // Places without street names fall back to the municipality part, then to the
            // municipality itself.
            var mestoUlice = !string.IsNullOrEmpty(nazevUlice)
                ? nazevUlice
                : (!string.IsNullOrEmpty(nazevCastiObce) ? nazevCastiObce : nazevObce);

            // Trim removes the trailing space when no house number is known.
            subjekt.Ulice = $"{mestoUlice} {cisloKompletni}".Trim();
            subjekt.Mesto = nazevObce;
            subjekt.Psc = ZiskejHodnotuJakoText(sidlo, "psc");
        }

        return subjekt;
    }

    private static string ZiskejText(JsonElement element, string vlastnost)
    {
        // A non-string value, such as a number or null, yields empty text rather than an
        // exception.
        return element.TryGetProperty(vlastnost, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    private static string? ZiskejVolitelnyText(JsonElement element, string vlastnost)
    {
        var text = ZiskejText(element, vlastnost);
        return !string.IsNullOrEmpty(text) ? text : null;
    }

    private static string ZiskejHodnotuJakoText(JsonElement element, string vlastnost)
    {
        if (!element.TryGetProperty(vlastnost, out var value))
        {
            return string.Empty;
        }

        // Numbers keep their raw JSON text, so a postcode sent as 11000 becomes "11000".
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }
}
