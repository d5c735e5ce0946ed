using System.Xml.Linq;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

public class DokladyTesty
{
    /// <summary>
    /// The ISDOC file exported for an issued invoice is read back by the received-invoice import
    /// with the supplier, the number and the total.
    /// </summary>
    [Fact]
    public void IsdocVydaneFakturySeNactePrijetim()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        var faktura = TestovaciDatabaze.PridatFakturu(db, "20260050");
        var soubor = Path.Combine(agenda.Slozka, IsdocVydanaFakturaSluzba.SestavitCistyZakladNazvu(faktura.CisloDokladu) + ".isdoc");
        File.WriteAllBytes(soubor, IsdocVydanaFakturaSluzba.GenerovatIsdocBytes(db, faktura));

        var prijata = IsdocPrijataFakturaSluzba.Nacist(soubor);

        Assert.Equal("27074358", prijata.DodavatelIco);
        Assert.Equal("Dodavatel s.r.o.", prijata.DodavatelNazev);
        Assert.Equal("20260050", prijata.EvidencniCisloDokladu);
        Assert.Equal(faktura.CelkemSDph, prijata.CelkemSDph);
        Assert.Equal(2, prijata.Polozky.Count);
        // The document's UUID is marked as version 5 in its third group.
        var dokument = XDocument.Load(soubor);
        Assert.Equal('5', dokument.Root!.Element(dokument.Root.Name.Namespace + "UUID")!.Value[14]);

        // Paid in advance in full, the invoice still has its gross total.
        dokument.Descendants(dokument.Root.Name.Namespace + "PayableAmount").Single().Value = "0.00";
        dokument.Save(soubor);
        Assert.Equal(faktura.CelkemSDph, IsdocPrijataFakturaSluzba.Nacist(soubor).CelkemSDph);
    }

    /// <summary>
    /// Received invoice PDFs printed by the program are read from their text layer, without OCR,
    /// line by line: the supplier's ID is found, and a rule learnt from the first invoice reads the
    /// next one's total and due date.
    /// </summary>
    [Fact]
    public async Task PdfFakturySeCteZTextoveVrstvy()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        var sablona = PdfTiskSluzba.VychoziSablona(db, "Faktura");
        async Task<string> Precist(Modely.VydanaFaktura faktura)
        {
            var soubor = Path.Combine(agenda.Slozka, faktura.CisloDokladu + ".pdf");
            File.WriteAllBytes(soubor, PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, faktura, sablona));
            var vysledek = await OcrPdfFakturySluzba.NacistText(soubor);
            Assert.False(vysledek.PouzitoOcr);
            return vysledek.Text;
        }
        var prvni = await Precist(TestovaciDatabaze.PridatFakturu(db, "20260061"));
        var dalsi = TestovaciDatabaze.PridatFakturu(db, "20260062", 2000m);
        dalsi.DatumSplatnosti = new DateTime(2026, 3, 30);
        db.SaveChanges();
        var druhy = await Precist(dalsi);

        Assert.Contains("Oprava čerpadla", prvni);
        Assert.Equal("27074358", IdentifikaceDodavateleSluzba.NajitIco(prvni, "25596641"));
        var pravidlo = UceniRozpoznaniFakturSluzba.NaucitPravidlo(db, null, "27074358", "Dodavatel s.r.o.", null, "Převodem", null,
            "20260061", "20260061", new DateTime(2026, 3, 2), new DateTime(2026, 3, 16), 3361.50m, 3361.50m, prvni);
        var precteno = UceniRozpoznaniFakturSluzba.AplikovatPravidlo(pravidlo, druhy);
        Assert.Equal("20260062", precteno.CisloDokladu);
        Assert.Equal("20260062", precteno.VariabilniSymbol);
        Assert.Equal(4361.50m, precteno.CelkemSDph);
        Assert.Equal(new DateTime(2026, 3, 30), precteno.DatumSplatnosti);
    }

    /// <summary>The QR payment string carries account, amount, currency and symbol; a bad IBAN is refused.</summary>
    [Fact]
    public void SpaydRetezecQrPlatby()
    {
        var spayd = SpaydQrSluzba.SestavitSpaydRetezec("CZ65 0800 0000 1920 0014 5399", 1210m, "20260003");
        Assert.StartsWith("SPD*1.0*", spayd);
        Assert.Contains("ACC:CZ6508000000192000145399", spayd);
        Assert.Contains("AM:1210.00", spayd);
        Assert.Contains("CC:CZK", spayd);
        Assert.Contains("X-VS:20260003", spayd);
        Assert.Throws<ArgumentException>(() => SpaydQrSluzba.SestavitSpaydRetezec("CZ6508000000192000145398", 1210m, "1"));
    }

    /// <summary>
    /// A password-protected backup archive opens with the same password and company key, and a
    /// wrong password or a changed byte fails the check instead of giving data.
    /// </summary>
    [Fact]
    public void SifrovanyArchivZalohy()
    {
        var obsah = new byte[] { 0x50, 0x4B, 3, 4, 10, 20, 30, 40, 50 };
        using var archiv = new MemoryStream();
        SifrovanyArchiv.Zapsat(new MemoryStream(obsah), archiv, "Heslo-2026", false, "klic-z-ico");
        var bajty = archiv.ToArray();

        using (var otevreny = SifrovanyArchiv.Otevrit(new MemoryStream(bajty), "Heslo-2026", "klic-z-ico"))
            Assert.Equal(obsah, otevreny.ToArray());
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => SifrovanyArchiv.Otevrit(new MemoryStream(bajty), "Jine-heslo", "klic-z-ico"));
        bajty[^1] ^= 1;
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => SifrovanyArchiv.Otevrit(new MemoryStream(bajty), "Heslo-2026", "klic-z-ico"));
    }
}
