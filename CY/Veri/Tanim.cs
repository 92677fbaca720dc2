using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CY.Veri;

/// <summary>
/// The application definition: entities with their fields, choices and colours, the documents,
/// reports and pages, the roles and the settings. A sector ships it as the embedded resource
/// "Tanim.json" in its own assembly; JSON names are the property names in snake_case.
/// </summary>
public sealed class Tanim
{
    public string Ad { get; init; } = "";
    public Dictionary<string, VarlikTanimi> Varliklar { get; init; } = new();
    public List<BelgeTanimi> Belgeler { get; init; } = new();
    public List<SayfaTanimi> Raporlar { get; init; } = new();
    public List<SayfaTanimi> Sayfalar { get; init; } = new();
    public Dictionary<string, RolTanimi> Roller { get; init; } = new();
    /// <summary>Sector settings, read with SektorAyar…; shown under "Ayarlar › Program ayarları".</summary>
    public List<AyarTanimi> Ayarlar { get; init; } = new();
    /// <summary>Company settings, read with Ayar; shown on the same settings page.</summary>
    public List<AyarTanimi> FirmaAyarlari { get; init; } = new();

    static readonly JsonSerializerOptions Secenekler = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>Reads "Tanim.json" embedded in the sector's assembly.</summary>
    public static Tanim Oku(Assembly assembly)
    {
        var ad = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Tanim.json", StringComparison.Ordinal))
            ?? throw new Hata($"{assembly.GetName().Name} içinde Tanim.json yok.");
        using var akis = assembly.GetManifestResourceStream(ad)!;
        return Oku(akis);
    }

    public static Tanim Oku(Stream json)
    {
        var tanim = JsonSerializer.Deserialize<Tanim>(json, Secenekler) ?? throw new Hata("Tanım okunamadı.");
        foreach (var (ad, v) in tanim.Varliklar)
        {
            v.Ad = ad;
            foreach (var (alanAdi, a) in v.Alanlar) a.Ad = alanAdi;
        }
        return tanim;
    }

    public VarlikTanimi? VarlikBul(string ad) => Varliklar.GetValueOrDefault(ad);
}

/// <summary>One entity (table). A child table "x_kalem" names its parent in <see cref="Ust"/>.</summary>
public sealed class VarlikTanimi
{
    [JsonIgnore] public string Ad { get; internal set; } = "";
    /// <summary>Plural title for menus and lists.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Singular title for forms and detail windows.</summary>
    public string Tekil { get; init; } = "";
    /// <summary>Menu group; null keeps the entity out of the menu (child tables).</summary>
    public string? Menu { get; init; }
    /// <summary>Fields joined with " · " make the display name (GorunumAdi).</summary>
    public List<string> Gorunum { get; init; } = new();
    /// <summary>List columns, in order.</summary>
    public List<string> Liste { get; init; } = new();
    /// <summary>Default ORDER BY of lists, e.g. "siparis_tarihi DESC".</summary>
    public string? Siralama { get; init; }
    /// <summary>The parent entity of a child table (its key column is "&lt;ust&gt;_id").</summary>
    public string? Ust { get; init; }
    /// <summary>The child table of a parent, e.g. "siparis_kalem".</summary>
    public string? Kalem { get; init; }
    /// <summary>Fields in form order. Sanal fields have no column.</summary>
    public Dictionary<string, AlanTanimi> Alanlar { get; init; } = new();
    /// <summary>Actions by index; each opens a page on the record.</summary>
    public List<IslemTanimi> Islemler { get; init; } = new();

    public AlanTanimi? Alan(string ad) => Alanlar.GetValueOrDefault(ad);
    public IEnumerable<AlanTanimi> Kolonlar => Alanlar.Values.Where(a => !a.Sanal);
}

/// <summary>
/// A field. Tur is one of: metin, uzun_metin, tam, ondalik, para, oran, tarih, tarih_saat,
/// evet_hayir, secim, iliski (with <see cref="Iliski"/>), dosya.
/// </summary>
public sealed class AlanTanimi
{
    [JsonIgnore] public string Ad { get; internal set; } = "";
    public string Etiket { get; init; } = "";
    public string Tur { get; init; } = "metin";
    public bool Zorunlu { get; init; }
    /// <summary>Set by hooks or the program, shown but not edited in forms.</summary>
    public bool SaltOkunur { get; init; }
    /// <summary>Computed by a Sanal registration; no column.</summary>
    public bool Sanal { get; init; }
    /// <summary>Choice code → label.</summary>
    public Dictionary<string, string>? Secenekler { get; init; }
    /// <summary>Choice code → colour name (yesil, kirmizi, sari, gri, mavi, turuncu, turkuaz, mor).</summary>
    public Dictionary<string, string>? Renkler { get; init; }
    /// <summary>The entity a "iliski" field points at.</summary>
    public string? Iliski { get; init; }
    /// <summary>A Sanal flag of the entity ("kar_gorunur", "kvkk_gorunur"): the field is shown only where it is "1".</summary>
    public string? Gorunurluk { get; init; }
    /// <summary>Default for new records (number, text or bool).</summary>
    public JsonElement? Varsayilan { get; init; }
    /// <summary>
    /// A field the definition computes: SQL over the row as written, stored on every save (the
    /// child rows' first, so the record's can sum them). Naming the field itself keeps a value.
    /// </summary>
    public string? Formul { get; init; }

    /// <summary>The SQLite column type: money, rates and decimals REAL, whole numbers INTEGER, the rest TEXT.</summary>
    public string SqlTuru => Tur switch
    {
        "tam" or "evet_hayir" or "iliski" => "INTEGER",
        "ondalik" or "para" or "oran" => "REAL",
        _ => "TEXT",
    };
}

/// <summary>An action of an entity: a page opened on the record (SayfaBaglami.Varlik/Id).</summary>
public sealed record IslemTanimi(string Baslik, string Sayfa, Dictionary<string, string>? Parametreler = null);

/// <summary>A printable document of an entity's record.</summary>
public sealed record BelgeTanimi(string Anahtar, string Varlik, string Baslik);

/// <summary>A report or page with its menu group; with roles, only they (and the administrator) open it.</summary>
public sealed record SayfaTanimi(string Anahtar, string Baslik, string? Menu = null, List<string>? Roller = null);

/// <summary>A role: the administrator may do all; others read and write the listed entities.</summary>
public sealed record RolTanimi(string Baslik, bool Yonetici = false, List<string>? Oku = null, List<string>? Yaz = null);

/// <summary>A setting. Tur: metin, tam, ondalik, evet_hayir.</summary>
public sealed record AyarTanimi(string Anahtar, string Etiket, string Tur = "metin", JsonElement? Varsayilan = null, string? Aciklama = null);
