using System.Buffers.Binary;
using System.Security.Cryptography;
using Wellavik.Global.Kompression;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Die SSH-Paketschicht: baut und verpackt die Pakete nach RFC 4253 §6 samt
/// Füllung (mindestens 4 Bytes, aufgefüllt auf ein Block-Vielfaches).
/// Bis <c>newkeys</c> laufen die Pakete unverschlüsselt, danach über <see cref="IPaketChiffre"/>.
/// </summary>
public sealed class Paketschicht : IDisposable
{
    /// <summary>Die Vorgabe für die größte Paketlänge.</summary>
    public const int VorgabeMaxPaket = 262144;
    private readonly Stream _stream;
    private readonly IMitschnitt _mitschnitt;
    private readonly int _maxPaket;
    private Wellavik.Global.Kompression.ZlibChannel? _packer;
    private Wellavik.Global.Kompression.ZlibChannel? _entpacker;
    private IPaketChiffre _sende = PaketChiffren.Keine();
    private IPaketChiffre _empfang = PaketChiffren.Keine();
    private byte[] _sendePuffer = new byte[1024];
    private byte[] _empfangsPuffer = new byte[1024];

    /// <summary>Die Paketschicht umschließt <paramref name="stream"/> für die Dauer der Verbindung.</summary>
    public Paketschicht(Stream stream, IMitschnitt? mitschnitt = null, int maxPaket = VorgabeMaxPaket)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _stream = stream;
        _mitschnitt = mitschnitt ?? KeinMitschnitt.Instanz;
        _maxPaket = maxPaket;
    }

    /// <summary>Die Folgenummer des nächsten gesendeten Pakets.</summary>
    public uint SendeSequenz { get; private set; }

    /// <summary>Die Folgenummer des nächsten empfangenen Pakets.</summary>
    public uint EmpfangsSequenz { get; private set; }

    /// <summary>Schaltet die ausgehandelten Chiffren scharf (<c>newkeys</c>).</summary>
    public void SetzeSendeChiffre(IPaketChiffre chiffre)
    {
        ArgumentNullException.ThrowIfNull(chiffre);
        // The previous cipher is disposed here, so the caller must not use it afterwards.
        _sende.Dispose();
        _sende = chiffre;
    }

    /// <summary>Schaltet die ausgehandelten Chiffren für den Empfang scharf (<c>newkeys</c>).</summary>
    public void SetzeEmpfangsChiffre(IPaketChiffre chiffre)
    {
        ArgumentNullException.ThrowIfNull(chiffre);
        _empfang.Dispose();
        _empfang = chiffre;
    }

    /// <summary>Ob für mindestens eine Richtung Verdichtung eingeschaltet ist.</summary>
    public bool KompressionAktiv => _packer is not null || _entpacker is not null;

    /// <summary>
    /// Schaltet die Verdichtung für die angegebenen Richtungen ein; eine bereits
    /// eingeschaltete Richtung behält ihren Zustand.
    /// </summary>
    public void SchalteKompressionEin(bool senden, bool empfangen)
    {
        if (senden && _packer is null) _packer = ZlibChannel.Packer();
        if (empfangen && _entpacker is null) _entpacker = ZlibChannel.Entpacker();
    }

    /// <summary>Setzt den Sendezähler zurück.</summary>
    public void SetzeSendeSequenzZurueck() => SendeSequenz = 0;

    /// <summary>Setzt den Empfangszähler zurück.</summary>
    public void SetzeEmpfangsSequenzZurueck() => EmpfangsSequenz = 0;

    /// <summary>
    /// Verpackt die Nutzlast als SSH-Paket, verschlüsselt und sendet es.
    /// </summary>
    public ValueTask SendeAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch)
    {
        // The 256 bytes leave room for the length, the padding-length byte, the padding and the
        // tag within _maxPaket.
        if (nutzlast.Length > _maxPaket - 256)
        {
            throw new ArgumentException(
                $"Nutzlast grösser als {_maxPaket - 256} Bytes.", nameof(nutzlast));
        }

        // The payload is logged before compression, so the log holds readable messages.
        if (_mitschnitt.IstAktiv) _mitschnitt.Schreibe(Richtung.Ausgabe, "ssh-nutzlast", nutzlast.Span);
        if (_packer is not null) nutzlast = _packer.Packe(nutzlast.Span);

        // Blockfüllung und Mindestpolster (RFC 4253 §6). Ist die Länge unverschlüsselt,
        // zählen ihre 4 Bytes nicht zum Block-Vielfachen.
        int block = Math.Max(8, _sende.Block);
        // Example: block 16 with the length inside, 10 bytes of payload: rest = 15, padding = 1,
        // which is below 4, so it becomes 17, and 4+1+10+17 = 32. With the length outside: rest =
        // 11 and padding = 5, giving packet_length 16.
        int laenge = _sende.LaengeAusserhalb ? 4 : 0;
        int rest = 4 - laenge + 1 + nutzlast.Length;
        int polster = block - rest % block;
        if (polster < 4) polster += block;
        // The whole packet must be at least 16 bytes, so a very short payload gets one more block
        // of padding.
        if (5 + nutzlast.Length + polster < 16) polster += block;

        int paketLaenge = 1 + nutzlast.Length + polster;
        int gesamt = 4 + paketLaenge + _sende.Tag;
        if (_sendePuffer.Length < gesamt) _sendePuffer = new byte[Math.Max(gesamt, _sendePuffer.Length * 2)];
        Span<byte> paket = _sendePuffer.AsSpan(0, 4 + paketLaenge);
        BinaryPrimitives.WriteUInt32BigEndian(paket, (uint)paketLaenge);
        // The padding is at most 2 × block − 1, which fits in one byte.
        paket[4] = (byte)polster;
        nutzlast.Span.CopyTo(paket[5..]);
        // The padding is filled with random bytes rather than zeros.
        RandomNumberGenerator.Fill(paket[(5 + nutzlast.Length)..]);

        _sende.Verschluessele(SendeSequenz, paket, _sendePuffer.AsSpan(4 + paketLaenge, _sende.Tag));
        // The sequence counts up even without a cipher and wraps at 2^32; the same number was just
        // used for the MAC or nonce.
        SendeSequenz++;
        // The send buffer is reused, so this write must finish before the next SendeAsync.
        return _stream.WriteAsync(_sendePuffer.AsMemory(0, gesamt), abbruch);
    }

    /// <summary>
    /// Empfängt das nächste Paket, prüft und entschlüsselt es und gibt die
    /// Nutzlast zurück. Die Rückgabe gilt nur bis zum nächsten Empfang.
    /// </summary>
    public async ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(CancellationToken abbruch)
    {
        // The cipher is captured once, so the prefix and the body of a packet are handled by the
        // same instance.
        IPaketChiffre chiffre = _empfang;
        int vorlauf = chiffre.Vorlauf;
        await LiesGenauAsync(_empfangsPuffer.AsMemory(0, vorlauf), abbruch).ConfigureAwait(false);
        uint paketLaenge = chiffre.LiesLaenge(EmpfangsSequenz, _empfangsPuffer.AsSpan(0, vorlauf));

        int block = Math.Max(8, chiffre.Block);
        int laenge = chiffre.LaengeAusserhalb ? 4 : 0;
        // The length must be at least 5, within _maxPaket, not shorter than the prefix already
        // read, and it must fill whole blocks (excluding the 4 length bytes when they sit
        // outside).
        if (paketLaenge < 5 || paketLaenge > _maxPaket
            || 4 + paketLaenge < (uint)vorlauf || (4 - laenge + (long)paketLaenge) % block != 0)
        {
            throw new ProtokollException(
                $"Ungültige SSH-Paketlänge {paketLaenge}.");
        }

        int gesamt = 4 + (int)paketLaenge + chiffre.Tag;
        if (_empfangsPuffer.Length < gesamt)
        {
            byte[] groesser = new byte[Math.Max(gesamt, _empfangsPuffer.Length * 2)];
            // The prefix that has already been read and possibly decrypted is carried over to the
            // larger buffer.
            _empfangsPuffer.AsSpan(0, vorlauf).CopyTo(groesser);
            _empfangsPuffer = groesser;
        }

        await LiesGenauAsync(_empfangsPuffer.AsMemory(vorlauf, gesamt - vorlauf), abbruch).ConfigureAwait(false);

        Span<byte> paket = _empfangsPuffer.AsSpan(0, 4 + (int)paketLaenge);
        if (!chiffre.Entschluessele(
                EmpfangsSequenz, paket, _empfangsPuffer.AsSpan(4 + (int)paketLaenge, chiffre.Tag)))
        {
            throw new ProtokollException("SSH-Paket mit falschem MAC bzw. Tag (verfälscht oder falscher Schlüssel).");
        }

        byte polster = paket[4];
        // There must be at least 4 bytes of padding, and the padding may not reach into the type
        // byte.
        if (polster < 4 || polster > paketLaenge - 1)
        {
            throw new ProtokollException(
                $"Ungültige Polsterlänge {polster} im SSH-Paket.");
        }

        // The sequence only advances after checks pass; any failure throws, and the connection
        // cannot continue reading.
        EmpfangsSequenz++;
        // The payload points into the receive buffer and is overwritten by the next receive.
        ReadOnlyMemory<byte> nutzlast = _empfangsPuffer.AsMemory(5, (int)paketLaenge - 1 - polster);
        if (_entpacker is not null)
        {
            try
            {
                // Decompression is limited to _maxPaket, so a small packet cannot expand without
                // bound.
                nutzlast = _entpacker.Entpacke(nutzlast, _maxPaket);
            }
            catch (InvalidDataException ausnahme)
            {
                throw new ProtokollException("SSH-" + ausnahme.Message, ausnahme);
            }
        }

        if (_mitschnitt.IstAktiv) _mitschnitt.Schreibe(Richtung.Eingabe, "ssh-nutzlast", nutzlast.Span);
        return nutzlast;
    }

    public void Dispose()
    {
        _sende.Dispose();
        _empfang.Dispose();
        _packer?.Dispose();
        _entpacker?.Dispose();
        // Die Puffer können Klartext enthalten: vor der Freigabe nullen.
        CryptographicOperations.ZeroMemory(_sendePuffer);
        CryptographicOperations.ZeroMemory(_empfangsPuffer);
    }

    private async ValueTask LiesGenauAsync(Memory<byte> ziel, CancellationToken abbruch)
    {
        while (!ziel.IsEmpty)
        {
            int gelesen = await _stream.ReadAsync(ziel, abbruch).ConfigureAwait(false);
            // A stream ending in the middle of a packet is a protocol error, not a normal end.
            if (gelesen == 0) throw new ProtokollException("Die SSH-Verbindung wurde mitten in einem Paket beendet.");
            ziel = ziel[gelesen..];
        }
    }
}
