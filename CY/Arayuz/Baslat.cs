using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The program's start. No argument: the WPF program (start window, then the main window).
/// "--test": the sector's self-tests, headless. "--ekran &lt;folder&gt;": a PNG per screen scenario.
/// The headless path must never meet a WPF type, so every WPF use sits in <see cref="Kabuk"/>,
/// a class of its own that the JIT loads only when one of its methods runs.
/// </summary>
public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args) => args switch
    {
        ["--test", ..] => Testler(sektor),
        ["--ekran", var klasor, ..] => Kabuk.EkranlariKaydet(sektor, klasor),
        ["--ekran"] => Kullanim(),
        _ => Kabuk.ProgramiCalistir(sektor),
    };

    static int Kullanim()
    {
        Console.Error.WriteLine("Kullanım: --test | --ekran <klasör>");
        return 2;
    }

    /// <summary>Runs every registered test in order on one fresh company; returns the number failed.</summary>
    static int Testler(ArayuzSektoru sektor)
    {
        var klasor = GeciciKlasor(sektor, "test");
        var app = Uygulama.Ac(sektor, klasor);
        // A listener keeps hook notices off the console, so the output is one line per test.
        app.Bildirildi += (_, _) => { };
        int gecen = 0, kalan = 0;
        foreach (var (ad, test) in app.Davranis.Testler)
        {
            try
            {
                test(app);
                gecen++;
                Console.WriteLine("PASS " + ad);
            }
            catch (Exception e)
            {
                kalan++;
                Console.WriteLine($"FAIL {ad}: {e.Message.ReplaceLineEndings(" ")}");
            }
        }
        Console.WriteLine($"{gecen} passed, {kalan} failed");
        app.Dispose();
        try { Directory.Delete(klasor, true); }
        catch (IOException) { }
        return kalan;
    }

    internal static string GeciciKlasor(ArayuzSektoru sektor, string tur) =>
        Path.Combine(Path.GetTempPath(), $"{sektor.Marka.AsciiAd}-{tur}-{Guid.NewGuid():N}");

    /// <summary>The demo company's folder, beside the real company's data.</summary>
    internal static string DemoKlasoru(ArayuzSektoru sektor) => Path.Combine(Yollar.VarsayilanKlasor(sektor.Marka.AsciiAd), "Demo");

    const string DemoIsareti = "demo_yuklendi";

    /// <summary>Opens the demo company, filling it from the Demo registrations the first time.</summary>
    internal static Uygulama DemoAc(ArayuzSektoru sektor, string klasor)
    {
        var app = Uygulama.Ac(sektor, klasor);
        // One transaction with its mark, so a demo is either fully loaded or loaded again.
        if (app.Ayar(DemoIsareti) is not null) return app;
        app.Db.Islem(() =>
        {
            foreach (var yukle in app.Davranis.Demolar) yukle(app);
            if (app.Ayar("firma_adi") is null) app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
            app.AyarYaz(DemoIsareti, Formatting.Simdi());
        });
        return app;
    }
}

/// <summary>The WPF side of the start: the program itself and the screen pictures.</summary>
static class Kabuk
{
    static Application UygulamaKur(ArayuzSektoru sektor)
    {
        var uygulama = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        uygulama.Resources.MergedDictionaries.Add(Tema.Olustur(sektor.Marka.Renk));
        return uygulama;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int ProgramiCalistir(ArayuzSektoru sektor)
    {
        var uygulama = UygulamaKur(sektor);
        // A Hata thrown by a button of a page is a message for the user, not a crash.
        uygulama.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;
            var mesaj = e.Exception is Hata h ? h.Message : $"Beklenmeyen hata: {e.Exception.Message}";
            if (Gezgin.Pencere is { } ana) ana.Bildirim("hata", mesaj);
            else MessageBox.Show(mesaj, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
        };
        // Signing out closes the main window and shows the sign-in of the same company again.
        Uygulama? acik = null;
        while (true)
        {
            var giris = new GirisPenceresi(sektor, acik);
            if (giris.ShowDialog() != true || giris.Acilan is not { } app) return 0;
            var pencere = new AnaPencere(app);
            uygulama.MainWindow = pencere;
            pencere.ShowDialog();
            if (!pencere.OturumKapandi) return 0;
            acik = app;
        }
    }

    /// <summary>Loads the demo into a temporary company and saves each scenario's screen as a PNG.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int EkranlariKaydet(ArayuzSektoru sektor, string klasor)
    {
        UygulamaKur(sektor);
        var gecici = Baslat.GeciciKlasor(sektor, "ekran");
        var app = Baslat.DemoAc(sektor, gecici);
        Directory.CreateDirectory(klasor);
        // Off screen, but a real window, so Loaded handlers and layout run as for a user.
        var pencere = new AnaPencere(app)
        {
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = 0,
            Width = 1440, Height = 900, ShowInTaskbar = false, ShowActivated = false,
        };
        pencere.Show();
        var hatali = 0;
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            try
            {
                if (!s.Rota.StartsWith("s:", StringComparison.Ordinal) || app.Davranis.SayfaBul(s.Rota[2..]) is null)
                    throw new Hata("Bilinmeyen rota: " + s.Rota);
                pencere.SayfaAc(s.Rota[2..], s.Parametreler, false);
                // Twice: a redraw the page asks for while loading is queued behind the first pass.
                Bekle();
                Bekle();
                var yol = Path.Combine(klasor, BelgeBicim.GuvenliDosyaAdi(s.Ad) + ".png");
                PngKaydet((FrameworkElement)pencere.Content, yol);
                Console.WriteLine("OK " + s.Ad);
            }
            catch (Exception e)
            {
                hatali++;
                Console.WriteLine($"FAIL {s.Ad}: {e.Message}");
            }
        }
        pencere.Close();
        app.Dispose();
        try { Directory.Delete(gecici, true); }
        catch (IOException) { }
        return hatali;
    }

    // Runs everything queued on the dispatcher down to idle priority: layout, render, deferred redraws.
    static void Bekle() => Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));

    static void PngKaydet(FrameworkElement e, string yol)
    {
        int en = (int)Math.Ceiling(e.ActualWidth), boy = (int)Math.Ceiling(e.ActualHeight);
        // Drawn through a brush, so the element's offset inside the window does not shift the picture.
        var cizim = new DrawingVisual();
        using (var dc = cizim.RenderOpen()) dc.DrawRectangle(new VisualBrush(e), null, new Rect(0, 0, en, boy));
        var resim = new RenderTargetBitmap(en, boy, 96, 96, PixelFormats.Pbgra32);
        resim.Render(cizim);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var akis = File.Create(yol);
        kodlayici.Save(akis);
    }
}
