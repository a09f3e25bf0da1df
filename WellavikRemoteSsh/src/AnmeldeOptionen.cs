using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Eine Tastatur-Abfrage des Servers bei der Anmeldung</summary>
/// <remarks>Name und Anweisung stammen vom Server und sind für die Anzeige bereinigt</remarks>
public sealed record TastaturAbfrage(
    string Name,
    string Anweisung,
    IReadOnlyList<(string Text, bool Anzeigen)> Fragen);

/// <summary>Der Wunsch, das Kennwort zu wechseln</summary>
public sealed record KennwortWechsel(string Aufforderung);

/// <summary>Die Optionen einer Anmeldung</summary>
public sealed class AnmeldeOptionen
{
    /// <summary>Der Benutzer</summary>
    public string Benutzer { get; set; } = "";

    /// <summary>Die gehaltenen Schlüssel, üblicherweise vom Agenten</summary>
    public IReadOnlyList<ISigner> Schluessel { get; set; } = Array.Empty<ISigner>();

    /// <summary>Das Kennwort zum einzelnen Versuch; liefert null, wenn der Versuch aufgegeben wird</summary>
    public Func<int, CancellationToken, ValueTask<string?>>? Kennwort { get; set; }

    /// <summary>Ein neues Kennwort für Versuche zum Wechsel des abgelaufenen Kennworts</summary>
    public Func<KennwortWechsel, CancellationToken, ValueTask<string?>>? NeuesKennwort { get; set; }

    /// <summary>Die Tastatur-Fragen zum einzelnen Versuch</summary>
    public Func<TastaturAbfrage, CancellationToken, ValueTask<string[]?>>? Tastatur { get; set; }

    /// <summary>Der Willkommentext, nach dem Bereinigen</summary>
    public Action<string>? Banner { get; set; }

    /// <summary>Die Verfahren in der Reihenfolge ihrer Versuche</summary>
    public IReadOnlyList<string> Verfahren { get; set; } =
        ["gssapi-with-mic", "publickey", "keyboard-interactive", "password"];

    /// <summary>Wie oft ein Kennwort höchstens abgefragt wird</summary>
    public int MaxKennwortVersuche { get; set; } = 3;

    /// <summary>Ob GSSAPI-Anmeldungen versucht werden</summary>
    public bool Gssapi { get; set; }

    /// <summary>Das Ziel für GSSAPI</summary>
    public string? GssapiZiel { get; set; }

    /// <summary>Protokollzeilen aus GSSAPI</summary>
    public Action<string>? Protokoll { get; set; }
}

/// <summary>Ein abgelehnter Anmeldeversuch</summary>
public sealed class AnmeldungException : RemoteException
{
    /// <summary>Die Verfahren, die der Server aufzählt</summary>
    public IReadOnlyList<string> Verbleibend { get; } = Array.Empty<string>();

    /// <summary>
    /// Without a server list, Verbleibend stays an empty list and is never null.
    /// </summary>
    public AnmeldungException()
    {
    }

    public AnmeldungException(string message) : base(message)
    {
    }

    public AnmeldungException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// The remaining methods come from the server's failure reply and tell the caller which methods
    /// may still be tried.
    /// </summary>
    public AnmeldungException(string message, IReadOnlyList<string> verbleibend) : base(message)
        => Verbleibend = verbleibend;
}
