// Ersatz für die Bibliothek Wellavik.Global.Krypto des Herstellers, die nicht Teil dieses Produkts
// ist: ML-KEM-768 (FIPS 203), die Arbeit erledigt BouncyCastle.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Wellavik.Global.Krypto;

/// <summary>
/// ML-KEM-768 nach FIPS 203 in den dort festgelegten Kodierungen: Kapselungsschlüssel 1184 Bytes,
/// voller Entkapselungsschlüssel 2400 Bytes (nicht die 64-Byte-Saat), Kapsel 1088 Bytes,
/// gemeinsames Geheimnis 32 Bytes.
/// </summary>
public static class MlKem768
{
    private const int OeffentlichLaenge = 1184;
    private const int PrivatLaenge = 2400;
    private const int KapselLaenge = 1088;
    private const int GeheimnisLaenge = 32;

    /// <summary>
    /// Erzeugt ein frisches Schlüsselpaar: den Kapselungsschlüssel (1184 Bytes) nach
    /// <paramref name="oeffentlich"/>, den vollen Entkapselungsschlüssel (2400 Bytes) nach
    /// <paramref name="privat"/>.
    /// </summary>
    public static void ErzeugeSchluessel(Span<byte> oeffentlich, Span<byte> privat)
    {
        Laengen.Pruefe(oeffentlich.Length, OeffentlichLaenge, nameof(oeffentlich));
        Laengen.Pruefe(privat.Length, PrivatLaenge, nameof(privat));

        var erzeuger = new MLKemKeyPairGenerator();
        erzeuger.Init(new MLKemKeyGenerationParameters(new SecureRandom(), MLKemParameters.ml_kem_768));
        AsymmetricCipherKeyPair paar = erzeuger.GenerateKeyPair();
        var schluessel = ((MLKemPrivateKeyParameters)paar.Private)
            .WithPreferredFormat(MLKemPrivateKeyParameters.Format.EncodingOnly);
        byte[] dk = schluessel.GetEncoded();
        byte[] ek = ((MLKemPublicKeyParameters)paar.Public).GetEncoded();
        try
        {
            if (dk.Length != PrivatLaenge || ek.Length != OeffentlichLaenge)
            {
                throw new CryptographicException("ML-KEM-768: unerwartete Schlüssellänge von BouncyCastle.");
            }

            ek.CopyTo(oeffentlich);
            dk.CopyTo(privat);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dk);
        }
    }

    /// <summary>
    /// Entkapselt <paramref name="kapsel"/> (1088 Bytes) mit dem vollen Entkapselungsschlüssel
    /// (2400 Bytes) und schreibt das gemeinsame Geheimnis (32 Bytes) nach <paramref name="geheimnis"/>.
    /// </summary>
    public static void Entkapsle(ReadOnlySpan<byte> privat, ReadOnlySpan<byte> kapsel, Span<byte> geheimnis)
    {
        Laengen.Pruefe(privat.Length, PrivatLaenge, nameof(privat));
        Laengen.Pruefe(kapsel.Length, KapselLaenge, nameof(kapsel));
        Laengen.Pruefe(geheimnis.Length, GeheimnisLaenge, nameof(geheimnis));

        byte[] dk = privat.ToArray();
        try
        {
            var schluessel = MLKemPrivateKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, dk);
            var entkapsler = new MLKemDecapsulator(MLKemParameters.ml_kem_768);
            entkapsler.Init(schluessel);
            entkapsler.Decapsulate(kapsel, geheimnis);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dk);
        }
    }
}
