using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ftp;

/// <summary>Ein Eintrag einer FTP-Auflistung (MLSD, MLST oder LIST).</summary>
public sealed record FtpEintrag(string Name, bool IstOrdner, bool IstVerknuepfung, long Groesse,
    DateTimeOffset? Geaendert, uint? Rechte, string? Besitzer, string? Gruppe);

/// <summary>Der Server hat mit einem Code geantwortet, der nicht zu den erwarteten gehört.</summary>
public sealed class FtpException : RemoteException
{
    /// <summary>Legt die Ausnahme zur Antwort des Servers an.</summary>
    public FtpException(int code, string message) : base(message) => Code = code;

    /// <summary>Der dreistellige Antwortcode des Servers.</summary>
    public int Code { get; }
}
