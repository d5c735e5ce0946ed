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
    }

    /// <summary>A received invoice PDF with a text layer is read from that layer, without OCR.</summary>
    [Fact]
    public async Task PdfFakturySeCteZTextoveVrstvy()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.PridatFirmu(db);
        var soubor = Path.Combine(agenda.Slozka, "faktura.pdf");
        File.WriteAllBytes(soubor, PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, TestovaciDatabaze.PridatFakturu(db, "20260061"), PdfTiskSluzba.VychoziSablona(db, "Faktura")));

        var vysledek = await OcrPdfFakturySluzba.NacistText(soubor);

        Assert.False(vysledek.PouzitoOcr);
        Assert.Contains("20260061", vysledek.Text);
        Assert.Contains("Oprava čerpadla", vysledek.Text);
    }

    private static string TextFaktury(string cislo, string splatnost, string celkem) =>
        $"Dodavatel s.r.o.\nIČO: 27074358\nFaktura číslo: {cislo}\nVariabilní symbol: {cislo.Replace("FV-", "")}\n" +
        $"Datum vystavení: 02.03.2026\nDatum splatnosti: {splatnost}\nCelkem k úhradě: {celkem} Kč";

    /// <summary>
    /// The rule learnt from one confirmed invoice of a supplier finds number, symbol, due date and
    /// total on the supplier's next invoice, and the supplier's ID is found beside the own one.
    /// </summary>
    [Fact]
    public void PravidloNauceneZPrvniFakturyPrecteDalsi()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        var prvni = TextFaktury("FV-2026015", "16.03.2026", "3 361,50") + "\nOdběratel IČO: 25596641";
        Assert.Equal("27074358", IdentifikaceDodavateleSluzba.NajitIco(prvni, "25596641"));
        var pravidlo = UceniRozpoznaniFakturSluzba.NaucitPravidlo(db, null, "27074358", "Dodavatel s.r.o.", null, "Převodem", null,
            "FV-2026015", "2026015", new DateTime(2026, 3, 2), new DateTime(2026, 3, 16), 3361.50m, 3361.50m, prvni);

        var vysledek = UceniRozpoznaniFakturSluzba.AplikovatPravidlo(pravidlo, TextFaktury("FV-2026016", "20.03.2026", "12 000,00"));

        Assert.Equal("FV-2026016", vysledek.CisloDokladu);
        Assert.Equal("2026016", vysledek.VariabilniSymbol);
        Assert.Equal(new DateTime(2026, 3, 20), vysledek.DatumSplatnosti);
        Assert.Equal(12000m, vysledek.CelkemSDph);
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
