/*
 * Builds the order-preparation screen as three tabs chosen by the "sekme" page parameter: a
 * deadline-sorted list of open orders with bulk actions, a printable picking list, and a barcode
 * check that marks a package as shipped. Every tab switch and button press goes through one
 * parameter-rewriting helper, which clears all parameters, sets the new ones and refreshes the
 * page, so the page is built again from its parameters. The check view keeps three parallel lists:
 * expected items, their "scanned" cells and their row backgrounds. It uses a text area of scanned
 * codes as its single record of what was read, and recounts from it on each scan or edit. A
 * separate "etiket" parameter bypasses the tabs and shows shipping-label previews with PDF
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace PazarKarPro;

/// <summary>
/// Sipariş hazırlama sayfası — üç sekme: "Hazırlanacaklar" (kargolama süresine göre sıralı liste +
/// toplu durum değişikliği), "Toplama listesi" (depo görevlisi için yazdırılabilir liste)
/// ve "Paket kontrol ve kargo" (barkod okutma → eşleştirme → kargoya verildi + stoktan düş).
/// </summary>
public static class SiparisHazirlamaSayfasi
{
    /// <summary>
    /// Parses a comma-separated id list. Entries that Cevir.SayisalMi rejects become 0 and are
    /// dropped together with zero or negative values, and repeats are removed, so "5, x,5,0" yields
    /// [5]. A null string gives an empty list.
    /// </summary>
    private static List<long> Idler(string deger) => (deger ?? string.Empty)
        .Split(',')
        .Select(x => Cevir.SayisalMi(x.Trim()) ? Cevir.Tam(x.Trim()) : 0)
        .Where(x => x > 0).Distinct().ToList();

    /// <summary>
    /// Entry point for the page. It returns the label view when "etiket" is set, otherwise wraps
    /// the selected tab's content in the tab strip. Write actions are offered only when the user
    /// holds the order write permission.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami Page)
    {
        bool yazabilir = app.Kimlik.Izin("siparis", "yaz");

        // Replaces the whole parameter set rather than merging, so navigating drops values like
        // "ara", "ids" or "son" unless they are passed again. Pairs with an empty or null value
        // are skipped, then the page refreshes.
        void SetParamsAndRefresh(params (string Anahtar, string Deger)[] p)
        {
            Page.Parametreler.Clear();
            foreach (var (anahtar, deger) in p)
                if (!string.IsNullOrEmpty(deger)) Page.Parametreler[anahtar] = deger;
            Page.Yenile();
        }
        void ClearParamsAndRefresh() => SetParamsAndRefresh();

        // A non-empty "etiket" parameter takes over the whole page; the tab strip is not drawn in
        // that mode. Its back button clears all parameters, which lands on the default list tab.
        string etiket = OrderHelpers.BosNull(Page.Al("etiket"))!;
        if (etiket != null) return EtiketGorunumu(app, Page, etiket, ClearParamsAndRefresh);

        // Without an explicit tab, a page opened on a specific order record starts on the package
        // check; otherwise it starts on the list. Any unrecognised value also falls back to the
        // list.
        string sekme = OrderHelpers.BosNull(Page.Al("sekme")) ?? (Page.Varlik == "siparis" && Page.Id != null ? "kontrol" : "liste");
        if (sekme is not ("liste" or "toplama" or "kontrol")) sekme = "liste";

        // The open-order count is used both in the first tab's label and in the picking list's
        // scope text when no ids are given.
        int acikSayisi = app.Say("siparis", new Kosul { ["durum"] = OrderHelpers.Acik });
        var sekmeler = new List<(string Deger, string Etiket)>
        {
            ("liste", $"Hazırlanacaklar ({acikSayisi})"),
            ("toplama", "Toplama listesi"),
            ("kontrol", "Paket kontrol ve kargo"),
        };

        // Clicking a tab sets only "sekme", so search text, selected ids and the last-shipped
        // marker are all discarded on a tab change.
        SayfaIcerigi WrapInTabs(UIElement icerik) =>
            new SayfaIcerigi(PkArayuz.Sekmeler(sekmeler, sekme, icerik, k => SetParamsAndRefresh(("sekme", k))), null);

        if (sekme == "toplama")
        {
            // Ids come from the list tab's selection, joined with commas. With none, the scope
            // text describes all open orders.
            var ids = Idler(Page.Al("ids"));
            var satirlar = OrderHelpers.ToplamaSatirlari(app, ids);
            long toplamAdet = satirlar.Sum(r => r.Tam("adet"));
            string kapsam = ids.Count > 0 ? $"{ids.Count} seçili sipariş" : $"tüm açık siparişler ({acikSayisi})";

            var tablo = UiBuilder.Tablo(new[]
            {
                new TabloSutunu("Raf"), new TabloSutunu("Stok kodu"), new TabloSutunu("Barkod"),
                new TabloSutunu("Ürün", false, "2*"),
                new TabloSutunu("Adet", true), new TabloSutunu("Sipariş", true),
                new TabloSutunu("Depoda", true),
                new TabloSutunu("✓", false, "44"),
            }, satirlar.Select(r => new object[]
            {
                PkArayuz.Kalin(OrderHelpers.BosNull(r["raf"]) ?? "—"),
                r.Metin("stok_kodu"), Mono(r.Metin("barkod")), r.Metin("ad"),
                PkArayuz.Kalin(Formatting.SayiBicim(r["adet"])), Formatting.SayiBicim(r["siparis"]),
                r.Tam("fiziksel_stok") >= r.Tam("adet")
                    ? (object)Formatting.SayiBicim(r["fiziksel_stok"])
                    : UiBuilder.Rozet("Stok " + Formatting.SayiBicim(r["fiziksel_stok"]), "kirmizi"),
                OnayKaresi(),
            }).ToList(), null, null, "Toplanacak ürün yok.");

            // The card title combines the scope and the summed pick quantity of all rows.
            var icerik = UiBuilder.Dikey(16,
                UiBuilder.Kart(tablo, "Toplama listesi — " + kapsam + " · " + Formatting.SayiBicim(toplamAdet) + " ürün"));
            // The print button builds its document from the same rows, scope and total already
            // shown, so the printout matches the screen as it was rendered rather than
            // re-querying.
            BelgeYazici BuildDocument() => ToplamaBelgesi(app, satirlar, kapsam, toplamAdet);
            var sayfa = WrapInTabs(icerik);
            sayfa.Aksiyonlar.Add(PkRapor.YazdirDugmesi(app, "Toplama listesi", BuildDocument, "Yazdır"));
            return sayfa;
        }

        if (sekme == "kontrol")
            return WrapInTabs(KontrolGorunumu(app, Page, yazabilir, SetParamsAndRefresh));

        // At most 500 open orders are loaded, earliest shipping deadline first. The "late" and "to
        // prepare" statistics count only these loaded rows.
        var siparisler = app.Listele("siparis", new Kosul { ["durum"] = OrderHelpers.Acik }, "kargolama_son ASC", 500);
        var secimler = new List<WpfCheckBox>();
        int gecikti = 0;
        var satirlar2 = new List<object[]>();
        foreach (var s in siparisler)
        {
            string durum = OrderHelpers.KargoSuresi(s);
            if (durum == "gecikti") gecikti++;
            // The order id is stored in Tag so GetSelectedIds can read it back with a cast to
            // long. The box list keeps the same order as the table rows.
            var kutu = new WpfCheckBox { VerticalAlignment = VerticalAlignment.Center, Tag = s.Id, ToolTip = "Seç" };
            secimler.Add(kutu);
            // Copied into a per-iteration local so each row's "Kontrol" button searches for its
            // own order number when clicked.
            string OrderNo = s.Metin("siparis_no");
            var dugme = UiBuilder.Buton("Kontrol", simge: "kutu", stil: "hayalet", tiklayinca: () =>
                SetParamsAndRefresh(("sekme", "kontrol"), ("ara", OrderNo)));
            dugme.Padding = new Thickness(10, 3, 10, 3);
            satirlar2.Add(new object[]
            {
                kutu,
                PkArayuz.IkiSatir(PkArayuz.Kalin(OrderNo), app.GorunumAdi("magaza", s.Tam("magaza_id"))),
                Formatting.TarihSaatBicim(s["siparis_tarihi"]),
                UiBuilder.Dikey(2,
                    PkArayuz.SecimRozeti(app, "siparis", "sure_durumu", durum),
                    UiBuilder.Yazi(OrderHelpers.KalanSureMetni(s), t: 11.5, muted: true)),
                UiBuilder.Yazi(OrderHelpers.KalemOzeti(app, s.Id, 3), false, 12.8, false, true),
                (s.Metin("ilce") + " / " + s.Metin("il")).Trim(' ', '/'),
                PkArayuz.SecimRozeti(app, "siparis", "durum", s["durum"]),
                dugme,
            });
        }
        var SelectAllBox = new WpfCheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Tümünü seç" };
        // The header box pushes its state to every row box. Ticking rows one by one does not
        // update the header box.
        SelectAllBox.Click += (_, _) =>
        {
            foreach (var k in secimler) k.IsChecked = SelectAllBox.IsChecked;
        };
        // Row clicks pass the row index, which lines up with siparisler because satirlar2 was
        // filled in the same loop order.
        void OpenOrder(int i) => Gezgin.Ac("siparis", siparisler[i].Id);
        var tablo2 = UiBuilder.Tablo(new[]
        {
            new TabloSutunu(string.Empty, false, "46"),
            new TabloSutunu("Sipariş", false, "1.3*"),
            new TabloSutunu("Tarih"),
            new TabloSutunu("Kargolama süresi"),
            new TabloSutunu("Ürünler", false, "2.2*", 0, true),
            new TabloSutunu("İl / ilçe", false, "1.1*"),
            new TabloSutunu("Durum"),
            new TabloSutunu(string.Empty),
        }, satirlar2, null, OpenOrder, "Hazırlanacak sipariş yok.");

        List<long> GetSelectedIds() => secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag).ToList();

        var dugmeler = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        dugmeler.Children.Add(SelectAllBox);
        SelectAllBox.Margin = new Thickness(0, 0, 14, 6);
        SelectAllBox.Content = "Tümü";
        void AddButton(WpfButton d) { d.Margin = new Thickness(0, 0, 8, 6); dugmeler.Children.Add(d); }
        // Only users with write permission get the bulk status button; the other buttons only read
        // data or print.
        if (yazabilir) AddButton(UiBuilder.Buton("Seçilenleri \"Hazırlanıyor\" yap", simge: "tik", stil: "ikincil",
            tiklayinca: () =>
            {
                int SuccessCount = 0;
                PkArayuz.Dene(app, () =>
                {
                    // Each selected order is re-read before saving, and only orders still in
                    // "yeni" are moved to "hazirlaniyor". Others are skipped silently, so orders
                    // already in progress or shipped are not touched.
                    foreach (long id in GetSelectedIds())
                    {
                        var s = app.Bul("siparis", id);
                        if (s == null || s.Metin("durum") != "yeni") continue;
                        app.Kaydet("siparis", new Kayit { ["durum"] = "hazirlaniyor" }, id, null, KaydetSecenek.SessizSecenek);
                        SuccessCount++;
                    }
                });
                // The message reports how many orders changed; when none qualified it warns
                // instead. The change is announced only if something was saved, and the page
                // refreshes either way.
                app.Bildir(SuccessCount > 0 ? "basari" : "uyari",
                    SuccessCount > 0 ? $"{SuccessCount} sipariş \"Hazırlanıyor\" durumuna alındı." : "Seçilenler arasında \"Yeni\" durumunda sipariş yok.");
                if (SuccessCount > 0) KayitIslemleri.Duyur("siparis", 0);
                Page.Yenile();
            }));
        AddButton(UiBuilder.Buton("Toplama listesi", simge: "liste", stil: "ikincil", tiklayinca: () =>
        {
            var ids = GetSelectedIds();
            // The picking-list button needs a selection. The chosen ids travel as a comma-joined
            // parameter that Idler parses back on the next build.
            if (ids.Count == 0) { app.Bildir("uyari", "Önce listeden sipariş seçin."); return; }
            SetParamsAndRefresh(("sekme", "toplama"), ("ids", string.Join(",", ids)));
        }));
        AddButton(UiBuilder.Buton("Etiket 10×10", simge: "etiket", stil: "ikincil", tiklayinca: () => EtiketYazdir(app, GetSelectedIds(), false)));
        AddButton(UiBuilder.Buton("Etiket A4 (4'lü)", simge: "yazdir", stil: "hayalet", tiklayinca: () => EtiketYazdir(app, GetSelectedIds(), true)));

        // The pick total for the statistic card is computed separately from the table, with a null
        // id list.
        long toplamUrun = OrderHelpers.ToplamaSatirlari(app, null).Sum(r => r.Tam("adet"));
        var icerik2 = UiBuilder.Dikey(16,
            UiBuilder.Izgara(new[]
            {
                UiBuilder.Istatistik("Hazırlanacak sipariş", Formatting.SayiBicim(siparisler.Count), "kutu", "mavi"),
                UiBuilder.Istatistik("Kargolama süresi geçen", Formatting.SayiBicim(gecikti), "saat", gecikti > 0 ? "kirmizi" : "gri"),
                UiBuilder.Istatistik("Toplanacak ürün", Formatting.SayiBicim(toplamUrun), "katman", "turkuaz"),
            }, 3),
            UiBuilder.Kart(UiBuilder.Dikey(0, tablo2, dugmeler), "Kargolama süresine göre sıralı"),
            PkArayuz.Aciklama("Kargolama son zamanı = sipariş tarihi + mağazanın kargoya verme süresi. " +
                              "Paket kontrolünde ürün barkodları okutulur; doğru ürünler tamamlanınca sipariş kargoya verilir ve stok düşer."));
        var sayfa2 = WrapInTabs(icerik2);
        // This action opens the picking tab without ids, so its scope reads as all open orders.
        sayfa2.Aksiyonlar.Add(UiBuilder.Buton("Tümünün toplama listesi", simge: "liste", stil: "hayalet",
            tiklayinca: () => SetParamsAndRefresh(("sekme", "toplama"))));
        return sayfa2;
    }

    /// <summary>Paket kontrol ve kargo sekmesi.</summary>
    private static UIElement KontrolGorunumu(Uygulama app, SayfaBaglami Page, bool yazabilir,
        Action<(string, string)[]> OnNavigate)
    {
        // Adapts the array-taking callback to a params signature so calls can pass pairs directly.
        void Navigate(params (string, string)[] p) => OnNavigate(p);

        string ara = (Page.Al("ara") ?? string.Empty).Trim();
        Kayit? s = null;
        // An order record page takes precedence over the search text. Otherwise the text is
        // matched against order number, package number, cargo barcode and tracking number, and the
        // newest matching id wins.
        if (Page.Varlik == "siparis" && Page.Id is { } id) s = app.Bul("siparis", id);
        else if (ara.Length > 0)
        {
            long itKimlik = app.Db.DegerTam(
                "SELECT `id` FROM `siparis` WHERE `siparis_no` = ? OR `paket_no` = ? OR `kargo_barkod` = ? OR `kargo_takip_no` = ? ORDER BY `id` DESC LIMIT 1",
                ara, ara, ara, ara);
            // A returned id of 0 is treated as no match.
            s = itKimlik != 0 ? app.Bul("siparis", itKimlik) : null;
        }

        var ustteBloklar = UiBuilder.Dikey(16);
        // "son" is set after a successful shipment, through the navigation at the end of the
        // complete handler. When that order still exists, a success banner with label and slip
        // buttons is shown above the search.
        long LastOrderId = Page.AlTam("son");
        if (LastOrderId != 0)
        {
            var sonSiparis = app.Bul("siparis", LastOrderId);
            if (sonSiparis != null)
            {
                var dugmeler = new WrapPanel();
                void D(WpfButton x) { x.Margin = new Thickness(0, 0, 8, 0); dugmeler.Children.Add(x); }
                D(UiBuilder.Buton("Etiket (10×10 termal)", simge: "etiket", stil: "ana",
                    tiklayinca: () => EtiketYazdir(app, new[] { LastOrderId }, false)));
                D(UiBuilder.Buton("Etiket (A4)", simge: "yazdir", stil: "ikincil",
                    tiklayinca: () => EtiketYazdir(app, new[] { LastOrderId }, true)));
                D(UiBuilder.Buton("İçerik fişi", simge: "belge", stil: "hayalet",
                    tiklayinca: () => Gezgin.Yazdir("siparis", LastOrderId, "paketleme-fisi")));
                ustteBloklar.Children.Add(UiBuilder.Dikey(10,
                    UiBuilder.Uyari($"Sipariş {sonSiparis.Metin("siparis_no")} kargoya verildi. Etiketi yazdırıp pakete yapıştırın.", "basari"),
                    dugmeler));
            }
        }

        var SearchBox = UiBuilder.Metin(null, ara, "Sipariş no, paket no ya da kargo barkodunu okutun…");
        SearchBox.Width = 420;
        void SearchClicked() => Navigate(("sekme", "kontrol"), ("ara", SearchBox.Deger.Trim()));
        SearchBox.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SearchClicked(); } };
        var filtre = PkArayuz.FiltreCubugu(SearchBox, UiBuilder.Buton("Getir", simge: "ara", stil: "ikincil", tiklayinca: SearchClicked));

        // The scan form appears only for a found, still-open order when the user may write. The
        // search box takes focus only when the form is absent, because otherwise the scan box
        // claims focus on load.
        bool okutmaFormu = s != null && OrderHelpers.Acik.Contains(s.Metin("durum")) && yazabilir;
        ustteBloklar.Children.Add(filtre);
        SearchBox.Loaded += (_, _) => { if (!okutmaFormu) SearchBox.Kutu.Focus(); };
        if (s == null)
        {
            ustteBloklar.Children.Add(UiBuilder.Kart(UiBuilder.Bos(
                ara.Length > 0 ? "Bu numarayla sipariş bulunamadı." : "Paketlenecek siparişin numarasını ya da kargo barkodunu okutun.", "kutu")));
            return ustteBloklar;
        }

        long OrderId = s.Id;
        // "Ready to ship" means the order's status is in the open set. It controls both the
        // deadline badges and whether the scan form is built.
        bool gonderiHazir = OrderHelpers.Acik.Contains(s.Metin("durum"));
        var beklenen = OrderHelpers.PaketBeklenen(app, OrderId);
        var InfoPanel = new WrapPanel();
        void AddInfoItem(UIElement e)
        {
            if (e is FrameworkElement fe) { fe.Margin = new Thickness(0, 2, 8, 2); fe.VerticalAlignment = VerticalAlignment.Center; }
            InfoPanel.Children.Add(e);
        }
        AddInfoItem(PkArayuz.Kalin(s.Metin("siparis_no")));
        AddInfoItem(UiBuilder.Yazi(app.GorunumAdi("magaza", s.Tam("magaza_id"))));
        AddInfoItem(PkArayuz.SecimRozeti(app, "siparis", "durum", s["durum"]));
        AddInfoItem(UiBuilder.Yazi(s.Metin("musteri_adi") + " · " + (s.Metin("ilce") + " / " + s.Metin("il")).Trim(' ', '/'), muted: true));
        if (gonderiHazir)
        {
            AddInfoItem(PkArayuz.SecimRozeti(app, "siparis", "sure_durumu", s["sure_durumu"]));
            AddInfoItem(UiBuilder.Yazi(OrderHelpers.KalanSureMetni(s), muted: true, t: 12));
        }

        // KontrolTablosu fills these two lists in the same order as beklenen. Index i therefore
        // refers to the same item in all three lists, which EvaluateScan and ProcessScan rely on.
        var okunanHucre = new List<TextBlock>();
        var satirZemin = new List<Border>();
        var tablo = KontrolTablosu(beklenen, okunanHucre, satirZemin);

        var dugmeler2 = new WrapPanel();
        void AddButton(WpfButton x) { x.Margin = new Thickness(0, 0, 8, 0); dugmeler2.Children.Add(x); }
        AddButton(UiBuilder.Buton("Etiket (10×10)", simge: "etiket", stil: "hayalet", tiklayinca: () => EtiketYazdir(app, new[] { OrderId }, false)));
        AddButton(UiBuilder.Buton("İçerik fişi", simge: "belge", stil: "hayalet", tiklayinca: () => Gezgin.Yazdir("siparis", OrderId, "paketleme-fisi")));
        AddButton(UiBuilder.Buton("Sipariş kartı", simge: "sepet", stil: "hayalet", tiklayinca: () => Gezgin.Ac("siparis", OrderId)));

        string kartBaslik = "Sipariş " + s.Metin("siparis_no");
        // Orders that are no longer open get a read-only card with a notice naming their status,
        // the expected items and the print buttons, but no scan form.
        if (!gonderiHazir)
        {
            ustteBloklar.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(12,
                InfoPanel,
                UiBuilder.Uyari("Bu sipariş \"" + OrderHelpers.Etiket(OrderHelpers.SiparisDurum, s["durum"]) + "\" durumunda; paket kontrolü yalnızca kargoya verilmemiş siparişlerde yapılır.", "bilgi"),
                tablo, dugmeler2), kartBaslik));
            return ustteBloklar;
        }

        // Without write permission the same read-only card is shown, without the status notice.
        if (!yazabilir)
        {
            ustteBloklar.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(12, InfoPanel, tablo, dugmeler2), kartBaslik));
            return ustteBloklar;
        }

        var okut = UiBuilder.Metin("Ürün barkodunu okutun (her ürün için bir kez)", null,
            "Barkod okuyucu ile okutun ya da yazıp Enter");
        okut.Kutu.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");
        okut.Kutu.FontSize = 19;
        var takip = UiBuilder.Metin("Kargo takip no (isteğe bağlı)", s.Metin("kargo_takip_no"));
        var okunanlar = UiBuilder.UzunMetin("Okutulan barkodlar", null, null, false,
            "Barkod okuyucu kullanmıyorsanız barkodları alt alta yazabilirsiniz; kontrol kayıtta da yapılır.");
        okunanlar.Kutu.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");
        okunanlar.Kutu.MinHeight = 74;
        var zorla = UiBuilder.OnayKutusu("Barkod kontrolü olmadan kargoya ver (işlem kaydına yazılır)", false);
        var durum = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Visibility = Visibility.Collapsed };
        var durumYazi = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        durum.Child = durumYazi;
        var tamamla = UiBuilder.Buton("Kontrolü tamamla ve kargoya ver", simge: "kamyon", stil: "ana");
        // Set while ProcessScan writes into the scanned-codes box. The TextChanged handler then
        // skips its own evaluation and does not overwrite ProcessScan's more specific message.
        bool IsWriting = false;

        // An empty message hides the banner. "bitti" gives a solid success background with white
        // text, "kotu" gives danger colours and a shake, and any other kind uses the info
        // background with success-coloured text.
        void ShowStatus(string metin, string tur)
        {
            if (metin.Length == 0) { durum.Visibility = Visibility.Collapsed; return; }
            durum.Visibility = Visibility.Visible;
            durumYazi.Text = metin;
            if (tur == "bitti")
            {
                durum.SetResourceReference(Border.BackgroundProperty, "OkBrush");
                durumYazi.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                durum.SetResourceReference(Border.BackgroundProperty, tur == "kotu" ? "DangerLightBrush" : "InfoLightBrush");
                durumYazi.SetResourceReference(TextBlock.ForegroundProperty, tur == "kotu" ? "DangerBrush" : "OkBrush");
            }
            if (tur == "kotu") Titret(durum);
        }

        // Matches a code against each expected item's barcode or stock code after
        // Formatting.TrKucuk on both sides. The first matching item wins, and blank input returns
        // -1.
        int FindItemIndex(string kod)
        {
            string k = Formatting.TrKucuk(kod.Trim());
            if (k.Length == 0) return -1;
            return beklenen.FindIndex(x => Formatting.TrKucuk(x.Barkod) == k || Formatting.TrKucuk(x.StokKodu) == k);
        }

        // Okutulan + elle yazılan kodları = okunanlardaki her satır.
        List<string> SplitScanned() => Regex.Split(okunanlar.Deger ?? string.Empty, "[\r\n,;\t]+")
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // Paket tam mı + hangi kodlar tanımlanamadı, tek geçişte.
        (bool Tamam, List<string> Bilinmeyen, int[] Sayilar) EvaluateScan()
        {
            int[] sayilar = new int[beklenen.Count];
            var bilinmeyen = new List<string>();
            foreach (var kod in SplitScanned())
            {
                int i = FindItemIndex(kod);
                if (i >= 0) sayilar[i]++;
                else bilinmeyen.Add(kod);
            }
            bool tamam = bilinmeyen.Count == 0 && beklenen.Count > 0;
            for (int i = 0; i < beklenen.Count; i++)
            {
                okunanHucre[i].Text = sayilar[i] + " / " + beklenen[i].Adet;
                okunanHucre[i].SetResourceReference(TextBlock.ForegroundProperty,
                    sayilar[i] == beklenen[i].Adet ? "OkBrush" : sayilar[i] > beklenen[i].Adet ? "DangerBrush" : "TextBrush");
                if (sayilar[i] == beklenen[i].Adet) satirZemin[i].SetResourceReference(Border.BackgroundProperty, "OkLightBrush");
                else if (sayilar[i] > beklenen[i].Adet) satirZemin[i].SetResourceReference(Border.BackgroundProperty, "DangerLightBrush");
                else satirZemin[i].Background = System.Windows.Media.Brushes.Transparent;
                if (sayilar[i] != beklenen[i].Adet) tamam = false;
            }
            // While complete, the finish button gets a glow taken from the "OkBrush" resource;
            // otherwise any glow is removed. No glow appears if that resource is not a solid
            // colour.
            tamamla.Effect = tamam && tamamla.TryFindResource("OkBrush") is System.Windows.Media.SolidColorBrush isil
                ? new System.Windows.Media.Effects.DropShadowEffect { Color = isil.Color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.75 }
                : null;
            return (tamam, bilinmeyen, sayilar);
        }

        // Appends the code to the text box first, so the box stays the single record of scans,
        // then outlines the matched row. The message follows a fixed priority: unknown code, then
        // over-scan of this item, then whole package complete, then a plain "correct".
        void ProcessScan(string kod)
        {
            kod = kod.Trim();
            if (kod.Length == 0) return;
            var sonSatir = (okunanlar.Deger ?? string.Empty).TrimEnd();
            okunanlar.Deger = sonSatir.Length == 0 ? kod : sonSatir + "\n" + kod;
            int i = FindItemIndex(kod);
            for (int k = 0; k < satirZemin.Count; k++) SonSatir(satirZemin[k], k == i);

            // Counts come from the whole box, so an over-scan is detected even when the earlier
            // copies were typed in by hand.
            var (tamam, _, sayilar) = EvaluateScan();
            if (i < 0)
            {
                ShowStatus("Yanlış ürün: \"" + kod + "\" bu siparişte yok. Ürünü ayırın ve okutmayı listeden silin.", "kotu");
                Ses(false);
                return;
            }
            if (sayilar[i] > beklenen[i].Adet)
            {
                ShowStatus("Fazla okutuldu: " + beklenen[i].Ad + ". Siparişte " + beklenen[i].Adet + " adet var.", "kotu");
                Ses(false);
                return;
            }
            if (tamam)
            {
                ShowStatus("Tüm ürünler doğru. \"Kontrolü tamamla ve kargoya ver\" ile bitirin.", "bitti");
                Ses(true);
                // Moves focus to the finish button so that a further Enter press confirms the
                // shipment.
                tamamla.Focus();
                return;
            }
            ShowStatus("Doğru: " + beklenen[i].Ad, "iyi");
            Ses(true);
        }

        // Enter submits the code and clears the input. Focus returns to the scan box unless the
        // banner shows the "Tüm" completion text, because in that case ProcessScan has already
        // focused the finish button.
        okut.Kutu.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            IsWriting = true;
            ProcessScan(okut.Deger);
            IsWriting = false;
            okut.Deger = string.Empty;
            if (durum.Visibility != Visibility.Visible || !durumYazi.Text.StartsWith("Tüm", StringComparison.Ordinal))
                okut.Kutu.Focus();
        };
        // Enter in the tracking-number box only moves focus back to scanning; it never submits.
        takip.Kutu.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            okut.Kutu.Focus();
        };
        // Hand edits to the scanned list are re-evaluated and show a summary status: unknown codes
        // first, then completion, otherwise the banner is hidden.
        okunanlar.Kutu.TextChanged += (_, _) =>
        {
            if (IsWriting) return;
            var (tamam, yabanci, _) = EvaluateScan();
            if (yabanci.Count > 0) ShowStatus("Bu siparişte olmayan kod: " + string.Join(", ", yabanci), "kotu");
            else if (tamam) ShowStatus("Tüm ürünler doğru.", "bitti");
            else ShowStatus(string.Empty, string.Empty);
        };
        okut.Loaded += (_, _) => okut.Kutu.Focus();
        // Re-reads the order first, so a package already shipped elsewhere is not shipped twice.
        // The final check runs through OrderHelpers.PaketKontrol on the box contents, not on the
        // counts shown on screen.
        tamamla.Click += (_, _) =>
        {
            var tip = app.Bul("siparis", OrderId);
            if (tip == null || !OrderHelpers.Acik.Contains(tip.Metin("durum")))
            {
                app.Bildir("hata", "Sipariş bulunamadı ya da zaten kargoya verilmiş.");
                Page.Yenile();
                return;
            }
            var sonuc = OrderHelpers.PaketKontrol(app, OrderId, okunanlar.Deger ?? string.Empty);
            // An incomplete check blocks shipping unless the override box is ticked. Forced
            // shipments are saved with paket_kontrol 0 and get an extra activity-log entry
            // describing what was missing.
            if (!sonuc.Tamam && !zorla.Deger)
            {
                app.Bildir("hata", "Paket kontrolü tamamlanmadı — " + sonuc.Ozet);
                Ses(false);
                okut.Kutu.Focus();
                return;
            }
            var veri = new Kayit
            {
                ["durum"] = "kargoya_verildi",
                ["kargoya_verilis"] = Formatting.Simdi(),
                ["paket_kontrol"] = sonuc.Tamam ? 1 : 0,
            };
            // The tracking field starts with the stored value and is written only when non-empty,
            // so clearing the field does not erase an existing tracking number.
            string takipNo = (takip.Deger ?? string.Empty).Trim();
            if (takipNo.Length > 0) veri["kargo_takip_no"] = takipNo;
            bool ok = PkArayuz.Dene(app, () => app.Kaydet("siparis", veri, OrderId, null, KaydetSecenek.SessizSecenek));
            // When the save fails, nothing else happens: no log entry, no message, no navigation.
            if (!ok) return;
            if (!sonuc.Tamam) app.KayitEkle("guncelle", "siparis", OrderId,
                "Barkod kontrolü atlanarak kargoya verildi: " + sonuc.Ozet);
            app.Bildir("basari", $"Sipariş {tip.Metin("siparis_no")} kargoya verildi; stok düşüldü.");
            KayitIslemleri.Duyur("siparis", OrderId);
            // Navigating keeps only the tab and "son", so the search is cleared and the next build
            // shows the success banner with label buttons for this order. Inv keeps the id digits
            // free of culture formatting.
            Navigate(("sekme", "kontrol"), ("son", OrderId.ToString(Inv)));
        };

        var icerik = UiBuilder.Dikey(12, InfoPanel, UiBuilder.Form(
            (okut, AlanGenisligi.UcteIki),
            (takip, AlanGenisligi.UcteBir)),
        durum, tablo, UiBuilder.Form((okunanlar, AlanGenisligi.Tam), (zorla, AlanGenisligi.Tam)),
        UiBuilder.Yatay(8, tamamla), dugmeler2);
        ustteBloklar.Children.Add(UiBuilder.Kart(icerik, "Paket kontrolü — " + s.Metin("siparis_no")));
        return ustteBloklar;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds a four-column grid: shelf, product, quantity and scanned count, with a header in row
    /// 0 and item i in row i+1. A full-width background border is added before each row's cells so
    /// it sits behind them, and can be recoloured and outlined later.
    /// </summary>
    private static Border KontrolTablosu(List<OrderHelpers.PaketUrunu> beklenen, List<TextBlock> okunanHucre, List<Border> satirZemin)
    {
        Grid izgara = new() { SnapsToDevicePixels = true };
        foreach (var u in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = u });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Border baslik = new()
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        baslik.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        baslik.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Grid.SetColumnSpan(baslik, 4);
        izgara.Children.Add(baslik);
        string[] basliklar = { "RAF", "ÜRÜN", "ADET", "OKUNAN" };
        for (int i = 0; i < basliklar.Length; i++)
        {
            var etiket = new TextBlock { Text = basliklar[i], FontSize = 11, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(12, 9, 12, 9), HorizontalAlignment = i >= 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left };
            etiket.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Grid.SetColumn(etiket, i);
            izgara.Children.Add(etiket);
        }

        for (int i = 0; i < beklenen.Count; i++)
        {
            var u = beklenen[i];
            int satir = i + 1;
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { Background = System.Windows.Media.Brushes.Transparent };
            Grid.SetRow(zemin, satir);
            Grid.SetColumnSpan(zemin, 4);
            izgara.Children.Add(zemin);
            SonSatir(zemin, false);
            satirZemin.Add(zemin);

            Hucre(PkArayuz.Kalin(u.Raf.Length > 0 ? u.Raf : "—"), satir, 0);
            Hucre(PkArayuz.IkiSatir(u.Ad, u.Barkod + " · " + u.StokKodu), satir, 1);
            Hucre(PkArayuz.Kalin(u.Adet.ToString(Inv)), satir, 2, sag: true);
            var okunan = PkArayuz.Kalin("0 / " + u.Adet);
            okunanHucre.Add(okunan);
            Hucre(okunan, satir, 3, sag: true);
        }
        // An empty order gets a placeholder row. The parallel lists stay empty, matching a
        // zero-item beklenen.
        if (beklenen.Count == 0)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = UiBuilder.Yazi("Siparişte ürün yok.", true, 13, false, true);
            Grid.SetColumnSpan(bos, 4);
            Hucre(bos, 1, 0);
        }

        var kart = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        kart.Child = izgara;
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // The grid's corners are clipped to the card's 8-pixel radius.
        UiBuilder.KoseleriKirp(izgara, new CornerRadius(8));
        return kart;

        void Hucre(FrameworkElement e, int satir, int sutun, bool sag = false)
        {
            e.Margin = new Thickness(12, 7, 12, 7);
            e.VerticalAlignment = VerticalAlignment.Center;
            if (sag) e.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(e, satir);
            Grid.SetColumn(e, sutun);
            izgara.Children.Add(e);
        }
    }

    /// <summary>
    /// The row of the most recent scan gets a 2-pixel accent outline; all other rows revert to a
    /// single bottom separator line.
    /// </summary>
    private static void SonSatir(Border zemin, bool son)
    {
        zemin.BorderThickness = son ? new Thickness(2) : new Thickness(0, 0, 0, 1);
        zemin.SetResourceReference(Border.BorderBrushProperty, son ? "AccentBrush" : "LineBrush");
    }

    /// <summary>
    /// Shakes the element horizontally through offsets 0, -5, 5, -3, 0 over 250 ms, played twice.
    /// An existing TranslateTransform is reused; any other RenderTransform is replaced.
    /// </summary>
    private static void Titret(FrameworkElement e)
    {
        var cevir = e.RenderTransform as System.Windows.Media.TranslateTransform;
        if (cevir == null) { cevir = new System.Windows.Media.TranslateTransform(); e.RenderTransform = cevir; }
        var an = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(250),
            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(2),
        };
        foreach (var (cerceve, deger) in new[] { (0d, 0d), (0.25, -5d), (0.5, 5d), (0.75, -3d), (1d, 0d) })
            an.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(deger, System.Windows.Media.Animation.KeyTime.FromPercent(cerceve)));
        cevir.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, an);
    }

    /// <summary>
    /// Beeps on a worker thread, because Console.Beep blocks for its duration. A success beep is
    /// 880 Hz for 90 ms and an error beep is 220 Hz for 350 ms. The caught exceptions are
    /// discarded, so a machine without beep support still scans normally.
    /// </summary>
    private static void Ses(bool iyi) => Task.Run(() =>
    {
        try
        {
            if (iyi) System.Console.Beep(880, 90);
            else System.Console.Beep(220, 350);
        }
        catch (PlatformNotSupportedException) { }
        catch (InvalidOperationException) { }
        catch (ArgumentOutOfRangeException) { }
    });

    /// <summary>
    /// Warns when nothing is selected. Ids that no longer resolve to an order are dropped without
    /// notice, and the remaining orders are turned into labels and saved as a 10×10 or A4 PDF.
    /// </summary>
    public static void EtiketYazdir(Uygulama app, IReadOnlyCollection<long> ids, bool a4)
    {
        if (ids.Count == 0) { app.Bildir("uyari", "Önce listeden sipariş seçin."); return; }
        var siparisler = ids.Select(i => app.Bul("siparis", i)).Where(x => x != null).Select(x => x!).ToList();
        PkKargoEtiketi.KaydetVeAc(app, PkKargoEtiketi.Etiketler(app, siparisler), a4);
    }

    /// <summary>`etiket=10x10 | a4` parametresiyle açılan sayfa — birden çok `ids=` (ya da
    /// tek `id=`) olabiliyor.</summary>
    private static UIElement EtiketGorunumu(Uygulama app, SayfaBaglami b, string bicim, Action? listeyeDon)
    {
        var ids = Idler(b.Al("ids"));
        if (ids.Count == 0 && b.Id is { } tekId) ids.Add(tekId);
        var siparisler = ids.Select(i => app.Bul("siparis", i)).Where(x => x != null && x.Metin("durum") != "iptal").Select(x => x!).ToList();
        if (siparisler.Count == 0)
            return UiBuilder.Kart(UiBuilder.Bos("Etiket yazdırmak için en az bir sipariş seçin.", "etiket",
                UiBuilder.Buton("Hazırlanacak siparişler", simge: "liste", stil: "ikincil", tiklayinca: listeyeDon)));

        var etiketler = PkKargoEtiketi.Etiketler(app, siparisler);
        bool a4Varsayilan = bicim == "a4";
        var eylem = new WrapPanel();
        var dugmeler = new[]
        {
            UiBuilder.Buton("PDF — 10×10 termal", a4Varsayilan ? "ikincil" : "ana", "etiket", () => PkKargoEtiketi.KaydetVeAc(app, etiketler, false)),
            UiBuilder.Buton("PDF — A4 (4'lü)", a4Varsayilan ? "ana" : "ikincil", "yazdir", () => PkKargoEtiketi.KaydetVeAc(app, etiketler, true)),
            UiBuilder.Buton("Hazırlanacak siparişler", "hayalet", "liste", listeyeDon),
        };
        foreach (var d in dugmeler) { d.Margin = new Thickness(0, 0, 8, 0); eylem.Children.Add(d); }

        var ozet = new WrapPanel();
        // At most six labels are previewed; the notice mentions this when there are more.
        foreach (var e in etiketler.Take(6))
        {
            var oon = EtiketOnizleme(e);
            oon.Margin = new Thickness(0, 0, 16, 16);
            ozet.Children.Add(oon);
        }
        return UiBuilder.Dikey(16,
            UiBuilder.Uyari(etiketler.Count + " siparişin kargo etiketi hazır. PDF'i açıp termal yazıcıda \"gerçek boyut\" ile (10×10 cm) ya da A4 kâğıda yazdırın." +
                (etiketler.Count > 6 ? " Önizlemede ilk 6 etiket gösteriliyor." : string.Empty), "bilgi"),
            eylem, ozet);
    }

    /// <summary>
    /// Draws an on-screen mock of one label, black on white whatever the theme. From top to bottom:
    /// carrier with marketplace and date, barcode, recipient, a row of order, package and desi
    /// boxes, contents, and sender.
    /// </summary>
    private static Border EtiketOnizleme(PkKargoEtiketi.Etiket e)
    {
        var Black = System.Windows.Media.Brushes.Black;
        TextBlock Yazi(string metin, double boyut, bool kalin = false) => new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
            Foreground = Black, TextWrapping = TextWrapping.Wrap,
        };
        Border Cerceve(string baslik, UIElement icerik)
        {
            var ic = new StackPanel();
            ic.Children.Add(new TextBlock { Text = baslik, FontSize = 8.5, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.DimGray });
            ic.Children.Add(icerik);
            return new Border { BorderBrush = Black, BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 4), Margin = new Thickness(0, 0, 0, 5), Child = ic };
        }

        var etiket = new StackPanel();
        var ustSatir = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        ustSatir.ColumnDefinitions.Add(new ColumnDefinition());
        ustSatir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ustSatir.Children.Add(Yazi(e.Kargo, 13, kalin: true));
        var sagBilgi = Yazi(e.Pazaryeri + " · " + e.Tarih, 11);
        ((FrameworkElement)sagBilgi).VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(sagBilgi, 1);
        ustSatir.Children.Add(sagBilgi);
        etiket.Children.Add(new Border { BorderBrush = Black, BorderThickness = new Thickness(0, 0, 0, 2), Margin = new Thickness(0, 0, 0, 6), Child = ustSatir });

        var barkod = PkArayuz.Barkod(e.Kod, 64);
        barkod.Margin = new Thickness(0, 0, 0, 6);
        etiket.Children.Add(barkod);

        var alici = new StackPanel();
        alici.Children.Add(Yazi(e.Alici, 15, kalin: true));
        // The address line is skipped when empty, and the phone number is appended to the city
        // line only when present.
        if (e.Adres.Length > 0) alici.Children.Add(Yazi(e.Adres, 10.5));
        alici.Children.Add(Yazi(e.IlIlce + (e.Telefon.Length > 0 ? " · " + e.Telefon : string.Empty), 10.5, kalin: true));
        etiket.Children.Add(Cerceve("ALICI", alici));

        // The five columns put 5-pixel gutters between three boxes sized 1.3 : 1.3 : 0.7.
        var hucreler = new Grid();
        hucreler.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        hucreler.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        hucreler.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        hucreler.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        hucreler.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.7, GridUnitType.Star) });
        var kutuSiparis = Cerceve("SİPARİŞ NO", Yazi(e.SiparisNo, 11));
        var kutuPaket = Cerceve("PAKET NO", Yazi(e.PaketNo, 11));
        var kutuDesi = Cerceve("DESİ", Yazi(e.Desi, 11));
        Grid.SetColumn(kutuPaket, 2);
        Grid.SetColumn(kutuDesi, 4);
        hucreler.Children.Add(kutuSiparis); hucreler.Children.Add(kutuPaket); hucreler.Children.Add(kutuDesi);
        etiket.Children.Add(hucreler);

        etiket.Children.Add(Cerceve("İÇERİK", Yazi(e.Icerik, 10)));
        etiket.Children.Add(Cerceve("GÖNDERİCİ", Yazi(e.Gonderici, 10)));

        return new Border
        {
            Width = 380, Background = System.Windows.Media.Brushes.White,
            BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1),
            Padding = new Thickness(12), Child = etiket,
        };
    }

    private static TextBlock Mono(string metin)
    {
        var t = UiBuilder.Yazi(metin, muted: false, t: 12.5);
        t.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        return t;
    }

    /// <summary>
    /// Draws an empty square that the picker can tick by hand on a printed list.
    /// </summary>
    private static Border OnayKaresi()
    {
        var k = new Border
        {
            Width = 16, Height = 16, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        k.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        return k;
    }

    /// <summary>
    /// Produces the printable picking list with the same columns as the on-screen table. Shelf and
    /// quantity are wrapped in ** markers, low stock is written as text ending in "(yetersiz)"
    /// instead of a badge, and the list ends with signature fields for the picker and the checker.
    /// </summary>
    private static BelgeYazici ToplamaBelgesi(Uygulama app, List<Kayit> satirlar, string kapsam, long toplamAdet)
    {
        var belge = BelgeServisi.Yazici(app, "Toplama listesi", kapsam, null, Saat.Bugun);
        belge.Paragraf("Kapsam: **" + kapsam + "** · Toplam " + Formatting.SayiBicim(toplamAdet) + " ürün");
        if (satirlar.Count == 0) belge.Not("Toplanacak ürün yok.");
        else
        {
            BelgeServisi.TabloYaz(belge, new[] { "Raf", "Stok kodu", "Barkod", "Ürün", "Adet", "Sipariş", "Depoda", "✓" },
                satirlar.Select(r => (IReadOnlyList<string>)new[]
                {
                    "**" + (OrderHelpers.BosNull(r["raf"]) ?? "—") + "**",
                    r.Metin("stok_kodu"), r.Metin("barkod"), r.Metin("ad"),
                    "**" + Formatting.SayiBicim(r["adet"]) + "**", Formatting.SayiBicim(r["siparis"]),
                    r.Tam("fiziksel_stok") < r.Tam("adet") ? "Stok " + Formatting.SayiBicim(r["fiziksel_stok"]) + " (yetersiz)" : Formatting.SayiBicim(r["fiziksel_stok"]),
                    "□",
                }),
                new[] { 4, 5, 6 });
        }
        belge.Imzalar("Toplayan", "Kontrol eden");
        return belge;
    }
}
