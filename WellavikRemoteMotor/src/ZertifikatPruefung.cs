using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Snapshot of one rejected certificate; FingerabdruckSha256 is already in the colon-separated
/// lowercase form produced by BekannteZertifikate.Fingerabdruck.
/// </summary>
public sealed record ZertifikatPruefung(
	string Host, int Port, string Betreff, string Aussteller,
	DateTimeOffset GueltigAb, DateTimeOffset GueltigBis,
	string FingerabdruckSha256, SslPolicyErrors Fehler);

/// <summary>Bekannte TLS-Zertifikate der einzelnen Zugänge: eine Zeile je
/// <c>Host:Port</c> und Fingerabdruck.</summary>
public sealed class BekannteZertifikate
{
	private readonly string _datei;
	/// <summary>
	/// Keys are compared case-insensitively, so "Host:22" and "host:22" are the same entry; a later
	/// line in the file overwrites an earlier one.
	/// </summary>
	private readonly Dictionary<string, string> _eintraege =
		new(StringComparer.OrdinalIgnoreCase);

	private BekannteZertifikate(string datei) => _datei = datei;
	/// <summary>Standarddatei neben den Sitzungsprofilen.</summary>
	public static string StandardDatei => Path.Combine(
		Sitzungsspeicher.StandardOrdner, "bekannte_zertifikate");

	/// <summary>Liest die Datei; eine fehlende Datei ist ein leerer Bestand.</summary>
	public static BekannteZertifikate Lies(string datei)
	{
		BekannteZertifikate bestand = new(datei);
		if (File.Exists(datei))
		{
			// Wie beim Schlüsselmodul: große fremde Dateien begrenzen, Kommentare ignorieren.
			foreach (string zeile in File.ReadLines(datei).Take(10000))
			{
				// Splits at the first space only, so the fingerprint part may itself contain
				// spaces, which Normalisiere drops.
				string[] teile = zeile.Split(' ', 2, StringSplitOptions.TrimEntries);
				if (teile.Length == 2 && teile[0].Length > 0 && !teile[0].StartsWith('#'))
				{
					// Lines without a space, with an empty key or starting with '#' are skipped
					// rather than rejected.
					bestand._eintraege[teile[0]] = Normalisiere(teile[1]);
				}
			}
		}
		return bestand;
	}

	/// <summary>Wahr, wenn der Zugang mit genau diesem Fingerabdruck bekannt ist.</summary>
	public bool Kennt(string host, int port, string fingerabdruck)
		=> _eintraege.TryGetValue(Schluessel(host, port), out string bekannt)
		&& bekannt == Normalisiere(fingerabdruck);

	/// <summary>Speichert einen Eintrag in den Bestand und schreibt die Datei neu.</summary>
	public void FuegeHinzuUndSpeichere(string host, int port, string fingerabdruck)
	{
		// Rewriting the whole file from the dictionary drops comment lines and duplicates that
		// Lies skipped.
		_eintraege[Schluessel(host, port)] = Normalisiere(fingerabdruck);
		string ziel = Path.GetDirectoryName(Path.GetFullPath(_datei));
		if (ziel != null)
		{
			Directory.CreateDirectory(ziel);
		}
		File.WriteAllLines(_datei, _eintraege
			.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
			.Select(e => e.Key + " " + e.Value));
	}

