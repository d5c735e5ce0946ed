/*
 * Splash window that shows the application version at the top and the current step of the startup
 * sequence at the bottom. It refuses to close until Dokoncit has been called.
 */
using System.Windows;

namespace Účetní.Okna
{
    /// <summary>
    /// Úvodní okno zobrazené při samotném spuštění aplikace.
    /// </summary>
    /// <remarks>
    /// Okno nelze zavřít, dokud není zavolána metoda <see cref="Dokoncit"/>.
    /// </remarks>
    public partial class StartovaciOkno : Window
    {
        private bool _dokonceno;

        public StartovaciOkno()
        {
            InitializeComponent();
            TxtVerze.Text = "Verze " + Účetní.Sluzby.AktualizaceSluzba.ZiskatAktualniVerziAplikace();
        }

        /// <summary>
        /// Zobrazí aktuální krok postupu připojení v dolní části obrazovky.
        /// </summary>
        public void NastavitStav(string stav)
        {
            // Invoke runs the update on the window's own thread, so code running on another thread
            // can report progress. The caller waits until the text has been set.
            Dispatcher.Invoke(() => TxtStav.Text = stav, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Oznámí, že načítání bylo dokončeno, a teprve po něm dovolí okno zavřít.
        /// </summary>
        internal void Dokoncit()
        {
            _dokonceno = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Every close attempt is cancelled until Dokoncit sets the flag, so the window cannot
            // disappear before loading has finished.
            if (!_dokonceno)
            {
                e.Cancel = true;
            }
            base.OnClosing(e);
        }
    }
}
