/*
 * Works out the licence state from the lowest-Id company record and turns it into module checks
 * and trial-mode limits. Key checking is left to LicencniAlgoritmus, and nothing is cached, so
 * every property and check queries the database again. The static write guards build their own
 * instance over the given context. They pass when a valid licence has the needed module, throw
 * when a valid licence lacks it, and otherwise throw only once trial counts reach their limits.
 * Activation checks the key against the IČO before storing both.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Správa aktivace programu a kontroly zkušebních omezení.
/// </summary>
public sealed class SpravaLicenceSluzba
{
    /// <summary>
    /// Full licence means all four modules together; a valid key holding fewer still leaves trial
    /// mode but is not a full licence.
    /// </summary>
    private const ModulyLicence VsechnyModuly =
        ModulyLicence.Agenda |
        ModulyLicence.Sklad |
        ModulyLicence.Servis |
        ModulyLicence.Dane;

    public const int LimitFaktur = 30;
    public const int LimitDeniku = 40;
    public const int LimitMajetku = 40;
    public const int LimitSkladovychKaret = 10;
    public const int LimitSkladovychDokladu = 10;
    public const int LimitServisnichZakazek = 10;

    private readonly UcetniDatabaze _db;

    public SpravaLicenceSluzba(UcetniDatabaze db)
    {
        _db = db;
    }

    /// <summary>
    /// Tracked query, unlike the no-tracking read in NacistDetailLicence, so Aktivovat can change
    /// this entity and persist it with SaveChanges.
    /// </summary>
    public MojeFirma? Firma => _db.MojeFirma.OrderBy(f => f.Id).FirstOrDefault();

    /// <summary>
    /// Vrací, zda je licence platná, a seznam modulů, které obsahuje.
    /// </summary>
    public (bool JePlnaLicence, ModulyLicence Moduly) NacistLicenci()
    {
        var detail = NacistDetailLicence();
        return (detail.JePlatny, detail.Moduly);
    }

    public VysledekOvereniLicence NacistDetailLicence()
    {
        var firma = _db.MojeFirma.AsNoTracking().OrderBy(f => f.Id)
            .Select(f => new { f.Ico, f.LicencniKlic })
            .FirstOrDefault();

        // With no company row the result is invalid with no modules, which makes JeZkusebniRezim
        // true. A null stored key is checked as an empty string.
        return firma == null
            ? new VysledekOvereniLicence(false, ModulyLicence.Zadne, false, null, null)
            : LicencniAlgoritmus.OveritKlicDetail(firma.Ico, firma.LicencniKlic ?? string.Empty);
    }

    public bool MaModul(ModulyLicence modul)
    {
        var (jePlatna, moduly) = NacistLicenci();
        // Every requested bit must be present: asking for Agenda|Sklad with only Agenda licensed
        // returns false. Zadne is rejected outright, and an invalid licence grants nothing
        // whatever its module bits.
        return jePlatna && modul != ModulyLicence.Zadne && (moduly & modul) == modul;
    }

    public bool JePlnaLicence => MaModul(VsechnyModuly);

    /// <summary>
    /// Trial mode depends only on key validity, not on which modules the key holds.
    /// </summary>
    public bool JeZkusebniRezim => !NacistLicenci().JePlnaLicence;

    public string PopisAktivnichModulu => LicencniAlgoritmus.PopisModulu(NacistLicenci().Moduly);

    /// <summary>Blokuje pouze vystavení nové faktury bez platného modulu Agenda.</summary>
    public static void OveritZapisAgendy(UcetniDatabaze db)
    {
        ArgumentNullException.ThrowIfNull(db);
        var sluzba = new SpravaLicenceSluzba(db);
        var (jePlatna, moduly) = sluzba.NacistLicenci();
        if (jePlatna)
        {
            // A valid licence without Agenda is blocked at once, with no trial allowance. The
            // first exception flag is true only on the trial-limit paths.
            if ((moduly & ModulyLicence.Agenda) == 0)
                throw new ZapisZakazanLicenciException(
                    "Licence neobsahuje modul Agenda. Aktivujte odpovídající licenci v okně O programu.",
                    false, false, false);
            return;
        }

        // Without a valid licence, writing stays allowed until any one of the three trial counts
        // reaches its limit.
        if (sluzba.DosazenZkusebniLimit())
            throw new ZapisZakazanLicenciException(
                "Zkušební limit byl dosažen. Program je pouze pro čtení; pro vystavení nové faktury aktivujte licenci s modulem Agenda v okně O programu.",
                true, false, false);
    }

    /// <summary>Blokuje skladové operace bez platného modulu Sklad.</summary>
    public static void OveritOpravneniSkladu(UcetniDatabaze db)
    {
        ArgumentNullException.ThrowIfNull(db);
        var sluzba = new SpravaLicenceSluzba(db);
        var (jePlatna, moduly) = sluzba.NacistLicenci();
        if (jePlatna)
        {
            // Same pattern as OveritZapisAgendy; the second exception flag is true only in this
            // warehouse guard.
            if ((moduly & ModulyLicence.Sklad) == 0)
                throw new ZapisZakazanLicenciException(
                    "Licence neobsahuje modul Sklad. Aktivujte modul Sklad v okně O programu.",
                    false, true, false);
            return;
        }

        // The warehouse guard uses the invoice, cash-book and asset counts, not the warehouse
        // limit constants.
        if (sluzba.DosazenZkusebniLimit())
            throw new ZapisZakazanLicenciException(
                "Zkušební limit byl dosažen. Program je pouze pro čtení; pro skladové operace aktivujte licenci v okně O programu.",
                true, true, false);
    }

    /// <summary>
    /// Zjistí, zda je ve složce programu přítomen vývojářský generátor licenčních klíčů.
    /// </summary>
    public static bool JeVyvojarskyGeneratorDostupny(string? slozka = null)
    {
        // A null, empty or whitespace folder falls back to the application base directory.
        var adresar = string.IsNullOrWhiteSpace(slozka)
            ? AppContext.BaseDirectory
            : slozka;
        var generatorExe = Path.Combine(adresar, "UcetniKeyGenerator.exe");
        var generatorDll = Path.Combine(adresar, "UcetniKeyGenerator.dll");

        try
        {
            var exe = new FileInfo(generatorExe);
            var dll = new FileInfo(generatorDll);
            // Both the exe and the dll must exist side by side; either missing gives false.
            if (!exe.Exists || !dll.Exists)
                return false;

            // Samotný soubor generátoru nesmí být skrytý pod reparse pointem.
            const FileAttributes rizikoveReparseAtributy = FileAttributes.ReparsePoint;
            if ((exe.Attributes & rizikoveReparseAtributy) != 0 ||
                (dll.Attributes & rizikoveReparseAtributy) != 0)
                return false;

            // Size floors: the exe must be at least 65,536 bytes and the dll at least 4,096 bytes.
            if (exe.Length < 64 * 1024 || dll.Length < 4 * 1024)
                return false;

            using (var streamExe = File.OpenRead(generatorExe))
            using (var peExe = new PEReader(streamExe))
            {
                // The exe only has to parse as a PE image with an optional header; its contents
                // are not inspected further.
                if (peExe.PEHeaders.PEHeader is null)
                    return false;
            }

            using (var streamDll = File.OpenRead(generatorDll))
            using (var peDll = new PEReader(streamDll))
            {
                // The dll must carry .NET metadata, be an assembly named exactly
                // UcetniKeyGenerator, and define MainWindow or App in the namespace of the same
                // name.
                if (!peDll.HasMetadata)
                    return false;
                var metadata = peDll.GetMetadataReader();
                if (!metadata.IsAssembly)
                    return false;
                var assembly = metadata.GetAssemblyDefinition();
                if (!string.Equals(metadata.GetString(assembly.Name), "UcetniKeyGenerator", StringComparison.Ordinal))
                    return false;
                var ocekavaTridy = false;
                foreach (var handle in metadata.TypeDefinitions)
                {
                    var typeDefinition = metadata.GetTypeDefinition(handle);
                    var namespaceName = metadata.GetString(typeDefinition.Namespace);
                    var typeName = metadata.GetString(typeDefinition.Name);
                    if (namespaceName == "UcetniKeyGenerator" &&
                        (typeName == "MainWindow" || typeName == "App"))
                    {
                        ocekavaTridy = true;
                        break;
                    }
                }
                return ocekavaTridy;
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or BadImageFormatException or InvalidOperationException)
        {
            // Nedostupný nebo poškozený generátor se nepovažuje za dostupný.
            return false;
        }
    }

    /// <summary>
    /// Throws ArgumentException on an IČO mismatch or an invalid key, before anything is written.
    /// </summary>
    public void Aktivovat(string klic, string? ico = null)
    {
        var firma = Firma;
        // Nezadané IČO se nahrazuje uloženým IČO firmy.
        var kontrolniIco = ico?.Trim() ?? firma?.Ico ?? string.Empty;

        // The identity check runs only when a stored IČO exists; a company with no IČO accepts
        // whatever IČO comes with the key.
        if (firma != null && !string.IsNullOrWhiteSpace(firma.Ico) &&
            !ShodneIco(firma.Ico, kontrolniIco))
            throw new ArgumentException("Zadané IČO neodpovídá IČO uloženému u této firmy. Aktivace klíče nesmí změnit identitu firmy; nejprve změňte IČO v údajích firmy a potvrďte upozornění na zneplatnění stávající licence.");

        var verdikt = LicencniAlgoritmus.OveritKlicDetail(kontrolniIco, klic);
        if (!verdikt.JePlatny)
        {
            // A key valid for another major series gets its own message naming both series instead
            // of the generic rejection.
            if (verdikt.JePlatnyProJinouHlavniVerzi)
                throw new ArgumentException(
                    $"Tento licenční klíč je platný pro hlavní řadu {verdikt.PopisHlavniRady}, nikoli pro aktuální řadu " +
                    $"{LicencniAlgoritmus.AktualniHlavniVerzeProgramu}.x. Novou hlavní verzi můžete používat ve zkušebním režimu nebo aktivovat klíčem pro řadu " +
                    $"{LicencniAlgoritmus.AktualniHlavniVerzeProgramu}.x (případně zvýhodněným upgradem).");
            throw new ArgumentException("Licenční klíč není platný pro zadané IČO firmy.");
        }

        // With no company record yet, activation creates one so the key has somewhere to be
        // stored.
        if (firma == null)
        {
            firma = new MojeFirma();
            _db.MojeFirma.Add(firma);
        }

        // The entered form is stored even when it matched only after normalising. For example, a
        // stored "00012345" is overwritten by an entered "12345".
        firma.Ico = kontrolniIco;
        firma.LicencniKlic = klic.Trim();
        _db.SaveChanges();
    }

    /// <summary>
    /// IČO se porovnávají v normalizované osmimístné číselné podobě.
    /// </summary>
    private static bool ShodneIco(string prvni, string druhe)
    {
        // Keeps digits only, so spaces or other separators are ignored before padding. For
        // example, "123 45" becomes "12345" and then "00012345".
        static string Normalizovat(string hodnota) =>
            new(hodnota.Where(char.IsDigit).ToArray());
        return Normalizovat(prvni).PadLeft(8, '0') == Normalizovat(druhe).PadLeft(8, '0');
    }

    /// <summary>
    /// Počet záznamů započítávaných do zkušebních limitů. Karty drobného majetku
    /// se počítají jen tehdy, když tabulka DrobnyMajetek existuje.
    /// </summary>
    public (int Faktury, int PoleDeniku, int KartyMajetku) PocetZkusebnichZaznamu()
    {
        // EF Core maps a scalar raw query through a column named Value, hence the alias. The count
        // is 1 when the table exists and 0 when it does not.
        bool tabulkaMajetkuExistuje = _db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'DrobnyMajetek'")
            .Single() == 1;
        // Invoices flagged as templates (JeVzor) do not count. The asset count is 0 when its table
        // is missing, so the query never touches an absent table.
        return (_db.VydaneFaktury.Count(f => !f.JeVzor), _db.PenezniDenikZaznamy.Count(),
                tabulkaMajetkuExistuje ? _db.DrobnyMajetek.Count() : 0);
    }

    public (int Karty, int Doklady) PocetSkladovychZaznamu() =>
        (_db.SkladovePolozky.Count(), _db.SkladoveDoklady.Count());

    public int PocetServisnichZakazek() => _db.ServisniZakazky.Count();

    public static string PopisZkusebnichLimitu(int faktury, int denik, int majetek)
    {
        // The remaining count is clamped at zero. For example, 35 invoices shows "35 / 30 (zbývá
        // 0)".
        return
            $"Vydané faktury: {faktury} / {LimitFaktur} (zbývá {Math.Max(0, LimitFaktur - faktury)})\n" +
            $"Záznamy peněžního deníku: {denik} / {LimitDeniku} (zbývá {Math.Max(0, LimitDeniku - denik)})\n" +
            $"Karty drobného majetku: {majetek} / {LimitMajetku} (zbývá {Math.Max(0, LimitMajetku - majetek)})";
    }

    /// <summary>
    /// Zkušební omezení se posuzuje podle celkového počtu záznamů v databázi.
    /// </summary>
    public bool DosazenZkusebniLimit()
    {
        // Any valid licence, even one without Agenda, disables the trial limits here.
        if (!JeZkusebniRezim) return false;
        var (faktury, denik, majetek) = PocetZkusebnichZaznamu();
        // Reaching a limit counts, not only going past it: 30 invoices with a limit of 30 returns
        // true.
        return faktury >= LimitFaktur || denik >= LimitDeniku || majetek >= LimitMajetku;
    }

    /// <summary>
    /// Program je pouze pro čtení po dosažení zkušebního limitu nebo s platnou
    /// licencí, která neobsahuje modul Agenda.
    /// </summary>
    public bool JePouzeProCteni() => DosazenZkusebniLimit() || (!JeZkusebniRezim && !MaModul(ModulyLicence.Agenda));

    /// <summary>
    /// Vrací počty záznamů, které překračují zkušební limit. Nula znamená,
    /// že daný limit překročen není.
    /// </summary>
    public (int Faktury, int Pole, int Majetek) PrekroceniZkusebnichLimitu()
    {
        if (!JeZkusebniRezim) return (0, 0, 0);
        var (faktury, denik, majetek) = PocetZkusebnichZaznamu();
        // Uses strict comparison, unlike DosazenZkusebniLimit. At exactly 30 invoices the trial is
        // read-only, yet this reports 0; at 31 it reports 31.
        return (faktury > LimitFaktur ? faktury : 0,
                denik > LimitDeniku ? denik : 0,
                majetek > LimitMajetku ? majetek : 0);
    }
}
