/*
 * Keeps an in-memory, ordinally keyed string map of layout and work settings, loaded lazily from
 * an XML file and written back only when a change flag is set. All state goes through one lock,
 * and every accessor first makes sure a load has happened. If no file existed, the map can be
 * filled once from the database table. After a backup restore it is overwritten from the restored
 * records. Both of those paths save immediately. Keys starting with "Pripominky:" are left out of
 * migration and restore.
 */
namespace Účetní.Sluzby
{
    using global::Microsoft.EntityFrameworkCore;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Xml.Linq;
    using global::Účetní.Databaze;
    using global::Účetní.Modely;

    /// <summary>
    /// Místní uložiště XML kopií rozložení a pracovních nastavení mimo hlavní SQLite databázi.
    /// </summary>
    public static class UlozisteRozlozeniXml
    {
        /// <summary>
        /// Guards every static field below. File and database work runs outside it.
        /// </summary>
        private static readonly object Zamek = new();
        private static readonly Dictionary<string, string> Polozky = new(global::System.StringComparer.Ordinal);
        /// <summary>
        /// Set as soon as a load is attempted, even for a missing or corrupt file, so later
        /// accessors do not reload.
        /// </summary>
        private static bool _nacteno;
        /// <summary>
        /// True if the file existed at load time, even if it was empty or corrupt. Migration from
        /// the database is then skipped.
        /// </summary>
        private static bool _souborExistoval;
        /// <summary>
        /// Dirty flag. Set by any real change and cleared only after a successful save.
        /// </summary>
        private static bool _zmeneno;

        public static string VychoziCestaSouboru =>
            Path.Combine(NastaveniProgramu.SlozkaMestnichDat, "rozlozeni_ui.xml");

        public static bool MaNeulozeneZmeny
        {
            get
            {
                lock (Zamek)
                    return _zmeneno;
            }
        }

        /// <summary>
        /// Replaces all state. A relative path is resolved against the current directory. A missing
        /// file leaves an empty map. Elements with a blank or missing Klic are skipped, and for
        /// duplicate keys the last one wins.
        /// </summary>
        public static void NacistPriStartu(string? cestaXml = null)
        {
            string cesta = string.IsNullOrWhiteSpace(cestaXml)
                ? VychoziCestaSouboru
                : Path.GetFullPath(cestaXml);

            lock (Zamek)
            {
                Polozky.Clear();
                _zmeneno = false;
                _nacteno = true;
                _souborExistoval = File.Exists(cesta);

                if (!_souborExistoval)
                    return;

                try
                {
                    XDocument dokument = XDocument.Load(cesta);
                    if (dokument.Root == null)
                        return;

                    foreach (XElement polozka in dokument.Root.Elements("Polozka"))
                    {
                        string? klic = polozka.Attribute("Klic")?.Value;
                        if (string.IsNullOrWhiteSpace(klic))
                            continue;

                        Polozky[klic] = polozka.Value;
                    }
                }
                catch
                {
                    // Poškozený soubor nesmí znemožnit start programu.
                    Polozky.Clear();
                }
            }
        }

        /// <summary>
        /// Loads from the default path only if nothing has been loaded yet, so content loaded
        /// earlier from a custom path is kept.
        /// </summary>
        public static void ZajistitNacteni()
        {
            lock (Zamek)
            {
                if (_nacteno)
                    return;

                NacistPriStartu();
            }
        }

