namespace Wellavik.Remote.Motor;

/// <summary>Einstellungen einer Synchronisierung.</summary>
public sealed class SyncOptionen
{
    /// <summary>Wohin abgeglichen wird.</summary>
    public SyncRichtung Richtung { get; set; } = SyncRichtung.NachEntfernt;

    /// <summary>Aktualisieren, Spiegeln oder nur Vorhandene.</summary>
    public SyncModus Modus { get; set; } = SyncModus.Normal;

    /// <summary>Was verglichen wird.</summary>
    public SyncKriterium Kriterien { get; set; } = SyncKriterium.Zeit | SyncKriterium.Groesse;

    /// <summary>Zeitunterschied, der noch als gleich gilt (FAT und FTP kennen nur 2 Sekunden).</summary>
    public TimeSpan ZeitToleranz { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Unterordner mit abgleichen.</summary>
    public bool Unterordner { get; set; } = true;

    /// <summary>Nur Einträge, die die Maske treffen.</summary>
    public Dateimaske Maske { get; set; } = Dateimaske.Alles;
}
