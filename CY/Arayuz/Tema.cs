using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>
/// The theme: brushes under the keys the screens name with SetResourceReference, the button styles
/// ("Buton.ana", "Buton.ikincil", "Buton.hayalet", "Buton.tehlike", "Buton.baglanti"), the colour
/// names of badges and row tints, and the icon glyphs. The start merges <see cref="Olustur"/> into
/// the application's resources once.
/// </summary>
public static class Tema
{
    #region | Colours

    static Color vurgu = Hex("#047857");

    // Colour name → (strong colour for text and bars, light colour for backgrounds).
    static readonly Dictionary<string, (Color Koyu, Color Acik)> Palet = new()
    {
        ["kirmizi"] = (Hex("#DC2626"), Hex("#FEE2E2")),
        ["sari"] = (Hex("#B45309"), Hex("#FEF3C7")),
        ["gri"] = (Hex("#4B5563"), Hex("#F3F4F6")),
        ["yesil"] = (Hex("#15803D"), Hex("#DCFCE7")),
        ["mavi"] = (Hex("#1D4ED8"), Hex("#DBEAFE")),
        ["turuncu"] = (Hex("#C2410C"), Hex("#FFEDD5")),
        ["turkuaz"] = (Hex("#0F766E"), Hex("#CCFBF1")),
        ["mor"] = (Hex("#7C3AED"), Hex("#EDE9FE")),
    };

    static (Color Koyu, Color Acik) Cift(string? ad) =>
        ad == "ana" ? (vurgu, Karistir(vurgu, Colors.White, 0.88))
        : ad is not null && Palet.TryGetValue(ad, out var c) ? c : Palet["gri"];

    /// <summary>The strong brush of a colour name ("ana" is the accent); unknown names are grey.</summary>
    public static SolidColorBrush Renk(string? ad) => Firca(Cift(ad).Koyu);

    /// <summary>The light background brush of a colour name, for badges, icon tiles and row tints.</summary>
    public static SolidColorBrush Zemin(string? ad) => Firca(Cift(ad).Acik);

    static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    static Color Coz(string? hex, Color yedek)
    {
        try { return string.IsNullOrWhiteSpace(hex) ? yedek : Hex(hex); }
        catch (FormatException) { return yedek; }
    }

