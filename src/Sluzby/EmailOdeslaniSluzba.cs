/*
 * Prepares issued-invoice and payment-reminder e-mails and hands them to a mail client. It reads
 * the stored invoice, its contact's addresses and the own-company record, builds subject and body
 * text, and writes PDF, ISDOC or ISDOCX attachments into an "email sent" folder beside the
 * database. Both public send methods end in OdeslatEmailSKlientem, which checks the attachment
 * files and then does one of four things, chosen by the e-mail settings: launches Thunderbird,
 * launches a custom program with templated arguments, calls Simple MAPI, or opens a mailto link.
 * Known MAPI failures fall back to mailto, which puts the attachment files on the clipboard.
 * Recording a sent reminder is a separate call that updates the invoice's counter and date.
 */
using Účetní.Databaze;
using Účetní.Modely;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace Účetní.Sluzby;

public static class EmailOdeslaniSluzba
{
    /// <summary>
    /// Sequential ANSI layouts that match the Simple MAPI attachment, message and recipient
    /// structures, so strings marshal as ANSI char pointers and pointer-sized fields use nint;
    /// PoslatMapi fills them in unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiFileDesc { public int Reserved; public int Flags; public int Position; public string? Path; public string? Name; public nint FileType; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiMessage { public int Reserved; public string? Subject; public string? NoteText; public nint MessageType; public nint DateReceived; public nint ConversationId; public int Flags; public nint Originator; public int RecipCount; public nint Recips; public int FileCount; public nint Files; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiRecipDesc { public int Reserved; public int RecipClass; public string? Name; public string? Address; public int EidSize; public nint EntryId; }

    /// <summary>
    /// ANSI Simple MAPI entry point. Every string it receives must fit the system ANSI code page,
    /// which is why PoslatMapi checks the encoding before marshalling.
    /// </summary>
    [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
    private static extern int MAPISendMail(nint session, nint hwnd, ref MapiMessage message, int flags, int reserved);

    /// <summary>
    /// Returns the system ANSI code page number that PoslatMapi uses to test whether the texts can
    /// be encoded.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint GetACP();

    /// <summary>
    /// Returns false for templates, credit notes and invoices whose payments reach or exceed the
    /// total. Otherwise it compares date parts only, against the given day or the program's working
    /// date by default.
    /// </summary>
    public static bool JePoSplatnostiNeuhrazena(VydanaFaktura faktura, DateTime? kDatu = null)
    {
        if (faktura.JeVzor || faktura.TypDokladu == "Dobropis" || faktura.UhrazenoCelkem >= faktura.CelkemSDph)
            return false;

        // Strictly less than, so an invoice due on the reference day itself is not yet overdue; it
        // becomes overdue from the next day.
        return faktura.DatumSplatnosti.Date < (kDatu ?? NastaveniProgramu.PracovniDatum).Date;
    }

    /// <summary>
    /// Loads the invoice as a tracked entity, so SaveChanges can write the incremented counter and
    /// the last-reminder date. Returns the new count, e.g. 2 becomes 3 and 3 is returned.
    /// </summary>
    public static int ZaznamenatOdeslanouUpominku(UcetniDatabaze db, int fakturaId, DateTime? datum = null)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Template rows are excluded here too, so asking for a template's id throws the same
        // InvalidOperationException as asking for a deleted invoice.
        var faktura = db.VydaneFaktury.SingleOrDefault(f => f.Id == fakturaId && !f.JeVzor)
            ?? throw new InvalidOperationException("Vydaná faktura již v databázi neexistuje.");

        faktura.PocetUpominek++;
        // Only the date part is stored, so the time of day in the passed value or the working date
        // is dropped.
        faktura.DatumPosledniUpominky = (datum ?? NastaveniProgramu.PracovniDatum).Date;
        db.SaveChanges();
        // The notification comes after SaveChanges, so it is never raised for a change that failed
        // to save.
        PripominkySluzba.OznamitZmenu();
        return faktura.PocetUpominek;
    }

    /// <summary>
    /// Opens its own short-lived context and uses only the invoice's Id; other values on the passed
    /// object are ignored in favour of the stored row.
    /// </summary>
    public static PodkladyUpominky PripravitUpominku(VydanaFaktura faktura, DateTime? kDatu = null)
    {
        using var db = new UcetniDatabaze();
        return PripravitUpominku(db, faktura.Id, kDatu);
    }

