/*
 * Builds four report pages: stock value, ad performance, desi (billed package size) audit and
 * expected payments. Each method queries the data, aggregates in a single pass and returns a
 * SayfaIcerigi made of stat grids, tables and a note. Table rows and CSV rows are built in the
 * same loop, and a parallel list (liste, hedefler, farkIdler, geciken) is indexed by row number so
 * that a row click can navigate. Date ranges and the payment window come from stored PkRapor
 * state. Changing the window writes that state and calls b.Yenile to rebuild the page.
 */
using System.Globalization;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

/// <summary>Stok değeri, reklam performansı, desi denetimi ve ödeme takvimi raporları.</summary>
public static class PkRaporlar2
{
    /// <summary>
    /// Integer counts and CSV cells are converted with the invariant culture so they do not follow
    /// the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ================================================================ ORTAK : STOK ===========================

    private sealed record StokSatiri(Kayit Urun, OrderHelpers.StokAnalizi Analysis, decimal Deger, string Durum);
    /// <summary>
    /// Loads active products by name and values each one at max(0, physical stock) × purchase cost,
    /// so physical -3 at cost 50 gives 0 rather than -150. Kritik wins over Olu when both flags are
    /// set. The list is then ordered kritik, olu, then the rest, with the highest value first
    /// inside each group.
    /// </summary>
    private static List<StokSatiri> StokListesi(Uygulama app) => app.Listele("urun", new Kosul { ["aktif"] = 1 }, "ad ASC").Select(u =>
    {
        OrderHelpers.StokAnalizi analiz = OrderHelpers.StokAnaliziYap(app, u);
        return new StokSatiri(u, analiz, Math.Max(0, u.Tam("fiziksel_stok")) * OrderHelpers.F(u["alis_maliyeti"]), analiz.Kritik ? "kritik" : analiz.Olu ? "olu" : "normal");
    }).OrderBy(x => StatusRank(x.Durum)).ThenByDescending(x => x.Deger).ToList();
    /// <summary>
    /// Any status other than kritik or olu ranks 2, the same as normal.
    /// </summary>
    internal static int StatusRank(string d) => d switch { "kritik" => 0, "olu" => 1, _ => 2 };

