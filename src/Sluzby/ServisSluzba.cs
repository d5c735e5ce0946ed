/*
 * Keeps a register of service orders and turns a finished order into an ordinary issued invoice.
 * UlozitZakazku validates an order, assigns it an accounting year and a number, then either
 * inserts it or copies it onto the stored row. ZmenitStav moves an order between the allowed
 * states and fills completion and handover dates. VytvoritFakturu is allowed only for a finished
 * order without an invoice; it builds a one-line invoice from the year's agenda settings and links
 * it back to the order. Each path refuses to write into a locked accounting year, and the two
 * multi-step writes run in a transaction unless the caller already has one open.
 */
using Účetní.Databaze;
using Účetní.Modely;
using Microsoft.EntityFrameworkCore;

namespace Účetní.Sluzby;

/// <summary>
/// Evidence servisních zakázek a jejich převod na běžný doklad vydané faktury.
/// </summary>
public static class ServisSluzba
{
    /// <summary>
    /// Name of the number series that supplies order numbers when a new order arrives without one.
    /// </summary>
    public const string AgendaCiselneRady = "Servis";

    public const int LimitZkusebnichZakazek = 10;

    /// <summary>
    /// Allowed order states, compared ordinally, so case and spacing must match exactly; ZmenitStav
    /// and VytvoritFakturu also test some of these texts literally.
    /// </summary>
    public static readonly string[] PlatneStavy = new[]
    {
        "Přijato",
        "V diagnostice",
        "Čeká na díl / schválení",
        "Opraveno / Vyřízeno",
        "Předáno",
        "Zamítnuto / Neopravitelné"
    };

    /// <summary>
    /// Allowed document types; the posudek type changes the invoice line wording in
    /// SestavitPopisPolozkyFaktury.
    /// </summary>
    public static readonly string[] PlatneTypyDokladu = new[]
    {
        "Servisní zakázka",
        "Odborný posudek / vyjádření"
    };

    /// <summary>
    /// Inserts an order when Id is 0, otherwise overwrites the stored order with the same Id, and
    /// returns the tracked entity. Afterwards the passed object carries the stored Id, number and
    /// invoice link, so the caller can keep using it.
    /// </summary>
    public static ServisniZakazka UlozitZakazku(UcetniDatabaze db, ServisniZakazka zakazka)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(zakazka);

        OveritZakazku(zakazka);
        // The accounting year always follows the receipt date, so changing DatumPrijeti from one
        // year to the next also moves the order to the other year.
        zakazka.UcetniRok = zakazka.DatumPrijeti.Year;

        if (AgendaSluzba.JeRokUzamceny(db, zakazka.UcetniRok))
            throw new InvalidOperationException($"Účetní rok {zakazka.UcetniRok} je uzamčen.");

        // Opens its own transaction only when the caller has none; in that case the caller's
        // transaction decides about commit.
        var vlastniTransakce = db.Database.CurrentTransaction == null;
        var transakce = vlastniTransakce ? db.Database.BeginTransaction() : null;

