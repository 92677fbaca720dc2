/*
 * Loads a demo dataset into the application: company settings, users, stores, shipping and
 * commission tariffs, suppliers, products, purchases, listings, price history, about 75 days of
 * random orders, active orders, returns, invoices, ads, expenses, settlements and customer
 * questions. Yukle writes everything in dependency order, and SeedState keeps the ids it has
 * stored in position-indexed lists. Every later reference such as "store 0" or "product 6" is a
 * position in the definition arrays, so reordering an array changes what every reference points
 * to. Dates are relative to Saat.Bugun and Saat.Simdi, and random values come from the Demo
 * helpers.
 */
using CY.Veri;
using CY.Arayuz;
using CY.Belge;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PazarKarPro;

/// <summary>Canlı demo verisini uygulamaya yükler.</summary>
public static class PkDemo
{
    /// <summary>
    /// Invariant culture keeps date and number strings in a fixed format, whatever the machine
    /// culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Date-only string n days from today; negative n gives a past date. For example, -3 gives the
    /// date three days ago as yyyy-MM-dd.
    /// </summary>
    private static string Tarih(int n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Date n days from today plus a time, 10:00:00 by default. An empty saat returns just the date
    /// with no trailing space.
    /// </summary>
    private static string Gun(int n, string saat = "10:00:00") => Tarih(n) + (saat.Length > 0 ? " " + saat : string.Empty);

    /// <summary>
    /// Second-precision timestamp string in the same shape that Gun produces.
    /// </summary>
    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Current time rebuilt from its fields, so milliseconds are dropped and every derived
    /// timestamp lands on a whole second.
    /// </summary>
    private static DateTime Simdi() { var n = Saat.Simdi; return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second); }

    /// <summary>
    /// Earlier of two instants. It caps generated dates at "now" so that no shipping, delivery or
    /// return date lands in the future.
    /// </summary>
    private static DateTime Min(DateTime a, DateTime b) => a <= b ? a : b;

    /// <summary>
    /// Positional product definition. Tedarikci is an index into the supplier list, Kdv is the VAT
    /// rate as a string, and Istisna is 1 when the product has the withdrawal-right exemption.
    /// </summary>
    private sealed record UrunTanimi(string Ad, string Kod, string Marka, string Kategori, string Kdv, decimal Paket,
        decimal En, decimal Boy, decimal Yuk, decimal Kg, string Raf, int Tedarikci, int Kritik, int Guvenlik, int Marj, int Istisna);

    // EAN-13 kontrol basamağı
    private static string Ean(string on12)
    {
        // Weighted digit sum: characters at even indexes count once, those at odd indexes three
        // times. The check digit is what brings the sum up to a multiple of 10.
        int s = 0;
        for (int i = 0; i < on12.Length; i++) s += (on12[i] - '0') * (i % 2 == 1 ? 3 : 1);
        // Worked example: for "000000000001" only index 11 (odd) is nonzero, so s = 3 and the
        // check digit is (10 - 3) % 10 = 7. A sum already divisible by 10 gives 0 because of the
        // outer % 10.
        return on12 + ((10 - s % 10) % 10).ToString(Inv);
    }

    /// <summary>
    /// Seeds the whole dataset in one pass. Each section reads ids collected by earlier sections,
    /// so the order of the sections must be kept.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Sums the "tutar" values of settlement lines and rounds to 2 places with OrderHelpers.Y.
        // The result is stored as the paid amount of a settlement.
        decimal Toplam(List<Kayit> satirlar) => OrderHelpers.Y(satirlar.Sum(a => OrderHelpers.F((object)a["tutar"])), 2);
        // The same save option is passed to almost every Kaydet call below and is stored in
        // SeedState for its helpers.
        var s = KaydetSecenek.SessizSecenek;
        var tohum = new SeedState { app = app, sessiz = s };
        // Company identity settings; the tax number is generated randomly rather than fixed.
        app.AyarYaz("firma_adi", "Defne Ev ve Mutfak Ltd. Şti.");
        app.AyarYaz("firma_adres", "Ertuğrul Mah. Dörtyol Cad. No:41 Nilüfer / Bursa");
        app.AyarYaz("firma_telefon", "02240000000");
        app.AyarYaz("firma_eposta", "siparis@magaza.example");
        app.AyarYaz("firma_vergi_dairesi", "Nilüfer");
        app.AyarYaz("firma_vergi_no", Demo.Vkn());

        // Three demo users, each with a different role.
        app.KullaniciOlustur("Selin Arslan", "operasyon@demo.local", "Demo1234", "operasyon");
        app.KullaniciOlustur("Burak Çetin", "destek@demo.local", "Demo1234", "musteri_hizmetleri");
        app.KullaniciOlustur("Hakan Öztürk (SMMM)", "muhasebe@demo.local", "Demo1234", "muhasebe");

        // Year used for tariff validity dates and invoice numbers.
        int yil = Saat.Bugun.Year;

        // --- Mağazalar (3 pazaryeri) ---
        var magazalar = tohum.magazalar = new List<long>();
        // Each tuple holds store name, marketplace, seller number, default carrier, shipping time
        // in hours, payment term in days and service fee. The position in this array becomes the
        // store index mi used below, and pazarKisa, the listing-code prefixes, the order-number
        // prefixes and the tracking prefixes must stay aligned with it.
        foreach (var (ad, pazar, sno, kargo, kulhazSaat, vade, hizmet) in new (string, string, string, string, int, int, decimal)[]
        {
            ("DefneHome", "trendyol", "284517", "trendyol_express", 24, 14, 8.90m),
            ("Defne Ev", "hepsiburada", "DFN-77421", "hepsijet", 48, 21, 6.50m),
            ("defneev", "n11", "1188420", "yurtici", 48, 15, 4.90m),
        })
            magazalar.Add(app.Kaydet("magaza", new Kayit
            {
                ["magaza_adi"] = ad, ["pazaryeri"] = pazar, ["satici_no"] = sno, ["varsayilan_kargo"] = kargo,
                ["kargolama_suresi_saat"] = kulhazSaat, ["odeme_vadesi_gun"] = vade, ["hizmet_bedeli"] = hizmet,
                ["stopaj_orani"] = 1, ["komisyon_kdv_orani"] = 20, ["kargo_kdv_orani"] = 20, ["aktif"] = 1
            }, null, null, s));

        // --- Kargo tarifeleri (desi aralığı + ücret) ---
        foreach (var (pazar, firma, ust) in new (string, string, (decimal, decimal, decimal)[])[]
        {
            ("trendyol", "trendyol_express", new[] { (0m, 1m, 58.90m), (1m, 2m, 64.90m), (2m, 3m, 71.50m), (3m, 5m, 84.90m), (5m, 10m, 118.00m), (10m, 15m, 152.00m), (15m, 20m, 189.00m), (20m, 30m, 249.00m) }),
            ("hepsiburada", "hepsijet", new[] { (0m, 1m, 55.50m), (1m, 2m, 61.90m), (2m, 3m, 69.90m), (3m, 5m, 82.50m), (5m, 10m, 114.00m), (10m, 20m, 172.00m) }),
            ("n11", "yurtici", new[] { (0m, 1m, 64.00m), (1m, 2m, 70.00m), (2m, 3m, 78.00m), (3m, 5m, 92.00m), (5m, 10m, 128.00m), (10m, 20m, 185.00m) })
        })
            foreach (var (min, max, ucret) in ust)
                app.Kaydet("kargo_tarife", new Kayit
                {
                    ["pazaryeri"] = pazar, ["kargo_firmasi"] = firma, ["desi_min"] = min, ["desi_max"] = max, ["ucret"] = ucret,
                    ["gecerlilik_bas"] = (yil - 1) + "-01-01", ["gecerlilik_bit"] = pazar == "trendyol" ? Tarih(5) : yil + "-12-31",
                    ["kaynak"] = pazar == "trendyol" ? "Satıcı paneli kargo duyurusu (Ocak)" : "Anlaşmalı kargo sözleşmesi", ["aktif"] = 1
                }, null, null, s);

