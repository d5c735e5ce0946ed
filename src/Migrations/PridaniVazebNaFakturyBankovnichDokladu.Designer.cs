using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Účetní.Databaze;

#nullable disable

namespace Účetní.Migrations
{
    partial class PridaniVazebNaFakturyBankovnichDokladu
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            modelBuilder.Entity("Účetní.Modely.BankovniDoklad", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Castka")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("CisloDokladu")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DatumUhrady")
                        .HasColumnType("TEXT");

                    b.Property<string>("KonstantniSymbol")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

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

                    b.Property<string>("Smer")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("SpecifickySymbol")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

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

                    b.ToTable("BankovniDoklady");
                });

            modelBuilder.Entity("Účetní.Modely.CiselnaRada", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Agenda")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Aktivni")
                        .HasColumnType("INTEGER");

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

                    b.ToTable("CiselneRady");
                });

            modelBuilder.Entity("Účetní.Modely.Kontakt", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CisloUctu")
                        .HasColumnType("TEXT");

                    b.Property<string>("Dic")
                        .HasColumnType("TEXT");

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

                    b.HasKey("Id");

                    b.ToTable("Adresar");
                });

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

                    b.Property<string>("Iban")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ico")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("JePlatceDph")
                        .HasColumnType("INTEGER");

                    b.Property<string>("KodBanky")
                        .HasColumnType("TEXT");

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

                    b.Property<int>("VychoziSazbaDph")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VychoziSplatnostDny")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Web")
                        .HasColumnType("TEXT");

                    b.Property<string>("ZapisVRejstriku")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("MojeFirma");
                });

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

                    b.Property<decimal>("PrijemCelkem")
                        .HasColumnType("TEXT");

                    b.Property<string>("SloupecDeniku")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UcetniRok")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("VydajCelkem")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KontaktId");

                    b.HasIndex("PredkontaceId");

                    b.ToTable("PenezniDenikZaznamy");
                });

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

                    b.ToTable("PokladniDoklady");
                });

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

                    b.Property<int>("Poradi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrijataFakturaId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SazbaDph")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("PrijataFakturaId");

                    b.ToTable("PolozkyPrijateFaktury");
                });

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

                    b.ToTable("PolozkyPrijateObjednavky");
                });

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

                    b.ToTable("PolozkyVydaneFaktury");
                });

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

                    b.ToTable("Predkontace");
                });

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

                    b.Property<decimal>("UhrazenoCelkem")
                        .HasColumnType("TEXT");

                    b.Property<string>("VariabilniSymbol")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("PrijateFaktury");
                });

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

                    b.ToTable("PrijateObjednavky");
                });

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

                    b.Property<bool>("VystavenoPlatcemDph")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("VydaneFaktury");
                });

            modelBuilder.Entity("Účetní.Modely.PenezniDenik", b =>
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

            modelBuilder.Entity("Účetní.Modely.PolozkaPrijateFaktury", b =>
                {
                    b.HasOne("Účetní.Modely.PrijataFaktura", "PrijataFaktura")
                        .WithMany("Polozky")
                        .HasForeignKey("PrijataFakturaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PrijataFaktura");
                });

            modelBuilder.Entity("Účetní.Modely.PolozkaPrijateObjednavky", b =>
                {
                    b.HasOne("Účetní.Modely.PrijataObjednavka", "PrijataObjednavka")
                        .WithMany("Polozky")
                        .HasForeignKey("PrijataObjednavkaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PrijataObjednavka");
                });

            modelBuilder.Entity("Účetní.Modely.PolozkaVydaneFaktury", b =>
                {
                    b.HasOne("Účetní.Modely.VydanaFaktura", "VydanaFaktura")
                        .WithMany("Polozky")
                        .HasForeignKey("VydanaFakturaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("VydanaFaktura");
                });

            modelBuilder.Entity("Účetní.Modely.PrijataObjednavka", b =>
                {
                    b.HasOne("Účetní.Modely.Kontakt", "Kontakt")
                        .WithMany()
                        .HasForeignKey("KontaktId");

                    b.Navigation("Kontakt");
                });

            modelBuilder.Entity("Účetní.Modely.PrijataFaktura", b =>
                {
                    b.Navigation("Polozky");
                });

            modelBuilder.Entity("Účetní.Modely.PrijataObjednavka", b =>
                {
                    b.Navigation("Polozky");
                });

            modelBuilder.Entity("Účetní.Modely.VydanaFaktura", b =>
                {
                    b.Navigation("Polozky");
                });
#pragma warning restore 612, 618
        }
    }
}