    /// <summary>
    /// Builds reminder subject and body text from the stored invoice without sending anything.
    /// Fully paid invoices are rejected, and so are invoices that are not yet overdue unless
    /// povolitPredSplatnosti allows a before-due or due-today wording.
    /// </summary>
    public static PodkladyUpominky PripravitUpominku(
        UcetniDatabaze db,
        int fakturaId,
        DateTime? kDatu = null,
        bool povolitPredSplatnosti = false)
    {
        // Czech day plural: 1 gives "1 den", 2 to 4 give "dny" (3 gives "3 dny"), and every other
        // count gives "dnů" (5 gives "5 dnů", 12 gives "12 dnů"). It is only called with positive
        // counts.
        string FormatovatDny(int pocet) =>
            pocet == 1
                ? "1 den"
                : pocet is >= 2 and <= 4
                    ? $"{pocet} dny"
                    : $"{pocet} dnů";

        var doklad = db.VydaneFaktury
            .AsNoTracking()
            .Include(f => f.Polozky)
            .SingleOrDefault(f => f.Id == fakturaId && !f.JeVzor)
            ?? throw new InvalidOperationException("Uložená faktura nebyla nalezena.");

        var datum = (kDatu ?? NastaveniProgramu.PracovniDatum).Date;
        if (doklad.UhrazenoCelkem >= doklad.CelkemSDph)
            throw new InvalidOperationException("Faktura je již plně uhrazena.");

        // Whole days between the due date and the reference day. For a due day D, checking on D+5
        // gives 5, checking on D gives 0 and checking on D-3 gives -3.
        var dnyPoSplatnosti = (datum - doklad.DatumSplatnosti.Date).Days;
        if (dnyPoSplatnosti <= 0 && !povolitPredSplatnosti)
            throw new InvalidOperationException("Faktura ještě není po splatnosti.");

        Kontakt? kontakt;
        // The linked contact id takes precedence. Without it, the first address-book entry with
        // the same company ID number is used, and without either there are no recipients.
        if (doklad.KontaktId is int id)
            kontakt = db.Adresar.AsNoTracking().SingleOrDefault(k => k.Id == id);
        else
            kontakt = string.IsNullOrWhiteSpace(doklad.OdberatelIco)
                ? null
                : db.Adresar.AsNoTracking().FirstOrDefault(k => k.Ico == doklad.OdberatelIco);

        // Invalid stored addresses throw a FormatException here, before any text is built.
        var adresy = NacistAdresy(kontakt);
        var firma = db.MojeFirma.AsNoTracking().FirstOrDefault();
        var nazevFirmy = firma?.Nazev ?? string.Empty;
        // The paid-in-full check above already makes this positive; Math.Max still keeps it
        // non-negative.
        var zbyva = Math.Max(0m, doklad.CelkemSDph - doklad.UhrazenoCelkem);
        var cs = CultureInfo.GetCultureInfo("cs-CZ");

        var telo = new StringBuilder();
        telo.AppendLine("Dobrý den,");
        telo.AppendLine();
        string predmet;
        // Positive day counts give the overdue wording. Zero and negative counts are only
        // reachable when povolitPredSplatnosti is set, and give the due-today or upcoming wording;
        // -3 gives "za 3 dny".
        if (dnyPoSplatnosti > 0)
        {
            var odKdy = FormatovatDny(dnyPoSplatnosti);
            predmet = $"Připomínka úhrady faktury č. {doklad.CisloDokladu} ({odKdy} po splatnosti)";
            telo.AppendLine(
                $"dovolujeme si Vám zdvořile připomenout úhradu faktury č. {doklad.CisloDokladu}, která je k dnešnímu dni {odKdy} po splatnosti.");
        }
        else
        {
            var zbyvaDni = -dnyPoSplatnosti;
            predmet = zbyvaDni == 0
                ? "Připomínka dnešní splatnosti faktury č. " + doklad.CisloDokladu
                : $"Připomínka blížící se splatnosti faktury č. {doklad.CisloDokladu} (splatnost {doklad.DatumSplatnosti:dd.MM.yyyy})";
            telo.AppendLine(zbyvaDni == 0
                ? $"dovolujeme si Vám zdvořile připomenout, že dnes ({doklad.DatumSplatnosti:dd.MM.yyyy}) nastává splatnost faktury č. {doklad.CisloDokladu}."
                : $"dovolujeme si Vám zdvořile připomenout blížící se splatnost faktury č. {doklad.CisloDokladu} (za {FormatovatDny(zbyvaDni)}, dne {doklad.DatumSplatnosti:dd.MM.yyyy}).");
        }
        telo.AppendLine();
        telo.AppendLine($"• Číslo faktury: {doklad.CisloDokladu}");
        if (!string.IsNullOrWhiteSpace(doklad.VariabilniSymbol))
            telo.AppendLine($"• Variabilní symbol: {doklad.VariabilniSymbol}");
        telo.AppendLine($"• Datum splatnosti: {doklad.DatumSplatnosti:dd.MM.yyyy}");
        if (dnyPoSplatnosti > 0)
            telo.AppendLine($"• Počet dní po splatnosti: {dnyPoSplatnosti}");
        // The cs-CZ culture with N2 gives space-grouped thousands and a decimal comma with two
        // places, e.g. 12345.5 becomes "12 345,50", whatever the machine's culture.
        telo.AppendLine($"• Celková částka faktury: {doklad.CelkemSDph.ToString("N2", cs)} Kč");
        telo.AppendLine($"• Zbývá k úhradě: {zbyva.ToString("N2", cs)} Kč");
        // The bank code is appended after a slash only when it is present; otherwise the bare
        // account number is printed.
        if (!string.IsNullOrWhiteSpace(firma?.CisloUctu))
        {
            var uctu = string.IsNullOrWhiteSpace(firma.KodBanky)
                ? firma.CisloUctu
                : firma.CisloUctu + "/" + firma.KodBanky;
            telo.AppendLine($"• Číslo účtu: {uctu}");
        }
        if (!string.IsNullOrWhiteSpace(firma?.Iban))
            telo.AppendLine($"• IBAN: {firma.Iban}");
        telo.AppendLine();
        telo.AppendLine("Pro přehled přikládáme kopii faktury ve formátu PDF. Pokud jste platbu již uhradili, považujte prosím tuto zprávu za bezpředmětnou.");
        telo.AppendLine();
        telo.AppendLine("Děkujeme za brzké vyřízení.");
        telo.AppendLine();
        telo.Append("S pozdravem");
        // "S pozdravem" is the last line unless a company name exists, in which case the name
        // follows on its own line.
        if (!string.IsNullOrWhiteSpace(nazevFirmy)) telo.AppendLine().Append(nazevFirmy);

        // Only text and figures are returned; the caller can edit subject and body before passing
        // them to OdeslatUpominkuEmailem.
        return new PodkladyUpominky(doklad.Id, doklad.CisloDokladu, doklad.VariabilniSymbol,
            doklad.DatumSplatnosti, dnyPoSplatnosti, doklad.CelkemSDph, zbyva, adresy, predmet, telo.ToString());
    }

