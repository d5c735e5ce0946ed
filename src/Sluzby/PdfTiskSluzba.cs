/*
 * Builds QuestPDF documents for issued invoices, orders, delivery notes and stock receipts or
 * issues, returns them as PDF bytes, and can write such bytes to a file and hand it to the shell
 * to open. The public Generovat methods resolve a print template, fetch the company record through
 * Firma and turn line items into Radek rows through the Polozky helpers. They then pass everything
 * to Sestava, or, for one invoice layout, to KlasickaFaktura, which stacks block-drawing helpers
 * on a page. The static constructor sets the QuestPDF license and font settings before any
 * document is rendered. Money and dates are formatted with the Czech culture held in Cz.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Databaze;
using Účetní.Modely;
namespace Účetní.Sluzby;

public static partial class PdfTiskSluzba
{
    /// <summary>
    /// Shared by Penize and Datum so every number and date on the printout uses Czech separators,
    /// whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Cz = CultureInfo.GetCultureInfo("cs-CZ");

    /// <summary>
    /// An explicit static constructor runs before the first access to any member, so the license
    /// and system-font settings are already in place when GeneratePdf is first called.
    /// </summary>
    static PdfTiskSluzba()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
        QuestPDF.Settings.UseSystemFonts = true;
    }

    /// Otevře PDF v přidruženém prohlížeči.
    public static void OtevritPdfVProhlizeci(byte[] pdfBytes, string nazevSouboru)
    {
        // Swaps each character that is not allowed in a file name for an underscore, e.g.
        // "FV/25/1" becomes "FV_25_1". A null name throws here.
        string bezpecny = string.Concat(nazevSouboru.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // Files go to a DocasnePDF subfolder of the data folder, and CreateDirectory does nothing
        // if that folder already exists.
        string slozka = Path.Combine(NastaveniProgramu.AktualniSlozkaDat, "DocasnePDF");
        Directory.CreateDirectory(slozka);
        // The GUID makes each file name unique, so opening the same document twice never
        // overwrites a file a viewer may still hold open. Nothing here deletes these files.
        string cesta = Path.Combine(slozka, $"Ucetni_{Guid.NewGuid():N}_{bezpecny}.pdf");
        File.WriteAllBytes(cesta, pdfBytes);
        // UseShellExecute must be true so Windows opens the PDF with its associated application
        // instead of trying to run the file as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cesta) { UseShellExecute = true })?.Dispose();
    }
    /// <summary>
    /// Used where a saved default template is required, and throws with the document type in the
    /// message when the lookup returns null.
    /// </summary>
    public static TiskovaSablona VychoziSablona(UcetniDatabaze db, string typ) =>
        MezipametSablonSluzba.NajitVychozi(db, typ)
        ?? throw new InvalidOperationException($"Pro typ {typ} není nastavena výchozí tisková šablona.");

    /// <summary>
    /// When the lookup returns null, builds a new template object in memory marked as default, with
    /// the given heading as both name and document title.
    /// </summary>
    public static TiskovaSablona VychoziSablonaNeboNovy(UcetniDatabaze db, string typ, string nadpis) =>
        MezipametSablonSluzba.NajitVychoziNeboPrvni(db, typ) ?? new TiskovaSablona
        {
            TypDokladu = typ, Nazev = nadpis, NadpisDokladu = nadpis, JeVychozi = true
        };

    /// <summary>
    /// With the cs-CZ culture, 1234.5 prints as "1 234,50 Kč".
    /// </summary>

    /// <summary>
    /// Reads the first company row without change tracking, and throws when the table is empty
    /// because no document can be printed without the issuer's details.
    /// </summary>
    static MojeFirma Firma(UcetniDatabaze db) =>
        db.MojeFirma.AsNoTracking().FirstOrDefault()
        ?? throw new InvalidOperationException("Nejsou vyplněny údaje o vlastní firmě.");

    /// <summary>
    /// Uses the items already on the entity when there are any, or when Id is 0 (an unsaved
    /// invoice, so the database would hold nothing for it). Otherwise it loads them by invoice id.
    /// Rows are sorted by Poradi and copied with their stored totals, which are not recalculated
    /// here.
    /// </summary>
    static IEnumerable<Radek> FakturovePolozky(UcetniDatabaze db, VydanaFaktura f) =>
        (f.Polozky.Count > 0 || f.Id == 0 ? f.Polozky
            : db.PolozkyVydaneFaktury.AsNoTracking()
                .Where(p => p.VydanaFakturaId == f.Id).ToList())
        .OrderBy(p => p.Poradi)
        .Select(p => new Radek(p.Popis, p.Mnozstvi, p.Jednotka, p.CenaZaJednotkuBezDph,
            p.SazbaDph, p.CelkemBezDph, p.CastkaDph, p.CelkemSDph));

    /// <summary>
    /// Same loading rule as FakturovePolozky, applied to the items of an issued order.
    /// </summary>
    static IEnumerable<Radek> VydanePolozky(UcetniDatabaze db, VydanaObjednavka o) =>
        (o.Polozky.Count > 0 || o.Id == 0 ? o.Polozky
            : db.PolozkyVydaneObjednavky.AsNoTracking()
                .Where(p => p.VydanaObjednavkaId == o.Id).ToList())
        .OrderBy(p => p.Poradi)
        .Select(p => new Radek(p.Popis, p.Mnozstvi, p.Jednotka, p.CenaZaJednotkuBezDph,
            p.SazbaDph, p.CelkemBezDph, p.CastkaDph, p.CelkemSDph));

    /// <summary>
    /// Same loading rule, applied to the items of a received order.
    /// </summary>
    static IEnumerable<Radek> PrijatePolozky(UcetniDatabaze db, PrijataObjednavka o) =>
        (o.Polozky.Count > 0 || o.Id == 0 ? o.Polozky
            : db.PolozkyPrijateObjednavky.AsNoTracking()
                .Where(p => p.PrijataObjednavkaId == o.Id).ToList())
        .OrderBy(p => p.Poradi)
        .Select(p => new Radek(p.Popis, p.Mnozstvi, p.Jednotka, p.CenaZaJednotkuBezDph,
            p.SazbaDph, p.CelkemBezDph, p.CastkaDph, p.CelkemSDph));

    /// <summary>
    /// GeneratePdf renders the whole document into an in-memory byte array.
    /// </summary>
    public static byte[] GenerovatVydanouFakturuPdf(UcetniDatabaze db,
        VydanaFaktura faktura, TiskovaSablona sablona) =>
        Faktura(db, faktura, sablona).GeneratePdf();

    public static byte[] GenerovatDodaciListPdf(UcetniDatabaze db, VydanaFaktura faktura,
        TiskovaSablona sablona) =>
        DodaciList(Firma(db), sablona, faktura.CisloDokladu, faktura.DatumVystaveni,
            Adresa(faktura.OdberatelNazev, faktura.OdberatelUlice, faktura.OdberatelPsc,
                faktura.OdberatelMesto, faktura.OdberatelIco, faktura.OdberatelDic),
            FakturovePolozky(db, faktura).ToList(), faktura.Poznamka).GeneratePdf();

    /// <summary>
    /// Overload that builds the delivery note from a received order instead of an invoice, using
    /// the same customer fields and note.
    /// </summary>
    public static byte[] GenerovatDodaciListPdf(UcetniDatabaze db, PrijataObjednavka objednavka,
        TiskovaSablona sablona) =>
        DodaciList(Firma(db), sablona, objednavka.CisloDokladu, objednavka.DatumVystaveni,
            Adresa(objednavka.OdberatelNazev, objednavka.OdberatelUlice, objednavka.OdberatelPsc,
                objednavka.OdberatelMesto, objednavka.OdberatelIco, objednavka.OdberatelDic),
            PrijatePolozky(db, objednavka).ToList(), objednavka.Poznamka).GeneratePdf();

    public static byte[] GenerovatVydanouObjednavkuPdf(UcetniDatabaze db,
        VydanaObjednavka objednavka, TiskovaSablona sablona) =>
        Objednavka(db, objednavka, sablona).GeneratePdf();

    /// <summary>
    /// A null template falls back to the default for received orders, or to a new one titled with
    /// the given heading.
    /// </summary>
    public static byte[] GenerovatPrijatouObjednavkuPdf(UcetniDatabaze db,
        PrijataObjednavka objednavka, TiskovaSablona? sablona = null) =>
        PrijataObjednavkaDoc(db, objednavka,
            sablona ?? VychoziSablonaNeboNovy(db, "PrijataObjednavka", "PŘIJATÁ OBJEDNÁVKA")).GeneratePdf();

    public static byte[] GenerovatSkladovyDokladPdf(UcetniDatabaze db, SkladovyDoklad doklad, TiskovaSablona? sablona = null)
    {
        // The comparison ignores case. Any other value, null included, makes the document an issue
        // slip.
        bool prijemka = string.Equals(doklad.TypDokladu, "Prijemka", StringComparison.OrdinalIgnoreCase);
        string typ = prijemka ? "SkladovaPrijemka" : "SkladovaVydejka";
        string nadpis = prijemka ? "SKLADOVÁ PŘÍJEMKA" : "SKLADOVÁ VÝDEJKA";
        return SkladovyDokladDoc(db, doklad, sablona ?? VychoziSablonaNeboNovy(db, typ, nadpis)).GeneratePdf();
    }

    /// <summary>
    /// Puts the street on the first line and the postal code with the city on the second. Parts are
    /// not trimmed, so an empty street leaves an empty first line.
    /// </summary>
    static Strana Adresa(string nazev, string ulice, string psc, string mesto, string ico, string dic) =>
        new(nazev, $"{ulice}\n{psc} {mesto}", ico, dic);

    /// <summary>
    /// The item table of the shared layout (prices and the VAT rate column only when asked for)
    /// with the totals below it; the total due is drawn in `barvaCelkem`.
    /// </summary>
    static void VykreslitTabulku(IContainer container, TiskovaSablona s, List<Radek> radky, bool ceny, bool dph,
        decimal zaklad, decimal dan, decimal celkem, string barvaCelkem)
    {
        var barva = s.HlavniBarvaHex;
        container.Column(c =>
        {
            c.Item().Table(t =>
            {
                t.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(4);
                    cols.RelativeColumn(1);
                    cols.RelativeColumn(1);
                    if (ceny) { cols.RelativeColumn(1.5f); if (dph) cols.RelativeColumn(1); cols.RelativeColumn(1.5f); }
                });
                IContainer Hlavicka(IContainer e) => InverzniHlavicka(s)
                    ? e.Background(barva).Padding(4).DefaultTextStyle(x => x.FontColor(Colors.White).SemiBold())
                    : e.BorderBottom(0.5f).BorderColor(barva).Padding(4).DefaultTextStyle(x => x.FontColor(barva).SemiBold());
                t.Header(h =>
                {
                    h.Cell().Element(Hlavicka).Text("Položka");
                    h.Cell().Element(Hlavicka).Text("Množství");
                    h.Cell().Element(Hlavicka).Text("MJ");
                    if (ceny) { h.Cell().Element(Hlavicka).Text("Cena/MJ"); if (dph) h.Cell().Element(Hlavicka).Text("DPH %"); h.Cell().Element(Hlavicka).Text("Celkem"); }
                });
                for (int i = 0; i < radky.Count; i++)
                {
                    var r = radky[i];
                    bool zebra = s.ZebraRadkyTabulky && i % 2 == 1;
                    IContainer Bunka(IContainer e)
                    {
                        if (s.StylOhraniceniTabulky == "PlnaMrizka") e = e.Border(0.5f).BorderColor(Colors.Grey.Lighten1);
                        else if (s.StylOhraniceniTabulky == "PouzeVodorovne") e = e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);
                        if (zebra) e = e.Background("#F8FAFC");
                        return e.Padding(s.StylRozvrzeni == "Kompaktni" ? 2 : 4);
                    }
                    t.Cell().Element(Bunka).Text(r.Popis);
                    t.Cell().Element(Bunka).Text(r.Mnozstvi.ToString("0.##", Cz));
                    t.Cell().Element(Bunka).Text(r.Jednotka);
                    if (ceny) { t.Cell().Element(Bunka).Text(Penize(r.Cena)); if (dph) t.Cell().Element(Bunka).Text($"{r.Sazba} %"); t.Cell().Element(Bunka).Text(Penize(r.Celkem)); }
                }
            });
            if (!ceny) return;
            c.Item().AlignRight().PaddingTop(8).Column(souhrn =>
            {
                if (dph)
                {
                    souhrn.Item().Element(e => VykreslitUdaj(e, $"Základ: {Penize(zaklad)}", s));
                    souhrn.Item().Element(e => VykreslitUdaj(e, $"DPH: {Penize(dan)}", s));
                }
                var polozkaCelkem = souhrn.Item();
                if (s.ZvyraznitCelkovouCastku)
                    polozkaCelkem = polozkaCelkem.Background(barvaCelkem).Padding(7).DefaultTextStyle(x => x.FontColor(Colors.White));
                polozkaCelkem.Text("Celkem k úhradě: " + Penize(celkem)).Bold().FontSize(s.VelikostPisma + 2);
            });
        });
    }

    static IContainer Ramecek(IContainer e) => e.Border(0.5f).BorderColor("#CBD5E1").Padding(6);

    static Strana VlastniFirma(MojeFirma f) =>
        Adresa(f.Nazev, f.Ulice, f.Psc, f.Mesto, f.Ico, f.Dic);

    /// <summary>
    /// Always two-digit day and month with a four-digit year, joined by dots.
    /// </summary>
    static string Datum(DateTime datum) => datum.ToString("dd.MM.yyyy", Cz);

    /// <summary>
    /// Two decimals in Czech format, so 1234.5 becomes "1 234,50 Kč".
    /// </summary>
    public static string Penize(decimal value) => value.ToString("N2", Cz) + " Kč";

    static IDocument Faktura(UcetniDatabaze db, VydanaFaktura f, TiskovaSablona s,
        MojeFirma? firmaNahledu = null)
    {
        // Only these three type strings are accepted; any other value stops the build before any
        // database reads.
        if (f.TypDokladu is not "Faktura" and not "ZalohovaFaktura" and not "Dobropis")
            throw new ArgumentException("Nepodporovaný typ faktury.");
        var firma = firmaNahledu ?? Firma(db);
        // Settings are matched on the invoice's accounting year, and a missing year throws instead
        // of guessing the VAT status.
        var nastaveni = db.NastaveniAgendy.AsNoTracking().FirstOrDefault(a => a.UcetniRok == f.UcetniRok)
                         ?? throw new InvalidOperationException($"Účetní rok {f.UcetniRok} nemá nastavení agendy.");
        bool zalohova = f.TypDokladu == "ZalohovaFaktura";
        // A tax document needs a VAT-registered company, and advance invoices are never tax
        // documents even for VAT payers.
        bool danovyDoklad = nastaveni.JePlatceDph && !zalohova;
        var radky = FakturovePolozky(db, f).ToList();
        byte[]? qrPlatba = null;
        var zbyvaUhradit = f.ZbyvaUhradit;
        // All five conditions must hold. For example, a fully paid invoice with ZbyvaUhradit 0 or
        // a cash invoice gets no QR code, and the code carries only the amount still unpaid.
        if (s.ZobrazitQrPlatbu && f.FormaUhrady == "Převodem" && f.TypDokladu != "Dobropis"
            && !string.IsNullOrWhiteSpace(firma.Iban) && zbyvaUhradit > 0)
        {
            qrPlatba = SpaydQrSluzba.GenerovatQrPlatbuPng(firma.Iban, zbyvaUhradit,
                f.VariabilniSymbol, SpaydQrSluzba.SestavitZpravuPlatby(f.OdberatelNazev, f.CisloDokladu));
        }
        // The four required payment lines come first, and the optional lines below are appended in
        // a fixed order.
        var platebni = new List<string>
        {
            "Vystaveno: " + Datum(f.DatumVystaveni), "Splatnost: " + Datum(f.DatumSplatnosti),
            "Forma úhrady: " + f.FormaUhrady, "Variabilní symbol: " + f.VariabilniSymbol
        };
        // The taxable supply date is printed only on a tax document, even when the invoice has one
        // stored.
        if (f.DatumZdanitelnehoPlneni.HasValue && danovyDoklad) platebni.Add("Datum zdanitelného plnění: " + Datum(f.DatumZdanitelnehoPlneni.Value));
        if (!string.IsNullOrWhiteSpace(f.CisloObjednavky)) platebni.Add("Objednávka: " + f.CisloObjednavky);
        if (!string.IsNullOrWhiteSpace(f.KonstantniSymbol)) platebni.Add("Konstantní symbol: " + f.KonstantniSymbol);
        if (!string.IsNullOrWhiteSpace(f.SpecifickySymbol)) platebni.Add("Specifický symbol: " + f.SpecifickySymbol);
        if (s.ZobrazitBankovniUdaje)
        {
            if (!string.IsNullOrWhiteSpace(firma.CisloUctu)) platebni.Add("Účet: " + firma.CisloUctu + "/" + firma.KodBanky);
            if (!string.IsNullOrWhiteSpace(firma.Iban)) platebni.Add("IBAN: " + firma.Iban);
            if (!string.IsNullOrWhiteSpace(firma.Swift)) platebni.Add("SWIFT: " + firma.Swift);
        }
        if (zalohova) platebni.Add("Nejedná se o daňový doklad");
        if (!nastaveni.JePlatceDph) platebni.Add("Nejsem plátce DPH");
        // A heading set in the template always wins. Otherwise, for example, a regular invoice
        // from a company that is not a VAT payer is titled "FAKTURA".
        string nadpisDokladu = !string.IsNullOrWhiteSpace(s.NadpisDokladu) ? s.NadpisDokladu
            : f.TypDokladu switch
            {
                "ZalohovaFaktura" => "ZÁLOHOVÁ FAKTURA",
                "Dobropis" => "DOBROPIS",
                _ => danovyDoklad ? "FAKTURA – DAŇOVÝ DOKLAD" : "FAKTURA"
            };
        // This layout value sends the invoice to KlasickaFaktura, which reads the invoice fields
        // itself, so the platebni list built above is not used on that path.
        if (s.StylRozvrzeni == "KlasickyMoneyS3")
            return KlasickaFaktura(firma, s, f, radky, danovyDoklad, nastaveni.JePlatceDph, nadpisDokladu, qrPlatba);
        return Sestava(firma, s, f.CisloDokladu, "Odběratel",
            Adresa(f.OdberatelNazev, f.OdberatelUlice, f.OdberatelPsc, f.OdberatelMesto, f.OdberatelIco, f.OdberatelDic),
            platebni, radky, true, danovyDoklad,
            f.CelkemBezDph, f.CelkemDph, f.CelkemSDph, f.Poznamka,
            textFaktury: f.TextNadPolozkami, qr: qrPlatba,
            nadpis: nadpisDokladu,
            faktura: f);
    }

    /// <summary>
    /// Orders skip the VAT-settings lookup and always pass true for both flags that Faktura passes
    /// as true and as its tax-document flag.
    /// </summary>
    static IDocument Objednavka(UcetniDatabaze db, VydanaObjednavka o, TiskovaSablona s,
        MojeFirma? firmaNahledu = null)
    {
        var firma = firmaNahledu ?? Firma(db);
        var dodani = new List<string> { "Vystaveno: " + Datum(o.DatumVystaveni) };
        // A missing delivery date is printed explicitly as "neuvedeno" instead of leaving the line
        // out.
        dodani.Add(o.DatumDodani.HasValue ? "Požadované dodání: " + Datum(o.DatumDodani.Value) : "Požadované dodání: neuvedeno");
        return Sestava(firma, s, o.CisloDokladu, "Dodavatel",
            Adresa(o.DodavatelNazev, o.DodavatelUlice, o.DodavatelPsc, o.DodavatelMesto, o.DodavatelIco, o.DodavatelDic),
            dodani,
            VydanePolozky(db, o).ToList(), true, true,
            o.CelkemBezDph, o.CelkemDph, o.CelkemSDph, o.Poznamka,
            nadpis: string.IsNullOrWhiteSpace(s.NadpisDokladu) ? "OBJEDNÁVKA" : s.NadpisDokladu);
    }

    /// <summary>
    /// Passes false where invoices pass true and their tax-document flag, and zero for all three
    /// totals, so prices do not drive the note's summary.
    /// </summary>
    static IDocument DodaciList(MojeFirma f, TiskovaSablona s, string cislo, DateTime datum,
        Strana odberatel, List<Radek> radky, string poznamka) =>
        Sestava(f, s, cislo, "Odběratel", odberatel,
            ["Datum: " + Datum(datum)], radky,
            false, false, 0, 0, 0, poznamka,
            null, null, true, string.IsNullOrWhiteSpace(s.NadpisDokladu) ? "DODACÍ LIST" : s.NadpisDokladu);

    /// <summary>
    /// Prepares the colour, customer and print time for the one-page invoice layout.
    /// </summary>
    private static IDocument KlasickaFaktura(MojeFirma firma, TiskovaSablona s, VydanaFaktura f,
        List<Radek> radky, bool dph, bool platceDph, string nadpis, byte[]? qr)
    {
        // Called before any template value is read.
        OveritSablonu(s);
        // An empty total colour falls back to the template's main colour.
        string barvaCelkem = string.IsNullOrWhiteSpace(s.BarvaCelkemKUhrade) ? s.HlavniBarvaHex : s.BarvaCelkemKUhrade;
        var odberatel = Adresa(f.OdberatelNazev, f.OdberatelUlice, f.OdberatelPsc, f.OdberatelMesto, f.OdberatelIco, f.OdberatelDic);
        // The print time is captured once, so every footer shows the same value.
        var tisk = DateTime.Now;
        return KlasickaFaktura(s, qr, nadpis, f, firma, platceDph, odberatel, dph, radky, barvaCelkem, tisk);
    }

    /// <summary>
    /// An explicit "Inverzni" or "Svetla" style wins. For any other value the header is inverted
    /// unless the layout is "Klasicka".
    /// </summary>
    private static bool InverzniHlavicka(TiskovaSablona s) => s.StylHlavickyTabulky switch
    {
        "Inverzni" => true,
        "Svetla" => false,
        _ => s.StylRozvrzeni != "Klasicka"
    };

    private static void VykreslitPodpisyFaktury(IContainer container, TiskovaSablona s, MojeFirma firma)
    {
        container.Row(row =>
        {
            // The customer's confirmation box is added only when the template asks for it.
            // Otherwise the supplier box takes the whole row.
            if (s.ZobrazitPotvrzeniPrevzeti)
            {
                row.RelativeItem().Element(Ramecek).Column(c =>
                {
                    c.Item().Text("Odběratel potvrzuje převzetí výše uvedeného zboží a služeb:");
                    c.Item().PaddingTop(25).Text("Podpis a razítko odběratele: __________________");
                });
            }
            row.RelativeItem().Element(Ramecek).Column(c =>
            {
                c.Item().Text("Razítko a podpis dodavatele");
                bool razitkoNaPuvodnimMiste = s.ZobrazitRazitko && s.RazitkoPozice == "PuvodniPozice";
                // The stamp is drawn only when the template places it at the original position and
                // the company has a non-empty image. The template offsets are applied as padding,
                // and the width is capped at 100 points. In every other case a signature line is
                // drawn.
                if (razitkoNaPuvodnimMiste && firma.RazitkoObrazek is { Length: > 0 } razitko)
                {
                    c.Item().AlignRight().PaddingRight(s.PosunRazitkaX).PaddingTop(s.PosunRazitkaY).MaxWidth(100)
                        .Image(firma.RazitkoObrazek).FitWidth();
                }
                else
                {
                    c.Item().PaddingTop(25).Text("__________________");
                }
            });
        });
    }

    private static void VykreslitPatickuKlasickeFaktury(IContainer container, TiskovaSablona s,
        MojeFirma firma, DateTime tisk)
    {
        // "Hlavni" means the template's main colour. Any other value is used directly as the
        // colour.
        string barva = s.BarvaTextuPaticky == "Hlavni" ? s.HlavniBarvaHex : s.BarvaTextuPaticky;
        // Reassigning container makes the border and padding wrap everything drawn below.
        if (s.OddelovaciCaraNadPatickou)
            container = container.BorderTop(0.5f).BorderColor("#CBD5E1").PaddingTop(5);
        container.DefaultTextStyle(t => s.PatickaTucne ? t.FontSize(s.VelikostPismaPaticky).FontColor(barva).Bold() : t.FontSize(s.VelikostPismaPaticky).FontColor(barva))
        .Row(row =>
        {
            row.RelativeItem().Column(c =>
            {
                if (s.ZobrazitPatickuVytiskl)
                {
                    c.Item().Text("Vytiskl(a): " + firma.Nazev + ", " + Datum(tisk));
                    c.Item().Text("Účtováno v programu Účetník");
                }
                if (!string.IsNullOrWhiteSpace(s.TextPaticky)) c.Item().Text(s.TextPaticky);
            });
            // A fixed 85-point column keeps the page counter right-aligned, whatever the width of
            // the text beside it.
            row.ConstantItem(85).AlignRight().Text(t => { t.Span("Strana "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
        });
    }
}
