using System.Windows;
using System.Windows.Media;

namespace Účetní.Sluzby
{
    /// <summary>Jedna paleta barev motivu.</summary>
    public sealed record PaletaMotivu(
        string Id,
        string Nazev,
        bool JeTmavy,
        Color PozadiPlochy,
        Color PozadiPanelu,
        Color PozadiListy,
        Color PozadiVstupu,
        Color PozadiTabulky,
        Color RadekSudy,
        Color RadekHover,
        Color RadekVyber,
        Color TextVyber,
        Color LinkaTabulky,
        Color TextHlavni,
        Color TextTlumeny,
        Color Akcent,
        Color TextNaAkcentu,
        Color Ramecek,
        double KontrastTextuNaPlose);
}
