using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Öffentlicher Schlüssel eines SSH-Servers (RFC 4253 § 6.6), abgeschlossen.
/// Erweiterbar nur innerhalb der Assembly — die SSH-Protokollebene kapselt Typprüfung, Paketbau und
/// Signaturprüfung.
/// </summary>
public abstract class OeffentlicherSchluessel
{
    /// <summary>Größte Blob-Länge, die vor dem Zerlegen angenommen wird.</summary>
    public const int MaxBlob = 16 * 1024;

    /// <summary>
    /// Kleinste erlaubte Länge eines RSA-Schlüssels in Bit.
    /// </summary>
    public const int MinRsaBits = 1024;

    /// <summary>
    /// Blob is stored, not copied; fingerprints, equality and the OpenSSH line all rely on it
    /// holding the complete key as read.
    /// </summary>
    private protected OeffentlicherSchluessel(string typ, byte[] blob)
    {
        Typ = typ;
        Blob = blob;
    }

    /// <summary>SSH-Schlüsseltyp, z. B. ssh-ed25519 oder ssh-rsa — wie er im Blob beginnt und wie er in der <c>authorized_keys</c>-Zeile steht.</summary>
    public string Typ { get; }
    /// <summary>Der vollständige Blob (der <em>öffentliche Teil</em>), beginnend mit seinem Typnamen.</summary>
    public byte[] Blob { get; }
    /// <summary>Fingerabdruck im OpenSSH-Format: SHA-256, Base64 ohne Auffüller.</summary>
    public string FingerabdruckSha256 => "SHA256:" + Convert.ToBase64String(SHA256.HashData(Blob)).TrimEnd('=');
    /// <summary>Altes MD5-Format, nur zum Vergleich mit Schlüssellisten älterer Hosts.</summary>
    public string FingerabdruckMd5 => "MD5:" + string.Join(':', MD5.HashData(Blob).Select(static b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>Schlüsselgröße in Bit.</summary>
    public abstract int Bits { get; }

    /// <summary>Die Signaturalgorithmen, die für einen Schlüssel dieses Typs angenommen werden.</summary>
    public abstract IReadOnlyList<string> Signaturalgorithmen { get; }

    /// <summary>Zeile <c>typ base64 kommentar</c> im OpenSSH-Format.</summary>
    public string AlsOpenSshZeile(string? kommentar = null) =>
        Typ + " " + Convert.ToBase64String(Blob) + (string.IsNullOrEmpty(kommentar) ? "" : " " + kommentar);

    /// <summary>
    /// Prüft eine SSH-Signatur über <paramref name="daten"/>.
    /// Der Signaturalgorithmus wird in der Signatur benannt; ist <paramref name="erwarteterAlgorithmus"/> angegeben, muss er dieser entsprechen.
    /// </summary>
    public bool PruefeSignatur(ReadOnlySpan<byte> daten, ReadOnlySpan<byte> signaturBlob, string? erwarteterAlgorithmus = null)
    {
        string algorithmus;
        ReadOnlySpan<byte> roh;

        try
        {
            var leser = new SshLeser(signaturBlob);
            algorithmus = leser.TextAscii();
            roh = leser.Text();
            // A signature with trailing bytes after the raw part is rejected, so two different
            // blobs cannot pass for the same signature.
            if (!leser.IstAmEnde)
            {
                return false;                                                       // überzählige Bytes
            }
        }
        catch (ProtokollException)
        {
            return false;
        }

        // The check against the expected name comes before the key's own list, so a caller can pin
        // rsa-sha2-256 and refuse ssh-rsa for the same RSA key.
        if (erwarteterAlgorithmus is not null && algorithmus != erwarteterAlgorithmus)
        {
            return false;
        }

        if (!Signaturalgorithmen.Contains(algorithmus))
        {
            return false;
        }

        // Any malformed raw signature is reported as false rather than thrown, so callers only
        // need to check the return value.
        try
        {
            return PruefeRoh(algorithmus, daten, roh);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
        catch (ProtokollException)
        {
            return false;
        }
    }

    /// <summary>Zerlegt einen rohen Schlüssel-Blob (beginnend mit seinem Typnamen), nach Typ gekapselt — Unbekanntes und Malformiertes abgewiesen.</summary>
    public static OeffentlicherSchluessel Lies(ReadOnlySpan<byte> blob)
    {
        // The size cap is checked before any parsing, so an oversized blob is never copied or
        // parsed.
        if (blob.Length > MaxBlob)
        {
            throw new ProtokollException($"Schlüssel-Blob grösser als {MaxBlob} Bytes.");
        }

        var leser = new SshLeser(blob);
        var typ = leser.TextAscii();
        // The whole input blob, type name included, is kept, so the SHA-256 fingerprint matches
        // one computed from the base64 in an authorized_keys line.
        var voll = blob.ToArray();

        OeffentlicherSchluessel schluessel =
            typ == "ssh-ed25519" ? Ed25519Schluessel.LiesRest(ref leser, voll) :
            typ is "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521"
                ? EcdsaSchluessel.LiesRest(typ, ref leser, voll)
                : typ == "ssh-rsa" ? RsaSchluessel.LiesRest(ref leser, voll)
                : typ.EndsWith("-cert-v01@openssh.com", StringComparison.Ordinal)
                    ? Zertifikat.LiesRest(typ, ref leser, voll)
                    : throw new ProtokollException("Schlüsseltyp „" + typ + "“ wird nicht unterstützt.");

        // Every subtype reads only its own fields; this shared check rejects extra data after any
        // key type.
        if (!leser.IstAmEnde)
        {
            throw new ProtokollException("Schlüssel-Blob hat überzählige Bytes.");
        }

        return schluessel;
    }

    /// <summary>Zerlegt eine Zeile der Form <c>&lt;typ&gt; &lt;base64&gt; &lt;kommentar…&gt;</c>.</summary>
    public static OeffentlicherSchluessel LiesOpenSshZeile(string zeile, out string kommentar)
    {
        ArgumentNullException.ThrowIfNull(zeile);

        // At most three parts: the comment may contain spaces and stays whole, e.g. "ssh-ed25519
        // AAAA… admin at host" gives the comment "admin at host".
        var teile = zeile.Trim().Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length < 2)
        {
            throw new ProtokollException("Zeile mit öffentlichem Schlüssel unvollständig.");
        }

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(teile[1]);
        }
        catch (FormatException ex)
        {
            throw new ProtokollException("Öffentlicher Schlüssel ist kein gültiges Base64.", ex);
        }

        OeffentlicherSchluessel schluessel = Lies(blob);
        // The type word before the base64 must equal the type inside the blob; a mismatched label
        // is refused, not corrected.
        if (schluessel.Typ != teile[0])
        {
            throw new ProtokollException($"Schlüsseltyp „{teile[0]}“ passt nicht zum Inhalt „{schluessel.Typ}“.");
        }

        kommentar = teile.Length > 2 ? teile[2] : "";
        return schluessel;
    }

    /// <summary>Vergleicht zwei Schlüssel byteweise über ihren Blob.</summary>
    public bool IstGleich(OeffentlicherSchluessel anderer) =>
        anderer is not null && Blob.AsSpan().SequenceEqual(anderer.Blob);

    private protected abstract bool PruefeRoh(string algorithmus, ReadOnlySpan<byte> daten, ReadOnlySpan<byte> signatur);
}
