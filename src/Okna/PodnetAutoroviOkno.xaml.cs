/*
 * Code-behind for the feedback dialog; the constructor only loads the XAML layout, and Odeslat
 * hands the message to the e-mail client addressed to the author.
 */
using System.Windows;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class PodnetAutoroviOkno : Window
{
	public PodnetAutoroviOkno()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The type prefixes the subject; with "Přiložit log" the newest crash log is named in the
	/// message. The window closes only when the e-mail client was opened.
	/// </summary>
	private void Odeslat_Click(object sender, RoutedEventArgs e)
	{
		string typ = CmbTyp.Text.Trim();
		string predmet = (typ.Length > 0 ? "[" + typ + "] " : string.Empty) + TxtPredmet.Text.Trim();
		if (DiagnostikaChybSluzba.OtevritEmailAutorovi(predmet, TxtPopis.Text, ChkLog.IsChecked == true ? DiagnostikaChybSluzba.PosledniLog() : null))
			DialogResult = true;
	}
}
