/*
 * Wraps the encrypted SQLite file in an Entity Framework Core context that upgrades the file and
 * guards every write. Inicializovat runs once per active path: it builds missing tables, columns,
 * indexes and triggers, seeds defaults and resynchronizes the cash journal, and the _inicializuji
 * flag switches the write guards off while it runs. Each SaveChanges override first applies
 * company identity rules and trial or licence-module limits, then checks for edits another process
 * made since the file stamp was taken. It then bumps record versions and writes, with up to three
 * attempts that resolve concurrency conflicts, and finally refreshes the file stamp.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.Sqlite;
using System.IO;
using Účetní.Modely;
using Účetní.Sluzby;
using System.Data;
using System.Threading;
using System.Runtime.Versioning;

namespace Účetní.Databaze;

/// <summary>
/// The DbSet properties map the agendas, but existing files get their schema only from the raw SQL
/// in InicializovatSchema, because EnsureCreated leaves a file that already has tables untouched. A
/// new entity property therefore also needs a matching DoplnitSloupecPokudChybi call there.
/// </summary>
public class UcetniDatabaze : DbContext
{
    /// <summary>
    /// Guards InicializovaneCesty, which is static and so shared by every context instance and
    /// thread. Only the set lookups and updates run under this lock, not the initialization work
    /// itself.
    /// </summary>
    private static readonly object ZamekInicializace = new();
    /// <summary>
    /// Holds the full paths of active databases already initialized in this process, compared
    /// ignoring case. Inicializovat skips its work for a path found here unless forced, and
    /// ResetovatInicializaci removes entries.
    /// </summary>
    private static readonly HashSet<string> InicializovaneCesty =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True while Inicializovat runs. It turns off the identity and licence checks in OveritZapis,
    /// the external-change check, the concurrency retry loop and OznacitZmenuDatabaze, so the saves
    /// made during schema setup and seeding go through. InicializovatSchema clears it only around
    /// the journal resynchronization.
    /// </summary>
    private bool _inicializuji;
    /// <summary>
    /// Holds the transaction in which OveritZapis last admitted a write. Once the trial limit is
    /// reached, later saves inside this same transaction still get past the read-only gate, so an
    /// operation that began below the limit can finish its further steps.
    /// </summary>
    private IDbContextTransaction? _povolenaTransakce;
    /// <summary>
    /// The file timestamp (UTC) of the database as this context last saw it. It is taken at
    /// construction and refreshed after each save and after the schema upgrade. SoubezneZmenySluzba
    /// compares it with the current file to tell whether another process wrote in the meantime.
    /// </summary>
    private DateTime? _razitkoSouboruPriNacteniUtc;

    public DbSet<Kontakt> Adresar { get; set; }
    public DbSet<KategorieKontaktu> KategorieKontaktu { get; set; } = null!;
    public DbSet<MojeFirma> MojeFirma { get; set; }
    public DbSet<CiselnaRada> CiselneRady { get; set; }
    public DbSet<Predkontace> Predkontace { get; set; }
    public DbSet<VydanaFaktura> VydaneFaktury { get; set; }
    public DbSet<PolozkaVydaneFaktury> PolozkyVydaneFaktury { get; set; }
    public DbSet<VzorFaktury> VzoryFaktur { get; set; }
    public DbSet<PrijataFaktura> PrijateFaktury { get; set; }
    public DbSet<PolozkaPrijateFaktury> PolozkyPrijateFaktury { get; set; }
    public DbSet<VzorPrijateFaktury> VzoryPrijateFaktury { get; set; }
    public DbSet<BankovniDoklad> BankovniDoklady { get; set; }
    public DbSet<PokladniDoklad> PokladniDoklady { get; set; }
    public DbSet<PrijataObjednavka> PrijateObjednavky { get; set; }
    public DbSet<PolozkaPrijateObjednavky> PolozkyPrijateObjednavky { get; set; }
    public DbSet<VydanaObjednavka> VydaneObjednavky { get; set; }
    public DbSet<PolozkaVydaneObjednavky> PolozkyVydaneObjednavky { get; set; }
    public DbSet<PenezniDenikZaznam> PenezniDenikZaznamy { get; set; }
    public DbSet<DrobnyMajetek> DrobnyMajetek { get; set; }
    public DbSet<NastaveniAgendy> NastaveniAgendy { get; set; }
    public DbSet<TiskovaSablona> TiskoveSablony { get; set; } = null!;
    public DbSet<NastaveniTabulky> NastaveniTabulek { get; set; } = null!;
    public DbSet<SkladovaPolozka> SkladovePolozky { get; set; }
    public DbSet<SkladovyDoklad> SkladoveDoklady { get; set; }
    public DbSet<PolozkaSkladovehoDokladu> PolozkySkladovychDokladu { get; set; }
    public DbSet<ServisniZakazka> ServisniZakazky { get; set; }
    public DbSet<Pripominka> Pripominky { get; set; }
    public DbSet<PravidloRozpoznaniDodavatele> PravidlaRozpoznaniDodavatelu { get; set; }

    /// <summary>
    /// Exposed through Set&lt;T&gt;() rather than an auto-property, so each access asks the context
    /// for the set. The table behind it is created only by raw SQL in InicializovatSchema.
    /// </summary>
    public DbSet<TypZauctovaniBanky> TypyZauctovaniBanky => Set<TypZauctovaniBanky>();

    /// <summary>
    /// The application's form: OnConfiguring later builds the connection from the configured path,
    /// and the file stamp is read from that same path before any query runs.
    /// </summary>
    public UcetniDatabaze()
    {
        _razitkoSouboruPriNacteniUtc = SoubezneZmenySluzba.ZiskatRazitkoSouboruUtc(NastaveniProgramu.AktualniCestaKDatabazi);
    }

    /// <summary>
    /// Used with explicit options, for example a connection over ":memory:". The stamp is read from
    /// the connection's data source, or from the configured path when the source names no file.
    /// </summary>
    internal UcetniDatabaze(DbContextOptions<UcetniDatabaze> options)
        : base(options)
    {
        _razitkoSouboruPriNacteniUtc = SoubezneZmenySluzba.ZiskatRazitkoSouboruUtc(ZiskatCestuSouboruDatabaze());
    }

    /// <summary>
    /// Resolves which file's timestamp is compared. It returns the connection's DataSource when
    /// that names a file. An empty or whitespace source, ":memory:", or an exception while reading
    /// the connection all lead to the configured program path instead.
    /// </summary>
    private string ZiskatCestuSouboruDatabaze()
    {
        try
        {
            var source = Database.GetDbConnection().DataSource;
            if (!string.IsNullOrWhiteSpace(source) &&
                !string.Equals(source, ":memory:", StringComparison.OrdinalIgnoreCase))
            {
                return source;
            }
        }
        catch
        {
            // Databázový kontext nemusí být při testech nebo DesignTime pripojený k DB.
        }

        return NastaveniProgramu.AktualniCestaKDatabazi;
    }

    /// <summary>
    /// Raises VerzeZaznamu on every tracked IVerzovanaEntita before writing. Added rows get at
    /// least 1, and modified rows end strictly above their loaded value. Example: loaded as 4 and
    /// still 4 in memory, it is saved as 5; if code already set it to 7, it stays 7. Unchanged and
    /// deleted rows are left alone.
    /// </summary>
    private void PripravitVerzePredUlozenim()
    {
        foreach (var zaznam in ChangeTracker.Entries<IVerzovanaEntita>())
        {
            if (zaznam.State == EntityState.Added)
            {
                if (zaznam.Entity.VerzeZaznamu <= 0)
                {
                    zaznam.Entity.VerzeZaznamu = 1;
                }

                continue;
            }

            if (zaznam.State != EntityState.Modified)
            {
                continue;
            }

            // OriginalValues holds the version as loaded, or as last accepted. That is the
            // baseline the new version must exceed, whatever the entity currently carries.
            var puvodniVerze = zaznam.OriginalValues.GetValue<int>(nameof(IVerzovanaEntita.VerzeZaznamu));
            if (zaznam.Entity.VerzeZaznamu <= puvodniVerze)
            {
                zaznam.Entity.VerzeZaznamu = puvodniVerze + 1;
            }
        }
    }

    /// <summary>
    /// Runs before the version bump, so the resolver sees the entries with their loaded versions.
    /// It returns early during initialization, when the stamp shows no outside write, or when no
    /// versioned row is being modified or deleted; added rows are ignored. Otherwise the user
    /// decides, and a cancel aborts the whole save with OperationCanceledException before anything
    /// is written.
    /// </summary>
    private void OveritExterniZmenuPredUlozenim(string cestaSouboru)
    {
        if (_inicializuji)
        {
            return;
        }

        if (!SoubezneZmenySluzba.BylSouborZmenenExterne(cestaSouboru, _razitkoSouboruPriNacteniUtc))
        {
            return;
        }

        var relevantniZaznamy = ChangeTracker.Entries()
            .Where(e => (e.State == EntityState.Modified || e.State == EntityState.Deleted) &&
                        e.Entity is IVerzovanaEntita)
            .ToList();

        if (relevantniZaznamy.Count == 0)
        {
            return;
        }

        // Any answer other than ZrusenoUzivatelem lets the save go on.
        var rozhodnuti = SoubezneZmenySluzba.VyresitSoubezneZmeny(relevantniZaznamy);
        if (rozhodnuti == VysledekReseniSoubeznychZmen.ZrusenoUzivatelem)
        {
            throw new OperationCanceledException("Uložení bylo zrušeno uživatelem při řešení souběžných změn.");
        }
    }

    /// <summary>
    /// The synchronous save path; the parameterless SaveChanges, including every seeding call in
    /// InicializovatSchema, ends up here. SaveChangesAsync repeats the same sequence, so the two
    /// must be changed together. A save with nothing pending goes straight to the base call and
    /// skips every check and stamp update.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        if (!ChangeTracker.HasChanges())
        {
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        // Keeps one connection open across the path lookup, the licence queries in OveritZapis and
        // the write itself. The finally block closes it even when a check throws.
        Database.OpenConnection();
        try
        {
            var cestaSouboru = ZiskatCestuSouboruDatabaze();
            // Order matters. The identity and licence rules come first and may throw before the
            // user is asked anything. The external-change prompt comes next, and the version
            // increments are made just before writing.
            OveritZapis();
            OveritExterniZmenuPredUlozenim(cestaSouboru);
            PripravitVerzePredUlozenim();
            int result;
            var pokus = 0;
            // Retry loop. The when-filter lets a conflict be handled only while pokus is 0 or 1,
            // so there are at most three attempts. Example: the first write conflicts, the user
            // resolves it and pokus becomes 1; the second conflicts and pokus becomes 2; a third
            // conflict is not caught and reaches the caller. During initialization the first
            // conflict propagates at once.
            while (true)
            {
                try
                {
                    result = base.SaveChanges(acceptAllChangesOnSuccess);
                    break;
                }
                catch (DbUpdateConcurrencyException ex) when (!_inicializuji && pokus < 2)
                {
                    // The entries EF reports as conflicting go to the same resolver used for
                    // external changes. Cancelling turns into OperationCanceledException, which
                    // carries the original exception as its inner exception.
                    if (SoubezneZmenySluzba.VyresitSoubezneZmeny(ex.Entries) == VysledekReseniSoubeznychZmen.ZrusenoUzivatelem)
                    {
                        throw new OperationCanceledException("Uložení bylo zrušeno uživatelem při řešení souběžných změn.", ex);
                    }
                }

                pokus++;
            }

            // Saves made by initialization itself skip OznacitZmenuDatabaze, so opening or
            // upgrading a file does not mark the database as changed.
            if (!_inicializuji)
            {
                NastaveniProgramu.OznacitZmenuDatabaze();
            }

            // Records the stamp written by this very save and reloads it into the field, so the
            // next save of this context does not take its own write for an outside change.
            SoubezneZmenySluzba.ZaznamenatRazitkoSouboru(cestaSouboru);
            _razitkoSouboruPriNacteniUtc = SoubezneZmenySluzba.ZiskatRazitkoSouboruUtc(cestaSouboru);

            return result;
        }
        finally
        {
            Database.CloseConnection();
        }
    }

    /// <summary>
    /// The asynchronous twin of SaveChanges, with the same checks, order and retry limit. Only the
    /// connection handling and the base call are awaited. The licence queries, the conflict prompt
    /// and the version bump still run synchronously.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        if (!ChangeTracker.HasChanges())
        {
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        await Database.OpenConnectionAsync(cancellationToken);
        try
        {
            var cestaSouboru = ZiskatCestuSouboruDatabaze();
            OveritZapis();
            OveritExterniZmenuPredUlozenim(cestaSouboru);
            PripravitVerzePredUlozenim();

            int result;
            var pokus = 0;
            while (true)
            {
                try
                {
                    result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
                    break;
                }
                catch (DbUpdateConcurrencyException ex) when (!_inicializuji && pokus < 2)
                {
                    if (SoubezneZmenySluzba.VyresitSoubezneZmeny(ex.Entries) == VysledekReseniSoubeznychZmen.ZrusenoUzivatelem)
                    {
                        throw new OperationCanceledException("Uložení bylo zrušeno uživatelem při řešení souběžných změn.", ex);
                    }
                }

                pokus++;
            }

            if (!_inicializuji)
            {
                NastaveniProgramu.OznacitZmenuDatabaze();
            }

            SoubezneZmenySluzba.ZaznamenatRazitkoSouboru(cestaSouboru);
            _razitkoSouboruPriNacteniUtc = SoubezneZmenySluzba.ZiskatRazitkoSouboruUtc(cestaSouboru);

            return result;
        }
        finally
        {
            await Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Enforces company identity rules and trial or licence-module limits on pending changes,
    /// throwing before anything is written; it returns at once during initialization or with
    /// nothing pending. In order, it turns VAT-payer flags off, protects the encrypted agenda's IČO
    /// and the practice agenda, and exempts saves that touch only table layouts. It then reads the
    /// stored licence and either admits the batch through licensed modules or applies the trial
    /// counts.
    /// </summary>
    private void OveritZapis()
    {
        if (_inicializuji || !ChangeTracker.HasChanges())
        {
            return;
        }

        // A snapshot of the added, modified and deleted entries. Every later rule tests this one
        // list, which is taken before the loop below edits entity properties.
        var zmeny = ChangeTracker.Entries()
            .Where(e => e.State == EntityState.Deleted || e.State == EntityState.Modified ||
                        e.State == EntityState.Added)
            .ToList();

        // Every added or modified NastaveniAgendy or MojeFirma is saved with JePlatceDph set to
        // false, whatever the caller set. The entry keeps its Added or Modified state, so the
        // cleared flag is written along with the rest.
        foreach (var entry in ChangeTracker.Entries())
        {
            if ((entry.State == EntityState.Modified || entry.State == EntityState.Added) &&
                entry.Entity is NastaveniAgendy nastaveniAgendy &&
                nastaveniAgendy.JePlatceDph)
            {
                nastaveniAgendy.JePlatceDph = false;
                continue;
            }

            if ((entry.State == EntityState.Modified || entry.State == EntityState.Added) &&
                entry.Entity is MojeFirma mojeFirma &&
                mojeFirma.JePlatceDph)
            {
                mojeFirma.JePlatceDph = false;
            }
        }

        // IČO šifrované agendy nelze změnit ani odstranit.
        if (SifrovaniDatabazeSluzba.AktivniIco != null &&
            zmeny.Any(e => e.Entity is MojeFirma firma &&
                (e.State == EntityState.Deleted ||
                 !SifrovaniDatabazeSluzba.OdpovidaAktivnimuIcu(firma.Ico))))
        {
            throw new InvalidOperationException(
                "IČO šifrované agendy nelze změnit ani odstranit. " +
                "Pro jiný subjekt založte novou agendu.");
        }

        // A stored practice agenda, one whose original JeCvicnaAgenda is true, must keep that flag
        // and the IČO 11111111. The new IČO is trimmed and left-padded with zeros to eight
        // characters before comparing. So "11111111 " passes, while "1111111" becomes "01111111"
        // and is rejected, as is clearing the flag.
        if (zmeny.Any(e => e.Entity is MojeFirma zmenenaFirma &&
                e.State == EntityState.Modified &&
                e.OriginalValues.GetValue<bool>(nameof(Modely.MojeFirma.JeCvicnaAgenda)) &&
                (!zmenenaFirma.JeCvicnaAgenda ||
                    !string.Equals(
                        (zmenenaFirma.Ico ?? string.Empty).Trim().PadLeft(8, '0'),
                        "11111111",
                        StringComparison.Ordinal))))
        {
            throw new InvalidOperationException(
                "IČO cvičné agendy (11111111) ani její příznak cvičné agendy nelze měnit.");
        }

        // Saves that touch only NastaveniTabulky rows skip every licence and trial check. The list
        // cannot be empty here, because an empty batch already returned above.
        if (zmeny.All(e => e.Entity is NastaveniTabulky))
        {
            return;
        }

        // Counts existing records for the trial limits. It is built on this context, so its
        // queries run over the connection that SaveChanges keeps open.
        var spravaLicence = new SpravaLicenceSluzba(this);
        // Reads the stored company with the lowest Id without tracking, so the licence is judged
        // from what is already in the file, not from an unsaved edit in this batch. When there is
        // no company row, the agenda counts as unlicensed with no modules.
        var firmaProLicenci = MojeFirma.AsNoTracking()
            .OrderBy(f => f.Id)
            .Select(f => new { f.Id, f.Ico, f.LicencniKlic })
            .FirstOrDefault();
        // OveritKlic returns (valid, modules). A null key is checked as an empty string rather
        // than being skipped.
        var (jeAgendaLicencovana, modulyLicence) = firmaProLicenci == null
            ? (false, ModulyLicence.Zadne)
            : LicencniAlgoritmus.OveritKlic(firmaProLicenci.Ico, firmaProLicenci.LicencniKlic ?? string.Empty);
        // The Any/All pairs tell apart batches that touch a module from batches that touch nothing
        // else. A batch made only of stock entities, or only of service orders, can be admitted by
        // the matching module alone.
        var jsouZmenySkladu = zmeny.Any(e =>
            e.Entity is SkladovaPolozka or SkladovyDoklad or PolozkaSkladovehoDokladu);
        var jenZmenySkladu = zmeny.All(e =>
            e.Entity is SkladovaPolozka or SkladovyDoklad or PolozkaSkladovehoDokladu);
        var jsouZmenyServisu = zmeny.Any(e => e.Entity is ServisniZakazka);
        var jenZmenyServisu = zmeny.All(e => e.Entity is ServisniZakazka);
        var modulSkladuDostupny = jeAgendaLicencovana &&
            (modulyLicence & ModulyLicence.Sklad) != 0;
        var modulServisuDostupny = jeAgendaLicencovana &&
            (modulyLicence & ModulyLicence.Servis) != 0;

        // A valid licence that lacks the Stock or Service module blocks any change to those
        // entities at once. Such a licensed agenda gets no trial allowance for the missing module.
        if (jsouZmenySkladu && jeAgendaLicencovana && !modulSkladuDostupny)
        {
            throw new ZapisZakazanLicenciException(
                "Licence neobsahuje modul Sklad. Aktivujte modul Sklad v okně O programu.",
                false, true, false);
        }

        if (jsouZmenyServisu && jeAgendaLicencovana && !modulServisuDostupny)
        {
            throw new ZapisZakazanLicenciException(
                "Licence neobsahuje modul Servis. Aktivujte modul Servis v okně O programu.",
                false, false, true);
        }

        // A licence that includes the Agenda module admits every remaining batch, including the
        // stock and service changes whose modules were confirmed above.
        if (jeAgendaLicencovana && (modulyLicence & ModulyLicence.Agenda) != 0)
        {
            return;
        }

        // Without Agenda, a licence with Stock still admits a batch made only of stock entities.
        // The next check does the same for service-only batches under the Service module.
        if (jeAgendaLicencovana && jenZmenySkladu && modulSkladuDostupny)
        {
            return;
        }

        if (jeAgendaLicencovana && jenZmenyServisu && modulServisuDostupny)
        {
            return;
        }

        // Service trial cap: the stored orders plus those added now may not exceed 10. Example: 9
        // stored plus 2 added makes 11 and is rejected, while 9 plus 1 passes. Deletions in the
        // batch do not lower the count. This check also reaches licensed agendas whose batch mixes
        // service orders with other entities.
        if (jsouZmenyServisu)
        {
            var pocetZakazek = spravaLicence.PocetServisnichZakazek();
            var pridane = zmeny.Count(e => e.State == EntityState.Added && e.Entity is ServisniZakazka);
            if (pocetZakazek + pridane > 10)
            {
                throw new ZapisZakazanLicenciException(
                    "Zkušební modul Servis umožňuje nejvýše 10 servisních zakázek. Aktivujte modul Servis v okně O programu.",
                    true, false, true);
            }
        }

        // Uložení licenčního klíče (nebo první prázdné firmy s platným klíčem) je povoleno vždy.
        var jeUlozeniLicence = false;
        // The licence-storing exception. The batch must be exactly one MojeFirma whose own key
        // verifies against its own IČO. Because the tracked entity is checked, a key entered in
        // this same save counts even though the stored row read above may still lack it.
        if (zmeny.Count == 1 &&
            zmeny[0].Entity is MojeFirma ukladanaFirma &&
            LicencniAlgoritmus.OveritKlic(ukladanaFirma.Ico, ukladanaFirma.LicencniKlic ?? string.Empty).Item1)
        {
            var zaznam = zmeny[0];
            // An update of the stored first company qualifies only when LicencniKlic and Ico are
            // the only modified properties. Changing the name in the same save, for example, falls
            // through to the normal limits.
            if (zaznam.State == EntityState.Modified &&
                firmaProLicenci != null &&
                ukladanaFirma.Id == firmaProLicenci.Id &&
                zaznam.Properties.Where(p => p.IsModified).All(p =>
                    p.Metadata.Name == nameof(Modely.MojeFirma.LicencniKlic) ||
                    p.Metadata.Name == nameof(Modely.MojeFirma.Ico)))
            {
                jeUlozeniLicence = true;
            }
            else
            {
                // Otherwise an insert qualifies only when no company exists yet and every field
                // still holds its blank default. That means empty name and address, null contacts,
                // bank data and images, VAT payer off, 14 due days and a VAT rate of 21. Any
                // filled field makes it an ordinary write.
                jeUlozeniLicence = zaznam.State == EntityState.Added &&
                    firmaProLicenci == null &&
                    ukladanaFirma.Nazev == string.Empty &&
                    ukladanaFirma.Ulice == string.Empty &&
                    ukladanaFirma.Mesto == string.Empty &&
                    ukladanaFirma.Psc == string.Empty &&
                    ukladanaFirma.Dic == null &&
                    !ukladanaFirma.JePlatceDph &&
                    ukladanaFirma.Telefon == null &&
                    ukladanaFirma.Email == null &&
                    ukladanaFirma.Web == null &&
                    ukladanaFirma.CisloUctu == null &&
                    ukladanaFirma.KodBanky == null &&
                    ukladanaFirma.Iban == null &&
                    ukladanaFirma.Swift == null &&
                    ukladanaFirma.ZapisVRejstriku == null &&
                    ukladanaFirma.LogoObrazek == null &&
                    ukladanaFirma.RazitkoObrazek == null &&
                    ukladanaFirma.VychoziSplatnostDny == 14 &&
                    ukladanaFirma.VychoziSazbaDph == 21;
            }
        }

        if (jeUlozeniLicence)
        {
            return;
        }

        // A valid licence without Agenda that gets this far has no exemption left, so the write is
        // refused instead of falling back to trial counting.
        if (jeAgendaLicencovana)
        {
            throw new ZapisZakazanLicenciException(
                "Licence neobsahuje modul Agenda. Aktivujte odpovídající licenci v okně O programu.",
                false, false, false);
        }

        // Unlicensed stock trial: stock cards and stock documents are capped separately at 10
        // each, counting stored rows plus rows added now. Example: with 10 cards and 8 documents
        // stored, a batch adding one document passes (10 and 9), but adding an eleventh card
        // fails. Document item rows are not counted.
        if (jsouZmenySkladu)
        {
            var (pocetKaret, pocetDokladu) = spravaLicence.PocetSkladovychZaznamu();
            var pridaneKarty = zmeny.Count(e => e.State == EntityState.Added
                && e.Entity is SkladovaPolozka);
            var pridaneDoklady = zmeny.Count(e => e.State == EntityState.Added
                && e.Entity is SkladovyDoklad);
            if (pocetKaret + pridaneKarty > 10 ||
                pocetDokladu + pridaneDoklady > 10)
            {
                throw new ZapisZakazanLicenciException(
                    "Zkušební modul Sklad umožňuje nejvýše 10 skladových karet a 10 skladových dokladů. Aktivujte modul Sklad v okně O programu.",
                    true, true, false);
            }
        }

        // Stored counts of issued invoices, journal entries and small assets. The general trial
        // limits for these are 30, 40 and 40.
        var (faktury, zaznamyDeniku, majetek) = spravaLicence.PocetZkusebnichZaznamu();
        // Compared by reference with _povolenaTransakce to tell whether an earlier save in this
        // very transaction was already admitted.
        var aktualniTransakce = Database.CurrentTransaction;
        var jdeOPovolenouTransakci = aktualniTransakce != null &&
                                     ReferenceEquals(aktualniTransakce, _povolenaTransakce);

        // Po dosažení zkušebního limitu lze dokončit jen transakci, ve které
        // byl zápis již jednou povolen.
        if (!jenZmenyServisu && (faktury >= 30 || zaznamyDeniku >= 40 || majetek >= 40))
        {
            // At or above any limit, for example exactly 30 invoices, writes are refused unless
            // they continue an admitted transaction. A service-only batch skips this gate because
            // it was capped separately above. A continued transaction still faces the
            // projected-total check further down.
            if (!jdeOPovolenouTransakci)
            {
                throw new ZapisZakazanLicenciException(
                    "Zkušební limit byl dosažen. Program je pouze pro čtení; pro zápis aktivujte licenci s modulem Agenda v okně O programu.",
                    true, jenZmenySkladu, false);
            }
        }

        // Faktury převáděné ze vzoru na běžné doklady se počítají jako nové.
        var zmeneneFaktury = zmeny
            .Where(e => e.State == EntityState.Modified &&
                        e.Entity is VydanaFaktura faktura && !faktura.JeVzor &&
                        e.Property(nameof(VydanaFaktura.JeVzor)).IsModified)
            .Select(e => ((VydanaFaktura)e.Entity).Id)
            .ToArray();
        // New invoices are the non-template invoices added now plus stored rows whose JeVzor was
        // just switched off. A converted row counts only if the file still holds it with JeVzor
        // true, which the untracked query below checks by Id. Templates themselves never count.
        var noveFaktury = zmeny
            .Count(e => e.State == EntityState.Added && e.Entity is VydanaFaktura faktura && !faktura.JeVzor);

        if (zmeneneFaktury.Length > 0)
        {
            noveFaktury += VydaneFaktury.AsNoTracking()
                .Count(f => f.JeVzor && zmeneneFaktury.Contains(f.Id));
        }

        var noveZaznamyDeniku = zmeny
            .Count(e => e.State == EntityState.Added && e.Entity is PenezniDenikZaznam);
        var novyMajetek = zmeny
            .Count(e => e.State == EntityState.Added && e.Entity is DrobnyMajetek);

        // The projected totals must stay within the limits. Example: 28 stored invoices with 2
        // added and 1 converted from a template makes 31, above 30, and is refused; 29 stored plus
        // 1 added makes 30 and passes. Journal entries and assets are checked against 40 the same
        // way.
        if (faktury + noveFaktury > 30 ||
            zaznamyDeniku + noveZaznamyDeniku > 40 ||
            majetek + novyMajetek > 40)
        {
            throw new ZapisZakazanLicenciException(
                "Zápis by překročil zkušební limit. Aktivujte licenci s modulem Agenda v okně O programu.",
                true, false, false);
        }

        // Remembers the transaction that passed, so later saves within it get past the read-only
        // gate above. A save outside any transaction records nothing.
        if (aktualniTransakce != null)
        {
            _povolenaTransakce = aktualniTransakce;
        }
    }

    /// <summary>
    /// Adds to the conventional model what the raw SQL also creates: unique codes for stock cards
    /// and service orders, cascading deletion of a stock document's items, and a restriction that
    /// stops deleting a stock card that items still reference.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SkladovaPolozka>().HasIndex(p => p.Kod).IsUnique();
        modelBuilder.Entity<ServisniZakazka>().HasIndex(z => z.CisloZakazky).IsUnique();
        modelBuilder.Entity<SkladovyDoklad>().HasMany(d => d.Polozky)
            .WithOne(p => p.SkladovyDoklad).HasForeignKey(p => p.SkladovyDokladId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<PolozkaSkladovehoDokladu>().HasOne(p => p.SkladovaPolozka)
            .WithMany().HasForeignKey(p => p.SkladovaPolozkaId)
            .OnDelete(DeleteBehavior.Restrict);
    }

    /// <summary>
    /// Builds the connection when none was supplied. Only paths with the .dbs extension, in any
    /// letter case, are accepted, and the encryption service builds the connection for that path.
    /// The SQLite interceptor is added in both cases, including contexts built with explicit
    /// options.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
        {
            var path = NastaveniProgramu.AktualniCestaKDatabazi;
            if (!string.Equals(System.IO.Path.GetExtension(path), ".dbs", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Podporována je pouze šifrovaná databáze .dbs.");
            }

            var connection = SifrovaniDatabazeSluzba.VytvoritAktivniSpojeni(path);
            optionsBuilder.UseSqlite(connection.ToString());
        }

        optionsBuilder.AddInterceptors(NastaveniSqliteSpojeni.Instance);
    }

    /// <summary>
    /// Zapomene, že cesta už byla inicializována. Obnova a import zálohy používají
    /// zachování cesty, ale nově otevřený soubor stále musí prejít kompletní
    /// schema/compat inicializací a načtením mezipamětí.
    /// </summary>
    public static void ResetovatInicializaci(string? cesta = null)
    {
        lock (ZamekInicializace)
        {
            // An empty or whitespace path forgets every entry. A given path is normalized with
            // GetFullPath, the same form Inicializovat stores, so relative and absolute spellings
            // of one file match; a path that is not in the set changes nothing.
            if (string.IsNullOrWhiteSpace(cesta))
            {
                InicializovaneCesty.Clear();
                return;
            }

            InicializovaneCesty.Remove(System.IO.Path.GetFullPath(cesta));
        }
    }

    /// <summary>
    /// Vytvoří schéma a vyplní výchozí hodnoty pro dosud novější databáze.
    /// Nově přidané sloupce se doplní bezpečným příkazem ALTER TABLE, aby
    /// stávající soubory .dbs zůstaly použitelné bez ručního zásahu.
    /// Aktivní databáze se bez vynucení inicializuje jen jednou.
    /// </summary>
    public void Inicializovat(bool vynutit = false)
    {
        // Works like ZiskatCestuSouboruDatabaze but normalizes to a full path and has no fallback.
        // A connection without a file source leaves cesta null.
        string? cesta = null;
        try
        {
            var source = Database.GetDbConnection().DataSource;
            if (!string.IsNullOrWhiteSpace(source) && source != ":memory:")
            {
                cesta = System.IO.Path.GetFullPath(source);
            }
        }
        catch
        {
            // Testovací i mock spojení nemusí expose DataSource, což je v pořádku.
        }

        // Only the path that OchranaDatabaze reports as active uses the once-only cache and the
        // layout and template loading. Any other file is initialized in full on every call and is
        // never recorded.
        var aktivniCesta = OchranaDatabaze.AktivniCesta;
        var jeAktivniCesta = !string.IsNullOrWhiteSpace(cesta) &&
                             !string.IsNullOrWhiteSpace(aktivniCesta) &&
                             string.Equals(cesta, System.IO.Path.GetFullPath(aktivniCesta), StringComparison.OrdinalIgnoreCase);

        // The path is added only after schema setup and the cache loads succeed. An initialization
        // that throws leaves the path unrecorded, so the next call runs the whole sequence again.
        if (!vynutit && jeAktivniCesta)
        {
            lock (ZamekInicializace)
            {
                if (InicializovaneCesty.Contains(cesta!)) return;
            }
        }

        // Cleared in the outer finally, so a failed initialization does not leave later saves
        // running without their guards.
        _inicializuji = true;
        // A connection the caller already opened is reused and left open; only a connection opened
        // here is closed again.
        var spojeniBiloOtevreno = Database.GetDbConnection().State == ConnectionState.Open;
        try
        {
            if (!spojeniBiloOtevreno)
            {
                Database.OpenConnection();
            }

            try
            {
                InicializovatSchema();

                if (jeAktivniCesta)
                {
                    UlozisteRozlozeniXml.MigrovatZDatabazePokudPrazdne(this, null);
                    MezipametSablonSluzba.NacistVse(this, null);
                    lock (ZamekInicializace)
                    {
                        InicializovaneCesty.Add(cesta!);
                    }
                }
            }
            finally
            {
                if (!spojeniBiloOtevreno)
                {
                    Database.CloseConnection();
                }
            }
        }
        finally
        {
            _inicializuji = false;
        }
    }

    /// <summary>
    /// Performs the schema upgrade. EnsureCreated builds the whole model on a brand-new file but
    /// does nothing to a file that already has tables. That is why every table, column, index and
    /// trigger below is created or added conditionally, so the sequence can run repeatedly on a
    /// file of any older shape.
    /// </summary>
    private void InicializovatSchema()
    {
        Database.EnsureCreated();

        // Each scalar query names its column Value, the name EF Core expects for SqlQueryRaw<int>.
        // Five counts check that six core tables exist and that the listed columns exist in four
        // tables; every count must match for the schema to count as complete.
        var requiredSchemaPresent =
            Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name IN ('MojeFirma', 'VydaneFaktury', 'PenezniDenikZaznamy', 'Pripominky', 'PravidlaRozpoznaniDodavatelu', 'KategorieKontaktu')")
                .Single() == 6 &&
            Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM pragma_table_info('MojeFirma') WHERE name IN ('LicencniKlic', 'JeCvicnaAgenda')")
                .Single() == 2 &&
            Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM pragma_table_info('VydaneFaktury') WHERE name IN ('JeVzor', 'PocetUpominek', 'DatumPosledniUpominky', 'VerzeZaznamu')")
                .Single() == 4 &&
            Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM pragma_table_info('BankovniDoklady') WHERE name IN ('JeOverenyImportem', 'VerzeZaznamu', 'ZdrojovyDokladPreplatkuId')")
                .Single() == 3 &&
            Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM pragma_table_info('PokladniDoklady') WHERE name IN ('VydanaFakturaId', 'ZdrojovyDokladPreplatkuId', 'VerzeZaznamu')")
                .Single() == 3;
        // A complete schema together with a read-only licence state ends initialization here,
        // skipping every ALTER, seed and the journal resynchronization. An incomplete schema is
        // upgraded even in the read-only state.
        if (requiredSchemaPresent && new SpravaLicenceSluzba(this).JePouzeProCteni())
        {
            return;
        }

        // The version columns default to 1, so existing rows start at the same version that
        // PripravitVerzePredUlozenim gives new rows.
        DoplnitSloupecPokudChybi("VydaneFaktury", nameof(VydanaFaktura.VerzeZaznamu), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("PrijateFaktury", nameof(PrijataFaktura.VerzeZaznamu), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.VerzeZaznamu), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("PokladniDoklady", nameof(PokladniDoklad.VerzeZaznamu), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("PenezniDenikZaznamy", nameof(PenezniDenikZaznam.VerzeZaznamu), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("Adresar", nameof(Kontakt.VerzeZaznamu), "INTEGER NOT NULL DEFAULT 1");
        // The stamp is recorded after these ALTERs, so the context's own schema change is not
        // later taken for another user's edit.
        SoubezneZmenySluzba.ZaznamenatRazitkoSouboru(ZiskatCestuSouboruDatabaze());
        _razitkoSouboruPriNacteniUtc = SoubezneZmenySluzba.ZiskatRazitkoSouboruUtc(ZiskatCestuSouboruDatabaze());

        // The NastaveniSqliteSpojeni settings are applied on a freshly opened connection, but only
        // when no transaction is active.
        if (Database.CurrentTransaction == null)
        {
            Database.OpenConnection();
            try
            {
                NastaveniSqliteSpojeni.Nastavit(Database.GetDbConnection());
            }
            finally
            {
                Database.CloseConnection();
            }
        }

        // Creates the last-access table if it is absent. This context has no DbSet for it.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PosledniPristupDatabaze"" (
    ""Id"" INTEGER NOT NULL PRIMARY KEY,
    ""NazevPocitace"" TEXT NOT NULL,
    ""UzivatelWindows"" TEXT NOT NULL,
    ""CasPosledniPraceUtc"" TEXT NOT NULL,
    ""CasPosledniPraceLokalni"" TEXT NOT NULL
);");
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""TiskoveSablony"" (
    ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ""Nazev"" TEXT NOT NULL, ""TypDokladu"" TEXT NOT NULL, ""JeVychozi"" INTEGER NOT NULL,
    ""StylRozvrzeni"" TEXT NOT NULL, ""HlavniBarvaHex"" TEXT NOT NULL, ""VelikostPisma"" INTEGER NOT NULL,
    ""ZobrazitLogo"" INTEGER NOT NULL, ""PoziceLoga"" TEXT NOT NULL, ""VelikostLoga"" INTEGER NOT NULL,
    ""ZobrazitRazitko"" INTEGER NOT NULL, ""ZobrazitQrPlatbu"" INTEGER NOT NULL,
    ""ZobrazitBankovniUdaje"" INTEGER NOT NULL, ""ZobrazitPoznamku"" INTEGER NOT NULL,
    ""NadpisDokladu"" TEXT NOT NULL, ""UvodniText"" TEXT NULL, ""TextPaticky"" TEXT NULL
);");
        // Print-template columns that may be missing from existing files. Each default fills the
        // existing template rows when the column is added, and each call does nothing once the
        // column exists.
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.RozvrzeniHlavicky), "TEXT NOT NULL DEFAULT 'KlasickeVedleSebe'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitKontaktyDodavatele), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.OddelitDodavateleAOdberateleRameckem), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.StylPopiskuHodnot), "TEXT NOT NULL DEFAULT 'HodnotyTucne'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PismoRodina), "TEXT NOT NULL DEFAULT 'Arial'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZvyraznitCelkovouCastku), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZebraRadkyTabulky), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.StylOhraniceniTabulky), "TEXT NOT NULL DEFAULT 'PouzeVodorovne'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.VelikostPismaPaticky), "INTEGER NOT NULL DEFAULT 9");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PatickaTucne), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.BarvaTextuPaticky), "TEXT NOT NULL DEFAULT '#374151'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.OddelovaciCaraNadPatickou), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PoziceQrKodu), "TEXT NOT NULL DEFAULT 'PodTabulkouVlevo'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.VelikostQrKodu), "INTEGER NOT NULL DEFAULT 110");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.BarvaCelkemKUhrade), "TEXT NULL");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitKonecnehoPrijemce), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitRekapitulaciPlateb), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitPotvrzeniPrevzeti), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.TextDodaciListADolozky), "TEXT DEFAULT 'Tento doklad slouží zároveň jako dodací list a kupní smlouva. Odběratel potvrzuje převzetí zboží / služeb v bezvadném stavu.'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitPatickuVytiskl), "INTEGER NOT NULL DEFAULT 1");
        // The helper returns true only on the call that actually adds the column. So existing
        // templates in that layout style get ZobrazitDolozku set once, during the upgrade, and
        // later user choices are never overwritten by it.
        if (DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitDolozku), "INTEGER NOT NULL DEFAULT 0"))
        {
            Database.ExecuteSqlRaw("UPDATE \"TiskoveSablony\" SET \"ZobrazitDolozku\" = 1 WHERE \"StylRozvrzeni\" = 'KlasickyMoneyS3'");
        }
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.RozsireneUdajeFaktury), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.StylHlavickyTabulky), "TEXT NOT NULL DEFAULT 'Vychozi'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunLogaX), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunLogaY), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.RazitkoPozice), "TEXT NOT NULL DEFAULT 'PuvodniPozice'");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunRazitkaX), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunRazitkaY), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunQrX), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunQrY), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunAdresyFirmyX), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunAdresyFirmyY), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunAdresyProtistranyX), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.PosunAdresyProtistranyY), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.MezeraPredTabulkou), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitMnozstvi), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitJednotkovouCenu), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitDPH), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("TiskoveSablony", nameof(TiskovaSablona.ZobrazitBezDPH), "INTEGER NOT NULL DEFAULT 1");

        // Kategorie kontaktů (slovník).
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""KategorieKontaktu"" (""Id"" INTEGER NOT NULL CONSTRAINT ""PK_KategorieKontaktu"" PRIMARY KEY AUTOINCREMENT, ""Nazev"" TEXT NOT NULL);");
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_KategorieKontaktu_Nazev"" ON ""KategorieKontaktu"" (""Nazev"");");
        // Uložený vzhled libovolné tabulky.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""NastaveniTabulek"" (""Id"" INTEGER NOT NULL CONSTRAINT ""PK_NastaveniTabulek"" PRIMARY KEY AUTOINCREMENT, ""NazevTabulky"" TEXT NOT NULL, ""KonfiguraceJson"" TEXT NOT NULL);");
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_NastaveniTabulek_NazevTabulky"" ON ""NastaveniTabulek"" (""NazevTabulky"");");

        // Pravidla rozpoznání dodavatele (učení z importů)
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PravidlaRozpoznaniDodavatelu"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PravidlaRozpoznaniDodavatelu"" PRIMARY KEY AUTOINCREMENT,
    ""KontaktId"" INTEGER NULL,
    ""DodavatelIco"" TEXT NOT NULL DEFAULT '',
    ""DodavatelNazev"" TEXT NOT NULL DEFAULT '',
    ""PredkontaceId"" INTEGER NULL,
    ""KlicovaSlovaDodavatele"" TEXT NULL,
    ""VzorCislaDokladu"" TEXT NULL,
    ""VzorVariabilnihoSymbolu"" TEXT NULL,
    ""VzorDataVystaveni"" TEXT NULL,
    ""VzorDataSplatnosti"" TEXT NULL,
    ""VzorCastkyBezDph"" TEXT NULL,
    ""VzorCastkyCelkem"" TEXT NULL,
    ""ObvyklaSplatnostDny"" INTEGER NULL,
    ""ObvyklaFormaUhrady"" TEXT NULL,
    ""ObvyklyPopis"" TEXT NULL,
    ""PosledniAktualizace"" TEXT NOT NULL
);");
        // The reminder and practice-agenda columns, all among those the completeness check above
        // looks for.
        DoplnitSloupecPokudChybi("VydaneFaktury", "PocetUpominek", "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("VydaneFaktury", "DatumPosledniUpominky", "TEXT NULL");
        DoplnitSloupecPokudChybi("VydaneFaktury", nameof(VydanaFaktura.RegistracniCisloVozidla), "TEXT NULL");
        DoplnitSloupecPokudChybi("VydaneFaktury", nameof(VydanaFaktura.DatumNoveKontroly), "TEXT NULL");
        DoplnitSloupecPokudChybi("MojeFirma", "JeCvicnaAgenda", "INTEGER NOT NULL DEFAULT 0");

        // Připomínky
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""Pripominky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_Pripominky"" PRIMARY KEY AUTOINCREMENT,
    ""Nazev"" TEXT NOT NULL,
    ""Popis"" TEXT NULL,
    ""TypAkce"" TEXT NOT NULL DEFAULT 'Textova',
    ""VzorId"" INTEGER NULL,
    ""Opakovani"" TEXT NOT NULL DEFAULT 'Mesicne',
    ""DatumDalsihoPripomenuti"" TEXT NOT NULL,
    ""OdlozenoDo"" TEXT NULL,
    ""OdlozenoNaPristiSpusteni"" INTEGER NOT NULL DEFAULT 0,
    ""Aktivni"" INTEGER NOT NULL DEFAULT 1,
    ""PosledniSplneni"" TEXT NULL
);");

        // Seeds only into an empty template table. These SaveChanges calls go through the override
        // with _inicializuji set, so no licence or trial checks apply.
        if (!TiskoveSablony.Any())
        {
            TiskoveSablony.AddRange(
                new TiskovaSablona { Nazev = "Moderní faktura", TypDokladu = "Faktura",
                    NadpisDokladu = "FAKTURA – DAŇOVÝ DOKLAD", JeVychozi = true },
                new TiskovaSablona { Nazev = "Zálohová faktura", TypDokladu = "ZalohovaFaktura",
                    NadpisDokladu = "ZÁLOHOVÁ FAKTURA", JeVychozi = true },
                new TiskovaSablona { Nazev = "Dobropis", TypDokladu = "Dobropis",
                    NadpisDokladu = "DOBROPIS", JeVychozi = true },
                new TiskovaSablona { Nazev = "Objednávka dodavateli", TypDokladu = nameof(VydanaObjednavka),
                    NadpisDokladu = "OBJEDNÁVKA", JeVychozi = true },
                new TiskovaSablona { Nazev = "Dodací list", TypDokladu = "DodaciList",
                    NadpisDokladu = "DODACÍ LIST", JeVychozi = true });
            SaveChanges();
        }

        // Matched by type and name, so a file that already holds the first five templates still
        // receives this one, exactly once.
        if (!TiskoveSablony.Any(s => s.TypDokladu == "Faktura" && s.Nazev == "Klasická faktura (Money S3)"))
        {
            TiskoveSablony.Add(new TiskovaSablona
            {
                Nazev = "Klasická faktura (Money S3)",
                TypDokladu = "Faktura",
                StylRozvrzeni = "KlasickyMoneyS3",
                ZobrazitDolozku = true
            });
            SaveChanges();
        }

        // Ensures a default template for each further document type. A type that already has any
        // template, default or not, is left alone.
        ZajistitVychoziTiskovouSablonu(nameof(PrijataObjednavka), "Přijatá objednávka", "PŘIJATÁ OBJEDNÁVKA");
        ZajistitVychoziTiskovouSablonu(nameof(PokladniDoklad), "Pokladní doklad", "POKLADNÍ DOKLAD");
        ZajistitVychoziTiskovouSablonu("SkladovaPrijemka", "Skladová příjemka", "SKLADOVÁ PŘÍJEMKA");
        ZajistitVychoziTiskovouSablonu("SkladovaVydejka", "Skladová výdejka", "SKLADOVÁ VÝDEJKA");
        ZajistitVychoziTiskovouSablonu("ServisniPrijem", "Příjmový servisní protokol", "PŘÍJMOVÝ SERVISNÍ PROTOKOL");
        ZajistitVychoziTiskovouSablonu("ServisniVyjadreni", "Servisní vyjádření / posudek", "SERVISNÍ VYJÁDŘENÍ A PROTOKOL O PŘEDÁNÍ");

        // Slovník účtování bankovních pohybů.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""TypyZauctovaniBanky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_TypyZauctovaniBanky"" PRIMARY KEY AUTOINCREMENT,
    ""Nazev"" TEXT NOT NULL,
    ""Smer"" TEXT NOT NULL,
    ""PredkontaceId"" INTEGER NULL,
    ""JeSystemovy"" INTEGER NOT NULL,
    CONSTRAINT ""FK_TypyZauctovaniBanky_Predkontace_PredkontaceId""
        FOREIGN KEY (""PredkontaceId"") REFERENCES ""Predkontace"" (""Id"") ON DELETE SET NULL
);");

        // Seeds the system posting types for bank movements only into an empty table. The fee,
        // private-use and owner-deposit types carry no predkontace link.
        if (!TypyZauctovaniBanky.Any())
        {
            TypyZauctovaniBanky.AddRange(
                new TypZauctovaniBanky
                {
                    Nazev = "Bankovní poplatek",
                    Smer = "Výdaj",
                    JeSystemovy = true
                },
                new TypZauctovaniBanky
                {
                    Nazev = "Osobní spotřeba (nedaňové)",
                    Smer = "Výdaj",
                    JeSystemovy = true
                },
                new TypZauctovaniBanky
                {
                    Nazev = "Vklad majitele / nedaňový příjem",
                    Smer = "Příjem",
                    JeSystemovy = true
                });
            SaveChanges();
        }

        // Covers files that lack the company table. The column additions that follow cover company
        // tables that lack the image or licence-key columns.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""MojeFirma"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_MojeFirma"" PRIMARY KEY AUTOINCREMENT,
    ""Nazev"" TEXT NOT NULL,
    ""Ico"" TEXT NOT NULL,
    ""Dic"" TEXT NULL,
    ""JePlatceDph"" INTEGER NOT NULL,
    ""Ulice"" TEXT NOT NULL,
    ""Mesto"" TEXT NOT NULL,
    ""Psc"" TEXT NOT NULL,
    ""Telefon"" TEXT NULL,
    ""Email"" TEXT NULL,
    ""Web"" TEXT NULL,
    ""CisloUctu"" TEXT NULL,
    ""KodBanky"" TEXT NULL,
    ""Iban"" TEXT NULL,
    ""Swift"" TEXT NULL,
    ""ZapisVRejstriku"" TEXT NULL,
    ""VychoziSplatnostDny"" INTEGER NOT NULL,
    ""VychoziSazbaDph"" INTEGER NOT NULL,
    ""LogoObrazek"" BLOB NULL,
    ""RazitkoObrazek"" BLOB NULL
);");
        DoplnitSloupecPokudChybi("MojeFirma", "LogoObrazek", "BLOB NULL");
        DoplnitSloupecPokudChybi("MojeFirma", "RazitkoObrazek", "BLOB NULL");
        DoplnitSloupecPokudChybi("MojeFirma", nameof(Modely.MojeFirma.LicencniKlic), "TEXT NULL");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""NastaveniAgendy"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_NastaveniAgendy"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL,
    ""JeUzavreny"" INTEGER NOT NULL DEFAULT 0,
    ""RezimVydaju"" TEXT NOT NULL DEFAULT 'Skutecne',
    ""PausalProcento"" INTEGER NOT NULL DEFAULT 60,
    ""JePlatceDph"" INTEGER NOT NULL DEFAULT 0,
    ""ZakladniSazbaDph"" TEXT NOT NULL DEFAULT '21',
    ""SnizenaSazbaDph"" TEXT NOT NULL DEFAULT '12',
    ""LimitObratuDph"" TEXT NOT NULL DEFAULT '2000000',
    ""PocatecniStavBanka"" TEXT NOT NULL DEFAULT '0',
    ""PocatecniStavPokladna"" TEXT NOT NULL DEFAULT '0',
    ""VychoziSplatnostDny"" INTEGER NOT NULL DEFAULT 14,
    ""VychoziFormaUhrady"" TEXT NOT NULL DEFAULT 'Převodem',
    ""VychoziJednotka"" TEXT NOT NULL DEFAULT 'hod.',
    ""VychoziPredkontaceVydaneId"" INTEGER NULL,
    ""VychoziPredkontacePrijateId"" INTEGER NULL,
    ""VychoziTextPredPolozkami"" TEXT NULL,
    ""VychoziTextPaticka"" TEXT NULL,
    ""ZaokrouhleniBezhotovostne"" INTEGER NOT NULL DEFAULT 2,
    ""ZaokrouhleniHotovost"" INTEGER NOT NULL DEFAULT 0
);");
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_NastaveniAgendy_UcetniRok"" ON ""NastaveniAgendy"" (""UcetniRok"");");
        // The first agenda setting is built for the program's active accounting year from the
        // first company's VAT flag, due days and VAT rate, or from false, 14 and 21 when there is
        // no company. OveritZapis is skipped during initialization, so JePlatceDph is not cleared
        // for this row.
        if (!NastaveniAgendy.Any())
        {
            var firma = MojeFirma.FirstOrDefault();
            NastaveniAgendy.Add(new NastaveniAgendy
            {
                UcetniRok = NastaveniProgramu.AktivniUcetniRok,
                JePlatceDph = firma?.JePlatceDph ?? false,
                VychoziSplatnostDny = firma?.VychoziSplatnostDny ?? 14,
                ZakladniSazbaDph = firma?.VychoziSazbaDph ?? 21
            });
            SaveChanges();
        }

        // The number-series table. The column addition below gives rows in files without UcetniRok
        // a fixed year default.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""CiselneRady"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_CiselneRady"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL DEFAULT (CAST(strftime('%Y', 'now', 'localtime') AS INTEGER)),
    ""Agenda"" TEXT NOT NULL,
    ""Nazev"" TEXT NOT NULL,
    ""Prefix"" TEXT NOT NULL,
    ""PocetMist"" INTEGER NOT NULL,
    ""AktualniCislo"" INTEGER NOT NULL,
    ""Aktivni"" INTEGER NOT NULL
);");
        DoplnitSloupecPokudChybi("CiselneRady", nameof(CiselnaRada.UcetniRok), "INTEGER NOT NULL DEFAULT 2026");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""Predkontace"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_Predkontace"" PRIMARY KEY AUTOINCREMENT,
    ""Zkratka"" TEXT NOT NULL,
    ""Nazev"" TEXT NOT NULL,
    ""TypPohybu"" TEXT NOT NULL,
    ""JeDanovy"" INTEGER NOT NULL,
    ""SloupecDeniku"" TEXT NOT NULL,
    ""PravidloBanka"" TEXT NULL,
    ""Aktivni"" INTEGER NOT NULL,
    ""JeSystemovy"" INTEGER NOT NULL DEFAULT 0
);");
        DoplnitSloupecPokudChybi("Predkontace", nameof(Modely.Predkontace.JeSystemovy), "INTEGER NOT NULL DEFAULT 0");

        // Received invoices, including the legacy attachment columns, which are ensured before the
        // cleanup below clears them.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PrijateFaktury"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PrijateFaktury"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL,
    ""TypDokladu"" TEXT NOT NULL,
    ""CisloDokladu"" TEXT NOT NULL,
    ""EvidencniCisloDokladu"" TEXT NOT NULL,
    ""CisloObjednavky"" TEXT NULL,
    ""VydanaObjednavkaId"" INTEGER NULL,
    ""VariabilniSymbol"" TEXT NOT NULL,
    ""KonstantniSymbol"" TEXT NULL,
    ""MoneyGuid"" TEXT NULL,
    ""DatumVystaveni"" TEXT NOT NULL,
    ""DatumPrijeti"" TEXT NOT NULL,
    ""DatumSplatnosti"" TEXT NOT NULL,
    ""DatumZdanitelnehoPlneni"" TEXT NULL,
    ""DatumUhrady"" TEXT NULL,
    ""FormaUhrady"" TEXT NOT NULL,
    ""CisloUhradovehoDokladu"" TEXT NULL,
    ""KontaktId"" INTEGER NULL,
    ""DodavatelNazev"" TEXT NOT NULL,
    ""DodavatelIco"" TEXT NOT NULL,
    ""DodavatelDic"" TEXT NULL,
    ""DodavatelUlice"" TEXT NOT NULL,
    ""DodavatelMesto"" TEXT NOT NULL,
    ""DodavatelPsc"" TEXT NOT NULL,
    ""PredkontaceId"" INTEGER NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CelkemDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    ""UhrazenoCelkem"" TEXT NOT NULL,
    ""Popis"" TEXT NULL,
    ""Poznamka"" TEXT NULL,
    ""PrilohaNazev"" TEXT NULL,
    ""PrilohaData"" BLOB NULL
);");

        DoplnitSloupecPokudChybi("PrijateFaktury", nameof(PrijataFaktura.CisloObjednavky), "TEXT NULL");
        DoplnitSloupecPokudChybi("PrijateFaktury", nameof(PrijataFaktura.VydanaObjednavkaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PrijateFaktury", nameof(PrijataFaktura.PrilohaNazev), "TEXT NULL");
        DoplnitSloupecPokudChybi("PrijateFaktury", nameof(PrijataFaktura.PrilohaData), "BLOB NULL");

        // Přílohy přijatých faktur se v databázi neuchovávají; případná stará
        // data se odstraní a soubor .dbs se zmenší.
        if (Database.ExecuteSqlRaw(
            "UPDATE \"PrijateFaktury\" SET \"PrilohaNazev\" = NULL, \"PrilohaData\" = NULL " +
            "WHERE \"PrilohaData\" IS NOT NULL OR \"PrilohaNazev\" IS NOT NULL;") > 0)
        {
            // VACUUM rebuilds the file to release the space freed by clearing attachments. It runs
            // only when the UPDATE changed at least one row.
            Database.ExecuteSqlRaw("VACUUM;");
        }

        // Vzory přijatých faktur
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""VzoryPrijateFaktury"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_VzoryPrijateFaktury"" PRIMARY KEY AUTOINCREMENT,
    ""Nazev"" TEXT NOT NULL,
    ""DataJson"" TEXT NOT NULL
);");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PolozkyPrijateFaktury"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PolozkyPrijateFaktury"" PRIMARY KEY AUTOINCREMENT,
    ""PrijataFakturaId"" INTEGER NOT NULL,
    ""Poradi"" INTEGER NOT NULL,
    ""Popis"" TEXT NOT NULL,
    ""Mnozstvi"" TEXT NOT NULL,
    ""Jednotka"" TEXT NOT NULL,
    ""CenaZaJednotkuBezDph"" TEXT NOT NULL,
    ""SazbaDph"" INTEGER NOT NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CastkaDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    CONSTRAINT ""FK_PolozkyPrijateFaktury_PrijateFaktury_PrijataFakturaId""
        FOREIGN KEY (""PrijataFakturaId"") REFERENCES ""PrijateFaktury"" (""Id"") ON DELETE CASCADE
);");
        // Links from received-invoice items to stock cards and to stock receipt documents.
        DoplnitSloupecPokudChybi("PolozkyPrijateFaktury", nameof(PolozkaPrijateFaktury.SkladovaPolozkaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PolozkyPrijateFaktury", nameof(PolozkaPrijateFaktury.PrijemkaDokladId), "INTEGER NULL");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""VydaneFaktury"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_VydaneFaktury"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL,
    ""TypDokladu"" TEXT NOT NULL,
    ""CisloDokladu"" TEXT NOT NULL,
    ""VariabilniSymbol"" TEXT NOT NULL,
    ""KonstantniSymbol"" TEXT NULL,
    ""SpecifickySymbol"" TEXT NULL,
    ""CisloObjednavky"" TEXT NULL,
    ""PrijataObjednavkaId"" INTEGER NULL,
    ""DatumVystaveni"" TEXT NOT NULL,
    ""DatumSplatnosti"" TEXT NOT NULL,
    ""DatumZdanitelnehoPlneni"" TEXT NULL,
    ""DatumUhrady"" TEXT NULL,
    ""FormaUhrady"" TEXT NOT NULL,
    ""KontaktId"" INTEGER NULL,
    ""OdberatelNazev"" TEXT NOT NULL,
    ""OdberatelIco"" TEXT NOT NULL,
    ""OdberatelDic"" TEXT NULL,
    ""OdberatelUlice"" TEXT NOT NULL,
    ""OdberatelMesto"" TEXT NOT NULL,
    ""OdberatelPsc"" TEXT NOT NULL,
    ""PredkontaceId"" INTEGER NULL,
    ""VystavenoPlatcemDph"" INTEGER NOT NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CelkemDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    ""UhrazenoCelkem"" TEXT NOT NULL,
    ""TextNadPolozkami"" TEXT NULL,
    ""Poznamka"" TEXT NULL
);");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PolozkyVydaneFaktury"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PolozkyVydaneFaktury"" PRIMARY KEY AUTOINCREMENT,
    ""VydanaFakturaId"" INTEGER NOT NULL,
    ""Poradi"" INTEGER NOT NULL,
    ""Popis"" TEXT NOT NULL,
    ""Mnozstvi"" TEXT NOT NULL,
    ""Jednotka"" TEXT NOT NULL,
    ""CenaZaJednotkuBezDph"" TEXT NOT NULL,
    ""SazbaDph"" INTEGER NOT NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CastkaDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    CONSTRAINT ""FK_PolozkyVydaneFaktury_VydaneFaktury_VydanaFakturaId""
        FOREIGN KEY (""VydanaFakturaId"") REFERENCES ""VydaneFaktury"" (""Id"") ON DELETE CASCADE
);");
        DoplnitSloupecPokudChybi("PolozkyVydaneFaktury", nameof(PolozkaVydaneFaktury.SkladovaPolozkaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PolozkyVydaneFaktury", nameof(PolozkaVydaneFaktury.VydejkaDokladId), "INTEGER NULL");

        // JeVzor must exist before PrevestStareVzoryFaktur queries it a few steps below.
        DoplnitSloupecPokudChybi("VydaneFaktury", nameof(VydanaFaktura.JeVzor), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("VydaneFaktury", nameof(VydanaFaktura.PredkontaceId), "INTEGER NULL");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""VzoryFaktur"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_VzoryFaktur"" PRIMARY KEY AUTOINCREMENT,
    ""Nazev"" TEXT NOT NULL,
    ""DataJson"" TEXT NOT NULL
);");

        DoplnitSloupecPokudChybi("VydaneFaktury", "SpecifickySymbol", "TEXT NULL");
        DoplnitSloupecPokudChybi("VydaneFaktury", "CisloObjednavky", "TEXT NULL");
        DoplnitSloupecPokudChybi("VydaneFaktury", "PrijataObjednavkaId", "INTEGER NULL");

        // Dříve se vzory ukládaly jako skutečné vydané faktury s příznakem JeVzor=1.
        // Nyní se přesunou do samostatné tabulky VzoryFaktur a nepoužité staré
        // záznamy se včetně položek odstraní.
        PrevestStareVzoryFaktur();

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""BankovniDoklady"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_BankovniDoklady"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL DEFAULT (CAST(strftime('%Y', 'now', 'localtime') AS INTEGER)),
    ""CisloDokladu"" TEXT NOT NULL,
    ""CisloVypisu"" TEXT NULL,
    ""DatumUhrady"" TEXT NOT NULL,
    ""Castka"" TEXT NOT NULL,
    ""Smer"" TEXT NOT NULL,
    ""Protiucet"" TEXT NULL,
    ""KodBankyProtiuctu"" TEXT NULL,
    ""NazevProtiuctu"" TEXT NULL,
    ""VariabilniSymbol"" TEXT NULL,
    ""KonstantniSymbol"" TEXT NULL,
    ""SpecifickySymbol"" TEXT NULL,
    ""ZpravaProPrijemce"" TEXT NULL,
    ""ZustatekBankyPoPohybu"" TEXT NULL,
    ""ImportovanyUcet"" TEXT NULL,
    ""JeOverenyImportem"" INTEGER NOT NULL DEFAULT 0,
    ""KontaktId"" INTEGER NULL,
    ""PredkontaceId"" INTEGER NULL,
    CONSTRAINT ""FK_BankovniDoklady_Adresar_KontaktId""
        FOREIGN KEY (""KontaktId"") REFERENCES ""Adresar"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_BankovniDoklady_Predkontace_PredkontaceId""
        FOREIGN KEY (""PredkontaceId"") REFERENCES ""Predkontace"" (""Id"") ON DELETE SET NULL
);");
        // Link and import columns for bank documents. The CREATE above gives JeOverenyImportem a
        // default of 0 for new files, while the ALTER below uses 1 for tables that lack the
        // column.
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.VydanaFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.PrijataFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.ZustatekBankyPoPohybu), "TEXT NULL");
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.ImportovanyUcet), "TEXT NULL");
        // Doklady ze starších databází se považují za ověřené importem.
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.JeOverenyImportem), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.PokladniDokladId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("BankovniDoklady", nameof(BankovniDoklad.ZdrojovyDokladPreplatkuId), "INTEGER NULL");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PokladniDoklady"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PokladniDoklady"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL DEFAULT (CAST(strftime('%Y', 'now', 'localtime') AS INTEGER)),
    ""CisloDokladu"" TEXT NOT NULL,
    ""DatumUhrady"" TEXT NOT NULL,
    ""Castka"" TEXT NOT NULL,
    ""Smer"" TEXT NOT NULL,
    ""JmenoOsoby"" TEXT NULL,
    ""Popis"" TEXT NULL,
    ""VariabilniSymbol"" TEXT NULL,
    ""KontaktId"" INTEGER NULL,
    ""PredkontaceId"" INTEGER NULL,
    ""PrijataFakturaId"" INTEGER NULL,
    CONSTRAINT ""FK_PokladniDoklady_Adresar_KontaktId""
        FOREIGN KEY (""KontaktId"") REFERENCES ""Adresar"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_PokladniDoklady_Predkontace_PredkontaceId""
        FOREIGN KEY (""PredkontaceId"") REFERENCES ""Predkontace"" (""Id"") ON DELETE SET NULL
);");
        DoplnitSloupecPokudChybi("PokladniDoklady", nameof(PokladniDoklad.PrijataFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PokladniDoklady", nameof(PokladniDoklad.VydanaFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PokladniDoklady", nameof(PokladniDoklad.PrijataFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PokladniDoklady", nameof(PokladniDoklad.BankovniDokladId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PokladniDoklady", nameof(PokladniDoklad.ZdrojovyDokladPreplatkuId), "INTEGER NULL");
        // Partial unique indexes: a bank document can pair with at most one cash document and the
        // reverse, while unlinked rows with NULL are unrestricted.
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_BankovniDoklady_PokladniDokladId""
    ON ""BankovniDoklady"" (""PokladniDokladId"") WHERE ""PokladniDokladId"" IS NOT NULL;");
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PokladniDoklady_BankovniDokladId""
    ON ""PokladniDoklady"" (""BankovniDokladId"") WHERE ""BankovniDokladId"" IS NOT NULL;");
        // These triggers keep a bank-to-cash transfer consistent. Linked rows cannot be deleted,
        // and their year, date, amount, direction or link cannot change. A cash row may point only
        // to a bank expense with the same year, date and amount that is free or already points
        // back. A bank link is valid only toward a cash receipt that mirrors it. Amounts are
        // compared after CAST to REAL because they are stored as text, so "100" and "100.00"
        // match.
        Database.ExecuteSqlRaw(@"CREATE TRIGGER IF NOT EXISTS ""TR_BankovniDoklad_PreventLinkedDelete""
BEFORE DELETE ON ""BankovniDoklady""
WHEN OLD.""PokladniDokladId"" IS NOT NULL OR EXISTS (SELECT 1 FROM ""PokladniDoklady"" p WHERE p.""BankovniDokladId"" = OLD.""Id"")
BEGIN SELECT RAISE(ABORT, 'Bankovní doklad je součástí převodu do pokladny.'); END;
CREATE TRIGGER IF NOT EXISTS ""TR_PokladniDoklad_PreventLinkedDelete""
BEFORE DELETE ON ""PokladniDoklady"" WHEN OLD.""BankovniDokladId"" IS NOT NULL
BEGIN SELECT RAISE(ABORT, 'Pokladní doklad je součástí převodu z banky.'); END;
CREATE TRIGGER IF NOT EXISTS ""TR_BankovniDoklad_PreventLinkedChanges""
BEFORE UPDATE OF ""UcetniRok"", ""DatumUhrady"", ""Castka"", ""Smer"", ""PokladniDokladId"" ON ""BankovniDoklady""
WHEN (OLD.""PokladniDokladId"" IS NOT NULL AND (
        NEW.""UcetniRok"" IS NOT OLD.""UcetniRok"" OR NEW.""DatumUhrady"" IS NOT OLD.""DatumUhrady"" OR
        NEW.""Castka"" IS NOT OLD.""Castka"" OR NEW.""Smer"" IS NOT OLD.""Smer"" OR NEW.""PokladniDokladId"" IS NOT OLD.""PokladniDokladId""))
    OR (OLD.""PokladniDokladId"" IS NULL AND EXISTS (
        SELECT 1 FROM ""PokladniDoklady"" p WHERE p.""BankovniDokladId"" = OLD.""Id""
            AND (NEW.""PokladniDokladId"" IS NOT p.""Id"" OR NEW.""UcetniRok"" IS NOT p.""UcetniRok""
                OR NEW.""DatumUhrady"" IS NOT p.""DatumUhrady"" OR CAST(NEW.""Castka"" AS REAL) != CAST(p.""Castka"" AS REAL) OR NEW.""Smer"" != 'Výdaj')))
BEGIN SELECT RAISE(ABORT, 'Bankovní doklad je součástí převodu do pokladny.'); END;
CREATE TRIGGER IF NOT EXISTS ""TR_PokladniDoklad_PreventLinkedChanges""
BEFORE UPDATE OF ""UcetniRok"", ""DatumUhrady"", ""Castka"", ""Smer"", ""BankovniDokladId"" ON ""PokladniDoklady""
WHEN OLD.""BankovniDokladId"" IS NOT NULL AND (
    NEW.""UcetniRok"" IS NOT OLD.""UcetniRok"" OR NEW.""DatumUhrady"" IS NOT OLD.""DatumUhrady"" OR
    NEW.""Castka"" IS NOT OLD.""Castka"" OR NEW.""Smer"" IS NOT OLD.""Smer"" OR NEW.""BankovniDokladId"" IS NOT OLD.""BankovniDokladId"")
BEGIN SELECT RAISE(ABORT, 'Pokladní doklad je součástí převodu z banky.'); END;
CREATE TRIGGER IF NOT EXISTS ""TR_PokladniDoklad_ValidateTransferSource""
BEFORE INSERT ON ""PokladniDoklady"" WHEN NEW.""BankovniDokladId"" IS NOT NULL AND NOT EXISTS (
    SELECT 1 FROM ""BankovniDoklady"" b WHERE b.""Id"" = NEW.""BankovniDokladId"" AND b.""Smer"" = 'Výdaj'
        AND b.""UcetniRok"" = NEW.""UcetniRok"" AND b.""DatumUhrady"" = NEW.""DatumUhrady""
        AND CAST(b.""Castka"" AS REAL) = CAST(NEW.""Castka"" AS REAL)
        AND (b.""PokladniDokladId"" IS NULL OR b.""PokladniDokladId"" = NEW.""Id""))
BEGIN SELECT RAISE(ABORT, 'Pokladní doklad nemá odpovídající bankovní výdaj.'); END;
CREATE TRIGGER IF NOT EXISTS ""TR_PokladniDoklad_ValidateTransferSourceUpdate""
BEFORE UPDATE OF ""BankovniDokladId"" ON ""PokladniDoklady"" WHEN NEW.""BankovniDokladId"" IS NOT NULL AND NOT EXISTS (
    SELECT 1 FROM ""BankovniDoklady"" b WHERE b.""Id"" = NEW.""BankovniDokladId"" AND b.""Smer"" = 'Výdaj'
        AND b.""UcetniRok"" = NEW.""UcetniRok"" AND b.""DatumUhrady"" = NEW.""DatumUhrady""
        AND CAST(b.""Castka"" AS REAL) = CAST(NEW.""Castka"" AS REAL)
        AND (b.""PokladniDokladId"" IS NULL OR b.""PokladniDokladId"" = NEW.""Id""))
BEGIN SELECT RAISE(ABORT, 'Pokladní doklad nemá odpovídající bankovní výdaj.'); END;
CREATE TRIGGER IF NOT EXISTS ""TR_BankovniDoklad_ValidateTransferPair""
BEFORE UPDATE OF ""PokladniDokladId"" ON ""BankovniDoklady""
WHEN NEW.""PokladniDokladId"" IS NOT NULL AND NOT EXISTS (
    SELECT 1 FROM ""PokladniDoklady"" p WHERE p.""Id"" = NEW.""PokladniDokladId"" AND p.""BankovniDokladId"" = NEW.""Id""
        AND p.""UcetniRok"" = NEW.""UcetniRok"" AND p.""DatumUhrady"" = NEW.""DatumUhrady""
        AND CAST(p.""Castka"" AS REAL) = CAST(NEW.""Castka"" AS REAL) AND p.""Smer"" = 'Příjem' AND NEW.""Smer"" = 'Výdaj')
BEGIN SELECT RAISE(ABORT, 'Obousměrná vazba převodu banka–pokladna není platná.'); END;");

        // Drobný majetek (DHM/DNM) – samostatná evidence, zvlášť od peněžního deníku
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""DrobnyMajetek"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_DrobnyMajetek"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL, ""InventarniCislo"" TEXT NOT NULL, ""Nazev"" TEXT NOT NULL,
    ""Kategorie"" TEXT NOT NULL, ""DatumPorizeni"" TEXT NOT NULL, ""DatumZarazeni"" TEXT NULL,
    ""PorizovaciCenaBezDph"" TEXT NOT NULL, ""PorizovaciCenaSDph"" TEXT NOT NULL, ""SazbaDph"" INTEGER NOT NULL,
    ""UplatnenaDanovaCena"" TEXT NOT NULL, ""VyrobniCislo"" TEXT NULL, ""Umisteni"" TEXT NULL,
    ""CisloDokladuPorizeni"" TEXT NULL, ""KontaktId"" INTEGER NULL, ""DodavatelNazev"" TEXT NULL,
    ""Stav"" TEXT NOT NULL, ""DatumVyrazeni"" TEXT NULL, ""ZpusobVyrazeni"" TEXT NULL,
    ""ZapsanoDoDeniku"" INTEGER NOT NULL, ""Poznamka"" TEXT NULL
);");
        // Column-by-column additions bring a small-asset table of any older shape up to the
        // current columns. Every NOT NULL column carries a default so it can be added to a table
        // that already has rows.
        DoplnitSloupecPokudChybi("DrobnyMajetek", "UcetniRok", "INTEGER NOT NULL DEFAULT 2026");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "InventarniCislo", "TEXT NOT NULL DEFAULT 'DHM-2026-001'");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "Nazev", "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "Kategorie", "TEXT NOT NULL DEFAULT 'Hmotný'");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "DatumPorizeni", "TEXT NOT NULL DEFAULT '2026-01-01'");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "DatumZarazeni", "TEXT NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "PorizovaciCenaBezDph", "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "PorizovaciCenaSDph", "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "SazbaDph", "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "UplatnenaDanovaCena", "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "VyrobniCislo", "TEXT NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "Umisteni", "TEXT NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "CisloDokladuPorizeni", "TEXT NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "KontaktId", "INTEGER NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "DodavatelNazev", "TEXT NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "Stav", "TEXT NOT NULL DEFAULT 'Aktivní'");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "DatumVyrazeni", "TEXT NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "ZpusobVyrazeni", "TEXT NULL");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "ZapsanoDoDeniku", "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("DrobnyMajetek", "Poznamka", "TEXT NULL");
        // Inventory numbers are unique across all accounting years.
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_DrobnyMajetek_InventarniCislo"" ON ""DrobnyMajetek"" (""InventarniCislo"");");

        // Creates the stock cards, stock documents and their items in one batch. Item rows are
        // deleted along with their document but block deletion of a card they reference, as in
        // OnModelCreating.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""SkladovePolozky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_SkladovePolozky"" PRIMARY KEY AUTOINCREMENT,
    ""Kod"" TEXT NOT NULL DEFAULT '', ""CarovyKod"" TEXT NULL, ""Nazev"" TEXT NOT NULL DEFAULT '',
    ""Kategorie"" TEXT NULL, ""Jednotka"" TEXT NOT NULL DEFAULT 'ks', ""SledovatSklad"" INTEGER NOT NULL DEFAULT 1,
    ""MnozstviSkladem"" TEXT NOT NULL DEFAULT '0', ""MinimalniMnozstvi"" TEXT NOT NULL DEFAULT '0',
    ""NakupniCenaBezDph"" TEXT NOT NULL DEFAULT '0', ""ProdejniCenaBezDph"" TEXT NOT NULL DEFAULT '0',
    ""SazbaDph"" INTEGER NOT NULL DEFAULT 21, ""UmisteniVSkladu"" TEXT NULL, ""Poznamka"" TEXT NULL,
    ""Aktivni"" INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS ""SkladoveDoklady"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_SkladoveDoklady"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL DEFAULT 2026, ""TypDokladu"" TEXT NOT NULL DEFAULT 'Prijemka',
    ""CisloDokladu"" TEXT NOT NULL DEFAULT '', ""Datum"" TEXT NOT NULL DEFAULT '2026-01-01',
    ""KontaktId"" INTEGER NULL, ""PartnerNazev"" TEXT NULL, ""CisloNavaznehoDokladu"" TEXT NULL,
    ""VydanaFakturaId"" INTEGER NULL, ""PrijataFakturaId"" INTEGER NULL,
    ""CelkemNakupniBezDph"" TEXT NOT NULL DEFAULT '0', ""CelkemProdejniBezDph"" TEXT NOT NULL DEFAULT '0',
    ""Poznamka"" TEXT NULL,
    CONSTRAINT ""FK_SkladoveDoklady_Adresar_KontaktId"" FOREIGN KEY (""KontaktId"") REFERENCES ""Adresar"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_SkladoveDoklady_VydaneFaktury_VydanaFakturaId"" FOREIGN KEY (""VydanaFakturaId"") REFERENCES ""VydaneFaktury"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_SkladoveDoklady_PrijateFaktury_PrijataFakturaId"" FOREIGN KEY (""PrijataFakturaId"") REFERENCES ""PrijateFaktury"" (""Id"") ON DELETE SET NULL
);
CREATE TABLE IF NOT EXISTS ""PolozkySkladovychDokladu"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PolozkySkladovychDokladu"" PRIMARY KEY AUTOINCREMENT,
    ""SkladovyDokladId"" INTEGER NOT NULL DEFAULT 0, ""SkladovaPolozkaId"" INTEGER NOT NULL DEFAULT 0,
    ""Poradi"" INTEGER NOT NULL DEFAULT 0, ""Kod"" TEXT NOT NULL DEFAULT '', ""Nazev"" TEXT NOT NULL DEFAULT '',
    ""Mnozstvi"" TEXT NOT NULL DEFAULT '0', ""Jednotka"" TEXT NOT NULL DEFAULT 'ks',
    ""CenaZaJednotkuBezDph"" TEXT NOT NULL DEFAULT '0', ""SkladovaCenaZaJednotku"" TEXT NOT NULL DEFAULT '0',
    ""CelkemBezDph"" TEXT NOT NULL DEFAULT '0',
    CONSTRAINT ""FK_PolozkySkladovychDokladu_SkladoveDoklady_SkladovyDokladId"" FOREIGN KEY (""SkladovyDokladId"") REFERENCES ""SkladoveDoklady"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_PolozkySkladovychDokladu_SkladovePolozky_SkladovaPolozkaId"" FOREIGN KEY (""SkladovaPolozkaId"") REFERENCES ""SkladovePolozky"" (""Id"") ON DELETE RESTRICT
);");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.Kod), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.CarovyKod), "TEXT NULL");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.Nazev), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.Kategorie), "TEXT NULL");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.Jednotka), "TEXT NOT NULL DEFAULT 'ks'");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.SledovatSklad), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.MnozstviSkladem), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.MinimalniMnozstvi), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.NakupniCenaBezDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.ProdejniCenaBezDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.SazbaDph), "INTEGER NOT NULL DEFAULT 21");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.UmisteniVSkladu), "TEXT NULL");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.Poznamka), "TEXT NULL");
        DoplnitSloupecPokudChybi("SkladovePolozky", nameof(SkladovaPolozka.Aktivni), "INTEGER NOT NULL DEFAULT 1");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.UcetniRok), "INTEGER NOT NULL DEFAULT 2026");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.TypDokladu), "TEXT NOT NULL DEFAULT 'Prijemka'");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.CisloDokladu), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.Datum), "TEXT NOT NULL DEFAULT '2026-01-01'");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.KontaktId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.PartnerNazev), "TEXT NULL");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.CisloNavaznehoDokladu), "TEXT NULL");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.VydanaFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.PrijataFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.CelkemNakupniBezDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.CelkemProdejniBezDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("SkladoveDoklady", nameof(SkladovyDoklad.Poznamka), "TEXT NULL");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.SkladovyDokladId), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.SkladovaPolozkaId), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.Poradi), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.Kod), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.Nazev), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.Mnozstvi), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.Jednotka), "TEXT NOT NULL DEFAULT 'ks'");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.CenaZaJednotkuBezDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.SkladovaCenaZaJednotku), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("PolozkySkladovychDokladu", nameof(PolozkaSkladovehoDokladu.CelkemBezDph), "TEXT NOT NULL DEFAULT '0'");
        // These match the unique index declared in OnModelCreating. The second index orders a
        // document's items by Poradi.
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_SkladovePolozky_Kod"" ON ""SkladovePolozky"" (""Kod"");");
        Database.ExecuteSqlRaw(@"CREATE INDEX IF NOT EXISTS ""IX_PolozkySkladovychDokladu_SkladovyDokladId_Poradi"" ON ""PolozkySkladovychDokladu"" (""SkladovyDokladId"", ""Poradi"");");

        // Service orders. Deleting the linked contact or invoice sets the reference to NULL and
        // keeps the order.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""ServisniZakazky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_ServisniZakazky"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL DEFAULT 2026, ""CisloZakazky"" TEXT NOT NULL DEFAULT '',
    ""DatumPrijeti"" TEXT NOT NULL DEFAULT '2026-01-01', ""PredpokladaneDokonceni"" TEXT NULL,
    ""DatumDokonceni"" TEXT NULL, ""DatumPredani"" TEXT NULL, ""KontaktId"" INTEGER NULL,
    ""ZakaznikNazev"" TEXT NOT NULL DEFAULT '', ""ZakaznikTelefon"" TEXT NULL, ""ZakaznikEmail"" TEXT NULL,
    ""ZarizeniNazev"" TEXT NOT NULL DEFAULT '', ""VyrobceModel"" TEXT NULL, ""VyrobniCislo"" TEXT NULL,
    ""Prislusenstvi"" TEXT NULL, ""PopisZavadyZakaznikem"" TEXT NOT NULL DEFAULT '',
    ""ZjistenyStavDiagnostika"" TEXT NULL, ""ProvedenePraceAVyjadreni"" TEXT NULL,
    ""Stav"" TEXT NOT NULL DEFAULT 'Přijato', ""TypDokladu"" TEXT NOT NULL DEFAULT 'Servisní zakázka',
    ""OdhadovanaCenaBezDph"" TEXT NOT NULL DEFAULT '0', ""KonecnaCenaBezDph"" TEXT NOT NULL DEFAULT '0',
    ""KonecnaCenaSDph"" TEXT NOT NULL DEFAULT '0', ""SazbaDph"" INTEGER NOT NULL DEFAULT 0,
    ""VydanaFakturaId"" INTEGER NULL, ""Poznamka"" TEXT NULL,
    FOREIGN KEY (""KontaktId"") REFERENCES ""Adresar"" (""Id"") ON DELETE SET NULL,
    FOREIGN KEY (""VydanaFakturaId"") REFERENCES ""VydaneFaktury"" (""Id"") ON DELETE SET NULL
);");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.UcetniRok), "INTEGER NOT NULL DEFAULT 2026");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.CisloZakazky), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.DatumPrijeti), "TEXT NOT NULL DEFAULT '2026-01-01'");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.PredpokladaneDokonceni), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.DatumDokonceni), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.DatumPredani), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.KontaktId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.ZakaznikNazev), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.ZakaznikTelefon), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.ZakaznikEmail), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.ZarizeniNazev), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.VyrobceModel), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.VyrobniCislo), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.Prislusenstvi), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.PopisZavadyZakaznikem), "TEXT NOT NULL DEFAULT ''");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.ZjistenyStavDiagnostika), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.ProvedenePraceAVyjadreni), "TEXT NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.Stav), "TEXT NOT NULL DEFAULT 'Přijato'");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.TypDokladu), "TEXT NOT NULL DEFAULT 'Servisní zakázka'");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.OdhadovanaCenaBezDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.KonecnaCenaBezDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.KonecnaCenaSDph), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.SazbaDph), "INTEGER NOT NULL DEFAULT 0");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.VydanaFakturaId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("ServisniZakazky", nameof(ServisniZakazka.Poznamka), "TEXT NULL");
        // Unique order numbers, as in the model, plus an index for looking orders up by contact.
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ServisniZakazky_CisloZakazky"" ON ""ServisniZakazky"" (""CisloZakazky"");");
        Database.ExecuteSqlRaw(@"CREATE INDEX IF NOT EXISTS ""IX_ServisniZakazky_KontaktId"" ON ""ServisniZakazky"" (""KontaktId"");");

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PrijateObjednavky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PrijateObjednavky"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL,
    ""CisloDokladu"" TEXT NOT NULL,
    ""CisloObjednavkyZakaznika"" TEXT NULL,
    ""VariabilniSymbol"" TEXT NOT NULL,
    ""DatumVystaveni"" TEXT NOT NULL,
    ""DatumDodani"" TEXT NULL,
    ""Stav"" TEXT NOT NULL,
    ""KontaktId"" INTEGER NULL,
    ""OdberatelNazev"" TEXT NOT NULL,
    ""OdberatelIco"" TEXT NOT NULL,
    ""OdberatelDic"" TEXT NULL,
    ""OdberatelUlice"" TEXT NOT NULL,
    ""OdberatelMesto"" TEXT NOT NULL,
    ""OdberatelPsc"" TEXT NOT NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CelkemDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    ""Poznamka"" TEXT NULL
);");
        // Starší databáze nemusí mít sloupec s číslem objednávky zákazníka.
        if (Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM pragma_table_info('PrijateObjednavky') WHERE name = 'CisloObjednavkyZakaznika'")
            .Single() == 0)
        {
            Database.ExecuteSqlRaw(
                "ALTER TABLE \"PrijateObjednavky\" ADD COLUMN \"CisloObjednavkyZakaznika\" TEXT NULL;");
        }

        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PolozkyPrijateObjednavky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PolozkyPrijateObjednavky"" PRIMARY KEY AUTOINCREMENT,
    ""PrijataObjednavkaId"" INTEGER NOT NULL,
    ""Poradi"" INTEGER NOT NULL,
    ""Popis"" TEXT NOT NULL,
    ""Mnozstvi"" TEXT NOT NULL,
    ""Jednotka"" TEXT NOT NULL,
    ""CenaZaJednotkuBezDph"" TEXT NOT NULL,
    ""SazbaDph"" INTEGER NOT NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CastkaDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    CONSTRAINT ""FK_PolozkyPrijateObjednavky_PrijateObjednavky_PrijataObjednavkaId""
        FOREIGN KEY (""PrijataObjednavkaId"") REFERENCES ""PrijateObjednavky"" (""Id"") ON DELETE CASCADE
);");

        // Besides both order tables, the triggers here stop deleting an order that an invoice
        // refers to by Id or by matching document number. For received orders only non-template
        // issued invoices count. SQLite aborts the DELETE with the given message.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""VydaneObjednavky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_VydaneObjednavky"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL,
    ""CisloDokladu"" TEXT NOT NULL,
    ""VariabilniSymbol"" TEXT NOT NULL,
    ""DatumVystaveni"" TEXT NOT NULL,
    ""DatumDodani"" TEXT NULL,
    ""Stav"" TEXT NOT NULL,
    ""KontaktId"" INTEGER NULL,
    ""DodavatelNazev"" TEXT NOT NULL,
    ""DodavatelIco"" TEXT NOT NULL,
    ""DodavatelDic"" TEXT NULL,
    ""DodavatelUlice"" TEXT NOT NULL,
    ""DodavatelMesto"" TEXT NOT NULL,
    ""DodavatelPsc"" TEXT NOT NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CelkemDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    ""Poznamka"" TEXT NULL,
    CONSTRAINT ""FK_VydaneObjednavky_Adresar_KontaktId""
        FOREIGN KEY (""KontaktId"") REFERENCES ""Adresar"" (""Id"") ON DELETE SET NULL
);
CREATE TABLE IF NOT EXISTS ""PolozkyVydaneObjednavky"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PolozkyVydaneObjednavky"" PRIMARY KEY AUTOINCREMENT,
    ""VydanaObjednavkaId"" INTEGER NOT NULL,
    ""Poradi"" INTEGER NOT NULL,
    ""Popis"" TEXT NOT NULL,
    ""Mnozstvi"" TEXT NOT NULL,
    ""Jednotka"" TEXT NOT NULL,
    ""CenaZaJednotkuBezDph"" TEXT NOT NULL,
    ""SazbaDph"" INTEGER NOT NULL,
    ""CelkemBezDph"" TEXT NOT NULL,
    ""CastkaDph"" TEXT NOT NULL,
    ""CelkemSDph"" TEXT NOT NULL,
    CONSTRAINT ""FK_PolozkyVydaneObjednavky_VydaneObjednavky_VydanaObjednavkaId""
        FOREIGN KEY (""VydanaObjednavkaId"") REFERENCES ""VydaneObjednavky"" (""Id"") ON DELETE CASCADE
);
CREATE TRIGGER IF NOT EXISTS ""TR_PrijateObjednavky_ZakazatSmazaniNavazane""
BEFORE DELETE ON ""PrijateObjednavky""
WHEN EXISTS (
    SELECT 1 FROM ""VydaneFaktury""
    WHERE ""JeVzor"" = 0 AND
        (""PrijataObjednavkaId"" = OLD.""Id"" OR ""CisloObjednavky"" = OLD.""CisloDokladu"")
)
BEGIN
    SELECT RAISE(ABORT, 'Přijatou objednávku nelze smazat, protože je navázána na vydanou fakturu.');
END;
CREATE TRIGGER IF NOT EXISTS ""TR_VydaneObjednavky_ZakazatSmazaniNavazane""
BEFORE DELETE ON ""VydaneObjednavky""
WHEN EXISTS (
    SELECT 1 FROM ""PrijateFaktury""
    WHERE ""VydanaObjednavkaId"" = OLD.""Id"" OR ""CisloObjednavky"" = OLD.""CisloDokladu""
)
BEGIN
    SELECT RAISE(ABORT, 'Vydanou objednávku nelze smazat, protože je navázána na přijatou fakturu.');
END;");

        // Peněžní deník: nové Castka/Smer nahradily původní paralelní Prijem+Vydej
        // sloupce. Doplnění udržuje starší databáze kompatibilní a následně je
        // vyplní stávajícími hodnotami.
        Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""PenezniDenikZaznamy"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PenezniDenikZaznamy"" PRIMARY KEY AUTOINCREMENT,
    ""UcetniRok"" INTEGER NOT NULL DEFAULT (CAST(strftime('%Y', 'now', 'localtime') AS INTEGER)),
    ""CisloDokladu"" TEXT NOT NULL,
    ""Datum"" TEXT NOT NULL,
    ""Popis"" TEXT NOT NULL,
    ""PrijemCelkem"" TEXT NOT NULL,
    ""VydajCelkem"" TEXT NOT NULL,
    ""JeDanovy"" INTEGER NOT NULL,
    ""SloupecDeniku"" TEXT NOT NULL,
    ""PredkontaceId"" INTEGER NULL,
    ""KontaktId"" INTEGER NULL,
    ""Castka"" TEXT NOT NULL DEFAULT '0',
    ""Smer"" TEXT NOT NULL DEFAULT 'Prijem',
    ""ZdrojAgenda"" TEXT NOT NULL DEFAULT 'Rucni',
    ""BankovniDokladId"" INTEGER NULL,
    ""PokladniDokladId"" INTEGER NULL,
    CONSTRAINT ""FK_PenezniDenikZaznamy_Predkontace_PredkontaceId""
        FOREIGN KEY (""PredkontaceId"") REFERENCES ""Predkontace"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_PenezniDenikZaznamy_Adresar_KontaktId""
        FOREIGN KEY (""KontaktId"") REFERENCES ""Adresar"" (""Id"") ON DELETE SET NULL
);");
        // Added with the defaults '0' and 'Prijem', so every older row reads as a zero receipt
        // until the backfill below fills it.
        DoplnitSloupecPokudChybi("PenezniDenikZaznamy", nameof(PenezniDenikZaznam.Castka), "TEXT NOT NULL DEFAULT '0'");
        DoplnitSloupecPokudChybi("PenezniDenikZaznamy", nameof(PenezniDenikZaznam.Smer), "TEXT NOT NULL DEFAULT 'Prijem'");
        DoplnitSloupecPokudChybi("PenezniDenikZaznamy", nameof(PenezniDenikZaznam.ZdrojAgenda), "TEXT NOT NULL DEFAULT 'Rucni'");
        DoplnitSloupecPokudChybi("PenezniDenikZaznamy", nameof(PenezniDenikZaznam.BankovniDokladId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PenezniDenikZaznamy", nameof(PenezniDenikZaznam.PokladniDokladId), "INTEGER NULL");
        DoplnitSloupecPokudChybi("PenezniDenikZaznamy", nameof(PenezniDenikZaznam.DrobnyMajetekId), "INTEGER NULL");
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PenezniDenikZaznamy_DrobnyMajetekId""
    ON ""PenezniDenikZaznamy"" (""DrobnyMajetekId"") WHERE ""DrobnyMajetekId"" IS NOT NULL;");
        // The backfill touches only rows whose Castka is still zero and that have a non-zero old
        // total, so running it again changes nothing. Example: PrijemCelkem '0' and VydajCelkem
        // '250' give Castka '250' and Smer 'Vydej'; PrijemCelkem '80' and VydajCelkem '0' give
        // Castka '80' and Smer 'Prijem'.
        Database.ExecuteSqlRaw(@"UPDATE ""PenezniDenikZaznamy"" SET ""Castka"" = CASE WHEN CAST(""PrijemCelkem"" AS REAL) > 0 THEN ""PrijemCelkem"" ELSE ""VydajCelkem"" END, ""Smer"" = CASE WHEN CAST(""VydajCelkem"" AS REAL) > 0 THEN 'Vydej' ELSE 'Prijem' END WHERE CAST(""Castka"" AS REAL) = 0 AND (CAST(""PrijemCelkem"" AS REAL) > 0 OR CAST(""VydajCelkem"" AS REAL) > 0);");
        // Each bank or cash document feeds at most one journal entry, just as the earlier index
        // allows at most one entry per small asset.
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PenezniDenikZaznamy_BankovniDokladId""
    ON ""PenezniDenikZaznamy"" (""BankovniDokladId"") WHERE ""BankovniDokladId"" IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PenezniDenikZaznamy_PokladniDokladId""
    ON ""PenezniDenikZaznamy"" (""PokladniDokladId"") WHERE ""PokladniDokladId"" IS NOT NULL;");

        // A journal entry recording an asset purchase is tied to that asset. The asset cannot be
        // deleted while the entry exists, the entry cannot be deleted on its own, and its asset
        // link cannot be changed or cleared.
        Database.ExecuteSqlRaw(@"CREATE TRIGGER IF NOT EXISTS ""TR_DrobnyMajetek_PreventDeleteWithJournal"" BEFORE DELETE ON ""DrobnyMajetek"" WHEN EXISTS (SELECT 1 FROM ""PenezniDenikZaznamy"" z WHERE z.""DrobnyMajetekId"" = OLD.""Id"") BEGIN SELECT RAISE(ABORT, 'Majetek se zápisem v peněžním deníku nelze smazat.'); END;");
        Database.ExecuteSqlRaw(@"CREATE TRIGGER IF NOT EXISTS ""TR_PenezniDenik_PreventAssetEntryDelete"" BEFORE DELETE ON ""PenezniDenikZaznamy"" WHEN OLD.""DrobnyMajetekId"" IS NOT NULL BEGIN SELECT RAISE(ABORT, 'Záznam pořízení majetku v peněžním deníku nelze samostatně smazat.'); END;");
        Database.ExecuteSqlRaw(@"CREATE TRIGGER IF NOT EXISTS ""TR_PenezniDenik_PreventAssetEntryUnlink"" BEFORE UPDATE OF ""DrobnyMajetekId"" ON ""PenezniDenikZaznamy"" WHEN OLD.""DrobnyMajetekId"" IS NOT NULL AND NEW.""DrobnyMajetekId"" IS NOT OLD.""DrobnyMajetekId"" BEGIN SELECT RAISE(ABORT, 'Vazbu pořízení majetku na peněžní deník nelze odstranit.'); END;");

        // Předkontace se stejnou zkratkou se nejprve sloučí do nejstaršího
        // záznamu (včetně odkazů), potom se teprve vytvoří unikátní index.
        SjednotitDuplicitniPredkontace();
        Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Predkontace_Zkratka"" ON ""Predkontace"" (""Zkratka"");");

        // The default predkontace are ensured after the unique index, so each shortcut looked up
        // below exists at most once. Single still throws if a shortcut is missing.
        PredkontaceSluzba.ZajistitVychoziPredkontace(this);

        // Nedaňové doklady navazují na interní systémové předkontace.
        ZajistitSystemovyTypZauctovaniBanky(
            "Přijatý přeplatek / omylná platba (nedaňové)", "Příjem", "PREPLATEK-P");
        ZajistitSystemovyTypZauctovaniBanky(
            "Vrácení přeplatku zákazníkovi (nedaňové)", "Výdaj", "PREPLATEK-V");

        // Typ pro vratku od finančního úřadu musí mít explicitní vazbu na
        // systémovou předkontaci.
        var predkontaceVratkyFU = Predkontace.Single(p => p.Zkratka == "FU-VRATKA");
        // The FU-VRATKA type is matched by name and direction and is created or repaired as in
        // ZajistitSystemovyTypZauctovaniBanky. Here SingleOrDefault is used, which throws if two
        // matching types exist.
        var typVratkyFU = TypyZauctovaniBanky.SingleOrDefault(t =>
            t.Nazev == "Vratka od finančního úřadu" && t.Smer == "Příjem");
        if (typVratkyFU == null)
        {
            TypyZauctovaniBanky.Add(new TypZauctovaniBanky
            {
                Nazev = "Vratka od finančního úřadu",
                Smer = "Příjem",
                PredkontaceId = predkontaceVratkyFU.Id,
                JeSystemovy = true
            });
            SaveChanges();
        }
        else if (typVratkyFU.PredkontaceId != predkontaceVratkyFU.Id || !typVratkyFU.JeSystemovy)
        {
            typVratkyFU.PredkontaceId = predkontaceVratkyFU.Id;
            typVratkyFU.JeSystemovy = true;
            SaveChanges();
        }

        // Peněžní deník je při otevření databáze znovu synchronizován z
        // existujících agendových dokladů.
        SoubezneZmenySluzba.ZaznamenatRazitkoSouboru(ZiskatCestuSouboruDatabaze());
        _razitkoSouboruPriNacteniUtc = SoubezneZmenySluzba.ZiskatRazitkoSouboruUtc(ZiskatCestuSouboruDatabaze());
        _inicializuji = false;
        // _inicializuji is cleared so the journal synchronization's saves take the full
        // SaveChanges path: OveritZapis with its trial limits, the external-change check and
        // conflict retries. It is set back afterwards because Inicializovat clears it again in its
        // own finally.
        try
        {
            PenezniDenikSluzba.SynchronizovatVsechnyDoklady(this);
        }
        finally
        {
            _inicializuji = true;
        }
    }

    /// <summary>
    /// Adds one default template for a document type only when that type has no template at all,
    /// and saves it at once.
    /// </summary>
    private void ZajistitVychoziTiskovouSablonu(string typDokladu, string nazev, string nadpis)
    {
        if (TiskoveSablony.Any(s => s.TypDokladu == typDokladu))
        {
            return;
        }

        TiskoveSablony.Add(new TiskovaSablona
        {
            Nazev = nazev,
            TypDokladu = typDokladu,
            NadpisDokladu = nadpis,
            JeVychozi = true
        });
        SaveChanges();
    }

    /// <summary>
    /// Finds or creates a system bank posting type by name and direction and points it at the
    /// system predkontace with the given shortcut; Single requires that shortcut to exist exactly
    /// once. An existing type with a different link or with the system flag off is corrected. A
    /// type that is already correct causes no save.
    /// </summary>
    private void ZajistitSystemovyTypZauctovaniBanky(string nazev, string smer, string zkratkaPredkontace)
    {
        var predkontace = Predkontace.Single(p => p.Zkratka == zkratkaPredkontace);
        var typ = TypyZauctovaniBanky.FirstOrDefault(t => t.Nazev == nazev && t.Smer == smer);
        if (typ == null)
        {
            TypyZauctovaniBanky.Add(new TypZauctovaniBanky
            {
                Nazev = nazev,
                Smer = smer,
                PredkontaceId = predkontace.Id,
                JeSystemovy = true
            });
            SaveChanges();
            return;
        }

        if (typ.PredkontaceId != predkontace.Id || !typ.JeSystemovy)
        {
            typ.PredkontaceId = predkontace.Id;
            typ.JeSystemovy = true;
            SaveChanges();
        }
    }

    /// <summary>
    /// Merges predkontace rows that share a shortcut into the row with the lowest Id, comparing
    /// ordinally, so shortcuts that differ only in case are not merged. Example: Ids 3, 7 and 9
    /// share a shortcut, so references to 7 and 9 in the six tables move to 3, then rows 7 and 9
    /// are deleted. If any of the three was a system row, 3 becomes a system row.
    /// </summary>
    private void SjednotitDuplicitniPredkontace()
    {
        // Loaded untracked and grouped in memory. The raw SQL below changes rows behind the
        // context's back, so no tracked copy is left stale.
        var duplicitnaTrojice = Predkontace.AsNoTracking().ToList()
            .GroupBy(p => p.Zkratka, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .ToList();

        var odkazy = new[]
        {
            "TypyZauctovaniBanky", "VydaneFaktury", "PrijateFaktury",
            "BankovniDoklady", "PokladniDoklady", "PenezniDenikZaznamy"
        };

        foreach (var skupina in duplicitnaTrojice)
        {
            var zaznamy = skupina.OrderBy(p => p.Id).ToList();
            var ponechaneId = zaznamy[0].Id;

            if (zaznamy.Any(p => p.JeSystemovy))
            {
                Database.ExecuteSqlRaw(
                    "UPDATE \"Predkontace\" SET \"JeSystemovy\" = 1 WHERE \"Id\" = {0};", ponechaneId);
            }

            foreach (var duplicitni in zaznamy.Skip(1))
            {
                foreach (var nazevTabulky in odkazy)
                {
                    // The table names come from the fixed array and are spliced into the text. The
                    // doubled braces survive interpolation as {0} and {1}, which ExecuteSqlRaw
                    // turns into parameters for the two Ids.
                    Database.ExecuteSqlRaw(
                        $"UPDATE \"{nazevTabulky}\" SET \"PredkontaceId\" = {{0}} WHERE \"PredkontaceId\" = {{1}};",
                        ponechaneId, duplicitni.Id);
                }

                Database.ExecuteSqlRaw("DELETE FROM \"Predkontace\" WHERE \"Id\" = {0};", duplicitni.Id);
            }
        }
    }

    /// <summary>
    /// Copies each invoice flagged JeVzor into VzoryFaktur as a serialized template named after the
    /// invoice number. The old invoice and its items are removed unless it shows use as a real
    /// document: a positive paid total, a payment date, or a linked bank or stock document. A used
    /// invoice stays in place alongside its copied template, and a later run adds no second copy
    /// of it. One SaveChanges at the end commits everything.
    /// </summary>
    private void PrevestStareVzoryFaktur()
    {
        var vzory = VydaneFaktury
            .Include(f => f.Polozky)
            .Where(f => f.JeVzor)
            .ToList();

        foreach (var faktura in vzory)
        {
            var nazevVzoru = "Vzor faktury " + faktura.CisloDokladu;
            var dataVzoru = VzorFakturySluzba.Serializovat(faktura);
            if (!VzoryFaktur.Any(v => v.Nazev == nazevVzoru && v.DataJson == dataVzoru))
            {
                VzoryFaktur.Add(new VzorFaktury
                {
                    Nazev = nazevVzoru,
                    DataJson = dataVzoru
                });
            }

            var primeBeznaFakturaPouzilaVzor = faktura.UhrazenoCelkem > 0m ||
                faktura.DatumUhrady != null ||
                BankovniDoklady.Any(b => b.VydanaFakturaId == faktura.Id) ||
                SkladoveDoklady.Any(s => s.VydanaFakturaId == faktura.Id);
            if (primeBeznaFakturaPouzilaVzor) continue;

            // The items are removed explicitly together with the invoice in this tracked batch.
            if (faktura.Polozky.Count > 0) PolozkyVydaneFaktury.RemoveRange(faktura.Polozky);
            VydaneFaktury.Remove(faktura);
        }

        // Saves with _inicializuji set, so the deletions bypass the licence checks. When no
        // templates are found, nothing is saved.
        if (vzory.Count > 0) SaveChanges();
    }

    /// <summary>
    /// Adds a column when the table lacks it and returns true only when this call added it. The
    /// definition is spliced into the ALTER text unquoted, so it must be one of the listed strings
    /// or ArgumentException is thrown. Table and column names are quoted, with any embedded quotes
    /// doubled. The existence test ignores case.
    /// </summary>
    private bool DoplnitSloupecPokudChybi(string tabulka, string sloupec, string definice)
    {
        // Povoleny jsou pouze známé definice sloupců.
        var sloupceDoTabulky = new HashSet<string> {
            "BLOB NULL", "TEXT NULL", "INTEGER NULL", "INTEGER NOT NULL DEFAULT 2026",
            "TEXT NOT NULL DEFAULT 'Rucni'", "TEXT NOT NULL DEFAULT 'Arial'",
            "INTEGER NOT NULL DEFAULT 0", "INTEGER NOT NULL DEFAULT 1",
            "INTEGER NOT NULL DEFAULT 9", "TEXT NOT NULL DEFAULT 'ks'",
            "INTEGER NOT NULL DEFAULT 110", "INTEGER NOT NULL DEFAULT 21",
            "TEXT NOT NULL DEFAULT 'DHM-2026-001'", "TEXT NOT NULL DEFAULT 'HodnotyTucne'",
            "TEXT NOT NULL DEFAULT ''", "TEXT NOT NULL DEFAULT 'Hmotný'",
            "TEXT NOT NULL DEFAULT 'Prijem'", "TEXT NOT NULL DEFAULT '2026-01-01'",
            "TEXT NOT NULL DEFAULT 'Aktivní'", "TEXT NOT NULL DEFAULT 'Přijato'",
            "TEXT NOT NULL DEFAULT '#374151'", "TEXT NOT NULL DEFAULT 'Vychozi'",
            "TEXT NOT NULL DEFAULT '0'", "TEXT NOT NULL DEFAULT 'Prijemka'",
            "TEXT NOT NULL DEFAULT 'Servisní zakázka'", "TEXT NOT NULL DEFAULT 'PodTabulkouVlevo'",
            "TEXT NOT NULL DEFAULT 'KlasickeVedleSebe'", "TEXT NOT NULL DEFAULT 'PouzeVodorovne'",
            "TEXT NOT NULL DEFAULT 'PuvodniPozice'",
            "TEXT DEFAULT 'Tento doklad slouží zároveň jako dodací list a kupní smlouva. Odběratel potvrzuje převzetí zboží / služeb v bezvadném stavu.'"
        };
        if (!sloupceDoTabulky.Contains(definice))
        {
            throw new ArgumentException("Nepodporovaná definice databázového sloupce.", nameof(definice));
        }

        var existujeSloupecStejnehoNazvu = Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS Value FROM pragma_table_info({0}) WHERE name = {1} COLLATE NOCASE",
            tabulka, sloupec).Single();

        if (existujeSloupecStejnehoNazvu > 0)
        {
            return false;
        }

        var bezpecnaTabulka = tabulka.Replace("\"", "\"\"");
        var bezpecnySloupec = sloupec.Replace("\"", "\"\"");
        try
        {
            // Přidejte chybějící sloupec do tabulky
            Database.ExecuteSqlRaw($"ALTER TABLE \"{bezpecnaTabulka}\" ADD COLUMN \"{bezpecnySloupec}\" {definice};");
            // True tells callers such as the ZobrazitDolozku step that this call created the
            // column. The catch below returns false instead for error code 1 when the message
            // reports a duplicate column name.
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 &&
                                         ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
        {
            // Zvládne i souběžného uživatele
            return false;
        }
    }
}
