/*
 * Opens a unix-socket bus connection, runs the authentication exchange, sends Hello to learn the
 * unique name, and then carries method calls and signal waits over one stream. Received bytes
 * collect in a growing buffer. FuelleAsync appends to it, LiesAsync parses whole messages from its
 * front, and Verbrauche shifts the rest down. RufeAsync and WarteAufSignalAsync both read through
 * LiesAsync and share the signal queue: signals that arrive while a call waits for its reply are
 * queued, and the next signal wait checks them first. Both also share the serial counter, the
 * writer and the read buffer, and none of these is locked.
 */
using System.Net.Sockets;

namespace Wellavik.Remote.Motor.DBus;

/// <summary>Der Bus eines angemeldeten Kunden: ein Ausgang und eingehende Nachrichten.</summary>
internal sealed partial class DBusBus : IAsyncDisposable
{
    /// <summary>
    /// The read limit equals the writer's 4 MiB cap, and FuelleAsync lets the buffer grow to this
    /// plus 64 KiB.
    /// </summary>
    private const int MaxNachricht = DBusSchreiber.MaxLaenge;

    private readonly Socket _socket;
    private readonly NetworkStream _strom;
    private readonly DBusSchreiber _ausgang = new();
    /// <summary>
    /// RufeAsync fills this with signals that arrive before the awaited reply, and
    /// WarteAufSignalAsync drains it. It holds at most 256 entries, and further signals are
    /// dropped.
    /// </summary>
    private readonly Queue<DBusNachricht> _signale = new();

    /// <summary>
    /// _belegt counts the valid bytes at the start of this buffer, which starts at 64 KiB and is
    /// doubled by FuelleAsync when full.
    /// </summary>
    private byte[] _puffer = new byte[64 * 1024];
    private int _belegt;
    /// <summary>
    /// This is the serial of the last sent call; the pre-increment in RufeAsync makes the first
    /// serial 1.
    /// </summary>
    private uint _nummer;

