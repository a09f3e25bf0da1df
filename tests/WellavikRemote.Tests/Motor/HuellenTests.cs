using Wellavik.Remote.Motor;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Zwischenspeicher, Zeitversatz und Tunnelbesitz um das lokale Dateisystem.</summary>
public sealed class HuellenTests
{
    private sealed class Tunnel : IAsyncDisposable
    {
        public bool Zu;
        public ValueTask DisposeAsync() { Zu = true; return ValueTask.CompletedTask; }
    }

    [Fact]
    public async Task ZwischenspeicherHaeltListeBisZurAenderung()
    {
        string o = Programm.TempOrdner();
        var fs = new ZwischengespeichertesDateisystem(LokalesDateisystem.Instanz, TimeSpan.FromMinutes(5));
        // The first listing is cached. A file written directly bypasses the wrapper, so the
        // listing stays empty. A folder created through the wrapper refreshes it, and Leere drops
        // the cache.
        Assert.Empty(await fs.ListeAsync(o, default));
        File.WriteAllText(Path.Combine(o, "vorbei"), "");
        Assert.Empty(await fs.ListeAsync(o, default));
        await fs.ErstelleOrdnerAsync(Path.Combine(o, "neu"), default);
        Assert.Equal(2, (await fs.ListeAsync(o, default)).Count);
        File.WriteAllText(Path.Combine(o, "dritte"), "");
        fs.Leere();
        Assert.Equal(3, (await fs.ListeAsync(o, default)).Count);
        Assert.Equal(o, await fs.AbsoluterPfadAsync(o, default));
    }

    [Fact]
    public async Task ZeitversatzWirktBeimLesenUndSetzen()
    {
        string o = Programm.TempOrdner(), datei = Path.Combine(o, "d");
        File.WriteAllText(datei, "");
        var fs = new ZeitversetztesDateisystem(LokalesDateisystem.Instanz, TimeSpan.FromHours(2));
        DateTimeOffset zeit = new(2021, 1, 2, 12, 0, 0, TimeSpan.Zero);
        // With an offset of 2 hours, setting 12:00 writes 10:00 to disk, and reading adds the 2
        // hours back.
        await fs.SetzeZeitAsync(datei, zeit, default);
        Assert.Equal(zeit.AddHours(-2).UtcDateTime, File.GetLastWriteTimeUtc(datei));
        Assert.Equal(zeit, (await fs.InfoAsync(datei, default))!.Geaendert);
        Assert.Equal(zeit, Assert.Single(await fs.ListeAsync(o, default)).Geaendert);
        Assert.Null(await fs.InfoAsync(Path.Combine(o, "fehlt"), default));
    }

    [Fact]
    public async Task GetunneltesDateisystemSchliesstSeinenTunnel()
    {
        Tunnel tunnel = new();
        // Disposing the wrapper disposes the tunnel it was given.
        await using (new GetunneltesDateisystem(LokalesDateisystem.Instanz, tunnel)) { }
        Assert.True(tunnel.Zu);
    }
}
