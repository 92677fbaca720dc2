using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CY.Arayuz;

/// <summary>Modal questions and the file picker, owned by the window the user is working in.</summary>
public static class Ileti
{
    /// <summary>Asks a yes/no question; true when the user chose <c>evet</c>.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir) => Soru(mesaj, baslik, evet, hayir, "ana");

    /// <summary>Asks before a step that cannot be undone; the confirm button is red and Enter does not press it.</summary>
    public static bool TehlikeliOnay(string mesaj, string baslik, string onay) => Soru(mesaj, baslik, onay, "Vazgeç", "tehlike");

    /// <summary>Picks a file to open with a Win32 filter ("Ad (*.x)|*.x|…"); null when cancelled.</summary>
    public static string? DosyaSec(string suzgec)
    {
        var pencere = new OpenFileDialog { Filter = suzgec, CheckFileExists = true };
        var sahip = Sahip();
        return (sahip is null ? pencere.ShowDialog() : pencere.ShowDialog(sahip)) == true ? pencere.FileName : null;
    }

    static bool Soru(string mesaj, string baslik, string evet, string hayir, string stil)
    {
        var sahip = Sahip();
        var pencere = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Owner = sahip,
            WindowStartupLocation = sahip is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        pencere.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        var sonuc = false;
        var tamam = UiBuilder.Buton(evet, stil, null, () => { sonuc = true; pencere.Close(); });
        var vazgec = UiBuilder.Buton(hayir, "ikincil", null, pencere.Close);
        vazgec.IsCancel = true;
        // A dangerous step is never the default: Enter presses "Vazgeç", which also has the focus.
        if (stil == "tehlike") vazgec.IsDefault = true;
        else tamam.IsDefault = true;
        pencere.Loaded += (_, _) => (stil == "tehlike" ? vazgec : tamam).Focus();

        var yazi = UiBuilder.Yazi(mesaj, false, 13.5, false, true);
        yazi.MaxWidth = 440;
        var dugmeler = UiBuilder.Yatay(8, vazgec, tamam);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        pencere.Content = new Border { Padding = new Thickness(22, 20, 22, 18), Child = UiBuilder.Dikey(20, yazi, dugmeler) };
        pencere.ShowDialog();
        return sonuc;
    }

    // The active window, or else any window on screen; a window that was never shown cannot own a dialog.
    static Window? Sahip()
    {
        var pencereler = Application.Current?.Windows.OfType<Window>().ToList() ?? [];
        return pencereler.FirstOrDefault(w => w.IsActive) ?? pencereler.FirstOrDefault(w => w.IsVisible);
    }
}
