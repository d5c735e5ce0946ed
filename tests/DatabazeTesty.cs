/*
 * Tests that each agenda is its own encrypted SQLite file, opened with the company's IČO as its
 * key. They cover creating and checking a file on first run, creating a second agenda while one is
 * open and then switching to it, and restoring a complete password-protected backup into a new
 * file. Each test works in a temporary folder and reads data back through new database contexts.
 */
using Microsoft.Data.Sqlite;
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
            using (var db = TestovaciDatabaze.OtevritSifrovanou(cesta, "12345678"))
                Assert.Equal("12345678", db.MojeFirma.Single().Ico);
            // Checking with a different IČO must fail when the file is opened, and here that shows
            // as a SqliteException.
            Assert.Throws<SqliteException>(() => PrvniSpusteniSluzba.OveritSifrovanouDatabazi(cesta, "87654321"));
        }
        finally
        {
            // Pooled SQLite connections can keep the file open, so the pools are cleared before
            // the folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(slozka, true);
        }
    }

    /// <summary>Správa agend → Nová agenda while another agenda is open: each file keeps its own IČO.</summary>
    [Fact]
    public void NovaAgendaSeZalozIPriOtevreneJine()
    {
        using var agenda = new TestovaciDatabaze();
        agenda.ZalozitAgendu("27074358");
        var druha = SpravaAgendSluzba.VytvoritNovouAgendu("Druhá firma", "25596641", Path.Combine(agenda.Slozka, "druha.dbs"));

        // Creating the second agenda does not switch the active one, so a default context still
        // opens the first file and sees its IČO.
        using (var db = new UcetniDatabaze()) Assert.Equal("27074358", db.MojeFirma.Single().Ico);
        NastaveniProgramu.UlozitCestuAIcoDatabaze(druha.CestaKDatabazi, druha.Ico);
        // Switching needs both steps: first the saved path and IČO, then the active key data,
        // before a default context opens the second file.
        SifrovaniDatabazeSluzba.NastavitAktivniUdaje(druha.Ico);
        using (var db = new UcetniDatabaze()) Assert.Equal("25596641", db.MojeFirma.Single().Ico);
    }

    /// <summary>
    /// "Obnovit" in the first-run / rescue window: a complete backup becomes a new encrypted file
    /// holding the backed-up contacts and invoices; a wrong backup password is refused.
    /// </summary>
    [Fact]
    public void KompletniZalohaSeObnoviDoNoveDatabaze()
    {
        using var agenda = new TestovaciDatabaze();
        agenda.ZalozitAgendu("27074358");
        using (var db = new UcetniDatabaze())
        {
            db.Adresar.Add(new Modely.Kontakt { Nazev = "Odběratel Žluťoučký", Ico = "25596641" });
            db.SaveChanges();
            TestovaciDatabaze.PridatFakturu(db, "20260001");
        }
        var zaloha = Path.Combine(agenda.Slozka, "zaloha.zip");
        ZalohovaciSluzba.VytvoritZalohu(zaloha, ZalohovaciSluzba.TypZalohy.Kompletni, "Heslo-2026");

        var cil = Path.Combine(agenda.Slozka, "obnovena", "agenda.dbs");
        // ThrowsAny also accepts exceptions derived from CryptographicException, and the next line
        // checks that a refused restore leaves no target file behind.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => ZachranaDatabazeSluzba.Obnovit(zaloha, "Jine-heslo", cil, "27074358"));
        Assert.False(File.Exists(cil));
        ZachranaDatabazeSluzba.Obnovit(zaloha, "Heslo-2026", cil, "27074358");
        using var obnovena = TestovaciDatabaze.OtevritSifrovanou(cil, "27074358");
        Assert.Equal("Odběratel Žluťoučký", obnovena.Adresar.Single().Nazev);
        // 3361.5 is the total that PridatFakturu gave the invoice before the backup, so invoice
        // amounts survive backup and restore.
        Assert.Equal(3361.5m, obnovena.VydaneFaktury.Single(f => f.CisloDokladu == "20260001").CelkemSDph);
    }
}
