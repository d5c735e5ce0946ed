// Stand-in for QuestPDF (not served): page images are rendered from the PDF that GeneratePdf makes,
// through the PDFtoImage package (PDFium).
namespace QuestPDF.Elements
{
    internal static class PageImages
    {
        public static IEnumerable<byte[]> Render(byte[] pdf, int dpi)
        {
            var pages = PDFtoImage.Conversion.GetPageCount(pdf);
            for (var i = 0; i < pages; i++)
            {
                using var ms = new MemoryStream();
                PDFtoImage.Conversion.SavePng(ms, pdf, i, options: new PDFtoImage.RenderOptions(Dpi: dpi));
                yield return ms.ToArray();
            }
        }
    }
}