    public static object StokDegeri(Uygulama app, SayfaBaglami b)
    {
        List<StokSatiri> liste = StokListesi(app);
        // The total sums the clamped values, so a product with negative physical stock never
        // lowers it.
        decimal toplam = liste.Sum(x => x.Deger);
        // Table rows are projected from liste in order, so the row index i given to siraSec maps
        // back to liste[i] when opening the product.
        TabloGorunumu tablo = UiBuilder.Tablo(
            [new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Kullanılabilir", true), new TabloSutunu("Ort. maliyet", true), new TabloSutunu("Stok değeri", true),
            new TabloSutunu("30 gün satış", true), new TabloSutunu("Durum"), new TabloSutunu("Sipariş önerisi", true)],
            liste.Select(x => (IEnumerable<object>)new object[]
            {
                PkArayuz.IkiSatir(x.Urun.Metin("ad"), x.Urun.Metin("stok_kodu")),
                PkArayuz.IkiSatir(PkArayuz.Kalin(Formatting.SayiBicim(x.Urun["kullanilabilir_stok"], 0)), "fiziksel " + Formatting.SayiBicim(x.Urun["fiziksel_stok"], 0) + " · rezerve " + Formatting.SayiBicim(x.Urun["rezerve_stok"], 0), false, null, true),
                Formatting.ParaBicim(x.Urun["alis_maliyeti"]), Formatting.ParaBicim(x.Deger),
                PkArayuz.IkiSatir(Formatting.SayiBicim(x.Analysis.Satis30, 0), x.Analysis.StokGun is { } gg ? Formatting.SayiKisa(gg, 1) + " günlük stok" : "stok gün —", false, null, true),
                x.Durum == "kritik" ? UiBuilder.Rozet("Kritik", "kirmizi", true) : x.Durum == "olu" ? UiBuilder.Rozet("90 gündür satış yok", "gri", true) : UiBuilder.Rozet("Normal", "yesil", true),
                x.Analysis.Oneri > 0 ? PkArayuz.IkiSatir(PkArayuz.Kalin(Formatting.SayiBicim(x.Analysis.Oneri, 0) + " adet"), x.Analysis.Yolda > 0 ? "Yolda: " + Formatting.SayiBicim(x.Analysis.Yolda, 0) : null, false, null, true) : "—",
            }).ToList(), siraSec: i => Gezgin.Ac("urun", liste[i].Urun.Id), bos: "Aktif ürün yok.");
        // The kritik and olu cards count products by the same Durum strings that the table badges
        // and the sort rank use.
        EsitIzgara ozet = UiBuilder.Izgara([UiBuilder.Istatistik("Toplam stok değeri (maliyetle)", Formatting.ParaBicim(toplam), "depo", "mavi"),
            UiBuilder.Istatistik("Kritik / öneri olan ürün", liste.Count(x => x.Durum == "kritik").ToString(Inv), "uyari", "kirmizi"),
            UiBuilder.Istatistik("Ölü stok (90 gün satışsız)", liste.Count(x => x.Durum == "olu").ToString(Inv), "arsiv", "gri")], 3, 16, 200);
        // The CSV is produced by a lambda over this render's liste. The margin shown in the note
        // is read from kritik_gun_payi, with 7 as the fallback.
        return new SayfaIcerigi(UiBuilder.Dikey(16, PkArayuz.FiltreCubugu(PkRapor.IndirDugmesi(app, "stok-degeri", () => StokCsv(liste), "Excel / CSV indir")), ozet, UiBuilder.Kart(tablo, "Ürün bazında stok"), PkArayuz.Aciklama(
            "Sipariş önerisi: stok gün ≤ tedarik süresi + " + app.SektorAyarTam("kritik_gun_payi", 7L) + " gün ya da kullanılabilir stok ≤ kritik stok olduğunda; önerilen = günlük ortalama × (tedarik süresi + 30) − kullanılabilir − yoldaki alış.")));
    }
    /// <summary>
    /// The header has 14 columns, and each row added below must keep exactly this order.
    /// </summary>
    static List<string[]> StokCsv(List<StokSatiri> liste) { var s = new List<string[]> { new[] { "Stok kodu", "Barkod", "Ürün", "Fiziksel", "Rezerve", "Kullanılabilir", "Ort. maliyet", "Stok değeri", "30 gün satış", "Günlük ort.", "Stok gün", "Tahmini tükenme", "Durum", "Sipariş önerisi" } };
        // A missing stock-day value or depletion date becomes an empty cell here, where the
        // on-screen table shows a dash.
        foreach (StokSatiri x in liste) s.Add(new[] { x.Urun.Metin("stok_kodu"), x.Urun.Metin("barkod"), x.Urun.Metin("ad"), x.Urun.Tam("fiziksel_stok").ToString(Inv), x.Urun.Tam("rezerve_stok").ToString(Inv), x.Urun.Tam("kullanilabilir_stok").ToString(Inv), PkRapor.SayiCsv(x.Urun["alis_maliyeti"]), PkRapor.SayiCsv(x.Deger), x.Analysis.Satis30.ToString(Inv), PkRapor.SayiCsv(x.Analysis.Gunluk), x.Analysis.StokGun is { } gg ? PkRapor.SayiCsv(gg) : "", x.Analysis.Tukenme is null ? "" : Formatting.TarihBicim(x.Analysis.Tukenme), x.Durum == "kritik" ? "Kritik" : x.Durum == "olu" ? "Ölü stok" : "Normal", x.Analysis.Oneri.ToString(Inv) });
        return s;
    }

    // ================================================================ ORTAK : REKLAM =========================

