/*
 * Creates, attaches, inspects and clones company books, each an encrypted SQLite file, and copies
 * contacts between them. Creating and cloning both end with a MojeFirma row that holds the final
 * name, ICO and practice flag, followed by registration through NastaveniProgramu. Attaching reads
 * that row through NacistMetadataAgendyReadOnly and registers it. Cloning works on a temporary
 * backup copy that is patched, rekeyed to the CvicneIco password and integrity-checked before it
 * is published. Contact copying reads the source over an immutable read-only connection, matches
 * contacts by normalized ICO and then by normalized name, and saves the target in one SaveChanges.
 */
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Okna;

namespace Účetní.Sluzby
{
    // Centralni vrstva pro vic agend v jedne aplikaci. Kazda agenda ma svou vlastni sifrovanou
    // databazi a je identifikovana svym ICO.
    public static class SpravaAgendSluzba
    {
        // Technicke ICO rezervovane pro cvicne agendy.
        public const string CvicneIco = "11111111";

        /// <summary>
        /// Builds a new book at cilovaCesta and returns its registered record. For a practice book
        /// the ico argument is ignored and CvicneIco is used instead.
        /// </summary>
        public static ZaznamAgendy VytvoritNovouAgendu(
            string nazevFirmy,
            string ico,
            string cilovaCesta,
            bool jeCvicna = false)
        {
            string normalizovaneIco = jeCvicna
                ? CvicneIco
                : SifrovaniDatabazeSluzba.NormalizovatIco(ico);

            // A null or blank name falls back to a generated one; for example, if the normalized
            // ICO is 12345678, the name becomes Agenda 12345678.
            string nazev = (nazevFirmy ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(nazev))
            {
                nazev = jeCvicna
                    ? "Cvičná agenda"
                    : "Agenda " + normalizovaneIco;
            }

            // The practice marker is appended unless the name already contains CVIČN in any case,
            // so Test becomes Test [CVIČNÁ] while Cvičná firma stays unchanged.
            if (jeCvicna &&
                !nazev.Contains("CVIČN", StringComparison.OrdinalIgnoreCase))
            {
                nazev += " [CVIČNÁ]";
            }

            // The full path is used both to create the file and in the registered record, so
            // relative input is resolved against the current directory only once.
            string plnaCesta = Path.GetFullPath(cilovaCesta);

            // Creates the encrypted database at the path; the rest of the method reopens it with
            // the password built from the same normalized ICO.
            PrvniSpusteniSluzba.PripravitSifrovanouDatabazi(
                VolbaPrvnihoSpusteni.Nova,
                zdroj: string.Empty,
                heslo: string.Empty,
                ico: normalizovaneIco,
                cil: plnaCesta);

            string heslo = SifrovaniDatabazeSluzba.VytvoritHeslo(normalizovaneIco);
            // Clears pooled connections so the reopen below starts a fresh connection to the file
            // just created.
            SqliteConnection.ClearAllPools();

            using (SqliteConnection finalniSpojeni = new SqliteConnection(
                SifrovaniDatabazeSluzba.VytvoritSpojeni(plnaCesta, heslo).ToString()))
            {
                finalniSpojeni.Open();
                SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(finalniSpojeni);

                using (SqliteCommand cmd = finalniSpojeni.CreateCommand())
                {
                    // The UPDATE touches whatever MojeFirma rows exist; when it affects none, the
                    // table is empty and a single row is inserted instead.
                    cmd.CommandText = """
                        UPDATE MojeFirma
                        SET Nazev = $nazev,
                            Ico = $ico,
                            JeCvicnaAgenda = $cvicna
                        """;
                    cmd.Parameters.AddWithValue("$nazev", nazev);
                    cmd.Parameters.AddWithValue("$ico", normalizovaneIco);
                    cmd.Parameters.AddWithValue("$cvicna", jeCvicna ? 1 : 0);

                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        using SqliteCommand insert = finalniSpojeni.CreateCommand();
                        // The inserted row gets the same three values plus fixed defaults: not a
                        // VAT payer, empty street, city and postcode, and 14 and 21 in the default
                        // due-days and VAT-rate columns.
                        insert.CommandText = """
                            INSERT INTO MojeFirma
                                (Nazev, Ico, JeCvicnaAgenda, JePlatceDph, Ulice, Mesto, Psc,
                                 VychoziSplatnostDny, VychoziSazbaDph)
                            VALUES
                                ($nazev, $ico, $cvicna, 0, '', '', '', 14, 21)
                            """;
                        insert.Parameters.AddWithValue("$nazev", nazev);
                        insert.Parameters.AddWithValue("$ico", normalizovaneIco);
                        insert.Parameters.AddWithValue("$cvicna", jeCvicna ? 1 : 0);
                        insert.ExecuteNonQuery();
                    }
                }

                NastaveniSqliteSpojeni.Nastavit(finalniSpojeni);
            }

