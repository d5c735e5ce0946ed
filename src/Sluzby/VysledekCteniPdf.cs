using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Geometry;

namespace Účetní.Sluzby;

/// <summary>Vysledek textu PDF včetně informace, zda bylo použito OCR čtení.</summary>
public sealed record VysledekCteniPdf(string Text, bool PouzitoOcr);
