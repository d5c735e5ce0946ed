/*
 * Computes a year-end summary for one accounting year from the database and can lock that year.
 * SestavitPodklady reads the company record, the year's agenda settings and all cash-journal
 * entries of the year. It splits those entries into taxable and non-taxable income and expenses,
 * derives the claimed expenses either from actual expenses or from a capped flat rate, and groups
 * each set by posting code. It then values small assets, stock, receivables, payables, cash and
 * bank at the previous year's last day and at the year's end through the private helpers, and
 * returns all of it in one DanovePodkladyData. ZamknoutUcetniRok sets the year's lock flag, saves
 * it and writes a line through ZalogovatAkci, whose file appends share one static lock object.
 */
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby;

/// <summary>
/// Připraví rekapitulaci daňových podkladů za celý účetní rok.
/// Nepodává daňové přiznání; vytvoří pouze přehled podkladů.
/// </summary>
public static class DanovePodkladySluzba
{
    /// <summary>
    /// Remainders below this are treated as settled. SpocitatZbyvajiciUhraduKDatu rounds to two
    /// decimals and never returns a negative value, so this drops exactly the zero remainders.
    /// </summary>
    private const decimal HraniceZaokrouhleni = 0.01m;

    /// <summary>
    /// Serializes appends to the log file across threads of this process; the trace write runs
    /// outside this lock.
    /// </summary>
    private static readonly object ZamekLogu = new();

    /// <summary>
    /// The queries here use AsNoTracking, so the entities read are not tracked by the context. The
    /// agenda settings are read first because they fix the expense mode and the flat rate used in
    /// the sums.
    /// </summary>
    public static DanovePodkladyData SestavitPodklady(
        UcetniDatabaze db,
        int ucetniRok,
        DateTime? datumGenerovani = null)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Years outside 1990 to 2200 are rejected before any query runs, which also keeps every
        // DateTime built from the year below valid.
        if (ucetniRok < 1990 || ucetniRok > 2200)
            throw new ArgumentOutOfRangeException(nameof(ucetniRok), "Neplatný účetní rok.");

        // Only the first company row is used; when there is none, the method stops with an
        // exception because the summary needs it.
        var firma = db.MojeFirma.AsNoTracking().FirstOrDefault()
            ?? throw new InvalidOperationException("Nejsou vyplněny údaje o vlastní firmě (Moje firma).");

        var agenda = AgendaSluzba.NacistAgenduProRok(db, ucetniRok);
        var jePlatceDph = false;

        // A missing agenda gives an unlocked year, real-expense mode and 60 percent.
        var jeUzavreny = agenda?.JeUzavreny ?? false;
        // Only the text Pausal, in any letter case, selects flat-rate mode; null or any other
        // value falls back to real expenses.
        var rezimVydaju = string.Equals(agenda?.RezimVydaju, "Pausal", StringComparison.OrdinalIgnoreCase)
            ? "Pausal"
            : "Skutecne";
        // Out-of-range rates are clamped, so 120 becomes 100 and -5 becomes 0; a missing rate
        // becomes 60.
        var pausalProcento = Math.Clamp(agenda?.PausalProcento ?? 60, 0, 100);

        var zacatekRoku = new DateTime(ucetniRok, 1, 1);
        // This is the last day of the previous year and the cutoff for every opening balance
        // below, while konecRoku is the cutoff for every closing balance.
        var predchoziKonec = zacatekRoku.AddDays(-1);
        var konecRoku = new DateTime(ucetniRok, 12, 31);

        // Lookup by Id that SeskupitPodlePredkontace uses to name its groups.
        var predkontaceMapa = db.Predkontace
            .AsNoTracking()
            .ToDictionary(p => p.Id);

        // Načteme všechny pohyby za dané účetní období
        var zaznamyRoku = db.PenezniDenikZaznamy
            .AsNoTracking()
            .Where(z => z.UcetniRok == ucetniRok)
            .ToList();

        // Counts entries with no posting code, leaving out those whose source is Rucni; the number
        // is only reported, and these entries still count in all sums.
        var pocetNezarazenychZaznamu = zaznamyRoku.Count(z => !z.PredkontaceId.HasValue && z.ZdrojAgenda != "Rucni");

        // 1) DAŇOVÉ A NEDAŇOVÉ PŘÍJMY A VÝDAJE
        var zaznamyDanePrijmy = zaznamyRoku.Where(z => z.JeDanovy && JePrijem(z.Smer)).ToList();
        // The direction text decides income or expense through JePrijem and JeVydej; an entry
        // whose direction matches neither lands in none of the four lists and none of the sums.
        var zaznamyDaneVydaje = zaznamyRoku.Where(z => z.JeDanovy && JeVydej(z.Smer)).ToList();

