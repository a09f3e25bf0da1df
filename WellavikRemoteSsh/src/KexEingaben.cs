using System.Security.Cryptography;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Austauschgrößen V_C, V_S, I_C und I_S, die in den Austauschhash H einfließen (RFC 4253, 8). Die Versionszeichenketten stehen
/// ohne abschliessendes CR-LF, die KEXINIT-Nachrichten als Payload ohne Paketrahmen.
/// </summary>
/// <param name="VersionClient">Identifikationszeichenkette des Clients ohne abschliessendes CR-LF.</param>
/// <param name="VersionServer">Identifikationszeichenkette des Servers ohne abschliessendes CR-LF.</param>
/// <param name="KexInitClient">Payload des KEXINIT-Pakets des Clients (Nachrichtennummer 20).</param>
/// <param name="KexInitServer">Payload des KEXINIT-Pakets des Servers (Nachrichtennummer 20).</param>
public sealed record KexEingaben(string VersionClient, string VersionServer, byte[] KexInitClient, byte[] KexInitServer);

/// <summary>
/// Ergebnis des Schlüsselaustauschs: das gemeinsame Geheimnis K als mpint, der Austauschhash H, der Host-Schlüssel-Blob aus der
/// Schlüsselaustauschantwort, deren Signatur und das Hashverfahren des Austauschs.
/// </summary>
/// <param name="KMpint">Gemeinsames Geheimnis K in mpint-Kodierung (RFC 4251, 5).</param>
/// <param name="H">Austauschhash H (RFC 4253, 8).</param>
/// <param name="HostSchluesselBlob">Host-Schlüssel-Blob K_S aus der Schlüsselaustauschantwort.</param>
/// <param name="Signatur">Signatur aus der Schlüsselaustauschantwort, unverändert.</param>
/// <param name="Hash">Hashverfahren des Austauschs.</param>
public sealed record KexErgebnis(
	byte[] KMpint,
	byte[] H,
	byte[] HostSchluesselBlob,
	byte[] Signatur,
	HashAlgorithmName Hash);
