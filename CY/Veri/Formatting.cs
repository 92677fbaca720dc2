using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>
/// Turkish display formats and the app's date strings, written by hand on the invariant culture
/// so they never depend on tr-TR culture data being installed.
/// </summary>
public static class Formatting
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    #region | Numbers
    /// <summary>Money: "1.234,56 ₺", rounded half away from zero.</summary>
    public static string ParaBicim(object? deger, string simge = "₺") => SayiBicim(deger, 2) + " " + simge;

    /// <summary>Grouped number with fixed decimals: "1.234", "1.234,50".</summary>
    public static string SayiBicim(object? deger, int ondalik = 0)
    {
        var d = Yuvarla(deger, ondalik);
        var metin = Math.Abs(d).ToString(ondalik > 0 ? "#,0." + new string('0', ondalik) : "#,0", Inv);
        return (d < 0 ? "-" : "") + TurkceAyrac(metin);
    }

    /// <summary>At most enFazla decimals, no trailing zeros, no grouping, so SayiCoz reads it back.</summary>
    public static string SayiKisa(object? deger, int enFazla = 2)
    {
        var d = Yuvarla(deger, enFazla);
        if (d == 0) return "0";
        return d.ToString(enFazla > 0 ? "0." + new string('#', enFazla) : "0", Inv).Replace('.', ',');
    }

    static decimal Yuvarla(object? deger, int ondalik) => Math.Round(Cevir.Ondalik(deger), ondalik, MidpointRounding.AwayFromZero);

    static string TurkceAyrac(string invariant) =>
        string.Concat(invariant.Select(c => c switch { ',' => '.', '.' => ',', _ => c }));

    /// <summary>
    /// A number typed by a user or read from CSV/Excel: "299,90", "12.450,75", "1.5", "%20", "₺ 1.200".
    /// With both separators the last is the decimal one; a lone '.' is grouping only when every
    /// group after it has three digits. Blank or unparsable → null. With ondalik (a number box's
    /// own decimals) the number is rounded to them, so its invariant text ("1.50", never "1.500")
    /// reads back the same.
    /// </summary>
    public static decimal? SayiCoz(string? metin, int? ondalik = null)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var s = new StringBuilder();
        foreach (var c in metin.Replace("TL", "", StringComparison.OrdinalIgnoreCase))
            if (!char.IsWhiteSpace(c) && c is not ('₺' or '%' or '\u00A0')) s.Append(c);
        var t = s.ToString();
        int nokta = t.LastIndexOf('.'), virgul = t.LastIndexOf(',');
        if (nokta >= 0 && virgul >= 0)
            t = nokta > virgul ? t.Replace(",", "") : t.Replace(".", "").Replace(',', '.');
        else if (virgul >= 0)
            t = t.Replace(',', '.');
        else if (nokta >= 0 && t.Split('.').Skip(1).All(g => g.Length == 3) && t.Split('.')[0].TrimStart('-').Length is > 0 and <= 3)
            t = t.Replace(".", "");
        if (!decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var d)) return null;
        return ondalik is { } o ? Math.Round(d, o, MidpointRounding.AwayFromZero) : d;
    }

    /// <summary>An amount in Turkish words: 1234.50 → "bin iki yüz otuz dört Türk lirası elli kuruş".</summary>
    public static string Yaziyla(object? tutar)
    {
        var d = Yuvarla(tutar, 2);
        var lira = (long)decimal.Truncate(Math.Abs(d));
        var kurus = (int)((Math.Abs(d) - lira) * 100);
        var metin = (d < 0 ? "eksi " : "") + (lira == 0 ? "sıfır" : Sozcuk(lira)) + " Türk lirası";
        return kurus > 0 ? metin + " " + Sozcuk(kurus) + " kuruş" : metin;
    }

    static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly string[] Gruplar = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon"];

    static string Sozcuk(long sayi)
    {
        var parcalar = new List<string>();
        for (int g = 0; sayi > 0; g++, sayi /= 1000)
        {
            var uc = (int)(sayi % 1000);
            if (uc == 0) continue;
            var yuz = uc / 100;
            var grup = new List<string>();
            // 1000 is "bin", not "bir bin"; 100 is "yüz", not "bir yüz".
            if (!(g == 1 && uc == 1))
            {
                if (yuz > 0) grup.Add(yuz == 1 ? "yüz" : Birler[yuz] + " yüz");
                if (Onlar[uc / 10 % 10] is { Length: > 0 } on) grup.Add(on);
                if (Birler[uc % 10] is { Length: > 0 } bir) grup.Add(bir);
            }
            if (g > 0) grup.Add(Gruplar[g]);
            parcalar.Insert(0, string.Join(" ", grup));
        }
        return string.Join(" ", parcalar);
    }
    #endregion

    #region | Dates
    /// <summary>The stored forms of a day and of a moment, which text comparisons in SQL rely on.</summary>
    public static string Gun(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    public static string TarihSaat(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string Bugun() => Gun(Saat.Bugun);
    public static string Simdi() => TarihSaat(Saat.Simdi);
    public static string AyBasi() => Gun(new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1));

    /// <summary>"dd.MM.yyyy"; null, blank or unparsable → "".</summary>
    public static string TarihBicim(object? t) => Cevir.Tarih(t) is { } d ? d.ToString("dd.MM.yyyy", Inv) : "";

    /// <summary>"dd.MM.yyyy HH:mm"; a date-only text gives the date only.</summary>
    public static string TarihSaatBicim(object? t) => Cevir.Tarih(t) is not { } d ? ""
        : t is string s && s.Trim().Length <= 10 ? d.ToString("dd.MM.yyyy", Inv) : d.ToString("dd.MM.yyyy HH:mm", Inv);

    /// <summary>Adds days to a "yyyy-MM-dd" date (a time part is kept). Only "day" is used.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        if (birim != "day") throw new ArgumentException("Desteklenmeyen birim: " + birim, nameof(birim));
        var t = (Cevir.Tarih(tarih) ?? Saat.Bugun).AddDays(miktar);
        return tarih.Trim().Length > 10 ? TarihSaat(t) : Gun(t);
    }

    /// <summary>Calendar days from bas to bit (negative when bit is earlier); unreadable → 0.</summary>
    public static int GunFarki(object? bas, object? bit) =>
        Cevir.Tarih(bas) is { } a && Cevir.Tarih(bit) is { } b ? (b.Date - a.Date).Days : 0;

    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    static readonly string[] Gunler = ["Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];
    static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    public static string GunAdi(int isoGun) => isoGun is >= 1 and <= 7 ? Gunler[isoGun - 1] : "";
    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : "";
    #endregion

    #region | Text
    /// <summary>Cuts to at most uzunluk characters, the ellipsis included.</summary>
    public static string Kisalt(string? metin, int uzunluk)
    {
        metin ??= "";
        return metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";
    }

    public static string TrKucuk(string? s) => (s ?? "").Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    /// <summary>"02240000000" → "0224 000 00 00"; a 10-digit number gets its leading 0.</summary>
    public static string TelefonBicim(string? tel)
    {
        var rakam = new string((tel ?? "").Where(char.IsAsciiDigit).ToArray());
        if (rakam.Length == 10) rakam = "0" + rakam;
        return rakam.Length == 11 && rakam[0] == '0'
            ? $"{rakam[..4]} {rakam[4..7]} {rakam[7..9]} {rakam[9..]}" : (tel ?? "").Trim();
    }

    /// <summary>A file-name slug: Turkish letters folded to ASCII, lower case, other runs → ayrac.</summary>
    public static string KisaAdYap(string? s, string ayrac = "-")
    {
        var sb = new StringBuilder();
        var bosluk = false;
        foreach (var c in TrKucuk(s))
        {
            var a = c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
            if (a is >= 'a' and <= 'z' or >= '0' and <= '9') { if (bosluk && sb.Length > 0) sb.Append(ayrac); sb.Append(a); bosluk = false; }
            else bosluk = true;
        }
        return sb.ToString();
    }

    public static string H(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>A substring that never throws: the bounds are clamped.</summary>
    public static string AltMetin(string? s, int bas, int? uzunluk = null)
    {
        s ??= "";
        bas = Math.Clamp(bas, 0, s.Length);
        var n = Math.Clamp(uzunluk ?? s.Length - bas, 0, s.Length - bas);
        return s.Substring(bas, n);
    }
    #endregion

    #region | Identity numbers
    /// <summary>The 10-digit tax number checksum.</summary>
    public static bool VknGecerli(string? vkn)
    {
        if (vkn is not { Length: 10 } || !vkn.All(char.IsAsciiDigit)) return false;
        return vkn[9] - '0' == VknKontrol(vkn);
    }

    internal static int VknKontrol(string ilk9)
    {
        var toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            var t = (ilk9[i] - '0' + 9 - i) % 10;
            var p = t * (1 << (9 - i)) % 9;
            if (t != 0 && p == 0) p = 9;
            toplam += p;
        }
        return (10 - toplam % 10) % 10;
    }

    /// <summary>The 11-digit identity number checksum.</summary>
    public static bool TcknGecerli(string? tckn)
    {
        if (tckn is not { Length: 11 } || !tckn.All(char.IsAsciiDigit) || tckn[0] == '0') return false;
        var (on, onbir) = TcknKontrol(tckn);
        return tckn[9] - '0' == on && tckn[10] - '0' == onbir;
    }

    internal static (int On, int OnBir) TcknKontrol(string ilk9)
    {
        int D(int i) => ilk9[i] - '0';
        var tek = D(0) + D(2) + D(4) + D(6) + D(8);
        var cift = D(1) + D(3) + D(5) + D(7);
        var on = ((tek * 7 - cift) % 10 + 10) % 10;
        return (on, (tek + cift + on) % 10);
    }
    #endregion
}
