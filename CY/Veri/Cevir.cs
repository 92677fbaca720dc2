using System.Globalization;

namespace CY.Veri;

/// <summary>
/// Tolerant conversions: values come from SQLite (long, double, text), from code (int, decimal,
/// bool) and from users (text), and every reader goes through these.
/// </summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] TarihBicimleri =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss",
    ];

    /// <summary>Whole number; null, empty or non-numeric → 0; fractions are cut toward zero.</summary>
    public static long Tam(this object? deger) => deger switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out var l) => l,
        _ => Ondalik(deger) is var d && d >= long.MinValue && d <= long.MaxValue ? (long)decimal.Truncate(d) : 0,
    };

    /// <summary>True when the value is a number or text that parses as one.</summary>
    public static bool SayisalMi(this object? deger) => deger switch
    {
        null or bool => false,
        long or int or decimal or double or float or short or byte => true,
        _ => decimal.TryParse(Metin(deger).Trim(), NumberStyles.Float, Inv, out _),
    };

    public static decimal Ondalik(object? deger)
    {
        switch (deger)
        {
            case null or DBNull: return 0;
            case decimal m: return m;
            case long l: return l;
            case int i: return i;
            case bool b: return b ? 1 : 0;
            case double or float: return Sigarsa(deger) ?? 0;
            case string s:
                s = s.Trim();
                if (decimal.TryParse(s, NumberStyles.Float, Inv, out var sonuc)) return sonuc;
                // A Turkish "12,5" or "1.234,50" typed by a user.
                return Formatting.SayiCoz(s) ?? 0;
            case IConvertible c:
                try { return c.ToDecimal(Inv); } catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException) { return 0; }
            default: return 0;
        }
    }

    public static DateTime? Tarih(object? deger) => deger switch
    {
        DateTime t => t,
        DateOnly g => g.ToDateTime(TimeOnly.MinValue),
        string s when DateTime.TryParseExact(s.Trim(), TarihBicimleri, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };

    /// <summary>Text of a value: null → "", numbers invariant without trailing zeros, bool → 1/0.</summary>
    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        decimal m => SayiMetni(m),
        double or float => Sigarsa(deger) is { } m ? SayiMetni(m) : Convert.ToString(deger, Inv) ?? "",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? Formatting.Gun(t) : Formatting.TarihSaat(t),
        _ => Convert.ToString(deger, Inv) ?? "",
    };

    /// <summary>A double or float as decimal; null when infinite, NaN or beyond decimal's range.</summary>
    static decimal? Sigarsa(object kayan) =>
        Convert.ToDouble(kayan, Inv) is var d && double.IsFinite(d) && Math.Abs(d) < 7.9e28 ? (decimal)d : null;

    static string SayiMetni(decimal m) => m == 0 ? "0" : m.ToString("0.############################", Inv);

    /// <summary>Missing, null or blank text. Numbers, 0 included, are not empty.</summary>
    public static bool Bos(object? deger) => deger is null or DBNull || deger is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>Change detection: both empty, numerically equal, or the same text.</summary>
    public static bool AyniMi(object? a, object? b)
    {
        if (Bos(a) || Bos(b)) return Bos(a) && Bos(b);
        if (SayisalMi(a) && SayisalMi(b)) return Ondalik(a) == Ondalik(b);
        return string.Equals(Metin(a), Metin(b), StringComparison.Ordinal);
    }
}

/// <summary>The one clock behind Formatting.Bugun/Simdi/AyBasi.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Helpers for field input.</summary>
public static class Alan
{
    static readonly string[] GunBicimleri = ["yyyy-MM-dd", "d.M.yyyy", "d/M/yyyy", "d-M-yyyy", "yyyy/M/d", "yyyy.M.d"];

    /// <summary>A date typed or stored in any common form → "yyyy-MM-dd"; blank or invalid → null.</summary>
    public static string? TarihCoz(string? metin)
    {
        var parca = (metin ?? "").Trim().Split(' ', 'T')[0];
        return DateTime.TryParseExact(parca, GunBicimleri, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? Formatting.Gun(t) : null;
    }

    public static bool EpostaGecerli(string? eposta)
    {
        var e = (eposta ?? "").Trim();
        var at = e.IndexOf('@');
        if (at <= 0 || at != e.LastIndexOf('@') || e.Any(char.IsWhiteSpace)) return false;
        var alan = e[(at + 1)..];
        return alan.Contains('.') && !alan.StartsWith('.') && !alan.EndsWith('.');
    }
}

/// <summary>Tells open views that records of an entity changed (id 0: several or unknown).</summary>
public static class KayitIslemleri
{
    public static event Action<string, long>? Degisti;
    public static void Duyur(string varlik, long id = 0) => Degisti?.Invoke(varlik, id);
}
