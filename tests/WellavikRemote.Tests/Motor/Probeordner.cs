namespace Wellavik.Remote.Tests.Motor;

/// <summary>Ein temporärer Ordner; Dateien darin über ihren relativen Pfad mit „/“.</summary>
internal sealed class Probeordner : IDisposable
{
    public string Pfad { get; } = Directory.CreateTempSubdirectory("wellavik-probe-").FullName;

    public string Weg(string relativ) => Path.Combine(Pfad, relativ);

    /// <summary>Liest eine Datei oder legt sie samt Ordnern an.</summary>
    public string this[string relativ]
    {
        get => File.ReadAllText(Weg(relativ));
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Weg(relativ))!);
            File.WriteAllText(Weg(relativ), value);
        }
    }

    /// <summary>Legt eine Datei an, deren Änderungszeit um <paramref name="sekunden"/> vor oder nach <paramref name="zeit"/> liegt.</summary>
    public void Schreibe(string relativ, string inhalt, DateTime zeit, int sekunden = 0)
    {
        this[relativ] = inhalt;
        File.SetLastWriteTimeUtc(Weg(relativ), zeit.AddSeconds(sekunden));
    }

    /// <summary>Alle Dateien und Ordner, relativ und sortiert, Ordner mit „/“ am Ende.</summary>
    public string Inhalt() => string.Join(" ", Directory.EnumerateFileSystemEntries(Pfad, "*", SearchOption.AllDirectories)
        .Select(p => Path.GetRelativePath(Pfad, p) + (Directory.Exists(p) ? "/" : "")).Order(StringComparer.Ordinal));

    /// <summary>Wartet höchstens zehn Sekunden, bis die Bedingung gilt.</summary>
    public static async Task WarteAsync(Func<bool> bedingung)
    {
        for (int i = 0; !bedingung(); i++)
        {
            Assert.True(i < 100, "Zeit abgelaufen");
            await Task.Delay(100);
        }
    }

    public void Dispose() => Directory.Delete(Pfad, true);
}
