using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Die Gegenstelle hat den Kanalwunsch abgelehnt.</summary>
public sealed class KanalAbgelehntException : RemoteException
{
    public KanalAbgelehntException()
    {
    }

    public KanalAbgelehntException(string message) : base(message)
    {
    }

    public KanalAbgelehntException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <param name="grund">Der Grund nach RFC 4254.</param>
    /// <param name="text">Der Begleittext der Gegenstelle.</param>
    public KanalAbgelehntException(uint grund, string text) : base($"Der Server hat den Kanal abgelehnt (Grund {grund}): {text}")
    {
        // The reason is kept as a number, so that callers can tell refusals apart, for example by
        // resource shortage or unknown type.
        Grund = grund;
    }

    /// <summary>Der Grund nach RFC 4254.</summary>
    public uint Grund { get; }
}
