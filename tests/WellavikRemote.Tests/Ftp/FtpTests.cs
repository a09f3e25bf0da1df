using System.Text;
using Wellavik.Remote.Ftp;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;
using Wellavik.Remote.Tests.Motor;

namespace Wellavik.Remote.Tests.Ftp;

/// <summary>Dateiarbeiten und Übertragung über FTP gegen proftpd: ohne TLS, mit explizitem und implizitem TLS, passiv und aktiv.</summary>
[Collection(Proftpd.Sammlung)]
public sealed class FtpTests(Proftpd ftpd) : IClassFixture<Proftpd>
{
    /// <summary>
    /// Each test gets its own instance, so each gets its own folder name on the shared server root:
    /// "/t" plus 8 hex digits of a new GUID.
    /// </summary>
    private readonly string _ordner = "/t" + Guid.NewGuid().ToString("N")[..8];

    private static async Task SchreibeAsync(IDateisystem system, string pfad, long ab, string inhalt)
    {
        await using Stream strom = await system.OeffneSchreibenAsync(pfad, ab, null, default);
        await strom.WriteAsync(Encoding.UTF8.GetBytes(inhalt));
    }

    private static async Task<string> LiesAsync(IDateisystem system, string pfad, long ab = 0)
    {
        await using Stream strom = await system.OeffneLesenAsync(pfad, ab, default);
        return await new StreamReader(strom).ReadToEndAsync();
    }

    /// <summary>Server 0 listet mit MLSD und kennt EPSV/EPRT, 1 spricht implizites TLS, 2 nur LIST, PASV und PORT.</summary>
    [Theory]
    [InlineData(FtpTls.Keines, false, 0)]
    [InlineData(FtpTls.Explizit, true, 0)]
    [InlineData(FtpTls.Implizit, false, 1)]
    [InlineData(FtpTls.Explizit, true, 2)]
    public async Task Dateiarbeiten(FtpTls tls, bool aktiv, int server)
    {
        List<string> protokoll = [];
        // The index picks the port: 0 is the plain port, 1 the implicit-TLS port and 2 the
        // alternate port.
        FtpOptionen optionen = Proftpd.Optionen(new[] { ftpd.Port, ftpd.PortImplizit, ftpd.PortAlt }[server], tls, protokoll);
        optionen.Aktiv = aktiv;
        await using FtpDateisystem ftp = await FtpDateisystem.VerbindeAsync(optionen, default);
        Assert.Equal(tls == FtpTls.Keines, ftp.Client.Tls is null);
        Assert.Equal(server != 2, ftp.Client.Merkmale.Contains("MLST"));
        Assert.Equal("/", await ftp.HeimatAsync(default));

        await ftp.ErstelleOrdnerAsync(_ordner, default);
        // Creating the same folder a second time must succeed without an exception.
        await ftp.ErstelleOrdnerAsync(_ordner, default);
        string a = _ordner + "/a ä.txt";
        await SchreibeAsync(ftp, a, 0, "0123456789");
        // Writing at offset 10 appends to the 10-byte file. Reading from 5 then gives "56789abc",
        // and the size becomes 13.
        await SchreibeAsync(ftp, a, 10, "abc");
        Assert.Equal("56789abc", await LiesAsync(ftp, a, 5));
        DateTimeOffset zeit = new(2024, 5, 6, 7, 8, 0, TimeSpan.Zero);
        await ftp.SetzeZeitAsync(a, zeit, default);
        await ftp.SetzeRechteAsync(a, 0b110_100_000, default);
        Dateieintrag info = (await ftp.InfoAsync(a, default))!;
        // Only the low nine permission bits are compared; 0b110_100_000 is rw-r-----.
        Assert.Equal((EintragArt.Datei, 13L, 0b110_100_000u), (info.Art, info.Groesse, info.Rechte & 0x1FF));
        // Server 2 offers only LIST, so only the date is compared there.
        Assert.Equal(server == 2 ? zeit.Date : zeit, server == 2 ? info.Geaendert!.Value.Date : info.Geaendert);
        Assert.Null(await ftp.InfoAsync(_ordner + "/fehlt", default));

        string b = _ordner + "/b.txt", c = _ordner + "/c.txt";
        await ftp.UmbenenneAsync(a, b, ersetzen: false, default);
        await SchreibeAsync(ftp, c, 0, "alt");
        // This replaces the existing c.txt. The check on disk shows that the renamed content won.
        await ftp.UmbenenneAsync(b, c, ersetzen: true, default);
        Assert.Equal(["c.txt"], (await ftp.ListeAsync(_ordner, default)).Select(e => e.Name));
        Assert.Equal("0123456789abc", File.ReadAllText(ftpd.Wurzel + c));
        Assert.Equal(EintragArt.Ordner, (await ftp.InfoAsync(_ordner, default))!.Art);

        await ftp.LoescheAsync((await ftp.InfoAsync(c, default))!, default);
        // The folder is deleted only after its last file is gone.
        await ftp.LoescheAsync((await ftp.InfoAsync(_ordner, default))!, default);
        Assert.False(Directory.Exists(ftpd.Wurzel + _ordner));
        // Active mode expects PORT on server 2 and EPRT elsewhere. Passive mode expects PASV or
        // EPSV.
        Assert.Contains(protokoll, z => z.StartsWith(aktiv ? (server == 2 ? "> PORT " : "> EPRT ") : (server == 2 ? "> PASV" : "> EPSV")));
        // The password must show up only masked in the client log.
        Assert.Contains("> PASS ****", protokoll);
        Assert.DoesNotContain(protokoll, z => z.Contains(Proftpd.Kennwort));
        // With TLS, the data connections must resume the TLS session of the control connection, as
        // proftpd's log reports.
        if (tls != FtpTls.Keines)
            Assert.Contains("client reused TLS session for data connection", ftpd.TlsLog);
    }

