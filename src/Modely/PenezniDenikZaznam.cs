/*
 * Represents one cash-book entry: date, document number, amount, direction, journal column and tax
 * flag, with optional links to bank, cash and small-asset documents, a contact and a booking
 * template. Most other members are unmapped grid values derived from StavZauctovani: a state text,
 * a theme-aware brush, a short state code and tooltips. StavZauctovani depends on PredkontaceId,
 * ZdrojAgenda and JeSparovanoSFakturou. That last flag is not stored, so it must be set after
 * loading for the matched state to appear.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows.Media;
using Účetní.Sluzby;

namespace Účetní.Modely
{
    public class PenezniDenikZaznam : IVerzovanaEntita
    {
        public int Id { get; set; }

        [ConcurrencyCheck]
        public int VerzeZaznamu { get; set; } = 1;

        // 1. Základní data pro účetnictví a filtrování
        public int UcetniRok { get; set; } = DateTime.Now.Year;
        public DateTime Datum { get; set; }

        // 2. Identifikátor dokladu
        public string CisloDokladu { get; set; } = string.Empty;

        // 3. Textový popis operace
        public string Popis { get; set; } = string.Empty;

        public decimal Castka { get; set; }

        // 4. Směr, sloupec deníku a daňovost
        public string Smer { get; set; } = "Prijem";
        public string SloupecDeniku { get; set; } = string.Empty;
        public string ZdrojAgenda { get; set; } = "Rucni"; // Původ dokladu: "Pokladna", "Banka", "Rucni"

        public bool JeDanovy { get; set; }

        // 5. Cizí klíče na doklady jiných agend
        public int? BankovniDokladId { get; set; }
        public int? PokladniDokladId { get; set; }
        public int? DrobnyMajetekId { get; set; }
        public int? KontaktId { get; set; }
        public int? PredkontaceId { get; set; }

        // Navigační vlastnost pro výpis názvu účtu v DataGridu Pokladního deníku
        public Predkontace? Predkontace { get; set; }

        public Kontakt? Kontakt { get; set; }

        // Pomocné vlastnosti pro sčítání v dolním sumačním řádku Pokladního deníku
        public decimal PrijemCelkem { get; set; } = 0;
        public decimal VydajCelkem { get; set; } = 0;
        /// <summary>
        /// Příznak, že záznam je spárován s fakturou.
        /// </summary>
        [NotMapped]
        public bool JeSparovanoSFakturou { get; set; } = false;

        // Stav párování pro textový sloupec v Gridu (Nezařazeno / Vlastní / Fakturou)
        [NotMapped]
        public string StavZauctovani
        {
            get
            {
                // Manual entries (ZdrojAgenda "Rucni") count as booked even without a template.
                // Example: a bank entry with no PredkontaceId is "Nezařazeno", and stays so even
                // if flagged as matched. With PredkontaceId 5 and JeSparovanoSFakturou true, it
                // becomes "Spárováno s fakturou".
                if (PredkontaceId.HasValue || ZdrojAgenda == "Rucni")
                {
                    return JeSparovanoSFakturou ? "Spárováno s fakturou" : "Zaúčtováno (vlastní)";
                }
                return "Nezařazeno";
            }
        }
        // Dynamický kontrastní štětec pro indikátor stavu
        [NotMapped]
        public Brush BarvaStavu
        {
            get
            {
                // A new brush is created on each read. Each of the three states has one shade for
                // dark palettes and another for light ones, taken from the theme service at that
                // moment.
                return StavZauctovani switch
                {
                    "Nezařazeno" => new SolidColorBrush((Color)ColorConverter.ConvertFromString(SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#F87171" : "#DC2626")),
                    "Spárováno s fakturou" => new SolidColorBrush((Color)ColorConverter.ConvertFromString(SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#4ADE80" : "#0F766E")),
                    _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString(SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#38BDF8" : "#0284C7")),
                };
            }
        }

        // 6. Dynamická vlastnost pro uložené číslo párované faktury
        [NotMapped]
        public string? CisloSparovaneFaktury { get; set; }

        // Sdílená prezentační logika, pouze pro zobrazování v pohledech (Views) a Grids.
        [NotMapped] public bool JePrijem => string.Equals(Smer, "Prijem", StringComparison.OrdinalIgnoreCase) || string.Equals(Smer, "Příjem", StringComparison.OrdinalIgnoreCase);
        [NotMapped] public string SmerPopis => JePrijem ? "Příjem" : "Výdej";

        // Záznam je zařazen, když jeho stav není "Nezařazeno"
        [NotMapped] public bool JeZarazenoProZvyrazneni => StavZauctovani != "Nezařazeno";

        // Výstupní hodnoty pro zobrazení sloupce stavu (StavZauctovani)
        [NotMapped]
        public string StavParovaniKod
        {
            get
            {
                // An entry returns "Sparovano" only when it is flagged as matched and
                // StavZauctovani is not "Nezařazeno", so the code follows the text column.
                if (!JeSparovanoSFakturou || StavZauctovani == "Nezařazeno")
                {
                    return StavZauctovani != "Nezařazeno" ? "BezFaktury" : "Nesparovano";
                }
                return "Sparovano";
            }
        }
        [NotMapped] public string StavParovani => StavZauctovani;

        [NotMapped]
        public string StavParovaniTooltip
        {
            get
            {
                // Example: code "Sparovano" with CisloSparovaneFaktury "FV2026001" gives
                // "Spárováno s fakturou č. FV2026001". A blank number drops the "č." part.
                return StavParovaniKod switch
                {
                    "Sparovano" => !string.IsNullOrWhiteSpace(CisloSparovaneFaktury) ? $"Spárováno s fakturou č. {CisloSparovaneFaktury}" : "Spárováno s fakturou",
                    "BezFaktury" => "Zaúčtováno bez faktury (vlastní předkontace)",
                    _ => "Nezařazeno – chybí předkontace"
                };
            }
        }

        [NotMapped]
        public string AgendaKod
        {
            get
            {
                // Any source other than "Banka" or "Pokladna", including "Rucni" and
                // "DrobnyMajetek", maps to "Interni".
                return ZdrojAgenda switch
                {
                    "Banka" => "Banka",
                    "Pokladna" => "Pokladna",
                    _ => "Interni"
                };
            }
        }

        [NotMapped]
        public string AgendaTooltip
        {
            get
            {
                // Unlike AgendaKod, this names "DrobnyMajetek" separately; any other source gets
                // the generic text.
                return ZdrojAgenda switch
                {
                    "Banka" => "Bankovní doklad (Banka)",
                    "Pokladna" => "Pokladní doklad (Pokladna)",
                    "DrobnyMajetek" => "Interní doklad (Drobný majetek)",
                    _ => "Interní / ruční doklad"
                };
            }
        }

        /// <summary>
        /// Both texts follow the entry's own stored JeDanovy, not the flag on the linked
        /// Predkontace.
        /// </summary>
        [NotMapped] public string DanovyText => JeDanovy ? "Daňový" : "Nedaňový";
        [NotMapped] public string DanovyTooltip => JeDanovy ? "Daňový pohyb – vstupuje do základu daně (§ 7)" : "Nedaňový pohyb – nevstupuje do základu daně";
    }
}
