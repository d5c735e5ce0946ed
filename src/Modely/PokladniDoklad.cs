/*
 * Represents a cash voucher (receipt or payment) with number, date, amount, person, text and
 * variable symbol. It can link to a contact, a booking template, an issued or received invoice,
 * and a bank document. The unmapped members rank these links into one state code, StavParovaniKod,
 * from which the grid's state text, colour string and tooltip are derived, with invoice links
 * ranking above template or bank links. The colour is returned as a hex string rather than a
 * brush, and UcetniRok defaults to the program's active year.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Účetní.Sluzby;

namespace Účetní.Modely
{
    public class PokladniDoklad : IVerzovanaEntita
    {
        public int Id { get; set; }

        [ConcurrencyCheck]
        public int VerzeZaznamu { get; set; } = 1;

        // Výchozí účetní rok podle aktivního nastavení programu
        public int UcetniRok { get; set; } = Účetní.Sluzby.NastaveniProgramu.AktivniUcetniRok;

        // Pole: CisloDokladu, např. "PH20260004"
        public string CisloDokladu { get; set; } = string.Empty;

        // Pole: Smer
        public string Smer { get; set; } = "Příjem";

        // Pole: DatumUhrady
        public DateTime DatumUhrady { get; set; }

        // Pole: Castka
        public decimal Castka { get; set; }

        // Pole: JmenoOsoby
        public string? JmenoOsoby { get; set; }

        // Pole: Popis
        public string? Popis { get; set; }

        // Pole: VariabilniSymbol
        public string? VariabilniSymbol { get; set; }

        // Pole: Kontakt
        public int? KontaktId { get; set; }

        // Pole: Predkontace
        public int? PredkontaceId { get; set; }

        // Sdílená prezentační logika, pouze pro zobrazování v pohledech (Views) a Grids.
        // Negeneruje fyzický sloupec v databázi.
        [NotMapped] public bool JePrijem => string.Equals(Smer, "Příjem", StringComparison.OrdinalIgnoreCase) || string.Equals(Smer, "Prijem", StringComparison.OrdinalIgnoreCase);
        [NotMapped] public string SmerPopis => JePrijem ? "Příjem" : "Výdej";

        // Navigační vlastnosti
        public Kontakt? Kontakt { get; set; }
        public Predkontace? Predkontace { get; set; }

        // Navázané doklady
        public int? VydanaFakturaId { get; set; }
        public VydanaFaktura? VydanaFaktura { get; set; }

        public int? PrijataFakturaId { get; set; }
        public PrijataFaktura? PrijataFaktura { get; set; }

        public int? BankovniDokladId { get; set; }

        public int? ZdrojovyDokladPreplatkuId { get; set; }

        // Doklad je zařazen, když má navázanou fakturu, předkontaci nebo bankovní doklad
        [NotMapped]
        public bool JeZarazenoProZvyrazneni
        {
            get
            {
                // Any one of these four links is enough; KontaktId and ZdrojovyDokladPreplatkuId
                // play no part.
                return VydanaFakturaId.HasValue || PrijataFakturaId.HasValue || PredkontaceId.HasValue || BankovniDokladId.HasValue;
            }
        }

        // Výstupní hodnoty pro zobrazení sloupce stavu účtování (StavParovani)
        [NotMapped]
        public string StavParovaniKod
        {
            get
            {
                // Order matters: a voucher with both an invoice and a template returns
                // "Sparovano". Example: PredkontaceId 3 alone gives "BezFaktury", and no links
                // give "Nesparovano".
                if (VydanaFakturaId.HasValue || PrijataFakturaId.HasValue) return "Sparovano";
                if (PredkontaceId.HasValue || BankovniDokladId.HasValue) return "BezFaktury";
                return "Nesparovano";
            }
        }

        /// <summary>
        /// Dynamická vlastnost pro uložené číslo párované faktury.
        /// </summary>
        [NotMapped]
        public string? CisloSparovaneFaktury { get; set; }

        [NotMapped]
        public string StavParovani
        {
            get
            {
                return StavParovaniKod switch
                {
                    "Sparovano" => "Spárováno",
                    "BezFaktury" => "Bez faktury",
                    _ => "Nezaúčtováno"
                };
            }
        }

        [NotMapped]
        public string BarvaStavu
        {
            get
            {
                // Returns hex colour text for binding, one shade per state for dark palettes and
                // another for light. It reads the theme on each access, so it follows a theme
                // change only when the binding reads it again.
                return StavParovaniKod switch
                {
                    "Sparovano" => SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#4ADE80" : "#0F766E",
                    "BezFaktury" => SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#38BDF8" : "#0284C7",
                    _ => SpravceMotivuSluzba.AktualniPaleta.JeTmavy ? "#F87171" : "#DC2626",
                };
            }
        }

        [NotMapped]
        public string StavParovaniTooltip
        {
            get
            {
                // CisloSparovaneFaktury is not stored and must be set by whoever loads the
                // voucher; when it is blank, the tooltip leaves out the number.
                return StavParovaniKod switch
                {
                    "Sparovano" => !string.IsNullOrWhiteSpace(CisloSparovaneFaktury) ? $"Spárováno s fakturou č. {CisloSparovaneFaktury}" : "Spárováno s fakturou",
                    "BezFaktury" => "Zaúčtováno bez faktury (přímý pokladní doklad)",
                    _ => "Nespárováno / bez předkontace"
                };
            }
        }
    }
}
