// Stand-in for QuestPDF: the layout elements behind the fluent API, measured and drawn with SkiaSharp.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>
/// Widths are handed down, heights come back up. Paging asks an element to split itself at the
/// height left on the page; only columns (and the slots around them) can split.
/// </summary>
internal abstract class Eleman
{
    /// <summary>Size taken when given width w and at most height h (h may be infinite).</summary>
    public abstract SKSize Olc(float w, float h);
    public abstract void Ciz(SKCanvas c, SKRect r);

    /// <summary>The part that fits in h and the rest; zorla takes something even when nothing fits.</summary>
    public virtual (Eleman? Parca, Eleman? Kalan) Bol(float w, float h, bool zorla) =>
        zorla || Olc(w, h).Height <= h + 0.01f ? (this, null) : (null, this);
}

/// <summary>A slot with at most one child; wrappers (padding, border, …) are slots themselves.</summary>
internal class Yuva : Eleman, IContainer
{
    public Eleman? Cocuk;

    protected virtual (float L, float T, float R, float B) Bosluk => default;
    protected virtual bool Bolunur => true;
    protected virtual void Once(SKCanvas c, SKRect r) { }
    protected virtual void Sonra(SKCanvas c, SKRect r) { }

    public override SKSize Olc(float w, float h)
    {
        var (l, t, rr, b) = Bosluk;
        var ic = Cocuk?.Olc(w - l - rr, h - t - b) ?? SKSize.Empty;
        return new(ic.Width + l + rr, ic.Height + t + b);
    }

    public override void Ciz(SKCanvas c, SKRect r)
    {
        var (l, t, rr, b) = Bosluk;
        Once(c, r);
        Cocuk?.Ciz(c, new SKRect(r.Left + l, r.Top + t, r.Right - rr, r.Bottom - b));
        Sonra(c, r);
    }

    public override (Eleman? Parca, Eleman? Kalan) Bol(float w, float h, bool zorla)
    {
        if (!Bolunur || Cocuk is null || Olc(w, h).Height <= h + 0.01f) return base.Bol(w, h, zorla);
        var (l, t, rr, b) = Bosluk;
        var (p, k) = Cocuk.Bol(w - l - rr, h - t - b, zorla);
        // Both halves keep this wrapper, so a bordered block split over two pages is bordered on both.
        return (p is null ? null : Sar(p), k is null ? null : Sar(k));
    }

    Yuva Sar(Eleman cocuk)
    {
        var kopya = (Yuva)MemberwiseClone();
        kopya.Cocuk = cocuk;
        return kopya;
    }
}

internal sealed class Dolgu(float l, float t, float r, float b) : Yuva
{
    protected override (float L, float T, float R, float B) Bosluk => (l, t, r, b);
}

internal sealed class Zemin(Color renk) : Yuva
{
    protected override void Once(SKCanvas c, SKRect r)
    {
        using var p = new SKPaint { Color = renk.Sk };
        c.DrawRect(r, p);
    }
}

/// <summary>Lines drawn inside the edges over the child; they take no space, as in QuestPDF.</summary>
internal sealed class Cerceve(float l, float t, float r, float b) : Yuva
{
    public Color Renk = "#000000";

    protected override void Sonra(SKCanvas c, SKRect k)
    {
        using var p = new SKPaint { Color = Renk.Sk, IsAntialias = true };
        if (t > 0) c.DrawRect(new SKRect(k.Left, k.Top, k.Right, k.Top + t), p);
        if (b > 0) c.DrawRect(new SKRect(k.Left, k.Bottom - b, k.Right, k.Bottom), p);
        if (l > 0) c.DrawRect(new SKRect(k.Left, k.Top, k.Left + l, k.Bottom), p);
        if (r > 0) c.DrawRect(new SKRect(k.Right - r, k.Top, k.Right, k.Bottom), p);
    }
}

internal sealed class Yukseklik(float yukseklik) : Yuva
{
    protected override bool Bolunur => false;
    public override SKSize Olc(float w, float h) => new(Cocuk?.Olc(w, yukseklik).Width ?? 0, yukseklik);
    public override void Ciz(SKCanvas c, SKRect r) => Cocuk?.Ciz(c, new SKRect(r.Left, r.Top, r.Right, r.Top + yukseklik));
}

/// <summary>Places the child at its own size; -1/0/1 = start/centre/end, null = fill that way.</summary>
internal sealed class Hiza(int? yatay, int? dikey) : Yuva
{
    protected override bool Bolunur => false;

    public override void Ciz(SKCanvas c, SKRect r)
    {
        if (Cocuk is null) return;
        var s = Cocuk.Olc(r.Width, r.Height);
        float w = yatay is null ? r.Width : Math.Min(s.Width, r.Width), h = dikey is null ? r.Height : Math.Min(s.Height, r.Height);
        float x = r.Left + (r.Width - w) * ((yatay ?? -1) + 1) / 2, y = r.Top + (r.Height - h) * ((dikey ?? -1) + 1) / 2;
        Cocuk.Ciz(c, new SKRect(x, y, x + w, y + h));
    }
}

/// <summary>Shrinks the child (re-laid out at the wider virtual width) until it fits the height.</summary>
internal sealed class Olcekle : Yuva
{
    protected override bool Bolunur => false;

    float Oran(float w, float h)
    {
        if (Cocuk is null || float.IsInfinity(h) || Cocuk.Olc(w, float.PositiveInfinity).Height <= h) return 1;
        float alt = 0.02f, ust = 1;
        for (var i = 0; i < 14; i++)
        {
            var s = (alt + ust) / 2;
            if (Cocuk.Olc(w / s, float.PositiveInfinity).Height * s <= h) alt = s; else ust = s;
        }
        return alt;
    }

