/*
 * Holds the settings that decide when issued and received invoices are watched before and after
 * their due date. It is serialized as JSON, while the computed intervals are left out of it.
 */
using System.Text.Json.Serialization;

namespace Účetní.Sluzby
{
    public sealed class NastaveniHlidaniFaktur
    {
        public bool HlidatVydanePredSplatnosti { get; set; }
        public bool HlidatVydanePoSplatnosti { get; set; } = true;
        public bool HlidatPrijatePredSplatnosti { get; set; }
        public bool HlidatPrijatePoSplatnosti { get; set; } = true;
        public int IntervalDni { get; set; } = 7;
        public int? IntervalPoSplatnostiVydaneDni { get; set; }
        public int? IntervalPoSplatnostiPrijateDni { get; set; }

        /// <summary>
        /// Uses the per-type interval, or IntervalDni when that is null, clamped to 1–365. For
        /// example, null with IntervalDni 0 gives 1, and 500 gives 365.
        /// </summary>
        [JsonIgnore]
        public int EfektivniIntervalVydane
            => Math.Clamp(IntervalPoSplatnostiVydaneDni ?? IntervalDni, 1, 365);

        [JsonIgnore]
        public int EfektivniIntervalPrijate
            => Math.Clamp(IntervalPoSplatnostiPrijateDni ?? IntervalDni, 1, 365);
        public int DnyPredSplatnostiVydane { get; set; } = 3;
        public int DnyPredSplatnostiPrijate { get; set; } = 3;

        /// <summary>
        /// Keyed by an int id; setting an existing key replaces its date.
        /// </summary>
        public Dictionary<int, DateTime> OdlozeneVydaneDo { get; set; } = new();
        public Dictionary<int, DateTime> OdlozenePrijateDo { get; set; } = new();

        /// <summary>
        /// Adding the same id again leaves one entry.
        /// </summary>
        public HashSet<int> OdlozeneVydaneNaStart { get; set; } = new();
        public HashSet<int> OdlozenePrijateNaStart { get; set; } = new();
    }
}
