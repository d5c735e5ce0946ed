/*
 * Record for a small asset, covering its acquisition, tax and disposal data. The date it was put
 * into use follows the acquisition date until it is set on its own.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Účetní.Modely;

public class DrobnyMajetek
{
    /// <summary>
    /// Becomes true on the first DatumZarazeni assignment, even of null. From then on, changes to
    /// DatumPorizeni no longer copy into it.
    /// </summary>
    private bool _datumZarazeniNastaveno;

    public int Id { get; set; }
    /// <summary>
    /// Defaults to the program's active accounting year at construction time, not the calendar
    /// year.
    /// </summary>
    public int UcetniRok { get; set; } = Sluzby.NastaveniProgramu.AktivniUcetniRok;
    public string InventarniCislo { get; set; } = string.Empty;
    public string Nazev { get; set; } = string.Empty;

    /// <summary>Hmotný, Nehmotný, Věcné břemeno, Drobný majetek</summary>
    public string Kategorie { get; set; } = "Hmotný";
    public DateTime DatumPorizeni
    {
        get => _datumPorizeni;
        set
        {
            _datumPorizeni = value;
            if (!_datumZarazeniNastaveno)
            {
                _datumZarazeni = value;
            }
        }
    }

    /// <summary>Datum uvedení do užívání; dokud není nastaveno, přebírá DatumPorizeni.</summary>
    public DateTime? DatumZarazeni
    {
        get => _datumZarazeni;
        set
        {
            _datumZarazeni = value;
            _datumZarazeniNastaveno = true;
        }
    }
    public decimal PorizovaciCenaBezDph { get; set; }
    public decimal PorizovaciCenaSDph { get; set; }
    /// <summary>Sazba DPH v procentech (0, 12 nebo 21).</summary>
    public int SazbaDph { get; set; }
    public decimal UplatnenaDanovaCena { get; set; }
    public string? VyrobniCislo { get; set; }
    public string? Umisteni { get; set; }
    public string? CisloDokladuPorizeni { get; set; }
    public int? KontaktId { get; set; }
    public string? DodavatelNazev { get; set; }

    /// <summary>Stav Aktivní / Vyřazeno.</summary>
    public string Stav { get; set; } = "Aktivní";
    public DateTime? DatumVyrazeni { get; set; }
    /// <summary>Prodej, Likvidace, Vklad, Zničení, Ztráta, Převod apod.</summary>
    public string? ZpusobVyrazeni { get; set; }
    /// <summary>True pokud je majetek již zapsán v peněžním deníku.</summary>
    public bool ZapsanoDoDeniku { get; set; }
    public string? Poznamka { get; set; }

    /// <summary>
    /// Both dates start as today, so a new record has equal dates until one of them is changed.
    /// </summary>
    private DateTime _datumPorizeni = DateTime.Today;
    private DateTime? _datumZarazeni = DateTime.Today;
    /// <summary>
    /// Counts as disposed when the status says Vyřazeno or a disposal date exists, even if the
    /// status is still Aktivní.
    /// </summary>
    [NotMapped] public bool JeVyrazeny => Stav == "Vyřazeno" || DatumVyrazeni.HasValue;
}
