using System.Globalization;
using CY.Veri;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CY.Belge;

/// <summary>A document: the company header, title and date over the collected content, drawn to an A4 PDF.</summary>
public sealed class BelgeYazici : BelgeIcerigi
{
    /// <summary>Tried in order; a machine without them falls back to its default typeface.</summary>
    static readonly string[] YaziTipleri = ["Segoe UI", "Arial", "Lato"];

    internal string Baslik { get; }
    readonly string? altBaslik, belgeNo;
    readonly string firma, firmaBilgi;
    readonly DateTime tarih;
    readonly bool yatay;

    internal BelgeYazici(string baslik, string? altBaslik, string? belgeNo, DateTime tarih, bool yatay, string firma, string firmaBilgi)
    {
        Baslik = baslik;
        this.altBaslik = altBaslik;
        this.belgeNo = belgeNo;
        this.tarih = tarih;
        this.yatay = yatay;
        this.firma = firma;
        this.firmaBilgi = firmaBilgi;
    }

    /// <summary>QuestPDF refuses to generate until a licence type is chosen; idempotent.</summary>
    public static void LisansAyarla() => QuestPDF.Settings.License = LicenseType.Community;

    public byte[] Pdf()
    {
        LisansAyarla();
        return Document.Create(d => d.Page(p =>
        {
            p.Size(yatay ? PageSizes.A4.Landscape() : PageSizes.A4);
            p.Margin(yatay ? 12 : 15, Unit.Millimetre);
            p.PageColor(Colors.White);
            p.DefaultTextStyle(t => t.FontFamily(YaziTipleri).FontSize(9.5f).FontColor(Koyu));
            p.Content().Column(col =>
            {
                col.Spacing(10);
                col.Item().Element(Ust);
                col.Item().Element(Ciz);
            });
        })).GeneratePdf();
    }

    void Ust(IContainer c) => c.BorderBottom(1.2f).BorderColor(Koyu).PaddingBottom(6).Row(r =>
    {
        r.RelativeItem(3).Column(k =>
        {
            Yazi(k.Item(), Baslik, 16, kalin: true);
            if (!string.IsNullOrWhiteSpace(altBaslik)) Yazi(k.Item(), altBaslik, 10, Soluk);
        });
        r.RelativeItem(2).Column(k =>
        {
            Yazi(k.Item(), firma, 10, kalin: true, sag: true);
            if (firmaBilgi.Length > 0) Yazi(k.Item(), firmaBilgi, 8, Soluk, sag: true);
            Yazi(k.Item(), (belgeNo is null ? "" : "No: **" + belgeNo + "** · ") + tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                8.5f, Soluk, sag: true);
        });
    });
}

public static class BelgeServisi
{
    /// <summary>A document headed with the company settings; yatay turns the page for wide tables.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime tarih, bool yatay = false)
    {
        var firma = app.Ayar("firma_adi") ?? app.Tanim.Ad;
        var bilgi = string.Join(" · ", new[] { "firma_adres", "firma_telefon", "firma_eposta" }
            .Select(a => app.Ayar(a)).Where(x => !string.IsNullOrWhiteSpace(x)));
        return new BelgeYazici(baslik, altBaslik, belgeNo, tarih, yatay, firma, bilgi);
    }

    /// <summary>
    /// A table with a shaded header, right-aligned numeric columns and an optional total row.
    /// The rows are read once, here, since callers number them inside the projection.
    /// </summary>
    public static void TabloYaz(BelgeIcerigi hedef, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IEnumerable<int>? sayisalSutunlar = null, IReadOnlyList<string>? toplam = null)
    {
        var bas = basliklar.ToList();
        var sat = satirlar.ToList();
        var sayisal = (sayisalSutunlar ?? []).ToHashSet();
        // Column shares follow each column's text length: long lines wrap, so they count up to a
        // cap, while the longest word (a barcode, a money amount) must fit unbroken.
        var agirlik = bas.Select((b, i) =>
        {
            var hucreler = sat.Append(toplam ?? []).Select(r => i < r.Count ? r[i] : null).ToList();
            var kelime = hucreler.Append(b).Max(h => Uzunluk(h, ' ', '\n'));
            return Math.Max(Math.Clamp(hucreler.Max(h => Uzunluk(h, '\n')), 3, 24), kelime) + 2f;
        }).ToArray();
        var boyut = bas.Count > 9 ? 7.5f : 8.5f;
        hedef.Bloklar.Add(c => c.Column(col =>
        {
            Satir(col.Item().Background(BelgeIcerigi.Zemin).BorderBottom(1).BorderColor(BelgeIcerigi.Koyu), bas, agirlik, sayisal, boyut, true);
            foreach (var r in sat)
                Satir(col.Item().BorderBottom(0.5f).BorderColor(BelgeIcerigi.Cizgi), r, agirlik, sayisal, boyut, false);
            if (toplam is not null)
                Satir(col.Item().Background(BelgeIcerigi.Zemin).BorderTop(1).BorderColor(BelgeIcerigi.Koyu), toplam, agirlik, sayisal, boyut, false);
        }));
    }

    /// <summary>Length of the longest piece of the cell between the given separators, markup left out.</summary>
    static int Uzunluk(string? s, params char[] ayirici) => (s ?? string.Empty).Replace("**", "").Split(ayirici).Max(x => x.Length);

    static void Satir(IContainer c, IReadOnlyList<string> hucreler, float[] agirlik, HashSet<int> sayisal, float boyut, bool kalin) =>
        c.Row(r =>
        {
            for (var i = 0; i < agirlik.Length; i++)
                BelgeIcerigi.Yazi(r.RelativeItem(agirlik[i]).Padding(3), i < hucreler.Count ? hucreler[i] : null, boyut,
                    kalin: kalin, sag: sayisal.Contains(i));
        });
}
