namespace Wellavik.Remote.Gemeinsam;

/// <summary>Die Grundlage aller Fehler der Remote-Bibliotheken.</summary>
public class RemoteException : Exception
{
    /// <summary>Legt eine neue Ausnahme an.</summary>
    public RemoteException() { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung an.</summary>
    public RemoteException(string message) : base(message) { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung und der auslösenden Ausnahme an.</summary>
    public RemoteException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Die Gegenstelle oder eine Datei hat gegen das Protokoll oder das Format verstoßen.</summary>
public class ProtokollException : RemoteException
{
    /// <summary>Legt eine neue Ausnahme an.</summary>
    public ProtokollException() { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung an.</summary>
    public ProtokollException(string message) : base(message) { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung und der auslösenden Ausnahme an.</summary>
    public ProtokollException(string message, Exception innerException) : base(message, innerException) { }
}
