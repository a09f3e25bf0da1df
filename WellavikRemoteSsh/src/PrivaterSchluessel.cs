using System.Security.Cryptography;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Ein privater Schlüssel zum Signieren, etwa bei der Benutzerauthentifizierung.
/// </summary>
public abstract class PrivaterSchluessel : ISigner, IDisposable
{
    /// <summary>Der öffentliche Schlüssel: reiner Schlüssel oder Zertifikat.</summary>
    public OeffentlicherSchluessel Oeffentlich { get; private set; }

    /// <summary>Kommentar zur Anzeige; nicht Bestandteil des Schlüssels.</summary>
    public string Kommentar { get; set; }

    /// <summary>
    /// The constructor is private protected, so only the key classes in this assembly can derive
    /// from it.
    /// </summary>
    private protected PrivaterSchluessel(OeffentlicherSchluessel oeffentlich, string kommentar)
    {
        Oeffentlich = oeffentlich;
        Kommentar = kommentar;
    }

    /// <summary>
    /// Schlüsseltyp: aus dem Zertifikat das des bescheinigten Schlüssels, sonst der Haupttyp.
    /// </summary>
    public string Typ => Oeffentlich is Zertifikat zertifikat ? zertifikat.Schluessel.Typ : Oeffentlich.Typ;

    /// <summary>
    /// Legt ein von der CA bescheinigtes Zertifikat auf diesen Schlüssel; es muss diesen
    /// Schlüssel bescheinigen.
    /// </summary>
    public void SetzeZertifikat(Zertifikat zertifikat)
    {
        ArgumentNullException.ThrowIfNull(zertifikat);
        // A key that already carries a certificate is compared by its certified key, so a
        // certificate can be replaced by another one for the same key.
        var bescheinigt = Oeffentlich is Zertifikat z ? z.Schluessel : Oeffentlich;
        // A certificate for a different key is rejected here, so Oeffentlich never stops
        // describing the private key held.
        if (!zertifikat.Schluessel.IstGleich(bescheinigt))
        {
            throw new ArgumentException("Das Zertifikat gehört nicht zu diesem Schlüssel.", nameof(zertifikat));
        }
        Oeffentlich = zertifikat;
    }

    /// <summary>
    /// Signiert und verpackt die Signatur im SSH-Format; der Schlüssel liefert nur die
    /// rohen Signaturbytes.
    /// </summary>
    public byte[] Signiere(string algorithmus, ReadOnlySpan<byte> daten)
    {
        ArgumentNullException.ThrowIfNull(algorithmus);
        // Only algorithms the public key (or certificate) lists are accepted; for RSA this is what
        // limits the hash choices.
        if (!Oeffentlich.Signaturalgorithmen.Contains(algorithmus))
        {
            throw new ArgumentException($"Schlüssel {Typ} kann nicht mit {algorithmus} signieren.", nameof(algorithmus));
        }
        var roh = SigniereRoh(algorithmus, daten);
        // The 32 spare bytes cover the algorithm name and the two length prefixes, so the buffer
        // usually needs no growth.
        var schreiber = new SshSchreiber(roh.Length + 32);
        schreiber.Text(algorithmus);
        // The result is string(algorithm) followed by string(raw signature), the SSH signature
        // blob.
        schreiber.Text(roh);
        return schreiber.Inhalt.ToArray();
    }

    /// <inheritdoc />
    public ValueTask<byte[]> SigniereAsync(string algorithmus, ReadOnlyMemory<byte> daten, CancellationToken abbruch)
        => ValueTask.FromResult(Signiere(algorithmus, daten.Span));

    /// <summary>Erzeugt einen Schlüssel; <paramref name="bits"/> gilt nur für RSA (mindestens 2048).</summary>
    public static PrivaterSchluessel Erzeuge(SchluesselArt art, int bits = 3072, string kommentar = "")
        => art switch
        {
            SchluesselArt.Ed25519 => ErzeugeEd25519(kommentar),
            SchluesselArt.EcdsaP256 => ErzeugeEcdsa("nistp256", kommentar),
            SchluesselArt.EcdsaP384 => ErzeugeEcdsa("nistp384", kommentar),
            SchluesselArt.EcdsaP521 => ErzeugeEcdsa("nistp521", kommentar),
            SchluesselArt.Rsa => ErzeugeRsa(bits, kommentar),
            _ => throw new ArgumentOutOfRangeException(nameof(art)),
        };

    /// <summary>Schreibt den privaten Teil im OpenSSH-Format.</summary>
    public abstract void SchreibeOpenSshPrivat(SshSchreiber schreiber);

    private static Ed25519Privat ErzeugeEd25519(string kommentar)
    {
        // The seed is wiped after use because AusSaat keeps its own copy.
        var saat = RandomNumberGenerator.GetBytes(32);
        var privat = Ed25519Privat.AusSaat(saat, kommentar);
        CryptographicOperations.ZeroMemory(saat);
        return privat;
    }

    private static EcdsaPrivat ErzeugeEcdsa(string kurve, string kommentar)
    {
        using var ecdsa = ECDsa.Create(EcdsaSchluessel.Kurve(kurve).Kurve);
        return EcdsaPrivat.AusParametern(kurve, ecdsa.ExportParameters(true), kommentar);
    }

    private static RsaPrivat ErzeugeRsa(int bits, string kommentar)
    {
        // Sizes below 2048 bits are refused here, before RSA.Create is called.
        ArgumentOutOfRangeException.ThrowIfLessThan(bits, 2048);
        using var rsa = RSA.Create(bits);
        return RsaPrivat.AusParametern(rsa.ExportParameters(true), kommentar);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Gibt das Schlüsselmaterial frei.</summary>
    protected abstract void Dispose(bool disposing);

    private protected abstract byte[] SigniereRoh(string algorithmus, ReadOnlySpan<byte> daten);
}
