/*
 * Encodes and decodes the little-endian D-Bus wire format. DBusSchreiber appends aligned values to
 * a growing buffer capped at 4 MiB, and BeginneFeld/BeendeFeld back-patch an array's byte length
 * once its elements are written. DBusSignatur checks type signatures for known codes, closed
 * non-empty structs, proper dict entries and a nesting depth of 32, and can step over one type in
 * an already checked signature. DBusLeser reads values from a span while checking alignment
 * padding, bounds and terminators, and can skip whole values by signature, validating variant
 * signatures taken from the data before use. Detected errors are thrown as DBusFormatException.
 */
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Remote.Motor.DBus;

/// <summary>Eine zu kurze oder falsch gebaute D-Bus-Nachricht.</summary>
internal sealed class DBusFormatException(string nachricht)
    : Exception(nachricht);

/// <summary>Baut eine D-Bus-Nachricht auf, mit Ausrichtung und Laengengrenze.</summary>
internal sealed class DBusSchreiber
{
    /// <summary>
    /// This cap also serves as the read limit in DBusBus.
    /// </summary>
    public const int MaxLaenge = 4 * 1024 * 1024;

    /// <summary>
    /// Starts at 256 bytes and is enlarged by Platz.
    /// </summary>
    private byte[] _puffer = new byte[256];

    /// <summary>Belegte Bytes.</summary>
    public int Laenge { get; private set; }

    /// <summary>Die gebauten Bytes; gelten bis zum naechsten Schreiben.</summary>
    public ReadOnlySpan<byte> Daten => _puffer.AsSpan(0, Laenge);

    /// <summary>
    /// Resets only the length; old bytes remain in the buffer and are overwritten by later writes.
    /// </summary>
    public void Leere() => Laenge = 0;

    /// <summary>Richtet auf die angegebene Grenze aus und fuellt mit Nullbytes.</summary>
    public void Richte(int ausrichtung)
    {
        // Rounds Laenge up to a power-of-two boundary. For example, Laenge 5 with ausrichtung 4
        // gives (5+3)&~3 = 8.
        var ziel = (Laenge + ausrichtung - 1) & ~(ausrichtung - 1);
        Platz(ziel - Laenge);
        // Padding is cleared explicitly because the buffer may still hold bytes from before Leere.
        _puffer.AsSpan(Laenge, ziel - Laenge).Clear();
        Laenge = ziel;
    }

    /// <summary>Ein Y.</summary>
    public void Byte(byte wert)
    {
        Platz(1);
        _puffer[Laenge++] = wert;
    }

    /// <summary>Ein B, als U geschrieben.</summary>
    public void Bool(bool wert) => UInt32(wert ? 1u : 0u);

    /// <summary>Rohe Bytes, ohne Laengenkopf.</summary>
    public void Bytes(ReadOnlySpan<byte> daten)
    {
        Platz(daten.Length);
        daten.CopyTo(_puffer.AsSpan(Laenge));
        Laenge += daten.Length;
    }

    /// <summary>Ein N.</summary>
    public void Int16(short wert)
    {
        Richte(2);
        // Platz follows Richte because the alignment itself may have moved Laenge.
        Platz(2);
        BinaryPrimitives.WriteInt16LittleEndian(_puffer.AsSpan(Laenge), wert);
        Laenge += 2;
    }

    /// <summary>Ein I.</summary>
    public void Int32(int wert) => UInt32(unchecked((uint)wert));

