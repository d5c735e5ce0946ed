/*
 * Dialog that shows the summary of an overdue invoice and lets the user edit the prepared
 * recipients, subject and body. It then hands the edited texts to EmailOdeslaniSluzba. After the
 * mail client opens, the user is asked whether the mail was really sent; only a Yes records the
 * reminder in the database and sets UpominkaPotvrzena.
 */
using System;
using System.Windows;
using Účetní.Databaze;
using Účetní.Sluzby;

namespace Účetní.Okna
{
    /// <summary>
    /// Náhled a odeslání upomínky po splatnosti – připravené texty jde před odesláním
    /// ručně upravit. Po odeslání okno vrací příznak pro zakreslení upomínky kartě faktury.
    /// </summary>
    public partial class UpominkaEmailOkno : Window
    {
        private readonly PodkladyUpominky _podklady;

        /// <summary>
        /// <see langword="true"/>, pokud uživatel odeslání potvrdil a v evidenci se
        /// zaznamenalo skutečně odeslaných upomínek o jednu více.
        /// </summary>
        public bool UpominkaPotvrzena { get; private set; }

        public UpominkaEmailOkno(PodkladyUpominky podklady)
        {
            InitializeComponent();
            _podklady = podklady;
            // A positive day count means overdue, zero means due today, and a negative count means
            // the due date is still ahead. For example, -3 gives "blíží se splatnost (za 3 dní)".
            string stavSplatnosti = podklady.DniPoSplatnosti > 0
                ? $"{podklady.DniPoSplatnosti} dní po splatnosti"
                : podklady.DniPoSplatnosti == 0 ? "splatnost dnes" : $"blíží se splatnost (za {-podklady.DniPoSplatnosti} dní)";
            TxtSouhrn.Text =
                $"Faktura {podklady.CisloDokladu} (VS {podklady.VariabilniSymbol}) – splatnost {podklady.DatumSplatnosti:dd.MM.yyyy} "
                + $"({stavSplatnosti}) | Celkem: {podklady.CelkemSDph:N2} Kč | "
                + $"Zbývá uhradit: {podklady.ZbyvaUhradit:N2} Kč";
            // Recipients are joined with ", " into one editable field, and the field is passed on
            // later as a single string.
            TxtPrijemci.Text = string.Join(", ", podklady.Prijemci);
            TxtPredmet.Text = podklady.Predmet;
            TxtTelo.Text = podklady.Telo;
        }

        private void BtnOdeslat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The edited texts are sent, not the prepared ones. The PDF is attached only when
                // the checkbox is checked, not when it is null.
                EmailOdeslaniSluzba.OdeslatUpominkuEmailem(_podklady.FakturaId,
                    TxtPrijemci.Text, TxtPredmet.Text, TxtTelo.Text, ChkPrilozitPdf.IsChecked == true);
                // E-mail otevře až aplikace ve výchozím klientovi; spolehlivě zjistit,
                // zda ho uživatel skutečně odeslal, nelze – proto potvrzení rozhoduje uživatel.
                if (MessageBox.Show(this,
                        "E-mailový klient byl otevřen s připravenou upomínkou.\n\n"
                        + "Byl e-mail s upomínkou skutečně odeslán?\n"
                        + "Po potvrzení se navýší počítadlo odeslaných upomínek u této faktury.",
                        "Potvrzení odeslání upomínky",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // A separate context is opened just for recording the reminder, dated with the
                    // program's working date.
                    using var db = new UcetniDatabaze();
                    db.Inicializovat(vynutit: false);
                    EmailOdeslaniSluzba.ZaznamenatOdeslanouUpominku(db, _podklady.FakturaId,
                        NastaveniProgramu.PracovniDatum);
                    UpominkaPotvrzena = true;
                }
                // DialogResult is true even when the user answered No. Callers tell the two cases
                // apart through UpominkaPotvrzena.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // The licence handler gets the exception first; if it handles it, no error box is
                // shown. In both error paths the dialog stays open.
                if (ZapisZakazanLicenciDialog.Zpracovat(this, ex))
                    return;
                MessageBox.Show(this, "Upomínku se nepodařilo odeslat:\n" + ex.Message,
                    "Upomínka po splatnosti", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
