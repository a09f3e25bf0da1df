using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Numerics;

namespace Wellavik.Remote.Ssh;

/// <summary>Schreibt Daten im SSH-Drahtformat in <see cref="Inhalt"/>; wächst bei Bedarf. Jedes Schreiben
/// hängt den Wert hinten an. <see cref="Leere"/> löscht den Inhalt vor der Wiederbenutzung.</summary>
public sealed class SshSchreiber
{
    private byte[] _puffer;
    private int _laenge;

    /// <summary>Legt einen Schreiber an; ein Schreiber wächst von <paramref name="anfangsGroesse"/> aus nach Bedarf.</summary>
    public SshSchreiber(int anfangsGroesse = 256) => _puffer = new byte[Math.Max(16, anfangsGroesse)];

    /// <summary>Die bisher geschriebenen Bytes, ohne den freien Platz dahinter.</summary>
    public ReadOnlySpan<byte> Inhalt => _puffer.AsSpan(0, _laenge);
    /// <summary>Die Anzahl der geschriebenen Bytes.</summary>
    public int Laenge => _laenge;

    /// <summary>Löscht den Inhalt, damit der Schlüsselsatz nicht im Speicher liegen bleibt; es bleibt ein leerer Puffer für die Wiederverwendung.</summary>
    public void Leere()
    {
        // Only the written part is wiped; bytes from before an earlier Leere were wiped then.
        CryptographicOperations.ZeroMemory(_puffer.AsSpan(0, _laenge));
        _laenge = 0;
    }

    /// <summary>Schreibt ein Byte.</summary>
    public void Byte(byte wert) => Platz(1)[0] = wert;

    /// <summary>Schreibt ein Bool als Byte 1 oder 0.</summary>
    public void Bool(bool wert) => Byte(wert ? (byte)1 : (byte)0);

    /// <summary>Schreibt eine 32-Bit-Zahl, big-endian (RFC 4251, Abschnitt 5).</summary>
    public void Zahl32(uint wert) => BinaryPrimitives.WriteUInt32BigEndian(Platz(4), wert);

    /// <summary>Schreibt eine 64-Bit-Zahl, big-endian (RFC 4251, Abschnitt 5).</summary>
    public void Zahl64(ulong wert) => BinaryPrimitives.WriteUInt64BigEndian(Platz(8), wert);

    /// <summary>Schreibt rohe Bytes ohne jede Zerlegung.</summary>
    public void Roh(ReadOnlySpan<byte> bytes) => bytes.CopyTo(Platz(bytes.Length));

    /// <summary>Schreibt einen string: vier Byte Länge, dann die Bytes (RFC 4251, Abschnitt 5).</summary>
    public void Text(ReadOnlySpan<byte> bytes)
    {
        Zahl32((uint)bytes.Length);
        Roh(bytes);
    }

    /// <summary>Schreibt einen string in UTF-8.</summary>
    public void Text(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The byte count is found first, so the length field comes before the text without an
        // intermediate array.
        int laenge = Encoding.UTF8.GetByteCount(text);
        Zahl32((uint)laenge);
        Encoding.UTF8.GetBytes(text.AsSpan(), Platz(laenge));
    }

    /// <summary>Schreibt eine name-list: kommagetrennte, nicht leere Namen ohne Komma im Namen (RFC 4251, Abschnitt 5).</summary>
    public void NamenListe(IReadOnlyList<string> namen)
    {
        ArgumentNullException.ThrowIfNull(namen);
        foreach (string name in namen)
            if (string.IsNullOrEmpty(name) || name.Contains(',', StringComparison.Ordinal))
                throw new ArgumentException("Namen in einer name-list dürfen weder leer sein noch ein Komma enthalten.", nameof(namen));
        Text(string.Join(',', namen));
    }

    /// <summary>Schreibt einen mpint im Zweierkomplement (RFC 4251, Abschnitt 5); die Null steht ohne Inhalt.</summary>
    public void Mpint(BigInteger wert)
    {
        if (wert.IsZero)
        {
            Zahl32(0);
            return;
        }
        // GetByteCount with a sign already adds the 0x00 byte that positive values with the high
        // bit set need. Example: 128 gives 00 80.
        int laenge = wert.GetByteCount(isUnsigned: false);
        Zahl32((uint)laenge);
        wert.TryWriteBytes(Platz(laenge), out _, isUnsigned: false, isBigEndian: true);
    }

    /// <summary>Schreibt einen nichtnegativen Big-Endian-Betrag als mpint: führende Null-Bytes entfallen, ein Null-Byte kommt davor, wenn das Höchstbit gesetzt ist.</summary>
    public void MpintVorzeichenlos(ReadOnlySpan<byte> betrag)
    {
        int uebersprungen = 0;
        while (uebersprungen < betrag.Length && betrag[uebersprungen] == 0)
            uebersprungen++;
        var ohneNullen = betrag[uebersprungen..];
        if (ohneNullen.IsEmpty)
        {
            Zahl32(0);       // die Null steht ohne Inhalt (RFC 4251, Abschnitt 5)
            return;
        }
        // Example: the amount 00 00 FF becomes length 2 with content 00 FF; the amount 7F stays a
        // single byte.
        int vorne = ohneNullen[0] >= 0x80 ? 1 : 0;
        Zahl32((uint)(ohneNullen.Length + vorne));
        if (vorne == 1)
            Byte(0x00);
        Roh(ohneNullen);
    }

    private Span<byte> Platz(int anzahl)
    {
        if (_laenge + anzahl > _puffer.Length)
        {
            // The buffer at least doubles, so a series of appends costs amortised linear time.
            var neuer = new byte[Math.Max(_puffer.Length * 2, _laenge + anzahl)];
            _puffer.AsSpan(0, _laenge).CopyTo(neuer);
            // den alten Puffer löschen, er kann Schlüsselmaterial tragen
            CryptographicOperations.ZeroMemory(_puffer);
            _puffer = neuer;
        }
        var platz = _puffer.AsSpan(_laenge, anzahl);
        _laenge += anzahl;
        return platz;
    }
}
