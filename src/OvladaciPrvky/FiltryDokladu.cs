/*
 * Builds and drives two rows of radio buttons above a document list: year tabs and one tag per
 * filter definition. The owner calls Nacist with all documents to rebuild the year tabs, and
 * Vyfiltrovat with the text-filtered items to get the rows to show. Either button group stores its
 * choice in _vybranyRok or _vybranyFiltr and then calls the zmeneno callback, so the owner can
 * filter again. Tag counts are recounted on every Vyfiltrovat call, within the chosen year only.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Účetní.Sluzby;

namespace Účetní.OvladaciPrvky;

/// <summary>
/// Rychlé filtry seznamů dokladů. Sestavuje ouška roků podle dokladů a aktivního účetního roku
/// a štítkové filtry podle zadaných definic.
/// </summary>
internal sealed class FiltryDokladu<T>
{
    private readonly StackPanel _roky;
    private readonly WrapPanel _filtry;
    private readonly Func<T, int> _rok;
    private readonly IReadOnlyList<DefiniceFiltru<T>> _definice;
    private readonly Action _zmeneno;
    private readonly bool _vsechnyRokyVychozi;
    private readonly Style _styl;
    /// <summary>
    /// Tag buttons in the same order as _definice, so index i in both lists refers to the same
    /// filter.
    /// </summary>
    private readonly List<RadioButton> _tlacitka = new();
    /// <summary>
    /// Null means all years.
    /// </summary>
    private int? _vybranyRok;
    /// <summary>
    /// Index into _definice; it starts at 0, matching the first tag that the constructor checks.
    /// </summary>
    private int _vybranyFiltr;
    /// <summary>
    /// Set by the first Nacist, so the starting year is chosen only once and later reloads keep the
    /// user's choice.
    /// </summary>
    private bool _inicializovano;

    internal FiltryDokladu(StackPanel roky, WrapPanel filtry, Func<T, int> rok, IReadOnlyList<DefiniceFiltru<T>> definice, Action zmeneno, bool vsechnyRokyVychozi = false)
    {
        // Vyfiltrovat always indexes _definice by the selected filter, so at least one definition
        // is required.
        if (definice.Count == 0)
        {
            throw new ArgumentException("Musí být zadán alespoň jeden filtr.", nameof(definice));
        }

        _roky = roky;
        _filtry = filtry;
        _rok = rok;
        _definice = definice;
        _zmeneno = zmeneno;
        _vsechnyRokyVychozi = vsechnyRokyVychozi;
        var zdroj = (ResourceDictionary)Application.LoadComponent(
            new Uri("/Účetní;component/OvladaciPrvky/StylFiltruDokladu.xaml", UriKind.Relative));
        _styl = (Style)zdroj["FiltrDokladu"];
        for (var i = 0; i < definice.Count; i++)
        {
            // The for loop variable is shared by all iterations, so each handler captures its own
            // copy of the position.
            var index = i;
            var d = definice[i];
            var tlacitko = VytvoritTlacitko("RychlyFiltr", d.Barva, d.Podklad);
            tlacitko.Content = $"{d.Nazev} (0)";
            // IsChecked is set before the Checked handler is attached, so building the buttons
            // does not call zmeneno.
            tlacitko.IsChecked = i == 0;
            tlacitko.Checked += (_, _) =>
            {
                _vybranyFiltr = index;
                _zmeneno();
            };
            _tlacitka.Add(tlacitko);
            _filtry.Children.Add(tlacitko);
        }
    }

    internal int? VybranyRok => _vybranyRok;

    internal void Nacist(IEnumerable<T> vsechny, int aktivniRok)
    {
        var seznam = vsechny.ToList();
        var vyskyt = seznam.GroupBy(_rok).ToDictionary(g => g.Key, g => g.Count());
        if (!_inicializovano)
        {
            // Účetní zpracovává doklady ve vybraném účetním roce, proto se panel roků po otevření
            // nachází na tomto roce. Doklady z jiných let zůstávají jedním vlastním kliknutím viditelné.
            _vybranyRok = _vsechnyRokyVychozi ? null : aktivniRok;
            _inicializovano = true;
        }
        // The active year and the selected year always get a tab, even with no documents in them;
        // such a tab shows a count of 0.
        IEnumerable<int> roky = vyskyt.Keys.Append(aktivniRok);
        if (_vybranyRok is { } viditelny)
        {
            roky = roky.Append(viditelny);
        }
        // The whole row is rebuilt on every load; removing the old buttons lets their Unloaded
        // handlers detach them from theme changes.
        _roky.Children.Clear();
        PridatRok(null, $"Všechny roky ({seznam.Count})");
        foreach (var rok in roky.Distinct().OrderByDescending(r => r))
        {
            PridatRok(rok, $"{rok} ({vyskyt.GetValueOrDefault(rok)})");
        }
    }

    internal List<T> Vyfiltrovat(IEnumerable<T> dleTextu)
    {
        // The list is materialised because it is enumerated once per definition for the counts and
        // once more for the result.
        var pouzeRok = dleTextu.Where(z => _vybranyRok is null || _rok(z) == _vybranyRok.Value).ToList();
        for (var i = 0; i < _definice.Count; i++)
        {
            _tlacitka[i].Content = $"{_definice[i].Nazev} ({pouzeRok.Count(_definice[i].Podminka ?? (_ => true))})";
        }
        return pouzeRok.Where(_definice[_vybranyFiltr].Podminka ?? (_ => true)).ToList();
    }

    private void PridatRok(int? rok, string text)
    {
        var tlacitko = VytvoritTlacitko("OuskaRoku", "#475569", "#F1F5F9");
        tlacitko.Content = text;
        // The All years tab compares null too, so only the tab equal to _vybranyRok starts
        // checked.
        tlacitko.IsChecked = _vybranyRok == rok;
        tlacitko.Checked += (_, _) =>
        {
            _vybranyRok = rok;
            _zmeneno();
        };
        _roky.Children.Add(tlacitko);
    }

    private RadioButton VytvoritTlacitko(string skupina, string barva, string podklad)
    {
        var tlacitko = new RadioButton { GroupName = skupina, Style = _styl };
        AplikovatBarvyTlacitka(tlacitko, barva, podklad);
        // Paleta se může měnit za běhu, proto se barvy přepisují při změně motivu.
        void PrepsatBarvy(PaletaMotivu _) => AplikovatBarvyTlacitka(tlacitko, barva, podklad);
        SpravceMotivuSluzba.MotivZmenen += PrepsatBarvy;
        // Detaching on Unloaded keeps the static event from holding on to removed buttons and
        // repainting them.
        tlacitko.Unloaded += (_, _) => SpravceMotivuSluzba.MotivZmenen -= PrepsatBarvy;
        return tlacitko;
    }

    /// <summary>
    /// V tmavém režimu použije jasnější text a tmavší podklad smíchaný s pozadím panelu, ve
    /// světlém režimu zůstávají barvy z definice filtrů.
    /// </summary>
    private static void AplikovatBarvyTlacitka(RadioButton tlacitko, string barva, string podklad)
    {
        // barva is the base colour, and both branches put a brush of it into Tag.
        var barvaPodkladu = (Color)ColorConverter.ConvertFromString(barva);
        var paleta = SpravceMotivuSluzba.AktualniPaleta;
        if (paleta.JeTmavy)
        {
            // Each channel moves 48% of the way to white: a channel of 100 becomes 100 + 155 ×
            // 0.48 = 174.4, which the cast turns into 174.
            var svetlaBarva = Color.FromRgb(
                (byte)Math.Min(255, barvaPodkladu.R + (255 - barvaPodkladu.R) * 0.48),
                (byte)Math.Min(255, barvaPodkladu.G + (255 - barvaPodkladu.G) * 0.48),
                (byte)Math.Min(255, barvaPodkladu.B + (255 - barvaPodkladu.B) * 0.48));
            // Mixes 78% of the panel background with 22% of the base colour: a panel channel of 30
            // and a base of 200 give 23.4 + 44 = 67.4, so 67.
            var tmavyPodklad = Color.FromRgb(
                (byte)Math.Clamp((int)(paleta.PozadiPanelu.R * 0.78 + barvaPodkladu.R * 0.22), 0, 255),
                (byte)Math.Clamp((int)(paleta.PozadiPanelu.G * 0.78 + barvaPodkladu.G * 0.22), 0, 255),
                (byte)Math.Clamp((int)(paleta.PozadiPanelu.B * 0.78 + barvaPodkladu.B * 0.22), 0, 255));
            var textovyStetec = new SolidColorBrush(svetlaBarva);
            textovyStetec.Freeze();
            var podkladovyStetec = new SolidColorBrush(tmavyPodklad);
            podkladovyStetec.Freeze();
            var vychoziStetec = new SolidColorBrush(barvaPodkladu);
            vychoziStetec.Freeze();
            tlacitko.Foreground = textovyStetec;
            tlacitko.BorderBrush = textovyStetec;
            tlacitko.Background = podkladovyStetec;
            tlacitko.Tag = vychoziStetec;
            return;
        }

        var text = new SolidColorBrush(barvaPodkladu);
        text.Freeze();
        var stetecPodkladu = new SolidColorBrush((Color)ColorConverter.ConvertFromString(podklad));
        stetecPodkladu.Freeze();
        tlacitko.Foreground = text;
        tlacitko.BorderBrush = text;
        tlacitko.Background = stetecPodkladu;
        tlacitko.Tag = text;
    }
}
