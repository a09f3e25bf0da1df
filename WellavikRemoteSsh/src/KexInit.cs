/*
 * Holds the cookie, the ten name lists and the flag of SSH_MSG_KEXINIT, and encodes and decodes
 * them in the field order of RFC 4253. Kodiere and Lies both keep the exact payload bytes in Roh,
 * because the RFC 4253 exchange hash covers both sides' KEXINIT payloads exactly as they were sent
 * or received.
 */
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// SSH_MSG_KEXINIT: die Algorithmenlisten, mit denen jede Seite den
/// Schlüsselaustausch eröffnet.
/// </summary>
public sealed class KexInit
{
	public const byte Nummer = SshNachricht.KexInit;

	/// <summary>
	/// Each new instance gets 16 fresh random bytes; Lies overrides them with the received cookie.
	/// </summary>
	public byte[] Cookie { get; init; } = RandomNumberGenerator.GetBytes(16);
	public IReadOnlyList<string> Kex { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> HostSchluessel { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> ChiffreClientServer { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> ChiffreServerClient { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> MacClientServer { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> MacServerClient { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> KompressionClientServer { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> KompressionServerClient { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> SpracheClientServer { get; set; } = Array.Empty<string>();
	public IReadOnlyList<string> SpracheServerClient { get; set; } = Array.Empty<string>();
	/// <summary>
	/// The first_kex_packet_follows flag from RFC 4253.
	/// </summary>
	public bool ErstesKexPaketFolgt { get; set; }

	public byte[] Kodiere()
	{
		SshSchreiber w = new(512);
		w.Byte(Nummer);
		w.Roh(Cookie);
		w.NamenListe(Kex);
		w.NamenListe(HostSchluessel);
		w.NamenListe(ChiffreClientServer);
		w.NamenListe(ChiffreServerClient);
		w.NamenListe(MacClientServer);
		w.NamenListe(MacServerClient);
		w.NamenListe(KompressionClientServer);
		w.NamenListe(KompressionServerClient);
		w.NamenListe(SpracheClientServer);
		w.NamenListe(SpracheServerClient);
		w.Bool(ErstesKexPaketFolgt);
		// The reserved uint32 that RFC 4253 requires to be zero.
		w.Zahl32(0);
		// Roh stays empty until Kodiere runs; calling it again yields a new array with the same
		// cookie.
		Roh = w.Inhalt.ToArray();
		return Roh;
	}

	/// <summary>Die rohe Nutzlast, ab dem Nummernbyte.</summary>
	public byte[] Roh { get; private set; } = Array.Empty<byte>();

	public static KexInit Lies(ReadOnlySpan<byte> nutzlast)
	{
		SshLeser r = new(nutzlast);
		if (r.Byte() != Nummer)
			throw new ProtokollException("Erwartet war SSH_MSG_KEXINIT.");
		KexInit ergebnis = new()
		{
			Cookie = r.Roh(16).ToArray(),
			Kex = r.NamenListe(),
			HostSchluessel = r.NamenListe(),
			ChiffreClientServer = r.NamenListe(),
			ChiffreServerClient = r.NamenListe(),
			MacClientServer = r.NamenListe(),
			MacServerClient = r.NamenListe(),
			KompressionClientServer = r.NamenListe(),
			KompressionServerClient = r.NamenListe(),
			SpracheClientServer = r.NamenListe(),
			SpracheServerClient = r.NamenListe(),
			ErstesKexPaketFolgt = r.Bool(),
		};
		// The reserved field is read only so that the end check below works; its value is not
		// checked.
		r.Zahl32();
		if (!r.IstAmEnde)
			throw new ProtokollException("SSH_MSG_KEXINIT hat überzählige Bytes.");
		// Stores the payload as received, including the message number byte, rather than
		// re-encoding it, so the stored bytes match the peer's exactly.
		ergebnis.Roh = nutzlast.ToArray();
		return ergebnis;
	}
}
