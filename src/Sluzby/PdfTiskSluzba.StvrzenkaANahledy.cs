/*
 * Builds QuestPDF documents for cash receipts and template previews, and assembles the customer
 * lines used on service sheets. The preview switch takes the newest stored record of the
 * template's document type, or an in-memory sample when the table holds none, and hands it to the
 * matching builder together with the template and the preview company. A cash receipt resolves its
 * template, reads the linked pre-assignment without tracking, and lays out a heading, the company
 * block, the amount with words, an optional logo and stamp, and signature lines. Service customer
 * lines prefer the order's own values and fall back to the linked contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Databaze;
using Účetní.Modely;
namespace Účetní.Sluzby;
public static partial class PdfTiskSluzba
{
    static IDocument PokladniDokladSeSablonou(UcetniDatabaze db, PokladniDoklad doklad, MojeFirma firma, TiskovaSablona? sablona = null)
    {
        // When no template is passed, the stored default for the cash-receipt type is used, or a
        // new one titled "POKLADNÍ DOKLAD".
        var s = sablona ?? VychoziSablonaNeboNovy(db, "PokladniDoklad", "POKLADNÍ DOKLAD");
        OveritSablonu(s);
        var predkontace = doklad.PredkontaceId != null ? db.Predkontace.AsNoTracking().FirstOrDefault(p => p.Id == doklad.PredkontaceId) : null;
        // Only the exact value "Výdaj" gives an expense receipt, and any other direction,
        // including null, prints as income.
        var druh = doklad.Smer == "Výdaj" ? "VÝDAJOVÝ" : "PŘÍJMOVÝ";
        // For example, a blank title with direction "Výdaj" and number N gives "VÝDAJOVÝ POKLADNÍ
        // DOKLAD N". A custom title replaces only the middle words.
        var nadpis = string.IsNullOrWhiteSpace(s.NadpisDokladu) ? $"{druh} POKLADNÍ DOKLAD {doklad.CisloDokladu}" : $"{druh} {s.NadpisDokladu} {doklad.CisloDokladu}";
        var barva = s.HlavniBarvaHex;
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4); page.Margin(40, Unit.Point);
            // The body text is one point above the template size. The heading adds 7 points and
            // the amount adds 5, so they scale with it.
            page.DefaultTextStyle(x => x.FontFamily(s.PismoRodina).FontSize(s.VelikostPisma + 1));
            page.Content().Column(c =>
            {
                c.Spacing(11);
                // The logo needs both the template switch and non-empty image bytes. Its width is
                // capped at 150 points even if the template asks for more.
                if (s.ZobrazitLogo && firma.LogoObrazek is { Length: > 0 }) c.Item().Width(Math.Min(s.VelikostLoga, 150)).Image(firma.LogoObrazek).FitWidth();
                c.Item().Text(nadpis).Bold().FontSize(s.VelikostPisma + 7).FontColor(barva);
                if (!string.IsNullOrWhiteSpace(s.UvodniText)) c.Item().Text(s.UvodniText);
                c.Item().Element(e => VykreslitStranuSablony(e, "Firma", VlastniFirma(firma), firma, s));
                c.Item().Text("Datum: " + Datum(doklad.DatumUhrady));
                c.Item().Text("Osoba: " + doklad.JmenoOsoby);
                c.Item().Text("Účel: " + doklad.Popis);
                // The amount uses the template's total colour when one is set, and otherwise the
                // main colour.
                c.Item().Text("Částka: " + Penize(doklad.Castka)).Bold().FontSize(s.VelikostPisma + 5).FontColor(s.BarvaCelkemKUhrade ?? barva);
                c.Item().Text("Slovy: " + SpaydQrSluzba.CastkaSlovy(doklad.Castka));
                // A receipt without a pre-assignment, or whose pre-assignment id finds no row,
                // prints "nepřiřazena".
                c.Item().Text("Předkontace: " + (predkontace == null ? "nepřiřazena" : predkontace.Zkratka + " – " + predkontace.Nazev));
                if (s.ZobrazitRazitko && firma.RazitkoObrazek is { Length: > 0 }) c.Item().AlignRight().Width(100).Image(firma.RazitkoObrazek).FitWidth();
                // The top padding leaves room above the two signature lines, which share the width
                // equally.
                c.Item().PaddingTop(28).Row(r => { r.RelativeItem().Text("Pokladník: ______________________"); r.RelativeItem().Text("Příjemce / plátce: ______________________"); });
            });
            page.Footer().Element(e => VykreslitPatickuSablony(e, s));
        }));
    }
    /// <summary>
    /// Returns false with a null document for any type not listed here, so the caller must check
    /// the result before using dokument.
    /// </summary>
    static bool ZkusitNahledRozsireneSablony(UcetniDatabaze db, TiskovaSablona sablona, MojeFirma? firmaNahledu, out IDocument dokument)
    {
        var typ = sablona.TypDokladu;
        switch (typ)
        {
            case "PrijataObjednavka":
                // The sample holds one item of 2 pieces at 500, giving 1000. Its totals match with
                // and without VAT.
                var objednavka = db.PrijateObjednavky.AsNoTracking().Include(o => o.Polozky).OrderByDescending(o => o.Id).FirstOrDefault() ?? new() { UcetniRok = NastaveniProgramu.PracovniDatum.Year, CisloDokladu = "OBP-2026-001", DatumVystaveni=DateTime.Today, DatumDodani=DateTime.Today.AddDays(7), OdberatelNazev="Ukázkový odběratel s.r.o.", OdberatelUlice="Nádražní 12", OdberatelPsc="150 00", OdberatelMesto="Praha", Polozky=[new() { Popis="Ukázková položka objednávky", Mnozstvi=2, Jednotka="ks", CenaZaJednotkuBezDph=500, CelkemBezDph=1000, CelkemSDph=1000 }], CelkemBezDph=1000, CelkemSDph=1000 };
                dokument = PrijataObjednavkaDoc(db, objednavka, sablona, firmaNahledu); return true;
            case "PokladniDoklad":
                // The newest receipt by Id is used. The sample is an income receipt of 1250.
                var doklad = db.PokladniDoklady.AsNoTracking().OrderByDescending(d => d.Id).FirstOrDefault() ?? new() { CisloDokladu="PPD-2026-001", Smer="Příjem", DatumUhrady=DateTime.Today, Castka=1250, JmenoOsoby="Jan Novák", Popis="Hotovostní úhrada za služby" };
                dokument = PokladniDokladSeSablonou(db, doklad, firmaNahledu, sablona); return true;
            case "SkladovaPrijemka":
            case "SkladovaVydejka":
                // Maps the template type to the stored stock-document type, so a receipt template
                // never previews the newest issue slip. The sample item is 3 pieces at 450, giving
                // 1350.
                var stypNahled = sablona.TypDokladu == "SkladovaPrijemka" ? "Prijemka" : "Vydejka";
                var sklad = db.SkladoveDoklady.AsNoTracking().Include(d => d.Polozky).Where(d => d.TypDokladu == stypNahled).OrderByDescending(d => d.Id).FirstOrDefault() ?? new() { UcetniRok = NastaveniProgramu.PracovniDatum.Year, TypDokladu=stypNahled, CisloDokladu=stypNahled=="Prijemka"?"PRI-2026-001":"VYD-2026-001", Datum=DateTime.Today, PartnerNazev=stypNahled=="Prijemka"?"Ukázkový dodavatel s.r.o.":"Ukázkový odběratel s.r.o.", Polozky=[new(){Poradi=1,Kod="MAT-01",Nazev="Náhradní díl / materiál",Mnozstvi=3,Jednotka="ks",CenaZaJednotkuBezDph=450,CelkemBezDph=1350}], Poznamka="Ukázkový skladový doklad" };
                dokument = SkladovyDokladDoc(db, sklad, sablona, firmaNahledu); return true;
            case "ServisniPrijem":
            case "ServisniVyjadreni":
                // The flag is true only for the intake template and is passed on to the protocol
                // builder.
                var prijem = sablona.TypDokladu == "ServisniPrijem";
                var posledniZakazka = db.ServisniZakazky.AsNoTracking().OrderByDescending(z => z.Id).FirstOrDefault();
                var zak = posledniZakazka ?? new() { UcetniRok = NastaveniProgramu.PracovniDatum.Year, CisloZakazky="SRV-2026-001", DatumPrijeti=DateTime.Today, ZakaznikNazev="Jan Novák", ZakaznikTelefon="+420 777 123 456", ZakaznikEmail="jan.novak@example.cz", ZarizeniNazev="Notebook Lenovo ThinkPad", VyrobceModel="T14 Gen 3", VyrobniCislo="PF3X9981", Prislusenstvi="Napájecí adaptér", PopisZavadyZakaznikem="Zařízení se přehřívá a samovolně vypíná.", ZjistenyStavDiagnostika="Zanesený chladicí systém, degradovaná teplovodivá pasta.", ProvedenePraceAVyjadreni="Vyčištění chlazení, přepastování CPU, zátěžový test v pořádku.", OdhadovanaCenaBezDph=1500, KonecnaCenaBezDph=1500, KonecnaCenaSDph=1500, Stav="Dokončeno" };
                Kontakt? kontaktNahled = null;
                // A sample contact is built only together with the sample order. A stored order
                // gets null here, so its own contact link is used instead.
                if (posledniZakazka == null)
                {
                    kontaktNahled = new()
                    {
                        Nazev = "Jan Novák",
                        Ulice = "Nádražní 12/4",
                        Psc = "150 00",
                        Mesto = "Praha 5",
                        Ico = "12345678",
                        Dic = "CZ12345678",
                        Telefon = "+420 777 123 456",
                        Email1 = "jan.novak@example.cz"
                    };
                }
                dokument = ServisniProtokolSeSablonou(db, zak, prijem, sablona, firmaNahledu, kontaktNahled); return true;
            default:
                dokument = null!;
                return false;
        }
    }

    /// <summary>
    /// Produces lines in a fixed order: name, street, postcode with city, IČO and DIČ, phone,
    /// e-mail. Blank parts are skipped, so the list may be empty.
    /// </summary>
    internal static IReadOnlyList<string> SestavitRadkyZakaznikaServisu(UcetniDatabaze db, ServisniZakazka zakazka, Kontakt? kontaktNahledu = null)
    {
        // A preview contact takes precedence. Without one, an order with no KontaktId has no
        // contact, and an id with no matching row also yields null.
        var kontakt = kontaktNahledu ?? (zakazka.KontaktId == null ? null : db.Adresar.AsNoTracking().FirstOrDefault(k => k.Id == zakazka.KontaktId.Value));
        var radky = new List<string>();
        // The name typed on the order wins over the contact's name.
        var jmeno = string.IsNullOrWhiteSpace(zakazka.ZakaznikNazev) ? kontakt?.Nazev?.Trim() ?? string.Empty : zakazka.ZakaznikNazev.Trim();
        if (!string.IsNullOrWhiteSpace(jmeno)) radky.Add(jmeno);
        var ulice = kontakt?.Ulice?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(ulice)) radky.Add(ulice);
        // Postcode "150 00" and city "Praha" give "150 00 Praha". If only one is present, it
        // stands alone.
        var mistoZaznamu = string.Join(" ", new[] { kontakt?.Psc?.Trim(), kontakt?.Mesto?.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(mistoZaznamu)) radky.Add(mistoZaznamu);
        var identifikace = new List<string>();
        if (!string.IsNullOrWhiteSpace(kontakt?.Ico)) identifikace.Add("IČO: " + kontakt!.Ico!.Trim());
        if (!string.IsNullOrWhiteSpace(kontakt?.Dic)) identifikace.Add("DIČ: " + kontakt!.Dic!.Trim());
        // IČO and DIČ share one line, separated by four spaces.
        if (identifikace.Count > 0) radky.Add(string.Join("    ", identifikace));
        var telefon = string.IsNullOrWhiteSpace(zakazka.ZakaznikTelefon) ? kontakt?.Telefon?.Trim() : zakazka.ZakaznikTelefon.Trim();
        if (!string.IsNullOrWhiteSpace(telefon)) radky.Add("Telefon: " + telefon);
        // The order's e-mail wins. Otherwise the first non-blank of the contact's three addresses
        // is used.
        var email = !string.IsNullOrWhiteSpace(zakazka.ZakaznikEmail)
            ? zakazka.ZakaznikEmail.Trim()
            : new[] { kontakt?.Email1, kontakt?.Email2, kontakt?.Email3 }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();
        if (!string.IsNullOrWhiteSpace(email)) radky.Add("E-mail: " + email);
        return radky;
    }

    static void VykreslitZakaznikaServisu(ColumnDescriptor box, UcetniDatabaze db, ServisniZakazka zakazka,
        float velikostNadpisu, string barvaNadpisu, Kontakt? kontaktNahledu = null)
    {
        box.Spacing(3);
        box.Item().Text("ZÁKAZNÍK").Bold().FontSize(velikostNadpisu).FontColor(barvaNadpisu);
        var radky = SestavitRadkyZakaznikaServisu(db, zakazka, kontaktNahledu);
        for (var i = 0; i < radky.Count; i++)
        {
            // The first line is bold. It is normally the name, but when the name is blank, the
            // street or the next present line is bolded instead.
            if (i == 0) box.Item().Text(radky[i]).Bold();
            else box.Item().Text(radky[i]);
        }
    }

    /// <summary>
    /// Shared bordered cell styles. The tall variant adds a minimum height of 75 points.
    /// </summary>
    internal static IContainer BunkaSRameckem(IContainer e) => e.Border(0.5f).BorderColor("#9CA3AF").Padding(6);
    internal static IContainer BunkaSRameckemVysoka(IContainer e) => e.Border(0.5f).BorderColor("#9CA3AF").Padding(6).MinHeight(75);
    public sealed record Radek(string Popis, decimal Mnozstvi, string Jednotka, decimal Cena, int Sazba, decimal Zaklad, decimal Dph, decimal Celkem);
}
