namespace Wellavik.Remote.Motor;

/// <summary>Eine Konfliktsituation: liegt der Zielname schon vor.</summary>
/// <param name="Quelle">Die zu schreibende Datei.</param>
/// <param name="Ziel">Vorhandener Gegeneintrag.</param>
public sealed record Konflikt(
    Dateieintrag Quelle,
    Dateieintrag Ziel);

/// <summary>Optionen einer Übertragung.</summary>
public sealed class UebertragungsOptionen
{
    /// <summary>Einheitsregel; eine Frage überschreibt sie für den einzelnen Fall.</summary>
    public Konfliktregel Konflikt { get; set; }

    /// <summary>Wird bei <see cref="Konfliktregel.Fragen"/> befragt.</summary>
    public Func<Konflikt, CancellationToken, ValueTask<Konfliktregel>>? Frage { get; set; }

    /// <summary>Zugriffsrechte vom Quelleintrag übernehmen, wo die Gegenseite sie hat.</summary>
    public bool RechteUebernehmen { get; set; }

    /// <summary>Rechte an der Gegenseite, alles übrige überschreibend.</summary>
    public uint? FesteRechte { get; set; }

    /// <summary>Zeitmarke übernehmen.</summary>
    public bool ZeitUebernehmen { get; set; } = true;

    /// <summary>Über einen temporären Namen schreiben.</summary>
    public bool TemporaererName { get; set; } = true;

    /// <summary>Mindestgröße für das Schreiben über einen temporären Namen.</summary>
    public long TemporaerAbGroesse { get; set; } = 100 * 1024;

    /// <summary>Art der Übertragung.</summary>
    public Uebertragungsmodus Modus { get; set; }

    /// <summary>Dateien, deren Name paßt, brauchen den Textmodus.</summary>
    public Dateimaske TextMaske { get; set; } = Dateimaske.Lies(
        "*.txt;*.htm;*.html;*.php;*.cgi;*.pl;*.js;*.css;*.xml;*.csv;"
        + "*.ini;*.cfg;*.conf;*.sh;*.bat;*.cmd;*.md");

    /// <summary>Obergrenze je Sekunde, null unbeschränkt.</summary>
    public long BytesJeSekunde { get; set; }

    /// <summary>Leere Unterordner mit nachbilden.</summary>
    public bool LeereOrdner { get; set; } = true;

    /// <summary>Verknüpfungen auf ihr Ziel folgen.</summary>
    public bool VerknuepfungenFolgen { get; set; } = true;

    /// <summary>Einträge, die <see cref="Dateimaske"/> nicht treffen, bleiben unberührt.</summary>
    public Dateimaske Maske { get; set; } = Dateimaske.Alles;

    /// <summary>Quelle nach der Übertragung löschen.</summary>
    public bool QuelleLoeschen { get; set; }

    /// <summary>Nur nachladen, fehlt das Ziel wird nichts angelegt.</summary>
    public bool NurVorhandene { get; set; }

    /// <summary>Versuche je Datei.</summary>
    public int Wiederholungen { get; set; } = 3;
}

/// <summary>
/// Fortschritt einer Übertragung zwischen zwei beliebigen
/// <see cref="IDateisystem"/>-Gegenstücken.
/// </summary>
/// <param name="Datei">Relativer Pfad unter der Kopierwurzel.</param>
/// <param name="DateiBytes">Übertragen in der aktuellen Datei.</param>
/// <param name="DateiGroesse">Gesamt der aktuellen Datei.</param>
/// <param name="GesamtBytes">Übertragen insgesamt.</param>
/// <param name="GesamtGroesse">Gesamt insgesamt.</param>
/// <param name="Dateien">Abgeschlossene Dateien.</param>
/// <param name="BytesJeSekunde">Übertragungsrate.</param>
public readonly record struct UebertragungsFortschritt(
    string Datei,
    long DateiBytes,
    long DateiGroesse,
    long GesamtBytes,
    long GesamtGroesse,
    int Dateien,
    double BytesJeSekunde);