        var zaznamyNedanePrijmy = zaznamyRoku.Where(z => !z.JeDanovy && JePrijem(z.Smer)).ToList();
        var zaznamyNedaneVydaje = zaznamyRoku.Where(z => !z.JeDanovy && JeVydej(z.Smer)).ToList();

        var sumaDanePrijmy = zaznamyDanePrijmy.Sum(z => z.Castka);
        var sumaDaneVydaje = zaznamyDaneVydaje.Sum(z => z.Castka);
        var sumaNedanePrijmy = zaznamyNedanePrijmy.Sum(z => z.Castka);
        var sumaNedaneVydaje = zaznamyNedaneVydaje.Sum(z => z.Castka);

        // The flat-rate amount is computed from taxable income even in real-expense mode, rounded
        // half away from zero to cents; for example 1,248,500 at 60 percent gives 749,100.
        var vypoctenyPausalBezStropu = Math.Round(sumaDanePrijmy * pausalProcento / 100m, 2, MidpointRounding.AwayFromZero);
        var zakonnyStropPosuzkit = ZiskatZakonnyStropPausalu(pausalProcento);
        // True only in flat-rate mode, with a known cap, when the uncapped amount exceeds that
        // cap.
        var bylUplatnenStropPausalu = string.Equals(rezimVydaju, "Pausal", StringComparison.OrdinalIgnoreCase)
                                      && zakonnyStropPosuzkit.HasValue
                                      && vypoctenyPausalBezStropu > zakonnyStropPosuzkit.Value;
        // Example: income 2,500,000 at 60 percent gives 1,500,000, capped to 1,200,000, so the tax
        // base below is 1,300,000 and the cap flag is true. At 50 percent there is no cap and the
        // uncapped amount is used. In real-expense mode the taxable expense sum is used.
        var uplatneneVydaje = string.Equals(rezimVydaju, "Pausal", StringComparison.OrdinalIgnoreCase)
            ? (zakonnyStropPosuzkit.HasValue ? Math.Min(vypoctenyPausalBezStropu, zakonnyStropPosuzkit.Value) : vypoctenyPausalBezStropu)
            : sumaDaneVydaje;

        // No floor is applied, so the base is negative when claimed expenses exceed taxable
        // income.
        var danovyZaklad = sumaDanePrijmy - uplatneneVydaje;

        // Rozpis příjmů a výdajů podle předkontace
        var rozpisDanovychPrijmu = SeskupitPodlePredkontace(zaznamyDanePrijmy, predkontaceMapa);
        var rozpisDanovychVydaju = SeskupitPodlePredkontace(zaznamyDaneVydaje, predkontaceMapa);
        var rozpisNedanovychPrijmu = SeskupitPodlePredkontace(zaznamyNedanePrijmy, predkontaceMapa);
        var rozpisNedanovychVydaju = SeskupitPodlePredkontace(zaznamyNedaneVydaje, predkontaceMapa);

        // 2) ROZVAHOVÉ POLOŽKY MAJETKU A ZÁVAZKŮ K DATU 31.12.
        // A) DROBNÝ MAJETEK
        var seznamMajetku = db.DrobnyMajetek.AsNoTracking().ToList();
        // Opening assets are those acquired before the year began and still in use on the previous
        // year's last day.
        var majetekPrvniRok = seznamMajetku
            .Where(m => m.DatumPorizeni.Date < zacatekRoku && JeVUzivaniKDatu(m, predchoziKonec))
            .ToList();

