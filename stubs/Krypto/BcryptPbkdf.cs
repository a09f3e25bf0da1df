// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: bcrypt_pbkdf von OpenBSD. Kein verfügbares Paket bietet es an, daher steht es hier samt
// eigenem Blowfish; SHA-512 liefert System.Security.Cryptography.
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Wellavik.Global.Krypto;

/// <summary>
/// Die Schlüsselableitung bcrypt_pbkdf von OpenBSD, mit der OpenSSH die privaten Schlüssel
/// im Format openssh-key-v1 verschlüsselt (KDF „bcrypt“). Jeder Block ist bcrypt_hash: ein
/// Eksblowfish-Aufbau über die SHA-512-Werte von Kennwort und Salz, dann 64-mal Blowfish über
/// „OxychromaticBlowfishSwatDynamite“. Die Ausgabebytes werden wie im Original über die Blöcke
/// verschränkt.
/// </summary>
public static class BcryptPbkdf
{
    /// <summary>Länge eines bcrypt_hash-Blocks in Bytes.</summary>
    private const int HashLaenge = 32;

    /// <summary>Der feste Klartext von bcrypt_hash, 8 Wörter zu 32 Bit.</summary>
    private static readonly byte[] Klartext = "OxychromaticBlowfishSwatDynamite"u8.ToArray();

    /// <summary>
    /// Die Anfangswerte von Blowfish: P-Feld (18 Wörter) und die vier S-Boxen (je 256 Wörter),
    /// die Nachkommastellen von π in Hexadezimaldarstellung. Sie werden beim ersten Gebrauch
    /// berechnet statt als Tabelle abgelegt.
    /// </summary>
    private static readonly Lazy<uint[]> Pi = new(BerechnePi);

    /// <summary>
    /// Leitet <paramref name="ausgabe"/> (1 bis 1024 Bytes) aus <paramref name="kennwort"/> und
    /// <paramref name="salz"/> mit <paramref name="runden"/> Runden (mindestens 1) ab.
    /// </summary>
    public static void Ableite(ReadOnlySpan<byte> kennwort, ReadOnlySpan<byte> salz, int runden, Span<byte> ausgabe)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(runden, 1);
        if (ausgabe.IsEmpty || ausgabe.Length > HashLaenge * HashLaenge)
        {
            throw new ArgumentException("bcrypt_pbkdf liefert 1 bis 1024 Bytes.", nameof(ausgabe));
        }

        // Wie im Original: die Ausgabebytes werden reihum auf die Blöcke verteilt.
        int schritt = (ausgabe.Length + HashLaenge - 1) / HashLaenge;
        int anzahl = (ausgabe.Length + schritt - 1) / schritt;

