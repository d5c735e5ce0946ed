/*
 * A clear button bound through Cil to a search box. It watches the box's text to show itself only
 * while the box has text, and it clears the box on click or on Esc. Changing Cil moves the event
 * handlers from the old box to the new one, so only the current box drives the button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Účetní.OvladaciPrvky;

/// <summary>
/// Tlačítko, které vymaže hledací pole; zobrazí se jen tehdy, když pole má obsah. Pole lze vymazat i klávesou Esc.
/// </summary>
public sealed class VymazatHledani : Button
{
    /// <summary>
    /// Pole hledání, k němuž se tlačítko vztahuje; bez něj je skryté.
    /// </summary>
    public static readonly DependencyProperty CilProperty =
        DependencyProperty.Register(
            nameof(Cil),
            typeof(TextBox),
            typeof(VymazatHledani),
            new PropertyMetadata((object?)null, CilZmenen));

    public VymazatHledani()
    {
        Content = "✕";
        ToolTip = "Vymazat hledání (Esc)";
        SetValue(AutomationProperties.NameProperty, "Vymazat hledání");
        Padding = new Thickness(5, 2, 5, 2);
        Margin = new Thickness(4, 0, 0, 0);
        VerticalAlignment = VerticalAlignment.Center;
        // Starts hidden until a target with text is assigned.
        Visibility = Visibility.Collapsed;
    }

    public TextBox? Cil
    {
        get => (TextBox?)GetValue(CilProperty);
        set => SetValue(CilProperty, value);
    }

    private static void CilZmenen(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tento = (VymazatHledani)d;
        // Unhooking the old box stops its edits and keys from still affecting this button after
        // the target changes.
        if (e.OldValue is TextBox stare)
        {
            stare.TextChanged -= tento.TextZmenen;
            stare.PreviewKeyDown -= tento.KlavesaStisknuta;
        }

        if (e.NewValue is TextBox nove)
        {
            nove.TextChanged += tento.TextZmenen;
            nove.PreviewKeyDown += tento.KlavesaStisknuta;
        }

        tento.AktualizovatViditelnost();
    }

    private void TextZmenen(object sender, TextChangedEventArgs e) => AktualizovatViditelnost();

    private void AktualizovatViditelnost() =>
        Visibility = Cil?.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    private void KlavesaStisknuta(object sender, KeyEventArgs e)
    {
        // Esc is handled only when there is text to clear, so in an empty box it stays unhandled
        // and can reach other handlers.
        if (e.Key != Key.Escape || Cil is not { Text.Length: > 0 })
            return;

        Vymazat();
        e.Handled = true;
    }

    protected override void OnClick()
    {
        base.OnClick();
        Vymazat();
    }

    private void Vymazat()
    {
        // Does nothing without a target. Focus goes back to the box so typing can continue.
        if (Cil is not { } pole)
            return;

        pole.Clear();
        pole.Focus();
    }
}
