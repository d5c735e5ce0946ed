/*
 * Runs a read-only audit of links and totals across the accounting tables and appends a text
 * finding for each problem it detects. Every table involved is loaded once without change
 * tracking, and then each kind of record is checked in memory in a fixed order of passes. Two
 * local helpers share the sets of existing ids built up front: Kontrola reports a dangling link,
 * and Soucet reports when base plus VAT does not match the stored total. Later passes compare
 * header totals with their items, check that bank and cash transfers form mutual pairs, match
 * small assets to journal entries, compare invoiced stock quantities with linked issue slips, and
 * recompute stock balances. Findings start with "CHYBA" for broken links or impossible data and
 * with "K PROVĚŘENÍ" for cases that need review.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Audit uložených vazeb mezi doklady.
/// Pouze čte databázi, provádí agendové kontroly aplikační vrstvy a nálezy přidává do předaného seznamu.
/// </summary>
internal static class AuditDatVazby
{
    /// <summary>
    /// Only appends to nalezy and never clears it, so existing items are kept and calling twice
    /// with the same list duplicates every finding. Findings appear in the order of the passes
    /// below.
    /// </summary>
    internal static void Zkontrolovat(UcetniDatabaze db, List<string> nalezy)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(nalezy);

        // All reads use AsNoTracking and end in ToList, ToHashSet or ToDictionary, so every later
        // check runs on in-memory data and no entity is tracked by the context.
        var kontakty = db.Adresar.AsNoTracking().Select(x => x.Id).ToHashSet();
        // Zkratka is kept alongside the Id so the transfer check can require the code PREVOD
        // without another query.
        var predkontace = db.Predkontace.AsNoTracking()
            .Select(x => new { x.Id, x.Zkratka })
            .ToDictionary(x => x.Id);
        // The anonymous projection loads only the columns the checks use. JeVzor separates
        // templates from real invoices.
        var faktury = db.VydaneFaktury.AsNoTracking().Select(x => new
        {
            x.Id, x.CisloDokladu, x.JeVzor, x.KontaktId, x.PredkontaceId, x.PrijataObjednavkaId,
            x.CelkemBezDph, x.CelkemDph, x.CelkemSDph
        }).ToList();
        var prijFaktury = db.PrijateFaktury.AsNoTracking().Select(x => new
        {
            x.Id, x.CisloDokladu, x.KontaktId, x.PredkontaceId, x.VydanaObjednavkaId,
            x.CelkemBezDph, x.CelkemDph, x.CelkemSDph
        }).ToList();
        var polVydane = db.PolozkyVydaneFaktury.AsNoTracking().ToList();
        var polPrijate = db.PolozkyPrijateFaktury.AsNoTracking().ToList();
        var prObj = db.PrijateObjednavky.AsNoTracking().ToList();
        var vyObj = db.VydaneObjednavky.AsNoTracking().ToList();
        var polPrObj = db.PolozkyPrijateObjednavky.AsNoTracking().ToList();
        var polVyObj = db.PolozkyVydaneObjednavky.AsNoTracking().ToList();
        var banka = db.BankovniDoklady.AsNoTracking().ToList();
        var poklad = db.PokladniDoklady.AsNoTracking().ToList();
        var deník = db.PenezniDenikZaznamy.AsNoTracking().ToList();
        var majetek = db.DrobnyMajetek.AsNoTracking().ToList();
        var skladKarty = db.SkladovePolozky.AsNoTracking().ToList();
        var skladDoklady = db.SkladoveDoklady.AsNoTracking().ToList();
        var skladPol = db.PolozkySkladovychDokladu.AsNoTracking().ToList();
        var servis = db.ServisniZakazky.AsNoTracking().ToList();
        var nastaveni = db.NastaveniAgendy.AsNoTracking().ToList();
        var typyBank = db.TypyZauctovaniBanky.AsNoTracking().ToList();

        // Id sets give constant-time existence checks in Kontrola.
        var platnaPred = predkontace.Keys.ToHashSet();
        var platneFaktury = faktury.Select(x => x.Id).ToHashSet();
        // Unlike platneFaktury, this set excludes templates. It is used wherever a link must point
        // at a real invoice: item checks, service orders, stock documents and the quantity
        // matching.
        var platneSkutecne = faktury.Where(x => !x.JeVzor).Select(x => x.Id).ToHashSet();
        var platnePrijateFakt = prijFaktury.Select(x => x.Id).ToHashSet();
        var platnePrObj = prObj.Select(x => x.Id).ToHashSet();
        var platneVyObj = vyObj.Select(x => x.Id).ToHashSet();
        var platneBankDok = banka.Select(x => x.Id).ToHashSet();
        var platnePokDok = poklad.Select(x => x.Id).ToHashSet();
        var platneMajetek = majetek.Select(x => x.Id).ToHashSet();
        var platneSklad = skladKarty.Select(x => x.Id).ToHashSet();
        var platneSkladDok = skladDoklady.Select(x => x.Id).ToHashSet();

        // A null target means no link and produces nothing. Only a non-null id that is missing
        // from the set is reported. For example, cil = 7 with platne = {1, 2} adds "... = 7:
        // kontakt neexistuje."
        void Kontrola(string zdroj, int id, string pole, int? cil, HashSet<int> platne, string typ)
        {
            if (cil is not null && !platne.Contains(cil.Value))
                nalezy.Add($"CHYBA vazby: {zdroj} ID {id}, {pole} = {cil.Value}: {typ} neexistuje.");
        }
        // Allows for rounding with a tolerance of 0.01 in either direction. For example, 100.00 +
        // 21.00 against 121.01 differs by exactly 0.01 and passes, while 121.02 is reported.
        void Soucet(string popis, decimal zaklad, decimal dph, decimal celkem)
        {
            if (Math.Abs(zaklad + dph - celkem) > 0.01m)
                nalezy.Add($"K PROVĚŘENÍ {popis}: základ {zaklad:N2} + DPH {dph:N2} neodpovídá celku {celkem:N2} Kč (tolerance 0,01 Kč).");
        }

        // Template invoices are skipped entirely, so their contacts, predkontace and totals are
        // never checked.
        foreach (var f in faktury.Where(x => !x.JeVzor))
        {
            Kontrola("vydaná faktura", f.Id, nameof(f.KontaktId), f.KontaktId, kontakty, "kontakt");
            Kontrola("vydaná faktura", f.Id, nameof(f.PredkontaceId), f.PredkontaceId, platnaPred, "předkontace");
            Kontrola("vydaná faktura", f.Id, nameof(f.PrijataObjednavkaId), f.PrijataObjednavkaId, platnePrObj, "přijatá objednávka");
            Soucet($"vydaná faktura {f.CisloDokladu} (ID {f.Id})", f.CelkemBezDph, f.CelkemDph, f.CelkemSDph);
        }

        foreach (var f in prijFaktury)
        {
            Kontrola("přijatá faktura", f.Id, nameof(f.KontaktId), f.KontaktId, kontakty, "kontakt");
            Kontrola("přijatá faktura", f.Id, nameof(f.PredkontaceId), f.PredkontaceId, platnaPred, "předkontace");
            Kontrola("přijatá faktura", f.Id, nameof(f.VydanaObjednavkaId), f.VydanaObjednavkaId, platneVyObj, "vydaná objednávka");
            Soucet($"přijatá faktura {f.CisloDokladu} (ID {f.Id})", f.CelkemBezDph, f.CelkemDph, f.CelkemSDph);
        }

        foreach (var p in polVydane)
        {
            Kontrola("položka vydané faktury", p.Id, nameof(p.VydanaFakturaId), p.VydanaFakturaId, platneFaktury, "vydaná faktura");
            // Items of template invoices skip the stock-card and total checks. Items whose invoice
            // does not exist are still checked, in addition to the dangling link reported just
            // above.
            if (!platneFaktury.Contains(p.VydanaFakturaId) || platneSkutecne.Contains(p.VydanaFakturaId))
            {
                Kontrola("položka vydané faktury", p.Id, nameof(p.SkladovaPolozkaId), p.SkladovaPolozkaId, platneSklad, "skladová karta");
                Soucet($"položka vydané faktury ID {p.Id}", p.CelkemBezDph, p.CastkaDph, p.CelkemSDph);
            }
        }

        foreach (var p in polPrijate)
        {
            Kontrola("položka přijaté faktury", p.Id, nameof(p.PrijataFakturaId), p.PrijataFakturaId, platnePrijateFakt, "přijatá faktura");
            Soucet($"položka přijaté faktury ID {p.Id}", p.CelkemBezDph, p.CastkaDph, p.CelkemSDph);
        }

        foreach (var o in prObj)
        {
            Kontrola("přijatá objednávka", o.Id, nameof(o.KontaktId), o.KontaktId, kontakty, "kontakt");
            Soucet($"přijatá objednávka {o.CisloDokladu} (ID {o.Id})", o.CelkemBezDph, o.CelkemDph, o.CelkemSDph);
        }

        foreach (var o in vyObj)
        {
            Kontrola("vydaná objednávka", o.Id, nameof(o.KontaktId), o.KontaktId, kontakty, "kontakt");
            Soucet($"vydaná objednávka {o.CisloDokladu} (ID {o.Id})", o.CelkemBezDph, o.CelkemDph, o.CelkemSDph);
        }

        foreach (var p in polPrObj)
        {
            Kontrola("položka přijaté objednávky", p.Id, nameof(p.PrijataObjednavkaId), p.PrijataObjednavkaId, platnePrObj, "přijatá objednávka");
            Soucet($"položka přijaté objednávky ID {p.Id}", p.CelkemBezDph, p.CastkaDph, p.CelkemSDph);
            // A quantity of zero or less is only a review finding for order items, whereas the
            // same condition on stock document items is reported as CHYBA.
            if (p.Mnozstvi <= 0)
                nalezy.Add($"K PROVĚŘENÍ položka přijaté objednávky ID {p.Id}: nekladné množství {p.Mnozstvi}.");
        }

        foreach (var p in polVyObj)
        {
            Kontrola("položka vydané objednávky", p.Id, nameof(p.VydanaObjednavkaId), p.VydanaObjednavkaId, platneVyObj, "vydaná objednávka");
            Soucet($"položka vydané objednávky ID {p.Id}", p.CelkemBezDph, p.CastkaDph, p.CelkemSDph);
            if (p.Mnozstvi <= 0)
                nalezy.Add($"K PROVĚŘENÍ položka vydané objednávky ID {p.Id}: nekladné množství {p.Mnozstvi}.");
        }

        // Lookups group items by their order id. Items pointing at a missing order are never
        // visited below, because the loops walk the orders.
        var poloziPrObj = polPrObj.ToLookup(p => p.PrijataObjednavkaId);
        var poloziVyObj = polVyObj.ToLookup(p => p.VydanaObjednavkaId);
        foreach (var o in prObj)
        {
            var polozky = poloziPrObj[o.Id].ToList();
            // Orders without items are not compared, so a nonzero header with no items passes. For
            // example, two items with a base of 50.00 each against a header of 100.02 differ by
            // 0.02 and are reported.
            if (polozky.Count > 0 && (Math.Abs(polozky.Sum(p => p.CelkemBezDph) - o.CelkemBezDph) > 0.01m
                   || Math.Abs(polozky.Sum(p => p.CastkaDph) - o.CelkemDph) > 0.01m
                   || Math.Abs(polozky.Sum(p => p.CelkemSDph) - o.CelkemSDph) > 0.01m))
                nalezy.Add($"K PROVĚŘENÍ přijatá objednávka {o.CisloDokladu} (ID {o.Id}): součty položek neodpovídají hlavičce.");
        }

        foreach (var o in vyObj)
        {
            var polozky = poloziVyObj[o.Id].ToList();
            if (polozky.Count > 0 && (Math.Abs(polozky.Sum(p => p.CelkemBezDph) - o.CelkemBezDph) > 0.01m
                   || Math.Abs(polozky.Sum(p => p.CastkaDph) - o.CelkemDph) > 0.01m
                   || Math.Abs(polozky.Sum(p => p.CelkemSDph) - o.CelkemSDph) > 0.01m))
                nalezy.Add($"K PROVĚŘENÍ vydaná objednávka {o.CisloDokladu} (ID {o.Id}): součty položek neodpovídají hlavičce.");
        }

        foreach (var d in banka)
        {
            Kontrola("bankovní doklad", d.Id, nameof(d.KontaktId), d.KontaktId, kontakty, "kontakt");
            Kontrola("bankovní doklad", d.Id, nameof(d.PredkontaceId), d.PredkontaceId, platnaPred, "předkontace");
            Kontrola("bankovní doklad", d.Id, nameof(d.PokladniDokladId), d.PokladniDokladId, platnePokDok, "pokladní doklad");
            Kontrola("bankovní doklad", d.Id, nameof(d.ZdrojovyDokladPreplatkuId), d.ZdrojovyDokladPreplatkuId, platneBankDok, "zdrojový bankovní doklad");
        }
        foreach (var d in poklad)
        {
            Kontrola("pokladní doklad", d.Id, nameof(d.KontaktId), d.KontaktId, kontakty, "kontakt");
            Kontrola("pokladní doklad", d.Id, nameof(d.PredkontaceId), d.PredkontaceId, platnaPred, "předkontace");
            Kontrola("pokladní doklad", d.Id, nameof(d.BankovniDokladId), d.BankovniDokladId, platneBankDok, "bankovní doklad");
            Kontrola("pokladní doklad", d.Id, nameof(d.ZdrojovyDokladPreplatkuId), d.ZdrojovyDokladPreplatkuId, platnePokDok, "zdrojový pokladní doklad");
        }

        var bankPokladnici = banka.ToDictionary(d => d.Id);
        var pokladPodleId = poklad.ToDictionary(d => d.Id);
        // A cash document id that does not exist is skipped here because Kontrola has already
        // reported it.
        foreach (var bd in banka.Where(d => d.PokladniDokladId is not null))
        {
            if (pokladPodleId.TryGetValue(bd.PokladniDokladId!.Value, out var pd))
            {
                // A transfer must be linked from both sides. Here the bank document points at the
                // cash document, but the cash document does not point back.
                if (pd.BankovniDokladId != bd.Id)
                    nalezy.Add($"CHYBA převodu: bankovní doklad ID {bd.Id} a pokladní doklad ID {pd.Id} nemají vzájemnou vazbu.");
                // Every rule violation is folded into one finding. The bank side must be Výdaj and
                // the cash side Příjem, with equal positive amounts, the same year and the same
                // calendar date (time is ignored through .Date), and no invoice on either side.
                // Both must share an existing predkontace with Zkratka PREVOD. Because of
                // short-circuit evaluation, p is only read after the null and lookup checks have
                // passed.
                if (bd.Smer != "Výdaj" || pd.Smer != "Příjem"
                    || bd.Castka <= 0 || bd.Castka != pd.Castka || bd.UcetniRok != pd.UcetniRok
                    || bd.DatumUhrady.Date != pd.DatumUhrady.Date
                    || bd.VydanaFakturaId is not null || bd.PrijataFakturaId is not null
                    || pd.VydanaFakturaId is not null || pd.PrijataFakturaId is not null
                    || bd.PredkontaceId != pd.PredkontaceId
                    || bd.PredkontaceId is null || !predkontace.TryGetValue(bd.PredkontaceId.Value, out var p)
                    || p.Zkratka != "PREVOD")
                    nalezy.Add($"K PROVĚŘENÍ převod: bankovní doklad ID {bd.Id} a pokladní doklad ID {pd.Id} neodpovídají pravidlům převodu (směr, částka, datum, rok, faktura nebo předkontace PREVOD).");
            }
        }

        // This is the reverse pass. It catches a cash document pointing at a bank document whose
        // PokladniDokladId is null or points elsewhere. A correctly paired transfer produces no
        // finding in either pass.
        foreach (var pd in poklad.Where(d => d.BankovniDokladId is not null))
        {
            if (bankPokladnici.TryGetValue(pd.BankovniDokladId!.Value, out var bd))
            {
                if (bd.PokladniDokladId != pd.Id)
                    nalezy.Add($"CHYBA převodu: pokladní doklad ID {pd.Id} odkazuje na bankovní doklad ID {bd.Id}, který neodkazuje zpět.");
            }
        }

        // The mutual checks alone can miss two bank documents pointing at one cash document, so
        // many-to-one links are reported here with every bank id involved.
        foreach (var g in banka.Where(x => x.PokladniDokladId is not null).GroupBy(x => x.PokladniDokladId!.Value)
                           .Where(g => g.Count() > 1))
            nalezy.Add($"CHYBA převodu: pokladní doklad ID {g.Key} je přiřazen více bankovním dokladům ({string.Join(", ", g.Select(x => x.Id))}).");
        foreach (var g in poklad.Where(x => x.BankovniDokladId is not null).GroupBy(x => x.BankovniDokladId!.Value)
                           .Where(g => g.Count() > 1))
            nalezy.Add($"CHYBA převodu: bankovní doklad ID {g.Key} je přiřazen více pokladním dokladům ({string.Join(", ", g.Select(x => x.Id))}).");

        foreach (var z in deník)
        {
            Kontrola("záznam deníku", z.Id, nameof(z.KontaktId), z.KontaktId, kontakty, "kontakt");
            Kontrola("záznam deníku", z.Id, nameof(z.PredkontaceId), z.PredkontaceId, platnaPred, "předkontace");
            Kontrola("záznam deníku", z.Id, nameof(z.DrobnyMajetekId), z.DrobnyMajetekId, platneMajetek, "majetek");
            // A journal entry may have at most one source among a bank document, a cash document
            // and an asset. Having none is allowed. For example, a bank id plus an asset id gives
            // zdroje = 2 and is reported.
            int zdroje = (z.BankovniDokladId is not null ? 1 : 0) + (z.PokladniDokladId is not null ? 1 : 0)
                + (z.DrobnyMajetekId is not null ? 1 : 0);
            if (zdroje > 1)
                nalezy.Add($"CHYBA vazby: záznam deníku ID {z.Id} má více zdrojových dokladů.");
        }

        // Groups journal entries by asset, so each asset sees its own entries.
        var zaznamyMajetku = deník.Where(z => z.DrobnyMajetekId is not null).ToLookup(z => z.DrobnyMajetekId!.Value);
        foreach (var m in majetek)
        {
            Kontrola("majetek", m.Id, nameof(m.KontaktId), m.KontaktId, kontakty, "kontakt");
            var záznamy = zaznamyMajetku[m.Id].ToList();
            if (záznamy.Count > 1 || (záznamy.Count > 0 && !m.ZapsanoDoDeniku))
                nalezy.Add($"K PROVĚŘENÍ majetek {m.InventarniCislo} (ID {m.Id}): příznak zápisu {m.ZapsanoDoDeniku}, navázaných záznamů deníku {záznamy.Count}.");
            if (m.ZapsanoDoDeniku && záznamy.Count == 0)
                nalezy.Add($"K PROVĚŘENÍ majetek {m.InventarniCislo} (ID {m.Id}): příznak zápisu do deníku je nastaven, ale přímá vazba chybí; starší zápis mohl vzniknout před zavedením vazby.");
            foreach (var z in záznamy)
            {
                // Each linked entry must come from the DrobnyMajetek agenda with direction Vydej
                // and the same year, and its amount must equal UplatnenaDanovaCena. The whole
                // amount must be an expense with zero income.
                if (z.ZdrojAgenda != "DrobnyMajetek" || z.Smer != "Vydej"
                    || z.UcetniRok != m.UcetniRok || z.Castka != m.UplatnenaDanovaCena
                    || z.VydajCelkem != z.Castka || z.PrijemCelkem != 0)
                    nalezy.Add($"K PROVĚŘENÍ majetek {m.InventarniCislo} (ID {m.Id}): záznam deníku ID {z.Id} neodpovídá pořízení; údaje mohly být změněny později.");
            }
        }

        foreach (var n in nastaveni)
        {
            Kontrola("nastavení agendy", n.Id, nameof(n.VychoziPredkontaceVydaneId), n.VychoziPredkontaceVydaneId, platnaPred, "předkontace");
            Kontrola("nastavení agendy", n.Id, nameof(n.VychoziPredkontacePrijateId), n.VychoziPredkontacePrijateId, platnaPred, "předkontace");
        }
        foreach (var t in typyBank)
            Kontrola("typ zaúčtování banky", t.Id, nameof(t.PredkontaceId), t.PredkontaceId, platnaPred, "předkontace");

        foreach (var z in servis)
        {
            Kontrola("servisní zakázka", z.Id, nameof(z.KontaktId), z.KontaktId, kontakty, "kontakt");
            // The set excludes templates, so a link to a template invoice is reported as not
            // existing.
            Kontrola("servisní zakázka", z.Id, nameof(z.VydanaFakturaId), z.VydanaFakturaId, platneSkutecne, "skutečná vydaná faktura");
        }
        // Reports an invoice that is assigned to more than one service order.
        foreach (var g in servis.Where(s => s.VydanaFakturaId != null).GroupBy(s => s.VydanaFakturaId!.Value).Where(g => g.Count() > 1))
            nalezy.Add($"K PROVĚŘENÍ servis: vydaná faktura ID {g.Key} je přiřazena více zakázkám ({string.Join(", ", g.Select(s => s.Id))}).");

        foreach (var d in skladDoklady)
        {
            Kontrola("skladový doklad", d.Id, nameof(d.KontaktId), d.KontaktId, kontakty, "kontakt");
            Kontrola("skladový doklad", d.Id, nameof(d.VydanaFakturaId), d.VydanaFakturaId, platneSkutecne, "skutečná vydaná faktura");
            Kontrola("skladový doklad", d.Id, nameof(d.PrijataFakturaId), d.PrijataFakturaId, platnePrijateFakt, "přijatá faktura");
            // The comparison is exact and case-sensitive, so only these two codes are accepted.
            // The stock passes below count only these two types.
            if (d.TypDokladu != "Prijemka" && d.TypDokladu != "Vydejka")
                nalezy.Add($"CHYBA skladu: doklad {d.CisloDokladu} (ID {d.Id}) má neznámý typ „{d.TypDokladu}“.");
        }

        foreach (var p in skladPol)
        {
            Kontrola("položka skladového dokladu", p.Id, nameof(p.SkladovyDokladId), p.SkladovyDokladId, platneSkladDok, "skladový doklad");
            Kontrola("položka skladového dokladu", p.Id, nameof(p.SkladovaPolozkaId), p.SkladovaPolozkaId, platneSklad, "skladová karta");
            if (p.Mnozstvi <= 0)
                nalezy.Add($"CHYBA skladu: položka dokladu ID {p.Id} má nekladné množství {p.Mnozstvi}.");
            // Recomputes the line total rounded away from zero. For example, 3 × 33.335 = 100.005
            // rounds to 100.01, and a stored 100.00 differs by 0.01, which still passes.
            var očekávaný = Math.Round(p.Mnozstvi * p.CenaZaJednotkuBezDph, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(očekávaný - p.CelkemBezDph) > 0.01m)
                nalezy.Add($"K PROVĚŘENÍ skladová položka dokladu ID {p.Id}: množství × cena {očekávaný:N2}, uložený součet {p.CelkemBezDph:N2} Kč.");
        }

        var poloziSkladu = skladPol.ToLookup(p => p.SkladovyDokladId);
        foreach (var d in skladDoklady)
        {
            var polozky = poloziSkladu[d.Id].ToList();
            // The purchase total rounds each line before summing and uses SkladovaCenaZaJednotku,
            // not the stored line totals. A document without items compares 0 against its header,
            // so a nonzero header is reported.
            var nákup = polozky.Sum(p => Math.Round(p.Mnozstvi * p.SkladovaCenaZaJednotku, 2, MidpointRounding.AwayFromZero));
            if (Math.Abs(nákup - d.CelkemNakupniBezDph) > 0.01m)
                nalezy.Add($"K PROVĚŘENÍ skladový doklad {d.CisloDokladu} (ID {d.Id}): nákupní součet položek {nákup:N2}, hlavička {d.CelkemNakupniBezDph:N2} Kč.");
            // Only issue slips carry a selling total. It is the plain sum of stored line totals.
            if (d.TypDokladu == "Vydejka")
            {
                var prodej = polozky.Sum(p => p.CelkemBezDph);
                if (Math.Abs(prodej - d.CelkemProdejniBezDph) > 0.01m)
                    nalezy.Add($"K PROVĚŘENÍ výdejka {d.CisloDokladu} (ID {d.Id}): prodejní součet položek {prodej:N2}, hlavička {d.CelkemProdejniBezDph:N2} Kč.");
            }
        }

        // Groups invoice items that reference a stock card by invoice, so they can be compared
        // with the issue slips linked to the same invoice.
        var poloziFakturFaktury = polVydane.Where(p => p.SkladovaPolozkaId is not null).ToLookup(p => p.VydanaFakturaId);
        foreach (var doklady in skladDoklady.Where(d => d.TypDokladu == "Vydejka" && d.VydanaFakturaId is not null).GroupBy(d => d.VydanaFakturaId!.Value))
        {
            // Template invoices and missing invoices are skipped. A missing invoice has already
            // been reported by Kontrola.
            if (!platneSkutecne.Contains(doklady.Key))
                continue;
            var fakturováno = poloziFakturFaktury[doklady.Key].GroupBy(p => p.SkladovaPolozkaId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Mnozstvi));
            var navázáno = doklady.SelectMany(d => poloziSkladu[d.Id]).GroupBy(p => p.SkladovaPolozkaId)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Mnozstvi));
            // The key union makes a card present on only one side compare against 0. For example,
            // invoicing 5 units of card 12 with slips of 3 and 2 passes, but a single slip of 3
            // gives "fakturováno 5, ... 3".
            foreach (var klíč in fakturováno.Keys.Union(navázáno.Keys))
            {
                var f = fakturováno.GetValueOrDefault(klíč);
                var s = navázáno.GetValueOrDefault(klíč);
                if (f != s)
                    nalezy.Add($"K PROVĚŘENÍ skladová karta ID {klíč}, vydaná faktura ID {doklady.Key}: fakturováno {f}, na navázaných výdejkách {s}; může jít o částečné plnění nebo pozdější úpravu.");
            }
        }

        var dokladPodleId = skladDoklady.ToDictionary(d => d.Id);
        var skladPoloziKarty = skladPol.ToLookup(p => p.SkladovaPolozkaId);
        foreach (var karta in skladKarty)
        {
            // Negative stock is checked on every card, including cards whose stock is not tracked.
            if (karta.MnozstviSkladem < 0)
                nalezy.Add($"CHYBA skladu: karta {karta.Kod} (ID {karta.Id}) má záporný stav {karta.MnozstviSkladem}.");
            if (!karta.SledovatSklad)
                continue;
            // Starts from zero because no opening balance is stored. A card with an opening
            // balance therefore always differs and is reported for review.
            decimal zůstatek = 0;
            bool jeZSkladovehoDokladu = true;
            foreach (var pohyb in skladPoloziKarty[karta.Id])
            {
                // An item whose document is missing or of an unknown type is not counted, and it
                // clears the flag. That card is then reported even when the numbers match.
                if (!dokladPodleId.TryGetValue(pohyb.SkladovyDokladId, out var doklad)
                    || doklad.TypDokladu != "Prijemka" && doklad.TypDokladu != "Vydejka")
                    jeZSkladovehoDokladu = false;
                else
                    zůstatek += doklad.TypDokladu == "Prijemka" ? pohyb.Mnozstvi : -pohyb.Mnozstvi;
            }

            // For example, receipts of 10 and issues of 4 give 6, and a stored stock of 6 passes.
            if (karta.MnozstviSkladem != zůstatek || !jeZSkladovehoDokladu)
                nalezy.Add($"K PROVĚŘENÍ skladová karta {karta.Kod} (ID {karta.Id}): stav {karta.MnozstviSkladem}, součet dostupných příjemek a výdejek {zůstatek}. Počáteční stav a historii nastavení sledování nelze ze záznamů ověřit.");
        }
    }
}
