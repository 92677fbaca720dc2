/*
 * Builds the product profitability page from the parameters in the page context. It first
 * normalizes the date range, optional store, category and selected product, then loads the
 * per-product rows once and sums them into a total. That total feeds the summary cards, the table
 * footer and the default waterfall. Each user action (the Apply button, a row click, the
 * back-to-total button) rewrites b.Parametreler and calls b.Yenile instead of changing the shown
 * controls. The CSV and A4 actions are closures over the same rows, total and waterfall data, so
 * exports match the rendered figures.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

/// <summary>"Ürün kârlılık analizi" sayfası. Dönem, mağaza ve kategoriye göre ürün bazında adet, brüt ciro,
/// net satış, kesintiler, maliyetler ve net kâr; kâr şelalesi, CSV ve A4 çıktısı.</summary>
public static class KarAnaliziSayfasi
{
    /// <summary>
    /// Returns a SayfaIcerigi whose Aksiyonlar hold the download and print buttons; nothing is
    /// loaded or computed outside this call.
    /// </summary>
    public static object Render(Uygulama app, SayfaBaglami b)
    {
        // Dates stay as strings: a missing or unparsable value falls back to the start of the
        // month, and the end date falls back to today.
        var StartDate = Alan.TarihCoz(b.Al("bas") ?? string.Empty) ?? Formatting.AyBasi();
        var bit = Alan.TarihCoz(b.Al("bit") ?? string.Empty) ?? Formatting.Bugun();
        // Under ordinal string order the start can never end up after the end; a reversed range is
        // swapped rather than rejected.
        if (string.CompareOrdinal(bit, StartDate) < 0) { (StartDate, bit) = (bit, StartDate); }
        // The store filter is kept only when it is numeric and positive; text, 0 or a negative
        // value all mean every store (null).
        long? magaza = Cevir.SayisalMi(b.Al("magaza")) && Cevir.Tam(b.Al("magaza")) > 0 ? Cevir.Tam(b.Al("magaza")) : null;
        // Only known keys of Kategoriler survive, which the print header relies on when it indexes
        // Kategoriler[kategori].
        var kategori = b.Al("kategori") is { } k && OrderHelpers.Kategoriler.ContainsKey(k) ? k : null;
        var secUrun = Cevir.SayisalMi(b.Al("urun")) ? Cevir.Tam(b.Al("urun")) : 0L;
        // Opening the page for a product entity without an explicit urun parameter selects that
        // product; a null Id leaves 0, meaning no selection.
        if (secUrun == 0 && b.Varlik == "urun") { secUrun = b.Id ?? 0; }

        // Rebuilds the parameters from the already-normalized filters, so a row click keeps the
        // period, store and category; calling it without an argument drops the product and returns
        // the waterfall to the period total.
        void Navigate(long? urun = null)
        {
            // Clearing first keeps stale keys from the previous request out of the next render.
            b.Parametreler.Clear();
            b.Parametreler["bas"] = StartDate;
            b.Parametreler["bit"] = bit;
            if (magaza is { } m) { b.Parametreler["magaza"] = m.ToString(Inv); }
            if (kategori is not null) { b.Parametreler["kategori"] = kategori; }
            // Only a positive id is written, so 0 or null never reselects a product.
            if (urun is { } u && u > 0) { b.Parametreler["urun"] = u.ToString(Inv); }
            b.Yenile();
        }

        var satirlar = OrderHelpers.UrunKarlilikVerisi(app, StartDate, bit, magaza, kategori);
        // Return-rate threshold in percent, with 10 passed as the fallback value.
        var iadeEsik = app.SektorAyarOndalik("iade_esik", 10m);
        // Computed once from all rows and reused by the cards, the table footer, the default
        // waterfall and the printed total row.
        var top = OrderHelpers.UrunKarlilik.Topla(satirlar);

        // Falls back to "#" plus the id when no product record is found, e.g. "#42".
        string ProductName(OrderHelpers.UrunKarlilik r) => OrderHelpers.Satir(app, "urun", r.UrunId)?.Metin("ad") ?? "#" + r.UrunId;

        // Produces a header row plus one row per product; margin and return on cost are left empty
        // when their divisor is not positive. Example: NetSatis 200, NetKar 30, Maliyet 120 gives
        // margin 15 and return 25.
        List<string[]> BuildExportRows(List<OrderHelpers.UrunKarlilik> kaynak)
        {
            var satir = new List<string[]>();
            satir.Add(new[] { "Ürün", "Stok kodu", "Kategori", "Satılan adet", "İade adet", "Brüt ciro (KDV dahil)", "Net satış",
                              "Komisyon", "Kargo", "Hizmet bedeli", "Reklam", "Ürün maliyeti + paketleme", "İade gideri",
                              "Net kâr", "Gerçekleşen kâr", "Marj %", "Yatırım getirisi %", "Stopaj" });
            foreach (var r in kaynak)
            {
                // Looked up per row; a missing product yields an empty stock code and category
                // label, and Adet and IadeAdet are cast to long so quantities appear whole.
                var u = OrderHelpers.Satir(app, "urun", r.UrunId);
                satir.Add(new[]
                {
                    u?.Metin("ad") ?? "#" + r.UrunId,
                    u?.Metin("stok_kodu") ?? string.Empty, OrderHelpers.Kategoriler.TryGetValue(u?.Metin("kategori") ?? string.Empty, out var kt) ? kt : string.Empty, ((long)r.Adet).ToString(Inv), ((long)r.IadeAdet).ToString(Inv),
                    PkRapor.SayiCsv(r.Brut), PkRapor.SayiCsv(r.NetSatis), PkRapor.SayiCsv(r.Komisyon), PkRapor.SayiCsv(r.Kargo), PkRapor.SayiCsv(r.Hizmet),
                    PkRapor.SayiCsv(r.Reklam), PkRapor.SayiCsv(r.Maliyet), PkRapor.SayiCsv(r.IadeGideri),
                    PkRapor.SayiCsv(r.NetKar), PkRapor.SayiCsv(r.KarGerceklesen),
                    r.NetSatis > 0 ? PkRapor.SayiCsv(r.NetKar / r.NetSatis * 100) : string.Empty,
                    r.Maliyet > 0 ? PkRapor.SayiCsv(r.NetKar / r.Maliyet * 100) : string.Empty,
                    PkRapor.SayiCsv(r.Stopaj)
                });
            }
            return satir;
        }

        // siraSec receives a row index into satirlar, so a click navigates with that product's id;
        // the footer is null when there are no rows, leaving only the empty message.
        var tablo = UiBuilder.Tablo(
            new[]
            {
                new TabloSutunu("Ürün", false, "2.2*", 170), new TabloSutunu("Adet", true),
                new TabloSutunu("Brüt ciro", true), new TabloSutunu("Net satış", true), new TabloSutunu("Komisyon", true),
                new TabloSutunu("Kargo + hizmet", true), new TabloSutunu("Reklam", true), new TabloSutunu("Maliyet", true),
                new TabloSutunu("İade gideri", true), new TabloSutunu("Net kâr", true), new TabloSutunu("Marj", true), new TabloSutunu("Getiri", true)
            },
            satirlar.Select(r =>
            {
                var adUcu = UiBuilder.Dikey(3, PkArayuz.Kalin(ProductName(r)));
                var rozetler = new List<UIElement>();
                if (r.NetKar < 0) { rozetler.Add(UiBuilder.Rozet("Zarar", "kirmizi", true)); }
                // Example: Adet 40 and IadeAdet 6 give 15, which is above the fallback threshold
                // of 10 and adds the orange badge; Adet 0 gives 0 instead of dividing.
                var iade = r.Adet > 0 ? r.IadeAdet / r.Adet * 100m : 0m;
                if (iade > iadeEsik) { rozetler.Add(UiBuilder.Rozet("İade %" + Formatting.SayiKisa(iade, 0), "turuncu", true)); }
                // The badge row is added only when at least one badge exists.
                if (rozetler.Count > 0) { adUcu.Children.Add(UiBuilder.Yatay(4, rozetler.ToArray())); }
                // Marks the selected row, though the waterfall itself only switches when that
                // product is among the rows.
                if (r.UrunId == secUrun) { adUcu.Children.Add(UiBuilder.Yazi("şelalede gösteriliyor", true, 11.5, false, false)); }
                return new object[]
                {
                    adUcu, PkArayuz.IkiSatir(Formatting.SayiBicim(r.Adet - r.IadeAdet), r.IadeAdet > 0 ? Formatting.SayiBicim(r.IadeAdet) + " iade" : null, false, sag: true),
                    Formatting.ParaBicim(r.Brut), Formatting.ParaBicim(r.NetSatis), Formatting.ParaBicim(r.Komisyon), Formatting.ParaBicim(r.Kargo + r.Hizmet),
                    Formatting.ParaBicim(r.Reklam), Formatting.ParaBicim(r.Maliyet), Formatting.ParaBicim(r.IadeGideri),
                    PkArayuz.IkiSatir(PkArayuz.Tutar(r.NetKar, true), "gerç. " + Formatting.ParaBicim(r.KarGerceklesen), false, sag: true),
                    r.NetSatis > 0 ? "%" + Formatting.SayiKisa(r.NetKar / r.NetSatis * 100, 1) : "—",
                    r.Maliyet > 0 ? "%" + Formatting.SayiKisa(r.NetKar / r.Maliyet * 100, 1) : "—"
                };
            }),
            satirlar.Count > 0
                ? new object?[]
                {
                    "Toplam", Formatting.SayiBicim(top.Adet - top.IadeAdet), Formatting.ParaBicim(top.Brut), Formatting.ParaBicim(top.NetSatis), Formatting.ParaBicim(top.Komisyon),
                    Formatting.ParaBicim(top.Kargo + top.Hizmet), Formatting.ParaBicim(top.Reklam), Formatting.ParaBicim(top.Maliyet), Formatting.ParaBicim(top.IadeGideri), Formatting.ParaBicim(top.NetKar),
                    OrderHelpers.Yuzde(top.NetKar, top.NetSatis), OrderHelpers.Yuzde(top.NetKar, top.Maliyet)
                }
                : null,
            siraSec: i => Navigate(satirlar[i].UrunId), bos: "Bu dönemde satış yok.");

        // Şelale: varsayılan + ürün seçilince o ürünün şelalesi.
        var selaleBaslik = "Dönem toplamı";
        // The period total is the default; a selected product that has no rows under the current
        // filters keeps the total and the "Dönem toplamı" title.
        var selaleVeri = top.Selale();
        if (secUrun != 0)
        {
            foreach (var r in satirlar.Where(s => s.UrunId == secUrun))
            {
                // Product ids are expected to be unique in satirlar; with duplicates the last
                // matching row would win.
                selaleVeri = r.Selale();
                selaleBaslik = app.GorunumAdi("urun", secUrun);
            }
        }

        // The pickers start from the normalized values, so a swapped range shows in its corrected
        // order.
        var StartPicker = PkArayuz.TarihSecici(StartDate, 150);
        var bitG = PkArayuz.TarihSecici(bit, 150);
        var magazaSec = PkArayuz.Secim(PkArayuz.MagazaSecenekleri(app, false), magaza?.ToString(Inv), "Tüm mağazalar", 220);
        var kategoriSec = PkArayuz.Secim(PkArayuz.Secenekler(OrderHelpers.Kategoriler), kategori, "Tüm kategoriler", 200);
        var filtre = PkArayuz.FiltreCubugu(PkArayuz.Etiket("Dönem"), StartPicker,
            UiBuilder.Yazi("–", true), bitG, magazaSec, kategoriSec, UiBuilder.Buton("Uygula", "ikincil", "filtre", () =>
            {
                // Apply reads the pickers and selectors, passing the current dates as fallbacks to
                // Gun; an empty store or category selection omits its key, which the next render
                // reads as no filter.
                b.Parametreler.Clear();
                b.Parametreler["bas"] = PkArayuz.Gun(StartPicker, StartDate);
                b.Parametreler["bit"] = PkArayuz.Gun(bitG, bit);
                if (!string.IsNullOrEmpty(magazaSec.SeciliDeger)) { b.Parametreler["magaza"] = magazaSec.SeciliDeger!; }
                if (!string.IsNullOrEmpty(kategoriSec.SeciliDeger)) { b.Parametreler["kategori"] = kategoriSec.SeciliDeger!; }
                // The selected product is carried over so its waterfall survives a filter change.
                if (secUrun != 0) { b.Parametreler["urun"] = secUrun.ToString(Inv); }
                b.Yenile();
            }));

        // "Tahmini" is the part not yet verified, NetKar − KarGerceklesen; e.g. net 1000 and
        // realized 700 show 300. Return on investment divides net profit by product cost.
        var ozet = UiBuilder.Izgara(new[]
        {
            UiBuilder.Istatistik("Brüt ciro (KDV dahil)", Formatting.ParaBicim(top.Brut), "para", "mavi", Formatting.SayiBicim(top.Adet) + " adet"),
            UiBuilder.Istatistik("Net satış", Formatting.ParaBicim(top.NetSatis), "fis", "mor"),
            UiBuilder.Istatistik("Net kâr", Formatting.ParaBicim(top.NetKar), "artis", top.NetKar < 0 ? "kirmizi" : "yesil", "Marj " + OrderHelpers.Yuzde(top.NetKar, top.NetSatis)),
            UiBuilder.Istatistik("Gerçekleşen / tahmini", Formatting.ParaBicim(top.KarGerceklesen), "onay", "turkuaz", "Tahmini: " + Formatting.ParaBicim(top.NetKar - top.KarGerceklesen)),
            UiBuilder.Istatistik("Yatırım getirisi", OrderHelpers.Yuzde(top.NetKar, top.Maliyet), "yuzde", "turuncu", "Net kâr / ürün maliyeti")
        }, 5, 16, 180);

        // The back button exists only while a product is selected and calls Navigate without an
        // id.
        var selaleDugme = secUrun != 0 ? UiBuilder.Buton("Dönem toplamı", "hayalet", "geri", () => Navigate()) : null;

        return new SayfaIcerigi(UiBuilder.Dikey(16,
            filtre,
            ozet,
            UiBuilder.Kart(PkArayuz.Selale(selaleVeri, string.Empty, false), "Kâr şelalesi — " + selaleBaslik, selaleDugme),
            UiBuilder.Kart(PkArayuz.YatayKaydir(tablo, 1100), "Ürün bazında (zarar edenler üstte)", null, Formatting.TarihBicim(StartDate) + " – " + Formatting.TarihBicim(bit)),
            PkArayuz.Aciklama("Tutarlar KDV hariçtir (brüt ciro hariç). Net kâr = net satış − komisyon − kargo − hizmet bedeli − reklam payı − ürün maliyeti ve paketleme − iade giderleri; maliyetler sipariş anında dondurulmuştur. \"Gerçekleşen\" kâr, hakediş ekstresiyle kesintileri doğrulanmış siparişlerdir. Ürün satırına tıklayınca o ürünün kâr şelalesi gösterilir.")))
        {
            // Both actions run their closures only when clicked, reusing satirlar and top from
            // this render rather than querying again.
            Aksiyonlar = { PkRapor.IndirDugmesi(app, "urun-karlilik", () => BuildExportRows(satirlar), "Excel / CSV"), PkRapor.YazdirDugmesi(app, "urun-karlilik", () =>
            {
                var belge = BelgeServisi.Yazici(app, "Ürün kârlılık raporu", Formatting.TarihBicim(StartDate) + " – " + Formatting.TarihBicim(bit), null, Saat.Bugun, true);
                // Store and category appear in the heading only when those filters are set.
                belge.Paragraf("Dönem: **" + Formatting.TarihBicim(StartDate) + " – " + Formatting.TarihBicim(bit) + "**"
                               + (magaza is { } m ? " · Mağaza: " + app.GorunumAdi("magaza", m) : string.Empty)
                               + (kategori is not null ? " · Kategori: " + OrderHelpers.Kategoriler[kategori] : string.Empty));
                var basliklar = new[] { "Ürün", "Adet", "Brüt ciro", "Net satış", "Komisyon", "Kargo + hizmet", "Reklam", "Maliyet", "İade gideri", "Net kâr", "Marj", "Getiri" };
                // Each cell mirrors the on-screen table; the loss marker becomes a " (zarar)"
                // suffix and second lines are joined with a newline.
                var veri = satirlar.Select(r => (IReadOnlyList<string>)new[]
                {
                    ProductName(r) + (r.NetKar < 0 ? " (zarar)" : string.Empty), Formatting.SayiBicim(r.Adet - r.IadeAdet) + (r.IadeAdet > 0 ? "\n" + Formatting.SayiBicim(r.IadeAdet) + " iade" : string.Empty),
                    Formatting.ParaBicim(r.Brut), Formatting.ParaBicim(r.NetSatis), Formatting.ParaBicim(r.Komisyon), Formatting.ParaBicim(r.Kargo + r.Hizmet),
                    Formatting.ParaBicim(r.Reklam), Formatting.ParaBicim(r.Maliyet), Formatting.ParaBicim(r.IadeGideri), "**" + Formatting.ParaBicim(r.NetKar) + "**\ngerç. " + Formatting.ParaBicim(r.KarGerceklesen),
                    r.NetSatis > 0 ? "%" + Formatting.SayiKisa(r.NetKar / r.NetSatis * 100, 1) : "—",
                    r.Maliyet > 0 ? "%" + Formatting.SayiKisa(r.NetKar / r.Maliyet * 100, 1) : "—"
                }).ToList();
                // Key figures are wrapped in double asterisks, the same bold marker used in the
                // paragraph above.
                IReadOnlyList<string>? toplam = satirlar.Count > 0
                    ? new[]
                    {
                        "**Toplam**", "**" + Formatting.SayiBicim(top.Adet - top.IadeAdet) + "**", "**" + Formatting.ParaBicim(top.Brut) + "**", "**" + Formatting.ParaBicim(top.NetSatis) + "**",
                        Formatting.ParaBicim(top.Komisyon), Formatting.ParaBicim(top.Kargo + top.Hizmet), Formatting.ParaBicim(top.Reklam), Formatting.ParaBicim(top.Maliyet),
                        Formatting.ParaBicim(top.IadeGideri), "**" + Formatting.ParaBicim(top.NetKar) + "**", OrderHelpers.Yuzde(top.NetKar, top.NetSatis), OrderHelpers.Yuzde(top.NetKar, top.Maliyet)
                    }
                    : null;
                // Column indexes 1 through 11 cover every column after the product name.
                if (satirlar.Count > 0) { BelgeServisi.TabloYaz(belge, basliklar, veri, Enumerable.Range(1, 11), toplam); }
                else { belge.Not("Bu dönemde satış yok."); }
                // The printed waterfall uses the same title and data as the on-screen card.
                belge.Bolum("Kâr şelalesi — " + selaleBaslik);
                PkBelgeler.SelaleYaz(belge, selaleVeri);
                return belge;
            }, "A4 yazdır") }
        };
    }

    /// <summary>
    /// Invariant culture keeps ids written into the parameters independent of the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
