/*
 * Holds one line of a received order: text, quantity, unit, position, unit price, VAT rate and
 * totals. It has no recalculation method, so the three totals hold only whatever callers assign.
 */
using System.ComponentModel.DataAnnotations;

namespace Účetní.Modely
{
    /// <summary>
    /// Datová struktura pro řádek položky přijaté objednávky.
    /// </summary>
    public class PolozkaPrijateObjednavky
    {
        public int Id { get; set; }

        public int PrijataObjednavkaId { get; set; }
        public PrijataObjednavka? PrijataObjednavka { get; set; } // Přímý cizí klíč (bez explicit InverseProperty)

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