        /// <summary>
        /// For example, "pripominky:x" gives false because the prefix check ignores case, "Faktury"
        /// gives true, and a blank or null key gives false.
        /// </summary>
        public static bool JeKlicRozlozeni(string? klic)
        {
            if (string.IsNullOrWhiteSpace(klic))
                return false;

            return !klic.StartsWith("Pripominky:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The emptiness check is repeated inside the lock after the query, because the query runs
        /// unlocked and the map may have been filled in the meantime. Records with a blank
        /// configuration are not copied. The save happens only if at least one record was taken.
        /// </summary>
        public static void MigrovatZDatabazePokudPrazdne(UcetniDatabaze db, string? cestaXml = null)
        {
            ZajistitNacteni();

            lock (Zamek)
            {
                if (_souborExistoval || Polozky.Count > 0)
                    return;
            }

            try
            {
                List<NastaveniTabulky> zaznamy = db.NastaveniTabulek
                    .AsNoTracking()
                    .ToList();

                bool nacteno = false;
                lock (Zamek)
                {
                    if (_souborExistoval || Polozky.Count > 0)
                        return;

                    foreach (NastaveniTabulky zaznam in zaznamy)
                    {
                        if (!JeKlicRozlozeni(zaznam.NazevTabulky) ||
                            string.IsNullOrWhiteSpace(zaznam.KonfiguraceJson))
                            continue;

                        Polozky[zaznam.NazevTabulky] = zaznam.KonfiguraceJson;
                        nacteno = true;
                    }

                    if (nacteno)
                        _zmeneno = true;
                }

                if (nacteno)
                    UlozitPokudZmeneno(cestaXml);
            }
            catch
            {
                // Staré databáze migrace nemusí obsahovat. Pokud tabulku nelze číst,
                // program běží dál s prázdným uložištěm a vytvoří si XML sám.
            }
        }

        /// <summary>
        /// A blank key returns null without triggering a load.
        /// </summary>
        public static string? Ziskat(string? klic)
        {
            if (string.IsNullOrWhiteSpace(klic))
                return null;

            ZajistitNacteni();

            lock (Zamek)
                return Polozky.TryGetValue(klic, out string? hodnota) ? hodnota : null;
        }

        public static bool ObsahujeKlic(string? klic)
        {
            if (string.IsNullOrWhiteSpace(klic))
                return false;

            ZajistitNacteni();

            lock (Zamek)
                return Polozky.ContainsKey(klic);
        }

        /// <summary>
        /// A null value removes the key. The method returns true only when the map actually
        /// changed. For example, setting the same value again returns false and leaves the dirty
        /// flag as it was. Changes stay in memory until they are saved.
        /// </summary>
        public static bool Nastavit(string? klic, string? hodnota)
        {
            if (string.IsNullOrWhiteSpace(klic))
                return false;

            ZajistitNacteni();

            lock (Zamek)
            {
                if (hodnota == null)
                {
                    if (!Polozky.Remove(klic))
                        return false;

                    _zmeneno = true;
                    return true;
                }

                if (Polozky.TryGetValue(klic, out string? stavajici) &&
                    string.Equals(stavajici, hodnota, StringComparison.Ordinal))
                    return false;

                Polozky[klic] = hodnota;
                _zmeneno = true;
                return true;
            }
        }

        /// <summary>
        /// The entries are snapshotted in ordinal key order under the lock, so the file content is
        /// deterministic and the slow write runs unlocked. On any failure the flag stays set and
        /// the method returns false.
        /// </summary>
        public static bool UlozitPokudZmeneno(string? cestaXml = null)
        {
            string cesta = string.IsNullOrWhiteSpace(cestaXml)
                ? VychoziCestaSouboru
                : Path.GetFullPath(cestaXml);

            List<KeyValuePair<string, string>> polozky;
            lock (Zamek)
            {
                if (!_zmeneno)
                    return false;

                polozky = Polozky
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .ToList();
            }

            try
            {
                string? slozka = Path.GetDirectoryName(cesta);
                if (!string.IsNullOrWhiteSpace(slozka))
                    Directory.CreateDirectory(slozka);

                XDocument dokument = new(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement(
                        "RozlozeniUI",
                        new XAttribute("Verze", "1"),
                        polozky.Select(p =>
                            new XElement(
                                "Polozka",
                                new XAttribute("Klic", p.Key),
                                p.Value)))
                );

                // Zapisujeme nejprve do dočasného souboru a teprve potom nahradíme cíl.
                // Při přerušení programu tak zůstane buď předchozí, nebo kompletně nový soubor.
                string dočasný = cesta + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    dokument.Save(dočasný);
                    File.Move(dočasný, cesta, true);
                }
                finally
                {
                    // After a successful move the temporary file no longer exists, so this removes
                    // only the leftovers of a failed save or move.
                    if (File.Exists(dočasný))
                        File.Delete(dočasný);
                }

                lock (Zamek)
                {
                    if (Polozky.Count == polozky.Count &&
                        polozky.All(p => Polozky.TryGetValue(p.Key, out string? v) &&
                            string.Equals(v, p.Value, StringComparison.Ordinal)))
                        _zmeneno = false;
                    _souborExistoval = true;
                }

                return true;
            }
            catch
            {
                // Uložení pracovních nastavení samo o sobě nemá shodit celé ukončení nebo start.
                // Při dalším běhu zůstane poslední uložený soubor nebo se použijí výchozí hodnoty.
                return false;
            }
        }

        /// <summary>
        /// Vrátí snapshot klíčů rozložení a pracovních nastavení pro přiložení do zálohy.
        /// </summary>
        public static Dictionary<string, string> ExportovatProZalohu()
        {
            // Returns a copy, so the backup code cannot change the shared map.
            ZajistitNacteni();

            lock (Zamek)
                return new Dictionary<string, string>(Polozky, StringComparer.Ordinal);
        }

        /// <summary>
        /// Po obnově zálohy přepíše místní XML hodnotami z databáze obnovené zálohy.
        /// </summary>
        public static void NacistPoObnoveZalohy(
            IEnumerable<NastaveniTabulky> zaznamy,
            string? cestaXml = null)
        {
            // Unlike migration, blank configurations are copied too. Local keys missing from the
            // restored records are kept. Only values that differ mark the map changed and cause a
            // save.
            ZajistitNacteni();

            bool zmeneno = false;
            lock (Zamek)
            {
                foreach (NastaveniTabulky zaznam in zaznamy)
                {
                    if (!JeKlicRozlozeni(zaznam.NazevTabulky))
                        continue;

                    if (!Polozky.TryGetValue(zaznam.NazevTabulky, out string? stavajici) ||
                        !string.Equals(stavajici, zaznam.KonfiguraceJson, StringComparison.Ordinal))
                    {
                        Polozky[zaznam.NazevTabulky] = zaznam.KonfiguraceJson;
                        zmeneno = true;
                    }
                }

                if (zmeneno)
                    _zmeneno = true;
            }

            if (zmeneno)
                UlozitPokudZmeneno(cestaXml);
        }

        /// <summary>
        /// Clears the loaded flag as well, so the next accessor reads the file again.
        /// </summary>
        internal static void ResetovatProTesty()
        {
            lock (Zamek)
            {
                Polozky.Clear();
                _nacteno = false;
                _souborExistoval = false;
                _zmeneno = false;
            }
        }
    }
}
