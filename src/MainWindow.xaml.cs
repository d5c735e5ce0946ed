/*
 * Runs the main window: the constructor checks the database lock, builds the UI, subscribes to
 * reminder and update notifications and fills the dashboard once. The startup reminder and update
 * checks wait for ContentRendered. AktualizovatPrehled is the central step. It opens a short-lived
 * UcetniDatabaze and writes the StatistikySluzba figures, licence locks, practice-agenda styling
 * and reminders into the UI. It then records the data version, working date and database path, so
 * Activated and other callers can skip the rebuild when nothing has changed. Ribbon buttons and
 * navigator items lead to shared Otevrit* methods, which mark the navigator, open a dialog through
 * NacitaciOkno and often refresh the dashboard afterwards. Closing is cancelled and handed to App
 * for an asynchronous shutdown.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Okna;
using Účetní.Sluzby;

namespace Účetní;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set before the first await, so a repeated call starts only one update check per window.
    /// </summary>
    private bool _aktualizacePoStartuZkontrolovana;
    /// <summary>
    /// Holds the last result that showed an available update or the zero state, and is passed to
    /// AktualizaceOkno by the status-bar indicator; it stays null until such a result arrives.
    /// </summary>
    private VysledekKontrolyAktualizaci? _posledniVysledekAktualizace;
    /// <summary>
    /// Kept in a field so the Closed handler can detach exactly this delegate from the static
    /// VysledekKontrolyZmenen event; the static event would otherwise keep a reference to the
    /// closed window.
    /// </summary>
    private Action<VysledekKontrolyAktualizaci>? _aktualizaceVysledekHandler;
    /// <summary>
    /// Running flag for the reminder check, used with Interlocked.Exchange: 0 means idle and 1
    /// means a check is running. It is an int because Interlocked works on int, not bool.
    /// </summary>
    private int _kontrolaPripominekProbiha;
    /// <summary>
    /// The single non-modal address-book window; it is null when none is open, and its Closed
    /// handler resets it.
    /// </summary>
    private AdresarOkno? _adresarOkno;
    /// <summary>
    /// True while code assigns the calendar's date itself, so that SelectedDatesChanged ignores
    /// those assignments and does not treat them as a user choice.
    /// </summary>
    private bool _aktualizujiKalendar;
    /// <summary>
    /// Becomes true once Closing has handed off to the shutdown; every later Closing is cancelled
    /// until PovolitZavreniPoUkonceni clears it.
    /// </summary>
    private bool _ukonceniNaplanovano;
    /// <summary>
    /// The navigator section kept expanded in collapse mode; when it is null, the section for the
    /// selected ribbon tab is used instead.
    /// </summary>
    private TreeViewItem? _aktivniSekceNavigatoru;
    /// <summary>
    /// The tree item currently carrying the "Aktivni" automation status, remembered so the next
    /// OznacitNavigaci call can clear it.
    /// </summary>
    private TreeViewItem? _aktivniNavigace;
    /// <summary>
    /// True in "Sbalit vše" mode, matching that radio button's IsChecked="True"; false after
    /// "Zobrazit vše", when no code collapses sections.
    /// </summary>
    private bool _automatickySbalitNavigator = true;
    private bool _pripominkyPoStartuZkontrolovany;
    /// <summary>
    /// Kept so the Closed handler can detach it from the static PripominkyZmeneny event.
    /// </summary>
    private Action? _pripominkyZmenenyHandler;
    /// <summary>
    /// Working date the dashboard was last built for; JeTrebaObnovitPrehled compares it with the
    /// current one.
    /// </summary>
    private DateTime _posledniDatumPrehledu;
    /// <summary>
    /// Database path the dashboard was last built from; it is compared case-insensitively.
    /// </summary>
    private string? _posledniCestaAgendyPrehledu;
    /// <summary>
    /// Last path|name|IČO|practice-flag string that was registered as a recent agenda, so an
    /// unchanged agenda is not written again on every refresh.
    /// </summary>
    private string? _posledniRegistrovanaSignatura;
    /// <summary>
    /// Database paths already warned about the trial limit in this window. The comparison ignores
    /// case, so the same file reached with different letter case is warned about only once.
    /// </summary>
    private readonly HashSet<string> _upozorneneDatabaze = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -1 as a "never built" marker, so the first JeTrebaObnovitPrehled call differs
    /// unless the data version is also -1.
    /// </summary>
    private long _posledniVerzeDatPrehledu = -1;

    /// <summary>
    /// Order matters here. The lock check runs before any UI exists, and the dashboard is filled
    /// before the window is shown. The startup dialogs are deferred to ContentRendered or to the
    /// callback given to App.
    /// </summary>
    public MainWindow()
    {
        // Runs before InitializeComponent, so an exception thrown here stops construction before
        // any controls are built.
        OchranaDatabaze.OveritAktivniZamek(NastaveniProgramu.AktualniCestaKDatabazi);
        InitializeComponent();
        SpravceRozlozeniOken.Pripojit(this, null);
        // The developer tab and its navigator section appear only when the key generator is
        // reported available; this is decided once, at construction.
        var vyvojarReleaseLicence = SpravaLicenceSluzba.JeVyvojarskyGeneratorDostupny();
        TabKeyGenerator.Visibility = vyvojarReleaseLicence ? Visibility.Visible : Visibility.Collapsed;
        // The navigator section copies the tab's visibility, so both always show or hide together.
        NavSekceKeyGenerator.Visibility = TabKeyGenerator.Visibility;
        // Starts with the overview as the active item, so the first OznacitNavigaci call clears
        // its status.
        _aktivniNavigace = NavPrehled;
        NastavitRozbaleniSekci(rozbalit: false);
        Closing += HlavniOkno_Closing;

        // BeginInvoke queues the refresh on this window's dispatcher, so the handler works
        // whichever thread raises the static event, and the refresh never runs in the middle of
        // the raiser's own work.
        _pripominkyZmenenyHandler = () => Dispatcher.BeginInvoke(AktualizovatPripominkyBezDb);
        PripominkySluzba.PripominkyZmeneny += _pripominkyZmenenyHandler;
        // Detaches from the static event on Closed; without this, the event would keep the closed
        // window alive and keep calling into it.
        Closed += (_, _) =>
        {
            if (_pripominkyZmenenyHandler is not null)
                PripominkySluzba.PripominkyZmeneny -= _pripominkyZmenenyHandler;
        };
        PripojitSledovaniAktualizaci();
        // The startup checks run only after the window has first drawn, so any dialog they open
        // has a visible owner.
        ContentRendered += (_, _) =>
        {
            // The flag ensures the startup reminder dialog, which also clears postponement flags,
            // runs at most once.
            if (!_pripominkyPoStartuZkontrolovany)
            {
                _pripominkyPoStartuZkontrolovany = true;
                _ = ZkontrolovatSplatnePripominkyAsync(priStartu: true);
            }

            // Called on every ContentRendered; ZkontrolovatAktualizacePriStartuAsync has its own
            // once-only guard.
            _ = ZkontrolovatAktualizacePriStartuAsync();
        };
        // Activated fires every time the window regains focus, including after each child dialog
        // closes, so it resets the navigator to the overview. It rebuilds the dashboard only when
        // the data version, working date or database path has changed.
        Activated += (_, _) =>
        {
            // Once App is waiting to shut down, a reactivation must not touch the database or open
            // dialogs.
            if (((App)Application.Current).CekaNaUkonceni) return;
            OznacitNavigaci(NavPrehled, zobrazit: false);
            if (JeTrebaObnovitPrehled())
            {
                AktualizovatPrehled();
                // Checked only after a real refresh; UpozornitNaZkusebniLimity itself warns at
                // most once per database path.
                UpozornitNaZkusebniLimity();
            }
        };
        TxtVerzeProgramu.Text = "Verze " + AktualizaceSluzba.ZiskatAktualniVerziAplikace();

        // The date label is filled first. AktualizovatPrehled then sets the year text again and
        // records the snapshot used by later Activated checks.
        AktualizovatZobrazeniDatumu();
        AktualizovatPrehled();
        var aplikace = (App)Application.Current;
        // The trial notice and the missing-year prompt are passed as a callback to
        // App.SeSkrytymStartovacimOknem instead of being shown directly here.
        aplikace.OznacitDatabaziJakoOtevrenou();
        aplikace.SeSkrytymStartovacimOknem(() =>
        {
            ZobrazitStavZkusebniVerze();
            KontrolovatZalozeniAktivnihoRoku();
        });
    }

    /// <summary>
    /// Decides how a close request ends. If a shutdown is already running or scheduled, the request
    /// is cancelled. If App cannot start a safe shutdown, the window simply closes. Otherwise the
    /// window hides and the asynchronous shutdown is queued.
    /// </summary>
    private void HlavniOkno_Closing(object? sender, CancelEventArgs e)
    {
        var aplikace = (App)Application.Current;
        // A second close request, such as a repeated Alt+F4 during shutdown, is cancelled so the
        // window stays alive for BezpecneUkoncitAsync.
        if (aplikace.UkoncovaniProbiha || _ukonceniNaplanovano)
        {
            e.Cancel = true;
            return;
        }

        // When App reports that a safe shutdown cannot be started, e.Cancel stays false and WPF
        // closes the window normally.
        if (!aplikace.LzeZahajitBezpecneUkonceni)
            return;

        // The close is cancelled because BezpecneUkoncitAsync needs this window object. Hide only
        // takes it off screen, and CekaNaUkonceni makes the Activated handler and the background
        // checks stand down.
        e.Cancel = true;
        _ukonceniNaplanovano = true;
        aplikace.CekaNaUkonceni = true;
        Hide();
        // Queued through the dispatcher, not awaited, because the Closing handler must return
        // synchronously with e.Cancel already set.
        _ = Dispatcher.BeginInvoke(async () => await aplikace.BezpecneUkoncitAsync(this));
    }

    /// <summary>
    /// Clears only this window's scheduled-close flag; App.UkoncovaniProbiha is still checked in
    /// Closing separately.
    /// </summary>
    internal void PovolitZavreniPoUkonceni() => _ukonceniNaplanovano = false;

    // === Aktualizace ===

    private void PripojitSledovaniAktualizaci()
    {
        // The handler may run on any thread. On the UI thread it updates the indicator at once;
        // elsewhere it queues the update through BeginInvoke, because WPF controls may only be
        // touched from their own thread.
        _aktualizaceVysledekHandler = vysledek =>
        {
            if (Dispatcher.CheckAccess())
            {
                AktualizovatIndikatorAktualizace(vysledek);
                return;
            }

            Dispatcher.BeginInvoke(() => AktualizovatIndikatorAktualizace(vysledek));
        };
        AktualizaceSluzba.VysledekKontrolyZmenen += _aktualizaceVysledekHandler;
        Closed += (_, _) =>
        {
            if (_aktualizaceVysledekHandler is not null)
                AktualizaceSluzba.VysledekKontrolyZmenen -= _aktualizaceVysledekHandler;
        };

        // Applies a result that is already known at once, since a check may have finished before
        // this window subscribed.
        if (AktualizaceSluzba.PosledniVysledekKontroly is { } posledniVysledek)
            AktualizovatIndikatorAktualizace(posledniVysledek);
    }

    /// <summary>
    /// Runs one update check after startup and shows the update dialog only when the service says
    /// the result should appear. Errors, including the timeout, are swallowed by the empty catch.
    /// </summary>
    private async Task ZkontrolovatAktualizacePriStartuAsync()
    {
        if (_aktualizacePoStartuZkontrolovana)
            return;

        _aktualizacePoStartuZkontrolovana = true;
        try
        {
            // After 10 seconds the token cancels the request; the resulting exception ends in the
            // catch below, and the program is not blocked.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // ConfigureAwait(false) lets the rest of the method continue on a thread-pool thread,
            // so everything that touches the UI goes through Dispatcher.InvokeAsync below.
            var vysledek = await AktualizaceSluzba.ZkontrolovatAktualizaceAsync(cts.Token, null).ConfigureAwait(false);
            AktualizaceSluzba.ZaznamenatVysledekKontroly(vysledek);
            // Checked once before bothering the dispatcher, and again inside it, because the
            // skipped version may change while the call waits.
            if (!AktualizaceSluzba.MaSeZobrazitPriStartu(vysledek, NastaveniProgramu.PreskocenaVerzeAktualizace))
                return;

            // ApplicationIdle priority delays the dialog until the dispatcher has no more urgent
            // work, such as input or rendering.
            await Dispatcher.InvokeAsync(() =>
            {
                // While the call waited, the window may have unloaded or a shutdown may have
                // begun; in either case no dialog may open.
                if (!IsLoaded)
                    return;
                if (Application.Current is App aplikace && (aplikace.UkoncovaniProbiha || aplikace.CekaNaUkonceni))
                    return;
                if (!AktualizaceSluzba.MaSeZobrazitPriStartu(vysledek, NastaveniProgramu.PreskocenaVerzeAktualizace))
                    return;

                new AktualizaceOkno(vysledek, true) { Owner = this }.ShowDialog();
            }, DispatcherPriority.ApplicationIdle);
        }
        catch
        {
            // Kontrola aktualizací při startu nesmí narušit běh programu.
        }
    }

    /// <summary>
    /// Updates the status-bar indicator and four badges only for two states. An available update
    /// with a manifest shows all five. The enum's zero state hides them. Any other state leaves the
    /// previous display untouched, so an available update stays visible after a later failed check.
    /// </summary>
    private void AktualizovatIndikatorAktualizace(VysledekKontrolyAktualizaci vysledek)
    {
        if (vysledek.Stav == StavKontrolyAktualizaci.DostupnaAktualizace && vysledek.Manifest is not null)
        {
            _posledniVysledekAktualizace = vysledek;
            var verze = vysledek.Manifest.Verze.Trim();
            // Adds a "v" prefix only when the text lacks one: a manifest version of " 2.3.1 " is
            // trimmed to "2.3.1" and shown as "v2.3.1", while "V2.3" stays "V2.3". The tooltip
            // uses the trimmed text without the added prefix.
            var zobrazenaVerze = verze.StartsWith('v') || verze.StartsWith('V') ? verze : "v" + verze;
            TxtIndikatorAktualizace.Text = "K dispozici aktualizace " + zobrazenaVerze;
            BtnIndikatorAktualizace.ToolTip = "Na serveru je dostupná nová verze Účetní " + verze + ". Kliknutím zobrazíte přehled změn a možnost instalace.";
            StavIndikatorAktualizace.Visibility = Visibility.Visible;
            BadgeTabOProgramu.Visibility = Visibility.Visible;
            BadgeRibbonAktualizace.Visibility = Visibility.Visible;
            BadgeNavSekceOProgramu.Visibility = Visibility.Visible;
            BadgeNavAktualizace.Visibility = Visibility.Visible;
            return;
        }

        // Only the enum's zero state hides the badges, and it also replaces the remembered result
        // passed to the update dialog.
        if (vysledek.Stav == default(StavKontrolyAktualizaci))
        {
            _posledniVysledekAktualizace = vysledek;
            StavIndikatorAktualizace.Visibility = Visibility.Collapsed;
            BadgeTabOProgramu.Visibility = Visibility.Collapsed;
            BadgeRibbonAktualizace.Visibility = Visibility.Collapsed;
            BadgeNavSekceOProgramu.Visibility = Visibility.Collapsed;
            BadgeNavAktualizace.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Opens the update dialog with the last remembered result, which can still be null if no
    /// qualifying result has arrived yet.
    /// </summary>
    private void IndikatorAktualizace_Click(object sender, RoutedEventArgs e)
    {
        OznacitNavigaci(NavSekceOProgramu, 1);
        try
        {
            new AktualizaceOkno(_posledniVysledekAktualizace, false) { Owner = this }.ShowDialog();
        }
        finally
        {
            // Resets the navigator to the overview only if this window regained focus. If another
            // window took focus, the marking it set is left alone.
            if (IsActive)
                OznacitNavigaci(NavPrehled, zobrazit: false);
        }
    }

    // === Připomínky ===

    private void AktualizovatPripominkyBezDb()
    {
        // Uses its own short-lived context, initialised without a backup, because it runs from a
        // queued event outside any other database work. Any failure leaves the old reminder
        // display in place.
        try
        {
            using var db = new UcetniDatabaze();
            db.Inicializovat(false);
            AktualizovatPripominky(db);
        }
        catch
        {
            // Obnovení připomínek je pomocné; chyba nesmí přerušit práci v hlavním okně.
        }
    }

    /// <summary>
    /// Reads every due item up to the working date, with the flag set to true, and passes the list
    /// to AktualizovatUiPripominek. AktualizovatPrehled calls it while reusing its own open
    /// context.
    /// </summary>
    private void AktualizovatPripominky(UcetniDatabaze db)
    {
        var pracovniDatum = NastaveniProgramu.PracovniDatum;
        var splatne = PripominkySluzba.NacistVsechnySplatne(db, pracovniDatum, true);
        AktualizovatUiPripominek(pracovniDatum, splatne);
    }

    /// <summary>
    /// Fills the status-bar button and the dashboard card from a list that has already been read,
    /// with no database access. The caller passes the working date, so the card text matches the
    /// date the list was read for.
    /// </summary>
    private void AktualizovatUiPripominek(DateTime pracovniDatum, IReadOnlyList<SplatnaPolozkaPripominkovace> splatne)
    {
        var pocet = splatne.Count;
        TxtPripominkyStav.Text = $"🔔 Připomínky: {pocet}";
        // Any due item turns the status button amber; an empty list makes it transparent again.
        BtnPripominkyStav.Background = pocet > 0 ? new SolidColorBrush(Color.FromRgb(217, 119, 6)) : Brushes.Transparent;

        if (pocet == 0)
        {
            TxtPripominkyKartaStav.Text = "Žádné splatné připomínky";
            TxtPripominkyKartaStav.Foreground = Brushes.ForestGreen;
            TxtPripominkyKartaSeznam.Text = $"K pracovnímu datu {pracovniDatum:dd.MM.yyyy} není žádný splatný úkol ani faktura.";
            return;
        }

        // Czech plural forms: 1 gives "1 splatná připomínka", 2 to 4 give "3 splatné připomínky",
        // and 5 or more give "7 splatných připomínek". A zero count never reaches this point.
        TxtPripominkyKartaStav.Text = pocet switch
        {
            1 => "1 splatná připomínka",
            >= 2 and <= 4 => $"{pocet} splatné připomínky",
            _ => $"{pocet} splatných připomínek"
        };
        TxtPripominkyKartaStav.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));

        // The card lists at most three items as "• Name (dd.MM.yyyy)". With 5 due items it shows
        // three lines and then "… a dalších 2".
        var seznam = string.Join(Environment.NewLine, splatne.Take(3).Select(p => $"• {p.Nazev} ({p.Termin:dd.MM.yyyy})"));
        if (pocet > 3)
            seznam += Environment.NewLine + $"… a dalších {pocet - 3}";
        TxtPripominkyKartaSeznam.Text = seznam;
    }

    /// <summary>
    /// Runs the due-reminder check in the background and, when there is something to show, opens
    /// the daily reminder dialog. A call that arrives while another check is still running returns
    /// at once and is not queued. The flag is cleared only after the dialog has closed, because the
    /// awaited InvokeAsync includes ShowDialog.
    /// </summary>
    private async Task ZkontrolovatSplatnePripominkyAsync(bool priStartu)
    {
        // Exchange sets the flag to 1 and returns the old value. An old value of 1 means a check
        // is already running, so this call returns immediately.
        if (Interlocked.Exchange(ref _kontrolaPripominekProbiha, 1) != 0)
            return;

        try
        {
            // Read once, before the background work, so the database query and the card text use
            // the same date even if the user changes it meanwhile.
            var pracovniDatum = NastaveniProgramu.PracovniDatum;
            var vysledek = await Task.Run<(bool Povoleno, IReadOnlyList<SplatnaPolozkaPripominkovace> KZobrazeni, IReadOnlyList<SplatnaPolozkaPripominkovace> VsechnySplatne)>(() =>
            {
                // The background task opens its own context; a context created on the UI thread is
                // not shared with it.
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                var licence = new SpravaLicenceSluzba(db);
                // With neither trial mode nor the Agenda module, the check reports "not allowed"
                // and the UI is left unchanged.
                if (!licence.JeZkusebniRezim && !licence.MaModul(ModulyLicence.Agenda))
                    return (false, Array.Empty<SplatnaPolozkaPripominkovace>(), Array.Empty<SplatnaPolozkaPripominkovace>());

                // Only the startup run clears the postponement flags before reading, so items
                // postponed earlier can show again.
                if (priStartu)
                    PripominkySluzba.VymazatPriznakyOdlozeniPriStartu(db);

                // The list to display is read with the startup flag, while the counts always use
                // the full list read with the flag set to true. At startup both calls would be
                // identical, so the first list is reused.
                var splatneKZobrazeni = PripominkySluzba.NacistVsechnySplatne(db, pracovniDatum, priStartu);
                var vsechnySplatne = priStartu ? splatneKZobrazeni : PripominkySluzba.NacistVsechnySplatne(db, pracovniDatum, true);
                return (true, splatneKZobrazeni, vsechnySplatne);
            });

            if (!vysledek.Povoleno)
                return;

            // The status display is updated even when nothing needs the dialog. The dialog is
            // modal, and the dashboard is refreshed after it closes, because reminders may have
            // been handled in it.
            await Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded)
                    return;
                if (Application.Current is App aplikace && aplikace.CekaNaUkonceni)
                    return;

                AktualizovatUiPripominek(pracovniDatum, vysledek.VsechnySplatne);
                if (vysledek.KZobrazeni.Count == 0)
                    return;

                new DnesniPripominkyOkno(!priStartu) { Owner = this }.ShowDialog();
                AktualizovatPrehled();
            });
        }
        catch
        {
            // Kontrola připomínek na pozadí nesmí narušit běh programu.
        }
        finally
        {
            // Runs in finally, so the running flag is cleared after a success, an early return or
            // an exception.
            Interlocked.Exchange(ref _kontrolaPripominekProbiha, 0);
        }
    }

    private void OtevritPripominky_Click(object sender, RoutedEventArgs e)
    {
        OtevritPripominky();
    }

    private void NavPripominky_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritPripominky();
    }

    /// <summary>
    /// Marks child 8 of the settings section. Every index passed to OznacitNavigaci(section, index)
    /// is a position in that section's children in the XAML, so reordering those items means
    /// changing the indices.
    /// </summary>
    private void OtevritPripominky()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavNastaveni, 8);
        NacitaciOkno.OtevritDialog<PripominkyOkno>(this, "Připomínkovač", () => new PripominkyOkno());
        AktualizovatPrehled();
    }

    private void BtnOtevritDnesniPripominky_Click(object sender, RoutedEventArgs e)
    {
        if (!PovolitAgendu()) return;
        NacitaciOkno.OtevritDialog<DnesniPripominkyOkno>(this, "Dnešní splatné připomínky", () => new DnesniPripominkyOkno(false));
        AktualizovatPrehled();
    }

    /// <summary>
    /// Counts the due items while a loading indicator shows, and disposes both the indicator and
    /// the context before any dialog opens. A positive count opens today's list; otherwise the full
    /// reminder manager opens.
    /// </summary>
    private void BtnPripominkyStav_Click(object sender, RoutedEventArgs e)
    {
        if (!PovolitAgendu()) return;

        int pocetSplatnych;
        using (NacitaciOkno.Zobrazit(this, "Otevírám Připomínkovač…"))
        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            pocetSplatnych = PripominkySluzba.NacistVsechnySplatne(db, NastaveniProgramu.PracovniDatum, true).Count;
        }

        if (pocetSplatnych > 0)
            NacitaciOkno.OtevritDialog<DnesniPripominkyOkno>(this, "Dnešní splatné připomínky", () => new DnesniPripominkyOkno(false));
        else
            NacitaciOkno.OtevritDialog<PripominkyOkno>(this, "Připomínkovač", () => new PripominkyOkno());
        AktualizovatPrehled();
    }

    /// <summary>
    /// Shows the working date and the active accounting year in the status bar. When the working
    /// date's day differs from today, the button turns amber and "(změněno)" is added to the date
    /// text.
    /// </summary>
    private void AktualizovatZobrazeniDatumu()
    {
        var datum = NastaveniProgramu.PracovniDatum;
        TxtPracovniDatum.Text = datum.ToString("dd.MM.yyyy");
        TxtUcetniRok.Text = $"Účetní rok: {NastaveniProgramu.AktivniUcetniRok}";

        if (datum.Date != DateTime.Today)
        {
            BtnPracovniDatum.Background = new SolidColorBrush(Color.FromRgb(217, 119, 6));
            TxtPracovniDatum.Text = $"{datum:dd.MM.yyyy} (změněno)";
        }
        else
        {
            BtnPracovniDatum.Background = Brushes.Transparent;
        }
    }

    // === Pracovní datum ===

    private void BtnPracovniDatum_Click(object sender, RoutedEventArgs e)
    {
        // The flag brackets the programmatic assignments so SelectedDatesChanged ignores them. The
        // popup then toggles, so a second click closes it.
        _aktualizujiKalendar = true;
        KalendarPracovniDatum.SelectedDate = NastaveniProgramu.PracovniDatum;
        KalendarPracovniDatum.DisplayDate = NastaveniProgramu.PracovniDatum;
        _aktualizujiKalendar = false;
        PopupKalendar.IsOpen = !PopupKalendar.IsOpen;
    }

    /// <summary>
    /// After a user picks a date, the steps run in a fixed order: store the date, close the popup,
    /// update the label, check that the year exists, rebuild the dashboard, then check reminders
    /// for the new date. A cleared selection (null) does nothing.
    /// </summary>
    private void KalendarPracovniDatum_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_aktualizujiKalendar)
            return;

        if (KalendarPracovniDatum.SelectedDate is { } vybraneDatum)
        {
            // The Calendar keeps mouse capture after a date is chosen, so capture is released here
            // to let the next click reach other controls.
            Mouse.Capture(null);
            NastaveniProgramu.NastavitPracovniDatum(vybraneDatum);
            PopupKalendar.IsOpen = false;
            AktualizovatZobrazeniDatumu();
            KontrolovatZalozeniAktivnihoRoku();
            AktualizovatPrehled();
            _ = ZkontrolovatSplatnePripominkyAsync(priStartu: false);
        }
    }

    /// <summary>
    /// Same sequence as choosing a date in the calendar, but with today's date, and without the
    /// capture release because the click came from a button.
    /// </summary>
    private void BtnDnesniDatum_Click(object sender, RoutedEventArgs e)
    {
        NastaveniProgramu.NastavitPracovniDatum(DateTime.Today);
        PopupKalendar.IsOpen = false;
        AktualizovatZobrazeniDatumu();
        KontrolovatZalozeniAktivnihoRoku();
        AktualizovatPrehled();
        _ = ZkontrolovatSplatnePripominkyAsync(priStartu: false);
    }

    /// <summary>
    /// Upozorní uživatele, pokud agenda nemá založený aktivní účetní rok, a nabídne přechod na nový rok.
    /// </summary>
    private void KontrolovatZalozeniAktivnihoRoku()
    {
        // The connection is opened explicitly so initialisation and the year lookup share one
        // connection. It is closed in finally, before the message box, so no connection stays open
        // while the modal prompt waits.
        using var db = new UcetniDatabaze();
        db.Database.OpenConnection();
        var aktivniRok = NastaveniProgramu.AktivniUcetniRok;
        bool rokExistuje;
        try
        {
            db.Inicializovat(false);
            // The year counts as set up only when AgendaSluzba returns an agenda record for it.
            rokExistuje = AgendaSluzba.NacistAgenduProRok(db, aktivniRok) is not null;
        }
        finally
        {
            db.Database.CloseConnection();
        }

        if (rokExistuje)
            return;

        if (MessageBox.Show(
            $"Účetní rok {aktivniRok} ještě nebyl založen. Nový účetní rok se při změně pracovního data nevytváří automaticky. Chcete otevřít přechod na nový rok?",
            "Účetní rok není založen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            OtevritPrechodNovyRok();
        }
    }

    /// <summary>
    /// Returns true when any of the three recorded inputs differs from the current one: the data
    /// version, the working date, or the database path compared without regard to case.
    /// </summary>
    private bool JeTrebaObnovitPrehled()
    {
        return _posledniVerzeDatPrehledu != NastaveniProgramu.VerzeZmenDatabaze
               || _posledniDatumPrehledu != NastaveniProgramu.PracovniDatum
               || !string.Equals(_posledniCestaAgendyPrehledu, NastaveniProgramu.AktualniCestaKDatabazi, StringComparison.OrdinalIgnoreCase);
    }

    // === Přehled agendy ===

    private void AktualizovatPrehled(bool vynutit = false)
    {
        // Formats with two decimals and group separators in the current culture, then appends "
        // Kč"; for example 12345.5 becomes "12,345.50 Kč" under an English culture.
        static string Castka(decimal castka) => $"{castka:N2} Kč";

        // Without vynutit, a call whose inputs are unchanged does nothing. Buttons and dialogs
        // that may have changed data behind the version counter pass true.
        if (!vynutit && !JeTrebaObnovitPrehled())
            return;

        // One explicitly opened connection serves all the reads below and is closed in finally,
        // even when a step throws.
        using var db = new UcetniDatabaze();
        db.Database.OpenConnection();
        try
        {
            db.Inicializovat(false);
            var rok = NastaveniProgramu.AktivniUcetniRok;
            var statistiky = StatistikySluzba.Nacist(db, rok, NastaveniProgramu.PracovniDatum);

            TxtNadpisPrehledu.Text = $"Přehled agendy (rok {rok})";
            TxtPocetKontaktu.Text = statistiky.PocetKontaktu.ToString();
            // The estimated base is nullable. Null shows "—" and adds a hint to set up the year. A
            // negative value switches to the loss label in red. Zero or more shows the base label
            // in green.
            var czech = statistiky.OrientacniZakladDane;
            TxtZakladPopis.Text = czech is < 0 ? "ORIENTAČNÍ DAŇOVÁ ZTRÁTA Z PODNIKÁNÍ" : "ORIENTAČNÍ DÍLČÍ ZÁKLAD DANĚ Z PODNIKÁNÍ";
            TxtCistyZisk.Text = czech is { } cistyZisk ? Castka(cistyZisk) : "—";
            TxtCistyZisk.Foreground = czech is < 0 ? Brushes.Firebrick : Brushes.ForestGreen;
            TxtDanovePrijmy.Text = Castka(statistiky.DanovePrijmy);
            TxtDanoveVydaje.Text = Castka(statistiky.DanoveVydaje);
            TxtUplatneneVydaje.Text = statistiky.OrientacniUplatneneVydaje is { } uplatneneVydaje
                ? Castka(uplatneneVydaje)
                : "—";
            // "Skutecne" shows actual expenses. "Pausal" shows the flat-rate percentage only when
            // a claimed amount was computed. Anything else, including missing settings or a flat
            // rate without a result, shows the misconfiguration text. Inside the "Pausal" arm
            // NastaveniAgendy cannot be null, because RezimVydaju matched.
            TxtRezimVydaju.Text = statistiky.NastaveniAgendy?.RezimVydaju switch
            {
                "Skutecne" => "Ve výpočtu: skutečné výdaje",
                "Pausal" when statistiky.OrientacniUplatneneVydaje is { } =>
                    $"Ve výpočtu: paušál {statistiky.NastaveniAgendy.PausalProcento} % z příjmů",
                _ => "Režim výdajů není správně nastaven"
            };
            // Builds one warning paragraph: a fixed first sentence, then separate additions for
            // VAT payers, for the flat-rate mode and for a missing base, each added only when its
            // condition holds.
            TxtUpozorneniZaklad.Text =
                "Součet záznamů za celý účetní rok; nezařazené doklady mohou výsledek změnit. Před přiznáním ověřte předkontace a případné daňové úpravy." +
                (statistiky.NastaveniAgendy?.JePlatceDph == true
                    ? " Částky v deníku mohou obsahovat DPH; základ je nutné upravit."
                    : "") +
                (statistiky.NastaveniAgendy?.RezimVydaju == "Pausal"
                    ? " Paušál je pouze jednoduchý odhad: neověřuje limity výdajů ani různé druhy příjmů."
                    : "") +
                (czech is null ? " Založte rok a zkontrolujte režim výdajů v nastavení agendy." : "");
            TxtNedanovePrijmy.Text = Castka(statistiky.NedanovePrijmy);
            TxtNedanoveVydaje.Text = Castka(statistiky.NedanoveVydaje);
            TxtPenizeCelkem.Text = Castka(statistiky.PenizeCelkem);
            TxtZustatekBanka.Text = Castka(statistiky.ZustatekBanka);
            TxtZustatekPokladna.Text = Castka(statistiky.ZustatekPokladna);
            TxtVydaneCelkem.Text = Castka(statistiky.VydaneCelkem);
            TxtVydaneZbyva.Text = Castka(statistiky.VydaneZbyvaUhradit);
            TxtVydanePoSplatnosti.Text = $"Po splatnosti: {Castka(statistiky.VydanePoSplatnostiCastka)} ({statistiky.VydanePoSplatnostiPocet} dokladů)";
            TxtVydanePoSplatnosti.Foreground = statistiky.VydanePoSplatnostiCastka > 0 ? Brushes.Firebrick : Brushes.SlateGray;
            TxtPrijateCelkem.Text = Castka(statistiky.PrijateCelkem);
            TxtPrijateZbyva.Text = Castka(statistiky.PrijateZbyvaUhradit);
            TxtPrijatePoSplatnosti.Text = $"Po splatnosti: {Castka(statistiky.PrijatePoSplatnostiCastka)} ({statistiky.PrijatePoSplatnostiPocet} dokladů)";
            TxtPrijatePoSplatnosti.Foreground = statistiky.PrijatePoSplatnostiCastka > 0 ? Brushes.Firebrick : Brushes.SlateGray;
            // A zero count shows "Vše spárováno" in green; any other count is shown in red with
            // the number.
            TxtNesparovanePohyby.Text = statistiky.NespárovaneBankovniPohybyPocet == 0
                ? "Vše spárováno"
                : $"{statistiky.NespárovaneBankovniPohybyPocet} nespárovaných pohybů";
            TxtNesparovanePohyby.Foreground = statistiky.NespárovaneBankovniPohybyPocet == 0 ? Brushes.ForestGreen : Brushes.Firebrick;
            TxtOtevreneObjednavky.Text = $"{statistiky.OtevreneObjednavkyPocet} otevřených";

            TxtStavDatabaze.Text = "Databáze: " + NastaveniProgramu.AktualniCestaKDatabazi;

            // Only the first MojeFirma row is used. The agenda is treated as practice when that
            // row's flag is set or its trimmed IČO equals the fixed value compared here. With no
            // row, both tests are false.
            var firma = db.MojeFirma.FirstOrDefault();
            var jeCvicna = firma?.JeCvicnaAgenda == true
                || string.Equals(firma?.Ico?.Trim(), "11111111", StringComparison.Ordinal);
            // Stored in program-wide settings, so other windows can read the practice flag after
            // this refresh.
            NastaveniProgramu.JeAktivniCvicnaAgenda = jeCvicna;
            PruhCvicnaAgenda.Visibility = jeCvicna ? Visibility.Visible : Visibility.Collapsed;
            if (jeCvicna)
            {
                StavovyRadek.Background = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                StavovyRadek.Foreground = Brushes.White;
            }
            else
            {
                // SetResourceReference restores the dynamic theme brushes in place of the fixed
                // red ones, so moving from a practice agenda to a real one brings back the normal
                // status-bar colours.
                StavovyRadek.SetResourceReference(Control.BackgroundProperty, "BarvaAkcentu");
                StavovyRadek.SetResourceReference(Control.ForegroundProperty, "BarvaTextuNaAkcentu");
            }
            Title = jeCvicna ? "[CVIČNÁ AGENDA] Účetní" : "Účetní";
            // When the firm name is empty, a fixed placeholder is shown; the " ▾" suffix goes with
            // the agenda-switching button.
            var nazevFirmy = string.IsNullOrWhiteSpace(firma?.Nazev) ? "Hlavní účetnictví (údaje o firmě nevyplněny)" : firma.Nazev;
            TxtAgendaFirma.Text = (jeCvicna ? "⚠️ CVIČNÁ AGENDA: " : "Agenda: ") + nazevFirmy + " ▾";
            try
            {
                // Prefers the database path reported by OchranaDatabaze and falls back to the
                // configured path.
                var aktivniCestaDatabaze = OchranaDatabaze.AktivniCesta ?? NastaveniProgramu.AktualniCestaKDatabazi;
                // IČO comes from the firm record. If that is empty, it is read from the stored
                // data for the database path, and with no path it stays null.
                var icoAgendy = !string.IsNullOrWhiteSpace(firma?.Ico)
                    ? firma.Ico
                    : string.IsNullOrWhiteSpace(aktivniCestaDatabaze)
                        ? null
                        : NastaveniProgramu.NacistIcoDatabaze(aktivniCestaDatabaze);

                if (!string.IsNullOrWhiteSpace(aktivniCestaDatabaze))
                {
                    // Without a firm name, the file name without its extension is used, so
                    // "Agenda.db" is registered as "Agenda".
                    var nazevAgendy = string.IsNullOrWhiteSpace(firma?.Nazev)
                        ? Path.GetFileNameWithoutExtension(aktivniCestaDatabaze)
                        : firma.Nazev;
                    // The signature joins path, name, IČO and practice flag with '|', so a change
                    // in any of them re-registers the agenda. A null IČO becomes an empty segment.
                    var signatura = $"{aktivniCestaDatabaze}|{nazevAgendy}|{icoAgendy}|{jeCvicna}";
                    if (!string.Equals(_posledniRegistrovanaSignatura, signatura, StringComparison.Ordinal))
                    {
                        NastaveniProgramu.RegistrovatNeboAktualizovatAgendu(new ZaznamAgendy
                        {
                            Nazev = nazevAgendy,
                            Ico = icoAgendy ?? string.Empty,
                            CestaKDatabazi = aktivniCestaDatabaze,
                            JeCvicnaAgenda = jeCvicna
                        });
                        // Updated only after a successful registration, so if the registration
                        // throws, the next refresh tries again.
                        _posledniRegistrovanaSignatura = signatura;
                    }
                }
            }
            catch
            {
                // Registrace posledních agend je pomocná funkce; nesmí blokovat otevření hlavního okna.
            }

            // The status text is chosen in priority order. Reaching the trial limit (read-only)
            // comes first, then trial mode, then an active Agenda module. Otherwise the agenda is
            // locked. The same text goes to the status bar and the navigator header.
            var licence = new SpravaLicenceSluzba(db);
            var licenceStav = licence.DosazenZkusebniLimit()
                ? "🔒 Zkušební limit – pouze čtení"
                : licence.JeZkusebniRezim
                    ? "Agenda: zkušební režim"
                    : licence.MaModul(ModulyLicence.Agenda)
                        ? "Agenda: aktivní"
                        : "🔒 Agenda není v licenci";
            TxtLicenceStav.Text = licenceStav;
            TxtLicenceNavigator.Text = licenceStav;
            // With a valid decoded licence, the developer tab lists its modules; otherwise it
            // shows the trial notice. NavModulyLicence_Selected shows the same text.
            var dekodovanaLicence = licence.NacistLicenci();
            TxtVyvojarskaLicence.Text = dekodovanaLicence.JePlnaLicence
                ? LicencniAlgoritmus.PopisModulu(dekodovanaLicence.Moduly)
                : "Zkušební režim – není aktivní placená licence.";
            // Locked means neither trial mode nor the Agenda module. Then the Obchod and Peníze
            // tabs get a lock icon, and the listed sections and single settings items are tagged
            // "Uzamceno".
            var licenceJeNaplatna = !licence.JeZkusebniRezim && !licence.MaModul(ModulyLicence.Agenda);
            TabObchod.Header = licenceJeNaplatna ? "  🔒 Obchod  " : "  Obchod  ";
            TabPenize.Header = licenceJeNaplatna ? "  🔒 Peníze  " : "  Peníze  ";
            OznacitLicenciNavigatoru(NavObchod, licenceJeNaplatna);
            OznacitLicenciNavigatoru(NavPenize, licenceJeNaplatna);
            OznacitLicenciNavigatoru(NavUcetnictvi, licenceJeNaplatna);
            OznacitLicenciNavigatoru(NavPolozkaNastaveniAgendy, licenceJeNaplatna);
            OznacitLicenciNavigatoru(NavPolozkaImporty, licenceJeNaplatna);
            OznacitLicenciNavigatoru(NavPolozkaPripominky, licenceJeNaplatna);
            // Refreshes the reminders on the context that is already open.
            AktualizovatPripominky(db);
            // The service and warehouse modules are checked separately; trial mode unlocks both.
            var servisZamceny = !licence.JeZkusebniRezim && !licence.MaModul(ModulyLicence.Servis);
            var skladZamceny = !licence.JeZkusebniRezim && !licence.MaModul(ModulyLicence.Sklad);
            TabServis.Header = servisZamceny ? "  🔒 Servis a posudky  " : "  Servis a posudky  ";
            TabSklad.Header = skladZamceny ? "  🔒 Sklad  " : "  Sklad  ";
            OznacitLicenciNavigatoru(NavSekceServis, servisZamceny);
            OznacitLicenciNavigatoru(NavSekceSklad, skladZamceny);

            // The snapshot fields are written last. If any earlier step throws, they keep their
            // old values and the next call rebuilds again.
            TxtUcetniRok.Text = $"Účetní rok: {rok}";
            _posledniVerzeDatPrehledu = NastaveniProgramu.VerzeZmenDatabaze;
            _posledniDatumPrehledu = NastaveniProgramu.PracovniDatum;
            _posledniCestaAgendyPrehledu = NastaveniProgramu.AktualniCestaKDatabazi;
        }
        finally
        {
            db.Database.CloseConnection();
        }
    }

    /// <summary>
    /// Sets or clears the "Uzamceno" tag on the section and its direct child items only; deeper
    /// levels are not touched, and false resets the tags to null.
    /// </summary>
    private static void OznacitLicenciNavigatoru(TreeViewItem sekce, bool zamceno)
    {
        sekce.Tag = zamceno ? "Uzamceno" : null;
        foreach (var polozka in sekce.Items.OfType<TreeViewItem>())
            polozka.Tag = zamceno ? "Uzamceno" : null;
    }

    /// <summary>
    /// Moves the "Aktivni" automation status from the previous item to this one and clears the tree
    /// selection. Clearing the selection matters because Selected fires only on a change, and
    /// without it a second click on the same item would do nothing. When zobrazit is true, a hidden
    /// navigator is shown, and UpdateLayout runs first so the item has a layout before
    /// BringIntoView.
    /// </summary>
    private void OznacitNavigaci(TreeViewItem polozka, bool zobrazit = true)
    {
        if (_aktivniNavigace is not null)
            AutomationProperties.SetItemStatus(_aktivniNavigace, string.Empty);

        _aktivniNavigace = polozka;
        AutomationProperties.SetItemStatus(polozka, "Aktivni");

        if (StromNavigatoru.SelectedItem is TreeViewItem aktivniPolozka)
            aktivniPolozka.IsSelected = false;

        // Returning to the overview re-applies the expansion of the remembered section, which is
        // collapsed or expanded according to the current mode.
        if (polozka == NavPrehled)
            ObnovitRozbaleniAktivniSekce();

        if (!zobrazit)
            return;

        PanelNavigator.Visibility = Visibility.Visible;
        PanelNavigatorSkryty.Visibility = Visibility.Collapsed;
        StromNavigatoru.UpdateLayout();
        polozka.BringIntoView();
    }

    /// <summary>
    /// Expands the section, collapsing the others in collapse mode, then marks child number index.
    /// The cast expects a TreeViewItem at that position, and an index past the end throws.
    /// </summary>
    private void OznacitNavigaci(TreeViewItem sekce, int index)
    {
        _aktivniSekceNavigatoru = sekce;

        if (_automatickySbalitNavigator)
            NastavitRozbaleniSekci(rozbalit: false, ponechatRozbalenou: sekce);

        sekce.IsExpanded = true;
        OznacitNavigaci((TreeViewItem)sekce.Items[index]);
    }

    private void RibbonKarty_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Události SelectionChanged vnořených ovládacích prvků probublávají až k TabControlu.
        // Rozhodující je zdroj události, nikoli odesílatel.
        if (!IsLoaded || !ReferenceEquals(e.OriginalSource, RibbonKarty))
            return;

        // Switching ribbon tabs only expands the matching navigator section; no item is marked and
        // nothing opens. Tabs without a mapping are ignored.
        var sekce = ZiskatSekciProRibbonTab(RibbonKarty.SelectedItem as TabItem);
        if (sekce is null)
            return;

        _aktivniSekceNavigatoru = sekce;
        if (_automatickySbalitNavigator)
            NastavitRozbaleniSekci(rozbalit: false, ponechatRozbalenou: sekce);

        sekce.IsExpanded = true;
    }

    /// <summary>
    /// Maps each ribbon tab to its navigator section by reference; a null or unknown tab gives
    /// null.
    /// </summary>
    private TreeViewItem? ZiskatSekciProRibbonTab(TabItem? tab)
    {
        if (tab is null) return null;
        if (ReferenceEquals(tab, TabObchod)) return NavObchod;
        if (ReferenceEquals(tab, TabPenize)) return NavPenize;
        if (ReferenceEquals(tab, TabServis)) return NavSekceServis;
        if (ReferenceEquals(tab, TabSklad)) return NavSekceSklad;
        if (ReferenceEquals(tab, TabUcetnictvi)) return NavUcetnictvi;
        if (ReferenceEquals(tab, TabNastaveni)) return NavNastaveni;
        if (ReferenceEquals(tab, TabOProgramu)) return NavSekceOProgramu;
        if (ReferenceEquals(tab, TabKeyGenerator)) return NavSekceKeyGenerator;
        return null;
    }

    private void ObnovitRozbaleniAktivniSekce()
    {
        // When no section has been chosen yet, the section for the selected ribbon tab is used. A
        // null result just collapses everything in collapse mode.
        var sekce = _aktivniSekceNavigatoru ?? ZiskatSekciProRibbonTab(RibbonKarty?.SelectedItem as TabItem);
        if (_automatickySbalitNavigator)
            NastavitRozbaleniSekci(rozbalit: false, ponechatRozbalenou: sekce);

        if (sekce is not null)
            sekce.IsExpanded = true;
    }

    private void NastavitRozbaleniSekci(bool rozbalit, TreeViewItem? ponechatRozbalenou = null)
    {
        // Acts only on top-level items that have children, so NavPrehled is never touched. True
        // expands them all; false expands only ponechatRozbalenou.
        foreach (var sekce in StromNavigatoru.Items.OfType<TreeViewItem>().Where(item => item.HasItems))
            sekce.IsExpanded = rozbalit || ReferenceEquals(sekce, ponechatRozbalenou);
    }

    /// <summary>
    /// Switching back to collapse mode immediately collapses everything except the active section.
    /// </summary>
    private void BtnSbalitVse_Click(object sender, RoutedEventArgs e)
    {
        _automatickySbalitNavigator = true;
        ObnovitRozbaleniAktivniSekce();
    }

    private void BtnRozbalitVse_Click(object sender, RoutedEventArgs e)
    {
        _automatickySbalitNavigator = false;
        NastavitRozbaleniSekci(rozbalit: true);
    }

    private void NavPrehled_Selected(object sender, RoutedEventArgs e)
    {
        // Handled stops the Selected event from bubbling further up the tree.
        e.Handled = true;
        OznacitNavigaci(NavPrehled, zobrazit: false);
    }

    /// <summary>
    /// The container style attaches this handler to every tree item, so a child item's Selected
    /// also bubbles here. Only events that began on the section itself are acted on.
    /// </summary>
    private void NavSekce_Selected(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, sender))
            return;

        e.Handled = true;
        if (sender is TreeViewItem sekce)
        {
            // Deselecting lets a second click on the same section raise Selected again, and the
            // section becomes the one kept expanded.
            sekce.IsSelected = false;
            _aktivniSekceNavigatoru = sekce;
            if (_automatickySbalitNavigator)
                NastavitRozbaleniSekci(rozbalit: false, ponechatRozbalenou: sekce);
            sekce.IsExpanded = true;
        }
    }

    /// <summary>
    /// Ve zkušebním režimu zobrazí uživateli stav zkušebních limitů a další postup.
    /// </summary>
    private void ZobrazitStavZkusebniVerze()
    {
        using var db = new UcetniDatabaze();
        db.Database.OpenConnection();
        string zprava;
        try
        {
            var licence = new SpravaLicenceSluzba(db);
            if (!licence.JeZkusebniRezim)
                return;

            var (pocetKontaktu, pocetUctu, pocetZaznamu) = licence.PocetZkusebnichZaznamu();
            var dalsiKrok = licence.DosazenZkusebniLimit()
                ? "Limit byl dosažen: program je pouze pro čtení. Pro zápis aktivujte licenci s modulem Agenda v okně O programu."
                : "Po dosažení kteréhokoli limitu přejde program do režimu pouze pro čtení.";
            zprava =
                "Používáte zkušební verzi.\n\n" +
                SpravaLicenceSluzba.PopisZkusebnichLimitu(pocetKontaktu, pocetUctu, pocetZaznamu) + "\n\n" +
                dalsiKrok;
        }
        finally
        {
            db.Database.CloseConnection();
        }

        MessageBox.Show(zprava, "Zkušební verze", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Warns once per database path when the trial limit has been reached. A path is recorded only
    /// when the limit is actually reached. A database below the limit is therefore checked again
    /// after each real refresh.
    /// </summary>
    private void UpozornitNaZkusebniLimity()
    {
        var aktivniCesta = NastaveniProgramu.AktualniCestaKDatabazi;
        if (_upozorneneDatabaze.Contains(aktivniCesta))
            return;

        using var db = new UcetniDatabaze();
        db.Database.OpenConnection();
        int pocetKontaktu, pocetUctu, pocetZaznamu;
        try
        {
            var licence = new SpravaLicenceSluzba(db);
            if (!licence.DosazenZkusebniLimit())
                return;
            (pocetKontaktu, pocetUctu, pocetZaznamu) = licence.PocetZkusebnichZaznamu();
        }
        finally
        {
            db.Database.CloseConnection();
        }

        // Recorded before the question appears, so answering "No" also stops the warning from
        // repeating for this database.
        _upozorneneDatabaze.Add(aktivniCesta);
        var odpoved = MessageBox.Show(this,
            "Zkušební limit byl dosažen. Program je pouze pro čtení.\n\n" +
            SpravaLicenceSluzba.PopisZkusebnichLimitu(pocetKontaktu, pocetUctu, pocetZaznamu) + "\n\n" +
            "Chcete otevřít O programu a aktivovat licenci?",
            "Zkušební verze", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (odpoved == MessageBoxResult.Yes)
        {
            var okno = new OProgramuOkno(TxtVerzeProgramu.Text) { Owner = this };
            okno.ShowDialog();
        }
    }

    private bool PovolitAgendu()
    {
        return true;
    }

    private void BtnObnovitPrehled_Click(object sender, RoutedEventArgs e)
    {
        // Passes true so the rebuild runs even when the recorded inputs are unchanged.
        AktualizovatPrehled(true);
    }

    private void OtevritStatistiky_Click(object sender, RoutedEventArgs e)
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavUcetnictvi, 1);
        NacitaciOkno.OtevritDialog<StatistikyOkno>(this, "Přehled a grafy podnikání", () => new StatistikyOkno());
        AktualizovatPrehled();
    }

    private void NavStatistiky_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritStatistiky_Click(sender, e);
    }

    // === Ovládání viditelnosti navigátoru a adresáře ===

    private void BtnSkrytNavigator_Click(object sender, RoutedEventArgs e)
    {
        PanelNavigator.Visibility = Visibility.Collapsed;
        PanelNavigatorSkryty.Visibility = Visibility.Visible;
    }

    private void BtnZobrazitNavigator_Click(object sender, RoutedEventArgs e)
    {
        PanelNavigatorSkryty.Visibility = Visibility.Collapsed;
        PanelNavigator.Visibility = Visibility.Visible;
    }

    // === Adresář ===

    private void OtevritAdresar_Click(object sender, RoutedEventArgs e)
    {
        OtevritAdresar();
    }

    private void NavAdresar_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritAdresar();
    }

    /// <summary>
    /// Keeps a single non-modal address book. A missing or hidden window is created; an existing
    /// one is restored from minimised and brought to the front.
    /// </summary>
    private void OtevritAdresar()
    {
        if (!PovolitAgendu())
            return;
        OznacitNavigaci(NavObchod, 0);
        if (_adresarOkno is null || !_adresarOkno.IsVisible)
        {
            _adresarOkno = NacitaciOkno.OtevritOkno(this, "Adresář",
                () => new AdresarOkno(),
                okno =>
                {
                    // Each activation of the address book marks its navigator item again. When it
                    // closes, the field is cleared and the dashboard is refreshed, since contacts
                    // may have changed.
                    okno.Activated += (_, _) => OznacitNavigaci(NavObchod, 0);
                    okno.Closed += (_, _) =>
                    {
                        _adresarOkno = null;
                        AktualizovatPrehled();
                    };
                });
        }
        else
        {
            if (_adresarOkno.WindowState == WindowState.Minimized)
                _adresarOkno.WindowState = WindowState.Normal;
            _adresarOkno.Activate();
        }
    }

    private void OtevritMojiFirmu_Click(object sender, RoutedEventArgs e)
    {
        OtevritMojiFirmu();
    }

    private void NavMojeFirma_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritMojiFirmu();
    }

    private void OtevritMojiFirmu()
    {
        OznacitNavigaci(NavNastaveni, 0);
        // The dashboard is rebuilt, forced, only when the dialog returned true.
        var (_, ulozeno) = NacitaciOkno.OtevritDialog<MojeFirmaOkno>(this, "Moje firma", () => new MojeFirmaOkno());
        if (ulozeno == true)
            AktualizovatPrehled(true);
    }

    private void OtevritNastaveniDatabaze_Click(object sender, RoutedEventArgs e)
    {
        OtevritNastaveniDatabaze();
    }

    private void OtevritPredkontace_Click(object sender, RoutedEventArgs e)
    {
        OtevritPredkontace();
    }

    private void OtevritSablonyTisku_Click(object sender, RoutedEventArgs e)
    {
        OznacitNavigaci(NavNastaveni, 2);
        NacitaciOkno.OtevritDialog<SablonyTiskuOkno>(this, "Tiskové šablony", () => new SablonyTiskuOkno());
    }

    private void OtevritNastaveniEmailu_Click(object sender, RoutedEventArgs e)
    {
        OznacitNavigaci(NavNastaveni, 3);
        NacitaciOkno.OtevritDialog<NastaveniEmailuOkno>(this, "Nastavení e-mailu", () => new NastaveniEmailuOkno());
    }

    private void OtevritOProgramu_Click(object sender, RoutedEventArgs e)
    {
        OznacitNavigaci(NavSekceOProgramu, 0);
        NacitaciOkno.OtevritDialog<OProgramuOkno>(this, "O programu", () => new OProgramuOkno(TxtVerzeProgramu.Text));
        // A forced rebuild after the About dialog reads the licence labels, locks and tabs again.
        AktualizovatPrehled(true);
    }

    private void NavOProgramu_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritOProgramu_Click(sender, e);
    }

    private void ZjistitAktualizace_Click(object sender, RoutedEventArgs e)
    {
        OznacitNavigaci(NavSekceOProgramu, 1);
        try
        {
            new AktualizaceOkno(null, false) { Owner = this }.ShowDialog();
        }
        finally
        {
            if (IsActive)
                OznacitNavigaci(NavPrehled, zobrazit: false);
        }
    }

    private void NavZjistitAktualizace_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ZjistitAktualizace_Click(sender, e);
    }

    private void OtevritNapovedu_Click(object sender, RoutedEventArgs e)
    {
        OznacitNavigaci(NavSekceOProgramu, 2);
        try
        {
            NapovedaSluzba.OtevritNapovedu(this);
        }
        finally
        {
            if (IsActive)
                OznacitNavigaci(NavPrehled, zobrazit: false);
        }
    }

    private void NavNapoveda_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritNapovedu_Click(sender, e);
    }

    /// <summary>
    /// Starts the external licence tool and hands it the active database key. Availability is
    /// checked again here, because tab visibility was decided only once, at construction.
    /// </summary>
    private void SpustitKeyGenerator_Click(object sender, RoutedEventArgs e)
    {
        OznacitNavigaci(NavSekceKeyGenerator, 0);
        var cestaGeneratoru = Path.Combine(AppContext.BaseDirectory, "UcetniKeyGenerator.exe");
        if (!SpravaLicenceSluzba.JeVyvojarskyGeneratorDostupny())
        {
            MessageBox.Show(this, "Autentický nástroj UcetniKeyGenerator nebyl ve složce aplikace ověřen.", "Key Generator", MessageBoxButton.OK, MessageBoxImage.Warning);
            OznacitNavigaci(NavPrehled, zobrazit: false);
            return;
        }
        try
        {
            // A missing key throws InvalidOperationException, which the catch below turns into an
            // error message.
            var aktivniKlic = SifrovaniDatabazeSluzba.AktivniKlic
                ?? throw new InvalidOperationException("Aktivní klíč účetní databáze není dostupný.");
            // UseShellExecute must be false to redirect standard input. UTF-8 without a BOM keeps
            // the key bytes from being preceded by a byte-order mark.
            var startInfo = new ProcessStartInfo
            {
                FileName = cestaGeneratoru,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                StandardInputEncoding = new System.Text.UTF8Encoding(false)
            };
            // The key is written to standard input, so it never appears in the process's argument
            // list.
            startInfo.ArgumentList.Add("--stdin-klic");
            using var proces = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Proces generátoru se nepodařilo vytvořit.");
            // Disposing the writer closes the child's input stream after the single line, so the
            // tool reads a complete input. The process handle is disposed without waiting for the
            // tool to exit.
            using var vstup = proces.StandardInput;
            vstup.WriteLine(aktivniKlic);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Generátor klíčů se nepodařilo spustit nebo mu předat přístup k databázi:\n" + ex.Message, "Key Generator", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            OznacitNavigaci(NavPrehled, zobrazit: false);
        }
    }

    private void NavKeyGenerator_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        SpustitKeyGenerator_Click(sender, e);
    }

    private void NavModulyLicence_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OznacitNavigaci(NavSekceKeyGenerator, 1);
        // Shows the text that AktualizovatPrehled last placed in the developer tab.
        MessageBox.Show(this, TxtVyvojarskaLicence.Text, "Aktivní licence a moduly", MessageBoxButton.OK, MessageBoxImage.Information);
        OznacitNavigaci(NavPrehled, zobrazit: false);
    }

    private void NavNastaveniEmailu_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritNastaveniEmailu_Click(sender, e);
    }

    /// <summary>
    /// async void because it is an event handler; the navigator is reset in OtevritAuditAsync's
    /// finally block.
    /// </summary>
    private async void NavAudit_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await OtevritAuditAsync();
    }

    private async void OtevritAudit_Click(object sender, RoutedEventArgs e)
    {
        await OtevritAuditAsync();
    }

    private async Task OtevritAuditAsync()
    {
        OznacitNavigaci(NavNastaveni, 6);
        try
        {
            await AuditDatOkno.SpustitAsync(this);
        }
        finally
        {
            if (IsActive)
                OznacitNavigaci(NavPrehled, zobrazit: false);
        }
    }

    private void NavSablonyTisku_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritSablonyTisku_Click(sender, e);
    }

    private void NavPredkontace_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritPredkontace();
    }

    private void OtevritPredkontace()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavUcetnictvi, 2);
        NacitaciOkno.OtevritDialog<PredkontaceOkno>(this, "Předkontace", () => new PredkontaceOkno());
    }

    private void OtevritNastaveniAgendy_Click(object sender, RoutedEventArgs e)
    {
        OtevritNastaveniAgendy();
    }

    private void NavDrobnyMajetek_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritDrobnyMajetek();
    }

    private void OtevritDrobnyMajetek_Click(object sender, RoutedEventArgs e)
    {
        OtevritDrobnyMajetek();
    }

    private void OtevritDrobnyMajetek()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavUcetnictvi, 0);
        NacitaciOkno.OtevritDialog<DrobnyMajetekOkno>(this, "Drobný majetek", () => new DrobnyMajetekOkno());
    }

    // === Sklad ===

    private void OtevritSklad_Click(object sender, RoutedEventArgs e)
    {
        OtevritSklad();
    }

    private void NavSklad_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritSklad();
    }

    private void OtevritSklad()
    {
        OznacitNavigaci(NavSekceSklad, 0);
        NacitaciOkno.OtevritDialog<SkladOkno>(this, "Sklad", () => new SkladOkno());
    }

    // === Servis ===

    private void OtevritServis_Click(object sender, RoutedEventArgs e)
    {
        OtevritServis();
    }

    private void NavServis_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritServis();
    }

    private void OtevritServis()
    {
        OznacitNavigaci(NavSekceServis, 0);
        NacitaciOkno.OtevritDialog<ServisOkno>(this, "Servis a posudky", () => new ServisOkno());
    }

    // === Nastavení agendy ===

    private void NavNastaveniAgendy_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritNastaveniAgendy();
    }

    private void OtevritNastaveniAgendy()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavNastaveni, 1);
        NacitaciOkno.OtevritDialog<NastaveniAgendyOkno>(this, "Nastavení agendy", () => new NastaveniAgendyOkno());
        AktualizovatPrehled();
    }

    private void OtevritPrechodNovyRok_Click(object sender, RoutedEventArgs e)
    {
        OtevritPrechodNovyRok();
    }

    private void NavPrechodNovyRok_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritPrechodNovyRok();
    }

    private void OtevritPrechodNovyRok()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavUcetnictvi, 4);
        var (_, ulozeno) = NacitaciOkno.OtevritDialog<PrechodNovyRokOkno>(this, "Přechod na nový rok", () => new PrechodNovyRokOkno());
        // A forced rebuild follows only a true result, since a new year changes the data the
        // dashboard reads.
        if (ulozeno == true)
            AktualizovatPrehled(true);
    }

    private void TiskDanovychPodkladu_Click(object sender, RoutedEventArgs e)
    {
        SpustitTiskDanovychPodkladu();
    }

    private void NavDanovePodklady_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        SpustitTiskDanovychPodkladu();
    }

    private void SpustitTiskDanovychPodkladu()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavUcetnictvi, 5);
        try
        {
            // SpustitTisk's true result triggers a forced rebuild; the navigator is reset in
            // finally even if printing throws.
            if (DanovePodkladyAkce.SpustitTisk(this, NastaveniProgramu.AktivniUcetniRok))
                AktualizovatPrehled(true);
        }
        finally
        {
            if (IsActive)
                OznacitNavigaci(NavPrehled, zobrazit: false);
        }
    }

    private void NavNastaveniDatabaze_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritNastaveniDatabaze();
    }

    // === Číselné řady ===

    private void OtevritCiselneRady_Click(object sender, RoutedEventArgs e)
    {
        OtevritCiselneRady();
    }

    private void NavCiselneRady_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritCiselneRady();
    }

    private void OtevritCiselneRady()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavUcetnictvi, 3);
        NacitaciOkno.OtevritDialog<CiselneRadyOkno>(this, "Číselné řady", () => new CiselneRadyOkno());
    }

    // === Doklady ===

    private void OtevritImporty_Click(object sender, RoutedEventArgs e)
    {
        OtevritImporty();
    }

    /// <summary>
    /// Also attached to the Banka tree item's MouseLeftButtonUp; MouseButtonEventArgs derives from
    /// RoutedEventArgs, so this handler fits that event too.
    /// </summary>
    private void BtnBankovniDoklady_Click(object sender, RoutedEventArgs e)
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavPenize, 1);
        NacitaciOkno.OtevritDialog<BankovniDokladyOkno>(this, "Banka", () => new BankovniDokladyOkno());
    }

    private void BtnPokladniDoklady_Click(object sender, RoutedEventArgs e)
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavPenize, 0);
        NacitaciOkno.OtevritDialog<PokladniDokladyOkno>(this, "Pokladna", () => new PokladniDokladyOkno());
    }

    private void BtnVydaneFaktury_Click(object sender, RoutedEventArgs e)
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavObchod, 1);
        NacitaciOkno.OtevritDialog<VydaneFakturyOkno>(this, "Vydané faktury", () => new VydaneFakturyOkno());
    }

    private void BtnVzoryFaktur_Click(object sender, RoutedEventArgs e)
    {
        OtevritVzoryVydanychFaktur();
    }

    private void OtevritVzoryVydanychFaktur()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavObchod, 2);
        NacitaciOkno.OtevritDialog<VzoryFakturOkno>(this, "Vzory vydaných faktur", () => new VzoryFakturOkno());
    }

    private void BtnVzoryPrijateFaktury_Click(object sender, RoutedEventArgs e)
    {
        OtevritVzoryPrijateFaktury();
    }

    private void OtevritVzoryPrijateFaktury()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavObchod, 4);
        NacitaciOkno.OtevritDialog<VzoryPrijateFakturyOkno>(this, "Vzory přijatých faktur", () => new VzoryPrijateFakturyOkno());
    }

    private void BtnPrijateObjednavky_Click(object sender, RoutedEventArgs e)
    {
        OtevritPrijateObjednavky();
    }

    private void OtevritPrijateObjednavky()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavObchod, 5);
        NacitaciOkno.OtevritDialog<PrijateObjednavkyOkno>(this, "Přijaté objednávky", () => new PrijateObjednavkyOkno());
    }

    private void BtnVydaneObjednavky_Click(object sender, RoutedEventArgs e)
    {
        OtevritVydaneObjednavky();
    }

    private void OtevritVydaneObjednavky()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavObchod, 6);
        NacitaciOkno.OtevritDialog<VydaneObjednavkyOkno>(this, "Vydané objednávky", () => new VydaneObjednavkyOkno());
    }

    private void BtnPenezniDenik_Click(object sender, RoutedEventArgs e)
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavPenize, 2);
        NacitaciOkno.OtevritDialog<PenezniDenikOkno>(this, "Peněžní deník", () => new PenezniDenikOkno());
    }

    /// <summary>
    /// These tree items react to MouseLeftButtonUp, not Selected. Handled stops the mouse event
    /// from bubbling to parent items.
    /// </summary>
    private void PenezniDenik_Navigace_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        BtnPenezniDenik_Click(sender, e);
    }

    private void PrijateObjednavky_Navigace_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OtevritPrijateObjednavky();
    }

    private void VydaneObjednavky_Navigace_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OtevritVydaneObjednavky();
    }

    private void VzoryPrijateFaktury_Navigace_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OtevritVzoryPrijateFaktury();
    }

    private void VydaneFaktury_Navigace_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        BtnVydaneFaktury_Click(sender, e);
    }

    private void VzoryFaktur_Navigace_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OtevritVzoryVydanychFaktur();
    }

    private void PokladniDoklady_Navigace_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        BtnPokladniDoklady_Click(sender, e);
    }

    private void NavImporty_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritImporty();
    }

    private void OtevritPrijateFaktury_Click(object sender, RoutedEventArgs e)
    {
        OtevritPrijateFaktury();
    }

    private void NavPrijateFaktury_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OtevritPrijateFaktury();
    }

    private void OtevritPrijateFaktury()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavObchod, 3);
        NacitaciOkno.OtevritDialog<PrijateFakturyOkno>(this, "Přijaté faktury", () => new PrijateFakturyOkno());
        AktualizovatPrehled();
    }

    private void OtevritImporty()
    {
        if (!PovolitAgendu()) return;
        OznacitNavigaci(NavNastaveni, 7);
        // Refreshes only when the import window reports that data was imported.
        var (okno, _) = NacitaciOkno.OtevritDialog<ImportyOkno>(this, "Importy dat", () => new ImportyOkno());
        if (okno.DataImportovana)
            AktualizovatPrehled();
    }

    /// <summary>
    /// After an agenda switch, the address book tied to the old database is closed, the date and
    /// the dashboard are rebuilt (forced), and the reminder check runs as at startup, clearing
    /// postponement flags for the new database.
    /// </summary>
    internal void ObnovitPoPrepnutiAgendy()
    {
        _adresarOkno?.Close();
        _adresarOkno = null;
        AktualizovatZobrazeniDatumu();
        AktualizovatPrehled(true);
        _ = ZkontrolovatSplatnePripominkyAsync(priStartu: true);
    }

    private async void OtevritSpravuAgend_Click(object sender, RoutedEventArgs e)
    {
        await OtevritSpravuAgendAsync();
    }

    private async void NavSpravaAgend_Selected(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await OtevritSpravuAgendAsync();
    }

    private async Task OtevritSpravuAgendAsync()
    {
        OznacitNavigaci(NavNastaveni, 4);
        var (okno, otevrit) = NacitaciOkno.OtevritDialog<SpravaAgendOkno>(this, "Správa agend", () => new SpravaAgendOkno());
        // When the user chose to open an agenda, App switches to it; whether it is new is passed
        // along. Otherwise the dashboard is refreshed only if the current database was changed in
        // the dialog.
        if (otevrit == true && okno.VybranaAgenda is not null)
            await ((App)Application.Current).PrepnoutAgenduAsync(okno.VybranaAgenda, this, okno.JeNovaAgenda);
        else if (okno.ByloZmenenoAktualniDb)
            AktualizovatPrehled();
    }

    private void OtevritNastaveniDatabaze()
    {
        OznacitNavigaci(NavNastaveni, 5);
        var (okno, _) = NacitaciOkno.OtevritDialog<NastaveniOkno>(this, "Databáze a zálohy", () => new NastaveniOkno());
        // After a change, the address book is closed and its Closed handler clears _adresarOkno.
        // The refresh runs without force and relies on JeTrebaObnovitPrehled to notice a changed
        // path or data version.
        if (okno.Zmeneno)
        {
            _adresarOkno?.Close();
            AktualizovatPrehled();
        }
    }
}
