/*
 * Code-behind for the feedback dialog; the constructor only loads the XAML layout.
 */
using System.Windows;

namespace Účetní.Okna;

public partial class PodnetAutoroviOkno : Window
{
	public PodnetAutoroviOkno()
	{
		InitializeComponent();
	}
}
