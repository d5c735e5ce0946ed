/*
 * Finds the local HTML help and opens it in the program the system links to HTML files. Missing
 * files and launch failures are shown in a message box owned by the given window, not thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Účetní.Sluzby;

public static class NapovedaSluzba
{
    /// <summary>
    /// Only the first candidate NajitSouborNapovedy tries; it is the path shown when no help file
    /// is found.
    /// </summary>
    public static string OcekavanaCestaNapovedy => Path.Combine(AppContext.BaseDirectory, "Napoveda", "napoveda.html");

    public static string? NajitSouborNapovedy(string? zakladniAdresar = null)
    {
        var adresar = string.IsNullOrWhiteSpace(zakladniAdresar)
            ? AppContext.BaseDirectory
            : Path.GetFullPath(zakladniAdresar);

        // Candidates are tried in this order and the first existing one wins. If
        // Napoveda\napoveda.html and napoveda.html both exist, the one in the subfolder is used.
        foreach (var kandidat in new[]
        {
            Path.Combine(adresar, "Napoveda", "napoveda.html"),
            Path.Combine(adresar, "napoveda.html"),
            Path.Combine(adresar, "Napoveda", "index.html")
        })
        {
            if (File.Exists(kandidat))
                return Path.GetFullPath(kandidat);
        }

        return null;
    }

    /// <summary>
    /// Returns true only when Process.Start does not throw; a missing file and a failed launch both
    /// return false after a message.
    /// </summary>
    public static bool OtevritNapovedu(Window vlastnik)
    {
        var cesta = NajitSouborNapovedy();
        if (cesta == null)
        {
            MessageBox.Show(
                vlastnik,
                "Soubor nápovědy nebyl nalezen.\n\nOčekávané umístění:\n"
                + OcekavanaCestaNapovedy
                + "\n\nZkontrolujte prosím instalaci programu nebo doplňte složku Napoveda vedle spouštěcího souboru.",
                "Nápověda není k dispozici",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        try
        {
            // UseShellExecute lets the operating system choose the program for the HTML file
            // instead of running it as an executable.
            Process.Start(new ProcessStartInfo { FileName = cesta, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                vlastnik,
                "Nápovědu se nepodařilo otevřít ve výchozím prohlížeči:\n\n" + ex.Message
                + "\n\nSoubor můžete otevřít ručně:\n" + cesta,
                "Chyba otevření nápovědy",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }
}
