/*
 * Tests the data layer's rules against a company opened with the real sector definition, so hooks,
 * defaults and permissions run as they do in the program. Each test opens its own Firma in a using
 * block and works through its App: saving and deleting records with their child rows, the business
 * formulas the jobs rely on, query conditions and parameter binding, nested transactions, role
 * permissions and number and date formatting. The helpers at the top build stores, products,
 * suppliers, line rows and orders with fixed values, so the asserted totals can be traced by hand.
 * Most saves pass the silent option; the test that checks notifications saves without it.
 */
using CY.Veri;

namespace PazarKarPro.Tests;

/// <summary>
/// The data rules the program's jobs rest on, run through a company opened with the real sector,
/// so its definition and hooks take part as they do in the program.
/// </summary>
public class VeriKurallari
{
    /// <summary>
    /// Passed to every save except the one test that asserts a notification and so saves without
    /// it.
    /// </summary>
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    #region | Helpers
    /// <summary>
    /// Creates a store with only the fields the tests need; leaving the hour argument null stores
    /// an empty shipping time, which the condition tests count as the null case.
    /// </summary>
    static long Magaza(Uygulama app, string ad, string pazaryeri = "trendyol", object? saat = null) =>
        app.Kaydet("magaza", new Kayit { ["magaza_adi"] = ad, ["pazaryeri"] = pazaryeri, ["kargolama_suresi_saat"] = saat }, secenekler: Sessiz);

    /// <summary>
    /// Every product is 30 by 20 by 10 cm, which the sector computes as desi 2; the desi test
    /// doubles en_cm to get 4.
    /// </summary>
    static long Urun(Uygulama app, string kod) => app.Kaydet("urun", new Kayit
    {
        ["ad"] = "Ürün " + kod, ["stok_kodu"] = kod, ["en_cm"] = 30, ["boy_cm"] = 20, ["yukseklik_cm"] = 10,
    }, secenekler: Sessiz);

    static long Tedarikci(Uygulama app) => app.Kaydet("tedarikci", new Kayit { ["unvan"] = "Toptancı A.Ş." }, secenekler: Sessiz);

    /// <summary>
    /// An id of 0 marks a new child row; a real id makes Kaydet update that row in place. VAT is
    /// fixed at 20 percent, which the purchase totals below rely on.
    /// </summary>
    static Kayit Kalem(long urun, int miktar, decimal fiyat, long id = 0) => new()
    {
        ["id"] = id, ["urun_id"] = urun, ["miktar"] = miktar, ["birim_fiyat"] = fiyat, ["kdv_orani"] = 20,
    };

    /// <summary>
    /// Reads a single integer from raw SQL, with values bound in order to the ? placeholders.
    /// </summary>
    static long Say(Uygulama app, string sql, params object?[] p) => app.Db.DegerTam(sql, p);

    // An order of 2025-03-01, every line at 300 (the job tests' orders).
    static long Siparis(Uygulama app, long magaza, string durum, Kayit? ek, params (long Urun, int Adet)[] kalemler) =>
        IsTestleri.Siparis(app, magaza, "S-" + Guid.NewGuid().ToString("N")[..8], durum, "2025-03-01 10:00:00", ek, kalemler);

    /// <summary>
    /// Turns a stored value into a decimal so amounts compare regardless of how the database
    /// returned them.
    /// </summary>
    static decimal D(object? v) => Cevir.Ondalik(v);
    #endregion

    #region | Kaydet pipeline
    /// <summary>
    /// Defaults come from the sector setting or the definition and are applied only when inserting,
    /// and only to fields left out.
    /// </summary>
    [Fact]
    public void Kaydet_VarsayilanlarYalnizYeniKayittaVeEksikAlana()
    {
        using var f = new Firma();
        var app = f.App;

        // Sector default (the setting, else its definition default 1) and field defaults.
        var a = app.Bul("magaza", Magaza(app, "A"))!;
        // With no stopaj_orani setting, the definition default of 1 is used; komisyon_kdv_orani
        // and aktif get their field defaults.
        Assert.Equal(1m, Cevir.Ondalik(a["stopaj_orani"]));
        Assert.Equal(20m, Cevir.Ondalik(a["komisyon_kdv_orani"]));
        Assert.Equal(1, a.Tam("aktif"));

        // Changing the setting changes the default for stores created afterwards.
        app.AyarYaz("stopaj_orani", "2");
        Assert.Equal(2m, Cevir.Ondalik(app.Bul("magaza", Magaza(app, "B"))!["stopaj_orani"]));

        // A value given, even 0, is kept.
        var c = app.Kaydet("magaza", new Kayit { ["magaza_adi"] = "C", ["pazaryeri"] = "n11", ["stopaj_orani"] = 0 }, secenekler: Sessiz);
        // An explicit 0 is a given value, not a missing one, so the default of 1 does not replace
        // it.
        Assert.Equal(0m, Cevir.Ondalik(app.Bul("magaza", c)!["stopaj_orani"]));

        // An update applies no defaults: a cleared field stays empty.
        app.Kaydet("magaza", new Kayit { ["komisyon_kdv_orani"] = null }, a.Id, secenekler: Sessiz);
        var a2 = app.Bul("magaza", a.Id)!;
        // Updating with null clears the field, and no default is applied to refill it.
        Assert.Null(a2["komisyon_kdv_orani"]);
        Assert.Equal("A", a2.Metin("magaza_adi"));
        // A partial update writes only the keys it is given, so the name and rate stay as stored.
        Assert.Equal(1m, Cevir.Ondalik(a2["stopaj_orani"]));
    }