    [Fact]
    public async Task Baum_hin_und_zurueck_mit_Kopie_auf_dem_Server()
    {
        using Probeordner hin = new(), zurueck = new();
        hin["a.txt"] = "eins";
        hin["unter/b.bin"] = new string('x', 200_000);
        hin["unter/tief/c.txt"] = "drei";
        // Der Stromöffner geht dem Proxy vor und nimmt auch die Datenverbindungen, an der Adresse aus PASV vorbei.
        int verbunden = 0;
        FtpOptionen optionen = Proftpd.Optionen(ftpd.PortAlt, FtpTls.Explizit);
        optionen.Proxy = new ProxyOptionen { Art = ProxyArt.Socks5, Host = "127.0.0.1", Port = Programm.FreierPort() };
        optionen.Verbinde = (host, port, abbruch) =>
        {
            Interlocked.Increment(ref verbunden);
            return ProxyVerbindung.VerbindeAsync(null, host, port, abbruch);
        };
        await using FtpDateisystem ftp = await FtpDateisystem.VerbindeAsync(optionen, default);
        LokalesDateisystem lokal = LokalesDateisystem.Instanz;
        await ftp.ErstelleOrdnerAsync(_ordner, default);
        await new Uebertragung(lokal, ftp, new()).UebertrageAsync(await lokal.ListeAsync(hin.Pfad, default), _ordner, default);
        // This is a server-side copy of the folder "unter" to "kopie" on the same FTP server.
        await new Uebertragung(ftp, ftp, new()).UebertrageDateiAsync(_ordner + "/unter", _ordner + "/kopie", default);
        await new Uebertragung(ftp, lokal, new()).UebertrageAsync(await ftp.ListeAsync(_ordner, default), zurueck.Pfad, default);
        // Folders end in "/" and paths are listed in sorted order.
        Assert.Equal("a.txt kopie/ kopie/b.bin kopie/tief/ kopie/tief/c.txt unter/ unter/b.bin unter/tief/ unter/tief/c.txt", zurueck.Inhalt());
        Assert.Equal(hin["unter/b.bin"], zurueck["kopie/b.bin"]);
        // More than ten calls show that the data connections went through the callback too, not
        // just the control connection.
        Assert.True(verbunden > 10);
    }

    [Fact]
    public async Task Fehlerwege()
    {
        FtpOptionen falsch = Proftpd.Optionen(ftpd.Port);
        falsch.Kennwort = "falsch";
        // 530 is the reply for a refused login.
        Assert.Equal(530, (await Assert.ThrowsAsync<FtpException>(() => FtpClient.VerbindeAsync(falsch, default))).Code);

        foreach (FtpTls tls in new[] { FtpTls.Explizit, FtpTls.Implizit })
        {
            FtpOptionen optionen = Proftpd.Optionen(tls == FtpTls.Implizit ? ftpd.PortImplizit : ftpd.Port, tls);
            // A rejected certificate must abort the connection in both TLS modes.
            optionen.ZertifikatPruefen = (_, _) => false;
            await Assert.ThrowsAsync<RemoteException>(() => FtpClient.VerbindeAsync(optionen, default));
        }

        await using FtpClient client = await FtpClient.VerbindeAsync(Proftpd.Optionen(ftpd.Port), default);
        // An unknown command gives 500 and a missing file gives 550. The PWD afterwards shows the
        // connection still works.
        Assert.Equal(500, (await Assert.ThrowsAsync<FtpException>(() => client.ErwarteAsync("XYZZY", default, 200))).Code);
        Assert.Equal(550, (await Assert.ThrowsAsync<FtpException>(() => client.OeffneLesenAsync("/fehlt", 0, default))).Code);
        Assert.Equal("/", await client.PwdAsync(default));
    }

