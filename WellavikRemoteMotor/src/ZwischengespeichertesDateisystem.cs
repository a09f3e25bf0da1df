using System.Collections.Concurrent;

namespace Wellavik.Remote.Motor;

/// <summary>Ein Dateisystem mit einem kurzen Zwischenspeicher für die Ordnerlisten.</summary>
/// <remarks>
/// <para>Suche, Ordnervergleich und Fensteraktualisierung holen jeden Ordner mehrfach über das Netz. Eine
/// Liste gilt für höchstens die Haltbarkeit; jede Änderung über diese Sicht leert passende Einträge sofort.</para>
/// </remarks>
public sealed class ZwischengespeichertesDateisystem : IDateisystem
{
    /// <summary>
    /// Keys are compared ordinally, so two spellings of one folder are cached separately even when
    /// the file system ignores case; invalidation only removes the exact spelling passed in.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Zeit, IReadOnlyList<Dateieintrag> Eintraege)> _ordner =
        new(StringComparer.Ordinal);
    private IDateisystem _innen;
    private TimeSpan _haltbarkeit;
    /// <summary>Zählt jedes Leeren, damit eine Liste, die währenddessen unterwegs war, nicht gespeichert wird.</summary>
    private long _geleert;

    /// <summary>Umhüllt <paramref name="innen"/>.</summary>
    /// <param name="innen">Das wirkliche Dateisystem.</param>
    /// <param name="haltbarkeit">Wie lange eine Liste gilt.</param>
    public ZwischengespeichertesDateisystem(IDateisystem innen, TimeSpan haltbarkeit)
    {
        _innen = innen;
        _haltbarkeit = haltbarkeit;
    }

    /// <summary>Das wirkliche Dateisystem darunter.</summary>
    public IDateisystem Innen => _innen;

    #region Versand

    /// <inheritdoc/>
    public string Name => _innen.Name;

    /// <inheritdoc/>
    public char Trenner => _innen.Trenner;

    /// <inheritdoc/>
    public bool IstLokal => _innen.IstLokal;

    /// <inheritdoc/>
    public Faehigkeiten Faehigkeiten => _innen.Faehigkeiten;

    /// <inheritdoc/>
    public bool OhneGrossKlein => _innen.OhneGrossKlein;

    #endregion
    #region Zwischenspeicher

    /// <summary>Leert den Zwischenspeicher — ganz oder nur für einen Ordner.</summary>
    /// <param name="ordner">Der Ordner, sonst <see langword="null"/> für den ganzen Zwischenspeicher.</param>
    public void Leere(string? ordner = null)
    {
        Interlocked.Increment(ref _geleert);
        if(ordner is null) _ordner.Clear();
        else _ordner.TryRemove(ordner, out _);
    }

    #endregion
    #region Auskunft und Inhalt

    /// <inheritdoc/>
    public Task<string> HeimatAsync(CancellationToken abbruch) => _innen.HeimatAsync(abbruch);

    /// <inheritdoc/>
    public Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch)
        => _innen.AbsoluterPfadAsync(pfad, abbruch);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        // A stale entry is not removed here; it is simply overwritten by the fresh listing below,
        // so expired lists stay in memory until that happens or Leere runs.
        if(_ordner.TryGetValue(pfad, out (DateTime Zeit, IReadOnlyList<Dateieintrag> Eintraege) merker)
         && DateTime.UtcNow - merker.Zeit < _haltbarkeit)
        {
            return merker.Eintraege;
        }
        // Concurrent misses for the same folder each go to the network; the last one to finish
        // wins the slot.
        long geleert = Interlocked.Read(ref _geleert);
        IReadOnlyList<Dateieintrag> liste = await _innen.ListeAsync(pfad, abbruch).ConfigureAwait(false);
        // The timestamp is taken after the listing arrives, so a slow listing still stays valid
        // for the full lifetime; a listing during which a change cleared the cache is not stored.
        if (Interlocked.Read(ref _geleert) == geleert) _ordner[pfad] = (DateTime.UtcNow, liste);
        return liste;
    }

    /// <inheritdoc/>
    public Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch) => _innen.InfoAsync(pfad, abbruch);

    /// <inheritdoc/>
    public Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch)
        => _innen.OeffneLesenAsync(pfad, ab, abbruch);

    #endregion
    #region Veränderung

    /// <inheritdoc/>
    public Task<Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte, CancellationToken abbruch)
    {
        // The parent listing is dropped before the write starts, because the file may be new or
        // change size and the parent list would show it stale.
        LeereEltern(pfad);
        return _innen.OeffneSchreibenAsync(pfad, ab, rechte, abbruch);
    }

    /// <inheritdoc/>
    public Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
    {
        LeereEltern(pfad);
        return _innen.ErstelleOrdnerAsync(pfad, abbruch);
    }

    /// <inheritdoc/>
    public Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        LeereEltern(eintrag.Pfad);
        // A deleted folder may itself have a cached listing; it is dropped too so a folder
        // recreated under the same name never shows old contents.
        Leere(eintrag.Pfad);
        return _innen.LoescheAsync(eintrag, abbruch);
    }

    /// <inheritdoc/>
    public Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
    {
        // Both parents are cleared: the entry vanishes from one listing and appears in the other,
        // which may be the same folder.
        LeereEltern(alt);
        LeereEltern(neu);
        // Like a deleted folder, a renamed one takes its listing along, so a new folder under the
        // old name never shows old contents.
        Leere(alt);
        return _innen.UmbenenneAsync(alt, neu, ersetzen, abbruch);
    }

    /// <inheritdoc/>
    public Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch)
    {
        LeereEltern(pfad);
        return _innen.SetzeZeitAsync(pfad, zeit, abbruch);
    }

    /// <inheritdoc/>
    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
    {
        LeereEltern(pfad);
        return _innen.SetzeRechteAsync(pfad, rechte, abbruch);
    }

    #endregion

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => _innen.DisposeAsync();

    private void LeereEltern(string pfad)
    {
        // Local paths follow the platform's separator rules, remote ones the helper's; a root path
        // has no parent and leaves the cache untouched.
        string? eltern = _innen.IstLokal ? Path.GetDirectoryName(pfad) : Pfade.Eltern(pfad);
        if(eltern is not null) Leere(eltern);
    }
}
