/*
 * Wraps an IDateisystem that reaches its backend through a forwarding tunnel and passes every
 * member unchanged to the inner file system. Its only addition is ownership of the tunnel:
 * disposing the wrapper first disposes the inner file system and then the tunnel, so whoever holds
 * the wrapper releases both with one call. Innen and Tunnel expose the two parts for callers that
 * need them directly.
 */
namespace Wellavik.Remote.Motor;

using Wellavik.Remote.Gemeinsam;

/// <summary>A file system whose forwarding tunnel is closed together with it.</summary>
/// <param name="innen">The wrapped file system.</param>
/// <param name="tunnel">The tunnel through which the backend is reachable.</param>
public sealed class GetunneltesDateisystem(IDateisystem innen, IAsyncDisposable tunnel) : IDateisystem {

    /// <summary>The wrapped file system.</summary>
    public IDateisystem Innen => innen;

    /// <summary>The forwarding tunnel.</summary>
    public IAsyncDisposable Tunnel => tunnel;

    /// <inheritdoc />
    public string Name => innen.Name;
    /// <inheritdoc />
    public char Trenner => innen.Trenner;
    /// <inheritdoc />
    public bool IstLokal => innen.IstLokal;
    /// <inheritdoc />
    public Faehigkeiten Faehigkeiten => innen.Faehigkeiten;

    /// <inheritdoc />
    public bool OhneGrossKlein => innen.OhneGrossKlein;

    /// <inheritdoc />
    public Task<string> HeimatAsync(CancellationToken abbruch)
        => innen.HeimatAsync(abbruch);

    /// <inheritdoc />
    public Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch)
        => innen.AbsoluterPfadAsync(pfad, abbruch);

    /// <inheritdoc />
    public Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch)
        => innen.ListeAsync(pfad, abbruch);

    /// <inheritdoc />
    public Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch)
        => innen.InfoAsync(pfad, abbruch);

    /// <inheritdoc />
    public Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch)
        => innen.OeffneLesenAsync(pfad, ab, abbruch);

    /// <inheritdoc />
    public Task<Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte, CancellationToken abbruch)
        => innen.OeffneSchreibenAsync(pfad, ab, rechte, abbruch);

    /// <inheritdoc />
    public Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
        => innen.ErstelleOrdnerAsync(pfad, abbruch);

    /// <inheritdoc />
    public Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch)
        => innen.LoescheAsync(eintrag, abbruch);

    /// <inheritdoc />
    public Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
        => innen.UmbenenneAsync(alt, neu, ersetzen, abbruch);

    /// <inheritdoc />
    public Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch)
        => innen.SetzeZeitAsync(pfad, zeit, abbruch);

    /// <inheritdoc />
    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
        => innen.SetzeRechteAsync(pfad, rechte, abbruch);

    /// <inheritdoc />
    public async ValueTask DisposeAsync() {

        // The finally block guarantees that the tunnel is closed even when disposing the inner
        // file system throws, and that exception still propagates afterwards.
        try {
            // The inner file system goes first, so its connection shuts down while the tunnel
            // still carries it.
            await innen.DisposeAsync().ConfigureAwait(false);
        } finally {
            // This runs in every case; if it throws as well, its exception replaces the one from
            // the inner file system.
            await tunnel.DisposeAsync().ConfigureAwait(false);
        }
    }
}
