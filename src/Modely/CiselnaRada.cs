/*
 * Document number series for one agenda and accounting year, with a preview of the next number and
 * a readable agenda label.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Účetní.Modely;

public class CiselnaRada
{
    public int Id { get; set; }
    public int UcetniRok { get; set; } = DateTime.Now.Year;
    public string Agenda { get; set; } = string.Empty;
    public string Nazev { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public int PocetMist { get; set; } = 4;
    public int AktualniCislo { get; set; }
    public bool Aktivni { get; set; } = true;

    /// <summary>
    /// AktualniCislo is the last number used. Prefix FV, four places and 41 preview as FV0042, and
    /// PadLeft never shortens, so 12345 stays whole.
    /// </summary>
    [NotMapped]
    public string NahledDalsihoCisla => Prefix + (AktualniCislo + 1).ToString().PadLeft(PocetMist, '0');
    /// <summary>
    /// Unknown agenda codes are shown as stored.
    /// </summary>
    [NotMapped]
    public string AgendaPopis => Agenda switch
    {
        "VydanaFaktura" => "Vydané faktury",
        "ZalohovaFaktura" => "Zálohové faktury",
        "PrijataFaktura" => "Přijaté faktury",
        "BankovniDoklad" => "Bankovní doklady",
        "PokladnaPrijem" => "Pokladna – příjmy",
        "PokladnaVydej" => "Pokladna – výdaje",
        "Prijemka" => "Skladové příjemky",
        "Vydejka" => "Skladové výdejky",
        "Servis" => "Servisní zakázky",
        _ => Agenda
    };
}
