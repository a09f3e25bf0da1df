// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: AES im Zählerbetrieb (CTR), die Blockchiffre liefert System.Security.Cryptography.Aes.
using System.Security.Cryptography;

namespace Wellavik.Global.Krypto;

/// <summary>
/// AES-CTR nach NIST SP 800-38A mit einem 128-Bit-Zähler in Big-Endian-Form, wie ihn die
/// SSH-Chiffren aes128-ctr, aes192-ctr und aes256-ctr (RFC 4344) verwenden. Aufeinanderfolgende
/// Aufrufe von <see cref="Transformiere"/> bilden einen einzigen Strom; Ver- und Entschlüsseln
/// sind dieselbe Operation.
/// </summary>
public sealed class AesCtr : IDisposable
{
    /// <summary>So viele Zählerblöcke werden auf einmal verschlüsselt.</summary>
    private const int Bloecke = 32;

    private readonly Aes _aes;
    private readonly byte[] _zaehler = new byte[16];
    private readonly byte[] _zaehlerBloecke = new byte[16 * Bloecke];
    private readonly byte[] _strom = new byte[16 * Bloecke];
    /// <summary>Position des nächsten unverbrauchten Schlüsselstrom-Bytes in <see cref="_strom"/>.</summary>
    private int _position = 16 * Bloecke;
    private bool _entsorgt;

    /// <summary>
    /// Übernimmt den AES-Schlüssel (16, 24 oder 32 Bytes) und den Anfangswert des Zählers
    /// (16 Bytes).
    /// </summary>
    public AesCtr(ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> iv)
    {
        if (iv.Length != 16)
        {
            throw new ArgumentException($"Der Zähler von AES-CTR hat 16 Bytes, nicht {iv.Length}.", nameof(iv));
        }

        _aes = Aes.Create();
        byte[] kopie = schluessel.ToArray();
        try
        {
            _aes.Key = kopie;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kopie);
        }

        iv.CopyTo(_zaehler);
    }

    /// <summary>
    /// Verknüpft <paramref name="eingabe"/> mit dem Schlüsselstrom und schreibt das Ergebnis nach
    /// <paramref name="ausgabe"/> (mindestens so lang wie die Eingabe). Beliebige Längen; der nicht
    /// verbrauchte Schlüsselstrom bleibt für den nächsten Aufruf. Ein- und Ausgabe dürfen genau
    /// übereinanderliegen (Arbeit an Ort und Stelle).
    /// </summary>
    public void Transformiere(ReadOnlySpan<byte> eingabe, Span<byte> ausgabe)
    {
        ObjectDisposedException.ThrowIf(_entsorgt, this);
        if (ausgabe.Length < eingabe.Length)
        {
            throw new ArgumentException("Die Ausgabe ist kürzer als die Eingabe.", nameof(ausgabe));
        }

        int erledigt = 0;
        while (erledigt < eingabe.Length)
        {
            if (_position == _strom.Length)
            {
                Nachfuellen();
            }

            int anzahl = Math.Min(_strom.Length - _position, eingabe.Length - erledigt);
            for (int i = 0; i < anzahl; i++)
            {
                ausgabe[erledigt + i] = (byte)(eingabe[erledigt + i] ^ _strom[_position + i]);
            }

            _position += anzahl;
            erledigt += anzahl;
        }
    }

    /// <summary>Gibt die AES-Instanz frei und überschreibt Zähler und Schlüsselstrom.</summary>
    public void Dispose()
    {
        if (_entsorgt)
        {
            return;
        }

        _entsorgt = true;
        _aes.Dispose();
        CryptographicOperations.ZeroMemory(_zaehler);
        CryptographicOperations.ZeroMemory(_zaehlerBloecke);
        CryptographicOperations.ZeroMemory(_strom);
    }

    /// <summary>Verschlüsselt die nächsten Zählerstände im ECB-Betrieb zu frischem Schlüsselstrom.</summary>
    private void Nachfuellen()
    {
        for (int block = 0; block < Bloecke; block++)
        {
            _zaehler.CopyTo(_zaehlerBloecke, block * 16);
            // Der Zähler zählt als 128-Bit-Zahl in Big-Endian-Form hoch und läuft bei 2^128 auf null über.
            int stelle = 15;
            while (stelle >= 0 && ++_zaehler[stelle] == 0)
            {
                stelle--;
            }
        }

        _aes.EncryptEcb(_zaehlerBloecke, _strom, PaddingMode.None);
        _position = 0;
    }
}
