/*
 * Represents an ssh-rsa public key as exponent and modulus and verifies RSA signatures with it.
 * LiesRest parses the fields after the type name when OeffentlicherSchluessel.Lies dispatches
 * here. AusParametern encodes raw values into a blob and sends it through Lies, so the same checks
 * apply. PruefeRoh gets the raw signature after PruefeSignatur has matched the algorithm name
 * against _signaturalgorithmen, and HashZu maps that name to its hash.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// ssh-rsa (RFC 4253 § 6.6): Exponent und Modulus, zum abgeschlossenen Schlüssel <c>RSAParameters</c>.
/// Signaturen dürfen nach RFC 8332 auch <c>rsa-sha2-256/512</c> sein.
/// </summary>
public sealed class RsaSchluessel : OeffentlicherSchluessel
{
    private static readonly IReadOnlyList<string> _signaturalgorithmen =
        new[] { "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa" };

    private RsaSchluessel(byte[] blob, byte[] exponent, byte[] modulus) : base("ssh-rsa", blob)
    {
        Exponent = exponent;
        Modulus = modulus;
    }

    /// <summary>RSA-Exponent <c>e</c> als Big-Endian-Betrag.</summary>
    public byte[] Exponent { get; }
    /// <summary>Der Modulus <c>n</c> als Big-Endian-Betrag.</summary>
    public byte[] Modulus { get; }
    /// <summary>
    /// Example: a 256-byte modulus starting with 0x80 gives 2048 - 24 + 24 = 2048 bits. With top
    /// byte 0x7F, LeadingZeroCount is 25, giving 2047.
    /// </summary>
    public override int Bits => Modulus.Length * 8 - System.Numerics.BitOperations.LeadingZeroCount(Modulus[0]) + 24; // LeadingZeroCount zählt auf 32 Bit, 24 davon liegen vor dem Byte

    /// <summary>Baut den Schlüssel aus rohen Byteblöcken exponent/modulus — geprüft wie bei einem Blob.</summary>
    public static RsaSchluessel AusParametern(ReadOnlySpan<byte> exponent, ReadOnlySpan<byte> modulus)
    {
        var nutz = new SshSchreiber(modulus.Length + 64);
        nutz.Text("ssh-rsa");
        nutz.MpintVorzeichenlos(exponent);
        nutz.MpintVorzeichenlos(modulus);

        return (RsaSchluessel)Lies(nutz.Inhalt);
    }

    public RSA AlsRsa()
    {
        var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters { Exponent = Exponent, Modulus = Modulus });

        return rsa;
    }

    /// <summary>
    /// An unknown name throws ProtokollException, which PruefeSignatur catches and reports as
    /// false.
    /// </summary>
    public static HashAlgorithmName HashZu(string algorithmus) => algorithmus switch
    {
        "rsa-sha2-256" => HashAlgorithmName.SHA256,
        "rsa-sha2-512" => HashAlgorithmName.SHA512,
        "ssh-rsa" => HashAlgorithmName.SHA1,
        _ => throw new ProtokollException("RSA-Signaturalgorithmus „" + algorithmus + "“ unbekannt.")
    };

    internal static RsaSchluessel LiesRest(ref SshLeser leser, byte[] blob)
    {
        var exponent = leser.MpintPositiv();
        var modulus = leser.MpintPositiv();

        // The exponent must be odd, checked on the low bit of its last big-endian byte. 65537 is
        // 01 00 01 and passes; more than 8 bytes is refused.
        if (exponent.IsEmpty || modulus.IsEmpty || exponent.Length > 8 || (exponent[^1] & 0x01) == 0)
        {
            throw new ProtokollException("RSA-Schlüssel mit ungültigem Exponenten oder Modulus.");
        }

        var bits = modulus.Length * 8 - System.Numerics.BitOperations.LeadingZeroCount(modulus[0]) + 24; // LeadingZeroCount zählt auf 32 Bit, 24 davon liegen vor dem Byte
        // This uses the same formula as Bits, so a 128-byte modulus with its top bit set yields
        // exactly 1024 and is accepted.
        if (bits < MinRsaBits)
        {
            throw new ProtokollException($"RSA-Schlüssel mit {bits} Bit ist kleiner als {MinRsaBits} Bit.");
        }

        return new RsaSchluessel(blob, exponent.ToArray(), modulus.ToArray());
    }

    public override IReadOnlyList<string> Signaturalgorithmen => _signaturalgorithmen;

    private protected override bool PruefeRoh(string algorithmus, ReadOnlySpan<byte> daten, ReadOnlySpan<byte> signatur)
    {
        // Empty signatures and signatures longer than the modulus fail. Shorter ones are allowed
        // and padded below.
        if (signatur.Length > Modulus.Length || signatur.IsEmpty)
        {
            return false;
        }

        Span<byte> festeBreite = stackalloc byte[Modulus.Length];
        festeBreite.Clear();
        // Left-pads with zeros to the modulus width: a 255-byte signature under a 256-byte modulus
        // lands at offset 1.
        signatur.CopyTo(festeBreite.Slice(Modulus.Length - signatur.Length));

        // AlsRsa creates a new RSA object on every call, disposed here by using.
        using var rsa = AlsRsa();
        return rsa.VerifyData(daten, festeBreite, HashZu(algorithmus), RSASignaturePadding.Pkcs1);
    }
}
