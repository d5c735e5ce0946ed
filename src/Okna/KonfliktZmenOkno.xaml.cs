/*
 * Lets the user settle a save conflict one field at a time. The caller passes a list of
 * KonfliktPoleZaznamu objects, and the grid is bound to those same objects. Each choice is stored
 * in PonechatLokalni on the object itself, so the caller reads the decisions from its own list
 * once the dialog returns true.
 */
using System.Collections.Generic;
using System.Windows;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// Zobrazí seznam polí, u kterých došlo ke konfliktu uložení
    /// (změnila se v záznamu v databázi i v lokální kopii),
    /// a umožní rozhodnout pro každé samostatně, kterou hodnotu ponechat.
    /// </summary>
    public partial class KonfliktZmenOkno : Window
    {
        private readonly IReadOnlyList<KonfliktPoleZaznamu> _konflikty;

        public KonfliktZmenOkno(IReadOnlyList<KonfliktPoleZaznamu> konflikty)
        {
            InitializeComponent();
            _konflikty = konflikty;
            TabulkaKonfliktu.ItemsSource = _konflikty;
        }

        private void BtnVseMoje_Click(object sender, RoutedEventArgs e)
        {
            // Sets the flag on every conflict at once so local values win. The per-row choices in
            // the grid act on the same objects, so those rows are changed too.
            foreach (var konflikt in _konflikty)
                konflikt.PonechatLokalni = true;
        }

        private void BtnVseDatabaze_Click(object sender, RoutedEventArgs e)
        {
            foreach (var konflikt in _konflikty)
                konflikt.PonechatLokalni = false;
        }

        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog. True tells the caller to apply the flags
            // stored in _konflikty.
            DialogResult = true;
        }
    }
}
