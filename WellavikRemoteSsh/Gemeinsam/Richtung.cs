namespace Wellavik.Remote.Gemeinsam;

/// <summary>In welche Richtung ein mitgeschnittener Eintrag floss.</summary>
public enum Richtung
{
    /// <summary>Von der Gegenstelle empfangen.</summary>
    Eingabe,
    /// <summary>An die Gegenstelle gesendet.</summary>
    Ausgabe,
    /// <summary>Ein Ereignis der eigenen Seite, das nicht über die Leitung ging.</summary>
    Innen,
}