        try
        {
            ServisniZakazka cilova;

            // For a new order, a blank number draws the next value from the Servis series for that
            // year, and a number already in use anywhere is rejected.
            if (zakazka.Id == 0)
            {
                if (string.IsNullOrWhiteSpace(zakazka.CisloZakazky))
                {
                    zakazka.CisloZakazky = CiselneRadySluzba.PridelitDalsiCislo(
                        db,
                        AgendaCiselneRady,
                        zakazka.UcetniRok);
                }
                else if (db.ServisniZakazky.Any(z =>
                             z.CisloZakazky == zakazka.CisloZakazky))
                {
                    throw new InvalidOperationException(
                        "Servisní zakázka s číslem " + zakazka.CisloZakazky + " již existuje.");
                }

                db.ServisniZakazky.Add(zakazka);
                cilova = zakazka;
            }
            else
            {
                cilova = db.ServisniZakazky.SingleOrDefault(z =>
                            z.Id == zakazka.Id)
                        ?? throw new InvalidOperationException(
                            "Servisní zakázka již neexistuje.");

                // The stored year is checked as well, so an order in a locked year cannot be
                // edited by giving it a receipt date in an open year.
                if (AgendaSluzba.JeRokUzamceny(db, cilova.UcetniRok))
                    throw new InvalidOperationException($"Účetní rok {cilova.UcetniRok} je uzamčen.");

                // The uniqueness check runs only when the number actually changes and ignores the
                // order's own row.
                if (cilova.CisloZakazky != zakazka.CisloZakazky
                    && db.ServisniZakazky.Any(z =>
                        z.Id != zakazka.Id
                        && z.CisloZakazky == zakazka.CisloZakazky))
                {
                    throw new InvalidOperationException(
                        "Servisní zakázka s číslem " + zakazka.CisloZakazky + " již existuje.");
                }

                // Once an invoice is linked, the link must be sent back unchanged; Kopirovat never
                // copies VydanaFakturaId, so an order without an invoice also cannot gain one
                // here.
                if (cilova.VydanaFakturaId != null
                    && cilova.VydanaFakturaId != zakazka.VydanaFakturaId)
                {
                    throw new InvalidOperationException(
                        "Vazbu na vystavenou fakturu nelze změnit ani odstranit.");
                }

                Kopirovat(zakazka, cilova);
            }

            db.SaveChanges();

            zakazka.Id = cilova.Id;
            zakazka.CisloZakazky = cilova.CisloZakazky;
            zakazka.VydanaFakturaId = cilova.VydanaFakturaId;

            transakce?.Commit();
            return cilova;
        }
        finally
        {
            // Disposing a transaction that was not committed rolls it back, so any exception above
            // also discards a number drawn from the series.
            transakce?.Dispose();
        }
    }

    /// <summary>
    /// Sets the state and fills missing dates with the program's working date; dates that are
    /// already filled are never overwritten.
    /// </summary>
    public static ServisniZakazka ZmenitStav(
        UcetniDatabaze db,
        int zakazkaId,
        string novyStav)
    {
        ArgumentNullException.ThrowIfNull(db);

        if (!PlatneStavy.Contains(novyStav, StringComparer.Ordinal))
            throw new ArgumentException(
                "Zvolený stav servisní zakázky není podporován.",
                nameof(novyStav));

        var zakazka = db.ServisniZakazky.SingleOrDefault(z => z.Id == zakazkaId)
            ?? throw new InvalidOperationException("Servisní zakázka již neexistuje.");

        if (AgendaSluzba.JeRokUzamceny(db, zakazka.UcetniRok))
            throw new InvalidOperationException(
                $"Účetní rok {zakazka.UcetniRok} je uzamčen.");

        zakazka.Stav = novyStav;

        if (novyStav == "Opraveno / Vyřízeno"
            && zakazka.DatumDokonceni == null)
        {
            zakazka.DatumDokonceni = NastaveniProgramu.PracovniDatum.Date;
        }

        if (novyStav == "Předáno")
        {
            // Handing over an order also counts as completing it: a direct jump from Přijato to
            // Předáno fills both DatumDokonceni and DatumPredani.
            zakazka.DatumDokonceni ??= NastaveniProgramu.PracovniDatum.Date;
            zakazka.DatumPredani ??= NastaveniProgramu.PracovniDatum.Date;
        }

        if (novyStav == "Zamítnuto / Neopravitelné")
            zakazka.DatumDokonceni ??= NastaveniProgramu.PracovniDatum.Date;

        db.SaveChanges();
        return zakazka;
    }

    /// <summary>
    /// Creates and saves an issued invoice for the order and returns it; the order must be in
    /// Opraveno / Vyřízeno or Předáno and must not have an invoice yet.
    /// </summary>
    public static VydanaFaktura VytvoritFakturu(
        UcetniDatabaze db,
        int zakazkaId)
    {
        ArgumentNullException.ThrowIfNull(db);

        var vlastniTransakce = db.Database.CurrentTransaction == null;
        // Unlike UlozitZakazku, the using declaration ends the transaction when the method exits,
        // so an exception rolls back the invoice number, the invoice and the link together.
        using var transakce = vlastniTransakce ? db.Database.BeginTransaction() : null;

        var zakazka = db.ServisniZakazky.SingleOrDefault(z =>
                        z.Id == zakazkaId)
                    ?? throw new InvalidOperationException(
                        "Servisní zakázka již neexistuje.");

        if (zakazka.Stav is not ("Opraveno / Vyřízeno" or "Předáno"))
            throw new InvalidOperationException(
                "Fakturu lze připravit až po dokončení servisní zakázky.");

        if (zakazka.VydanaFakturaId != null)
            throw new InvalidOperationException(
                $"Zakázka již má vystavenou fakturu (ID {zakazka.VydanaFakturaId}).");

        if (AgendaSluzba.JeRokUzamceny(db, zakazka.UcetniRok))
            throw new InvalidOperationException(
                $"Účetní rok {zakazka.UcetniRok} je uzamčen.");

        var nastaveni = AgendaSluzba.NacistAgenduProRok(db, zakazka.UcetniRok)
            ?? throw new InvalidOperationException(
                $"Účetní rok {zakazka.UcetniRok} není založen.");

        // The agenda's default posting template must exist and be active, because the invoice
        // takes it over as PredkontaceId.
        if (nastaveni.VychoziPredkontaceVydaneId is not { } predkontaceId
            || !db.Predkontace.Any(p =>
                   p.Id == predkontaceId
                   && p.Aktivni))
        {
            throw new InvalidOperationException(
                "V nastavení agendy není zvolena aktivní výchozí předkontace vydané faktury.");
        }

        var datum = NastaveniProgramu.PracovniDatum.Date;
        var kontakt = zakazka.KontaktId == null
            ? null
            : db.Adresar.AsNoTracking().SingleOrDefault(k =>
                  k.Id == zakazka.KontaktId);

        // Invoices are always issued as a non-VAT payer: the rate is forced to 0 and the
        // customer's gross price becomes the net price.
        const bool platceDph = false;
        var sazbaDph = platceDph ? zakazka.SazbaDph : 0;

        // With KonecnaCenaSDph 1210 and KonecnaCenaBezDph 1000 the line price is 1210; if SDph is
        // 0, the 1000 is used.
        var cenaBezDph = platceDph
            ? zakazka.KonecnaCenaBezDph
            : zakazka.KonecnaCenaSDph > 0
                ? zakazka.KonecnaCenaSDph
                : zakazka.KonecnaCenaBezDph;

        var polozka = new PolozkaVydaneFaktury
        {
            Poradi = 1,
            Popis = SestavitPopisPolozkyFaktury(zakazka),
            Mnozstvi = 1,
            Jednotka = string.IsNullOrWhiteSpace(nastaveni.VychoziJednotka)
                ? "ks"
                : nastaveni.VychoziJednotka.Trim(),
            CenaZaJednotkuBezDph = cenaBezDph,
            SazbaDph = sazbaDph,
            SerioveCislo = zakazka.VyrobniCislo
        };
        // Lets the line compute its own totals, which the invoice totals below add up.
        polozka.Prepocitat(platceDph);

        var cisloDokladu = CiselneRadySluzba.PridelitDalsiCislo(
            db,
            "VydanaFaktura",
            zakazka.UcetniRok);

        // Customer details come from the address book contact; only the name may be overridden by
        // the name typed on the order.
        var faktura = new VydanaFaktura
        {
            UcetniRok = zakazka.UcetniRok,
            TypDokladu = "Faktura",
            CisloDokladu = cisloDokladu,
            DatumVystaveni = datum,
            DatumSplatnosti = datum.AddDays(nastaveni.VychoziSplatnostDny),
            DatumZdanitelnehoPlneni = datum,
            FormaUhrady = nastaveni.VychoziFormaUhrady,
            KontaktId = zakazka.KontaktId,

            OdberatelNazev = string.IsNullOrWhiteSpace(zakazka.ZakaznikNazev)
                ? kontakt?.Nazev ?? string.Empty
                : zakazka.ZakaznikNazev.Trim(),
            OdberatelIco = kontakt?.Ico ?? string.Empty,
            OdberatelDic = kontakt?.Dic,
            OdberatelUlice = kontakt?.Ulice ?? string.Empty,
            OdberatelMesto = kontakt?.Mesto ?? string.Empty,
            OdberatelPsc = kontakt?.Psc ?? string.Empty,

            PredkontaceId = predkontaceId,
            VystavenoPlatcemDph = platceDph,
            TextNadPolozkami = nastaveni.VychoziTextPredPolozkami,
            VariabilniSymbol = new string(
                cisloDokladu.Where(char.IsDigit).ToArray()),
            Poznamka = "Vystaveno k servisní zakázce " + zakazka.CisloZakazky,
            Polozky = [polozka]
        };

        faktura.CelkemBezDph = faktura.Polozky.Sum(p => p.CelkemBezDph);
        faktura.CelkemDph = faktura.Polozky.Sum(p => p.CastkaDph);
        faktura.CelkemSDph = faktura.Polozky.Sum(p => p.CelkemSDph);

        db.VydaneFaktury.Add(faktura);
        // The first save gives the invoice its generated Id, and the second stores that Id on the
        // order.
        db.SaveChanges();

        zakazka.VydanaFakturaId = faktura.Id;
        db.SaveChanges();

        transakce?.Commit();
        return faktura;
    }

    /// <summary>
    /// Builds the single invoice line text from the document type, the device name and the order
    /// number, leaving out whichever of the last two is blank.
    /// </summary>
    public static string SestavitPopisPolozkyFaktury(ServisniZakazka zakazka)
    {
        ArgumentNullException.ThrowIfNull(zakazka);

        var rezim = string.Equals(
            zakazka.TypDokladu,
            "Odborný posudek / vyjádření",
            StringComparison.OrdinalIgnoreCase)
            ? "Servisní posudek"
            : "Servisní práce";

        var zarizeni = zakazka.ZarizeniNazev?.Trim() ?? string.Empty;
        var cislo = zakazka.CisloZakazky?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(zarizeni)
            && !string.IsNullOrWhiteSpace(cislo))
        {
            // Example: a service order for the device Notebook with number S-5 gives Servisní
            // práce – Notebook (zakázka S-5).
            return $"{rezim} – {zarizeni} (zakázka {cislo})";
        }

        if (!string.IsNullOrWhiteSpace(zarizeni))
            return rezim + " – " + zarizeni;

        return string.IsNullOrWhiteSpace(cislo)
            ? rezim
            : rezim + " (zakázka " + cislo + ")";
    }

    /// <summary>
    /// Rejects an order with an unknown state or type, a blank customer, device or fault
    /// description, a negative price, or a VAT rate other than 0, 12 or 21.
    /// </summary>
    private static void OveritZakazku(ServisniZakazka z)
    {
        if (!PlatneStavy.Contains(z.Stav, StringComparer.Ordinal))
            throw new ArgumentException("Stav servisní zakázky není podporován.", nameof(z));

        if (!PlatneTypyDokladu.Contains(z.TypDokladu, StringComparer.Ordinal))
            throw new ArgumentException("Typ servisního dokladu není podporován.", nameof(z));

        if (string.IsNullOrWhiteSpace(z.ZakaznikNazev)
            || string.IsNullOrWhiteSpace(z.ZarizeniNazev)
            || string.IsNullOrWhiteSpace(z.PopisZavadyZakaznikem))
            throw new ArgumentException(
                "Vyplňte zákazníka, název zařízení a popis závady.",
                nameof(z));

        if (z.OdhadovanaCenaBezDph < 0
            || z.KonecnaCenaBezDph < 0
            || z.KonecnaCenaSDph < 0)
            throw new ArgumentOutOfRangeException(
                nameof(z),
                "Ceny servisní zakázky nesmí být záporné.");

        if (z.SazbaDph is not (0 or 12 or 21))
            throw new ArgumentOutOfRangeException(
                nameof(z),
                "Sazba DPH musí být 0, 12 nebo 21 %.");
    }

    /// <summary>
    /// Copies the editable fields from s to c; Id and VydanaFakturaId are left alone, so the key
    /// and the invoice link are never changed here.
    /// </summary>
    private static void Kopirovat(
        ServisniZakazka s,
        ServisniZakazka c)
    {
        c.UcetniRok = s.UcetniRok;
        c.CisloZakazky = s.CisloZakazky;
        c.DatumPrijeti = s.DatumPrijeti;
        c.PredpokladaneDokonceni = s.PredpokladaneDokonceni;
        c.DatumDokonceni = s.DatumDokonceni;
        c.DatumPredani = s.DatumPredani;
        c.KontaktId = s.KontaktId;
        c.ZakaznikNazev = s.ZakaznikNazev;
        c.ZakaznikTelefon = s.ZakaznikTelefon;
        c.ZakaznikEmail = s.ZakaznikEmail;
        c.ZarizeniNazev = s.ZarizeniNazev;
        c.VyrobceModel = s.VyrobceModel;
        c.VyrobniCislo = s.VyrobniCislo;
        c.Prislusenstvi = s.Prislusenstvi;
        c.PopisZavadyZakaznikem = s.PopisZavadyZakaznikem;
        c.ZjistenyStavDiagnostika = s.ZjistenyStavDiagnostika;
        c.ProvedenePraceAVyjadreni = s.ProvedenePraceAVyjadreni;
        c.Stav = s.Stav;
        c.TypDokladu = s.TypDokladu;
        c.OdhadovanaCenaBezDph = s.OdhadovanaCenaBezDph;
        c.KonecnaCenaBezDph = s.KonecnaCenaBezDph;
        c.KonecnaCenaSDph = s.KonecnaCenaSDph;
        c.SazbaDph = s.SazbaDph;
        c.Poznamka = s.Poznamka;
    }
}
