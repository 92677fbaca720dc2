using System.Collections.Concurrent;
using System.Globalization;
using CY.Veri;

namespace PazarKarPro;

// The second half of the business core: stock, purchases, returns, invoices, settlements, ads,
// questions and the report data. Derived columns are written with Db.Guncelle, which runs no
// hooks, so one hook never sets off another in a loop.
public static partial class OrderHelpers
{
    #region | F. Stok
    // Ids a before-hook captures for the matching after-hook. Keys carry the record id, so tests
    // running in parallel do not collide.
    static readonly ConcurrentDictionary<string, List<long>> oncekiler = new(StringComparer.Ordinal);

    /// <summary>With ids: stores them under the key. With null: takes them back out (empty if none).</summary>
    public static List<long> OncekiUrunler(string anahtar, IEnumerable<long>? urunler)
    {
        if (urunler is null) return oncekiler.TryRemove(anahtar, out var liste) ? liste : [];
        return oncekiler[anahtar] = urunler.Where(x => x > 0).Distinct().ToList();
    }

    /// <summary>
    /// Deletes a document's automatic movements straight in the database (the movement delete hook
    /// refuses them) and returns the products they touched. A purchase's receipt also leaves the
    /// average cost. Stock itself is refreshed by the caller.
    /// </summary>
    public static List<long> HareketSil(Uygulama app, string kaynakTur, long kaynakId)
    {
        var silinen = app.Db.Satirlar("SELECT `urun_id`, `miktar`, `birim_maliyet` FROM `stok_hareket` WHERE `kaynak_tur` = ? AND `kaynak_id` = ?", kaynakTur, kaynakId);
        app.Db.Calistir("DELETE FROM `stok_hareket` WHERE `kaynak_tur` = ? AND `kaynak_id` = ?", kaynakTur, kaynakId);
        if (kaynakTur == "alis") OrtalamaMaliyet(app, silinen, kaynakId, geriAl: true);
        return silinen.Select(h => h.Tam("urun_id")).Distinct().ToList();
    }

    /// <summary>
    /// Physical stock is the sum of the movements; open (unshipped) orders reserve. When costs may
    /// have changed, the products' listings are recomputed, since their prices follow the cost.
    /// </summary>
    public static void StokYenile(Uygulama app, IEnumerable<long> urunIdleri, bool maliyetYenile = true)
    {
        string acik = string.Join(", ", Acik.Select(_ => "?"));
        foreach (var id in urunIdleri.Where(x => x > 0).Distinct())
        {
            long fiziksel = app.Db.DegerTam("SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` WHERE `urun_id` = ?", id);
            long rezerve = app.Db.DegerTam("SELECT COALESCE(SUM(k.`adet`),0) FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` "
                + $"WHERE k.`urun_id` = ? AND s.`durum` IN ({acik})", [id, .. Acik]);
            app.Db.Guncelle("urun", new Kayit { ["fiziksel_stok"] = fiziksel, ["rezerve_stok"] = rezerve, ["kullanilabilir_stok"] = fiziksel - rezerve }, id);
            if (maliyetYenile) IlanlariHesapla(app, " WHERE `urun_id` = ?", id);
        }
    }

    /// <summary>Outbound kinds are stored negative and inbound ones positive whatever sign was typed
    /// (the demo books breakage as +1); a count difference keeps its sign.</summary>
    public static void StokHareketOnce(Kayit h, Kayit? eski)
    {
        long miktar = Math.Abs(h.Tam("miktar"));
        if (h.Metin("tur") is "fire" or "satis") h["miktar"] = -miktar;
        else if (h.Metin("tur") is "acilis" or "alis" or "iade") h["miktar"] = miktar;
        if (h.Bos("tarih")) h["tarih"] = Formatting.Simdi();
    }

    public static void StokHareketSonra(Uygulama app, Kayit h, Kayit? eski)
        => StokYenile(app, [h.Tam("urun_id"), eski?.Tam("urun_id") ?? 0], false);

    // Brings a document's automatic movements in line with what it should have. Matching rows are
    // left alone, so re-saving a received purchase neither rewrites nor re-averages anything, and a
    // shipped order posts nothing twice. A sale matches on product and quantity alone: it keeps the
    // cost and time it was posted with. Returns the products of removed movements.
    static List<long> HareketEsitle(Uygulama app, string kaynakTur, long kaynakId, List<Kayit> istenen)
    {
        var mevcut = app.Db.Satirlar("SELECT `urun_id`, `miktar`, `birim_maliyet`, `tarih` FROM `stok_hareket` WHERE `kaynak_tur` = ? AND `kaynak_id` = ? ORDER BY `id`", kaynakTur, kaynakId);
        if (mevcut.Count == istenen.Count && mevcut.Zip(istenen).All(p => p.First.Tam("urun_id") == p.Second.Tam("urun_id")
                && p.First.Tam("miktar") == p.Second.Tam("miktar") && (kaynakTur == "siparis"
                    || F(p.First["birim_maliyet"]) == F(p.Second["birim_maliyet"]) && Ilk10(p.First["tarih"]) == Ilk10(p.Second["tarih"]))))
            return [];
        var silinen = HareketSil(app, kaynakTur, kaynakId);
        foreach (var h in istenen)
        {
            h["kaynak_tur"] = kaynakTur;
            h["kaynak_id"] = kaynakId;
            app.Kaydet("stok_hareket", h, secenekler: KaydetSecenek.DenetimsizSecenek);
        }
        if (kaynakTur == "alis") OrtalamaMaliyet(app, istenen, kaynakId, geriAl: false);
        return silinen;
    }