    /// <summary>Ein U.</summary>
    public void UInt32(uint wert)
    {
        Richte(4);
        Platz(4);
        BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(Laenge), wert);
        Laenge += 4;
    }

    /// <summary>Ein D; nicht endliche Werte werden als 0 geschrieben.</summary>
    public void Double(double wert)
    {
        Richte(8);
        Platz(8);
        // Non-finite values are written as 0, matching DBusLeser.Double.
        BinaryPrimitives.WriteDoubleLittleEndian(_puffer.AsSpan(Laenge), double.IsFinite(wert) ? wert : 0);
        Laenge += 8;
    }

    /// <summary>Ein S.</summary>
    public void String(string wert)
    {
        // The length prefix counts UTF-8 bytes without the terminating zero, and Platz reserves
        // one more byte for it. For example, "ä" gives prefix 2 followed by 3 bytes.
        var bytes = Encoding.UTF8.GetByteCount(wert);
        UInt32(unchecked((uint)bytes));
        Platz(bytes + 1);
        Encoding.UTF8.GetBytes(wert.AsSpan(), _puffer.AsSpan(Laenge));
        Laenge += bytes;
        _puffer[Laenge++] = 0;
    }
#pragma warning disable CA1720 // Pfad ist im D-Bus eine fertige Art, nicht der Systempfad
    /// <summary>Ein O.</summary>
    public void Pfad(string wert) => String(wert);
#pragma warning restore CA1720

    /// <summary>Eine G; hoechstens 255 Zeichen.</summary>
    public void Signatur(string wert)
    {
        // The signature length must fit in its single length byte.
        if (wert.Length > 255)
        {
            throw new DBusFormatException("Signatur länger als 255 Zeichen.");
        }

        Byte(unchecked((byte)wert.Length));
        Platz(wert.Length + 1);
        for (var i = 0; i < wert.Length; i++)
        {
            // Each char is narrowed to one byte, so only ASCII characters keep their value.
            _puffer[Laenge++] = unchecked((byte)wert[i]);
        }
        _puffer[Laenge++] = 0;
    }

    /// <summary>Beginnt ein Feld: reserviert die vier Laengenbytes und richtet auf die Elementart aus.</summary>
    public (int Stelle, int Daten) BeginneFeld(int elementAusrichtung)
    {
        // Writes a placeholder length and aligns to the element type. The length covers only the
        // elements, so the returned data mark is taken after the padding. For example, Laenge 12
        // with alignment 8 puts the length at 12 and sets the data mark to 16.
        UInt32(0);
        var stelle = Laenge - 4;
        Richte(elementAusrichtung);
        return (stelle, Laenge);
    }

    /// <summary>Schliesst ein Feld (die Stelle traegt die tatsaechliche Laenge).</summary>
    public void BeendeFeld((int Stelle, int Daten) marke)
    {
        // The patched length is the number of bytes from the first element to the current end.
        BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(marke.Stelle), unchecked((uint)(Laenge - marke.Daten)));
    }

    /// <summary>Richtet eine Struktur aus, binnen die Werte folgen.</summary>
    public void Struktur() => Richte(8);

    /// <summary>Eine Variante mit Zeichenkette.</summary>
    public void VarianteString(string wert)
    {
        // A variant is its signature followed by the value aligned for that type.
        Signatur("s");
        String(wert);
    }

    /// <summary>Eine Variante mit Ganzzahl.</summary>
    public void VarianteInt32(int wert)
    {
        Signatur("i");
        Int32(wert);
    }

    /// <summary>Eine Variante mit Kommazahl.</summary>
    public void VarianteDouble(double wert)
    {
        Signatur("d");
        Double(wert);
    }

    /// <summary>Eine Variante mit Wahrheitswert.</summary>
    public void VarianteBool(bool wert)
    {
        Signatur("b");
        Bool(wert);
    }

    /// <summary>Eine Variante mit zwei Ganzzahlen als Struktur.</summary>
    public void VarianteZweiInt32(int erste, int zweite)
    {
        Signatur("(ii)");
        // Struct fields start on an 8-byte boundary.
        Struktur();
        Int32(erste);
        Int32(zweite);
    }

    /// <summary>Eine Variante mit Busname und Objektpfad.</summary>
    public void VarianteReferenz(string bus, string pfad)
    {
        Signatur("(so)");
        Referenz(bus, pfad);
    }

    /// <summary>Busname und Objektpfad als Struktur.</summary>
    public void Referenz(string bus, string pfad)
    {
        Struktur();
        String(bus);
        Pfad(pfad);
    }

    /// <summary>Setzt vier bereits geschriebene Bytes neu.</summary>
    public void SetzeUInt32(int stelle, uint wert) => BinaryPrimitives.WriteUInt32LittleEndian(_puffer.AsSpan(stelle), wert);

    /// <summary>
    /// Rejects negative requests and any total above MaxLaenge. Growth takes the larger of doubling
    /// and the exact need, capped at MaxLaenge. For example, length 256, Laenge 250 and mehr 20
    /// give max(512, 270) = 512.
    /// </summary>
    private void Platz(int mehr)
    {
        if (mehr < 0 || Laenge + mehr > MaxLaenge)
        {
            throw new DBusFormatException($"Nachricht grösser als {MaxLaenge} Bytes.");
        }

        if (Laenge + mehr <= _puffer.Length)
        {
            return;
        }

        Array.Resize(ref _puffer, Math.Min(MaxLaenge, Math.Max(_puffer.Length * 2, Laenge + mehr)));
    }
}

