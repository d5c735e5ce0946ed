/*
 * Checks licence keys. A key is "UC", two hex digits of the module mask, then the RFC 4648 Base32
 * form (no padding) of an ECDSA P-256 signature in IEEE P1363 form over the SHA-256 of
 * "UCETNI:" + the 8-digit company ID + ":" + the mask. Only the public key is built in; its private
 * half was thrown away when it was made, so no key exists for it and every agenda runs in trial
 * mode.
 */
using System.Security.Cryptography;
using System.Text;

namespace Účetní.Sluzby;

/// <summary>
/// Ověření licenčního klíče vůči IČO firmy.
/// </summary>
public static class LicencniAlgoritmus
{
    private const string AbecedaBase32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private const string VerejnyKlicPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdr9kudrLJAiBPrOK2AuzOfWhB7IU
        RKXh9vo1YWwoq+dkJCmFq5e5SPKOUrUU64dFhIkjD0SPLeOjkX4W7R1JHA==
        -----END PUBLIC KEY-----
        """;

    /// <summary>Major version of this build; the key series it accepts.</summary>
    public static int AktualniHlavniVerzeProgramu => typeof(LicencniAlgoritmus).Assembly.GetName().Version?.Major ?? 1;

    public static (bool Platny, ModulyLicence Moduly) OveritKlic(string? ico, string klic)
        => OveritKlicVerejnymKlicem(ico, klic, VerejnyKlicPem);

    public static VysledekOvereniLicence OveritKlicDetail(string? ico, string klic)
    {
        var (platny, moduly) = OveritKlic(ico, klic);
        return new VysledekOvereniLicence(platny, moduly, false, platny ? AktualniHlavniVerzeProgramu : null, null);
    }

    public static string PopisModulu(ModulyLicence moduly)
    {
        var nazvy = new List<string>();
        if (moduly.HasFlag(ModulyLicence.Agenda)) nazvy.Add("Agenda");
        if (moduly.HasFlag(ModulyLicence.Sklad)) nazvy.Add("Sklad");
        if (moduly.HasFlag(ModulyLicence.Servis)) nazvy.Add("Servis");
        if (moduly.HasFlag(ModulyLicence.Dane)) nazvy.Add("Daně");
        return nazvy.Count == 0 ? "Žádné moduly" : string.Join(", ", nazvy);
    }

    private static (bool Platny, ModulyLicence Moduly) OveritKlicVerejnymKlicem(string? ico, string klic, string verejnyPem)
    {
        var text = (klic ?? string.Empty).Trim().ToUpperInvariant();
        var cisloIco = new string((ico ?? string.Empty).Where(char.IsAsciiDigit).ToArray()).PadLeft(8, '0');
        if (text.Length < 5 || !text.StartsWith("UC", StringComparison.Ordinal) || cisloIco.Length != 8
            || !int.TryParse(text.AsSpan(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var maska))
            return (false, ModulyLicence.Zadne);

        var podpis = DekodovatBase32(text[4..]);
        if (podpis is null || podpis.Length != 64)
            return (false, ModulyLicence.Zadne);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(verejnyPem);
        var data = Encoding.UTF8.GetBytes("UCETNI:" + cisloIco + ":" + text[2..4]);
        return ecdsa.VerifyData(data, podpis, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            ? (true, (ModulyLicence)maska)
            : (false, ModulyLicence.Zadne);
    }

    /// <summary>
    /// Returns null for a character outside the alphabet or for non-zero padding bits, so one key
    /// has exactly one written form.
    /// </summary>
    private static byte[]? DekodovatBase32(string text)
    {
        var vystup = new List<byte>();
        int buffer = 0, bity = 0;
        foreach (var znak in text)
        {
            var hodnota = AbecedaBase32.IndexOf(znak);
            if (hodnota < 0) return null;
            buffer = (buffer << 5) | hodnota;
            bity += 5;
            if (bity >= 8)
            {
                bity -= 8;
                vystup.Add((byte)(buffer >> bity));
            }
        }
        return (buffer & ((1 << bity) - 1)) == 0 ? vystup.ToArray() : null;
    }
}
