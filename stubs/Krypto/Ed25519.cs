// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: Ed25519 (RFC 8032), die Arbeit erledigt BouncyCastle.
using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032;

namespace Wellavik.Global.Krypto;

/// <summary>
/// Ed25519-Signaturen nach RFC 8032 (reines Ed25519, ohne Kontext und ohne Vorab-Hash).
/// Saat und Punkt haben je 32 Bytes, die Signatur 64 Bytes.
/// </summary>
public static class Ed25519
{
    /// <summary>
    /// Prüft <paramref name="signatur"/> über <paramref name="daten"/> gegen den öffentlichen
    /// Punkt <paramref name="punkt"/>. Falsche Längen, ungültige Punkte und falsche Signaturen
    /// ergeben <see langword="false"/>, nie eine Ausnahme.
    /// </summary>
    public static bool Pruefe(ReadOnlySpan<byte> punkt, ReadOnlySpan<byte> daten, ReadOnlySpan<byte> signatur)
    {
        if (punkt.Length != Rfc8032.Ed25519.PublicKeySize || signatur.Length != Rfc8032.Ed25519.SignatureSize)
        {
            return false;
        }

        try
        {
            return Rfc8032.Ed25519.Verify(signatur, punkt, daten);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Berechnet aus der 32-Byte-Saat den öffentlichen Punkt (32 Bytes).</summary>
    public static void OeffentlicherSchluessel(ReadOnlySpan<byte> saat, Span<byte> punkt)
    {
        Laengen.Pruefe(saat.Length, Rfc8032.Ed25519.SecretKeySize, nameof(saat));
        Laengen.Pruefe(punkt.Length, Rfc8032.Ed25519.PublicKeySize, nameof(punkt));
        Rfc8032.Ed25519.GeneratePublicKey(saat, punkt);
    }

    /// <summary>Signiert <paramref name="daten"/> mit der 32-Byte-Saat; die Signatur hat 64 Bytes.</summary>
    public static void Signiere(ReadOnlySpan<byte> saat, ReadOnlySpan<byte> daten, Span<byte> signatur)
    {
        Laengen.Pruefe(saat.Length, Rfc8032.Ed25519.SecretKeySize, nameof(saat));
        Laengen.Pruefe(signatur.Length, Rfc8032.Ed25519.SignatureSize, nameof(signatur));
        Rfc8032.Ed25519.Sign(saat, daten, signatur);
    }
}
