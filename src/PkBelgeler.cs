/*
 * Builds printable documents through BelgeYazici: a packing slip, an invoice draft preview, a
 * return report, a supplier order form, and a profit waterfall chart drawn as SVG. Each document
 * method reads a Kayit record and looks up related rows through OrderHelpers and Uygulama. It then
 * writes boxes, a line-item table, totals, notes and signature fields in that order. Text from the
 * record is placed inside ** bold markup, so user text that might contain asterisks goes through
 * NeutralizeAsterisks first. Optional lines are passed as null or empty and dropped by Satirlar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PazarKarPro;

/// <summary>
/// Belge tasarımları. Hepsi CY.Belge üzerinden yazdırılır. Satır içi biçimleme:
/// **kalın**; metindeki yıldızlar kalın biçime dönüşmesin diye sıfır genişlikli boşlukla ayrılır.
/// </summary>
public static class PkBelgeler
{
    /// <summary>
    /// Row numbers and quantities are formatted with the invariant culture, so digits never pick up
    /// locale-specific separators.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Drops null, empty and whitespace-only entries, so callers can pass optional lines inline as
    /// null or "" and no blank rows reach the box.
    /// </summary>
    public static string[] Satirlar(params string?[] satirlar) =>
        satirlar.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToArray();

    /// <summary>Metindeki yıldızların kalın biçimlemeye dönüşmesini engeller.</summary>
    public static string NeutralizeAsterisks(string? metin) =>
        (metin ?? "").Replace("*", "*\u200B", StringComparison.Ordinal);

    /// <summary>Paketleme fişi: alıcı, sipariş bilgisi ve kalem listesi.</summary>
    public static void PaketlemeFisi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // When KvkkGorur is false, the name is masked and the street address is left out.
        var kvkk = OrderHelpers.KvkkGorur(app);
        var magaza = OrderHelpers.Satir(app, "magaza", kayit.Tam("magaza_id"));
        var adi = kvkk ? kayit.Metin("musteri_adi") : OrderHelpers.MaskeleAd(kayit.Metin("musteri_adi"));
        // Trimming spaces and slashes removes the separator when a part is missing: "Kadıköy" with
        // an empty il gives "Kadıköy", and two empty parts give "", which Satirlar then drops.
        var ilce = (kayit.Metin("ilce") + " / " + kayit.Metin("il")).Trim(' ', '/');

        var alici = new List<string> { "**" + NeutralizeAsterisks(adi) + "**" };
        if (kvkk && !kayit.Bos("adres")) alici.Add(kayit.Metin("adres"));
        alici.Add(ilce);

        b.Kutular(
            new KutuIcerigi("Alıcı", Satirlar(alici.ToArray())),
            new KutuIcerigi("Sipariş", "No: **" + kayit.Metin("siparis_no") + "**",
                "Paket: " + (OrderHelpers.BosNull(kayit["paket_no"]) ?? "—"),
                "Mağaza: " + OrderHelpers.Etiket(OrderHelpers.Pazaryerleri, magaza?["pazaryeri"]) + " · " + magaza?.Metin("magaza_adi"),
                "Sipariş tarihi: " + Formatting.TarihSaatBicim(kayit["siparis_tarihi"]),
                "Kargo: " + (kayit.Bos("kargo_firmasi") ? "" : OrderHelpers.Etiket(OrderHelpers.KargoFirmalari, kayit["kargo_firmasi"])) +
                " " + kayit.Metin("kargo_takip_no")));

        // The counter is captured by the lambda and increments once per item row. ToList runs the
        // query once, so rows are numbered 1..n.
        var sira = 1;
        var tablo = app.Kalemler("siparis", kayit.Id).Select(k =>
        {
            var u = OrderHelpers.Satir(app, "urun", k.Tam("urun_id"));
            return new[] { sira++.ToString(Inv), u?.Metin("ad") ?? "", u?.Metin("barkod") ?? "",
                u?.Metin("stok_kodu") ?? "", "**" + k.Tam("adet").ToString(Inv) + "**", "□" };
        }).ToList();
        // The index array picks out columns by zero-based position; here 4 is the Adet column.
        BelgeServisi.TabloYaz(b, new[] { "#", "Ürün", "Barkod", "Stok kodu", "Adet", "✓" }, tablo, new[] { 4 });

        // The withdrawal period is read from the cayma_gun sector setting, with 14 passed as the
        // second argument.
        b.Not("Siparişiniz için teşekkür ederiz. Ürünü teslim aldığınız tarihten itibaren " +
              app.SektorAyarTam("cayma_gun", 14) + " gün içinde pazaryeri üzerinden iade talebi oluşturarak " +
              "iade edebilirsiniz (telefon, bilgisayar, tablet, akıllı saat gibi cayma hakkı istisnası olan ürünler hariç). " +
              "Faturanız e-Arşiv / e-Fatura olarak e-posta adresinize gönderilir.");
        b.Imzalar("Paketleyen", "Kontrol eden");
    }

    /// <summary>Mali değeri olmayan fatura taslağı önizlemesi.</summary>
    public static void FaturaOnizleme(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var siparis = OrderHelpers.Satir(app, "siparis", kayit.Tam("siparis_id"));
        // The tur value decides both the box title and the ID label below: e_fatura shows VKN, and
        // every other value shows TCKN.
        var resmi = kayit.Metin("tur") == "e_fatura" ? "e-Fatura" : "e-Arşiv Fatura";
        // The e-mail entry is null when empty. The vergi dairesi suffix is added only when
        // present, and Satirlar later removes the null entries.
        var alici = new List<string> { "**" + NeutralizeAsterisks(kayit.Metin("alici_unvan")) + "**",
            (kayit.Metin("tur") == "e_fatura" ? "VKN: " : "TCKN: ") + OrderHelpers.AliciNo(kayit.MetinVeyaNull("tckn_vkn")) +
                (kayit.Bos("vergi_dairesi") ? "" : " · " + kayit.Metin("vergi_dairesi") + " V.D."),
            kayit.Metin("adres"), kayit.Bos("eposta") ? null : kayit.Metin("eposta") };
        // resmi_no and ETTN lines appear only once those fields are filled. Until then they are
        // null and skipped.
        var fat = new List<string> { "Taslak no: **" + kayit.Metin("fatura_no") + "**",
            "Fatura tarihi: " + Formatting.TarihBicim(kayit["fatura_tarihi"]),
            "Sipariş no: " + siparis?.Metin("siparis_no"),
            "Durum: " + app.Goster("fatura", "durum", kayit["durum"]),
            kayit.Bos("resmi_no") ? null : "Fatura no: **" + kayit.Metin("resmi_no") + "**",
            kayit.Bos("ettn") ? null : "ETTN: " + kayit.Metin("ettn") };

        b.Kutular(new KutuIcerigi("Alıcı", Satirlar(alici.ToArray())),
            new KutuIcerigi(resmi + " (taslak)", Satirlar(fat.ToArray())));

        var sira = 1;
        // Indices 2 to 6 select the Miktar through Tutar columns. The numbering counter works the
        // same way as in the packing slip.
        BelgeServisi.TabloYaz(b, new[] { "#", "Mal / hizmet", "Miktar", "Birim fiyat", "KDV", "KDV tutarı", "Tutar" },
            app.Kalemler("fatura", kayit.Id).Select(k => new[] { sira++.ToString(Inv), k.Metin("aciklama"),
                Formatting.SayiBicim(k["miktar"], 0) + " adet", Formatting.ParaBicim(k["birim_fiyat"]),
                "%" + Formatting.SayiKisa(k["kdv_orani"], 4), Formatting.ParaBicim(k["kdv_tutari"]), Formatting.ParaBicim(k["tutar"]) }),
            new[] { 2, 3, 4, 5, 6 });
        b.Toplamlar(("Mal / hizmet toplamı", Formatting.ParaBicim(kayit["matrah"])),
            ("Hesaplanan KDV", Formatting.ParaBicim(kayit["kdv_tutari"])),
            ("Ödenecek tutar", Formatting.ParaBicim(kayit["genel_toplam"])));
        // Repeats the grand total written out in words, after the numeric totals block.
        b.Not("Yalnız " + Formatting.Yaziyla(kayit["genel_toplam"]) + ".");
        b.Not("Bu belge bilgi amaçlı taslaktır, mali değeri yoktur. Resmi " + resmi +
              " özel entegratör üzerinden düzenlenir (VUK 509 sıra no'lu Genel Tebliğ); düzenlenen faturanın " +
              "numarası ve ETTN'si programa işlenir.");
    }

    /// <summary>İade tutanağı.</summary>
    public static void IadeTutanagi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var siparis = OrderHelpers.Satir(app, "siparis", kayit.Tam("siparis_id"));
        var urun = OrderHelpers.Satir(app, "urun", kayit.Tam("urun_id"));
        // The customer name comes from the linked order, not the return record. A missing order
        // gives null, which NeutralizeAsterisks turns into "".
        var alici = OrderHelpers.KvkkGorur(app) ? siparis?.Metin("musteri_adi") : OrderHelpers.MaskeleAd(siparis?.Metin("musteri_adi"));
        // Sağlam durumda teslim alınan veya onaylanan iade stoğa alınmış sayılır.
        var stoga = kayit.Tam("stoga_al") == 1 && kayit.Metin("urun_durumu") == "saglam" &&
                    kayit.Metin("durum") is "teslim_alindi" or "onaylandi";

        // The left column holds return and order details and the right column holds product and
        // inspection details. A missing order falls back to store id 0 for the store name.
        b.IkiSutun(sol => sol.TanimTablosu(
            ("İade no", "**" + kayit.Metin("iade_no") + "**"),
            ("Sipariş no", siparis?.Metin("siparis_no")),
            ("Mağaza", app.GorunumAdi("magaza", siparis?.Tam("magaza_id") ?? 0)),
            ("Müşteri", NeutralizeAsterisks(alici)),
            ("Talep tarihi", Formatting.TarihBicim(kayit["talep_tarihi"])),
            ("Cayma süresi bitişi", Formatting.TarihBicim(kayit["cayma_son"]))),
        sag => sag.TanimTablosu(
            ("Ürün", urun?.Metin("ad")),
            ("Barkod / stok kodu", (urun?.Metin("barkod") ?? "") + " / " + (urun?.Metin("stok_kodu") ?? "")),
            ("Adet", "**" + kayit.Tam("adet").ToString(Inv) + "**"),
            ("İade nedeni", app.Goster("iade", "neden", kayit["neden"])),
            ("Depoya ulaşma", Formatting.TarihBicim(kayit["depoya_ulasma"])),
            ("Ürünün durumu", "**" + app.Goster("iade", "urun_durumu", kayit["urun_durumu"]) + "**"),
            ("Stoğa alındı", stoga ? "Evet" : "Hayır")));

        // The warning box is printed only when uyari has content, while the inspection box below
        // always appears with its checklist.
        if (!kayit.Bos("uyari")) b.Kutu("Uyarı", kayit.Metin("uyari"));
        b.Kutu("Kontrol notu", OrderHelpers.BosNull(kayit["aciklama"]) ?? "—", "",
               "☐ Ambalaj açılmış   ☐ Etiketler yerinde   ☐ Aksesuar tam   ☐ Kullanım izi var   ☐ Fotoğraflandı");
        if (!kayit.Bos("fotograf"))
            b.Not("Ürün fotoğrafı programda kayıtlıdır: " + Path.GetFileName(kayit.Metin("fotograf")));
        b.Imzalar("Teslim alan (depo)", "Kontrol eden");
    }

    /// <summary>Tedarikçiye sipariş formu.</summary>
    public static void AlisFormu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var te = OrderHelpers.Satir(app, "tedarikci", kayit.Tam("tedarikci_id"));
        // A null supplier makes te?.Bos(...) == false evaluate to false, so both parts are
        // skipped. Trimming spaces and middle dots removes the leading separator when only the tax
        // office exists. For example, " · X V.D." becomes "X V.D.". An empty result is replaced
        // with null below.
        var vd = ((te?.Bos("vkn") == false ? "VKN: " + te.Metin("vkn") : "") +
                 (te?.Bos("vergi_dairesi") == false ? " · " + te.Metin("vergi_dairesi") + " V.D." : "")).Trim(' ', '·');
        b.Kutular(
            new KutuIcerigi("Tedarikçi", Satirlar("**" + NeutralizeAsterisks(te?.Metin("unvan")) + "**",
                vd.Length > 0 ? vd : null, ((te?.Metin("yetkili") ?? "") + " " + Formatting.TelefonBicim(te?.Metin("telefon"))).Trim(),
                te?.Metin("adres"))),
            new KutuIcerigi("Sipariş", "No: **" + kayit.Metin("alis_no") + "**",
                "Tarih: " + Formatting.TarihBicim(kayit["tarih"]),
                "Ödeme vadesi: " + Formatting.TarihBicim(kayit["odeme_vadesi"]),
                "Durum: " + app.Goster("alis", "durum", kayit["durum"])));

        var sira = 1;
        // Indices 4 to 7 select Miktar, Birim fiyat, KDV and Tutar.
        BelgeServisi.TabloYaz(b, new[] { "#", "Ürün", "Stok kodu", "Barkod", "Miktar", "Birim fiyat", "KDV", "Tutar" },
            app.Kalemler("alis", kayit.Id).Select(k =>
            {
                var u = OrderHelpers.Satir(app, "urun", k.Tam("urun_id"));
                return new[] { sira++.ToString(Inv), u?.Metin("ad") ?? "", u?.Metin("stok_kodu") ?? "",
                    u?.Metin("barkod") ?? "", Formatting.SayiBicim(k["miktar"], 0), Formatting.ParaBicim(k["birim_fiyat"]),
                    "%" + Formatting.SayiKisa(k["kdv_orani"], 4), Formatting.ParaBicim(k["tutar"]) };
            }), new[] { 4, 5, 6, 7 });
        b.Toplamlar(("Ara toplam", Formatting.ParaBicim(kayit["ara_toplam"])), ("KDV", Formatting.ParaBicim(kayit["kdv_toplam"])),
                    ("Genel toplam", Formatting.ParaBicim(kayit["genel_toplam"])));
        if (!kayit.Bos("aciklama")) b.Not(kayit.Metin("aciklama"));
        b.Not("Lütfen her ürünü barkodlu ve ayrı paketlenmiş gönderin; irsaliyede sipariş numarasını belirtin.");
        b.Imzalar("Sipariş veren", "Tedarikçi onayı");
    }

    /// <summary>Kâr şelalesi grafiğini SVG olarak üretir.</summary>
    public static string SelaleSvg(OrderHelpers.SelaleVerisi t)
    {
        // S writes coordinates with at most two decimals and a dot separator, whatever the current
        // culture. X escapes label text for XML, turning null into "".
        static string S(double ay) => ay.ToString("0.##", Inv);
        static string X(string by) => SecurityElement.Escape(by) ?? "";

        // Deduction steps that would round to zero at two decimals (under 0.005 in absolute value)
        // are dropped, so they take no row.
        var adimlar = OrderHelpers.SelaleAdimlari(t).Where(a => a.Tip != "eksi" || Math.Abs(a.Tutar) >= 0.005m).ToList();
        // Each row is 19 units tall. Labels start at x 0, the bar track spans 150 to 362, amounts
        // are right-aligned at 448, and percentages at 500.
        const double en = 212; const double y0 = 3; const double adim = 19; const double sol = 150; const double toplam = 500;
        // Height grows with the step count plus 3 units of padding above and below; 5 steps give
        // 5·19+6 = 101.
        double yukseklik = adimlar.Count * adim + y0 * 2;
        // The horizontal range runs from min(0, NetKar) to max(1, Brut). The range is therefore at
        // least 1, which keeps the divisions below from hitting zero.
        var olcek = Math.Max(1m, t.Brut);
        var dusen = Math.Min(0m, t.NetKar);
        var aralik = olcek - dusen;
        var sb = new System.Text.StringBuilder(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {S(toplam)} {S(yukseklik)}\" width=\"{S(toplam)}\" height=\"{S(yukseklik)}\" font-family=\"Segoe UI, Arial, sans-serif\">");
        decimal kumulatif = 0;
        var y = y0;
        foreach (var (ad, tutar, tip) in adimlar)
        {
            decimal a, u;
            // A deduction bar spans from the running total after the step to the total before it.
            // Every other step draws from 0 to its own amount and resets the running total to that
            // amount.
            if (tip == "eksi") { a = kumulatif + tutar; u = kumulatif; kumulatif += tutar; }
            else if (tip is "toplam" or "vergi") { a = Math.Min(0, tutar); u = Math.Max(0, tutar); kumulatif = tutar; }
            else { a = Math.Min(0, tutar); u = Math.Max(0, tutar); kumulatif = tutar; }
            // Example: with Brut 1000 and NetKar −200 the range is 1200. A deduction of −300 from
            // a running total of 1000 spans 700..1000, giving x = 900/1200·212 = 159 and width
            // 300/1200·212 = 53.
            var x = (double)((a - dusen) / aralik) * en;
            // Bars are at least 1.5 units wide, so very small amounts stay visible.
            var g = Math.Max(1.5, (double)((u - a) / aralik) * en);
            var renk = tip switch { "eksi" => "#ef4444", "kar" => "#16a34a", "zarar" => "#b91c1c", _ => "#047857" };
            var kalın = tip == "eksi" ? "400" : "600";
            sb.Append($"<text x=\"0\" y=\"{S(y + 12)}\" font-size=\"9.5\" font-weight=\"{kalın}\" fill=\"#111827\">{X(ad)}</text>");
            sb.Append($"<rect x=\"{S(sol)}\" y=\"{S(y + 3)}\" width=\"{S(en)}\" height=\"11\" rx=\"2\" fill=\"#f3f4f6\"/>");
            sb.Append($"<rect x=\"{S(sol + x)}\" y=\"{S(y + 3)}\" width=\"{S(g)}\" height=\"11\" rx=\"2\" fill=\"{renk}\"{(tip == "eksi" ? " fill-opacity=\"0.8\"" : "")}/>");
            sb.Append($"<text x=\"{S(sol + en + 6 + 80)}\" y=\"{S(y + 12)}\" font-size=\"9.5\" font-weight=\"{kalın}\" text-anchor=\"end\" fill=\"{(tip == "zarar" ? "#b91c1c" : tip == "kar" ? "#15803d" : "#111827")}\">{X(Formatting.ParaBicim(tutar))}</text>");
            // The share is |amount| / NetSatis with one decimal. It is blank for toplam rows and
            // whenever NetSatis is not positive.
            var oran = t.NetSatis > 0 && tip != "toplam" ? OrderHelpers.Yuzde(Math.Abs(tutar), t.NetSatis, 1) : "";
            sb.Append($"<text x=\"{S(toplam)}\" y=\"{S(y + 12)}\" font-size=\"9\" text-anchor=\"end\" fill=\"#6b7280\">{X(oran)}</text>");
            y += adim;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Şelale + açıklama notları.</summary>
    public static void SelaleYaz(BelgeIcerigi b, OrderHelpers.SelaleVerisi t)
    {
        b.Svg(SelaleSvg(t));
        // The withholding note appears only when Stopaj has a value. The cash profit shown is
        // NetKar minus stopaj, so NetKar 500 with stopaj 12 shows 488.
        if (t.Stopaj is { } st) b.Not("Stopaj (%1 e-ticaret, vergiden mahsup edilecek alacak — gider sayılmaz): **" + Formatting.ParaBicim(st) + "** · Nakit kârı (net kâr − stopaj): **" + Formatting.ParaBicim(t.NetKar - st) + "**");
    }
}
