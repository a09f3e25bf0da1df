/*
 * Runs the client side of an SSH key exchange and returns the shared secret K, the exchange hash
 * H, the server's host key blob and its signature. FuehreAusAsync picks one procedure by name: a
 * hybrid post-quantum one, X25519, ECDH over a NIST curve, fixed-group Diffie-Hellman, or group
 * exchange. Each procedure sends its init message through SendeInitAsync and reads the reply
 * through LiesReply or LiesDhReply. It then encodes K and passes the method-specific exchange
 * values to Austauschhash. Buffers holding private keys and raw secrets are zeroed before the
 * procedure returns, so only the encoded K leaves it.
 */
using System.Numerics;
using System.Security.Cryptography;
using Wellavik.Global.Krypto;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Die Schlüsseltauschverfahren von SSH: ihre Nachrichten und die Berechnung des
/// <em>Austauschhashs</em> H.
/// </summary>
public static class Schluesseltausch
{
    // Nachrichtennummern des Diffie-Hellman- und des ECDH-Verfahrens (RFC 4253 §8).
    public const byte KexdhInit  = 30;
    /// <summary>
    /// Message numbers follow the SSH key exchange layout: the client sends 30 and the server
    /// replies with 31.
    /// </summary>
    public const byte KexdhReply = 31;

    // Gruppenexpansion (RFC 4419): SSH_MSG_KEX_DH_GEX_GROUP ist derselbe Wert wie KEXDH_REPLY.
    public const byte GexGroup = 31;
    /// <summary>
    /// Because GexGroup and KexdhReply are both 31, a 31 means something different depending on
    /// which procedure is running. Here it can only be read by a method that already knows the
    /// procedure.
    /// </summary>
    public const byte GexInit  = 32;
    public const byte GexReply = 33;
    public const byte GexRequest = 34;

    /// <summary>
    /// Group sizes in bits for group exchange. GexAsync sends them in the request and hashes them
    /// again in the same order, so both uses must stay in step or H will not match the server's.
    /// </summary>
    public const int GexMin        = 2048;
    public const int GexBevorzugt  = 4096;
    public const int GexMax        = 8192;

    /// <summary>Die unterstützten Schlüsseltauschverfahren, das bevorzugte zuerst.</summary>
    public static IReadOnlyList<string> Verfahren { get; } =
    [
        "mlkem768x25519-sha256",
        "sntrup761x25519-sha512",
        "sntrup761x25519-sha512@openssh.com",
        "curve25519-sha256",
        "curve25519-sha256@libssh.org",
        "ecdh-sha2-nistp256",
        "ecdh-sha2-nistp384",
        "ecdh-sha2-nistp521",
        "diffie-hellman-group-exchange-sha256",
        "diffie-hellman-group16-sha512",
        "diffie-hellman-group18-sha512",
        "diffie-hellman-group14-sha256"
    ];

    /// <summary>Ältere Verfahren mit SHA-1 oder zu kleiner Gruppe.</summary>
    public static IReadOnlyList<string> Altlasten { get; } =
    [
        "diffie-hellman-group14-sha1",
        "diffie-hellman-group-exchange-sha1",
        "diffie-hellman-group1-sha1"
    ];

    /// <summary>Ob der Name eines Schlüsseltauschs in dieser Fassung gesprochen wird.</summary>
    public static bool IstBekannt(string name) =>
        Verfahren.Contains(name) || Altlasten.Contains(name);

