using System.Text;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Účetní.Modely;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

public class BankaTesty
{
    private const string Hlavicka =
        "číslo účtu;datum zaúčtování;částka;měna;zůstatek;číslo protiúčtu;kód banky protiúčtu;jméno protistrany;s1;s2;variabilní symbol;s3;s4;s5;s6;zpráva";

    /// <summary>
    /// A bank CSV statement imported from the import window: an income whose variable symbol and
    /// amount match an issued invoice pays it; importing the same file again skips every row.
    /// </summary>
    [Fact]
    public void CsvVypisSparujeFakturuADuplicityPreskoci()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.ZalozitRok2026(db);
        PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        db.VydaneFaktury.Add(new VydanaFaktura
        {
            PredkontaceId = db.Predkontace.First(p => p.TypPohybu == "Prijem").Id,
            UcetniRok = 2026, CisloDokladu = "20260003", VariabilniSymbol = "20260003", CelkemSDph = 1210m, CelkemBezDph = 1210m,
            DatumVystaveni = new DateTime(2026, 4, 1), DatumSplatnosti = new DateTime(2026, 4, 15)
        });
        db.SaveChanges();
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var soubor = Path.Combine(agenda.Slozka, "vypis.csv");
        File.WriteAllLines(soubor,
        [
            "Výpis z účtu",
            Hlavicka,
            "123456789/0300;10.04.2026;1 210,00;CZK;5 210,00;987654321;0100;Odběratel s.r.o.;;;20260003;;;;;Úhrada faktury",
            "123456789/0300;11.04.2026;-300,00;CZK;4 910,00;555;0800;Dodavatel;;;;;;;;Poplatek",
            "123456789/0300;11.04.2026;-300,00;CZK;4 610,00;555;0800;Dodavatel;;;;;;;;Poplatek"
        ], Encoding.GetEncoding("windows-1250"));

        // The two equal fees of one day differ only in the balance; both are movements.
        var prvni = ImportCsobCsvSluzba.ImportovatCsv(soubor, db);
        Assert.Equal(3, prvni.ImportovanoPohybu);
        Assert.Equal(1, prvni.SparovanoSFakturami);
        Assert.Equal(1210m, db.VydaneFaktury.AsNoTracking().Single(f => f.CisloDokladu == "20260003").UhrazenoCelkem);

