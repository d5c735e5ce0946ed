/*
 * Draws reusable QuestPDF blocks for the accountant's reports: a section heading with a coloured
 * left bar, a table of totals per posting template, and a zebra-striped table of open invoices
 * with a computed total. Two string helpers build a one-line company address and a signed
 * difference. Each drawing method takes an IContainer from its caller and fills it with one nested
 * composition, so it needs a fresh, still-empty container. Money and dates are formatted through
 * the class's Penize and Datum helpers.
 */
using Účetní.Modely;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Účetní.Sluzby;

/// <summary>
/// Helpery PdfTiskSluzba — sdílené bloky do účetních sestav.
/// </summary>
public static partial class PdfTiskSluzba
{
    // ============================================================
    // PODKLADY PRO ÚČETNÍ — sdílené PDF bloky
    // ============================================================

    /// <summary>
    /// Nadpis oddílu uvnitř sestavy s barevným pruhem vlevo.
    /// </summary>
    private static void VykreslitNadpisOddilu(IContainer container, string nazev, string barva)
    {
        // The single colour argument paints both the 3.5-point left border and the heading text,
        // so one value ties the bar and the title together.
        container
            .Background("#EEF2F7")
            .BorderLeft(3.5f).BorderColor(barva)
            .PaddingVertical(4).PaddingHorizontal(8)
            .Text(nazev)
            .FontSize(9)
            .Bold()
            .FontColor(barva);
    }

