using System.Diagnostics;
using System.Security.Cryptography;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>X11-Weiterleitung zu Xvfb und Agent-Weiterleitung zu ssh-agent, geprüft auf der Gegenseite von sshd.</summary>
public sealed class X11UndAgentTests : IDisposable
{
    private readonly Sshd _sshd = Sshd.Starte("X11Forwarding yes", "X11UseLocalhost yes", "AllowAgentForwarding yes");
    private readonly string _ordner = Programm.TempOrdner();
    private readonly List<Process> _prozesse = [];

    public void Dispose()
    {
        // Processes are killed and awaited before sshd stops and before their folder is deleted.
        _prozesse.ForEach(p => { p.Kill(); p.WaitForExit(); p.Dispose(); });
        _sshd.Dispose();
        Directory.Delete(_ordner, recursive: true);
    }

    private void Starte(string pfad, string datei, params string[] argumente)
    {
        _prozesse.Add(Programm.Starte(datei, argumente));
        // Waits up to 10 s (200 × 50 ms) for the file, and fails early if the process has already
        // exited.
        for (int versuch = 0; !File.Exists(pfad); versuch++)
        {
            Assert.True(versuch < 200 && !_prozesse[^1].HasExited, $"{datei} legt {pfad} nicht an.");
            Thread.Sleep(50);
        }
    }

    private async Task<string> FuehreAusAsync(Func<SshVerbindung, SshKanal, Task> einrichten, string befehl)
    {
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        await using SshKanal kanal = await verbindung.OeffneSitzungAsync(default);
        await einrichten(verbindung, kanal);
        Assert.True(await kanal.StarteBefehlAsync(befehl, default));
        string ausgabe = await new StreamReader(kanal.Ausgabe).ReadToEndAsync();
        Assert.Equal(0, await kanal.ExitStatus);
        return ausgabe;
    }

    [Fact]
    public async Task X11_zu_Xvfb_mit_ersetztem_Cookie()
    {
        // 16 random bytes give the 32 hex digits of a MIT-MAGIC-COOKIE-1 cookie.
        string auth = Path.Combine(_ordner, "Xauthority"), cookie = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        // Picks the first display from 50 to 99 that has no X lock file.
        int nummer = Enumerable.Range(50, 50).First(n => !File.Exists($"/tmp/.X{n}-lock"));
        Programm.Lauf("xauth", "-f", auth, "add", $":{nummer}", "MIT-MAGIC-COOKIE-1", cookie);
        // The Unix socket appearing shows that Xvfb accepts clients. TCP stays off.
        Starte($"/tmp/.X11-unix/X{nummer}", "Xvfb", $":{nummer}", "-auth", auth, "-nolisten", "tcp");
        X11Weiterleitung? x11 = null;
        string ausgabe = await FuehreAusAsync(async (verbindung, kanal) =>
            x11 = await X11Weiterleitung.EinrichtenAsync(verbindung, kanal, $":{nummer}", auth, default),
            "xauth list \"$DISPLAY\"; xdpyinfo | grep 'vendor string'");
        Assert.NotNull(x11);
        // The remote side sees only the substitute cookie, never the real one, yet xdpyinfo still
        // reaches Xvfb.
        Assert.Contains(x11.ErsatzHex, ausgabe);
        Assert.DoesNotContain(cookie, ausgabe);
        Assert.Contains("The X.Org Foundation", ausgabe);
        Assert.Equal((1, 0), x11.Zaehler);
    }

    [Fact]
    public async Task Agent_zu_ssh_agent()
    {
        string socket = Path.Combine(_ordner, "agent.sock"), schluessel = Path.Combine(_ordner, "id");
        // -D keeps the agent in the foreground, so Kill in Dispose ends it.
        Starte(socket, "ssh-agent", "-a", socket, "-D");
        Programm.Lauf("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-C", "weitergeleitet@wellavik", "-f", schluessel);
        // SSH_AUTH_SOCK points ssh-add at this agent, and exit status 0 is required.
        Programm.LaufMit("ssh-add", [schluessel], null, 0, new Dictionary<string, string?> { ["SSH_AUTH_SOCK"] = socket });
        string ausgabe = await FuehreAusAsync(async (verbindung, kanal) =>
            Assert.True(await AgentWeiterleitung.EinrichtenAsync(verbindung, kanal, socket, default)), "ssh-add -l");
        // The comment and key type given to ssh-keygen show that the remote ssh-add sees this
        // agent through the forwarding.
        Assert.Contains("weitergeleitet@wellavik (ED25519)", ausgabe);
    }
}
