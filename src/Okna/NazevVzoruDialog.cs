/*
 * Builds a small modal name prompt entirely in code. It returns the trimmed name the user
 * confirms, or null when the dialog is cancelled or closed. The window, its three-row grid and its
 * buttons are created anew on each call, and the result leaves the click handler through a
 * captured local.
 */
using System.Windows;
using System.Windows.Controls;

namespace Účetní.Okna;

public static class NazevVzoruDialog
{
    public static string? Zobrazit(Window? vlastnik, string titulek, string popisek, string vychoziNazev)
    {
        var okno = new Window
        {
            Title = titulek,
            Owner = vlastnik,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = vlastnik == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        var obsah = new Grid { Margin = new Thickness(16) };
        obsah.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        obsah.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        obsah.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var vysvetleni = new TextBlock
        {
            Text = popisek,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(vysvetleni, 0);

        var pole = new TextBox
        {
            Text = vychoziNazev,
            Padding = new Thickness(6, 5, 6, 5),
            Margin = new Thickness(0, 0, 0, 14)
        };
        Grid.SetRow(pole, 1);

        var tlacitka = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(tlacitka, 2);
        // IsDefault lets Enter trigger the save, and IsCancel lets Esc close the dialog with a
        // false result.
        var ulozit = new Button
        {
            Content = "⭐ Uložit vzor",
            IsDefault = true,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            FontWeight = FontWeights.SemiBold
        };
        var storno = new Button
        {
            Content = "Storno",
            IsCancel = true,
            Padding = new Thickness(14, 6, 14, 6)
        };
        // The shared button styles are applied only if the application defines them; otherwise the
        // buttons keep the default look.
        if (Application.Current?.TryFindResource("TlacitkoPozitivniZelene") is Style styl)
            ulozit.Style = styl;
        if (Application.Current?.TryFindResource("TlacitkoNegativniCervene") is Style stornoStyl)
            storno.Style = stornoStyl;

        string? vysledek = null;
        ulozit.Click += (_, _) =>
        {
            var nazev = pole.Text.Trim();
            // A blank entry such as "   " trims to empty, shows a warning and keeps the dialog
            // open. An entry such as "  Faktury " returns "Faktury".
            if (string.IsNullOrWhiteSpace(nazev))
            {
                MessageBox.Show(okno, "Zadejte název vzoru.", titulek, MessageBoxButton.OK, MessageBoxImage.Warning);
                pole.Focus();
                return;
            }
            vysledek = nazev;
            // Setting DialogResult on a modal window closes it, so ShowDialog returns true.
            okno.DialogResult = true;
        };

        tlacitka.Children.Add(ulozit);
        tlacitka.Children.Add(storno);
        obsah.Children.Add(vysvetleni);
        obsah.Children.Add(pole);
        obsah.Children.Add(tlacitka);
        okno.Content = obsah;
        okno.Loaded += (_, _) =>
        {
            // Because the default name is selected, typing replaces it instead of appending to it.
            pole.Focus();
            pole.SelectAll();
        };

        return okno.ShowDialog() == true ? vysledek : null;
    }
}
