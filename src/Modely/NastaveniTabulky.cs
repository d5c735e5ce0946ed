/*
 * Persists a grid's column layout as JSON text keyed by the grid's name; KonfiguraceJson defaults
 * to an empty JSON array.
 */
using System.ComponentModel.DataAnnotations;

namespace Účetní.Modely
{
    public class NastaveniTabulky
    {
        public int Id { get; set; }

        // Unikátní identifikátor tabulky, např. "FakturyVydane_Grid" nebo "KontaktyRozcestnik"
        [Required]
        public string NazevTabulky { get; set; } = string.Empty;

        // Konfigurace sloupců uložená jako JSON řetězec
        [Required]
        public string KonfiguraceJson { get; set; } = "[]";
    }

}
