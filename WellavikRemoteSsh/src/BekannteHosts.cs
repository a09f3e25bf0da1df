using System.Security.Cryptography;
using System.Text;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// <code>known_hosts</code>: welcher Host hat welchen Schlüssel. Eine Zeile ist
/// <c>[Markierung] Hostmuster Schlüsseltyp Base64 [Kommentar]</c>
/// (<c>known_hosts</c>(5)).
/// </summary>
/// <remarks>
/// Hostmuster sind durch Kommas getrennte Platzhaltermuster (<c>*</c>, <c>?</c>),
/// ein vorangestelltes <c>!</c> verneint. Gehashte Muster (<c>|1|…</c>) werden
/// mit HMAC-SHA1 geprüft. Die Datei lesen wir Zeile für Zeile und höchstens
/// <see cref="MaxZeilen"/> viele.
/// </remarks>
public sealed class BekannteHosts
{
	/// <summary>Höchstzahl zu lesender Dateizeilen.</summary>
	public const int MaxZeilen = 100_000;

	/// <summary>Liest die Datei; eine nicht vorhandene Datei ist eine leere Datei.</summary>
	public static BekannteHosts LiesDatei(string pfad)
	{
		// A missing file yields an empty list, but Datei is still set, so a later
		// FuegeHinzuUndSpeichere creates the file and its directory.
		BekannteHosts hosts = File.Exists(pfad) ? Lies(File.ReadLines(pfad)) : new BekannteHosts();
		hosts.Datei = pfad;
		return hosts;
	}

	private readonly List<HostEintrag> _eintraege = new();

	public IReadOnlyList<HostEintrag> Eintraege => _eintraege;

	/// <summary>Datei, die beim Fortschreiben geöffnet wird.</summary>
	public string? Datei { get; private set; }

	/// <summary>Liest Zeilen; höchstens <see cref="MaxZeilen"/> werden gelesen,
	/// eine nicht verstehbare Zeile wird übersprungen.</summary>
	public static BekannteHosts Lies(IEnumerable<string> zeilen)
	{
		ArgumentNullException.ThrowIfNull(zeilen);
		BekannteHosts hosts = new();
		int nummer = 0;
		foreach (string zeile in zeilen)
		{
			// Counts every line, blank and comment lines included, so the limit is on file lines,
			// not on entries.
			if (++nummer > MaxZeilen)
				// Der Rest der Datei bleibt ungelesen.
				break;
			string t = zeile.Trim();
			if (t.Length == 0 || t.StartsWith('#'))
				continue;

			// A null separator array splits on any whitespace, so tabs and runs of spaces between
			// fields are accepted.
			string[] teile = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
			string markierung = "";
			int i = 0;
			// A marker such as @revoked or @cert-authority shifts the host pattern, key type and
			// Base64 fields one place to the right.
			if (teile[0].StartsWith('@'))
			{
				markierung = teile[0];
				i = 1;
			}
			// Without a marker at least three fields are needed, with one at least four; shorter
			// lines are skipped.
			if (teile.Length < i + 3)
				continue;

			try
			{
				OeffentlicherSchluessel schluessel =
					OeffentlicherSchluessel.LiesOpenSshZeile(teile[i + 1] + " " + teile[i + 2],
						out string? _);
				// The comment may itself contain spaces; its parts are joined again with single
				// spaces.
				string kommentar = teile.Length > i + 3
					? string.Join(' ', teile.Skip(i + 3)) : "";
				// The stored number is the 1-based file line, counting blank and comment lines,
				// and the removal methods use it to delete that exact line.
				hosts._eintraege.Add(new HostEintrag(markierung, teile[i], schluessel,
					kommentar, nummer));
			}
			catch (ProtokollException)
			{
				// Eine nicht verstehbare Zeile wird übersprungen.
			}
		}
		return hosts;
	}

