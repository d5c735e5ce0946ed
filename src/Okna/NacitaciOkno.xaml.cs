/*
 * Shows a small borderless window with a message and an indeterminate progress bar in three ways.
 * The first covers opening another window or dialog, tracked in one static slot. The second runs
 * work on the thread pool and closes the window when the work finishes. The third returns an
 * `IDisposable` that closes the window on `Dispose`. `VytvoritAZobrazit` creates each window, and
 * every call first closes the currently tracked "opening" window. The opening window closes when
 * the target first renders or closes, or on failure, whichever comes first.
 */
using System.Windows;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class NacitaciOkno : Window
{
    /// <summary>
    /// Holds at most one "opening" window. It is cleared when that window is closed through
    /// `ZavritOteviraci`, and replaced by the next `OtevritDialog` or `OtevritOkno` call.
    /// </summary>
    private static NacitaciOkno? _aktivniOteviraciOkno;

    public NacitaciOkno(string zprava = "Načítám data…")
    {
        InitializeComponent();
        TxtZprava.Text = string.IsNullOrWhiteSpace(zprava) ? "Načítám data…" : zprava;
    }

    public void NastavitZpravu(string zprava)
    {
        if (string.IsNullOrWhiteSpace(zprava)) return;
        // Callers on a background thread are marshalled to the window's dispatcher asynchronously,
        // so they do not wait for the text to change.
        if (Dispatcher.CheckAccess())
        {
            TxtZprava.Text = zprava;
        }
        else
        {
            Dispatcher.BeginInvoke(() => TxtZprava.Text = zprava);
        }
    }

    private static void ZavritOteviraci(NacitaciOkno? oteviraci)
    {
        if (oteviraci == null) return;

        // The slot is cleared only if it still holds this window. Closing an older window
        // therefore does not forget a newer one.
        if (ReferenceEquals(_aktivniOteviraciOkno, oteviraci))
        {
            _aktivniOteviraciOkno = null;
        }

        try
        {
            // This can run up to three times for one window, from `ContentRendered`, `Closed` and
            // `finally`. The checks and the `catch` make the later calls harmless.
            if (oteviraci.IsLoaded || oteviraci.IsVisible)
            {
                oteviraci.Close();
            }
        }
        catch
        {
            // I kdyby se okno stihlo samo uzavřít, otevření cílového dialogu nesmí selhat.
        }
    }

    private static NacitaciOkno VytvoritAZobrazit(Window? vlastnik, string zprava, bool jakoOteviraci = false)
    {
        // Each new window first closes any open "opening" window, whether or not the new one is
        // itself an opening window.
        ZavritOteviraci(_aktivniOteviraciOkno);

        var okno = new NacitaciOkno(zprava);
        if (jakoOteviraci)
        {
            okno.Topmost = true;
        }

        if (vlastnik != null && vlastnik.IsLoaded && vlastnik.IsVisible)
        {
            okno.Owner = vlastnik;
            okno.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            okno.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        if (jakoOteviraci)
        {
            _aktivniOteviraciOkno = okno;
        }
        okno.Show();
        // This synchronous call returns only after the dispatcher reaches Render priority, so the
        // window is painted before the caller goes on with blocking work.
        okno.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        return okno;
    }

    public static (T Okno, bool? Vysledek) OtevritDialog<T>(
        Window? vlastnik,
        string nazevOkna,
        Func<T> vytvoritOkno)
        where T : Window
    {
        var oteviraci = VytvoritAZobrazit(vlastnik, $"Otevírám okno {nazevOkna}…", jakoOteviraci: true);
        try
        {
            var okno = vytvoritOkno();
            if (vlastnik != null && vlastnik.IsLoaded && vlastnik.IsVisible)
            {
                okno.Owner = vlastnik;
            }

            // ShowDialog() neskončí dříve než po uzavření cílového okna. Úvodní okno se proto
            // zavírá už při vykreslení cílového UI, ne až po jeho zavření.
            okno.ContentRendered += (_, _) => ZavritOteviraci(oteviraci);
            okno.Closed += (_, _) => ZavritOteviraci(oteviraci);
            // `ShowDialog` blocks until the target closes. The `finally` then closes the opening
            // window if no event closed it already.
            var vysledek = okno.ShowDialog();
            return (okno, vysledek);
        }
        // Bezpečnostní záloha pro výjimku při tvorbě okna nebo při zobrazování dialogu.
        finally { ZavritOteviraci(oteviraci); }
    }

    public static T OtevritOkno<T>(
        Window? vlastnik,
        string nazevOkna,
        Func<T> vytvoritOkno,
        Action<T>? predZobrazenim = null)
        where T : Window
    {
        var oteviraci = VytvoritAZobrazit(vlastnik, $"Otevírám okno {nazevOkna}…", jakoOteviraci: true);
        try
        {
            var okno = vytvoritOkno();
            if (vlastnik != null && vlastnik.IsLoaded && vlastnik.IsVisible)
            {
                okno.Owner = vlastnik;
            }

            predZobrazenim?.Invoke(okno);
            okno.ContentRendered += (_, _) => ZavritOteviraci(oteviraci);
            okno.Closed += (_, _) => ZavritOteviraci(oteviraci);
            // `Show` returns at once, so a `finally` would close the opening window too early.
            // Closing is left to the event handlers, and the `catch` handles only exceptions.
            okno.Show();
            return okno;
        }
        catch
        {
            ZavritOteviraci(oteviraci);
            throw;
        }
    }

    public static async Task<T> NacistAsync<T>(Window? vlastnik, string zprava, Func<T> praceNaPozadi)
    {
        NacitaciOkno? okno = null;
        try
        {
            okno = VytvoritAZobrazit(vlastnik, zprava);
            // `Task.Yield` returns control to the dispatcher before the work is queued, letting
            // the new window render.
            await Task.Yield();
            // The work runs on the thread pool. Its exception or result reaches the caller after
            // the `finally` has closed the window.
            return await Task.Run(praceNaPozadi);
        }
        finally
        {
            if (okno != null)
            {
                try { okno.Close(); } catch { }
            }
        }
    }

    public static Task NacistAsync(Window? vlastnik, string zprava, Action praceNaPozadi)
    {
        // Wraps the `Action` as a function returning a dummy `true`, so both overloads share one
        // implementation.
        return NacistAsync(vlastnik, zprava, () =>
        {
            praceNaPozadi();
            return true;
        });
    }

    /// <summary>
    /// Zobrazí nezavřený ukazatel načítání. Typické užití:
    /// using var nacitani = NacitaciOkno.Zobrazit(this, "Načítám…");
    /// </summary>
    public static IDisposable Zobrazit(Window? vlastnik, string zprava)
    {
        return new ZobrazeneNacitani(VytvoritAZobrazit(vlastnik, zprava));
    }

    private sealed class ZobrazeneNacitani : IDisposable
    {
        private readonly NacitaciOkno _okno;
        private bool _zavreno;

        public ZobrazeneNacitani(NacitaciOkno okno)
        {
            _okno = okno;
        }

        public void Dispose()
        {
            // The flag turns a second `Dispose` into a no-op. Close errors are swallowed so that
            // disposing never throws.
            if (_zavreno) return;
            _zavreno = true;
            try { _okno.Close(); } catch { }
        }
    }
}
