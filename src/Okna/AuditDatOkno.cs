/*
 * Runs a data audit of the current database on a worker thread while the owning window is disabled
 * and shows a wait cursor, then opens a modal window with the returned report. SpustitAsync is the
 * entry point; the private constructor builds the layout in code and fills it through
 * ZobrazitVysledek, which the index rebuild calls again with its own result. The database path
 * taken at start is kept so a rebuild works on the same file that was audited. While a rebuild
 * runs, _probihaOprava and the disabled buttons keep the window from being closed or the rebuild
 * from starting twice.
 */
using System.Windows;
using System.Windows.Controls;
using Účetní.Sluzby;

namespace Účetní.Okna;

internal sealed class AuditDatOkno : Window
{
    /// <summary>
    /// Captured once by SpustitAsync; the rebuild uses this value instead of reading the setting
    /// again.
    /// </summary>
    private readonly string _cesta;
    private readonly TextBox _report;
    private readonly TextBlock _stav;
    private readonly Button _opravit;
    private readonly Button _kopirovat;
    private readonly Button _zavrit;
    /// <summary>
    /// True only from the user's confirmation until the rebuild finishes; OnClosing reads it to
    /// refuse closing.
    /// </summary>
    private bool _probihaOprava;

    private AuditDatOkno(string cesta, VysledekAuditu vysledek)
    {
        _cesta = cesta;
        Title = "Výsledek auditu dat";
        Width = 900;
        Height = 650;
        MinWidth = 500;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Status goes on top and buttons at the bottom; the report is added last, so it fills the
        // remaining space.
        var content = new DockPanel { Margin = new Thickness(12) };
        _stav = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        };
        DockPanel.SetDock(_stav, Dock.Top);
        content.Children.Add(_stav);

        var tlacitka = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        _opravit = new Button
        {
            Content = "Opravit indexy…",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        _opravit.Click += Opravit_Click;
        _kopirovat = new Button
        {
            Content = "Kopírovat report",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        _kopirovat.Click += Kopirovat_Click;
        // IsCancel lets Esc close the dialog without a Click handler; OnClosing still vetoes this
        // during a rebuild.
        _zavrit = new Button
        {
            Content = "Zavřít",
            Padding = new Thickness(12, 6, 12, 6),
            IsCancel = true,
        };
        tlacitka.Children.Add(_opravit);
        tlacitka.Children.Add(_kopirovat);
        tlacitka.Children.Add(_zavrit);
        DockPanel.SetDock(tlacitka, Dock.Bottom);
        content.Children.Add(tlacitka);

        _report = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(12),
            AcceptsReturn = true,
        };
        content.Children.Add(_report);
        Content = content;
        // Called last because it sets the visibility of _opravit, which must already exist.
        ZobrazitVysledek(vysledek);
    }

    public static async Task SpustitAsync(Window vlastnik)
    {
        var cesta = NastaveniProgramu.AktualniCestaKDatabazi;
        // The owner's previous state is saved so finally restores it instead of forcing it
        // enabled.
        var puvodniEnabled = vlastnik.IsEnabled;
        var puvodniCursor = vlastnik.Cursor;
        VysledekAuditu? vysledek = null;
        Exception? chyba = null;
        try
        {
            vlastnik.IsEnabled = false;
            vlastnik.Cursor = System.Windows.Input.Cursors.Wait;
            // Exceptions are only stored here so that finally re-enables the owner before any
            // message box or report window appears.
            vysledek = await Task.Run(() => AuditDatSluzba.ProvestDetail(cesta));
        }
        catch (Exception ex)
        {
            chyba = ex;
        }
        finally
        {
            vlastnik.IsEnabled = puvodniEnabled;
            vlastnik.Cursor = puvodniCursor;
        }

        if (chyba != null)
        {
            MessageBox.Show(vlastnik, "Audit nebylo možné dokončit:\n" + chyba.Message, "Chyba auditu",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else if (vysledek != null)
        {
            // Shown only when there was no error and the result is not null; otherwise nothing
            // opens.
            new AuditDatOkno(cesta, vysledek) { Owner = vlastnik }.ShowDialog();
        }
    }

    private void ZobrazitVysledek(VysledekAuditu vysledek)
    {
        _report.Text = vysledek.Report;
        _stav.Text = vysledek.BezNalezu
            ? "V kontrolovaném rozsahu nebyly zjištěny problémy. Audit nezaručuje úplnou správnost dat."
            : "Audit zjistil nesrovnalosti nebo nebyl zcela dokončen. Projděte report.";
        _stav.Foreground = vysledek.BezNalezu ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkOrange;
        // After a rebuild, the new result decides again whether the button is offered.
        _opravit.Visibility = vysledek.LzeReindexovat ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Kopirovat_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting the clipboard can throw, for example when another program holds it open.
            Clipboard.SetText(_report.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Report se nepodařilo zkopírovat do schránky:\n" + ex.Message,
                "Kopírování reportu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Opravit_Click(object sender, RoutedEventArgs e)
    {
        var odpoved = MessageBox.Show(this,
            "Oprava znovu vytvoří indexy a změní databázi. Před opravou služba vytvoří pojistnou zálohu; doporučujeme mít také vlastní aktuální zálohu. Chcete pokračovat?",
            "Oprava indexů", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // The default answer is No, so pressing Enter does not start the change.
        if (odpoved != MessageBoxResult.Yes)
            return;

        _probihaOprava = true;
        // Close is disabled too, so together with OnClosing the window stays open until the
        // rebuild ends.
        _opravit.IsEnabled = _kopirovat.IsEnabled = _zavrit.IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var vysledek = await Task.Run(() => AuditDatSluzba.OpravitIndexy(_cesta));
            ZobrazitVysledek(vysledek);
        }
        catch (Exception ex)
        {
            _stav.Text = "Opravu se nepodařilo dokončit. Původní report již nemusí odpovídat stavu databáze; spusťte audit znovu.";
            _stav.Foreground = System.Windows.Media.Brushes.DarkOrange;
            // The old report may be stale after a failed rebuild, so the button is hidden and the
            // user has to run the audit again.
            _opravit.Visibility = Visibility.Collapsed;
            MessageBox.Show(this, "Opravu indexů nebylo možné dokončit:\n" + ex.Message,
                "Chyba opravy", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Cursor = null;
            _opravit.IsEnabled = _kopirovat.IsEnabled = _zavrit.IsEnabled = true;
            _probihaOprava = false;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancels every close request, including the title-bar button, while a rebuild is running.
        if (_probihaOprava)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
