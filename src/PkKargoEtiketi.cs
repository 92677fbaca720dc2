/*
 * Turns order records into shipping-label data and renders it to a PDF with QuestPDF, either as
 * one 100x100 mm page per label or as four labels per A4 page in a 2x2 grid. Etiketler maps each
 * non-cancelled order to an Etiket record. Pdf lays out the pages and calls Ciz for every label,
 * which draws a header, a Code 128 barcode SVG from BarkodSvg, the recipient box and titled fields
 * through Alan. KaydetVeAc runs the whole chain: it writes the PDF into the documents folder, adds
 * a log entry and opens the file, reporting I/O, permission and invalid-operation failures as a
 * notification instead of throwing.
 */
namespace PazarKarPro;

using System.Globalization;
using System.Text;
using CY.Belge;
using CY.Veri;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

/// <summary>Kargo etiketi — siparişten barkodlu adres etiketi (10x10 tekli veya A4 ızgara).</summary>
public static class PkKargoEtiketi
{
    /// <summary>Etiket alanlari — PDF cizimi icin siparisten uretilen veri.</summary>
    public sealed record Etiket(
        string Kargo, string Pazaryeri, string Tarih, string Kod, string Alici, string Adres,
        string IlIlce, string Telefon, string SiparisNo, string PaketNo, string Desi,
        string Icerik, string Gonderici);

    /// <summary>
    /// Passed in this order to FontFamily on every page, so the later names act as fallbacks for
    /// the first.
    /// </summary>
    private static readonly string[] YaziTipleri = ["Segoe UI", "Arial", "Lato"];

    /// <summary>Secili siparislerden etiket alanlarini uretir; iptal edilen siparisler atlanir.</summary>
    public static List<Etiket> Etiketler(Uygulama app, IEnumerable<Kayit> siparisler)
    {
        var firma = app.Ayar("firma_adi", app.Tanim.Ad) ?? app.Tanim.Ad;
        var tel = Formatting.TelefonBicim(app.Ayar("firma_telefon", string.Empty));
        var adresFirma = app.Ayar("firma_adres", string.Empty) ?? string.Empty;
        // The sender text is built once and shared by every label. " · phone" is added only when
        // the formatted phone is non-empty, and the address, shortened to 90 characters, goes on a
        // second line.
        var gonderici = firma + (tel.Length > 0 ? " · " + tel : string.Empty)
            + (adresFirma.Length > 0 ? "\n" + Formatting.Kisalt(adresFirma, 90) : string.Empty);
        var liste = new List<Etiket>();
        foreach (var s in siparisler)
        {
            // Cancelled orders are skipped, so the result can be shorter than the input.
            if (s.Metin("durum") == "iptal") continue;
            var magaza = OrderHelpers.Satir(app, "magaza", s.Tam("magaza_id"));
            // The barcode value is the first of kargo_barkod, paket_no or siparis_no that BosNull
            // does not return as null, trimmed.
            var kod = (OrderHelpers.BosNull(s["kargo_barkod"]) ?? OrderHelpers.BosNull(s["paket_no"]) ?? s.Metin("siparis_no")).Trim();
            // An unknown carrier code becomes "Kargo" and an unknown marketplace becomes empty.
            // The date is today, not the order date. Trimming spaces and slashes turns an empty
            // ilce with il "Ankara" into "Ankara", and both empty into "". Billed desi is
            // preferred over expected desi.
            liste.Add(new Etiket(
                OrderHelpers.KargoFirmalari.TryGetValue(s.Metin("kargo_firmasi"), out var kf) ? kf : "Kargo",
                OrderHelpers.Pazaryerleri.TryGetValue(magaza?.Metin("pazaryeri") ?? "", out var pz) ? pz : string.Empty,
                Formatting.TarihBicim(Formatting.Bugun()),
                kod, s.Metin("musteri_adi"), s.Metin("adres"),
                (s.Metin("ilce") + " / " + s.Metin("il")).Trim(' ', '/'),
                s.Bos("telefon") ? string.Empty : Formatting.TelefonBicim(s.Metin("telefon")),
                s.Metin("siparis_no"), OrderHelpers.BosNull(s["paket_no"]) ?? "—",
                Formatting.SayiKisa(s["faturalanan_desi"] ?? s["beklenen_desi"], 2),
                OrderHelpers.KalemOzeti(app, s.Id, 4), gonderici));
        }
        return liste;
    }

