using System.Diagnostics;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Die Anmeldeverfahren an Debians sshd; der Kennwortwechsel, den sshd nie verlangt, über ein Drehbuch.</summary>
public sealed class AnmeldeverfahrenTests : IDisposable
{
    private readonly Sshd _sshd = Sshd.Starte();

    public void Dispose() => _sshd.Dispose();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Kennwort_nach_falschem_Versuch_und_Abbruch(bool abbrechen)
    {
        List<int> versuche = [];
        SshClientOptionen optionen = _sshd.Optionen();
        optionen.Kennwort = (versuch, _) =>
        {
            versuche.Add(versuch);
            // Attempt numbers start at 1. The first attempt is wrong; the second gives the right
            // password or null to cancel. Either way exactly two attempts are made.
            return ValueTask.FromResult<string?>(versuch == 1 ? "falsch" : abbrechen ? null : Sshd.Kennwort);
        };
        if (abbrechen)
            await Assert.ThrowsAsync<AnmeldungException>(() => HinterLizenz.VerbindeAsync(optionen));
        else
            await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
        Assert.Equal([1, 2], versuche);
    }

    /// <summary>Ein Transport, der auf jede gesendete Nachricht die nächste vorgegebene Antwort gibt.</summary>
    private sealed class Drehbuch(IReadOnlyList<string>? algorithmen, params byte[][] antworten) : ISshAnmeldeTransport
    {
        public readonly List<byte[]> Gesendet = [];
        /// <summary>
        /// The empty session ID matches the SignaturDaten([], …) the test checks against.
        /// </summary>
        public ReadOnlySpan<byte> SitzungsId => [];
        public IReadOnlyList<string>? ServerSignaturalgorithmen => algorithmen;

        public ValueTask SendeAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch)
        {
            Gesendet.Add(nutzlast.ToArray());
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The n-th sent message gets antworten[n - 1]. Receiving before any send would index -1
        /// and throw.
        /// </summary>
        public ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(CancellationToken abbruch) => ValueTask.FromResult<ReadOnlyMemory<byte>>(antworten[Gesendet.Count - 1]);

        public void AnmeldungErfolgreich() { }
    }

    /// <summary>
    /// Encodes a message as a type byte followed by fields, where bool is a flag and everything
    /// else must be a string; any other type throws InvalidCastException.
    /// </summary>
    private static byte[] Nachricht(byte art, params object[] felder)
    {
        SshSchreiber schreiber = new();
        schreiber.Byte(art);
        foreach (object feld in felder)
            if (feld is bool wahr)
                schreiber.Bool(wahr);
            else
                schreiber.Text((string)feld);
        return schreiber.Inhalt.ToArray();
    }

    [Theory]
    [InlineData("Neu-2")]
    [InlineData(null)]
    public async Task Kennwortwechsel_auf_Verlangen_des_Servers(string? neu)
    {
        // The SSH numbers script the exchange: 6 accepts the service, 51 is a failure that offers
        // password, 60 asks for a password change with prompt and language, and 52 is success.
        Drehbuch drehbuch = new(null, Nachricht(6, "ssh-userauth"), Nachricht(51, "password", false),
            Nachricht(60, "Kennwort abgelaufen", ""), Nachricht(52));
        string? aufforderung = null;
        AnmeldeOptionen optionen = new()
        {
            Benutzer = "wer",
            Kennwort = (_, _) => ValueTask.FromResult<string?>("Alt-1"),
            NeuesKennwort = (wechsel, _) =>
            {
                aufforderung = wechsel.Aufforderung;
                return ValueTask.FromResult(neu);
            },
        };
        // The task starts before the branch. If NeuesKennwort returns null, the login ends with
        // AnmeldungException.
        Task<string> anmeldung = SshAnmeldung.MeldeAnAsync(drehbuch, optionen, CancellationToken.None);
        if (neu is null)
            await Assert.ThrowsAsync<AnmeldungException>(() => anmeldung);
        else
        {
            Assert.Equal("password", await anmeldung);
            SshLeser leser = new(drehbuch.Gesendet[^1]);
            // In message 50 (USERAUTH_REQUEST) the TRUE flag marks a password change: the old
            // password follows, then the new one.
            Assert.Equal((byte)50, leser.Byte());
            Assert.Equal(["wer", "ssh-connection", "password"], new[] { leser.TextUtf8(), leser.TextUtf8(), leser.TextUtf8() });
            Assert.True(leser.Bool());
            Assert.Equal(["Alt-1", "Neu-2"], new[] { leser.TextUtf8(), leser.TextUtf8() });
        }
        // The prompt reaches NeuesKennwort whether or not it then cancels.
        Assert.Equal("Kennwort abgelaufen", aufforderung);
    }

