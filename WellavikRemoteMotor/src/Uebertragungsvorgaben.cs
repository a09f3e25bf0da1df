namespace Wellavik.Remote.Motor;

/// <summary>
/// Die gespeicherten Übertragungsvorgaben einer Sitzung oder Vorlage, als Text abgelegt
/// (etwa <c>Modus = "Binaer"</c>, <c>Konflikt = "NurNeuere"</c>, <c>FesteRechte = "644"</c>).
/// </summary>
public sealed record Uebertragungsvorgaben
{
    /// <summary>Name eines <see cref="Uebertragungsmodus"/>-Werts; null: Vorgabe.</summary>
    public string? Modus { get; set; }

    /// <summary>Name einer <see cref="Konfliktregel"/>; null: Vorgabe.</summary>
    public string? Konflikt { get; set; }

    /// <summary>Feste Rechte oktal, etwa "644"; null: keine.</summary>
    public string? FesteRechte { get; set; }

    /// <summary>Dateimaske im Format von <see cref="Dateimaske.Lies"/>; null: alles.</summary>
    public string? Maske { get; set; }

    /// <summary>Ohne Rückfrage mit diesen Vorgaben übertragen.</summary>
    public bool OhneRueckfrage { get; set; }

    /// <summary>Eine eigene Kopie, deren Änderung dieses Objekt nicht berührt.</summary>
    public Uebertragungsvorgaben Kopie() => this with { };
}
