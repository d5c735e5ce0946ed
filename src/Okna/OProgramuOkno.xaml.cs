/*
 * The About window: the version passed by the caller, the licence state read from the agenda,
 * and the licence key entry that SpravaLicenceSluzba.Aktivovat checks against the company IČO.
 */
using System.Windows;
using Účetní.Databaze;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class OProgramuOkno : Window
{
    public OProgramuOkno(string verze)
    {
        InitializeComponent();
        TxtVerze.Text = verze;
        using var db = new UcetniDatabaze();
        // The licence state is read once, when the window opens.
        ZobrazitLicenci(new SpravaLicenceSluzba(db));
    }

    private void ZobrazitLicenci(SpravaLicenceSluzba licence)
    {
        // In trial mode, the counts of invoices, journal rows and asset records are shown against
        // the trial limits. With a licence, the active modules are listed instead.
        var (faktury, denik, majetek) = licence.PocetZkusebnichZaznamu();
        TxtLicence.Text = licence.JeZkusebniRezim
            ? "Zkušební verze\n" + SpravaLicenceSluzba.PopisZkusebnichLimitu(faktury, denik, majetek)
            : "Licence: " + licence.PopisAktivnichModulu;
    }

    private void Aktivovat_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var db = new UcetniDatabaze();
            var licence = new SpravaLicenceSluzba(db);
            // A rejected key arrives as ArgumentException and is shown as a warning. After
            // success, the display is refreshed from the same service instance.
            licence.Aktivovat(TxtKlic.Text);
            ZobrazitLicenci(licence);
            MessageBox.Show(this, "Licence byla aktivována.", "O programu", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(this, ex.Message, "O programu", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Podnet_Click(object sender, RoutedEventArgs e) => new PodnetAutoroviOkno { Owner = this }.ShowDialog();
}
