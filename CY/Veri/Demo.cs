/*
 * Produces repeatable demo values from one MT19937 state that is shared behind a lock. Sonraki
 * seeds the state lazily on first use and twists it every 624 outputs. Every helper, from Sayi
 * through the name, address and identity generators, draws from that single sequence. Adding,
 * removing or reordering any draw therefore shifts every value generated after it. The identity
 * and IBAN helpers compute their check digits with the same routines Formatting uses to validate
 * them, so the generated numbers pass those checks.
 */
using System.Globalization;
using System.Numerics;

namespace CY.Veri;

/// <summary>
/// Demo data: one Mersenne Twister (MT19937) with a fixed seed, so a demo company loaded in a
/// fresh process comes out the same every time (screenshots depend on it).
/// </summary>
public static class Demo
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly object kilit = new();
    static readonly uint[] mt = new uint[624];
    /// <summary>
    /// A value of 625 means never seeded. 624 means seeded, but the current batch is used up.
    /// </summary>
    static int indeks = 625;

    #region | Generator
    static uint Sonraki()
    {
        lock (kilit)
        {
            // Once all 624 words are consumed, the whole state is regenerated in one pass before
            // the next output.
            if (indeks >= 624)
            {
                // Only the first call seeds, because Tohumla leaves indeks at exactly 624.
                if (indeks > 624) Tohumla(20240601);
                for (int i = 0; i < 624; i++)
                {
                    // Takes the top bit of word i and the low 31 bits of the next word. The modulo
                    // wraps the last word around to word 0.
                    var y = (mt[i] & 0x80000000u) | (mt[(i + 1) % 624] & 0x7fffffffu);
                    mt[i] = mt[(i + 397) % 624] ^ (y >> 1) ^ ((y & 1) != 0 ? 0x9908b0dfu : 0);
                }
                indeks = 0;
            }
            // Tempers the raw state word before returning it.
            var x = mt[indeks++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680u;
            x ^= (x << 15) & 0xefc60000u;
            return x ^ (x >> 18);
        }
    }

    static void Tohumla(uint tohum)
    {
        mt[0] = tohum;
        for (int i = 1; i < 624; i++) mt[i] = 1812433253u * (mt[i - 1] ^ (mt[i - 1] >> 30)) + (uint)i;
        indeks = 624;
    }

    /// <summary>Non-negative 31-bit value, as PHP's mt_rand().</summary>
    public static int MtRand() => (int)(Sonraki() >> 1);

    /// <summary>Uniform whole number, both bounds inclusive.</summary>
    public static long Sayi(long min, long max)
    {
        // Reversed or equal bounds return min without drawing, so the sequence does not advance.
        if (max <= min) return min;
        // Two draws make a 64-bit value, reduced into the range. For example, Sayi(1, 6) takes r %
        // 6, which is 0 to 5, then adds 1.
        var r = ((ulong)Sonraki() << 32) | Sonraki();
        return min + (long)(r % (ulong)(max - min + 1));
    }

    /// <summary>
    /// Needs a non-empty list: an empty one gives index 0, which the indexer rejects.
    /// </summary>
    public static T Sec<T>(IReadOnlyList<T> liste) => liste[(int)Sayi(0, liste.Count - 1)];
    /// <summary>
    /// Draws 1 to 100. Olasilik(70) is true for 70 of those 100 outcomes.
    /// </summary>
    public static bool Olasilik(int yuzde) => Sayi(1, 100) <= yuzde;

    /// <summary>Uniform in [min, max] on the grid of the given decimals.</summary>
    public static decimal Ondalik(decimal min, decimal max, int ondalik = 2)
    {
        // Ondalik(1.005m, 2.5m) gives a scale of 100 and a range of ceiling(100.5) = 101 to
        // floor(250) = 250, so results run from 1.01 to 2.50.
        var olcek = (decimal)Math.Pow(10, ondalik);
        return Sayi((long)Math.Ceiling(min * olcek), (long)Math.Floor(max * olcek)) / olcek;
    }
    #endregion

    #region | People and companies
    static readonly string[] Adlar =
    [
        "Ayşe", "Fatma", "Elif", "Zeynep", "Merve", "Esra", "Büşra", "Selin", "Deniz", "Ebru", "Gül", "Hülya",
        "Mehmet", "Mustafa", "Ahmet", "Ali", "Hüseyin", "Emre", "Burak", "Can", "Murat", "Oğuz", "Serkan", "Tolga",
    ];
    static readonly string[] Soyadlar =
    [
        "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan",
        "Kılıç", "Aslan", "Çetin", "Kara", "Koç", "Kurt", "Özkan", "Şimşek", "Polat", "Korkmaz", "Erdem", "Güneş",
    ];
    static readonly string[] FirmaKokleri = ["Anadolu", "Ege", "Marmara", "Kuzey", "Yıldız", "Akdeniz", "Toros", "Başak", "Çınar", "Poyraz"];
    static readonly string[] FirmaIsleri = ["Ticaret", "Gıda", "Tekstil", "Yapı", "Lojistik", "Elektronik", "Mobilya", "Kırtasiye"];
    static readonly string[] Mahalleler = ["Atatürk", "Cumhuriyet", "Yenimahalle", "Fatih", "Barbaros", "Hürriyet", "Gazi", "İstiklal", "Mimar Sinan", "Zafer"];
    static readonly string[] Sokaklar = ["Gül", "Lale", "Menekşe", "Çınar", "Akasya", "Papatya", "Ihlamur", "Zambak", "Nergis", "Defne"];
    // A few provinces get neighbourhoods of their own; the rest use the common names.
    static readonly Dictionary<string, string[]> IlMahalleleri = new()
    {
        ["İstanbul"] = ["Caferağa", "Moda", "Levent", "Bostancı", "Suadiye"],
        ["Ankara"] = ["Kızılay", "Bahçelievler", "Çukurambar", "Ayrancı"],
        ["İzmir"] = ["Alsancak", "Bostanlı", "Göztepe", "Karşıyaka"],
        ["Bursa"] = ["Ertuğrul", "Görükle", "Çekirge", "Setbaşı"],
    };

    public static string Ad() => Sec(Adlar);
    public static string Soyad() => Sec(Soyadlar);
    public static string AdSoyad() => Ad() + " " + Soyad();
    public static string Firma() => $"{Sec(FirmaKokleri)} {Sec(FirmaIsleri)} {(Olasilik(70) ? "Ltd. Şti." : "A.Ş.")}";

    /// <summary>The street part of an address; district and province are fields of their own.</summary>
    public static string Adres(string il) =>
        $"{Sec(IlMahalleleri.GetValueOrDefault(il) ?? Mahalleler)} Mah. {Sec(Sokaklar)} Sok. No:{Sayi(1, 120)} D:{Sayi(1, 24)}";

    public static string Eposta(string adSoyad) => Formatting.KisaAdYap(adSoyad, ".") + "@example.com";
    /// <summary>
    /// "05", then 2 digits from 30 to 59, then 7 zero-padded digits, gives the 11-digit form that
    /// TelefonBicim groups.
    /// </summary>
    public static string Telefon() => "05" + Sayi(30, 59).ToString(Inv) + Sayi(0, 9_999_999).ToString("0000000", Inv);
    #endregion

    #region | Numbers that pass their checks
    /// <summary>TR + mod-97 check digits + 5-digit bank code + reserve digit 0 + 16-digit account.</summary>
    public static string Iban()
    {
        // Bank code 10 to 99999, zero-padded to 5 digits, then "0", then two 8-digit groups, gives
        // 22 digits.
        var bban = Sayi(10, 99999).ToString("00000", Inv) + "0" + Sayi(0, 99_999_999).ToString("00000000", Inv) + Sayi(0, 99_999_999).ToString("00000000", Inv);
        // "TR00" moved to the end, letters as numbers (T = 29, R = 27).
        var kontrol = 98 - (int)(BigInteger.Parse(bban + "292700", Inv) % 97);
        // The check value is 2 to 98, padded to two digits.
        return "TR" + kontrol.ToString("00", Inv) + bban;
    }

    public static string Tckn()
    {
        // The first digit is 1 to 9, because TcknGecerli rejects a leading 0.
        var ilk9 = Sayi(1, 9).ToString(Inv) + Sayi(0, 99_999_999).ToString("00000000", Inv);
        var (on, onbir) = Formatting.TcknKontrol(ilk9);
        return ilk9 + on.ToString(Inv) + onbir.ToString(Inv);
    }

    public static string Vkn()
    {
        // The tax number may start with 0, since VknGecerli checks only length, digits and the
        // checksum.
        var ilk9 = Sayi(0, 999_999_999).ToString("000000000", Inv);
        return ilk9 + Formatting.VknKontrol(ilk9).ToString(Inv);
    }
    #endregion
}
