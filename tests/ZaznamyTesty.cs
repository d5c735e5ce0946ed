using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;
using Účetní.Sluzby;
using Xunit;

namespace Účetní.Tests;

public class ZaznamyTesty
{
    /// <summary>
    /// An issued invoice prepared from a saved template, as the templates window and the reminders
    /// do: the placeholders in the note and the items take the working date.
    /// </summary>
    [Fact]
    public void FakturaZeVzoruDosadiZastupneSymboly()
    {
        var vzor = new VzorFaktury
        {
            Nazev = "Měsíční paušál",
            DataJson = VzorFakturySluzba.Serializovat(new VydanaFaktura
            {
                OdberatelNazev = "Stálý zákazník",
                Poznamka = "Servis za {MINULY_MESIC}",
                Polozky = [new PolozkaVydaneFaktury { Popis = "Paušál {aktualni_ctvrtleti}", Mnozstvi = 1, CenaZaJednotkuBezDph = 900m }]
            })
        };

        var faktura = PripominkySluzba.PripravitVydanouFakturuZeVzoru(vzor, new DateTime(2026, 1, 15));

        Assert.Equal("Stálý zákazník", faktura.OdberatelNazev);
        Assert.Equal("Servis za 12/2025", faktura.Poznamka);
        Assert.Equal("Paušál Q1/2026", Assert.Single(faktura.Polozky).Popis);
    }

    /// <summary>
    /// The invoice editor reads the overall discount back from the stored totals when it opens an
    /// invoice, so the recalculation on opening and saving keeps the discounted total.
    /// </summary>
    [Fact]
    public void UpravaFakturySeSlevouZachovaCelkem()
    {
        var faktura = new VydanaFaktura
        {
            Polozky =
            [
                new PolozkaVydaneFaktury { Popis = "Oprava", Mnozstvi = 2, CenaZaJednotkuBezDph = 1500m },
                new PolozkaVydaneFaktury { Popis = "Díly", Mnozstvi = 4, CenaZaJednotkuBezDph = 215m }
            ]
        };
        VzorFakturySluzba.SpocitatSouhrn(faktura, "10");
        Assert.Equal(3474m, faktura.CelkemSDph);

        var sleva = VzorFakturySluzba.SlevaZUlozenychSouctu(faktura);
        VzorFakturySluzba.SpocitatSouhrn(faktura, sleva ?? string.Empty);

        Assert.Equal("10", sleva);
        Assert.Equal(3474m, faktura.CelkemSDph);
    }

    /// <summary>
    /// "Uložit fakturu jako vzor" stores the whole invoice; a new invoice from that template keeps
    /// the discount but gets no number, variable symbol or reminders of the old one.
    /// </summary>
    [Fact]
    public void FakturaZeVzoruUlozenehoZFakturyMaVlastniUdaje()
    {
        var puvodni = new VydanaFaktura
        {
            Id = 7,
            CisloDokladu = "20260001",
            VariabilniSymbol = "20260001",
            PocetUpominek = 2,
            DatumPosledniUpominky = new DateTime(2026, 4, 1),
            UhrazenoCelkem = 100m,
            Polozky =
            [
                new PolozkaVydaneFaktury { Id = 3, Popis = "Práce", Mnozstvi = 2, CenaZaJednotkuBezDph = 1000m },
                new PolozkaVydaneFaktury { Id = 4, Popis = "Doprava", Mnozstvi = 1, CenaZaJednotkuBezDph = 500m }
            ]
        };
        VzorFakturySluzba.SpocitatSouhrn(puvodni, "5");
        var vzor = new VzorFaktury { Nazev = "Faktura – Stálý zákazník", DataJson = VzorFakturySluzba.Serializovat(puvodni) };

        var nova = PripominkySluzba.PripravitVydanouFakturuZeVzoru(vzor, new DateTime(2026, 5, 4));
        VzorFakturySluzba.PripravitNovouFakturu(nova, new DateTime(2026, 5, 4), null);
        VzorFakturySluzba.SpocitatSouhrn(nova, VzorFakturySluzba.SlevaZUlozenychSouctu(nova) ?? string.Empty);

        Assert.Equal(2375m, nova.CelkemSDph);
        Assert.Equal(string.Empty, nova.CisloDokladu);
        Assert.Equal(string.Empty, nova.VariabilniSymbol);
        Assert.Equal(0, nova.PocetUpominek);
        Assert.Null(nova.DatumPosledniUpominky);
        Assert.Equal(0m, nova.UhrazenoCelkem);
        Assert.Equal(new DateTime(2026, 5, 18), nova.DatumSplatnosti);
        Assert.All(nova.Polozky, p => Assert.Equal(0, p.Id));
    }