    public static byte[] Pdf(IReadOnlyList<Etiket> etiketler, bool a4)
    {
        BelgeYazici.LisansAyarla();
        return Document.Create(d =>
        {
            // Single mode gives one page per label; ScaleToFit shrinks an oversized label instead
            // of letting it overflow the 100 mm page.
            if (!a4)
            {
                foreach (var e in etiketler)
                    d.Page(p =>
                    {
                        p.Size(100, 100, Unit.Millimetre); p.Margin(3, Unit.Millimetre);
                        p.PageColor(Colors.White);
                        p.DefaultTextStyle(t => t.FontFamily(YaziTipleri).FontSize(9).FontColor(Colors.Black));
                        p.Content().ScaleToFit().Element(c => Ciz(c, e, false));
                    });
                // Without this return, the A4 pages would be added after the single pages.
                return;
            }
            // A4: 2x2 = sayfa basi 4 etiket
            foreach (var parca in etiketler.Chunk(4))
                d.Page(p =>
                {
                    p.Size(PageSizes.A4); p.Margin(6, Unit.Millimetre);
                    p.PageColor(Colors.White);
                    p.DefaultTextStyle(t => t.FontFamily(YaziTipleri).FontSize(9).FontColor(Colors.Black));
                    p.Content().Column(col =>
                    {
                        // Two 140 mm rows plus the 5 mm spacer add up to 285 mm, exactly the A4
                        // height of 297 mm minus the 2x6 mm margins.
                        for (var r = 0; r < 2; r++)
                        {
                            if (r == 1) col.Item().Height(5, Unit.Millimetre);
                            // Row 0 takes chunk indexes 0 and 1, and row 1 takes indexes 2 and 3.
                            var i0 = r * 2;
                            col.Item().Height(140, Unit.Millimetre).Row(row =>
                            {
                                row.RelativeItem().ScaleToFit().Element(c =>
                                {
                                    // The bounds check leaves the cell blank when the chunk has
                                    // fewer labels.
                                    if (i0 < parca.Length) Ciz(c, parca[i0], true);
                                });
                                row.ConstantItem(5, Unit.Millimetre);
                                row.RelativeItem().ScaleToFit().Element(c =>
                                {
                                    if (i0 + 1 < parca.Length) Ciz(c, parca[i0 + 1], true);
                                });
                            });
                        }
                    });
                });
        }).GeneratePdf();
    }

    /// <summary>
    /// kesikCerceve is true only in the A4 grid, where a thin grey border and padding mark each
    /// label; on single pages the page edge is the label edge.
    /// </summary>
    private static void Ciz(IContainer c, Etiket e, bool kesikCerceve)
    {
        (kesikCerceve ? c.Border(0.6f).BorderColor(Colors.Grey.Lighten1).Padding(3, Unit.Millimetre) : c).Column(col =>
        {
            col.Spacing(1.6f, Unit.Millimetre);
            col.Item().BorderBottom(1.5f).BorderColor(Colors.Black).PaddingBottom(1, Unit.Millimetre).Row(row =>
            {
                row.RelativeItem().Text(e.Kargo).FontSize(10).Bold();
                row.AutoItem().AlignRight().AlignBottom().Text(e.Pazaryeri + " · " + e.Tarih).FontSize(9);
            });
            // Only the width-to-height ratio of 90 or 94 by 24 matters here; it sets the aspect of
            // the SVG.
            var barkod = BarkodSvg(e.Kod, kesikCerceve ? 90 : 94, 24);
            // An empty string (empty code or no modules) leaves out the barcode row entirely.
            if (barkod.Length > 0)
                col.Item().Height(24, Unit.Millimetre).AlignCenter().Svg(barkod).FitArea();
            col.Item().Border(1).BorderColor(Colors.Black).Padding(1.4f, Unit.Millimetre).Column(k =>
            {
                k.Item().Text("ALICI").FontSize(6.5f).Bold().FontColor(Colors.Grey.Darken3);
                k.Item().Text(e.Alici).FontSize(12).Bold();
                if (e.Adres.Length > 0) k.Item().Text(e.Adres).FontSize(8.5f);
                k.Item().Text(t =>
                {
                    t.Span(e.IlIlce).Bold();
                    if (e.Telefon.Length > 0) t.Span(" · " + e.Telefon);
                });
            });
            // Widths split 1.3 : 1.3 : 0.7 with 1.5 mm gaps, giving DESİ the narrowest box.
            col.Item().Row(row =>
            {
                row.RelativeItem(1.3f).Element(x => Alan(x, "SİPARİŞ NO", e.SiparisNo));
                row.ConstantItem(1.5f, Unit.Millimetre);
                row.RelativeItem(1.3f).Element(x => Alan(x, "PAKET NO", e.PaketNo));
                row.ConstantItem(1.5f, Unit.Millimetre);
                row.RelativeItem(0.7f).Element(x => Alan(x, "DESİ", e.Desi));
            });
            // The smaller 7.5 font keeps the longer content and sender texts compact.
            col.Item().Element(x => Alan(x, "İÇERİK", e.Icerik, 7.5f));
            col.Item().Element(x => Alan(x, "GÖNDERİCİ", e.Gonderici, 7.5f));
        });
    }

