/*
 * Holds one line of a received invoice with its stored totals and optional links to a stock item
 * and to the receipt document that put it into stock.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely
{
    /// <summary>
    /// Datová struktura pro řádek položky přijaté faktury.
    /// </summary>
    public class PolozkaPrijateFaktury
    {
        public int Id { get; set; }

        public int PrijataFakturaId { get; set; }
        public PrijataFaktura? PrijataFaktura { get; set; } // Přímý cizí klíč (bez explicit InverseProperty)

        public string Popis { get; set; } = string.Empty;
        public decimal Mnozstvi { get; set; } = 1;
        public string Jednotka { get; set; } = "ks";
        public int Poradi { get; set; }

        public decimal CenaZaJednotkuBezDph { get; set; }
        public int SazbaDph { get; set; } // Např. 0, 12, 21
        /// <summary>
        /// These totals are stored and only updated by Prepocitat; changing quantity, price or rate
        /// alone leaves them stale.
        /// </summary>
        public decimal CelkemBezDph { get; set; }
        public decimal CastkaDph { get; set; }
        public decimal CelkemSDph { get; set; }

        // Naskladňovací pole – propojení se skladovou položkou
        public int? SkladovaPolozkaId { get; set; }
        public int? PrijemkaDokladId { get; set; } // Propojení s naskladněným dokladem Příjemka ve skladech

        [NotMapped]
        public bool JeNaskladneno => PrijemkaDokladId.HasValue;

        [NotMapped]
        public string StavSkladuText => PrijemkaDokladId.HasValue ? "✓ Naskladněno" : "Nenaskladněno";

        /// <summary>
        /// Vypočítá vnitřní finanční položky na základě vstupních parametrů (Množství, Cena, Sazba DPH).
        /// </summary>
        public void Prepocitat()
        {
            // Uses away-from-zero rounding and adds VAT with no payer check. Example: 3 ×
            // 33.335 = 100.005 rounds to 100.01, VAT at 21 % is 21.00, and the total is 121.01.
            CelkemBezDph = Math.Round(Mnozstvi * CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero);
            CastkaDph = Math.Round(CelkemBezDph * SazbaDph / 100m, 2, MidpointRounding.AwayFromZero);
            CelkemSDph = CelkemBezDph + CastkaDph;
        }
    }
}
