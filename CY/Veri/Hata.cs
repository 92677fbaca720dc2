namespace CY.Veri;

/// <summary>A user-facing error: its message is shown as is, so it is written in Turkish.</summary>
public class Hata(string mesaj) : Exception(mesaj);

/// <summary>Validation failed: one message per field, so a form can show each beside its field.</summary>
public class DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : Hata(string.Join(" ", hatalar.Values))
{
    public IReadOnlyDictionary<string, string> Hatalar { get; } = hatalar;
}

/// <summary>
/// How Kaydet runs. Sessiz: no success notice and no change announcement (programmatic saves
/// announce themselves). Denetim: permission check and field validation; hooks always run.
/// </summary>
public sealed class KaydetSecenek
{
    public bool Sessiz { get; init; }
    public bool Denetim { get; init; } = true;

    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
    public static KaydetSecenek DenetimsizSecenek { get; } = new() { Sessiz = true, Denetim = false };
}
