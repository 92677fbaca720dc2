using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>What a page returns: its content and the buttons the host puts in the page header.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string? altBaslik = null)
{
    public UIElement Icerik { get; } = icerik;
    /// <summary>A line under the page title; null shows none.</summary>
    public string? AltBaslik { get; } = altBaslik;
    public List<UIElement> Aksiyonlar { get; } = [];
}

/// <summary>
/// A stack with a fixed gap between its visible children. The gap is applied at layout time, so
/// children added later through Children get it too and the children's own margins stay theirs.
/// </summary>
public sealed class Yigin : Panel
{
    readonly double aralik;
    readonly bool yatay;

    public Yigin(double aralik, bool yatay = false)
    {
        this.aralik = aralik;
        this.yatay = yatay;
    }

    protected override Size MeasureOverride(Size alan)
    {
        var sinir = yatay ? new Size(double.PositiveInfinity, alan.Height) : new Size(alan.Width, double.PositiveInfinity);
        double boy = 0, en = 0;
        var sayi = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(sinir);
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            boy += (sayi++ > 0 ? aralik : 0) + (yatay ? d.Width : d.Height);
            en = Math.Max(en, yatay ? d.Height : d.Width);
        }
        return yatay ? new Size(boy, en) : new Size(en, boy);
    }

    protected override Size ArrangeOverride(Size son)
    {
        double konum = 0;
        var ilk = true;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            if (!ilk) konum += aralik;
            ilk = false;
            var d = c.DesiredSize;
            c.Arrange(yatay ? new Rect(konum, 0, d.Width, son.Height) : new Rect(0, konum, son.Width, d.Height));
            konum += yatay ? d.Width : d.Height;
        }
        return son;
    }
}

/// <summary>
/// Equal-width tiles in rows of <c>sutun</c>; a row is as tall as its tallest tile. With a minimum
/// tile width, a narrow panel uses fewer columns rather than squeezing the tiles.
/// </summary>
public sealed class EsitIzgara : Panel
{
    readonly int sutun;
    readonly double bosluk, minGenislik;

    public EsitIzgara(int sutun, double bosluk = 16, double minGenislik = 0)
    {
        this.sutun = Math.Max(1, sutun);
        this.bosluk = bosluk;
        this.minGenislik = minGenislik;
    }

    int SutunSayisi(double genislik) => minGenislik > 0 && !double.IsInfinity(genislik)
        ? Math.Clamp((int)((genislik + bosluk) / (minGenislik + bosluk)), 1, sutun)
        : sutun;

    List<UIElement> Gorunenler() => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    protected override Size MeasureOverride(Size alan)
    {
        var n = SutunSayisi(alan.Width);
        var en = double.IsInfinity(alan.Width) ? double.PositiveInfinity : Math.Max(0, (alan.Width - bosluk * (n - 1)) / n);
        foreach (UIElement c in InternalChildren) c.Measure(new Size(en, double.PositiveInfinity));
        var ogeler = Gorunenler();
        double boy = 0, enGenis = 0;
        for (var bas = 0; bas < ogeler.Count; bas += n)
        {
            var satir = ogeler.Skip(bas).Take(n).ToList();
            boy += (bas > 0 ? bosluk : 0) + satir.Max(o => o.DesiredSize.Height);
            enGenis = Math.Max(enGenis, satir.Max(o => o.DesiredSize.Width));
        }
        return new Size(double.IsInfinity(en) ? enGenis * n + bosluk * (n - 1) : alan.Width, boy);
    }

    protected override Size ArrangeOverride(Size son)
    {
        var n = SutunSayisi(son.Width);
        var en = Math.Max(0, (son.Width - bosluk * (n - 1)) / n);
        var ogeler = Gorunenler();
        double y = 0;
        for (var bas = 0; bas < ogeler.Count; bas += n)
        {
            var satir = ogeler.Skip(bas).Take(n).ToList();
            var boy = satir.Max(o => o.DesiredSize.Height);
            for (var k = 0; k < satir.Count; k++) satir[k].Arrange(new Rect(k * (en + bosluk), y, en, boy));
            y += boy + bosluk;
        }
        return son;
    }
}
