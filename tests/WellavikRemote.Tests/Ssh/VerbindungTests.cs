using System.Collections.Concurrent;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Der Transport einer Verbindung: Kompression, Neuverschlüsselung, Lebenszeichen, Mitschnitt, Sprunghosts.</summary>
public sealed class VerbindungTests : IDisposable
{
    private readonly Sshd _sshd = Sshd.Starte("Compression yes");

    public void Dispose() => _sshd.Dispose();

    /// <summary>Merkt sich die Nummern der gesendeten Nachrichten.</summary>
    private sealed class Nummern : IMitschnitt
    {
        public readonly ConcurrentQueue<byte> Gesendet = new();
        public bool IstAktiv => true;
        public void Schreibe(Richtung richtung, string art, ReadOnlySpan<byte> daten)
        {
            // The first payload byte is the message number, and only sent payloads are counted.
            if (richtung == Richtung.Ausgabe && art == "ssh-nutzlast")
                Gesendet.Enqueue(daten[0]);
        }
        public void SchreibeGeheimnis(Richtung richtung, string art, ReadOnlySpan<byte> geheimnis) { }
    }

    [Fact]
    public async Task Verzoegerte_Kompression_Strict_Kex_Ping_und_Lebenszeichen()
    {
        SshClientOptionen optionen = _sshd.Optionen();
        Nummern nummern = new();
        optionen.Transport.Kompression = true;
        optionen.Transport.Mitschnitt = nummern;
        optionen.Verbindung.Keepalive = TimeSpan.FromMilliseconds(200);
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
        Assert.Equal("zlib@openssh.com", verbindung.Transport.Algorithmen.KompressionServerClient);
        Assert.True(verbindung.Transport.Algorithmen.StrictKex);
        Assert.True(await verbindung.PingAsync(CancellationToken.None) > TimeSpan.Zero);
        // 700 ms span three 200 ms keepalive intervals. Keepalives go out as message 80, a global
        // request.
        await Task.Delay(700);
        Assert.True(nummern.Gesendet.Count(n => n == 80) >= 3);
        // printf repeats its format once per argument and %.0s prints nothing, so this writes
        // 20000 'a' with no newline. With delayed compression this output travels compressed after
        // login.
        Assert.Equal(new string('a', 20000), await AnmeldungTests.FuehreAusAsync(verbindung, "printf 'a%.0s' $(seq 20000)"));
    }

    [Fact]
    public async Task Neuverschluesselung_nach_Bytes_und_Zeit_von_beiden_Seiten()
    {
        SshClientOptionen optionen = _sshd.Optionen();
        // 6,000,000 bytes of output against a 1 MiB limit cross the byte limit about five times
        // (6,000,000 / 1,048,576 ≈ 5.7). The assertion asks for three.
        optionen.Transport.NeuverschluesselnNachBytes = 1024 * 1024;
        optionen.Transport.NeuverschluesselnNachZeit = TimeSpan.FromMilliseconds(500);
        await using (SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen))
        {
            Assert.Equal(6_000_000, (await AnmeldungTests.FuehreAusAsync(verbindung, "head -c 6000000 /dev/zero | tr '\\0' b")).Length);
            await verbindung.PingAsync(CancellationToken.None);
            int nachBytes = verbindung.Transport.AnzahlSchluesseltausche;
            Assert.True(nachBytes >= 3, $"{nachBytes} Schlüsseltausche");
            // After 700 ms the 500 ms limit has passed. The pings send traffic after that point,
            // and the count must rise.
            await Task.Delay(700);
            await verbindung.PingAsync(CancellationToken.None);
            await verbindung.PingAsync(CancellationToken.None);
            Assert.True(verbindung.Transport.AnzahlSchluesseltausche > nachBytes);
        }

        using Sshd sshd = Sshd.Starte("RekeyLimit 1M");
        // Here sshd sets the limit and the client does not, so these key exchanges start from the
        // server.
        await using SshVerbindung vomServer = await HinterLizenz.VerbindeAsync(sshd.Optionen());
        Assert.Equal(6_000_000, (await AnmeldungTests.FuehreAusAsync(vomServer, "head -c 6000000 /dev/zero | tr '\\0' b")).Length);
        await vomServer.PingAsync(CancellationToken.None);
        Assert.True(vomServer.Transport.AnzahlSchluesseltausche >= 3);
    }

    [Fact]
    public async Task Paketprotokoll_ohne_Kennwort_und_Sitzungsdaten_angehaengt()
    {
        string pfad = Path.Combine(_sshd.Ordner, "log", "pakete.log");
        foreach (bool ohneDaten in new[] { false, true })
        {
            SshClientOptionen optionen = _sshd.Optionen();
            // The second connection logs without session data under the header "zwei". Both
            // connections append to the same file.
            optionen.Transport.Mitschnitt = Paketprotokoll.Oeffne(pfad, ohneDaten, ohneDaten ? "zwei" : "eins");
            optionen.Transport.MitschnittGehoertMir = true;
            await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
            // The command holds "yzzyx". Only the output reversed by rev contains "xyzzy", so that
            // string marks logged session data.
            await AnmeldungTests.FuehreAusAsync(verbindung, "printf 'yzzyx%.0s' 1 2 3 4 5 6 7 8 | rev");
        }
        string log = File.ReadAllText(pfad);
        Assert.Contains("Verbindung: eins", log);
        // Exactly two parts show that "zwei" occurs once and that the first connection's lines
        // stayed in the file.
        string[] teile = log.Split("Verbindung: zwei");
        Assert.Equal(2, teile.Length);
        // The password itself never appears, and the word "kennwort" stands where it was.
        Assert.DoesNotContain(Sshd.Kennwort, log);
        Assert.Contains("kennwort", log);
        Assert.Contains("xyzzy", teile[0]);
        Assert.DoesNotContain("xyzzy", teile[1]);
        Assert.Contains("sitzungsdaten", teile[1]);
    }

    [Fact]
    public async Task Kette_von_Sprunghosts_schliesst_sich_mit_der_aeusseren_Verbindung()
    {
        using Sshd zweiter = Sshd.Starte();
        SshClientOptionen erster = _sshd.Optionen();
        SshClientOptionen sprung = zweiter.Optionen();
        sprung.Sprunghost = erster;
        SshClientOptionen ziel = _sshd.Optionen();
        // The target is reached through the second sshd, which is itself reached through _sshd. So
        // _sshd holds the first hop and the target connection, and the second sshd holds one.
        ziel.Sprunghost = sprung;
        await using (SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(ziel))
        {
            // The target connection comes from the second sshd over loopback.
            Assert.Equal("127.0.0.1\n", await AnmeldungTests.FuehreAusAsync(verbindung, "echo $SSH_CLIENT | cut -d' ' -f1"));
            Assert.Equal(1, Verbindungen(zweiter.Port));
            Assert.Equal(2, Verbindungen(_sshd.Port));
        }
        // This waits up to 5 s (50 × 100 ms) for both servers to see their sockets closed.
        for (int i = 0; i < 50 && Verbindungen(zweiter.Port) + Verbindungen(_sshd.Port) > 0; i++)
            await Task.Delay(100);
        Assert.Equal(0, Verbindungen(zweiter.Port) + Verbindungen(_sshd.Port));
    }

    /// <summary>
    /// This counts established sockets whose source port is the server port, so only the server
    /// ends are counted. -H drops the header line.
    /// </summary>
    private static int Verbindungen(int port) =>
        Programm.Lauf("ss", "-Htn", "state", "established", $"( sport = :{port} )")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
}