            // Releases the pooled connection so the file is not held open after the method
            // returns.
            SqliteConnection.ClearAllPools();

            ZaznamAgendy zaznam = new ZaznamAgendy
            {
                Nazev = nazev,
                Ico = normalizovaneIco,
                CestaKDatabazi = plnaCesta,
                JeCvicnaAgenda = jeCvicna
            };

            // Registration happens only after the database is fully written, so an exception above
            // leaves no configuration entry.
            NastaveniProgramu.RegistrovatNeboAktualizovatAgendu(zaznam);
            return zaznam;
        }

        /// <summary>
        /// Attaches a book that already exists: it checks the file against the given ICO, reads the
        /// name and practice flag without writing, and registers the record. An empty stored name
        /// falls back to the file name, and the book counts as practice if its flag is set or its
        /// ICO equals CvicneIco.
        /// </summary>
        public static ZaznamAgendy PripojitExistujiciAgendu(string cesta, string ico)
        {
            string plnaCesta = Path.GetFullPath(cesta);
            string normalizovaneIco = SifrovaniDatabazeSluzba.NormalizovatIco(ico);

            // Called first so that nothing is read or registered when this check throws.
            PrvniSpusteniSluzba.OveritSifrovanouDatabazi(plnaCesta, normalizovaneIco);

            (string nazev, bool cvicna) = NacistMetadataAgendyReadOnly(
                plnaCesta,
                normalizovaneIco);

            ZaznamAgendy zaznam = new ZaznamAgendy
            {
                Nazev = string.IsNullOrWhiteSpace(nazev)
                    ? Path.GetFileNameWithoutExtension(plnaCesta)
                    : nazev,
                Ico = normalizovaneIco,
                CestaKDatabazi = plnaCesta,
                JeCvicnaAgenda = cvicna || normalizovaneIco == CvicneIco
            };

            // Pridani agendy je pouze zmena sdilene konfigurace. Neprovadime zadny Update
            // v uzivatelske databazi.
            NastaveniProgramu.RegistrovatNeboAktualizovatAgendu(zaznam);

            return zaznam;
        }

        /// <summary>
        /// Reads the first MojeFirma row by Id and returns its name and practice flag without
        /// changing the file. An older schema without the JeCvicnaAgenda column still works, and
        /// CvicneIco always forces the flag to true.
        /// </summary>
        public static (string Nazev, bool JeCvicnaAgenda) NacistMetadataAgendyReadOnly(
            string cesta,
            string ico)
        {
            string plnaCesta = Path.GetFullPath(cesta);
            string normalizovaneIco = SifrovaniDatabazeSluzba.NormalizovatIco(ico);
            string heslo = SifrovaniDatabazeSluzba.VytvoritHeslo(normalizovaneIco);

            SqliteConnectionStringBuilder readOnlyBuilder =
                SifrovaniDatabazeSluzba.VytvoritSpojeni(plnaCesta, heslo, readOnly: true);
            // The data source is rewritten as a file URI with immutable=1, which tells SQLite the
            // file cannot change, so it is opened without taking locks.
            readOnlyBuilder.DataSource =
                new Uri(plnaCesta).AbsoluteUri + "?immutable=1";

            using SqliteConnection spojeni = new SqliteConnection(readOnlyBuilder.ToString());
            spojeni.Open();
            SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(spojeni);

            bool existujeSloupecCvicna;
            using (SqliteCommand pragma = spojeni.CreateCommand())
            {
                pragma.CommandText =
                    "SELECT COUNT(*) FROM pragma_table_info('MojeFirma') WHERE name = 'JeCvicnaAgenda'";
                existujeSloupecCvicna = Convert.ToInt64(
                    pragma.ExecuteScalar(),
                    System.Globalization.CultureInfo.InvariantCulture) == 1;
            }

            using SqliteCommand cmd = spojeni.CreateCommand();
            // Without the column a constant 0 is selected, so reading column 1 works the same way
            // for both schemas.
            cmd.CommandText = existujeSloupecCvicna
                ? "SELECT Nazev, JeCvicnaAgenda FROM MojeFirma ORDER BY Id LIMIT 1"
                : "SELECT Nazev, 0 FROM MojeFirma ORDER BY Id LIMIT 1";

            using SqliteDataReader reader = cmd.ExecuteReader();
            // An empty table yields the file name without its extension and a flag based only on
            // the ICO; for example, a file alfa.dbs gives the name alfa.
            if (!reader.Read())
            {
                return (Path.GetFileNameWithoutExtension(plnaCesta),
                    normalizovaneIco == CvicneIco);
            }

            // A NULL name becomes empty, which PripojitExistujiciAgendu replaces with the file
            // name; NULL or 0 in the flag column reads as false.
            string nazev = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            bool cvicna = !reader.IsDBNull(1) && reader.GetInt32(1) != 0;

            return (nazev, cvicna || normalizovaneIco == CvicneIco);
        }

