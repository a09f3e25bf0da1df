namespace Wellavik.Remote.Motor;

using Wellavik.Remote.Gemeinsam;

/// <summary>A file system whose change times are corrected by the remote system's time difference.</summary>
/// <param name="innen">The wrapped file system.</param>
/// <param name="versatz">The difference of the remote time against the local clock.</param>
public sealed class ZeitversetztesDateisystem(IDateisystem innen, TimeSpan versatz) : IDateisystem {

    /// <summary>The wrapped file system.</summary>
    public IDateisystem Innen => innen;

    /// <summary>The time difference that is corrected.</summary>
    public TimeSpan Versatz => versatz;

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
    public async Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch) {

        // The listing is copied into a new list so that every entry passes through Versetze; an
        // empty listing yields an empty list.
        List<Dateieintrag> ergebnis = [];
        // Each change time gains the offset. With an offset of +2 h, a remote time of 10:00 is
        // listed as 12:00. SetzeZeitAsync subtracts the same offset, so writing back a listed time
        // reaches the server unchanged.
        ergebnis.AddRange((await innen.ListeAsync(pfad, abbruch).ConfigureAwait(false)).Select(Versetze));
        return ergebnis;
    }

    /// <inheritdoc />
    public async Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch) {

        // A missing entry stays null and is not shifted.
        Dateieintrag? eintrag = await innen.InfoAsync(pfad, abbruch).ConfigureAwait(false);
        // Only the change time is shifted; entries without a change time are returned as they are.
        return eintrag == null ? null : Versetze(eintrag);
    }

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
        => innen.SetzeZeitAsync(pfad, zeit - versatz, abbruch);

    /// <inheritdoc />
    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
        => innen.SetzeRechteAsync(pfad, rechte, abbruch);

    /// <inheritdoc />
    public ValueTask DisposeAsync()
        => innen.DisposeAsync();

    /// <summary>Shifts an entry's change time by the time difference.</summary>
    /// <param name="e">The entry.</param>
    /// <returns>The shifted entry.</returns>
    private Dateieintrag Versetze(Dateieintrag e)
        => e.Geaendert is { } t ? e with { Geaendert = t + versatz } : e;
}
