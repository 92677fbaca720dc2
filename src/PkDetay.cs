/*
 * Builds WPF detail panels for order, product, listing, store, supplier, return and settlement
 * records, plus the to-do list, monthly profit summary and product ranking sections of the
 * operations dashboard. Each public method reads fields from the given record, pulls extra figures
 * through OrderHelpers or direct SQL on app.Db, and assembles new elements with UiBuilder and
 * PkArayuz on every call, keeping no state between calls. Profit figures appear only when
 * OrderHelpers.KarGorur allows it, and action buttons depend on app.Kimlik permissions or roles.
 * Navigation happens in click callbacks that call Gezgin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace PazarKarPro;

/// <summary>Kayıt detay panelleri (siparis / urun / ilan / magaza / tedarikci / iade / hakedis) ve
/// operasyon panelindeki küçük bölümler (yapılacaklar, kâr özeti, ürün sıralaması).</summary>
public static class PkDetay
{
    public static UIElement? Siparis(Kayit s, Uygulama app)
    {
        var icerik = new List<UIElement>();
        // 1. Uyarı şeridi/şeritleri.
        string surum = OrderHelpers.KargoSuresi(s);
        // KargoSuresi returns a status string; only "gecikti" and "kritik" produce a strip, styled
        // as "hata" and "uyari" respectively.
        if (surum == "gecikti" || surum == "kritik")
            icerik.Add(UiBuilder.Uyari($"Kargolama süresi: {OrderHelpers.KalanSureMetni(s)} (son: {Formatting.TarihSaatBicim(s["kargolama_son"])}).", surum == "gecikti" ? "hata" : "uyari"));
        if (s.Tam("maskelendi") == 1)
            icerik.Add(UiBuilder.Uyari("KVKK saklama süresi dolduğu için alıcı bilgileri maskelenmiştir.", "bilgi"));
        // Users without profit access see only the warning strips; with no warnings this returns
        // null rather than an empty panel.
        if (!OrderHelpers.KarGorur(app)) return icerik.Count > 0 ? UiBuilder.Dikey(10, icerik.ToArray()) : null;

        // 2. Kâr dökümü.
        var kar = UiBuilder.Dikey(12);
        if (s.Tam("maliyet_eksik") == 1)
            kar.Children.Add(UiBuilder.Uyari("Bazı ürünlerin alış maliyeti girilmemiş; kâr eksik hesaplanmış olabilir."));

        // A green "realised" badge only when kar_durumu is "gerceklesen"; every other value,
        // including empty, shows the yellow estimated badge.
        var rozet = s.Metin("kar_durumu") == "gerceklesen" ? UiBuilder.Rozet("Gerçekleşen (ekstreden)", "yesil", true) : UiBuilder.Rozet("Tahmini", "sari", true);
        kar.Children.Add(UiBuilder.Dikey(6, rozet, PkArayuz.Aciklama("Maliyetler sipariş anında dondurulmuştur; ürün maliyeti sonradan değişse de bu siparişin kârı değişmez.")));
        kar.Children.Add(PkArayuz.Selale(OrderHelpers.SiparisSelaleVerisi(s)));

        // Kalem kâr alt tabloları.
        foreach (var k in app.Kalemler("siparis", s.Id))
        {
            // One sub-table per order line from app.Kalemler, headed by the product's display
            // name.
            string ad = app.GorunumAdi("urun", k.Tam("urun_id"));
            var tablo = new List<KeyValuePair<string, object>>
            {
                new("Net satış", Formatting.ParaBicim(k["net_satis_net"])),
                new($"Komisyon (%{Formatting.SayiKisa(k["komisyon_orani"], 2)})", Formatting.ParaBicim(k["komisyon_tutari"])),
                new("Kargo + hizmet", Formatting.ParaBicim(OrderHelpers.F(k["kargo_payi"]) + OrderHelpers.F(k["hizmet_payi"]))),
                new("Reklam", Formatting.ParaBicim(k["reklam_payi"])),
                new($"Maliyet (birim {Formatting.ParaBicim(k["birim_maliyet"])})", Formatting.ParaBicim(k["maliyet_tutari"])),
                new("Net kâr", PkArayuz.Tutar(OrderHelpers.F(k["net_kar"]), true)),
            };
            // The return count is appended to the heading only when iade_adet is positive.
            string baslik = k.Tam("iade_adet") > 0 ? $"{ad} · İade: {k.Tam("iade_adet")} adet" : ad;
            kar.Children.Add(UiBuilder.Dikey(6, UiBuilder.Baslik(baslik, 3), UiBuilder.TanimListesi(tablo, 2)));
        }

        // Hakediş bekleniyor.
        var hakedis = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, LineHeight = 17 };
        // A resource reference rather than a fixed brush, so the text follows theme changes.
        hakedis.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        hakedis.Inlines.Add(new Run("Beklenen hakediş: "));
        hakedis.Inlines.Add(new Run(Formatting.ParaBicim(s["beklenen_hakedis"])) { FontWeight = FontWeights.SemiBold });
        hakedis.Inlines.Add(new Run(" (KDV'li komisyon, kargo ve hizmet bedeli ile stopaj düşülmüş) · Beklenen ödeme: "));
        string odeme = Formatting.TarihBicim(s["beklenen_odeme"]);
        // An empty formatted date is shown as a dash so the sentence still reads correctly.
        hakedis.Inlines.Add(new Run(string.IsNullOrEmpty(odeme) ? "—" : odeme) { FontWeight = FontWeights.SemiBold });
        hakedis.Inlines.Add(new Run(" · Hakediş: "));
        // InlineUIContainer puts the selection badge inside the text flow, centred on the baseline
        // next to the other runs.
        hakedis.Inlines.Add(new InlineUIContainer(PkArayuz.SecimRozeti(app, "siparis", "hakedis_durumu", s["hakedis_durumu"])) { BaselineAlignment = BaselineAlignment.Center });
        kar.Children.Add(hakedis);

        // The profit breakdown sits after the warning strips, so warnings are always shown first.
        icerik.Add(UiBuilder.Bolum("Kâr dökümü", kar));
        return UiBuilder.Dikey(12, icerik.ToArray());
    }

    public static UIElement? Urun(Kayit u, Uygulama app)
    {
        // Stock analysis supplies 30-day sales, days of stock, depletion date, reorder suggestion,
        // lead time and quantity in transit for the panels below.
        var analiz = OrderHelpers.StokAnaliziYap(app, u);
        var iade = OrderHelpers.IadeOrani(app, u.Id);
        // Return-rate threshold from the sector setting, falling back to 10 when not set.
        decimal eşik = app.SektorAyarOndalik("iade_esik", 10m);

        var istat = new List<UIElement>
        {
            UiBuilder.Istatistik("Kullanılabilir stok", Formatting.SayiBicim(u["kullanilabilir_stok"]), "kutu",
                u.Tam("kullanilabilir_stok") <= u.Tam("kritik_stok") ? "kirmizi" : "yesil",
                $"Fiziksel {Formatting.SayiBicim(u["fiziksel_stok"])} · rezerve {Formatting.SayiBicim(u["rezerve_stok"])}"),
            UiBuilder.Istatistik("Pazaryerine gönderilecek", Formatting.SayiBicim(Math.Max(0, u.Tam("kullanilabilir_stok") - u.Tam("guvenlik_stoku"))), "gonder", "mavi",
                $"Güvenlik stoğu: {Formatting.SayiBicim(u["guvenlik_stoku"])}"),
        };
        // With no StokGun value the subtitle reads "no sales"; the depletion date is appended only
        // when Tukenme is set.
        istat.Add(UiBuilder.Istatistik("Son 30 gün satış", Formatting.SayiBicim(analiz.Satis30) + " adet", "artis", "turkuaz",
            analiz.StokGun is { } sg ? $"{Formatting.SayiKisa(sg, 1)} günlük stok" + (analiz.Tukenme != null ? " · tükenme ~" + Formatting.TarihBicim(analiz.Tukenme) : "") : "Satış yok"));
        // A missing return rate shows a dash and grey; red only when the rate is strictly above
        // the threshold, so exactly 10 with threshold 10 stays grey.
        istat.Add(UiBuilder.Istatistik("İade oranı (90 gün)", iade is { } o ? $"%{Formatting.SayiKisa(o, 1)}" : "—", "geri",
            iade is { } oran && oran > eşik ? "kirmizi" : "gri", $"Uyarı eşiği %{Formatting.SayiKisa(eşik, 4)}"));

        var icerik = UiBuilder.Dikey(12);
        // Same strict comparison as the tile above, so the warning strip and the red tile always
        // appear together.
        if (iade is { } yuksek && yuksek > eşik)
            icerik.Children.Add(UiBuilder.Uyari("Bu ürünün iade oranı %" + Formatting.SayiKisa(yuksek, 1) + $" ile uyarı eşiğinin (%{Formatting.SayiKisa(eşik, 4)}) üzerinde. Ürün açıklamasını, ölçü tablosunu ve paketlemeyi kontrol edin."));
        // A reorder suggestion appears only for a positive Oneri; the in-transit quantity is
        // mentioned only when positive.
        if (analiz.Oneri > 0)
            icerik.Children.Add(UiBuilder.Uyari($"Sipariş önerisi: {Formatting.SayiBicim(analiz.Oneri)} adet (tedarik süresi {analiz.Tedarik} gün" + (analiz.Yolda > 0 ? $", yolda {analiz.Yolda} adet" : "") + ").", "bilgi"));
        icerik.Children.Add(UiBuilder.Bolum("Stok ve satış", UiBuilder.Izgara(istat, 2)));

        // İlanlar ve fiyat durumu.
        if (OrderHelpers.KarGorur(app))
        {
            // Listings filtered by this product's id; the list is also used by the row click
            // handler below.
            var ilanlar = app.Listele("ilan", new Kosul { ["urun_id"] = u.Id });
            var satirlar = ilanlar.Select(i => new object[]
            {
                PkArayuz.IkiSatir(app.GorunumAdi("magaza", i.Tam("magaza_id")), $"Başabaş {Formatting.ParaBicim(i["basabas_fiyat"])} · hedef {Formatting.ParaBicim(i["hedef_fiyat"])}"),
                PkArayuz.IkiSatir(Formatting.ParaBicim(i["satis_fiyati"]), i["tahmini_marj"] is null ? "marj —" : "marj %" + Formatting.SayiKisa(i["tahmini_marj"], 1), false, null, true),
                PkArayuz.SecimRozeti(app, "ilan", "fiyat_durumu", i["fiyat_durumu"]),
            }).ToList();
            // The click handler indexes ilanlar with the row index, which works because satirlar
            // was built from ilanlar in the same order.
            var tablo = UiBuilder.Tablo(new[] { new TabloSutunu("Mağaza", false, "1.6*"), new TabloSutunu("Satış fiyatı", true, "Auto"), new TabloSutunu("Durum", false, "Auto") }, satirlar,
                null, i => Gezgin.Ac("ilan", ilanlar[i].Id), "Bu ürünün ilanı yok.");
            var ilanKutusu = UiBuilder.Dikey(8, tablo);
            // The add button needs write permission on listings in addition to profit visibility.
            if (app.Kimlik.Izin("ilan", "yaz"))
            {
                // The click handler captures only the id, and the new listing form opens with
                // urun_id prefilled.
                long uid = u.Id;
                var ekle = UiBuilder.Buton("İlan ekle", "ikincil", "ekle", () => Gezgin.YeniKayit("ilan", new { urun_id = uid }));
                ekle.HorizontalAlignment = HorizontalAlignment.Left;
                ilanKutusu.Children.Add(ekle);
            }
            icerik.Children.Add(UiBuilder.Bolum("İlanlar ve fiyat durumu", ilanKutusu));
        }
        return icerik;
    }

    public static UIElement? Ilan(Kayit i, Uygulama app)
    {
        // Both the product row and the store row are needed for the price calculation.
        var urun = OrderHelpers.Satir(app, "urun", i.Tam("urun_id"));
        var magaza = OrderHelpers.Satir(app, "magaza", i.Tam("magaza_id"));
        // If either referenced row is missing no panel is shown at all.
        if (urun is null || magaza is null) return null;

        // son30 stays null when the field is null, so the table and the discount hint can tell "no
        // data" apart from zero.
        decimal? son30 = i["son30"] is { } s30 ? OrderHelpers.F(s30) : null;
        // Falls back to 1 desi when the product's paid desi is empty, so the shipping label always
        // shows a number.
        decimal desi = OrderHelpers.BosNull(urun["ucretli_desi"]) is null ? 1 : OrderHelpers.F(urun["ucretli_desi"]);

        var rows = new List<(string K, string D)>
        {
            ("Alış maliyeti (ortalama, KDV hariç)", Formatting.ParaBicim(urun["alis_maliyeti"])),
            ("Paketleme", Formatting.ParaBicim(urun["paketleme_maliyeti"])),
            ($"Kargo ({OrderHelpers.Etiket(OrderHelpers.KargoFirmalari, magaza["varsayilan_kargo"])}, {Formatting.SayiKisa(desi, 2)} desi)",
                i["tahmini_kargo"] is null ? "tarife yok" : Formatting.ParaBicim(i["tahmini_kargo"])),
            ("Hizmet bedeli", Formatting.ParaBicim(magaza["hizmet_bedeli"])),
            ("Reklam (birim)", Formatting.ParaBicim(i["reklam_birim"])),
            ("Komisyon", "%" + Formatting.SayiKisa(i["komisyon_orani"], 2) + " · KDV %" + Formatting.SayiKisa(urun["kdv_orani"], 4)),
            ("Başabaş fiyatı", Formatting.ParaBicim(i["basabas_fiyat"])),
            ($"Hedef fiyat (%{Formatting.SayiKisa(urun["hedef_marj"], 4)} marj)", Formatting.ParaBicim(i["hedef_fiyat"])),
            ("Bu fiyatla tahmini kâr / marj", Formatting.ParaBicim(i["tahmini_net_kar"]) + " · " + (i["tahmini_marj"] is null ? "—" : "%" + Formatting.SayiKisa(i["tahmini_marj"], 1))),
            ("Son 30 günün en düşük fiyatı", son30 is { } x ? Formatting.ParaBicim(x) : "—"),
        };

        var icerik = UiBuilder.Dikey(10);
        // The calculation note is shown as a warning when the price status is "maliyet_eksik" and
        // as information otherwise.
        if (!i.Bos("hesap_notu"))
            icerik.Children.Add(UiBuilder.Uyari(i.Metin("hesap_notu"), i.Metin("fiyat_durumu") == "maliyet_eksik" ? "uyari" : "bilgi"));
        // The 0.005 margin keeps prices that differ from the 30-day low only by rounding below one
        // cent from triggering the hint; with a low of 199.90, a price of 199.899 shows nothing
        // but 189.90 shows it.
        if (son30 is { } dip && OrderHelpers.F(i["satis_fiyati"]) < dip - 0.005m)
            icerik.Children.Add(UiBuilder.Uyari($"Şu anki fiyat son 30 günün en düşük fiyatının altında; indirim duyurusunda önceki fiyat olarak {Formatting.ParaBicim(dip)} gösterilebilir.", "bilgi"));

        var tablo = UiBuilder.Tablo(new[] { new TabloSutunu("Kalem", false, "1.7*", enIyiGenis: true), new TabloSutunu("Değer", true, "Auto") },
            rows.Select(r => new object[] { r.K, r.D }));
        icerik.Children.Add(UiBuilder.Bolum("Fiyat hesabı", tablo));
        return icerik;
    }

    public static UIElement? Magaza(Kayit m, Uygulama app)
    {
        // Period from the start of the current month to today, totalled for this store only
        // through the store id.
        var (bas, bit) = (Formatting.AyBasi(), Formatting.Bugun());
        var toplam = OrderHelpers.DonemToplam(app, bas, bit, m.Id);
        var icerik = new List<UIElement>
        {
            UiBuilder.Istatistik("Bu ay sipariş", Formatting.SayiBicim(toplam.Adet), "sepet", "mavi"),
            UiBuilder.Istatistik("Bu ay brüt ciro", Formatting.ParaBicim(toplam.Brut), "para", "yesil"),
        };
        // The net profit tile turns red when the month's profit is negative; margin is net profit
        // over net sales.
        if (OrderHelpers.KarGorur(app)) icerik.Add(UiBuilder.Istatistik("Bu ay net kâr", Formatting.ParaBicim(toplam.NetKar), "artis", toplam.NetKar < 0 ? "kirmizi" : "turkuaz", "Marj " + OrderHelpers.Yuzde(toplam.NetKar, toplam.NetSatis)));

        var kutu = UiBuilder.Dikey(10, UiBuilder.Izgara(icerik, 2));
        // The upload and template buttons are shown only to the operations or accounting roles.
        if (app.Kimlik.RolIzinli(new[] { "operasyon", "muhasebe" }))
        {
            long mid = m.Id;
            var satir = new WrapPanel();
            // Opens the data import page on the order tab with this store preselected.
            var yukle = UiBuilder.Buton("Sipariş raporu yükle", "ikincil", "yukle", () => Gezgin.Sayfa("veri-aktarim", new { sekme = "siparis", magaza = mid }));
            yukle.Margin = new Thickness(0, 0, 8, 6);
            satir.Children.Add(yukle);
            // PkArayuz.Dene wraps the download call; the file name is "stok-fiyat-" plus a short
            // form of the store's display name.
            satir.Children.Add(UiBuilder.Buton("Stok / fiyat şablonu indir", "hayalet", "indir", () => PkArayuz.Dene(app, () => PkRapor.Indir(app, "stok-fiyat-" + Formatting.KisaAdYap(app.GorunumAdi("magaza", mid), "-"), PkAktarim.StokFiyatSatirlari(app, mid), "Stok ve fiyat"))));
            kutu.Children.Add(satir);
        }
        return UiBuilder.Bolum("Bu ay", kutu);
    }

    public static UIElement Tedarikci(Kayit t, Uygulama app)
    {
        // Sums grand totals of unpaid, non-cancelled purchases from this supplier; COALESCE makes
        // the result 0 when no rows match.
        decimal borclu = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `alis` WHERE `tedarikci_id` = ? AND `odeme_durumu` = 'odenmedi' AND `durum` <> 'iptal'", t.Id);
        // Counts purchases either ordered or in transit; cancelled and received ones are left out
        // by the IN list.
        long bekleyen = app.Db.DegerTam("SELECT COUNT(*) FROM `alis` WHERE `tedarikci_id` = ? AND `durum` IN ('siparis_verildi', 'yolda')", t.Id);
        return UiBuilder.Bolum("Özet", UiBuilder.Izgara(new UIElement[]
        {
            UiBuilder.Istatistik("Ödenmemiş alışlar", Formatting.ParaBicim(borclu), "cuzdan", borclu > 0 ? "turuncu" : "gri"),
            UiBuilder.Istatistik("Bekleyen alış (sipariş / yolda)", Formatting.SayiBicim(bekleyen), "kamyon", "mavi"),
        }, 2));
    }

    public static UIElement? Iade(Kayit i, Uygulama app)
    {
        var icerik = new List<UIElement>();
        // A non-empty uyari field is shown first, before any profit check.
        if (!i.Bos("uyari")) icerik.Add(UiBuilder.Uyari(i.Metin("uyari")));
        // Without profit access only the warning remains, or null when there is none.
        if (!OrderHelpers.KarGorur(app)) return icerik.Count > 0 ? UiBuilder.Dikey(10, icerik.ToArray()) : null;

        // The order line matching the return's order and product supplies the shares being
        // reversed.
        var kalem = OrderHelpers.IadeKalemi(app, i.Tam("siparis_id"), i.Tam("urun_id"));
        // With no matching order line the cost table cannot be built, so only the warning is
        // returned.
        if (kalem is null) return icerik.Count > 0 ? UiBuilder.Dikey(10, icerik.ToArray()) : null;
        long adet = i.Tam("adet");
        // Share of the line being returned, capped at 1: returning 1 of 3 units gives 1/3,
        // returning 5 of 3 gives 1, and a line quantity of 0 gives 0 to avoid dividing by zero.
        decimal oran = kalem.Tam("adet") > 0 ? Math.Min(1m, (decimal)adet / kalem.Tam("adet")) : 0m;
        // The product counts as lost when its condition is not "saglam" (the fallback passed for
        // an empty value) or when it was not taken back into stock.
        bool kayip = OrderHelpers.Varsayilan(i["urun_durumu"], "saglam") != "saglam" || i.Tam("stoga_al") == 0;

        // Outbound shipping and service shares scale with the returned share, while packaging and
        // lost product cost scale with the returned unit count.
        var rows = new List<(string K, string D)>
        {
            ("Gidiş kargo payı", Formatting.ParaBicim(OrderHelpers.F(kalem["kargo_payi"]) * oran)),
            ("Hizmet bedeli payı", Formatting.ParaBicim(OrderHelpers.F(kalem["hizmet_payi"]) * oran)),
            ("Paketleme", Formatting.ParaBicim(adet * OrderHelpers.F(kalem["paketleme_maliyeti"]))),
            ("Dönüş kargosu", Formatting.ParaBicim(i["donus_kargo"])),
            ("Ürün maliyeti (" + (kayip ? "satılamaz, kayıp" : "stoğa geri alındı") + ")", Formatting.ParaBicim(kayip ? adet * OrderHelpers.F(kalem["birim_maliyet"]) : 0m)),
            ("İade maliyeti", Formatting.ParaBicim(i["iade_maliyeti"])),
        };
        var tablo = UiBuilder.Tablo(new[] { new TabloSutunu("Kalem", false, "1.7*", enIyiGenis: true), new TabloSutunu("Tutar", true, "Auto") }, rows.Select(x => new object[] { x.K, x.D }));
        icerik.Add(UiBuilder.Bolum("İadenin maliyeti", UiBuilder.Dikey(8, tablo, PkArayuz.Aciklama("İade \"Onaylandı\" olduğunda iade edilen satışın net tutarı ve komisyonu siparişin kârından ters kaydedilir; dönüş kargosu ve hasarlı ürün maliyeti gider yazılır."))));
        return UiBuilder.Dikey(12, icerik.ToArray());
    }

    public static UIElement Hakedis(Kayit h, Uygulama app)
    {
        // The difference is read once so both the colour check and the displayed amount use the
        // same value.
        decimal fark = OrderHelpers.F(h["fark"]);
        var stats = new[]
        {
            UiBuilder.Istatistik("Beklenen (eşleşen siparişler)", Formatting.ParaBicim(h["beklenen_tutar"]), "hesap", "mavi", $"{Formatting.SayiBicim(h["eslesen_siparis"])} sipariş"),
            UiBuilder.Istatistik("Ekstre toplamı", Formatting.ParaBicim(h["ekstre_toplam"]), "belge", "mor"),
            UiBuilder.Istatistik("Fark", Formatting.ParaBicim(fark), "terazi", Math.Abs(fark) > 1 ? "kirmizi" : "yesil", h["odenen_tutar"] is not null ? "Ödenen tutara göre" : "Ekstre toplamına göre"),
        };
        // Counts statement lines of this settlement that were not matched to any order.
        long mislmesiz = app.Db.DegerTam("SELECT COUNT(*) FROM `hakedis_kalem` WHERE `hakedis_id` = ? AND `eslesme` = 'eslesmedi'", h.Id);
        var kutu = UiBuilder.Dikey(10, UiBuilder.Izgara(stats, 2));
        if (mislmesiz > 0)
            kutu.Children.Add(PkArayuz.Aciklama($"{mislmesiz} ekstre satırı bir siparişle eşleşmedi (genel kesinti ya da farklı mağaza olabilir)."));
        // The reconciliation screen button is shown to the accounting role only.
        if (app.Kimlik.RolIzinli(new[] { "muhasebe" }))
        {
            long hid = h.Id;
            var buton = UiBuilder.Buton("Mutabakat ekranını aç", "ana", "terazi", () => Gezgin.Sayfa("hakedis-mutabakat", new { id = hid }));
            buton.HorizontalAlignment = HorizontalAlignment.Left;
            kutu.Children.Add(buton);
        }
        return UiBuilder.Bolum("Mutabakat özeti", kutu);
    }

    public static UIElement? Yapilacaklar(Uygulama app)
    {
        var db = app.Db;
        var kutu = UiBuilder.Dikey(2);

        // Adds a row only for a positive count, so the list shows just outstanding work and an
        // all-zero result falls through to the empty state.
        void Ekle(string metin, long sayi, string renk, Action git)
        {
            if (sayi > 0) kutu.Children.Add(PkArayuz.YapilacakSatiri(metin, sayi, renk, git));
        }

        // The current time is read once, so both deadline checks below compare against the same
        // moment.
        string simdi = Formatting.Simdi();
        // Orders still new or being prepared whose shipping deadline has passed.
        if (app.Kimlik.Izin("siparis", "oku"))
            Ekle("Kargolama süresi geçen paket", db.DegerTam("SELECT COUNT(*) FROM `siparis` WHERE `durum` IN ('yeni', 'hazirlaniyor') AND `kargolama_son` < ?", simdi), "kirmizi", () => Gezgin.Sayfa("siparis-hazirlama"));
        if (app.Kimlik.Izin("iade", "oku"))
        {
            // Returns received at the warehouse, listed with the same state filter when clicked.
            Ekle("Depoya ulaşmış, işlem bekleyen iade", app.Say("iade", new Kosul { ["durum"] = "teslim_alindi" }), "turuncu", () => Gezgin.Liste("iade", new { durum = "teslim_alindi" }));
            Ekle("Yolda / talep aşamasındaki iade", app.Say("iade", new Kosul { ["durum"] = new[] { "talep", "yolda" } }), "sari", () => Gezgin.Liste("iade"));
        }
        if (app.Kimlik.Izin("musteri_soru", "oku"))
        {
            Ekle("Cevaplanmamış müşteri sorusu", app.Say("musteri_soru", new Kosul { ["durum"] = new[] { "yeni", "taslak_hazir" } }), "mavi", () => Gezgin.Liste("musteri_soru"));
            // Uses the same state filter as the row above with an extra yanit_son condition
            // against simdi, so the two rows count overlapping sets of questions.
            Ekle("Cevap süresi geçen soru", app.Say("musteri_soru", new Kosul { ["durum"] = new[] { "yeni", "taslak_hazir" }, ["yanit_son <"] = simdi }), "kirmizi", () => Gezgin.Liste("musteri_soru"));
        }
        if (app.Kimlik.Izin("urun", "oku"))
        {
            // Active products at or below critical stock; the click opens the stock value report.
            Ekle("Kritik stoktaki ürün (sipariş önerisi)", db.DegerTam("SELECT COUNT(*) FROM `urun` WHERE `aktif` = 1 AND `kullanilabilir_stok` <= `kritik_stok`"), "turuncu", () => Gezgin.Rapor("stok-degeri"));
            // The missing cost count, treating null and zero cost alike, is shown only to users
            // who can see profit.
            if (OrderHelpers.KarGorur(app))
                Ekle("Maliyeti girilmemiş ürün", db.DegerTam("SELECT COUNT(*) FROM `urun` WHERE `aktif` = 1 AND (`alis_maliyeti` IS NULL OR `alis_maliyeti` = 0)"), "kirmizi", () => Gezgin.Sayfa("veri-aktarim", new { sekme = "maliyet" }));
        }
        // Uninvoiced shipped or delivered orders whose invoice deadline is on or before two days
        // from today, so already overdue ones are included too.
        if (app.Kimlik.Izin("fatura", "oku"))
            Ekle("Fatura son günü 2 gün içinde / geçmiş", db.DegerTam("SELECT COUNT(*) FROM `siparis` WHERE `fatura_durumu` <> 'kesildi' AND `durum` IN ('kargoya_verildi', 'teslim_edildi') AND `fatura_son_tarih` <= ?", Formatting.TarihEkle(Formatting.Bugun(), 2, "day")), "kirmizi", () => Gezgin.Sayfa("fatura-hazirlik"));
        if (app.Kimlik.Izin("hakedis", "oku"))
            Ekle("Fark çıkan hakediş", app.Say("hakedis", new Kosul { ["durum"] = "fark_var" }), "kirmizi", () => Gezgin.Liste("hakedis", new { durum = "fark_var" }));

        // When no row was added an empty-state message is returned instead of the blank panel.
        return kutu.Children.Count > 0 ? (UIElement)kutu : UiBuilder.Bos("Bekleyen iş yok. Harika!", "onay");
    }

    public static UIElement KarOzeti(Uygulama app)
    {
        // Saat.Bugun is used to build the previous month's comparison window; the current period
        // comes from the Formatting helpers.
        var bugun = Saat.Bugun;
        var (bas, bit) = (Formatting.AyBasi(), Formatting.Bugun());
        var bu = OrderHelpers.DonemToplam(app, bas, bit);
        var ayBasi = new DateTime(bugun.Year, bugun.Month, 1);
        var oncekiAy = ayBasi.AddMonths(-1);
        // The comparison window ends on the same day number, capped at the previous month's
        // length: on 31 March it ends on 28 February (29 in a leap year), on 15 March it ends on
        // 15 February.
        int oncekiAyinAyni = Math.Min(bugun.Day, DateTime.DaysInMonth(oncekiAy.Year, oncekiAy.Month));
        var onceki = OrderHelpers.DonemToplam(app, OrderHelpers.Gun(oncekiAy), OrderHelpers.Gun(new DateTime(oncekiAy.Year, oncekiAy.Month, oncekiAyinAyni)));
        // Margin in percent, e.g. 1,200 profit over 8,000 net sales gives 15; zero when there are
        // no net sales, to avoid dividing by zero.
        decimal marj = bu.NetSatis > 0 ? bu.NetKar / bu.NetSatis * 100 : 0;

        // Payouts expected from delivered orders still waiting for settlement with a payment date
        // from today to seven days ahead, both ends included.
        decimal beklenen7 = app.Db.DegerOndalik("SELECT COALESCE(SUM(`beklenen_hakedis`),0) FROM `siparis` WHERE `hakedis_durumu` = 'bekliyor' AND `durum` = 'teslim_edildi' AND `beklenen_odeme` >= ? AND `beklenen_odeme` <= ?", Formatting.Bugun(), Formatting.TarihEkle(Formatting.Bugun(), 7, "day"));

        var rows = new List<object[]>
        {
            new object[] { "Sipariş", PkArayuz.DegerVeDegisim(Formatting.SayiBicim(bu.Adet), bu.Adet, onceki.Adet) },
            new object[] { "Brüt ciro", PkArayuz.DegerVeDegisim(Formatting.ParaBicim(bu.Brut), bu.Brut, onceki.Brut) },
            new object[] { "Net satış (KDV hariç)", Formatting.ParaBicim(bu.NetSatis) },
            new object[] { "Net kâr", PkArayuz.DegerVeDegisim(Formatting.ParaBicim(bu.NetKar), bu.NetKar, onceki.NetKar, true) },
            new object[] { "— gerçekleşen / tahmini", Formatting.ParaBicim(bu.KarGerceklesen) + " / " + Formatting.ParaBicim(bu.NetKar - bu.KarGerceklesen) },
            new object[] { "Kâr marjı", "%" + Formatting.SayiKisa(marj, 1) },
            new object[] { "Komisyon / kargo / reklam (net satışa oranı)", OrderHelpers.Yuzde(bu.Komisyon, bu.NetSatis) + " / " + OrderHelpers.Yuzde(bu.Kargo, bu.NetSatis) + " / " + OrderHelpers.Yuzde(bu.Reklam, bu.NetSatis) },
            new object[] { "7 gün içinde beklenen hakediş", Formatting.ParaBicim(beklenen7) },
        };
        var tablo = UiBuilder.Tablo(new[] { new TabloSutunu("Bu ay (geçen ayın aynı dönemine göre)", false, "1.4*", enIyiGenis: true), new TabloSutunu("Tutar", true, "Auto") }, rows);

        var detay = UiBuilder.Buton("Ürün kârlılık analizi", "hayalet", "grafik", () => Gezgin.Sayfa("kar-analizi"));
        detay.HorizontalAlignment = HorizontalAlignment.Left;
        return UiBuilder.Dikey(10, tablo, detay);
    }

    public static UIElement UrunSiralama(Uygulama app)
    {
        var n = app.Db;
        // Per product over the last 30 days: units sold minus returned units and summed line
        // profit, excluding cancelled orders, ordered from most to least profitable.
        var satirlar = n.Satirlar("SELECT k.`urun_id`, SUM(k.`adet` - COALESCE(k.`iade_adet`,0)) AS adet, SUM(COALESCE(k.`net_kar`,0)) AS kar FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` WHERE s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ? GROUP BY k.`urun_id` ORDER BY kar DESC",
            OrderHelpers.TarihSaat(Saat.Simdi.AddDays(-30)));
        // With no sales in the window an empty state is shown instead of the lists.
        if (satirlar.Count == 0) return UiBuilder.Bos("Son 30 günde satış yok.", "grafik");

        // The first five rows are the most profitable because of the query's ordering.
        var lider = satirlar.Take(5).ToList();
        var iyiIdler = lider.Select(r => r.Tam("urun_id")).ToHashSet();
        // Rows already in the top five are excluded, so with five or fewer products the lower list
        // is empty.
        var zararli = satirlar.Where(r => !iyiIdler.Contains(r.Tam("urun_id"))).ToList();
        // Takes the last three of the remaining rows and reverses them so the lowest profit comes
        // first: with 10 products the leaders are 1–5 and this list is 10, 9, 8.
        var dip = zararli.Skip(Math.Max(0, zararli.Count - 3)).Reverse().ToList();
        // Largest absolute profit, at least 1, used to scale every bar; with profits 500 and −200
        // the −200 bar is 0.4 long, and all-zero profits still divide by 1.
        decimal enBuyuk = Math.Max(1, satirlar.Max(r => Math.Abs(OrderHelpers.F(r["kar"]))));

        var kutu = UiBuilder.Dikey(4, UiBuilder.UstBaslik("En kârlı ürünler"));
        foreach (var r in lider) kutu.Children.Add(Satir(r));
        if (dip.Count > 0)
        {
            var baslik2 = UiBuilder.UstBaslik("En az kâr / zarar eden");
            baslik2.Margin = new Thickness(0, 10, 0, 0);
            kutu.Children.Add(baslik2);
            foreach (var r in dip) kutu.Children.Add(Satir(r));
        }
        return kutu;

        // Builds one clickable row of name, proportional bar and amount; it reads enBuyuk and app
        // from the enclosing method.
        UIElement Satir(Kayit r)
        {
            decimal kar = OrderHelpers.F(r["kar"]);
            long uid = r.Tam("urun_id");
            // The transparent background makes the whole row, including gaps between columns,
            // react to the mouse.
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star), MinWidth = 110 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 40 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The product name is shortened to 34 characters so the first column stays readable at
            // its minimum width.
            var ad = UiBuilder.Yazi(Formatting.Kisalt(app.GorunumAdi("urun", uid), 34), false, 12.5);
            ad.VerticalAlignment = VerticalAlignment.Center;
            ad.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            grid.Children.Add(ad);
            // The bar length is the profit's share of the largest absolute profit, between 0 and
            // 1, and the flag picks the colour for profit or loss.
            var cubuk = PkArayuz.OranCubugu((double)(Math.Abs(kar) / enBuyuk), kar >= 0, 10);
            cubuk.Margin = new Thickness(10, 0, 10, 0);
            Grid.SetColumn(cubuk, 1);
            grid.Children.Add(cubuk);
            var deger = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
            deger.Inlines.Add(new Run(Formatting.ParaBicim(kar)) { FontWeight = FontWeights.SemiBold });
            var adet = new Run(" " + Formatting.SayiBicim(r["adet"]) + " ad.") { FontSize = 11 };
            adet.SetResourceReference(TextElement.ForegroundProperty, "MutedBrush");
            deger.Inlines.Add(adet);
            // Loss rows draw their amount with the danger brush, the rest with the normal text
            // brush.
            deger.SetResourceReference(TextBlock.ForegroundProperty, kar < 0 ? "DangerBrush" : "TextBrush");
            Grid.SetColumn(deger, 2);
            grid.Children.Add(deger);
            grid.ToolTip = "Kâr şelalesini göster";
            // Clicking a row opens the profit analysis page for that product through the captured
            // id.
            grid.MouseLeftButtonUp += (_, _) => Gezgin.Sayfa("kar-analizi", new { urun = uid });
            return grid;
        }
    }
}
