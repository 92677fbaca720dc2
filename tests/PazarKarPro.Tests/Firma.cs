using CY.Veri;

namespace PazarKarPro.Tests;

/// <summary>A company of the program opened on a fresh temporary folder, as --test does; disposing removes it.</summary>
sealed class Firma : IDisposable
{
    readonly string klasor = Path.Combine(Path.GetTempPath(), "PazarKarPro-test-" + Guid.NewGuid().ToString("N"));

    public Uygulama App { get; }

    public Firma() => App = Uygulama.Ac(new PazarKarProSektoru(), klasor);

    public void Dispose()
    {
        App.Dispose();
        // The SQLite pool may still hold the file open; a folder left behind is only temp space.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(klasor, true); }
        catch (IOException) { }
    }
}
