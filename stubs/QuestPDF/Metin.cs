// Stand-in for QuestPDF: text spans, line wrapping and font fallback, drawn with SkiaSharp.
using System.Text.RegularExpressions;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent
{
    public sealed class TextSpanDescriptor
    {
        internal TextStyle Stil = new();

        public TextSpanDescriptor FontSize(float boyut) { Stil = Stil with { Boyut = boyut }; return this; }
        public TextSpanDescriptor Bold() { Stil = Stil with { Kalin = true }; return this; }
        public TextSpanDescriptor FontColor(Color renk) { Stil = Stil with { Renk = renk }; return this; }
    }

    public sealed class TextDescriptor
    {
        internal readonly List<(string Yazi, TextSpanDescriptor Tanim)> Parcalar = new();
        internal bool Sag;

        public TextSpanDescriptor Span(string? yazi)
        {
            var t = new TextSpanDescriptor();
            Parcalar.Add((yazi ?? string.Empty, t));
            return t;
        }

        /// <summary>Right-aligns every line (numbers in table cells), not just the block.</summary>
        public void AlignRight() => Sag = true;
    }
}

namespace QuestPDF.Elements
{
    using QuestPDF.Fluent;

    internal sealed class Metin(TextDescriptor tanim) : Eleman
    {
        /// <summary>The page being drawn sets its default style here before laying out.</summary>
        [ThreadStatic] internal static TextStyle? Varsayilan;

        sealed record Parca(string Yazi, SKFont Font, SKColor Renk, float Genislik, bool Bosluk);

        sealed class Cizgi
        {
            public readonly List<Parca> Parcalar = new();
            public float Genislik, Ust, Alt;
            public void Ekle(Parca p)
            {
                Parcalar.Add(p);
                Genislik += p.Genislik;
                Olc(p.Font);
            }
            public void Olc(SKFont f)
            {
                Ust = Math.Max(Ust, -f.Metrics.Ascent);
                Alt = Math.Max(Alt, f.Metrics.Descent);
            }
        }

        static readonly Regex Belirtec = new(@"\n| +|[^ \n]+", RegexOptions.Compiled);
        static readonly Dictionary<(string, bool), SKTypeface> Yuzler = new();
        static readonly Dictionary<(SKTypeface, int), SKTypeface> Yedekler = new();
        static readonly Dictionary<(SKTypeface, float, bool), SKFont> Fontlar = new();

        #region | Fonts

        /// <summary>The first installed family of the list, else the machine's default typeface.</summary>
        static SKTypeface Yuz(string[]? aileler, bool kalin)
        {
            var anahtar = (string.Join("|", aileler ?? []), kalin);
            lock (Yuzler)
            {
                if (Yuzler.TryGetValue(anahtar, out var y)) return y;
                var stil = kalin ? SKFontStyle.Bold : SKFontStyle.Normal;
                y = (aileler ?? []).Select(a => SKFontManager.Default.MatchFamily(a, stil)).FirstOrDefault(t => t is not null)
                    ?? SKTypeface.FromFamilyName(null, stil) ?? SKTypeface.Default;
                return Yuzler[anahtar] = y;
            }
        }

        /// <summary>A glyph the typeface lacks (☐ ✓ ₺ …) comes from whichever installed font has it.</summary>
        static SKTypeface Yedek(SKTypeface ana, int kod, bool kalin)
        {
            if (ana.GetGlyph(kod) != 0) return ana;
            lock (Yedekler)
            {
                if (Yedekler.TryGetValue((ana, kod), out var y)) return y;
                y = SKFontManager.Default.MatchCharacter(null, kalin ? SKFontStyle.Bold : SKFontStyle.Normal, null, kod) ?? ana;
                return Yedekler[(ana, kod)] = y;
            }
        }

