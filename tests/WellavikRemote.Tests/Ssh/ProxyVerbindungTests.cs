using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>
/// Startet auf 127.0.0.1 dante (ohne und mit Anmeldung), tinyproxy (ohne und mit Basic), ein Echo-Ziel sowie
/// kleine Telnet- und SOCKS-4A-Dienste (dante kennt 4A nicht). Fehlt ein Programm, schlagen die Tests fehl.
/// </summary>
public sealed class ProxyDienste : IDisposable
{
    public const string Benutzer = "proxytest", Kennwort = "Proxy-Test-42";
    public readonly int Echo, Leer, Socks, SocksAnmeldung, Http, HttpAnmeldung, Telnet, Socks4a;
    public string? TelnetZeile, Socks4aZiel;
    private readonly List<Process> _prozesse = [];
    private readonly List<TcpListener> _lauscher = [];
    private readonly string _ordner = Directory.CreateTempSubdirectory("proxytest").FullName;

    public ProxyDienste()
    {
        try
        {
            Echo = Lausche(s => s.CopyToAsync(s));
            Leer = Programm.FreierPort();
            Telnet = Lausche(async s =>
            {
                var zeile = new List<byte>();
                for (int b = 0; b != '\n'; zeile.Add((byte)b))
                {
                    b = s.ReadByte();
                    if (b < 0)
                    {
                        return;
                    }
                }
                TelnetZeile = Encoding.UTF8.GetString(zeile.ToArray());
                string[] w = TelnetZeile.Split(' ');
                await WeiterAsync(s, w[1], int.Parse(w[2]), () => Task.CompletedTask);
            });
            Socks4a = Lausche(async s =>
            {
                (string ziel, int port, int version) = await SocksServer.AushandelnAsync(s, default);
                Socks4aZiel = ziel;
                await WeiterAsync(s, ziel, port, () => SocksServer.AntworteAsync(s, version, true, default));
            });
            // dante prüft "socksmethod: username" gegen die Systemkonten: den Testbenutzer legen wir an (CI läuft als root).
            if (Fuehre("id", null, "-u", Benutzer) != 0)
            {
                Assert.Equal(0, Fuehre("useradd", null, "-M", "-s", "/usr/sbin/nologin", Benutzer));
            }
            Assert.Equal(0, Fuehre("chpasswd", $"{Benutzer}:{Kennwort}\n"));
            Socks = Starte("danted", Dante("none"), "-f");
            SocksAnmeldung = Starte("danted", Dante("username"), "-f");
            Http = Starte("tinyproxy", port => $"Port {port}\nListen 127.0.0.1\nTimeout 60\n", "-d", "-c");
            HttpAnmeldung = Starte("tinyproxy", port => $"Port {port}\nListen 127.0.0.1\nTimeout 60\nBasicAuth {Benutzer} {Kennwort}\n", "-d", "-c");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private static Func<int, string> Dante(string verfahren) => port =>
        $"logoutput: stderr\ninternal: 127.0.0.1 port = {port}\nexternal: 127.0.0.1\nsocksmethod: {verfahren}\n"
        + "clientmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n"
        + "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks block { from: 0.0.0.0/0 to: 127.0.0.2/32 }\n"
        + "socks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\n";

    /// <summary>Schreibt die Konfiguration für einen freien Port, startet den Dienst im Vordergrund und wartet, bis der Port annimmt.</summary>
    private int Starte(string programm, Func<int, string> konfiguration, params string[] argumente)
    {
        int port = Programm.FreierPort();
        string pfad = Path.Combine(_ordner, $"{programm}-{port}.conf");
        File.WriteAllText(pfad, konfiguration(port));
        var info = new ProcessStartInfo(Pfad(programm), [.. argumente, pfad]) { RedirectStandardError = true, RedirectStandardOutput = true };
        Process prozess = Process.Start(info)!;
        _prozesse.Add(prozess);
        var ausgabe = new StringBuilder();
        prozess.ErrorDataReceived += (_, e) => { lock (ausgabe) ausgabe.AppendLine(e.Data); };
        prozess.BeginErrorReadLine();
        prozess.BeginOutputReadLine();
        for (var uhr = Stopwatch.StartNew(); uhr.Elapsed < TimeSpan.FromSeconds(15) && !prozess.HasExited; Thread.Sleep(100))
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", port);
                return port;
            }
            catch (SocketException)
            {
            }
        }
        lock (ausgabe)
        {
            throw new InvalidOperationException($"{programm} nimmt auf Port {port} nichts an:\n{ausgabe}");
        }
    }

