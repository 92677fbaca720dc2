// Stand-in for QuestPDF: the fluent API its callers use; pages are laid out and written with SKDocument.CreatePdf.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal readonly List<PageDescriptor> Sayfalar = new();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var d = new Document();
        handler(d);
        return d;
    }

    public byte[] GeneratePdf()
    {
        if (Settings.License is null)
            throw new InvalidOperationException("QuestPDF licence is not set: set QuestPDF.Settings.License before generating a document.");
        using var akis = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(akis))
        {
            foreach (var s in Sayfalar) s.Yaz(pdf);
            pdf.Close();
        }
        return akis.ToArray();
    }
}

/// <summary>One page template; its content flows onto as many pages as it needs.</summary>
public sealed class PageDescriptor
{
    PageSize boyut = Helpers.PageSizes.A4;
    float kenar;
    Color zemin = "#FFFFFF";
    TextStyle stil = new();
    readonly Yuva icerik = new();

    public void Size(float width, float height, Unit unit) => boyut = new(Birim.Pt(width, unit), Birim.Pt(height, unit));
    public void Size(PageSize size) => boyut = size;
    public void Margin(float value, Unit unit = Unit.Point) => kenar = Birim.Pt(value, unit);
    public void PageColor(Color color) => zemin = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => stil = handler(new TextStyle());
    public IContainer Content() => icerik;

    internal void Yaz(SKDocument pdf)
    {
        Metin.Varsayilan = stil;
        var alan = new SKRect(kenar, kenar, boyut.Width - kenar, boyut.Height - kenar);
        Eleman? kalan = icerik;
        do
        {
            // Asking for a split with the force flag set makes something land on every page, and
            // whatever still overflows is cut off at the margins by the clip below. QuestPDF
            // instead throws a layout exception when content cannot fit even on an empty page.
            var (parca, sonraki) = kalan.Bol(alan.Width, alan.Height, true);
            var c = pdf.BeginPage(boyut.Width, boyut.Height);
            using (var p = new SKPaint { Color = zemin.Sk }) c.DrawRect(0, 0, boyut.Width, boyut.Height, p);
            c.Save();
            c.ClipRect(alan);
            parca?.Ciz(c, alan);
            c.Restore();
            pdf.EndPage();
            kalan = sonraki;
        } while (kalan is not null);
    }
}

public sealed class ColumnDescriptor
{
    internal readonly Sutun Sutun = new();

    public void Spacing(float value, Unit unit = Unit.Point) => Sutun.Aralik = Birim.Pt(value, unit);

    public IContainer Item()
    {
        var y = new Yuva();
        Sutun.Ogeler.Add(y);
        return y;
    }
}

public sealed class RowDescriptor
{
    internal readonly Satir Satir = new();

    IContainer Ekle(OgeTuru tur, float deger)
    {
        var y = new Yuva();
        Satir.Ogeler.Add((tur, deger, y));
        return y;
    }

    public IContainer RelativeItem(float size = 1) => Ekle(OgeTuru.Goreli, size);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Ekle(OgeTuru.Sabit, Birim.Pt(size, unit));
    public IContainer AutoItem() => Ekle(OgeTuru.Oto, 0);
}

public sealed class SvgImageDescriptor
{
    internal SvgResmi Resim = null!;

    /// <summary>Scales the image uniformly to the largest size the space allows.</summary>
    public void FitArea() => Resim.AlanaSigdir = true;
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var p = new PageDescriptor();
        handler(p);
        ((Document)document).Sayfalar.Add(p);
    }
}

public static class ContainerExtensions
{
    static T Koy<T>(IContainer c, T e) where T : Eleman
    {
        ((Yuva)c).Cocuk = e;
        return e;
    }

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(Koy(c, new Yuva()));

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Koy(c, d.Sutun);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Koy(c, d.Satir);
    }

    public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point)
    {
        var v = Birim.Pt(value, unit);
        return Koy(c, new Dolgu(v, v, v, v));
    }

    public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) =>
        Koy(c, new Dolgu(0, 0, 0, Birim.Pt(value, unit)));

    public static IContainer Border(this IContainer c, float value) => Koy(c, new Cerceve(value, value, value, value));
    public static IContainer BorderBottom(this IContainer c, float value) => Koy(c, new Cerceve(0, 0, 0, value));
    public static IContainer BorderTop(this IContainer c, float value) => Koy(c, new Cerceve(0, value, 0, 0));

    public static IContainer BorderColor(this IContainer c, Color color)
    {
        ((Cerceve)c).Renk = color;
        return c;
    }

    public static IContainer Background(this IContainer c, Color color) => Koy(c, new Zemin(color));
    public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) => Koy(c, new Yukseklik(Birim.Pt(value, unit)));
    public static IContainer AlignRight(this IContainer c) => Koy(c, new Hiza(1, null));
    public static IContainer AlignCenter(this IContainer c) => Koy(c, new Hiza(0, null));
    public static IContainer AlignBottom(this IContainer c) => Koy(c, new Hiza(null, 1));
    public static IContainer ScaleToFit(this IContainer c) => Koy(c, new Olcekle());

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var t = new TextDescriptor();
        var span = t.Span(text);
        Koy(c, new Metin(t));
        return span;
    }

    public static void Text(this IContainer c, Action<TextDescriptor> content)
    {
        var t = new TextDescriptor();
        content(t);
        Koy(c, new Metin(t));
    }

    public static SvgImageDescriptor Svg(this IContainer c, string svg) => new() { Resim = Koy(c, new SvgResmi(svg)) };
}
