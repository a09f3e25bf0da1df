using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;
using Wellavik.Remote.Tests.Motor;
using Wellavik.Remote.WebDav;

namespace Wellavik.Remote.Tests.WebDav;

/// <summary>Debians lighttpd mit mod_webdav auf 127.0.0.1, mit Basic-Anmeldung, auf Wunsch über https
/// mit einem selbst signierten Zertifikat.</summary>
internal sealed class DavServer : IDisposable
{
    private readonly string _ordner = Programm.TempOrdner();
    private readonly Process _prozess;
    private readonly Uri _basis;

    public DavServer(bool tls)
    {
        Directory.CreateDirectory(Wurzel);
        int port = Programm.FreierPort();
        // Plain userfile format user:password. It matches Benutzer "nutzer" and the default
        // kennwort "geheim", so System("falsch") fails to log in.
        File.WriteAllText(Path.Combine(_ordner, "benutzer"), "nutzer:geheim\n");
        string conf = $"""
            server.document-root = "{Wurzel}"
            server.bind = "127.0.0.1"
            server.port = {port}
            server.stat-cache-engine = "disable"
            server.modules = ("mod_webdav", "mod_auth", "mod_authn_file", "mod_openssl")
            webdav.activate = "enable"
            webdav.is-readonly = "disable"
            auth.backend = "plain"
            auth.backend.plain.userfile = "{_ordner}/benutzer"
            auth.require = ("/" => ("method" => "basic", "realm" => "dav", "require" => "valid-user"))

            """;
        if (tls)
        {
            // Self-signed with the subject CN=wellavik-dav; the default ZertifikatPruefen in
            // System accepts only that subject. One day of validity covers a test run.
            Programm.Lauf("openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                "-days", "1", "-subj", "/CN=wellavik-dav", "-keyout", $"{_ordner}/k.pem", "-out", $"{_ordner}/z.pem");
            // The configuration text ends with a newline, so these lines each start on their own
            // line.
            conf += $"ssl.engine = \"enable\"\nssl.pemfile = \"{_ordner}/z.pem\"\nssl.privkey = \"{_ordner}/k.pem\"\n";
        }
        File.WriteAllText(Path.Combine(_ordner, "lighttpd.conf"), conf);
        // -D keeps lighttpd in the foreground, so the process Dispose kills is the server itself.
        _prozess = Programm.Starte("lighttpd", "-D", "-f", Path.Combine(_ordner, "lighttpd.conf"));
        Programm.WarteAufPort(port, _prozess);
        _basis = new Uri($"{(tls ? "https" : "http")}://127.0.0.1:{port}/");
    }

    public int Port => _basis.Port;

    /// <summary>Der Ordner, den der Server zeigt.</summary>
    public string Wurzel => Path.Combine(_ordner, "wurzel");

    /// <summary>
    /// Reads straight from disk, not through WebDAV, so a test sees what the server actually
    /// stored.
    /// </summary>
    public string this[string relativ] => File.ReadAllText(Path.Combine(Wurzel, relativ));

    /// <summary>Das Dateisystem; das Zertifikat gilt, wenn es das des Servers ist.</summary>
    public WebDavDateisystem System(string kennwort = "geheim", Func<X509Certificate2, SslPolicyErrors, bool>? pruefen = null,
        Func<string, int, CancellationToken, Task<Stream>>? verbinde = null) => new(new WebDavClient(new WebDavOptionen
        {
            Basis = _basis, Benutzer = "nutzer", Kennwort = kennwort, Verbinde = verbinde,
            ZertifikatPruefen = pruefen ?? ((z, _) => z.Subject == "CN=wellavik-dav"),
        }));

    public void Dispose()
    {
        // Stop the server before deleting its folder, which holds the configuration, keys and
        // served files.
        _prozess.Kill();
        _prozess.WaitForExit();
        _prozess.Dispose();
        Directory.Delete(_ordner, true);
    }
}

/// <summary>Dateiarbeiten und Übertragung für WebDAV, die Kopie auf dem Server und die Fehlerwege.</summary>
public sealed class WebDavTests
{
    private static async Task SchreibeAsync(IDateisystem system, string pfad, string inhalt, long ab = 0)
    {
        await using Stream schreiben = await system.OeffneSchreibenAsync(pfad, ab, null, default);
        await schreiben.WriteAsync(System.Text.Encoding.UTF8.GetBytes(inhalt));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Dateioperationen_ueber_http_und_https(bool tls)
    {
        using DavServer dav = new(tls);
        int verbunden = 0;
        // Über https durch einen eigenen Verbindungsweg, wie ihn ein Tunnel gibt.
        await using WebDavDateisystem fs = dav.System(verbinde: tls ? async (host, port, abbruch) =>
        {
            verbunden++;
            TcpClient tcp = new();
            await tcp.ConnectAsync(host, port, abbruch);
            return tcp.GetStream();
        } : null);
        await fs.ErstelleOrdnerAsync("/a b", default);
        // Creating an existing folder a second time must not throw.
        await fs.ErstelleOrdnerAsync("/a b", default);
        await SchreibeAsync(fs, "/a b/ü x.txt", "0123456789");
        await SchreibeAsync(fs, "/a b/alt.txt", "alt");
        // Sorted, because the listing order is not fixed.
        Assert.Equal(["alt.txt", "ü x.txt"], (await fs.ListeAsync("/a b/", default)).Select(e => e.Name).Order());
        Dateieintrag info = (await fs.InfoAsync("/a b/ü x.txt", default))!;
        Assert.Equal(("/a b/ü x.txt", EintragArt.Datei, 10L, true), (info.Pfad, info.Art, info.Groesse, info.Geaendert is not null));
        Assert.Equal(EintragArt.Ordner, (await fs.InfoAsync("/a b", default))!.Art);
        using (StreamReader leser = new(await fs.OeffneLesenAsync("/a b/ü x.txt", 4, default)))
        {
            // Offset 4 skips "0123" and leaves six characters.
            Assert.Equal("456789", await leser.ReadToEndAsync());
        }

        await fs.UmbenenneAsync("/a b/ü x.txt", "/a b/neu ö.txt", false, default);
        // With overwrite set, alt.txt is replaced, so the folder ends with one file holding the
        // renamed content.
        await fs.UmbenenneAsync("/a b/neu ö.txt", "/a b/alt.txt", true, default);
        await fs.UmbenenneAsync("/a b", "/c d", false, default);
        Assert.Equal("0123456789", dav["c d/alt.txt"]);
        Assert.Single(Directory.GetFileSystemEntries(Path.Combine(dav.Wurzel, "c d")));
        await fs.LoescheAsync((await fs.InfoAsync("/c d/alt.txt", default))!, default);
        await fs.LoescheAsync((await fs.InfoAsync("/c d", default))!, default);
        Assert.Empty(Directory.GetFileSystemEntries(dav.Wurzel));
        // Only the https run passes a Verbinde callback; over http the counter must stay 0.
        Assert.Equal(tls, verbunden > 0);
    }

    [Fact]
    public async Task Baum_zum_Server_und_zurueck()
    {
        using DavServer dav = new(false);
        using Probeordner q = new(), z = new();
        q["a.txt"] = "eins";
        q["unter ü/b c.txt"] = "zwei";
        Directory.CreateDirectory(q.Weg("leer"));
        // Random bytes, so the byte comparison catches any corrupted or reordered data.
        byte[] gross = new byte[300_000];
        Random.Shared.NextBytes(gross);
        File.WriteAllBytes(q.Weg("gross.bin"), gross);
        await using WebDavDateisystem fs = dav.System();
        await new Uebertragung(LokalesDateisystem.Instanz, fs, new()).UebertrageDateiAsync(q.Pfad, "/baum", default);
        await new Uebertragung(fs, LokalesDateisystem.Instanz, new()).UebertrageDateiAsync("/baum", z.Weg("baum"), default);
        // "leer/" in the listing shows that empty folders survive the round trip.
        Assert.Equal("baum/ baum/a.txt baum/gross.bin baum/leer/ baum/unter ü/ baum/unter ü/b c.txt", z.Inhalt());
        Assert.Equal(gross, File.ReadAllBytes(z.Weg("baum/gross.bin")));
        Assert.Equal("zwei", z["baum/unter ü/b c.txt"]);
    }

    [Fact]
    public async Task Kopie_auf_dem_Server()
    {
        using DavServer dav = new(false);
        Directory.CreateDirectory(Path.Combine(dav.Wurzel, "o/u"));
        File.WriteAllText(Path.Combine(dav.Wurzel, "o/u/d.txt"), "inhalt");
        await using WebDavDateisystem fs = dav.System();
        await fs.Client.VerschiebeAsync("/o", "/kopie", false, kopieren: true, default);
        await fs.Client.VerschiebeAsync("/o/u/d.txt", "/d.txt", false, kopieren: true, default);
        // A copy leaves the source in place; the folder copy includes its subfolder.
        Assert.Equal(("inhalt", "inhalt", "inhalt"), (dav["kopie/u/d.txt"], dav["d.txt"], dav["o/u/d.txt"]));
    }

    [Fact]
    public async Task Fehlerwege()
    {
        using DavServer dav = new(false);
        await using WebDavDateisystem fs = dav.System(), falsch = dav.System("falsch");
        await Assert.ThrowsAsync<AnmeldungException>(() => falsch.ListeAsync("/", default));
        Assert.Null(await fs.InfoAsync("/fehlt", default));
        await Assert.ThrowsAsync<FileNotFoundException>(() => fs.OeffneLesenAsync("/fehlt", 0, default));
        await Assert.ThrowsAsync<FileNotFoundException>(() => fs.ListeAsync("/fehlt", default));

        await SchreibeAsync(fs, "/a", "a");
        await SchreibeAsync(fs, "/b", "b");
        // Renaming onto an existing name without overwrite must fail.
        await Assert.ThrowsAsync<IOException>(() => fs.UmbenenneAsync("/a", "/b", false, default));
        // Ab einem Byte schreibt lighttpd nicht; die Datei bleibt, wie sie ist.
        await Assert.ThrowsAsync<NotSupportedException>(() => SchreibeAsync(fs, "/a", "x", 1));
        // Neither failed operation changed the stored files.
        Assert.Equal(("a", "b"), (dav["a"], dav["b"]));
    }

    [Fact]
    public async Task Abgelehntes_Zertifikat()
    {
        using DavServer dav = new(true);
        string? gesehen = null;
        await using WebDavDateisystem fs = dav.System(pruefen: (z, _) =>
        {
            gesehen = z.Subject;
            return false;
        });
        // A rejected certificate surfaces as RemoteException, yet the callback still saw the
        // server's certificate.
        await Assert.ThrowsAsync<RemoteException>(() => fs.InfoAsync("/", default));
        Assert.Equal("CN=wellavik-dav", gesehen);
    }
}
