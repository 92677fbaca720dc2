using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CY.Arayuz;

namespace CY.Veri;

/// <summary>Where a company's files are: the database and the documents folder.</summary>
public sealed record Yollar(string Klasor)
{
    public string VeriTabani => Path.Combine(Klasor, "veri.db");
    public string BelgelerKlasoru => Path.Combine(Klasor, "Belgeler");
    public static string VarsayilanKlasor(string asciiAd) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), asciiAd);
}

/// <summary>The signed-in user: permissions come from the role's oku/yaz lists in the definition.</summary>
public sealed class Kimlik(long id, string adSoyad, string rol, RolTanimi? tanim)
{
    public const string YoneticiRolu = "yonetici";

    public long Id => id;
    public string AdSoyad => adSoyad;
    public string Rol => rol;
    public bool Yonetici => rol == YoneticiRolu || tanim?.Yonetici == true;

    /// <summary>"yaz" implies "oku"; the administrator may do all.</summary>
    public bool Izin(string varlik, string islem) =>
        Yonetici || tanim?.Yaz?.Contains(varlik) == true || islem == "oku" && tanim?.Oku?.Contains(varlik) == true;

    public bool RolIzinli(IEnumerable<string> roller) => Yonetici || roller.Contains(rol);

    /// <summary>A report or page that names no roles is open to all.</summary>
    public bool Izin(SayfaTanimi sayfa) => sayfa.Roller is null || RolIzinli(sayfa.Roller);
}