/// <summary>Prueft eine Nachrichtensignatur.</summary>
internal static class DBusSignatur
{
    /// <summary>
    /// Accepts zero or more complete types, so an empty signature passes.
    /// </summary>
    public static void ValidiereAlle(ReadOnlySpan<char> signatur)
    {
        if (signatur.Length > 255)
        {
            throw new DBusFormatException("Signatur länger als 255 Zeichen.");
        }

        var i = 0;
        while (i < signatur.Length)
        {
            Typ(signatur, ref i, 0);
        }
    }

    /// <summary>
    /// Requires exactly one complete type, so "ii" fails at the final check.
    /// </summary>
    public static void ValidiereEinen(ReadOnlySpan<char> signatur)
    {
        if (signatur.Length > 255 || signatur.Length == 0)
        {
            throw new DBusFormatException("Signatur leer oder länger als 255 Zeichen.");
        }

        var i = 0;
        Typ(signatur, ref i, 0);
        if (i != signatur.Length)
        {
            throw new DBusFormatException("Mehr als ein Typ in der Signatur.");
        }
    }

    /// <summary>Ueberspringt einen Typ unter Annahme einer bereits geprueften Signatur.</summary>
    internal static void UeberspringeTyp(ReadOnlySpan<char> sig, ref int i)
    {
        // The signature must already be checked, since bounds are not tested here. 'a' steps over
        // its element type, a struct or dict entry steps to just past its closing bracket, and any
        // other code is one character. For example, "a{sv}i" from 0 ends at 5.
        var art = sig[i++];
        if (art == 'a')
        {
            UeberspringeTyp(sig, ref i);
            return;
        }
        if (art is '(' or '{')
        {
            var ende = art == '(' ? ')' : '}';
            while (sig[i] != ende)
            {
                UeberspringeTyp(sig, ref i);
            }
            i++;
        }
    }