        // --- Kategori komisyon tarifeleri (pazaryeri bazlı) ---
        foreach (var (pazar, kat) in new (string, (string, decimal)[])[]
        {
            ("trendyol", new[] { ("mutfak", 19.5m), ("ev_tekstili", 21m), ("elektronik", 11m), ("kisisel_bakim", 17.5m), ((string?)null, 20m) }),
            ("hepsiburada", new[] { ("mutfak", 17m), ("ev_tekstili", 19m), ("elektronik", 10m), ("kisisel_bakim", 16m), ((string?)null, 18m) }),
            ("n11", new[] { ("mutfak", 15.5m), ("ev_tekstili", 17m), ("elektronik", 9.5m), ("kisisel_bakim", 14m), ((string?)null, 16m) })
        })
            foreach (var (kat2, oran) in kat)
                app.Kaydet("komisyon_tarife", new Kayit
                {
                    ["pazaryeri"] = pazar, ["kategori"] = kat2, ["komisyon_orani"] = oran, ["gecerlilik_bas"] = yil + "-01-01",
                    ["gecerlilik_bit"] = pazar == "n11" && kat2 == "mutfak" ? Tarih(6) : null, ["kaynak"] = "Kategori komisyon tablosu", ["aktif"] = 1
                }, null, null, s);

        // --- Tedarikçiler ---
        var tedarikciler = tohum.tedarikciler = new List<long>();
        // Supplier tuples: company name, contact, payment term, lead time and city. The city also
        // picks the tax office, with any city other than the two named ones falling to the last
        // branch. Products refer to these suppliers by position through UrunTanimi.Tedarikci
        // (0–3).
        foreach (var (unv, yetkili, vade, tedSuresi, sehir) in new (string, string, int, int, string)[]
        {
            ("Marmara Ev Gereçleri Toptan Tic. Ltd. Şti.", "Osman Kılınç", 5, 30, "Bursa"),
            ("Uludağ Ev Tekstili San. ve Tic. A.Ş.", "Gülay Aksoy", 10, 45, "Bursa"),
            ("Anadolu Cam ve Seramik San. Ltd. Şti.", "Murat Erdem", 7, 30, "Kütahya"),
            ("Kuzey Elektronik İthalat Ltd. Şti.", "Deniz Yalçın", 21, 15, "İstanbul")
        })
            tedarikciler.Add(app.Kaydet("tedarikci", new Kayit
            {
                ["unvan"] = unv, ["vkn"] = Demo.Vkn(), ["vergi_dairesi"] = sehir is "Bursa" ? "Osmangazi" : sehir is "Kütahya" ? "Kütahya" : "Kozyatağı",
                ["yetkili"] = yetkili, ["telefon"] = Demo.Telefon(), ["eposta"] = Demo.Eposta(yetkili), ["iban"] = Demo.Iban(),
                ["tedarik_suresi_gun"] = tedSuresi, ["odeme_vadesi_gun"] = vade, ["adres"] = Demo.Adres(sehir)
            }, null, null, s));

        // --- Ürünler (paket, EAN barkod, boyut, ağırlık, hedef marj) ---
        var urunTanimlari = new UrunTanimi[]
        {
            new("Pamuk Mutfak Önlüğü", "DH-MO-001", "Uludağ Home", "ev_tekstili", "10", 2.00m, 30, 20, 3, 0.25m, "B-03", 1, 10, 2, 25, 0),
            new("Bambu Kesme Tahtası 3'lü Set", "DH-KT-003", "Defne Home", "mutfak", "20", 6.50m, 40, 30, 4, 1.9m, "A-01", 0, 10, 3, 22, 0),
            new("Borosilikat Cam Saklama Kabı 5'li", "DH-SK-005", "Defne Home", "mutfak", "20", 8.00m, 36, 26, 18, 3.1m, "A-02", 2, 8, 2, 20, 0),
            new("Pamuk Banyo Havlusu 70×140", "DH-HV-140", "Uludağ Home", "ev_tekstili", "10", 3.50m, 30, 22, 8, 0.65m, "B-01", 1, 15, 5, 25, 0),
            new("Ranforce Nevresim Takımı Çift Kişilik", "DH-NV-200", "Uludağ Home", "ev_tekstili", "10", 9.00m, 40, 32, 10, 2.0m, "B-02", 1, 6, 2, 25, 0),
            new("Seramik Kupa 4'lü Set 350 ml", "DH-KP-004", "Anadolu Seramik", "mutfak", "20", 12.00m, 32, 32, 14, 2.3m, "A-03", 2, 8, 2, 22, 0),
            new("Paslanmaz Çelik Termos 750 ml", "DH-TR-750", "Defne Home", "mutfak", "20", 5.00m, 30, 10, 10, 0.55m, "A-04", 0, 10, 3, 20, 0),
            new("Dijital Mutfak Tartısı 5 kg", "DH-MT-005", "Kuzey", "elektronik", "20", 4.50m, 24, 19, 5, 0.6m, "C-01", 3, 6, 2, 18, 0),
            new("Akıllı Saat Spor Model", "DH-AS-001", "Kuzey", "elektronik", "20", 6.00m, 15, 10, 8, 0.3m, "C-02", 3, 4, 1, 15, 1),
            new("Bambu Diş Fırçası 4'lü", "DH-DF-004", "Defne Natural", "kisisel_bakim", "20", 2.00m, 21, 9, 3, 0.12m, "D-01", 0, 20, 5, 30, 0),
            new("Döküm Tava 28 cm", "DH-DT-028", "Defne Home", "mutfak", "20", 9.50m, 50, 31, 9, 3.8m, "A-05", 0, 5, 1, 20, 0),
            new("Manuel Kahve Değirmeni", "DH-KD-001", "Defne Home", "mutfak", "20", 5.50m, 22, 12, 12, 0.7m, "A-06", 0, 5, 1, 22, 0),
            new("Silikon Spatula Seti 3'lü", "DH-SP-003", "Defne Home", "mutfak", "20", 2.50m, 32, 10, 4, 0.3m, "A-07", 0, 10, 2, 25, 0)
        };

        // Product ids in definition order. Index i here equals the ui index used by purchases,
        // listings, orders, returns, ads and questions.
        var urunler = tohum.urunler = new List<long>();
        // The barcode is a 7-digit prefix plus the 1-based product number padded to 5 digits.
        // Those 12 digits go to Ean for the check digit, so the 13th product gets "...00013" plus
        // its check digit.
        for (int i = 0; i < urunTanimlari.Length; i++)
        {
            // Positional deconstruction; field order must match the UrunTanimi declaration.
            var (ad, kod, marka, kategori, kdv, paket, en, boy, yuk, kg, raf, ted, kritik, guvenlik, marj, istisna) = urunTanimlari[i];
            urunler.Add(app.Kaydet("urun", new Kayit
            {
                ["ad"] = ad, ["stok_kodu"] = kod, ["barkod"] = Ean("8682145" + (i + 1).ToString("00000", Inv)), ["marka"] = marka,
                ["kategori"] = kategori, ["kdv_orani"] = kdv, ["paketleme_maliyeti"] = paket, ["en_cm"] = en, ["boy_cm"] = boy, ["yukseklik_cm"] = yuk,
                ["agirlik_kg"] = kg, ["raf"] = raf, ["tedarikci_id"] = tedarikciler[ted], ["kritik_stok"] = kritik, ["guvenlik_stoku"] = guvenlik,
                ["hedef_marj"] = marj, ["cayma_istisnasi"] = istisna, ["aktif"] = 1,
                ["aciklama"] = istisna == 1 ? "Akıllı saatlerde Mesafeli Sözleşmeler Yönetmeliği gereği cayma hakkı yoktur." : null
            }, null, null, s));
        }

