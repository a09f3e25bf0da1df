using System.Text;
using System.Numerics;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Liest Daten im SSH-Drahtformat (RFC 4251, Abschnitt 5): Zahlen big-endian, strings mit
/// vier Bytes Länge, mpints und name-lists.
/// </summary>
public ref struct SshLeser
{
    /// <summary>Die höchstzulässige Zahl von Namen in einer <c>name-list</c>.</summary>
    public const int MaxNamen = 1024;

    private ReadOnlySpan<byte> _rest;

    /// <summary>Legt einen Leser über die zu zerlegenden Daten.</summary>
    public SshLeser(ReadOnlySpan<byte> daten) => _rest = daten;

    /// <summary>Sagt, ob alles gelesen wurde.</summary>
    public readonly bool IstAmEnde => _rest.IsEmpty;
    /// <summary>Gibt an, wie viele Bytes noch zu lesen sind.</summary>
    public readonly int Rest => _rest.Length;

    /// <summary>Liest ein Byte.</summary>
    public byte Byte() => Roh(1)[0];
    /// <summary>Liest ein Byte; SSH-Datenformat kennt <c>true</c> nur als Wert ≠ 0.</summary>
    public bool Bool() => Byte() != 0;
    /// <summary>Liest eine 32-Bit-Zahl, big-endian (RFC 4251, Abschnitt 5).</summary>
    public uint Zahl32() => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(Roh(4));
    /// <summary>Liest eine 64-Bit-Zahl, big-endian (RFC 4251, Abschnitt 5).</summary>
    public ulong Zahl64() => System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(Roh(8));

    /// <summary>Liest eine bestimmte Zahl Rohbytes.</summary>
    public ReadOnlySpan<byte> Roh(int laenge)
    {
        if (laenge < 0 || laenge > _rest.Length)
            throw new ProtokollException($"SSH-Daten zu kurz: {laenge} Bytes erwartet, {_rest.Length} vorhanden.");
        var ergebnis = _rest[..laenge];
        _rest = _rest[laenge..];
        return ergebnis;
    }

    /// <summary>Liest einen string; liefert die Bytes, nicht kopiert.</summary>
    public ReadOnlySpan<byte> Text()
    {
        uint laenge = Zahl32();
        // The length is checked against the bytes left before the cast to int, so a length of 2^31
        // or more cannot turn negative.
        if (laenge > (uint)_rest.Length)
            throw new ProtokollException($"SSH-string mit Länge {laenge} ist länger als der Rest ({_rest.Length} Bytes).");
        return Roh((int)laenge);
    }

    /// <summary>Liest einen string als ASCII-Text; wirft bei Bytes über 126.</summary>
    public string TextAscii()
    {
        var bytes = Text();
        foreach (byte wert in bytes)
            if (wert > 126)
                throw new ProtokollException("SSH-string enthält Nicht-ASCII, wo ein Bezeichner erwartet wird.");
        // Bytes 0..126 pass, so control characters are still allowed here.
        return Encoding.ASCII.GetString(bytes);
    }

    /// <summary>Liest einen UTF-8-string.</summary>
    public string TextUtf8() => Encoding.UTF8.GetString(Text());

    /// <summary>Liest eine name-list und prüft das Drahtformat enger als RFC 4251, Abschnitt 5: keine leeren Namen, keine Leer-, Steuer- oder Nicht-ASCII-Zeichen.</summary>
    public string[] NamenListe()
    {
        var wert = Text();
        if (wert.IsEmpty)
            return [];

        // The names are counted first so the array is sized once and MaxNamen is enforced before
        // any string is made. Example: "a,b,c" has two commas and gives 3.
        int anzahl = 1;
        foreach (byte zeichen in wert)
        {
            if (zeichen == (byte)',')
                anzahl++;
            else if (zeichen <= 32 || zeichen >= 127)
                throw new ProtokollException("name-list enthält ein ungültiges Zeichen.");
        }
        if (anzahl > MaxNamen)
            throw new ProtokollException($"name-list hat mehr als {MaxNamen} Namen.");

        var namen = new string[anzahl];
        int index = 0;
        while (true)
        {
            int trenner = wert.IndexOf((byte)',');
            var teil = trenner < 0 ? wert : wert[..trenner];
            // This catches a leading or trailing comma or two commas in a row, such as "a,,b".
            if (teil.IsEmpty)
                throw new ProtokollException("name-list enthält einen leeren Namen.");
            namen[index++] = Encoding.ASCII.GetString(teil);
            if (trenner < 0)
                return namen;
            wert = wert[(trenner + 1)..];
        }
    }

    /// <summary>Liest einen mpint (RFC 4251, Abschnitt 5); liefert die Bytes ohne das Längenfeld. Die Null muss leer kodiert sein, unnötige führende 0x00- oder 0xFF-Bytes werden abgelehnt.</summary>
    public ReadOnlySpan<byte> Mpint()
    {
        var wert = Text();
        if (wert.Length == 1 && wert[0] == 0)
            throw new ProtokollException("mpint 0 muss leer kodiert sein.");
        // A leading 0x00 is needed only before a byte with the high bit set, and a leading 0xFF
        // only before one without it. Example: 00 7F is rejected, 00 80 is kept.
        if (wert.Length >= 2 && ((wert[0] == 0 && wert[1] < 0x80) || (wert[0] == 0xFF && wert[1] >= 0x80)))
            throw new ProtokollException("mpint mit unnötigem führendem Byte.");
        return wert;
    }

    /// <summary>Liest einen mpint als vorzeichenbehaftete Zahl — für Werte, die negativ sein dürfen.</summary>
    public BigInteger MpintZahl() => new(Mpint(), isUnsigned: false, isBigEndian: true);
    /// <summary>Liest einen nichtnegativen mpint und liefert den Betrag ohne führendes Null-Byte.</summary>
    public ReadOnlySpan<byte> MpintPositiv()
    {
        var wert = Mpint();
        if (!wert.IsEmpty && wert[0] >= 0x80)
            throw new ProtokollException("mpint ist negativ, erwartet war eine positive Zahl.");
        // Only the sign byte is dropped: 00 80 gives 80.
        return wert.IsEmpty || wert[0] != 0 ? wert : wert[1..];
    }
}
