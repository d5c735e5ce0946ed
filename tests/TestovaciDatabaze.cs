using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Sluzby;

namespace Účetní.Tests;

/// <summary>A temporary folder with an agenda database built by the program's own initialisation.</summary>
internal sealed class TestovaciDatabaze : IDisposable
{
    public string Slozka { get; } = Directory.CreateTempSubdirectory("ucetni-test-").FullName;

    public UcetniDatabaze Otevrit()
    {
        var db = new UcetniDatabaze(new DbContextOptionsBuilder<UcetniDatabaze>().UseSqlite(
            new SqliteConnectionStringBuilder { DataSource = Path.Combine(Slozka, "agenda.db"), Pooling = false }.ToString()).Options);
        db.Inicializovat(false);
        return db;
    }

    /// <summary>
    /// An encrypted agenda made as the first run makes it and opened as the program opens it: its
    /// path and company ID saved in the program's settings and its key made active, so
    /// new UcetniDatabaze() reaches it.
    /// </summary>
    public void ZalozitAgendu(string ico = "12345678")
    {
        var cesta = Path.Combine(Slozka, "agenda.dbs");
        PrvniSpusteniSluzba.PripravitSifrovanouDatabazi(Okna.VolbaPrvnihoSpusteni.Nova, "", "", ico, cesta);
        NastaveniProgramu.UlozitCestuAIcoDatabaze(cesta, ico);
        SifrovaniDatabazeSluzba.NastavitAktivniUdaje(ico);
    }

    public void Dispose()
    {
        SifrovaniDatabazeSluzba.ZrusitAktivniUdaje();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Slozka, true); } catch (IOException) { }
    }
}
