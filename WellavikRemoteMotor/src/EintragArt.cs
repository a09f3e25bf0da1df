namespace Wellavik.Remote.Motor;

/// <summary>Art eines Eintrags in einer Ordneransicht.</summary>
public enum EintragArt { Datei, Ordner, Verknuepfung, Anderes }
