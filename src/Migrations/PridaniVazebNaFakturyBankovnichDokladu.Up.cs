/*
 * Creates the whole accounting schema in an empty SQLite database: the address book, pre-posting
 * rules, received and issued invoices, received orders, bank and cash documents, number series,
 * own-company details, the cash journal, and the item tables of invoices and orders. Tables that
 * others point to by foreign key are created before them, and the item tables come after their
 * parent documents. All indexes are built last, one for each column that carries a declared
 * foreign key. Money is kept as TEXT, except for the bank amount, and dates are kept as TEXT.
 * Flags are kept as INTEGER 0 or 1. Every table has an autoincrement integer Id as its key.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Účetní.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Účetní.Databaze.UcetniDatabaze))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261113210849_PridaniVazebNaFakturyBankovnichDokladu")]
    public partial class PridaniVazebNaFakturyBankovnichDokladu : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Contacts. Other tables refer to a row here by its Id through their KontaktId
            // columns. IČO, name, street, town, postcode and group are required. Tax id, bank
            // details, phone, the three e-mail slots and MoneyGuid may be null. JePlatceDph is a
            // bool stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "Adresar",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CisloUctu = table.Column<string>(type: "TEXT", nullable: true),
                    Dic = table.Column<string>(type: "TEXT", nullable: true),
                    Email1 = table.Column<string>(type: "TEXT", nullable: true),
                    Email2 = table.Column<string>(type: "TEXT", nullable: true),
                    Email3 = table.Column<string>(type: "TEXT", nullable: true),
                    Ico = table.Column<string>(type: "TEXT", nullable: false),
                    JePlatceDph = table.Column<bool>(type: "INTEGER", nullable: false),
                    KodBanky = table.Column<string>(type: "TEXT", nullable: true),
                    Mesto = table.Column<string>(type: "TEXT", nullable: false),
                    MoneyGuid = table.Column<string>(type: "TEXT", nullable: true),
                    Nazev = table.Column<string>(type: "TEXT", nullable: false),
                    Psc = table.Column<string>(type: "TEXT", nullable: false),
                    Skupina = table.Column<string>(type: "TEXT", nullable: false),
                    Telefon = table.Column<string>(type: "TEXT", nullable: true),
                    Ulice = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // With the Sqlite:Autoincrement annotation on Id, SQLite creates the key as
                    // INTEGER PRIMARY KEY AUTOINCREMENT. An id is then never handed out twice,
                    // even after the row with the highest id has been deleted.
                    table.PrimaryKey("PK_Adresar", x => x.Id);
                });

            // Pre-posting rules. Each row names the movement type (TypPohybu), the journal column
            // it posts to and whether it is tax-relevant. Aktivni hides a rule from new choices
            // without deleting it, so documents that already point to the rule keep a valid
            // reference.
            migrationBuilder.CreateTable(
                name: "Predkontace",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Aktivni = table.Column<bool>(type: "INTEGER", nullable: false),
                    JeDanovy = table.Column<bool>(type: "INTEGER", nullable: false),
                    Nazev = table.Column<string>(type: "TEXT", nullable: false),
                    PravidloBanka = table.Column<string>(type: "TEXT", nullable: true),
                    SloupecDeniku = table.Column<string>(type: "TEXT", nullable: false),
                    TypPohybu = table.Column<string>(type: "TEXT", nullable: false),
                    Zkratka = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Journal rows and cash documents refer to this key through their
                    // PredkontaceId foreign keys, which are declared further down.
                    table.PrimaryKey("PK_Predkontace", x => x.Id);
                });

            // Received invoices. The supplier's name, IČO, address and tax id are stored as text
            // on the invoice itself, so the printed supplier does not change when the contact
            // changes later. KontaktId and PredkontaceId are plain nullable integers. Net, VAT and
            // gross totals and UhrazenoCelkem are kept in the row alongside the items. DatumUhrady
            // stays null until payment is recorded, and DatumZdanitelnehoPlneni is optional.
            migrationBuilder.CreateTable(
                name: "PrijateFaktury",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CelkemBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemSDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CisloDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    CisloUhradovehoDokladu = table.Column<string>(type: "TEXT", nullable: true),
                    DatumPrijeti = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DatumSplatnosti = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DatumUhrady = table.Column<DateTime?>(type: "TEXT", nullable: true),
                    DatumVystaveni = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DatumZdanitelnehoPlneni = table.Column<DateTime?>(type: "TEXT", nullable: true),
                    DodavatelDic = table.Column<string>(type: "TEXT", nullable: true),
                    DodavatelIco = table.Column<string>(type: "TEXT", nullable: false),
                    DodavatelMesto = table.Column<string>(type: "TEXT", nullable: false),
                    DodavatelNazev = table.Column<string>(type: "TEXT", nullable: false),
                    DodavatelPsc = table.Column<string>(type: "TEXT", nullable: false),
                    DodavatelUlice = table.Column<string>(type: "TEXT", nullable: false),
                    EvidencniCisloDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    FormaUhrady = table.Column<string>(type: "TEXT", nullable: false),
                    KonstantniSymbol = table.Column<string>(type: "TEXT", nullable: true),
                    KontaktId = table.Column<int?>(type: "INTEGER", nullable: true),
                    MoneyGuid = table.Column<string>(type: "TEXT", nullable: true),
                    Popis = table.Column<string>(type: "TEXT", nullable: true),
                    Poznamka = table.Column<string>(type: "TEXT", nullable: true),
                    PredkontaceId = table.Column<int?>(type: "INTEGER", nullable: true),
                    TypDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    UcetniRok = table.Column<int>(type: "INTEGER", nullable: false),
                    UhrazenoCelkem = table.Column<decimal>(type: "TEXT", nullable: false),
                    VariabilniSymbol = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Unlike the order, cash and journal tables, this table's constraints declare
                    // no foreign key for KontaktId or PredkontaceId. The database therefore does
                    // not check those ids against Adresar or Predkontace.
                    table.PrimaryKey("PK_PrijateFaktury", x => x.Id);
                });

            // Received orders. The customer is stored as text, like the suppliers of received
            // invoices, and may also be linked to a contact. Stav is a required text status; the
            // invoice editor sets it to "Vyřízená" when it invoices the order.
            migrationBuilder.CreateTable(
                name: "PrijateObjednavky",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CelkemBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemSDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CisloDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    DatumDodani = table.Column<DateTime?>(type: "TEXT", nullable: true),
                    DatumVystaveni = table.Column<DateTime>(type: "TEXT", nullable: false),
                    KontaktId = table.Column<int?>(type: "INTEGER", nullable: true),
                    OdberatelDic = table.Column<string>(type: "TEXT", nullable: true),
                    OdberatelIco = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelMesto = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelNazev = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelPsc = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelUlice = table.Column<string>(type: "TEXT", nullable: false),
                    Poznamka = table.Column<string>(type: "TEXT", nullable: true),
                    Stav = table.Column<string>(type: "TEXT", nullable: false),
                    UcetniRok = table.Column<int>(type: "INTEGER", nullable: false),
                    VariabilniSymbol = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // The order's key is the principal of
                    // PolozkyPrijateObjednavky.PrijataObjednavkaId.
                    table.PrimaryKey("PK_PrijateObjednavky", x => x.Id);
                    // No onDelete is given, so the constraint is created with NO ACTION. While
                    // SQLite enforces foreign keys, deleting a contact that an order still
                    // references is refused. The KontaktId is not cleared.
                    table.ForeignKey(
                        name: "FK_PrijateObjednavky_Adresar_KontaktId",
                        column: x => x.KontaktId,
                        principalTable: "Adresar",
                        principalColumn: "Id");
                });

            // Issued invoices, laid out like received invoices but with customer fields instead of
            // supplier fields. TextNadPolozkami is an optional text printed before the items.
            // VystavenoPlatcemDph records whether the invoice was issued as a VAT payer; the
            // editor window always stores false here.
            migrationBuilder.CreateTable(
                name: "VydaneFaktury",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CelkemBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemSDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CisloDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    DatumSplatnosti = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DatumUhrady = table.Column<DateTime?>(type: "TEXT", nullable: true),
                    DatumVystaveni = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DatumZdanitelnehoPlneni = table.Column<DateTime?>(type: "TEXT", nullable: true),
                    FormaUhrady = table.Column<string>(type: "TEXT", nullable: false),
                    KonstantniSymbol = table.Column<string>(type: "TEXT", nullable: true),
                    KontaktId = table.Column<int?>(type: "INTEGER", nullable: true),
                    OdberatelDic = table.Column<string>(type: "TEXT", nullable: true),
                    OdberatelIco = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelMesto = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelNazev = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelPsc = table.Column<string>(type: "TEXT", nullable: false),
                    OdberatelUlice = table.Column<string>(type: "TEXT", nullable: false),
                    Poznamka = table.Column<string>(type: "TEXT", nullable: true),
                    PredkontaceId = table.Column<int?>(type: "INTEGER", nullable: true),
                    TextNadPolozkami = table.Column<string>(type: "TEXT", nullable: true),
                    TypDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    UcetniRok = table.Column<int>(type: "INTEGER", nullable: false),
                    UhrazenoCelkem = table.Column<decimal>(type: "TEXT", nullable: false),
                    VariabilniSymbol = table.Column<string>(type: "TEXT", nullable: false),
                    VystavenoPlatcemDph = table.Column<bool>(type: "INTEGER", nullable: false),
                },
                constraints: table =>
                {
                    // As with received invoices, KontaktId and PredkontaceId get no foreign key
                    // entry in this table's constraints.
                    table.PrimaryKey("PK_VydaneFaktury", x => x.Id);
                });

            // Bank statement lines. Smer gives the direction of the payment. PrijataFakturaId and
            // VydanaFakturaId can tie a line to the invoice it pays; both are nullable, so a line
            // may pay no invoice. These are the only columns in this migration given maxLength.
            // SQLite does not enforce such lengths on TEXT columns.
            migrationBuilder.CreateTable(
                name: "BankovniDoklady",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Castka = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CisloDokladu = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DatumUhrady = table.Column<DateTime>(type: "TEXT", nullable: false),
                    KonstantniSymbol = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    KontaktId = table.Column<int?>(type: "INTEGER", nullable: true),
                    NazevProtiuctu = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    PredkontaceId = table.Column<int?>(type: "INTEGER", nullable: true),
                    PrijataFakturaId = table.Column<int?>(type: "INTEGER", nullable: true),
                    Protiucet = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Smer = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    SpecifickySymbol = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    UcetniRok = table.Column<int>(type: "INTEGER", nullable: false),
                    VariabilniSymbol = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    VydanaFakturaId = table.Column<int?>(type: "INTEGER", nullable: true),
                    ZpravaProPrijemce = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                },
                constraints: table =>
                {
                    // No foreign key is declared for KontaktId, PredkontaceId or either invoice
                    // id. These columns also get no index among those created at the end.
                    table.PrimaryKey("PK_BankovniDoklady", x => x.Id);
                });

            // Number series. A row holds a Prefix, a digit count PocetMist and a running counter
            // AktualniCislo for one Agenda and one accounting year. The invoice editor looks up
            // the series "VydanaFaktura" by year to preview a number and to assign one. There is
            // no unique constraint on Agenda and UcetniRok, so nothing in the schema prevents two
            // series for the same pair.
            migrationBuilder.CreateTable(
                name: "CiselneRady",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Agenda = table.Column<string>(type: "TEXT", nullable: false),
                    Aktivni = table.Column<bool>(type: "INTEGER", nullable: false),
                    AktualniCislo = table.Column<int>(type: "INTEGER", nullable: false),
                    Nazev = table.Column<string>(type: "TEXT", nullable: false),
                    PocetMist = table.Column<int>(type: "INTEGER", nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", nullable: false),
                    UcetniRok = table.Column<int>(type: "INTEGER", nullable: false),
                },
                constraints: table =>
                {
                    // The series key is not referenced by any foreign key in this migration.
                    table.PrimaryKey("PK_CiselneRady", x => x.Id);
                });

            // The user's own company details. Logo and stamp images are stored as BLOBs in the
            // row. VychoziSazbaDph and VychoziSplatnostDny are integer defaults for the VAT rate
            // and the number of days until an invoice is due.
            migrationBuilder.CreateTable(
                name: "MojeFirma",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CisloUctu = table.Column<string>(type: "TEXT", nullable: true),
                    Dic = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Iban = table.Column<string>(type: "TEXT", nullable: true),
                    Ico = table.Column<string>(type: "TEXT", nullable: false),
                    JePlatceDph = table.Column<bool>(type: "INTEGER", nullable: false),
                    KodBanky = table.Column<string>(type: "TEXT", nullable: true),
                    LogoObrazek = table.Column<byte[]>(type: "BLOB", nullable: true),
                    Mesto = table.Column<string>(type: "TEXT", nullable: false),
                    Nazev = table.Column<string>(type: "TEXT", nullable: false),
                    Psc = table.Column<string>(type: "TEXT", nullable: false),
                    RazitkoObrazek = table.Column<byte[]>(type: "BLOB", nullable: true),
                    Swift = table.Column<string>(type: "TEXT", nullable: true),
                    Telefon = table.Column<string>(type: "TEXT", nullable: true),
                    Ulice = table.Column<string>(type: "TEXT", nullable: false),
                    VychoziSazbaDph = table.Column<int>(type: "INTEGER", nullable: false),
                    VychoziSplatnostDny = table.Column<int>(type: "INTEGER", nullable: false),
                    Web = table.Column<string>(type: "TEXT", nullable: true),
                    ZapisVRejstriku = table.Column<string>(type: "TEXT", nullable: true),
                },
                constraints: table =>
                {
                    // Nothing in this migration references MojeFirma, and the schema sets no limit
                    // on how many rows it holds.
                    table.PrimaryKey("PK_MojeFirma", x => x.Id);
                });

            // Cash journal. Each row holds one income total and one expense total, the journal
            // column and a tax-relevant flag. The row carries its own SloupecDeniku and JeDanovy
            // values next to PredkontaceId, so the rule's values are also stored on the journal
            // row.
            migrationBuilder.CreateTable(
                name: "PenezniDenikZaznamy",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CisloDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    Datum = table.Column<DateTime>(type: "TEXT", nullable: false),
                    JeDanovy = table.Column<bool>(type: "INTEGER", nullable: false),
                    KontaktId = table.Column<int?>(type: "INTEGER", nullable: true),
                    Popis = table.Column<string>(type: "TEXT", nullable: false),
                    PredkontaceId = table.Column<int?>(type: "INTEGER", nullable: true),
                    PrijemCelkem = table.Column<decimal>(type: "TEXT", nullable: false),
                    SloupecDeniku = table.Column<string>(type: "TEXT", nullable: false),
                    UcetniRok = table.Column<int>(type: "INTEGER", nullable: false),
                    VydajCelkem = table.Column<decimal>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Journal rows are found by document number (CisloDokladu), not by a foreign
                    // key to a document table.
                    table.PrimaryKey("PK_PenezniDenikZaznamy", x => x.Id);
                    // NO ACTION again: while a journal row references a contact, deleting that
                    // contact is refused once foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_PenezniDenikZaznamy_Adresar_KontaktId",
                        column: x => x.KontaktId,
                        principalTable: "Adresar",
                        principalColumn: "Id");
                    // This constraint also keeps a referenced pre-posting rule from being deleted.
                    // Rules can still be switched off through Aktivni.
                    table.ForeignKey(
                        name: "FK_PenezniDenikZaznamy_Predkontace_PredkontaceId",
                        column: x => x.PredkontaceId,
                        principalTable: "Predkontace",
                        principalColumn: "Id");
                });

            // Cash receipts and payments. There is one amount in Castka, and Smer records whether
            // it is money in or out. The person can be named as free text in JmenoOsoby or linked
            // through KontaktId.
            migrationBuilder.CreateTable(
                name: "PokladniDoklady",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Castka = table.Column<decimal>(type: "TEXT", nullable: false),
                    CisloDokladu = table.Column<string>(type: "TEXT", nullable: false),
                    DatumUhrady = table.Column<DateTime>(type: "TEXT", nullable: false),
                    JmenoOsoby = table.Column<string>(type: "TEXT", nullable: true),
                    KontaktId = table.Column<int?>(type: "INTEGER", nullable: true),
                    Popis = table.Column<string>(type: "TEXT", nullable: true),
                    PredkontaceId = table.Column<int?>(type: "INTEGER", nullable: true),
                    Smer = table.Column<string>(type: "TEXT", nullable: false),
                    UcetniRok = table.Column<int>(type: "INTEGER", nullable: false),
                    VariabilniSymbol = table.Column<string>(type: "TEXT", nullable: true),
                },
                constraints: table =>
                {
                    // Cash documents and journal rows share the same pair of optional links to a
                    // contact and to a rule.
                    table.PrimaryKey("PK_PokladniDoklady", x => x.Id);
                    // With NO ACTION, a contact is protected from deletion while a cash document
                    // still references it.
                    table.ForeignKey(
                        name: "FK_PokladniDoklady_Adresar_KontaktId",
                        column: x => x.KontaktId,
                        principalTable: "Adresar",
                        principalColumn: "Id");
                    // With NO ACTION, a rule is likewise protected from deletion while a cash
                    // document still references it.
                    table.ForeignKey(
                        name: "FK_PokladniDoklady_Predkontace_PredkontaceId",
                        column: x => x.PredkontaceId,
                        principalTable: "Predkontace",
                        principalColumn: "Id");
                });

            // Items of received invoices. Poradi is the position of the line on the invoice. Each
            // line stores its unit price, quantity, VAT rate and its computed net, VAT and gross
            // amounts; the database does not recompute them. PrijataFakturaId is required, so a
            // line cannot exist without its invoice.
            migrationBuilder.CreateTable(
                name: "PolozkyPrijateFaktury",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CastkaDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemSDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CenaZaJednotkuBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    Jednotka = table.Column<string>(type: "TEXT", nullable: false),
                    Mnozstvi = table.Column<decimal>(type: "TEXT", nullable: false),
                    Popis = table.Column<string>(type: "TEXT", nullable: false),
                    Poradi = table.Column<int>(type: "INTEGER", nullable: false),
                    PrijataFakturaId = table.Column<int>(type: "INTEGER", nullable: false),
                    SazbaDph = table.Column<int>(type: "INTEGER", nullable: false),
                },
                constraints: table =>
                {
                    // Each item row has its own autoincrement key, which does not depend on its
                    // position.
                    table.PrimaryKey("PK_PolozkyPrijateFaktury", x => x.Id);
                    // Cascade: deleting a received invoice makes SQLite delete its item lines as
                    // well, while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_PolozkyPrijateFaktury_PrijateFaktury_PrijataFakturaId",
                        column: x => x.PrijataFakturaId,
                        principalTable: "PrijateFaktury",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Items of received orders, with the same columns as invoice items. The invoice editor
            // copies the description, quantity, unit, price and rate from these rows, in Poradi
            // order.
            migrationBuilder.CreateTable(
                name: "PolozkyPrijateObjednavky",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CastkaDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemSDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CenaZaJednotkuBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    Jednotka = table.Column<string>(type: "TEXT", nullable: false),
                    Mnozstvi = table.Column<decimal>(type: "TEXT", nullable: false),
                    Popis = table.Column<string>(type: "TEXT", nullable: false),
                    Poradi = table.Column<int>(type: "INTEGER", nullable: false),
                    PrijataObjednavkaId = table.Column<int>(type: "INTEGER", nullable: false),
                    SazbaDph = table.Column<int>(type: "INTEGER", nullable: false),
                },
                constraints: table =>
                {
                    // Item rows keep their own key; the order they belong to is stored in
                    // PrijataObjednavkaId.
                    table.PrimaryKey("PK_PolozkyPrijateObjednavky", x => x.Id);
                    // Cascade: removing an order removes its item lines with it.
                    table.ForeignKey(
                        name: "FK_PolozkyPrijateObjednavky_PrijateObjednavky_PrijataObjednavkaId",
                        column: x => x.PrijataObjednavkaId,
                        principalTable: "PrijateObjednavky",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Items of issued invoices. The editor replaces the whole set on every save: it
            // deletes the old rows and inserts the lines again with new ids.
            migrationBuilder.CreateTable(
                name: "PolozkyVydaneFaktury",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CastkaDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CelkemSDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    CenaZaJednotkuBezDph = table.Column<decimal>(type: "TEXT", nullable: false),
                    Jednotka = table.Column<string>(type: "TEXT", nullable: false),
                    Mnozstvi = table.Column<decimal>(type: "TEXT", nullable: false),
                    Popis = table.Column<string>(type: "TEXT", nullable: false),
                    Poradi = table.Column<int>(type: "INTEGER", nullable: false),
                    SazbaDph = table.Column<int>(type: "INTEGER", nullable: false),
                    VydanaFakturaId = table.Column<int>(type: "INTEGER", nullable: false),
                },
                constraints: table =>
                {
                    // Because lines are reinserted on every save of an existing invoice, their ids
                    // change each time the invoice is saved.
                    table.PrimaryKey("PK_PolozkyVydaneFaktury", x => x.Id);
                    // Cascade: deleting an issued invoice deletes its lines as well.
                    table.ForeignKey(
                        name: "FK_PolozkyVydaneFaktury_VydaneFaktury_VydanaFakturaId",
                        column: x => x.VydanaFakturaId,
                        principalTable: "VydaneFaktury",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQLite does not index foreign key columns on its own. Each index here supports the
            // lookup from a parent row to its dependents, and the check SQLite makes on those
            // dependents when a parent row is deleted or its key is changed.
            migrationBuilder.CreateIndex(
                name: "IX_PrijateObjednavky_KontaktId",
                table: "PrijateObjednavky",
                column: "KontaktId");

            // Supports finding a contact's journal rows and checking them when the contact is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PenezniDenikZaznamy_KontaktId",
                table: "PenezniDenikZaznamy",
                column: "KontaktId");

            // Supports the same lookup and delete check for journal rows that use a rule.
            migrationBuilder.CreateIndex(
                name: "IX_PenezniDenikZaznamy_PredkontaceId",
                table: "PenezniDenikZaznamy",
                column: "PredkontaceId");

            // Index for cash documents by contact.
            migrationBuilder.CreateIndex(
                name: "IX_PokladniDoklady_KontaktId",
                table: "PokladniDoklady",
                column: "KontaktId");

            // Index for cash documents by rule.
            migrationBuilder.CreateIndex(
                name: "IX_PokladniDoklady_PredkontaceId",
                table: "PokladniDoklady",
                column: "PredkontaceId");

            // Speeds loading an invoice together with its lines, and the cascade delete of those
            // lines.
            migrationBuilder.CreateIndex(
                name: "IX_PolozkyPrijateFaktury_PrijataFakturaId",
                table: "PolozkyPrijateFaktury",
                column: "PrijataFakturaId");

            // Speeds loading an order's lines, which the editor does when it copies an order into
            // an invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PolozkyPrijateObjednavky_PrijataObjednavkaId",
                table: "PolozkyPrijateObjednavky",
                column: "PrijataObjednavkaId");

            // Speeds loading the lines of an issued invoice, as the editor does with Include when
            // it saves.
            migrationBuilder.CreateIndex(
                name: "IX_PolozkyVydaneFaktury_VydanaFakturaId",
                table: "PolozkyVydaneFaktury",
                column: "VydanaFakturaId");
        }
    }
}
