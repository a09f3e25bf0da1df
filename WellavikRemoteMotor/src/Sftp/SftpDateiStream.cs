namespace Wellavik.Remote.Sftp;

/// <summary>
/// Eine Datei auf dem Server als <see cref="Stream"/>, gelesen oder geschrieben ab einer Stelle. Es sind
/// stets mehrere READ- bzw. WRITE-Anfragen zugleich unterwegs, damit die Laufzeit nicht jeden Block bremst.
/// Ein Schreibfehler zeigt sich spätestens beim Schließen.
/// </summary>
public static class SftpDateiStream
{
    /// <summary>Die Blockgröße, die jeder SFTP-Server annimmt.</summary>
    private const int Block = 32768;

    /// <summary>So viele Anfragen sind höchstens zugleich unterwegs.</summary>
    private const int Unterwegs = 16;

    public static async Task<Stream> OeffneLesenAsync(SftpClient client, string pfad, long ab, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(client);
        SftpHandle handle = await client.OeffneAsync(pfad, SftpOeffnen.Lesen, abbruch: abbruch).ConfigureAwait(false);
        return new Leser(client, handle, pfad, ab);
    }

    /// <summary>Öffnet zum Schreiben: ab 0 wird die Datei angelegt oder geleert, sonst hinter <paramref name="ab"/> weitergeschrieben.</summary>
    /// <param name="eigenschaften">Die Attribute einer neu angelegten Datei, etwa ihre Rechte.</param>
    public static async Task<Stream> OeffneSchreibenAsync(SftpClient client, string pfad, long ab, SftpEigenschaften? eigenschaften, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(client);
        SftpOeffnen modus = SftpOeffnen.Schreiben | SftpOeffnen.Erstellen | (ab == 0 ? SftpOeffnen.Abschneiden : 0);
        SftpHandle handle = await client.OeffneAsync(pfad, modus, eigenschaften, abbruch).ConfigureAwait(false);
        return new Schreiber(client, handle, pfad, ab);
    }

    /// <summary>Was beide Richtungen teilen: Position, Schließen des Griffs, die synchronen Wege.</summary>
    private abstract class Strom(SftpClient client, SftpHandle handle, string pfad, long ab) : Stream
    {
        private bool _geschlossen;

        protected SftpClient Client { get; } = client;

        protected SftpHandle Handle { get; } = handle;

        protected string Pfad { get; } = pfad;

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => Stelle;
            set => throw new NotSupportedException();
        }

        protected long Stelle { get; set; } = ab;

        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Write(byte[] buffer, int offset, int count)
            => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();

        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>Wartet auf alle Anfragen und schließt den Griff; ein Fehler dabei wird geworfen.</summary>
        public override async ValueTask DisposeAsync()
        {
            if (_geschlossen)
            {
                return;
            }

            _geschlossen = true;
            try
            {
                await FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await Client.SchliesseAsync(Handle, CancellationToken.None).ConfigureAwait(false);
            }

            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
    }

    private sealed class Leser(SftpClient client, SftpHandle handle, string pfad, long ab) : Strom(client, handle, pfad, ab)
    {
        private readonly Queue<(long Ab, Task<byte[]?> Daten)> _unterwegs = new();
        private long _naechster = ab;
        private byte[] _block = [];
        private int _stelleImBlock;
        private bool _ende;

        public override bool CanRead => true;

        public override bool CanWrite => false;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (_stelleImBlock == _block.Length && !_ende && buffer.Length > 0)
            {
                // The read-ahead requests outlive this call, so they run without its token; only the wait is cancelled.
                while (_unterwegs.Count < Unterwegs)
                {
                    _unterwegs.Enqueue((_naechster, Client.LiesAsync(Handle, _naechster, Block, Pfad, CancellationToken.None)));
                    _naechster += Block;
                }

                (long blockAb, Task<byte[]?> daten) = _unterwegs.Dequeue();
                byte[]? block = await daten.WaitAsync(cancellationToken).ConfigureAwait(false);
                if (block is null)
                {
                    _ende = true;
                    break;
                }

                _block = block;
                _stelleImBlock = 0;
                if (block.Length < Block)
                {
                    // A short reply leaves a gap before the requests behind it: they are dropped, and
                    // reading goes on right after the bytes that came.
                    _unterwegs.Clear();
                    _naechster = blockAb + block.Length;
                }
            }

            int n = Math.Min(buffer.Length, _block.Length - _stelleImBlock);
            _block.AsSpan(_stelleImBlock, n).CopyTo(buffer.Span);
            _stelleImBlock += n;
            Stelle += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    private sealed class Schreiber(SftpClient client, SftpHandle handle, string pfad, long ab) : Strom(client, handle, pfad, ab)
    {
        private readonly Queue<Task> _unterwegs = new();

        public override bool CanRead => false;

        public override bool CanWrite => true;

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (!buffer.IsEmpty)
            {
                if (_unterwegs.Count >= Unterwegs)
                {
                    await _unterwegs.Dequeue().WaitAsync(cancellationToken).ConfigureAwait(false);
                }

                // SchreibeAsync copies the bytes before it first waits, so the caller may reuse its buffer.
                int n = Math.Min(Block, buffer.Length);
                _unterwegs.Enqueue(Client.SchreibeAsync(Handle, Stelle, buffer[..n], Pfad, CancellationToken.None));
                Stelle += n;
                buffer = buffer[n..];
            }
        }

        /// <summary>Wartet, bis der Server jeden geschickten Block bestätigt hat.</summary>
        public override async Task FlushAsync(CancellationToken cancellationToken)
        {
            while (_unterwegs.Count > 0)
            {
                await _unterwegs.Dequeue().WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
