/*
 * Static helpers that build the WPF pieces the screens reuse: styled text, colour badges, record
 * links, filter bars, date and choice fields, a cash-flow waterfall, a barcode drawing, lazy tabs,
 * a horizontal-only scroller, clickable to-do rows, change badges and ratio bars. Each call
 * returns a fresh element and holds no state between calls; the only shared value is the invariant
 * culture. Colours are bound by resource key with SetResourceReference instead of fixed brushes,
 * so they follow any later change to those resources. Text and layout primitives come from
 * UiBuilder, money and number text from Formatting, and the waterfall and barcode geometry from
 * OrderHelpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace PazarKarPro;

public static class PkArayuz
{
    /// <summary>
    /// Invariant culture keeps day strings and store ids independent of the user's locale, so Tarih
    /// parses exactly what Gun and MagazaSecenekleri write.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    #region Yazı

    /// <summary>Kalın yazı; isteğe bağlı renk kaynağıyla.</summary>
    public static TextBlock Kalin(string metin, string? renkAnahtari = null)
    {
        var t = UiBuilder.Yazi(metin, kalin: true);
        // Without a key the text keeps whatever foreground UiBuilder.Yazi gave it.
        if (renkAnahtari != null) t.SetResourceReference(TextBlock.ForegroundProperty, renkAnahtari);
        return t;
    }

    /// <summary>Para değeri (Formatting.ParaBicim) — negatifler tehlike renginde.</summary>
    public static TextBlock Tutar(decimal tutar, bool kalin = true)
    {
        var t = UiBuilder.Yazi(Formatting.ParaBicim(tutar, "₺"), kalin: kalin);
        // Only a negative amount changes colour; zero and positive amounts keep the default
        // foreground.
        if (tutar < 0) t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        return t;
    }

    /// <summary>Üst satırda ana değer, altta isteğe bağlı ek satır.</summary>
    public static StackPanel IkiSatir(object ust, string alt, bool kalin = false, string? altRengi = null, bool sag = false)
    {
        var panel = new StackPanel();
        // An element passed as ust is added as is, and kalin is then ignored; any other value is
        // turned into text with Cevir.Metin first.
        panel.Children.Add(ust is UIElement e ? e : UiBuilder.Yazi(Cevir.Metin(ust), kalin: kalin));
        if (!string.IsNullOrWhiteSpace(alt))
        {
            // The second argument is the muted flag: it is on only when no colour key is given, so
            // a given key supplies the foreground on the next line instead.
            var alti = UiBuilder.Yazi(alt, altRengi == null, 11.5, false, true);
            if (altRengi != null) alti.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            if (sag) alti.TextAlignment = TextAlignment.Right;
            panel.Children.Add(alti);
        }
        // Both the panel and each child are right-aligned, so the lines hug the right edge instead
        // of stretching across the panel's width.
        if (sag)
        {
            panel.HorizontalAlignment = HorizontalAlignment.Right;
            foreach (var c in panel.Children.OfType<FrameworkElement>())
                c.HorizontalAlignment = HorizontalAlignment.Right;
        }
        return panel;
    }

    #endregion

    #region Rozet, link, hize bağlı renkler

    /// <summary>Bir alanın <c>renkler</c> tanımına göre renkli rozet.
    /// Tanımlı olmayan seçeneklerde rozet gri kalır.</summary>
    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object? deger)
    {
        // at may be null; then, as when its Renkler map is missing or lacks the code, the badge
        // falls back to "gri".
        var at = app.Varlik(v).Alan(alan);
        var kod = Cevir.Metin(deger);
        // The colour is looked up by the raw code text, while the visible label comes from
        // app.Goster, so a Renkler map must be keyed by stored values, not display text.
        if (kod.Length == 0) return UiBuilder.Yazi("—", muted: true, t: 13, sec: true);
        var renk = at?.Renkler != null && at.Renkler.TryGetValue(kod, out var r) ? r : "gri";
        return UiBuilder.Rozet(app.Goster(v, alan, deger), renk);
    }

    /// <summary>Metne tıklandığında ilgili kaydın ayrıntı penceresini açar.</summary>
    public static Button KayitBaglantisi(string metin, string v, long id)
    {
        // v and id are captured now; Gezgin.Ac runs only when the link is clicked.
        var baglanti = UiBuilder.Baglanti(metin, () => Gezgin.Ac(v, id));
        baglanti.HorizontalAlignment = HorizontalAlignment.Left;
        return baglanti;
    }

    /// <summary>Doğrulama/diğer hataları iletişim kutusuna döker. Başarılıysa true.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        // Only DogrulamaHatasi and Hata are caught and shown as a notice; any other exception
        // reaches the caller. For a validation error every message in Hatalar is joined with
        // spaces into one notice.
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi dh)
        {
            app.Bildir("hata", string.Join(" ", dh.Hatalar.Values));
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
        }
        return false;
    }

    #endregion

    #region Düzen parçaları

    /// <summary>Açıklama metni: ipucu biçiminde, satır sarmalı.</summary>
    public static TextBlock Aciklama(string metin)
    {
        var t = UiBuilder.Ipucu(metin);
        t.TextWrapping = TextWrapping.Wrap;
        // A fixed line height keeps wrapped description lines evenly spaced.
        t.LineHeight = 17;
        return t;
    }

    /// <summary>Hafif biçim: <c>**…**</c> arası metin yarı kalın yazılır.</summary>
    public static TextBlock ZenginMetin(string metin, bool soluk = false, double boyut = 13)
    {
        var t = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = boyut,
            LineHeight = boyut + 6,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        // Splitting on "**" puts text between markers at odd indexes. "a **b** c" gives ["a ",
        // "b", " c"], so only "b" is semibold. An unmatched marker, as in "x**y", leaves
        // everything after it semibold.
        var parcalar = metin.Split("**");
        for (var i = 0; i < parcalar.Length; i++)
        {
            // Empty pieces, such as the one before a leading "**", are skipped, but i still counts
            // them, so the odd/even pattern stays correct.
            if (parcalar[i].Length == 0) continue;
            t.Inlines.Add(new System.Windows.Documents.Run(parcalar[i])
            {
                FontWeight = i % 2 == 1 ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
        return t;
    }

    /// <summary>Bileşenler arasında düşey ortalı WrapPanel içeren filtre kartı.</summary>
    public static Border FiltreCubugu(params UIElement?[] ogeler)
    {
        var dizin = new WrapPanel();
        foreach (var o in ogeler)
        {
            // Null entries are skipped, so callers can pass optional controls inline; every
            // element's own margin and vertical alignment is overwritten.
            if (o == null) continue;
            if (o is FrameworkElement fe)
            {
                fe.Margin = new Thickness(0, 4, 10, 4);
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            dizin.Children.Add(o);
        }
        return UiBuilder.Kart(dizin, padding: new Thickness(16, 10, 10, 10));
    }

    public static TextBlock Etiket(string metin)
    {
        var t = UiBuilder.Yazi(metin, t: 13, kalin: true);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    #endregion

    #region Tarih + Mağaza/Seçenek yardımcıları

    /// <summary>Gün metni → DateTime (parse edilemezse null).</summary>
    public static DateTime? Tarih(string? gun)
        => DateTime.TryParseExact(gun, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Gün seçici (takvim) — sabit genişlikli sürüm.</summary>
    public static TarihAlani TarihSecici(string? gun, double genislik = 150)
    {
        // A day that Tarih cannot parse leaves the picker with no selected date.
        var secici = UiBuilder.Tarih(deger: Tarih(gun));
        secici.Width = genislik;
        return secici;
    }

    /// <summary>Gün seçiciden gün metni (seçili tarih yoksa <paramref name="bos"/>).</summary>
    public static string Gun(TarihAlani t, string bos) => t.Deger?.ToString("yyyy-MM-dd", Inv) ?? bos;

    /// <summary>Mağaza seçenekleri (ad sırasıyla).</summary>
    public static List<SecimOgesi> MagazaSecenekleri(Uygulama app, bool yalnizAktif = false)
        => app.Listele("magaza", yalnizAktif ? new Kosul { ["aktif"] = 1 } : new Kosul(), "magaza_adi ASC")
           .Select(m => new SecimOgesi(m.Id.ToString(Inv), app.GorunumAdi("magaza", m))).ToList();

    /// <summary>Bir sözlük anahtar/etiketiyle seçenekler (filtreler için).</summary>
    public static List<SecimOgesi> Secenekler(IEnumerable<KeyValuePair<string, string>> sozluk)
        => sozluk.Select(kv => new SecimOgesi(kv.Key, kv.Value)).ToList();

    /// <summary>Genişliği verilmiş bir seçim alanı (filtre çubukları için).</summary>
    public static SecimAlani Secim(IEnumerable<SecimOgesi> secenekler, string? secili, string bosEtiket, double genislik)
    {
        var alan = UiBuilder.Secim(secenekler: secenekler, secili: secili, bosEtiket: bosEtiket);
        alan.Width = genislik;
        return alan;
    }

    #endregion

    #region Nakit akışı şelalesi

    /// <summary>Nakit akışı şelalesi — her adım bir satır: etiket · şerit (eksi adımlar
    /// birikimden düşer, diğerleri sıfırdan başlar) · adım tutarı · net satışa göre pay.
    /// Stopaj varsa altına stopaj ve nakit kârı (net kâr − stopaj) notu eklenir.</summary>
    public static UIElement Selale(OrderHelpers.SelaleVerisi t, string baslikEki = "", bool dar = false)
    {
        // Every bar position is a percentage of the span from alt to ust. ust is at least 1 and
        // alt at most 0, so genis is never below 1 and the division is safe. Example: Brut 1000,
        // NetKar −200 gives genis 1200, with zero at 200/1200 ≈ 16.7% from the left.
        var adimlar = OrderHelpers.SelaleAdimlari(t);
        var ust = Math.Max(1, t.Brut);
        var alt = Math.Min(0, t.NetKar);
        var genis = ust - alt;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(dar ? 132 : 210) });    // etiket
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star), MinWidth = 50 }); // şerit
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = dar ? 76 : 110 }); // adım tutarı
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = dar ? 40 : 56 });  // pay
        // kadem is the running total. A deduction draws from kadem+deger up to kadem and then
        // lowers kadem. Any other step draws from 0 to its own value and resets kadem to it.
        // Example: 1000 draws 0..1000; then −300 draws 700..1000 and leaves kadem at 700.
        decimal kadem = 0;
        var satir = 0;
        foreach (var (etiket, deger, tur) in adimlar)
        {
            // Deductions smaller than half a kuruş get no row. All other step types are always
            // drawn, and satir advances only for drawn rows.
            if (tur == "eksi" && Math.Abs(deger) < 0.005m) continue;
            decimal basla, son;
            if (tur == "eksi")
            {
                basla = kadem + deger; son = kadem; kadem += deger;
            }
            else
            {
                basla = Math.Min(0, deger); son = Math.Max(0, deger); kadem = deger;
            }
            // Continuing the example, the 700..1000 bar gives sola = 900/1200·100 = 75 and en =
            // 25. The 0.4 minimum keeps tiny steps visible as a sliver.
            var sola = (double)((basla - alt) / genis * 100);
            var en = Math.Max(0.4, (double)((son - basla) / genis * 100));
            var eksi = tur == "eksi";
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Adım etiketi
            var lbl = UiBuilder.Yazi(etiket, false, dar ? 12 : 12.8, !eksi, dar);
            lbl.VerticalAlignment = VerticalAlignment.Center;
            lbl.Margin = new Thickness(0, 3, 8, 3);
            lbl.ToolTip = etiket;
            Grid.SetRow(lbl, satir);
            grid.Children.Add(lbl);
            // Şerit: zemin üzerinde adımın başlangıcından bitişine uzanan dolum.
            var serit = new Border
            {
                Height = 14, CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true,
            };
            serit.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
            var izgara = new Grid();
            // The three star columns are the gap before the fill, the fill, and the rest. The
            // 0.0001 floor keeps weights positive, which matters when the 0.4 minimum pushes sola
            // + en past 100, because GridLength rejects negative values.
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(Math.Max(0.0001, sola), GridUnitType.Star) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(en, GridUnitType.Star) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(Math.Max(0.0001, 100 - sola - en), GridUnitType.Star) });
            var dolu = new Border { CornerRadius = new CornerRadius(3) };
            // Deductions and loss use the danger brush, profit uses the ok brush, and any other
            // type uses the accent brush. Deductions are also faded by the opacity set below.
            dolu.SetResourceReference(Border.BackgroundProperty,
                tur == "eksi" ? "DangerBrush" : tur == "kar" ? "OkBrush" : tur == "zarar" ? "DangerBrush" : "AccentBrush");
            if (tur == "eksi") dolu.Opacity = 0.72;
            Grid.SetColumn(dolu, 1);
            izgara.Children.Add(dolu);
            serit.Child = izgara;
            Grid.SetRow(serit, satir);
            Grid.SetColumn(serit, 1);
            grid.Children.Add(serit);
            // Adım tutarı — sağa yaslı (kâr yeşil, zarar kırmızı).
            var tutar = UiBuilder.Yazi(Formatting.ParaBicim(deger, "₺"), kalin: !eksi, t: dar ? 12 : 12.8);
            tutar.VerticalAlignment = VerticalAlignment.Center;
            tutar.Margin = new Thickness(8, 3, 0, 3);
            tutar.HorizontalAlignment = HorizontalAlignment.Right;
            if (tur == "kar") tutar.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush");
            else if (tur == "zarar") tutar.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            Grid.SetRow(tutar, satir);
            Grid.SetColumn(tutar, 2);
            grid.Children.Add(tutar);
            // Net satışa göre pay (toplam satırlarında gösterilmez).
            var pay = UiBuilder.Yazi(t.NetSatis > 0 && tur != "toplam" ? OrderHelpers.Yuzde(Math.Abs(deger), t.NetSatis) : "", muted: true, t: dar ? 11 : 12);
            pay.HorizontalAlignment = HorizontalAlignment.Right;
            pay.VerticalAlignment = VerticalAlignment.Center;
            pay.Margin = new Thickness(dar ? 6 : 8, 3, 0, 3);
            Grid.SetRow(pay, satir);
            Grid.SetColumn(pay, 3);
            grid.Children.Add(pay);
            satir++;
        }
        // Without a stopaj value the bare grid is returned, so baslikEki is not shown at all.
        // Otherwise the note shows cash profit as NetKar − stopaj, for example 500 − 12 = 488.
        if (t.Stopaj is not decimal stopaj) return grid;
        var g = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        g.Margin = new Thickness(0, 10, 0, 0);
        g.LineHeight = 17;
        g.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        g.Inlines.Add(new System.Windows.Documents.Run("Stopaj (%1 e-ticaret, vergiden mahsup edilecek alacak — gider sayılmaz): "));
        g.Inlines.Add(new System.Windows.Documents.Run(Formatting.ParaBicim(stopaj, "₺")) { FontWeight = FontWeights.SemiBold });
        g.Inlines.Add(new System.Windows.Documents.Run(" · Nakit kârı (net kâr − stopaj): "));
        g.Inlines.Add(new System.Windows.Documents.Run(Formatting.ParaBicim(t.NetKar - stopaj, "₺")) { FontWeight = FontWeights.SemiBold });
        if (baslikEki.Length > 0) g.Inlines.Add(new System.Windows.Documents.Run(baslikEki));
        return UiBuilder.Dikey(0, grid, g);
    }

    /// <summary>Barkod çizimi (Code 128): modül modül çubuk çizilir, altında
    /// barkod metni yazılır; zemin beyazdır.</summary>
    public static FrameworkElement Barkod(string veri, double yukseklik = 70)
    {
        // Null or blank input shows placeholder text instead of a drawing; surrounding spaces are
        // trimmed before encoding and before the text is shown.
        veri = (veri ?? "").Trim();
        if (veri.Length == 0) return UiBuilder.Yazi("Barkod yok", muted: true, t: 13, sec: true);
        // Code128Cubuklar supplies each bar's left edge and width plus the total width, all in the
        // same units. The canvas is sized to that total, and the Viewbox with Stretch.Fill scales
        // it to the available width and the requested height.
        var (modul, toplam) = OrderHelpers.Code128Cubuklar(veri);
        var kanit = new Canvas { Width = toplam, Height = 60, Background = Brushes.White };
        foreach (var (sol, genis) in modul)
        {
            var cubuk = new System.Windows.Shapes.Rectangle
            {
                Width = genis, Height = 60, Fill = Brushes.Black,
            };
            Canvas.SetLeft(cubuk, sol);
            kanit.Children.Add(cubuk);
        }
        var cizim = new Viewbox { Stretch = Stretch.Fill, Height = yukseklik, Child = kanit };
        return new StackPanel
        {
            Background = Brushes.White,
            Children =
            {
                cizim,
                new TextBlock
                {
                    Text = veri, Foreground = Brushes.Black,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 2),
                },
            },
        };
    }

    /// <summary>Sekme çubuğu: yalnız seçili sekmenin gövdesi kurulur; başka bir sekme
    /// seçildiğinde seçim, dispatcher üzerinden ertelenerek bildirilir.</summary>
    public static TabControl Sekmeler(IReadOnlyList<(string Anahtar, string Ad)> sekmeler,
                                      string? secili, UIElement? icerik, Action<string> sec)
    {
        // Only the tab whose key equals secili gets content; the others stay empty until a
        // selection rebuilds them. If no key matches, tab 0 is selected but shows nothing.
        var tc = new TabControl();
        var ea = 0;
        for (var i = 0; i < sekmeler.Count; i++)
        {
            var (anahtar, ad) = sekmeler[i];
            if (anahtar == secili) ea = i;
            tc.Items.Add(new TabItem { Header = ad, Tag = anahtar, Content = anahtar == secili ? icerik : null });
        }
        tc.SelectedIndex = ea;
        tc.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from selectors inside the tab content, so events not
            // raised by this TabControl are ignored. Picking the already selected key does
            // nothing. sec is queued on the dispatcher, so it runs after the current selection
            // change has finished.
            if (!ReferenceEquals(e.OriginalSource, tc)) return;
            if (tc.SelectedItem is TabItem { Tag: string anahtar } && anahtar != secili)
                tc.Dispatcher.BeginInvoke(new Action(() => sec(anahtar)));
        };
        return tc;
    }

    /// <summary>Yalnız yatay kaydırma: dikey kaydırma kapalıdır, tekerlek olayı
    /// üst öğeye iletilir ki dıştaki kaydırma çalışsın.</summary>
    public static ScrollViewer YatayKaydir(FrameworkElement icerik, double enAzGenislik = 0)
    {
        // MinWidth is set on the content only when a positive value is given, so the horizontal
        // bar appears once the viewport is narrower than that width.
        if (enAzGenislik > 0) icerik.MinWidth = enAzGenislik;
        var sv = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = icerik, Focusable = false,
        };
        // The wheel event is marked handled so this ScrollViewer does not use it. A new MouseWheel
        // event is then raised on the visual parent so an outer scroller can scroll. If the parent
        // is not a UIElement, the wheel turn is dropped.
        sv.PreviewMouseWheel += (s, e) =>
        {
            if (e.Handled) return;
            e.Handled = true;
            var olay = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            { RoutedEvent = UIElement.MouseWheelEvent, Source = s };
            (VisualTreeHelper.GetParent(sv) as UIElement)?.RaiseEvent(olay);
        };
        return sv;
    }

    /// <summary>Yapılacak satırı: solda sayaç rozeti, sağda metin; tüm satır
    /// tıklanır, üzerine gelince vurgulanır.</summary>
    public static Border YapilacakSatiri(string metin, long sayi, string renk, Action tikla)
    {
        var izgara = new Grid();
        // The count column is at least 46 wide, so the text column lines up across rows whose
        // badges differ in width.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 46 });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        var sayac = UiBuilder.Rozet(Formatting.SayiBicim(sayi), renk);
        sayac.Margin = new Thickness(0, 0, 10, 0);
        izgara.Children.Add(sayac);
        var yazi = UiBuilder.Yazi(metin, false, 13, false, true);
        yazi.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(yazi, 1);
        izgara.Children.Add(yazi);
        // The background is Transparent rather than null, so the whole row, including its padding
        // and gaps, receives mouse events for hover and click.
        var satir = new Border
        {
            Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent, Child = izgara, Cursor = System.Windows.Input.Cursors.Hand,
        };
        satir.MouseEnter += (_, _) => satir.SetResourceReference(Border.BackgroundProperty, "RowHoverBrush");
        satir.MouseLeave += (_, _) => satir.Background = Brushes.Transparent;
        // Marking the click handled stops parent elements from reacting to the same mouse-up.
        satir.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return satir;
    }

    /// <summary>"▲ %12,5" / "▼ %8,3" biçiminde göreli değişim rozeti — önceki dönemle
    /// kıyas. Önceki dönem sıfıra yakınsa rozet yok (null).</summary>
    public static TextBlock? Degisim(decimal a, decimal b)
    {
        // b is the earlier value. When |b| is below 0.01 no badge is made. Dividing by |b| keeps
        // the arrow following the sign of a − b even when b is negative: a 112.5, b 100 gives ▲
        // 12.5, and a −50, b −100 gives ▲ 50. No change counts as a rise.
        if (Math.Abs(b) < 0.01m) return null;
        var oran = (a - b) / Math.Abs(b) * 100m;
        var ok = oran >= 0 ? "▲" : "▼";
        var t = UiBuilder.Yazi($"{ok} %{Formatting.SayiKisa(Math.Abs(oran))}", muted: false, t: 11.5, kalin: true);
        t.SetResourceReference(TextBlock.ForegroundProperty, oran >= 0 ? "OkBrush" : "DangerBrush");
        t.Margin = new Thickness(6, 0, 0, 0);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>"13.218,50 TL ▲ %12,5" — sağa yaslı değer + renkli değişim rozeti
    /// aynı satırda.</summary>
    public static StackPanel DegerVeDegisim(string deger, decimal a, decimal b, bool kalin = false)
    {
        var yatay = new StackPanel { Orientation = Orientation.Horizontal };
        yatay.HorizontalAlignment = HorizontalAlignment.Right;
        var panel = yatay;
        var metin = UiBuilder.Yazi(deger, kalin: kalin);
        metin.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(metin);
        var rozet = Degisim(a, b);
        // When Degisim returns null, only the value text is shown.
        if (rozet != null) panel.Children.Add(rozet);
        return panel;
    }

    /// <summary>Oran çubuğu: sol dolum oranın payı (0–1 arasına sıkıştırılır),
    /// artıda yeşil, eksiде kırmızı.</summary>
    public static Border OranCubugu(double oran, bool arti, double yukseklik = 10)
    {
        var kap = new Border { Height = yukseklik, CornerRadius = new CornerRadius(yukseklik / 2), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
        kap.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        var izgara = new Grid();
        // The ratio is clamped to 0..1 and split into two star columns, fill and rest. For
        // example, 0.3 gives 0.3* and 0.7*, so the fill covers 30% of the width. The 0.0001 floor
        // keeps both weights positive at 0 and 1. A corner radius of half the height rounds both
        // ends.
        var ornek = Math.Clamp(oran, 0, 1);
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(Math.Max(0.0001, ornek), GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(Math.Max(0.0001, 1 - ornek), GridUnitType.Star) });
        var dolum = new Border { CornerRadius = new CornerRadius(yukseklik / 2) };
        dolum.SetResourceReference(Border.BackgroundProperty, arti ? "OkBrush" : "DangerBrush");
        izgara.Children.Add(dolum);
        kap.Child = izgara;
        return kap;
    }

    #endregion
}