	/// <summary>Fingerabdruck: Hexwerte der SHA-256 mit Doppelpunkten.</summary>
	public static string Fingerabdruck(X509Certificate2 zertifikat)
	{
		ArgumentNullException.ThrowIfNull(zertifikat);
		// Hashes the DER bytes, giving 32 bytes as "ab:01:..." with 95 characters in total.
		return string.Join(':', System.Security.Cryptography.SHA256.HashData(zertifikat.RawData)
			.Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
	}

	/// <summary>Bringt die Hexziffern in Kleinschreibung und Paare mit Doppelpunkten, damit
	/// verschiedene Schreibweisen des Fingerabdrucks verglichen werden können.</summary>
	public static string Normalisiere(string fingerabdruck)
	{
		ArgumentNullException.ThrowIfNull(fingerabdruck);
		// Keeps hex digits only, so "AB01CD" and "ab:01:cd" both become "ab:01:cd"; an odd
		// trailing digit is discarded by the integer division below.
		string hex = new string(fingerabdruck.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
		return string.Join(':', Enumerable.Range(0, hex.Length / 2)
			.Select(i => hex.Substring(i * 2, 2)));
	}

	/// <summary>
	/// Invariant culture keeps the port free of locale digit grouping, so keys match the file
	/// across machines.
	/// </summary>
	private static string Schluessel(string host, int port)
		=> host + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Prüft das TLS-Zertifikat beim Aufbau eines Zugangs. Einer gepinnten Vorgabe,
/// einem fehlerfreien, einem in diesem Lauf bestätigten oder einem gespeicherten Zertifikat
/// wird vertraut; sonst wird die Ablehnung festgehalten und der Aufrufer vor einem zweiten
/// Versuch gefragt.</summary>
internal sealed class Zertifikatswache
{
	/// <summary>Einmal bestätigte <c>Host:Port Fingerabdruck</c>; gilt bis zum Beenden.</summary>
	private static readonly HashSet<string> Einmal = new(StringComparer.Ordinal);

	private readonly Sitzungsprofil _profil;
	private readonly string _datei;

	public Zertifikatswache(Sitzungsprofil profil, string datei)
	{
		_profil = profil;
		_datei = datei;
	}

	/// <summary>Gesetzt, wenn die letzte Prüfung abgelehnt wurde; wird vor jedem Versuch gelöscht.</summary>
	public ZertifikatPruefung? Abgelehnt { get; set; }

	/// <summary>Prüft ein Zertifikat während des Verbindungsaufbaus. Ist ein Fingerabdruck
	/// gepinnt, entscheidet nur er; sonst wird fehlerfreien, bestätigten und gespeicherten
	/// Zertifikaten vertraut.</summary>
	public bool Pruefe(X509Certificate2 zertifikat, SslPolicyErrors fehler)
	{
		string fingerabdruck = BekannteZertifikate.Fingerabdruck(zertifikat);
		// Der Vergleich ist unabhängig von Gross-/Kleinschreibung und Doppelpunkten
		// (BekannteZertifikate.Normalisiere).
		if (!string.IsNullOrWhiteSpace(_profil.TlsFingerabdruck))
		{
			// A pinned fingerprint overrides everything: even a certificate without policy errors
			// is refused if it does not match.
			return BekannteZertifikate.Normalisiere(_profil.TlsFingerabdruck)
				== fingerabdruck;
		}
		if (fehler == SslPolicyErrors.None)
		{
			return true;
		}
		// Der Schlüssel hat dieselbe Form wie beim Eintragen in VerbindeAsync.
		lock (Einmal)
		{
			// The file is reread on every check so entries saved by parallel connections count
			// immediately; the lock serialises this with the write in VerbindeAsync.
			if (Einmal.Contains(string.Concat(_profil.Host, ":", _profil.WirksamerPort,
				" ", fingerabdruck))
				|| BekannteZertifikate.Lies(_datei)
					.Kennt(_profil.Host, _profil.WirksamerPort, fingerabdruck))
			{
				return true;
			}
		}
		// Recorded only for untrusted certificates; VerbindeAsync uses it to tell a certificate
		// rejection apart from other failures.
		Abgelehnt = new ZertifikatPruefung(_profil.Host, _profil.WirksamerPort,
			zertifikat.Subject, zertifikat.Issuer, zertifikat.NotBefore,
			zertifikat.NotAfter, fingerabdruck, fehler);
		return false;
	}

	/// <summary>Führt den Verbindungsaufbau aus: scheitert der erste Versuch an der
	/// Zertifikatswache, wird der Aufrufer gefragt und bei Zustimmung ein zweiter Versuch
	/// gemacht; alles andere schlägt sofort fehl. Jeder Versuch wird über
	/// <paramref name="versuch"/> neu aufgebaut.</summary>
	public async Task<T> VerbindeAsync<T>(ISitzungsDialog dialog,
		Func<Task<T>> versuch, CancellationToken abbruch)
	{
		for (int runde = 0; ; runde++)
		{
			// Cleared before each attempt so a rejection from an earlier round cannot trigger the
			// dialog for an unrelated failure.
			Abgelehnt = null;
			try
			{
				return await versuch().ConfigureAwait(false);
			}
			catch (Exception fehler) when (Abgelehnt is { } pruefung && runde == 0
				&& fehler is not OperationCanceledException)
			{
				HostEntscheid entscheid = await dialog
					.ZertifikatAsync(pruefung, abbruch).ConfigureAwait(false);
				if (entscheid == HostEntscheid.Abbrechen)
				{
					throw new RemoteException(
						$"Zertifikat von {pruefung.Host}:{pruefung.Port} abgelehnt "
						+ $"({pruefung.Fehler}).", fehler);
				}
				lock (Einmal)
				{
					// The session-wide entry is added for both trust choices so the retry passes
					// Pruefe even when nothing is saved to the file.
					Einmal.Add($"{pruefung.Host}:{pruefung.Port} {pruefung.FingerabdruckSha256}");
					if (entscheid == HostEntscheid.AnnehmenUndSpeichern)
					{
						// Wie beim Schlüsselmodul jeden parallel geschriebenen Eintrag
						// erhalten, nicht den beim Start geladenen Bestand zurückschreiben.
						BekannteZertifikate.Lies(_datei)
							.FuegeHinzuUndSpeichere(pruefung.Host, pruefung.Port,
								pruefung.FingerabdruckSha256);
					}
				}
				// Ohne gespeicherten Fingerabdruck gilt die Zusage bis zum Beenden.
			}
		}
	}
}
