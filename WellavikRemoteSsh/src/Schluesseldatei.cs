/*
 * Reads private SSH keys from text or from disk and writes them out again, picking the parser from
 * marker strings in the text: a PPK header, the OpenSSH PEM label, or any other PEM label. Each
 * reader first removes the outer wrapper. If the file is encrypted, it derives a symmetric key
 * from the passphrase and decrypts the private part. The OpenSSH and PPK readers then check the
 * result against the stored public key or MAC before returning a PrivaterSchluessel. The writers
 * build the same structures in reverse with SshSchreiber, AsnWriter or the .NET export methods,
 * and share the PEM helpers at the end. Most buffers holding passphrases, derived keys or
 * plaintext key fields are zeroed with CryptographicOperations.ZeroMemory once they have been
 * used.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Wellavik.Remote.Gemeinsam;
using Krypto = Wellavik.Global.Krypto;

namespace Wellavik.Remote.Ssh;

/// <summary>Schlüsseldateien lesen und schreiben: OpenSSH- und PuTTY-Format.</summary>
/// <remarks>
/// Gelesen werden alle gebräuchlichen Formen: OpenSSH (unverschlüsselt und mit Kennwort,
/// AES-CTR mit bcrypt-KDF), PuTTY (unverschlüsselt und mit Kennwort, Version 2 und 3, CBC mit SHA-Umschlag
/// oder Argon2), PEM (RSA-PKCS#1, SEC-1, unverschlüsseltes und verschlüsseltes PKCS#8). Geschrieben werden
/// OpenSSH- und PuTTY-Schlüsseldateien sowie PKCS#8. Alles andere (SSH.COM, untergegangene
/// Formate) bleibt bewusst draussen.
/// </remarks>
public static class Schluesseldatei
{
    /// <summary>Größte annehmbare Schlüsseldatei.</summary>
    public const int MaxGroesse = 256 * 1024;
    /// <summary>Höchste annehmbare bcrypt-Rundenzahl einer Schlüsseldatei.</summary>
    public const int MaxBcryptRunden = 1024;

    /// <summary>
    /// The magic includes its trailing NUL, so its length of 15 bytes is what both the reader and
    /// the writer skip or emit ahead of the cipher name.
    /// </summary>
    private const string OpenSshMagie = "openssh-key-v1\0";

    /// <summary>Ist eine Schlüsseldatei laut Kopf mit Kennwort geschützt?</summary>
    /// <exception cref="ProtokollException">Die Datei ist kein erkennbarer Schlüssel.</exception>
    public static bool IstVerschluesselt(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A PPK file states its protection in an Encryption header, so anything other than the
        // literal "Encryption: none" counts as protected.
        if (text.Contains("PuTTY-User-Key-File-", StringComparison.Ordinal))
        {
            return !text.Contains("Encryption: none", StringComparison.Ordinal);
        }
        // Matches both a legacy PEM header "Proc-Type: 4,ENCRYPTED" and a "BEGIN ENCRYPTED PRIVATE
        // KEY" label, since both contain this word.
        if (text.Contains("ENCRYPTED", StringComparison.Ordinal))
        {
            return true;
        }
        if (text.Contains("BEGIN OPENSSH PRIVATE KEY", StringComparison.Ordinal))
        {
            // chiffre kommt vor dem öffentlichen Schlüssel; der Anfang genügt.
            var leser = new SshLeser(OpenSshDaten(text));
            // Skips the 15-byte magic and reads only the cipher name that follows it; "none" means
            // the private section is stored in the clear.
            leser.Roh(OpenSshMagie.Length);
            return leser.TextAscii() != "none";
        }
        // Unencrypted PEM blocks such as RSA PRIVATE KEY or plain PRIVATE KEY end up here.
        return false;
    }

    /// <summary>Liest eine Schlüsseldatei; das Format wird am Inhalt erkannt.</summary>
    /// <param name="kennwort">Für verschlüsselte Dateien; sonst null.</param>
    /// <exception cref="KennwortException">Die Datei ist verschlüsselt und das Kennwort fehlt oder ist falsch.</exception>
    /// <exception cref="ProtokollException">Die Datei ist fehlerhaft oder in einem nicht unterstützen Format.</exception>
    public static PrivaterSchluessel Lies(string text, string? kennwort = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The size limit is checked on the character count before any Base64 decoding or key
        // derivation happens.
        if (text.Length > MaxGroesse)
        {
            throw new ProtokollException("Schlüsseldatei zu gross.");
        }
        // The order of the checks matters. The generic "-----BEGIN " test must come last, or it
        // would also catch OpenSSH blocks and send them to the PEM parser.
        try
        {
            if (text.Contains("PuTTY-User-Key-File-", StringComparison.Ordinal))
            {
                return LiesPpk(text, kennwort);
            }
            if (text.Contains("BEGIN OPENSSH PRIVATE KEY", StringComparison.Ordinal))
            {
                return LiesOpenSsh(OpenSshDaten(text), kennwort);
            }
            if (text.Contains("-----BEGIN ", StringComparison.Ordinal))
            {
                return LiesPem(text, kennwort);
            }
        }
        catch (CryptographicException e)
        {
            throw new ProtokollException("Schlüsseldatei ist fehlerhaft.", e);
        }
        catch (AsnContentException e)
        {
            throw new ProtokollException("Schlüsseldatei ist fehlerhaft (ASN.1).", e);
        }
        catch (FormatException e)
        {
            throw new ProtokollException("Schlüsseldatei ist fehlerhaft (Base64).", e);
        }
        // Reached only when none of the three markers occurs in the text.
        throw new ProtokollException("Unbekanntes Format der Schlüsseldatei.");
    }

    /// <summary>Liest eine Schlüsseldatei von der Platte; ein OpenSSH-Zertifikat neben ihr wird angehängt.</summary>
    public static PrivaterSchluessel LiesDatei(string pfad, string? kennwort = null)
    {
        var datei = new FileInfo(pfad);
        // FileInfo.Length counts bytes while Lies counts characters, so both limits apply; this
        // one stops an oversized file from being read into memory at all.
        if (datei.Length > MaxGroesse)
        {
            throw new ProtokollException("Schlüsseldatei zu gross.");
        }
        var schluessel = Lies(File.ReadAllText(pfad), kennwort);
        // The certificate is looked up as the key path plus "-cert.pub", e.g. id_ed25519 becomes
        // id_ed25519-cert.pub. It is attached only when it parses as a Zertifikat whose embedded
        // key equals the key just read.
        var zertDatei = pfad + "-cert.pub";
        if (File.Exists(zertDatei)
            && OeffentlicherSchluessel.LiesOpenSshZeile(File.ReadAllText(zertDatei), out _) is Zertifikat zert
            && zert.Schluessel.IstGleich(schluessel.Oeffentlich))
        {
            schluessel.SetzeZertifikat(zert);
        }
        return schluessel;
    }

    /// <summary>Schreibt einen Schlüssel als Text, optional mit Kennwort.</summary>
    /// <param name="bcryptRunden">Runden der OpenSSH-Schlüsselableitung (1–<see cref="MaxBcryptRunden"/>).</param>
    /// <exception cref="ProtokollException">Das Format passt nicht zum Schlüsseltyp.</exception>
    public static string Schreibe(PrivaterSchluessel schluessel, SchluesselFormat format, string? kennwort = null, int bcryptRunden = 16)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        // Unknown enum values raise ArgumentOutOfRangeException rather than ProtokollException.
        return format switch
        {
            SchluesselFormat.OpenSsh => SchreibeOpenSsh(schluessel, kennwort, bcryptRunden),
            SchluesselFormat.PpkV3 => SchreibePpk(schluessel, kennwort, 3),
            SchluesselFormat.PpkV2 => SchreibePpk(schluessel, kennwort, 2),
            SchluesselFormat.Pkcs8 => SchreibePkcs8(schluessel, kennwort),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
    }

    // ------------------------------------------------------------------ OpenSSH.

    private static byte[] OpenSshDaten(string text)
        => Convert.FromBase64String(PemInhalt(text, "OPENSSH PRIVATE KEY", out _));

    /// <summary>
    /// Parses the openssh-key-v1 container in this order: magic, cipher name, KDF name, KDF
    /// options, key count, public blob, and the possibly encrypted private section. For GCM ciphers
    /// a raw authentication tag follows.
    /// </summary>
    private static PrivaterSchluessel LiesOpenSsh(byte[] daten, string? kennwort)
    {
        var leser = new SshLeser(daten);
        if (!leser.Roh(OpenSshMagie.Length).SequenceEqual(Encoding.ASCII.GetBytes(OpenSshMagie)))
        {
            throw new ProtokollException("OpenSSH-Schlüsseldatei ohne Kennung openssh-key-v1.");
        }
        var chiffre = leser.TextAscii();
        var kdfname = leser.TextAscii();
        var kdfoptionen = leser.Text();
        var anzahl = leser.Zahl32();
        // Only files holding exactly one key are accepted.
        if (anzahl != 1)
        {
            throw new ProtokollException($"OpenSSH-Schlüsseldatei mit {anzahl} Schlüsseln (unterstützt: 1).");
        }
        var oeffentlich = OeffentlicherSchluessel.Lies(leser.Text());
        var teil = leser.Text().ToArray();
        // DateiChiffre also rejects unknown cipher names here, before any passphrase work is done.
        var (schluesselbytes, ivbytes, block, auth) = DateiChiffre(chiffre);
        // The GCM tag follows the private section outside its length prefix, so it is read raw
        // with the length DateiChiffre gives (16); the other ciphers have no tag.
        var tag = auth > 0 ? leser.Roh(auth).ToArray() : [];

        byte[] privat;
        if (chiffre == "none")
        {
            privat = teil;
        }
        else
        {
            if (kdfname != "bcrypt")
            {
                throw new ProtokollException($"Schlüsselableitung „{kdfname}“ wird nicht unterstützt.");
            }
            if (kennwort is null)
            {
                throw new KennwortException("Die Schlüsseldatei ist verschlüsselt; ein Kennwort ist nötig.");
            }
            var optionen = new SshLeser(kdfoptionen);
            var salt = optionen.Text().ToArray();
            var runden = optionen.Zahl32();
            // Rounds must lie in 1–1024; 0 and larger values are refused before bcrypt runs.
            if (runden is > MaxBcryptRunden or 0)
            {
                throw new ProtokollException($"bcrypt-Runden {runden} ausserhalb von 1–{MaxBcryptRunden}.");
            }
            // A single bcrypt output supplies both key and IV. For aes256-ctr that is 32 + 16 = 48
            // bytes: the first 32 are the key and the last 16 the IV.
            var schluessel = new byte[schluesselbytes + ivbytes];
            var pw = Encoding.UTF8.GetBytes(kennwort);
            Krypto.BcryptPbkdf.Ableite(pw, salt, (int)runden, schluessel);
            CryptographicOperations.ZeroMemory(pw);
            // The container pads the private section to the cipher's block size (16 for AES) for
            // every mode, so a length that is not a multiple of it means a damaged file.
            if (teil.Length % block != 0)
            {
                throw new ProtokollException("Verschlüsselter Teil passt nicht zur Blockgrösse.");
            }
            // The derived key material is zeroed right after decryption, whether or not the
            // passphrase was right.
            privat = Entschluessele(chiffre, schluessel.AsSpan(0, schluesselbytes), schluessel.AsSpan(schluesselbytes), teil, tag);
            CryptographicOperations.ZeroMemory(schluessel);
        }

        try
        {
            // For "none", privat is the section straight from the file; otherwise it is the
            // decrypted copy.
            var rest = new SshLeser(privat);
            var pruefzahl = rest.Zahl32();
            // The two check integers are written as the same random value. A wrong passphrase
            // under CTR or CBC turns them into unrelated values, which is how a bad password is
            // detected there.
            if (pruefzahl != rest.Zahl32())
            {
                throw new KennwortException("Das Kennwort der Schlüsseldatei ist falsch.");
            }
            // The reader is passed by ref so that it stands right after the key fields, where the
            // comment string begins.
            var schluessel = LiesOpenSshPrivat(ref rest);
            schluessel.Kommentar = rest.TextUtf8();
            // Polsterung: 1, 2, 3, … bis zur Blockgrösse.
            var erwartet = 1;
            // Any bytes after the comment must run 1, 2, 3, …; a section with no padding at all is
            // also accepted, because the loop then simply ends.
            while (!rest.IstAmEnde)
            {
                if (rest.Byte() != erwartet)
                {
                    throw new ProtokollException("OpenSSH-Schlüsseldatei mit falscher Polsterung.");
                }
                erwartet++;
            }
            // Compares the public key rebuilt from the private fields with the public blob stored
            // outside the encrypted part.
            if (!schluessel.Oeffentlich.IstGleich(oeffentlich))
            {
                throw new ProtokollException("Öffentlicher und privater Teil der Schlüsseldatei passen nicht zusammen.");
            }
            return schluessel;
        }
        finally
        {
            // Zeroes the plaintext section whether parsing succeeded or threw.
            CryptographicOperations.ZeroMemory(privat);
        }
    }

    /// <summary>Privater Schlüssel im OpenSSH-Format (nach den beiden Prüfzahlen).</summary>
    public static PrivaterSchluessel LiesOpenSshPrivat(ref SshLeser leser)
    {
        // Fields are read in the order the OpenSSH format stores them for each key type; the
        // caller's reader ends up just past them.
        var typ = leser.TextAscii();
        switch (typ)
        {
            case "ssh-ed25519":
            {
                var pub = leser.Text();
                var paar = leser.Text();
                // Ed25519 stores a 32-byte public point and a 64-byte value made of the seed
                // followed by that same point; both copies of the point must agree.
                if (pub.Length != 32 || paar.Length != 64 || !paar.Slice(32).SequenceEqual(pub))
                {
                    throw new ProtokollException("Ed25519-Schlüssel in der Datei ist fehlerhaft.");
                }
                // Only the first 32 bytes, the seed, rebuild the key; the public point derived
                // from them must then equal the stored one.
                var schluessel = Ed25519Privat.AusSaat(paar[..32], "");
                if (!schluessel.Oeffentlich.IstGleich(Ed25519Schluessel.AusPunkt(pub)))
                {
                    throw new ProtokollException("Ed25519: öffentlicher Punkt passt nicht zur Saat.");
                }
                return schluessel;
            }
            case "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521":
            {
                var kurve = leser.TextAscii();
                var punkt = leser.Text();
                // The private scalar arrives as a positive mpint, which may be shorter than the
                // curve's field width, so Links pads it on the left to laenge bytes.
                var zahl = leser.MpintPositiv();
                var (curve, laenge, _) = EcdsaSchluessel.Kurve(kurve);
                var parameter = EcdsaSchluessel.PunktZuParametern(curve, laenge, punkt);
                parameter.D = Links(zahl, laenge);
                var privat = EcdsaPrivat.AusParametern(kurve, parameter, "");
                // D is zeroed after AusParametern has taken the parameters.
                CryptographicOperations.ZeroMemory(parameter.D);
                return privat;
            }
            case "ssh-rsa":
            {
                var n = leser.MpintPositiv();
                var e = leser.MpintPositiv();
                var d = leser.MpintPositiv();
                // The format stores iqmp between d and p; it is read only to advance the reader,
                // and RsaPrivat.AusZahlen receives n, e, d, p and q.
                leser.MpintPositiv(); // iqmp
                var p = leser.MpintPositiv();
                var q = leser.MpintPositiv();
                return RsaPrivat.AusZahlen(n, e, d, p, q, "");
            }
            default:
                throw new ProtokollException($"Schlüsseltyp „{typ}“ in der Schlüsseldatei wird nicht unterstützt.");
        }
    }

    /// <summary>
    /// Builds an openssh-key-v1 file with the layout LiesOpenSsh reads. A null or empty passphrase
    /// gives cipher "none"; anything else gives aes256-ctr with bcrypt.
    /// </summary>
    private static string SchreibeOpenSsh(PrivaterSchluessel schluessel, string? kennwort, int runden)
    {
        var chiffre = string.IsNullOrEmpty(kennwort) ? "none" : "aes256-ctr";
        var (schluesselbytes, ivbytes, block, _) = DateiChiffre(chiffre);
        // The salt is drawn in every case, but it is written into the KDF options only when
        // encrypting.
        var salt = RandomNumberGenerator.GetBytes(16);
        // Der Block der Schlüsselableitung, außerhalb des verschlüsselten Teils.
        var ableitung = new SshSchreiber(32);
        // For "none" the KDF options stay an empty string, which is what the format expects for an
        // unencrypted file.
        if (chiffre != "none")
        {
            ableitung.Text(salt);
            ableitung.Zahl32((uint)runden);
        }
        // Der verschlüsselte Teil: Prüfzahl, Schlüssel, Kommentar, Polsterung.
        var teil = new SshSchreiber(4096);
        // One random value written twice forms the check pair that LiesOpenSsh compares after
        // decrypting; the upper bound int.MaxValue keeps it non-negative before the cast to uint.
        var pruefzahl = RandomNumberGenerator.GetInt32(int.MaxValue);
        teil.Zahl32((uint)pruefzahl);
        teil.Zahl32((uint)pruefzahl);
        schluessel.SchreibeOpenSshPrivat(teil);
        teil.Text(schluessel.Kommentar);
        // Pads with 1, 2, 3, … until the length is a multiple of the block size: 8 for "none", 16
        // for AES. For example, a 117-byte section gets the bytes 1 to 11 and reaches 128.
        byte polster = 1;
        while (teil.Laenge % block != 0)
        {
            teil.Byte(polster);
            polster++;
        }
        // The content is copied out and the writer emptied, so klartext becomes the only buffer
        // this method zeroes later.
        var klartext = teil.Inhalt.ToArray();
        teil.Leere();
        if (chiffre != "none")
        {
            // Same 48-byte key-plus-IV layout as on reading.
            var schluesselstoff = new byte[schluesselbytes + ivbytes];
            var pw = Encoding.UTF8.GetBytes(kennwort!);
            Krypto.BcryptPbkdf.Ableite(pw, salt, runden, schluesselstoff);
            CryptographicOperations.ZeroMemory(pw);
            using var aes = new Krypto.AesCtr(schluesselstoff.AsSpan(0, schluesselbytes), schluesselstoff.AsSpan(schluesselbytes));
            // Encrypts in place; CTR keeps the length, so the padding computed above still matches
            // the block size.
            aes.Transformiere(klartext, klartext);
            CryptographicOperations.ZeroMemory(schluesselstoff);
        }
        var datei = new SshSchreiber(klartext.Length + 512);
        datei.Roh(Encoding.ASCII.GetBytes(OpenSshMagie));
        datei.Text(chiffre);
        datei.Text(chiffre == "none" ? "none" : "bcrypt");
        datei.Text(ableitung.Inhalt);
        datei.Zahl32(1);
        // For a certificate, its embedded plain key is written as the public blob instead of the
        // certificate itself.
        datei.Text((schluessel.Oeffentlich is Zertifikat z ? z.Schluessel : schluessel.Oeffentlich).Blob);
        datei.Text(klartext);
        CryptographicOperations.ZeroMemory(klartext);
        // Base64 lines are wrapped at 70 characters.
        return Pem("OPENSSH PRIVATE KEY", datei.Inhalt, 70);
    }

    /// <summary>Name → Schlüssel-, IV-Länge, Blockgrösse, Tag-Länge.</summary>
    private static (int Schluessel, int Iv, int Block, int Auth) DateiChiffre(string chiffre)
        => chiffre switch
        {
            "none" => (0, 0, 8, 0),
            "aes128-ctr" => (16, 16, 16, 0),
            "aes192-ctr" => (24, 16, 16, 0),
            "aes256-ctr" => (32, 16, 16, 0),
            "aes128-cbc" => (16, 16, 16, 0),
            "aes192-cbc" => (24, 16, 16, 0),
            "aes256-cbc" => (32, 16, 16, 0),
            "aes256-gcm@openssh.com" => (32, 12, 16, 16),
            "aes128-gcm@openssh.com" => (16, 12, 16, 16),
            _ => throw new ProtokollException($"Chiffre „{chiffre}“ der Schlüsseldatei wird nicht unterstützt."),
        };

    /// <summary>
    /// Selects the mode from the suffix of the cipher name: -ctr, then -cbc, and otherwise GCM,
    /// which DateiChiffre limits to its two gcm names.
    /// </summary>
    private static byte[] Entschluessele(string chiffre, ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> iv, byte[] daten, byte[] tag)
    {
        var klar = new byte[daten.Length];
        if (chiffre.EndsWith("-ctr", StringComparison.Ordinal))
        {
            using var aes = new Krypto.AesCtr(schluessel, iv);
            aes.Transformiere(daten, klar);
            return klar;
        }
        if (chiffre.EndsWith("-cbc", StringComparison.Ordinal))
        {
            using var aes = Aes.Create();
            aes.Key = schluessel.ToArray();
            // PaddingMode.None is used because the container's own 1, 2, 3 padding lies inside the
            // plaintext and is checked by the caller.
            aes.DecryptCbc(daten, iv, klar, PaddingMode.None);
            return klar;
        }
        // The tag size is fixed at 16, matching the Auth length in DateiChiffre.
        using var gcm = new AesGcm(schluessel, 16);
        try
        {
            // With GCM a wrong passphrase is caught here by the tag check, before the check
            // integers are ever compared.
            gcm.Decrypt(iv, daten, tag, klar);
        }
        catch (AuthenticationTagMismatchException e)
        {
            throw new KennwortException("Das Kennwort der Schlüsseldatei ist falsch.", e);
        }
        return klar;
    }

    // ------------------------------------------------------------------ PEM.

    private static PrivaterSchluessel LiesPem(string text, string? kennwort)
    {
        // The label runs from the first "-----BEGIN " up to the next "-----", e.g. "RSA PRIVATE
        // KEY"; 11 is the length of "-----BEGIN ".
        var anfang = text.IndexOf("-----BEGIN ", StringComparison.Ordinal);
        var ende = text.IndexOf("-----", anfang + 11, StringComparison.Ordinal);
        if (ende < 0)
        {
            throw new ProtokollException("PEM-Kopf unvollständig.");
        }
        var art = text[(anfang + 11)..ende];
        // PemInhalt separates "Name: value" header lines such as Proc-Type and DEK-Info from the
        // Base64 body.
        var daten = Convert.FromBase64String(PemInhalt(text, art, out var kopf));
        if (kopf.TryGetValue("Proc-Type", out var proc) && proc.Contains("ENCRYPTED", StringComparison.Ordinal))
        {
            if (kennwort is null)
            {
                throw new KennwortException("Die Schlüsseldatei ist verschlüsselt; ein Kennwort ist nötig.");
            }
            // Legacy header encryption is removed first, so the DER below is parsed the same way
            // as in an unencrypted file. A missing DEK-Info becomes an empty string and is
            // rejected as incomplete.
            daten = EntschluesseleDekInfo(daten, kopf.GetValueOrDefault("DEK-Info") ?? "", kennwort);
        }
        try
        {
            switch (art)
            {
                case "RSA PRIVATE KEY":
                {
                    using var rsa = RSA.Create();
                    rsa.ImportRSAPrivateKey(daten, out _);
                    return RsaPrivat.AusParametern(rsa.ExportParameters(true), "");
                }
                case "EC PRIVATE KEY":
                    return AusSec1(daten);
                case "PRIVATE KEY":
                    return AusPkcs8(daten);
                // An encrypted PKCS#8 block carries its own encryption parameters inside the DER,
                // so it needs the passphrase even without Proc-Type headers.
                case "ENCRYPTED PRIVATE KEY":
                    if (kennwort is null)
                    {
                        throw new KennwortException("Die Schlüsseldatei ist verschlüsselt; ein Kennwort ist nötig.");
                    }
                    return AusVerschluesseltemPkcs8(daten, kennwort);
                default:
                    throw new ProtokollException($"PEM-Art „{art}“ wird nicht unterstützt.");
            }
        }
        catch (Exception e) when (e is CryptographicException or AsnContentException && kopf.ContainsKey("DEK-Info"))
        {
            throw new KennwortException("Das Kennwort der Schlüsseldatei ist falsch.", e);
        }
    }

    /// <remarks>
    /// PBES2 mit PBKDF2 und AES-CBC (oder 3DES-CBC); andere Umschläge werden nicht unterstützt.
    /// </remarks>
    private static PrivaterSchluessel AusVerschluesseltemPkcs8(byte[] der, string kennwort)
    {
        // Walks EncryptedPrivateKeyInfo: an algorithm sequence that must carry the PBES2 OID, then
        // the key-derivation and encryption-scheme sequences inside it, and finally the encrypted
        // octets.
        var reader = new AsnReader(der, AsnEncodingRules.BER);
        var umschlag = reader.ReadSequence();
        var algorithmusFolge = umschlag.ReadSequence();
        if (algorithmusFolge.ReadObjectIdentifier() != "1.2.840.113549.1.5.13")
        {
            throw new ProtokollException("Verschlüsseltes PKCS#8 nur mit PBES2 unterstützt.");
        }
        var pbes = algorithmusFolge.ReadSequence();
        var kdf = pbes.ReadSequence();
        if (kdf.ReadObjectIdentifier() != "1.2.840.113549.1.5.12")
        {
            throw new ProtokollException("PBES2 nur mit PBKDF2 unterstützt.");
        }
        var parameter = kdf.ReadSequence();
        var salt = parameter.ReadOctetString();
        // The iteration count must fit Int32 and lie in 1–10,000,000, which bounds the PBKDF2 work
        // for a file being read.
        if (!parameter.TryReadInt32(out var iterationen) || iterationen is < 1 or > 10_000_000)
        {
            throw new ProtokollException("PBKDF2-Runden ausserhalb der Deckel.");
        }
        // SHA-1 is the PBKDF2 default PRF whenever the optional prf field is absent.
        var digest = HashAlgorithmName.SHA1;
        // After salt and count, an optional key length (an INTEGER, read and ignored) and an
        // optional PRF AlgorithmIdentifier may follow; the loop handles whichever it meets.
        while (parameter.HasData)
        {
            var tag = parameter.PeekTag();
            if (tag.HasSameClassAndValue(Asn1Tag.Integer))
            {
                parameter.ReadInteger();   // Schlüssellänge
                continue;
            }
            var prf = parameter.ReadSequence().ReadObjectIdentifier();
            digest = prf switch
            {
                "1.2.840.113549.2.7" => HashAlgorithmName.SHA1,
                "1.2.840.113549.2.9" => HashAlgorithmName.SHA256,
                "1.2.840.113549.2.10" => HashAlgorithmName.SHA384,
                "1.2.840.113549.2.11" => HashAlgorithmName.SHA512,
                _ => throw new ProtokollException($"PBKDF2-PRF {prf} wird nicht unterstützt."),
            };
        }
        var chiffre = pbes.ReadSequence();
        var chiffreName = chiffre.ReadObjectIdentifier();
        var iv = chiffre.ReadOctetString();
        // The key length comes from the cipher OID, not from the optional keyLength field. The
        // three AES OIDs give 16, 24 and 32 bytes, and Triple DES uses 24.
        var schluesselbytes = chiffreName switch
        {
            "2.16.840.1.101.3.4.1.2" => 16,
            "2.16.840.1.101.3.4.1.22" => 24,
            "2.16.840.1.101.3.4.1.42" => 32,
            "1.2.840.113549.3.7" => 24,   // des-EDE3-CBC
            _ => throw new ProtokollException($"PKCS#8-Chiffre {chiffreName} wird nicht unterstützt."),
        };
        var verschluesselt = umschlag.ReadOctetString();
        var pw = Encoding.UTF8.GetBytes(kennwort);
        var schluessel = Rfc2898DeriveBytes.Pbkdf2(pw, salt, iterationen, digest, schluesselbytes);
        CryptographicOperations.ZeroMemory(pw);
        byte[] klar;
        try
        {
            if (chiffreName == "1.2.840.113549.3.7")
            {
                using var des = TripleDES.Create();
                des.Key = schluessel;
                // PKCS7 padding removal is the first point where a wrong passphrase shows up.
                klar = des.DecryptCbc(verschluesselt, iv, PaddingMode.PKCS7);
            }
            else
            {
                using var aes = Aes.Create();
                aes.Key = schluessel;
                klar = aes.DecryptCbc(verschluesselt, iv, PaddingMode.PKCS7);
            }
        }
        catch (CryptographicException e)
        {
            throw new KennwortException("Das Kennwort der Schlüsseldatei ist falsch.", e);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(schluessel);
        }
        try
        {
            return AusPkcs8(klar);
        }
        catch (AsnContentException e)
        {
            // Die Polsterung kann auch bei falschem Kennwort zufällig stimmen.
            throw new KennwortException("Das Kennwort der Schlüsseldatei ist falsch.", e);
        }
        finally
        {
            // The decrypted DER is zeroed whether parsing succeeded or not.
            CryptographicOperations.ZeroMemory(klar);
        }
    }

    /// <summary>Unverschlüsseltes PKCS#8 mit Ed25519-, RSA- oder ECDSA-Schlüssel.</summary>
    private static PrivaterSchluessel AusPkcs8(byte[] der)
    {
        // Reads PrivateKeyInfo only as far as the algorithm OID, then takes the type-specific
        // path; the version number is read but not checked.
        var reader = new AsnReader(der, AsnEncodingRules.BER);
        var folge = reader.ReadSequence();
        folge.ReadInteger(); // Version
        var algorithmus = folge.ReadSequence();
        var oid = algorithmus.ReadObjectIdentifier();
        switch (oid)
        {
            case "1.3.101.112": // Ed25519
            {
                // For Ed25519 the privateKey OCTET STRING wraps a second OCTET STRING that holds
                // the seed.
                var inhalt = new AsnReader(folge.ReadOctetString(), AsnEncodingRules.BER).ReadOctetString();
                var schluessel = Ed25519Privat.AusSaat(inhalt, "");
                CryptographicOperations.ZeroMemory(inhalt);
                return schluessel;
            }
            case "1.2.840.113549.1.1.1": // RSA
            {
                using var rsa = RSA.Create();
                // RSA is imported again from the whole DER by .NET, not from the fields this
                // reader has already consumed.
                rsa.ImportPkcs8PrivateKey(der, out _);
                return RsaPrivat.AusParametern(rsa.ExportParameters(true), "");
            }
            case "1.2.840.10045.2.1": // id-ecPublicKey
            {
                // For EC the privateKey octets are an SEC-1 ECPrivateKey; the curve is inferred by
                // AusSec1, not taken from the algorithm parameters.
                return AusSec1(folge.ReadOctetString());
            }
            default:
                throw new ProtokollException($"PKCS#8-Algorithmus {oid} wird nicht unterstützt.");
        }
    }

    /// <summary>Unverschlüsseltes SEC-1 (EC PRIVATE KEY); die Kurve folgt aus der Länge des öffentlichen Punkts.</summary>
    private static EcdsaPrivat AusSec1(byte[] der)
    {
        // Skips the version and takes the private scalar octets. It then scans the optional tagged
        // fields: [1] holds the public point as a BIT STRING, and every other field, such as [0],
        // is skipped.
        var reader = new AsnReader(der, AsnEncodingRules.BER);
        var folge = reader.ReadSequence();
        folge.ReadInteger();
        var zahl = folge.ReadOctetString();
        byte[]? punkt = null;
        while (folge.HasData)
        {
            var tag = folge.PeekTag();
            if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
            {
                punkt = folge.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1)).ReadBitString(out _);
            }
            else
            {
                folge.ReadEncodedValue();
            }
        }
        if (punkt is null)
        {
            throw new ProtokollException("EC-Schlüssel ohne öffentlichen Punkt wird nicht unterstützt.");
        }
        // The length of an uncompressed point, 1 + 2 × field size, selects the curve: 65 = 1 +
        // 2·32, 97 = 1 + 2·48, 133 = 1 + 2·66. Any other length, including a compressed point, is
        // rejected.
        var kurve = punkt.Length switch
        {
            65 => "nistp256",
            97 => "nistp384",
            133 => "nistp521",
            _ => throw new ProtokollException("ECDSA-Kurve wird nicht unterstützt."),
        };
        var (curve, laenge, _) = EcdsaSchluessel.Kurve(kurve);
        var parameter = EcdsaSchluessel.PunktZuParametern(curve, laenge, punkt);
        // The scalar octets are padded on the left to the field width, because the encoding may
        // have dropped leading zero bytes.
        parameter.D = Links(zahl, laenge);
        try
        {
            return EcdsaPrivat.AusParametern(kurve, parameter, "");
        }
        finally
        {
            // The padded copy and the original scalar octets are both zeroed, even if
            // AusParametern throws.
            CryptographicOperations.ZeroMemory(parameter.D);
            CryptographicOperations.ZeroMemory(zahl);
        }
    }

    /// <summary>PKCS#8 als PEM, mit Kennwort verschlüsselt (nicht für Ed25519).</summary>
    private static string SchreibePkcs8(PrivaterSchluessel schluessel, string? kennwort)
    {
        byte[] der;
        // Ed25519 is encoded by hand as PrivateKeyInfo with version 0, the Ed25519 OID and the
        // seed wrapped in a nested OCTET STRING, the shape AusPkcs8 reads back.
        if (schluessel is Ed25519Privat ed)
        {
            var inhalt = new AsnWriter(AsnEncodingRules.DER);
            inhalt.WriteOctetString(ed.Saat);
            var oktette = inhalt.Encode();
            var daten = new AsnWriter(AsnEncodingRules.DER);
            using (daten.PushSequence())
            {
                daten.WriteInteger(0);
                using (daten.PushSequence())
                {
                    daten.WriteObjectIdentifier("1.3.101.112"); // Ed25519
                }
                daten.WriteOctetString(oktette);
            }
            der = daten.Encode();
            // Only unencrypted output exists for Ed25519; with a passphrase, NotSupportedException
            // reaches the caller of Schreibe unchanged.
            if (string.IsNullOrEmpty(kennwort))
            {
                return Pem("PRIVATE KEY", der, 64);
            }
            throw new NotSupportedException("Verschlüsseltes PKCS#8 für Ed25519 wird nicht geschrieben; OpenSSH- oder PPK-Format verwenden.");
        }
        string text;
        // RSA and ECDSA go through the platform exporters. Encrypted output uses AES-256-CBC with
        // PBKDF2-SHA256 and 600,000 iterations, within the 10,000,000 cap that
        // AusVerschluesseltemPkcs8 applies on reading.
        if (schluessel is RsaPrivat rsaS)
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(rsaS.ExportiereParameter());
            text = string.IsNullOrEmpty(kennwort)
                ? rsa.ExportPkcs8PrivateKeyPem()
                : rsa.ExportEncryptedPkcs8PrivateKeyPem(kennwort, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600_000));
        }
        else if (schluessel is EcdsaPrivat ecdsaS)
        {
            using var ecdsa = ECDsa.Create(ecdsaS.ExportiereParameter());
            text = string.IsNullOrEmpty(kennwort)
                ? ecdsa.ExportPkcs8PrivateKeyPem()
                : ecdsa.ExportEncryptedPkcs8PrivateKeyPem(kennwort, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600_000));
        }
        else
        {
            throw new NotSupportedException("Unbekannter Schlüssel.");
        }
        return text;
    }

    /// <summary>Entschlüsselung nach DEK-Info: EVP_BytesToKey mit MD5 in OpenSSLs Reihenfolge.</summary>
    private static byte[] EntschluesseleDekInfo(byte[] daten, string dekInfo, string kennwort)
    {
        // DEK-Info has the form "ALGORITHM,HEXIV"; splitting at the first comma only keeps the IV
        // text whole.
        var teile = dekInfo.Split(',', 2);
        if (teile.Length != 2)
        {
            throw new ProtokollException("DEK-Info unvollständig.");
        }
        // The IV is 16 bytes for AES and 8 for DES-EDE3-CBC; its first 8 bytes also act as the
        // salt of the key derivation below.
        var iv = Convert.FromHexString(teile[1].Trim());
        int laenge = teile[0].Trim() switch
        {
            "AES-128-CBC" => 16,
            "AES-192-CBC" => 24,
            "AES-256-CBC" => 32,
            "DES-EDE3-CBC" => 24,
            _ => throw new ProtokollException($"PEM-Verschlüsselung „{teile[0]}“ wird nicht unterstützt."),
        };
        var pw = Encoding.UTF8.GetBytes(kennwort);
        var schluessel = new byte[laenge];
        var vorig = Array.Empty<byte>();
        var geschrieben = 0;
        // Each round hashes the previous digest, then the password, then the salt, and appends up
        // to 16 bytes. AES-256 needs 32 bytes, so two rounds are run: D1 = MD5(pw‖salt), D2 =
        // MD5(D1‖pw‖salt), key = D1‖D2. AES-128 stops after D1.
        while (geschrieben < laenge)
        {
            var ivkopf = iv.AsSpan(0, 8);
            var quelle = new byte[vorig.Length + pw.Length + ivkopf.Length];
            var pos = 0;
            new ReadOnlySpan<byte>(vorig).CopyTo(quelle.AsSpan(pos, vorig.Length));
            pos += vorig.Length;
            new ReadOnlySpan<byte>(pw).CopyTo(quelle.AsSpan(pos, pw.Length));
            pos += pw.Length;
            ivkopf.CopyTo(quelle.AsSpan(pos));
            vorig = MD5.HashData(quelle);
            var n = Math.Min(vorig.Length, laenge - geschrieben);
            vorig.AsSpan(0, n).CopyTo(schluessel.AsSpan(geschrieben));
            geschrieben += n;
        }
        CryptographicOperations.ZeroMemory(pw);
        try
        {
            // The algorithm is chosen again from the DEK-Info name: Triple DES with a 24-byte key
            // for DES-EDE3-CBC, AES with 16, 24 or 32 bytes otherwise.
            using (var aes = teile[0].Trim() == "DES-EDE3-CBC" ? (SymmetricAlgorithm)TripleDES.Create() : Aes.Create())
            {
                aes.Key = schluessel;
                // PKCS7 padding is stripped here; a wrong key usually fails at this step and is
                // reported as a wrong password.
                return aes.DecryptCbc(daten, iv, PaddingMode.PKCS7);
            }
        }
        catch (CryptographicException e)
        {
            throw new KennwortException("Das Kennwort der Schlüsseldatei ist falsch.", e);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(schluessel);
        }
    }

    // ------------------------------------------------------------------ PuTTY.

    private static PrivaterSchluessel LiesPpk(string text, string? kennwort)
    {
        // Carriage returns are removed, so files with CRLF line ends parse the same as LF files.
        var zeilen = text.Replace("\r", "", StringComparison.Ordinal).Split('\n');
        var kopf = new Dictionary<string, string>(StringComparer.Ordinal);
        byte[] oeffentlich = [];
        byte[] privat = [];
        var version = 0;
        var typ = "";
        for (var i = 0; i < zeilen.Length; i++)
        {
            var zeile = zeilen[i];
            // Lines with no ": " after at least one character are skipped; this is how stray lines
            // outside a counted block are ignored.
            var sep = zeile.IndexOf(": ", StringComparison.Ordinal);
            if (sep <= 0)
            {
                continue;
            }
            var name = zeile[..sep];
            var wert = zeile[(sep + 2)..];
            if (name.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
            {
                // The version is the number after the 20-character prefix "PuTTY-User-Key-File-",
                // e.g. 3 for "PuTTY-User-Key-File-3"; the header's value is the key type.
                version = int.Parse(name[20..], System.Globalization.CultureInfo.InvariantCulture);
                typ = wert;
            }
            else if (name is "Public-Lines" or "Private-Lines")
            {
                var anzahl = int.Parse(wert, System.Globalization.CultureInfo.InvariantCulture);
                // A line count must lie in 0–4096 and fit in the remaining lines. The following
                // anzahl lines are joined and decoded, and i then skips them so they are not read
                // as headers.
                if (anzahl is < 0 or > 4096 || i + anzahl >= zeilen.Length)
                {
                    throw new ProtokollException("PPK-Datei mit ungültiger Zeilenzahl.");
                }
                var blatt = Convert.FromBase64String(string.Concat(zeilen.AsSpan(i + 1, anzahl).ToArray()));
                if (name == "Public-Lines")
                {
                    oeffentlich = blatt;
                }
                else
                {
                    privat = blatt;
                }
                i += anzahl;
            }
            else
            {
                // All other headers, such as Encryption, Comment, Private-MAC and the Argon2
                // fields, are kept for later; a repeated name keeps its last value.
                kopf[name] = wert;
            }
        }
        if (version is not 2 and not 3)
        {
            throw new ProtokollException($"PPK-Version {version} wird nicht unterstützt.");
        }
        var verschluesselung = kopf.GetValueOrDefault("Encryption") ?? "none";
        var kommentar = kopf.GetValueOrDefault("Comment") ?? "";
        // A missing MAC becomes an empty array, which never equals a computed MAC, so the check
        // below fails.
        var mac = Convert.FromHexString(kopf.GetValueOrDefault("Private-MAC") ?? "");

        byte[] macSchluessel;
        if (verschluesselung == "aes256-cbc")
        {
            if (kennwort is null)
            {
                throw new KennwortException("Die PPK-Datei ist verschlüsselt; ein Kennwort ist nötig.");
            }
            var (aesSchluessel, iv, mk) = PpkSchluessel(version, kennwort, kopf);
            macSchluessel = mk;
            if (privat.Length % 16 != 0)
            {
                throw new ProtokollException("PPK: privater Teil passt nicht zur Blockgrösse.");
            }
            using var aes = Aes.Create();
            aes.Key = aesSchluessel;
            // PaddingMode.None is used because the padding bytes stay in privat and are covered by
            // the MAC.
            privat = aes.DecryptCbc(privat, iv, PaddingMode.None);
            CryptographicOperations.ZeroMemory(aesSchluessel);
        }
        else if (verschluesselung == "none")
        {
            // Unencrypted version 3 files use an empty HMAC key; version 2 files use the key
            // derived from an empty passphrase.
            macSchluessel = version == 3 ? [] : PpkMacSchluesselV2("");
        }
        else
        {
            throw new ProtokollException($"PPK-Verschlüsselung „{verschluesselung}“ wird nicht unterstützt.");
        }

        // The MAC covers the decrypted private blob. For an encrypted file it therefore fails both
        // for a wrong passphrase and for a file that was altered.
        var pruefsumme = PpkMac(version, macSchluessel, typ, verschluesselung, kommentar, oeffentlich, privat);
        CryptographicOperations.ZeroMemory(macSchluessel);
        if (!CryptographicOperations.FixedTimeEquals(pruefsumme, mac))
        {
            CryptographicOperations.ZeroMemory(privat);
            // Without encryption a mismatch can only mean the file was changed; with encryption it
            // is reported as a wrong passphrase.
            throw verschluesselung == "none"
                ? new ProtokollException("PPK-Datei ist verfälscht (MAC stimmt nicht).")
                : new KennwortException("Das Kennwort der PPK-Datei ist falsch.");
        }
        try
        {
            var schluessel = AusPpk(typ, oeffentlich, privat);
            schluessel.Kommentar = kommentar;
            return schluessel;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privat);
        }
    }

    /// <summary>Privater Teil eines PPK-Schlüssels gegen den öffentlichen Teil.</summary>
    private static PrivaterSchluessel AusPpk(string typ, byte[] oeffentlich, byte[] privat)
    {
        // The public blob supplies the type and the public fields, while the private blob holds
        // only the secret fields, so two readers walk them side by side.
        var pub = new SshLeser(oeffentlich);
        if (pub.TextAscii() != typ)
        {
            throw new ProtokollException("PPK: Typ im öffentlichen Teil passt nicht.");
        }
        var leser = new SshLeser(privat);
        PrivaterSchluessel schluessel;
        switch (typ)
        {
            case "ssh-rsa":
            {
                // In the public blob RSA stores e before n.
                var e = pub.MpintPositiv();
                var n = pub.MpintPositiv();
                var d = leser.MpintPositiv();
                // The private blob holds d, p, q and then iqmp, which is not read.
                var p = leser.MpintPositiv();
                var q = leser.MpintPositiv();
                schluessel = RsaPrivat.AusZahlen(n, e, d, p, q, "");
                break;
            }
            case "ssh-ed25519":
                // Skips the public point; the first string of the private blob is the seed.
                pub.Text(); // nur der öffentliche Punkt
                schluessel = Ed25519Privat.AusSaat(leser.Text(), "");
                break;
            case "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521":
            {
                var kurve = pub.TextAscii();
                var punkt = pub.Text();
                var (curve, laenge, _) = EcdsaSchluessel.Kurve(kurve);
                var parameter = EcdsaSchluessel.PunktZuParametern(curve, laenge, punkt);
                parameter.D = Links(leser.MpintPositiv(), laenge);
                schluessel = EcdsaPrivat.AusParametern(kurve, parameter, "");
                CryptographicOperations.ZeroMemory(parameter.D);
                break;
            }
            default:
                throw new ProtokollException($"PPK-Schlüsseltyp „{typ}“ wird nicht unterstützt.");
        }
        // Final consistency check; on a mismatch the key built so far is disposed before throwing.
        if (!schluessel.Oeffentlich.IstGleich(OeffentlicherSchluessel.Lies(oeffentlich)))
        {
            schluessel.Dispose();
            throw new ProtokollException("PPK: öffentlicher und privater Teil passen nicht zusammen.");
        }
        return schluessel;
    }

    /// <summary>
    /// Writes a version 2 or 3 PPK file with the fields and MAC layout that LiesPpk and AusPpk read
    /// back.
    /// </summary>
    private static string SchreibePpk(PrivaterSchluessel schluessel, string? kennwort, int version)
    {
        var oeffentlich = (schluessel.Oeffentlich is Zertifikat z ? z.Schluessel : schluessel.Oeffentlich);
        var typ = oeffentlich.Typ;
        var privat = new SshSchreiber(2048);
        switch (schluessel)
        {
            case RsaPrivat rsa:
            {
                var p = rsa.ExportiereParameter();
                // The RSA private blob order d, p, q, iqmp matches what AusPpk reads; it ignores
                // the last field.
                privat.MpintVorzeichenlos(p.D!);
                privat.MpintVorzeichenlos(p.P!);
                privat.MpintVorzeichenlos(p.Q!);
                privat.MpintVorzeichenlos(p.InverseQ!);
                CryptographicOperations.ZeroMemory(p.D!);
                CryptographicOperations.ZeroMemory(p.P!);
                CryptographicOperations.ZeroMemory(p.Q!);
                break;
            }
            case Ed25519Privat ed:
                privat.Text(ed.Saat);
                break;
            case EcdsaPrivat ecdsa:
            {
                var p = ecdsa.ExportiereParameter();
                privat.MpintVorzeichenlos(p.D!);
                CryptographicOperations.ZeroMemory(p.D!);
                break;
            }
            default:
                throw new NotSupportedException("Unbekannter Schlüssel.");
        }
        var verschluesselung = string.IsNullOrEmpty(kennwort) ? "none" : "aes256-cbc";
        var felder = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only encrypted version 3 files carry Argon2id parameters: memory 8192, 13 passes,
        // parallelism 1 and a fresh 16-byte salt, all within the limits PpkSchluessel checks.
        if (verschluesselung != "none" && version == 3)
        {
            felder["Key-Derivation"] = "Argon2id";
            felder["Argon2-Memory"] = "8192";
            felder["Argon2-Passes"] = "13";
            felder["Argon2-Parallelism"] = "1";
            felder["Argon2-Salt"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        }
        if (verschluesselung != "none")
        {
            // Pads the blob to a multiple of 16 for CBC. For example, 37 bytes need (16 − 5) % 16
            // = 11 more, and a length already aligned gets 0.
            var fehlend = (16 - privat.Laenge % 16) % 16;
            // Version 2 pads with the leading bytes of a SHA-1 over the unpadded blob, version 3
            // with random bytes; SHA-1 gives 20 bytes, enough for the at most 15 needed.
            var polster = version == 2
                ? SHA1.HashData(privat.Inhalt)[..fehlend]
                : RandomNumberGenerator.GetBytes(fehlend);
            privat.Roh(polster);
        }
        var klartext = privat.Inhalt.ToArray();
        privat.Leere();

        var chiffriert = klartext;
        byte[] macSchluessel;
        if (verschluesselung != "none")
        {
            var (aesSchluessel, iv, mk) = PpkSchluessel(version, kennwort!, felder);
            macSchluessel = mk;
            using var aes = Aes.Create();
            aes.Key = aesSchluessel;
            // PaddingMode.None because the blob was already padded to the block size above.
            chiffriert = aes.EncryptCbc(klartext, iv, PaddingMode.None);
            CryptographicOperations.ZeroMemory(aesSchluessel);
        }
        else
        {
            macSchluessel = version == 3 ? [] : PpkMacSchluesselV2("");
        }
        // The MAC is computed over the unencrypted padded blob, the same bytes LiesPpk checks
        // after decrypting.
        var mac = PpkMac(version, macSchluessel, typ, verschluesselung, schluessel.Kommentar, oeffentlich.Blob, klartext);
        var text = new StringBuilder();
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"PuTTY-User-Key-File-{version}: {typ}\n");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"Encryption: {verschluesselung}\n");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"Comment: {schluessel.Kommentar}\n");
        // Output order: type line, Encryption, Comment, public lines, any Argon2 fields, private
        // lines, then the MAC.
        AppendZeilen(text, "Public-Lines", oeffentlich.Blob);
        foreach (var (k, v) in felder)
        {
            text.Append(System.Globalization.CultureInfo.InvariantCulture, $"{k}: {v}\n");
        }
        AppendZeilen(text, "Private-Lines", chiffriert);
        CryptographicOperations.ZeroMemory(klartext);
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"Private-MAC: {Convert.ToHexStringLower(mac)}\n");
        return text.ToString();
    }

    private static void AppendZeilen(StringBuilder text, string name, byte[] daten)
    {
        var blatt = Convert.ToBase64String(daten);
        // The line count is the Base64 length rounded up to 64-character lines, e.g. 100
        // characters give 2 lines.
        var anzahl = (blatt.Length + 63) / 64;
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"{name}: {anzahl}\n");
        for (var i = 0; i < blatt.Length; i += 64)
        {
            text.Append(blatt.AsSpan(i, Math.Min(64, blatt.Length - i))).Append('\n');
        }
    }

    /// <summary>Symmetrischer Schlüssel, IV und MAC-Schlüssel (PPK 2 und 3).</summary>
    private static (byte[] Schluessel, byte[] Iv, byte[] MacSchluessel) PpkSchluessel(int version, string kennwort, Dictionary<string, string> felder)
    {
        var pw = Encoding.UTF8.GetBytes(kennwort);
        try
        {
            if (version == 2)
            {
                // Version 2: the key is SHA1(0,0,0,0‖pw) followed by the first 12 bytes of
                // SHA1(0,0,0,1‖pw), the IV is all zeros, and the MAC key comes from
                // PpkMacSchluesselV2.
                var ersteEingabe = new List<byte> { 0, 0, 0, 0 };
                ersteEingabe.AddRange(pw);
                var erster = SHA1.HashData(ersteEingabe.ToArray());
                var zweiteEingabe = new List<byte> { 0, 0, 0, 1 };
                zweiteEingabe.AddRange(pw);
                var zweiter = SHA1.HashData(zweiteEingabe.ToArray());
                // AES-256 braucht 32 Bytes: die 20 des ersten Hashes plus 12 des zweiten.
                var rest = zweiter.AsSpan(0, 12);
                var kombi = new byte[erster.Length + rest.Length];
                var pos = 0;
                new ReadOnlySpan<byte>(erster).CopyTo(kombi.AsSpan(pos, erster.Length));
                pos += erster.Length;
                rest.CopyTo(kombi.AsSpan(pos, rest.Length));
                pos += rest.Length;
                return (kombi, new byte[16], PpkMacSchluesselV2(kennwort));
            }
            // Version 3 takes the KDF name and parameters from the header fields; a missing field
            // raises KeyNotFoundException, which is turned into ProtokollException below.
            var kdf = felder.GetValueOrDefault("Key-Derivation") ?? "";
            var typ = kdf switch
            {
                "Argon2id" => Krypto.Argon2Typ.Argon2id,
                "Argon2i" => Krypto.Argon2Typ.Argon2i,
                "Argon2d" => Krypto.Argon2Typ.Argon2d,
                _ => throw new ProtokollException($"PPK-Schlüsselableitung „{kdf}“ wird nicht unterstützt."),
            };
            var speicher = int.Parse(felder["Argon2-Memory"], System.Globalization.CultureInfo.InvariantCulture);
            var durchgaenge = int.Parse(felder["Argon2-Passes"], System.Globalization.CultureInfo.InvariantCulture);
            var parallel = int.Parse(felder["Argon2-Parallelism"], System.Globalization.CultureInfo.InvariantCulture);
            // Limits: memory 8–1,048,576, passes 1–1000, parallelism 1–64; anything outside them
            // is refused before Argon2 runs.
            if (speicher is < 8 or > 1_048_576 || durchgaenge is < 1 or > 1000 || parallel is < 1 or > 64)
            {
                throw new ProtokollException("PPK: Argon2-Parameter ausserhalb der Deckel.");
            }
            var salt = Convert.FromHexString(felder["Argon2-Salt"]);
            // One 80-byte Argon2 output is split into bytes 0–31 as the AES-256 key, 32–47 as the
            // IV and 48–79 as the HMAC-SHA-256 key.
            var ausgabe = new byte[32 + 16 + 32];
            Krypto.Argon2.Berechne(typ, pw, salt, [], [], speicher, durchgaenge, parallel, ausgabe);
            return (ausgabe[..32], ausgabe[32..48], ausgabe[48..]);
        }
        catch (KeyNotFoundException e)
        {
            throw new ProtokollException("PPK: Argon2-Parameter fehlen.", e);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pw);
        }
    }

    private static byte[] PpkMacSchluesselV2(string kennwort)
    {
        // „putty-private-key-file-mac-key“ vor den UTF-8-Bytes des Kennworts.
        var vor = "putty-private-key-file-mac-key"u8;
        // The prefix and the passphrase bytes are hashed with SHA-1 into a 20-byte HMAC key; the
        // same function serves encrypted and unencrypted version 2 files.
        var pw = Encoding.UTF8.GetBytes(kennwort);
        var kombi = new byte[vor.Length + pw.Length];
        var pos = 0;
        vor.CopyTo(kombi.AsSpan(pos, vor.Length));
        pos += vor.Length;
        new ReadOnlySpan<byte>(pw).CopyTo(kombi.AsSpan(pos, pw.Length));
        pos += pw.Length;
        return SHA1.HashData(kombi);
    }

    private static byte[] PpkMac(int version, byte[] schluessel, string typ, string verschluesselung, string kommentar, byte[] oeffentlich, byte[] privat)
    {
        // Each field is written as a length-prefixed SSH string in the order type, encryption,
        // comment, public blob, private blob. Version 3 then uses HMAC-SHA-256, version 2
        // HMAC-SHA-1.
        var daten = new SshSchreiber(oeffentlich.Length + privat.Length + 256);
        daten.Text(typ);
        daten.Text(verschluesselung);
        daten.Text(kommentar);
        daten.Text(oeffentlich);
        daten.Text(privat);
        try
        {
            return version == 3
                ? HMACSHA256.HashData(schluessel, daten.Inhalt)
                : HMACSHA1.HashData(schluessel, daten.Inhalt);
        }
        finally
        {
            // The buffer holding the private blob is emptied whether hashing succeeds or not.
            daten.Leere();
        }
    }

    // ------------------------------------------------------------------ PEM-Hülle.

    /// <summary>Base64-Inhalt eines PEM-Blockes samt Kopf-Eigenschaften.</summary>
    private static string PemInhalt(string text, string etikett, out Dictionary<string, string> kopf)
    {
        kopf = new Dictionary<string, string>(StringComparer.Ordinal);
        var anfang = text.IndexOf("-----BEGIN " + etikett + "-----", StringComparison.Ordinal);
        var ende = text.IndexOf("-----END " + etikett + "-----", StringComparison.Ordinal);
        // Both delimiters must be present, and END must come after BEGIN.
        if (anfang < 0 || ende < anfang)
        {
            throw new ProtokollException($"PEM-Block {etikett} unvollständig.");
        }
        var inhalt = new StringBuilder();
        // 16 is the length of "-----BEGIN " plus the closing "-----", so the slice starts right
        // after the label of the BEGIN line.
        foreach (var zeile in text[(anfang + etikett.Length + 16)..ende].Split('\n'))
        {
            var s = zeile.Trim();
            // A line with a colon after its first character counts as a header such as "Proc-Type:
            // 4,ENCRYPTED"; Base64 has no colon, so body lines are never taken for headers.
            var doppel = s.IndexOf(':', StringComparison.Ordinal);
            if (doppel > 0)
            {
                kopf[s[..doppel]] = s[(doppel + 1)..].Trim();
            }
            else
            {
                // Blank lines and the ends of lines add nothing, because every line is trimmed
                // first.
                inhalt.Append(s);
            }
        }
        return inhalt.ToString();
    }

    /// <summary>
    /// breite sets the Base64 line width: 70 for OpenSSH output, 64 for PKCS#8.
    /// </summary>
    private static string Pem(string etikett, ReadOnlySpan<byte> daten, int breite)
    {
        var blatt = Convert.ToBase64String(daten);
        var text = new StringBuilder();
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"-----BEGIN {etikett}-----\n");
        for (var i = 0; i < blatt.Length; i += breite)
        {
            text.Append(blatt.AsSpan(i, Math.Min(breite, blatt.Length - i))).Append('\n');
        }
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"-----END {etikett}-----\n");
        return text.ToString();
    }

    /// <summary>Eine vorzeichenlose Zahl links mit Nullen auf die Feldbreite auffüllen.</summary>
    private static byte[] Links(ReadOnlySpan<byte> wert, int laenge)
    {
        // For example, a 31-byte scalar for a 32-byte field gets one leading zero byte; a value
        // longer than the field is rejected.
        if (wert.Length > laenge)
        {
            throw new ProtokollException("Wert länger als das Feld der Kurve.");
        }
        var daten = new byte[laenge];
        wert.CopyTo(daten.AsSpan(laenge - wert.Length));
        return daten;
    }
}
