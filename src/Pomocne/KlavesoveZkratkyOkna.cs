/*
 * Attached properties that give a button of a window its minimal width and height.
 */
using System.Windows;

namespace Účetní.Pomocné;

/// <summary>
/// Přídavné vlastnosti tlačítek okna — minimální šířka a výška.
/// </summary>
public static class KlavesoveZkratkyOkna
{
    public static readonly DependencyProperty MinSirkaProperty = DependencyProperty.RegisterAttached(
        "MinSirka",
        typeof(double),
        typeof(KlavesoveZkratkyOkna),
        new PropertyMetadata(0d, (d, e) => { if (d is FrameworkElement prvek) prvek.MinWidth = (double)e.NewValue; }));

    public static readonly DependencyProperty MinVyskaProperty = DependencyProperty.RegisterAttached(
        "MinVyska",
        typeof(double),
        typeof(KlavesoveZkratkyOkna),
        new PropertyMetadata(0d, (d, e) => { if (d is FrameworkElement prvek) prvek.MinHeight = (double)e.NewValue; }));

    public static double GetMinSirka(DependencyObject obj) => (double)obj.GetValue(MinSirkaProperty);

    public static void SetMinSirka(DependencyObject obj, double value) => obj.SetValue(MinSirkaProperty, value);

    public static double GetMinVyska(DependencyObject obj) => (double)obj.GetValue(MinVyskaProperty);

    public static void SetMinVyska(DependencyObject obj, double value) => obj.SetValue(MinVyskaProperty, value);
}
