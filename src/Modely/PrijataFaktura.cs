/*
 * Holds one received supplier invoice for Entity Framework Core: identifiers, dates, the
 * supplier's address copied onto the document, amounts, an optional attachment and its line items.
 * The payment state is not stored. ZbyvaUhradit and StavUhradyPopis compute it on each read from
 * CelkemSDph, UhrazenoCelkem and DatumSplatnosti. Those read-only values are only as current as
 * these three stored fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely
{
    public class PrijataFaktura : IVerzovanaEntita
    {
        /// <summary>
        /// Because of [ConcurrencyCheck], EF Core puts the loaded value into the WHERE clause of
        /// updates and deletes. If another save changed the row in between, no row matches and
        /// SaveChanges throws DbUpdateConcurrencyException. New records start at 1.
        /// </summary>
        [ConcurrencyCheck] public int VerzeZaznamu { get; set; } = 1;
            public int Id { get; set; }
            /// <summary>
            /// Defaults to the calendar year at the moment the object is constructed, not to a
            /// configured accounting year.
            /// </summary>
            public int UcetniRok { get; set; } = DateTime.Now.Year;
            public string TypDokladu { get; set; } = "Faktura";
            public string CisloDokladu { get; set; } = string.Empty;
            public string EvidencniCisloDokladu { get; set; } = string.Empty;
            public string VariabilniSymbol { get; set; } = string.Empty;
            public string? CisloObjednavky { get; set; }
            public int? VydanaObjednavkaId { get; set; }
            public string? KonstantniSymbol { get; set; }
            public string FormaUhrady { get; set; } = "Převodem";

            public string? MoneyGuid { get; set; }

            public DateTime DatumVystaveni { get; set; }
            public DateTime DatumPrijeti { get; set; }
            public DateTime DatumSplatnosti { get; set; }
            public DateTime? DatumZdanitelnehoPlneni { get; set; }
            public DateTime? DatumUhrady { get; set; }
            public string? CisloUhradovehoDokladu { get; set; }

            // Dodavatel
            public int? KontaktId { get; set; }
            public string DodavatelNazev { get; set; } = string.Empty;
            public string DodavatelIco { get; set; } = string.Empty;
            public string? DodavatelDic { get; set; }
            public string DodavatelUlice { get; set; } = string.Empty;
            public string DodavatelMesto { get; set; } = string.Empty;
            public string DodavatelPsc { get; set; } = string.Empty;

            // Účetní rámec
            public int? PredkontaceId { get; set; }
            /// <summary>
            /// Display-only and not stored. The dash and the placeholder sentence remain until
            /// other code fills in the assigned predkontace.
            /// </summary>
            [NotMapped] public string PredkontaceZkratka { get; set; } = "—";
            [NotMapped] public string PredkontacePopis { get; set; } = "Předkontace není přiřazena.";

            // Hodnoty
            public decimal CelkemBezDph { get; set; }
            public decimal CelkemDph { get; set; }
            public decimal CelkemSDph { get; set; }
            public decimal UhrazenoCelkem { get; set; }

            // Popisy / poznámky
            public string? Popis { get; set; }
            public string? Poznamka { get; set; }

            // Příloha faktury (PDF / foto)
            public string? PrilohaNazev { get; set; }
            public byte[]? PrilohaData { get; set; }
            public List<PolozkaPrijateFaktury> Polozky { get; set; } = new List<PolozkaPrijateFaktury>();
                    public PrijataFaktura()
            {
                
            }
        /// <summary>
        /// Positive while money is owed and negative when overpaid. For example, CelkemSDph 1210
        /// and UhrazenoCelkem 1500 give -290.
        /// </summary>
        [NotMapped]
        public decimal ZbyvaUhradit => CelkemSDph - UhrazenoCelkem;
            /// <summary>
            /// The checks run in order. A zero total or full payment wins first, then any partial
            /// payment, and only an unpaid invoice is compared with today. Example: total 1000,
            /// paid 0, due yesterday gives Po splatnosti, while paid 400 gives Částečně uhrazeno
            /// even when overdue. A negative total with nothing paid also reads Uhrazeno, because 0
            /// &gt;= total.
            /// </summary>
            [NotMapped]
        public string StavUhradyPopis =>
            CelkemSDph == 0 || UhrazenoCelkem >= CelkemSDph ? "Uhrazeno" :
            UhrazenoCelkem > 0 ? "Částečně uhrazeno" :
            DatumSplatnosti.Date < DateTime.Today ? "Po splatnosti" :
            "Neuhrazeno";
    }
}