        var zustand = new Blowfish();
        byte[] kennwortHash = SHA512.HashData(kennwort);
        byte[] salzZaehler = new byte[salz.Length + 4];
        salz.CopyTo(salzZaehler);
        byte[] salzHash = new byte[64];
        byte[] zwischen = new byte[HashLaenge];
        byte[] ergebnis = new byte[HashLaenge];
        try
        {
            int rest = ausgabe.Length;
            for (int zaehler = 1; rest > 0; zaehler++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(salzZaehler.AsSpan(salz.Length), (uint)zaehler);
                SHA512.HashData(salzZaehler, salzHash);
                BcryptHash(zustand, kennwortHash, salzHash, zwischen);
                zwischen.CopyTo(ergebnis, 0);

                for (int runde = 1; runde < runden; runde++)
                {
                    SHA512.HashData(zwischen, salzHash);
                    BcryptHash(zustand, kennwortHash, salzHash, zwischen);
                    for (int i = 0; i < HashLaenge; i++)
                    {
                        ergebnis[i] ^= zwischen[i];
                    }
                }

                int menge = Math.Min(anzahl, rest);
                int gesetzt;
                for (gesetzt = 0; gesetzt < menge; gesetzt++)
                {
                    int ziel = gesetzt * schritt + (zaehler - 1);
                    if (ziel >= ausgabe.Length)
                    {
                        break;
                    }

                    ausgabe[ziel] = ergebnis[gesetzt];
                }

                rest -= gesetzt;
            }
        }
        finally
        {
            zustand.Leere();
            CryptographicOperations.ZeroMemory(kennwortHash);
            CryptographicOperations.ZeroMemory(salzHash);
            CryptographicOperations.ZeroMemory(zwischen);
            CryptographicOperations.ZeroMemory(ergebnis);
        }
    }

    /// <summary>
    /// bcrypt_hash: Eksblowfish-Aufbau mit Salz- und Kennwort-Hash (je 64 Bytes), dann 64-mal
    /// Blowfish über den festen Klartext; die Wörter gehen in Little-Endian-Form in die Ausgabe.
    /// </summary>
    private static void BcryptHash(Blowfish zustand, byte[] kennwortHash, byte[] salzHash, byte[] ausgabe)
    {
        zustand.Anfang();
        zustand.Erweitere(salzHash, kennwortHash);
        for (int i = 0; i < 64; i++)
        {
            zustand.Erweitere0(salzHash);
            zustand.Erweitere0(kennwortHash);
        }

        Span<uint> daten = stackalloc uint[HashLaenge / 4];
        for (int i = 0; i < daten.Length; i++)
        {
            daten[i] = BinaryPrimitives.ReadUInt32BigEndian(Klartext.AsSpan(4 * i));
        }

        for (int i = 0; i < 64; i++)
        {
            for (int j = 0; j < daten.Length; j += 2)
            {
                zustand.Verschluessele(ref daten[j], ref daten[j + 1]);
            }
        }

        for (int i = 0; i < daten.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(ausgabe.AsSpan(4 * i), daten[i]);
        }

        daten.Clear();
    }

    /// <summary>
    /// Berechnet die ersten 1042 Wörter der Nachkommastellen von π (Machin: π = 16·arctan(1/5)
    /// − 4·arctan(1/239)) in Festkommadarstellung mit 64 Schutzbits.
    /// </summary>
    private static uint[] BerechnePi()
    {
        const int Woerter = 18 + 4 * 256;
        const int Bits = Woerter * 32;
        const int Schutz = 64;
        BigInteger eins = BigInteger.One << (Bits + Schutz);
        BigInteger pi = 16 * Arkustangens(5, eins) - 4 * Arkustangens(239, eins);
        BigInteger nachkomma = (pi - 3 * eins) >> Schutz;

        byte[] bytes = new byte[Woerter * 4];
        byte[] roh = nachkomma.ToByteArray(isUnsigned: true, isBigEndian: true);
        roh.CopyTo(bytes, bytes.Length - roh.Length);
        var woerter = new uint[Woerter];
        for (int i = 0; i < Woerter; i++)
        {
            woerter[i] = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4 * i));
        }

        return woerter;
    }

    /// <summary>arctan(1/<paramref name="x"/>) · <paramref name="eins"/> über die Taylorreihe.</summary>
    private static BigInteger Arkustangens(int x, BigInteger eins)
    {
        BigInteger quadrat = x * x;
        BigInteger potenz = eins / x;
        BigInteger summe = potenz;
        bool abziehen = true;
        for (int n = 3; !potenz.IsZero; n += 2)
        {
            potenz /= quadrat;
            summe = abziehen ? summe - potenz / n : summe + potenz / n;
            abziehen = !abziehen;
        }

        return summe;
    }

    /// <summary>
    /// Der Blowfish-Zustand (P-Feld und S-Boxen) mit den Schritten des Eksblowfish-Aufbaus. Die
    /// Verschlüsselung arbeitet über Zeiger, denn bcrypt_pbkdf ruft sie millionenfach auf.
    /// </summary>
    private sealed unsafe class Blowfish
    {
        /// <summary>P-Feld (18 Wörter) und dahinter die vier S-Boxen (je 256 Wörter), in der Reihenfolge der Anfangswerte aus π.</summary>
        private readonly uint[] _zustand = new uint[18 + 4 * 256];

        /// <summary>Setzt den Zustand auf die Anfangswerte aus π (Blowfish_initstate).</summary>
        public void Anfang()
        {
            Pi.Value.CopyTo(_zustand, 0);
        }

        /// <summary>
        /// Blowfish_expandstate: mischt <paramref name="schluessel"/> ins P-Feld und verschlüsselt
        /// dann fortlaufend, wobei vor jedem Block <paramref name="daten"/> eingemischt wird.
        /// </summary>
        public void Erweitere(byte[] daten, byte[] schluessel) => Mische(daten, schluessel);

        /// <summary>Blowfish_expand0state: wie <see cref="Erweitere"/>, aber ohne Daten.</summary>
        public void Erweitere0(byte[] schluessel) => Mische(null, schluessel);

        /// <summary>Verschlüsselt einen 64-Bit-Block (zwei Wörter) mit 16 Blowfish-Runden.</summary>
        public void Verschluessele(ref uint links, ref uint rechts)
        {
            fixed (uint* p = _zustand)
            {
                ulong block = Verschluessele(p, p + 18, links, rechts);
                links = (uint)(block >> 32);
                rechts = (uint)block;
            }
        }

        /// <summary>Überschreibt den Zustand.</summary>
        public void Leere()
        {
            Array.Clear(_zustand);
        }

        /// <summary>
        /// Gemeinsamer Kern von expandstate (mit <paramref name="daten"/>) und expand0state
        /// (<paramref name="daten"/> ist <see langword="null"/>).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void Mische(byte[]? daten, byte[] schluessel)
        {
            fixed (uint* p = _zustand)
            {
                int j = 0;
                for (int i = 0; i < 18; i++)
                {
                    p[i] ^= Wort(schluessel, ref j);
                }

                // P-Feld und S-Boxen liegen hintereinander und werden in einem Zug neu gefüllt.
                j = 0;
                uint links = 0;
                uint rechts = 0;
                for (int i = 0; i < _zustand.Length; i += 2)
                {
                    if (daten is not null)
                    {
                        links ^= Wort(daten, ref j);
                        rechts ^= Wort(daten, ref j);
                    }

                    ulong block = Verschluessele(p, p + 18, links, rechts);
                    links = (uint)(block >> 32);
                    rechts = (uint)block;
                    p[i] = links;
                    p[i + 1] = rechts;
                }
            }
        }

        /// <summary>Der Kern der Verschlüsselung; das Ergebnis trägt die linke Hälfte in den oberen 32 Bit.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong Verschluessele(uint* p, uint* s, uint l, uint r)
        {
            for (int i = 0; i < 16; i += 2)
            {
                l ^= p[i];
                r ^= F(s, l);
                r ^= p[i + 1];
                l ^= F(s, r);
            }

            l ^= p[16];
            r ^= p[17];
            return ((ulong)r << 32) | l;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static uint F(uint* s, uint x) =>
            ((s[x >> 24] + s[256 + ((x >> 16) & 0xff)]) ^ s[512 + ((x >> 8) & 0xff)]) + s[768 + (x & 0xff)];

        /// <summary>Blowfish_stream2word: die nächsten 4 Bytes (Big-Endian), zyklisch über die Daten.</summary>
        private static uint Wort(byte[] daten, ref int j)
        {
            uint wort = 0;
            for (int i = 0; i < 4; i++)
            {
                wort = (wort << 8) | daten[j];
                j = (j + 1) % daten.Length;
            }

            return wort;
        }
    }
}
