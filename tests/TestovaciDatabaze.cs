using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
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

    /// <summary>An encrypted agenda file opened with the key made from its company ID.</summary>
    public static UcetniDatabaze OtevritSifrovanou(string cesta, string ico) =>
        new(new DbContextOptionsBuilder<UcetniDatabaze>().UseSqlite(
            SifrovaniDatabazeSluzba.VytvoritSpojeni(cesta, SifrovaniDatabazeSluzba.VytvoritHeslo(ico)).ToString()).Options);

    /// <summary>The accounting year 2026 with default settings, unless initialisation already made it.</summary>
    public static void ZalozitRok2026(UcetniDatabaze db)
    {
        if (db.NastaveniAgendy.Any(a => a.UcetniRok == 2026)) return;
        db.NastaveniAgendy.Add(new NastaveniAgendy { UcetniRok = 2026 });
        db.SaveChanges();
    }

    /// <summary>Own company as the supplier, saved once.</summary>
    public static void PridatFirmu(UcetniDatabaze db)
    {
        db.MojeFirma.Add(new MojeFirma { Nazev = "Dodavatel s.r.o.", Ico = "27074358", CisloUctu = "123456789", KodBanky = "0800", Iban = "CZ6508000000192000145399", Ulice = "Dlouhá 1", Mesto = "Brno", Psc = "60200" });
        db.SaveChanges();
    }

    /// <summary>A saved issued invoice of a non-VAT payer with two items: 2 × 1 500 and 3 × 120,50.</summary>
    public static VydanaFaktura PridatFakturu(UcetniDatabaze db, string cislo, decimal prvniCena = 1500m)
    {
        var faktura = new VydanaFaktura
        {
            CisloDokladu = cislo,
            VariabilniSymbol = cislo,
            DatumVystaveni = new DateTime(2026, 3, 2),
            DatumSplatnosti = new DateTime(2026, 3, 16),
            OdberatelNazev = "Odběratel Žluťoučký",
            OdberatelIco = "25596641",
            Polozky =
            [
                new PolozkaVydaneFaktury { Poradi = 1, Popis = "Oprava čerpadla", Mnozstvi = 2, CenaZaJednotkuBezDph = prvniCena },
                new PolozkaVydaneFaktury { Poradi = 2, Popis = "Těsnění", Mnozstvi = 3, CenaZaJednotkuBezDph = 120.5m }
            ]
        };
        foreach (var p in faktura.Polozky) { p.SazbaDph = 0; p.Prepocitat(false); }
        faktura.CelkemBezDph = faktura.CelkemSDph = faktura.Polozky.Sum(p => p.CelkemSDph);
        db.VydaneFaktury.Add(faktura);
        db.SaveChanges();
        return faktura;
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
