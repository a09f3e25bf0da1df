using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Ein OpenSSH-Zertifikat (`*-cert-v01@openssh.com`): Es trägt den zertifizierten Schlüssel, Zeitraum,
/// Prinzipale und Optionen und wird mit dem Schlüssel der Zertifizierungsstelle geprüft.
/// </summary>
public sealed class Zertifikat : OeffentlicherSchluessel
{
    /// <summary>
    /// Die Anzahl Bytes am Anfang von [Blob], die von der Zertifizierungsstelle signiert sind.
    /// </summary>
    private readonly int _signiertBis;

    private Zertifikat(string typ, byte[] blob, OeffentlicherSchluessel schluessel, int signiertBis) : base(typ, blob)
    {
        this.Schluessel = schluessel;
        this._signiertBis = signiertBis;
    }

    /// <summary>Der zertifizierte Schlüssel.</summary>
    public OeffentlicherSchluessel Schluessel { get; }

    /// <summary>Die laufende Nummer.</summary>
    public ulong Seriennummer { get; private init; }

    /// <summary>Die Art.</summary>
    public ZertifikatArt Art { get; private init; }

    /// <summary>Gültig ab (Unix-Sekunden).</summary>
    public ulong GueltigAb { get; private init; }

    /// <summary>Gültig bis, ausschließlich (Unix-Sekunden).</summary>
    public ulong GueltigBis { get; private init; }

    /// <summary>Die Zertifizierungsstelle.</summary>
    public OeffentlicherSchluessel Zertifizierungsstelle { get; private init; } = null!;

    /// <inheritdoc />
    public override int Bits => this.Schluessel.Bits;

    /// <inheritdoc />
    public override IReadOnlyList<string> Signaturalgorithmen => this.Schluessel.Signaturalgorithmen;

    /// <summary>
    /// Prüft Art, Zeitraum und Prinzipal des Zertifikats sowie die Signatur der Zertifizierungsstelle.
    /// </summary>
    /// <param name="art">Die erwartete Art.</param>
    /// <param name="prinzipal">Der erwartete Prinzipal oder `null`.</param>
    /// <param name="jetzt">Der Zeitpunkt.</param>
    /// <param name="grund">Die Ursache bei Ablehnung, sonst leer.</param>
    /// <returns>`true`, wenn das Zertifikat zu verwenden ist.</returns>
    public bool IstGueltig(ZertifikatArt art, string? prinzipal, DateTimeOffset jetzt, out string grund)
    {
        if (this.Art != art)
        {
            grund = $"Zertifikat ist ein {this.Art}-Zertifikat, erwartet {art}.";
            return false;
        }
        // Times before 1970 are clamped to 0 so that the cast to ulong cannot wrap.
        ulong sekunden = (ulong)Math.Max(0L, jetzt.ToUnixTimeSeconds());
        // GueltigBis is exclusive, so a certificate ending at second T is already invalid at T.
        if (sekunden < this.GueltigAb || sekunden >= this.GueltigBis)
        {
            grund = "Zertifikat ist abgelaufen oder noch nicht gültig.";
            return false;
        }
        // An empty principal list allows anyone, and a null principal skips this check.
        if (prinzipal is not null && this.Prinzipale.Count > 0 && !this.Prinzipale.Contains(prinzipal))
        {
            grund = $"Zertifikat gilt nicht für „{prinzipal}“.";
            return false;
        }
        // The signing authority has to be a plain key, not a certificate.
        if (this.Zertifizierungsstelle is Zertifikat)
        {
            grund = "Zertifizierungsstelle darf kein Zertifikat sein.";
            return false;
        }
        // Only the blob up to the start of the signature field is covered by the signature.
        if (!this.Zertifizierungsstelle.PruefeSignatur(this.Blob.AsSpan(0, this._signiertBis), this.Signatur))
        {
            grund = "Signatur der Zertifizierungsstelle ist ungültig.";
            return false;
        }
        grund = "";
        return true;
    }

    /// <summary>
    /// Liefert zu einem Zertifikats- oder Signaturtyp die Grundart des Schlüssels.
    /// </summary>
    public static string Basistyp(string typ)
    {
        ArgumentNullException.ThrowIfNull(typ);
        string art = typ.EndsWith("-cert-v01@openssh.com", StringComparison.Ordinal)
            ? typ[..^"-cert-v01@openssh.com".Length]
            : typ;
        // The RSA SHA-2 signature names map back to the key type "ssh-rsa".
        return art is "rsa-sha2-256" or "rsa-sha2-512" ? "ssh-rsa" : art;
    }

    private protected override bool PruefeRoh(string algorithmus, ReadOnlySpan<byte> daten, ReadOnlySpan<byte> signatur)
    {
        // The raw signature is wrapped as string(algorithm) followed by string(signature) before
        // the embedded key checks it. The extra 32 bytes leave room for the length prefixes and
        // the name.
        var roh = new SshSchreiber(signatur.Length + 32);
        roh.Text(algorithmus);
        roh.Text(signatur);
        return this.Schluessel.PruefeSignatur(daten, roh.Inhalt, algorithmus);
    }

