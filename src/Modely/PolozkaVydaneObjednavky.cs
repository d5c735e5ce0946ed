/*
 * Holds one line of an issued order with quantity, unit, position, unit price, VAT rate and stored
 * totals. It has no recalculation, so the totals are whatever callers assign, and unlike the
 * issued-invoice line the VAT rate defaults to 0 and the unit to "ks".
 */
using System.ComponentModel.DataAnnotations;

namespace Účetní.Modely
{
    /// <summary>
    /// Datová struktura pro řádek položky vydané objednávky.
    /// </summary>
    public class PolozkaVydaneObjednavky
    {
        public int Id { get; set; }

        public int VydanaObjednavkaId { get; set; }
        public VydanaObjednavka? VydanaObjednavka { get; set; } // Přímý cizí klíč (bez explicit InverseProperty)

        public string Popis { get; set; } = string.Empty;
        public decimal Mnozstvi { get; set; } = 1;
        public string Jednotka { get; set; } = "ks";
        public int Poradi { get; set; }

        public decimal CenaZaJednotkuBezDph { get; set; }
        public int SazbaDph { get; set; } // Např. 0, 12, 21
        public decimal CelkemBezDph { get; set; }
        public decimal CastkaDph { get; set; }
        public decimal CelkemSDph { get; set; }
    }
}
