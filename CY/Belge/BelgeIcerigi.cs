using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace CY.Belge;

/// <summary>One box of <see cref="BelgeIcerigi.Kutular"/>: a title and its lines.</summary>
public sealed record KutuIcerigi(string Baslik, params string[] Satirlar);

/// <summary>
/// A document's content, collected as drawing steps that are laid out one under the other.
/// Texts may carry **bold** markup and line breaks.
/// </summary>
public class BelgeIcerigi
{
    internal const string Koyu = "#101828", Soluk = "#667085", Cizgi = "#D0D5DD", Zemin = "#F2F4F7";
    const float Aralik = 8;

    internal readonly List<Action<IContainer>> Bloklar = new();

    internal BelgeIcerigi() { }

    #region | Markup

    /// <summary>
    /// Splits on "**": odd pieces are bold, so an unclosed marker makes the rest bold. Only a
    /// literal pair counts, which is why callers neutralize asterisks with a zero-width space.
    /// </summary>
    internal static void Yaz(TextDescriptor t, string? metin, float boyut, string? renk = null, bool kalin = false)
    {
        var parcalar = (metin ?? string.Empty).Split("**");
        for (var i = 0; i < parcalar.Length; i++)
        {
            if (parcalar[i].Length == 0) continue;
            var s = t.Span(parcalar[i]).FontSize(boyut);
            if (kalin || i % 2 == 1) s.Bold();
            if (renk is not null) s.FontColor(renk);
        }
    }

    internal static void Yazi(IContainer c, string? metin, float boyut, string? renk = null, bool kalin = false, bool sag = false) =>
        c.Text(t =>
        {
            if (sag) t.AlignRight();
            Yaz(t, metin, boyut, renk, kalin);
        });

    /// <summary>Draws the collected steps as a column; a column may flow over pages.</summary>
    internal void Ciz(IContainer c) => c.Column(col =>
    {
        col.Spacing(Aralik);
        foreach (var b in Bloklar) col.Item().Element(b);
    });
    #endregion

    #region | Text

    public void Paragraf(string metin) => Bloklar.Add(c => Yazi(c, metin, 10));

    public void Not(string metin) => Bloklar.Add(c => Yazi(c, metin, 8.5f, Soluk));

    public void Bolum(string baslik) => Bloklar.Add(c =>
        Yazi(c.BorderBottom(0.8f).BorderColor(Cizgi).PaddingBottom(2), baslik, 12, kalin: true));

    /// <summary>At its own size (SVG pixels are 0.75 pt), shrunk only if wider than the page.</summary>
    public void Svg(string svg) => Bloklar.Add(c => c.AlignCenter().Svg(svg));
    #endregion

    #region | Blocks

    public void TanimTablosu(params (string Etiket, string? Deger)[] satirlar) => Bloklar.Add(c => c.Column(col =>
    {
        foreach (var (etiket, deger) in satirlar)
            col.Item().BorderBottom(0.5f).BorderColor(Cizgi).Padding(3).Row(r =>
            {
                Yazi(r.RelativeItem(2), etiket, 8.5f, Soluk);
                // A value from a missing related record prints a dash rather than an empty cell.
                Yazi(r.RelativeItem(3), string.IsNullOrEmpty(deger) ? "—" : deger, 9.5f);
            });
    }));

    public void Kutu(string baslik, params string[] satirlar) => Bloklar.Add(c => KutuCiz(c, baslik, satirlar));

    public void Kutular(params KutuIcerigi[] kutular) => Bloklar.Add(c => c.Row(r =>
    {
        for (var i = 0; i < kutular.Length; i++)
        {
            if (i > 0) r.ConstantItem(Aralik);
            KutuCiz(r.RelativeItem(), kutular[i].Baslik, kutular[i].Satirlar);
        }
    }));

    /// <summary>Each line is parsed on its own so an unclosed marker cannot run into the next; "" is a blank line.</summary>
    static void KutuCiz(IContainer c, string baslik, string[] satirlar) =>
        c.Border(0.8f).BorderColor(Cizgi).Padding(7).Column(col =>
        {
            col.Spacing(3);
            Yazi(col.Item(), baslik, 8, Soluk, kalin: true);
            col.Item().Text(t =>
            {
                for (var i = 0; i < satirlar.Length; i++)
                {
                    if (i > 0) t.Span("\n").FontSize(9.5f);
                    Yaz(t, satirlar[i], 9.5f);
                }
            });
        });

    /// <summary>Right-hand block; the last row is the grand total and stands out.</summary>
    public void Toplamlar(params (string Etiket, string Deger)[] satirlar) => Bloklar.Add(c => c.Row(r =>
    {
        r.RelativeItem();
        r.ConstantItem(240).Column(col =>
        {
            for (var i = 0; i < satirlar.Length; i++)
            {
                var son = i == satirlar.Length - 1;
                var (etiket, deger) = satirlar[i];
                (son ? col.Item().BorderTop(1.2f).BorderColor(Koyu) : col.Item()).Padding(3).Row(s =>
                {
                    Yazi(s.RelativeItem(), etiket, son ? 10.5f : 9.5f, son ? null : Soluk, son);
                    Yazi(s.AutoItem(), deger, son ? 10.5f : 9.5f, kalin: son, sag: true);
                });
            }
        });
    }));

    public void Imzalar(params string[] etiketler) => Bloklar.Add(c => c.Row(r =>
    {
        for (var i = 0; i < etiketler.Length; i++)
        {
            if (i > 0) r.ConstantItem(40);
            var etiket = etiketler[i];
            r.RelativeItem().Column(col =>
            {
                // The empty space above the line is where the signature goes.
                col.Item().Height(42).BorderBottom(0.8f).BorderColor(Koyu);
                Yazi(col.Item().AlignCenter(), etiket, 8.5f, Soluk);
            });
        }
    }));

    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag)
    {
        BelgeIcerigi a = new(), b = new();
        sol(a);
        sag(b);
        Bloklar.Add(c => c.Row(r =>
        {
            a.Ciz(r.RelativeItem());
            r.ConstantItem(14);
            b.Ciz(r.RelativeItem());
        }));
    }
    #endregion
}
