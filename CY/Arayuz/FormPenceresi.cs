using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The form of a record: the definition's editable fields by type, the child rows as an editable
/// grid, and saving through Kaydet, so hooks and validation run; a validation message is shown
/// under its field, any other refusal above the form.
/// </summary>
public sealed class FormPenceresi : Window
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly Uygulama app;
    readonly VarlikTanimi v;
    readonly long? id;
    readonly Dictionary<string, (Func<object?> Oku, TextBlock Hata)> alanlar = new();
    // The records a relation offers, read once per form (every child row offers the same ones).
    readonly Dictionary<string, List<SecimOgesi>> iliskiler = new();
    readonly Border genelHata = new() { Visibility = Visibility.Collapsed };
    Func<List<Kayit>>? kalemler;
    long? kaydedilen;

    /// <summary>Shows the form modally; the saved record's id, or null when it was not saved.</summary>
    internal static long? Ac(AnaPencere ana, string varlik, long? id, IEnumerable<KeyValuePair<string, string>> onDegerler)
    {
        if (!ana.App.Kimlik.Izin(varlik, "yaz"))
        {
            ana.App.Bildir("uyari", "Bu kaydı değiştirme yetkiniz yok.");
            return null;
        }
        var f = new FormPenceresi(ana.App, ana.App.Varlik(varlik), id, onDegerler) { Owner = Gezgin.Sahip };
        f.ShowDialog();
        return f.kaydedilen;
    }

    FormPenceresi(Uygulama app, VarlikTanimi v, long? id, IEnumerable<KeyValuePair<string, string>> onDegerler)
    {
        this.app = app;
        this.v = v;
        this.id = id;
        var k = id is { } n ? app.Bul(v.Ad, n) ?? throw new Hata("Kayıt bulunamadı; silinmiş olabilir.") : app.VarsayilanlarIle(v.Ad, new Kayit());
        foreach (var (ad, deger) in onDegerler)
            if (v.Alan(ad) is not null) k[ad] = deger;
        Title = id is null ? YeniBasligi(v) : $"{KayitPenceresi.Tekil(v)} · {app.GorunumAdi(v.Ad, k)}";

        var form = new List<(UIElement, AlanGenisligi)>();
        foreach (var a in v.Alanlar.Values.Where(a => Duzenlenir(v, a) && app.Gorunur(v.Ad, a, k)))
        {
            var (kutu, oku) = Kontrol(app, a, k[a.Ad], a.Etiket + (a.Zorunlu ? " *" : ""), iliskiler);
            var hata = UiBuilder.Yazi("", false, 12, false, true);
            hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            hata.Visibility = Visibility.Collapsed;
            alanlar[a.Ad] = (oku, hata);
            form.Add((UiBuilder.Dikey(4, kutu, hata), a.Tur == "uzun_metin" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
        }
        var govde = UiBuilder.Dikey(16, UiBuilder.Baslik(Title, 2), genelHata, UiBuilder.Kart(UiBuilder.Form([.. form])));
        if (v.Kalem is { } kalemAdi && app.Tanim.VarlikBul(kalemAdi) is { } kv)
            govde.Children.Add(UiBuilder.Kart(KalemIzgarasi(kv, id is { } n2 ? app.Kalemler(v.Ad, n2) : []), kv.Baslik));

        var vazgec = UiBuilder.Buton("Vazgeç", "ikincil", null, Close);
        vazgec.IsCancel = true;
        var kaydet = UiBuilder.Buton("Kaydet", "ana", "onay", Kaydet);
        kaydet.IsDefault = true;
        var dugmeler = UiBuilder.Yatay(8, vazgec, kaydet);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        var alt = new Border { Padding = new Thickness(24, 12, 24, 12), BorderThickness = new Thickness(0, 1, 0, 0), Child = dugmeler };
        alt.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        alt.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        DockPanel.SetDock(alt, Dock.Bottom);
        Content = new DockPanel { Children = { alt, UiBuilder.Kaydirici(govde, new Thickness(24, 20, 24, 24)) } };

        Width = v.Kalem is null ? 820 : 1040;
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
    }

    /// <summary>Fields the user types: not computed, not set by hooks, not the parent key of a child row.</summary>
    static bool Duzenlenir(VarlikTanimi v, AlanTanimi a) => !a.Sanal && !a.SaltOkunur && a.Ad != v.Ust + "_id";

    /// <summary>Whether a form has anything to edit: a history written only by hooks has not.</summary>
    internal static bool Duzenlenebilir(VarlikTanimi v) => v.Alanlar.Values.Any(a => Duzenlenir(v, a));

    internal static bool Sayisal(AlanTanimi a) => a.Tur is "tam" or "ondalik" or "para" or "oran";

    /// <summary>Fields that get a wider column in grids and lists.</summary>
    internal static bool Genis(AlanTanimi a) => a.Tur is "metin" or "uzun_metin" or "iliski";

    /// <summary>"Yeni ürün": the new-record form's title and the list's button.</summary>
    internal static string YeniBasligi(VarlikTanimi v) => "Yeni " + Formatting.TrKucuk(KayitPenceresi.Tekil(v));

    /// <summary>
    /// The input for a field by its type and the function that reads it back as Kaydet takes it;
    /// without a label it fits a grid cell. The settings page uses it too.
    /// </summary>
    internal static (FrameworkElement Kutu, Func<object?> Oku) Kontrol(Uygulama app, AlanTanimi a, object? deger, string? etiket,
        Dictionary<string, List<SecimOgesi>>? iliskiler = null)
    {
        switch (a.Tur)
        {
            case "tam" or "ondalik" or "para" or "oran":
                var sayi = UiBuilder.Sayi(etiket ?? "", Cevir.Bos(deger) ? null : Cevir.Ondalik(deger), a.Tur == "tam" ? 0 : 2,
                    a.Tur switch { "para" => "₺", "oran" => "%", _ => null });
                return (sayi, () => sayi.Deger is { } d ? a.Tur == "tam" ? decimal.ToInt64(decimal.Truncate(d)) : (object)d : null);
            case "tarih":
                var tarih = UiBuilder.Tarih(etiket, Cevir.Tarih(deger));
                return (tarih, () => tarih.Deger?.ToString("yyyy-MM-dd", Inv));
            case "tarih_saat":
                // A date picker would drop the time, so the time is typed; unreadable text goes on to validation.
                var zaman = UiBuilder.Metin(etiket, Cevir.Tarih(deger)?.ToString("dd.MM.yyyy HH:mm", Inv), "gg.aa.yyyy ss:dd");
                return (zaman, () => zaman.Deger.Trim() is { Length: > 0 } m ? Cevir.Tarih(m) is { } t ? t : (object)m : null);
            case "evet_hayir":
                var onay = UiBuilder.OnayKutusu(etiket ?? "", Cevir.Tam(deger) != 0);
                // Level with the boxes beside it, whose labels sit above them.
                if (etiket is not null) onay.Margin = new Thickness(0, 26, 0, 0);
                return (onay, () => onay.Deger ? 1L : 0L);
            case "secim":
                var secim = UiBuilder.Secim(etiket, a.Secenekler?.Select(s => new SecimOgesi(s.Key, s.Value)), Cevir.Metin(deger),
                    a.Zorunlu ? "Seçin…" : "—");
                return (secim, () => secim.SeciliDeger);
            case "iliski" when a.Iliski is { } hedef:
                List<SecimOgesi> Kayitlar() => app.Listele(hedef).Select(r => new SecimOgesi(r.Id.ToString(Inv), app.GorunumAdi(hedef, r))).ToList();
                var ogeler = iliskiler is null ? Kayitlar() : iliskiler.TryGetValue(hedef, out var l) ? l : iliskiler[hedef] = Kayitlar();
                var iliski = UiBuilder.Secim(etiket, ogeler, Cevir.Tam(deger) is > 0 and var n ? n.ToString(Inv) : null, a.Zorunlu ? "Seçin…" : "—");
                return (iliski, () => iliski.SeciliDeger is { } s ? long.Parse(s, Inv) : null);
            case "uzun_metin":
                var uzun = UiBuilder.UzunMetin(etiket, Cevir.Metin(deger), null, false, null);
                return (uzun, () => Dolu(uzun.Deger));
            case "dosya":
                var dosya = UiBuilder.Metin(etiket, Cevir.Metin(deger), "Dosya seçilmedi");
                var sec = UiBuilder.Buton("Seç", "ikincil", "klasor", () =>
                {
                    if (Ileti.DosyaSec("Tüm dosyalar (*.*)|*.*") is { } yol) dosya.Deger = yol;
                });
                sec.VerticalAlignment = VerticalAlignment.Bottom;
                sec.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(sec, Dock.Right);
                return (new DockPanel { Children = { sec, dosya } }, () => Dolu(dosya.Deger));
            default:
                var metin = UiBuilder.Metin(etiket, Cevir.Metin(deger));
                return (metin, () => Dolu(metin.Deger));
        }
    }

    static string? Dolu(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The child rows: a line of inputs per row, removable, and a button that adds one.</summary>
    UIElement KalemIzgarasi(VarlikTanimi kv, List<Kayit> mevcut)
    {
        var kolonlar = kv.Alanlar.Values.Where(a => Duzenlenir(kv, a)).ToList();
        Grid Satir()
        {
            var g = new Grid();
            foreach (var a in kolonlar)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Genis(a) ? 2.2 : 1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            return g;
        }
        var govde = new Yigin(6);
        var baslik = Satir();
        for (var i = 0; i < kolonlar.Count; i++)
        {
            var y = UiBuilder.Yazi(kolonlar[i].Etiket + (kolonlar[i].Zorunlu ? " *" : ""), true, 12, true);
            y.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(y, i);
            baslik.Children.Add(y);
        }
        govde.Children.Add(baslik);

        var satirlar = new List<(long Id, List<(string Ad, Func<object?> Oku)> Okuyucular)>();
        var ekle = UiBuilder.Buton("Satır ekle", "hayalet", "ekle", null);
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        void Ekle(Kayit k)
        {
            var g = Satir();
            var okuyucular = new List<(string, Func<object?>)>();
            for (var i = 0; i < kolonlar.Count; i++)
            {
                var (kutu, oku) = Kontrol(app, kolonlar[i], k[kolonlar[i].Ad], null, iliskiler);
                kutu.Margin = new Thickness(4, 0, 4, 0);
                kutu.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(kutu, i);
                g.Children.Add(kutu);
                okuyucular.Add((kolonlar[i].Ad, oku));
            }
            var satir = (k.Id, okuyucular);
            var sil = new Button { Content = Tema.Simge("kapat"), ToolTip = "Satırı sil", VerticalAlignment = VerticalAlignment.Center };
            sil.SetResourceReference(StyleProperty, "Buton.hayalet");
            sil.Click += (_, _) =>
            {
                satirlar.Remove(satir);
                govde.Children.Remove(g);
            };
            Grid.SetColumn(sil, kolonlar.Count);
            g.Children.Add(sil);
            satirlar.Add(satir);
            govde.Children.Insert(govde.Children.IndexOf(ekle), g);
        }
        ekle.Click += (_, _) => Ekle(app.VarsayilanlarIle(kv.Ad, new Kayit()));
        govde.Children.Add(ekle);
        foreach (var k in mevcut) Ekle(k);
        // A new record starts with one empty row to fill in.
        if (mevcut.Count == 0) Ekle(app.VarsayilanlarIle(kv.Ad, new Kayit()));

        // A row keeps its id, so Kaydet updates it rather than inserting it again.
        kalemler = () => satirlar.Select(s =>
        {
            var r = new Kayit();
            if (s.Id > 0) r["id"] = s.Id;
            foreach (var (ad, oku) in s.Okuyucular) r[ad] = oku();
            return r;
        }).ToList();
        return govde;
    }

    void Kaydet()
    {
        foreach (var (_, hata) in alanlar.Values) hata.Visibility = Visibility.Collapsed;
        genelHata.Visibility = Visibility.Collapsed;
        var kayit = new Kayit();
        foreach (var (ad, (oku, _)) in alanlar) kayit[ad] = oku();
        try
        {
            kaydedilen = app.Kaydet(v.Ad, kayit, id, kalemler?.Invoke());
            DialogResult = true;
        }
        catch (DogrulamaHatasi dh)
        {
            // Child-row messages carry their row number; they and any field not on the form go on top.
            var diger = new List<string>();
            foreach (var (alan, mesaj) in dh.Hatalar)
            {
                if (alanlar.TryGetValue(alan, out var a))
                {
                    a.Hata.Text = mesaj;
                    a.Hata.Visibility = Visibility.Visible;
                }
                else diger.Add(mesaj);
            }
            GenelHata(diger.Count > 0 ? string.Join(" ", diger) : "Kaydedilemedi: işaretli alanları düzeltin.");
        }
        catch (Hata h)
        {
            GenelHata(h.Message);
        }
    }

    void GenelHata(string mesaj)
    {
        genelHata.Child = UiBuilder.Uyari(mesaj, "hata");
        genelHata.Visibility = Visibility.Visible;
        genelHata.BringIntoView();
    }
}
