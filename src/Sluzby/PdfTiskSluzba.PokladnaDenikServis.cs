/*
 * Turns accounting records into QuestPDF documents, returned either as PDF bytes or as a rendered
 * first-page image. ServisniProtokol and PokladniDoklad only build an unrendered IDocument;
 * rendering happens when a caller invokes GeneratePdf or GenerateImages. The public members read
 * the database context without tracking, pull company details through Firma or MojeFirma, and
 * format values with Datum and Penize. The cash journal method computes its tax totals from the
 * same year's entries that fill its table, so the printed rows and totals always agree.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static partial class PdfTiskSluzba
{
    /// <summary>
    /// Builds one A4 service order document without rendering it, in the intake variant when prijem
    /// is true and the handover variant otherwise. A null order throws before any database read.
    /// The company and the year's agenda are loaded once and captured by the layout lambdas.
    /// </summary>
    private static IDocument ServisniProtokol(UcetniDatabaze db, ServisniZakazka zakazka, bool prijem)
    {
        ArgumentNullException.ThrowIfNull(zakazka);
        var firma = Firma(db);
        // The agenda may be null and is read only in the intake branch, where null is treated as
        // not a VAT payer.
        var agenda = AgendaSluzba.NacistAgenduProRok(db, zakazka.UcetniRok);
        // The heading is chosen in order: intake wins, then an exact TypDokladu match selects the
        // expert opinion heading, and any other type gets the handover heading. For example,
        // prijem false with type "Odborný posudek / vyjádření" prints ODBORNÝ POSUDEK.
        string nadpis = prijem ? "PŘÍJMOVÝ SERVISNÍ PROTOKOL" : zakazka.TypDokladu == "Odborný posudek / vyjádření" ? "ODBORNÝ POSUDEK / VYJÁDŘENÍ" : "SERVISNÍ VYJÁDŘENÍ A PROTOKOL O PŘEDÁNÍ";
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(38);
            page.DefaultTextStyle(s => s.FontSize(10).FontColor(Colors.BlueGrey.Darken4));
            page.Header().Row(r =>
            {
                r.RelativeItem().Column(c =>
                {
                    c.Item().Text(firma.Nazev).FontSize(13).Bold();
                    c.Item().Text($"{firma.Ulice}, {firma.Psc} {firma.Mesto}");
                    // The DIČ part is appended only when it is not blank, so a company without one
                    // shows just the IČO.
                    c.Item().Text("IČO: " + firma.Ico + (string.IsNullOrWhiteSpace(firma.Dic) ? string.Empty : "  DIČ: " + firma.Dic));
                });
                r.ConstantItem(170).AlignRight().Text("Zakázka " + zakazka.CisloZakazky).FontSize(11).Bold();
            });
            page.Content().Column(c =>
            {
                c.Spacing(10);
                c.Item().PaddingTop(12).Text(nadpis).FontSize(18).Bold().FontColor(Colors.Blue.Darken2);
                c.Item().Text($"Datum přijetí: {Datum(zakazka.DatumPrijeti)}    Účetní rok: {zakazka.UcetniRok}");
                c.Item().Background(Colors.Grey.Lighten4).Padding(11).Column(box =>
                {
                    VykreslitZakaznikaServisu(box, db, zakazka, 9, Colors.Blue.Darken2);
                });
                c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(11).Column(box =>
                {
                    box.Spacing(4);
                    box.Item().Text("PŘEVZATÉ ZAŘÍZENÍ").FontSize(9).Bold().FontColor(Colors.Blue.Darken2);
                    box.Item().Text("Zařízení: " + zakazka.ZarizeniNazev).Bold();
                    if (!string.IsNullOrWhiteSpace(zakazka.VyrobceModel)) box.Item().Text("Výrobce / model: " + zakazka.VyrobceModel);
                    if (!string.IsNullOrWhiteSpace(zakazka.VyrobniCislo)) box.Item().Text("Sériové číslo / IMEI: " + zakazka.VyrobniCislo);
                    // A null accessories value prints "neuvedeno" so the line is never left
                    // without a value.
                    box.Item().Text("Příslušenství: " + (zakazka.Prislusenstvi ?? "neuvedeno"));
                });
                // Intake shows the customer's fault description and an estimate, while handover
                // shows diagnosis, work done and final prices.
                if (prijem)
                {
                    c.Item().Text("Popis závady zákazníkem").Bold();
                    c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Text(zakazka.PopisZavadyZakaznikem);
                    c.Item().Text("Předpokládané dokončení: " + (zakazka.PredpokladaneDokonceni.HasValue ? Datum(zakazka.PredpokladaneDokonceni.Value) : "neuvedeno"));
                    // The VAT mode reads "plátce" only when an agenda was found and its flag is
                    // true.
                    c.Item().Text("Odhadovaná cena bez DPH: " + Penize(zakazka.OdhadovanaCenaBezDph) + "    Režim DPH: " + ((agenda?.JePlatceDph ?? false) ? "plátce" : "neplátce / neurčeno")).Bold();
                }
                else
                {
                    c.Item().Text("Stav zakázky: " + zakazka.Stav).Bold();
                    c.Item().Text("Zjištěný stav a diagnostika").Bold();
                    // Missing diagnosis or work text falls back to fixed sentences, so the
                    // bordered boxes are never empty.
                    c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Text(zakazka.ZjistenyStavDiagnostika ?? "Bez doplňujícího diagnostického záznamu.");
                    c.Item().Text("Servisní vyjádření / provedené práce").Bold();
                    c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Text(zakazka.ProvedenePraceAVyjadreni ?? "Bez doplňujícího vyjádření.");
                    // An unset completion or handover date prints a dash instead of a date.
                    c.Item().Text("Dokončeno: " + (zakazka.DatumDokonceni.HasValue ? Datum(zakazka.DatumDokonceni.Value) : "—") + "    Předáno: " + (zakazka.DatumPredani.HasValue ? Datum(zakazka.DatumPredani.Value) : "—"));
                    c.Item().Text("Konečná cena bez DPH: " + Penize(zakazka.KonecnaCenaBezDph) + "    Konečná cena s DPH: " + Penize(zakazka.KonecnaCenaSDph)).FontSize(12).Bold();
                }
                // The note line appears only for a non-blank note.
                if (!string.IsNullOrWhiteSpace(zakazka.Poznamka)) c.Item().Text("Poznámka: " + zakazka.Poznamka);
                c.Item().PaddingTop(30).Row(r =>
                {
                    // The customer signature label follows the variant, taking over at intake or
                    // handing back at handover.
                    r.RelativeItem().Column(s => { s.Item().Text("____________________________"); s.Item().Text(prijem ? "Podpis zákazníka při převzetí" : "Podpis zákazníka při předání"); });
                    r.RelativeItem().Column(s => { s.Item().Text("____________________________"); s.Item().Text("Převzal / technik"); });
                });
            });
            // The footer is repeated on every page, so a multi-page protocol still identifies its
            // order.
            page.Footer().AlignCenter().Text("Servisní zakázka " + zakazka.CisloZakazky + " · " + firma.Nazev).FontSize(8).FontColor(Colors.Grey.Darken1);
        }));
    }
    public static byte[] GenerovatPokladniDokladPdf(UcetniDatabaze db, PokladniDoklad doklad, TiskovaSablona? sablona = null)
        => PokladniDokladSeSablonou(db, doklad, Firma(db), sablona).GeneratePdf();
    /// <summary>
    /// The preview uses the receipt with the highest Id, or a sample receipt when the table is
    /// empty. It uses the first company row, or a sample company. Only the first page image is
    /// returned.
    /// </summary>
    public static byte[] GenerovatNahledPokladnihoDokladuPng(UcetniDatabaze db)
        => PokladniDokladSeSablonou(
                db,
                db.PokladniDoklady.AsNoTracking().OrderByDescending(d => d.Id).FirstOrDefault()
                    ?? new PokladniDoklad { CisloDokladu = "UKÁZKA", DatumUhrady = DateTime.Today, Castka = 1250m, JmenoOsoby = "Ukázková osoba", Popis = "Ukázkový doklad" },
                db.MojeFirma.AsNoTracking().FirstOrDefault()
                    ?? new MojeFirma { Nazev = "Ukázková firma", Ulice = "Ukázková 1", Mesto = "Praha", Psc = "110 00" })
            .GenerateImages().First();

    private static IDocument PokladniDoklad(UcetniDatabaze db, PokladniDoklad doklad, MojeFirma firma)
    {
        // The posting template is looked up only when an Id is set. A missing Id and an Id without
        // a matching row both end in the "nepřiřazena" text.
        var predkontace = doklad.PredkontaceId is null ? null : db.Predkontace.AsNoTracking().FirstOrDefault(p => p.Id == doklad.PredkontaceId);
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(40);
            page.DefaultTextStyle(x => x.FontSize(11));
            page.Content().Column(c =>
            {
                c.Spacing(12);
                // The logo, and the stamp further down, are drawn only when their byte arrays are
                // non-null and non-empty.
                if (firma.LogoObrazek is { Length: > 0 }) c.Item().Width(120).Image(firma.LogoObrazek).FitWidth();
                // Only the exact value "Výdaj" gives an expense heading, and any other direction
                // prints as an income receipt.
                c.Item().Text((doklad.Smer == "Výdaj" ? "VÝDAJOVÝ" : "PŘÍJMOVÝ") + " POKLADNÍ DOKLAD " + doklad.CisloDokladu).FontSize(18).Bold();
                c.Item().Element(e => VykreslitStranu(e, "Firma", VlastniFirma(firma)));
                c.Item().Text("Datum: " + Datum(doklad.DatumUhrady));
                c.Item().Text("Osoba: " + doklad.JmenoOsoby);
                c.Item().Text("Účel: " + doklad.Popis);
                c.Item().Text("Částka: " + Penize(doklad.Castka)).FontSize(15).Bold();
                c.Item().Text("Slovy: " + SpaydQrSluzba.CastkaSlovy(doklad.Castka));
                c.Item().Text(predkontace is null ? "Předkontace: nepřiřazena" : "Předkontace: " + predkontace.Zkratka + " – " + predkontace.Nazev);
                if (firma.RazitkoObrazek is { Length: > 0 }) c.Item().AlignRight().Width(100).Image(firma.RazitkoObrazek).FitWidth();
                c.Item().PaddingTop(30).Row(r =>
                {
                    r.RelativeItem().Text("Pokladník: ______________________");
                    r.RelativeItem().Text("Příjemce / plátce: ______________________");
                });
            });
            page.Footer().Element(e => VykreslitPaticku(e, null, false));
        }));
    }
    public static byte[] GenerovatPenezniDenikPdf(UcetniDatabaze db, int rok)
    {
        // Ordering by Id after date keeps entries from the same day in a stable sequence.
        var zaznamy = db.PenezniDenikZaznamy.AsNoTracking().Where(z => z.UcetniRok == rok).OrderBy(z => z.Datum).ThenBy(z => z.Id).ToList();
        // The totals count taxable entries only, matched on the exact direction values "Prijem"
        // and "Vydej". For example, taxable incomes of 10 000 and 2 500 against an expense of 4
        // 000 give 12 500, 4 000 and a tax base of 8 500.
        decimal prijmy = zaznamy.Where(z => z.JeDanovy && z.Smer == "Prijem").Sum(z => z.Castka);
        decimal vydaje = zaznamy.Where(z => z.JeDanovy && z.Smer == "Vydej").Sum(z => z.Castka);
        return Document.Create(doc => doc.Page(page =>
        {
            // Landscape orientation gives room for the six columns.
            page.Size(PageSizes.A4.Landscape());
            page.Margin(30);
            page.DefaultTextStyle(x => x.FontSize(9));
            page.Header().Text($"Peněžní deník – {rok}").FontSize(18).Bold();
            page.Content().PaddingTop(12).Column(col =>
            {
                col.Item().Table(t =>
                {
                    // Four columns have fixed widths, and Popis and Členění split the remaining
                    // width 3:2.
                    t.ColumnsDefinition(c => { c.ConstantColumn(65); c.ConstantColumn(90); c.RelativeColumn(3); c.RelativeColumn(2); c.ConstantColumn(60); c.ConstantColumn(80); });
                    // The header cells are part of the table header, which QuestPDF repeats on
                    // each page the table spans.
                    t.Header(h => { foreach (string cap in new[] { "Datum", "Doklad", "Popis", "Členění", "Směr", "Částka" }) h.Cell().Background("#005A9E").Padding(4).Text(cap).Bold().FontColor(Colors.White); });
                    // Each entry emits exactly six cells in column order, and the table fills them
                    // row by row. A different count or order would shift every following row. Any
                    // direction other than "Prijem" is displayed as Výdaj.
                    foreach (var z in zaznamy)
                        foreach (string hodnota in new[] { Datum(z.Datum), z.CisloDokladu, z.Popis, z.SloupecDeniku, z.Smer == "Prijem" ? "Příjem" : "Výdaj", Penize(z.Castka) })
                            t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(hodnota);
                });
                // The tax base is income minus expense and is printed as is, even when it is
                // negative.
                col.Item().PaddingTop(12).Text($"Daňové příjmy: {Penize(prijmy)}    Daňové výdaje: {Penize(vydaje)}    Daňový základ: {Penize(prijmy - vydaje)}").Bold();
            });
            page.Footer().Element(e => VykreslitPaticku(e, null, true));
        })).GeneratePdf();
    }
    /// <summary>
    /// Only the first page image of the template preview is returned.
    /// </summary>
    public static byte[] GenerovatNahledSablonyPng(UcetniDatabaze db, TiskovaSablona sablona) => GenerovatNahledSablonyStrankyPng(db, sablona, false).First();
}