    /// <summary>
    /// Sends an already composed reminder. The subject and body are cleaned, recipients parsed, the
    /// invoice reloaded by id, an optional PDF written to disk, and the message handed to the
    /// configured client.
    /// </summary>
    public static void OdeslatUpominkuEmailem(
        int fakturaId,
        string prijemciText,
        string predmet,
        string telo,
        bool prilozitPdf = true)
    {
        // Cleaning trims the text, so trailing line breaks disappear before the newline check;
        // only inner line breaks in the subject are rejected.
        var xPredmet = OcistitTextEmailu(predmet);
        var xTelo = OcistitTextEmailu(telo);
        if (string.IsNullOrWhiteSpace(xPredmet))
            throw new InvalidOperationException("Vyplňte předmět upomínky.");
        if (xPredmet.Contains('\r') || xPredmet.Contains('\n'))
            throw new InvalidOperationException("Předmět e-mailu nesmí obsahovat nový řádek.");
        // Parsed before the database is opened, so an invalid or blank-separated address fails
        // with a FormatException before any PDF is generated. Empty text yields an empty recipient
        // list.
        var prijemci = ParsovatAdresy(prijemciText);

        using var db = new UcetniDatabaze();
        var faktura = db.VydaneFaktury
            .AsNoTracking()
            .Include(f => f.Polozky)
            .SingleOrDefault(f => f.Id == fakturaId && !f.JeVzor)
            ?? throw new InvalidOperationException("Uložená faktura nebyla nalezena.");

        var prilohy = new List<string>();
        if (prilozitPdf)
        {
            var pdf = PdfTiskSluzba.GenerovatVydanouFakturuPdf(
                db,
                faktura,
                PdfTiskSluzba.VychoziSablona(db, faktura.TypDokladu));
            // The reminder PDF is saved with the "Upominka" prefix, keeping its file name separate
            // from invoice attachments of the same document number.
            prilohy.Add(UlozitPdfProEmail(NastaveniProgramu.AktualniCestaKDatabazi, faktura.CisloDokladu, pdf, "Upominka"));
        }
        OdeslatEmailSKlientem(prijemci, xPredmet, xTelo, prilohy);
    }

    /// <summary>
    /// Načte uloženou vydanou fakturu, připraví zvolené přílohy a předá e-mail
    /// nastavenému e-mailovému klientovi.
    /// </summary>
    public static void OdeslatFakturuEmailem(
        VydanaFaktura faktura,
        TypPrilohyEmailu typPrilohy = TypPrilohyEmailu.PouzePdf)
    {
        // The invoice is reloaded by Id from a fresh context, so unsaved edits on the passed
        // object are not used for the message or the attachments.
        using var db = new UcetniDatabaze();
        var doklad = db.VydaneFaktury
            .AsNoTracking()
            .Include(f => f.Polozky)
            .SingleOrDefault(f => f.Id == faktura.Id && !f.JeVzor)
            ?? throw new InvalidOperationException("Uložená faktura nebyla nalezena.");

        Kontakt? kontakt;
        if (doklad.KontaktId is int id)
            kontakt = db.Adresar.AsNoTracking().SingleOrDefault(k => k.Id == id);
        else
            kontakt = string.IsNullOrWhiteSpace(doklad.OdberatelIco)
                ? null
                : db.Adresar.AsNoTracking().FirstOrDefault(k => k.Ico == doklad.OdberatelIco);

        var adresy = NacistAdresy(kontakt);
        // The subject and body come from templates in the e-mail settings, with placeholders
        // filled by Dosadit.
        var nastaveni = NastaveniProgramu.NacistEmailNastaveni();
        // Only the company name is projected; with no company row the {MojeFirma} placeholder
        // becomes empty.
        var firma = db.MojeFirma.AsNoTracking().Select(f => f.Nazev).FirstOrDefault() ?? "";
        var predmet = OcistitTextEmailu(Dosadit(nastaveni.VychoziPredmetEmailuFaktury, doklad, firma));
        var telo = OcistitTextEmailu(Dosadit(nastaveni.VychoziTextEmailuFaktury, doklad, firma));
        // A template can make the subject span several lines, and that is rejected here. The body
        // may contain line breaks.
        if (predmet.Contains('\r') || predmet.Contains('\n'))
            throw new InvalidOperationException("Předmět e-mailu nesmí obsahovat nový řádek.");

        var prilohy = PripravitPrilohyFaktury(db, doklad, NastaveniProgramu.AktualniCestaKDatabazi, typPrilohy);
        OdeslatEmailSKlientem(adresy, predmet, telo, prilohy);
    }

