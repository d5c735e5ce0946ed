/*
 * Carries one accounting year's figures from the code that builds them to the code that presents
 * them. Values are set once through init-only properties in an object initializer, and the class
 * computes nothing itself except a few derived read-only properties. Unset properties fall back to
 * defaults: the expense mode "Skutecne", empty read-only lists, and six labelled balance rows with
 * zero at both dates. The flat-rate flag comes from the mode string by a case-insensitive
 * comparison with "Pausal", so any other value, null included, counts as actual expenses. The
 * uncapped flat rate, the cap, the cap flag and the claimed expenses are stored as supplied, and
 * nothing here checks them against one another.
 */
using System;
using System.Collections.Generic;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    /// <summary>
    /// Kontejner s účetními daty za jeden rok určenými pro daňové poradce.
    /// </summary>
    public sealed class DanovePodkladyData
    {
        /// <summary>
        /// Rok, ke kterému se data vztahují.
        /// </summary>
        public int UcetniRok { get; init; }

        /// <summary>
        /// Datum a čas vygenerování podkladů.
        /// </summary>
        public DateTime DatumGenerovani { get; init; } = DateTime.Now;

        /// <summary>
        /// Údaje o účetní jednotce.
        /// </summary>
        public MojeFirma Firma { get; init; } = new();

        /// <summary>
        /// Informace, zda je subjekt plátcem DPH.
        /// </summary>
        public bool JePlatceDph { get; init; }

        /// <summary>
        /// Indikátor, zda je účetní rok uzavřen.
        /// </summary>
        public bool JeRokUzamcen { get; init; }

        // --- Výsledková data daňových a nedaňových částí ---

        /// <summary>
        /// Režim uplatnění výdajů ("Skutecne" nebo "Pausal").
        /// </summary>
        public string RezimVydaju { get; init; } = "Skutecne";

        /// <summary>
        /// Udává, zda jsou výdaje uplatňovány paušálem.
        /// </summary>
        public bool JePausalniRezim => string.Equals(RezimVydaju, "Pausal", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Procento paušálních výdajů.
        /// </summary>
        public int PausalProcento { get; init; }

        /// <summary>
        /// Součet daňových příjmů za celý rok.
        /// </summary>
        public decimal DanovePrijmy { get; init; }

        /// <summary>
        /// Skutečně vynaložené daňové výdaje.
        /// </summary>
        public decimal SkutecneDanoveVydaje { get; init; }

        /// <summary>
        /// Paušál vypočtený procentem bez uplatnění stropu.
        /// </summary>
        public decimal VypoctenyPausalBezStropu { get; init; }

        /// <summary>
        /// Zákonný strop paušálu, pokud je stanoven.
        /// </summary>
        public decimal? ZakonnyStropPausalu { get; init; }

        /// <summary>
        /// True, pokud byl paušál omezen stropem.
        /// </summary>
        public bool BylUplatnenStropPausalu { get; init; }

        /// <summary>
        /// Uplatněné výdaje celkem.
        /// </summary>
        public decimal UplatneneVydaje { get; init; }

        /// <summary>
        /// Daňový základ.
        /// </summary>
        public decimal DanovyZaklad { get; init; }

        /// <summary>
        /// Počet nezařazených záznamů.
        /// </summary>
        public int PocetNezarazenychZaznamu { get; init; }

        /// <summary>
        /// Nedaňové příjmy celkem.
        /// </summary>
        public decimal NedanovePrijmyCelkem { get; init; }

        /// <summary>
        /// Nedaňové výdaje celkem.
        /// </summary>
        public decimal NedanoveVydajeCelkem { get; init; }

        // --- Majetek (Aktiva) a Cizí zdroje (Pasiva) ---

        /// <summary>
        /// Hmotný a drobný majetek.
        /// </summary>
        public StavMajetkuAZavazku Majetek { get; init; } = new("Hmotný a drobný majetek", 0, 0);
        /// <summary>
        /// Zásoby na skladě.
        /// </summary>
        public StavMajetkuAZavazku Zasoby { get; init; } = new("Zásoby (Sklad)", 0, 0);
        /// <summary>
        /// Pohledávky.
        /// </summary>
        public StavMajetkuAZavazku Pohledavky { get; init; } = new("Pohledávky", 0, 0);
        /// <summary>
        /// Peníze v pokladně.
        /// </summary>
        public StavMajetkuAZavazku Pokladna { get; init; } = new("Peníze v hotovosti (Pokladna)", 0, 0);
        /// <summary>
        /// Peníze na bankovních účtech.
        /// </summary>
        public StavMajetkuAZavazku Banka { get; init; } = new("Peníze na bankovních účtech (Banka)", 0, 0);
        /// <summary>
        /// Závazky.
        /// </summary>
        public StavMajetkuAZavazku Zavazky { get; init; } = new("Závazky", 0, 0);

        // --- Konkrétní uceleně definované výpisy seznamů ---

        /// <summary>
        /// Seznam otevřených pohledávek.
        /// </summary>
        public IReadOnlyList<OtevrenaFakturaPodklad> OtevrenePohledavky { get; init; } = Array.Empty<OtevrenaFakturaPodklad>();
        /// <summary>
        /// Seznam otevřených závazků.
        /// </summary>
        public IReadOnlyList<OtevrenaFakturaPodklad> OtevreneZavazky { get; init; } = Array.Empty<OtevrenaFakturaPodklad>();
        /// <summary>
        /// Seznam majetku v užívání.
        /// </summary>
        public IReadOnlyList<MajetekVUzivaniPodklad> MajetekVUzivani { get; init; } = Array.Empty<MajetekVUzivaniPodklad>();

        /// <summary>
        /// Rozpis daňových příjmů podle předkontací.
        /// </summary>
        public IReadOnlyList<RozpisPredkontacePodkladu> RozpisDanovychPrijmu { get; init; } = Array.Empty<RozpisPredkontacePodkladu>();
        /// <summary>
        /// Rozpis daňových výdajů podle předkontací.
        /// </summary>
        public IReadOnlyList<RozpisPredkontacePodkladu> RozpisDanovychVydaju { get; init; } = Array.Empty<RozpisPredkontacePodkladu>();
        /// <summary>
        /// Rozpis nedaňových příjmů podle předkontací.
        /// </summary>
        public IReadOnlyList<RozpisPredkontacePodkladu> RozpisNedanovychPrijmu { get; init; } = Array.Empty<RozpisPredkontacePodkladu>();
        /// <summary>
        /// Rozpis nedaňových výdajů podle předkontací.
        /// </summary>
        public IReadOnlyList<RozpisPredkontacePodkladu> RozpisNedanovychVydaju { get; init; } = Array.Empty<RozpisPredkontacePodkladu>();

        /// <summary>
        /// Builds a new six-element array on every read, with the five asset rows first and the
        /// liabilities row last, so a report that iterates it gets the rows in that fixed order.
        /// Each row object appears twice: once here and once through its own property, which keeps
        /// the table and the individual rows in agreement. With the defaults, the table still has
        /// six rows, each carrying its label and zeros.
        /// </summary>
        public IReadOnlyList<StavMajetkuAZavazku> TabulkaMajetkuAZavazku => new[] { Majetek, Zasoby, Pohledavky, Pokladna, Banka, Zavazky };
        /// <summary>
        /// Sums the start-of-year column of the five asset rows only, leaving Zavazky out, so this
        /// is gross assets rather than assets minus liabilities. For example, Majetek 100 000,
        /// Zasoby 20 000, Pohledavky 15 000, Pokladna 5 000 and Banka 60 000 give 200 000, whatever
        /// the liabilities are. Decimal addition throws OverflowException rather than wrapping if
        /// the sum exceeds the decimal range.
        /// </summary>
        public decimal MajetekCelkemK1Lednu => Majetek.K1Lednu + Zasoby.K1Lednu + Pohledavky.K1Lednu + Pokladna.K1Lednu + Banka.K1Lednu;
        /// <summary>
        /// Uses the same five-row sum for the year-end column, so the two totals can be compared as
        /// a year-on-year change in assets. With all defaults, both totals are 0. Both are
        /// recomputed on each read from whatever rows the initializer supplied, and no value is
        /// cached.
        /// </summary>
        public decimal MajetekCelkemK31Prosinci => Majetek.K31Prosinci + Zasoby.K31Prosinci + Pohledavky.K31Prosinci + Pokladna.K31Prosinci + Banka.K31Prosinci;
    }
}
