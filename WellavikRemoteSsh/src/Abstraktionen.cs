/*
 * Declares the contracts for SSH packet encryption, message exchange during key exchange, signing
 * and user authentication, plus enums for forwarding, proxy, key and certificate kinds and
 * disconnect reasons.
 */
using System.Buffers;

namespace Wellavik.Remote.Ssh;

/// <summary>Ein Paket-Verschlüsselungsverfahren (RFC 4253, Abschnitt 6.3).</summary>
public interface IPaketChiffre : IDisposable {
	int Block { get; }
	int Tag { get; }
	bool LaengeAusserhalb { get; }
	int Vorlauf { get; }
	/// <summary>
	/// Each call receives the packet sequence number, which RFC 4253 keeps as a 32-bit counter that
	/// wraps at 2^32.
	/// </summary>
	void Verschluessele(uint sequenz, Span<byte> paket, Span<byte> tag);
	uint LiesLaenge(uint sequenz, Span<byte> vorlauf);
	/// <summary>
	/// Unlike encryption, the tag is read-only input here, and the outcome is returned as a bool.
	/// </summary>
	bool Entschluessele(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag);
}

/// <summary>Nachrichtenorientierter Kanal für den Schlüsselaustausch.</summary>
public interface IKexKanal {
	ValueTask SendeAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch);
	ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(CancellationToken abbruch);
}

/// <summary>Schlüsselpaar-Signierer.</summary>
public interface ISigner {
	OeffentlicherSchluessel Oeffentlich { get; }
	string? Kommentar { get; }
	/// <summary>
	/// The algorithm name is passed per call, so one key pair can be asked for signatures under
	/// different algorithm names.
	/// </summary>
	ValueTask<byte[]> SigniereAsync(string algorithmus, ReadOnlyMemory<byte> daten, CancellationToken abbruch);
}

/// <summary>Gemeinsamer Transport für alle Anmeldeverfahren.</summary>
internal interface ISshAnmeldeTransport {
	ReadOnlySpan<byte> SitzungsId { get; }
	IReadOnlyList<string>? ServerSignaturalgorithmen { get; }
	ValueTask SendeAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch);
	ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(CancellationToken abbruch);
	void AnmeldungErfolgreich();
}

public enum WeiterleitungsArt { Lokal, Entfernt, Dynamisch }
public enum ProxyArt { Keiner, Socks4, Socks5, Http, Telnet, Befehl, FtpBenutzerAmHost, FtpSite, FtpOpen }
public enum SchluesselFormat { OpenSsh, PpkV3, PpkV2, Pkcs8 }
public enum SchluesselArt { Ed25519, EcdsaP256, EcdsaP384, EcdsaP521, Rsa }
/// <summary>
/// Members start at 1, so default(ZertifikatArt) is 0 and matches no named member.
/// </summary>
public enum ZertifikatArt { Benutzer = 1, Host = 2 }

/// <summary>SSH-Trennungsgründe (RFC 4253, Abschnitt 11.1).</summary>
public enum TrennGrund : uint {
	HostNichtErlaubt = 1,
	Protokollfehler = 2,
	KexGescheitert = 3,
	MacFehler = 5,
	Kompressionsfehler = 6,
	DienstNichtVerfuegbar = 7,
	HostschluesselNichtPruefbar = 9,
	VerbindungVerloren = 10,
	VomBenutzer = 11,
	ZuVieleVerbindungen = 12,
	AnmeldungAbgebrochen = 13,
	KeineAnmeldeverfahren = 14
}
