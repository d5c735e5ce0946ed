/*
 * Stores per supplier its ICO and name, the contact it maps to, and text patterns for pulling
 * invoice fields out of documents. It also keeps the usual booking template, due days, payment
 * form and description for prefilling.
 */
using System.ComponentModel.DataAnnotations;

namespace Účetní.Modely
{
    /// <summary>
    /// Samoučící se pravidlo pro rychlé rozpoznávání přijatých faktur a následné předvyplnění údajů.
    /// </summary>
    public class PravidloRozpoznaniDodavatele
    {
        public int Id { get; set; }

        public string DodavatelIco { get; set; } = string.Empty;
        public string DodavatelNazev { get; set; } = string.Empty;
        public int? KontaktId { get; set; }

        // Klíčová slova a vzory pro vytěžování
        public string? KlicovaSlovaDodavatele { get; set; }
        public string? VzorCislaDokladu { get; set; }
        public string? VzorVariabilnihoSymbolu { get; set; }
        public string? VzorDataVystaveni { get; set; }
        public string? VzorDataSplatnosti { get; set; }
        public string? VzorCastkyBezDph { get; set; }
        public string? VzorCastkyCelkem { get; set; }

        // Samoučící se atributy
        public int? PredkontaceId { get; set; }
        public int? ObvyklaSplatnostDny { get; set; }
        public string? ObvyklaFormaUhrady { get; set; }
        public string? ObvyklyPopis { get; set; }

        /// <summary>
        /// Defaults to local time at construction and is not updated here, so callers must set it
        /// on each change.
        /// </summary>
        public DateTime PosledniAktualizace { get; set; } = DateTime.Now;
    }
}
