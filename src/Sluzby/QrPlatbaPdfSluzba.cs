/*
 * Loads a PDF by path, renders up to the first MaxPocetStran pages at 2400 pixels wide, converts
 * each page's pixels to RGB and has ZXing decode every barcode on it. Text starting with "SPD*" is
 * parsed as a QR payment record, and the first such record wins. From the linear formats, the
 * first text that passes the document-number filter is kept. The result is null when neither was
 * found; otherwise it is the payment data, or an all-null record, carrying that candidate.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using ZXing;

namespace Účetní.Sluzby;

public static class QrPlatbaPdfSluzba
{
    private const uint MaxPocetStran = 20;

    public static async Task<UdajeQrPlatby?> NacistAsync(string cesta)
    {
        StorageFile soubor = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(cesta));
        PdfDocument dokument = await PdfDocument.LoadFromFileAsync(soubor);
        BarcodeReaderGeneric ctecka = new()
        {
            Options = new ZXing.Common.DecodingOptions { TryHarder = true }
        };

        UdajeQrPlatby? nalezeno = null;
        string? kandidatCislaDokladu = null;
        uint pocetStran = Math.Min(dokument.PageCount, MaxPocetStran);
        for (uint i = 0; i < pocetStran; i++)
        {
            using PdfPage stranka = dokument.GetPage(i);
            using InMemoryRandomAccessStream pamet = new();
            await stranka.RenderToStreamAsync(pamet, new PdfPageRenderOptions { DestinationWidth = 2400 });
            BitmapDecoder dekoder = await BitmapDecoder.CreateAsync(pamet);
            PixelDataProvider pixely = await dekoder.GetPixelDataAsync(
                BitmapPixelFormat.Rgba8,
                BitmapAlphaMode.Straight,
                new BitmapTransform(),
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);

            byte[] rgba = pixely.DetachPixelData();
            // RGB24 needs three bytes per pixel, so alpha is dropped. For example, a 2400×3000
            // page gives 28,800,000 RGBA bytes and 21,600,000 RGB bytes.
            byte[] rgb = new byte[(rgba.Length / 4) * 3];
            int index = 0;
            for (int p = 0; p < rgba.Length; p += 4)
            {
                rgb[index++] = rgba[p];
                rgb[index++] = rgba[p + 1];
                rgb[index++] = rgba[p + 2];
            }

            // Width and height come from the same decoder as the pixels, so they match the buffer
            // layout.
            RGBLuminanceSource zdroj = new(rgb, (int)dekoder.PixelWidth, (int)dekoder.PixelHeight, RGBLuminanceSource.BitmapFormat.RGB24);
            Result[]? vysledky = ctecka.DecodeMultiple(zdroj);
            foreach (Result? vysledek in vysledky ?? [])
            {
                UdajeQrPlatby? udaje = Parsovat(vysledek.Text);
                if (udaje is not null)
                {
                    // Later payment codes are ignored; only the first one found across all pages
                    // is kept.
                    nalezeno ??= udaje;
                }
                else if ((vysledek.BarcodeFormat == BarcodeFormat.CODE_128 ||
                          vysledek.BarcodeFormat == BarcodeFormat.CODE_39 ||
                          vysledek.BarcodeFormat == BarcodeFormat.CODABAR ||
                          vysledek.BarcodeFormat == BarcodeFormat.ITF) &&
                         kandidatCislaDokladu is null)
                {
                    // If this returns null, the candidate stays empty and a later linear barcode
                    // can still fill it.
                    kandidatCislaDokladu = KandidatCislaDokladu(vysledek.Text);
                }
            }
        }

        if (nalezeno is null && kandidatCislaDokladu is null) return null;
        // The with expression sets the document number on a copy. The payment fields stay null
        // when only a linear barcode was seen.
        return (nalezeno ?? new UdajeQrPlatby(null, null, null, null)) with { CisloDokladuZCarovehoKodu = kandidatCislaDokladu };
    }

    private static UdajeQrPlatby? Parsovat(string text)
    {
        if (!text.StartsWith("SPD*", StringComparison.OrdinalIgnoreCase)) return null;
        string? variabilniSymbol = Hodnota(text, "X-VS");
        string? konstantniSymbol = Hodnota(text, "X-KS");
        // A missing or unparsable AM value gives a null amount. The invariant culture means
        // "450.50" is read with a decimal point.
        decimal? castka = decimal.TryParse(Hodnota(text, "AM"), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal hodnotaCastky) ? hodnotaCastky : null;
        return new UdajeQrPlatby(variabilniSymbol, konstantniSymbol, castka, null);
    }

    private static string? KandidatCislaDokladu(string text)
    {
        string hodnota = text.Trim();
        int delka = hodnota.Length;
        // A value must be 4–32 characters, start with a letter or digit, use only letters, digits
        // and ./_-, contain a digit and not start with SPD. For example, "FV-17/001" passes and
        // "ABCD" fails.
        if (delka is < 4 or > 32) return null;
        if (!Regex.IsMatch(hodnota, "^[A-Z0-9][A-Z0-9./_-]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return null;
        if (!hodnota.Any(char.IsDigit) || hodnota.StartsWith("SPD", StringComparison.OrdinalIgnoreCase)) return null;
        return hodnota;
    }

    private static string? Hodnota(string text, string klic)
    {
        // The key must be at the start of the text or follow a '*', and the value runs to the next
        // '*'. In "SPD*1.0*AM:450.00*X-VS:123", the key "AM" yields "450.00".
        Match shoda = Regex.Match(text, @"(?:^|\*)" + Regex.Escape(klic) + @":([^*]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return shoda.Success ? shoda.Groups[1].Value.Trim() : null;
    }
}
