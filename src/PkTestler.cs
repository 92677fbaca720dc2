/*
 * Registers seven end-to-end checks with the Davranis runner, each given an Uygulama instance and
 * walking one area: listing pricing, order profit, stock reservation, purchase costing, returns,
 * settlement reconciliation with invoices, and ad spreading with barcodes. Hazirla builds a fresh
 * store, product and listing, and Siparis adds a one-line order on top of them. Every save goes
 * through app.Kaydet with the silent option, and the computed fields are then read back with Bul,
 * Listele or Say. Two static counters plus a timestamp fragment keep generated names and codes
 * distinct between calls. The pttavm/ptt cargo tariff is seeded only when missing, so later tests
 * reuse it.
 */
using CY.Veri;

namespace PazarKarPro;

// Muhasebe ve stok çekirdeğinin sayılarını elle hesapladığımız örneklerle
// karşılaştıran testler. Hazırlanan veri Kaydet kabugu üzerinden girilir;
// böylece hesap ve stok denetimleri de her testte çalışır.
public static class PkTestler
{
    /// <summary>
    /// Invariant culture keeps the zero-padded timestamp digits independent of the machine's
    /// locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv
        = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Ids of the store, product and listing created by one Hazirla call, so tests can deconstruct
    /// them as (m, u, n).
    /// </summary>
    private sealed record Hazirlik(long Magaza, long Urun, long Ilan);

    /// <summary>
    /// Incremented atomically on each Hazirla call; the value goes into the store name, product
    /// name, stock code and barcode.
    /// </summary>
    private static int _hazirlaSayac;
    /// <summary>
    /// Separate counter for Siparis, prefixed into each order number.
    /// </summary>
    private static int _siparisSayac;

    /// <summary>
    /// Takes the raw Stopwatch tick count modulo 1,000,000 and pads it to exactly six digits, e.g.
    /// 42 becomes "000042". It adds variation on top of the counters, which restart when the
    /// process restarts.
    /// </summary>
    private static string Zaman6()
        => (System.Diagnostics.Stopwatch.GetTimestamp() % 1_000_000L).ToString("000000", Inv);

    /// <summary>
    /// Formats a value for failure messages: null prints as "boş", anything else goes through
    /// Cevir.Ondalik and is shown with two decimals.
    /// </summary>
    private static string Metin(object? d)
        => d == null ? "boş" : Formatting.SayiKisa(Cevir.Ondalik(d), 2);

    // Test toleransı 1 kuruş
    private static bool Yakin(object? a, decimal b, decimal tolerans = 0.011m)
        => Math.Abs(Cevir.Ondalik(a) - b) < tolerans;