    /// <summary>
    /// Turns the attachment choice into files on disk and returns their full paths in a fixed
    /// order: PDF, then ISDOC, then ISDOCX. A value matched by none of the checks yields an empty
    /// list, and the mail goes without attachments.
    /// </summary>
    internal static List<string> PripravitPrilohyFaktury(
        UcetniDatabaze db,
        Modely.VydanaFaktura doklad,
        string cestaKDatabazi,
        TypPrilohyEmailu typPrilohy)
    {
        var prilohy = new List<string>();
        // The default template is resolved once and shared by the PDF and the ISDOCX generation.
        var sablona = PdfTiskSluzba.VychoziSablona(db, doklad.TypDokladu);
        if (typPrilohy == TypPrilohyEmailu.PouzePdf ||
            typPrilohy == TypPrilohyEmailu.PdfAIsdoc ||
            typPrilohy == TypPrilohyEmailu.PdfAIsdocx)
        {
            var pdf = PdfTiskSluzba.GenerovatVydanouFakturuPdf(db, doklad, sablona);
            prilohy.Add(UlozitSouborProEmail(
                cestaKDatabazi,
                doklad.CisloDokladu,
                pdf,
                "Faktura",
                ".pdf"));
        }

        if (typPrilohy == TypPrilohyEmailu.PdfAIsdoc ||
            typPrilohy == TypPrilohyEmailu.PouzeIsdoc)
        {
            var isdoc = Sluzby.IsdocVydanaFakturaSluzba.GenerovatIsdocBytes(db, doklad);
            prilohy.Add(UlozitSouborProEmail(
                cestaKDatabazi,
                doklad.CisloDokladu,
                isdoc,
                "Faktura",
                ".isdoc"));
        }

        if (typPrilohy == TypPrilohyEmailu.PdfAIsdocx ||
            typPrilohy == TypPrilohyEmailu.PouzeIsdocx)
        {
            var isdocx = Sluzby.IsdocVydanaFakturaSluzba.GenerovatIsdocxBytes(db, doklad, sablona);

            prilohy.Add(UlozitSouborProEmail(
                cestaKDatabazi,
                doklad.CisloDokladu,
                isdocx,
                "Faktura",
                ".isdocx"));
        }

        return prilohy;
    }

    /// <summary>
    /// Central dispatch to the configured client. Blank attachment entries are skipped, and a
    /// listed file that does not exist aborts with FileNotFoundException before any client is
    /// started.
    /// </summary>
    private static void OdeslatEmailSKlientem(
        List<string> prijemci,
        string predmet,
        string telo,
        IReadOnlyList<string> soubory)
    {
        var prilohy = new List<string>();
        foreach (var soubor in soubory)
        {
            if (string.IsNullOrWhiteSpace(soubor))
                continue;

            var cesta = Path.GetFullPath(soubor);
            if (!File.Exists(cesta))
                throw new FileNotFoundException("Vygenerovaný soubor přílohy nebyl nalezen.", cesta);

            prilohy.Add(cesta);
        }

        var nastaveni = NastaveniProgramu.NacistEmailNastaveni();
        var klient = nastaveni.PreferovanyEmailKlient;
        // "Mailto" goes straight to the mailto link; the message string is shown only if there are
        // attachments.
        if (klient == "Mailto")
        {
            OtevritMailto(prijemci, predmet, telo, prilohy, "Režim mailto nepodporuje předání přílohy.");
            return;
        }

        // These three modes start an executable. "Thunderbird" with an empty path and
        // "Automaticky" search for Thunderbird; "VlastniProgram" requires a configured path.
        if (klient is "Thunderbird" or "VlastniProgram" or "Automaticky")
        {
            if (klient == "VlastniProgram" && string.IsNullOrWhiteSpace(nastaveni.CestaKEmailKlientovi))
                throw new InvalidOperationException("Pro vlastní e-mailový program vyberte cestu v nastavení.");

            var vlastniCesta = nastaveni.CestaKEmailKlientovi;
            // In automatic mode the configured path is used only when it names thunderbird.exe;
            // any other program is ignored and a search is made instead. A configured
            // thunderbird.exe path that does not exist still makes NajitThunderbird throw.
            if (klient == "Automaticky" &&
                !string.Equals(Path.GetFileName(vlastniCesta), "thunderbird.exe", StringComparison.OrdinalIgnoreCase))
                vlastniCesta = string.Empty;

            var thunderbird = NajitThunderbird(vlastniCesta);
            if (thunderbird is not null)
            {
                // No shell execution, and ArgumentList passes each element as one argument with
                // .NET doing the quoting, so spaces and commas in the compose string do not split
                // it.
                var info = new ProcessStartInfo(thunderbird) { UseShellExecute = false };
                // Argument templates apply only to "VlastniProgram". Thunderbird and automatic
                // mode always use -compose with the parameter string, as does a custom program
                // with no template.
                if (klient == "VlastniProgram" && !string.IsNullOrWhiteSpace(nastaveni.ArgumentyEmailKlienta))
                {
                    foreach (var argument in SestavitVlastniArgumenty(
                                 nastaveni.ArgumentyEmailKlienta, prijemci, predmet, telo, prilohy))
                        info.ArgumentList.Add(argument);
                }
                else
                {
                    info.ArgumentList.Add("-compose");
                    info.ArgumentList.Add(SestavitThunderbirdParametry(prijemci, predmet, telo, prilohy));
                }

                if (Process.Start(info) is null)
                    throw new InvalidOperationException("E-mailového klienta se nepodařilo spustit.");
                return;
            }

            // Only automatic mode goes on to MAPI when no executable was found; the explicit modes
            // report the missing program.
            if (klient != "Automaticky")
                throw new FileNotFoundException(
                    "Program Thunderbird nebo zvolený klient nebyl nalezen. Zkontrolujte cestu v nastavení.");
        }
        else if (klient != "BlueMail / Výchozí klient Windows (MAPI)")
            throw new InvalidOperationException("Neznámý e-mailový klient v nastavení.");

        int mapiResult;
        // Missing or wrong-bitness MAPI libraries, and texts that do not fit the ANSI code page,
        // end in mailto with the exception text. Other exceptions reach the caller.
        try { mapiResult = PoslatMapi(prijemci, predmet, telo, prilohy); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or EncoderFallbackException)
        {
            OtevritMailto(prijemci, predmet, telo, prilohy, "Předání přes MAPI selhalo: " + ex.Message);
            return;
        }
        // A result of 0 or 1 ends the call without a fallback. Any other code opens mailto and
        // reports the code.
        if (mapiResult == 1) return;
        if (mapiResult != 0)
            OtevritMailto(prijemci, predmet, telo, prilohy, $"Předání přes MAPI selhalo (kód {mapiResult}).");
    }

