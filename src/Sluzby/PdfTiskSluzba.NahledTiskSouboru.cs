/*
 * Builds a printable A4 document with QuestPDF and either opens it for preview, writes it to a
 * given file, or hands it to a print dialog. Every public entry point funnels into
 * VytvoritPdfDoSouboru, which materializes the rows, falls back to a default TiskovaSablona, lays
 * out the page through Sestava and optionally copies the result to an export path. Sestava reads
 * nearly every switch of the template to decide which blocks appear: the parties, the item table
 * with optional price and VAT columns, totals, QR code, note, signatures, stamp and footer. The
 * static PoslednyPdfDebugSoubor is shared state holding the path of the most recently generated
 * file.
 */
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Modely;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using PrijatyPartner = Účetní.Modely.Kontakt;

namespace Účetní.Sluzby;

public static partial class PdfTiskSluzba
{
/// <summary>
/// Set at the start of each generation, so it points at the target path even when GeneratePdf later
/// throws.
/// </summary>
public static string PoslednyPdfDebugSoubor { get; private set; } = "";
    /// <summary>
    /// A new culture lookup on every access; it gives comma decimals and space thousand separators
    /// for quantities and money.
    /// </summary>

    public static void Nahled(string cislo, IEnumerable<Radek> radky, string? titul, string? nadpis, bool ceny, string prilohy, MojeFirma firma, PrijatyPartner? obchodnik, VydanaFaktura? faktura)
    {
        // Opens the generated file with whatever application the shell associates with PDF,
        // without waiting for it.
        string soubor = VytvoritPdf(cislo, radky, titul, nadpis, ceny, prilohy, firma, obchodnik, faktura); Process.Start(new ProcessStartInfo(soubor) { UseShellExecute = true })?.Dispose();
    }
    public static string VytvoritPdf(string cislo, IEnumerable<Radek> radky, string? titul, string? nadpis, bool ceny, string prilohy, MojeFirma firma, PrijatyPartner? obchodnik, VydanaFaktura? faktura)
    {
        // All previews share one subfolder of the temp directory, created on demand.
        string slozka = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UcetniProgram"); Directory.CreateDirectory(slozka);
        // The file name comes only from the document number, so generating the same number again
        // overwrites the earlier file. No template is passed, so the default TiskovaSablona is
        // used.
        string soubor = System.IO.Path.Combine(slozka, BezpecnyNazevSouboru(cislo) + ".pdf"); VytvoritPdfDoSouboru(soubor, cislo, radky, titul, nadpis, ceny, prilohy, firma, obchodnik, faktura); return soubor;
    }