    /// <summary>
    /// Creates a pttavm store (10 service fee, 1% withholding, 20% VAT on commission and cargo,
    /// 24-hour shipping window), a 30×20×10 cm product costing 100 plus 5 packaging with a 25%
    /// target margin, and a listing at 300 with 20% commission. The test numbers further down all
    /// derive from these defaults.
    /// </summary>
    private static Hazirlik Hazirla(Uygulama app, Kayit? urunEk = null)
    {
        // Interlocked keeps the suffix distinct even if the runner executes tests in parallel.
        var s = Interlocked.Increment(ref _hazirlaSayac);
        // The same silent save option is reused for every record this method writes.
        var sec = KaydetSecenek.SessizSecenek;

        // The tariff is written only when no pttavm/ptt row exists, so repeated calls do not stack
        // duplicate price bands.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `kargo_tarife` WHERE `pazaryeri` = 'pttavm' "
            + "AND `kargo_firmasi` = 'ptt'") == 0L)
        {
            (int min, int mak, int tl)[] tarife = [(0, 1, 50), (1, 2, 60), (2, 5, 80), (5, 10, 110)];
            // Each band is (minimum desi, maximum desi, price). The tests expect 2 desi to price
            // at 60 and 4 desi at 80.
            foreach (var (min, mak, tl) in tarife)
                app.Kaydet("kargo_tarife", new Kayit
                {
                    ["pazaryeri"] = "pttavm",
                    ["kargo_firmasi"] = "ptt",
                    ["desi_min"] = min,
                    ["desi_max"] = mak,
                    ["ucret"] = tl,
                    ["aktif"] = 1,
                }, secenekler: sec);
        }

        // The store is saved first because the listing further down needs its id.
        var magaza = app.Kaydet("magaza", new Kayit
        {
            ["magaza_adi"] = "Test mağaza " + s,
            ["pazaryeri"] = "pttavm",
            ["varsayilan_kargo"] = "ptt",
            ["hizmet_bedeli"] = 10,
            ["stopaj_orani"] = 1,
            ["komisyon_kdv_orani"] = 20,
            ["kargo_kdv_orani"] = 20,
            ["kargolama_suresi_saat"] = 24,
            ["odeme_vadesi_gun"] = 10,
            ["aktif"] = 1,
        }, secenekler: sec);

        // Caller overrides start the product record; the loop below only fills in keys the caller
        // did not set, so the caller's values always win.
        var urunVerisi = urunEk?.Kopya() ?? new Kayit();
        // Default product fields. The stock code ends in six random hex characters so it does not
        // clash with earlier runs against the same database.
        foreach (var kv in new Kayit
        {
            ["ad"] = "Test ürünü " + s,
            ["stok_kodu"] = "TST-" + s + "-" + Guid.NewGuid().ToString("N")[..6],
            ["barkod"] = "9990" + s + Zaman6(),
            ["kategori"] = "mutfak",
            ["kdv_orani"] = "20",
            ["alis_maliyeti"] = 100,
            ["paketleme_maliyeti"] = 5,
            ["hedef_marj"] = 25,
            ["en_cm"] = 30,
            ["boy_cm"] = 20,
            ["yukseklik_cm"] = 10,
            ["agirlik_kg"] = 1.2m,
            ["kritik_stok"] = 2,
            ["aktif"] = 1,
        })
        {
            // ContainsKey rather than an overwrite is what lets urunEk replace any default, such
            // as cayma_istisnasi in the return test.
            if (!urunVerisi.ContainsKey(kv.Key)) urunVerisi[kv.Key] = kv.Value;
        }
        // Saving the product is what produces the desi fields checked in the first test.
        var urun = app.Kaydet("urun", urunVerisi, secenekler: sec);

        // Links the new product to the new store at price 300; saving computes the estimated
        // cargo, break-even and target prices.
        var ilan = app.Kaydet("ilan", new Kayit
        {
            ["urun_id"] = urun,
            ["magaza_id"] = magaza,
            ["komisyon_orani"] = 20,
            ["satis_fiyati"] = 300,
            ["ilan_durumu"] = "aktif",
        }, secenekler: sec);

        // Only ids are returned, so tests must re-read records with Bul to see computed fields.
        return new Hazirlik(magaza, urun, ilan);
    }

    // Sipariş kalemleriyle birlikte tek çağrıda kaydedilir.
    private static long Siparis(Uygulama app, long m, long u, int adet, string durum,
        Kayit? ek = null)
    {
        // The order counter is independent of the fixture counter, so one fixture can hold several
        // orders.
        var s = Interlocked.Increment(ref _siparisSayac);
        // As in Hazirla, the caller's fields come first and the defaults only fill the gaps. This
        // lets tests pass a custom siparis_tarihi.
        var kayit = ek?.Kopya() ?? new Kayit();
        // The default order date is three days back, so it sits outside the 24-hour shipping
        // window unless overridden.
        var ent = new Kayit
        {
            ["siparis_no"] = "TEST-" + s + "-" + Zaman6(),
            ["magaza_id"] = m,
            ["siparis_tarihi"] = OrderHelpers.TarihSaat(Saat.Simdi.AddDays(-3)),
            ["durum"] = durum,
            ["musteri_adi"] = "Test Alıcı",
        };
        // Defaults are merged only for keys the caller left unset.
        foreach (var kv in ent) { if (!kayit.ContainsKey(kv.Key)) kayit[kv.Key] = kv.Value; }

        // The order header and its single line are saved in one Kaydet call, so totals are
        // computed with the line present.
        return app.Kaydet("siparis", kayit, kalemler:
        [
            new Kayit
            {
                // Every line sells at 300 per unit with no discount and 20% VAT. For example, adet
                // 2 gives a gross of 600 and a net of 500.
                ["urun_id"] = u,
                ["adet"] = adet,
                ["birim_fiyat"] = 300,
                ["indirim"] = 0,
                ["kdv_orani"] = 20,
            },
        ], secenekler: KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Returns true only when the action throws Hata, which is how the core signals a rejected
    /// save. It returns false when the action succeeds, and any other exception type propagates and
    /// fails the test.
    /// </summary>
    private static bool Engellendi(Action fn)
    {
        try { fn(); }
        catch (Hata) { return true; }
        return false;
    }

    /// <summary>
    /// Registers all test cases on the runner; each lambda receives its own app and builds its own
    /// fixture through Hazirla.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // ---- Maliyet, başabaş fiyat ve hedef fiyat --------------------------

        d.Test("Desi, başabaş ve hedef fiyat; fiyat değişikliği geçmişe yazılır", app =>
        {
            // The listing id n is needed both for re-reading computed prices and for the price
            // history query.
            var (m, u, n) = Hazirla(app);

            // 30 × 20 × 10 / 3000 = 2 desi
            var urn = app.Bul("urun", u)!;
            // Both the raw and the billable desi are expected at 2, since 2 desi sits on the
            // tariff band boundary.
            app.Dogrula(Yakin(urn["desi"], 2.0m) && Yakin(urn["ucretli_desi"], 2.0m),
                "Desi 30×20×10/3000 = 2, ücretli desi 2 olmalı; bulunan " + Metin(urn["desi"])
                + " / " + Metin(urn["ucretli_desi"]));

            // Re-read because the computed listing fields exist only in the stored record.
            var ilan = app.Bul("ilan", n)!;
            // At 2 desi the expected tariff price is 60.
            app.Dogrula(Yakin(ilan["tahmini_kargo"], 60m), "Tahmini kargo tarifeden 60 olmalı: "
                + Metin(ilan["tahmini_kargo"]));

            // Break-even P satisfies P/1.2 − 0.2·P − (100 + 5 + 60 + 10) = 0, so 0.6333·P = 175
            // gives 276.32. Net sales exclude 20% VAT and commission is taken on the gross price.
            app.Dogrula(Yakin(ilan["basabas_fiyat"], 276.32m), "Başabaş 276,32 olmalı, bulunan: "
                + Metin(ilan["basabas_fiyat"]));

            // Requiring a profit of 25% of net sales gives P/1.2 − 0.2·P − 175 = 0.25·P/1.2, so P
            // = 175 / 0.425 = 411.76, which the ,99 rounding lifts to 411.99.
            app.Dogrula(Yakin(ilan["hedef_fiyat"], 411.99m), "Hedef fiyat ,99 yuvarlamayla "
                + "411,99 olmalı, bulunan: " + Metin(ilan["hedef_fiyat"]));

            // At 300: 250 net − 105 cost − 60 commission − 60 cargo − 10 fee = 15. That is above
            // zero but under target, so the status is dusuk_marj.
            app.Dogrula(Yakin(ilan["tahmini_net_kar"], 15.0m) && ilan.Metin("fiyat_durumu") == "dusuk_marj",
                "300 ₺ fiyatta kâr 15 ₺ ve durum \"düşük marj\" olmalı: "
                + Metin(ilan["tahmini_net_kar"]) + " / " + ilan.Metin("fiyat_durumu"));

            // Doksan9 raises a value to its own whole part plus .99, leaves an existing .99
            // unchanged, and 274.00 goes to 274.99 rather than 273.99.
            app.Dogrula(OrderHelpers.Doksan9(273.16m) == 273.99m && OrderHelpers.Doksan9(273.99m) == 273.99m
                && OrderHelpers.Doksan9(274.0m) == 274.99m, "0,99 yuvarlama hatalı.");

            // Başabaşın altına düşülünce fiyat durumu “zarar” olur
            app.Kaydet("ilan", new Kayit { ["satis_fiyati"] = 250 }, n, secenekler: KaydetSecenek.SessizSecenek);
            // Reload after the price update so the recomputed status is seen.
            ilan = app.Bul("ilan", n)!;
            // 250 is below the 276.32 break-even.
            app.Dogrula(ilan.Metin("fiyat_durumu") == "zarar",
                "Başabaşın altındaki fiyat \"zarar\" olarak işaretlenmeli.");

            // Exactly one history row is expected, so the initial creation must not itself log a
            // price change.
            var gecmis = app.Listele("fiyat_gecmisi", new Kosul { ["ilan_id"] = n });
            // The single row must record the old and new prices, 300 → 250.
            app.Dogrula(gecmis.Count == 1
                && Yakin(gecmis[0]["eski_fiyat"], 300m) && Yakin(gecmis[0]["yeni_fiyat"], 250m),
                "Fiyat değişikliği geçmişe 300 → 250 olarak yazılmalı.");

            // son30 must reflect the new lowest price of 250, not the previous 300.
            app.Dogrula(Yakin(ilan["son30"], 250m),
                "Son 30 günün en düşük fiyatı 250 olmalı: " + Metin(ilan["son30"]));

            // A product cost change must cascade to listings that point at this product.
            app.Kaydet("urun", new Kayit { ["alis_maliyeti"] = 150 }, u, secenekler: KaydetSecenek.SessizSecenek);
            // With cost 150: (150 + 5 + 60 + 10) / 0.6333 ≈ 355.26, so anything above 350 proves
            // the recalculation happened.
            app.Dogrula(Cevir.Ondalik(app.Bul("ilan", n)!["basabas_fiyat"]) > 350m,
                "Ürün maliyeti değişince ilanın başabaş fiyatı yeniden hesaplanmalı.");

            // Reuses the same store and product ids, so the save must be rejected with Hata even
            // though the commission and price differ.
            app.Dogrula(Engellendi(() => app.Kaydet("ilan", new Kayit
            {
                ["urun_id"] = u,
                ["magaza_id"] = m,
                ["komisyon_orani"] = 15,
                ["satis_fiyati"] = 320,
            }, secenekler: KaydetSecenek.SessizSecenek)), "Aynı mağazada aynı ürüne ikinci ilan açılamamalı.");
        });

        // ---- Sipariş kârı ve maliyetin dondurulması -------------------------

        d.Test("Sipariş kârı: komisyon, kargo, hizmet payı ve stopaj; maliyet dondurulur", app =>
        {
            // Only the store and product ids are needed; the listing supplies the 20% commission
            // rate.
            var (m, u, _) = Hazirla(app);
            // Two units: the 4-desi shipment prices at 80 in the tariff.
            var id = Siparis(app, m, u, 2, "yeni");

            // The totals are computed on save and read back here.
            var siparis = app.Bul("siparis", id)!;
            // Gross is 2 × 300; net removes 20% VAT, 600 / 1.2 = 500.
            app.Dogrula(Yakin(siparis["toplam_brut"], 600.00m) && Yakin(siparis["toplam_net_satis"], 500.00m),
                "Brüt 600, net satış 500 olmalı.");
            // Commission is 20% of the 600 gross; the fee of 10 is charged once per order, not per
            // unit.
            app.Dogrula(Yakin(siparis["toplam_komisyon"], 120.00m) && Yakin(siparis["toplam_kargo"], 80.00m)
                && Yakin(siparis["toplam_hizmet"], 10.00m),
                "Komisyon 120, kargo 80, hizmet 10 olmalı: " + Metin(siparis["toplam_komisyon"])
                + " / " + Metin(siparis["toplam_kargo"]) + " / " + Metin(siparis["toplam_hizmet"]));
            // 1% of the 500 net sales.
            app.Dogrula(Yakin(siparis["toplam_stopaj"], 5.00m), "%1 stopaj net satış üzerinden 5 olmalı.");
            // 500 − 2 × (100 + 5) − 120 − 80 − 10 = 80. The 5 withholding is left out of the
            // profit.
            app.Dogrula(Yakin(siparis["net_kar"], 80.00m),
                "Net kâr 80 olmalı (stopaj gider sayılmaz), bulunan: " + Metin(siparis["net_kar"]));
            // The payout deducts costs with their 20% VAT: 600 − 144 − 96 − 12 − 5 = 343.
            app.Dogrula(Yakin(siparis["beklenen_hakedis"], 343.00m),
                "Beklenen hakediş 343 olmalı, bulunan: " + Metin(siparis["beklenen_hakedis"]));

            // Only one line was written, so index 0 is that line.
            var kalem = app.Kalemler("siparis", id)[0];
            // The line stores the unit cost and the commission rate as they were at save time.
            app.Dogrula(Yakin(kalem["birim_maliyet"], 100.00m) && Yakin(kalem["komisyon_orani"], 20m),
                "Kalemde maliyet (100) ve komisyon oranı (%20) dondurulmalı.");

            // Raising the product cost and re-saving the order must not rewrite the frozen line
            // cost.
            app.Kaydet("urun", new Kayit { ["alis_maliyeti"] = 160 }, u, secenekler: KaydetSecenek.SessizSecenek);
            // A harmless field change triggers recalculation on the existing order.
            app.Kaydet("siparis", new Kayit { ["notlar"] = "yeniden kaydedildi" }, id,
                secenekler: KaydetSecenek.SessizSecenek);
            // Still 80, because the line keeps cost 100.
            app.Dogrula(Yakin(app.Bul("siparis", id)!["net_kar"], 80.00m),
                "Ürün maliyeti değişse de eski siparişin kârı değişmemeli.");

            // A new order picks up the current cost of 160.
            var yeni = app.Bul("siparis", Siparis(app, m, u, 2, "yeni"))!;
            // 500 − 2 × (160 + 5) − 120 − 80 − 10 = −40.
            app.Dogrula(Yakin(yeni["net_kar"], -40.00m),
                "Yeni siparişte güncel maliyet (160) kullanılmalı: " + Metin(yeni["net_kar"]));
        });

        // ---- Stok akışı ve rezervasyon --------------------------------------

        d.Test("Stok: açık sipariş rezerve eder, kargoya verince düşer, iptal rezervi bırakır", app =>
        {
            // The listing id is not needed for the stock checks.
            var (m, u, _) = Hazirla(app);

            // An opening movement gives 10 units of physical stock at cost 100.
            app.Kaydet("stok_hareket", new Kayit
            {
                ["urun_id"] = u,
                ["tur"] = "acilis",
                ["miktar"] = 10,
                ["birim_maliyet"] = 100,
                ["tarih"] = OrderHelpers.TarihSaat(Saat.Simdi.AddDays(-10)),
            }, secenekler: KaydetSecenek.SessizSecenek);

            // 24 saatlik kargolama süresi bitmeden kritik renge düşsün diye tarih elle verilir
            var açık = Siparis(app, m, u, 3, "yeni", new Kayit
            {
                ["siparis_tarihi"] = OrderHelpers.TarihSaat(Saat.Simdi.AddHours(-20)),
            });
            // Re-read so the computed stock fields reflect the open order.
            var urn = app.Bul("urun", u)!;
            // Kullanılabilir stok = fiziksel − aktif rezervasyon (kargoya verilmemiş açık siparişler)
            app.Dogrula(urn.Tam("fiziksel_stok") == 10 && urn.Tam("rezerve_stok") == 3
                && urn.Tam("kullanilabilir_stok") == 7,
                "Açık sipariş: fiziksel 10, rezerve 3, kullanılabilir 7 olmalı.");
            // Ordered 20 hours ago with a 24-hour window, 4 hours are left, which the test expects
            // to be reported as kritik.
            app.Dogrula(OrderHelpers.KargoSuresi(app.Bul("siparis", açık)!) == "kritik",
                "20 saat önceki siparişte (24 saat süre) kargolama süresi 4 saatten az kalmış olmalı.");

            // Kargoya verince ürün raftan düştü sayılır: stok gerçekten düşer, rezerv biter
            app.Kaydet("siparis", new Kayit { ["durum"] = "kargoya_verildi" }, açık,
                secenekler: KaydetSecenek.SessizSecenek);
            // A second save after shipping must not write a second outgoing movement; the count of
            // 1 below checks this.
            app.Kaydet("siparis", new Kayit { ["notlar"] = "tekrar kaydet" }, açık,
                secenekler: KaydetSecenek.SessizSecenek);
            // Reload after both saves to read the final stock.
            urn = app.Bul("urun", u)!;
            // Counts the stock movements whose source is this order.
            var cikis = app.Say("stok_hareket", new Kosul
            {
                ["kaynak_tur"] = "siparis",
                ["kaynak_id"] = açık,
            });
            // Shipping turns the 3-unit reservation into a real exit: physical 10 → 7, reserved 3
            // → 0.
            app.Dogrula(urn.Tam("fiziksel_stok") == 7 && urn.Tam("rezerve_stok") == 0 && cikis == 1,
                "Kargoya verince fiziksel 7, rezerve 0 ve tek satış çıkışı olmalı (bulunan hareket: "
                + cikis + ").");

            // A fresh open order for 2 units to test cancellation.
            var iptal = Siparis(app, m, u, 2, "yeni");
            // Reservation only, physical stock stays at 7.
            app.Dogrula(app.Bul("urun", u)!.Tam("rezerve_stok") == 2,
                "Yeni sipariş 2 adet rezerve etmeli.");
            // Cancelling must release the reservation.
            app.Kaydet("siparis", new Kayit { ["durum"] = "iptal" }, iptal,
                secenekler: KaydetSecenek.SessizSecenek);
            // Reload after the cancellation.
            urn = app.Bul("urun", u)!;
            // Reserved goes back to 0 while physical stays at 7.
            app.Dogrula(urn.Tam("rezerve_stok") == 0 && urn.Tam("fiziksel_stok") == 7,
                "İptal rezervi bırakmalı, fiziksel stok değişmemeli.");
            // Exact comparison, since a cancelled order must carry no profit at all.
            app.Dogrula(Cevir.Ondalik(app.Bul("siparis", iptal)!["net_kar"]) == 0m,
                "İptal siparişin kârı 0 olmalı.");
            // Moving a cancelled order back to yeni must throw Hata.
            app.Dogrula(Engellendi(() => app.Kaydet("siparis", new Kayit { ["durum"] = "yeni" }, iptal,
                secenekler: KaydetSecenek.SessizSecenek)),
                "İptal edilen sipariş yeniden açılamamalı.");
        });

        // ---- Alış faturası: ek maliyet ve ortalama maliyet ------------------

        d.Test("Alış: ek maliyet dağıtılır, ağırlıklı ortalama maliyet güncellenir", app =>
        {
            // Each Hazirla call creates its own store; only the two products are used here.
            var a = Hazirla(app).Urun;
            // b gets no opening stock, to test the average on an empty product.
            var b = Hazirla(app).Urun;
            // Product a starts with 10 units at 100.
            app.Kaydet("stok_hareket", new Kayit
            {
                ["urun_id"] = a,
                ["tur"] = "acilis",
                ["miktar"] = 10,
                ["birim_maliyet"] = 100,
                ["tarih"] = OrderHelpers.TarihSaat(Saat.Simdi.AddDays(-20)),
            }, secenekler: KaydetSecenek.SessizSecenek);

            // A supplier is required as the purchase header's tedarikci_id.
            var tdr = app.Kaydet("tedarikci", new Kayit
            {
                ["unvan"] = "Test Tedarikçi",
                ["tedarik_suresi_gun"] = 5,
                ["odeme_vadesi_gun"] = 30,
            }, secenekler: KaydetSecenek.SessizSecenek);

            // The purchase lines total 1,200 + 600 = 1,800. The extra cost of 180 is spread in
            // proportion to line value: 120 goes to a (12 per unit) and 60 to b (6 per unit).
            var alis = app.Kaydet("alis", new Kayit
            {
                ["tedarikci_id"] = tdr,
                ["tarih"] = Formatting.Bugun(),
                ["durum"] = "siparis_verildi",
                ["ek_maliyet"] = 180,
            }, kalemler:
            [
                new Kayit { ["urun_id"] = a, ["miktar"] = 10, ["birim_fiyat"] = 120, ["kdv_orani"] = 20 },
                new Kayit { ["urun_id"] = b, ["miktar"] = 10, ["birim_fiyat"] = 60, ["kdv_orani"] = 20 },
            ], secenekler: KaydetSecenek.SessizSecenek);

            // Sipariş aşamasında stok artmaz
            app.Dogrula(app.Bul("urun", a)!.Tam("fiziksel_stok") == 10,
                "Sipariş verilen alış stoğu artırmamalı.");

            // Reload to read the computed invoice total.
            var fat = app.Bul("alis", alis)!;
            // VAT is added on the line values only, not on the extra cost.
            app.Dogrula(Yakin(fat["genel_toplam"], 2160.00m), "Alış genel toplamı 1.800 + %20 KDV = 2.160 olmalı.");

            // Stock and average cost change only when the status becomes teslim_alindi.
            app.Kaydet("alis", new Kayit { ["durum"] = "teslim_alindi" }, alis,
                secenekler: KaydetSecenek.SessizSecenek);
            // Both products are re-read after receipt.
            var urn = app.Bul("urun", a)!;
            // Product b is checked for the empty-stock case.
            var urnB = app.Bul("urun", b)!;
            // X: (10×100 + 10×132) / 20 = 116
            app.Dogrula(urn.Tam("fiziksel_stok") == 20 && Yakin(urn["alis_maliyeti"], 116.00m), "X: stok 20, ortalama "
                + "(10×100 + 10×132) / 20 = 116 olmalı; bulunan " + urn.Tam("fiziksel_stok") + " / "
                + Metin(urn["alis_maliyeti"]));
            // Y: (0 + 10×(60+6)) / 10 = 66
            app.Dogrula(urnB.Tam("fiziksel_stok") == 10 && Yakin(urnB["alis_maliyeti"], 66.00m),
                "Y: stoğu 0 olan üründe ortalama = 60 + 6 = 66 olmalı; bulunan " + Metin(urnB["alis_maliyeti"]));

            // Cancelling after receipt must reverse the stock entry.
            app.Kaydet("alis", new Kayit { ["durum"] = "iptal" }, alis,
                secenekler: KaydetSecenek.SessizSecenek);
            // Product a returns to its opening 10.
            app.Dogrula(app.Bul("urun", a)!.Tam("fiziksel_stok") == 10,
                "Alış iptal edilince stok girişi geri alınmalı.");
        });

        // ---- İade ------------------------------------------------------------

        d.Test("İade: sağlam ürün stoğa döner, sipariş kârından düşülür; cayma istisnası uyarılır", app =>
        {
            // The override marks the product as exempt from the withdrawal right, which the
            // vazgecti return below is expected to flag.
            var (m, u, _) = Hazirla(app, new Kayit { ["cayma_istisnasi"] = 1 });
            // Opening stock of 10, so the delivered order can be seen reducing it.
            app.Kaydet("stok_hareket", new Kayit
            {
                ["urun_id"] = u,
                ["tur"] = "acilis",
                ["miktar"] = 10,
                ["birim_maliyet"] = 100,
                ["tarih"] = OrderHelpers.TarihSaat(Saat.Simdi.AddDays(-10)),
            }, secenekler: KaydetSecenek.SessizSecenek);

            // A delivered order deducts the unit straight away, 10 → 9, with profit 15 as in the
            // pricing test.
            var id = Siparis(app, m, u, 1, "teslim_edildi");
            // Profit is read before the return to confirm the starting figure.
            var siparis = app.Bul("siparis", id)!;
            app.Dogrula(Yakin(siparis["net_kar"], 15.00m) && app.Bul("urun", u)!.Tam("fiziksel_stok") == 9,
                "Teslim edilen siparişte kâr 15, stok 9 olmalı: " + Metin(siparis["net_kar"]));

            // An approved return in good condition with stoga_al set puts the unit back and adds
            // 40 return shipping.
            var iade = app.Kaydet("iade", new Kayit
            {
                ["siparis_id"] = id,
                ["urun_id"] = u,
                ["adet"] = 1,
                ["neden"] = "vazgecti",
                ["talep_tarihi"] = Formatting.Bugun(),
                ["durum"] = "onaylandi",
                ["urun_durumu"] = "saglam",
                ["stoga_al"] = 1,
                ["donus_kargo"] = 40,
            }, secenekler: KaydetSecenek.SessizSecenek);

            // The return record holds the warning and the computed return cost.
            var kayit = app.Bul("iade", iade)!;
            // The order is re-read because the return rewrites its profit and status.
            siparis = app.Bul("siparis", id)!;
            // Back to 10 after the return.
            app.Dogrula(app.Bul("urun", u)!.Tam("fiziksel_stok") == 10,
                "Sağlam iade stoğa geri girmeli.");
            // Only the substring "istisna" is checked, not the full warning text.
            app.Dogrula(kayit.Metin("uyari").Contains("istisna"),
                "Cayma istisnası olan üründe \"vazgeçti\" iadesi uyarı vermeli.");
            // The test pins a return cost of 115 and an order profit of −115.
            app.Dogrula(Yakin(siparis["net_kar"], -115.00m) && Yakin(kayit["iade_maliyeti"], 115.00m),
                "İade sonrası sipariş kârı −115, iade maliyeti 115 olmalı: "
                + Metin(siparis["net_kar"]) + " / " + Metin(kayit["iade_maliyeti"]));
            // The single ordered unit has been returned, so the order moves to iade.
            app.Dogrula(siparis.Metin("durum") == "iade",
                "Tüm ürünleri iade edilen sipariş \"İade\" durumuna geçmeli.");

            // Sipariş adedini aşan iade engellenmeli
            app.Dogrula(Engellendi(() => app.Kaydet("iade", new Kayit
            {
                ["siparis_id"] = id,
                ["urun_id"] = u,
                ["adet"] = 1,
                ["neden"] = "kusurlu",
                ["talep_tarihi"] = Formatting.Bugun(),
                ["durum"] = "talep",
            }, secenekler: KaydetSecenek.SessizSecenek)), "Sipariş adedinden fazla iade açılamamalı.");
        });

        // ---- Hakediş mutabakatı ----------------------------------------------

        d.Test("Hakediş mutabakatı: fark bulunur, gerçekleşen kesinti uygulanır; fatura türü", app =>
        {
            // A single delivered order at 300 is the basis for the settlement figures.
            var (m, u, _) = Hazirla(app);
            // Delivered status, so the settlement applies to it.
            var id = Siparis(app, m, u, 1, "teslim_edildi");
            // Read to get the expected payout and the order number.
            var siparis = app.Bul("siparis", id)!;
            // 60 commission and 60 cargo, each plus 20% VAT, give 72 each; the fee of 10 becomes
            // 12; withholding is 1% of 250.
            app.Dogrula(Yakin(siparis["beklenen_hakedis"], 141.5m),
                "Beklenen hakediş 300 − 72 − 72 − 12 − 2,5 = 141,5 olmalı: " + Metin(siparis["beklenen_hakedis"]));

            // Settlement lines are matched to the order by this number, not by id.
            var no = siparis["siparis_no"];

            // Builds a settlement line dated today. Deductions are passed as negative amounts.
            Kayit CreateLine(string tur, decimal t) => new()
            {
                ["islem_tarihi"] = Formatting.Bugun(),
                ["siparis_no"] = no,
                ["islem_tur"] = tur,
                ["tutar"] = t,
            };

            // The lines sum to 300 − 72 − 84 − 12 − 2.5 = 129.5, equal to the paid amount. That is
            // 12 below the expected 141.5 because cargo was charged 84 instead of 72.
            var hk = app.Kaydet("hakedis", new Kayit
            {
                ["magaza_id"] = m,
                ["donem_bas"] = Formatting.TarihEkle(Formatting.Bugun(), -7),
                ["donem_bit"] = Formatting.Bugun(),
                ["odenen_tutar"] = 129.5m,
                ["durum"] = "bekliyor",
            }, kalemler:
            [
                CreateLine("satis", 300), CreateLine("komisyon", -72), CreateLine("kargo", -84),
                CreateLine("hizmet_bedeli", -12), CreateLine("stopaj", -2.5m),
            ], secenekler: KaydetSecenek.SessizSecenek);

            // Reload so the reconciliation result is visible.
            var kayit = app.Bul("hakedis", hk)!;
            // Both the settlement and the order must be flagged fark_var with a difference of
            // 129.5 − 141.5 = −12.
            app.Dogrula(kayit.Metin("durum") == "fark_var" && Yakin(kayit["fark"], -12.00m)
                && app.Bul("siparis", id)!.Metin("hakedis_durumu") == "fark_var",
                "Kargo 12 ₺ fazla kesildiğinde fark −12 ve durum \"fark var\" olmalı: "
                + kayit.Metin("durum") + " / " + Metin(kayit["fark"]));

            // Replaces the order's estimated deductions with the settled ones.
            OrderHelpers.HakedisGerceklesenUygula(app, hk);
            // Re-read to see the realized figures.
            siparis = app.Bul("siparis", id)!;
            // The settled cargo of 84 without VAT is 84 / 1.2 = 70, so profit drops by 10, from 15
            // to 5.
            app.Dogrula(siparis.Metin("kar_durumu") == "gerceklesen" && Yakin(siparis["toplam_kargo"], 70.00m)
                && Yakin(siparis["net_kar"], 5.00m), "Gerçekleşen uygulanınca kargo 70, kâr 5 ve durum "
                + "\"gerçekleşen\" olmalı: " + Metin(siparis["toplam_kargo"]) + " / " + Metin(siparis["net_kar"]));
            // Applying the realized figures also closes both records as odendi.
            app.Dogrula(siparis.Metin("hakedis_durumu") == "odendi"
                && app.Bul("hakedis", hk)!.Metin("durum") == "odendi",
                "Uygulamadan sonra sipariş ve hakediş \"ödendi\" olmalı.");

            // A 10-digit number maps to e_fatura; an 11-digit number or null maps to e_arsiv.
            app.Dogrula(OrderHelpers.FaturaTuru("1234567890") == "e_fatura"
                && OrderHelpers.FaturaTuru("12345678901") == "e_arsiv" && OrderHelpers.FaturaTuru(null) == "e_arsiv",
                "VKN → e-Fatura, TCKN / boş → e-Arşiv olmalı.");

            // The draft is created from the order and its returned id is loaded straight away.
            var Invoice = app.Bul("fatura", OrderHelpers.FaturaTaslakOlustur(app, id))!;
            // The 0.05 tolerance allows rounding on the draft total.
            app.Dogrula(Invoice.Metin("tur") == "e_arsiv"
                && OrderHelpers.AliciNo(Invoice.MetinVeyaNull("tckn_vkn")) == "11111111111"
                && Yakin(Invoice["genel_toplam"], 300.00m, 0.05m),
                "Bireysel siparişin taslağı e-Arşiv, 11111111111 ve 300 ₺ olmalı: "
                + Invoice.Metin("tur") + " / " + Metin(Invoice["genel_toplam"]));
            // Creating the draft updates the order's invoice status.
            app.Dogrula(app.Bul("siparis", id)!.Metin("fatura_durumu") == "taslak",
                "Taslak oluşunca siparişin fatura durumu \"taslak\" olmalı.");

            // Tries to mark the draft as issued without an official number.
            void MarkInvoiceIssued() => app.Kaydet("fatura", new Kayit { ["durum"] = "kesildi" }, Invoice.Id,
                secenekler: KaydetSecenek.SessizSecenek);

            // The first attempt has no resmi_no, so it must be rejected.
            app.Dogrula(Engellendi(MarkInvoiceIssued),
                "ETTN ya da fatura no olmadan \"kesildi\" yapılamamalı.");
            // With resmi_no supplied the same status change is accepted.
            app.Kaydet("fatura", new Kayit { ["durum"] = "kesildi", ["resmi_no"] = "TST2026000000001" }, Invoice.Id,
                secenekler: KaydetSecenek.SessizSecenek);
            // Issuing the invoice propagates kesildi to the order.
            app.Dogrula(app.Bul("siparis", id)!.Metin("fatura_durumu") == "kesildi",
                "Fatura kesilince sipariş \"kesildi\" olmalı.");
        });

        // ---- Reklam dağıtımı ve barkod bütünlüğü -----------------------------

        d.Test("Reklam harcaması günün siparişlerine dağıtılır; Code128 barkod tablosu geçerli", app =>
        {
            // The listing id is not needed here.
            var (m, u, _) = Hazirla(app);
            // Both orders and the ad fall on the date two days before today.
            var dun = Formatting.TarihEkle(Formatting.Bugun(), -2);
            // Gross 300.
            var a = Siparis(app, m, u, 1, "teslim_edildi", new Kayit { ["siparis_tarihi"] = dun + " 10:00:00" });
            // Gross 900, so the gross split is 1:3.
            var b = Siparis(app, m, u, 3, "teslim_edildi", new Kayit { ["siparis_tarihi"] = dun + " 15:00:00" });
            var net = Cevir.Ondalik(app.Bul("siparis", a)!["net_kar"]);

            // Saving the ad spreads its 100 spend over that store's orders on the same date.
            app.Kaydet("reklam", new Kayit
            {
                ["tarih"] = dun,
                ["magaza_id"] = m,
                ["kampanya_adi"] = "Test reklamı",
                ["harcama"] = 100,
                ["reklam_cirosu"] = 400,
            }, secenekler: KaydetSecenek.SessizSecenek);

            // Re-read both orders after the ad is spread.
            var sa = app.Bul("siparis", a)!;
            // Order b should carry the larger share.
            var sb = app.Bul("siparis", b)!;
            // 100 × 300/1,200 = 25 and 100 × 900/1,200 = 75.
            app.Dogrula(Yakin(sa["toplam_reklam"], 25.00m) && Yakin(sb["toplam_reklam"], 75.00m),
                "Reklam 100 ₺ brüt oranında 25 / 75 dağılmalı: "
                + Metin(sa["toplam_reklam"]) + " / " + Metin(sb["toplam_reklam"]));
            // Profit falls by exactly the ad share.
            app.Dogrula(Yakin(sa["net_kar"], net - 25.00m),
                "Reklam payı sipariş kârından düşülmeli.");

            // The store is new, so this ad is the only row and index 0 is safe.
            var reklamlar = app.Listele("reklam", new Kosul { ["magaza_id"] = m });
            // ROAS is the ad revenue divided by the spend.
            app.Dogrula(Yakin(reklamlar[0]["roas"], 4.00m), "ROAS = 400 / 100 = 4 olmalı.");

            // Barkod: her desen 11 birimlik (bitirici 13) ve benzersiz olmalı
            for (var i = 0; i < OrderHelpers.Code128.Length; i++)
            {
                // Each pattern is a string of digit widths.
                var desen = OrderHelpers.Code128[i];
                // The widths must sum to 11 modules; index 106, the stop pattern, sums to 13.
                app.Dogrula(desen.Sum(c => c - '0') == (i == 106 ? 13 : 11), "Code128 deseni hatalı: " + i);
            }
            // The table must hold 107 distinct patterns.
            app.Dogrula(OrderHelpers.Code128.Distinct(StringComparer.Ordinal).Count() == 107,
                "Code128 desenleri benzersiz olmalı.");
            // Start C (105), pairs 12 and 34, checksum (105 + 12×1 + 34×2) mod 103 = 82, then stop
            // (106).
            app.Dogrula(OrderHelpers.Code128Degerler("1234").SequenceEqual([105, 12, 34, 82, 106]),
                "Code128-C sağlama hatalı.");
            // Only checks that the output contains at least one rect element.
            app.Dogrula(OrderHelpers.Code128Svg("7330001234567890", 60, 2d, true).Contains("<rect"),
                "Barkod SVG üretilmeli.");
        });
    }
}