        static SKFont Font(SKTypeface yuz, float boyut, bool kalin)
        {
            lock (Fontlar)
            {
                if (Fontlar.TryGetValue((yuz, boyut, kalin), out var f)) return f;
                // A family with no bold face gets synthetic emboldening. Unhinted, linear advances: hinting
                // at point sizes rounds each advance to a whole unit and spreads the letters.
                f = new SKFont(yuz, boyut) { Embolden = kalin && yuz.FontWeight < 600, Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
                return Fontlar[(yuz, boyut, kalin)] = f;
            }
        }

        /// <summary>
        /// Adds up the glyph advances with no shaping, so there is no kerning and no ligatures.
        /// QuestPDF shapes its text before measuring it, so widths and line breaks here can differ
        /// slightly from the library's.
        /// </summary>
        static float Genislik(SKFont f, string s)
        {
            var glifler = new ushort[f.CountGlyphs(s)];
            f.GetGlyphs(s, glifler);
            return f.MeasureText(glifler);
        }
        #endregion

        /// <summary>Splits a word into runs of one typeface each and measures them.</summary>
        static IEnumerable<Parca> Parcala(string kelime, SKTypeface ana, float boyut, bool kalin, SKColor renk, bool bosluk)
        {
            var bas = 0;
            SKTypeface? onceki = null;
            var i = 0;
            while (i <= kelime.Length)
            {
                SKTypeface? yuz = null;
                var uzunluk = 1;
                if (i < kelime.Length)
                {
                    uzunluk = char.IsSurrogatePair(kelime, i) ? 2 : 1;
                    yuz = Yedek(ana, char.ConvertToUtf32(kelime, i), kalin);
                }
                if (onceki is not null && yuz != onceki)
                {
                    var f = Font(onceki, boyut, kalin);
                    var yazi = kelime[bas..i];
                    yield return new Parca(yazi, f, renk, Genislik(f, yazi), bosluk);
                    bas = i;
                }
                onceki = yuz;
                i += uzunluk;
            }
        }

        // Rows, columns and paging measure the same text at the same width again and again, and
        // drawing lays it out once more; the last layout is kept for them.
        (float W, TextStyle? Taban, List<Cizgi> Cizgiler)? son;

        List<Cizgi> Diz(float w)
        {
            if (son is { } s && s.W == w && ReferenceEquals(s.Taban, Varsayilan)) return s.Cizgiler;
            var taban = Varsayilan ?? new TextStyle();
            var cizgiler = new List<Cizgi> { new() };
            foreach (var (yazi, t) in tanim.Parcalar)
            {
                var stil = t.Stil.Ustune(taban);
                bool kalin = stil.Kalin ?? false;
                float boyut = stil.Boyut ?? 12;
                var renk = (stil.Renk ?? "#000000").Sk;
                var ana = Yuz(stil.Aileler, kalin);
                cizgiler[^1].Olc(Font(ana, boyut, kalin));
                // Zero-width spaces only keep "**" apart in the markup; they print as nothing.
                foreach (Match m in Belirtec.Matches(yazi.Replace("\u200B", "").Replace("\r", "")))
                {
                    if (m.Value == "\n")
                    {
                        cizgiler.Add(new());
                        cizgiler[^1].Olc(Font(ana, boyut, kalin));
                        continue;
                    }
                    var bosluk = m.Value[0] == ' ';
                    var parcalar = Parcala(m.Value, ana, boyut, kalin, renk, bosluk).ToList();
                    var gen = parcalar.Sum(p => p.Genislik);
                    var satir = cizgiler[^1];
                    if (bosluk && satir.Parcalar.Count == 0 && cizgiler.Count > 1) continue;
                    if (!bosluk && satir.Parcalar.Count > 0 && satir.Genislik + gen > w + 0.01f)
                    {
                        while (satir.Parcalar.Count > 0 && satir.Parcalar[^1].Bosluk)
                        {
                            satir.Genislik -= satir.Parcalar[^1].Genislik;
                            satir.Parcalar.RemoveAt(satir.Parcalar.Count - 1);
                        }
                        cizgiler.Add(satir = new());
                    }
                    // A word wider than the whole line (a long code) breaks between characters.
                    if (!bosluk && gen > w + 0.01f)
                        foreach (var p in parcalar) HarfHarf(cizgiler, p, w);
                    else
                        foreach (var p in parcalar) cizgiler[^1].Ekle(p);
                }
            }
            son = (w, Varsayilan, cizgiler);
            return cizgiler;
        }

        static void HarfHarf(List<Cizgi> cizgiler, Parca p, float w)
        {
            foreach (var h in p.Yazi)
            {
                var s = h.ToString();
                var gen = Genislik(p.Font, s);
                if (cizgiler[^1].Parcalar.Count > 0 && cizgiler[^1].Genislik + gen > w + 0.01f) cizgiler.Add(new());
                cizgiler[^1].Ekle(p with { Yazi = s, Genislik = gen });
            }
        }

        public override SKSize Olc(float w, float h)
        {
            var c = Diz(w);
            return new(c.Max(x => x.Genislik), c.Sum(x => x.Ust + x.Alt));
        }

        public override void Ciz(SKCanvas c, SKRect r)
        {
            var y = r.Top;
            using var boya = new SKPaint { IsAntialias = true };
            foreach (var cizgi in Diz(r.Width))
            {
                var x = tanim.Sag ? r.Right - cizgi.Genislik : r.Left;
                y += cizgi.Ust;
                foreach (var p in cizgi.Parcalar)
                {
                    if (!p.Bosluk)
                    {
                        boya.Color = p.Renk;
                        c.DrawText(p.Yazi, x, y, p.Font, boya);
                    }
                    x += p.Genislik;
                }
                y += cizgi.Alt;
            }
        }
    }
}
