/*
 * Checks the program's document output end to end on a fresh Firma company. A table exported by
 * DisaAktar.Tablo as xlsx or csv is read back cell for cell by PkAktarim.DosyaTablosu, and a
 * BelgeServisi writer's PDF is opened with PdfPig to check its text, fonts and page breaks. Each
 * export is expected to leave exactly one islem_kaydi row with islem 'disa'.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;

namespace PazarKarPro.Tests;

/// <summary>
/// Documents and files as the program writes and reads them: an exported table comes back through
/// the import path unchanged, and a document's PDF holds its text laid out over pages.
/// </summary>
public class BelgeKurallari
{
    /// <summary>
    /// PdfPig puts spaces wherever the layout leaves gaps, so both expected and actual text are
    /// compared with every whitespace run removed.
    /// </summary>
    static string Bosluksuz(string s) => Regex.Replace(s, @"\s+", "");

    /// <summary>
    /// Counts the audit rows that exports of the given varlik leave; each export in these tests
    /// must add exactly one.
    /// </summary>
    static long DisaSayisi(Uygulama app, string varlik) =>
        app.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'disa' AND `varlik` = ?", varlik);

    [Theory]
    [InlineData("Stok raporu.xlsx")]
    [InlineData("Stok raporu.csv")]
    public void Tablo_YazilanDosyaIceAktarmaYoluylaAyniOkunur(string dosyaAdi)
    {
        using var f = new Firma();
        var app = f.App;
        string[] basliklar = ["Barkod", "Ürün adı", "Adet", "Tutar", "Not"];
        // The rows hold what a round trip can lose: a 13-digit barcode and one with leading zeros,
        // a semicolon and an apostrophe inside text, embedded double quotes, an int among strings,
        // a decimal comma, a negative amount, date-like text and an empty cell.
        var satirlar = new List<IReadOnlyList<object>>
        {
            new object[] { "8690000000017", "Çay bardağı; 6'lı", 12, "1234,5", "2025-03-01" },
            new object[] { "0012", "Kupa \"büyük\"", 1, "-7,25", "" },
        };

        var yol = DisaAktar.Tablo(app, dosyaAdi, "Stok", basliklar, satirlar);
        Assert.Equal(Path.Combine(app.Yollar.BelgelerKlasoru, dosyaAdi), yol);
        Assert.Equal(1, DisaSayisi(app, "rapor"));

        // Barcodes keep every digit, money keeps its decimal comma, Turkish text and quotes survive.
        var (baslik, okunan) = PkAktarim.DosyaTablosu(yol);
        Assert.Equal(basliklar, baslik);
        // The int 12 comes back as the string "12", the empty cell as "", and the date-like text
        // stays text.
        Assert.Equal(new[] { "8690000000017", "Çay bardağı; 6'lı", "12", "1234,5", "2025-03-01" }, okunan[0]);
        Assert.Equal(new[] { "0012", "Kupa \"büyük\"", "1", "-7,25", "" }, okunan[1]);
        // SayiCoz takes the comma as the decimal separator, so "1234,5" parses to 1234.5.
        Assert.Equal(1234.5m, Formatting.SayiCoz(okunan[0][3]));

        // In a spreadsheet the amounts are numbers, so Excel can sum them.
        if (yol.EndsWith(".xlsx"))
        {
            using var kitap = new XLWorkbook(yol);
            // Row 2 is the first data row under the header. Column 4 (Tutar) must have become a
            // number, while column 1 (Barkod) stays text with all its digits.
            Assert.Equal(XLDataType.Number, kitap.Worksheet(1).Cell(2, 4).DataType);
            Assert.Equal(XLDataType.Text, kitap.Worksheet(1).Cell(2, 1).DataType);
        }
    }

    [Fact]
    public void Pdf_MetinOkunur_KalinIsaretiGorunmez()
    {
        using var f = new Firma();
        var app = f.App;
        app.AyarYaz("firma_adi", "Defne Ev ve Mutfak Ltd. Şti.");
        var y = BelgeServisi.Yazici(app, "Paketleme fişi", "Ana mağaza · Trendyol", "PK-000042", new DateTime(2025, 3, 1));
        // The ** pairs mark bold and \n starts a new line; neither marker may reach the page, and
        // the ₺ sign must print.
        y.Paragraf("Ödenecek tutar: **1.234,56 ₺** (iade yok)\nİkinci satır");
        y.Kutular(new KutuIcerigi("Alıcı", "**Ayşe Yılmaz**", "Kadıköy / İstanbul"), new KutuIcerigi("Kargo", "Yurtiçi Kargo"));
        BelgeServisi.TabloYaz(y, ["Ürün", "Adet", "Tutar"], [["Çay bardağı", "2", "**100,00 ₺**"]], [1, 2], ["Toplam", "2", "100,00 ₺"]);
        y.Toplamlar(("Ara toplam", "100,00 ₺"), ("Genel toplam", "120,00 ₺"));
        y.Imzalar("Teslim eden", "Teslim alan");

        // The slash in the name becomes a hyphen and .pdf is appended, as the expected path shows.
        var yol = DisaAktar.Pdf(app, y, "paket/fiş 42");
        Assert.Equal(Path.Combine(app.Yollar.BelgelerKlasoru, "paket-fiş 42.pdf"), yol);
        Assert.Equal(1, DisaSayisi(app, "belge"));

        using var pdf = PdfDocument.Open(yol);
        Assert.Equal(1, pdf.NumberOfPages);
        var sayfa = pdf.GetPage(1);
        var metin = Bosluksuz(sayfa.Text);
        foreach (var beklenen in new[] { "Paketlemefişi", "Anamağaza·Trendyol", "DefneEvveMutfakLtd.Şti.", "No:PK-000042", "01.03.2025",
                     "Ödenecektutar:1.234,56₺(iadeyok)", "İkincisatır", "AyşeYılmaz", "Kadıköy/İstanbul", "Çaybardağı",
                     "Genel toplam", "120,00₺", "Teslimalan" })
            Assert.Contains(Bosluksuz(beklenen), metin);
        // No asterisk from the bold markup may survive anywhere on the page.
        Assert.DoesNotContain("*", metin);

        // The marked amount is drawn in another (bold) face than the text around it.
        var harfler = sayfa.Letters.Where(l => !string.IsNullOrWhiteSpace(l.Value)).ToList();
        var dizi = string.Concat(harfler.Select(l => l.Value));
        string Yuz(string parca) => harfler[dizi.IndexOf(parca, StringComparison.Ordinal)].FontName ?? "";
        // The bold amount must use another font name than the text before it, and the text after
        // it must return to the first face.
        Assert.NotEqual(Yuz("Ödenecek"), Yuz("1.234,56"));
        Assert.Equal(Yuz("Ödenecek"), Yuz("(iadeyok)"));
    }

    [Fact]
    public void Pdf_UzunBelgeSayfalaraBolunur_SatirKaybolmaz()
    {
        using var f = new Firma();
        var app = f.App;
        var y = BelgeServisi.Yazici(app, "Toplama listesi", null, null, new DateTime(2025, 3, 1));
        // 150 rows coded S001 to S150, far more than one page holds.
        BelgeServisi.TabloYaz(y, ["Sıra", "Ürün", "Raf"],
            Enumerable.Range(1, 150).Select(i => (IReadOnlyList<string>)new[] { $"S{i:000}", "Ürün " + i, "A-" + i }), [0]);

        using var pdf = PdfDocument.Open(y.Pdf());
        Assert.True(pdf.NumberOfPages >= 3, $"{pdf.NumberOfPages} sayfa");
        var sayfalar = pdf.GetPages().Select(p => Bosluksuz(p.Text)).ToList();
        // Collects every S### code in page order; the pattern matches neither "Sıra" nor the
        // product names.
        var satirlar = sayfalar.SelectMany(s => Regex.Matches(s, @"S\d{3}").Select(m => m.Value)).ToList();
        // The exact sequence shows that each row appears once and in order, with none lost or
        // repeated at a page break.
        Assert.Equal(Enumerable.Range(1, 150).Select(i => $"S{i:000}"), satirlar);
        Assert.Contains("S001", sayfalar[0]);
        Assert.Contains("S150", sayfalar[^1]);
        Assert.Contains("Toplamalistesi", sayfalar[0]);
    }
}
