/*
 * Restores and saves each window's size, position and maximized state per computer, along with the
 * layouts of its named data grids. Once ZaregistrovatGlobalne has run, every loaded Window passes
 * through OnWindowLoaded to Pripojit. Pripojit records per-window state in a weak table, hooks
 * Closing and applies the stored layout once. PripojitAutomatickeDataGridy then adds qualifying
 * grids to that same state, and on Closing UlozitBezpecne saves those grids and the window bounds.
 * Values are stored as JSON under keys from SestavitKlic, and OmezitDoViditelnePlochy pulls
 * restored bounds back onto the current screens; nothing is attached until the database file
 * exists, and layout errors are swallowed.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Ukládá pozici a velikost oken podle konkrétního PC.
    ///
    /// Klíč v NastaveniTabulek:
    ///   Okno:NÁZEV_POČÍTAČE:TypOkna
    ///
    /// Na každém PC může být jiné rozlišení monitoru, proto klíč obsahuje
    /// i název počítače, nejen prostý název třídy okna.
    /// </summary>
    public static class SpravceRozlozeniOken
    {
        /// <summary>
        /// Every stored key starts with this prefix, then the normalized computer name, a colon and
        /// the window key, e.g. "Okno:PC1:HlavniOkno".
        /// </summary>
        public const string PrefixKlice = "Okno:";

        /// <summary>
        /// Maps each attached window to its state. The table holds the window weakly, so an entry
        /// goes away with its window, and a live window is never given a second state.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, StavOkna> PripojenaOkna = new();

        /// <summary>
        /// Only reading uses these options, so stored property names are matched in any case;
        /// writing uses the default options, so names stay as declared in OknoKonfigurace.
        /// </summary>
        private static readonly JsonSerializerOptions JsonMoznosti = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Set on the first call of ZaregistrovatGlobalne and never reset, so the class handler is
        /// added only once.
        /// </summary>
        private static bool _globalneZaregistrovano;

        /// <summary>
        /// Systémová okna, jejichž rozložení se neukládá.
        /// </summary>
        private static readonly HashSet<string> VyloucenaOkna = new(StringComparer.Ordinal)
        {
            "StartovaciOkno",
            "UkoncovaciOkno",
            "NacitaciOkno",
            "PracujiOkno",
            "ChybaAplikaceOkno",
            "PrvniSpusteniOkno",
            "PristupDatabazeOkno",
            "KontrolaPristupuDatabazeOkno",
            "ZachranaDatabazeOkno"
        };

        /// <summary>
        /// Per-window state shared by attaching, grid discovery and the Closing handler that saves
        /// it.
        /// </summary>
        private sealed class StavOkna
        {
            /// <summary>
            /// True once loading the stored layout has been started; later Pripojit calls don't
            /// reapply it, even when that attempt threw.
            /// </summary>
            public bool Aplikovano { get; set; }

            /// <summary>
            /// Key from the first Pripojit call for this window; the Closing handler saves under
            /// it.
            /// </summary>
            public string Klic { get; init; } = string.Empty;

            /// <summary>
            /// Grids found automatically whose layout loaded without error, each with its storage
            /// key; only these are saved on Closing.
            /// </summary>
            public List<(DataGrid Grid, string Klic)> AutomatickeGridy { get; } = new();
        }

        /// <summary>
        /// Stored window layout. WindowState holds the text "Maximized" or "Normal"; Left and Top
        /// can be negative for monitors left of or above the primary one.
        /// </summary>
        public sealed record OknoKonfigurace(
            double Width,
            double Height,
            double Left,
            double Top,
            string WindowState);

        /// <summary>
        /// Automaticky načte a uloží velikost/pozici každého otevřeného okna.
        /// Nemusí se ručně volat InicializovatOknoZKonfigurace v jednotlivých oknech.
        /// </summary>
        public static void ZaregistrovatGlobalne()
        {
            // Repeated calls return here, so the Loaded handler is never registered twice.
            if (_globalneZaregistrovano)
                return;

            _globalneZaregistrovano = true;

            // A class handler on Window runs for every window instance of any derived type, so
            // individual windows need no code of their own. Loaded comes after the visual tree is
            // built, which lets the grid search find DataGrids.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded));
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window okno)
                return;

            // Before the database file exists, the window is not attached at all, so its layout is
            // neither applied nor saved on close.
            if (!JeDatabazePripravena())
                return;

            // Automatic attachment always uses the window's class name as the key.
            var klic = okno.GetType().Name;

            if (VyloucenaOkna.Contains(klic))
                return;

            // Order matters: grid discovery reads the state that Pripojit creates and does nothing
            // without it. Loaded can fire more than once, and both calls tolerate repeats.
            Pripojit(okno, klic);
            PripojitAutomatickeDataGridy(okno, klic);
        }

        /// <summary>
        /// Připojí okno: načte uloženou pozici/velikost a při zavření ji uloží.
        /// Bez zadaného klíče se použije název třídy okna.
        /// </summary>
        public static void Pripojit(Window okno, string? klic = null)
        {
            // A null or blank key falls back to the class name; a given key is trimmed, so "
            // Faktury " and "Faktury" share one record.
            var klicOkna = string.IsNullOrWhiteSpace(klic)
                ? okno.GetType().Name
                : klic.Trim();

            if (VyloucenaOkna.Contains(klicOkna))
                return;

            // The first attach creates the state and hooks Closing exactly once; later calls reuse
            // that state and its original key.
            if (!PripojenaOkna.TryGetValue(okno, out var stav))
            {
                stav = new StavOkna
                {
                    Klic = klicOkna
                };

                PripojenaOkna.Add(okno, stav);

                // Saving happens on Closing, while the window still has its final size and
                // position.
                okno.Closing += (_, _) => UlozitBezpecne(okno, stav);
            }

            // Uložené rozložení se aplikuje jen jednou, a to až když je databáze připravena.
            if (!stav.Aplikovano && JeDatabazePripravena())
            {
                // The flag is set before loading, so a load that fails is not retried on the next
                // call.
                stav.Aplikovano = true;
                NacistAUplatnitBezpecne(okno, klicOkna);
            }
        }

        /// <summary>
        /// Automaticky připojí všechny DataGridy v okně, které mají název a alespoň tři sloupce.
        /// Tím se k oknu ukládá i aktuální rozložení tabulkového zobrazení,
        /// bez ručního vyplňování JSON.
        /// </summary>
        private static void PripojitAutomatickeDataGridy(Window okno, string nazevOkna)
        {
            // Grids are attached only for windows that already have state; if Pripojit returned
            // early for an excluded key, nothing is searched.
            if (!PripojenaOkna.TryGetValue(okno, out var stav))
                return;

            foreach (var grid in NajitVsechnyDataGridy(okno))
            {
                // Grids without a name have no stable key and are skipped, as are grids with fewer
                // than three columns, grids that SpravceRozlozeniDataGridu.JePripojen reports as
                // attached, and grids recorded on an earlier Loaded.
                if (string.IsNullOrWhiteSpace(grid.Name))
                    continue;

                if (grid.Columns.Count < 3)
                    continue;

                if (SpravceRozlozeniDataGridu.JePripojen(grid))
                    continue;

                if (stav.AutomatickeGridy.Any(x => ReferenceEquals(x.Grid, grid)))
                    continue;

                // The key joins the window name and the grid name, e.g. window "HlavniOkno" and
                // grid "Seznam" give "HlavniOkno.Seznam".
                var klic = nazevOkna + "." + grid.Name;

                try
                {
                    // A grid is recorded only after its layout loads without throwing. A grid
                    // whose load fails is neither recorded nor saved on Closing, and the loop
                    // moves on.
                    SpravceRozlozeniDataGridu.NacistAUplatnit(grid, klic);
                    stav.AutomatickeGridy.Add((grid, klic));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree. A DataGrid is yielded and then searched as well, so
        /// grids nested in its visual children are found. Only elements already in the visual tree
        /// are visited, so content not yet generated is missed.
        /// </summary>
        private static IEnumerable<DataGrid> NajitVsechnyDataGridy(DependencyObject root)
        {
            var pocet = VisualTreeHelper.GetChildrenCount(root);

            for (var i = 0; i < pocet; i++)
            {
                var dite = VisualTreeHelper.GetChild(root, i);

                if (dite is DataGrid grid)
                    yield return grid;

                foreach (var vnitrni in NajitVsechnyDataGridy(dite))
                    yield return vnitrni;
            }
        }

        /// <summary>
        /// Loads the stored layout under the per-computer key, fits it onto the current screens and
        /// applies it. Fixed-size windows, a missing record or bad JSON leave the window unchanged,
        /// and every exception is swallowed.
        /// </summary>
        public static void NacistAUplatnitBezpecne(Window okno, string? klic = null)
        {
            try
            {
                // NoResize windows keep their designed size; the save path skips them the same
                // way.
                if (okno.ResizeMode == ResizeMode.NoResize)
                    return;

                var nazevOkna = string.IsNullOrWhiteSpace(klic)
                    ? okno.GetType().Name
                    : klic.Trim();

                var plnyKlic = SestavitKlic(nazevOkna);

                var json = UlozisteRozlozeniXml.Ziskat(plnyKlic);

                if (string.IsNullOrWhiteSpace(json))
                    return;

                var cfg = JsonSerializer.Deserialize<OknoKonfigurace>(json, JsonMoznosti);

                if (cfg == null)
                    return;

                // WPF's MinWidth and MinHeight default to 0, so an unset minimum falls back to 320
                // × 220, the same defaults OmezitDoViditelnePlochy uses.
                var minWidth = okno.MinWidth > 0 && double.IsFinite(okno.MinWidth)
                    ? okno.MinWidth
                    : 320d;

                var minHeight = okno.MinHeight > 0 && double.IsFinite(okno.MinHeight)
                    ? okno.MinHeight
                    : 220d;

                // Dvojí cíl:
                // 1. Při prostém otevření se okno nikdy neobjeví mimo viditelnou plochu.
                // 2. Je-li monitor větší než dříve, uložená velikost se nezmenšuje;
                //    okno jen zůstane celé na obrazovce.
                // Monitor/virtuální plocha je dočasný provozní kontext. Nepatří do
                // databáze ani do dokladu, proto se bere aktuálně z operačního systému.
                //
                // SystemParameters.WorkArea počítá v logických jednotkách WPF, takže
                // není nutné rozdělovat fyzikální pixely DPI škálováním.
                var rozlozeni = OmezitDoViditelnePlochy(
                    cfg,
                    SystemParameters.WorkArea.Left,
                    SystemParameters.WorkArea.Top,
                    SystemParameters.WorkArea.Width,
                    SystemParameters.WorkArea.Height,
                    SystemParameters.VirtualScreenLeft,
                    SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth,
                    SystemParameters.VirtualScreenHeight,
                    minWidth,
                    minHeight);

                // A manual start location stops WPF from centring the window over Left and Top.
                // The normal bounds are set before the state, so a maximized window restores to
                // the saved size.
                okno.WindowStartupLocation = WindowStartupLocation.Manual;
                okno.Width = rozlozeni.Width;
                okno.Height = rozlozeni.Height;
                okno.Left = rozlozeni.Left;
                okno.Top = rozlozeni.Top;

                // A stored "Normal" state leaves WindowState as the window itself set it.
                if (string.Equals(rozlozeni.WindowState, "Maximized", StringComparison.OrdinalIgnoreCase))
                    okno.WindowState = WindowState.Maximized;
            }
            catch
            {
                // Rozlišení není kritické pro běh programu.
            }
        }

        /// <summary>
        /// Runs on Closing. Grid layouts are saved before the NoResize check, so fixed-size windows
        /// still keep them. Each grid has its own try, so one failure stops neither the other grids
        /// nor the window save.
        /// </summary>
        private static void UlozitBezpecne(Window okno, StavOkna stav)
        {
            try
            {
                if (!JeDatabazePripravena())
                    return;

                foreach (var trojice in stav.AutomatickeGridy)
                {
                    var grid = trojice.Grid;
                    var klic = trojice.Klic;

                    try
                    {
                        SpravceRozlozeniDataGridu.Ulozit(grid, klic);
                    }
                    catch
                    {
                    }
                }

                if (okno.ResizeMode == ResizeMode.NoResize)
                    return;

                // A maximized window saves RestoreBounds when it is not empty and is wider and
                // taller than 50. Otherwise the current Left and Top are used with ActualWidth and
                // ActualHeight, or with Width and Height when the actual size is 50 or less. So a
                // maximized window with unusable RestoreBounds saves its maximized size.
                var jeMaximized = okno.WindowState == WindowState.Maximized;

                // Když je okno maximalizované, Actual Width/Height odpovídá maximalizované ploše.
                // Pro maximalizované okno uložíme RestoreBounds = obnovovací velikost okna.
                var bounds = jeMaximized
                    && okno.RestoreBounds != Rect.Empty
                    && okno.RestoreBounds.Width > 50
                    && okno.RestoreBounds.Height > 50
                    ? okno.RestoreBounds
                    : new Rect(
                        okno.Left,
                        okno.Top,
                        okno.ActualWidth > 50 ? okno.ActualWidth : okno.Width,
                        okno.ActualHeight > 50 ? okno.ActualHeight : okno.Height);

                // A Width or Height that is NaN (auto size) or under 100 writes nothing, so the
                // previously stored record stays.
                if (!double.IsFinite(bounds.Width) ||
                    !double.IsFinite(bounds.Height) ||
                    bounds.Width < 100 ||
                    bounds.Height < 100)
                {
                    return;
                }

                // Sizes and positions are rounded to one decimal, and a non-finite Left or Top
                // becomes 50.
                var cfg = new OknoKonfigurace(
                    Math.Round(bounds.Width, 1),
                    Math.Round(bounds.Height, 1),
                    double.IsFinite(bounds.Left) ? Math.Round(bounds.Left, 1) : 50,
                    double.IsFinite(bounds.Top) ? Math.Round(bounds.Top, 1) : 50,
                    jeMaximized ? "Maximized" : "Normal");

                // Saved under the key from the first attach, e.g. "Okno:PC1:HlavniOkno" on a
                // computer named pc1.
                var plnyKlic = SestavitKlic(stav.Klic);

                var json = JsonSerializer.Serialize(cfg);

                UlozisteRozlozeniXml.Nastavit(plnyKlic, json);
            }
            catch
            {
                // Rozlišení není kritické pro běh programu.
            }
        }

        public static string AktualniNazevPocitace()
        {
            return NormalizovatNazevPocitace(Environment.MachineName);
        }

        /// <summary>
        /// Trims the name, replaces ':' with '_' so the name adds no separator to the key, and
        /// upper-cases it invariantly; null or blank gives "DEFAULT". Example: " pc:1 " becomes
        /// "PC_1".
        /// </summary>
        public static string NormalizovatNazevPocitace(string nazevPocitace)
        {
            var nazev = (nazevPocitace ?? string.Empty)
                .Trim()
                .Replace(":", "_");

            if (string.IsNullOrWhiteSpace(nazev))
                return "DEFAULT";

            return nazev.ToUpperInvariant();
        }

        /// <summary>
        /// The window key is used as given, without trimming. Without a computer name the current
        /// machine name is used, e.g. "HlavniOkno" on machine "pc1" gives "Okno:PC1:HlavniOkno".
        /// </summary>
        public static string SestavitKlic(string klicOkna, string? nazevPocitace = null)
        {
            var pc = NormalizovatNazevPocitace(nazevPocitace ?? Environment.MachineName);
            return PrefixKlice + pc + ":" + klicOkna;
        }

        /// <summary>
        /// Reads through the caller's context without tracking. Returns null when the row is
        /// missing or its JSON is blank. SingleOrDefault throws if two rows share the key, and JSON
        /// errors are not caught here.
        /// </summary>
        public static OknoKonfigurace? NacistZDatabaze(
            UcetniDatabaze db,
            string klicOkna,
            string? nazevPocitace = null)
        {
            var plnyKlic = SestavitKlic(klicOkna, nazevPocitace);

            var z = db.NastaveniTabulek
                .AsNoTracking()
                .SingleOrDefault(n => n.NazevTabulky == plnyKlic);

            if (z == null || string.IsNullOrWhiteSpace(z.KonfiguraceJson))
                return null;

            return JsonSerializer.Deserialize<OknoKonfigurace>(
                z.KonfiguraceJson,
                JsonMoznosti);
        }

        /// <summary>
        /// Inserts or updates the record for the key and saves at once through the caller's
        /// context. The found row is tracked, so changing KonfiguraceJson is enough for SaveChanges
        /// to write it.
        /// </summary>
        public static void UlozitDoDatabaze(
            UcetniDatabaze db,
            string klicOkna,
            OknoKonfigurace cfg,
            string? nazevPocitace = null)
        {
            var plnyKlic = SestavitKlic(klicOkna, nazevPocitace);
            var json = JsonSerializer.Serialize(cfg);

            var z = db.NastaveniTabulek.SingleOrDefault(n => n.NazevTabulky == plnyKlic);

            if (z == null)
            {
                db.NastaveniTabulek.Add(new NastaveniTabulky
                {
                    NazevTabulky = plnyKlic,
                    KonfiguraceJson = json
                });
            }
            else
            {
                z.KonfiguraceJson = json;
            }

            db.SaveChanges();
        }

        /// <summary>
        /// Vypočte sanitizační rozměr/pozici nezávisle na WPF oknu.
        ///
        /// workWidth/workHeight = uživatelská plocha bez lišty úloh.
        /// virtualWidth/virtualHeight = celý virtuální desktop napříč monitory.
        /// </summary>
        public static OknoKonfigurace OmezitDoViditelnePlochy(
            OknoKonfigurace cfg,
            double workLeft,
            double workTop,
            double workWidth,
            double workHeight,
            double virtualLeft,
            double virtualTop,
            double virtualWidth,
            double virtualHeight,
            double minWidth = 320,
            double minHeight = 220)
        {
            // A work or virtual size of 200 or less counts as unusable. The work area then falls
            // back to 1280 × 720, and the virtual desktop to the work size.
            var fallbackWorkWidth = workWidth > 200 ? workWidth : 1280;
            var fallbackWorkHeight = workHeight > 200 ? workHeight : 720;
            var fallbackVirtualWidth = virtualWidth > 200
                ? virtualWidth
                : fallbackWorkWidth;
            var fallbackVirtualHeight = virtualHeight > 200
                ? virtualHeight
                : fallbackWorkHeight;

            // A missing size (non-finite or 0 or less) becomes 85 % of the work area, capped at
            // 1000 × 700; e.g. a 1280 × 720 work area gives 1000 × 612.
            var width = double.IsFinite(cfg.Width) && cfg.Width > 0
                ? cfg.Width
                : Math.Min(1000d, fallbackWorkWidth * 0.85);

            var height = double.IsFinite(cfg.Height) && cfg.Height > 0
                ? cfg.Height
                : Math.Min(700d, fallbackWorkHeight * 0.85);

            // The lower bound is the minimum size, capped at the work area. The upper bound is the
            // whole virtual desktop, so a window spanning two monitors keeps its size.
            width = Math.Clamp(
                width,
                Math.Min(minWidth, fallbackWorkWidth),
                fallbackVirtualWidth);
            height = Math.Clamp(
                height,
                Math.Min(minHeight, fallbackWorkHeight),
                fallbackVirtualHeight);

            // A non-finite position centres the window in the work area.
            var left = double.IsFinite(cfg.Left)
                ? cfg.Left
                : workLeft + (fallbackWorkWidth - width) / 2;
            var top = double.IsFinite(cfg.Top)
                ? cfg.Top
                : workTop + (fallbackWorkHeight - height) / 2;

            // Povolujeme uložení na druhém monitoru rozšířené desktopu, ale nepovolujeme
            // okno úplně mimo virtuální desktop, což je stav způsobující nedostupný dialog.
            var naVirtualnimDesktopu = left + Math.Min(width, 120) > virtualLeft + 20
                && left < virtualLeft + fallbackVirtualWidth - 80;
            // The top edge may sit at most 10 above the virtual top and must be more than 60 above
            // the virtual bottom.
            var horizontaneNaObrazovce = top >= virtualTop - 10
                && top < virtualTop + fallbackVirtualHeight - 60;

            // Horizontally, the window's first 120 units (or its whole width, if narrower) must
            // reach more than 20 past the virtual left edge, and Left must be more than 80 short
            // of the virtual right edge. Failing either test caps the window at the work area and
            // centres it there. Example: work area 0,0 1920 × 1040, virtual 1920 × 1080, saved
            // 1200 × 800 at Left 2500: 2500 is not below 1840, so the result is 1200 × 800 at 360,
            // 120.
            if (!naVirtualnimDesktopu || !horizontaneNaObrazovce)
            {
                width = Math.Min(width, fallbackWorkWidth);
                height = Math.Min(height, fallbackWorkHeight);
                left = workLeft + Math.Max(0d, (fallbackWorkWidth - width) / 2);
                top = workTop + Math.Max(0d, (fallbackWorkHeight - height) / 2);
            }

            // Any state text other than "Maximized" (in any case) comes back as "Normal".
            var maximized = string.Equals(cfg.WindowState, "Maximized", StringComparison.OrdinalIgnoreCase);

            return new OknoKonfigurace(
                Math.Round(width, 1),
                Math.Round(height, 1),
                Math.Round(left, 1),
                Math.Round(top, 1),
                maximized ? "Maximized" : "Normal");
        }

        /// <summary>
        /// "Ready" means only that the configured path is not blank and the file exists; the file
        /// is not opened. Any exception while reading the setting counts as not ready.
        /// </summary>
        private static bool JeDatabazePripravena()
        {
            try
            {
                var cesta = NastaveniProgramu.AktualniCestaKDatabazi;
                return !string.IsNullOrWhiteSpace(cesta) && System.IO.File.Exists(cesta);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Vytvoří databázi a zajistí existenci tabulky nastavení včetně jejího indexu.
        /// Příkazy jsou idempotentní, takže pokryjí i databáze vytvořené starší verzí aplikace.
        /// </summary>
        private static UcetniDatabaze VytvoritDatabazi()
        {
            // The caller owns and must dispose the returned context. EnsureCreated adds no tables
            // to a database that already exists, so the settings table is created by SQL here.
            var db = new UcetniDatabaze();
            db.Database.EnsureCreated();
            db.Database.ExecuteSqlRaw(@"
CREATE TABLE IF NOT EXISTS ""NastaveniTabulek"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_NastaveniTabulek"" PRIMARY KEY AUTOINCREMENT,
    ""NazevTabulky"" TEXT NOT NULL,
    ""KonfiguraceJson"" TEXT NOT NULL
);");

            // The unique index on the key prevents two rows from sharing a key, which the
            // SingleOrDefault lookups depend on.
            db.Database.ExecuteSqlRaw(@"
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_NastaveniTabulek_NazevTabulky""
ON ""NastaveniTabulek"" (""NazevTabulky"");");

            return db;
        }
    }
}
