using System.Buffers.Binary;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Ein Kanal einer <see cref="SshVerbindung"/> (RFC 4254).</summary>
public sealed class SshKanal : IAsyncDisposable
{
    private readonly SshVerbindung _verbindung;
    private readonly KanalPuffer _ausgabe;
    private readonly KanalPuffer _fehlerAusgabe;
    private readonly byte[] _sendePuffer;

    private long _fensterGegenstelle;
    private TaskCompletionSource? _fensterWarter;
    private int _verbrauchtSeitAnpassung;
    private bool _eofGesendet;
    private bool _closeGesendet;
    private bool _closeEmpfangen;
    /// <summary>Hält ein Paket am Stück und die Reihenfolge der Daten fest.</summary>
    private readonly SemaphoreSlim _sendeSperre = new(1, 1);
    private readonly object _sperre = new();
    private readonly Queue<TaskCompletionSource<bool>> _antworten = new();
    /// <summary>Hält Einreihen und Senden einer Anfrage zusammen, damit die Antworten in der Reihenfolge der Plätze kommen.</summary>
    private readonly SemaphoreSlim _anfrageSperre = new(1, 1);
    private readonly TaskCompletionSource _geschlossen = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<int?> _exitStatus = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal SshKanal(SshVerbindung verbindung, string art, uint lokal, int fenster, int maxPaket)
    {
        _verbindung = verbindung;
        Art = art;
        LokaleId = lokal;
        EigenesFenster = fenster;
        EigenesMaxPaket = maxPaket;
        _ausgabe = new KanalPuffer(fenster) { Verbraucht = Verbraucht };
        _fehlerAusgabe = new KanalPuffer(fenster) { Verbraucht = Verbraucht };
        // Room for the 9-byte CHANNEL_DATA header (type, recipient channel, length) plus up to 64
        // KiB of payload; the last 4 bytes are never written by SendeAsync.
        _sendePuffer = new byte[9 + 65_536 + 4];

        Ausgabe = new KanalStream(this, fehler: false);
        Fehlerausgabe = new KanalStream(this, fehler: true);
    }

    /// <summary>gibt die Art des Kanals (RFC 4254, nach 5.1): "session", "direct-tcpip", …</summary>
    public string Art { get; }
    /// <summary>Die Kanalnummer auf unserer Seite.</summary>
    public uint LokaleId { get; }
    /// <summary>Die Kanalnummer auf der Gegenseite (erst nach der Bestätigung gültig).</summary>
    public uint EntfernteId { get; private set; } = uint.MaxValue;
    /// <summary>Die größte Paket-Nutzlast, die die Gegenstelle annimmt.</summary>
    public int MaxPaketGegenstelle { get; private set; }
    /// <summary>Das eigene Anfangsfenster.</summary>
    public int EigenesFenster { get; }
    /// <summary>Die größte Paket-Nutzlast, die wir annehmen.</summary>
    public int EigenesMaxPaket { get; }
    /// <summary>Die Standardausgabe des Kanals; die Gegenstelle kann nicht mehr schicken als das Empfangsfenster.</summary>
    public Stream Ausgabe { get; }
    /// <summary>Die Fehlerausgabe (Typ 1 aus RFC 4254, Abschnitt 5.2).</summary>
    public Stream Fehlerausgabe { get; }
    /// <summary>Schließt mit dem exit-status (RFC 4254, Abschnitt 6.10) oder mit <c>null</c>, wenn kein exit-status gemeldet wurde — etwa bei einem Signal.</summary>
    public Task<int?> ExitStatus => _exitStatus.Task;
    /// <summary>Der Name des exit-signal (RFC 4254, Abschnitt 6.10) oder <c>null</c>.</summary>
    public string? ExitSignal { get; private set; }
    /// <summary>Schließt, sobald der Kanal in beide Richtungen zu ist.</summary>
    public Task Geschlossen => _geschlossen.Task;
    /// <summary>Sagt, ob die Gegenstelle keine Daten mehr auf diesem Kanal sendet.</summary>
    public bool EofEmpfangen { get; private set; }
    /// <summary>Fängt die Kanalanfragen ab, die hier nicht behandelt werden (etwa "xon-xoff"); liefert <c>true</c>, wenn die Anfrage behandelt wurde.</summary>
    public Func<string, ReadOnlyMemory<byte>, bool>? AnfrageEmpfangen { get; set; }

