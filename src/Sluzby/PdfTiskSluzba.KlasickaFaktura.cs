/*
 * Builds the QuestPDF document for one issued invoice as a single A4 page definition whose content
 * is one vertical column of blocks in a fixed order: header with optional QR code, the supplier
 * and customer boxes, intro texts, the item table, an optional VAT breakdown, the amount due, a
 * note, a QR code below the table, a clause, signatures and a stamp. Template settings in `s`
 * switch blocks and table columns on or off. Drawing of the QR code, party boxes, frame,
 * signatures, stamp and footer goes to helper methods of the same partial class.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    public static partial class PdfTiskSluzba
    {
        /// <summary>
        /// Carries a party's name, address and tax identifiers.
        /// </summary>
        private sealed record Strana(string Nazev, string Adresa, string Ico, string Dic);

        /// <summary>
        /// `dph` decides whether the VAT breakdown is printed.
        /// </summary>
        private static IDocument KlasickaFaktura(
            TiskovaSablona s,
            byte[]? qr,
            string nadpis,
            VydanaFaktura f,
            MojeFirma firma,
            bool platceDph,
            Strana odberatel,
            bool dph,
            List<Radek> radky,
            string barvaCelkem,
            DateTime tisk)
        {
            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // Margin is in QuestPDF's default unit, points, on all four sides.
                    page.Margin(30);
                    page.DefaultTextStyle(t =>
                        t.FontFamily(s.PismoRodina).FontSize(s.VelikostPisma));

                    page.Content().Column(col =>
                    {
                        // Puts 8 points between consecutive blocks of the column.
                        col.Spacing(8);

                        // --- Horní část (Header/QR) ---
                        // The title and document number are always written; the QR code joins
                        // them only when the template puts it in the header.
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c => {
                                c.Item().Text(nadpis).Bold().FontSize(s.VelikostPisma + 5).FontColor(s.HlavniBarvaHex);
                                c.Item().Text(f.CisloDokladu).SemiBold().FontSize(s.VelikostPisma + 3);
                            });
                            // A fixed-width slot sized as QR size plus horizontal offset; for
                            // example, size 100 and offset 10 reserve 110 points, and the
                            // title column takes the rest.
                            if (qr != null && s.PoziceQrKodu == "VpravoVHeaderu")
                                row.ConstantItem(s.VelikostQrKodu + s.PosunQrX).Element(e => VykreslitQr(e, qr, s, true));
                        });

                        // The supplier box shows the company's own `Ico` and `Dic`, the customer
                        // box the `odberatel` prepared by the caller.
                        col.Item().Row(row =>
                        {
                            // Dodavatel
                            row.RelativeItem().Element(Ramecek).Column(c => VykreslitStranuSablony(c.Item(), "Dodavatel", VlastniFirma(firma), firma, s));

                            // Odběratel
                            row.RelativeItem().Element(Ramecek).Column(c => VykreslitStranuSablony(c.Item(), "Odběratel", odberatel, null, s));

                            // When present, the QR slot becomes a third column in this row and
                            // narrows both party boxes, which share the remaining width equally.
                            if (qr != null && s.PoziceQrKodu == "VedleOdberatele")
                            {
                                row.ConstantItem(s.VelikostQrKodu + s.PosunQrX).Element(e => VykreslitQr(e, qr, s, true));
                            }
                        });

                        // --- Tělo faktury ---
                        if (!string.IsNullOrWhiteSpace(s.UvodniText)) col.Item().Text(s.UvodniText);
                        // Each of the two texts is skipped when null, empty or only whitespace.
                        if (!string.IsNullOrWhiteSpace(f.TextNadPolozkami)) col.Item().Text(f.TextNadPolozkami);

                        col.Item().PaddingTop(s.MezeraPredTabulkou).Table(table =>
                        {
                            // Columns, header cells and row cells must be added under the same
                            // flags in the same order, or cells shift into the wrong columns. With
                            // every flag off there are four columns in ratio 4:1:1:2; with all on
                            // there are eight.
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(4);
                                cols.RelativeColumn(1);
                                if (s.ZobrazitMnozstvi) cols.RelativeColumn(1);
                                if (s.ZobrazitJednotkovouCenu) cols.RelativeColumn(1.5f);
                                cols.RelativeColumn(1);
                                if (s.ZobrazitDPH) cols.RelativeColumn(1.5f);
                                if (s.ZobrazitBezDPH) cols.RelativeColumn(1.5f);
                                cols.RelativeColumn(2);
                            });

                            // A QuestPDF table header is repeated at the top of each page the
                            // table spans.
                            table.Header(header =>
                            {
                                header.Cell().Background(s.HlavniBarvaHex).Padding(5).Text("Popis").FontColor(Colors.White).SemiBold();
                                header.Cell().Background(s.HlavniBarvaHex).Padding(5).AlignCenter().Text("Sazba").FontColor(Colors.White).SemiBold();
                                if (s.ZobrazitMnozstvi) header.Cell().Background(s.HlavniBarvaHex).Padding(5).AlignRight().Text("Md.").FontColor(Colors.White).SemiBold();
                                if (s.ZobrazitJednotkovouCenu) header.Cell().Background(s.HlavniBarvaHex).Padding(5).AlignRight().Text("Cena za MD.").FontColor(Colors.White).SemiBold();
                                header.Cell().Background(s.HlavniBarvaHex).Padding(5).AlignRight().Text("Cena celkem").FontColor(Colors.White).SemiBold();
                                if (s.ZobrazitDPH) header.Cell().Background(s.HlavniBarvaHex).Padding(5).AlignRight().Text("Částka DPH").FontColor(Colors.White).SemiBold();
                                if (s.ZobrazitBezDPH) header.Cell().Background(s.HlavniBarvaHex).Padding(5).AlignRight().Text("Bez DPH").FontColor(Colors.White).SemiBold();
                                header.Cell().Background(s.HlavniBarvaHex).Padding(5).AlignRight().Text("S DPH").FontColor(Colors.White).SemiBold().FontSize(s.VelikostPisma + 1);
                            });

                            foreach (var item in radky)
                            {
                                table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).Text(item.Popis);
                                table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).AlignCenter().Text($"{item.Sazba} %");
                                if (s.ZobrazitMnozstvi) table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).AlignRight().Text($"{item.Mnozstvi:N2}");
                                if (s.ZobrazitJednotkovouCenu) table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).AlignRight().Text($"{item.Cena:N2}");
                                // "Cena celkem" is computed here from quantity times unit price
                                // and is not read from the row; for example, 2.5 × 100 prints 250
                                // with two decimals in the current culture's format.
                                table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).AlignRight().Text($"{(item.Mnozstvi * item.Cena):N2}");
                                if (s.ZobrazitDPH) table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).AlignRight().Text($"{item.Dph:N2}");
                                if (s.ZobrazitBezDPH) table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).AlignRight().Text($"{item.Zaklad:N2}");
                                // The gross column shows the row's own `Celkem`, not a sum of the
                                // cells before it.
                                table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).AlignRight().Text($"{item.Celkem:N2}").SemiBold();
                            }
                        });

                        // --- Patička ---
                        if (dph)
                        {
                            // Rows are grouped by VAT rate and listed by ascending rate. For
                            // example, rows at 21 % with bases 100 and 50 and one at 12 % with
                            // base 200 give two lines: 12 % with 200, then 21 % with 150.
                            col.Item().AlignRight().Column(c =>
                            {
                                c.Item().Table(td =>
                                {
                                    td.ColumnsDefinition(cols =>
                                    {
                                        cols.RelativeColumn();
                                        cols.RelativeColumn();
                                        cols.RelativeColumn();
                                    });

                                    td.Header(h => {
                                        h.Cell().Background(Colors.Grey.Lighten2).Padding(5).Text("Sazba");
                                        h.Cell().Background(Colors.Grey.Lighten2).Padding(5).AlignRight().Text("Základ");
                                        h.Cell().Background(Colors.Grey.Lighten2).Padding(5).AlignRight().Text("DPH");
                                    });

                                    foreach (var g in radky.GroupBy(r => r.Sazba).OrderBy(g => g.Key))
                                    {
                                        td.Cell().Padding(3).Text($"{g.Key} %");
                                        td.Cell().Padding(3).AlignRight().Text($"{g.Sum(r => r.Zaklad):N2}");
                                        td.Cell().Padding(3).AlignRight().Text($"{g.Sum(r => r.Dph):N2}");
                                    }
                                });
                            });
                        }

                        // The total comes from the invoice's stored amount, not from summing
                        // `radky`, and the box is at least 220 points wide.
                        col.Item().AlignRight().MinWidth(220).Element(Ramecek).Column(c =>
                        {
                            c.Item().Background(barvaCelkem).Row(r =>
                            {
                                r.RelativeItem().Padding(8).Text("K úhradě:").FontColor(Colors.White).Bold().FontSize(s.VelikostPisma + 2);
                                r.RelativeItem().Padding(8).AlignRight().Text(Penize(f.CelkemSDph)).FontColor(Colors.White).Bold().FontSize(s.VelikostPisma + 2);
                            });
                        });

                        // The note needs both the template switch and a non-blank note on the
                        // invoice.
                        if (s.ZobrazitPoznamku && !string.IsNullOrWhiteSpace(f.Poznamka))
                            col.Item().Text($"Poznámka: {f.Poznamka}");

                        // The two below-table positions and the under-customer one are handled
                        // here; the other positions were drawn earlier in the header or beside the
                        // customer.
                        if (qr != null && (s.PoziceQrKodu == "PodTabulkouVlevo" || s.PoziceQrKodu == "PodTabulkouVpravo" || s.PoziceQrKodu == "PodOdberatelemVpravo"))
                        {
                            var qrContainer = col.Item();
                            if (s.PoziceQrKodu != "PodTabulkouVlevo")
                                qrContainer = qrContainer.AlignRight();
                            // For the right positions the container is aligned right and `true` is
                            // passed; for the left position the plain container and `false` are
                            // used.
                            VykreslitQr(qrContainer, qr, s, s.PoziceQrKodu != "PodTabulkouVlevo");
                        }

                        // The clause text is framed and needs both the switch and non-blank text.
                        if (s.ZobrazitDolozku && !string.IsNullOrWhiteSpace(s.TextDodaciListADolozky))
                            col.Item().Element(Ramecek).Text(s.TextDodaciListADolozky);

                        // Signatures are always added, with no template switch checked here.
                        col.Item().Element(e => VykreslitPodpisyFaktury(e, s, firma));

                        // The stamp is added only for the end-of-document position; no other stamp
                        // position is handled in this method.
                        if (s.ZobrazitRazitko && s.RazitkoPozice == "NaKonciDokumentu")
                            col.Item().Element(e => VykreslitRazitko(e, firma, s));
                    });
                    // The footer is separate from the content column and receives the print time
                    // `tisk`.
                    page.Footer().Element(e => VykreslitPatickuKlasickeFaktury(e, s, firma, tisk));
                });
            });
        }
    }
}
