using System.Net;
using System.Net.Sockets;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Port-Weiterleitungen über Debians sshd zu Diensten, die der Test auf 127.0.0.1 startet; SOCKS mit curl.</summary>
public sealed class WeiterleitungTests : IDisposable
{
    /// <summary>
    /// GatewayPorts no keeps remote listeners on loopback.
    /// </summary>
    private readonly Sshd _sshd = Sshd.Starte("AllowTcpForwarding yes", "GatewayPorts no");
    private readonly List<TcpListener> _lauscher = [];

    public void Dispose()
    {
        _lauscher.ForEach(l => l.Stop());
        _sshd.Dispose();
    }

    /// <summary>
    /// Starts a loopback listener on a free port. Each accepted client is served on its own task
    /// and closed when bedienung ends. The accept loop runs until Dispose stops the listener.
    /// </summary>
    private int Lausche(Func<Stream, Task> bedienung)
    {
        TcpListener lauscher = new(IPAddress.Loopback, 0);
        lauscher.Start();
        _lauscher.Add(lauscher);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await lauscher.AcceptTcpClientAsync();
                _ = Task.Run(async () => { using (client) await bedienung(client.GetStream()); });
            }
        });
        return ((IPEndPoint)lauscher.LocalEndpoint).Port;
    }

    private static async Task<string> FrageAsync(int port, string text)
    {
        using TcpClient client = new();
        await client.ConnectAsync(IPAddress.Loopback, port);
        NetworkStream strom = client.GetStream();
        await strom.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text));
        // The half-close lets an echo server see end of input and close, which ends
        // ReadToEndAsync. The read is bounded to 10 s.
        client.Client.Shutdown(SocketShutdown.Send);
        return await new StreamReader(strom).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static async Task HttpAsync(Stream strom)
    {
        using StreamReader leser = new(strom, leaveOpen: true);
        // Reads the request up to the blank line after the headers, or to the end of the stream.
        while (!string.IsNullOrEmpty(await leser.ReadLineAsync())) { }
        await strom.WriteAsync("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhallo"u8.ToArray());
    }

    private static Task<string> CurlAsync(int socks, string art, string ziel, int status = 0) =>
        Task.Run(() => Programm.LaufMit("curl", ["-sS", "--max-time", "10", art, $"127.0.0.1:{socks}", ziel], null, status));

    [Fact]
    public async Task Lokal_und_Tcp_Strom_zu_einem_Echo()
    {
        int echo = Lausche(s => s.CopyToAsync(s));
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        // Local port 0 lets the forwarding pick a free port, which is read back from lokal.Port.
        await using Weiterleitung lokal = await Weiterleitung.StarteAsync(verbindung, WeiterleitungsRegel.Lies($"L0:127.0.0.1:{echo}"), default);
        Assert.Equal("hallo", await FrageAsync(lokal.Port, "hallo"));
        Assert.Equal(1, lokal.Verbindungen);
        await using Stream strom = await verbindung.OeffneTcpStromAsync("127.0.0.1", echo, default);
        await strom.WriteAsync("direkt"u8.ToArray());
        byte[] zurueck = new byte[6];
        await strom.ReadExactlyAsync(zurueck);
        Assert.Equal("direkt"u8.ToArray(), zurueck);
    }

    [Fact]
    public async Task Entfernt_mehrere_zugleich_und_jede_endet_fuer_sich()
    {
        int eins = Lausche(s => s.WriteAsync("eins"u8.ToArray()).AsTask());
        int zwei = Lausche(s => s.WriteAsync("zwei"u8.ToArray()).AsTask());
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        // This forwarding is not declared with await using because it is disposed in the middle of
        // the test.
        Weiterleitung erste = await Weiterleitung.StarteAsync(verbindung, WeiterleitungsRegel.Lies($"R127.0.0.1:0:127.0.0.1:{eins}"), default);
        await using Weiterleitung zweite = await Weiterleitung.StarteAsync(verbindung, WeiterleitungsRegel.Lies($"R127.0.0.1:0:127.0.0.1:{zwei}"), default);
        // The text is empty because these servers write without reading.
        Assert.Equal("eins", await FrageAsync(erste.Port, ""));
        Assert.Equal("zwei", await FrageAsync(zweite.Port, ""));
        await erste.DisposeAsync();
        // Once disposed, the remote listener is gone and connecting is refused.
        await Assert.ThrowsAnyAsync<SocketException>(() => FrageAsync(erste.Port, ""));
        Assert.Equal("zwei", await FrageAsync(zweite.Port, ""));
        // The first forwarding served one connection before it ended, and the second served two.
        Assert.Equal((1, 2), (erste.Verbindungen, zweite.Verbindungen));
    }

    [Fact]
    public async Task Abgebrochenes_Oeffnen_gibt_seinen_Kanal_frei()
    {
        // Die Warteschlange des Lauschers ist voll: der Verbindungsaufbau des sshd und mit ihm die Bestätigung hängen.
        using Socket lauscher = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        lauscher.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        lauscher.Listen(0);
        int port = ((IPEndPoint)lauscher.LocalEndPoint!).Port;
        using TcpClient fuellung = new();
        await fuellung.ConnectAsync(IPAddress.Loopback, port);
        SshClientOptionen optionen = _sshd.Optionen();
        // With one channel allowed, the abandoned open holds the only slot until it is released.
        optionen.Verbindung.MaxKanaele = 1;
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
        using CancellationTokenSource frist = new(TimeSpan.FromMilliseconds(500));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => verbindung.OeffneTcpAsync("127.0.0.1", port, "127.0.0.1", 0, frist.Token));
        // Draining the backlog lets sshd's connect finish, so its confirmation arrives after the
        // cancellation.
        _ = Task.Run(async () => { while (true) (await lauscher.AcceptAsync()).Dispose(); });
        // Die späte Bestätigung schließt den Kanal wieder, und sein Platz wird frei.
        for (int i = 0; ; i++)
        {
            // InvalidOperationException means the slot is still taken. After 100 retries of 100
            // ms, about 10 s, the exception propagates.
            try
            {
                await using SshKanal kanal = await verbindung.OeffneSitzungAsync(default);
                break;
            }
            catch (InvalidOperationException) when (i < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// SOCKS4 needs an IP address. SOCKS4a and SOCKS5 with a hostname pass the name for the far
    /// side to resolve.
    /// </summary>
    [Theory]
    [InlineData("--socks4", "127.0.0.1")]
    [InlineData("--socks4a", "localhost")]
    [InlineData("--socks5-hostname", "localhost")]
    public async Task Dynamisch_mit_curl(string art, string host)
    {
        int http = Lausche(HttpAsync);
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        await using Weiterleitung socks = await Weiterleitung.StarteAsync(verbindung, WeiterleitungsRegel.Lies("D0"), default);
        Assert.Equal("hallo", await CurlAsync(socks.Port, art, $"http://{host}:{http}/"));
    }

    [Fact]
    public async Task Geschlossener_Port_und_abgelehnte_Weiterleitung()
    {
        int zu = Programm.FreierPort();
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        var fehler = await Assert.ThrowsAsync<KanalAbgelehntException>(() => verbindung.OeffneTcpStromAsync("127.0.0.1", zu, default));
        Assert.Equal(2u, fehler.Grund); // SSH_OPEN_CONNECT_FAILED
        await using Weiterleitung lokal = await Weiterleitung.StarteAsync(verbindung, WeiterleitungsRegel.Lies($"L0:127.0.0.1:{zu}"), default);
        // The forwarding accepts locally, cannot open its channel and closes, so nothing comes
        // back.
        Assert.Equal("", await FrageAsync(lokal.Port, "x"));
        await using Weiterleitung socks = await Weiterleitung.StarteAsync(verbindung, WeiterleitungsRegel.Lies("D0"), default);
        await CurlAsync(socks.Port, "--socks5-hostname", $"http://localhost:{zu}/", status: 97); // CURLE_PROXY
        // sshd refuses to listen on port 22 for this forward, and the refusal arrives as
        // RemoteException.
        await Assert.ThrowsAsync<RemoteException>(() => Weiterleitung.StarteAsync(verbindung, WeiterleitungsRegel.Lies("R127.0.0.1:22:127.0.0.1:1"), default));
    }
}

/// <summary>Die Schreibweise der Weiterleitungen, gelesen und zurückgeschrieben.</summary>
public sealed class WeiterleitungsRegelTests
{
    [Theory]
    [InlineData("L8080:intern:80", "L127.0.0.1:8080:intern:80")]
    [InlineData("r0.0.0.0:2222:localhost:22", "R0.0.0.0:2222:localhost:22")]
    [InlineData("R2222:[::1]:22", "R:2222:[::1]:22")]
    [InlineData("D[::1]:1080", "D[::1]:1080")]
    [InlineData("D1080", "D127.0.0.1:1080")]
    [InlineData("X1:a:2", null)]
    [InlineData("L8080:intern", null)]
    [InlineData("L8080:intern:65536", null)]
    public void Regel_lesen_und_schreiben(string text, string? geschrieben)
    {
        if (geschrieben is null)
        {
            Assert.Throws<FormatException>(() => WeiterleitungsRegel.Lies(text));
            return;
        }
        WeiterleitungsRegel regel = WeiterleitungsRegel.Lies(text);
        Assert.Equal(geschrieben, regel.ToString());
        // The written form must parse back to an equal rule.
        Assert.Equal(regel, WeiterleitungsRegel.Lies(geschrieben));
    }
}
