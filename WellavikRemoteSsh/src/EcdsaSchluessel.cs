using System.Collections.Generic;
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// ecdsa-sha2-nistp256/384/521 (RFC 5656): abgeschlossene Nistkurven, unkomprimierter Punkt (<c>04 ‖ X ‖ Y</c>).
/// Die Signatur nennt nur ihren Algorithmus (§ 3.1.2) — die Kurve folgt dem Schlüsseltyp.
/// </summary>
public sealed class EcdsaSchluessel : OeffentlicherSchluessel
{
    private readonly ECParameters _parameter;

    private EcdsaSchluessel(string typ, byte[] blob, ECParameters parameter, int feldBytes, HashAlgorithmName hash)
        : base(typ, blob)
    {
        _parameter = parameter;
        FeldBytes = feldBytes;
        Hash = hash;
        Signaturalgorithmen = new[] { typ };
    }

    /// <summary>Byte-Anzahl einer Koordinate (x bzw. y) dieses Schlüssels — 32/48/66, nicht die Bit-Breite des Körpers (521 Bit passen nicht in ein 64-Byte-Feld).</summary>
    public int FeldBytes { get; }
    /// <summary>Der zur Kurve passende Hash.</summary>
    public HashAlgorithmName Hash { get; }

    /// <summary>Der unkomprimierte Kurvenpunkt <c>04 ‖ X ‖ Y</c>, wie er im Schlüssel-Blob hinter dem Kurvennamen steht.</summary>
    public byte[] Punkt
    {
        get
        {
            // Rebuilds the 04 ‖ X ‖ Y form from the stored coordinates; for nistp256 this is 1 +
            // 32 + 32 = 65 bytes.
            byte praefix = 0x04;
            byte[] x = _parameter.Q.X!;
            byte[] y = _parameter.Q.Y!;

            int i = 0;
            byte[] ergebnis = new byte[1 + x.Length + y.Length];
            ergebnis[i] = praefix; i++;

            ReadOnlySpan<byte> koordX = new(x);
            koordX.CopyTo(ergebnis.AsSpan(i, koordX.Length));
            i += koordX.Length;

            ReadOnlySpan<byte> koordY = new(y);
            koordY.CopyTo(ergebnis.AsSpan(i, koordY.Length));
            i += koordY.Length;

            return ergebnis;
        }
    }

    /// <summary>Kurvenfeld-Bits; nicht <c>FeldBytes * 8</c>, das für P-521 falsch wäre (FeldBytes = 66, Berechnung also 528 ≠ 521).</summary>
    public override int Bits => FeldBytes == 66 ? 521 : FeldBytes * 8;

    public override IReadOnlyList<string> Signaturalgorithmen { get; }

    /// <summary>Kurve, Feldbreite in Byte und Hash zu einem der drei SSH-Kurvennamen; der Signatur-Name folgt dem Schlüsseltyp (RFC 5656 § 3.1.2), das Kurven-Feld dem SSH-String <c>curve-name</c>.</summary>    
    public static (ECCurve Kurve, int FeldBytes, HashAlgorithmName Hash) Kurve(string kurve) => kurve switch
    {
        "nistp256" => (ECCurve.NamedCurves.nistP256, 32, HashAlgorithmName.SHA256),
        "nistp384" => (ECCurve.NamedCurves.nistP384, 48, HashAlgorithmName.SHA384),
        "nistp521" => (ECCurve.NamedCurves.nistP521, 66, HashAlgorithmName.SHA512),
        _ => throw new ProtokollException($"ECDSA-Kurve „{kurve}“ wird nicht unterstützt.")
    };

    /// <summary>Baut den Schlüssel aus Kurvenname und seinem unkomprimierten Punkt — Kurve und Feldlänge wie bei einem Blob geprüft.</summary>
    public static EcdsaSchluessel AusPunkt(string kurve, ReadOnlySpan<byte> punkt)
    {
        // Goes through Lies so that curve name, point length and on-curve test match blob parsing
        // exactly.
        var nutz = new SshSchreiber(160);
        nutz.Text("ecdsa-sha2-" + kurve);
        nutz.Text(kurve);
        nutz.Text(punkt);

        return (EcdsaSchluessel)Lies(nutz.Inhalt);
    }

    /// <summary>Erzeugt ein neues Schlüsselobjekt aus den Kurven-Parametern — freigeben muss es der Aufrufer.</summary>
    public ECDsa AlsEcdsa() => ECDsa.Create(_parameter);

    internal static EcdsaSchluessel LiesRest(string typ, ref SshLeser leser, byte[] blob)
    {
        var kurve = leser.TextAscii();
        // The curve field must repeat the type suffix; "ecdsa-sha2-nistp256" with curve "nistp384"
        // is rejected.
        if ("ecdsa-sha2-" + kurve != typ)
        {
            throw new ProtokollException("ECDSA-Kurve passt nicht zum Schlüsseltyp.");
        }

        var (namedKurve, feldBytes, hash) = Kurve(kurve);

        var punkt = leser.Text();
        ECParameters parameter = PunktZuParametern(namedKurve, feldBytes, punkt);

        // Creating the key object is used only as a validation: a point not on the curve fails
        // here, while reading, not later during a signature check.
        try
        {
            using var testObjekt = ECDsa.Create(parameter);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            throw new ProtokollException("ECDSA-Punkt liegt nicht auf der Kurve.", ex);
        }

        return new EcdsaSchluessel(typ, blob, parameter, feldBytes, hash);
    }

    internal static ECParameters PunktZuParametern(ECCurve kurve, int feldBytes, ReadOnlySpan<byte> punkt)
    {
        // Only the uncompressed form is accepted; for nistp521 the point must be 1 + 2·66 = 133
        // bytes, starting with 0x04.
        if (punkt.Length != 1 + 2 * feldBytes || punkt[0] != 0x04)
        {
            throw new ProtokollException("ECDSA-Punkt ist nicht unkomprimiert oder hat die falsche Länge.");
        }

        return new ECParameters
        {
            Curve = kurve,
            Q = new ECPoint
            {
                X = punkt.Slice(1, feldBytes).ToArray(),
                Y = punkt.Slice(1 + feldBytes, feldBytes).ToArray()
            }
        };
    }

    private protected override bool PruefeRoh(string algorithmus, ReadOnlySpan<byte> daten, ReadOnlySpan<byte> signatur)
    {
        var leser = new SshLeser(signatur);
        var r = leser.MpintPositiv();
        var s = leser.MpintPositiv();
        // r and s come as SSH mpints; each must be non-zero and fit one field width, or the
        // fixed-width copy below would overflow.
        if (!leser.IstAmEnde || r.Length > FeldBytes || s.Length > FeldBytes || r.IsEmpty || s.IsEmpty)
        {
            return false; // überzählige Bytes oder unpassende Längen
        }

        // The verifier expects R ‖ S each left-padded to FeldBytes; e.g. a 31-byte r on P-256 gets
        // one leading zero byte.
        Span<byte> raw = stackalloc byte[2 * FeldBytes];
        raw.Clear();
        var abstandVorn = FeldBytes - r.Length;
        // The slice has exactly r.Length bytes, so r ends at FeldBytes and s is right-aligned in
        // the second half.
        r.CopyTo(raw.Slice(abstandVorn, FeldBytes - abstandVorn));
        s.CopyTo(raw.Slice(2 * FeldBytes - s.Length));

        using var ecdsa = ECDsa.Create(_parameter);
        return ecdsa.VerifyData(daten, raw, Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);     // R ‖ S, je Kurvenfeld-Breite
    }
}
