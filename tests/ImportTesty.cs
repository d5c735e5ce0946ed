/*
 * Tests the XML import of contacts and invoices into an encrypted agenda made as the first run
 * makes it. The constant export holds one company, one received invoice that refers to that
 * company by GUID, and one issued invoice with an unknown pre-posting code and a new customer. The
 * address book and then the invoices are each imported twice, and a fresh context checks the
 * stored rows.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

/// <summary>Imports of the other accounting program's XML exports, started from the import window.</summary>
public class ImportTesty
{
    /// <summary>
    /// The counts asserted below expect UROKY to match a default pre-posting and NEZNAMA to match
    /// none. The braced GUID text links the received invoice's DodOdb to the Firma entry.
    /// </summary>
    private const string Export = """
        <MoneyData>
          <SeznamFirem>
            <Firma><GUID>{F1}</GUID><Nazev>Dodavatel energie a.s.</Nazev><ICO>27074358</ICO><DIC>CZ27074358</DIC>
              <Adresa><Ulice>Dlouhá 1</Ulice><Misto>Brno</Misto><PSC>60200</PSC></Adresa></Firma>
          </SeznamFirem>
          <SeznamFaktPrij>
            <FaktPrij><Doklad>PF001</Doklad><GUID>{P1}</GUID><PrijatDokl>E-2026-17</PrijatDokl><VarSymb>202617</VarSymb>
              <DatVyst>2026-02-03</DatVyst><DatSplat>2026-02-17</DatSplat><PrKont>UROKY</PrKont><Celkem>1210.50</Celkem>
              <DodOdb><GUID>{F1}</GUID><Nazev>Dodavatel energie a.s.</Nazev><ICO>27074358</ICO></DodOdb></FaktPrij>
          </SeznamFaktPrij>
          <SeznamFaktVyd>
            <FaktVyd><Doklad>FV001</Doklad><DatVyst>2026-02-05</DatVyst><PrKont>NEZNAMA</PrKont><Celkem>500</Celkem>
              <DodOdb><Nazev>Nový odběratel</Nazev><ICO>25596641</ICO></DodOdb></FaktVyd>
          </SeznamFaktVyd>
        </MoneyData>
        """;

    /// <summary>
    /// The address book import adds the company once; the invoice import then links the received
    /// invoice to it, skips the issued one whose pre-posting code is unknown, and a repeated import
    /// skips what is already there.
    /// </summary>
    [Fact]
    public void AdresarAFakturyZXmlExportu()
    {
        using var agenda = new TestovaciDatabaze();
        agenda.ZalozitAgendu();
        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            // The default pre-postings must exist before the invoice import so that the received
            // invoice's code can match one.
            PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        }
        var soubor = Path.Combine(agenda.Slozka, "export.xml");
        File.WriteAllText(soubor, Export);

        // The first run adds the single company and the second adds nothing.
        Assert.Equal(1, ImportMoneyAdresar.Importovat(soubor));
        Assert.Equal(0, ImportMoneyAdresar.Importovat(soubor));

        var prvni = ImportMoneyFaktury.ImportovatZeSouboru(soubor);
        Assert.Equal(1, prvni.ImportovanoPrijatych);
        Assert.Equal(0, prvni.ImportovanoVydanych);
        Assert.Equal(1, prvni.PreskocenoBezPredkontace);
        // No contact is created, either for the received invoice's supplier, which already exists,
        // or for the skipped issued invoice's new customer.
        Assert.Equal(0, prvni.NoveKontakty);
        var druhy = ImportMoneyFaktury.ImportovatZeSouboru(soubor);
        Assert.Equal(0, druhy.ImportovanoPrijatych);
        // Only the received invoice counts as a duplicate; the issued one is skipped again for its
        // pre-posting code.
        Assert.Equal(1, druhy.PreskocenoDuplicit);

        using var kontrola = new UcetniDatabaze();
        // Single also proves that exactly one invoice and one contact exist after both runs.
        var faktura = kontrola.PrijateFaktury.AsNoTracking().Single();
        var kontakt = kontrola.Adresar.AsNoTracking().Single();
        Assert.Equal(kontakt.Id, faktura.KontaktId);
        Assert.Equal("{F1}", kontakt.MoneyGuid);
        // The stored number comes from PrijatDokl, not Doklad, and the total and due date come
        // from Celkem and DatSplat.
        Assert.Equal("E-2026-17", faktura.EvidencniCisloDokladu);
        Assert.Equal(1210.50m, faktura.CelkemSDph);
        Assert.Equal(new DateTime(2026, 2, 17), faktura.DatumSplatnosti);
    }
}
