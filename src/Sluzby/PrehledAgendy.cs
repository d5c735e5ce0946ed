/*
 * Read-only figures for the accounting-year dashboard. Totals, balances, invoice counts and lists
 * are set once when the object is created. Net profit, total cash, estimated claimed expenses and
 * the estimated tax base are computed from them on each read. MesicniPrehled, RozpadPredkontace
 * and TopPartner hold the rows of its lists.
 */
using System;
using System.Collections.Generic;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Souhrnný přehled agendy za účetní rok.
/// </summary>
public sealed class PrehledAgendy
{
    public int UcetniRok { get; init; }

    public decimal DanovePrijmy { get; init; }

    public decimal DanoveVydaje { get; init; }

    /// <summary>
    /// Actual income minus actual expenses, whatever expense mode the settings choose.
    /// </summary>
    public decimal CistyDanovyZisk => DanovePrijmy - DanoveVydaje;

    public NastaveniAgendy? NastaveniAgendy { get; init; }

    /// <summary>
    /// Depends on RezimVydaju. "Skutecne" returns the actual tax expenses. "Pausal" with a
    /// percentage from 0 to 100 returns income × percentage / 100, e.g. 500 000 × 60 / 100 = 300
    /// 000. Missing settings, any other mode or a percentage outside 0–100 give null.
    /// </summary>
    public decimal? OrientacniUplatneneVydaje
    {
        get
        {
            return NastaveniAgendy?.RezimVydaju switch
            {
                "Skutecne" => DanoveVydaje,
                "Pausal" when NastaveniAgendy.PausalProcento is >= 0 and <= 100
                    => DanovePrijmy * NastaveniAgendy.PausalProcento / 100m,
                _ => null
            };
        }
    }

    public decimal? OrientacniZakladDane
    {
        get
        {
            // Null whenever the claimed expenses are null. Otherwise income minus them, e.g. 500
            // 000 − 300 000 = 200 000; under "Skutecne" the result can be negative.
            if (OrientacniUplatneneVydaje is not decimal uplatnene)
                return null;

            return DanovePrijmy - uplatnene;
        }
    }

    public decimal NedanovePrijmy { get; init; }

    public decimal NedanoveVydaje { get; init; }

    public decimal ZustatekBanka { get; init; }

    public decimal ZustatekPokladna { get; init; }

    /// <summary>
    /// Bank and cash balances added together.
    /// </summary>
    public decimal PenizeCelkem => ZustatekBanka + ZustatekPokladna;

    public decimal VydaneCelkem { get; init; }

    public decimal VydaneUhrazeno { get; init; }

    public decimal VydaneZbyvaUhradit { get; init; }

    public decimal VydanePoSplatnostiCastka { get; init; }

    public int VydanePoSplatnostiPocet { get; init; }

    public decimal PrijateCelkem { get; init; }

    public decimal PrijateUhrazeno { get; init; }

    public decimal PrijateZbyvaUhradit { get; init; }

    public decimal PrijatePoSplatnostiCastka { get; init; }

    public int PrijatePoSplatnostiPocet { get; init; }

    public int NespárovaneBankovniPohybyPocet { get; init; }

    public int OtevreneObjednavkyPocet { get; init; }

    public int PocetKontaktu { get; init; }

    /// <summary>
    /// The lists default to empty arrays, so a summary built without them has no rows rather than
    /// null.
    /// </summary>
    public IReadOnlyList<MesicniPrehled> Mesice { get; init; } = Array.Empty<MesicniPrehled>();

    public IReadOnlyList<RozpadPredkontace> RozpadPredkontaci { get; init; } = Array.Empty<RozpadPredkontace>();

    public IReadOnlyList<TopPartner> TopOdberatele { get; init; } = Array.Empty<TopPartner>();

    public IReadOnlyList<TopPartner> TopDodavatele { get; init; } = Array.Empty<TopPartner>();
}

public sealed class MesicniPrehled
{
    public int Mesic { get; init; }

    public string NazevMesice { get; init; } = string.Empty;

    public decimal DanovePrijmy { get; init; }

    public decimal DanoveVydaje { get; init; }

    /// <summary>
    /// Computed for one month the same way CistyDanovyZisk is for the year.
    /// </summary>
    public decimal Zisk => DanovePrijmy - DanoveVydaje;
}

public sealed class RozpadPredkontace
{
    public string Zkratka { get; init; } = string.Empty;

    public string Nazev { get; init; } = string.Empty;

    public string Smer { get; init; } = string.Empty;

    public string DanovyDopad { get; init; } = string.Empty;

    public decimal Celkem { get; init; }
}

public sealed class TopPartner
{
    public string Nazev { get; init; } = string.Empty;

    public int PocetDokladu { get; init; }

    public decimal Celkem { get; init; }
}
