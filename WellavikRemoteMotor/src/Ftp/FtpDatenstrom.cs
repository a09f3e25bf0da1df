using System.Net.Security;

namespace Wellavik.Remote.Ftp;

/// <summary>
/// Eine Datenverbindung zum Lesen oder Schreiben. Beim Schließen liest sie die Schlussantwort der
/// Steuerverbindung und gibt diese wieder frei.
/// </summary>
internal sealed class FtpDatenstrom(FtpSteuerung steuerung, Stream daten, bool schreiben, string befehl) : Stream
{
    private bool _amEnde, _zu;

    /// <summary>
    /// CanRead and CanWrite depend only on the direction fixed at construction; a stream opened for
    /// writing refuses reads.
    /// </summary>
    public override bool CanRead => !schreiben;
    public override bool CanWrite => schreiben;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int n = await daten.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        // Only a read into a non-empty buffer that returns 0 marks the end of the data. A
        // zero-length request also returns 0 without meaning that.
        _amEnde |= n == 0 && buffer.Length > 0;
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count) => daten.Write(buffer, offset, count);

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        daten.WriteAsync(buffer, cancellationToken);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        daten.WriteAsync(buffer, offset, count, cancellationToken);

    public override void Flush() => daten.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => daten.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>Schließt die Daten (beim Schreiben mit TLS-Abschluss) und erwartet 226 oder 250. Wer vor dem
    /// Ende zu lesen aufhört, bricht die Übertragung ab; dann gilt jede Antwort.</summary>
    public override async ValueTask DisposeAsync()
    {
        // A second dispose must return here, or Sperre would be released twice and could let
        // another user onto the control connection while it is still in use.
        if (_zu)
        {
            return;
        }
        _zu = true;
        try
        {
            if (schreiben && daten is SslStream ssl)
            {
                // For uploads, the TLS close goes out before the socket closes, so the server can
                // tell a complete upload from a cut connection.
                await ssl.ShutdownAsync().ConfigureAwait(false);
            }
            // The data connection must be closed before the final reply is read, because the
            // server sends it only after the transfer ends.
            await daten.DisposeAsync().ConfigureAwait(false);
            (int code, string text) = await steuerung.AntwortAsync(CancellationToken.None).ConfigureAwait(false);
            // After a read that stopped early, a refusal is expected, so any code is accepted
            // then.
            if (code is not (226 or 250) && (schreiben || _amEnde))
            {
                throw new FtpException(code, $"{befehl}: {code} {text}");
            }
        }
        finally
        {
            // Released even when the reply throws; otherwise the control connection would stay
            // locked for good.
            steuerung.Sperre.Release();
            GC.SuppressFinalize(this);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        base.Dispose(disposing);
    }
}
