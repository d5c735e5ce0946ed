/*
 * Renders print-template previews as PNG page images and tax-documentation data as PDF or PNG
 * pages, all through QuestPDF documents. The template preview first loads the company record (or a
 * sample company) and hands off to the extended-template path when that path produces a document.
 * Otherwise it picks one of three sources: a sample invoice, the newest order, or the newest
 * non-template invoice, each falling back to a built-in sample. The tax-documentation overloads
 * build a single document via VytvoritDokumentDanovychPodkladu and differ only in output format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Účetní.Sluzby
{
    public static partial class PdfTiskSluzba
    {
        public static IReadOnlyList<byte[]> GenerovatNahledSablonyStrankyPng(Databaze.UcetniDatabaze db, Modely.TiskovaSablona sablona, bool ukazkovaFaktura = false)
        {
            // AsNoTracking means the context does not track this copy, so assigning Iban further
            // down only changes the in-memory object.
            var f = db.MojeFirma.AsNoTracking().FirstOrDefault() ?? new Modely.MojeFirma { Nazev = "Ukázková firma", Ulice = "Ukázková 1", Mesto = "Praha", Psc = "110 00" };

            // A sample-invoice request bypasses the extended-template path; otherwise, when
            // ZkusitNahledRozsireneSablony returns true, its document is rendered and nothing
            // below runs.
            if (!ukazkovaFaktura && ZkusitNahledRozsireneSablony(db, sablona, f, out var rozsireny))
                return rozsireny!.GenerateImages().ToList();

            Modely.VydanaFaktura faktura;
            if (ukazkovaFaktura)
            {
                // Only invoice and advance-invoice templates can take the sample invoice, because
                // it carries a bank account.
                if (sablona.TypDokladu != "Faktura" && sablona.TypDokladu != "ZalohovaFaktura")
                    throw new ArgumentException("Ukázkový QR náhled je určen pro faktury a zálohové faktury.");
                // The accounting year comes from the agenda settings with the highest year; with
                // no settings row the preview fails.
                var a = db.NastaveniAgendy.AsNoTracking().OrderByDescending(x => x.UcetniRok).FirstOrDefault() ?? throw new InvalidOperationException("Pro náhled chybí nastavení agendy.");
                f.Iban = "CZ6508000000192000145399";
                // The sample is partly paid, for example 1000 in total with 200 already paid.
                faktura = new Modely.VydanaFaktura { UcetniRok = a.UcetniRok, TypDokladu = sablona.TypDokladu, CisloDokladu = "UKÁZKA – NEPLATIT", VariabilniSymbol = "123456", DatumVystaveni = DateTime.Today, DatumSplatnosti = DateTime.Today.AddDays(14), FormaUhrady = "Převodem", OdberatelNazev = "Ukázkový odběratel", CelkemBezDph = 1000m, CelkemSDph = 1000m, UhrazenoCelkem = 200m, Polozky = [new Modely.PolozkaVydaneFaktury { Popis = "Ukázková položka", Mnozstvi = 1m, Jednotka = "ks", CenaZaJednotkuBezDph = 1000m, CelkemBezDph = 1000m, CelkemSDph = 1000m }] };
                return Faktura(db, faktura, sablona, f).GenerateImages().ToList();
            }

            if (sablona.TypDokladu == "VydanaObjednavka")
            {
                // The newest order by Id, with its items loaded, is used; an empty table yields a
                // one-item sample order.
                var o = db.VydaneObjednavky.AsNoTracking().Include(x => x.Polozky).OrderByDescending(x => x.Id).FirstOrDefault() ?? new Modely.VydanaObjednavka { CisloDokladu = "UKÁZKA", DatumVystaveni = DateTime.Today, DodavatelNazev = "Ukázkový dodavatel", Polozky = [new Modely.PolozkaVydaneObjednavky { Popis = "Ukázková položka", Mnozstvi = 1m, Jednotka = "ks", CenaZaJednotkuBezDph = 100m, CelkemBezDph = 100m, CelkemSDph = 100m }], CelkemBezDph = 100m, CelkemSDph = 100m };
                return Objednavka(db, o, sablona, f).GenerateImages().ToList();
            }

            // Records marked JeVzor are skipped. A delivery-note template accepts any invoice
            // type, while other templates need an exact type match. The fallback sample is typed
            // "Faktura" for delivery notes and also needs agenda settings.
            faktura = db.VydaneFaktury.AsNoTracking().Include(x => x.Polozky).Where(x => !x.JeVzor && (sablona.TypDokladu == "DodaciList" || x.TypDokladu == sablona.TypDokladu)).OrderByDescending(x => x.Id).FirstOrDefault() ?? new Modely.VydanaFaktura { UcetniRok = db.NastaveniAgendy.AsNoTracking().OrderByDescending(x => x.UcetniRok).FirstOrDefault()?.UcetniRok ?? throw new InvalidOperationException("Pro náhled chybí nastavení agendy."), TypDokladu = sablona.TypDokladu == "DodaciList" ? "Faktura" : sablona.TypDokladu, CisloDokladu = "UKÁZKA", DatumVystaveni = DateTime.Today, DatumSplatnosti = DateTime.Today.AddDays(14), FormaUhrady = "Hotově", OdberatelNazev = "Ukázkový odběratel", Polozky = [new Modely.PolozkaVydaneFaktury { Popis = "Ukázková položka", Mnozstvi = 1m, Jednotka = "ks", CenaZaJednotkuBezDph = 100m, CelkemBezDph = 100m, CelkemSDph = 100m }], CelkemBezDph = 100m, CelkemSDph = 100m };
            // A delivery note reuses the invoice's number, date, customer address, items and note,
            // but not its template-specific invoice layout.
            var doc = sablona.TypDokladu == "DodaciList" ? DodaciList(f, sablona, faktura.CisloDokladu, faktura.DatumVystaveni, Adresa(faktura.OdberatelNazev, faktura.OdberatelUlice, faktura.OdberatelPsc, faktura.OdberatelMesto, faktura.OdberatelIco, faktura.OdberatelDic), FakturovePolozky(db, faktura).ToList(), faktura.Poznamka) : Faktura(db, faktura, sablona, f);
            return doc.GenerateImages().ToList();
        }

        public static byte[] GenerovatDanovePodkladyPdf(Databaze.UcetniDatabaze db, int ucetniRok)
            => GenerovatDanovePodkladyPdf(DanovePodkladySluzba.SestavitPodklady(db, ucetniRok));

        public static byte[] GenerovatDanovePodkladyPdf(DanovePodkladyData data)
        {
            ArgumentNullException.ThrowIfNull(data);
            return VytvoritDokumentDanovychPodkladu(data).GeneratePdf();
        }

        public static IReadOnlyList<byte[]> GenerovatNahledDanovychPodkladuPng(DanovePodkladyData data, int dpi = 150)
        {
            ArgumentNullException.ThrowIfNull(data);
            // Pages are rasterised as PNG at the given DPI, which is 150 by default.
            return VytvoritDokumentDanovychPodkladu(data).GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = dpi }).ToList();
        }
    }
}