    /// <summary>
    /// Number series hand out consecutive numbers and the preview does not use one up; the next
    /// year starts its own series, takes the closing cash balance as its opening one and locks the
    /// year before when asked.
    /// </summary>
    [Fact]
    public void CiselneRadyANovyUcetniRok()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.ZalozitRok2026(db);
        Assert.Equal("20260001", CiselneRadySluzba.PridelitDalsiCislo(db, "VydanaFaktura", 2026));
        Assert.Equal("20260002", CiselneRadySluzba.NahledDalsihoCisla(db, "VydanaFaktura", 2026));
        Assert.Equal("20260002", CiselneRadySluzba.PridelitDalsiCislo(db, "VydanaFaktura", 2026));
        db.PokladniDoklady.AddRange(
            new PokladniDoklad { UcetniRok = 2026, CisloDokladu = "PP1", Smer = "Příjem", Castka = 800m, DatumUhrady = new DateTime(2026, 6, 1) },
            new PokladniDoklad { UcetniRok = 2026, CisloDokladu = "PV1", Smer = "Výdej", Castka = 300m, DatumUhrady = new DateTime(2026, 6, 2) });
        db.SaveChanges();

        AgendaSluzba.ZalozitNovyUcetniRok(db, 2026, 2027, uzamknoutZdrojovyRok: true);

        Assert.Equal(500m, AgendaSluzba.NacistAgenduProRok(db, 2027)!.PocatecniStavPokladna);
        Assert.True(AgendaSluzba.JeRokUzamceny(db, 2026));
        Assert.False(AgendaSluzba.JeRokUzamceny(db, 2027));
        Assert.Equal("20270001", CiselneRadySluzba.PridelitDalsiCislo(db, "VydanaFaktura", 2027));
        Assert.Throws<InvalidOperationException>(() => AgendaSluzba.ZalozitNovyUcetniRok(db, 2026, 2027, false));

