/*
 * Lets the user browse, edit, preview and manage print templates grouped by document type. The
 * tree holds one group per entry in Typy, and each template item carries its template in Tag.
 * Selecting an item copies that template into aktualni and fills the form from it. Every edit sets
 * zmeneno and restarts a 500 ms timer, whose tick validates the form through ZFormulare and
 * renders PNG pages on a background task. Save, create, set-default and delete write through a
 * fresh database context, refresh the template cache and rebuild the tree. The nacitam flag
 * suppresses change handlers while code is filling controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;

namespace Účetní.Okna;

public partial class SablonyTiskuOkno : Window
{
    /// <summary>
    /// Each entry's Typ is the stored TypDokladu value and Nazev is the group caption; the array
    /// order is the order of groups in the tree, and Vytvorit accepts only types listed here.
    /// </summary>
    private static readonly (string Typ, string Nazev)[] Typy =
[
        ("Faktura", "Vydané faktury"),
        ("ZalohovaFaktura", "Zálohové / Proforma faktury"),
        ("Dobropis", "Dobropisy"),
        ("VydanaObjednavka", "Vydané objednávky"),
        ("PrijataObjednavka", "Přijaté objednávky"),
        ("DodaciList", "Dodací listy"),
        ("PokladniDoklad", "Pokladní doklady"),
        ("SkladovaPrijemka", "Skladové příjemky"),
        ("SkladovaVydejka", "Skladové výdejky"),
        ("ServisniPrijem", "Servis – příjmový protokol"),
        ("ServisniVyjadreni", "Servis – vyjádření / předání")
    ];
    /// <summary>
    /// Debounce timer: each edit restarts it, so rendering starts only after 500 ms without further
    /// changes.
    /// </summary>
    private readonly DispatcherTimer casovac = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Allows only one preview render at a time; a later tick waits here and then rechecks the
    /// version before rendering.
    /// </summary>
    private readonly SemaphoreSlim zamkNahledu = new(1, 1);
    /// <summary>
    /// Working copy of the selected template, never the instance stored in the tree item's Tag;
    /// null when nothing is selected.
    /// </summary>
    private TiskovaSablona? aktualni;
    private System.Windows.Controls.TreeViewItem? vybranaPolozka;
    /// <summary>
    /// Starts true so change events raised while InitializeComponent builds the controls are
    /// ignored.
    /// </summary>
    private bool nacitam = true;
    private bool zmeneno;
    private bool zavreno;
    /// <summary>
    /// Bumped on every scheduled preview and on close; a render whose captured value no longer
    /// matches is discarded.
    /// </summary>
    private int verzeNahledu;

    public SablonyTiskuOkno()
    {
        InitializeComponent();
        casovac.Tick += Nahled_Tick;
        Closing += Okno_Closing;
        // Bumping the version makes any render still in flight drop its result instead of touching
        // the closed window.
        Closed += (_, _) =>
        {
            zavreno = true;
            casovac.Stop();
            verzeNahledu++;
        };
        // Cleared before loading because NacistStrom sets it again itself, and the final selection
        // must reach Strom_SelectedItemChanged.
        nacitam = false;
        try { NacistStrom(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Chyba načtení šablon",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // A window that cannot load its templates closes as soon as it has loaded, after
            // showing the error.
            Loaded += (_, _) => Close();
        }
    }

    /// <summary>
    /// Field-by-field copy, so form edits and validation never change the object held in the tree
    /// item or passed in.
    /// </summary>
    private static TiskovaSablona Kopie(TiskovaSablona s) => new()
    {
        Id = s.Id,
        Nazev = s.Nazev,
        TypDokladu = s.TypDokladu,
        JeVychozi = s.JeVychozi,
        StylRozvrzeni = s.StylRozvrzeni,
        HlavniBarvaHex = s.HlavniBarvaHex,
        VelikostPisma = s.VelikostPisma,
        ZobrazitLogo = s.ZobrazitLogo,
        PoziceLoga = s.PoziceLoga,
        VelikostLoga = s.VelikostLoga,
        PosunLogaX = s.PosunLogaX,
        PosunLogaY = s.PosunLogaY,
        ZobrazitRazitko = s.ZobrazitRazitko,
        RazitkoPozice = s.RazitkoPozice,
        PosunRazitkaX = s.PosunRazitkaX,
        PosunRazitkaY = s.PosunRazitkaY,
        ZobrazitQrPlatbu = s.ZobrazitQrPlatbu,
        PosunQrX = s.PosunQrX,
        PosunQrY = s.PosunQrY,
        PosunAdresyFirmyX = s.PosunAdresyFirmyX,
        PosunAdresyFirmyY = s.PosunAdresyFirmyY,
        PosunAdresyProtistranyX = s.PosunAdresyProtistranyX,
        PosunAdresyProtistranyY = s.PosunAdresyProtistranyY,
        MezeraPredTabulkou = s.MezeraPredTabulkou,
        ZobrazitBankovniUdaje = s.ZobrazitBankovniUdaje,
        ZobrazitPoznamku = s.ZobrazitPoznamku,
        NadpisDokladu = s.NadpisDokladu,
        UvodniText = s.UvodniText,
        TextPaticky = s.TextPaticky,
        RozvrzeniHlavicky = s.RozvrzeniHlavicky,
        ZobrazitKontaktyDodavatele = s.ZobrazitKontaktyDodavatele,
        OddelitDodavateleAOdberateleRameckem = s.OddelitDodavateleAOdberateleRameckem,
        StylPopiskuHodnot = s.StylPopiskuHodnot,
        PismoRodina = s.PismoRodina,
        ZvyraznitCelkovouCastku = s.ZvyraznitCelkovouCastku,
        ZebraRadkyTabulky = s.ZebraRadkyTabulky,
        StylOhraniceniTabulky = s.StylOhraniceniTabulky,
        VelikostPismaPaticky = s.VelikostPismaPaticky,
        PatickaTucne = s.PatickaTucne,
        BarvaTextuPaticky = s.BarvaTextuPaticky,
        OddelovaciCaraNadPatickou = s.OddelovaciCaraNadPatickou,
        PoziceQrKodu = s.PoziceQrKodu,
        VelikostQrKodu = s.VelikostQrKodu,
        BarvaCelkemKUhrade = s.BarvaCelkemKUhrade,
        ZobrazitKonecnehoPrijemce = s.ZobrazitKonecnehoPrijemce,
        ZobrazitRekapitulaciPlateb = s.ZobrazitRekapitulaciPlateb,
        ZobrazitPotvrzeniPrevzeti = s.ZobrazitPotvrzeniPrevzeti,
        TextDodaciListADolozky = s.TextDodaciListADolozky,
        ZobrazitPatickuVytiskl = s.ZobrazitPatickuVytiskl,
        ZobrazitDolozku = s.ZobrazitDolozku,
        RozsireneUdajeFaktury = s.RozsireneUdajeFaktury,
        StylHlavickyTabulky = s.StylHlavickyTabulky
    };

    /// <summary>
    /// Rebuilds the tree from the cache or database and picks what to select. A matching template
    /// id wins. Otherwise a matching type group is selected. With neither argument, the first
    /// template found is selected. Example: NacistStrom(7) selects template 7 wherever it sits.
    /// NacistStrom() selects the first template of the first group that has one.
    /// </summary>
    private void NacistStrom(int? vybratId = null, string? vybratTyp = null)
    {
        var sablony = MezipametSablonSluzba.NacistVseZRamNeboDb();
        // Suppresses selection events while items are cleared and added; the chosen item is
        // selected only after the flag is reset.
        nacitam = true;
        Strom.Items.Clear();
        System.Windows.Controls.TreeViewItem? vybrat = null;
        foreach (var (typ, nazev) in Typy)
        {
            var skupina = new System.Windows.Controls.TreeViewItem { Header = nazev, Tag = typ, IsExpanded = true };
            Strom.Items.Add(skupina);
            if (vybratTyp == typ) vybrat = skupina;
            foreach (var s in sablony.Where(s => s.TypDokladu == typ))
            {
                var polozka = new System.Windows.Controls.TreeViewItem
                {
                    Header = (s.JeVychozi ? "⭐ " : "") + s.Nazev,
                    Tag = s
                };
                skupina.Items.Add(polozka);
                if (s.Id == vybratId) vybrat = polozka;
                // Only when both arguments are null, the first template encountered becomes the
                // fallback selection; later items do not replace it.
                vybrat ??= vybratId is null && vybratTyp is null ? polozka : vybrat;
            }
        }
        vybranaPolozka = null;
        nacitam = false;
        // Setting IsSelected raises SelectedItemChanged, which calls Vybrat; with nothing to
        // select, Vybrat(null) clears the form explicitly.
        if (vybrat is not null) vybrat.IsSelected = true;
        else Vybrat(null);
    }

    /// <summary>
    /// Returns true when there are no unsaved edits or the user agrees to discard them.
    /// </summary>
    private bool PotvrditZtratu()
    {
        return !zmeneno || MessageBox.Show(this, "Šablona obsahuje neuložené změny. Zahodit změny?",
            "Neuložené změny", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// On refusal the previous item is reselected under the nacitam guard, so that reselection does
    /// not re-enter this handler and ask again.
    /// </summary>
    private void Strom_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (nacitam) return;
        var polozka = e.NewValue as System.Windows.Controls.TreeViewItem;
        if (!PotvrditZtratu())
        {
            nacitam = true;
            if (vybranaPolozka is not null) vybranaPolozka.IsSelected = true;
            nacitam = false;
            return;
        }
        Vybrat(polozka);
    }

    /// <summary>
    /// Loads the form from a copy of the item's template. A group node or null leaves aktualni null
    /// and disables the parameter panel. The whole fill runs with nacitam set so ParametrZmenen
    /// does not mark the fresh template as changed.
    /// </summary>
    private void Vybrat(System.Windows.Controls.TreeViewItem? polozka)
    {
        vybranaPolozka = polozka;
        aktualni = (polozka?.Tag as TiskovaSablona) is { } s ? Kopie(s) : null;
        zmeneno = false;
        nacitam = true;
        PanelParametry.IsEnabled = aktualni is not null;
        if (aktualni is not null)
        {
            TxtNazev.Text = aktualni.Nazev;
            CmbStyl.SelectedValue = aktualni.StylRozvrzeni;
            TxtBarva.Text = aktualni.HlavniBarvaHex;
            CmbBarva.SelectedValue = aktualni.HlavniBarvaHex;
            // Numbers are written with the invariant culture because ZFormulare parses them back
            // with the invariant culture.
            VybratObsah(CmbPismo, aktualni.VelikostPisma.ToString(CultureInfo.InvariantCulture));
            ChkLogo.IsChecked = aktualni.ZobrazitLogo;
            VybratObsah(CmbPozice, aktualni.PoziceLoga);
            TxtLogo.Text = aktualni.VelikostLoga.ToString(CultureInfo.InvariantCulture);
            TxtPosunLogaX.Text = aktualni.PosunLogaX.ToString(CultureInfo.InvariantCulture);
            TxtPosunLogaY.Text = aktualni.PosunLogaY.ToString(CultureInfo.InvariantCulture);
            ChkRazitko.IsChecked = aktualni.ZobrazitRazitko;
            CmbPoziceRazitka.SelectedValue = aktualni.RazitkoPozice;
            TxtPosunRazitkaX.Text = aktualni.PosunRazitkaX.ToString(CultureInfo.InvariantCulture);
            TxtPosunRazitkaY.Text = aktualni.PosunRazitkaY.ToString(CultureInfo.InvariantCulture);
            ChkQr.IsChecked = aktualni.ZobrazitQrPlatbu;
            ChkBanka.IsChecked = aktualni.ZobrazitBankovniUdaje;
            ChkPoznamka.IsChecked = aktualni.ZobrazitPoznamku;
            TxtNadpis.Text = aktualni.NadpisDokladu;
            TxtUvod.Text = aktualni.UvodniText ?? "";
            TxtPaticka.Text = aktualni.TextPaticky ?? "";
            CmbHlavicka.SelectedValue = aktualni.RozvrzeniHlavicky;
            ChkKontakty.IsChecked = aktualni.ZobrazitKontaktyDodavatele;
            ChkRamecky.IsChecked = aktualni.OddelitDodavateleAOdberateleRameckem;
            CmbZvyrazneni.SelectedValue = aktualni.StylPopiskuHodnot;
            VybratObsah(CmbRodina, aktualni.PismoRodina);
            ChkCelkem.IsChecked = aktualni.ZvyraznitCelkovouCastku;
            ChkZebra.IsChecked = aktualni.ZebraRadkyTabulky;
            CmbOhraniceni.SelectedValue = aktualni.StylOhraniceniTabulky;
            VybratObsah(CmbPismoPaticky, aktualni.VelikostPismaPaticky.ToString(CultureInfo.InvariantCulture));
            ChkPatickaTucne.IsChecked = aktualni.PatickaTucne;
            CmbBarvaPaticky.SelectedValue = aktualni.BarvaTextuPaticky;
            ChkCaraPaticky.IsChecked = aktualni.OddelovaciCaraNadPatickou;
            CmbPoziceQr.SelectedValue = aktualni.PoziceQrKodu;
            TxtVelikostQr.Text = aktualni.VelikostQrKodu.ToString(CultureInfo.InvariantCulture);
            TxtPosunQrX.Text = aktualni.PosunQrX.ToString(CultureInfo.InvariantCulture);
            TxtPosunQrY.Text = aktualni.PosunQrY.ToString(CultureInfo.InvariantCulture);
            TxtPosunAdresyFirmyX.Text = aktualni.PosunAdresyFirmyX.ToString(CultureInfo.InvariantCulture);
            TxtPosunAdresyFirmyY.Text = aktualni.PosunAdresyFirmyY.ToString(CultureInfo.InvariantCulture);
            TxtPosunAdresyProtistranyX.Text = aktualni.PosunAdresyProtistranyX.ToString(CultureInfo.InvariantCulture);
            TxtPosunAdresyProtistranyY.Text = aktualni.PosunAdresyProtistranyY.ToString(CultureInfo.InvariantCulture);
            TxtMezeraPredTabulkou.Text = aktualni.MezeraPredTabulkou.ToString(CultureInfo.InvariantCulture);
            TxtBarvaCelkem.Text = aktualni.BarvaCelkemKUhrade ?? "";
            // Picks the preset colour entry that matches the text, or the custom entry when none
            // does.
            VybratBarvuCelkem(CmbBarvaCelkem, TxtBarvaCelkem.Text);
            AktualizovatVzorekBarvyCelkem();
            ChkPrijemce.IsChecked = aktualni.ZobrazitKonecnehoPrijemce;
            ChkRekapitulace.IsChecked = aktualni.ZobrazitRekapitulaciPlateb;
            ChkPrevzeti.IsChecked = aktualni.ZobrazitPotvrzeniPrevzeti;
            ChkVytiskl.IsChecked = aktualni.ZobrazitPatickuVytiskl;
            TxtDolozka.Text = aktualni.TextDodaciListADolozky ?? "";
            ChkDolozka.IsChecked = aktualni.ZobrazitDolozku;
            ChkRozsirene.IsChecked = aktualni.RozsireneUdajeFaktury;
            CmbHlavickaTabulky.SelectedValue = aktualni.StylHlavickyTabulky;
        }
        nacitam = false;
        AktualizovatDostupnost();
        NaplanovatNahled();
    }

    /// <summary>
    /// Selects the ComboBoxItem whose Content string equals the value; with no match the selection
    /// becomes null, and ZFormulare later rejects it.
    /// </summary>
    private static void VybratObsah(System.Windows.Controls.ComboBox combo, string hodnota)
    {
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Content == hodnota);
    }

    /// <summary>
    /// Parses a non-negative whole number of points with an inclusive upper bound, 24 by default.
    /// For example "30" fails for a logo offset but passes for the 60 pt gap before the table.
    /// </summary>
    private static int NacistPosun(System.Windows.Controls.TextBox pole, string popis, int maximum = 24)
    {
        if (!int.TryParse(pole.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hodnota) ||
            hodnota < 0 || hodnota > maximum)
            throw new ArgumentException($"Relativní odsazení {popis} musí být celé číslo od 0 do {maximum} pt.");
        return hodnota;
    }

    /// <summary>
    /// Matches preset tags case-insensitively, so "#ff0000" selects a "#FF0000" entry. Anything
    /// unmatched selects the item tagged "Vlastni", and First throws if the combo has no such item.
    /// </summary>
    private static void VybratBarvuCelkem(System.Windows.Controls.ComboBox combo, string hodnota)
    {
        var barva = hodnota.Trim();
        var vybrana = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
            i.Tag is string tag && tag != "Vlastni" && string.Equals(tag, barva, StringComparison.OrdinalIgnoreCase));
        if (vybrana is null)
            vybrana = combo.Items.OfType<ComboBoxItem>().First(i => Equals(i.Tag, "Vlastni"));
        combo.SelectedItem = vybrana;
    }

    /// <summary>
    /// Shows the total-amount colour, or falls back to the main colour when the total field is
    /// blank; text that is not #RRGGBB leaves the swatch transparent.
    /// </summary>
    private void AktualizovatVzorekBarvyCelkem()
    {
        var barva = string.IsNullOrWhiteSpace(TxtBarvaCelkem.Text) ? TxtBarva.Text.Trim() : TxtBarvaCelkem.Text.Trim();
        VzorekBarvyCelkem.Background = Regex.IsMatch(barva, "^#[0-9a-fA-F]{6}$")
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(barva))
            : Brushes.Transparent;
    }

    /// <summary>
    /// Builds a validated copy of aktualni from the controls, keeping Id, TypDokladu and JeVychozi
    /// from the copy. The first invalid field throws with a user-facing message. The preview tick
    /// shows that message in TxtChyba, and save shows it through Chyba.
    /// </summary>
    private TiskovaSablona ZFormulare()
    {
        if (aktualni is null) throw new InvalidOperationException("Vyberte tiskovou šablonu.");
        var s = Kopie(aktualni);
        s.Nazev = TxtNazev.Text.Trim();
        if (string.IsNullOrWhiteSpace(s.Nazev)) throw new ArgumentException("Zadejte název šablony.");
        s.StylRozvrzeni = CmbStyl.SelectedValue as string ?? throw new ArgumentException("Vyberte styl rozvržení.");
        // The classic layout is accepted only for the three invoice-like types;
        // AktualizovatDostupnost applies the same type check in the UI.
        if (s.StylRozvrzeni == "KlasickyMoneyS3" &&
            s.TypDokladu is not ("Faktura" or "ZalohovaFaktura" or "Dobropis"))
            throw new ArgumentException("Klasický formulář je určen pouze pro faktury, zálohové faktury a dobropisy.");
        s.HlavniBarvaHex = TxtBarva.Text.Trim();
        if (!Regex.IsMatch(s.HlavniBarvaHex, "^#[0-9a-fA-F]{6}$")) throw new ArgumentException("Barva musí být ve formátu #RRGGBB.");
        if (!int.TryParse((CmbPismo.SelectedItem as ComboBoxItem)?.Content?.ToString(), CultureInfo.InvariantCulture,
                out var pismo)) throw new ArgumentException("Vyberte velikost písma.");
        s.VelikostPisma = pismo;
        // Logo width must lie in 20–250 inclusive; "19" or non-numeric text is rejected.
        if (!int.TryParse(TxtLogo.Text, CultureInfo.InvariantCulture, out var logo) || logo < 20 || logo > 250)
            throw new ArgumentException("Šířka loga musí být číslo od 20 do 250.");
        s.VelikostLoga = logo;
        s.PoziceLoga = (CmbPozice.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? throw new ArgumentException("Vyberte pozici loga.");
        s.PosunLogaX = NacistPosun(TxtPosunLogaX, "logo vodorovně");
        s.PosunLogaY = NacistPosun(TxtPosunLogaY, "logo svisle");
        s.ZobrazitLogo = ChkLogo.IsChecked == true;
        s.ZobrazitRazitko = ChkRazitko.IsChecked == true;
        s.RazitkoPozice = CmbPoziceRazitka.SelectedValue as string ?? throw new ArgumentException("Vyberte umístění razítka.");
        s.PosunRazitkaX = NacistPosun(TxtPosunRazitkaX, "razítko vodorovně");
        s.PosunRazitkaY = NacistPosun(TxtPosunRazitkaY, "razítko svisle");
        s.ZobrazitQrPlatbu = ChkQr.IsChecked == true;
        s.ZobrazitBankovniUdaje = ChkBanka.IsChecked == true;
        s.ZobrazitPoznamku = ChkPoznamka.IsChecked == true;
        s.NadpisDokladu = TxtNadpis.Text;
        s.UvodniText = TxtUvod.Text;
        s.TextPaticky = TxtPaticka.Text;
        s.RozvrzeniHlavicky = CmbHlavicka.SelectedValue as string ?? throw new ArgumentException("Vyberte rozvržení hlavičky.");
        s.ZobrazitKontaktyDodavatele = ChkKontakty.IsChecked == true;
        s.OddelitDodavateleAOdberateleRameckem = ChkRamecky.IsChecked == true;
        s.StylPopiskuHodnot = CmbZvyrazneni.SelectedValue as string ?? throw new ArgumentException("Vyberte zvýraznění údajů.");
        s.PismoRodina = (CmbRodina.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? throw new ArgumentException("Vyberte rodinu písma.");
        s.ZvyraznitCelkovouCastku = ChkCelkem.IsChecked == true;
        s.ZebraRadkyTabulky = ChkZebra.IsChecked == true;
        s.StylOhraniceniTabulky = CmbOhraniceni.SelectedValue as string ?? throw new ArgumentException("Vyberte ohraničení tabulky.");
        if (!int.TryParse((CmbPismoPaticky.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                CultureInfo.InvariantCulture, out var pismoPaticky))
            throw new ArgumentException("Vyberte velikost písma patičky.");
        s.VelikostPismaPaticky = pismoPaticky;
        s.PatickaTucne = ChkPatickaTucne.IsChecked == true;
        s.BarvaTextuPaticky = CmbBarvaPaticky.SelectedValue as string ?? throw new ArgumentException("Vyberte barvu patičky.");
        s.OddelovaciCaraNadPatickou = ChkCaraPaticky.IsChecked == true;
        s.PoziceQrKodu = CmbPoziceQr.SelectedValue as string ?? throw new ArgumentException("Vyberte pozici QR kódu.");
        // QR size must lie in 75–180 inclusive.
        if (!int.TryParse(TxtVelikostQr.Text, CultureInfo.InvariantCulture, out var qr) || qr < 75 || qr > 180)
            throw new ArgumentException("Velikost QR kódu musí být číslo od 75 do 180.");
        s.VelikostQrKodu = qr;
        s.PosunQrX = NacistPosun(TxtPosunQrX, "QR vodorovně");
        s.PosunQrY = NacistPosun(TxtPosunQrY, "QR svisle");
        s.PosunAdresyFirmyX = NacistPosun(TxtPosunAdresyFirmyX, "adresa vlastní firmy vodorovně");
        s.PosunAdresyFirmyY = NacistPosun(TxtPosunAdresyFirmyY, "adresa vlastní firmy svisle");
        s.PosunAdresyProtistranyX = NacistPosun(TxtPosunAdresyProtistranyX, "adresa protistrany vodorovně");
        s.PosunAdresyProtistranyY = NacistPosun(TxtPosunAdresyProtistranyY, "adresa protistrany svisle");
        s.MezeraPredTabulkou = NacistPosun(TxtMezeraPredTabulkou, "mezera před tabulkou", 60);
        var barvaCelkem = TxtBarvaCelkem.Text.Trim();
        if (barvaCelkem.Length > 0 && !Regex.IsMatch(barvaCelkem, "^#[0-9a-fA-F]{6}$"))
            throw new ArgumentException("Barva celkové částky musí být ve formátu #RRGGBB.");
        // A blank total-amount colour is stored as null, while a filled one must be a valid
        // #RRGGBB value.
        s.BarvaCelkemKUhrade = barvaCelkem.Length == 0 ? null : barvaCelkem;
        s.ZobrazitKonecnehoPrijemce = ChkPrijemce.IsChecked == true;
        s.ZobrazitRekapitulaciPlateb = ChkRekapitulace.IsChecked == true;
        s.ZobrazitPotvrzeniPrevzeti = ChkPrevzeti.IsChecked == true;
        s.ZobrazitPatickuVytiskl = ChkVytiskl.IsChecked == true;
        s.TextDodaciListADolozky = TxtDolozka.Text;
        s.ZobrazitDolozku = ChkDolozka.IsChecked == true;
        s.RozsireneUdajeFaktury = ChkRozsirene.IsChecked == true;
        s.StylHlavickyTabulky = CmbHlavickaTabulky.SelectedValue as string
            ?? throw new ArgumentException("Vyberte vzhled hlavičky tabulky.");
        return s;
    }

    /// <summary>
    /// Overwrites any existing clause text; ParametrZmenen may then tick ChkDolozka because the
    /// text is non-blank.
    /// </summary>
    private void VlozitDolozku_Click(object sender, RoutedEventArgs e)
    {
        TxtDolozka.Text = "Tento doklad slouží zároveň jako dodací list a kupní smlouva. Odběratel potvrzuje převzetí zboží / služeb v bezvadném stavu.";
    }

    /// <summary>
    /// Replaces the footer text with a fixed preset, discarding what was typed.
    /// </summary>
    private void VlozitPaticku_Click(object sender, RoutedEventArgs e)
    {
        TxtPaticka.Text = "Vytvořeno a účtováno v programu Účetník | David Valnolor s.h.e. | www.rennofen.cz";
    }

    /// <summary>
    /// Enables controls by document type and layout. Invoice types enable the invoice section. The
    /// extended-details toggle is offered only outside the classic layout. The extended options are
    /// enabled when the classic layout is chosen or the toggle is checked. Sample preview and QR
    /// controls apply only to invoices and advance invoices.
    /// </summary>
    private void AktualizovatDostupnost()
    {
        var jeFaktura = aktualni?.TypDokladu is "Faktura" or "ZalohovaFaktura" or "Dobropis";
        var jeKlasicky = CmbStyl.SelectedValue as string == "KlasickyMoneyS3";
        SekceFaktury.IsEnabled = jeFaktura;
        ChkUkazkovyNahled.IsEnabled = aktualni?.TypDokladu is "Faktura" or "ZalohovaFaktura";
        ChkRozsirene.IsEnabled = jeFaktura && !jeKlasicky;
        var rozsirene = jeFaktura && (jeKlasicky || ChkRozsirene.IsChecked == true);
        ChkPrijemce.IsEnabled = rozsirene;
        ChkRekapitulace.IsEnabled = rozsirene;
        ChkPrevzeti.IsEnabled = rozsirene;
        ChkVytiskl.IsEnabled = rozsirene;
        CmbHlavicka.IsEnabled = CmbPozice.IsEnabled = !jeKlasicky;
        var jeDoklad = aktualni?.TypDokladu is "Faktura" or "ZalohovaFaktura";
        ChkQr.IsEnabled = CmbPoziceQr.IsEnabled = TxtVelikostQr.IsEnabled = TxtPosunQrX.IsEnabled = TxtPosunQrY.IsEnabled = jeDoklad;
    }

    /// <summary>
    /// Shared change handler for form controls. It ignores events during loading or with no
    /// template, updates dependent controls, then marks the form changed and reschedules the
    /// preview.
    /// </summary>
    private void ParametrZmenen(object sender, RoutedEventArgs e)
    {
        if (nacitam || aktualni is null) return;
        if (sender == CmbStyl || sender == ChkRozsirene) AktualizovatDostupnost();
        // Typing a clause switches its display on automatically; clearing the text does not switch
        // it off.
        if (sender == TxtDolozka && !string.IsNullOrWhiteSpace(TxtDolozka.Text)) ChkDolozka.IsChecked = true;
        if (sender == TxtBarva)
        {
            // The guard keeps BarvaZmenena from writing the combo's value back into the text box
            // while the user is typing.
            nacitam = true;
            // Upper-cased because the preset values are compared exactly here; a colour without a
            // preset leaves the combo unmatched.
            CmbBarva.SelectedValue = TxtBarva.Text.Trim().ToUpperInvariant();
            nacitam = false;
            AktualizovatVzorekBarvyCelkem();
        }
        if (sender == TxtBarvaCelkem)
        {
            nacitam = true;
            VybratBarvuCelkem(CmbBarvaCelkem, TxtBarvaCelkem.Text);
            nacitam = false;
            AktualizovatVzorekBarvyCelkem();
        }
        zmeneno = true;
        NaplanovatNahled();
    }

    /// <summary>
    /// Copies the chosen preset colour into the text box, which is where ZFormulare reads the
    /// colour from.
    /// </summary>
    private void BarvaZmenena(object sender, SelectionChangedEventArgs e)
    {
        if (nacitam || aktualni is null || CmbBarva.SelectedValue is not string barva) return;
        TxtBarva.Text = barva;
    }

    private void BarvaCelkemZmenena(object sender, SelectionChangedEventArgs e)
    {
        if (nacitam || aktualni is null || CmbBarvaCelkem.SelectedValue is not string barva) return;
        // The custom entry keeps the text and moves focus to it, prefilling the main colour when
        // empty so there is a valid value to edit.
        if (barva == "Vlastni")
        {
            if (string.IsNullOrWhiteSpace(TxtBarvaCelkem.Text)) TxtBarvaCelkem.Text = TxtBarva.Text.Trim();
            TxtBarvaCelkem.Focus();
            TxtBarvaCelkem.SelectAll();
            return;
        }
        TxtBarvaCelkem.Text = barva;
    }

    private void UkazkovyNahledZmenen(object sender, RoutedEventArgs e)
        { if (!nacitam && aktualni is not null) NaplanovatNahled(); }

    /// <summary>
    /// Invalidates any pending or running render, clears the shown pages and, when a template is
    /// selected, restarts the debounce timer.
    /// </summary>
    private void NaplanovatNahled()
    {
        verzeNahledu++;
        casovac.Stop();
        StrankyNahledu.ItemsSource = null;
        TxtChyba.Text = aktualni is null ? "Vyberte šablonu." : "Připravuji náhled…";
        if (aktualni is not null) casovac.Start();
    }

    /// <summary>
    /// Runs on the UI thread after the debounce. It captures the version, reads the form, and
    /// renders pages on a background task under the semaphore. The version and closed state are
    /// checked before and after rendering, so results from superseded edits are dropped.
    /// </summary>
    private async void Nahled_Tick(object? sender, EventArgs e)
    {
        casovac.Stop();
        var verze = verzeNahledu;
        try
        {
            // The form is read here on the UI thread; the background task receives only the
            // finished template object.
            var sablona = ZFormulare();
            var ukazkovy = ChkUkazkovyNahled.IsEnabled && ChkUkazkovyNahled.IsChecked == true;
            IReadOnlyList<byte[]> png;
            await zamkNahledu.WaitAsync();
            try
            {
                if (verze != verzeNahledu || zavreno) return;
                png = await Task.Run(() =>
                {
                    // The render gets its own database context because it runs off the UI thread,
                    // and the connection stays open for the whole generation.
                    using var db = new UcetniDatabaze();
                    db.Database.OpenConnection();
                    try { return PdfTiskSluzba.GenerovatNahledSablonyStrankyPng(db, sablona, ukazkovy); }
                    finally { db.Database.CloseConnection(); }
                });
            }
            finally { zamkNahledu.Release(); }
            if (verze != verzeNahledu || zavreno) return;
            var obrazky = new List<BitmapImage>();
            foreach (var strana in png)
            {
                using var stream = new MemoryStream(strana);
                var obrazek = new BitmapImage();
                obrazek.BeginInit();
                // OnLoad decodes the image during EndInit, so the stream can be disposed at the
                // end of each loop pass, and Freeze makes the bitmap usable from any thread.
                obrazek.CacheOption = BitmapCacheOption.OnLoad;
                obrazek.StreamSource = stream;
                obrazek.EndInit();
                obrazek.Freeze();
                obrazky.Add(obrazek);
            }
            StrankyNahledu.ItemsSource = obrazky;
            TxtChyba.Text = "";
        }
        catch (Exception ex)
        {
            // Errors from superseded renders are ignored so they do not overwrite a newer preview
            // or status.
            if (verze != verzeNahledu || zavreno) return;
            StrankyNahledu.ItemsSource = null;
            TxtChyba.Text = "Náhled nelze vytvořit: " + ex.Message;
        }
    }

    /// <summary>
    /// Validates the form, then overwrites the stored row with the form values while keeping the
    /// stored JeVychozi, so a stale flag in the working copy cannot change which template is the
    /// default. The name must be unique within its document type.
    /// </summary>
    private void Ulozit_Click(object sender, RoutedEventArgs e) 
    {
        try
        {
            var s = ZFormulare();
            using (PracujiOkno.Zobrazit(this, "Program pracuje…", "Ukládám tiskovou šablonu…"))
            using (var db = new UcetniDatabaze())
            {
                db.Database.OpenConnection();
                try
                {
                    var puvodni = db.TiskoveSablony.Single(x => x.Id == s.Id);
                    if (db.TiskoveSablony.Any(x => x.Id != s.Id && x.TypDokladu == s.TypDokladu && x.Nazev == s.Nazev))
                        throw new InvalidOperationException("Šablona s tímto názvem a typem již existuje.");
                    s.JeVychozi = puvodni.JeVychozi;
                    // Copies every scalar value of the validated copy onto the tracked entity, so
                    // only changed columns are written by SaveChanges.
                    db.Entry(puvodni).CurrentValues.SetValues(s);
                    db.SaveChanges();
                    MezipametSablonSluzba.ObnovitZDatabaze(db);
                }
                finally { db.Database.CloseConnection(); }
            }
            // Cleared before rebuilding because reselecting the saved item raises a selection
            // change, which would otherwise ask about discarding changes.
            zmeneno = false;
            NacistStrom(s.Id);
        }
        catch (Exception ex) { Chyba(ex); }
    }

    private void Nova_Click(object sender, RoutedEventArgs e) => Vytvorit(false);
    private void Duplikovat_Click(object sender, RoutedEventArgs e) => Vytvorit(true);

    /// <summary>
    /// Creates a template for the current type, or for the selected group when no template is
    /// selected. A copy starts from the stored values of the selected template, without unsaved
    /// form edits. A new template starts from the type's default, else any template of that type,
    /// else a blank one.
    /// </summary>
    private void Vytvorit(bool kopirovat)
    {
        try
        {
            var typ = aktualni?.TypDokladu ?? (vybranaPolozka?.Tag as string);
            if (typ is null || !Typy.Any(t => t.Typ == typ) || kopirovat && aktualni is null)
                throw new InvalidOperationException("Vyberte typ dokladu nebo šablonu.");
            if (!PotvrditZtratu()) return;
            using var db = new UcetniDatabaze();
            TiskovaSablona? zdroj = kopirovat ? aktualni :
                db.TiskoveSablony.AsNoTracking().FirstOrDefault(s => s.TypDokladu == typ && s.JeVychozi) ??
                db.TiskoveSablony.AsNoTracking().FirstOrDefault(s => s.TypDokladu == typ);
            var s = zdroj is null ? new TiskovaSablona { TypDokladu = typ, NadpisDokladu = typ } : Kopie(zdroj);
            // Resetting Id to 0 makes EF insert a new row instead of updating the source.
            s.Id = 0;
            // The new template becomes the default only when its type has no default yet.
            s.JeVychozi = !db.TiskoveSablony.Any(x => x.TypDokladu == typ && x.JeVychozi);
            var nazev = kopirovat ? s.Nazev + " – kopie" : "Nová šablona";
            s.Nazev = nazev;
            // Appends increasing numbers until the name is free within the type, for example "Nová
            // šablona", then "Nová šablona 2", then "Nová šablona 3".
            for (int i = 2; db.TiskoveSablony.Any(x => x.TypDokladu == typ && x.Nazev == s.Nazev); i++)
                s.Nazev = $"{nazev} {i}";
            db.TiskoveSablony.Add(s);
            db.SaveChanges();
            MezipametSablonSluzba.ObnovitZDatabaze(db);
            zmeneno = false;
            NacistStrom(s.Id);
        }
        catch (Exception ex) { Chyba(ex); }
    }

    /// <summary>
    /// Within a transaction, marks the selected template as the default and clears the flag on
    /// every other template of the same type.
    /// </summary>
    private void Vychozi_Click(object sender, RoutedEventArgs e)
    {
        if (aktualni is null) { MessageBox.Show(this, "Vyberte šablonu."); return; }
        if (!PotvrditZtratu()) return;
        try
        {
            using var db = new UcetniDatabaze();
            using var transaction = db.Database.BeginTransaction();
            var sablony = db.TiskoveSablony.Where(s => s.TypDokladu == aktualni.TypDokladu).ToList();
            // Fails when the row was removed from the database after the tree was loaded.
            if (!sablony.Any(s => s.Id == aktualni.Id)) throw new InvalidOperationException("Šablona již neexistuje.");
            foreach (var sablona in sablony) sablona.JeVychozi = sablona.Id == aktualni.Id;
            db.SaveChanges();
            transaction.Commit();
            MezipametSablonSluzba.ObnovitZDatabaze(db);
            zmeneno = false;
            NacistStrom(aktualni.Id);
        }
        catch (Exception ex) { Chyba(ex); }
    }

    /// <summary>
    /// Deletes the selected template but keeps at least one per type. When the only default is
    /// deleted, the remaining template with the lowest Id becomes the default. For example,
    /// deleting default 3 from Ids 3, 5 and 8 makes 5 the default and selects it.
    /// </summary>
    private void Smazat_Click(object sender, RoutedEventArgs e)
    {
        if (aktualni is null) { MessageBox.Show(this, "Vyberte šablonu."); return; }
        if (!PotvrditZtratu()) return;
        if (MessageBox.Show(this, "Smazat šablonu „" + aktualni.Nazev + "“?", "Smazat šablonu",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            using var db = new UcetniDatabaze();
            using var transaction = db.Database.BeginTransaction();
            var sablony = db.TiskoveSablony.Where(s => s.TypDokladu == aktualni.TypDokladu).OrderBy(s => s.Id).ToList();
            // Single throws when the row no longer exists, and that error reaches Chyba like any
            // other.
            var smazat = sablony.Single(s => s.Id == aktualni.Id);
            if (sablony.Count <= 1) throw new InvalidOperationException("Poslední šablonu daného typu nelze smazat.");
            var nasledujici = sablony.First(s => s.Id != smazat.Id);
            if (smazat.JeVychozi && !sablony.Any(s => s.Id != smazat.Id && s.JeVychozi)) nasledujici.JeVychozi = true;
            db.TiskoveSablony.Remove(smazat);
            db.SaveChanges();
            transaction.Commit();
            MezipametSablonSluzba.ObnovitZDatabaze(db);
            zmeneno = false;
            NacistStrom(nasledujici.Id);
        }
        catch (Exception ex) { Chyba(ex); }
    }

    /// <summary>
    /// Gives the licence dialog the first chance to handle the exception; only when it declines is
    /// a plain error box shown.
    /// </summary>
    private void Chyba(Exception ex)
    {
        if (ZapisZakazanLicenciDialog.Zpracovat(this, ex)) return;
        MessageBox.Show(this, ex.Message, "Správce tiskových šablon", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Cancels closing when there are unsaved edits and the user chooses to keep them.
    /// </summary>
    private void Okno_Closing(object? sender, System.ComponentModel.CancelEventArgs e) { if (!PotvrditZtratu()) e.Cancel = true; }
}
