/*
 * Drives each job on a new Firma company per test. The helpers in the first region seed a PttAVM
 * store, products with a 300 listing and orders of 300 lines; they also write import files into
 * the company folder and print a record's document to text. Imports read a file with
 * PkAktarim.DosyaTablosu and hand its header and rows to the matching importer, and PDFs are read
 * back with PdfPig with whitespace stripped. Results are checked through app.Bul, Listele, Say,
 * Topla and direct SQL, with expected figures traced from the seeded rates.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;

namespace PazarKarPro.Tests;

/// <summary>
/// One test per job a user runs (spec/schema-and-jobs.md §4), each on a fresh company opened
/// through the program's sector and fed with data the test makes. No WPF type is on any path.
/// </summary>
public class IsTestleri
{
    /// <summary>
    /// Dates are formatted with the invariant culture, so the yyyy-MM-dd and dd.MM.yyyy strings do
    /// not depend on the machine's settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;
    const string BarkodA = "8690000000011", BarkodB = "8690000000028";

    #region | Data the tests make
    // A PttAVM store with the ptt tariff bands (1–2 desi 60, 2–5 desi 80), fee 10, withholding 1%:
    // one unit at 300 then gives net 250, commission 60, shipping 60, profit 15, payout 141,5.
    static long Magaza(Uygulama app, string ad = "Test Magaza")
    {
        // Tariff rows carry no store id, so they are written only while the table is empty; a
        // second Magaza call reuses them instead of adding duplicate bands.
        if (app.Say("kargo_tarife") == 0)
            foreach (var (min, max, ucret) in new[] { (0, 1, 50), (1, 2, 60), (2, 5, 80), (5, 10, 110) })
                app.Kaydet("kargo_tarife", new Kayit { ["pazaryeri"] = "pttavm", ["kargo_firmasi"] = "ptt", ["desi_min"] = min, ["desi_max"] = max, ["ucret"] = ucret, ["aktif"] = 1 }, secenekler: Sessiz);
        // Returns the new store's id. The fee, withholding and VAT rates set here produce the
        // deductions worked out above.
        return app.Kaydet("magaza", new Kayit
        {
            ["magaza_adi"] = ad, ["pazaryeri"] = "pttavm", ["varsayilan_kargo"] = "ptt", ["hizmet_bedeli"] = 10, ["stopaj_orani"] = 1,
            ["komisyon_kdv_orani"] = 20, ["kargo_kdv_orani"] = 20, ["kargolama_suresi_saat"] = 24, ["odeme_vadesi_gun"] = 10, ["aktif"] = 1,
        }, secenekler: Sessiz);
    }

    // Cost 100 + packaging 5, 30×20×10 cm = 2 desi, VAT 20; listed at 300 with 20% commission.
    static long Urun(Uygulama app, long magaza, string barkod, string ad, string stokKodu, long acilis = 0)
    {
        var u = app.Kaydet("urun", new Kayit
        {
            ["ad"] = ad, ["stok_kodu"] = stokKodu, ["barkod"] = barkod, ["kategori"] = "mutfak", ["kdv_orani"] = 20, ["alis_maliyeti"] = 100,
            ["paketleme_maliyeti"] = 5, ["hedef_marj"] = 25, ["en_cm"] = 30, ["boy_cm"] = 20, ["yukseklik_cm"] = 10, ["agirlik_kg"] = 1.2m,
            ["kritik_stok"] = 2, ["raf"] = "A-01", ["aktif"] = 1,
        }, secenekler: Sessiz);
        app.Kaydet("ilan", new Kayit { ["urun_id"] = u, ["magaza_id"] = magaza, ["komisyon_orani"] = 20, ["satis_fiyati"] = 300, ["ilan_durumu"] = "aktif" }, secenekler: Sessiz);
        // Opening stock is an 'acilis' movement dated 30 days back at unit cost 100; with acilis 0
        // no movement is written and the product starts with none.
        if (acilis > 0)
            app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = u, ["tur"] = "acilis", ["miktar"] = acilis, ["birim_maliyet"] = 100, ["tarih"] = Gun(-30) }, secenekler: Sessiz);
        return u;
    }

    // Every line at 300, no discount, VAT 20.
    internal static long Siparis(Uygulama app, long magaza, string no, string durum, string tarih, Kayit? ek, params (long Urun, int Adet)[] kalemler)
    {
        // ek carries extra fields such as buyer, address or delivery date. The number, store, date
        // and status arguments are assigned afterwards, so they override ek, while TryAdd sets the
        // default buyer only when ek has none.
        var k = ek?.Kopya() ?? new Kayit();
        k["siparis_no"] = no;
        k["magaza_id"] = magaza;
        k["siparis_tarihi"] = tarih;
        k["durum"] = durum;
        k.TryAdd("musteri_adi", "Test Alici");
        // Each (product, quantity) pair becomes one line at 300 with no discount and VAT 20, saved
        // with the order in one Kaydet call that returns the order's id.
        return app.Kaydet("siparis", k, kalemler: kalemler.Select(x => new Kayit
        {
            ["urun_id"] = x.Urun, ["adet"] = x.Adet, ["birim_fiyat"] = 300, ["indirim"] = 0, ["kdv_orani"] = 20,
        }).ToList(), secenekler: Sessiz);
    }

    /// <summary>
    /// Gives "yyyy-MM-dd HH:mm:ss" offset by gun days from Saat.Bugun; Gun(-10) is ten days back at
    /// 10:00:00, and [..10] keeps only its date.
    /// </summary>
    static string Gun(int gun, string saat = "10:00:00") => Saat.Bugun.AddDays(gun).ToString("yyyy-MM-dd", Inv) + " " + saat;

    /// <summary>
    /// Reads a stored value as decimal through Cevir.Ondalik so asserts can compare it with decimal
    /// literals.
    /// </summary>
    static decimal D(object? v) => Cevir.Ondalik(v);

    /// <summary>
    /// Joins the rows with CRLF and writes them as UTF-8 with a byte-order mark into the company
    /// folder, which goes away when the Firma is disposed.
    /// </summary>
    static string Csv(Uygulama app, string ad, params string[] satirlar)
    {
        var yol = Path.Combine(app.Yollar.Klasor, ad);
        File.WriteAllText(yol, string.Join("\r\n", satirlar), new UTF8Encoding(true));
        return yol;
    }

    // PdfPig reads each glyph; spacing depends on the layout, so texts are compared without it.
    static string Duz(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Joins every page's text and strips whitespace, so a phrase broken over a line or page still
    /// matches once Icerir strips its own spaces too.
    /// </summary>
    static string PdfMetni(byte[] pdf)
    {
        using var belge = PdfDocument.Open(pdf);
        return Duz(string.Concat(belge.GetPages().Select(p => p.Text)));
    }

    static void Icerir(string metin, params string[] parcalar)
    {
        foreach (var p in parcalar) Assert.Contains(Duz(p), metin);
    }

    // As the record's print menu does (Gezgin.Yazdir) without the WPF window: condition, writer, PDF.
    static string Yazdir(Uygulama app, string belge, string varlik, long id)
    {
        var k = app.Bul(varlik, id)!;
        // The document's BelgeAcik condition must hold for this record before anything is drawn.
        Assert.True(app.Davranis.BelgeAcik(belge, k, app));
        // Single throws unless exactly one document definition has this key. Its Baslik is the
        // title, the record's display name the next argument, and null is passed for the number.
        var y = BelgeServisi.Yazici(app, app.Tanim.Belgeler.Single(b => b.Anahtar == belge).Baslik, app.GorunumAdi(varlik, k), null, Saat.Bugun);
        // BelgeBul returns the document's fill delegate, which draws the record onto the writer
        // before Pdf() renders it.
        app.Davranis.BelgeBul(belge)!(y, k, app);
        return PdfMetni(y.Pdf());
    }
    #endregion

    [Fact]
    public void UygulamaIciTestler_TestKomutuGibiHepsiGecer()
    {
        // At least seven in-app tests must exist. That company is disposed before Calistir runs
        // the --test command on its own, which must return 0.
        using (var f = new Firma()) Assert.True(f.App.Davranis.Testler.Count >= 7);
        Assert.Equal(0, Baslat.Calistir(new PazarKarProSektoru(), ["--test"]));
    }

    [Fact]
    public void DemoFirmaYuklenir_SayilarTutarli()
    {
        using var f = new Firma();
        var app = f.App;
        // Runs every demo loader in turn on the same company inside app.Db.Islem.
        app.Db.Islem(() => { foreach (var yukle in app.Davranis.Demolar) yukle(app); });

        Assert.Equal("Defne Ev ve Mutfak Ltd. Şti.", app.Ayar("firma_adi"));
        // Exact counts for users, stores, suppliers, products, listings, purchases and ads; the
        // other tables are checked only by ranges or lower bounds.
        Assert.Equal((3L, 3, 4, 13, 26, 8, 16), (app.Db.DegerTam("SELECT COUNT(*) FROM `kullanici`"), app.Say("magaza"), app.Say("tedarikci"),
            app.Say("urun"), app.Say("ilan"), app.Say("alis"), app.Say("reklam")));
        Assert.True(app.Say("fiyat_gecmisi") >= 5);
        Assert.True(app.Say("siparis") >= 80);
        Assert.True(app.Say("siparis", new Kosul { ["durum"] = OrderHelpers.Acik }) >= 7);
        Assert.InRange(app.Say("iade"), 1, 6);
        Assert.True(app.Say("fatura", new Kosul { ["durum"] = "kesildi" }) > 0);
        Assert.InRange(app.Say("hakedis"), 1, 3);
        Assert.True(app.Say("gider") > 0);

        // Every live order's profit is its net sales less each deduction and its lines' cost.
        var siparisler = app.Listele("siparis", new Kosul { ["durum !="] = "iptal" });
        // More than half of the live orders must carry a non-zero profit, so demo orders left
        // without a profit fail here.
        Assert.True(siparisler.Count(s => D(s["net_kar"]) != 0) > siparisler.Count / 2);
        foreach (var s in siparisler)
        {
            var maliyet = app.Db.DegerOndalik("SELECT COALESCE(SUM(`maliyet_tutari`),0) FROM `siparis_kalem` WHERE `siparis_id` = ?", s.Id);
            Assert.True(D(s["toplam_brut"]) > 0, s.Metin("siparis_no"));
            // The final 2 makes Assert.Equal round both decimals to two places before comparing.
            Assert.Equal(D(s["toplam_net_satis"]) - D(s["toplam_komisyon"]) - D(s["toplam_kargo"]) - D(s["toplam_hizmet"])
                - D(s["toplam_reklam"]) - maliyet - D(s["iade_gideri"]), D(s["net_kar"]), 2);
        }
        // Every order has a carrier, so the desi audit prices its packages; expenses carry their VAT.
        Assert.All(siparisler, s => Assert.False(s.Bos("kargo_firmasi"), s.Metin("siparis_no")));
        Assert.True(app.Topla("gider", "kdv_tutari") > 0);
        // Stock is the sum of the movements; open orders reserve.
        foreach (var u in app.Listele("urun"))
        {
            // Compares each product's stored fields with sums taken directly in SQL; COALESCE
            // turns a product with no rows into 0 rather than null.
            Assert.Equal(app.Db.DegerTam("SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` WHERE `urun_id` = ?", u.Id), u.Tam("fiziksel_stok"));
            Assert.Equal(app.Db.DegerTam("SELECT COALESCE(SUM(k.`adet`),0) FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` "
                + "WHERE k.`urun_id` = ? AND s.`durum` IN ('yeni','hazirlaniyor')", u.Id), u.Tam("rezerve_stok"));
        }
        // The ad spend that was distributed is exactly what the orders carry.
        Assert.Equal(app.Topla("reklam", "dagitilan"), app.Topla("siparis", "toplam_reklam"), 2);
        // The total must also be non-zero, so two empty sums cannot pass the equality above.
        Assert.True(app.Topla("siparis", "toplam_reklam") > 0);
    }

    [Fact]
    public void SiparisRaporuIceAktarilir_CsvVeXlsx_BilinmeyenBarkodAtlanir()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        long a = Urun(app, m, BarkodA, "Termos", "TR-1", acilis: 10), b = Urun(app, m, BarkodB, "Kupa", "KP-1", acilis: 10);
        // The report writes dates as dd.MM.yyyy HH:mm; the importer is expected to store them as
        // yyyy-MM-dd HH:mm:ss, with seconds added.
        var tarih = Saat.Bugun.AddDays(-2).ToString("dd.MM.yyyy", Inv) + " 11:30";
        // Order 1002 spans two rows, one per barcode, and must become one order with two lines.
        // The barcode of 1003 matches no product.
        var yol = Csv(app, "siparis.csv",
            "Sipariş Numarası;Paket No;Sipariş Tarihi;Sipariş Statüsü;Barkod;Ürün Adı;Adet;Birim Fiyatı;Alıcı;Telefon;İl;İlçe;Teslimat Adresi;Kargo Firması",
            $"1001;P1;{tarih};Yeni;{BarkodA};Termos;2;300;Ayse Yilmaz;05321234567;Bursa;Nilüfer;Cumhuriyet Cad. 5;PTT Kargo",
            $"1002;P2;{tarih};Kargoya Verildi;{BarkodA};Termos;1;300;Can Demir;05331112233;Ankara;Çankaya;Ata Sok. 3;PTT Kargo",
            $"1002;P2;{tarih};Kargoya Verildi;{BarkodB};Kupa;1;300;Can Demir;05331112233;Ankara;Çankaya;Ata Sok. 3;PTT Kargo",
            $"1003;P3;{tarih};Yeni;0000000000000;Bilinmeyen ürün;1;100;Ece Kaya;05001112233;İzmir;Buca;Deniz Sok. 1;PTT Kargo");
        var (baslik, satirlar) = PkAktarim.DosyaTablosu(yol);
        var r = PkAktarim.SiparisIceAktar(app, m, baslik, satirlar);

        // Two new orders, none updated or unchanged, one skipped. Eslesmeyen maps the unknown
        // barcode to its product name, and the skipped order is not created at all.
        Assert.Equal((2, 0, 0, 1), (r.Yeni, r.Guncel, r.Ayni, r.Atlanan));
        Assert.Equal("Bilinmeyen ürün", r.Eslesmeyen["0000000000000"]);
        Assert.Empty(r.Hatalar);
        Assert.Equal(0, app.Say("siparis", new Kosul { ["siparis_no"] = "1003" }));
        var s1 = app.Listele("siparis", new Kosul { ["siparis_no"] = "1001" }).Single();
        // Status "Yeni" becomes 'yeni', and the carrier text "PTT Kargo" becomes 'ptt'.
        Assert.Equal(("yeni", "P1", "Ayse Yilmaz", "ptt"), (s1.Metin("durum"), s1.Metin("paket_no"), s1.Metin("musteri_adi"), s1.Metin("kargo_firmasi")));
        Assert.Equal(Saat.Bugun.AddDays(-2).ToString("yyyy-MM-dd", Inv) + " 11:30:00", s1.Metin("siparis_tarihi"));
        Assert.Equal(600m, D(s1["toplam_brut"]));
        // Two units: net 500 − commission 120 − shipping 80 for 4 desi (band 2–5) − fee 10 − cost
        // 210 = 80.
        Assert.Equal(80m, D(s1["net_kar"]));
        var s2 = app.Listele("siparis", new Kosul { ["siparis_no"] = "1002" }).Single();
        Assert.Equal("kargoya_verildi", s2.Metin("durum"));
        Assert.Equal(2, app.Kalemler("siparis", s2.Id).Count);

        // The xlsx report: the first order now delivered (an update), the second with a blank status
        // (kept), one new order.
        var xlsx = Path.Combine(app.Yollar.Klasor, "siparis.xlsx");
        using (var kitap = new XLWorkbook())
        {
            var sayfa = kitap.Worksheets.Add("Siparisler");
            string[] basliklar = ["Sipariş Numarası", "Paket No", "Sipariş Statüsü", "Barkod", "Adet", "Birim Fiyatı", "Alıcı"];
            for (int j = 0; j < basliklar.Length; j++) sayfa.Cell(1, j + 1).Value = basliklar[j];
            // Barcodes, quantities and prices are written as numeric cells. The 299,9 price of
            // 1004 checks that the decimal survives, and the reservation on product A below shows
            // the numeric barcode still matched.
            object[][] veri = [["1001", "P1", "Teslim Edildi", 8690000000011d, 2d, 300d, "Ayse Yilmaz"], ["1002", "P2", "", 8690000000011d, 1d, 300d, "Can Demir"], ["1004", "P4", "Yeni", 8690000000011d, 1d, 299.9d, "Ali Veli"]];
            for (int i = 0; i < veri.Length; i++)
                for (int j = 0; j < veri[i].Length; j++)
                    if (veri[i][j] is double d) sayfa.Cell(i + 2, j + 1).Value = d;
                    else sayfa.Cell(i + 2, j + 1).Value = (string)veri[i][j];
            kitap.SaveAs(xlsx);
        }
        (baslik, satirlar) = PkAktarim.DosyaTablosu(xlsx);
        r = PkAktarim.SiparisIceAktar(app, m, baslik, satirlar);

        // 1004 is new, 1001 is updated to delivered, and 1002 is unchanged because a blank status
        // keeps the stored one; nothing is skipped.
        Assert.Equal((1, 1, 1, 0), (r.Yeni, r.Guncel, r.Ayni, r.Atlanan));
        Assert.Equal("teslim_edildi", app.Bul("siparis", s1.Id)!.Metin("durum"));
        Assert.Equal("kargoya_verildi", app.Bul("siparis", s2.Id)!.Metin("durum"));
        // A parcel that could not be delivered is still with the carrier.
        Assert.Equal(("kargoya_verildi", "kargoya_verildi"), (PkAktarim.DurumEslestir("Teslim Edilemedi"), PkAktarim.DurumEslestir("Undelivered")));
        var s4 = app.Listele("siparis", new Kosul { ["siparis_no"] = "1004" }).Single();
        Assert.Equal(299.9m, D(app.Kalemler("siparis", s4.Id).Single()["birim_fiyat"]));
        // Product A: 10 opened, 2 + 1 shipped, 1 reserved by the new open order.
        var ua = app.Bul("urun", a)!;
        Assert.Equal((7L, 1L, 6L), (ua.Tam("fiziksel_stok"), ua.Tam("rezerve_stok"), ua.Tam("kullanilabilir_stok")));
        Assert.Equal(9, app.Bul("urun", b)!.Tam("fiziksel_stok"));
        // One audit row for each import call: the CSV and the xlsx.
        Assert.Equal(2, app.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'ice' AND `varlik` = 'siparis'"));
    }

    [Fact]
    public void EkstreIceAktarilir_GerceklesenKesintilerUygulanir()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        // Expected payout: commission 60 and shipping 60 each plus 20% VAT give 72 apiece, the fee
        // plus VAT gives 12, and withholding is 1% of 250, so 300 − 72 − 72 − 12 − 2,5 = 141,5.
        var id = Siparis(app, m, "5001", "teslim_edildi", Gun(-10), null, (Urun(app, m, BarkodA, "Termos", "TR-1"), 1));
        Assert.Equal(141.5m, D(app.Bul("siparis", id)!["beklenen_hakedis"]));

        // One signed amount column: the importer takes the sign from the transaction type.
        var gun = Saat.Bugun.AddDays(-3).ToString("dd.MM.yyyy", Inv);
        var yol = Csv(app, "ekstre.csv", "İşlem Tarihi;Sipariş No;İşlem Tipi;Açıklama;Tutar",
            $"{gun};5001;Satış;Satış tutarı;300,00", $"{gun};5001;Komisyon;Komisyon faturası;72,00",
            $"{gun};5001;Kargo;Kargo faturası;81,60", $"{gun};5001;Hizmet Bedeli;Platform hizmet bedeli;12,00",
            $"{gun};5001;Stopaj;E-ticaret stopajı;2,50");
        var (baslik, satirlar) = PkAktarim.DosyaTablosu(yol);
        var r = PkAktarim.EkstreIceAktar(app, m, baslik, satirlar);

        // Five rows are read and one order matched; the kargo line is stored as −81,6 although the
        // file holds 81,60.
        Assert.Equal((5, 1L), (r.Satir, r.Eslesen));
        Assert.Equal(-81.6m, D(app.Db.DegerOndalik("SELECT `tutar` FROM `hakedis_kalem` WHERE `hakedis_id` = ? AND `islem_tur` = 'kargo'", r.Id)));
        var h = app.Bul("hakedis", r.Id)!;
        // The statement adds up to 300 − 72 − 81,6 − 12 − 2,5 = 131,9, which is −9,6 short of
        // 141,5, so both the payout and the order are marked fark_var.
        Assert.Equal((131.9m, 141.5m, -9.6m, "fark_var"), (D(h["ekstre_toplam"]), D(h["beklenen_tutar"]), D(h["fark"]), h.Metin("durum")));
        Assert.Equal("fark_var", app.Bul("siparis", id)!.Metin("hakedis_durumu"));

        // Applying the actual deductions of this payout must return 1 here, with one matched
        // order.
        Assert.Equal(1, OrderHelpers.HakedisGerceklesenUygula(app, r.Id));
        var s = app.Bul("siparis", id)!;
        // Shipping 81,60 with VAT is 68 net: profit 250 − 60 − 68 − 10 − 105 = 7.
        Assert.Equal(("gerceklesen", "odendi"), (s.Metin("kar_durumu"), s.Metin("hakedis_durumu")));
        Assert.Equal((68m, 7m), (D(s["toplam_kargo"]), D(s["net_kar"])));
        // The payout itself also moves to odendi.
        Assert.Equal("odendi", app.Bul("hakedis", r.Id)!.Metin("durum"));
    }

    [Fact]
    public void MaliyetDosyasiIceAktarilir_IlanlarYenidenHesaplanir()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        long a = Urun(app, m, BarkodA, "Termos", "TR-1"), b = Urun(app, m, BarkodB, "Kupa", "KP-1");
        // Row 1 matches by barcode and sets all three values. Row 2 has no barcode and matches by
        // stock code, and its blank cells leave packaging at 5. Row 3 matches nothing and is
        // listed as not found.
        var yol = Csv(app, "maliyet.csv", "Barkod;Stok Kodu;Alış Maliyeti;Paketleme Maliyeti;Hedef Marj",
            $"{BarkodA};TR-1;150,00;6;30", ";KP-1;80;;", "999;;10;;");
        var (baslik, satirlar) = PkAktarim.DosyaTablosu(yol);
        var r = PkAktarim.MaliyetIceAktar(app, baslik, satirlar);

        Assert.Equal(2, r.Guncel);
        Assert.Equal(new[] { "999" }, r.Bulunamayan);
        var ua = app.Bul("urun", a)!;
        Assert.Equal((150m, 6m, 30m), (D(ua["alis_maliyeti"]), D(ua["paketleme_maliyeti"]), D(ua["hedef_marj"])));
        var ub = app.Bul("urun", b)!;
        Assert.Equal((80m, 5m), (D(ub["alis_maliyeti"]), D(ub["paketleme_maliyeti"])));
        // Break-even (150 + 6 + 60 + 10) / (1/1,2 − 0,2) = 356,84.
        Assert.Equal(356.84m, D(app.Listele("ilan", new Kosul { ["urun_id"] = a }).Single()["basabas_fiyat"]));
        // One audit row for the whole import, not one per product.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `islem` = 'ice' AND `varlik` = 'urun'"));
    }

    [Fact]
    public void StokSayimiIceAktarilir_FarkHareketiYazilir()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        long a = Urun(app, m, BarkodA, "Termos", "TR-1", acilis: 10), b = Urun(app, m, BarkodB, "Kupa", "KP-1", acilis: 5);
        // A is counted at 8 against 10 on hand; B is counted at 5 against 5.
        var yol = Csv(app, "sayim.csv", "Barkod;Stok Kodu;Sayılan", $"{BarkodA};TR-1;8", ";KP-1;5");
        var (baslik, satirlar) = PkAktarim.DosyaTablosu(yol);
        var r = PkAktarim.MaliyetIceAktar(app, baslik, satirlar, sayim: true);

        // Both rows count as updated and r.Fark is 2, yet only A gets a movement: one
        // 'sayim_farki' row of −2 whose kaynak_no is SAYIM plus today's date.
        Assert.Equal((2, 2L), (r.Guncel, r.Fark));
        var h = app.Listele("stok_hareket", new Kosul { ["tur"] = "sayim_farki" }).Single();
        Assert.Equal((a, -2L, "sayim", "SAYIM-" + Saat.Simdi.ToString("yyyyMMdd", Inv)),
            (h.Tam("urun_id"), h.Tam("miktar"), h.Metin("kaynak_tur"), h.Metin("kaynak_no")));
        Assert.Equal(8, app.Bul("urun", a)!.Tam("fiziksel_stok"));
        Assert.Equal(5, app.Bul("urun", b)!.Tam("fiziksel_stok"));
    }

    [Fact]
    public void StokFiyatSablonuSatirlari_GonderilecekStokGuvenlikStokuDusulerek()
    {
        using var f = new Firma();
        var app = f.App;
        // The second store reuses the tariff written by the first Magaza call.
        long m1 = Magaza(app, "Birinci"), m2 = Magaza(app, "Ikinci");
        long a = Urun(app, m1, BarkodA, "Termos", "TR-1", acilis: 10), b = Urun(app, m1, BarkodB, "Kupa", "KP-1", acilis: 4);
        // Passing A's id to Kaydet sets a safety stock of 3 on the existing product.
        app.Kaydet("urun", new Kayit { ["guvenlik_stoku"] = 3 }, a, secenekler: Sessiz);
        // A second listing puts A in the second store at 310,5 with 18% commission.
        app.Kaydet("ilan", new Kayit { ["urun_id"] = a, ["magaza_id"] = m2, ["komisyon_orani"] = 18, ["satis_fiyati"] = 310.5m, ["ilan_durumu"] = "aktif" }, secenekler: Sessiz);
        // B's only listing is made passive, so B must appear in neither template.
        app.Kaydet("ilan", new Kayit { ["ilan_durumu"] = "pasif" }, app.Listele("ilan", new Kosul { ["urun_id"] = b }).Single().Id, secenekler: Sessiz);
        // An open order for two units of A reserves them.
        Siparis(app, m1, "7001", "yeni", Gun(0, "08:00:00"), null, (a, 2));

        var satirlar = PkAktarim.StokFiyatSatirlari(app, m1);
        // Row 0 is the header; the marketplace code and list price columns come out empty for
        // these products.
        Assert.Equal(new[] { "Mağaza", "Barkod", "Pazaryeri ürün kodu", "Stok kodu", "Ürün", "Satış fiyatı (KDV dahil)", "Liste fiyatı", "Gönderilecek stok" }, satirlar[0]);
        // 10 on the shelf, 2 reserved, 3 kept back: 5 to send; the passive listing is left out.
        Assert.Equal(new[] { "Birinci", BarkodA, "", "TR-1", "Termos", "300", "", "5" }, Assert.Single(satirlar.Skip(1)));
        var tumu = PkAktarim.StokFiyatSatirlari(app, null);
        Assert.Equal(3, tumu.Count);
        // For all stores: the header plus one row per active listing, 3 in all. The second store's
        // row shows 310,5 with a decimal comma and the same 5 units, as stock is the product's.
        Assert.Contains(tumu, s => s[0] == "Ikinci" && s[5] == "310,5" && s[7] == "5");
    }

    [Fact]
    public void BelgelerPdfYazdirilir_PaketlemeFaturaIadeAlis()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        var u = Urun(app, m, BarkodA, "Termos Celik", "TR-1", acilis: 10);
        // A delivered order for two units, with the package, buyer and address fields the packing
        // slip must show.
        var sid = Siparis(app, m, "8001", "teslim_edildi", Gun(-6), new Kayit
        {
            ["paket_no"] = "PK-77", ["musteri_adi"] = "Ayse Yilmaz", ["adres"] = "Cumhuriyet Cad. No 5", ["il"] = "Bursa", ["ilce"] = "Osmangazi",
            ["teslim_tarihi"] = Saat.Bugun.AddDays(-3).ToString("yyyy-MM-dd", Inv),
        }, (u, 2));

        // Each document is checked only for text fragments with whitespace ignored, not for where
        // they are laid out.
        Icerir(Yazdir(app, "paketleme-fisi", "siparis", sid), "8001", "PK-77", "Ayse Yilmaz", "Cumhuriyet Cad. No 5", "Osmangazi", "Termos Celik", BarkodA, "TR-1");

        // Makes a draft invoice for the order; for 2 × 300 at VAT 20 the preview must show net
        // 500,00, VAT 100,00 and total 600,00.
        var fid = OrderHelpers.FaturaTaslakOlustur(app, sid);
        var fat = app.Bul("fatura", fid)!;
        Icerir(Yazdir(app, "fatura-onizleme", "fatura", fid), fat.Metin("fatura_no"), "8001", "Ayse Yilmaz", "11111111111", "Termos Celik", "500,00", "100,00", "600,00");

        var iid = app.Kaydet("iade", new Kayit
        {
            ["siparis_id"] = sid, ["urun_id"] = u, ["adet"] = 1, ["neden"] = "kusurlu", ["talep_tarihi"] = Saat.Bugun.AddDays(-1).ToString("yyyy-MM-dd", Inv),
            ["durum"] = "teslim_alindi", ["urun_durumu"] = "saglam", ["stoga_al"] = 1, ["aciklama"] = "Kapak cizik",
        }, secenekler: Sessiz);
        // The return's number is generated on save and read back for the check.
        Icerir(Yazdir(app, "iade-tutanagi", "iade", iid), app.Bul("iade", iid)!.Metin("iade_no"), "8001", "Ayse Yilmaz", "Termos Celik", "Kapak cizik", "Evet");

        var ted = app.Kaydet("tedarikci", new Kayit { ["unvan"] = "Mermer Metal Ltd", ["yetkili"] = "Okan Tas", ["odeme_vadesi_gun"] = 30 }, secenekler: Sessiz);
        var aid = app.Kaydet("alis", new Kayit { ["tedarikci_id"] = ted, ["tarih"] = Saat.Bugun.ToString("yyyy-MM-dd", Inv), ["durum"] = "siparis_verildi" },
            kalemler: [new Kayit { ["urun_id"] = u, ["miktar"] = 12, ["birim_fiyat"] = 95, ["kdv_orani"] = 20 }], secenekler: Sessiz);
        // 12 × 95 = 1.140,00 net, VAT 20% is 228,00, total 1.368,00, printed with Turkish
        // thousands dots.
        Icerir(Yazdir(app, "alis-formu", "alis", aid), app.Bul("alis", aid)!.Metin("alis_no"), "Mermer Metal Ltd", "Okan Tas", "Termos Celik", "TR-1",
            "1.140,00", "228,00", "1.368,00");
    }

    [Fact]
    public void KargoEtiketleri_IptalAtlanir_10x10VeA4()
    {
        using var f = new Firma();
        var app = f.App;
        app.AyarYaz("firma_adi", "Deneme Ticaret");
        var m = Magaza(app);
        var u = Urun(app, m, BarkodA, "Termos", "TR-1", acilis: 10);
        // 9001 has its own cargo barcode, 9002 a package number and carrier but no barcode, and
        // 9003 is cancelled.
        var ids = new[]
        {
            Siparis(app, m, "9001", "yeni", Gun(0, "08:00:00"), new Kayit { ["musteri_adi"] = "Ayse Yilmaz", ["kargo_barkod"] = "733000111", ["paket_no"] = "PK-1", ["il"] = "Bursa" }, (u, 1)),
            Siparis(app, m, "9002", "hazirlaniyor", Gun(0, "08:10:00"), new Kayit { ["musteri_adi"] = "Can Demir", ["paket_no"] = "PK-2", ["il"] = "Ankara", ["kargo_firmasi"] = "ptt" }, (u, 2)),
            Siparis(app, m, "9003", "iptal", Gun(0, "08:20:00"), new Kayit { ["musteri_adi"] = "Ece Kaya", ["il"] = "Izmir" }, (u, 1)),
        };
        var etiketler = PkKargoEtiketi.Etiketler(app, ids.Select(id => app.Bul("siparis", id)!));

        Assert.Equal(new[] { "9001", "9002" }, etiketler.Select(e => e.SiparisNo));
        // The label code is the cargo barcode where there is one, else the package number.
        Assert.Equal(new[] { "733000111", "PK-2" }, etiketler.Select(e => e.Kod));
        // The carrier key 'ptt' is shown as "PTT Kargo"; the content line is quantity × product.
        Assert.Equal(("PTT Kargo", "2× Termos"), (etiketler[1].Kargo, etiketler[1].Icerik));

        // With false, each label gets its own 100 mm square page.
        using (var pdf = PdfDocument.Open(PkKargoEtiketi.Pdf(etiketler, false)))
        {
            Assert.Equal(2, pdf.NumberOfPages);
            var sayfa = pdf.GetPage(2);
            // 100 mm = 283,46 pt.
            Assert.InRange(sayfa.Width, 283, 284);
            Assert.InRange(sayfa.Height, 283, 284);
            Icerir(Duz(sayfa.Text), "Can Demir", "9002", "PK-2", "Ankara", "Deneme Ticaret");
        }
        // With true, both labels share one A4 page, checked at 595 × 842 pt after rounding, and
        // the cancelled order's buyer must not appear.
        using (var pdf = PdfDocument.Open(PkKargoEtiketi.Pdf(etiketler, true)))
        {
            var sayfa = Assert.Single(pdf.GetPages());
            Assert.Equal((595.0, 842.0), (Math.Round(sayfa.Width), Math.Round(sayfa.Height)));
            var metin = Duz(sayfa.Text);
            Icerir(metin, "Ayse Yilmaz", "9001", "Can Demir", "9002");
            Assert.DoesNotContain("EceKaya", metin);
        }
    }

    [Fact]
    public void KvkkMaskeleme_OnceSayilirSonraUygulanir()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        var u = Urun(app, m, BarkodA, "Termos", "TR-1", acilis: 10);
        var alici = new Kayit { ["musteri_adi"] = "Ayse Yilmaz", ["telefon"] = "05321234567", ["eposta"] = "ayse@example.com", ["adres"] = "Cumhuriyet Cad. 5" };
        // K1 was ordered 800 days ago and delivered 795 days ago, K2 is cancelled, K3 is still
        // open and K4 is recent, all with the same buyer data.
        var eski = Siparis(app, m, "K1", "teslim_edildi", Gun(-800), new Kayit(alici) { ["teslim_tarihi"] = Saat.Bugun.AddDays(-795).ToString("yyyy-MM-dd", Inv) }, (u, 1));
        Siparis(app, m, "K2", "iptal", Gun(-800), new Kayit(alici), (u, 1));
        var acik = Siparis(app, m, "K3", "yeni", Gun(-800), new Kayit(alici), (u, 1));
        var yeni = Siparis(app, m, "K4", "teslim_edildi", Gun(-20), new Kayit(alici) { ["teslim_tarihi"] = Saat.Bugun.AddDays(-15).ToString("yyyy-MM-dd", Inv) }, (u, 1));

        // With false it only counts: 2 orders qualify and K1's name is still unchanged afterwards.
        Assert.Equal(2, OrderHelpers.KvkkMaskele(app, false));
        Assert.Equal("Ayse Yilmaz", app.Bul("siparis", eski)!.Metin("musteri_adi"));
        // With true it masks the same 2; K3 and K4 keep the name, so the two are K1 and K2.
        Assert.Equal(2, OrderHelpers.KvkkMaskele(app, true));

        var s = app.Bul("siparis", eski)!;
        // Names keep two letters of each word, the phone its last two digits, the e-mail two
        // letters before @ and the address nothing; maskelendi is set to 1.
        Assert.Equal(("Ay*** Yi***", "*** *** ** 67", "ay***@***", "***", 1L),
            (s.Metin("musteri_adi"), s.Metin("telefon"), s.Metin("eposta"), s.Metin("adres"), s.Tam("maskelendi")));
        foreach (var id in new[] { acik, yeni }) Assert.Equal("Ayse Yilmaz", app.Bul("siparis", id)!.Metin("musteri_adi"));
        // A second count finds nothing, so orders already masked are not counted again.
        Assert.Equal(0, OrderHelpers.KvkkMaskele(app, false));
    }

    [Fact]
    public void RaporVerileri_DonemToplamiUrunKarlilikAylikKarZararStopajKdv()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        long a = Urun(app, m, BarkodA, "Termos", "TR-1", acilis: 10), b = Urun(app, m, BarkodB, "Kupa", "KP-1", acilis: 10);
        // Orders and the expense all fall in the previous calendar month, so the period holds
        // exactly one month.
        var ay = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-1);
        string G(int gun) => ay.AddDays(gun - 1).ToString("yyyy-MM-dd", Inv);
        // 1 × A: profit 15; 2 × B: 500 − 120 − 80 (4 desi) − 10 − 210 = 80; the cancelled one counts nowhere.
        Siparis(app, m, "R1", "teslim_edildi", G(10) + " 10:00:00", null, (a, 1));
        Siparis(app, m, "R2", "teslim_edildi", G(12) + " 10:00:00", null, (b, 2));
        Siparis(app, m, "R3", "iptal", G(11) + " 10:00:00", null, (a, 1));
        app.Kaydet("gider", new Kayit { ["tarih"] = G(15), ["kategori"] = "depo_kira", ["aciklama"] = "Kira", ["tutar"] = 1000, ["kdv_orani"] = 20, ["kdv_tutari"] = 200 }, secenekler: Sessiz);
        // bas is the month's first day, and AySonu gives the period's end from it.
        string bas = G(1), bit = PkRapor.AySonu(bas);

        var t = OrderHelpers.DonemToplam(app, bas, bit);
        // Adet is 2 although three units sold, so the period total counts orders. The rest are R1
        // + R2: gross 300 + 600, net 250 + 500, commission 60 + 120, shipping 60 + 80, fee 10 +
        // 10, cost 3 × 105, profit 15 + 80, and withholding 1% of 750.
        Assert.Equal((2m, 900m, 750m, 180m, 140m, 20m, 315m, 95m, 7.5m),
            (t.Adet, t.Brut, t.NetSatis, t.Komisyon, t.Kargo, t.Hizmet, t.Maliyet, t.NetKar, t.Stopaj));

        var urunler = OrderHelpers.UrunKarlilikVerisi(app, bas, bit, m, null);
        // A comes first, then B, and here Adet counts units.
        Assert.Equal(new[] { a, b }, urunler.Select(x => x.UrunId));
        Assert.Equal((1m, 300m, 250m, 105m, 15m), (urunler[0].Adet, urunler[0].Brut, urunler[0].NetSatis, urunler[0].Maliyet, urunler[0].NetKar));
        // B's withholding is 1% of its net 500.
        Assert.Equal((2m, 600m, 80m, 5m), (urunler[1].Adet, urunler[1].Brut, urunler[1].NetKar, urunler[1].Stopaj));
        // Topla adds the product rows back up to the period profit of 95.
        Assert.Equal(95m, OrderHelpers.UrunKarlilik.Topla(urunler).NetKar);

        var (aylar, veri, _) = PkRaporlar1.AylikKzVerisi(app, bas, bit);
        // A single month comes back. Its brut_kar is 750 − 315 − 180 − 140 − 20 = 95, and faaliyet
        // is 95 − 1000 = −905.
        var kz = veri[Assert.Single(aylar).Ay];
        // Gross profit before ads is the orders' profit; the expense comes after it.
        Assert.Equal((750m, 315m, 95m, 1000m, -905m), (kz["net_satis"], kz["maliyet"], kz["brut_kar"], kz["gider"], kz["faaliyet"]));

        var sk = Assert.Single(PkRaporlar1.StopajKdvVerisi(app, bas, bit).veri).Degerler;
        // Sales VAT is 900 − 750 = 150; commission, shipping and fee VAT are 20% of 180, 140 and
        // 20; withholding is 7,5.
        Assert.Equal((150m, 36m, 28m, 4m, 7.5m), (sk["satis_kdv"], sk["komisyon_kdv"], sk["kargo_kdv"], sk["hizmet_kdv"], sk["stopaj"]));
        // The VAT entered on the expense is deductible.
        Assert.Equal(200m, sk["gider_kdv"]);
        // fark is sales VAT less indirilecek, whose own value is not fixed here.
        Assert.Equal(sk["satis_kdv"] - sk["indirilecek"], sk["fark"]);
    }

    [Fact]
    public void RoleGoreKarVeAliciBilgisiGizlenir()
    {
        using var f = new Firma();
        var app = f.App;
        var m = Magaza(app);
        var u = Urun(app, m, BarkodA, "Termos", "TR-1", acilis: 10);
        var sid = Siparis(app, m, "G1", "yeni", Gun(0, "08:00:00"), new Kayit { ["musteri_adi"] = "Ayse Yilmaz", ["adres"] = "Cumhuriyet Cad. 5" }, (u, 1));
        app.KullaniciOlustur("Hakan Muhasebe", "muhasebe@test.local", "Sifre123", "muhasebe");
        app.KullaniciOlustur("Selin Operasyon", "operasyon@test.local", "Sifre123", "operasyon");

        // A wrong password is refused; the right one logs in and sets the role that the checks
        // below read.
        Assert.False(app.GirisYap("muhasebe@test.local", "yanlis"));
        Assert.True(app.GirisYap("muhasebe@test.local", "Sifre123"));
        Assert.True(OrderHelpers.KarGorur(app));
        Assert.False(OrderHelpers.KvkkGorur(app));
        var s = app.Bul("siparis", sid)!;
        // The accountant sees profit (net_kar_g 15), but the buyer name comes back masked and
        // kvkk_gorunur is 0.
        Assert.Equal(("1", "0", "Ay*** Yi***", 15m), (s.Metin("kar_gorunur"), s.Metin("kvkk_gorunur"), s.Metin("alici"), D(s["net_kar_g"])));
        // The slip printed for this role also leaves out the name and the street address.
        var fis = Yazdir(app, "paketleme-fisi", "siparis", sid);
        Assert.DoesNotContain("AyseYilmaz", fis);
        Assert.DoesNotContain("CumhuriyetCad", fis);

        Assert.True(app.GirisYap("operasyon@test.local", "Sifre123"));
        Assert.False(OrderHelpers.KarGorur(app));
        s = app.Bul("siparis", sid)!;
        Assert.Equal(("0", "1", "Ayse Yilmaz"), (s.Metin("kar_gorunur"), s.Metin("kvkk_gorunur"), s.Metin("alici")));
        // For operations net_kar_g is null and the product's kar_gorunur is 0, while the buyer
        // shows in full.
        Assert.Null(s["net_kar_g"]);
        Assert.Equal("0", app.Bul("urun", u)!.Metin("kar_gorunur"));
        // Saving a payout as operations throws Hata; [..10] keeps only the date part of Gun.
        Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["magaza_id"] = m, ["donem_bas"] = Gun(-1)[..10], ["donem_bit"] = Gun(0)[..10] }));
    }
}
