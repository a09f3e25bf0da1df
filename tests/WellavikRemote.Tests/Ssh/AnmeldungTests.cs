using System.Text;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Verbinden und Anmelden an Debians sshd: vor der Lizenzprüfung und dahinter.</summary>
public sealed class AnmeldungTests : IDisposable
{
    private readonly Sshd _sshd = Sshd.Starte();

    public void Dispose() => _sshd.Dispose();

    internal static async Task<string> FuehreAusAsync(SshVerbindung verbindung, string befehl)
    {
        await using SshKanal kanal = await verbindung.OeffneSitzungAsync(CancellationToken.None);
        Assert.True(await kanal.StarteBefehlAsync(befehl, CancellationToken.None));
        using StreamReader leser = new(kanal.Ausgabe, Encoding.UTF8);
        // The output is read to the end before the exit status is awaited.
        string ausgabe = await leser.ReadToEndAsync();
        Assert.Equal(0, await kanal.ExitStatus);
        return ausgabe;
    }

    [Fact]
    public async Task VerbindeAsync_endet_an_der_Lizenzpruefung()
    {
        // A plain SshClient.VerbindeAsync stops at the licence check, and the message names
        // remote:ssh. The other tests go through HinterLizenz.
        var fehler = await Assert.ThrowsAsync<RemoteException>(() => SshClient.VerbindeAsync(_sshd.Optionen(), CancellationToken.None));
        Assert.Contains("remote:ssh", fehler.Message);
    }

    [Fact]
    public async Task Kennwort_und_Befehl()
    {
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        Assert.Equal("hallo " + Sshd.Benutzer + "\n", await FuehreAusAsync(verbindung, "echo hallo $(id -un)"));
    }

    [Theory]
    [InlineData("ed25519", "")]
    [InlineData("rsa", "")]
    [InlineData("ed25519", "Geheim 16")]
    public async Task Eigener_Schluessel_aus_ssh_keygen(string typ, string passphrase)
    {
        string datei = Path.Combine(_sshd.Ordner, "id_" + typ);
        // -a 16 sets the KDF rounds. An empty passphrase means an unencrypted file, so null is
        // passed when reading it.
        Programm.Lauf("ssh-keygen", "-q", "-t", typ, "-N", passphrase, "-a", "16", "-f", datei);
        using PrivaterSchluessel schluessel = Schluesseldatei.LiesDatei(datei, passphrase.Length > 0 ? passphrase : null);
        _sshd.Erlaube(schluessel.Oeffentlich);
        SshClientOptionen optionen = _sshd.Optionen();
        optionen.Kennwort = null;
        optionen.Schluessel = [schluessel];
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
        Assert.Equal("ok\n", await FuehreAusAsync(verbindung, "echo ok"));
    }

    public static TheoryData<string, string> Algorithmen()
    {
        TheoryData<string, string> daten = [];
        // Only algorithms that both the installed ssh and this library know are tested, so the
        // cases follow the OpenSSH in use.
        foreach (string kex in Programm.Lauf("ssh", "-Q", "kex").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                     .Where(Schluesseltausch.IstBekannt))
            daten.Add("kex", kex);
        foreach (string chiffre in Programm.Lauf("ssh", "-Q", "cipher").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                     .Where(c => PaketChiffren.Chiffren.Contains(c) || PaketChiffren.ChiffrenAltlasten.Contains(c)))
            daten.Add("chiffre", chiffre);
        foreach (string mac in Programm.Lauf("ssh", "-Q", "mac").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                     .Where(m => PaketChiffren.Macs.Contains(m) || PaketChiffren.MacsAltlasten.Contains(m)))
            daten.Add("mac", mac);
        foreach (string host in new[] { "ssh-ed25519", "ecdsa-sha2-nistp256", "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa" })
            daten.Add("host", host);
        return daten;
    }