    /// <summary>
    /// The attachment folder is "email sent" next to the database file, e.g. a database at
    /// C:\Data\firma.db gives C:\Data\email sent. Relative paths are resolved against the current
    /// directory first.
    /// </summary>
    internal static string SlozkaPripravenychPdf(string cestaKDatabazi)
    {
        var adresarDatabaze = Path.GetDirectoryName(Path.GetFullPath(cestaKDatabazi))
            ?? throw new InvalidOperationException("Nelze určit složku databáze.");
        return Path.Combine(adresarDatabaze, "email sent");
    }

    internal static string UlozitPdfProEmail(
        string cestaKDatabazi,
        string cisloDokladu,
        byte[] pdf,
        string prefix = "Faktura")
    {
        return UlozitSouborProEmail(cestaKDatabazi, cisloDokladu, pdf, prefix, ".pdf");
    }

    /// <summary>
    /// Writes attachment bytes under a sanitized name in the attachment folder and returns the full
    /// path, creating the folder when needed.
    /// </summary>
    internal static string UlozitSouborProEmail(
        string cestaKDatabazi,
        string cisloDokladu,
        byte[] data,
        string prefix,
        string pripona)
    {
        // Invalid file-name characters, control characters and whitespace become underscores, and
        // leading or trailing underscores, dots and spaces are trimmed. "FV 001/A" becomes
        // "FV_001_A". A prefix that ends up empty becomes "Faktura".
        var bezpecnyPrefix = string.Concat((prefix ?? "Faktura")
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) || char.IsWhiteSpace(c) ? '_' : c))
            .Trim('_', '.', ' ');
        if (string.IsNullOrWhiteSpace(bezpecnyPrefix))
            bezpecnyPrefix = "Faktura";
        var bezpecneCislo = string.Concat((cisloDokladu ?? string.Empty)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) || char.IsWhiteSpace(c) ? '_' : c))
            .Trim('_', '.', ' ');
        if (string.IsNullOrWhiteSpace(bezpecneCislo))
            bezpecneCislo = "doklad";
        // Capped at 40 characters, re-trimmed so the cut does not leave a trailing separator. An
        // empty number becomes "doklad".
        if (bezpecneCislo.Length > 40)
            bezpecneCislo = bezpecneCislo[..40].TrimEnd('_', '.', ' ');
        // The extension is normalized: "isdoc" becomes ".isdoc", an existing dot is kept, and a
        // blank value falls back to ".pdf".
        var suffix = string.IsNullOrWhiteSpace(pripona)
            ? ".pdf"
            : pripona.StartsWith('.') ? pripona : "." + pripona;

        var adresar = Path.GetFullPath(SlozkaPripravenychPdf(cestaKDatabazi));
        Directory.CreateDirectory(adresar);

        var zaklad = bezpecnyPrefix + "_" + bezpecneCislo;

        // FileMode.Create overwrites, so the same name is reused on every send. The numbered names
        // Faktura_X_2.pdf up to _50 are tried only when writing throws an IOException, for example
        // because the file is held open. On the 50th attempt the filter is false and the exception
        // reaches the caller.
        for (var poradi = 1; poradi <= 50; poradi++)
        {
            var jmeno = poradi == 1 ? zaklad + suffix : $"{zaklad}_{poradi}{suffix}";
            var cesta = Path.GetFullPath(Path.Combine(adresar, jmeno));
            try
            {
                using (var stream = new FileStream(cesta, FileMode.Create, FileAccess.Write, FileShare.Read))
                    stream.Write(data);
                if (!File.Exists(cesta))
                    throw new IOException("Soubor přílohy se nepodařilo uložit: " + cesta);
                return cesta;
            }
            catch (IOException) when (poradi < 50)
            {
            }
        }

        throw new IOException("Nepodařilo se uložit soubor přílohy do složky pro odesílání e-mailů.");
    }

    /// <summary>
    /// Single-file convenience: a blank path becomes an empty attachment list.
    /// </summary>
    internal static string SestavitThunderbirdParametry(
        IEnumerable<string> prijemci,
        string predmet,
        string telo,
        string soubor)
    {
        return SestavitThunderbirdParametry(
            prijemci,
            predmet,
            telo,
            string.IsNullOrWhiteSpace(soubor) ? [] : [soubor]);
    }

    /// <summary>
    /// Builds the single argument that follows -compose in Thunderbird's key='value' form, e.g.
    /// to='A,B',subject='…',body='…',attachment='file:///C:/…/Faktura_1.pdf'. The "to" key is left
    /// out when there are no recipients.
    /// </summary>
    internal static string SestavitThunderbirdParametry(
        IEnumerable<string> prijemci,
        string predmet,
        string telo,
        IReadOnlyList<string> soubory)
    {
        // Each value is cleaned, its line breaks normalized to LF and its straight apostrophes
        // turned into typographic ones, so no apostrophe in the text can end the quoted value
        // early.
        static string BezpecnaHodnota(string text)
        {
            var bezpecne = OcistitTextEmailu(text)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace('\'', '’');
            return "'" + bezpecne + "'";
        }

        var vysledek = new List<string>();
        // Recipients are parsed again, so a list is deduplicated and an invalid entry throws a
        // FormatException even when the caller already validated it.
        foreach (var prijemce in prijemci)
            PridatOcisteneAdresy(prijemce, vysledek, "Neplatná e-mailová adresa");

        var casti = new List<string>();
        if (vysledek.Count > 0) casti.Add("to=" + BezpecnaHodnota(string.Join(",", vysledek)));
        casti.Add("subject=" + BezpecnaHodnota(predmet));
        casti.Add("body=" + BezpecnaHodnota(telo));
        // Attachments are joined with commas inside one quoted value, with blank entries dropped
        // and paths made absolute and passed as file URLs with apostrophes percent-encoded.
        var prilohy = soubory.Where(s => !string.IsNullOrWhiteSpace(s)).Select(Path.GetFullPath).ToList();
        if (prilohy.Count > 0)
            casti.Add("attachment='" + string.Join(",", prilohy.Select(s => new Uri(s).AbsoluteUri.Replace("'", "%27"))) + "'");

        return string.Join(",", casti);
    }

    /// <summary>
    /// A custom argument template must mention at least one attachment placeholder. The ordinal
    /// comparison makes the placeholders case-sensitive, so "{priloha}" does not count.
    /// </summary>
    internal static void OveritVlastniArgumenty(string sablona)
    {
        if (!sablona.Contains("{Priloha}", StringComparison.Ordinal) &&
            !sablona.Contains("{PrilohaUri}", StringComparison.Ordinal) &&
            !sablona.Contains("{ThunderbirdCompose}", StringComparison.Ordinal))
            throw new FormatException("Argumenty vlastního programu musí obsahovat {Priloha}, {PrilohaUri} nebo {ThunderbirdCompose}.");
    }

    /// <summary>
    /// Each non-blank template line becomes one process argument. Placeholders are replaced by the
    /// cleaned recipients, subject, body or attachments, and attachment lines are dropped or
    /// repeated to fit the number of files.
    /// </summary>
    internal static IEnumerable<string> SestavitVlastniArgumenty(
        string sablona,
        IReadOnlyList<string> prijemci,
        string predmet,
        string telo,
        IReadOnlyList<string> soubory)
    {
        OveritVlastniArgumenty(sablona);

        // Absolute paths; with exactly one file the joined value is just that path.
        var prilohy = soubory.Where(s => !string.IsNullOrWhiteSpace(s)).Select(Path.GetFullPath).ToList();
        var priloha = string.Join(",", prilohy);
        var prijemciVysledek = new List<string>();
        foreach (var adresa in prijemci)
            PridatOcisteneAdresy(adresa, prijemciVysledek, "Neplatná e-mailová adresa");

        // Both recipient forms come from the already validated list: comma-joined for {Prijemci}
        // and semicolon-joined for {PrijemciStrednikem}.
        var hodnoty = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Prijemci"] = string.Join(",", prijemciVysledek),
            ["PrijemciStrednikem"] = string.Join(";", prijemciVysledek),
            ["Predmet"] = OcistitTextEmailu(predmet),
            ["Text"] = OcistitTextEmailu(telo),
            ["Priloha"] = priloha,
            ["PrilohaUri"] = priloha,
            ["ThunderbirdCompose"] = SestavitThunderbirdParametry(prijemciVysledek, predmet, telo, prilohy)
        };

        // Empty and whitespace-only lines are removed, so blank lines in the settings never
        // produce empty arguments.
        var radky = sablona
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
            .Where(radek => !string.IsNullOrWhiteSpace(radek))
            .ToList();
        var vysledek = new List<string>();
        foreach (var radek in radky)
        {
            var jeSablonaPrilohy = radek.Contains("{Priloha}", StringComparison.Ordinal) ||
                                   radek.Contains("{PrilohaUri}", StringComparison.Ordinal);
            // With no files, a line holding an attachment placeholder is left out entirely, unless
            // it also carries {ThunderbirdCompose}.
            if (prilohy.Count == 0 && jeSablonaPrilohy &&
                !radek.Contains("{ThunderbirdCompose}", StringComparison.Ordinal))
                continue;

            // With several files, such a line is emitted once per file with that file's path.
            // Lines "/to {Prijemci}" and "/attach {Priloha}" with two files give "/to …", "/attach
            // …a.pdf" and "/attach …b.isdoc".
            if (prilohy.Count > 1 && jeSablonaPrilohy &&
                !radek.Contains("{ThunderbirdCompose}", StringComparison.Ordinal))
            {
                foreach (var cesta in prilohy)
                    vysledek.Add(Regex.Replace(radek, @"\{(Prijemci|PrijemciStrednikem|Predmet|Text|Priloha|PrilohaUri|ThunderbirdCompose)\}",
                        m => m.Groups[1].Value is "Priloha" or "PrilohaUri" ? cesta : hodnoty[m.Groups[1].Value]));
                continue;
            }

            // The lambda replacement inserts values literally and in a single pass, so a "$" or a
            // placeholder-looking text inside the subject or body is not expanded again. Unknown
            // placeholders such as {Foo} stay as written.
            var posledni = Regex.Replace(radek, @"\{(Prijemci|PrijemciStrednikem|Predmet|Text|Priloha|PrilohaUri|ThunderbirdCompose)\}",
                m => hodnoty[m.Groups[1].Value]);
            vysledek.Add(posledni);
        }

        return vysledek;
    }

    internal static List<string> ParsovatAdresy(string text)
    {
        var vysledek = new List<string>();
        PridatOcisteneAdresy(text, vysledek, "Neplatná e-mailová adresa");
        return vysledek;
    }

    /// <summary>
    /// Reads up to three address fields of the contact; a null contact or blank fields give an
    /// empty list. One field may itself hold several separated addresses.
    /// </summary>
    internal static List<string> NacistAdresy(Kontakt? kontakt)
    {
        var vysledek = new List<string>();
        foreach (var adresa in new[] { kontakt?.Email1, kontakt?.Email2, kontakt?.Email3 }
                     .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!))
            PridatOcisteneAdresy(adresa, vysledek, "Neplatná e-mailová adresa v adresáři");
        return vysledek;
    }

    /// <summary>
    /// Shared address parser. It splits on semicolons, commas and line breaks, validates each part,
    /// and appends only the bare address, skipping addresses already present under a
    /// case-insensitive comparison so the first spelling wins.
    /// </summary>
    private static void PridatOcisteneAdresy(
        string? text,
        List<string> vysledek,
        string popisChyby)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        foreach (var castSurova in text.Split(
            [';', ',', '\r', '\n'],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var cast = castSurova.Trim();
            if (string.IsNullOrWhiteSpace(cast))
                continue;
            var doporucena = cast.Trim('<', '>', '"', '\'', ' ', '\t');
            if (string.IsNullOrWhiteSpace(doporucena))
                continue;

            // The raw part is tried first so the display-name form Name <local@domain> is
            // accepted. Failing that, a copy stripped of surrounding angle brackets and quotes is
            // tried, and if both fail the part is reported with the given error prefix.
            if (!MailAddress.TryCreate(cast, out var mail) &&
                !MailAddress.TryCreate(doporucena, out mail))
                throw new FormatException(popisChyby + ": " + cast);

            // The address is taken without any display name. Results with whitespace or without
            // "@" are rejected, so every listed address can be joined into mailto, Thunderbird or
            // argument strings unchanged.
            var adresa = mail.Address.Trim('<', '>', '"', '\'', ' ', '\t');
            if (string.IsNullOrWhiteSpace(adresa) ||
                !adresa.Contains('@') || adresa.Any(char.IsWhiteSpace))
                throw new FormatException(popisChyby + ": " + cast);

            if (!vysledek.Contains(adresa, StringComparer.OrdinalIgnoreCase))
                vysledek.Add(adresa);
        }
    }

    /// <summary>
    /// Trims the text and removes one pair of enclosing double quotes only when no other quote
    /// occurs inside. "\"Faktura 12\"" becomes Faktura 12, while "\"a\" and \"b\"" stays unchanged.
    /// Null or empty gives an empty string.
    /// </summary>
    private static string OcistitTextEmailu(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var vysledek = text.Trim();
        if (vysledek.Length >= 2 &&
            vysledek[0] == '"' &&
            vysledek[^1] == '"' &&
            vysledek.IndexOf('"', 1) == vysledek.Length - 1)
            vysledek = vysledek[1..^1].Trim();

        return vysledek;
    }

    /// <summary>
    /// Plain text replacement of four placeholders. The amount uses N2 with the current culture
    /// plus " Kč", unlike the reminder text, which uses cs-CZ explicitly.
    /// </summary>
    private static string Dosadit(string text, Modely.VydanaFaktura f, string firma) =>
        text.Replace("{CisloDokladu}", f.CisloDokladu)
            .Replace("{MojeFirma}", firma)
            .Replace("{Castka}", $"{f.CelkemSDph:N2} Kč")
            .Replace("{DatumSplatnosti}", f.DatumSplatnosti.ToString("dd.MM.yyyy"));

    /// <summary>
    /// An explicit path wins and must exist or a FileNotFoundException is thrown; it is not checked
    /// to be Thunderbird. Without one, the standard install folders are tried, then the App Paths
    /// registry entry for the user and then for the machine. Null means nothing was found.
    /// </summary>
    private static string? NajitThunderbird(string? cesta)
    {
        if (!string.IsNullOrWhiteSpace(cesta))
        {
            if (!File.Exists(cesta))
                throw new FileNotFoundException("Zvolený e-mailový klient neexistuje.", cesta);
            return cesta;
        }

        var koreny = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        foreach (var koren in koreny)
        {
            var exe = Path.Combine(koren, "Mozilla Thunderbird", "thunderbird.exe");
            if (File.Exists(exe)) return exe;
        }

        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\thunderbird.exe");
            // The key's default value holds the executable path; it is returned only if that file
            // exists.
            if (key?.GetValue(null) is string exe && File.Exists(exe))
                return exe;
        }

        return null;
    }

    /// <summary>
    /// Fallback for every route that opens a mailto link. Attachment files are checked like in
    /// OdeslatEmailSKlientem, since this is also called directly from the "Mailto" mode.
    /// </summary>
    private static void OtevritMailto(
        List<string> prijemci,
        string predmet,
        string telo,
        IReadOnlyList<string> soubory,
        string chyba)
    {
        var prilohy = new List<string>();
        foreach (var soubor in soubory)
        {
            if (string.IsNullOrWhiteSpace(soubor))
                continue;

            var cesta = Path.GetFullPath(soubor);
            if (!File.Exists(cesta))
                throw new FileNotFoundException("Vygenerovaný soubor přílohy nebyl nalezen.", cesta);

            prilohy.Add(cesta);
        }

        // SetFileDropList puts real file entries on the clipboard; WPF clipboard access needs an
        // STA thread such as the UI thread.
        if (prilohy.Count > 0)
        {
            var schranka = new System.Collections.Specialized.StringCollection();
            foreach (var priloha in prilohy)
                schranka.Add(priloha);
            // mailto přílohy nepodporuje; soubory se vloží do schránky, aby je uživatel
            // mohl vložit do zprávy ručně.
            System.Windows.Clipboard.SetFileDropList(schranka);
        }

        // Recipients are joined with commas without escaping, which the parser's rejection of
        // whitespace supports. Subject and body are percent-encoded, so a space becomes %20 and a
        // line break %0D%0A. The shell opens whatever handles mailto.
        Process.Start(new ProcessStartInfo("mailto:" + string.Join(",", prijemci) +
            "?subject=" + Uri.EscapeDataString(predmet) +
            "&body=" + Uri.EscapeDataString(telo)) { UseShellExecute = true });
        // The warning, including the passed failure reason, appears only when there were
        // attachments; without them the reason is not shown.
        if (prilohy.Count > 0)
            System.Windows.MessageBox.Show(chyba +
                "\nSoubory příloh jsou ve schránce; vložte je do zprávy pomocí Ctrl+V. "
                + "Pokud to klient nepodporuje, připojte je ručně:\n"
                + string.Join("\n", prilohy),
                "Přílohy e-mailu", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Sends through Simple MAPI with ANSI strings and returns the raw MAPI result for the caller
    /// to interpret. Unmanaged memory is always released in the finally block.
    /// </summary>
    private static int PoslatMapi(List<string> prijemci, string predmet, string telo, IReadOnlyList<string> soubory)
    {
        // Registering the code-pages provider lets .NET resolve ANSI code pages other than the
        // built-in ones; repeated registration does no harm.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // The exception fallbacks turn an unrepresentable character into EncoderFallbackException
        // instead of a silent '?', which the caller catches to switch to mailto.
        var encoding = System.Text.Encoding.GetEncoding((int)GetACP(), System.Text.EncoderFallback.ExceptionFallback,
            System.Text.DecoderFallback.ExceptionFallback);

        var prilohy = soubory.Where(s => !string.IsNullOrWhiteSpace(s)).Select(Path.GetFullPath).ToList();
        // Znaky, které kódová stránka ANSI neumí vyjádřit, vyvolají EncoderFallbackException
        // ještě před alokací paměti.
        foreach (var text in prijemci.Append(predmet).Append(telo).Concat(prilohy))
            encoding.GetByteCount(text);

        var velRecip = Marshal.SizeOf<MapiRecipDesc>();
        var velFile = Marshal.SizeOf<MapiFileDesc>();
        // Arrays of zero length are passed as null pointers with a zero count, so a message
        // without recipients or attachments is still valid.
        var alokace = prijemci.Count == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(velRecip * prijemci.Count);
        var allocFiles = prilohy.Count == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(velFile * prilohy.Count);
        // These counters record how many structures were actually written, so the cleanup frees
        // marshalled strings only for filled slots, even if StructureToPtr throws partway.
        var pocetRecip = 0; var pocetFiles = 0;
        try
        {
            foreach (var addr in prijemci)
            {
                var recip = new MapiRecipDesc { RecipClass = 1, Name = addr, Address = "SMTP:" + addr };
                // fDeleteOld is false because the block is fresh and holds no earlier strings to
                // free.
                Marshal.StructureToPtr(recip, IntPtr.Add(alokace, velRecip * pocetRecip), false);
                pocetRecip++;
            }
            foreach (var cesta in prilohy)
            {
                var file = new MapiFileDesc { Position = -1, Path = cesta, Name = Path.GetFileName(cesta) };
                Marshal.StructureToPtr(file, IntPtr.Add(allocFiles, velFile * pocetFiles), false);
                pocetFiles++;
            }

            var msg = new MapiMessage { Subject = predmet, NoteText = telo,
                RecipCount = prijemci.Count, Recips = alokace,
                FileCount = prilohy.Count, Files = allocFiles };
            // A zero session and window handle let MAPI use its own session and window.
            return MAPISendMail(IntPtr.Zero, IntPtr.Zero, ref msg, 0x0008 | 0x0001, 0);
        }
        finally
        {
            // DestroyStructure frees the ANSI strings that StructureToPtr allocated for each slot,
            // and only then is each block released.
            for (var i = 0; i < pocetRecip; i++) Marshal.DestroyStructure<MapiRecipDesc>(IntPtr.Add(alokace, velRecip * i));
            if (alokace != IntPtr.Zero) Marshal.FreeHGlobal(alokace);
            for (var i = 0; i < pocetFiles; i++) Marshal.DestroyStructure<MapiFileDesc>(IntPtr.Add(allocFiles, velFile * i));
            if (allocFiles != IntPtr.Zero) Marshal.FreeHGlobal(allocFiles);
        }
    }
}
