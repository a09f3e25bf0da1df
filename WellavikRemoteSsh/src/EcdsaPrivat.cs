/*
 * Holds an ECDSA private key on one of the curves that EcdsaSchluessel.Kurve resolves, together
 * with its SSH public key. AusParametern is the entry point: it takes the curve from the SSH name,
 * creates the ECDsa object and rebuilds the uncompressed public point that
 * EcdsaSchluessel.AusPunkt expects. SigniereRoh and SchreibeOpenSshPrivat both unwrap a
 * certificate to reach the bare key, so they keep working after SetzeZertifikat.
 */
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Ein privater ECDSA-Schlüssel einer der drei NIST-Kurven.</summary>
public sealed class EcdsaPrivat : PrivaterSchluessel
{
    /// <summary>
    /// Owned by this instance and released in Dispose; every export and every signature goes
    /// through it.
    /// </summary>
    private readonly ECDsa _ecdsa;
    private readonly string _kurve;

    private EcdsaPrivat(ECDsa ecdsa, string kurve, EcdsaSchluessel oeffentlich, string kommentar)
        : base(oeffentlich, kommentar)
    {
        _ecdsa = ecdsa;
        _kurve = kurve;
    }

    /// <summary>Die Parameter des privaten Schlüssels (<see cref="ECParameters"/>).</summary>
    public ECParameters ExportiereParameter() => _ecdsa.ExportParameters(true);

    /// <summary>Der in SSH genannte Kurvenname (<c>nistp256</c>, <c>nistp384</c> oder <c>nistp521</c>).</summary>
    public string Kurve => _kurve;

    /// <summary>Baut den Schlüssel aus Kurvenname und Parametern (<see cref="ECParameters.Curve"/> wird ersetzt).</summary>
    public static EcdsaPrivat AusParametern(string kurve, ECParameters parameter, string kommentar = "")
    {
        // The tuple gives the library curve and the byte length of one coordinate; the third
        // element is not needed here.
        var (ecKurve, laenge, _) = EcdsaSchluessel.Kurve(kurve);
        // Overwriting the curve means the caller's parameter.Curve is ignored, so the SSH name
        // alone decides the curve.
        parameter.Curve = ecKurve;
        ECDsa ecdsa;
        try
        {
            ecdsa = ECDsa.Create(parameter);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            throw new ProtokollException("ECDSA-Schlüssel ist ungültig.", ex);
        }
        var q = ecdsa.ExportParameters(false).Q;
        var x = Links(q.X!, laenge);
        var y = Links(q.Y!, laenge);
        // SEC1 uncompressed form is 0x04, then X, then Y; for nistp256 that is 1 + 32 + 32 = 65
        // bytes.
        var punkt = new byte[1 + x.Length + y.Length];
        punkt[0] = 0x04;
        x.CopyTo(punkt.AsSpan(1));
        y.CopyTo(punkt.AsSpan(1 + x.Length));
        return new EcdsaPrivat(ecdsa, kurve, EcdsaSchluessel.AusPunkt(kurve, punkt), kommentar);
    }

    /// <inheritdoc />
    public override void SchreibeOpenSshPrivat(SshSchreiber schreiber)
    {
        ArgumentNullException.ThrowIfNull(schreiber);
        var parameter = _ecdsa.ExportParameters(true);
        var oeffentlich = (EcdsaSchluessel)(Oeffentlich is Zertifikat zertifikat ? zertifikat.Schluessel : Oeffentlich);
        schreiber.Text(oeffentlich.Typ);
        schreiber.Text(_kurve);
        schreiber.Text(oeffentlich.Punkt);
        // D is written as an unsigned mpint after the type, the curve name and the point, and the
        // exported copy is wiped right after.
        schreiber.MpintVorzeichenlos(parameter.D!);
        CryptographicOperations.ZeroMemory(parameter.D!);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing) => _ecdsa.Dispose();

    private protected override byte[] SigniereRoh(string algorithmus, ReadOnlySpan<byte> daten)
    {
        var oeffentlich = (EcdsaSchluessel)(Oeffentlich is Zertifikat zertifikat ? zertifikat.Schluessel : Oeffentlich);
        // The hash comes from the public key, not from algorithmus. The fixed-field format returns
        // r and s as equal-length halves (64 bytes in all on nistp256), which are then written as
        // two separate mpints.
        var verkettet = _ecdsa.SignData(daten, oeffentlich.Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var haelfte = verkettet.Length / 2;
        // The extra 16 bytes leave room beyond the raw values for the framing of the two mpints.
        var schreiber = new SshSchreiber(verkettet.Length + 16);
        schreiber.MpintVorzeichenlos(verkettet.AsSpan(0, haelfte));
        schreiber.MpintVorzeichenlos(verkettet.AsSpan(haelfte));
        return schreiber.Inhalt.ToArray();
    }

    /// <summary>
    /// Left-pads a big-endian value with zeros to laenge. A value of exactly laenge is returned
    /// unchanged, and one longer than laenge makes CopyTo throw.
    /// </summary>
    private static byte[] Links(byte[] wert, int laenge)
    {
        if (wert.Length == laenge)
        {
            return wert;
        }
        var ergebnis = new byte[laenge];
        wert.CopyTo(ergebnis, laenge - wert.Length);
        return ergebnis;
    }
}
