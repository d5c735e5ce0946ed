/*
 * Holds one service repair job from intake through diagnosis and pricing to handover: dates,
 * customer contact details, the device and its reported fault, the work done, prices and an
 * optional link to the issued invoice. Only JeUzavrena is computed, from the Stav string.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely
{
    public class ServisniZakazka
    {
        public int Id { get; set; }

        /// <summary>
        /// Uses today's calendar year at construction rather than a configured accounting year.
        /// </summary>
        public int UcetniRok { get; set; } = DateTime.Today.Year;

        // Hlavičkové identifikační údaje dokladu
        public string CisloZakazky { get; set; } = string.Empty;
            public DateTime DatumPrijeti { get; set; } = DateTime.Today;
            public DateTime? PredpokladaneDokonceni { get; set; }
            /// <summary>
            /// Completion and handover dates are separate nullable fields. Closing the job in
            /// JeUzavrena depends only on Stav, not on these dates.
            /// </summary>
            public DateTime? DatumDokonceni { get; set; }
            public DateTime? DatumPredani { get; set; }

            // Navázání na univerzální adresář odběratelů
            public int? KontaktId { get; set; }
            public string ZakaznikNazev { get; set; } = string.Empty;
            public string? ZakaznikTelefon { get; set; }
            public string? ZakaznikEmail { get; set; }

            // Specifikace servisovaného kusu / zařízení
            public string ZarizeniNazev { get; set; } = string.Empty;
            public string? VyrobceModel { get; set; }
            public string? VyrobniCislo { get; set; }
            public string? Prislusenstvi { get; set; }
            public string PopisZavadyZakaznikem { get; set; } = string.Empty;

            // Průběh servisní prohlídky a diagnostiky
            public string? ZjistenyStavDiagnostika { get; set; }
            public string? ProvedenePraceAVyjadreni { get; set; }
            public string Stav { get; set; } = "Přijato";

            // Kalkulační stránka prací
            public decimal OdhadovanaCenaBezDph { get; set; }
            public decimal KonecnaCenaBezDph { get; set; }
            public decimal KonecnaCenaSDph { get; set; }
            public int SazbaDph { get; set; }

            // Navázání na vygenerovaný výstupní daňový doklad
            public int? VydanaFakturaId { get; set; }

            public string TypDokladu { get; set; } = "Servisní zakázka";
            public string? Poznamka { get; set; }

            /// <summary>
            /// Uses an exact, case-sensitive string comparison against two Stav values. Any other
            /// state, including the default Přijato or a variant spelling of the second value,
            /// counts as open.
            /// </summary>
            [NotMapped]
            public bool JeUzavrena => Stav == "Předáno" ||
                                      Stav == "Zamítnuto / Neopravitelné";
    }
}
