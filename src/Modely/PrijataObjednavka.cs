/*
 * Holds one received customer order with its customer address copied onto the order, its totals
 * and its line items. UcetniRok takes NastaveniProgramu.AktivniUcetniRok as it stands when the
 * object is constructed, so changing that setting later does not move existing instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Účetní.Sluzby;

namespace Účetní.Modely
{
    public class PrijataObjednavka
    {
        public int Id { get; set; }
        public int UcetniRok { get; set; } = NastaveniProgramu.AktivniUcetniRok;

        /// <summary>
        /// Vlastní číslo naší přijaté objednávky.
        /// </summary>
        public string CisloDokladu { get; set; } = string.Empty;
        public string VariabilniSymbol { get; set; } = string.Empty;
        public string? CisloObjednavkyZakaznika { get; set; }

        public DateTime DatumVystaveni { get; set; }
        public DateTime? DatumDodani { get; set; }

        public int? KontaktId { get; set; }
        /// <summary>
        /// Navigation to the linked contact. The Odberatel fields below are separate stored columns
        /// next to it, not values read through it.
        /// </summary>
        public Kontakt Kontakt { get; set; }

        /// <summary>
        /// A free-text state compared as a string. New orders start as Nová.
        /// </summary>
        public string Stav { get; set; } = "Nová";

        // Odběratel
        public string OdberatelNazev { get; set; } = string.Empty;
        public string OdberatelIco { get; set; } = string.Empty;
        public string? OdberatelDic { get; set; }
        public string OdberatelUlice { get; set; } = string.Empty;
        public string OdberatelMesto { get; set; } = string.Empty;
        public string OdberatelPsc { get; set; } = string.Empty;

        public decimal CelkemBezDph { get; set; }
        public decimal CelkemDph { get; set; }
        public decimal CelkemSDph { get; set; }
        public string? Poznamka { get; set; }

        /// <summary>
        /// Not stored in the database, so it is null after loading unless other code sets it.
        /// </summary>
        [NotMapped] public string? CisloNavazujiciFaktury { get; set; }

        public List<PolozkaPrijateObjednavky> Polozky { get; set; } = new List<PolozkaPrijateObjednavky>();
    }
}