    // A movement dated on its document's day; today's gets the current time.
    static string HareketZamani(object? gun) => Ilk10(gun) is { } g && g != Formatting.Bugun() ? g + " 00:00:00" : Formatting.Simdi();

    // Weighted average cost: q units received at landed cost c on top of S units at cost a give
    // (S·a + q·c)/(S + q). S is the stock without this purchase (negative counts as 0); stock of
    // unknown cost does not dilute. Taking a receipt back (its movements already deleted) leaves
    // the weighted average of the inbound costed movements that remain, whatever was sold since.
    static void OrtalamaMaliyet(Uygulama app, List<Kayit> hareketler, long alisId, bool geriAl)
    {
        foreach (var g in hareketler.GroupBy(h => h.Tam("urun_id")))
        {
            decimal q = g.Sum(h => F(h["miktar"])), tutar = g.Sum(h => F(h["miktar"]) * F(h["birim_maliyet"]));
            if (q <= 0) continue;
            decimal yeni;
            if (geriAl)
                yeni = app.Db.DegerOndalik("SELECT SUM(`miktar` * `birim_maliyet`) / SUM(`miktar`) FROM `stok_hareket` "
                    + "WHERE `urun_id` = ? AND `miktar` > 0 AND `birim_maliyet` > 0", g.Key);
            else
            {
                decimal a = app.Db.DegerOndalik("SELECT `alis_maliyeti` FROM `urun` WHERE `id` = ?", g.Key);
                decimal s = a <= 0 ? 0 : Math.Max(0, app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` "
                    + "WHERE `urun_id` = ? AND NOT (COALESCE(`kaynak_tur`,'') = 'alis' AND `kaynak_id` = ?)", g.Key, alisId));
                yeni = (s * a + tutar) / (s + q);
            }
            if (yeni > 0) app.Db.Guncelle("urun", new Kayit { ["alis_maliyeti"] = Y(yeni) }, g.Key);
        }
    }

    public sealed record StokAnalizi(long Satis30, decimal Gunluk, decimal? StokGun, string? Tukenme, long Tedarik, long Yolda,
        long Oneri, bool Kritik, bool Olu);

    /// <summary>Sales pace, days of stock, and the reorder suggestion of one product.</summary>
    public static StokAnalizi StokAnaliziYap(Uygulama app, Kayit urun)
    {
        const string satis = "SELECT COALESCE(SUM(k.`adet` - COALESCE(k.`iade_adet`,0)),0) FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` "
            + "WHERE k.`urun_id` = ? AND s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ?";
        long satis30 = app.Db.DegerTam(satis, urun.Id, TarihSaat(Saat.Simdi.AddDays(-30)));
        bool olu = urun.Tam("fiziksel_stok") > 0 && app.Db.DegerTam(satis, urun.Id, TarihSaat(Saat.Simdi.AddDays(-90))) <= 0;
        long kullanilabilir = urun.Tam("kullanilabilir_stok");
        decimal gunluk = satis30 / 30m;
        decimal? stokGun = gunluk > 0 ? Y(kullanilabilir / gunluk, 1) : null;
        long tedarik = app.Db.DegerTam("SELECT `tedarik_suresi_gun` FROM `tedarikci` WHERE `id` = ?", urun.Tam("tedarikci_id"));
        long yolda = app.Db.DegerTam("SELECT COALESCE(SUM(k.`miktar`),0) FROM `alis_kalem` k JOIN `alis` a ON a.`id` = k.`alis_id` "
            + "WHERE k.`urun_id` = ? AND a.`durum` IN ('siparis_verildi', 'yolda')", urun.Id);
        // Texts of the stock report: suggest when days of stock ≤ lead time + margin or available ≤
        // critical; suggested = daily average × (lead time + 30) − available − on the way.
        bool kritik = stokGun <= tedarik + app.SektorAyarTam("kritik_gun_payi", 7) || kullanilabilir <= urun.Tam("kritik_stok");
        long oneri = kritik ? (long)Math.Max(0, Math.Ceiling(gunluk * (tedarik + 30) - kullanilabilir - yolda)) : 0;
        string? tukenme = stokGun is { } g ? Gun(Saat.Bugun.AddDays((double)Math.Clamp(g, 0, 3650))) : null;
        return new StokAnalizi(satis30, gunluk, stokGun, tukenme, tedarik, yolda, oneri, kritik, olu);
    }
    #endregion

    #region | G. Alışlar
    public static void AlisOnce(Uygulama app, Kayit a, Kayit? eski)
    {
        // The after-hook reads these back so a product dropped from the purchase is recomputed too.
        if (eski != null) OncekiUrunler("alis#" + eski.Id, app.Db.KolonTam("SELECT `urun_id` FROM `alis_kalem` WHERE `alis_id` = ?", eski.Id));
        if (eski == null && a.Bos("alis_no")) a["alis_no"] = BelgeNo(app, "alis", "AL");
        if (a.Metin("durum") == "teslim_alindi" && a.Bos("teslim_tarihi")) a["teslim_tarihi"] = Formatting.Bugun();
        long vade = app.Db.DegerTam("SELECT `odeme_vadesi_gun` FROM `tedarikci` WHERE `id` = ?", a.Tam("tedarikci_id"));
        a["odeme_vadesi"] = Ilk10(a["tarih"]) is { } tarih ? Formatting.TarihEkle(tarih, (int)vade) : null;
    }

    /// <summary>
    /// Totals (the extra cost is not invoiced by the supplier, so it stays out of them), stock
    /// movements that exist only while received, at landed cost, and the weighted average cost.
    /// </summary>
    public static void AlisEsitle(Uygulama app, Kayit a, IEnumerable<long>? oncekiUrunler)
    {
        var kalemler = app.Db.Satirlar("SELECT * FROM `alis_kalem` WHERE `alis_id` = ? ORDER BY `id`", a.Id);
        decimal ara = 0, kdv = 0;
        foreach (var k in kalemler)
        {
            decimal tutar = Y(F(k["miktar"]) * F(k["birim_fiyat"]));
            app.Db.Guncelle("alis_kalem", new Kayit { ["tutar"] = tutar }, k.Id);
            k["tutar"] = tutar;
            ara += tutar;
            kdv += Y(tutar * F(k["kdv_orani"]) / 100);
        }
        app.Db.Guncelle("alis", new Kayit { ["ara_toplam"] = ara, ["kdv_toplam"] = kdv, ["genel_toplam"] = ara + kdv }, a.Id);

        // The extra cost (freight, customs) is spread over the lines by value into the unit cost.
        decimal ek = F(a["ek_maliyet"]);
        string zaman = HareketZamani(BosNull(a["teslim_tarihi"]) ?? a["tarih"]);
        List<Kayit> istenen = a.Metin("durum") != "teslim_alindi" ? [] : kalemler.Where(k => k.Tam("urun_id") > 0 && k.Tam("miktar") > 0)
            .Select(k => new Kayit
            {
                ["urun_id"] = k.Tam("urun_id"), ["tur"] = "alis", ["miktar"] = k.Tam("miktar"), ["tarih"] = zaman, ["kaynak_no"] = a["alis_no"],
                ["birim_maliyet"] = Y(F(k["birim_fiyat"]) + (ara > 0 ? ek * F(k["tutar"]) / ara / k.Tam("miktar") : 0)),
            }).ToList();
        var silinen = HareketEsitle(app, "alis", a.Id, istenen);
        StokYenile(app, [.. kalemler.Select(k => k.Tam("urun_id")), .. silinen, .. oncekiUrunler ?? []]);
    }

    // A readable document number for the printouts, from the next row id.
    static string BelgeNo(Uygulama app, string tablo, string onek)
        => onek + "-" + app.Db.DegerTam($"SELECT COALESCE(MAX(`id`),0) + 1 FROM `{tablo}`").ToString("000000", CultureInfo.InvariantCulture);
    #endregion

    #region | H. İadeler
    public static void IadeOnce(Uygulama app, Kayit i, Kayit? eski)
    {
        if (eski != null) OncekiUrunler("iade#" + eski.Id, [eski.Tam("urun_id")]);
        if (eski == null && i.Bos("iade_no")) i["iade_no"] = BelgeNo(app, "iade", "IA");
        var kalem = IadeKalemi(app, i.Tam("siparis_id"), i.Tam("urun_id"));
        long siparisAdet = kalem?.Tam("adet") ?? 0, adet = i.Tam("adet");
        // Returns of a product may not add up to more than the order holds; rejected ones don't count.
        if (i.Metin("durum") != "reddedildi")
        {
            long diger = app.Db.DegerTam("SELECT COALESCE(SUM(`adet`),0) FROM `iade` WHERE `siparis_id` = ? AND `urun_id` = ? "
                + "AND COALESCE(`durum`,'') <> 'reddedildi' AND `id` <> ?", i.Tam("siparis_id"), i.Tam("urun_id"), eski?.Id ?? 0);
            if (diger + adet > siparisAdet)
                throw new Hata($"İade adedi sipariş adedini aşıyor: siparişte {siparisAdet}, önceki iadeler {diger}, bu iade {adet} adet.");
        }

        var urun = Satir(app, "urun", i.Tam("urun_id"));
        i["uyari"] = urun?.Tam("cayma_istisnasi") == 1 && i.Metin("neden") == "vazgecti"
            ? "Ürün cayma hakkı istisnası kapsamında; \"vazgeçti\" nedenli iadeyi kabul zorunluluğu yok." : null;
        i["cayma_son"] = Ilk10(Satir(app, "siparis", i.Tam("siparis_id"))?["teslim_tarihi"]) is { } teslim
            ? Formatting.TarihEkle(teslim, (int)app.SektorAyarTam("cayma_gun", 14)) : null;

        // The order's shipping and fee shares of the returned part, packaging, return shipping, and
        // the goods themselves when they cannot be sold again (same rows as the return's panel).
        decimal oran = siparisAdet > 0 ? Math.Min(1m, (decimal)adet / siparisAdet) : 0;
        bool kayip = !StogaDoner(i);
        i["iade_maliyeti"] = Y((F(kalem?["kargo_payi"]) + F(kalem?["hizmet_payi"])) * oran + adet * F(kalem?["paketleme_maliyeti"])
            + F(i["donus_kargo"]) + (kayip ? adet * F(kalem?["birim_maliyet"]) : 0));
    }

    /// <summary>A sound return received or approved with "stoğa al" goes back into stock; the order's
    /// profit and status follow.</summary>
    public static void IadeEsitle(Uygulama app, Kayit i, IEnumerable<long>? oncekiUrunler)
    {
        List<Kayit> istenen = [];
        if (i.Tam("stoga_al") == 1 && Varsayilan(i["urun_durumu"], "saglam") == "saglam" && i.Metin("durum") is "teslim_alindi" or "onaylandi" && i.Tam("adet") > 0)
            istenen.Add(new Kayit
            {
                ["urun_id"] = i.Tam("urun_id"), ["tur"] = "iade", ["miktar"] = i.Tam("adet"), ["tarih"] = HareketZamani(i["depoya_ulasma"]),
                ["birim_maliyet"] = IadeKalemi(app, i.Tam("siparis_id"), i.Tam("urun_id"))?["birim_maliyet"], ["kaynak_no"] = i["iade_no"],
            });
        var silinen = HareketEsitle(app, "iade", i.Id, istenen);
        StokYenile(app, [i.Tam("urun_id"), .. silinen, .. oncekiUrunler ?? []], false);
        SiparisHesapla(app, i.Tam("siparis_id"));
        SiparisIadeDurumu(app, i.Tam("siparis_id"));
    }

    /// <summary>A sound return marked "stoğa al": its units go back on the shelf, so their cost is not lost.</summary>
    static bool StogaDoner(Kayit iade) => Varsayilan(iade["urun_durumu"], "saglam") == "saglam" && iade.Tam("stoga_al") != 0;

    /// <summary>The order's lines of the product taken together: quantity and shares summed, unit cost and packaging per unit.</summary>
    public static Kayit? IadeKalemi(Uygulama app, long siparisId, long urunId)
        => app.Db.Satir("SELECT SUM(`adet`) AS `adet`, SUM(`kargo_payi`) AS `kargo_payi`, SUM(`hizmet_payi`) AS `hizmet_payi`, "
            + "SUM(`adet` * `birim_maliyet`) / SUM(`adet`) AS `birim_maliyet`, SUM(`adet` * `paketleme_maliyeti`) / SUM(`adet`) AS `paketleme_maliyeti` "
            + "FROM `siparis_kalem` WHERE `siparis_id` = ? AND `urun_id` = ? GROUP BY `urun_id`", siparisId, urunId);

    /// <summary>Returned / sold units over the last 90 days, in percent; null when nothing sold.</summary>
    public static decimal? IadeOrani(Uygulama app, long urunId)
    {
        var r = app.Db.Satir("SELECT SUM(k.`adet`) AS adet, SUM(k.`iade_adet`) AS iade FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` "
            + "WHERE k.`urun_id` = ? AND s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ?", urunId, TarihSaat(Saat.Simdi.AddDays(-90)));
        decimal satilan = F(r?["adet"]);
        return satilan > 0 ? Y(F(r?["iade"]) / satilan * 100) : null;
    }
    #endregion

    #region | I. Faturalar
    static string Rakamlar(string? no) => new((no ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>A 10-digit tax number (VKN) is an e-Fatura buyer; anyone else gets e-Arşiv.</summary>
    public static string FaturaTuru(string? tcknVkn) => Rakamlar(tcknVkn).Length == 10 ? "e_fatura" : "e_arsiv";

    /// <summary>The buyer's number on the invoice; buyers without one are e-Arşiv "11111111111".</summary>
    public static string AliciNo(string? tcknVkn) => Rakamlar(tcknVkn) is { Length: 10 or 11 } no ? no : "11111111111";

    /// <summary>
    /// A draft invoice of the order, one line per order line at VAT-excluded prices; its type comes
    /// from FaturaOnce, its amounts and totals from the definition's formulas.
    /// </summary>
    public static long FaturaTaslakOlustur(Uygulama app, long siparisId)
    {
        var s = Satir(app, "siparis", siparisId) ?? throw new Hata("Sipariş bulunamadı.");
        var kalemler = new List<Kayit>();
        foreach (var k in app.Kalemler("siparis", siparisId))
        {
            decimal adet = k.Tam("adet"), kdv = F(k["kdv_orani"]);
            decimal tutar = Y(Y(adet * F(k["birim_fiyat"]) - F(k["indirim"])) / (1 + kdv / 100));
            kalemler.Add(new Kayit
            {
                ["aciklama"] = Satir(app, "urun", k.Tam("urun_id"))?.Metin("ad") ?? "", ["miktar"] = adet,
                ["birim_fiyat"] = adet > 0 ? Y(tutar / adet) : tutar, ["kdv_orani"] = kdv,
            });
        }
        static string Birlestir(string ayrac, params string[] parcalar) => string.Join(ayrac, parcalar.Where(p => p.Length > 0));
        bool kurumsal = s.Metin("fatura_tipi") == "kurumsal" && !s.Bos("sirket_unvani");
        return app.Kaydet("fatura", new Kayit
        {
            ["siparis_id"] = siparisId, ["durum"] = "taslak", ["fatura_tarihi"] = Formatting.Bugun(),
            ["alici_unvan"] = kurumsal ? s.Metin("sirket_unvani") : s.Metin("musteri_adi"), ["tckn_vkn"] = BosNull(s["tckn_vkn"]),
            ["vergi_dairesi"] = BosNull(s["vergi_dairesi"]), ["eposta"] = BosNull(s["eposta"]),
            ["adres"] = Birlestir(" ", s.Metin("adres"), Birlestir("/", s.Metin("ilce"), s.Metin("il"))),
        }, kalemler: kalemler, secenekler: KaydetSecenek.SessizSecenek);
    }

    public static void FaturaOnce(Uygulama app, Kayit f, Kayit? eski)
    {
        if (f.Bos("tur")) f["tur"] = FaturaTuru(f.MetinVeyaNull("tckn_vkn"));
        // The real invoice is issued by the integrator; "kesildi" needs its number or ETTN.
        if (f.Metin("durum") == "kesildi" && f.Bos("ettn") && f.Bos("resmi_no"))
            throw new Hata("Fatura \"kesildi\" yapılmadan önce entegratördeki fatura numarasını ya da ETTN'yi girin.");
        if (eski == null && f.Bos("fatura_no")) f["fatura_no"] = BelgeNo(app, "fatura", "TSL");
    }
    #endregion

    #region | J. Hakedişler
    /// <summary>
    /// Matches the statement's lines to the store's orders by order number, then compares what was
    /// paid (or the statement total) with the matched orders' expected payouts.
    /// </summary>
    public static void HakedisHesapla(Uygulama app, long hakedisId)
    {
        var h = Satir(app, "hakedis", hakedisId);
        if (h is null) return;
        var kalemler = app.Db.Satirlar("SELECT * FROM `hakedis_kalem` WHERE `hakedis_id` = ? ORDER BY `id`", hakedisId);
        // Orders matched before are revisited too, in case an edit left them unmatched.
        var siparisler = kalemler.Select(k => k.Tam("siparis_id")).Where(x => x > 0).ToHashSet();
        var eslesen = new HashSet<long>();
        foreach (var k in kalemler)
        {
            long sid = BosNull(k["siparis_no"]) is { } no
                ? app.Db.DegerTam("SELECT `id` FROM `siparis` WHERE `siparis_no` = ? AND `magaza_id` = ? ORDER BY `id` LIMIT 1", no, h.Tam("magaza_id")) : 0;
            if (sid > 0) eslesen.Add(sid);
            app.Db.Guncelle("hakedis_kalem", new Kayit { ["siparis_id"] = sid > 0 ? sid : null, ["eslesme"] = sid > 0 ? "eslesti" : "eslesmedi" }, k.Id);
        }
        decimal ekstre = kalemler.Sum(k => F(k["tutar"]));
        decimal beklenen = eslesen.Sum(sid => F(Satir(app, "siparis", sid)?["beklenen_hakedis"]));
        decimal fark = Y((h["odenen_tutar"] is null ? ekstre : F(h["odenen_tutar"])) - beklenen);
        // A difference over 1 TL is flagged; once it is gone, a stale flag goes back to waiting.
        string durum = Math.Abs(fark) > 1 ? "fark_var" : h.Metin("durum") is "fark_var" or "" ? "bekliyor" : h.Metin("durum");
        app.Db.Guncelle("hakedis", new Kayit { ["ekstre_toplam"] = Y(ekstre), ["eslesen_siparis"] = eslesen.Count, ["beklenen_tutar"] = Y(beklenen), ["fark"] = fark, ["durum"] = durum }, hakedisId);
        foreach (var sid in siparisler.Union(eslesen)) SiparisHakedisDurumu(app, sid);
    }

    // An order's payout status: everything paid for it on any statement against its expected
    // payout. With no statement line left it waits again, and actuals no longer backed by a
    // statement give way to the estimate.
    static void SiparisHakedisDurumu(Uygulama app, long siparisId)
    {
        var s = Satir(app, "siparis", siparisId);
        if (s is null) return;
        var r = app.Db.Satir("SELECT COUNT(*) AS n, SUM(`tutar`) AS t FROM `hakedis_kalem` WHERE `siparis_id` = ?", siparisId);
        bool yok = r?.Tam("n") is null or 0, tahmineDon = yok && s.Metin("kar_durumu") == "gerceklesen";
        var yama = new Kayit { ["hakedis_durumu"] = yok ? "bekliyor" : Math.Abs(F(r!["t"]) - F(s["beklenen_hakedis"])) > 1 ? "fark_var" : "odendi" };
        if (tahmineDon) yama["kar_durumu"] = "tahmini";
        app.Db.Guncelle("siparis", yama, siparisId);
        if (tahmineDon) SiparisHesapla(app, siparisId);
    }

    /// <summary>
    /// Replaces the matched orders' estimated commission, shipping, service fee and withholding by
    /// the statement amounts (VAT separated) and marks them and the statement paid. Returns the
    /// number of orders updated.
    /// </summary>
    public static int HakedisGerceklesenUygula(Uygulama app, long hakedisId)
    {
        var siparisler = app.Db.KolonTam("SELECT DISTINCT `siparis_id` FROM `hakedis_kalem` WHERE `hakedis_id` = ? AND `siparis_id` IS NOT NULL", hakedisId);
        var guncellenen = new List<long>();
        foreach (var sid in siparisler)
        {
            var s = Satir(app, "siparis", sid);
            if (s is null) continue;
            var m = Satir(app, "magaza", s.Tam("magaza_id"));
            // Every statement line of the order counts, as on the reconciliation page.
            var tur = app.Db.Satirlar("SELECT `islem_tur`, SUM(`tutar`) AS t FROM `hakedis_kalem` WHERE `siparis_id` = ? GROUP BY `islem_tur`", sid)
                .ToDictionary(r => r.Metin("islem_tur"), r => F(r["t"]));
            var gercek = new Kayit { ["kar_durumu"] = "gerceklesen" };
            if (tur.ContainsKey("komisyon") || tur.ContainsKey("komisyon_iadesi"))
                gercek["toplam_komisyon"] = Y(-(tur.GetValueOrDefault("komisyon") + tur.GetValueOrDefault("komisyon_iadesi")) / KdvCarpani(m, "komisyon_kdv_orani"));
            // Return shipping is charged on kargo lines as well; the order keeps it in iade_gideri.
            if (tur.TryGetValue("kargo", out var kargo))
                gercek["toplam_kargo"] = Y(-kargo / KdvCarpani(m, "kargo_kdv_orani") - F(s["iade_gideri"]));
            if (tur.TryGetValue("hizmet_bedeli", out var hizmet)) gercek["toplam_hizmet"] = Y(-hizmet / HizmetKdvCarpani(app));
            if (tur.TryGetValue("stopaj", out var stopaj)) gercek["toplam_stopaj"] = Y(-stopaj);
            app.Db.Guncelle("siparis", gercek, sid);
            // The profit engine keeps actual deductions of a "gerceklesen" order and recomputes the rest.
            SiparisHesapla(app, sid);
            guncellenen.Add(sid);
        }
        HakedisHesapla(app, hakedisId);
        foreach (var sid in guncellenen) app.Db.Guncelle("siparis", new Kayit { ["hakedis_durumu"] = "odendi" }, sid);
        app.Db.Guncelle("hakedis", new Kayit { ["durum"] = "odendi" }, hakedisId);
        return guncellenen.Count;
    }

    public static void HakedisSilOnce(Uygulama app, Kayit h)
        => OncekiUrunler("hakedis_sil#" + h.Id, app.Db.KolonTam("SELECT DISTINCT `siparis_id` FROM `hakedis_kalem` WHERE `hakedis_id` = ? AND `siparis_id` IS NOT NULL", h.Id));

    public static void HakedisSilSonra(Uygulama app, Kayit h)
    {
        foreach (var sid in OncekiUrunler("hakedis_sil#" + h.Id, null)) SiparisHakedisDurumu(app, sid);
    }
    #endregion

    #region | K. Reklam
    /// <summary>
    /// Spreads the store's ad spend of one day over that day's orders by gross amount; the profit
    /// engine shares each order's part over its lines. With no sale that day the spend stays
    /// undistributed. haric is an order being deleted: it takes no part.
    /// </summary>
    public static void ReklamDagit(Uygulama app, long magazaId, string tarih, long haric = 0)
    {
        if (magazaId <= 0 || Ilk10(tarih) is not { } gun) return;
        decimal harcama = app.Db.DegerOndalik("SELECT COALESCE(SUM(`harcama`),0) FROM `reklam` WHERE `magaza_id` = ? AND `tarih` = ?", magazaId, gun);
        var siparisler = app.Db.Satirlar("SELECT `id`, `durum`, `toplam_brut`, `toplam_reklam` FROM `siparis` WHERE `magaza_id` = ? "
            + "AND `siparis_tarihi` >= ? AND `siparis_tarihi` <= ? AND `id` <> ? ORDER BY `id`", magazaId, gun + " 00:00:00", gun + " 23:59:59", haric);
        var aktif = siparisler.Where(s => s.Metin("durum") != "iptal" && F(s["toplam_brut"]) > 0).ToList();
        var paylar = aktif.Zip(Dagit(harcama, [.. aktif.Select(s => F(s["toplam_brut"]))])).ToDictionary(x => x.First.Id, x => x.Second);
        foreach (var s in siparisler)
        {
            decimal pay = paylar.GetValueOrDefault(s.Id);
            if (Math.Abs(pay - F(s["toplam_reklam"])) < 0.005m) continue;
            app.Db.Guncelle("siparis", new Kayit { ["toplam_reklam"] = pay }, s.Id);
            SiparisHesapla(app, s.Id);
        }
        foreach (var r in app.Db.Satirlar("SELECT `id`, `harcama`, `reklam_cirosu` FROM `reklam` WHERE `magaza_id` = ? AND `tarih` = ?", magazaId, gun))
        {
            decimal h = F(r["harcama"]);
            app.Db.Guncelle("reklam", new Kayit { ["dagitilan"] = aktif.Count > 0 ? h : 0, ["roas"] = h > 0 ? Y(F(r["reklam_cirosu"]) / h) : null }, r.Id);
        }
    }
    #endregion

    #region | L. Müşteri soruları
    // Marketplaces expect an answer within a day; past this the question's row turns red.
    const int YanitSuresiSaat = 24;

    public static void SoruOnce(Uygulama app, Kayit q, Kayit? eski)
    {
        q["yanit_son"] = Cevir.Tarih(q["soru_tarihi"]) is { } soru ? TarihSaat(soru.AddHours(YanitSuresiSaat)) : null;
        // A written answer leaves the open states: sent once it has a time, otherwise a draft.
        if (!q.Bos("yanit") && q.Metin("durum") is "yeni" or "taslak_hazir" or "")
            q["durum"] = q.Bos("yanit_tarihi") ? "taslak_hazir" : "yanitlandi";
    }
    #endregion

    #region | M. Rapor verileri
    /// <summary>Profit waterfall input; NetSatis = Brut − Iade − Kdv and
    /// NetKar = NetSatis − Komisyon − Kargo − Hizmet − Reklam − Maliyet − IadeGideri.</summary>
    public sealed record SelaleVerisi(decimal Brut, decimal Iade, decimal Kdv, decimal NetSatis, decimal Komisyon, decimal Kargo,
        decimal Hizmet, decimal Reklam, decimal Maliyet, decimal IadeGideri, decimal NetKar, decimal? Stopaj);

    /// <summary>Steps of the waterfall; withholding is a tax credit, not a step.</summary>
    public static IEnumerable<(string Ad, decimal Tutar, string Tip)> SelaleAdimlari(SelaleVerisi t) =>
    [
        ("Brüt satış (KDV dahil)", t.Brut, "toplam"),
        ("İade", -t.Iade, "eksi"),
        ("KDV", t.Kdv, "vergi"),
        ("Net satış (KDV hariç)", t.NetSatis, "toplam"),
        ("Komisyon", -t.Komisyon, "eksi"),
        ("Kargo", -t.Kargo, "eksi"),
        ("Hizmet bedeli", -t.Hizmet, "eksi"),
        ("Reklam", -t.Reklam, "eksi"),
        ("Ürün maliyeti + paketleme", -t.Maliyet, "eksi"),
        ("İade giderleri", -t.IadeGideri, "eksi"),
        ("Net kâr", t.NetKar, t.NetKar >= 0 ? "kar" : "zarar"),
    ];

    /// <summary>An order's waterfall from its stored totals; the cost is what the profit leaves.</summary>
    public static SelaleVerisi SiparisSelaleVerisi(Kayit s)
    {
        decimal brut = F(s["toplam_brut"]), iade = F(s["iade_tutari"]), net = F(s["toplam_net_satis"]), komisyon = F(s["toplam_komisyon"]),
            kargo = F(s["toplam_kargo"]), hizmet = F(s["toplam_hizmet"]), reklam = F(s["toplam_reklam"]), iadeGideri = F(s["iade_gideri"]), kar = F(s["net_kar"]);
        return new SelaleVerisi(brut, iade, brut - iade - net, net, komisyon, kargo, hizmet, reklam,
            net - komisyon - kargo - hizmet - reklam - iadeGideri - kar, iadeGideri, kar, F(s["toplam_stopaj"]));
    }

    public sealed record DonemToplami(decimal Adet, decimal Brut, decimal NetSatis, decimal Komisyon, decimal Kargo, decimal Hizmet,
        decimal Reklam, decimal Maliyet, decimal IadeGideri, decimal NetKar, decimal KarGerceklesen, decimal Stopaj);

    /// <summary>Totals of the non-cancelled orders placed in [bas, bit] (whole days).</summary>
    public static DonemToplami DonemToplam(Uygulama app, string bas, string bit, long? magazaId = null)
    {
        object?[] p = magazaId is { } m ? [bas + " 00:00:00", bit + " 23:59:59", m] : [bas + " 00:00:00", bit + " 23:59:59"];
        var r = app.Db.Satir("SELECT COUNT(*) AS adet, SUM(`toplam_brut`) AS brut, SUM(`toplam_net_satis`) AS net, SUM(`toplam_komisyon`) AS komisyon, "
            + "SUM(`toplam_kargo`) AS kargo, SUM(`toplam_hizmet`) AS hizmet, SUM(`toplam_reklam`) AS reklam, SUM(`iade_gideri`) AS iade_gideri, "
            + "SUM(`net_kar`) AS kar, SUM(CASE WHEN `kar_durumu` = 'gerceklesen' THEN `net_kar` ELSE 0 END) AS gerceklesen, SUM(`toplam_stopaj`) AS stopaj "
            + "FROM `siparis` WHERE `durum` <> 'iptal' AND `siparis_tarihi` >= ? AND `siparis_tarihi` <= ?" + (magazaId is null ? "" : " AND `magaza_id` = ?"), p);
        decimal D(string alan) => Y(F(r?[alan]));
        decimal net = D("net"), komisyon = D("komisyon"), kargo = D("kargo"), hizmet = D("hizmet"), reklam = D("reklam"), iadeGideri = D("iade_gideri"), kar = D("kar");
        return new DonemToplami(D("adet"), D("brut"), net, komisyon, kargo, hizmet, reklam,
            net - komisyon - kargo - hizmet - reklam - iadeGideri - kar, iadeGideri, kar, D("gerceklesen"), D("stopaj"));
    }

    /// <summary>One product's sales and profit over a period (UrunId 0 for a total).</summary>
    public sealed record UrunKarlilik(long UrunId, decimal Adet, decimal IadeAdet, decimal Brut, decimal Iade, decimal NetSatis, decimal Komisyon,
        decimal Kargo, decimal Hizmet, decimal Reklam, decimal Maliyet, decimal IadeGideri, decimal NetKar, decimal KarGerceklesen, decimal Stopaj)
    {
        public static UrunKarlilik Topla(IEnumerable<UrunKarlilik> satirlar)
        {
            var s = satirlar.ToList();
            return new(0, s.Sum(x => x.Adet), s.Sum(x => x.IadeAdet), s.Sum(x => x.Brut), s.Sum(x => x.Iade), s.Sum(x => x.NetSatis),
                s.Sum(x => x.Komisyon), s.Sum(x => x.Kargo), s.Sum(x => x.Hizmet), s.Sum(x => x.Reklam), s.Sum(x => x.Maliyet),
                s.Sum(x => x.IadeGideri), s.Sum(x => x.NetKar), s.Sum(x => x.KarGerceklesen), s.Sum(x => x.Stopaj));
        }

        public SelaleVerisi Selale() => new(Brut, Iade, Brut - Iade - NetSatis, NetSatis, Komisyon, Kargo, Hizmet, Reklam, Maliyet, IadeGideri, NetKar, Stopaj);
    }

    /// <summary>
    /// Order lines of the period grouped by product, loss-makers first. Withholding is the order's,
    /// shared by net sales; return expenses are what the line profit leaves after the other costs.
    /// </summary>
    public static List<UrunKarlilik> UrunKarlilikVerisi(Uygulama app, string bas, string bit, long? magazaId, string? kategori)
    {
        const string brut = "(k.`adet` * k.`birim_fiyat` - COALESCE(k.`indirim`,0))";
        var p = new List<object?> { bas + " 00:00:00", bit + " 23:59:59" };
        string sql = $"SELECT k.`urun_id`, SUM(k.`adet`) AS adet, SUM(k.`iade_adet`) AS iade_adet, SUM({brut}) AS brut, "
            + $"SUM(CASE WHEN k.`adet` > 0 THEN {brut} * MIN(COALESCE(k.`iade_adet`,0), k.`adet`) / k.`adet` ELSE 0 END) AS iade, "
            + "SUM(k.`net_satis_net`) AS net, SUM(k.`komisyon_tutari`) AS komisyon, SUM(k.`kargo_payi`) AS kargo, SUM(k.`hizmet_payi`) AS hizmet, "
            + "SUM(k.`reklam_payi`) AS reklam, SUM(k.`maliyet_tutari`) AS maliyet, SUM(k.`net_kar`) AS kar, "
            + "SUM(CASE WHEN s.`kar_durumu` = 'gerceklesen' THEN k.`net_kar` ELSE 0 END) AS gerceklesen, "
            + "SUM(CASE WHEN s.`toplam_net_satis` > 0 THEN s.`toplam_stopaj` * k.`net_satis_net` / s.`toplam_net_satis` ELSE 0 END) AS stopaj "
            + "FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` LEFT JOIN `urun` u ON u.`id` = k.`urun_id` "
            + "WHERE s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ? AND s.`siparis_tarihi` <= ?";
        if (magazaId is { } m) { sql += " AND s.`magaza_id` = ?"; p.Add(m); }
        if (kategori is not null) { sql += " AND u.`kategori` = ?"; p.Add(kategori); }
        return app.Db.Satirlar(sql + " GROUP BY k.`urun_id` ORDER BY kar ASC", p.ToArray()).Select(r =>
        {
            decimal D(string alan) => Y(F(r[alan]));
            decimal net = D("net"), komisyon = D("komisyon"), kargo = D("kargo"), hizmet = D("hizmet"), reklam = D("reklam"), maliyet = D("maliyet"), kar = D("kar");
            return new UrunKarlilik(r.Tam("urun_id"), D("adet"), D("iade_adet"), D("brut"), D("iade"), net, komisyon, kargo, hizmet,
                reklam, maliyet, net - komisyon - kargo - hizmet - reklam - maliyet - kar, kar, D("gerceklesen"), D("stopaj"));
        }).ToList();
    }
    #endregion
}
