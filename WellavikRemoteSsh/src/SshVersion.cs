namespace Wellavik.Remote.Ssh;

/// <summary>Kennung und Text einer SSH-Seite.</summary>
/// <param name="Kennung">Der Kennungskörper ohne <c>SSH-</c>, nach RFC 4253 höchstens 255 Zeichen.</param>
/// <param name="Protokoll">Versions- und Softwareteil, etwa <c>2.0-OpenSSH_9.7</c>.</param>
/// <param name="Software">Das Programmteil der Kennung.</param>
/// <param name="Kommentar">Der hinter einem Leerzeichen stehende Teil; <c>null</c>, wenn keiner folgt.</param>
/// <param name="Vorzeilen">Vor der Kennung gesendete Zeilen.</param>
public sealed record SshVersion(string Kennung, string Protokoll, string Software, string? Kommentar, IReadOnlyList<string> Vorzeilen);
