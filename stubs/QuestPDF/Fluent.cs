// Stand-in for QuestPDF (not served): the fluent API the printing code calls, written from those
// calls. Each call puts an element of Elements.cs into the container it is called on.
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocument, IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var d = new Document();
            handler(d);
            return d;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            _pages.Add(p);
        }

        private static readonly TextStyle Base = new TextStyle().FontFamily("Arial").FontSize(12).FontColor("#000000");

        internal byte[] Render()
        {
            var laid = new List<(PageDescriptor P, double W, double H, Strip Header, Strip Footer, List<List<(Strip S, double Y)>> Pages)>();
            foreach (var p in _pages)
            {
                var style = p.Style(TextStyle.Default).Over(Base);
                var cw = Math.Max(1, p.Width - p.Left - p.Right);
                var header = p.HeaderSlot.Layout(style, cw, null).Merge();
                var footer = p.FooterSlot.Layout(style, cw, null).Merge();
                var content = p.ContentSlot.Layout(style, cw, null);
                var height = p.Continuous ? p.Top + p.Bottom + header.Height + footer.Height + content.Height : p.Height;
                var room = height - p.Top - p.Bottom - header.Height - footer.Height;
                var pages = new List<List<(Strip, double)>> { new() };
                double y = 0;
                foreach (var s in content.Strips)
                {
                    if (s.PageBreak) { pages.Add(new()); y = 0; continue; }
                    // A strip taller than the room is placed on a page of its own and drawn past
                    // the bottom margin into the footer. QuestPDF instead fails with a
                    // DocumentLayoutException when content can never fit on a page.
                    if (y + s.Height > room + 0.01 && pages[^1].Count > 0) { pages.Add(new()); y = 0; }
                    pages[^1].Add((s, y));
                    y += s.Height;
                }
                laid.Add((p, p.Width, height, header, footer, pages));
            }
            var total = laid.Sum(l => l.Pages.Count);
            using var pdf = new PdfDocument();
            var number = 0;
            foreach (var l in laid)
            {
                var cw = Math.Max(1, l.W - l.P.Left - l.P.Right);
                foreach (var strips in l.Pages)
                {
                    number++;
                    var page = pdf.AddPage();
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(l.W);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(l.H);
                    using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                    var c = new Canvas(g, number, total);
                    l.Header.Draw!(c, l.P.Left, l.P.Top, cw, l.Header.Height);
                    var top = l.P.Top + l.Header.Height;
                    foreach (var (s, y) in strips) s.Draw?.Invoke(c, l.P.Left, top + y, cw, s.Height);
                    l.Footer.Draw!(c, l.P.Left, l.H - l.P.Bottom - l.Footer.Height, cw, l.Footer.Height);
                }
            }
            using var ms = new MemoryStream();
            pdf.Save(ms, false);
            return ms.ToArray();
        }
    }

    public sealed class PageDescriptor
    {
        internal double Width = PageSizes.A4.Width, Height = PageSizes.A4.Height;
        internal double Left, Top, Right, Bottom;
        internal bool Continuous;
        internal Func<TextStyle, TextStyle> Style = s => s;
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) { Width = size.Width; Height = size.Height; }
        public void ContinuousSize(float width, Unit unit = Unit.Point) { Width = Units.ToPoints(width, unit); Continuous = true; }
        public void Margin(float value, Unit unit = Unit.Point) => Left = Top = Right = Bottom = Units.ToPoints(value, unit);
        public void MarginBottom(float value, Unit unit = Unit.Point) => Bottom = Units.ToPoints(value, unit);
        public void MarginHorizontal(float value, Unit unit = Unit.Point) => Left = Right = Units.ToPoints(value, unit);
        public void MarginVertical(float value, Unit unit = Unit.Point) => Top = Bottom = Units.ToPoints(value, unit);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style;
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Column = new();
        public void Spacing(float value) => Column.Spacing = value;
        public IContainer Item()
        {
            var slot = new Container();
            Column.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Row = new();
        public void Spacing(float value) => Row.Spacing = value;
        public IContainer RelativeItem(float size = 1) => Add(null, size);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(Units.ToPoints(size, unit), 0);
        public IContainer RelativeColumn(float size = 1) => RelativeItem(size);
        public IContainer ConstantColumn(float size, Unit unit = Unit.Point) => ConstantItem(size, unit);

        private IContainer Add(double? constant, double relative)
        {
            var slot = new Container();
            Row.Items.Add((slot, constant, relative));
            return slot;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly TableElement Table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => Table = table;
        public void ConstantColumn(float size, Unit unit = Unit.Point) => Table.Columns.Add((Units.ToPoints(size, unit), 0));
        public void RelativeColumn(float size = 1) => Table.Columns.Add((null, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> _cells;
        internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;
        public IContainer Cell()
        {
            var cell = new TableCell();
            cell.Slot.Cell = cell;
            _cells.Add(cell);
            return cell.Slot;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Table = new();
        private readonly TableCellDescriptor _body;
        internal TableDescriptor() => _body = new TableCellDescriptor(Table.Cells);
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));
        public IContainer Cell() => _body.Cell();
    }

    public class TextSpanDescriptor
    {
        internal readonly TextSpan Span;
        internal TextSpanDescriptor(TextSpan span) => Span = span;
        public TextSpanDescriptor FontSize(float size) { Span.Style = Span.Style.FontSize(size); return this; }
        public TextSpanDescriptor FontColor(string color) { Span.Style = Span.Style.FontColor(color); return this; }
        public TextSpanDescriptor FontFamily(params string[] families) { Span.Style = Span.Style.FontFamily(families); return this; }
        public TextSpanDescriptor Bold() { Span.Style = Span.Style.Bold(); return this; }
        public TextSpanDescriptor SemiBold() { Span.Style = Span.Style.SemiBold(); return this; }
        public TextSpanDescriptor Italic() { Span.Style = Span.Style.Italic(); return this; }
    }

    public sealed class TextDescriptor
    {
        internal readonly TextElement Text;
        internal TextDescriptor(TextElement text) => Text = text;
        public TextSpanDescriptor Span(string? text) => Add(text ?? "", SpanKind.Text);
        public TextSpanDescriptor CurrentPageNumber() => Add("", SpanKind.PageNumber);
        public TextSpanDescriptor TotalPages() => Add("", SpanKind.TotalPages);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Text.Style = style;

        private TextSpanDescriptor Add(string text, SpanKind kind)
        {
            var span = new TextSpan { Text = text, Kind = kind };
            Text.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    public sealed class ImageDescriptor
    {
        private readonly ImageElement _image;
        internal ImageDescriptor(ImageElement image) => _image = image;
        public ImageDescriptor FitWidth() { _image.FitArea = false; return this; }
        public ImageDescriptor FitArea() { _image.FitArea = true; return this; }
    }

    public sealed class LineDescriptor
    {
        private readonly LineElement _line;
        internal LineDescriptor(LineElement line) => _line = line;
        public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
    }

    public static class ContainerExtensions
    {
        private static Container Slot(IContainer c) => (Container)c;
        private static IContainer Wrap(IContainer c, Wrapper w) => Slot(c).Put(w).Inner;

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

        public static IContainer Padding(this IContainer c, float v) => Wrap(c, new Padding { Left = v, Top = v, Right = v, Bottom = v });
        public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, new Padding { Top = v });
        public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, new Padding { Bottom = v });
        public static IContainer PaddingLeft(this IContainer c, float v) => Wrap(c, new Padding { Left = v });
        public static IContainer PaddingRight(this IContainer c, float v) => Wrap(c, new Padding { Right = v });
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, new Padding { Left = v, Right = v });
        public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, new Padding { Top = v, Bottom = v });

        public static IContainer Background(this IContainer c, string color) => Wrap(c, new Background { Color = color });

        public static IContainer Border(this IContainer c, float v) => Wrap(c, new Border { Left = v, Top = v, Right = v, Bottom = v });
        public static IContainer BorderTop(this IContainer c, float v) => Wrap(c, new Border { Top = v });
        public static IContainer BorderBottom(this IContainer c, float v) => Wrap(c, new Border { Bottom = v });
        public static IContainer BorderLeft(this IContainer c, float v) => Wrap(c, new Border { Left = v });
        public static IContainer BorderRight(this IContainer c, float v) => Wrap(c, new Border { Right = v });

        /// <summary>Colours the border that the call before it drew.</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (Slot(c).Owner is Border b) b.Color = color;
            return c;
        }

        public static IContainer AlignLeft(this IContainer c) => Wrap(c, new Align { Horizontal = 0 });
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new Align { Horizontal = 0.5 });
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new Align { Horizontal = 1 });
        public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new Align { Vertical = 0.5 });

        public static IContainer Width(this IContainer c, float v) => Wrap(c, new Size { Width = v });
        public static IContainer MinWidth(this IContainer c, float v) => Wrap(c, new Size { MinWidth = v });
        public static IContainer MaxWidth(this IContainer c, float v) => Wrap(c, new Size { MaxWidth = v });
        public static IContainer Height(this IContainer c, float v) => Wrap(c, new Size { Height = v });
        public static IContainer MinHeight(this IContainer c, float v) => Wrap(c, new Size { MinHeight = v });

        public static IContainer ShowEntire(this IContainer c) => Wrap(c, new Unbreakable());
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) => Wrap(c, new StyleScope { Style = style });
        public static void PageBreak(this IContainer c) => Slot(c).Put(new PageBreakElement());

        public static IContainer ColumnSpan(this IContainer c, uint span)
        {
            if (Slot(c).Cell is { } cell) cell.Span = (int)span;
            return c;
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            Slot(c).Put(d.Column);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            Slot(c).Put(d.Row);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            Slot(c).Put(d.Table);
        }

        public static TextSpanDescriptor Text(this IContainer c, string? text)
        {
            var d = new TextDescriptor(Slot(c).Put(new TextElement()));
            return d.Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
            => handler(new TextDescriptor(Slot(c).Put(new TextElement())));

        public static ImageDescriptor Image(this IContainer c, byte[] data)
            => new(Slot(c).Put(new ImageElement { Data = data }));

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
            => new(Slot(c).Put(new LineElement { Thickness = thickness }));
    }

    public static class GenerateExtensions
    {
        /// <summary>
        /// Only documents made by Document.Create work here; any other IDocument implementation
        /// fails the cast with an InvalidCastException. QuestPDF generates any IDocument through
        /// its Compose method.
        /// </summary>
        public static byte[] GeneratePdf(this IDocument document) => ((Document)document).Render();
        public static void GeneratePdf(this IDocument document, string filePath) => File.WriteAllBytes(filePath, document.GeneratePdf());
        public static void GeneratePdf(this IDocument document, Stream stream) => stream.Write(document.GeneratePdf());

        public static IEnumerable<byte[]> GenerateImages(this IDocument document) => document.GenerateImages(new ImageGenerationSettings());

        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
            => PageImages.Render(document.GeneratePdf(), settings.RasterDpi);
    }
}
