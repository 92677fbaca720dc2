using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace PazarKarPro;

/// <summary>
/// The business core: conversions, code lists, access rules, pricing, the order profit engine,
/// picking and packing, and Code 128. Derived columns are written through Db so that the hooks
/// that call these members never re-enter themselves. Stock, purchases, returns, invoices,
/// settlements, ads, questions and report data are in OrderHelpers.Kalan.cs.
/// </summary>
public static partial class OrderHelpers
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    #region | A. Dönüşüm ve biçim
    public static decimal F(object? v) => Cevir.Ondalik(v);

    public static decimal Y(decimal x, int basamak = 2) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>"%12,5"; a zero base has no percentage.</summary>
    public static string Yuzde(decimal pay, decimal payda, int basamak = 1)
        => payda == 0 ? "—" : "%" + Formatting.SayiKisa(pay / payda * 100, basamak);

    /// <summary>Rounds up to the next ",99" ending; a price already ending in ,99 stays.</summary>
    public static decimal Doksan9(decimal x)
    {
        var r = Math.Floor(x) + 0.99m;
        return r < x ? r + 1 : r;
    }

    /// <summary>The number, or bosken when the value is empty (an empty desi counts as 1, an empty rate as the default).</summary>
    private static decimal Ondalik(object? v, decimal bosken) => BosNull(v) is null ? bosken : F(v);

    /// <summary>1 + a store's VAT rate field in percent (20 when empty); the service fee's rate is a sector setting.</summary>
    private static decimal KdvCarpani(Kayit? magaza, string alan) => 1 + Ondalik(magaza?[alan], 20) / 100;
    private static decimal HizmetKdvCarpani(Uygulama app) => 1 + app.SektorAyarOndalik("hizmet_kdv_orani", 20) / 100;

    /// <summary>The product's VAT rate, else the sector default (the setting is read only then).</summary>
    private static decimal KdvOrani(Uygulama app, Kayit? urun)
        => BosNull(urun?["kdv_orani"]) is null ? app.SektorAyarOndalik("kdv_varsayilan", 20) : F(urun!["kdv_orani"]);

    public static string? BosNull(object? v) => Cevir.Metin(v).Trim() is { Length: > 0 } m ? m : null;

    /// <summary>The label of a code; an unknown code shows as itself.</summary>
    public static string Etiket(IReadOnlyDictionary<string, string> sozluk, object? kod)
        => BosNull(kod) is { } k ? sozluk.TryGetValue(k, out var e) ? e : k : "";

    public static string Gun(DateTime t) => Formatting.Gun(t);
    public static string TarihSaat(DateTime t) => Formatting.TarihSaat(t);
    public static string? Ilk10(object? v) => BosNull(v) is { } m ? m.Length > 10 ? m[..10] : m : null;
    public static string Varsayilan(object? v, string varsayilan) => BosNull(v) ?? varsayilan;

    /// <summary>The raw row, or null when the id is not positive or the row is gone.</summary>
    public static Kayit? Satir(Uygulama app, string tablo, long id)
        => id <= 0 ? null : app.Db.Satir($"SELECT * FROM `{tablo}` WHERE `id` = ?", id);
    #endregion

    #region | B. Kod listeleri
    /// <summary>Open orders: not shipped yet, they reserve stock and have a shipping deadline.</summary>
    public static readonly string[] Acik = ["yeni", "hazirlaniyor"];
    /// <summary>Shipped orders: exactly these carry a sale stock movement.</summary>
    public static readonly string[] Sevk = ["kargoya_verildi", "teslim_edildi", "iade"];

    // The labels are the definition's choices of these fields, so a list and its field never drift apart.
    private static readonly Tanim tanim = Tanim.Oku(typeof(OrderHelpers).Assembly);
    private static IReadOnlyDictionary<string, string> Secenekler(string varlik, string alan) => tanim.Varliklar[varlik].Alanlar[alan].Secenekler!;

    public static readonly IReadOnlyDictionary<string, string> SiparisDurum = Secenekler("siparis", "durum");
    public static readonly IReadOnlyDictionary<string, string> Pazaryerleri = Secenekler("magaza", "pazaryeri");
    public static readonly IReadOnlyDictionary<string, string> KargoFirmalari = Secenekler("magaza", "varsayilan_kargo");
    public static readonly IReadOnlyDictionary<string, string> Kategoriler = Secenekler("urun", "kategori");
    public static readonly IReadOnlyDictionary<string, string> HakedisTurleri = Secenekler("hakedis_kalem", "islem_tur");
    #endregion

    #region | C. Erişim ve KVKK
    /// <summary>Cost and profit are shown only to the administrator and the accounting role.</summary>
    public static bool KarGorur(Uygulama app) => app.Kimlik.Yonetici || app.Kimlik.Rol == "muhasebe";

    /// <summary>The accounting role does not see the buyer's name, phone and address.</summary>
    public static bool KvkkGorur(Uygulama app) => app.Kimlik.Yonetici || app.Kimlik.Rol != "muhasebe";

    /// <summary>"Ayşe Yılmaz" → "Ay*** Yı***".</summary>
    public static string MaskeleAd(string? ad)
        => string.Join(' ', (ad ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => s[..Math.Min(2, s.Length)] + "***"));

    /// <summary>
    /// Closed orders older than the retention period (delivery date, else order date) that are not
    /// masked yet. Counts them, or masks the buyer's name, phone, e-mail and address. Invoices keep
    /// their copy for the legal retention period.
    /// </summary>
    public static int KvkkMaskele(Uygulama app, bool uygula)
    {
        var sinir = Formatting.TarihEkle(Formatting.Bugun(), -(int)app.SektorAyarTam("kvkk_gun", 730));
        var satirlar = app.Db.Satirlar("SELECT `id`, `musteri_adi`, `telefon`, `eposta` FROM `siparis` "
            + "WHERE `durum` IN ('teslim_edildi', 'iade', 'iptal') AND COALESCE(`maskelendi`, 0) = 0 "
            + "AND COALESCE(NULLIF(`teslim_tarihi`, ''), substr(`siparis_tarihi`, 1, 10)) < ?", sinir);
        if (!uygula || satirlar.Count == 0) return satirlar.Count;
        foreach (var s in satirlar)
        {
            var tel = s.Metin("telefon");
            var eposta = s.Metin("eposta");
            app.Db.Guncelle("siparis", new Kayit
            {
                ["musteri_adi"] = MaskeleAd(s.MetinVeyaNull("musteri_adi")),
                ["telefon"] = tel.Length > 2 ? "*** *** ** " + tel[^2..] : null,
                ["eposta"] = eposta.Length > 0 ? eposta[..Math.Min(2, eposta.Length)] + "***@***" : null,
                ["adres"] = "***",
                ["maskelendi"] = 1,
            }, s.Id);
        }
        app.KayitEkle("guncelle", "siparis", null, $"KVKK maskeleme: {satirlar.Count} siparişte alıcı bilgileri maskelendi.");
        return satirlar.Count;
    }
    #endregion

    #region | D. Tarifeler
    /// <summary>Today's commission rate of the category, else the marketplace default row (no category).</summary>
    public static decimal? KomisyonTarifesi(Uygulama app, string? pazaryeri, string? kategori)
    {
        if (BosNull(pazaryeri) is null) return null;
        var bugun = Formatting.Bugun();
        var r = app.Db.Satir("SELECT `komisyon_orani` FROM `komisyon_tarife` WHERE `pazaryeri` = ? AND `aktif` = 1 "
            + "AND (`kategori` = ? OR COALESCE(`kategori`, '') = '') AND COALESCE(`gecerlilik_bas`, '') <= ? "
            + "AND COALESCE(NULLIF(`gecerlilik_bit`, ''), '9999') >= ? "
            + "ORDER BY COALESCE(`kategori`, '') = '', `gecerlilik_bas` DESC LIMIT 1", pazaryeri, kategori, bugun, bugun);
        return r is null ? null : F(r["komisyon_orani"]);
    }

    /// <summary>
    /// The shipping fee of the band desi_min &lt; desi ≤ desi_max valid on the date (today by
    /// default); null when no band covers it. A desi of zero or less takes the lowest band.
    /// </summary>
    public static decimal? KargoUcret(Uygulama app, string? pazaryeri, string? kargoFirmasi, decimal desi, string? tarih = null)
    {
        if (BosNull(pazaryeri) is null || BosNull(kargoFirmasi) is null) return null;
        var gun = Ilk10(tarih) ?? Formatting.Bugun();
        var r = app.Db.Satir("SELECT `ucret` FROM `kargo_tarife` WHERE `pazaryeri` = ? AND `kargo_firmasi` = ? AND `aktif` = 1 "
            + "AND COALESCE(`gecerlilik_bas`, '') <= ? AND COALESCE(NULLIF(`gecerlilik_bit`, ''), '9999') >= ? "
            + "AND (? <= 0 OR (`desi_min` < ? AND `desi_max` >= ?)) "
            + "ORDER BY COALESCE(`gecerlilik_bas`, '') DESC, `desi_min` LIMIT 1", pazaryeri, kargoFirmasi, gun, gun, desi, desi, desi);
        return r is null ? null : F(r["ucret"]);
    }

    public static void KargoTarifeOnce(Kayit t)
    {
        if (F(t["desi_min"]) < 0 || F(t["desi_max"]) <= F(t["desi_min"]))
            throw new Hata("Desi aralığı hatalı: üst sınır alt sınırdan büyük, alt sınır 0 ya da daha büyük olmalı.");
        if (F(t["ucret"]) < 0) throw new Hata("Kargo ücreti negatif olamaz.");
        if (!t.Bos("gecerlilik_bas") && !t.Bos("gecerlilik_bit")
            && string.CompareOrdinal(t.Metin("gecerlilik_bit"), t.Metin("gecerlilik_bas")) < 0)
            throw new Hata("Geçerlilik bitişi başlangıçtan önce olamaz.");
    }
    #endregion

    #region | D. Fiyat hesabı ve ilanlar
    public sealed record FiyatGirdi
    {
        public decimal Maliyet { get; init; }
        public decimal Paketleme { get; init; }
        public decimal Kargo { get; init; }
        public decimal Hizmet { get; init; }
        public decimal Reklam { get; init; }
        public decimal Kdv { get; init; }
        public decimal Komisyon { get; init; }
        public decimal Marj { get; init; }
        public decimal? Fiyat { get; init; }
    }

    /// <summary>HedefHam is the target before ,99 rounding; the price badge compares against it.</summary>
    public sealed record FiyatSonucu(decimal Gider, decimal? Basabas, decimal? HedefHam, decimal? Hedef, decimal? NetSatis,
        decimal? KdvTutari, decimal? KomisyonTutari, decimal? Kar, decimal? Marj, string? Not);

    /// <summary>
    /// F = cost + packaging + shipping + fee + ads (VAT excluded). Commission is taken on the VAT
    /// included price, so break-even = F / (1/(1+KDV) − commission) and target =
    /// F / ((1 − margin)/(1+KDV) − commission). Withholding is a tax credit, not a cost.
    /// </summary>
    public static FiyatSonucu FiyatHesap(FiyatGirdi g, bool son99)
    {
        decimal gider = g.Maliyet + g.Paketleme + g.Kargo + g.Hizmet + g.Reklam;
        decimal k = g.Kdv / 100, c = g.Komisyon / 100, m = g.Marj / 100;
        decimal pay1 = 1 / (1 + k) - c, pay2 = (1 - m) / (1 + k) - c;
        decimal? basabas = pay1 > 0 ? Y(gider / pay1) : null, hedefHam = pay2 > 0 ? gider / pay2 : null;
        decimal? hedef = hedefHam is { } h ? son99 ? Doksan9(h) : Y(h) : null;
        string? not = pay1 <= 0 ? "Komisyon ve KDV fiyatın tamamını alıyor; başabaş fiyatı yok."
            : pay2 <= 0 ? "Bu komisyonla %" + Formatting.SayiKisa(g.Marj, 2) + " hedef marja ulaşılamaz." : null;
        if (g.Fiyat is not { } f) return new(gider, basabas, hedefHam, hedef, null, null, null, null, null, not);
        decimal net = Y(f / (1 + k)), kom = Y(f * c), kar = Y(net - kom - gider);
        return new(gider, basabas, hedefHam, hedef, net, f - net, kom, kar, net > 0 ? Y(kar / net * 100) : null, not);
    }

    /// <summary>
    /// The derived fields of a listing, all keys present (null where they cannot be computed), and
    /// nothing else, so the result can be written to the ilan row as it is.
    /// </summary>
    public static Kayit IlanHesap(Uygulama app, Kayit ilan)
    {
        var u = Satir(app, "urun", ilan.Tam("urun_id"));
        var m = Satir(app, "magaza", ilan.Tam("magaza_id"));
        decimal desi = Ondalik(u?["ucretli_desi"], 1);
        decimal? kargo = KargoUcret(app, m?.MetinVeyaNull("pazaryeri"), m?.MetinVeyaNull("varsayilan_kargo"), desi);
        decimal fiyat = F(ilan["satis_fiyati"]);
        bool maliyetEksik = F(u?["alis_maliyeti"]) == 0;
        var h = FiyatHesap(new FiyatGirdi
        {
            Maliyet = F(u?["alis_maliyeti"]), Paketleme = F(u?["paketleme_maliyeti"]), Kargo = kargo ?? 0,
            Hizmet = F(m?["hizmet_bedeli"]), Reklam = F(ilan["reklam_birim"]),
            Kdv = KdvOrani(app, u),
            Komisyon = F(ilan["komisyon_orani"]), Marj = F(u?["hedef_marj"]), Fiyat = fiyat > 0 ? fiyat : null,
        }, app.SektorAyarBool("fiyat_99", true));
        var notlar = new List<string?>
        {
            maliyetEksik ? "Alış maliyeti girilmemiş; başabaş ve hedef fiyat hesaplanamadı." : null,
            kargo is null ? "Kargo tarifesi bulunamadı; kargo 0 kabul edildi." : null,
            h.Not,
        };
        return new Kayit
        {
            ["tahmini_kargo"] = kargo,
            ["basabas_fiyat"] = maliyetEksik ? null : h.Basabas,
            ["hedef_fiyat"] = maliyetEksik ? null : h.Hedef,
            ["tahmini_net_kar"] = maliyetEksik ? null : h.Kar,
            ["tahmini_marj"] = maliyetEksik ? null : h.Marj,
            ["fiyat_durumu"] = maliyetEksik ? "maliyet_eksik"
                : h.Basabas is not { } b || fiyat < b ? "zarar"
                : h.HedefHam is not { } hh || fiyat < hh ? "dusuk_marj" : "normal",
            ["hesap_notu"] = string.Join(" ", notlar.OfType<string>()) is { Length: > 0 } n ? n : null,
        };
    }

    public static void IlanOnce(Uygulama app, Kayit i, Kayit? eski)
    {
        // On an update the record being saved may not carry its id yet; the stored row does.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `ilan` WHERE `magaza_id` = ? AND `urun_id` = ? AND `id` <> ?",
                i.Tam("magaza_id"), i.Tam("urun_id"), eski?.Id ?? 0) > 0)
            throw new Hata("Bu mağazada bu ürünün ilanı zaten var; bir mağazada bir ürün için tek ilan açılabilir.");
        if (i.Bos("komisyon_orani"))
            i["komisyon_orani"] = KomisyonTarifesi(app, Satir(app, "magaza", i.Tam("magaza_id"))?.MetinVeyaNull("pazaryeri"),
                Satir(app, "urun", i.Tam("urun_id"))?.MetinVeyaNull("kategori"));
        foreach (var (alan, deger) in IlanHesap(app, i)) i[alan] = deger;
    }

    /// <summary>Reason and campaign end of the price change FiyatDegistir is saving, for IlanSonra's history row.</summary>
    [ThreadStatic] private static (long Id, string Neden, string? Bitis)? fiyatNedeni;

    /// <summary>A changed price leaves one history row; the first price of a new listing is not history.</summary>
    public static void IlanSonra(Uygulama app, Kayit i, Kayit? eski)
    {
        decimal yeni = F(i["satis_fiyati"]), onceki = F(eski?["satis_fiyati"]);
        if (eski is null || yeni == onceki) return;
        var n = fiyatNedeni is { } x && x.Id == i.Id ? x : (i.Id, "manuel", null);
        app.Kaydet("fiyat_gecmisi", new Kayit
        {
            ["ilan_id"] = i.Id, ["tarih"] = Formatting.Simdi(), ["eski_fiyat"] = onceki, ["yeni_fiyat"] = yeni,
            ["basabas_anlik"] = i["basabas_fiyat"], ["neden"] = n.Neden, ["kampanya_bitis"] = n.Bitis,
        }, secenekler: KaydetSecenek.DenetimsizSecenek);
        lock (gecmisler) gecmisler.Remove(app);
    }

    /// <summary>
    /// Sets a listing's price through the normal save, so the derived fields are recomputed and one
    /// history row carries this reason. A campaign keeps the price it started from; the way back
    /// clears it.
    /// </summary>
    public static void FiyatDegistir(Uygulama app, long ilanId, decimal yeniFiyat, string neden, string? kampanyaBitis)
    {
        var ilan = Satir(app, "ilan", ilanId) ?? throw new Hata("İlan bulunamadı.");
        if (yeniFiyat <= 0) throw new Hata("Satış fiyatı sıfırdan büyük olmalı.");
        var yama = new Kayit { ["satis_fiyati"] = yeniFiyat };
        if (neden == "kampanya")
        {
            if (ilan.Bos("kampanya_oncesi_fiyat")) yama["kampanya_oncesi_fiyat"] = ilan["satis_fiyati"];
            yama["kampanya_bitis"] = kampanyaBitis;
        }
        else if (neden == "kampanya_donus")
        {
            yama["kampanya_oncesi_fiyat"] = null;
            yama["kampanya_bitis"] = null;
        }
        fiyatNedeni = (ilanId, neden, kampanyaBitis);
        try { app.Kaydet("ilan", yama, ilanId, secenekler: KaydetSecenek.SessizSecenek); }
        finally { fiyatNedeni = null; }
    }

    public static void IlanlariYenile(Uygulama app) => IlanlariHesapla(app, "");

    private static void IlanlariHesapla(Uygulama app, string kosul, params object?[] p)
    {
        foreach (var ilan in app.Db.Satirlar("SELECT * FROM `ilan`" + kosul, p))
            app.Db.Guncelle("ilan", IlanHesap(app, ilan), ilan.Id);
    }

    /// <summary>Per company: listing id → its price changes (time, old, new), oldest first.</summary>
    private static readonly ConditionalWeakTable<Uygulama, Dictionary<long, List<(string Tarih, decimal Eski, decimal Yeni)>>> gecmisler = new();

    /// <summary>The price-history map behind son30; yenile reloads it after history rows were written elsewhere.</summary>
    public static IReadOnlyDictionary<long, List<(string Tarih, decimal Eski, decimal Yeni)>> FiyatGecmisiHaritasi(Uygulama app, bool yenile)
    {
        lock (gecmisler)
        {
            if (!yenile && gecmisler.TryGetValue(app, out var harita)) return harita;
            harita = app.Db.Satirlar("SELECT `ilan_id`, `tarih`, `eski_fiyat`, `yeni_fiyat` FROM `fiyat_gecmisi` ORDER BY `tarih`, `id`")
                .GroupBy(r => r.Tam("ilan_id"))
                .ToDictionary(g => g.Key, g => g.Select(r => (r.Metin("tarih"), F(r["eski_fiyat"]), F(r["yeni_fiyat"]))).ToList());
            gecmisler.AddOrUpdate(app, harita);
            return harita;
        }
    }

    /// <summary>The lowest price the listing had during the last 30 days, from its price changes; null without one.</summary>
    public static decimal? Son30EnDusuk(Uygulama app, Kayit ilan)
    {
        if (!FiyatGecmisiHaritasi(app, false).TryGetValue(ilan.Id, out var gecmis)) return null;
        var sinir = TarihSaat(Saat.Simdi.AddDays(-30));
        var fiyatlar = gecmis.Where(g => string.CompareOrdinal(g.Tarih, sinir) >= 0)
            .SelectMany(g => new[] { g.Eski, g.Yeni }).Where(f => f > 0).ToList();
        return fiyatlar.Count > 0 ? fiyatlar.Min() : null;
    }
    #endregion

    #region | D. Ürün ve mağaza kancaları
    /// <summary>Desi = en × boy × yükseklik / 3000; billable desi is the larger of desi and weight.</summary>
    public static void UrunOnce(Uygulama app, Kayit u, Kayit? eski)
    {
        decimal en = F(u["en_cm"]), boy = F(u["boy_cm"]), yukseklik = F(u["yukseklik_cm"]);
        decimal? desi = en > 0 && boy > 0 && yukseklik > 0 ? Y(en * boy * yukseklik / 3000) : null;
        decimal? kg = BosNull(u["agirlik_kg"]) is null ? null : Y(F(u["agirlik_kg"]));
        u["desi"] = desi;
        u["ucretli_desi"] = desi is { } d && kg is { } a ? Math.Max(d, a) : desi ?? kg;
    }

    /// <summary>Cost, size, VAT or margin feed the product's listings; orders keep their frozen costs.</summary>
    public static void UrunSonra(Uygulama app, Kayit u, Kayit? eski) => IlanlariHesapla(app, " WHERE `urun_id` = ?", u.Id);

    /// <summary>Fee, marketplace and default carrier feed the store's listings.</summary>
    public static void MagazaSonra(Uygulama app, Kayit m, Kayit? eski) => IlanlariHesapla(app, " WHERE `magaza_id` = ?", m.Id);
    #endregion

    #region | E. Sipariş kancaları
    public static void SiparisOnce(Uygulama app, Kayit s, Kayit? eski)
    {
        var durum = s.Metin("durum");
        if (eski?.Metin("durum") == "iptal" && durum != "iptal")
            throw new Hata("İptal edilen sipariş yeniden açılamaz.");
        var m = Satir(app, "magaza", s.Tam("magaza_id"));
        if (s.Bos("kargo_firmasi")) s["kargo_firmasi"] = m?["varsayilan_kargo"];
        // Shipping deadline = order time + the store's shipping window (24 hours when unset).
        if (Cevir.Tarih(s["siparis_tarihi"]) is { } t)
            s["kargolama_son"] = TarihSaat(t.AddHours((double)Ondalik(m?["kargolama_suresi_saat"], 24)));
        if (Sevk.Contains(durum) && s.Bos("kargoya_verilis")) s["kargoya_verilis"] = Formatting.Simdi();
        if (durum == "teslim_edildi" && s.Bos("teslim_tarihi")) s["teslim_tarihi"] = Formatting.Bugun();
        // VUK 231: the invoice is due within 7 days of handing the goods to the carrier.
        s["fatura_son_tarih"] = Ilk10(s["kargoya_verilis"]) is { } verilis ? Formatting.TarihEkle(verilis, 7) : null;
        s["beklenen_odeme"] = Ilk10(s["teslim_tarihi"]) is { } teslim ? Formatting.TarihEkle(teslim, (int)F(m?["odeme_vadesi_gun"])) : null;
        foreach (var (alan, deger) in new[] { ("fatura_durumu", "kesilmedi"), ("hakedis_durumu", "bekliyor"), ("kar_durumu", "tahmini") })
            if (s.Bos(alan)) s[alan] = deger;
        // The lines may be replaced by this save; a product dropped from the order still needs its
        // reservation refreshed afterwards.
        if (eski is not null)
            OncekiUrunler("siparis#" + eski.Id, app.Db.KolonTam("SELECT `urun_id` FROM `siparis_kalem` WHERE `siparis_id` = ?", eski.Id));
    }

    public static void SiparisSonra(Uygulama app, Kayit s, Kayit? eski)
    {
        SiparisHesapla(app, s.Id);
        List<long> onceki = eski is null ? [] : OncekiUrunler("siparis#" + eski.Id, null);
        var kalemler = app.Db.Satirlar("SELECT `urun_id`, `adet`, `birim_maliyet` FROM `siparis_kalem` WHERE `siparis_id` = ? ORDER BY `id`", s.Id);
        StokYenile(app, [.. kalemler.Select(k => k.Tam("urun_id")), .. onceki, .. SatisHareketleri(app, s, kalemler)], false);
        if (topluMod) return;
        // The day's ad spend is shared by gross; redistribute when the day has ads, or to clear a
        // share this order no longer has a right to. A move also redistributes the old day.
        long magaza = s.Tam("magaza_id");
        var gun = Ilk10(s["siparis_tarihi"]);
        if (gun is not null && (ReklamVar(app, magaza, gun) || F(s["toplam_reklam"]) != 0))
            ReklamDagit(app, magaza, gun);
        if (eski is not null && Ilk10(eski["siparis_tarihi"]) is { } eskiGun
            && (eski.Tam("magaza_id") != magaza || eskiGun != gun) && ReklamVar(app, eski.Tam("magaza_id"), eskiGun))
            ReklamDagit(app, eski.Tam("magaza_id"), eskiGun);
    }

    private static bool ReklamVar(Uygulama app, long magaza, string gun)
        => app.Db.DegerTam("SELECT COUNT(*) FROM `reklam` WHERE `magaza_id` = ? AND `tarih` = ?", magaza, gun) > 0;

    /// <summary>
    /// A shipped order has one sale movement per line, any other order none. Unchanged movements
    /// are left alone, so saving a shipped order again posts nothing twice. Returns the products
    /// of removed movements.
    /// </summary>
    private static List<long> SatisHareketleri(Uygulama app, Kayit s, List<Kayit> kalemler)
        => HareketEsitle(app, "siparis", s.Id, !Sevk.Contains(s.Metin("durum")) ? [] : kalemler.Select(k => new Kayit
        {
            ["urun_id"] = k.Tam("urun_id"), ["tur"] = "satis", ["miktar"] = -k.Tam("adet"), ["birim_maliyet"] = k["birim_maliyet"],
            ["tarih"] = BosNull(s["kargoya_verilis"]) ?? Formatting.Simdi(),
            ["kaynak_no"] = s.MetinVeyaNull("siparis_no"), ["aciklama"] = "Sipariş " + s.Metin("siparis_no"),
        }).ToList());

    /// <summary>
    /// The order's movements go here: the stock-movement delete hook refuses automatic rows. Its
    /// day's ad spend goes to the orders that remain.
    /// </summary>
    public static void SiparisSilOnce(Uygulama app, Kayit s)
    {
        OncekiUrunler("siparis_sil#" + s.Id,
            [.. app.Db.KolonTam("SELECT `urun_id` FROM `siparis_kalem` WHERE `siparis_id` = ?", s.Id), .. HareketSil(app, "siparis", s.Id)]);
        if (F(s["toplam_reklam"]) != 0) ReklamDagit(app, s.Tam("magaza_id"), s.Metin("siparis_tarihi"), s.Id);
    }
    #endregion

    #region | E. Sipariş kârı
    /// <summary>
    /// The profit engine. Each line freezes its commission rate, cost, packaging and VAT the first
    /// time; approved returns reverse their share of sales and commission, restocked units give
    /// their cost back, return shipping is an expense. Shipping is charged once per order on the
    /// billed desi (else the expected one); fee, shipping and ads are shared by line gross.
    /// Withholding is not an expense. Once actual deductions came from a statement
    /// (kar_durumu "gerceklesen") commission, shipping, fee and withholding stay as applied.
    /// </summary>
    public static void SiparisHesapla(Uygulama app, long siparisId)
    {
        var s = Satir(app, "siparis", siparisId);
        if (s is null) return;
        var m = Satir(app, "magaza", s.Tam("magaza_id"));
        bool iptal = s.Metin("durum") == "iptal", gercek = s.Metin("kar_durumu") == "gerceklesen";
        var kalemler = app.Db.Satirlar("SELECT * FROM `siparis_kalem` WHERE `siparis_id` = ? ORDER BY `id`", siparisId);
        // Approved returns per product: units, units back on the shelf, return shipping.
        var iadeler = app.Db.Satirlar("SELECT * FROM `iade` WHERE `siparis_id` = ? AND `durum` = 'onaylandi'", siparisId)
            .GroupBy(i => i.Tam("urun_id"))
            .ToDictionary(g => g.Key, g => (Adet: g.Sum(i => F(i["adet"])),
                Saglam: g.Where(StogaDoner).Sum(i => F(i["adet"])),
                Kargo: g.Sum(i => F(i["donus_kargo"]))));

        var satirlar = new List<(Kayit K, decimal Brut, decimal Net, decimal Kom, decimal Maliyet, decimal IadeBrut, decimal IadeKargo)>();
        decimal desi = 0;
        bool maliyetEksik = false;
        foreach (var k in kalemler)
        {
            var u = Satir(app, "urun", k.Tam("urun_id"));
            if (k.Bos("komisyon_orani"))
                k["komisyon_orani"] = BosNull(app.Db.Satir("SELECT `komisyon_orani` FROM `ilan` WHERE `magaza_id` = ? AND `urun_id` = ?",
                        s.Tam("magaza_id"), k.Tam("urun_id"))?["komisyon_orani"]) is { } ilanOrani ? F(ilanOrani)
                    : KomisyonTarifesi(app, m?.MetinVeyaNull("pazaryeri"), u?.MetinVeyaNull("kategori")) ?? 0;
            // A product without a cost leaves the line open, so the cost entered later is taken.
            if (k.Bos("birim_maliyet") && F(u?["alis_maliyeti"]) > 0) k["birim_maliyet"] = F(u!["alis_maliyeti"]);
            if (k.Bos("paketleme_maliyeti") && BosNull(u?["paketleme_maliyeti"]) is not null) k["paketleme_maliyeti"] = F(u!["paketleme_maliyeti"]);
            if (k.Bos("kdv_orani")) k["kdv_orani"] = KdvOrani(app, u);

            decimal adet = F(k["adet"]), brut = Y(adet * F(k["birim_fiyat"]) - F(k["indirim"]));
            var (rA, rS, rK) = iadeler.GetValueOrDefault(k.Tam("urun_id"));
            decimal iadeAdet = Math.Min(adet, rA), saglam = Math.Min(iadeAdet, rS), oran = adet > 0 ? iadeAdet / adet : 0;
            // Units of one product spread over its lines; its return shipping goes to the first.
            iadeler[k.Tam("urun_id")] = (rA - iadeAdet, rS - saglam, 0);
            maliyetEksik |= F(k["birim_maliyet"]) == 0;
            desi += adet * Ondalik(u?["ucretli_desi"], 1);
            k["iade_adet"] = iadeAdet;
            satirlar.Add(iptal ? (k, brut, 0, 0, 0, 0, 0) : (k, brut,
                Y(brut / (1 + F(k["kdv_orani"]) / 100) * (1 - oran)),
                Y(brut * F(k["komisyon_orani"]) / 100 * (1 - oran)),
                Y((adet - saglam) * F(k["birim_maliyet"]) + adet * F(k["paketleme_maliyeti"])),
                Y(brut * oran), rK));
        }

        decimal net = satirlar.Sum(x => x.Net), iadeTutari = satirlar.Sum(x => x.IadeBrut);
        decimal iadeGideri = iptal ? 0 : iadeler.Values.Sum(x => x.Kargo) + satirlar.Sum(x => x.IadeKargo);
        decimal stopajOrani = Ondalik(m?["stopaj_orani"], app.SektorAyarOndalik("stopaj_orani", 1));
        decimal Saklanan(string alan, decimal tahmin) => iptal ? 0 : gercek ? F(s[alan]) : tahmin;
        decimal komisyon = Saklanan("toplam_komisyon", satirlar.Sum(x => x.Kom));
        decimal kargo = Saklanan("toplam_kargo", KargoUcret(app, m?.MetinVeyaNull("pazaryeri"),
            BosNull(s["kargo_firmasi"]) ?? m?.MetinVeyaNull("varsayilan_kargo"),
            Ondalik(s["faturalanan_desi"], desi), Ilk10(s["siparis_tarihi"])) ?? 0);
        decimal hizmet = Saklanan("toplam_hizmet", F(m?["hizmet_bedeli"]));
        decimal stopaj = Saklanan("toplam_stopaj", Y(net * stopajOrani / 100));
        decimal reklam = iptal ? 0 : F(s["toplam_reklam"]);
        decimal maliyet = satirlar.Sum(x => x.Maliyet);

        var brutlar = satirlar.Select(x => x.Brut).ToList();
        decimal[] komPay = gercek ? Dagit(komisyon, satirlar.Sum(x => x.Kom) != 0 ? satirlar.Select(x => x.Kom).ToList() : brutlar) : [.. satirlar.Select(x => x.Kom)];
        decimal[] kargoPay = Dagit(kargo, brutlar), hizmetPay = Dagit(hizmet, brutlar), reklamPay = Dagit(reklam, brutlar);
        for (int i = 0; i < satirlar.Count; i++)
        {
            var x = satirlar[i];
            x.K["net_satis_net"] = x.Net;
            x.K["komisyon_tutari"] = komPay[i];
            x.K["kargo_payi"] = kargoPay[i];
            x.K["hizmet_payi"] = hizmetPay[i];
            x.K["reklam_payi"] = reklamPay[i];
            x.K["maliyet_tutari"] = x.Maliyet;
            x.K["net_kar"] = x.Net - komPay[i] - kargoPay[i] - hizmetPay[i] - reklamPay[i] - x.Maliyet - x.IadeKargo;
            app.Db.Guncelle("siparis_kalem", x.K, x.K.Id);
        }

        decimal kargoKdv = KdvCarpani(m, "kargo_kdv_orani");
        decimal brutToplam = brutlar.Sum();
        app.Db.Guncelle("siparis", new Kayit
        {
            ["beklenen_desi"] = Y(desi),
            ["toplam_brut"] = brutToplam,
            ["toplam_net_satis"] = net,
            ["toplam_komisyon"] = komisyon,
            ["toplam_kargo"] = kargo,
            ["toplam_hizmet"] = hizmet,
            ["toplam_stopaj"] = stopaj,
            ["toplam_reklam"] = reklam,
            ["iade_tutari"] = iadeTutari,
            ["iade_gideri"] = iadeGideri,
            ["net_kar"] = net - komisyon - kargo - hizmet - reklam - maliyet - iadeGideri,
            // What the marketplace should pay: sales net of refunds, less its deductions with VAT.
            ["beklenen_hakedis"] = iptal ? 0 : brutToplam - iadeTutari - Y(komisyon * KdvCarpani(m, "komisyon_kdv_orani")) - Y(kargo * kargoKdv)
                - Y(hizmet * HizmetKdvCarpani(app)) - stopaj - Y(iadeGideri * kargoKdv),
            ["maliyet_eksik"] = maliyetEksik ? 1 : 0,
        }, siparisId);
    }

    /// <summary>Shares a total by weight (evenly without weights); the last share takes the rounding rest.</summary>
    private static decimal[] Dagit(decimal toplam, IReadOnlyList<decimal> agirlik)
    {
        var pay = new decimal[agirlik.Count];
        decimal t = agirlik.Sum(), kalan = toplam;
        for (int i = 0; i < pay.Length - 1; i++)
            kalan -= pay[i] = Y(t != 0 ? toplam * agirlik[i] / t : toplam / pay.Length);
        if (pay.Length > 0) pay[^1] = kalan;
        return pay;
    }

    /// <summary>Every unit returned (approved) turns the order into "iade"; otherwise it is delivered again.</summary>
    public static void SiparisIadeDurumu(Uygulama app, long siparisId)
    {
        var s = Satir(app, "siparis", siparisId);
        if (s is null || s.Metin("durum") == "iptal") return;
        decimal satilan = app.Db.DegerOndalik("SELECT COALESCE(SUM(`adet`), 0) FROM `siparis_kalem` WHERE `siparis_id` = ?", siparisId);
        decimal iade = app.Db.DegerOndalik("SELECT COALESCE(SUM(`adet`), 0) FROM `iade` WHERE `siparis_id` = ? AND `durum` = 'onaylandi'", siparisId);
        var durum = satilan > 0 && iade >= satilan ? "iade" : s.Metin("durum") == "iade" ? "teslim_edildi" : s.Metin("durum");
        if (durum != s.Metin("durum")) app.Db.Guncelle("siparis", new Kayit { ["durum"] = durum }, siparisId);
    }

    /// <summary>Issued when any live invoice is issued, draft when one is being prepared, else none.</summary>
    public static void SiparisFaturaDurumu(Uygulama app, long siparisId)
    {
        if (siparisId <= 0) return;
        var durumlar = app.Db.Satirlar("SELECT `durum` FROM `fatura` WHERE `siparis_id` = ? AND COALESCE(`durum`, '') <> 'iptal'", siparisId)
            .Select(f => f.Metin("durum")).ToList();
        app.Db.Guncelle("siparis", new Kayit
        {
            ["fatura_durumu"] = durumlar.Contains("kesildi") ? "kesildi" : durumlar.Count > 0 ? "taslak" : "kesilmedi",
        }, siparisId);
    }
    #endregion

    #region | E. Kargolama süresi, toplama ve paket kontrolü
    /// <summary>"gecikti" past the deadline, "kritik" with 4 hours or less left, else "normal"; "" for closed orders.</summary>
    public static string KargoSuresi(Kayit siparis) => KalanSure(siparis) is not { } kalan ? ""
        : kalan < TimeSpan.Zero ? "gecikti" : kalan <= TimeSpan.FromHours(4) ? "kritik" : "normal";

    /// <summary>"3 sa 20 dk kaldı" / "1 gün 2 sa gecikti"; "" for closed orders.</summary>
    public static string KalanSureMetni(Kayit siparis)
    {
        if (KalanSure(siparis) is not { } kalan) return "";
        var a = kalan.Duration();
        var metin = a.TotalDays >= 1 ? $"{(int)a.TotalDays} gün {a.Hours} sa"
            : a.TotalHours >= 1 ? $"{(int)a.TotalHours} sa {a.Minutes} dk" : $"{Math.Max(1, a.Minutes)} dk";
        return metin + (kalan < TimeSpan.Zero ? " gecikti" : " kaldı");
    }

    /// <summary>Time left to the shipping deadline (negative when late); null for closed orders or no deadline.</summary>
    private static TimeSpan? KalanSure(Kayit siparis)
        => Acik.Contains(siparis.Metin("durum")) && Cevir.Tarih(siparis["kargolama_son"]) is { } son ? son - Saat.Simdi : null;

    /// <summary>"2× Termos, 1× Önlük +2": at most enFazla lines, then the count of the rest.</summary>
    public static string KalemOzeti(Uygulama app, long siparisId, int enFazla)
    {
        var satirlar = app.Db.Satirlar("SELECT k.`adet`, u.`ad` FROM `siparis_kalem` k LEFT JOIN `urun` u ON u.`id` = k.`urun_id` "
            + "WHERE k.`siparis_id` = ? ORDER BY k.`id`", siparisId);
        var ozet = string.Join(", ", satirlar.Take(enFazla).Select(r => r.Tam("adet") + "× " + r.Metin("ad")));
        return satirlar.Count > enFazla ? ozet + " +" + (satirlar.Count - enFazla) : ozet;
    }

    /// <summary>One row per product over the given orders (all open orders when none), in shelf order.</summary>
    public static List<Kayit> ToplamaSatirlari(Uygulama app, IReadOnlyCollection<long>? siparisIdleri)
    {
        bool secili = siparisIdleri is { Count: > 0 };
        var p = secili ? siparisIdleri!.Cast<object?>().ToArray() : Acik.Cast<object?>().ToArray();
        return app.Db.Satirlar("SELECT k.`urun_id`, u.`raf`, u.`stok_kodu`, u.`barkod`, u.`ad`, u.`fiziksel_stok`, "
            + "SUM(k.`adet`) AS `adet`, COUNT(DISTINCT k.`siparis_id`) AS `siparis` "
            + "FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` LEFT JOIN `urun` u ON u.`id` = k.`urun_id` "
            + $"WHERE s.`{(secili ? "id" : "durum")}` IN ({string.Join(", ", p.Select(_ => "?"))}) "
            + "GROUP BY k.`urun_id` ORDER BY COALESCE(u.`raf`, '') = '', u.`raf`, u.`ad`", p);
    }

    public sealed record PaketUrunu(string Raf, string Ad, string Barkod, string StokKodu, int Adet);

    /// <summary>What the package must hold: one entry per product with its total quantity.</summary>
    public static List<PaketUrunu> PaketBeklenen(Uygulama app, long siparisId)
        => app.Db.Satirlar("SELECT u.`raf`, u.`ad`, u.`barkod`, u.`stok_kodu`, SUM(k.`adet`) AS `adet` FROM `siparis_kalem` k "
                + "LEFT JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`siparis_id` = ? GROUP BY k.`urun_id` ORDER BY u.`raf`, u.`ad`", siparisId)
            .Select(r => new PaketUrunu(r.Metin("raf"), r.Metin("ad"), r.Metin("barkod"), r.Metin("stok_kodu"), (int)r.Tam("adet")))
            .ToList();

    /// <summary>
    /// The scan check the ship decision rests on, by the same rules as the screen: every code must
    /// match a product by barcode or stock code, and each count must equal the quantity exactly.
    /// </summary>
    public static (bool Tamam, string Ozet) PaketKontrol(Uygulama app, long siparisId, string okunan)
    {
        var beklenen = PaketBeklenen(app, siparisId);
        var sayilar = new int[beklenen.Count];
        var bilinmeyen = new List<string>();
        foreach (var kod in Regex.Split(okunan, "[\r\n,;\t]+").Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var k = Formatting.TrKucuk(kod);
            int i = beklenen.FindIndex(x => Formatting.TrKucuk(x.Barkod) == k || Formatting.TrKucuk(x.StokKodu) == k);
            if (i >= 0) sayilar[i]++;
            else bilinmeyen.Add(kod);
        }
        var sorunlar = new List<string>();
        if (beklenen.Count == 0) sorunlar.Add("siparişte ürün yok");
        var farkli = beklenen.Select((b, i) => (b, n: sayilar[i])).Where(x => x.n != x.b.Adet).Select(x => $"{x.b.Ad} {x.n}/{x.b.Adet}").ToList();
        if (farkli.Count > 0) sorunlar.Add("adedi tutmayan: " + string.Join(", ", farkli));
        if (bilinmeyen.Count > 0) sorunlar.Add("tanınmayan kod: " + string.Join(", ", bilinmeyen));
        return (sorunlar.Count == 0, sorunlar.Count == 0 ? "Tüm ürünler okutuldu." : string.Join("; ", sorunlar));
    }

    /// <summary>Bulk import mode: orders skip their per-order ad redistribution; the importer does it once per day.</summary>
    [ThreadStatic] private static bool topluMod;

    /// <summary>Sets bulk mode and returns the previous value, for a finally block to restore.</summary>
    public static bool Toplu(bool acik)
    {
        var onceki = topluMod;
        topluMod = acik;
        return onceki;
    }
    #endregion

    #region | N. Code 128
    /// <summary>ISO/IEC 15417 patterns of values 0–106: bar/space widths, bar first; 106 is stop with its end bar.</summary>
    public static readonly string[] Code128 = (
        "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 "
        + "123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 "
        + "232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 "
        + "313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 "
        + "111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 "
        + "111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 "
        + "114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112").Split(' ');

    /// <summary>
    /// Symbol values with start, check and stop. Digit runs of four or more (or all-digit data) go
    /// in set C, the rest in set B; text outside printable ASCII cannot be encoded and gives [].
    /// </summary>
    public static IReadOnlyList<int> Code128Degerler(string veri)
    {
        if (string.IsNullOrEmpty(veri) || veri.Any(c => c < 32 || c > 126)) return [];
        var d = new List<int>();
        char set = ' ';
        for (int i = 0; i < veri.Length;)
        {
            int rakam = 0;
            while (i + rakam < veri.Length && char.IsAsciiDigit(veri[i + rakam])) rakam++;
            if (rakam >= 4 || (rakam >= 2 && rakam == veri.Length))
            {
                if (set != 'C') d.Add(set == ' ' ? 105 : 99);
                set = 'C';
                for (; rakam >= 2; rakam -= 2, i += 2) d.Add((veri[i] - '0') * 10 + veri[i + 1] - '0');
            }
            else
            {
                if (set != 'B') d.Add(set == ' ' ? 104 : 100);
                set = 'B';
                d.Add(veri[i++] - 32);
            }
        }
        d.Add((d[0] + d.Select((v, i) => i * v).Sum()) % 103);
        d.Add(106);
        return d;
    }

    /// <summary>The black bars in modules, offset by the quiet zone; Toplam includes both quiet zones (0 when not encodable).</summary>
    public static (IReadOnlyList<(int X, int Genislik)> Cubuklar, int Toplam) Code128Cubuklar(string veri, int sessizBolge = 10)
    {
        var degerler = Code128Degerler(veri);
        if (degerler.Count == 0) return ([], 0);
        var cubuklar = new List<(int X, int Genislik)>();
        int x = sessizBolge;
        foreach (var desen in degerler.Select(v => Code128[v]))
            for (int j = 0; j < desen.Length; x += desen[j] - '0', j++)
                if (j % 2 == 0) cubuklar.Add((x, desen[j] - '0'));
        return (cubuklar, x + sessizBolge);
    }

    /// <summary>A standalone SVG: bars of the given height, modulGenisligi units per module, the text under them if asked.</summary>
    public static string Code128Svg(string veri, double yukseklik, double modulGenisligi, bool metin)
    {
        var (cubuklar, toplam) = Code128Cubuklar(veri);
        if (toplam == 0) return "";
        static string S(double d) => d.ToString("0.##", Inv);
        double en = toplam * modulGenisligi, boy = yukseklik + (metin ? 18 : 0);
        var s = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{S(en)}\" height=\"{S(boy)}\" viewBox=\"0 0 {S(en)} {S(boy)}\">");
        s.Append("<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/>");
        foreach (var (x, g) in cubuklar)
            s.Append($"<rect x=\"{S(x * modulGenisligi)}\" y=\"0\" width=\"{S(g * modulGenisligi)}\" height=\"{S(yukseklik)}\" fill=\"#000\"/>");
        if (metin)
            s.Append($"<text x=\"{S(en / 2)}\" y=\"{S(yukseklik + 14)}\" text-anchor=\"middle\" font-family=\"monospace\" font-size=\"13\">")
                .Append(Formatting.H(veri)).Append("</text>");
        return s.Append("</svg>").ToString();
    }
    #endregion
}
