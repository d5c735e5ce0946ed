/*
 * Exposes table display settings to XAML bindings through one shared instance. Every property is
 * computed from NastaveniProgramu on each read. When the settings raise ZobrazeniTabulekZmeneno,
 * the instance announces that all properties changed, so bound views refresh.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Účetní.Sluzby;

namespace Účetní.OvladaciPrvky;

/// <summary>
/// Společný zdroj grafických možností datových tabulek. Změna v Nastavení upozorní
/// jediný singletonový objekt, na který se vážou všechny otevřené pohledy.
/// </summary>
public sealed class NastaveniZobrazeniBinding : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private NastaveniZobrazeniBinding()
    {
        // The private constructor runs only for Aktualni, so there is a single subscription.
        NastaveniProgramu.ZobrazeniTabulekZmeneno += OnZobrazeniZmeneno;
    }

    /// <summary>Jednotný objekt pro bindingy všech seznamů v aplikaci.</summary>
    public static NastaveniZobrazeniBinding Aktualni { get; } = new();

    public string StylSipkySmeru => NastaveniProgramu.StylSipkySmeru;

    public bool ZobrazovatStavoveIkony => NastaveniProgramu.ZobrazovatStavoveIkony;

    /// <summary>
    /// Only the exact values DoluNahoru, DolevaDoprava and Text set these flags; any other value
    /// leaves all three false and keeps the icon visible.
    /// </summary>
    public bool JeSmerDoluNahoru => StylSipkySmeru == "DoluNahoru";

    public bool JeSmerDolevaDoprava => StylSipkySmeru == "DolevaDoprava";

    public bool JeSmerText => StylSipkySmeru == "Text";

    public bool JeStavText => !ZobrazovatStavoveIkony;

    public Visibility ViditelnostSmerIkona => JeSmerText ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ViditelnostSmerText => JeSmerText ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ViditelnostStavIkona => ZobrazovatStavoveIkony ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ViditelnostStavText => ZobrazovatStavoveIkony ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Sloupec ikony v režimu textu není zbytečně široký.
    /// </summary>
    public static void NastavitSirkuSloupce(DataGridColumn sloupec, double sirkaIkona, double sirkaText, bool jeIkona)
    {
        // A null column is ignored.
        if (sloupec is null) return;
        sloupec.Width = new DataGridLength(jeIkona ? sirkaIkona : sirkaText);
    }

    private void OnZobrazeniZmeneno()
    {
        var aplikace = Application.Current;
        // Settings may change off the UI thread; PropertyChanged is then raised asynchronously
        // through the dispatcher. Without an Application, it is raised directly.
        if (aplikace is not null && !aplikace.Dispatcher.CheckAccess())
        {
            aplikace.Dispatcher.BeginInvoke(new Action(OznamitVse));
            return;
        }
        OznamitVse();
    }

    /// <summary>
    /// An empty property name tells WPF that every property changed.
    /// </summary>
    private void OznamitVse() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