    public static object ReklamPerformansi(Uygulama app, SayfaBaglami b)
    {
        (string ilk, string son) = PkRapor.Aralik("reklam-performansi", OrderHelpers.Gun(Saat.Bugun.AddDays(-29)));
        // Groups the ad rows in the range by campaign, store and product, summing the metrics.
        // dagitilmayan is spend minus the amount distributed to orders, with a null distributed
        // amount counted as 0. Groups come ordered by summed spend, largest first.
        List<Kayit> rows = app.Db.Satirlar("SELECT `kampanya_adi`, `magaza_id`, `urun_id`, SUM(`harcama`) AS harcama, SUM(`reklam_cirosu`) AS ciro, SUM(`tiklama`) AS tiklama, SUM(`gosterim`) AS gosterim, SUM(`satis_adedi`) AS satis, SUM(`harcama` - COALESCE(`dagitilan`,0)) AS dagitilmayan FROM `reklam` WHERE `tarih` >= ? AND `tarih` <= ? GROUP BY `kampanya_adi`, `magaza_id`, `urun_id` ORDER BY harcama DESC", ilk, son);
        // Running totals of spend and ad revenue across all groups, used for the summary cards.
        decimal top = 0, tcir = 0;
        List<object[]> satir = [];
        List<string[]> csv = [new[] { "Kampanya", "Mağaza", "Ürün", "Harcama", "Reklam cirosu", "ROAS", "ACOS %", "Tıklama", "TBM", "Satış adedi", "Ürün net kârı (reklam dahil)" }];
        // Holds the store id for each table row in the same order, so a click on row i filters the
        // ad list by hedefler[i].
        List<long> hedefler = [];
        foreach (Kayit r in rows)
        {
            // Each group's spend and revenue are added to the totals before the per-row figures
            // are derived.
            decimal h = OrderHelpers.F(r["harcama"]), ci = OrderHelpers.F(r["ciro"]); top += h; tcir += ci;
            // Only groups tied to a product get a profit: the summed net_kar of that product's
            // order lines in the same store, excluding cancelled orders, with the range widened to
            // whole days. Campaign-wide groups get null and show a dash. This issues one query per
            // product row.
            decimal? kar = !r.Bos("urun_id")
                ? app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`net_kar`),0) FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` WHERE k.`urun_id` = ? AND s.`magaza_id` = ? AND s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ? AND s.`siparis_tarihi` <= ?",
                    r.Tam("urun_id"), r.Tam("magaza_id"), ilk + " 00:00:00", son + " 23:59:59")
                : null;
            // A zero divisor yields 0 instead of throwing. Example: spend 200 and revenue 500 give
            // ROAS 2.5, drawn in the danger colour because it is below 3, and ACOS 40.
            decimal roas = h > 0 ? ci / h : 0, acos = ci > 0 ? h / ci * 100 : 0;
            // Cost per click (TBM) is spend divided by clicks, shown as a dash on screen and left
            // empty in the CSV when there were no clicks.
            long tk = r.Tam("tiklama");
            string ad = app.GorunumAdi("magaza", r.Tam("magaza_id"));
            string? urunAdi = r.Bos("urun_id") ? null : app.GorunumAdi("urun", r.Tam("urun_id"));
            // The undistributed spend is appended to the store name only above 0.01, so rounding
            // leftovers stay hidden.
            decimal ds1 = OrderHelpers.F(r["dagitilmayan"]);
            satir.Add([PkArayuz.IkiSatir(r.Metin("kampanya_adi"), ad + (ds1 > 0.01m ? " · Siparişe dağıtılamayan: " + Formatting.ParaBicim(ds1) : "")),
                (object?)urunAdi ?? UiBuilder.Yazi("Genel", true, 12.8, false, true),
                Formatting.ParaBicim(h), Formatting.ParaBicim(ci), PkArayuz.IkiSatir(PkArayuz.Kalin(Formatting.SayiKisa(roas, 2), roas < 3 ? "DangerBrush" : null), "ACOS %" + Formatting.SayiKisa(acos, 1), false, null, true),
                PkArayuz.IkiSatir(Formatting.SayiBicim(tk, 0), "TBM " + (tk > 0 ? Formatting.ParaBicim(h / tk) : "—"), false, null, true),
                Formatting.SayiBicim(r["satis"], 0), kar is { } netKar ? PkArayuz.Tutar(netKar, true) : UiBuilder.Yazi("—", true, 13, false, true)]);
            hedefler.Add(r.Tam("magaza_id"));
            csv.Add([r.Metin("kampanya_adi"), ad, urunAdi ?? "Genel", PkRapor.SayiCsv(h), PkRapor.SayiCsv(ci), PkRapor.SayiCsv(roas), PkRapor.SayiCsv(acos), tk.ToString(Inv), tk > 0 ? PkRapor.SayiCsv(h / tk) : "", r.Tam("satis").ToString(Inv), kar is { } csvKar ? PkRapor.SayiCsv(csvKar) : ""]);
        }
        // Summary ROAS and ACOS come from the totals, not from row averages. Groups (100 spend,
        // 500 revenue) and (300, 300) give 800/400 = 2, while the mean of 5 and 1 would be 3.
        EsitIzgara ozet = UiBuilder.Izgara([
            UiBuilder.Istatistik("Reklam harcaması", Formatting.ParaBicim(top), "hedef", "turuncu"),
            UiBuilder.Istatistik("Reklam cirosu", Formatting.ParaBicim(tcir), "artis", "yesil"),
            UiBuilder.Istatistik("ROAS (ciro / harcama)", Formatting.SayiKisa(top > 0 ? tcir / top : 0, 2), "yuzde", "mavi"),
            UiBuilder.Istatistik("ACOS (harcama / ciro)", "%" + Formatting.SayiKisa(tcir > 0 ? top / tcir * 100 : 0, 1), "yuzde", "mor")], 4, 16, 180);
        // Clicking a row opens the ad list filtered to that row's store, not to its campaign.
        TabloGorunumu tablo = UiBuilder.Tablo([new TabloSutunu("Kampanya", false, "1.8*"), new TabloSutunu("Ürün", false, "1.5*"), new TabloSutunu("Harcama", true), new TabloSutunu("Ciro", true), new TabloSutunu("ROAS", true), new TabloSutunu("Tıklama", true), new TabloSutunu("Satış", true), new TabloSutunu("Ürün net kârı", true)], satir, siraSec: i => Gezgin.Liste("reklam", new { magaza_id = hedefler[i] }), bos: "Bu dönemde reklam harcaması yok.");
        return new SayfaIcerigi(UiBuilder.Dikey(16, PkRapor.FiltreCubugu("reklam-performansi", b, ilk, son, extra: PkRapor.IndirDugmesi(app, "reklam-performansi", () => csv, "Excel / CSV indir")), ozet, UiBuilder.Kart(tablo, "Kampanya bazında"),
            PkArayuz.Aciklama("Ürün net kârı, reklam payı düşülmüş sipariş kârıdır (reklam dahil). Reklam harcaması o günün siparişlerine brüt tutar oranında dağıtılır; o gün satış yoksa dağıtılamayan tutar aylık kâr-zararda gider olarak kalır.")));
    }

    // ================================================================ ORTAK : DESİ DENETİMİ ==================

    public static object DesiDenetimi(Uygulama app, SayfaBaglami b)
    {
        (string ilk, string son) = PkRapor.Aralik("desi-denetimi", OrderHelpers.Gun(Saat.Bugun.AddDays(-59)));
        List<object[]> satir = [];
        // farkIdler holds the order id of each flagged row in table order, for the row click.
        string? kargo; List<long> farkIdler = [];
        // Per-carrier aggregate: package count, summed shipping cost, summed overpayment and
        // flagged count. Insertion order is kept, so carriers appear in the order they are first
        // met among the newest-first orders.
        OrderedDictionary<string, (long Adet, decimal Toplam, decimal Fazla, long Fark)> kargoOzet = new(StringComparer.Ordinal);
        decimal toplamFazla = 0;
        string[] farkBasliklari = ["Sipariş no", "Mağaza", "Tarih", "Kargo firması", "Beklenen desi", "Faturalanan desi", "Fark", "Ödenen kargo", "Fazla ödeme (KDV hariç)"];
        List<string[]> csv = [farkBasliklari];
        // Row navigation to an order is enabled only when the user may read orders.
        bool gsd = app.Kimlik.Izin("siparis", "oku");
        // Takes orders in the shipped status within the range, newest first, capped at 5000. All
        // totals on this page cover at most those orders.
        foreach (Kayit sp in app.Listele("siparis", new Kosul { ["durum"] = OrderHelpers.Sevk, ["siparis_tarihi >="] = ilk + " 00:00:00", ["siparis_tarihi <="] = son + " 23:59:59" }, "siparis_tarihi DESC", 5000))
        {
            // When BosNull yields null for the carrier, the order is grouped under "diger".
            kargo = OrderHelpers.BosNull(sp["kargo_firmasi"]) ?? "diger";
            (long Adet, decimal Toplam, decimal Fazla, long Fark) ozet = kargoOzet.TryGetValue(kargo, out (long Adet, decimal Toplam, decimal Fazla, long Fark) mevcut) ? mevcut : (0, 0, 0, 0);
            // Every order counts toward the package count and average cost, even when it has no
            // billed desi and is never audited.
            ozet.Adet++; ozet.Toplam += OrderHelpers.F(sp["toplam_kargo"]);
            // The tuple is a value type, so the updated copy must be written back to the
            // dictionary. The same write-back is repeated after Fazla and Fark change.
            kargoOzet[kargo] = ozet;
            // Orders with no billed desi are left out of the audit.
            if (sp["faturalanan_desi"] is null) continue;
            decimal fark = OrderHelpers.F(sp["faturalanan_desi"]) - OrderHelpers.F(sp["beklenen_desi"]);
            // Only a billed desi more than 1 above the expected one is flagged. Expected 3 with
            // billed 4 gives a difference of 1 and is skipped; billed 4.5 gives 1.5 and is listed.
            if (fark <= 1) continue;
            Kayit? ma = OrderHelpers.Satir(app, "magaza", sp.Tam("magaza_id"));
            decimal? gercek = OrderHelpers.KargoUcret(app, ma?.MetinVeyaNull("pazaryeri"), kargo, OrderHelpers.F(sp["faturalanan_desi"]), sp.Metin("siparis_tarihi"));
            // Both prices use the store's marketplace, the carrier and the order date; the
            // expected desi is floored at 1 before the tariff lookup.
            decimal? olmali = OrderHelpers.KargoUcret(app, ma?.MetinVeyaNull("pazaryeri"), kargo, Math.Max(1, OrderHelpers.F(sp["beklenen_desi"])), sp.Metin("siparis_tarihi"));
            // The overpayment is the tariff difference clamped at 0, and it is 0 when either price
            // is missing. Such an order is still listed and counted in Fark.
            decimal fazla = gercek.HasValue && olmali.HasValue ? Math.Max(0, gercek.Value - olmali.Value) : 0;
            toplamFazla += fazla; ozet.Fazla += fazla; ozet.Fark++;
            kargoOzet[kargo] = ozet;
            string ad = app.GorunumAdi("magaza", sp.Tam("magaza_id"));
            satir.Add([PkArayuz.IkiSatir(sp.Metin("siparis_no"), ad + " · " + Formatting.TarihBicim(sp["siparis_tarihi"])), OrderHelpers.Etiket(OrderHelpers.KargoFirmalari, kargo),
                Formatting.SayiKisa(sp["beklenen_desi"], 2), PkArayuz.Kalin(Formatting.SayiKisa(sp["faturalanan_desi"], 2)), "+" + Formatting.SayiKisa(fark, 2), Formatting.ParaBicim(sp["toplam_kargo"]), PkArayuz.Kalin(Formatting.ParaBicim(fazla), "DangerBrush")]);
            farkIdler.Add(sp.Id);
            csv.Add([sp.Metin("siparis_no"), ad, Formatting.TarihBicim(sp["siparis_tarihi"]), OrderHelpers.Etiket(OrderHelpers.KargoFirmalari, kargo), PkRapor.SayiCsv(sp["beklenen_desi"]), PkRapor.SayiCsv(sp["faturalanan_desi"]), PkRapor.SayiCsv(fark), PkRapor.SayiCsv(sp["toplam_kargo"]), PkRapor.SayiCsv(fazla)]);
        }

        // The per-package average divides the summed cost by the count, guarded against a zero
        // count.
        List<object[]> ozetSatir = kargoOzet.Select(kv => new object[] { OrderHelpers.Etiket(OrderHelpers.KargoFirmalari, kv.Key), Formatting.SayiBicim(kv.Value.Adet, 0), Formatting.ParaBicim(kv.Value.Adet > 0 ? kv.Value.Toplam / kv.Value.Adet : 0), Formatting.SayiBicim(kv.Value.Fark, 0), PkArayuz.Kalin(Formatting.ParaBicim(kv.Value.Fazla)) }).ToList();
        // The flagged-package card counts the table rows, which matches the total of every
        // carrier's Fark.
        EsitIzgara ozetKartlari = UiBuilder.Izgara([UiBuilder.Istatistik("Desi farkı olan paket", satir.Count.ToString(Inv), "kutu", "turuncu"), UiBuilder.Istatistik("Fazla ödenen kargo (KDV hariç)", Formatting.ParaBicim(toplamFazla), "para", "kirmizi")], 2, 16, 200);
        return new SayfaIcerigi(UiBuilder.Dikey(16, PkRapor.FiltreCubugu("desi-denetimi", b, ilk, son, extra: PkRapor.IndirDugmesi(app, "desi-denetimi", () => csv, "Fark listesi (Excel / CSV)")),
            ozetKartlari,
            UiBuilder.Kart(UiBuilder.Tablo([new TabloSutunu("Kargo firması", false, "1.5*"), new TabloSutunu("Paket", true), new TabloSutunu("Paket başı kargo", true), new TabloSutunu("Desi farkı olan", true), new TabloSutunu("Fazla ödeme", true)], ozetSatir, bos: "Bu dönemde kargolanan paket yok."), "Kargo firmasına göre"),
            UiBuilder.Kart(UiBuilder.Tablo([new TabloSutunu("Sipariş", false, "1.8*"), new TabloSutunu("Kargo", false, "1.2*"), new TabloSutunu("Beklenen desi", true), new TabloSutunu("Faturalanan", true), new TabloSutunu("Fark", true), new TabloSutunu("Ödenen", true), new TabloSutunu("Fazla ödeme", true)], satir, siraSec: gsd ? (Action<int>?)(i => Gezgin.Ac("siparis", farkIdler[i])) : null, bos: "Faturalanan desisi beklenenden 1'den fazla büyük paket yok."), "Desi farkı olan paketler"),
            PkArayuz.Aciklama("Beklenen desi = Σ adet × ürün kartındaki ücretli desi. Faturalanan desi kargo faturasından ya da sipariş raporundan girilir. Fazla ödeme = tarife(faturalanan desi) − tarife(beklenen desi). Farklı ölçülen ürünlerin kartındaki ölçüleri kontrol edin ya da kargo firmasına itiraz edin.")));
    }

    // ================================================================ ORTAK : ÖDEME TAKVİMİ ===================

    public static object BeklenenOdemeler(Uygulama app, SayfaBaglami b)
    {
        Database db = app.Db;
        string bugun = Formatting.Bugun();
        // The window in days comes from saved state, defaults to 30 when the value is not numeric,
        // and is clamped to 7–90. A saved "120" gives 90 and "3" gives 7.
        int gun = (int)Math.Max(7, Math.Min(90, Cevir.SayisalMi(PkRapor.GetState("beklenen-odemeler", "gun")) ? Cevir.Tam(PkRapor.GetState("beklenen-odemeler", "gun")) : 30));
        string son = Formatting.TarihEkle(bugun, gun, "day");
        // Selects delivered orders whose settlement is still pending and whose expected payment
        // falls between today and today plus the window. They are grouped by day and store in date
        // order.
        List<Kayit> gelecek = db.Satirlar("SELECT `beklenen_odeme`, `magaza_id`, COUNT(*) AS adet, SUM(`beklenen_hakedis`) AS tutar FROM `siparis` WHERE `durum` = 'teslim_edildi' AND `hakedis_durumu` = 'bekliyor' AND `beklenen_odeme` >= ? AND `beklenen_odeme` <= ? GROUP BY `beklenen_odeme`, `magaza_id` ORDER BY `beklenen_odeme`", bugun, son);
        // Overdue means an expected payment earlier than three days before today, oldest first.
        // The 300-row limit also caps the overdue total and count.
        List<Kayit> geciken = db.Satirlar("SELECT * FROM `siparis` WHERE `durum` = 'teslim_edildi' AND `hakedis_durumu` = 'bekliyor' AND `beklenen_odeme` < ? ORDER BY `beklenen_odeme` LIMIT 300", Formatting.TarihEkle(bugun, -3, "day"));
        // Counts and sums the settlements of orders still in cargo. An empty Kayit stands in when
        // no row comes back.
        Kayit yolda = db.Satir("SELECT COUNT(*) AS adet, COALESCE(SUM(`beklenen_hakedis`),0) AS tutar FROM `siparis` WHERE `durum` = 'kargoya_verildi'") ?? new Kayit();
        decimal toplam = 0; OrderedDictionary<string, decimal> gunluk = new(StringComparer.Ordinal);
        List<object[]> satir = [];
        // gunluk is keyed by the formatted date, so two stores paying on the same day merge into
        // one chart bar while keeping separate table rows. A weekday label is added only when the
        // date parses.
        foreach (Kayit r in gelecek) { decimal t = OrderHelpers.F(r["tutar"]); toplam += t; string g = Formatting.TarihBicim(r["beklenen_odeme"]); gunluk[g] = (gunluk.TryGetValue(g, out decimal onceki) ? onceki : 0) + t; satir.Add([PkArayuz.IkiSatir(g, Cevir.Tarih(r["beklenen_odeme"]) is { } dg ? Formatting.GunAdi(Formatting.IsoGun(dg)) : null), app.GorunumAdi("magaza", r.Tam("magaza_id")), Formatting.SayiBicim(r["adet"], 0), PkArayuz.Kalin(Formatting.ParaBicim(t))]); }
        decimal geciktirmis = 0;
        List<object[]> gecinceSatir = [];
        // The delay is the absolute day difference between today and the expected payment date.
        foreach (Kayit r in geciken) { geciktirmis += OrderHelpers.F(r["beklenen_hakedis"]); int dG = Math.Abs(Formatting.GunFarki(bugun, r["beklenen_odeme"])); gecinceSatir.Add([r.Metin("siparis_no"), app.GorunumAdi("magaza", r.Tam("magaza_id")), Formatting.TarihBicim(r["teslim_tarihi"]), PkArayuz.Kalin(Formatting.TarihBicim(r["beklenen_odeme"]), "DangerBrush"), dG + " gün", PkArayuz.Kalin(Formatting.ParaBicim(r["beklenen_hakedis"]))]); }

        SecimAlani sec = PkArayuz.Secim(new[] { 7, 14, 30, 60, 90 }.Select(x => new SecimOgesi(x.ToString(Inv), x + " gün")), gun.ToString(Inv), null, genislik: 140);
        // A null selection or the current value is ignored. Otherwise the new window is saved
        // before b.Yenile is called, so the refresh reads it.
        sec.Degisti += (_, _) => { string? s2 = sec.SeciliDeger; if (s2 is null || s2 == gun.ToString(Inv)) return; PkRapor.SetStates("beklenen-odemeler", ("gun", s2)); b.Yenile(); };
        bool gsd = app.Kimlik.Izin("siparis", "oku");
        Yigin govde = UiBuilder.Dikey(16, PkArayuz.FiltreCubugu(PkArayuz.Etiket("Süre"), sec), UiBuilder.Izgara([UiBuilder.Istatistik("Önümüzdeki " + gun + " gün beklenen", Formatting.ParaBicim(toplam), "cuzdan", "yesil"),
            UiBuilder.Istatistik("Teslimat bekleyen (kargoda)", Formatting.ParaBicim(yolda["tutar"]), "kamyon", "mavi", Formatting.SayiBicim(yolda["adet"], 0) + " sipariş"),
            UiBuilder.Istatistik("Vadesi geçmiş, ödenmemiş", Formatting.ParaBicim(geciktirmis), "uyari", "kirmizi", geciken.Count + " sipariş")], 3, 16, 200));
        // The chart appears only when there is data. It shows the first 24 days, which are the
        // earliest because entries were added in ascending date order.
        if (gunluk.Count > 0) govde.Children.Add(UiBuilder.Kart(UiBuilder.CubukGrafik(gunluk.Take(24).Select(kv => (kv.Key, (double)kv.Value)), "para", 170, "ana"), "Günlere göre beklenen hakediş"));
        govde.Children.Add(UiBuilder.Kart(UiBuilder.Tablo([new TabloSutunu("Beklenen ödeme", false, "1.2*"), new TabloSutunu("Mağaza", false, "1.6*"), new TabloSutunu("Sipariş", true), new TabloSutunu("Tutar", true)], satir, bos: "Bu süre içinde beklenen ödeme yok."), "Ödeme takvimi"));
        // Rows are built in the same order as geciken, so a click on row i opens geciken[i].
        govde.Children.Add(UiBuilder.Kart(UiBuilder.Tablo([new TabloSutunu("Sipariş", false, "1.3*"), new TabloSutunu("Mağaza", false, "1.5*"), new TabloSutunu("Teslim", false), new TabloSutunu("Beklenen ödeme", false), new TabloSutunu("Gecikme", true), new TabloSutunu("Tutar", true)], gecinceSatir, siraSec: gsd ? (Action<int>?)(i => Gezgin.Ac("siparis", geciken[i].Id)) : null, bos: "Vadesi 3 günden fazla geçmiş ödenmemiş sipariş yok."), "Vadesi geçmiş ödemeler"));
        govde.Children.Add(PkArayuz.Aciklama("Beklenen ödeme = teslim tarihi + mağazanın ödeme vadesi. Tutar, kesintiler (KDV'li komisyon, kargo, hizmet bedeli ve stopaj) düşülmüş beklenen hakediştir. Hakediş ekstresi içe aktarılıp eşleşen siparişler \"ödendi\" olur."));
        return new SayfaIcerigi(govde);
    }
}
