/*
 * Lets the user pick one active posting template of a single movement type and returns its id
 * through PredkontaceId. The combo box is reloaded from the database when the dialog is built,
 * after the "Nová…" dialog closes, and whenever PredkontaceSluzba raises PredkontaceZmeneny. The
 * handler is removed on Closed, so a closed window stops reloading. Each reload keeps a preferred
 * id if it is still listed, otherwise the previous selection, otherwise it clears the selection.
 * Changing the selection refreshes the tax-effect text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class VyberPredkontaceOkno : Window
    {
        private readonly string _typPohybu;

        /// <summary>
        /// Set only when Použít is pressed with a template selected.
        /// </summary>
        public int? PredkontaceId { get; private set; }

        public VyberPredkontaceOkno(string typPohybu, int? aktualniPredkontaceId = null)
        {
            InitializeComponent();

            _typPohybu = typPohybu;
            // This must run after InitializeComponent because it fills CmbPredkontace.
            NacistPredkontace(aktualniPredkontaceId);

            PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
            Closed += (_, _) => PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;
        }

        private void OnPredkontaceZmeneny(int? novaId)
        {
            NacistPredkontace(novaId);
        }

        private void NacistPredkontace(int? preferovaneId = null)
        {
            // The current id is read before ItemsSource is replaced, since the new list can drop
            // the selection.
            int? puvodniId = CmbPredkontace.SelectedValue is int id ? id : null;

            using var db = new UcetniDatabaze();

            // Loaded without tracking, because the context is disposed right after the read.
            var data = db.Predkontace
                .AsNoTracking()
                .Where(p => p.Aktivni && p.TypPohybu == _typPohybu)
                .OrderBy(p => p.Zkratka)
                .ToList();

            CmbPredkontace.ItemsSource = data;

            // For example, if the preferred id is 7 and it is listed, 7 is selected. If 7 is
            // inactive or of another type but the previous id 3 is still listed, 3 is selected.
            // Otherwise nothing is selected.
            if (preferovaneId.HasValue && data.Any(p => p.Id == preferovaneId.Value))
            {
                CmbPredkontace.SelectedValue = preferovaneId.Value;
            }
            else if (puvodniId.HasValue && data.Any(p => p.Id == puvodniId.Value))
            {
                CmbPredkontace.SelectedValue = puvodniId.Value;
            }
            else
            {
                CmbPredkontace.SelectedValue = null;
            }
        }

        private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
        {
            var okno = new PredkontaceOkno { Owner = this };
            okno.ShowDialog();

            // PosledniUlozeneId may be null when nothing was saved, and then the earlier selection
            // is kept if it is still listed.
            NacistPredkontace(okno.PosledniUlozeneId);
        }

        private void CmbPredkontace_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards the case where the handler runs before TxtDopad has been assigned.
            if (TxtDopad == null)
                return;

            if (CmbPredkontace.SelectedItem is Predkontace p)
            {
                TxtDopad.Text = $"{p.DanovyDopadPopis} {p.TypPohybuPopis.ToLowerInvariant()} – {p.SloupecDeniku}";
                // Green marks tax-relevant templates and steel blue the others. Clearing the text
                // leaves the colour unchanged.
                TxtDopad.Foreground = p.JeDanovy
                    ? System.Windows.Media.Brushes.ForestGreen
                    : System.Windows.Media.Brushes.SteelBlue;
            }
            else
            {
                TxtDopad.Text = string.Empty;
            }
        }

        private void BtnPouzit_Click(object sender, RoutedEventArgs e)
        {
            // Without a selection the dialog stays open and PredkontaceId keeps its value.
            if (CmbPredkontace.SelectedItem is not Predkontace vybrana)
            {
                MessageBox.Show(this, "Vyberte předkontaci.", "Předkontace",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PredkontaceId = vybrana.Id;
            DialogResult = true;
        }
    }
}
