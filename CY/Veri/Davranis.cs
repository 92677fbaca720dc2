/*
 * A registry that a sector fills by entity, document or report name, and that the framework
 * queries later. Registration either appends to a per-name list (defaults, virtual fields, save
 * and delete hooks, demos, tests) or replaces a single entry, so that the last registration wins
 * (row colour, detail panel, conditions, dashboard blocks, reports, pages, documents). The reading
 * side answers unregistered names with an empty list or null, and it treats a missing action or
 * document condition as true. Hooks and virtual fields run in the order they were registered,
 * because the lists keep that order.
 */
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>
/// The behaviour registry a sector fills in <see cref="ArayuzSektoru.Davranislar"/>: hooks,
/// virtual fields, row colours, panels, pages, reports, documents, demo data and self-tests.
/// UI results are typed object so that registering and running hooks never needs WPF.
/// </summary>
public sealed class Davranis
{
    /// <summary>
    /// The save hook gets the record being saved, a nullable earlier record, the application and a
    /// nullable list of line records, in that order.
    /// </summary>
    public delegate void KayitKancasi(Kayit yeni, Kayit? eski, Uygulama app, IReadOnlyList<Kayit>? kalemler);

    /// <summary>
    /// Several defaults for the same field are all kept, in registration order. Which one wins is
    /// left to the code that applies them.
    /// </summary>
    readonly Dictionary<string, List<(string Alan, Func<Uygulama, object?> Deger)>> varsayilanlar = new();
    readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> sanallar = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, string?>> satirRenkleri = new();
    /// <summary>
    /// Two dictionaries share this declaration. Before and after hooks for one entity live in
    /// separate lists.
    /// </summary>
    readonly Dictionary<string, List<KayitKancasi>> kaydetOnce = new(), kaydetSonra = new();
    readonly Dictionary<string, List<Action<Kayit, Uygulama>>> silOnce = new(), silSonra = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, object?>> detaylar = new();
    /// <summary>
    /// Keyed by entity and action number together, so the same number can carry different
    /// conditions on different entities. A second registration for the pair replaces the first.
    /// </summary>
    readonly Dictionary<(string, int), Func<Kayit, Uygulama, bool>> islemKosullari = new();
    /// <summary>
    /// A SortedDictionary, so PanoBloklari enumerates blocks in ascending block number whatever
    /// order they were registered in.
    /// </summary>
    readonly SortedDictionary<int, Func<Uygulama, object?>> pano = new();
    /// <summary>
    /// Reports and pages are separate maps, so a report and a page may share a name without
    /// replacing each other.
    /// </summary>
    readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object>> raporlar = new(), sayfalar = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, bool>> belgeKosullari = new();
    readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> belgeler = new();
    readonly List<Action<Uygulama>> demolar = new();
    readonly List<(string Ad, Action<Uygulama> Test)> testler = new();

    /// <summary>
    /// Creates the list on the first registration for a name, so later lookups only need
    /// TryGetValue.
    /// </summary>
    static void Ekle<T>(Dictionary<string, List<T>> d, string varlik, T deger)
    {
        if (!d.TryGetValue(varlik, out var liste)) d[varlik] = liste = new();
        liste.Add(deger);
    }

    /// <summary>
    /// Returns the stored list itself as IReadOnlyList, so later registrations show through it. An
    /// unknown name gets an empty collection, so callers can loop without null checks.
    /// </summary>
    static IReadOnlyList<T> Al<T>(Dictionary<string, List<T>> d, string varlik) =>
        d.TryGetValue(varlik, out var liste) ? liste : [];

    #region | Registration
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> deger) => Ekle(varsayilanlar, varlik, (alan, deger));
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesap) => Ekle(sanallar, varlik, (alan, hesap));
    /// <summary>
    /// One colour function per entity. Registering again replaces it.
    /// </summary>
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => satirRenkleri[varlik] = renk;
    public void KaydetOnce(string varlik, KayitKancasi kanca) => Ekle(kaydetOnce, varlik, kanca);
    public void KaydetSonra(string varlik, KayitKancasi kanca) => Ekle(kaydetSonra, varlik, kanca);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kanca) => Ekle(silOnce, varlik, kanca);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> kanca) => Ekle(silSonra, varlik, kanca);
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> panel) => detaylar[varlik] = panel;
    public void IslemKosulu(string varlik, int islem, Func<Kayit, Uygulama, bool> kosul) => islemKosullari[(varlik, islem)] = kosul;
    public void PanoOzel(int blok, Func<Uygulama, object?> ciz) => pano[blok] = ciz;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => raporlar[ad] = ciz;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => belgeKosullari[belge] = kosul;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => belgeler[belge] = yaz;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => sayfalar[ad] = ciz;
    public void Demo(Action<Uygulama> yukle) => demolar.Add(yukle);
    public void Test(string ad, Action<Uygulama> test) => testler.Add((ad, test));
    #endregion

    #region | What the framework reads
    public IReadOnlyList<(string Alan, Func<Uygulama, object?> Deger)> Varsayilanlar(string varlik) => Al(varsayilanlar, varlik);
    public IReadOnlyList<(string Alan, Func<Kayit, Uygulama, object?> Hesap)> Sanallar(string varlik) => Al(sanallar, varlik);
    public IReadOnlyList<KayitKancasi> KaydetOnceKancalari(string varlik) => Al(kaydetOnce, varlik);
    public IReadOnlyList<KayitKancasi> KaydetSonraKancalari(string varlik) => Al(kaydetSonra, varlik);
    public IReadOnlyList<Action<Kayit, Uygulama>> SilOnceKancalari(string varlik) => Al(silOnce, varlik);
    public IReadOnlyList<Action<Kayit, Uygulama>> SilSonraKancalari(string varlik) => Al(silSonra, varlik);
    /// <summary>
    /// Null when no colour function is registered for the entity.
    /// </summary>
    public string? SatirRengiHesapla(string varlik, Kayit k, Uygulama app) => satirRenkleri.TryGetValue(varlik, out var f) ? f(k, app) : null;
    public object? Detay(string varlik, Kayit k, Uygulama app) => detaylar.TryGetValue(varlik, out var f) ? f(k, app) : null;
    /// <summary>An action with no registered condition is always available.</summary>
    public bool IslemAcik(string varlik, int islem, Kayit k, Uygulama app) =>
        !islemKosullari.TryGetValue((varlik, islem), out var f) || f(k, app);
    /// <summary>
    /// Exposes the sorted dictionary itself, read-only by type.
    /// </summary>
    public IReadOnlyDictionary<int, Func<Uygulama, object?>> PanoBloklari => pano;
    public Func<Uygulama, SayfaBaglami, object>? RaporBul(string ad) => raporlar.GetValueOrDefault(ad);
    public Func<Uygulama, SayfaBaglami, object>? SayfaBul(string ad) => sayfalar.GetValueOrDefault(ad);
    /// <summary>A document with no registered condition is always available.</summary>
    public bool BelgeAcik(string belge, Kayit k, Uygulama app) =>
        !belgeKosullari.TryGetValue(belge, out var f) || f(k, app);
    public Action<BelgeYazici, Kayit, Uygulama>? BelgeBul(string belge) => belgeler.GetValueOrDefault(belge);
    /// <summary>
    /// Exposes the stored lists directly. Demos and tests come out in registration order.
    /// </summary>
    public IReadOnlyList<Action<Uygulama>> Demolar => demolar;
    public IReadOnlyList<(string Ad, Action<Uygulama> Test)> Testler => testler;
    #endregion
}