    /// <summary>Debians sshd nennt in server-sig-algs stets beide SHA-2-Verfahren; nennt er nur eines, gilt dieses.</summary>
    [Fact]
    public async Task Rsa_Sha2_nach_server_sig_algs()
    {
        using PrivaterSchluessel schluessel = PrivaterSchluessel.Erzeuge(SchluesselArt.Rsa, 2048);
        // The server names only rsa-sha2-256, so the client must sign with it and not with
        // rsa-sha2-512. In publickey context 60 is PK_OK.
        Drehbuch drehbuch = new(["rsa-sha2-256"], Nachricht(6, "ssh-userauth"), Nachricht(51, "publickey", false),
            Nachricht(60), Nachricht(52));
        AnmeldeOptionen optionen = new() { Benutzer = "wer", Schluessel = [schluessel] };
        Assert.Equal("publickey", await SshAnmeldung.MeldeAnAsync(drehbuch, optionen, CancellationToken.None));
        SshLeser leser = new(drehbuch.Gesendet[^1]);
        // Skips the message type byte.
        leser.Roh(1);
        Assert.Equal(["wer", "ssh-connection", "publickey"], new[] { leser.TextUtf8(), leser.TextUtf8(), leser.TextUtf8() });
        Assert.True(leser.Bool());
        Assert.Equal("rsa-sha2-256", leser.TextUtf8());
        byte[] blob = leser.Text().ToArray();
        Assert.True(schluessel.Oeffentlich.PruefeSignatur(SshAnmeldung.SignaturDaten([], "wer", "rsa-sha2-256", blob),
            leser.Text(), "rsa-sha2-256"));
    }

    [Fact]
    public async Task Tastatur_ueber_PAM_mit_Banner()
    {
        string banner = Path.Combine(_sshd.Ordner, "banner");
        File.WriteAllText(banner, "Willkommen\n\tauf dem Test\u0007\n");
        using Sshd sshd = Sshd.Starte("KbdInteractiveAuthentication yes", "UsePAM yes", "PasswordAuthentication no", $"Banner {banner}");
        List<string> fragen = [], tafeln = [];
        SshClientOptionen optionen = sshd.Optionen();
        optionen.Kennwort = null;
        optionen.Banner = tafeln.Add;
        optionen.Tastatur = (abfrage, _) =>
        {
            fragen.AddRange(abfrage.Fragen.Select(f => f.Text));
            return ValueTask.FromResult<string[]?>([.. abfrage.Fragen.Select(_ => Sshd.Kennwort)]);
        };
        await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
        // The BEL control character comes out as '?', while newline and tab are kept.
        Assert.Equal(["Willkommen\n\tauf dem Test?\n"], tafeln);
        // PAM asks exactly one question.
        Assert.Contains("Password", Assert.Single(fragen));
    }

    [Theory]
    [InlineData("rsa-sha2-512", false)]
    [InlineData("rsa-sha2-512-cert-v01@openssh.com", true)]
    public async Task Rsa_Schluessel_mit_Sha2_und_Benutzerzertifikat(string algorithmus, bool zertifikat)
    {
        string datei = Path.Combine(_sshd.Ordner, "id"), ca = Path.Combine(_sshd.Ordner, "ca");
        Programm.Lauf("ssh-keygen", "-q", "-t", "rsa", "-b", "2048", "-N", "", "-f", datei);
        Programm.Lauf("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", ca);
        if (zertifikat)
            Programm.Lauf("ssh-keygen", "-q", "-s", ca, "-I", "benutzer", "-n", Sshd.Benutzer, datei + ".pub");
        using Sshd sshd = Sshd.Starte($"PubkeyAcceptedAlgorithms {algorithmus}", $"TrustedUserCAKeys {ca}.pub");
        using PrivaterSchluessel schluessel = Schluesseldatei.LiesDatei(datei);
        // With a certificate the key itself is never authorized; only TrustedUserCAKeys makes the
        // login work.
        if (!zertifikat)
            sshd.Erlaube(schluessel.Oeffentlich);
        SshClientOptionen optionen = sshd.Optionen();
        optionen.Kennwort = null;
        optionen.Schluessel = [schluessel];
        await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
    }

    [Fact]
    public async Task Schluessel_des_Agenten()
    {
        string datei = Path.Combine(_sshd.Ordner, "id"), ort = Path.Combine(_sshd.Ordner, "agent.sock");
        Programm.Lauf("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", datei);
        using Process agent = Programm.Starte("ssh-agent", "-a", ort, "-D");
        try
        {
            // Wait up to 100 × 20 ms = 2 s for the agent's socket file.
            for (int i = 0; i < 100 && !File.Exists(ort); i++)
                Thread.Sleep(20);
            Programm.LaufMit("ssh-add", [datei], null, 0, new Dictionary<string, string?> { ["SSH_AUTH_SOCK"] = ort });
            _sshd.Erlaube(OeffentlicherSchluessel.LiesOpenSshZeile(File.ReadAllText(datei + ".pub").Trim(), out _));
            SshClientOptionen optionen = _sshd.Optionen();
            optionen.Kennwort = null;
            optionen.AgentVerwenden = true;
            optionen.AgentOrt = ort;
            await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
        }
        finally
        {
            agent.Kill();
        }
    }
}
