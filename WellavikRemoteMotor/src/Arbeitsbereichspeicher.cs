/*
 * Keeps named workspaces, each a list of tabs with their folders, in "arbeitsbereiche.json" in the
 * given folder, or by default in the folder the session store uses. The constructor creates the
 * folder and loads the list once. Setze and Entferne change the list in memory and then rewrite
 * the whole file. Names are compared ignoring case. A file that does not parse as JSON is copied
 * aside and the list starts empty.
 */
using System.Text.Json;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Eine in einem Arbeitsbereich gemerkte Sitzung samt ihren Ordnern.
/// </summary>
public sealed record ArbeitsbereichReiter(string Sitzung, string Art, string? LokalerOrdner, string? EntfernterOrdner);

/// <summary>Eine benannte Ansammlung von Reitern.</summary>
public sealed record Arbeitsbereich(string Name, IReadOnlyList<ArbeitsbereichReiter> Reiter);

/// <summary>
/// Die gespeicherten Arbeitsbereiche — in der Datenablage neben der der Sitzungen.
/// </summary>
public sealed class Arbeitsbereichspeicher
{
    public const string Zuletzt = "Zuletzt";
    /// <summary>
    /// Setze keeps only the first 100 tabs of a workspace; for example, 130 tabs are cut to the
    /// first 100 before saving.
    /// </summary>
    public const int MaxReiter = 100;

    private readonly string _datei;

    public Arbeitsbereichspeicher(string? ordner = null)
    {
        string verzeichnis = ordner ?? Sitzungsspeicher.StandardOrdner;
        Directory.CreateDirectory(verzeichnis);
        _datei = Path.Combine(verzeichnis, "arbeitsbereiche.json");
        Bereiche = Lade();
    }

    public List<Arbeitsbereich> Bereiche { get; }

    /// <summary>
    /// Returns the first entry whose name matches ignoring case, or null.
    /// </summary>
    public Arbeitsbereich? Finde(string name) => Bereiche.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Setze(Arbeitsbereich bereich)
    {
        ArgumentNullException.ThrowIfNull(bereich);
        ArgumentException.ThrowIfNullOrWhiteSpace(bereich.Name);
        // A list at or under the limit is stored as given; a longer one becomes a new list of the
        // first MaxReiter entries.
        var reiter = bereich.Reiter.Count <= MaxReiter
            ? bereich.Reiter
            : [.. bereich.Reiter.Take(MaxReiter)];
        // Removing every name that matches ignoring case makes Setze an insert-or-replace, so
        // "arbeit" replaces "Arbeit".
        Bereiche.RemoveAll(b => string.Equals(b.Name, bereich.Name, StringComparison.OrdinalIgnoreCase));
        Bereiche.Add(bereich with { Reiter = reiter });
        Speichere();
    }

    public bool Entferne(string name)
    {
        bool entfernt = Bereiche.RemoveAll(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        if (entfernt) Speichere();
        return entfernt;
    }

    private void Speichere()
    {
        string neue = _datei + ".neu";
        // The file holds the entries sorted by name ignoring case, while Bereiche in memory keeps
        // insertion order until the next load.
        File.WriteAllText(neue, JsonSerializer.Serialize(Bereiche.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList(), SpeicherJson.Default.ListArbeitsbereich));
        // The text is written to a side file first and then moved over the target, so a write that
        // fails leaves the previous file untouched.
        File.Move(neue, _datei, overwrite: true);
    }

    private List<Arbeitsbereich> Lade()
    {
        // A missing file means no workspaces yet.
        if (File.Exists(_datei) is false) return [];
        try
        {
            string json = File.ReadAllText(_datei);
            // A file holding JSON null also gives an empty list.
            return JsonSerializer.Deserialize(json, SpeicherJson.Default.ListArbeitsbereich) ?? [];
        }
        catch (JsonException)
        {
            // The broken file is copied to ".defekt", replacing any earlier copy; the original
            // stays until the next save overwrites it.
            File.Copy(_datei, _datei + ".defekt", overwrite: true);
            return [];
        }
    }
}
