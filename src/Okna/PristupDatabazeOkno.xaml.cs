/*
 * Collects an IČO for first-time key setup or for unlocking, depending on the constructor flag,
 * which sets all captions. Confirming runs the text through NormalizovatIco. The dialog closes
 * with a true result only when that call succeeds, and Ico then holds the normalised form.
 */
using System;
using System.Windows;

namespace Účetní.Okna;

public partial class PristupDatabazeOkno : Window
{
    public string Ico { get; private set; } = string.Empty;

    public PristupDatabazeOkno(bool nastaveniNovehoKlice)
    {
        InitializeComponent();
        Title = nastaveniNovehoKlice ? "Nastavení přístupu k databázi" : "Odemknutí databáze";
        TxtNadpis.Text = Title;
        TxtVysvetleni.Text = nastaveniNovehoKlice
            ? "Zadejte IČO firmy. Použije se k odvození klíče pro novou databázi."
            : "Zadejte IČO firmy použité při vytvoření databáze.";
        TxtUpozorneni.Text = "Nepoužívá se uživatelské heslo. Protože IČO je veřejný údaj, šifrování poskytuje pouze slabou ochranu před cíleným přístupem. IČO si bezpečně zaznamenejte; bez něj nelze databázi otevřít.";
        BtnPotvrdit.Content = nastaveniNovehoKlice ? "Pokračovat" : "Odemknout";
    }

    private void Potvrdit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Ico = Sluzby.SifrovaniDatabazeSluzba.NormalizovatIco(TxtIco.Text);
            DialogResult = true;
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException leaves Ico unchanged and the dialog open, so callers should
            // read Ico only after ShowDialog returns true.
            MessageBox.Show(this, ex.Message, "Neplatné IČO", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtIco.Focus();
        }
    }
}
