/*
 * Holds one issued invoice for Entity Framework Core: its symbols, dates, the customer's address
 * copied onto the document, totals, reminder count and line items, plus a flag that marks it as a
 * template. Several read-only properties turn the stored fields into display text and payment
 * state on each read. The version field protects against two saves overwriting each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Účetní.Sluzby;

namespace Účetní.Modely
{
    public class VydanaFaktura : IVerzovanaEntita
    {
        /// <summary>
        /// With [ConcurrencyCheck], an update or delete matches only when this value is unchanged
        /// since loading. Otherwise EF Core throws DbUpdateConcurrencyException. New records start
        /// at 1.
        /// </summary>
        [ConcurrencyCheck] public int VerzeZaznamu { get; set; } = 1;
            public int Id { get; set; }
            /// <summary>
            /// Defaults to the calendar year at construction, not to
            /// NastaveniProgramu.AktivniUcetniRok as the order classes do.
            /// </summary>
            public int UcetniRok { get; set; } = System.DateTime.Now.Year;
            public string TypDokladu { get; set; } = "Faktura";
            public string CisloDokladu { get; set; } = string.Empty;
            public string VariabilniSymbol { get; set; } = string.Empty;
            public string? SpecifickySymbol { get; set; }
            public string KonstantniSymbol { get; set; } = "0308";
            public string? CisloObjednavky { get; set; }
            public int? PrijataObjednavkaId { get; set; }
            public bool JeVzor { get; set; }
            public string FormaUhrady { get; set; } = "Převodem";
            
            public DateTime DatumVystaveni { get; set; }
            public DateTime DatumSplatnosti { get; set; }
            public DateTime? DatumZdanitelnehoPlneni { get; set; }
            public DateTime? DatumUhrady { get; set; }

            // Odběratel
            public int? KontaktId { get; set; }
            public string OdberatelNazev { get; set; } = string.Empty;
            public string OdberatelIco { get; set; } = string.Empty;
            public string? OdberatelDic { get; set; }
            public string OdberatelUlice { get; set; } = string.Empty;
            public string OdberatelMesto { get; set; } = string.Empty;
            public string OdberatelPsc { get; set; } = string.Empty;

            // Účetní rámec
            public int? PredkontaceId { get; set; }
            /// <summary>
            /// Not stored. The dash and placeholder remain until other code fills in the assigned
            /// predkontace.
            /// </summary>
            [NotMapped] public string PredkontaceZkratka { get; set; } = "—";
            [NotMapped] public string PredkontacePopis { get; set; } = "Předkontace není přiřazena.";
            public bool VystavenoPlatcemDph { get; set; }

            // Hodnoty
            public decimal CelkemBezDph { get; set; }
            public decimal CelkemDph { get; set; }
            public decimal CelkemSDph { get; set; }
            public decimal UhrazenoCelkem { get; set; }
            /// <summary>
            /// Stored counter of sent reminders, read by UpominkyPopis together with
            /// DatumPosledniUpominky.
            /// </summary>
            public int PocetUpominek { get; set; }
            public DateTime? DatumPosledniUpominky { get; set; }

            // Tiskové personalizace
            public string? TextNadPolozkami { get; set; }
            public string? Poznamka { get; set; }
            public string? RegistracniCisloVozidla { get; set; }
            public DateTime? DatumNoveKontroly { get; set; }

            public List<PolozkaVydaneFaktury> Polozky { get; set; } = new List<PolozkaVydaneFaktury>();
                    public VydanaFaktura()
            {
                
            }

        /// <summary>
        /// Only the two listed codes get their own label. Any other value, including Faktura, an
        /// unknown string or null, shows as Faktura.
        /// </summary>
        [NotMapped]
        public string TypDokladuPopis => TypDokladu switch
        {
            "ZalohovaFaktura" => "Zálohová faktura",
            "Dobropis" => "Dobropis",
            _ => "Faktura"
        };
        /// <summary>
        /// Negative when the invoice is overpaid. For example, CelkemSDph 500 and UhrazenoCelkem
        /// 600 give -100.
        /// </summary>
        [NotMapped]
        public decimal ZbyvaUhradit => CelkemSDph - UhrazenoCelkem;
            /// <summary>
            /// Requires a positive total, so a zero-total invoice is not paid here, although
            /// StavUhradyPopis reports it as Uhrazeno.
            /// </summary>
            [NotMapped]
        public bool JeUhrazeno => UhrazenoCelkem >= CelkemSDph && CelkemSDph > 0;
            /// <summary>
            /// With two reminders and a known last date, this yields 2× followed by the date as
            /// dd.MM.yyyy in parentheses. Without a date it yields just 2×. With zero reminders it
            /// yields a dash.
            /// </summary>
            [NotMapped]
        public string UpominkyPopis =>
            PocetUpominek > 0
                ? DatumPosledniUpominky.HasValue
                    ? $"{PocetUpominek}× ({DatumPosledniUpominky.Value:dd.MM.yyyy})"
                    : $"{PocetUpominek}×"
                : "—";
            /// <summary>
            /// Checked in order: a zero total or full payment, then any partial payment, then the
            /// due date against today. Paid 300 of 1000 reads Částečně uhrazeno even after the due
            /// date.
            /// </summary>
            [NotMapped]
        public string StavUhradyPopis =>
            CelkemSDph == 0 || UhrazenoCelkem >= CelkemSDph ? "Uhrazeno" :
            UhrazenoCelkem > 0 ? "Částečně uhrazeno" :
            DatumSplatnosti.Date < DateTime.Today ? "Po splatnosti" :
            "Neuhrazeno";
    }
}
