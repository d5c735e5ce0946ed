/*
 * Holds the settings for one accounting year: whether the year is closed, VAT payer status and
 * rates, the expense mode, opening bank and cash balances, and defaults used when creating
 * documents.
 */
namespace Účetní.Modely
{
    // Agendová nastavení pro jeden účetní rok (identifikovaný polem UcetniRok).
    public class NastaveniAgendy
    {
        public int Id { get; set; }
        public int UcetniRok { get; set; } // Číslo roku (např. 2026)
        public bool JeUzavreny { get; set; } = false;

        // Příznak plátce DPH.
        public bool JePlatceDph { get; set; } = false;

        /// <summary>
        /// RezimVydaju is a free string, not an enum, so nothing here stops values other than the
        /// two listed.
        /// </summary>
        public string RezimVydaju { get; set; } = "Skutecne"; // "Skutecne" nebo "Pausal"
        public int PausalProcento { get; set; } = 60;

        /// <summary>
        /// VAT rates are decimal percentages (21.00 means 21 %), unlike the int SazbaDph on invoice
        /// lines.
        /// </summary>
        public decimal ZakladniSazbaDph { get; set; } = 21.00m;
        public decimal SnizenaSazbaDph { get; set; } = 12.00m;
        public decimal LimitObratuDph { get; set; } = 2000000.00m;
        public decimal PocatecniStavBanka { get; set; } = 0m;
        public decimal PocatecniStavPokladna { get; set; } = 0m;
        public int VychoziSplatnostDny { get; set; } = 14;
        public string VychoziFormaUhrady { get; set; } = "Převodem";
        public int? VychoziPredkontaceVydaneId { get; set; }
        public int? VychoziPredkontacePrijateId { get; set; }
        public string VychoziJednotka { get; set; } = "hod.";
        public string? VychoziTextPredPolozkami { get; set; } // Pro rozcestník "Ostatní udaje"
        public string? VychoziTextPaticka { get; set; }       // Pro rozcestník "Ostatní udaje"
        /// <summary>
        /// Rounding is kept per payment form, with cash separate from non-cash payments.
        /// </summary>
        public int ZaokrouhleniHotovost { get; set; } = 0;
        public int ZaokrouhleniBezhotovostne { get; set; } = 2;

    }
}
