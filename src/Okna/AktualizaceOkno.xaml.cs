/*
 * Runs the update dialog. On load it shows either a result passed in by the caller or a fresh
 * answer from the update service, as a coloured banner, version, date and size, connection details
 * and a change list, and then reveals the buttons that fit the state. The result's manifest is
 * kept in a field that the skip, download and browser handlers all read. One busy flag and one
 * replaceable cancellation source are shared by the check and the download, so only one of them
 * runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class AktualizaceOkno : System.Windows.Window
    {
        // Záložní text přehledu novinek, pokud manifest na serveru žádné novinky neobsahuje.
        private const string NahradniTextNovinek =
            "Pro tuto verzi nebyl na serveru zveřejněn podrobný přehled změn.";

        /// <summary>
        /// Result supplied by the caller; when set, Loaded displays it without contacting the
        /// server.
        /// </summary>
        private readonly Účetní.Sluzby.VysledekKontrolyAktualizaci? _prednactenyVysledek;
        /// <summary>
        /// Startup mode: changes the title and close-button label, keeps the skip button visible
        /// even for a previously skipped version, and picks the subtitle wording.
        /// </summary>
        private readonly bool _priStartu;

        /// <summary>
        /// Manifest of the last displayed result; null until a result arrives and cleared at the
        /// start of each check, so the skip, download and browser handlers do nothing while it is
        /// null.
        /// </summary>
        private ManifestAktualizace? _posledniManifest;
        /// <summary>
        /// Cancellation source for the running check or download; each operation disposes the
        /// previous one and creates a fresh one, and both the close button and the Closed event
        /// cancel it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Busy flag held for the whole of a check or a download; it stops a second operation from
        /// starting and makes the close button cancel rather than close.
        /// </summary>
        private bool _probihaOperace;

        /// <summary>
        /// Set by every displayed result, including a preloaded one, so the caller can read the
        /// outcome after the window closes.
        /// </summary>
        public VysledekKontrolyAktualizaci? PosledniVysledek { get; private set; }

        /// <summary>
        /// Uživatel v tomto okně zvolil „Přeskočit tuto verzi".
        /// </summary>
        public bool VerzeBylaPreskocena { get; private set; }

        /// <param name="prednactenyVysledek">Pokud je předán, zobrazí se výsledek okamžitě
        /// bez nového dotazu na server.</param>
        public AktualizaceOkno(Účetní.Sluzby.VysledekKontrolyAktualizaci? prednactenyVysledek = null, bool priStartu = false)
        {
            InitializeComponent();
            _prednactenyVysledek = prednactenyVysledek;
            _priStartu = priStartu;

            // Shows the local version straight away; a displayed result later overwrites it with
            // its own copy of the value.
            TxtAktualniVerze.Text = AktualizaceSluzba.ZiskatAktualniVerziAplikace();

            if (_priStartu)
            {
                Title = "Dostupná aktualizace – Účetní";
                BtnZavrit.Content = "Později";
            }

            // Work is deferred to Loaded so the window is already shown before the network query
            // starts.
            Loaded += async (_, _) =>
            {
                if (_prednactenyVysledek != null)
                {
                    PanelPrubeh.Visibility = Visibility.Collapsed;
                    ZobrazitVysledek(_prednactenyVysledek);
                }
                else
                {
                    await SpustitKontroluAsync();
                }
            };

            // Signals any running check or download to stop when the window closes.
            Closed += (_, _) => _cts?.Cancel();
        }

        /// <summary>
        /// Puts the display into a checking state, queries the service with a fresh token and shows
        /// the result; the finally block re-enables the recheck button and clears the busy flag on
        /// every exit, cancellation included.
        /// </summary>
        private async Task SpustitKontroluAsync()
        {
            if (_probihaOperace) return;
            _probihaOperace = true;
            // Cleared so the action handlers cannot act on the previous version while the new
            // answer is pending.
            _posledniManifest = null;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            NastavitBanner(
                "BarvaTlacitkoModreBg",
                "BarvaTlacitkoModreBorder",
                "🔄",
                "Ověřuji připojení k aktualizačnímu serveru…",
                "Dotazuji https://rennofen.cz/ucetni-aktualizace/verze.json");

            TxtServerVerze.Text = "Ověřuji…";
            TxtDatumAVelikost.Text = "—";
            TxtPripojeniDetail.Text = "Probíhá zabezpečené HTTPS spojení…";
            PanelNovinky.Visibility = Visibility.Collapsed;

            BtnStahnoutAInstalovat.Visibility = Visibility.Collapsed;
            BtnPreskocitVerzi.Visibility = Visibility.Collapsed;
            BtnOtevritVProhlizeci.Visibility = Visibility.Collapsed;
            BtnZkontrolovatZnovu.IsEnabled = false;

            PanelPrubeh.Visibility = Visibility.Visible;
            PbPrubeh.IsIndeterminate = true;
            TxtPrubeh.Text = "Kontroluji dostupnost nové verze na serveru rennofen.cz…";

            try
            {
                // Cancellation, from the close button or from closing the window, is swallowed: no
                // result is shown and the finally block restores the controls.
                var vysledek = await AktualizaceSluzba.ZkontrolovatAktualizaceAsync(_cts.Token);
                ZobrazitVysledek(vysledek);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                PanelPrubeh.Visibility = Visibility.Collapsed;
                BtnZkontrolovatZnovu.IsEnabled = true;
                _probihaOperace = false;
            }
        }

        /// <summary>
        /// Renders one result: stores it and its manifest, hands it to the service to record,
        /// filters the change list, then styles the banner, info rows, change panel and buttons
        /// according to the result's state.
        /// </summary>
        private void ZobrazitVysledek(Účetní.Sluzby.VysledekKontrolyAktualizaci vysledek)
        {
            PosledniVysledek = vysledek;
            Účetní.Sluzby.AktualizaceSluzba.ZaznamenatVysledekKontroly(vysledek);
            TxtAktualniVerze.Text = vysledek.AktualniVerze;
            _posledniManifest = vysledek.Manifest;

            // Blank entries are dropped and the rest trimmed; a missing manifest or change list
            // gives an empty list, which the cases below replace with the fallback text. For
            // example [" Fix A ", "", "  "] becomes ["Fix A"].
            var novinky = vysledek.Manifest?.Novinky?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList() ?? new List<string>();

            switch (vysledek.Stav)
            {
                case StavKontrolyAktualizaci.Aktualni:
                    NastavitBanner(
                        "BarvaTlacitkoZeleneBg",
                        "BarvaTlacitkoZeleneBorder",
                        "✅",
                        "Program Účetní je aktuální",
                        vysledek.Zprava);

                    TxtServerVerze.Text = vysledek.Manifest?.Verze ?? vysledek.AktualniVerze;
                    TxtDatumAVelikost.Text = vysledek.Manifest == null
                        ? "—"
                        : vysledek.Manifest.DatumVydani + "  |  " +
                          Účetní.Sluzby.AktualizaceSluzba.FormatovatVelikost(vysledek.Manifest.VelikostBajtu);
                    // Unlike the available-update case, this line also shows when the check was
                    // made, formatted as HH:mm:ss.
                    TxtPripojeniDetail.Text =
                        $"Připojeno k serveru rennofen.cz (HTTP {vysledek.HttpStavKod}, odezva {vysledek.DobaOdezvyMs} ms, zkontrolováno {vysledek.CasKontroly:HH:mm:ss})";

                    TxtNovinkyNadpis.Text = vysledek.Manifest != null
                        ? "Přehled změn verze " + vysledek.Manifest.Verze + ":"
                        : "Přehled změn:";
                    SeznamNovinek.ItemsSource = novinky.Count > 0 ? novinky : new List<string> { NahradniTextNovinek };
                    PanelNovinky.Visibility = Visibility.Visible;

                    BtnStahnoutAInstalovat.Visibility = Visibility.Collapsed;
                    BtnPreskocitVerzi.Visibility = Visibility.Collapsed;
                    BtnOtevritVProhlizeci.Visibility = Visibility.Collapsed;
                    break;

                case StavKontrolyAktualizaci.DostupnaAktualizace:
                    // Asks the settings whether the offered version was skipped earlier; the
                    // version passed may be null when the manifest is missing.
                    var jePreskocenaDrive = Účetní.Sluzby.NastaveniProgramu.JeVerzeAktualizacePreskocena(vysledek.Manifest?.Verze);
                    var hlaskaPodnadpisu = jePreskocenaDrive
                        ? "Tuto verzi jste dříve přeskočili při startu. Kdykoliv ji můžete stáhnout, ověřit (SHA-256) a nainstalovat."
                        : (_priStartu
                            ? "Můžete ihned stáhnout a nainstalovat novou verzi (vč. ověření SHA-256), nebo tuto verzi přeskočit."
                            : "Aktualizaci můžete jedním kliknutím stáhnout, ověřit (SHA-256) a nainstalovat.");

                    NastavitBanner(
                        "BarvaTlacitkoZluteBg",
                        "BarvaTlacitkoZluteBorder",
                        "🚀",
                        "Je dostupná nová verze " + vysledek.Manifest?.Verze,
                        hlaskaPodnadpisu);

                    TxtServerVerze.Text = vysledek.Manifest?.Verze ?? "—";
                    TxtDatumAVelikost.Text = vysledek.Manifest == null
                        ? "—"
                        : vysledek.Manifest.DatumVydani + "  |  " +
                          Účetní.Sluzby.AktualizaceSluzba.FormatovatVelikost(vysledek.Manifest.VelikostBajtu);
                    TxtPripojeniDetail.Text =
                        $"Připojeno k serveru rennofen.cz (HTTP {vysledek.HttpStavKod}, odezva {vysledek.DobaOdezvyMs} ms)";

                    TxtNovinkyNadpis.Text = "Přehled změn ve verzi " + vysledek.Manifest?.Verze + ":";
                    SeznamNovinek.ItemsSource = novinky.Count > 0 ? novinky : new List<string> { NahradniTextNovinek };
                    PanelNovinky.Visibility = Visibility.Visible;

                    BtnStahnoutAInstalovat.Visibility = Visibility.Visible;
                    BtnOtevritVProhlizeci.Visibility = Visibility.Visible;
                    // At startup the skip button is always shown; on a manual check it is shown
                    // only when the version has not been skipped yet, so a manual check of an
                    // already skipped version hides it.
                    BtnPreskocitVerzi.Visibility = (_priStartu || !jePreskocenaDrive) ? Visibility.Visible : Visibility.Collapsed;
                    break;

                default:
                    NastavitBanner(
                        "BarvaTlacitkoCerveneBg",
                        "BarvaTlacitkoCerveneBorder",
                        "⚠️",
                        "Nepodařilo se zkontrolovat aktualizace",
                        vysledek.Zprava);

                    TxtServerVerze.Text = "Nedostupné";
                    TxtDatumAVelikost.Text = "—";
                    // With a status code the text reports an HTTP error; without one it reports
                    // the server as unreachable and shows only the elapsed time.
                    TxtPripojeniDetail.Text = vysledek.HttpStavKod.HasValue
                        ? $"Chyba spojení (HTTP {vysledek.HttpStavKod}, odezva {vysledek.DobaOdezvyMs} ms)"
                        : $"Server nedostupný nebo bez připojení k internetu ({vysledek.DobaOdezvyMs} ms)";

                    BtnStahnoutAInstalovat.Visibility = Visibility.Collapsed;
                    BtnPreskocitVerzi.Visibility = Visibility.Collapsed;
                    BtnOtevritVProhlizeci.Visibility = Visibility.Collapsed;

                    // The change panel is reused for error details and shown only when details
                    // exist; otherwise it keeps whatever visibility it already had.
                    if (!string.IsNullOrWhiteSpace(vysledek.DetailChyby))
                    {
                        TxtNovinkyNadpis.Text = "Podrobnosti chyby připojení:";
                        SeznamNovinek.ItemsSource = new List<string> { vysledek.DetailChyby };
                        PanelNovinky.Visibility = Visibility.Visible;
                    }
                    break;
            }
        }

        /// <summary>
        /// Resource references, unlike one-off brush assignments, follow later changes to the named
        /// resources, e.g. a theme switch.
        /// </summary>
        private void NastavitBanner(string bgKey, string borderKey, string ikona, string nadpis, string podnadpis)
        {
            BannerStav.SetResourceReference(Border.BackgroundProperty, bgKey);
            BannerStav.SetResourceReference(Border.BorderBrushProperty, borderKey);
            TxtStavIkona.Text = ikona;
            TxtStavNadpis.Text = nadpis;
            TxtStavPodnadpis.Text = podnadpis;
        }

        private async void BtnZkontrolovatZnovu_Click(object sender, RoutedEventArgs e)
        {
            await SpustitKontroluAsync();
        }

        /// <summary>
        /// „Přeskočit tuto verzi" – uloží verzi ze serveru do nastavení a zavře okno
        /// s příznakem <see cref="VerzeBylaPreskocena"/>.
        /// </summary>
        private void BtnPreskocitVerzi_Click(object sender, RoutedEventArgs e)
        {
            // Needs a non-empty manifest version and no running operation; otherwise the click
            // does nothing.
            if (_probihaOperace || _posledniManifest == null || string.IsNullOrWhiteSpace(_posledniManifest.Verze))
                return;

            // Stores the version through the settings service, then closes with the flag set for
            // the caller.
            Účetní.Sluzby.NastaveniProgramu.UlozitPreskocenouVerziAktualizace(_posledniManifest.Verze);
            VerzeBylaPreskocena = true;
            Close();
        }

        /// <summary>
        /// Downloads and verifies the installer with progress, asks for confirmation, then either
        /// hands the installer path to the application's shutdown routine or starts the installer
        /// directly and quits; finally re-enables the controls on every path.
        /// </summary>
        private async void BtnStahnoutAInstalovat_Click(object sender, RoutedEventArgs e)
        {
            if (_probihaOperace || _posledniManifest == null) return;
            _probihaOperace = true;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            BtnStahnoutAInstalovat.IsEnabled = false;
            BtnPreskocitVerzi.IsEnabled = false;
            BtnOtevritVProhlizeci.IsEnabled = false;
            BtnZkontrolovatZnovu.IsEnabled = false;
            // While downloading, the close button reads Cancel, and because the busy flag is set
            // its handler cancels the token instead of closing.
            BtnZavrit.Content = "Zrušit";

            PanelPrubeh.Visibility = Visibility.Visible;
            PbPrubeh.IsIndeterminate = false;
            PbPrubeh.Minimum = 0;
            PbPrubeh.Maximum = 100;
            PbPrubeh.Value = 0;
            TxtPrubeh.Text = "Zahajuji stahování instalátoru…";

            // Progress<T> is created on the UI thread, so its callback runs there and may touch
            // controls. With a known total, 5 MB of 20 MB gives 5*100/20 = 25 %; a zero or
            // negative total switches to an indeterminate bar showing only the bytes read.
            var progress = new Progress<(long PrecteneBajty, long CelkovaVelikost)>(p =>
            {
                if (p.CelkovaVelikost > 0)
                {
                    var procenta = Math.Clamp(p.PrecteneBajty * 100d / p.CelkovaVelikost, 0, 100);
                    PbPrubeh.IsIndeterminate = false;
                    PbPrubeh.Value = procenta;
                    TxtPrubeh.Text =
                        $"Stahuji instalátor… {Účetní.Sluzby.AktualizaceSluzba.FormatovatVelikost(p.PrecteneBajty)} / {Účetní.Sluzby.AktualizaceSluzba.FormatovatVelikost(p.CelkovaVelikost)} ({procenta:F0} %)";
                }
                else
                {
                    PbPrubeh.IsIndeterminate = true;
                    TxtPrubeh.Text = "Stahuji instalátor… " + Účetní.Sluzby.AktualizaceSluzba.FormatovatVelikost(p.PrecteneBajty);
                }
            });

            try
            {
                var cestaInstalatoru = await Účetní.Sluzby.AktualizaceSluzba.StahnoutAOvritInstalatorAsync(
                    _posledniManifest, progress, _cts.Token);

                PbPrubeh.Value = 100;
                TxtPrubeh.Text = "✓ Instalátor byl stažen a ověřen kontrolním součtem SHA-256.";

                var odpoved = MessageBox.Show(
                    this,
                    "Instalátor nové verze " + _posledniManifest.Verze + " byl úspěšně stažen a ověřen (SHA-256 souhlasí).\n\n" +
                    "Program se nyní bezpečně uloží, vytvoří případnou zálohu, uvolní databázi a spustí instalátor aktualizace. Pokračovat?",
                    "Spustit instalaci aktualizace",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (odpoved != MessageBoxResult.Yes)
                    return;

                // Pokud lze, použít bezpečné ukončení aplikace; jinak spustit instalátor
                // přímo a aplikaci ukončit.
                if (System.Windows.Application.Current is App appRun &&
                    appRun.MainWindow is MainWindow hlavniOkno &&
                    appRun.LzeZahajitBezpecneUkonceni)
                {
                    // Setting DialogResult closes a window shown with ShowDialog; CekaNaUkonceni
                    // is set before the shutdown routine, which receives the installer path.
                    DialogResult = true;
                    appRun.CekaNaUkonceni = true;
                    await appRun.BezpecneUkoncitAsync(hlavniOkno, cestaInstalatoru);
                }
                else
                {
                    Process.Start(new ProcessStartInfo(cestaInstalatoru) { UseShellExecute = true });
                    DialogResult = true;
                    System.Windows.Application.Current?.Shutdown();
                }
            }
            catch (OperationCanceledException)
            {
                TxtPrubeh.Text = "Stahování aktualizace bylo zrušeno.";
            }
            catch (Exception ex)
            {
                // Any other failure from the download or verification is reported with its
                // message, and the window stays open for another attempt.
                MessageBox.Show(this,
                    "Aktualizaci se nepodařilo stáhnout nebo ověřit:\n\n" + ex.Message,
                    "Chyba stažení aktualizace",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                BtnStahnoutAInstalovat.IsEnabled = true;
                BtnPreskocitVerzi.IsEnabled = true;
                BtnOtevritVProhlizeci.IsEnabled = true;
                BtnZkontrolovatZnovu.IsEnabled = true;
                BtnZavrit.Content = _priStartu ? "Později" : "Zavřít";
                _probihaOperace = false;
            }
        }

        /// <summary>
        /// Opens the download URL with the default handler only when the service accepts it;
        /// otherwise the click does nothing.
        /// </summary>
        private void BtnOtevritVProhlizeci_Click(object sender, RoutedEventArgs e)
        {
            if (_posledniManifest == null || !Účetní.Sluzby.AktualizaceSluzba.JeBezpecnaUrlStazeni(_posledniManifest.UrlStazeni))
                return;
            try
            {
                Process.Start(new ProcessStartInfo(_posledniManifest.UrlStazeni) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Odkaz se nepodařilo otevřít:\n" + ex.Message,
                    "Aktualizace", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnZavrit_Click(object sender, RoutedEventArgs e)
        {
            // During a check or download the button only requests cancellation; the running
            // operation's finally block then restores the window, which stays open.
            if (_probihaOperace)
            {
                _cts?.Cancel();
                return;
            }
            Close();
        }
    }
}
