using System.Diagnostics;
using System.Text;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Der Agent-Client gegen ssh-agent und der eigene Agent gegen ssh-add, ssh und ssh-keygen.</summary>
public sealed class AgentTests : IDisposable
{
    private readonly string _ordner = Programm.TempOrdner();
    private readonly string _ort;
    private readonly string _askpass;

    public AgentTests()
    {
        _ort = Path.Combine(_ordner, "agent.sock");
        _askpass = Path.Combine(_ordner, "askpass");
        // The askpass script answers "yes" to every prompt. It covers confirmations and the lock
        // passphrase, so no terminal is needed.
        File.WriteAllText(_askpass, "#!/bin/sh\necho yes\n");
        // ssh-add can run the script only if the execute bit is set.
        File.SetUnixFileMode(_askpass, UnixFileMode.UserRead | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(_ordner, recursive: true);

    /// <summary>Eine Uhr, die nur auf Geheiß weiterläuft.</summary>
    private sealed class Uhr : TimeProvider
    {
        /// <summary>
        /// A public field, so a test can move time forward by hand and make key lifetimes expire
        /// without real waiting.
        /// </summary>
        public DateTimeOffset Jetzt = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Jetzt;
    }

    /// <summary>ssh-add (oder ein anderes Programm) am Agenten; Rückfragen beantwortet das Skript.</summary>
    private string Mit(string programm, int? status, params string[] argumente) =>
        Programm.LaufMit(programm, argumente, "", status, new Dictionary<string, string?>
        {
            ["SSH_AUTH_SOCK"] = _ort, ["SSH_ASKPASS"] = _askpass, ["SSH_ASKPASS_REQUIRE"] = "force", ["DISPLAY"] = ":0",
        });

    private string Fingerabdruecke() => Mit("ssh-add", null, "-l");

    [Fact]
    public async Task Agentenclient_gegen_ssh_agent()
    {
        using Process agent = Programm.Starte("env", "DISPLAY=:0", "SSH_ASKPASS=" + _askpass, "ssh-agent", "-D", "-a", _ort);
        try
        {
            SshAgent? verbunden = null;
            // The socket appears only once the agent is up. Retry up to 100 × 50 ms = 5 s until
            // VerbindeAsync returns non-null.
            for (int i = 0; i < 100 && (verbunden = await SshAgent.VerbindeAsync(_ort)) is null; i++)
                await Task.Delay(50);
            await using SshAgent client = verbunden!;
            using PrivaterSchluessel ed = PrivaterSchluessel.Erzeuge(SchluesselArt.Ed25519, kommentar: "ed");
            using PrivaterSchluessel rsa = PrivaterSchluessel.Erzeuge(SchluesselArt.Rsa, 2048, "rsa");
            using PrivaterSchluessel ecdsa = PrivaterSchluessel.Erzeuge(SchluesselArt.EcdsaP384, kommentar: "ecdsa");
            using PrivaterSchluessel kurz = PrivaterSchluessel.Erzeuge(SchluesselArt.Ed25519, kommentar: "kurz");
            // The second argument is the lifetime in seconds, where 0 means no expiry; the third
            // asks for confirmation on each use. kurz lives only 2 s.
            Assert.True(await client.FuegeHinzuAsync(ed, 0, false));
            Assert.True(await client.FuegeHinzuAsync(rsa, 600, false));
            Assert.True(await client.FuegeHinzuAsync(ecdsa, 0, true));
            Assert.True(await client.FuegeHinzuAsync(kurz, 2, false));
            IReadOnlyList<ISigner> geladen = await client.SchluesselAsync();
            Assert.Equal(new[] { "ed", "rsa", "ecdsa", "kurz" }, geladen.Select(s => s.Kommentar));
            string liste = Fingerabdruecke();
            // kurz is left out because its 2 s lifetime may already be over.
            foreach (PrivaterSchluessel s in new[] { ed, rsa, ecdsa })
                Assert.Contains(s.Oeffentlich.FingerabdruckSha256, liste);
            // Zip stops at the shorter list, so kurz is never signed with. RSA needs the SHA-2
            // name given explicitly. ecdsa requires confirmation, which the askpass script gives.
            foreach (var (signierer, algorithmus) in geladen.Zip(new[] { "ssh-ed25519", "rsa-sha2-512", "ecdsa-sha2-nistp384" }))
            {
                byte[] signatur = await signierer.SigniereAsync(algorithmus, "daten"u8.ToArray(), default);
                Assert.True(signierer.Oeffentlich.PruefeSignatur("daten"u8, signatur));
            }

            using (Sshd sshd = Sshd.Starte())
            {
                // Only the RSA key is authorized, so the login works only if the agent's RSA key
                // is offered and signs.
                sshd.Erlaube(rsa.Oeffentlich);
                SshClientOptionen optionen = sshd.Optionen();
                (optionen.Kennwort, optionen.AgentVerwenden, optionen.AgentOrt) = (null, true, _ort);
                await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
                Assert.Equal("ok\n", await AnmeldungTests.FuehreAusAsync(verbindung, "echo ok"));
            }

            // Wait up to 80 × 50 ms = 4 s for the 2 s key to drop out of the listing.
            for (int i = 0; i < 80 && Fingerabdruecke().Contains(kurz.Oeffentlich.FingerabdruckSha256); i++)
                Thread.Sleep(50);
            Assert.DoesNotContain(kurz.Oeffentlich.FingerabdruckSha256, Fingerabdruecke());
            Assert.True(await client.EntferneAsync(ed.Oeffentlich));
            Assert.DoesNotContain(ed.Oeffentlich.FingerabdruckSha256, Fingerabdruecke());
            Assert.Contains(rsa.Oeffentlich.FingerabdruckSha256, Fingerabdruecke());
            Assert.True(await client.EntferneAlleAsync());
            Assert.Contains("no identities", Fingerabdruecke());
        }
        finally
        {
            agent.Kill();
        }
    }

    [Fact]
    public async Task Eigener_Agent_mit_ssh_add()
    {
        Uhr uhr = new();
        await using AgentServer server = new() { Uhr = uhr };
        server.Starte(_ort);
        string[] dateien = new[] { "ed25519", "ecdsa 256", "rsa 2048" }.Select(art => SchluesselTests.Keygen(_ordner, art)).ToArray();
        string[] zeilen = dateien.Select(d => SchluesselTests.Kern(File.ReadAllText(d + ".pub"))).ToArray();
        Mit("ssh-add", 0, dateien[0]);
        Mit("ssh-add", 0, "-t", "60", dateien[1]);
        Mit("ssh-add", 0, "-c", dateien[2]);
        // ssh-add -L lists keys in the order they were added.
        Assert.Equal(zeilen, Mit("ssh-add", 0, "-L").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(SchluesselTests.Kern));
        Assert.Equal(new[] { false, true, false }, server.Schluessel.Select(e => e.Ablauf is not null));
        Assert.Equal(new[] { false, false, true }, server.Schluessel.Select(e => e.Bestaetigen));
        Assert.Equal(3, Fingerabdruecke().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        // The fake clock moves 61 s, past the 60 s lifetime of the second key, so that key
        // disappears without real waiting.
        uhr.Jetzt += TimeSpan.FromSeconds(61);
        Assert.DoesNotContain(zeilen[1], Mit("ssh-add", 0, "-L"));
        Mit("ssh-add", 0, "-d", dateien[0]);
        Assert.Equal(new[] { zeilen[2] }, Mit("ssh-add", 0, "-L").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(SchluesselTests.Kern));

        // -x locks the agent with the askpass answer as passphrase, and a locked agent lists no
        // identities. -X unlocks it with the same answer.
        Mit("ssh-add", 0, "-x");
        Assert.True(server.Gesperrt);
        Assert.Contains("no identities", Fingerabdruecke());
        Mit("ssh-add", 0, "-X");
        Assert.Contains(zeilen[2], Mit("ssh-add", 0, "-L"));
        Mit("ssh-add", 0, "-D");
        Assert.Contains("no identities", Fingerabdruecke());
    }

    [Theory]
    [InlineData(SchluesselArt.Ed25519)]
    [InlineData(SchluesselArt.EcdsaP521)]
    [InlineData(SchluesselArt.Rsa)]
    public async Task Ssh_und_ssh_keygen_durch_den_eigenen_Agenten(SchluesselArt art)
    {
        List<string> gefragt = [];
        await using AgentServer server = new()
        {
            Bestaetigung = (frage, _) =>
            {
                gefragt.Add(frage);
                return Task.FromResult(true);
            },
        };
        server.Starte(_ort);
        PrivaterSchluessel schluessel = PrivaterSchluessel.Erzeuge(art, 2048, "eigen");
        // With bestaetigen: true every signature goes through Bestaetigung. One question comes
        // from the ssh login and one from ssh-keygen -Y sign, hence the 2 at the end.
        server.FuegeHinzu(schluessel, bestaetigen: true);
        using Sshd sshd = Sshd.Starte();
        sshd.Erlaube(schluessel.Oeffentlich);
        // -F /dev/null ignores user config, and BatchMode rules out password prompts, so only the
        // agent key can log in. Host key checks are off because sshd is a throwaway.
        Assert.Equal("ok\n", Mit("ssh", 0, "-F", "/dev/null", "-o", "IdentityAgent=" + _ort, "-o", "BatchMode=yes",
            "-o", "StrictHostKeyChecking=no", "-o", "UserKnownHostsFile=/dev/null", "-p", sshd.Port.ToString(),
            Sshd.Benutzer + "@127.0.0.1", "echo ok"));

        string pub = Path.Combine(_ordner, "eigen.pub");
        File.WriteAllText(pub, schluessel.Oeffentlich.AlsOpenSshZeile() + "\n");
        string nachricht = Path.Combine(_ordner, "nachricht");
        File.WriteAllText(nachricht, "Nachricht");
        Mit("ssh-keygen", 0, "-Y", "sign", "-f", pub, "-n", "file", nachricht);
        string signatur = File.ReadAllText(nachricht + ".sig");
        Assert.True(SchluesselTests.PruefeSshSig(schluessel.Oeffentlich, signatur, Encoding.UTF8.GetBytes("Nachricht"), "file"));
        Assert.Equal(2, gefragt.Count);
    }
}
