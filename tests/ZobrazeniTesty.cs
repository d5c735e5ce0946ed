using System.Collections;
using System.Resources;
using Xunit;

namespace Účetní.Tests;

public class ZobrazeniTesty
{
    /// <summary>FiltryDokladu loads this style in its constructor for six list windows.</summary>
    [Fact]
    public void StylFiltruDokladuJeVZdrojichProgramu()
    {
        var sestaveni = typeof(Databaze.UcetniDatabaze).Assembly;
        using var proud = sestaveni.GetManifestResourceStream("Účetní.g.resources")!;
        using var ctenar = new ResourceReader(proud);
        var klice = ctenar.Cast<DictionaryEntry>().Select(z => (string)z.Key).ToList();
        Assert.Contains("ovladaciprvky/stylfiltrudokladu.baml", klice);
    }

    /// <summary>MainWindow's help opens the file NapovedaSluzba finds beside the program.</summary>
    [Fact]
    public void NapovedaJeVedleProgramu()
    {
        var cesta = Sluzby.NapovedaSluzba.NajitSouborNapovedy();
        Assert.Equal(Sluzby.NapovedaSluzba.OcekavanaCestaNapovedy, cesta);
        Assert.Contains("Vydané faktury", File.ReadAllText(cesta!));
    }
}
