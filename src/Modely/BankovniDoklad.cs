/*
 * Entity for one bank movement. It holds the stored payment data, links to a contact, template,
 * cash document, invoices and an overpayment's source document, and display-only properties for
 * the bank grid. The balance and count fields that are not stored are filled from outside.
 * RozdilZustatku subtracts the bank balance from the ledger balance, and the comparison text,
 * colour and tooltip are all derived from that difference. For example, 10 500 against 10 000
 * gives +500, shown with its sign, two decimals and the current culture's separators.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Účetní.Sluzby;

namespace Účetní.Modely
{
    public class BankovniDoklad : IVerzovanaEntita
    {
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// Defaults to the current calendar year when the object is constructed in code.
        /// </summary>
        public int UcetniRok { get; set; } = DateTime.Now.Year;
        [Required, MaxLength(20)]
        public string CisloDokladu { get; set; } = string.Empty;
        public DateTime DatumUhrady { get; set; }
        [Column(TypeName = "decimal(18,2)")]
        public decimal Castka { get; set; }
        [MaxLength(10)]
        public string Smer { get; set; } = "Příjem";
        [MaxLength(50)]
        public string? Protiucet { get; set; }
        [MaxLength(150)]
        public string? NazevProtiuctu { get; set; }
        [MaxLength(50)]
        public string? VariabilniSymbol { get; set; }
        [MaxLength(20)]
        public string? KonstantniSymbol { get; set; }
        [MaxLength(20)]
        public string? SpecifickySymbol { get; set; }
        [MaxLength(255)]
        public string? ZpravaProPrijemce { get; set; }
        public int? KontaktId { get; set; }
        public int? PredkontaceId { get; set; }
        public int? PokladniDokladId { get; set; }
        public int? VydanaFakturaId { get; set; }
        public int? PrijataFakturaId { get; set; }
        public int? ZdrojovyDokladPreplatkuId { get; set; }

        /// <summary>
        /// Bank-side running balance; when it is null, no balance comparison is possible.
        /// </summary>
        public decimal? ZustatekBankyPoPohybu { get; set; }

        public string? ImportovanyUcet { get; set; }

        public bool JeOverenyImportem { get; set; }

        [NotMapped]
        public decimal? ZustatekUcetnictviPoPohybu { get; set; }
        [NotMapped]
        public int? PocetNezarazenychDoPohybu { get; set; }
        [NotMapped]
        public int PoradiVeDni { get; set; }

        /// <summary>Barva pro označení zařazení do deníku.</summary>
        [NotMapped]
        public string BarvaZarazeni
        {
            get
            {
                // Picks the dark or light palette variant on every read. Only the exact text
                // Zařazeno counts as assigned; any other state gets the other pair.
                bool dark = SpravceMotivuSluzba.AktualniPaleta.JeTmavy;
                return StavZarazeni == "Zařazeno"
                    ? (dark ? "#4ADE80" : "#047857")
                    : (dark ? "#F87171" : "#DC2626");
            }
        }

        /// <summary>Rozdíl UčetnyZustatek − Banka. 0 = shoda, &gt;0 v Účetnictví přebývá, &lt;0 v bance přebývá.</summary>
        [NotMapped]
        public decimal? RozdilZustatku =>
            ZustatekUcetnictviPoPohybu is decimal ucet
            && ZustatekBankyPoPohybu is decimal bank
                ? ucet - bank
                : (decimal?)null;

        /// <summary>Porovnání zůstatků: „OK“ nebo „+/- N Kč“; „Nelze porovnat“ pokud chybí některá hodnota.</summary>
        [NotMapped]
        public string PorovnaniZustatku =>
            RozdilZustatku is not decimal r ? "Nelze porovnat"
            : r == 0m ? ((PocetNezarazenychDoPohybu ?? 0) > 0 ? "Shoda částek, nezařazeno" : "OK")
            : $"{r:+#,##0.00;-#,##0.00} Kč";

        /// <summary>
        /// Neutral when no comparison is possible. A zero difference with unassigned documents and
        /// any positive difference share the warning pair. A plain zero uses the assigned pair from
        /// BarvaZarazeni, and a negative difference uses the error pair.
        /// </summary>
        [NotMapped]
        public string BarvaPorovnaniZustatku =>
            RozdilZustatku is not decimal r
                ? (SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#9CA3AF" : "#64748B")
                : r == 0m
                    ? ((PocetNezarazenychDoPohybu ?? 0) > 0
                        ? (SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#FBBF24" : "#C2410C")
                        : (SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#4ADE80" : "#047857"))
                    : r > 0m
                        ? (SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#FBBF24" : "#C2410C")
                        : (SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#F87171" : "#DC2626");

        /// <summary>Kontrola zařazení bankovního pohybu do účetnictví.</summary>
        [NotMapped]
        public string StavParovani
        {
            get
            {
                // An invoice link takes precedence over a template link. The marker tags in the
                // message for the recipient are checked only when neither link exists.
                if (VydanaFakturaId.HasValue || PrijataFakturaId.HasValue) return "Spárováno";
                if (PredkontaceId.HasValue) return "Bez faktury";
                // The markers are matched case-sensitively anywhere in the message text.
                if (!string.IsNullOrEmpty(ZpravaProPrijemce) &&
                    (ZpravaProPrijemce.Contains("[Osobní spotřeba") ||
                     ZpravaProPrijemce.Contains("[Bankovní poplatek") ||
                     ZpravaProPrijemce.Contains("[Vklad majitele")))
                {
                    return "Označeno, nezařazeno";
                }
                return "Nespárováno";
            }
        }

        /// <summary>Barva pro sloupec Párování: zelená spárováno s fakturou, modrá zaúčtováno bez faktury, červená nespárováno.</summary>
        [NotMapped]
        public string BarvaStavu
        {
            get
            {
                bool dark = SpravceMotivuSluzba.AktualniPaleta.JeTmavy;
                // Uses the same precedence as StavParovani, but movements with marker tags are
                // coloured as unpaired.
                if (VydanaFakturaId.HasValue || PrijataFakturaId.HasValue) return dark ? "#4ADE80" : "#0F766E";
                if (PredkontaceId.HasValue) return dark ? "#38BDF8" : "#0284C7";
                return dark ? "#F87171" : "#DC2626";
            }
        }

        /// <summary>Číslo spárované faktury pro tooltip sloupce Párování.</summary>
        [NotMapped]
        public string? CisloSparovaneFaktury { get; set; }

        /// <summary>Pro barvu textu sumy: kladné = příjem (zelená), záporné = výdaj (červená).</summary>
        [NotMapped]
        public bool JePrijem => string.Equals(Smer, "Příjem", System.StringComparison.OrdinalIgnoreCase)
                                || string.Equals(Smer, "Prijem", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>Text pro sloupec Směr (Příjem/Výdaj) v gridu.</summary>
        [NotMapped]
        public string SmerPopis => JePrijem ? "Příjem" : "Výdaj";
        /// <summary>Zvýraznění řádku „Zařazeno“ v gridu.</summary>
        [NotMapped]
        public bool JeZarazenoProZvyrazneni => StavZarazeni == "Zařazeno";
        /// <summary>Stav párování pro zkrácený tooltip.</summary>
        [NotMapped]
        public string StavParovaniKod =>
            VydanaFakturaId.HasValue || PrijataFakturaId.HasValue ? "Sparovano"
            : PredkontaceId.HasValue ? "BezFaktury"
            : "Nesparovano";
        /// <summary>Krátký tooltip k indikátoru párování.</summary>
        [NotMapped]
        public string StavParovaniTooltip => StavParovaniKod switch
        {
            "Sparovano" => !string.IsNullOrWhiteSpace(CisloSparovaneFaktury)
                ? "Spárováno s fakturou č. " + CisloSparovaneFaktury
                : "Spárováno s fakturou",
            "BezFaktury" => "Zaúčtováno bez faktury (přímý doklad)",
            _ => "Nespárováno / nezaúčtováno"
        };
        /// <summary>Stav kontroly zůstatku pro tooltip.</summary>
        [NotMapped]
        public string KontrolaZustatkuKod =>
            RozdilZustatku is not decimal r ? "NelzePorovnat"
            : r == 0m ? "OK"
            : "Nesoulad";
        /// <summary>Tooltip ke sloupci porovnání zůstatku.</summary>
        [NotMapped]
        public string KontrolaZustatkuTooltip =>
            RozdilZustatku is not decimal r
                ? "Nelze porovnat (chybí zůstatek z bankovního výpisu nebo pořadí pohybů)."
                : r == 0m
                    ? ((PocetNezarazenychDoPohybu ?? 0) > 0
                        ? "Zůstatek v pořádku (rozdíl 0,00 Kč), ale před tímto pohybem jsou nezařazené doklady (" + PocetNezarazenychDoPohybu + ")."
                        : "Kontrola zůstatku v pořádku (rozdíl 0,00 Kč).")
                    : $"Nesoulad zůstatku oproti bance: {r:+#,##0.00;-#,##0.00} Kč";

        /// <summary>
        /// Not stored: it stays Neověřeno until outside code sets it. Both the assignment colour
        /// and the row highlight test it for the exact text Zařazeno.
        /// </summary>
        [NotMapped]
        public string StavZarazeni { get; set; } = "Neověřeno";

        /// <summary>
        /// EF Core adds this column's original value to the conditions of updates and deletes.
        /// Saving after another writer has changed it therefore raises a concurrency exception
        /// instead of overwriting.
        /// </summary>
        [ConcurrencyCheck]
        public int VerzeZaznamu { get; set; } = 1;
    }
}
