/*
 * Parses and serializes D-Bus messages in little-endian byte order. Reading checks the 16-byte
 * fixed header, then walks the header-field array, where each field is a code, a signature and a
 * value. It then checks the padding, the body signature and the fields each message kind requires.
 * Finally it attaches the body either as a copy or as a slice of the caller's receive buffer;
 * _geteilt records the slice case, so Behalte can copy it out later. Writing emits the fixed
 * header and only the fields that are set, pads to 8 and appends the body.
 */
using System.Buffers.Binary;

namespace Wellavik.Remote.Motor.DBus;

/// <summary>Art einer D-Bus-Nachricht. <c>Ungueltig</c> ist code-Null und nicht sendbar.</summary>
internal enum DBusArt : byte
{
    Ungueltig = 0,
    Methode = 1,
    Antwort = 2,
    /// <summary>Fehlerantwort auf einen Methodenaufruf, mit <see cref="DBusNachricht.Fehlername"/>.</summary>
    Fehler = 3,
    Signal = 4,
}

/// <summary>
/// Eine D-Bus-Nachricht, schreibend wie lesend. Der Kopf wird schon beim Lesen
/// gegen das D-Bus-Typsystem geprueft.
/// </summary>
internal sealed class DBusNachricht
{
    /// <summary>Unser Grenzwert fuer die Kopffelder.</summary>
    public const int MaxKopf = 64 * 1024;

    /// <summary>Ob <see cref="Rumpf"/> noch im Empfangspuffer des Aufrufers liegt. Wer die Nachricht
    /// behalten will, muss dann <see cref="Behalte"/> aufrufen, bevor der Puffer wieder beschrieben wird.</summary>
    private bool _geteilt;

    public DBusArt Art { get; init; }
    public byte Flags { get; init; }
    /// <summary>
    /// Serial of the message; Lese rejects 0, while Schreibe writes whatever is set.
    /// </summary>
    public uint Nummer { get; set; }

    /// <summary>
    /// 0 means absent: Schreibe then omits field 5, and Lese demands a nonzero value for Antwort
    /// and Fehler.
    /// </summary>
    public uint AntwortAuf { get; init; }
    public string? Pfad { get; init; }

    public string? Schnittstelle { get; init; }
    public string? Methode { get; init; }

    /// <summary>Nur bei <see cref="DBusArt.Fehler"/>.</summary>
    public string? Fehlername { get; init; }

    public string? Ziel { get; init; }
    public string? Absender { get; init; }
    /// <summary>
    /// Empty means no body signature, and Schreibe then omits field 8.
    /// </summary>
    public string Signatur { get; init; } = "";
    public uint Deskriptoren { get; set; }
    /// <summary>
    /// Stays empty when the message has no body; otherwise it may point into the caller's buffer
    /// until Behalte runs.
    /// </summary>
    public ReadOnlyMemory<byte> Rumpf { get; private set; }

    /// <summary>
    /// Reads Rumpf in place, so for a shared body it reads the caller's buffer directly.
    /// </summary>
    public DBusLeser Leser() => new(Rumpf.Span, 0);

    /// <summary>Kopiert einen geteilten Rumpf in eigenen Speicher, damit er vom Empfangspuffer unabhaengig ist.</summary>
    public DBusNachricht Behalte()
    {
        // Only a shared body is copied; further calls do nothing, and the same instance is
        // returned for chaining.
        if (_geteilt)
        {
            Rumpf = Rumpf.ToArray();
            _geteilt = false;
        }
        return this;
    }

    /// <summary>Liest eine Nachricht; der Rumpf wird kopiert und liegt also nicht im Puffer des Aufrufers.</summary>
    public static bool VersucheLesen(ReadOnlySpan<byte> puffer, int maxLaenge,
        out DBusNachricht? nachricht, out int verbraucht)
    =>
        Lese(puffer, maxLaenge, default, out nachricht, out verbraucht);

    /// <summary>
    /// Liest eine Nachricht aus dem Empfangspuffer; ihr Rumpf wird mit dem Puffer geteilt.
    /// </summary>
    public static bool VersucheLesen(byte[] puffer, int stelle, int anzahl, int maxLaenge,
        out DBusNachricht? nachricht, out int verbraucht)
        => Lese(puffer.AsSpan(stelle, anzahl), maxLaenge, puffer.AsMemory(stelle, anzahl),
            out nachricht, out verbraucht);

