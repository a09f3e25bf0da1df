namespace Wellavik.Remote.Ssh;

using System.Globalization;
using System.Net;
using System.Net.Sockets;

using Wellavik.Remote.Gemeinsam;

/// <summary>Eine Port-Weiterleitung, so wie ssh sie versteht.</summary>
/// <remarks>
/// <para>Die Bezeichnungen sind die von OpenSSH:</para>
/// <list type="bullet">
/// <item><description><b>Lokal (-L)</b>: auf dieser Seite wird gelauscht und die Verbindung
/// durch die SSH-Verbindung zu einem Ziel geführt, das die Gegenseite erreicht.</description></item>
/// <item><description><b>Entfernt (-R)</b>: die Gegenseite lauscht, und neue Verbindungen
/// kommen über die SSH-Verbindung hierher und gehen von hier ins Ziel.</description></item>
/// </list>
/// </remarks>
public sealed record WeiterleitungsRegel(
    WeiterleitungsArt Art,
    string Bindung,
    int Port,
    string ZielHost,
    int ZielPort)
{
    /// <summary>Liest die Schreibweise einer Weiterleitung, etwa <c>L8080:intern:80</c>.</summary>
    /// <exception cref="FormatException">Die Weiterleitung ist nicht zu lesen.</exception>
    public static WeiterleitungsRegel Lies(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length < 2)
        {
            throw new FormatException($"Weiterleitung „{text}“ unvollständig.");
        }

        var art = char.ToUpperInvariant(text[0]) switch
        {
            'L' => WeiterleitungsArt.Lokal,
            'R' => WeiterleitungsArt.Entfernt,
            'D' => WeiterleitungsArt.Dynamisch,
            _ => throw new FormatException($"Weiterleitung „{text}“ muss mit L, R oder D beginnen."),
        };

        var teile = Teile(text[1..]);

        // LPORT:ZIELHOST:ZIELPORT | [BIND:]LPORT:ZIELHOST:ZIELPORT
        return art == WeiterleitungsArt.Dynamisch
?             teile.Count switch
            {
                1 => new(art, "127.0.0.1", Port(teile[0]), "", 0),
                2 => new(art, teile[0], Port(teile[1]), "", 0),
                3 => new(art, art == WeiterleitungsArt.Lokal ? "127.0.0.1" : "", Port(teile[0]), teile[1], Port(teile[2])),
                4 => new(art, teile[0], Port(teile[1]), teile[2], Port(teile[3])),
                _ => throw new FormatException($"Weiterleitung „{text}“ hat die falsche Form."),
            }
            : (teile.Count switch
            {
                3 => new(art, art == WeiterleitungsArt.Lokal ? "127.0.0.1" : "", Port(teile[0]), teile[1], Port(teile[2])),
                4 => new(art, teile[0], Port(teile[1]), teile[2], Port(teile[3])),
                _ => throw new FormatException($"Weiterleitung „{text}“ hat die falsche Form."),
            });

        // NumberStyles.None rejects signs, spaces and separators. Port 0 is accepted and means the
        // port is chosen at bind time, locally or by the server.
        static int Port(string t) =>
            !int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var p) || p is < 0 or > 65535
?            throw new FormatException($"Ungültiger Port „{t}“.")
            : p;
    }

    /// <inheritdoc />
    public override string ToString() => Art switch
    {
        WeiterleitungsArt.Lokal => $"L{Klammer(Bindung)}:{Port}:{Klammer(ZielHost)}:{ZielPort}",
        WeiterleitungsArt.Dynamisch => $"D{Klammer(Bindung)}:{Port}",
        _ => $"R{Klammer(Bindung)}:{Port}:{Klammer(ZielHost)}:{ZielPort}",
    };

    /// <summary>Setzt einen IPv6-Host in eckige Klammern, damit <see cref="Lies"/> ihn wieder liest.</summary>
    private static string Klammer(string host) => host.Contains(':') ? $"[{host}]" : host;

    /// <summary>
    /// Teilt am Doppelpunkt, ohne einen in eckigen Klammern geschützten IPv6-Zielhost zu zerteilen.
    /// </summary>
    private static List<string> Teile(string text)
    {
        var liste = new List<string>();
        var position = 0;
        while (position < text.Length)
        {
            if (text[position] == '[')
            {
                var ende = text.IndexOf(']', position);
                if (ende < 0)
                {
                    throw new FormatException("IPv6-Adresse ohne „]“.");
                }

                liste.Add(text[(position + 1)..ende]);
                // This skips both the "]" and the single ":" that follows it. "[::1]:22" yields
                // "::1", and the next part starts after the colon.
                position = ende + 2;
                continue;
            }

            var naechster = text.IndexOf(':', position);
            liste.Add(naechster < 0 ? text[position..] : text[position..naechster]);
            position = naechster < 0 ? text.Length : naechster + 1;
        }

        return liste;
    }
}