    static Color Karistir(Color a, Color b, double oran) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * oran), (byte)(a.G + (b.G - a.G) * oran), (byte)(a.B + (b.B - a.B) * oran));

    static SolidColorBrush Firca(Color c)
    {
        var f = new SolidColorBrush(c);
        f.Freeze();
        return f;
    }

    #endregion

    #region | Resources

    /// <summary>Builds the theme with the brand's accent colour ("#rrggbb").</summary>
    public static ResourceDictionary Olustur(string vurguRengi)
    {
        vurgu = Coz(vurguRengi, vurgu);
        var d = new ResourceDictionary();
        void Ekle(string anahtar, string hex) => d[anahtar] = Firca(Hex(hex));
        d["AccentBrush"] = Firca(vurgu);
        d["AccentLightBrush"] = Firca(Karistir(vurgu, Colors.White, 0.88));
        Ekle("TextBrush", "#1F2937");
        Ekle("MutedBrush", "#6B7280");
        Ekle("LineBrush", "#E5E7EB");
        Ekle("LineStrongBrush", "#CBD5E1");
        Ekle("HeaderBrush", "#F3F4F6");
        Ekle("BackgroundBrush", "#F6F7F9");
        Ekle("CardBrush", "#FFFFFF");
        d["RowHoverBrush"] = Firca(Karistir(vurgu, Colors.White, 0.93));
        Ekle("DangerBrush", "#DC2626");
        Ekle("DangerLightBrush", "#FEE2E2");
        Ekle("OkBrush", "#16A34A");
        Ekle("OkLightBrush", "#DCFCE7");
        Ekle("InfoLightBrush", "#DBEAFE");
        d["MonoFont"] = new FontFamily("Cascadia Mono, Consolas, Courier New");

        var beyaz = Firca(Colors.White);
        var seffaf = Firca(Colors.Transparent);
        var cizgi = (Brush)d["LineStrongBrush"];
        d["Buton.ana"] = ButonStili(Firca(vurgu), beyaz, Firca(vurgu), Firca(Karistir(vurgu, Colors.Black, 0.15)));
        d["Buton.ikincil"] = ButonStili((Brush)d["CardBrush"], (Brush)d["TextBrush"], cizgi, (Brush)d["HeaderBrush"]);
        d["Buton.hayalet"] = ButonStili(seffaf, Firca(vurgu), seffaf, (Brush)d["AccentLightBrush"]);
        d["Buton.tehlike"] = ButonStili(Firca(Hex("#DC2626")), beyaz, Firca(Hex("#DC2626")), Firca(Hex("#B91C1C")));
        d["Buton.baglanti"] = ButonStili(seffaf, Firca(vurgu), seffaf, seffaf, new Thickness(0));
        return d;
    }

    // One template for every button: a rounded border around the content. The style's triggers
    // colour it on hover and fade it when disabled.
    static Style ButonStili(Brush zemin, Brush yazi, Brush cerceve, Brush uzerinde, Thickness? dolgu = null)
    {
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        kenar.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kenar.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kenar.AppendChild(icerik);

        var stil = new Style(typeof(Button));
        stil.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = kenar }));
        stil.Setters.Add(new Setter(Control.BackgroundProperty, zemin));
        stil.Setters.Add(new Setter(Control.ForegroundProperty, yazi));
        stil.Setters.Add(new Setter(Control.BorderBrushProperty, cerceve));
        stil.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        stil.Setters.Add(new Setter(Control.PaddingProperty, dolgu ?? new Thickness(14, 7, 14, 7)));
        stil.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        stil.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        stil.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        var ustunde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        ustunde.Setters.Add(new Setter(Control.BackgroundProperty, uzerinde));
        stil.Triggers.Add(ustunde);
        var kapali = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        kapali.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        stil.Triggers.Add(kapali);
        return stil;
    }

    #endregion

    #region | Icons

    /// <summary>The icon font: Windows 11's, then Windows 10's; text symbols fall back to Segoe UI Symbol.</summary>
    public static readonly FontFamily SimgeYazisi = new("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI Symbol");

    // Icon name → glyph (MDL2 code points, or a plain symbol where the font has no fitting glyph).
    static readonly Dictionary<string, string> Simgeler = new()
    {
        ["alisveris"] = "\uE719", ["ara"] = "\uE721", ["arsiv"] = "\U0001F5C4", ["artis"] = "\u2197",
        ["belge"] = "\uE8A5", ["bilgi"] = "\uE946", ["cuzdan"] = "\uE8C7", ["depo"] = "\uE8F1",
        ["ekle"] = "\uE710", ["etiket"] = "\uE8EC", ["filtre"] = "\uE71C", ["fis"] = "\uE7C3",
        ["geri"] = "\uE72B", ["gonder"] = "\uE724", ["grafik"] = "\uE9D2", ["hedef"] = "\u25CE",
        ["hesap"] = "\uE8EF", ["indir"] = "\uE896", ["kamyon"] = "\U0001F69A", ["kapat"] = "\uE711",
        ["katman"] = "\uE81E", ["kilit"] = "\uE72E", ["klasor"] = "\uE8B7", ["kutu"] = "\uE7B8",
        ["liste"] = "\uE8FD", ["onay"] = "\uE930", ["para"] = "\u20BA", ["saat"] = "\uE823",
        ["sepet"] = "\uE7BF", ["terazi"] = "\u2696", ["tik"] = "\uE73E", ["uyari"] = "\uE7BA",
        ["yazdir"] = "\uE749", ["yukle"] = "\uE898", ["yuzde"] = "%",
    };

    /// <summary>The glyph of an icon name as a text element in the icon font; an unknown name draws a dot.</summary>
    public static TextBlock Simge(string ad, double boyut = 14) => new()
    {
        Text = Simgeler.TryGetValue(ad, out var g) ? g : "\u2022",
        FontFamily = SimgeYazisi,
        FontSize = boyut,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    #endregion
}
