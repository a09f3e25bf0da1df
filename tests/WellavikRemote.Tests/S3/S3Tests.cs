using System.Security.Cryptography;
using Wellavik.Remote.Motor;
using Wellavik.Remote.S3;
using Wellavik.Remote.Tests.Motor;

namespace Wellavik.Remote.Tests.S3;

/// <summary>Gegen moto: S3 als Dateisystem, Übertragungen, ACLs.</summary>
public sealed class S3Tests(Moto moto) : IClassFixture<Moto>
{
    private static readonly LokalesDateisystem Lokal = LokalesDateisystem.Instanz;

    private static async Task<string> LiesAsync(IDateisystem system, string pfad, long ab = 0)
    {
        await using Stream lesen = await system.OeffneLesenAsync(pfad, ab, default);
        return await new StreamReader(lesen).ReadToEndAsync();
    }

    private static async Task SchreibeAsync(IDateisystem system, string pfad, string inhalt)
    {
        await using Stream schreiben = await system.OeffneSchreibenAsync(pfad, 0, null, default);
        await schreiben.WriteAsync(System.Text.Encoding.UTF8.GetBytes(inhalt));
    }

    private static async Task<string> NamenAsync(IDateisystem system, string pfad)
        => string.Join(" ", (await system.ListeAsync(pfad, default))
            .Select(e => e.Name + (e.Art == EintragArt.Ordner ? "/" : "")).Order(StringComparer.Ordinal));

    [Fact]
    public async Task Buckets_Ordner_und_Dateien()
    {
        await using S3Dateisystem s3 = new(moto.Client());
        await s3.ErstelleOrdnerAsync("/eimer-m3", default);
        Assert.Contains("eimer-m3/", await NamenAsync(s3, "/"));
        await s3.ErstelleOrdnerAsync("/eimer-m3/leer", default);
        await SchreibeAsync(s3, "/eimer-m3/a/b.dat", "0123456789");
        await SchreibeAsync(s3, "/eimer-m3/a/d/e.dat", "e");
        Assert.Equal("a/ leer/", await NamenAsync(s3, "/eimer-m3"));
        Assert.Equal(EintragArt.Ordner, (await s3.InfoAsync("/eimer-m3/leer", default))!.Art);
        Dateieintrag datei = (await s3.InfoAsync("/eimer-m3/a/b.dat", default))!;
        Assert.Equal((EintragArt.Datei, 10L), (datei.Art, datei.Groesse));
        Assert.Equal("3456789", await LiesAsync(s3, "/eimer-m3/a/b.dat", 3));

        // Umbenennen: eine Datei, dann der Ordner samt allem darunter.
        await s3.UmbenenneAsync("/eimer-m3/a/b.dat", "/eimer-m3/a/c.dat", false, default);
        await Assert.ThrowsAsync<IOException>(() => s3.UmbenenneAsync("/eimer-m3/a/d/e.dat", "/eimer-m3/a/c.dat", false, default));
        await s3.UmbenenneAsync("/eimer-m3/a", "/eimer-m3/z", false, default);
        Assert.Equal("leer/ z/", await NamenAsync(s3, "/eimer-m3"));
        Assert.Equal("c.dat d/", await NamenAsync(s3, "/eimer-m3/z"));
        Assert.Equal("e", await LiesAsync(s3, "/eimer-m3/z/d/e.dat"));

        foreach (string pfad in new[] { "/eimer-m3/z/c.dat", "/eimer-m3/z/d/e.dat", "/eimer-m3/leer", "/eimer-m3" })
            await s3.LoescheAsync((await s3.InfoAsync(pfad, default))!, default);
        Assert.DoesNotContain("eimer-m3/", await NamenAsync(s3, "/"));
    }

    [Fact]
    public async Task Baum_hin_und_zurueck()
    {
        using Probeordner q = new(), z = new();
        q["a.dat"] = "eins";
        q["unter/b.dat"] = "zwei";
        Directory.CreateDirectory(q.Weg("unter/leer"));
        await using S3Dateisystem s3 = new(moto.Client());
        await s3.ErstelleOrdnerAsync("/eimer-m4", default);
        await new Uebertragung(Lokal, s3, new()).UebertrageAsync(await Lokal.ListeAsync(q.Pfad, default), "/eimer-m4", default);
        await new Uebertragung(s3, Lokal, new()).UebertrageAsync(await s3.ListeAsync("/eimer-m4", default), z.Pfad, default);
        Assert.Equal("a.dat unter/ unter/b.dat unter/leer/", z.Inhalt());
        Assert.Equal("zwei", z["unter/b.dat"]);
    }

    [Fact]
    public async Task Grosse_Datei_in_Teilen_abgebrochen_und_fortgesetzt()
    {
        using Probeordner q = new();
        byte[] daten = RandomNumberGenerator.GetBytes(11 << 20);
        File.WriteAllBytes(q.Weg("gross.bin"), daten);
        await using S3Dateisystem s3 = new(moto.Client(o => o.Fortsetzen = true));
        await s3.ErstelleOrdnerAsync("/eimer-gross", default);

        // Der erste Versuch reißt im zweiten Teil ab; der erste liegt dann schon auf dem Server
        // und wird beim Fortsetzen nicht noch einmal gesendet.
        await Assert.ThrowsAsync<IOException>(() => s3.Client.SchreibeAsync("eimer-gross", "gross.bin",
            new Abreissend(new MemoryStream(daten), 6 << 20), default));
        await new Uebertragung(Lokal, s3, new() { TemporaererName = false })
            .UebertrageDateiAsync(q.Weg("gross.bin"), "/eimer-gross/gross.bin", default);

        await using Stream lesen = await s3.OeffneLesenAsync("/eimer-gross/gross.bin", 0, default);
        MemoryStream gelesen = new();
        await lesen.CopyToAsync(gelesen);
        Assert.Equal(daten, gelesen.ToArray());
        int Gesendet(int teil) => moto.Anfragen.Count(z => z.Contains($"\"PUT /eimer-gross/gross.bin?partNumber={teil}&"));
        Assert.Equal((1, 1, 1), (Gesendet(1), Gesendet(2), Gesendet(3)));
    }

