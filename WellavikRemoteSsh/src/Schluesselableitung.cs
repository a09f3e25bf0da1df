using System.Security.Cryptography;

namespace Wellavik.Remote.Ssh;

/// <summary>Die Ableitung der Schlüssel aus dem Schlüsseltausch (RFC 4253 §7.2).</summary>
public static class Schluesselableitung
{
    /// <summary>
    /// Füllt <paramref name="ziel"/> mit HASH(K || H || Buchstabe || Sitzungskennung), verlängert
    /// um HASH(K || H || bisher), bis die verlangte Länge erreicht ist.
    /// </summary>
    /// <param name="kMpint">Das gemeinsame Geheimnis K, fertig kodiert (mpint oder string).</param>
    public static void Ableite(HashAlgorithmName hash, ReadOnlySpan<byte> kMpint, ReadOnlySpan<byte> h,
        byte buchstabe, ReadOnlySpan<byte> sitzungsId, Span<byte> ziel)
    {
        using IncrementalHash rechner = IncrementalHash.CreateHash(hash);
        rechner.AppendData(kMpint);
        rechner.AppendData(h);
        rechner.AppendData([buchstabe]);
        rechner.AppendData(sitzungsId);
        byte[] bisher = rechner.GetHashAndReset();
        while (bisher.Length < ziel.Length)
        {
            rechner.AppendData(kMpint);
            rechner.AppendData(h);
            rechner.AppendData(bisher);
            bisher = [.. bisher, .. rechner.GetHashAndReset()];
        }
        bisher.AsSpan(0, ziel.Length).CopyTo(ziel);
        CryptographicOperations.ZeroMemory(bisher);
    }
}
