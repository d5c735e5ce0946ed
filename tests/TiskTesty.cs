using UglyToad.PdfPig;
using Účetní.Modely;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

public class TiskTesty
{
    internal static string TextPdf(byte[] pdf)
    {
        using var dokument = PdfDocument.Open(pdf);
        // Czech number groups are separated by a no-break space, which the text layer gives back as
        // a plain space.
        return string.Join("\n", dokument.GetPages().Select(s => s.Text)).Replace('\u00A0', ' ');
    }

    /// <summary>
    /// An issued invoice printed as the invoice list prints it: default template, two items and the
    /// QR payment image for the company's IBAN.
    /// </summary>
    [Fact]
    public void VydanaFakturaSeDvemaPolozkamiSeVytiskne()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        var faktura = TestovaciDatabaze.PridatFakturu(db, "20260042");

        var pdf = PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, faktura, PdfTiskSluzba.VychoziSablona(db, "Faktura"));
        var text = TextPdf(pdf);
        using (var dokument = PdfDocument.Open(pdf))
            Assert.NotEmpty(dokument.GetPage(1).GetImages());

        Assert.Contains("20260042", text);
        Assert.Contains("Odběratel Žluťoučký", text);
        Assert.Contains("Oprava čerpadla", text);
        Assert.Contains("Těsnění", text);
        Assert.Contains(PdfTiskSluzba.Penize(3361.50m).Replace('\u00A0', ' '), text);
    }

    /// <summary>
    /// Template positions: the QR code beside the customer is drawn once, the one under the table
    /// on the right sits in the right half, and a right logo beside the supplier is drawn once.
    /// </summary>
    [Fact]
    public void SablonaUmistiQrALogoJednouNaZvolenemMiste()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        var faktura = TestovaciDatabaze.PridatFakturu(db, "20260043");
        var sablona = PdfTiskSluzba.VychoziSablona(db, "Faktura");

        sablona.PoziceQrKodu = "VedleOdberatele";
        using (var dokument = PdfDocument.Open(PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, faktura, sablona)))
            Assert.Single(dokument.GetPage(1).GetImages());

        sablona.PoziceQrKodu = "PodTabulkouVpravo";
        using (var dokument = PdfDocument.Open(PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, faktura, sablona)))
        {
            var strana = dokument.GetPage(1);
            Assert.True(Assert.Single(strana.GetImages()).Bounds.Left > strana.Width / 2);
        }

        var firma = db.MojeFirma.Single();
        firma.LogoObrazek = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        db.SaveChanges();
        var objednavka = new VydanaObjednavka { UcetniRok = 2026, CisloDokladu = "VO2026-0005", DatumVystaveni = new DateTime(2026, 4, 1), DodavatelNazev = "Velkoobchod" };
        db.VydaneObjednavky.Add(objednavka);
        db.SaveChanges();
        var sablonaObjednavky = PdfTiskSluzba.VychoziSablona(db, "VydanaObjednavka");
        sablonaObjednavky.ZobrazitLogo = true;
        sablonaObjednavky.RozvrzeniHlavicky = "DodavatelVedleLoga";
        sablonaObjednavky.PoziceLoga = "Vpravo";
        using (var dokument = PdfDocument.Open(PdfTiskSluzba.GenerovatVydanouObjednavkuPdf(db, objednavka, sablonaObjednavky)))
            Assert.Single(dokument.GetPage(1).GetImages());
    }

    /// <summary>
    /// The classic invoice form prints its title and number without a QR code in the header, and
    /// draws the QR code placed under the customer.
    /// </summary>
    [Fact]
    public void KlasickaFakturaMaNadpisCisloAQr()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        var faktura = TestovaciDatabaze.PridatFakturu(db, "20260044");
        var sablona = PdfTiskSluzba.VychoziSablona(db, "Faktura");
        sablona.StylRozvrzeni = "KlasickyMoneyS3";
        sablona.PoziceQrKodu = "PodOdberatelemVpravo";

        var pdf = PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, faktura, sablona);
        var text = TextPdf(pdf);
        using (var dokument = PdfDocument.Open(pdf))
            Assert.Single(dokument.GetPage(1).GetImages());

        Assert.Contains("FAKTURA", text);
        Assert.Contains("20260044", text);
    }

    /// <summary>The template window's preview renders PNG pages.</summary>
    [Fact]
    public void NahledSablonyVykresliPng()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        var stranky = PdfTiskSluzba.GenerovatNahledSablonyStrankyPng(db, PdfTiskSluzba.VychoziSablona(db, "Faktura"), true);
        Assert.NotEmpty(stranky);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, stranky[0].Take(4));
    }

    /// <summary>
    /// The cash book printed for a year: a taxable cash income posted into the journal appears with
    /// its number and counts in the tax base.
    /// </summary>
    [Fact]
    public void PenezniDenikSeVytiskneSeSouctem()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        var prijem = db.Predkontace.First(p => p.TypPohybu == "Prijem" && p.JeDanovy && p.Aktivni);
        var doklad = new PokladniDoklad
        {
            UcetniRok = 2026, CisloDokladu = "PP20260001", Smer = "Příjem", DatumUhrady = new DateTime(2026, 5, 4),
            Castka = 1250m, Popis = "Tržba", PredkontaceId = prijem.Id
        };
        db.PokladniDoklady.Add(doklad);
        db.SaveChanges();
        PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, doklad);
        db.SaveChanges();

        var text = TextPdf(PdfTiskSluzba.GenerovatPenezniDenikPdf(db, 2026));

        Assert.Contains("PP20260001", text);
        Assert.Contains("Daňový základ: " + PdfTiskSluzba.Penize(1250m).Replace('\u00A0', ' '), text);
    }

    /// <summary>An issued order printed with its default template shows the supplier and its items.</summary>
    [Fact]
    public void VydanaObjednavkaSeVytiskne()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        var objednavka = new VydanaObjednavka
        {
            UcetniRok = 2026, CisloDokladu = "VO2026-0004", DatumVystaveni = new DateTime(2026, 4, 1), DodavatelNazev = "Velkoobchod Šťastný",
            Polozky = [new PolozkaVydaneObjednavky { Poradi = 1, Popis = "Kabel CYKY", Mnozstvi = 50, Jednotka = "m", CenaZaJednotkuBezDph = 35m }]
        };
        db.VydaneObjednavky.Add(objednavka);
        db.SaveChanges();

        var text = TextPdf(PdfTiskSluzba.GenerovatVydanouObjednavkuPdf(db, objednavka, PdfTiskSluzba.VychoziSablona(db, "VydanaObjednavka")));

        Assert.Contains("VO2026-0004", text);
        Assert.Contains("Velkoobchod Šťastný", text);
        Assert.Contains("Kabel CYKY", text);
    }

    /// <summary>The tax papers for a year print the taxable income posted in the cash book.</summary>
    [Fact]
    public void DanovePodkladySeVytisknou()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        var doklad = new PokladniDoklad
        {
            UcetniRok = 2026, CisloDokladu = "PP20260002", Smer = "Příjem", DatumUhrady = new DateTime(2026, 7, 1), Castka = 4321m,
            Popis = "Tržba", PredkontaceId = db.Predkontace.First(p => p.TypPohybu == "Prijem" && p.JeDanovy).Id
        };
        db.PokladniDoklady.Add(doklad);
        db.SaveChanges();
        PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, doklad);
        db.SaveChanges();

        var text = TextPdf(PdfTiskSluzba.GenerovatDanovePodkladyPdf(db, 2026));

        Assert.Contains("2026", text);
        Assert.Contains(PdfTiskSluzba.Penize(4321m).Replace('\u00A0', ' '), text);
    }
}
