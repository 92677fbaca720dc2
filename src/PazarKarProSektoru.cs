/*
 * Registers the marketplace-seller sector with the host UI: brand and login-screen text, then
 * per-table hooks on the Davranis object (defaults, virtual fields, row colours, save and delete
 * hooks, detail panels, action conditions, dashboard blocks, reports, documents, pages, demo data
 * and tests). Most hooks pass work to OrderHelpers, PkDetay and the report, document and page
 * classes. Delete hooks for orders, purchases and returns use one key string, such as "alis_sil#"
 * plus the id. They pass a product list before the delete and null after it, and the after-hook
 * hands the result to StokYenile. EkranSenaryolari builds screen scenarios from current data and
 * skips any whose source record is absent.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

/// <summary>Pazaryeri satıcıları için kâr-zarar ve ekran takibi sektörü.</summary>
public sealed class PazarKarProSektoru : ArayuzSektoru
{
    #region | Markası
    /// <summary>
    /// Each GirisMaddeleri entry pairs a short key before the pipe with the bullet text after it.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "PazarKâr Pro",
        AsciiAd = "PazarKarPro",
        UrunKodu = "PKP",
        Sektor = "Pazaryeri (E-Ticaret) Satıcıları",
        Slogan = "Sipariş, stok, kargo ve gerçek net kâr tek panelde",
        // Pazaryeri e-ticareti = dijital alışveriş; ticaret sektöründe zaten yer alan
        // "alisveris" ikonu kullanılır.
        Renk = "#047857", Ikon = "alisveris", Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "hesap|Komisyon, desi, hizmet bedeli, reklam ve iadeyle gerçek net kâr",
            "uyari|Başabaşın altına düşen ilanlar için maliyet altı fiyat uyarısı",
            "kutu|Toplama listesi, barkodla paket kontrolü ve kargo etiketi",
            "terazi|Hakediş ekstresiyle beklenen ve gerçekleşen kesinti mutabakatı",
            "fis|%1 stopaj, KDV özeti ve e-Arşiv / e-Fatura taslak hazırlığı",
        },
    };

    public override string GirisBasligi => "Her siparişin gerçek net kârı, stok ve kargo tek ekranda.";
    public override string FirmaEtiketi => "Firma";
    /// <summary>Fatura unvanı için örnek.</summary>
    public override string FirmaOrnegi => "Örn. Defne Ev ve Mutfak Ltd. Şti.";
    /// <summary>Demo hesabın firma adı.</summary>
    public override string DemoFirmaAdi => "Defne Ev ve Mutfak Ltd. Şti.";
    #endregion

    #region | Davranışlar
    public override void Davranislar(Davranis d)
    {
        // These local functions return the strings "1" and "0" rather than booleans, so the
        // siparis row colour below compares kar_gorunur against "1".
        object KarAlani(Kayit k, Uygulama app) => OrderHelpers.KarGorur(app) ? "1" : "0";
        object KvkkAlani(Kayit k, Uygulama app) => OrderHelpers.KvkkGorur(app) ? "1" : "0";

        #region | Varsayılanlar
        // A new store gets its withholding rate from the sector setting, with 1 passed as the
        // fallback value; this matches the 1% stopaj bullet on the login screen.
        d.Varsayilan("magaza", "stopaj_orani", app => app.SektorAyar("stopaj_orani", 1));
        d.KaydetSonra("magaza", (m, eski, app, kalemler) => OrderHelpers.MagazaSonra(app, m, eski));
        d.DetayEk("magaza", (m, app) => PkDetay.Magaza(m, app));
        #endregion

        #region | Ürünler
        // The zero check runs first, so a product with available stock 0 and kritik_stok 0 is
        // "tukendi", not "kritik". Stock 3 with a critical level of 5 gives "kritik"; stock 8
        // gives "normal".
        d.Sanal("urun", "stok_durumu", (k, app) =>
            k.Tam("kullanilabilir_stok") <= 0 ? "tukendi"
            : k.Tam("kullanilabilir_stok") <= k.Tam("kritik_stok") ? "kritik" : "normal");
        // Kâr alanlarının görünürlüğü erişim kararına göre.
        d.Sanal("urun", "kar_gorunur", KarAlani);
        // An inactive product is grey whatever its stock. Otherwise the colour uses the same
        // thresholds as stok_durumu: red when out of stock, yellow at or below the critical level,
        // and null (default colour) above it.
        d.SatirRengi("urun", (k, app) =>
            k.Tam("aktif") == 0 ? "gri"
            : k.Tam("kullanilabilir_stok") <= 0 ? "kirmizi"
            : k.Tam("kullanilabilir_stok") <= k.Tam("kritik_stok") ? "sari" : null);
        d.KaydetOnce("urun", (u, eski, app, kalemler) => OrderHelpers.UrunOnce(app, u, eski));
        d.KaydetSonra("urun", (u, eski, app, kalemler) => OrderHelpers.UrunSonra(app, u, eski));
        d.DetayEk("urun", (u, app) => PkDetay.Urun(u, app));
        #endregion

        #region | İlanlar
        d.Sanal("ilan", "son30", (k, app) => OrderHelpers.Son30EnDusuk(app, k));
        // Any fiyat_durumu value outside the three listed, including an empty one, gets no row
        // colour.
        d.SatirRengi("ilan", (k, app) => k.Metin("fiyat_durumu") switch
        {
            "zarar" => "kirmizi",
            "dusuk_marj" => "sari",
            "maliyet_eksik" => "gri",
            _ => null,
        });
        d.KaydetOnce("ilan", (i, eski, app, kalemler) => OrderHelpers.IlanOnce(app, i, eski));
        d.KaydetSonra("ilan", (i, eski, app, kalemler) => OrderHelpers.IlanSonra(app, i, eski));
        d.DetayEk("ilan", (i, app) => PkDetay.Ilan(i, app));
        // The listing action at index 1 is offered only when a pre-campaign price is stored.
        d.IslemKosulu("ilan", 1, (k, app) => k["kampanya_oncesi_fiyat"] is not null);
        // Percentage change from the old price: old 200, new 230 gives (1.15 − 1) × 100 = 15
        // before Y(…, 1). An old price of 0 or below yields null, which avoids dividing by zero.
        d.Sanal("fiyat_gecmisi", "degisim", (k, app) => OrderHelpers.F(k["eski_fiyat"]) > 0
            ? OrderHelpers.Y((OrderHelpers.F(k["yeni_fiyat"]) / OrderHelpers.F(k["eski_fiyat"]) - 1) * 100, 1) : null);
        #endregion

        #region | Siparişler
        // Kargoya-gitme süresi.
        d.Sanal("siparis", "sure_durumu", (k, app) => OrderHelpers.KargoSuresi(k));
        // Users without the KVKK permission see the name only after MaskeleAd; a missing name
        // reaches it as null rather than an empty string.
        d.Sanal("siparis", "alici", (k, app) => OrderHelpers.KvkkGorur(app) ? k.Metin("musteri_adi") : OrderHelpers.MaskeleAd(k.MetinVeyaNull("musteri_adi")));
        // Net kâr iptalde ve yetkisizde hesap dışı.
        d.Sanal("siparis", "net_kar_g", (k, app) => OrderHelpers.KarGorur(app) && k.Metin("durum") != "iptal" ? k["net_kar"] : null);
        d.Sanal("siparis", "kar_gorunur", KarAlani);
        d.Sanal("siparis", "kvkk_gorunur", KvkkAlani);
        // Colour precedence is cancelled grey, then late-shipment red, then loss yellow. The loss
        // check runs only when kar_gorunur is "1", so a user who cannot see profit gets no colour
        // hint of a loss.
        d.SatirRengi("siparis", (k, app) =>
            k.Metin("durum") == "iptal" ? "gri"
            : OrderHelpers.KargoSuresi(k) == "gecikti" ? "kirmizi"
            : OrderHelpers.Varsayilan(k["kar_gorunur"], "0") == "1" && OrderHelpers.F(k["net_kar"]) < 0 ? "sari" : null);
        d.KaydetOnce("siparis", (s, eski, app, kalemler) => OrderHelpers.SiparisOnce(app, s, eski));
        d.KaydetSonra("siparis", (s, eski, app, kalemler) => OrderHelpers.SiparisSonra(app, s, eski));
        d.SilOnce("siparis", (s, app) => OrderHelpers.SiparisSilOnce(app, s));
        // Reads the product ids stored under "siparis_sil#" plus the id, the same key form the
        // purchase and return delete pairs use, and refreshes their stock with the false flag.
        d.SilSonra("siparis", (s, app) => OrderHelpers.StokYenile(app, OrderHelpers.OncekiUrunler("siparis_sil#" + s.Id, null), false));
        d.DetayEk("siparis", (s, app) => PkDetay.Siparis(s, app));
        // Action 0 is limited to the open states in OrderHelpers.Acik, and action 1 to any order
        // that is not cancelled.
        d.IslemKosulu("siparis", 0, (k, app) => OrderHelpers.Acik.Contains(k.Metin("durum")));
        d.IslemKosulu("siparis", 1, (k, app) => k.Metin("durum") != "iptal");
        // Action 2 needs a shipped or delivered order whose invoice is still "kesilmedi".
        d.IslemKosulu("siparis", 2, (k, app) => k.Metin("durum") is "kargoya_verildi" or "teslim_edildi"
            && k.Metin("fatura_durumu") == "kesilmedi");
        #endregion

        #region | Stok hareketleri
        d.Sanal("stok_hareket", "kar_gorunur", KarAlani);
        // Negative quantities are outgoing and keep the default colour. Zero and positive
        // quantities are green.
        d.SatirRengi("stok_hareket", (k, app) => k.Tam("miktar") < 0 ? null : "yesil");
        d.KaydetOnce("stok_hareket", (h, eski, app, kalemler) => OrderHelpers.StokHareketOnce(h, eski));
        d.KaydetSonra("stok_hareket", (h, eski, app, kalemler) => OrderHelpers.StokHareketSonra(app, h, eski));
        // Otomatik defterler silinemez; kaynak belgeden düzenlenir.
        d.SilOnce("stok_hareket", (h, app) =>
        {
            // Movements whose kaynak_tur is any other value, including empty, are treated as
            // manual and may be deleted.
            var k = h.Metin("kaynak_tur");
            if (k is "siparis" or "alis" or "iade")
                throw new Hata("Otomatik stok hareketi silinemez; kaynak belgeyi (sipariş, alış ya da iade) değiştirin.");
        });
        // After a manual movement is deleted, only its own product's stock is recalculated.
        d.SilSonra("stok_hareket", (h, app) => OrderHelpers.StokYenile(app, new[] { h.Tam("urun_id") }));
        #endregion

        #region | Tedarikçiler, alışlar, iadeler
        d.DetayEk("tedarikci", (t, app) => PkDetay.Tedarikci(t, app));
        d.SatirRengi("alis", (k, app) => k.Metin("durum") == "iptal" ? "gri" : null);
        d.KaydetOnce("alis", (a, eski, app, kalemler) => OrderHelpers.AlisOnce(app, a, eski));
        // On an update, the product list kept under "alis#" plus the old id is passed in. A new
        // purchase has a null eski, so null is passed instead.
        d.KaydetSonra("alis", (a, eski, app, kalemler) => OrderHelpers.AlisEsitle(app, a, eski != null ? OrderHelpers.OncekiUrunler("alis#" + eski.Id, null) : null));
        d.SilOnce("alis", (a, app) =>
        {
            // The before-hook queries the purchase's line products while the purchase still
            // exists. It merges them with the ids returned by HareketSil into one array and stores
            // that array under the delete key.
            var urunler = app.Db.KolonTam("SELECT `urun_id` FROM `alis_kalem` WHERE `alis_id` = ?", a.Id);
            OrderHelpers.OncekiUrunler("alis_sil#" + a.Id, [.. urunler, .. OrderHelpers.HareketSil(app, "alis", a.Id)]);
        });
        d.SilSonra("alis", (a, app) => OrderHelpers.StokYenile(app, OrderHelpers.OncekiUrunler("alis_sil#" + a.Id, null)));

        d.Sanal("iade", "kar_gorunur", KarAlani);
        d.SatirRengi("iade", (k, app) => k.Bos("uyari") ? (k.Metin("durum") == "reddedildi" ? "gri" : null) : "sari");
        d.KaydetOnce("iade", (i, eski, app, kalemler) => OrderHelpers.IadeOnce(app, i, eski));
        d.KaydetSonra("iade", (i, eski, app, kalemler) => OrderHelpers.IadeEsitle(app, i, eski != null ? OrderHelpers.OncekiUrunler("iade#" + eski.Id, null) : null));
        // A return holds a single urun_id, which is combined with the products whose movements
        // HareketSil removed.
        d.SilOnce("iade", (i, app) => OrderHelpers.OncekiUrunler("iade_sil#" + i.Id, [i.Tam("urun_id"), .. OrderHelpers.HareketSil(app, "iade", i.Id)]));
        // After a return is deleted, its products' stock is refreshed. The linked order is then
        // recalculated and its return status updated, using siparis_id from the deleted record.
        d.SilSonra("iade", (i, app) =>
        {
            OrderHelpers.StokYenile(app, OrderHelpers.OncekiUrunler("iade_sil#" + i.Id, null), false);
            OrderHelpers.SiparisHesapla(app, i.Tam("siparis_id"));
            OrderHelpers.SiparisIadeDurumu(app, i.Tam("siparis_id"));
        });
        d.DetayEk("iade", (i, app) => PkDetay.Iade(i, app));
        #endregion

        #region | e-Fatura (taslak + entegratör çizgisi)
        d.SatirRengi("fatura", (k, app) => k.Metin("durum") == "iptal" ? "gri" : null);
        d.KaydetOnce("fatura", (f, eski, app, kalemler) => OrderHelpers.FaturaOnce(app, f, eski));
        // When an invoice moves to another order, both the new order and the old one get their
        // invoice status recomputed.
        d.KaydetSonra("fatura", (f, eski, app, kalemler) =>
        {
            OrderHelpers.SiparisFaturaDurumu(app, f.Tam("siparis_id"));
            if (eski != null && eski.Tam("siparis_id") != f.Tam("siparis_id")) // kayıt sipariş değiştirdiyse eski de güncellenir
                OrderHelpers.SiparisFaturaDurumu(app, eski.Tam("siparis_id"));
        });
        d.SilOnce("fatura", (f, app) =>
        {
            // Kesilmiş fatura belgesi silinmez; iptal edilir.
            if (f.Metin("durum") == "kesildi")
                throw new Hata("Kesilmiş fatura silinemez; durumunu \"İptal\" yapın (iptal entegratörde de yapılmalıdır).");
        });
        // Deleting a non-issued invoice also recomputes the linked order's invoice status.
        d.SilSonra("fatura", (f, app) => OrderHelpers.SiparisFaturaDurumu(app, f.Tam("siparis_id")));
        #endregion

        #region | Hakedişler
        d.SatirRengi("hakedis", (k, app) => k.Metin("durum") == "fark_var" ? "kirmizi" : null);
        // Each save, create or edit, recalculates the settlement by its id.
        d.KaydetSonra("hakedis", (h, eski, app, kalemler) => OrderHelpers.HakedisHesapla(app, h.Id));
        d.SilOnce("hakedis", (h, app) => OrderHelpers.HakedisSilOnce(app, h));
        d.SilSonra("hakedis", (h, app) => OrderHelpers.HakedisSilSonra(app, h));
        d.DetayEk("hakedis", (h, app) => PkDetay.Hakedis(h, app));
        #endregion

        #region | Reklam, sorular, kargo tarifesi
        // Ad spend is redistributed for the saved store and date. If an edit moves a record from
        // store 3 on one date to store 5, store 3's date is redistributed too, so the old day's
        // allocation is recomputed.
        d.KaydetSonra("reklam", (r, eski, app, kalemler) =>
        {
            OrderHelpers.ReklamDagit(app, r.Tam("magaza_id"), r.Metin("tarih"));
            if (eski != null && (eski.Tam("magaza_id") != r.Tam("magaza_id") || eski.Metin("tarih") != r.Metin("tarih")))
                OrderHelpers.ReklamDagit(app, eski.Tam("magaza_id"), eski.Metin("tarih"));
        });
        d.SilSonra("reklam", (r, app) => OrderHelpers.ReklamDagit(app, r.Tam("magaza_id"), r.Metin("tarih")));
        // The list view shows the question cut to 70 characters.
        d.Sanal("musteri_soru", "soru_ozet", (k, app) => Formatting.Kisalt(k.Metin("soru"), 70));
        // The row is red when the question is still unanswered ("yeni" or "taslak_hazir"), a reply
        // deadline is set, and that deadline sorts before now in an ordinal string comparison.
        // This relies on both values using the same sortable text format.
        d.SatirRengi("musteri_soru", (k, app) =>
            k.Metin("durum") is "yeni" or "taslak_hazir" && !k.Bos("yanit_son") && string.CompareOrdinal(k.Metin("yanit_son"), Formatting.Simdi()) < 0
                ? "kirmizi" : null);
        d.KaydetOnce("musteri_soru", (q, eski, app, kalemler) => OrderHelpers.SoruOnce(app, q, eski));
        d.KaydetOnce("kargo_tarife", (t, eski, app, kalemler) => OrderHelpers.KargoTarifeOnce(t));
        // Each save or delete of a shipping tariff runs IlanlariYenile over the listings.
        d.KaydetSonra("kargo_tarife", (t, eski, app, kalemler) => OrderHelpers.IlanlariYenile(app));
        d.SilSonra("kargo_tarife", (t, app) => OrderHelpers.IlanlariYenile(app));
        #endregion

        #region | Özel bloklar
        // The numbers are the dashboard positions of the custom blocks.
        d.PanoOzel(6, app => PkDetay.Yapilacaklar(app));
        d.PanoOzel(7, app => PkDetay.KarOzeti(app));
        d.PanoOzel(9, app => PkDetay.UrunSiralama(app));
        #endregion

        #region | Raporlar
        d.Rapor("magaza-karsilastirma", PkRaporlar1.MagazaKarsilastirma);
        d.Rapor("aylik-kar-zarar", PkRaporlar1.AylikKarZarar);
        d.Rapor("stopaj-kdv", PkRaporlar1.StopajKdv);
        d.Rapor("stok-degeri", PkRaporlar2.StokDegeri);
        d.Rapor("reklam-performansi", PkRaporlar2.ReklamPerformansi);
        d.Rapor("desi-denetimi", PkRaporlar2.DesiDenetimi);
        d.Rapor("beklenen-odemeler", PkRaporlar2.BeklenenOdemeler);
        #endregion

        #region | Belgeler
        d.BelgeKosulu("paketleme-fisi", (k, app) => k.Metin("durum") != "iptal");
        d.BelgeYaz("paketleme-fisi", (y, k, app) => PkBelgeler.PaketlemeFisi(y, k, app));
        d.BelgeYaz("fatura-onizleme", (y, k, app) => PkBelgeler.FaturaOnizleme(y, k, app));
        d.BelgeYaz("iade-tutanagi", (y, k, app) => PkBelgeler.IadeTutanagi(y, k, app));
        d.BelgeYaz("alis-formu", (y, k, app) => PkBelgeler.AlisFormu(y, k, app));
        #endregion

        #region | Özel sayfalar
        d.Sayfa("siparis-hazirlama", SiparisHazirlamaSayfasi.Ciz);
        d.Sayfa("fiyat-hesaplayici", FiyatHesaplayiciSayfasi.Ciz);
        d.Sayfa("kar-analizi", KarAnaliziSayfasi.Render);
        d.Sayfa("fatura-hazirlik", FaturaHazirlikSayfasi.Render);
        d.Sayfa("hakedis-mutabakat", HakedisMutabakatSayfasi.Ciz);
        d.Sayfa("veri-aktarim", VeriAktarimSayfasi.Ciz);
        #endregion

        // Registers the demo data loader and this sector's tests on the same Davranis.
        d.Demo(PkDemo.Yukle);
        PkTestler.Kaydet(d);
    }
    #endregion

    #region | Ekran senaryoları
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // The open order with the earliest shipping deadline supplies the order number to search
        // in the control tab.
        var siparis = app.Listele("siparis", new Kosul { ["durum"] = OrderHelpers.Acik }, "kargolama_son ASC", 1).FirstOrDefault();
        if (siparis is not null)
            yield return new EkranSenaryosu("sayfa-siparis-hazirlama-kontrol", "s:siparis-hazirlama", new { sekme = "kontrol", ara = siparis.Metin("siparis_no") });
        yield return new EkranSenaryosu("sayfa-siparis-hazirlama-toplama", "s:siparis-hazirlama", new { sekme = "toplama" });
        // Up to three open orders, earliest deadline first, go to the 10x10 label screen as
        // comma-joined ids such as "12,15,20". No ids means no scenario.
        var piki = app.Listele("siparis", new Kosul { ["durum"] = OrderHelpers.Acik }, "kargolama_son ASC", 3).Select(s => s.Id).ToList();
        if (piki.Count > 0)
            yield return new EkranSenaryosu("sayfa-siparis-hazirlama-etiket", "s:siparis-hazirlama", new { etiket = "10x10", ids = string.Join(',', piki) });
        // The first low-margin listing by id opens the price calculator. If there is none, the
        // scenario is skipped.
        var ilan = app.Listele("ilan", new Kosul { ["fiyat_durumu"] = "dusuk_marj" }, "id ASC", 1).FirstOrDefault();
        if (ilan is not null)
            yield return new EkranSenaryosu("sayfa-fiyat-hesaplayici-ilan", "s:fiyat-hesaplayici", new { v = "ilan", id = ilan.Id });
        // Picks the best-selling product by units over non-cancelled orders. A result of 0 skips
        // the scenario, and the analysis starts 60 days before today.
        var urunId = app.Db.DegerTam("SELECT k.`urun_id` FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` WHERE s.`durum` <> 'iptal' GROUP BY k.`urun_id` ORDER BY SUM(k.`adet`) DESC LIMIT 1");
        if (urunId != 0)
            yield return new EkranSenaryosu("sayfa-kar-analizi-urun", "s:kar-analizi", new { urun = urunId, bas = Formatting.TarihEkle(Formatting.Bugun(), -60, "day") });
        // Prefers the newest settlement with a difference and falls back to the newest of any
        // status.
        var hakedis = app.Listele("hakedis", new Kosul { ["durum"] = "fark_var" }, "id DESC", 1).FirstOrDefault()
            ?? app.Listele("hakedis", new Kosul(), "id DESC", 1).FirstOrDefault();
        if (hakedis is not null)
            yield return new EkranSenaryosu("sayfa-hakedis-mutabakat-fark", "s:hakedis-mutabakat", new { id = hakedis.Id });
        // These five data-transfer tabs are always yielded, whatever data exists.
        foreach (var sekme in new[] { "ekstre", "maliyet", "sayim", "disa", "kvkk" })
            yield return new EkranSenaryosu($"sayfa-veri-aktarim-{sekme}", "s:veri-aktarim", new { sekme });
    }
    #endregion
}
