/*
 * Creates and reads per-year document numbering series through the UcetniDatabaze context.
 * ZajistitVychoziRady either inserts a full default set of ten series for a year that has none, or
 * tops up selected missing agendas for a year that already has some. Both numbering methods call
 * it first, so a series normally exists before the lookup. They then choose the active series with
 * the lowest Id for the agenda and year. PridelitDalsiCislo persists the incremented counter,
 * while NahledDalsihoCisla changes nothing beyond what the ensure step may insert.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Globální výchozí číselné řady při založení nového účetního roku.
/// </summary>
public static class CiselneRadySluzba
{
    /// <summary>
    /// Zajistí výchozí číselné řady pro daný rok.
    /// Pokud pro rok nejsou žádné číselné řady, vytvoří celou sadu (včetně agendových).
    /// Pokud pro rok již řady existují, chybějící agendové doplní.
    /// </summary>
    public static void ZajistitVychoziRady(UcetniDatabaze db, int rok)
    {
        // One query for the whole year decides the branch: with no rows at all, the full set is
        // inserted; with even one row, only the per-agenda checks below run.
        bool existujRady = db.CiselneRady.Any(r => r.UcetniRok == rok);

        if (!existujRady)
        {
            // Nový rok bez řad — plná výchozí sada
            db.CiselneRady.AddRange(
                new CiselnaRada { UcetniRok = rok, Agenda = "VydanaFaktura", Nazev = "Vydané faktury – hlavní", Prefix = rok.ToString(), PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "PrijataFaktura", Nazev = "Přijaté faktury", Prefix = $"PF{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "PrijataObjednavka", Nazev = "Přijaté objednávky", Prefix = $"PO{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "VydanaObjednavka", Nazev = "Vydané objednávky", Prefix = $"VO{rok}-", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "BankovniDoklad", Nazev = "Bankovní doklady", Prefix = $"B{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "PokladnaPrijem", Nazev = "Příjmové pokladní doklady", Prefix = $"PP{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "PokladnaVydej", Nazev = "Výdajové pokladní doklady", Prefix = $"PV{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "Prijemka", Nazev = "Příjemky", Prefix = $"PR{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "Vydejka", Nazev = "Výdejky", Prefix = $"VY{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true },
                new CiselnaRada { UcetniRok = rok, Agenda = "Servis", Nazev = "Servisní zakázky", Prefix = $"SR{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true }
            );
            // Every series starts at AktualniCislo 0, so the first assigned number is 1; for 2025
            // the issued-invoice series yields "20250001".
            db.SaveChanges();
        }
        else
        {
            // Rok už existuje — doplň agendové řady, které tam chybějí
            var chybejici = new List<CiselnaRada>();

            // Each check is a separate database query that filters on both the year and the
            // agenda, so series from other years never count as present.
            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "PrijataFaktura"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "PrijataFaktura", Nazev = "Přijaté faktury", Prefix = $"PF{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "PrijataObjednavka"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "PrijataObjednavka", Nazev = "Přijaté objednávky", Prefix = $"PO{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "VydanaObjednavka"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "VydanaObjednavka", Nazev = "Vydané objednávky", Prefix = $"VO{rok}-", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "BankovniDoklad"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "BankovniDoklad", Nazev = "Bankovní doklady", Prefix = $"B{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "PokladnaPrijem"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "PokladnaPrijem", Nazev = "Příjmové pokladní doklady", Prefix = $"PP{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "PokladnaVydej"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "PokladnaVydej", Nazev = "Výdajové pokladní doklady", Prefix = $"PV{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "Prijemka"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "Prijemka", Nazev = "Příjemky", Prefix = $"PR{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "Vydejka"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "Vydejka", Nazev = "Výdejky", Prefix = $"VY{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            if (!db.CiselneRady.Any(r => r.UcetniRok == rok && r.Agenda == "Servis"))
                chybejici.Add(new CiselnaRada { UcetniRok = rok, Agenda = "Servis", Nazev = "Servisní zakázky", Prefix = $"SR{rok}", PocetMist = 4, AktualniCislo = 0, Aktivni = true });

            // Nothing is saved when every checked agenda already exists.
            if (chybejici.Count > 0)
            {
                db.CiselneRady.AddRange(chybejici);
                db.SaveChanges();
            }
        }
    }

    /// <summary>
    /// Náhled dalšího čísla v dané agendě pro rok (bez navýšení).
    /// </summary>
    public static string NahledDalsihoCisla(UcetniDatabaze db, string agenda, int rok)
    {
        // This can write to the database, so even a preview may insert series for a new year.
        ZajistitVychoziRady(db, rok);

        // When several active series share the agenda and year, ordering by Id makes the choice
        // repeatable; inactive series are never chosen.
        var rada = db.CiselneRady
            .Where(r => r.Agenda == agenda && r.UcetniRok == rok && r.Aktivni)
            .OrderBy(r => r.Id)
            .FirstOrDefault();

        // The fallback string is built only when no active series matches and is not stored
        // anywhere.
        return rada?.NahledDalsihoCisla ?? $"{rok}0001";
    }

    /// <summary>
    /// Přiřadí další číslo v dané agendě a navýší počet.
    /// </summary>
    public static string PridelitDalsiCislo(UcetniDatabaze db, string agenda, int rok)
    {
        ZajistitVychoziRady(db, rok);

        var rada = db.CiselneRady
            .Where(r => r.Agenda == agenda && r.UcetniRok == rok && r.Aktivni)
            .OrderBy(r => r.Id)
            .FirstOrDefault();

        // This fallback leaves no counter behind, so repeated calls for an unmatched agenda return
        // the same string.
        if (rada is null)
            return $"{rok}0001";

        // The counter is incremented and saved before the number is returned, so the returned
        // value is already stored.
        rada.AktualniCislo++;
        db.SaveChanges();

        // With prefix "VO2025-", 4 digits and counter 7, the result is "VO2025-0007". PadLeft
        // never truncates, so counter 12345 gives "VO2025-12345".
        return rada.Prefix + rada.AktualniCislo.ToString().PadLeft(rada.PocetMist, '0');
    }
}