    /// <summary>
    /// Reads one complete type at i, recursing into containers with the depth increased by one each
    /// time.
    /// </summary>
    private static void Typ(ReadOnlySpan<char> s, ref int i, int tiefe)
    {
        if (i >= s.Length)
        {
            throw new DBusFormatException("Signatur endet zu früh.");
        }

        var art = s[i++];
        switch (art)
        {
            case 'a':
                if (tiefe >= DBusLeser.MaxTiefe) { throw new DBusFormatException("Zu tief verschachtelt."); }
                // A dict entry is allowed only as an array element, so '{' is handled here and not
                // in the switch.
                if (i < s.Length && s[i] == '{')
                {
                    Eintrag(s, ref i, tiefe + 1);
                    return;
                }
                Typ(s, ref i, tiefe + 1);
                return;

            case '(':
                if (tiefe >= DBusLeser.MaxTiefe) { throw new DBusFormatException("Zu tief verschachtelt."); }
                var anzahl = 0;
                while (i < s.Length && s[i] != ')')
                {
                    Typ(s, ref i, tiefe + 1);
                    anzahl++;
                }
                // Catches both "()" and a struct missing its ')'.
                if (i >= s.Length || anzahl == 0)
                {
                    throw new DBusFormatException("Struktur leer oder ohne Ende in der Signatur.");
                }
                i++;
                return;

            // These are the single-character types, the variant 'v' included.
            case 'b' or 'd' or 'g' or 'h' or 'i' or 'n' or 'o' or 'q' or 's' or 't' or 'u' or 'v' or 'x' or 'y':
                return;

            default:
                throw new DBusFormatException($"Unbekannte Art „{art}“ in der Signatur.");
        }
    }

    /// <summary>
    /// With i on '{', the entry requires a basic key (not 'v' or a container), one value type and
    /// '}'. For example, "{sv}" passes and "{vs}" fails.
    /// </summary>
    private static void Eintrag(ReadOnlySpan<char> s, ref int i, int tiefe)
    {
        if (tiefe >= DBusLeser.MaxTiefe)
        {
            throw new DBusFormatException("Zu tief verschachtelt.");
        }

        i++;
        if (i >= s.Length || s[i] is not (
                'b' or 'd' or 'g' or 'h' or 'i' or 'n' or 'o' or 'q'
                or 's' or 't' or 'u' or 'x' or 'y'))
        {
            throw new DBusFormatException("Wörterbuchschlüssel ist kein einfacher Typ.");
        }

        i++;
        Typ(s, ref i, tiefe + 1);
        if (i >= s.Length || s[i] != '}')
        {
            throw new DBusFormatException("Wörterbucheintrag ohne Ende in der Signatur.");
        }
        i++;
    }
}

