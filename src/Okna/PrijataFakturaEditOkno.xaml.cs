/*
 * Lets a user create or edit a received invoice, or an invoice template, in one window whose
 * behaviour depends on _rezimVzor. The constructor reloads the edited record from the database,
 * builds _faktura, copies it into the controls through NaplnitFormular and wires the event
 * handlers; the items live in the observable _polozky, and PrepoctitSouhrn recomputes them.
 * Loading a PDF checks the file, reads its text and payment QR code, then PredvyplnitZOcrAsync
 * fills the form, looks up the supplier through DoplnitDodavateleAsync and applies a learned rule
 * through AplikovatNaucenePravidlo; BtnNaucit_Click stores such a rule from the current form.
 * Saving runs NacistZFormulare for validation and copying, then BtnUlozit_Click checks years,
 * pre-accounting and duplicates, runs PripravitKontakt and writes inside one transaction before
 * matching existing payments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.OvladaciPrvky;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    public partial class PrijataFakturaEditOkno : Window
    {
        
        /// <summary>
        /// Raw text from the last PDF read, set in BtnPripojitPdf_Click before any masking, and
        /// passed to NaucitPravidlo so a learned rule sees the same text that
        /// AplikovatNaucenePravidlo later searches; it stays null until a PDF has been read.
        /// </summary>
        private string? _posledniRozpoznanyTextOcr;
        /// <summary>
        /// Size limit in bytes for a loaded PDF: 25 × 1024 × 1024 = 26214400, which matches the 25
        /// MB stated in the error shown by BtnPripojitPdf_Click.
        /// </summary>
        private const int MaxVelikostPrilohy = 26214400;

        /// <summary>
        /// Recomputed from the constructor, from the supplier text and combo handlers, and after
        /// PDF prefilling, so the learn button follows whatever supplier identification the form
        /// currently holds.
        /// </summary>
        private void AktualizovatDostupnostTlacitkaNaucit()
        {
            // Returns early when the button field is not yet assigned, so a call during window
            // construction cannot fail.
            if (BtnNaucit is null) return;

            // Any one source is enough: a selected address-book contact, a typed ICO or a typed
            // supplier name.
            bool mazeIdentifikaciDodavatele =
                CmbDodavatele.SelectedItem is Kontakt ||
                !string.IsNullOrWhiteSpace(TxtDodavatelIco.Text) ||
                !string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text);

            // Templates never learn rules, so the button stays disabled in template mode even when
            // a supplier is filled in.
            BtnNaucit.IsEnabled = !_rezimVzor && mazeIdentifikaciDodavatele;
        }

        /// <summary>
        /// Collects the current form state and hands it to
        /// UceniRozpoznaniFakturSluzba.NaucitPravidlo, which returns the stored rule; the summary
        /// shown to the user is built from that returned rule, so it lists what the service
        /// actually kept rather than what was sent.
        /// </summary>
        private void BtnNaucit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Kontakt? dodavatel = CmbDodavatele.SelectedItem as Kontakt;
                string ico = TxtDodavatelIco.Text.Trim();
                string nazev = TxtDodavatelNazev.Text.Trim();

                // Repeats the enable condition of the button, because the handler can be reached
                // while the supplier fields are empty, and the service needs at least one way to
                // identify the supplier.
                if (dodavatel is null && string.IsNullOrWhiteSpace(ico) && string.IsNullOrWhiteSpace(nazev))
                {
                    MessageBox.Show(this,
                        "Nejprve vyberte dodavatele nebo vyplňte jeho IČO / název.",
                        "Naučit rozpoznávání",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // SelectedValue is the pre-accounting Id, because the combo uses SelectedValuePath
                // Id; with no selection the rule gets null.
                int? predkontaceId = CmbPredkontace.SelectedValue is int vybranaPredkontace
                    ? vybranaPredkontace
                    : null;
                // The payment form is the displayed text of the chosen ComboBoxItem, or null when
                // nothing is selected.
                string? formaUhrady = (CmbFormaUhrady.SelectedItem as ComboBoxItem)?.Content?.ToString();
                // Totals are sums over all items, for example 100 and 50 give 150; with no items
                // they stay null, so the rule gets no amount instead of a zero.
                decimal? celkemBezDph = _polozky.Count > 0
                    ? _polozky.Sum(p => p.CelkemBezDph)
                    : null;
                decimal? celkemSDph = _polozky.Count > 0
                    ? _polozky.Sum(p => p.CelkemSDph)
                    : null;

                // A separate context is created for this one call and initialised before use, and
                // it is disposed when the method ends.
                using var db = new UcetniDatabaze();
                db.Inicializovat();

                // Typed values take priority over the selected contact: an empty ICO box falls
                // back to the contact's Ico, and an empty name box falls back to its Nazev. With
                // neither text nor a contact, the service receives null for that part.
                PravidloRozpoznaniDodavatele pravidlo = Účetní.Sluzby.UceniRozpoznaniFakturSluzba.NaucitPravidlo(
                    db,
                    dodavatel?.Id,
                    string.IsNullOrWhiteSpace(ico) ? dodavatel?.Ico : ico,
                    string.IsNullOrWhiteSpace(nazev) ? dodavatel?.Nazev : nazev,
                    predkontaceId,
                    formaUhrady,
                    TxtPopis.Text,
                    TxtEvidencniCislo.Text,
                    TxtVariabilniSymbol.Text,
                    DpDatumVystaveni.SelectedDate,
                    DpDatumSplatnosti.SelectedDate,
                    celkemBezDph,
                    celkemSDph,
                    textOcr: _posledniRozpoznanyTextOcr);

                // Each entry is added only when the returned rule actually holds that element, so
                // the summary reflects what was stored.
                List<string> ulozenePrvky = new();
                if (pravidlo.PredkontaceId.HasValue) ulozenePrvky.Add("preferovaná předkontace");
                if (!string.IsNullOrWhiteSpace(pravidlo.VzorCislaDokladu)) ulozenePrvky.Add("vzor čísla dokladu");
                if (!string.IsNullOrWhiteSpace(pravidlo.VzorVariabilnihoSymbolu)) ulozenePrvky.Add("vzor VS");
                if (!string.IsNullOrWhiteSpace(pravidlo.VzorDataVystaveni)) ulozenePrvky.Add("vzor data vystavení");
                if (!string.IsNullOrWhiteSpace(pravidlo.VzorDataSplatnosti)) ulozenePrvky.Add("vzor data splatnosti");
                if (!string.IsNullOrWhiteSpace(pravidlo.VzorCastkyCelkem) || !string.IsNullOrWhiteSpace(pravidlo.VzorCastkyBezDph))
                    ulozenePrvky.Add("vzory částek");
                if (pravidlo.ObvyklaSplatnostDny.HasValue)
                    ulozenePrvky.Add($"obvyklá splatnost ({pravidlo.ObvyklaSplatnostDny} dní)");
                if (!string.IsNullOrWhiteSpace(pravidlo.ObvyklaFormaUhrady))
                    ulozenePrvky.Add($"forma úhrady ({pravidlo.ObvyklaFormaUhrady})");

                // When the rule holds no patterns and no preferences, the message still confirms
                // that the basic supplier identification was saved.
                string shrnutiUlozeneho = ulozenePrvky.Count > 0
                    ? string.Join(", ", ulozenePrvky)
                    : "základní identifikace dodavatele";

                // The supplier is shown by its name in the rule, or by its ICO when the rule has
                // no name.
                MessageBox.Show(this,
                    $"Pravidlo rozpoznávání pro dodavatele „{(string.IsNullOrWhiteSpace(pravidlo.DodavatelNazev) ? pravidlo.DodavatelIco : pravidlo.DodavatelNazev)}“ bylo úspěšně uloženo.\n\nUložené prvky: {shrnutiUlozeneho}.",
                    "Pravidlo naučeno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex) when (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
            {
            }
            catch (Exception ex)
            {
                // The first catch uses a filter: when ZapisZakazanLicenciDialog.Zpracovat returns
                // true the exception counts as handled and nothing else is shown; every other
                // failure ends here with its message.
                MessageBox.Show(this,
                    "Pravidlo se nepodařilo uložit:\n" + ex.Message,
                    "Naučit rozpoznávání",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Applies a learned supplier rule to the PDF text and returns a status sentence, or null
        /// when no rule matches. PredvyplnitZOcrAsync calls it after DoplnitDodavateleAsync, so the
        /// contact and ICO filled by that step are what NajitPravidlo searches with. Any exception
        /// also yields null, so a failing rule never stops the PDF workflow, but fields set before
        /// the failure keep their new values.
        /// </summary>
        private string? AplikovatNaucenePravidlo(string textOcr)
        {
            try
            {
                using UcetniDatabaze db = new();
                db.Inicializovat();

                // When a contact is already selected, its Id narrows the lookup; otherwise the ICO
                // text and the OCR text are all the service gets.
                Kontakt? ocekavanyDodavatel = CmbDodavatele.SelectedItem as Kontakt;
                PravidloRozpoznaniDodavatele? pravidlo = UceniRozpoznaniFakturSluzba.NajitPravidlo(
                    db,
                    ocekavanyDodavatel?.Id,
                    TxtDodavatelIco.Text,
                    textOcr);

                if (pravidlo is null)
                    return null;

                // The rule's contact is used only when the user has not chosen one. It is looked
                // up in the list already loaded into the combo; if that list no longer contains
                // the Id, nothing is selected.
                if (ocekavanyDodavatel is null && pravidlo.KontaktId is int kontaktIdZPravidla)
                {
                    IEnumerable<Kontakt> nactenyDodavatele =
                        CmbDodavatele.ItemsSource as IEnumerable<Kontakt> ?? Array.Empty<Kontakt>();

                    Kontakt? dodavatel = nactenyDodavatele.FirstOrDefault(k => k.Id == kontaktIdZPravidla);
                    if (dodavatel is not null)
                    {
                        // The named handler is detached while selecting, so
                        // CmbDodavatele_SelectionChanged does not overwrite text that PDF reading
                        // already put into the supplier fields; below, only empty fields take the
                        // contact's values.
                        CmbDodavatele.SelectionChanged -= CmbDodavatele_SelectionChanged;
                        CmbDodavatele.SelectedItem = dodavatel;
                        CmbDodavatele.SelectionChanged += CmbDodavatele_SelectionChanged;

                        if (string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text)) TxtDodavatelNazev.Text = dodavatel.Nazev;
                        if (string.IsNullOrWhiteSpace(TxtDodavatelIco.Text)) TxtDodavatelIco.Text = dodavatel.Ico;
                        if (string.IsNullOrWhiteSpace(TxtDodavatelDic.Text)) TxtDodavatelDic.Text = dodavatel.Dic ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(TxtDodavatelUlice.Text)) TxtDodavatelUlice.Text = dodavatel.Ulice;
                        if (string.IsNullOrWhiteSpace(TxtDodavatelMesto.Text)) TxtDodavatelMesto.Text = dodavatel.Mesto;
                        if (string.IsNullOrWhiteSpace(TxtDodavatelPsc.Text)) TxtDodavatelPsc.Text = dodavatel.Psc;
                    }
                }
                else if (string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text)
                    && !string.IsNullOrWhiteSpace(pravidlo.DodavatelNazev))
                {
                    // Reached when a contact was already chosen or the rule carries no contact Id;
                    // then only an empty supplier name is filled from the rule.
                    TxtDodavatelNazev.Text = pravidlo.DodavatelNazev;
                }

                // AplikovatPravidlo pulls the values out of the text; each value it leaves empty
                // keeps the current form value below.
                VysledekPravidlaDodavatele vysledek = UceniRozpoznaniFakturSluzba.AplikovatPravidlo(pravidlo, textOcr);

                // Unlike the supplier fields, values the rule finds replace what the form already
                // holds, including numbers and dates that PredvyplnitZOcrAsync has just set.
                if (vysledek.PredkontaceId is int preferovanaPredkontace)
                    CmbPredkontace.SelectedValue = preferovanaPredkontace;

                if (!string.IsNullOrWhiteSpace(vysledek.CisloDokladu))
                    TxtEvidencniCislo.Text = vysledek.CisloDokladu;

                if (!string.IsNullOrWhiteSpace(vysledek.VariabilniSymbol))
                    TxtVariabilniSymbol.Text = vysledek.VariabilniSymbol;

                if (vysledek.DatumVystaveni.HasValue)
                    DpDatumVystaveni.SelectedDate = vysledek.DatumVystaveni.Value;

                // An explicit due date from the rule wins. Otherwise the usual term is added to
                // the issue date, but only for 0 to 180 days; a term of 200 leaves the due date
                // picker as it was.
                if (vysledek.DatumSplatnosti.HasValue)
                {
                    DpDatumSplatnosti.SelectedDate = vysledek.DatumSplatnosti.Value;
                }
                else if (DpDatumVystaveni.SelectedDate is DateTime datumVystavenFaktury
                         && vysledek.ObvyklaSplatnostDny is int obvyklaSplatnost
                         && obvyklaSplatnost >= 0
                         && obvyklaSplatnost <= 180)
                {
                    // Uses the issue date currently in the picker, which may have just been set
                    // from the rule a few lines above.
                    DpDatumSplatnosti.SelectedDate =
                        datumVystavenFaktury.AddDays(vysledek.ObvyklaSplatnostDny!.Value);
                }

                // The rule's payment form is matched to the listed items ignoring case; a value
                // not in the list leaves the selection unchanged.
                if (!string.IsNullOrWhiteSpace(vysledek.FormaUhrady))
                {
                    ComboBoxItem? forma = CmbFormaUhrady.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => string.Equals(i.Content?.ToString(), vysledek.FormaUhrady, StringComparison.OrdinalIgnoreCase));

                    if (forma is not null)
                        CmbFormaUhrady.SelectedItem = forma;
                }

                // The description is filled only when the user or earlier steps left it empty.
                if (string.IsNullOrWhiteSpace(TxtPopis.Text) && !string.IsNullOrWhiteSpace(vysledek.Popis))
                    TxtPopis.Text = vysledek.Popis;

                // A summary item is written only into an empty list or over a single item with
                // unit souhrn, such as the one PredvyplnitZOcrAsync adds from OCR totals. An
                // itemised list stays untouched, and a missing or zero total changes nothing.
                if ((_polozky.Count == 0 || (_polozky.Count == 1 && _polozky[0].Jednotka == "souhrn"))
                    && vysledek.CelkemSDph is decimal castkaSDph
                    && castkaSDph > 0)
                {
                    _polozky.Clear();

                    // A VAT rate can only be derived for a VAT payer whose rule yields a positive
                    // base not above the total; every other case falls back to the single amount
                    // below.
                    if (_agenda?.JePlatceDph == true
                        && vysledek.CelkemBezDph is decimal castkaBezDph
                        && castkaBezDph > 0
                        && castkaSDph >= castkaBezDph)
                    {
                        // The rate is the surcharge as a whole percentage: base 1000 and total
                        // 1210 give 210, so 21 %. A result outside 0, 10, 12, 15 and 21, such as
                        // 17, is stored as 0.
                        decimal rozdil = vysledek.CelkemSDph!.Value - vysledek.CelkemBezDph!.Value;
                        int sazba = (int)Math.Round(
                            rozdil / vysledek.CelkemBezDph!.Value * 100,
                            MidpointRounding.AwayFromZero);

                        // Quantity 1 with the base as unit price, so the item's own recalculation
                        // reproduces the learned base.
                        _polozky.Add(new PolozkaPrijateFaktury
                        {
                            Poradi = 1,
                            Popis = string.IsNullOrWhiteSpace(vysledek.Popis)
                                ? "Souhrn dle naučeného pravidla dodavatele"
                                : vysledek.Popis,
                            Mnozstvi = 1,
                            Jednotka = "souhrn",
                            CenaZaJednotkuBezDph = vysledek.CelkemBezDph!.Value,
                            SazbaDph = sazba is 0 or 10 or 12 or 15 or 21 ? sazba : 0
                        });
                    }
                    else
                    {
                        // For a non-payer, or when no usable base exists, the whole amount with
                        // VAT becomes the unit price at rate 0.
                        _polozky.Add(new PolozkaPrijateFaktury
                        {
                            Poradi = 1,
                            Popis = string.IsNullOrWhiteSpace(vysledek.Popis)
                                ? "Souhrn dle naučeného pravidla dodavatele"
                                : vysledek.Popis,
                            Mnozstvi = 1,
                            Jednotka = "souhrn",
                            CenaZaJednotkuBezDph = vysledek.CelkemSDph!.Value,
                            SazbaDph = 0
                        });
                    }

                    // Refreshes the grid for the replaced item, then PrepoctitSouhrn recalculates
                    // the items and updates the totals shown below the grid.
                    GridPolozky.Items.Refresh();
                    PrepoctitSouhrn();
                }

                // The supplier selection and fields may have changed above, so the learn button
                // state is recomputed.
                AktualizovatDostupnostTlacitkaNaucit();

                string zdroj = string.IsNullOrWhiteSpace(pravidlo.DodavatelNazev)
                    ? pravidlo.DodavatelIco
                    : pravidlo.DodavatelNazev;

                return $"Použito naučené pravidlo pro dodavatele {zdroj}.";
            }
            catch
            {
                // Lookup or apply failures are swallowed; the caller treats null the same as "no
                // rule found".
                return null;
            }
        }

        /// <summary>
        /// Po úspěšném uložení obsahuje ID uložené faktury.
        /// </summary>
        public int? UlozenaFakturaId { get; private set; }

        /// <summary>
        /// Working copy of the items, bound to the grid in NaplnitFormular; it is the source for
        /// the totals, for stocking and for saving, where NacistZFormulare copies it into new item
        /// objects.
        /// </summary>
        private readonly ObservableCollection<PolozkaPrijateFaktury> _polozky = new();
        /// <summary>
        /// The invoice being edited, as reloaded by the constructor; null for a new invoice and for
        /// a copy made with novaZeVoru. BtnUlozit_Click uses it to choose between insert and update
        /// and to check the original year.
        /// </summary>
        private readonly PrijataFaktura? _existujici;
        /// <summary>
        /// The template being edited, reassigned after reload; at save its Id selects the database
        /// row, and a null value means a new template is added.
        /// </summary>
        private readonly VzorPrijateFaktury? _vzor;
        /// <summary>
        /// True when editing a template instead of an invoice; it relaxes validation, hides
        /// invoice-only buttons and stocking, and skips the year, duplicate, contact and
        /// payment-matching steps when saving.
        /// </summary>
        private readonly bool _rezimVzor;
        /// <summary>
        /// When true, BtnUlozit_Click skips automatic payment matching after the save.
        /// </summary>
        private readonly bool _rucniParovani;
        /// <summary>
        /// Own company record, used to mask the company's name, ICO, DIČ and address in the
        /// displayed PDF text and to drop its DIČ from the supplier candidates.
        /// </summary>
        private MojeFirma? _mojeFirma;
        private NastaveniAgendy? _agenda;
        /// <summary>
        /// Own ICO reduced to digits by NormalizovatIco; an ICO equal to it is refused as the
        /// supplier's in the lookups, the ARES button and PripravitKontakt.
        /// </summary>
        private string _mojeIco = string.Empty;
        /// <summary>
        /// Path of the PDF picked by the user; only the path is kept, and BtnOtevritPrilohu_Click
        /// opens that file in place.
        /// </summary>
        private string? _cestaNactenehoPdf;
        /// <summary>
        /// The invoice entity that the form edits; the constructor assigns it on every path, and
        /// NacistZFormulare writes the form back into this same object.
        /// </summary>
        private PrijataFaktura _faktura;
        /// <summary>
        /// Debounce timer for the ICO box: every keystroke restarts it, and the lookup runs 600 ms
        /// after the last one.
        /// </summary>
        private readonly DispatcherTimer _hledaniIco;
        /// <summary>
        /// Set by a keyboard edit of the ICO and cleared by DohledatKontaktPodleIco, so losing
        /// focus runs the lookup only after a real change.
        /// </summary>
        private bool _icoUpraveno;
        /// <summary>
        /// True while DohledatKontaktPodleIco selects a contact, so the ICO text written by the
        /// selection handler does not restart the lookup.
        /// </summary>
        private bool _nastavujiKontakt;

        /// <summary>
        /// Builds a new invoice from an issued order, copying supplier data and the items in Poradi
        /// order. Passing novaZeVoru makes the constructor treat it as a fresh copy: numbers, dates
        /// and payment are reset and the items are renumbered, while VydanaObjednavkaId and
        /// CisloObjednavky are kept, so saving marks the order with the state Vyřízená.
        /// </summary>
        public static PrijataFakturaEditOkno VytvoritZVydaneObjednavky(VydanaObjednavka objednavka)
        {
            PrijataFaktura faktura = new()
            {
                UcetniRok = objednavka.UcetniRok,
                VydanaObjednavkaId = objednavka.Id,
                CisloObjednavky = objednavka.CisloDokladu,
                KontaktId = objednavka.KontaktId,
                DodavatelNazev = objednavka.DodavatelNazev,
                DodavatelIco = objednavka.DodavatelIco,
                DodavatelDic = objednavka.DodavatelDic,
                DodavatelUlice = objednavka.DodavatelUlice,
                DodavatelMesto = objednavka.DodavatelMesto,
                DodavatelPsc = objednavka.DodavatelPsc,
                Polozky = objednavka.Polozky.OrderBy(p => p.Poradi).Select(p => new PolozkaPrijateFaktury
                {
                    Poradi = p.Poradi,
                    Popis = p.Popis,
                    Mnozstvi = p.Mnozstvi,
                    Jednotka = p.Jednotka,
                    CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                    SazbaDph = p.SazbaDph
                }).ToList()
            };

            return new PrijataFakturaEditOkno(faktura, novaZeVoru: true);
        }

        /// <summary>
        /// All arguments are optional: none creates a blank invoice, faktura edits a record, vzor
        /// with rezimVzor edits a template, and novaZeVoru turns a given invoice or template into a
        /// new invoice. kontextUhrady is only accepted for a blank new invoice.
        /// </summary>
        public PrijataFakturaEditOkno(
            PrijataFaktura? faktura = null,
            VzorPrijateFaktury? vzor = null,
            bool rezimVzor = false,
            bool novaZeVoru = false,
            bool rucniParovani = false,
            KontextUhrady? kontextUhrady = null)
        {
            // Must run first, because every following step reads or sets named controls from the
            // XAML.
            InitializeComponent();
            // A payment context prefills a blank form, so it cannot be combined with an existing
            // invoice, a template or a copy.
            if (kontextUhrady is not null &&
                (faktura is not null || vzor is not null || rezimVzor || novaZeVoru))
            {
                throw new ArgumentException(
                    "Kontext úhrady lze použít pouze při založení nové faktury.",
                    nameof(kontextUhrady));
            }

            // Zároveň znovu načteme aktuální hlavičku i položky. Jinak by uložení starého detailu
            // mohlo oživit položky smazané dokladem nebo jeho předkontací.
            if (!novaZeVoru && vzor is null && faktura is not null && faktura.Id > 0)
            {
                using UcetniDatabaze db = new();
                // The reloaded copy is not tracked by this short-lived context; BtnUlozit_Click
                // loads the row again in its own context before updating, and a row deleted
                // meanwhile stops the constructor with an exception.
                db.Inicializovat();
                faktura = db.PrijateFaktury
                    .AsNoTracking()
                    .Include(f => f.Polozky)
                    .FirstOrDefault(f => f.Id == faktura.Id)
                    ?? throw new InvalidOperationException(
                        "Upravovaná přijatá faktura již v databázi neexistuje.");
            }

            // Faktura z PDF může mít zdroj jen v souhrnu. Bez souhrnné položky by se při uložení
            // dané částky smazaly a doklad by neměl s čím navázat na bankovní platbu.
            if (!novaZeVoru
                && vzor is null
                && faktura is not null
                && faktura.CelkemSDph > 0
                && faktura.Polozky.Count == 0)
            {
                decimal zaklad = faktura.CelkemBezDph > 0
                    ? faktura.CelkemBezDph
                    : faktura.CelkemSDph;

                // The rate is derived from the stored totals: base 1000 with VAT 210 gives 21.
                // With no base, the total with VAT serves as the base, and a zero base gives rate
                // 0.
                int sazba = zaklad > 0
                    ? (int)Math.Round(
                        faktura.CelkemDph / zaklad * 100m,
                        MidpointRounding.AwayFromZero)
                    : 0;

                // Id -1 marks this synthetic item, so NacistZFormulare and PrepoctitSouhrn skip
                // Prepocitat for it and keep the stored totals as they are, instead of recomputing
                // them from price and rate.
                faktura.Polozky.Add(new PolozkaPrijateFaktury
                {
                    Id = -1,
                    Poradi = 1,
                    Popis = string.IsNullOrWhiteSpace(faktura.Popis)
                        ? "Souhrnná položka dokladu"
                        : faktura.Popis,
                    Mnozstvi = 1,
                    Jednotka = "ks",
                    CenaZaJednotkuBezDph = zaklad,
                    SazbaDph = sazba,
                    CelkemBezDph = faktura.CelkemBezDph,
                    CastkaDph = faktura.CelkemDph,
                    CelkemSDph = faktura.CelkemSDph
                });
            }

            // For a copy or an unsaved invoice (an imported one has Id 0) there is nothing to
            // update, so saving inserts a new record.
            _existujici = novaZeVoru || faktura is not { Id: > 0 } ? null : faktura;
            _vzor = vzor;

            // V režimu vzoru se vždy načte aktuální uložená verze vzoru.
            if (vzor is not null && vzor.Id > 0 && !novaZeVoru)
            {
                using UcetniDatabaze db = new();
                db.Inicializovat();
                vzor = db.VzoryPrijateFaktury
                    .AsNoTracking()
                    .SingleOrDefault(v => v.Id == vzor.Id)
                    ?? throw new InvalidOperationException(
                        "Upravovaný vzor přijaté faktury již v databázi neexistuje.");
            }

            // Assigned again so that _vzor holds the database version when one was reloaded above.
            _vzor = vzor;
            // Template mode follows either from the explicit flag or from editing a given
            // template; creating an invoice from a template is not template mode.
            _rezimVzor = rezimVzor || (vzor is not null && !novaZeVoru);
            _rucniParovani = rucniParovani;

            // One context loads the agenda settings, the own company, the sorted address book and
            // the default pre-accounting entries before the form is filled.
            using (UcetniDatabaze db = new UcetniDatabaze())
            {
                db.Inicializovat();
                // A copy gets the active year because it will receive the working date's year; an
                // edited invoice uses its own year; when that year has no agenda, the active
                // year's agenda is used.
                int agendovyRok = novaZeVoru
                    ? NastaveniProgramu.AktivniUcetniRok
                    : faktura?.UcetniRok ?? NastaveniProgramu.AktivniUcetniRok;
                _agenda = AgendaSluzba.NacistAgenduProRok(db, agendovyRok)
                    ?? AgendaSluzba.NacistAgenduProRok(
                        db,
                        NastaveniProgramu.AktivniUcetniRok);
                // The first MojeFirma row is taken as the own company; with none, _mojeIco stays
                // empty and no ICO counts as the company's own.
                _mojeFirma = db.MojeFirma.FirstOrDefault();
                _mojeIco = NormalizovatIco(_mojeFirma?.Ico);
                // This sorted list becomes the combo's ItemsSource, and the ICO and name lookups
                // elsewhere search the same list instead of querying the database.
                CmbDodavatele.ItemsSource = db.Adresar.OrderBy(a => a.Nazev).ToList();
                // Runs before NacistPredkontace below, so the combo has entries to show.
                PredkontaceSluzba.ZajistitVychoziPredkontace(db);
            }

            // Three sources: a deserialised template, the given invoice, or a blank invoice with
            // agenda defaults; without an agenda the due date is 14 days ahead and the payment
            // form is Převodem.
            if (vzor is not null)
                _faktura = VzoryPrijateFakturySluzba.Deserializovat(vzor);
            else if (faktura is not null)
                _faktura = faktura;
            else
            {
                DateTime dnes = NastaveniProgramu.PracovniDatum;
                _faktura = new PrijataFaktura
                {
                    UcetniRok = dnes.Year,
                    DatumVystaveni = dnes,
                    DatumPrijeti = dnes,
                    DatumSplatnosti = dnes.AddDays(_agenda?.VychoziSplatnostDny ?? 14),
                    FormaUhrady = _agenda?.VychoziFormaUhrady ?? "Převodem",
                    PredkontaceId = _agenda?.VychoziPredkontacePrijateId
                };
            }

            // Turns the loaded invoice or template into an unsaved new invoice: Id 0 forces an
            // insert, and the year and dates move to the working date.
            if (novaZeVoru)
            {
                DateTime dnes = NastaveniProgramu.PracovniDatum;
                _faktura.Id = 0;
                _faktura.UcetniRok = dnes.Year;

                // Kopie nesmí převzít číslo dokladu ani úhradu zdrojové faktury.
                _faktura.CisloDokladu = string.Empty;
                _faktura.EvidencniCisloDokladu = string.Empty;
                _faktura.VariabilniSymbol = string.Empty;

                _faktura.DatumVystaveni = dnes;
                _faktura.DatumPrijeti = dnes;
                _faktura.DatumSplatnosti = dnes.AddDays(_agenda?.VychoziSplatnostDny ?? 14);

                // Payment state, the attachment and MoneyGuid are cleared, so the copy starts
                // unpaid and unlinked.
                _faktura.DatumUhrady = null;
                _faktura.CisloUhradovehoDokladu = null;
                _faktura.UhrazenoCelkem = 0;
                _faktura.PrilohaNazev = null;
                _faktura.PrilohaData = null;
                _faktura.MoneyGuid = null;

                if (_faktura.PredkontaceId is null)
                    _faktura.PredkontaceId = _agenda?.VychoziPredkontacePrijateId;

                // The items are rebuilt as new objects with Id 0 and consecutive Poradi, so each
                // is inserted as a new row and none stays attached to the source invoice.
                _faktura.Polozky = _faktura.Polozky
                    .Select((p, index) => new PolozkaPrijateFaktury
                    {
                        Id = 0,
                        PrijataFakturaId = 0,
                        Poradi = index + 1,
                        Popis = p.Popis,
                        Mnozstvi = p.Mnozstvi,
                        Jednotka = p.Jednotka,
                        CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                        SazbaDph = p.SazbaDph,
                        CelkemBezDph = p.CelkemBezDph,
                        CastkaDph = p.CastkaDph,
                        CelkemSDph = p.CelkemSDph,
                        SkladovaPolozkaId = p.SkladovaPolozkaId,
                        // Kopie nesmí převzít odkaz na původní naskladňovací doklad.
                        PrijemkaDokladId = null
                    })
                    .ToList();
            }

            // Při převodu z úhrady se do nového formuláře doplní údaje z bankovní nebo pokladní operace.
            if (kontextUhrady is not null)
            {
                // Runs after _faktura exists and before NaplnitFormular, because it writes into
                // _faktura and the form is filled from it.
                PredvyplnitZUhrady(kontextUhrady);
            }

            // The order matters: the pre-accounting list depends on _faktura.TypDokladu,
            // NaplnitFormular then selects a value in it, and AktualizovatRezimDph reads the issue
            // date that NaplnitFormular has just set.
            NacistPredkontace();
            NaplnitFormular();
            AktualizovatRezimDph();
            AktualizovatDostupnostTlacitkaNaucit();
            // These lambdas are kept in addition to the named handler, so the learn button follows
            // every change of supplier name, ICO or contact.
            TxtDodavatelNazev.TextChanged += (_, _) => AktualizovatDostupnostTlacitkaNaucit();
            TxtDodavatelIco.TextChanged += (_, _) => AktualizovatDostupnostTlacitkaNaucit();
            CmbDodavatele.SelectionChanged += (_, _) => AktualizovatDostupnostTlacitkaNaucit();

            using (var db = new Účetní.Databaze.UcetniDatabaze())
            {
                // Stocking controls are shown only outside template mode and when SkladSluzba
                // reports the warehouse module as available.
                var viditelnostSkladu = !_rezimVzor && Účetní.Sluzby.SkladSluzba.JeModulSkladDostupny(db)
                ? Visibility.Visible
                : Visibility.Collapsed;
                BtnNaskladnit.Visibility = viditelnostSkladu;
                BtnNaskladnitPolozku.Visibility = viditelnostSkladu;
                SepPolozkyNaskladnit.Visibility = viditelnostSkladu;
                MenuPolozkyNaskladnit.Visibility = viditelnostSkladu;
                SloupecStavSkladu.Visibility = viditelnostSkladu;
            }

            // Změna data vystavení může změnit účetní rok a tím i režim DPH.
            DpDatumVystaveni.SelectedDateChanged += (_, _) => AktualizovatRezimDph();

            VyhledavaniKontaktu.Pripojit(TxtHledatKontakt, CmbDodavatele, true);
            // The timer lets the user finish typing before the address book is searched.
            _hledaniIco = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(600)
            };
            // Stopped before the lookup, so each pause in typing runs at most one lookup.
            _hledaniIco.Tick += (_, _) =>
            {
                _hledaniIco.Stop();
                DohledatKontaktPodleIco();
            };

            // Only keyboard edits count: text set by code while the box has no keyboard focus, or
            // while a contact is being selected, is ignored.
            TxtDodavatelIco.TextChanged += (_, _) =>
            {
                if (_nastavujiKontakt || !TxtDodavatelIco.IsKeyboardFocused)
                    return;

                _hledaniIco.Stop();
                _icoUpraveno = true;
                TxtStavIco.Text = "";

                // The timer starts only once the text holds exactly eight ASCII digits: typing
                // seven digits starts nothing, the eighth starts it. Shorter numbers that
                // PlatneIco accepts are looked up only when focus leaves the box.
                if (IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text) is not null
                    && TxtDodavatelIco.Text.Count(char.IsAsciiDigit) == 8)
                {
                    _hledaniIco.Start();
                }
            };

            // Leaving the box runs the lookup at once, but only after an edit, so tabbing through
            // an untouched field does nothing.
            TxtDodavatelIco.LostKeyboardFocus += (_, _) =>
            {
                _hledaniIco.Stop();
                if (_icoUpraveno)
                    DohledatKontaktPodleIco();
            };

            // PredkontaceZmeneny is a static event, so the handler is removed on Closed; otherwise
            // the service would keep a reference to the closed window and keep calling it.
            PredkontaceSluzba.PredkontaceZmeneny += OnPredkontaceZmeneny;
            Closed += (_, _) =>
            {
                _hledaniIco.Stop();
                PredkontaceSluzba.PredkontaceZmeneny -= OnPredkontaceZmeneny;
            };

            // Template mode: the save buttons change their labels, and the learn and
            // save-as-template actions are hidden because the form itself is the template.
            if (_rezimVzor)
            {
                Title = vzor is null ? "Nový vzor přijaté faktury" : "Úprava vzoru přijaté faktury";
                BtnUlozit.Content = vzor is null ? "Uložit vzor" : "Uložit změny vzoru";
                // Save as new template makes sense only for an already stored template, whose
                // original then stays unchanged.
                BtnUlozitJakoNovyVzor.Visibility = vzor is null ? Visibility.Collapsed : Visibility.Visible;
                BtnNaucit.Visibility = Visibility.Collapsed;
                BtnUlozitJakoVzor.Visibility = Visibility.Collapsed;

                // V režimu vzoru 🗂 „Uložit jako vzor" nedává smysl – formulář je sám vzor;
                // skryje se včetně svého oddělovače.
                MenuFormularUlozitVzor.Visibility = Visibility.Collapsed;
                SepPolozkyUlozitVzor.Visibility = Visibility.Collapsed;
                MenuPolozkyUlozitVzor.Visibility = Visibility.Collapsed;

                PanelNazevVzoru.Visibility = Visibility.Visible;
                TxtNazevVzoru.Text = vzor?.Nazev ?? "Nový vzor přijaté faktury";

                // In template mode the placeholder panel starts expanded, with the working date as
                // its date; chosen symbols are inserted into the note.
                PanelSymbolu.JeRozbaleny = true;
                PanelSymbolu.NastavitDatum(NastaveniProgramu.PracovniDatum);
                PanelSymbolu.NastavitVlozeni(
                    s => OvladaciPrvky.PanelZastupnychSymbolu.VlozitDoTextBoxu(TxtPoznamka, s),
                    "Vložit symbol do poznámky");
            }
            else
            {
                // For an invoice the panel starts collapsed and uses the issue date, so the
                // placeholders are shown for the invoice's date.
                PanelSymbolu.JeRozbaleny = false;
                PanelSymbolu.Nadpis = "Zástupné symboly pro vzory (rozbalit, pokud fakturu ukládáte jako vzor)";
                PanelSymbolu.NastavitDatum(DpDatumVystaveni.SelectedDate ?? NastaveniProgramu.PracovniDatum);
                PanelSymbolu.NastavitVlozeni(
                    s => OvladaciPrvky.PanelZastupnychSymbolu.VlozitDoTextBoxu(TxtPoznamka, s),
                    "Vložit symbol do poznámky");
                // Only an edited invoice shows its internal document number in the title; a new
                // one keeps the title from the XAML.
                if (_existujici is not null)
                    Title = $"Úprava přijaté faktury {_existujici.CisloDokladu}";
            }

            // Keeps the panel's date in step with the issue date; clearing the date leaves the
            // panel's last date.
            DpDatumVystaveni.SelectedDateChanged += (_, _) =>
            {
                if (DpDatumVystaveni.SelectedDate is DateTime d)
                    PanelSymbolu.NastavitDatum(d);
            };
        }

    
        
        /// <summary>
        /// Writes payment data into _faktura rather than into the controls, so NaplnitFormular
        /// shows it afterwards. A numeric VS loses leading zeros, 0000012345 becomes 12345 and 000
        /// becomes 0; a VS with any non-digit is kept as entered.
        /// </summary>
        private void PredvyplnitZUhrady(KontextUhrady kontext)
        {
            // Bankovní VS bývá doplněný nulami podle šířky pole; na papírovém dokladu ho zapisujeme bez zbytečných nul.
            string variabilniSymbol = kontext.VariabilniSymbol?.Trim() ?? string.Empty;
            if (variabilniSymbol.Length > 0 && variabilniSymbol.All(znak => char.IsAsciiDigit(znak)))
            {
                variabilniSymbol = variabilniSymbol.TrimStart('0');
                if (variabilniSymbol.Length == 0)
                    variabilniSymbol = "0";
            }

            _faktura.VariabilniSymbol = variabilniSymbol;
            // The cleaned VS also becomes the supplier invoice number, so the required number
            // field starts filled.
            _faktura.EvidencniCisloDokladu = variabilniSymbol;
            _faktura.Popis = string.IsNullOrWhiteSpace(kontext.Popis) ? null : kontext.Popis.Trim();
            _faktura.FormaUhrady = kontext.FormaUhrady;

            IEnumerable<Kontakt> nacteneKontakty = CmbDodavatele.ItemsSource as IEnumerable<Kontakt>
                ?? Array.Empty<Kontakt>();
            // The payment's contact Id is looked up first; failing that, a name match is accepted
            // only when exactly one contact matches, which is why two results are enough to
            // decide.
            Kontakt? vybranyDodavatel = kontext.KontaktId is int kontaktId
                ? nacteneKontakty.FirstOrDefault(k => k.Id == kontaktId)
                : null;

            if (vybranyDodavatel is null && !string.IsNullOrWhiteSpace(kontext.NazevProtistrany))
            {
                var shody = nacteneKontakty
                    .Where(k => VyhledavaniKontaktu.StejnyNazev(k.Nazev, kontext.NazevProtistrany))
                    .Take(2)
                    .ToList();

                if (shody.Count == 1)
                    vybranyDodavatel = shody[0];
            }

            if (vybranyDodavatel is not null)
            {
                _faktura.KontaktId = vybranyDodavatel.Id;
                _faktura.DodavatelNazev = vybranyDodavatel.Nazev;
                _faktura.DodavatelIco = vybranyDodavatel.Ico;
                _faktura.DodavatelDic = vybranyDodavatel.Dic;
                _faktura.DodavatelUlice = vybranyDodavatel.Ulice;
                _faktura.DodavatelMesto = vybranyDodavatel.Mesto;
                _faktura.DodavatelPsc = vybranyDodavatel.Psc;
            }
            else
            {
                // Without a contact only the counterparty name is taken over; ICO and address stay
                // empty.
                _faktura.DodavatelNazev = kontext.NazevProtistrany?.Trim() ?? string.Empty;
            }

            // Částka úhrady se převezme jako jediná souhrnná položka bez DPH.
            if (kontext.Castka > 0m)
            {
                var polozka = new PolozkaPrijateFaktury
                {
                    Poradi = 1,
                    Popis = _faktura.Popis ?? "Souhrnná částka podle úhrady",
                    Mnozstvi = 1m,
                    Jednotka = "ks",
                    CenaZaJednotkuBezDph = kontext.Castka,
                    SazbaDph = 0
                };
                // Prepocitat fills the item totals before the item is added, and the orange notice
                // tells the user the invoice was prefilled; a zero or negative amount adds no item
                // and shows no notice.
                polozka.Prepocitat();
                _faktura.Polozky.Add(polozka);
                TxtUpozorneniPredvyplneni.Visibility = Visibility.Visible;
            }
        }

        private void BtnDatumPrijeti_Click(object sender, RoutedEventArgs e)
            => DpDatumPrijeti.SelectedDate = DpDatumVystaveni.SelectedDate;

        /// <summary>
        /// Due date is the issue date plus 14 days, or today plus 14 days when no issue date is
        /// set.
        /// </summary>
        private void BtnSplatnost14_Click(object sender, RoutedEventArgs e)
            => DpDatumSplatnosti.SelectedDate = (DpDatumVystaveni.SelectedDate ?? DateTime.Today).AddDays(14);

        /// <summary>
        /// Changing between invoice and credit note reloads the pre-accounting list for the other
        /// movement type; the previous choice is kept only if it is still in the new list. Nothing
        /// happens before _faktura exists or when the item has no string Tag.
        /// </summary>
        private void CmbTypDokladu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_faktura is null || CmbTypDokladu.SelectedItem is not ComboBoxItem item || item.Tag is not string typ)
                return;

            int? vybranaPredkontaceId = CmbPredkontace.SelectedValue is int id ? id : null;
            _faktura.TypDokladu = typ;
            NacistPredkontace();
            if (vybranaPredkontaceId is not null && CmbPredkontace.Items.Cast<Predkontace>().Any(p => p.Id == vybranaPredkontaceId))
                CmbPredkontace.SelectedValue = vybranaPredkontaceId;
            AktualizovatInfoPredkontace();
        }

        /// <summary>
        /// Raised when pre-accounting entries change elsewhere; the list reloads and the given Id
        /// is selected if it fits this document type.
        /// </summary>
        private void OnPredkontaceZmeneny(int? novaId) => NacistPredkontace(novaId);

        /// <summary>
        /// After the editor dialog closes, the entry saved last in it is selected when it fits,
        /// otherwise the current choice is kept.
        /// </summary>
        private void BtnNovaPredkontace_Click(object sender, RoutedEventArgs e)
        {
            var okno = new PredkontaceOkno { Owner = this };
            okno.ShowDialog();
            NacistPredkontace(okno.PosledniUlozeneId);
        }

        /// <summary>
        /// Lists pre-accounting entries of the movement type for the document type, namely active
        /// ones plus the one stored on the invoice even if inactive, so an older invoice still
        /// shows its entry. Selection order: preferovaneId, then the current choice, then none.
        /// </summary>
        private void NacistPredkontace(int? preferovaneId = null)
        {
            using UcetniDatabaze db = new();
            int? vybranaId = CmbPredkontace.SelectedValue is int id ? id : null;
            string typPohybu = TypPohybuPredkontace(_faktura.TypDokladu);
            var aktivni = db.Predkontace
                .Where(p => p.TypPohybu == typPohybu
                         && (p.Aktivni || p.Id == _faktura.PredkontaceId))
                .OrderBy(p => p.Zkratka).ToList();
            CmbPredkontace.ItemsSource = aktivni;

            if (preferovaneId is not null && aktivni.Any(p => p.Id == preferovaneId))
                CmbPredkontace.SelectedValue = preferovaneId;
            else if (vybranaId is not null && aktivni.Any(p => p.Id == vybranaId))
                CmbPredkontace.SelectedValue = vybranaId;
            else
                CmbPredkontace.SelectedValue = null;

            AktualizovatInfoPredkontace();
        }

        private void CmbPredkontace_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AktualizovatInfoPredkontace();

        private void AktualizovatInfoPredkontace()
        {
            // Guards against a call before TxtInfoPredkontace is assigned.
            if (TxtInfoPredkontace is null) return;
            if (CmbPredkontace.SelectedItem is not Predkontace p)
            {
                TxtInfoPredkontace.Text = string.Empty;
                return;
            }
            TxtInfoPredkontace.Text = $"{p.DanovyDopadPopis} {p.TypPohybuPopis} – {p.SloupecDeniku}";
            // Tax-relevant entries are shown in green, the others in blue.
            TxtInfoPredkontace.Foreground = p.JeDanovy
                ? System.Windows.Media.Brushes.ForestGreen
                : System.Windows.Media.Brushes.SteelBlue;
        }

        /// <summary>
        /// A credit note Dobropis uses Prijem entries; every other type, such as Faktura, uses
        /// Vydej.
        /// </summary>
        private static string TypPohybuPredkontace(string typDokladu)
            => typDokladu == "Dobropis" ? "Prijem" : "Vydej";

        /// <summary>
        /// Copies _faktura into the controls and moves its item objects into _polozky, so later
        /// item recalculation acts on those same objects. A missing date falls back to today, or
        /// today plus 14 days for the due date.
        /// </summary>
        private void NaplnitFormular()
        {
            foreach (ComboBoxItem item in CmbTypDokladu.Items)
                if (item.Tag?.ToString() == _faktura.TypDokladu) { CmbTypDokladu.SelectedItem = item; break; }

            TxtEvidencniCislo.Text = _faktura.EvidencniCisloDokladu;
            TxtCisloObjednavky.Text = _faktura.CisloObjednavky ?? string.Empty;
            TxtVariabilniSymbol.Text = _faktura.VariabilniSymbol;
            TxtKonstantniSymbol.Text = _faktura.KonstantniSymbol ?? string.Empty;
            TxtDodavatelNazev.Text = _faktura.DodavatelNazev;
            TxtDodavatelIco.Text = _faktura.DodavatelIco;
            TxtDodavatelDic.Text = _faktura.DodavatelDic ?? string.Empty;
            TxtDodavatelUlice.Text = _faktura.DodavatelUlice;
            TxtDodavatelMesto.Text = _faktura.DodavatelMesto;
            TxtDodavatelPsc.Text = _faktura.DodavatelPsc;
            TxtPopis.Text = _faktura.Popis ?? string.Empty;
            TxtPoznamka.Text = _faktura.Poznamka ?? string.Empty;
            DpDatumVystaveni.SelectedDate = _faktura.DatumVystaveni == default ? DateTime.Today : _faktura.DatumVystaveni;
            DpDatumPrijeti.SelectedDate = _faktura.DatumPrijeti == default ? DateTime.Today : _faktura.DatumPrijeti;
            DpDatumSplatnosti.SelectedDate = _faktura.DatumSplatnosti == default ? DateTime.Today.AddDays(14) : _faktura.DatumSplatnosti;
            DpDatumDuzp.SelectedDate = _faktura.DatumZdanitelnehoPlneni;
            // If the stored Id is not in the loaded list, the combo ends up with no selection and
            // saving asks for one.
            CmbPredkontace.SelectedValue = _faktura.PredkontaceId;
            // The named handler is detached so selecting the invoice's contact does not replace
            // the supplier text stored on the invoice with the current address-book data.
            CmbDodavatele.SelectionChanged -= CmbDodavatele_SelectionChanged;
            CmbDodavatele.SelectedItem = CmbDodavatele.Items.Cast<Kontakt>().FirstOrDefault(k => k.Id == _faktura.KontaktId);
            CmbDodavatele.SelectionChanged += CmbDodavatele_SelectionChanged;
            // Here the payment form must match exactly, including case, unlike the
            // case-insensitive match for learned rules.
            CmbFormaUhrady.SelectedItem = CmbFormaUhrady.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Content?.ToString(), _faktura.FormaUhrady, StringComparison.Ordinal));

            // A payment form missing from the fixed list is added as an extra item, so a stored or
            // prefilled value is kept and not replaced by the first item; an empty one becomes
            // Převodem.
            if (CmbFormaUhrady.SelectedItem is null)
            {
                var vlastni = new ComboBoxItem
                {
                    Content = string.IsNullOrWhiteSpace(_faktura.FormaUhrady) ? "Převodem" : _faktura.FormaUhrady
                };
                CmbFormaUhrady.Items.Add(vlastni);
                CmbFormaUhrady.SelectedItem = vlastni;
            }

            foreach (var p in _faktura.Polozky.OrderBy(p => p.Poradi))
                _polozky.Add(p);
            GridPolozky.ItemsSource = _polozky;
            // The attachment is cleared and the open button disabled, so an earlier attachment
            // never appears in the form.
            _faktura.PrilohaNazev = null;
            _faktura.PrilohaData = null;
            BtnOtevritPrilohu.IsEnabled = false;
            BtnOtevritPrilohu.ToolTip = null;

            PrepoctitSouhrn();
        }

        /// <summary>
        /// Validates the form and writes it back into _faktura, throwing InvalidOperationException
        /// with the text the caller shows. Templates do not need the supplier number, supplier
        /// name, items or pre-accounting, but the three dates are always required. The returned
        /// object is _faktura itself.
        /// </summary>
        private PrijataFaktura NacistZFormulare(bool proVzor = false)
        {
            // A visible template name panel also counts, so save-as-template checks apply whenever
            // the form represents a template.
            bool ukladaJakoVzor = proVzor || _rezimVzor || PanelNazevVzoru.Visibility == Visibility.Visible;

            if (!ukladaJakoVzor && string.IsNullOrWhiteSpace(TxtEvidencniCislo.Text))
                throw new InvalidOperationException("Vyplňte číslo faktury dodavatele.");

            if (!ukladaJakoVzor && string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text))
                throw new InvalidOperationException("Vyplňte název dodavatele.");

            if (DpDatumVystaveni.SelectedDate is null ||
                DpDatumPrijeti.SelectedDate is null ||
                DpDatumSplatnosti.SelectedDate is null)
            {
                throw new InvalidOperationException("Vyplňte datum vystavení, přijetí a splatnosti.");
            }

            if (_polozky.Count == 0 && !ukladaJakoVzor)
                throw new InvalidOperationException("Faktura musí obsahovat alespoň jednu položku.");

            string typPohybu = TypPohybuPredkontace(_faktura.TypDokladu);
            Predkontace? p = CmbPredkontace.SelectedItem as Predkontace;
            // The selected entry must match the movement type derived from the current document
            // type, for example Vydej for Faktura.
            if (!ukladaJakoVzor && (p is null || p.TypPohybu != typPohybu))
                throw new InvalidOperationException("Vyberte aktivní předkontaci odpovídající typu přijatého dokladu.");

            foreach (PolozkaPrijateFaktury polozka in _polozky)
            {
                // Quantity must be positive while a zero price or rate is allowed, so an item of
                // quantity 1 at price 0 passes.
                if (string.IsNullOrWhiteSpace(polozka.Popis)
                    || polozka.Mnozstvi <= 0
                    || polozka.CenaZaJednotkuBezDph < 0
                    || polozka.SazbaDph < 0)
                {
                    throw new InvalidOperationException(
                        "Zkontrolujte položky: popis, kladné množství, nezápornou cenu a sazbu DPH.");
                }

                // The synthetic summary item with Id -1 keeps its stored totals instead of being
                // recalculated.
                if (polozka.Id != -1)
                    polozka.Prepocitat();
            }

            // With no contact selected, dodavatel is null and KontaktId below is cleared.
            if (CmbDodavatele.SelectedItem is not Kontakt dodavatel)
                dodavatel = null;

            // The accounting year follows the issue date, so moving the date into another year
            // moves the invoice there, and BtnUlozit_Click checks both years.
            _faktura.UcetniRok = DpDatumVystaveni.SelectedDate.Value.Year;
            _faktura.TypDokladu = (CmbTypDokladu.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Faktura";
            _faktura.EvidencniCisloDokladu = TxtEvidencniCislo.Text.Trim();
            _faktura.CisloObjednavky = string.IsNullOrWhiteSpace(TxtCisloObjednavky.Text) ? null : TxtCisloObjednavky.Text.Trim();
            _faktura.VariabilniSymbol = TxtVariabilniSymbol.Text.Trim();
            _faktura.KonstantniSymbol = string.IsNullOrWhiteSpace(TxtKonstantniSymbol.Text) ? null : TxtKonstantniSymbol.Text.Trim();
            _faktura.DatumVystaveni = DpDatumVystaveni.SelectedDate.Value;
            _faktura.DatumPrijeti = DpDatumPrijeti.SelectedDate.Value;
            _faktura.DatumSplatnosti = DpDatumSplatnosti.SelectedDate.Value;
            _faktura.DatumZdanitelnehoPlneni = DpDatumDuzp.SelectedDate;
            _faktura.FormaUhrady = (CmbFormaUhrady.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Převodem";
            _faktura.KontaktId = dodavatel?.Id;
            _faktura.DodavatelNazev = TxtDodavatelNazev.Text.Trim();
            _faktura.DodavatelIco = TxtDodavatelIco.Text.Trim();
            _faktura.DodavatelDic = string.IsNullOrWhiteSpace(TxtDodavatelDic.Text) ? null : TxtDodavatelDic.Text.Trim();
            _faktura.DodavatelUlice = TxtDodavatelUlice.Text.Trim();
            _faktura.DodavatelMesto = TxtDodavatelMesto.Text.Trim();
            _faktura.DodavatelPsc = TxtDodavatelPsc.Text.Trim();
            _faktura.PredkontaceId = p?.Id;
            _faktura.Popis = string.IsNullOrWhiteSpace(TxtPopis.Text) ? null : TxtPopis.Text.Trim();
            _faktura.Poznamka = string.IsNullOrWhiteSpace(TxtPoznamka.Text) ? null : TxtPoznamka.Text.Trim();
            // Items are rebuilt as new objects numbered from 1 in grid order; Id and the invoice
            // link are not copied, so the update path inserts them as new rows, while the objects
            // in _polozky stay unchanged.
            _faktura.Polozky = _polozky.Select((p, index) => new PolozkaPrijateFaktury
            {
                Poradi = index + 1,
                Popis = p.Popis.Trim(),
                Mnozstvi = p.Mnozstvi,
                Jednotka = p.Jednotka,
                CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph,
                SazbaDph = p.SazbaDph,
                CelkemBezDph = p.CelkemBezDph,
                CastkaDph = p.CastkaDph,
                CelkemSDph = p.CelkemSDph,
                SkladovaPolozkaId = p.SkladovaPolozkaId,

                // V režimu vzoru se položky sestavují z aktuálního formuláře,
                // ale nesmí do vzoru přenést odkaz na původní skladový doklad.
                PrijemkaDokladId =
                    ukladaJakoVzor
                        ? null
                        : p.PrijemkaDokladId
            }).ToList();

            // PDF je pracovní příloha pro opětovné zobrazení dokladu, ne obsah vzoru nebo běžné přijaté faktury.
            _faktura.PrilohaNazev = null;
            _faktura.PrilohaData = null;

            // Header totals are sums of the item totals, so items 1000 + 210 VAT and 500 + 0 give
            // 1500, 210 and 1710.
            _faktura.CelkemBezDph = _faktura.Polozky.Sum(p => p.CelkemBezDph);
            _faktura.CelkemDph = _faktura.Polozky.Sum(p => p.CastkaDph);
            _faktura.CelkemSDph = _faktura.Polozky.Sum(p => p.CelkemSDph);
            return _faktura;
        }

        /// <summary>
        /// Saves the form inside one transaction: first the year, pre-accounting and duplicate
        /// checks, then PripravitKontakt and the insert or update, then automatic payment matching.
        /// On success DialogResult closes the window; on failure the window stays open with a
        /// message.
        /// </summary>
        private void BtnUlozit_Click(object sender, RoutedEventArgs e)
        {
            // Při neúspěšném uložení nové faktury se obnoví původní stav úhrady otevřeného dokladu.
            decimal zaznamenanaUhrada = _faktura.UhrazenoCelkem;
            DateTime? zaznamenaneDatumUhrady = _faktura.DatumUhrady;

            try
            {
                PrijataFaktura data = NacistZFormulare();
                using UcetniDatabaze db = new();
                db.Inicializovat();
                // Both the original and the new year must be unlocked, so an invoice can neither
                // be moved out of a locked year nor into one.
                if (!_rezimVzor && (AgendaSluzba.JeRokUzamceny(db, _existujici?.UcetniRok ?? data.UcetniRok) ||
                    AgendaSluzba.JeRokUzamceny(db, data.UcetniRok)))
                    throw new InvalidOperationException("Doklad z uzamčeného účetního roku nelze vytvořit ani upravit.");
                // Saving an invoice into a year without an agenda is refused; templates have no
                // year.
                if (!_rezimVzor && AgendaSluzba.NacistAgenduProRok(db, data.UcetniRok) == null)
                    throw new InvalidOperationException($"Účetní rok {data.UcetniRok} ještě není založen.");
                int? vybranaPredkontaceId = data.PredkontaceId;
                int? puvodniPredkontaceId = _existujici?.PredkontaceId;
                string typPohybuPredkontace = TypPohybuPredkontace(data.TypDokladu);
                // Checked against the database again, because an entry may have been deactivated
                // since the list loaded; an inactive entry is still accepted when it is the one
                // the edited invoice already had.
                if (vybranaPredkontaceId is null ||
                    !db.Predkontace.Any(p => p.Id == vybranaPredkontaceId &&
                        p.TypPohybu == typPohybuPredkontace &&
                        (p.Aktivni || (puvodniPredkontaceId != null && p.Id == puvodniPredkontaceId))))
                {
                    // A template may be saved without pre-accounting, but a stale or mismatching
                    // choice is rejected in both modes.
                    if (!_rezimVzor || vybranaPredkontaceId is not null)
                        throw new InvalidOperationException("Vybraná předkontace už není aktivní nebo neodpovídá typu přijatého dokladu.");
                }

                int existujiciId = _existujici?.Id ?? 0;
                // A duplicate is another record with the same supplier number and the same ICO, or
                // the same supplier name when the ICO is empty; the edited record itself is
                // excluded.
                bool duplicita = db.PrijateFaktury.Any(f =>
                    f.Id != existujiciId &&
                    f.EvidencniCisloDokladu == data.EvidencniCisloDokladu &&
                    (string.IsNullOrWhiteSpace(data.DodavatelIco)
                        ? f.DodavatelNazev == data.DodavatelNazev
                        : f.DodavatelIco == data.DodavatelIco));

                if (duplicita && !_rezimVzor)
                    throw new InvalidOperationException("Faktura se stejným číslem a dodavatelem už v evidenci existuje.");

                // Contact creation, the invoice write and payment matching commit together; any
                // exception, or the early return below, disposes the transaction uncommitted and
                // rolls all of it back.
                using var transakce = db.Database.BeginTransaction();

                // When the user cancels a contact dialog nothing is saved and the window stays
                // open.
                if (!_rezimVzor && !PripravitKontakt(db, data))
                    return;

                if (_rezimVzor)
                {
                    string nazev = TxtNazevVzoru.Text.Trim();
                    if (string.IsNullOrWhiteSpace(nazev))
                        throw new InvalidOperationException("Zadejte název vzoru.");

                    // An existing template is updated in place, failing if it was deleted
                    // meanwhile; otherwise a new template row is added.
                    VzorPrijateFaktury vzorDoDb = _vzor is not null
                        ? db.VzoryPrijateFaktury.Find(_vzor.Id)
                            ?? throw new InvalidOperationException("Upravovaný vzor již v databázi neexistuje.")
                        : new VzorPrijateFaktury();
                    vzorDoDb.Nazev = nazev;
                    vzorDoDb.DataJson = VzoryPrijateFakturySluzba.Serializovat(data);
                    if (_vzor is null)
                        db.VzoryPrijateFaktury.Add(vzorDoDb);
                    db.SaveChanges();
                }
                else if (_existujici is null)
                {
                    // The internal number is taken from the PrijataFaktura series of the invoice's
                    // year inside the transaction, so a rollback also undoes the assignment made
                    // in this context.
                    data.CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(
                        db, "PrijataFaktura", data.UcetniRok);
                    db.PrijateFaktury.Add(data);
                    if (data.VydanaObjednavkaId is int objednavkaId)
                    {
                        var objednavka = db.VydaneObjednavky.Find(objednavkaId)
                            ?? throw new InvalidOperationException(
                                "Navázaná vydaná objednávka již v databázi neexistuje.");
                        objednavka.Stav = "Vyřízená";
                    }
                    db.SaveChanges();
                }
                else
                {
                    // The row is loaded again with its items into this tracked context; the
                    // reloaded copy from the constructor is not used for writing.
                    PrijataFaktura doDb = db.PrijateFaktury.Include(f => f.Polozky)
                        .SingleOrDefault(f => f.Id == _existujici.Id)
                        ?? throw new InvalidOperationException(
                            "Upravovaná faktura již v databázi neexistuje.");

                    // Při změně předkontace se přeúčtují navázané záznamy peněžního deníku.
                    if (doDb.PredkontaceId != data.PredkontaceId)
                        PenezniDenikSluzba.PreuctovatNavazaneZaznamyFaktury(
                            db, doDb.Id, false, data.PredkontaceId);

                    // The header is copied, then every old item row is removed and the current
                    // items inserted with Id 0 and this invoice's Id, so items deleted in the form
                    // disappear from the database.
                    KopirovatHlavicku(data, doDb);
                    db.PolozkyPrijateFaktury.RemoveRange(doDb.Polozky.ToList());
                    doDb.Polozky = new List<PolozkaPrijateFaktury>();
                    foreach (var polozka in data.Polozky)
                    {
                        polozka.Id = 0;
                        polozka.PrijataFakturaId = doDb.Id;
                    }
                    db.PolozkyPrijateFaktury.AddRange(data.Polozky);
                    if (doDb.VydanaObjednavkaId is int navazanaObjednavkaId)
                    {
                        var objednavka = db.VydaneObjednavky.Find(navazanaObjednavkaId)
                            ?? throw new InvalidOperationException(
                                "Navázaná vydaná objednávka již v databázi neexistuje.");
                        objednavka.Stav = "Vyřízená";
                    }
                    db.SaveChanges();
                }

                // Uložená faktura se automaticky spáruje s existujícími úhradami podle variabilního symbolu.
                int automaticky = 0;
                // Matching runs only for saved invoices, not templates, and not when the window
                // was opened for manual matching; data.Id is the database Id after SaveChanges.
                if (!_rezimVzor && !_rucniParovani && data.Id != 0)
                {
                    var ulozenaFaktura = db.PrijateFaktury.Find(data.Id)
                        ?? throw new InvalidOperationException(
                            "Uloženou fakturu se nepodařilo načíst pro kontrolu existujících úhrad.");
                    automaticky = SparovaniUhradPrijateFakturySluzba
                        .AutomatickySparovatPrijateFaktury(db, ulozenaFaktura);
                    db.SaveChanges();
                }

                transakce.Commit();
                // The saved Id is published only after a successful commit, so callers never see
                // an Id whose write was rolled back.
                if (!_rezimVzor)
                    UlozenaFakturaId = data.Id;
                if (automaticky > 0)
                    MessageBox.Show(
                        $"Při uložení bylo automaticky spárováno {automaticky} existujících bankovních nebo pokladních úhrad podle jednoznačné shody variabilního symbolu.",
                        "Úhrady spárovány",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // A handled licence exception ends the save silently.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;

                // data is the same object as _faktura, so a failed first save may leave it with an
                // Id, a number, a contact or item Ids from the rolled-back attempt; resetting them
                // lets the next click insert it afresh.
                if (_existujici is null && !_rezimVzor)
                {
                    _faktura.Id = 0;
                    _faktura.CisloDokladu = string.Empty;
                    _faktura.KontaktId = (CmbDodavatele.SelectedItem as Kontakt)?.Id;
                    _faktura.UhrazenoCelkem = zaznamenanaUhrada;
                    _faktura.DatumUhrady = zaznamenaneDatumUhrady;
                    foreach (var polozka in _faktura.Polozky)
                    {
                        polozka.Id = 0;
                        polozka.PrijataFakturaId = 0;
                    }
                }

                MessageBox.Show("Fakturu se nepodařilo uložit:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resolves the supplier contact for an invoice being saved and returns false only when the
        /// user cancels. It throws for an invalid ICO, the company's own ICO, or a selected contact
        /// that does not fit the entered data. Otherwise it may link the invoice to one match or
        /// add a new contact, saving it inside the caller's transaction.
        /// </summary>
        private bool PripravitKontakt(UcetniDatabaze db, PrijataFaktura faktura)
        {
            string? faktureIco = IdentifikaceDodavateleSluzba.PlatneIco(faktura.DodavatelIco);
            if (!string.IsNullOrWhiteSpace(faktura.DodavatelIco) && faktureIco is null)
                throw new InvalidOperationException("IČO dodavatele musí obsahovat nejvýše osm číslic, nebo zůstat prázdné.");

            if (faktureIco is not null
                && faktureIco == IdentifikaceDodavateleSluzba.PlatneIco(_mojeIco))
            {
                throw new InvalidOperationException(
                    "IČO dodavatele je shodné s IČO vaší firmy. Zkontrolujte údaje na faktuře.");
            }

            // The whole address book is loaded once and searched in memory for both passes and the
            // selected-contact check.
            List<Kontakt> kontakty = db.Adresar.ToList();
            List<Kontakt> shody = IdentifikaceDodavateleSluzba.NajitShody(
                kontakty,
                faktureIco,
                faktura.DodavatelNazev,
                faktura.DodavatelUlice,
                faktura.DodavatelMesto,
                faktura.DodavatelPsc);

            // Dřívější ruční zadání často neobsahovalo IČO. Stejný dodavatel s doplněným IČO
            // se pak nesmí uložit vedle prázdného záznamu jako duplicita s jiným štítkem.
            if (faktureIco is not null && shody.Count == 0)
                shody = IdentifikaceDodavateleSluzba.NajitShody(
                    kontakty.Where(k => string.IsNullOrWhiteSpace(k.Ico)),
                    null,
                    faktura.DodavatelNazev,
                    faktura.DodavatelUlice,
                    faktura.DodavatelMesto,
                    faktura.DodavatelPsc);

            Kontakt? kontakt;
            // A chosen contact skips the match search and is only verified: differing ICOs fail
            // when both sides have one; when either lacks an ICO, the trimmed names must match
            // ignoring case, so contact ABC against invoice name ABC s.r.o. fails.
            if (faktura.KontaktId is int kontaktId)
            {
                kontakt = kontakty.FirstOrDefault(k => k.Id == kontaktId)
                    ?? throw new InvalidOperationException("Vybraný kontakt již neexistuje.");

                bool požadovanéIcoNeodpovídá = faktureIco is not null
                    && !string.IsNullOrWhiteSpace(kontakt.Ico)
                    && IdentifikaceDodavateleSluzba.PlatneIco(kontakt.Ico) != faktureIco;

                bool názevNeodpovídá = (faktureIco is null
                        || string.IsNullOrWhiteSpace(kontakt.Ico))
                    && !string.Equals(
                        kontakt.Nazev.Trim(),
                        faktura.DodavatelNazev.Trim(),
                        StringComparison.CurrentCultureIgnoreCase);

                if (požadovanéIcoNeodpovídá || názevNeodpovídá)
                    throw new InvalidOperationException(
                        "Údaje dodavatele neodpovídají vybranému kontaktu. Vyberte správný kontakt nebo zrušte výběr v adresáři.");

                return true;
            }

            // Several matches are not resolved automatically; the invoice is saved without a
            // contact link.
            if (shody.Count > 1)
            {
                MessageBox.Show(this,
                    "V adresáři existuje více odpovídajících kontaktů. Faktura se uloží bez vazby; správný kontakt můžete vybrat ručně.",
                    "Nejednoznačný dodavatel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return true;
            }

            // Yes links the single match, No saves without a link, and Cancel aborts the save.
            if (shody.Count == 1)
            {
                Kontakt existujici = shody[0];
                MessageBoxResult odpoved = MessageBox.Show(this,
                    $"V adresáři již existuje kontakt „{existujici.Nazev}“ (IČO {existujici.Ico}). Propojit s ním fakturu?",
                    "Existující kontakt",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (odpoved == MessageBoxResult.Cancel)
                    return false;

                if (odpoved == MessageBoxResult.Yes)
                    faktura.KontaktId = existujici.Id;

                return true;
            }

            // With no match the user may add the supplier; No saves the invoice without a link.
            MessageBoxResult pridat = MessageBox.Show(this,
                $"Dodavatel „{faktura.DodavatelNazev}“ nebyl nalezen v adresáři. Přidat jej mezi kontakty?",
                "Nový dodavatel",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (pridat == MessageBoxResult.Cancel)
                return false;
            if (pridat == MessageBoxResult.No)
                return true;

            // The new contact goes into the Dodavatele group with the normalised ICO, or an empty
            // ICO when none was entered.
            var noveho = new Kontakt
            {
                Nazev = faktura.DodavatelNazev,
                Skupina = "Dodavatele",
                Ico = faktureIco ?? string.Empty,
                Dic = faktura.DodavatelDic,
                Ulice = faktura.DodavatelUlice,
                Mesto = faktura.DodavatelMesto,
                Psc = faktura.DodavatelPsc
            };

            db.Adresar.Add(noveho);
            // Saved at once to obtain the new Id for the invoice link; it is committed or rolled
            // back with the invoice.
            db.SaveChanges();
            faktura.KontaktId = noveho.Id;
            return true;
        }

        /// <summary>
        /// Copies the editable header fields onto the tracked row. CisloDokladu, MoneyGuid and
        /// payment fields such as UhrazenoCelkem and DatumUhrady are not copied, so the stored
        /// values stay, while the attachment is always cleared.
        /// </summary>
        private static void KopirovatHlavicku(PrijataFaktura zdroj, PrijataFaktura cil)
        {
            cil.UcetniRok = zdroj.UcetniRok;
            cil.TypDokladu = zdroj.TypDokladu;
            cil.EvidencniCisloDokladu = zdroj.EvidencniCisloDokladu;
            cil.CisloObjednavky = zdroj.CisloObjednavky;
            cil.VydanaObjednavkaId = zdroj.VydanaObjednavkaId;
            cil.VariabilniSymbol = zdroj.VariabilniSymbol;
            cil.KonstantniSymbol = zdroj.KonstantniSymbol;
            cil.DatumVystaveni = zdroj.DatumVystaveni;
            cil.DatumPrijeti = zdroj.DatumPrijeti;
            cil.DatumSplatnosti = zdroj.DatumSplatnosti;
            cil.DatumZdanitelnehoPlneni = zdroj.DatumZdanitelnehoPlneni;
            cil.FormaUhrady = zdroj.FormaUhrady;
            cil.KontaktId = zdroj.KontaktId;
            cil.DodavatelNazev = zdroj.DodavatelNazev;
            cil.DodavatelIco = zdroj.DodavatelIco;
            cil.DodavatelDic = zdroj.DodavatelDic;
            cil.DodavatelUlice = zdroj.DodavatelUlice;
            cil.DodavatelMesto = zdroj.DodavatelMesto;
            cil.DodavatelPsc = zdroj.DodavatelPsc;
            cil.PredkontaceId = zdroj.PredkontaceId;
            cil.CelkemBezDph = zdroj.CelkemBezDph;
            cil.CelkemDph = zdroj.CelkemDph;
            cil.CelkemSDph = zdroj.CelkemSDph;
            cil.Popis = zdroj.Popis;
            cil.Poznamka = zdroj.Poznamka;
            // Příloha PDF se s dokladem neukládá.
            cil.PrilohaNazev = null;
            cil.PrilohaData = null;
        }

        /// <summary>
        /// Opens the stocking dialog for all items, using the form's current values even before the
        /// invoice is saved, and refreshes the grid afterwards so the stocked column shows the new
        /// state.
        /// </summary>
        private void BtnNaskladnit_Click(object sender, RoutedEventArgs e)
        {
            if (_polozky.Count == 0)
            {
                MessageBox.Show(this,
                    "Faktura neobsahuje žádné položky k naskladnění.",
                    "Naskladnění",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Stocking date is the receipt date, else the issue date, else the working date.
            DateTime datumPrijeti = DpDatumPrijeti.SelectedDate
                ?? DpDatumVystaveni.SelectedDate
                ?? NastaveniProgramu.PracovniDatum;

            // The supplier's number from the form is preferred; when empty, the internal
            // CisloDokladu is used, which is empty for an unsaved invoice.
            string? cisloFaktury = !string.IsNullOrWhiteSpace(TxtEvidencniCislo.Text)
                ? TxtEvidencniCislo.Text.Trim()
                : _faktura.CisloDokladu;

            // The contact selected now wins over the one stored on the invoice.
            int? kontaktId = CmbDodavatele.SelectedItem is Kontakt kontakt
                ? kontakt.Id
                : _faktura.KontaktId;

            string? nazev = TxtDodavatelNazev.Text.Trim();

            // The invoice Id is the edited record's, else _faktura.Id when positive, else null for
            // an unsaved invoice; the last argument is false here and true in the single-item
            // variant.
            NaskladnitZFakturyOkno okno = new NaskladnitZFakturyOkno(
                datumPrijeti,
                kontaktId,
                nazev,
                cisloFaktury,
                _polozky,
                _agenda?.JePlatceDph == true,
                _existujici?.Id ?? (_faktura.Id > 0 ? (int?)_faktura.Id : null),
                false)
            {
                Owner = this
            };

            if (okno.ShowDialog() == true)
            {
                // Obnoví se zobrazený stav naskladnění položek.
                GridPolozky.Items.Refresh();
            }
        }
        /// <summary>
        /// Same as BtnNaskladnit_Click but for the selected row only, and it refuses an item that
        /// JeNaskladneno already marks as stocked.
        /// </summary>
        private void BtnNaskladnitPolozku_Click(object sender, RoutedEventArgs e)
        {
            if (GridPolozky.SelectedItem is not PolozkaPrijateFaktury polozka)
            {
                MessageBox.Show(this,
                    "Vyberte prosím položku, kterou chcete naskladnit.",
                    "Naskladnění položky",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (polozka.JeNaskladneno)
            {
                MessageBox.Show(this,
                    $"Položka „{polozka.Popis}“ již byla naskladněna. Opakované naskladnění téže položky je blokováno.",
                    "Již naskladněno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            DateTime datumPrijeti = DpDatumPrijeti.SelectedDate
                ?? DpDatumVystaveni.SelectedDate
                ?? NastaveniProgramu.PracovniDatum;

            string? cisloFaktury = !string.IsNullOrWhiteSpace(TxtEvidencniCislo.Text)
                ? TxtEvidencniCislo.Text.Trim()
                : _faktura.CisloDokladu;

            int? kontaktId = CmbDodavatele.SelectedItem is Kontakt kontakt
                ? kontakt.Id
                : _faktura.KontaktId;

            string nazev = TxtDodavatelNazev.Text.Trim();

            NaskladnitZFakturyOkno okno = new NaskladnitZFakturyOkno(
                datumPrijeti,
                kontaktId,
                nazev,
                cisloFaktury,
                new[] { polozka },
                _agenda?.JePlatceDph == true,
                _existujici?.Id ?? (_faktura.Id > 0 ? (int?)_faktura.Id : null),
                true)
            {
                Owner = this
            };

            if (okno.ShowDialog() == true)
            {
                // Obnoví se zobrazený stav naskladnění položky.
                GridPolozky.Items.Refresh();
            }
        }

        private void BtnUlozitJakoVzor_Click(object sender, RoutedEventArgs e)
        {
            UlozitJakoVzor(false);
        }

        private void BtnUlozitJakoNovyVzor_Click(object sender, RoutedEventArgs e)
        {
            UlozitJakoVzor(true);
        }

        /// <summary>
        /// Stores the form as a new template without creating an invoice. In template mode, an
        /// ordinary save just saves the edited template; jakoKopieVzoru adds a copy and closes the
        /// window, leaving the original template unchanged. A cancelled or blank name saves
        /// nothing.
        /// </summary>
        private void UlozitJakoVzor(bool jakoKopieVzoru)
        {
            if (_rezimVzor && !jakoKopieVzoru)
            {
                BtnUlozit_Click(this, new RoutedEventArgs());
                return;
            }

            // Suggested name: the template name plus (kopie) for a copy, otherwise Vzor – and the
            // supplier name, or a generic name when no supplier is filled.
            string navrhovanyNazev = jakoKopieVzoru && !string.IsNullOrWhiteSpace(TxtNazevVzoru.Text)
                ? TxtNazevVzoru.Text.Trim() + " (kopie)"
                : string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text)
                    ? "Vzor přijaté faktury"
                    : "Vzor – " + TxtDodavatelNazev.Text.Trim();

            string? nazev = NazevVzoruDialog.Zobrazit(
                this,
                jakoKopieVzoru ? "Uložit jako nový vzor" : "Uložit fakturu jako vzor",
                jakoKopieVzoru
                    ? "Zadejte název nového vzoru přijaté faktury (původní upravovaný vzor zůstane beze změny):"
                    : "Zadejte název vzoru přijaté faktury (vzor se uloží samostatně bez vytvoření dokladu):",
                navrhovanyNazev);
            if (string.IsNullOrWhiteSpace(nazev))
                return;

            try
            {
                // Uses the relaxed template validation, but it still writes the form back into
                // _faktura like an invoice save would.
                PrijataFaktura data = NacistZFormulare(true);

                // The progress window is disposed when the block ends, before the confirmation
                // appears.
                using (PracujiOkno.Zobrazit(this, "Program pracuje…", "Ukládám vzor přijaté faktury…"))
                {
                    using UcetniDatabaze db = new();
                    db.Inicializovat();

                    db.VzoryPrijateFaktury.Add(new VzorPrijateFaktury
                    {
                        Nazev = nazev,
                        DataJson = VzoryPrijateFakturySluzba.Serializovat(data)
                    });

                    db.SaveChanges();
                }

                MessageBox.Show(this,
                    jakoKopieVzoru
                        ? $"Nový vzor přijaté faktury „{nazev}“ byl uložen."
                        : $"Vzor přijaté faktury „{nazev}“ byl uložen odděleně od faktur.",
                    "Vzor uložen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // After saving from an invoice the window stays open, so the invoice itself can
                // still be saved.
                if (jakoKopieVzoru)
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;

                MessageBox.Show(this,
                    "Vzor se nepodařilo uložit:\n" + ex.Message,
                    "Chyba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads _agenda for the year of the issue date, falling back to the active year, so
        /// JePlatceDph used by item dialogs and prefilling matches the invoice's year; VAT columns
        /// and totals are hidden for non-payers.
        /// </summary>
        private void AktualizovatRezimDph()
        {
            using var db = new UcetniDatabaze();
            int rok = (DpDatumVystaveni.SelectedDate ?? NastaveniProgramu.PracovniDatum).Year;
            _agenda = AgendaSluzba.NacistAgenduProRok(db, rok)
                ?? AgendaSluzba.NacistAgenduProRok(db, NastaveniProgramu.AktivniUcetniRok);
            var viditelnost = _agenda?.JePlatceDph == true ? Visibility.Visible : Visibility.Collapsed;

            // Sloupce a součty DPH se zobrazují jen plátcům DPH v daném roce.
            SloupecCenaBezDph.Visibility = SloupecSazbaDph.Visibility = SloupecZaklad.Visibility = SloupecDph.Visibility = viditelnost;
            TxtCelkemBezDph.Visibility = TxtCelkemDph.Visibility = viditelnost;
        }

        /// <summary>
        /// Opens the item dialog for a new item; a summary amount is allowed only into an empty
        /// list, and a VAT payer must confirm it. The default rate is the agenda's rate rounded to
        /// a whole number, 21 without an agenda, and the new item is numbered after the last one.
        /// </summary>
        private void PridatPolozku(bool souhrn)
        {
            if (souhrn && _polozky.Count > 0)
            {
                MessageBox.Show(this, "Faktura už obsahuje položky. Souhrnnou částku lze zadat pouze do prázdné faktury, aby se částky nezapočítaly dvakrát.",
                    "Souhrnná částka", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (souhrn && _agenda?.JePlatceDph == true && MessageBox.Show(this,
                "Souhrnná částka se uloží bez rozpisu DPH. Pro evidenci základu a DPH použijte běžné položky. Pokračovat?",
                "Souhrnná částka", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var okno = new PolozkaPrijateFakturyEditOkno(null, _agenda?.JePlatceDph == true, souhrn,
                (int)Math.Round(_agenda?.ZakladniSazbaDph ?? 21), _rezimVzor) { Owner = this };
            if (okno.ShowDialog() != true) return;
            okno.Polozka.Poradi = _polozky.Count + 1;
            _polozky.Add(okno.Polozka);
            GridPolozky.SelectedItem = okno.Polozka;
            PrepoctitSouhrn();
        }

        private void BtnPridatPolozku_Click(object sender, RoutedEventArgs e) => PridatPolozku(false);
        private void BtnSouhrn_Click(object sender, RoutedEventArgs e) => PridatPolozku(true);

        /// <summary>
        /// The dialog returns a new object. A copy is appended at the end, while an edit replaces
        /// the selected object in place, keeping its Id, position and stock links so stocked items
        /// stay linked.
        /// </summary>
        private void UpravitPolozku(bool kopirovat)
        {
            if (GridPolozky.SelectedItem is not PolozkaPrijateFaktury vybrana) { MessageBox.Show(this, "Vyberte položku.", "Položky faktury", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var okno = new PolozkaPrijateFakturyEditOkno(vybrana, _agenda?.JePlatceDph == true, false, 21, _rezimVzor) { Owner = this };
            if (okno.ShowDialog() != true) return;
            var nova = okno.Polozka;
            if (kopirovat) { nova.Poradi = _polozky.Count + 1; _polozky.Add(nova); }
            else { nova.Id = vybrana.Id; nova.Poradi = vybrana.Poradi; nova.SkladovaPolozkaId = vybrana.SkladovaPolozkaId; nova.PrijemkaDokladId = vybrana.PrijemkaDokladId; _polozky[_polozky.IndexOf(vybrana)] = nova; }
            GridPolozky.SelectedItem = nova;
            PrepoctitSouhrn();
        }

        private void BtnUpravitPolozku_Click(object sender, RoutedEventArgs e) => UpravitPolozku(false);
        private void BtnKopirovatPolozku_Click(object sender, RoutedEventArgs e) => UpravitPolozku(true);

        private void GridPolozky_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Editace se otevře jen při dvojkliku na řádek položky, ne na záhlaví nebo volnou plochu.
            if (ItemsControl.ContainerFromElement(GridPolozky, e.OriginalSource as DependencyObject) is DataGridRow)
                UpravitPolozku(false);
        }

    /// <summary>
    /// Removes the selected item and renumbers the rest from 1: removing the second of three leaves
    /// positions 1 and 2.
    /// </summary>
    private void BtnOdebratPolozku_Click(object sender, RoutedEventArgs e)
        {
            if (GridPolozky.SelectedItem is PolozkaPrijateFaktury vybrana)
            {
                _polozky.Remove(vybrana);
                for (int i = 0; i < _polozky.Count; i++)
                    _polozky[i].Poradi = i + 1;
                PrepoctitSouhrn();
            }
        }

        /// <summary>
        /// Recalculates every item except the Id -1 summary item, sums the three totals and shows
        /// them formatted with two decimals, then refreshes the grid for the recalculated cells.
        /// </summary>
        private void PrepoctitSouhrn()
        {
            decimal bezDph = 0m, dph = 0m, sDph = 0m;
            foreach (PolozkaPrijateFaktury p in _polozky)
            {
                if (p.Id != -1)
                    p.Prepocitat();
                bezDph += p.CelkemBezDph;
                dph += p.CastkaDph;
                sDph += p.CelkemSDph;
            }
            TxtCelkemBezDph.Text = $"Základ: {bezDph:N2} Kč";
            TxtCelkemDph.Text = $"DPH: {dph:N2} Kč";
            TxtCelkemSDph.Text = $"Celkem: {sDph:N2} Kč";

            // Po přepočtu se obnoví zobrazení položek, aby buňky odpovídaly souhrnu.
            GridPolozky.Items.Refresh();
        }

        /// <summary>
        /// Selecting a contact overwrites all supplier fields with that contact, using fresh data
        /// from NacistAktualniKontakt when it returns any; a cleared selection returns early and
        /// leaves the fields as they are.
        /// </summary>
        private void CmbDodavatele_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDodavatele.SelectedItem is not Kontakt vybrany) return;
            Kontakt kontakt = VyhledavaniKontaktu.NacistAktualniKontakt(vybrany) ?? vybrany;
            TxtDodavatelNazev.Text = kontakt.Nazev;
            TxtDodavatelIco.Text = kontakt.Ico;
            TxtDodavatelDic.Text = kontakt.Dic ?? string.Empty;
            TxtDodavatelUlice.Text = kontakt.Ulice;
            TxtDodavatelMesto.Text = kontakt.Mesto;
            TxtDodavatelPsc.Text = kontakt.Psc;
        }

        private void BtnZrusitKontakt_Click(object sender, RoutedEventArgs e) => CmbDodavatele.SelectedItem = null;

        /// <summary>
        /// The search text is cleared first, and the address-book dialog gets this handler to run
        /// for the chosen contact.
        /// </summary>
        private void BtnOtevritAdresar_Click(object sender, RoutedEventArgs e)
        {
            TxtHledatKontakt.Clear();
            VyhledavaniKontaktu.VybratZAdresare(this, CmbDodavatele, CmbDodavatele_SelectionChanged);
        }

        /// <summary>
        /// Looks up the typed ICO in the loaded address book and selects the single match. It does
        /// nothing for an invalid ICO, refuses the company's own ICO, and keeps a selected contact
        /// with the same ICO; when filled fields differ from the match, the user decides whether to
        /// overwrite them.
        /// </summary>
        private void DohledatKontaktPodleIco()
        {
            _icoUpraveno = false;
            TxtStavIco.Text = "";

            string? ico = IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text);
            if (ico is null)
            {
                return;
            }
            if (ico == IdentifikaceDodavateleSluzba.PlatneIco(_mojeIco))
            {
                TxtStavIco.Text = "Toto IČO patří vaší firmě.";
                return;
            }
            if (CmbDodavatele.SelectedItem is Kontakt vybranyKontakt
                && IdentifikaceDodavateleSluzba.PlatneIco(vybranyKontakt.Ico) == ico)
            {
                return;
            }

            // Výběr kontaktu, který už IČO neodpovídá, se zruší.
            CmbDodavatele.SelectedItem = null;

            // Matches compare ICOs after PlatneIco on both sides, so differing notations of the
            // same number still match.
            List<Kontakt> shody = (CmbDodavatele.ItemsSource as IEnumerable<Kontakt>
                                   ?? Array.Empty<Kontakt>())
                .Where(k => IdentifikaceDodavateleSluzba.PlatneIco(k.Ico) == ico)
                .ToList();

            // Duplicate ICOs in the address book are not resolved; the user is asked to choose.
            if (shody.Count > 1)
            {
                TxtStavIco.Text = "V adresáři je více kontaktů se stejným IČO; vyberte správný kontakt ručně.";
                return;
            }

            if (shody.Count == 0)
                return;

            Kontakt nalezeny = shody[0];
            // Asks before overwriting only if a filled field differs from the contact, compared
            // trimmed and ignoring case: an empty street does not count, while a different city
            // does.
            bool prepsaniVyplnenychUdaju = new (string Vyplneno, string ZAdresare)[]
                {
                    (TxtDodavatelNazev.Text, nalezeny.Nazev),
                    (TxtDodavatelDic.Text, nalezeny.Dic ?? ""),
                    (TxtDodavatelUlice.Text, nalezeny.Ulice),
                    (TxtDodavatelMesto.Text, nalezeny.Mesto),
                    (TxtDodavatelPsc.Text, nalezeny.Psc)
                }
                .Any(p => !string.IsNullOrWhiteSpace(p.Vyplneno)
                    && !string.Equals(p.Vyplneno.Trim(), p.ZAdresare.Trim(), StringComparison.CurrentCultureIgnoreCase));

            if (prepsaniVyplnenychUdaju
                && MessageBox.Show(
                       this,
                       "V adresáři byl nalezen kontakt „" + nalezeny.Nazev + "“. Nahradit vyplněné údaje dodavatele údaji z adresáře?",
                       "Kontakt nalezen",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                TxtStavIco.Text = "Kontakt nalezen; stávající údaje zůstaly zachovány.";
                return;
            }

            // The flag stops the ICO text set by the selection handler from restarting the lookup;
            // finally clears it even if the handler throws.
            TxtHledatKontakt.Clear();
            _nastavujiKontakt = true;
            try
            {
                CmbDodavatele.SelectedItem = nalezeny;
            }
            finally
            {
                _nastavujiKontakt = false;
            }
            TxtStavIco.Text = "Kontakt byl nalezen v adresáři.";
        }

        /// <summary>
        /// Fills the supplier from the ARES register for the typed ICO. The button is disabled
        /// during the request, the ICO must be unchanged afterwards, and filled fields are
        /// overwritten only after confirmation. Network, timeout, JSON and argument errors are
        /// shown as messages; other exception types are not caught here.
        /// </summary>
        private async void BtnAres_Click(object sender, RoutedEventArgs e)
        {
            string? ico = IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text);
            if (ico is null)
            {
                MessageBox.Show(this, "Zadejte IČO obsahující nejvýše osm číslic.",
                    "ARES", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (ico == IdentifikaceDodavateleSluzba.PlatneIco(_mojeIco))
            {
                MessageBox.Show(this, "Zadané IČO patří vaší firmě, nikoli dodavateli.",
                    "ARES", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnAres.IsEnabled = false;
            try
            {
                SubjektAres? subjekt = await AresSluzba.NacistPodleIcoAsync(ico);
                if (subjekt is null)
                {
                    MessageBox.Show(this, "Subjekt nebyl v ARES nalezen.", "ARES",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The user can keep typing during the await; a changed ICO discards the result
                // instead of mixing two suppliers.
                if (IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text) != ico)
                {
                    MessageBox.Show(this, "IČO se během vyhledávání změnilo. Údaje z ARES nebyly použity.",
                        "ARES", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                bool hasExistingData = new[] { TxtDodavatelNazev.Text, TxtDodavatelDic.Text, TxtDodavatelUlice.Text, TxtDodavatelMesto.Text, TxtDodavatelPsc.Text }
                    .Any(t => !string.IsNullOrWhiteSpace(t));
                if (hasExistingData && MessageBox.Show(this,
                        "Nahradit vyplněné údaje dodavatele údaji z ARES?",
                        "ARES", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // Údaje z ARES se neváží na dříve vybraný kontakt z adresáře.
                CmbDodavatele.SelectedItem = null;

                // All fields are replaced, the ICO included, so the form shows the register's
                // notation.
                TxtDodavatelIco.Text = subjekt.Ico;
                TxtDodavatelNazev.Text = subjekt.Nazev;
                TxtDodavatelDic.Text = subjekt.Dic ?? "";
                TxtDodavatelUlice.Text = subjekt.Ulice;
                TxtDodavatelMesto.Text = subjekt.Mesto;
                TxtDodavatelPsc.Text = subjekt.Psc;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or ArgumentException)
            {
                MessageBox.Show(this, "Údaje z ARES se nepodařilo načíst:\n" + ex.Message,
                    "ARES", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnAres.IsEnabled = true;
            }
        }

        /// <summary>
        /// First checks the picked file, then reads it. Files over the size limit or without the
        /// PDF header are refused before anything else happens. Text reading and QR reading follow,
        /// then PredvyplnitZOcrAsync, and finally one status line with the notes about VS, QR and
        /// warnings.
        /// </summary>
        private async void BtnPripojitPdf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vyberte PDF faktury",
                Filter = "PDF dokumenty (*.pdf)|*.pdf"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var info = new FileInfo(dialog.FileName);
                if (info.Length > MaxVelikostPrilohy)
                    throw new InvalidDataException("PDF je větší než povolený limit 25 MB.");

                using var stream = File.OpenRead(dialog.FileName);
                // The first five bytes must be the ASCII text %PDF-; a shorter file fails the
                // length check.
                Span<byte> hlavicka = stackalloc byte[5];
                if (stream.Read(hlavicka) != hlavicka.Length || Encoding.ASCII.GetString(hlavicka) != "%PDF-")
                    throw new InvalidDataException("Vybraný soubor nemá platnou hlavičku PDF.");

                // Path and open button are set before the text is read, so the PDF can be opened
                // even when reading later fails.
                _cestaNactenehoPdf = dialog.FileName;
                BtnOtevritPrilohu.IsEnabled = true;
                BtnOtevritPrilohu.ToolTip = info.Name;
            }
            catch (Exception ex)
            {
                MessageBox.Show("PDF se nepodařilo načíst:\n" + ex.Message, "Chyba souboru",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            TxtStavOcr.Text = "PDF se čte pouze dočasně; do databáze se neukládá ani nikam neodesílá…";
            try
            {
                VysledekCteniPdf vysledek = await OcrPdfFakturySluzba.NacistText(dialog.FileName);
                // The raw text is kept for rules and prefilling; only the displayed copy is
                // masked, so masking never affects recognition.
                _posledniRozpoznanyTextOcr = vysledek.Text;
                TxtOcrText.Text = UpravitTextProZobrazeni(vysledek.Text);
                PanelOcr.Header = vysledek.PouzitoOcr
                    ? "Text z lokálního OCR — upravený přepis ke kontrole a kopírování"
                    : "Textová vrstva PDF — upravený přepis ke kontrole a kopírování";
                PanelOcr.Visibility = Visibility.Visible;
                UdajeQrPlatby? qrPlatba = null;
                string? chybaQr = null;
                // A QR failure is only noted in the status line; prefilling continues without QR
                // data.
                try
                {
                    qrPlatba = await QrPlatbaPdfSluzba.NacistAsync(dialog.FileName);
                }
                catch (Exception qrEx)
                {
                    chybaQr = " QR kód se nepodařilo načíst: " + qrEx.Message;
                }
                string? upozorneni = await PredvyplnitZOcrAsync(vysledek.Text, qrPlatba);
                string stav = vysledek.PouzitoOcr
                    ? "Text přečetlo místní OCR."
                    : "Text byl načten přímo z PDF bez OCR.";
                // Same VS pattern as in PredvyplnitZOcrAsync, with a labelled VS in the text
                // preferred over the QR one, so the note can tell whether the invoice number
                // equals the VS because no labelled number was found.
                string? variabilniZTexturu = NajitOcr(vysledek.Text, @"(?:variabilní\s+symbol|var\.?\s*symbol|\bVS\b)\s*[:#]?\s*([0-9]{1,20})");
                string? variabilniSymbol = variabilniZTexturu ?? qrPlatba?.VariabilniSymbol;
                string vsPoznamka = NajitCisloDokladu(vysledek.Text) is null &&
                    !string.IsNullOrWhiteSpace(variabilniSymbol) &&
                    string.Equals(TxtEvidencniCislo.Text, variabilniSymbol, StringComparison.OrdinalIgnoreCase)
                        ? " Číslo faktury nebylo zřetelně označeno; jako návrh bylo použito VS."
                        : string.Empty;
                // The QR amount is formatted in Czech culture with two decimals, or reported as
                // not given.
                string qrPoznamka = qrPlatba is null
                    ? " QR Platba nebyla nalezena."
                    : " QR Platba načtena; částka: " + (qrPlatba.Castka?.ToString("N2", CultureInfo.GetCultureInfo("cs-CZ")) ?? "neuvedena") + " Kč." +
                        (qrPlatba.VariabilniSymbol is null ? string.Empty : " VS: " + qrPlatba.VariabilniSymbol + ".");
                string upozorneniPoznamka = upozorneni is null ? string.Empty : " " + upozorneni;
                TxtStavOcr.Text = $"{stav} PDF se do databáze neukládá. Zkontrolujte předvyplněné údaje a položky ověřte podle PDF.{vsPoznamka}{qrPoznamka}{chybaQr}{upozorneniPoznamka}";
            }
            catch (Exception ex)
            {
                TxtStavOcr.Text = "PDF nebylo uloženo; text se nepodařilo rozpoznat.";
                MessageBox.Show("Místní čtení PDF se nepodařilo dokončit:\n" + ex.Message,
                    "Čtení PDF nebylo dokončeno", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds the display copy of the PDF text. Own company name, ICO, DIČ and address are
        /// replaced with placeholders so they are not taken for the supplier's, then label breaks
        /// are added, whitespace collapsed and © signs and www links removed. A null text gives an
        /// empty string.
        /// </summary>
        private string UpravitTextProZobrazeni(string? text)
        {
            string vysledek = text ?? string.Empty;

            // Údaje vlastní firmy se v textu nahradí, aby se nezaměnily za údaje dodavatele.
            if (_mojeFirma is not null)
            {
                vysledek = NahraditUdaje(vysledek, _mojeFirma.Nazev);
                string mojeIco = NormalizovatIco(_mojeFirma.Ico);
                // Only a labelled ICO is masked: with own ICO 12345678, IČO: 12345678 becomes the
                // placeholder, while the bare number elsewhere is kept.
                if (mojeIco.Length > 0)
                    vysledek = Regex.Replace(
                        vysledek,
                        @"(?i)(?<![\p{L}\p{N}])I[ČC]O?(?![\p{L}\p{N}])\s*[:.]?\s*" + Regex.Escape(mojeIco) + @"\b",
                        "[IČO vaší firmy vynecháno]");
                if (!string.IsNullOrWhiteSpace(_mojeFirma.Dic))
                    vysledek = NahraditUdaje(vysledek, _mojeFirma.Dic);
                // The address matches only when the text has street, postcode and city in that
                // order, joined by comma and space; empty parts are left out.
                string mojeAdresa = string.Join(", ", new[]
                {
                    _mojeFirma.Ulice,
                    _mojeFirma.Psc,
                    _mojeFirma.Mesto
                }.Where(h => !string.IsNullOrWhiteSpace(h)));
                vysledek = NahraditUdaje(vysledek, mojeAdresa);
            }

            const string popisek =
                @"číslo\s+(?:faktury|dokladu|objednávky)|faktura|invoice|objednávka|order|" +
                @"datum\s+(?:vystavení|splatnosti|zdanitelného\s+plnění)|vystaveno|splatnost|DUZP|dodavatel|" +
                @"odběratel|IČO|ICO|DIČ|variabilní\s+symbol|var\.?\s*symbol|konstantní\s+symbol|konst\.?\s*symbol|" +
                @"celkem\s+bez\s+(?:DPH|daně)|celkem\s+s\s+DPH|částka\s+k\s+úhradě|základ\s+daně|DPH|" +
                @"bankovní\s+spojení|forma\s+úhrady";

            // Inserts a line break where a known label followed by a colon, hash or equals sign
            // sticks directly to a preceding non-space character, so 12345DIČ: CZ… splits into two
            // lines; a label after a space stays put.
            vysledek = Regex.Replace(vysledek, @"(?i)(?<=\S)(?=(?:" + popisek + @")\s*[:#=])", Environment.NewLine);
            vysledek = Regex.Replace(vysledek, @"[ \t]+", " ");
            // Trims spaces around line breaks and merges runs of them, since \s also matches
            // newlines: a, a blank line and b become two lines a and b.
            vysledek = Regex.Replace(vysledek, @"\s*\r?\n\s*", Environment.NewLine);
            vysledek = Regex.Replace(vysledek, @"(?:©|www\.[^\s]+)", string.Empty, RegexOptions.IgnoreCase);
            return vysledek.Trim();
        }

        /// <summary>
        /// Replaces every literal occurrence of the trimmed value, ignoring case; a blank value
        /// leaves the text unchanged.
        /// </summary>
        private static string NahraditUdaje(string text, string udaj)
        {
            if (string.IsNullOrWhiteSpace(udaj))
                return text;

            return Regex.Replace(
                text,
                Regex.Escape(udaj.Trim()),
                "[údaj vaší firmy vynechán]",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private void BtnVybratTextOcr_Click(object sender, RoutedEventArgs e)
        {
            TxtOcrText.Focus();
            TxtOcrText.SelectAll();
        }

        private void BtnKopirovatTextOcr_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selection when there is one, otherwise the whole text; clipboard errors
            // are reported instead of propagating.
            string text = string.IsNullOrEmpty(TxtOcrText.SelectedText)
                ? TxtOcrText.Text
                : TxtOcrText.SelectedText;

            if (string.IsNullOrEmpty(text)) return;

            try
            {
                Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Text se nepodařilo zkopírovat do schránky:\n" + ex.Message,
                    "Kopírování se nezdařilo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the form from the PDF text and QR data and returns warnings for the status line,
        /// or null. Number, symbols and order number fill only empty boxes, the ICO replaces an
        /// empty or own ICO, and found dates overwrite the pickers. Then come the supplier lookup
        /// and the learned rule, which may change fields again.
        /// </summary>
        private async Task<string?> PredvyplnitZOcrAsync(string? text, UdajeQrPlatby? qrPlatba)
        {
            string? variabilniSymbol = NajitOcr(text, @"(?:variabilní\s+symbol|var\.?\s*symbol|\bVS\b)\s*[:#]?\s*([0-9]{1,20})")
                ?? qrPlatba?.VariabilniSymbol;
            // The company's own ICO is excluded from the candidates; a single candidate is used,
            // several produce the warning at the end instead of a guess.
            List<string> icoKandidaty = IdentifikaceDodavateleSluzba.NajitIcoKandidaty(text, _mojeIco);
            string? ico = icoKandidaty.Count == 1 ? icoKandidaty[0] : null;
            // Without a labelled invoice number, the VS is proposed as the supplier's number.
            string? cisloDokladu = NajitCisloDokladu(text) ?? variabilniSymbol;

            if (string.IsNullOrWhiteSpace(TxtEvidencniCislo.Text) && cisloDokladu is not null)
                TxtEvidencniCislo.Text = cisloDokladu;
            if (string.IsNullOrWhiteSpace(TxtVariabilniSymbol.Text) && variabilniSymbol is not null)
                TxtVariabilniSymbol.Text = variabilniSymbol;
            if (string.IsNullOrWhiteSpace(TxtKonstantniSymbol.Text))
            {
                // Konstantní symbol se převezme z QR Platby, kde je samostatným údajem.
                if (qrPlatba?.KonstantniSymbol is not null)
                    TxtKonstantniSymbol.Text = qrPlatba.KonstantniSymbol;
            }
            if ((string.IsNullOrWhiteSpace(TxtDodavatelIco.Text) || NormalizovatIco(TxtDodavatelIco.Text) == _mojeIco) && ico is not null)
                TxtDodavatelIco.Text = ico;

            // Order number: after a label, 2 to 32 characters starting with a letter or digit.
            string? cisloObjednavky = NajitOcr(text, @"(?:číslo\s+objednávky|objednávka\s*(?:č\.?|číslo)|order\s*(?:no\.?|number))\s*[:#=\-]?\s*([A-Z0-9][A-Z0-9./_-]{1,31})");
            if (string.IsNullOrWhiteSpace(TxtCisloObjednavky.Text) && cisloObjednavky is not null)
                TxtCisloObjednavky.Text = cisloObjednavky;

            // DIČ candidates are CZ plus 8 to 10 digits, uppercased, deduplicated and without the
            // company's own DIČ; two are enough to know whether one is unique.
            List<string> dicKandidaty = Regex
                .Matches(text ?? string.Empty, @"(?<![\p{L}\p{N}])DIČ\s*[:.]?\s*(CZ[0-9]{8,10})(?![0-9])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Select(m => m.Groups[1].Value.ToUpperInvariant())
                .Distinct()
                .Where(d => !string.Equals(d, _mojeFirma?.Dic?.Trim(), StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToList();
            string? dicDodavatele = dicKandidaty.Count == 1 ? dicKandidaty[0] : null;
            // The DIČ is filled only when the unique candidate is CZ followed by the ICO in the
            // form, so ICO 12345678 accepts CZ12345678 and nothing else.
            if (string.IsNullOrWhiteSpace(TxtDodavatelDic.Text) && dicDodavatele is not null && ico is not null
                && IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text) == ico
                && dicDodavatele == "CZ" + ico)
            {
                TxtDodavatelDic.Text = dicDodavatele;
            }

            // Dates found next to their labels overwrite the pickers even when already set; text
            // that fails to parse in Czech culture leaves the picker unchanged.
            NastavitDatumOcr(text, @"(?:datum\s+vystavení|vystaveno)\s*[:\-]?\s*(\d{1,2}[./-]\d{1,2}[./-]\d{2,4})", DpDatumVystaveni);
            NastavitDatumOcr(text, @"(?:datum\s+splatnosti|splatnost)\s*[:\-]?\s*(\d{1,2}[./-]\d{1,2}[./-]\d{2,4})", DpDatumSplatnosti);
            NastavitDatumOcr(text, @"(?:DUZP|datum\s+zdanitelného\s+plnění)\s*[:\-]?\s*(\d{1,2}[./-]\d{1,2}[./-]\d{2,4})", DpDatumDuzp);

            // Faktura stále vyžaduje alespoň jeden rozepsaný řádek, jinak by nebyla uložitelná.
            // OCR nemusí u každé kopie PDF zachytit celou tabulku položek, ale obvykle spolehlivě vrací
            // celkovou částku. Pokud ji neumíme dohledat, nepřidáváme nijak netransparentní nulu.
            if (_polozky.Count == 0)
            {
                // Only totals with two decimals are found; for the total with VAT, the QR amount
                // serves as fallback.
                decimal? sumaBezDph = NajitCastkuOcr(text, @"celkem\s+bez\s+(?:daně|DPH)");
                decimal? sumaSDph = NajitCastkuOcr(text, @"celkem\s+s\s+DPH|částka\s+k\s+úhradě") ?? qrPlatba?.Castka;

                // A non-payer gets one summary item holding the total with VAT. A payer gets one
                // only when a positive base and a total not below it yield a known rate: base 1000
                // and total 1150 give 15. Without an agenda neither branch runs.
                if (_agenda?.JePlatceDph == false && sumaSDph is > 0m)
                {
                    _polozky.Add(new PolozkaPrijateFaktury
                    {
                        Poradi = 1,
                        Popis = "Souhrn částek z PDF – ověřte podle dokladu",
                        Mnozstvi = 1m,
                        Jednotka = "souhrn",
                        CenaZaJednotkuBezDph = sumaSDph.Value,
                        SazbaDph = 0
                    });
                    PrepoctitSouhrn();
                }
                else if (_agenda?.JePlatceDph == true && sumaBezDph is > 0m and var zaklad
                    && sumaSDph is >= 0m and { } celkem && celkem >= zaklad)
                {
                    int sazba = (int)Math.Round((celkem - zaklad) / zaklad * 100m, MidpointRounding.AwayFromZero);
                    if (sazba is 0 or 10 or 12 or 15 or 21)
                    {
                        _polozky.Add(new PolozkaPrijateFaktury
                        {
                            Poradi = 1,
                            Popis = "Souhrn částek z PDF – ověřte a případně rozepište položky",
                            Mnozstvi = 1m,
                            Jednotka = "souhrn",
                            CenaZaJednotkuBezDph = zaklad,
                            SazbaDph = sazba
                        });
                        GridPolozky.Items.Refresh();
                        PrepoctitSouhrn();
                    }
                }
            }

            // The supplier lookup runs before the learned rule, because the rule lookup uses the
            // contact and ICO it may have filled; both warnings are joined into one text.
            string? upozorneni = await DoplnitDodavateleAsync();
            string? upozorneniUceni = AplikovatNaucenePravidlo(text);
            if (upozorneniUceni is not null)
                upozorneni = string.IsNullOrWhiteSpace(upozorneni)
                    ? upozorneniUceni
                    : upozorneni + " " + upozorneniUceni;

            AktualizovatDostupnostTlacitkaNaucit();

            // The multiple-ICO warning is placed first, ahead of the other warnings.
            if (icoKandidaty.Count > 1)
                upozorneni = "V PDF bylo nalezeno více různých IČ; dodavatele ověřte a vyberte ručně." +
                    (upozorneni is null ? "" : " " + upozorneni);

            return upozorneni;
        }

        /// <summary>
        /// Completes the supplier from the typed ICO and returns a warning or null. The address
        /// book is searched first, and only when it has no match is ARES queried; either way only
        /// empty fields are filled. An own or invalid ICO returns null, and a selected contact with
        /// another ICO returns a warning; exceptions other than the three caught propagate to the
        /// caller.
        /// </summary>
        private async Task<string?> DoplnitDodavateleAsync()
        {
            string? ico = IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text);
            if (ico is null || ico == IdentifikaceDodavateleSluzba.PlatneIco(_mojeIco))
            {
                return null;
            }
            Kontakt? puvodniKontakt = CmbDodavatele.SelectedItem as Kontakt;
            if (puvodniKontakt is not null
                && IdentifikaceDodavateleSluzba.PlatneIco(puvodniKontakt.Ico) != ico)
            {
                return "Vybraný kontakt neodpovídá zadanému IČO; zkontrolujte dodavatele nebo zrušte výběr kontaktu.";
            }

            List<Kontakt> shody = (CmbDodavatele.ItemsSource as IEnumerable<Kontakt>
                                   ?? Array.Empty<Kontakt>())
                .Where(k => IdentifikaceDodavateleSluzba.PlatneIco(k.Ico) == ico)
                .ToList();
            if (shody.Count > 1)
            {
                return "V adresáři je více kontaktů se stejným IČO; vyberte dodavatele ručně.";
            }

            if (shody.Count == 1)
            {
                Kontakt kontakt = shody[0];
                TxtHledatKontakt.Clear();
                // The named handler is detached so selecting the contact only fills empty fields
                // instead of overwriting the PDF values.
                CmbDodavatele.SelectionChanged -= CmbDodavatele_SelectionChanged;
                CmbDodavatele.SelectedItem = kontakt;
                CmbDodavatele.SelectionChanged += CmbDodavatele_SelectionChanged;
                if (string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text)) TxtDodavatelNazev.Text = kontakt.Nazev;
                if (string.IsNullOrWhiteSpace(TxtDodavatelDic.Text)) TxtDodavatelDic.Text = kontakt.Dic ?? "";
                if (string.IsNullOrWhiteSpace(TxtDodavatelUlice.Text)) TxtDodavatelUlice.Text = kontakt.Ulice;
                if (string.IsNullOrWhiteSpace(TxtDodavatelMesto.Text)) TxtDodavatelMesto.Text = kontakt.Mesto;
                if (string.IsNullOrWhiteSpace(TxtDodavatelPsc.Text)) TxtDodavatelPsc.Text = kontakt.Psc;
                return null;
            }

            SubjektAres? subjekt;
            try
            {
                subjekt = await AresSluzba.NacistPodleIcoAsync(ico);
            }
            catch (HttpRequestException ex)
            {
                return "Dodavatele se nepodařilo dohledat v ARES: " + ex.Message;
            }
            catch (TaskCanceledException ex)
            {
                return "Vyhledávání dodavatele v ARES vypršelo: " + ex.Message;
            }
            catch (System.Text.Json.JsonException ex)
            {
                return "ARES vrátil neplatnou odpověď: " + ex.Message;
            }

            // Checked before the null result, so an ICO or contact changed during the request
            // discards the answer even when it found nothing.
            if (IdentifikaceDodavateleSluzba.PlatneIco(TxtDodavatelIco.Text) != ico
                || !ReferenceEquals(CmbDodavatele.SelectedItem, puvodniKontakt))
            {
                return "Dodavatel se během vyhledávání změnil; údaje z ARES nebyly použity.";
            }
            if (subjekt is null) return "ARES nenašel subjekt s IČO " + ico + ".";
            if (string.IsNullOrWhiteSpace(TxtDodavatelNazev.Text)) TxtDodavatelNazev.Text = subjekt.Nazev;
            if (string.IsNullOrWhiteSpace(TxtDodavatelDic.Text)) TxtDodavatelDic.Text = subjekt.Dic ?? string.Empty;
            if (string.IsNullOrWhiteSpace(TxtDodavatelUlice.Text)) TxtDodavatelUlice.Text = subjekt.Ulice;
            if (string.IsNullOrWhiteSpace(TxtDodavatelMesto.Text)) TxtDodavatelMesto.Text = subjekt.Mesto;
            if (string.IsNullOrWhiteSpace(TxtDodavatelPsc.Text)) TxtDodavatelPsc.Text = subjekt.Psc;
            return null;
        }

        private static string? NajitCisloDokladu(string? text)
        {
            // Hledá se jen výslovně označené číslo dokladu; variabilní symbol se eviduje zvlášť.
            foreach (string pattern in new[]
            {
                @"(?:číslo\s+(?:daňového\s+|dodavatelského\s+)?(?:dokladu|faktury)|(?<![\p{L}\p{N}])č\.?\s*(?:faktury|dokladu)?|faktura\s*[-–:]?\s*(?:č\.?|číslo)|invoice\s*(?:no\.?|number)|document\s*(?:no\.?|number))\s*[:#=\-]?\s*([A-Z0-9][A-Z0-9./_-]{2,31})"
            })
            {
                // The candidate must contain a digit and must not be just the label IČO, DIČ or
                // VS.
                string? kandidat = NajitOcr(text, pattern);
                // Kandidát musí obsahovat číslici a nesmí být samotným popiskem IČO, DIČ nebo VS.
                if (kandidat is not null && kandidat.Any(char.IsDigit)
                    && !Regex.IsMatch(kandidat, "^(?:IČO|DIČ|VS)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    return kandidat;
            }

            return null;
        }

        /// <summary>
        /// Keeps digits only, so CZ 123 45 gives 12345 and null gives an empty string.
        /// </summary>
        private static string NormalizovatIco(string? hodnota)
            => new((hodnota ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>
        /// Finds the first amount after the given label and parses it in invariant culture.
        /// Whitespace is removed; when a comma is present, dots count as thousand separators and
        /// the comma as the decimal point, so 12 345,50 and 12.345,50 give 12345.50, while 1234.56
        /// is read as it stands.
        /// </summary>
        private static decimal? NajitCastkuOcr(string? text, string popisek)
        {
            var m = Regex.Match(
                text ?? string.Empty,
                @"(?:" + popisek + @")\s*[:=]?\s*([0-9][0-9 .\u00A0]*[,.][0-9]{2})",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            if (!m.Success)
                return null;

            string raw = Regex.Replace(m.Groups[1].Value, @"\s", string.Empty);
            raw = raw.Contains(',') ? raw.Replace(".", string.Empty).Replace(',', '.') : raw;
            return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal hodnota)
                ? hodnota : null;
        }

        /// <summary>
        /// Returns capture group 1 of the first match, trimmed, ignoring case; a null text simply
        /// never matches.
        /// </summary>
        private static string? NajitOcr(string? text, string pattern)
        {
            var m = Regex.Match(text ?? string.Empty, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        private static void NastavitDatumOcr(string? text, string pattern, DatePicker pole)
        {
            string? raw = NajitOcr(text, pattern);
            if (raw is not null && DateTime.TryParse(raw, CultureInfo.GetCultureInfo("cs-CZ"), DateTimeStyles.None, out DateTime datum))
                pole.SelectedDate = datum;
        }

        private void BtnOtevritPrilohu_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to open before a PDF has been picked.
            if (string.IsNullOrWhiteSpace(_cestaNactenehoPdf)) return;

            try
            {
                // Otevře se původní vybraný soubor PDF, nikoli jeho kopie.
                if (!File.Exists(_cestaNactenehoPdf))
                    throw new FileNotFoundException("Původní PDF již není v původním umístění.", _cestaNactenehoPdf);
                // The file is handed to the shell, so the system's PDF viewer opens it; a file
                // moved after loading is reported instead.
                Process.Start(new ProcessStartInfo(_cestaNactenehoPdf) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Přílohu se nepodařilo otevřít:\n" + ex.Message, "Chyba přílohy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closing without DialogResult tells the caller nothing was saved.
        /// </summary>
        private void BtnStorno_Click(object sender, RoutedEventArgs e) => Close();
    }
}