        var druhy = ImportCsobCsvSluzba.ImportovatCsv(soubor, db);
        Assert.Equal(0, druhy.ImportovanoPohybu);
        Assert.Equal(3, druhy.PreskocenoDuplicit);
    }

    /// <summary>A statement with the wrong columns is refused before anything is written.</summary>
    [Fact]
    public void CsvSJinouHlavickouSeOdmitne()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        var soubor = Path.Combine(agenda.Slozka, "jiny.csv");
        File.WriteAllLines(soubor, ["x", "datum;částka;měna"]);
        Assert.Throws<InvalidDataException>(() => ImportCsobCsvSluzba.ImportovatCsv(soubor, db));
        Assert.Empty(db.BankovniDoklady);
    }

    private static string Camt(string konecnyZustatek) => $"""
        <Document xmlns="urn:iso:std:iso:20022:tech:xsd:camt.053.001.02"><BkToCstmrStmt><Stmt>
          <Acct><Id><IBAN>CZ6508000000192000145399</IBAN></Id><Ccy>CZK</Ccy></Acct>
          <Bal><Tp><CdOrPrtry><Cd>OPBD</Cd></CdOrPrtry></Tp><Amt Ccy="CZK">1000.00</Amt><CdtDbtInd>CRDT</CdtDbtInd></Bal>
          <Bal><Tp><CdOrPrtry><Cd>CLBD</Cd></CdOrPrtry></Tp><Amt Ccy="CZK">{konecnyZustatek}</Amt><CdtDbtInd>CRDT</CdtDbtInd></Bal>
          <Ntry><Amt Ccy="CZK">500.00</Amt><CdtDbtInd>CRDT</CdtDbtInd><Sts>BOOK</Sts><BookgDt><DtTm>2026-04-10T00:30:00+02:00</DtTm></BookgDt></Ntry>
        </Stmt></BkToCstmrStmt></Document>
        """;

    /// <summary>
    /// A CAMT.053 statement is recognised and imported when its entries lead from the opening to the
    /// closing balance, and refused when they do not.
    /// </summary>
    [Fact]
    public void CamtVypisSeImportujeJenSeSouhlasnymZustatkem()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.ZalozitRok2026(db);
        var spatny = Path.Combine(agenda.Slozka, "spatny.xml");
        File.WriteAllText(spatny, Camt("1550.00"));
        Assert.Throws<InvalidDataException>(() => ImportBankovniXmlSluzba.ImportovatXml(spatny, db));

        var dobry = Path.Combine(agenda.Slozka, "dobry.xml");
        File.WriteAllText(dobry, Camt("1500.00"));
        var vysledek = ImportBankovniXmlSluzba.ImportovatXml(dobry, db);
        Assert.Equal("ISO 20022 CAMT.053 (XML)", vysledek.RozpoznanyFormat);
        Assert.Equal(1, vysledek.ImportovanoPohybu);
        Assert.Equal(500m, db.BankovniDoklady.Single().Castka);
        // The day is the one written, whatever the machine's time zone.
        Assert.Equal(new DateTime(2026, 4, 10), db.BankovniDoklady.Single().DatumUhrady);
    }

    /// <summary>
    /// Received invoice saved after its payments, as its editor does: the outgoing bank payments
    /// with its symbol are linked oldest first while they fit the amount due (600 and 400 of 1 000,
    /// not the 500 between them), and the invoice counts as paid on the last date.
    /// </summary>
    [Fact]
    public void PrijataFakturaSeSparujeSUhradamiKtereSeVejdou()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        var vydaj = db.Predkontace.First(p => p.TypPohybu == "Vydej");
        var den = new DateTime(2026, 5, 1);
        db.BankovniDoklady.AddRange(
            new BankovniDoklad { UcetniRok = 2026, CisloDokladu = "B1", Smer = "Výdaj", Castka = 600m, VariabilniSymbol = "0777", DatumUhrady = den },
            new BankovniDoklad { UcetniRok = 2026, CisloDokladu = "B2", Smer = "Výdaj", Castka = 500m, VariabilniSymbol = "777", DatumUhrady = den.AddDays(1) },
            new BankovniDoklad { UcetniRok = 2026, CisloDokladu = "B3", Smer = "Výdaj", Castka = 400m, VariabilniSymbol = "777", DatumUhrady = den.AddDays(2) });
        var faktura = new PrijataFaktura { UcetniRok = 2026, CisloDokladu = "PF1", VariabilniSymbol = "777", CelkemSDph = 1000m, PredkontaceId = vydaj.Id };
        db.PrijateFaktury.Add(faktura);
        db.SaveChanges();

        Assert.Equal(2, SparovaniUhradPrijateFakturySluzba.AutomatickySparovatPrijateFaktury(db, faktura));
        db.SaveChanges();

        Assert.Equal(1000m, faktura.UhrazenoCelkem);
        Assert.Equal(den.AddDays(2), faktura.DatumUhrady);
        Assert.Null(db.BankovniDoklady.Single(b => b.CisloDokladu == "B2").PrijataFakturaId);
    }

    /// <summary>
    /// A bank fee posted with the system posting type gets the fee pre-posting and a cash-book
    /// expense; a type for the other direction is refused, and a batch with one unsuitable movement
    /// changes none of them.
    /// </summary>
    [Fact]
    public void ZauctovaniBankovnihoPohybu()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.ZalozitRok2026(db);
        PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        var poplatek = new BankovniDoklad { UcetniRok = 2026, CisloDokladu = "B1", Smer = "Výdaj", Castka = 45m, DatumUhrady = new DateTime(2026, 3, 31) };
        var prijem = new BankovniDoklad { UcetniRok = 2026, CisloDokladu = "B2", Smer = "Příjem", Castka = 100m, DatumUhrady = new DateTime(2026, 3, 31) };
        db.BankovniDoklady.AddRange(poplatek, prijem);
        db.SaveChanges();
        var typPoplatku = db.TypyZauctovaniBanky.Single(t => t.Nazev == "Bankovní poplatek");

        ZauctovaniBankovnihoPohybuSluzba.Zauctovat(db, poplatek.Id, typPoplatku.Id);

        Assert.Equal(db.Predkontace.Single(p => p.Zkratka == "BANK-POPL").Id, poplatek.PredkontaceId);
        var zaznam = db.PenezniDenikZaznamy.Single(z => z.BankovniDokladId == poplatek.Id);
        Assert.Equal("Vydej", zaznam.Smer);
        Assert.Equal(45m, zaznam.Castka);
        Assert.Throws<InvalidOperationException>(() => ZauctovaniBankovnihoPohybuSluzba.Zauctovat(db, prijem.Id, typPoplatku.Id));

        var vydaj = db.Predkontace.First(p => p.TypPohybu == "Vydej" && p.Aktivni && p.Zkratka != "BANK-POPL");
        Assert.Throws<InvalidOperationException>(() =>
            ZauctovaniBankovnihoPohybuSluzba.ZauctovatHromadneSPredkontaci(db, [poplatek.Id, prijem.Id], vydaj.Id));
        db.ChangeTracker.Clear();
        Assert.Null(db.BankovniDoklady.Single(b => b.Id == prijem.Id).PredkontaceId);
        Assert.NotEqual(vydaj.Id, db.BankovniDoklady.Single(b => b.Id == poplatek.Id).PredkontaceId);
    }

    /// <summary>
    /// A user pre-posting saved as "Výdaj" in the pre-posting window (the Tag of that item, which
    /// the window stores as TypPohybu) is listed as an expense and posts a bank expense.
    /// </summary>
    [Fact]
    public void VydajovaPredkontaceUzivateleZauctujeVydaj()
    {
        var nabidka = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Data", "PredkontaceOkno.xaml")).Descendants()
            .Single(e => e.Name.LocalName == "ComboBox" && (string?)e.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml")) == "CmbTypPohybu")
            .Elements().ToDictionary(e => (string)e.Attribute("Content")!, e => (string)e.Attribute("Tag")!);
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.ZalozitRok2026(db);
        var hosting = new Predkontace { Zkratka = "HOSTING", Nazev = "Hosting", TypPohybu = nabidka["Výdaj"], JeDanovy = true, Aktivni = true, SloupecDeniku = "Služby" };
        var platba = new BankovniDoklad { UcetniRok = 2026, CisloDokladu = "B3", Smer = "Výdaj", Castka = 300m, DatumUhrady = new DateTime(2026, 4, 2) };
        db.Predkontace.Add(hosting);
        db.BankovniDoklady.Add(platba);
        db.SaveChanges();

        ZauctovaniBankovnihoPohybuSluzba.ZauctovatHromadneSPredkontaci(db, [platba.Id], hosting.Id);

        Assert.Equal("Výdaj", hosting.TypPohybuPopis);
        Assert.Equal(hosting.Id, platba.PredkontaceId);
        Assert.Equal("Vydej", db.PenezniDenikZaznamy.Single(z => z.BankovniDokladId == platba.Id).Smer);
    }
}