    /// <summary>
    /// Returns false, with nachricht null and verbraucht 0, while the buffer does not yet hold a
    /// whole message; malformed data throws DBusFormatException instead. An empty speicher means
    /// the body is copied; a non-empty one means it is sliced.
    /// </summary>
    private static bool Lese(ReadOnlySpan<byte> puffer, int maxLaenge, ReadOnlyMemory<byte> speicher,
        out DBusNachricht? nachricht, out int verbraucht)
    {
        nachricht = null;
        verbraucht = 0;

        // The fixed header holds endianness, kind, flags, version, body length, serial and the
        // byte length of the field array.
        if (puffer.Length < 16) return false;

        if (puffer[0] != (byte)'l')
            throw new DBusFormatException("Nur Little Endian wird gelesen.");
        if (puffer[3] != 1)
            throw new DBusFormatException("Unbekannte Protokollversion.");

        // Body length sits at offset 4 and field-array length at offset 12; the latter is capped
        // at MaxKopf before any arithmetic uses it.
        var groesse = BinaryPrimitives.ReadUInt32LittleEndian(puffer.Slice(4));
        var kopfGroesse = BinaryPrimitives.ReadUInt32LittleEndian(puffer.Slice(12));
        if (kopfGroesse > MaxKopf)
            throw new DBusFormatException("Kopffelder zu gross.");

        // Der Rumpf beginnt nach den Kopffeldern auf der naechsten 8er-Grenze.
        var rumpf = (16 + kopfGroesse + 7) & ~7L;
        // Worked example: kopfGroesse 37 gives (53 + 7) & ~7 = 56 as body start, and a 10-byte
        // body gives gesamt 66. The long arithmetic keeps a huge uint length from wrapping.
        var gesamt = rumpf + groesse;
        // The size limit is checked before completeness, so an oversized message throws at once
        // instead of waiting for more bytes.
        if (gesamt > maxLaenge)
            throw new DBusFormatException($"Nachricht grösser als {maxLaenge} Bytes.");
        if (puffer.Length < gesamt)
            return false;

        var art = (DBusArt)puffer[1];
        if (art is DBusArt.Ungueltig or > DBusArt.Signal)
            throw new DBusFormatException("Unbekannte Nachrichtenart.");

        var nummer = BinaryPrimitives.ReadUInt32LittleEndian(puffer.Slice(8));
        if (nummer == 0)
            throw new DBusFormatException("Nachrichtennummer 0.");

        string? pfad = null, schnittstelle = null, methode = null, fehlername = null,
            ziel = null, absender = null;
        var signatur = "";
        uint antwortAuf = 0, deskriptoren = 0;

        // The reader sees only the bytes before the body and starts at offset 12, where Feld(8)
        // finds the array length and yields the end position.
        var kopf = new DBusLeser(puffer[..(int)rumpf], 12);
        var ende = kopf.Feld(8);
        var anzahl = 0;
        while (kopf.Stelle < ende)
        {
            // Caps the number of fields at 64, independent of their byte size.
            if (++anzahl > 64)
                throw new DBusFormatException("Zu viele Kopffelder.");

            kopf.Struktur();
            var code = kopf.Byte();
            var sig = kopf.SignaturRoh();

            // Known codes need exactly their one-character signature; a repeated code overwrites
            // the earlier value, so the last occurrence wins.
            switch (code)
            {
                case 1:
                    Erwarte(sig, 'o');
                    pfad = kopf.String();
                    break;
                case 2:
                    Erwarte(sig, 's');
                    schnittstelle = kopf.String();
                    break;
                case 3:
                    Erwarte(sig, 's');
                    methode = kopf.String();
                    break;
                case 4:
                    Erwarte(sig, 's');
                    fehlername = kopf.String();
                    break;
                case 5:
                    Erwarte(sig, 'u');
                    antwortAuf = kopf.UInt32();
                    break;
                case 6:
                    Erwarte(sig, 's');
                    ziel = kopf.String();
                    break;
                case 7:
                    Erwarte(sig, 's');
                    absender = kopf.String();
                    break;
                case 8:
                    Erwarte(sig, 'g');
                    signatur = kopf.Signatur();
                    break;
                case 9:
                    Erwarte(sig, 'u');
                    deskriptoren = kopf.UInt32();
                    break;
                default:
                    // Unbekannte Felder werden uebersprungen.
                    kopf.UeberspringeRoh(sig, 1);
                    break;
            }
        }
        // Catches a last field that runs past the declared array length.
        if (kopf.Stelle != ende)
            throw new DBusFormatException("Kopffelder passen nicht zur Länge.");

        // The padding between the fields and the 8-aligned body start must be zero; with
        // kopfGroesse 37 that covers offsets 53 to 55.
        for (var i = 16 + kopfGroesse; i < rumpf; i++)
            if (puffer[(int)i] != 0)
                throw new DBusFormatException("Füllbyte ist nicht 0.");

        DBusSignatur.ValidiereAlle(signatur.AsSpan());

        // Each guarded case falls through to the throw: method calls need a path and a member,
        // signals also need an interface, and replies and errors need a reply serial, with errors
        // also needing a name.
        switch (art)
        {
            case DBusArt.Methode when pfad is null || methode is null:
            case DBusArt.Signal when pfad is null || schnittstelle is null || methode is null:
            case DBusArt.Antwort when antwortAuf == 0:
            case DBusArt.Fehler when antwortAuf == 0 || fehlername is null:
                throw new DBusFormatException("Pflichtfeld im Kopf fehlt.");
        }

        nachricht = new DBusNachricht
        {
            Art = art,
            Flags = puffer[2],
            Nummer = nummer,
            AntwortAuf = antwortAuf,
            Pfad = pfad,
            Schnittstelle = schnittstelle,
            Methode = methode,
            Fehlername = fehlername,
            Ziel = ziel,
            Absender = absender,
            Signatur = signatur,
            Deskriptoren = deskriptoren,
        };
        // With no body, Rumpf stays empty and _geteilt stays false, so Behalte copies nothing.
        if (groesse > 0)
        {
            if (speicher.IsEmpty)
                nachricht.Rumpf = puffer.Slice((int)rumpf, (int)groesse).ToArray();
            else
            {
                // Offsets into speicher match those into puffer, because both were cut from the
                // same range of the array.
                nachricht.Rumpf = speicher.Slice((int)rumpf, (int)groesse);
                nachricht._geteilt = true;
            }
        }
        // gesamt has already been checked against the int maxLaenge, so the conversion fits.
        verbraucht = checked((int)gesamt);
        return true;
    }

