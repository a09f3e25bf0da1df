using System.Runtime.CompilerServices;
using System.Text;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Scp;
using Wellavik.Remote.Sftp;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Ftp;
using Wellavik.Remote.Tests.Hilfen;
using Wellavik.Remote.Tests.Motor;
using Wellavik.Remote.Tests.S3;
using Wellavik.Remote.Tests.WebDav;

namespace Wellavik.Remote.Tests.Sitzungen;

/// <summary>Dateisysteme über <see cref="Sitzung"/> gegen proftpd, lighttpd, moto und sshd.</summary>
[Collection(Proftpd.Sammlung)]
public sealed class SitzungTests : IClassFixture<Proftpd>, IClassFixture<Moto>, IDisposable
{
    private readonly Proftpd _ftpd;
    private readonly Moto _moto;
    private readonly Probeordner _ordner = new();

    public SitzungTests(Proftpd ftpd, Moto moto)
    {
        (_ftpd, _moto) = (ftpd, moto);
        Sitzung.BekannteZertifikateDatei = _ordner.Weg("bekannte_zertifikate");
    }

    public void Dispose() => _ordner.Dispose();

    /// <summary>Der innere Weg von <see cref="Sitzung.OeffneDateisystemAsync"/>, dem der Tunnel seinen Verbindungsweg gibt.</summary>
    [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "OeffneDateisystemAsync")]
    private static extern Task<IDateisystem> InnenAsync([UnsafeAccessorType("Wellavik.Remote.Motor.Sitzung, Wellavik.Remote.Motor")] object? sitzung,
        Sitzungsprofil profil, ISitzungsDialog dialog, string? kennwort, Func<string, int, CancellationToken, Task<Stream>>? verbinde,
        CancellationToken abbruch, Func<string, Sitzungsprofil?>? sprunghost);

    private Sitzungsprofil Profil(string art, DavServer? dav = null, int ftpPort = 0) => art switch
    {
        "ftp" or "ftpes" => Sitzungsprofil.AusAdresse($"{art}://{Proftpd.Benutzer}@localhost:{(ftpPort > 0 ? ftpPort : _ftpd.Port)}/", out _),
        "ftps" => Sitzungsprofil.AusAdresse($"ftps://{Proftpd.Benutzer}@localhost:{_ftpd.PortImplizit}/", out _),
        "dav" or "davs" => Sitzungsprofil.AusAdresse($"{art}://nutzer@127.0.0.1:{dav!.Port}/", out _),
        _ => new() { Protokoll = Protokoll.S3, Host = "127.0.0.1", Port = _moto.Port, Benutzer = "schluessel" },
    };

    private static string Kennwort(string art) => art.StartsWith("ftp") ? Proftpd.Kennwort : "geheim";

    private static async Task SchreibeAsync(IDateisystem fs, string pfad, string inhalt)
    {
        await using Stream strom = await fs.OeffneSchreibenAsync(pfad, 0, null, default);
        await strom.WriteAsync(Encoding.UTF8.GetBytes(inhalt));
    }

    private static async Task<string> LiesAsync(IDateisystem fs, string pfad)
    {
        await using Stream strom = await fs.OeffneLesenAsync(pfad, 0, default);
        return await new StreamReader(strom).ReadToEndAsync();
    }

    /// <summary>Legt einen frischen Ordner (bei S3 einen Bucket) an, schreibt eine Datei hinein und listet ihn.</summary>
    private static async Task<string> SchreibeUndListeAsync(IDateisystem fs, string unter = "")
    {
        string ordner = unter + "/t" + Guid.NewGuid().ToString("N")[..8];
        await fs.ErstelleOrdnerAsync(ordner, default);
        await SchreibeAsync(fs, ordner + "/a.txt", "neu");
        Assert.Equal(["a.txt"], (await fs.ListeAsync(ordner, default)).Select(e => e.Name));
        return ordner;
    }

    [Theory]
    [InlineData("ftp", "FTP")]
    [InlineData("ftpes", "FTPS")]
    [InlineData("ftps", "FTPS")]
    [InlineData("dav", "WebDAV")]
    [InlineData("davs", "WebDAV")]
    [InlineData("s3", "S3")]
    public async Task Oeffnet_mit_Kennwortabfrage_listet_und_schreibt(string art, string protokoll)
    {
        using DavServer? dav = art.StartsWith("dav") ? new(art == "davs") : null;
        Skriptdialog dialog = new(Kennwort(art));
        await using IDateisystem fs = await Sitzung.OeffneDateisystemAsync(Profil(art, dav), dialog, null, default);
        await SchreibeUndListeAsync(fs);
        Assert.Equal(art == "s3" ? "Secret Access Key für schluessel" : "Kennwort für " + (art.StartsWith("ftp") ? Proftpd.Benutzer + "@localhost" : "nutzer@127.0.0.1"),
            dialog.Aufforderungen.Single());
        Assert.Contains(new Infozeile(Serverinfo.Protokoll, Serverinfo.Protokoll, protokoll), Serverinfo.Lies(fs));
    }

    [Theory]
    [InlineData("ftp")]
    [InlineData("s3")]
    [InlineData("dav")]
    public async Task Abgebrochene_Kennwortabfrage(string art)
    {
        using DavServer? dav = art == "dav" ? new(false) : null;
        // WebDAV meldet sich dann mit leerem Kennwort an, und der Server lehnt ab.
        await Assert.ThrowsAsync<AnmeldungException>(async () =>
        {
            await using IDateisystem fs = await Sitzung.OeffneDateisystemAsync(Profil(art, dav), new Skriptdialog(), null, default);
            await fs.ListeAsync("/", default);
        });
    }

    [Fact]
    public async Task Ssh_Profile_und_Sprunghosts_enden_an_der_Lizenzpruefung()
    {
        using Sshd sshd = Sshd.Starte();
        using DavServer dav = new(false);
        string adresse = $"{Sshd.Benutzer}@127.0.0.1:{sshd.Port}";
        foreach (string art in new[] { "sftp", "scp", "ftp", "dav", "s3" })
        {
            bool ssh = art is "sftp" or "scp";
            Sitzungsprofil profil = ssh ? Sitzungsprofil.AusAdresse($"{art}://{adresse}", out _) : Profil(art, dav);
            profil.Sprunghost = ssh ? null : adresse;
            profil.AgentVerwenden = false;
            RemoteException fehler = await Assert.ThrowsAsync<RemoteException>(() =>
                Sitzung.OeffneDateisystemAsync(profil, new Skriptdialog(Sshd.Kennwort), "geheim", default));
            Assert.Contains("remote:ssh", fehler.Message);
        }
    }

    [Theory]
    [InlineData("ftp")]
    [InlineData("dav")]
    [InlineData("s3")]
    public async Task Getunnelt_hinter_der_Lizenzpruefung(string art)
    {
        using Sshd sshd = Sshd.Starte();
        using DavServer? dav = art == "dav" ? new(false) : null;
        Sitzungsprofil sprung = Sitzungsprofil.AusAdresse($"{Sshd.Benutzer}@127.0.0.1:{sshd.Port}", out _);
        sprung.AgentVerwenden = false;
        Skriptdialog dialog = new(Sshd.Kennwort);
        SshVerbindung tunnel = await HinterLizenz.VerbindeAsync(await Sitzung.SshOptionenAsync(sprung, dialog, null, null, default));
        await using (IDateisystem fs = new GetunneltesDateisystem(
            await InnenAsync(null, Profil(art, dav), dialog, Kennwort(art), tunnel.OeffneTcpStromAsync, default, null), tunnel))
        {
            await SchreibeUndListeAsync(fs);
            Assert.Contains("[Tunnel]\nServer: SSH-2.0-OpenSSH", Serverinfo.AlsText(Serverinfo.Lies(fs)));
        }
        Assert.False(tunnel.IstVerbunden);
    }

    [Fact]
    public async Task Zeitversatz_auf_FTP()
    {
        Sitzungsprofil profil = Profil("ftp");
        profil.ZeitversatzMinuten = 90;
        await using IDateisystem fs = await Sitzung.OeffneDateisystemAsync(profil, new Skriptdialog(), Proftpd.Kennwort, default);
        string datei = await SchreibeUndListeAsync(fs) + "/a.txt";
        DateTimeOffset zeit = new(2024, 5, 6, 7, 8, 0, TimeSpan.Zero);
        await fs.SetzeZeitAsync(datei, zeit, default);
        Assert.Equal(zeit.AddMinutes(-90).UtcDateTime, File.GetLastWriteTimeUtc(_ftpd.Wurzel + datei));
        Assert.Equal(zeit, (await fs.InfoAsync(datei, default))!.Geaendert);
    }

    [Fact]
    public async Task Registrierte_Fabrik_und_Protokoll_ohne_Dateien()
    {
        Sitzungsprofil profil = new() { Protokoll = Protokoll.Telnet, Host = "h" };
        await Assert.ThrowsAsync<RemoteException>(() => Sitzung.OeffneDateisystemAsync(profil, new Skriptdialog(), null, default));
        string? gesehen = null;
        Sitzung.Fabriken[Protokoll.Telnet] = (p, _, kennwort, _) =>
        {
            gesehen = p.Host + " " + kennwort;
            return Task.FromResult<IDateisystem>(LokalesDateisystem.Instanz);
        };
        try
        {
            Assert.Same(LokalesDateisystem.Instanz, await Sitzung.OeffneDateisystemAsync(profil, new Skriptdialog(), "k", default));
            Assert.Equal("h k", gesehen);
        }
        finally
        {
            Sitzung.Fabriken.Remove(Protokoll.Telnet);
        }
    }

    [Fact]
    public async Task Zertifikatsabfrage_und_gepinnter_Fingerabdruck()
    {
        using DavServer dav = new(true);
        using Proftpd ftpd = new();
        Sitzungsprofil davs = Profil("davs", dav), ftpes = Profil("ftpes", ftpPort: ftpd.Port);

        // Abgelehnt, dann einmal angenommen: nichts wird gespeichert, und in diesem Lauf fragt keiner mehr.
        Skriptdialog nein = new() { Zertifikat = HostEntscheid.Abbrechen }, einmal = new(), danach = new();
        await Assert.ThrowsAsync<RemoteException>(() => Sitzung.OeffneDateisystemAsync(davs, nein, "geheim", default));
        foreach (Skriptdialog dialog in new[] { einmal, danach })
        {
            await using IDateisystem fs = await Sitzung.OeffneDateisystemAsync(davs, dialog, "geheim", default);
            await fs.ListeAsync("/", default);
        }
        Assert.Equal(("CN=wellavik-dav", 1, 0), (nein.Zertifikate.Single().Betreff, einmal.Zertifikate.Count, danach.Zertifikate.Count));
        Assert.False(File.Exists(Sitzung.BekannteZertifikateDatei));

        // Angenommen und gespeichert: die Datei kennt es, die nächste Verbindung fragt nicht.
        Skriptdialog speichern = new() { Zertifikat = HostEntscheid.AnnehmenUndSpeichern }, wieder = new();
        await (await Sitzung.OeffneDateisystemAsync(ftpes, speichern, Proftpd.Kennwort, default)).DisposeAsync();
        string fingerabdruck = speichern.Zertifikate.Single().FingerabdruckSha256;
        Assert.Equal($"localhost:{ftpd.Port} {fingerabdruck}", File.ReadAllText(Sitzung.BekannteZertifikateDatei).Trim());
        await (await Sitzung.OeffneDateisystemAsync(ftpes, wieder, Proftpd.Kennwort, default)).DisposeAsync();
        Assert.Empty(wieder.Zertifikate);

        // Ein gepinnter Fingerabdruck entscheidet allein, in jeder Schreibweise, ohne zu fragen.
        ftpes.TlsFingerabdruck = "00:11";
        await Assert.ThrowsAnyAsync<Exception>(() => Sitzung.OeffneDateisystemAsync(ftpes, wieder, Proftpd.Kennwort, default));
        ftpes.TlsFingerabdruck = fingerabdruck.Replace(":", "").ToUpperInvariant();
        await (await Sitzung.OeffneDateisystemAsync(ftpes, wieder, Proftpd.Kennwort, default)).DisposeAsync();
        Assert.Empty(wieder.Zertifikate);
    }

    [Theory]
    [InlineData("sftp", "SFTP")]
    [InlineData("scp", "SCP")]
    [InlineData("s3", "S3")]
    [InlineData("dav", "WebDAV")]
    [InlineData("ftp", "FTP")]
    [InlineData("lokal", null)]
    public async Task Serverkopie_und_Serverinfo(string art, string? protokoll)
    {
        using DavServer? dav = art == "dav" ? new(false) : null;
        using Sshd? sshd = art is "sftp" or "scp" ? Sshd.Starte() : null;
        Programm.Lauf("chown", Sshd.Benutzer, _ordner.Pfad);
        SshVerbindung? v = sshd is null ? null : await HinterLizenz.VerbindeAsync(sshd.Optionen());
        await using IDateisystem fs = art switch
        {
            "lokal" => LokalesDateisystem.Instanz,
            "scp" => new ScpDateisystem(new ScpClient(v!), "scp", true),
            "sftp" => new SftpDateisystem(await SftpClient.StarteAsync(v!, default), "sftp", v, true),
            _ => await Sitzung.OeffneDateisystemAsync(Profil(art, dav), new Skriptdialog(), Kennwort(art), default),
        };
        string ordner = await SchreibeUndListeAsync(fs, art is "lokal" or "sftp" or "scp" ? _ordner.Pfad : "");
        string quelle = ordner + "/a.txt", alt = ordner + "/alt.txt", behalten = ordner + "/behalten.txt";
        await SchreibeAsync(fs, alt, "alt");
        // Auch ein ohne await geschlossener Strom lädt hoch.
        using (Stream strom = await fs.OeffneSchreibenAsync(behalten, 0, null, default))
            strom.Write("alt"u8);
        Assert.Equal("alt", await LiesAsync(fs, behalten));
        if (fs.Faehigkeiten.HasFlag(Faehigkeiten.ZeitSetzen))
            await fs.SetzeZeitAsync(alt, new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero), default);
        Dateieintrag datei = (await fs.InfoAsync(quelle, default))!;

        // Auf dem Server kopieren SFTP (copy-data), S3 und WebDAV (COPY) eine Datei, Ordner nur WebDAV.
        bool nativ = art is "sftp" or "s3" or "dav";
        Assert.Equal(nativ, await Serverkopie.KopiereAsync(fs, datei, ordner + "/b.txt", default));
        Assert.Equal(nativ, await Serverkopie.KopiereAsync(fs, datei, alt, default, ersetzen: true));
        Assert.Equal(art == "dav", await Serverkopie.KopiereAsync(fs, (await fs.InfoAsync(ordner, default))!, ordner + "k", default));
        Assert.Equal(["neu", "neu", "neu", "neu"],
            [await LiesAsync(fs, ordner + "/b.txt"), await LiesAsync(fs, alt), await LiesAsync(fs, ordner + "k/a.txt"), await LiesAsync(fs, ordner + "k/b.txt")]);
        // Ohne Ersetzen bleibt ein vorhandenes Ziel: die Übertragung überspringt es, SFTP und WebDAV lehnen ab
        // (S3 kopiert ohne Rücksicht darauf).
        if (art != "s3")
        {
            Task<bool> kopie = Serverkopie.KopiereAsync(fs, datei, behalten, default);
            if (art is "sftp" or "dav")
                await Assert.ThrowsAnyAsync<Exception>(() => kopie);
            else
                Assert.False(await kopie);
            Assert.Equal("alt", await LiesAsync(fs, behalten));
        }
        // Mit Ersetzen wird auch ein neueres Ziel überschrieben, wie es die Server selbst tun.
        if (fs.Faehigkeiten.HasFlag(Faehigkeiten.ZeitSetzen))
            await fs.SetzeZeitAsync(behalten, new DateTimeOffset(2099, 1, 1, 0, 0, 0, TimeSpan.Zero), default);
        await Serverkopie.KopiereAsync(fs, datei, behalten, default, ersetzen: true);
        Assert.Equal("neu", await LiesAsync(fs, behalten));

        string text = Serverinfo.AlsText(Serverinfo.Lies(fs));
        Assert.StartsWith($"[Protokoll]\nSitzung: {fs.Name}\n" + (protokoll is null ? "\n[Fähigkeiten]" : $"Protokoll: {protokoll}\n"), text);
        Assert.Equal(art is "sftp" or "scp", text.Contains("[SSH]\nServer: SSH-2.0-OpenSSH"));
        Speicherplatz? platz = await Serverinfo.SpeicherplatzAsync(fs, ordner, default);
        Assert.Equal(art == "sftp", platz is { Gesamt: > 0, Verfuegbar: > 0 });
    }
}
