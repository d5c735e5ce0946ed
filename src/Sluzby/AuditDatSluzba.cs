/*
 * Audits an SQLite accounting database inside a single read transaction and turns what it finds
 * into a text report. It checks physical integrity first, then compares the schema with the Entity
 * Framework model, then checks foreign keys, selected index definitions and invoice, payment and
 * cash-book consistency in memory. The application checks run only when integrity returned "ok"
 * and the schema matched. OpravitIndexy reuses the audit before and after a transactional REINDEX,
 * and allows it only when every integrity message describes an index mismatch.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Účetní.Databaze;

namespace Účetní.Sluzby;

/// <summary>
/// Kontrola fyzických dat SQLite a netriviálních aplikačních vazeb.
/// </summary>
public static class AuditDatSluzba
{
    private static List<string> OveritIntegritu(
        SqliteConnection spojeni,
        SqliteTransaction transakce)
    {
        using var cmd = spojeni.CreateCommand();
        cmd.Transaction = transakce;
        cmd.CommandText = "PRAGMA integrity_check";
        using var r = cmd.ExecuteReader();
        var vysledek = new List<string>();
        while (r.Read())
        {
            vysledek.Add(r.GetString(0));
        }
        return vysledek;
    }

    /// <summary>
    /// Matches three SQLite message fragments that mean an index disagrees with its table. Any
    /// other message, including "ok", returns false, so only these count as repairable by REINDEX.
    /// </summary>
    private static bool JeChybaIndexu(string zprava)
    {
        return zprava.Contains("missing from index", StringComparison.OrdinalIgnoreCase)
            || zprava.Contains("wrong # of entries in index", StringComparison.OrdinalIgnoreCase)
            || zprava.Contains("non-unique entry in index", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expected tables and columns come from the model's table mappings. Only tables that exist are
    /// counted, and their row totals are summed. Problems are appended to the shared findings list,
    /// and any of them makes the returned flag false.
    /// </summary>
    private static (bool EntityModelPlatny, int Tabulky, long Zaznamy) OveritSchema(
        UcetniDatabaze db,
        SqliteConnection spojeni,
        SqliteTransaction transakce,
        List<string> nalezy)
    {
        var ocekavaneTabulky = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var entity in db.Model.GetEntityTypes())
        {
            var nazevTabulky = entity.GetTableName();
            // Entity types not mapped to a table have no physical table to check.
            if (nazevTabulky == null) continue;

            if (!ocekavaneTabulky.TryGetValue(nazevTabulky, out var sloupce))
            {
                ocekavaneTabulky[nazevTabulky] = sloupce =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            var tabulka = StoreObjectIdentifier.Table(nazevTabulky, entity.GetSchema());
            foreach (var vlastnost in entity.GetProperties())
            {
                var nazevSloupce = vlastnost.GetColumnName(tabulka);
                if (nazevSloupce != null) sloupce.Add(nazevSloupce);
            }
        }

        // This table gets a fixed column set that replaces anything the model gave under that
        // name, so it is required even if the model has no entity for it.
        ocekavaneTabulky["PosledniPristupDatabaze"] = new HashSet<string>(
            ["Id", "NazevPocitace", "UzivatelWindows", "CasPosledniPraceUtc", "CasPosledniPraceLokalni"],
            StringComparer.OrdinalIgnoreCase);

        var fyzickeTabulky = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = spojeni.CreateCommand())
        {
            cmd.Transaction = transakce;
            cmd.CommandText =
                "SELECT name FROM sqlite_schema WHERE type = 'table' " +
                "AND name NOT LIKE 'sqlite_%'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) fyzickeTabulky.Add(reader.GetString(0));
        }

        var strukturaPlatna = true;
        var pocetTabulek = 0;
        long pocetZaznamu = 0;

        // Sorted so the report lists findings in a stable order.
        foreach (var (nazevTabulky, ocekavaneSloupce) in ocekavaneTabulky
            .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (!fyzickeTabulky.Contains(nazevTabulky))
            {
                nalezy.Add($"CHYBA schématu: chybí tabulka {nazevTabulky}.");
                strukturaPlatna = false;
                continue;
            }

            pocetTabulek++;
            var fyzickeSloupce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = spojeni.CreateCommand())
            {
                cmd.Transaction = transakce;
                // table_xinfo also lists hidden and generated columns, and column 1 of each row is
                // the column name.
                cmd.CommandText = $"PRAGMA table_xinfo({Citovat(nazevTabulky)})";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) fyzickeSloupce.Add(reader.GetString(1));
            }

            // Only expected columns that are missing are reported; extra physical columns and
            // extra physical tables pass without a finding.
            var chybejiciSloupce = ocekavaneSloupce.Except(
                fyzickeSloupce,
                StringComparer.OrdinalIgnoreCase);
            foreach (var nazevSloupce in chybejiciSloupce.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                nalezy.Add(
                    $"CHYBA schématu: v tabulce {nazevTabulky} chybí sloupec {nazevSloupce}.");
                strukturaPlatna = false;
            }

            // Count(*) s NOT INDEXED čte data přímo z tabulky, nikoli z indexů.
            using var countCmd = spojeni.CreateCommand();
            countCmd.Transaction = transakce;
            countCmd.CommandText =
                $"SELECT COUNT(*) FROM {Citovat(nazevTabulky)} NOT INDEXED";
            pocetZaznamu += Convert.ToInt64(countCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        return (strukturaPlatna, pocetTabulek, pocetZaznamu);
    }

    private static string Citovat(string identifikator)
    {
        return "\"" + identifikator.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Builds the report text. The result counts as clean only when the findings list is empty; the
    /// reindex flag is passed through unchanged.
    /// </summary>
    private static VysledekAuditu SestavitReport(
        List<string> nalezy,
        List<string> integrita,
        int tabulky,
        long zaznamy,
        bool lzeReindexovat)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Zkontrolováno tabulek: {tabulky}; záznamů celkem: {zaznamy}.");
        sb.AppendLine("Fyzická integrita SQLite:");
        foreach (var polozka in integrita) sb.AppendLine("  " + polozka);
        // An empty integrity list means the check failed or returned nothing, and the report says
        // so instead of showing a blank section.
        if (integrita.Count == 0) sb.AppendLine("  Výsledek nebyl získán.");
        sb.AppendLine($"Nesrovnalosti: {nalezy.Count}.");

        if (nalezy.Count == 0)
        {
            sb.AppendLine("V kontrolovaném rozsahu nebyla nalezena žádná chyba.");
        }
        else
        {
            foreach (var n in nalezy) sb.AppendLine(n);
        }

        sb.AppendLine();
        sb.AppendLine("Audit je pouze čtení a není úplným účetním ani daňovým posouzením. "
            + "Rozdíly úhrad či součtů mohou vyžadovat ruční prověření.");
        return new VysledekAuditu(sb.ToString(), nalezy.Count == 0, lzeReindexovat);
    }

    public static VysledekAuditu OpravitIndexy(string cesta)
    {
        // Normalised so that a relative path can match the active database path; the comparison
        // ignores case.
        cesta = Path.GetFullPath(cesta);
        if (!string.Equals(cesta, NastaveniProgramu.AktualniCestaKDatabazi, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Opravit lze pouze aktivní databázi.");

        OchranaDatabaze.OveritAktivniZamek(cesta);
        // A full read-only audit runs first. REINDEX is refused unless every integrity message was
        // an index error.
        var zjistene = ProvestDetail(cesta);
        if (!zjistene.LzeReindexovat)
            throw new InvalidOperationException("Kontrola neprokázala výhradně opravitelné chyby indexů. REINDEX nebyl spuštěn.");

        // The value returned here is put into both the success message and the failure message.
        var zaloha = NastaveniProgramu.VytvoritZalohuPriUkonceni(
            cesta,
            NastaveniProgramu.SlozkaAutomatickychZaloh);

        try
        {
            // The lock is checked again because time has passed since the first check and the
            // backup.
            OchranaDatabaze.OveritAktivniZamek(cesta);
            // REINDEX je zápisová údržba. Nově otevřené spojení provede kontrolu,
            // reindexaci i opětovné ověření fyzické integrity v jedné transakci.
            using var spojeni = new SqliteConnection(
                SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(cesta, SqliteOpenMode.ReadWrite).ToString());
            spojeni.Open();
            OpravitIndexyTransakcne(spojeni);
            // Reached only after OpravitIndexyTransakcne has committed.
            NastaveniProgramu.OznacitZmenuDatabaze();
        }
        catch (Exception ex)
        {
            // Any failure, including a lock or connection error, is rethrown with the backup
            // location in the message and the original exception as the inner one.
            throw new InvalidOperationException(
                $"Oprava indexů selhala. Pojistná záloha: {zaloha}. {ex.Message}",
                ex);
        }

        // A fresh audit after the commit gives the report, with a REINDEX notice and the backup
        // location placed in front of it.
        var vysledek = ProvestDetail(cesta);
        return vysledek with
        {
            Report = "REINDEX dokončen. Pojistná záloha: "
                + zaloha
                + Environment.NewLine
                + Environment.NewLine
                + vysledek.Report
        };
    }

    /// <summary>
    /// Takes an already open read-write connection. Integrity is checked again inside the write
    /// transaction because it may have changed since the earlier audit. If the check throws, the
    /// transaction is disposed without a commit, and SQLite then rolls it back.
    /// </summary>
    internal static void OpravitIndexyTransakcne(SqliteConnection spojeni)
    {
        using var transak = spojeni.BeginTransaction();
        var integritaPred = OveritIntegritu(spojeni, transak);
        // An empty result or any non-index message, including a plain "ok", stops the repair
        // before REINDEX runs.
        if (integritaPred.Count == 0 || !integritaPred.All(JeChybaIndexu))
        {
            throw new InvalidOperationException("Stav integrity se změnil; oprava nebyla provedena.");
        }

        using (var reindex = spojeni.CreateCommand())
        {
            reindex.Transaction = transak;
            reindex.CommandText = "REINDEX";
            reindex.ExecuteNonQuery();
        }

        var integritaPo = OveritIntegritu(spojeni, transak);
        // Only a single "ok" row allows the commit; for example ["ok"] commits, while any other
        // list throws and leaves the reindex uncommitted.
        if (integritaPo.Count != 1 || !string.Equals(integritaPo[0], "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Integrita po REINDEX není v pořádku: " + string.Join("; ", integritaPo));
        }

        transak.Commit();
    }

    public static string Provest(string cesta)
    {
        return ProvestDetail(cesta).Report;
    }

    /// <summary>
    /// Opens the active database read-only through the connection builder and audits it.
    /// </summary>
    public static VysledekAuditu ProvestDetail(string cesta)
    {
        var builder = SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(cesta, SqliteOpenMode.ReadOnly);
        return ProvestSeSpojenim(builder.ToString());
    }

    internal static VysledekAuditu ProvestSeSpojenim(string spojovaciRetezec)
    {
        var nalezy = new List<string>();

        using var spojeni = new SqliteConnection(spojovaciRetezec);
        spojeni.Open();

        // BeginTransaction(true) otevře odloženou transakci; všechny dotazy čtou jeden snímek.
        using var transak = spojeni.BeginTransaction(true);

        var optionsBuilder = new DbContextOptionsBuilder<UcetniDatabaze>();
        optionsBuilder.UseSqlite(spojeni);

        using var db = new UcetniDatabaze(optionsBuilder.Options);
        db.Database.UseTransaction(transak);

        List<string> integrita;
        try
        {
            // If integrity cannot be read, nothing else is checked, and the report shows zero
            // counts with reindexing disallowed.
            integrita = OveritIntegritu(spojeni, transak);
        }
        catch (SqliteException ex)
        {
            nalezy.Add($"CHYBA databáze: kontrolu integrity nebylo možné dokončit: {ex.Message}");
            nalezy.Add("Kontrola schématu a aplikačních vazeb nebyla dokončena.");
            return SestavitReport(nalezy, new List<string>(), 0, 0, false);
        }

        // Every row other than "ok" becomes its own finding.
        foreach (var chyba in integrita.Where(v => !string.Equals(v, "ok", StringComparison.OrdinalIgnoreCase)))
        {
            nalezy.Add($"CHYBA databáze: {chyba}");
        }

        // For example, two rows that both contain "missing from index" give true, while ["ok"]
        // gives false. At the final return this value is always false, because reaching it
        // requires every row to be "ok".
        var chybyRididelny = integrita.Count > 0
            && integrita.All(JeChybaIndexu);
        (bool EntityModelPlatny, int Tabulky, long Zaznamy) schema;
        // An SQLite error during the schema or count step becomes a finding, and the schema is
        // treated as invalid so the application checks are skipped.
        try
        {
            schema = OveritSchema(db, spojeni, transak, nalezy);
        }
        catch (SqliteException ex)
        {
            nalezy.Add($"CHYBA schématu: kontrolu schématu nebo počtu záznamů nebylo možné dokončit: {ex.Message}");
            schema = (false, 0, 0);
        }

        // The early return still carries the reindex flag, so a database whose only problems are
        // index errors can be offered a repair.
        if (!schema.EntityModelPlatny
            || integrita.Count == 0
            || integrita.Any(v => !string.Equals(v, "ok", StringComparison.OrdinalIgnoreCase)))
        {
            if (integrita.Count == 0) nalezy.Add("CHYBA databáze: kontrola integrity nevrátila výsledek.");
            nalezy.Add("Kontrola aplikačních vazeb nebyla dokončena kvůli chybě integrity nebo schématu.");
            return SestavitReport(nalezy, integrita, schema.Tabulky, schema.Zaznamy, chybyRididelny);
        }

        using (var cmd = spojeni.CreateCommand())
        {
            cmd.Transaction = transak;
            // Each row returned is a child row whose reference has no parent; column 1 is its
            // rowid, which may be null.
            cmd.CommandText = "PRAGMA foreign_key_check";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                nalezy.Add(
                    $"CHYBA databázové vazby: tabulka {r.GetValue(0)}, řádek {r.GetValue(1)}, " +
                    $"nadřazená tabulka {r.GetValue(2)}.");
            }
        }

        // Each tuple holds the table, the index name, the single column the index must cover and
        // the value that the index's partial flag must match.
        foreach (var (tabulka, nazevIndexu, sloupec, vyzadujeUnique) in new[]
        {
            ("NastaveniTabulek", "IX_NastaveniTabulek_NazevTabulky", "NazevTabulky", false),
            ("NastaveniAgendy", "IX_NastaveniAgendy_UcetniRok", "UcetniRok", false),
            ("Predkontace", "IX_Predkontace_Zkratka", "Zkratka", false),
            ("PenezniDenikZaznamy", "IX_PenezniDenikZaznamy_BankovniDokladId", "BankovniDokladId", true),
            ("PenezniDenikZaznamy", "IX_PenezniDenikZaznamy_PokladniDokladId", "PokladniDokladId", true),
        })
        {
            var indexNalezen = false;
            using (var cmd = spojeni.CreateCommand())
            {
                cmd.Transaction = transak;
                cmd.CommandText = $"PRAGMA index_list({Citovat(tabulka)})";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // In index_list, column 1 is the name, column 2 the unique flag and column 4
                    // the partial flag. The index must be unique, and its partial flag must equal
                    // the last tuple value. For example, the bank-document index on the cash-book
                    // table must be partial, while the one on NastaveniTabulek must not be.
                    if (r.GetString(1) == nazevIndexu
                        && r.GetInt32(2) == 1
                        && (r.GetInt32(4) == 1) == vyzadujeUnique) indexNalezen = true;
                }
            }

            var sloupce = new List<string>();
            using (var cmd = spojeni.CreateCommand())
            {
                cmd.Transaction = transak;
                // Výrazový index nemá v index_info název sloupce; audit ho nesmí vydávat za fyzický sloupec.
                cmd.CommandText = $"PRAGMA index_info({Citovat(nazevIndexu)})";
                using var r = cmd.ExecuteReader();
                while (r.Read()) sloupce.Add(r.IsDBNull(2) ? "" : r.GetString(2));
            }

            // The index must cover exactly one column whose name matches exactly, with case taken
            // into account.
            if (!indexNalezen || sloupce.Count != 1 || sloupce[0] != sloupec)
                nalezy.Add($"CHYBA indexu: {nazevIndexu} chybí nebo nemá očekávanou definici.");
        }

        // Template invoices are excluded here, so they are also missing from vydaneId below.
        var vydaneFaktury = db.VydaneFaktury.AsNoTracking()
            .Where(f => !f.JeVzor)
            .ToList();
        var prijateFaktury = db.PrijateFaktury.AsNoTracking().ToList();
        var bankovniDoklady = db.BankovniDoklady.AsNoTracking().ToList();
        var pokladniDoklady = db.PokladniDoklady.AsNoTracking().ToList();
        var denikZaznamy = db.PenezniDenikZaznamy.AsNoTracking().ToList();

        // All items are loaded and summed in memory per invoice id. Invoices with no items are
        // absent from the dictionary, which the no-items check relies on.
        var polozkySoucty = db.PolozkyVydaneFaktury.AsNoTracking().ToList()
            .GroupBy(p => p.VydanaFakturaId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.CelkemSDph));
        var prijateSoucty = db.PolozkyPrijateFaktury.AsNoTracking().ToList()
            .GroupBy(p => p.PrijataFakturaId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.CelkemSDph));

        var vydaneId = vydaneFaktury.Select(f => f.Id).ToHashSet();
        var prijateId = prijateFaktury.Select(f => f.Id).ToHashSet();
        var bankId = bankovniDoklady.Select(d => d.Id).ToHashSet();
        var pokladId = pokladniDoklady.Select(d => d.Id).ToHashSet();

        // Sums the linked bank and cash amounts per issued invoice, counting only documents whose
        // direction is "Příjem".
        var uhradyNoveVydane = bankovniDoklady
            .Where(d => d.VydanaFakturaId.HasValue && d.Smer == "Příjem")
            .Select(d => (FakturaId: d.VydanaFakturaId!.Value, Castka: d.Castka))
            .Concat(pokladniDoklady
                .Where(d => d.VydanaFakturaId.HasValue && d.Smer == "Příjem")
                .Select(d => (FakturaId: d.VydanaFakturaId!.Value, Castka: d.Castka)))
            .GroupBy(d => d.FakturaId)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Castka));

        // For received invoices, bank documents must be "Výdaj" while cash documents must be
        // "Výdej"; the two document types use different direction strings.
        var uhradyNovePrijate = bankovniDoklady
            .Where(d => d.PrijataFakturaId.HasValue && d.Smer == "Výdaj")
            .Select(d => (FakturaId: d.PrijataFakturaId!.Value, Castka: d.Castka))
            .Concat(pokladniDoklady
                .Where(d => d.PrijataFakturaId.HasValue && d.Smer == "Výdej")
                .Select(d => (FakturaId: d.PrijataFakturaId!.Value, Castka: d.Castka)))
            .GroupBy(d => d.FakturaId)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Castka));

        foreach (var f in vydaneFaktury)
        {
            // An invoice with no linked payments gets zero. The comparison is exact, so 1000.00
            // recorded against 999.99 linked is reported, unlike the item-sum check below.
            var sparovano = uhradyNoveVydane.GetValueOrDefault(f.Id);
            if (sparovano != f.UhrazenoCelkem)
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ vydaná faktura {f.CisloDokladu} (ID {f.Id}): evidováno {f.UhrazenoCelkem:N2}, přímo navázáno {sparovano:N2} Kč.");
            }

            // A negative paid amount is always reported. An overpayment is reported only when the
            // total is not negative, so a negative total has no upper bound.
            if (f.UhrazenoCelkem < 0m || (f.CelkemSDph >= 0m && f.UhrazenoCelkem > f.CelkemSDph))
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ vydaná faktura {f.CisloDokladu}: úhrada {f.UhrazenoCelkem:N2} přesahuje běžný rozsah celkové částky {f.CelkemSDph:N2} Kč.");
            }

            // The tolerance is one haléř: items of 1210.00 against a total of 1210.01 differ by
            // 0.01, which is not above 0.01 and passes, while 1210.02 is reported.
            if (!polozkySoucty.TryGetValue(f.Id, out var soucetPolozek))
            {
                nalezy.Add($"K PROVĚŘENÍ vydaná faktura {f.CisloDokladu}: nemá žádné položky.");
            }
            else if (Math.Abs(soucetPolozek - f.CelkemSDph) > 0.01m)
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ vydaná faktura {f.CisloDokladu}: položky {soucetPolozek:N2}, celkem {f.CelkemSDph:N2} Kč.");
            }
        }

        // Runs the same three checks as for issued invoices, against the received-invoice payment
        // and item sums.
        foreach (var f in prijateFaktury)
        {
            var sparovano = uhradyNovePrijate.GetValueOrDefault(f.Id);
            if (sparovano != f.UhrazenoCelkem)
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ přijatá faktura {f.CisloDokladu} (ID {f.Id}): evidováno {f.UhrazenoCelkem:N2}, přímo navázáno {sparovano:N2} Kč.");
            }

            if (f.UhrazenoCelkem < 0m || (f.CelkemSDph >= 0m && f.UhrazenoCelkem > f.CelkemSDph))
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ přijatá faktura {f.CisloDokladu}: úhrada {f.UhrazenoCelkem:N2} přesahuje běžný rozsah celkové částky {f.CelkemSDph:N2} Kč.");
            }

            if (!prijateSoucty.TryGetValue(f.Id, out var soucetPolozek))
            {
                nalezy.Add($"K PROVĚŘENÍ přijatá faktura {f.CisloDokladu}: nemá žádné položky.");
            }
            else if (Math.Abs(soucetPolozek - f.CelkemSDph) > 0.01m)
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ přijatá faktura {f.CisloDokladu}: položky {soucetPolozek:N2}, celkem {f.CelkemSDph:N2} Kč.");
            }
        }

        foreach (var d in bankovniDoklady)
        {
            // A link is reported if it points to an id outside the non-template issued invoices,
            // has the wrong direction, or has an amount that is zero or less. A link to a template
            // invoice is therefore reported too.
            if (d.VydanaFakturaId.HasValue
                && (!vydaneId.Contains(d.VydanaFakturaId.Value)
                    || d.Smer != "Příjem"
                    || d.Castka <= 0m))
            {
                nalezy.Add(
                    $"CHYBA vazby: bankovní doklad {d.CisloDokladu} (ID {d.Id}) má neplatnou vazbu na vydanou fakturu, směr nebo částku.");
            }

            if (d.PrijataFakturaId.HasValue
                && (!prijateId.Contains(d.PrijataFakturaId.Value)
                    || d.Smer != "Výdaj"
                    || d.Castka <= 0m))
            {
                nalezy.Add(
                    $"CHYBA vazby: bankovní doklad {d.CisloDokladu} (ID {d.Id}) má neplatnou vazbu na přijatou fakturu, směr nebo částku.");
            }

            // A document linked to both invoice kinds is reported as well as under any of the
            // checks above.
            if (d.VydanaFakturaId.HasValue && d.PrijataFakturaId.HasValue)
            {
                nalezy.Add(
                    $"CHYBA vazby: bankovní doklad {d.CisloDokladu} je současně přiřazen dvěma typům faktur.");
            }
        }

        // Cash documents get the same checks, but a link to a received invoice needs the direction
        // "Výdej".
        foreach (var d in pokladniDoklady)
        {
            if (d.VydanaFakturaId.HasValue
                && (!vydaneId.Contains(d.VydanaFakturaId.Value)
                    || d.Smer != "Příjem"
                    || d.Castka <= 0m))
            {
                nalezy.Add(
                    $"CHYBA vazby: pokladní doklad {d.CisloDokladu} (ID {d.Id}) má neplatnou vazbu na vydanou fakturu, směr nebo částku.");
            }

            if (d.PrijataFakturaId.HasValue
                && (!prijateId.Contains(d.PrijataFakturaId.Value)
                    || d.Smer != "Výdej"
                    || d.Castka <= 0m))
            {
                nalezy.Add(
                    $"CHYBA vazby: pokladní doklad {d.CisloDokladu} (ID {d.Id}) má neplatnou vazbu na přijatou fakturu, směr nebo částku.");
            }

            if (d.VydanaFakturaId.HasValue && d.PrijataFakturaId.HasValue)
            {
                nalezy.Add(
                    $"CHYBA vazby: pokladní doklad {d.CisloDokladu} je současně přiřazen dvěma typům faktur.");
            }
        }

        // A lookup returns an empty sequence for a missing key, so a document with no entry gives
        // a count of zero without any key check.
        var zaznamyBanky = denikZaznamy
            .Where(z => z.BankovniDokladId.HasValue)
            .ToLookup(z => z.BankovniDokladId!.Value);
        var zaznamyPokladny = denikZaznamy
            .Where(z => z.PokladniDokladId.HasValue)
            .ToLookup(z => z.PokladniDokladId!.Value);

        // Reports cash-book entries whose bank or cash document id does not exist among the loaded
        // documents.
        foreach (var z in denikZaznamy)
        {
            if ((z.BankovniDokladId.HasValue && !bankId.Contains(z.BankovniDokladId.Value))
                || (z.PokladniDokladId.HasValue && !pokladId.Contains(z.PokladniDokladId.Value)))
            {
                nalezy.Add($"CHYBA vazby: záznam deníku ID {z.Id} odkazuje na neexistující doklad.");
            }
        }

        foreach (var d in bankovniDoklady)
        {
            // Each bank document needs exactly one entry with equal amount, year and predkontace
            // and the mapped direction: "Výdaj" maps to "Vydej", and any other value maps to
            // "Prijem".
            var shody = zaznamyBanky[d.Id].ToList();
            if (shody.Count != 1 || shody.Any(z =>
                z.Castka != d.Castka
                || z.Smer != (d.Smer == "Výdaj" ? "Vydej" : "Prijem")
                || z.UcetniRok != d.UcetniRok
                || z.PredkontaceId != d.PredkontaceId))
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ deník: bankovní doklad {d.CisloDokladu} (ID {d.Id}) nemá jeden odpovídající záznam.");
            }
        }

        foreach (var d in pokladniDoklady)
        {
            // For cash documents "Výdej" maps to "Vydej"; any other direction is expected as
            // "Prijem".
            var shody = zaznamyPokladny[d.Id].ToList();
            if (shody.Count != 1 || shody.Any(z =>
                z.Castka != d.Castka
                || z.Smer != (d.Smer == "Výdej" ? "Vydej" : "Prijem")
                || z.UcetniRok != d.UcetniRok
                || z.PredkontaceId != d.PredkontaceId))
            {
                nalezy.Add(
                    $"K PROVĚŘENÍ deník: pokladní doklad {d.CisloDokladu} (ID {d.Id}) nemá jeden odpovídající záznam.");
            }
        }

        // Receives the same context and findings list, and runs last before the report is built.
        AuditDatVazby.Zkontrolovat(db, nalezy);
        return SestavitReport(nalezy, integrita, schema.Tabulky, schema.Zaznamy, chybyRididelny);
    }
}