    public override SKSize Olc(float w, float h)
    {
        var s = Oran(w, h);
        var ic = Cocuk?.Olc(w / s, float.PositiveInfinity) ?? SKSize.Empty;
        return new(ic.Width * s, ic.Height * s);
    }

    public override void Ciz(SKCanvas c, SKRect r)
    {
        if (Cocuk is null) return;
        var s = Oran(r.Width, r.Height);
        c.Save();
        c.Translate(r.Left, r.Top);
        c.Scale(s);
        Cocuk.Ciz(c, new SKRect(0, 0, r.Width / s, r.Height / s));
        c.Restore();
    }
}

internal sealed class Sutun : Eleman
{
    public readonly List<Yuva> Ogeler = new();
    public float Aralik;

    public override SKSize Olc(float w, float h)
    {
        float gen = 0, yuk = 0;
        foreach (var o in Ogeler)
        {
            var s = o.Olc(w, h);
            gen = Math.Max(gen, s.Width);
            yuk += s.Height;
        }
        return new(gen, yuk + Aralik * Math.Max(0, Ogeler.Count - 1));
    }

    public override void Ciz(SKCanvas c, SKRect r)
    {
        var y = r.Top;
        foreach (var o in Ogeler)
        {
            var yuk = o.Olc(r.Width, r.Bottom - y).Height;
            o.Ciz(c, new SKRect(r.Left, y, r.Right, y + yuk));
            y += yuk + Aralik;
        }
    }

    public override (Eleman? Parca, Eleman? Kalan) Bol(float w, float h, bool zorla)
    {
        var parca = new Sutun { Aralik = Aralik };
        var kalan = new Sutun { Aralik = Aralik };
        float y = 0;
        var tasti = false;
        foreach (var o in Ogeler)
        {
            if (tasti) { kalan.Ogeler.Add(o); continue; }
            var bos = h - y;
            var yuk = o.Olc(w, bos).Height;
            if (yuk <= bos + 0.01f)
            {
                parca.Ogeler.Add(o);
                y += yuk + Aralik;
                continue;
            }
            // The first item that does not fit splits if it can; everything after it waits.
            tasti = true;
            var (p, k) = o.Bol(w, bos, zorla && parca.Ogeler.Count == 0);
            if (p is not null) parca.Ogeler.Add((Yuva)p);
            if (k is not null) kalan.Ogeler.Add((Yuva)k);
        }
        return (parca.Ogeler.Count > 0 ? parca : null, kalan.Ogeler.Count > 0 ? kalan : null);
    }
}

internal enum OgeTuru { Sabit, Goreli, Oto }

internal sealed class Satir : Eleman
{
    public readonly List<(OgeTuru Tur, float Deger, Yuva Oge)> Ogeler = new();

    float[] Genislikler(float w, float h)
    {
        var g = new float[Ogeler.Count];
        var kalan = w;
        for (var i = 0; i < g.Length; i++)
            if (Ogeler[i].Tur == OgeTuru.Sabit) kalan -= g[i] = Ogeler[i].Deger;
        for (var i = 0; i < g.Length; i++)
            if (Ogeler[i].Tur == OgeTuru.Oto) kalan -= g[i] = Ogeler[i].Oge.Olc(Math.Max(0, kalan), h).Width;
        var agirlik = Ogeler.Where(o => o.Tur == OgeTuru.Goreli).Sum(o => o.Deger);
        for (var i = 0; i < g.Length; i++)
            if (Ogeler[i].Tur == OgeTuru.Goreli) g[i] = Math.Max(0, kalan) * Ogeler[i].Deger / agirlik;
        return g;
    }

    public override SKSize Olc(float w, float h)
    {
        var g = Genislikler(w, h);
        float yuk = 0;
        for (var i = 0; i < g.Length; i++) yuk = Math.Max(yuk, Ogeler[i].Oge.Olc(g[i], h).Height);
        return new(Ogeler.Any(o => o.Tur == OgeTuru.Goreli) ? w : g.Sum(), yuk);
    }

    public override void Ciz(SKCanvas c, SKRect r)
    {
        var g = Genislikler(r.Width, r.Height);
        var x = r.Left;
        for (var i = 0; i < g.Length; i++)
        {
            Ogeler[i].Oge.Ciz(c, new SKRect(x, r.Top, x + g[i], r.Bottom));
            x += g[i];
        }
    }
}

internal sealed class SvgResmi : Eleman
{
    readonly SKPicture? resim;
    public bool AlanaSigdir;

    public SvgResmi(string svg)
    {
        var okuyucu = new Svg.Skia.SKSvg();
        resim = okuyucu.FromSvg(svg);
    }

    SKSize Dogal => resim is null ? SKSize.Empty : resim.CullRect.Size;

    public override SKSize Olc(float w, float h)
    {
        var d = Dogal;
        if (d.Width <= 0 || d.Height <= 0) return SKSize.Empty;
        // FitArea fills the width (or the height, if that is the tighter); otherwise SVG pixels are
        // 0.75 pt, shrunk only when wider than the space.
        var s = AlanaSigdir ? Math.Min(w / d.Width, h / d.Height) : Math.Min(0.75f, Math.Min(w / d.Width, h / d.Height));
        return new(d.Width * s, d.Height * s);
    }

    public override void Ciz(SKCanvas c, SKRect r)
    {
        var d = Dogal;
        if (resim is null || d.Width <= 0 || d.Height <= 0) return;
        var s = Olc(r.Width, r.Height);
        var oran = s.Width / d.Width;
        c.Save();
        c.Translate(r.Left + (r.Width - s.Width) / 2, r.Top + (r.Height - s.Height) / 2);
        c.Scale(oran);
        c.DrawPicture(resim);
        c.Restore();
    }
}
