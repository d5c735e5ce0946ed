/*
 * Extracts text from a PDF file. It first reads the embedded text layer with PdfPig. It falls back
 * to Windows OCR with a Czech recognizer when that layer fails to load or holds fewer than twenty
 * letters or digits. The returned record's flag tells which of the two paths produced the text.
 * OCR renders every page, recognizes it, and writes its lines under a per-page header.
 */
using PdfPigPdfDocument = UglyToad.PdfPig.PdfDocument;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using WindowsPdfDocument = Windows.Data.Pdf.PdfDocument;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Účetní.Sluzby;

public static class OcrPdfFakturySluzba
{
    /// <summary>
    /// Documents with more pages are rejected outright rather than partly read, so a 21-page scan
    /// throws before any page is rendered.
    /// </summary>
    private const uint MaxPocetStran = 20;

    public static async Task<VysledekCteniPdf> NacistText(string cesta)
    {
        var textovaVrstva = ZkusitNacistTextovouVrstva(cesta);
        // Letters and digits decide usability, so a layer holding just "Faktura č. 15" counts only
        // 10 and still goes to OCR; a null from a broken layer also goes to OCR.
        if (MaPouzitelnyText(textovaVrstva))
        {
            // False marks text taken from the text layer; the null-forgiving operator holds
            // because MaPouzitelnyText rejects null.
            return new VysledekCteniPdf(textovaVrstva!, false);
        }

        return new VysledekCteniPdf(await RozpoznatTextCesky(cesta), true);
    }

    private static string? ZkusitNacistTextovouVrstva(string cesta)
    {
        try
        {
            using var dokument = PdfPigPdfDocument.Open(cesta);
            return string.Join(
                Environment.NewLine,
                dokument.GetPages().Select(strana => ContentOrderTextExtractor.GetText(strana)));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // PDF může mít poškozenou textovou vrstvu; v takovém případě záložní OCR dokument prozkoumá rastrově.
            return null;
        }
    }

    private static bool MaPouzitelnyText(string? text)
    {
        return !string.IsNullOrWhiteSpace(text)
            && text.Count(char.IsLetterOrDigit) >= 20;
    }

    private static async Task<string> RozpoznatTextCesky(string cesta)
    {
        // Picks the first installed recognizer whose tag begins with "cs" in any letter case;
        // without one the user is told to install Czech or enter the data by hand.
        var jazyk = OcrEngine.AvailableRecognizerLanguages
            .FirstOrDefault(j => j.LanguageTag.StartsWith("cs", StringComparison.OrdinalIgnoreCase));

        if (jazyk is null)
        {
            throw new InvalidOperationException(
                "V systému Windows není dostupný český OCR jazykový balíček. " +
                "Nainstalujte češtinu pro rozpoznávání textu v Nastavení Windows, " +
                "nebo pokračujte ručním zadáním podle přiloženého PDF.");
        }

        var ocrEnginge = OcrEngine.TryCreateFromLanguage(jazyk)
            ?? throw new InvalidOperationException("Windows nedokázal vytvořit český OCR modul.");

        var souborPdf = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(cesta));
        var dokumentPdf = await WindowsPdfDocument.LoadFromFileAsync(souborPdf);

        if (dokumentPdf.PageCount == 0)
        {
            throw new InvalidDataException("PDF neobsahuje žádné stránky.");
        }

        if (dokumentPdf.PageCount > MaxPocetStran)
        {
            throw new InvalidDataException($"OCR je omezeno na {MaxPocetStran} stran na jeden dokument.");
        }

        var rozpoznanyText = new System.Text.StringBuilder();
        // Pages are indexed from zero, so each header shows the index plus one.
        for (uint cisloStrany = 0; cisloStrany < dokumentPdf.PageCount; cisloStrany++)
        {
            using var strana = dokumentPdf.GetPage(cisloStrany);
            using var obrazek = new InMemoryRandomAccessStream();

            // Each page is rendered 2000 pixels wide into memory, then decoded into a BGRA8
            // premultiplied bitmap for the OCR engine.
            await strana.RenderToStreamAsync(
                obrazek,
                new PdfPageRenderOptions { DestinationWidth = 2000 });

            var decoder = await BitmapDecoder.CreateAsync(obrazek);
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);

            var varianta = await ocrEnginge.RecognizeAsync(softwareBitmap);
            rozpoznanyText.AppendLine($"--- Strana {cisloStrany + 1} ---");
            foreach (var radek in varianta.Lines)
            {
                rozpoznanyText.AppendLine(radek.Text);
            }
        }

        var vysledek = rozpoznanyText.ToString().Trim();
        if (string.IsNullOrWhiteSpace(vysledek))
        {
            throw new InvalidDataException(
                "OCR z PDF nerozpoznalo žádný text. Zkontrolujte čitelnost dokumentu a údaje zadejte ručně.");
        }

        return vysledek;
    }
}
