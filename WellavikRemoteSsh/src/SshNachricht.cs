namespace Wellavik.Remote.Ssh;

/// <summary>Die Nummern der Nachrichten der Transportschicht (RFC 4253 §12, RFC 8308).</summary>
public static class SshNachricht
{
    public const byte Disconnect = 1;
    public const byte Ignore = 2;
    public const byte Unimplemented = 3;
    public const byte Debug = 4;
    public const byte ServiceRequest = 5;
    public const byte ServiceAccept = 6;
    public const byte ExtInfo = 7;
    public const byte KexInit = 20;
    public const byte NewKeys = 21;
}
