using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Die Gegenstelle hat die Verbindung geschlossen, oder sie ist weggefallen.</summary>
public sealed class SshGetrenntException : RemoteException
{
    /// <summary>Der im DISCONNECT gemeldete Text; sonst leer.</summary>
    public string Text { get; } = "";

    /// <summary>Legt eine neue Ausnahme an.</summary>
    public SshGetrenntException() { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung an.</summary>
    public SshGetrenntException(string message) : base(message) { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung und der auslösenden Ausnahme an.</summary>
    public SshGetrenntException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Legt die Ausnahme mit dem Grund und Text des empfangenen DISCONNECT an.</summary>
    public SshGetrenntException(uint grund, string text)
        : base($"Die Gegenstelle hat die Verbindung beendet (Grund {grund}): {text}")
    {
        Grund = grund;
        Text = text;
    }

    /// <summary>Gibt den im DISCONNECT gemeldeten Grund.</summary>
    public uint Grund { get; }
}

/// <summary>Der Hostschlüssel der Gegenstelle erfüllt nicht die Anforderungen.</summary>
public sealed class HostschluesselException : RemoteException
{
    /// <summary>Legt eine neue Ausnahme an.</summary>
    public HostschluesselException() { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung an.</summary>
    public HostschluesselException(string message) : base(message) { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung und der auslösenden Ausnahme an.</summary>
    public HostschluesselException(string message, Exception innerException) : base(message, innerException) { }
}
