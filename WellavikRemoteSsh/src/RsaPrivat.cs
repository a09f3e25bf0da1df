/*
 * Holds an RSA private key in a library RSA object together with its SSH public key. Keys arrive
 * either as full RSAParameters through AusParametern or as the five numbers OpenSSH stores through
 * AusZahlen. AusZahlen checks p·q = n, derives the CRT values and then calls AusParametern.
 * Temporary private byte arrays are wiped once used, and signing uses PKCS#1 v1.5 with a hash
 * chosen from the SSH algorithm name.
 */
using System.Numerics;
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Ein privater RSA-Schlüssel für die OpenSSH-Schlüsselsignaturen.</summary>
public sealed class RsaPrivat : PrivaterSchluessel
{
    /// <summary>
    /// Owned by this instance and disposed in Dispose.
    /// </summary>
    private readonly RSA _rsa;

    private RsaPrivat(RSA rsa, RsaSchluessel oeffentlich, string kommentar)
        : base(oeffentlich, kommentar) => _rsa = rsa;

    /// <summary>Die Parameter des privaten Schlüssels (<see cref="RSAParameters"/>).</summary>
    public RSAParameters ExportiereParameter() => _rsa.ExportParameters(true);

    /// <summary>Baut den Schlüssel aus seinen RSA-Parametern; die Bibliothek prüft sie selbst.</summary>
    public static RsaPrivat AusParametern(RSAParameters parameter, string kommentar = "")
    {
        var rsa = RSA.Create();
        try
        {
            // A failed import disposes the half-built object before wrapping the error in
            // ProtokollException.
            rsa.ImportParameters(parameter);
        }
        catch (CryptographicException ex)
        {
            rsa.Dispose();
            throw new ProtokollException("RSA-Schlüssel ist ungültig.", ex);
        }
        return new RsaPrivat(rsa, RsaSchluessel.AusParametern(parameter.Exponent!, parameter.Modulus!), kommentar);
    }

    /// <summary>
    /// Baut den Schlüssel aus den im OpenSSH-Format genannten Zahlen; die aus ihnen fehlenden
    /// Werte <c>dmp1</c>, <c>dmq1</c> und <c>iqmp</c> werden ergänzt.
    /// </summary>
    public static RsaPrivat AusZahlen(
        ReadOnlySpan<byte> n, ReadOnlySpan<byte> e, ReadOnlySpan<byte> d,
        ReadOnlySpan<byte> p, ReadOnlySpan<byte> q, string kommentar = "")
    {
        // Inputs are read as unsigned big-endian, so a leading zero sign byte does not change the
        // value.
        var modul = Zahl(n);
        var hoch = Zahl(d);
        var primA = Zahl(p);
        var primB = Zahl(q);
        // Rejects inputs whose factors do not multiply to n, or where a factor is 0 or 1; for
        // example, p = 3 and q = 11 pass only with n = 33.
        if (primA * primB != modul || primA <= 1 || primB <= 1)
        {
            throw new ProtokollException("RSA-Schlüssel: p · q ergibt nicht n.");
        }
        var laenge = n.Length;
        // RSAParameters needs D as long as the modulus and the CRT values at half that length,
        // rounded up: a 256-byte modulus gives 128, a 257-byte one gives 129.
        var paarLaenge = (laenge + 1) / 2;
        // DP and DQ reduce d modulo p−1 and q−1. InverseQ is q^(p−2) mod p, which by Fermat's
        // little theorem is the inverse of q modulo p when p is prime; for example, p = 3 and q =
        // 11 give 2, and 2·11 = 22 ≡ 1 mod 3.
        var parameter = new RSAParameters
        {
            Modulus = n.ToArray(),
            Exponent = e.ToArray(),
            D = Fest(hoch, laenge),
            P = Fest(primA, paarLaenge),
            Q = Fest(primB, paarLaenge),
            DP = Fest(hoch % (primA - 1), paarLaenge),
            DQ = Fest(hoch % (primB - 1), paarLaenge),
            InverseQ = Fest(BigInteger.ModPow(primB, primA - 2, primA), paarLaenge),
        };
        try
        {
            return AusParametern(parameter, kommentar);
        }
        finally
        {
            // The private arrays are wiped whether the import succeeds or throws.
            CryptographicOperations.ZeroMemory(parameter.D!);
            CryptographicOperations.ZeroMemory(parameter.P!);
            CryptographicOperations.ZeroMemory(parameter.Q!);
            CryptographicOperations.ZeroMemory(parameter.DP!);
            CryptographicOperations.ZeroMemory(parameter.DQ!);
            CryptographicOperations.ZeroMemory(parameter.InverseQ!);
        }
    }

    /// <inheritdoc />
    public override void SchreibeOpenSshPrivat(SshSchreiber schreiber)
    {
        ArgumentNullException.ThrowIfNull(schreiber);
        var parameter = _rsa.ExportParameters(true);
        // The order n, e, d, iqmp, p, q is the OpenSSH private RSA layout; the exported D, P and Q
        // copies are wiped afterwards.
        schreiber.Text("ssh-rsa");
        schreiber.MpintVorzeichenlos(parameter.Modulus!);
        schreiber.MpintVorzeichenlos(parameter.Exponent!);
        schreiber.MpintVorzeichenlos(parameter.D!);
        schreiber.MpintVorzeichenlos(parameter.InverseQ!);
        schreiber.MpintVorzeichenlos(parameter.P!);
        schreiber.MpintVorzeichenlos(parameter.Q!);
        CryptographicOperations.ZeroMemory(parameter.D!);
        CryptographicOperations.ZeroMemory(parameter.P!);
        CryptographicOperations.ZeroMemory(parameter.Q!);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing) => _rsa.Dispose();

    /// <summary>
    /// HashZu maps the algorithm name to the hash, and daten is copied to an array for SignData.
    /// </summary>
    private protected override byte[] SigniereRoh(string algorithmus, ReadOnlySpan<byte> daten)
        => _rsa.SignData(daten.ToArray(), RsaSchluessel.HashZu(algorithmus), RSASignaturePadding.Pkcs1);

    private static BigInteger Zahl(ReadOnlySpan<byte> wert) => new(wert, isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// Left-pads with zeros to laenge and wipes the temporary array; for example, 0x01FF at laenge
    /// 4 becomes 00 00 01 FF, while a value needing more than laenge bytes throws
    /// ProtokollException.
    /// </summary>
    private static byte[] Fest(BigInteger wert, int laenge)
    {
        var bytes = wert.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (bytes.Length > laenge)
        {
            throw new ProtokollException("RSA-Wert länger als erwartet.");
        }
        var ergebnis = new byte[laenge];
        bytes.CopyTo(ergebnis, laenge - bytes.Length);
        CryptographicOperations.ZeroMemory(bytes);
        return ergebnis;
    }
}
