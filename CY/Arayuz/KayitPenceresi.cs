using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// A record's card over the main window: its fields, the sector's panel, its child rows, and the
/// actions, documents, edit and delete the record allows. It redraws when records change.
/// </summary>
public sealed class KayitPenceresi : Window
{
    readonly AnaPencere ana;
    readonly VarlikTanimi v;
    // The panel may show other records (listings of a product, items of an order), so any change redraws it.
    readonly Action yenile;
    ScrollViewer? kaydirici;

    internal string Varlik { get; }
    internal long Id { get; }

    /// <summary>The window of k, a record of varlik the caller has just read.</summary>
    public KayitPenceresi(AnaPencere ana, string varlik, Kayit k)
    {
        this.ana = ana;
        Varlik = varlik;
        Id = k.Id;
        v = ana.App.Varlik(varlik);
        Owner = ana;
        Width = 980;
        Height = Math.Min(760, SystemParameters.WorkArea.Height);
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        yenile = AnaPencere.Ertele(Dispatcher, DispatcherPriority.Background, () =>
        {
            if (IsLoaded) Ciz();
        });
        Ciz(k);
        KayitIslemleri.Degisti += Degisti;
        Closed += (_, _) => KayitIslemleri.Degisti -= Degisti;
    }

    Uygulama App => ana.App;

    /// <summary>The singular title of an entity, else its plural one.</summary>
    internal static string Tekil(VarlikTanimi v) => v.Tekil is { Length: > 0 } t ? t : v.Baslik;

    void Degisti(string varlik, long id) => yenile();

    /// <summary>Draws the record; kayit is the record when the caller has just read it.</summary>
    void Ciz(Kayit? kayit = null)
    {
        // Deleted meanwhile (here or elsewhere): the card has nothing left to show.
        if ((kayit ?? App.Bul(Varlik, Id)) is not { } k)
        {
            Close();
            return;
        }
        var ad = App.GorunumAdi(Varlik, k);
        Title = $"{Tekil(v)} · {ad}";

        var dugmeler = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        void Dugme(Button b)
        {
            b.Margin = new Thickness(0, 0, 8, 8);
            dugmeler.Children.Add(b);
        }
        for (var i = 0; i < v.Islemler.Count; i++)
        {
            var islem = v.Islemler[i];
            if (App.Davranis.IslemAcik(Varlik, i, k, App))
                Dugme(UiBuilder.Buton(islem.Baslik, "ana", null, () => ana.SayfaAc(islem.Sayfa, islem.Parametreler, false, Varlik, Id)));
        }
        foreach (var b in App.Tanim.Belgeler.Where(b => b.Varlik == Varlik && App.Davranis.BelgeAcik(b.Anahtar, k, App)))
            Dugme(UiBuilder.Buton(b.Baslik, "ikincil", "yazdir", () => Gezgin.Yazdir(Varlik, Id, b.Anahtar)));
        if (App.Kimlik.Izin(Varlik, "yaz"))
        {
            if (FormPenceresi.Duzenlenebilir(v)) Dugme(UiBuilder.Buton("Düzenle", "ikincil", null, () => Gezgin.Duzenle(Varlik, Id)));
            Dugme(UiBuilder.Buton("Sil", "tehlike", null, () => { if (Sil(App, v, k)) Close(); }));
        }

        var ust = new Border { Padding = new Thickness(28, 18, 28, 10), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = UiBuilder.Dikey(2, UiBuilder.UstBaslik(Tekil(v)), UiBuilder.Baslik(ad, 2), dugmeler) };
        ust.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        ust.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        DockPanel.SetDock(ust, Dock.Top);

        var alanlar = v.Alanlar.Values.Where(a => a.Etiket.Length > 0 && App.Gorunur(Varlik, a, k))
            .Select(a => new KeyValuePair<string, object>(a.Etiket, Deger(a, k))).ToList();
        var govde = UiBuilder.Dikey(16, UiBuilder.Kart(UiBuilder.TanimListesi(alanlar, 2), "Bilgiler"));
        if (AnaPencere.Dene(() => App.Davranis.Detay(Varlik, k, App)) is UIElement ek) govde.Children.Add(UiBuilder.Kart(ek));
        if (v.Kalem is { } kalemAdi && App.Tanim.VarlikBul(kalemAdi) is { } kv) govde.Children.Add(UiBuilder.Kart(Kalemler(kv, k), kv.Baslik));

        kaydirici = UiBuilder.Kaydirici(govde, new Thickness(28, 20, 28, 28), kaydirici);
        Content = new DockPanel { Children = { ust, kaydirici } };
    }

    /// <summary>A field's value as shown: a choice with a colour as a badge, a file as a link that opens it.</summary>
    object Deger(AlanTanimi a, Kayit k)
    {
        var metin = App.Goster(Varlik, a.Ad, k[a.Ad]);
        if (metin.Length == 0) return "—";
        if (a.Renkler?.GetValueOrDefault(k.Metin(a.Ad)) is { } renk) return UiBuilder.Rozet(metin, renk, true);
        if (a.Tur == "dosya") return UiBuilder.Baglanti(Path.GetFileName(metin), () => Yazdirici.Ac(metin));
        return metin;
    }

    UIElement Kalemler(VarlikTanimi kv, Kayit k)
    {
        var alanlar = (kv.Liste.Count > 0 ? kv.Liste.Select(kv.Alan).OfType<AlanTanimi>() : kv.Kolonlar.Where(a => a.Ad != Varlik + "_id"))
            .Where(a => App.Gorunur(Varlik, a, k)).ToList();
        var satirlar = App.Kalemler(Varlik, Id);
        var goster = ListeGorunumu.Gosterici(App, kv.Ad);
        return UiBuilder.Tablo(
            alanlar.Select(a => new TabloSutunu(a.Etiket, FormPenceresi.Sayisal(a))),
            satirlar.Select(s => alanlar.Select(a => (object?)goster(a, s[a.Ad]))),
            null, null, "Kalem yok.");
    }

    /// <summary>Deletes after a confirmation, through the delete hooks; a refusal (Hata) is shown. True when deleted.</summary>
    internal static bool Sil(Uygulama app, VarlikTanimi v, Kayit k)
    {
        if (!Ileti.TehlikeliOnay($"\"{app.GorunumAdi(v.Ad, k)}\" kalıcı olarak silinecek. Devam edilsin mi?", Tekil(v) + " sil", "Sil"))
            return false;
        try
        {
            app.Sil(v.Ad, k.Id);
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return false;
        }
        app.Bildir("basari", Tekil(v) + " silindi.");
        return true;
    }
}
