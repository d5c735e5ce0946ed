/*
 * Edits one bank movement in a modal form. The constructor copies the given BankovniDoklad into
 * the controls, and BtnUlozit_Click validates the input, checks the fiscal year against the
 * database and writes the values back into that same object. When Id is 0, VybratFakturu lets the
 * user pick an invoice, reloads it and prefills the amount, counterparty and symbols;
 * VybranaFakturaId and JeVydanaFaktura hold that link. Editing the counterparty name, changing
 * direction or the cancel button all drop the link, and choosing from the address book is refused
 * while a link exists. An optional callback gets the filled movement, invoice id and kind, and
 * when it returns false the dialog stays open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

/// <summary>
/// Dialog pro ruční zadání bankovního pohybu.
/// U nového dokladu lze vybrat fakturu, kterou pohyb hradí; uložení nového dokladu
/// případně provede předaná akce.
/// </summary>
public partial class BankovniDokladEditOkno : Window
{
    /// <summary>
    /// Assigned only after a successful save, so callers read it only when ShowDialog returned
    /// true.
    /// </summary>
    public BankovniDoklad Vysledek { get; private set; } = null!;
    /// <summary>
    /// Non-null only while an invoice link is active; it is passed to the save callback.
    /// </summary>
    public int? VybranaFakturaId { get; private set; }
    /// <summary>
    /// Meaningful only together with VybranaFakturaId: true for an issued invoice (VydaneFaktury),
    /// false for a received one (PrijateFaktury).
    /// </summary>
    public bool JeVydanaFaktura { get; private set; }

    private readonly BankovniDoklad _doklad;
    /// <summary>
    /// Arguments are the movement, the linked invoice id and the issued-invoice flag; returning
    /// false keeps the dialog open.
    /// </summary>
    private readonly Func<BankovniDoklad, int?, bool, bool>? _ulozitNovy;
    /// <summary>
    /// Computed once; when true, saving ignores the date picker and keeps the movement's original
    /// date.
    /// </summary>
    private readonly bool _datumZamceno;
    /// <summary>
    /// Any edit of the counterparty name clears this link, so a contact id survives only if it is
    /// assigned after the name text.
    /// </summary>
    private int? _kontaktId;

    public BankovniDokladEditOkno(BankovniDoklad doklad, Func<BankovniDoklad, int?, bool, bool>? ulozitNovy = null)
    {
        InitializeComponent();
        _doklad = doklad;
        _ulozitNovy = ulozitNovy;

        TxtCisloDokladu.Text = doklad.CisloDokladu;
        DpDatumUhrady.SelectedDate = doklad.DatumUhrady;
        // Any value other than "Výdaj" selects Příjem.
        CmbSmer.SelectedIndex = doklad.Smer == "Výdaj" ? 1 : 0;
        // Shown with two decimals in the current culture, the same culture ZkusitNacistCastku
        // tries first when reading it back.
        TxtCastka.Text = doklad.Castka.ToString("N2", CultureInfo.CurrentCulture);
        TxtProtiucet.Text = doklad.Protiucet;
        TxtNazevProtiuctu.Text = doklad.NazevProtiuctu;
        TxtVariabilniSymbol.Text = doklad.VariabilniSymbol;
        TxtKonstantniSymbol.Text = doklad.KonstantniSymbol;
        TxtSpecifickySymbol.Text = doklad.SpecifickySymbol;
        TxtZprava.Text = doklad.ZpravaProPrijemce;
        // Assigned after the name text, because setting the name fires TextChanged, which clears
        // this field.
        _kontaktId = doklad.KontaktId;

        // U hotového pohybu je dokladové i bankovní datum závazné. Nelze je tiše přeřadit do jiného roku.
        _datumZamceno = doklad.Id > 0 && (doklad.JeOverenyImportem || !string.IsNullOrWhiteSpace(doklad.ImportovanyUcet) || doklad.ZustatekBankyPoPohybu.HasValue);
        if (_datumZamceno)
        {
            DpDatumUhrady.IsEnabled = false;
            DpDatumUhrady.ToolTip = "Datum pohybu je zamčeno – doklad byl ověřen synchronizací s bankovním výpisem.";
        }

        // Nový doklad je zcela ruční, proto nabídneme rozhodnutí, zda je bankovní doklad
        // samostatný, nebo je hrazením vybrané faktury.
        PanelVyberuFaktury.Visibility = doklad.Id == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TxtNazevProtiuctu_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This also fires for changes made by code, which is why the code that sets a name assigns
        // the contact id afterwards.
        _kontaktId = null;
        // A hand-edited counterparty no longer matches the invoice, so the invoice link is dropped
        // too.
        if (VybranaFakturaId != null)
            ZrusitVyberFaktury();
    }

    private void BtnVybratKontakt_Click(object sender, RoutedEventArgs e)
    {
        if (VybranaFakturaId != null)
        {
            MessageBox.Show(this,
                "Protistrana je určena vybranou fakturou. Chcete-li vybrat jiný kontakt, nejprve zrušte výběr faktury.",
                "Výběr protistrany", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var vybrany = VyhledavaniKontaktu.VybratKontakt(this, null);
        if (vybrany != null)
            PouzitKontakt(vybrany);
    }

    private void PouzitKontakt(Kontakt kontakt)
    {
        TxtNazevProtiuctu.Text = kontakt.Nazev;
        _kontaktId = kontakt.Id;
        // The account is filled only when the field is empty, so an account typed in by hand is
        // kept.
        if (string.IsNullOrWhiteSpace(TxtProtiucet.Text) && !string.IsNullOrWhiteSpace(kontakt.CisloUctu))
        {
            // Adresář ukládá samotné číslo účtu a samostatně i kód banky,
            // do pole protiúčtu se proto musí složit celý protiúčet.
            var ucet = kontakt.CisloUctu.Trim();
            // For example, account "123456789" with bank code "0100" gives "123456789/0100"; an
            // account that already contains '/' or has no bank code is used as it is.
            TxtProtiucet.Text = ucet.Contains('/') || string.IsNullOrWhiteSpace(kontakt.KodBanky)
                ? ucet
                : ucet + "/" + kontakt.KodBanky.Trim();
        }
    }

    /// <summary>
    /// This also fires when the constructor sets SelectedIndex, but no invoice is linked at that
    /// point, so nothing happens.
    /// </summary>
    private void CmbSmer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Změna směru může napříště změnit i typ předkontace (Přijem/Výdej).
        // Vybraná faktura a automaticky předvyplněná protistrana by pak nesouhlasily, proto
        // ponecháme v ruce editovatelný doklad a přestaneme jej vázat na dříve vybranou fakturu.
        if (VybranaFakturaId != null)
        {
            ZrusitVyberFaktury();
            MessageBox.Show(this,
                "Směr pohybu se změnil, proto byl výběr faktury zrušen. Předvyplněné údaje zůstaly ve formuláři; před uložením je zkontrolujte.",
                "Výběr faktury", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnZrusitVyber_Click(object sender, RoutedEventArgs e)
    {
        ZrusitVyberFaktury();
    }

    private void ZrusitVyberFaktury()
    {
        VybranaFakturaId = null;
        TxtVybranaFaktura.Text = "Bez vybrané faktury – údaje ve formuláři zůstávají zachovány.";
        BtnZrusitVyber.IsEnabled = false;
    }

    private void BtnVybratFakturu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            VybratFakturu();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Fakturu se nepodařilo vybrat:\n" + ex.Message,
                "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void VybratFakturu()
    {
        // The direction is the ComboBoxItem text, "Příjem" or "Výdaj".
        if (CmbSmer.SelectedItem is not ComboBoxItem { Content: string smerText })
        {
            Chyba("Vyberte směr bankovního pohybu.", CmbSmer);
            return;
        }

        // The result is ignored: text that cannot be read leaves the amount at 0, and the proposal
        // is still built.
        ZkusitNacistCastku(TxtCastka.Text, out var castkaPohybu);

        // This is built from the current form contents and passed only to the selection window;
        // nothing is saved here.
        var navrh = new BankovniDoklad
        {
            CisloDokladu = TxtCisloDokladu.Text,
            DatumUhrady = DpDatumUhrady.SelectedDate ?? _doklad.DatumUhrady,
            Smer = smerText,
            Castka = castkaPohybu,
            VariabilniSymbol = PrazdneNaNull(TxtVariabilniSymbol.Text),
            NazevProtiuctu = PrazdneNaNull(TxtNazevProtiuctu.Text),
            Protiucet = PrazdneNaNull(TxtProtiucet.Text),
            ZpravaProPrijemce = PrazdneNaNull(TxtZprava.Text),
        };

        var okno = new RucniVyberFakturyOkno(navrh, true)
        {
            Owner = this
        };
        // If the window is cancelled or no id comes back, the form is left unchanged.
        if (okno.ShowDialog() != true || okno.VybranaFakturaId is not int fakturaId)
            return;

        // The invoice is loaded again by id in a new context, so the values come from the database
        // at this moment.
        using var db = new UcetniDatabaze();
        string predmet;
        string? nazev;
        string? variabilni;
        string? konstantni;
        string? specificky;
        int? predkontaceId;
        int? kontaktId;
        decimal zbyva;

        if (okno.JeVydanaFaktura)
        {
            var faktura = db.VydaneFaktury.Find(fakturaId);
            // Template invoices (JeVzor) are treated as missing.
            if (faktura == null || faktura.JeVzor)
            {
                Chyba("Vybraná faktura již neexistuje.", CmbSmer);
                return;
            }
            predmet = faktura.CisloDokladu;
            nazev = faktura.OdberatelNazev;
            variabilni = faktura.VariabilniSymbol;
            konstantni = faktura.KonstantniSymbol;
            specificky = faktura.SpecifickySymbol;
            predkontaceId = faktura.PredkontaceId;
            kontaktId = faktura.KontaktId;
            zbyva = faktura.ZbyvaUhradit;
        }
        else
        {
            var faktura = db.PrijateFaktury.Find(fakturaId);
            if (faktura == null)
            {
                Chyba("Vybraná faktura již neexistuje.", CmbSmer);
                return;
            }
            predmet = faktura.CisloDokladu;
            nazev = faktura.DodavatelNazev;
            variabilni = faktura.VariabilniSymbol;
            konstantni = faktura.KonstantniSymbol;
            // No specific symbol is taken from a received invoice, so that field is emptied.
            specificky = null;
            predkontaceId = faktura.PredkontaceId;
            kontaktId = faktura.KontaktId;
            zbyva = faktura.ZbyvaUhradit;
        }

        // Částka pohybu není nutně celým zbývajícím dluhem – může jít o částečnou úhradu.
        // Proto přenášíme kontakt a symboly, zbývající částku předvyplníme a ponecháme ji
        // uživateli editovatelnou.
        var predkontace = predkontaceId.HasValue ? db.Predkontace.Find(predkontaceId.Value) : null;
        // An issued invoice is paid by an incoming movement and a received one by an outgoing
        // movement; the posting rule's TypPohybu must match.
        var typPohybu = okno.JeVydanaFaktura ? "Prijem" : "Vydej";
        if (predkontace == null || predkontace.TypPohybu != typPohybu || zbyva <= 0)
        {
            // If the posting rule exists and matches, the only remaining reason for failure is
            // zbyva <= 0.
            var reason = predkontace != null && predkontace.TypPohybu == typPohybu
                ? "Faktura již nemá zbývající částku k úhradě."
                : "Faktura nemá platnou předkontaci odpovídající směru pohybu. Nejprve ji upravte.";
            Chyba(reason, CmbSmer);
            return;
        }

        // Dialog pro ruční vazbu je po potvrzení zavřený. Zvolené údaje promítneme do otevřeného
        // formuláře; poté si je uživatel může upravit ještě před uložením.
        VybranaFakturaId = null;
        JeVydanaFaktura = okno.JeVydanaFaktura;
        TxtCastka.Text = zbyva.ToString("N2", CultureInfo.CurrentCulture);
        TxtNazevProtiuctu.Text = nazev;
        _kontaktId = kontaktId;
        // Set after the name text so that its TextChanged does not cancel the link; the fields
        // after it do not touch the link.
        VybranaFakturaId = fakturaId;
        TxtVariabilniSymbol.Text = variabilni;
        TxtKonstantniSymbol.Text = konstantni ?? "";
        TxtSpecifickySymbol.Text = specificky ?? "";
        var kontakt = kontaktId.HasValue ? db.Adresar.Find(kontaktId.Value) : null;
        var ucet = PrazdneNaNull(kontakt?.CisloUctu ?? "");
        var kodBanky = PrazdneNaNull(kontakt?.KodBanky ?? "");
        // Unlike PouzitKontakt, this always overwrites the field; with no contact or no account
        // number it becomes empty.
        TxtProtiucet.Text = ucet == null
            ? ""
            : kodBanky == null || ucet.Contains('/') ? ucet : ucet + "/" + kodBanky;
        TxtVybranaFaktura.Text =
            $"{(JeVydanaFaktura ? "Vydaná" : "Přijatá")} faktura {predmet} – zbývá {zbyva:N2} Kč; předkontace {predkontace.Zkratka}. Částku lze upravit pro částečnou úhradu."
            + (ucet == null ? "" : " Protiúčet je převzat z aktuálního adresáře; ověřte jej.");
        BtnZrusitVyber.IsEnabled = true;
    }

    private void BtnUlozit_Click(object sender, RoutedEventArgs e)
    {
        // A date is required even when it is locked, although a locked date is then replaced.
        if (DpDatumUhrady.SelectedDate is not { } datum)
        {
            Chyba("Vyberte datum bankovního pohybu.", DpDatumUhrady);
            return;
        }

        if (_datumZamceno)
            datum = _doklad.DatumUhrady;

        // ZkusitNacistCastku tries the current culture first and then the invariant culture. The
        // amount is rounded with decimal.Round's default to-even rule before the check, so 0.004
        // and 0.005 both become 0.00 and are rejected, while 0.006 becomes 0.01.
        if (!ZkusitNacistCastku(TxtCastka.Text, out var castka) || decimal.Round(castka, 2) <= 0m)
        {
            Chyba("Zadejte platnou částku alespoň 0,01 Kč.", TxtCastka);
            return;
        }

        if (CmbSmer.SelectedItem is not ComboBoxItem { Content: string smer })
        {
            Chyba("Vyberte směr bankovního pohybu.", CmbSmer);
            return;
        }

        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            // Guards against a contact that was deleted after it was chosen.
            if (_kontaktId is { } kontaktId && !db.Adresar.Any(k => k.Id == kontaktId))
            {
                Chyba("Vybraný kontakt již v adresáři neexistuje. Vyberte jiný nebo upravte název protistrany.", TxtNazevProtiuctu);
                return;
            }
            // && binds tighter than ||, so saving is refused when an existing movement's stored
            // year is locked or when the target year is locked.
            if (_doklad.Id != 0 && AgendaSluzba.JeRokUzamceny(db, _doklad.UcetniRok) ||
                AgendaSluzba.JeRokUzamceny(db, datum.Year))
            {
                MessageBox.Show("Bankovní doklad z uzamčeného účetního roku nelze vytvořit ani upravit.", "Účetní rok je uzamčen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The target year must already have an agenda set up.
            if (AgendaSluzba.NacistAgenduProRok(db, datum.Year) == null)
            {
                MessageBox.Show($"Účetní rok {datum.Year} ještě není založen.", "Účetní rok není založen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // This compares against the values before they are overwritten. Changing the date,
        // direction or rounded amount removes the imported bank data, so the date is no longer
        // locked the next time the movement is opened.
        if (_doklad.DatumUhrady.Date != datum.Date || _doklad.Smer != smer || _doklad.Castka != decimal.Round(castka, 2))
        {
            _doklad.ZustatekBankyPoPohybu = null;
            _doklad.ImportovanyUcet = null;
        }
        // Values are written into the object that was passed in before the callback runs; if the
        // callback returns false, that object already holds these values.
        _doklad.DatumUhrady = datum.Date;
        _doklad.UcetniRok = datum.Year;
        _doklad.Smer = smer;
        _doklad.Castka = decimal.Round(castka, 2);
        _doklad.Protiucet = PrazdneNaNull(TxtProtiucet.Text);
        _doklad.NazevProtiuctu = PrazdneNaNull(TxtNazevProtiuctu.Text);
        _doklad.KontaktId = _kontaktId;
        _doklad.VariabilniSymbol = PrazdneNaNull(TxtVariabilniSymbol.Text);
        _doklad.KonstantniSymbol = PrazdneNaNull(TxtKonstantniSymbol.Text);
        _doklad.SpecifickySymbol = PrazdneNaNull(TxtSpecifickySymbol.Text);
        _doklad.ZpravaProPrijemce = PrazdneNaNull(TxtZprava.Text);

        // With no callback, saving simply closes the dialog and returns the movement.
        if (_ulozitNovy != null && !_ulozitNovy(_doklad, VybranaFakturaId, JeVydanaFaktura))
            return;

        Vysledek = _doklad;
        DialogResult = true;
    }

    /// <summary>
    /// Přijme běžné i lokalizované zápisy, které mohou pocházet z uživatelského nebo bankovního
    /// importu.
    /// </summary>
    private static bool ZkusitNacistCastku(string? text, out decimal castka)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out castka)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out castka);

    /// <summary>
    /// Whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? PrazdneNaNull(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// The message box has no owner window; focus then moves to the control that needs fixing.
    /// </summary>
    private static void Chyba(string zprava, Control ovladac)
    {
        MessageBox.Show(zprava, "Neplatné údaje", MessageBoxButton.OK, MessageBoxImage.Warning);
        ovladac.Focus();
    }
}
