/*
 * Loads the reminders and unpaid invoices that are due on the program's working date into a grid.
 * It shows the selected item's detail and relabels the action buttons to suit the kind of item.
 * Each action (apply, mark done, postpone) opens its own short-lived database context, calls the
 * reminders service and then rebuilds the list through NacistSplatne, so the grid shows the new
 * state. Invoice items go to the e-mail or received-invoice windows. Rule-based reminders dispatch
 * on the rule's action-type string and are marked done only when the user confirms. Failures go
 * first to the license-denied dialog handler, and otherwise to an error message box.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;
using WpfMessageBox = System.Windows.MessageBox;

namespace Účetní.Okna;

public partial class DnesniPripominkyOkno : Window
{
    /// <summary>
    /// Its negation is passed as the third argument of NacistVsechnySplatne, so opening
    /// automatically and opening by hand can ask the service for different lists.
    /// </summary>
    private readonly bool _automatickeOtevreni;
    /// <summary>
    /// Replaced as a whole on every reload and never edited in place. Its Count drives the header
    /// count and picks which empty-list text is shown.
    /// </summary>
    private List<SplatnyRadek> _radky = new();

    public DnesniPripominkyOkno(bool automatickeOtevreni = false)
    {
        InitializeComponent();
        _automatickeOtevreni = automatickeOtevreni;
        // Runs after InitializeComponent because loading writes to the named grid and text blocks.
        NacistSplatne();
    }

    private void NacistSplatne()
    {
        var datum = NastaveniProgramu.PracovniDatum;
        using var db = new UcetniDatabaze();
        db.Inicializovat(false);
        var polozky = PripominkySluzba.NacistVsechnySplatne(db, datum, !_automatickeOtevreni);
        // Each item is wrapped so the grid columns can bind to plain text properties instead of
        // the service type.
        _radky = polozky.Select(p => new SplatnyRadek { Polozka = p }).ToList();
        TabulkaSplatnych.ItemsSource = _radky;
        TxtNadpis.Text = $"🔔 Splatné připomínky k {datum:dd.MM.yyyy} ({_radky.Count})";
        // Selecting the first row raises SelectionChanged, which fills the detail text. An empty
        // list raises no such event, so the detail text is set here directly.
        if (_radky.Count > 0)
            TabulkaSplatnych.SelectedIndex = 0;
        else
            TxtDetail.Text = "K tomuto datu nejsou žádné splatné připomínky ani neuhrazené faktury k upozornění. Vše je vyřízeno.";
        // Also called directly so that an empty list leaves every action button disabled.
        AktualizovatTlacitka();
    }

    private SplatnaPolozkaPripominkovace? Vybrana()
        => (TabulkaSplatnych.SelectedItem as SplatnyRadek)?.Polozka;

    private void AktualizovatTlacitka()
    {
        var p = Vybrana();
        bool ano = p != null;
        BtnAplikovat.IsEnabled = ano;
        BtnSplneno.IsEnabled = ano;
        BtnOdlozit1.IsEnabled = ano;
        BtnOdlozit3.IsEnabled = ano;
        BtnOdlozitStart.IsEnabled = ano;
        // Invoice items reuse the two main buttons: Apply sends an e-mail, with wording that
        // depends on whether the invoice is overdue. Mark-done becomes "remind after interval",
        // which matches BtnSplneno_Click postponing non-reminder items rather than completing
        // them.
        if (p?.Druh is DruhPolozkyPripominkovace.VydanaFakturaPoSplatnosti or DruhPolozkyPripominkovace.VydanaFakturaPredSplatnosti)
        {
            BtnAplikovat.Content = p.Druh == DruhPolozkyPripominkovace.VydanaFakturaPoSplatnosti ? "📧 Odeslat upomínku" : "📧 Připomenout e-mailem";
            BtnSplneno.Content = "✔ Připomenout až za interval";
        }
        else if (p?.Druh is DruhPolozkyPripominkovace.PrijataFakturaPoSplatnosti or DruhPolozkyPripominkovace.PrijataFakturaPredSplatnosti)
        {
            BtnAplikovat.Content = "📥 Otevřít přijaté faktury";
            BtnSplneno.Content = "✔ Připomenout až za interval";
        }
        else
        {
            BtnAplikovat.Content = "▶ Aplikovat";
            BtnSplneno.Content = "✔ Označit jako splněné";
        }
    }

    private void TabulkaSplatnych_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var p = Vybrana();
        // With no selection, the text depends on whether the list is empty. Otherwise it is the
        // item's own DetailText.
        TxtDetail.Text = p == null ? _radky.Count == 0 ? "K tomuto datu nejsou žádné splatné připomínky." : "Vyberte položku v seznamu." : p.DetailText;
        AktualizovatTlacitka();
    }

    private void TabulkaSplatnych_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click acts like the Apply button, but only while a row is selected.
        if (Vybrana() != null) BtnAplikovat_Click(sender, e);
    }

    private void BtnAplikovat_Click(object sender, RoutedEventArgs e)
    {
        var polozka = Vybrana();
        if (polozka == null) return;
        var datum = NastaveniProgramu.PracovniDatum;
        try
        {
            bool potvrzeno = false;
            // Invoice items are handled before the rule switch. They return after only a reload
            // and are never marked done here. The last argument is true only for the before-due
            // case.
            if (polozka is { Druh: DruhPolozkyPripominkovace.VydanaFakturaPoSplatnosti or DruhPolozkyPripominkovace.VydanaFakturaPredSplatnosti })
            {
                using var db = new UcetniDatabaze();
                db.Inicializovat(false);
                new UpominkaEmailOkno(EmailOdeslaniSluzba.PripravitUpominku(
                    db, polozka.ZdrojId, datum, polozka.Druh == DruhPolozkyPripominkovace.VydanaFakturaPredSplatnosti))
                { Owner = this }.ShowDialog();
                NacistSplatne();
                return;
            }
            if (polozka is { Druh: DruhPolozkyPripominkovace.PrijataFakturaPoSplatnosti or DruhPolozkyPripominkovace.PrijataFakturaPredSplatnosti })
            {
                new PrijateFakturyOkno { Owner = this }.ShowDialog();
                NacistSplatne();
                return;
            }
            // Pravidlo is read only for rule-based reminders, because both invoice kinds have
            // already returned.
            var p = polozka.Pravidlo;
            switch (p.TypAkce)
            {
                case "VydanaFakturaZeVzoru":
                    using (var db = new UcetniDatabaze())
                    {
                        // The permission check runs before the template is loaded. A refusal
                        // throws into the catch below, where the license dialog can handle it.
                        PripominkySluzba.OveritOpravneniVystaveniZeVzoru(db);
                        // A null VzorId and a deleted template both end in the same exception, so
                        // the user is sent to the reminder's settings in either case.
                        var vzor = (p.VzorId == null ? null : db.VzoryFaktur.AsNoTracking().SingleOrDefault(v => v.Id == p.VzorId.Value))
                            ?? throw new InvalidOperationException("Přiřazený vzor vydané faktury již neexistuje. Zkontrolujte nastavení připomínky.");
                        var okno = FakturaEditOkno.VytvoritZVoru(PripominkySluzba.PripravitVydanouFakturuZeVzoru(vzor, datum));
                        okno.Owner = this;
                        // Only an explicit true dialog result counts. Closing the editor without
                        // saving leaves the reminder due.
                        potvrzeno = okno.ShowDialog() == true;
                    }
                    break;
                case "PrijataFakturaZeVzoru":
                    using (var db = new UcetniDatabaze())
                    {
                        PripominkySluzba.OveritOpravneniVystaveniZeVzoru(db);
                        var vzor = (p.VzorId == null ? null : db.VzoryPrijateFaktury.AsNoTracking().SingleOrDefault(v => v.Id == p.VzorId.Value))
                            ?? throw new InvalidOperationException("Přiřazený vzor přijaté faktury již neexistuje. Zkontrolujte nastavení připomínky.");
                        var okno = new PrijataFakturaEditOkno(PripominkySluzba.PripravitPrijatouFakturuZeVzoru(vzor, datum), null, false, true, false, null) { Owner = this };
                        potvrzeno = okno.ShowDialog() == true;
                    }
                    break;
                case "PokladniDoklad":
                    new PokladniDokladyOkno { Owner = this }.ShowDialog();
                    // The document windows report no result, so the user is asked afterwards
                    // whether to mark the reminder done.
                    potvrzeno = PotvrditSplneniPoOtevreni(p);
                    break;
                case "BankovniDoklad":
                    new BankovniDokladyOkno { Owner = this }.ShowDialog();
                    potvrzeno = PotvrditSplneniPoOtevreni(p);
                    break;
                case "PrijataObjednavka":
                    new PrijateObjednavkyOkno { Owner = this }.ShowDialog();
                    potvrzeno = PotvrditSplneniPoOtevreni(p);
                    break;
                case "VydanaObjednavka":
                    new VydaneObjednavkyOkno { Owner = this }.ShowDialog();
                    potvrzeno = PotvrditSplneniPoOtevreni(p);
                    break;
                case "ServisniZakazka":
                    using (var db = new UcetniDatabaze())
                    {
                        var licence = new SpravaLicenceSluzba(db);
                        // Trial mode or a license with the Servis module is required. Otherwise
                        // the exception reaches the catch like any other failure.
                        if (!licence.JeZkusebniRezim && !licence.MaModul(ModulyLicence.Servis))
                            throw new InvalidOperationException("Modul Servis a posudky není aktivní v licenci.");
                        var okno = new ServisniZakazkaEditOkno(null) { Owner = this };
                        okno.ShowDialog();
                        // Completion comes from ZmenyUlozeny, not from the dialog result.
                        potvrzeno = okno.ZmenyUlozeny;
                    }
                    break;
                default:
                    // Action types not listed above fall through to here. The description is shown
                    // with placeholders filled for the working date, or the name is shown when the
                    // description is blank. Yes marks the reminder done.
                    string text = string.IsNullOrWhiteSpace(p.Popis) ? PripominkySluzba.DosaditZastupneSymboly(p.Nazev, datum)
                        : PripominkySluzba.DosaditZastupneSymboly(p.Popis, datum);
                    potvrzeno = WpfMessageBox.Show(this, text + "\n\nOznačit tuto připomínku jako splněnou?", "Připomínka",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                    break;
            }
            // The list is reloaded only on confirmation. A cancelled action leaves the grid and
            // selection unchanged.
            if (potvrzeno)
            {
                using var db = new UcetniDatabaze();
                // Completion is keyed by the rule's Id and dated with the working date.
                PripominkySluzba.OznacitJakoSplnene(db, p.Id, datum);
                NacistSplatne();
            }
        }
        catch (Exception ex)
        {
            // Zpracovat returns true when it has dealt with the exception itself, and then the
            // generic error box is skipped.
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                return;
            WpfMessageBox.Show(this, "Akci se nepodařilo provést:\n" + ex.Message, "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool PotvrditSplneniPoOtevreni(Pripominka p)
        => WpfMessageBox.Show(this, "Označit připomínku „" + p.Nazev + "“ jako splněnou a posunout na další období?",
               "Připomínkovač", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void BtnSplneno_Click(object sender, RoutedEventArgs e)
    {
        var polozka = Vybrana();
        if (polozka == null) return;
        try
        {
            using var db = new UcetniDatabaze();
            // Plain reminders are completed. Every other kind is postponed through OdlozitFakturu
            // with no day count and no next-start flag. The second argument is true for issued
            // invoices and false for received ones.
            if (polozka.Druh == DruhPolozkyPripominkovace.Pravidlo)
                PripominkySluzba.OznacitJakoSplnene(db, polozka.ZdrojId, NastaveniProgramu.PracovniDatum);
            else
                PripominkySluzba.OdlozitFakturu(db,
                    polozka.Druh is DruhPolozkyPripominkovace.VydanaFakturaPoSplatnosti or DruhPolozkyPripominkovace.VydanaFakturaPredSplatnosti,
                    polozka.ZdrojId, null, false, NastaveniProgramu.PracovniDatum);
            NacistSplatne();
        }
        catch (Exception ex)
        {
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                return;
            WpfMessageBox.Show(this, ex.Message, "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Calls come from three buttons: 1 or 3 days with naPristiSpusteni false, or null days with
    /// naPristiSpusteni true for the next start. Items are split by kind in the same way as in
    /// BtnSplneno_Click.
    /// </summary>
    private void OdlozitVybranou(int? dny, bool naPristiSpusteni)
    {
        var polozka = Vybrana();
        if (polozka == null) return;
        try
        {
            using var db = new UcetniDatabaze();
            if (polozka.Druh == DruhPolozkyPripominkovace.Pravidlo)
                PripominkySluzba.Odlozit(db, polozka.ZdrojId, dny, naPristiSpusteni, NastaveniProgramu.PracovniDatum);
            else
                PripominkySluzba.OdlozitFakturu(db,
                    polozka.Druh is DruhPolozkyPripominkovace.VydanaFakturaPoSplatnosti or DruhPolozkyPripominkovace.VydanaFakturaPredSplatnosti,
                    polozka.ZdrojId, dny, naPristiSpusteni, NastaveniProgramu.PracovniDatum);
            NacistSplatne();
        }
        catch (Exception ex)
        {
            if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                return;
            WpfMessageBox.Show(this, ex.Message, "Připomínkovač", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnOdlozit1_Click(object sender, RoutedEventArgs e) => OdlozitVybranou(1, false);
    private void BtnOdlozit3_Click(object sender, RoutedEventArgs e) => OdlozitVybranou(3, false);
    private void BtnOdlozitStart_Click(object sender, RoutedEventArgs e) => OdlozitVybranou(null, true);

    private void BtnSpravovat_Click(object sender, RoutedEventArgs e)
    {
        new PripominkyOkno { Owner = this }.ShowDialog();
        // Reloads because reminder rules may have been added, changed or removed in the management
        // window.
        NacistSplatne();
    }

    /// <summary>
    /// Row adapter for the grid: each property the XAML columns bind to reads through to the
    /// wrapped item. The due date is formatted as a two-digit day, two-digit month and four-digit
    /// year.
    /// </summary>
    private sealed class SplatnyRadek
    {
        public required SplatnaPolozkaPripominkovace Polozka { get; init; }
        public string TerminText => Polozka.Termin.ToString("dd.MM.yyyy");
        public string Nazev => Polozka.Nazev;
        public string AkceText => Polozka.AkceText;
        public string OpakovaniText => Polozka.OpakovaniText;
    }
}
