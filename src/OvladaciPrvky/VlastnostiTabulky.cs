/*
 * Defines an inheritable attached property that picks the header theme for tables.
 */
using System.Windows;

namespace Účetní.OvladaciPrvky;

/// <summary>
/// Přídavné vlastnosti pro DataGrid — motiv hlavičky.
/// </summary>
public static class VlastnostiTabulky
{
    /// <summary>
    /// Because of the Inherits flag, a value set on a container reaches every descendant that does
    /// not set its own. Without any value, ModraObchod is used.
    /// </summary>
    public static readonly DependencyProperty MotivHlavickyProperty = DependencyProperty.RegisterAttached(
        "MotivHlavicky",
        typeof(MotivHlavickyTabulky),
        typeof(VlastnostiTabulky),
        new FrameworkPropertyMetadata(MotivHlavickyTabulky.ModraObchod, FrameworkPropertyMetadataOptions.Inherits));

    public static MotivHlavickyTabulky GetMotivHlavicky(DependencyObject obj) =>
        (MotivHlavickyTabulky)obj.GetValue(MotivHlavickyProperty);

    public static void SetMotivHlavicky(DependencyObject obj, MotivHlavickyTabulky value) =>
        obj.SetValue(MotivHlavickyProperty, value);
}
