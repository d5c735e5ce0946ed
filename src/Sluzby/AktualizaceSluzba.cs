/*
 * Checks a manifest URL for a newer application version, then downloads and checks the installer
 * it names, and formats sizes for display. ZkontrolovatAktualizaceAsync fetches the JSON manifest
 * with a shared 15-second HttpClient, parses it with ParsovatManifest and turns it into a result
 * through VyhodnotitManifest, which compares versions with PorovnatVerze. Network, HTTP and JSON
 * failures become ChybaPripojeni results instead of exceptions; only caller cancellation
 * propagates. ZaznamenatVysledekKontroly stores a result in the shared static
 * PosledniVysledekKontroly and raises VysledekKontrolyZmenen, and MaSeZobrazitPriStartu decides
 * from such a result whether to offer it. StahnoutAOvritInstalatorAsync accepts a manifest only
 * after host, HTTPS and checksum-presence checks.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Účetní.Sluzby;

/// <summary>
/// Kontrola, stažení a ověření aktualizací aplikace. Drží také stav poslední kontroly aktualizací,
/// aby šlo po startu nabídnout aktualizaci v hlavním okně.
/// </summary>
public static class AktualizaceSluzba
{
    /// <summary>Výsledek poslední kontroly aktualizací v této instanci aplikace (nebo null).</summary>
    public static VysledekKontrolyAktualizaci? PosledniVysledekKontroly { get; private set; }

    /// <summary>Vyvolá se při každé dokončené kontrole aktualizací.</summary>
    public static event Action<VysledekKontrolyAktualizaci>? VysledekKontrolyZmenen;

    internal static void ZaznamenatVysledekKontroly(VysledekKontrolyAktualizaci vysledek)
    {
        // The property is set before the event fires, so handlers that read
        // PosledniVysledekKontroly see the same result they receive.
        PosledniVysledekKontroly = vysledek;
        VysledekKontrolyZmenen?.Invoke(vysledek);
    }

    /// <summary>
    /// Má se automatická kontrola aktualizací aplikace zobrazit uživateli?
    /// Ano jen tehdy, když je na serveru dostupná nová verze a uživatel ji nepřeskočil.
    /// </summary>
    public static bool MaSeZobrazitPriStartu(VysledekKontrolyAktualizaci? vysledek, string? preskocenaVerze)
    {
        if (vysledek == null || vysledek.Stav != StavKontrolyAktualizaci.DostupnaAktualizace)
        {
            return false;
        }

        // A missing manifest or version counts like a blank one, so a malformed result never
        // prompts the user.
        var dostupnaVerze = vysledek.Manifest?.Verze?.Trim();
        if (string.IsNullOrWhiteSpace(dostupnaVerze))
        {
            return false;
        }

        // The comparison is textual after trimming, not numeric: a skipped "1.5.0" hides " 1.5.0 "
        // but not "v1.5.0".
        if (!string.IsNullOrWhiteSpace(preskocenaVerze)
            && string.Equals(dostupnaVerze, preskocenaVerze.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>URL veřejného manifestu aktualizací ("verze.json") na aktualizačním serveru.</summary>
    public const string UrlManifestuAktualizaci = "https://aktualizace.example/ucetni-aktualizace/verze.json";

    /// <summary>
    /// Case-insensitive names let the manifest use "verze", "Verze" or "VERZE" for the same
    /// property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonVolby = new()
    {
        PropertyNameCaseInsensitive = true
    };

    // Instance HttpClient je sdílena (doporučený vzor pro HttpClient v WPF desktopu).
    private static readonly HttpClient HttpKlient = VytvoritHttpKlienta();

    private static HttpClient VytvoritHttpKlienta()
    {
        var klient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        // The version is read once, when the static client is built, and sent as
        // "Ucetni/<version>" with every manifest request.
        klient.DefaultRequestHeaders.UserAgent.ParseAdd("Ucetni/" + ZiskatAktualniVerziAplikace());
        return klient;
    }

    /// <summary>
    /// Aktuální verze aplikace — odvozená z verze sestavení.
    /// </summary>
    public static string ZiskatAktualniVerziAplikace()
    {
        var assembly = typeof(AktualizaceSluzba).Assembly;

        // InformationalVersion může obsahovat i buildový suffix (+hash) — chceme čistou verzi.
        var informacni = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informacni))
        {
            // The suffix is cut only when '+' is past index 0: "1.4.2+abc" gives "1.4.2", while a
            // string starting with '+' is kept whole.
            var cistaCast = informacni.IndexOf('+') is var plus && plus > 0 ? informacni[..plus] : informacni;
            return cistaCast.Trim();
        }

        var verze = assembly.GetName().Version;
        return verze != null
            ? $"{verze.Major}.{verze.Minor}.{verze.Build}"
            : "0.0.0";
    }

    /// <summary>
    /// Porovná dvě verze ("major.minor.patch[-pre]") po částech.
    /// Vrací zápornou hodnotu, když je aktualni starší, 0 při shodě a kladnou, když je novější.
    /// </summary>
    public static int PorovnatVerze(string? aktualni, string? serverova)
    {
        // Both sides go through the same parser, so null or unparsable text compares as 0.0.0 with
        // no prerelease.
        var (aMajor, aMinor, aPatch, aPre) = ParsovatVerzi(aktualni);
        var (sMajor, sMinor, sPatch, sPre) = ParsovatVerzi(serverova);

        // Parts are compared as integers, so "1.2.10" is newer than "1.2.9", which a plain string
        // comparison would get wrong.
        var porovnaniHlavni = aMajor.CompareTo(sMajor);
        if (porovnaniHlavni != 0) return porovnaniHlavni;

        porovnaniHlavni = aMinor.CompareTo(sMinor);
        if (porovnaniHlavni != 0) return porovnaniHlavni;

        porovnaniHlavni = aPatch.CompareTo(sPatch);
        if (porovnaniHlavni != 0) return porovnaniHlavni;

        // Stejná major.minor.patch: "1.2.3" (bez suffixu) je novější než "1.2.3-beta".
        var maPre = !string.IsNullOrEmpty(aPre);
        var sPraeHere = !string.IsNullOrEmpty(sPre);

        if (!maPre && !sPraeHere) return 0;
        if (!maPre && sPraeHere) return 1;
        if (maPre && !sPraeHere) return -1;

        // Two prereleases are compared as text, ignoring case: "1.2.3-beta" against "1.2.3-RC" is
        // negative because 'b' sorts before 'r'.
        return string.Compare(aPre, sPre, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trace: "v2.1-rc1+build" loses the 'v', then "+build", then splits into prerelease "rc1" and
    /// "2.1", giving (2, 1, 0, "rc1").
    /// </summary>
    private static (int Major, int Minor, int Patch, string Pre) ParsovatVerzi(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (0, 0, 0, string.Empty);
        }

        var cisty = text.Trim();
        if (cisty.StartsWith('v') || cisty.StartsWith('V'))
        {
            cisty = cisty[1..];
        }

        // Vynechat metadata za "+" (sémantické verzování).
        var plus = cisty.IndexOf('+');
        if (plus >= 0)
        {
            // Metadata is removed before the '-' search, so a hyphen inside the metadata is never
            // taken as a prerelease.
            cisty = cisty[..plus];
        }

        // Prerelease suffix za "-".
        var pre = string.Empty;
        var pomlcka = cisty.IndexOf('-');
        if (pomlcka >= 0)
        {
            pre = cisty[(pomlcka + 1)..].Trim();
            cisty = cisty[..pomlcka];
        }

        // A missing or non-numeric part becomes 0, so "3" parses as 3.0.0 and "1.x.5" as 1.0.5.
        var casti = cisty.Split('.');
        var major = casti.Length > 0 && int.TryParse(casti[0], out var m1) ? m1 : 0;
        var minor = casti.Length > 1 && int.TryParse(casti[1], out var m2) ? m2 : 0;
        var patch = casti.Length > 2 && int.TryParse(casti[2], out var m3) ? m3 : 0;

        return (major, minor, patch, pre);
    }

    /// <summary>
    /// Naparsuje manifest z JSON textu. Ignoruje neznámá pole, doplní výchozí hodnoty.
    /// </summary>
    public static ManifestAktualizace? ParsovatManifest(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Malformed JSON throws JsonException here rather than returning null;
        // ZkontrolovatAktualizaceAsync catches it.
        var manifest = JsonSerializer.Deserialize<ManifestAktualizace>(json, JsonVolby);
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Verze))
        {
            return null;
        }

        // Callers can iterate Novinky without a null check, even when the manifest omits it or
        // sets it to null.
        manifest.Novinky ??= new List<string>();
        return manifest;
    }

    /// <summary>
    /// Vyhodnotí naparsovaný manifest proti aktuální verzi — čistá pure logika, testovatelná bez sítě.
    /// </summary>
    public static VysledekKontrolyAktualizaci VyhodnotitManifest(ManifestAktualizace manifest, string aktualniVerze, int httpStavKod, long dobaOdezvyMs)
    {
        // A negative result means the installed version is older, e.g. current "1.2.3" against
        // server "1.3.0".
        var porovnani = PorovnatVerze(aktualniVerze, manifest.Verze);
        if (porovnani < 0)
        {
            return new VysledekKontrolyAktualizaci(
                StavKontrolyAktualizaci.DostupnaAktualizace,
                aktualniVerze,
                manifest,
                $"Je dostupná nová verze Účetní {manifest.Verze}!",
                null,
                httpStavKod,
                dobaOdezvyMs,
                DateTime.Now);
        }

        // Zero and positive both yield Aktualni; only the message tells an equal version from a
        // newer local build.
        var zprava = porovnani == 0
            ? $"Používáte nejnovější dostupnou verzi ({aktualniVerze})."
            : $"Vaše nainstalovaná verze ({aktualniVerze}) je novější než verze na serveru ({manifest.Verze}).";

        return new VysledekKontrolyAktualizaci(
            StavKontrolyAktualizaci.Aktualni,
            aktualniVerze,
            manifest,
            zprava,
            null,
            httpStavKod,
            dobaOdezvyMs,
            DateTime.Now);
    }

    /// <summary>
    /// Stáhne manifest aktualizací a porovná verzi. Žádné UI.
    /// </summary>
    public static async Task<VysledekKontrolyAktualizaci> ZkontrolovatAktualizaceAsync(CancellationToken ct = default, string? urlOverride = null)
    {
        var aktualniVerze = ZiskatAktualniVerziAplikace();
        var url = string.IsNullOrWhiteSpace(urlOverride) ? NastaveniProgramu.UrlManifestuAktualizaci : urlOverride;

        // Vypnutí cacheování na serveru — přidání unikátního URL parametru.
        var urlSNoCache = $"{url}{(url.Contains('?') ? "&" : "?")}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

        var stopky = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // ResponseContentRead buffers the whole body before returning, so the stopwatch
            // measures the full download of the manifest.
            using var odpoved = await HttpKlient.GetAsync(urlSNoCache, HttpCompletionOption.ResponseContentRead, ct);
            stopky.Stop();
            var httpKod = (int)odpoved.StatusCode;

            // Non-success codes return a result carrying the HTTP code instead of throwing, so a
            // failed check still leaves a usable result.
            if (!odpoved.IsSuccessStatusCode)
            {
                return new VysledekKontrolyAktualizaci(
                    StavKontrolyAktualizaci.ChybaPripojeni,
                    aktualniVerze,
                    null,
                    $"Aktualizační server odpověděl chybou HTTP {httpKod}.",
                    $"Server vrátil stav {httpKod} ({odpoved.ReasonPhrase}). Zkuste to prosím později.",
                    httpKod,
                    stopky.ElapsedMilliseconds,
                    DateTime.Now);
            }

            var json = await odpoved.Content.ReadAsStringAsync(ct);
            var manifest = ParsovatManifest(json);
            // A body that is valid JSON but lacks a version is reported like a network error, with
            // ChybaPripojeni as the state.
            if (manifest == null)
            {
                return new VysledekKontrolyAktualizaci(
                    StavKontrolyAktualizaci.ChybaPripojeni,
                    aktualniVerze,
                    null,
                    "Aktualizační soubor na serveru má neplatný formát.",
                    "Manifest verze.json neobsahuje platné číslo verze.",
                    httpKod,
                    stopky.ElapsedMilliseconds,
                    DateTime.Now);
            }

            return VyhodnotitManifest(manifest, aktualniVerze, httpKod, stopky.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested through ct is rethrown; this filter must come before the
            // TaskCanceledException catch, which would otherwise swallow it.
            throw;
        }
        catch (TaskCanceledException)
        {
            // Reached when the cancellation did not come from ct, which for this client means its
            // 15-second timeout expired.
            stopky.Stop();
            return new VysledekKontrolyAktualizaci(
                StavKontrolyAktualizaci.ChybaPripojeni,
                aktualniVerze,
                null,
                "Vypršel časový limit připojení k aktualizačnímu serveru.",
                "Zkontrolujte připojení k internetu nebo nastavení firewallu a zkuste kontrolu zopakovat.",
                default,
                stopky.ElapsedMilliseconds,
                DateTime.Now);
        }
        catch (HttpRequestException ex)
        {
            // StatusCode on the exception may be null, for example on DNS or connection failures,
            // and then the result carries no code.
            stopky.Stop();
            return new VysledekKontrolyAktualizaci(
                StavKontrolyAktualizaci.ChybaPripojeni,
                aktualniVerze,
                null,
                "Nepodařilo se připojit k aktualizačnímu serveru.",
                $"Zkontrolujte připojení k internetu. Technický detail: {ex.Message}",
                ex.StatusCode is { } statusKod ? (int)statusKod : null,
                stopky.ElapsedMilliseconds,
                DateTime.Now);
        }
        catch (JsonException ex)
        {
            stopky.Stop();
            return new VysledekKontrolyAktualizaci(
                StavKontrolyAktualizaci.ChybaPripojeni,
                aktualniVerze,
                null,
                "Nepodařilo se přečíst informace o aktualizaci ze serveru.",
                $"Neplatná odpověď JSON: {ex.Message}",
                default,
                stopky.ElapsedMilliseconds,
                DateTime.Now);
        }
    }

    /// <summary>
    /// Ověří, že URL ke stažení pochází z důvěryhodného hostu (aktualizace.example) a používá HTTPS.
    /// Chrání proti "otevři jakoukoliv URL" — manifest může být kompromitován.
    /// </summary>
    public static bool JeBezpecnaUrlStazeni(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The leading dot in the suffix check means "xaktualizace.example" does not match, only
        // real subdomains do.
        return string.Equals(uri.Host, "aktualizace.example", StringComparison.OrdinalIgnoreCase)
               || uri.Host.EndsWith(".aktualizace.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stáhne instalátor do dočasného adresáře a ověří jeho kontrolní součet SHA-256.
    /// Žádné UI. Pokud je progress zadaný, hlásí stažené bajty.
    /// Vrací absolutní cestu k staženému souboru.
    /// Vyhodí <see cref="InvalidDataException"/>, pokud hash v manifestu chybí nebo nesouhlasí; <see cref="InvalidOperationException"/>,
    /// když URL ke stažení není důvěryhodná; <see cref="OperationCanceledException"/> při zrušení.
    /// </summary>
    public static async Task<string> StahnoutAOvritInstalatorAsync(ManifestAktualizace manifest, IProgress<(long Stazeno, long Celkem)>? progress, CancellationToken ct = default)
    {
        // Both checks below run before any disk or network work, so a rejected manifest leaves no
        // files behind.
        ArgumentNullException.ThrowIfNull(manifest);

        // Bezpečnostní kontrola URL — aktualizace smí pocházet jen z důvěryhodného hostu přes HTTPS.
        if (!JeBezpecnaUrlStazeni(manifest.UrlStazeni))
        {
            throw new InvalidOperationException(
                "Odkaz ke stažení aktualizace nepochází z důvěryhodné HTTPS adresy aktualizace.example.");
        }

        // Instalátor se přijme jen s ověřeným kontrolním součtem SHA-256 z manifestu.
        if (string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            throw new InvalidDataException(
                "Manifest aktualizace neobsahuje kontrolní součet SHA-256 instalátoru, stažený soubor nelze ověřit.");
        }

        var adresarStahovani = Path.Combine(Path.GetTempPath(), "UcetniAktualizace");
        Directory.CreateDirectory(adresarStahovani);

        // Pokud server vrací .exe s cestou, vezmeme jen název souboru bez adresářové složky.
        var nazevSouboru = Path.GetFileName(new Uri(manifest.UrlStazeni).LocalPath);
        if (string.IsNullOrWhiteSpace(nazevSouboru) || !nazevSouboru.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            nazevSouboru = "Ucetni_Setup_v" + manifest.Verze + ".exe";
        }

        // Bezpečnostní kontrola názvu souboru — nahradit nepovolené znaky (path traversal guard).
        var cistyNazev = new string(nazevSouboru.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var cilovaCesta = Path.Combine(adresarStahovani, cistyNazev);
        // Data is written to a ".downloading" file, and only a file whose hash matched reaches the
        // final name.
        var docasnaCesta = cilovaCesta + ".downloading";

        // Dlouhý timeout jen pro stahování — instalátor má desítky MB.
        using var dlouhyKlient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        dlouhyKlient.DefaultRequestHeaders.UserAgent.ParseAdd("Ucetni/" + ZiskatAktualniVerziAplikace());

        try
        {
            // ResponseHeadersRead lets the body be streamed in chunks instead of buffered whole in
            // memory.
            using var odpoved = await dlouhyKlient.GetAsync(manifest.UrlStazeni, HttpCompletionOption.ResponseHeadersRead, ct);
            odpoved.EnsureSuccessStatusCode();

            // The total falls back to the manifest size when the server sends no Content-Length,
            // and may then be 0; the total stays fixed while stazeno grows.
            var celkem = odpoved.Content.Headers.ContentLength ?? manifest.VelikostBajtu;
            long stazeno = 0;

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            await using (var zdroj = await odpoved.Content.ReadAsStreamAsync(ct))
            await using (var cil = new FileStream(docasnaCesta, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                int nacteno;
                while ((nacteno = await zdroj.ReadAsync(buffer, ct)) > 0)
                {
                    await cil.WriteAsync(buffer.AsMemory(0, nacteno), ct);
                    // Hashing each chunk as it is written avoids reading the file back after the
                    // download.
                    sha.AppendData(buffer, 0, nacteno);
                    stazeno += nacteno;
                    progress?.Report((stazeno, celkem));
                }
            }

            // The file streams are already closed here; that matters because the file was opened
            // with FileShare.None, and the later Move or Delete needs it released.
            var ziskanyHash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            // The manifest hash is trimmed and compared ignoring case, so uppercase hex in the
            // manifest still matches.
            if (!string.Equals(ziskanyHash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Kontrolní součet SHA-256 staženého instalátoru nesouhlasí!\nOčekáváno: {manifest.Sha256}\nStažený soubor: {ziskanyHash}\n\nSoubor byl z bezpečnostních důvodů odstraněn.");
            }

            // Overwriting replaces an earlier download with the same name.
            File.Move(docasnaCesta, cilovaCesta, overwrite: true);
            return cilovaCesta;
        }
        catch
        {
            // Po jakékoli chybě (včetně chyby hashe nebo zrušení) smažeme dočasný poškozený soubor.
            try
            {
                // This runs for the checksum mismatch as well, which is why that error message can
                // say the file was removed.
                if (File.Exists(docasnaCesta)) File.Delete(docasnaCesta);
            }
            catch
            {
                // Ignorovat chyby při mazání dočasného souboru.
            }

            throw;
        }
    }

    /// <summary>
    /// Převede bajty na lidsky čitelný text s jednotkou (B, KB, MB).
    /// </summary>
    public static string FormatovatVelikost(long bajtu)
    {
        // Thresholds run from largest down: 1_572_864 gives 1.5 MB, 2048 gives 2 KB, 512 gives 512
        // B; formatting follows the current culture.
        if (bajtu <= 0) return "neuvedena";
        if (bajtu >= 1_048_576) return $"{bajtu / 1_048_576.0:N1} MB";
        if (bajtu >= 1024) return $"{bajtu / 1024.0:N0} KB";
        return $"{bajtu} B";
    }
}