    /// <summary>Führt ein Schlüsseltauschverfahren durch und liefert K und H aus.</summary>
    /// <exception cref="ProtokollException">Das Verfahren ist unbekannt oder die Antwort des Servers
    /// ungültig, etwa bei einem ungültigen Punkt.</exception>
    public static async Task<KexErgebnis> FuehreAusAsync(string verfahren, IKexKanal kanal,
        KexEingaben eingaben, CancellationToken abbruch)
    {
        // The name is not checked here: a null name matches none of the constant arms, reaches the
        // discard arm and raises ProtokollException like any unknown name.
        ArgumentNullException.ThrowIfNull(kanal);
        ArgumentNullException.ThrowIfNull(eingaben);
        return verfahren switch
        {
            "mlkem768x25519-sha256" =>
                await MlKem768X25519Async(kanal, eingaben, abbruch).ConfigureAwait(false),
            "sntrup761x25519-sha512" or "sntrup761x25519-sha512@openssh.com" =>
                await Sntrup761X25519Async(kanal, eingaben, abbruch).ConfigureAwait(false),
            "curve25519-sha256" or "curve25519-sha256@libssh.org" =>
                await Curve25519Async(kanal, eingaben, abbruch).ConfigureAwait(false),
            "ecdh-sha2-nistp256" => await EcdhAsync(ECCurve.NamedCurves.nistP256, HashAlgorithmName.SHA256,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "ecdh-sha2-nistp384" => await EcdhAsync(ECCurve.NamedCurves.nistP384, HashAlgorithmName.SHA384,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "ecdh-sha2-nistp521" => await EcdhAsync(ECCurve.NamedCurves.nistP521, HashAlgorithmName.SHA512,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "diffie-hellman-group14-sha256" => await DhAsync(DhGruppen.Gruppe14, HashAlgorithmName.SHA256,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "diffie-hellman-group16-sha512" => await DhAsync(DhGruppen.Gruppe16, HashAlgorithmName.SHA512,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "diffie-hellman-group18-sha512" => await DhAsync(DhGruppen.Gruppe18, HashAlgorithmName.SHA512,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "diffie-hellman-group14-sha1" => await DhAsync(DhGruppen.Gruppe14, HashAlgorithmName.SHA1,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "diffie-hellman-group1-sha1" => await DhAsync(DhGruppen.Gruppe1, HashAlgorithmName.SHA1,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "diffie-hellman-group-exchange-sha256" => await GexAsync(HashAlgorithmName.SHA256,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            "diffie-hellman-group-exchange-sha1" => await GexAsync(HashAlgorithmName.SHA1,
                kanal, eingaben, abbruch).ConfigureAwait(false),
            _ => throw new ProtokollException($"Schlüsseltausch „{verfahren}“ wird nicht unterstützt.")
        };
    }

    // --- mlkem768x25519-sha256 -----------------------------------------------------------------

    private static async Task<KexErgebnis> MlKem768X25519Async(IKexKanal kanal, KexEingaben eingaben,
        CancellationToken abbruch)
    {
        // The sizes are ML-KEM-768's decapsulation key (2400) and an X25519 scalar (32).
        // geheimnisse holds the ML-KEM secret in bytes 0–31 and the X25519 secret in bytes 32–63.
        byte[] dk = new byte[2400];
        byte[] privat = new byte[32];
        byte[] geheimnisse = new byte[64];
        byte[] k = new byte[32];
        // Öffentlicher ML-KEM-Schlüssel (1184) und öffentlicher X25519-Punkt (32).
        byte[] cInit = new byte[1216];
        try
        {
            // The ML-KEM public key fills the first 1184 bytes of cInit and the X25519 point fills
            // the rest, so the client's single string is the two keys concatenated.
            MlKem768.ErzeugeSchluessel(cInit.AsSpan(0, 1184), dk);
            RandomNumberGenerator.Fill(privat);
            X25519.OeffentlicherSchluessel(privat, cInit.AsSpan(1184));
            await SendeInitAsync(kanal, KexdhInit, s => s.Text(cInit), abbruch).ConfigureAwait(false);

            // The channel must deliver exactly one whole message payload, with the message-number
            // byte first, since LiesReply starts reading at that byte.
            ReadOnlyMemory<byte> nachricht = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
            (byte[] hostBlob, byte[] sReply, byte[] signatur) = LiesReply(nachricht.Span, KexdhReply);

            // Die Antwort des Servers: Kapsel (1088) und öffentlicher X25519-Punkt (32), 1120 B.
            if (sReply.Length != 1120 ||
                !X25519.TryGemeinsamesGeheimnis(privat, sReply.AsSpan(1088), geheimnisse.AsSpan(32)))
                throw new ProtokollException("Ungültige Antwort des Servers auf mlkem768x25519-sha256 " +
                    "(falsche Länge oder X25519-Punkt kleiner Ordnung).");
            // Decapsulation runs only after the length and X25519 checks pass, so the 1088-byte
            // capsule slice always exists when it is read.
            MlKem768.Entkapsle(dk, sReply.AsSpan(0, 1088), geheimnisse.AsSpan(0, 32));
            // K is SHA-256 over 64 bytes: the ML-KEM secret followed by the X25519 secret.
            // Swapping the halves of geheimnisse would give a different K.
            SHA256.HashData(geheimnisse, k);

            // K geht bei diesem Verfahren als string in den Hash, nicht als mpint.
            SshSchreiber w = new(40);
            // The 32-byte digest as an SSH string is a 4-byte length plus 32 bytes, 36 in all,
            // which fits the initial capacity of 40.
            w.Text(k);
            byte[] kText = w.Inhalt.ToArray();
            w.Leere();

            // Q_C and Q_S enter the hash as the same full strings that went over the wire, cInit
            // and the unsplit reply.
            byte[] h = Austauschhash(HashAlgorithmName.SHA256, eingaben, hostBlob, s =>
            {
                s.Text(cInit);
                s.Text(sReply);
            }, kText);
            return new KexErgebnis(kText, h, hostBlob, signatur, HashAlgorithmName.SHA256);
        }
        finally
        {
            // Runs on success and on any exception, including a cancelled receive. The encoded
            // kText and the hash are not zeroed because they are returned.
            CryptographicOperations.ZeroMemory(dk);
            CryptographicOperations.ZeroMemory(privat);
            CryptographicOperations.ZeroMemory(geheimnisse);
            CryptographicOperations.ZeroMemory(k);
        }
    }

    // --- sntrup761x25519-sha512 ----------------------------------------------------------------

    private static async Task<KexErgebnis> Sntrup761X25519Async(IKexKanal kanal, KexEingaben eingaben,
        CancellationToken abbruch)
    {
        // The same scheme as the ML-KEM procedure, with sntrup761 sizes: 1763-byte secret key,
        // 1158-byte public key, 1039-byte capsule.
        byte[] sk = new byte[1763];
        byte[] privat = new byte[32];
        byte[] geheimnisse = new byte[64];
        byte[] k = new byte[64];
        // Öffentlicher sntrup761-Schlüssel (1158) und öffentlicher X25519-Punkt (32).
        byte[] cInit = new byte[1190];
        try
        {
            Sntrup761.ErzeugeSchluessel(cInit.AsSpan(0, 1158), sk);
            RandomNumberGenerator.Fill(privat);
            X25519.OeffentlicherSchluessel(privat, cInit.AsSpan(1158));
            await SendeInitAsync(kanal, KexdhInit, s => s.Text(cInit), abbruch).ConfigureAwait(false);

            ReadOnlyMemory<byte> nachricht = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
            (byte[] hostBlob, byte[] sReply, byte[] signatur) = LiesReply(nachricht.Span, KexdhReply);

            // Die Antwort des Servers: Kapsel (1039) und öffentlicher X25519-Punkt (32), 1071 B.
            if (sReply.Length != 1071 ||
                !X25519.TryGemeinsamesGeheimnis(privat, sReply.AsSpan(1039), geheimnisse.AsSpan(32)))
                throw new ProtokollException("Ungültige Antwort des Servers auf sntrup761x25519-sha512 " +
                    "(falsche Länge oder X25519-Punkt kleiner Ordnung).");
            Sntrup761.Entkapsle(sk, sReply.AsSpan(0, 1039), geheimnisse.AsSpan(0, 32));
            // SHA-512 here gives a 64-byte K. As a string that makes 68 bytes, which is why the
            // writer below starts at 80.
            SHA512.HashData(geheimnisse, k);

            SshSchreiber w = new(80);
            w.Text(k);
            byte[] kText = w.Inhalt.ToArray();
            w.Leere();

            byte[] h = Austauschhash(HashAlgorithmName.SHA512, eingaben, hostBlob, s =>
            {
                s.Text(cInit);
                s.Text(sReply);
            }, kText);
            return new KexErgebnis(kText, h, hostBlob, signatur, HashAlgorithmName.SHA512);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sk);
            CryptographicOperations.ZeroMemory(privat);
            CryptographicOperations.ZeroMemory(geheimnisse);
            CryptographicOperations.ZeroMemory(k);
        }
    }

    // --- curve25519-sha256 ---------------------------------------------------------------------

    private static async Task<KexErgebnis> Curve25519Async(IKexKanal kanal, KexEingaben eingaben,
        CancellationToken abbruch)
    {
        // Only the scalar and the shared secret are secret. The public point is not zeroed because
        // it is needed again for the hash.
        byte[] privat = new byte[32];
        byte[] oeffentlich = new byte[32];
        byte[] geheimnis = new byte[32];
        try
        {
            RandomNumberGenerator.Fill(privat);
            X25519.OeffentlicherSchluessel(privat, oeffentlich);
            await SendeInitAsync(kanal, KexdhInit, s => s.Text(oeffentlich), abbruch).ConfigureAwait(false);

            ReadOnlyMemory<byte> nachricht = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
            (byte[] hostBlob, byte[] serverPunkt, byte[] signatur) = LiesReply(nachricht.Span, KexdhReply);

            // The length is checked first, so TryGemeinsamesGeheimnis only ever sees 32 bytes. A
            // false result is reported the same way as a wrong length.
            if (serverPunkt.Length != 32 || !X25519.TryGemeinsamesGeheimnis(privat, serverPunkt, geheimnis))
                throw new ProtokollException(
                    "Ungültiger X25519-Schlüssel des Servers (falsche Länge oder kleine Ordnung).");

            // Das gemeinsame Geheimnis geht als vorzeichenloser mpint in den Hash.
            SshSchreiber mpint = new(40);
            // In mpint form the 32 secret bytes lose leading zeros or gain a zero sign byte. The
            // worst case is 4 + 1 + 32 = 37 bytes, within the capacity of 40.
            mpint.MpintVorzeichenlos(geheimnis);
            byte[] kMpint = mpint.Inhalt.ToArray();
            mpint.Leere();

            byte[] h = Austauschhash(HashAlgorithmName.SHA256, eingaben, hostBlob, s =>
            {
                s.Text(oeffentlich);
                s.Text(serverPunkt);
            }, kMpint);
            return new KexErgebnis(kMpint, h, hostBlob, signatur, HashAlgorithmName.SHA256);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privat);
            CryptographicOperations.ZeroMemory(geheimnis);
        }
    }

    // --- ecdh-sha2-nistp256/384/521 ------------------------------------------------------------

    private static async Task<KexErgebnis> EcdhAsync(ECCurve kurve, HashAlgorithmName hash,
        IKexKanal kanal, KexEingaben eingaben, CancellationToken abbruch)
    {
        using ECDiffieHellman meiner = ECDiffieHellman.Create(kurve);
        // Exporting with false gives only the public point Q. The private scalar stays inside the
        // ECDiffieHellman object.
        ECParameters parameter = meiner.ExportParameters(false);
        // The coordinate length follows the curve: 32 bytes for P-256, 48 for P-384, 66 for P-521.
        // For P-521 the sent point is 1 + 2·66 = 133 bytes.
        int koordinate = parameter.Q.X!.Length;

        // Unkomprimierter Punkt: 0x04 || X || Y.
        byte[] punkt = [0x04, .. parameter.Q.X, .. parameter.Q.Y!];
        await SendeInitAsync(kanal, KexdhInit, s => s.Text(punkt), abbruch).ConfigureAwait(false);

        ReadOnlyMemory<byte> nachricht = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
        (byte[] hostBlob, byte[] serverPunkt, byte[] signatur) =
            LiesReply(nachricht.Span, KexdhReply);

        // The server point is turned into parameters with the same curve and coordinate length as
        // the client's own key.
        ECParameters serverParam = EcdsaSchluessel.PunktZuParametern(kurve, koordinate, serverPunkt);
        byte[] k;
        try
        {
            using ECDiffieHellman seiner = ECDiffieHellman.Create(serverParam);
            // Creating the server key from its parameters is what throws CryptographicException
            // for a point off the curve. The catch turns that into a protocol error.
            k = meiner.DeriveRawSecretAgreement(seiner.PublicKey);
        }
        catch (CryptographicException ausnahme)
        {
            throw new ProtokollException("ECDH-Punkt des Servers liegt nicht auf der Kurve.", ausnahme);
        }

        // Das gemeinsame Geheimnis geht als vorzeichenloser mpint in den Hash (RFC 5656 §4).
        SshSchreiber mpint = new(80);
        mpint.MpintVorzeichenlos(k);
        // The raw secret is zeroed right after encoding, so only the mpint copy outlives this
        // step.
        CryptographicOperations.ZeroMemory(k);
        byte[] kMpint = mpint.Inhalt.ToArray();
        mpint.Leere();

        byte[] h = Austauschhash(hash, eingaben, hostBlob, w =>
        {
            w.Text(punkt);
            w.Text(serverPunkt);
        }, kMpint);
        return new KexErgebnis(kMpint, h, hostBlob, signatur, hash);
    }

    // --- diffie-hellman-group14/16/18-sha256/512 und group14-sha1 ------------------------------

    private static async Task<KexErgebnis> DhAsync(BigInteger p, HashAlgorithmName hash,
        IKexKanal kanal, KexEingaben eingaben, CancellationToken abbruch)
    {
        (BigInteger x, BigInteger e) = DhSchluessel(p, DhGruppen.Generator);
        // For fixed groups the generator always comes from DhGruppen, and only p changes with the
        // procedure name.
        await SendeInitAsync(kanal, KexdhInit, s => s.Mpint(e), abbruch).ConfigureAwait(false);

        ReadOnlyMemory<byte> nachricht = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
        (byte[] hostBlob, BigInteger f, byte[] signatur) = LiesDhReply(nachricht.Span, KexdhReply);

        // DhGeheimnis checks f before exponentiating, so a reply with f = 1 or f = p−1 fails here
        // before any hash is computed.
        byte[] kMpint = DhGeheimnis(f, x, p);
        byte[] h = Austauschhash(hash, eingaben, hostBlob, w => { w.Mpint(e); w.Mpint(f); }, kMpint);
        return new KexErgebnis(kMpint, h, hostBlob, signatur, hash);
    }

    // --- diffie-hellman-group-exchange-sha256/sha1 ---------------------------------------------

    private static async Task<KexErgebnis> GexAsync(HashAlgorithmName hash, IKexKanal kanal,
        KexEingaben eingaben, CancellationToken abbruch)
    {
        // Anfrage: kleinste, bevorzugte und größte Gruppengröße in Bit.
        await SendeInitAsync(kanal, GexRequest, s =>
        {
            // The three values go as uint32 in min, preferred, max order, and the group reply is
            // then matched against this range.
            s.Zahl32(GexMin);
            s.Zahl32(GexBevorzugt);
            s.Zahl32(GexMax);
        }, abbruch).ConfigureAwait(false);

        ReadOnlyMemory<byte> gruppe = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
        SshLeser l = new(gruppe.Span);
        // The group message must arrive before any e is computed, because the exponent is formed
        // in the group the server picks.
        if (l.Byte() != GexGroup)
            throw new ProtokollException("Erwartet war SSH_MSG_KEX_DH_GEX_GROUP.");
        // p and g are read as positive mpints and converted big-endian and unsigned. Any extra
        // bytes after g reject the whole message.
        BigInteger p = new(l.MpintPositiv(), isUnsigned: true, isBigEndian: true);
        BigInteger g = new(l.MpintPositiv(), isUnsigned: true, isBigEndian: true);
        if (!l.IstAmEnde)
            throw new ProtokollException("SSH_MSG_KEX_DH_GEX_GROUP hat überzählige Bytes.");

        // Was der Server liefert, muss in den vereinbarten Grenzen liegen; p muss ungerade sein
        // und 1 < g < p-1 gelten.
        long bits = p.GetBitLength();
        // As an example, a 1024-bit p fails the lower bound of 2048, and g = p−1 or g = 1 fails
        // the generator range. An even p is rejected regardless of its size.
        if (bits is < GexMin or > GexMax || p.IsEven || g <= 1 || g >= p - 1)
            throw new ProtokollException($"Ungültige DH-Gruppe des Servers ({bits} Bit).");

        (BigInteger x, BigInteger e) = DhSchluessel(p, g);
        // Unlike the fixed groups, the init here is number 32, and the reply is expected as 33.
        await SendeInitAsync(kanal, GexInit, s => s.Mpint(e), abbruch).ConfigureAwait(false);

        ReadOnlyMemory<byte> nachricht = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
        (byte[] hostBlob, BigInteger f, byte[] signatur) = LiesDhReply(nachricht.Span, GexReply);

        byte[] kMpint = DhGeheimnis(f, x, p);
        byte[] h = Austauschhash(hash, eingaben, hostBlob, w =>
        {
            // The request values, p and g come before e and f, so the hashed block mirrors the
            // order of the messages exchanged.
            w.Zahl32(GexMin);
            w.Zahl32(GexBevorzugt);
            w.Zahl32(GexMax);
            w.Mpint(p);
            w.Mpint(g);
            w.Mpint(e);
            w.Mpint(f);
        }, kMpint);
        return new KexErgebnis(kMpint, h, hostBlob, signatur, hash);
    }

    // --- Bausteine -----------------------------------------------------------------------------

    /// <summary>Ein eigener Zufallsexponent x (512 Bit, mindestens 2) und e = g^x mod p.</summary>
    private static (BigInteger x, BigInteger e) DhSchluessel(BigInteger p, BigInteger g)
    {
        // 64 random bytes give an exponent of at most 512 bits, independent of the size of p.
        byte[] zufall = new byte[64];
        BigInteger x;
        do
        {
            RandomNumberGenerator.Fill(zufall);
            // Reading the bytes unsigned keeps x non-negative. The loop only repeats for the
            // values 0 and 1, so a second round is practically never needed.
            x = new BigInteger(zufall, isUnsigned: true, isBigEndian: true);
        } while (x < 2);
        CryptographicOperations.ZeroMemory(zufall);
        // The exponent x is returned to the caller unchanged as a BigInteger. Only the byte buffer
        // is zeroed.
        return (x, BigInteger.ModPow(g, x, p));
    }

    /// <summary>Der gemeinsame Schlüssel K = f^x mod p, als mpint.</summary>
    private static byte[] DhGeheimnis(BigInteger f, BigInteger x, BigInteger p)
    {
        // The check allows only 1 < f < p−1. With p = 23, for example, the values 0, 1, 22 and
        // anything at or above 23 are rejected.
        if (f <= 1 || f >= p - 1)
            throw new ProtokollException("Ungültiger DH-Wert f des Servers.");
        BigInteger k = BigInteger.ModPow(f, x, p);
        // Capacity is p's byte count plus room for the 4-byte length and a possible sign byte,
        // since K is smaller than p.
        SshSchreiber mpint = new(p.GetByteCount() + 8);
        mpint.Mpint(k);
        byte[] ergebnis = mpint.Inhalt.ToArray();
        mpint.Leere();
        return ergebnis;
    }

    private static async ValueTask SendeInitAsync(IKexKanal kanal, byte nummer,
        Action<SshSchreiber> inhalt, CancellationToken abbruch)
    {
        // The message-number byte goes first and the callback appends the body. A copy of the
        // written bytes is what the channel receives.
        SshSchreiber w = new(1100);
        w.Byte(nummer);
        inhalt(w);
        await kanal.SendeAsync(w.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
    }

    private static (byte[] hostBlob, byte[] serverPunkt, byte[] signatur) LiesReply(
        ReadOnlySpan<byte> nachricht, byte nummer)
    {
        SshLeser l = new(nachricht);
        // A wrong first byte rejects the message before any field is read, so a message of another
        // type is never parsed as a reply.
        if (l.Byte() != nummer)
            throw new ProtokollException("Unerwartete Nachricht statt der Antwort des Schlüsseltauschs.");
        byte[] hostBlob = l.Text().ToArray();
        byte[] serverPunkt = l.Text().ToArray();
        byte[] signatur = l.Text().ToArray();
        // All three fields are strings, and trailing data is refused. The format therefore matches
        // exactly K_S, one point string and one signature string.
        if (!l.IstAmEnde)
            throw new ProtokollException("Antwort des Schlüsseltauschs hat überzählige Bytes.");
        return (hostBlob, serverPunkt, signatur);
    }

    private static (byte[] hostBlob, BigInteger f, byte[] signatur) LiesDhReply(
        ReadOnlySpan<byte> nachricht, byte nummer)
    {
        SshLeser l = new(nachricht);
        if (l.Byte() != nummer)
            throw new ProtokollException("Unerwartete Nachricht statt der DH-Antwort.");
        byte[] hostBlob = l.Text().ToArray();
        // Here the middle field is f as a positive mpint rather than a string. That is the only
        // difference from LiesReply.
        BigInteger f = new(l.MpintPositiv(), isUnsigned: true, isBigEndian: true);
        byte[] signatur = l.Text().ToArray();
        if (!l.IstAmEnde)
            throw new ProtokollException("DH-Antwort hat überzählige Bytes.");
        return (hostBlob, f, signatur);
    }

    /// <summary>
    /// H = HASH(V_C || V_S || I_C || I_S || K_S || Austausch || K).
    /// Der Austausch (e, f bzw. Q_C, Q_S) schreibt sich im Rufer, denn sein Format hängt vom
    /// Verfahren ab; K kommt bereits fertig kodiert.
    /// </summary>
    internal static byte[] Austauschhash(HashAlgorithmName hash, KexEingaben eingaben,
        ReadOnlySpan<byte> hostBlob, Action<SshSchreiber> mitte, ReadOnlySpan<byte> kMpint)
    {
        // The fields are written in the order of the SSH exchange hash: client version, server
        // version, both KEXINIT payloads, then the host key. Reordering them changes H.
        SshSchreiber w = new(4096);
        w.Text(eingaben.VersionClient);
        w.Text(eingaben.VersionServer);
        w.Text(eingaben.KexInitClient);
        w.Text(eingaben.KexInitServer);
        w.Text(hostBlob);
        // The callback adds the procedure's own exchange values between the host key and K.
        mitte(w);
        // K is appended raw because each caller has already encoded it, either as an mpint or as a
        // string.
        w.Roh(kMpint);

        using IncrementalHash h = IncrementalHash.CreateHash(hash);
        h.AppendData(w.Inhalt);
        // The buffer is emptied once its bytes are in the hash, and only the digest is returned.
        w.Leere();
        return h.GetHashAndReset();
    }
}