    private static string Pfad(string programm) =>
        new[] { "/usr/sbin/", "/usr/bin/", "/sbin/" }.Select(d => d + programm).FirstOrDefault(File.Exists) ?? programm;

    private static int Fuehre(string programm, string? eingabe, params string[] argumente)
    {
        using Process p = Process.Start(new ProcessStartInfo(Pfad(programm), argumente) { RedirectStandardInput = true })!;
        p.StandardInput.Write(eingabe);
        p.StandardInput.Close();
        p.WaitForExit();
        return p.ExitCode;
    }

    private int Lausche(Func<NetworkStream, Task> behandle)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _lauscher.Add(l);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c = await l.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (c)
                    {
                        await behandle(c.GetStream());
                    }
                });
            }
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    private static async Task WeiterAsync(NetworkStream s, string host, int port, Func<Task> verbunden)
    {
        using var ziel = new TcpClient();
        await ziel.ConnectAsync(host, port);
        await verbunden();
        await Task.WhenAny(s.CopyToAsync(ziel.GetStream()), ziel.GetStream().CopyToAsync(s));
    }

    public void Dispose()
    {
        foreach (Process p in _prozesse)
        {
            try
            {
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            p.Dispose();
        }
        _lauscher.ForEach(l => l.Stop());
        Directory.Delete(_ordner, recursive: true);
    }
}

public sealed class ProxyVerbindungTests(ProxyDienste d) : IClassFixture<ProxyDienste>
{
    private ProxyOptionen Proxy(ProxyArt art, int port, string benutzer = "", string kennwort = "") => new()
    {
        Host = "127.0.0.1", Port = port, Art = art, Benutzer = benutzer, Kennwort = kennwort,
        // Nur IPv4: dante und die Testdienste lauschen auf 127.0.0.1, "localhost" kann auch ::1 heißen.
        Adressfamilie = AddressFamily.InterNetwork,
    };

    private static async Task PruefeEchoAsync(Stream stream)
    {
        await using (stream)
        {
            await stream.WriteAsync("hallo echo\n"u8.ToArray());
            var antwort = new byte[11];
            await stream.ReadExactlyAsync(antwort);
            Assert.Equal("hallo echo\n", Encoding.ASCII.GetString(antwort));
        }
    }

    private Task<Stream> VerbindeAsync(ProxyOptionen proxy, string host = "localhost", int? port = null) =>
        ProxyVerbindung.VerbindeAsync(proxy, host, port ?? d.Echo, CancellationToken.None);

    [Theory]
    [InlineData(ProxyArt.Socks4, false, false)]
    [InlineData(ProxyArt.Socks5, false, false)]
    [InlineData(ProxyArt.Socks5, true, false)]
    [InlineData(ProxyArt.Socks5, true, true)]
    [InlineData(ProxyArt.Http, true, false)]
    [InlineData(ProxyArt.Http, true, true)]
    public async Task ErreichtDasZielUeberDanteUndTinyproxy(ProxyArt art, bool namenAmProxy, bool anmeldung)
    {
        int port = art == ProxyArt.Http ? anmeldung ? d.HttpAnmeldung : d.Http : anmeldung ? d.SocksAnmeldung : d.Socks;
        ProxyOptionen proxy = anmeldung ? Proxy(art, port, ProxyDienste.Benutzer, ProxyDienste.Kennwort) : Proxy(art, port);
        proxy.NamenAmProxyAufloesen = namenAmProxy;
        await PruefeEchoAsync(await VerbindeAsync(proxy));
    }

    [Fact]
    public async Task Socks4aSchicktDenNamen()
    {
        await PruefeEchoAsync(await VerbindeAsync(Proxy(ProxyArt.Socks4, d.Socks4a, "ich")));
        Assert.Equal("localhost", d.Socks4aZiel);
    }

