/*
 * Defines four colour themes that a table header can be given.
 */
using System.Windows;
using System.Windows.Controls;

namespace Účetní.OvladaciPrvky;

/// <summary>
/// Barevný motiv hlavičky tabulky.
/// </summary>
public enum MotivHlavickyTabulky
{
    ModraObchod,
    ZelenaPenize,
    IndigovaNastaveni,
    JantarovaProvoz
}