        // Closing assets are those acquired by the year's end and in use on that day; this same
        // list, sorted by acquisition date and then inventory number, also feeds the
        // MajetekVUzivani rows.
        var majetekVUzivaniRozsah = seznamMajetku
            .Where(m => m.DatumPorizeni.Date <= konecRoku && JeVUzivaniKDatu(m, konecRoku))
            .OrderBy(m => m.DatumPorizeni)
            .ThenBy(m => m.InventarniCislo, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Asset balances are sums of purchase prices chosen by CenaMajetku, with no depreciation.
        var stavMajetkuNaZacatku = majetekPrvniRok.Sum(m => CenaMajetku(m, jePlatceDph));
        var stavMajetkuKonci = majetekVUzivaniRozsah.Sum(m => CenaMajetku(m, jePlatceDph));

        // B) ZÁSOBY 
        var stavZasobNaZacatku = SpocitatHodnotuZasobKDatu(db, predchoziKonec);
        // Each call replays all stock movements from the start up to its cutoff, so the stock
        // tables are read twice.
        var stavZasobKonci = SpocitatHodnotuZasobKDatu(db, konecRoku);

        // C) POHLEDÁVKY (vydané faktury)
        var fakturyProPohledavky = db.VydaneFaktury
            .AsNoTracking()
            .Where(f => !f.JeVzor && f.TypDokladu != "ZalohovaFaktura" && f.CelkemSDph > 0)
            .ToList();
        // Only bank documents with direction Příjem that link to an issued invoice count as dated
        // payments on receivables.
        var platbyBankou = db.BankovniDoklady
            .AsNoTracking()
            .Where(b => b.VydanaFakturaId != null && b.Smer == "Příjem")
            .Select(b => new PlatbaKDatu(b.VydanaFakturaId!.Value, b.DatumUhrady.Date, b.Castka))
            .ToList();
        // Groups payments by invoice, so each invoice in the loop finds its payments with one
        // lookup.
        var platbyPodleFakturyPohledavky = platbyBankou
            .GroupBy(p => p.FakturaId)
            .ToDictionary(g => g.Key, g => g.ToList());

        decimal stavPohledavekNaZacatku = 0m;
        decimal stavPohledavekKonci = 0m;
        var otevrenePohledavky = new List<OtevrenaFakturaPodklad>();
        foreach (var faktura in fakturyProPohledavky)
        {
            // Invoices without linked payments leave navazanePlatby null, which the helper
            // accepts.
            platbyPodleFakturyPohledavky.TryGetValue(faktura.Id, out var navazanePlatby);

            // An invoice issued before the year can add to both the opening and the closing
            // balance when it is still unpaid at each cutoff.
            if (faktura.DatumVystaveni.Date < zacatekRoku)
            {
                var zbytek = SpocitatZbyvajiciUhraduKDatu(
                    faktura.CelkemSDph,
                    faktura.UhrazenoCelkem,
                    faktura.DatumVystaveni,
                    faktura.DatumUhrady,
                    navazanePlatby,
                    predchoziKonec);
                if (zbytek >= HraniceZaokrouhleni)
                    stavPohledavekNaZacatku += zbytek;
            }

            if (faktura.DatumVystaveni.Date <= konecRoku)
            {
                var zbytek = SpocitatZbyvajiciUhraduKDatu(
                    faktura.CelkemSDph,
                    faktura.UhrazenoCelkem,
                    faktura.DatumVystaveni,
                    faktura.DatumUhrady,
                    navazanePlatby,
                    konecRoku);
                if (zbytek >= HraniceZaokrouhleni)
                {
                    stavPohledavekKonci += zbytek;
                    // A blank customer name or identification number is shown as a dash.
                    otevrenePohledavky.Add(new OtevrenaFakturaPodklad(
                        faktura.CisloDokladu,
                        string.IsNullOrWhiteSpace(faktura.OdberatelNazev) ? "—" : faktura.OdberatelNazev,
                        string.IsNullOrWhiteSpace(faktura.OdberatelIco) ? "—" : faktura.OdberatelIco,
                        faktura.DatumVystaveni,
                        faktura.DatumSplatnosti,
                        faktura.CelkemSDph,
                        zbytek));
                }
            }
        }
        // Open receivables are listed by due date, then by document number ignoring case.
        otevrenePohledavky = otevrenePohledavky
            .OrderBy(p => p.DatumSplatnosti)
            .ThenBy(p => p.CisloDokladu, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // D) PENÍZE V POKLADNĚ A NA BANCE
        var pocatecniPokladna = agenda?.PocatecniStavPokladna ?? 0m;
        // Closing cash and bank come from AgendaSluzba for the year's end, while the opening
        // values are taken straight from the agenda and default to zero.
        var konecnyPokladna = AgendaSluzba.SpocitatKonecnyStavPokladny(db, ucetniRok, konecRoku);
        
        var pocatecniBanka = agenda?.PocatecniStavBanka ?? 0m;
        var konecnyBanka = AgendaSluzba.SpocitatKonecnyStavBanky(db, ucetniRok, konecRoku);

        // E) ZÁVAZKY (přijaté faktury)
        var fakturyProZavazky = db.PrijateFaktury
            .AsNoTracking()
            .Where(f => f.TypDokladu != "ZalohovaFaktura" && f.CelkemSDph > 0)
            .ToList();
        // Supplier payments combine bank documents with direction Výdaj and cash-desk documents
        // spelled Výdej or Výdaj, each tied to a received invoice.
        var platbyDodavateliBankou = db.BankovniDoklady
            .AsNoTracking()
            .Where(b => b.PrijataFakturaId != null && b.Smer == "Výdaj")
            .Select(b => new PlatbaKDatu(b.PrijataFakturaId!.Value, b.DatumUhrady.Date, b.Castka))
            .ToList();

        var platbyDodavateliPodleFaktury = platbyDodavateliBankou
            .Concat(db.PokladniDoklady
            .AsNoTracking()
                .Where(p => p.PrijataFakturaId != null && (p.Smer == "Výdej" || p.Smer == "Výdaj"))
                .Select(p => new PlatbaKDatu(p.PrijataFakturaId!.Value, p.DatumUhrady.Date, p.Castka)))
            .GroupBy(p => p.FakturaId)
            .ToDictionary(g => g.Key, g => g.ToList());

        decimal stavZavazkuNaZacatku = 0m;
        decimal stavZavazkuKonci = 0m;
        var otevreneZavazky = new List<OtevrenaFakturaPodklad>();
        foreach (var faktura in fakturyProZavazky)
        {
            platbyDodavateliPodleFaktury.TryGetValue(faktura.Id, out var platbyNaFakturu);

            // Same opening and closing logic as for receivables, over received invoices; unlike
            // issued invoices, no template flag is filtered here.
            if (faktura.DatumVystaveni.Date < zacatekRoku)
            {
                var zbytek = SpocitatZbyvajiciUhraduKDatu(
                    faktura.CelkemSDph,
                    faktura.UhrazenoCelkem,
                    faktura.DatumVystaveni,
                    faktura.DatumUhrady,
                    platbyNaFakturu,
                    predchoziKonec);
                if (zbytek >= HraniceZaokrouhleni)
                    stavZavazkuNaZacatku += zbytek;
            }

            if (faktura.DatumVystaveni.Date <= konecRoku)
            {
                var zbytek = SpocitatZbyvajiciUhraduKDatu(
                    faktura.CelkemSDph,
                    faktura.UhrazenoCelkem,
                    faktura.DatumVystaveni,
                    faktura.DatumUhrady,
                    platbyNaFakturu,
                    konecRoku);
                if (zbytek >= HraniceZaokrouhleni)
                {
                    stavZavazkuKonci += zbytek;
                    // The display number appends the supplier's own evidence number in parentheses
                    // when present, for example PF26089 (FA-88412).
                    var fakturaIdDokladu = string.IsNullOrWhiteSpace(faktura.EvidencniCisloDokladu)
                        ? faktura.CisloDokladu
                        : $"{faktura.CisloDokladu} ({faktura.EvidencniCisloDokladu})";
                    otevreneZavazky.Add(new OtevrenaFakturaPodklad(
                        fakturaIdDokladu,
                        string.IsNullOrWhiteSpace(faktura.DodavatelNazev) ? "—" : faktura.DodavatelNazev,
                        string.IsNullOrWhiteSpace(faktura.DodavatelIco) ? "—" : faktura.DodavatelIco,
                        faktura.DatumVystaveni,
                        faktura.DatumSplatnosti,
                        faktura.CelkemSDph,
                        zbytek));
                }
            }
        }
        otevreneZavazky = otevreneZavazky
            .OrderBy(p => p.DatumSplatnosti)
            .ThenBy(p => p.CisloDokladu, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Each row uses the same CenaMajetku choice as the closing total, so the rows add up to
        // the closing asset balance.
        var majetekVUzivani = majetekVUzivaniRozsah
            .Select(m => new MajetekVUzivaniPodklad(
                string.IsNullOrWhiteSpace(m.InventarniCislo) ? "—" : m.InventarniCislo,
                m.Nazev,
                m.Kategorie,
                m.DatumPorizeni,
                CenaMajetku(m, jePlatceDph)))
            .ToList();

        // A supplied date fixes the generation time shown in the result; otherwise the local
        // current time is used.
        var datum = datumGenerovani ?? DateTime.Now;

        return new DanovePodkladyData
        {
            UcetniRok = ucetniRok,
            DatumGenerovani = datum,
            Firma = firma,
            JePlatceDph = jePlatceDph,
            JeRokUzamcen = jeUzavreny,
            RezimVydaju = rezimVydaju,
            PausalProcento = pausalProcento,
            DanovePrijmy = sumaDanePrijmy,
            SkutecneDanoveVydaje = sumaDaneVydaje,
            VypoctenyPausalBezStropu = vypoctenyPausalBezStropu,
            ZakonnyStropPausalu = zakonnyStropPosuzkit,
            BylUplatnenStropPausalu = bylUplatnenStropPausalu,
            UplatneneVydaje = uplatneneVydaje,
            DanovyZaklad = danovyZaklad,
            PocetNezarazenychZaznamu = pocetNezarazenychZaznamu,
            RozpisDanovychPrijmu = rozpisDanovychPrijmu,
            RozpisDanovychVydaju = rozpisDanovychVydaju,
            NedanovePrijmyCelkem = sumaNedanePrijmy,
            NedanoveVydajeCelkem = sumaNedaneVydaje,
            RozpisNedanovychPrijmu = rozpisNedanovychPrijmu,
            RozpisNedanovychVydaju = rozpisNedanovychVydaju,

            Majetek = new StavMajetkuAZavazku("Hmotný a drobný majetek", stavMajetkuNaZacatku, stavMajetkuKonci),
            Zasoby = new StavMajetkuAZavazku("Zásoby (Sklad)", stavZasobNaZacatku, stavZasobKonci),
            Pohledavky = new StavMajetkuAZavazku("Pohledávky (vydané faktury)", stavPohledavekNaZacatku, stavPohledavekKonci),
            Pokladna = new StavMajetkuAZavazku("Peníze v hotovosti (Pokladna)", pocatecniPokladna, konecnyPokladna),
            Banka = new StavMajetkuAZavazku("Peníze na bankovních účtech (Banka)", pocatecniBanka, konecnyBanka),
            Zavazky = new StavMajetkuAZavazku("Závazky (přijaté faktury)", stavZavazkuNaZacatku, stavZavazkuKonci),
            OtevrenePohledavky = otevrenePohledavky,
            OtevreneZavazky = otevreneZavazky,

            MajetekVUzivani = majetekVUzivani
        };
    }

    public static readonly decimal PrijmovyLimitPausaluZdp = 2_000_000m;

    /// <summary>
    /// Zákonný strop paušálních výdajů podle procentní sazby; pro jiné sazby vrací null.
    /// </summary>
    public static decimal? ZiskatZakonnyStropPausalu(int pausalProcento)
    {
        // Only the rates 80, 60, 40 and 30 have caps, and each cap equals its rate applied to
        // 2,000,000 of income; for example 60 percent gives 1,200,000.
        return pausalProcento switch
        {
            80 => 1_600_000m,
            60 => 1_200_000m,
            40 =>   800_000m,
            30 =>   600_000m,
            _ => null
        };
    }

    /// <summary>
    /// Uzamkne účetní rok v nastavení agendy a zapíše akci do logu.
    /// Vrací false, pokud byl rok již uzamčen.
    /// </summary>
    public static bool ZamknoutUcetniRok(UcetniDatabaze db, int ucetniRok)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Throws when the year has no agenda settings, rather than creating them.
        var agenda = AgendaSluzba.NacistAgenduProRok(db, ucetniRok)
            ?? throw new InvalidOperationException($"Účetní rok {ucetniRok} nemá založené nastavení agendy.");

        // An already locked year returns false without saving or logging anything.
        if (agenda.JeUzavreny)
            return false;

        agenda.JeUzavreny = true;
        // The flag reaches the database only if the agenda object is tracked by this same db
        // context. Logging runs after the save, so a failed save leaves no log line.
        db.SaveChanges();

        ZalogovatAkci($"Uzamčen účetní rok {ucetniRok} po exportu podkladů pro daňové přiznání.");

        return true;
    }

    public static void ZalogovatAkci(string zprava)
    {
        // Any failure, from the trace write or from the file append, is swallowed so that logging
        // never passes an exception to the caller.
        try
        {
            // The timestamp is local time in day.month.year order with a 24-hour clock.
            var zapis = $"[{DateTime.Now:dd.MM.yyyy HH:mm:ss}] {zprava}";
            System.Diagnostics.Trace.WriteLine(zapis);

            lock (ZamekLogu)
            {
                // The Logy folder is created on demand under NastaveniProgramu.SlozkaMestnichDat
                // before appending.
                var slozka = Path.Combine(NastaveniProgramu.SlozkaMestnichDat, "Logy");
                Directory.CreateDirectory(slozka);
                var cesta = Path.Combine(slozka, "danove_podklady.log");
                // UTF8Encoding(false) writes the text without a byte order mark.
                File.AppendAllText(cesta, zapis + Environment.NewLine, new System.Text.UTF8Encoding(false));
            }
        }
        catch
        {
            // zápis do logu nesmí shodit export podkladů
        }
    }

    /// <summary>
    /// Returns fixed sample data for previewing the layout without a database. The figures agree
    /// with each other: income 1,248,500 minus expenses 412,860 gives the base 835,640. The three
    /// asset rows sum to the closing asset balance of 114,800, and the open invoices match the
    /// closing receivables and payables.
    /// </summary>
    public static DanovePodkladyData VytvoritVzorovaDataProNahled()
    {
        return new DanovePodkladyData
        {
            UcetniRok = 2026,
            DatumGenerovani = new DateTime(2027, 2, 18, 9, 45, 0),
            Firma = new MojeFirma
            {
                Nazev = "Ing. Jan Novák – IT poradenství",
                Ico = "01234567",
                JePlatceDph = false,
                Ulice = "Technická 142/8",
                Psc = "160 00",
                Mesto = "Praha 6",
                Telefon = "+420 600 000 000",
                Email = "jan.novak@ukazkova-firma.example",
                Web = "www.ukazkova-firma.example"
            },
            JePlatceDph = false,
            JeRokUzamcen = false,
            RezimVydaju = "Skutecne",
            PausalProcento = 60,
            DanovePrijmy = 1_248_500.00m,
            SkutecneDanoveVydaje = 412_860.00m,
            VypoctenyPausalBezStropu = 749_100.00m,
            ZakonnyStropPausalu = 1_200_000m,
            BylUplatnenStropPausalu = false,
            UplatneneVydaje = 412_860.00m,
            DanovyZaklad = 835_640.00m,
            PocetNezarazenychZaznamu = 0,
            
            RozpisDanovychPrijmu = new[]
            {
                new RozpisPredkontacePodkladu("IT-SLUZBY", "Příjem za IT služby a poradenství", 38, 1_124_000.00m),
                new RozpisPredkontacePodkladu("SERVIS", "Servisní zásahy a správa sítí", 14, 124_500.00m)
            },
            RozpisDanovychVydaju = new[]
            {
                new RozpisPredkontacePodkladu("HW-SW", "Nákup techniky, licencí a drobného majetku", 16, 184_200.00m),
                new RozpisPredkontacePodkladu("PROVOZ", "Provozní náklady kanceláře, internet a telefon", 24, 138_460.00m),
                new RozpisPredkontacePodkladu("SUBDOD", "Externí subdodávky a odborné služby", 8, 90_200.00m)
            },
            NedanovePrijmyCelkem = 50_000.00m,
            NedanoveVydajeCelkem = 468_420.00m,
            RozpisNedanovychPrijmu = new[]
            {
                new RozpisPredkontacePodkladu("VKLAD", "Osobní vklad podnikatele", 1, 50_000.00m)
            },
            RozpisNedanovychVydaju = new[]
            {
                new RozpisPredkontacePodkladu("OS-SPOT", "Osobní spotřeba podnikatele", 12, 340_000.00m),
                new RozpisPredkontacePodkladu("SP-ZP", "Zálohy na sociální a zdravotní pojištění", 24, 108_420.00m),
                new RozpisPredkontacePodkladu("DAN-PR", "Zaplacená daň z příjmů za minulý rok", 1, 20_000.00m)
            },
            Majetek = new StavMajetkuAZavazku("Hmotný a drobný majetek", 68_900.00m, 114_800.00m),
            Zasoby = new StavMajetkuAZavazku("Zásoby (Sklad)", 18_400.00m, 24_650.00m),
            Pohledavky = new StavMajetkuAZavazku("Pohledávky (vydané faktury)", 42_000.00m, 64_500.00m),
            Pokladna = new StavMajetkuAZavazku("Peníze v hotovosti (Pokladna)", 8_500.00m, 12_340.00m),
            Banka = new StavMajetkuAZavazku("Peníze na bankovních účtech (Banka)", 185_200.00m, 417_910.00m),
            Zavazky = new StavMajetkuAZavazku("Závazky (přijaté faktury)", 14_800.00m, 19_200.00m),
            OtevrenePohledavky = new[]
            {
                new OtevrenaFakturaPodklad("2026048", "Alfa Logistika s.r.o.", "27654321", new DateTime(2026, 12, 18), new DateTime(2027, 1, 1), 39_500.00m, 39_500.00m),
                new OtevrenaFakturaPodklad("2026049", "Beta Servis a.s.", "28451209", new DateTime(2026, 12, 22), new DateTime(2027, 1, 5), 25_000.00m, 25_000.00m)
            },
            OtevreneZavazky = new[]
            {
                new OtevrenaFakturaPodklad("PF26089 (FA-88412)", "CloudNet CZ s.r.o.", "29104455", new DateTime(2026, 12, 20), new DateTime(2027, 1, 3), 19_200.00m, 19_200.00m)
            },
            MajetekVUzivani = new[]
            {
                new MajetekVUzivaniPodklad("DHM-2025-001", "Pracovní stanice ThinkPad P16", "Hmotný", new DateTime(2025, 3, 14), 68_900.00m),
                new MajetekVUzivaniPodklad("DHM-2026-001", "Monitor Dell UltraSharp 32\" 4K", "Hmotný", new DateTime(2026, 5, 8), 26_400.00m),
                new MajetekVUzivaniPodklad("DHM-2026-002", "NAS Synology DS923+ s disky", "Hmotný", new DateTime(2026, 9, 19), 19_500.00m)
            }
        };
    }

    private static bool JePrijem(string smer)
    {
        // Matches Prijem with or without diacritics, ignoring case.
        return string.Equals(smer, "Prijem", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(smer, "Příjem", StringComparison.OrdinalIgnoreCase);
    }

    private static bool JeVydej(string smer)
    {
        // Accepts three spellings of an expense direction, ignoring case.
        return string.Equals(smer, "Vydej", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(smer, "Výdej", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(smer, "Výdaj", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Seskupí účetní pohyby podle přiřazených předkontací; bez předkontace podle sloupce deníku.
    /// </summary>
    private static IReadOnlyList<RozpisPredkontacePodkladu> SeskupitPodlePredkontace(
        IEnumerable<PenezniDenikZaznam> zaznamy,
        Dictionary<int, Predkontace> predkontaceMapa)
    {
        // Entries with a posting code whose Id is missing from the map fall back to their journal
        // column. Two uncoded entries in the same column form one row keyed by a dash and the
        // column name. Rows are ordered by largest total first, then by abbreviation and name.
        return zaznamy
            .GroupBy(z =>
            {
                if (z.PredkontaceId.HasValue && predkontaceMapa.TryGetValue(z.PredkontaceId.Value, out var predkontace))
                {
                    // A blank abbreviation becomes a dash and a blank name becomes Bez názvu, so
                    // no key part is empty. Trimming merges codes that differ only in surrounding
                    // spaces.
                    var zk = string.IsNullOrWhiteSpace(predkontace.Zkratka) ? "—" : predkontace.Zkratka.Trim();
                    var naz = string.IsNullOrWhiteSpace(predkontace.Nazev) ? "Bez názvu" : predkontace.Nazev.Trim();
                    return (zk, naz);
                }
                var sloupec = string.IsNullOrWhiteSpace(z.SloupecDeniku) ? "Bez předkontace" : z.SloupecDeniku.Trim();
                return ("—", sloupec);
            })
            .Select(g => new RozpisPredkontacePodkladu(
                Zkratka: g.Key.Item1,
                Nazev: g.Key.Item2,
                PocetZaznamu: g.Count(),
                Celkem: g.Sum(z => z.Castka)))
            .OrderByDescending(r => r.Celkem)
            .ThenBy(r => r.Zkratka, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.Nazev, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A retirement date decides the result: the item counts only while that date is strictly after
    /// kDatu, so it is already out on the retirement day itself. Without a date, the status
    /// Vyřazeno excludes the item at every date.
    /// </summary>
    private static bool JeVUzivaniKDatu(DrobnyMajetek majetek, DateTime kDatu)
    {
        if (majetek.DatumVyrazeni.HasValue)
        {
            return majetek.DatumVyrazeni.Value.Date > kDatu.Date;
        }
        return !string.Equals(majetek.Stav, "Vyřazeno", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the price that matches the VAT flag and falls back to the other price when the
    /// preferred one is zero or less.
    /// </summary>
    private static decimal CenaMajetku(DrobnyMajetek majetek, bool jePlatceDph)
    {
        if (jePlatceDph)
        {
            return majetek.PorizovaciCenaBezDph > 0m ? majetek.PorizovaciCenaBezDph : majetek.PorizovaciCenaSDph;
        }

        return majetek.PorizovaciCenaSDph > 0m ? majetek.PorizovaciCenaSDph : majetek.PorizovaciCenaBezDph;
    }

    /// <summary>
    /// Spočítá hodnotu skladových zásob k danému datu (vážený průměr pořizovací ceny).
    /// </summary>
    private static decimal SpocitatHodnotuZasobKDatu(UcetniDatabaze db, DateTime kDatu)
    {
        // Only items with SledovatSklad are valued, and their master purchase price seeds the
        // running average.
        var polozkyMaster = db.SkladovePolozky.AsNoTracking()
            .Where(p => p.SledovatSklad)
            .Select(p => new { p.Id, p.NakupniCenaBezDph })
            .ToDictionary(p => p.Id, p => p.NakupniCenaBezDph);

        if (polozkyMaster.Count == 0)
            return 0m;

        // Movements are replayed in date, document and row order, which the running average
        // depends on.
        var pohyby = db.PolozkySkladovychDokladu.AsNoTracking()
            .Where(p => p.SkladovyDoklad != null && p.SkladovyDoklad.Datum.Date <= kDatu.Date)
            .Select(p => new
            {
                p.SkladovaPolozkaId,
                DokladId = p.SkladovyDokladId,
                Datum = p.SkladovyDoklad!.Datum,
                TypDokladu = p.SkladovyDoklad!.TypDokladu,
                p.Poradi,
                p.Mnozstvi,
                p.CenaZaJednotkuBezDph
            })
            .OrderBy(p => p.Datum)
            .ThenBy(p => p.DokladId)
            .ThenBy(p => p.Poradi)
            .ToList();

        if (pohyby.Count == 0)
            return 0m;

        var stavy = new Dictionary<int, (decimal Mnozstvi, decimal PruMnozCen)>();

        foreach (var pohyb in pohyby)
        {
            // Movements of items that are not tracked are skipped.
            if (!polozkyMaster.TryGetValue(pohyb.SkladovaPolozkaId, out var akutalniNakupniCena))
                continue;

            stavy.TryGetValue(pohyb.SkladovaPolozkaId, out var puv);
            // A missing state reads as (0, 0) and, like a stored state with both values zero, is
            // seeded with the master price.
            if (puv.Item2 == 0m && puv.Item1 == 0m)
            {
                puv = (0m, akutalniNakupniCena);
            }

            // Receipt example: 10 units at 100 plus 5 received at 130 gives (1000 + 650) / 15 =
            // 110, rounded to four decimals.
            if (string.Equals(pohyb.TypDokladu, "Prijemka", StringComparison.OrdinalIgnoreCase))
            {
                // A receipt row with a zero or negative unit price takes the current average.
                var cenaRadku = pohyb.CenaZaJednotkuBezDph > 0m ? pohyb.CenaZaJednotkuBezDph : puv.Item2;
                var novaMnoz = puv.Item1 + pohyb.Mnozstvi;
                // When the quantity was zero or negative, the average restarts at the row price
                // instead of mixing with negative stock.
                var novaCena = puv.Item1 <= 0m
                    ? cenaRadku
                    : Math.Round((puv.Item1 * puv.Item2 + pohyb.Mnozstvi * cenaRadku) / novaMnoz, 4, MidpointRounding.AwayFromZero);

                stavy[pohyb.SkladovaPolozkaId] = (novaMnoz, novaCena);
            }
            else if (string.Equals(pohyb.TypDokladu, "Vydejka", StringComparison.OrdinalIgnoreCase))
            {
                // An issue lowers the quantity and keeps the average; any other document type
                // changes nothing.
                stavy[pohyb.SkladovaPolozkaId] = (puv.Item1 - pohyb.Mnozstvi, puv.Item2);
            }
        }

        decimal hodnota = 0m;
        foreach (var (polozkaId, stav) in stavy)
        {
            var (mnoz, cena) = stav;
            // Items with zero or negative quantity or price add nothing; for example, 12 units
            // left at 110 add 1,320.00.
            if (mnoz > 0m && cena > 0m)
            {
                hodnota += Math.Round(mnoz * cena, 2, MidpointRounding.AwayFromZero);
            }
        }

        return hodnota;
    }

    /// <summary>
    /// Zbývající neuhrazená částka faktury (vč. DPH) k danému dni podle navázaných plateb a evidované úhrady.
    /// Částka je ohraničená celkovou hodnotou faktury.
    /// </summary>
    /// <param name="navazanePlatby">Platby navázané na fakturu.</param>
    /// <returns>Neuhrazená částka v rozmezí 0 až celé hodnoty faktury.</returns>
    private static decimal SpocitatZbyvajiciUhraduKDatu(
        decimal celkemSDph,
        decimal uhrazenoCelkem,
        DateTime datumVystaveni,
        DateTime? datumUhrady,
        List<PlatbaKDatu>? navazanePlatby,
        DateTime kDatu)
    {
        // A non-positive total has nothing outstanding.
        if (celkemSDph <= 0m)
        {
            return 0m;
        }

        decimal uhrazenoKDatu = 0m;
        decimal uhrazenoSuplementy = 0m;

        // uhrazenoSuplementy sums all linked payments regardless of date, while uhrazenoKDatu sums
        // only those on or before the cutoff.
        if (navazanePlatby != null && navazanePlatby.Count > 0)
        {
            foreach (var p in navazanePlatby)
            {
                uhrazenoSuplementy += p.Castka;
                if (p.Datum.Date <= kDatu.Date)
                {
                    uhrazenoKDatu += p.Castka;
                }
            }
        }

        // Úhrady bez navázaných plateb se započítají jednorázově k datu úhrady (jinak k datu vystavení).
        var uhrazenoBezSuplementu = Math.Max(0m, uhrazenoCelkem - uhrazenoSuplementy);
        decimal uhrazenoEvidenceKDatu = 0m;
        if (uhrazenoBezSuplementu > 0m)
        {
            var datumUhradyEvidence = datumUhrady?.Date ?? datumVystaveni.Date;
            if (datumUhradyEvidence <= kDatu.Date)
            {
                uhrazenoEvidenceKDatu = uhrazenoBezSuplementu;
            }
        }

        // Example: total 10,000 and UhrazenoCelkem 10,000, with linked payments of 4,000 before
        // and 2,000 after the cutoff, and a recorded payment date on or before the cutoff. Then
        // 4,000 + (10,000 − 6,000) = 8,000 counts as paid, leaving 2,000.
        var uhrazenoKdatu = Math.Min(celkemSDph, uhrazenoKDatu + uhrazenoEvidenceKDatu);
        // Capping the paid amount at the total and taking the maximum with zero keeps the result
        // between zero and the invoice total.
        return Math.Max(0m, Math.Round(celkemSDph - uhrazenoKdatu, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Platba navázaná na vydanou nebo přijatou fakturu k určitému datu.
    /// </summary>
    private sealed record PlatbaKDatu(int FakturaId, DateTime Datum, decimal Castka);

}
