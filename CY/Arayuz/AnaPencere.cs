using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The main window: a menu built from the definition and one view at a time (the dashboard, a
/// list, a page or report, the settings, the activity log). Record windows open over it.
/// </summary>
public sealed class AnaPencere : Window
{
    internal Uygulama App { get; }

    /// <summary>Closed by "Oturumu kapat": the start shows the sign-in of the same company again.</summary>
    internal bool OturumKapandi { get; private set; }

    readonly Border govde = new();
    readonly Yigin bildirimler = new(8);
    // Bumped on every navigation, so a redraw queued for a view that was left is dropped.
    int surum;
    Action? ciz;
    Func<string, bool> ilgili = _ => false;
    // Deferred and merged: one save announces several entities in a row.
    readonly Action yenile;
    ScrollViewer? kaydirici;

    public AnaPencere(Uygulama app)
    {
        App = app;
        yenile = Ertele(Dispatcher, DispatcherPriority.Background, () => ciz?.Invoke());
        // Never larger than the work area, so the title bar and the close button stay on a 1366×768 screen.
        Width = Math.Min(1360, SystemParameters.WorkArea.Width);
        Height = Math.Min(860, SystemParameters.WorkArea.Height);
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BaslikYaz();

        var menu = MenuKur();
        DockPanel.SetDock(menu, Dock.Top);
        bildirimler.HorizontalAlignment = HorizontalAlignment.Right;
        bildirimler.VerticalAlignment = VerticalAlignment.Bottom;
        bildirimler.Margin = new Thickness(20);
        bildirimler.MaxWidth = 440;
        var kok = new Grid { Children = { new DockPanel { Children = { menu, govde } }, bildirimler } };
        kok.SetResourceReference(Panel.BackgroundProperty, "BackgroundBrush");
        Content = kok;

        Gezgin.Pencere = this;
        app.Bildirildi += Bildirim;
        KayitIslemleri.Degisti += Degisti;
        Closed += (_, _) =>
        {
            app.Bildirildi -= Bildirim;
            KayitIslemleri.Degisti -= Degisti;
            if (Gezgin.Pencere == this) Gezgin.Pencere = null;
        };
        PanoAc();
    }

    void BaslikYaz() => Title = $"{App.Sektor.Marka.Ad} · {App.Ayar("firma_adi") ?? ""} · {App.Kimlik.AdSoyad}";

    #region | Menu
    Menu MenuKur()
    {
        var menu = new Menu { Padding = new Thickness(14, 4, 14, 4), FontSize = 13.5, BorderThickness = new Thickness(0, 0, 0, 1) };
        menu.SetResourceReference(BackgroundProperty, "CardBrush");
        menu.SetResourceReference(BorderBrushProperty, "LineBrush");
        var gruplar = new Dictionary<string, MenuItem>();

        static MenuItem Oge(string baslik, string? ikon, Action ac)
        {
            var m = new MenuItem { Header = baslik, Padding = new Thickness(10, 6, 10, 6), Icon = ikon is null ? null : Tema.Simge(ikon) };
            m.Click += (_, _) => ac();
            return m;
        }
        void Ekle(string grup, string baslik, string? ikon, Action ac)
        {
            if (!gruplar.TryGetValue(grup, out var g))
                menu.Items.Add(gruplar[grup] = g = new MenuItem { Header = grup, Padding = new Thickness(10, 6, 10, 6) });
            g.Items.Add(Oge(baslik, ikon, ac));
        }

        menu.Items.Add(Oge("Pano", null, PanoAc));
        foreach (var v in App.Tanim.Varliklar.Values)
            if (v.Menu is { } grup && App.Kimlik.Izin(v.Ad, "oku")) Ekle(grup, v.Baslik, null, () => ListeAc(v.Ad, []));
        foreach (var s in App.Tanim.Sayfalar.Where(App.Kimlik.Izin)) Ekle(s.Menu ?? "Araçlar", s.Baslik, null, () => SayfaAc(s.Anahtar, null, false));
        foreach (var r in App.Tanim.Raporlar.Where(App.Kimlik.Izin)) Ekle(r.Menu ?? "Raporlar", r.Baslik, null, () => SayfaAc(r.Anahtar, null, true));
        // Settings, the log and the users are the company's, so only its administrator changes and reads them.
        if (App.Kimlik.Yonetici)
        {
            Ekle("Ayarlar", "Program ayarları", "katman", AyarlarAc);
            Ekle("Yönetim", "İşlem Geçmişi", "saat", GecmisAc);
            Ekle("Yönetim", "Kullanıcılar", null, KullanicilarAc);
        }
        menu.Items.Add(Oge("Oturumu kapat", null, OturumuKapat));
        return menu;
    }
    #endregion

    #region | Views
    /// <summary>Switches to a view: ciz draws it (again on a change of an entity ilgili accepts).</summary>
    void Git(Action yeniCiz, Func<string, bool> yeniIlgili)
    {
        surum++;
        kaydirici = null;
        // The record cards stay on top of their owner, so they give way to the view asked for.
        foreach (var w in OwnedWindows.OfType<KayitPenceresi>().ToList()) w.Close();
        ciz = yeniCiz;
        ilgili = yeniIlgili;
        yeniCiz();
        Activate();
    }

    /// <summary>Puts a view in the window: the title, the buttons on the right, the body under them.</summary>
    void Goster(string baslik, string? altBaslik, UIElement icerik, IEnumerable<UIElement>? aksiyonlar, bool kaydir = true)
    {
        var dugmeler = UiBuilder.Yatay(8, aksiyonlar?.ToArray() ?? []);
        dugmeler.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(dugmeler, Dock.Right);
        var ust = new DockPanel { Margin = new Thickness(28, 20, 28, 14) };
        ust.Children.Add(dugmeler);
        ust.Children.Add(UiBuilder.Dikey(2, UiBuilder.Baslik(baslik, 1), altBaslik is null ? null : UiBuilder.Yazi(altBaslik, true, 13, false, true)));
        DockPanel.SetDock(ust, Dock.Top);

        // A redraw of the same view keeps its scroll position.
        UIElement alt = kaydir ? kaydirici = UiBuilder.Kaydirici(icerik, new Thickness(28, 0, 28, 28), kaydirici)
            : new Border { Padding = new Thickness(28, 0, 28, 20), Child = icerik };
        govde.Child = new DockPanel { Children = { ust, alt } };
    }

    /// <summary>Draws through f; a failure shows as an alert in its place rather than closing the view.</summary>
    internal static object? Dene(Func<object?> f)
    {
        try { return f(); }
        catch (Exception e) { return UiBuilder.Uyari(e is Hata ? e.Message : $"Bu bölüm çizilemedi: {e.Message}", "hata"); }
    }

    /// <summary>Runs ciz once on the dispatcher for any number of calls made before it runs.</summary>
    internal static Action Ertele(Dispatcher d, DispatcherPriority oncelik, Action ciz)
    {
        var bekliyor = false;
        return () =>
        {
            if (bekliyor) return;
            bekliyor = true;
            d.BeginInvoke(oncelik, new Action(() =>
            {
                bekliyor = false;
                ciz();
            }));
        };
    }

    internal void PanoAc() => Git(() =>
    {
        // Each block on a card, as the record window does with its panel: the blocks draw no surface of their own.
        var bloklar = App.Davranis.PanoBloklari.OrderBy(b => b.Key).Select(b => Dene(() => b.Value(App))).OfType<UIElement>()
            .Select(e => (UIElement)UiBuilder.Kart(e)).ToArray();
        Goster("Pano", App.Ayar("firma_adi"),
            bloklar.Length > 0 ? UiBuilder.Dikey(16, bloklar) : UiBuilder.Bos("Panoda gösterilecek bir şey yok.", "grafik"), null);
    }, _ => true);

    internal void ListeAc(string varlik, IReadOnlyList<KeyValuePair<string, string>> filtre)
    {
        var v = App.Varlik(varlik);
        if (!App.Kimlik.Izin(varlik, "oku"))
        {
            App.Bildir("uyari", $"{v.Baslik} listesini görme yetkiniz yok.");
            return;
        }
        ListeGorunumu? liste = null;
        Git(() =>
        {
            if (liste is not null)
            {
                liste.Yenile();
                return;
            }
            liste = new ListeGorunumu(App, v, filtre);
            Goster(v.Baslik, null, liste, liste.Aksiyonlar, false);
        }, d => d == varlik || d == v.Kalem || v.Alanlar.Values.Any(a => a.Iliski == d));
    }

    /// <summary>A registered page or report; varlik/id when it is opened on a record.</summary>
    internal void SayfaAc(string ad, object? parametreler, bool rapor, string? varlik = null, long? id = null)
    {
        var cizici = rapor ? App.Davranis.RaporBul(ad) : App.Davranis.SayfaBul(ad);
        if (cizici is null)
        {
            App.Bildir("hata", $"\"{ad}\" {(rapor ? "raporu" : "sayfası")} tanımlı değil.");
            return;
        }
        var tanim = (rapor ? App.Tanim.Raporlar : App.Tanim.Sayfalar).FirstOrDefault(s => s.Anahtar == ad);
        if (tanim is not null && !App.Kimlik.Izin(tanim))
        {
            App.Bildir("uyari", $"\"{tanim.Baslik}\" {(rapor ? "raporunu" : "sayfasını")} açma yetkiniz yok.");
            return;
        }
        var baslik = tanim?.Baslik ?? ad;
        int benim = 0;
        SayfaBaglami? b = null;
        void Ciz()
        {
            switch (Dene(() => cizici(App, b!)))
            {
                case SayfaIcerigi si: Goster(baslik, si.AltBaslik, si.Icerik, si.Aksiyonlar); break;
                case UIElement e: Goster(baslik, null, e, null); break;
                default: Goster(baslik, null, UiBuilder.Uyari("Sayfa içerik döndürmedi.", "hata"), null); break;
            }
        }
        // Yenile is called from handlers of the content it replaces, so it redraws after they return.
        b = new SayfaBaglami(ad, parametreler, Ertele(Dispatcher, DispatcherPriority.Normal, () =>
        {
            if (surum == benim) Ciz();
        }), varlik, id);
        // A page may show any records, so any change redraws it with its parameters as they are.
        Git(Ciz, _ => true);
        benim = surum;
    }

    internal void KayitAc(string varlik, long id)
    {
        if (!App.Kimlik.Izin(varlik, "oku"))
        {
            App.Bildir("uyari", "Bu kaydı görme yetkiniz yok.");
            return;
        }
        if (OwnedWindows.OfType<KayitPenceresi>().FirstOrDefault(w => w.Varlik == varlik && w.Id == id) is { } acik)
        {
            acik.Activate();
            return;
        }
        if (App.Bul(varlik, id) is not { } k)
        {
            App.Bildir("uyari", "Kayıt bulunamadı; silinmiş olabilir.");
            return;
        }
        new KayitPenceresi(this, varlik, k).Show();
    }

    /// <summary>The sector settings and the company settings of the definition, saved together.</summary>
    void AyarlarAc() => Git(() =>
    {
        var okuyucular = new List<(string Anahtar, Func<object?> Oku)>();
        UIElement? Bolum(string baslik, List<AyarTanimi> ayarlar, Func<AyarTanimi, object?> deger)
        {
            if (ayarlar.Count == 0) return null;
            var alanlar = new List<(UIElement, AlanGenisligi)>();
            foreach (var a in ayarlar)
            {
                var (kutu, oku) = FormPenceresi.Kontrol(App, new AlanTanimi { Etiket = a.Etiket, Tur = a.Tur }, deger(a), a.Etiket);
                okuyucular.Add((a.Anahtar, oku));
                alanlar.Add((a.Aciklama is null ? kutu : UiBuilder.Dikey(4, kutu, UiBuilder.Ipucu(a.Aciklama)), AlanGenisligi.Yarim));
            }
            return UiBuilder.Kart(UiBuilder.Form([.. alanlar]), baslik);
        }
        var firma = Bolum("Firma bilgileri", App.Tanim.FirmaAyarlari, a => App.Ayar(a.Anahtar) ?? Uygulama.JsonDegeri(a.Varsayilan));
        var program = Bolum("Program ayarları", App.Tanim.Ayarlar, a => App.SektorAyar(a.Anahtar));
        var kaydet = UiBuilder.Buton("Kaydet", "ana", "onay", () =>
        {
            foreach (var (anahtar, oku) in okuyucular) App.AyarYaz(anahtar, Cevir.Metin(oku()) is { Length: > 0 } m ? m : null);
            App.KayitEkle("guncelle", "ayar", null, "Program ayarları kaydedildi.");
            App.Bildir("basari", "Ayarlar kaydedildi.");
            BaslikYaz();
        });
        Goster("Program ayarları", null, UiBuilder.Dikey(16, firma, program), [kaydet]);
    }, _ => false);

    static readonly Dictionary<string, string> IslemAdlari = new()
    {
        ["ekle"] = "Ekleme", ["guncelle"] = "Değişiklik", ["sil"] = "Silme", ["ice"] = "İçe aktarma", ["disa"] = "Dışa aktarma",
    };

    /// <summary>The activity log, newest first; a row opens its record.</summary>
    void GecmisAc() => Git(() =>
    {
        const int Sinir = 500;
        var satirlar = App.Db.Satirlar("SELECT * FROM `islem_kaydi` ORDER BY `id` DESC LIMIT ?", Sinir);
        string KayitAdi(Kayit k)
        {
            var v = App.Tanim.VarlikBul(k.Metin("varlik"));
            var ad = v is null ? k.Metin("varlik") : KayitPenceresi.Tekil(v);
            return k.Tam("kayit_id") > 0 ? $"{ad} #{k.Tam("kayit_id")}" : ad;
        }
        var tablo = UiBuilder.Tablo(
            [new TabloSutunu("Zaman"), new TabloSutunu("Kullanıcı", false, "1.2*"), new TabloSutunu("İşlem"),
             new TabloSutunu("Kayıt", false, "1.4*"), new TabloSutunu("Açıklama", false, "3*", 0, true)],
            satirlar.Select(k => new object?[]
            {
                Formatting.TarihSaatBicim(k["zaman"]), k.Metin("kullanici"),
                IslemAdlari.GetValueOrDefault(k.Metin("islem"), k.Metin("islem")), KayitAdi(k), k.Metin("aciklama"),
            }),
            null, i =>
            {
                var k = satirlar[i];
                if (k.Tam("kayit_id") > 0 && App.Tanim.VarlikBul(k.Metin("varlik")) is not null) KayitAc(k.Metin("varlik"), k.Tam("kayit_id"));
            }, "Henüz işlem yok.");
        Goster("İşlem Geçmişi", $"En yeni {Sinir} işlem", UiBuilder.Kart(tablo), null);
    }, _ => true);

    /// <summary>The company's users, and a new one with a role of the definition.</summary>
    void KullanicilarAc() => Git(() =>
    {
        var satirlar = App.Db.Satirlar("SELECT `ad_soyad`, `eposta`, `rol` FROM `kullanici` ORDER BY `ad_soyad`");
        var tablo = UiBuilder.Tablo([new TabloSutunu("Ad soyad"), new TabloSutunu("E-posta"), new TabloSutunu("Rol")],
            satirlar.Select(k => new object?[]
            {
                k.Metin("ad_soyad"), k.Metin("eposta"), App.Tanim.Roller.GetValueOrDefault(k.Metin("rol"))?.Baslik ?? k.Metin("rol"),
            }), null, null, "Henüz kullanıcı yok.");
        var ad = UiBuilder.Metin("Ad soyad", null);
        var eposta = UiBuilder.Metin("E-posta", null, "ornek@firma.com");
        var sifre = GirisPenceresi.SifreKutusu();
        var rol = UiBuilder.Secim("Rol", App.Tanim.Roller.Select(r => new SecimOgesi(r.Key, r.Value.Baslik)), null, "Seçin…");
        var ekle = UiBuilder.Buton("Kullanıcıyı ekle", "ana", "ekle", () =>
        {
            var sorun = string.IsNullOrWhiteSpace(ad.Deger) ? "Ad soyad boş bırakılamaz."
                : !Alan.EpostaGecerli(eposta.Deger) ? "Geçerli bir e-posta adresi yazın."
                : sifre.Password.Length == 0 ? "Bir şifre belirleyin."
                : rol.SeciliDeger is null ? "Bir rol seçin." : null;
            try
            {
                if (sorun is not null) throw new Hata(sorun);
                var id = App.KullaniciOlustur(ad.Deger, eposta.Deger, sifre.Password, rol.SeciliDeger!);
                App.KayitEkle("ekle", "kullanici", id, $"{ad.Deger.Trim()} kullanıcısı eklendi ({App.Tanim.Roller[rol.SeciliDeger!].Baslik}).");
            }
            catch (Hata h)
            {
                App.Bildir("hata", h.Message);
                return;
            }
            App.Bildir("basari", "Kullanıcı eklendi.");
            yenile();
        });
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        var form = UiBuilder.Dikey(14, UiBuilder.Form((ad, AlanGenisligi.Yarim), (eposta, AlanGenisligi.Yarim),
            (AlanCercevesi.Olustur("Şifre", sifre), AlanGenisligi.Yarim), (rol, AlanGenisligi.Yarim)), ekle);
        Goster("Kullanıcılar", App.Ayar("firma_adi"), UiBuilder.Dikey(16, UiBuilder.Kart(tablo), UiBuilder.Kart(form, "Yeni kullanıcı")), null);
    }, _ => false);

    /// <summary>Closes the window; the start takes the user back to the sign-in.</summary>
    void OturumuKapat()
    {
        OturumKapandi = true;
        Close();
    }
    #endregion

    /// <summary>A notice in the corner for a few seconds; a click closes it earlier.</summary>
    internal void Bildirim(string tur, string mesaj)
    {
        var kutu = UiBuilder.Uyari(mesaj, tur);
        kutu.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.18 };
        bildirimler.Children.Add(kutu);
        var zaman = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == "hata" ? 8 : 5) };
        void Kapat()
        {
            zaman.Stop();
            bildirimler.Children.Remove(kutu);
        }
        zaman.Tick += (_, _) => Kapat();
        kutu.MouseLeftButtonUp += (_, _) => Kapat();
        zaman.Start();
    }

    void Degisti(string varlik, long id)
    {
        if (ilgili(varlik)) yenile();
    }
}