/// <summary>
/// One open company: its definition, behaviours, database and the signed-in user. Records go
/// through Kaydet/Bul/Listele/Sil, which run the sector's hooks and compute virtual fields.
/// </summary>
public sealed class Uygulama : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly KaydetSecenek Olagan = new();
    static readonly Regex SiraDeseni = new(@"^([a-z_][a-z0-9_]*)(?:\s+(ASC|DESC))?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public ArayuzSektoru Sektor { get; }
    public Tanim Tanim { get; }
    public Davranis Davranis { get; } = new();
    public Database Db { get; }
    public Yollar Yollar { get; }
    public Kimlik Kimlik { get; private set; }

    /// <summary>(tur, mesaj): "basari", "uyari" or "hata". The screens listen to it.</summary>
    public event Action<string, string>? Bildirildi;

    Uygulama(ArayuzSektoru sektor, string klasor)
    {
        Sektor = sektor;
        Yollar = new Yollar(klasor);
        Directory.CreateDirectory(klasor);
        Tanim = Tanim.Oku(sektor.GetType().Assembly);
        Db = new Database(Yollar.VeriTabani);
        sektor.Davranislar(Davranis);
        // Headless runs (tests, demo loading) act as the administrator until someone signs in.
        Kimlik = new Kimlik(0, "Yönetici", Kimlik.YoneticiRolu, Tanim.Roller.GetValueOrDefault(Kimlik.YoneticiRolu));
        TablolariKur();
    }

    /// <summary>Opens the company in klasor, creating its database and tables as needed.</summary>
    public static Uygulama Ac(ArayuzSektoru sektor, string klasor) => new(sektor, klasor);

    public void Dispose() => Db.Dispose();

    #region | Tables
    void TablolariKur() => Db.Islem(() =>
    {
        foreach (var v in Tanim.Varliklar.Values)
        {
            var kolonlar = v.Kolonlar.Select(a => (a.Ad, a.SqlTuru)).ToList();
            if (v.Ust is { } ust && !v.Alanlar.ContainsKey(ust + "_id")) kolonlar.Add((ust + "_id", "INTEGER"));
            TabloKur(v.Ad, kolonlar);
            // Child keys and relations are what lists and hooks look rows up by.
            foreach (var (ad, _) in kolonlar.Where(k => k.Ad == v.Ust + "_id" || v.Alan(k.Ad)?.Tur == "iliski"))
                Db.Calistir($"CREATE INDEX IF NOT EXISTS `ix_{v.Ad}_{ad}` ON {Database.Ad(v.Ad)} ({Database.Ad(ad)})");
        }
        TabloKur("kullanici", [("ad_soyad", "TEXT"), ("eposta", "TEXT"), ("sifre_ozeti", "TEXT"), ("rol", "TEXT"), ("aktif", "INTEGER")]);
        TabloKur("islem_kaydi", [("zaman", "TEXT"), ("kullanici", "TEXT"), ("islem", "TEXT"), ("varlik", "TEXT"), ("kayit_id", "INTEGER"), ("aciklama", "TEXT")]);
        Db.Calistir("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
    });

    /// <summary>Creates the table, or adds the columns a newer definition has.</summary>
    void TabloKur(string tablo, List<(string Ad, string Tur)> kolonlar)
    {
        var mevcut = Db.Kolonlar(tablo);
        if (mevcut.Count == 0)
            Db.Calistir($"CREATE TABLE {Database.Ad(tablo)} (`id` INTEGER PRIMARY KEY AUTOINCREMENT"
                + string.Concat(kolonlar.Select(k => $", {Database.Ad(k.Ad)} {k.Tur}")) + ")");
        else
            foreach (var (ad, tur) in kolonlar.Where(k => !mevcut.Contains(k.Ad)))
                Db.Calistir($"ALTER TABLE {Database.Ad(tablo)} ADD COLUMN {Database.Ad(ad)} {tur}");
        Db.KolonlarUnut(tablo);
    }
    #endregion

    #region | Saving
    /// <summary>
    /// Inserts (id null) or updates a record through the whole pipeline, in one transaction:
    /// permission, merge onto the stored row, defaults, normalising, KaydetOnce hooks, validation,
    /// write, child rows (when kalemler is given, the set is replaced), formula fields, KaydetSonra
    /// hooks, log.
    /// </summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null,
        KaydetSecenek? secenekler = null)
    {
        var sec = secenekler ?? Olagan;
        var v = Varlik(varlik);
        if (sec.Denetim && !Kimlik.Izin(varlik, "yaz")) throw new Hata($"{Baslik(v)} kaydetme yetkiniz yok.");
        var kalemAdi = kalemler is null ? null : KalemTablosu(varlik) ?? throw new Hata($"{Baslik(v)} için kalem tablosu yok.");
        var kv = kalemAdi is null ? null : Varlik(kalemAdi);

        var yeniId = Db.Islem(() =>
        {
            Kayit? eski = null;
            Kayit yeni;
            if (id is > 0)
            {
                eski = Satir(varlik, id.Value) ?? throw new Hata("Kayıt bulunamadı.");
                yeni = eski.Kopya();
                foreach (var (alan, deger) in kayit) yeni[alan] = deger;
            }
            else yeni = VarsayilanlarIle(varlik, kayit.Kopya());
            Normallestir(v, yeni);

            // Child rows keep their id apart: it decides update or insert, and is no field.
            List<(long Id, Kayit Satir)>? satirlar = null;
            if (kalemler is not null)
            {
                satirlar = kalemler.Select(k => (k.Id, k.Id > 0 ? k.Kopya() : VarsayilanlarIle(kalemAdi!, k.Kopya()))).ToList();
                foreach (var (_, s) in satirlar) Normallestir(kv!, s);
            }
            var kancaKalemleri = satirlar?.Select(s => s.Satir).ToList();

            foreach (var kanca in Davranis.KaydetOnceKancalari(varlik)) kanca(yeni, eski, this, kancaKalemleri);
            if (sec.Denetim) Denetle(v, yeni, kv, kancaKalemleri, varlik + "_id");

            long kayitId;
            if (eski is null) kayitId = Db.Ekle(varlik, yeni);
            else
            {
                kayitId = eski.Id;
                // Only changed columns, so a row a hook already updated is not written back stale.
                var degisen = new Kayit();
                foreach (var (a, d) in yeni)
                    if (!Ayni(eski[a], d)) degisen[a] = d;
                Db.Guncelle(varlik, degisen, kayitId);
            }

            if (satirlar is not null) KalemleriYaz(varlik, kalemAdi!, kayitId, satirlar);
            if (kv is not null) Formuller(kv, varlik + "_id", kayitId);
            Formuller(v, "id", kayitId);
            yeni["id"] = kayitId;
            foreach (var kanca in Davranis.KaydetSonraKancalari(varlik)) kanca(yeni, eski, this, kancaKalemleri);
            KayitEkle(eski is null ? "ekle" : "guncelle", varlik, kayitId, GorunumAdi(varlik, yeni));
            return kayitId;
        });

        if (!sec.Sessiz)
        {
            Bildir("basari", $"{(v.Tekil is { Length: > 0 } t ? t : Baslik(v))} kaydedildi.");
            KayitIslemleri.Duyur(varlik, yeniId);
        }
        return yeniId;
    }

    static bool Ayni(object? a, object? b) => (a is null) == (b is null) && Cevir.Metin(a) == Cevir.Metin(b);

    /// <summary>Replaces the child set: rows with an id are updated, the rest inserted, the missing deleted.</summary>
    void KalemleriYaz(string varlik, string kalemAdi, long ustId, List<(long Id, Kayit Satir)> satirlar)
    {
        var anahtar = varlik + "_id";
        var mevcut = Db.KolonTam($"SELECT `id` FROM {Database.Ad(kalemAdi)} WHERE {Database.Ad(anahtar)} = ?", ustId).ToHashSet();
        var kalan = new HashSet<long>();
        foreach (var (satirId, s) in satirlar)
        {
            s[anahtar] = ustId;
            if (mevcut.Contains(satirId))
            {
                Db.Guncelle(kalemAdi, s, satirId);
                kalan.Add(satirId);
                s["id"] = satirId;
            }
            else s["id"] = Db.Ekle(kalemAdi, s);
        }
        foreach (var silinecek in mevcut.Except(kalan))
            Db.Calistir($"DELETE FROM {Database.Ad(kalemAdi)} WHERE `id` = ?", silinecek);
    }

    /// <summary>Stores the definition's formula fields of the rows whose key column is id; each formula sees the row as written.</summary>
    void Formuller(VarlikTanimi v, string anahtar, long id)
    {
        var atamalar = v.Kolonlar.Where(a => a.Formul is not null).Select(a => $"{Database.Ad(a.Ad)} = ({a.Formul})").ToList();
        if (atamalar.Count > 0)
            Db.Calistir($"UPDATE {Database.Ad(v.Ad)} SET {string.Join(", ", atamalar)} WHERE {Database.Ad(anahtar)} = ?", id);
    }

    /// <summary>Registered defaults, then the definition's; each only where the key is absent.</summary>
    public Kayit VarsayilanlarIle(string varlik, Kayit k)
    {
        foreach (var (alan, deger) in Davranis.Varsayilanlar(varlik))
            if (!k.ContainsKey(alan)) k[alan] = deger(this);
        foreach (var a in Varlik(varlik).Alanlar.Values)
            if (a.Varsayilan is { } j && !a.Sanal && !k.ContainsKey(a.Ad)) k[a.Ad] = JsonDegeri(j);
        return k;
    }

    /// <summary>Drops id and virtual fields; bool → 1/0, DateTime → text, blank non-text values → null.</summary>
    static void Normallestir(VarlikTanimi v, Kayit k)
    {
        k.Remove("id");
        foreach (var a in v.Alanlar.Values.Where(a => a.Sanal)) k.Remove(a.Ad);
        foreach (var alan in k.Keys.ToList())
        {
            var a = v.Alan(alan);
            k[alan] = k[alan] switch
            {
                bool b => b ? 1 : 0,
                DateTime t => a?.Tur == "tarih" ? Formatting.Gun(t) : Formatting.TarihSaat(t),
                string s when a is not null && string.IsNullOrWhiteSpace(s) && a.Tur is not ("metin" or "uzun_metin") => null,
                string s when a is not null => s.Trim(),
                var d => d,
            };
        }
    }

    /// <summary>Required fields and number/date types of the record and of its child rows.</summary>
    static void Denetle(VarlikTanimi v, Kayit yeni, VarlikTanimi? kv, List<Kayit>? kalemler, string ustAnahtar)
    {
        var hatalar = new Dictionary<string, string>();
        AlanlariDenetle(v, yeni, null, "", hatalar);
        if (kv is not null && kalemler is not null)
            for (int i = 0; i < kalemler.Count; i++)
                AlanlariDenetle(kv, kalemler[i], ustAnahtar, $"{i + 1}. satır: ", hatalar, $"{kv.Ad}[{i}].");
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    static void AlanlariDenetle(VarlikTanimi v, Kayit k, string? atla, string onEk, Dictionary<string, string> hatalar, string anahtarOnEki = "")
    {
        foreach (var a in v.Kolonlar.Where(a => a.Ad != atla))
        {
            var etiket = a.Etiket is { Length: > 0 } e ? e : a.Ad;
            var d = k[a.Ad];
            // A relation pointing at id 0 points at nothing.
            var bos = Cevir.Bos(d) || a.Tur == "iliski" && Cevir.Tam(d) == 0;
            string? mesaj = bos ? (a.Zorunlu ? $"{etiket} boş bırakılamaz." : null)
                : a.Tur is "tam" or "ondalik" or "para" or "oran" && !Cevir.SayisalMi(d) ? $"{etiket} sayı olmalı."
                : a.Tur is "tarih" or "tarih_saat" && Cevir.Tarih(d) is null ? $"{etiket} geçerli bir tarih olmalı."
                : null;
            if (mesaj is not null) hatalar[anahtarOnEki + a.Ad] = onEk + mesaj;
        }
    }

    /// <summary>Deletes a record and its child rows; SilOnce may block with Hata, SilSonra gets the snapshot.</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (!Kimlik.Izin(varlik, "yaz")) throw new Hata($"{Baslik(v)} silme yetkiniz yok.");
        Db.Islem(() =>
        {
            var k = Satir(varlik, id) ?? throw new Hata("Kayıt bulunamadı.");
            var ad = GorunumAdi(varlik, k);
            foreach (var kanca in Davranis.SilOnceKancalari(varlik)) kanca(k, this);
            if (KalemTablosu(varlik) is { } kalemAdi)
                Db.Calistir($"DELETE FROM {Database.Ad(kalemAdi)} WHERE {Database.Ad(varlik + "_id")} = ?", id);
            Db.Calistir($"DELETE FROM {Database.Ad(varlik)} WHERE `id` = ?", id);
            foreach (var kanca in Davranis.SilSonraKancalari(varlik)) kanca(k, this);
            KayitEkle("sil", varlik, id, ad);
        });
        KayitIslemleri.Duyur(varlik, id);
    }
    #endregion

    #region | Reading
    /// <summary>The stored row plus the virtual fields; null when absent.</summary>
    public Kayit? Bul(string varlik, long id)
    {
        Varlik(varlik);
        return Satir(varlik, id) is { } k ? Sanallar(varlik, k) : null;
    }

    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? siralama = null, int? limit = null)
    {
        var v = Varlik(varlik);
        var p = new List<object?>();
        var sql = $"SELECT * FROM {Database.Ad(varlik)}{kosul?.Sql(p)} ORDER BY {Siralama(siralama ?? v.Siralama ?? "id ASC")}";
        if (limit is { } n) { sql += " LIMIT ?"; p.Add(n); }
        var satirlar = Db.Satirlar(sql, p);
        foreach (var k in satirlar) Sanallar(varlik, k);
        return satirlar;
    }

    public int Say(string varlik, Kosul? kosul = null)
    {
        Varlik(varlik);
        var p = new List<object?>();
        return (int)Db.DegerTam($"SELECT COUNT(*) FROM {Database.Ad(varlik)}{kosul?.Sql(p)}", [.. p]);
    }

    public decimal Topla(string varlik, string alan, Kosul? kosul = null)
    {
        Varlik(varlik);
        var p = new List<object?>();
        return Db.DegerOndalik($"SELECT COALESCE(SUM({Database.Ad(alan)}), 0) FROM {Database.Ad(varlik)}{kosul?.Sql(p)}", [.. p]);
    }

    /// <summary>The child rows of a record, in id order.</summary>
    public List<Kayit> Kalemler(string varlik, long id)
    {
        var kalemAdi = KalemTablosu(varlik) ?? throw new Hata($"{Baslik(Varlik(varlik))} için kalem tablosu yok.");
        var satirlar = Db.Satirlar($"SELECT * FROM {Database.Ad(kalemAdi)} WHERE {Database.Ad(varlik + "_id")} = ? ORDER BY `id`", id);
        foreach (var k in satirlar) Sanallar(kalemAdi, k);
        return satirlar;
    }

    /// <summary>
    /// Whether the current user may see a field of a record (a child row's field: of its parent
    /// record): the field's flag, a Sanal field of that entity, is "1".
    /// </summary>
    public bool Gorunur(string varlik, AlanTanimi a, Kayit k) => a.Gorunurluk is not { } bayrak
        || (k.ContainsKey(bayrak) ? k[bayrak] : Davranis.Sanallar(varlik).FirstOrDefault(s => s.Alan == bayrak).Hesap?.Invoke(k, this))?.ToString() == "1";

    /// <summary>The stored row alone: no virtual fields.</summary>
    Kayit? Satir(string varlik, long id) => Db.Satir($"SELECT * FROM {Database.Ad(varlik)} WHERE `id` = ?", id);

    /// <summary>Virtual fields in registration order, so a later one can read an earlier one.</summary>
    Kayit Sanallar(string varlik, Kayit k)
    {
        foreach (var (alan, hesap) in Davranis.Sanallar(varlik)) k[alan] = hesap(k, this);
        return k;
    }

    static string Siralama(string siralama) => string.Join(", ", siralama.Split(',').Select(parca =>
    {
        var m = SiraDeseni.Match(parca.Trim());
        if (!m.Success) throw new Hata($"Geçersiz sıralama: {siralama}");
        return $"`{m.Groups[1].Value}` {(m.Groups[2].Success ? m.Groups[2].Value.ToUpperInvariant() : "ASC")}";
    }));

    string? KalemTablosu(string varlik)
    {
        var ad = Varlik(varlik).Kalem ?? varlik + "_kalem";
        return Tanim.Varliklar.ContainsKey(ad) ? ad : null;
    }

    /// <summary>The assertion of the self-tests; hooks use it as a guard too.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata(mesaj);
    }
    #endregion

    #region | Display
    public VarlikTanimi Varlik(string varlik) => Tanim.VarlikBul(varlik) ?? throw new Hata($"Tanımsız kayıt türü: {varlik}");

    static string Baslik(VarlikTanimi v) => v.Baslik is { Length: > 0 } b ? b : v.Ad;

    /// <summary>A value as the user sees it: a choice's label, else formatted by the field's type.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (Cevir.Bos(deger)) return "";
        var a = Varlik(varlik).Alan(alan);
        if (a is null) return Cevir.Metin(deger);
        if (a.Secenekler?.TryGetValue(Cevir.Metin(deger), out var etiket) == true) return etiket;
        return a.Tur switch
        {
            "para" => Formatting.ParaBicim(deger),
            "oran" => "%" + Formatting.SayiKisa(deger),
            "ondalik" => Formatting.SayiKisa(deger),
            "tam" => Formatting.SayiBicim(deger),
            "tarih" => Formatting.TarihBicim(deger),
            "tarih_saat" => Formatting.TarihSaatBicim(deger),
            "evet_hayir" => Cevir.Tam(deger) != 0 ? "Evet" : "Hayır",
            "iliski" when a.Iliski is { } hedef => GorunumAdi(hedef, Cevir.Tam(deger)),
            _ => Cevir.Metin(deger),
        };
    }

    /// <summary>The record's display name; "" when it does not exist.</summary>
    public string GorunumAdi(string varlik, long id)
    {
        if (id <= 0) return "";
        var v = Varlik(varlik);
        // Virtual fields cost queries; they are computed only when the display name uses one.
        var k = v.Gorunum.Any(a => v.Alan(a)?.Sanal == true) ? Bul(varlik, id)
            : Satir(varlik, id);
        return k is null ? "" : GorunumAdi(varlik, k);
    }

    /// <summary>The definition's display fields joined with " · "; a relation shows the related record's name.</summary>
    public string GorunumAdi(string varlik, Kayit kayit)
    {
        var v = Varlik(varlik);
        var parcalar = v.Gorunum.Select(a => Goster(varlik, a, kayit[a])).Where(p => p.Length > 0).ToList();
        return parcalar.Count > 0 ? string.Join(" · ", parcalar) : kayit.Id > 0 ? "#" + kayit.Id.ToString(Inv) : "";
    }

    /// <summary>A notice for the user; with no screen listening it goes to the console.</summary>
    public void Bildir(string tur, string mesaj)
    {
        if (Bildirildi is { } dinleyen) dinleyen(tur, mesaj);
        else Console.WriteLine($"[{tur}] {mesaj}");
    }
    #endregion

    #region | Settings
    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.Satir("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar)?.MetinVeyaNull("deger") ?? varsayilan;

    public void AyarYaz(string anahtar, string? deger) =>
        Db.Calistir("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>
    /// A sector setting: the stored value, else the definition's default (what the settings page
    /// shows), else the caller's. Typed by the definition.
    /// </summary>
    public object? SektorAyar(string anahtar, object? varsayilan = null)
    {
        var tanim = Tanim.Ayarlar.FirstOrDefault(a => a.Anahtar == anahtar);
        if (Ayar(anahtar) is { } kayitli && !string.IsNullOrWhiteSpace(kayitli))
            return tanim?.Tur switch
            {
                "tam" => Cevir.Tam(kayitli),
                "ondalik" => Cevir.Ondalik(kayitli),
                "evet_hayir" => Dogru(kayitli),
                _ => kayitli,
            };
        return tanim?.Varsayilan is { } j && JsonDegeri(j) is { } d ? d : varsayilan;
    }

    public long SektorAyarTam(string anahtar, long varsayilan = 0) => Cevir.Tam(SektorAyar(anahtar, varsayilan));
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0m) => Cevir.Ondalik(SektorAyar(anahtar, varsayilan));
    public bool SektorAyarBool(string anahtar, bool varsayilan = false) => Dogru(SektorAyar(anahtar, varsayilan));

    static bool Dogru(object? d) => d is bool b ? b : Cevir.Metin(d).Trim().ToLowerInvariant() is "1" or "true" or "evet";

    /// <summary>A default from the definition as a record value: a number, text, or a bool as 1/0.</summary>
    public static object? JsonDegeri(JsonElement? j) => j?.ValueKind switch
    {
        JsonValueKind.Number => j.Value.TryGetInt64(out var l) ? l : j.Value.GetDecimal(),
        JsonValueKind.String => j.Value.GetString(),
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => null,
    };
    #endregion

    #region | Users and the activity log
    /// <summary>Appends to the activity log ("Yönetim › İşlem Geçmişi").</summary>
    public void KayitEkle(string islem, string varlik, long? id, string aciklama) =>
        Db.Calistir("INSERT INTO `islem_kaydi` (`zaman`, `kullanici`, `islem`, `varlik`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
            Formatting.Simdi(), Kimlik.AdSoyad, islem, varlik, id, aciklama);

    /// <summary>Creates a login user; the password is kept as a salted PBKDF2 hash.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        eposta = eposta.Trim().ToLowerInvariant();
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) > 0)
            throw new Hata($"{eposta} adresiyle bir kullanıcı zaten var.");
        return Db.Ekle("kullanici", new Kayit
        {
            ["ad_soyad"] = adSoyad.Trim(), ["eposta"] = eposta, ["sifre_ozeti"] = SifreOzeti(sifre), ["rol"] = rol, ["aktif"] = 1,
        });
    }

    /// <summary>Signs in: the identity becomes the user's; false on a wrong e-mail or password.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        var k = Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ? AND COALESCE(`aktif`, 1) <> 0", eposta.Trim().ToLowerInvariant());
        if (k is null || !SifreDogru(sifre, k.Metin("sifre_ozeti"))) return false;
        Kimlik = new Kimlik(k.Id, k.Metin("ad_soyad"), k.Metin("rol"), Tanim.Roller.GetValueOrDefault(k.Metin("rol")));
        return true;
    }

    const int Tekrar = 100_000;

    static string SifreOzeti(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tekrar, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${Tekrar}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    static bool SifreDogru(string sifre, string kayitli)
    {
        var p = kayitli.Split('$');
        if (p.Length != 4 || !int.TryParse(p[1], NumberStyles.None, Inv, out var tekrar)) return false;
        var beklenen = Convert.FromBase64String(p[3]);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[2]), tekrar, HashAlgorithmName.SHA256, beklenen.Length);
        return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
    }
    #endregion
}