    public static void VytvoritPdfDoSouboru(string soubor, string cislo, IEnumerable<Radek> radky, string? titul, string? nadpis, bool ceny, string prilohy, MojeFirma firma, PrijatyPartner? obchodnik, VydanaFaktura? faktura, TiskovaSablona? sablona = null)
    {
        PoslednyPdfDebugSoubor = soubor;
        // ToList enumerates the rows once, because Sestava needs both Count and indexed access.
        List<Radek> listRadky = radky.ToList(); TiskovaSablona s = sablona ?? new(); UlozPdfDebugProSablonu("PdfTiskSluzba.VytvoritPdf", soubor, s, cislo);
        Document dokument = Sestava(cislo, listRadky, titul, nadpis, ceny, prilohy, firma, obchodnik, faktura, s);
        dokument.GeneratePdf(soubor);
        // The copy is made only when the option is on and the export template contains the {file}
        // placeholder; otherwise nothing is copied.
        if (s.UlozitKopiiPdfNavedlePuvodniho && s.ExportSouborTo.Contains("{file}")) {
            // For example, with ExportSouborTo "export/{file}.pdf" and a generated file
            // "FV-17.pdf", the placeholder is replaced by "FV-17" after SanitizeFile.
            string kopie = s.ExportSouborTo.Replace("{file}", SanitizeFile(System.IO.Path.GetFileNameWithoutExtension(soubor)));
            // A relative export path is resolved against the process's current directory.
            if (!System.IO.Path.IsPathRooted(kopie)) kopie = System.IO.Path.GetFullPath(kopie);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(kopie) ?? ".");
            // Overwrites an existing copy of the same name.
            System.IO.File.Copy(soubor, kopie, true);
        }
    }
    public static void Tisknout(string cislo, IEnumerable<Radek> radky, string? titul, string? nadpis, bool ceny, string prilohy, MojeFirma firma, PrijatyPartner? obchodnik, VydanaFaktura? faktura, TiskovaSablona? sablona = null)
    {
        // Uses the same temp folder and file name as VytvoritPdf, so a print replaces any preview
        // of the same number. Unlike VytvoritPdf, it forwards the caller's template.
        string soubor = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UcetniProgram"); Directory.CreateDirectory(soubor);
        string cesta = System.IO.Path.Combine(soubor, BezpecnyNazevSouboru(cislo) + ".pdf");
        string cestaSumatraPdf = @"D:\Program\SumatraPDF\SumatraPDF.exe";
        VytvoritPdfDoSouboru(cesta, cislo, radky, titul, nadpis, ceny, prilohy, firma, obchodnik, faktura, sablona);
        PoslednyPdfDebugSoubor = cesta;
        bool existujeSumatraPdf = System.IO.File.Exists(cestaSumatraPdf);

        if (existujeSumatraPdf)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = cestaSumatraPdf,
                    // -print-dialog je volba pro SumatraPDF, která otevře klasický dialog
                    // tiskárny a POČKÁ na vaše ruční kliknutí OK, aby se dokument skutečně vytiskl.
                    Arguments = $"-print-dialog \"{cesta}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Spustíme proces a budeme čekat, dokud se dialog a tisk neuzavřou
                using (var proces = System.Diagnostics.Process.Start(psi))
                {
                    // Blocks the calling thread until the viewer process exits.
                    proces?.WaitForExit();
                }
            }
            catch (System.Exception ex)
            {
                // Záchranná brzda: Pokud by se SumatraPDF na danou chvíli nemohla spustit,
                // vykolíkuje to alespoň standardní tisk zpět
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = cesta, UseShellExecute = true, Verb = "printdialog" });
            }
        }
        else
        {
            // Pokud Sumatra na jiném PC není naistalovaná, program zůstane funkční a přepne se
            // na stávající standardní způsob s tiskovým dialogem systému Windows
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = cesta, UseShellExecute = true, Verb = "printdialog" });
        }
    }
    private static Document Sestava(string cislo, List<Radek> radky, string? podnadpis, string? nadpis, bool ceny, string prilohy, MojeFirma firma, PrijatyPartner? obchodnik, VydanaFaktura? faktura, TiskovaSablona s)
    {
        // Invoice mode depends on the template having a document record code, not on faktura being
        // non-null.
        bool jeFaktura = !string.IsNullOrWhiteSpace(s.EvidencniKodDokladu);
        // Joins only the non-blank invoice texts, one per line. The result is null outside invoice
        // mode.
        string? textFaktury = !jeFaktura ? null : string.Join(Environment.NewLine, new[] { s.TextPlacenoZalohou, s.TextVladDokument, s.TextPotvrzujiPrijetiFaktura }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var (vlastniStrana, protistranaNazev, protistrana) = VybratPartnery(s.PrvniPartnerDokladu, s.DruhyPartnerDokladu, firma, obchodnik, faktura);
        float mezera = 4f;
        bool dph = s.ZobrazitDphNaDokladu;
        string? poznamka = faktura?.Poznamka;
        bool podpisy = s.ZobrazitPodpisOdberatele || s.ZobrazitPodpisDodavatele;
        // A null result means no QR code, and every QR placement below checks it.
        var qr = PripravitQr(s, cislo, firma, obchodnik, faktura);
        var udaje = new List<string> { $"Firma: {firma.Nazev}" };
        if (!string.IsNullOrWhiteSpace(firma.Telefon)) udaje.Add("Telefon: " + firma.Telefon);
        if (!string.IsNullOrWhiteSpace(firma.Ico)) udaje.Add("IČ: " + firma.Ico);
        // If the partner has no name, the own firm's name is added a second time as a fallback.
        if (!string.IsNullOrWhiteSpace(obchodnik?.Nazev)) udaje.Add("Organizace: " + obchodnik.Nazev); else if (!string.IsNullOrWhiteSpace(firma.Nazev)) udaje.Add("Firma: " + firma.Nazev);
        if (!string.IsNullOrWhiteSpace(obchodnik?.Ico)) udaje.Add("IČO: " + obchodnik.Ico);
        // Placing the QR code under the customer applies only in invoice mode.
        bool qrPodOdberatelem = jeFaktura && s.PoziceQrKodu == "PodOdberatelemVpravo";
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                // Kompaktni layout uses a 25-point margin; any other value uses 35.
                page.Size(PageSizes.A4); page.Margin(s.StylRozvrzeni == "Kompaktni" ? 25 : 35);
                page.DefaultTextStyle(t => t.FontFamily(s.PismoRodina).FontSize(s.VelikostPisma));
                // An explicit heading wins; otherwise the template's heading is used.
                page.Header().Element(e => VykreslitHlavicku(e, firma, s, cislo, nadpis ?? s.NadpisDokladu, podnadpis, udaje, vlastniStrana, qr, qrPodOdberatelem));
                page.Content().PaddingTop(mezera).Column(col =>
                {
                    col.Spacing(mezera);
                    col.Item().Row(row =>
                    {
                        // The own firm's side appears in the body only in the KlasickeVedleSebe
                        // header layout.
                        if (s.RozvrzeniHlavicky == "KlasickeVedleSebe") row.RelativeItem(1).PaddingRight(7).Element(e => VykreslitStranuSablony(e, vlastniStrana, VlastniFirma(firma), firma, s));
                        row.RelativeItem(1.1f).PaddingLeft(7).Column(c =>
                        {
                            c.Item().Element(e => VykreslitStranuSablony(e, protistranaNazev, protistrana, null, s));
                            if (faktura != null && s.RozsireneUdajeFaktury && s.ZobrazitKonecnehoPrijemce) c.Item().Text("Konečný příjemce: neevidován");
                        });
                        // The width adds the 7-point left padding to the QR size and X offset. For
                        // example, size 80 and offset 10 give a 97-point column.
                        if (qr != null && s.PoziceQrKodu == "VedleOdberatele") row.ConstantItem(s.VelikostQrKodu + s.PosunQrX + 7).PaddingLeft(7).Element(e => VykreslitQr(e, qr, s, true));
                    });
                    // The info lines go either beside the QR code or alone in the column. The
                    // DodavatelVedleLoga layout omits them here, and they are passed to the header
                    // instead.
                    if (qrPodOdberatelem) col.Item().Row(row =>
                    {
                        row.RelativeItem().PaddingRight(10).Column(c => { foreach (string u in udaje) c.Item().Element(e => VykreslitUdaj(e, u, s)); });
                        if (qr != null) row.ConstantItem(s.VelikostQrKodu + s.PosunQrX).Element(e => VykreslitQr(e, qr!, s, true));
                    });
                    else if (s.RozvrzeniHlavicky != "DodavatelVedleLoga") col.Item().Column(c => { foreach (string u in udaje) c.Item().Element(e => VykreslitUdaj(e, u, s)); });

                    if (!string.IsNullOrWhiteSpace(s.UvodniText)) col.Item().Text(s.UvodniText);
                    if (!string.IsNullOrWhiteSpace(textFaktury)) col.Item().Text(textFaktury);

                    col.Item().PaddingTop(s.MezeraPredTabulkou).Table(t =>
                    {
                        t.ColumnsDefinition(c => { c.RelativeColumn(4); c.RelativeColumn(1); c.RelativeColumn(1); if (ceny) { c.RelativeColumn(1.5f); if (dph) c.RelativeColumn(1); c.RelativeColumn(1.5f); } });
                        t.Header(h =>
                        {
                            h.Cell().Element(Hlavicka).Text("Název");
                            h.Cell().Element(Hlavicka).Text("Počet");
                            h.Cell().Element(Hlavicka).Text("MJ");
                            if (ceny) { h.Cell().Element(Hlavicka).Element(e => ZarovnatVpravo(e, s)).Text("Cena/MJ s DPH"); if (dph) h.Cell().Element(Hlavicka).AlignRight().Text("DPH"); h.Cell().Element(Hlavicka).AlignRight().Text("Celkem s DPH"); }
                            // The full border is 0.5 only for PlnaMrizka, and the bottom border is
                            // 0.5 only for PouzeVodorovne. Zadne and any unknown style give no
                            // border.
                            IContainer Hlavicka(IContainer e) => e
                                .Border(s.StylOhraniceniTabulky == "Zadne" ? 0 : (s.StylOhraniceniTabulky == "PlnaMrizka" ? 0.5f : 0)).BorderColor("#CBD5E1")
                                .BorderBottom(s.StylOhraniceniTabulky == "PouzeVodorovne" ? 0.5f : 0).BorderColor("#CBD5E1")
                                .Background(s.BarvaHlavickyTabulky).DefaultTextStyle(x => x.FontColor(s.BarvaSekundarnihoTextu).SemiBold()).Padding(5);
                        });
                        for (int i = 0; i < radky.Count; i++)
                        {
                            // Zebra shading hits odd indices, so the second, fourth and later
                            // rows.
                            Radek r = radky[i]; bool zebra = s.ZebraRadkyTabulky && i % 2 == 1;
                            IContainer Bunka(IContainer e)
                            {
                                if (s.StylOhraniceniTabulky == "PlnaMrizka") e = e.Border(0.5f).BorderColor("#CBD5E1");
                                else if (s.StylOhraniceniTabulky == "PouzeVodorovne") e = e.BorderBottom(0.5f).BorderColor("#CBD5E1");
                                if (zebra) e = e.Background("#F8FAFC");
                                return e.Padding(3);
                            }
                            t.Cell().Element(Bunka).Text(r.Popis);
                            // With "0.##" in Czech culture, 2.5 prints as "2,5" and 3 as "3".
                            t.Cell().Element(Bunka).Text(r.Mnozstvi.ToString("0.##", Cz));
                            t.Cell().Element(Bunka).Text(r.Jednotka);
                            if (ceny) { t.Cell().Element(Bunka).Text(Penize(r.Cena)); if (dph) t.Cell().Element(Bunka).Text($"{r.Sazba} %"); t.Cell().Element(Bunka).Text(Penize(r.Celkem)); }
                        }
                    });
                    if (ceny) col.Item().AlignRight().Column(c =>
                    {
                        // Uses the invoice's stored total when an invoice is given; otherwise it
                        // sums the row totals.
                        c.Item().Text($"Celkem s{(s.ZobrazitDphNaDokladu ? "" : "o")} DPH: {Penize(faktura?.CelkemSDph ?? Soucet(radky))}");
                        if (faktura != null && s.RozsireneUdajeFaktury)
                        {
                            if (s.ZobrazitRekapitulaciPlateb) c.Item().Text("Zaokrouhlení: neevidováno"); IContainer k = c.Item(); if (!s.ZobrazitRekapitulaciPlateb && s.ZvyraznitCelkovouCastku)
                            {
                                k = k.Background(s.BarvaZvyrazneniCelkoveHodnoty).Padding(5)
                            .DefaultTextStyle(x => x.FontColor(s.BarvaZvyrazneniCelkoveHodnoty.PodlePozadi()));
                            }
                            k.Element(e => VykreslitUdaj(e, $"Celkem k úhradě: {Penize(faktura.CelkemSDph)}", s));
                            if (s.ZobrazitRekapitulaciPlateb)
                            {
                                c.Item().Text("Uhrazeno zálohou: neevidováno");
                                c.Item().Element(e => VykreslitUdaj(e, $"Uhrazeno celkem: {Penize(faktura.UhrazenoCelkem)}", s));
                                IContainer z = c.Item(); if (s.ZvyraznitCelkovouCastku)
                                {
                                    z = z.Background(s.BarvaZvyrazneniCelkoveHodnoty).Padding(5)
                        .DefaultTextStyle(x => x.FontColor(s.BarvaZvyrazneniCelkoveHodnoty.PodlePozadi())); } z.Text("Zbývá uhradit: " + Penize(faktura.ZbyvaUhradit)).Bold();
                            }
                        }
                    });
                    if (s.ZobrazitPoznamku && !string.IsNullOrWhiteSpace(poznamka)) col.Item().Text("Poznámka: " + poznamka);
                    // Only the right-hand placement aligns the row right and passes true to
                    // VykreslitQr.
                    if (qr != null && (s.PoziceQrKodu == "PodTabulkouVlevo" || s.PoziceQrKodu == "PodTabulkouVpravo"))
                    {
                        IContainer qrRadek = col.Item();
                        if (s.PoziceQrKodu == "PodTabulkouVpravo") qrRadek = qrRadek.AlignRight();
                        VykreslitQr(qrRadek, qr, s, s.PoziceQrKodu == "PodTabulkouVpravo");
                    }
                    if (faktura != null && s.ZobrazitDolozku && !string.IsNullOrWhiteSpace(s.TextDodaciListADolozky))
                        col.Item().Border(0.5f).BorderColor("#CBD5E1").Padding(6).Text(s.TextDodaciListADolozky);
                    // Either the invoice receipt signatures or the stamp in its original position
                    // is drawn, never both.
                    if (faktura != null && s.RozsireneUdajeFaktury && s.ZobrazitPotvrzeniPrevzeti) col.Item().Element(e => VykreslitPodpisyFaktury(e, s, firma));
                    else if (s.ZobrazitRazitko && s.RazitkoPozice == "PuvodniPozice") col.Item().Element(e => VykreslitRazitko(e, firma, s));
                    if (podpisy) col.Item().PaddingTop(30).Row(row =>
                    {
                        // An empty RelativeItem stands in for a missing signature, so the other
                        // line stays on its own side with a 45-point gap between them.
                        if (s.ZobrazitPodpisOdberatele) row.RelativeItem().BorderTop(0.8f).PaddingTop(3).Text(string.IsNullOrWhiteSpace(s.TextPodpisuOdberatele) ? "Odebral" : s.TextPodpisuOdberatele).FontColor(s.BarvaSekundarnihoTextu);
                        else row.RelativeItem();
                        row.ConstantItem(45);
                        if (s.ZobrazitPodpisDodavatele) row.RelativeItem().BorderTop(0.8f).PaddingTop(3).Text(string.IsNullOrWhiteSpace(s.TextPodpisuDodavatele) ? "Vydal" : s.TextPodpisuDodavatele).FontColor(s.BarvaSekundarnihoTextu);
                        else row.RelativeItem();
                    });
                    if (s.ZobrazitRazitko && s.RazitkoPozice == "NaKonciDokumentu") col.Item().Element(e => VykreslitRazitko(e, firma, s));
                });
                // The extended invoice footer receives the current time at render; every other
                // case uses the template footer.
                if (faktura != null && s.RozsireneUdajeFaktury && s.ZobrazitPatickuVytiskl) page.Footer().Element(e => VykreslitPatickuKlasickeFaktury(e, s, firma, DateTime.Now));
                else page.Footer().Element(e => VykreslitPatickuSablony(e, s));
            });
        });
    }

    /// <summary>
    /// Sums the row totals; no rows gives 0.
    /// </summary>
    public static decimal Soucet(IEnumerable<Radek> radky) => radky.Sum(r => r.Celkem);
}
