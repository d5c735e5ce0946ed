/*
 * Works only through its single button, and NovaDatabaze is meaningful only after ShowDialog
 * returns true.
 */
using System.Windows;

namespace Účetní.Okna;

public partial class PrvniSpusteniOkno : Window
{
    public bool NovaDatabaze { get; private set; }

    public PrvniSpusteniOkno()
    {
        InitializeComponent();
    }

    private void Vybrat_Click(object sender, RoutedEventArgs e)
    {
        var okno = new ZachranaDatabazeOkno(null, null) { Owner = this };
        // A cancelled rescue dialog keeps this window open, so the button can be pressed again.
        if (okno.ShowDialog() != true)
            return;

        NovaDatabaze = okno.NovaDatabaze;
        DialogResult = true;
    }
}
