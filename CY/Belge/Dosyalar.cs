using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CY.Veri;

namespace CY.Belge;

public static class BelgeBicim
{
    /// <summary>Windows's forbidden characters are replaced, so a name made here is valid everywhere.</summary>
    public static string GuvenliDosyaAdi(string ad)
    {
        var s = new string(ad.Select(ch => ch < 32 || "<>:\"/\\|?*".Contains(ch) ? '-' : ch).ToArray());
        s = Regex.Replace(s, @"\s+", " ").Trim().TrimEnd('.', ' ');
        if (s.Length > 120) s = s[..120].TrimEnd('.', ' ');
        return s.Length > 0 ? s : "belge";
    }
}

public static class Yazdirici
{
    /// <summary>Opens a written file with the system's default program; false when none could open it.</summary>
    public static bool Ac(string yol)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
            return true;
        }
        catch (Win32Exception)
        {
            // No program is registered for the file type; the file stays in the documents folder.
            return false;
        }
    }
}

/// <summary>Exports into the company's documents folder, logs the export and opens the file.</summary>
public static class DisaAktar
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Numbers as the reports format them ("1234,5"); longer digit runs (barcodes) stay text.</summary>
    static readonly Regex Sayi = new(@"^-?(0|[1-9][0-9]{0,8})(,[0-9]+)?$");

    /// <summary>A table as .xlsx, or as .csv when the file name ends so.</summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar,
        IEnumerable<IReadOnlyList<object>> satirlar)
    {
        var ad = BelgeBicim.GuvenliDosyaAdi(dosyaAdi);
        var csv = ad.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
        if (!csv && !ad.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) ad += ".xlsx";
        var metinler = satirlar.Select(r => r.Select(h => Convert.ToString(h, Inv) ?? string.Empty).ToList()).ToList();
        return Kaydet(app, ad, "rapor", sayfaAdi, yol =>
        {
            if (csv) CsvYaz(yol, basliklar, metinler);
            else XlsxYaz(yol, sayfaAdi, basliklar, metinler);
        });
    }

    public static string Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
    {
        var ad = BelgeBicim.GuvenliDosyaAdi(dosyaAdi);
        if (!ad.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) ad += ".pdf";
        return Kaydet(app, ad, "belge", belge.Baslik, yol => File.WriteAllBytes(yol, belge.Pdf()));
    }

    static string Kaydet(Uygulama app, string ad, string varlik, string aciklama, Action<string> yaz)
    {
        var yol = Path.Combine(app.Yollar.BelgelerKlasoru, ad);
        try
        {
            Directory.CreateDirectory(app.Yollar.BelgelerKlasoru);
            yaz(yol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new Hata("Dosya yazılamadı (başka bir programda açık olabilir): " + ex.Message);
        }
        app.KayitEkle("disa", varlik, null, aciklama + ": " + ad);
        Yazdirici.Ac(yol);
        return yol;
    }

    static void XlsxYaz(string yol, string sayfaAdi, IReadOnlyList<string> basliklar, List<List<string>> satirlar)
    {
        using var kitap = new XLWorkbook();
        // Excel allows 31 characters in a sheet name and none of []:*?/\ in it.
        var ad = Regex.Replace(sayfaAdi, @"[\[\]:*?/\\]", "-").Trim();
        var sayfa = kitap.Worksheets.Add(ad.Length == 0 ? "Rapor" : ad[..Math.Min(31, ad.Length)]);
        for (var j = 0; j < basliklar.Count; j++) sayfa.Cell(1, j + 1).Value = basliklar[j];
        sayfa.Row(1).Style.Font.Bold = true;
        for (var i = 0; i < satirlar.Count; i++)
            for (var j = 0; j < satirlar[i].Count; j++)
            {
                var h = satirlar[i][j];
                // Numbers go in as numbers so the sheet can sum them; reading back gives "1234,5" again.
                sayfa.Cell(i + 2, j + 1).Value = Sayi.IsMatch(h) ? double.Parse(h.Replace(',', '.'), Inv) : h;
            }
        sayfa.SheetView.FreezeRows(1);
        sayfa.Columns().AdjustToContents(1, Math.Min(satirlar.Count + 1, 200), 6, 60);
        kitap.SaveAs(yol);
    }

    /// <summary>Semicolons and a UTF-8 BOM: what Excel's Turkish edition opens directly.</summary>
    static void CsvYaz(string yol, IReadOnlyList<string> basliklar, List<List<string>> satirlar)
    {
        static string Alan(string s) => s.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var sb = new StringBuilder();
        foreach (var satir in satirlar.Prepend(basliklar.ToList()))
            sb.Append(string.Join(';', satir.Select(Alan))).Append("\r\n");
        File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
    }
}

public static class ExcelHizmeti
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The first sheet: its first used row is the header, every row as wide as the used range.</summary>
    public static (string[] Baslik, List<string?[]> Satirlar) DosyaOku(string yol)
    {
        try
        {
            using var kitap = new XLWorkbook(yol);
            var alan = kitap.Worksheets.First().RangeUsed();
            if (alan is null) return ([], []);
            var satirlar = alan.Rows().Select(r => r.Cells().Select(Deger).ToArray()).ToList();
            var baslik = satirlar[0].Select(x => x ?? string.Empty).ToArray();
            satirlar.RemoveAt(0);
            return (baslik, satirlar);
        }
        catch (Exception ex) when (ex is not Hata)
        {
            throw new Hata("Excel dosyası okunamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Whole numbers as plain digits (barcodes survive); fractions with a decimal comma and no
    /// grouping, so "1.234" can never be read as a thousand; dates as ISO text.
    /// </summary>
    static string? Deger(IXLCell hucre)
    {
        var v = hucre.Value;
        return v.Type switch
        {
            XLDataType.Text => v.GetText(),
            XLDataType.Number when v.GetNumber() is var d && d == Math.Floor(d) && Math.Abs(d) < 1e15 => ((long)d).ToString(Inv),
            XLDataType.Number => v.GetNumber().ToString("0.###############", Inv).Replace('.', ','),
            XLDataType.Boolean => v.GetBoolean() ? "1" : "0",
            XLDataType.DateTime => Formatting.TarihSaat(v.GetDateTime()),
            XLDataType.TimeSpan => v.GetTimeSpan().ToString(@"hh\:mm\:ss", Inv),
            _ => null,
        };
    }
}
