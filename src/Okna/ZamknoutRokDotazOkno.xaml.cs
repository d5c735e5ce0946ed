/*
 * Asks whether to lock an accounting year, and fills every text in the window from the year passed
 * to the constructor.
 */
using System.Windows;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class ZamknoutRokDotazOkno : Window
{
    public ZamknoutRokDotazOkno(int ucetniRok)
    {
        InitializeComponent();

        Title = $"Zamknout účetní rok {ucetniRok}?";
        TxtNadpis.Text = $"Podklady pro daňové přiznání za rok {ucetniRok} byly vygenerovány";
        TxtPodnadpis.Text = $"Chcete zamknout účetní rok {ucetniRok} proti úpravám dokladů?";
        TxtPopis.Text = $"Po uzamčení účetního roku {ucetniRok} program ochrání faktury, bankovní a pokladní doklady i zápisy v peněžním deníku tohoto roku před nechtěnou změnou po odevzdání podkladů pro daňové přiznání.";
        BtnZamknout.Content = $"🔒 Ano, zamknout rok {ucetniRok}";
    }

    private void BtnZamknout_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal dialog and returns true. Closing the window any
        // other way makes ShowDialog return false.
        DialogResult = true;
    }
}
