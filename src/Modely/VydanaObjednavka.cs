/*
 * Holds one order we issued to a supplier, with the supplier's address copied onto the order,
 * totals, a state string and line items. UcetniRok takes NastaveniProgramu.AktivniUcetniRok as
 * read when the object is constructed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Účetní.Sluzby;

namespace Účetní.Modely
{
    public class VydanaObjednavka
    {
        public int Id { get; set; }
        public int UcetniRok { get; set; } = NastaveniProgramu.AktivniUcetniRok;

        /// <summary>
        /// Vlastní číslo naší vydané objednávky.
        /// </summary>
        public string CisloDokladu { get; set; } = string.Empty;
        public string VariabilniSymbol { get; set; } = string.Empty;

        public DateTime DatumVystaveni { get; set; }
        public DateTime? DatumDodani { get; set; }

        public int? KontaktId { get; set; }
        /// <summary>
        /// Navigation to the linked contact. The Dodavatel fields are stored separately next to it.
        /// </summary>
        public Kontakt Kontakt { get; set; }

        /// <summary>
        /// Free-text state. New orders start as Nová.
        /// </summary>
        public string Stav { get; set; } = "Nová";

        // Dodavatel
        public string DodavatelNazev { get; set; } = string.Empty;
        public string DodavatelIco { get; set; } = string.Empty;
        public string? DodavatelDic { get; set; }
        public string DodavatelUlice { get; set; } = string.Empty;
        public string DodavatelMesto { get; set; } = string.Empty;
        public string DodavatelPsc { get; set; } = string.Empty;

        public decimal CelkemBezDph { get; set; }
        public decimal CelkemDph { get; set; }
        public decimal CelkemSDph { get; set; }
        public string? Poznamka { get; set; }

        /// <summary>
        /// Not stored, so it is null after loading unless other code assigns it.
        /// </summary>
        [NotMapped] public string? CisloNavazujiciFaktury { get; set; }

        public List<PolozkaVydaneObjednavky> Polozky { get; set; } = new List<PolozkaVydaneObjednavky>();
    }
}
