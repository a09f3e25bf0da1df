using System.Text.Json;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Eine benannte Übertragungsvorlage — ein fester Satz an Übertragungsvorgaben, der beim
/// Übertragen auf einen Schlag eingetragen wird. Es steht nichts Geheimes darin.
/// </summary>
public sealed record Uebertragungsvorlage(string Name, Uebertragungsvorgaben Vorgaben);

/// <summary>
/// Die gespeicherten Übertragungsvorlagen — in der Datenablage neben den Sitzungen, ohne
/// Kennwortschutz (es steht nichts Geheimes darin). Fehlt die Datei, gibt es ein paar
/// Vorlagen zum Start mit.
/// </summary>
public sealed class Vorlagenspeicher
{
    private readonly string _datei;

    public Vorlagenspeicher(string? ordner = null)
    {
        string verzeichnis = ordner ?? Sitzungsspeicher.StandardOrdner;
        Directory.CreateDirectory(verzeichnis);
        _datei = Path.Combine(verzeichnis, "uebertragungsvorlagen.json");
        // Null only when the file is missing or unreadable; then the starter presets are used. An
        // existing file with an empty list stays empty.
        Vorlagen = Lade() ?? Standard();
    }

    public List<Uebertragungsvorlage> Vorlagen { get; }

    /// <summary>Die zum Start angebotenen Vorlagen, wenn im Speicher noch keine stehen.</summary>
    public static List<Uebertragungsvorlage> Standard() =>
        [
            new Uebertragungsvorlage("Binär", new Uebertragungsvorgaben { Modus = "Binaer" }),
            new Uebertragungsvorlage("Text", new Uebertragungsvorgaben { Modus = "Text" }),
            new Uebertragungsvorlage("Web-Upload", new Uebertragungsvorgaben
            {
                Modus = "Automatisch",
                Konflikt = "NurNeuere",
                FesteRechte = "644",
                Maske = "| .git/; .svn/; .hg/; *.bak; *~; .DS_Store; Thumbs.db"
            }),
        ];

    public Uebertragungsvorlage? Finde(string name) => Vorlagen.Find(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Fügt eine Vorlage hinzu oder ersetzt eine gleichnamige.</summary>
    public void Setze(Uebertragungsvorlage vorlage)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        ArgumentException.ThrowIfNullOrWhiteSpace(vorlage.Name);
        string name = vorlage.Name.Trim();
        Vorlagen.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        // The name is trimmed before the duplicate check, so " Text" replaces "Text". The settings
        // are stored as a copy with OhneRueckfrage off, so later changes by the caller do not reach
        // the stored preset.
        Vorlagen.Add(vorlage with { Name = name, Vorgaben = vorlage.Vorgaben.Kopie() with { OhneRueckfrage = false } });
        Speichere();
    }

    public bool Entferne(string name)
    {
        bool entfernt = Vorlagen.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        if (entfernt) Speichere();
        return entfernt;
    }

    private void Speichere()
    {
        string neue = _datei + ".neu";
        // Unlike the other stores, presets are saved in insertion order, not sorted.
        File.WriteAllText(neue, JsonSerializer.Serialize(Vorlagen, SpeicherJson.Default.ListUebertragungsvorlage));
        File.Move(neue, _datei, overwrite: true);
    }

    private List<Uebertragungsvorlage>? Lade()
    {
        if (File.Exists(_datei) is false) return null;
        try
        {
            string json = File.ReadAllText(_datei);
            // A file holding JSON null counts as an empty list, not as missing, so the starter
            // presets do not come back.
            return JsonSerializer.Deserialize(json, SpeicherJson.Default.ListUebertragungsvorlage) ?? [];
        }
        catch (JsonException)
        {
            // A corrupt file is kept as a ".defekt" copy; returning null brings back the starter
            // presets.
            File.Copy(_datei, _datei + ".defekt", overwrite: true);
            return null;
        }
    }
}
