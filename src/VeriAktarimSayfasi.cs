/*
 * Builds the data import page as a tab strip, showing only the tabs the current user has
 * permission for. Ciz resolves the active tab and store from the page context parameters and
 * builds that tab's content. Every tab gets a navigation callback that rewrites those parameters
 * and refreshes the page, so a finished import redraws from fresh data. The file-based tabs share
 * Yukleme, which checks a tab-specific precondition, reads the chosen file into a header row and
 * data rows, and passes them to the tab's import action. That action posts notices, announces the
 * changed record kinds through KayitIslemleri.Duyur and navigates. The stock/price tab produces a
 * downloadable list and the KVKK tab masks stored buyer data instead of reading a file.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

/// <summary>Veri içe aktarma — sipariş raporu, ekstre, toplu maliyet, stok sayımı ve toplu stok/fiyat (dışa aktarma) listeleri.</summary>
public static class VeriAktarimSayfasi
{
    /// <summary>
    /// Store ids and day counts are formatted with the invariant culture, so the digits written
    /// into parameters and text do not depend on the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Tab key and caption pairs in display order. Every key must also exist in the permission
    /// dictionary in Ciz, because the filter there indexes it directly and a missing key would
    /// throw KeyNotFoundException.
    /// </summary>
    private static readonly (string k, string b)[] Basliklar =
    {
        ("siparis", "Sipariş raporu"), ("ekstre", "Cari ekstre (hakediş)"), ("maliyet", "Toplu maliyet"),
        ("sayim", "Stok sayımı"), ("disa", "Stok / fiyat şablonu"), ("kvkk", "KVKK")
    };

    /// <summary>
    /// Open-file filter with two entries: spreadsheet and text formats (the pattern also accepts
    /// .xlsm and .tsv), then any file.
    /// </summary>
    private const string DosyaSuzgeci =
        "Excel ya da CSV dosyası (*.xlsx;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt;*.tsv|Tüm dosyalar (*.*)|*.*";

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The stock/price template needs only read permission on products, while every import
        // needs write permission on its target. The KVKK tab is limited to administrators.
        var izinler = new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            ["siparis"] = app.Kimlik.Izin("siparis", "yaz"),
            ["ekstre"] = app.Kimlik.Izin("hakedis", "yaz"),
            ["maliyet"] = app.Kimlik.Izin("urun", "yaz"),
            ["sayim"] = app.Kimlik.Izin("stok_hareket", "yaz"),
            ["disa"] = app.Kimlik.Izin("urun", "oku"),
            ["kvkk"] = app.Kimlik.Yonetici
        };
        // Filtering keeps the order of Basliklar, so the first permitted tab is also the fallback
        // below.
        var gorunenler = Basliklar.Where(x => izinler[x.k]).ToList();
        // With no permitted tab, an empty-state card is returned instead of a tab strip.
        if (gorunenler.Count == 0)
        {
            return UiBuilder.Kart(UiBuilder.Bos("Bu ekranda yetkili olduğunuz bir aktarım yok.", "kilit"));
        }
        // A missing, unknown or unpermitted tab key falls back to the first visible tab. For
        // example, a user without order write rights who opens the page with sekme=siparis lands
        // on the first tab they may see.
        var sekme = b.Al("sekme") ?? string.Empty;
        if (gorunenler.All(x => x.k != sekme))
        {
            sekme = gorunenler[0].k;
        }

        // A non-numeric or absent store parameter becomes 0, which the tabs treat as no store
        // selected.
        var magaza = b.Al("magaza")?.SayisalMi() == true ? b.Al("magaza")!.Tam() : 0;
        // Git clears every parameter before setting the tab, so a store is carried over only when
        // m is positive. It then calls Yenile to redraw the page.
        void Git(string s, long m = 0) { b.Parametreler.Clear(); b.Parametreler["sekme"] = s; if (m > 0) { b.Parametreler["magaza"] = m.ToString(Inv); } b.Yenile(); }
        var secenekler = PkArayuz.MagazaSecenekleri(app);
        // The sekme value is always one of the visible keys at this point, so the default arm is
        // reached only for "kvkk".
        var icerik = sekme switch
        {
            "siparis" => SiparisSekmesi(app, b, magaza, secenekler, Git),
            "ekstre" => EkstreSekmesi(app, magaza, secenekler, Git),
            "maliyet" => MaliyetSekmesi(app, Git),
            "sayim" => SayimSekmesi(app, Git),
            "disa" => DisaSekmesi(app, magaza, secenekler, Git),
            _ => KvkkSekmesi(app, Git)
        };

        // The note about the missing marketplace API connection is appended under every tab.
        var dikey = UiBuilder.Dikey(16,
            icerik,
            PkArayuz.Aciklama("Pazaryeri API bağlantısı (Trendyol Satıcı API'si ile otomatik sipariş çekme, stok ve fiyat gönderme) bu sürümde yoktur; yol haritasındadır. Bu sürümde veriler satıcı panelinden indirilen raporlarla aktarılır."));
        // The tab strip calls Git with the key alone, so switching tabs drops the current store
        // selection.
        return new SayfaIcerigi(PkArayuz.Sekmeler(gorunenler, sekme, dikey, k => Git(k)));
    }

    /// <summary>
    /// The shared upload form. onKosul runs before any file dialog, so a failing check (such as a
    /// missing store) stops the import without asking for a file. aktar receives the header row and
    /// the data rows from the file.
    /// </summary>
    private static UIElement Yukleme(Uygulama app, string sekme, string aciklama,
        IEnumerable<(UIElement alan, AlanGenisligi g)> ekAlanlar, Func<bool> onKosul, Action<string[], List<string[]>> aktar)
    {
        var yol = UiBuilder.Metin("Dosya (.xlsx ya da .csv)", null, "Dosya seçilmedi");
        // The path box stays editable, so a path can be typed or pasted as well as browsed.
        yol.IsEnabled = true;
        var gozat = UiBuilder.Buton("Gözat…", "ikincil", "klasor", () =>
        {
            var dosya = Ileti.DosyaSec(DosyaSuzgeci);
            if (dosya != null)
            {
                yol.Deger = dosya;
            }
        });
        gozat.VerticalAlignment = VerticalAlignment.Bottom;
        // A two-column row: the path box stretches and the browse button takes its natural width,
        // aligned to the bottom of the box.
        var satir = new Grid();
        satir.ColumnDefinitions.Add(new ColumnDefinition());
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        satir.Children.Add(yol);
        gozat.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(gozat, 1);
        satir.Children.Add(gozat);
        var alanlar = ekAlanlar.ToList();
        // The file row is added after the tab's own fields, so it is always the last field in the
        // form.
        alanlar.Add((satir, AlanGenisligi.Yarim));

        var yukle = UiBuilder.Buton("İçe aktar", "ana", "yukle", () =>
        {
            if (!onKosul())
            {
                return;
            }
            // An empty path opens the file dialog once more instead of failing at once. Cancelling
            // that dialog shows a warning and aborts.
            var dosya = yol.Deger.Trim();
            if (dosya.Length == 0)
            {
                dosya = Ileti.DosyaSec(DosyaSuzgeci) ?? string.Empty;
                if (dosya.Length == 0)
                {
                    app.Bildir("uyari", "Lütfen bir .xlsx ya da .csv dosyası seçin.");
                    return;
                }
                yol.Deger = dosya;
            }
            // Reading the file and running the import are both wrapped in PkArayuz.Dene, the same
            // wrapper this page uses for its other fallible actions.
            PkArayuz.Dene(app, () =>
            {
                var (baslik, satirlar) = PkAktarim.DosyaTablosu(dosya);
                aktar(baslik, satirlar);
            });
        });
        // The template download is named after the tab key, for example "siparis-sablon", and its
        // content comes from PkAktarim.OrnekSablon for that key.
        var sablon = PkRapor.IndirDugmesi(app, sekme + "-sablon",
            () => PkAktarim.OrnekSablon(sekme), "Örnek şablon");

        return UiBuilder.Dikey(14,
            PkArayuz.ZenginMetin(aciklama, boyut: 13),
            UiBuilder.Form(alanlar.ToArray()),
            UiBuilder.Yatay(8, yukle, sablon));
    }

    /// <summary>
    /// A positive store id preselects that option; 0 leaves the placeholder showing.
    /// </summary>
    private static SecimAlani MagazaSecimi(List<SecimOgesi> secenekler, long magaza) =>
        UiBuilder.Secim("Mağaza", secenekler, magaza > 0 ? magaza.ToString(Inv) : null, "Mağaza seçin…");

    /// <summary>
    /// An empty or non-numeric selection yields 0, which MagazaVar rejects.
    /// </summary>
    private static long SeciliMagaza(SecimAlani s) => s.SeciliDeger?.SayisalMi() == true ? s.SeciliDeger.Tam() : 0;

    // ---------------------------------------------------------------- sipariş raporu
    private static UIElement SiparisSekmesi(Uygulama app, SayfaBaglami b, long magaza,
        List<SecimOgesi> secenekler, Action<string, long> git)
    {
        var magazaSec = MagazaSecimi(secenekler, magaza);
        var icerik = Yukleme(app, "siparis",
            "Pazaryeri satıcı panelinden indirdiğiniz **sipariş raporunu** yükleyin. Her satır bir ürün kalemidir; sipariş ve paket numarası aynı satırlar tek sipariş olur. Daha önce aktarılmış siparişin yalnızca **durumu, kargo ve teslim bilgisi** güncellenir (yinelenen kayıt açılmaz) — böylece raporu her gün yükleyerek durumları eşitleyebilirsiniz. Ürünler barkod (ürün ya da ilan barkodu) veya stok koduyla eşleşir; eşleşmeyen barkodlu sipariş atlanır ve listelenir.",
            new (UIElement, AlanGenisligi)[] { (magazaSec, AlanGenisligi.Yarim) },
            () => MagazaVar(app, magazaSec),
            (baslik, satirlar) =>
            {
                // The store is read again from the control at import time, because the user may
                // have changed it after the page was drawn.
                var m = SeciliMagaza(magazaSec);
                var sonuc = PkAktarim.SiparisIceAktar(app, m, baslik, satirlar);
                // The summary is a warning when any row was skipped or any error was reported, and
                // a success notice otherwise.
                app.Bildir(sonuc.Atlanan > 0 || sonuc.Hatalar.Count > 0 ? "uyari" : "basari",
                    $"{sonuc.Yeni} yeni sipariş, {sonuc.Guncel} güncellenen, {sonuc.Ayni} değişmeyen, {sonuc.Atlanan} atlanan.");
                if (sonuc.Eslesmeyen.Count > 0)
                {
                    // At most 15 unmatched barcodes are listed. Each one is followed by its paired
                    // value, shortened to 30 characters and put in parentheses, when that value is
                    // non-empty.
                    app.Bildir("uyari", "Eşleşmeyen barkodlar (önce ürün kartı ya da ilan barkodu ekleyin): " +
                        string.Join(", ", sonuc.Eslesmeyen.Take(15).Select(kv => kv.Key + (kv.Value.Length > 0 ? " (" + Formatting.Kisalt(kv.Value, 30) + ")" : string.Empty))));
                }
                if (sonuc.Hatalar.Count > 0)
                {
                    // Only the first six error messages are shown, joined into a single notice.
                    app.Bildir("hata", string.Join(" · ", sonuc.Hatalar.Take(6)));
                }
                // Both order and product record kinds are announced, then the tab reloads with the
                // chosen store kept.
                KayitIslemleri.Duyur("siparis", 0);
                KayitIslemleri.Duyur("urun", 0);
                git("siparis", m);
            });
        return UiBuilder.Dikey(16,
            UiBuilder.Kart(icerik, "Sipariş raporu içe aktar"),
            UiBuilder.Kart(PkArayuz.Aciklama("Tanınan başlıklar: Sipariş Numarası, Paket No, Sipariş Tarihi, Sipariş Statüsü, Barkod, Stok Kodu, Ürün Adı, Adet, Birim Fiyatı (ya da Satış Tutarı), İndirim Tutarı, Komisyon Oranı, Alıcı, Telefon, İl, İlçe, Teslimat Adresi, Kargo Firması, Kargo Kodu, Kargo Takip Numarası, Kargo Desi, Vergi Kimlik Numarası, Vergi Dairesi, Şirket İsmi, Kargoya Teslim Tarihi, Teslim Tarihi. Statüler (Oluşturuldu, Hazırlanıyor, Kargoya Verildi, Teslim Edildi, İptal, İade) otomatik eşlenir."), "Dosya biçimi"));
    }

    // ---------------------------------------------------------------- ekstre
    private static UIElement EkstreSekmesi(Uygulama app, long magaza,
        List<SecimOgesi> secenekler, Action<string, long> git)
    {
        var magazaSec = MagazaSecimi(secenekler, magaza);
        var odemeTarihi = UiBuilder.Tarih("Ödeme tarihi (isteğe bağlı)");
        // Both extra fields are optional. The amount is parsed with Formatting.SayiCoz, and its
        // placeholder shows the dot-thousands, comma-decimal form.
        var odenen = UiBuilder.Metin("Hesaba yatan tutar (isteğe bağlı)", null, "Örn. 12.450,75");
        return UiBuilder.Kart(Yukleme(app, "ekstre",
            "Pazaryerinin **cari hesap ekstresini** (hakediş / ödeme detayı) yükleyin. Satırlar bir hakediş kaydına aktarılır, sipariş numarasıyla siparişlere eşleşir ve beklenen hakedişle karşılaştırılır. İşlem tipi (satış, komisyon, kargo, hizmet bedeli, stopaj, iade, ceza, reklam) metinden tanınır; tek \"Tutar\" sütununda kesintiler eksiye çevrilir, \"Alacak / Borç\" sütunları da desteklenir.",
            new (UIElement, AlanGenisligi)[] { (magazaSec, AlanGenisligi.Yarim), (odemeTarihi, AlanGenisligi.Ceyrek), (odenen, AlanGenisligi.Ceyrek) },
            () => MagazaVar(app, magazaSec),
            (baslik, satirlar) =>
            {
                var odenenTutar = Formatting.SayiCoz(odenen.Deger);
                // The payment date is passed as a yyyy-MM-dd string, or as null when no date is
                // picked.
                var sonuc = PkAktarim.EkstreIceAktar(app, SeciliMagaza(magazaSec), baslik, satirlar,
                    odemeTarihi.Deger?.ToString("yyyy-MM-dd", Inv), odenenTutar);
                app.Bildir("basari", $"Ekstreden {sonuc.Satir} satır aktarıldı; {sonuc.Eslesen} sipariş eşleşti.");
                KayitIslemleri.Duyur("hakedis", sonuc.Id);
                KayitIslemleri.Duyur("siparis", 0);
                // Unlike the other tabs, this action does not call git. It opens the
                // reconciliation page for the record id returned by the import.
                Gezgin.Sayfa("hakedis-mutabakat", new ScenarioIdArgs<long>(sonuc.Id));
            }), "Cari hesap ekstresi içe aktar");
    }

    // ---------------------------------------------------------------- toplu maliyet
    private static UIElement MaliyetSekmesi(Uygulama app, Action<string, long> git)
    {
        var icerik = Yukleme(app, "maliyet",
            "Barkod ya da stok koduna göre **alış maliyeti, paketleme maliyeti ve hedef marj** güncellenir; ilanların başabaş ve hedef fiyatları hemen yeniden hesaplanır. İlk kurulumda maliyetleri bu yolla toplu girin — maliyeti olmayan üründe kâr hesaplanamaz.",
            Array.Empty<(UIElement, AlanGenisligi)>(),
            () => true,
            (baslik, satirlar) =>
            {
                // False selects the cost mode of MaliyetIceAktar; the stock count tab calls the
                // same method with true.
                var sonuc = PkAktarim.MaliyetIceAktar(app, baslik, satirlar, false);
                MaliyetSonucu(app, sonuc, false);
                KayitIslemleri.Duyur("urun", 0);
                KayitIslemleri.Duyur("ilan", 0);
                git("maliyet", 0);
            });
        // Lists at most 100 active products, sorted by name, whose purchase cost is null or zero.
        // The raw SQL fragment is added alongside the equality condition.
        var kosul = new Kosul();
        kosul.Add("aktif", 1);
        kosul.Add("(`alis_maliyeti` IS NULL OR `alis_maliyeti` = 0)");
        var eksik = app.Listele("urun", kosul, "ad ASC", 100);
        var tablo = UiBuilder.Tablo(new[] { new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Stok kodu", false, "Auto"), new TabloSutunu("Barkod", false, "Auto") },
            eksik.Select(u => (IEnumerable<object>)new object[] { u.Metin("ad"), u.Metin("stok_kodu"), u.Metin("barkod") }).ToList(),
            siraSec: i =>
            {
                // Clicking a row opens the product editor, and the tab reloads only when Duzenle
                // returns true.
                if (Gezgin.Duzenle("urun", eksik[i].Id))
                {
                    git("maliyet", 0);
                }
            }, bos: "Maliyeti eksik aktif ürün yok.");
        // The count in the card title is the number of rows fetched, so it never exceeds 100.
        return UiBuilder.Dikey(16,
            UiBuilder.Kart(icerik, "Toplu maliyet güncelle"),
            UiBuilder.Kart(tablo, "Maliyeti girilmemiş ürünler (" + eksik.Count + ")", null, eksik.Count > 0 ? "Satıra tıklayınca ürün kartı düzenlemeye açılır." : null));
    }

    // ---------------------------------------------------------------- stok sayımı
    private static UIElement SayimSekmesi(Uygulama app, Action<string, long> git)
    {
        var icerik = Yukleme(app, "sayim",
            "Sayım listesini (Barkod / Stok Kodu ve **Sayılan** sütunlarıyla) yükleyin. Sayılan ile sistemdeki fiziksel stok arasındaki fark \"Sayım farkı\" stok hareketi olarak işlenir. Tek ürün için Stok hareketleri › Elle stok hareketi de kullanılabilir.",
            Array.Empty<(UIElement, AlanGenisligi)>(),
            () => true,
            (baslik, satirlar) =>
            {
                // The same importer runs in count mode. MaliyetSonucu then reports the total
                // difference instead of the updated costs.
                var sonuc = PkAktarim.MaliyetIceAktar(app, baslik, satirlar, true);
                MaliyetSonucu(app, sonuc, true);
                KayitIslemleri.Duyur("stok_hareket", 0);
                KayitIslemleri.Duyur("urun", 0);
                git("sayim", 0);
            });
        // The downloaded list is built by SayimListesi.
        var listeIndir = PkRapor.IndirDugmesi(app, "sayim-listesi",
            () => SayimListesi(app), "Sayım listesi indir (raf sırasıyla)");
        return UiBuilder.Dikey(16,
            UiBuilder.Kart(icerik, "Stok sayımı içe aktar"),
            UiBuilder.Kart(UiBuilder.Dikey(10,
                PkArayuz.Aciklama("Aktif ürünlerin raf sırasıyla sistem stoğu; \"Sayılan\" sütunu boştur. Sayımdan sonra doldurup yukarıdan yükleyin."),
                UiBuilder.Yatay(8, listeIndir)),
                "Sayım listesi"));
    }

    // ---------------------------------------------------------------- toplu stok/fiyat (dışa aktarma)
    private static UIElement DisaSekmesi(Uygulama app, long magaza,
        List<SecimOgesi> secenekler, Action<string, long> git)
    {
        // Here the placeholder reads "Tüm mağazalar", so a selection of 0 means all stores rather
        // than a missing choice.
        var magazaSec = PkArayuz.Secim(secenekler, magaza > 0 ? magaza.ToString(Inv) : null, "Tüm mağazalar", 260);
        // A store change reloads the tab only when it differs from the rendered store, which
        // rebuilds the preview below for the new selection.
        magazaSec.Degisti += (_, _) =>
        {
            var m = SeciliMagaza(magazaSec);
            if (m != magaza)
            {
                git("disa", m);
            }
        };
        // The download uses the current selection rather than the page parameter. The file is
        // named "stok-fiyat-" plus the store's short name, or "tum" when no store is chosen.
        var indir = UiBuilder.Buton("Şablonu indir", "ana", "indir", () =>
        {
            var m = SeciliMagaza(magazaSec);
            PkArayuz.Dene(app, () =>
                PkRapor.Indir(app, "stok-fiyat-" + (m > 0 ? Formatting.KisaAdYap(app.GorunumAdi("magaza", m), "-") : "tum"),
                    PkAktarim.StokFiyatSatirlari(app, m > 0 ? m : null), "Stok ve fiyat"));
        });
        // The first row of the list is the header, and the remaining rows are data.
        var onizleme = PkAktarim.StokFiyatSatirlari(app, magaza > 0 ? magaza : null);
        var basliklar = onizleme.Count > 0 ? onizleme[0] : Array.Empty<string>();
        // At most 15 data rows are previewed. With 40 data rows (Count 41), the hint says 15 are
        // shown out of 40 in the file; with 10 data rows it simply says "10 satır."
        var gosterilen = onizleme.Skip(1).Take(15).ToList();
        // Columns from index 5 onward get the true flag, columns 0 and 4 get a 1.4* width, and all
        // other columns size automatically.
        var tablo = UiBuilder.Tablo(basliklar.Select((x, i) => new TabloSutunu(x, i >= 5, i is 0 or 4 ? "1.4*" : "Auto")).ToList(),
            gosterilen.Select(r => (IEnumerable<object>)r.Cast<object>().ToArray()).ToList(), bos: "Aktif ilan yok.");
        return UiBuilder.Kart(UiBuilder.Dikey(14,
            PkArayuz.ZenginMetin("Aktif ilanlar için **satış fiyatı ve gönderilecek stok** (kullanılabilir stok − güvenlik stoğu) listesi. Pazaryerinin toplu stok / fiyat güncelleme ekranına yükleyerek stokları elle girmeden eşitleyin; böylece fazla satış ve sipariş iptali önlenir.", boyut: 13),
            UiBuilder.Yatay(10, magazaSec, indir),
            PkArayuz.YatayKaydir(tablo, 900),
            UiBuilder.Ipucu(onizleme.Count - 1 > gosterilen.Count
                ? "Önizlemede ilk " + gosterilen.Count + " satır gösteriliyor; dosyada " + (onizleme.Count - 1) + " satır var."
                : (onizleme.Count - 1) + " satır.")),
            "Stok / fiyat şablonu");
    }

    // ---------------------------------------------------------------- KVKK
    private static UIElement KvkkSekmesi(Uygulama app, Action<string, long> git)
    {
        // The retention period in days, with 730 as the default.
        var gun = app.SektorAyarTam("kvkk_gun", 730);
        // With false, KvkkMaskele is used only to count pending orders; the button below calls it
        // with true to perform the masking.
        var bekleyen = OrderHelpers.KvkkMaskele(app, false);
        var icerik = new List<UIElement>
        {
            KvkkAciklamasi(gun),
            PkArayuz.ZenginMetin("Maskelenmeyi bekleyen sipariş: **" + Formatting.SayiBicim(bekleyen, 0) + "**", boyut: 13)
        };
        // The masking button is shown only while at least one order is pending.
        if (bekleyen > 0)
        {
            icerik.Add(UiBuilder.Yatay(8,
                UiBuilder.Buton("Şimdi maskele", "tehlike", "kilit", () =>
                {
                    // The administrator check is repeated inside the handler, not only at tab
                    // visibility.
                    if (!app.Kimlik.Yonetici)
                    {
                        return;
                    }
                    if (!Ileti.TehlikeliOnay(bekleyen + " siparişte alıcı bilgileri kalıcı olarak maskelenecek. Devam edilsin mi?", "KVKK maskeleme", "Maskele"))
                    {
                        return;
                    }
                    var adet = 0;
                    // Masking runs inside app.Db.Islem. The notice and the reload happen only when
                    // Dene reports success, and adet then holds the masked count.
                    if (PkArayuz.Dene(app, () => adet = app.Db.Islem(() => OrderHelpers.KvkkMaskele(app, true))))
                    {
                        app.Bildir("basari", adet + " siparişte alıcı adı, telefon, e-posta ve adres maskelendi.");
                        KayitIslemleri.Duyur("siparis", 0);
                        git("kvkk", 0);
                    }
                })));
        }
        var iznekurali = UiBuilder.Dikey(6,
            UiBuilder.Yazi("• Muhasebe rolü alıcı adı, telefon ve adresi göremez; yalnızca fatura bilgilerini görür.", t: 13, sec: true),
            UiBuilder.Yazi("• Maliyet ve kâr alanları yalnızca yönetici ve muhasebe rollerine gösterilir.", t: 13, sec: true),
            UiBuilder.Yazi("• Tüm ekleme, değişiklik ve silmeler işlem kaydına yazılır (Yönetim › İşlem Geçmişi).", t: 13, sec: true));

        return UiBuilder.Dikey(16,
            UiBuilder.Kart(UiBuilder.Dikey(12, icerik.ToArray()), "KVKK — alıcı verilerinin maskelenmesi"),
            UiBuilder.Kart(iznekurali, "Erişim kuralları"));
    }

    /// <summary>
    /// Builds the retention text with the day count in semibold. The foreground is set as a
    /// resource reference to "TextBrush", so it follows later theme changes.
    /// </summary>
    private static TextBlock KvkkAciklamasi(long gun)
    {
        var metin = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19 };
        metin.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        metin.Inlines.Add(new Run("6698 sayılı KVKK gereği kapanmış (teslim edilmiş, iade ya da iptal) siparişlerde alıcı adı, telefonu, e-postası ve adresi "));
        metin.Inlines.Add(new Run(gun.ToString(Inv) + " gün") { FontWeight = FontWeights.SemiBold });
        metin.Inlines.Add(new Run(" sonra maskelenir (ör. \"Ay*** Yı***\"). Fatura kayıtları yasal saklama süresi boyunca korunur. Süre Ayarlar › Program ayarları bölümünden değiştirilebilir. Maskeleme geri alınamaz ve işlem kaydına yazılır."));
        return metin;
    }

    // ---------------------------------------------------------------- yardımcılar
    private static bool MagazaVar(Uygulama app, SecimAlani s)
    {
        if (SeciliMagaza(s) > 0)
        {
            return true;
        }
        app.Bildir("uyari", "Önce mağazayı seçin.");
        return false;
    }

    /// <summary>
    /// Reports a count import by its total difference and a cost import by updated products,
    /// listing at most 20 unmatched codes and six errors.
    /// </summary>
    private static void MaliyetSonucu(Uygulama app, PkAktarim.MaliyetAktarimSonucu sonuc, bool sayim)
    {
        app.Bildir("basari", sayim
            ? sonuc.Guncel + " ürün sayıldı; toplam " + sonuc.Fark + " adet fark stok hareketi olarak işlendi."
            : sonuc.Guncel + " ürünün maliyeti güncellendi; ilan başabaş fiyatları yeniden hesaplandı.");
        if (sonuc.Bulunamayan.Count > 0)
        {
            app.Bildir("uyari", "Bulunamayan barkod / stok kodu: " + string.Join(", ", sonuc.Bulunamayan.Take(20)));
        }
        if (sonuc.Hatalar.Count > 0)
        {
            app.Bildir("hata", string.Join(" · ", sonuc.Hatalar.Take(6)));
        }
    }

    /// <summary>Sayım listesi — aktif ürünlerin raf sırasıyla sistem stoğu (Sayılan sütunu boş).</summary>
    public static List<string[]> SayimListesi(Uygulama app)
    {
        // The header row; each product row ends with an empty "Sayılan" cell to be filled in by
        // hand.
        var satirlar = new List<string[]> { new[] { "Raf", "Barkod", "Stok Kodu", "Ürün", "Sistem stoğu", "Sayılan" } };
        // Takes up to 5000 active products, ordered by shelf and then by name, each with its
        // current physical stock.
        foreach (var u in app.Listele("urun", new Kosul { ["aktif"] = 1 }, "raf ASC, ad ASC", 5000))
        {
            satirlar.Add(new[] { u.Metin("raf"), u.Metin("barkod"), u.Metin("stok_kodu"), u.Metin("ad"), u.Tam("fiziksel_stok").ToString(Inv), string.Empty });
        }
        return satirlar;
    }
}