    /// <summary>
    /// The before-save hook sees the incoming fields merged over the stored row, and validation
    /// runs only after the hooks.
    /// </summary>
    [Fact]
    public void Kaydet_OnceKancasiBirlesmisKaydiGorur_DogrulamaKancalardanSonra()
    {
        using var f = new Firma();
        var app = f.App;
        var u = Urun(app, "U1");
        // 30 by 20 by 10 cm gives desi 2.
        Assert.Equal(2m, Cevir.Ondalik(app.Bul("urun", u)!["desi"]));

        // Only en_cm is given: the hook computes desi from the stored boy and yükseklik, and the
        // required ad/stok_kodu come from the stored row.
        app.Kaydet("urun", new Kayit { ["en_cm"] = 60 }, u, secenekler: Sessiz);
        // Doubling en_cm to 60 with the stored boy and yükseklik doubles desi to 4.
        Assert.Equal(4m, Cevir.Ondalik(app.Bul("urun", u)!["desi"]));

        // tarih is required and empty here; the KaydetOnce hook fills it before validation, and
        // stores a loss as negative.
        var h = app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = u, ["tur"] = "fire", ["miktar"] = 3 }, secenekler: Sessiz);
        var hareket = app.Bul("stok_hareket", h)!;
        Assert.NotNull(Cevir.Tarih(hareket["tarih"]));
        // A loss of 3 is stored as -3, so adding up movements gives the stock directly.
        Assert.Equal(-3, hareket.Tam("miktar"));

        // Messages by field, for every broken field; nothing is written.
        var hata = Assert.Throws<DogrulamaHatasi>(() =>
            app.Kaydet("magaza", new Kayit { ["magaza_adi"] = "Eksik", ["kargolama_suresi_saat"] = "yirmi dört" }, secenekler: Sessiz));
        // Every broken field is reported in one exception: the hour is not a number and pazaryeri
        // is missing. Sorting the keys keeps the check independent of their order.
        Assert.Equal(new[] { "kargolama_suresi_saat", "pazaryeri" }, hata.Hatalar.Keys.Order());
        Assert.Contains("Pazaryeri", hata.Hatalar["pazaryeri"]);
        // Validation failed, so no store row exists.
        Assert.Equal(0, app.Say("magaza"));

        // A child row's message is keyed by table and row.
        var t = Tedarikci(app);
        var kalemHatasi = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("alis",
            new Kayit { ["tedarikci_id"] = t, ["tarih"] = "2025-03-01" },
            kalemler: [Kalem(u, 1, 10), new Kayit { ["urun_id"] = u, ["miktar"] = 2 }], secenekler: Sessiz));
        // The second line, at index 1 from zero, has no birim_fiyat; its key names the child table
        // and row, and the purchase header is not written either.
        Assert.Equal(new[] { "alis_kalem[1].birim_fiyat" }, kalemHatasi.Hatalar.Keys);
        Assert.Equal(0, app.Say("alis"));
    }

    /// <summary>
    /// The after-save hook runs once the new id and child rows exist; the save also writes a log
    /// row, raises a notification and announces the change.
    /// </summary>
    [Fact]
    public void Kaydet_SonraKancasiKimligiVeKalemleriGorur_DefterVeDuyuru()
    {
        using var f = new Firma();
        var app = f.App;
        var u = Urun(app, "U1");
        var t = Tedarikci(app);
        var bildirimler = new List<(string, string)>();
        // No silent option is passed below, so the success notification is raised and captured
        // here.
        app.Bildirildi += (tur, mesaj) => bildirimler.Add((tur, mesaj));
        var duyurular = new List<(string, long)>();
        void Dinle(string v, long id) => duyurular.Add((v, id));
        // Degisti is static, so the handler is removed in finally to keep other tests' saves out
        // of this list and this list out of theirs.
        KayitIslemleri.Degisti += Dinle;
        long a;
        try
        {
            a = app.Kaydet("alis", new Kayit { ["tedarikci_id"] = t, ["tarih"] = "2025-03-01" },
                kalemler: [Kalem(u, 3, 10), Kalem(u, 1, 5.5m)]);
        }
        finally { KayitIslemleri.Degisti -= Dinle; }

        // The after-hook read the child rows by the new id and wrote the totals back.
        var alis = app.Bul("alis", a)!;
        // 3 × 10 + 1 × 5.5 = 35.5 before VAT; 20 percent VAT adds 7.1, giving 42.6.
        Assert.Equal(35.5m, Cevir.Ondalik(alis["ara_toplam"]));
        Assert.Equal(42.6m, Cevir.Ondalik(alis["genel_toplam"]));

        // An insert writes exactly one 'ekle' row to islem_kaydi for this purchase.
        Assert.Equal(1, Say(app, "SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'ekle' AND `varlik` = 'alis' AND `kayit_id` = ?", a));
        Assert.Contains(("basari", "Alış kaydedildi."), bildirimler);
        Assert.Contains(("alis", a), duyurular);
    }

    /// <summary>
    /// Passing no kalemler leaves the child rows alone; passing a list replaces them, matched by
    /// id.
    /// </summary>
    [Fact]
    public void Kaydet_KalemlerNullKorunur_VerilenKumeYerineGecer()
    {
        using var f = new Firma();
        var app = f.App;
        var u = Urun(app, "U1");
        var a = app.Kaydet("alis", new Kayit { ["tedarikci_id"] = Tedarikci(app), ["tarih"] = "2025-03-01" },
            kalemler: [Kalem(u, 3, 10), Kalem(u, 1, 5)], secenekler: Sessiz);
        var ilk = app.Kalemler("alis", a);

        // Updating only the header with kalemler left null keeps the same line ids.
        app.Kaydet("alis", new Kayit { ["aciklama"] = "not" }, a, secenekler: Sessiz);
        Assert.Equal(ilk.Select(k => k.Id), app.Kalemler("alis", a).Select(k => k.Id));

        // A row with its id is updated in place, one without is added, a missing one is deleted.
        app.Kaydet("alis", new Kayit(), a, kalemler: [Kalem(u, 5, 10, ilk[0].Id), Kalem(u, 2, 1)], secenekler: Sessiz);
        var sonra = app.Kalemler("alis", a);
        Assert.Equal(2, sonra.Count);
        // The row sent with its id keeps that id and gets the new quantity.
        Assert.Equal(ilk[0].Id, sonra[0].Id);
        Assert.Equal(5, sonra[0].Tam("miktar"));
        Assert.DoesNotContain(sonra, k => k.Id == ilk[1].Id);
        // The totals are recomputed from the new set: 5 × 10 + 2 × 1 = 52.
        Assert.Equal(52m, Cevir.Ondalik(app.Bul("alis", a)!["ara_toplam"]));
        // Two updates so far, so two 'guncelle' log rows.
        Assert.Equal(2, Say(app, "SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'guncelle' AND `varlik` = 'alis' AND `kayit_id` = ?", a));

        // An empty list, unlike null, deletes every line.
        app.Kaydet("alis", new Kayit(), a, kalemler: [], secenekler: Sessiz);
        Assert.Empty(app.Kalemler("alis", a));
    }
    #endregion

    #region | Sil and its hooks
    /// <summary>
    /// An issued invoice cannot be deleted, and a refused delete leaves the invoice, its lines and
    /// the log untouched.
    /// </summary>
    [Fact]
    public void Sil_KesilmisFaturaReddedilir_HicbirSeySilinmez()
    {
        using var f = new Firma();
        var app = f.App;
        var fatura = new Kayit { ["siparis_id"] = 1, ["durum"] = "kesildi" };
        Kayit[] kalemler = [new() { ["aciklama"] = "Çay bardağı", ["miktar"] = 2, ["birim_fiyat"] = 50 }];

        // KaydetOnce refuses an issued invoice without its official number.
        Assert.Throws<Hata>(() => app.Kaydet("fatura", fatura, kalemler: kalemler, secenekler: Sessiz));
        Assert.Equal(0, app.Say("fatura"));

        fatura["resmi_no"] = "GIB2025000000001";
        var id = app.Kaydet("fatura", fatura, kalemler: kalemler, secenekler: Sessiz);
        var hata = Assert.Throws<Hata>(() => app.Sil("fatura", id));
        Assert.Contains("silinemez", hata.Message);
        Assert.NotNull(app.Bul("fatura", id));
        Assert.Single(app.Kalemler("fatura", id));
        // The refused delete wrote no 'sil' log row.
        Assert.Equal(0, Say(app, "SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'sil'"));

        // Once cancelled, the invoice can be deleted together with its lines, and the delete is
        // logged.
        app.Kaydet("fatura", new Kayit { ["durum"] = "iptal" }, id, secenekler: Sessiz);
        app.Sil("fatura", id);
        Assert.Null(app.Bul("fatura", id));
        Assert.Equal(0, Say(app, "SELECT COUNT(*) FROM `fatura_kalem` WHERE `fatura_id` = ?", id));
        Assert.Equal(1, Say(app, "SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'sil' AND `varlik` = 'fatura' AND `kayit_id` = ?", id));
    }

    /// <summary>
    /// Stock movements created by a purchase cannot be deleted on their own; hand-entered ones can,
    /// and each delete recounts the product's stock.
    /// </summary>
    [Fact]
    public void Sil_OtomatikStokHareketiReddedilir_SilSonraStoguYeniler()
    {
        using var f = new Firma();
        var app = f.App;
        var u = Urun(app, "U1");
        var a = app.Kaydet("alis", new Kayit { ["tedarikci_id"] = Tedarikci(app), ["tarih"] = "2025-03-01", ["durum"] = "teslim_alindi" },
            kalemler: [Kalem(u, 3, 10)], secenekler: Sessiz);
        long Stok() => app.Bul("urun", u)!.Tam("fiziksel_stok");
        // Saving the purchase as received created a movement of 3 and raised physical stock to 3.
        Assert.Equal(3, Stok());

        var otomatik = app.Listele("stok_hareket", new Kosul { ["kaynak_tur"] = "alis", ["kaynak_id"] = a });
        Assert.Single(otomatik);
        // The purchase's own movement is refused and the stock stays at 3.
        Assert.Throws<Hata>(() => app.Sil("stok_hareket", otomatik[0].Id));
        Assert.NotNull(app.Bul("stok_hareket", otomatik[0].Id));
        Assert.Equal(3, Stok());

        var elle = app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = u, ["tur"] = "fire", ["miktar"] = 1 }, secenekler: Sessiz);
        // A hand-entered loss of 1 lowers stock to 2, and deleting it brings it back to 3.
        Assert.Equal(2, Stok());
        app.Sil("stok_hareket", elle);
        Assert.Equal(3, Stok());

        // The purchase's delete hooks take its movements along and recount the stock.
        app.Sil("alis", a);
        Assert.Equal(0, app.Say("stok_hareket"));
        Assert.Equal(0, Say(app, "SELECT COUNT(*) FROM `alis_kalem` WHERE `alis_id` = ?", a));
        Assert.Equal(0, Stok());
    }
    #endregion

    #region | Business rules the jobs rest on (OrderHelpers and the definition's formulas)
    /// <summary>
    /// An order saved without a carrier takes the store's default carrier; one given explicitly is
    /// kept.
    /// </summary>
    [Fact]
    public void Siparis_KargoFirmasiVerilmezseMagazaninVarsayilani()
    {
        using var f = new Firma();
        var app = f.App;
        var m = app.Kaydet("magaza", new Kayit { ["magaza_adi"] = "A", ["pazaryeri"] = "pttavm", ["varsayilan_kargo"] = "ptt" }, secenekler: Sessiz);
        var u = Urun(app, "U1");

        Assert.Equal("ptt", app.Bul("siparis", Siparis(app, m, "yeni", null, (u, 1)))!.Metin("kargo_firmasi"));
        Assert.Equal("aras", app.Bul("siparis", Siparis(app, m, "yeni", new Kayit { ["kargo_firmasi"] = "aras" }, (u, 1)))!.Metin("kargo_firmasi"));
    }

    /// <summary>
    /// A day's ad spend for a store is shared among that day's orders, and re-shared when one is
    /// deleted.
    /// </summary>
    [Fact]
    public void Siparis_SilinenSiparisinReklamPayiKalanlaraDagitilir()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app, "A");
        var u = Urun(app, "U1");
        var s1 = Siparis(app, m, "yeni", null, (u, 1));
        var s2 = Siparis(app, m, "yeni", null, (u, 3));
        var r = app.Kaydet("reklam", new Kayit { ["tarih"] = "2025-03-01", ["magaza_id"] = m, ["kampanya_adi"] = "K", ["harcama"] = 100 }, secenekler: Sessiz);
        // The two orders' lines stand 1 to 3, so the spend of 100 splits as 25 and 75.
        Assert.Equal((25m, 75m), (D(app.Bul("siparis", s1)!["toplam_reklam"]), D(app.Bul("siparis", s2)!["toplam_reklam"])));

        app.Sil("siparis", s1);
        Assert.Equal(100m, D(app.Bul("siparis", s2)!["toplam_reklam"]));
        // With the first order gone, the remaining order carries all 100, and the ad's distributed
        // amount stays 100.
        Assert.Equal(100m, D(app.Bul("reklam", r)!["dagitilan"]));

        // The last order of the day gone, nothing is distributed.
        app.Sil("siparis", s2);
        // With no orders left for the day, nothing is distributed.
        Assert.Equal(0m, D(app.Bul("reklam", r)!["dagitilan"]));
    }

    /// <summary>
    /// Cancelling a purchase sets the cost back to the average of the receipts that remain, not to
    /// one derived from today's stock.
    /// </summary>
    [Fact]
    public void Alis_GeriAlinincaMaliyetKalanGirislerinOrtalamasi()
    {
        using var f = new Firma();
        var app = f.App;
        var u = Urun(app, "U1");
        app.Kaydet("urun", new Kayit { ["alis_maliyeti"] = 100 }, u, secenekler: Sessiz);
        app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = u, ["tur"] = "acilis", ["miktar"] = 10, ["birim_maliyet"] = 100 }, secenekler: Sessiz);
        var a = app.Kaydet("alis", new Kayit { ["tedarikci_id"] = Tedarikci(app), ["tarih"] = "2025-03-01", ["durum"] = "teslim_alindi" },
            kalemler: [Kalem(u, 10, 132)], secenekler: Sessiz);
        decimal Maliyet() => D(app.Bul("urun", u)!["alis_maliyeti"]);
        // 10 units at 100 plus 10 at 132 averages to (1000 + 1320) / 20 = 116.
        Assert.Equal(116m, Maliyet());

        // Five sold since: the stock of today no longer tells what the receipt was averaged with.
        Siparis(app, Magaza(app, "A"), "kargoya_verildi", null, (u, 5));
        app.Kaydet("alis", new Kayit { ["durum"] = "iptal" }, a, secenekler: Sessiz);
        // After the cancel only the opening entry of 10 at 100 remains, so the cost returns to
        // 100.
        Assert.Equal(100m, Maliyet());
        // 10 opening + 10 received - 5 sold = 15; cancelling removes the 10 received, leaving 5.
        Assert.Equal(5, app.Bul("urun", u)!.Tam("fiziksel_stok"));
    }

    /// <summary>
    /// A return's quantity is checked against the product's total across all lines of the order,
    /// not a single line.
    /// </summary>
    [Fact]
    public void Iade_UrununSiparistekiTumSatirlariSayilir()
    {
        using var f = new Firma();
        var app = f.App;
        var u = Urun(app, "U1");
        var s = Siparis(app, Magaza(app, "A"), "teslim_edildi", null, (u, 1), (u, 1));
        Kayit Iade(int adet) => new()
        {
            ["siparis_id"] = s, ["urun_id"] = u, ["adet"] = adet, ["neden"] = "kusurlu", ["talep_tarihi"] = "2025-03-05",
        };

        // The order holds the product on two lines of 1 each, so 3 exceeds the 2 ordered and the
        // message states the 2.
        var hata = Assert.Throws<Hata>(() => app.Kaydet("iade", Iade(3), secenekler: Sessiz));
        Assert.Contains("siparişte 2", hata.Message);
        // A return of 2 matches the sum of both lines and is accepted.
        app.Kaydet("iade", Iade(2), secenekler: Sessiz);
        Assert.Equal(1, app.Say("iade"));
    }

    /// <summary>
    /// An invoice gets its type from its fields and its amounts from its lines, until it is issued.
    /// </summary>
    [Fact]
    public void Fatura_TurVeTutarlarKalemlerdenIzlenir_KesilinceDonar()
    {
        using var f = new Firma();
        var app = f.App;
        Kayit Satir(int miktar, long id = 0) => new() { ["id"] = id, ["aciklama"] = "Termos", ["miktar"] = miktar, ["birim_fiyat"] = 50, ["kdv_orani"] = 20 };
        decimal[] Toplamlar(long id) => app.Bul("fatura", id) is { } k ? [D(k["matrah"]), D(k["kdv_tutari"]), D(k["genel_toplam"])] : [];

        // Saved as the form saves it: no type, no amounts.
        var id = app.Kaydet("fatura", new Kayit { ["siparis_id"] = 1, ["tckn_vkn"] = "1234567890" }, kalemler: [Satir(2)], secenekler: Sessiz);
        // A ten-digit tckn_vkn yields the type e_fatura.
        Assert.Equal("e_fatura", app.Bul("fatura", id)!.Metin("tur"));
        // 2 × 50 = 100 base, 20 percent VAT is 20, total 120; each line also stores its own amount
        // and VAT.
        Assert.Equal([100m, 20m, 120m], Toplamlar(id));
        var satir = app.Kalemler("fatura", id).Single();
        Assert.Equal((100m, 20m), (D(satir["tutar"]), D(satir["kdv_tutari"])));

        app.Kaydet("fatura", new Kayit(), id, kalemler: [Satir(1, satir.Id)], secenekler: Sessiz);
        // Updating the line to quantity 1 recomputes the totals as 50, 10 and 60.
        Assert.Equal([50m, 10m, 60m], Toplamlar(id));

        // Once issued, the amounts stay as they were issued.
        app.Kaydet("fatura", new Kayit { ["durum"] = "kesildi", ["resmi_no"] = "GIB2025000000001" }, id, secenekler: Sessiz);
        app.Kaydet("fatura", new Kayit(), id, kalemler: [Satir(3, satir.Id)], secenekler: Sessiz);
        // After issuing, a line update to 3 changes neither the totals nor the stored line amount.
        Assert.Equal([50m, 10m, 60m], Toplamlar(id));
        Assert.Equal(50m, D(app.Kalemler("fatura", id).Single()["tutar"]));
    }

    /// <summary>
    /// Expense VAT is computed from tutar and kdv_orani when not entered; an entered amount is
    /// kept, and with no rate the field stays empty.
    /// </summary>
    [Fact]
    public void Gider_KdvTutariOrandanHesaplanir_GirilenKorunur()
    {
        using var f = new Firma();
        var app = f.App;
        decimal? Kdv(Kayit k) => app.Bul("gider", app.Kaydet("gider", k, secenekler: Sessiz))!["kdv_tutari"] is { } d ? D(d) : null;

        // 1000 at 20 percent gives 200.
        Assert.Equal(200m, Kdv(new Kayit { ["tarih"] = "2025-03-01", ["tutar"] = 1000, ["kdv_orani"] = 20 }));
        Assert.Equal(150m, Kdv(new Kayit { ["tarih"] = "2025-03-01", ["tutar"] = 1000, ["kdv_orani"] = 20, ["kdv_tutari"] = 150 }));
        Assert.Null(Kdv(new Kayit { ["tarih"] = "2025-03-01", ["tutar"] = 1000 }));
    }
    #endregion

    #region | Kosul, SQL binding, transactions
    /// <summary>
    /// Four stores with shipping hours 24, 48, 72 and none give the counts below.
    /// </summary>
    [Fact]
    public void Kosul_DiziIn_Operatorler_Null_HamParca_BosDizi()
    {
        using var f = new Firma();
        var app = f.App;
        Magaza(app, "Ada", "trendyol", 24);
        Magaza(app, "Bora", "n11", 48);
        Magaza(app, "Bulut", "hepsiburada", 72);
        Magaza(app, "Cem", "pttavm");

        // An array value becomes an IN list; with a != key a list becomes NOT IN, matching the
        // other two stores.
        Assert.Equal(2, app.Say("magaza", new Kosul { ["pazaryeri"] = new[] { "trendyol", "n11" } }));
        Assert.Equal(2, app.Say("magaza", new Kosul { ["pazaryeri !="] = new List<string> { "trendyol", "n11" } }));
        // An operator after the field name compares: 48 and 72 are at least 48, only 24 is below.
        Assert.Equal(2, app.Say("magaza", new Kosul { ["kargolama_suresi_saat >="] = 48 }));
        Assert.Equal(1, app.Say("magaza", new Kosul { ["kargolama_suresi_saat <"] = 48 }));
        // Three stores differ from the one marketplace; a null value matches only the store with
        // no hours.
        Assert.Equal(3, app.Say("magaza", new Kosul { ["pazaryeri <>"] = "n11" }));
        Assert.Equal(1, app.Say("magaza", new Kosul { ["kargolama_suresi_saat"] = null }));
        // An empty array matches nothing instead of producing invalid SQL.
        Assert.Equal(0, app.Say("magaza", new Kosul { ["pazaryeri"] = Array.Empty<string>() }));

        // Terms are ANDed, a raw fragment included; sorting and limit apply after them.
        var k = new Kosul { ["kargolama_suresi_saat >"] = 0 };
        // A key without a value is added as a raw SQL fragment, ANDed with the other terms.
        k.Add("`magaza_adi` LIKE 'B%'");
        // The fragment and the positive hours leave the stores with 48 and 72 hours; sorting by
        // hours descending and limiting to 1 leaves the 72-hour store.
        Assert.Equal(new[] { "Bulut" }, app.Listele("magaza", k, "kargolama_suresi_saat DESC", 1).Select(m => m.Metin("magaza_adi")));
        // Topla takes the same condition without a limit: 48 + 72 = 120.
        Assert.Equal(120m, app.Topla("magaza", "kargolama_suresi_saat", k));
    }

    /// <summary>
    /// Placeholders are bound in order and a ? inside quotes is text, so the six values here fill
    /// the six bare placeholders.
    /// </summary>
    [Fact]
    public void Db_SoruIsaretleriSirayla_TirnakIcindekiSayilmaz()
    {
        using var f = new Firma();
        var app = f.App;
        Magaza(app, "Soru?", "n11", 24);

        var s = app.Db.Satir("SELECT '?' AS `soru`, ? AS `a`, ? AS `b`, ? * 2 AS `c`, ? AS `d`, `magaza_adi` FROM `magaza` "
            + "WHERE `pazaryeri` = ? AND `magaza_adi` <> 'x?y' AND `kargolama_suresi_saat` >= ?", 7, "iki", 1.25m, null, "n11", 24)!;
        // The quoted '?' comes back as text and took no value.
        Assert.Equal("?", s.Metin("soru"));
        Assert.Equal(7, s.Tam("a"));
        Assert.Equal("iki", s.Metin("b"));
        // 1.25 bound to the third placeholder doubles to 2.5.
        Assert.Equal(2.5m, Cevir.Ondalik(s["c"]));
        Assert.Null(s["d"]);
        // Both the bound name and the quoted 'x?y' leave the row with a ? in its name matched.
        Assert.Equal("Soru?", s.Metin("magaza_adi"));

        // A date binds as the stored text form, so it compares with stored dates.
        Assert.Equal("2025-03-01 08:30:00", app.Db.Satir("SELECT ? AS `t`", new DateTime(2025, 3, 1, 8, 30, 0))!.Metin("t"));
        // Two placeholders with one value throws instead of binding null.
        Assert.ThrowsAny<Exception>(() => app.Db.Satirlar("SELECT ? , ?", 1));
    }

    /// <summary>
    /// An inner transaction that fails is undone alone, while the outer one goes on; a failure in
    /// the outer one undoes everything inside it.
    /// </summary>
    [Fact]
    public void Db_IcIslemGeriAlinir_DisIslemKalir()
    {
        using var f = new Firma();
        var app = f.App;
        const string ekle = "INSERT INTO `tedarikci` (`unvan`) VALUES (?)";
        long Var(string unvan) => Say(app, "SELECT COUNT(*) FROM `tedarikci` WHERE `unvan` = ?", unvan);

        app.Db.Islem(() =>
        {
            app.Db.Calistir(ekle, "dış");
            Assert.Throws<Hata>(() => app.Db.Islem(() => { app.Db.Calistir(ekle, "iç"); throw new Hata("iç hata"); }));
            app.Db.Islem(() => app.Db.Calistir(ekle, "iç tamam"));
        });
        // Only the failed inner insert is missing; the outer insert and the successful inner one
        // remain.
        Assert.Equal((1, 0, 1), (Var("dış"), Var("iç"), Var("iç tamam")));

        // An outer failure undoes a completed inner part and a Kaydet made inside it.
        Assert.Throws<InvalidOperationException>(() => app.Db.Islem(() =>
        {
            app.Db.Islem(() => app.Db.Calistir(ekle, "geri"));
            Magaza(app, "Geri");
            throw new InvalidOperationException();
        }));
        // The completed inner insert and the store saved by Kaydet are both rolled back with the
        // outer failure.
        Assert.Equal(0, Var("geri"));
        Assert.Equal(0, app.Say("magaza"));
    }

    /// <summary>
    /// Db.Guncelle writes only keys that are table columns, so a record read with Bul can be
    /// written back as it is.
    /// </summary>
    [Fact]
    public void Guncelle_KolonOlmayanAnahtarlariAtlar()
    {
        using var f = new Firma();
        var app = f.App;
        var u = Urun(app, "U1");

        // A record read with Bul carries its id and virtual fields; writing it back must work.
        var k = app.Bul("urun", u)!;
        // stok_durumu is a computed field; with no stock it reads as tukendi.
        Assert.Equal("tukendi", k.Metin("stok_durumu"));
        k["ad"] = "Yeni ad";
        // The id and computed fields are skipped, and one row is updated.
        Assert.Equal(1, app.Db.Guncelle("urun", k, u));
        Assert.Equal("Yeni ad", app.Bul("urun", u)!.Metin("ad"));
        // With no column among the keys, nothing is written and 0 rows are reported.
        Assert.Equal(0, app.Db.Guncelle("urun", new Kayit { ["yok_boyle_alan"] = 1, ["stok_durumu"] = "normal" }, u));
    }
    #endregion

    #region | Users and permissions
    /// <summary>
    /// Permissions come from a role's read and write lists; the administrator may do everything,
    /// and a failed login leaves the current identity in place.
    /// </summary>
    [Fact]
    public void Yetki_RolunOkuYazListesi_YoneticiHerSey_YanlisSifre()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app, "Ana mağaza");
        var u = Urun(app, "U1");
        // The first identity in a new company is the administrator, allowed every table, action
        // and role, and sees profit fields.
        Assert.True(app.Kimlik.Yonetici);
        Assert.True(app.Kimlik.Izin("fatura", "yaz"));
        Assert.True(app.Kimlik.RolIzinli(["muhasebe"]));
        Assert.Equal("1", app.Bul("urun", u)!.Metin("kar_gorunur"));

        app.KullaniciOlustur("Oya Operasyon", "oya@firma.com", "Gizli-123", "operasyon");
        // E-mails are compared regardless of case, so the same address in capitals is refused.
        Assert.Throws<Hata>(() => app.KullaniciOlustur("Başka", "OYA@firma.com", "x", "muhasebe"));
        // Passwords are case-sensitive, and an unknown address fails too; after both failures the
        // administrator is still signed in.
        Assert.False(app.GirisYap("oya@firma.com", "gizli-123"));
        Assert.False(app.GirisYap("yok@firma.com", "Gizli-123"));
        Assert.True(app.Kimlik.Yonetici);

        // Login trims the e-mail and ignores its case.
        Assert.True(app.GirisYap(" Oya@Firma.com ", "Gizli-123"));
        var k = app.Kimlik;
        Assert.Equal(("operasyon", false), (k.Rol, k.Yonetici));
        // The operations role may write products and read stores, but not write stores or read
        // invoices.
        Assert.True(k.Izin("urun", "yaz"));
        Assert.True(k.Izin("magaza", "oku"));
        Assert.False(k.Izin("magaza", "yaz"));
        Assert.False(k.Izin("fatura", "oku"));
        // RolIzinli is true when the current role is in the list.
        Assert.True(k.RolIzinli(["operasyon", "muhasebe"]));
        Assert.False(k.RolIzinli(["muhasebe"]));
        // Profit fields follow the role (OrderHelpers.KarGorur), and so do the reports and pages of cost or profit.
        Assert.Equal("0", app.Bul("urun", u)!.Metin("kar_gorunur"));
        // Collects the keys of the reports and pages the current identity may open.
        string[] Acilan() => [.. app.Tanim.Raporlar.Concat(app.Tanim.Sayfalar).Where(app.Kimlik.Izin).Select(s => s.Anahtar).Order()];
        Assert.Equal(["beklenen-odemeler", "fatura-hazirlik", "siparis-hazirlama", "veri-aktarim"], Acilan());

        // Creating or deleting a store is refused for this role, so one store remains, while a
        // product write is allowed.
        Assert.Throws<Hata>(() => Magaza(app, "Yetkisiz"));
        Assert.Throws<Hata>(() => app.Sil("magaza", m));
        Assert.Equal(1, app.Say("magaza"));
        app.Kaydet("urun", new Kayit { ["raf"] = "A-1" }, u, secenekler: Sessiz);
        Assert.Equal("A-1", app.Bul("urun", u)!.Metin("raf"));

        app.KullaniciOlustur("Mehmet Muhasebe", "mehmet@firma.com", "Gizli-123", "muhasebe");
        Assert.True(app.GirisYap("mehmet@firma.com", "Gizli-123"));
        // The accounting role sees profit, and every report and page opens for it.
        Assert.True(OrderHelpers.KarGorur(app));
        Assert.Equal(app.Tanim.Raporlar.Count + app.Tanim.Sayfalar.Count, Acilan().Length);
    }
    #endregion

    #region | Formatting that callers compare or parse
    /// <summary>
    /// Money and number text must read back to the same value through SayiCoz.
    /// </summary>
    [Fact]
    public void Bicim_ParaVeSayi_GeriOkunur()
    {
        // 1234.565 rounds to 1234.57, with dot thousands, comma decimals and the lira sign; null
        // shows as zero.
        Assert.Equal("1.234,57 ₺", Formatting.ParaBicim(1234.565m));
        Assert.Equal("-12,00 ₺", Formatting.ParaBicim(-12));
        Assert.Equal("0,00 ₺", Formatting.ParaBicim(null));
        Assert.Equal("1.234.567", Formatting.SayiBicim(1234567.4));

        // The price box shows SayiKisa and reads it back with SayiCoz.
        foreach (var x in new[] { 1234.5m, 19.5m, 20m, -3.25m, 0.07m })
            Assert.Equal(x, Formatting.SayiCoz(Formatting.SayiKisa(x, 2)));
        // Rounded to two decimals, 12.345 becomes 12,35.
        Assert.Equal("12,35", Formatting.SayiKisa(12.345m, 2));

        // What users type and what spreadsheets and CSV files hold.
        Assert.Equal(12450.75m, Formatting.SayiCoz("12.450,75"));
        Assert.Equal(299.9m, Formatting.SayiCoz("299,90"));
        Assert.Equal(1.5m, Formatting.SayiCoz("1.5"));
        Assert.Equal(1234m, Formatting.SayiCoz("1.234"));
        // Currency and percent signs are dropped; blank or non-numeric text gives null.
        Assert.Equal(1200m, Formatting.SayiCoz("₺ 1.200"));
        Assert.Equal(20m, Formatting.SayiCoz("%20"));
        Assert.Equal(-72m, Formatting.SayiCoz("-72"));
        Assert.Null(Formatting.SayiCoz(" "));
        Assert.Null(Formatting.SayiCoz("abc"));

        // A number box keeps its value as invariant text in the page's parameters and reads it
        // back: at the box's decimals it comes back unchanged, never a thousand times larger.
        foreach (var (yazilan, deger) in new[] { ("0,125", 0.13m), ("1,500", 1.5m), ("12.450,75", 12450.75m), ("1.200", 1200m) })
        {
            // With two decimals, "0,125" rounds to 0.13 and "1,500" reads as 1.5.
            var d = Formatting.SayiCoz(yazilan, 2)!.Value;
            Assert.Equal(deger, d);
            // The invariant text uses a dot as decimal, so with decimals given a dot followed by
            // three digits must stay a decimal point, not a thousands mark.
            Assert.Equal(d, Formatting.SayiCoz(d.ToString(System.Globalization.CultureInfo.InvariantCulture), 2));
        }
    }

    /// <summary>
    /// Date text must sort like the time it stands for, and shown or typed forms must parse back to
    /// the stored form.
    /// </summary>
    [Fact]
    public void Bicim_TarihlerSiralanirVeGeriCozulur()
    {
        // Stored dates are compared as text, so their forms must sort like time.
        var bugun = Formatting.Bugun();
        // Today and now are in the stored form, and now begins with today.
        var simdi = Formatting.Simdi();
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}$", bugun);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", simdi);
        Assert.StartsWith(bugun, simdi);
        // One day earlier sorts before today under ordinal comparison.
        Assert.True(string.CompareOrdinal(Formatting.TarihEkle(bugun, -1), bugun) < 0);
        // Adding one day to the 28th of February in a leap year gives the 29th; adding two days
        // keeps the time.
        Assert.Equal("2024-02-29", Formatting.TarihEkle("2024-02-28", 1));
        Assert.Equal("2024-03-02 14:30:00", Formatting.TarihEkle("2024-02-29 14:30:00", 2));
        // The day difference counts calendar days from the first date to the second, ignoring the
        // time, so three days earlier gives -3.
        Assert.Equal(-3, Formatting.GunFarki("2025-01-04", "2025-01-01 23:59:00"));

        // Shown dates are day.month.year; the time is added only when the stored value has one.
        Assert.Equal("05.03.2024", Formatting.TarihBicim("2024-03-05 14:30:00"));
        Assert.Equal("05.03.2024 14:30", Formatting.TarihSaatBicim("2024-03-05 14:30:00"));
        Assert.Equal("05.03.2024", Formatting.TarihSaatBicim("2024-03-05"));
        // Null or unreadable text shows as empty.
        Assert.Equal("", Formatting.TarihBicim(null));
        Assert.Equal("", Formatting.TarihBicim("yarın"));

        // Shown, typed or stored: all come back to the stored form.
        Assert.Equal("2024-03-05", Alan.TarihCoz(Formatting.TarihBicim("2024-03-05")));
        // Unpadded day and month and a value with time all parse to the date alone; an impossible
        // day gives null.
        Assert.Equal("2024-03-05", Alan.TarihCoz("5.3.2024"));
        Assert.Equal("2024-03-05", Alan.TarihCoz("2024-03-05 14:30:00"));
        Assert.Null(Alan.TarihCoz("31.02.2024"));
        // Cevir.Tarih reads the stored text with its time into a DateTime.
        Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), Cevir.Tarih("2024-03-05 14:30:00"));
    }
    #endregion
}
