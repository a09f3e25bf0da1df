using System.Diagnostics;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Tests.Hilfen;

/// <summary>
/// Debians sshd auf einem freien Port von 127.0.0.1, mit eigener Konfiguration und eigenen
/// Hostschlüsseln in einem temporären Ordner. Angemeldet wird als Testbenutzer <see cref="Benutzer"/>.
/// </summary>
internal sealed class Sshd : IDisposable
{
    public const string Benutzer = "wellavik";
    public const string Kennwort = "Wellavik-Test-1";

    private static readonly Lazy<string> HostSchluessel = new(ErzeugeHostSchluessel);
    private readonly Process _prozess;

    private Sshd(string ordner, int port, Process prozess)
    {
        Ordner = ordner;
        Port = port;
        _prozess = prozess;
    }

    public string Ordner { get; }
    public int Port { get; }

    /// <summary>Die Datei der Schlüssel, mit denen sich der Testbenutzer anmelden darf.</summary>
    public string AutorisierteSchluessel => Path.Combine(Ordner, "authorized_keys");

    /// <summary>Startet sshd; Zusatzzeilen gehen den Vorgaben voran (bei sshd gilt die erste Angabe).</summary>
    public static Sshd Starte(params string[] zusatz)
    {
        string schluessel = HostSchluessel.Value;
        string ordner = Programm.TempOrdner();
        int port = Programm.FreierPort();
        Directory.CreateDirectory("/run/sshd");
        File.WriteAllText(Path.Combine(ordner, "authorized_keys"), "");
        string[] vorgaben =
        [
            $"Port {port}", "ListenAddress 127.0.0.1",
            .. new[] { "ed25519", "ecdsa", "rsa" }.Select(typ => $"HostKey {schluessel}/host_{typ}"),
            $"PidFile {ordner}/sshd.pid", $"AuthorizedKeysFile {ordner}/authorized_keys",
            "StrictModes no", "UsePAM no", "PasswordAuthentication yes", "KbdInteractiveAuthentication no",
            "PermitRootLogin no", "Subsystem sftp /usr/lib/openssh/sftp-server", "LogLevel VERBOSE",
        ];
        string konfiguration = Path.Combine(ordner, "sshd_config");
        File.WriteAllLines(konfiguration, [.. zusatz, .. vorgaben]);
        Process prozess = Programm.Starte("/usr/sbin/sshd", "-D", "-e", "-f", konfiguration);
        Programm.WarteAufPort(port, prozess);
        return new Sshd(ordner, port, prozess);
    }

    /// <summary>Der öffentliche Hostschlüssel der Art (ed25519, ecdsa, rsa).</summary>
    public static OeffentlicherSchluessel Hostschluessel(string typ) =>
        OeffentlicherSchluessel.LiesOpenSshZeile(File.ReadAllText($"{HostSchluessel.Value}/host_{typ}.pub").Trim(), out _);

    /// <summary>Erlaubt dem Testbenutzer die Anmeldung mit dem Schlüssel.</summary>
    public void Erlaube(OeffentlicherSchluessel schluessel) =>
        File.AppendAllText(AutorisierteSchluessel, schluessel.AlsOpenSshZeile() + "\n");

    /// <summary>Optionen für eine Verbindung als Testbenutzer mit Kennwort, die jeden Hostschlüssel einmal annehmen.</summary>
    public SshClientOptionen Optionen() => new()
    {
        Host = "127.0.0.1",
        Port = Port,
        Benutzer = Benutzer,
        AgentVerwenden = false,
        Kennwort = (_, _) => ValueTask.FromResult<string?>(Kennwort),
        HostFragen = (_, _, _) => ValueTask.FromResult(HostEntscheid.EinmalAnnehmen),
        Zeitlimit = TimeSpan.FromSeconds(20),
    };

    public void Dispose()
    {
        try
        {
            _prozess.Kill(entireProcessTree: true);
            _prozess.WaitForExit();
        }
        catch (InvalidOperationException)
        {
        }
        _prozess.Dispose();
        Directory.Delete(Ordner, recursive: true);
    }

    private static string ErzeugeHostSchluessel()
    {
        if (Programm.LaufMit("id", [Benutzer], null, null).Length == 0)
            Programm.Lauf("useradd", "-m", "-s", "/bin/sh", Benutzer);
        Programm.LaufMit("chpasswd", [], $"{Benutzer}:{Kennwort}\n", 0);
        string ordner = Programm.TempOrdner();
        foreach (string typ in new[] { "ed25519", "ecdsa", "rsa" })
            Programm.Lauf("ssh-keygen", "-q", "-t", typ, "-N", "", "-f", $"{ordner}/host_{typ}");
        return ordner;
    }
}
