using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// The SQLite database of one company. SQL is taken as the code writes it: backtick identifiers
/// and "?" placeholders, bound in order. No hooks, validation or virtual fields here.
/// </summary>
public sealed class Database : IDisposable
{
    static readonly Regex AdDeseni = new("^[a-z_][a-z0-9_]*$", RegexOptions.Compiled);

    readonly SqliteConnection baglanti;
    // One connection; the lock keeps parallel callers (tests) from interleaving on it, and a
    // thread inside Islem holds it until its transaction ends.
    readonly object kilit = new();
    readonly Dictionary<string, HashSet<string>> kolonlar = new(StringComparer.Ordinal);
    int derinlik;

    public Database(string yol)
    {
        // No pooling, so disposing closes the file and a test folder can be deleted.
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        baglanti.Open();
        Calistir("PRAGMA journal_mode = WAL");
        Calistir("PRAGMA synchronous = NORMAL");
    }

    public void Dispose() => baglanti.Dispose();

    /// <summary>A checked identifier in backticks (table and column names are built into SQL).</summary>
    public static string Ad(string ad) => AdDeseni.IsMatch(ad) ? $"`{ad}`" : throw new Hata($"Geçersiz ad: {ad}");

    #region | Reading
    /// <summary>First column of the first row; no row or NULL → 0.</summary>
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Skaler(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Skaler(sql, p));
    public Kayit? Satir(string sql, params object?[] p) => Oku(sql, p, 1).FirstOrDefault();
    public List<Kayit> Satirlar(string sql, params object?[] p) => Oku(sql, p, int.MaxValue);
    public List<Kayit> Satirlar(string sql, IEnumerable<object?> p) => Oku(sql, p.ToArray(), int.MaxValue);
    public List<long> KolonTam(string sql, params object?[] p) => Oku(sql, p, int.MaxValue).Select(k => Cevir.Tam(k.Values.FirstOrDefault())).ToList();

    object? Skaler(string sql, object?[] p)
    {
        lock (kilit)
        {
            using var k = Komut(sql, p);
            return k.ExecuteScalar() is var d and not DBNull ? d : null;
        }
    }

    List<Kayit> Oku(string sql, object?[] p, int enFazla)
    {
        lock (kilit)
        {
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            var satirlar = new List<Kayit>();
            while (satirlar.Count < enFazla && r.Read())
            {
                // A later column of the same name overwrites an earlier one ("i.*, u.barkod").
                var s = new Kayit();
                for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                satirlar.Add(s);
            }
            return satirlar;
        }
    }
    #endregion

    #region | Writing
    /// <summary>Runs a statement; returns the number of rows changed.</summary>
    public int Calistir(string sql, params object?[] p)
    {
        lock (kilit)
        {
            using var k = Komut(sql, p);
            return k.ExecuteNonQuery();
        }
    }

    /// <summary>INSERT of the record's keys that are columns (others, like virtual fields, are skipped); returns the new id.</summary>
    internal long Ekle(string tablo, Kayit degerler)
    {
        var kolon = Kolonlar(tablo);
        var alanlar = degerler.Keys.Where(kolon.Contains).ToList();
        lock (kilit)
        {
            Calistir(alanlar.Count == 0 ? $"INSERT INTO {Ad(tablo)} DEFAULT VALUES"
                : $"INSERT INTO {Ad(tablo)} ({string.Join(", ", alanlar.Select(Ad))}) VALUES ({string.Join(", ", alanlar.Select(_ => "?"))})",
                [.. alanlar.Select(a => degerler[a])]);
            return DegerTam("SELECT last_insert_rowid()");
        }
    }

    /// <summary>
    /// UPDATE of one row without hooks. Keys that are not columns (id, virtual fields of a record
    /// read with Bul) are skipped.
    /// </summary>
    public int Guncelle(string tablo, Kayit degerler, long id)
    {
        var kolon = Kolonlar(tablo);
        var alanlar = degerler.Keys.Where(a => a != "id" && kolon.Contains(a)).ToList();
        if (alanlar.Count == 0) return 0;
        return Calistir($"UPDATE {Ad(tablo)} SET {string.Join(", ", alanlar.Select(a => Ad(a) + " = ?"))} WHERE `id` = ?",
            [.. alanlar.Select(a => degerler[a]), id]);
    }

    /// <summary>The table's columns (cached; empty when the table does not exist).</summary>
    public IReadOnlySet<string> Kolonlar(string tablo)
    {
        lock (kilit)
        {
            if (kolonlar.TryGetValue(tablo, out var k)) return k;
            k = Oku($"PRAGMA table_info({Ad(tablo)})", [], int.MaxValue).Select(s => s.Metin("name")).ToHashSet(StringComparer.Ordinal);
            if (k.Count > 0) kolonlar[tablo] = k;
            return k;
        }
    }

    internal void KolonlarUnut(string tablo) { lock (kilit) kolonlar.Remove(tablo); }
    #endregion

    #region | Transactions
    public void Islem(Action islem) => Islem(() => { islem(); return 0; });

    /// <summary>
    /// Runs in a transaction: commit on success, roll back and rethrow on any exception. Nested
    /// calls become savepoints, so an inner failure caught by the caller undoes only its part.
    /// </summary>
    public T Islem<T>(Func<T> islem)
    {
        lock (kilit)
        {
            var nokta = "n" + derinlik;
            Calistir("SAVEPOINT " + nokta);
            derinlik++;
            try
            {
                var sonuc = islem();
                derinlik--;
                Calistir("RELEASE " + nokta);
                return sonuc;
            }
            catch
            {
                derinlik--;
                Calistir("ROLLBACK TO " + nokta);
                Calistir("RELEASE " + nokta);
                throw;
            }
        }
    }
    #endregion

    #region | Parameters
    SqliteCommand Komut(string sql, object?[] p)
    {
        var k = baglanti.CreateCommand();
        k.CommandText = Numarala(sql, out var adet);
        if (adet != p.Length) throw new InvalidOperationException($"SQL {adet} değer bekliyor, {p.Length} verildi: {sql}");
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("@p" + (i + 1), Baglanacak(p[i]));
        return k;
    }

    /// <summary>
    /// Microsoft.Data.Sqlite has no unnamed parameters: each "?" outside quotes and backticks
    /// becomes @p1, @p2, … in order.
    /// </summary>
    static string Numarala(string sql, out int adet)
    {
        var sb = new StringBuilder(sql.Length + 16);
        adet = 0;
        char tirnak = '\0';
        foreach (var c in sql)
        {
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; }
            else if (c is '\'' or '"' or '`') tirnak = c;
            else if (c == '?') { sb.Append("@p").Append(++adet); continue; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Decimal binds as TEXT and DateTime with fractions, so both are converted first.</summary>
    static object Baglanacak(object? d) => d switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        DateTime t => Formatting.TarihSaat(t),
        bool b => b ? 1L : 0L,
        _ => d,
    };
    #endregion
}