    /// <summary>
    /// Tabulka úhrnných součtů podle předkontací.
    /// </summary>
    private static void VykreslitTabulkuRozpisu(
        IContainer container, string nadpis,
        IReadOnlyList<RozpisPredkontacePodkladu> radky,
        decimal celkem, string barvaTextu, string barvaSouctu)
    {
        // The total row shows celkem exactly as passed in; it is not summed from radky here, so
        // the caller must keep it consistent with the rows.
        container.Border(0.6f).BorderColor("#CBD5E1").Column(col =>
        {
            col.Item().Background("#F1F5F9").BorderBottom(0.6f).BorderColor("#CBD5E1")
                .PaddingHorizontal(6).PaddingVertical(3.5f)
                .Text(nadpis).FontSize(7.8f).Bold().FontColor("#0F172A");

            // With no rows only the placeholder is added. The return leaves just the column
            // lambda, so the heading stays but neither the table nor the caller's total appears.
            if (radky.Count == 0)
            {
                col.Item().Padding(6).Text("Žádné zaúčtované záznamy.").FontSize(7.5f).Italic().FontColor("#64748B");
                return;
            }

            col.Item().Table(t =>
            {
                t.ColumnsDefinition(c =>
                {
                    // Three fixed widths (52, 26 and 72 points) and one relative column that takes
                    // the remaining width, so long template names wrap instead of squeezing the
                    // code, count or amount.
                    c.ConstantColumn(52);
                    c.RelativeColumn();
                    c.ConstantColumn(26);
                    c.ConstantColumn(72);
                });
                // QuestPDF repeats header cells on every page the table spans.
                t.Header(h =>
                {
                    h.Cell().Background("#F8FAFC").BorderBottom(0.5f).BorderColor("#CBD5E1").Padding(2.5f).Text("Zkratka").FontSize(7.1f).Bold();
                    h.Cell().Background("#F8FAFC").BorderBottom(0.5f).BorderColor("#CBD5E1").Padding(2.5f).Text("Předkontace").FontSize(7.1f).Bold();
                    h.Cell().Background("#F8FAFC").BorderBottom(0.5f).BorderColor("#CBD5E1").Padding(2.5f).AlignCenter().Text("Ks").FontSize(7.1f).Bold();
                    h.Cell().Background("#F8FAFC").BorderBottom(0.5f).BorderColor("#CBD5E1").Padding(2.5f).AlignRight().Text("Celkem").FontSize(7.1f).Bold();
                });
                foreach (var b in radky)
                {
                    t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).Text(b.Zkratka).FontSize(7.3f).SemiBold();
                    t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).Text(b.Nazev).FontSize(7.3f);
                    t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).AlignCenter().Text(b.PocetZaznamu.ToString()).FontSize(7.3f);
                    t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).AlignRight().Text(Penize(b.Celkem)).FontSize(7.3f);
                }
                // Cells fill the four columns left to right. Spanning three places the label under
                // code, name and count, and leaves the amount alone under the Celkem header.
                t.Cell().ColumnSpan(3).Background(barvaSouctu).BorderTop(0.7f).BorderColor("#CBD5E1")
                    .Padding(3).Text("Celkem").FontSize(7.6f).Bold().FontColor(barvaTextu);
                t.Cell().Background(barvaSouctu).BorderTop(0.7f).BorderColor("#CBD5E1")
                    .Padding(3).AlignRight().Text(Penize(celkem)).FontSize(7.6f).Bold().FontColor(barvaTextu);
            });
        });
    }

    /// <summary>
    /// Soupis otevřených faktur se součtem zbývajících částek.
    /// </summary>
    private static void VykreslitSoupisFaktur(
        IContainer container, string nadpis, string sloupecPartner,
        IReadOnlyList<OtevrenaFakturaPodklad> faktury,
        string prazdnyText, string barvaAkcentu)
    {
        container.Column(col =>
        {
            col.Spacing(4);
            col.Item().Text(nadpis).FontSize(9).Bold().FontColor(barvaAkcentu);
            // An empty list gets only the caller's prazdnyText in a bordered box below the
            // heading, with no table or total.
            if (faktury.Count == 0)
            {
                col.Item().Background("#F8FAFC").Border(0.6f).BorderColor("#CBD5E1").Padding(6)
                    .Text(prazdnyText).FontSize(7.8f).Italic().FontColor("#475569");
                return;
            }
            col.Item().Table(t =>
            {
                t.ColumnsDefinition(c =>
                {
                    // Five fixed columns plus a relative partner column weighted 2.1, which is the
                    // only one that grows with page width.
                    c.ConstantColumn(92);
                    c.RelativeColumn(2.1f);
                    c.ConstantColumn(58);
                    c.ConstantColumn(60);
                    c.ConstantColumn(60);
                    c.ConstantColumn(86);
                });
                t.Header(h =>
                {
                    h.Cell().Background("#E2E8F0").Padding(3.5f).Text("Číslo dokladu").FontSize(7.6f).Bold();
                    h.Cell().Background("#E2E8F0").Padding(3.5f).Text(sloupecPartner).FontSize(7.6f).Bold();
                    h.Cell().Background("#E2E8F0").Padding(3.5f).AlignCenter().Text("IČO").FontSize(7.6f).Bold();
                    h.Cell().Background("#E2E8F0").Padding(3.5f).AlignCenter().Text("Vystaveno").FontSize(7.6f).Bold();
                    h.Cell().Background("#E2E8F0").Padding(3.5f).AlignCenter().Text("Splatnost").FontSize(7.6f).Bold();
                    h.Cell().Background("#E2E8F0").Padding(3.5f).AlignRight().Text("Zbývá uhradit").FontSize(7.6f).Bold();
                });
                for (int i = 0; i < faktury.Count; i++)
                {
                    var f = faktury[i];
                    // Row 0 is white, row 1 light grey, row 2 white again, alternating by index
                    // parity. The cast gives both branches of the conditional the same string
                    // type.
                    var zebra = i % 2 == 1 ? "#F8FAFC" : (string)Colors.White;
                    t.Cell().Background(zebra).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3).Text(f.CisloDokladu).FontSize(7.5f).SemiBold();
                    t.Cell().Background(zebra).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3).Text(f.PartnerNazev).FontSize(7.5f);
                    t.Cell().Background(zebra).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3).AlignCenter().Text(f.PartnerIco).FontSize(7.5f);
                    t.Cell().Background(zebra).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3).AlignCenter().Text(Datum(f.DatumVystaveni)).FontSize(7.5f);
                    t.Cell().Background(zebra).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3).AlignCenter().Text(Datum(f.DatumSplatnosti)).FontSize(7.5f);
                    t.Cell().Background(zebra).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3).AlignRight().Text(Penize(f.ZbyvaUhradit)).FontSize(7.5f).SemiBold();
                }
                // An exact, case-sensitive match on the red accent picks a pale red fill and
                // border. Any other accent falls back to the blue pair, including the same red
                // written in lower case.
                var barvaPozadi = barvaAkcentu == "#991B1B" ? "#FEF2F2" : "#EFF6FF";
                var barvaOhraniceni = barvaAkcentu == "#991B1B" ? "#FCA5A5" : "#93C5FD";
                // The label spans the first five columns, leaving the sixth for the sum under
                // "Zbývá uhradit"; the count is the number of listed rows.
                t.Cell().ColumnSpan(5).Background(barvaPozadi).BorderTop(0.8f).BorderColor(barvaOhraniceni)
                    .Padding(3.5f).Text($"Celkem ({faktury.Count} dokladů)").FontSize(7.8f).Bold().FontColor(barvaAkcentu);
                // Unlike the template table, this total is summed here from the rows'
                // ZbyvaUhradit, so it matches the rows shown.
                t.Cell().Background(barvaPozadi).BorderTop(0.8f).BorderColor(barvaOhraniceni)
                    .Padding(3.5f).AlignRight().Text(Penize(faktury.Sum(f => f.ZbyvaUhradit))).FontSize(7.8f).Bold().FontColor(barvaAkcentu);
            });
        });
    }

    /// <summary>
    /// Adresa firmy slepená do jedné řádky.
    /// </summary>
    private static string SestavitAdresuJednoradkove(MojeFirma f)
    {
        // Parts are added only when present and joined with ", ". For example, "Dlouhá 5", "110
        // 00" and "Praha" give "Dlouhá 5, 110 00 Praha". A missing street gives "110 00 Praha",
        // and nothing filled gives an empty string.
        var casti = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.Ulice)) casti.Add(f.Ulice.Trim());
        // Trim removes the joining space when PSC or city is missing. When both are missing it
        // leaves an empty string, which the next check drops.
        var mesto = $"{f.Psc} {f.Mesto}".Trim();
        if (!string.IsNullOrWhiteSpace(mesto)) casti.Add(mesto);
        return string.Join(", ", casti);
    }

    /// <summary>
    /// Rozdíl s explicitním plus u kladné hodnoty.
    /// </summary>
    private static string FormatovatRozdil(decimal rozdil)
    {
        // Zero returns a fixed literal without calling Penize and without a sign.
        if (rozdil == 0) return "0,00 Kč";
        // Only positive values get "+", so 150 becomes "+" followed by Penize(150). Negative
        // values get no prefix here, so any minus sign comes from Penize.
        var znak = rozdil > 0 ? "+" : string.Empty;
        return znak + Penize(rozdil);
    }
}
