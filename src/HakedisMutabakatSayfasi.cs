/*
 * Builds the reconciliation page for one marketplace settlement record. It loads the settlement's
 * statement lines and groups those that carry an order id by order and transaction type. For each
 * order it compares the stored expected payout with the sum of that order's statement lines. It
 * also lists statement lines without an order and delivered orders whose payment date has passed
 * while still pending. Ciz computes these lists once, and the table, the apply button, the CSV
 * export and the A4 print all reuse them through closures. Every "difference" check uses the same
 * rule: an absolute gap greater than 1.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

/// <summary>Hakediş mutabakatı: ekstre satırlarını siparişlerle eşleştirip beklenen ↔ gerçekleşen hakedişi karşılaştırır; eşleşmeyen ve ödenmeyen siparişleri listeler; gerçekleşeni uygulatır.</summary>
public static class HakedisMutabakatSayfasi
{
    /// <summary>
    /// Ids are turned into strings with the invariant culture so selection values compare the same
    /// way under any UI culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// These transaction types get their own columns in the table or the CSV. Every other type is
    /// summed into SiparisSatiri.Diger.
    /// </summary>
    static readonly string[] AnaTurler = { "satis", "komisyon", "komisyon_iadesi", "kargo", "hizmet_bedeli", "stopaj", "iade" };

    /// <summary>Siparişe eşleşen bir hakediş ekstre satırı (mutabakat listesi 1. bölüm).</summary>
    private sealed record SiparisSatiri(CY.Veri.Kayit Siparis, Dictionary<string, decimal> Turler, decimal Beklenen, decimal Gercek, decimal Fark, decimal KomBek, decimal KargoBek, decimal Diger);
    /// <summary>
    /// Builds a table cell for one transaction type. It shows a muted dash when the order has no
    /// line of that type. When an expected amount is given, the absolute actual is compared with
    /// it. Example: t = -118.50 and b = 120 gives |118.50 − 120| = 1.50 &gt; 1, so the cell turns
    /// red and adds "bekl. -120 ₺" (the expected value shown negated).
    /// </summary>
    static UIElement HucreI(SiparisSatiri r, string tur, decimal? beklenen = null)
    {
        if (!r.Turler.TryGetValue(tur, out var t)) return UiBuilder.Yazi("—", muted: true);
        if (beklenen is decimal b && Math.Abs(Math.Abs(t) - b) > 1m) return PkArayuz.IkiSatir(Formatting.ParaBicim(t, "₺"), "bekl. " + Formatting.ParaBicim(-b, "₺"), false, "DangerBrush", true);
        return UiBuilder.Yazi(Formatting.ParaBicim(t, "₺"), false, 12.8);
    }
    /// <summary>
    /// Returns 0 for a missing type, so CSV sums such as komisyon + komisyon_iadesi still work when
    /// one side is absent.
    /// </summary>
    static decimal HucreT(SiparisSatiri r, string tur) => r.Turler.TryGetValue(tur, out var t) ? t : 0;
    /// <summary>
    /// Plain-text twin of HucreI for the printed report. It uses the same 1-unit rule and puts the
    /// expected value on a second line.
    /// </summary>
    static string HucreM(SiparisSatiri r, string tur, decimal? beklenen = null)
    {
        if (!r.Turler.TryGetValue(tur, out var t)) return "—";
        return Formatting.ParaBicim(t, "₺") + (beklenen is decimal b && Math.Abs(Math.Abs(t) - b) > 1m ? "\nbekl. " + Formatting.ParaBicim(-b, "₺") : "");
    }

    /// <summary>
    /// Reads the "id" page parameter and builds the page content: the selector bar, summary tiles,
    /// three tables and the action buttons.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var db = app.Db;
        // A missing or non-numeric id becomes 0, which means "nothing chosen yet".
        var id = Cevir.SayisalMi(b.Al("id")) ? Cevir.Tam(b.Al("id")) : 0;

        // Permissions are read once per render. The apply button checks the write permission again
        // when it is clicked.
        var izinYaz = app.Kimlik.Izin("hakedis", "yaz");
        var izinSip = app.Kimlik.Izin("siparis", "oku");

        // Hakediş seçimi — son dönem üstte.
        var hakedisler = app.Listele("hakedis", new Kosul(), "donem_bit DESC", 200);
        // The list is ordered by donem_bit descending and capped at 200, so index 0 is the
        // settlement with the latest period end.
        if (id == 0 && hakedisler.Count > 0) id = hakedisler[0].Id;
        var hedefSecim = hakedisler.Select(h => new SecimOgesi(h.Id.ToString(Inv),
            app.GorunumAdi("magaza", h.Tam("magaza_id")) + " · " + Formatting.TarihBicim(h["donem_bas"]) + " – " + Formatting.TarihBicim(h["donem_bit"]) + " · " + app.Goster("hakedis", "durum", h["durum"]))).ToList();
        var secim = PkArayuz.Secim(hedefSecim, id != 0 ? id.ToString(Inv) : null, "Hakediş seçin…", 460);
        secim.Degisti += (_, _) =>
        {
            var d = secim.SeciliDeger;
            // Returning on an empty value or the already-shown id keeps the page from refreshing
            // again with the same parameters.
            if (string.IsNullOrEmpty(d) || d == id.ToString(Inv)) return;
            // All parameters are cleared before id is set, so the refreshed page carries only the
            // new selection.
            b.Parametreler.Clear(); b.Parametreler["id"] = d; b.Yenile();
        };
        var ekstreImport = UiBuilder.Buton("Ekstre içe aktar", "hayalet", "yukle", () => Gezgin.Sayfa("veri-aktarim", new { sekme = "ekstre" }));
        var cubuk = PkArayuz.FiltreCubugu(PkArayuz.Etiket("Hakediş"), secim, ekstreImport);

        var h = id != 0 ? app.Bul("hakedis", id) : null;
        // Reached when no settlement exists or the given id no longer resolves. The page then
        // shows only the bar and an empty-state card offering a statement import.
        if (h is null)
            return new SayfaIcerigi(UiBuilder.Dikey(16, cubuk, UiBuilder.Kart(UiBuilder.Bos("Mutabakat için önce pazaryerinin cari hesap ekstresini içe aktarın ya da hakediş kaydı oluşturun.", "terazi",
                UiBuilder.Buton("Ekstre içe aktar", "ana", "yukle", () => Gezgin.Sayfa("veri-aktarim", new { sekme = "ekstre" }))))));

        // Lines come in id order. Together with the ordered dictionary, this keeps orders in the
        // order they first appear on the statement.
        var kalemler = db.Satirlar("SELECT * FROM `hakedis_kalem` WHERE `hakedis_id` = ? ORDER BY `id`", id);
        var grup = new OrderedDictionary<long, Dictionary<string, decimal>>();
        var eslesmeyen = new List<CY.Veri.Kayit>();
        foreach (var k in kalemler)
        {
            // Lines with an empty order id are kept aside for the unmatched table and never reach
            // the grouping.
            if (Cevir.Bos(k["siparis_id"])) { eslesmeyen.Add(k); continue; }
            var sid = k.Tam("siparis_id");
            if (!grup.TryGetValue(sid, out var dict)) grup[sid] = dict = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var tur = k.Metin("islem_tur");
            // Several lines of the same type for one order are added together. For example, two
            // kargo lines of -20 and -5 give -25.
            dict[tur] = (dict.TryGetValue(tur, out var o) ? o : 0) + OrderHelpers.F(k["tutar"]);
        }

        var siparisSatirlari = new List<SiparisSatiri>();
        foreach (var (sipId, turDict) in grup)
        {
            var s = OrderHelpers.Satir(app, "siparis", sipId);
            // An order id that no longer resolves is left out of the rows. grup.Count, used in the
            // summary tile and the apply-button check, still counts it.
            if (s is null) continue;
            var m = OrderHelpers.Satir(app, "magaza", s.Tam("magaza_id"));
            // This query has no hakedis_id filter. It sums every statement line of the order
            // across all settlements, so Gercek can differ from the sum of Turler.
            var gercek = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `hakedis_kalem` WHERE `siparis_id` = ?", sipId);
            var bek = OrderHelpers.F(s["beklenen_hakedis"]);
            // The VAT rate falls back to 20 when the store is missing or has no rate. Example:
            // toplam_komisyon 100 at 20 gives KomBek 100 × 1.20 = 120.
            var komOran = m is null || m["komisyon_kdv_orani"] is null ? 20m : OrderHelpers.F(m["komisyon_kdv_orani"]);
            var kargOran = m is null || m["kargo_kdv_orani"] is null ? 20m : OrderHelpers.F(m["kargo_kdv_orani"]);
            // Diger collects the types not listed in AnaTurler. It appears only in the CSV.
            var diger = turDict.Where(kv => !AnaTurler.Contains(kv.Key)).Sum(kv => kv.Value);
            siparisSatirlari.Add(new SiparisSatiri(s, turDict, bek, gercek, gercek - bek,
                OrderHelpers.F(s["toplam_komisyon"]) * (1 + komOran / 100m), OrderHelpers.F(s["toplam_kargo"]) * (1 + kargOran / 100m), diger));
        }
        var farkli = siparisSatirlari.Count(x => Math.Abs(x.Fark) > 1m);
        // OrderBy is stable, so within the "different" and "matched" groups the statement order is
        // kept.
        var sirali = siparisSatirlari.OrderBy(x => Math.Abs(x.Fark) > 1m ? 0 : 1).ToList(); // farklı olanlar üstte

        // Each row holds the ten cells in the same order as sutunlar. Stopaj is compared with
        // toplam_stopaj as stored, without any VAT factor.
        var satirlar = sirali.Select(r => (IReadOnlyList<object?>)new object?[]
        {
            PkArayuz.IkiSatir(PkArayuz.Kalin(r.Siparis.Metin("siparis_no")), OrderHelpers.Etiket(OrderHelpers.SiparisDurum, r.Siparis["durum"]) + " · " + (r.Siparis.Metin("kar_durumu") == "gerceklesen" ? "gerçekleşen" : "tahmini")),
            Formatting.ParaBicim(r.Beklenen, "₺"), Formatting.ParaBicim(r.Gercek, "₺"),
            Math.Abs(r.Fark) > 1m ? UiBuilder.Rozet(Formatting.ParaBicim(r.Fark, "₺"), "kirmizi", true) : UiBuilder.Rozet("Eşleşti", "yesil", true),
            HucreI(r, "satis"), HucreI(r, "komisyon", r.KomBek), HucreI(r, "kargo", r.KargoBek), HucreI(r, "hizmet_bedeli"), HucreI(r, "stopaj", OrderHelpers.F(r.Siparis["toplam_stopaj"])), HucreI(r, "iade"),
        }).ToList();
        var eSatir = eslesmeyen.Select(r => (IReadOnlyList<object?>)new object?[] { Formatting.TarihBicim(r["islem_tarihi"]), OrderHelpers.BosNull(r["siparis_no"]) ?? "—", OrderHelpers.Etiket(OrderHelpers.HakedisTurleri, r["islem_tur"]), r.Metin("aciklama"), Formatting.ParaBicim(r["tutar"], "₺") }).ToList();
        // Lists the settlement store's orders that are delivered, whose payout is still pending
        // and whose expected payment date is on or before the period end. The earliest come first,
        // with at most 200.
        var odenmeyen = db.Satirlar("SELECT * FROM `siparis` WHERE `magaza_id` = ? AND `durum` = 'teslim_edildi' AND `hakedis_durumu` = 'bekliyor' AND `beklenen_odeme` <= ? ORDER BY `beklenen_odeme` LIMIT 200", h.Tam("magaza_id"), h.Metin("donem_bit"));
        var oSatir = odenmeyen.Select(s =>
        {
            var odemeYazi = UiBuilder.Yazi(Formatting.TarihBicim(s["beklenen_odeme"]), false, 12.8);
            // A resource reference, rather than a fixed brush, lets the overdue date follow the
            // active theme's DangerBrush.
            odemeYazi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            return (IReadOnlyList<object?>)new object?[] { s.Metin("siparis_no"), Formatting.TarihBicim(s["teslim_tarihi"]), odemeYazi, Formatting.ParaBicim(s["beklenen_hakedis"], "₺") };
        }).ToList();

        // The tiles show totals stored on the settlement record itself (beklenen_tutar,
        // ekstre_toplam, fark) instead of recomputing them from the rows. Only the order and line
        // counts come from this page's data.
        var ozet = UiBuilder.Izgara(new UIElement[]
        {
            UiBuilder.Istatistik("Beklenen (eşleşen siparişler)", Formatting.ParaBicim(h["beklenen_tutar"], "₺"), "hesap", "mavi", Formatting.SayiBicim(grup.Count, 0) + " sipariş"),
            UiBuilder.Istatistik("Ekstre toplamı", Formatting.ParaBicim(h["ekstre_toplam"], "₺"), "belge", "mor", kalemler.Count + " satır"),
            UiBuilder.Istatistik("Hesaba yatan", h["odenen_tutar"] is null ? "—" : Formatting.ParaBicim(h["odenen_tutar"], "₺"), "cuzdan", "turkuaz", h.Bos("odeme_tarihi") ? null : Formatting.TarihBicim(h["odeme_tarihi"])),
            UiBuilder.Istatistik("Fark", Formatting.ParaBicim(h["fark"], "₺"), "terazi", Math.Abs(OrderHelpers.F(h["fark"])) > 1m ? "kirmizi" : "yesil", farkli + " siparişte fark"),
        }, 4);

        var sutunlar = new[]
        {
            new TabloSutunu("Sipariş", false, "1.6*", 150, false), new TabloSutunu("Beklenen", true, "Auto", 0, false), new TabloSutunu("Gerçekleşen", true, "Auto", 0, false), new TabloSutunu("Fark", false, "Auto", 0, false),
            new TabloSutunu("Satış", true, "Auto", 0, false), new TabloSutunu("Komisyon", true, "Auto", 0, false), new TabloSutunu("Kargo", true, "Auto", 0, false), new TabloSutunu("Hizmet", true, "Auto", 0, false), new TabloSutunu("Stopaj", true, "Auto", 0, false), new TabloSutunu("İade", true, "Auto", 0, false),
        };
        // The row index maps into sirali because satirlar was built from it in the same order.
        // Clicking is enabled only with order read permission.
        var tabloHam = UiBuilder.Tablo(sutunlar, satirlar, siraSec: izinSip ? i => Gezgin.Ac("siparis", sirali[i].Siparis.Id) : null,
            bos: "Ekstrede siparişle eşleşen satır yok.");
        var tabloE = UiBuilder.Tablo(new[] { new TabloSutunu("Tarih", false, "Auto", 0, false), new TabloSutunu("Sipariş no", false, "Auto", 0, false), new TabloSutunu("İşlem", false, "Auto", 0, false), new TabloSutunu("Açıklama", false, "2*", 0, true), new TabloSutunu("Tutar", true, "Auto", 0, false) }, eSatir, bos: "Eşleşmeyen satır yok.");
        // Row indexes map straight into odenmeyen, which oSatir mirrors one to one.
        var tabloO = UiBuilder.Tablo(new[] { new TabloSutunu("Sipariş", false, "1.5*", 0, false), new TabloSutunu("Teslim", false, "Auto", 0, false), new TabloSutunu("Beklenen ödeme", false, "Auto", 0, false), new TabloSutunu("Beklenen hakediş", true, "Auto", 0, false) }, oSatir, siraSec: izinSip ? i => Gezgin.Ac("siparis", odenmeyen[i].Id) : null, bos: "Vadesi dolup ödenmeyen sipariş yok.");

        var ic = new SayfaIcerigi(UiBuilder.Dikey(16, cubuk, ozet,
            UiBuilder.Kart(PkArayuz.YatayKaydir(tabloHam, 980), "Sipariş bazında karşılaştırma (farklı olanlar üstte)"),
            UiBuilder.Kart(tabloE, "Eşleşmeyen ekstre satırları (" + eSatir.Count + ")"),
            UiBuilder.Kart(tabloO, "Teslim edildi, vadesi geldi ama ödenmedi (" + oSatir.Count + ")"),
            PkArayuz.Aciklama("Beklenen hakediş = satış − KDV'li komisyon − KDV'li kargo − KDV'li hizmet bedeli − stopaj (iadeler düşülerek). |Fark| 1 TL'yi aşarsa satır \"fark var\" olur. \"Gerçekleşeni uygula\" komisyon, kargo, hizmet bedeli ve stopajı ekstredeki tutarlarla (KDV ayrıştırılarak) değiştirir; desi farkı gibi fazla kesintileri kargo firmasına / pazaryerine itiraz için Excel / CSV dosyasını kullanın.")));

        // The apply action is offered only with write permission and at least one matched order.
        if (izinYaz && grup.Count > 0)
        {
            // The id is copied into its own local so the click handler keeps the value the page
            // was built with.
            var hid = id;
            ic.Aksiyonlar.Add(UiBuilder.Buton("Gerçekleşeni uygula", "ana", "onay", () =>
            {
                if (!Ileti.Sor("Ekstredeki gerçekleşen kesintiler eşleşen siparişlere yazılacak (tahmini kesintilerin yerine). Devam edilsin mi?", "Gerçekleşeni uygula", "Uygula", "Vazgeç")) return;
                if (!app.Kimlik.Izin("hakedis", "yaz")) return;
                // PkArayuz.Dene returns false on failure. In that case the handler stops before
                // the success message and the refresh. adet receives the count returned from
                // inside db.Islem.
                var adet = 0; if (!PkArayuz.Dene(app, () => adet = db.Islem(() => OrderHelpers.HakedisGerceklesenUygula(app, hid)))) return;
                app.Bildir("basari", adet + " siparişe ekstredeki gerçekleşen komisyon, kargo, hizmet bedeli ve stopaj uygulandı; kâr durumu \"gerçekleşen\" oldu.");
                // Notifies listeners that orders (id 0) and this settlement changed, then redraws
                // the page so the table shows the applied amounts.
                KayitIslemleri.Duyur("siparis", 0); KayitIslemleri.Duyur("hakedis", hid);
                b.Yenile();
            }));
        }
        // The CSV has 13 columns. Matched rows are written in statement order (siparisSatirlari,
        // not the sorted list), and the Komisyon column adds komisyon and komisyon_iadesi.
        // Unmatched lines put their amount in the Gerçekleşen column and their type label in the
        // Diğer column, and tag the order number "— eşleşmedi".
        ic.Aksiyonlar.Add(PkRapor.IndirDugmesi(app, "hakedis-mutabakat",
            () => { var sat = new List<string[]> { new[] { "Sipariş no", "Beklenen hakediş", "Gerçekleşen", "Fark", "Satış", "Komisyon", "Kargo", "Hizmet bedeli", "Stopaj", "İade", "Diğer", "Beklenen komisyon (KDV dahil)", "Beklenen kargo (KDV dahil)" } };
                foreach (var r in siparisSatirlari) sat.Add(new[] { r.Siparis.Metin("siparis_no"), PkRapor.SayiCsv(r.Beklenen), PkRapor.SayiCsv(r.Gercek), PkRapor.SayiCsv(r.Fark), PkRapor.SayiCsv(HucreT(r, "satis")), PkRapor.SayiCsv(HucreT(r, "komisyon") + HucreT(r, "komisyon_iadesi")), PkRapor.SayiCsv(HucreT(r, "kargo")), PkRapor.SayiCsv(HucreT(r, "hizmet_bedeli")), PkRapor.SayiCsv(HucreT(r, "stopaj")), PkRapor.SayiCsv(HucreT(r, "iade")), PkRapor.SayiCsv(r.Diger), PkRapor.SayiCsv(r.KomBek), PkRapor.SayiCsv(r.KargoBek) });
                foreach (var r in eslesmeyen) sat.Add(new[] { (OrderHelpers.BosNull(r["siparis_no"]) ?? "(sipariş no yok)") + " — eşleşmedi", "", PkRapor.SayiCsv(r["tutar"]), "", "", "", "", "", "", "", OrderHelpers.Etiket(OrderHelpers.HakedisTurleri, r["islem_tur"]), "", "" });
                return sat; }, "Excel / CSV"));
        ic.Aksiyonlar.Add(PkRapor.YazdirDugmesi(app, "hakedis-mutabakat", () =>
        {
            // The print action rebuilds its tables from the same lists as the screen, so the
            // report always matches what the page shows.
            var y = BelgeServisi.Yazici(app, "Hakediş mutabakat raporu", app.GorunumAdi("hakedis", h), null, Saat.Bugun);
            y.Kutu(app.GorunumAdi("magaza", h.Tam("magaza_id")), "Dönem: " + Formatting.TarihBicim(h["donem_bas"]) + " – " + Formatting.TarihBicim(h["donem_bit"]) + " · Beklenen: **" + Formatting.ParaBicim(h["beklenen_tutar"], "₺") + "** · Ekstre: **" + Formatting.ParaBicim(h["ekstre_toplam"], "₺") + "** · Fark: **" + Formatting.ParaBicim(h["fark"], "₺") + "**");
            y.Bolum("Sipariş bazında karşılaştırma (farklı olanlar üstte)");
            // An empty matched list prints a note instead of an empty table. The other two
            // sections follow the same pattern.
            if (sirali.Count > 0)
            {
                var satB = sirali.Select(r => (IReadOnlyList<string>)new[] { r.Siparis.Metin("siparis_no") + "\n" + OrderHelpers.Etiket(OrderHelpers.SiparisDurum, r.Siparis["durum"]), Formatting.ParaBicim(r.Beklenen, "₺"), Formatting.ParaBicim(r.Gercek, "₺"), Math.Abs(r.Fark) > 1m ? "**" + Formatting.ParaBicim(r.Fark, "₺") + "**" : "Eşleşti", HucreM(r, "satis"), HucreM(r, "komisyon", r.KomBek), HucreM(r, "kargo", r.KargoBek), HucreM(r, "hizmet_bedeli"), HucreM(r, "stopaj", OrderHelpers.F(r.Siparis["toplam_stopaj"])), HucreM(r, "iade") }).ToList();
                BelgeServisi.TabloYaz(y, new[] { "Sipariş", "Beklenen", "Gerçekleşen", "Fark", "Satış", "Komisyon", "Kargo", "Hizmet", "Stopaj", "İade" }, satB, new[] { 1, 2, 4, 5, 6, 7, 8, 9 });
            }
            else y.Not("Ekstrede siparişle eşleşen satır yok.");
            y.Bolum("Eşleşmeyen ekstre satırları (" + eSatir.Count + ")");
            if (eslesmeyen.Count > 0) BelgeServisi.TabloYaz(y, new[] { "Tarih", "Sipariş no", "İşlem", "Açıklama", "Tutar" },
                eslesmeyen.Select(r => (IReadOnlyList<string>)new[] { Formatting.TarihBicim(r["islem_tarihi"]), OrderHelpers.BosNull(r["siparis_no"]) ?? "—", OrderHelpers.Etiket(OrderHelpers.HakedisTurleri, r["islem_tur"]), r.Metin("aciklama"), Formatting.ParaBicim(r["tutar"], "₺") }).ToList(), new[] { 4 });
            else y.Not("Eşleşmeyen satır yok.");
            y.Bolum("Teslim edildi, vadesi geldi ama ödenmedi (" + oSatir.Count + ")");
            if (odenmeyen.Count > 0) BelgeServisi.TabloYaz(y, new[] { "Sipariş", "Teslim", "Beklenen ödeme", "Beklenen hakediş" },
                odenmeyen.Select(s => (IReadOnlyList<string>)new[] { s.Metin("siparis_no"), Formatting.TarihBicim(s["teslim_tarihi"]), Formatting.TarihBicim(s["beklenen_odeme"]), Formatting.ParaBicim(s["beklenen_hakedis"], "₺") }).ToList(), new[] { 3 });
            else y.Not("Vadesi dolup ödenmeyen sipariş yok.");
            return y;
        }, "A4 yazdır"));
        // The id is captured separately for the record button's handler, like hid above.
        var kayitId = id;
        ic.Aksiyonlar.Add(UiBuilder.Buton("Hakediş kaydı", "hayalet", "cuzdan", () => Gezgin.Ac("hakedis", kayitId)));
        return ic;
    }
}
