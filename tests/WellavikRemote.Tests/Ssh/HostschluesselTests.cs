using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Die Prüfung des Hostschlüssels: known_hosts, festgelegter Fingerabdruck und die Frage an den Aufrufer.</summary>
public sealed class HostschluesselTests : IDisposable
{
    private readonly Sshd _sshd = Sshd.Starte();
    private readonly string _bekannt;
    private bool _gefragt;

    public HostschluesselTests() => _bekannt = Path.Combine(_sshd.Ordner, "known_hosts");

    public void Dispose() => _sshd.Dispose();

    /// <summary>Optionen, die nur die Datei der bekannten Hosts gelten lassen und eine Frage vermerken.</summary>
    private SshClientOptionen Optionen(HostEntscheid antwort = HostEntscheid.Abbrechen)
    {
        SshClientOptionen optionen = _sshd.Optionen();
        optionen.BekannteHostsDateien = [_bekannt];
        optionen.HostFragen = (_, _, _) =>
        {
            _gefragt = true;
            return ValueTask.FromResult(antwort);
        };
        return optionen;
    }

    [Theory]
    [InlineData("rsa", false)]
    [InlineData("ecdsa", true)]
    public async Task Bekannter_Schluessel_unter_mehreren_wird_ohne_Frage_erkannt(string typ, bool hashen)
    {
        File.WriteAllText(_bekannt, $"# bekannt\n[127.0.0.1]:{_sshd.Port} {Sshd.Hostschluessel(typ).AlsOpenSshZeile()}\n");
        if (hashen)
            Programm.Lauf("ssh-keygen", "-H", "-f", _bekannt);
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(Optionen());
        Assert.False(_gefragt);
        Assert.True(Sshd.Hostschluessel(typ).IstGleich(verbindung.Transport.HostSchluessel));
    }

    [Fact]
    public async Task Widerrufener_Schluessel_wird_ohne_Frage_abgelehnt()
    {
        File.WriteAllText(_bekannt, $"@revoked * {Sshd.Hostschluessel("ed25519").AlsOpenSshZeile()}\n" +
            $"[127.0.0.1]:{_sshd.Port} {Sshd.Hostschluessel("ed25519").AlsOpenSshZeile()}\n");
        await Assert.ThrowsAsync<HostschluesselException>(() => HinterLizenz.VerbindeAsync(Optionen(HostEntscheid.EinmalAnnehmen)));
        Assert.False(_gefragt);
    }

    [Fact]
    public async Task Hostzertifikat_einer_bekannten_Zertifizierungsstelle()
    {
        string ordner = Programm.TempOrdner();
        try
        {
            Programm.Lauf("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", $"{ordner}/ca");
            File.WriteAllText($"{ordner}/host.pub", Sshd.Hostschluessel("ed25519").AlsOpenSshZeile() + "\n");
            Programm.Lauf("ssh-keygen", "-q", "-s", $"{ordner}/ca", "-I", "testhost", "-h", "-n", "127.0.0.1", $"{ordner}/host.pub");
            using Sshd sshd = Sshd.Starte($"HostCertificate {ordner}/host-cert.pub");
            File.WriteAllText(_bekannt, $"@cert-authority [127.0.0.1]:* {File.ReadAllText($"{ordner}/ca.pub")}");
            SshClientOptionen optionen = Optionen();
            optionen.Port = sshd.Port;
            await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
            Assert.False(_gefragt);
            Assert.Equal("ssh-ed25519-cert-v01@openssh.com", verbindung.Transport.Algorithmen.HostSchluessel);
        }
        finally
        {
            Directory.Delete(ordner, true);
        }
    }

    [Theory]
    [InlineData("sha256", "ed25519", true)]
    [InlineData("md5", "ed25519", true)]
    [InlineData("sha256", "rsa", false)]
    public async Task Festgelegter_Fingerabdruck_entscheidet_allein(string verfahren, string typ, bool passt)
    {
        string datei = Path.Combine(_sshd.Ordner, "pin.pub");
        File.WriteAllText(datei, Sshd.Hostschluessel(typ).AlsOpenSshZeile() + "\n");
        SshClientOptionen optionen = Optionen(HostEntscheid.EinmalAnnehmen);
        optionen.Transport.HostSchluessel = ["ssh-ed25519"];
        optionen.ErwarteterFingerabdruck = Programm.Lauf("ssh-keygen", "-l", "-E", verfahren, "-f", datei).Split(' ')[1];
        if (passt)
            await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
        else
            await Assert.ThrowsAsync<HostschluesselException>(() => HinterLizenz.VerbindeAsync(optionen));
        Assert.False(_gefragt);
    }

    [Theory]
    [InlineData(HostEntscheid.Abbrechen)]
    [InlineData(HostEntscheid.EinmalAnnehmen)]
    [InlineData(HostEntscheid.AnnehmenUndSpeichern)]
    public async Task Antwort_auf_die_Frage_nach_einem_unbekannten_Host(HostEntscheid antwort)
    {
        SshClientOptionen optionen = Optionen(antwort);
        optionen.HostsHashen = true;
        if (antwort == HostEntscheid.Abbrechen)
            await Assert.ThrowsAsync<HostschluesselException>(() => HinterLizenz.VerbindeAsync(optionen));
        else
            await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
        Assert.True(_gefragt);
        Assert.Equal(antwort == HostEntscheid.AnnehmenUndSpeichern, File.Exists(_bekannt));
        if (antwort != HostEntscheid.AnnehmenUndSpeichern)
            return;
        Assert.StartsWith("|1|", File.ReadAllText(_bekannt));
        string gefunden = Programm.Lauf("ssh-keygen", "-F", $"[127.0.0.1]:{_sshd.Port}", "-f", _bekannt);
        Assert.Contains(Sshd.Hostschluessel("ed25519").AlsOpenSshZeile(), gefunden);
    }
}