    [Theory]
    [InlineData("-rwsr-x--T 1 ich wir 1234 Jan  2  2023 a b.txt", "a b.txt", false, 1234L, "2023-01-02", 0b101_111_101_000u)]
    [InlineData("lrwxrwxrwx 1 ich wir 4 Feb 29 2024 l -> ziel", "l", false, 4L, "2024-02-29", 0b111_111_111u)]
    [InlineData("drwxr-xr-x 2 ich wir 4096 Mar  3 2021 ordner", "ordner", true, 4096L, "2021-03-03", 0b111_101_101u)]
    [InlineData("01-31-24  09:15PM       <DIR>          Neuer Ordner", "Neuer Ordner", true, 0L, "2024-01-31", null)]
    [InlineData("12-01-2020  11:05AM                 512 x.dat", "x.dat", false, 512L, "2020-12-01", null)]
    public void List_in_Unix_und_DOS_Form(string zeile, string name, bool ordner, long groesse, string tag, uint? rechte)
    {
        // "rwsr-x--T" means setuid with owner execute and sticky without other execute, giving
        // 0b101_111_101_000. A link name stops before " -> ". DOS lines carry no permissions, show
        // <DIR> as size 0 and expand a two-digit year to 20xx. The "total" header gives null.
        FtpEintrag e = FtpListe.AusList(zeile)!;
        Assert.Equal((name, ordner, groesse, tag, rechte), (e.Name, e.IstOrdner, e.Groesse, e.Geaendert!.Value.ToString("yyyy-MM-dd"), e.Rechte));
        Assert.Null(FtpListe.AusList("total 8"));
    }

    [Fact]
    public async Task Ueber_einen_FTP_Proxy_mit_USER_benutzer_at_host_und_Keepalive()
    {
        int port = Programm.FreierPort();
        string konfiguration = Path.Combine(Programm.TempOrdner(), "ftp-proxy.conf");
        // AllowMagicUser lets the proxy take the target from "USER name@host:port", which the
        // check at the end expects.
        File.WriteAllText(konfiguration, $"ServerType standalone\nListen 127.0.0.1\nPort {port}\nAllowMagicUser yes\nUser nobody\nGroup nogroup\n");
        using var proxy = Programm.Starte("/usr/sbin/ftp-proxy", "-d", "-n", "-f", konfiguration);
        try
        {
            Programm.WarteAufPort(port, proxy);
            // The file is written straight into the server root. The listing of "/" therefore
            // shows it under the folder name without its leading slash.
            File.WriteAllText(ftpd.Wurzel + _ordner + ".txt", "über den Proxy");
            List<string> protokoll = [];
            FtpOptionen optionen = Proftpd.Optionen(ftpd.Port, protokoll: protokoll);
            optionen.Proxy = new ProxyOptionen { Art = ProxyArt.FtpBenutzerAmHost, Host = "127.0.0.1", Port = port };
            // At a 100 ms keepalive, the 300 ms pause below leaves room for at least one NOOP.
            optionen.Keepalive = TimeSpan.FromMilliseconds(100);
            await using FtpDateisystem ftp = await FtpDateisystem.VerbindeAsync(optionen, default);
            Assert.Contains(_ordner[1..] + ".txt", (await ftp.ListeAsync("/", default)).Select(e => e.Name));
            Assert.Equal("über den Proxy", await LiesAsync(ftp, _ordner + ".txt"));
            await Task.Delay(300);
            // The lock is there because the keepalive may still be adding lines to the log. A
            // count of 2 means both the USER line and a NOOP occurred.
            lock (protokoll)
                Assert.Equal(2, protokoll.Intersect([$"> USER {Proftpd.Benutzer}@localhost:{ftpd.Port}", "> NOOP"]).Count());
        }
        finally
        {
            // The whole process tree is killed so no proxy child outlives the test.
            proxy.Kill(entireProcessTree: true);
            Directory.Delete(Path.GetDirectoryName(konfiguration)!, true);
        }
    }
}
