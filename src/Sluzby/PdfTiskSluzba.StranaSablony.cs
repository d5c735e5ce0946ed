/*
 * Builds one party block in a QuestPDF column: the heading, name and address rows always appear,
 * while company and VAT numbers appear only when not blank. Supplier contact rows follow only when
 * a firm is passed and the template enables them.
 */
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Modely;

namespace Účetní.Sluzby;

public static partial class PdfTiskSluzba
{
    private static void VykreslitStranuSablony(IContainer container, TiskovaSablona s, MojeFirma? firma,
        string nadpis, Strana strana, bool centrovat = false)
    {
        container.Column(column =>
        {
            // Each call adds a fresh column item, so every row gets its own item, and centring is
            // applied the same way to all rows.
            IContainer Radek() => centrovat ? column.Item().AlignCenter() : column.Item();

            Radek().Text(nadpis).SemiBold();
            Radek().Text(SvazatPredlozky(strana.Nazev)).Bold();
            Radek().Text(SvazatPredlozky(strana.Adresa));
            if (!string.IsNullOrWhiteSpace(strana.Ico))
                Radek().Element(e => VykreslitUdaj(e, $"IČO: {strana.Ico}", s));
            if (!string.IsNullOrWhiteSpace(strana.Dic))
                Radek().Element(e => VykreslitUdaj(e, $"DIČ: {strana.Dic}", s));
            // A null firm skips every contact row even when the template enables them; each blank
            // contact is still left out.
            if (firma != null && s.ZobrazitKontaktyDodavatele)
            {
                if (!string.IsNullOrWhiteSpace(firma.Telefon))
                    Radek().Element(e => VykreslitUdaj(e, $"Telefon: {firma.Telefon}", s));
                if (!string.IsNullOrWhiteSpace(firma.Email))
                    Radek().Element(e => VykreslitUdaj(e, $"E-mail: {firma.Email}", s));
                if (!string.IsNullOrWhiteSpace(firma.Web))
                    Radek().Element(e => VykreslitUdaj(e, $"Web: {firma.Web}", s));
            }
        });
    }
}
