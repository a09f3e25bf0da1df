using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Scp;
using Wellavik.Remote.Sftp;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;
using Wellavik.Remote.Tests.Motor;

namespace Wellavik.Remote.Tests.Sftp;

/// <summary>Dateiarbeiten, Übertragung, Abgleich, Rechte und Besitzer auf SFTP und SCP gegen Debians sshd; der Ordner auf dem Server gehört dem Testbenutzer.</summary>
public sealed class SftpScpTests : IDisposable
{
    private static readonly LokalesDateisystem Lokal = LokalesDateisystem.Instanz;
    private static readonly DateTimeOffset Zeit = new(2020, 5, 6, 7, 8, 9, TimeSpan.Zero);
    private readonly Sshd _sshd = Sshd.Starte();
    private readonly Probeordner _fern = new(), _lokal = new();

    public SftpScpTests()
    {
        Programm.Lauf("chown", Sshd.Benutzer, _fern.Pfad);
        Programm.Lauf("usermod", "-aG", "users", Sshd.Benutzer);
    }

    public void Dispose()
    {
        _sshd.Dispose();
        _fern.Dispose();
        _lokal.Dispose();
    }

    private string F(string relativ) => _fern.Pfad + "/" + relativ;

    private async Task<IDateisystem> OeffneAsync(string art, SftpOptionen? optionen = null)
    {
        SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        return art == "scp" ? new ScpDateisystem(new ScpClient(verbindung), "scp", true)
            : new SftpDateisystem(await SftpClient.StarteAsync(verbindung, default, optionen), "sftp", verbindung, true);
    }

    private static async Task SchreibeAsync(IDateisystem fs, string pfad, long ab, byte[] daten)
    {
        await using Stream strom = await fs.OeffneSchreibenAsync(pfad, ab, null, default);
        await strom.WriteAsync(daten);
    }

    private static async Task<byte[]> LiesAsync(IDateisystem fs, string pfad, long ab)
    {
        await using Stream strom = await fs.OeffneLesenAsync(pfad, ab, default);
        using MemoryStream ziel = new();
        await strom.CopyToAsync(ziel);
        return ziel.ToArray();
    }

    [Fact]
    public async Task VerbindeAsync_endet_an_der_Lizenzpruefung()
    {
        Assert.Contains("remote:ssh", (await Assert.ThrowsAsync<RemoteException>(() => SftpDateisystem.VerbindeAsync(_sshd.Optionen(), default))).Message);
        Assert.Contains("remote:ssh", (await Assert.ThrowsAsync<RemoteException>(() => ScpDateisystem.VerbindeAsync(_sshd.Optionen(), default))).Message);
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("scp")]
    public async Task Dateioperationen(string art)
    {
        await using IDateisystem fs = await OeffneAsync(art);
        byte[] daten = RandomNumberGenerator.GetBytes(300_000);
        await SchreibeAsync(fs, F("a.bin"), 0, daten);
        Assert.Equal(daten[250_000..], await LiesAsync(fs, F("a.bin"), 250_000));
        if (art == "sftp")
        {
            await SchreibeAsync(fs, F("a.bin"), 299_998, [1, 2, 3]);
            Assert.Equal([.. daten[..299_998], 1, 2, 3], File.ReadAllBytes(F("a.bin")));
        }
        await fs.ErstelleOrdnerAsync(F("o"), default);
        await fs.ErstelleOrdnerAsync(F("o"), default);
        await SchreibeAsync(fs, F("o/b.txt"), 0, "zwei"u8.ToArray());
        Assert.Null(await fs.InfoAsync(F("fehlt"), default));

        // ls -l ohne --full-time zeigt Zeiten des letzten halben Jahres minutengenau.
        DateTimeOffset neulich = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeSeconds() / 60 * 60);
        await fs.SetzeZeitAsync(F("a.bin"), neulich, default);
        await fs.SetzeRechteAsync(F("a.bin"), 0b110_100_000, default);
        Dateieintrag a = (await fs.InfoAsync(F("a.bin"), default))!;
        Assert.Equal(("a.bin", EintragArt.Datei, art == "sftp" ? 300_001L : 300_000L, neulich, 0b110_100_000u), (a.Name, a.Art, a.Groesse, a.Geaendert!.Value, a.Rechte!.Value));
        Assert.Equal("a.bin:Datei o:Ordner", string.Join(" ", (await fs.ListeAsync(_fern.Pfad, default)).Select(e => $"{e.Name}:{e.Art}").Order()));