        // --- Alışlar ---
        tohum.CreatePurchaseOrder(0, 92, 88, "teslim_alindi", new[] { (1, 120, 138.00m), (6, 90, 229.00m), (9, 320, 34.50m), (10, 40, 405.00m), (11, 45, 248.00m) }, 850m, "odendi", "MRM-2026-0412");
        // Arguments are supplier index, days since ordering, days since delivery, status, (product
        // index, quantity, unit price) items, extra cost, payment status and document number.
        // These purchases come before listings, so they exist when IlanHesap runs.
        tohum.CreatePurchaseOrder(1, 90, 85, "teslim_alindi", new[] { (0, 80, 46.00m), (3, 150, 114.00m), (4, 50, 382.00m) }, 600m, "odendi", "ULD-008815");
        tohum.CreatePurchaseOrder(2, 89, 86, "teslim_alindi", new[] { (2, 70, 199.00m), (5, 80, 162.00m) }, 700m, "odendi", "ACS-26-1187");
        tohum.CreatePurchaseOrder(3, 88, 80, "teslim_alindi", new[] { (7, 55, 170.00m), (8, 22, 618.00m) }, 1450m, "odendi", "KZE-GUM-3341");

        // Devir: Silikon Spatula Seti — alış kaydı olmadan açılış stoku
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-70, "09:00:00"), ["urun_id"] = urunler[12],
            ["tur"] = "acilis", ["miktar"] = 35, ["aciklama"] = "Eski depodan devir (maliyeti belirsiz)" }, null, null, s);

        // --- İlanlar (mağaza başına, her ürün en fazla bir kez) ---
        string[] pazarKisa = ["trendyol", "hepsiburada", "n11"];
        // Store index → (product index → listing id). Ordered dictionaries keep insertion order,
        // which PickListingIndex relies on for its fallback.
        var ilanlar = tohum.ilanlar = new Dictionary<int, OrderedDictionary<int, long>>();
        // Per-store plan of (product index, price rule). The rule is "normal", "dusuk" (just above
        // break-even), "zarar" (below break-even) or a fixed decimal price. Each product appears
        // at most once per store.
        foreach (var (mi, plan) in new (int, (int ui, object fiyat)[])[]
        {
            (0, new (int, object)[] { (1, "normal"), (2, "dusuk"), (3, "zarar"), (4, "normal"), (5, "normal"), (6, "normal"), (7, "normal"), (8, "normal"), (9, 99.90m), (10, "normal"), (11, "dusuk"), (12, "normal") }),
            (1, new (int, object)[] { (0, "normal"), (1, "normal"), (2, "normal"), (3, "normal"), (4, "dusuk"), (5, "normal"), (6, "normal"), (10, "normal") }),
            (2, new (int, object)[] { (0, "normal"), (1, "normal"), (3, "normal"), (6, "dusuk"), (7, "normal"), (11, "normal") })
        })
        {
            // Products missing from a store's plan get no listing there, and orders for that store
            // can never pick them.
            ilanlar[mi] = new OrderedDictionary<int, long>();
            foreach (var (ui, plan2) in plan)
            {
                // A probe listing with price and ad cost set to 0 and the tariff commission for
                // the store's marketplace and product category. IlanHesap on it yields the
                // break-even and target prices.
                var h = new Kayit { ["urun_id"] = urunler[ui], ["magaza_id"] = magazalar[mi],
                    ["komisyon_orani"] = OrderHelpers.KomisyonTarifesi(app, pazarKisa[mi], urunTanimlari[ui].Kategori), ["satis_fiyati"] = 0, ["reklam_birim"] = 0 };
                // Prices are derived from what IlanHesap returns for the probe, not from
                // constants.
                var x = OrderHelpers.IlanHesap(app, h);
                // Missing values fall back to a break-even of 100 and a target of 1.3 ×
                // break-even, so a null never stops the seeding.
                decimal bb = x["basabas_fiyat"] is null ? 100m : Cevir.Ondalik(x["basabas_fiyat"]);
                decimal onerilen = x["hedef_fiyat"] is null ? bb * 1.3m : Cevir.Ondalik(x["hedef_fiyat"]);

                // Pattern order matters: the boxed decimal arm must come first so fixed prices
                // such as 99.90 pass through unchanged. Example with bb = 200: dusuk →
                // Doksan9(max(210, 205)); zarar → Doksan9(180); normal → Doksan9(target × a random
                // factor of 1.02–1.12).
                decimal fiyat = plan2 switch
                {
                    decimal sabit => sabit,
                    "dusuk" => OrderHelpers.Doksan9(Math.Max(bb * 1.05m, bb + 5m)),
                    "zarar" => OrderHelpers.Doksan9(bb * 0.9m),
                    _ => OrderHelpers.Doksan9(onerilen * Demo.Ondalik(1.02m, 1.12m, 2))
                };
                // Example: bb = 100 and target 104. Doksan9(105) is 104 or more, so the price
                // becomes (100 + 104) / 2 = 102, rounded to 2 places without Doksan9. This keeps a
                // "dusuk" price below the target.
                if (plan2 is "dusuk" && fiyat >= onerilen) fiyat = OrderHelpers.Y((bb + onerilen) / 2, 2); // normal bantla çarpışmaz
                // The list price is always Doksan9 of 1.25 × the sale price, so every listing
                // shows a strike-through price above its sale price.
                var il = new Kayit
                {
                    ["satis_fiyati"] = fiyat, ["liste_fiyati"] = OrderHelpers.Doksan9(fiyat * 1.25m), ["ilan_durumu"] = "aktif",
                    ["pazaryeri_kodu"] = (new[] { "TY", "HB", "N1" })[mi] + Demo.Sayi(1000000L, 9999999L).ToString("0000000", Inv),
                    ["ilan_basligi"] = urunTanimlari[ui].Marka + " " + urunTanimlari[ui].Ad
                };
                // Fills in only the probe fields that il lacks: product, store, commission and ad
                // cost. The probe's 0 sale price never overwrites the computed price.
                foreach (var kv in h) if (!il.ContainsKey(kv.Key)) il[kv.Key] = kv.Value;
                // The stored listing id is recorded under the product index, which lets orders and
                // price edits find it later.
                ilanlar[mi][ui] = app.Kaydet("ilan", il, null, null, s);
            }
        }
        var denetimsiz = KaydetSecenek.DenetimsizSecenek;
        // Store 0's listing of product 6 receives a campaign history. The ! assumes the listing
        // exists, which holds because product 6 is in store 0's plan.
        var joker0 = app.Bul("ilan", ilanlar[0][6])!;
        decimal anlik = OrderHelpers.F(joker0["satis_fiyati"]);
        // The campaign price is Doksan9 of 85% of the current price. For a current price of 200
        // this is Doksan9(170).
        decimal kampanyaIndirimli = OrderHelpers.Doksan9(anlik * 0.85m);
        // The two history rows tell a story: 40 days ago a cost change raised the price from about
        // 95% to the current price; 12 days ago a campaign cut it to kampanyaIndirimli, ending in
        // 2 days.
        app.Kaydet("fiyat_gecmisi", new Kayit { ["ilan_id"] = joker0.Id, ["tarih"] = Gun(-40, "11:20:00"), ["eski_fiyat"] = OrderHelpers.Doksan9(anlik * 0.95m), ["yeni_fiyat"] = joker0["satis_fiyati"], ["basabas_anlik"] = joker0["basabas_fiyat"], ["neden"] = "maliyet_degisimi" }, null, null, denetimsiz);
        app.Kaydet("fiyat_gecmisi", new Kayit { ["ilan_id"] = joker0.Id, ["tarih"] = Gun(-12, "09:05:00"), ["eski_fiyat"] = joker0["satis_fiyati"], ["yeni_fiyat"] = kampanyaIndirimli, ["basabas_anlik"] = joker0["basabas_fiyat"], ["neden"] = "kampanya", ["kampanya_bitis"] = Tarih(2) }, null, null, denetimsiz);
        // Writes the campaign price straight to the listing row, keeping the earlier price in
        // kampanya_oncesi_fiyat.
        app.Db.Guncelle("ilan", new Kayit { ["satis_fiyati"] = kampanyaIndirimli, ["kampanya_oncesi_fiyat"] = anlik, ["kampanya_bitis"] = Tarih(2) }, joker0.Id);
        // Reloads the updated row and recomputes its derived fields. It must follow the previous
        // update so the calculation sees the campaign price.
        app.Db.Guncelle("ilan", OrderHelpers.IlanHesap(app, app.Bul("ilan", joker0.Id)!), joker0.Id);
        // Each tuple holds store index, product index, days ago, ratio and reason. The old price
        // is Doksan9(current × ratio), so a ratio above 1 records a price cut and one below 1 a
        // raise. For example, a current price of 100 with 1.06 gives an old price of about 106.
        foreach (var (mi, ui, gunOnce, oran, neden) in new (int, int, int, decimal, string)[] { (0, 1, -25, 1.06m, "manuel"), (1, 3, -18, 0.92m, "toplu_guncelleme"), (0, 10, -8, 1.04m, "toplu_guncelleme") })
        {
            var ilm = app.Bul("ilan", ilanlar[mi][ui])!;
            app.Kaydet("fiyat_gecmisi", new Kayit { ["ilan_id"] = ilm.Id, ["tarih"] = Gun(gunOnce, "14:30:00"), ["eski_fiyat"] = OrderHelpers.Doksan9(OrderHelpers.F(ilm["satis_fiyati"]) * oran), ["yeni_fiyat"] = ilm["satis_fiyati"], ["basabas_anlik"] = ilm["basabas_fiyat"], ["neden"] = neden }, null, null, denetimsiz);
        }
        // Called once after all price-history rows exist.
        OrderHelpers.FiyatGecmisiHaritasi(app, true);

        // --- Siparişler ---
        tohum.ilceler = new OrderedDictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["İstanbul"] = new[] { "Kadıköy", "Üsküdar", "Beşiktaş", "Ataşehir", "Başakşehir" },
            ["Ankara"] = new[] { "Çankaya", "Keçiören", "Yenimahalle" },
            ["İzmir"] = new[] { "Karşıyaka", "Bornova", "Buca" },
            ["Bursa"] = new[] { "Nilüfer", "Osmangazi" },
            ["Antalya"] = new[] { "Muratpaşa", "Konyaaltı" },
            ["Kocaeli"] = new[] { "İzmit", "Gebze" },
            ["Konya"] = new[] { "Selçuklu" },
            ["Eskişehir"] = new[] { "Tepebaşı" }
        };
        // Province list taken from the district map's keys, in insertion order, for random picks.
        tohum.illerListesi = tohum.ilceler.Keys.ToList();
        // Order-number prefixes by store index, aligned with the store array.
        tohum.siparisNo = ["10", "4", "2"];

        // One fixed delivered order for store 1, created before the random orders.
        tohum.CreateCustomerOrder(1, Gun(-5, "13:40:00"), [(0, 3, 0m)], "teslim_edildi");
        // The tuple's first field is a product index, despite its name mi. Counts set how often
        // each product is drawn: 45 slots in total, so product 1 gets 7 of 45.
        var ksAgir = new (int mi, int adet)[] { (1, 7), (2, 3), (3, 6), (4, 2), (5, 3), (6, 6), (7, 2), (8, 1), (9, 5), (10, 2), (11, 2), (12, 3), (0, 3) };
        tohum.agirlikli = [];
        // Expands the weights into a flat list, so a uniform pick from it gives a weighted product
        // choice.
        foreach (var (mi, adet) in ksAgir) for (int k = 0; k < adet; k++) tohum.agirlikli.Add(mi);
        // Store weights: store 0 in 6 of 11 slots, store 1 in 3 and store 2 in 2.
        var yogun = new[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 2, 2 };
        // Fixed discount amounts for discounted order lines.
        var adetler = new[] { 10, 15, 25 };
        // Walks from 75 days ago to yesterday, so orders are created in date order.
        for (int gun = 75; gun >= 1; gun--)
        {
            // The two mid-period purchases are created here, between the orders of day 30 and day
            // 29 in creation order. Their own dates come from their arguments, not from the loop
            // day.
            if (gun == 29)
            {
                tohum.CreatePurchaseOrder(0, 32, 29, "teslim_alindi", [(1, 100, 146.00m), (6, 70, 241.00m), (9, 220, 36.00m)], 620m, "odenmedi", "MRM-2026-0571");
                tohum.CreatePurchaseOrder(1, 31, 27, "teslim_alindi", [(3, 90, 119.00m), (4, 30, 395.00m)], 420m, "odendi", "ULD-009102");
            }
            // Orders per day: a random base from Demo.Sayi(0, 2), plus one on days divisible by 6,
            // plus one in the last 10 days.
            long adet = Demo.Sayi(0, 2) + (gun % 6 == 0 ? 1 : 0) + (gun <= 10 ? 1 : 0); // son 10 günde yoğun
            for (int k = 0; k < adet; k++)
            {
                // Store first, then a product that store actually lists.
                int mi = Demo.Sec(yogun);
                int ui = tohum.PickListingIndex(mi);
                // Random quantity (1 or 2) and an optional discount of 10, 15 or 25.
                int qty = Demo.Olasilik(15) ? 2 : 1;
                decimal ind = Demo.Olasilik(12) ? Demo.Sec(adetler) : 0m;
                var kalemler = new List<(int, int, decimal)> { (ui, qty, ind) };
                // Optional second line. If the second pick repeats the first product it is
                // dropped, not redrawn, so an order never has two lines for the same product.
                if (Demo.Olasilik(25))
                {
                    int ui2 = tohum.PickListingIndex(mi);
                    if (ui2 != ui) kalemler.Add((ui2, 1, 0m));
                }
                // Random time of day between 08 and 23 hours, always at :00 seconds.
                string saat = $"{Demo.Sayi(8, 23):00}:{Demo.Sayi(0, 59):00}:00";
                // son günlerde kargoda ağırlıklı; eski günlerde çoğunluk teslim
                string durum = gun >= 5 ? (Demo.Olasilik(5) ? "iptal" : "teslim_edildi")
                    : gun >= 2 ? Demo.Sec(new[] { "teslim_edildi", "kargoya_verildi" }) : "kargoya_verildi";
                // The unit price comes from the listing's current price, so even old orders use
                // today's listing prices.
                tohum.CreateCustomerOrder(mi, Gun(-gun, saat), kalemler.ToArray(), durum);
            }
        }

        // --- Aktif siparişler ---
        var simdi = Simdi();
        // Active orders timed relative to now. Against store 0's 24-hour shipping time, the
        // 26-hour order is past it and the 21-hour and roughly 22.3-hour ones are just inside it.
        tohum.CreateCustomerOrder(0, Ts(simdi.AddHours(-26)), [(6, 1, 0m)], "hazirlaniyor");
        tohum.CreateCustomerOrder(0, Ts(simdi.AddHours(-21)), [(1, 1, 0m), (12, 1, 0m)], "yeni");
        tohum.CreateCustomerOrder(0, Ts(simdi.AddSeconds(-80400)), [(3, 2, 0m)], "yeni");
        tohum.CreateCustomerOrder(0, Ts(simdi.AddHours(-3)), [(9, 2, 0m)], "yeni");
        tohum.CreateCustomerOrder(1, Ts(simdi.AddHours(-5)), [(4, 1, 0m)], "yeni");
        tohum.CreateCustomerOrder(2, Ts(simdi.AddHours(-2)), [(7, 1, 0m)], "yeni");
        tohum.CreateCustomerOrder(0, Ts(simdi.AddHours(-9)), [(5, 1, 0m), (2, 1, 0m)], "hazirlaniyor");
        // Bazı teslim edilmiş siparişlerde faturalanan desi beklenenden 2 fazla
        var dcKarti = app.Db.KolonTam(
            "SELECT `id` FROM `siparis` WHERE `magaza_id` = ? AND `durum` = 'teslim_edildi' ORDER BY `id` LIMIT 40", magazalar[0]);
        // Orders at positions 3, 11, 19 and 27 among store 0's first 40 delivered orders (by id)
        // get billed desi = expected desi + 2. The bounds check skips positions that do not exist.
        foreach (int k in new[] { 3, 11, 19, 27 })
            if (k < dcKarti.Count)
            {
                var kk = app.Bul("siparis", dcKarti[k])!;
                // Kaydet with an existing id updates only the given field of that order.
                app.Kaydet("siparis", new Kayit { ["faturalanan_desi"] = OrderHelpers.F(kk["beklenen_desi"]) + 2 }, kk.Id, null, s);
            }
        // A stock-count difference for product 1 and a breakage entry for product 5, both as stock
        // movements.
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-15, "18:00:00"), ["urun_id"] = urunler[1],
            ["tur"] = "sayim_farki", ["miktar"] = -2, ["aciklama"] = "Aylık sayım: raf A-01'de 2 eksik" }, null, null, s);
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Gun(-8, "16:30:00"), ["urun_id"] = urunler[5],
            ["tur"] = "fire", ["miktar"] = 1, ["aciklama"] = "Depoda kırıldı" }, null, null, s);
        // Open purchases have no delivery date because teslimOnce is null.
        tohum.CreatePurchaseOrder(2, 10, null, "yolda", new[] { (2, 60, 208.00m), (5, 50, 171.00m) }, 520m, "odenmedi", "ACS-26-1402");
        tohum.CreatePurchaseOrder(3, 3, null, "siparis_verildi", new[] { (8, 20, 655.00m), (7, 30, 176.00m) }, 1200m, "odenmedi", "KZE-26-0091");

        // --- İadeler: yalnız teslim edilmiş siparişlerden ---
        foreach (var (ui, gunOnce, belGunOnce, neden, durum, urunDurumu, donusKargo, aciklama) in new (int, int, int, string, string, string, decimal, string)[]
        {
            (3, 20, 45, "vazgecti", "onaylandi", "saglam", 45.0m, "Renk beklediğimden koyu çıktı."),
            (5, 15, 40, "hasarli_geldi", "onaylandi", "hasarli", 52.0m, "Kupalardan ikisi kırık geldi, fotoğraf gönderildi."),
            (8, 4, 12, "vazgecti", "teslim_alindi", "saglam", 48.0m, "Müşteri saati beğenmedi; kutusu açılmış."),
            (4, 3, 10, "kusurlu", "yolda", "saglam", 0.0m, "Dikiş hatası bildirildi."),
            (7, 1, 6, "yanlis_urun", "talep", "saglam", 0.0m, "Müşteri 3 kg modelin geldiğini söylüyor."),
            (1, 25, 60, "vazgecti", "reddedildi", "kullanilmis", 0.0m, "Ürün kullanılmış gönderildi, iade reddedildi.")
        })
        {
            // Most recent delivered order containing the product and delivered between belGunOnce
            // and gunOnce days ago. If none exists the return is skipped, so fewer than six
            // returns can be created.
            var sip = tohum.FindDeliveredOrder(ui, gunOnce, belGunOnce);
            if (sip is null) continue;
            // A missing or unparsable delivery date falls back to today.
            DateTime gonder = Cevir.Tarih(sip["teslim_tarihi"]) ?? Saat.Bugun;
            var nowMusteri = Simdi();
            var gonderD = gonder.Date;
            // The request date is 1–5 days after the delivery date, capped at now. Example:
            // delivered 20 days ago plus 3 days gives a request date 17 days ago.
            DateTime depo = Min(nowMusteri, gonderD.AddDays(Demo.Sayi(1, 5)));
            string depoStr = depo.ToString("yyyy-MM-dd", Inv);
            // Warehouse arrival is set only for statuses where the item is back: 3 days after the
            // request, capped at now. Example: request 17 days ago → arrival 14 days ago. For
            // "talep" and "yolda" it stays null.
            app.Kaydet("iade", new Kayit { ["siparis_id"] = sip.Id, ["urun_id"] = urunler[ui], ["adet"] = 1, ["neden"] = neden, ["talep_tarihi"] = depoStr, ["durum"] = durum,
                ["depoya_ulasma"] = durum is "teslim_alindi" or "onaylandi" or "reddedildi" ? Min(Simdi(), depo.Date.AddDays(3)).ToString("yyyy-MM-dd", Inv) : null,
                ["urun_durumu"] = urunDurumu, ["stoga_al"] = 1, ["donus_kargo"] = donusKargo, ["aciklama"] = aciklama }, null, null, s);
        }

        // --- Faturalar: kargoya verilişten 2,5 gün sonra taslak, 4,5 gün sonra kesilmiş ---
        int yayil = 1000;
        // Shipped, delivered and returned orders with a shipping time, oldest first. id > 1 leaves
        // out the row with id 1.
        var yay = app.Db.Satirlar("SELECT `id`, `kargoya_verilis` FROM `siparis` WHERE `id` > 1 AND `durum` IN ('kargoya_verildi', 'teslim_edildi', 'iade') AND `kargoya_verilis` IS NOT NULL ORDER BY `kargoya_verilis`");
        for (int k = 0; k < yay.Count; k++)
        {
            var yv = yay[k];
            // An unparsable shipping time falls back to now, which gives 0 elapsed days and skips
            // the order.
            DateTime anKv = Cevir.Tarih(yv["kargoya_verilis"]) ?? Simdi();
            // Fractional days since shipping. Under 2.5 days no invoice is made; 2.5 or more
            // creates a draft; 4.5 or more also marks it issued.
            double kacGun = (Simdi() - anKv).TotalSeconds / 86400.0;
            if (kacGun < 2.5) continue;
            // Creates a draft invoice for the order and returns its id, which the updates below
            // target.
            long fatura = OrderHelpers.FaturaTaslakOlustur(app, yv.Id);
            if (kacGun >= 4.5)
            {
                // Four random 32-bit values as 8 hex digits each give 32 hex characters.
                string ettn = string.Concat(Enumerable.Range(0, 4).Select(_ => ((uint)Demo.MtRand()).ToString("x8", Inv)));
                // The invoice date is shipping plus one day. The official number is "DEF", the
                // year and a 9-digit counter starting at 1001. The ETTN is laid out 8-4-4-4-12
                // with characters 12 and 16 replaced by "4" and "a", as in a version-4 UUID.
                app.Kaydet("fatura", new Kayit { ["fatura_tarihi"] = anKv.AddDays(1).ToString("yyyy-MM-dd", Inv), ["durum"] = "kesildi",
                    ["resmi_no"] = "DEF" + yil.ToString(Inv) + (++yayil).ToString("000000000", Inv), ["ettn"] = ettn.Substring(0, 8) + "-" + ettn.Substring(8, 4) + "-4" + ettn.Substring(13, 3) + "-a" + ettn.Substring(17, 3) + "-" + ettn.Substring(20, 12) }, fatura, null, s);
            }
            else if (k % 2 == 0) app.Kaydet("fatura", new Kayit { ["durum"] = "aktarildi" }, fatura, null, s);
        }

        // --- Reklam ---
        for (int k = 28; k >= 1; k -= 3)
        {
            // Product-6 ad every 3 days, from 28 days ago down to 1 day ago (10 entries). Ad
            // revenue is spend × a random 2.4–6.5, rounded to 2 places.
            decimal h = Demo.Sayi(140, 320);
            app.Kaydet("reklam", new Kayit { ["tarih"] = Tarih(-k), ["magaza_id"] = magazalar[0], ["kampanya_adi"] = "Termos ürün reklamı", ["urun_id"] = urunler[6],
                ["harcama"] = h, ["reklam_cirosu"] = OrderHelpers.Y(h * Demo.Ondalik(2.4m, 6.5m, 2), 2), ["gosterim"] = Demo.Sayi(6000, 18000), ["tiklama"] = Demo.Sayi(90, 420), ["satis_adedi"] = Demo.Sayi(1, 5) }, null, null, s);
        }
        // Store-level ad on days 27, 20, 13 and 6 ago, with a lower revenue multiple of 1.8–4.0.
        for (int k = 27; k >= 1; k -= 7)
        {
            decimal h = Demo.Sayi(350, 600);
            app.Kaydet("reklam", new Kayit { ["tarih"] = Tarih(-k), ["magaza_id"] = magazalar[0], ["kampanya_adi"] = "Mağaza reklamı", ["harcama"] = h,
                ["reklam_cirosu"] = OrderHelpers.Y(h * Demo.Ondalik(1.8m, 4.0m, 2), 2), ["gosterim"] = Demo.Sayi(15000, 40000), ["tiklama"] = Demo.Sayi(200, 700), ["satis_adedi"] = Demo.Sayi(2, 8) }, null, null, s);
        }
        // Two fixed ad entries for store 1's product 4, with identical figures.
        foreach (int k in new[] { 20, 6 })
            app.Kaydet("reklam", new Kayit { ["tarih"] = Tarih(-k), ["magaza_id"] = magazalar[1], ["kampanya_adi"] = "Nevresim kampanyası", ["urun_id"] = urunler[4],
                ["harcama"] = 380.00m, ["reklam_cirosu"] = 1240.00m, ["gosterim"] = 11000, ["tiklama"] = 260, ["satis_adedi"] = 1 }, null, null, s);

        // --- Genel giderler: son üç ay, bugünden sonraki tarihler yazılmaz ---
        int yil2 = Saat.Bugun.Year;
        // First day of the current month; subtracting 0–2 months from it covers this month and the
        // two before.
        var ay1 = new DateTime(yil2, Saat.Bugun.Month, 1);
        for (int gerideAy = 2; gerideAy >= 0; gerideAy--)
        {
            string ay = ay1.AddMonths(-gerideAy).ToString("yyyy-MM-", Inv);
            // Each tuple holds category, description, amount, VAT rate and day of month. Packaging
            // and energy amounts are random each month.
            foreach (var (kat, acik, nominal, kdv, gun) in new (string, string, decimal, int, string)[]
            {
                ("depo_kira", "Depo kirası", 12000m, 20, "05"), ("personel", "Depo personeli maaş ve SGK", 31500m, 0, "01"),
                ("ambalaj", "Koli, balonlu naylon, bant", Demo.Sayi(2600, 4200), 20, "10"), ("yazilim", "E-fatura entegratör ve yazılım abonelikleri", 1490m, 20, "03"),
                ("muhasebe", "Mali müşavirlik ücreti", 4500m, 20, "15"), ("enerji", "Elektrik ve internet", Demo.Sayi(1800, 2600), 20, "20")
            })
            {
                string t = ay + gun;
                // An ordinal string compare orders dates correctly only while both sides are
                // zero-padded yyyy-MM-dd. Example: on the 12th, the current month gets days 01,
                // 03, 05 and 10, but not 15 or 20.
                if (String.CompareOrdinal(t, Formatting.Bugun()) > 0) continue;
                // Rent, payroll, software and accounting are flagged as recurring; packaging and
                // energy are not.
                app.Kaydet("gider", new Kayit { ["tarih"] = t, ["kategori"] = kat, ["aciklama"] = acik, ["tutar"] = nominal, ["kdv_orani"] = kdv, ["tekrarli"] = kat is "depo_kira" or "personel" or "yazilim" or "muhasebe" ? 1 : 0 }, null, null, s);
            }
        }
        app.Kaydet("gider", new Kayit { ["tarih"] = Tarih(-40), ["kategori"] = "fotograf", ["aciklama"] = "Yeni ürün fotoğraf çekimi (12 ürün)", ["tutar"] = 6500, ["kdv_orani"] = 20 }, null, null, s);

        // --- Hakedişler ---
        // #1: ödenen tutar satırların toplamı; gerçekleşen uygulanır
        var donem1 = tohum.FindSettlementOrders(magazalar[0], 40, 17);
        // A settlement is written only if orders are due in that window, so an empty period
        // produces no record.
        if (donem1.Count > 0)
        {
            var satirlar = tohum.BuildSettlementLines(donem1, false);
            // The paid amount equals the sum of the lines; the lines are passed as child rows of
            // the settlement.
            var hakedis = app.Kaydet("hakedis", new Kayit { ["magaza_id"] = magazalar[0], ["donem_bas"] = Tarih(-40), ["donem_bit"] = Tarih(-17), ["odeme_tarihi"] = Tarih(-16), ["odenen_tutar"] = Toplam(satirlar), ["durum"] = "bekliyor", ["notlar"] = "Haftalık hakediş ödemeleri (birleştirilmiş)." }, null, satirlar, s);
            // Runs after saving because it needs the new settlement id.
            OrderHelpers.HakedisGerceklesenUygula(app, hakedis);
        }
        // #2: kargo kesintisinde sapma ve geç kargolama cezası
        var donem2 = tohum.FindSettlementOrders(magazalar[0], 16, 2);
        if (donem2.Count > 0)
        {
            // With sapma on, some cargo lines get an extra 15.60. The added -45 penalty line is
            // part of the paid total.
            var satirlar = tohum.BuildSettlementLines(donem2, true);
            satirlar.Add(new Kayit { ["islem_tarihi"] = Tarih(-3), ["siparis_no"] = null, ["islem_tur"] = "ceza", ["tutar"] = -45.0m, ["aciklama"] = "Geç kargolama bedeli" });
            app.Kaydet("hakedis", new Kayit { ["magaza_id"] = magazalar[0], ["donem_bas"] = Tarih(-16), ["donem_bit"] = Tarih(-2), ["odeme_tarihi"] = Tarih(-1), ["odenen_tutar"] = Toplam(satirlar), ["durum"] = "bekliyor", ["notlar"] = "Kargo kesintisinde fark var; desi itirazı yapılacak." }, null, satirlar, s);
        }
        // #3: ödeme bekleniyor
        var donem3 = tohum.FindSettlementOrders(magazalar[1], 30, 1);
        // Store 1's settlement has no paid amount and a payment date 4 days ahead.
        if (donem3.Count > 0)
            app.Kaydet("hakedis", new Kayit { ["magaza_id"] = magazalar[1], ["donem_bas"] = Tarih(-30), ["donem_bit"] = Tarih(-1), ["odeme_tarihi"] = Tarih(4), ["durum"] = "bekliyor", ["notlar"] = "Ödeme bekleniyor." }, null, tohum.BuildSettlementLines(donem3, false), s);

        // --- Müşteri soruları: (magaza, urun, göreli saat, soru, yanıt?, yanıt gecikmesi saat) ---
        foreach (var (mi, ui, gore, soru, yanit, yanitSaat) in new (int, int, int, string, string?, int)[]
        {
            (0, 1, -76, "Setteki en büyük tahta kaç cm? Fırın tepsisinin üstüne sığar mı?",                                                                              "Merhaba, setteki en büyük tahta 38 × 28 cm'dir; standart fırın tepsilerinin üzerine rahatça sığar. İyi alışverişler dileriz.", 3),
            (0, 2, -6,  "Cam saklama kapları mikrodalgaya ve fırına girer mi? Kapakları da?",                                                                             null, 0),
            (1, 3, -50, "Havlunun gramajı nedir, ilk yıkamada tüy bırakır mı?",                                                                                           "Merhaba, havlumuz 500 gr/m² penye pamuktur; ilk iki yıkamada çok az tüy bırakabilir, sonrasında bırakmaz. İyi alışverişler dileriz.", 5),
            (0, 4, -18, "Nevresim takımında kaç yastık kılıfı var, ölçüleri nedir? Kargo ne zaman çıkar?",                                                                null, 0),
            (0, 6, -30, "Termos sıcak tutma süresi kaç saat? Kapağı sızdırır mı?",                                                                                        null, 0),
            (2, 7, -40, "Tartı pil ile mi çalışıyor, pil kutudan çıkıyor mu?",                                                                                            "Merhaba, tartımız 2 adet AAA pil ile çalışır ve piller kutudan çıkar. İyi alışverişler dileriz.", 2),
            (0, 8, -3,  "Akıllı saat iPhone ile uyumlu mu? Beğenmezsem iade edebilir miyim?",                                                                             null, 0),
            (0, 10, -100, "Döküm tava indüksiyon ocakta kullanılır mı? Orijinal mi?",                                                                                    "Merhaba, tavamız indüksiyon dahil tüm ocaklarla uyumludur; ürünlerimiz orijinal ve faturalıdır. İyi alışverişler dileriz.", 4)
        })
        {
            // Question time is now plus a negative number of hours. An answer is stamped yanitSaat
            // hours after the question. Example: -76 with 3 gives an answer 73 hours ago.
            var soruAni = Simdi().AddHours(gore);
            // The customer name is a first name, a surname shortened with AltMetin, and a period.
            var soruKaydi = new Kayit
            {
                ["magaza_id"] = magazalar[mi], ["urun_id"] = urunler[ui],
                ["soru_tarihi"] = Ts(soruAni),
                ["musteri"] = Demo.Ad() + " " + Formatting.AltMetin(Demo.Soyad(), 0, 1) + ".", ["soru"] = soru,
                ["durum"] = "yeni"
            };
            // Unanswered questions get no answer fields. Every question is saved with status
            // "yeni", answered or not.
            if (yanit is not null)
            {
                soruKaydi["yanit"] = yanit;
                soruKaydi["yanit_tarihi"] = Ts(soruAni.AddHours(yanitSaat));
            }
            app.Kaydet("musteri_soru", soruKaydi, null, null, s);
        }
    }

    /// <summary>
    /// State shared by the seeding helpers. Yukle fills the lists before each helper that reads
    /// them: suppliers and products before purchases; listings, provinces and prefixes before
    /// orders; weights before product picks.
    /// </summary>
    private sealed class SeedState
    {
        /// <summary>
        /// Product ids indexed by product position.
        /// </summary>
        public List<long> urunler;
        /// <summary>
        /// Target application for every save and query.
        /// </summary>
        public Uygulama app;
        /// <summary>
        /// Supplier ids indexed by supplier position.
        /// </summary>
        public List<long> tedarikciler;
        /// <summary>
        /// Save option passed to every save these helpers make.
        /// </summary>
        public KaydetSecenek sessiz;
        /// <summary>
        /// Provinces to pick an order address from.
        /// </summary>
        public List<string> illerListesi;
        /// <summary>
        /// Store index → product index → listing id.
        /// </summary>
        public Dictionary<int, OrderedDictionary<int, long>> ilanlar;
        /// <summary>
        /// Order-number prefix by store index.
        /// </summary>
        public string[] siparisNo;
        /// <summary>
        /// Store ids indexed by store position.
        /// </summary>
        public List<long> magazalar;
        /// <summary>
        /// Districts per province.
        /// </summary>
        public OrderedDictionary<string, string[]> ilceler;
        /// <summary>
        /// Product indexes repeated by weight.
        /// </summary>
        public List<int> agirlikli;

        // Alış belgesi ve kalemleri
        internal long CreatePurchaseOrder(int ted, int gunOnce, int? teslimOnce, string durum, (int ui, int q, decimal f)[] kalemler, decimal ek, string odeme, string belge)
        {
            // VAT is 10 for products 0, 3 and 4 and 20 for all others. This hard-coded set must
            // match the Kdv field in the product table.
            var rows = kalemler.Select(k => new Kayit { ["urun_id"] = urunler[k.ui], ["miktar"] = k.q, ["birim_fiyat"] = k.f, ["kdv_orani"] = k.ui is 0 or 3 or 4 ? 10m : 20m }).ToList();
            // Dates are given as days ago. A null teslimOnce leaves the delivery date empty, as
            // for open purchases. Items are saved as child rows.
            return app.Kaydet("alis", new Kayit { ["tedarikci_id"] = tedarikciler[ted], ["tarih"] = Tarih(-gunOnce), ["teslim_tarihi"] = teslimOnce is { } to ? Tarih(-to) : null,
                ["belge_no"] = belge, ["durum"] = durum, ["ek_maliyet"] = ek, ["odeme_durumu"] = odeme }, null, rows, sessiz);
        }

        // Sipariş ve kalemleri; birim fiyat ilanın satış fiyatından
        internal long CreateCustomerOrder(int mi, string siparisTarihi, (int ui, int adet, decimal indirim)[] kalemler, string durum)
        {
            // Province is picked first so the district and address match it.
            string il = Demo.Sec(illerListesi);
            var rows = new List<Kayit>();
            foreach (var (ui, adet, ind) in kalemler)
            {
                // Assumes the store lists the product; PickListingIndex and the fixed calls keep
                // to that. An unlisted pair would throw on the dictionary lookup.
                var ilan = app.Bul("ilan", ilanlar[mi][ui])!;
                var urun = app.Bul("urun", urunler[ui])!;
                // Price and commission are copied from the listing, VAT from the product.
                rows.Add(new Kayit { ["urun_id"] = urunler[ui], ["adet"] = adet, ["birim_fiyat"] = ilan["satis_fiyati"], ["indirim"] = ind,
                    ["kdv_orani"] = OrderHelpers.F(urun["kdv_orani"]), ["komisyon_orani"] = ilan["komisyon_orani"] });
            }
            // Corporate buyers get a tax number, company name and tax office. Individual buyers
            // get an identity number only when Olasilik(30) allows, otherwise null.
            bool kurumsal = Demo.Olasilik(8);
            // An unparsable order date falls back to now.
            DateTime t0 = Cevir.Tarih(siparisTarihi) ?? Simdi();
            var siparis = new Kayit
            {
                ["siparis_no"] = siparisNo[mi] + Demo.Sayi(100000000, 999999999).ToString(Inv), ["paket_no"] = Demo.Sayi(1000000000, 2099999999).ToString(Inv),
                ["magaza_id"] = magazalar[mi], ["siparis_tarihi"] = siparisTarihi, ["durum"] = durum, ["musteri_adi"] = Demo.AdSoyad(), ["telefon"] = Demo.Telefon(),
                ["il"] = il, ["ilce"] = Demo.Sec(ilceler[il]), ["adres"] = Demo.Adres(il),
                ["fatura_tipi"] = kurumsal ? "kurumsal" : "bireysel",
                ["tckn_vkn"] = kurumsal ? Demo.Vkn() : Demo.Olasilik(30) ? Demo.Tckn() : null,
                ["sirket_unvani"] = kurumsal ? Demo.Firma() : null,
                ["vergi_dairesi"] = kurumsal ? Demo.Sec(new[] { "Kadıköy", "Çankaya", "Nilüfer", "Karşıyaka" }) : null,
                ["kargo_barkod"] = "73" + Demo.Sayi(0, 99999999).ToString("00000000", Inv) + Demo.Sayi(0, 999999).ToString("000000", Inv)
            };
            // Sevk edilmiş siparişlerde kargo bilgisi, teslim edilmişlerde teslim tarihi
            if (OrderHelpers.Sevk.Contains(durum))
            {
                // Shipping is 3–20 hours after ordering but at least 30 minutes before now.
                // Example: an order 2 hours ago plus 5 hours would land in the future, so it is
                // capped at now minus 30 minutes.
                DateTime verilis = Min(Simdi().AddSeconds(-1800), t0.AddHours(Demo.Sayi(3, 20)));
                // Set only for statuses in OrderHelpers.Sevk. The settlement and invoice queries
                // above read this field.
                siparis["kargoya_verilis"] = Ts(verilis);
                siparis["kargo_takip_no"] = (new[] { "TEX", "HJ", "YK" })[mi] + Demo.Sayi(100000000, 999999999).ToString(Inv);
                // Any shipped status except "kargoya_verildi" also gets a delivery date 1–3 days
                // after shipping, capped at today.
                if (durum != "kargoya_verildi")
                    siparis["teslim_tarihi"] = Min(Simdi(), verilis.AddDays(Demo.Sayi(1, 3))).ToString("yyyy-MM-dd", Inv);
            }
            // Lines are saved as child rows of the order, and the new order id is returned.
            return app.Kaydet("siparis", siparis, null, rows, sessiz);
        }

        // Ağırlıklı listeden ürün seçer; mağazada ilanı bulunmazsa ilk ilanlı ürün
        internal int PickListingIndex(int mi)
        {
            // Up to 30 weighted draws, keeping the first product the store lists. Example: store 2
            // has no listing for product 2, so drawing 2 makes it draw again.
            for (int i = 0; i < 30; i++)
            {
                int ui = Demo.Sec(agirlikli);
                if (ilanlar[mi].ContainsKey(ui)) return ui;
            }
            // After 30 misses, falls back to the store's first listed product in insertion order.
            return ilanlar[mi].Keys.First();
        }

        // Belirli ürünü içeren, verilen gün aralığında teslim edilmiş en yakın sipariş
        internal Kayit? FindDeliveredOrder(int ui, int enAzGun, int enCokGun)
        {
            // enAzGun is the newest and enCokGun the oldest allowed delivery age. Most recent
            // delivery first; the result is null when nothing matches.
            return app.Db.Satir("SELECT s.* FROM `siparis` s JOIN `siparis_kalem` k ON k.`siparis_id` = s.`id` WHERE k.`urun_id` = ? AND s.`durum` = 'teslim_edildi' AND s.`id` > 1 AND s.`teslim_tarihi` <= ? AND s.`teslim_tarihi` >= ? ORDER BY s.`teslim_tarihi` DESC LIMIT 1",
                urunler[ui], Tarih(-enAzGun), Tarih(-enCokGun));
        }

        // Hakediş satırları: satış, komisyon, kargo, hizmet bedeli, stopaj ve iade kargosu
        internal List<Kayit> BuildSettlementLines(List<Kayit> siparisler, bool sapma)
        {
            // For each order: a positive sale line, then negative commission, cargo, service-fee
            // and withholding lines, plus a return-cargo line when there is a return cost.
            var satirlar = new List<Kayit>();
            for (int k = 0; k < siparisler.Count; k++)
            {
                var sip = siparisler[k];
                var m = OrderHelpers.Satir(app, "magaza", sip.Tam("magaza_id"))!;
                // The first 10 characters of the expected payment date become the transaction date
                // of every line for that order.
                string tarih = OrderHelpers.Ilk10(sip["beklenen_odeme"])!;
                object no = sip["siparis_no"]!;
                // Gross sale net of refunds, rounded to 2 places.
                decimal brut = OrderHelpers.Y(OrderHelpers.F(sip["toplam_brut"]) - OrderHelpers.F(sip["iade_tutari"]), 2);
                // Cargo plus the store's cargo VAT. Example: 70 at 20% gives 84.00.
                decimal kargo = OrderHelpers.Y(OrderHelpers.F(sip["toplam_kargo"]) * (1 + OrderHelpers.F(m["kargo_kdv_orani"]) / 100), 2);
                // Deviation only on orders without a billed desi whose index gives k % 4 == 1 (the
                // 2nd, 6th, ...). The 15.60 is added to the deducted cargo amount.
                if (sapma && sip["faturalanan_desi"] is null && k % 4 == 1) kargo = OrderHelpers.Y(kargo + 15.60m, 2);
                satirlar.Add(new Kayit { ["islem_tarihi"] = tarih, ["siparis_no"] = no, ["islem_tur"] = "satis", ["tutar"] = brut, ["aciklama"] = "Satış" });
                // Commission grossed up by the store's commission VAT rate, then negated.
                satirlar.Add(new Kayit { ["islem_tarihi"] = tarih, ["siparis_no"] = no, ["islem_tur"] = "komisyon", ["tutar"] = -OrderHelpers.Y(OrderHelpers.F(sip["toplam_komisyon"]) * (1 + OrderHelpers.F(m["komisyon_kdv_orani"]) / 100), 2), ["aciklama"] = "Komisyon faturası" });
                satirlar.Add(new Kayit { ["islem_tarihi"] = tarih, ["siparis_no"] = no, ["islem_tur"] = "kargo", ["tutar"] = -kargo, ["aciklama"] = "Kargo faturası" });
                // Service fee and return cargo use a fixed factor of 1.20 rather than a store
                // rate.
                satirlar.Add(new Kayit { ["islem_tarihi"] = tarih, ["siparis_no"] = no, ["islem_tur"] = "hizmet_bedeli", ["tutar"] = -OrderHelpers.Y(OrderHelpers.F(sip["toplam_hizmet"]) * 1.20m, 2), ["aciklama"] = "Platform hizmet bedeli" });
                // Withholding is deducted as stored, with no VAT added.
                satirlar.Add(new Kayit { ["islem_tarihi"] = tarih, ["siparis_no"] = no, ["islem_tur"] = "stopaj", ["tutar"] = -OrderHelpers.Y(OrderHelpers.F(sip["toplam_stopaj"]), 2), ["aciklama"] = "E-ticaret stopajı %1" });
                if (OrderHelpers.F(sip["iade_gideri"]) > 0) satirlar.Add(new Kayit { ["islem_tarihi"] = tarih, ["siparis_no"] = no, ["islem_tur"] = "kargo", ["tutar"] = -OrderHelpers.Y(OrderHelpers.F(sip["iade_gideri"]) * 1.20m, 2), ["aciklama"] = "İade kargo bedeli" });
            }
            return satirlar;
        }

        // Beklenen ödemesi verilen aralıkta olan teslim edilmiş ve iade siparişler
        internal List<Kayit> FindSettlementOrders(long mid, int bas, int bit) => app.Listele("siparis",
            new Kosul { ["magaza_id"] = mid, ["durum"] = new[] { "teslim_edildi", "iade" }, ["beklenen_odeme >="] = Tarih(-bas), ["beklenen_odeme <="] = Tarih(-bit), ["id >"] = 1 },
            "beklenen_odeme ASC", 200);
    }
}
