/*
 * Stores one recurring reminder: its text, its action type and repeat interval as strings, when it
 * next comes due, an optional template row link, and its snooze and last-completion state. It has
 * no logic of its own.
 */
using System;

namespace Účetní.Modely
{
    public class Pripominka
    {
        public int Id { get; set; }
        public string Nazev { get; set; } = string.Empty;
        public string? Popis { get; set; }
        public string TypAkce { get; set; } = "Textova";
        public string Opakovani { get; set; } = "Mesicne";
        /// <summary>
        /// DateTime.Today, so the time part is midnight of the day of construction.
        /// </summary>
        public DateTime DatumDalsihoPripomenuti { get; set; } = DateTime.Today;

        // 🧠 STABILNÍ VAZBA NA KONKRÉTNÍ ŠABLONU (Neměnící se ID řádku v SQL databázi)
        public int? VzorId { get; set; }

        public bool Aktivni { get; set; } = true;

        // 🖱️ STAV ODLOŽENÍ NA POZDĚJI (SNOOZE) A PAMĚŤ SPLNĚNÍ
        public DateTime? OdlozenoDo { get; set; }
        public bool OdlozenoNaPristiSpusteni { get; set; }
        public DateTime? PosledniSplneni { get; set; }
    }
}