	/// <summary>Welcher Schlüssel passt zu diesem Host.</summary>
	public HostStatus Pruefe(string host, int port, OeffentlicherSchluessel schluessel)
	{
		ArgumentNullException.ThrowIfNull(host);
		ArgumentNullException.ThrowIfNull(schluessel);
		string name = Name(host, port);
		// Plain entries are compared against the bare key inside a certificate, so a host already
		// known by its plain key still matches when it presents a certificate.
		OeffentlicherSchluessel blosserSchluessel = schluessel is Zertifikat z ? z.Schluessel : schluessel;

		// Widerrufen geht vor allem anderen.
		foreach (HostEintrag e in _eintraege)
			if (e.Markierung == "@revoked" && (e.Schluessel.IstGleich(blosserSchluessel) ||
					e.Schluessel.IstGleich(schluessel)))
				return HostStatus.Widerrufen;

		// Ein Zertifikat kann einen frisch erzeugten, noch nirgends der Datei
		// bekannten Host-Schlüssel schon tragen, wenn die
		// Zertifizierungsstelle in known_hosts steht.
		if (schluessel is Zertifikat zert)
			foreach (HostEintrag e in _eintraege)
				if (e.Markierung == "@cert-authority" && Passt(e.Muster, name, host) &&
						e.Schluessel.IstGleich(zert.Zertifizierungsstelle) &&
						zert.IstGueltig(ZertifikatArt.Host, host, DateTimeOffset.UtcNow, out _))
					return HostStatus.Bekannt;

		// A plain entry for this host with another key only counts as Geaendert if no entry for
		// the host holds the presented key.
		bool irgendwoEinAndererSchluessel = false;
		foreach (HostEintrag e in _eintraege)
		{
			// Marked lines (@revoked, @cert-authority) were handled above and never count as a
			// plain match or a mismatch.
			if (e.Markierung.Length != 0 || !Passt(e.Muster, name, host))
				continue;
			if (e.Schluessel.IstGleich(blosserSchluessel))
				return HostStatus.Bekannt;
			irgendwoEinAndererSchluessel = true;
		}
		return irgendwoEinAndererSchluessel ? HostStatus.Geaendert : HostStatus.Unbekannt;
	}

	public IReadOnlyList<OeffentlicherSchluessel> SchluesselFuer(string host, int port)
	{
		string name = Name(host, port);
		return _eintraege
			.Where(e => e.Markierung.Length == 0 && Passt(e.Muster, name, host))
			.Select(e => e.Schluessel)
			.ToList();
	}

	/// <summary>Die Zeile, die <see cref="FuegeHinzuUndSpeichere"/> ans Ende
	/// schreibt. Bei einem Zertifikat wird der blosse Schlüssel eingetragen;
	/// auf Wunsch wird der Hostname gehasht.</summary>
	public static string Zeile(string host, int port, OeffentlicherSchluessel schluessel,
		bool gehasht)
	{
		ArgumentNullException.ThrowIfNull(schluessel);
		string name = Name(host, port);
		if (gehasht)
		{
			// A fresh 20-byte salt per line means the same host hashes differently in every line.
			byte[] salz = RandomNumberGenerator.GetBytes(20);
			byte[] hash = HMACSHA1.HashData(salz, Encoding.UTF8.GetBytes(name));
			name = "|1|" + Convert.ToBase64String(salz) + "|" + Convert.ToBase64String(hash);
		}
		OeffentlicherSchluessel blosserSchluessel = schluessel is Zertifikat z ? z.Schluessel : schluessel;
		return name + " " + blosserSchluessel.AlsOpenSshZeile();
	}

