using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The building blocks of the screens. Colours come from the theme by resource key
/// (SetResourceReference), so every element follows the theme the start loaded.
/// </summary>
public static class UiBuilder
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    #region | Text

    /// <summary>A line of text: dimmed, size, semi-bold, and wrapping (otherwise cut with an ellipsis).</summary>
    public static TextBlock Yazi(string metin, bool muted = false, double t = 13, bool kalin = false, bool sec = false)
    {
        var y = new TextBlock
        {
            Text = metin,
            FontSize = t,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = sec ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = sec ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        if (kalin) y.FontWeight = FontWeights.SemiBold;
        y.SetResourceReference(TextBlock.ForegroundProperty, muted ? "MutedBrush" : "TextBrush");
        return y;
    }

    /// <summary>A heading; level 1 is the largest.</summary>
    public static TextBlock Baslik(string metin, int seviye) =>
        Yazi(metin, false, seviye switch { 1 => 22, 2 => 18, 3 => 15, _ => 13.5 }, true, true);

    /// <summary>A small dimmed caption in capitals above a group of lines.</summary>
    public static TextBlock UstBaslik(string metin) =>
        Yazi(metin.ToUpper(CultureInfo.GetCultureInfo("tr-TR")), true, 11.5, true);

    /// <summary>A dimmed, wrapping hint.</summary>
    public static TextBlock Ipucu(string metin) => Yazi(metin, true, 12.5, false, true);

    #endregion

    #region | Buttons

    /// <summary>A button in one of the theme's styles (ana, ikincil, hayalet, tehlike), with an optional icon.</summary>
    public static Button Buton(string metin, string stil, string? simge = null, Action? tiklayinca = null)
    {
        // A plain text element, so the label takes the colour the button style gives.
        var yazi = new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center };
        var b = new Button { Content = simge is null ? yazi : Yatay(7, Tema.Simge(simge, 14), yazi) };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton." + stil);
        if (tiklayinca is not null) b.Click += (_, _) => tiklayinca();
        return b;
    }

    /// <summary>A button that looks like an underlined link.</summary>
    public static Button Baglanti(string metin, Action tikla)
    {
        var b = new Button { Content = new TextBlock { Text = metin, TextDecorations = TextDecorations.Underline } };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton.baglanti");
        b.Click += (_, _) => tikla();
        return b;
    }

    #endregion

    #region | Cards and blocks

    /// <summary>A card; with a title it gets a header line, the basis text under the title and the action on the right.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? eylem = null, string? dayanakMetni = null, Thickness? padding = null)
    {
        var kart = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = padding ?? new Thickness(18, 16, 18, 16) };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (baslik is null && eylem is null && dayanakMetni is null)
        {
            kart.Child = icerik;
            return kart;
        }
        var ust = new Grid();
        ust.ColumnDefinitions.Add(new ColumnDefinition());
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ust.Children.Add(Dikey(2,
            baslik is null ? null : Yazi(baslik, false, 15, true, true),
            dayanakMetni is null ? null : Yazi(dayanakMetni, true, 12, false, true)));
        if (eylem is not null)
        {
            var kap = new Border { Child = eylem, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(kap, 1);
            ust.Children.Add(kap);
        }
        kart.Child = Dikey(14, ust, icerik);
        return kart;
    }

    /// <summary>A figure tile: the icon on a tinted square, the title, the value large, and an optional line under it.</summary>
    public static Border Istatistik(string baslik, string deger, string icon, string renk, string? alt = null)
    {
        var simge = Tema.Simge(icon, 18);
        simge.Foreground = Tema.Renk(renk);
        var rozet = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Background = Tema.Zemin(renk),
            VerticalAlignment = VerticalAlignment.Top, Child = simge,
        };
        var yazilar = Dikey(2, Yazi(baslik, true, 12.5, false, true), Yazi(deger, false, 20, true),
            alt is null ? null : Yazi(alt, true, 12, false, true));
        yazilar.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(yazilar, 1);
        var izgara = new Grid { Children = { rozet, yazilar } };
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        return Kart(izgara, padding: new Thickness(16, 14, 16, 14));
    }

    /// <summary>A pill badge in a colour name; the small one is for table cells and tight rows.</summary>
    public static Border Rozet(string metin, string renk, bool kucuk = false) => new()
    {
        CornerRadius = new CornerRadius(10),
        Background = Tema.Zemin(renk),
        Padding = kucuk ? new Thickness(7, 1, 7, 1) : new Thickness(9, 3, 9, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, FontSize = kucuk ? 11.5 : 12, FontWeight = FontWeights.SemiBold, Foreground = Tema.Renk(renk) },
    };

    /// <summary>An alert strip: hata, uyari, bilgi or basari.</summary>
    public static Border Uyari(string metin, string tur = "uyari")
    {
        var renk = tur switch { "hata" => "kirmizi", "bilgi" => "mavi", "basari" => "yesil", _ => "sari" };
        var simge = Tema.Simge(tur switch { "bilgi" => "bilgi", "basari" => "onay", _ => "uyari" }, 15);
        simge.Foreground = Tema.Renk(renk);
        simge.VerticalAlignment = VerticalAlignment.Top;
        simge.Margin = new Thickness(0, 2, 10, 0);
        var yazi = Yazi(metin, false, 13, false, true);
        Grid.SetColumn(yazi, 1);
        var izgara = new Grid { Children = { simge, yazi } };
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        return new Border
        {
            CornerRadius = new CornerRadius(8), Background = Tema.Zemin(renk), BorderBrush = Tema.Renk(renk),
            BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 9, 12, 9), Child = izgara,
        };
    }

    /// <summary>A titled section of a detail panel.</summary>
    public static Yigin Bolum(string baslik, UIElement icerik) => Dikey(10, Yazi(baslik, false, 15, true, true), icerik);

    /// <summary>An empty state: a large dimmed icon, the message, and an optional action under it.</summary>
    public static Yigin Bos(string metin, string ikon, UIElement? eylem = null)
    {
        var simge = Tema.Simge(ikon, 30);
        simge.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var yazi = Yazi(metin, true, 13.5, false, true);
        yazi.TextAlignment = TextAlignment.Center;
        yazi.HorizontalAlignment = HorizontalAlignment.Center;
        yazi.MaxWidth = 460;
        var y = Dikey(12, simge, yazi, eylem is null ? null : new Border { Child = eylem, HorizontalAlignment = HorizontalAlignment.Center });
        y.Margin = new Thickness(16, 28, 16, 28);
        return y;
    }

    /// <summary>Label/value pairs in <c>sutun</c> columns; a value is text or an element.</summary>
    public static Grid TanimListesi(IEnumerable<KeyValuePair<string, object>> ogeler, int sutun)
    {
        sutun = Math.Max(1, sutun);
        var izgara = new Grid();
        for (var k = 0; k < sutun; k++)
        {
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            izgara.ColumnDefinitions.Add(new ColumnDefinition());
        }
        var i = 0;
        foreach (var (ad, deger) in ogeler)
        {
            int satir = i / sutun, kolon = i % sutun * 2;
            if (kolon == 0) izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Yazi(ad, true, 12.5);
            etiket.Margin = new Thickness(kolon == 0 ? 0 : 28, 3, 12, 3);
            var kap = new Border
            {
                Child = deger as UIElement ?? Yazi(Convert.ToString(deger, Inv) ?? ""),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 3),
            };
            Grid.SetRow(etiket, satir);
            Grid.SetColumn(etiket, kolon);
            Grid.SetRow(kap, satir);
            Grid.SetColumn(kap, kolon + 1);
            izgara.Children.Add(etiket);
            izgara.Children.Add(kap);
            i++;
        }
        return izgara;
    }

    /// <summary>A bar chart: one bar per item scaled to the largest value, the value above, the label under it.</summary>
    public static Grid CubukGrafik(IEnumerable<(string Etiket, double Deger)> veriler, string bicim, double yukseklik, string renk)
    {
        var liste = veriler.ToList();
        var enBuyuk = Math.Max(1e-9, liste.Select(v => v.Deger).DefaultIfEmpty(0).Max());
        var izgara = new Grid();
        izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            izgara.ColumnDefinitions.Add(new ColumnDefinition());
            var metin = bicim == "para" ? Formatting.ParaBicim(deger) : Formatting.SayiKisa(deger);
            // The value line above the bar takes about 20 px of the height.
            var cubuk = new Border
            {
                Height = Math.Max(2, Math.Max(0, deger) / enBuyuk * Math.Max(10, yukseklik - 20)),
                CornerRadius = new CornerRadius(4, 4, 0, 0), Background = Tema.Renk(renk),
                Margin = new Thickness(3, 0, 3, 0), ToolTip = etiket + ": " + metin,
            };
            var deg = Yazi(metin, true, 10.5);
            deg.HorizontalAlignment = HorizontalAlignment.Center;
            var sutun = Dikey(2, deg, cubuk);
            sutun.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(sutun, i);
            var alt = Yazi(etiket, true, 11.5);
            alt.HorizontalAlignment = HorizontalAlignment.Center;
            alt.Margin = new Thickness(2, 6, 2, 0);
            alt.ToolTip = etiket;
            Grid.SetRow(alt, 1);
            Grid.SetColumn(alt, i);
            izgara.Children.Add(sutun);
            izgara.Children.Add(alt);
        }
        return izgara;
    }

    #endregion

    #region | Tables and layout

    /// <summary>A table; <c>siraSec</c> gets the index of a clicked row, <c>bos</c> is shown when there are no rows.</summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplam = null, Action<int>? siraSec = null, string? bos = null) =>
        new(sutunlar.ToList(), satirlar, toplam, siraSec, bos);

    public static Yigin Dikey(double aralik, params UIElement?[] ogeler) => Doldur(new Yigin(aralik), ogeler);

    public static Yigin Yatay(double aralik, params UIElement?[] ogeler) => Doldur(new Yigin(aralik, yatay: true), ogeler);

    static Yigin Doldur(Yigin y, UIElement?[] ogeler)
    {
        foreach (var o in ogeler)
            if (o is not null) y.Children.Add(o);
        return y;
    }

    public static EsitIzgara Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 16, double minGenislik = 0)
    {
        var izgara = new EsitIzgara(sutun, bosluk, minGenislik);
        foreach (var o in ogeler) izgara.Children.Add(o);
        return izgara;
    }

    /// <summary>A vertical scroller around padded content; given the one it replaces, it opens where that one was.</summary>
    internal static ScrollViewer Kaydirici(UIElement icerik, Thickness dolgu, ScrollViewer? onceki = null)
    {
        var konum = onceki?.VerticalOffset ?? 0;
        var sv = new ScrollViewer
        {
            Content = new Border { Padding = dolgu, Child = icerik },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        if (konum > 0) sv.Loaded += (_, _) => sv.ScrollToVerticalOffset(konum);
        return sv;
    }

    /// <summary>Clips an element to a rounded rectangle that follows its size.</summary>
    public static void KoseleriKirp(FrameworkElement e, CornerRadius r)
    {
        void Kirp() => e.Clip = new RectangleGeometry(new Rect(e.RenderSize), r.TopLeft, r.TopLeft);
        e.SizeChanged += (_, _) => Kirp();
        Kirp();
    }

    #endregion

    #region | Form fields

    /// <summary>Fields on a 12-part row: full 12, half 6, third 4, two thirds 8, quarter 3; a field that does not fit starts a new row.</summary>
    public static Grid Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        // The negative margin takes back the outer half of the cell gaps, so the form lines up with its container.
        var izgara = new Grid { Margin = new Thickness(-6, 0, -6, 0) };
        for (var k = 0; k < 12; k++) izgara.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, kolon = 12;
        foreach (var (alan, genislik) in alanlar)
        {
            var pay = genislik switch
            {
                AlanGenisligi.Yarim => 6, AlanGenisligi.UcteBir => 4, AlanGenisligi.UcteIki => 8, AlanGenisligi.Ceyrek => 3, _ => 12,
            };
            if (kolon + pay > 12)
            {
                satir++;
                kolon = 0;
                izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            var kap = new Border { Padding = new Thickness(6, satir > 0 ? 12 : 0, 6, 0), Child = alan };
            Grid.SetRow(kap, satir);
            Grid.SetColumn(kap, kolon);
            Grid.SetColumnSpan(kap, pay);
            izgara.Children.Add(kap);
            kolon += pay;
        }
        return izgara;
    }

    public static MetinAlani Metin(string? etiket, string? deger, string? ipucu = null) => new(etiket, deger, ipucu);

    /// <summary>A multi-line text box; a required one marks its label, the note goes under the box.</summary>
    public static MetinAlani UzunMetin(string? etiket, string? deger, string? ipucu, bool zorunlu, string? aciklama) =>
        new(etiket, deger, ipucu, true, zorunlu, aciklama);

    public static SecimAlani Secim(string? etiket = null, IEnumerable<SecimOgesi>? secenekler = null, string? secili = null, string? bosEtiket = null) =>
        new(etiket, secenekler ?? [], secili, bosEtiket);

    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null) => new(etiket, deger);

    public static SayiAlani Sayi(string etiket, decimal? deger, int ondalik, string? birim) => new(etiket, deger, ondalik, birim);

    public static OnayAlani OnayKutusu(string etiket, bool deger) => new(etiket, deger);

    #endregion
}
