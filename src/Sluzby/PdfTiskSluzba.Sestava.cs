// ============================================================================
// Generování PDF dokumentů přes QuestPDF.
// ============================================================================
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static partial class PdfTiskSluzba
{
    // ==================== OVĚŘENÍ ŠABLONY ====================
    // Validace proti rozbitému vzhledu – jen rozumné rozsahy hodnot.
    private static void OveritSablonu(TiskovaSablona s)
    {
        // Only four layout styles pass; any other value, including null, stops the render before a
        // page is built. The fourth style passes here but is rejected later by Sestava.
        if (s.StylRozvrzeni is not "Moderni" and not "Klasicka" and not "Kompaktni" and not "KlasickyMoneyS3")
            throw new ArgumentException("Neznámý styl tiskové šablony.");
        // The `?? ""` turns a null colour into an empty string, which fails the pattern. So a
        // missing main colour is rejected, not passed on to the renderer.
        if (!Regex.IsMatch(s.HlavniBarvaHex ?? "", "^#[0-9A-Fa-f]{6}$")) throw new ArgumentException("Barva šablony musí být ve formátu #RRGGBB.");
        // The ranges are inclusive, in points: body font 6–24 and logo width 20–250. A font of 5
        // or a logo of 251 throws.
        if (s.VelikostPisma is < 6 or > 24 || s.VelikostLoga is < 20 or > 250) throw new ArgumentException("Neplatná velikost písma nebo loga v tiskové šabloně.");
        if (s.PoziceLoga is not ("Vlevo" or "Vpravo" or "Nahoru")) throw new ArgumentException("Neplatná pozice loga.");
        if (s.RozvrzeniHlavicky is not ("KlasickeVedleSebe" or "DodavatelVedleLoga" or "CentrovanáHlavička")) throw new ArgumentException("Neplatné rozvržení hlavičky.");
        if (s.StylPopiskuHodnot is not ("HodnotyTucne" or "PopiskyTucne" or "VseNormalni")) throw new ArgumentException("Neplatný styl zvýraznění údajů.");
        if (s.PismoRodina is not ("Arial" or "Calibri" or "Segoe UI" or "Times New Roman" or "Verdana")) throw new ArgumentException("Neplatná rodina písma.");
        if (s.StylOhraniceniTabulky is not ("PouzeVodorovne" or "PlnaMrizka" or "BezCarek")) throw new ArgumentException("Neplatné ohraničení tabulky.");
        // Footer text colour is either the literal "Hlavni", which VykreslitPatickuSablony later
        // swaps for the main colour, or its own #RRGGBB value. Footer font size must be 8–11.
        if (s.VelikostPismaPaticky is < 8 or > 11 || (s.BarvaTextuPaticky != "Hlavni" && !Regex.IsMatch(s.BarvaTextuPaticky ?? "", "^#[0-9A-Fa-f]{6}$"))) throw new ArgumentException("Neplatný vzhled patičky.");
        // QR size 75–180 pt is checked even when no QR image is supplied. An out-of-range size
        // fails every render.
        if (s.PoziceQrKodu is not ("PodTabulkouVlevo" or "PodTabulkouVpravo" or "VpravoVHeaderu" or "PodOdberatelemVpravo" or "VedleOdberatele") || s.VelikostQrKodu is < 75 or > 180)
            throw new ArgumentException("Neplatná pozice nebo velikost QR kódu.");
        if (s.RazitkoPozice is not ("PuvodniPozice" or "NaKonciDokumentu")) throw new ArgumentException("Neplatné umístění razítka.");
        // Every logo, QR, stamp and address offset must be 0–24 pt. The gap above the content may
        // be up to 60 pt. Negative values are rejected, so offsets only push elements inward.
        if (s.PosunLogaX is < 0 or > 24 || s.PosunLogaY is < 0 or > 24 || s.PosunQrX is < 0 or > 24 || s.PosunQrY is < 0 or > 24 || s.PosunRazitkaX is < 0 or > 24 || s.PosunRazitkaY is < 0 or > 24 || s.PosunAdresyFirmyX is < 0 or > 24 || s.PosunAdresyFirmyY is < 0 or > 24 || s.PosunAdresyProtistranyX is < 0 or > 24 || s.PosunAdresyProtistranyY is < 0 or > 24 || s.MezeraPredTabulkou is < 0 or > 60)
            throw new ArgumentException("Odsazení prvků musí být 0–24 pt a mezera před tabulkou 0–60 pt.");
        if (s.StylHlavickyTabulky is not ("Vychozi" or "Inverzni" or "Svetla")) throw new ArgumentException("Neplatný vzhled hlavičky tabulky.");
        // A blank total colour is allowed and means "use the main colour" (see the fallback in
        // Sestava). A non-blank value must be #RRGGBB.
        if (!string.IsNullOrWhiteSpace(s.BarvaCelkemKUhrade) && !Regex.IsMatch(s.BarvaCelkemKUhrade, "^#[0-9A-Fa-f]{6}$"))
            throw new ArgumentException("Barva celkové částky musí být ve formátu #RRGGBB.");
    }
    // ==================== JEDNOTNÝ SPOLEČNÝ TEMPLATE ====================
    private static IDocument Sestava(MojeFirma firma, TiskovaSablona s, string cislo, string protistranaNazev, Strana protistrana, List<string> udaje, List<Radek> radky, bool ceny, bool dph, decimal zaklad, decimal dan, decimal celkem, string poznamka, string? textFaktury = null, byte[]? qr = null, bool podpisy = true, string? nadpis = null, string? podnadpis = null, VydanaFaktura? faktura = null)
    {
        // Validation runs before anything is built, so later code can compare template strings
        // against the known values without a default branch.
        OveritSablonu(s);
        // The shared layout has no rendering for the fourth style accepted by OveritSablonu. It is
        // refused here with its own message.
        if (s.StylRozvrzeni == "KlasickyMoneyS3") throw new ArgumentException("Klasický formulář je určen pouze pro faktury.");
        var barva = s.HlavniBarvaHex;
        // An empty or whitespace total colour falls back to the main colour, so the grand total
        // always gets a valid colour.
        var barvaCelkem = string.IsNullOrWhiteSpace(s.BarvaCelkemKUhrade) ? barva : s.BarvaCelkemKUhrade!;
        // The own company takes the opposite role to the counterparty. A counterparty labelled
        // "Dodavatel" makes us "Odběratel"; any other label makes us "Dodavatel".
        var vlastniStrana = protistranaNazev == "Dodavatel" ? "Odběratel" : "Dodavatel";
        // The flag is true only when a QR image exists. It moves the code out of the header's
        // right column and into the block below the notes.
        var qrPodOdberatelem = qr != null && s.PoziceQrKodu == "PodOdberatelemVpravo";
        // The compact style halves the vertical gap between the address row and the table, from 10
        // pt to 5 pt.
        var mezera = s.StylRozvrzeni == "Kompaktni" ? 5 : 10;
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(25);
                // The bottom margin is set after the uniform one, so it overrides it: 25 pt on
                // three sides, 35 pt at the bottom for the footer.
                page.MarginBottom(35);
                // Calibri goes through the QuestPDF font constant; the other allowed families are
                // passed by name. Either way the template size applies.
                page.DefaultTextStyle(x => s.PismoRodina == "Calibri" ? x.FontFamily(Fonts.Calibri).FontSize(s.VelikostPisma) : x.FontFamily(s.PismoRodina).FontSize(s.VelikostPisma));
                // The header is drawn on every page, so the document number and details repeat on
                // continuation pages.
                page.Header().Element(c => VykreslitHlavicku(c, firma, s, cislo, nadpis, podnadpis, udaje, vlastniStrana, qr, qrPodOdberatelem));
                page.Content().PaddingTop(s.MezeraPredTabulkou).Column(c =>
                {
                    if (!string.IsNullOrEmpty(nadpis))
                        c.Item().Text(SvazatPredlozky($"{podnadpis}: {firma.Nazev} → {protistrana.Nazev}"))
                            .FontSize(s.VelikostPisma - 1).FontColor("#334155");
                    c.Item().Row(r =>
                    {
                        // The own company gets a fixed 185 pt column. Passing the firm object
                        // makes VykreslitStranuSablony use the company address offsets, not the
                        // counterparty ones.
                        r.ConstantColumn(185).Element(cell => VykreslitStranuSablony(cell, vlastniStrana, VlastniFirma(firma), firma, s));
                        r.ConstantColumn(12);
                        // Passing null as the firm selects the counterparty address offsets. The
                        // counterparty block is centred only in the centred header layout.
                        r.RelativeColumn().Element(cell => VykreslitStranuSablony(cell, protistranaNazev, protistrana, null, s, s.RozvrzeniHlavicky == "CentrovanáHlavička"));
                        // With the "VedleOdberatele" position, an extra column as wide as the QR
                        // code and its offset appends the code right-aligned after the counterparty.
                        if (qr != null && s.PoziceQrKodu == "VedleOdberatele") r.ConstantColumn(s.VelikostQrKodu + s.PosunQrX).Element(cell => VykreslitQr(cell, qr, s, true));
                    });
                    c.Item().Height(mezera);
                    // The table gets the resolved total colour, not the raw template value, so an
                    // empty BarvaCelkemKUhrade still renders.
                    VykreslitTabulku(c.Item(), s, radky, ceny, dph, zaklad, dan, celkem, barvaCelkem);
                    var poznamkaTexty = new List<string>();
                    if (!string.IsNullOrWhiteSpace(poznamka)) poznamkaTexty.Add($"Poznámka: {poznamka}");
                    // Sums Celkem over the rows with VAT when prices and VAT are both shown. The
                    // sum is only printed when the text mode asks for it and it is positive.
                    var celkovyDobropis = radky.Where(x => ceny && dph && x.Dph != 0).Sum(x => x.Celkem);
                    if (textFaktury == "SCelkovymDobropisem" && celkovyDobropis > 0) poznamkaTexty.Add($"Celkem vyfakturováno: {Penize(celkovyDobropis)}");
                    if (faktura != null && !string.IsNullOrWhiteSpace(faktura.RegistracniCisloVozidla))
                        poznamkaTexty.Add($"Registrační značka: {faktura.RegistracniCisloVozidla.ToUpperInvariant()}");
                    if (faktura != null && faktura.DatumNoveKontroly.HasValue)
                        poznamkaTexty.Add($"Datum a čas nové kontroly: {faktura.DatumNoveKontroly.Value:dd.MM.yyyy HH:mm}");
                    // All collected note lines are joined with newlines into one grey text block.
                    // When none apply, no block and no 12 pt padding are added.
                    if (poznamkaTexty.Count > 0) c.Item().PaddingTop(12).Text(string.Join("\n", poznamkaTexty)).FontColor("#475569");
                    // This covers both the under-customer case and the two under-table positions.
                    // The QR is right-aligned for "PodTabulkouVpravo" and "PodOdberatelemVpravo".
                    if (qrPodOdberatelem || (qr != null && s.PoziceQrKodu.StartsWith("PodTabulkou")))
                        c.Item().PaddingTop(10).Element(cell => VykreslitQr(cell, qr!, s, s.PoziceQrKodu is "PodTabulkouVpravo" or "PodOdberatelemVpravo"));
                    // The signature row splits into two equal columns, with the supplier's
                    // stamp-and-signature line left and the customer's line right.
                    if (podpisy) c.Item().PaddingTop(30).Row(r => { r.RelativeColumn().Text("___________________________\nRazítko a podpis dodavatele").FontSize(9).FontColor("#64748B"); r.RelativeColumn().AlignRight().Text("___________________________\nPodpis odběratele").FontSize(9).FontColor("#64748B"); });
                    // With "PuvodniPozice", nothing is drawn here; only the end-of-document
                    // position adds the stamp after the content.
                    if (s.RazitkoPozice == "NaKonciDokumentu") c.Item().Element(cell => VykreslitRazitko(cell, firma, s));
                });
                // The footer is separated from the content by 20 pt of padding. It is rendered per
                // page from the same template.
                page.Footer().PaddingTop(20).Element(c => VykreslitPatickuSablony(c, s));
            });
        });
    }
    // ==================== ČÁSTEČNÉ VYKRESLOVACÍ RUTINY ====================
    // Logo – pozice dle šablony (vlevo/uprostřed/vpravo) + odsazení.
    private static void VykreslitLogo(IContainer container, byte[] logo, TiskovaSablona s, bool right = false, bool centered = false)
    {
        // Centring takes precedence over right alignment. On the right, the X offset becomes right
        // padding, pushing the logo inward from the right edge rather than to the right.
        var item = centered
            ? container.PaddingLeft(s.PosunLogaX).AlignCenter()
            : right
                ? container.AlignRight().PaddingRight(s.PosunLogaX)
                : container.PaddingLeft(s.PosunLogaX);
        // Width is fixed by the template and FitWidth scales the height to the image's aspect
        // ratio. The Y offset only adds space above.
        item.PaddingTop(s.PosunLogaY).Width(s.VelikostLoga).Image(logo).FitWidth();
    }

    // QR kód – vedle tabulky nebo pod ní.
    private static void VykreslitQr(IContainer container, byte[] qr, TiskovaSablona s, bool right)
    {
        // The same inward-offset rule as the logo: right-aligned QR codes are padded from the
        // right edge, others from the left.
        var item = right ? container.AlignRight().PaddingRight(s.PosunQrX) : container.PaddingLeft(s.PosunQrX);
        item.PaddingTop(s.PosunQrY).Width(s.VelikostQrKodu).Image(qr).FitWidth();
    }

    private static void VykreslitRazitko(IContainer container, MojeFirma firma, TiskovaSablona s)
    {
        var razitko = firma.RazitkoObrazek;
        // A missing or empty stamp image draws nothing, so the end-of-document stamp option is
        // harmless for firms without a stamp.
        if (razitko == null || razitko.Length == 0) return;
        // The stamp is always 100 pt wide and right-aligned, shifted inward by the template's
        // stamp offsets.
        container.AlignRight().PaddingRight(s.PosunRazitkaX).PaddingTop(s.PosunRazitkaY).Width(100).Image(firma.RazitkoObrazek).FitWidth();
    }

    // Horní blok dokumentu podle zvoleného rozvržení šablony.
    private static void VykreslitHlavicku(IContainer container, MojeFirma firma, TiskovaSablona s,
        string cislo, string? nadpis, string? podnadpis, List<string> udaje, string vlastniStrana, byte[]? qr, bool qrPodOdberatelem)
    {
        // The logo is shown only when the template enables it and the firm has a non-empty image.
        // Later branches can then use the image with `!`.
        var logo = s.ZobrazitLogo && firma.LogoObrazek != null && firma.LogoObrazek.Length > 0;
        var centrovat = s.RozvrzeniHlavicky == "CentrovanáHlavička";
        var vpravoVHeaderu = qr != null && s.PoziceQrKodu == "VpravoVHeaderu";
        // logoNad decides in Obsah whether the logo gets its own line above the header row. It is
        // set by the top position, or, with the QR in the header, by a logo-plus-QR width over 260
        // pt (e.g. 150 + 120 = 270).
        var logoNad = logo && (s.PoziceLoga == "Nahoru" || (vpravoVHeaderu && s.VelikostLoga + s.VelikostQrKodu > 260));
        // The header-QR layout is built separately: a 300 pt text column on the left, the QR on
        // the right, and an early return so Obsah is skipped.
        if (vpravoVHeaderu)
        {
            container.Row(r =>
            {
                r.ConstantColumn(300).Column(c =>
                {
                    // In this variant, only the left logo position draws a logo, placed above the
                    // document number. The firm name line is not printed here.
                    if (logo && s.PoziceLoga == "Vlevo") VykreslitLogo(c.Item(), firma.LogoObrazek!, s);
                    c.Item().Text(cislo).SemiBold().FontSize(s.VelikostPisma + 5);
                    c.Item().Text(string.IsNullOrEmpty(nadpis) ? vlastniStrana : $"{nadpis} → {podnadpis}").FontColor("#64748B");
                    foreach (var u in udaje) c.Item().Element(item => VykreslitUdaj(item, u, s));
                });
                r.RelativeColumn().AlignRight().Element(cell => VykreslitQr(cell, qr!, s, true));
            });
            return;
        }
        // Obsah is a local function declared below. It is passed as the element builder so its
        // closure sees logo, logoNad and centrovat.
        container.Element(Obsah);

        void Obsah(IContainer obsah) => obsah.Column(c =>
        {
            // A logo placed above the row spans the full header width, centred when the header
            // layout is centred.
            if (logoNad) VykreslitLogo(c.Item(), firma.LogoObrazek!, s, false, centrovat);
            c.Item().Row(r =>
            {
                // Logo standardně u dodavatele; volby vpravo/uprostřed nad hlavičkou se
                // nesmějí omezit jen na klasické dvousloupcové rozvržení.
                if (!logoNad && logo && (s.PoziceLoga == "Vlevo" || s.RozvrzeniHlavicky == "DodavatelVedleLoga"))
                    r.ConstantColumn(s.VelikostLoga + s.PosunLogaX).Element(cell => VykreslitLogo(cell, firma.LogoObrazek!, s));
                // The text column takes all width left over by the optional logo column (logo
                // width plus offset) and 80 pt QR column.
                r.RelativeColumn().Column(sloupec =>
                {
                    // Each call creates a fresh item, centred or not by layout, so every header
                    // line follows the same alignment without repeating the check.
                    IContainer Polozka() => centrovat ? sloupec.Item().AlignCenter() : sloupec.Item();
                    // A right-positioned logo sits inside the text column, above the firm name,
                    // aligned right or centred; the supplier-beside-logo layout already drew it
                    // in the logo column.
                    if (logo && !logoNad && s.PoziceLoga == "Vpravo" && s.RozvrzeniHlavicky != "DodavatelVedleLoga") VykreslitLogo(sloupec.Item(), firma.LogoObrazek!, s, true, centrovat);
                    Polozka().Text(firma.Nazev).SemiBold().FontSize(s.VelikostPisma + 2);
                    Polozka().Text(cislo).SemiBold().FontSize(s.VelikostPisma + 5);
                    Polozka().Text(string.IsNullOrEmpty(nadpis) ? vlastniStrana : $"{nadpis} → {podnadpis}").FontColor("#64748B");
                    foreach (var u in udaje) Polozka().Element(item => VykreslitUdaj(item, u, s));
                });
                // Any QR position that is neither under the customer, under the table nor beside
                // the customer (drawn in the content row) gets a fixed 80 pt column at the right
                // end of the header row.
                if (qr != null && !qrPodOdberatelem && s.PoziceQrKodu != "PodTabulkouVlevo" && s.PoziceQrKodu != "PodTabulkouVpravo" && s.PoziceQrKodu != "VedleOdberatele")
                    r.ConstantColumn(80).Element(cell => VykreslitQr(cell, qr, s, true));
            });
        });
    }

    private static void VykreslitUdaj(IContainer container, string udaj, TiskovaSablona s)
    {
        // Only the first colon splits label from value. A detail without a colon is printed plain
        // with no bolding.
        var oddelovac = udaj.IndexOf(':');
        if (oddelovac < 0) { container.Text(udaj); return; }
        container.Text(text =>
        {
            // The colon stays with the label. For example, "VS: 123" gives the label "VS:" and the
            // value " 123" with its leading space. "VseNormalni" leaves both spans regular.
            var popisek = text.Span(udaj[..(oddelovac + 1)]);
            var hodnota = text.Span(udaj[(oddelovac + 1)..]);
            if (s.StylPopiskuHodnot == "PopiskyTucne") popisek.Bold();
            if (s.StylPopiskuHodnot == "HodnotyTucne") hodnota.Bold();
        });
    }

    private static void VykreslitStranuSablony(IContainer container, string nadpis, Strana strana, MojeFirma? firma, TiskovaSablona s, bool centrovat = false)
    {
        // A null firm means the counterparty block, so its offsets are used. A non-null firm
        // selects the company address offsets.
        var posunX = firma == null ? s.PosunAdresyProtistranyX : s.PosunAdresyFirmyX;
        var posunY = firma == null ? s.PosunAdresyProtistranyY : s.PosunAdresyFirmyY;
        container = container.PaddingLeft(posunX).PaddingTop(posunY);
        // The optional frame is applied after the offsets, so the offsets move the whole framed
        // box. The 6 pt padding sits inside the border.
        if (s.OddelitDodavateleAOdberateleRameckem)
            container = Ramecek(container);
        container.Column(column =>
        {
            // The heading and name are centred per item. Centring the column container would not
            // centre the individual lines.
            var label = centrovat ? column.Item().AlignCenter().Text(nadpis) : column.Item().Text(nadpis);
            label.SemiBold();
            var name = centrovat ? column.Item().AlignCenter().Text(strana.Nazev) : column.Item().Text(strana.Nazev);
            name.Bold();
            void Adresa(string t) { if (centrovat) column.Item().AlignCenter().Text(t); else column.Item().Text(t); }
            Adresa(strana.Adresa);
            // IČO and DIČ lines are skipped when blank, so private persons print with only a name
            // and address.
            if (!string.IsNullOrWhiteSpace(strana.Ico)) Adresa($"IČO: {strana.Ico}");
            if (!string.IsNullOrWhiteSpace(strana.Dic)) Adresa($"DIČ: {strana.Dic}");
        });
    }

    // Zachovává podporu jen v této službě a neovlivní formátování uložených dokumentů.
    private static string SvazatPredlozky(string text) => Regex.Replace(text, "(?<!\\S)([aAiIkKoOsSuUvVzZ]) +(?=\\S)", "$1\u00A0");

    private static void VykreslitPatickuSablony(IContainer container, TiskovaSablona s)
    {
        // "Hlavni" resolves to the main colour. Any other value was already checked by
        // OveritSablonu to be #RRGGBB.
        var barva = s.BarvaTextuPaticky == "Hlavni" ? s.HlavniBarvaHex : s.BarvaTextuPaticky;
        if (s.OddelovaciCaraNadPatickou)
            container = container.BorderTop(0.5f).BorderColor("#CBD5E1").PaddingTop(5);
        // The style is set as the container default, so the custom text and the page counter share
        // size, colour and optional bold.
        container.DefaultTextStyle(t => s.PatickaTucne
            ? t.FontSize(s.VelikostPismaPaticky).FontColor(barva).Bold()
            : t.FontSize(s.VelikostPismaPaticky).FontColor(barva)).Column(c =>
        {
            // When the template leaves the footer text blank, a fixed program credit line is
            // printed instead.
            c.Item().Text(string.IsNullOrWhiteSpace(s.TextPaticky) ? "Vytvořeno v programu Účetní | Jan Dvořák | kontakt@vyvojar.example" : s.TextPaticky);
            // The current page and total pages are filled in per page by QuestPDF, giving "Strana
            // 2 / 5" on the second of five pages.
            c.Item().AlignRight().Text(t => { t.Span("Strana "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
        });
    }

    /// <summary>
    /// Unlike the template footer, this one drops blank text entirely, shows the page counter only
    /// on request, and always adds a small grey centred credit line in fixed 7 pt.
    /// </summary>
    private static void VykreslitPaticku(IContainer container, string text, bool cisloStranky)
    {
        container.Column(c =>
        {
            if (!string.IsNullOrWhiteSpace(text)) c.Item().Text(text);
            if (cisloStranky) c.Item().AlignRight().Text(t =>
            {
                t.Span("Strana ");
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
            c.Item().AlignCenter().PaddingTop(4).Text("Vytvořeno v programu Účetní | Jan Dvořák | kontakt@vyvojar.example").FontSize(7).FontColor("#94A3B8");
        });
    }

    /// <summary>
    /// A plain party block without offsets, frame or centring. The IČO and DIČ lines follow the
    /// same blank-skipping rule as the templated version.
    /// </summary>
    private static void VykreslitStranu(IContainer container, string nadpis, Strana strana)
    {
        container.Column(c =>
        {
            c.Item().Text(nadpis).SemiBold();
            c.Item().Text(strana.Nazev).Bold();
            c.Item().Text(strana.Adresa);
            if (!string.IsNullOrWhiteSpace(strana.Ico)) c.Item().Text("IČO: " + strana.Ico);
            if (!string.IsNullOrWhiteSpace(strana.Dic)) c.Item().Text("DIČ: " + strana.Dic);
        });
    }
    // ==================== PŘÍJMOVÝ SERVISNÍ PROTOKOL A SERVISNÍ VYJÁDŘENÍ ====================
    public static byte[] GenerovatPrijmovyServisniProtokolPdf(UcetniDatabaze db, ServisniZakazka zakazka, TiskovaSablona? sablona = null) => ServisniProtokolSeSablonou(db, zakazka, true, sablona).GeneratePdf();
    /// <summary>
    /// Shares the builder with the intake protocol, passing false where the intake protocol passes
    /// true, and returns the PDF bytes directly.
    /// </summary>
    public static byte[] GenerovatServisniVyjadreniPdf(UcetniDatabaze db, ServisniZakazka zakazka, TiskovaSablona? sablona = null) => ServisniProtokolSeSablonou(db, zakazka, false, sablona).GeneratePdf();
}