/// <summary>
/// Ein oder mehrere Ports, die über die SSH-Verbindung weitergeleitet werden.
/// </summary>
/// <remarks>
/// Eine Weiterleitung ist fest an die Verbindung gebunden, auf der sie angelegt wurde: Die
/// Gegenseite liefert die geöffneten Kanäle nur an diese Verbindung aus. Deshalb endet sie
/// mit dieser, und nach einer Wiederverbindung muss sie neu angelegt werden.
/// </remarks>
public sealed class Weiterleitung : IAsyncDisposable
{
    private readonly SshVerbindung _verbindung;
    private readonly TcpListener? _lauscher;
    private readonly Task _schleife;
    private readonly CancellationTokenSource _ende = new();
    private int _offen;
    private long _verbindungen;

    private Weiterleitung(
        SshVerbindung verbindung,
        WeiterleitungsRegel regel,
        TcpListener? lauscher,
        int port,
        Func<Weiterleitung, Task> schleife)
    {
        _verbindung = verbindung;
        Regel = regel;
        _lauscher = lauscher;
        Port = port;

        _schleife = Task.Run(() => schleife(this));
    }

    /// <summary>Die Weiterleitung.</summary>
    public WeiterleitungsRegel Regel { get; }

    /// <summary>
    /// Der Port, auf dem gelauscht wird.
    /// </summary>
    /// <remarks>
    /// Bei einer lokalen Weiterleitung der hier gebundene, bei einer entfernten
    /// der vom Server bekanntgegebene.
    /// </remarks>
    public int Port { get; }

    /// <summary>Wie viele Verbindungen unter dieser Weiterleitung gerade laufen.</summary>
    public int Offen => Volatile.Read(ref _offen);

    /// <summary>Wie viele Verbindungen diese Weiterleitung insgesamt getragen hat.</summary>
    public long Verbindungen => Interlocked.Read(ref _verbindungen);

    /// <summary>Meldungen über eine einzelne Verbindung (Hintergrundbetrieb).</summary>
    public event EventHandler<string>? Gemeldet;

    /// <summary>Legt eine Weiterleitung an.</summary>
    /// <exception cref="RemoteException">Der Server hat die entfernte Weiterleitung abgelehnt.</exception>
    public static async Task<Weiterleitung> StarteAsync(
        SshVerbindung verbindung,
        WeiterleitungsRegel regel,
        CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(regel);

        if (regel.Art == WeiterleitungsArt.Entfernt)
        {
            var (angenommen, antwort) = await verbindung.GlobaleAnfrageAsync(
                "tcpip-forward",
                true,
                s =>
                {
                    s.Text(regel.Bindung);
                    s.Zahl32((uint)regel.Port);
                },
                abbruch).ConfigureAwait(false);

            if (!angenommen)
            {
                throw new RemoteException(
                    $"Der Server hat die Weiterleitung {regel} abgelehnt.");
            }

            // Bei Port 0 nennt der Server den tatsächlich gebundenen Port in der Antwort.
            var port = regel.Port != 0 || antwort.Length < 4
                ? regel.Port
                : (int)new SshLeser(antwort).Zahl32();

            var eigene = new Weiterleitung(verbindung, regel, null, port, _ => Task.CompletedTask);
            // Incoming channels are matched to this forwarding by port in Eingehend. The announced
            // port is used there, not the rule's 0; other remote forwardings of the connection
            // keep their own handlers beside this one.
            verbindung.MeldeKanalArtAn("forwarded-tcpip", eigene.Eingehend);
            return eigene;
        }

        var alleSchnittstellen = regel.Bindung is ("" or "*" or "0.0.0.0");
        var lauscher = new TcpListener(
            alleSchnittstellen
                ? IPAddress.Any
                : (regel.Bindung == "localhost" ? IPAddress.Loopback : IPAddress.Parse(regel.Bindung)),
            regel.Port);
        lauscher.Start();
        // The port is read back after Start, so a rule with port 0 reports the port the operating
        // system actually assigned.
        var gewaehlt = ((IPEndPoint)lauscher.LocalEndpoint).Port;

        return new Weiterleitung(
            verbindung,
            regel,
            lauscher,
            gewaehlt,
            w => w.LauscheAsync());
    }

