using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>How much of a form row a field takes.</summary>
public enum AlanGenisligi { Tam, Yarim, UcteBir, UcteIki, Ceyrek }

/// <summary>A choice: the stored value and the label shown.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>The shared look of the input fields: an optional label above, an optional note below.</summary>
static class AlanCercevesi
{
    public static Yigin Olustur(string? etiket, UIElement girdi, string? aciklama = null, bool zorunlu = false)
    {
        var yigin = new Yigin(5);
        if (!string.IsNullOrEmpty(etiket))
        {
            var t = UiBuilder.Yazi(etiket, false, 12.5, true, true);
            if (zorunlu)
            {
                var yildiz = new Run(" *");
                yildiz.SetResourceReference(TextElement.ForegroundProperty, "DangerBrush");
                t.Inlines.Add(yildiz);
            }
            yigin.Children.Add(t);
        }
        yigin.Children.Add(girdi);
        if (!string.IsNullOrEmpty(aciklama)) yigin.Children.Add(UiBuilder.Ipucu(aciklama));
        return yigin;
    }

    public static T Bicimle<T>(T kutu) where T : Control
    {
        kutu.FontSize = 13;
        kutu.MinHeight = 34;
        kutu.VerticalContentAlignment = VerticalAlignment.Center;
        kutu.SetResourceReference(Control.BorderBrushProperty, "LineStrongBrush");
        kutu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return kutu;
    }
}

/// <summary>A text box, one line or several, with a grey hint shown while it is empty.</summary>
public sealed class MetinAlani : UserControl
{
    public TextBox Kutu { get; }

    public MetinAlani(string? etiket, string? deger, string? ipucu, bool cokSatir = false, bool zorunlu = false, string? aciklama = null)
    {
        Kutu = AlanCercevesi.Bicimle(new TextBox { Text = deger ?? "", Padding = new Thickness(6, 4, 6, 4) });
        if (cokSatir)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.VerticalContentAlignment = VerticalAlignment.Top;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Kutu.MinHeight = 60;
        }
        UIElement girdi = Kutu;
        if (!string.IsNullOrEmpty(ipucu))
        {
            var ipucuYazi = UiBuilder.Yazi(ipucu, true, 13);
            ipucuYazi.IsHitTestVisible = false;
            ipucuYazi.Margin = new Thickness(10, cokSatir ? 6 : 0, 10, 0);
            ipucuYazi.VerticalAlignment = cokSatir ? VerticalAlignment.Top : VerticalAlignment.Center;
            void Goster() => ipucuYazi.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Kutu.TextChanged += (_, _) => Goster();
            Goster();
            girdi = new Grid { Children = { Kutu, ipucuYazi } };
        }
        Content = AlanCercevesi.Olustur(etiket, girdi, aciklama, zorunlu);
    }

    public string Deger
    {
        get => Kutu.Text;
        set => Kutu.Text = value ?? "";
    }
}

/// <summary>A drop-down of choices; an empty entry first when <c>bosEtiket</c> is given.</summary>
public sealed class SecimAlani : UserControl
{
    readonly ComboBox kutu;

    /// <summary>Raised when the user picks another entry (not while the field is being filled).</summary>
    public event EventHandler? Degisti;

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket)
    {
        var ogeler = secenekler.ToList();
        if (bosEtiket is not null) ogeler.Insert(0, new SecimOgesi("", bosEtiket));
        kutu = AlanCercevesi.Bicimle(new ComboBox { ItemsSource = ogeler, DisplayMemberPath = nameof(SecimOgesi.Etiket), Padding = new Thickness(8, 4, 8, 4) });
        kutu.SelectedItem = ogeler.FirstOrDefault(o => o.Deger == (secili ?? "")) ?? (bosEtiket is not null ? ogeler[0] : null);
        // Subscribed after the first selection, so filling the field raises nothing.
        kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Content = AlanCercevesi.Olustur(etiket, kutu);
    }

    /// <summary>The chosen value; null when nothing or the empty entry is chosen.</summary>
    public string? SeciliDeger => (kutu.SelectedItem as SecimOgesi)?.Deger is { Length: > 0 } d ? d : null;
}

/// <summary>A date picker; the value is the date alone.</summary>
public sealed class TarihAlani : UserControl
{
    readonly DatePicker secici;

    public TarihAlani(string? etiket, DateTime? deger)
    {
        secici = AlanCercevesi.Bicimle(new DatePicker { SelectedDate = deger?.Date });
        Content = AlanCercevesi.Olustur(etiket, secici);
    }

    public DateTime? Deger => secici.SelectedDate?.Date;
}

/// <summary>A number box with a unit after it; the text is read the way users write numbers here ("12,5").</summary>
public sealed class SayiAlani : UserControl
{
    readonly TextBox kutu;
    readonly int ondalik;

    public SayiAlani(string etiket, decimal? deger, int ondalik, string? birim)
    {
        this.ondalik = ondalik;
        kutu = AlanCercevesi.Bicimle(new TextBox
        {
            Text = deger is { } d ? Formatting.SayiKisa(d, ondalik) : "",
            TextAlignment = TextAlignment.Right,
            Padding = new Thickness(6, 4, 6, 4),
        });
        UIElement girdi = kutu;
        if (!string.IsNullOrEmpty(birim))
        {
            var birimYazi = UiBuilder.Yazi(birim, true, 13);
            birimYazi.Margin = new Thickness(8, 0, 2, 0);
            var izgara = new Grid();
            izgara.ColumnDefinitions.Add(new ColumnDefinition());
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(birimYazi, 1);
            izgara.Children.Add(kutu);
            izgara.Children.Add(birimYazi);
            girdi = izgara;
        }
        Content = AlanCercevesi.Olustur(etiket, girdi);
    }

    /// <summary>The number typed, to the box's decimals; null when the box is empty or holds no number.</summary>
    public decimal? Deger => Formatting.SayiCoz(kutu.Text, ondalik);
}

/// <summary>A check box with its label.</summary>
public sealed class OnayAlani : UserControl
{
    readonly CheckBox kutu;

    public OnayAlani(string etiket, bool deger)
    {
        kutu = new CheckBox { Content = etiket, IsChecked = deger, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
        kutu.SetResourceReference(ForegroundProperty, "TextBrush");
        Content = kutu;
    }

    public bool Deger => kutu.IsChecked == true;
}
