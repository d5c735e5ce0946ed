/*
 * Builds, with QuestPDF, the support document for a sole trader's tax return from one prepared
 * DanovePodkladyData object. It uses a single A4 page definition whose content flows over as many
 * physical pages as needed. Amounts are read ready-made from that object, except the start-to-end
 * differences in section 2 and the total purchase price of assets in use, which are computed here.
 * Amounts, dates and differences are formatted by the helpers Penize, Datum and FormatovatRozdil.
 * The header with the company identity and period badge, and the footer with page numbering,
 * repeat on each page. The content column runs in a fixed order: section 1 (income, expenses, tax
 * base, non-tax movements), section 2 (asset and liability balances), a forced page break, section
 * 3 (open invoices and assets in use) and the signature block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Účetní.Sluzby
{
    public static partial class PdfTiskSluzba
    {
        // ═════════════════════════════════════════════════════════════════════════
        //  PŘÍPRAVA PODKLADŮ A TISK (pro dílčí základ daně z příjmů fyzických osob § 7 ZDP)
        // ═════════════════════════════════════════════════════════════════════════

        private static IDocument VytvoritDokumentDanovychPodkladu(DanovePodkladyData data)
        {
            // The company row feeds the header, the footer and the signature block. Most of its
            // text fields are tested with IsNullOrWhiteSpace and replaced by a dash or a dotted
            // blank when empty; Nazev is printed as it is in the header and under the signature
            // line.
            var firma = data.Firma;
            // One accent colour is shared by the title, the period badge, the section headings,
            // the section 2 table header and the total rows, so changing this constant recolours
            // all of them together.
            const string primarni = "#0F3D6E";

            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    // A4 is about 595 pt wide, so 28 pt horizontal margins leave roughly 539 pt of
                    // usable width. The fixed-width columns below (the 128 pt badge, the
                    // 105/105/95 pt balance columns, the 255 pt totals cell) are sized against
                    // that width.
                    page.Size(PageSizes.A4);
                    page.MarginHorizontal(28);
                    page.MarginVertical(22);

                    // Default style inherited by every text that sets no style of its own; the
                    // explicit FontSize and FontColor calls below override the 8.3 pt dark
                    // default.
                    page.DefaultTextStyle(t => t.FontFamily(new[] { "Segoe UI" }).FontSize(8.3f).FontColor("#0F172A"));

                    // ────────────────────────────────────────────────────────────
                    //  HLAVIČKA – Firma + metadata přiznání
                    // ────────────────────────────────────────────────────────────
                    page.Header().Column(hdr =>
                    {
                        // The header row holds an optional 58 pt logo, the identity column with
                        // relative weight 1.35 and a fixed 128 pt badge. The relative item gets
                        // whatever width remains after the constant items. The logo is added only
                        // when the byte array is non-null and non-empty, because the `is { Length:
                        // > 0 }` pattern is false for null.
                        hdr.Item().Row(row =>
                        {
                            // Vlastní logo / favicon z řádku Firma
                            if (firma.LogoObrazek is { Length: > 0 })
                                row.ConstantItem(58).PaddingRight(8).AlignMiddle().Height(40).Image(firma.LogoObrazek).FitArea();

                            // ── Levá část: Identita firmy ──
                            row.RelativeItem(1.35f).Column(c =>
                            {
                                c.Item().Text("PODKLADY PRO DAŇOVÉ PŘIZNÁNÍ (DPFO – § 7)")
                                    .FontSize(12.5f).Bold().FontColor(primarni);

                                c.Item().PaddingTop(2).Text(firma.Nazev).FontSize(9.5f).Bold().FontColor("#0F172A");

                                // The address line is added only when the assembled text is not
                                // blank, so a company without an address leaves no empty gap under
                                // its name.
                                var adresa = SestavitAdresuJednoradkove(firma);
                                if (!string.IsNullOrWhiteSpace(adresa))
                                    c.Item().Text(adresa).FontSize(7.8f).FontColor("#475569");

                                // A missing IČO prints as a dash, so the identification line is
                                // never left with an empty value.
                                var identifikace = $"IČO: {(string.IsNullOrWhiteSpace(firma.Ico) ? "—" : firma.Ico)}";
                                // The VAT-payer wording needs both the JePlatceDph flag and a
                                // non-blank DIČ. For example, JePlatceDph true with a blank DIČ
                                // produces "Neplátce DPH", the same as a non-payer.
                                identifikace += data.JePlatceDph && !string.IsNullOrWhiteSpace(firma.Dic)
                                    ? $"   |   DIČ: {firma.Dic} (Plátce DPH)"
                                    : "   |   Neplátce DPH";
                                c.Item().Text(identifikace).FontSize(7.8f).FontColor("#475569");

                                // Only the non-blank contact parts are collected, so the separator
                                // appears only between existing values. For example, phone and web
                                // alone give "Tel.: … | web" with no dangling separators.
                                var kontakt = new List<string>();
                                if (!string.IsNullOrWhiteSpace(firma.Telefon)) kontakt.Add($"Tel.: {firma.Telefon}");
                                if (!string.IsNullOrWhiteSpace(firma.Email)) kontakt.Add($"E-mail: {firma.Email}");
                                if (!string.IsNullOrWhiteSpace(firma.Web)) kontakt.Add(firma.Web);

                                // When no phone, e-mail or web is filled in, the contact line is
                                // skipped entirely instead of printing an empty text.
                                if (kontakt.Count > 0)
                                    c.Item().Text(string.Join("   |   ", kontakt)).FontSize(7.5f).FontColor("#475569");
                            });

                            // ── Pravá část: Zúčtovací období ──
                            row.ConstantItem(128).AlignRight().AlignMiddle().Column(badge =>
                            {
                                badge.Item()
                                    .Background("#EFF6FF").Border(1).BorderColor("#93C5FD")
                                    .PaddingVertical(6).PaddingHorizontal(8)
                                    .Column(b =>
                                    {
                                        b.Item().AlignCenter().Text("ZDAŇOVACÍ OBDOBÍ")
                                            .FontSize(6.8f).Bold().FontColor("#1D4ED8");

                                        b.Item().AlignCenter().Text($"Účetní rok: {data.UcetniRok}")
                                            .FontSize(10.5f).Bold().FontColor(primarni);

                                        // A locked year is shown in green and an open year in
                                        // neutral grey; the same JeRokUzamcen flag drives both the
                                        // text and the colour.
                                        b.Item().AlignCenter().Text(data.JeRokUzamcen ? "Stav roku: Uzamčen" : "Stav roku: Otevřen")
                                            .FontSize(7).FontColor(data.JeRokUzamcen ? "#047857" : "#475569");
                                    });
                            });
                        });

                        // The accent-coloured rule closes the header. Because it belongs to the
                        // header, it repeats under the header on every page.
                        hdr.Item().PaddingTop(6).PaddingBottom(6).LineHorizontal(1.2f).LineColor(primarni);
                    });

                    // ────────────────────────────────────────────────────────────
                    //  PATIČKA STRÁNKY
                    // ────────────────────────────────────────────────────────────
                    page.Footer().Column(ftr =>
                    {
                        // A thin grey rule separates the footer from the page content on every
                        // page.
                        ftr.Item().PaddingTop(4).LineHorizontal(0.8f).LineColor("#CBD5E1");

                        ftr.Item().PaddingTop(4).Row(r =>
                        {
                            // The same dash fallbacks as in the header keep the footer line
                            // readable when the company name or IČO is blank.
                            var nazev = string.IsNullOrWhiteSpace(firma.Nazev) ? "—" : firma.Nazev;
                            var ico = string.IsNullOrWhiteSpace(firma.Ico) ? "—" : firma.Ico;

                            r.RelativeItem(1.35f).AlignLeft().Text($"Účetní rok: {data.UcetniRok} | {nazev} (IČO: {ico})")
                                .FontSize(7.2f).FontColor("#475569");

                            // The generation timestamp is printed with hours and minutes. The
                            // signature block reuses the same DatumGenerovani without the time, so
                            // both dates in the document always agree.
                            r.RelativeItem(1.05f).AlignCenter().Text($"Vygenerováno a vytištěno: {data.DatumGenerovani:dd.MM.yyyy HH:mm}")
                                .FontSize(7.2f).FontColor("#475569");

                            // The page counter sits in a fixed 82 pt cell. CurrentPageNumber and
                            // TotalPages are filled in by QuestPDF while rendering, so page 2 of a
                            // 3-page output reads "Strana 2 z 3".
                            r.ConstantItem(82).AlignRight().Text(t =>
                            {
                                t.DefaultTextStyle(s => s.FontSize(7.2f).FontColor("#475569"));
                                t.Span("Strana ");
                                t.CurrentPageNumber().Bold().FontColor("#0F172A");
                                t.Span(" z ");
                                t.TotalPages().Bold().FontColor("#0F172A");
                            });
                        });
                    });

                    // ────────────────────────────────────────────────────────────
                    //  OBSAH DOKUMENTU
                    // ────────────────────────────────────────────────────────────
                    page.Content().Column(col =>
                    {
                        // A 7 pt gap is placed between every top-level block of the content
                        // column.
                        col.Spacing(7);

                        // ────────────────────────────────────────────────────────
                        //  ODDÍL 1 – PŘÍJMY / VÝDAJE / ZÁKLAD
                        // ────────────────────────────────────────────────────────
                        if (data.PocetNezarazenychZaznamu > 0)
                        {
                            // The amber warning appears only when the data reports at least one
                            // cash-book record without a posting code; with a count of 0 the
                            // section starts directly with its heading.
                            col.Item()
                                .Background("#FFFBEB").Border(0.8f).BorderColor("#F59E0B")
                                .PaddingVertical(4).PaddingHorizontal(8)
                                .Text($"Upozornění: V peněžním deníku za rok {data.UcetniRok} je {data.PocetNezarazenychZaznamu} " +
                                      "nezařazených dokladů bez předkontace. Doporučujeme je před podáním přiznání zkontrolovat.")
                                .FontSize(7.6f).SemiBold().FontColor("#92400E");
                        }

                        // Section 1 heading, drawn by the shared heading helper in the accent
                        // colour.
                        col.Item().Element(e => VykreslitNadpisOddilu(e, "ODDÍL 1 – PŘÍJMY, VÝDAJE A DAŇOVÝ ZÁKLAD (§ 7 ZDP)", primarni));

                        // One bordered box groups the expense-mode line, the three KPI cards and,
                        // for the flat-rate mode only, the informative note below the line.
                        col.Item()
                            .Border(0.8f).BorderColor("#BFDBFE").Background("#F8FAFC")
                            .Padding(7)
                            .Column(box =>
                            {
                                // rezimPopis depends on JePausalniRezim. In flat-rate mode it
                                // states the percentage and adds the statutory cap only when
                                // ZakonnyStropPausalu has a value: 60 with a cap gives "Výdajový
                                // paušál 60 % (zákonný strop …)", and without a cap only the
                                // percentage. Otherwise it names actual expenses from the tax
                                // records.
                                box.Spacing(4);

                                // Režim daňových výdajů
                                var rezimPopis = data.JePausalniRezim
                                    ? $"Výdajový paušál {data.PausalProcento} %" + (data.ZakonnyStropPausalu.HasValue ? $" (zákonný strop {Penize(data.ZakonnyStropPausalu.Value)})" : string.Empty)
                                    : "Skutečné daňové výdaje (daňová evidence)";

                                box.Item().Row(r =>
                                {
                                    r.RelativeItem().Text(t =>
                                    {
                                        t.Span("Režim uplatnění výdajů: ").FontSize(7.8f).FontColor("#475569");
                                        t.Span(rezimPopis).FontSize(8.1f).Bold().FontColor(primarni);
                                    });
                                });

                                // Přehled příjmů, výdajů a základu
                                box.Item().Row(kpi =>
                                {
                                    // Three equal-width cards, separated by 8 pt, show income,
                                    // claimed expenses and the tax base.
                                    kpi.Spacing(8);

                                    // Daňové příjmy
                                    kpi.RelativeItem().Background(Colors.White).Border(0.6f).BorderColor("#CBD5E1").Padding(6).Column(k =>
                                    {
                                        k.Item().Text("Daňové příjmy (§ 7)").FontSize(7.4f).FontColor("#475569");
                                        k.Item().PaddingTop(2).Text(Penize(data.DanovePrijmy)).FontSize(11).Bold().FontColor("#047857");
                                    });

                                    // Uplatněné výdaje / paušál
                                    kpi.RelativeItem().Background(Colors.White).Border(0.6f).BorderColor("#CBD5E1").Padding(6).Column(k =>
                                    {
                                        // The label switches with the mode, but the amount is
                                        // always UplatneneVydaje. This is the claimed figure (the
                                        // flat-rate amount in flat-rate mode), not the actual
                                        // expenses.
                                        var popis = data.JePausalniRezim ? $"Uplatněné paušální výdaje ({data.PausalProcento} %)" : "Uplatněné skutečné výdaje";
                                        k.Item().Text(popis).FontSize(7.4f).FontColor("#475569");
                                        k.Item().PaddingTop(2).Text(Penize(data.UplatneneVydaje)).FontSize(11).Bold().FontColor("#B91C1C");
                                    });

                                    // Základ daně
                                    kpi.RelativeItem().Background("#ECFDF5").Border(0.9f).BorderColor("#34D399").Padding(6).Column(k =>
                                    {
                                        // A negative base switches both the label to the loss
                                        // wording and the amount colour to red. A base of exactly
                                        // zero counts as non-negative and keeps the green
                                        // partial-base label.
                                        var popis = data.DanovyZaklad < 0 ? "Daňový základ (ztráta) § 7" : "Dílčí daňový základ (§ 7)";
                                        k.Item().Text(popis).FontSize(7.4f).Bold().FontColor("#065F46");
                                        k.Item().PaddingTop(2).Text(Penize(data.DanovyZaklad)).FontSize(11.5f).Bold()
                                            .FontColor(data.DanovyZaklad < 0 ? "#B91C1C" : "#065F46");
                                    });
                                });

                                // Pod čarou: Skutečné výdaje a případný strop paušálu
                                if (data.JePausalniRezim)
                                {
                                    // Only in flat-rate mode, a note below the line shows the
                                    // actual tax expenses for information, since the KPI card
                                    // above shows the flat-rate amount instead.
                                    box.Item().PaddingTop(2).BorderTop(0.6f).BorderColor("#CBD5E1").PaddingTop(3).Column(p =>
                                    {
                                        p.Item().Text(t =>
                                        {
                                            t.DefaultTextStyle(s => s.FontSize(7.6f).FontColor("#475569"));
                                            t.Span("Skutečné daňové výdaje za rok (informativně pod čarou): ");
                                            t.Span(Penize(data.SkutecneDanoveVydaje)).Bold().FontColor("#0F172A");

                                            // The cap sentence needs both BylUplatnenStropPausalu
                                            // and a value in ZakonnyStropPausalu. If the flag is
                                            // set but the cap is null, nothing is appended. When
                                            // shown, it compares the cap with
                                            // VypoctenyPausalBezStropu.
                                            if (data.BylUplatnenStropPausalu)
                                            {
                                                if (data.ZakonnyStropPausalu.HasValue)
                                                {
                                                    t.Span($"   |   Uplatněn zákonný strop paušálu ({Penize(data.ZakonnyStropPausalu.Value)} místo vypočtených {Penize(data.VypoctenyPausalBezStropu)}).")
                                                        .FontColor("#B45309");
                                                }
                                            }
                                        });
                                    });
                                }
                            });

                        // Rozpis daňových příjmů a výdajů podle předkontace
                        col.Item().Row(row =>
                        {
                            // Two breakdown tables share the row with equal relative widths and 8
                            // pt between them. Each receives its rows, the total to print and a
                            // pair of accent and background colours.
                            row.Spacing(8);
                            // The income breakdown is totalled with DanovePrijmy, the same figure
                            // as the income KPI card.
                            row.RelativeItem().Element(e => VykreslitTabulkuRozpisu(
                                e,
                                "Rozpis daňových příjmů podle předkontace",
                                data.RozpisDanovychPrijmu,
                                data.DanovePrijmy,
                                "#047857",
                                "#ECFDF5"));

                            // The expense breakdown is always totalled with SkutecneDanoveVydaje,
                            // whatever the mode. In flat-rate mode it therefore matches the
                            // informative line rather than the claimed-expenses card, and its
                            // title marks it as informative.
                            row.RelativeItem().Element(e => VykreslitTabulkuRozpisu(
                                e,
                                data.JePausalniRezim
                                    ? "Skutečné daňové výdaje podle předkontace (informativně)"
                                    : "Rozpis daňových výdajů podle předkontace",
                                data.RozpisDanovychVydaju,
                                data.SkutecneDanoveVydaje,
                                "#B91C1C",
                                "#FEF2F2"));
                        });

                        // Informativní přehled nedaňových pohybů (mimo základ)
                        col.Item()
                            .Border(0.6f).BorderColor("#CBD5E1").Background("#F8FAFC")
                            .Padding(6)
                            .Column(ned =>
                            {
                                // The non-tax overview prints its income and expense totals from
                                // the data in a fixed 255 pt right-hand cell. The detailed rows
                                // follow below.
                                ned.Spacing(3);
                                ned.Item().Row(r =>
                                {
                                    r.RelativeItem().Text("Informativní přehled nedaňových pohybů (mimo daňový základ)").FontSize(8.2f).Bold().FontColor("#0F172A");
                                    r.ConstantItem(255).AlignRight().Text(t =>
                                    {
                                        t.DefaultTextStyle(s => s.FontSize(7.6f).FontColor("#475569"));
                                        t.Span("Příjmy: ");
                                        t.Span(Penize(data.NedanovePrijmyCelkem)).Bold().FontColor("#0F172A");
                                        t.Span("   |   Výdaje: ");
                                        t.Span(Penize(data.NedanoveVydajeCelkem)).Bold().FontColor("#0F172A");
                                    });
                                });

                                // Income rows come first and expense rows second, each tagged with
                                // its direction label. The table later reads these tuples
                                // positionally as Item1 to Item5, so changing the element order
                                // here would shift values into the wrong columns.
                                var vsechnyNedanove = data.RozpisNedanovychPrijmu.Select(r => (Typ: "Příjem", r.Zkratka, r.Nazev, r.PocetZaznamu, r.Celkem))
                                    .Concat(data.RozpisNedanovychVydaju.Select(r => (Typ: "Výdaj", r.Zkratka, r.Nazev, r.PocetZaznamu, r.Celkem)))
                                    .ToList();

                                // When both non-tax lists are empty, an italic sentence replaces
                                // the table, so no header-only table is printed.
                                if (vsechnyNedanove.Count == 0)
                                {
                                    ned.Item().Text("V daném účetním roce nebyly evidovány žádné nedaňové pohyby (vklady, osobní spotřeba, odvody SP/ZP, převody apod.).")
                                        .FontSize(7.5f).Italic().FontColor("#475569");
                                }
                                else
                                {
                                    ned.Item().Table(t =>
                                    {
                                        // Five columns are defined. Every header and data row
                                        // below adds exactly five cells, because QuestPDF fills
                                        // cells left to right and wraps after the last column; one
                                        // missing cell would shift every following row.
                                        t.ColumnsDefinition(c =>
                                        {
                                            c.ConstantColumn(44);
                                            c.ConstantColumn(68);
                                            c.RelativeColumn();
                                            c.ConstantColumn(38);
                                            c.ConstantColumn(86);
                                        });

                                        // The grey header row is repeated by QuestPDF at the top
                                        // of each page if the table breaks across pages.
                                        t.Header(h =>
                                        {
                                            h.Cell().Background("#E2E8F0").Padding(2.5f).Text("Směr").FontSize(7.3f).Bold();
                                            h.Cell().Background("#E2E8F0").Padding(2.5f).Text("Předkontace").FontSize(7.3f).Bold();
                                            h.Cell().Background("#E2E8F0").Padding(2.5f).Text("Popis členění").FontSize(7.3f).Bold();
                                            h.Cell().Background("#E2E8F0").Padding(2.5f).AlignCenter().Text("Počet").FontSize(7.3f).Bold();
                                            h.Cell().Background("#E2E8F0").Padding(2.5f).AlignRight().Text("Částka").FontSize(7.3f).Bold();
                                        });

                                        foreach (var radek in vsechnyNedanove)
                                        {
                                            t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).Text(radek.Item1).FontSize(7.4f);
                                            t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).Text(radek.Item2).FontSize(7.4f).SemiBold();
                                            t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).Text(radek.Item3).FontSize(7.4f);
                                            // PocetZaznamu is a number, so it is converted with
                                            // ToString before being passed to Text.
                                            t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).AlignCenter().Text(radek.Item4.ToString()).FontSize(7.4f);
                                            t.Cell().BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(2.3f).AlignRight().Text(Penize(radek.Item5)).FontSize(7.4f);
                                        }
                                    });
                                }
                            });

                        // ────────────────────────────────────────────────────────
                        //  ODDÍL 2 – STAV MAJETKU A ZÁVAZKŮ K 1. 1. A K 31. 12.
                        // ────────────────────────────────────────────────────────
                        col.Item().PaddingTop(2).ShowEntire().Column(odd2 =>
                        {
                            // The container of section 2 uses ShowEntire, so QuestPDF moves the
                            // whole balance section to the next page when it does not fit the
                            // remaining space, instead of splitting it.
                            odd2.Spacing(4);
                            odd2.Item().Element(e => VykreslitNadpisOddilu(
                                e,
                                $"ODDÍL 2 – STAV MAJETKU A ZÁVAZKŮ K 1. 1. A K 31. 12. {data.UcetniRok} (PŘÍLOHA Č. 1 DPFO)",
                                primarni));

                            // One relative label column plus three fixed columns of 105, 105 and
                            // 95 pt (305 pt in total), which leaves roughly 234 pt for item names
                            // at this page width.
                            odd2.Item().Table(t =>
                            {
                                t.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(2.4f);
                                    c.ConstantColumn(105);
                                    c.ConstantColumn(105);
                                    c.ConstantColumn(95);
                                });

                                t.Header(h =>
                                {
                                    h.Cell().Background(primarni).Padding(4).Text("Položka majetku / závazků").FontSize(7.8f).Bold().FontColor(Colors.White);
                                    h.Cell().Background(primarni).Padding(4).AlignRight().Text($"K 1. 1. {data.UcetniRok}").FontSize(7.8f).Bold().FontColor(Colors.White);
                                    h.Cell().Background(primarni).Padding(4).AlignRight().Text($"K 31. 12. {data.UcetniRok}").FontSize(7.8f).Bold().FontColor(Colors.White);
                                    h.Cell().Background(primarni).Padding(4).AlignRight().Text("Rozdíl (změna)").FontSize(7.8f).Bold().FontColor(Colors.White);
                                });

                                // The five asset rows are printed in this fixed order. The
                                // total-row label "řádky 1–5" refers to exactly these five
                                // entries, so adding or removing one here also needs that label
                                // changed.
                                var radky = new[] { data.Majetek, data.Zasoby, data.Pohledavky, data.Pokladna, data.Banka };
                                for (var i = 0; i < radky.Length; i++)
                                {
                                    var r = radky[i];
                                    // Zebra striping: rows with odd index (the 2nd and 4th) get
                                    // the light grey background and the others stay white.
                                    string pozadi = i % 2 == 1 ? "#F8FAFC" : Colors.White;
                                    // The difference is the end balance minus the opening balance.
                                    // For example, 10 000 on 1 January and 12 500 on 31 December
                                    // gives 2 500, which is passed to FormatovatRozdil.
                                    var rozdil = r.K31Prosinci - r.K1Lednu;

                                    t.Cell().Background(pozadi).BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3.5f).Text(r.Polozka).FontSize(8);
                                    t.Cell().Background(pozadi).BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3.5f).AlignRight().Text(Penize(r.K1Lednu)).FontSize(8);
                                    t.Cell().Background(pozadi).BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3.5f).AlignRight().Text(Penize(r.K31Prosinci)).FontSize(8).SemiBold();
                                    t.Cell().Background(pozadi).BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3.5f).AlignRight().Text(FormatovatRozdil(rozdil)).FontSize(7.8f).FontColor("#475569");
                                }

                                // Řádek suma majetku
                                var souhrnMajetkuRozdil = data.MajetekCelkemK31Prosinci - data.MajetekCelkemK1Lednu;
                                // The total row prints MajetekCelkemK1Lednu and
                                // MajetekCelkemK31Prosinci as supplied rather than summing the
                                // five rows. Only its difference is computed here, the same way as
                                // for the single rows.
                                t.Cell().Background("#EFF6FF").BorderTop(0.8f).BorderBottom(0.8f).BorderColor("#93C5FD").Padding(4).Text("Majetek celkem (řádky 1–5)").FontSize(8).Bold().FontColor(primarni);
                                t.Cell().Background("#EFF6FF").BorderTop(0.8f).BorderBottom(0.8f).BorderColor("#93C5FD").Padding(4).AlignRight().Text(Penize(data.MajetekCelkemK1Lednu)).FontSize(8).Bold().FontColor(primarni);
                                t.Cell().Background("#EFF6FF").BorderTop(0.8f).BorderBottom(0.8f).BorderColor("#93C5FD").Padding(4).AlignRight().Text(Penize(data.MajetekCelkemK31Prosinci)).FontSize(8).Bold().FontColor(primarni);
                                t.Cell().Background("#EFF6FF").BorderTop(0.8f).BorderBottom(0.8f).BorderColor("#93C5FD").Padding(4).AlignRight().Text(FormatovatRozdil(souhrnMajetkuRozdil)).FontSize(7.8f).Bold().FontColor(primarni);

                                // Závazky
                                var souhrnZavazkuRozdil = data.Zavazky.K31Prosinci - data.Zavazky.K1Lednu;
                                // Liabilities are printed below the asset total in red and are not
                                // part of that total; the row label comes from
                                // data.Zavazky.Polozka.
                                t.Cell().Background("#FEF2F2").BorderBottom(0.8f).BorderColor("#FCA5A5").Padding(4).Text(data.Zavazky.Polozka).FontSize(8).Bold().FontColor("#991B1B");
                                t.Cell().Background("#FEF2F2").BorderBottom(0.8f).BorderColor("#FCA5A5").Padding(4).AlignRight().Text(Penize(data.Zavazky.K1Lednu)).FontSize(8).Bold().FontColor("#991B1B");
                                t.Cell().Background("#FEF2F2").BorderBottom(0.8f).BorderColor("#FCA5A5").Padding(4).AlignRight().Text(Penize(data.Zavazky.K31Prosinci)).FontSize(8).Bold().FontColor("#991B1B");
                                t.Cell().Background("#FEF2F2").BorderBottom(0.8f).BorderColor("#FCA5A5").Padding(4).AlignRight().Text(FormatovatRozdil(souhrnZavazkuRozdil)).FontSize(7.8f).Bold().FontColor("#991B1B");
                            });

                            // Explanatory note printed under the balance table, inside the same
                            // ShowEntire block so it stays on the table's page.
                            odd2.Item().Text("Pozn.: Zálohové faktury nevstupují do pohledávek ani závazků. Zásoby jsou oceněny váženou nákupní cenou ze skladových pohybů k rozhodnému dni.")
                                .FontSize(7.1f).Italic().FontColor("#475569");
                        });

                        // The explicit page break makes section 3 always start on a new page,
                        // whatever space section 2 leaves.
                        col.Item().PageBreak();

                        // ────────────────────────────────────────────────────────
                        //  ODDÍL 3 – SOUPIS OTEVŘENÝCH POHLEDÁVEK A ZÁVAZKŮ A MAJETKU
                        // ────────────────────────────────────────────────────────
                        col.Item().Element(e => VykreslitNadpisOddilu(
                            e,
                            $"ODDÍL 3 – PODKLADOVÉ SOUPISY K ARCHIVACI K 31. 12. {data.UcetniRok}",
                            primarni));

                        // Příloha 3.1 – Neuhrazené pohledávky (Odběratelé)
                        col.Item().Element(e => VykreslitSoupisFaktur(
                            e,
                            $"3.1 Seznam otevřených (neuhrazených) pohledávek k 31. 12. {data.UcetniRok}",
                            "Odběratel",
                            data.OtevrenePohledavky,
                            $"K 31. 12. {data.UcetniRok} nejsou evidovány žádné neuhrazené pohledávky.",
                            primarni));

                        // Příloha 3.2 – Neuhrazené závazky (Dodavatelé)
                        col.Item().PaddingTop(4).Element(e => VykreslitSoupisFaktur(
                            e,
                            $"3.2 Seznam otevřených (neuhrazených) závazků k 31. 12. {data.UcetniRok}",
                            "Dodavatel",
                            data.OtevreneZavazky,
                            $"K 31. 12. {data.UcetniRok} nejsou evidovány žádné neuhrazené závazky.",
                            "#991B1B"));

                        // Příloha 3.3 – Soupis hmotného a drobného majetku v užívání
                        col.Item().PaddingTop(4).Column(majCol =>
                        {
                            majCol.Spacing(4);
                            // Unlike the receivables and payables lists, which are drawn by
                            // VykreslitSoupisFaktur, the assets-in-use list is built inline here
                            // with its own heading.
                            majCol.Item().Text($"3.3 Seznam evidovaného hmotného a drobného majetku v užívání k 31. 12. {data.UcetniRok}")
                                .FontSize(9).Bold().FontColor(primarni);

                            // An empty asset list produces a boxed italic message instead of a
                            // header-only table.
                            if (data.MajetekVUzivani.Count == 0)
                            {
                                majCol.Item()
                                    .Background("#F8FAFC").Border(0.6f).BorderColor("#CBD5E1")
                                    .Padding(6)
                                    .Text($"K 31. 12. {data.UcetniRok} není evidován žádný hmotný ani drobný majetek v užívání.")
                                    .FontSize(7.8f).Italic().FontColor("#475569");
                            }
                            else
                            {
                                majCol.Item().Table(t =>
                                {
                                    // The four fixed columns take 85 + 72 + 72 + 95 = 324 pt, and
                                    // the name column takes the remaining width.
                                    t.ColumnsDefinition(c =>
                                    {
                                        c.ConstantColumn(85);   // Inv. č.
                                        c.RelativeColumn(2.4f); // Název
                                        c.ConstantColumn(72);   // Kategorie
                                        c.ConstantColumn(72);   // Vstup
                                        c.ConstantColumn(95);   // Cena
                                    });

                                    t.Header(h =>
                                    {
                                        h.Cell().Background("#E2E8F0").Padding(3.5f).Text("Inventární č.").FontSize(7.6f).Bold();
                                        h.Cell().Background("#E2E8F0").Padding(3.5f).Text("Název majetku").FontSize(7.6f).Bold();
                                        h.Cell().Background("#E2E8F0").Padding(3.5f).Text("Kategorie").FontSize(7.6f).Bold();
                                        h.Cell().Background("#E2E8F0").Padding(3.5f).AlignCenter().Text("Pořízeno").FontSize(7.6f).Bold();
                                        h.Cell().Background("#E2E8F0").Padding(3.5f).AlignRight().Text("Pořizovací cena").FontSize(7.6f).Bold();
                                    });

                                    // An index loop is used instead of foreach so the row index
                                    // can drive the same odd-row striping as in section 2.
                                    for (var i = 0; i < data.MajetekVUzivani.Count; i++)
                                    {
                                        var m = data.MajetekVUzivani[i];
                                        string bg = i % 2 == 1 ? "#F8FAFC" : Colors.White;

                                        t.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3f).Text(m.InventarniCislo).FontSize(7.6f).SemiBold();
                                        t.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3f).Text(m.Nazev).FontSize(7.6f);
                                        t.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3f).Text(m.Kategorie).FontSize(7.6f);
                                        // The acquisition date goes through Datum and the price
                                        // through Penize, so both match the formatting used
                                        // elsewhere in the document.
                                        t.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3f).AlignCenter().Text(Datum(m.DatumPorizeni)).FontSize(7.6f);
                                        t.Cell().Background(bg).BorderBottom(0.4f).BorderColor("#E2E8F0").Padding(3f).AlignRight().Text(Penize(m.PorizovaciCena)).FontSize(7.6f);
                                    }

                                    // Souhrnný řádek
                                    t.Cell().ColumnSpan(4).Background("#EFF6FF").BorderTop(0.8f).BorderColor("#93C5FD").Padding(3.5f).Text($"Celkem evidovaný majetek v užívání ({data.MajetekVUzivani.Count} položek)").FontSize(7.8f).Bold().FontColor(primarni);
                                    // The preceding label cell spans the first four columns, so
                                    // this cell lands in the price column. The sum is computed
                                    // here from PorizovaciCena; for example, items of 40 000 and
                                    // 12 500 give 52 500, and the label shows Count (2).
                                    t.Cell().Background("#EFF6FF").BorderTop(0.8f).BorderColor("#93C5FD").Padding(3.5f).AlignRight().Text(Penize(data.MajetekVUzivani.Sum(m => m.PorizovaciCena))).FontSize(7.8f).Bold().FontColor(primarni);
                                });
                            }
                        });

                        // ────────────────────────────────────────────────────────
                        //  PODPIS, PROHLÁŠENÍ A RAZÍTKO
                        // ────────────────────────────────────────────────────────
                        col.Item().PaddingTop(14).ShowEntire()
                            .Border(0.7f).BorderColor("#CBD5E1").Background("#F8FAFC")
                            .Padding(10)
                            .Column(podpis =>
                            {
                                // The signature block is wrapped in ShowEntire with 14 pt of extra
                                // space above it, so it is moved whole to the next page rather
                                // than split.
                                podpis.Spacing(8);

                                podpis.Item().Text("Prohlášení a archivace podkladů").FontSize(8.5f).Bold().FontColor(primarni);
                                podpis.Item().Text($"Tento dokument obsahuje souhrnné podklady z daňové evidence pro účetní rok {data.UcetniRok} určené pro sestavení přiznání k dani z příjmů fyzických osob (§ 7 ZDP) a archivaci daňové evidence.")
                                    .FontSize(7.6f).FontColor("#475569");

                                // The row places the place and date on the left, an optional stamp
                                // in the middle and the signature line on the right.
                                podpis.Item().PaddingTop(14).Row(r =>
                                {
                                    r.RelativeItem().Column(c =>
                                    {
                                        // A blank city is replaced by a dotted blank to be filled
                                        // in by hand. The date is DatumGenerovani without the
                                        // time.
                                        c.Item().Text($"V {(string.IsNullOrWhiteSpace(firma.Mesto) ? "...................................." : firma.Mesto)} dne {data.DatumGenerovani:dd.MM.yyyy}").FontSize(8.2f);
                                        c.Item().PaddingTop(6).Text("Datum vyhotovení podkladů").FontSize(7.2f).FontColor("#475569");
                                    });

                                    // Razítko z řádku Firma
                                    if (firma.RazitkoObrazek is { Length: > 0 })
                                    {
                                        // The stamp takes a fixed 85 pt column only when the image
                                        // bytes are non-empty. Without it, the two relative
                                        // columns split the full row width evenly.
                                        r.ConstantItem(85).AlignCenter().AlignMiddle().Height(42).Image(firma.RazitkoObrazek).FitArea();
                                    }

                                    r.RelativeItem().AlignRight().Column(c =>
                                    {
                                        c.Item().AlignRight().Text("________________________________________").FontSize(8.2f);
                                        // The caption under the signature line uses firma.Nazev
                                        // directly, without the dash fallback used in the footer.
                                        c.Item().PaddingTop(4).AlignRight().Text($"Podpis podnikatele ({firma.Nazev})").FontSize(7.2f).FontColor("#475569");
                                    });
                                });
                            });
                    });
                });
            });
        }
    }
}
