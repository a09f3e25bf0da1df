using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Einen lokalen Ordner beobachten und bei Änderungen zum entfernten Ordner abgleichen.
///
/// Sammelt Änderungen, bis eine Ruhezeit verstrichen ist, und lässt dann
/// <see cref="Synchronisierung"/> abgleichen; mehrere Meldungen während des Wartens
/// führen nur zu einem Abgleich.
/// </summary>
public sealed class OrdnerBeobachter : IAsyncDisposable
{
    private readonly IDateisystem _entfernt;
    private readonly string _lokal;
    private readonly string _ziel;
    private readonly SyncOptionen _optionen;
    private readonly FileSystemWatcher _beobachter;
    private readonly Task _schleife;
    private int _wartet;
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _ende = new();
    /// <summary>Lässt immer nur einen Abgleich zugleich laufen.</summary>
    private readonly SemaphoreSlim _abgleich = new(1, 1);

    /// <summary>
    /// Den lokalen Ordner beobachten und Änderungen abgleichen. ruhe ist die Wartezeit nach
    /// einer erkannten Änderung bis zum Abgleich (Vorgabe: eine halbe Sekunde).
    /// </summary>
    /// <param name="ruhe">
    /// Wartezeit bis zum Abgleich.
    /// </param>
    public OrdnerBeobachter(string lokalerOrdner, IDateisystem entfernt, string entfernterOrdner,
        SyncOptionen? optionen = null,
        TimeSpan? ruhe = null)
    {
        _lokal = lokalerOrdner;
        _entfernt = entfernt;
        _ziel = entfernterOrdner;
        _optionen = optionen ?? new SyncOptionen();
        // Always uploads, whatever direction the caller set. The object passed in as optionen is
        // changed as well.
        _optionen.Richtung = SyncRichtung.NachEntfernt;
        Ruhe = ruhe ?? TimeSpan.FromMilliseconds(500);

        _beobachter = new FileSystemWatcher(lokalerOrdner)
        {
            IncludeSubdirectories = _optionen.Unterordner,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _beobachter.Changed += (_, _) => Melde();
        _beobachter.Created += (_, _) => Melde();
        _beobachter.Deleted += (_, _) => Melde();
        _beobachter.Renamed += (_, _) => Melde();
        _beobachter.EnableRaisingEvents = true;

        _schleife = Task.Run(SchleifeAsync);
    }

    /// <summary>
    /// Die Wartezeit von einer Änderung bis zum Abgleich.
    /// </summary>
    public TimeSpan Ruhe { get; }

    /// <summary>
    /// Ergebnis eines Abgleichs aus der Beobachtung (Zahl der Änderungen oder Fehlermeldung).
    /// </summary>
    public event EventHandler<string>? Abgeglichen;

    /// <summary>
    /// Die Zahl der bisher abgeschlossenen Abgleiche.
    /// </summary>
    public int Abgleiche { get; private set; }

    /// <summary>
    /// Den Ordner jetzt einmal abgleichen (für den ersten Durchlauf gedacht).
    /// </summary>
    public async Task<int> GleicheAbAsync(CancellationToken abbruch)
    {
        await _abgleich.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            var plan = await Synchronisierung.PlaneAsync(LokalesDateisystem.Instanz, _lokal,
                _entfernt, _ziel, _optionen, abbruch).ConfigureAwait(false);
            // Abgleiche counts up only if both planning and execution succeed.
            var geschrieben = await Synchronisierung.FuehreAusAsync(plan, LokalesDateisystem.Instanz, _lokal,
                _entfernt, _ziel, abbruch: abbruch).ConfigureAwait(false);
            Abgleiche++;
            return geschrieben;
        }
        finally
        {
            _abgleich.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Events stop before the semaphore is disposed, so Melde never calls Release on a disposed
        // semaphore.
        _beobachter.EnableRaisingEvents = false;
        _beobachter.Dispose();
        await _ende.CancelAsync().ConfigureAwait(false);
        try
        {
            await _schleife.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _ende.Dispose();
        _signal.Dispose();
    }

    private void Melde()
    {
        // Only the first notification after a reset releases the semaphore. Its count therefore
        // stays at most 1, and a burst of changes leads to one sync.
        if (Interlocked.Exchange(ref _wartet, 1) == 0)
            _signal.Release();
    }

    private async Task SchleifeAsync()
    {
        while (!_ende.IsCancellationRequested)
        {
            await _signal.WaitAsync(_ende.Token).ConfigureAwait(false);
            // Warten, bis die Änderungen zur Ruhe gekommen sind.
            await Task.Delay(Ruhe, _ende.Token).ConfigureAwait(false);
            // Reset after the wait: changes during the quiet time are covered by this sync, while
            // changes during the sync set the flag again and trigger another round.
            Interlocked.Exchange(ref _wartet, 0);

            try
            {
                var geschrieben = await GleicheAbAsync(_ende.Token).ConfigureAwait(false);
                Abgeglichen?.Invoke(this, $"{geschrieben} Änderungen übertragen");
            }
            // Jeder Fehler eines Abgleichs, auch der eines Ereignisbearbeiters, wird gemeldet und beendet die Beobachtung
            // nicht; nur das Ende der Beobachtung selbst beendet die Schleife.
            catch (Exception fehler) when (fehler is not OperationCanceledException || !_ende.IsCancellationRequested)
            {
                Abgeglichen?.Invoke(this, "Fehler: " + fehler.Message);
            }
        }
    }
}
