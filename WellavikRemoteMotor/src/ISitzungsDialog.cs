namespace Wellavik.Remote.Motor;

using Wellavik.Remote.Ssh;

public interface ISitzungsDialog
{
    ValueTask<HostEntscheid> HostschluesselAsync(HostStatus status, HostschluesselPruefung pruefung, CancellationToken abbruch);
    /// <summary>
    /// Default implementation: a dialog that does not override this rejects every certificate.
    /// </summary>
    ValueTask<HostEntscheid> ZertifikatAsync(ZertifikatPruefung pruefung, CancellationToken abbruch) => new(HostEntscheid.Abbrechen);
    ValueTask<string?> KennwortAsync(string aufforderung, CancellationToken abbruch);
    /// <summary>
    /// Null means the user abandoned the prompt; the sign-in is then cancelled.
    /// </summary>
    ValueTask<string[]?> TastaturAsync(TastaturAbfrage abfrage, CancellationToken abbruch);
    void Banner(string text);
    void Protokoll(string text);
}
