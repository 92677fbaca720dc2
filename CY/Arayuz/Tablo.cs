using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>
/// A table column: header, right alignment (numbers and money), width as a grid length text
/// ("Auto", "46", "1.5*"), minimum width, and whether long text wraps in it.
/// </summary>
public sealed class TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", double minGenislik = 0, bool enIyiGenis = false)
{
    public string Baslik { get; } = baslik;
    public bool Sag { get; } = sag;
    public GridLength Genislik { get; } = (GridLength)new GridLengthConverter().ConvertFromInvariantString(genislik)!;
    public double MinGenislik { get; } = minGenislik;
    public bool Sar { get; } = enIyiGenis;
}

/// <summary>
/// A table drawn as one grid per row. Auto-width columns share their width across the rows through
/// shared size groups, star columns split the rest, so every row lines up while each row stays one
/// element that can be hovered and clicked.
/// </summary>
public sealed class TabloGorunumu : Border
{
    readonly IReadOnlyList<TabloSutunu> sutunlar;

    public TabloGorunumu(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplam, Action<int>? siraSec, string? bos)
    {
        this.sutunlar = sutunlar;
        var govde = new StackPanel();
        Grid.SetIsSharedSizeScope(govde, true);

        var baslik = Satir(sutunlar.Select(s => (object?)s.Baslik), SatirTuru.Baslik);
        baslik.CornerRadius = new CornerRadius(6);
        baslik.SetResourceReference(BackgroundProperty, "HeaderBrush");
        govde.Children.Add(baslik);

        var sayi = 0;
        foreach (var hucreler in satirlar)
        {
            var satir = Satir(hucreler, SatirTuru.Govde);
            satir.BorderThickness = new Thickness(0, 0, 0, 1);
            satir.SetResourceReference(BorderBrushProperty, "LineBrush");
            if (siraSec is not null) Tiklanir(satir, sayi, siraSec);
            govde.Children.Add(satir);
            sayi++;
        }

        if (sayi == 0 && !string.IsNullOrEmpty(bos))
        {
            var ileti = UiBuilder.Yazi(bos, true, 13, false, true);
            ileti.TextAlignment = TextAlignment.Center;
            ileti.Margin = new Thickness(12, 18, 12, 18);
            govde.Children.Add(ileti);
        }

        if (toplam is not null)
        {
            var satir = Satir(toplam, SatirTuru.Toplam);
            satir.BorderThickness = new Thickness(0, 1, 0, 0);
            satir.SetResourceReference(BorderBrushProperty, "LineStrongBrush");
            satir.SetResourceReference(BackgroundProperty, "HeaderBrush");
            govde.Children.Add(satir);
        }
        Child = govde;
    }

    enum SatirTuru { Baslik, Govde, Toplam }

    Border Satir(IEnumerable<object?> hucreler, SatirTuru tur)
    {
        var izgara = new Grid();
        for (var i = 0; i < sutunlar.Count; i++)
        {
            var s = sutunlar[i];
            var tanim = new ColumnDefinition { Width = s.Genislik, MinWidth = s.MinGenislik };
            // Star columns cannot share a size (WPF treats a shared star column as Auto); they line
            // up anyway because every row has the same width and the same shared Auto columns.
            if (!s.Genislik.IsStar) tanim.SharedSizeGroup = "s" + i.ToString(CultureInfo.InvariantCulture);
            izgara.ColumnDefinitions.Add(tanim);
        }
        var sira = 0;
        foreach (var deger in hucreler)
        {
            if (sira >= sutunlar.Count) break;
            var s = sutunlar[sira];
            if (Hucre(deger, s, tur) is { } icerik)
            {
                var kap = new Border
                {
                    Padding = new Thickness(10, tur == SatirTuru.Baslik ? 7 : 8, 10, tur == SatirTuru.Baslik ? 7 : 8),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = s.Sag ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                    Child = icerik,
                };
                Grid.SetColumn(kap, sira);
                izgara.Children.Add(kap);
            }
            sira++;
        }
        // A transparent background makes the whole row, gaps included, hit-testable.
        return new Border { Child = izgara, Background = Brushes.Transparent };
    }

    static UIElement? Hucre(object? deger, TabloSutunu s, SatirTuru tur)
    {
        switch (deger)
        {
            case null: return null;
            case UIElement e: return e;
        }
        var metin = Convert.ToString(deger, CultureInfo.InvariantCulture) ?? "";
        if (metin.Length == 0) return null;
        var t = tur == SatirTuru.Baslik
            ? UiBuilder.Yazi(metin, true, 12, true, s.Sar)
            : UiBuilder.Yazi(metin, false, 13, tur == SatirTuru.Toplam, s.Sar);
        if (s.Sag) t.TextAlignment = TextAlignment.Right;
        if (!s.Sar) t.ToolTip = metin;
        return t;
    }

    // The row reports its index on a click that started and ended on it, unless the click was on a
    // control of its own (a check box, text box or button in a cell), which keeps its own meaning.
    static void Tiklanir(Border satir, int sira, Action<int> siraSec)
    {
        satir.Cursor = Cursors.Hand;
        satir.MouseEnter += (_, _) => satir.SetResourceReference(BackgroundProperty, "RowHoverBrush");
        var basildi = false;
        satir.MouseLeave += (_, _) => { satir.Background = Brushes.Transparent; basildi = false; };
        satir.MouseLeftButtonDown += (_, e) => basildi = !Etkilesimli(e.OriginalSource as DependencyObject, satir);
        satir.MouseLeftButtonUp += (_, e) =>
        {
            if (!basildi || Etkilesimli(e.OriginalSource as DependencyObject, satir)) return;
            basildi = false;
            e.Handled = true;
            siraSec(sira);
        };
    }

    static bool Etkilesimli(DependencyObject? d, DependencyObject satir)
    {
        for (; d is not null && !ReferenceEquals(d, satir);
             d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is ButtonBase or TextBoxBase or Selector or DatePicker) return true;
        return false;
    }
}
