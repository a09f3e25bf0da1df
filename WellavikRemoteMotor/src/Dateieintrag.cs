namespace Wellavik.Remote.Motor;

/// <summary>
/// Ein Eintrag mit Name, Pfad, Art, Größe, Zeit und Rechten, dazu Besitzer, Gruppe und Ziel
/// eines Zeigers.
/// </summary>
public sealed record Dateieintrag
{
    /// <summary>Der Name ganz am Ende des Weges, mit Groß- wie Kleinschreibung.</summary>
    public required string Name { get; init; }

    /// <summary>Der ganze Weg.</summary>
    public required string Pfad { get; init; }

    /// <summary>Was es ist: Datei, Ordner, Zeiger oder ein Eintrag, den wir nicht verstehen.</summary>
    public EintragArt Art { get; init; }

    /// <summary>Die Größe.</summary>
    public long Groesse { get; init; }

    /// <summary>Wann er zuletzt geändert wurde; unbekannt, wo keiner die Zeit verrät.</summary>
    public DateTimeOffset? Geaendert { get; init; }

    /// <summary>Die Rechte, falls bekannt.</summary>
    public uint? Rechte { get; init; }

    /// <summary>Der Name des Besitzers.</summary>
    public string? Besitzer { get; init; }

    /// <summary>Der Name der Gruppe.</summary>
    public string? Gruppe { get; init; }

    /// <summary>Die Nummer des Besitzers.</summary>
    public uint? BesitzerId { get; init; }

    /// <summary>Die Nummer der Gruppe.</summary>
    public uint? GruppeId { get; init; }

    /// <summary>Worauf ein Zeiger zeigt, falls es einer ist.</summary>
    public string? VerknuepfungsZiel { get; init; }

    /// <summary>Was der Eintrag ist, dem ein Zeiger folgt; sonst nichts.</summary>
    public EintragArt? ZielArt { get; init; }

    /// <summary>Ob der Eintrag versteckt ist.</summary>
    public bool Versteckt { get; init; }

    /// <summary>Ob er ein Ordner ist oder ein Zeiger auf einen Ordner.</summary>
    public bool IstOrdnerArtig => Art == EintragArt.Ordner || (Art == EintragArt.Verknuepfung && ZielArt == EintragArt.Ordner);
}
