namespace Wellavik.Remote.Motor;

/// <summary>
/// Puffert, was geschrieben wird, in einer temporären Datei und lädt es erst beim Schließen hoch,
/// wenn die Länge bekannt ist. Die Datei wird danach gelöscht, auch nach einem gescheiterten Hochladen.
/// </summary>
internal abstract class Hochladepuffer()
    : FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None,
        4096, FileOptions.DeleteOnClose)
{
    private bool _gesendet;

    /// <summary>Lädt den Inhalt hoch; der Strom steht dann am Anfang und hält alles Geschriebene.</summary>
    protected abstract Task LadeHochAsync();

    public override async ValueTask DisposeAsync()
    {
        try
        {
            // The flag is set before the upload, so a second dispose never uploads again, even if
            // the first upload threw.
            if (!_gesendet)
            {
                _gesendet = true;
                // Buffered bytes must reach the temporary file before the upload reads it back.
                await base.FlushAsync().ConfigureAwait(false);
                // Rewinds so the upload reads from the first byte; the stream itself is the upload
                // source.
                Position = 0;
                await LadeHochAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            // Closing the base stream removes the temporary file because of DeleteOnClose, also
            // after a failed upload.
            await base.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Ein Dispose oder Close ohne await lädt ebenso hoch.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_gesendet) DisposeAsync().AsTask().GetAwaiter().GetResult();
        else base.Dispose(disposing);
    }
}
