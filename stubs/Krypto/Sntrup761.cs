// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: Streamlined NTRU Prime sntrup761, die Arbeit erledigt BouncyCastle.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pqc.Crypto.NtruPrime;
using Org.BouncyCastle.Security;

namespace Wellavik.Global.Krypto;

/// <summary>
/// Der KEM sntrup761 (NTRU Prime, 3. Runde) in den Byte-Kodierungen der Referenz, wie sie
/// sntrup761x25519-sha512@openssh.com verwendet: öffentlicher Schlüssel 1158 Bytes, privater
/// Schlüssel 1763 Bytes, Kapsel 1039 Bytes, gemeinsames Geheimnis 32 Bytes.
/// </summary>
public static class Sntrup761
{
    private const int OeffentlichLaenge = 1158;
    private const int PrivatLaenge = 1763;
    private const int KapselLaenge = 1039;
    private const int GeheimnisLaenge = 32;

    /// <summary>
    /// Erzeugt ein frisches Schlüsselpaar: den öffentlichen Schlüssel (1158 Bytes) nach
    /// <paramref name="oeffentlich"/>, den privaten (1763 Bytes) nach <paramref name="privat"/>.
    /// </summary>
    public static void ErzeugeSchluessel(Span<byte> oeffentlich, Span<byte> privat)
    {
        Laengen.Pruefe(oeffentlich.Length, OeffentlichLaenge, nameof(oeffentlich));
        Laengen.Pruefe(privat.Length, PrivatLaenge, nameof(privat));

        var erzeuger = new SNtruPrimeKeyPairGenerator();
        erzeuger.Init(new SNtruPrimeKeyGenerationParameters(new SecureRandom(), SNtruPrimeParameters.sntrup761));
        AsymmetricCipherKeyPair paar = erzeuger.GenerateKeyPair();
        byte[] pk = ((SNtruPrimePublicKeyParameters)paar.Public).GetEncoded();
        byte[] sk = ((SNtruPrimePrivateKeyParameters)paar.Private).GetEncoded();
        try
        {
            if (pk.Length != OeffentlichLaenge || sk.Length != PrivatLaenge)
            {
                throw new CryptographicException("sntrup761: unerwartete Schlüssellänge von BouncyCastle.");
            }

            pk.CopyTo(oeffentlich);
            sk.CopyTo(privat);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sk);
        }
    }

    /// <summary>
    /// Entkapselt <paramref name="kapsel"/> (1039 Bytes) mit dem privaten Schlüssel (1763 Bytes)
    /// und schreibt das gemeinsame Geheimnis (32 Bytes) nach <paramref name="geheimnis"/>.
    /// </summary>
    public static void Entkapsle(ReadOnlySpan<byte> privat, ReadOnlySpan<byte> kapsel, Span<byte> geheimnis)
    {
        Laengen.Pruefe(privat.Length, PrivatLaenge, nameof(privat));
        Laengen.Pruefe(kapsel.Length, KapselLaenge, nameof(kapsel));
        Laengen.Pruefe(geheimnis.Length, GeheimnisLaenge, nameof(geheimnis));

        byte[] sk = privat.ToArray();
        byte[]? ss = null;
        try
        {
            var entkapsler = new SNtruPrimeKemExtractor(
                new SNtruPrimePrivateKeyParameters(SNtruPrimeParameters.sntrup761, sk));
            ss = entkapsler.ExtractSecret(kapsel.ToArray());
            if (ss.Length != GeheimnisLaenge)
            {
                throw new CryptographicException("sntrup761: unerwartete Geheimnislänge von BouncyCastle.");
            }

            ss.CopyTo(geheimnis);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sk);
            if (ss is not null)
            {
                CryptographicOperations.ZeroMemory(ss);
            }
        }
    }
}
