/*
 * Holds the header of one stock receipt or issue document: its number and type, date, partner,
 * optional links to an issued or received invoice, stored totals and its line items. The totals
 * are plain stored fields, not summed from Polozky here.
 */
using System;
using System.Collections.Generic;

namespace Účetní.Modely
{
    public class SkladovyDoklad
    {
        public int Id { get; set; }

        /// <summary>
        /// Has no default, so it stays 0 unless the caller sets it.
        /// </summary>
        public int UcetniRok { get; set; }

        /// <summary>
        /// Vlastní evidenční číslo skladového příjmu / výdeje.
        /// </summary>
        public string CisloDokladu { get; set; } = string.Empty;

        /// <summary>
        /// Prijemka / VydejkaOdberateli / VydejkaInterni
        /// </summary>
        public string TypDokladu { get; set; } = "Prijemka";

        /// <summary>
        /// Defaults to midnight of the day of construction.
        /// </summary>
        public DateTime Datum { get; set; } = DateTime.Today;

        public int? KontaktId { get; set; }

        public string? PartnerNazev { get; set; }

        /// <summary>
        /// Např. číslo objednávky, servisního spisu nebo interní vazby.
        /// </summary>
        public string? CisloNavaznehoDokladu { get; set; }

        /// <summary>
        /// FK na vydanou fakturu.
        /// </summary>
        public int? VydanaFakturaId { get; set; }

        /// <summary>
        /// FK na přijatou fakturu.
        /// </summary>
        public int? PrijataFakturaId { get; set; }

        /// <summary>
        /// These totals are not computed from Polozky in this class, so they hold whatever was last
        /// assigned.
        /// </summary>
        public decimal CelkemNakupniBezDph { get; set; }
        public decimal CelkemProdejniBezDph { get; set; }

        public string? Poznamka { get; set; }

        public List<PolozkaSkladovehoDokladu> Polozky { get; set; } = new List<PolozkaSkladovehoDokladu>();
    }
}
