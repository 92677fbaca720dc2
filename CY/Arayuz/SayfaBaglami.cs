using System.Globalization;

namespace CY.Arayuz;

/// <summary>
/// What a page or report is drawn with: its parameters (from the anonymous object given to
/// Gezgin.Sayfa/Rapor, property name → text) and the record it was opened on ("v" and "id").
/// Holds no WPF type, so pages can be drawn through it wherever the host is.
/// </summary>
public sealed class SayfaBaglami
{
    readonly Action yenile;

    public SayfaBaglami(string ad, object? parametreler, Action yenile, string? varlik = null, long? id = null)
    {
        Ad = ad;
        this.yenile = yenile;
        foreach (var (k, v) in Oku(parametreler)) Parametreler[k] = v;
        if (varlik is not null) Parametreler["v"] = varlik;
        if (id is not null) Parametreler["id"] = id.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The page's or report's key.</summary>
    public string Ad { get; }
    public Dictionary<string, string> Parametreler { get; } = new();
    public string? Varlik => Al("v");
    public long? Id => long.TryParse(Al("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var d) ? d : null;
    public long AlTam(string ad) => long.TryParse(Al(ad), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 0;
    /// <summary>Draws the page again with the parameters as they are now.</summary>
    public void Yenile() => yenile();

    /// <summary>The public properties of an anonymous object (or a dictionary) as text.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Oku(object? parametreler)
    {
        switch (parametreler)
        {
            case null: yield break;
            case IEnumerable<KeyValuePair<string, string>> sozluk:
                foreach (var p in sozluk) yield return p;
                yield break;
        }
        foreach (var p in parametreler.GetType().GetProperties())
            if (p.GetValue(parametreler) is { } deger)
                yield return new(p.Name, Convert.ToString(deger, CultureInfo.InvariantCulture) ?? "");
    }
}
