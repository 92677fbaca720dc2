using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The start window: the brand on the left; on the right the sign-in to the company, or, with no
/// company yet, its creation; and under either, the demo company.
/// </summary>
public sealed class GirisPenceresi : Window
{
    readonly ArayuzSektoru sektor;
    // The company in the program's folder; opening it creates the folder and the empty tables.
    readonly Uygulama firma;
    readonly Border ileti = new() { Visibility = Visibility.Collapsed };

    /// <summary>The company to open, with its user signed in.</summary>
    public Uygulama? Acilan { get; private set; }

    /// <summary>acik: the company signed out of, whose sign-in is shown again; else the one in the program's folder.</summary>
    public GirisPenceresi(ArayuzSektoru sektor, Uygulama? acik = null)
    {
        this.sektor = sektor;
        firma = acik ?? Uygulama.Ac(sektor, Yollar.VarsayilanKlasor(sektor.Marka.AsciiAd));
        Title = sektor.Marka.Ad;
        Width = 980;
        Height = Math.Min(640, SystemParameters.WorkArea.Height);
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "CardBrush");

        var form = firma.Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") > 0 ? GirisFormu() : KurulumFormu();
        Grid.SetColumn(form, 1);
        var izgara = new Grid { Children = { MarkaPaneli(), form } };
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        Content = izgara;
        Closed += (_, _) =>
        {
            if (Acilan != firma) firma.Dispose();
        };
    }

    #region | Brand
    UIElement MarkaPaneli()
    {
        var m = sektor.Marka;
        static TextBlock Beyaz(string metin, double boyut, bool kalin = false, double saydam = 1, double ust = 0) => new()
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brushes.White,
            Opacity = saydam, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, ust, 0, 0),
        };
        var ikon = Tema.Simge(m.Ikon, 34);
        ikon.Foreground = Brushes.White;
        ikon.HorizontalAlignment = HorizontalAlignment.Left;

        // Each bullet is "icon|text".
        var maddeler = new Yigin(14) { Margin = new Thickness(0, 22, 0, 0) };
        foreach (var madde in m.GirisMaddeleri)
        {
            var parca = madde.Split('|', 2);
            var simge = Tema.Simge(parca.Length == 2 ? parca[0] : "tik", 16);
            simge.Foreground = Brushes.White;
            simge.VerticalAlignment = VerticalAlignment.Top;
            simge.Margin = new Thickness(0, 2, 12, 0);
            DockPanel.SetDock(simge, Dock.Left);
            maddeler.Children.Add(new DockPanel { Children = { simge, Beyaz(parca[^1], 13.5, saydam: 0.92) } });
        }

        var alt = Beyaz($"{m.Sektor} · Sürüm {m.Surum}", 12, saydam: 0.7);
        DockPanel.SetDock(alt, Dock.Bottom);
        var icerik = UiBuilder.Dikey(0, ikon, Beyaz(m.Ad, 30, true, ust: 14),
            m.Slogan != sektor.GirisBasligi ? Beyaz(m.Slogan, 14, saydam: 0.85, ust: 4) : null,
            Beyaz(sektor.GirisBasligi, 19, true, ust: 34), maddeler);
        var panel = new Border { Padding = new Thickness(44, 40, 44, 28), Child = new DockPanel { Children = { alt, icerik } } };
        panel.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        return panel;
    }
    #endregion

    #region | Forms
    /// <summary>The right column: a title, the message line, the fields, and the demo company under them.</summary>
    FrameworkElement Sutun(string baslik, string? alt, params UIElement[] ogeler)
    {
        var demo = UiBuilder.Buton("Demo firmasını aç", "ikincil", "alisveris", DemoAc);
        demo.HorizontalAlignment = HorizontalAlignment.Left;
        var ayrac = new Border { Height = 1, Margin = new Thickness(0, 10, 0, 4) };
        ayrac.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        var yigin = UiBuilder.Dikey(14,
            [UiBuilder.Baslik(baslik, 1), alt is null ? null : UiBuilder.Yazi(alt, true, 13, false, true), ileti, .. ogeler, ayrac,
             UiBuilder.Ipucu($"Programı denemek için örnek verilerle dolu bir firma: {sektor.DemoFirmaAdi}"), demo]);
        yigin.VerticalAlignment = VerticalAlignment.Center;
        return UiBuilder.Kaydirici(yigin, new Thickness(48, 32, 48, 32));
    }

    internal static PasswordBox SifreKutusu() => AlanCercevesi.Bicimle(new PasswordBox { Padding = new Thickness(6, 4, 6, 4) });

    FrameworkElement GirisFormu()
    {
        var eposta = UiBuilder.Metin("E-posta", null, "ornek@firma.com");
        var sifre = SifreKutusu();
        var giris = UiBuilder.Buton("Giriş yap", "ana", null, () =>
        {
            if (firma.GirisYap(eposta.Deger, sifre.Password)) Ac(firma);
            else Uyar("E-posta ya da şifre hatalı.");
        });
        giris.IsDefault = true;
        Loaded += (_, _) => eposta.Kutu.Focus();
        return Sutun("Giriş", firma.Ayar("firma_adi"), eposta, AlanCercevesi.Olustur("Şifre", sifre), giris);
    }

    FrameworkElement KurulumFormu()
    {
        var firmaAdi = UiBuilder.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
        var ad = UiBuilder.Metin("Adınız soyadınız", null);
        var eposta = UiBuilder.Metin("E-posta", null, "ornek@firma.com");
        var sifre = SifreKutusu();
        var tekrar = SifreKutusu();
        var olustur = UiBuilder.Buton("Firmayı oluştur", "ana", null, () =>
        {
            var sorun = string.IsNullOrWhiteSpace(firmaAdi.Deger) ? $"{sektor.FirmaEtiketi} boş bırakılamaz."
                : string.IsNullOrWhiteSpace(ad.Deger) ? "Adınızı yazın."
                : !Alan.EpostaGecerli(eposta.Deger) ? "Geçerli bir e-posta adresi yazın."
                : sifre.Password.Length == 0 ? "Bir şifre belirleyin."
                : sifre.Password != tekrar.Password ? "Şifreler aynı değil." : null;
            if (sorun is not null)
            {
                Uyar(sorun);
                return;
            }
            try
            {
                firma.AyarYaz("firma_adi", firmaAdi.Deger.Trim());
                // The first user runs the company: the administrator.
                firma.KullaniciOlustur(ad.Deger, eposta.Deger, sifre.Password, Kimlik.YoneticiRolu);
                firma.GirisYap(eposta.Deger, sifre.Password);
                Ac(firma);
            }
            catch (Hata h)
            {
                Uyar(h.Message);
            }
        });
        olustur.IsDefault = true;
        Loaded += (_, _) => firmaAdi.Kutu.Focus();
        var sifreler = UiBuilder.Form((AlanCercevesi.Olustur("Şifre", sifre), AlanGenisligi.Yarim),
            (AlanCercevesi.Olustur("Şifre (tekrar)", tekrar), AlanGenisligi.Yarim));
        return Sutun("Firmanızı oluşturun", "Veriler bu bilgisayarda saklanır; ilk kullanıcı firmanın yöneticisi olur.",
            firmaAdi, ad, eposta, sifreler, olustur);
    }

    void Uyar(string mesaj, string tur = "hata")
    {
        ileti.Child = UiBuilder.Uyari(mesaj, tur);
        ileti.Visibility = Visibility.Visible;
    }

    void Ac(Uygulama app)
    {
        // A second click while the first is being handled finds the window closing.
        if (Acilan is not null) return;
        Acilan = app;
        DialogResult = true;
    }

    // Filling the demo the first time takes a moment, so it loads off the window's thread: the
    // window can still be closed, and then nothing opens and the program ends. A second click
    // waits for the same load.
    Task<Uygulama>? demo;

    async void DemoAc()
    {
        Uyar("Demo firması hazırlanıyor…", "bilgi");
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var app = await (demo ??= Task.Run(() => Baslat.DemoAc(sektor, Baslat.DemoKlasoru(sektor))));
            if (IsVisible) Ac(app);
        }
        catch (Hata h)
        {
            demo = null;
            Uyar(h.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
    #endregion
}
