/*
 * Runs the ARES look-up and the update check against local HTTP servers started on free loopback
 * ports. The services are pointed at those servers through environment variables. Parallel tests
 * are switched off for the whole assembly, so no two tests change these process-wide variables at
 * once.
 */
using System.Net;
using System.Net.Sockets;
using Účetní.Sluzby;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Účetní.Tests;

/// <summary>ARES look-up and update check, run against the stand-ins under stubs/.</summary>
public class VnejsiSluzbyTesty
{
    /// <summary>
    /// Port 0 makes the operating system choose a free port. The listener is stopped at once and
    /// only the number is kept, for a server to bind.
    /// </summary>
    private static int VolnyPort()
    {
        var posluchac = new TcpListener(IPAddress.Loopback, 0);
        posluchac.Start();
        var port = ((IPEndPoint)posluchac.LocalEndpoint).Port;
        posluchac.Stop();
        return port;
    }

    [Fact]
    public async Task AresNajdeZnameIcoANeznameVratiNull()
    {
        // The registry answers from Data/ares.json in the test output folder.
        using var registr = new AresRegistr.Registr(Path.Combine(AppContext.BaseDirectory, "Data", "ares.json"), VolnyPort());
        Environment.SetEnvironmentVariable("UCETNI_ARES_URL", registr.Adresa);
        // The finally block clears the variable even when an assert fails, so later code does not
        // keep this server's address.
        try
        {
            // The ID is passed with spaces and still resolves, so the look-up accepts that
            // spacing.
            var subjekt = await AresSluzba.NacistPodleIcoAsync("270 743 58");
            Assert.NotNull(subjekt);
            Assert.Equal("Testovací stavby a.s.", subjekt.Nazev);
            Assert.Equal("Václavské náměstí 846/1", subjekt.Ulice);
            Assert.Equal("Praha", subjekt.Mesto);
            Assert.Equal("11000", subjekt.Psc);
            Assert.Equal("CZ27074358", subjekt.Dic);
            Assert.True(subjekt.JePlatceDph);

            // An eight-digit ID that is not in the data gives null, while a nine-digit ID is
            // refused with ArgumentException.
            Assert.Null(await AresSluzba.NacistPodleIcoAsync("12345678"));
            await Assert.ThrowsAsync<ArgumentException>(() => AresSluzba.NacistPodleIcoAsync("123456789"));
        }
        finally { Environment.SetEnvironmentVariable("UCETNI_ARES_URL", null); }
    }

    [Fact]
    public async Task KontrolaAktualizaciRozliseNovouStejnouANedostupnou()
    {
        var slozka = Directory.CreateTempSubdirectory("ucetni-feed-").FullName;
        using var feed = new AktualizaceFeed.Feed(slozka, VolnyPort());
        Environment.SetEnvironmentVariable("UCETNI_AKTUALIZACE_URL", feed.Adresa + "verze.json");
        try
        {
            File.WriteAllText(Path.Combine(slozka, "verze.json"), "{\"verze\":\"99.0.0\"}");
            var nova = await AktualizaceSluzba.ZkontrolovatAktualizaceAsync();
            Assert.Equal(StavKontrolyAktualizaci.DostupnaAktualizace, nova.Stav);

            File.WriteAllText(Path.Combine(slozka, "verze.json"), $"{{\"verze\":\"{AktualizaceSluzba.ZiskatAktualniVerziAplikace()}\"}}");
            var stejna = await AktualizaceSluzba.ZkontrolovatAktualizaceAsync();
            Assert.Equal(StavKontrolyAktualizaci.Aktualni, stejna.Stav);

            // A fresh free port has no listener, so the request cannot connect and the state is
            // ChybaPripojeni.
            Environment.SetEnvironmentVariable("UCETNI_AKTUALIZACE_URL", $"http://localhost:{VolnyPort()}/verze.json");
            var nedostupna = await AktualizaceSluzba.ZkontrolovatAktualizaceAsync();
            Assert.Equal(StavKontrolyAktualizaci.ChybaPripojeni, nedostupna.Stav);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UCETNI_AKTUALIZACE_URL", null);
            Directory.Delete(slozka, true);
        }
    }
}
