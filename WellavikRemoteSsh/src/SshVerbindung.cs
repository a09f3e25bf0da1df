/*
 * Runs the connection layer of SSH over one transport: it opens and accepts channels, sends and
 * answers global requests, and routes every incoming message to the right place. The constructor
 * starts a receive loop that reads one message at a time and dispatches it by number to a channel,
 * to the waiter of a pending open, or to the oldest waiting global request. An optional keepalive
 * task pings at a fixed interval. The channel table, pending opens, reply queue and id counter are
 * shared by callers and the loop and are guarded by _sperre. When the loop ends, every waiter and
 * every channel is failed with the same exception.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Verbindungsschicht über dem SSH-Transport; öffnet Kanäle, nimmt Kanalwünsche an und verteilt eingehende Nachrichten.</summary>
public sealed class SshVerbindung : IAsyncDisposable
{
    // Nachrichtennummern (RFC 4254, 10–13).
    internal const byte GlobalRequest = 80;
    internal const byte RequestSuccess = 81;
    internal const byte RequestFailure = 82;
    internal const byte ChannelOpen = 90;
    internal const byte ChannelOpenConfirmation = 91;
    internal const byte ChannelOpenFailure = 92;
    /// <summary>
    /// The numbers 93 to 100 form one contiguous range, which VerteileAsync sends to VerteileKanal
    /// with a single range pattern, so changing a number here changes that routing.
    /// </summary>
    internal const byte ChannelWindowAdjust = 93;
    internal const byte ChannelData = 94;
    internal const byte ChannelExtendedData = 95;
    internal const byte ChannelEof = 96;
    internal const byte ChannelClose = 97;
    internal const byte ChannelRequest = 98;
    internal const byte ChannelSuccess = 99;
    internal const byte ChannelFailure = 100;

    private readonly VerbindungsOptionen _optionen;
    private readonly Task _schleife;
    private readonly Task _keepalive;
    private readonly CancellationTokenSource _ende = new();
    private readonly object _sperre = new();
    /// <summary>
    /// Keyed by our local channel id. This holds channels we opened, from before their confirmation
    /// arrives, and channels the peer opened that we accepted.
    /// </summary>
    private readonly Dictionary<uint, SshKanal> _kanaele = [];
    /// <summary>
    /// Holds a waiter for each of our own opens until the peer confirms or refuses that local id.
    /// Any id in here is also in _kanaele.
    /// </summary>
    private readonly Dictionary<uint, TaskCompletionSource<SshKanal>> _oeffnend = [];
    /// <summary>
    /// SSH replies to global requests carry no request id, so they are matched strictly first in,
    /// first out. Only requests that want a reply take a slot.
    /// </summary>
    private readonly Queue<TaskCompletionSource<(bool, byte[])>> _globaleAntworten = new();
    /// <summary>Hält Einreihen und Senden einer globalen Anfrage zusammen, damit die Antworten in der Reihenfolge der Plätze kommen.</summary>
    private readonly SemaphoreSlim _globaleSperre = new(1, 1);
    /// <summary>
    /// Each entry is an immutable array that AddOrUpdate replaces as a whole, so KanalWunschAsync
    /// always reads a complete array.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<KanalWunsch, Func<SshKanal, Task>?>[]> _kanalArten = new(StringComparer.Ordinal);
    /// <summary>
    /// Increments unchecked, so after 4294967295 it wraps to 0. FreieId skips any id still in use.
    /// </summary>
    private uint _naechsteId;
    /// <summary>
    /// Set by the receive loop when it ends. WirfWennBeendet reports it as the cause.
    /// </summary>
    private Exception? _fehler;
    /// <summary>
    /// Set to 1 by Interlocked so that only the first DisposeAsync does the work.
    /// </summary>
    private int _entsorgt;

    private SshVerbindung(SshTransport transport, VerbindungsOptionen optionen)
    {
        Transport = transport;
        _optionen = optionen;
        // _optionen is assigned before this because the loop reads it as soon as it starts. From
        // here on this object consumes every incoming message.
        _schleife = Task.Run(EmpfangsschleifeAsync);
        // A zero or negative interval starts no keepalive task.
        _keepalive = optionen.Keepalive > TimeSpan.Zero ? Task.Run(KeepaliveAsync) : Task.CompletedTask;
    }

    /// <summary>Der zugrunde liegende Transport.</summary>
    public SshTransport Transport { get; }

    /// <summary>Wird beendet, wenn die Verbindung endet.</summary>
    public Task Beendet => _schleife;

    /// <summary>Ob die Verbindung noch besteht.</summary>
    public bool IstVerbunden => !_schleife.IsCompleted && !Transport.IstGetrennt;

    /// <summary>Anzahl offener Kanäle.</summary>
    public int AnzahlKanaele
    {
        get
        {
            lock (_sperre)
            {
                // The count includes channels we opened that are still waiting for confirmation.
                return _kanaele.Count;
            }
        }
    }

    /// <summary>Nimmt den Transport unter dessen Verbindungsamt.</summary>
    /// <remarks>Der Anrufer trägt nach der Übergabe keine Verantwortung mehr für dessen Freigabe; gegenüber dem
    /// Transport laufen Aufhebung und Weitergabe von Daten danach über die Verbindung.</remarks>
    /// <param name="transport">Der Transport mit erledigtem Anlegen.</param>
    /// <param name="optionen">Limits und Gegenstellen.</param>
    public static SshVerbindung Starte(SshTransport transport, VerbindungsOptionen? optionen = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // A null argument gets the defaults: a 2 MiB window, 32 KiB packets, 1024 channels and no
        // keepalive.
        return new SshVerbindung(transport, optionen ?? new VerbindungsOptionen());
    }

    /// <summary>Meldet einen weiteren Bearbeiter für die Kanalart <paramref name="art"/> an; er wird vor den schon angemeldeten gefragt.</summary>
    public void MeldeKanalArtAn(string art, Func<KanalWunsch, Func<SshKanal, Task>?> bearbeiter)
    {
        // The new handler is put at the front, so the most recently registered handler is asked
        // first. The same delegate can be registered more than once.
        _kanalArten.AddOrUpdate(art, [bearbeiter], (_, alte) => [bearbeiter, .. alte]);
    }

    /// <summary>Meldet den Bearbeiter <paramref name="bearbeiter"/> für die Kanalart <paramref name="art"/> wieder ab.</summary>
    public void MeldeKanalArtAb(string art, Func<KanalWunsch, Func<SshKanal, Task>?> bearbeiter)
    {
        // Removes every entry equal to the delegate. This leaves an empty array, and with an empty
        // array KanalWunschAsync falls back to the callback in the options.
        _kanalArten.AddOrUpdate(art, [], (_, alte) => [.. alte.Where(b => b != bearbeiter)]);
    }

    /// <summary>Öffnet einen Kanal.</summary>
    /// <param name="art">Kanalart, etwa <c>session</c>.</param>
    /// <param name="inhalt">Artspezifischer Rest der Nachricht.</param>
    public async Task<SshKanal> OeffneKanalAsync(string art, Action<SshSchreiber>? inhalt, CancellationToken abbruch, int? fenster = null)
    {
        ArgumentNullException.ThrowIfNull(art);
        TaskCompletionSource<SshKanal> warten = new(TaskCreationOptions.RunContinuationsAsynchronously);
        SshKanal kanal;
        lock (_sperre)
        {
            WirfWennBeendet();
            // The limit counts pending channels too.
            if (_kanaele.Count >= _optionen.MaxKanaele)
            {
                throw new InvalidOperationException($"Mehr als {_optionen.MaxKanaele} Kanäle.");
            }

            // The id is reserved and the channel is registered before the open is sent, so a
            // confirmation that arrives quickly finds both its waiter and its channel.
            uint id = FreieId();
            kanal = new SshKanal(this, art, id, fenster ?? _optionen.Fenster, _optionen.MaxPaket);
            _kanaele[id] = kanal;
            _oeffnend[id] = warten;
        }

        SshSchreiber schreiber = new(128);
        // Wire order is: type, our id as the sender channel, initial window, maximum packet, then
        // the part specific to the type.
        schreiber.Byte(ChannelOpen);
        schreiber.Text(art);
        schreiber.Zahl32(kanal.LokaleId);
        schreiber.Zahl32((uint)kanal.EigenesFenster);
        schreiber.Zahl32((uint)kanal.EigenesMaxPaket);
        inhalt?.Invoke(schreiber);
        try
        {
            await Transport.SendeAsync(schreiber.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
            // If the caller cancels, the entries in _kanaele and _oeffnend stay in place; a later
            // confirmation then finds the waiter cancelled below and the channel is disposed.
            return await warten.Task.WaitAsync(abbruch).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kam die Bestätigung schon, gibt es niemanden mehr, der den Kanal schließt.
            if (!warten.TrySetCanceled(abbruch) && warten.Task.IsCompletedSuccessfully)
                await kanal.DisposeAsync().ConfigureAwait(false);
            // Either the slot was cancelled and a later confirmation will dispose the channel, or
            // the channel was already disposed just above.
            throw;
        }
    }

    /// <summary>Öffnet einen Sitzungskanal (<c>session</c>).</summary>
    public Task<SshKanal> OeffneSitzungAsync(CancellationToken abbruch, int? fenster = null)
    {
        return OeffneKanalAsync("session", null, abbruch, fenster);
    }

    /// <summary>Öffnet einen Weiterleitungskanal nach <paramref name="zielHost"/>.</summary>
    public Task<SshKanal> OeffneTcpAsync(string zielHost, int zielPort, string herkunftHost, int herkunftPort, CancellationToken abbruch)
    {
        // Payload for direct-tcpip: the host and port to connect to, then the originator address
        // and port.
        return OeffneKanalAsync("direct-tcpip", schreiber =>
        {
            schreiber.Text(zielHost);
            schreiber.Zahl32((uint)zielPort);
            schreiber.Text(herkunftHost);
            schreiber.Zahl32((uint)herkunftPort);
        }, abbruch);
    }

    /// <summary>Öffnet einen <see cref="Stream"/> zu einem Host hinter der Gegenstelle.</summary>
    public async Task<Stream> OeffneTcpStromAsync(string zielHost, int zielPort, CancellationToken abbruch)
    {
        SshKanal kanal = await OeffneTcpAsync(zielHost, zielPort, "127.0.0.1", 0, abbruch).ConfigureAwait(false);
        return new SshClient.SprungStream(kanal, null);
    }

    /// <summary>Schickt eine globale Anfrage; lehnt die Gegenstelle ab, so gibt das Ergebnis <c>false</c> an.</summary>
    /// <param name="name">Anfragename, etwa <c>tcpip-forward</c> oder <c>keepalive@openssh.com</c>.</param>
    /// <param name="mitAntwort">Ob der Aufrufer eine Antwort braucht.</param>
    /// <param name="inhalt">Anfragespezifischer Rest; <c>null</c> für keinen.</param>
    public async Task<(bool Angenommen, byte[] Antwort)> GlobaleAnfrageAsync(string name, bool mitAntwort, Action<SshSchreiber>? inhalt, CancellationToken abbruch)
    {
        SshSchreiber schreiber = new(128);
        schreiber.Byte(GlobalRequest);
        schreiber.Text(name);
        schreiber.Bool(mitAntwort);
        inhalt?.Invoke(schreiber);

        TaskCompletionSource<(bool, byte[])>? antwort = null;
        await _globaleSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            // A request without want-reply takes no slot, and the method returns (true, empty) at
            // once, without waiting.
            if (mitAntwort)
            {
                antwort = new TaskCompletionSource<(bool, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_sperre)
                {
                    // This check and the enqueue happen under the same lock that BeendeAlles uses
                    // to clear the queue. So either the loop is already seen as ended, or the slot
                    // is there to be failed by BeendeAlles.
                    WirfWennBeendet();
                    _globaleAntworten.Enqueue(antwort);
                }
            }

            await Transport.SendeAsync(schreiber.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
        }
        catch when (antwort is not null)
        {
            // Eine nicht gesendete Anfrage gibt ihren Platz frei, sonst nähme er die nächste Antwort.
            lock (_sperre)
                NimmHeraus(_globaleAntworten, antwort);
            // Requests that take no slot skip this catch and their exception propagates unchanged.
            throw;
        }
        finally
        {
            // The lock is released before waiting for the answer, so other requests can take their
            // slots while this one waits.
            _globaleSperre.Release();
        }
        // Cancelling this wait does not remove the slot. The reply still consumes it, which keeps
        // later replies matched to the right requests.
        return antwort is null ? (true, Array.Empty<byte>()) : await antwort.Task.WaitAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>Nimmt einen Platz aus einer Warteschlange von Antworten; die übrigen behalten ihre Reihenfolge.</summary>
    internal static void NimmHeraus<T>(Queue<T> schlange, T platz) where T : class
    {
        // The queue is rebuilt and compared by reference, so the other slots keep their order.
        // Removing b from [a, b, c] leaves [a, c].
        var uebrig = schlange.Where(a => a != platz).ToArray();
        schlange.Clear();
        foreach (var a in uebrig)
            schlange.Enqueue(a);
    }

    /// <summary>Prüft die Strecke mit einer globalen Anfrage und misst deren Dauer.</summary>
    /// <remarks>Die Gegenstelle antwortet bei einer unbekannten Anfrage dennoch; in beiden Fällen ist die Strecke in Ordnung.</remarks>
    public async Task<TimeSpan> PingAsync(CancellationToken abbruch)
    {
        // The measured time also includes waiting for _globaleSperre and for the send. Acceptance
        // and refusal both count as a response.
        Stopwatch uhr = Stopwatch.StartNew();
        await GlobaleAnfrageAsync("keepalive@openssh.com", true, null, abbruch).ConfigureAwait(false);
        return uhr.Elapsed;
    }

    /// <summary>Beendet die Verbindung und gibt den Transport frei.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _entsorgt, 1) != 0)
        {
            return;
        }

        // Cancelling first stops the loop and wakes the keepalive. Transport.DisposeAsync then
        // tries a disconnect, limited to two seconds, before closing the stream.
        await _ende.CancelAsync().ConfigureAwait(false);
        await Transport.DisposeAsync().ConfigureAwait(false);
        try
        {
            // Exceptions that come from the loop ending in the expected ways are swallowed. Any
            // other exception propagates to the caller.
            await _schleife.ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is RemoteException or OperationCanceledException or ObjectDisposedException)
        {
        }

        try
        {
            await _keepalive.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // This is disposed last because both tasks use its token.
        _ende.Dispose();
    }

    /// <summary>Für <see cref="SshKanal"/>: schickt eine Nachricht an den entfernten Kanal.</summary>
    internal ValueTask SendeKanalNachrichtAsync(byte nummer, uint entfernt, Action<SshSchreiber>? inhalt, CancellationToken abbruch)
    {
        SshSchreiber schreiber = new(16);
        // Layout: message number, then the peer's channel id, then any remaining content.
        schreiber.Byte(nummer);
        schreiber.Zahl32(entfernt);
        inhalt?.Invoke(schreiber);
        return Transport.SendeAsync(schreiber.Inhalt.ToArray(), abbruch);
    }

    /// <summary>Schickt eine Nachricht und verschluckt dabei jeden Fehler.</summary>
    internal async Task SendeStillAsync(byte[] nutzlast)
    {
        try
        {
            // Failures are swallowed, including a send after the connection ended. The caller at
            // 1156 does not await this task.
            await Transport.SendeAsync(nutzlast, _ende.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Entnimmt einen Kanal; endgültig freigegeben wird er über <see cref="SshKanal.DisposeAsync"/>.</summary>
    internal void Entferne(SshKanal kanal, bool endgueltig)
    {
        lock (_sperre)
        {
            // The channel is removed only if this very instance is registered under the id, since
            // an id can be reused after wrapping. It must also be closed already, or the removal
            // must be final.
            if (_kanaele.TryGetValue(kanal.LokaleId, out SshKanal? offen) && ReferenceEquals(offen, kanal) && (kanal.Geschlossen.IsCompleted || endgueltig))
            {
                _kanaele.Remove(kanal.LokaleId);
            }
        }
    }

    private uint FreieId()
    {
        // Must be called under _sperre. If _naechsteId is 5 and id 5 is taken, it returns 6 and
        // leaves the counter at 7.
        for (int versuch = 0; versuch < int.MaxValue; versuch++)
        {
            uint kandidat = _naechsteId++;
            if (!_kanaele.ContainsKey(kandidat))
            {
                return kandidat;
            }
        }

        throw new InvalidOperationException("Keine freie Kanalnummer.");
    }

    private void WirfWennBeendet()
    {
        // The checks run in this order because _fehler is set before BeendeAlles runs.
        if (_schleife?.IsCompleted == true || _fehler is not null)
        {
            throw new SshGetrenntException("Die SSH-Verbindung ist beendet.", _fehler ?? new SshGetrenntException());
        }
    }

    // ═════════════════════ Empfängt die Nachrichten. ═════════════════════

    private async Task EmpfangsschleifeAsync()
    {
        try
        {
            while (!_ende.IsCancellationRequested)
            {
                // Cancelling _ende cancels this read.
                ReadOnlyMemory<byte> nachricht = await Transport.EmpfangeAsync(_ende.Token).ConfigureAwait(false);
                // Each dispatch is awaited before the next read, so messages are handled strictly
                // in order. A slow GlobaleAnfrage callback therefore holds up the whole
                // connection. Accepted channel handlers run separately, see 1210.
                await VerteileAsync(nachricht).ConfigureAwait(false);
            }
        }
        catch (Exception ausnahme) when (ausnahme is RemoteException or OperationCanceledException or ObjectDisposedException or IOException)
        {
            // Eine abbrechende Aufhebung meldet der Transport wie die Gegenstelle; ohne absichtlichen Abbruch ist die Verbindung verloren.
            _fehler = ausnahme is OperationCanceledException ? new SshGetrenntException("Verbindung beendet.") : ausnahme;
            // This fails every channel, pending open and global request with the same cause.
            BeendeAlles(_fehler);
            // Of the caught cases, only protocol errors and disconnects by the peer for a reason
            // other than the user, when we did not cancel ourselves, fault the Beendet task. All
            // others complete it normally.
            if ((ausnahme is ProtokollException || ausnahme is SshGetrenntException { Grund: not (uint)TrennGrund.VomBenutzer }) && !_ende.IsCancellationRequested)
            {
                throw;
            }
        }
    }

    private void BeendeAlles(Exception fehler)
    {
        SshKanal[] kanaele;
        TaskCompletionSource<SshKanal>[] oeffnend;
        TaskCompletionSource<(bool, byte[])>[] antworten;
        lock (_sperre)
        {
            // The collections are copied and cleared under the lock, and the notifications happen
            // after it, so no channel or waiter code runs while _sperre is held.
            kanaele = _kanaele.Values.ToArray();
            oeffnend = _oeffnend.Values.ToArray();
            antworten = _globaleAntworten.ToArray();
            _kanaele.Clear();
            _oeffnend.Clear();
            _globaleAntworten.Clear();
        }

        // Non-disconnect causes are wrapped, so every waiter sees an SshGetrenntException.
        SshGetrenntException ende = fehler as SshGetrenntException ?? new SshGetrenntException("Die SSH-Verbindung ist beendet.", fehler);
        foreach (SshKanal kanal in kanaele)
        {
            kanal.Abgebrochen(ende);
        }

        foreach (TaskCompletionSource<SshKanal> warten in oeffnend)
        {
            warten.TrySetException(ende);
        }

        foreach (TaskCompletionSource<(bool, byte[])> antwort in antworten)
        {
            antwort.TrySetException(ende);
        }
    }

    private async Task VerteileAsync(ReadOnlyMemory<byte> nachricht)
    {
        SshLeser leser = new(nachricht.Span);
        byte nummer = leser.Byte();
        switch (nummer)
        {
            case GlobalRequest:
                {
                    string name = leser.TextAscii();
                    bool mitAntwort = leser.Bool();
                    // The callback gets the remaining bytes after the name and the want-reply
                    // flag. nachricht[^leser.Rest..] takes the last Rest bytes of the message. If
                    // there is no callback, the request is refused.
                    bool angenommen = _optionen.GlobaleAnfrage?.Invoke(name, nachricht[^leser.Rest..]) ?? false;
                    if (mitAntwort)
                    {
                        // The reply is a single byte with no payload.
                        await Transport.SendeAsync(new[] { angenommen ? RequestSuccess : RequestFailure }, _ende.Token).ConfigureAwait(false);
                    }
                }
                break;

            case RequestSuccess or RequestFailure:
                {
                    TaskCompletionSource<(bool, byte[])>? antwort;
                    lock (_sperre)
                    {
                        _ = _globaleAntworten.TryDequeue(out antwort);
                    }

                    if (antwort is null)
                    {
                        // A reply with no waiting slot is a protocol error and ends the
                        // connection.
                        throw new ProtokollException("Antwort auf eine globale Anfrage, die nicht gestellt wurde.");
                    }

                    // Any bytes after the number are handed to the requester as the reply data.
                    antwort.TrySetResult((nummer == RequestSuccess, leser.Roh(leser.Rest).ToArray()));
                }
                break;

            // ─── Kanalwünsche ───
            case ChannelOpen:
                await KanalWunschAsync(LiesKanalWunsch(ref leser)).ConfigureAwait(false);
                break;

            case ChannelOpenConfirmation:
                {
                    // Wire order is: the recipient (our local id), the peer's own id, the initial
                    // window, the maximum packet.
                    uint lokal = leser.Zahl32();
                    uint entfernt = leser.Zahl32();
                    uint fenster = leser.Zahl32();
                    uint maxPaket = leser.Zahl32();
                    SshKanal? kanal;
                    TaskCompletionSource<SshKanal>? warten;
                    lock (_sperre)
                    {
                        _oeffnend.Remove(lokal, out warten);
                        _kanaele.TryGetValue(lokal, out kanal);
                    }

                    // A second confirmation for the same id finds no waiter and is treated as a
                    // protocol error.
                    if (kanal is null || warten is null)
                    {
                        throw new ProtokollException($"Bestätigung für unbekannten Kanal {lokal}.");
                    }

                    kanal.Bestaetige(entfernt, fenster, maxPaket);
                    // The opener has already cancelled, so no one holds the channel. It is
                    // disposed without awaiting.
                    if (!warten.TrySetResult(kanal))
                    {
                        _ = kanal.DisposeAsync().AsTask();
                    }
                }
                break;

            case ChannelOpenFailure:
                {
                    uint lokal = leser.Zahl32();
                    uint grund = leser.Zahl32();
                    string text = SshAnmeldung.Bereinige(leser.TextUtf8(), 512, false);
                    TaskCompletionSource<SshKanal>? warten;
                    lock (_sperre)
                    {
                        _oeffnend.Remove(lokal, out warten);
                        // The channel is removed too, so its id is free again.
                        _kanaele.Remove(lokal);
                    }

                    if (warten is null)
                    {
                        throw new ProtokollException($"Ablehnung für unbekannten Kanal {lokal}.");
                    }

                    // The opener's task fails with the peer's reason code and text.
                    warten.TrySetException(new KanalAbgelehntException(grund, text));
                }
                break;

            case >= ChannelWindowAdjust and <= ChannelFailure:
                VerteileKanal(nummer, ref leser, nachricht);
                break;

            default:
                // Any other number is answered with SSH_MSG_UNIMPLEMENTED for the last received
                // sequence number.
                await Transport.SendeUnimplementedAsync(_ende.Token).ConfigureAwait(false);
                break;
        }
    }

    private void VerteileKanal(byte nummer, ref SshLeser leser, ReadOnlyMemory<byte> nachricht)
    {
        // The recipient id is our local id.
        uint id = leser.Zahl32();
        SshKanal? kanal;
        lock (_sperre)
        {
            _kanaele.TryGetValue(id, out kanal);
        }

        if (kanal is null)
        {
            // Data for an unknown id is fatal to the connection, not ignored.
            throw new ProtokollException($"Nachricht {nummer} für unbekannten Kanal {id}.");
        }

        switch (nummer)
        {
            case ChannelWindowAdjust:
                kanal.FensterErweitert(leser.Zahl32());
                break;

            case ChannelData:
                kanal.DatenEmpfangen(leser.Text(), false);
                break;

            case ChannelExtendedData:
                {
                    uint art = leser.Zahl32();
                    // Only type 1 sets the flag (stderr in RFC 4254). Any other type is delivered
                    // like ordinary data.
                    kanal.DatenEmpfangen(leser.Text(), art == 1);
                }
                break;

            case ChannelEof:
                kanal.EofErhalten();
                break;

            case ChannelClose:
                kanal.CloseErhalten();
                break;

            case ChannelRequest:
                {
                    string anfrage = leser.TextAscii();
                    bool antwort = leser.Bool();
                    // The channel gets the remaining request-specific bytes.
                    bool angenommen = kanal.AnfrageErhalten(anfrage, nachricht[^leser.Rest..]);
                    if (antwort)
                    {
                        // The reply is addressed to the peer's id, which Gross encodes big-endian.
                        byte[] rueck = [angenommen ? ChannelSuccess : ChannelFailure, .. Gross(kanal.EntfernteId)];
                        // The reply is not awaited, so the loop goes on reading. Send errors are
                        // swallowed.
                        SendeStillAsync(rueck);
                    }
                }
                break;

            case ChannelSuccess:
            case ChannelFailure:
                kanal.AntwortErhalten(nummer == ChannelSuccess);
                break;
        }
    }

    private static (string Art, uint Lokal, uint Fenster, uint MaxPaket, byte[] Restdaten) LiesKanalWunsch(ref SshLeser leser)
    {
        // C# evaluates tuple elements left to right, so the reads happen in wire order: type,
        // sender id, window, maximum packet, then the rest.
        return (leser.TextAscii(), leser.Zahl32(), leser.Zahl32(), leser.Zahl32(), leser.Roh(leser.Rest).ToArray());
    }

    private async Task KanalWunschAsync((string Art, uint Lokal, uint Fenster, uint MaxPaket, byte[] Restdaten) wunsch)
    {
        (string art, uint lokal, uint fenster, uint maxPaket, byte[] rest) = wunsch;
        // All asked handlers share this one request object.
        KanalWunsch anfrage = new(art, rest);
        // The handlers registered for the type take priority, newest first, and the first that
        // answers with a handling gets the channel; only when there is none is the general
        // callback from the options asked. A null result counts as a refusal.
        Func<SshKanal, Task>? bearbeiter = _kanalArten.TryGetValue(art, out Func<KanalWunsch, Func<SshKanal, Task>?>[]? arten) && arten.Length > 0 ? arten.Select(b => b(anfrage)).FirstOrDefault(b => b is not null) : _optionen.KanalAngefragt?.Invoke(anfrage);
        if (bearbeiter is null)
        {
            SshSchreiber nein = new(64);
            nein.Byte(ChannelOpenFailure);
            nein.Zahl32(lokal);
            // Reason code 1 is administratively prohibited in RFC 4254. It is followed by the
            // description and an empty language tag.
            nein.Zahl32(1);
            nein.Text("abgelehnt");
            nein.Text("");
            await Transport.SendeAsync(nein.Inhalt.ToArray(), _ende.Token).ConfigureAwait(false);
            return;
        }

        SshKanal kanal;
        lock (_sperre)
        {
            uint id = FreieId();
            // The accepted channel gets our own id. Bestaetige records the peer's id, window and
            // packet size at once, because the open request already carried them.
            kanal = new SshKanal(this, art, id, _optionen.Fenster, _optionen.MaxPaket);
            kanal.Bestaetige(lokal, fenster, maxPaket);
            _kanaele[id] = kanal;
        }

        SshSchreiber ja = new(32);
        ja.Byte(ChannelOpenConfirmation);
        // Recipient is the peer's id, sender is ours, followed by our window and maximum packet.
        ja.Zahl32(lokal);
        ja.Zahl32(kanal.LokaleId);
        ja.Zahl32((uint)kanal.EigenesFenster);
        ja.Zahl32((uint)kanal.EigenesMaxPaket);
        await Transport.SendeAsync(ja.Inhalt.ToArray(), _ende.Token).ConfigureAwait(false);

        // The handler runs on the thread pool, so the loop keeps dispatching, including data for
        // this channel. Handler exceptions are swallowed, and the channel is always disposed at
        // the end.
        _ = Task.Run(async () =>
        {
            try
            {
                try
                {
                    await bearbeiter(kanal).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Das Ende der Bearbeitung bleibt für die Gegenstelle ohne Bedeutung.
                }
            }
            finally
            {
                await kanal.DisposeAsync().ConfigureAwait(false);
            }
        });
    }

    // ═════════════════════ Hält die Verbindung offen. ═════════════════════

    private async Task KeepaliveAsync()
    {
        using PeriodicTimer takt = new(_optionen.Keepalive);
        // When _ende is cancelled, this throws OperationCanceledException, which DisposeAsync
        // swallows.
        while (await takt.WaitForNextTickAsync(_ende.Token).ConfigureAwait(false))
        {
            using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(_ende.Token);
            // Each ping gets three intervals. For example, a 30-second interval gives up after 90
            // seconds.
            frist.CancelAfter(_optionen.Keepalive * 3);
            try
            {
                await PingAsync(frist.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!_ende.IsCancellationRequested)
            {
                // This runs only on timeout, not on disposal. Disposing the transport afterwards
                // makes the receive loop end.
                await Transport.TrenneAsync(TrennGrund.VerbindungVerloren, "Keepalive ohne Antwort", CancellationToken.None).ConfigureAwait(false);
                Transport.Dispose();
                return;
            }
            catch (RemoteException)
            {
                // The connection has already ended, so keepalive stops.
                return;
            }
        }
    }

    private static byte[] Gross(uint wert)
    {
        // Big-endian encoding: 0x01020304 becomes [1, 2, 3, 4], and 258 becomes [0, 0, 1, 2].
        return [(byte)(wert >> 24), (byte)(wert >> 16), (byte)(wert >> 8), (byte)wert];
    }
}
