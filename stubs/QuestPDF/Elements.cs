// Stand-in for QuestPDF (not served): the layout tree behind the fluent calls. Every element lays
// itself out for a given width into strips (pieces of a given height that are never split); page
// breaks fall between strips, so columns, tables and text lines flow onto the next page.
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal sealed class Strip
    {
        public double Height;
        public bool PageBreak;
        /// <summary>Draws the strip at x, y in a box of the given width and height.</summary>
        public Action<Canvas, double, double, double, double>? Draw;
    }

    internal sealed class Block
    {
        public double Width;
        public List<Strip> Strips { get; } = new();
        public double Height => Strips.Sum(s => s.Height);

        public Strip Merge() => Merge(Height);

        public Strip Merge(double height)
        {
            var parts = Strips.Where(s => !s.PageBreak).ToList();
            return new Strip
            {
                Height = height,
                Draw = (c, x, y, w, h) =>
                {
                    foreach (var s in parts)
                    {
                        s.Draw?.Invoke(c, x, y, w, s.Height);
                        y += s.Height;
                    }
                }
            };
        }

        public static Block Single(double width, Strip strip)
        {
            var b = new Block { Width = width };
            b.Strips.Add(strip);
            return b;
        }
    }

    internal abstract class Element
    {
        public abstract Block Layout(TextStyle style, double width, double? height);
    }

    /// <summary>The slot behind every IContainer: empty until a fluent call puts an element in it.</summary>
    internal sealed class Container : Element, IContainer
    {
        public Element? Child;
        public Element? Owner;
        public TableCell? Cell;

        public override Block Layout(TextStyle style, double width, double? height)
            => Child?.Layout(style, width, height) ?? new Block();

        /// <summary>
        /// Setting a child silently replaces any earlier one, so a second fluent call on the same
        /// container drops the element the first call put there. QuestPDF instead throws a
        /// DocumentComposeException when a single-child container is given a second child.
        /// </summary>
        public T Put<T>(T element) where T : Element
        {
            Child = element;
            return element;
        }
    }

    internal abstract class Wrapper : Element
    {
        public readonly Container Inner = new();
        protected Wrapper() => Inner.Owner = this;
    }

    internal sealed class Padding : Wrapper
    {
        public double Left, Top, Right, Bottom;

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var inner = Inner.Layout(style, Math.Max(0, width - Left - Right), height - Top - Bottom);
            var b = new Block { Width = inner.Width + Left + Right };
            if (Top > 0) b.Strips.Add(new Strip { Height = Top });
            foreach (var s in inner.Strips)
                b.Strips.Add(new Strip { Height = s.Height, PageBreak = s.PageBreak, Draw = s.Draw == null ? null : (c, x, y, w, h) => s.Draw(c, x + Left, y, Math.Max(0, w - Left - Right), h) });
            if (Bottom > 0) b.Strips.Add(new Strip { Height = Bottom });
            return b;
        }
    }

    internal sealed class Background : Wrapper
    {
        public string Color = "#FFFFFF";

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var inner = Inner.Layout(style, width, height);
            // Merging turns the wrapped content into one strip that is never split, so a
            // background cannot continue onto a following page. In QuestPDF, content under
            // Background still breaks across pages, with the colour drawn on each piece.
            var merged = inner.Merge();
            return Block.Single(inner.Width, new Strip
            {
                Height = merged.Height,
                Draw = (c, x, y, w, h) => { c.FillRect(Color, x, y, w, h); merged.Draw!(c, x, y, w, h); }
            });
        }
    }

    internal sealed class Border : Wrapper
    {
        public double Left, Top, Right, Bottom;
        public string Color = "#000000";

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var inner = Inner.Layout(style, width, height);
            // As with Background, the bordered content becomes one unsplittable strip, whereas
            // QuestPDF lets bordered content run over several pages.
            var merged = inner.Merge();
            return Block.Single(inner.Width, new Strip
            {
                Height = merged.Height,
                Draw = (c, x, y, w, h) =>
                {
                    merged.Draw!(c, x, y, w, h);
                    if (Top > 0) c.Line(Color, Top, x, y, x + w, y);
                    if (Bottom > 0) c.Line(Color, Bottom, x, y + h, x + w, y + h);
                    if (Left > 0) c.Line(Color, Left, x, y, x, y + h);
                    if (Right > 0) c.Line(Color, Right, x + w, y, x + w, y + h);
                }
            });
        }
    }

    internal sealed class Align : Wrapper
    {
        /// <summary>0 left/top, 0.5 centre/middle, 1 right/bottom; null leaves that direction alone.</summary>
        public double? Horizontal, Vertical;

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var inner = Inner.Layout(style, width, height);
            var iw = inner.Width;
            if (Vertical is { } v)
            {
                var merged = inner.Merge();
                return Block.Single(iw, new Strip
                {
                    Height = merged.Height,
                    Draw = (c, x, y, w, h) => merged.Draw!(c, x + (w - iw) * (Horizontal ?? 0), y + (h - merged.Height) * v, Horizontal == null ? w : iw, merged.Height)
                });
            }
            var b = new Block { Width = iw };
            foreach (var s in inner.Strips)
                b.Strips.Add(new Strip { Height = s.Height, PageBreak = s.PageBreak, Draw = s.Draw == null ? null : (c, x, y, w, h) => s.Draw(c, x + (w - iw) * (Horizontal ?? 0), y, iw, h) });
            return b;
        }
    }

    internal sealed class Size : Wrapper
    {
        public double? Width, MinWidth, MaxWidth, Height, MinHeight;

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var w = Math.Min(width, Width ?? MaxWidth ?? width);
            var inner = Inner.Layout(style, w, Height ?? height);
            var natural = Width ?? Math.Min(width, Math.Max(inner.Width, MinWidth ?? 0));
            if (Height == null && MinHeight == null)
            {
                var b = new Block { Width = natural };
                foreach (var s in inner.Strips)
                    b.Strips.Add(new Strip { Height = s.Height, PageBreak = s.PageBreak, Draw = s.Draw == null ? null : (c, x, y, bw, h) => s.Draw(c, x, y, Math.Min(bw, natural), h) });
                return b;
            }
            var merged = inner.Merge();
            var vyska = Height ?? Math.Max(inner.Height, MinHeight ?? 0);
            return Block.Single(natural, new Strip { Height = vyska, Draw = (c, x, y, bw, h) => merged.Draw!(c, x, y, Math.Min(bw, natural), h) });
        }
    }

    internal sealed class Unbreakable : Wrapper
    {
        public override Block Layout(TextStyle style, double width, double? height)
        {
            var inner = Inner.Layout(style, width, height);
            return Block.Single(inner.Width, inner.Merge());
        }
    }

    internal sealed class StyleScope : Wrapper
    {
        public Func<TextStyle, TextStyle> Style = s => s;

        public override Block Layout(TextStyle style, double width, double? height)
            => Inner.Layout(Style(TextStyle.Default).Over(style), width, height);
    }

    internal sealed class PageBreakElement : Element
    {
        public override Block Layout(TextStyle style, double width, double? height)
            => Block.Single(0, new Strip { PageBreak = true });
    }

    internal sealed class LineElement : Element
    {
        public double Thickness;
        public string Color = "#000000";

        public override Block Layout(TextStyle style, double width, double? height)
            => Block.Single(width, new Strip { Height = Thickness, Draw = (c, x, y, w, h) => c.Line(Color, Thickness, x, y + Thickness / 2, x + w, y + Thickness / 2) });
    }

    internal sealed class ColumnElement : Element
    {
        public readonly List<Container> Items = new();
        public double Spacing;

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var b = new Block();
            for (var i = 0; i < Items.Count; i++)
            {
                if (i > 0 && Spacing > 0) b.Strips.Add(new Strip { Height = Spacing });
                var item = Items[i].Layout(style, width, null);
                b.Width = Math.Max(b.Width, item.Width);
                b.Strips.AddRange(item.Strips);
            }
            return b;
        }
    }

    internal sealed class RowElement : Element
    {
        public readonly List<(Container Slot, double? Constant, double Relative)> Items = new();
        public double Spacing;

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var mezery = Spacing * Math.Max(0, Items.Count - 1);
            var konstantni = Items.Where(i => i.Constant != null).Sum(i => i.Constant!.Value);
            var podily = Items.Where(i => i.Constant == null).Sum(i => i.Relative);
            var zbyva = Math.Max(0, width - konstantni - mezery);
            var sirky = Items.Select(i => i.Constant ?? (podily > 0 ? zbyva * i.Relative / podily : 0)).ToList();
            // Each item is merged into one strip, and the whole row is a single strip as tall as
            // its tallest item, so a row never breaks across pages here. QuestPDF lets row items
            // continue on the next page.
            var bloky = Items.Select((i, n) => i.Slot.Layout(style, sirky[n], height).Merge()).ToList();
            var vyska = bloky.Count == 0 ? 0 : bloky.Max(s => s.Height);
            var celkem = podily > 0 ? width : konstantni + mezery;
            return Block.Single(celkem, new Strip
            {
                Height = vyska,
                Draw = (c, x, y, w, h) =>
                {
                    for (var n = 0; n < bloky.Count; n++)
                    {
                        bloky[n].Draw!(c, x, y, sirky[n], h);
                        x += sirky[n] + Spacing;
                    }
                }
            });
        }
    }

    internal sealed class TableCell
    {
        public readonly Container Slot = new();
        public int Span = 1;
    }

    internal sealed class TableElement : Element
    {
        public readonly List<(double? Constant, double Relative)> Columns = new();
        public readonly List<TableCell> HeaderCells = new();
        public readonly List<TableCell> Cells = new();

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var konstantni = Columns.Where(c => c.Constant != null).Sum(c => c.Constant!.Value);
            var podily = Columns.Where(c => c.Constant == null).Sum(c => c.Relative);
            var zbyva = Math.Max(0, width - konstantni);
            var sirky = Columns.Select(c => c.Constant ?? (podily > 0 ? zbyva * c.Relative / podily : 0)).ToList();
            var b = new Block { Width = width };
            // Header rows are emitted once, before the body. QuestPDF repeats a table header at
            // the top of every page the table continues onto, which this stub does not do.
            b.Strips.AddRange(Radky(HeaderCells, style, sirky));
            b.Strips.AddRange(Radky(Cells, style, sirky));
            return b;
        }

        private IEnumerable<Strip> Radky(List<TableCell> bunky, TextStyle style, List<double> sirky)
        {
            var radek = new List<(double X, double W, Strip S)>();
            var sloupec = 0;
            foreach (var bunka in bunky)
            {
                var span = Math.Clamp(bunka.Span, 1, Math.Max(1, sirky.Count));
                if (sloupec + span > sirky.Count && radek.Count > 0)
                {
                    yield return Radek(radek);
                    radek = new();
                    sloupec = 0;
                }
                var x = sirky.Take(sloupec).Sum();
                var w = sirky.Skip(sloupec).Take(span).Sum();
                radek.Add((x, w, bunka.Slot.Layout(style, w, null).Merge()));
                sloupec += span;
            }
            if (radek.Count > 0) yield return Radek(radek);
        }

        private static Strip Radek(List<(double X, double W, Strip S)> bunky)
        {
            var vyska = bunky.Max(b => b.S.Height);
            return new Strip
            {
                Height = vyska,
                Draw = (c, x, y, w, h) => { foreach (var b in bunky) b.S.Draw!(c, x + b.X, y, b.W, h); }
            };
        }
    }

    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class TextSpan
    {
        public string Text = "";
        public SpanKind Kind;
        public TextStyle Style = TextStyle.Default;
    }

    internal sealed class TextElement : Element
    {
        public readonly List<TextSpan> Spans = new();
        public Func<TextStyle, TextStyle>? Style;

        public override Block Layout(TextStyle style, double width, double? height)
        {
            if (Style != null) style = Style(style);
            var radky = new List<List<(TextSpan Span, TextStyle Style, string Text, double X)>> { new() };
            var vysky = new List<double> { 0 };
            var sirky = new List<double> { 0 };
            foreach (var span in Spans)
            {
                var s = span.Style.Over(style);
                var font = Canvas.Font(s);
                var lineHeight = font.GetHeight();
                // Page-number and page-count spans are measured as the text "99", because their
                // real value is known only at drawing time. A number of three or more digits can
                // therefore be wider than the room measured for it.
                var text = span.Kind == SpanKind.Text ? span.Text : "99";
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"\n|[^\S\n]+|\S+"))
                {
                    if (m.Value == "\n")
                    {
                        vysky[^1] = Math.Max(vysky[^1], lineHeight);
                        radky.Add(new()); vysky.Add(0); sirky.Add(0);
                        continue;
                    }
                    var sirka = Canvas.Measure(m.Value, font);
                    var mezera = string.IsNullOrWhiteSpace(m.Value);
                    if (!mezera && sirky[^1] + sirka > width + 0.01 && radky[^1].Count > 0)
                    {
                        radky.Add(new()); vysky.Add(0); sirky.Add(0);
                    }
                    if (mezera && radky[^1].Count == 0 && radky.Count > 1) continue;
                    radky[^1].Add((span, s, m.Value, sirky[^1]));
                    sirky[^1] += sirka;
                    vysky[^1] = Math.Max(vysky[^1], lineHeight);
                }
                if (vysky[^1] == 0) vysky[^1] = lineHeight;
            }
            var b = new Block { Width = Math.Min(width, sirky.Count == 0 ? 0 : sirky.Max()) };
            for (var i = 0; i < radky.Count; i++)
            {
                var radek = radky[i];
                b.Strips.Add(new Strip
                {
                    Height = vysky[i],
                    Draw = (c, x, y, w, h) =>
                    {
                        foreach (var kus in radek)
                        {
                            var text = kus.Span.Kind switch
                            {
                                SpanKind.PageNumber => c.PageNumber.ToString(),
                                SpanKind.TotalPages => c.TotalPages.ToString(),
                                _ => kus.Text,
                            };
                            c.Text(text, kus.Style, x + kus.X, y);
                        }
                    }
                });
            }
            return b;
        }
    }

    internal sealed class ImageElement : Element
    {
        public byte[] Data = Array.Empty<byte>();
        public bool FitArea;

        public override Block Layout(TextStyle style, double width, double? height)
        {
            var (iw, ih) = Canvas.ImageSize(Data);
            var scale = width / iw;
            if (FitArea && height is { } h && ih * scale > h) scale = h / ih;
            var w = iw * scale;
            var vyska = ih * scale;
            return Block.Single(w, new Strip { Height = vyska, Draw = (c, x, y, bw, bh) => c.Image(Data, x, y, w, vyska) });
        }
    }
}
