/*
 * Draws parts of a printed business document with QuestPDF. It covers the item table's header and
 * cells, the totals block with a per-rate VAT breakdown, and the document header built from a
 * logo, title, supplier side and QR code. The nested classes hold their inputs in fields that the
 * caller fills before passing their methods to QuestPDF as element, column or row callbacks.
 * Layout choices depend on text settings such as StylOhraniceniTabulky, PoziceLoga and
 * RozvrzeniHlavicky. Any value other than the ones compared falls through to the default branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Účetní.Modely;

namespace Účetní.Sluzby
{
    public static partial class PdfTiskSluzba
    {
        private sealed partial class io
        {
            /// <summary>
            /// Emits three header cells, five when ceny is set, and six when dph is also set.
            /// Because the dph check sits inside the ceny branch, dph alone adds no column.
            /// </summary>
            internal void ZahlaviTabulky(TableCellDescriptor h)
            {
                h.Cell().Element(Hlavicka).Text("Položka");
                h.Cell().Element(Hlavicka).Text("Množství");
                h.Cell().Element(Hlavicka).Text("MJ");
                if (ceny)
                {
                    h.Cell().Element(Hlavicka).Text("Cena/MJ");
                    if (dph)
                        h.Cell().Element(Hlavicka).Text("DPH %");
                    h.Cell().Element(Hlavicka).Text("Celkem");
                }
            }

            /// <summary>
            /// "PlnaMrizka" gives a full border and "PouzeVodorovne" a bottom rule, both in barva.
            /// Any other value leaves the header cell unbordered. The border is added before
            /// padding, so it wraps the padded area.
            /// </summary>
            internal IContainer Hlavicka(IContainer e)
            {
                if (s.StylOhraniceniTabulky == "PlnaMrizka")
                    e = e.Border(0.5f).BorderColor(barva);
                else if (s.StylOhraniceniTabulky == "PouzeVodorovne")
                    e = e.BorderBottom(0.5f).BorderColor(barva);
                // In the normal form, the text takes barva as its colour. In the inverted form,
                // barva fills the background and the text style comes from ig.cdw.cgx.
                if (!InverzniHlavicka(s))
                    return e.Padding(4).DefaultTextStyle(x => x.FontColor(barva).SemiBold());
                return e.Background(barva).Padding(4).DefaultTextStyle(ig.cdw.cgx);
            }

            /// <summary>
            /// Items stack in a fixed order: base and VAT lines, the total due, the payment recap,
            /// then one line per VAT group.
            /// </summary>
            internal void Souhrn(ColumnDescriptor c)
            {
                if (dph)
                {
                    c.Item().Element(e => VykreslitUdaj(e, $"Základ: {Penize(zaklad)}", s));
                    c.Item().Element(e => VykreslitUdaj(e, $"DPH: {Penize(dan)}", s));
                }
                // The item is reassigned, so the optional highlight (background, padding of 7,
                // text style) wraps the total's text.
                var polozkaCelkem = c.Item();
                if (s.ZvyraznitCelkovouCastku)
                    polozkaCelkem = polozkaCelkem.Background(barvaCelkem).Padding(7).DefaultTextStyle(ig.cdw.cgy);
                // The total is two points larger than s.VelikostPisma, so 10 gives 12.
                polozkaCelkem.Text("Celkem k úhradě: " + Penize(celkem)).Bold().FontSize(s.VelikostPisma + 2);
                // The paid and remaining amounts need a non-null faktura and both template flags.
                if (faktura != null && s.RozsireneUdajeFaktury && s.ZobrazitRekapitulaciPlateb)
                {
                    c.Item().Element(e => VykreslitUdaj(e, $"Uhrazeno celkem: {Penize(faktura.UhrazenoCelkem)}", s));
                    c.Item().Text("Zbývá uhradit: " + Penize(faktura.ZbyvaUhradit)).Bold();
                }
                if (dph)
                {
                    // Rows are grouped by the key from ig.cdw.cgz and ordered by ig.cdw.cha. Two
                    // rows that share a key print as one line with their base and VAT amounts
                    // summed.
                    foreach (var skupina in radky.GroupBy(ig.cdw.cgz).OrderBy(ig.cdw.cha))
                        c.Item().Text($"DPH {skupina.Key} %: základ {Penize(skupina.Sum(ig.cdw.chb))}, DPH {Penize(skupina.Sum(ig.cdw.chc))}");
                }
            }

            internal void Podpisy(IContainer e)
            {
                VykreslitPodpisyFaktury(e, s, firma);
            }

            internal void Razitko(IContainer e)
            {
                VykreslitRazitko(e, firma, s);
            }

            internal void DalsiRazitko(IContainer e)
            {
                VykreslitRazitko(e, firma, s);
            }

            internal void PatickaFaktury(IContainer e)
            {
                // The footer receives the current time at the moment this element is composed.
                VykreslitPatickuKlasickeFaktury(e, s, firma, DateTime.Now);
            }

            internal void PatickaSablony(IContainer e)
            {
                VykreslitPatickuSablony(e, s);
            }
        }

        /// <summary>
        /// Bunka reads sestava.s, so sestava must be set before the row's cells are drawn.
        /// </summary>
        private sealed class RadekTabulky
        {
            public bool zebra;
            public io sestava;

            internal IContainer Bunka(IContainer e)
            {
                // Body cells use fixed lighter greys, unlike the header, which uses barva.
                if (sestava.s.StylOhraniceniTabulky == "PlnaMrizka")
                    e = e.Border(0.5f).BorderColor(Colors.Grey.Lighten1);
                else if (sestava.s.StylOhraniceniTabulky == "PouzeVodorovne")
                    e = e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);
                // When zebra is set, the cell gets a fixed background so alternating rows can be
                // told apart.
                if (zebra)
                    e = e.Background("#F8FAFC");
                // "Kompaktni" gives a padding of 2. Any other layout gives 4.
                return e.Padding(sestava.s.StylRozvrzeni == "Kompaktni" ? 2 : 4);
            }
        }

        private sealed class HlavickaDokladu
        {
            public MojeFirma? firma;
            public TiskovaSablona s;
            public bool centrovat;
            public string nadpis;
            public string? podnadpis;
            public string cislo;
            public bool logo;
            public string vlastniStrana;
            public bool logoNad;
            public bool qrPodOdberatelem;
            public List<string> udaje;
            public byte[]? qr;

            internal void Obrazek(IContainer e, bool right = false, bool centered = false)
            {
                // This dereferences firma, so firma must be non-null whenever a logo is drawn.
                VykreslitLogo(e, firma.LogoObrazek, s, right, centered);
            }

            internal void Titul(IContainer e)
            {
                e.Column(c =>
                {
                    // Each call adds a new column item, centred when centrovat is set.
                    IContainer Polozka() => centrovat ? c.Item().AlignCenter() : c.Item();

                    // The title is seven points above s.VelikostPisma and the number three above
                    // it, so 10 gives 17 and 13.
                    Polozka().Text(nadpis).FontSize(s.VelikostPisma + 7).Bold().FontColor(s.HlavniBarvaHex);
                    if (podnadpis != null)
                        Polozka().Text(podnadpis).FontColor(s.HlavniBarvaHex);
                    Polozka().Text(cislo).FontSize(s.VelikostPisma + 3).SemiBold();
                });
            }

            internal void Obsah(IContainer e)
            {
                // centrovat picks between a stacked, centred layout and a row layout.
                if (centrovat)
                    e.Column(ObsahNaStred);
                else
                    e.Column(ObsahVRadku);
            }

            internal void ObsahNaStred(ColumnDescriptor c)
            {
                if (logo)
                    c.Item().AlignCenter().Element(e => Obrazek(e, centered: true));
                // In the centred layout, the supplier side sits between the logo and the title.
                c.Item().PaddingVertical(4).AlignCenter().Element(x => VykreslitStranuSablony(x, vlastniStrana, VlastniFirma(firma), firma, s, true));
                c.Item().AlignCenter().Element(Titul);
            }

            internal void ObsahVRadku(ColumnDescriptor c)
            {
                // With logoNad, the logo gets its own row above the content. It is right-aligned
                // only for "Vpravo".
                if (logoNad)
                {
                    var polozka = c.Item().PaddingBottom(5);
                    if (s.PoziceLoga == "Vpravo")
                        polozka = polozka.AlignRight();
                    polozka.Element(e => Obrazek(e, s.PoziceLoga == "Vpravo"));
                }
                c.Item().Row(RadekObsahu);
            }

            internal void RadekObsahu(RowDescriptor row)
            {
                // The logo column is VelikostLoga plus PosunLogaX wide, so 80 and 10 give 90. With
                // logoNad, the logo stays out of the row.
                if (logo && !logoNad && s.PoziceLoga == "Vlevo")
                    row.ConstantItem(s.VelikostLoga + s.PosunLogaX).Element(e => Obrazek(e));
                // "DodavatelVedleLoga" splits the space into two equal columns. The detail lines
                // in udaje are listed there only when the QR code is not placed under the
                // customer.
                if (s.RozvrzeniHlavicky == "DodavatelVedleLoga")
                {
                    row.RelativeItem().PaddingHorizontal(6).Element(x => VykreslitStranuSablony(x, vlastniStrana, VlastniFirma(firma), firma, s));
                    row.RelativeItem().PaddingHorizontal(6).Column(info =>
                    {
                        info.Item().Element(Titul);
                        if (!qrPodOdberatelem)
                        {
                            foreach (var u in udaje)
                                info.Item().Element(x => VykreslitUdaj(x, u, s));
                        }
                    });
                }
                else
                {
                    // Any other header layout shows only the title, with wider padding of 8.
                    row.RelativeItem().PaddingHorizontal(8).Element(Titul);
                }
                if (logo && !logoNad && s.PoziceLoga == "Vpravo")
                    row.ConstantItem(s.VelikostLoga + s.PosunLogaX).Element(e => Obrazek(e, right: true));
            }

            internal void ObsahSQrKodem(RowDescriptor row)
            {
                row.RelativeItem().PaddingRight(10).Element(Obsah);
                // The QR column is VelikostQrKodu plus PosunQrX wide and the content fills the
                // rest. qr must be non-null when this runs.
                row.ConstantItem(s.VelikostQrKodu + s.PosunQrX).Element(e => VykreslitQr(e, qr!, s, true));
            }
        }

        private sealed partial class iy
        {
            public bool centrovat;
            public string nadpis;
            public Strana strana;
            public TiskovaSablona s;
            public MojeFirma? firma;
            /// <summary>
            /// Five callbacks, each drawing into the IContainer it is given.
            /// </summary>
            public Action<IContainer> cpl;
            public Action<IContainer> cpm;
            public Action<IContainer> cpn;
            public Action<IContainer> cpo;
            public Action<IContainer> cpp;
        }
    }
}
