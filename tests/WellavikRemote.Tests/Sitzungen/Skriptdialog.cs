using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Tests.Sitzungen;

/// <summary>Spielt den Aufrufer: gibt die Kennwörter der Reihe nach (danach null, also Abbruch), nimmt
/// Hostschlüssel einmal an, entscheidet über Zertifikate nach <see cref="Zertifikat"/> und sammelt alles.</summary>
internal sealed class Skriptdialog(params string?[] kennwoerter) : ISitzungsDialog
{
    private readonly Queue<string?> _kennwoerter = new(kennwoerter);

    public HostEntscheid Zertifikat { get; init; } = HostEntscheid.EinmalAnnehmen;
    public List<ZertifikatPruefung> Zertifikate { get; } = [];
    public List<string> Aufforderungen { get; } = [];
    public List<string> Bannertexte { get; } = [];
    public List<string> Zeilen { get; } = [];

    public ValueTask<HostEntscheid> HostschluesselAsync(HostStatus status, HostschluesselPruefung pruefung, CancellationToken abbruch)
        => new(HostEntscheid.EinmalAnnehmen);

    public ValueTask<HostEntscheid> ZertifikatAsync(ZertifikatPruefung pruefung, CancellationToken abbruch)
    {
        Zertifikate.Add(pruefung);
        return new(Zertifikat);
    }

    public ValueTask<string?> KennwortAsync(string aufforderung, CancellationToken abbruch)
    {
        Aufforderungen.Add(aufforderung);
        // Once the queue is empty every further prompt gets null, which the caller treats as a
        // cancel. A Skriptdialog built with no arguments therefore cancels at the first prompt.
        return new(_kennwoerter.TryDequeue(out string? kennwort) ? kennwort : null);
    }

    public ValueTask<string[]?> TastaturAsync(TastaturAbfrage abfrage, CancellationToken abbruch) => new((string[]?)null);

    public void Banner(string text) => Bannertexte.Add(text);

    public void Protokoll(string text)
    {
        // Only Zeilen is guarded by a lock; the other lists are added to without one.
        lock (Zeilen)
            Zeilen.Add(text);
    }
}
