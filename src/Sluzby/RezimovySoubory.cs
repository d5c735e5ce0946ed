/*
 * Plain data classes for stored program settings. They cover the list of accounting books and the
 * active database, e-mail sending and invoice message templates, and the look of the program. They
 * hold no logic; the property initializers are the values a new instance starts with.
 */
using System.Text.Json;

namespace Účetní.Sluzby;

/// <summary>
/// One accounting book entry: its name, Ico value, database path and whether it is a practice book.
/// </summary>
public class ZaznamAgendy
{
    public string Nazev { get; set; } = string.Empty;
    public string Ico { get; set; } = string.Empty;
    public string CestaKDatabazi { get; set; } = string.Empty;
    public bool JeCvicnaAgenda { get; set; }
}

public class NastaveniData
{
    public string CestaKDatabazi { get; set; } = string.Empty;
    public string IcoDatabaze { get; set; } = string.Empty;
    public string CestaKIcoDatabaze { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a new instance never has a null list of books.
    /// </summary>
    public List<ZaznamAgendy> Agendy { get; set; } = new();
    public string VychoziCestaAgendy { get; set; } = string.Empty;

    public string PreferovanyEmailKlient { get; set; } = "Automaticky";
    public string CestaKEmailKlientovi { get; set; } = string.Empty;
    public string ArgumentyEmailKlienta { get; set; } = string.Empty;
    /// <summary>
    /// The braced tokens are kept literally here; nothing in this class replaces them.
    /// </summary>
    public string VychoziPredmetEmailuFaktury { get; set; } = "Faktura č. {CisloDokladu} – {MojeFirma}";
    public string VychoziTextEmailuFaktury { get; set; } =
        "Dobrý den,\n\nv příloze Vám zasíláme fakturu č. {CisloDokladu} na částku {Castka}, splatnou dne {DatumSplatnosti}.\n\nDěkujeme.\n{MojeFirma}";

    public bool PrvniSpusteniNedokonceno { get; set; }
    public bool ZobrazitVyberAgendyPriStartu { get; set; } = false;
    public string StylSipkySmeru { get; set; } = "DoluNahoru";
    public bool ZobrazovatStavoveIkony { get; set; } = true;
    public string MotivAplikace { get; set; } = "KlasickySvetly";
    public string VlastniBarvaPlochyHex { get; set; } = "#FFFFFF";
    public string VlastniBarvaPaneluHex { get; set; } = "#F8FAFC";
    public string VlastniBarvaAkcentuHex { get; set; } = "#005A9E";
    /// <summary>
    /// Unlike the panel, surface and accent colours, these three start empty rather than with a hex
    /// value.
    /// </summary>
    public string VlastniBarvaTabulkyHex { get; set; } = "";
    public string VlastniBarvaRameckuHex { get; set; } = "";
    public string VlastniBarvaTextuHex { get; set; } = "";
    public string PismoAplikace { get; set; } = "Segoe UI";
    public double VelikostPismaAplikace { get; set; } = 12.0;

    public string PreskocenaVerzeAktualizace { get; set; } = string.Empty;
}
