/*
 * Defines a booking template: short code and name, receipt or expense kind, tax effect, journal
 * column, active and system flags, and an optional bank rule, plus display texts for grids and
 * drop-downs.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely
{
    public class Predkontace
    {
        public int Id { get; set; }
        public string Zkratka { get; set; } = string.Empty;
        public string Nazev { get; set; } = string.Empty;
        public string TypPohybu { get; set; } = "Prijem"; // "Prijem" nebo "Vydej"
        public bool JeDanovy { get; set; } = true;
        public string SloupecDeniku { get; set; } = string.Empty;
        public bool Aktivni { get; set; } = true;
        public bool JeSystemovy { get; set; } = false;
        public string? PravidloBanka { get; set; }

        // Sdílená prezentační logika, pouze pro zobrazování v pohledech (Views) a Grids.
        // Negeneruje fyzický sloupec v databázi.
        [NotMapped] public string TypPohybuPopis => TypPohybu == "Vydej" ? "Výdaj" : "Příjem";
        [NotMapped] public string DanovyDopadPopis => JeDanovy ? "Daňový" : "Nedaňový";
        [NotMapped] public string ZobrazeniVRoletce => $"{Zkratka} – {Nazev}";
    }
}