    [Fact]
    public async Task TelnetSchicktDenErsetztenBefehl()
    {
        ProxyOptionen proxy = Proxy(ProxyArt.Telnet, d.Telnet, "ich", "geheim");
        proxy.Befehl = "connect %host %port %user:%pass 100%% \\\\ \\t\\r\\n";
        await PruefeEchoAsync(await VerbindeAsync(proxy));
        Assert.Equal($"connect localhost {d.Echo} ich:geheim 100% \\ \t\r\n", d.TelnetZeile);
    }

    [Fact]
    public async Task BefehlLeitetUeberNetcat()
    {
        ProxyOptionen proxy = Proxy(ProxyArt.Befehl, 0);
        proxy.Befehl = "nc %host %port";
        await PruefeEchoAsync(await VerbindeAsync(proxy));
    }

    [Theory]
    [InlineData(ProxyArt.Socks4, "127.0.0.1", "Code 91")]
    [InlineData(ProxyArt.Socks5, "127.0.0.1", "Code 5: Verbindung abgelehnt")]
    [InlineData(ProxyArt.Socks5, "127.0.0.2", "Code 2: Verbindung durch Regelwerk nicht erlaubt")]
    [InlineData(ProxyArt.Http, "127.0.0.1", "500")]
    public async Task ProxyLehntAb(ProxyArt art, string host, string text)
    {
        // 127.0.0.1 auf einem Port, hinter dem nichts lauscht; 127.0.0.2 sperrt eine Regel von dante.
        ProxyOptionen proxy = Proxy(art, art == ProxyArt.Http ? d.Http : d.Socks);
        var fehler = await Assert.ThrowsAsync<RemoteException>(() => VerbindeAsync(proxy, host, host == "127.0.0.1" ? d.Leer : d.Echo));
        Assert.Contains(text, fehler.Message);
    }

    [Theory]
    [InlineData(ProxyArt.Socks5, "falsch", "weist die Anmeldung als \"proxytest\" ab")]
    [InlineData(ProxyArt.Socks5, null, "keines der angebotenen Anmeldeverfahren")]
    [InlineData(ProxyArt.Http, "falsch", "weist die Anmeldung als \"proxytest\" ab")]
    [InlineData(ProxyArt.Http, null, "verlangt eine Anmeldung")]
    public async Task AnmeldungAmProxyScheitert(ProxyArt art, string? kennwort, string text)
    {
        int port = art == ProxyArt.Http ? d.HttpAnmeldung : d.SocksAnmeldung;
        ProxyOptionen proxy = kennwort is null ? Proxy(art, port) : Proxy(art, port, ProxyDienste.Benutzer, kennwort);
        var fehler = await Assert.ThrowsAsync<RemoteException>(() => VerbindeAsync(proxy));
        Assert.Contains(text, fehler.Message);
    }

    [Theory]
    [InlineData(ProxyArt.FtpBenutzerAmHost)]
    [InlineData(ProxyArt.FtpSite)]
    [InlineData(ProxyArt.FtpOpen)]
    public async Task FtpArtenGibtEsNurFuerFtp(ProxyArt art)
    {
        var fehler = await Assert.ThrowsAsync<RemoteException>(() => VerbindeAsync(Proxy(art, d.Socks)));
        Assert.Contains("nur für FTP", fehler.Message);
    }

    [Theory]
    [InlineData("example.org; LOCAL*", true)]
    [InlineData("example.org,local?ost 10.*", true)]
    [InlineData("example.org localhost.*", false)]
    public async Task AusnahmenUmgehenDenProxy(string ausnahmen, bool umgangen)
    {
        // Der Proxy ist ein Port, hinter dem nichts lauscht: nur die Umgehung erreicht das Ziel.
        ProxyOptionen proxy = Proxy(ProxyArt.Socks5, d.Leer);
        proxy.Ausnahmen = ausnahmen;
        if (umgangen)
        {
            await PruefeEchoAsync(await VerbindeAsync(proxy));
        }
        else
        {
            await Assert.ThrowsAsync<RemoteException>(() => VerbindeAsync(proxy));
        }
    }
}
