namespace Wellavik.Remote.Ssh;

/// <summary>Die Entscheidung über einen Rechnerschlüssel.</summary>
public enum HostEntscheid
{
    /// <summary>Die Verbindung abbrechen.</summary>
    Abbrechen = 0,

    /// <summary>Den Schlüssel nur für diese Verbindung annehmen.</summary>
    EinmalAnnehmen = 1,

    /// <summary>Den Schlüssel annehmen und speichern.</summary>
    AnnehmenUndSpeichern = 2,
}

/// <summary>Der Stand eines Rechnerschlüssels gegenüber den bekannten.</summary>
public enum HostStatus
{
    /// <summary>Der Schlüssel ist bekannt.</summary>
    Bekannt = 0,

    /// <summary>Für den Rechner ist kein Schlüssel bekannt.</summary>
    Unbekannt = 1,

    /// <summary>Der Rechner hat einen anderen Schlüssel als bekannt.</summary>
    Geaendert = 2,

    /// <summary>Der Schlüssel ist widerrufen.</summary>
    Widerrufen = 3,
}
