/*
 * Builds three report pages for a marketplace seller: a per-store comparison, a monthly
 * profit-and-loss table and a monthly withholding (stopaj) and VAT summary. Each page is a filter
 * bar, a card with a table (and sometimes a bar chart) and a CSV download. Figures come from
 * OrderHelpers.DonemToplam period totals, direct SQL over orders, order lines, invoices and
 * purchases, and app.Topla sums over ad and expense records. AylikKzVerisi and StopajKdvVerisi
 * compute month-by-month data once, and both the on-screen table and the download lambda read that
 * same result. StopajKdvBelgesi calls StopajKdvVerisi again to build the printable A4 document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

public static class PkRaporlar1
{
    /// <summary>
    /// Invariant culture keeps CSV integers and the parsed and written yyyy-MM-dd strings
    /// independent of the user's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// One row of the store comparison. Ort is the average basket: Brut divided by the order count,
    /// set to 0 when the store had no orders.
    /// </summary>
    private sealed record MagazaSatiri(Kayit Magaza, string Ad, OrderHelpers.DonemToplami Totals, decimal Satilan, decimal Iade, decimal Ort);

    /// <summary>
    /// Builds the store comparison page. Each store needs three lookups: its period totals, its
    /// sold units and its returned units. The store list, table rows, chart bars and CSV rows all
    /// follow the same order of satirlar.
    /// </summary>
    public static object MagazaKarsilastirma(Uygulama app, SayfaBaglami b)
    {
        // The default start is 29 days before today, so with today included the default window
        // covers 30 days.
        var (bas, bit) = PkRapor.Aralik("magaza-karsilastirma", OrderHelpers.Gun(Saat.Bugun.AddDays(-29)));
        var satirlar = new List<MagazaSatiri>();
        // Stores are sorted by name, and that order carries through to the table, the chart and
        // the CSV.
        foreach (var m in app.Listele("magaza", new Kosul(), "magaza_adi ASC"))
        {
            var t = OrderHelpers.DonemToplam(app, bas, bit, m.Id);
            // Counts units sold on the store's orders, leaving out cancelled orders. The 00:00:00
            // and 23:59:59 suffixes make the bounds cover the whole first and last day.
            decimal satilan = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(k.`adet`),0) FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` " +
                "WHERE s.`magaza_id` = ? AND s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ? AND s.`siparis_tarihi` <= ?",
                m.Id, bas + " 00:00:00", bit + " 23:59:59");
            // Uses the same filter as the sold-unit query, so the return rate iade / satilan
            // compares units from the same set of orders.
            decimal iade = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(k.`iade_adet`),0) FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` " +
                "WHERE s.`magaza_id` = ? AND s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ? AND s.`siparis_tarihi` <= ?",
                m.Id, bas + " 00:00:00", bit + " 23:59:59");
            // Example: a gross of 1500 over 10 orders gives an average basket of 150.
            satirlar.Add(new MagazaSatiri(m, app.GorunumAdi("magaza", m), t, satilan, iade,
                t.Adet > 0 ? t.Brut / t.Adet : 0m));
        }

        // Column totals across all stores. The footer leaves the average basket and return rate
        // cells null, because summed values would not be meaningful there.
        decimal toA = satirlar.Sum(s => s.Totals.Adet), toB = satirlar.Sum(s => s.Totals.Brut),
            toN = satirlar.Sum(s => s.Totals.NetSatis), toK = satirlar.Sum(s => s.Totals.Komisyon),
            toKg = satirlar.Sum(s => s.Totals.Kargo), toKr = satirlar.Sum(s => s.Totals.NetKar);
        // Clicking a row uses its index into satirlar to open the store, so the row list must stay
        // in satirlar order.
        var tablo = UiBuilder.Tablo(new[]
        {
            new TabloSutunu("Mağaza", false, "1.6*", 130), new TabloSutunu("Sipariş", true),
            new TabloSutunu("Brüt ciro", true), new TabloSutunu("Ort. sepet", true),
            new TabloSutunu("Net satış", true), new TabloSutunu("Komisyon", true),
            new TabloSutunu("Kargo", true), new TabloSutunu("İade oranı", true),
            new TabloSutunu("Net kâr", true), new TabloSutunu("Marj", true),
        }, satirlar.Select(s => (IEnumerable<object?>)new object?[]
        {
            s.Ad, Formatting.SayiBicim(s.Totals.Adet, 0), Formatting.ParaBicim(s.Totals.Brut), Formatting.ParaBicim(s.Ort),
            Formatting.ParaBicim(s.Totals.NetSatis), OrderHelpers.Yuzde(s.Totals.Komisyon, s.Totals.NetSatis, 1), OrderHelpers.Yuzde(s.Totals.Kargo, s.Totals.NetSatis, 1),
            OrderHelpers.Yuzde(s.Iade, s.Satilan, 1), PkArayuz.Tutar(s.Totals.NetKar), OrderHelpers.Yuzde(s.Totals.NetKar, s.Totals.NetSatis, 1),
        }).ToList(), new object?[]
        {
            "Toplam", Formatting.SayiBicim(toA, 0), Formatting.ParaBicim(toB), null, Formatting.ParaBicim(toN),
            OrderHelpers.Yuzde(toK, toN, 1), OrderHelpers.Yuzde(toKg, toN, 1), null, Formatting.ParaBicim(toKr), OrderHelpers.Yuzde(toKr, toN, 1),
        }, i => Gezgin.Ac("magaza", satirlar[i].Magaza.Id), bos: "Mağaza yok.");

        // Bar chart of gross revenue per store, in the same order as the table.
        var grafik = UiBuilder.CubukGrafik(satirlar.Select(s => (s.Ad, (double)s.Totals.Brut)), "para", 170, "ana");
        return new SayfaIcerigi(UiBuilder.Dikey(16,
            PkRapor.FiltreCubugu("magaza-karsilastirma", b, bas, bit, null, null,
                PkRapor.IndirDugmesi(app, "magaza-karsilastirma", () =>
                {
                    // In the CSV, percentages are plain numbers. A cell is an empty string when
                    // its denominator is zero, whereas the on-screen table formats percentages
                    // through OrderHelpers.Yuzde.
                    var sat = new List<string[]> { new[] { "Mağaza", "Sipariş", "Brüt ciro", "Ortalama sepet", "Net satış", "Komisyon %", "Kargo %", "İade oranı %", "Net kâr", "Marj %" } };
                    foreach (var s in satirlar)
                    {
                        var t = s.Totals;
                        // Adet is cast to long so the count is written as a whole number.
                        sat.Add(new[]
                        {
                            s.Ad, ((long)t.Adet).ToString(Inv), PkRapor.SayiCsv(t.Brut), PkRapor.SayiCsv(s.Ort),
                            PkRapor.SayiCsv(t.NetSatis),
                            t.NetSatis > 0 ? PkRapor.SayiCsv(t.Komisyon / t.NetSatis * 100) : "",
                            t.NetSatis > 0 ? PkRapor.SayiCsv(t.Kargo / t.NetSatis * 100) : "",
                            s.Satilan > 0 ? PkRapor.SayiCsv(s.Iade / s.Satilan * 100) : "",
                            PkRapor.SayiCsv(t.NetKar), t.NetSatis > 0 ? PkRapor.SayiCsv(t.NetKar / t.NetSatis * 100) : "",
                        });
                    }
                    return sat;
                })),
            UiBuilder.Kart(UiBuilder.Dikey(14, grafik, PkArayuz.YatayKaydir(tablo, 0)), "Mağaza bazında ciro ve kâr", dayanakMetni: $"{Formatting.TarihBicim(bas)} – {Formatting.TarihBicim(bit)}"),
            PkArayuz.Aciklama("Komisyon ve kargo oranları net satışa (KDV hariç) göredir. İade oranı = onaylanan iade adedi / satılan adet.")));
    }

    /// <summary>
    /// Sets the row order of the profit-and-loss table. Each key except "marj" must exist in the
    /// month dictionaries built by AylikKzVerisi. "marj" is computed at display time, and labels
    /// starting with '=' mark bold subtotal rows.
    /// </summary>
    private static readonly (string Alan, string Etiket)[] KzKalemleri =
    {
        ("net_satis", "Net satış (KDV hariç, iadeler düşülmüş)"),
        ("maliyet", "− Ürün maliyeti ve paketleme"),
        ("komisyon", "− Pazaryeri komisyonu"),
        ("kargo", "− Kargo"),
        ("hizmet", "− Hizmet bedeli"),
        ("iade_gideri", "− İade giderleri"),
        ("brut_kar", "= Brüt kâr (reklam öncesi)"),
        ("reklam", "− Reklam harcaması"),
        ("gider", "− Genel giderler"),
        ("faaliyet", "= Faaliyet kârı"),
        ("marj", "Faaliyet kâr marjı"),
        ("stopaj", "Bilgi: kesilen stopaj (vergiden mahsup)"),
    };

    /// <summary>
    /// Returns the month list, the line-item values per month key, and their totals over all
    /// months. Each month is a full calendar month from day 1 to PkRapor.AySonu, so edge months are
    /// not clipped to bas or bit.
    /// </summary>
    public static (List<(string Ay, string Etiket)> Aylar, Dictionary<string, Dictionary<string, decimal>> Veri, Dictionary<string, decimal> Toplam)
        AylikKzVerisi(Uygulama app, string bas, string bit)
    {
        var aylar = PkRapor.Aylar(bas, bit);
        var veri = new Dictionary<string, Dictionary<string, decimal>>(System.StringComparer.Ordinal);
        // The totals start with every key, including "marj". Because the month dictionaries never
        // contain "marj", its total stays 0.
        var toplam = KzKalemleri.ToDictionary(x => x.Alan, _ => 0m, System.StringComparer.Ordinal);
        foreach (var (ay, _) in aylar)
        {
            string a1 = ay + "-01", a2 = PkRapor.AySonu(a1);
            // Called without a store id, unlike the per-store call in MagazaKarsilastirma.
            var t = OrderHelpers.DonemToplam(app, a1, a2);
            decimal reklam = app.Topla("reklam", "harcama", new Kosul { ["tarih >="] = a1, ["tarih <="] = a2 });
            decimal genel = app.Topla("gider", "tutar", new Kosul { ["tarih >="] = a1, ["tarih <="] = a2 });
            // Example: net sales 10000, cost 4000, commission 1500, shipping 800, service 200 and
            // return costs 300 give a gross profit of 3200. Subtracting 700 of ads and 500 of
            // general expenses then leaves an operating profit of 2000.
            decimal brut = t.NetSatis - t.Maliyet - t.Komisyon - t.Kargo - t.Hizmet - t.IadeGideri;
            decimal faaliyet = brut - reklam - genel;
            var kk = new Dictionary<string, decimal>(System.StringComparer.Ordinal)
            {
                ["net_satis"] = t.NetSatis, ["maliyet"] = t.Maliyet, ["komisyon"] = t.Komisyon,
                ["kargo"] = t.Kargo, ["hizmet"] = t.Hizmet, ["iade_gideri"] = t.IadeGideri,
                ["brut_kar"] = brut, ["reklam"] = reklam, ["gider"] = genel, ["faaliyet"] = faaliyet, ["stopaj"] = t.Stopaj,
            };
            veri[ay] = kk;
            // Adds this month's values to the running totals. Stopaj is included here even though
            // it is not deducted from profit.
            foreach (var (alan, deger) in kk)
                toplam[alan] += deger;
        }
        return (aylar, veri, toplam);
    }

    public static object AylikKarZarar(Uygulama app, SayfaBaglami b)
    {
        // The default start is the first of the month five months back, so together with the
        // current month the table shows six months.
        var bas = Saat.Bugun; bas = new DateTime(bas.Year, bas.Month, 1).AddMonths(-5);
        var (baslangic, bitis) = PkRapor.Aralik("aylik-kar-zarar", OrderHelpers.Gun(bas));
        var (aylar, veri, toplam) = AylikKzVerisi(app, baslangic, bitis);

        var sutun = new List<TabloSutunu> { new("Kalem", false, "2.2*", 0, true) };
        sutun.AddRange(aylar.Select(a => new TabloSutunu(a.Etiket, true)));
        sutun.Add(new TabloSutunu("Toplam", true));

        var satirlar = new List<object?[]>();
        foreach (var (alan, etiket) in KzKalemleri)
        {
            // A label beginning with '=' marks a subtotal, which is drawn bold with
            // PkArayuz.Tutar.
            bool kalem = etiket.StartsWith('=');
            var hucreler = new List<object?> { kalem ? (object)PkArayuz.Kalin(etiket) : etiket };
            // Walks each month's dictionary and then the totals dictionary as the last column.
            // Margin is recomputed as faaliyet over net_satis for each column, so the total margin
            // is the ratio of the totals rather than an average of the monthly margins.
            foreach (var v in aylar.Select(a => veri[a.Ay]).Append(toplam))
                hucreler.Add(alan == "marj" ? OrderHelpers.Yuzde(v["faaliyet"], v["net_satis"], 1)
                    : kalem ? PkArayuz.Tutar(v[alan]) : Formatting.ParaBicim(v[alan]));
            satirlar.Add(hucreler.ToArray());
        }
        var tablo = UiBuilder.Tablo(sutun, satirlar, bos: "Kayıt bulunamadı.");

        // Negative operating profit is clamped to 0, so a loss month appears as an empty bar.
        var grafik = UiBuilder.CubukGrafik(aylar.Select(a => (a.Etiket, (double)Math.Max(0m, veri[a.Ay]["faaliyet"]))), "para", 170, "ana");
        var kk = UiBuilder.Dikey(16,
            PkRapor.FiltreCubugu("aylik-kar-zarar", b, baslangic, bitis, null, null,
                PkRapor.IndirDugmesi(app, "aylik-kar-zarar", () =>
                {
                    var sat = new List<string[]> { new[] { "Kalem" }.Concat(aylar.Select(a => a.Etiket)).Append("Toplam").ToArray() };
                    foreach (var (alan, etiket) in KzKalemleri)
                    {
                        // "marj" is skipped because the month dictionaries have no such key, and
                        // veri[a.Ay]["marj"] would throw a KeyNotFoundException.
                        if (alan == "marj") continue;
                        sat.Add(new[] { etiket }.Concat(aylar.Select(a => PkRapor.SayiCsv(veri[a.Ay][alan]))).Append(PkRapor.SayiCsv(toplam[alan])).ToArray());
                    }
                    return sat;
                })),
            UiBuilder.Kart(UiBuilder.Dikey(14, grafik, PkArayuz.YatayKaydir(tablo, 0)), "Aylık kâr-zarar", dayanakMetni: "Grafik: faaliyet kârı"));
        // The month-over-month note needs at least two months. With only one month, aylar[^2]
        // would be out of range.
        if (aylar.Count > 1)
        {
            var son = aylar[^1].Ay; var onceki = aylar[^2].Ay;
            kk.Children.Add(PkArayuz.ZenginMetin(
                $"Son ayın faaliyet kârı önceki aya göre: **{Formatting.ParaBicim(veri[son]["faaliyet"] - veri[onceki]["faaliyet"])}**. " +
                "Genel giderler ve reklam ay bazında toplanır; sipariş kesintileri sipariş tarihine göre gruplanır."));
        }
        return new SayfaIcerigi(kk);
    }

    // ===================== Stopaj ve KDV =====================

    public sealed record StopajKdvAyi(string Ay, string Ad, Dictionary<string, decimal> Degerler, string Beyan);

    /// <summary>
    /// Shown below the on-screen table and also added as a note to the printed document.
    /// </summary>
    private const string SkAciklama =
        "Hesaplanan KDV siparişlerin KDV dahil tutarından (iadeler düşülerek) hesaplanır; beyanname için kesilen faturalar esastır. " +
        "Komisyon, kargo ve hizmet bedeli KDV'si pazaryerinin size kestiği faturalardan, alış KDV'si teslim alınan alışlardan, gider KDV'si gider kayıtlarından gelir. " +
        "Stopaj, pazaryerinin KDV hariç satış tutarı üzerinden kestiği %1 e-ticaret stopajıdır (GVK md. 94, 9284 sayılı CBK) " +
        "ve gelir/kurumlar vergisinden mahsup edilir. Bu özet mali müşavirle paylaşılmak üzere hazırlanmıştır; resmi beyan yerine geçmez.";

    /// <summary>
    /// Sets the row order of the VAT summary. Every key must exist in each month's Degerler
    /// dictionary, or the display lookups throw.
    /// </summary>
    private static readonly (string Alan, string Etiket)[] SkSatirlari =
    {
        ("satis_kdv", "Hesaplanan KDV (satışlar, siparişlere göre)"),
        ("fatura_kdv", "Bilgi: kesilen faturalardaki KDV"),
        ("komisyon_kdv", "İndirilecek: komisyon faturası KDV"),
        ("kargo_kdv", "İndirilecek: kargo faturası KDV"),
        ("hizmet_kdv", "İndirilecek: hizmet bedeli KDV"),
        ("reklam_kdv", "İndirilecek: reklam KDV"),
        ("alis_kdv", "İndirilecek: alış faturaları KDV"),
        ("gider_kdv", "İndirilecek: genel gider KDV"),
        ("indirilecek", "Toplam indirilecek KDV"),
        ("fark", "Fark (+ ödenecek / − devreden, tahmini)"),
        ("stopaj", "%1 e-ticaret stopajı (mahsup edilecek)"),
    };

    /// <summary>
    /// Returns one StopajKdvAyi per calendar month in the range, plus per-store stopaj keyed by
    /// store id and then by month key.
    /// </summary>
    public static (List<StopajKdvAyi> veri, OrderedDictionary<long, Dictionary<string, decimal>> magazaStopaj) StopajKdvVerisi(Uygulama app, string bas, string bit)
    {
        var db = app.Db;
        // Both settings are percentages that default to 20 and are divided by 100, so 20 becomes
        // 0.20.
        decimal hizmetKdv = app.SektorAyarOndalik("hizmet_kdv_orani", 20) / 100m;
        decimal varsayilanKdv = app.SektorAyarOndalik("kdv_varsayilan", 20) / 100m;
        var veri = new List<StopajKdvAyi>();
        var magazaStopaj = new OrderedDictionary<long, Dictionary<string, decimal>>();
        foreach (var (ay, etiket) in PkRapor.Aylar(bas, bit))
        {
            string a1 = ay + "-01", a2 = PkRapor.AySonu(a1);
            // The same bounds array is shared by the order summary query and the per-store stopaj
            // query.
            object[] p = { a1 + " 00:00:00", a2 + " 23:59:59" };
            // Output VAT is gross minus refunds minus net sales; for example, 1200 − 120 − 900
            // gives 180. Commission and shipping VAT use the store's own rate, or 20 when the
            // store has none. The service total is returned raw and multiplied by the setting
            // later. When the query returns no row, an empty Kayit is used in its place.
            var s = db.Satir(
                "SELECT COALESCE(SUM(s.`toplam_brut` - s.`iade_tutari` - s.`toplam_net_satis`),0) AS satis_kdv, " +
                "COALESCE(SUM(s.`toplam_stopaj`),0) AS stopaj, " +
                "COALESCE(SUM(s.`toplam_komisyon` * COALESCE(m.`komisyon_kdv_orani`, 20) / 100),0) AS komisyon_kdv, " +
                "COALESCE(SUM(s.`toplam_kargo` * COALESCE(m.`kargo_kdv_orani`, 20) / 100),0) AS kargo_kdv, " +
                "COALESCE(SUM(s.`toplam_hizmet`),0) AS hizmet FROM `siparis` s LEFT JOIN `magaza` m ON m.`id` = s.`magaza_id` " +
                "WHERE s.`durum` <> 'iptal' AND s.`siparis_tarihi` >= ? AND s.`siparis_tarihi` <= ?", p) ?? new Kayit();
            // Invoices count only when issued, and purchases only when delivered. Purchases are
            // dated by delivery date, falling back to the record date, and both queries take plain
            // day strings as bounds.
            decimal faturaKdv = db.DegerOndalik("SELECT COALESCE(SUM(`kdv_tutari`),0) FROM `fatura` WHERE `durum` = 'kesildi' AND `fatura_tarihi` >= ? AND `fatura_tarihi` <= ?", a1, a2);
            decimal alisKdv = db.DegerOndalik("SELECT COALESCE(SUM(`kdv_toplam`),0) FROM `alis` WHERE `durum` = 'teslim_alindi' AND COALESCE(`teslim_tarihi`, `tarih`) >= ? AND COALESCE(`teslim_tarihi`, `tarih`) <= ?", a1, a2);
            decimal giderKdv = app.Topla("gider", "kdv_tutari", new Kosul { ["tarih >="] = a1, ["tarih <="] = a2 });
            // Ad VAT is estimated by applying the default rate to ad spend; for example, 1000 ×
            // 0.20 gives 200.
            decimal reklamKdv = app.Topla("reklam", "harcama", new Kosul { ["tarih >="] = a1, ["tarih <="] = a2 }) * varsayilanKdv;

            decimal satisKdv = OrderHelpers.F(s["satis_kdv"]);
            decimal kKdv = OrderHelpers.F(s["komisyon_kdv"]), kgKdv = OrderHelpers.F(s["kargo_kdv"]);
            decimal hKdv = OrderHelpers.F(s["hizmet"]) * hizmetKdv;
            // Total deductible VAT adds commission, shipping, service, ad, purchase and expense
            // VAT.
            decimal indirilecek = kKdv + kgKdv + hKdv + reklamKdv + alisKdv + giderKdv;
            // The filing deadline is the 28th of the following month. AddMonths moves December
            // into January of the next year.
            var dagil = System.DateTime.ParseExact(a1, "yyyy-MM-dd", Inv).AddMonths(1);
            // fark is computed from the unrounded output VAT and deductible totals, not from the
            // rounded cells stored beside it.
            veri.Add(new StopajKdvAyi(ay, etiket, new Dictionary<string, decimal>(System.StringComparer.Ordinal)
            {
                ["satis_kdv"] = OrderHelpers.Y(satisKdv, 2), ["fatura_kdv"] = faturaKdv, ["komisyon_kdv"] = OrderHelpers.Y(kKdv, 2),
                ["kargo_kdv"] = OrderHelpers.Y(kgKdv, 2), ["hizmet_kdv"] = OrderHelpers.Y(hKdv, 2), ["reklam_kdv"] = OrderHelpers.Y(reklamKdv, 2),
                ["alis_kdv"] = alisKdv, ["gider_kdv"] = giderKdv,
                ["indirilecek"] = OrderHelpers.Y(indirilecek, 2), ["fark"] = OrderHelpers.Y(satisKdv - indirilecek, 2),
                ["stopaj"] = OrderHelpers.Y(OrderHelpers.F(s["stopaj"]), 2),
            }, new DateTime(dagil.Year, dagil.Month, 28).ToString("yyyy-MM-dd", Inv)));

            // Per-store stopaj for the month. OrderedDictionary keeps stores in the order they
            // first appear, and a store with no orders in a month gets no entry for that month.
            foreach (var mg in db.Satirlar("SELECT `magaza_id`, COALESCE(SUM(`toplam_stopaj`),0) AS t FROM `siparis` WHERE `durum` <> 'iptal' AND `siparis_tarihi` >= ? AND `siparis_tarihi` <= ? GROUP BY `magaza_id`", p))
            {
                long mid = mg.Tam("magaza_id");
                if (!magazaStopaj.TryGetValue(mid, out var sonra)) magazaStopaj[mid] = sonra = new Dictionary<string, decimal>(System.StringComparer.Ordinal);
                sonra[ay] = OrderHelpers.Y(OrderHelpers.F(mg["t"]), 2);
            }
        }
        return (veri, magazaStopaj);
    }

    /// <summary>
    /// Returns CSV rows for one month's non-cancelled orders in date order, with the header row
    /// first. ay is a month key to which "-01" is appended.
    /// </summary>
    public static List<string[]> StopajDokumu(Uygulama app, string ay)
    {
        var satirlar = new List<string[]> { new[] { "Sipariş no", "Mağaza", "Sipariş tarihi", "Durum", "Net satış (KDV hariç)", "Stopaj", "Kâr durumu" } };
        string a1 = ay + "-01";
        foreach (var s in app.Listele("siparis", new Kosul { ["durum !="] = "iptal", ["siparis_tarihi >="] = a1 + " 00:00:00", ["siparis_tarihi <="] = PkRapor.AySonu(a1) + " 23:59:59" }, "siparis_tarihi ASC"))
            satirlar.Add(new[]
            {
                s.Metin("siparis_no"), app.GorunumAdi("magaza", s.Tam("magaza_id")), Formatting.TarihSaatBicim(s["siparis_tarihi"]),
                OrderHelpers.Etiket(OrderHelpers.SiparisDurum, s["durum"]), PkRapor.SayiCsv(s["toplam_net_satis"]), PkRapor.SayiCsv(s["toplam_stopaj"]),
                s.Metin("kar_durumu") == "gerceklesen" ? "Gerçekleşen" : "Tahmini",
            });
        return satirlar;
    }

    public static object StopajKdv(Uygulama app, SayfaBaglami b)
    {
        // The default start is 1 January of the current year, produced by the literal "-01-01" in
        // the format string.
        var (bas, bit) = PkRapor.Aralik("stopaj-kdv", Saat.Bugun.ToString("yyyy-01-01", Inv));
        var (veri, magazaStopaj) = StopajKdvVerisi(app, bas, bit);

        var sutun = new List<TabloSutunu> { new("Kalem", false, "2.4*", 0, true) };
        sutun.AddRange(veri.Select(v => new TabloSutunu(v.Ad, true)));
        var satirlar = new List<object[]>();
        foreach (var (alan, etiket) in SkSatirlari)
        {
            // These three rows are the summary lines, so they are drawn bold.
            bool kalin = alan is "indirilecek" or "fark" or "stopaj";
            var satir = new List<object?> { kalin ? PkArayuz.Kalin(etiket) : etiket };
            satir.AddRange(veri.Select(v => kalin ? (object)PkArayuz.Kalin(Formatting.ParaBicim(v.Degerler[alan])) : Formatting.ParaBicim(v.Degerler[alan])));
            satirlar.Add(satir.ToArray());
        }
        // Per-store stopaj rows follow the summary rows. A month with no entry for a store shows
        // 0.
        foreach (var (mid, aylik) in magazaStopaj)
        {
            var satir = new List<object?> { UiBuilder.Yazi("Stopaj — " + app.GorunumAdi("magaza", mid), true, 12.8, false, true) };
            satir.AddRange(veri.Select(v => (object)Formatting.ParaBicim(aylik.TryGetValue(v.Ay, out var t) ? t : 0m)));
            satirlar.Add(satir.ToArray());
        }
        var beyan = new List<object?> { UiBuilder.Yazi("Beyanname son günü", true, 12.8, false, true) };
        beyan.AddRange(veri.Select(v => (object)Formatting.TarihBicim(v.Beyan)));
        satirlar.Add(beyan.ToArray());
        // The last table row holds one Excel link per month. Copying v.Ay into a local lets each
        // closure export its own month, and the breakdown is built only when the link is clicked.
        var doküm = new List<object?> { UiBuilder.Yazi("Sipariş bazında stopaj dökümü", true, 12.8, false, true) };
        foreach (var v in veri)
        {
            string ay = v.Ay;
            var dugme = UiBuilder.Baglanti("Excel", () => PkRapor.Indir(app, "stopaj-dokumu-" + ay, StopajDokumu(app, ay), "Stopaj dökümü"));
            dugme.HorizontalAlignment = HorizontalAlignment.Right;
            doküm.Add(dugme);
        }
        satirlar.Add(doküm.ToArray());
        var tablo = UiBuilder.Tablo(sutun, satirlar, bos: "Kayıt bulunamadı.");

        return new SayfaIcerigi(UiBuilder.Dikey(16,
            PkRapor.FiltreCubugu("stopaj-kdv", b, bas, bit, null, null,
                PkRapor.IndirDugmesi(app, "stopaj-kdv-ozeti", () =>
                {
                    // The CSV contains the summary and per-store rows but not the deadline or
                    // export-link rows.
                    var sat = new List<string[]> { new[] { "Kalem" }.Concat(veri.Select(v => v.Ad)).ToArray() };
                    foreach (var (alan, etiket) in SkSatirlari)
                        sat.Add(new[] { etiket }.Concat(veri.Select(v => PkRapor.SayiCsv(v.Degerler[alan]))).ToArray());
                    foreach (var (mid, aylik) in magazaStopaj)
                        sat.Add(new[] { "Stopaj — " + app.GorunumAdi("magaza", mid) }.Concat(veri.Select(v => PkRapor.SayiCsv(aylik.TryGetValue(v.Ay, out var t) ? t : 0m))).ToArray());
                    return sat;
                }),
                PkRapor.YazdirDugmesi(app, "Stopaj ve KDV ozeti", () => StopajKdvBelgesi(app, bas, bit), "A4 yazdır")),
            UiBuilder.Kart(PkArayuz.YatayKaydir(tablo, 0), "Aylık stopaj ve KDV özeti", dayanakMetni: $"{Formatting.TarihBicim(bas)} – {Formatting.TarihBicim(bit)}"),
            PkArayuz.Aciklama(SkAciklama)));
    }

    /// <summary>
    /// Builds the printable version by calling StopajKdvVerisi again rather than reusing the page's
    /// data. Bold cells are marked with ** in the text. The last Yazici argument is true when there
    /// are more than five months, and the column indexes 1 to veri.Count passed to TabloYaz are the
    /// month columns after the label column.
    /// </summary>
    public static BelgeYazici StopajKdvBelgesi(Uygulama app, string bas, string bit)
    {
        var (veri, magazaStopaj) = StopajKdvVerisi(app, bas, bit);
        var y = BelgeServisi.Yazici(app, "Stopaj ve KDV özeti", $"{Formatting.TarihBicim(bas)} – {Formatting.TarihBicim(bit)}", null, Saat.Bugun, veri.Count > 5);
        var sutunlar = new List<string> { "Kalem" };
        sutunlar.AddRange(veri.Select(v => v.Ad));
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var (alan, etiket) in SkSatirlari)
        {
            bool kalin = alan is "indirilecek" or "fark" or "stopaj";
            satirlar.Add(new[] { kalin ? $"**{etiket}**" : etiket }.Concat(veri.Select(v => kalin ? $"**{Formatting.ParaBicim(v.Degerler[alan])}**" : Formatting.ParaBicim(v.Degerler[alan]))).ToArray());
        }
        foreach (var (mid, aylik) in magazaStopaj)
            satirlar.Add(new[] { "Stopaj — " + app.GorunumAdi("magaza", mid) }.Concat(veri.Select(v => Formatting.ParaBicim(aylik.TryGetValue(v.Ay, out var t) ? t : 0m))).ToArray());
        satirlar.Add(new[] { "Beyanname son günü" }.Concat(veri.Select(v => Formatting.TarihBicim(v.Beyan))).ToArray());
        BelgeServisi.TabloYaz(y, sutunlar, satirlar, Enumerable.Range(1, veri.Count), null);
        y.Not(SkAciklama);
        return y;
    }
}