        /// <summary>
        /// Copies a book into a new practice book at cilovaCesta, which must end in .dbs and must
        /// not already exist, nor any of its companion files. The copy gets CvicneIco, the practice
        /// flag, a cleared LicencniKlic and the CvicneIco password. Registration in the
        /// configuration can be turned off with registrovatVKonfiguraci.
        /// </summary>
        public static ZaznamAgendy NaklonovatDoCvicneAgendy(
            string zdrojovaCesta,
            string zdrojoveIco,
            string cilovaCesta,
            string? nazevCvicneAgendy = null,
            bool registrovatVKonfiguraci = true)
        {
            string plnaZdrojovaCesta = Path.GetFullPath(zdrojovaCesta);
            string plnaCilovaCesta = Path.GetFullPath(cilovaCesta);

            if (!File.Exists(plnaZdrojovaCesta))
                throw new FileNotFoundException("Zdrojová databáze nebyla nalezena.", plnaZdrojovaCesta);
            if (!string.Equals(Path.GetExtension(plnaCilovaCesta), ".dbs", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Cílový soubor cvičné agendy musí mít příponu .dbs.", nameof(cilovaCesta));
            // Checks the target and the -wal, -shm, -journal and .lock names next to it, so no
            // leftover file from an earlier database is picked up at the target path.
            foreach (string suffix in new[] { "", "-wal", "-shm", "-journal", ".lock" })
                if (File.Exists(plnaCilovaCesta + suffix))
                    throw new IOException("Cílový soubor cvičné agendy nebo jeho doprovodný soubor již existuje. Zvolte jiný název.");

            // Two passwords are needed: the source password opens the source and the fresh copy,
            // and the CvicneIco password is the one the published copy ends up with.
            string zdrojoveHeslo = SifrovaniDatabazeSluzba.VytvoritHeslo(
                SifrovaniDatabazeSluzba.NormalizovatIco(zdrojoveIco));
            string heslo = SifrovaniDatabazeSluzba.VytvoritHeslo(CvicneIco);

            // Zdrojova databaze se zazalohuje do docasneho souboru, kopie se prepne na CvicneIco
            // a jeho heslo a teprve po kontrole integrity se publikuje na cilove misto.
            string docasnyAdresar = Directory.CreateTempSubdirectory("ucetni_cvicna_").FullName;
            string docasnaCesta = Path.Combine(docasnyAdresar, "cvicna.dbs");

            try
            {
                // Clears pools before opening the source so no earlier pooled connection to it is
                // reused.
                SqliteConnection.ClearAllPools();

                using (SqliteConnection zdroj = new SqliteConnection(
                    SifrovaniDatabazeSluzba.VytvoritSpojeni(plnaZdrojovaCesta, zdrojoveHeslo, true).ToString()))
                {
                    // The temporary copy is opened with the source password, so the backup and the
                    // later reopen use one password; ReadWriteCreate lets the file be created.
                    SqliteConnectionStringBuilder cilBuilder =
                        SifrovaniDatabazeSluzba.VytvoritSpojeni(docasnaCesta, zdrojoveHeslo);
                    cilBuilder.Mode = SqliteOpenMode.ReadWriteCreate;

                    using (SqliteConnection cil = new SqliteConnection(cilBuilder.ToString()))
                    {
                        zdroj.Open();
                        cil.Open();
                        SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(zdroj);
                        SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(cil);
                        // Copies the whole source database into the temporary file; the source is
                        // opened with the read-only flag and stays unchanged.
                        zdroj.BackupDatabase(cil);
                    }
                }

                string nazev;
                using (SqliteConnection cil = new SqliteConnection(
                    SifrovaniDatabazeSluzba.VytvoritSpojeni(docasnaCesta, zdrojoveHeslo).ToString()))
                {
                    cil.Open();
                    SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(cil);

                    // A source with the older schema lacks JeCvicnaAgenda; the column is added
                    // first because the UPDATE below sets it.
                    using (SqliteCommand pragma = cil.CreateCommand())
                    {
                        pragma.CommandText =
                            "SELECT COUNT(*) FROM pragma_table_info('MojeFirma') WHERE name = 'JeCvicnaAgenda'";
                        if (Convert.ToInt64(
                                pragma.ExecuteScalar(),
                                System.Globalization.CultureInfo.InvariantCulture) == 0L)
                        {
                            using SqliteCommand alter = cil.CreateCommand();
                            alter.CommandText =
                                "ALTER TABLE \"MojeFirma\" ADD COLUMN \"JeCvicnaAgenda\" INTEGER NOT NULL DEFAULT 0";
                            alter.ExecuteNonQuery();
                        }
                    }

                    string nazevZdroje = string.Empty;
                    using (SqliteCommand cmd = cil.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Nazev FROM MojeFirma ORDER BY Id LIMIT 1";
                        // An empty table or a NULL name gives an empty string here, which the
                        // fallback below handles.
                        nazevZdroje = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
                    }

                    // The name is the explicit nazevCvicneAgendy, else the source name, else
                    // Cvičná agenda, each trimmed, then the marker is added unless CVIČN is
                    // present; for example, source Alfa s.r.o. with no explicit name gives Alfa
                    // s.r.o. [CVIČNÁ].
                    nazev = !string.IsNullOrWhiteSpace(nazevCvicneAgendy)
                        ? nazevCvicneAgendy.Trim()
                        : string.IsNullOrWhiteSpace(nazevZdroje) ? "Cvičná agenda" : nazevZdroje.Trim();
                    if (!nazev.Contains("CVIČN", StringComparison.OrdinalIgnoreCase))
                        nazev += " [CVIČNÁ]";

                    using (SqliteCommand cmd = cil.CreateCommand())
                    {
                        // Every MojeFirma row is switched to the practice identity and its
                        // LicencniKlic is cleared; an empty table gets one new row with the same
                        // defaults as in VytvoritNovouAgendu.
                        cmd.CommandText = """
                            UPDATE MojeFirma
                            SET Ico = $ico,
                                Nazev = $nazev,
                                JeCvicnaAgenda = 1,
                                LicencniKlic = NULL
                            """;
                        cmd.Parameters.AddWithValue("$ico", CvicneIco);
                        cmd.Parameters.AddWithValue("$nazev", nazev);
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            using SqliteCommand insert = cil.CreateCommand();
                            insert.CommandText = """
                                INSERT INTO MojeFirma
                                    (Nazev, Ico, JeCvicnaAgenda, JePlatceDph, Ulice, Mesto, Psc,
                                     VychoziSplatnostDny, VychoziSazbaDph)
                                VALUES
                                    ($nazev, $ico, 1, 0, '', '', '', 14, 21)
                                """;
                            insert.Parameters.AddWithValue("$nazev", nazev);
                            insert.Parameters.AddWithValue("$ico", CvicneIco);
                            insert.ExecuteNonQuery();
                        }
                    }

                    // Kopie zatim pouziva heslo zdrojove agendy; na heslo cvicne agendy se
                    // prepne az poslednim krokem.
                    if (!string.Equals(zdrojoveHeslo, heslo, StringComparison.Ordinal))
                    {
                        string escapedPassword = heslo.Replace("'", "''");
                        using SqliteCommand rekey = cil.CreateCommand();
                        rekey.CommandText = $"PRAGMA rekey = '{escapedPassword}';";
                        rekey.ExecuteNonQuery();
                    }
                }

                // Pools are cleared so the next open really uses the new password instead of a
                // pooled connection opened with the old one.
                SqliteConnection.ClearAllPools();

                // Opening with the practice password proves the rekey took effect before the
                // integrity check runs.
                using (SqliteConnection posledniOverenoPripojeni = new SqliteConnection(
                    SifrovaniDatabazeSluzba.VytvoritSpojeni(docasnaCesta, heslo).ToString()))
                {
                    posledniOverenoPripojeni.Open();
                    SifrovaniDatabazeSluzba.OveritDostupnostSifrovani(posledniOverenoPripojeni);
                    NastaveniSqliteSpojeni.Nastavit(posledniOverenoPripojeni);

                    using SqliteCommand integrity = posledniOverenoPripojeni.CreateCommand();
                    // integrity_check returns the single row ok for a sound database; anything
                    // else aborts the clone before publishing, and finally removes the temporary
                    // copy.
                    integrity.CommandText = "PRAGMA integrity_check";
                    if (!string.Equals(
                            Convert.ToString(integrity.ExecuteScalar()),
                            "ok",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Naklonovaná cvičná databáze neprošla kontrolou integrity.");
                    }
                }

                // Released again so the temporary file is not held open while it is checked and
                // published.
                SqliteConnection.ClearAllPools();

                PrvniSpusteniSluzba.OveritSifrovanouDatabazi(docasnaCesta, CvicneIco);
                // Before this call nothing has been written at the target path, so every earlier
                // failure leaves cilovaCesta untouched.
                ZalohovaciSluzba.PublikovatDatabaziBezPrepsani(docasnaCesta, plnaCilovaCesta);

                ZaznamAgendy cvicna = new ZaznamAgendy
                {
                    Nazev = nazev,
                    Ico = CvicneIco,
                    CestaKDatabazi = plnaCilovaCesta,
                    JeCvicnaAgenda = true
                };

                // With registration turned off the clone is only returned, and the caller decides
                // what to do with the record.
                if (registrovatVKonfiguraci)
                {
                    NastaveniProgramu.RegistrovatNeboAktualizovatAgendu(cvicna);
                }

                return cvicna;
            }
            finally
            {
                // Runs on success and failure alike; pools are cleared first so open handles do
                // not block deleting the temporary directory.
                SqliteConnection.ClearAllPools();
                try
                {
                    if (Directory.Exists(docasnyAdresar))
                        Directory.Delete(docasnyAdresar, recursive: true);
                }
                catch
                {
                    // Dočasný adresář může krátkodobě zůstat zamčený.
                }
            }
        }

        // Jednosměrné kopírování adresáře ze zdrojové agendy do zvolené databáze
        // (typicky cvičné). Změny v cílové databázi se ukládají jediným SaveChanges
        // v rámci transakce. Zdrojová databáze se pouze čte.
        public static VysledekKopieAdresare KopirovatAdresarZAgendy(
            string zdrojovaCesta,
            string zdrojoveIco,
            UcetniDatabaze cilovaDb,
            bool doplnitPrazdnaPole = false)
        {
            // The result holds the inserted, filled and skipped counts in that order; each source
            // contact increments exactly one of them, so they add up to the source count.
            ArgumentNullException.ThrowIfNull(cilovaDb);

            string plnaCesta = Path.GetFullPath(zdrojovaCesta);
            if (!File.Exists(plnaCesta))
            {
                throw new FileNotFoundException("Zdrojová databáze nebyla nalezena.", plnaCesta);
            }

            string heslo = SifrovaniDatabazeSluzba.VytvoritHeslo(SifrovaniDatabazeSluzba.NormalizovatIco(zdrojoveIco));

            SqliteConnectionStringBuilder readOnly =
                SifrovaniDatabazeSluzba.VytvoritSpojeni(plnaCesta, heslo, readOnly: true);
            // Uses the same immutable read-only URI as NacistMetadataAgendyReadOnly, so the source
            // file is only read.
            readOnly.DataSource = new Uri(plnaCesta).AbsoluteUri + "?immutable=1";

            List<Kontakt> zdrojovyAdresar;
            DbContextOptions<UcetniDatabaze> options = new DbContextOptionsBuilder<UcetniDatabaze>()
                .UseSqlite(readOnly.ToString())
                .Options;

            // The source context lives only for this query; AsNoTracking keeps the loaded contacts
            // detached, and ordering by Id fixes the order in which they are matched and counted.
            using (UcetniDatabaze zdrojaDb = new UcetniDatabaze(options))
            {
                zdrojovyAdresar = zdrojaDb.Adresar
                    .AsNoTracking()
                    .OrderBy(k => k.Id)
                    .ToList();
            }

            // An empty source returns before any transaction is opened on the target.
            if (zdrojovyAdresar.Count == 0)
            {
                return new VysledekKopieAdresare(0, 0, 0);
            }

            // A transaction is started only when the caller has none; under an outer transaction,
            // transakce stays null and committing is left to the caller.
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? transakce =
                cilovaDb.Database.CurrentTransaction == null
                    ? cilovaDb.Database.BeginTransaction()
                    : null;

            try
            {
                // Target contacts are loaded as tracked entities, so values filled in by
                // DoplnitPrazdnaPoleKontaktu are saved by the SaveChanges below.
                List<Kontakt> cilovyAdresar = cilovaDb.Adresar.ToList();

                // ICO keys compare exactly because they are digit strings; name keys ignore case
                // as well as being lowered by NormalizovatNazevKlic.
                Dictionary<string, Kontakt> podleIco =
                    new Dictionary<string, Kontakt>(StringComparer.Ordinal);
                Dictionary<string, Kontakt> podleNazvu =
                    new Dictionary<string, Kontakt>(StringComparer.OrdinalIgnoreCase);

                foreach (Kontakt kontakt in cilovyAdresar)
                {
                    string icoKlic = NormalizovatIcoKlic(kontakt.Ico);
                    // Only the first loaded target contact per key is indexed, so when the target
                    // has duplicates that one is matched.
                    if (icoKlic.Length > 0 && !podleIco.ContainsKey(icoKlic))
                    {
                        podleIco[icoKlic] = kontakt;
                    }

                    string nazevKlic = NormalizovatNazevKlic(kontakt.Nazev);
                    if (nazevKlic.Length > 0 && !podleNazvu.ContainsKey(nazevKlic))
                    {
                        podleNazvu[nazevKlic] = kontakt;
                    }
                }

                int vlozeno = 0;
                int doplneno = 0;
                int preskoceno = 0;

                foreach (Kontakt zdroj in zdrojovyAdresar)
                {
                    string icoKlic = NormalizovatIcoKlic(zdroj.Ico);
                    string nazevKlic = NormalizovatNazevKlic(zdroj.Nazev);

                    // A source contact with neither a usable ICO nor a name containing letters or
                    // digits cannot be matched and counts as skipped.
                    if (icoKlic.Length == 0 && nazevKlic.Length == 0)
                    {
                        preskoceno++;
                        continue;
                    }

                    // ICO is tried first and the name only on a miss; for example, source ICO
                    // 00012345 named Alfa against target ICO 00099999 named ALFA misses by ICO,
                    // hits by name and counts as existing.
                    Kontakt? existujici = null;
                    if (icoKlic.Length > 0)
                    {
                        podleIco.TryGetValue(icoKlic, out existujici);
                    }

                    if (existujici == null && nazevKlic.Length > 0)
                    {
                        podleNazvu.TryGetValue(nazevKlic, out existujici);
                    }

                    if (existujici != null)
                    {
                        // A match counts as filled only when filling is on and at least one field
                        // changed; otherwise it is skipped.
                        if (doplnitPrazdnaPole && DoplnitPrazdnaPoleKontaktu(existujici, zdroj))
                        {
                            doplneno++;
                        }
                        else
                        {
                            preskoceno++;
                        }
                    }
                    else
                    {
                        // Id is not copied, so the new row gets its own key in the target.
                        Kontakt novy = new Kontakt
                        {
                            Nazev = zdroj.Nazev,
                            Skupina = zdroj.Skupina,
                            Ico = zdroj.Ico,
                            Dic = zdroj.Dic,
                            JePlatceDph = zdroj.JePlatceDph,
                            Ulice = zdroj.Ulice,
                            Mesto = zdroj.Mesto,
                            Psc = zdroj.Psc,
                            Telefon = zdroj.Telefon,
                            Email1 = zdroj.Email1,
                            Email2 = zdroj.Email2,
                            Email3 = zdroj.Email3,
                            CisloUctu = zdroj.CisloUctu,
                            KodBanky = zdroj.KodBanky
                        };

                        cilovaDb.Adresar.Add(novy);

                        // The new contact is indexed under both keys, so a later duplicate in the
                        // source matches it instead of being inserted again.
                        if (icoKlic.Length > 0)
                        {
                            podleIco[icoKlic] = novy;
                        }
                        if (nazevKlic.Length > 0)
                        {
                            podleNazvu[nazevKlic] = novy;
                        }

                        vlozeno++;
                    }
                }

                // All inserts and fills are written in this single SaveChanges; Commit runs only
                // for a transaction started here.
                cilovaDb.SaveChanges();
                transakce?.Commit();

                return new VysledekKopieAdresare(vlozeno, doplneno, preskoceno);
            }
            finally
            {
                // When the transaction was started here, disposing it without a commit rolls it
                // back, so an exception leaves the target unchanged.
                transakce?.Dispose();
            }
        }

        /// <summary>
        /// Fills blank fields of a matched target contact from the source and reports whether
        /// anything changed. Nazev is never touched, and JePlatceDph can only switch from false to
        /// true.
        /// </summary>
        private static bool DoplnitPrazdnaPoleKontaktu(Kontakt cil, Kontakt zdroj)
        {
            bool zmeneno = false;

            KopirovatDoPrazdna(zdroj.Ico, () => cil.Ico, v => cil.Ico = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Dic, () => cil.Dic, v => cil.Dic = v, ref zmeneno);

            if (!cil.JePlatceDph && zdroj.JePlatceDph)
            {
                cil.JePlatceDph = true;
                zmeneno = true;
            }

            KopirovatDoPrazdna(zdroj.Skupina, () => cil.Skupina, v => cil.Skupina = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Ulice, () => cil.Ulice, v => cil.Ulice = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Mesto, () => cil.Mesto, v => cil.Mesto = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Psc, () => cil.Psc, v => cil.Psc = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Telefon, () => cil.Telefon, v => cil.Telefon = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Email1, () => cil.Email1, v => cil.Email1 = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Email2, () => cil.Email2, v => cil.Email2 = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.Email3, () => cil.Email3, v => cil.Email3 = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.CisloUctu, () => cil.CisloUctu, v => cil.CisloUctu = v, ref zmeneno);
            KopirovatDoPrazdna(zdroj.KodBanky, () => cil.KodBanky, v => cil.KodBanky = v, ref zmeneno);

            return zmeneno;
        }

        /// <summary>
        /// Keeps only digits; 1 to 8 digits are left-padded with zeros to 8, so CZ 123-45 gives
        /// 00012345, while no digits give an empty key and 9 or more digits are returned unpadded.
        /// </summary>
        internal static string NormalizovatIcoKlic(string? ico)
        {
            string cisla = new string((ico ?? string.Empty).Where(char.IsDigit).ToArray());

            int delka = cisla.Length;
            if (delka < 1 || delka > 8)
            {
                return cisla;
            }

            return cisla.PadLeft(8, '0');
        }

        internal static string NormalizovatNazevKlic(string? nazev)
        {
            if (string.IsNullOrWhiteSpace(nazev))
            {
                return string.Empty;
            }

            // FormD splits accented letters into a base letter plus a NonSpacingMark, the marks
            // are dropped, and only letters and digits are kept, lowercased, so Účetní s.r.o.
            // becomes ucetnisro.
            string rozlozeno = nazev.Trim().Normalize(NormalizationForm.FormD);
            StringBuilder prostor = new StringBuilder(rozlozeno.Length);

            foreach (char c in rozlozeno)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    == System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                if (char.IsLetterOrDigit(c))
                {
                    prostor.Append(char.ToLowerInvariant(c));
                }
            }

            return prostor.ToString();
        }

        /// <summary>
        /// Writes the source value only when the target is null or whitespace and the source is
        /// not; for example, a blank target Telefon with source 123 is set, and a target that has a
        /// value is never overwritten. zmeneno is only ever set to true, so it accumulates across
        /// calls.
        /// </summary>
        internal static void KopirovatDoPrazdna(
            string hodnotaZdroje,
            Func<string> cist,
            Action<string> zapsat,
            ref bool zmeneno)
        {
            if (string.IsNullOrWhiteSpace(cist()) && !string.IsNullOrWhiteSpace(hodnotaZdroje))
            {
                zapsat(hodnotaZdroje);
                zmeneno = true;
            }
        }
    }
}
