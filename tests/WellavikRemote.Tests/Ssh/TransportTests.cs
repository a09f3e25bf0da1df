using System.Security.Cryptography;
using System.Threading.Channels;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Teile des Transports, die Debians sshd nicht erreicht: ML-KEM und kaputte Kompression.</summary>
public sealed class TransportTests
{
    /// <summary>Der Server des Tests, nur für den Schlüsseltausch: Nachrichten gehen über zwei Kanäle.</summary>
    private sealed class KexGegenstelle : IKexKanal
    {
        public readonly Channel<byte[]> VomClient = Channel.CreateUnbounded<byte[]>();
        public readonly Channel<byte[]> ZumClient = Channel.CreateUnbounded<byte[]>();

        public ValueTask SendeAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch) =>
            VomClient.Writer.WriteAsync(nutzlast.ToArray(), abbruch);

        public async ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(CancellationToken abbruch) =>
            await ZumClient.Reader.ReadAsync(abbruch);
    }

    [Fact]
    public async Task MlKem768X25519_mit_dem_Kapsler_des_Pakets_auf_der_Serverseite()
    {
        KexGegenstelle server = new();
        KexEingaben eingaben = new("SSH-2.0-a", "SSH-2.0-b", [20], [20]);
        Task<KexErgebnis> client = Schluesseltausch.FuehreAusAsync("mlkem768x25519-sha256", server, eingaben, CancellationToken.None);

        SshLeser init = new(await server.VomClient.Reader.ReadAsync());
        Assert.Equal(Schluesseltausch.KexdhInit, init.Byte());
        byte[] cInit = init.Text().ToArray();
        // The client's init string holds the 1184-byte ML-KEM-768 encapsulation key, followed by
        // its 32-byte X25519 point at offset 1184.
        var ek = MLKemPublicKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, cInit[..1184]);
        MLKemEncapsulator kapsler = new(MLKemParameters.ml_kem_768);
        kapsler.Init(new ParametersWithRandom(ek, new SecureRandom()));
        byte[] kapsel = new byte[kapsler.EncapsulationLength];
        // The first 32 bytes take the ML-KEM secret and the last 32 the X25519 secret. K is the
        // SHA-256 of all 64 bytes.
        byte[] geheimnisse = new byte[64];
        kapsler.Encapsulate(kapsel, 0, kapsel.Length, geheimnisse, 0, 32);
        byte[] privat = RandomNumberGenerator.GetBytes(32);
        byte[] punkt = new byte[32];
        X25519.ScalarMultBase(privat, 0, punkt, 0);
        X25519.ScalarMult(privat, 0, cInit, 1184, geheimnisse, 32);

        SshSchreiber antwort = new(2048);
        antwort.Byte(Schluesseltausch.KexdhReply);
        antwort.Text([1, 2, 3]);
        // The reply carries the ciphertext and the server point in one string, in the same order
        // as the client's init.
        antwort.Text([.. kapsel, .. punkt]);
        antwort.Text([4, 5]);
        await server.ZumClient.Writer.WriteAsync(antwort.Inhalt.ToArray());

        // This is awaited only after the reply is queued, because the exchange cannot finish
        // before then.
        KexErgebnis ergebnis = await client;
        SshSchreiber k = new(40);
        k.Text(SHA256.HashData(geheimnisse));
        // K is expected as an SSH string of the 32-byte hash.
        Assert.Equal(k.Inhalt.ToArray(), ergebnis.KMpint);
        Assert.Equal([1, 2, 3], ergebnis.HostSchluesselBlob);
    }

    [Fact]
    public async Task Kompression_ueber_mehrere_Pakete_und_kaputte_Daten()
    {
        MemoryStream leitung = new();
        Paketschicht sender = new(leitung);
        sender.SchalteKompressionEin(senden: true, empfangen: false);
        // The three messages pass through one compression stream. The 3000 equal bytes check that
        // its state carries across packets.
        byte[][] nachrichten = [[94, 1, 2, 3], [.. Enumerable.Repeat((byte)7, 3000)], [2, 0, 0, 0, 0]];
        foreach (byte[] nachricht in nachrichten)
            await sender.SendeAsync(nachricht, CancellationToken.None);
        // A second layer without compression appends a plain packet to the same stream. The
        // receiver must try to inflate it, and that fails with InvalidDataException.
        Paketschicht ungepackt = new(leitung);
        await ungepackt.SendeAsync(new byte[] { 1, 2, 3, 4, 5, 6 }, CancellationToken.None);

        leitung.Position = 0;
        Paketschicht empfaenger = new(leitung);
        empfaenger.SchalteKompressionEin(senden: false, empfangen: true);
        foreach (byte[] nachricht in nachrichten)
            Assert.Equal(nachricht, (await empfaenger.EmpfangeAsync(CancellationToken.None)).ToArray());
        var fehler = await Assert.ThrowsAsync<ProtokollException>(() => empfaenger.EmpfangeAsync(CancellationToken.None).AsTask());
        Assert.IsType<InvalidDataException>(fehler.InnerException);
    }

    [Fact]
    public async Task Entpacken_endet_an_der_Paketgrenze()
    {
        MemoryStream leitung = new();
        Paketschicht sender = new(leitung);
        sender.SchalteKompressionEin(senden: true, empfangen: false);
        // 100,000 zeros compress into a small packet but inflate past the 32768 limit, so
        // inflating has to stop there and fail.
        await sender.SendeAsync(new byte[100_000], CancellationToken.None);
        leitung.Position = 0;
        Paketschicht empfaenger = new(leitung, maxPaket: 32768);
        empfaenger.SchalteKompressionEin(senden: false, empfangen: true);
        var fehler = await Assert.ThrowsAsync<ProtokollException>(() => empfaenger.EmpfangeAsync(CancellationToken.None).AsTask());
        Assert.IsType<InvalidDataException>(fehler.InnerException);
    }
}