    #region Code 128 barkod (SVG cizim)

    /// <summary>Code 128 modullerini SVG rect'lerine cevirir; altina barkod metnini yazar.</summary>
    private static string BarkodSvg(string veri, double genislikMm, double yukseklikMm)
    {
        // The invariant culture keeps '.' as the decimal separator in SVG numbers whatever the
        // current culture is, with at most two decimals.
        static string Son(double i) => i.ToString("0.##", CultureInfo.InvariantCulture);
        veri = (veri ?? string.Empty).Trim();
        if (veri.Length == 0) return string.Empty;
        // Returns bars as (start module, width in modules) plus the total module count that scales
        // them.
        var (mod, toplamMod) = OrderHelpers.Code128Cubuklar(veri, 2);
        if (toplamMod <= 0) return string.Empty;
        // The view box is 240 units high; bars take the top 200 units, leaving room for the text
        // baseline at 232.
        const double hBirim = 240, yBirim = 200;
        // For 90x24 mm: 240 × 90 / 24 = 900 units wide.
        var wBirim = hBirim * genislikMm / yukseklikMm; // kutu en-boy oranini korusun
        // With 900 units and 100 modules, each module is 9 units, so a bar starting at module 10
        // gets x = 90.
        var oran = wBirim / toplamMod; // birim/modul
        var s = new StringBuilder();
        s.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(Son(wBirim)).Append(' ').Append(Son(hBirim))
            .Append("\" width=\"").Append(Son(wBirim)).Append("\" height=\"").Append(Son(hBirim)).Append("\">");
        s.Append("<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/><g fill=\"#000\">");
        foreach (var (x0, gen) in mod)
            s.Append("<rect x=\"").Append(Son(x0 * oran)).Append("\" y=\"0\" width=\"").Append(Son(gen * oran))
                .Append("\" height=\"").Append(Son(yBirim)).Append("\"/>");
        s.Append("</g><text x=\"").Append(Son(wBirim / 2)).Append("\" y=\"").Append(Son(yBirim + 32))
            .Append("\" text-anchor=\"middle\" font-family=\"Consolas, monospace\" font-size=\"30\">")
            .Append(Formatting.H(veri)).Append("</text></svg>");
        return s.ToString();
    }
    #endregion

    /// <summary>
    /// An empty value is shown as "—", so every box keeps both its heading and a value line.
    /// </summary>
    private static void Alan(IContainer c, string baslik, string deger, float boyut = 9)
    {
        c.Border(1).BorderColor(Colors.Black).Padding(1.3f, Unit.Millimetre).Column(k =>
        {
            k.Item().Text(baslik).FontSize(6.5f).Bold().FontColor(Colors.Grey.Darken3);
            k.Item().Text(deger.Length > 0 ? deger : "—").FontSize(boyut);
        });
    }

    /// <summary>Etiket PDF'ini belgeler klasorune yazar, olusturma kaydi dusurur, dosyayi acar.</summary>
    public static string? KaydetVeAc(Uygulama app, IReadOnlyList<Etiket> etiketler, bool a4)
    {
        // With no labels, no file is written; the user is warned and null is returned.
        if (etiketler.Count == 0)
        {
            app.Bildir("uyari", "Etiket yazdırmak için en az bir sipariş seçin.");
            return null;
        }
        try
        {
            Directory.CreateDirectory(app.Yollar.BelgelerKlasoru);
            // The name holds the layout, then the single order number or "<count> siparis", then a
            // timestamp to the second, which keeps repeated exports apart.
            var ad = BelgeBicim.GuvenliDosyaAdi(
                    $"Kargo etiketi {(a4 ? "A4" : "10x10")} {(etiketler.Count == 1 ? etiketler[0].SiparisNo : etiketler.Count + " siparis")} {Saat.Simdi.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}")
                + ".pdf";
            var yol = Path.Combine(app.Yollar.BelgelerKlasoru, ad);
            // The PDF is built in full before writing, and the log entry and opening happen only
            // after the write succeeds.
            File.WriteAllBytes(yol, Pdf(etiketler, a4));
            app.KayitEkle("disa", "siparis", null, $"Kargo etiketi ({etiketler.Count}): {ad}");
            Yazdirici.Ac(yol);
            return yol;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            app.Bildir("hata", "Etiket oluşturulamadı: " + ex.Message);
            return null;
        }
    }
}
