/*
 * Imports marketplace reports (order reports, account statements, cost lists and stock counts)
 * from .xlsx or .csv files, and builds stock/price export rows and sample templates. DosyaTablosu
 * turns a file into a header row plus data rows, using CsvSatirlar for text files. SutunEsle then
 * maps the header to canonical field names through one of the synonym dictionaries, with both
 * sides normalised by Anahtar. Each importer reads cells through Hucre and cleans values with
 * TarihCoz, DurumEslestir, KargoEslestir or IslemTuru. It saves records through app.Kaydet and
 * ends with an app.KayitEkle log entry. Callers are expected to read the file first and pass its
 * header and rows to the matching importer.
 */
using System.Text;
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

/// <summary>
/// Pazaryeri raporlarını (sipariş raporu, cari ekstre, maliyet ve stok sayım dosyaları)
/// .xlsx/.csv dosyalarından içe aktarır.
/// </summary>
public static class PkAktarim
{
    /// <summary>
    /// Number and date parsing and formatting use the invariant culture, so results do not depend
    /// on the user's regional settings.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    // ---- Sütun eşanlamlıları (Anahtar formatı: küçük + ASCII) ----

    public static readonly IReadOnlyDictionary<string, string[]> SiparisSutunlari =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["siparis_no"] = ["siparisnumarasi", "siparisno", "ordernumber", "siparis"],
        ["paket_no"] = ["paketno", "paketnumarasi", "shipmentpackageid", "packageid",
            "paketid"],
        ["barkod"] = ["barkod", "barcode", "urunbarkodu", "urunbarkod"],
        ["stok_kodu"] = ["stokkodu", "saticistokkodu", "merchantsku", "sku", "urunkodu"],
        ["urun_adi"] = ["urunadi", "urunismi", "productname", "urun"],
        ["adet"] = ["adet", "miktar", "quantity", "urunadedi"],
        ["birim_fiyat"] = ["birimfiyati", "birimfiyat", "unitprice", "satisfiyati"],
        ["satis_tutari"] = ["satistutari", "toplamtutar", "tutar", "amount"],
        ["indirim"] = ["indirimtutari", "saticiindirimtutari", "saticiindirimi",
            "indirim", "discount"],
        ["siparis_tarihi"] = ["siparistarihi", "orderdate", "tarih"],
        ["durum"] = ["siparisstatusu", "siparisdurumu", "status", "durum", "statu"],
        ["alici"] = ["alici", "aliciadi", "musteriadi", "musteri", "customername", "adsoyad"],
        ["telefon"] = ["telefon", "alicitelefon", "telefonnumarasi", "phone"],
        ["il"] = ["il", "sehir", "city"],
        ["ilce"] = ["ilce", "district"],
        ["adres"] = ["teslimatadresi", "adres", "address", "aliciadresi"],
        ["eposta"] = ["eposta", "email", "mail"],
        ["kargo_firmasi"] = ["kargofirmasi", "kargopartnerismi", "cargoprovidername", "kargo"],
        ["kargo_takip_no"] = ["kargotakipnumarasi", "kargotakipno", "takipno", "trackingnumber"],
        ["kargo_barkod"] = ["kargokodu", "kargobarkodu", "gonderibarkodu", "cargotrackingnumber"],
        ["komisyon_orani"] = ["komisyonorani", "komisyon", "commissionrate"],
        ["desi"] = ["kargodesi", "faturalanandesi", "desi"],
        ["tckn_vkn"] = ["vergikimliknumarasi", "tcknvkn", "tckimlikno", "tckn", "vkn", "vergino"],
        ["vergi_dairesi"] = ["vergidairesi"],
        ["sirket"] = ["sirketismi", "firmaunvani", "sirketunvani", "unvan"],
        ["teslim_tarihi"] = ["teslimtarihi", "deliverydate"],
        ["kargoya_verilis"] = ["kargoyateslimtarihi", "kargoyaverilistarihi"],
    };

    /// <summary>
    /// In every synonym table, candidates are tried in the listed order and the first header that
    /// matches wins. A column already claimed by an earlier field cannot be taken again. Here
    /// "tutar" precedes "alacak" and "borc", so a file with a single amount column takes the
    /// signed-by-type path in EkstreIceAktar.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> EkstreSutunlari =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["islem_tarihi"] = ["islemtarihi", "tarih", "date", "kayittarihi"],
        ["siparis_no"] = ["siparisno", "siparisnumarasi", "ordernumber", "siparis"],
        ["islem_tipi"] = ["islemtipi", "islemturu", "fisturu", "transactiontype", "tip", "tur"],
        ["tutar"] = ["tutar", "amount", "nettutar", "net"],
        ["alacak"] = ["alacak", "credit"],
        ["borc"] = ["borc", "debit"],
        ["aciklama"] = ["aciklama", "description", "detay"],
    };

    /// <summary>
    /// Shared by the cost import and the stock count import. Generic headers such as "Stok" or
    /// "Miktar" map to the counted quantity, not to the stock code.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> MaliyetSutunlari =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["barkod"] = ["barkod", "barcode"],
        ["stok_kodu"] = ["stokkodu", "sku"],
        ["alis_maliyeti"] = ["alismaliyeti", "alisfiyati", "maliyet", "birimmaliyet"],
        ["paketleme_maliyeti"] = ["paketlememaliyeti", "paketleme", "ambalaj"],
        ["hedef_marj"] = ["hedefmarj", "marj"],
        ["sayilan"] = ["sayilan", "sayilanstok", "sayim", "stok", "miktar"],
    };

    // ---- Ayrıştırma ----

    public static string Anahtar(string s)
    {
        // Trims spaces, tabs, quote marks, asterisks and a byte-order mark, then lowercases
        // through Formatting.TrKucuk. The mapping below expects lowercase Turkish letters.
        var h = Formatting.TrKucuk((s ?? string.Empty).Trim(' ', '\t', '"', '\'', '*', '\uFEFF'));
        // Folds the Turkish and circumflexed letters to ASCII one character at a time. Every other
        // character passes through unchanged.
        var ham = new StringBuilder(h.Length);
        foreach (var ch in h)
            ham.Append(ch switch
            {
                'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u',
                'â' => 'a', 'î' => 'i', 'û' => 'u', _ => ch,
            });
        // Removes everything that is not a-z or 0-9, including spaces, punctuation and any
        // unmapped non-ASCII letter. A lowercased "Sipariş Numarası" ends up as siparisnumarasi. A
        // header made only of symbols yields an empty key.
        return Regex.Replace(ham.ToString(), "[^a-z0-9]+", string.Empty);
    }

    // CSV — ";"/"," otomatik algısıyla; UTF-8 doğrular, başarısızsa windows-1254.
    public static List<string[]> CsvSatirlar(byte[] icerik)
    {
        // Skips a UTF-8 byte-order mark when one is present so it does not become part of the
        // first header cell.
        int of = icerik.Length >= 3 && icerik[0] == 0xEF && icerik[1] == 0xBB && icerik[2] == 0xBF ? 3 : 0;
        string metin;
        // The decoder is built with throwOnInvalidBytes set, so any invalid UTF-8 sequence throws
        // and the text is re-decoded as Windows-1254.
        try { metin = new UTF8Encoding(false, true).GetString(icerik, of, icerik.Length - of); }
        catch (DecoderFallbackException)
        {
            // On .NET, code page 1254 is only available after the code-pages provider is
            // registered. Registration happens each time this fallback runs.
            System.Text.Encoding.RegisterProvider(
                System.Text.CodePagesEncodingProvider.Instance);
            metin = System.Text.Encoding.GetEncoding(1254).GetString(icerik, of, icerik.Length - of);
        }

        // Line endings are unified to \n and the whole text is trimmed. Blank leading or trailing
        // lines therefore never produce rows, and an all-whitespace file returns an empty list.
        metin = metin.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (metin.Length == 0) return [];
        var ilk = metin.Split('\n')[0];
        // The delimiter is guessed from the first line only. Semicolon wins ties, including a line
        // with neither character. Tab replaces the choice when it occurs more often. For example,
        // "a;b,c;d" has 2 semicolons and 1 comma, so ';' is chosen. Delimiters inside quoted
        // header cells are counted too.
        char ayrac = ilk.Count(c => c == ';') >= ilk.Count(c => c == ',') ? ';' : ',';
        if (ilk.Count(c => c == '\t') > ilk.Count(c => c == ayrac)) ayrac = '\t';

        // Parser state: the finished rows, the cell being built, the cells of the current row, and
        // whether the scanner is inside a quoted field.
        var satirlar = new List<string[]>();
        var hucre = new StringBuilder();
        var satir = new List<string>();
        bool tirnakta = false;
        // Closes the current cell and row. A row consisting of one blank cell, i.e. an empty line,
        // is dropped, but a row such as ";;" with several empty cells is kept. Each cell is
        // trimmed and loses leading apostrophes, the prefix spreadsheets use to force text.
        void EndRow()
        {
            satir.Add(hucre.ToString()); hucre.Clear();
            if (!(satir.Count == 1 && satir[0].Trim().Length == 0))
                satirlar.Add(satir.Select(x => x.Trim().TrimStart('\'')).ToArray());
            satir = [];
        }

        for (int i = 0; i < metin.Length; i++)
        {
            char ch = metin[i];
            // Inside quotes, delimiters and newlines are literal text. A doubled quote adds one
            // quote character, and a single quote ends the quoted section.
            if (tirnakta)
            {
                if (ch == '"')
                {
                    if (i + 1 < metin.Length && metin[i + 1] == '"')
                    {
                        hucre.Append('"');
                        i++;
                    }
                    else
                    {
                        tirnakta = false;
                    }
                }
                else hucre.Append(ch);
                continue;
            }

            // A quote opens a quoted field only when the cell so far is blank. Any whitespace
            // before it is discarded. A quote in the middle of a cell is kept as an ordinary
            // character, and text after a closing quote is appended to the same cell.
            if (ch == '"' && hucre.ToString().Trim().Length == 0)
            {
                hucre.Clear();
                tirnakta = true;
                continue;
            }

            if (ch == ayrac)
            {
                satir.Add(hucre.ToString());
                hucre.Clear();
            }
            else if (ch == '\n') EndRow();
            else
                hucre.Append(ch);
        }

        // The text was trimmed, so the last row has no trailing newline and must be flushed here.
        // An unterminated quote simply runs to the end of the text.
        EndRow();
        return satirlar;
    }

    /// <summary>Yüklenen dosyadan (.xlsx veya .csv) tablo okur: (başlık, veri satırları).</summary>
    public static (string[] baslik, List<string[]> satirlar) DosyaTablosu(string yol)
    {
        // Checks run in order: existence, a size limit of 15 × 1024 × 1024 = 15,728,640 bytes,
        // then the extension. Only the file name, not the full path, appears in the message.
        if (!File.Exists(yol)) throw new Hata("Dosya bulunamadı: " + Path.GetFileName(yol));
        string uz = Path.GetExtension(yol).TrimStart('.').ToLowerInvariant();
        if (new FileInfo(yol).Length > 15L * 1024 * 1024)
            throw new Hata("Dosya 15 MB sınırını aşıyor.");
        List<string[]> tum;
        // Spreadsheet rows are trimmed and null cells become empty strings. Rows whose cells are
        // all empty are dropped. The header row is kept as it is, even if it is blank.
        if (uz is "xlsx" or "xlsm")
        {
            var (baslik, satirlar) = ExcelHizmeti.DosyaOku(yol);
            tum = [baslik.Select(b => b.Trim()).ToArray()];
            tum.AddRange(satirlar.Select(r => r.Select(x => (x ?? string.Empty).Trim()).ToArray())
                .Where(r => string.Concat(r).Length > 0));
        }
        else if (uz is "csv" or "txt" or "tsv")
        {
            byte[] icerik;
            // An I/O failure, for example a file locked by another program, is rethrown as Hata so
            // the caller gets a user-facing message.
            try { icerik = File.ReadAllBytes(yol); }
            catch (IOException ex) { throw new Hata("Dosya okunamadı (başka bir programda açık olabilir): " + ex.Message); }

            tum = CsvSatirlar(icerik);
        }
        else
        {
            throw new Hata("Yalnızca .xlsx ya da .csv dosyası yükleyin (eski .xls biçimini Excel'de .xlsx olarak kaydedin).");
        }

        // At least a header and one data row are required. The first row is split off and returned
        // as the header, so the returned list holds data rows only.
        if (tum.Count < 2) throw new Hata("Dosyada başlık satırından sonra veri bulunamadı.");
        string[] baslikSatiri = tum[0];
        tum.RemoveAt(0);
        return (baslikSatiri, tum);
    }

    /// <summary>
    /// Maps each canonical field to a column index. Headers are normalised with Anahtar and
    /// compared to candidates by exact equality, not by substring. IndexOf returns the first
    /// matching header, and if that index is already claimed the candidate is skipped. Fields with
    /// no matching column are absent from the result. For example, with headers "Ürün" and "Ürün
    /// Adı", urun_adi takes "Ürün Adı" because "urunadi" is listed before "urun".
    /// </summary>
    public static Dictionary<string, int> SutunEsle(IReadOnlyList<string> baslik,
        IReadOnlyDictionary<string, string[]> esanlam)
    {
        var anahtarli = baslik.Select(Anahtar).ToList();
        var sonuc = new Dictionary<string, int>(StringComparer.Ordinal);
        var kullanilan = new HashSet<int>();
        foreach (var (alan, adaylar) in esanlam)
            foreach (var aday in adaylar)
            {
                int dizin = anahtarli.IndexOf(aday);
                if (dizin >= 0 && !kullanilan.Contains(dizin))
                {
                    sonuc[alan] = dizin;
                    kullanilan.Add(dizin);
                    break;
                }
            }

        return sonuc;
    }

    /// <summary>
    /// Returns the trimmed cell text, or null when the field is unmapped, when the row is shorter
    /// than the mapped index, or when the cell is blank. Callers therefore test for null only,
    /// never for an empty string.
    /// </summary>
    public static string Hucre(IReadOnlyList<string> satir, IReadOnlyDictionary<string, int> esle,
        string alan) =>
        esle.TryGetValue(alan, out int dizin)
        ? (dizin < satir.Count ? (satir[dizin] ?? string.Empty).Trim() : string.Empty) is { Length: > 0 } d
            ? d : null
        : null;

    /// <summary>
    /// Tarih çözümleme: ISO, TR (dd.MM.yyyy), Excel seri sayısı, unix ms.
    /// </summary>
    public static string TarihCoz(string d)
    {
        // Dates built by Bicimle have the form yyyy-MM-dd HH:mm:ss. Callers cut the first 10
        // characters as the date part.
        if (string.IsNullOrWhiteSpace(d)) return null;
        d = d.Trim();
        // Exactly 13 digits are taken as Unix milliseconds and converted to local time.
        if (Regex.IsMatch(d, @"^[0-9]{13}$"))
            return OrderHelpers.TarihSaat(DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(d, Inv))
                .LocalDateTime);
        // Only a plain number with an optional single fractional part (comma or dot) is parsed.
        // Anything else leaves sayi null.
        decimal? sayi = Regex.IsMatch(d, @"^[0-9]+([.,][0-9]+)?$")
            ? decimal.Parse(d.Replace(',', '.'), System.Globalization.NumberStyles.Number, Inv)
            : null;
        // A number between 20000 and 80000 is treated as an Excel date serial. 25569 is the serial
        // of 1970-01-01, so (serial − 25569) × 86400 gives Unix seconds. For example, 45000.5
        // becomes 19431.5 × 86400 = 1,678,881,600 seconds. This branch adds the seconds to the UTC
        // epoch without converting to local time. Numbers outside the range fall through and end
        // up null.
        if (sayi is > 20000 and < 80000)
        {
            long san = (long)Math.Round((sayi.Value - 25569m) * 86400m, MidpointRounding.AwayFromZero);
            return OrderHelpers.TarihSaat(DateTime.UnixEpoch.AddSeconds(san));
        }

        string Bicimle(string y, string a, string g, string sa, string dk, string sn) =>
            string.Format(Inv, "{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
                I(y), I(a), I(g), I(sa), I(dk), I(sn));
        int I(string s) =>
            s.Length > 0 ? int.Parse(s, Inv) : 0;
        // Accepts year ≥ 1, month 1–12 and a day within that month, including leap years. So
        // 29.02.2024 passes and 29.02.2023 is rejected, which returns null.
        bool Gecerli(string y, string i, string k) =>
            int.Parse(y, Inv) is var x and >= 1 && int.Parse(i, Inv) is var n and >= 1 and <= 12
            && int.Parse(k, Inv) is var gn and >= 1
            && gn <= DateTime.DaysInMonth(x, n);
        // Day-first form with '.', '/' or '-' separators and a four-digit year, with an optional
        // time after a space or 'T'. The pattern is anchored only at the start, so trailing
        // seconds fractions or zone text are ignored. "05.03.2024 14:07" gives "2024-03-05
        // 14:07:00". A month-first date such as 3/5/2024 is still read as 3 May.
        var m = Regex.Match(d, @"^([0-9]{1,2})[./-]([0-9]{1,2})[./-]([0-9]{4})(?:[ T]([0-9]{1,2}):([0-9]{2})(?::([0-9]{2}))?)?");
        if (m.Success && Gecerli(m.Groups[3].Value, m.Groups[2].Value, m.Groups[1].Value))
            return Bicimle(m.Groups[3].Value, m.Groups[2].Value, m.Groups[1].Value, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value);
        // Year-first ISO form with the same optional time part, tried only when the day-first
        // pattern fails.
        m = Regex.Match(d, @"^([0-9]{4})-([0-9]{1,2})-([0-9]{1,2})(?:[ T]([0-9]{1,2}):([0-9]{2})(?::([0-9]{2}))?)?");
        if (m.Success && Gecerli(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value))
            return Bicimle(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value);
        return null;
    }

    /// <summary>Pazaryeri sipariş statüsünü sipariş.durum çok-dilli terim kümesine eşler.</summary>
    public static string DurumEslestir(string s)
    {
        // The checks run in priority order on the normalised text. Cancellation and return win
        // over delivery and shipping words appearing in the same status. A parcel that could not be
        // delivered is still with the carrier. Blank or unrecognised statuses become "yeni".
        string k = Anahtar(s);
        if (k.Length == 0) return "yeni";
        if (k.Contains("iptal") || k.Contains("cancel") || k.Contains("unsupplied")) return "iptal";
        if (k.Contains("iade") || k.Contains("return")) return "iade";
        // && binds tighter than ||, so this matches either "teslimedileme" (e.g. "Teslim
        // Edilemedi" normalised) or a "deliver" word that also contains "undeliver", "not" or
        // "fail". Those statuses are kept as shipped instead of delivered.
        if (k.Contains("teslimedileme") || k.Contains("deliver") && (k.Contains("undeliver") || k.Contains("not") || k.Contains("fail")))
            return "kargoya_verildi";
        // Reached only after the failed-delivery test, so "Teslim Edildi" or "Delivered" map to
        // delivered here.
        if (k.Contains("teslimedil") || k.Contains("deliver")) return "teslim_edildi";
        if (k.Contains("kargo") || k.Contains("ship") || k.Contains("yolda") || k.Contains("dagitim"))
            return "kargoya_verildi";
        // Preparation-stage words: ready, picking, invoiced or being packed.
        if (k.Contains("hazir") || k.Contains("pick") || k.Contains("invoiced")
            || k.Contains("paketlen")) return "hazirlaniyor";
        return "yeni";
    }

    /// <summary>
    /// Returns null for a blank value. Otherwise it returns the code of the first listed key found
    /// as a substring of the normalised name, or "diger" when none matches. "Trendyol Express"
    /// normalises to trendyolexpress and matches the first entry. Short keys such as "tex", "aras"
    /// or "ptt" also match when they appear inside a longer name, so list order decides ties.
    /// </summary>
    public static string KargoEslestir(string s)
    {
        string k = Anahtar(s);
        if (k.Length == 0) return null;
        foreach ((string anahtar, string deger) in new (string, string)[]
                 {
                     ("trendyolexpress", "trendyol_express"), ("tex", "trendyol_express"),
                     ("hepsijet", "hepsijet"), ("yurtici", "yurtici"),
                     ("aras", "aras"), ("mng", "mng"),
                     ("surat", "surat"), ("ptt", "ptt"),
                 })
            if (k.Contains(anahtar, StringComparison.Ordinal)) return deger;
        return "diger";
    }

    /// <summary>
    /// Keeps only the ASCII digits 0–9. Null gives an empty string.
    /// </summary>
    static string Rakamlar(string s) =>
        new((s ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    // ---- İçe aktarımlar ----

    public sealed class SiparisAktarimSonucu
    {
        /// <summary>
        /// Groups saved as new orders.
        /// </summary>
        public int Yeni { get; set; }
        /// <summary>
        /// Existing orders that received at least one changed field.
        /// </summary>
        public int Guncel { get; set; }
        /// <summary>
        /// Existing orders found with nothing to change.
        /// </summary>
        public int Ayni { get; set; }
        /// <summary>
        /// New-order groups not saved because an item's product could not be resolved.
        /// </summary>
        public int Atlanan { get; set; }
        /// <summary>Satırı eşleşmeyen barkod/stok kodu → ürün adı (kayıt edilmeden geçilen kalemler).</summary>
        public OrderedDictionary<string, string> Eslesmeyen { get; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// One message per failed order group, prefixed with its order number. Rows with a blank
        /// order number are skipped without being counted anywhere.
        /// </summary>
        public List<string> Hatalar { get; } = [];
    }

    /// <summary>
    /// Pazaryeri sipariş raporunu içe aktarır: satırlar sipariş numarası ve paket no'ya göre
    /// gruplanır; mevcut siparişte yalnız durum ve kargo/teslim alanları güncellenir.
    /// Eşleme anahtarı `(magaza_id, siparis_no, paket_no)`.
    /// </summary>
    public static SiparisAktarimSonucu SiparisIceAktar(Uygulama app, long magazaId,
        IReadOnlyList<string> baslik, IReadOnlyList<string[]> satirlar)
    {
        var db = app.Db;
        // The store row supplies the default carrier used when the file names no known carrier.
        Kayit magaza = OrderHelpers.Satir(app, "magaza", magazaId) ?? throw new Hata("Mağaza seçin.");
        // Required columns: order number, quantity, and at least one of barcode or stock code. A
        // missing column stops the import before anything is written.
        var esle = SutunEsle(baslik, SiparisSutunlari);
        foreach (var (alan, etiket) in new (string alan, string etiket)[]
                 {
                     ("siparis_no", "Sipariş Numarası"), ("adet", "Adet"),
                 })
            if (!esle.ContainsKey(alan)) throw new Hata("Dosyada \"" + etiket + "\" sütunu bulunamadı.");
        if (!esle.ContainsKey("barkod") && !esle.ContainsKey("stok_kodu"))
            throw new Hata("Dosyada \"Barkod\" ya da \"Stok Kodu\" sütunu bulunamadı.");

        // Rows are grouped by "orderNo|packageNo" in first-seen order, with an empty package part
        // when the file has no package number. Each group becomes one order, and its order-level
        // fields come from the group's first row.
        var gruplar = new OrderedDictionary<string, List<string[]>>(StringComparer.Ordinal);
        foreach (var satir in satirlar)
        {
            string siparisNo = Hucre(satir, esle, "siparis_no");
            if (siparisNo is null) continue;
            string anahtar = siparisNo + "|" + (Hucre(satir, esle, "paket_no") ?? string.Empty);
            if (!gruplar.TryGetValue(anahtar, out var kalem))
                gruplar[anahtar] = kalem = [];
            kalem.Add(satir);
        }

        var sonuc = new SiparisAktarimSonucu();
        var tarihler = new List<string>();
        // Toplu(true) returns a value that is handed back to Toplu in the finally block, so the
        // earlier mode is restored even if an exception escapes.
        bool toplu = OrderHelpers.Toplu(true);
        try
        {
            foreach (var (anahtar, kalemler) in gruplar)
            {
                // The key is split at the first bar back into the order and package numbers.
                int imlecAyirac = anahtar.IndexOf('|');
                string siparisNo = anahtar[..imlecAyirac];
                string paketNo = anahtar[(imlecAyirac + 1)..];
                string[] ilk = kalemler[0];
                // The raw status cell is kept. A null here means the file gave no status, which
                // matters when patching existing orders.
                string mevcut = Hucre(ilk, esle, "durum");
                string durum = DurumEslestir(mevcut);
                // Tarih çözümlenemezse şimdiki zaman kullanılır; satır reddedilmez.
                string tarih = TarihCoz(Hucre(ilk, esle, "siparis_tarihi")) ?? Formatting.Simdi();
                // Optional shipping fields are collected only when present. They patch an existing
                // order or are added to a new one.
                var ek = new Kayit();
                string kargoTakip = Hucre(ilk, esle, "kargo_takip_no");
                if (kargoTakip != null) ek["kargo_takip_no"] = kargoTakip;
                string kargoBarkod = Hucre(ilk, esle, "kargo_barkod");
                if (kargoBarkod != null) ek["kargo_barkod"] = kargoBarkod;
                var desi = Formatting.SayiCoz(Hucre(ilk, esle, "desi"));
                if (desi.HasValue) ek["faturalanan_desi"] = desi.Value;
                // Holds the date and time the parcel was handed to the carrier.
                string kapora = TarihCoz(Hucre(ilk, esle, "kargoya_verilis"));
                if (kapora != null) ek["kargoya_verilis"] = kapora;
                string teslim = TarihCoz(Hucre(ilk, esle, "teslim_tarihi"));
                // teslim_tarihi yalnız tarih (YYYY-MM-DD); kargoya_verilis tarih-saat olarak kalır.
                if (teslim != null) ek["teslim_tarihi"] = teslim[..10];

                // COALESCE treats a NULL package number as empty, so an order saved without a
                // package matches a key with an empty package part.
                var mevcutKayit = db.Satir(
                    "SELECT * FROM `siparis` WHERE `magaza_id` = ? AND `siparis_no` = ? AND COALESCE(`paket_no`, '') = ?",
                    magazaId, siparisNo, paketNo);
                try
                {
                    // For an existing order only the status and the shipping fields in ek are
                    // touched. Items, prices and customer data stay as stored.
                    if (mevcutKayit != null)
                    {
                        var yama = new Kayit();
                        // Status is changed only when the file actually gives a status for it.
                        // Otherwise DurumEslestir's "yeni" default would overwrite a real status.
                        if (mevcutKayit.Metin("durum") != durum
                            && mevcut != null)
                            yama["durum"] = durum;
                        // Each field is written only when Cevir.AyniMi reports a difference, so
                        // re-importing the same report counts the order as unchanged.
                        foreach (var (alan, deger) in ek)
                            if (!Cevir.AyniMi(mevcutKayit[alan], deger)) yama[alan] = deger;
                        if (yama.Count > 0)
                        {
                            app.Kaydet("siparis", yama, mevcutKayit.Id,
                                secenekler: KaydetSecenek.SessizSecenek);
                            sonuc.Guncel++;
                            // The stored order date, not the file's, is recorded for the
                            // advertising-cost pass after the loop.
                            tarihler.Add(OrderHelpers.Ilk10(mevcutKayit["siparis_tarihi"]));
                        }
                        else
                        {
                            sonuc.Ayni++;
                        }

                        continue;
                    }

                    // New order: each row of the group must resolve to a product.
                    var kalemKaydi = new List<Kayit>();
                    bool eksik = false;
                    foreach (var satir in kalemler)
                    {
                        string barkod = Hucre(satir, esle, "barkod");
                        string stokKodu = Hucre(satir, esle, "stok_kodu");
                        long urunId = 0;
                        // Lookup order: the product barcode, then this store's listing barcode or
                        // marketplace code, then the product stock code. The code treats 0 as not
                        // found.
                        if (barkod != null)
                        {
                            urunId = db.DegerTam("SELECT `id` FROM `urun` WHERE `barkod` = ? LIMIT 1",
                                barkod);
                            if (urunId == 0)
                                urunId = db.DegerTam(
                                    "SELECT `urun_id` FROM `ilan` WHERE `magaza_id` = ? AND (`ilan_barkod` = ? OR `pazaryeri_kodu` = ?) LIMIT 1",
                                    magazaId, barkod, barkod);
                        }

                        if (urunId == 0 && stokKodu != null)
                            urunId = db.DegerTam(
                                "SELECT `id` FROM `urun` WHERE `stok_kodu` = ? LIMIT 1", stokKodu);
                        // Unmatched items are keyed by barcode, stock code or "?", with a repeat
                        // key overwriting the name. The loop continues so that every unmatched
                        // item in the group is reported.
                        if (urunId == 0)
                        {
                            sonuc.Eslesmeyen[barkod ?? stokKodu ?? "?"] =
                                Hucre(satir, esle, "urun_adi") ?? string.Empty;
                            eksik = true;
                            continue;
                        }

                        var urun = OrderHelpers.Satir(app, "urun", urunId);
                        // The quantity is rounded half away from zero with a floor of 1. So 2.5
                        // becomes 3, and a missing, zero or negative value becomes 1.
                        long adet = Math.Max(1L,
                            (long)Math.Round(Formatting.SayiCoz(Hucre(satir, esle, "adet")) ?? 1m,
                                MidpointRounding.AwayFromZero));
                        decimal? satisToplam = Formatting.SayiCoz(Hucre(satir, esle, "satis_tutari"));
                        // Without a unit-price column the price is the line total divided by the
                        // quantity, e.g. 599.80 / 2 = 299.90. With neither column it is 0.
                        decimal birim = Formatting.SayiCoz(Hucre(satir, esle, "birim_fiyat"))
                            ?? satisToplam.GetValueOrDefault() / adet;
                        var kalem = new Kayit
                        {
                            ["urun_id"] = urunId,
                            ["adet"] = adet,
                            ["birim_fiyat"] = OrderHelpers.Y(birim),
                            ["indirim"] = Math.Abs(
                                Formatting.SayiCoz(Hucre(satir, esle, "indirim")).GetValueOrDefault()),
                            ["kdv_orani"] = urun == null || urun["kdv_orani"] == null
                                ? 20m
                                : OrderHelpers.F(urun["kdv_orani"]),
                        };
                        // The commission rate is set only when the cell parses as a number.
                        if (Formatting.SayiCoz(Hucre(satir, esle, "komisyon_orani")) is { } komisyon)
                            kalem["komisyon_orani"] = komisyon;
                        kalemKaydi.Add(kalem);
                    }

                    // A group with any unmatched item is skipped as a whole, so no order is saved
                    // with part of its items.
                    if (eksik || kalemKaydi.Count == 0)
                    {
                        sonuc.Atlanan++;
                        continue;
                    }

                    // Identity numbers keep digits only. Ten digits must pass the tax-number check
                    // and eleven the personal-number check. Any other length, or a failed check,
                    // drops the value.
                    string tckn = Rakamlar(Hucre(ilk, esle, "tckn_vkn"));
                    string tcknDeger = tckn.Length == 0 ? null : tckn;
                    if (tcknDeger != null
                        && !(tcknDeger.Length == 10 ? Formatting.VknGecerli(tcknDeger)
                             : tcknDeger.Length == 11 && Formatting.TcknGecerli(tcknDeger)))
                        tcknDeger = null;
                    string sirket = Hucre(ilk, esle, "sirket");
                    string telefon = Hucre(ilk, esle, "telefon");
                    string eposta = Hucre(ilk, esle, "eposta");
                    // A phone number is kept in its original text only when it has at least 10
                    // digits, and an e-mail only when Alan.EpostaGecerli accepts it. The invoice
                    // type is corporate when there is a valid 10-digit tax number or a company
                    // name.
                    var kayit = new Kayit
                    {
                        ["siparis_no"] = siparisNo,
                        ["paket_no"] = paketNo.Length > 0 ? paketNo : null,
                        ["magaza_id"] = magazaId,
                        ["siparis_tarihi"] = tarih,
                        ["durum"] = durum,
                        ["musteri_adi"] = Hucre(ilk, esle, "alici"),
                        ["telefon"] = telefon != null && Rakamlar(telefon).Length >= 10 ? telefon : null,
                        ["il"] = Hucre(ilk, esle, "il"),
                        ["ilce"] = Hucre(ilk, esle, "ilce"),
                        ["adres"] = Hucre(ilk, esle, "adres"),
                        ["eposta"] = eposta != null && Alan.EpostaGecerli(eposta) ? eposta : null,
                        ["fatura_tipi"] =
                            tcknDeger != null && tcknDeger.Length == 10 || sirket != null
                                ? "kurumsal" : "bireysel",
                        ["tckn_vkn"] = tcknDeger,
                        ["vergi_dairesi"] = Hucre(ilk, esle, "vergi_dairesi"),
                        ["sirket_unvani"] = sirket,
                        ["kargo_firmasi"] =
                            KargoEslestir(Hucre(ilk, esle, "kargo_firmasi"))
                            ?? magaza.MetinVeyaNull("varsayilan_kargo"),
                    };
                    // TryAdd keeps any value already set above if a shipping key ever collides
                    // with one of them.
                    foreach (var (alan, deger) in ek) kayit.TryAdd(alan, deger);
                    app.Kaydet("siparis", kayit, kalemler: kalemKaydi,
                        secenekler: KaydetSecenek.SessizSecenek);
                    sonuc.Yeni++;
                    // The date part of the new order's date is collected for the advertising pass.
                    tarihler.Add(tarih[..10]);
                }
                catch (DogrulamaHatasi ex)
                {
                    // Validation errors are joined into one line per order. Other Hata errors use
                    // their message, and any other exception type ends the import.
                    sonuc.Hatalar.Add(siparisNo + ": " + string.Join(" ", ex.Hatalar.Values));
                }
                catch (Hata ex)
                {
                    sonuc.Hatalar.Add(siparisNo + ": " + ex.Message);
                }
            }
        }
        finally { OrderHelpers.Toplu(toplu); }

        // Reklamı olan günlerde reklam gideri siparişlere yeniden dağıtılır.
        foreach (string tarih in tarihler.Distinct())
            if (db.DegerTam(
                    "SELECT COUNT(*) FROM `reklam` WHERE `magaza_id` = ? AND `tarih` = ?",
                    magazaId, tarih) > 0)
                OrderHelpers.ReklamDagit(app, magazaId, tarih);

        // The audit entry reports new, updated and skipped counts. Unchanged orders and error
        // counts are not included in the message.
        app.KayitEkle("ice", "siparis", null,
            "Sipariş raporu: " + sonuc.Yeni + " yeni, " + sonuc.Guncel + " güncellendi, "
            + sonuc.Atlanan + " atlandı");
        return sonuc;
    }

    /// <summary>Ekstre işlem tipini cari_hareket.islem_tur terim kümesine eşler.</summary>
    public static string IslemTuru(string s)
    {
        // Checks run in priority order on the normalised text. A commission with a refund or
        // return word is a commission refund. Cost categories are tested before the plain refund
        // word, so text containing both "kargo" and "iade" is classed as cargo. Unrecognised text
        // gives "diger".
        string k = Anahtar(s);
        bool V(string x) => k.Contains(x, StringComparison.Ordinal);
        if (V("komisyon") && (V("iade") || V("geri"))) return "komisyon_iadesi";
        if (V("komisyon") || V("commission")) return "komisyon";
        if (V("kargo") || V("cargo") || V("shipping")) return "kargo";
        if (V("hizmet") || V("platform") || V("service")) return "hizmet_bedeli";
        if (V("stopaj") || V("vergi") || V("withholding")) return "stopaj";
        if (V("reklam") || V("ads")) return "reklam";
        if (V("ceza") || V("penalt") || V("kesinti")) return "ceza";
        if (V("iade") || V("return") || V("refund")) return "iade";
        if (V("satis") || V("sale") || V("siparis")) return "satis";
        return "diger";
    }

    /// <summary>
    /// Carries the saved settlement id, the number of statement rows written, and the matched-order
    /// count read back from the saved record.
    /// </summary>
    public sealed record EkstreAktarimSonucu(long Id, int Satir, long Eslesen);

    /// <summary>
    /// Pazaryeri cari ekstresini hakediş kaydı ve satırları olarak içe aktarır; ödeme tarihi
    /// ve ödenen tutar verilmişse kayda yazılır.
    /// </summary>
    public static EkstreAktarimSonucu EkstreIceAktar(Uygulama app, long magazaId,
        IReadOnlyList<string> baslik, IReadOnlyList<string[]> satirlar,
        string odemeTarihi = null, decimal? odenen = null)
    {
        if (OrderHelpers.Satir(app, "magaza", magazaId) == null) throw new Hata("Mağaza seçin.");
        var esle = SutunEsle(baslik, EkstreSutunlari);
        // Needs either a single amount column or credit/debit columns. When an amount column
        // exists, the credit and debit columns are ignored.
        if (!esle.ContainsKey("tutar") && !esle.ContainsKey("alacak") && !esle.ContainsKey("borc"))
            throw new Hata("Dosyada \"Tutar\" ya da \"Alacak / Borç\" sütunu bulunamadı.");
        var ekstreSatir = new List<Kayit>();
        var tarihler = new List<string>();
        foreach (var satir in satirlar)
        {
            // The transaction type comes from the type column, falling back to the description.
            string tip = IslemTuru(Hucre(satir, esle, "islem_tipi")
                                   ?? Hucre(satir, esle, "aciklama"));
            decimal tutar;
            // With a single amount column the sign is forced by type: cost types become negative,
            // and sales and commission refunds positive. For example, a commission of 70.18
            // becomes −70.18. Rows classed as "diger" keep their sign as given.
            if (esle.ContainsKey("tutar"))
            {
                tutar = Formatting.SayiCoz(Hucre(satir, esle, "tutar")) ?? 0m;
                if (tip is "komisyon" or "kargo" or "stopaj" or "reklam" or "ceza"
                    or "iade" or "hizmet_bedeli")
                    tutar = -Math.Abs(tutar);
                else if (tip is "satis" or "komisyon_iadesi") tutar = Math.Abs(tutar);
            }
            else
            {
                decimal alacak = Formatting.SayiCoz(Hucre(satir, esle, "alacak")) ?? 0m;
                decimal borc = Formatting.SayiCoz(Hucre(satir, esle, "borc")) ?? 0m;
                // With credit and debit columns the amount is credit minus debit, and the type
                // does not affect the sign.
                tutar = alacak - borc;
            }

            // Rows whose amount rounds to zero at two decimals are dropped, which also covers
            // amounts that failed to parse.
            if (Math.Abs(tutar) < 0.005m) continue;
            string tarih = TarihCoz(Hucre(satir, esle, "islem_tarihi"));
            // Only rows with a readable date take part in the period range.
            if (tarih != null) tarihler.Add(tarih[..10]);
            ekstreSatir.Add(new Kayit
            {
                ["islem_tarihi"] = tarih != null ? tarih[..10] : null,
                ["siparis_no"] = Hucre(satir, esle, "siparis_no"),
                ["islem_tur"] = tip,
                ["tutar"] = OrderHelpers.Y(tutar),
                ["aciklama"] = Formatting.Kisalt(Hucre(satir, esle, "aciklama")
                                         ?? Hucre(satir, esle, "islem_tipi") ?? string.Empty, 200),
            });
        }

        // An import with no non-zero rows is refused before anything is saved.
        if (ekstreSatir.Count == 0) throw new Hata("Ekstrede tutarı olan satır bulunamadı.");
        // The period runs from the smallest to the largest date. Ordinal string comparison works
        // because the dates are yyyy-MM-dd. Without any date both ends are today. The rows are
        // passed to Kaydet as the record's child rows, and the settlement starts as pending.
        long id = app.Kaydet("hakedis", new Kayit
        {
            ["magaza_id"] = magazaId,
            ["donem_bas"] = (object)(tarihler.Count > 0
                ? tarihler.Min(StringComparer.Ordinal) : Formatting.Bugun()),
            ["donem_bit"] = (object)(tarihler.Count > 0
                ? tarihler.Max(StringComparer.Ordinal) : Formatting.Bugun()),
            ["odeme_tarihi"] = odemeTarihi,
            ["odenen_tutar"] = odenen,
            ["durum"] = "bekliyor",
            ["notlar"] = "Cari hesap ekstresinden içe aktarıldı ("
                         + ekstreSatir.Count + " satır)."
        }, null, ekstreSatir, secenekler: KaydetSecenek.SessizSecenek);
        // The saved record is read back. A missing record or field gives 0 matched orders.
        var gm = app.Bul("hakedis", id);
        return new EkstreAktarimSonucu(id, ekstreSatir.Count, gm?.Tam("eslesen_siparis") ?? 0L);
    }

    /// <summary>Excel ile toplu maliyet ya da fiziksel stok sayım girişi.</summary>
    public sealed class MaliyetAktarimSonucu
    {
        /// <summary>
        /// Products whose cost fields were patched, or which were counted in count mode.
        /// </summary>
        public int Guncel { get; set; }
        /// <summary>
        /// Sum of the absolute differences written in count mode.
        /// </summary>
        public long Fark { get; set; }
        /// <summary>
        /// Barcodes or stock codes that matched no product.
        /// </summary>
        public List<string> Bulunamayan { get; } = [];
        /// <summary>
        /// Per-row error messages prefixed with the barcode or stock code.
        /// </summary>
        public List<string> Hatalar { get; } = [];
    }

    /// <summary>
    /// Maliyet dosyası (Barkod | Stok Kodu | Alış Maliyeti | Paketleme Maliyeti | Hedef Marj)
    /// ya da sayım dosyası (Barkod | Stok Kodu | Sayılan). Sayım, sistemdeki `fiziksel_stok`
    /// ile farkı `sayim_farki` stok hareketi olarak yazar.
    /// </summary>
    public static MaliyetAktarimSonucu MaliyetIceAktar(Uygulama app,
        IReadOnlyList<string> baslik, IReadOnlyList<string[]> satirlar, bool sayim = false)
    {
        var db = app.Db;
        var esle = SutunEsle(baslik, MaliyetSutunlari);
        // A barcode or stock code column is always required. Count mode also requires the
        // counted-quantity column.
        if (!esle.ContainsKey("barkod") && !esle.ContainsKey("stok_kodu"))
            throw new Hata("Dosyada \"Barkod\" ya da \"Stok Kodu\" sütunu bulunamadı.");
        if (sayim && !esle.ContainsKey("sayilan"))
            throw new Hata("Dosyada \"Sayılan\" sütunu bulunamadı.");
        var sonuc = new MaliyetAktarimSonucu();
        foreach (var satir in satirlar)
        {
            string barkod = Hucre(satir, esle, "barkod");
            string stokKodu = Hucre(satir, esle, "stok_kodu");
            // Products are found by barcode, then by stock code. Unlike the order import, store
            // listings are not consulted.
            long urunId = barkod != null
                ? db.DegerTam("SELECT `id` FROM `urun` WHERE `barkod` = ? LIMIT 1", barkod) : 0;
            if (urunId == 0 && stokKodu != null)
                urunId = db.DegerTam("SELECT `id` FROM `urun` WHERE `stok_kodu` = ? LIMIT 1", stokKodu);
            if (urunId == 0)
            {
                // Rows carrying neither identifier are skipped without being reported.
                if (barkod != null || stokKodu != null)
                    sonuc.Bulunamayan.Add(barkod ?? stokKodu);
                continue;
            }

            try
            {
                if (sayim)
                {
                    // A row whose count does not parse is skipped and not counted.
                    if (Formatting.SayiCoz(Hucre(satir, esle, "sayilan")) is not { } sayilan)
                        continue;
                    long sistem = db.DegerTam(
                        "SELECT `fiziksel_stok` FROM `urun` WHERE `id` = ?",
                        urunId);
                    // The counted value is rounded half away from zero, and the movement is
                    // counted minus system stock. For example, counted 42 against system 45 writes
                    // −3 and adds 3 to Fark.
                    long tam = (long)Math.Round(sayilan, MidpointRounding.AwayFromZero);
                    long miktar = tam - sistem;
                    if (miktar != 0)
                    {
                        // All counts made on the same day share the source number SAYIM-yyyyMMdd.
                        // The movement is saved with Denetim turned off.
                        app.Kaydet("stok_hareket", new Kayit
                        {
                            ["tarih"] = (object)Formatting.Simdi(),
                            ["urun_id"] = urunId,
                            ["tur"] = "sayim_farki",
                            ["miktar"] = miktar,
                            ["kaynak_tur"] = "sayim",
                            ["kaynak_no"] = (object)("SAYIM-" + Saat.Simdi.ToString("yyyyMMdd", Inv)),
                            ["aciklama"] =
                                "Stok sayımı: sayılan " + tam + ", sistem " + sistem,
                        }, secenekler: new KaydetSecenek { Sessiz = true, Denetim = false });
                        sonuc.Fark += Math.Abs(miktar);
                    }

                    // Every counted product is included in Guncel, including those whose count
                    // matched the system stock.
                    sonuc.Guncel++;
                    continue;
                }

                // Cost mode patches only the fields whose cells parse as numbers. Rows with none
                // of them are neither saved nor counted.
                var yama = new Kayit();
                foreach (string alan in new[]
                         {
                             "alis_maliyeti", "paketleme_maliyeti", "hedef_marj",
                         })
                    if (Formatting.SayiCoz(Hucre(satir, esle, alan)) is { } deger)
                        yama[alan] = deger;
                if (yama.Count > 0)
                {
                    app.Kaydet("urun", yama, urunId, secenekler: KaydetSecenek.SessizSecenek);
                    sonuc.Guncel++;
                }
            }
            catch (DogrulamaHatasi ex)
            {
                sonuc.Hatalar.Add((barkod ?? stokKodu) + ": " + string.Join(" ", ex.Hatalar.Values));
            }
            catch (Hata ex)
            {
                sonuc.Hatalar.Add((barkod ?? stokKodu) + ": " + ex.Message);
            }
        }

        // The log entry targets the stock-movement table in count mode and the product table
        // otherwise.
        app.KayitEkle("ice", sayim ? "stok_hareket" : "urun", null,
            (sayim ? "Stok sayımı: " : "Toplu maliyet: ") + sonuc.Guncel + " ürün");
        return sonuc;
    }

    // ---- Dışa aktarma satırları ve içe aktarma şablonları ----

    /// <summary>Pasif olmayan ilanların stok/fiyat tablosu: ilk satır başlıktır.</summary>
    public static List<string[]> StokFiyatSatirlari(Uygulama app, long? magazaId)
    {
        var p = new List<object>();
        string sql = "SELECT i.*, u.`barkod`, u.`stok_kodu`, u.`ad`, u.`kullanilabilir_stok`, "
                     + "u.`guvenlik_stoku` FROM `ilan` i JOIN `urun` u ON u.`id` = i.`urun_id` "
                     + "WHERE i.`ilan_durumu` <> 'pasif'";
        // A null or non-positive store id exports listings of all stores.
        if (magazaId is > 0)
        {
            sql += " AND i.`magaza_id` = ?";
            p.Add(magazaId.Value);
        }

        var sonuc = new List<string[]>
        {
            new[]
            {
                "Mağaza", "Barkod", "Pazaryeri ürün kodu", "Stok kodu", "Ürün", "Satış fiyatı (KDV dahil)", "Liste fiyatı", "Gönderilecek stok"
            },
        };
        // Rows are ordered by store and then product name. A blank listing barcode falls back to
        // the product barcode, and a missing list price gives an empty cell.
        foreach (var r in app.Db.Satirlar(
                     sql + " ORDER BY i.`magaza_id`, u.`ad`", p))
            sonuc.Add(new[]
            {
                app.GorunumAdi("magaza", r.Tam("magaza_id")),
                OrderHelpers.BosNull(r["ilan_barkod"]) ?? r.Metin("barkod"),
                r.Metin("pazaryeri_kodu"), r.Metin("stok_kodu"),
                r.Metin("ad"), PkRapor.SayiCsv(r["satis_fiyati"]),
                r["liste_fiyati"] != null ? PkRapor.SayiCsv(r["liste_fiyati"]) : string.Empty,
                Math.Max(0L, r.Tam("kullanilabilir_stok")
                             - r.Tam("guvenlik_stoku")).ToString(Inv),
            });
        return sonuc;
    }

    /// <summary>
    /// Returns the header row followed by sample rows for the given import type. The headers
    /// normalise to synonyms of the matching import, and an unknown type yields a single "Barkod"
    /// column. The statement sample uses "Alacak"/"Borç", so it takes the credit-minus-debit path.
    /// </summary>
    public static List<string[]> OrnekSablon(string tur)
    {
        // The dd.MM.yyyy form is read by TarihCoz's day-first pattern when the template is
        // imported back.
        string bugun = Saat.Simdi.ToString("dd.MM.yyyy", Inv);
        return tur switch
        {
            "siparis" =>
            [
                new[]
                {
                    "Sipariş Numarası", "Paket No", "Sipariş Tarihi", "Sipariş Statüsü", "Barkod", "Stok Kodu", "Ürün Adı", "Adet", "Birim Fiyatı", "İndirim Tutarı", "Komisyon Oranı",
                    "Alıcı", "Telefon", "İl", "İlçe", "Teslimat Adresi", "Kargo Firması", "Kargo Kodu", "Kargo Takip Numarası", "Kargo Desi", "Vergi Kimlik Numarası", "Vergi Dairesi", "Şirket İsmi"
                },
                new[]
                {
                    "10254879631", "3021548796", Saat.Simdi.ToString("dd.MM.yyyy HH:mm", Inv), "Kargoya Verildi", "8690000000017", "DH-001",
                    "Ürün adı", "1", "299,90", "0", "19,5", "Ad Soyad", "05321234567", "Bursa", "Nilüfer", "Mahalle, sokak, no", "Trendyol Express",
                    "7330000000123456", "TEX123456789", "2", string.Empty, string.Empty, string.Empty,
                },
            ],
            "ekstre" =>
            [
                new[]
                {
                    "İşlem Tarihi", "Sipariş No", "İşlem Tipi", "Açıklama", "Alacak", "Borç"
                },
                new[] { bugun, "10254879631", "Satış", "Sipariş satış tutarı", "299,90", string.Empty },
                new[] { bugun, "10254879631", "Komisyon", "Komisyon faturası", string.Empty, "70,18" },
                new[] { bugun, "10254879631", "Kargo", "Kargo faturası", string.Empty, "81,60" },
                new[] { bugun, "10254879631", "Stopaj", "E-ticaret stopajı %1", string.Empty, "2,50" },
            ],
            "maliyet" =>
            [
                new[]
                {
                    "Barkod", "Stok Kodu", "Alış Maliyeti", "Paketleme Maliyeti", "Hedef Marj"
                },
                new[] { "8690000000017", "DH-001", "145,00", "6,00", "20" },
            ],
            "sayim" =>
            [
                new[]
                {
                    "Barkod", "Stok Kodu", "Sayılan"
                },
                new[] { "8690000000017", "DH-001", "42" },
            ],
            _ =>
            [
                [
                    "Barkod"
                ],
            ],
        };
    }
}
