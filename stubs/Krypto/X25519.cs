// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: X25519 (RFC 7748), die Arbeit erledigt BouncyCastle.
using Rfc7748 = Org.BouncyCastle.Math.EC.Rfc7748;

namespace Wellavik.Global.Krypto;

/// <summary>
/// Der Diffie-Hellman-Austausch X25519 nach RFC 7748; Skalar, Punkt und Geheimnis haben je 32 Bytes.
/// </summary>
public static class X25519
{
    /// <summary>Berechnet den öffentlichen Punkt zum privaten Skalar (das Klemmen erledigt X25519 selbst).</summary>
    public static void OeffentlicherSchluessel(ReadOnlySpan<byte> privat, Span<byte> oeffentlich)
    {
        Laengen.Pruefe(privat.Length, Rfc7748.X25519.PointSize, nameof(privat));
        Laengen.Pruefe(oeffentlich.Length, Rfc7748.X25519.PointSize, nameof(oeffentlich));
        Rfc7748.X25519.ScalarMultBase(privat, oeffentlich);
    }

    /// <summary>
    /// Berechnet das gemeinsame Geheimnis mit dem Punkt der Gegenseite. Liefert
    /// <see langword="false"/>, wenn das Ergebnis nur aus Nullen besteht (Punkt kleiner Ordnung).
    /// </summary>
    public static bool TryGemeinsamesGeheimnis(ReadOnlySpan<byte> privat, ReadOnlySpan<byte> punkt, Span<byte> geheimnis)
    {
        Laengen.Pruefe(privat.Length, Rfc7748.X25519.PointSize, nameof(privat));
        Laengen.Pruefe(punkt.Length, Rfc7748.X25519.PointSize, nameof(punkt));
        Laengen.Pruefe(geheimnis.Length, Rfc7748.X25519.PointSize, nameof(geheimnis));
        return Rfc7748.X25519.CalculateAgreement(privat, punkt, geheimnis);
    }
}
