namespace Wellavik.Remote.Motor;

/// <summary>Ein Schritt eines Synchronisierungsplans.</summary>
/// <param name="Art">Was geschieht.</param>
/// <param name="Relativ">Pfad unter beiden Wurzeln, mit „/“ getrennt.</param>
/// <param name="Lokal">Der lokale Eintrag, falls vorhanden.</param>
/// <param name="Entfernt">Der entfernte Eintrag, falls vorhanden.</param>
public sealed record SyncAktion(
    SyncAktionArt Art,
    string Relativ,
    Dateieintrag? Lokal = null,
    Dateieintrag? Entfernt = null)
{
    /// <summary>Ob der Schritt ausgeführt wird.</summary>
    public bool Aktiv { get; set; } = true;
}