    private DBusBus(Socket socket)
    {
        _socket = socket;
        // The stream owns the socket, so DisposeAsync closes both.
        _strom = new NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>Der einmalige Name, den der Bus uns zuteilt.</summary>
    public string Name { get; private set; } = "";

    /// <summary>Verbindet und meldet sich an. Liefert <see langword="null"/>, wenn kein unix-D-Bus angegeben ist.</summary>
    /// <param name="adresse">explizite `unix:path=…`-Adresse; sonst aus der Umgebungsvariablen `DBUS_SESSION_BUS_ADDRESS`.</param>
    /// <param name="benutzer">numerisch anzumeldender Nutzer; `null` nimmt den eigenen unix-Nutzer.</param>
    public static async Task<DBusBus?> VerbindeAsync(string? adresse, uint? benutzer, CancellationToken abbruch)
    {
        // An explicit address takes precedence over the environment variable. When no unix path
        // results, the method returns null rather than throwing.
        var pfad = DBusAdresse.UnixPfad(adresse ?? Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"));

        if (pfad is null)
        {
            return null;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        // No bus owns the socket yet, so a failed or cancelled connect must dispose it here.
        try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(pfad), abbruch).ConfigureAwait(false); }
        catch { socket.Dispose(); throw; }

        var bus = new DBusBus(socket);
        try
        {
            // On Windows the default user is 0, because getuid is only called on the other
            // platforms.
            await bus.MeldeAnAsync(benutzer ?? (OperatingSystem.IsWindows() ? 0u : Getuid()), abbruch).ConfigureAwait(false);

            // Hello is the first call on the connection, and its reply body starts with the unique
            // name as a string.
            var antwort = await bus.RufeAsync("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "Hello", "", null, abbruch).ConfigureAwait(false);
            bus.Name = antwort.Leser().String();
            return bus;
        }
        catch
        {
            await bus.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Der eigene unix-Nutzer, für die numerische Anmeldung am Bus.</summary>
    [System.Runtime.InteropServices.LibraryImport("libc", EntryPoint = "getuid")]
    private static partial uint Getuid();

    /// <summary>
    /// Sends the opening line, then feeds received bytes to DBusAnmeldung until it reports done.
    /// Each step drops the bytes it consumed and may send a reply. Bytes beyond the exchange stay
    /// in the buffer for LiesAsync.
    /// </summary>
    private async Task MeldeAnAsync(uint benutzer, CancellationToken abbruch)
    {
        await _strom.WriteAsync(DBusAnmeldung.Beginn(benutzer), abbruch).ConfigureAwait(false);
        var anmeldung = new DBusAnmeldung(mitDeskriptoren: false);

        while (!anmeldung.Fertig)
        {
            await FuelleAsync(abbruch).ConfigureAwait(false);
            var folge = anmeldung.Nimm(_puffer.AsSpan(0, _belegt), out var verbraucht);
            Verbrauche(verbraucht);
            if (folge is not null)
            {
                await _strom.WriteAsync(folge, abbruch).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Stellt eine Anfrage und wartet auf ihre Antwort. Signale, die andere Lauscher angehen, kommen derweil nicht verloren.</summary>
    public async Task<DBusNachricht> RufeAsync(string ziel, string pfad, string schnittstelle, string methode, string signatur, DBusSchreiber? rumpf, CancellationToken abbruch)
    {
        var nummer = ++_nummer;

        DBusNachricht anfrage = new()
        {
            Art = DBusArt.Methode,
            Nummer = nummer,
            Ziel = ziel,
            Pfad = pfad,
            Schnittstelle = schnittstelle,
            Methode = methode,
            Signatur = signatur
        };
        // The request is built in the shared writer, and ToArray copies it before the write is
        // awaited.
        anfrage.Schreibe(_ausgang, rumpf is not null ? rumpf.Daten : default);
        await _strom.WriteAsync(_ausgang.Daten.ToArray(), abbruch).ConfigureAwait(false);

        while (true)
        {
            var nachricht = await LiesAsync(abbruch).ConfigureAwait(false);

            // Signals never match a reply serial, so they are parked for a later
            // WarteAufSignalAsync instead of being discarded.
            if (nachricht.Art == DBusArt.Signal)
            {
                if (_signale.Count < 256)
                {
                    _signale.Enqueue(nachricht);
                }
                continue;
            }

            // Replies to other serials are discarded.
            if (nachricht.AntwortAuf != nummer)
            {
                continue;
            }

            if (nachricht.Art == DBusArt.Fehler)
            {
                // The error text is read only when the body starts with a string; otherwise the
                // message is empty.
                var meldung = nachricht.Signatur.StartsWith('s') ? nachricht.Leser().String() : "";
                throw new DBusFehlerException(nachricht.Fehlername ?? "Fehler", meldung);
            }

            return nachricht;
        }
    }

    /// <summary>Wartet auf das erste Signal, das <paramref name="passt"/> erfüllt; gepufferte zuerst.</summary>
    public async Task<DBusNachricht> WarteAufSignalAsync(Func<DBusNachricht, bool> passt, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(passt);

        // Buffered signals that do not match are dequeued and dropped, not kept.
        while (_signale.Count > 0)
        {
            var gepuffert = _signale.Dequeue();
            if (passt(gepuffert)) { return gepuffert; }
        }

        while (true)
        {
            var nachricht = await LiesAsync(abbruch).ConfigureAwait(false);
            // Everything read here that is not a matching signal, replies included, is dropped.
            if (nachricht.Art == DBusArt.Signal && passt(nachricht)) { return nachricht; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _strom.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Tries to parse one message from the buffered bytes; if that is not yet possible, reads more
    /// and tries again. Format errors are turned into ProtokollException.
    /// </summary>
    private async Task<DBusNachricht> LiesAsync(CancellationToken abbruch)
    {
        while (true)
        {
            try
            {
                if (_belegt > 0 && DBusNachricht.VersucheLesen(_puffer.AsSpan(0, _belegt), MaxNachricht, out var nachricht, out var verbraucht))
                {
                    Verbrauche(verbraucht);
                    // VersucheLesen sets the message whenever it returns true.
                    return nachricht!;
                }
            }
            catch (DBusFormatException fehler)
            {
                throw new Gemeinsam.ProtokollException("Fehlerhafte D-Bus-Nachricht: " + fehler.Message);
            }

            await FuelleAsync(abbruch).ConfigureAwait(false);
        }
    }

    private async Task FuelleAsync(CancellationToken abbruch)
    {
        // The buffer grows only when full: 64 KiB, 128 KiB and so on up to 4 MiB + 64 KiB. A full
        // buffer already at that size throws instead.
        if (_belegt == _puffer.Length)
        {
            if (_puffer.Length >= MaxNachricht + 64 * 1024)
            {
                throw new Gemeinsam.ProtokollException("D-Bus-Nachricht zu gross.");
            }

            Array.Resize(ref _puffer, Math.Min(_puffer.Length * 2, MaxNachricht + 64 * 1024));
        }

        var anzahl = await _strom.ReadAsync(_puffer.AsMemory(_belegt), abbruch).ConfigureAwait(false);
        // A read of zero bytes means the peer closed the stream.
        if (anzahl == 0)
        {
            throw new Gemeinsam.ProtokollException("Der Bus hat die Verbindung geschlossen.");
        }

        _belegt += anzahl;
    }

    /// <summary>
    /// Moves the unparsed tail to the front. For example, with _belegt 100 and anzahl 40, bytes 40
    /// to 99 move to 0 to 59 and _belegt becomes 60.
    /// </summary>
    private void Verbrauche(int anzahl)
    {
        Buffer.BlockCopy(_puffer, anzahl, _puffer, 0, _belegt - anzahl);
        _belegt -= anzahl;
    }
}
