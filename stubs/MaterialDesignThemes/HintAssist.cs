// Stand-in for MaterialDesignThemes (not served): the HintAssist.Hint attached property that
// Okna/SkladovaPolozkaEditOkno.xaml sets, under the XAML namespace the view names. It stores the hint only.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
}
