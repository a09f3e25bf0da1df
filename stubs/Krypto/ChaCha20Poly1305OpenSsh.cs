// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: chacha20-poly1305@openssh.com, ChaCha20 und Poly1305 liefert BouncyCastle.
using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace Wellavik.Global.Krypto;

/// <summary>
/// Die Paketchiffre chacha20-poly1305@openssh.com nach OpenSSHs PROTOCOL.chacha20poly1305:
/// ChaCha20 in der ursprünglichen Form (8-Byte-Nonce, 64-Bit-Blockzähler) mit der Folgenummer
/// als Nonce. Die ersten 32 Bytes des Schlüssels (K_2) verschlüsseln das Paket, die letzten 32
/// (K_1) die Längenangabe; der Poly1305-Schlüssel ist der Anfang des K_2-Schlüsselstroms bei
/// Blockzähler 0, das Paket selbst beginnt bei Blockzähler 1.
/// </summary>
public sealed class ChaCha20Poly1305OpenSsh : IDisposable
{
    private const int SchluesselLaenge = 64;
    private const int TagLaenge = 16;
    private const int LaengenFeld = 4;

    /// <summary>ChaCha20 mit K_1 für die 4 Bytes der Paketlänge.</summary>
    private readonly ChaChaEngine _laenge = new(20);
    /// <summary>ChaCha20 mit K_2 für den Poly1305-Schlüssel und den Paketinhalt.</summary>
    private readonly ChaChaEngine _inhalt = new(20);
    private readonly Poly1305 _mac = new();
    private readonly byte[] _nonce = new byte[8];
    private readonly byte[] _block = new byte[64];
    private readonly byte[] _tag = new byte[TagLaenge];
    private bool _entsorgt;

    /// <summary>Übernimmt den 64-Byte-Schlüssel: K_2 (Inhalt) gefolgt von K_1 (Länge).</summary>
    public ChaCha20Poly1305OpenSsh(ReadOnlySpan<byte> schluessel)
    {
        if (schluessel.Length != SchluesselLaenge)
        {
            throw new ArgumentException(
                $"chacha20-poly1305@openssh.com braucht {SchluesselLaenge} Bytes Schlüssel, nicht {schluessel.Length}.",
                nameof(schluessel));
        }

        // Die Engines behalten den Schlüssel; später wird nur noch die Nonce neu gesetzt.
        _inhalt.Init(true, new ParametersWithIV(new KeyParameter(schluessel[..32]), _nonce));
        _laenge.Init(true, new ParametersWithIV(new KeyParameter(schluessel[32..]), _nonce));
    }

    /// <summary>
    /// Verschlüsselt <paramref name="paket"/> (4 Bytes Länge und der Rest) an Ort und Stelle und
    /// schreibt das Poly1305-Tag (16 Bytes) über das ganze verschlüsselte Paket nach
    /// <paramref name="tag"/>.
    /// </summary>
    public void VerschluesseleAnOrt(uint sequenz, Span<byte> paket, Span<byte> tag)
    {
        PruefePaket(paket.Length, tag.Length);
        SetzeNonce(sequenz);
        _laenge.ProcessBytes(paket[..LaengenFeld], paket[..LaengenFeld]);
        _inhalt.ProcessBytes(paket[LaengenFeld..], paket[LaengenFeld..]);
        BerechneTag(paket, tag);
    }

    /// <summary>
    /// Entschlüsselt die Paketlänge aus den ersten 4 Bytes von <paramref name="vorlauf"/>, ohne
    /// sie zu überschreiben: das verschlüsselte Präfix wird noch für das Tag gebraucht.
    /// </summary>
    public uint EntschluesseleLaenge(uint sequenz, Span<byte> vorlauf)
    {
        ObjectDisposedException.ThrowIf(_entsorgt, this);
        if (vorlauf.Length < LaengenFeld)
        {
            throw new ArgumentException("Die Paketlänge braucht 4 Bytes.", nameof(vorlauf));
        }

        BinaryPrimitives.WriteUInt64BigEndian(_nonce, sequenz);
        _laenge.Init(true, new ParametersWithIV(null, _nonce));
        Span<byte> klar = stackalloc byte[LaengenFeld];
        _laenge.ProcessBytes(vorlauf[..LaengenFeld], klar);
        return BinaryPrimitives.ReadUInt32BigEndian(klar);
    }

    /// <summary>
    /// Prüft <paramref name="tag"/> in konstanter Zeit über das ganze verschlüsselte Paket
    /// (Längenpräfix eingeschlossen) und entschlüsselt danach die Bytes hinter den 4 Bytes der
    /// Länge an Ort und Stelle. Das Längenpräfix bleibt verschlüsselt stehen; die Länge liefert
    /// <see cref="EntschluesseleLaenge"/>. Bei falschem Tag bleibt das Paket unverändert und die
    /// Antwort ist <see langword="false"/>.
    /// </summary>
    public bool TryEntschluesseleAnOrt(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag)
    {
        PruefePaket(paket.Length, tag.Length);
        SetzeNonce(sequenz);
        BerechneTag(paket, _tag);
        bool echt = CryptographicOperations.FixedTimeEquals(_tag, tag);
        CryptographicOperations.ZeroMemory(_tag);
        if (!echt)
        {
            return false;
        }

        _inhalt.ProcessBytes(paket[LaengenFeld..], paket[LaengenFeld..]);
        return true;
    }

    /// <summary>Überschreibt die Schlüssel in den Engines und die Arbeitspuffer.</summary>
    public void Dispose()
    {
        if (_entsorgt)
        {
            return;
        }

        _entsorgt = true;
        byte[] null32 = new byte[32];
        _inhalt.Init(true, new ParametersWithIV(new KeyParameter(null32), _nonce));
        _laenge.Init(true, new ParametersWithIV(new KeyParameter(null32), _nonce));
        _mac.Reset();
        CryptographicOperations.ZeroMemory(_block);
        CryptographicOperations.ZeroMemory(_tag);
        CryptographicOperations.ZeroMemory(_nonce);
    }

    private void PruefePaket(int paketLaenge, int tagLaenge)
    {
        ObjectDisposedException.ThrowIf(_entsorgt, this);
        if (paketLaenge < LaengenFeld)
        {
            throw new ArgumentException("Das Paket muss mindestens die 4 Bytes der Länge enthalten.", "paket");
        }

        if (tagLaenge != TagLaenge)
        {
            throw new ArgumentException($"Das Tag hat {TagLaenge} Bytes, nicht {tagLaenge}.", "tag");
        }
    }

    /// <summary>
    /// Setzt die Folgenummer als Nonce für beide Schlüssel, zieht den ersten K_2-Block
    /// (Blockzähler 0) für den Poly1305-Schlüssel und lässt den Inhaltsstrom so bei Blockzähler 1
    /// stehen.
    /// </summary>
    private void SetzeNonce(uint sequenz)
    {
        BinaryPrimitives.WriteUInt64BigEndian(_nonce, sequenz);
        _laenge.Init(true, new ParametersWithIV(null, _nonce));
        _inhalt.Init(true, new ParametersWithIV(null, _nonce));
        Array.Clear(_block);
        _inhalt.ProcessBytes(_block, _block);
        _mac.Init(new KeyParameter(_block, 0, 32));
        CryptographicOperations.ZeroMemory(_block);
    }

    private void BerechneTag(ReadOnlySpan<byte> paket, Span<byte> tag)
    {
        _mac.BlockUpdate(paket);
        _mac.DoFinal(tag);
    }
}
