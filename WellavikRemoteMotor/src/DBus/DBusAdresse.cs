using System.Text;

namespace Wellavik.Remote.Motor.DBus;

/// <summary>Wählt aus einer D-Bus-Adressangabe einen Unix-Socketpfad, den der Client
/// unterstützt (<c>path</c> oder <c>abstract</c>).</summary>
internal static class DBusAdresse
{
	/// <summary>Größe einer <c>sockaddr_un.sun_path</c> ohne ihr abschließendes NUL-Byte.</summary>
	public const int MaxPfad = 107;

	/// <summary>Wählt aus einer Adressangabe den ersten zulässigen Unix-Pfad oder <c>null</c>.
	/// Ein Wert mit ungültiger Prozentkodierung wird übergangen.</summary>
	public static string? UnixPfad(string? adressen)
	{
		// Over-long input is refused outright rather than scanned.
		if (string.IsNullOrEmpty(adressen) || adressen.Length > 4096)
		{
			return null;
		}
		foreach (string adresse in adressen.Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			if (!adresse.StartsWith("unix:", StringComparison.Ordinal))
			{
				continue;
			}
			// Options inside one unix: address are comma separated; the first acceptable path or
			// abstract value wins, other keys are ignored.
			foreach (string teil in adresse[5..].Split(','))
			{
				int gleich = teil.IndexOf('=');
				// A part without '=' or with an empty key is skipped.
				if (gleich <= 0)
				{
					continue;
				}
				string schluessel = teil[..gleich];
				string? wert = Dekodiere(teil[(gleich + 1)..]);
				// The byte limit is strict (>=), leaving room for the NUL prefix of an abstract
				// name and the terminating NUL of a path.
				if (wert == null || wert.Length == 0 || wert.Contains('\0')
					|| Encoding.UTF8.GetByteCount(wert) >= MaxPfad)
				{
					continue;
				}
				if (schluessel == "path")
				{
					return wert;
				}
				if (schluessel == "abstract")
				{
					// Ein führendes NUL markiert den abstrakten Namensraum.
					return "\0" + wert;
				}
			}
		}
		return null;
	}

	private static string? Dekodiere(string wert)
	{
		List<byte> bytes = new(wert.Length);
		for (int i = 0; i < wert.Length; i++)
		{
			char zeichen = wert[i];
			// Non-ASCII characters must arrive percent-encoded; a raw one invalidates the value.
			if (zeichen > 0x7f)
			{
				return null;
			}
			if (zeichen != '%')
			{
				bytes.Add((byte)zeichen);
				continue;
			}
			// Needs two characters after '%': for "a%4" at i = 1, i + 2 = 3 equals the length, so
			// the value is rejected.
			if (i + 2 >= wert.Length)
			{
				return null;
			}
			int hoch = Hex(wert[i + 1]);
			int niedrig = Hex(wert[i + 2]);
			if (hoch < 0 || niedrig < 0)
			{
				return null;
			}
			bytes.Add((byte)((hoch << 4) | niedrig));
			i += 2;
		}
		// Decoded bytes are read as UTF-8, e.g. "%C3%A4" yields one character "ä".
		return Encoding.UTF8.GetString(bytes.ToArray());
	}

	private static int Hex(char c) => c is >= '0' and <= '9' ? c - '0'
		: c is >= 'a' and <= 'f' ? c - 'a' + 10
		: c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
}

/// <summary>Führt die Anmeldung am Bus mit dem Verfahren EXTERNAL: ein führendes NUL-Byte,
/// dann das Kommando AUTH EXTERNAL. Der Bus nennt darauf eine Guid; dann wird mit BEGIN in
/// den Nachrichtenaustausch gewechselt. Hat der Aufrufer die Deskriptorübergabe angefordert,
/// wird sie vorher ausgehandelt und nur bei 'AGREE_UNIX_FD' genutzt.</summary>
internal sealed class DBusAnmeldung
{
	private readonly bool _mitDeskriptoren;
	private readonly StringBuilder _zeile = new();
	private bool _wagen;
	private bool _verhandelt;

	public DBusAnmeldung(bool mitDeskriptoren = false)
	{
		_mitDeskriptoren = mitDeskriptoren;
	}

	/// <summary>Ob der Bus der Übergabe von Unix-Dateideskriptoren zugestimmt hat.</summary>
	public bool Deskriptoren { get; private set; }
	/// <summary>Die vom Bus gemeldete Guid oder <c>null</c> vor dem Abschluss.</summary>
	public string? Guid { get; private set; }

