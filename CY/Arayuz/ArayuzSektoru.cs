using CY.Veri;

namespace CY.Arayuz;

/// <summary>A sector: the program built on the framework. Its assembly embeds the definition (Tanim.json).</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    /// <summary>Headline of the start window.</summary>
    public virtual string GirisBasligi => Marka.Slogan;
    /// <summary>Label of the company field when a company is created.</summary>
    public virtual string FirmaEtiketi => "Firma adı";
    /// <summary>Hint in the company field.</summary>
    public virtual string FirmaOrnegi => "";
    /// <summary>Company name of the demo company, filled by the Demo registration.</summary>
    public virtual string DemoFirmaAdi => "Demo";
    public virtual void Davranislar(Davranis d) { }
    /// <summary>Screens that `--ekran` saves as pictures, on the demo company.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

/// <summary>The brand shown on the start window and in the main window's title.</summary>
public sealed class Marka
{
    public string Ad { get; init; } = "";
    /// <summary>For folder and file names.</summary>
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    /// <summary>Accent colour, "#rrggbb".</summary>
    public string Renk { get; init; } = "#047857";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>Bullets of the start window, each "ikon|metin".</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = [];
}

/// <summary>A screen to picture: a route ("s:&lt;page&gt;") with the parameters of an anonymous object.</summary>
public sealed record EkranSenaryosu(string Ad, string Rota, object? Parametreler = null);

/// <summary>Parameters that carry only a record id: the page reads it as "id".</summary>
public sealed record ScenarioIdArgs<T>(T id);
