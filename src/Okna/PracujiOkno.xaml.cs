/*
 * Shows a small modeless notice while a long operation runs on the UI thread. Zobrazit creates and
 * shows the window and returns an IDisposable. Disposing it closes the window, so a caller holding
 * it in a using block removes the notice even when its work throws.
 */
using System;
using System.Windows;

namespace Účetní.Okna
{
    /// <summary>
    /// Okno zobrazované během probíhající operace; zavře se uvolněním vráceného objektu.
    /// </summary>
    public partial class PracujiOkno : Window
    {
        private sealed class ZobrazenePracujiOkno : IDisposable
        {
            private readonly PracujiOkno _okno;
            /// <summary>
            /// Makes Dispose idempotent, so the window is closed at most once.
            /// </summary>
            private bool _zavreno;
            public ZobrazenePracujiOkno(PracujiOkno okno) { _okno = okno; }
            public void Dispose()
            {
                if (_zavreno) return;
                _zavreno = true;
                // Any exception from Close is ignored, so disposing never throws.
                try { _okno.Close(); } catch { }
            }
        }

        public PracujiOkno(string nadpis = "Program pracuje…", string detail = "Prosím vyčkejte, ukládám nastavení a data…")
        {
            InitializeComponent();
            // Blank texts fall back to generic wording; a blank detail gets the shorter text, not
            // the parameter default.
            TxtNadpis.Text = string.IsNullOrWhiteSpace(nadpis) ? "Program pracuje…" : nadpis;
            TxtDetail.Text = string.IsNullOrWhiteSpace(detail) ? "Prosím vyčkejte…" : detail;
        }

        public static IDisposable Zobrazit(Window vlastnik = null, string nadpis = "Program pracuje…", string detail = "Prosím vyčkejte, ukládám nastavení a data…")
        {
            var okno = new PracujiOkno(nadpis, detail);
            // An owner is used only when it is loaded and visible; otherwise the notice is centred
            // on the screen.
            if (vlastnik != null && vlastnik.IsLoaded && vlastnik.IsVisible)
            {
                okno.Owner = vlastnik;
                okno.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                okno.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            okno.Show();
            // Waits until the dispatcher has processed queued work down to Render priority, so the
            // notice is drawn before the caller continues working on the same thread.
            okno.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            return new ZobrazenePracujiOkno(okno);
        }
    }
}
