using System.Collections;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>A record: field → value. A missing field reads as null, never throws.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var d) ? d : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    /// <summary>Null for a missing, null or empty value, so callers can fall back with ??.</summary>
    public string? MetinVeyaNull(string alan) => Metin(alan) is { Length: > 0 } m ? m : null;
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public bool Bos(string alan) => Cevir.Bos(this[alan]);
    /// <summary>Shallow copy, so defaults can be merged without touching the caller's record.</summary>
    public Kayit Kopya() => new(this);
}

/// <summary>
/// A WHERE clause: "alan" = value (a collection gives IN, null gives IS NULL), "alan op" = value
/// with op one of = != &lt;&gt; &lt; &lt;= &gt; &gt;=, and raw fragments added with Add(string). Terms are ANDed.
/// </summary>
public class Kosul : Dictionary<string, object?>
{
    // Marks a raw fragment, whose key is the SQL itself.
    static readonly object Ham = new();
    static readonly Regex Anahtar = new(@"^([a-z_][a-z0-9_]*)(?:\s+(=|!=|<>|<|<=|>|>=))?$", RegexOptions.Compiled);

    public Kosul() : base(StringComparer.Ordinal) { }

    public void Add(string hamSql) => base[hamSql] = Ham;

    /// <summary>" WHERE …" (or "") with the values appended to p in the order of their "?".</summary>
    internal string Sql(List<object?> p)
    {
        var terimler = new List<string>();
        foreach (var (anahtar, deger) in this)
        {
            if (ReferenceEquals(deger, Ham)) { terimler.Add("(" + anahtar + ")"); continue; }
            var m = Anahtar.Match(anahtar.Trim());
            if (!m.Success) throw new Hata($"Geçersiz koşul: {anahtar}");
            var alan = $"`{m.Groups[1].Value}`";
            var degil = m.Groups[2].Value is "!=" or "<>";
            var op = m.Groups[2].Success ? (degil ? "<>" : m.Groups[2].Value) : "=";
            if (deger is null && op is "=" or "<>")
                terimler.Add(alan + (degil ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable liste and not string and not byte[] && op is "=" or "<>")
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0) { terimler.Add(degil ? "1 = 1" : "0 = 1"); continue; }
                terimler.Add($"{alan} {(degil ? "NOT IN" : "IN")} ({string.Join(", ", ogeler.Select(_ => "?"))})");
                p.AddRange(ogeler);
            }
            else { terimler.Add($"{alan} {op} ?"); p.Add(deger); }
        }
        return terimler.Count == 0 ? "" : " WHERE " + string.Join(" AND ", terimler);
    }
}