    [Theory]
    [MemberData(nameof(Algorithmen))]
    public async Task Jedes_Verfahren_des_sshd_mit_Kompression(string art, string name)
    {
        string option = art switch { "kex" => "KexAlgorithms", "chiffre" => "Ciphers", "mac" => "MACs", _ => "HostKeyAlgorithms" };
        using Sshd sshd = Sshd.Starte($"{option} {name}", "Compression yes",
            art == "mac" ? "Ciphers aes128-ctr" : "Ciphers aes128-ctr,aes256-gcm@openssh.com,aes192-cbc,3des-cbc,aes128-cbc,aes256-cbc,chacha20-poly1305@openssh.com,aes192-ctr,aes256-ctr,aes128-gcm@openssh.com");
        SshClientOptionen optionen = sshd.Optionen();
        SshTransportOptionen t = optionen.Transport;
        t.Kompression = true;
        // The client also offers the legacy algorithms so that whatever sshd is limited to can be
        // negotiated.
        t.Kex = [.. t.Kex, .. Schluesseltausch.Altlasten];
        t.HostSchluessel = [.. t.HostSchluessel, .. SshAlgorithmen.HostSchluesselAltlasten];
        t.Chiffren = [.. t.Chiffren, .. PaketChiffren.ChiffrenAltlasten];
        t.Macs = [.. t.Macs, .. PaketChiffren.MacsAltlasten];
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
        Aushandlungsergebnis a = verbindung.Transport.Algorithmen;
        Assert.Contains(name, new[] { a.Kex, a.HostSchluessel, a.ChiffreClientServer, a.MacClientServer });
        Assert.Equal("zlib@openssh.com", a.KompressionClientServer);
        // 5000 'x' travel through the compressed channel and must arrive unchanged.
        Assert.Equal(new string('x', 5000), (await FuehreAusAsync(verbindung, "printf 'x%.0s' $(seq 5000)")));
    }

    [Fact]
    public async Task Geaenderter_Hostschluessel_wird_gefragt_abgebrochen_und_ersetzt()
    {
        string bekannt = Path.Combine(_sshd.Ordner, "known_hosts");
        string widerrufen = "@revoked * " + Sshd.Hostschluessel("ecdsa").AlsOpenSshZeile();
        // known_hosts knows only the RSA key for this host, and the client allows only ed25519. So
        // the offered key differs from the known one, giving Geaendert. The ecdsa key is marked
        // revoked.
        File.WriteAllLines(bekannt, [BekannteHosts.Zeile("127.0.0.1", _sshd.Port, Sshd.Hostschluessel("rsa"), false), widerrufen]);
        HostStatus? gefragt = null;
        HostEntscheid antwort = HostEntscheid.Abbrechen;
        SshClientOptionen optionen = _sshd.Optionen();
        optionen.BekannteHostsDateien = [bekannt];
        optionen.Transport.HostSchluessel = ["ssh-ed25519"];
        optionen.HostFragen = (stand, _, _) =>
        {
            gefragt = stand;
            return ValueTask.FromResult(antwort);
        };
        await Assert.ThrowsAsync<HostschluesselException>(() => HinterLizenz.VerbindeAsync(optionen));
        Assert.Equal(HostStatus.Geaendert, gefragt);

        antwort = HostEntscheid.AnnehmenUndSpeichern;
        await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
        // Der alte Schlüssel zählt danach nicht mehr als bekannt, die @revoked-Zeile bleibt.
        optionen.HostFragen = null;
        optionen.Transport.HostSchluessel = ["rsa-sha2-512"];
        // After the replacement the old RSA key is no longer known, so without HostFragen it is
        // rejected.
        await Assert.ThrowsAsync<HostschluesselException>(() => HinterLizenz.VerbindeAsync(optionen));
        optionen.Transport.HostSchluessel = ["ssh-ed25519"];
        await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
        // The RSA line has been removed, which leaves the @revoked line first.
        Assert.Equal(widerrufen, File.ReadAllLines(bekannt)[0]);
    }
}
