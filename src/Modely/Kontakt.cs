/*
 * Holds a contact (business partner) as an Entity Framework Core entity, plus a few unmapped
 * values for the contact grid. These are a selection flag that raises change notifications for a
 * header checkbox, one line of all e-mails, and a lock icon and tooltip driven by whether the
 * contact has links to documents. MaVazbyNaDoklady and PopisVazebNaDoklady are neither stored nor
 * computed here, so whoever loads the contacts must fill them in before the icon and tooltip mean
 * anything.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely
{
    public class Kontakt : IVerzovanaEntita, INotifyPropertyChanged
    {
        // 1. 👇 Pole pro UI výběr 👇
        private bool _jeVybrany;
        public event PropertyChangedEventHandler? PropertyChanged;

        public int Id { get; set; }

        // Odkaz na odpovídající kontakt v účetním softwaru Money S3.
        public string? MoneyGuid { get; set; }
        public string? Dic { get; set; }
        public bool JePlatceDph { get; set; } = false;
        public string? Telefon { get; set; }

        // 3 pole pro e-mail a bankovní spojení
        public string? Email1 { get; set; }
        public string? Email2 { get; set; }
        public string? Email3 { get; set; }
        public string? CisloUctu { get; set; }
        public string? KodBanky { get; set; }

        // Spojí aktivní e-maily do jednoho řádku pro odesílací okno
        [NotMapped]
        public string VsechnyEmaily => string.Join("; ", new[] { Email1, Email2, Email3 }.Where(e => !string.IsNullOrWhiteSpace(e)));

        // 2. 👇 Kabel pro checkbox v hlavičce tabulky 👇
        [NotMapped]
        public bool JeVybrany
        {
            get => _jeVybrany;
            set
            {
                // Because of the equality check, setting the same value again raises no
                // PropertyChanged.
                if (_jeVybrany != value)
                {
                    _jeVybrany = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JeVybrany)));
                }
            }
        }

        // Příznak, že kontakt má vazby na doklady (nelze smazat).
        [NotMapped] public bool MaVazbyNaDoklady { get; set; }

        [NotMapped] public string IkonaVazby => MaVazbyNaDoklady ? "🔒" : string.Empty;

        [NotMapped]
        public string TooltipVazby => MaVazbyNaDoklady
            ? $"Kontakt je navázán na doklady ({PopisVazebNaDoklady}) a nelze jej smazat."
            : "Kontakt není navázán na žádný doklad (lze bezpečně smazat).";

        /// <summary>
        /// EF Core treats VerzeZaznamu as a concurrency token: the loaded value goes into the
        /// update's WHERE condition, so if another save has changed the row, the update matches
        /// nothing and throws a concurrency exception.
        /// </summary>
        [ConcurrencyCheck]
        public int VerzeZaznamu { get; set; } = 1;

        public string Nazev { get; set; } = string.Empty;
        public string Skupina { get; set; } = string.Empty;

        public string Ico { get; set; } = string.Empty;
        public string Ulice { get; set; } = string.Empty;
        public string Mesto { get; set; } = string.Empty;
        public string Psc { get; set; } = string.Empty;
[NotMapped] public string PopisVazebNaDoklady { get; set; } = string.Empty;

    }
}
