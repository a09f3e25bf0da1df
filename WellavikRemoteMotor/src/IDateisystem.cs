namespace Wellavik.Remote.Motor;

/// <summary>Fähigkeiten eines Dateisystems.</summary>
[Flags]
public enum Faehigkeiten
{
    Keine = 0,
    Rechte = 1 << 0,
    ZeitSetzen = 1 << 1,
    Verknuepfungen = 1 << 2,
    /// <summary>Schreiben ab einem bestimmten Byte ist möglich — die Voraussetzung, eine
    /// abgebrochene Übertragung fortzusetzen statt von vorn zu beginnen.</summary>
    Fortsetzen = 1 << 3,
    /// <summary>Kopieren geht auf dem Server selbst, ohne dass die Datei durch diesen Rechner läuft.</summary>
    ServerKopie = 1 << 4,
    /// <summary>Umbenennen ersetzt ein vorhandenes Ziel von sich aus, statt daran zu scheitern.</summary>
    UmbenennenErsetzt = 1 << 5,
    /// <summary>Der Besitzer einer Datei lässt sich setzen.</summary>
    Besitzer = 1 << 6,
    /// <summary>Der Server kann eine Prüfsumme einer Datei berechnen.</summary>
    Pruefsumme = 1 << 7,
}

/// <summary>
/// Ein Dateisystem: der eigene Rechner genauso wie ein Server in einem der Protokolle.
/// Die Benutzeroberfläche und der Übertragungsmotor sehen nur diese Schnittstelle.
/// </summary>
public interface IDateisystem : IAsyncDisposable
{
    string Name { get; }
    char Trenner { get; }
    /// <summary>Ob das Dateisystem auf dem eigenen Rechner liegt.</summary>
    bool IstLokal { get; }
    /// <summary>
    /// Flags combine; for example, Fortsetzen and Pruefsumme together give 8 | 128 = 136.
    /// </summary>
    Faehigkeiten Faehigkeiten { get; }
    /// <summary>Ob Namen ohne Unterscheidung von Groß- und Kleinschreibung behandelt werden.</summary>
    bool OhneGrossKlein { get; }

    Task<string> HeimatAsync(CancellationToken abbruch);
    Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch);
    Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch);
    Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch);

    /// <param name="ab">Byte, ab dem gelesen wird; 0 liest die ganze Datei.</param>
    Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch);

    /// <param name="ab">Byte, ab dem geschrieben wird. Größer als 0 setzt voraus, dass die Datei
    /// schon so lang ist — über die Größe entscheidet der Aufrufer, nicht das Dateisystem.</param>
    Task<Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte, CancellationToken abbruch);

    /// <summary>Legt einen Ordner an; ein vorhandener ist kein Fehler.</summary>
    Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch);

    /// <summary>Löscht eine Datei oder einen Ordner; ein Ordner muss bereits leer sein.</summary>
    Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch);

    /// <param name="ersetzen">Ob ein vorhandenes Ziel ersetzt werden soll; siehe
    /// <see cref="Faehigkeiten.UmbenennenErsetzt"/>.</param>
    Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch);

    Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch);
    Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch);
}
