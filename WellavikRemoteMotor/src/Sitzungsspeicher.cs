/*
 * Keeps session profiles in "sitzungen.json", by default in a "Wellavik.Remote" folder under the
 * user's application data. The constructor creates the folder and loads the list once. Setze and
 * Entferne change the list and rewrite the whole file. Speichere is public, so code that edits
 * Sitzungen directly can write it out. Names are compared ignoring case.
 */
using System.Text.Json;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Die gespeicherten Sitzungsprofile — als JSON-Datei in der Datenablage.
/// </summary>
public sealed class Sitzungsspeicher
{
    private readonly string _datei;

    public string Ordner { get; }

    public Sitzungsspeicher(string? ordner = null)
    {
        Ordner = ordner ?? StandardOrdner;
        Directory.CreateDirectory(Ordner);
        _datei = Path.Combine(Ordner, "sitzungen.json");
        Sitzungen = Lade();
    }

    public List<Sitzungsprofil> Sitzungen { get; }

    /// <summary>
    /// The other stores also use this folder when none is given, so their files sit beside this
    /// one; SpecialFolderOption.Create makes the base folder if it is missing.
    /// </summary>
    public static string StandardOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Wellavik.Remote");

    public Sitzungsprofil? Finde(string name) => Sitzungen.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Fügt ein Sitzungsprofil ein oder ersetzt ein gleichnamiges.</summary>
    public void Setze(Sitzungsprofil profil)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // Every profile whose name matches ignoring case is dropped before the add, so the new
        // profile replaces them.
        Sitzungen.RemoveAll(s => string.Equals(s.Name, profil.Name, StringComparison.OrdinalIgnoreCase));
        Sitzungen.Add(profil);
        Speichere();
    }

    public bool Entferne(string name)
    {
        bool entfernt = Sitzungen.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        if (entfernt) Speichere();
        return entfernt;
    }

    public void Speichere()
    {
        string neue = _datei + ".neu";
        // Profiles are written sorted by name ignoring case; the list in memory keeps its own
        // order.
        File.WriteAllText(neue, JsonSerializer.Serialize(Sitzungen.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList(), SpeicherJson.Default.ListSitzungsprofil));
        // Moving the finished side file over the target keeps the old file intact if writing
        // fails.
        File.Move(neue, _datei, overwrite: true);
    }

    private List<Sitzungsprofil> Lade()
    {
        if (File.Exists(_datei) is false) return [];
        try
        {
            string json = File.ReadAllText(_datei);
            return JsonSerializer.Deserialize(json, SpeicherJson.Default.ListSitzungsprofil) ?? [];
        }
        catch (JsonException)
        {
            // Unparsable JSON is kept as ".defekt" and the list starts empty; the original is
            // overwritten on the next save.
            File.Copy(_datei, _datei + ".defekt", overwrite: true);
            return [];
        }
    }
}