/// <summary>Liest D-Bus-Daten und prueft dabei Grenzen und Fuellbytes.</summary>
internal ref partial struct DBusLeser(ReadOnlySpan<byte> daten, int stelle = 0)
{
    /// <summary>
    /// DBusSignatur shares this depth limit.
    /// </summary>
    public const int MaxTiefe = 32;

    private readonly ReadOnlySpan<byte> _daten = daten;

    /// <summary>Bisher Gelesenes.</summary>
    public int Stelle { get; private set; } = stelle;

    /// <summary>Ob nichts mehr kommt.</summary>
    public readonly bool AmEnde => Stelle >= _daten.Length;

    /// <summary>Richtet aus und prueft die Fuellbytes.</summary>
    public void Richte(int ausrichtung)
    {
        // Alignment is relative to offset 0 of the span, so the span must start where the message
        // starts for offsets to align correctly.
        var ziel = (Stelle + ausrichtung - 1) & ~(ausrichtung - 1);

        if (ziel > _daten.Length)
        {
            throw new DBusFormatException("Ausrichtung über das Ende.");
        }

        for (var i = Stelle; i < ziel; i++)
        {
            // Nonzero padding makes the message invalid.
            if (_daten[i] != 0)
            {
                throw new DBusFormatException("Füllbyte ist nicht 0.");
            }
        }

        Stelle = ziel;
    }

    /// <summary>Ein Y.</summary>
    public byte Byte()
    {
        Brauche(1);
        return _daten[Stelle++];
    }

    /// <summary>Ein B, als U gelesen.</summary>
    public bool Bool()
    {
        // Only 0 and 1 are valid booleans.
        var wert = UInt32();
        return wert switch
        {
            0 => false,
            1 => true,
            _ => throw new DBusFormatException("Wahrheitswert ist weder 0 noch 1.")
        };
    }

    /// <summary>Ein N.</summary>
    public short Int16()
    {
        Richte(2);
        Brauche(2);
        var wert = BinaryPrimitives.ReadInt16LittleEndian(_daten[Stelle..]);
        Stelle += 2;
        return wert;
    }

    /// <summary>Ein I.</summary>
    public int Int32() => unchecked((int)UInt32());

    /// <summary>Ein U.</summary>
    public uint UInt32()
    {
        Richte(4);
        Brauche(4);
        var wert = BinaryPrimitives.ReadUInt32LittleEndian(_daten[Stelle..]);
        Stelle += 4;
        return wert;
    }

    /// <summary>Ein D; nicht endliche Werte werden als 0 geliefert.</summary>
    public double Double()
    {
        Richte(8);
        Brauche(8);
        var wert = BinaryPrimitives.ReadDoubleLittleEndian(_daten[Stelle..]);
        Stelle += 8;
        return double.IsFinite(wert) ? wert : 0;
    }

    /// <summary>Ein S.</summary>
    public string String()
    {
        // LaengeEinerZeichenkette has already checked the bounds and the zero byte, and Stelle
        // then steps past that zero.
        var laenge = LaengeEinerZeichenkette();
        var ergebnis = Encoding.UTF8.GetString(_daten.Slice(Stelle, laenge));
        Stelle += laenge + 1;
        return ergebnis;
    }

    /// <summary>Eine G als Zeichenkette.</summary>
    public string Signatur() => Encoding.ASCII.GetString(SignaturRoh());

    /// <summary>Eine G als Rohbytes, ohne die abschliessende Null.</summary>
    public ReadOnlySpan<byte> SignaturRoh()
    {
        // A one-byte length precedes the text. The returned slice points into the message data and
        // excludes the zero.
        var laenge = Byte();
        Brauche(laenge + 1);
        if (_daten[Stelle + laenge] != 0)
        {
            throw new DBusFormatException("Signatur ohne Null.");
        }

        var ergebnis = _daten.Slice(Stelle, laenge);
        Stelle += laenge + 1;
        return ergebnis;
    }

    /// <summary>Richtet auf ein Feld aus und gibt dessen Ende zurueck.</summary>
    public int Feld(int elementAusrichtung)
    {
        // Returns the offset where the array ends. The length excludes the padding after it, so
        // the end is measured after Richte.
        var laenge = UInt32();
        if (laenge > 64 * 1024 * 1024)
        {
            throw new DBusFormatException("Feld länger als 64 MiB.");
        }

        Richte(elementAusrichtung);
        // After a successful Richte, Stelle is at most _daten.Length, so the unsigned difference
        // cannot wrap.
        if (laenge > (uint)(_daten.Length - Stelle))
        {
            throw new DBusFormatException("Feld länger als die Nachricht.");
        }

        return Stelle + (int)laenge;
    }

    /// <summary>Richtet am Beginn einer Struktur aus.</summary>
    public void Struktur() => Richte(8);

    /// <summary>Ueberspringt einen Typ nach Signatur.</summary>
    public void Ueberspringe(scoped ReadOnlySpan<char> art, int tiefe = 0)
    {
        // Validation comes first because variant signatures arrive in the data itself.
        DBusSignatur.ValidiereEinen(art);
        var i = 0;
        UeberspringeEinen(art, ref i, tiefe);
    }

    /// <summary>Ueberspringt einen Typ nach Rohsignatur.</summary>
    public void UeberspringeRoh(scoped ReadOnlySpan<byte> art, int tiefe = 0)
    {
        // Checking the 255 limit first keeps the stackalloc small. Bytes are widened to chars one
        // to one.
        if (art.Length > 255)
        {
            throw new DBusFormatException("Signatur länger als 255 Zeichen.");
        }

        Span<char> zeichen = stackalloc char[art.Length];
        for (var i = 0; i < art.Length; i++)
        {
            zeichen[i] = unchecked((char)art[i]);
        }
        Ueberspringe(zeichen, tiefe);
    }

    /// <summary>Ueberspringt alle Typen einer Signatur.</summary>
    public void UeberspringeAlle(scoped ReadOnlySpan<char> signatur)
    {
        DBusSignatur.ValidiereAlle(signatur);
        var i = 0;
        while (i < signatur.Length)
        {
            UeberspringeEinen(signatur, ref i, 0);
        }
    }

    /// <summary>Ueberspringt den Wert des Typs an Stelle <paramref name="i"/> der (geprueften)
    /// Signatur und setzt <paramref name="i"/> hinter diesen Typ.</summary>
    private void UeberspringeEinen(scoped ReadOnlySpan<char> signatur, ref int i, int tiefe)
    {
        if (tiefe > MaxTiefe)
        {
            throw new DBusFormatException("Zu tief verschachtelt.");
        }

        var art = signatur[i++];
        switch (art)
        {
            case 'y':
                Byte();
                return;
            case 'n' or 'q':
                Int16();
                return;
            case 'b':
                Bool();
                return;
            case 'i' or 'u' or 'h':
                UInt32();
                return;
            case 'x' or 't' or 'd':
                // 64-bit values are only bounds-checked, not decoded.
                Richte(8);
                Brauche(8);
                Stelle += 8;
                return;
            case 's' or 'o':
                String();
                return;
            case 'g':
                SignaturRoh();
                return;
            case 'v':
                // A variant carries its own signature, which is checked before its value is skipped.
                UeberspringeRoh(SignaturRoh(), tiefe + 1);
                return;
            case 'a':
                // The array's alignment comes from its element type code at i.
                var ende = Feld(Ausrichtung(signatur, i));
                var element = i;
                // An empty array still has an element type in the signature to step over.
                DBusSignatur.UeberspringeTyp(signatur, ref i);
                // Every element is skipped again from the same signature position, element.
                while (Stelle < ende)
                {
                    var j = element;
                    UeberspringeEinen(signatur, ref j, tiefe + 1);
                }
                // An element that ran past the declared end invalidates the array.
                if (Stelle != ende)
                {
                    throw new DBusFormatException("Feldelement über das Feldende.");
                }
                return;
            default:
                // '(' or '{': the validated signature admits nothing else here.
                Struktur();
                var schluss = art == '(' ? ')' : '}';
                while (signatur[i] != schluss)
                {
                    UeberspringeEinen(signatur, ref i, tiefe + 1);
                }
                i++;
                return;
        }
    }

    private int LaengeEinerZeichenkette()
    {
        var laenge = UInt32();
        // The long comparison avoids overflow and leaves room for the zero byte. For example, with
        // 10 bytes left the length may be at most 9.
        if ((long)laenge > _daten.Length - Stelle - 1)
        {
            throw new DBusFormatException("Zeichenkette länger als die Nachricht.");
        }
        var wert = (int)laenge;
        if (_daten[Stelle + wert] != 0)
        {
            throw new DBusFormatException("Zeichenkette ohne Null.");
        }
        return wert;
    }

    /// <summary>Die Ausrichtung der Art an Stelle <paramref name="i"/>.</summary>
    internal static int Ausrichtung(ReadOnlySpan<char> sig, int i)
        => i >= sig.Length
            ? throw new DBusFormatException("Feld ohne Elementart.")
            : sig[i] switch
            {
                'y' or 'g' or 'v' => 1,
                'n' or 'q' => 2,
                'd' or 'x' or 't' or '(' or '{' => 8,
                _ => 4
            };

    /// <summary>
    /// A negative count is rejected, and so is any request past the end of the data.
    /// </summary>
    private readonly void Brauche(int anzahl)
    {
        if (anzahl < 0 || Stelle + anzahl > _daten.Length)
        {
            throw new DBusFormatException("Nachricht endet zu früh.");
        }
    }
}
