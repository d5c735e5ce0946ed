/*
 * Tests licensing rules against real services and private methods reached by reflection. Each test
 * uses its own database file or directory. An activation key whose company ID differs from the
 * saved company must be refused without changing the company. The ECDSA verifier must return
 * exactly the signed module mask and reject another company ID or an altered key. Two fake
 * key-generator files, one empty and one filled with zeros, must not count as the developer
 * generator. Once 30 invoices hit the trial limit, writes for templates and stock must be refused
 * with the trial-limit exception.
 */
using System.Data.SqlTypes;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

internal static class LicenseIcoChecks
{
    /// <summary>
    /// This is the standard RFC 4648 Base32 alphabet, so each character stands for one 5-bit value.
    /// `Podepsat` uses it to encode the signature into the key text.
    /// </summary>
    private const string AbecedaBase32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    internal static void Run(string root)
    {
        TestAktivaceJineIco(root);
        TestEcdsaP256OvereniAMaskyModulu();
        TestPodvrzenyKeyGenerator(root);
        TestZkusebniLimitVzoryASklad(root);
        Console.WriteLine("LicenseIcoChecks: ECDSA P-256, masky modulů, odmítnutí jiného IČO, ochrana proti podvrženému KeyGeneratoru i blokace vzorů/skladu po limitu OK.");
    }

    /// <summary>
    /// The company is saved with ID 22222222 and activation is attempted for 11111111. Only an
    /// `ArgumentException` whose message reports the ID mismatch is accepted. Any other exception
    /// propagates, and the `Exception` thrown after a successful call is not caught by the filter.
    /// </summary>
    private static void TestAktivaceJineIco(string root)
    {
        var dbPath = Path.Combine(root, "license-ico.db");
        var optionsBuilder = new DbContextOptionsBuilder<UcetniDatabaze>();
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false
        };
        var options = optionsBuilder.UseSqlite(connectionStringBuilder.ToString()).Options;

