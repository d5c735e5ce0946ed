/*
 * Holds one line of an issued invoice with its totals, booking text, warranty, serial number and
 * an optional link to the stock issue document. Prepocitat fills in the totals according to VAT
 * payer status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely
{
    /// <summary>
    /// Datová struktura pro řádek položky vydané faktury.
    /// </summary>
    public class PolozkaVydaneFaktury
    {
        public int Id { get; set; }

        public int VydanaFakturaId { get; set; }
        public VydanaFaktura? VydanaFaktura { get; set; } // Přímý cizí klíč (bez explicit InverseProperty)

        public string Popis { get; set; } = string.Empty;
        public decimal Mnozstvi { get; set; } = 1;
        public string Jednotka { get; set; } = "hod.";
        public int Poradi { get; set; }

        public decimal CenaZaJednotkuBezDph { get; set; }
        /// <summary>
        /// Defaults differ from the received-side lines: the unit is "hod." and the VAT rate is 21.
        /// </summary>
        public int SazbaDph { get; set; } = 21; // Např. 0, 12, 21
        public decimal CelkemBezDph { get; set; }
        public decimal CastkaDph { get; set; }
        public decimal CelkemSDph { get; set; }

        // Předkontace položky
        public string? Predkontace { get; set; }

        // Záruční doba položky
        public string? ZarucniDoba { get; set; }

        // Sériové číslo položky
        public string? SerioveCislo { get; set; }

        // Vyskladňovací pole - propojení se skladovou položkou
        public int? SkladovaPolozkaId { get; set; }
        public int? VydejkaDokladId { get; set; } // Propojení s vyskladněným dokladem Výdejka ve skladech

        [NotMapped]
        public bool JeVyskladneno => VydejkaDokladId.HasValue;

        /// <summary>
        /// Vypočítá vnitřní finanční položky na základě vstupních parametrů (Množství, Cena, Sazba DPH).
        /// </summary>
        public void Prepocitat(bool platceDph)
        {
            // Zaokrouhlení na haléře
            CelkemBezDph = Math.Round(Mnozstvi * CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero);

            // Non-payers and zero-rate lines carry no VAT. Example: 100.01 at 21 % gives 21.0021,
            // rounded to 21.00, for a total of 121.01; with platceDph false, the total is 100.01.
            if (platceDph && SazbaDph > 0)
            {
                CastkaDph = Math.Round(CelkemBezDph * SazbaDph / 100m, 2, MidpointRounding.AwayFromZero);
                CelkemSDph = CelkemBezDph + CastkaDph;
            }
            else
            {
                CastkaDph = 0m;
                CelkemSDph = CelkemBezDph;
            }
        }
        // Vlastnost pro dynamické zobrazení stavu skladu
        [NotMapped]
        public string StavSkladuText { get; set; } = "Neskladová";
    }
}
