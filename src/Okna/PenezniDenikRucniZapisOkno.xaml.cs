/*
 * Checks the manual cash-book entry form field by field and stops at the first invalid one. It
 * then confirms in the database that the entry's year is set up and not locked. Only then does it
 * build the record into Vysledek and set DialogResult to true.
 */
using Účetní.Databaze;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class PenezniDenikRucniZapisOkno : Window
{
	/// <summary>
	/// Stays null unless every check in BtnUlozit_Click passes.
	/// </summary>
	public PenezniDenikZaznam? Vysledek { get; private set; }

	public PenezniDenikRucniZapisOkno()
	{
		InitializeComponent();
		DpDatum.SelectedDate = NastaveniProgramu.PracovniDatum;
	}

	private void BtnUlozit_Click(object sender, RoutedEventArgs e)
	{
		if (DpDatum.SelectedDate is not DateTime datum)
		{
			Chyba("Vyberte datum zápisu.", DpDatum);
			return;
		}
		// && binds tighter than ||, so the zero check applies after either parse; a failed parse
		// leaves castka at 0, which is also rejected. The invariant fallback accepts "12.50" when
		// the current culture uses a decimal comma.
		if (!decimal.TryParse(TxtCastka.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var castka)
			&& !decimal.TryParse(TxtCastka.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out castka)
			|| castka <= 0)
		{
			Chyba("Zadejte platnou částku větší než nula.", TxtCastka);
			return;
		}
		// The string pattern matches the XAML item labels "Příjem" and "Výdej".
		if (CmbSmer.SelectedItem is not ComboBoxItem { Content: string smer })
		{
			Chyba("Vyberte směr pohybu.", CmbSmer);
			return;
		}
		if (string.IsNullOrWhiteSpace(TxtPopis.Text))
		{
			Chyba("Vyplňte popis zápisu.", TxtPopis);
			return;
		}

		using (var db = new UcetniDatabaze())
		{
			db.Inicializovat(vynutit: false);
			// The context is disposed before the record is built, so nothing is written here.
			if (AgendaSluzba.JeRokUzamceny(db, datum.Year) || AgendaSluzba.NacistAgenduProRok(db, datum.Year) is null)
			{
				MessageBox.Show($"Účetní rok {datum.Year} není založen nebo je uzamčen. Ruční zápis nelze uložit.", "Účetní rok není dostupný", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
		}

		// Any label other than "Výdej" maps to "Prijem".
		string smerDb = smer == "Výdej" ? "Vydej" : "Prijem";
		Vysledek = new PenezniDenikZaznam
		{
			UcetniRok = datum.Year,
			Datum = datum.Date,
			CisloDokladu = string.IsNullOrWhiteSpace(TxtCisloDokladu.Text) ? "RUČNÍ" : TxtCisloDokladu.Text.Trim(),
			Popis = TxtPopis.Text.Trim(),
			Castka = decimal.Round(castka, 2),
			Smer = smerDb,
			JeDanovy = ChkJeDanovy.IsChecked == true,
			SloupecDeniku = TxtSloupecDeniku.Text.Trim(),
			ZdrojAgenda = "Rucni",
			PrijemCelkem = smerDb == "Prijem" ? decimal.Round(castka, 2) : 0,
			VydajCelkem = smerDb == "Vydej" ? decimal.Round(castka, 2) : 0
		};
		// Setting DialogResult closes a dialog shown with ShowDialog.
		DialogResult = true;
	}

	private static void Chyba(string zprava, Control ovladac)
	{
		MessageBox.Show(zprava, "Neplatné údaje", MessageBoxButton.OK, MessageBoxImage.Warning);
		ovladac.Focus();
	}
}
