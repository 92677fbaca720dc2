/*
 * Shared helpers for report pages: an in-memory store of filter values keyed by report name, the
 * date-range filter bar that writes into it, and Aralik, which reads it back. Also month
 * enumeration, a month-end calculation and buttons that pass row lists or a BelgeYazici to
 * DisaAktar for spreadsheet or PDF output. Filter values live only in the static dictionary, so
 * they outlast page refreshes within the running process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;
using CY.Belge;

namespace PazarKarPro
{
    /// <summary>Rapor ve tablo sayfaları için ortak araçlar: tarih aralığı (rapor bazlı
    /// kayıtlı filtre), Excel/CSV çıktısı, A4 PDF çıktısı.</summary>
    public static class PkRapor
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Outer key is the report name and inner key the field name, both compared ordinally;
        /// every access is wrapped in a lock on this dictionary.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Durumlar =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public static string GetState(string rapor, string ad)
        {
            lock (Durumlar)
            {
                Dictionary<string, string> d;
                // Returns null when either the report or the field has no stored value.
                return Durumlar.TryGetValue(rapor, out d) && d.TryGetValue(ad, out var v) ? v : null;
            }
        }

        public static void SetStates(string rapor, params (string Ad, string Deger)[] degerler)
        {
            lock (Durumlar)
            {
                // The inner dictionary is created on the first write for a report; a null value
                // removes the field so readers fall back to their defaults.
                if (!Durumlar.TryGetValue(rapor, out var d)) Durumlar[rapor] = d = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (ad, deger) in degerler)
                    if (deger == null) d.Remove(ad); else d[ad] = deger;
            }
        }

        /// <summary>Dönem sınırları: kayıtlı filtre ya da varsayılanlar; ters sıradaysa yer değiştirir.</summary>
        public static (string Bas, string Bit) Aralik(string rapor, string varsayilanBas, string varsayilanBit = null)
        {
            // If nothing is stored or TarihCoz gives null, the default is used; the end defaults
            // to today when no default is given.
            string bas = Alan.TarihCoz(GetState(rapor, "bas") ?? "") ?? varsayilanBas;
            string bit = Alan.TarihCoz(GetState(rapor, "bit") ?? "") ?? varsayilanBit ?? Formatting.Bugun();
            // Ordinal comparison works as a chronological one for yyyy-MM-dd strings; an end
            // before the start is swapped instead of rejected.
            if (string.CompareOrdinal(bit, bas) < 0) { string g = bit; bit = bas; bas = g; }
            return (bas, bit);
        }

        public static UIElement FiltreCubugu(string rapor, SayfaBaglami b, string bas, string bit,
            Action uygulaEk = null, IEnumerable<UIElement> ekGirdiler = null,
            params UIElement[] extra)
        {
            var basG = PkArayuz.TarihSecici(bas, 150); var bitG = PkArayuz.TarihSecici(bit, 150);
            var ogeler = new List<UIElement> { PkArayuz.Etiket("Dönem"), basG, UiBuilder.Yazi("–"), bitG };
            if (ekGirdiler != null) ogeler.AddRange(ekGirdiler);
            ogeler.Add(UiBuilder.Buton("Uygula", "ikincil", "filtre", () =>
            {
                // The values are stored before b.Yenile, so the refreshed page reads the new range
                // through Aralik.
                SetStates(rapor, ("bas", PkArayuz.Gun(basG, bas)), ("bit", PkArayuz.Gun(bitG, bit)));
                uygulaEk?.Invoke();
                b.Yenile();
            }));
            ogeler.AddRange(extra);
            return PkArayuz.FiltreCubugu(ogeler.ToArray());
        }

        /// <summary>Bir tarih aralığındaki takvim aylarının listesi ("yyyy-MM", etiketli),
        /// eskiden yeniye; 36 ay sınırı.</summary>
        public static List<(string Ay, string Etiket)> Aylar(string bas, string bit)
        {
            var liste = new List<(string, string)>();
            // Both bounds are cut to the first of their month, so the strings need at least a
            // yyyy-MM prefix. A range from January to March of one year yields three entries, and
            // never more than 36.
            DateTime c = DateTime.ParseExact(bas.Substring(0, 7) + "-01", "yyyy-MM-dd", Inv);
            DateTime son = DateTime.ParseExact(bit.Substring(0, 7) + "-01", "yyyy-MM-dd", Inv);
            while (c <= son && liste.Count < 36)
            {
                liste.Add((c.ToString("yyyy-MM", Inv), Formatting.AyAdi(c.Month) + " " + c.Year.ToString(Inv)));
                c = c.AddMonths(1);
            }
            return liste;
        }

        public static string AySonu(string ayBasi)
        {
            // Reads the first ten characters as yyyy-MM-dd and returns that month's last day,
            // giving 29 for February in a leap year.
            DateTime d = DateTime.ParseExact(ayBasi.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Kuruşa yuvarlanmış, Excel'in TR sürümünde doğru okunan ondalık.</summary>
        public static string SayiCsv(object d)
            => Math.Round(Cevir.Ondalik(d), 2, MidpointRounding.AwayFromZero).ToString("0.##", Inv).Replace('.', ',');

        public static void Indir(Uygulama app, string ad, IReadOnlyList<string[]> satirlar, string sayfaAdi = null)
        {
            // An empty list exports nothing; otherwise row 0 becomes the header and today's date
            // is appended to the file name.
            if (satirlar.Count == 0) return;
            DisaAktar.Tablo(app, ad + "-" + Formatting.Bugun(), sayfaAdi ?? "Rapor", satirlar[0],
                satirlar.Skip(1).Select(s => (IReadOnlyList<object>)s.Cast<object>().ToList()));
        }

        public static System.Windows.Controls.Button IndirDugmesi(Uygulama app, string ad,
            Func<IReadOnlyList<string[]>> satirlar, string etiket = "Excel / CSV indir")
            => UiBuilder.Buton(etiket, "hayalet", "indir", () =>
            {
                // Only Hata exceptions are turned into an error notification; other exceptions are
                // not caught here.
                try { Indir(app, ad, satirlar()); } catch (Hata hata) { app.Bildir("hata", hata.Message); }
            });

        public static System.Windows.Controls.Button YazdirDugmesi(Uygulama app, string dosyaAdi,
            Func<CY.Belge.BelgeYazici> belge, string etiket = "A4 yazdır")
            => UiBuilder.Buton(etiket, "hayalet", "yazdir", () =>
            {
                // The document is built only on click, and Hata failures are reported the same way
                // as for downloads.
                try { DisaAktar.Pdf(app, belge(), dosyaAdi + "-" + Formatting.Bugun()); }
                catch (Hata hata) { app.Bildir("hata", hata.Message); }
            });
    }
}
