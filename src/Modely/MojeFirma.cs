/*
 * Stores the user's own company details for documents and prints: identity, contact, bank details,
 * address, register entry, logo and stamp images, and defaults for new documents.
 */
using System.ComponentModel.DataAnnotations;

namespace Účetní.Modely
{
    public class MojeFirma
    {
        public int Id { get; set; }

        // Cvičná agenda
        public bool JeCvicnaAgenda { get; set; } = false;

        // Licenční klíč
        public string? LicencniKlic { get; set; }

        public string Nazev { get; set; } = string.Empty;
        public string Ico { get; set; } = string.Empty;
        public string? Dic { get; set; }
        public bool JePlatceDph { get; set; } = false;

        // Sekundární kontaktní informace
        public string? Telefon { get; set; }
        public string? Email { get; set; }
        public string? Web { get; set; }

        // Platební údaje
        public string? CisloUctu { get; set; }
        public string? KodBanky { get; set; }
        public string? Iban { get; set; }
        public string? Swift { get; set; }

        // Adresa a zápisy v rejstřících
        public string Ulice { get; set; } = string.Empty;
        public string Mesto { get; set; } = string.Empty;
        public string Psc { get; set; } = string.Empty;
        public string? ZapisVRejstriku { get; set; }

        // Vizuální identita (Logo a Razítko pro PDF tisky)
        public byte[]? LogoObrazek { get; set; }
        public byte[]? RazitkoObrazek { get; set; }

        // Ekonomické výchozí hodnoty, se kterými program počítá při tvorbě dokladů
        public int VychoziSplatnostDny { get; set; } = 14;
        public int VychoziSazbaDph { get; set; } = 21;
    }
}
