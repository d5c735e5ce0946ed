/*
 * Keeps an in-memory copy of the print templates for one accounting database and mirrors every
 * database read into a backup XML file. A read first checks the cache against the database's full
 * path, and on a miss queries the templates ordered by name, stores clones in the cache and
 * rewrites the XML. Callers always receive clones, so editing a returned template never changes
 * the cached list. The lock guards the cache fields and the XML writes, while database queries
 * run outside it.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Účetní.Sluzby;

public static class MezipametSablonSluzba
{
    /// <summary>
    /// Guards _nactenaCestaDb and _sablony together, so a reader never sees a path paired with
    /// another database's list.
    /// </summary>
    private static readonly object Zamek = new();
    private static readonly JsonSerializerOptions JsonMoznosti = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Full path of the database whose templates are in _sablony; null together with _sablony after
    /// Zneplatnit.
    /// </summary>
    private static string? _nactenaCestaDb;
    private static List<TiskovaSablona>? _sablony;
    private static long _generace;

    /// <summary>
    /// The XML name depends only on the path text, not the database contents. Uppercasing first
    /// makes "c:\data\a.db" and "C:\DATA\A.DB" share one file. The name keeps the first 12 hex
    /// characters (6 bytes) of the SHA-256 digest.
    /// </summary>
    public static string CestaXmlProDatabazi(string cestaDatabaze)
    {
        var plnaCesta = Path.GetFullPath(cestaDatabaze).ToUpperInvariant();
        var otisk = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plnaCesta))).Substring(0, 12);
        return Path.Combine(NastaveniProgramu.SlozkaMestnichDat, $"tiskove_sablony_{otisk}.xml");
    }

    /// <summary>
    /// Null means the database has no file path (empty or ":memory:") or the path could not be
    /// read; callers then neither cache nor write XML.
    /// </summary>
    private static string? ZjistitCestuDb(UcetniDatabaze db)
    {
        try
        {
            var cesta = db.Database.GetDbConnection().DataSource;
            return string.IsNullOrWhiteSpace(cesta) || cesta == ":memory:" ? null : Path.GetFullPath(cesta);
        }
        catch { return null; }
    }

    public static void Zneplatnit()
    {
        lock (Zamek)
        {
            _nactenaCestaDb = null;
            _sablony = null;
            _generace++;
        }
    }

    /// <summary>
    /// A custom XML path skips the cache check, so that call always queries the database and writes
    /// the XML to that path.
    /// </summary>
    public static List<TiskovaSablona> NacistVse(UcetniDatabaze db, string? vlastniCestaXml = null)
    {
        var cestaDb = ZjistitCestuDb(db);
        if (cestaDb != null && string.IsNullOrWhiteSpace(vlastniCestaXml))
            lock (Zamek)
                if (_sablony != null && string.Equals(_nactenaCestaDb, cestaDb, StringComparison.OrdinalIgnoreCase))
                    return _sablony.Select(Klonovat).ToList();

        long generace;
        lock (Zamek) generace = _generace;

        // On a miss the caller gets this queried list itself, while the cache holds separate
        // clones of it.
        var sablony = db.TiskoveSablony
            .AsNoTracking()
            .OrderBy(s => s.Nazev)
            .ToList();

        if (cestaDb != null)
        {
            lock (Zamek)
            {
                if (_generace == generace)
                {
                    _nactenaCestaDb = cestaDb;
                    _sablony = sablony.Select(Klonovat).ToList();
                }
                if (_generace == generace || !string.IsNullOrWhiteSpace(vlastniCestaXml))
                    UlozitPojistneXml(cestaDb, sablony, vlastniCestaXml);
            }
        }

        return sablony;
    }

    /// <summary>
    /// Checks the cache against the active path without opening a database; only on a miss does it
    /// open a new context and go through NacistVse.
    /// </summary>
    public static List<TiskovaSablona> NacistVseZRamNeboDb()
    {
        var aktivniCesta = OchranaDatabaze.AktivniCesta;
        if (!string.IsNullOrWhiteSpace(aktivniCesta))
        {
            var cesta = Path.GetFullPath(aktivniCesta);
            lock (Zamek)
                if (_sablony != null && string.Equals(_nactenaCestaDb, cesta, StringComparison.OrdinalIgnoreCase))
                    return _sablony.Select(Klonovat).ToList();
        }

        using var db = new UcetniDatabaze();
        db.Inicializovat(false);
        return NacistVse(db);
    }

    /// <summary>
    /// With several defaults of one type, the first by name wins, because NacistVse orders by
    /// Nazev.
    /// </summary>
    public static TiskovaSablona? NajitVychozi(UcetniDatabaze db, string typ)
        => NacistVse(db).FirstOrDefault(s => s.TypDokladu == typ && s.JeVychozi);

    /// <summary>
    /// Bezpečně vrací výchozí šablonu pro daný typ dokladu.
    /// Pokud nenajde výchozí šablonu, vybere aspoň první šablonu daného typu.
    /// </summary>
    public static TiskovaSablona? NajitVychoziNeboPrvni(UcetniDatabaze db, string typ)
    {
        var sablony = NacistVse(db);
        return sablony.FirstOrDefault(s => s.TypDokladu == typ && s.JeVychozi)
               ?? sablony.FirstOrDefault(s => s.TypDokladu == typ);
    }

    /// <summary>
    /// Unlike NacistVse it never reads from the cache, so the cache and the default XML always take
    /// the current table contents.
    /// </summary>
    public static void ObnovitZDatabaze(UcetniDatabaze db)
    {
        var cestaDb = ZjistitCestuDb(db);
        var sablony = db.TiskoveSablony
            .AsNoTracking()
            .OrderBy(s => s.Nazev)
            .ToList();
        if (cestaDb != null)
        {
            lock (Zamek)
            {
                _generace++;
                _nactenaCestaDb = cestaDb;
                _sablony = sablony.Select(Klonovat).ToList();
                UlozitPojistneXml(cestaDb, sablony);
            }
        }
    }

    private static void UlozitPojistneXml(string cestaDb, IReadOnlyList<TiskovaSablona> sablony, string? vlastniCestaXml = null)
    {
        try
        {
            var cestaXml = string.IsNullOrWhiteSpace(vlastniCestaXml) ? CestaXmlProDatabazi(cestaDb) : Path.GetFullPath(vlastniCestaXml);
            var adresar = Path.GetDirectoryName(cestaXml);
            if (!string.IsNullOrWhiteSpace(adresar))
                Directory.CreateDirectory(adresar);

            // Each Sablona element repeats a few fields as attributes and holds the whole template
            // as JSON text in its content.
            var dokument = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("TiskoveSablony",
                    new XAttribute("Verze", "1"),
                    new XAttribute("Databaze", cestaDb),
                    sablony.Select(s => new XElement("Sablona",
                        new XAttribute("Id", s.Id),
                        new XAttribute("TypDokladu", s.TypDokladu),
                        new XAttribute("Nazev", s.Nazev),
                        new XAttribute("JeVychozi", s.JeVychozi),
                        JsonSerializer.Serialize(s)))));

            // Saving to a uniquely named temporary file and then moving it over the target
            // replaces the old backup only once the new one is fully written. If saving or moving
            // throws, finally deletes the leftover temporary file.
            var docasny = cestaXml + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                dokument.Save(docasny);
                File.Move(docasny, cestaXml, true);
            }
            finally
            {
                if (File.Exists(docasny)) File.Delete(docasny);
            }
        }
        catch
        {
            // Databáze zůstává autoritativní úložiště; pojistný XML soubor nesmí
            // zablokovat načtení existující databáze nebo uložení šablony.
        }
    }

    /// <summary>
    /// Makes a deep copy by a JSON round trip, so only properties System.Text.Json serializes are
    /// copied. A null deserialization result gives an empty template instead.
    /// </summary>
    public static TiskovaSablona Klonovat(TiskovaSablona s)
    {
        var json = JsonSerializer.Serialize(s);
        return JsonSerializer.Deserialize<TiskovaSablona>(json, JsonMoznosti) ?? new TiskovaSablona();
    }
}
