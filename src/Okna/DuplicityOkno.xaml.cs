/*
 * Loads every address-book contact, passes them to DuplicitySpravce.NajitDuplicity, and turns the
 * returned groups into one grid row for each contact after the first in its group. Each row also
 * stores the first contact's Id as its main record. The constructor builds this list, and it is
 * built again after each confirmed merge, so the grid shows what the database holds once
 * SloucitKontakty returns. Merging works only on the single selected row, using the Id pair stored
 * in that row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// One grid row: Id is the duplicate contact and HlavniId is the first contact of its group,
    /// which it would be merged into; the string properties are display text only.
    /// </summary>
    public class ViewModelDuplicity
    {
        public int Id { get; set; }
        public int HlavniId { get; set; }
        public string KriteriumShody { get; set; } = string.Empty;
        public string Hodnota { get; set; } = string.Empty;
        public string Nazev { get; set; } = string.Empty;
        public string Identifikace { get; set; } = string.Empty;
        public string Mesto { get; set; } = string.Empty;
    }

    public partial class DuplicityOkno : Window
    {
        /// <summary>
        /// Holds the contacts from the latest load and is replaced on every reload.
        /// </summary>
        private List<Kontakt> _vsechnyKontakty = new List<Kontakt>();

        public DuplicityOkno()
        {
            InitializeComponent();
            NacistDuplicity();
        }

        private void NacistDuplicity()
        {
            using (var db = new UcetniDatabaze())
            {
                db.Inicializovat();
                _vsechnyKontakty = db.Adresar.ToList();

                var nalezeneDuplicity = DuplicitySpravce.NajitDuplicity(_vsechnyKontakty);
                var viewModely = new List<ViewModelDuplicity>();

                foreach (var skupina in nalezeneDuplicity)
                {
                    // První kontakt v seznamu dané skupiny budeme ukládat jako "hlavní" referenci.
                    // Ostatní kontakty v dané skupině zobrazíme v tabulce (tj. skupina.Kontakty.Skip(1))
                    var hlavniKontakt = skupina.Kontakty.First();

                    // A group of three contacts gives two rows, both with HlavniId set to the
                    // first contact; a group with only one contact gives none.
                    foreach (var dupKontakt in skupina.Kontakty.Skip(1))
                    {
                        // Identifikace shows the ICO, falls back to the phone number when the ICO
                        // is null or empty, and is empty when both are missing.
                        viewModely.Add(new ViewModelDuplicity
                        {
                            Id = dupKontakt.Id,
                            HlavniId = hlavniKontakt.Id,
                            KriteriumShody = skupina.KriteriumShody,
                            Hodnota = skupina.Hodnota,
                            Nazev = dupKontakt.Nazev + " (Dupl. k: " + hlavniKontakt.Nazev + ")",
                            Identifikace = string.IsNullOrEmpty(dupKontakt.Ico) ? (dupKontakt.Telefon ?? "") : dupKontakt.Ico,
                            Mesto = dupKontakt.Mesto ?? ""
                        });
                    }
                }

                // Assigning a new list replaces the grid's rows, which is how the refresh after a
                // merge shows up.
                TabulkaDuplicit.ItemsSource = viewModely;

                // Because this runs on every reload, the message also appears right after the last
                // duplicate has been merged.
                if (viewModely.Count == 0)
                {
                    MessageBox.Show("V adresáři nebyly nalezeny žádné duplicitní kontakty.", "Kontrola duplicit", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void BtnSloucit_Click(object sender, RoutedEventArgs e)
        {
            if (TabulkaDuplicit.SelectedItem is ViewModelDuplicity vybrano)
            {
                var odpoved = MessageBox.Show(
                    $"Opravdu chcete sloučit tento kontakt do hlavního záznamu?\nVšechny doklady budou bezpečně přepojeny a duplicitní záznam smazán.",
                    "Potvrzení sloučení",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (odpoved == MessageBoxResult.Yes)
                {
                    // Both Ids come from the row as it was loaded, so the merge acts on the state
                    // shown at the last refresh.
                    DuplicitySpravce.SloucitKontakty(vybrano.HlavniId, vybrano.Id);
                    MessageBox.Show("Kontakty byly úspěšně sloučeny.", "Hotovo", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Every row is rebuilt from the database rather than only the merged row being
                    // removed.
                    NacistDuplicity();
                }
            }
            else
            {
                // Reached whenever nothing is selected, including when the grid is empty.
                MessageBox.Show("Vyberte prosím duplicitní kontakt ze seznamu ke sloučení.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnZavrit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
