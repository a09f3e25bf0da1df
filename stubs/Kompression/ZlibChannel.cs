// Ersatz für die Bibliothek Wellavik.Global.Kompression des Herstellers, die nicht Teil dieses
// Produkts ist: die zlib-Verdichtung der SSH-Paketschicht, die Arbeit erledigt System.IO.Compression.
using System.IO.Compression;
using System.Security.Cryptography;

namespace Wellavik.Global.Kompression;

/// <summary>
/// Ein zlib-Strom für eine Richtung einer SSH-Verbindung (zlib bzw. zlib@openssh.com, RFC 4253 §6.2):
/// ein einziger Strom über die ganze Verbindung, der Zustand bleibt von Paket zu Paket erhalten,
/// und jedes Paket endet mit einem Z_SYNC_FLUSH. Der zlib-Kopf steht nur am Anfang des Stroms.
/// Eine Instanz packt entweder (<see cref="Packer"/>) oder entpackt (<see cref="Entpacker"/>).
/// </summary>
public sealed class ZlibChannel : IDisposable
{
    private readonly MemoryStream? _gepackt;
    private readonly ZLibStream? _packer;
    private readonly Zulauf? _zulauf;
    private readonly ZLibStream? _entpacker;
    private byte[] _entpackt = [];
    private bool _entsorgt;

    private ZlibChannel(bool packen)
    {
        if (packen)
        {
            _gepackt = new MemoryStream();
            _packer = new ZLibStream(_gepackt, CompressionLevel.Optimal, leaveOpen: true);
        }
        else
        {
            _zulauf = new Zulauf();
            _entpacker = new ZLibStream(_zulauf, CompressionMode.Decompress, leaveOpen: true);
        }
    }

    /// <summary>Ein Strom, der ausgehende Pakete verdichtet.</summary>
    public static ZlibChannel Packer() => new(packen: true);

    /// <summary>Ein Strom, der eingehende Pakete entpackt.</summary>
    public static ZlibChannel Entpacker() => new(packen: false);

    /// <summary>
    /// Verdichtet <paramref name="daten"/> im fortlaufenden Strom und schließt mit einem
    /// Z_SYNC_FLUSH ab, sodass die Gegenseite das Paket vollständig entpacken kann. Die Rückgabe
    /// gilt nur bis zum nächsten Aufruf.
    /// </summary>
    public ReadOnlyMemory<byte> Packe(ReadOnlySpan<byte> daten)
    {
        ObjectDisposedException.ThrowIf(_entsorgt, this);
        if (_packer is null || _gepackt is null)
        {
            throw new InvalidOperationException("Dieser zlib-Strom entpackt nur.");
        }

        _gepackt.SetLength(0);
        _packer.Write(daten);
        // ZLibStream.Flush schreibt alles Anstehende mit Z_SYNC_FLUSH hinaus.
        _packer.Flush();
        return new ReadOnlyMemory<byte>(_gepackt.GetBuffer(), 0, (int)_gepackt.Length);
    }

    /// <summary>
    /// Entpackt, was ein Paket im fortlaufenden Strom geliefert hat, und gibt die ganze Ausgabe
    /// zurück (sie gilt nur bis zum nächsten Aufruf). Wirft <see cref="InvalidDataException"/>
    /// bei fehlerhaften Daten und wenn die Ausgabe mehr als <paramref name="max"/> Bytes hätte.
    /// </summary>
    public ReadOnlyMemory<byte> Entpacke(ReadOnlyMemory<byte> daten, int max)
    {
        ObjectDisposedException.ThrowIf(_entsorgt, this);
        if (_entpacker is null || _zulauf is null)
        {
            throw new InvalidOperationException("Dieser zlib-Strom packt nur.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(max);
        _zulauf.Setze(daten);
        try
        {
            int laenge = 0;
            while (true)
            {
                if (laenge == _entpackt.Length)
                {
                    // Ein Byte über max hinaus genügt, um eine zu große Ausgabe zu erkennen.
                    int neu = (int)Math.Min((long)max + 1, Math.Max(4096L, 2L * _entpackt.Length));
                    byte[] groesser = new byte[neu];
                    _entpackt.AsSpan(0, laenge).CopyTo(groesser);
                    CryptographicOperations.ZeroMemory(_entpackt);
                    _entpackt = groesser;
                }

                // Liefert 0, sobald die Eingabe des Pakets verbraucht und alles Entpackbare
                // ausgegeben ist; der Strom bleibt für das nächste Paket benutzbar.
                int gelesen = _entpacker.Read(_entpackt, laenge, _entpackt.Length - laenge);
                if (gelesen == 0)
                {
                    break;
                }

                laenge += gelesen;
                if (laenge > max)
                {
                    throw new InvalidDataException($"zlib-Paket entpackt sich auf mehr als {max} Bytes.");
                }
            }

            return new ReadOnlyMemory<byte>(_entpackt, 0, laenge);
        }
        finally
        {
            _zulauf.Setze(ReadOnlyMemory<byte>.Empty);
        }
    }

    /// <summary>Gibt die Ströme frei und überschreibt die Puffer.</summary>
    public void Dispose()
    {
        if (_entsorgt)
        {
            return;
        }

        _entsorgt = true;
        _packer?.Dispose();
        if (_gepackt is not null)
        {
            CryptographicOperations.ZeroMemory(_gepackt.GetBuffer());
            _gepackt.Dispose();
        }

        _entpacker?.Dispose();
        _zulauf?.Dispose();
        CryptographicOperations.ZeroMemory(_entpackt);
    }

    /// <summary>
    /// Die Eingabe des Entpackers: liefert die Bytes des gerade übergebenen Pakets und danach 0,
    /// bis das nächste Paket übergeben wird.
    /// </summary>
    private sealed class Zulauf : Stream
    {
        private ReadOnlyMemory<byte> _daten;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>Übergibt die Bytes des nächsten Pakets.</summary>
        public void Setze(ReadOnlyMemory<byte> daten) => _daten = daten;

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            int anzahl = Math.Min(buffer.Length, _daten.Length);
            _daten.Span[..anzahl].CopyTo(buffer);
            _daten = _daten[anzahl..];
            return anzahl;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