        await fs.UmbenenneAsync(F("o/b.txt"), F("c.txt"), false, default);
        await fs.UmbenenneAsync(F("c.txt"), F("a.bin"), true, default);
        Assert.Equal("zwei", _fern["a.bin"]);
        await fs.LoescheAsync((await fs.InfoAsync(F("a.bin"), default))!, default);
        await fs.LoescheAsync((await fs.InfoAsync(F("o"), default))!, default);
        Assert.Empty(await fs.ListeAsync(_fern.Pfad, default));
    }

    [Fact]
    public async Task Sftp_Verknuepfungen_und_Namen()
    {
        await using var fs = (SftpDateisystem)await OeffneAsync("sftp");
        Assert.Equal("/home/" + Sshd.Benutzer, await fs.HeimatAsync(default));
        await fs.ErstelleOrdnerAsync(F("o"), default);
        Assert.Equal(_fern.Pfad, await fs.AbsoluterPfadAsync(F("o/.."), default));
        File.CreateSymbolicLink(F("zeiger"), "o");
        File.CreateSymbolicLink(F("leer"), "fehlt");
        var liste = (await fs.ListeAsync(_fern.Pfad, default)).ToDictionary(e => e.Name);
        Assert.Equal((EintragArt.Verknuepfung, EintragArt.Ordner, "o"), (liste["zeiger"].Art, liste["zeiger"].ZielArt, liste["zeiger"].VerknuepfungsZiel));
        Assert.Equal((EintragArt.Verknuepfung, null, "fehlt"), (liste["leer"].Art, liste["leer"].ZielArt, liste["leer"].VerknuepfungsZiel));
        Assert.Equal(EintragArt.Ordner, (await fs.InfoAsync(F("zeiger"), default))!.ZielArt);

        Assert.Equal((Sshd.Benutzer, Sshd.Benutzer), (liste["o"].Besitzer, liste["o"].Gruppe));
        var (benutzer, gruppen) = await fs.Client.NamenZuIdsAsync([0, 4_000_000], [100], default);
        Assert.Equal(["root", "", "users"], [.. benutzer, .. gruppen]);
    }

    [Theory]
    [InlineData("lokal")]
    [InlineData("sftp")]
    public async Task Rechte_und_Besitzer_rekursiv(string art)
    {
        await using IDateisystem fs = art == "lokal" ? Lokal : await OeffneAsync(art);
        string o = (art == "lokal" ? _lokal.Pfad : _fern.Pfad) + "/o";
        await fs.ErstelleOrdnerAsync(o, default);
        await fs.ErstelleOrdnerAsync(o + "/u", default);
        await SchreibeAsync(fs, o + "/u/d.txt", 0, [1]);
        File.CreateSymbolicLink(o + "/zeiger", "u");
        Dateieintrag[] auswahl = [(await fs.InfoAsync(o, default))!];
        Assert.Equal(3, await Rechte.SetzeAsync(fs, auswahl, 0b110_100_000, rekursiv: true, ordnerAusfuehrbar: true, default));
        Assert.Equal(0b111_101_000u, (await fs.InfoAsync(o + "/u", default))!.Rechte);
        Assert.Equal(0b110_100_000u, (await fs.InfoAsync(o + "/u/d.txt", default))!.Rechte);
        if (art == "lokal")
        {
            await Assert.ThrowsAsync<RemoteException>(() => Rechte.SetzeBesitzerAsync(fs, auswahl, 0, 0, true, default));
            return;
        }

        Assert.Equal(3, await Rechte.SetzeBesitzerAsync(fs, auswahl, auswahl[0].BesitzerId!.Value, 100, true, default));
        Dateieintrag d = (await fs.InfoAsync(o + "/u/d.txt", default))!;
        Assert.Equal((Sshd.Benutzer, "users"), (d.Besitzer, d.Gruppe));
    }

    [Fact]
    public async Task Sftp_Statusfehler_und_Serverbefehl()
    {
        await using var fs = (SftpDateisystem)await OeffneAsync("sftp", new SftpOptionen { Serverbefehl = "/usr/lib/openssh/sftp-server" });
        Assert.Equal(3, fs.Client.Version);
        Assert.Equal(2u, (await Assert.ThrowsAsync<SftpException>(() => fs.OeffneLesenAsync(F("fehlt"), 0, default))).Status);
        Assert.Equal(2u, (await Assert.ThrowsAsync<SftpException>(() => fs.ErstelleOrdnerAsync(F("fehlt/o"), default))).Status);
        await SchreibeAsync(fs, F("a"), 0, [1]);
        await SchreibeAsync(fs, F("b"), 0, [2]);
        Assert.Equal(4u, (await Assert.ThrowsAsync<SftpException>(() => fs.UmbenenneAsync(F("a"), F("b"), false, default))).Status);
        Assert.Equal(3u, (await Assert.ThrowsAsync<SftpException>(() => fs.SetzeBesitzerAsync(F("a"), 0, 0, default))).Status);
        // Auf /dev/full scheitert jedes WRITE; der Fehler zeigt sich spätestens beim Schließen.
        await Assert.ThrowsAsync<SftpException>(() => SchreibeAsync(fs, "/dev/full", 0, new byte[1000]));

        SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(_sshd.Optionen());
        await using SshVerbindung _ = verbindung;
        await Assert.ThrowsAsync<SftpException>(() => SftpClient.StarteAsync(verbindung, default, new SftpOptionen { Serverbefehl = "true" }));
        SftpClient client = await SftpClient.StarteAsync(verbindung, default);
        await client.DisposeAsync();
        Assert.Equal(7u, (await Assert.ThrowsAsync<SftpException>(() => client.StatAsync("/", default))).Status);
    }

    [Fact]
    public async Task Scp_Fehler()
    {
        await using var fs = (ScpDateisystem)await OeffneAsync("scp");
        Assert.Contains("No such file", (await Assert.ThrowsAsync<ScpException>(() => fs.Client.BefehlAsync("ls /gibt-es-nicht", default))).Message);
        Assert.Contains("No such file", (await Assert.ThrowsAsync<ScpException>(() => fs.OeffneLesenAsync(F("fehlt"), 0, default))).Message);
        await Assert.ThrowsAsync<ScpException>(() => SchreibeAsync(fs, F("fehlt/a"), 0, [1]));
        // Ohne Ersetzen bleibt ein vorhandenes Ziel stehen.
        await SchreibeAsync(fs, F("a"), 0, "a"u8.ToArray());
        await SchreibeAsync(fs, F("b"), 0, "b"u8.ToArray());
        await fs.UmbenenneAsync(F("a"), F("b"), false, default);
        Assert.Equal(("a", "b"), (_fern["a"], _fern["b"]));
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("scp")]
    public async Task Baum_uebertragen_und_abgleichen(string art)
    {
        await using IDateisystem fs = await OeffneAsync(art);
        _lokal.Schreibe("a.txt", "eins", Zeit.UtcDateTime);
        _lokal.Schreibe("unter/b.txt", "zwei", Zeit.UtcDateTime);
        File.WriteAllBytes(_lokal.Weg("unter/gross.bin"), RandomNumberGenerator.GetBytes(150_000));
        Directory.CreateDirectory(_lokal.Weg("unter/leer"));
        await new Uebertragung(Lokal, fs, new()).UebertrageAsync(await Lokal.ListeAsync(_lokal.Pfad, default), _fern.Pfad, default);
        Assert.Equal(_lokal.Inhalt(), _fern.Inhalt());
        Assert.Equal(Zeit, File.GetLastWriteTimeUtc(F("a.txt")));

        using Probeordner zurueck = new();
        await new Uebertragung(fs, Lokal, new()).UebertrageAsync(await fs.ListeAsync(_fern.Pfad, default), zurueck.Pfad, default);
        Assert.Equal(_lokal.Inhalt(), zurueck.Inhalt());
        Assert.Equal(File.ReadAllBytes(_lokal.Weg("unter/gross.bin")), File.ReadAllBytes(zurueck.Weg("unter/gross.bin")));

        SyncOptionen spiegeln = new() { Modus = SyncModus.Spiegeln };
        Assert.Empty(await Synchronisierung.PlaneAsync(Lokal, _lokal.Pfad, fs, _fern.Pfad, spiegeln));
        _lokal.Schreibe("a.txt", "neuer", Zeit.UtcDateTime, 60);
        await SchreibeAsync(fs, F("unter/nur-fern.txt"), 0, [1]);
        var plan = await Synchronisierung.PlaneAsync(Lokal, _lokal.Pfad, fs, _fern.Pfad, spiegeln);
        Assert.Equal("EntferntLoeschen:unter/nur-fern.txt Hochladen:a.txt", string.Join(" ", plan.Select(a => $"{a.Art}:{a.Relativ}").Order()));
        Assert.Equal(2, await Synchronisierung.FuehreAusAsync(plan, Lokal, _lokal.Pfad, fs, _fern.Pfad));
        Assert.Empty(await Synchronisierung.PlaneAsync(Lokal, _lokal.Pfad, fs, _fern.Pfad, spiegeln));
        Assert.Equal(("neuer", _lokal.Inhalt()), (_fern["a.txt"], _fern.Inhalt()));
    }
}
