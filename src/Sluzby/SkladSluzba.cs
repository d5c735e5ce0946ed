/*
 * Keeps stock cards and stock documents consistent: receipts and issues are built as document
 * lines, applied to the cards by UlozitSkladovyDoklad, and then each card's quantity is recomputed
 * from every saved line. NaskladnitPolozky and VyskladnitPolozkuVydaneFaktury find or create
 * cards, take the next number from the number series, save the document through
 * UlozitSkladovyDoklad and then link the invoice lines to it. Edits and SmazatSkladovyDoklad first
 * reverse the stored lines through StornovatPolozky. Receipts move a card's purchase price to a
 * weighted average, while issues only lower the quantity. Document methods open their own
 * transaction only when none is open, so they can run inside a caller's transaction.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Stateless; every method works on the passed UcetniDatabaze and its change tracker, so tracked
/// but unsaved cards in db.SkladovePolozky.Local are seen by the lookups.
/// </summary>
public static class SkladSluzba
{
    /// <summary>
    /// These exact values are stored in TypDokladu and are also passed to PridelitDalsiCislo as the
    /// series key.
    /// </summary>
    public const string TypPrijemka = "Prijemka";
    public const string TypVydejka = "Vydejka";

    /// <summary>
    /// True when the licence has the Sklad module, or in trial mode while the trial limit is not
    /// reached; SynchronizovatStavySkladu uses it to return 0 instead of failing.
    /// </summary>
    public static bool JeModulSkladDostupny(UcetniDatabaze db)
    {
        var spravaLicence = new SpravaLicenceSluzba(db);
        return spravaLicence.MaModul(ModulyLicence.Sklad) ||
               (spravaLicence.JeZkusebniRezim && !spravaLicence.DosazenZkusebniLimit());
    }

    /// <summary>
    /// A positive id decides alone: the card is sought only by id, and a miss returns null without
    /// trying code or name. Otherwise the code is matched first, then the name, with trimmed,
    /// case-insensitive comparisons.
    /// </summary>
    public static SkladovaPolozka? NajitExistujiciKartu(
        UcetniDatabaze db,
        int? skladovaPolozkaId,
        string? kodNeboEan,
        string? nazev)
    {
        ArgumentNullException.ThrowIfNull(db);

        if (skladovaPolozkaId is int kartaId and > 0)
        {
            // The tracker is searched before the database to avoid a query when the card is
            // already loaded.
            return db.SkladovePolozky.Local.FirstOrDefault(p => p.Id == kartaId)
                   ?? db.SkladovePolozky.SingleOrDefault(p => p.Id == kartaId);
        }

        var cistyKod = kodNeboEan?.Trim() ?? string.Empty;
        var cistyNazev = nazev?.Trim() ?? string.Empty;
        // Tracked cards come first, including unsaved ones, and database rows are added only when
        // no tracked card has the same Id, so each Id appears once.
        var lokalni = db.SkladovePolozky.Local.ToList();
        var databaze = db.SkladovePolozky.ToList();
        var vsechny = lokalni.Concat(databaze.Where(v => lokalni.All(l => l.Id != v.Id))).ToList();

        // A code or EAN is compared with both Kod and CarovyKod; a miss falls through to the name
        // search instead of returning.
        if (!string.IsNullOrEmpty(cistyKod))
        {
            var podleKodu = vsechny.FirstOrDefault(p =>
                string.Equals(p.Kod?.Trim(), cistyKod, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.CarovyKod?.Trim(), cistyKod, StringComparison.OrdinalIgnoreCase));
            if (podleKodu is not null)
            {
                return podleKodu;
            }
        }

        // The name is also tried as a code or barcode before it is compared with Nazev. When
        // several cards match, the first in list order wins.
        if (!string.IsNullOrEmpty(cistyNazev))
        {
            var podleEanNebotoKodu = vsechny.FirstOrDefault(p =>
                string.Equals(p.Kod?.Trim(), cistyNazev, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.CarovyKod?.Trim(), cistyNazev, StringComparison.OrdinalIgnoreCase));
            return podleEanNebotoKodu ?? vsechny.FirstOrDefault(p =>
                string.Equals(p.Nazev?.Trim(), cistyNazev, StringComparison.OrdinalIgnoreCase));
        }

        // Reached when both code and name are blank, or when a code was given with no hit and no
        // name.
        return null;
    }

    /// <summary>
    /// With vynutitNovouKartu the lookup is skipped and a card is always created; zalozenaNova
    /// tells the caller whether the result is new.
    /// </summary>
    public static SkladovaPolozka NajitNeboZalozitKartu(
        UcetniDatabaze db,
        int? skladovaPolozkaId,
        string? kod,
        string? nazev,
        string? jednotka,
        decimal nakupniCenaBezDph,
        int sazbaDph,
        out bool zalozenaNova,
        bool vynutitNovouKartu = false)
    {
        ArgumentNullException.ThrowIfNull(db);
        SpravaLicenceSluzba.OveritOpravneniSkladu(db);
        zalozenaNova = false;

        if (!vynutitNovouKartu)
        {
            var existujici = NajitExistujiciKartu(db, skladovaPolozkaId, kod, nazev);
            if (existujici is not null)
            {
                return existujici;
            }

            // A caller that names a specific card must not silently get a fresh card in its place,
            // so a vanished id is an error rather than a reason to create one.
            if (skladovaPolozkaId is int kartaId and > 0)
            {
                throw new InvalidOperationException($"Skladová karta ID {kartaId} již neexistuje.");
            }
        }

        // Blank name and code get defaults; a blank code is replaced by a generated SKL-nnnn code.
        var bezpecnyNazev = string.IsNullOrWhiteSpace(nazev) ? "Skladová položka" : nazev.Trim();
        var vyslednyKod = string.IsNullOrWhiteSpace(kod) ? GenerovatUnikatniKod(db, "SKL") : kod.Trim();

        // A supplied code can already be taken only when the lookup was skipped, because a
        // matching code would otherwise have returned the existing card. It then serves as the
        // base of a generated code, e.g. kod "ab-1" gives prefix AB1 and a code such as AB1-0008.
        if (db.SkladovePolozky.Local.Any(p => string.Equals(p.Kod, vyslednyKod, StringComparison.OrdinalIgnoreCase))
            || db.SkladovePolozky.Any(p => p.Kod == vyslednyKod))
        {
            vyslednyKod = GenerovatUnikatniKod(db, string.IsNullOrWhiteSpace(kod) ? "SKL" : kod);
        }

        // Stock starts at zero, so the quantity comes only from documents. The sale price starts
        // equal to the purchase price.
        var karta = new SkladovaPolozka
        {
            Kod = vyslednyKod,
            Nazev = bezpecnyNazev,
            Jednotka = string.IsNullOrWhiteSpace(jednotka) ? "ks" : jednotka.Trim(),
            SledovatSklad = true,
            MnozstviSkladem = 0m,
            NakupniCenaBezDph = nakupniCenaBezDph,
            ProdejniCenaBezDph = nakupniCenaBezDph,
            SazbaDph = sazbaDph,
            Aktivni = true
        };

        // Saved at once so the card gets its database Id, which NaskladnitPolozky writes into the
        // document line and the invoice link before the document itself is saved.
        db.SkladovePolozky.Add(karta);
        db.SaveChanges();
        zalozenaNova = true;
        return karta;
    }

    /// <summary>
    /// Books one receipt for all given items. Each item finds or creates its card, and the lines
    /// keep input order as Poradi 1..n. Received-invoice lines named in the input are linked to the
    /// card and the receipt after the receipt is saved.
    /// </summary>
    public static SkladovyDoklad NaskladnitPolozky(
        UcetniDatabaze db,
        DateTime datum,
        int? kontaktId,
        string? partnerNazev,
        string? cisloNavaznehoDokladu,
        string? poznamka,
        IReadOnlyList<PolozkaKNaskladneni> polozky,
        int? prijataFakturaId = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        SpravaLicenceSluzba.OveritOpravneniSkladu(db);

        if (polozky.Count == 0)
        {
            throw new InvalidOperationException("Vyberte alespoň jednu položku k naskladnění.");
        }

        // The year of datum selects the agenda check, the number series and UcetniRok.
        var rok = datum.Year;
        if (AgendaSluzba.JeRokUzamceny(db, rok) || AgendaSluzba.NacistAgenduProRok(db, rok) is null)
        {
            throw new InvalidOperationException($"Účetní rok {rok} není založen nebo je uzamčen.");
        }

        // A transaction is opened only when the caller has none, and then only this method commits
        // it. Leaving the try without Commit disposes it, which rolls back cards created on the
        // way. Inside a caller's transaction, commit and rollback are left to the caller.
        var vlastniTransakce = db.Database.CurrentTransaction is null ? db.Database.BeginTransaction() : null;
        try
        {
            var polozkyDokladu = new List<PolozkaSkladovehoDokladu>();
            var vazbyFaktur = new List<(int PolozkaPrijateFakturyId, int SkladovaPolozkaId)>();
            var poradi = 0;
            foreach (var vstup in polozky)
            {
                // Items are validated one by one inside the loop, so an invalid later item throws
                // after earlier cards were already created and saved; the transaction undoes them.
                if (vstup.Mnozstvi <= 0)
                {
                    throw new InvalidOperationException(
                        $"Množství u položky „{vstup.Nazev}“ musí být kladné.");
                }

                if (vstup.NakupniCena < 0)
                {
                    throw new InvalidOperationException(
                        $"Cena u položky „{vstup.Nazev}“ nesmí být záporná.");
                }

                var karta = NajitNeboZalozitKartu(
                    db,
                    vstup.SkladovaPolozkaId,
                    vstup.Kod,
                    vstup.Nazev,
                    vstup.Jednotka,
                    vstup.NakupniCena,
                    vstup.SazbaDph,
                    out _,
                    vstup.VynutitNovouKartu);

                polozkyDokladu.Add(new PolozkaSkladovehoDokladu
                {
                    SkladovaPolozkaId = karta.Id,
                    Poradi = ++poradi,
                    Mnozstvi = vstup.Mnozstvi,
                    CenaZaJednotkuBezDph = vstup.NakupniCena
                });

                // Only positive ids are linked; the link is applied after the receipt is saved,
                // when doklad.Id is known.
                if (vstup.PolozkaPrijateFakturyId is int pfPolozkaId and > 0)
                {
                    vazbyFaktur.Add((pfPolozkaId, karta.Id));
                }
            }

            // The number series for the year is ensured before the next receipt number is taken.
            CiselneRadySluzba.ZajistitVychoziRady(db, rok);
            var doklad = new SkladovyDoklad
            {
                UcetniRok = rok,
                TypDokladu = TypPrijemka,
                CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, TypPrijemka, rok),
                Datum = datum.Date,
                KontaktId = kontaktId,
                PartnerNazev = partnerNazev,
                CisloNavaznehoDokladu = string.IsNullOrWhiteSpace(cisloNavaznehoDokladu)
                    ? null
                    : cisloNavaznehoDokladu.Trim(),
                PrijataFakturaId = prijataFakturaId is > 0 ? prijataFakturaId : null,
                Poznamka = string.IsNullOrWhiteSpace(poznamka) ? null : poznamka.Trim(),
                Polozky = polozkyDokladu
            };

            // Applies the lines to the cards (average price, quantity) and saves the receipt; it
            // joins this transaction instead of opening its own.
            UlozitSkladovyDoklad(db, doklad);

            if (vazbyFaktur.Count > 0)
            {
                foreach (var (pfPolozkaId, sklPolozkaId) in vazbyFaktur)
                {
                    // A missing invoice line is skipped without error, and the receipt still
                    // stands.
                    var polFaktury = db.PolozkyPrijateFaktury.SingleOrDefault(p => p.Id == pfPolozkaId);
                    if (polFaktury is not null)
                    {
                        polFaktury.SkladovaPolozkaId = sklPolozkaId;
                        polFaktury.PrijemkaDokladId = doklad.Id;
                    }
                }

                db.SaveChanges();
            }

            vlastniTransakce?.Commit();
            return doklad;
        }
        finally
        {
            vlastniTransakce?.Dispose();
        }
    }

    /// <summary>
    /// Issues one invoice line as a single-line Vydejka priced at the sale price;
    /// UlozitSkladovyDoklad records the card's average purchase price as the line's stock cost.
    /// </summary>
    public static SkladovyDoklad VyskladnitPolozkuVydaneFaktury(
        UcetniDatabaze db,
        DateTime datum,
        int? kontaktId,
        string? partnerNazev,
        string? cisloFaktury,
        int? vydanaFakturaId,
        int? polozkaVydaneFakturyId,
        int skladovaPolozkaId,
        decimal mnozstvi,
        decimal prodejniCenaBezDph,
        string? poznamka = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        SpravaLicenceSluzba.OveritOpravneniSkladu(db);

        if (mnozstvi <= 0)
        {
            throw new InvalidOperationException("Množství k vyskladnění musí být kladné.");
        }

        if (prodejniCenaBezDph < 0)
        {
            throw new InvalidOperationException("Prodejní cena nesmí být záporná.");
        }

        var rok = datum.Year;
        if (AgendaSluzba.JeRokUzamceny(db, rok) || AgendaSluzba.NacistAgenduProRok(db, rok) is null)
        {
            throw new InvalidOperationException($"Účetní rok {rok} není založen nebo je uzamčen.");
        }

        var vlastniTransakce = db.Database.CurrentTransaction is null ? db.Database.BeginTransaction() : null;
        try
        {
            // Guards against issuing the same invoice line twice: a line that already points to an
            // issue document is refused. SmazatSkladovyDoklad clears that pointer, after which the
            // line can be issued again. An unknown line id is not an error here.
            if (polozkaVydaneFakturyId is int pid and > 0)
            {
                var polozkaFaktury = db.PolozkyVydaneFaktury.SingleOrDefault(p => p.Id == pid);
                if (polozkaFaktury is not null
                    && polozkaFaktury.VydejkaDokladId is not null)
                {
                    throw new InvalidOperationException(
                        "Tato položka faktury již byla vyskladněna. Opakované vyskladnění je blokováno.");
                }
            }

            CiselneRadySluzba.ZajistitVychoziRady(db, rok);
            var doklad = new SkladovyDoklad
            {
                UcetniRok = rok,
                TypDokladu = TypVydejka,
                CisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(db, TypVydejka, rok),
                Datum = datum.Date,
                KontaktId = kontaktId,
                PartnerNazev = partnerNazev,
                CisloNavaznehoDokladu = string.IsNullOrWhiteSpace(cisloFaktury) ? null : cisloFaktury.Trim(),
                VydanaFakturaId = vydanaFakturaId is > 0 ? vydanaFakturaId : null,
                Poznamka = string.IsNullOrWhiteSpace(poznamka)
                    ? (string.IsNullOrWhiteSpace(cisloFaktury)
                        ? "Vyskladnění položky vydané faktury"
                        : $"Vyskladnění položky z vydané faktury {cisloFaktury.Trim()}")
                    : poznamka.Trim(),
                Polozky =
                [
                    new PolozkaSkladovehoDokladu
                    {
                        // The card id is not checked here; UlozitSkladovyDoklad rejects ids of
                        // zero or less and cards that no longer exist, and refuses the issue when
                        // stock is short.
                        SkladovaPolozkaId = skladovaPolozkaId,
                        Poradi = 1,
                        Mnozstvi = mnozstvi,
                        CenaZaJednotkuBezDph = prodejniCenaBezDph
                    }
                ]
            };

            UlozitSkladovyDoklad(db, doklad);

            // The invoice line is linked only after the save, so VydejkaDokladId can take the new
            // document's Id.
            if (polozkaVydaneFakturyId is int polozkaId and > 0)
            {
                var fakturaPolozka = db.PolozkyVydaneFaktury.SingleOrDefault(p => p.Id == polozkaId);
                if (fakturaPolozka is not null)
                {
                    fakturaPolozka.SkladovaPolozkaId = skladovaPolozkaId;
                    fakturaPolozka.VydejkaDokladId = doklad.Id;
                    db.SaveChanges();
                }
            }

            vlastniTransakce?.Commit();
            return doklad;
        }
        finally
        {
            vlastniTransakce?.Dispose();
        }
    }

    /// <summary>
    /// The prefix is the letters and digits of zaklad, at most six, upper-cased, with SKL as the
    /// fallback when none remain. The counter starts above the count of saved plus tracked cards,
    /// e.g. 5 saved and 2 tracked give a first try of PREFIX-0008, and climbs until the code is
    /// free.
    /// </summary>
    private static string GenerovatUnikatniKod(UcetniDatabaze db, string zaklad)
    {
        var prefix = new string((zaklad ?? "SKL").Where(char.IsLetterOrDigit).Take(6).ToArray()).ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(prefix))
        {
            prefix = "SKL";
        }

        var citac = db.SkladovePolozky.Count() + db.SkladovePolozky.Local.Count + 1;
        string kandidat;
        do
        {
            kandidat = $"{prefix}-{citac++:D4}";
        }
        // Checks both the database and the tracker, so codes of unsaved cards also count as taken.
        while (db.SkladovePolozky.Any(p => p.Kod == kandidat)
               || db.SkladovePolozky.Local.Any(p => string.Equals(
                   p.Kod,
                   kandidat,
                   StringComparison.OrdinalIgnoreCase)));

        return kandidat;
    }

    /// <summary>
    /// Reads without tracking, so nothing loaded here is saved later. Totals cover every card with
    /// SledovatSklad, active or not, while the item count and the below-minimum count cover active
    /// cards. The last value is the sale total minus the purchase total, e.g. 1200 - 900 = 300.
    /// </summary>
    public static HodnotaSkladuSouhrn SpocitatHodnotuPortfolia(UcetniDatabaze db)
    {
        ArgumentNullException.ThrowIfNull(db);
        var vsechny = db.SkladovePolozky.AsNoTracking().ToList();
        var aktivni = vsechny.Where(p => p.Aktivni).ToList();
        var sledovaneSklad = vsechny.Where(p => p.SledovatSklad).ToList();
        var celkovaNakup = sledovaneSklad.Sum(p => p.CelkovaNakupniHodnota);
        var celkovaProdej = sledovaneSklad.Sum(p => p.CelkovaProdejniHodnota);

        return new HodnotaSkladuSouhrn(
            aktivni.Count,
            sledovaneSklad.Count(p => p.MnozstviSkladem > 0),
            aktivni.Count(p => p.JePodMinimem),
            celkovaNakup,
            celkovaProdej,
            celkovaProdej - celkovaNakup);
    }

    /// <summary>
    /// Rebuilds the quantity from the saved lines of all documents: receipts add, issues subtract
    /// and other types are ignored, e.g. receipts of 10 and 5 with an issue of 3 give 12. A card
    /// that does not track stock is set to 0. The query is AsNoTracking, so unsaved lines do not
    /// count and callers must save first.
    /// </summary>
    public static decimal PrepocitatStavKarty(UcetniDatabaze db, int skladovaPolozkaId, bool ulozitZmeny = true)
    {
        ArgumentNullException.ThrowIfNull(db);
        var karta = db.SkladovePolozky.Local.FirstOrDefault(p => p.Id == skladovaPolozkaId)
            ?? db.SkladovePolozky.SingleOrDefault(p => p.Id == skladovaPolozkaId)
            ?? throw new InvalidOperationException($"Skladová karta s ID {skladovaPolozkaId} neexistuje.");

        decimal soucet = 0m;
        if (karta.SledovatSklad)
        {
            var vazby = db.PolozkySkladovychDokladu
                .AsNoTracking()
                .Where(p => p.SkladovaPolozkaId == skladovaPolozkaId && p.SkladovyDoklad != null)
                .Select(p => new
                {
                    p.SkladovyDoklad!.TypDokladu,
                    p.Mnozstvi
                })
                .ToList();

            foreach (var vazba in vazby)
            {
                if (string.Equals(vazba.TypDokladu, TypPrijemka, StringComparison.OrdinalIgnoreCase))
                {
                    soucet += vazba.Mnozstvi;
                }
                else if (string.Equals(vazba.TypDokladu, TypVydejka, StringComparison.OrdinalIgnoreCase))
                {
                    soucet -= vazba.Mnozstvi;
                }
            }
        }

        // Only a changed value is written; ulozitZmeny false leaves the save to the caller, so
        // several cards can be saved together.
        if (karta.MnozstviSkladem != soucet)
        {
            karta.MnozstviSkladem = soucet;
            if (ulozitZmeny)
            {
                db.SaveChanges();
            }
        }

        return soucet;
    }

    /// <summary>
    /// Repairs every card's quantity in one pass and returns how many cards changed.
    /// </summary>
    public static int SynchronizovatStavySkladu(UcetniDatabaze db)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (!JeModulSkladDostupny(db))
        {
            return 0;
        }

        var karty = db.SkladovePolozky.ToList();
        if (karty.Count == 0)
        {
            return 0;
        }

        // All document lines are read once and summed per card, instead of one query per card as
        // in PrepocitatStavKarty.
        var vazby = db.PolozkySkladovychDokladu
            .AsNoTracking()
            .Where(p => p.SkladovyDoklad != null)
            .Select(p => new
            {
                p.SkladovaPolozkaId,
                p.SkladovyDoklad!.TypDokladu,
                p.Mnozstvi
            })
            .ToList();

        var poZaporneGrouping = new Dictionary<int, decimal>();
        foreach (var vazba in vazby)
        {
            // The type comparison ignores case, as in PrepocitatStavKarty, and unknown types add
            // 0.
            var zmena = string.Equals(vazba.TypDokladu, TypPrijemka, StringComparison.OrdinalIgnoreCase)
                ? vazba.Mnozstvi
                : string.Equals(vazba.TypDokladu, TypVydejka, StringComparison.OrdinalIgnoreCase)
                    ? -vazba.Mnozstvi
                    : 0m;
            poZaporneGrouping[vazba.SkladovaPolozkaId] =
                poZaporneGrouping.GetValueOrDefault(vazba.SkladovaPolozkaId) + zmena;
        }

        var aktualizovano = 0;
        foreach (var karta in karty)
        {
            // Cards with no lines get 0 from GetValueOrDefault, and cards that do not track stock
            // are forced to 0.
            var spocitano = karta.SledovatSklad
                ? poZaporneGrouping.GetValueOrDefault(karta.Id)
                : 0m;
            if (karta.MnozstviSkladem != spocitano)
            {
                karta.MnozstviSkladem = spocitano;
                aktualizovano++;
            }
        }

        if (aktualizovano > 0)
        {
            db.SaveChanges();
        }

        return aktualizovano;
    }

    /// <summary>
    /// Creates a document (Id 0) or rewrites a saved one, and applies it to its cards. An edit
    /// first reverses the stored lines with their stored type and then applies the new ones, so a
    /// changed quantity, card or type is handled as undo plus redo. povolitZapornyStav lets an
    /// issue drive stock below zero.
    /// </summary>
    public static void UlozitSkladovyDoklad(UcetniDatabaze db, SkladovyDoklad doklad, bool povolitZapornyStav = false)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(doklad);
        SpravaLicenceSluzba.OveritOpravneniSkladu(db);
        OveritTypDokladu(doklad.TypDokladu);

        // Only card id, order, quantity, unit price and the name used in error messages are taken
        // from the input. Code, name, unit and totals are rebuilt from the card, and the caller's
        // line objects are never added to the context.
        var cistaPolozky = (doklad.Polozky ?? [])
            .Select(p => new PolozkaSkladovehoDokladu
            {
                SkladovaPolozkaId = p.SkladovaPolozkaId,
                Nazev = p.Nazev,
                Poradi = p.Poradi,
                Mnozstvi = p.Mnozstvi,
                CenaZaJednotkuBezDph = p.CenaZaJednotkuBezDph
            })
            .ToList();

        // Disposed when the method ends; if Commit is not reached, e.g. because stock is short, an
        // own transaction rolls back all card changes.
        using var transakce = db.Database.CurrentTransaction is null
            ? db.Database.BeginTransaction()
            : null;

        // Collects every card whose quantity is recomputed at the end: the cards of the new lines
        // and, on edit, also those of the old lines, so a card dropped from the document is
        // corrected too.
        var cilKarty = new HashSet<int>();
        foreach (var polozka in cistaPolozky)
        {
            if (polozka.SkladovaPolozkaId <= 0)
            {
                throw new InvalidOperationException(
                    $"Položka „{polozka.Nazev}“ nemá platnou vazbu na skladovou kartu.");
            }

            cilKarty.Add(polozka.SkladovaPolozkaId);
        }

        SkladovyDoklad skladovyDoklad;
        // A new document is added as the caller's own instance, with its lines cleared so they can
        // be rebuilt below.
        if (doklad.Id == 0)
        {
            skladovyDoklad = doklad;
            skladovyDoklad.Polozky = new List<PolozkaSkladovehoDokladu>();
            db.SkladoveDoklady.Add(skladovyDoklad);
        }
        else
        {
            // The old lines and old type are read from the database without tracking, so the
            // reversal uses what was saved, not what the caller changed.
            var puvodni = db.PolozkySkladovychDokladu
                .AsNoTracking()
                .Where(p => p.SkladovyDokladId == doklad.Id)
                .ToList();
            foreach (var p in puvodni)
            {
                cilKarty.Add(p.SkladovaPolozkaId);
            }

            var puvodniTyp = db.SkladoveDoklady
                .AsNoTracking()
                .Where(d => d.Id == doklad.Id)
                .Select(d => d.TypDokladu)
                .SingleOrDefault()
                ?? throw new InvalidOperationException($"Skladový doklad {doklad.Id} již neexistuje.");

            skladovyDoklad = db.SkladoveDoklady
                .Include(d => d.Polozky)
                .Single(d => d.Id == doklad.Id);

            // The reversal must come before the new lines are applied, because receipts are
            // averaged against the stock left after the old lines are undone.
            StornovatPolozky(db, puvodniTyp, puvodni);

            // Old lines are deleted and replaced rather than updated.
            var cisteStare = db.PolozkySkladovychDokladu.Where(p => p.SkladovyDokladId == doklad.Id).ToList();
            db.PolozkySkladovychDokladu.RemoveRange(cisteStare);
            // Header fields come from the caller; the totals are recomputed below.
            PrekopirovatHlavicku(doklad, skladovyDoklad);
            skladovyDoklad.Polozky = new List<PolozkaSkladovehoDokladu>();
        }

        decimal celkemNakupniBezDph = 0m;
        decimal celkemProdejniBezDph = 0m;
        var poradi = 0;
        foreach (var vstup in cistaPolozky)
        {
            // Checked after any reversal, so a bad quantity on edit throws with cards already
            // changed; the transaction is what undoes this.
            if (vstup.Mnozstvi <= 0)
            {
                throw new InvalidOperationException($"Množství u položky {vstup.Nazev} musí být vyšší než nula.");
            }

            var karta = db.SkladovePolozky.Local.FirstOrDefault(p => p.Id == vstup.SkladovaPolozkaId)
                ?? db.SkladovePolozky.SingleOrDefault(p => p.Id == vstup.SkladovaPolozkaId)
                ?? throw new InvalidOperationException($"Skladová karta s ID {vstup.SkladovaPolozkaId} již neexistuje.");
            var nakupniCena = karta.NakupniCenaBezDph;
            var cenaZaJednotku = vstup.CenaZaJednotkuBezDph;

            // Receipt: the paid unit price becomes the line's stock cost and moves the card's
            // purchase price to a weighted average. Example: 10 in stock at 100, receiving 5 at
            // 130, gives (1000 + 650) / 15 = 110.00, rounded to two places away from zero. At a
            // stock of zero or below, the new price replaces the old one.
            if (doklad.TypDokladu == TypPrijemka)
            {
                cenaZaJednotku = vstup.CenaZaJednotkuBezDph;
                if (karta.SledovatSklad)
                {
                    var puvodniMnozstvi = karta.MnozstviSkladem;
                    karta.NakupniCenaBezDph = puvodniMnozstvi <= 0
                        ? cenaZaJednotku
                        : Math.Round(
                            ((karta.MnozstviSkladem * karta.NakupniCenaBezDph) + (vstup.Mnozstvi * cenaZaJednotku))
                            / (karta.MnozstviSkladem + vstup.Mnozstvi),
                            2,
                            MidpointRounding.AwayFromZero);
                    karta.MnozstviSkladem += vstup.Mnozstvi;
                }

                nakupniCena = cenaZaJednotku;
            }
            else if (karta.SledovatSklad)
            {
                if (!povolitZapornyStav && karta.MnozstviSkladem < vstup.Mnozstvi)
                {
                    var chybi = vstup.Mnozstvi - karta.MnozstviSkladem;
                    throw new InvalidOperationException(
                        $"Nedostatečný stav položky „{karta.Nazev}“: chybí {chybi} {karta.Jednotka}.");
                }
                karta.MnozstviSkladem -= vstup.Mnozstvi;
            }

            // CelkemBezDph is quantity times the line's unit price, and the stock value is
            // quantity times the stock cost, e.g. issuing 2 at a sale price of 150 with a cost of
            // 110 gives 300 and 220.
            var celkemBezDph = Math.Round(vstup.Mnozstvi * cenaZaJednotku, 2, MidpointRounding.AwayFromZero);
            var skladovaHodnota = Math.Round(vstup.Mnozstvi * nakupniCena, 2, MidpointRounding.AwayFromZero);

            // Code, name and unit are copied from the card at booking time. A line keeps its given
            // Poradi, and only lines without one are numbered by the running counter.
            var novaVazba = new PolozkaSkladovehoDokladu
            {
                SkladovyDoklad = skladovyDoklad,
                SkladovaPolozka = karta,
                SkladovaPolozkaId = karta.Id,
                Poradi = vstup.Poradi > 0 ? vstup.Poradi : ++poradi,
                Kod = karta.Kod,
                Nazev = karta.Nazev,
                Mnozstvi = vstup.Mnozstvi,
                Jednotka = karta.Jednotka,
                CenaZaJednotkuBezDph = cenaZaJednotku,
                SkladovaCenaZaJednotku = nakupniCena,
                CelkemBezDph = celkemBezDph
            };

            skladovyDoklad.Polozky.Add(novaVazba);
            // The purchase total sums the stock values. A receipt's sale total uses the card's
            // current sale price, while an issue's uses its actual sale price.
            celkemNakupniBezDph += skladovaHodnota;
            celkemProdejniBezDph += doklad.TypDokladu == TypPrijemka
                ? Math.Round(vstup.Mnozstvi * karta.ProdejniCenaBezDph, 2, MidpointRounding.AwayFromZero)
                : celkemBezDph;
        }

        skladovyDoklad.CelkemNakupniBezDph = celkemNakupniBezDph;
        skladovyDoklad.CelkemProdejniBezDph = celkemProdejniBezDph;
        // Saved before the recompute, because PrepocitatStavKarty counts only saved lines.
        db.SaveChanges();

        // The quantities changed above are replaced by the sums over all saved documents, so
        // MnozstviSkladem ends equal to the ledger even if it had drifted; the average price set
        // above is kept.
        foreach (var id in cilKarty)
        {
            PrepocitatStavKarty(db, id, false);
        }

        if (db.ChangeTracker.HasChanges())
        {
            db.SaveChanges();
        }

        // Copied back so a caller holding doklad for an edit sees the saved result; for a new
        // document it is the same instance.
        doklad.Id = skladovyDoklad.Id;
        doklad.CelkemNakupniBezDph = skladovyDoklad.CelkemNakupniBezDph;
        doklad.CelkemProdejniBezDph = skladovyDoklad.CelkemProdejniBezDph;
        doklad.Polozky = skladovyDoklad.Polozky;

        transakce?.Commit();
    }

    /// <summary>
    /// Deletes a document after undoing its effect on the cards and detaching the invoice lines
    /// that point to it.
    /// </summary>
    public static void SmazatSkladovyDoklad(UcetniDatabaze db, int dokladId)
    {
        ArgumentNullException.ThrowIfNull(db);
        SpravaLicenceSluzba.OveritOpravneniSkladu(db);

        using var transakce = db.Database.CurrentTransaction is null
            ? db.Database.BeginTransaction()
            : null;

        var doklad = db.SkladoveDoklady
            .Include(d => d.Polozky)
            .SingleOrDefault(d => d.Id == dokladId)
            ?? throw new InvalidOperationException($"Skladový doklad {dokladId} již neexistuje.");

        // Card ids are collected before the document is removed.
        var ovlivneneKarty = doklad.Polozky.Select(p => p.SkladovaPolozkaId).Distinct().ToList();
        StornovatPolozky(db, doklad.TypDokladu, doklad.Polozky.ToList());

        // Clearing the links leaves no invoice line pointing at the removed document. For an
        // issue, this also lifts the duplicate guard in VyskladnitPolozkuVydaneFaktury.
        if (doklad.TypDokladu == TypPrijemka)
        {
            foreach (var vazba in db.PolozkyPrijateFaktury
                         .Where(p => p.PrijemkaDokladId == dokladId)
                         .ToList())
            {
                vazba.PrijemkaDokladId = null;
            }
        }
        else if (doklad.TypDokladu == TypVydejka)
        {
            foreach (var vazba in db.PolozkyVydaneFaktury
                         .Where(p => p.VydejkaDokladId == dokladId)
                         .ToList())
            {
                vazba.VydejkaDokladId = null;
            }
        }

        db.SkladoveDoklady.Remove(doklad);
        db.SaveChanges();

        // Recomputed after the save, so the removed lines no longer count.
        foreach (var id in ovlivneneKarty)
        {
            PrepocitatStavKarty(db, id, false);
        }

        if (db.ChangeTracker.HasChanges())
        {
            db.SaveChanges();
        }

        transakce?.Commit();
    }

    /// <summary>
    /// Undoes stored lines on their cards in memory without saving. Cards that do not track stock
    /// are skipped.
    /// </summary>
    private static void StornovatPolozky(
        UcetniDatabaze db,
        string typDokladu,
        IReadOnlyList<PolozkaSkladovehoDokladu> polozky)
    {
        OveritTypDokladu(typDokladu);
        foreach (var polozkaDokladu in polozky)
        {
            var karta = db.SkladovePolozky.Local.FirstOrDefault(p => p.Id == polozkaDokladu.SkladovaPolozkaId)
                ?? db.SkladovePolozky.SingleOrDefault(p => p.Id == polozkaDokladu.SkladovaPolozkaId)
                ?? throw new InvalidOperationException($"Skladová karta „{polozkaDokladu.Nazev}“ již neexistuje.");
            if (!karta.SledovatSklad)
            {
                continue;
            }

            // Reversing a receipt takes its quantity and value out of the average. Example: 15 at
            // 110, reversing 5 bought at 130, leaves (1650 - 650) / 10 = 100, rounded to four
            // places. When nothing would remain, or the value would go negative, the price stays
            // and only the quantity changes, possibly to below zero.
            if (typDokladu == TypPrijemka)
            {
                var mnozstviPredStornem = karta.MnozstviSkladem;
                var zbyle = mnozstviPredStornem - polozkaDokladu.Mnozstvi;
                if (zbyle > 0)
                {
                    var hodnotaPred = (mnozstviPredStornem * karta.NakupniCenaBezDph)
                        - (polozkaDokladu.Mnozstvi * polozkaDokladu.CenaZaJednotkuBezDph);
                    if (hodnotaPred >= 0)
                    {
                        karta.NakupniCenaBezDph = Math.Round(hodnotaPred / zbyle, 4, MidpointRounding.AwayFromZero);
                    }
                }

                karta.MnozstviSkladem = zbyle;
            }
            else
            {
                // Reversing an issue puts the quantity back and leaves the price untouched.
                karta.MnozstviSkladem += polozkaDokladu.Mnozstvi;
            }
        }
    }

    /// <summary>
    /// Copies header fields only; Id, totals and lines are left to UlozitSkladovyDoklad.
    /// </summary>
    private static void PrekopirovatHlavicku(SkladovyDoklad zdroj, SkladovyDoklad cil)
    {
        cil.UcetniRok = zdroj.UcetniRok;
        cil.TypDokladu = zdroj.TypDokladu;
        cil.CisloDokladu = zdroj.CisloDokladu;
        cil.Datum = zdroj.Datum;
        cil.KontaktId = zdroj.KontaktId;
        cil.PartnerNazev = zdroj.PartnerNazev;
        cil.CisloNavaznehoDokladu = zdroj.CisloNavaznehoDokladu;
        cil.VydanaFakturaId = zdroj.VydanaFakturaId;
        cil.PrijataFakturaId = zdroj.PrijataFakturaId;
        cil.Poznamka = zdroj.Poznamka;
    }

    /// <summary>
    /// An exact, case-sensitive check, unlike the case-insensitive comparisons in the recompute
    /// methods.
    /// </summary>
    private static void OveritTypDokladu(string typDokladu)
    {
        if (typDokladu != TypPrijemka && typDokladu != TypVydejka)
        {
            throw new ArgumentException("Typ skladového dokladu musí být Prijemka nebo Vydejka.", nameof(typDokladu));
        }
    }

    /// <summary>
    /// Input line for NaskladnitPolozky. A positive SkladovaPolozkaId names a card directly,
    /// otherwise Kod and Nazev are searched; VynutitNovouKartu skips the search, and
    /// PolozkaPrijateFakturyId links a received-invoice line to the card and receipt.
    /// </summary>
    public sealed record PolozkaKNaskladneni(
        int? SkladovaPolozkaId,
        string Kod,
        string Nazev,
        string Jednotka,
        decimal Mnozstvi,
        decimal NakupniCena,
        int SazbaDph,
        int? PolozkaPrijateFakturyId = null,
        bool VynutitNovouKartu = false);
}