    /// <summary>
    /// Liest den Rest eines Zertifikats nach dem Typnamen.
    /// </summary>
    /// <param name="typ">Der Algorithmusname.</param>
    /// <param name="leser">Der Leser, hinter den Typnamen positioniert.</param>
    /// <param name="blob">Der ganze Blob.</param>
    internal static Zertifikat LiesRest(string typ, ref SshLeser leser, byte[] blob)
    {
        string basis = Basistyp(typ);
        // The nonce is read and discarded. It is not part of the embedded key.
        leser.Text(); // Nonce
        // The plain public key blob is rebuilt from the certificate fields, in the order each key
        // type expects.
        var schluessel = new SshSchreiber(256);
        schluessel.Text(basis);
        switch (basis)
        {
            case "ssh-ed25519":
                schluessel.Text(leser.Text());
                break;
            case "ssh-rsa":
                var e = leser.MpintPositiv();
                var n = leser.MpintPositiv();
                schluessel.MpintVorzeichenlos(e);
                schluessel.MpintVorzeichenlos(n);
                break;
            case "ecdsa-sha2-nistp256":
            case "ecdsa-sha2-nistp384":
            case "ecdsa-sha2-nistp521":
                schluessel.Text(leser.Text());
                schluessel.Text(leser.Text());
                break;
            default:
                throw new ProtokollException($"Zertifikatstyp „{typ}“ wird nicht unterstützt.");
        }
        var eingebettet = OeffentlicherSchluessel.Lies(schluessel.Inhalt);

        ulong seriennummer = leser.Zahl64();
        uint artWert = leser.Zahl32();
        // Only types 1 and 2 are accepted, and they are cast to ZertifikatArt.
        if (artWert is not (1 or 2))
        {
            throw new ProtokollException($"Unbekannte Zertifikatsart {artWert}.");
        }
        string kennung = leser.TextUtf8();
        var prinzipale = LiesTexte(leser.Text());
        ulong ab = leser.Zahl64();
        ulong bis = leser.Zahl64();
        var kritisch = LiesOptionen(leser.Text());
        var erweiterungen = LiesOptionen(leser.Text());
        leser.Text(); // reserviert
        var ca = OeffentlicherSchluessel.Lies(leser.Text());
        // All bytes consumed so far, including the authority key, are covered by the signature.
        // The signature field itself is not.
        int signiertBis = blob.Length - leser.Rest;
        byte[] signatur = leser.Text().ToArray();

        return new Zertifikat(typ, blob, eingebettet, signiertBis)
        {
            Seriennummer = seriennummer,
            Art = (ZertifikatArt)artWert,
            Kennung = kennung,
            Prinzipale = prinzipale,
            GueltigAb = ab,
            GueltigBis = bis,
            KritischeOptionen = kritisch,
            Erweiterungen = erweiterungen,
            Zertifizierungsstelle = ca,
            Signatur = signatur,
        };
    }

    /// <summary>
    /// Die größte zulässige Anzahl Prinzipale und Optionen eines Zertifikats.
    /// </summary>
    public const int MaxPrinzipale = 256;

    /// <summary>Die Kennung, wie der Zertifizierende sie angegeben hat.</summary>
    public string Kennung { get; private init; } = "";

    /// <summary>Die zugelassenen Prinzipale; leer gilt jeder.</summary>
    public IReadOnlyList<string> Prinzipale { get; private init; } = [];

    /// <summary>Die kritischen Optionen.</summary>
    public IReadOnlyDictionary<string, string> KritischeOptionen { get; private init; } = new Dictionary<string, string>();

    /// <summary>Die Erweiterungen.</summary>
    public IReadOnlyDictionary<string, string> Erweiterungen { get; private init; } = new Dictionary<string, string>();

    /// <summary>Die Signatur.</summary>
    public byte[] Signatur { get; private init; } = [];

    private static List<string> LiesTexte(ReadOnlySpan<byte> daten)
    {
        var leser = new SshLeser(daten);
        var texte = new List<string>();
        while (!leser.IstAmEnde)
        {
            // The check comes before the add, so exactly 256 entries are allowed.
            if (texte.Count >= MaxPrinzipale)
            {
                throw new ProtokollException($"Zertifikat mit mehr als {MaxPrinzipale} Prinzipalen.");
            }
            texte.Add(leser.TextUtf8());
        }
        return texte;
    }

    private static Dictionary<string, string> LiesOptionen(ReadOnlySpan<byte> daten)
    {
        var leser = new SshLeser(daten);
        var optionen = new Dictionary<string, string>(StringComparer.Ordinal);
        while (!leser.IstAmEnde)
        {
            if (optionen.Count >= MaxPrinzipale)
            {
                throw new ProtokollException("Zertifikat mit zu vielen Optionen.");
            }
            string name = leser.TextAscii();
            var wert = leser.Text();
            // A non-empty option value is itself a length-prefixed string nested inside the field.
            // An empty value, as used by flag options, becomes "".
            string inhalt = wert.IsEmpty ? "" : new SshLeser(wert).TextUtf8();
            // A repeated option name is rejected instead of overwriting the earlier value.
            if (!optionen.TryAdd(name, inhalt))
            {
                throw new ProtokollException($"Zertifikatsoption „{name}“ doppelt.");
            }
        }
        return optionen;
    }
}
