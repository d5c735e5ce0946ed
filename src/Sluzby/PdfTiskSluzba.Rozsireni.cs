/*
 * Builds QuestPDF documents for three kinds of record: a received order, a stock receipt or issue
 * slip, and a service intake or completion protocol. The order and stock builders only gather data
 * and hand it to the shared Sestava layout. The service protocol lays out its own A4 page and
 * reuses Datum, Penize, the customer box and the template footer. Each builder takes company
 * details from the optional preview argument when one is given, otherwise from Firma(db). The
 * order and service builders read VAT status from the agenda of the record's accounting year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// Builds the received order document, and firmaNahledu lets a caller render with company
    /// details other than the stored ones. Items come from PrijatePolozky, and totals are taken as
    /// stored on the order rather than recomputed here.
    /// </summary>
    private static IDocument PrijataObjednavkaDoc(UcetniDatabaze db, PrijataObjednavka o, TiskovaSablona s, MojeFirma? firmaNahledu = null)
    {
        var firma = firmaNahledu ?? Firma(db);
        // A year with no agenda counts as not a VAT payer, so false is passed on to the layout.
        var jePlatceDph = AgendaSluzba.NacistAgenduProRok(db, o.UcetniRok)?.JePlatceDph ?? false;
        var popis = new List<string>
        {
            "Vystaveno: " + Datum(o.DatumVystaveni),
            "Termín dodání: " + (o.DatumDodani.HasValue ? Datum(o.DatumDodani.Value) : "neuvedeno")
        };
        // The state line is added only when the order has a non-blank state, so the header list
        // holds two or three lines.
        if (!string.IsNullOrWhiteSpace(o.Stav)) popis.Add("Stav: " + o.Stav);
        // Arguments are positional and must stay in the order Sestava expects; the boolean flags
        // and the two nulls have their meaning inside Sestava. A blank template heading falls back
        // to PŘIJATÁ OBJEDNÁVKA.
        return Sestava(
            firma,
            s,
            o.CisloDokladu,
            "Odběratel",
            Adresa(o.OdberatelNazev, o.OdberatelUlice, o.OdberatelPsc, o.OdberatelMesto, o.OdberatelIco, o.OdberatelDic),
            popis,
            PrijatePolozky(db, o).ToList(),
            true,
            jePlatceDph,
            o.CelkemBezDph,
            o.CelkemDph,
            o.CelkemSDph,
            o.Poznamka,
            null,
            null,
            false,
            string.IsNullOrWhiteSpace(s.NadpisDokladu) ? "PŘIJATÁ OBJEDNÁVKA" : s.NadpisDokladu);
    }

    /// <summary>
    /// Builds a stock receipt or issue slip on which VAT is never shown, because every row carries
    /// zero VAT and its gross equals its net.
    /// </summary>
    private static IDocument SkladovyDokladDoc(UcetniDatabaze db, SkladovyDoklad d, TiskovaSablona s, MojeFirma? firmaNahledu = null)
    {
        var firma = firmaNahledu ?? Firma(db);
        // Any TypDokladu other than Prijemka, compared without regard to case, is treated as an
        // issue slip, which changes the partner label and the default heading.
        var prijemka = string.Equals(d.TypDokladu, "Prijemka", StringComparison.OrdinalIgnoreCase);
        // Items already attached to the entity are used as they are, and an unsaved slip (Id 0)
        // never queries the database. Only a saved slip with an empty collection loads its rows,
        // untracked so the context does not start tracking them. Rows are sorted by Poradi and a
        // code is prefixed in brackets, so Kod A1 with Nazev Šroub prints as [A1] Šroub.
        var polozky = (d.Polozky.Count > 0 || d.Id == 0 ? d.Polozky : db.PolozkySkladovychDokladu.AsNoTracking().Where(p => p.SkladovyDokladId == d.Id).ToList())
            .OrderBy(p => p.Poradi)
            .Select(p => new Radek(
                string.IsNullOrWhiteSpace(p.Kod) ? p.Nazev : "[" + p.Kod + "] " + p.Nazev,
                p.Mnozstvi,
                p.Jednotka,
                p.CenaZaJednotkuBezDph,
                0,
                p.CelkemBezDph,
                0m,
                p.CelkemBezDph))
            .ToList();
        var popis = new List<string>
        {
            "Datum pohybu: " + Datum(d.Datum),
            "Typ dokladu: " + (prijemka ? "Příjem na sklad" : "Výdej ze skladu")
        };
        // The linked document line appears only when a number is filled in.
        if (!string.IsNullOrWhiteSpace(d.CisloNavaznehoDokladu)) popis.Add("Návazný doklad: " + d.CisloNavaznehoDokladu);
        // The total is summed from the built rows rather than read from the slip: rows of 150 and
        // 250 give 400, which is passed as both net and gross with 0 VAT.
        var celkem = polozky.Sum(p => p.Celkem);
        // A blank partner name prints as a dash, and the partner has no address lines. A blank
        // template heading falls back to the receipt or issue title.
        return Sestava(
            firma,
            s,
            d.CisloDokladu,
            prijemka ? "Dodavatel" : "Odběratel",
            new Strana(string.IsNullOrWhiteSpace(d.PartnerNazev) ? "—" : d.PartnerNazev, string.Empty, string.Empty, null),
            popis,
            polozky,
            true,
            false,
            celkem,
            0m,
            celkem,
            d.Poznamka,
            null,
            null,
            true,
            string.IsNullOrWhiteSpace(s.NadpisDokladu) ? (prijemka ? "SKLADOVÁ PŘÍJEMKA" : "SKLADOVÁ VÝDEJKA") : s.NadpisDokladu);
    }

    /// <summary>
    /// Draws a service protocol directly. When prijem is true it gives the intake protocol with the
    /// fault description and price estimate. When prijem is false it gives the completion protocol
    /// with diagnosis, work done, dates and final price. Template and company can be supplied for
    /// previews; otherwise they come from the database.
    /// </summary>
    private static IDocument ServisniProtokolSeSablonou(
        UcetniDatabaze db,
        ServisniZakazka zakazka,
        bool prijem,
        TiskovaSablona? sablona = null,
        MojeFirma? firmaNahledu = null,
        Kontakt? kontaktNahledu = null)
    {
        ArgumentNullException.ThrowIfNull(zakazka);
        var firma = firmaNahledu ?? Firma(db);
        var agenda = AgendaSluzba.NacistAgenduProRok(db, zakazka.UcetniRok);
        var jePlatceDph = agenda?.JePlatceDph ?? false;
        // The template type key and the default title both follow prijem, and for completion only
        // an exact TypDokladu match gives the expert opinion title.
        var typ = prijem ? "ServisniPrijem" : "ServisniVyjadreni";
        var dokument = prijem ? "PŘÍJMOVÝ SERVISNÍ PROTOKOL" : zakazka.TypDokladu == "Odborný posudek / vyjádření" ? "ODBORNÝ POSUDEK / VYJÁDŘENÍ" : "SERVISNÍ VYJÁDŘENÍ A PROTOKOL O PŘEDÁNÍ";
        // Without a supplied template, the default for the type is loaded or created using the
        // title. OveritSablonu runs before any template value is read.
        var s = sablona ?? VychoziSablonaNeboNovy(db, typ, dokument);
        OveritSablonu(s);
        var nadpis = !string.IsNullOrWhiteSpace(s.NadpisDokladu) ? s.NadpisDokladu : dokument;
        var barva = s.HlavniBarvaHex;
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(38);
                page.DefaultTextStyle(t => t.FontFamily(s.PismoRodina).FontSize(s.VelikostPisma).FontColor(Colors.BlueGrey.Darken4));
                page.Header().Row(r =>
                {
                    // The logo sits left of the company block unless PoziceLoga is exactly Vpravo,
                    // in which case it is drawn under the order number instead. Its width is
                    // capped at 140 either way, and an empty image is skipped.
                    if (s.ZobrazitLogo && firma.LogoObrazek is { Length: > 0 } && s.PoziceLoga != "Vpravo")
                        r.ConstantItem(Math.Min(s.VelikostLoga, 140)).PaddingRight(10).Image(firma.LogoObrazek).FitWidth();
                    r.RelativeItem().Column(c =>
                    {
                        // Font sizes here and below are offsets from the template size, so size 10
                        // gives a 13 point company name and a 17 point title.
                        c.Item().Text(firma.Nazev).Bold().FontSize(s.VelikostPisma + 3).FontColor(barva);
                        c.Item().Text($"{firma.Ulice}, {firma.Psc} {firma.Mesto}");
                        c.Item().Text("IČO: " + firma.Ico + (string.IsNullOrWhiteSpace(firma.Dic) ? string.Empty : "  DIČ: " + firma.Dic));
                        if (s.ZobrazitKontaktyDodavatele)
                        {
                            if (!string.IsNullOrWhiteSpace(firma.Telefon)) c.Item().Text("Telefon: " + firma.Telefon);
                            if (!string.IsNullOrWhiteSpace(firma.Email)) c.Item().Text("E-mail: " + firma.Email);
                        }
                    });
                    r.ConstantItem(170).AlignRight().Column(c =>
                    {
                        c.Item().AlignRight().Text("Zakázka " + zakazka.CisloZakazky).Bold().FontSize(s.VelikostPisma + 1);
                        if (s.ZobrazitLogo && firma.LogoObrazek is { Length: > 0 } && s.PoziceLoga == "Vpravo")
                            c.Item().AlignRight().PaddingTop(6).Width(Math.Min(s.VelikostLoga, 140)).Image(firma.LogoObrazek).FitWidth();
                    });
                });
                page.Content().Column(c =>
                {
                    c.Spacing(9);
                    c.Item().PaddingTop(10).Text(nadpis).Bold().FontSize(s.VelikostPisma + 7).FontColor(barva);
                    if (!string.IsNullOrWhiteSpace(s.UvodniText)) c.Item().Text(s.UvodniText);
                    c.Item().Text($"Datum přijetí: {Datum(zakazka.DatumPrijeti)}    Účetní rok: {zakazka.UcetniRok}");
                    // Box headings use one point below the template size but never less than 8.
                    // The customer block is drawn by VykreslitZakaznikaServisu, which also
                    // receives the preview contact.
                    c.Item().Background(Colors.Grey.Lighten4).Padding(11).Column(box => VykreslitZakaznikaServisu(box, db, zakazka, Math.Max(8, s.VelikostPisma - 1), barva, kontaktNahledu));
                    c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(11).Column(box =>
                    {
                        box.Spacing(4);
                        box.Item().Text("PŘEVZATÉ ZAŘÍZENÍ").Bold().FontSize(Math.Max(8, s.VelikostPisma - 1)).FontColor(barva);
                        box.Item().Text("Zařízení: " + zakazka.ZarizeniNazev).Bold();
                        if (!string.IsNullOrWhiteSpace(zakazka.VyrobceModel)) box.Item().Text("Výrobce / model: " + zakazka.VyrobceModel);
                        if (!string.IsNullOrWhiteSpace(zakazka.VyrobniCislo)) box.Item().Text("Sériové číslo / IMEI: " + zakazka.VyrobniCislo);
                        // Only a null value prints as neuvedeno.
                        box.Item().Text("Příslušenství: " + (zakazka.Prislusenstvi ?? "neuvedeno"));
                    });
                    if (prijem)
                    {
                        c.Item().Text("Popis závady zákazníkem").Bold();
                        c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Text(zakazka.PopisZavadyZakaznikem);
                        c.Item().Text("Předpokládané dokončení: " + (zakazka.PredpokladaneDokonceni.HasValue ? Datum(zakazka.PredpokladaneDokonceni.Value) : "neuvedeno"));
                        // VAT payers see the estimate both without and with VAT, while non-payers
                        // see only the net estimate, labelled as non-payer.
                        if (jePlatceDph)
                        {
                            // The gross estimate is net times one plus the rate, rounded to two
                            // places away from zero: 1000 at 21 % gives 1210.00, and 10.125 at 0 %
                            // becomes 10.13.
                            var odhadSDph = Math.Round(zakazka.OdhadovanaCenaBezDph * (1m + zakazka.SazbaDph / 100m), 2, MidpointRounding.AwayFromZero);
                            c.Item().Text($"Odhadovaná cena bez DPH: {Penize(zakazka.OdhadovanaCenaBezDph)}    s DPH ({zakazka.SazbaDph} %): {Penize(odhadSDph)}").Bold();
                        }
                        else
                        {
                            c.Item().Text("Odhadovaná cena: " + Penize(zakazka.OdhadovanaCenaBezDph) + "    (Neplátce DPH)").Bold();
                        }
                    }
                    else
                    {
                        c.Item().Text("Stav zakázky: " + zakazka.Stav).Bold();
                        c.Item().Text("Zjištěný stav a diagnostika").Bold();
                        // Null diagnosis or work text is replaced by a fixed placeholder sentence,
                        // so the bordered box is never left without text.
                        c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Text(zakazka.ZjistenyStavDiagnostika ?? "Bez doplňujícího diagnostického záznamu.");
                        c.Item().Text("Servisní vyjádření / provedené práce").Bold();
                        c.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Text(zakazka.ProvedenePraceAVyjadreni ?? "Bez doplňujícího vyjádření.");
                        c.Item().Text("Dokončeno: " + (zakazka.DatumDokonceni.HasValue ? Datum(zakazka.DatumDokonceni.Value) : "—") + "    Předáno: " + (zakazka.DatumPredani.HasValue ? Datum(zakazka.DatumPredani.Value) : "—"));
                        // For non-payers the final price shown is KonecnaCenaSDph alone, labelled
                        // Neplátce DPH.
                        if (jePlatceDph)
                        {
                            c.Item().Text("Konečná cena bez DPH: " + Penize(zakazka.KonecnaCenaBezDph) + "    Konečná cena s DPH: " + Penize(zakazka.KonecnaCenaSDph)).FontSize(s.VelikostPisma + 2).Bold().FontColor(barva);
                        }
                        else
                        {
                            c.Item().Text("Konečná cena: " + Penize(zakazka.KonecnaCenaSDph) + "    (Neplátce DPH)").FontSize(s.VelikostPisma + 2).Bold().FontColor(barva);
                        }
                    }
                    // The note prints only when the template enables it and the order has a
                    // non-blank note. The stamp needs both the template flag and a non-empty
                    // image.
                    if (s.ZobrazitPoznamku && !string.IsNullOrWhiteSpace(zakazka.Poznamka)) c.Item().Text("Poznámka: " + zakazka.Poznamka);
                    if (s.ZobrazitRazitko && firma.RazitkoObrazek is { Length: > 0 })
                        c.Item().AlignRight().Width(100).Image(firma.RazitkoObrazek).FitWidth();
                    // The customer signature caption follows prijem, reading taking over at intake
                    // or handing over at completion.
                    c.Item().PaddingTop(24).Row(rr =>
                    {
                        rr.RelativeItem().Column(col =>
                        {
                            col.Item().Text("____________________________");
                            col.Item().Text(prijem ? "Podpis zákazníka při převzetí" : "Podpis zákazníka při předání");
                        });
                        rr.RelativeItem().Column(col =>
                        {
                            col.Item().Text("____________________________");
                            col.Item().Text("Převzal / technik");
                        });
                    });
                });
                // The footer is delegated to the shared template footer renderer.
                page.Footer().Element(e => VykreslitPatickuSablony(e, s));
            });
        });
    }
}
