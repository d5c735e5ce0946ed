using System.Windows;
using Účetní.Sluzby;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Účetní.Okna;

/// <summary>
/// Volba při prvním spuštění aplikace.
/// </summary>
public enum VolbaPrvnihoSpusteni
{
    /// <summary>Uživatel se rozhodl vytvořit novou databázi.</summary>
    Nova,
    /// <summary>Uživatel se rozhodl obnovit databázi ze zálohy.</summary>
    Obnovit
}
