// Stand-in for QuestPDF (the package is not served here): the infrastructure types its callers name.
using SkiaSharp;

namespace QuestPDF
{
    /// <summary>Like QuestPDF, generation refuses to run until a licence type is chosen.</summary>
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum Unit { Point, Millimetre }

    public enum LicenseType { Community }

    /// <summary>A slot that takes one child; the fluent extensions fill it.</summary>
    public interface IContainer { }

    public interface IDocumentContainer { }

    public readonly record struct Color(string Hex)
    {
        public static implicit operator Color(string hex) => new(hex);
        internal SKColor Sk => SKColor.Parse(Hex);
    }

    public readonly record struct PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Height, Width);
    }

    /// <summary>Immutable; the parts a span leaves unset come from the page's default style.</summary>
    public sealed record TextStyle
    {
        internal string[]? Aileler { get; init; }
        internal float? Boyut { get; init; }
        internal Color? Renk { get; init; }
        internal bool? Kalin { get; init; }

        public TextStyle FontFamily(params string[] aileler) => this with { Aileler = aileler };
        public TextStyle FontSize(float boyut) => this with { Boyut = boyut };
        public TextStyle FontColor(Color renk) => this with { Renk = renk };

        internal TextStyle Ustune(TextStyle alt) => new()
        {
            Aileler = Aileler ?? alt.Aileler, Boyut = Boyut ?? alt.Boyut, Renk = Renk ?? alt.Renk, Kalin = Kalin ?? alt.Kalin,
        };
    }

    internal static class Birim
    {
        public static float Pt(float deger, Unit birim) => birim == Unit.Millimetre ? deger * 72f / 25.4f : deger;
    }
}
