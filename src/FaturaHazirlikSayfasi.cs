/*
 * Builds the invoice-preparation page from two lists: orders that are shipped or delivered with
 * invoice status "kesilmedi", sorted by invoice deadline, and invoice records still in "taslak" or
 * "aktarildi" state. Users with write permission tick orders and create drafts through
 * OrderHelpers.FaturaTaslakOlustur. They then download the integrator CSV built by
 * EntegratorDosyasi, mark all drafts as "aktarildi", and finally enter the official number and
 * ETTN to set each invoice to "kesildi". Each action announces the changed tables with
 * KayitIslemleri.Duyur and calls b.Yenile, so the lists and counters are read from the database
 * again on the next render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;

namespace PazarKarPro
{
    /// <summary>Fatura hazırlığı: kargolanmış siparişler için taslak oluşturur, e-fatura /
    /// e-arşiv ayrımını ve 7 günlük tebliğ süresini gösterir, entegratöre aktarım
    /// dosyasını (CSV) üretir. PazarKâr Pro fatura kesmez — GİB'e göndermez; taslak +
    /// aktarım dosyasıdır. VUK 231'e göre fatura mal tesliminden (kargoya veriliş)
    /// itibaren 7 gün içinde düzenlenmelidir.</summary>
    public static class FaturaHazirlikSayfasi
    {
        /// <summary>
        /// Invariant culture keeps the exported quantity digits free of locale formatting.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Render(Uygulama app, SayfaBaglami b)
        {
            // Permissions are read once per render: "yaz" decides whether checkboxes, buttons and
            // number/ETTN inputs exist at all, and "siparis" decides whether clicking an order row
            // opens the order.
            bool yaz = app.Kimlik.Izin("fatura", "yaz");
            bool siparis = app.Kimlik.Izin("siparis", "oku");
            string bugun = Formatting.Bugun();
            // When the page context is an order with an Id, only that order's checkbox starts
            // ticked; otherwise one is 0 and every checkbox starts ticked.
            long one = (b.Varlik == "siparis" ? b.Id : null) ?? 0;
            // At most 500 orders are read, so orders beyond that are neither listed nor counted in
            // the summary.
            var bekleyen = app.Listele("siparis", new Kosul { ["durum"] = new[] { "kargoya_verildi", "teslim_edildi" },
                ["fatura_durumu"] = "kesilmedi" }, "fatura_son_tarih ASC", limit: 500);
            int gecmis = 0;
            var kutular = new List<(CheckBox Kutu, long Id)>();
            var satirlar = new List<object[]>();
            foreach (var s in bekleyen)
            {
                // A missing deadline gives null, which means no badge and no overdue count;
                // negative values are treated as a passed deadline. Example: -3 shows red "3 gün
                // geçti", 2 shows orange "2 gün kaldı", 5 shows grey "5 gün".
                int? kalan = s.Bos("fatura_son_tarih") ? null : Formatting.GunFarki(bugun, s.Metin("fatura_son_tarih"));
                if (kalan.HasValue && kalan.Value < 0) gecmis++;
                UIElement sure = kalan == null ? null : kalan.Value < 0
                    ? UiBuilder.Rozet(Math.Abs(kalan.Value) + " gün geçti", "kirmizi")
                    : kalan.Value <= 2 ? UiBuilder.Rozet(kalan.Value + " gün kaldı", "turuncu") : UiBuilder.Rozet(kalan.Value + " gün", "gri");
                // A checkbox is created for every row, but it is only collected and placed in the
                // table when the user may write.
                var kutu = new CheckBox { IsChecked = (one == 0 || one == s.Id), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Seç" };
                if (yaz) kutular.Add((kutu, s.Id));
                // Only a "e_fatura" result from OrderHelpers.FaturaTuru gives the purple e-Fatura
                // badge; every other result is shown as e-Arşiv.
                bool ef = OrderHelpers.FaturaTuru(s.MetinVeyaNull("tckn_vkn")) == "e_fatura";
                var belge = UiBuilder.Yatay(6, UiBuilder.Rozet(ef ? "e-Fatura" : "e-Arşiv", ef ? "mor" : "mavi"));
                if (s.Metin("fatura_tipi") == "kurumsal") belge.Children.Add(UiBuilder.Yazi("kurumsal", t: 11.5));
                var sonGun = UiBuilder.Yatay(6, UiBuilder.Yazi(Formatting.TarihBicim(s["fatura_son_tarih"]), false, 12.8));
                if (sure != null) sonGun.Children.Add(sure);
                // Cells must follow the column order declared below; the first cell is null
                // without write permission.
                satirlar.Add(new object[]
                {
                    yaz ? (object)kutu : null,
                    PkArayuz.IkiSatir(PkArayuz.Kalin(s.Metin("siparis_no")), app.GorunumAdi("magaza", s.Tam("magaza_id")), false, null),
                    Formatting.TarihSaatBicim(s["kargoya_verilis"]), sonGun, Formatting.ParaBicim(s["toplam_brut"]), belge
                });
            }
            // The row-click handler indexes bekleyen by row number, which works because exactly
            // one row was added per order in the same order.
            UIElement bekleyenAlani = UiBuilder.Tablo(new[]
            {
                new TabloSutunu("", false, "46"), new TabloSutunu("Sipariş", false, "1.5*"), new TabloSutunu("Kargoya veriliş", false, "Auto"),
                new TabloSutunu("Fatura son günü", false, "1.3*"), new TabloSutunu("Tutar (KDV dahil)", true, "Auto"), new TabloSutunu("Belge", false, "1.2*")
            }, satirlar, null, siparis ? i => Gezgin.Ac("siparis", bekleyen[i].Id) : null,
                "Faturası kesilmemiş kargolanmış sipariş yok.");
            if (yaz && satirlar.Count > 0)
            {
                // "Tümü" starts ticked only when no single order was preselected; clicking it
                // copies its state onto every row checkbox, but ticking rows one by one does not
                // update it.
                var tumu = new CheckBox { Content = "Tümü", IsChecked = one == 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
                tumu.Click += (_, _) => { foreach (var (k, _) in kutular) k.IsChecked = tumu.IsChecked; };
                var hazirla = UiBuilder.Buton("Seçilenler için fatura taslağı oluştur", "ana", "fis", () =>
                {
                    int n = 0;
                    var hatalar = new List<string>();
                    // Distinct stops an id from being processed twice. Each order is tried on its
                    // own, so one failing order does not stop the rest; its validation messages
                    // are joined into one error line.
                    foreach (long id in kutular.Where(x => x.Kutu.IsChecked == true).Select(x => x.Id).Distinct())
                    {
                        try { OrderHelpers.FaturaTaslakOlustur(app, id); n++; }
                        catch (DogrulamaHatasi d) { hatalar.Add(string.Join(" ", d.Hatalar.Values)); }
                        catch (Hata hata) { hatalar.Add(hata.Message); }
                    }
                    // When nothing succeeded, the warning asks the user to select orders, even if
                    // the cause was errors on the selected ones.
                    app.Bildir(n > 0 ? "basari" : "uyari",
                        n > 0 ? n + " sipariş için fatura taslağı hazırlandı. Entegratör dosyasını indirip yükleyin." : "Taslak oluşturmak için sipariş seçin.");
                    // Only the first five error messages are shown.
                    if (hatalar.Count > 0) app.Bildir("hata", string.Join(" · ", hatalar.Take(5)));
                    if (n > 0) { KayitIslemleri.Duyur("fatura"); KayitIslemleri.Duyur("siparis"); }
                    // Drops the v and id page parameters before refreshing, so the reload is not
                    // tied to the order the page was opened with.
                    b.Parametreler.Remove("v"); b.Parametreler.Remove("id"); b.Yenile();
                });
                var ara = new WrapPanel { Margin = new Thickness(16, 12, 16, 14) };
                ara.Children.Add(tumu);
                ara.Children.Add(hazirla);
                bekleyenAlani = UiBuilder.Dikey(0, bekleyenAlani, ara);
            }
            // The drafts table shows at most 300 records; the export below reads the same statuses
            // without a limit.
            var taslaklar = app.Listele("fatura", new Kosul { ["durum"] = new[] { "taslak", "aktarildi" } },
                "fatura_tarihi ASC", limit: 300);
            var taslakSatirlari = new List<object[]>();
            foreach (var f in taslaklar)
            {
                // The linked order may not be found, so its number is read with a null check.
                var s = OrderHelpers.Satir(app, "siparis", f.Tam("siparis_id"));
                UIElement islem = null;
                if (yaz)
                {
                    var no = UiBuilder.Metin(null, f.MetinVeyaNull("resmi_no"), "Fatura no");
                    no.Width = 150;
                    var ettn = UiBuilder.Metin(null, f.MetinVeyaNull("ettn"), "ETTN");
                    ettn.Width = 250;
                    long fid = f.Id;
                    var kaydet = UiBuilder.Buton("Kesildi", "ikincil", "tik", () =>
                    {
                        // Blank trimmed inputs are stored through BosNull. If Dene reports a
                        // failed save, no success message, announcement or refresh follows.
                        if (!PkArayuz.Dene(app, () => app.Kaydet("fatura", new Kayit
                        {
                            ["durum"] = "kesildi", ["ettn"] = OrderHelpers.BosNull(ettn.Deger.Trim()),
                            ["resmi_no"] = OrderHelpers.BosNull(no.Deger.Trim())
                        }, fid, null, KaydetSecenek.SessizSecenek))) return;
                        app.Bildir("basari", "Fatura kesildi olarak işaretlendi; siparişin fatura durumu güncellendi.");
                        KayitIslemleri.Duyur("fatura", fid); KayitIslemleri.Duyur("siparis"); b.Yenile();
                    });
                    kaydet.Padding = new Thickness(10, 3, 10, 3);
                    islem = UiBuilder.Yatay(6, no, ettn, kaydet);
                }
                taslakSatirlari.Add(new object[]
                {
                    PkArayuz.IkiSatir(PkArayuz.Kalin(f.Metin("fatura_no")), s?.Metin("siparis_no")),
                    PkArayuz.SecimRozeti(app, "fatura", "tur", f["tur"]),
                    PkArayuz.SecimRozeti(app, "fatura", "durum", f["durum"]),
                    Formatting.Kisalt(f.Metin("alici_unvan"), 30), Formatting.ParaBicim(f["genel_toplam"]), islem
                });
            }
            UIElement taslakAlani = UiBuilder.Tablo(new[]
            {
                new TabloSutunu("Taslak", false, "1.3*"), new TabloSutunu("Tür", false, "Auto"), new TabloSutunu("Durum", false, "Auto"),
                new TabloSutunu("Alıcı", false, "1.4*"), new TabloSutunu("Toplam", true, "Auto"), new TabloSutunu("Entegratörde kesildikten sonra", false, "Auto")
            }, taslakSatirlari, null, i => Gezgin.Ac("fatura", taslaklar[i].Id), "Bekleyen taslak yok.");
            // The rows are built only when the button is clicked, so the file reflects the
            // database at that moment.
            var alt = UiBuilder.Yatay(8, PkRapor.IndirDugmesi(app, "entegrator-fatura-aktarim", () => EntegratorDosyasi(app), "Entegratör dosyası indir"));
            // The bulk button appears only while a listed record is still "taslak". Its handler
            // queries every "taslak" invoice again without the 300 limit and updates them inside
            // one Db.Islem call.
            if (yaz && taslaklar.Any(f => f.Metin("durum") == "taslak"))
                alt.Children.Add(UiBuilder.Buton("Taslakları \"aktarıldı\" yap", "ikincil", "gonder", () =>
                {
                    int n = 0;
                    if (!PkArayuz.Dene(app, () => app.Db.Islem(() =>
                    {
                        foreach (var f in app.Listele("fatura", new Kosul { ["durum"] = "taslak" }))
                        { app.Kaydet("fatura", new Kayit { ["durum"] = "aktarildi" }, f.Id, null, KaydetSecenek.SessizSecenek); n++; }
                    }))) return;
                    app.Bildir("basari", n + " taslak \"Entegratöre aktarıldı\" olarak işaretlendi.");
                    KayitIslemleri.Duyur("fatura"); b.Yenile();
                }));
            // The counters use the capped lists, so they top out at 500 orders and 300 drafts; the
            // overdue counter turns red once any deadline has passed.
            var ozet = UiBuilder.Izgara(new[]
            {
                UiBuilder.Istatistik("Faturası kesilmemiş", Formatting.SayiBicim(bekleyen.Count), icon: "fis", renk: "sari"),
                UiBuilder.Istatistik("7 gün sınırı geçmiş", Formatting.SayiBicim(gecmis), icon: "uyari", renk: gecmis > 0 ? "kirmizi" : "gri"),
                UiBuilder.Istatistik("Entegratöre gidecek taslak", Formatting.SayiBicim(taslaklar.Count), icon: "gonder", renk: "mavi")
            }, 3, 16, 200);
            return new SayfaIcerigi(UiBuilder.Dikey(16,
                ozet,
                UiBuilder.Kart(bekleyenAlani, "Faturası kesilmemiş siparişler (son güne göre)"),
                UiBuilder.Kart(taslakAlani, "Taslaklar ve entegratör aktarımı", alt),
                PkArayuz.Aciklama("VUK 231: fatura, mal tesliminden (kargoya veriliş) itibaren 7 gün içinde "
                    + "düzenlenmelidir. 10 haneli VKN'li alıcılar e-Fatura, TCKN'li ya da numarasız alıcılar e-Arşiv "
                    + "(11111111111) olarak hazırlanır; alıcının e-Fatura mükellefiyetini entegratörünüzde kontrol edin. "
                    + "PazarKâr Pro fatura göndermez: dosyayı entegratörün içe aktarım ekranına yükleyin, kesilen "
                    + "faturanın numarasını ve ETTN'sini buraya yazın.")));
        }

        /// <summary>Entegratöre yüklenecek dosyanın satırları (taslak + aktarıldı).</summary>
        public static List<string[]> EntegratorDosyasi(Uygulama app)
        {
            // Header row; every data row below supplies the same 17 values in the same order.
            var satirlar = new List<string[]>
            {
                new[] { "Taslak no", "Belge türü", "Fatura tarihi", "Sipariş no", "Alıcı VKN/TCKN", "Alıcı ünvan / ad soyad", "Vergi dairesi", "Adres", "E-posta", "Ürün / hizmet", "Miktar", "Birim", "Birim fiyat (KDV hariç)", "KDV oranı", "KDV tutarı", "Satır tutarı (KDV hariç)", "Para birimi" }
            };
            // One row is written per line item, repeating the invoice and buyer fields on each, so
            // an invoice without items adds no row.
            foreach (var f in app.Listele("fatura", new Kosul { ["durum"] = new[] { "taslak", "aktarildi" } },
                         "fatura_tarihi ASC"))
            {
                var s = OrderHelpers.Satir(app, "siparis", f.Tam("siparis_id"));
                // Quantity is written as an integer, while amounts go through SayiCsv with two
                // decimals and a comma separator; unit and currency are fixed to "Adet" and "TRY".
                foreach (var k in app.Kalemler("fatura", f.Id))
                    satirlar.Add(new[]
                    {
                        f.Metin("fatura_no"), f.Metin("tur") == "e_fatura" ? "e-Fatura" : "e-Arşiv",
                        Formatting.TarihBicim(f["fatura_tarihi"]), s?.Metin("siparis_no") ?? "", OrderHelpers.AliciNo(f.MetinVeyaNull("tckn_vkn")),
                        f.Metin("alici_unvan"), f.Metin("vergi_dairesi"), f.Metin("adres"), f.Metin("eposta"),
                        k.Metin("aciklama"), k.Tam("miktar").ToString(Inv), "Adet",
                        PkRapor.SayiCsv(k["birim_fiyat"]), PkRapor.SayiCsv(k["kdv_orani"]),
                        PkRapor.SayiCsv(k["kdv_tutari"]), PkRapor.SayiCsv(k["tutar"]), "TRY"
                    });
            }
            // The header is always the first element, which PkRapor.Indir treats as the column
            // titles.
            return satirlar;
        }
    }
}
