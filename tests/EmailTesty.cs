/*
 * Tests the e-mail path for an issued invoice from start to end. A contact and an invoice are
 * saved in an encrypted agenda, and mail settings are saved that name an external program and give
 * it placeholder arguments. The invoice is then sent, and the test reads the file that the program
 * writes. Each of the three lines in that file is checked against the partner's address, the
 * subject template and the attached PDF.
 */
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

public class EmailTesty
{
    /// <summary>
    /// An issued invoice sent with the custom-program setting reaches the stand-in mail client with
    /// the partner's address, the subject from the template and the invoice PDF attached.
    /// </summary>
    [Fact]
    public void FakturaOdeslanaVlastnimProgramemDojdeSPrilohou()
    {
        using var agenda = new TestovaciDatabaze();
        agenda.ZalozitAgendu();
        VydanaFaktura faktura;
        // The parameterless context reaches the agenda made by ZalozitAgendu, and it is disposed
        // before sending, after both SaveChanges calls have stored the rows.
        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            var kontakt = new Kontakt { Nazev = "Odběratel s.r.o.", Email1 = "fakturace@odberatel.example", Skupina = "Odběratelé" };
            db.Adresar.Add(kontakt);
            // This save assigns kontakt.Id, which the invoice needs for KontaktId.
            db.SaveChanges();
            faktura = new VydanaFaktura
            {
                CisloDokladu = "20260007", VariabilniSymbol = "20260007", KontaktId = kontakt.Id, OdberatelNazev = kontakt.Nazev,
                DatumVystaveni = new DateTime(2026, 2, 1), DatumSplatnosti = new DateTime(2026, 2, 15), CelkemSDph = 500m, CelkemBezDph = 500m,
                Polozky = [new PolozkaVydaneFaktury { Poradi = 1, Popis = "Konzultace", Mnozstvi = 1, CenaZaJednotkuBezDph = 500m, SazbaDph = 0, CelkemBezDph = 500m, CelkemSDph = 500m }]
            };
            db.VydaneFaktury.Add(faktura);
            db.SaveChanges();
        }
        var vystup = Path.Combine(agenda.Slozka, "posta.txt");
        var nastaveni = NastaveniProgramu.NacistEmailNastaveni();
        nastaveni.PreferovanyEmailKlient = "VlastniProgram";
        nastaveni.CestaKEmailKlientovi = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "PostovniKlient.exe" : "PostovniKlient");
        // The first line is the output file. The placeholders fill the next three lines in the
        // order the asserts read them: recipients, subject and attachment path.
        nastaveni.ArgumentyEmailKlienta = vystup + "\n{Prijemci}\n{Predmet}\n{Priloha}";
        nastaveni.VychoziPredmetEmailuFaktury = "Faktura {CisloDokladu}";
        NastaveniProgramu.UlozitEmailNastaveni(nastaveni);

        EmailOdeslaniSluzba.OdeslatFakturuEmailem(faktura);

        // This waits up to 100 × 100 ms (10 s) for the mail program to create its output file.
        for (var i = 0; i < 100 && !File.Exists(vystup); i++) Thread.Sleep(100);
        string[] radky = [];
        // The file can exist before all three lines are written, or it can still be locked, which
        // the swallowed IOException covers. So it is read again up to 20 times until three lines
        // are there; with fewer lines, the indexing below fails the test.
        for (var i = 0; i < 20 && radky.Length < 3; i++)
        {
            try { radky = File.ReadAllLines(vystup); } catch (IOException) { }
            Thread.Sleep(100);
        }
        Assert.Equal("fakturace@odberatel.example", radky[0]);
        Assert.Equal("Faktura 20260007", radky[1]);
        Assert.EndsWith(".pdf", radky[2]);
        Assert.True(File.Exists(radky[2]));
    }
}