        using (var context = CreateContext(options))
        {
            context.Inicializovat(false);
            var firma = new MojeFirma
            {
                Nazev = "Testovací firma",
                Ico = "22222222"
            };
            context.MojeFirma.Add(firma);
            context.SaveChanges();

            var service = new SpravaLicenceSluzba(context);
            const string klicJineFirmy = "neplatny-klic";
            try
            {
                service.Aktivovat(klicJineFirmy, "11111111");
                throw new Exception("Aktivace povolila klíč svázaný s jiným IČO.");
            }
            catch (ArgumentException ex) when (ex.Message.Contains("neodpovídá IČO", StringComparison.Ordinal))
            {
            }

            // A refused activation must leave the company's ID unchanged and its licence key still
            // null.
            if (firma.Ico != "22222222" || firma.LicencniKlic != null)
                throw new Exception("Odmítnutá aktivace změnila IČO nebo klíč firmy.");
        }
    }

    private static void TestEcdsaP256OvereniAMaskyModulu()
    {
        // Builds a key the same way the verifier expects to read it. The company ID is reduced to
        // its digits and left-padded to 8, and the module mask becomes two uppercase hex digits.
        // "UCETNI:id:mask" is signed with SHA-256. The result is "UC", the mask, then the
        // signature in Base32.
        static string Podepsat(ECDsa klic, string ico, ModulyLicence moduly)
        {
            var cisloIco = new string(ico.Where(char.IsDigit).ToArray()).PadLeft(8, '0');
            var maskaHex = ((int)moduly).ToString("X2");
            var data = Encoding.UTF8.GetBytes("UCETNI:" + cisloIco + ":" + maskaHex);
            // The IEEE P1363 format gives a fixed-length r‖s signature, which is 64 bytes on
            // P-256. The encoded length therefore never varies.
            var podpis = klic.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var vystup = new StringBuilder("UC" + maskaHex);
            int buffer = 0, bity = 0;
            // Bits are shifted into `buffer` 8 at a time and taken out 5 at a time. Only the low
            // bits are ever read through the `0x1F` mask, so overflow of the high bits does not
            // matter. For 64 bytes: 512 bits give 102 full characters with 2 bits left over.
            foreach (var byte8 in podpis)
            {
                buffer = (buffer << 8) | byte8;
                bity += 8;
                while (bity >= 5)
                {
                    bity -= 5;
                    vystup.Append(AbecedaBase32[(buffer >> bity) & 0x1F]);
                }
            }
            // Any leftover bits are padded on the right with zeros into one last character. For
            // the 2 bits left from a signature, 3 zero bits are added, so the key has 103 Base32
            // characters.
            if (bity > 0)
                vystup.Append(AbecedaBase32[(buffer << (5 - bity)) & 0x1F]);
            return vystup.ToString();
        }
        // The verifier is private, so it is looked up by reflection. A missing method fails with a
        // clear message instead of a null dereference.
        var method = typeof(LicencniAlgoritmus).GetMethod(
                         "OveritKlicVerejnymKlicem",
                         BindingFlags.NonPublic | BindingFlags.Static)
                     ?? throw new MissingMethodException("OveritKlicVerejnymKlicem nebyla nalezena.");

        // A fresh P-256 key pair serves both sides. The private key signs, and only the exported
        // public key in PEM form is passed to the verifier.
        using var generatorVerejnyKlic = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var verejnyPem = generatorVerejnyKlic.ExportSubjectPublicKeyInfoPem();

        static (bool Platny, ModulyLicence Moduly) Overit(MethodInfo metoda, string ico, string klic, string verejnyPem)
            => ((bool Platny, ModulyLicence Moduly))metoda.Invoke(null, new object?[] { ico, klic, verejnyPem })!;

        // A key signed for Agenda alone must verify and return exactly Agenda, with the Sklad bit
        // clear.
        var podpisAgenda = Podepsat(generatorVerejnyKlic, "87018225", ModulyLicence.Agenda);
        var (platnyAgenda, modulyAgenda) = Overit(method, "87018225", podpisAgenda, verejnyPem);
        if (!platnyAgenda || modulyAgenda != ModulyLicence.Agenda || (modulyAgenda & ModulyLicence.Sklad) != 0)
            throw new Exception("ECDSA klíč pro modul Agenda nebyl správně ověřen.");

        // A combined mask must come back with both Agenda and Sklad bits set. The Servis bit,
        // which was not signed, must stay clear.
        var podpisVse = Podepsat(generatorVerejnyKlic, "87018225", ModulyLicence.Agenda | ModulyLicence.Sklad);
        var (platnyVse, modulyVse) = Overit(method, "87018225", podpisVse, verejnyPem);
        if (!platnyVse || (modulyVse & ModulyLicence.Agenda) == 0 || (modulyVse & ModulyLicence.Sklad) == 0 || (modulyVse & ModulyLicence.Servis) != 0)
            throw new Exception("ECDSA klíč pro moduly Agenda + Sklad nebyl správně ověřen.");

        // The same valid key checked against another company ID must be invalid and return no
        // modules at all.
        var (platnyCiziIco, modulyCiziIco) = Overit(method, "12345678", podpisVse, verejnyPem);
        if (platnyCiziIco || modulyCiziIco != 0)
            throw new Exception("ECDSA klíč prošel pro cizí IČO!");

        // Only the last character is replaced. It carries the final 2 signature bits and 3 padding
        // zeros, so swapping 'A' (0) for 'B' (1) changes just a padding bit. The test still
        // expects the verifier to reject the altered key.
        var pozmenenoZaPolarita = podpisVse[^1] == 'A' ? 'B' : 'A';
        var (platnyUpraveny, _) = Overit(method, "87018225", podpisVse[..^1] + pozmenenoZaPolarita, verejnyPem);
        if (platnyUpraveny)
            throw new Exception("ECDSA ověření přijalo upravený podpis!");
    }

    /// <summary>
    /// Two fake directories are tested: one with an empty exe, and one with a zero-filled 80
    /// 000-byte exe and 16 000-byte dll. In both, the generator check must report that no developer
    /// generator is present.
    /// </summary>
    private static void TestPodvrzenyKeyGenerator(string root)
    {
        var simulovanyAdresar = Path.Combine(root, "fake-keygen-empty");
        Directory.CreateDirectory(simulovanyAdresar);
        File.WriteAllBytes(Path.Combine(simulovanyAdresar, "UcetniKeyGenerator.exe"), []);
        if (SpravaLicenceSluzba.JeVyvojarskyGeneratorDostupny(simulovanyAdresar))
            throw new Exception("Prázdný podvržený soubor UcetniKeyGenerator.exe byl nesprávně uznán jako vývojářský generátor!");

        var podvrzanyAdresar = Path.Combine(root, "fake-keygen-garbage");
        Directory.CreateDirectory(podvrzanyAdresar);
        File.WriteAllBytes(Path.Combine(podvrzanyAdresar, "UcetniKeyGenerator.exe"), new byte[80_000]);
        File.WriteAllBytes(Path.Combine(podvrzanyAdresar, "UcetniKeyGenerator.dll"), new byte[16_000]);
        if (SpravaLicenceSluzba.JeVyvojarskyGeneratorDostupny(podvrzanyAdresar))
            throw new Exception("Podvržený neplatný soubor UcetniKeyGenerator.exe/.dll prošel kontrolou autenticity!");
    }

    /// <summary>
    /// The card and invoice template are saved before the 30 invoices. After the limit the test
    /// expects writes like these to be refused.
    /// </summary>
    private static void TestZkusebniLimitVzoryASklad(string root)
    {
        var dbPath = Path.Combine(root, "trial-limit-lock.db");
        var optionsBuilder = new DbContextOptionsBuilder<UcetniDatabaze>();
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false
        };
        var options = optionsBuilder.UseSqlite(connectionStringBuilder.ToString()).Options;

        using var context = CreateContext(options);
        context.Inicializovat(false);
        // The settings row for year 2026 is added only if initialisation did not already create
        // it, which avoids a duplicate row.
        if (!context.NastaveniAgendy.Any(a => a.UcetniRok == 2026))
        {
            context.NastaveniAgendy.Add(new NastaveniAgendy { UcetniRok = 2026, JePlatceDph = true });
            context.SaveChanges();
        }
        var karta = new SkladovaPolozka
        {
            Kod = "LIM-01",
            Nazev = "Test limit",
            Jednotka = "ks",
            MnozstviSkladem = 10m,
            NakupniCenaBezDph = 100m,
            ProdejniCenaBezDph = 150m,
            SledovatSklad = true,
            Aktivni = true
        };
        context.SkladovePolozky.Add(karta);
        context.VzoryFaktur.Add(new VzorFaktury
        {
            Nazev = "Vzor limit",
            DataJson = VzorFakturySluzba.Serializovat(new VydanaFaktura
            {
                TypDokladu = "Faktura",
                OdberatelNazev = "Test s.r.o."
            })
        });
        context.SaveChanges();

        // Creates invoices numbered "20260001" through "20260030". Reaching 30 must switch the
        // service into trial-limit, read-only mode.
        for (var i = 1; i <= 30; i++)
        {
            context.VydaneFaktury.Add(new VydanaFaktura
            {
                UcetniRok = 2026,
                TypDokladu = "Faktura",
                CisloDokladu = $"2026{i:D4}",
                VariabilniSymbol = $"2026{i:D4}",
                DatumVystaveni = new DateTime(2026, 12, 1),
                DatumSplatnosti = new DateTime(2026, 12, 15),
                OdberatelNazev = "Zákazník",
                CelkemBezDph = 100m,
                CelkemSDph = 100m,
                JeVzor = false
            });
        }
        context.SaveChanges();

        var service = new SpravaLicenceSluzba(context);
        if (!service.DosazenZkusebniLimit() || !service.JePouzeProCteni())
            throw new Exception("Po 30 fakturách nebyl aktivován režim čtení zkušební verze.");

        var blokovanoVzorem = false;
        try
        {
            // Issuing an invoice from a template must throw the licence exception flagged as the
            // trial limit. Any other exception escapes the filter and fails the test.
            PripominkySluzba.OveritOpravneniVystaveniZeVzoru(context);
        }
        catch (ZapisZakazanLicenciException ex) when (ex.JeLimitZkusebniVerze)
        {
            blokovanoVzorem = true;
        }
        if (!blokovanoVzorem)
            throw new Exception("Vystavení faktury ze vzoru po dosažení zkušebního limitu nebylo zablokováno.");

        var blokovaloNovyVzor = false;
        try
        {
            // Saving a new template must be refused by the licence check inside `SaveChanges`.
            context.VzoryFaktur.Add(new VzorFaktury { Nazev = "Nepovolený vzor", DataJson = "{}" });
            context.SaveChanges();
        }
        catch (ZapisZakazanLicenciException ex) when (ex.JeLimitZkusebniVerze)
        {
            blokovaloNovyVzor = true;
            // The refused template is still tracked. Clearing the tracker stops later
            // `SaveChanges` calls inside the stock services from retrying it and failing for the
            // wrong reason.
            context.ChangeTracker.Clear();
        }
        if (!blokovaloNovyVzor)
            throw new Exception("Zápis nového vzoru v režimu čtení po vyčerpání limitu nebyl zablokován.");

        if (SkladSluzba.JeModulSkladDostupny(context))
            throw new Exception("SkladSluzba.JeModulSkladDostupny vrátil true i po vyčerpání zkušebního limitu.");

        var blokovanoNaskladneni = false;
        try
        {
            // Receiving stock with a new card (no ID, empty code) must be refused with both the
            // trial-limit and stock-module flags set.
            SkladSluzba.NaskladnitPolozky(
                context,
                new DateTime(2026, 12, 1),
                null,
                "Dodavatel",
                "PF-1",
                "Test",
                new[]
                {
                    new SkladSluzba.PolozkaKNaskladneni(null, "", "Nová karta v limitu", "ks", 1m, 50m, 21, null, false)
                });
        }
        catch (ZapisZakazanLicenciException ex) when (ex.JeLimitZkusebniVerze && ex.JeModulSklad)
        {
            blokovanoNaskladneni = true;
        }
        if (!blokovanoNaskladneni)
            throw new Exception("Naskladnění / založení karty po dosažení zkušebního limitu nebylo zablokováno.");

        var blokovanoVyskladneni = false;
        try
        {
            // Issuing 1 unit of the existing card at 150 must be refused with the same two flags.
            SkladSluzba.VyskladnitPolozkuVydaneFaktury(
                context,
                new DateTime(2026, 12, 1),
                null,
                "Odběratel",
                "VF-1",
                null,
                null,
                karta.Id,
                1m,
                150m);
        }
        catch (ZapisZakazanLicenciException ex) when (ex.JeLimitZkusebniVerze && ex.JeModulSklad)
        {
            blokovanoVyskladneni = true;
        }
        if (!blokovanoVyskladneni)
            throw new Exception("Vyskladnění po dosažení zkušebního limitu nebylo zablokováno.");
    }

    /// <summary>
    /// Finds the non-public constructor that takes `DbContextOptions&lt;UcetniDatabaze&gt;`. If it
    /// is missing, it throws `MissingMethodException` with a clear message instead of returning
    /// null.
    /// </summary>
    private static UcetniDatabaze CreateContext(DbContextOptions<UcetniDatabaze> options)
    {
        var constructor = typeof(UcetniDatabaze).GetConstructor(
                              BindingFlags.Instance | BindingFlags.NonPublic,
                              null,
                              new[] { typeof(DbContextOptions<UcetniDatabaze>) },
                              null)
                          ?? throw new MissingMethodException("Interní konstruktor UcetniDatabaze nebyl nalezen.");
        return (UcetniDatabaze)constructor.Invoke(new object?[] { options });
    }
}