        // A year that has series but lacks the cash-desk one gets it added, with its own numbers.
        db.CiselneRady.RemoveRange(db.CiselneRady.Where(r => r.UcetniRok == 2027 && r.Agenda == "PokladnaPrijem"));
        db.SaveChanges();
        Assert.Equal("PP20270001", CiselneRadySluzba.PridelitDalsiCislo(db, "PokladnaPrijem", 2027));
        Assert.Equal("PP20270002", CiselneRadySluzba.PridelitDalsiCislo(db, "PokladnaPrijem", 2027));
    }

    /// <summary>
    /// An invoice stored the old way as a template that was paid is copied into the templates and
    /// kept as an invoice; opening the agenda again adds no second copy.
    /// </summary>
    [Fact]
    public void StaryVzorFakturySePrevedeJednou()
    {
        using var agenda = new TestovaciDatabaze();
        using (var db = agenda.Otevrit())
        {
            var faktura = TestovaciDatabaze.PridatFakturu(db, "20260007");
            faktura.JeVzor = true;
            faktura.UhrazenoCelkem = 100m;
            db.SaveChanges();
        }
        agenda.Otevrit().Dispose();
        using var znovu = agenda.Otevrit();
        Assert.Equal(1, znovu.VzoryFaktur.Count(v => v.Nazev == "Vzor faktury 20260007"));
        Assert.True(znovu.VydaneFaktury.Any(f => f.CisloDokladu == "20260007"));
    }

    /// <summary>
    /// A service order saved with its own number leaves the series alone; changing another
    /// order's number to that one is refused.
    /// </summary>
    [Fact]
    public void ServisniZakazkaSVlastnimCislem()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.ZalozitRok2026(db);
        ServisniZakazka Nova(string cislo) => new()
        {
            CisloZakazky = cislo, DatumPrijeti = new DateTime(2026, 5, 4),
            ZakaznikNazev = "Jan Novák", ZarizeniNazev = "Pračka", PopisZavadyZakaznikem = "Neždímá"
        };
        ServisSluzba.UlozitZakazku(db, Nova("S-1"));
        var druha = ServisSluzba.UlozitZakazku(db, Nova(""));
        Assert.Equal("SR20260001", druha.CisloZakazky);

        var zmena = Nova("S-1");
        zmena.Id = druha.Id;
        Assert.Throws<InvalidOperationException>(() => ServisSluzba.UlozitZakazku(db, zmena));
    }

    /// <summary>A monthly reminder done on 31 January comes back at the end of February.</summary>
    [Fact]
    public void MesicniPripominkaSePosunePoSplneni()
    {
        var pripominka = new Pripominka { Opakovani = "Mesicne", DatumDalsihoPripomenuti = new DateTime(2026, 1, 31), Aktivni = true };
        PripominkySluzba.PosunoutPoSplneni(pripominka, new DateTime(2026, 2, 2));
        Assert.Equal(new DateTime(2026, 2, 28), pripominka.DatumDalsihoPripomenuti);
        Assert.True(pripominka.Aktivni);
    }

    /// <summary>
    /// Stock received on a new card, then a line of an issued invoice issued from it as the invoice
    /// editor does on save: the card drops by the quantity, the line remembers its issue document
    /// and cannot be issued twice, and more than is in stock is refused.
    /// </summary>
    [Fact]
    public void VyskladneniPolozkyVydaneFaktury()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        TestovaciDatabaze.ZalozitRok2026(db);
        var datum = new DateTime(2026, 3, 2);
        SkladSluzba.NaskladnitPolozky(db, datum, null, "Dodavatel", "PF1", null,
            [new SkladSluzba.PolozkaKNaskladneni(null, "CERP", "Čerpadlo", "ks", 5m, 1000m, 0)]);
        var karta = db.SkladovePolozky.Single(k => k.Kod == "CERP");
        var faktura = TestovaciDatabaze.PridatFakturu(db, "20260070");
        var radek = faktura.Polozky[0];

        SkladSluzba.VyskladnitPolozkuVydaneFaktury(db, datum, null, faktura.OdberatelNazev, faktura.CisloDokladu, faktura.Id, radek.Id, karta.Id, radek.Mnozstvi, radek.CenaZaJednotkuBezDph);

        db.ChangeTracker.Clear();
        Assert.Equal(3m, db.SkladovePolozky.Single(k => k.Id == karta.Id).MnozstviSkladem);
        Assert.NotNull(db.PolozkyVydaneFaktury.Single(p => p.Id == radek.Id).VydejkaDokladId);
        Assert.Throws<InvalidOperationException>(() => SkladSluzba.VyskladnitPolozkuVydaneFaktury(
            db, datum, null, null, faktura.CisloDokladu, faktura.Id, radek.Id, karta.Id, radek.Mnozstvi, 1500m));
        db.ChangeTracker.Clear();
        Assert.Throws<InvalidOperationException>(() => SkladSluzba.VyskladnitPolozkuVydaneFaktury(
            db, datum, null, null, faktura.CisloDokladu, faktura.Id, faktura.Polozky[1].Id, karta.Id, 10m, 100m));
    }

    /// <summary>
    /// Contacts sharing an ID are found as one group (a contact already grouped is not reported
    /// again for its phone); merging fills the main contact's blanks, moves every document of the
    /// duplicate over and removes the duplicate.
    /// </summary>
    [Fact]
    public void DuplicitniKontaktySeNajdouASlouci()
    {
        using var agenda = new TestovaciDatabaze();
        agenda.ZalozitAgendu();
        int hlavniId, duplicitaId;
        using (var db = new UcetniDatabaze())
        {
            db.Inicializovat(false);
            var hlavni = new Kontakt { Nazev = "Firma a.s.", Ico = "25596641" };
            var duplicita = new Kontakt { Nazev = "FIRMA, a.s.", Ico = " 25596641 ", Telefon = "777 123 456" };
            var jiny = new Kontakt { Nazev = "Jiná", Ico = "27074358", Telefon = "777-123-456" };
            db.Adresar.AddRange(hlavni, duplicita, jiny);
            db.SaveChanges();
            db.VydaneFaktury.Add(new VydanaFaktura { CisloDokladu = "20260099", KontaktId = duplicita.Id });
            db.PrijateFaktury.Add(new PrijataFaktura { CisloDokladu = "PF-1", KontaktId = duplicita.Id });
            db.VydaneObjednavky.Add(new VydanaObjednavka { CisloDokladu = "OV-1", KontaktId = duplicita.Id });
            db.SkladoveDoklady.Add(new SkladovyDoklad { CisloDokladu = "PR-1", KontaktId = duplicita.Id });
            db.ServisniZakazky.Add(new ServisniZakazka { CisloZakazky = "SZ-1", KontaktId = duplicita.Id });
            db.DrobnyMajetek.Add(new DrobnyMajetek { Nazev = "Vrtačka", KontaktId = duplicita.Id });
            db.SaveChanges();
            var skupiny = DuplicitySpravce.NajitDuplicity(db.Adresar.ToList());
            var skupina = Assert.Single(skupiny);
            Assert.Equal("Shodné IČO", skupina.KriteriumShody);
            (hlavniId, duplicitaId) = (hlavni.Id, duplicita.Id);
        }

        DuplicitySpravce.SloucitKontakty(hlavniId, duplicitaId);

        using var kontrola = new UcetniDatabaze();
        Assert.Null(kontrola.Adresar.AsNoTracking().SingleOrDefault(k => k.Id == duplicitaId));
        Assert.Equal("777 123 456", kontrola.Adresar.AsNoTracking().Single(k => k.Id == hlavniId).Telefon);
        Assert.Equal(hlavniId, kontrola.VydaneFaktury.AsNoTracking().Single().KontaktId);
        Assert.Equal(hlavniId, kontrola.PrijateFaktury.AsNoTracking().Single().KontaktId);
        Assert.Equal(hlavniId, kontrola.VydaneObjednavky.AsNoTracking().Single().KontaktId);
        Assert.Equal(hlavniId, kontrola.SkladoveDoklady.AsNoTracking().Single().KontaktId);
        Assert.Equal(hlavniId, kontrola.ServisniZakazky.AsNoTracking().Single().KontaktId);
        Assert.Equal(hlavniId, kontrola.DrobnyMajetek.AsNoTracking().Single().KontaktId);
    }

    /// <summary>
    /// The statistics window's overview of a year: taxable income from the cash book by month, and
    /// what is still unpaid and overdue on the issued invoices at the given day.
    /// </summary>
    [Fact]
    public void PrehledAgendyZaRok()
    {
        using var agenda = new TestovaciDatabaze();
        using var db = agenda.Otevrit();
        PredkontaceSluzba.ZajistitVychoziPredkontace(db);
        var doklad = new PokladniDoklad
        {
            UcetniRok = 2026, CisloDokladu = "PP9", Smer = "Příjem", DatumUhrady = new DateTime(2026, 5, 20), Castka = 800m,
            PredkontaceId = db.Predkontace.First(p => p.TypPohybu == "Prijem" && p.JeDanovy).Id
        };
        db.PokladniDoklady.Add(doklad);
        db.VydaneFaktury.AddRange(
            new VydanaFaktura { UcetniRok = 2026, CisloDokladu = "V1", CelkemSDph = 1000m, DatumSplatnosti = new DateTime(2026, 3, 1) },
            new VydanaFaktura { UcetniRok = 2026, CisloDokladu = "V2", CelkemSDph = 700m, UhrazenoCelkem = 700m, DatumSplatnosti = new DateTime(2026, 3, 1) },
            new VydanaFaktura { UcetniRok = 2026, CisloDokladu = "V3", CelkemSDph = 300m, DatumSplatnosti = new DateTime(2026, 8, 1) });
        db.SaveChanges();
        PenezniDenikSluzba.SynchronizovatPokladniDoklad(db, doklad);
        db.SaveChanges();

        var prehled = StatistikySluzba.Nacist(db, 2026, new DateTime(2026, 6, 30));

        Assert.Equal(800m, prehled.DanovePrijmy);
        Assert.Equal(800m, prehled.Mesice[4].DanovePrijmy);
        Assert.Equal(800m, prehled.ZustatekPokladna);
        Assert.Equal(1300m, prehled.VydaneZbyvaUhradit);
        Assert.Equal(1, prehled.VydanePoSplatnostiPocet);
        Assert.Equal(1000m, prehled.VydanePoSplatnostiCastka);
    }
}
