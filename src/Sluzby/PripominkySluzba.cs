/*
 * Builds the reminder list and keeps its settings, and makes no decisions on the user's behalf. It
 * takes active reminders whose effective date has arrived and adds unpaid issued and received
 * invoices that are overdue or fall inside a window before their due date. The invoice-monitoring
 * settings, including per-invoice postponements, live as JSON in one row of NastaveniTabulek under
 * a fixed key, and both loading and saving clamp their numbers. Reminders keep their postponement
 * on their own row instead. Methods that change data save the context and then raise
 * PripominkyZmeneny. At startup, VymazatPriznakyOdlozeniPriStartu clears every "postpone until
 * next launch" mark, which the listing methods can filter on.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Účetní.Databaze;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    public static class PripominkySluzba
    {
        /// <summary>
        /// Key of the single NastaveniTabulek row whose KonfiguraceJson holds the serialized
        /// NastaveniHlidaniFaktur.
        /// </summary>
        public const string KlicNastaveniHlidaniFaktur = "Pripominky:NastaveniFaktur";
        /// <summary>
        /// Used only for reading, so JSON properties match regardless of case. Writing uses default
        /// options and keeps the declared names, so the two round-trip.
        /// </summary>
        private static readonly JsonSerializerOptions JsonMoznosti = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public const string AkceTextova = "Textova";
        public const string AkceVydanaFakturaZeVzoru = "VydanaFakturaZeVzoru";
        public const string AkcePrijataFakturaZeVzoru = "PrijataFakturaZeVzoru";
        public const string AkcePokladniDoklad = "PokladniDoklad";
        public const string AkceBankovniDoklad = "BankovniDoklad";
        public const string AkcePrijataObjednavka = "PrijataObjednavka";
        public const string AkceVydanaObjednavka = "VydanaObjednavka";
        public const string AkceServisniZakazka = "ServisniZakazka";

        /// <summary>
        /// PopisOpakovani matches these codes without regard to case, but the switch in
        /// PosunoutPoSplneni compares them exactly, and any other value there makes the reminder
        /// one-off.
        /// </summary>
        public const string OpakovaniJednorazove = "Jednorazove";
        public const string OpakovaniMesicne = "Mesicne";
        public const string OpakovaniCtvrtletne = "Ctvrtletne";
        public const string OpakovaniRocne = "Rocne";

        /// <summary>
        /// Code/label pairs searched by PopisTypuAkce; TypyOpakovani plays the same role for
        /// PopisOpakovani.
        /// </summary>
        public static readonly (string Kod, string Popis)[] TypyAkci =
        {
            (AkceTextova, "Pouze textová připomínka"),
            (AkceVydanaFakturaZeVzoru, "Vystavit vydanou fakturu ze vzoru"),
            (AkcePrijataFakturaZeVzoru, "Zadat přijatou fakturu ze vzoru"),
            (AkcePokladniDoklad, "Otevřít nový pokladní doklad"),
            (AkceBankovniDoklad, "Otevřít nový bankovní doklad"),
            (AkcePrijataObjednavka, "Otevřít novou přijatou objednávku"),
            (AkceVydanaObjednavka, "Otevřít novou vydanou objednávku"),
            (AkceServisniZakazka, "Otevřít novou servisní zakázku")
        };

        public static readonly (string Kod, string Popis)[] TypyOpakovani =
        {
            (OpakovaniJednorazove, "Jednorázově"),
            (OpakovaniMesicne, "Měsíčně"),
            (OpakovaniCtvrtletne, "Čtvrtletně"),
            (OpakovaniRocne, "Ročně")
        };

        /// <summary>
        /// Raised after each save made in this class. Handlers run synchronously inside the saving
        /// call.
        /// </summary>
        public static event Action? PripominkyZmeneny;

        public static void OznamitZmenu() => PripominkyZmeneny?.Invoke();

        /// <summary>
        /// With no match, FirstOrDefault returns a default tuple whose Popis is null, so the ??
        /// fallback applies. For example, a null or unknown code yields "Textová připomínka".
        /// </summary>
        public static string PopisTypuAkce(string? kod)
        {
            return TypyAkci.FirstOrDefault(x => string.Equals(x.Kod, kod, StringComparison.OrdinalIgnoreCase)).Popis
                   ?? "Textová připomínka";
        }

        public static string PopisOpakovani(string? kod)
        {
            return TypyOpakovani.FirstOrDefault(x => string.Equals(x.Kod, kod, StringComparison.OrdinalIgnoreCase)).Popis
                   ?? "Jednorázově";
        }

        /// <summary>
        /// Takes the later of the scheduled date and the postponement, both without time. Scheduled
        /// 10th and postponed to 15th gives the 15th, while a postponement to the 5th leaves the
        /// 10th, so an earlier postponement has no effect.
        /// </summary>
        public static DateTime EfektivniDatum(Pripominka p)
        {
            if (p.OdlozenoDo.HasValue && p.OdlozenoDo.Value.Date > p.DatumDalsihoPripomenuti.Date)
                return p.OdlozenoDo.Value.Date;

            return p.DatumDalsihoPripomenuti.Date;
        }

        /// <summary>
        /// A missing row, blank JSON or any exception while deserializing gives a fresh default
        /// object. Otherwise the values are clamped, and null collections are replaced so callers
        /// can use them without null checks.
        /// </summary>
        public static NastaveniHlidaniFaktur NacistNastaveniHlidaniFaktur(UcetniDatabaze db)
        {
            // The row is read without tracking, so the returned settings are detached; saving
            // looks the row up again with tracking. SingleOrDefault throws if more than one row
            // has the key, and this call is outside the try.
            var radek = db.NastaveniTabulek.AsNoTracking().SingleOrDefault(n => n.NazevTabulky == KlicNastaveniHlidaniFaktur);
            if (radek == null || string.IsNullOrWhiteSpace(radek.KonfiguraceJson))
                return new NastaveniHlidaniFaktur();

            try
            {
                var nastaveni = JsonSerializer.Deserialize<NastaveniHlidaniFaktur>(radek.KonfiguraceJson, JsonMoznosti) ?? new NastaveniHlidaniFaktur();
                // Intervals are kept in 1..365 and days-before-due in 0..365, so a stored interval
                // of 0 becomes 1 and 500 becomes 365.
                nastaveni.IntervalDni = Math.Clamp(nastaveni.IntervalDni, 1, 365);
                if (nastaveni.IntervalPoSplatnostiVydaneDni != null) nastaveni.IntervalPoSplatnostiVydaneDni = Math.Clamp(nastaveni.IntervalPoSplatnostiVydaneDni.Value, 1, 365);
                if (nastaveni.IntervalPoSplatnostiPrijateDni != null) nastaveni.IntervalPoSplatnostiPrijateDni = Math.Clamp(nastaveni.IntervalPoSplatnostiPrijateDni.Value, 1, 365);
                nastaveni.DnyPredSplatnostiVydane = Math.Clamp(nastaveni.DnyPredSplatnostiVydane, 0, 365);
                nastaveni.DnyPredSplatnostiPrijate = Math.Clamp(nastaveni.DnyPredSplatnostiPrijate, 0, 365);
                // These are null when the JSON has no such properties or stores null for them.
                nastaveni.OdlozeneVydaneDo ??= new Dictionary<int, DateTime>();
                nastaveni.OdlozenePrijateDo ??= new Dictionary<int, DateTime>();
                nastaveni.OdlozeneVydaneNaStart ??= new HashSet<int>();
                nastaveni.OdlozenePrijateNaStart ??= new HashSet<int>();
                return nastaveni;
            }
            catch
            {
                return new NastaveniHlidaniFaktur();
            }
        }

        /// <summary>
        /// The clamping changes the caller's object itself before it is serialized. A row is added
        /// when none exists, otherwise its JSON is replaced. SaveChanges also writes any other
        /// pending changes tracked by this context, and only then is the change event raised.
        /// </summary>
        public static void UlozitNastaveniHlidaniFaktur(UcetniDatabaze db, NastaveniHlidaniFaktur nastaveni)
        {
            nastaveni.IntervalDni = Math.Clamp(nastaveni.IntervalDni, 1, 365);
            if (nastaveni.IntervalPoSplatnostiVydaneDni != null) nastaveni.IntervalPoSplatnostiVydaneDni = Math.Clamp(nastaveni.IntervalPoSplatnostiVydaneDni.Value, 1, 365);
            if (nastaveni.IntervalPoSplatnostiPrijateDni != null) nastaveni.IntervalPoSplatnostiPrijateDni = Math.Clamp(nastaveni.IntervalPoSplatnostiPrijateDni.Value, 1, 365);
            nastaveni.DnyPredSplatnostiVydane = Math.Clamp(nastaveni.DnyPredSplatnostiVydane, 0, 365);
            nastaveni.DnyPredSplatnostiPrijate = Math.Clamp(nastaveni.DnyPredSplatnostiPrijate, 0, 365);
            var json = JsonSerializer.Serialize(nastaveni);
            var radek = db.NastaveniTabulek.SingleOrDefault(n => n.NazevTabulky == KlicNastaveniHlidaniFaktur);
            if (radek == null)
            {
                db.NastaveniTabulek.Add(new NastaveniTabulky
                {
                    NazevTabulky = KlicNastaveniHlidaniFaktur,
                    KonfiguraceJson = json
                });
            }
            else
            {
                radek.KonfiguraceJson = json;
            }
            db.SaveChanges();
            OznamitZmenu();
        }

        /// <summary>
        /// Only the Aktivni filter runs in the database. After ToList, EfektivniDatum and the other
        /// filters run in memory. The time of pracovniDatum is ignored, and the result is ordered
        /// by effective date, then by name. When the flag is false, reminders marked for the next
        /// launch are left out.
        /// </summary>
        public static List<Pripominka> NacistSplatne(UcetniDatabaze db, DateTime pracovniDatum, bool zahrnoutOdlozeneNaPristiSpusteni = true)
        {
            var dnes = pracovniDatum.Date;
            return db.Pripominky
                .AsNoTracking()
                .Where(p => p.Aktivni)
                .ToList()
                .Where(p => zahrnoutOdlozeneNaPristiSpusteni || !p.OdlozenoNaPristiSpusteni)
                .Where(p => EfektivniDatum(p) <= dnes)
                .OrderBy(EfektivniDatum)
                .ThenBy(p => p.Nazev)
                .ToList();
        }

        /// <summary>
        /// Merges three sources into one list: due reminders, then issued invoices, then received
        /// invoices, and sorts them at the end. The flag has the same meaning for the invoice
        /// postponement sets as for reminders.
        /// </summary>
        public static List<SplatnaPolozkaPripominkovace> NacistVsechnySplatne(UcetniDatabaze db, DateTime pracovniDatum, bool zahrnoutOdlozeneNaPristiSpusteni = true)
        {
            var dnes = pracovniDatum.Date;
            var polozky = new List<SplatnaPolozkaPripominkovace>();

            // Czech plural forms: 1 gives "1 den", 2 to 4 give "dny", and everything else,
            // including 0 and 5, gives "dnů".
            string FormatovatDny(int pocet)
            {
                return pocet switch
                {
                    1 => "1 den",
                    2 or 3 or 4 => $"{pocet} dny",
                    _ => $"{pocet} dnů"
                };
            }

            // Interní a provozní připomínky určené k aktivaci v čase.
            foreach (var p in NacistSplatne(db, dnes, zahrnoutOdlozeneNaPristiSpusteni))
            {
                // Placeholders in the name and description are filled in with the working date.
                // When the description is blank, the text falls back to the name plus the action
                // label.
                var nazev = DosaditZastupneSymboly(p.Nazev, dnes);
                var popis = DosaditZastupneSymboly(p.Popis, dnes);
                var text = string.IsNullOrWhiteSpace(popis)
                    ? $"{nazev} – {PopisTypuAkce(p.TypAkce)}"
                    : popis;
                polozky.Add(new SplatnaPolozkaPripominkovace(
                    DruhPolozkyPripominkovace.Pravidlo,
                    p.Id,
                    EfektivniDatum(p),
                    nazev,
                    PopisTypuAkce(p.TypAkce),
                    PopisOpakovani(p.Opakovani),
                    text,
                    p));
            }

            // The settings are read once per call and used by both invoice sections below.
            var nastaveni = NacistNastaveniHlidaniFaktur(db);
            // The interval that must pass after the last dunning letter before an overdue issued
            // invoice is listed again.
            var intervalVydane = nastaveni.EfektivniIntervalVydane;
            var dnyPredVydane = Math.Clamp(nastaveni.DnyPredSplatnostiVydane, 0, 365);
            var dnyPredPrijate = Math.Clamp(nastaveni.DnyPredSplatnostiPrijate, 0, 365);
            var cs = System.Globalization.CultureInfo.GetCultureInfo("cs-CZ");

        // Vydané faktury: po splatnosti a/nebo před splatností podle uživatelských voleb.
            if (nastaveni.HlidatVydanePoSplatnosti || nastaveni.HlidatVydanePredSplatnosti)
            {
            // Templates and documents of type "Dobropis" are excluded, and so are paid invoices,
            // in the query. The remaining checks run in memory per invoice.
            foreach (var f in db.VydaneFaktury.AsNoTracking()
                .Where(f => !f.JeVzor && f.TypDokladu != "Dobropis" && f.UhrazenoCelkem < f.CelkemSDph)
                .ToList())
            {
                var zbyva = f.CelkemSDph - f.UhrazenoCelkem;
                if (zbyva <= 0) continue;
                // An invoice in the next-launch set is skipped only when the caller asks to
                // exclude those marks.
                if (!zahrnoutOdlozeneNaPristiSpusteni && nastaveni.OdlozeneVydaneNaStart.Contains(f.Id)) continue;
                // A dated postponement hides the invoice until that date. Because the test is
                // strictly greater, the invoice shows again on the date itself.
                if (nastaveni.OdlozeneVydaneDo.TryGetValue(f.Id, out var odlozeno) && odlozeno.Date > dnes) continue;

                var splatnost = f.DatumSplatnosti.Date;
                var pocetUpominek = f.PocetUpominek;
                var posledniUpominka = f.DatumPosledniUpominky;
                var infoUpominky = pocetUpominek > 0
                    ? $" · Odesláno upomínek: {pocetUpominek}× (naposledy {posledniUpominka:dd.MM.yyyy})"
                    : " · Zatím bez upomínky";

                // Overdue means the due date is strictly before today. An invoice due today falls
                // into the before-due branch.
                if (splatnost < dnes && nastaveni.HlidatVydanePoSplatnosti)
                {
                // The invoice waits until the interval after the last dunning letter has passed.
                // With an interval of 7 and a letter on the 1st, on the 5th the 8th is later, so
                // it is skipped, and from the 8th it is listed again.
                if (posledniUpominka.HasValue && posledniUpominka.Value.Date.AddDays(intervalVydane) > dnes)
                    continue;

                // Whole days past due. For example, due on the 3rd and today the 10th gives 7,
                // shown as "7 dnů".
                var pocetDni = (dnes - splatnost).Days;
                polozky.Add(new SplatnaPolozkaPripominkovace(
                    DruhPolozkyPripominkovace.VydanaFakturaPoSplatnosti,
                    f.Id,
                    splatnost,
                    $"Vydaná faktura {f.CisloDokladu} – {f.OdberatelNazev}",
                    "Odeslat upomínku e-mailem",
                    $"⚠️ Po splatnosti ({FormatovatDny(pocetDni)})",
                    $"⚠️ PO SPLATNOSTI ({FormatovatDny(pocetDni)}): Neuhrazená vydaná faktura č. {f.CisloDokladu} (VS {f.VariabilniSymbol}) pro {f.OdberatelNazev}. Splatnost {splatnost:dd.MM.yyyy}, zbývá uhradit {zbyva.ToString("N2", cs)} Kč.{infoUpominky}",
                    null,
                    pocetUpominek));
                }
                else if (splatnost >= dnes && splatnost <= dnes.AddDays(dnyPredVydane) && nastaveni.HlidatVydanePredSplatnosti)
                {
                    // A reminder already sent on or after the start of the window suppresses the
                    // item. Due on the 20th with 5 days gives a window from the 15th, so a letter
                    // sent on the 16th hides it and one sent on the 14th does not.
                    if (posledniUpominka.HasValue && posledniUpominka.Value.Date >= splatnost.AddDays(-dnyPredVydane))
                        continue;

                    // Day 0 gets its own label; otherwise the label shows how many days remain.
                    var popisDni = splatnost == dnes ? "⏳ Splatnost dnes" : $"⏳ Blíží se splatnost (za {FormatovatDny((splatnost - dnes).Days)})";
                    polozky.Add(new SplatnaPolozkaPripominkovace(
                        DruhPolozkyPripominkovace.VydanaFakturaPredSplatnosti,
                        f.Id,
                        splatnost,
                        $"Vydaná faktura {f.CisloDokladu} – {f.OdberatelNazev}",
                        "Odeslat připomínku e-mailem",
                        popisDni,
                        $"{popisDni}: Neuhrazená vydaná faktura č. {f.CisloDokladu} (VS {f.VariabilniSymbol}) pro {f.OdberatelNazev}. Splatnost {splatnost:dd.MM.yyyy}, zbývá uhradit {zbyva.ToString("N2", cs)} Kč.{infoUpominky}",
                        null,
                        pocetUpominek));
                }
            }
            }

            // Přijaté faktury: po splatnosti a/nebo před splatností podle uživatelských voleb.
            if (nastaveni.HlidatPrijatePoSplatnosti || nastaveni.HlidatPrijatePredSplatnosti)
            {
            // Received invoices have no template or document-type filter and no dunning count. An
            // unpaid one in the window therefore appears on every call unless it is postponed.
            foreach (var f in db.PrijateFaktury.AsNoTracking()
                .Where(f => f.UhrazenoCelkem < f.CelkemSDph)
                .ToList())
            {
                var zbyva = f.CelkemSDph - f.UhrazenoCelkem;
                if (zbyva <= 0) continue;
                if (!zahrnoutOdlozeneNaPristiSpusteni && nastaveni.OdlozenePrijateNaStart.Contains(f.Id)) continue;
                if (nastaveni.OdlozenePrijateDo.TryGetValue(f.Id, out var odlozeno) && odlozeno.Date > dnes) continue;

                var splatnost = f.DatumSplatnosti.Date;
                if (splatnost < dnes && nastaveni.HlidatPrijatePoSplatnosti)
                {
                    // The registration number is preferred, with the document number used when it
                    // is blank.
                    var evidencni = string.IsNullOrWhiteSpace(f.EvidencniCisloDokladu) ? f.CisloDokladu : f.EvidencniCisloDokladu;
                    var pocetDni = (dnes - splatnost).Days;
                    polozky.Add(new SplatnaPolozkaPripominkovace(
                        DruhPolozkyPripominkovace.PrijataFakturaPoSplatnosti,
                        f.Id,
                        splatnost,
                        $"Přijatá faktura {evidencni} – {f.DodavatelNazev}",
                        "Otevřít přijaté faktury k úhradě",
                        $"⚠️ Po splatnosti ({FormatovatDny(pocetDni)})",
                        $"⚠️ PO SPLATNOSTI ({FormatovatDny(pocetDni)}): Neuhrazený závazek – přijatá faktura {evidencni} (VS {f.VariabilniSymbol}) od {f.DodavatelNazev}. Splatnost {splatnost:dd.MM.yyyy}, zbývá zaplatit {zbyva.ToString("N2", cs)} Kč."));
                }
                else if (splatnost >= dnes && splatnost <= dnes.AddDays(dnyPredPrijate) && nastaveni.HlidatPrijatePredSplatnosti)
                {
                    var evidencni = string.IsNullOrWhiteSpace(f.EvidencniCisloDokladu) ? f.CisloDokladu : f.EvidencniCisloDokladu;
                    var popisDni = splatnost == dnes ? "⏳ Splatnost dnes" : $"⏳ Blíží se splatnost (za {FormatovatDny((splatnost - dnes).Days)})";
                    polozky.Add(new SplatnaPolozkaPripominkovace(
                        DruhPolozkyPripominkovace.PrijataFakturaPredSplatnosti,
                        f.Id,
                        splatnost,
                        $"Přijatá faktura {evidencni} – {f.DodavatelNazev}",
                        "Otevřít přijaté faktury k úhradě",
                        popisDni,
                        $"{popisDni}: Neuhrazený závazek – přijatá faktura {evidencni} (VS {f.VariabilniSymbol}) od {f.DodavatelNazev}. Splatnost {splatnost:dd.MM.yyyy}, zbývá zaplatit {zbyva.ToString("N2", cs)} Kč."));
                }
            }
            }

            // Reminder items carry their effective date and invoice items their due date, so
            // everything is sorted by date first and by name second.
            return polozky.OrderBy(x => x.Termin).ThenBy(x => x.Nazev).ToList();
        }

        /// <summary>
        /// Postpones an invoice in the JSON settings. A next-launch postponement only adds the id
        /// to the set and leaves any dated entry in place. A dated postponement is the working date
        /// plus the given days, or plus the effective interval when the days are missing or not
        /// positive. It replaces any earlier date and removes the next-launch mark. For example, 7
        /// days from 10 March hides the invoice until 17 March.
        /// </summary>
        public static void OdlozitFakturu(UcetniDatabaze db, bool jeVydana, int fakturaId, int? pocetDnu, bool naPristiSpusteni, DateTime pracovniDatum)
        {
            var nastaveni = NacistNastaveniHlidaniFaktur(db);
            if (jeVydana)
            {
                if (naPristiSpusteni)
                    nastaveni.OdlozeneVydaneNaStart.Add(fakturaId);
                else
                {
                    var dny = pocetDnu.HasValue && pocetDnu.Value > 0 ? pocetDnu.Value : nastaveni.EfektivniIntervalVydane;
                    nastaveni.OdlozeneVydaneDo[fakturaId] = pracovniDatum.Date.AddDays(dny);
                    nastaveni.OdlozeneVydaneNaStart.Remove(fakturaId);
                }
            }
            else
            {
                if (naPristiSpusteni)
                    nastaveni.OdlozenePrijateNaStart.Add(fakturaId);
                else
                {
                    var dny = pocetDnu.HasValue && pocetDnu.Value > 0 ? pocetDnu.Value : nastaveni.EfektivniIntervalPrijate;
                    nastaveni.OdlozenePrijateDo[fakturaId] = pracovniDatum.Date.AddDays(dny);
                    nastaveni.OdlozenePrijateNaStart.Remove(fakturaId);
                }
            }
            // Saving clamps, persists and raises the change event.
            UlozitNastaveniHlidaniFaktur(db, nastaveni);
        }

        /// <summary>
        /// Returns at once when JePouzeProCteni is true. Otherwise it clears the next-launch marks
        /// of reminders and invoices, saving each part only when something was marked.
        /// </summary>
        public static void VymazatPriznakyOdlozeniPriStartu(UcetniDatabaze db)
        {
            if (new SpravaLicenceSluzba(db).JePouzeProCteni()) return;

            // This query is tracked, so setting the flag below is written by SaveChanges.
            var interni = db.Pripominky.Where(p => p.Aktivni && p.OdlozenoNaPristiSpusteni).ToList();
            if (interni.Count > 0)
            {
                foreach (var p in interni)
                    p.OdlozenoNaPristiSpusteni = false;
                db.SaveChanges();
            }

            var nastaveni = NacistNastaveniHlidaniFaktur(db);
            if (nastaveni.OdlozeneVydaneNaStart.Count > 0 || nastaveni.OdlozenePrijateNaStart.Count > 0)
            {
                nastaveni.OdlozeneVydaneNaStart.Clear();
                nastaveni.OdlozenePrijateNaStart.Clear();
                UlozitNastaveniHlidaniFaktur(db, nastaveni);
            }
        }

        /// <summary>
        /// Passes the work to ZastupneSymbolySluzba.Dosadit.
        /// </summary>
        public static string DosaditZastupneSymboly(string? text, DateTime datum)
        {
            return ZastupneSymbolySluzba.Dosadit(text, datum);
        }

        public static void OveritOpravneniVystaveniZeVzoru(UcetniDatabaze db)
        {
            SpravaLicenceSluzba.OveritZapisAgendy(db);
        }

        /// <summary>
        /// Deserializes the template into a new issued invoice and fills in placeholders with the
        /// working date in the note, the text above the items, the order number and each item
        /// description. Nothing is saved here.
        /// </summary>
        public static Modely.VydanaFaktura PripravitVydanouFakturuZeVzoru(VzorFaktury vzor, DateTime pracovniDatum)
        {
            var dokument = VzorFakturySluzba.Deserializovat(vzor);
            dokument.Poznamka = ZastupneSymbolySluzba.Dosadit(dokument.Poznamka, pracovniDatum);
            dokument.TextNadPolozkami = ZastupneSymbolySluzba.Dosadit(dokument.TextNadPolozkami, pracovniDatum);
            dokument.CisloObjednavky = ZastupneSymbolySluzba.DosaditVolitelne(dokument.CisloObjednavky, pracovniDatum);
            foreach (var polozka in dokument.Polozky)
                polozka.Popis = ZastupneSymbolySluzba.Dosadit(polozka.Popis, pracovniDatum);
            return dokument;
        }

        /// <summary>
        /// Does the same for received invoices, filling in the description, note, order number and
        /// item descriptions.
        /// </summary>
        public static Modely.PrijataFaktura PripravitPrijatouFakturuZeVzoru(VzorPrijateFaktury vzor, DateTime pracovniDatum)
        {
            var dokument = VzoryPrijateFakturySluzba.Deserializovat(vzor);
            dokument.Popis = ZastupneSymbolySluzba.DosaditVolitelne(dokument.Popis, pracovniDatum);
            dokument.Poznamka = ZastupneSymbolySluzba.DosaditVolitelne(dokument.Poznamka, pracovniDatum);
            dokument.CisloObjednavky = ZastupneSymbolySluzba.DosaditVolitelne(dokument.CisloObjednavky, pracovniDatum);
            foreach (var polozka in dokument.Polozky)
                polozka.Popis = ZastupneSymbolySluzba.Dosadit(polozka.Popis, pracovniDatum);
            return dokument;
        }

        /// <summary>
        /// Changes only the object and does not save, so the caller must call SaveChanges. The last
        /// completion date is recorded and both postponements are cleared.
        /// </summary>
        public static void PosunoutPoSplneni(Pripominka p, DateTime pracovniDatum)
        {
            p.PosledniSplneni = pracovniDatum.Date;
            p.OdlozenoDo = null;
            p.OdlozenoNaPristiSpusteni = false;
            // The next date is advanced from the previous scheduled date, not from the working
            // date, so a reminder overdue by two months moves forward only one month and stays
            // due. AddMonths clamps to the month's end, so 31 January plus a month gives 28 or 29
            // February.
            var aktualni = p.DatumDalsihoPripomenuti.Date;
            switch (p.Opakovani)
            {
                case OpakovaniMesicne:
                    p.DatumDalsihoPripomenuti = aktualni.AddMonths(1);
                    break;
                case OpakovaniCtvrtletne:
                    p.DatumDalsihoPripomenuti = aktualni.AddMonths(3);
                    break;
                case OpakovaniRocne:
                    p.DatumDalsihoPripomenuti = aktualni.AddYears(1);
                    break;
                // One-off and unrecognized repetition codes deactivate the reminder, which removes
                // it from NacistSplatne.
                default:
                    p.Aktivni = false;
                    break;
            }
        }

        /// <summary>
        /// Throws when the reminder no longer exists. Otherwise it advances the reminder, saves and
        /// raises the change event.
        /// </summary>
        public static void OznacitJakoSplnene(UcetniDatabaze db, int pripominkaId, DateTime pracovniDatum)
        {
            var p = db.Pripominky.SingleOrDefault(x => x.Id == pripominkaId) ?? throw new InvalidOperationException("Připomínka již v databázi neexistuje.");
            PosunoutPoSplneni(p, pracovniDatum);
            db.SaveChanges();
            OznamitZmenu();
        }

        /// <summary>
        /// A next-launch postponement sets only the flag and keeps any OdlozenoDo. Positive days
        /// set OdlozenoDo from the working date and clear the flag. With neither, nothing changes,
        /// yet the save and the event still happen. Unlike OdlozitFakturu, there is no default
        /// interval.
        /// </summary>
        public static void Odlozit(UcetniDatabaze db, int pripominkaId, int? pocetDnu, bool naPristiSpusteni, DateTime pracovniDatum)
        {
            var p = db.Pripominky.SingleOrDefault(x => x.Id == pripominkaId) ?? throw new InvalidOperationException("Připomínka již v databázi neexistuje.");
            if (naPristiSpusteni)
            {
                p.OdlozenoNaPristiSpusteni = true;
            }
            else if (pocetDnu.HasValue && pocetDnu.Value > 0)
            {
                p.OdlozenoDo = pracovniDatum.Date.AddDays(pocetDnu.Value);
                p.OdlozenoNaPristiSpusteni = false;
            }
            db.SaveChanges();
            OznamitZmenu();
        }
    }
}
