/*
 * Shutdown progress window with one text row for each of three steps: saving state, backup, and
 * releasing the lock. NastavitKrok sets a row's text and colour from the step number and its
 * state. Dokoncit stops the indeterminate progress bar at full and is the only way to let the
 * window close.
 */
using System;
using System.Windows;

namespace Účetní.Okna
{
    /// <summary>
    /// Okno zobrazené při zavření programu: ukazuje postup jednotlivých kroků ukončení.
    /// </summary>
    public partial class UkoncovaciOkno : Window
    {
        public UkoncovaciOkno()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nastaví stav konkrétního kroku ukončovací animace.
        /// <paramref name="krok"/>: 1 uložení stavu, 2 záloha, 3 uvolnění zámku.
        /// </summary>
        internal void NastavitKrok(int krok, StavUkoncovani stav)
        {
            // A step outside 1 to 3 throws here, before any row is changed.
            var radek = krok switch
            {
                1 => TxtPristup,
                2 => TxtZaloha,
                3 => TxtZamek,
                _ => throw new ArgumentOutOfRangeException(nameof(krok))
            };
            // Only steps 1 and 2 are named here. Any other value reaching this switch is step 3,
            // because the previous switch already threw for the rest.
            string text = krok switch
            {
                1 => "Uložení stavu a zápis posledního přístupu",
                2 => "Vytvoření automatické zálohy databáze (.zal)",
                _ => "Uvolnění cloudového zámku (.lock) a uzavření databáze"
            };
            // Preskoceno ignores the step text and writes the fixed backup-skipped message into
            // whichever row was chosen.
            radek.Text = stav switch
            {
                StavUkoncovani.Probiha => $"◌  {text} – probíhá",
                StavUkoncovani.Hotovo => $"✓  {text} – hotovo",
                StavUkoncovani.Varovani => $"⚠  {text} – varování",
                StavUkoncovani.Preskoceno => "Záloha přeskočena (nebyly provedeny žádné změny)",
                _ => throw new ArgumentOutOfRangeException(nameof(stav))
            };
            // Unknown states already threw above, so the DarkOrange default is reached only by
            // Varovani.
            radek.Foreground = stav switch
            {
                StavUkoncovani.Probiha => System.Windows.Media.Brushes.SteelBlue,
                StavUkoncovani.Hotovo => System.Windows.Media.Brushes.SeaGreen,
                StavUkoncovani.Preskoceno => System.Windows.Media.Brushes.Gray,
                _ => System.Windows.Media.Brushes.DarkOrange
            };
        }

        /// <summary>
        /// Set by Dokoncit and read by OnClosing.
        /// </summary>
        private bool _dokonceno;

        /// <summary>
        /// Zobrazí dokončený průběh a dovolí okno zavřít.
        /// </summary>
        internal void Dokoncit()
        {
            _dokonceno = true;
            // Switching off indeterminate mode is needed before the bar can show Value 100 as
            // full.
            Prubeh.IsIndeterminate = false;
            Prubeh.Value = 100;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Okno nelze zavřít, dokud ukončovací sekvence nezavolá Dokoncit.
            if (!_dokonceno)
                e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
