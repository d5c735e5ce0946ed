/*
 * Lists the placeholder symbols returned by ZastupneSymbolySluzba.ZiskatPrehled for a chosen date,
 * in either a detailed or a compact list, with copy and optional insert buttons on each row.
 * ObnovitPolozky builds one item list, feeds it to both lists and is rerun whenever the date or
 * the insert callback changes, because each item carries its own visibility and tooltip. The
 * toggle button shows or hides the content. Insert clicks go to the callback from NastavitVlozeni,
 * which can use VlozitDoTextBoxu to splice the symbol into a text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Účetní.Sluzby;

namespace Účetní.OvladaciPrvky;

public partial class PanelZastupnychSymbolu : UserControl
{
    /// <summary>
    /// Read once from the program settings when the panel is created; later changes come only
    /// through NastavitDatum.
    /// </summary>
    private DateTime _datum = NastaveniProgramu.PracovniDatum;
    private bool _kompaktniRezim;
    private string _popisekVlozit = "Vložit symbol přímo do pole";
    /// <summary>
    /// While null, every row hides its insert button and insert clicks do nothing.
    /// </summary>
    private Action<string>? _akceVlozit;

    public PanelZastupnychSymbolu()
    {
        InitializeComponent();
        ObnovitPolozky();
    }

    /// <summary>
    /// Switches between the two lists, which share the same items, and hides the hint text in
    /// compact mode.
    /// </summary>
    public bool KompaktniRezim
    {
        get => _kompaktniRezim;
        set
        {
            _kompaktniRezim = value;
            SeznamPlny.Visibility = _kompaktniRezim ? Visibility.Collapsed : Visibility.Visible;
            SeznamKompaktni.Visibility = _kompaktniRezim ? Visibility.Visible : Visibility.Collapsed;
            TxtNapoveda.Visibility = _kompaktniRezim ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Setting this also updates the content and arrow directly, so the result does not depend on
    /// the Checked or Unchecked event firing.
    /// </summary>
    public bool JeRozbaleny
    {
        get => BtnPrepnout.IsChecked == true;
        set
        {
            BtnPrepnout.IsChecked = value;
            AktualizovatRozbaleni();
        }
    }

    public string Nadpis
    {
        get => TxtNadpis.Text;
        set => TxtNadpis.Text = value;
    }

    public void NastavitDatum(DateTime datum)
    {
        _datum = datum;
        ObnovitPolozky();
    }

    /// <summary>
    /// The tooltip text is kept only when it is not blank, so an empty argument leaves the previous
    /// or default text.
    /// </summary>
    public void NastavitVlozeni(Action<string> akceVlozit, string? popisekTlacitka = null)
    {
        _akceVlozit = akceVlozit;
        if (!string.IsNullOrWhiteSpace(popisekTlacitka))
            _popisekVlozit = popisekTlacitka;
        ObnovitPolozky();
    }

    /// <summary>
    /// Vloží vybraný symbol do pole na místo kurzoru, případně nahradí výběr.
    /// </summary>
    public static void VlozitDoTextBoxu(TextBox pole, string symbol)
    {
        // Replaces the selection, or inserts at the caret if nothing is selected. For example,
        // text "abc" with start 1 and length 1 and symbol "{X}" gives "a{X}c" with the caret at 4.
        int start = pole.SelectionStart;
        int delka = pole.SelectionLength;
        string text = pole.Text ?? string.Empty;
        // A start outside the text falls back to appending at the end.
        if (start < 0 || start > text.Length)
            start = text.Length;

        // The removal length is capped at the characters left after start.
        string novyText = text.Remove(start, Math.Min(delka, text.Length - start)).Insert(start, symbol);
        pole.Text = novyText;
        pole.Focus();
        pole.CaretIndex = start + symbol.Length;
    }

    private void ObnovitPolozky()
    {
        TxtNapoveda.Text = $"Použijte v poznámce, textu dokladu nebo popisech položek. Ukázky podle pracovního data {_datum:dd.MM.yyyy}:";
        var zobrazitVlozit = _akceVlozit != null ? Visibility.Visible : Visibility.Collapsed;

        var polozky = ZastupneSymbolySluzba.ZiskatPrehled(_datum)
            .Select(s => new PolozkaZobrazeni(
                s.Symbol,
                s.Ukazka,
                $"({s.Ukazka})",
                $"{s.Nazev} ({s.Ukazka}) – {s.Vysvetleni}",
                zobrazitVlozit,
                _popisekVlozit))
            .ToList();

        SeznamPlny.ItemsSource = polozky;
        SeznamKompaktni.ItemsSource = polozky;
    }

    private void BtnPrepnout_Changed(object sender, RoutedEventArgs e) => AktualizovatRozbaleni();

    private void AktualizovatRozbaleni()
    {
        // Returns early if the named elements are not set yet, for example if a toggle event fires
        // during InitializeComponent.
        if (ObsahPanelu == null || TxtSipka == null)
            return;

        var rozbaleny = BtnPrepnout.IsChecked == true;
        ObsahPanelu.Visibility = rozbaleny ? Visibility.Visible : Visibility.Collapsed;
        TxtSipka.Text = rozbaleny ? "▾" : "▸";
    }

    private async void BtnKopirovat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button tlacitko || tlacitko.Tag is not string symbol)
            return;

        // If the clipboard cannot be written, the click is ignored and no confirmation is shown.
        try
        {
            Clipboard.SetText(symbol);
        }
        catch
        {
            return;
        }

        // Krátká vizuální odezva „Zkopírováno“, pak se vrátí původní text.
        var puvodniObsah = tlacitko.Content;
        var puvodniBarva = tlacitko.Foreground;
        tlacitko.Content = "✓ Zkopírováno";
        tlacitko.Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87));
        await Task.Delay(1500);
        // If the content was changed during the delay, the restore is skipped. With a second click
        // during that time, the second call would save "✓ Zkopírováno" as its original, and this
        // check stops that text from being put back.
        if (Equals(tlacitko.Content, "✓ Zkopírováno"))
        {
            tlacitko.Content = puvodniObsah ?? "📋 Kopírovat";
            tlacitko.Foreground = puvodniBarva ?? Brushes.Black;
        }
    }

    private void BtnVlozit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button tlacitko && tlacitko.Tag is string symbol)
            _akceVlozit?.Invoke(symbol);
    }

    /// <summary>
    /// Jedna položka seznamu symbolů pro WPF.
    /// </summary>
    private sealed record PolozkaZobrazeni(
        string Symbol,
        string Ukazka,
        string UkazkaVZavorce,
        string PopisRadek,
        Visibility ZobrazitVlozit,
        string PopisekVlozit);
}