    private static void Erwarte(ReadOnlySpan<byte> sig, char erwartet)
    {
        if (sig.Length != 1 || sig[0] != erwartet)
            throw new DBusFormatException($"Kopffeld mit falscher Signatur (erwartet „{erwartet}“).");
    }

    /// <summary>
    /// Clears the writer first, so it holds only this message afterwards. The body length comes
    /// from the rumpf argument, not from the Rumpf property.
    /// </summary>
    public void Schreibe(DBusSchreiber ziel, ReadOnlySpan<byte> rumpf)
    {
        ziel.Leere();
        ziel.Byte((byte)'l');
        ziel.Byte((byte)Art);
        ziel.Byte(Flags);
        ziel.Byte(1);
        ziel.UInt32((uint)rumpf.Length);
        ziel.UInt32(Nummer);

        // BeginneFeld/BeendeFeld bracket the field array so its length can be filled in after the
        // fields are written; fields always go out in code order 1 to 9.
        var feld = ziel.BeginneFeld(8);
        if (Pfad is not null) Kopffeld(ziel, 1, "o", Pfad);
        if (Schnittstelle is not null) Kopffeld(ziel, 2, "s", Schnittstelle);
        if (Methode is not null) Kopffeld(ziel, 3, "s", Methode);
        if (Fehlername is not null) Kopffeld(ziel, 4, "s", Fehlername);
        // Fields 5, 8 and 9 are written inline because their values are not strings.
        if (AntwortAuf != 0)
        {
            ziel.Struktur();
            ziel.Byte(5);
            ziel.Signatur("u");
            ziel.UInt32(AntwortAuf);
        }
        if (Ziel is not null) Kopffeld(ziel, 6, "s", Ziel);
        if (Absender is not null) Kopffeld(ziel, 7, "s", Absender);
        if (Signatur.Length > 0)
        {
            ziel.Struktur();
            ziel.Byte(8);
            ziel.Signatur("g");
            ziel.Signatur(Signatur);
        }
        if (Deskriptoren > 0)
        {
            ziel.Struktur();
            ziel.Byte(9);
            ziel.Signatur("u");
            ziel.UInt32(Deskriptoren);
        }
        ziel.BeendeFeld(feld);
        // Pads to 8 before the body, matching how Lese computes the body start.
        ziel.Richte(8);
        ziel.Bytes(rumpf);
    }

    /// <summary>
    /// Writes one string-valued header field as a struct of code, signature and value.
    /// </summary>
    private static void Kopffeld(DBusSchreiber ziel, byte code, string sig, string wert)
    {
        ziel.Struktur();
        ziel.Byte(code);
        ziel.Signatur(sig);
        ziel.String(wert);
    }
}
