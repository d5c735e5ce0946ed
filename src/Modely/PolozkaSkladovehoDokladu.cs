/*
 * Holds one line of a stock document, linked to a stock item whose code, name and unit it carries.
 * Quantity, unit price and line total raise PropertyChanged when their value actually changes, so
 * a grid bound to them refreshes; the other members give no notification.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Účetní.Modely
{
    /// <summary>
    /// Řádek položky skladového dokladu.
    /// </summary>
    public class PolozkaSkladovehoDokladu : INotifyPropertyChanged
    {
        public int Id { get; set; }

        public int SkladovyDokladId { get; set; }
        public SkladovyDoklad? SkladovyDoklad { get; set; } // Přímý cizí klíč (bez explicit InverseProperty)
        public int SkladovaPolozkaId { get; set; }
        public SkladovaPolozka? SkladovaPolozka { get; set; }

        public string Kod { get; set; } = string.Empty;
        public string Nazev { get; set; } = string.Empty;
        public string Jednotka { get; set; } = "ks";
        public int Poradi { get; set; }

        // Vlastnosti s oznamováním změn pro živou aktualizaci v DataGridu
        private decimal _mnozstvi;
        public decimal Mnozstvi
        {
            get => _mnozstvi;
            set { if (_mnozstvi != value) { _mnozstvi = value; OznamitZmenu(); } }
        }

        private decimal _cenaZaJednotkuBezDph;
        public decimal CenaZaJednotkuBezDph
        {
            get => _cenaZaJednotkuBezDph;
            set { if (_cenaZaJednotkuBezDph != value) { _cenaZaJednotkuBezDph = value; OznamitZmenu(); } }
        }

        /// <summary>
        /// SkladovaCenaZaJednotku gives no notification, so a grid won't see changes to it while
        /// the row is shown. Nothing here computes CelkemBezDph from quantity and price.
        /// </summary>
        public decimal SkladovaCenaZaJednotku { get; set; }

        private decimal _celkemBezDph;
        public decimal CelkemBezDph
        {
            get => _celkemBezDph;
            set { if (_celkemBezDph != value) { _celkemBezDph = value; OznamitZmenu(); } }
        }

        // Implementace rozhraní INotifyPropertyChanged pro živý refresh
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter reports itself
        /// without a string literal.
        /// </summary>
        private void OznamitZmenu([CallerMemberName] string? nazev = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nazev));
    }
}
