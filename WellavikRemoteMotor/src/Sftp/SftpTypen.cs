using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Sftp;

/// <summary>Einstellungen einer SFTP-Sitzung.</summary>
public sealed class SftpOptionen
{
    /// <summary>Ein Befehl, der den SFTP-Server startet, statt des Subsystems „sftp“ (etwa <c>sudo /usr/lib/openssh/sftp-server</c>).</summary>
    public string? Serverbefehl { get; set; }
}

/// <summary>Ein Eintrag einer Ordnerliste.</summary>
public sealed record SftpEintrag(string Name, SftpEigenschaften Eigenschaften);

/// <summary>Die Art eines Eintrags, aus den Typbits der Rechte.</summary>
public enum SftpDateiart
{
    Datei,
    Ordner,
    Verknuepfung,
    /// <summary>Gerät, Pipe oder Socket.</summary>
    Spezial,
}

/// <summary>Die Attribute einer Datei (ATTRS, draft-ietf-secsh-filexfer-02, Abschnitt 5); <c>null</c> heißt „nicht gemeldet“ bzw. „nicht setzen“.</summary>
public sealed class SftpEigenschaften
{
    public SftpDateiart Art { get; init; }

    public bool IstOrdner => Art == SftpDateiart.Ordner;

    public long? Groesse { get; init; }

    public uint? Uid { get; init; }

    public uint? Gid { get; init; }

    /// <summary>Die Rechte samt Typbits, wie <c>st_mode</c>.</summary>
    public uint? Rechte { get; init; }

    public DateTimeOffset? Zugriff { get; init; }

    public DateTimeOffset? Aenderung { get; init; }
}

/// <summary>Wie eine Datei geöffnet wird; die Werte sind die pflags von SFTP Version 3.</summary>
[Flags]
public enum SftpOeffnen : uint
{
    Lesen = 1,
    Schreiben = 2,
    Erstellen = 8,
    Abschneiden = 16,
    Exklusiv = 32,
}

/// <summary>Der Griff einer geöffneten Datei auf dem Server.</summary>
public sealed class SftpHandle
{
    internal SftpHandle(byte[] wert) => Wert = wert;

    internal byte[] Wert { get; }
}

/// <summary>Die Antwort auf <c>statvfs@openssh.com</c>; Größen in Blöcken.</summary>
public sealed record SftpStatVfs(ulong Blockgroesse, ulong Fragmentgroesse, ulong Bloecke, ulong FreieBloecke, ulong VerfuegbareBloecke);

/// <summary>Ein Fehler, den der SFTP-Server meldet, mit seinem Status (2 keine solche Datei, 3 keine Berechtigung, 4 Fehlschlag, 8 nicht unterstützt, …).</summary>
public sealed class SftpException : RemoteException
{
    public SftpException(string message, uint status) : base(message) => Status = status;

    /// <summary>Der Statuscode (SSH_FX_*).</summary>
    public uint Status { get; }
}
