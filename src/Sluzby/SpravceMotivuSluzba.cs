/*
 * Turns a theme identifier, optional custom hex colours and font settings into a PaletaMotivu. It
 * keeps the result, with the chosen font and size, in static properties and writes all of it as
 * frozen brushes into the application resources under fixed keys. It then raises MotivZmenen.
 * InicializovatPriStartu must run first: it registers, only once, Loaded class handlers that bind
 * every later-loaded Window and DataGrid to those keys with resource references, so each later
 * rewrite of the keys recolours them live. Built-in light themes get fixed text colours and
 * contrast-picked text for the accent and the selection, the dark theme is fully hard-coded, and
 * the custom theme derives its missing colours by mixing with white or black, depending on whether
 * the surface luminance is below 0.22. The WCAG helpers compute relative luminance and contrast
 * ratios for those choices.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Spravuje vzhled aplikace (Motiv) a typografii (Font).
    /// Vypočtené barvy zapisuje do zdrojů aplikace pod pevnými klíči, včetně stavových barev,
    /// barev tlačítek a hlaviček, které mají zvláštní sadu pro tmavý a světlý motiv.
    /// </summary>
    public static class SpravceMotivuSluzba
    {
        // ---
        // IDENTIFIKÁTORY STABILNÍCH MOTIVŮ
        // ---
        public const string MotivKlasickySvetly = "KlasickySvetly";
        /// <summary>
        /// SestavitPaletu compares these identifiers as exact, case-sensitive strings; any other
        /// value falls through to the classic light palette.
        /// </summary>
        public const string MotivTeplyKremovy = "TeplyKremovy";
        public const string MotivModrosedySalvejovy = "ModrosedySalvejovy";
        public const string MotivTeplyOranzovy = "TeplyOranzovy";
        /// <summary>
        /// This is the only built-in palette with JeTmavy set; a custom palette also becomes dark
        /// when its surface luminance is below 0.22.
        /// </summary>
        public const string MotivTmavyVsDark = "TmavyVsDark";
        /// <summary>
        /// This is the only identifier that reads the custom hex arguments; every other theme
        /// ignores them.
        /// </summary>
        public const string MotivVlastni = "Vlastni";

        /// <summary>
        /// Set on the first call to ZaregistrovatGlobalniHandlery; later calls return at once, so
        /// repeated initialisation never adds the Window and DataGrid handlers twice.
        /// </summary>
        private static bool _handleryRegistrovany;

        /// <summary>
        /// Paleta právě účinného motivu — kdykoli po startu dostupná modulům.
        /// </summary>
        public static PaletaMotivu AktualniPaleta { get; private set; } = SestavitPaletu(MotivKlasickySvetly);

        /// <summary>
        /// Právě účinný název písma — pro controly jinde než v DataGridu.
        /// </summary>
        public static string AktualniPismo { get; private set; } = "Segoe UI";

        /// <summary>
        /// Právě účinná velikost písma aplikace v bodech.
        /// </summary>
        public static double AktualniVelikostPisma { get; private set; } = 12.0;

        /// <summary>
        /// Oznamuje změny motivu živě — moduly mohou přepočítat barvy pro kód (např. Canvas).
        /// </summary>
        public static event System.Action<PaletaMotivu>? MotivZmenen;

        /// <summary>
        /// Povolená písma — pro načtení do ComboBoxů v nastavení.
        /// </summary>
        public static readonly string[] PodporovanaPisma = new[]
        {
            "Segoe UI",
            "Arial",
            "Calibri",
            "Verdana",
            "Tahoma"
        };

        /// <summary>
        /// These four values feed the settings UI, but NormalizovatVelikostPisma accepts any size
        /// from 11 to 14, so a stored 12.5 is kept as 12.5.
        /// </summary>
        public static readonly double[] PodporovaneVelikostiPisma = new[] { 11.0, 12.0, 13.0, 14.0 };

        // ---
        // VEŘEJNÝ PROVOZ
        // ---

        /// <summary>
        /// Nastaví výchozí motiv a písmo při startu aplikace a zaregistruje globální handlery.
        /// Musí se zavolat hned po načtení nastavení aplikace, ještě před otevřením okna.
        /// </summary>
        public static void InicializovatPriStartu()
        {
            // The class handlers are registered through the guard flag before the saved theme is
            // written, so the stored theme is then applied over them.
            ZaregistrovatGlobalniHandlery();
            UplatnitUlozenyMotiv();
        }

        /// <summary>
        /// All six stored custom colours are passed whatever the stored theme is; they only take
        /// effect when that theme is Vlastni. The stored font and size are normalised downstream.
        /// </summary>
        public static void UplatnitUlozenyMotiv()
        {
            UplatnitMotiv(
                NastaveniProgramu.MotivAplikace,
                NastaveniProgramu.VlastniBarvaPlochyHex,
                NastaveniProgramu.VlastniBarvaPaneluHex,
                NastaveniProgramu.VlastniBarvaAkcentuHex,
                NastaveniProgramu.VlastniBarvaTabulkyHex,
                NastaveniProgramu.VlastniBarvaRameckuHex,
                NastaveniProgramu.VlastniBarvaTextuHex,
                NastaveniProgramu.PismoAplikace,
                NastaveniProgramu.VelikostPismaAplikace);
        }

        /// <summary>
        /// Uplatní motiv a případně písmo; vrací vypočtenou paletu (např. pro kód, co řeší Canvas).
        /// </summary>
        public static PaletaMotivu UplatnitMotiv(
            string motivId,
            string? vlastniPlochaHex = null,
            string? vlastniPanelHex = null,
            string? vlastniAkcentHex = null,
            string? vlastniTabulkaHex = null,
            string? vlastniRamecekHex = null,
            string? vlastniTextHex = null,
            string? pismoAplikace = null,
            double? velikostPisma = null)
        {
            // The palette is built completely before any static state changes, so AktualniPaleta
            // never holds a half-built value.
            var paleta = SestavitPaletu(motivId, vlastniPlochaHex, vlastniPanelHex, vlastniAkcentHex, vlastniTabulkaHex, vlastniRamecekHex, vlastniTextHex);
            AktualniPaleta = paleta;
            // A null font keeps the current one, re-normalised, so a call that passes only a theme
            // id changes colours without touching typography.
            AktualniPismo = NormalizovatPismo(pismoAplikace ?? AktualniPismo);
            // The same rule holds for the size: null keeps AktualniVelikostPisma, and any value
            // outside 11–14 becomes 12.0.
            AktualniVelikostPisma = NormalizovatVelikostPisma(velikostPisma ?? AktualniVelikostPisma);

            // With no WPF Application, as when this runs outside the UI, the static properties
            // still update and the event still fires; only the resource writes are skipped.
            var app = Application.Current;
            if (app != null)
            {
                // The application ResourceDictionary belongs to the dispatcher thread. The write
                // happens directly on that thread; otherwise Invoke marshals it synchronously, so
                // this method returns only after the resources are updated.
                if (app.Dispatcher.CheckAccess())
                {
                    AplikovatDoZdroju(app.Resources, paleta, AktualniPismo, AktualniVelikostPisma);
                }
                else
                {
                    app.Dispatcher.Invoke(() => AplikovatDoZdroju(app.Resources, paleta, AktualniPismo, AktualniVelikostPisma));
                }
            }

            // Raised on the caller's thread after the resources are written, with the same palette
            // object that is returned.
            MotivZmenen?.Invoke(paleta);
            return paleta;
        }

        /// <summary>
        /// Přemapuje neplatný / nepodporovaný název písma na výchozí „Segoe UI".
        /// </summary>
        public static string NormalizovatPismo(string? pismo)
        {
            // Matching trims the input and ignores case, so " arial " is accepted; null, blank or
            // unlisted names such as "Consolas" give "Segoe UI".
            if (string.IsNullOrWhiteSpace(pismo) || !PodporovanaPisma.Contains(pismo.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return "Segoe UI";
            }
            // Returns the list's own spelling, so " arial " comes back as "Arial" and the
            // FontFamily is always built from a canonical name.
            return PodporovanaPisma.First(p => string.Equals(p, pismo.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static double NormalizovatVelikostPisma(double velikost)
        {
            // The range 11 to 14 is inclusive, and the value is rounded to one decimal, so 12.46
            // becomes 12.5. Anything outside the range, NaN included because its comparisons are
            // false, becomes 12.0.
            if (velikost >= 11 && velikost <= 14)
            {
                return Math.Round(velikost, 1);
            }
            return 12.0;
        }

        // ---
        // SESTAVENÍ PALET
        // ---

        /// <summary>
        /// Sestaví paletu podle identifikátoru motivu. Vlastní motiv přijme až 6 hexadecimálních barev
        /// (plocha, panel, akcent, tabulka, rámeček, text); chybějící barvy dopočítá z plochy a panelu.
        /// </summary>
        public static PaletaMotivu SestavitPaletu(
            string motivId,
            string? vlastniPlochaHex = null,
            string? vlastniPanelHex = null,
            string? vlastniAkcentHex = null,
            string? vlastniTabulkaHex = null,
            string? vlastniRamecekHex = null,
            string? vlastniTextHex = null)
        {
            // A null or unknown id reaches the default branch and yields the classic light
            // palette, so this method never fails on the theme id.
            switch (motivId)
            {
                case MotivTeplyKremovy:
                    // The light built-in themes supply only backgrounds, lines, accent and border;
                    // SestavitSvetlouPaletu adds the fixed text colours and the contrast-picked
                    // text for the accent and the selection.
                    return SestavitSvetlouPaletu(
                        id: MotivTeplyKremovy,
                        nazev: "Teplý krémový / jemně žlutý",
                        plocha: Barva("#FFFBEB"),
                        panel: Barva("#FEF3C7"),
                        lista: Barva("#FDE68A"),
                        vstup: Barva("#FFFDF5"),
                        tabulka: Barva("#FFFDF5"),
                        sudy: Barva("#FEF9E7"),
                        hover: Barva("#FEF3C7"),
                        vyber: Barva("#FDE68A"),
                        linka: Barva("#EFE2B8"),
                        akcent: Barva("#B45309"),
                        ramecek: Barva("#E5D5A3"));

                case MotivModrosedySalvejovy:
                    return SestavitSvetlouPaletu(
                        id: MotivModrosedySalvejovy,
                        nazev: "Modrošedý / šalvějový",
                        plocha: Barva("#F1F5F9"),
                        panel: Barva("#E2E8F0"),
                        lista: Barva("#CBD5E1"),
                        vstup: Barva("#F8FAFC"),
                        tabulka: Barva("#F8FAFC"),
                        sudy: Barva("#EDF2F7"),
                        hover: Barva("#E2E8F0"),
                        vyber: Barva("#CBD5E1"),
                        linka: Barva("#CBD5E1"),
                        akcent: Barva("#2E6F67"),
                        ramecek: Barva("#B8C6D4"));

                case MotivTeplyOranzovy:
                    return SestavitSvetlouPaletu(
                        id: MotivTeplyOranzovy,
                        nazev: "Teplý oranžovo-pískový",
                        plocha: Barva("#FFF7ED"),
                        panel: Barva("#FFEDD5"),
                        lista: Barva("#FED7AA"),
                        vstup: Barva("#FFFBF7"),
                        tabulka: Barva("#FFFBF7"),
                        sudy: Barva("#FFF3E6"),
                        hover: Barva("#FFEDD5"),
                        vyber: Barva("#FED7AA"),
                        linka: Barva("#F3D2B3"),
                        akcent: Barva("#C2410C"),
                        ramecek: Barva("#E6BE98"));

                case MotivTmavyVsDark:
                    // The dark palette is built directly, with no derivation: the selection and
                    // accent text are fixed white, and only KontrastTextu is computed, from the
                    // main text against the surface.
                    return new PaletaMotivu(
                        Id: MotivTmavyVsDark,
                        Nazev: "Tmavý režim (Visual Studio Dark)",
                        JeTmavy: true,
                        PozadiPlochy: Barva("#1E1E1E"),
                        PozadiPanelu: Barva("#252526"),
                        PozadiListy: Barva("#2D2D30"),
                        PozadiVstupu: Barva("#2D2D30"),
                        PozadiTabulky: Barva("#1E1E1E"),
                        RadekSudy: Barva("#252526"),
                        RadekHover: Barva("#2D2D30"),
                        RadekVyber: Barva("#264F78"),
                        TextVyber: Barva("#FFFFFF"),
                        LinkaTabulky: Barva("#333337"),
                        TextHlavni: Barva("#E5E7EB"),
                        TextTlumeny: Barva("#9CA3AF"),
                        Akcent: Barva("#007ACC"),
                        TextNaAkcentu: Barva("#FFFFFF"),
                        Ramecek: Barva("#3E3E42"),
                        KontrastTextuNaPlose: KontrastniPomer(Barva("#E5E7EB"), Barva("#1E1E1E")));

                case MotivVlastni:
                    // The hex strings are validated and defaulted inside SestavitVlastniPaletu, so
                    // null or garbage values still produce a full palette.
                    return SestavitVlastniPaletu(vlastniPlochaHex, vlastniPanelHex, vlastniAkcentHex, vlastniTabulkaHex, vlastniRamecekHex, vlastniTextHex);

                // The explicit case and the default share one branch, so an unknown id gives
                // exactly the same palette as the classic light id, including its Id value.
                case MotivKlasickySvetly:
                default:
                    return SestavitSvetlouPaletu(
                        id: MotivKlasickySvetly,
                        nazev: "Klasický světlý",
                        plocha: Barva("#EEF1F5"),
                        panel: Barva("#F8FAFC"),
                        lista: Barva("#E2E8F0"),
                        vstup: Barva("#FFFFFF"),
                        tabulka: Barva("#FFFFFF"),
                        sudy: Barva("#F8FAFC"),
                        hover: Barva("#F1F5F9"),
                        vyber: Barva("#DBEAFE"),
                        linka: Barva("#E2E8F0"),
                        akcent: Barva("#005A9E"),
                        ramecek: Barva("#CBD5E1"));
            }
        }

        /// <summary>
        /// Requires a leading '#' and exactly six hex digits after trimming. "FFFFFF" without '#'
        /// fails here, and so do three-digit and eight-digit ARGB forms. This differs from
        /// NormalizovatHexBarvu, which adds a missing '#'.
        /// </summary>
        public static bool JePlatnaHexBarva(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return false;
            }
            return RegexHex.IsMatch(hex.Trim());
        }

        /// <summary>
        /// Blank input returns vychozi unchanged. Otherwise a missing '#' is added and the result
        /// is upper-cased if valid: "ff8800" becomes "#FF8800", while "#FFF" or "zz0000" return
        /// vychozi.
        /// </summary>
        public static string NormalizovatHexBarvu(string? hex, string vychozi)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return vychozi;
            }
            var h = hex.Trim();
            // The char overload checks only the first character after trimming, so "#ff8800" is
            // not given a second '#'.
            if (!h.StartsWith('#'))
            {
                h = "#" + h;
            }
            return RegexHex.IsMatch(h) ? h.ToUpperInvariant() : vychozi;
        }

        // ---
        // PŘESNÝ WCAG KONTRAST
        // ---

        /// <summary>
        /// Vybere tmavý ("#0F172A") nebo světlý ("#F1F5F9") text s větším WCAG kontrastem
        /// proti danému pozadí.
        /// </summary>
        public static Color ZajistitKontrastniText(Color pozadi)
        {
            // The two candidates are the same dark and light text colours used elsewhere in the
            // palettes, so auto-picked text stays consistent across themes.
            var tmavy = Barva("#0F172A");
            var svetly = Barva("#F1F5F9");
            // Ties go to the dark text. On white, dark text scores about 18.07 against about 1.10
            // for light text, so dark wins; on the default accent #005A9E, light text scores about
            // 6.5 against about 2.5 for dark text, so light wins.
            return KontrastniPomer(tmavy, pozadi) >= KontrastniPomer(svetly, pozadi) ? tmavy : svetly;
        }

        /// <summary>
        /// Přesný WCAG poměr kontrastu dvou barev podle klasického vzorce relativní luminance.
        /// </summary>
        public static double KontrastniPomer(Color a, Color b)
        {
            // The ratio is symmetric: the brighter luminance always goes in the numerator, so the
            // argument order does not matter.
            var la = RelativniLuminance(a);
            var lb = RelativniLuminance(b);
            var hlavni = Math.Max(la, lb);
            var vedlejsi = Math.Min(la, lb);
            // The +0.05 terms bound the result between 1 (identical colours) and 21 (black against
            // white: 1.05 / 0.05). Rounding to two decimals happens before the 4.5 checks in the
            // custom palette, so those checks compare the rounded value.
            return Math.Round((hlavni + 0.05) / (vedlejsi + 0.05), 2);
        }

        /// <summary>
        /// WCAG relativní luminance odpovídajícího vzorci "linearizace kanálů sRGB".
        /// </summary>
        public static double RelativniLuminance(Color c)
        {
            // Converts one 8-bit sRGB channel to linear light. Values up to 10 (10/255 ≈ 0.0392,
            // at or below 0.03928) use the linear segment; 11 and above use the 2.4 power curve.
            static double Lin(byte kanal)
            {
                var v = kanal / 255.0;
                return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            }
            // The weights sum to 1, so white gives 1.0 and black gives 0.0. Green dominates, and
            // the alpha channel is ignored.
            return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        }

        // ---
        // SLOŽENÍ PALET
        // ---

        private static PaletaMotivu SestavitSvetlouPaletu(
            string id, string nazev,
            Color plocha, Color panel, Color lista, Color vstup, Color tabulka,
            Color sudy, Color hover, Color vyber, Color linka, Color akcent, Color ramecek)
        {
            // Light palettes always use these fixed dark main and muted text colours whatever the
            // surface is; KontrastTextu only records the resulting ratio against the surface and
            // does not enforce it.
            var textHlavni = Barva("#0F172A");
            var textTlumeny = Barva("#475569");
            // The accent text and, below, the selection text are each picked by contrast against
            // their own background, so a dark accent gets light text while the pale selection
            // colours get dark text.
            var textNaAkcentu = ZajistitKontrastniText(akcent);
            return new PaletaMotivu(
                Id: id,
                Nazev: nazev,
                JeTmavy: false,
                PozadiPlochy: plocha,
                PozadiPanelu: panel,
                PozadiListy: lista,
                PozadiVstupu: vstup,
                PozadiTabulky: tabulka,
                RadekSudy: sudy,
                RadekHover: hover,
                RadekVyber: vyber,
                TextVyber: ZajistitKontrastniText(vyber),
                LinkaTabulky: linka,
                TextHlavni: textHlavni,
                TextTlumeny: textTlumeny,
                Akcent: akcent,
                TextNaAkcentu: textNaAkcentu,
                Ramecek: ramecek,
                KontrastTextuNaPlose: KontrastniPomer(textHlavni, plocha));
        }

        private static PaletaMotivu SestavitVlastniPaletu(string? plochaHex, string? panelHex, string? akcentHex, string? tabulkaHex = null, string? ramecekHex = null, string? textHex = null)
        {
            // Surface, panel and accent go through NormalizovatHexBarvu directly, so for these
            // three a value without '#' is accepted and a missing or invalid one falls back to the
            // default shown.
            var plocha = Barva(NormalizovatHexBarvu(plochaHex, "#FFFFFF"));
            var panel = Barva(NormalizovatHexBarvu(panelHex, "#F8FAFC"));
            var akcent = Barva(NormalizovatHexBarvu(akcentHex, "#005A9E"));
            // This single flag drives every later derivation. Luminance 0.22 lies below mid-grey:
            // #808080 has about 0.216 and counts as dark, while #1E1E1E has about 0.013.
            var tmavy = RelativniLuminance(plocha) < 0.22;
            // A custom table colour is used only if JePlatnaHexBarva accepts it, with '#'
            // required. Otherwise a dark surface reuses the surface itself, and a light one mixes
            // 82% white with 18% surface: #EEF1F5 gives red 255·0.82 + 238·0.18 ≈ 252.
            var tabulka = JePlatnaHexBarva(tabulkaHex) ? Barva(NormalizovatHexBarvu(tabulkaHex, "#FFFFFF")) : (tmavy ? plocha : Smichat(Colors.White, plocha, 0.18));
            // The automatic choice is the default, and it is kept unless the user's text colour
            // passes the checks below.
            var urceny = ZajistitKontrastniText(plocha);
            if (JePlatnaHexBarva(textHex))
            {
                var uzivatelsky = Barva(NormalizovatHexBarvu(textHex, "#0F172A"));
                // The user's text is accepted only if it reaches at least 4.5 against both the
                // surface and the table; failing either keeps the automatic text, so an unreadable
                // custom text colour is dropped silently.
                if (KontrastniPomer(uzivatelsky, plocha) >= 4.5 && KontrastniPomer(uzivatelsky, tabulka) >= 4.5)
                {
                    urceny = uzivatelsky;
                }
            }
            var textHlavni = urceny;

            // Muted text is the main text moved 30% (dark) or 35% (light) toward the surface,
            // which lowers its contrast while keeping the same hue family.
            var textTlumeny = tmavy
                ? Smichat(textHlavni, plocha, 0.30)
                : Smichat(textHlavni, plocha, 0.35);

            // Dark themes brighten toward white and light themes darken toward black, so the
            // hover, strip and row tints always step away from the base colour in a visible
            // direction.
            var hover = tmavy ? Zesvetlit(panel, 0.08) : Ztmavit(panel, 0.07);
            var lista = tmavy ? Zesvetlit(plocha, 0.09) : Smichat(Colors.White, plocha, 0.25);
            var sudy = tmavy ? Zesvetlit(tabulka, 0.05) : Ztmavit(tabulka, 0.035);

            // This tint of the table ends up as the row hover colour in the palette constructor,
            // not as the selection colour.
            var vyber = tmavy ? Zesvetlit(tabulka, 0.10) : Ztmavit(tabulka, 0.07);

            // The selection background is tied to the accent. In dark themes it is the accent
            // pulled 45% toward the surface; in light themes it is the accent pushed 80% toward
            // white, a pale tint.
            var akcentVyber = tmavy ? Smichat(akcent, plocha, 0.45) : Smichat(akcent, Colors.White, 0.80);
            // The selection text is picked against the accent tint actually used as RadekVyber,
            // not against the local vyber variable.
            var textVyber = ZajistitKontrastniText(akcentVyber);

            var linka = tmavy ? Zesvetlit(tabulka, 0.14) : Ztmavit(tabulka, 0.12);
            // A custom border needs a '#'-prefixed six-digit value; otherwise it is derived from
            // the panel, 18% lighter in dark themes or 16% darker in light ones.
            var ramecek = JePlatnaHexBarva(ramecekHex)
                ? Barva(NormalizovatHexBarvu(ramecekHex, "#CBD5E1"))
                : (tmavy ? Zesvetlit(panel, 0.18) : Ztmavit(panel, 0.16));
            var textNaAkcentu = ZajistitKontrastniText(akcent);

            // Several locals land in differently named fields: hover goes to PozadiListy, lista to
            // PozadiVstupu, vyber to RadekHover and akcentVyber to RadekVyber. When editing,
            // follow the named arguments rather than the local names.
            return new PaletaMotivu(
                Id: MotivVlastni,
                Nazev: "Vlastní styl",
                JeTmavy: tmavy,
                PozadiPlochy: plocha,
                PozadiPanelu: panel,
                PozadiListy: hover,
                PozadiVstupu: lista,
                PozadiTabulky: tabulka,
                RadekSudy: sudy,
                RadekHover: vyber,
                RadekVyber: akcentVyber,
                TextVyber: textVyber,
                LinkaTabulky: linka,
                TextHlavni: textHlavni,
                TextTlumeny: textTlumeny,
                Akcent: akcent,
                TextNaAkcentu: textNaAkcentu,
                Ramecek: ramecek,
                KontrastTextuNaPlose: KontrastniPomer(textHlavni, plocha));
        }

        // ---
        // APLIKACE DO RESOURCES
        // ---

        private static void AplikovatDoZdroju(ResourceDictionary res, PaletaMotivu p, string pismo, double velikostPisma)
        {
            // Font and size are normalised again here, so the resources never receive an
            // unsupported font name or an out-of-range size, whatever the caller passed.
            res["PismoAplikace"] = new FontFamily(NormalizovatPismo(pismo));
            // Stored as a double so that the FontSize resource reference set in the Window handler
            // resolves to a value of the right type.
            res["VelikostPismaAplikace"] = NormalizovatVelikostPisma(velikostPisma);

            // These keys are the ones the Window and DataGrid handlers bind by name; renaming one
            // here without renaming it there leaves the bound property unresolved.
            NastavitStetec(res, "BarvaPozadiPlochy", p.PozadiPlochy);
            NastavitStetec(res, "BarvaPozadiPanelu", p.PozadiPanelu);
            NastavitStetec(res, "BarvaPozadiListy", p.PozadiListy);
            NastavitStetec(res, "BarvaPozadiVstupu", p.PozadiVstupu);
            NastavitStetec(res, "BarvaPozadiTabulky", p.PozadiTabulky);
            NastavitStetec(res, "BarvaRadkuSudy", p.RadekSudy);
            NastavitStetec(res, "BarvaRadkuHover", p.RadekHover);
            NastavitStetec(res, "BarvaRadkuVyber", p.RadekVyber);
            NastavitStetec(res, "BarvaTextuVyber", p.TextVyber);
            NastavitStetec(res, "BarvaLinkyTabulky", p.LinkaTabulky);
            NastavitStetec(res, "BarvaTextuHlavni", p.TextHlavni);
            NastavitStetec(res, "BarvaTextuTlumeny", p.TextTlumeny);
            NastavitStetec(res, "BarvaAkcentu", p.Akcent);
            NastavitStetec(res, "BarvaTextuNaAkcentu", p.TextNaAkcentu);
            NastavitStetec(res, "BarvaRamecku", p.Ramecek);

            // Systémové klíče, které už používají hotové styly WPF pro Window/Control
            //— přepíšeme je na naše barvy, aby je převzaly VŠECHNA existující okna.
            NastavitStetec(res, SystemColors.WindowBrushKey, p.PozadiVstupu);
            // The window-background system key receives the input background rather than the
            // surface; windows themselves get the surface through the Loaded handler instead.
            NastavitStetec(res, SystemColors.WindowTextBrushKey, p.TextHlavni);
            NastavitStetec(res, SystemColors.ControlBrushKey, p.PozadiPanelu);
            NastavitStetec(res, SystemColors.ControlTextBrushKey, p.TextHlavni);
            // Standard selection highlight and its text follow the palette's selection pair, which
            // was contrast-picked when the palette was built.
            NastavitStetec(res, SystemColors.HighlightBrushKey, p.RadekVyber);
            NastavitStetec(res, SystemColors.HighlightTextBrushKey, p.TextVyber);
            NastavitStetec(res, SystemColors.GrayTextBrushKey, p.TextTlumeny);

            // ---
            // Doplňkové stavové, tlačítkové a hlavičkové barvy — zvlášť pro tmavý a světlý motiv.
            // ---
            if (p.JeTmavy)
            {
                // Dark values are fixed literals independent of the palette, so a dark custom
                // theme gets exactly the same lock, status, button, header and pill colours as the
                // built-in dark theme.
                NastavitStetec(res, "BarvaPozadiUzamcenehoPole", Barva("#232326"));
                NastavitStetec(res, "BarvaRadkuVyberNeaktivni", Barva("#37373D"));
                NastavitStetec(res, "BarvaTextuVyberNeaktivni", Barva("#F3F4F6"));
                NastavitStetec(res, SystemColors.InactiveSelectionHighlightBrushKey, Barva("#37373D"));
                NastavitStetec(res, SystemColors.InactiveSelectionHighlightTextBrushKey, Barva("#F3F4F6"));

                NastavitStetec(res, "BarvaStavUspech", Barva("#4ADE80"));
                NastavitStetec(res, "BarvaStavInfo", Barva("#38BDF8"));
                NastavitStetec(res, "BarvaStavVarovani", Barva("#FBBF24"));
                NastavitStetec(res, "BarvaStavChyba", Barva("#F87171"));
                NastavitStetec(res, "BarvaStavTlumeny", Barva("#9CA3AF"));
                NastavitStetec(res, "BarvaStavShodnaCastkaBg", Barva("#163526"));
                NastavitStetec(res, "BarvaStavUspechBg", Barva("#132E22"));
                NastavitStetec(res, "BarvaStavUspechBorder", Barva("#226646"));
                NastavitStetec(res, "BarvaStavUpozorneniBg", Barva("#3B2E16"));
                NastavitStetec(res, "BarvaStavUpozorneniBorder", Barva("#9A7120"));
                NastavitStetec(res, "BarvaStavInfoBg", Barva("#172F4A"));
                NastavitStetec(res, "BarvaStavInfoBorder", Barva("#2E6CA4"));
                NastavitStetec(res, "BarvaStavChybaBg", Barva("#3B1C20"));
                NastavitStetec(res, "BarvaStavChybaBorder", Barva("#8C353F"));

                NastavitStetec(res, "BarvaTlacitkoNeutralniBg", Barva("#2D2D30"));
                NastavitStetec(res, "BarvaTlacitkoNeutralniHover", Barva("#3E3E42"));
                NastavitStetec(res, "BarvaTlacitkoNeutralniBorder", Barva("#4B5563"));
                NastavitStetec(res, "BarvaTlacitkoNeutralniFg", Barva("#E5E7EB"));

                NastavitStetec(res, "BarvaTlacitkoZeleneBg", Barva("#163526"));
                NastavitStetec(res, "BarvaTlacitkoZeleneHover", Barva("#1E4934"));
                NastavitStetec(res, "BarvaTlacitkoZeleneBorder", Barva("#2E7D57"));
                NastavitStetec(res, "BarvaTlacitkoZeleneFg", Barva("#86EFAC"));

                NastavitStetec(res, "BarvaTlacitkoModreBg", Barva("#172F4A"));
                NastavitStetec(res, "BarvaTlacitkoModreHover", Barva("#1E3F66"));
                NastavitStetec(res, "BarvaTlacitkoModreBorder", Barva("#2E6CA4"));
                NastavitStetec(res, "BarvaTlacitkoModreFg", Barva("#93C5FD"));

                NastavitStetec(res, "BarvaTlacitkoCerveneBg", Barva("#3B1C20"));
                NastavitStetec(res, "BarvaTlacitkoCerveneHover", Barva("#4E242A"));
                NastavitStetec(res, "BarvaTlacitkoCerveneBorder", Barva("#8C353F"));
                NastavitStetec(res, "BarvaTlacitkoCerveneFg", Barva("#FCA5A5"));

                NastavitStetec(res, "BarvaTlacitkoZluteBg", Barva("#3B2E16"));
                NastavitStetec(res, "BarvaTlacitkoZluteHover", Barva("#4D3C1D"));
                NastavitStetec(res, "BarvaTlacitkoZluteBorder", Barva("#9A7120"));
                NastavitStetec(res, "BarvaTlacitkoZluteFg", Barva("#FDE68A"));

                NastavitStetec(res, "BarvaHlavickaModraBg", Barva("#1E2E42"));
                NastavitStetec(res, "BarvaHlavickaModraHover", Barva("#263B54"));
                NastavitStetec(res, "BarvaHlavickaModraFg", Barva("#BFDBFE"));
                NastavitStetec(res, "BarvaHlavickaModraBorder", Barva("#2C4563"));
                NastavitStetec(res, "BarvaHlavickaModraSpodni", Barva("#3B6391"));

                NastavitStetec(res, "BarvaHlavickaZelenaBg", Barva("#1A3329"));
                NastavitStetec(res, "BarvaHlavickaZelenaHover", Barva("#224235"));
                NastavitStetec(res, "BarvaHlavickaZelenaFg", Barva("#A7F3D0"));
                NastavitStetec(res, "BarvaHlavickaZelenaBorder", Barva("#264D3E"));
                NastavitStetec(res, "BarvaHlavickaZelenaSpodni", Barva("#34755C"));

                NastavitStetec(res, "BarvaHlavickaIndigoBg", Barva("#262540"));
                NastavitStetec(res, "BarvaHlavickaIndigoHover", Barva("#313054"));
                NastavitStetec(res, "BarvaHlavickaIndigoFg", Barva("#C7D2FE"));
                NastavitStetec(res, "BarvaHlavickaIndigoBorder", Barva("#3A3863"));
                NastavitStetec(res, "BarvaHlavickaIndigoSpodni", Barva("#524F8C"));

                NastavitStetec(res, "BarvaHlavickaJantarBg", Barva("#382C1B"));
                NastavitStetec(res, "BarvaHlavickaJantarHover", Barva("#473822"));
                NastavitStetec(res, "BarvaHlavickaJantarFg", Barva("#FDE68A"));
                NastavitStetec(res, "BarvaHlavickaJantarBorder", Barva("#524026"));
                NastavitStetec(res, "BarvaHlavickaJantarSpodni", Barva("#7A5E32"));

                NastavitStetec(res, "BarvaPilulkaPrijemBg", Barva("#132E22"));
                NastavitStetec(res, "BarvaPilulkaPrijemBorder", Barva("#226646"));
                NastavitStetec(res, "BarvaPilulkaPrijemFg", Barva("#6EE7B7"));
                NastavitStetec(res, "BarvaPilulkaVydejBg", Barva("#36191D"));
                NastavitStetec(res, "BarvaPilulkaVydejBorder", Barva("#7F2B34"));
                NastavitStetec(res, "BarvaPilulkaVydejFg", Barva("#FCA5A5"));
            }
            else
            {
                // Light values derive the locked-field and inactive-selection colours from the
                // palette, so they follow each light theme. Both branches write the same set of
                // keys, so switching between dark and light overwrites every one of them and none
                // is left from the previous theme.
                NastavitStetec(res, "BarvaPozadiUzamcenehoPole", Ztmavit(p.PozadiVstupu, 0.05));
                NastavitStetec(res, "BarvaRadkuVyberNeaktivni", Ztmavit(p.PozadiPanelu, 0.08));
                NastavitStetec(res, "BarvaTextuVyberNeaktivni", p.TextHlavni);
                NastavitStetec(res, SystemColors.InactiveSelectionHighlightBrushKey, Ztmavit(p.PozadiPanelu, 0.08));
                NastavitStetec(res, SystemColors.InactiveSelectionHighlightTextBrushKey, p.TextHlavni);

                NastavitStetec(res, "BarvaStavUspech", Barva("#047857"));
                NastavitStetec(res, "BarvaStavInfo", Barva("#0369A1"));
                NastavitStetec(res, "BarvaStavVarovani", Barva("#B45309"));
                NastavitStetec(res, "BarvaStavChyba", Barva("#DC2626"));
                NastavitStetec(res, "BarvaStavTlumeny", Barva("#475569"));
                NastavitStetec(res, "BarvaStavShodnaCastkaBg", Barva("#DCFCE7"));
                NastavitStetec(res, "BarvaStavUspechBg", Barva("#E8F8EE"));
                NastavitStetec(res, "BarvaStavUspechBorder", Barva("#86EFAC"));
                NastavitStetec(res, "BarvaStavUpozorneniBg", Barva("#FEF3C7"));
                NastavitStetec(res, "BarvaStavUpozorneniBorder", Barva("#F59E0B"));
                NastavitStetec(res, "BarvaStavInfoBg", Barva("#EBF4FF"));
                NastavitStetec(res, "BarvaStavInfoBorder", Barva("#93C5FD"));
                NastavitStetec(res, "BarvaStavChybaBg", Barva("#FEECEC"));
                NastavitStetec(res, "BarvaStavChybaBorder", Barva("#FCA5A5"));

                // The neutral button follows the palette's panel, strip and border, but its
                // foreground is a fixed dark slate. The coloured buttons, headers and pills use
                // fixed light-theme literals.
                NastavitStetec(res, "BarvaTlacitkoNeutralniBg", p.PozadiPanelu);
                NastavitStetec(res, "BarvaTlacitkoNeutralniHover", p.PozadiListy);
                NastavitStetec(res, "BarvaTlacitkoNeutralniBorder", p.Ramecek);
                NastavitStetec(res, "BarvaTlacitkoNeutralniFg", Barva("#334155"));

                NastavitStetec(res, "BarvaTlacitkoZeleneBg", Barva("#E8F8EE"));
                NastavitStetec(res, "BarvaTlacitkoZeleneHover", Barva("#D1FAE5"));
                NastavitStetec(res, "BarvaTlacitkoZeleneBorder", Barva("#86EFAC"));
                NastavitStetec(res, "BarvaTlacitkoZeleneFg", Barva("#166534"));

                NastavitStetec(res, "BarvaTlacitkoModreBg", Barva("#EBF4FF"));
                NastavitStetec(res, "BarvaTlacitkoModreHover", Barva("#DBEAFE"));
                NastavitStetec(res, "BarvaTlacitkoModreBorder", Barva("#93C5FD"));
                NastavitStetec(res, "BarvaTlacitkoModreFg", Barva("#1E40AF"));

                NastavitStetec(res, "BarvaTlacitkoCerveneBg", Barva("#FEECEC"));
                NastavitStetec(res, "BarvaTlacitkoCerveneHover", Barva("#FEE2E2"));
                NastavitStetec(res, "BarvaTlacitkoCerveneBorder", Barva("#FCA5A5"));
                NastavitStetec(res, "BarvaTlacitkoCerveneFg", Barva("#991B1B"));

                NastavitStetec(res, "BarvaTlacitkoZluteBg", Barva("#FEF3C7"));
                NastavitStetec(res, "BarvaTlacitkoZluteHover", Barva("#FDE68A"));
                NastavitStetec(res, "BarvaTlacitkoZluteBorder", Barva("#F59E0B"));
                NastavitStetec(res, "BarvaTlacitkoZluteFg", Barva("#92400E"));

                NastavitStetec(res, "BarvaHlavickaModraBg", Barva("#E0ECFF"));
                NastavitStetec(res, "BarvaHlavickaModraHover", Barva("#D0E2FF"));
                NastavitStetec(res, "BarvaHlavickaModraFg", Barva("#1E3A8A"));
                NastavitStetec(res, "BarvaHlavickaModraBorder", Barva("#BFDBFE"));
                NastavitStetec(res, "BarvaHlavickaModraSpodni", Barva("#93C5FD"));

                NastavitStetec(res, "BarvaHlavickaZelenaBg", Barva("#DCFCE7"));
                NastavitStetec(res, "BarvaHlavickaZelenaHover", Barva("#BBF7D0"));
                NastavitStetec(res, "BarvaHlavickaZelenaFg", Barva("#14532D"));
                NastavitStetec(res, "BarvaHlavickaZelenaBorder", Barva("#BBF7D0"));
                NastavitStetec(res, "BarvaHlavickaZelenaSpodni", Barva("#86EFAC"));

                NastavitStetec(res, "BarvaHlavickaIndigoBg", Barva("#E0E7FF"));
                NastavitStetec(res, "BarvaHlavickaIndigoHover", Barva("#C7D2FE"));
                NastavitStetec(res, "BarvaHlavickaIndigoFg", Barva("#312E81"));
                NastavitStetec(res, "BarvaHlavickaIndigoBorder", Barva("#C7D2FE"));
                NastavitStetec(res, "BarvaHlavickaIndigoSpodni", Barva("#A5B4FC"));

                NastavitStetec(res, "BarvaHlavickaJantarBg", Barva("#FEF3C7"));
                NastavitStetec(res, "BarvaHlavickaJantarHover", Barva("#FDE68A"));
                NastavitStetec(res, "BarvaHlavickaJantarFg", Barva("#78350F"));
                NastavitStetec(res, "BarvaHlavickaJantarBorder", Barva("#FDE68A"));
                NastavitStetec(res, "BarvaHlavickaJantarSpodni", Barva("#FCD34D"));

                NastavitStetec(res, "BarvaPilulkaPrijemBg", Barva("#ECFDF5"));
                NastavitStetec(res, "BarvaPilulkaPrijemBorder", Barva("#86EFAC"));
                NastavitStetec(res, "BarvaPilulkaPrijemFg", Barva("#15803D"));
                NastavitStetec(res, "BarvaPilulkaVydejBg", Barva("#FEF2F2"));
                NastavitStetec(res, "BarvaPilulkaVydejBorder", Barva("#FCA5A5"));
                NastavitStetec(res, "BarvaPilulkaVydejFg", Barva("#B91C1C"));
            }
        }

        /// <summary>
        /// Oknům a tabulkám nastaví při jejich načtení odkazy na barvy a písmo motivu,
        /// takže všechny existující obrazovky se motivem přebarví samy.
        /// Okna s povolenou průhledností se nepřetírají.
        /// </summary>
        private static void ZaregistrovatGlobalniHandlery()
        {
            // The guard makes registration idempotent. Class handlers cannot be removed, so a
            // second registration would run every binding twice per load.
            if (_handleryRegistrovany)
            {
                return;
            }
            _handleryRegistrovany = true;

            // A class handler fires for every Window instance that raises Loaded after this point,
            // including dialogs, without any per-window code.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    // Windows with AllowsTransparency keep their own background, foreground and
                    // font; only opaque windows are bound to the theme.
                    if (sender is not Window okno || okno.AllowsTransparency)
                    {
                        return;
                    }
                    // SetResourceReference stores a dynamic lookup as the local value, replacing
                    // any Background set in the window's XAML, and re-resolves it whenever
                    // AplikovatDoZdroju writes a new brush under the same key.
                    okno.SetResourceReference(Control.BackgroundProperty, "BarvaPozadiPlochy");
                    okno.SetResourceReference(Control.ForegroundProperty, "BarvaTextuHlavni");
                    okno.SetResourceReference(Control.FontFamilyProperty, "PismoAplikace");
                    okno.SetResourceReference(Control.FontSizeProperty, "VelikostPismaAplikace");
                }));

            // DataGrids are bound regardless of the window they sit in, including grids inside
            // transparent windows that the Window handler skips.
            EventManager.RegisterClassHandler(
                typeof(DataGrid),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is not DataGrid tabulka)
                    {
                        return;
                    }
                    tabulka.SetResourceReference(Control.BackgroundProperty, "BarvaPozadiTabulky");
                    tabulka.SetResourceReference(Control.ForegroundProperty, "BarvaTextuHlavni");
                    // Normal rows take the table background and alternating rows take RadekSudy,
                    // which the custom palette derives as a slight tint of that same table colour.
                    tabulka.SetResourceReference(DataGrid.RowBackgroundProperty, "BarvaPozadiTabulky");
                    tabulka.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "BarvaRadkuSudy");
                    tabulka.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "BarvaLinkyTabulky");
                    tabulka.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "BarvaLinkyTabulky");
                    tabulka.SetResourceReference(Control.BorderBrushProperty, "BarvaRamecku");
                }));
        }

        /// <summary>
        /// Zapíše do ResourceDictionary zmražený jednobarevný štětec.
        /// </summary>
        private static void NastavitStetec(ResourceDictionary res, object klic, Color barva)
        {
            // A new brush is created on every write, so the resource entry is replaced and
            // resource references pick up the new object; existing brushes are never mutated.
            var stetec = new SolidColorBrush(barva);
            // Freezing makes the brush immutable and therefore usable from any thread, and lets
            // WPF skip change tracking for it.
            stetec.Freeze();
            res[klic] = stetec;
        }

        private static Color Barva(string hex)
        {
            // Callers pass only literal hex strings or values already validated by
            // NormalizovatHexBarvu, so user input never reaches the converter unchecked.
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        private static Color Smichat(Color a, Color b, double vahaB)
        {
            // A linear mix per channel: vahaB 0 returns a, and 1 returns b. For example, mixing
            // white with #1E1E1E at 0.5 gives (255 + 30) / 2 = 142.5, which rounds to 142 (0x8E)
            // per channel, because Math.Round rounds halves to the even value.
            var vahaA = 1.0 - vahaB;
            // FromRgb produces an opaque colour, so any alpha in either input is discarded. The
            // clamp keeps rounded values within the byte range before the cast.
            return Color.FromRgb(
                (byte)Math.Clamp(Math.Round((a.R * vahaA) + (b.R * vahaB)), 0, 255),
                (byte)Math.Clamp(Math.Round((a.G * vahaA) + (b.G * vahaB)), 0, 255),
                (byte)Math.Clamp(Math.Round((a.B * vahaA) + (b.B * vahaB)), 0, 255));
        }

        /// <summary>
        /// Moves the colour toward white by the given fraction: 0.10 shifts each channel one tenth
        /// of the way to 255.
        /// </summary>
        private static Color Zesvetlit(Color c, double mira) => Smichat(c, Colors.White, mira);

        /// <summary>
        /// Moves the colour toward black by the given fraction: 0.07 removes 7% of each channel's
        /// value.
        /// </summary>
        private static Color Ztmavit(Color c, double mira) => Smichat(c, Colors.Black, mira);

        /// <summary>
        /// Anchored at both ends, so surrounding text or extra digits fail the match. The compiled
        /// instance is shared by the validation and normalisation methods.
        /// </summary>
        private static readonly Regex RegexHex = new("^#[0-9A-Fa-f]{6}$", RegexOptions.Compiled);
    }
}
