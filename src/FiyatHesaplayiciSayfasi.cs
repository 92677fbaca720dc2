/*
 * Builds the price calculator page from the parameters held in the page context `b`. Ciz reads
 * each numeric input from the parameters, falling back to the product card, the listing and the
 * store. It runs OrderHelpers.FiyatHesap once per target store and shows the results, a profit
 * waterfall for the first row, and the problem-listing table built by IlanListesi. Every control
 * change writes its values back into `b.Parametreler` and calls `b.Yenile()`, so the page is
 * rebuilt from the parameters rather than updated in place. FiyatSablonu produces the export rows
 * for the listings that IlanListesi loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace PazarKarPro;

/// <summary>Fiyat hesaplayıcı sayfası: maliyet, paketleme, komisyon, kargo, hizmet bedeli, reklam ve KDV'den
///   mağaza bazında başabaş ve hedef fiyatı hesaplar; zarar eden ve düşük marjlı ilanları listeler,
///   seçili ilanlara yeni ya da kampanya fiyatı uygular ve fiyat şablonu üretir.</summary>
public static class FiyatHesaplayiciSayfasi
{
    /// <summary>
    /// Invariant culture is used so the decimals and ids written into the parameters read back the
    /// same whatever the user's locale is (12.5, not "12,5").
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// These are the names of the numeric inputs. The product change handler removes all of them so
    /// the newly chosen product's card values become the defaults instead of the numbers typed for
    /// the previous product.
    /// </summary>
    private static readonly string[] SayiAlanlari =
        { "maliyet", "paketleme", "desi", "kdv", "komisyon", "marj", "kargo", "hizmet", "reklam", "fiyat" };

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Write permission gates the revert confirmation, the selection and new-price columns, and
        // the bulk apply button.
        var yazabilir = app.Kimlik.Izin("ilan", "yaz");
        // Any value other than "tumu", including a missing one, falls back to the "sorunlu"
        // filter.
        var durumFiltre = b.Al("durum") == "tumu" ? "tumu" : "sorunlu";
        var magazaFiltre = b.AlTam("m");

        // The revert confirmation replaces the whole page only when the listing exists, has a
        // pre-campaign price and the user can write. Otherwise the normal calculator is rendered.
        if (b.Al("islem") == "geri_al")
        {
            var gid = b.Id;

            if (gid is not null)
            {
                var ilan = app.Bul("ilan", gid.Value);

                if (ilan is not null && ilan["kampanya_oncesi_fiyat"] is not null && yazabilir)
                {
                    // The old price is read once at render time, and the button applies this
                    // captured value.
                    var eski = OrderHelpers.F(ilan["kampanya_oncesi_fiyat"]);

                    return UiBuilder.Kart(UiBuilder.Dikey(14,
                        PkArayuz.ZenginMetin("**" + app.GorunumAdi("ilan", ilan) + "** ilanının fiyatı " +
                                             Formatting.ParaBicim(ilan["satis_fiyati"], "₺") + " → **" +
                                             Formatting.ParaBicim(eski, "₺") +
                                             "** olarak değiştirilecek ve fiyat geçmişine \"Kampanya sonu dönüş\" olarak yazılacak."),
                        UiBuilder.Yatay(8, UiBuilder.Buton("Eski fiyata dön", "ana", "geri", () =>
                        {
                            // If Dene returns false, the handler stops before notifying,
                            // announcing or navigating.
                            if (!PkArayuz.Dene(app, () =>
                                    OrderHelpers.FiyatDegistir(app, gid.Value, eski, "kampanya_donus", null)))
                                return;

                            app.Bildir("basari", "Fiyat kampanya öncesine (" +
                                                 Formatting.ParaBicim(eski, "₺") +
                                                 ") döndürüldü.");
                            KayitIslemleri.Duyur("ilan", gid.Value);
                            Gezgin.Ac("ilan", gid.Value);
                        }),
                            UiBuilder.Buton("Vazgeç", "hayalet", null, () => Gezgin.Ac("ilan", gid.Value)))),
                        "Kampanya bitişi");
                }
            }
        }

        // A listing context exists only when the page was opened on an `ilan` record.
        Kayit? il = b.Varlik == "ilan" && b.Id is not null ? app.Bul("ilan", b.Id.Value) : null;

        var urunId = b.AlTam("urun");

        // The explicit `urun` parameter wins. Otherwise the id comes from the listing's product,
        // then from the record id when the page was opened on a product. A result of 0 means a
        // manual calculation with no product.
        if (urunId == 0)
            urunId = il?.Tam("urun_id") ?? (b.Varlik == "urun" ? b.Id ?? 0 : 0);

        var hedefMagaza = b.AlTam("magaza");

        // The store is resolved the same way: the `magaza` parameter first, then the listing's
        // store, otherwise 0 for all active stores.
        if (hedefMagaza == 0)
            hedefMagaza = il?.Tam("magaza_id") ?? 0;

        var us = urunId != 0 ? OrderHelpers.Satir(app, "urun", urunId) : null;

        // A missing or empty parameter yields the default. A present value replaces the default
        // with whatever Formatting.SayiCoz returns for it.
        decimal? ReadDecimalParam(string ad, decimal? varsayilan = null)
        {
            var deger = b.Al(ad);

            return !string.IsNullOrEmpty(deger) ? Formatting.SayiCoz(deger) : varsayilan;
        }

        // The precedence is typed parameter, then product card field, then constant. The cost may
        // stay null here and is treated as 0 in the calculation.
        var maliyet = ReadDecimalParam("maliyet", ReadDecimalField(us, "alis_maliyeti"));
        var paketleme = ReadDecimalParam("paketleme", ReadDecimalField(us, "paketleme_maliyeti") ?? 0);
        // Ücretli desi falls back to 1 when there is no product or its `ucretli_desi` field is
        // empty.
        var desi = ReadDecimalParam("desi", us is null ? 1m : OrderHelpers.BosNull(us["ucretli_desi"]) is null ? 1 : OrderHelpers.F(us["ucretli_desi"])) ?? 1;
        // KDV comes from the parameter, then the product's rate, then the sector setting, whose
        // own default is 20.
        var kdv = ReadDecimalParam("kdv", ReadDecimalField(us, "kdv_orani") ?? app.SektorAyarOndalik("kdv_varsayilan", 20))
                  ?? 20;
        var marj = ReadDecimalParam("marj", ReadDecimalField(us, "hedef_marj") ?? 20) ?? 20;
        // Commission, shipping, service fee and price may stay null at this point so that
        // per-store values can fill them inside the store loop. Shipping and service fee have no
        // record-level default here.
        var kom = ReadDecimalParam("komisyon", ReadDecimalField(il, "komisyon_orani"));
        var kargo = ReadDecimalParam("kargo");
        var hizmet = ReadDecimalParam("hizmet");
        var reklam = ReadDecimalParam("reklam", ReadDecimalField(il, "reklam_birim") ?? 0) ?? 0;
        var fiyat = ReadDecimalParam("fiyat", ReadDecimalField(il, "satis_fiyati"));
        // The `fiyat_99` setting is passed to FiyatHesap and also switches the rounding note in
        // the explanatory text.
        var son99 = app.SektorAyarBool("fiyat_99", true);

        const string urunBos = "Ürün (seçilirse maliyet ve ölçü karttan gelir)";

        // Lists up to 1000 active products ordered by name, each labelled with its name and stock
        // code.
        var urunSecim = UiBuilder.Secim(urunBos, app.Listele("urun", new Kosul { ["aktif"] = 1 }, "ad ASC", 1000)
            .Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad") + " (" + x.Metin("stok_kodu") + ")")), urunId != 0 ? urunId.ToString(Inv) : null, "Elle hesapla…");

        var magazalar = app.Listele("magaza", new Kosul { ["aktif"] = 1 }, "magaza_adi ASC");

        var magazaSecim = UiBuilder.Secim("Mağaza", magazalar.Select(m => new SecimOgesi(m.Id.ToString(Inv), app.GorunumAdi("magaza", m))),
            hedefMagaza != 0 ? hedefMagaza.ToString(Inv) : null, "Tüm aktif mağazalar");

        // When the product changes, the handler does nothing if the id is the same as the current
        // one. Otherwise it drops the typed numbers and the `v`/`id` record binding, so the page
        // is no longer tied to the opened record, while keeping the chosen store.
        urunSecim.Degisti += (_, _) =>
        {
            var s = urunSecim.SeciliDeger;

            if ((string.IsNullOrEmpty(s) ? 0 : Cevir.Tam(s)) == urunId) return;

            foreach (var n in SayiAlanlari) b.Parametreler.Remove(n);

            b.Parametreler.Remove("v");
            b.Parametreler.Remove("id");

            if (hedefMagaza != 0) b.Parametreler["magaza"] = hedefMagaza.ToString(Inv);

            if (string.IsNullOrEmpty(s))
                b.Parametreler.Remove("urun");
            else
                b.Parametreler["urun"] = s;

            b.Yenile();
        };

        // Each input field is paired with the parameter name that Hesapla and the store handler
        // write it back under.
        var girdiler = new (string Ad, SayiAlani K)[]
        {
            ("maliyet", MakeNumberField("Alış maliyeti (KDV hariç)", maliyet, "₺")),
            ("paketleme", MakeNumberField("Paketleme", paketleme, "₺")),
            ("desi", MakeNumberField("Ücretli desi", desi)),
            ("kdv", MakeNumberField("KDV", kdv, "%")),
            ("komisyon", MakeNumberField("Komisyon (boşsa ilan / tarife)", kom, "%")),
            ("marj", MakeNumberField("Hedef marj", marj, "%")),
            ("kargo", MakeNumberField("Kargo (boşsa tarife)", kargo, "₺")),
            ("hizmet", MakeNumberField("Hizmet bedeli (boşsa mağaza)", hizmet, "₺")),
            ("reklam", MakeNumberField("Birim reklam", reklam, "₺")),
            ("fiyat", MakeNumberField("Denenecek satış fiyatı (KDV dahil)", fiyat, "₺"))
        };

        // Unlike a product change, a store change carries the typed values over. A blank box
        // becomes an empty string, which ReadDecimalParam treats as missing, so that field's
        // default applies again.
        magazaSecim.Degisti += (_, _) =>
        {
            var s = magazaSecim.SeciliDeger;

            if ((string.IsNullOrEmpty(s) ? 0 : Cevir.Tam(s)) == hedefMagaza) return;

            foreach (var (alan, kutu) in girdiler)
                b.Parametreler[alan] = kutu.Deger is { } d ? d.ToString(Inv) : string.Empty;

            b.Parametreler.Remove("v");
            b.Parametreler.Remove("id");

            if (urunId != 0) b.Parametreler["urun"] = urunId.ToString(Inv);

            if (string.IsNullOrEmpty(s))
                b.Parametreler.Remove("magaza");
            else
                b.Parametreler["magaza"] = s;

            b.Yenile();
        };

        // Writes every input back, with blanks as empty strings so record defaults are reapplied,
        // then rebuilds without the record binding.
        var hesapla = UiBuilder.Buton("Hesapla", "ana", "hesap", () =>
        {
            foreach (var (n, k) in girdiler)
            {
                if (k.Deger is { } d) b.Parametreler[n] = d.ToString(Inv);
                else b.Parametreler[n] = string.Empty;
            }

            if (urunId != 0) b.Parametreler["urun"] = urunId.ToString(Inv);

            if (hedefMagaza != 0) b.Parametreler["magaza"] = hedefMagaza.ToString(Inv);

            b.Parametreler.Remove("v");
            b.Parametreler.Remove("id");
            b.Yenile();
        });

        var temizle = UiBuilder.Buton("Temizle", "hayalet", "kapat", () =>
        {
            // Clearing everything also drops the filters and record binding, so the page reopens
            // with no product and all active stores.
            b.Parametreler.Clear();
            b.Yenile();
        });

        var giris = UiBuilder.Kart(UiBuilder.Dikey(14,
            UiBuilder.Form([(urunSecim, AlanGenisligi.Yarim), (magazaSecim, AlanGenisligi.Yarim),
                ..girdiler.Select(g => ((UIElement)g.K, AlanGenisligi.Ceyrek))]),
            UiBuilder.Yatay(8, hesapla, temizle)), "Hesaplayıcı");

        // When a store is chosen but it is not among the active stores, this list is empty.
        var hedef = hedefMagaza != 0
            ? magazalar.Where(x => x.Id == hedefMagaza).ToList()
            : magazalar;

        var sonuclar = new List<HesapSatiri>();

        // With no target store, a single null entry yields one "Elle hesap" row in which the
        // listing and tariff lookups are skipped.
        foreach (var m in hedef.Count > 0 ? (IEnumerable<Kayit?>)hedef : new Kayit?[1])
        {
            // Takes one listing of this product in this store, looked up only when both a store
            // and a product are known.
            var ilanM = m is not null && urunId != 0
                ? app.Db.Satir("SELECT * FROM `ilan` WHERE `magaza_id` = ? AND `urun_id` = ? LIMIT 1", m.Id, urunId)
                : null;

            // Commission precedence is: typed value, then this store's listing, then the tariff
            // for the store's marketplace and the product category, then 0.
            var kd = kom ?? ReadDecimalField(ilanM, "komisyon_orani") ??
                     (m is null ? null : OrderHelpers.KomisyonTarifesi(app, m.Metin("pazaryeri"), us?.MetinVeyaNull("kategori")))
                     ?? 0;

            // Shipping may remain null when there is no tariff. The row then shows a "Tarife yok"
            // badge and the calculation uses 0.
            var kg = kargo ?? (m is null ? null : OrderHelpers.KargoUcret(app, m.Metin("pazaryeri"), m.Metin("varsayilan_kargo"), desi)
            );

            // The service fee comes from the typed value, then the store's `hizmet_bedeli`; the
            // manual row uses 0.
            var hb = hizmet ?? (m is not null ? OrderHelpers.F(m["hizmet_bedeli"]) : 0m);

            // The trial price is the typed value, otherwise this store's listing price. Null means
            // the calculation runs without a price.
            var f = fiyat ?? ReadDecimalField(ilanM, "satis_fiyati");

            var h = OrderHelpers.FiyatHesap(new OrderHelpers.FiyatGirdi
            {
                Maliyet = maliyet ?? 0,
                Paketleme = paketleme ?? 0,
                Kargo = kg ?? 0,
                Hizmet = hb,
                Reklam = reklam,
                Kdv = kdv,
                Komisyon = kd,
                Marj = marj,
                Fiyat = f
            }, son99);

            sonuclar.Add(new HesapSatiri(m, ilanM, kd, kg, hb, f, h));
        }

        var tablo = UiBuilder.Kart(
            UiBuilder.Tablo(
                [
                    new TabloSutunu("Mağaza", false, "1.6*"), new TabloSutunu("Komisyon"),
                    new TabloSutunu("Kargo"), new TabloSutunu("Hizmet"),
                    new TabloSutunu("Toplam gider (F)"), new TabloSutunu("Başabaş"),
                    new TabloSutunu("Hedef (%" + Formatting.SayiKisa(marj, 4) + ")"), new TabloSutunu("Satış fiyatı"),
                    new TabloSutunu("Kâr / marj"), new TabloSutunu("Durum", false, "1.3*", 0, true)
                ],
                sonuclar.Select(r =>
                {
                    var h = r.H;

                    // For example, a price of 120 with KDV 20 and a `stopaj_orani` of 1 gives 120
                    // / 1.2 × 1 / 100 = 1.00, shown as stopaj in the profit cell. Without a store
                    // rate the multiplier is 1.
                    decimal? net = r.Fiyat is { } fv
                        ? fv / (1m + kdv / 100m) * (r.Magaza is not null && r.Magaza["stopaj_orani"] is not null
                            ? OrderHelpers.F(r.Magaza["stopaj_orani"])
                            : 1m) / 100
                        : null;

                    Border? etket = null;

                    // A badge appears only when there is both a price and a breakeven. Below
                    // breakeven the row is marked Zarar; with no target or below the target it is
                    // marked Düşük marj; otherwise Hedefte. For example, breakeven 80, target 100
                    // and price 90 gives Düşük marj.
                    if (r.Fiyat is { } rf && h.Basabas is { } ba)
                    {
                        etket = rf < ba ? UiBuilder.Rozet("Zarar", "kirmizi") :
                            h.HedefHam is not { } hh || rf < hh ? UiBuilder.Rozet("Düşük marj", "sari") : UiBuilder.Rozet("Hedefte", "yesil");
                    }

                    var dy = UiBuilder.Dikey(3);

                    if (etket is not null) dy.Children.Add(etket);

                    if (h.Not is not null) dy.Children.Add(UiBuilder.Yazi(h.Not, true, 11.5));

                    var ac = r.Ilan?.Id ?? 0;

                    // Rows backed by a listing get a second line inviting a click. The row without
                    // a store is labelled as a manual calculation.
                    var mg = r.Magaza is not null
                        ? ac == 0
                            ? (object)app.GorunumAdi("magaza", r.Magaza)
                            : PkArayuz.IkiSatir(app.GorunumAdi("magaza", r.Magaza), "ilan kaydı var — satıra tıklayın")
                        : "Elle hesap";

                    return new object?[]
                    {
                        mg, "%" + Formatting.SayiKisa(r.Kom, 2),
                        r.Kargo is { } k ? Formatting.ParaBicim(k, "₺") : UiBuilder.Rozet("Tarife yok", "gri"),
                        Formatting.ParaBicim(r.Hizmet, "₺"), Formatting.ParaBicim(h.Gider, "₺"),
                        PkArayuz.Kalin(h.Basabas is { } bs ? Formatting.ParaBicim(bs, "₺") : "—"),
                        PkArayuz.Kalin(h.Hedef is { } hd ? Formatting.ParaBicim(hd, "₺") : "—"),
                        r.Fiyat is { } fy ? Formatting.ParaBicim(fy, "₺") : "—",
                        h.Kar is { } k2 ? PkArayuz.IkiSatir(PkArayuz.Tutar(k2, true), "marj " + (h.Marj is { } mp ? "%" + Formatting.SayiKisa(mp, 1) : "—") + (net is { } nv ? " · stopaj " + Formatting.ParaBicim(OrderHelpers.Y(nv), "₺") : string.Empty), false, null, true) : "—", dy
                    };
                }).ToList(), null, i =>
                {
                    // Clicking a row opens its listing only when that row has one.
                    var ia = sonuclar[i].Ilan;

                    if (ia is not null) Gezgin.Ac("ilan", ia.Id);
                }, "Kayıt bulunamadı."), "Hesap" + (us is not null ? " — " + us.Metin("ad") : string.Empty));

        UIElement ilanlar = IlanListesi(app, b,
            yazabilir,
            durumFiltre,
            magazaFiltre,
            magazalar);

        UIElement[] elemanlar =
        [
            giris,
            tablo,
            PkArayuz.Aciklama("F = alış + paketleme + kargo + hizmet bedeli + reklam (KDV hariç). " +
                              "Başabaş = F / (1/(1+KDV) − komisyon); hedef = F / ((1 − marj)/(1+KDV) − komisyon)" +
                              (son99 ? ", ,99'a yukarı yuvarlanır" : string.Empty) +
                              ". Stopaj gider değildir, vergiden mahsup edilir.")
        ];

        // The waterfall is drawn only for the first result row, and only when it has a price and a
        // net sale.
        if (sonuclar.FirstOrDefault() is { Fiyat: not null, H.NetSatis: not null } ilk)
        {
            elemanlar = [..elemanlar, UiBuilder.Kart(PkArayuz.Selale(new OrderHelpers.SelaleVerisi(
                    ilk.Fiyat.Value, 0, ilk.H.KdvTutari ?? 0, ilk.H.NetSatis ?? 0, ilk.H.KomisyonTutari ?? 0,
                    ilk.Kargo ?? 0, ilk.Hizmet, reklam, maliyet.GetValueOrDefault() + paketleme.GetValueOrDefault(), 0,
                    ilk.H.Kar ?? 0, OrderHelpers.Y((ilk.H.NetSatis ?? 0) * (ilk.Magaza?["stopaj_orani"] is not null ? OrderHelpers.F(ilk.Magaza["stopaj_orani"]) : 1m) / 100)), string.Empty, false),
                    "Bu fiyatta kâr şelalesi" + (ilk.Magaza is not null ? " — " + app.GorunumAdi("magaza", ilk.Magaza) : string.Empty))];
        }

        elemanlar = [..elemanlar, ilanlar, PkArayuz.Aciklama(
            "İndirim duyurusu yapacaksanız \"son 30 günün en düşük fiyatı\" sütunundaki tutarı önceki fiyat olarak gösterin. " +
            "Toplu güncellemeden sonra fiyatları pazaryerine şablonla yükleyin (bu sürümde doğrudan API gönderimi yoktur).")];

        return new SayfaIcerigi(UiBuilder.Dikey(16, elemanlar));
    }

    private sealed record HesapSatiri(Kayit? Magaza, Kayit? Ilan, decimal Kom, decimal? Kargo, decimal Hizmet, decimal? Fiyat,
        OrderHelpers.FiyatSonucu H);

    private static UIElement IlanListesi(Uygulama app, SayfaBaglami b, bool yazabilir, string durumFiltre, long magazaFiltre,
        List<Kayit> magazalar)
    {
        // The "sorunlu" filter matches three `fiyat_durumu` values. Passive listings are excluded
        // under both filters.
        var kosul = durumFiltre != "tumu"
            ? new Kosul { ["fiyat_durumu"] = new[] { "zarar", "dusuk_marj", "maliyet_eksik" } }
            : new Kosul();

        if (magazaFiltre != 0) kosul["magaza_id"] = magazaFiltre;

        kosul["ilan_durumu !="] = "pasif";

        // At most 500 listings are loaded, ordered by status descending and then by product.
        var ilanlar = app.Listele("ilan", kosul, "fiyat_durumu DESC, urun_id ASC", 500);

        var kapsam = PkArayuz.Secim(new[]
            {
                new SecimOgesi("sorunlu", "Zarar, düşük marj ve eksik maliyet"),
                new SecimOgesi("tumu", "Tüm ilanlar")
            },
            durumFiltre, null, 270);

        var magaza = PkArayuz.Secim(magazalar.Select(m => new SecimOgesi(m.Id.ToString(Inv), app.GorunumAdi("magaza", m))),
            magazaFiltre != 0 ? magazaFiltre.ToString(Inv) : null, "Tüm mağazalar", 230);

        // Does nothing when neither the scope nor the store differs from the current parameters.
        // Otherwise it stores both and rebuilds the page.
        void ApplyFilters()
        {
            var d = kapsam.SeciliDeger ?? "sorunlu";
            var m = magaza.SeciliDeger;

            if (d == durumFiltre && (m ?? string.Empty) == (magazaFiltre != 0 ? magazaFiltre.ToString(Inv) : string.Empty)) return;

            b.Parametreler["durum"] = d;

            if (string.IsNullOrEmpty(m))
                b.Parametreler.Remove("m");
            else
                b.Parametreler["m"] = m;

            b.Yenile();
        }

        kapsam.Degisti += (_, _) => ApplyFilters();
        magaza.Degisti += (_, _) => ApplyFilters();

        // The template is built from this same filtered list of at most 500 listings.
        var sablon = PkRapor.IndirDugmesi(app, "fiyat-sablonu",
            () => FiyatSablonu(app, ilanlar), "Fiyat şablonu (Excel / CSV)");

        var secimler = new List<(CheckBox, TextBox, Kayit)>();
        var v = new List<object?[]>();

        foreach (var k in ilanlar)
        {
            // The new-price box is prefilled with the target price, or with the current price when
            // there is no target.
            var g = k["hedef_fiyat"] ?? k["satis_fiyati"];

            var sc = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç" };

            var kutu = new TextBox
            {
                Text = Formatting.SayiKisa(g, 2), Width = 104, TextAlignment = TextAlignment.Right, ToolTip = "Yeni fiyat"
            };

            // Checkbox and text box pairs are registered only for writers. For readers those
            // columns are null.
            if (yazabilir) secimler.Add((sc, kutu, k));

            var dy = UiBuilder.Dikey(2, PkArayuz.SecimRozeti(app, "ilan", "fiyat_durumu", k["fiyat_durumu"]));

            if (!k.Bos("hesap_notu")) dy.Children.Add(UiBuilder.Yazi(Formatting.Kisalt(k.Metin("hesap_notu"), 80), true, 11.5));

            v.Add([
                yazabilir ? sc : null, PkArayuz.IkiSatir(app.GorunumAdi("urun", k.Tam("urun_id")), app.GorunumAdi("magaza", k.Tam("magaza_id"))),
                Formatting.ParaBicim(k["satis_fiyati"], "₺"), Formatting.ParaBicim(k["basabas_fiyat"], "₺"), Formatting.ParaBicim(k["hedef_fiyat"], "₺"),
                k["son30"] is not null ? Formatting.ParaBicim(k["son30"], "₺") : "—", k["tahmini_marj"] is not null ? "%" + Formatting.SayiKisa(k["tahmini_marj"], 1) : "—",
                dy, yazabilir ? kutu : null
            ]);
        }

        var tablo = UiBuilder.Tablo([
                new TabloSutunu(string.Empty, false, "46"), new TabloSutunu("İlan", false, "2*"),
                new TabloSutunu("Satış fiyatı"), new TabloSutunu("Başabaş"), new TabloSutunu("Hedef"),
                new TabloSutunu("Son 30 gün en düşük"), new TabloSutunu("Marj"), new TabloSutunu("Durum", false, "1.6*", 0, true),
                new TabloSutunu("Yeni fiyat", false)
            ], v, null, i => Gezgin.Ac("ilan", ilanlar[i].Id),
            durumFiltre == "tumu" ? "İlan yok." : "Maliyet altı ya da düşük marjlı ilan yok.");

        var eleman = UiBuilder.Dikey(12, UiBuilder.Yatay(10, kapsam, magaza, sablon), tablo);

        if (yazabilir && v.Count > 0)
        {
            var kampanya = PkArayuz.TarihSecici(null, 150);
            var duyur = UiBuilder.Buton("Seçili ilanlara yeni fiyatı uygula", "ana", "onay", () =>
            {
                // When a campaign end date is chosen, the price change is recorded as "kampanya"
                // with that date. Otherwise it is recorded as "toplu_guncelleme".
                var bitis = kampanya.Deger?.ToString("yyyy-MM-dd", Inv);
                var d = 0;
                var hata = new List<string>();

                foreach (var (sc, kutu, k) in secimler)
                {
                    if (sc.IsChecked != true) continue;

                    var yeni = Formatting.SayiCoz(kutu.Text);

                    // Unparsable and non-positive entries are skipped, as are changes smaller than
                    // 0.005. For example, 99.99 against a current 99.994 is treated as unchanged.
                    if (yeni is not > 0 || Math.Abs(yeni.Value - OrderHelpers.F(k["satis_fiyati"])) < 0.005m) continue;

                    try
                    {
                        OrderHelpers.FiyatDegistir(app, k.Id, yeni.Value, bitis is not null ? "kampanya" : "toplu_guncelleme", bitis);
                        d++;
                    }
                    catch (Hata hx)
                    {
                        hata.Add(app.GorunumAdi("ilan", k) + ": " + hx.Message);
                    }
                }

                app.Bildir(d > 0 ? "basari" : "uyari",
                    d > 0
                        ? d + " ilanın fiyatı güncellendi ve fiyat geçmişine yazıldı. Yeni fiyatları pazaryerine \"Fiyat şablonu\" ile yükleyin."
                        : "Değişen fiyat yok (yeni fiyat girip satırı seçin).");

                // Only the first five errors are shown, joined on one line.
                if (hata.Count > 0) app.Bildir("hata", string.Join(" · ", hata.Take(5)));

                // After a bulk change, the announcement uses id 0 rather than a single listing id.
                if (d > 0) KayitIslemleri.Duyur("ilan", 0);

                b.Yenile();
            });

            var satir = new WrapPanel();

            // Gives the label, date picker and button the same margins and vertical centering
            // inside the wrapping row.
            foreach (var x in new UIElement[] { PkArayuz.Etiket("Kampanya fiyatıysa bitiş tarihi"), kampanya, duyur })
            {
                if (x is FrameworkElement fe) { fe.Margin = new Thickness(0, 4, 10, 4); fe.VerticalAlignment = VerticalAlignment.Center; }
                satir.Children.Add(x);
            }

            eleman.Children.Add(satir);
        }

        return UiBuilder.Kart(eleman,
            "Maliyet altı ve düşük marjlı ilanlar (" + ilanlar.Count + ")");
    }

    /// <summary>
    /// Returns a header row plus one row per listing. The barcode is the listing's own, then the
    /// product's, otherwise empty. Every price column except the current price is left blank when
    /// its value is null.
    /// </summary>
    private static List<string[]> FiyatSablonu(Uygulama app, List<Kayit> ilanlar)
    {
        var v = new List<string[]> { new[]
        {
            "Mağaza", "Barkod", "Pazaryeri ürün kodu", "Ürün", "Satış fiyatı (KDV dahil)", "Liste fiyatı",
            "Önerilen hedef fiyat", "Başabaş fiyatı", "Son 30 gün en düşük", "Fiyat durumu"
        } };

        foreach (var k in ilanlar)
        {
            var us = OrderHelpers.Satir(app, "urun", k.Tam("urun_id"));

            v.Add([
                app.GorunumAdi("magaza", k.Tam("magaza_id")), OrderHelpers.BosNull(k["ilan_barkod"]) ?? us?.Metin("barkod") ?? string.Empty,
                k.Metin("pazaryeri_kodu"),
                us?.Metin("ad") ?? string.Empty,
                PkRapor.SayiCsv(k["satis_fiyati"]),
                k["liste_fiyati"] is not null ? PkRapor.SayiCsv(k["liste_fiyati"]) : string.Empty,
                k["hedef_fiyat"] is not null ? PkRapor.SayiCsv(k["hedef_fiyat"]) : string.Empty,
                k["basabas_fiyat"] is not null ? PkRapor.SayiCsv(k["basabas_fiyat"]) : string.Empty,
                k["son30"] is not null ? PkRapor.SayiCsv(k["son30"]) : string.Empty, app.Goster("ilan", "fiyat_durumu", k["fiyat_durumu"]!)]);
        }

        return v;
    }

    /// <summary>
    /// Returns null for a null record or a null field, which lets callers chain `??` fallbacks.
    /// </summary>
    internal static decimal? ReadDecimalField(Kayit? k, string a) =>
        k is not null && k[a] is not null ? OrderHelpers.F(k[a]!) : null;

    /// <summary>
    /// A null value is passed to UiBuilder.Sayi as null without going through OrderHelpers.Y.
    /// </summary>
    internal static SayiAlani MakeNumberField(string etiket, decimal? deger, string? birim = null) =>
        UiBuilder.Sayi(etiket, deger is not null ? OrderHelpers.Y(deger.Value) : null, 2, birim);
}