    /// <summary>Sendet auf der Standardausgabe; wartet auf Fenster, wenn es eng ist.</summary>
    public async ValueTask SendeAsync(ReadOnlyMemory<byte> daten, CancellationToken abbruch)
    {
        await _sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            if (_eofGesendet || _closeGesendet)
                throw new InvalidOperationException("Der Kanal ist zum Senden schon geschlossen.");
            while (!daten.IsEmpty)
            {
                // Each packet is capped by the data left, the peer's maximum packet and the local
                // buffer (65,540 - 9 = 65,531 bytes), and the send window is then reserved for the
                // result. Example: 100,000 bytes with a 32,768 maximum packet and enough window go
                // out as 32,768, 32,768, 32,768 and 1,696.
                int erlaubt = await WarteAufFensterAsync(
                    Math.Min(daten.Length, Math.Min(MaxPaketGegenstelle, _sendePuffer.Length - 9)), abbruch).ConfigureAwait(false);
                _sendePuffer[0] = SshVerbindung.ChannelData; // MSG_CHANNEL_DATA (RFC 4254, Abschnitt 5.2)
                BinaryPrimitives.WriteUInt32BigEndian(_sendePuffer.AsSpan(1), EntfernteId);
                BinaryPrimitives.WriteUInt32BigEndian(_sendePuffer.AsSpan(5), (uint)erlaubt);
                // The send lock keeps the shared buffer to one writer, so a packet is never mixed
                // with another call's bytes.
                daten.Span[..erlaubt].CopyTo(_sendePuffer.AsSpan(9));
                await _verbindung.Transport.SendeAsync(_sendePuffer.AsMemory(0, 9 + erlaubt), abbruch)
                    .ConfigureAwait(false);
                daten = daten[erlaubt..];
            }
        }
        finally
        {
            _sendeSperre.Release();
        }
    }

    /// <summary>Sagt der Gegenstelle, dass dieser Kanal nichts mehr bekommt — ohne ihn zu schließen.</summary>
    public async ValueTask SendeEofAsync(CancellationToken abbruch)
    {
        await _sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            if (_eofGesendet || _closeGesendet)
                return;
            _eofGesendet = true;
            await _verbindung.SendeKanalNachrichtAsync(SshVerbindung.ChannelEof, EntfernteId, null, abbruch).ConfigureAwait(false); // MSG_CHANNEL_EOF (RFC 4254, Abschnitt 5.3)
        }
        finally
        {
            _sendeSperre.Release();
        }
    }

    /// <summary>Schickt einen CHANNEL_REQUEST; liefert bei want_reply das Ergebnis.</summary>
    public async Task<bool> AnfrageAsync(
        string name, bool mitAntwort,
        Action<SshSchreiber>? inhalt, CancellationToken abbruch)
    {
        var daten = new SshSchreiber(128);
        daten.Byte(SshVerbindung.ChannelRequest); // MSG_CHANNEL_REQUEST (RFC 4254, Abschnitt 5.4)
        daten.Zahl32(EntfernteId);
        daten.Text(name);
        daten.Bool(mitAntwort);
        inhalt?.Invoke(daten);

        TaskCompletionSource<bool>? antwort = null;
        await _anfrageSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            if (mitAntwort)
            {
                antwort = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_sperre)
                {
                    // After a CLOSE no answer can arrive, so the request is failed at once instead of
                    // waiting for ever.
                    if (_closeEmpfangen)
                        return false;
                    _antworten.Enqueue(antwort); // FIFO; die Gegenstelle muss in der Reihenfolge antworten (RFC 4254, Abschnitt 5.4)
                }
            }
            await _verbindung.Transport.SendeAsync(daten.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
        }
        catch when (antwort is not null)
        {
            // Eine nicht gesendete Anfrage gibt ihren Platz frei, sonst nähme er die nächste Antwort.
            lock (_sperre)
                SshVerbindung.NimmHeraus(_antworten, antwort);
            throw;
        }
        finally
        {
            _anfrageSperre.Release();
        }
        // A request without want_reply counts as success as soon as it has been sent.
        return antwort is null || await antwort.Task.WaitAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>Bittet um die Ausführung eines Befehls ("exec"; RFC 4254, Abschnitt 6.5).</summary>
    public Task<bool> StarteBefehlAsync(string befehl, CancellationToken abbruch)
        => AnfrageAsync("exec", true, s => s.Text(befehl), abbruch);

    /// <summary>Bittet um eine interaktive Shell ("shell"; RFC 4254, Abschnitt 6.5).</summary>
    public Task<bool> StarteShellAsync(CancellationToken abbruch)
        => AnfrageAsync("shell", true, null, abbruch);

    /// <summary>Bittet um ein Subsystem (RFC 4254, Abschnitt 6.5), etwa <c>"sftp"</c>.</summary>
    public Task<bool> StarteSubsystemAsync(string name, CancellationToken abbruch)
        => AnfrageAsync("subsystem", true, s => s.Text(name), abbruch);

    /// <summary>Fordert ein Terminal an; fehlende <paramref name="modi"/> werden zu <see cref="TerminalModi.Vorgabe(bool, bool)"/>.</summary>
    public Task<bool> FordereTerminalAnAsync(
        string terminal, int spalten, int zeilen, int breitePixel, int hoehePixel,
        byte[]? modi, CancellationToken abbruch)
        => AnfrageAsync("pty-req", true, s =>
        {
            s.Text(terminal);
            s.Zahl32((uint)spalten);
            s.Zahl32((uint)zeilen);
            s.Zahl32((uint)breitePixel);
            s.Zahl32((uint)hoehePixel);
            s.Text(modi ?? TerminalModi.Vorgabe());
        }, abbruch);

    /// <summary>Meldet eine neue Terminalgröße (RFC 4254, Abschnitt 6.7); ohne Antwort.</summary>
    public Task FenstergroesseAsync(int spalten, int zeilen, int breitePixel, int hoehePixel,
        CancellationToken abbruch)
        => AnfrageAsync("window-change", false, s =>
        {
            s.Zahl32((uint)spalten);
            s.Zahl32((uint)zeilen);
            s.Zahl32((uint)breitePixel);
            s.Zahl32((uint)hoehePixel);
        }, abbruch);

    /// <summary>Setzt eine Umgebungsvariable für den Prozess des Kanals (RFC 4254, Abschnitt 6.4); Erfolg laut der <c>SSH_MSG_CHANNEL_SUCCESS</c>-Antwort.</summary>
    public Task<bool> SetzeUmgebungAsync(string name, string wert, CancellationToken abbruch)
        => AnfrageAsync("env", true, s =>
        {
            s.Text(name);
            s.Text(wert);
        }, abbruch);

    /// <summary>Schickt einen Signalnamen wie "KILL" (RFC 4254, Abschnitt 6.9); ohne Antwort.</summary>
    public Task SendeSignalAsync(string signal, CancellationToken abbruch)
        => AnfrageAsync("signal", false, s => s.Text(signal), abbruch);

    /// <summary>Meldet einen Break <paramref name="millisekunden"/> lang (RFC 4335, Abschnitt 2.1); Erfolg laut der <c>SSH_MSG_CHANNEL_SUCCESS</c>-Antwort.</summary>
    public Task<bool> SendeBreakAsync(int millisekunden, CancellationToken abbruch)
        => AnfrageAsync("break", true, s => s.Zahl32((uint)millisekunden), abbruch);

    /// <summary>
    /// Der höfliche Schlußpunkt: Close schicken, höchstens fünf Sekunden auf die Antwort warten
    /// und den Kanal aus der Tabelle nehmen. Fehler beim Schließen werden bewußt geschluckt.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await SchliesseAsync(frist.Token).ConfigureAwait(false);
            // The five seconds cover both the send and the wait for the peer's CLOSE.
            await Geschlossen.WaitAsync(frist.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (RemoteException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            // The channel is removed from the table even if closing failed or timed out.
            _verbindung.Entferne(this, endgueltig: true);
        }
    }

    /// <summary>Schickt CLOSE (RFC 4254, Abschnitt 5.3), falls noch nicht geschehen.</summary>
    public async Task SchliesseAsync(CancellationToken abbruch)
    {
        bool senden;
        lock (_sperre)
        {
            // uint.MaxValue stands for a remote id that was never assigned, so no CLOSE is sent
            // for a channel that was never confirmed.
            senden = !_closeGesendet && EntfernteId != uint.MaxValue;
            // The flag is set even when nothing is sent, so PruefeGeschlossen can still finish the
            // channel.
            _closeGesendet = true;
        }
        // A dead transport cannot carry the CLOSE, but the local state is still brought to an end.
        if (senden && !_verbindung.Transport.IstGetrennt)
            await _verbindung.SendeKanalNachrichtAsync(SshVerbindung.ChannelClose, EntfernteId, null, abbruch).ConfigureAwait(false); // MSG_CHANNEL_CLOSE (RFC 4254, Abschnitt 5.3)
        PruefeGeschlossen();
    }

    internal void Bestaetige(uint entfernt, uint fenster, uint maxPaket)
    {
        EntfernteId = entfernt;
        // The peer's maximum packet is clamped to 1 .. 256 KiB; SendeAsync caps it again at its
        // buffer size.
        MaxPaketGegenstelle = (int)Math.Clamp(maxPaket, 1u, 256u * 1024u);
        lock (_sperre)
        {
            _fensterGegenstelle = fenster;
        }
    }

    internal ValueTask<int> LiesAsync(bool fehler, Memory<byte> ziel, CancellationToken abbruch)
        => (fehler ? _fehlerAusgabe : _ausgabe).LiesAsync(ziel, abbruch);

    internal void DatenEmpfangen(ReadOnlySpan<byte> daten, bool fehler)
    {
        // Data after EOF or CLOSE breaks the protocol and is reported as such, not dropped
        // quietly.
        if (_closeEmpfangen || EofEmpfangen)
            throw new ProtokollException("Kanaldaten nach EOF oder CLOSE."); // RFC 4254, Abschnitt 5.2
        (fehler ? _fehlerAusgabe : _ausgabe).Schreibe(daten);
    }

    /// <summary>Addiert ein WINDOW_ADJUST zum Sendefenster.</summary>
    internal void FensterErweitert(uint mehr)
    {
        TaskCompletionSource? warter;
        lock (_sperre)
        {
            // The window is kept as a long, so the sum cannot overflow before it is capped at
            // 2^32-1.
            _fensterGegenstelle = Math.Min(uint.MaxValue, _fensterGegenstelle + mehr); // RFC 4254, Abschnitt 5.2: „MUST NOT be larger than 2^32-1" — still kappen statt überlaufen.
            warter = _fensterWarter;   // unter der Sperre prüfen, sonst geht ein neues Loch verloren
            _fensterWarter = null;
        }
        warter?.TrySetResult();
    }

    internal void EofErhalten()
    {
        EofEmpfangen = true;
        _ausgabe.Beende(null);
        _fehlerAusgabe.Beende(null);
    }

    internal void CloseErhalten()
    {
        TaskCompletionSource? warter;
        TaskCompletionSource<bool>[] antwort;
        // The queue and the waiter are taken under the lock and completed after it, so
        // continuations never run while it is held.
        lock (_sperre)
        {
            _closeEmpfangen = true;
            warter = _fensterWarter;
            _fensterWarter = null;
            int i = 0;
            antwort = new TaskCompletionSource<bool>[_antworten.Count];
            foreach (var a in _antworten)
                antwort[i++] = a;
            _antworten.Clear();
        }
        warter?.TrySetResult(); // ein wartender SendeAsync soll „Kanal ist zu" sehen statt ewig auf das Fenster zu hoffen
        foreach (var a in antwort)
            a.TrySetResult(false);
        _ausgabe.Beende(null);
        _fehlerAusgabe.Beende(null);
        _exitStatus.TrySetResult(null);
        // The returned task is discarded; SchliesseAsync still marks the channel closed if the
        // reply cannot be sent.
        _ = SchliesseAsync(CancellationToken.None); // das CLOSE beantworten (RFC 4254, Abschnitt 5.3)
    }

    internal void Abgebrochen(Exception fehler)
    {
        // Both flags are set outside the lock; the waiters are released afterwards, and they see
        // the closed state when they check under the lock.
        _closeEmpfangen = true;
        _closeGesendet = true;
        _ausgabe.Beende(fehler);
        _fehlerAusgabe.Beende(fehler);
        _exitStatus.TrySetResult(null);

        TaskCompletionSource? warter;
        TaskCompletionSource<bool>[] antwort;
        lock (_sperre)
        {
            warter = _fensterWarter;
            _fensterWarter = null;
            int i = 0;
            antwort = new TaskCompletionSource<bool>[_antworten.Count];
            foreach (var a in _antworten)
                antwort[i++] = a;
            _antworten.Clear();
        }
        warter?.TrySetResult();
        foreach (var a in antwort)
            a.TrySetResult(false);

        // Geschlossen is completed here directly, because no CLOSE exchange can take place any
        // more.
        _geschlossen.TrySetResult();
    }

    internal void AntwortErhalten(bool erfolg)
    {
        TaskCompletionSource<bool> antwort;
        lock (_sperre)
        {
            // Replies are matched in order (FIFO), so the oldest open request receives this
            // answer.
            if (!_antworten.TryDequeue(out antwort!))
                throw new ProtokollException("Antwort auf eine Kanalanfrage, die nicht gestellt wurde."); // RFC 4254, Abschnitt 5.4
        }
        antwort.TrySetResult(erfolg);
    }

    internal bool AnfrageErhalten(string name, ReadOnlyMemory<byte> daten)
    {
        var leser = new SshLeser(daten.Span);
        switch (name)
        {
            case "exit-status": // RFC 4254, Abschnitt 6.10
                // The uint is cast to int, so a status above int.MaxValue comes out negative. Only
                // the first of exit-status or exit-signal sets the result.
                _exitStatus.TrySetResult((int)leser.Zahl32());
                return true;
            case "exit-signal": // RFC 4254, Abschnitt 6.10: Signalname, Kernabbild?, Fehlertext, Sprache
                // Only the signal name is read; the other fields stay unparsed.
                ExitSignal = SshAnmeldung.Bereinige(leser.TextAscii(), 64, false);
                _exitStatus.TrySetResult(null);
                return true;
            default:
                return AnfrageEmpfangen?.Invoke(name, daten) ?? false;
        }
    }

    private void PruefeGeschlossen()
    {
        if (_closeEmpfangen && _closeGesendet)
        {
            _geschlossen.TrySetResult();
            _verbindung.Entferne(this, endgueltig: false);
        }
    }

    private async ValueTask<int> WarteAufFensterAsync(int gewuenscht, CancellationToken abbruch)
    {
        while (true)
        {
            Task warten;
            lock (_sperre)
            {
                if (_closeEmpfangen)
                    throw new SshGetrenntException("Die Gegenstelle hat den Kanal geschlossen.");
                // Part of a window is used as soon as it is greater than zero, so a small window
                // splits a packet rather than stalling until the full amount is free.
                if (_fensterGegenstelle > 0)
                {
                    int geschickt = (int)Math.Min(gewuenscht, _fensterGegenstelle);
                    _fensterGegenstelle -= geschickt;
                    return geschickt;
                }
                // unter der Sperre anlegen: ein WINDOW_ADJUST unterbricht zwischen
                // Prüfung und Anlegen nicht, unser Warter geht also nicht verloren
                _fensterWarter ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                warten = _fensterWarter.Task;
            }
            // The loop checks again after waking, because another sender or a CLOSE may have
            // changed the window in the meantime.
            await warten.WaitAsync(abbruch).ConfigureAwait(false);
        }
    }

    /// <summary>Meldet der Gegenstelle Platz frei, wenn der Verbraucher die Hälfte des Fensters verbraucht hat.</summary>
    private void Verbraucht(int anzahl)
    {
        int zuMelden;
        lock (_sperre)
        {
            _verbrauchtSeitAnpassung += anzahl;
            // A WINDOW_ADJUST goes out only once half the own window has been read. With a 2 MiB
            // window, for example, reads add up until 1 MiB, and then exactly that total is
            // reported and the counter is reset. No adjust is sent once either side has closed.
            if (_verbrauchtSeitAnpassung < EigenesFenster / 2 || _closeEmpfangen || _closeGesendet)
                return;
            zuMelden = _verbrauchtSeitAnpassung;
            _verbrauchtSeitAnpassung = 0;
        }
        var daten = new SshSchreiber(16);
        daten.Byte(SshVerbindung.ChannelWindowAdjust); // MSG_CHANNEL_WINDOW_ADJUST (RFC 4254, Abschnitt 5.2)
        daten.Zahl32(EntfernteId);
        daten.Zahl32((uint)zuMelden);
        // This runs in the reader's callback, so the send is not awaited and any failure is left
        // to SendeStillAsync.
        _verbindung.SendeStillAsync(daten.Inhalt.ToArray());
    }

    /// <summary>Der Datenstrom eines Kanals.</summary>
    private sealed class KanalStream(SshKanal kanal, bool fehler) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count), default).AsTask().GetAwaiter().GetResult();
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => kanal.LiesAsync(fehler, buffer, cancellationToken);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Write(byte[] buffer, int offset, int count)
            => WriteAsync(buffer.AsMemory(offset, count), default).AsTask().GetAwaiter().GetResult();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
            => kanal.SendeAsync(buffer, cancellationToken);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Flush() { }
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