    /// <summary>
    /// Beendet die Weiterleitung: bestehende Verbindungen enden mit ihren Strömen, neue werden
    /// nicht mehr angenommen.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the accept loop and every running connection before the listener
        // stops. Stop then makes a pending accept fail with an exception that LauscheAsync
        // catches.
        await _ende.CancelAsync().ConfigureAwait(false);
        _lauscher?.Stop();
        if (Regel.Art == WeiterleitungsArt.Entfernt)
        {
            _verbindung.MeldeKanalArtAb("forwarded-tcpip", Eingehend);
        }

        if (Regel.Art == WeiterleitungsArt.Entfernt && _verbindung.IstVerbunden)
        {
            // Die Gegenseite bekommt fünf Sekunden, das Aufheben zu bestätigen.
            try
            {
                using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _verbindung.GlobaleAnfrageAsync(
                    "cancel-tcpip-forward",
                    true,
                    s =>
                    {
                        s.Text(Regel.Bindung);
                        s.Zahl32((uint)Port);
                    },
                    frist.Token).ConfigureAwait(false);
            }
            catch (Exception ausnahme) when (ausnahme is RemoteException or OperationCanceledException) { }
        }

        // For a remote forwarding the loop is an already completed task, so this wait returns at
        // once.
        try { await _schleife.ConfigureAwait(false); }
        catch (Exception ausnahme) when (ausnahme is OperationCanceledException or ObjectDisposedException) { }
        _ende.Dispose();
    }

    /// <summary>
    /// Überträgt gepuffert, bis eine Seite zu Ende ist, und meldet dann die Enden weiter.
    /// </summary>
    /// <remarks>
    /// Endet der TCP-Strom, bekommt der Kanal ein EOF; endet der Kanal, wird die Senderichtung
    /// des Sockets geschlossen.
    /// </remarks>
    public static async Task PumpeAsync(
        Stream tcp,
        Socket? socket,
        SshKanal kanal,
        CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(tcp);
        ArgumentNullException.ThrowIfNull(kanal);

        var hin = Task.Run(
            async () =>
            {
                try
                {
                    var puffer = new byte[32 * 1024];
                    for (; ; )
                    {
                        var eingang = await tcp.ReadAsync(puffer, abbruch).ConfigureAwait(false);
                        if (eingang == 0)
                        {
                            break;
                        }

                        await kanal.SendeAsync(puffer.AsMemory(0, eingang), abbruch).ConfigureAwait(false);
                    }
                }
                catch (IOException) { }

                // The EOF is sent even when the TCP side ended with an IOException, so the remote
                // side always learns that this direction is finished.
                await kanal.SendeEofAsync(abbruch).ConfigureAwait(false);
            },
            abbruch);

        var zurueck = Task.Run(
            async () =>
            {
                try
                {
                    await kanal.Ausgabe.CopyToAsync(tcp, abbruch).ConfigureAwait(false);
                    // Only the sending direction is shut down. Data still arriving from the TCP
                    // peer keeps flowing into the channel.
                    socket?.Shutdown(SocketShutdown.Send);
                }
                catch (Exception ausnahme) when (ausnahme is IOException or SocketException) { }
            },
            abbruch);

        try
        {
            await Task.WhenAll(hin, zurueck).ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is RemoteException or InvalidOperationException) { }
    }

    private Func<SshKanal, Task>? Eingehend(KanalWunsch wunsch)
    {
        var leser = new SshLeser(wunsch.Daten);
        leser.TextAscii();
        // The port in the request decides whether the channel belongs to this forwarding.
        // Returning null leaves it to another handler, and the address text is read only to
        // advance the reader.
        return leser.Zahl32() != Port ? null : (async kanal =>
        {
            // Both counters rise before the connect, so a failed connection still counts in
            // Verbindungen. Offen falls again in finally.
            Interlocked.Increment(ref _offen);
            Interlocked.Increment(ref _verbindungen);
            try
            {
                using var tcp = new TcpClient { NoDelay = true };
                await tcp.ConnectAsync(Regel.ZielHost, Regel.ZielPort, _ende.Token).ConfigureAwait(false);
                Gemeldet?.Invoke(this, $"{Regel}: Verbindung zu {Regel.ZielHost}:{Regel.ZielPort}");
                await PumpeAsync(tcp.GetStream(), tcp.Client, kanal, _ende.Token).ConfigureAwait(false);
            }
            catch (SocketException fehler)
            {
                Gemeldet?.Invoke(this, $"{Regel}: {fehler.Message}");
            }
            finally
            {
                Interlocked.Decrement(ref _offen);
            }
        });
    }

    private async Task LauscheAsync()
    {
        while (!_ende.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await _lauscher!.AcceptSocketAsync(_ende.Token).ConfigureAwait(false);
            }
            catch (Exception ausnahme) when (ausnahme is OperationCanceledException or SocketException)
            {
                break;
            }

            socket.NoDelay = true;

            // This is fire-and-forget: each connection runs on its own, and its errors are handled
            // and reported inside BedieneAsync.
            _ = Task.Run(() => BedieneAsync(socket));
        }
    }

    private async Task BedieneAsync(Socket socket)
    {
        Interlocked.Increment(ref _offen);
        Interlocked.Increment(ref _verbindungen);
        // The stream owns the socket, so disposing it on every exit path also closes the accepted
        // connection.
        await using var stream = new NetworkStream(socket, ownsSocket: true);
        try
        {
            var herkunft = (IPEndPoint)socket.RemoteEndPoint!;

            string host;
            int port;
            int socks;

            if (Regel.Art == WeiterleitungsArt.Dynamisch)
            {
                (host, port, socks) = await SocksServer.AushandelnAsync(stream, _ende.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                host = Regel.ZielHost;
                port = Regel.ZielPort;
                socks = 0;
            }

            SshKanal kanal;
            try
            {
                kanal = await _verbindung.OeffneTcpAsync(
                    host,
                    port,
                    herkunft.Address.ToString(),
                    herkunft.Port,
                    _ende.Token).ConfigureAwait(false);
            }
            catch (KanalAbgelehntException fehler)
            {
                if (Regel.Art == WeiterleitungsArt.Dynamisch)
                {
                    // A SOCKS client is told about the rejection before the connection closes.
                    // Local forwardings simply close.
                    await SocksServer.AntworteAsync(stream, socks, erfolg: false, _ende.Token)
                        .ConfigureAwait(false);
                }

                Gemeldet?.Invoke(
                    this,
                    $"{Regel}: {host}:{port} abgelehnt ({fehler.Grund})");
                // Even on this early return, finally still decrements Offen.
                return;
            }

            await using (kanal)
            {
                if (Regel.Art == WeiterleitungsArt.Dynamisch)
                {
                    // The SOCKS success reply is sent only once the channel is open, so the client
                    // sends no data before a destination exists.
                    await SocksServer.AntworteAsync(stream, socks, erfolg: true, _ende.Token)
                        .ConfigureAwait(false);
                }

                Gemeldet?.Invoke(this, $"{Regel}: {herkunft} → {host}:{port}");
                await PumpeAsync(stream, socket, kanal, _ende.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ausnahme) when (
                ausnahme is IOException or RemoteException or SocketException or OperationCanceledException)
        {
            Gemeldet?.Invoke(this, $"{Regel}: {ausnahme.Message}");
        }
        finally
        {
            Interlocked.Decrement(ref _offen);
        }
    }
}
