/*
 * Turns negotiated SSH cipher and MAC names into packet ciphers that encrypt and authenticate a
 * whole packet in place, with its 4-byte length field at the start. Laengen maps a name pair to
 * key, IV, MAC-key and tag sizes. Erzeuge checks the key material against those sizes and slices
 * it for one of four IPaketChiffre implementations. Instances keep running state (a GCM nonce
 * counter, CBC chaining, an incremental HMAC), so each instance must serve one direction and see
 * its packets in order. Receiving happens in two calls: LiesLaenge reveals the length from the
 * first Vorlauf bytes, then Entschluessele checks and decrypts the rest.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Wellavik.Global.Krypto;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Verschlüsselt und entschlüsselt SSH-Pakete nach RFC 4253 §6 samt der OpenSSH-
/// Erweiterungen: ChaCha20-Poly1305@openssh.com, AES-GCM@openssh.com und die
/// „Encrypt-then-MAC“-Varianten (hmac-…-etm@openssh.com).
/// </summary>
public static class PaketChiffren
{
    /// <summary>
    /// Die unverschlüsselte Paketschicht für die Zeit vor dem ersten <c>newkeys</c> und dann,
    /// wenn keine Chiffre ausgehandelt wurde.
    /// </summary>
    public static IPaketChiffre Keine() => new KeineChiffre();

    /// <summary>
    /// Die Längen zur Chiffre; <paramref name="chiffre"/> und <paramref name="mac"/> sind die
    /// um <c>none</c> erweiterten Namen aus <see cref="Chiffren"/> und <see cref="Macs"/>
    /// (bzw. <see cref="ChiffrenAltlasten"/> und <see cref="MacsAltlasten"/>).
    /// </summary>
    public static ChiffreLaengen Laengen(string chiffre, string mac) => chiffre switch
    {
        "none" => new(0, 0, 0, 0, 8, false),
        "chacha20-poly1305@openssh.com" => new(64, 0, 0, 16, 8, true),
        "aes128-gcm@openssh.com" => new(16, 12, 0, 16, 16, true),
        "aes256-gcm@openssh.com" => new(32, 12, 0, 16, 16, true),
        "aes128-ctr" or "aes128-cbc" or "aes192-ctr" or "aes192-cbc" or "aes256-ctr"
            or "aes256-cbc" => MacLaengen(mac) with
            {
                Schluessel = chiffre.StartsWith("aes128", StringComparison.Ordinal) ? 16
                           : chiffre.StartsWith("aes192", StringComparison.Ordinal) ? 24 : 32,
                Iv = 16,
                Block = 16,
            },
        "3des-cbc" => MacLaengen(mac) with { Schluessel = 24, Iv = 8, Block = 8 },
        _ => throw new ProtokollException($"Chiffre „{chiffre}“ wird nicht unterstützt."),
    };

    /// <summary>
    /// Baut aus ausgehandelten Namen und Schlüsselmaterial (RFC 4253 §7.2) eine
    /// Paketchiffre; für die chacha-Variante mit <see cref="ChaCha20Poly1305OpenSsh"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Wenn das Schlüsselmaterial für die Chiffre zu kurz ist.
    /// </exception>
    public static IPaketChiffre Erzeuge(
        string chiffre, string mac,
        ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> macSchluessel)
    {
        // Resolving the lengths first rejects an unknown cipher or MAC name with a
        // ProtokollException before any key material is examined.
        ChiffreLaengen laengen = Laengen(chiffre, mac);
        // Longer material is accepted and cut down below; aes256-ctr with hmac-sha2-512, for
        // example, needs at least 32 key bytes, 16 IV bytes and 64 MAC-key bytes.
        if (schluessel.Length < laengen.Schluessel || iv.Length < laengen.Iv
            || macSchluessel.Length < laengen.Mac)
        {
            throw new ArgumentException("Schlüsselmaterial zu kurz.", nameof(schluessel));
        }

        // The default arm only receives CTR and CBC names, because Laengen has already thrown for
        // every other name.
        return chiffre switch
        {
            "none" => new KeineChiffre(),
            "chacha20-poly1305@openssh.com" =>
                new ChaChaChiffre(schluessel.Slice(0, 64)),
            "aes128-gcm@openssh.com" or "aes256-gcm@openssh.com" =>
                new GcmChiffre(schluessel.Slice(0, laengen.Schluessel), iv.Slice(0, 12)),
            _ => new BlockHmacChiffre(
                chiffre, schluessel.Slice(0, laengen.Schluessel), iv.Slice(0, laengen.Iv),
                mac, macSchluessel.Slice(0, laengen.Mac), laengen.Tag),
        };
    }

    /// <summary>Die Längen zum MAC; <paramref name="mac"/> ist der um <c>none</c> erweiterte Name.</summary>
    private static ChiffreLaengen MacLaengen(string mac) => mac switch
    {
        "hmac-sha2-256" => new(0, 0, 32, 32, 16, false),
        "hmac-sha2-512" => new(0, 0, 64, 64, 16, false),
        "hmac-sha2-256-etm@openssh.com" => new(0, 0, 32, 32, 16, true),
        "hmac-sha2-512-etm@openssh.com" => new(0, 0, 64, 64, 16, true),
        "hmac-sha1" => new(0, 0, 20, 20, 16, false),
        "hmac-sha1-96" => new(0, 0, 20, 12, 16, false),
        "hmac-sha1-etm@openssh.com" => new(0, 0, 20, 20, 16, true),
        _ => throw new ProtokollException($"MAC „{mac}“ wird nicht unterstützt."),
    };

    /// <summary>Die Chiffren in der bevorzugten Reihenfolge.</summary>
    public static IReadOnlyList<string> Chiffren { get; } =
    [
        "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "chacha20-poly1305@openssh.com",
        "aes256-ctr", "aes192-ctr", "aes128-ctr",
    ];

    /// <summary>Die MACs in der bevorzugten Reihenfolge.</summary>
    public static IReadOnlyList<string> Macs { get; } =
    [
        "hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com",
        "hmac-sha2-256", "hmac-sha2-512",
    ];

    /// <summary>Die Chiffren, die nur auf Verlangen angeboten werden.</summary>
    public static IReadOnlyList<string> ChiffrenAltlasten { get; } =
    [
        "aes256-cbc", "aes192-cbc", "aes128-cbc", "3des-cbc",
    ];

    /// <summary>Die MACs, die nur auf Verlangen angeboten werden.</summary>
    public static IReadOnlyList<string> MacsAltlasten { get; } =
    [
        "hmac-sha1-etm@openssh.com", "hmac-sha1", "hmac-sha1-96",
    ];

    /// <summary>Unverschlüsselt; die Pakete liegen offen (<c>none</c>).</summary>
    private sealed class KeineChiffre : IPaketChiffre
    {
        /// <summary>
        /// Vorlauf 4 means only the clear length field has to be read before the rest of the
        /// packet.
        /// </summary>
        public int Block => 8;
        public int Tag => 0;
        public bool LaengeAusserhalb => false;
        public int Vorlauf => 4;
        public void Verschluessele(uint sequenz, Span<byte> paket, Span<byte> tag) { }

        public uint LiesLaenge(uint sequenz, Span<byte> vorlauf) =>
            BinaryPrimitives.ReadUInt32BigEndian(vorlauf);

        /// <summary>
        /// With Tag 0 there is nothing to verify, so every packet is accepted.
        /// </summary>
        public bool Entschluessele(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag) => true;
        public void Dispose() { }
    }

    /// <summary>
    /// chacha20-poly1305@openssh.com: Schlüssel aus 64 Bytes; die Länge wird gesondert
    /// verschlüsselt.
    /// </summary>
    private sealed class ChaChaChiffre(ReadOnlySpan<byte> schluessel) : IPaketChiffre
    {
        /// <summary>
        /// Erzeuge passes exactly the 64 bytes this construction takes.
        /// </summary>
        private readonly ChaCha20Poly1305OpenSsh _chiffre = new(schluessel);

        public int Block => 8;
        public int Tag => 16;
        public bool LaengeAusserhalb => true;
        public int Vorlauf => 4;

        public void Verschluessele(uint sequenz, Span<byte> paket, Span<byte> tag) =>
            _chiffre.VerschluesseleAnOrt(sequenz, paket, tag);

        public uint LiesLaenge(uint sequenz, Span<byte> vorlauf) =>
            _chiffre.EntschluesseleLaenge(sequenz, vorlauf);

        public bool Entschluessele(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag) =>
            _chiffre.TryEntschluesseleAnOrt(sequenz, paket, tag);

        public void Dispose() => _chiffre.Dispose();
    }

    /// <summary>
    /// AES-GCM@openssh.com: das Paket wird verschlüsselt, die Länge bleibt im Klartext und
    /// geht als zugehörige Daten ein; die letzten 8 Bytes der Nonce werden nach jedem Paket
    /// um eins erhöht.
    /// </summary>
    private sealed class GcmChiffre : IPaketChiffre
    {
        private readonly AesGcm _gcm;
        private readonly byte[] _nonce;

        public GcmChiffre(ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> iv)
        {
            // The second argument fixes the tag size at 16 bytes, matching Tag below.
            _gcm = new AesGcm(schluessel, 16);
            // Copied because Weiter changes the nonce after every packet.
            _nonce = iv.ToArray();
        }

        public int Block => 16;
        public int Tag => 16;
        public bool LaengeAusserhalb => true;
        public int Vorlauf => 4;

        public void Verschluessele(uint sequenz, Span<byte> paket, Span<byte> tag)
        {
            // The clear length in bytes 0 to 3 is only authenticated as associated data, and
            // everything after it is encrypted in place. The sequence argument goes unused because
            // the nonce counter tracks the position.
            _gcm.Encrypt(_nonce, paket[4..], paket[4..], tag, paket[..4]);
            Weiter();
        }

        /// <summary>
        /// The length is read in clear. A forged length still fails the tag check later, because it
        /// is part of the associated data.
        /// </summary>
        public uint LiesLaenge(uint sequenz, Span<byte> vorlauf) =>
            BinaryPrimitives.ReadUInt32BigEndian(vorlauf);

        public bool Entschluessele(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag)
        {
            // A wrong tag leaves the packet undecrypted and the nonce unchanged, and it is
            // reported as false rather than as an exception.
            try
            {
                _gcm.Decrypt(_nonce, paket[4..], tag, paket[4..], paket[..4]);
            }
            catch (AuthenticationTagMismatchException)
            {
                return false;
            }

            // Advancing only after success keeps the nonce in step with the sender, whose counter
            // moves once per packet.
            Weiter();
            return true;
        }

        public void Dispose()
        {
            _gcm.Dispose();
            CryptographicOperations.ZeroMemory(_nonce);
        }

        private void Weiter()
        {
            // Bytes 4 to 11 act as a big-endian 64-bit counter and the first 4 stay fixed, so a
            // nonce ending 00 00 00 FF continues with 00 00 01 00.
            BinaryPrimitives.WriteUInt64BigEndian(_nonce.AsSpan(4),
                BinaryPrimitives.ReadUInt64BigEndian(_nonce.AsSpan(4)) + 1);
        }
    }

    /// <summary>
    /// Eine Blockchiffre (CTR per <see cref="AesCtr"/>, CBC per <see cref="SymmetricAlgorithm"/>)
    /// mit einem HMAC (MAC-then-encrypt nach RFC 4253 §6.4 bzw. encrypt-then-MAC). Ver- und
    /// Entschlüsselung werden getrennt gehalten, denn der CBC-Betrieb ist zustandsbehaftet.
    /// </summary>
    private sealed class BlockHmacChiffre : IPaketChiffre
    {
        /// <summary>
        /// Exactly one of _ctr and _cbc is set, chosen by the -ctr suffix.
        /// </summary>
        private readonly AesCtr? _ctr;
        private readonly SymmetricAlgorithm? _cbc;
        private readonly byte[] _iv;
        /// <summary>
        /// Created on first use and then kept, so CBC chaining carries on from packet to packet
        /// rather than restarting at _iv.
        /// </summary>
        private ICryptoTransform? _verschluesseler;
        private ICryptoTransform? _entschluesseler;
        private readonly int _block;
        private readonly IncrementalHash _hmac;
        private readonly bool _etm;
        /// <summary>
        /// Holds a full-length HMAC result when the target span is shorter than the hash, or when a
        /// received tag must be compared.
        /// </summary>
        private readonly byte[] _ergebnis;
        private readonly int _tag;
        private byte[] _ausgabe = [];
        private byte[] _arbeit = [];

        public BlockHmacChiffre(
            string chiffre, ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> iv, string mac,
            ReadOnlySpan<byte> macSchluessel, int tag)
        {
            if (chiffre.EndsWith("-ctr", StringComparison.Ordinal))
            {
                _ctr = new AesCtr(schluessel, iv);
            }
            else
            {
                _cbc = chiffre == "3des-cbc" ? TripleDES.Create() : Aes.Create();
                _cbc.Key = schluessel.ToArray();
            }

            _iv = iv.ToArray();
            // The block size equals the IV length: 16 for AES and 8 for 3des-cbc.
            _block = _iv.Length;
            _etm = mac.EndsWith("-etm@openssh.com", StringComparison.Ordinal);
            // Names without a sha2 prefix, meaning the hmac-sha1 variants, fall back to SHA-1.
            HashAlgorithmName algorithmus = mac.StartsWith("hmac-sha2-512", StringComparison.Ordinal)
                ? HashAlgorithmName.SHA512
                : mac.StartsWith("hmac-sha2-256", StringComparison.Ordinal)
                ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
            _hmac = IncrementalHash.CreateHMAC(algorithmus, macSchluessel);
            // Full hash size, for example 20 bytes for SHA-1, even though hmac-sha1-96 keeps only
            // 12 of them as the tag.
            _ergebnis = new byte[_hmac.HashLengthInBytes];
            _tag = tag;
        }

        public int Block => _block;
        public int Tag => _tag;
        public bool LaengeAusserhalb => _etm;
        /// <summary>
        /// Without encrypt-then-MAC the length sits inside the first encrypted block, so a whole
        /// block must be read and decrypted before the length is known.
        /// </summary>
        public int Vorlauf => _etm ? 4 : _block;

        public void Verschluessele(uint sequenz, Span<byte> paket, Span<byte> tag)
        {
            if (_etm)
            {
                // Encrypt-then-MAC: the length stays clear, and the MAC covers the clear length
                // plus the ciphertext.
                Verschluessele(paket[4..]);
                Mac(sequenz, paket, tag);
            }
            else
            {
                // MAC-then-encrypt: the MAC is taken over the plaintext, and then the whole
                // packet, length included, is encrypted.
                Mac(sequenz, paket, tag);
                Verschluessele(paket);
            }
        }

        public uint LiesLaenge(uint sequenz, Span<byte> vorlauf)
        {
            // Decrypts the first block in place. Entschluessele later resumes after these Vorlauf
            // bytes, so they are never decrypted twice.
            if (!_etm) Entschluessele(vorlauf);
            return BinaryPrimitives.ReadUInt32BigEndian(vorlauf);
        }

        public bool Entschluessele(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag)
        {
            if (_etm)
            {
                // The tag is checked before decryption, so a forged packet is never decrypted.
                // Only the first _tag bytes are compared, in constant time.
                Mac(sequenz, paket, _ergebnis);
                if (!CryptographicOperations.FixedTimeEquals(_ergebnis.AsSpan(0, _tag), tag)) return false;
                Entschluessele(paket[4..]);
            }
            else
            {
                // Only the part after the block that LiesLaenge already decrypted is processed,
                // and then the MAC is computed over the plaintext.
                Entschluessele(paket[Vorlauf..]);
                Mac(sequenz, paket, _ergebnis);
                return CryptographicOperations.FixedTimeEquals(_ergebnis.AsSpan(0, _tag), tag);
            }

            return true;
        }

        public void Dispose()
        {
            _ctr?.Dispose();
            _verschluesseler?.Dispose();
            _entschluesseler?.Dispose();
            _cbc?.Dispose();
            _hmac.Dispose();
            CryptographicOperations.ZeroMemory(_iv);
            CryptographicOperations.ZeroMemory(_arbeit);
            CryptographicOperations.ZeroMemory(_ausgabe);
        }

        private void Verschluessele(Span<byte> daten)
        {
            if (_ctr is { } ctr)
            {
                ctr.Transformiere(daten, daten);
            }
            else
            {
                if (daten.IsEmpty) return;
                _verschluesseler ??= Kette(verschluesseln: true);
                Transformiere(_verschluesseler, daten);
            }
        }

        private void Entschluessele(Span<byte> daten)
        {
            if (_ctr is { } ctr)
            {
                ctr.Transformiere(daten, daten);
            }
            else
            {
                // A packet that fits entirely in the block already decrypted leaves an empty span
                // here, and the CBC transform is not called for it.
                if (daten.IsEmpty) return;
                _entschluesseler ??= Kette(verschluesseln: false);
                Transformiere(_entschluesseler, daten);
            }
        }

        private ICryptoTransform Kette(bool verschluesseln)
        {
            // With no padding, every input must be whole blocks; Paketschicht guarantees this by
            // padding packets to a block multiple.
            _cbc!.Mode = CipherMode.CBC;
            _cbc.Padding = PaddingMode.None;
            // Both transforms start from the same initial IV, so each of them runs its own chain.
            return verschluesseln
                ? _cbc.CreateEncryptor(_cbc.Key, _iv)
                : _cbc.CreateDecryptor(_cbc.Key, _iv);
        }

        private void Transformiere(ICryptoTransform kette, Span<byte> daten)
        {
            if (_arbeit.Length < daten.Length)
            {
                CryptographicOperations.ZeroMemory(_arbeit);
                CryptographicOperations.ZeroMemory(_ausgabe);
                // Grows to at least 64 KiB so that most packets reuse the buffers. The old
                // contents are zeroed first because they may hold plaintext.
                _arbeit = new byte[Math.Max(daten.Length, 65536)];
                _ausgabe = new byte[_arbeit.Length];
            }

            daten.CopyTo(_arbeit);
            // A short count from TransformBlock is treated as an error rather than silently
            // dropping bytes.
            int geschrieben = kette.TransformBlock(_arbeit, 0, daten.Length, _ausgabe, 0);
            if (geschrieben != daten.Length) throw new CryptographicException(
                "CBC-Transformation unvollständig.");
            _ausgabe.AsSpan(0, geschrieben).CopyTo(daten);
        }

        private void Mac(uint sequenz, ReadOnlySpan<byte> paket, Span<byte> ziel)
        {
            // Per RFC 4253 §6.4, the MAC input is the 32-bit big-endian sequence number followed
            // by the packet.
            Span<byte> nr = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(nr, sequenz);
            _hmac.AppendData(nr);
            _hmac.AppendData(paket);
            // A target of full size receives the hash directly. A shorter one, such as the 12-byte
            // hmac-sha1-96 tag, receives only the leading bytes.
            if (ziel.Length >= _ergebnis.Length)
            {
                _hmac.GetHashAndReset(ziel);
            }
            else
            {
                _hmac.GetHashAndReset(_ergebnis);
                _ergebnis.AsSpan(0, ziel.Length).CopyTo(ziel);
            }
        }
    }
}
