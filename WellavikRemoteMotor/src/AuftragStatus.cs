namespace Wellavik.Remote.Motor;

/// <summary>Zustand eines Auftrags in der Warteschlange.</summary>
public enum AuftragStatus { Wartend, Laeuft, Angehalten, Fertig, Fehler, Abgebrochen }
