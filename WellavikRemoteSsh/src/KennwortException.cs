using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Ein Kennwort oder eine Passphrase fehlt oder ist falsch.</summary>
public sealed class KennwortException : RemoteException
{
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung an.</summary>
    public KennwortException(string message) : base(message) { }
    /// <summary>Legt eine neue Ausnahme mit der angegebenen Meldung und der auslösenden Ausnahme an.</summary>
    public KennwortException(string message, Exception innerException) : base(message, innerException) { }
}
