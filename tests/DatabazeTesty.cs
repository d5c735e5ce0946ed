using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

public class DatabazeTesty
{
    /// <summary>First run: a new encrypted agenda built by UcetniDatabaze, reopened by its ICO key.</summary>
    [Fact]
    public void NovaSifrovanaDatabazeSeOteviraJenSeSpravnymHeslem()
    {
        var slozka = Directory.CreateTempSubdirectory("ucetni-db-").FullName;
        var cesta = Path.Combine(slozka, "agenda.dbs");
        try
        {
            PrvniSpusteniSluzba.PripravitSifrovanouDatabazi(Okna.VolbaPrvnihoSpusteni.Nova, "", "", "12345678", cesta);
            PrvniSpusteniSluzba.OveritSifrovanouDatabazi(cesta, "12345678");
            using (var db = new UcetniDatabaze(new DbContextOptionsBuilder<UcetniDatabaze>().UseSqlite(
                SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, SifrovaniDatabazeSluzba.VytvoritHeslo("12345678")).ToString()).Options))
                Assert.Equal("12345678", db.MojeFirma.Single().Ico);
            Assert.Throws<SqliteException>(() => PrvniSpusteniSluzba.OveritSifrovanouDatabazi(cesta, "87654321"));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(slozka, true);
        }
    }
}
