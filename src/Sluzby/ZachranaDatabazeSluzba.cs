/*
 * The work behind the rescue dialog (also the first-run choice): reconnect an existing encrypted
 * database, restore a complete backup into a new file, or create an empty database, in each case
 * with the company IČO that keys the encryption. A successful action saves the path and IČO as the
 * program's database, so the next start pass opens it.
 */
using Účetní.Okna;

namespace Účetní.Sluzby;

internal static class ZachranaDatabazeSluzba
{
    /// <summary>Throws ArgumentException for a missing or malformed IČO.</summary>
    internal static void OveritIco(string? ico) => SifrovaniDatabazeSluzba.NormalizovatIco(ico ?? string.Empty);

    internal static void Pripojit(string cesta, string? ico)
    {
        string plnaCesta = Path.GetFullPath(cesta);
        PrvniSpusteniSluzba.OveritSifrovanouDatabazi(plnaCesta, ico ?? string.Empty);
        NastaveniProgramu.UlozitCestuAIcoDatabaze(plnaCesta, ico!);
    }

    internal static void Obnovit(string zaloha, string? heslo, string cil, string? ico)
    {
        PrvniSpusteniSluzba.PripravitSifrovanouDatabazi(VolbaPrvnihoSpusteni.Obnovit, zaloha, heslo ?? string.Empty, ico ?? string.Empty, cil);
        NastaveniProgramu.UlozitCestuAIcoDatabaze(cil, ico!);
    }

    internal static void VytvoritNovou(string cil, string? ico)
    {
        PrvniSpusteniSluzba.PripravitSifrovanouDatabazi(VolbaPrvnihoSpusteni.Nova, string.Empty, string.Empty, ico ?? string.Empty, cil);
        NastaveniProgramu.UlozitCestuAIcoDatabaze(cil, ico!);
    }

    /// <summary>
    /// Moves the damaged file at cil (with its -wal and -shm files) aside under a unique ".vadna"
    /// name, creates an empty database in its place and returns the name it was kept under. When
    /// the creation fails, the original is moved back.
    /// </summary>
    internal static string VytvoritNaPuvodniCeste(string cil, string? puvodni, string? ico)
    {
        OveritIco(ico);
        string plnaCesta = Path.GetFullPath(cil);
        string odlozeny = plnaCesta + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".vadna";
        for (int i = 2; File.Exists(odlozeny); i++)
            odlozeny = plnaCesta + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + i + ".vadna";

        var presunute = new List<(string Z, string Do)>();
        foreach (string pripona in new[] { "", "-wal", "-shm" })
        {
            if (!File.Exists(plnaCesta + pripona)) continue;
            File.Move(plnaCesta + pripona, odlozeny + pripona);
            presunute.Add((plnaCesta + pripona, odlozeny + pripona));
        }
        try
        {
            VytvoritNovou(plnaCesta, ico);
        }
        catch
        {
            if (!File.Exists(plnaCesta))
                foreach (var (z, doCesty) in presunute) File.Move(doCesty, z);
            throw;
        }
        return odlozeny;
    }
}
