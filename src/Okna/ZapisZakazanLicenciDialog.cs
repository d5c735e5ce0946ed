/*
 * Turns a save failure caused by a licence or trial restriction into an explanatory message box,
 * and leaves any other failure to the caller. Zpracovat looks for the restriction in the exception
 * and its inner exceptions, then picks a message from the restriction's module and trial flags. It
 * also offers to open the About window so the user can enter a licence key.
 */
using System;
using System.Windows;
using Účetní.Sluzby;

namespace Účetní.Okna;

internal static class ZapisZakazanLicenciDialog
{
    private const string ZpravaZkusebniLimitu =
        "Dosáhli jste limitu bezplatné zkušební verze (30 vydaných faktur nebo 40 záznamů v peněžním deníku). Program zůstává v režimu pro čtení a zálohování. Pro neomezené ukládání zadejte platný licenční klíč v okně O programu.";

    /// <summary>
    /// Returns false only when no restriction exception is found, so the caller must show its own
    /// error. True means the failure was handled, whether or not the user opened the About window.
    /// </summary>
    internal static bool Zpracovat(Window vlastnik, Exception chyba)
    {
        var omezeni = NajitOmezeniZkusebniVerze(chyba);
        if (omezeni is null)
        {
            return false;
        }

        // Sklad is checked before Servis, and anything else is reported as the Agenda licence. In
        // each case the trial flag chooses between the limit text and the missing-module text.
        var zprava = omezeni.JeModulSklad
            ? omezeni.JeLimitZkusebniVerze
                ? "Dosáhli jste limitu zkušebního modulu Sklad (10 skladových karet nebo 10 skladových dokladů). Aktivujte modul Sklad v okně O programu."
                : "Licence neobsahuje modul Sklad. Aktivujte modul Sklad v okně O programu."
            : omezeni.JeModulServis
                ? omezeni.JeLimitZkusebniVerze
                    ? "Dosáhli jste limitu zkušebního modulu Servis (10 servisních zakázek). Aktivujte modul Servis v okně O programu."
                    : "Licence neobsahuje modul Servis. Aktivujte modul Servis v okně O programu."
                : omezeni.JeLimitZkusebniVerze
                    ? ZpravaZkusebniLimitu
                    : "Licence neobsahuje modul Agenda. Program zůstává v režimu pro čtení a zálohování. Aktivujte modul Agenda v okně O programu.";

        if (MessageBox.Show(vlastnik, zprava + "\n\nChcete nyní otevřít okno O programu a zadat licenční klíč?", "Ukládání není dostupné",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            var okno = new OProgramuOkno("Verze " + AktualizaceSluzba.ZiskatAktualniVerziAplikace())
            {
                Owner = vlastnik ?? Application.Current.MainWindow
            };
            okno.ShowDialog();
        }

        return true;
    }

    private static ZapisZakazanLicenciException? NajitOmezeniZkusebniVerze(Exception chyba)
    {
        // Walks the InnerException chain from the outermost exception, and the first restriction
        // found wins.
        for (var aktualni = chyba; aktualni is not null; aktualni = aktualni.InnerException!)
        {
            if (aktualni is ZapisZakazanLicenciException omezeni)
            {
                return omezeni;
            }
        }

        return null;
    }
}
