/*
 * Declares, for EF Core migrations, the tables, columns, keys, indexes and relationships of the
 * UcetniDatabaze context on SQLite. When a new migration is added, EF Core compares this model
 * with the one built from the current context, and the difference becomes that migration's schema
 * changes. BuildModel works in three passes over one shared modelBuilder: first every entity's
 * columns, key and table name, then the relationships declared from the dependent side, and last
 * the collection navigations on the invoice and order parents. Calling Entity again with a name
 * already used extends the same entity type rather than making a new one, so the later blocks add
 * to the earlier ones. Suppressing CS0219, CS0612 and CS0618 keeps unused-local and
 * obsolete-member warnings from surfacing for the calls below.
 */
#pragma warning disable 219, 612, 618
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;

namespace Účetní.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this model to the UcetniDatabaze context, which is how
    /// migration commands for that context pick this class.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Účetní.Databaze.UcetniDatabaze))]
    internal class UcetniDatabazeModelSnapshot : global::Microsoft.EntityFrameworkCore.Infrastructure.ModelSnapshot
    {
        /// <summary>
        /// Editing the model here changes only what the next migration is diffed against, not the
        /// database itself, so the schema and this model can drift apart if they are changed
        /// separately.
        /// </summary>
        protected override void BuildModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The ProductVersion annotation records the EF Core version that wrote this model; it
            // adds nothing to the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            // BankovniDoklad is the only entity here with HasMaxLength limits and the only one
            // with a decimal(18,2) column type; every other decimal below is stored as TEXT.
            modelBuilder.Entity("Účetní.Modely.BankovniDoklad", b =>
                {
                    // With an INTEGER key and ValueGeneratedOnAdd, SQLite assigns the value on
                    // insert: a new entity is saved with Id 0 left out of the INSERT, and EF reads
                    // the assigned number back after SaveChanges. Every Id in this model follows
                    // this pattern.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // SQLite does not enforce the 18 and the 2 in this declared type, so the
                    // database neither rounds nor rejects an amount with more than two decimal
                    // places.
                    b.Property<decimal>("Castka")
                        .HasColumnType("decimal(18,2)");

                    // IsRequired makes the column NOT NULL. The maximum length is model metadata
                    // only: SQLite does not enforce it and EF Core does not check it on save, so a
                    // 25-character value is still stored.
                    b.Property<string>("CisloDokladu")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // The SQLite provider writes DateTime as text that starts with year, month and
                    // day, so ordering and range filters compare strings and still come out in
                    // date order.
                    b.Property<DateTime>("DatumUhrady")
                        .HasColumnType("TEXT");

                    b.Property<string>("KonstantniSymbol")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // KontaktId, PredkontaceId, PrijataFakturaId and VydanaFakturaId are plain
                    // nullable integers: no relationship block below names BankovniDoklad, so
                    // there is no foreign key, index or navigation for them, and deleting the
                    // contact, template or invoice they point to leaves the number here unchanged.
                    b.Property<int?>("KontaktId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NazevProtiuctu")
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<int?>("PredkontaceId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("PrijataFakturaId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Protiucet")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Smer is NOT NULL with no check constraint, so the database accepts any text
                    // up to whatever the application writes; the allowed values live only in the
                    // code that sets it.
                    b.Property<string>("Smer")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("SpecifickySymbol")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // No index covers UcetniRok here or in any other table of this model, so a
                    // filter on the year reads the whole table.
                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    b.Property<string>("VariabilniSymbol")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<int?>("VydanaFakturaId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ZpravaProPrijemce")
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The second argument is the schema, which is left null because SQLite has no
                    // schemas. The table name is fixed here, so renaming the class does not rename
                    // the table.
                    b.ToTable("BankovniDoklady", (string)null);
                });

            // CiselnaRada has no unique index on Agenda, UcetniRok or Prefix, so the database
            // accepts two rows with the same values in all of them.
            modelBuilder.Entity("Účetní.Modely.CiselnaRada", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Agenda")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A bool maps to an INTEGER column holding 0 or 1; the same holds for every
                    // bool column below.
                    b.Property<bool>("Aktivni")
                        .HasColumnType("INTEGER");

                    // AktualniCislo and PocetMist are non-null integers, so a row saved without
                    // setting them stores 0.
                    b.Property<int>("AktualniCislo")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Nazev")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("PocetMist")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Prefix")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("CiselneRady", (string)null);
                });

            // Kontakt maps to the table Adresar, so raw SQL must use that name. Ico, Nazev, Ulice,
            // Mesto, Psc and Skupina are NOT NULL; banking, tax and contact columns may be null.
            // No index exists on Ico, so two rows with the same Ico are accepted.
            modelBuilder.Entity("Účetní.Modely.Kontakt", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CisloUctu")
                        .HasColumnType("TEXT");

                    b.Property<string>("Dic")
                        .HasColumnType("TEXT");

                    // The three addresses are separate nullable columns; a fourth would need a new
                    // property and a migration.
                    b.Property<string>("Email1")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email2")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email3")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ico")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("JePlatceDph")
                        .HasColumnType("INTEGER");

                    b.Property<string>("KodBanky")
                        .HasColumnType("TEXT");

                    b.Property<string>("Mesto")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // MoneyGuid is nullable TEXT with no index or uniqueness, so lookups by it
                    // scan the table and duplicates are accepted.
                    b.Property<string>("MoneyGuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nazev")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Psc")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Skupina")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefon")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ulice")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // This key is the target of the Kontakt relationships from PenezniDenik,
                    // PokladniDoklad and PrijataObjednavka declared below.
                    b.HasKey("Id");

                    b.ToTable("Adresar", (string)null);
                });

            // Nothing in this model limits MojeFirma to a single row; how many rows exist depends
            // on the code that inserts them.
            modelBuilder.Entity("Účetní.Modely.MojeFirma", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CisloUctu")
                        .HasColumnType("TEXT");

                    b.Property<string>("Dic")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    // Iban and Swift sit beside CisloUctu and KodBanky as independent nullable
                    // columns; the database derives none of them from the others.
                    b.Property<string>("Iban")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ico")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("JePlatceDph")
                        .HasColumnType("INTEGER");

                    b.Property<string>("KodBanky")
                        .HasColumnType("TEXT");

                    // LogoObrazek and RazitkoObrazek are nullable BLOBs. Loading a MojeFirma
                    // entity reads both images, because EF loads every mapped column unless a
                    // query projects only some of them.
                    b.Property<byte[]>("LogoObrazek")
                        .HasColumnType("BLOB");

                    b.Property<string>("Mesto")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Nazev")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Psc")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("RazitkoObrazek")
                        .HasColumnType("BLOB");

                    b.Property<string>("Swift")
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefon")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ulice")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Both defaults are integers, so a fractional value such as 12.5 cannot be
                    // stored in VychoziSazbaDph.
                    b.Property<int>("VychoziSazbaDph")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VychoziSplatnostDny")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Web")
                        .HasColumnType("TEXT");

                    b.Property<string>("ZapisVRejstriku")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("MojeFirma", (string)null);
                });

            // PenezniDenik maps to PenezniDenikZaznamy. Its two indexes back the foreign keys to
            // Kontakt and Predkontace that are declared further down.
            modelBuilder.Entity("Účetní.Modely.PenezniDenik", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CisloDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<bool>("JeDanovy")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("KontaktId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Popis")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("PredkontaceId")
                        .HasColumnType("INTEGER");

                    // The SQLite provider stores decimal as TEXT to keep full decimal precision
                    // that a REAL column would lose. PrijemCelkem and VydajCelkem are both
                    // non-null, so every row holds a value in each, zero included.
                    b.Property<decimal>("PrijemCelkem")
                        .HasColumnType("TEXT");

                    // SloupecDeniku is stored on the row itself, apart from the column of the same
                    // name on Predkontace, so changing a template later does not change rows
                    // already stored here.
                    b.Property<string>("SloupecDeniku")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("VydajCelkem")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // These indexes serve lookups by contact or template and the foreign-key check
                    // when a referenced row is deleted.
                    b.HasIndex("KontaktId");

                    b.HasIndex("PredkontaceId");

                    b.ToTable("PenezniDenikZaznamy", (string)null);
                });

            // Unlike BankovniDoklad, PokladniDoklad has no length limits, stores Castka as TEXT,
            // and its KontaktId and PredkontaceId are real foreign keys with indexes.
            modelBuilder.Entity("Účetní.Modely.PokladniDoklad", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Castka")
                        .HasColumnType("TEXT");

                    b.Property<string>("CisloDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DatumUhrady")
                        .HasColumnType("TEXT");

                    // JmenoOsoby and KontaktId are both nullable and independent, so a row may
                    // have either, both or neither.
                    b.Property<string>("JmenoOsoby")
                        .HasColumnType("TEXT");

                    b.Property<int?>("KontaktId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Popis")
                        .HasColumnType("TEXT");

                    b.Property<int?>("PredkontaceId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Smer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    b.Property<string>("VariabilniSymbol")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KontaktId");

                    b.HasIndex("PredkontaceId");

                    b.ToTable("PokladniDoklady", (string)null);
                });

            // The amount columns are stored, not computed: the database does not tie them to
            // Mnozstvi, CenaZaJednotkuBezDph or SazbaDph. A row with Mnozstvi 3,
            // CenaZaJednotkuBezDph 100 and CelkemBezDph 0 is accepted, so the code that writes
            // items must keep the totals consistent.
            modelBuilder.Entity("Účetní.Modely.PolozkaPrijateFaktury", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("CastkaDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemBezDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemSDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CenaZaJednotkuBezDph")
                        .HasColumnType("TEXT");

                    b.Property<string>("Jednotka")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Mnozstvi")
                        .HasColumnType("TEXT");

                    b.Property<string>("Popis")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Poradi has no unique index together with PrijataFakturaId, so two items of
                    // one invoice may share a value. SQL returns rows in no set order, so code
                    // that needs the items in sequence must sort by Poradi.
                    b.Property<int>("Poradi")
                        .HasColumnType("INTEGER");

                    // A non-null int makes this relationship required; the cascade and the
                    // navigation are set further down.
                    b.Property<int>("PrijataFakturaId")
                        .HasColumnType("INTEGER");

                    // SazbaDph is a whole number on each item, set per row and not taken from the
                    // parent.
                    b.Property<int>("SazbaDph")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // This index speeds loading the items of one invoice and the cascade delete
                    // from PrijateFaktury.
                    b.HasIndex("PrijataFakturaId");

                    b.ToTable("PolozkyPrijateFaktury", (string)null);
                });

            // Order items have the same columns as invoice items, keyed to PrijataObjednavkaId
            // instead, with the same lack of checks on the amount columns.
            modelBuilder.Entity("Účetní.Modely.PolozkaPrijateObjednavky", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("CastkaDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemBezDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemSDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CenaZaJednotkuBezDph")
                        .HasColumnType("TEXT");

                    b.Property<string>("Jednotka")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Mnozstvi")
                        .HasColumnType("TEXT");

                    b.Property<string>("Popis")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Poradi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrijataObjednavkaId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SazbaDph")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("PrijataObjednavkaId");

                    b.ToTable("PolozkyPrijateObjednavky", (string)null);
                });

            // Issued-invoice items repeat the same column set, keyed to VydanaFakturaId, with a
            // matching index and cascade.
            modelBuilder.Entity("Účetní.Modely.PolozkaVydaneFaktury", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("CastkaDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemBezDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemSDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CenaZaJednotkuBezDph")
                        .HasColumnType("TEXT");

                    b.Property<string>("Jednotka")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Mnozstvi")
                        .HasColumnType("TEXT");

                    b.Property<string>("Popis")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Poradi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SazbaDph")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VydanaFakturaId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("VydanaFakturaId");

                    b.ToTable("PolozkyVydaneFaktury", (string)null);
                });

            // Predkontace is referenced through foreign keys only by PenezniDenik and
            // PokladniDoklad; the PredkontaceId columns on BankovniDoklad, PrijataFaktura and
            // VydanaFaktura are plain integers.
            modelBuilder.Entity("Účetní.Modely.Predkontace", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktivni")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("JeDanovy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Nazev")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PravidloBanka is the only nullable text here; Zkratka is required but has no
                    // unique index, so two templates may share it.
                    b.Property<string>("PravidloBanka")
                        .HasColumnType("TEXT");

                    b.Property<string>("SloupecDeniku")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TypPohybu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Zkratka")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Predkontace", (string)null);
                });

            // The Dodavatel columns are held on the invoice row, so changing a Kontakt does not
            // alter invoices already stored. KontaktId and PredkontaceId have no foreign key or
            // index. CelkemBezDph, CelkemDph and CelkemSDph are stored apart from the items, and
            // the database does not sum Polozky into them.
            modelBuilder.Entity("Účetní.Modely.PrijataFaktura", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("CelkemBezDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemSDph")
                        .HasColumnType("TEXT");

                    b.Property<string>("CisloDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CisloUhradovehoDokladu")
                        .HasColumnType("TEXT");

                    // DatumPrijeti, DatumSplatnosti and DatumVystaveni are non-null; DatumUhrady
                    // and DatumZdanitelnehoPlneni are nullable and stay NULL until set.
                    b.Property<DateTime>("DatumPrijeti")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DatumSplatnosti")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DatumUhrady")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DatumVystaveni")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DatumZdanitelnehoPlneni")
                        .HasColumnType("TEXT");

                    b.Property<string>("DodavatelDic")
                        .HasColumnType("TEXT");

                    b.Property<string>("DodavatelIco")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DodavatelMesto")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DodavatelNazev")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DodavatelPsc")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DodavatelUlice")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // EvidencniCisloDokladu and CisloDokladu are two separate required numbers,
                    // and neither one is unique in the database.
                    b.Property<string>("EvidencniCisloDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FormaUhrady")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("KonstantniSymbol")
                        .HasColumnType("TEXT");

                    b.Property<int?>("KontaktId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MoneyGuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("Popis")
                        .HasColumnType("TEXT");

                    b.Property<string>("Poznamka")
                        .HasColumnType("TEXT");

                    b.Property<int?>("PredkontaceId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TypDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    // UhrazenoCelkem is non-null and DatumUhrady is nullable; the database does
                    // not link them, so any pairing of the two values is accepted.
                    b.Property<decimal>("UhrazenoCelkem")
                        .HasColumnType("TEXT");

                    b.Property<string>("VariabilniSymbol")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("PrijateFaktury", (string)null);
                });

            // Unlike the invoice tables, PrijataObjednavka has a real, indexed foreign key to
            // Kontakt, declared below; the Odberatel columns are still held on the row itself.
            modelBuilder.Entity("Účetní.Modely.PrijataObjednavka", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("CelkemBezDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemSDph")
                        .HasColumnType("TEXT");

                    b.Property<string>("CisloDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DatumDodani is nullable, while DatumVystaveni is required.
                    b.Property<DateTime?>("DatumDodani")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DatumVystaveni")
                        .HasColumnType("TEXT");

                    b.Property<int?>("KontaktId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OdberatelDic")
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelIco")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelMesto")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelNazev")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelPsc")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelUlice")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Poznamka")
                        .HasColumnType("TEXT");

                    // Stav is NOT NULL free text with no check constraint; the set of states
                    // exists only in the code.
                    b.Property<string>("Stav")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    b.Property<string>("VariabilniSymbol")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KontaktId");

                    b.ToTable("PrijateObjednavky", (string)null);
                });

            // The Odberatel columns are held on the invoice row, and KontaktId and PredkontaceId
            // are plain integers with no foreign key or index, as on PrijataFaktura.
            modelBuilder.Entity("Účetní.Modely.VydanaFaktura", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("CelkemBezDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemDph")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CelkemSDph")
                        .HasColumnType("TEXT");

                    b.Property<string>("CisloDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DatumSplatnosti")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DatumUhrady")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DatumVystaveni")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DatumZdanitelnehoPlneni")
                        .HasColumnType("TEXT");

                    b.Property<string>("FormaUhrady")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("KonstantniSymbol")
                        .HasColumnType("TEXT");

                    b.Property<int?>("KontaktId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OdberatelDic")
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelIco")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelMesto")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelNazev")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelPsc")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OdberatelUlice")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Poznamka")
                        .HasColumnType("TEXT");

                    b.Property<int?>("PredkontaceId")
                        .HasColumnType("INTEGER");

                    // TextNadPolozkami is nullable, so an invoice without this text stores NULL.
                    b.Property<string>("TextNadPolozkami")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypDokladu")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("UhrazenoCelkem")
                        .HasColumnType("TEXT");

                    b.Property<string>("VariabilniSymbol")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // VystavenoPlatcemDph is kept on each invoice, apart from
                    // MojeFirma.JePlatceDph, so changing the company setting later does not alter
                    // invoices already issued.
                    b.Property<bool>("VystavenoPlatcemDph")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("VydaneFaktury", (string)null);
                });

            // From here the blocks add relationships to entities declared above. WithMany()
            // without a name gives Kontakt and Predkontace no collection back to journal rows. The
            // keys are int?, so both links are optional, and with no OnDelete set EF's default for
            // optional links applies: deleting a tracked contact sets KontaktId to null on tracked
            // journal rows.
            modelBuilder.Entity("Účetní.Modely.PenezniDenik", b =>
                {
                    b.HasOne("Účetní.Modely.Kontakt", "Kontakt")
                        .WithMany()
                        .HasForeignKey("KontaktId");

                    b.HasOne("Účetní.Modely.Predkontace", "Predkontace")
                        .WithMany()
                        .HasForeignKey("PredkontaceId");

                    // Navigation marks Kontakt and Predkontace as the reference properties on the
                    // entity, so Include can load them with the row.
                    b.Navigation("Kontakt");

                    b.Navigation("Predkontace");
                });

            // PokladniDoklad gets the same optional links to Kontakt and Predkontace, with no
            // collections on the principals and the default delete behavior for optional keys.
            modelBuilder.Entity("Účetní.Modely.PokladniDoklad", b =>
                {
                    b.HasOne("Účetní.Modely.Kontakt", "Kontakt")
                        .WithMany()
                        .HasForeignKey("KontaktId");

                    b.HasOne("Účetní.Modely.Predkontace", "Predkontace")
                        .WithMany()
                        .HasForeignKey("PredkontaceId");

                    b.Navigation("Kontakt");

                    b.Navigation("Predkontace");
                });

            // The link is required, with cascade delete: deleting the PrijataFaktura with Id 7
            // deletes every PolozkyPrijateFaktury row whose PrijataFakturaId is 7, and EF also
            // deletes tracked items. An item removed from a tracked invoice's Polozky collection
            // becomes an orphan, and EF deletes it on save.
            modelBuilder.Entity("Účetní.Modely.PolozkaPrijateFaktury", b =>
                {
                    b.HasOne("Účetní.Modely.PrijataFaktura", "PrijataFaktura")
                        .WithMany("Polozky")
                        .HasForeignKey("PrijataFakturaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PrijataFaktura");
                });

            // Order items depend on their order in the same required, cascading way, so deleting
            // an order removes all of its items.
            modelBuilder.Entity("Účetní.Modely.PolozkaPrijateObjednavky", b =>
                {
                    b.HasOne("Účetní.Modely.PrijataObjednavka", "PrijataObjednavka")
                        .WithMany("Polozky")
                        .HasForeignKey("PrijataObjednavkaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PrijataObjednavka");
                });

            // Issued-invoice items cascade the same way from VydanaFaktura.
            modelBuilder.Entity("Účetní.Modely.PolozkaVydaneFaktury", b =>
                {
                    b.HasOne("Účetní.Modely.VydanaFaktura", "VydanaFaktura")
                        .WithMany("Polozky")
                        .HasForeignKey("VydanaFakturaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("VydanaFaktura");
                });

            // The order's link to Kontakt is optional with no collection on Kontakt; deleting a
            // tracked contact nulls KontaktId on tracked orders.
            modelBuilder.Entity("Účetní.Modely.PrijataObjednavka", b =>
                {
                    b.HasOne("Účetní.Modely.Kontakt", "Kontakt")
                        .WithMany()
                        .HasForeignKey("KontaktId");

                    b.Navigation("Kontakt");
                });

            // Polozky is the collection side of the relationship declared above with
            // WithMany("Polozky"); it is what Include on the invoice's Polozky loads.
            modelBuilder.Entity("Účetní.Modely.PrijataFaktura", b =>
                {
                    b.Navigation("Polozky");
                });

            // The collection on PrijataObjednavka pairs with the required link from
            // PolozkaPrijateObjednavky.
            modelBuilder.Entity("Účetní.Modely.PrijataObjednavka", b =>
                {
                    b.Navigation("Polozky");
                });

            // The collection on VydanaFaktura pairs with the required, cascading link from
            // PolozkaVydaneFaktury.
            modelBuilder.Entity("Účetní.Modely.VydanaFaktura", b =>
                {
                    b.Navigation("Polozky");
                });
#pragma warning restore 612, 618
        }
    }
}
