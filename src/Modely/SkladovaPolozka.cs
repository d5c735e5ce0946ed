/*
 * Describes one stock item with its codes, unit, quantities, purchase and sale prices and VAT
 * rate, and computes stock values and the low-stock flag from those fields. Items with
 * SledovatSklad off report zero value and are never flagged.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely
{
    public class SkladovaPolozka
    {
        public int Id { get; set; }

        public string Kod { get; set; } = string.Empty;
        public string? CarovyKod { get; set; }
        public string Nazev { get; set; } = string.Empty;
            public string? Kategorie { get; set; }
            public string Jednotka { get; set; } = "ks";
            public bool SledovatSklad { get; set; } = true;
            public decimal MnozstviSkladem { get; set; }
            public decimal MinimalniMnozstvi { get; set; }
            public decimal NakupniCenaBezDph { get; set; }
            public decimal ProdejniCenaBezDph { get; set; }
            public int SazbaDph { get; set; } = 21;
            public string? UmisteniVSkladu { get; set; }
            public string? Poznamka { get; set; }
            public bool Aktivni { get; set; } = true;

            /// <summary>
            /// Rounded to 2 decimals with halves away from zero. For example, 3 units at 10.125
            /// give 30.375, which becomes 30.38. Untracked items give 0 whatever quantity is
            /// stored.
            /// </summary>
            [NotMapped] public decimal CelkovaNakupniHodnota => SledovatSklad ? Math.Round(MnozstviSkladem * NakupniCenaBezDph, 2, MidpointRounding.AwayFromZero) : 0m;
            [NotMapped] public decimal CelkovaProdejniHodnota => SledovatSklad ? Math.Round(MnozstviSkladem * ProdejniCenaBezDph, 2, MidpointRounding.AwayFromZero) : 0m;
            /// <summary>
            /// Uses &lt;=, so a quantity equal to the minimum already counts. With
            /// MinimalniMnozstvi 0, an item at 0 is flagged. Inactive or untracked items never are.
            /// </summary>
            [NotMapped] public bool JePodMinimem => SledovatSklad && Aktivni && MnozstviSkladem <= MinimalniMnozstvi;
        
    }
}