	/// <summary>Das erste Kommando: die Benutzernummer als Dezimalziffern, jede als
	/// Hexpaar ihres Zeichencodes.</summary>
	public static byte[] Beginn(uint benutzer)
	{
		StringBuilder hex = new();
		string nummer = benutzer.ToString(System.Globalization.CultureInfo.InvariantCulture);
		foreach (char zeichen in nummer)
		{
			hex.Append(((int)zeichen).ToString("x2",
				System.Globalization.CultureInfo.InvariantCulture));
		}
		// The uid is hex-encoded as text digits: 1000 becomes "31303030".
		return Encoding.ASCII.GetBytes("\0AUTH EXTERNAL " + hex + "\r\n");
	}

	/// <summary>Ob die Anmeldung abgeschlossen ist.</summary>
	public bool Fertig { get; private set; }

	/// <summary>Verarbeitet die empfangenen Bytes und liefert die nächste Antwort oder
	/// <c>null</c>. Der Nachrichtenaustausch beginnt erst, wenn der Bus die Guid gesendet
	/// hat. Steht danach <c>Fertig</c>, beginnt der Austausch mit dem ersten nach den
	/// verbrauchten Bytes gesendeten Byte.</summary>
	public byte[]? Nimm(ReadOnlySpan<byte> daten, out int verbraucht)
	{
		verbraucht = 0;
		for (int i = 0; i < daten.Length && !Fertig; i++)
		{
			// Counts the byte being consumed even when it ends the handshake, so verbraucht points
			// just past the final newline.
			verbraucht = verbraucht + 1;
			char b = (char)daten[i];
			// Auf \r muss \n folgen; ein einzelnes \r soll nicht in der Zeile stehen bleiben.
			if (_wagen && b != '\n')
			{
				throw new DBusFormatException(
					"Wagenrücklauf mitten in der Anmeldezeile.");
			}
			// A carriage return is only remembered; the line is processed when the following
			// newline arrives.
			if (b == '\r')
			{
				_wagen = true;
				continue;
			}
			if (b != '\n')
			{
				// Caps the buffered line at 512 characters.
				if (_zeile.Length >= 512)
				{
					throw new DBusFormatException("Anmeldezeile zu lang.");
				}
				_zeile.Append(b);
				continue;
			}
			_wagen = false;
			string zeile = _zeile.ToString();
			_zeile.Clear();
			if (_verhandelt)
			{
				// Bestätigung oder Ablehnung der Deskriptorübergabe; beides endet mit BEGIN.
				Deskriptoren = zeile == "AGREE_UNIX_FD";
				// Any ERROR reply means descriptor passing is declined but the login still
				// proceeds with BEGIN.
				if (!Deskriptoren
					&& !zeile.StartsWith("ERROR", StringComparison.Ordinal))
				{
					throw new DBusFormatException(
						"Unerwartete Antwort auf NEGOTIATE_UNIX_FD: " + zeile);
				}
				Fertig = true;
				return "BEGIN\r\n"u8.ToArray();
			}
			// Only "OK " followed by exactly 32 hex digits is accepted, anything else (REJECTED,
			// DATA, ...) aborts.
			if (!zeile.StartsWith("OK ", StringComparison.Ordinal)
				|| !IstGuid(zeile.AsSpan(3)))
			{
				throw new DBusFormatException(
					"Der Bus lehnt die Anmeldung ab: " + zeile);
			}
			Guid = zeile[3..];
			// Negotiation happens only after OK, so the Guid is set before NEGOTIATE_UNIX_FD is
			// sent.
			if (_mitDeskriptoren)
			{
				_verhandelt = true;
				return "NEGOTIATE_UNIX_FD\r\n"u8.ToArray();
			}
			Fertig = true;
			return "BEGIN\r\n"u8.ToArray();
		}
		// Kein eigener Abnehmerpuffer: was hier nicht verbraucht ist, bleibt im
		// Eingangspuffer stehen und wird beim nächsten Zuführen erneut vorgelegt.
		return null;
	}

	private static bool IstGuid(ReadOnlySpan<char> text)
	{
		if (text.Length != 32)
		{
			return false;
		}
		foreach (char zeichen in text)
		{
			if (!char.IsAsciiHexDigit(zeichen))
			{
				return false;
			}
		}
		return true;
	}
}
