using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;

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

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Slozka, true); } catch (IOException) { }
    }
}