    [Fact]
    public async Task Acl_als_Matrix()
    {
        await using S3Dateisystem s3 = new(moto.Client(o => o.Acl = "public-read"));
        await s3.ErstelleOrdnerAsync("/eimer-acl", default);
        await SchreibeAsync(s3, "/eimer-acl/datei", "x");
        foreach (string pfad in new[] { "/eimer-acl", "/eimer-acl/datei" })
        {
            var (besitzer, liste) = await s3.LiesAclAsync(pfad, default);
            bool[,] matrix = S3Rechte.Matrix(besitzer, liste);
            Assert.True(matrix[0, 4]);
            // Die vorgefertigte ACL beim Schreiben gibt allen das Lesen.
            Assert.Equal(pfad.EndsWith("datei"), matrix[2, 0]);
            matrix[2, 0] = false;
            matrix[1, 2] = true;
            await s3.SetzeAclAsync(pfad, besitzer, S3Rechte.Berechtigungen(besitzer, liste, matrix), default);
            var (neuBesitzer, neu) = await s3.LiesAclAsync(pfad, default);
            Assert.Equal(matrix, S3Rechte.Matrix(neuBesitzer, neu));
        }
    }

    [Fact]
    public void Signatur_nach_dem_Beispiel_von_AWS()
    {
        // Das GET-Beispiel aus der Dokumentation von Signature Version 4 für S3.
        using HttpRequestMessage anfrage = new(HttpMethod.Get, "http://examplebucket.s3.amazonaws.com/test.txt")
        {
            Headers = { Range = new(0, 9) }
        };
        S3Client.Unterschreibe(anfrage, "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855",
            new S3Zugang("AKIAIOSFODNN7EXAMPLE", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY"), "us-east-1",
            new DateTime(2013, 5, 24, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20130524/us-east-1/s3/aws4_request, "
            + "SignedHeaders=host;range;x-amz-content-sha256;x-amz-date, "
            + "Signature=f0e8bdb87c964420e857bd35b5d6ed310bd44f0170aba48dd91039c6036bdb41",
            anfrage.Headers.GetValues("Authorization").Single());
    }

    [Fact]
    public async Task Liste_ueber_mehrere_Seiten()
    {
        using S3Client client = moto.Client();
        await client.ErstelleBucketAsync("eimer-seiten", default);
        string[] schluessel = ["k0", "k1", "k2", "k3", "k4", "k5", "k6", "u/x", "u/y"];
        foreach (string s in schluessel)
            await client.SchreibeAsync("eimer-seiten", s, new MemoryStream([1]), default);
        Assert.Equal(schluessel, (await client.ListeAsync("eimer-seiten", "", null, default)).Select(o => o.Schluessel));
        Assert.Equal("k0 k1 k2 k3 k4 k5 k6 u/", string.Join(" ",
            (await client.ListeAsync("eimer-seiten", "", "/", default)).Select(o => o.Schluessel).Order(StringComparer.Ordinal)));
    }

    [Fact]
    public async Task Verbinde_geht_vor_dem_Proxy()
    {
        List<string> verbunden = [];
        using S3Client client = moto.Client(o =>
        {
            o.Proxy = new System.Net.WebProxy("http://127.0.0.1:1");
            o.Verbinde = async (host, port, abbruch) =>
            {
                verbunden.Add($"{host}:{port}");
                System.Net.Sockets.TcpClient tcp = new();
                await tcp.ConnectAsync(host, port, abbruch);
                return tcp.GetStream();
            };
        });
        await client.ListeBucketsAsync(default);
        Assert.Equal([$"127.0.0.1:{moto.Port}"], verbunden);
    }

    [Fact]
    public async Task Fehlendes_Objekt()
    {
        await using S3Dateisystem s3 = new(moto.Client());
        await s3.ErstelleOrdnerAsync("/eimer-fehlt", default);
        Assert.Null(await s3.Client.KopfAsync("eimer-fehlt", "nichts", default));
        Assert.Null(await s3.InfoAsync("/eimer-fehlt/nichts", default));
        Assert.Null(await s3.InfoAsync("/eimer-gibtsnicht", default));
        await Assert.ThrowsAsync<FileNotFoundException>(() => s3.OeffneLesenAsync("/eimer-fehlt/nichts", 0, default));
        await Assert.ThrowsAsync<FileNotFoundException>(() => s3.UmbenenneAsync("/eimer-fehlt/nichts", "/eimer-fehlt/x", false, default));
    }

    /// <summary>Ein Datenstrom, der nach einer Anzahl Bytes mit einem Fehler abreißt.</summary>
    private sealed class Abreissend(Stream innen, long grenze) : Stream
    {
        public override int Read(byte[] buffer, int offset, int count)
            => innen.Position >= grenze ? throw new IOException("abgerissen")
                : innen.Read(buffer, offset, (int)Math.Min(count, grenze - innen.Position));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
