using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

public class LicenceTesty
{
    /// <summary>
    /// Without a licence the agenda takes 30 issued invoices: a batch that would pass the limit is
    /// refused whole, the thirtieth is saved, and after it the agenda is read-only, also for a
    /// company whose key does not verify.
    /// </summary>
    [Fact]
    public void ZkusebniLimitVydanychFaktur()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        db.MojeFirma.Add(new MojeFirma { Nazev = "Zkušební firma", Ico = "27074358", LicencniKlic = "UC01AAAAAAAAAAAAAAAA" });
        db.SaveChanges();
        for (var i = 1; i <= 29; i++)
            db.VydaneFaktury.Add(new VydanaFaktura { CisloDokladu = $"2026{i:0000}" });
        db.SaveChanges();

        db.VydaneFaktury.AddRange(new VydanaFaktura { CisloDokladu = "20260030" }, new VydanaFaktura { CisloDokladu = "20260031" });
        Assert.Throws<ZapisZakazanLicenciException>(() => db.SaveChanges());
        db.ChangeTracker.Clear();
        Assert.Equal(29, db.VydaneFaktury.Count());

        db.VydaneFaktury.Add(new VydanaFaktura { CisloDokladu = "20260030" });
        db.SaveChanges();

        db.Adresar.Add(new Kontakt { Nazev = "Další kontakt" });
        Assert.Throws<ZapisZakazanLicenciException>(() => db.SaveChanges());
    }
}