	/// <summary>Schreibt die Zeile unten an die Datei.</summary>
	public void FuegeHinzuUndSpeichere(string host, int port, OeffentlicherSchluessel schluessel,
		bool gehasht = false)
	{
		string zeile = Zeile(host, port, schluessel, gehasht);
		// Die Zeile mit demselben Abtrennen lesen, das Lies verwendet.
		HostEintrag eintrag = Lies(new[] { zeile }).Eintraege[0];
		// Without a file the new entry is numbered one past the highest number in memory.
		int nummer = _eintraege.Count == 0 ? 1 : _eintraege.Max(e => e.Zeile) + 1;
		if (Datei != null)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Datei))!);
			string bisher = File.Exists(Datei) ? File.ReadAllText(Datei) : "";
			// If the file does not end in a newline, one is written first, so the new line never
			// joins the previous one.
			string anfang = bisher.Length > 0 && !bisher.EndsWith('\n') ? "\n" : "";
			// Example: "a\nb" has one newline plus one for the added separator, so the new line is
			// line 3.
			nummer = bisher.Length == 0 ? 1 : bisher.Count(z => z == '\n') +
				(anfang.Length > 0 ? 1 : 0) + 1;
			File.AppendAllText(Datei, anfang + zeile + "\n");
		}
		_eintraege.Add(eintrag with { Zeile = nummer });
	}

	/// <summary>Nimmt die gewöhnlichen Zeilen heraus, die zu diesem Host gehören,
	/// und schreibt die Datei neu ohne sie. Gibt die Zahl der entfernten Zeilen
	/// zurück.</summary>
	public int EntferneUndSpeichere(string host, int port)
	{
		string name = Name(host, port);
		// Hashed entries are found too, because Passt rehashes the name with each entry's salt.
		HashSet<int> weg = _eintraege
			.Where(e => e.Markierung.Length == 0 && Passt(e.Muster, name, host))
			.Select(e => e.Zeile)
			.ToHashSet();
		_eintraege.RemoveAll(e => weg.Contains(e.Zeile));
		if (Datei != null && File.Exists(Datei) && weg.Count > 0)
		{
			string[] bisher = File.ReadAllLines(Datei);
			// The index i is 0-based, while the stored numbers are 1-based.
			File.WriteAllLines(Datei, bisher.Where((_, i) => !weg.Contains(i + 1)));
		}
		// Die übrigen rücken auf; ihre Zeilennummern werden nachgeführt.
		for (int i = 0; i < _eintraege.Count; i++)
		{
			// Each entry moves up by the number of removed lines above it; with lines 2 and 5
			// removed, line 7 becomes line 5.
			int davor = weg.Count(z => z < _eintraege[i].Zeile);
			if (davor > 0)
				_eintraege[i] = _eintraege[i] with { Zeile = _eintraege[i].Zeile - davor };
		}
		return weg.Count;
	}

	/// <summary>Nimmt genau diese Zeile heraus, nicht jede Zeile des Namens.
	/// <see cref="EntferneUndSpeichere(string,int)"/> würde alle gewöhnlichen
	/// Zeilen des Hosts löschen.</summary>
	public bool EntferneUndSpeichere(HostEintrag eintrag)
	{
		ArgumentNullException.ThrowIfNull(eintrag);
		// Matches by line number only, so the entry passed in need not be the same instance as the
		// stored one.
		if (_eintraege.RemoveAll(e => e.Zeile == eintrag.Zeile) == 0)
			return false;
		if (Datei != null && File.Exists(Datei))
		{
			string[] bisher = File.ReadAllLines(Datei);
			File.WriteAllLines(Datei, bisher.Where((_, i) => i + 1 != eintrag.Zeile));
		}
		// Die übrigen rücken in der Datei auf; ihre Zeilennummern werden
		// nachgeführt.
		for (int i = 0; i < _eintraege.Count; i++)
			if (_eintraege[i].Zeile > eintrag.Zeile)
				_eintraege[i] = _eintraege[i] with { Zeile = _eintraege[i].Zeile - 1 };
		return true;
	}

	/// <summary>Ob <paramref name="eintrag"/> auf
	/// <paramref name="host"/>:<paramref name="port"/> passt.</summary>
	public static bool GehoertZu(HostEintrag eintrag, string host, int port)
	{
		ArgumentNullException.ThrowIfNull(eintrag);
		return Passt(eintrag.Muster, Name(host, port), host);
	}

	/// <summary>
	/// A non-default port is part of the name, written as "[host]:port", so a pattern for the plain
	/// host does not match it.
	/// </summary>
	public static string Name(string host, int port) =>
		port == 22 ? host.ToLowerInvariant() : "[" + host.ToLowerInvariant() + "]:" + port;

	private static bool Passt(string muster, string name, string host)
	{
		if (muster.StartsWith("|1|", StringComparison.Ordinal))
		{
			// Gehasht: der Hostname steht nicht in der Datei.
			string[] teile = muster.Split('|');
			// "|1|salt|hash" splits into four parts, the first of them empty.
			if (teile.Length != 4)
				return false;
			try
			{
				byte[] salz = Convert.FromBase64String(teile[2]);
				byte[] hash = Convert.FromBase64String(teile[3]);
				// Compared in fixed time; a salt or hash that is not valid Base64 counts as no
				// match.
				return CryptographicOperations.FixedTimeEquals(
					HMACSHA1.HashData(salz, Encoding.UTF8.GetBytes(name)), hash);
			}
			catch (FormatException)
			{
				return false;
			}
		}

		bool treffer = false;
		foreach (string teil in muster.Split(','))
		{
			bool verneint = teil.StartsWith('!');
			string m = (verneint ? teil.Substring(1) : teil).ToLowerInvariant();
			// On port 22, when name equals host, the pattern is also tried against the lowercased
			// host.
			if (Platzhalter(m, name) ||
					string.Equals(name, host, StringComparison.OrdinalIgnoreCase) &&
					Platzhalter(m, host.ToLowerInvariant()))
			{
				// Ein verneintes Muster schliesst den Host aus.
				if (verneint)
					return false;
				treffer = true;
			}
		}
		return treffer;
	}

	/// <summary>Musterabgleich mit <c>*</c> (beliebig viele Zeichen) und
	/// <c>?</c> (genau ein Zeichen).</summary>
	public static bool Platzhalter(string muster, string text)
	{
		ArgumentNullException.ThrowIfNull(muster);
		ArgumentNullException.ThrowIfNull(text);
		int m = 0;
		int t = 0;
		int stern = -1;
		int merke = 0;
		while (t < text.Length)
		{
			if (m < muster.Length && (muster[m] == '?' || muster[m] == text[t]))
			{
				m++;
				t++;
			}
			else if (m < muster.Length && muster[m] == '*')
			{
				// Remembers the last star and where in the text it started, so a later mismatch
				// can retry with the star taking one more character.
				stern = m++;
				merke = t;
			}
			else if (stern >= 0)
			{
				m = stern + 1;
				t = ++merke;
			}
			else
				return false;
		}
		// Trailing stars match the empty rest; "ab*" matches "ab".
		while (m < muster.Length && muster[m] == '*')
			m++;
		return m == muster.Length;
	}
}
