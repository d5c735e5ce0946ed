/*
 * Writes crash reports to numbered log files and opens a prefilled e-mail draft to the author.
 * UlozitChybovyLog creates a new file under a lock and builds the report through VytvoritReport
 * and PridatVyjimku. The report records only exception type names, a whitelisted source label and
 * method names from the stack. It then deletes all but the 20 newest logs, and PosledniLog finds
 * the newest one. OtevritEmailAutorovi builds a mailto URI through VytvoritMailto, which cuts the
 * body to a length limit, and falls back to the clipboard and message boxes when the text is cut
 * or no mail client starts.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Účetní.Sluzby;

public static class DiagnostikaChybSluzba
{
    /// <summary>
    /// Serializes log naming, writing and rotation among threads of this process; other processes
    /// are kept apart by FileMode.CreateNew instead.
    /// </summary>
    private static readonly object Zamek = new();
    public const string EmailAutora = "autor@program.example";
    /// <summary>
    /// Upper bound on the length of the whole mailto URI, escaped subject and body included.
    /// </summary>
    private const int MaximalniDelkaMailto = 1800;
    /// <summary>
    /// Suffix counter that only grows for the process lifetime, so only the very first log attempt
    /// gets a name without a suffix; the next may be Chyba_…_000001.log even in a later second.
    /// </summary>
    private static long _poradiLogu;

    public static string SlozkaLogu => Path.Combine(NastaveniProgramu.SlozkaMestnichDat, "CrashLogy");

    /// <summary>
    /// Writes into SlozkaLogu; the internal overload takes the folder as a parameter.
    /// </summary>
    public static (string Cesta, string Obsah) UlozitChybovyLog(Exception? ex, string zdroj, string? doplnujiciKontext = null)
        => UlozitChybovyLog(ex, zdroj, doplnujiciKontext, SlozkaLogu);

    internal static (string Cesta, string Obsah) UlozitChybovyLog(
        Exception? ex, string zdroj, string? doplnujiciKontext, string slozka)
    {
        lock (Zamek)
        {
            Directory.CreateDirectory(slozka);
            var zaklad = "Chyba_" + DateTime.Now.ToString("dd.MM.yy_HH-mm-ss");
            string cesta;
            FileStream soubor;
            // Tries names until one can be created; an IOException for a path that still does not
            // exist is not caught and leaves the method.
            while (true)
            {
                var poradi = _poradiLogu++;
                cesta = Path.Combine(
                    slozka,
                    zaklad + (poradi == 0 ? "" : $"_{poradi:D6}") + ".log");
                try
                {
                    // CreateNew fails when the file already exists, so two writers never share a
                    // file; FileShare.Read lets others read it while it is written.
                    soubor = new FileStream(
                        cesta,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.Read);
                    break;
                }
                catch (IOException) when (File.Exists(cesta))
                {
                    // Log vznikl mezitím (jiný proces); atomicky se zkusí další název.
                }
            }

            string obsah;
            using (soubor)
            {
                // The report is built only after the name is fixed because it records the final
                // path.
                obsah = VytvoritReport(ex, zdroj, doplnujiciKontext, cesta);
                // UTF8Encoding(false) writes no byte order mark; disposing the writer flushes the
                // text before the outer using closes the stream.
                using var zapis = new StreamWriter(soubor, new UTF8Encoding(false));
                zapis.Write(obsah);
            }

            // Keeps the new log plus the 19 newest others, 20 in total: with 25 older logs, the
            // six oldest by write time, ties broken by name, are deleted. ToList fixes the listing
            // before any file is deleted.
            foreach (var stary in new DirectoryInfo(slozka)
                         .EnumerateFiles("Chyba_*.log")
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                         .ToList()
                         .Where(f => !string.Equals(f.FullName, cesta, StringComparison.OrdinalIgnoreCase))
                         .Skip(19))
            {
                stary.Delete();
            }

            return (cesta, obsah);
        }
    }

    private static string VytvoritReport(Exception? chyba, string zdroj, string? kontext, string cesta)
    {
        // Prefers the informational version, then the first three parts of the assembly version,
        // then the text neznámá.
        var verze = typeof(App).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(App).Assembly.GetName().Version?.ToString(3) ?? "neznámá";
        var text = new StringBuilder();
        text.AppendLine("DIAGNOSTICKÝ ZÁZNAM – Účetní")
            .AppendLine($"Čas: {DateTime.Now:dd.MM.yyyy HH:mm:ss zzz}")
            .AppendLine($"Verze aplikace: {verze}")
            .AppendLine($"Operační systém: {Environment.OSVersion}")
            .AppendLine($"Architektura procesu: {RuntimeInformation.ProcessArchitecture}")
            .AppendLine($".NET: {Environment.Version}")
            .AppendLine($"Zdroj: {BezpecnyZdroj(zdroj)}")
            .AppendLine($"Soubor: {cesta}")
            .AppendLine("Texty výjimek, vlastní kontext a cesty zdrojových souborů jsou z důvodu ochrany účetních dat vynechány.");
        if (chyba == null)
            text.AppendLine("Výjimka: neuvedena");
        else
            PridatVyjimku(text, chyba, "Výjimka");
        return text.ToString();
    }

    /// <summary>
    /// Only the four known labels are written verbatim; any other text becomes Jiný zdroj, so
    /// caller text never reaches the log.
    /// </summary>
    private static string BezpecnyZdroj(string zdroj)
        => zdroj is "UI vlákno" or "Pozadí / AppDomain" or "TaskScheduler" or "Ruční nahlášení"
            ? zdroj
            : "Jiný zdroj";

    private static void PridatVyjimku(StringBuilder text, Exception ex, string popis)
    {
        text.AppendLine().AppendLine($"{popis}: {ex.GetType().FullName}")
            .AppendLine("Zpráva: [skryta – může obsahovat citlivá data]")
            .AppendLine("Zásobník volání (bez cest ke zdrojovým souborům):");
        // false requests no file and line data, so frames carry only declaring type and method
        // name, with ? where either is missing.
        var ramce = new StackTrace(ex, false).GetFrames();
        if (ramce == null || ramce.Length == 0)
            text.AppendLine("  Nedostupný");
        else
            foreach (var r in ramce)
            {
                var m = r.GetMethod();
                text.AppendLine($"  {m?.DeclaringType?.FullName ?? "?"}.{m?.Name ?? "?"}");
            }

        // Recurses into every inner exception of an AggregateException, otherwise down the
        // InnerException chain, adding one section per exception in depth-first order.
        if (ex is AggregateException agg)
            foreach (var vnitrni in agg.InnerExceptions) PridatVyjimku(text, vnitrni, "Vnitřní výjimka");
        else if (ex.InnerException != null) PridatVyjimku(text, ex.InnerException, "Vnitřní výjimka");
    }

    /// <summary>
    /// Returns the newest log by write time, ties by name, or null when the folder is missing or
    /// holds no log.
    /// </summary>
    public static string? PosledniLog()
        => Directory.Exists(SlozkaLogu)
            ? new DirectoryInfo(SlozkaLogu).EnumerateFiles("Chyba_*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .FirstOrDefault()?.FullName
            : null;

    internal static (string Uri, bool LzeZkrátit) VytvoritMailto(string predmet, string telo)
    {
        var prefix = $"mailto:{EmailAutora}?subject={Uri.EscapeDataString(predmet)}&body=";
        // When the fully escaped body fits, it is returned whole with LzeZkrátit false.
        if (prefix.Length + Uri.EscapeDataString(telo).Length <= MaximalniDelkaMailto)
            return (prefix + Uri.EscapeDataString(telo), false);

        const string potvrzeniZkracení = "\r\n\r\n[Zpráva byla zkrácena. Úplný text vložte ze schránky nebo přiložte ručně.]";
        // Room left for the escaped body after the prefix and the escaped notice; a negative value
        // means the subject alone is too long.
        var dostupnéCelkem = MaximalniDelkaMailto - prefix.Length - Uri.EscapeDataString(potvrzeniZkracení).Length;
        if (dostupnéCelkem < 0)
            throw new ArgumentException("Předmět je příliš dlouhý; zkraťte jej.", nameof(predmet));

        var bezpečny = new StringBuilder();
        int zakodováno = 0;
        // Cuts by whole Unicode scalar values and sums each one's escaped length, so no surrogate
        // pair or percent sequence is split; č escapes to %C4%8D and costs six characters. Prefix,
        // kept text and notice together stay within 1800.
        foreach (var znak in telo.EnumerateRunes())
        {
            var zapsatelny = znak.ToString();
            var delka = Uri.EscapeDataString(zapsatelny).Length;
            if (zakodováno + delka > dostupnéCelkem)
                break;
            bezpečny.Append(zapsatelny);
            zakodováno += delka;
        }
        bezpečny.Append(potvrzeniZkracení);
        return (prefix + Uri.EscapeDataString(bezpečny.ToString()), true);
    }

    public static bool OtevritEmailAutorovi(string predmet, string teloZpravy, string? cestaKLogu = null)
    {
        // A non-empty log path that does not exist throws FileNotFoundException before anything
        // opens; the log is only named in the text, never attached.
        ArgumentNullException.ThrowIfNull(predmet);
        ArgumentNullException.ThrowIfNull(teloZpravy);
        string? doplnek = null;
        if (!string.IsNullOrEmpty(cestaKLogu))
        {
            if (!File.Exists(cestaKLogu))
                throw new FileNotFoundException("Diagnostický log nebyl nalezen.", cestaKLogu);
            doplnek = "\r\n\r\nDiagnostický log není automaticky přiložen. Před odesláním jej zkontrolujte a přiložte ručně: "
                + cestaKLogu;
        }

        // The log note goes into the draft, but the clipboard receives only teloZpravy without it.
        var (uri, zkracena) = VytvoritMailto(predmet, teloZpravy + doplnek);
        var textSeHodíDoSchránky = false;
        // When the draft is cut, the full text goes to the clipboard first; a clipboard failure
        // shows a warning and the draft still opens.
        if (zkracena)
            try
            {
                Clipboard.SetText(teloZpravy);
                textSeHodíDoSchránky = true;
            }
            catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
            {
                MessageBox.Show(
                    "Úplný text se nepodařilo zkopírovat do schránky. Zkopírujte jej ručně před odesláním.\n\n" + ex.Message,
                    "Diagnostika",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

        try
        {
            // Shell execution hands the mailto URI to the default mail handler; failures land in
            // the catch below.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            // The information box appears only when the text was cut or a log path was given.
            if (zkracena || doplnek != null)
                MessageBox.Show(
                    "Otevřel se návrh zprávy, nikoli automatické odeslání. "
                    + (zkracena
                        ? textSeHodíDoSchránky
                            ? "Text v návrhu je zkrácený; úplný text vložte ze schránky. "
                            : "Text v návrhu je zkrácený; úplný text zkopírujte ručně. "
                        : "")
                    + (doplnek != null ? "Log zkontrolujte a případně přiložte ručně: " + cestaKLogu : ""),
                    "Hlášení autorovi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Copies the full text again and tells the user to send it manually; the method
            // returns false only on this path.
            try
            {
                Clipboard.SetText(teloZpravy);
                textSeHodíDoSchránky = true;
            }
            catch (Exception schrankaEx) when (schrankaEx is ExternalException or InvalidOperationException)
            {
                textSeHodíDoSchránky = false;
            }

            MessageBox.Show(
                $"E-mailového klienta se nepodařilo otevřít. Pošlete zprávu ručně na {EmailAutora}. "
                + (textSeHodíDoSchránky ? "Text je ve schránce." : "Text se nepodařilo zkopírovat; zkopírujte jej ručně.")
                + (doplnek != null ? "\nLog případně přiložte ručně: " + cestaKLogu : ""),
                "Hlášení autorovi",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }
}
