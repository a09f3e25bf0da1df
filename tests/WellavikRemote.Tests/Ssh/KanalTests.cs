using System.Text;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Sitzungskanäle an Debians sshd: Befehl, Shell mit Terminal, Subsystem, Signale.</summary>
public sealed class KanalTests : IDisposable
{
    private readonly Sshd _sshd = Sshd.Starte("AcceptEnv WELLAVIK_*", "PermitTTY yes");

    public void Dispose() => _sshd.Dispose();

    /// <summary>Liest die Ausgabe, bis <paramref name="ende"/> darin steht.</summary>
    internal static async Task<string> LiesBisAsync(Stream ausgabe, string ende)
    {
        using CancellationTokenSource frist = new(TimeSpan.FromSeconds(10));
        StringBuilder text = new();
        byte[] puffer = new byte[4096];
        while (!text.ToString().Contains(ende))
        {
            int n = await ausgabe.ReadAsync(puffer, frist.Token);
            Assert.NotEqual(0, n);
            text.Append(Encoding.UTF8.GetString(puffer, 0, n));
        }
        return text.ToString();
    }

    [Fact]
    public async Task Befehl_mit_Umgebung_Eingabe_Fehlerausgabe_und_Status()
    {
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        await using SshKanal kanal = await verbindung.OeffneSitzungAsync(default);
        Assert.True(await kanal.SetzeUmgebungAsync("WELLAVIK_X", "grün", default));
        Assert.False(await kanal.SetzeUmgebungAsync("ANDERE_X", "nein", default));
        // Gleichzeitige Anfragen bekommen jede ihre eigene Antwort.
        bool[] antworten = await Task.WhenAll(Enumerable.Range(0, 40).Select(i =>
            Task.Run(() => kanal.SetzeUmgebungAsync((i % 2 == 0 ? "WELLAVIK_" : "ANDERE_") + i, "x", default))));
        Assert.Equal(Enumerable.Range(0, 40).Select(i => i % 2 == 0), antworten);
        Assert.True(await kanal.StarteBefehlAsync("printf '%s:%s:' \"$WELLAVIK_X\" \"$ANDERE_X\"; cat; echo fehler >&2; exit 3", default));
        await kanal.SendeAsync("hallo"u8.ToArray(), default);
        await kanal.SendeEofAsync(default);
        Assert.Equal("grün::hallo", await new StreamReader(kanal.Ausgabe).ReadToEndAsync());
        Assert.Equal("fehler\n", await new StreamReader(kanal.Fehlerausgabe).ReadToEndAsync());
        Assert.True(kanal.EofEmpfangen);
        Assert.Equal(3, await kanal.ExitStatus);
        Assert.Null(kanal.ExitSignal);
    }

    [Fact]
    public async Task Shell_mit_Terminal_Modi_und_Groessenwechsel()
    {
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        await using SshKanal kanal = await verbindung.OeffneSitzungAsync(default);
        Assert.True(await kanal.FordereTerminalAnAsync("xterm", 80, 24, 0, 0, TerminalModi.Vorgabe(loeschenAlsCtrlH: true), default));
        Assert.True(await kanal.StarteShellAsync(default));
        await kanal.SendeAsync("stty -a; echo ENDE$((1+1))\n"u8.ToArray(), default);
        string stty = await LiesBisAsync(kanal.Ausgabe, "ENDE2");
        Assert.Contains("rows 24; columns 80", stty);
        Assert.Contains("erase = ^H", stty);
        await kanal.FenstergroesseAsync(132, 40, 0, 0, default);
        await kanal.SendeAsync("echo SPALTEN$(tput cols); exit\n"u8.ToArray(), default);
        Assert.Contains("SPALTEN132", await new StreamReader(kanal.Ausgabe).ReadToEndAsync());
        Assert.Equal(0, await kanal.ExitStatus);
    }

    [Theory]
    [InlineData("echo los; kill -TERM $$", null, "TERM")]
    [InlineData("echo los; exec sleep 30", "KILL", "KILL")]
    public async Task Exit_Signal_eigenes_und_gesendetes(string befehl, string? senden, string erwartet)
    {
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        await using SshKanal kanal = await verbindung.OeffneSitzungAsync(default);
        Assert.True(await kanal.StarteBefehlAsync(befehl, default));
        await LiesBisAsync(kanal.Ausgabe, "los"); // sshd trifft erst die laufende Prozessgruppe
        if (senden is not null)
            await kanal.SendeSignalAsync(senden, default);
        Assert.Null(await kanal.ExitStatus.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(erwartet, kanal.ExitSignal);
    }

    [Fact]
    public async Task Subsystem_sftp_unbekanntes_Subsystem_und_abgelehnter_Kanal()
    {
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        await using (SshKanal unbekannt = await verbindung.OeffneSitzungAsync(default))
            Assert.False(await unbekannt.StarteSubsystemAsync("gibt-es-nicht", default));
        await using SshKanal kanal = await verbindung.OeffneSitzungAsync(default);
        Assert.True(await kanal.StarteSubsystemAsync("sftp", default));
        await kanal.SendeAsync(new byte[] { 0, 0, 0, 5, 1, 0, 0, 0, 3 }, default); // SSH_FXP_INIT, Fassung 3
        byte[] antwort = new byte[9];
        await kanal.Ausgabe.ReadExactlyAsync(antwort);
        Assert.Equal(new byte[] { 2, 0, 0, 0, 3 }, antwort[4..]); // SSH_FXP_VERSION 3
        var fehler = await Assert.ThrowsAsync<KanalAbgelehntException>(() => verbindung.OeffneKanalAsync("gibt-es-nicht@wellavik", null, default));
        Assert.Equal(2u, fehler.Grund); // sshd meldet eine unbekannte Art als SSH_OPEN_CONNECT_FAILED
    }
}
