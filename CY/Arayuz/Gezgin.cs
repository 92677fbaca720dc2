using System.Windows;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Navigation the pages call: it talks to the open main window. Parameters come as an anonymous
/// object whose property names are the keys (list filters, page parameters, form presets).
/// </summary>
public static class Gezgin
{
    internal static AnaPencere? Pencere { get; set; }

    static AnaPencere Ana => Pencere ?? throw new InvalidOperationException("Ana pencere açık değil.");

    /// <summary>The record's window, with its panel, actions and documents.</summary>
    public static void Ac(string varlik, long id) => Ana.KayitAc(varlik, id);

    /// <summary>The entity's list, filtered by field = value.</summary>
    public static void Liste(string varlik, object? filtre = null) => Ana.ListeAc(varlik, SayfaBaglami.Oku(filtre).ToList());

    public static void Sayfa(string ad, object? parametreler = null) => Ana.SayfaAc(ad, parametreler, false);

    public static void Rapor(string ad, object? parametreler = null) => Ana.SayfaAc(ad, parametreler, true);

    /// <summary>The form for a new record with the given fields preset; the saved record opens.</summary>
    public static void YeniKayit(string varlik, object? varsayilanlar = null)
    {
        if (FormPenceresi.Ac(Ana, varlik, null, SayfaBaglami.Oku(varsayilanlar)) is { } id) Ac(varlik, id);
    }

    /// <summary>The edit form; true when it was saved.</summary>
    public static bool Duzenle(string varlik, long id) => FormPenceresi.Ac(Ana, varlik, id, []) is not null;

    /// <summary>Writes the record's document to a PDF in the documents folder and opens it.</summary>
    public static void Yazdir(string varlik, long id, string belge)
    {
        var app = Ana.App;
        var tanim = app.Tanim.Belgeler.FirstOrDefault(b => b.Anahtar == belge);
        var yaz = app.Davranis.BelgeBul(belge);
        var k = app.Bul(varlik, id);
        if (tanim is null || yaz is null || k is null)
        {
            app.Bildir("hata", "Belge ya da kayıt bulunamadı.");
            return;
        }
        if (!app.Davranis.BelgeAcik(belge, k, app))
        {
            app.Bildir("uyari", $"{tanim.Baslik} bu kayıt için hazırlanamaz.");
            return;
        }
        var ad = app.GorunumAdi(varlik, k);
        var y = BelgeServisi.Yazici(app, tanim.Baslik, ad, null, Saat.Bugun);
        yaz(y, k, app);
        DisaAktar.Pdf(app, y, $"{tanim.Baslik} {ad} {Saat.Simdi:yyyyMMdd-HHmmss}");
    }

    /// <summary>The window a dialog belongs to: the active one, else the main window.</summary>
    internal static Window Sahip => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Ana;
}
