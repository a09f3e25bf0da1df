namespace Wellavik.Remote.Motor;

public enum SyncRichtung { NachEntfernt, NachLokal, Beide }
public enum SyncModus { Normal, Spiegeln, NurVorhandene }
public enum SyncAktionArt { Hochladen, Herunterladen, LokalLoeschen, EntferntLoeschen, OrdnerEntferntAnlegen, OrdnerLokalAnlegen }

/// <summary>
/// Welche Merkmale gleich sein müssen, damit eine Datei als dieselbe gilt. Der Inhalt ist das
/// Zuverlässigste und zugleich das Teuerste: die Datei muss von beiden Seiten gelesen werden.
/// </summary>
[Flags]
public enum SyncKriterium
{
    /// <summary>
    /// The flags combine: Zeit | Groesse is 3, and adding Inhalt gives 7.
    /// </summary>
    Zeit = 1 << 0,
    Groesse = 1 << 1,
    Inhalt = 1 << 2,
}
