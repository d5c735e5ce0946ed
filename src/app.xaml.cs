/*
 * Start-up runs as a loop in SpustitAplikaciAsync. Each pass reads the settings on a worker thread
 * and may switch to another agenda. It then runs the file, decryption, last-access and lock checks
 * in a fixed order and builds MainWindow. Any failure opens ZachranaDatabazeOkno, and if that
 * dialog returns true the loop starts another pass. The fields _hlavniStartDokoncen,
 * _databazeOtevrena and _ukoncovani are shared by start-up, BezpecneUkoncitAsync,
 * PrepnoutAgenduAsync and OnExit; they decide whether a safe shutdown may begin and whether a
 * backup is still due. StartovaciOkno is hidden around every dialog shown during start-up. The
 * three unhandled-exception handlers write a log and use _zobrazujiChybu so that a second error
 * does not open a second diagnostic dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Účetní.Databaze;
using Účetní.Okna;
using Účetní.Sluzby;

namespace Účetní;

/// <summary>
/// Interakční logika pro App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set to true for the whole of BezpecneUkoncitAsync. While it is true,
    /// LzeZahajitBezpecneUkonceni is false, so a second shutdown request returns at once, and
    /// OnStartup does not restore the earlier ShutdownMode. It is set back to false just before
    /// Shutdown.
    /// </summary>
    bool _ukoncovani;

    /// <summary>
    /// Read here only in the finally block of OnStartup. When it is true, the original ShutdownMode
    /// is not restored, so the application stays in OnExplicitShutdown.
    /// </summary>
    internal bool CekaNaUkonceni { get; set; }
    internal bool UkoncovaniProbiha => _ukoncovani;
    /// <summary>
    /// True only after MainWindow has been shown during start-up, a database has been marked open,
    /// and no shutdown is already running. If any of these fails, BezpecneUkoncitAsync does
    /// nothing.
    /// </summary>
    internal bool LzeZahajitBezpecneUkonceni => _hlavniStartDokoncen && _databazeOtevrena && !_ukoncovani;
    /// <summary>
    /// Name of the mutex that OnStartup creates without taking ownership. Another process can open
    /// a mutex of the same name for as long as this process keeps its handle.
    /// </summary>
    internal const string NazevMutexuAplikace = "UcetniAplikaceBeziMutex";
    internal static readonly bool SifrovanyStartAktivni = true;
    System.Threading.Mutex? _mutexAplikace;
    bool _databazeOtevrena;
    bool _hlavniStartDokoncen;
    StartovaciOkno? _startovaciOkno;
    /// <summary>
    /// Holds 0 or 1 and is only changed with Interlocked.Exchange, because NeosetrenaChybaProcesu
    /// can run on a thread other than the UI thread. A value of 1 means a diagnostic dialog is
    /// currently open.
    /// </summary>
    int _zobrazujiChybu;

    /// <summary>
    /// Called from several exit paths. The field is set to null in the finally block, so every
    /// later call returns at once, even if Dispose threw.
    /// </summary>
    internal void UvolnitMutexAplikace()
    {
        if (_mutexAplikace is null) return;
        try { _mutexAplikace.Dispose(); }
        catch { }
        finally { _mutexAplikace = null; }
    }

    /// <summary>
    /// Runs in this order: close owned windows, hide the main window, show the progress window,
    /// save the layout, run UkoncovaniSluzba with the last-access write, the backup decision and
    /// OchranaDatabaze.Ukoncit, show any collected messages, release the mutex, optionally start
    /// the installer, then call Shutdown. If spustitInstalatorExe is null or blank, no installer is
    /// started.
    /// </summary>
    internal async Task BezpecneUkoncitAsync(MainWindow hlavniOkno, string? spustitInstalatorExe = null)
    {
        if (!LzeZahajitBezpecneUkonceni) return;

        _ukoncovani = true;
        // From here until the explicit Shutdown call, closing or hiding windows does not end the
        // application by itself.
        NastavitShutdownModeBezpecne(ShutdownMode.OnExplicitShutdown);

        UkoncovaciOkno okno;
        try
        {
            // The collection is copied first because closing an owned window removes it from
            // OwnedWindows while the loop is still running.
            foreach (var ownedWindow in hlavniOkno.OwnedWindows.Cast<Window>().ToArray())
                ownedWindow.Close();

            hlavniOkno.Hide();
            okno = new UkoncovaciOkno();
            okno.Show();

            // Před skutečným ukládáním se dialog skutečně překreslí.
            okno.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // The layout is saved inside this try block, so if saving throws, the fallback path
            // below is taken as well.
            UlozisteRozlozeniXml.UlozitPokudZmeneno();
        }
        catch (Exception chyba)
        {
            // In the fallback, ProvestAsync is skipped. _databazeOtevrena stays true, so the
            // OnExit call caused by Shutdown still creates the backup and calls
            // OchranaDatabaze.Ukoncit.
            MessageBox.Show(
                "Okno ukončování se nepodařilo zobrazit. Dokončení proběhne bez něj.\n\n" + chyba.Message,
                "Ukončování programu", MessageBoxButton.OK, MessageBoxImage.Warning);

            _hlavniStartDokoncen = false;
            _ukoncovani = false;
            hlavniOkno.PovolitZavreniPoUkonceni();
            UvolnitMutexAplikace();
            Shutdown();
            return;
        }

        // Cesta aktivní databáze se zachytí před ukládáním.
        string? uzaviraneCesta = OchranaDatabaze.AktivniCesta;
        // Receives the last-access write, a backup callback, the lock release and the step
        // reporter of the progress window. The backup callback returns false when nothing was
        // changed, and throws when no active lock path was captured. It uses the captured
        // uzaviraneCesta, not AktivniCesta at the time it runs. A non-empty result is shown below
        // as one warning.
        var chyby = await UkoncovaniSluzba.ProvestAsync(
            NastaveniProgramu.ZapisPosledniPristupDoDatabaze,
            () =>
            {
                if (!NastaveniProgramu.BylyProvedenyZmenyVDatabazi)
                    return false;

                if (uzaviraneCesta is null)
                    throw new InvalidOperationException("Databáze není chráněna aktivním zámkem. Automatická záloha nebyla vytvořena.");

                return NastaveniProgramu.VytvoritZalohuPriUkonceniPokudJeTreba(uzaviraneCesta, NastaveniProgramu.SlozkaAutomatickychZaloh);
            },
            OchranaDatabaze.Ukoncit,
            okno.NastavitKrok);

        // Cleared so that the OnExit call triggered by Shutdown at the end does not create a
        // second backup.
        _databazeOtevrena = false;
        okno.Dokoncit();
        // A short pause of 350 ms so the finished state of the progress window can be seen before
        // it closes.
        await Task.Delay(350);
        okno.Close();

        if (chyby.Count > 0)
        {
            MessageBox.Show(
                string.Join("\n\n", chyby),
                "Upozornění při ukončení", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        _ukoncovani = false;
        hlavniOkno.PovolitZavreniPoUkonceni();
        // Uvolnění exe aktualizátoru smí proběhnout až po zavření databáze a uložení jejího stavu.
        UvolnitMutexAplikace();

        // UseShellExecute lets the operating system shell open the downloaded file. If the start
        // fails, the message includes the file path so the user can run the installer by hand.
        if (!string.IsNullOrWhiteSpace(spustitInstalatorExe))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(spustitInstalatorExe!)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception chyba)
            {
                MessageBox.Show(
                    "Stažený instalátor se nepodařilo spustit automaticky:\n" + chyba.Message + "\n\nSoubor najdete na cestě:\n" + spustitInstalatorExe,
                    "Spuštění instalátoru aktualizace", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        Shutdown();
    }

    /// <summary>
    /// The flag makes every call after the first one do nothing until _databazeOtevrena is cleared
    /// again by an agenda switch, a failed start-up or a shutdown. The cleanup of old backups is
    /// started and its task is not awaited.
    /// </summary>
    internal void OznacitDatabaziJakoOtevrenou()
    {
        if (_databazeOtevrena)
            return;

        SpravceRozlozeniOken.ZaregistrovatGlobalne();
        _ = NastaveniProgramu.UkliditStareZalohyAsync(30, 30);
        _databazeOtevrena = true;
    }

    /// <summary>
    /// Does nothing once start-up has ended, because OnStartup sets _startovaciOkno to null. If the
    /// window was hidden, it is shown again.
    /// </summary>
    void ZobrazitStavStartu(string stav)
    {
        if (_startovaciOkno is null) return;
        _startovaciOkno.NastavitStav(stav);
        if (!_startovaciOkno.IsVisible) _startovaciOkno.Show();
    }

    /// <summary>
    /// The status is set on the calling UI thread and prace runs on the thread pool. The await
    /// resumes on the UI context, so the caller can touch windows after it. Inside prace, the UI is
    /// reached only through InterakcePriStartu.
    /// </summary>
    async Task<T> SeStartovacimOknemAsync<T>(string stav, Func<T> prace)
    {
        ZobrazitStavStartu(stav);
        return await Task.Run(prace);
    }

    /// <summary>
    /// Hides the start window while prace runs, usually a modal dialog, so the window does not
    /// cover it. The start window is shown again only if it was visible before, and this also
    /// happens when prace throws.
    /// </summary>
    T SeSkrytymStartovacimOknem<T>(Func<T> prace)
    {
        bool bylViditelne = _startovaciOkno?.IsVisible ?? false;
        _startovaciOkno?.Hide();
        try { return prace(); }
        finally
        {
            if (bylViditelne && _startovaciOkno is not null) _startovaciOkno.Show();
        }
    }

    MessageBoxResult Zprava(string zprava, string titulek, MessageBoxButton tlacitka, MessageBoxImage ikona)
        => SeSkrytymStartovacimOknem(() => MessageBox.Show(zprava, titulek, tlacitka, ikona));

    internal void SeSkrytymStartovacimOknem(Action akce)
        => SeSkrytymStartovacimOknem<bool>(() => { akce(); return true; });

    // Interakce z pozadí jsou směrovány do UI vlákna.
    void InterakcePriStartu(Action akce)
        => Dispatcher.Invoke(() => SeSkrytymStartovacimOknem(akce));

    /// <summary>
    /// Adapts an Action to the generic overload; the bool result it returns is ignored.
    /// </summary>
    Task SeStartovacimOknemAsync(string stav, Action prace)
        => SeStartovacimOknemAsync(stav, () => { prace(); return true; });

    /// <summary>
    /// The mutex is created first and does not take ownership, so creating it never blocks. The
    /// Language override makes WPF formatting and bindings use the current system culture instead
    /// of the framework default.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        _mutexAplikace = new System.Threading.Mutex(false, NazevMutexuAplikace);

        System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(System.Windows.FrameworkElement),
            new System.Windows.FrameworkPropertyMetadata(
                System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

        SpravceMotivuSluzba.InicializovatPriStartu();
        DispatcherUnhandledException += NeosetrenaChybaUi;
        AppDomain.CurrentDomain.UnhandledException += NeosetrenaChybaProcesu;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += NeosetrenaChybaTasku;

        // The original mode and main window are kept, and explicit shutdown is used during
        // start-up. This is so that closing the start window or the rescue dialog does not end the
        // application while no main window exists yet.
        var puvodniRezim = ShutdownMode;
        var puvodniHlavni = MainWindow;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            _startovaciOkno = new StartovaciOkno();
            _startovaciOkno.Show();

            // Showing StartovaciOkno, the first window created, makes WPF assign it as MainWindow.
            // This line puts the earlier value back.
            MainWindow = puvodniHlavni;
            base.OnStartup(e);
            await SpustitAplikaciAsync();
        }
        finally
        {
            // Runs on every outcome. The nested finally makes sure the field is cleared and the
            // mode check runs even if Dokoncit or Close throws.
            try { _startovaciOkno?.Dokoncit(); _startovaciOkno?.Close(); }
            finally
            {
                _startovaciOkno = null;
                // The original ShutdownMode is restored only after a successful start. After a
                // Shutdown call, or while a shutdown is pending, explicit mode stays.
                if (_hlavniStartDokoncen && !_ukoncovani && !CekaNaUkonceni)
                    NastavitShutdownModeBezpecne(puvodniRezim);
            }
        }
    }

    /// <summary>
    /// Does nothing once the dispatcher has started shutting down, and ignores an
    /// InvalidOperationException from the setter, so exit paths can call it without checking first.
    /// </summary>
    internal void NastavitShutdownModeBezpecne(ShutdownMode rezim)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        try { ShutdownMode = rezim; }
        catch (InvalidOperationException) { }
    }

    void NeosetrenaChybaUi(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // A write blocked by the licence is always marked handled and the application keeps
        // running. The specialised dialog is tried first, and a plain message box is shown only
        // when Zpracovat returns false.
        if (e.Exception is ZapisZakazanLicenciException)
        {
            if (!ZapisZakazanLicenciDialog.Zpracovat(MainWindow, e.Exception))
            {
                Zprava(
                    e.Exception.Message,
                    "Režim pouze pro čtení",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            e.Handled = true;
            return;
        }

        // The application may continue only when start-up has finished, the main window is
        // visible, and the error is not one of the three severe exception types. In every other
        // case e.Handled stays false after the dialog and the exception stays unhandled.
        bool povolitPokracovani = _hlavniStartDokoncen
            && (MainWindow is { IsVisible: true })
            && e.Exception is not OutOfMemoryException
                and not AccessViolationException
                and not System.Runtime.InteropServices.SEHException;

        // Pokud je už diagnostický dialog zobrazen, neotevírá se další modální smyčka;
        // následná chyba se zaznamená jen do Trace.
        if (Interlocked.Exchange(ref _zobrazujiChybu, 1) != 0)
        {
            // This early return leaves e.Handled false for the repeated error.
            System.Diagnostics.Trace.TraceError("Opakovaná chyba při zobrazení diagnostického dialogu: {0}", e.Exception.GetType().FullName);
            return;
        }

        try
        {
            (string? cestaLogu, string osetreny) = BezpecneUlozitChybu(e.Exception, "UI vlákno");
            // The third argument is true when the application cannot continue. It has the same
            // meaning as e.IsTerminating in the process-level handler.
            var dialog = new ChybaAplikaceOkno(cestaLogu, osetreny, !povolitPokracovani);
            dialog.ShowDialog();
            e.Handled = povolitPokracovani;
        }
        catch (Exception diagnostickaChyba)
        {
            System.Diagnostics.Trace.TraceError("Diagnostický dialog selhal: {0}", diagnostickaChyba.GetType().FullName);
            MessageBox.Show(
                "Diagnostický dialog se nepodařilo zobrazit. Aplikace se ukončí; zkontrolujte složku CrashLogy.",
                "Chyba aplikace", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Interlocked.Exchange(ref _zobrazujiChybu, 0); }
    }

    /// <summary>Uložení diagnostického logu nemůže přerušit obsluhu následné chyby.</summary>
    private static (string? cestaLogu, string osetreny) BezpecneUlozitChybu(Exception chyba, string zdroj)
    {
        try
        {
            return DiagnostikaChybSluzba.UlozitChybovyLog(chyba, zdroj);
        }
        catch (Exception logovaciChyba)
        {
            System.Diagnostics.Trace.TraceError(
                "Diagnostický log nelze uložit: {0}",
                logovaciChyba.GetType().FullName);
            return (null,
                "Diagnostický log nelze uložit (" + logovaciChyba.GetType().FullName + ").\n" +
                "Zdroj: " + zdroj + "\n" +
                "Typ původní chyby: " + (chyba?.GetType().FullName ?? "neuveden") + "\n" +
                "Texty výjimek nebyly zaznamenány kvůli ochraně dat.");
        }
    }

    /// <summary>
    /// The log is written before the check of _zobrazujiChybu, so every process-level error is
    /// recorded even when a dialog is already open. The handler can run on any thread, so the
    /// dialog gets its own thread.
    /// </summary>
    private void NeosetrenaChybaProcesu(object? sender, UnhandledExceptionEventArgs e)
    {
        var zaznam = BezpecneUlozitChybu(e.ExceptionObject as Exception, "Pozadí / AppDomain");
        // Opakovaná chyba už další dialog neotevírá.
        if (Interlocked.Exchange(ref _zobrazujiChybu, 1) != 0) return;

        try
        {
            // Dialog se otevírá z vlastního STA vlákna; volající vlákno čeká nejvýše dvě minuty.
            var diagnostikaOkno = new System.Threading.Thread(() =>
            {
                try { new ChybaAplikaceOkno(zaznam.cestaLogu, zaznam.osetreny, e.IsTerminating).ShowDialog(); }
                catch (Exception chyba) { System.Diagnostics.Trace.TraceError("Dialog fatální chyby selhal: {0}", chyba.GetType().FullName); }
            })
            {
                // As a background thread, the dialog thread does not keep the process alive on its
                // own.
                IsBackground = true,
                Name = "Diagnostika fatální chyby"
            };
            // The apartment state must be set before Start; WPF windows require STA.
            diagnostikaOkno.SetApartmentState(System.Threading.ApartmentState.STA);
            diagnostikaOkno.Start();
            if (!diagnostikaOkno.Join(TimeSpan.FromMinutes(2)))
                System.Diagnostics.Trace.TraceWarning("Dialog fatální chyby nebyl včas uzavřen.");
        }
        catch (Exception chyba)
        {
            System.Diagnostics.Trace.TraceError("Spuštění dialogu fatální chyby selhalo: {0}", chyba.GetType().FullName);
        }
        finally
        {
            Interlocked.Exchange(ref _zobrazujiChybu, 0);
        }
    }

    /// <summary>
    /// Nepozorovaná výjimka úlohy v pozadí se zaznamená do diagnostického logu a označí se jako pozorovaná.
    /// </summary>
    private void NeosetrenaChybaTasku(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        // Only the log path is used, and the text of the tuple is discarded. SetObserved marks the
        // exception as handled for the runtime's unobserved-task policy.
        if (BezpecneUlozitChybu(e.Exception, "TaskScheduler").cestaLogu is null)
            System.Diagnostics.Trace.TraceError("Chybu úlohy nelze zaznamenat; diagnostický log nebyl uložen.");
        e.SetObserved();
    }

    private async Task SpustitAplikaciAsync()
    {
        // Pozice a velikost oken se načítá z XML souboru.
        UlozisteRozlozeniXml.NacistPriStartu();

        // The icon is created once and shared by a class handler for Loaded on every Window.
        // Practice-agenda windows get the prefix in their title; for example, "Faktury" becomes
        // "[CVIČNÁ AGENDA] Faktury". The StartsWith check stops a second Loaded event from adding
        // the prefix again, and start, progress and main windows are left as they are.
        var ikona = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Money.ico", UriKind.Absolute));
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, args) =>
            {
                if (sender is Window okno && ReferenceEquals(args.OriginalSource, okno))
                {
                    okno.Icon = ikona;
                    if (NastaveniProgramu.JeAktivniCvicnaAgenda
                        && okno is not StartovaciOkno and not UkoncovaciOkno
                        and not NacitaciOkno and not PracujiOkno and not Účetní.MainWindow
                        && !string.IsNullOrWhiteSpace(okno.Title)
                        && !okno.Title.StartsWith("[CVIČNÁ AGENDA]", StringComparison.OrdinalIgnoreCase))
                    {
                        okno.Title = "[CVIČNÁ AGENDA] " + okno.Title;
                    }
                }
            }));

        // novaDatabaze carries the new-agenda flag from the agenda picker or rescue dialog into
        // the pass that opens that database. vyberAgendyPriStartuProveden limits the picker and
        // the last-database redirect to the first pass in which they apply, so later passes after
        // a rescue skip them.
        bool novaDatabaze = false;
        bool vyberAgendyPriStartuProveden = false;
        while (true)
        {
            string? cesta = null;
            string? chyba = null;
            bool zahajenaKonstrukceOkna = false;
            // A snapshot of the open windows. If a pass fails after building windows, only the
            // windows created since this point are closed.
            Window[] puvodniOkna = Windows.Cast<Window>().ToArray();
            // The credentials are cleared at the start of each pass, so the tax ID from an earlier
            // failed pass is not left active.
            SifrovaniDatabazeSluzba.ZrusitAktivniUdaje();
            try
            {
                var stavStartu = await SeStartovacimOknemAsync("Načítání nastavení…", () =>
                {
                    var nastaveni = NastaveniProgramu.NacistEmailNastaveni();
                    bool existuje = NastaveniProgramu.ExistujeKonfigurace;
                    bool behemPrvniho = nastaveni.PrvniSpusteniNedokonceno;
                    bool chybiCesta = string.IsNullOrWhiteSpace(nastaveni.CestaKDatabazi);
                    string? start = existuje && !chybiCesta ? Path.GetFullPath(nastaveni.CestaKDatabazi) : null;
                    return (existuje, behemPrvniho, chybiCesta, start);
                });
                cesta = stavStartu.start;

                // The picker opens only if the saved options ask for it and more than one listed
                // agenda has a database file on disk. Cancelling ends the application. Without the
                // picker, the last used database is chosen when it exists, differs from the
                // configured path (case-insensitive) and has a stored non-empty tax ID.
                if (!vyberAgendyPriStartuProveden && stavStartu.existuje && !stavStartu.behemPrvniho && !stavStartu.chybiCesta && cesta is not null)
                {
                    vyberAgendyPriStartuProveden = true;
                    var volbyAgend = NastaveniProgramu.NacistStartovniVolbyAgend();
                    string? posledniDatabaze = volbyAgend.VychoziCestaAgendy;
                    bool otevritSeznamAgend = volbyAgend.ZobrazitVyberPriStartu;
                    var pouzitelneAgendy = NastaveniProgramu.NacistSeznamAgend()
                        .Where(a => !string.IsNullOrWhiteSpace(a.CestaKDatabazi) && File.Exists(a.CestaKDatabazi))
                        .ToList();

                    if (otevritSeznamAgend && pouzitelneAgendy.Count > 1)
                    {
                        var vyberOkno = new SpravaAgendOkno(true);
                        if (SeSkrytymStartovacimOknem(() => vyberOkno.ShowDialog()) != true || vyberOkno.VybranaAgenda is null)
                        {
                            Shutdown();
                            return;
                        }

                        var zvolena = vyberOkno.VybranaAgenda;
                        cesta = Path.GetFullPath(zvolena.CestaKDatabazi);
                        NastaveniProgramu.UlozitCestuAIcoDatabaze(cesta, zvolena.Ico);
                        novaDatabaze = vyberOkno.JeNovaAgenda;
                    }
                    else if (!string.IsNullOrWhiteSpace(posledniDatabaze) && File.Exists(posledniDatabaze)
                        && !string.Equals(posledniDatabaze, cesta, StringComparison.OrdinalIgnoreCase)
                        && NastaveniProgramu.NacistIcoDatabaze(posledniDatabaze) is { } pozadovaneIco
                        && !string.IsNullOrWhiteSpace(pozadovaneIco))
                    {
                        cesta = posledniDatabaze;
                        NastaveniProgramu.UlozitCestuAIcoDatabaze(cesta, pozadovaneIco);
                    }
                }

                // Every failed check is turned into an exception so that the shared catch builds
                // the message and opens the rescue dialog with it.
                if (!stavStartu.existuje)
                {
                    string? odlozeno = NastaveniProgramu.OdlozenaVadnaKonfigurace;
                    throw new InvalidOperationException(odlozeno is null
                        ? "Nastavení chybí. Vyberte existující databázi, zálohu nebo založte novou agendu."
                        : "Poškozené nastavení bylo zachováno v souboru " + odlozeno + ". Vyberte existující databázi, zálohu nebo novou agendu.");
                }
                if (stavStartu.behemPrvniho || stavStartu.chybiCesta || cesta is null)
                    throw new InvalidOperationException("Nastavení databáze chybí nebo předchozí první spuštění nebylo dokončeno. Vyberte databázi znovu.");
                // The extension is compared case-insensitively: "Firma.DBS" passes and "firma.db"
                // is rejected.
                if (!string.Equals(Path.GetExtension(cesta), ".dbs", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Nastavená cesta není šifrovaná databáze .dbs. Vyberte podporovanou databázi nebo zálohu.");

                OveritSouborProStart(cesta);
                string? ico = NastaveniProgramu.NacistIcoDatabaze(cesta);
                if (ico is null)
                    throw new InvalidOperationException("Pro tuto databázi není v místním nastavení uloženo IČO. Zadejte jej v záchranném okně.");
                // The active credentials must be set before any of the decryption checks below.
                SifrovaniDatabazeSluzba.NastavitAktivniUdaje(ico);
                await SeStartovacimOknemAsync("Ověřování šifrované databáze…", () =>
                {
                    PrvniSpusteniSluzba.OveritSifrovanouDatabazi(cesta, ico);
                });
                bool predstartBezZmeny = await SeStartovacimOknemAsync("Kontrola posledního přístupu a synchronizace databáze…", () =>
                    NastaveniProgramu.OveritPristupKDatabaziReadOnly(cesta, InterakcePriStartu));
                if (!predstartBezZmeny)
                    throw new InvalidOperationException("Kontrola posledního přístupu nebo synchronizace databáze nebyla úspěšná.");
                bool predstartovniJistotaOk = await SeStartovacimOknemAsync("Ověřování ochrany a zámku databáze…", () =>
                    OchranaDatabaze.OveritAZabezpecitDatabaziPredStartem(cesta, InterakcePriStartu));
                if (!predstartovniJistotaOk)
                    throw new InvalidOperationException("Databázi se nepodařilo bezpečně zamknout nebo byla kontrola zrušena.");

                // After the lock is taken, the lock, the file and the decryption are checked
                // again, so they hold for the file as it is under the lock.
                OchranaDatabaze.OveritAktivniZamek(cesta);
                OveritSouborProStart(cesta);
                await SeStartovacimOknemAsync("Opětovné ověření zamčené databáze…", () =>
                {
                    PrvniSpusteniSluzba.OveritSifrovanouDatabazi(cesta, ico);
                });

                try
                {
                    NastaveniProgramu.UlozitIcoDatabaze(cesta, ico);
                }
                catch (Exception ulozeniChyba) when (ulozeniChyba is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentException or System.Text.Json.JsonException)
                {
                    Zprava(
                        "IČO se nepodařilo uložit do místního nastavení. Při dalším spuštění jej bude nutné znovu zadat.\n\n" + ulozeniChyba.Message,
                        "Nastavení přístupu", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                ZobrazitStavStartu("Inicializace databáze, licence a načítání přehledu agendy…");
                // Waiting for ApplicationIdle lets the start window draw the new status before
                // MainWindow is built and shown, which keeps the UI thread busy.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                OchranaDatabaze.OveritAktivniZamek(cesta);
                OveritSouborProStart(cesta);
                // If the settings no longer point to this path after the awaits above, the pass is
                // abandoned instead of opening a database that is not the configured one.
                if (!NastaveniProgramu.ExistujeKonfigurace || NastaveniProgramu.ChybiNastavenaCesta
                    || NastaveniProgramu.PrvniSpusteniNedokonceno
                    || !string.Equals(NastaveniProgramu.AktualniCestaKDatabazi, cesta, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Nastavení databáze se během spouštění změnilo. Vyberte databázi znovu.");
                }
                // Set before the window is constructed. From here on a failure is treated as one
                // that may have changed data, so the catch backs up and releases the lock instead
                // of cancelling without a write.
                zahajenaKonstrukceOkna = true;
                var hlavniOkno = new MainWindow();
                MainWindow = hlavniOkno;
                SeSkrytymStartovacimOknem(() => hlavniOkno.Show());
                // Only after the window has been shown does a UI error allow the application to
                // continue, and only then can a safe shutdown begin.
                _hlavniStartDokoncen = true;

                // For a new agenda, the company dialog opens over the main window. If it fails,
                // the error is logged and reported, and start-up still completes.
                if (novaDatabaze)
                {
                    try
                    {
                        SeSkrytymStartovacimOknem(() => { new MojeFirmaOkno { Owner = hlavniOkno }.ShowDialog(); });
                    }
                    catch (Exception firmaChyba)
                    {
                        var diagnostika = BezpecneUlozitChybu(firmaChyba, "Nastavení nové firmy");
                        Zprava("Nastavení firmy se nepodařilo otevřít. Můžete je otevřít později v nabídce Moje firma.\n\n"
                            + firmaChyba.Message + "\n" + diagnostika.cestaLogu, "Nová agenda",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                break;
            }
            catch (Exception prvniChyba) when (prvniChyba is not OutOfMemoryException and not AccessViolationException and not System.Runtime.InteropServices.SEHException)
            {
                var diagnostika = BezpecneUlozitChybu(prvniChyba, "Spuštění databáze");
                chyba = prvniChyba.Message + (diagnostika.cestaLogu is null ? "\nDiagnostický log se nepodařilo uložit." : "\nDiagnostický log: " + diagnostika.cestaLogu);
                // Clears MainWindow, closes only the windows created in this pass, confirms the
                // lock is still held, backs up, then releases the lock and resets both database
                // flags before the rescue dialog. If any of these steps fails, the lock and data
                // state are uncertain, so the application ends with exit code 1.
                if (zahajenaKonstrukceOkna)
                {
                    try
                    {
                        MainWindow = null;
                        foreach (var okno in Windows.Cast<Window>().Except(puvodniOkna).ToArray())
                            okno.Close();

                        if (cesta is null)
                            throw new InvalidOperationException("Chybí cesta k otevřené databázi.");
                        OchranaDatabaze.OveritAktivniZamek(cesta);
                        string zaloha = await SeStartovacimOknemAsync("Zálohování po neúspěšné inicializaci…", () =>
                            NastaveniProgramu.VytvoritZalohuPriUkonceni(cesta, NastaveniProgramu.SlozkaAutomatickychZaloh));
                        chyba += "\nInicializace mohla změnit data; byla vytvořena záloha: " + zaloha;

                        OchranaDatabaze.Ukoncit();
                        _databazeOtevrena = false;
                        NastaveniProgramu.ResetovatPriznakZmenyDatabaze();
                    }
                    catch (Exception cisteniChyba)
                    {
                        BezpecneUlozitChybu(cisteniChyba, "Zabezpečení po neúspěšném startu");
                        Zprava(
                            $"Hlavní okno se nepodařilo otevřít: {prvniChyba.Message}\n\nZměny po inicializaci nelze bezpečně zajistit nebo uvolnit zámek: {cisteniChyba.Message}\nAplikace se ukončí bez přepnutí databáze. Zkontrolujte databázi, její doprovodné soubory a zálohy.",
                            "Spuštění programu", MessageBoxButton.OK, MessageBoxImage.Error);
                        Shutdown(1);
                        return;
                    }
                }
                else
                {
                    // No window was built yet, so the lock is dropped without writing. If that
                    // fails, the application also ends with exit code 1 instead of offering
                    // another database.
                    try { OchranaDatabaze.ZrusitBezZapisu(); }
                    catch (Exception cisteniChyba)
                    {
                        BezpecneUlozitChybu(cisteniChyba, "Uvolnění zámku při startu");
                        Zprava(chyba + "\n\nVlastní zámek se nepodařilo bezpečně uvolnit: " + cisteniChyba.Message
                            + "\nAplikace se ukončí bez přepnutí databáze.", "Ochrana databáze",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        Shutdown(1);
                        return;
                    }
                }
            }
            SifrovaniDatabazeSluzba.ZrusitAktivniUdaje();
            // While MainWindow is null, WPF can make the rescue dialog the main window; the
            // finally block puts back the value from before.
            var puvodniHlavniOkno = MainWindow;
            try
            {
                var zachrana = new ZachranaDatabazeOkno(cesta, chyba);
                // Any result other than true ends the application with code 0. True starts another
                // pass with the dialog's NovaDatabaze flag.
                if (SeSkrytymStartovacimOknem(() => zachrana.ShowDialog()) != true)
                {
                    Shutdown();
                    return;
                }
                novaDatabaze = zachrana.NovaDatabaze;
            }
            catch (Exception zachranaChyba)
            {
                var diagnostika = BezpecneUlozitChybu(zachranaChyba, "Záchrana databáze");
                Zprava("Záchranné okno se nepodařilo otevřít: " + zachranaChyba.Message + "\n" + diagnostika.cestaLogu,
                    "Spuštění programu", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
            finally { MainWindow = puvodniHlavniOkno; }
        }
    }

    /// <summary>
    /// Returns true when the target is already the active database (same full path,
    /// case-insensitive) or the switch succeeded. Returns false when the target fails validation,
    /// in which case the current database is untouched. After a failed switch it also returns
    /// false, once a return to the original database has been attempted.
    /// </summary>
    internal async Task<bool> PrepnoutAgenduAsync(ZaznamAgendy cil, MainWindow hlavniOkno, bool jeNovaAgenda = false)
    {
        string cilCesta = Path.GetFullPath(cil.CestaKDatabazi);
        string? cilIco = SifrovaniDatabazeSluzba.NormalizovatIco(cil.Ico);
        string? puvodniCesta = OchranaDatabaze.AktivniCesta;
        // The original tax ID is read before anything is closed, so the rollback can make it
        // active again.
        string? puvodniIco = string.IsNullOrWhiteSpace(puvodniCesta) ? null : NastaveniProgramu.NacistIcoDatabaze(puvodniCesta);
        if (!string.IsNullOrWhiteSpace(puvodniCesta)
            && string.Equals(Path.GetFullPath(puvodniCesta!), cilCesta, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            OveritSouborProStart(cilCesta);
            if (!string.Equals(Path.GetExtension(cilCesta), ".dbs", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Vybraný soubor není šifrovaná databáze .dbs.");
            // Decryption of the target is tested while the current database is still open, so a
            // bad target changes nothing.
            await Task.Run(() => PrvniSpusteniSluzba.OveritSifrovanouDatabazi(cilCesta, cilIco));
        }
        catch (Exception chyba)
        {
            MessageBox.Show(hlavniOkno, "Cílovou agendu nelze otevřít:\n\n" + chyba.Message,
                "Přepnutí agendy", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // Every window except the main one is closed, and errors while closing are ignored.
        foreach (Window okno in Windows.Cast<Window>().ToArray())
        {
            if (!ReferenceEquals(okno, hlavniOkno))
            {
                try { okno.Close(); } catch { }
            }
        }

        var nacitani = new NacitaciOkno("Přepínám agendu a ukládám aktuální databázi…")
        {
            Owner = hlavniOkno
        };
        nacitani.Show();

        try
        {
            await Task.Run(() =>
            {
                // A backup is made only if the current database was marked open. ClearAllPools
                // drops pooled SQLite connections so they no longer keep the old file open before
                // the lock is released.
                if (_databazeOtevrena)
                    NastaveniProgramu.VytvoritZalohuPriUkonceni();
                SqliteConnection.ClearAllPools();
                OchranaDatabaze.Ukoncit();
            });
            // Resetting the flag here is what lets OznacitDatabaziJakoOtevrenou run its body again
            // further down.
            _databazeOtevrena = false;
            NastaveniProgramu.ResetovatPriznakZmenyDatabaze();

            // Follows the same order as start-up: credentials, read-only access check, lock, lock
            // confirmation, and decryption under the lock. The new path and tax ID are saved only
            // after all of these pass.
            SifrovaniDatabazeSluzba.NastavitAktivniUdaje(cilIco);
            bool predstartBezZmeny = await Task.Run(() =>
                NastaveniProgramu.OveritPristupKDatabaziReadOnly(cilCesta, akce => Dispatcher.Invoke(akce)));
            if (!predstartBezZmeny)
                throw new InvalidOperationException("Kontrola posledního přístupu k cílové databázi nebyla úspěšná.");
            bool predstartovniJistotaOk = await Task.Run(() =>
                OchranaDatabaze.OveritAZabezpecitDatabaziPredStartem(cilCesta, akce => Dispatcher.Invoke(akce)));
            if (!predstartovniJistotaOk)
                throw new InvalidOperationException("Cílovou databázi se nepodařilo bezpečně zamknout.");
            OchranaDatabaze.OveritAktivniZamek(cilCesta);
            await Task.Run(() => PrvniSpusteniSluzba.OveritSifrovanouDatabazi(cilCesta, cilIco));
            NastaveniProgramu.UlozitCestuAIcoDatabaze(cilCesta, cilIco);

            OznacitDatabaziJakoOtevrenou();
            await Task.Run(() => { using var db = new UcetniDatabaze(); db.Inicializovat(false); });
            hlavniOkno.ObnovitPoPrepnutiAgendy();
            NastaveniProgramu.OznamitZmenuAgendy();
        }
        catch (Exception chyba)
        {
            nacitani.Close();
            MessageBox.Show(hlavniOkno, "Přepnutí agendy se nepodařilo:\n\n" + chyba.Message,
                "Přepnutí agendy", MessageBoxButton.OK, MessageBoxImage.Error);

            bool obnovaSelhala = false;
            if (!string.IsNullOrWhiteSpace(puvodniCesta) && !string.IsNullOrWhiteSpace(puvodniIco) && File.Exists(puvodniCesta))
            {
                try
                {
                    OchranaDatabaze.ZrusitBezZapisu();
                    SifrovaniDatabazeSluzba.NastavitAktivniUdaje(puvodniIco);
                    if (OchranaDatabaze.OveritAZabezpecitDatabaziPredStartem(puvodniCesta, null))
                    {
                        NastaveniProgramu.UlozitCestuAIcoDatabaze(puvodniCesta, puvodniIco);
                        OznacitDatabaziJakoOtevrenou();
                        hlavniOkno.ObnovitPoPrepnutiAgendy();
                    }
                    else
                        obnovaSelhala = true;
                }
                catch { obnovaSelhala = true; }
            }
            if (obnovaSelhala)
            {
                MessageBox.Show(hlavniOkno, "Původní databázi se nepodařilo znovu otevřít. Aplikace se ukončí; zkontrolujte databázi a zálohy.",
                    "Přepnutí agendy", MessageBoxButton.OK, MessageBoxImage.Error);
                hlavniOkno.PovolitZavreniPoUkonceni();
                Shutdown(1);
            }
            return false;
        }
        finally
        {
            // The loading window may already have been closed in the catch, so it is closed here
            // only if still visible.
            if (nacitani.IsVisible) nacitani.Close();
        }

        // For a new agenda, the company dialog follows a successful switch. Its errors are ignored
        // and the method still returns true.
        if (jeNovaAgenda)
        {
            try
            {
                new MojeFirmaOkno { Owner = hlavniOkno }.ShowDialog();
                hlavniOkno.ObnovitPoPrepnutiAgendy();
            }
            catch { }
        }

        return true;
    }

    /// <summary>
    /// Never creates a file. It checks only that the file exists and that it lacks the read-only
    /// attribute; file permissions are not checked.
    /// </summary>
    private static void OveritSouborProStart(string cesta)
    {
        if (!File.Exists(cesta))
            throw new FileNotFoundException("Nastavená databáze není dostupná. Prázdná databáze nebude vytvořena.", cesta);
        if ((File.GetAttributes(cesta) & FileAttributes.ReadOnly) != 0)
            throw new UnauthorizedAccessException("Databáze je označena pouze pro čtení. Zkontrolujte vlastnosti souboru a přístupová práva.");
    }

    /// <summary>
    /// Runs after every Shutdown call. After BezpecneUkoncitAsync, _databazeOtevrena is already
    /// false, so no second backup is made here.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Doplňkové zápisy jsou izolovány od uvolnění zámku databáze a mutexu.
        try
        {
            try { UlozisteRozlozeniXml.UlozitPokudZmeneno(); }
            catch (Exception chyba) { System.Diagnostics.Trace.TraceError("Rozložení oken nelze uložit: {0}", chyba.GetType().FullName); }
            if (_databazeOtevrena)
                NastaveniProgramu.VytvoritZalohuPriUkonceni();
        }
        finally
        {
            // A failure to release is shown to the user, but the mutex is still released and
            // base.OnExit still runs.
            try { OchranaDatabaze.Ukoncit(); }
            catch (Exception chyba)
            {
                MessageBox.Show("Při ukončení se nepodařilo uložit údaje o databázi nebo uvolnit zámek:\n" + chyba.Message,
                    "Ochrana databáze", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            UvolnitMutexAplikace();
            base.OnExit(e);
        }
    }
}
