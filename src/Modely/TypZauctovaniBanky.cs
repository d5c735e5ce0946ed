/*
 * Names a bank posting type with a direction, defaulting to Oba, an optional predkontace link and
 * a flag marking system types.
 */
namespace Účetní.Modely
{
    public class TypZauctovaniBanky
    {
        public int Id { get; set; }

        public string Nazev { get; set; } = string.Empty;

            /// <summary>
            /// Kterou predkontaci ma banka pouzit ve vybranem smeru.
            /// </summary>
            public string Smer { get; set; } = "Oba";

            /// <summary>
            /// Nullable foreign key paired with the Predkontace navigation below, so a type may
            /// have no predkontace.
            /// </summary>
            public int? PredkontaceId { get; set; }
        public Predkontace Predkontace { get; set; }

        /// <summary>
        /// Ochrana proti omylnému smazání typu.
        /// </summary>
        public bool JeSystemovy { get; set; }
    }
}
