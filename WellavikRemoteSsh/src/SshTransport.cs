using System.Net.Sockets;
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Die SSH-Transportschicht auf einem beliebigen Strom, vom Versionsaustausch bis vor die Authentifizierung.
/// Sie hält Sitzungskennung, Hostschlüssel und ausgehandelte Algorithmen vor und kann neu
/// verschlüsseln. Sichtbare Schnittstelle ist der Nachrichtenkanal
/// <see cref="ISshAnmeldeTransport"/>; was sie darüber ausgibt, sind Nachrichten oberhalb der Transportschicht.
/// </summary>
public sealed class SshTransport : IAsyncDisposable, IDisposable, ISshAnmeldeTransport
{
    private readonly Stream _stream;
    private readonly SshTransportOptionen _optionen;
    private readonly Paketschicht _paket;
    private readonly IMitschnitt _mitschnitt;
    private readonly bool _mitschnittGehoertMir;

    private readonly SemaphoreSlim _sendeSperre = new(1, 1);
    private readonly List<byte[]> _warteschlange = [];

    private SshVersion? _server;
    private byte[]? _sitzungsId;
    private KexInit? _eigeneKexInit;
    private bool _kexLaeuft;
    private bool _strictKex;
    private bool _ersterKex = true;
    private long _gesendetSeitKex;
    private long _empfangenSeitKex;
    private System.Diagnostics.Stopwatch _seitKex = System.Diagnostics.Stopwatch.StartNew();
    private OeffentlicherSchluessel? _hostSchluessel;
    private Aushandlungsergebnis? _ergebnis;
    private bool _kompressionWartet;
    private bool _angemeldet;
    private bool _neuverschluesselnGewuenscht;
    private bool _getrennt;
    private bool _verworfen;

    private SshTransport(Stream stream, SshTransportOptionen optionen)
    {
        _stream = stream;
        _optionen = optionen;
        _mitschnitt = optionen.Mitschnitt ?? KeinMitschnitt.Instanz;
        _mitschnittGehoertMir = optionen.MitschnittGehoertMir;
        _paket = new Paketschicht(stream, optionen.Mitschnitt, Paketschicht.VorgabeMaxPaket);
    }

    /// <summary>Die Kennung des Servers aus dem Versionsaustausch.</summary>
    public SshVersion ServerVersion => _server ?? throw new InvalidOperationException("Noch nicht verbunden.");

    /// <summary>Die Sitzungskennung aus dem ersten Schlüsseltausch, unverändert auch nach späteren Neuverschlüsselungen.</summary>
    public ReadOnlySpan<byte> SitzungsId => _sitzungsId ?? throw new InvalidOperationException("Noch kein Schlüsseltausch.");

    /// <summary>Der nach dem Schlüsseltausch geprüfte Hostschlüssel.</summary>
    public OeffentlicherSchluessel HostSchluessel =>
        _hostSchluessel ?? throw new InvalidOperationException("Noch kein Schlüsseltausch.");

    /// <summary>Die beim zuletzt abgeschlossenen Schlüsseltausch vereinbarten Algorithmen.</summary>
    public Aushandlungsergebnis Algorithmen =>
        _ergebnis ?? throw new InvalidOperationException("Noch kein Schlüsseltausch.");

    /// <summary>Die Signatur-Algorithmen, die der Server nach RFC 8308 angeboten hat; <c>null</c>, solange er keine gemeldet hat.</summary>
    public IReadOnlyList<string>? ServerSignaturalgorithmen { get; private set; }

    /// <summary>Die vom Server per SSH_MSG_EXT_INFO gemeldeten Erweiterungen.</summary>
    public IReadOnlyDictionary<string, byte[]> Erweiterungen { get; private set; } = new Dictionary<string, byte[]>();

    /// <summary>Wie viele Schlüsseltausche bisher abgeschlossen wurden.</summary>
    public int AnzahlSchluesseltausche { get; private set; }

    /// <summary>Ob die Verbindung beendet ist.</summary>
    public bool IstGetrennt => _getrennt;

    /// <summary>
    /// Führt die Transportschicht auf einem bereits verbundenen Strom aus: wechselt die Kennungen,
    /// handelt den ersten Schlüsseltausch aus und prüft den Hostschlüssel. Danach liegt die
    /// verschlüsselte Verbindung vor, noch ohne Anmeldung.
    /// </summary>
    public static async Task<SshTransport> VerbindeAsync(Stream stream, SshTransportOptionen optionen, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(optionen);

        var transport = new SshTransport(stream, optionen);
        try
        {
            var eigene = System.Text.Encoding.ASCII.GetBytes(Versionsaustausch.EigeneKennung + "\r\n");
            await stream.WriteAsync(eigene, abbruch).ConfigureAwait(false);
            await stream.FlushAsync(abbruch).ConfigureAwait(false);
            transport._server = await Versionsaustausch.LiesAsync(stream, abbruch).ConfigureAwait(false);
            transport.Melde("Server: " + transport._server.Kennung);

            await transport.StarteKexAsync(abbruch).ConfigureAwait(false);
            // Loops until FuehreKexAsync has finished one exchange; before that only KEXINIT,
            // DISCONNECT, IGNORE and DEBUG are accepted.
            while (transport.AnzahlSchluesseltausche == 0)
            {
                var nachricht = await transport._paket.EmpfangeAsync(abbruch).ConfigureAwait(false);
                if (nachricht.IsEmpty)
                    throw new ProtokollException("Leere SSH-Nachricht.");
                var typ = nachricht.Span[0];
                if (typ == SshNachricht.KexInit)
                    await transport.FuehreKexAsync(KexInit.Lies(nachricht.Span), abbruch).ConfigureAwait(false);
                else if (typ == SshNachricht.Disconnect)
                    throw LiesDisconnect(nachricht.Span);
                else if (typ is not (SshNachricht.Ignore or SshNachricht.Debug))
                    throw new ProtokollException($"Unerwartete Nachricht {typ} vor dem ersten Schlüsseltausch.");
            }
            return transport;
        }
        catch (ProtokollException ex)
        {
            // On a protocol error the server first gets a DISCONNECT, limited to two seconds, then
            // the stream is released; other exceptions skip the polite disconnect.
            await transport.TrenneStillAsync(TrennGrund.Protokollfehler, ex.Message, CancellationToken.None).ConfigureAwait(false);
            transport.Dispose();
            throw;
        }
        catch
        {
            transport.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public async ValueTask SendeAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch)
    {
        ObjectDisposedException.ThrowIf(_verworfen, this);
        if (_getrennt)
            throw new SshGetrenntException("Die SSH-Verbindung ist beendet.");

        var fruehNeuverschluesseln = false;
        await _sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            if (_kexLaeuft)
            {
                // Während eines laufenden Schlüsseltauschs dürfen keine Anwendungsdaten mehr unter dem
                // alten Schlüssel gehen; sie warten bis zum SSH_MSG_NEWKEYS.
                _warteschlange.Add(nutzlast.ToArray());
                return;
            }
            await SendeUnterSperreAsync(nutzlast, abbruch).ConfigureAwait(false);
            // Checked after the send and acted on only after the lock is released, because
            // StarteKexAsync takes the same SemaphoreSlim and would otherwise wait on itself.
            fruehNeuverschluesseln = NeuverschluesselnFaellig();
        }
        finally
        {
            _sendeSperre.Release();
        }
        if (fruehNeuverschluesseln)
            await StarteKexAsync(abbruch).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(CancellationToken abbruch)
    {
        ObjectDisposedException.ThrowIf(_verworfen, this);
        try
        {
            while (true)
            {
                var nachricht = await _paket.EmpfangeAsync(abbruch).ConfigureAwait(false);
                if (nachricht.IsEmpty)
                    throw new ProtokollException("Leere SSH-Nachricht.");
                // Counts payload bytes of every message, including IGNORE and DEBUG, toward the
                // byte threshold for re-keying.
                _empfangenSeitKex += nachricht.Length;
                var typ = nachricht.Span[0];

                switch (typ)
                {
                    case SshNachricht.Disconnect:
                        _getrennt = true;
                        throw LiesDisconnect(nachricht.Span);
                    case SshNachricht.Ignore:
                    case SshNachricht.Unimplemented:
                    case SshNachricht.Debug:
                        continue;
                    case SshNachricht.ServiceRequest:
                    case SshNachricht.ServiceAccept:
                        break;
                    case SshNachricht.ExtInfo:
                        LiesExtInfo(nachricht.Span);
                        continue;
                    case SshNachricht.KexInit:
                        await FuehreKexAsync(KexInit.Lies(nachricht.Span), abbruch).ConfigureAwait(false);
                        continue;
                    default:
                        // Nachrichten des Schlüsseltauschs selbst, also 21 bis 49, dürfen außerhalb eines
                        // Tauschs nicht mehr auftreten.
                        if (typ is >= SshNachricht.NewKeys and < 50)
                            throw new ProtokollException($"Unerwartete Nachricht {typ} des Schlüsseltauschs.");
                        break;
                }

                // Alle anderen Nachrichten gibt der Aufrufer aus; vorher wird eine eventuell fällige
                // Neuverschlüsselung angestoßen, deren Nachrichten erst dann an der Reihe sind.
                if (NeuverschluesselnFaellig())
                    await StarteKexAsync(abbruch).ConfigureAwait(false);
                return nachricht;
            }
        }
        catch (ProtokollException ex)
        {
            await TrenneStillAsync(TrennGrund.Protokollfehler, ex.Message, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (IOException ex)
        {
            _getrennt = true;
            throw new SshGetrenntException("Die SSH-Verbindung ist abgebrochen.", ex);
        }
    }

    /// <summary>Sendet eine SSH_MSG_UNIMPLEMENTED für die zuletzt empfangene Paketsequenznummer.</summary>
    public ValueTask SendeUnimplementedAsync(CancellationToken abbruch)
    {
        var schreiber = new SshSchreiber(8);
        schreiber.Byte(SshNachricht.Unimplemented);
        // The counter was already advanced for the last packet, so minus one names that packet;
        // with a count of 0 the uint wraps to 4294967295.
        schreiber.Zahl32(_paket.EmpfangsSequenz - 1u);
        return SendeAsync(schreiber.Inhalt.ToArray(), abbruch);
    }

    /// <summary>Sendet eine SSH_MSG_IGNORE, zum Beispiel gegen Traffic-Analyse.</summary>
    public ValueTask SendeIgnoreAsync(CancellationToken abbruch)
    {
        var schreiber = new SshSchreiber(8);
        schreiber.Byte(SshNachricht.Ignore);
        schreiber.Text([]);
        return SendeAsync(schreiber.Inhalt.ToArray(), abbruch);
    }

    /// <summary>
    /// Stößt einen erneuten Schlüsseltausch an. Vor abgeschlossener Anmeldung wird er nur vorgemerkt
    /// und beim nächsten Paket danach ausgelöst.
    /// </summary>
    public Task NeuverschluesselnAsync(CancellationToken abbruch)
    {
        // Before login the request is only recorded; NeuverschluesselnFaellig ignores it until
        // _angemeldet is set.
        if (!_angemeldet)
        {
            // Während der Anmeldung wird der Tausch nur vorgemerkt.
            _neuverschluesselnGewuenscht = true;
            return Task.CompletedTask;
        }
        return StarteKexAsync(abbruch);
    }

    /// <summary>
    /// Die aufrufende Anmeldung ist erfolgreich: schaltet die verzögerte Kompression zlib@openssh.com ein,
    /// sofern sie ausgehandelt ist.
    /// </summary>
    public void AnmeldungErfolgreich()
    {
        _angemeldet = true;
        if (_kompressionWartet)
        {
            _kompressionWartet = false;
            _paket.SchalteKompressionEin(
                _ergebnis!.KompressionClientServer == "zlib@openssh.com",
                _ergebnis.KompressionServerClient == "zlib@openssh.com");
            Melde("Kompression eingeschaltet.");
        }
    }

    /// <inheritdoc />
    public async Task TrenneAsync(TrennGrund grund, string text, CancellationToken abbruch)
    {
        if (_getrennt)
            return;
        var schreiber = new SshSchreiber(64);
        schreiber.Byte(SshNachricht.Disconnect);
        schreiber.Zahl32((uint)grund);
        schreiber.Text(text);
        schreiber.Text(""); // Sprache
        await _sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            // Marked disconnected before sending, so a second TrenneAsync returns early and
            // SendeAsync refuses new data.
            _getrennt = true;
            await SendeUnterSperreAsync(schreiber.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
            await _stream.FlushAsync(abbruch).ConfigureAwait(false);
        }
        finally
        {
            _sendeSperre.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_verworfen)
            return;
        _verworfen = true;
        _getrennt = true;
        if (_mitschnittGehoertMir && _mitschnitt is IDisposable aufraeumer)
            aufraeumer.Dispose();
        _paket.Dispose();
        _stream.Dispose();
        _sendeSperre.Dispose();
        // The session id is zeroed because the derivation of every later key used it.
        if (_sitzungsId is not null)
            CryptographicOperations.ZeroMemory(_sitzungsId);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (!_verworfen && !_getrennt)
        {
            // The disconnect is skipped after Dispose or an earlier disconnect, and its send is
            // bounded to two seconds.
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await TrenneStillAsync(TrennGrund.VomBenutzer, "Benutzer hat getrennt", frist.Token)
                .ConfigureAwait(false);
        }
        Dispose();
    }

    /// <summary>Versucht höflich zu trennen, ohne bei einem bereits gestörten Strom zu werfen.</summary>
    private async Task TrenneStillAsync(TrennGrund grund, string text, CancellationToken abbruch = default)
    {
        try
        {
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            frist.CancelAfter(TimeSpan.FromSeconds(2));
            await TrenneAsync(grund, text, frist.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            _getrennt = true;
        }
    }

    // --- Neuverschlüsselung ---

    /// <summary>
    /// Ob ein Schwellwert erreicht und damit ein erneuter Schlüsseltausch fällig ist. Erst nach einem
    /// abgeschlossenen Schlüsseltausch und nach der Anmeldung, der Tausch darf die Anmeldung nicht laufend unterbrechen.
    /// </summary>
    private bool NeuverschluesselnFaellig() =>
        !_kexLaeuft && AnzahlSchluesseltausche > 0 && _angemeldet
        && (_neuverschluesselnGewuenscht || _gesendetSeitKex >= _optionen.NeuverschluesselnNachBytes
            || _empfangenSeitKex >= _optionen.NeuverschluesselnNachBytes || _seitKex.Elapsed >= _optionen.NeuverschluesselnNachZeit);

    /// <summary>Sendet unter der Sendesperre; zählt die gesendeten Bytes mit.</summary>
    private async ValueTask SendeUnterSperreAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch)
    {
        await _paket.SendeAsync(nutzlast, abbruch).ConfigureAwait(false);
        // Counted after the send succeeded; a failed send adds nothing.
        _gesendetSeitKex += nutzlast.Length;
    }

    // --- Schlüsseltausch ---

    /// <summary>Startet einen erneuten Schlüsseltausch, falls nicht bereits einer läuft.</summary>
    private async Task StarteKexAsync(CancellationToken abbruch)
    {
        await _sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            if (_kexLaeuft)
                return;
            _kexLaeuft = true;
            _neuverschluesselnGewuenscht = false;
            _eigeneKexInit = ErzeugeKexInit();
            await SendeUnterSperreAsync(_eigeneKexInit.Kodiere(), abbruch).ConfigureAwait(false);
        }
        finally
        {
            _sendeSperre.Release();
        }
    }

    /// <summary>Baut die eigene Algorithmenliste aus den Optionen.</summary>
    private KexInit ErzeugeKexInit()
    {
        var kex = new List<string>(_optionen.Kex);
        if (_ersterKex)
        {
            // These pseudo-algorithms go only into the first KEXINIT, so Aushandlung.Waehle sees
            // them only when _ersterKex is true, and _strictKex is fixed once from that first
            // result.
            kex.Add(Aushandlung.ExtInfoClient);   // RFC 8308: der Server darf EXT_INFO senden.
            kex.Add(Aushandlung.StrictKexClient); // OpenSSH: Strict KEX, nur im ersten Tausch
        }
        IReadOnlyList<string> komp = _optionen.Kompression ? ["zlib@openssh.com", "none"] : ["none"];
        return new KexInit
        {
            Kex = kex,
            HostSchluessel = _optionen.HostSchluessel,
            ChiffreClientServer = _optionen.Chiffren,
            ChiffreServerClient = _optionen.Chiffren,
            MacClientServer = _optionen.Macs,
            MacServerClient = _optionen.Macs,
            KompressionClientServer = komp,
            KompressionServerClient = komp,
        };
    }

    /// <summary>Handelt den Schlüsseltausch nach KEXINIT des Servers aus, prüft den Hostschlüssel und schaltet ein.</summary>
    private async Task FuehreKexAsync(KexInit server, CancellationToken abbruch)
    {
        if (!_kexLaeuft)
            await StarteKexAsync(abbruch).ConfigureAwait(false);
        // Set by StarteKexAsync either just now or earlier when this side began the re-key, so it
        // is never null here.
        var eigene = _eigeneKexInit!;

        var ergebnis = Aushandlung.Waehle(eigene, server, _ersterKex);
        if (_ersterKex)
            _strictKex = ergebnis.StrictKex;
        Melde($"Schlüsseltausch {ergebnis.Kex}, Hostschlüssel {ergebnis.HostSchluessel}, " +
              $"Chiffre {ergebnis.ChiffreClientServer}/{ergebnis.ChiffreServerClient}{(_strictKex ? ", Strict KEX" : "")}");

        var kanal = new KexKanal(this);

        if (server.ErstesKexPaketFolgt)
        {
            // Hat der Server falsch geraten, ist sein vorab gesendetes Paket zu verwerfen
            // (RFC 4253, Kapitel 7.1).
            if (server.Kex.Count == 0 || eigene.Kex[0] != server.Kex[0]
                || server.HostSchluessel.Count == 0 || eigene.HostSchluessel[0] != server.HostSchluessel[0])
            {
                await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
            }
        }

        var eingaben = new KexEingaben(Versionsaustausch.EigeneKennung, _server!.Kennung, eigene.Roh, server.Roh);
        var kex = await Schluesseltausch.FuehreAusAsync(ergebnis.Kex, kanal, eingaben, abbruch).ConfigureAwait(false);
        try
        {
            await PruefeHostAsync(ergebnis.HostSchluessel, kex, abbruch).ConfigureAwait(false);
            // Only the first exchange sets the session id; later re-keys keep it, and Leite passes
            // it to every key derivation.
            _sitzungsId ??= kex.H.ToArray();

            var (sende, empfang) = LeiteChiffrenAb(ergebnis, kex);
            await _sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
            try
            {
                // NEWKEYS itself must still go under the old send cipher; the new one is set only
                // after it, so swapping these two steps would make the server unable to read it.
                await SendeUnterSperreAsync(new byte[] { SshNachricht.NewKeys }, abbruch).ConfigureAwait(false);
                _paket.SetzeSendeChiffre(sende);
                // Mit Strict KEX beginnt die Zählung nach jedem NEWKEYS von vorn.
                if (_strictKex)
                    _paket.SetzeSendeSequenzZurueck();
            }
            finally
            {
                _sendeSperre.Release();
            }

            // The receive cipher changes only after the server's NEWKEYS has been read under the
            // old one; any other reply here fails, and the unused receive cipher is released
            // first.
            ReadOnlyMemory<byte> antwort = await kanal.EmpfangeAsync(abbruch).ConfigureAwait(false);
            if (antwort.Length != 1 || antwort.Span[0] != SshNachricht.NewKeys)
            {
                empfang.Dispose();
                throw new ProtokollException("Erwartet war SSH_MSG_NEWKEYS.");
            }
            _paket.SetzeEmpfangsChiffre(empfang);
            if (_strictKex)
                _paket.SetzeEmpfangsSequenzZurueck();

            // Delayed zlib stays off until AnmeldungErfolgreich; if compression is already on from
            // an earlier exchange, no second switch-on is scheduled.
            _kompressionWartet = !_paket.KompressionAktiv
                && (ergebnis.KompressionClientServer == "zlib@openssh.com"
                    || ergebnis.KompressionServerClient == "zlib@openssh.com");
            _ergebnis = ergebnis;
            _ersterKex = false;
            AnzahlSchluesseltausche++;
            _gesendetSeitKex = 0;
            _empfangenSeitKex = 0;
            _seitKex = System.Diagnostics.Stopwatch.StartNew();
        }
        finally
        {
            // KMpint is zeroed even when the host check or NEWKEYS fails; the session id is kept
            // as a copy so zeroing here does not touch it.
            CryptographicOperations.ZeroMemory(kex.KMpint);
        }

        // Erst jetzt ist der laufende Schlüsseltausch beendet, und die Anwendungsdaten, die während
        // seines Verlaufs anfielen, gehen unter dem neuen Schlüssel.
        await _sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            // The flag is cleared under the same lock that drains the queue, so a SendeAsync
            // waiting on the lock either queued before this point or sends directly after it,
            // keeping the order.
            _kexLaeuft = false;
            foreach (var gepuffert in _warteschlange)
                await SendeUnterSperreAsync(gepuffert, abbruch).ConfigureAwait(false);
            _warteschlange.Clear();
        }
        finally
        {
            _sendeSperre.Release();
        }
    }

    /// <summary>Prüft den vom Server angebotenen Hostschlüssel und seine Signatur über die Sitzungskennung.</summary>
    private async Task PruefeHostAsync(string algorithmus, KexErgebnis kex, CancellationToken abbruch)
    {
        var schluessel = OeffentlicherSchluessel.Lies(kex.HostSchluesselBlob);
        if (schluessel.Typ != SshAlgorithmen.TypZu(algorithmus))
            throw new HostschluesselException($"Hostschlüssel vom Typ {schluessel.Typ} passt nicht zum ausgehandelten {algorithmus}.");
        if (!schluessel.PruefeSignatur(kex.H, kex.Signatur, SshAlgorithmen.SignaturZu(algorithmus)))
            throw new HostschluesselException("Die Signatur des Servers über den Schlüsseltausch ist ungültig.");

        if (_hostSchluessel is not null)
        {
            // On re-key the host key must match the first one exactly, and the callback is not
            // asked again.
            if (!_hostSchluessel.IstGleich(schluessel))
                throw new HostschluesselException("Der Server hat beim erneuten Schlüsseltausch einen anderen Hostschlüssel gezeigt.");
            return;
        }

        // Without a callback every host key is refused.
        if (_optionen.PruefeHostschluessel is null
            || !await _optionen.PruefeHostschluessel(
                    new HostschluesselPruefung(_optionen.Host, _optionen.Port, schluessel, algorithmus), abbruch)
                .ConfigureAwait(false))
        {
            await TrenneStillAsync(TrennGrund.HostschluesselNichtPruefbar, "Hostschlüssel abgelehnt", abbruch)
                .ConfigureAwait(false);
            throw new HostschluesselException($"Hostschlüssel {schluessel.FingerabdruckSha256} wurde nicht angenommen.");
        }
        _hostSchluessel = schluessel;
        Melde($"Hostschlüssel {schluessel.Typ} {schluessel.FingerabdruckSha256}");
    }

    /// <summary>Leitet die sechs Schlüsselgrößen ab und baut daraus die beiden Paketchiffren (RFC 4253, Kapitel 7.2).</summary>
    private (IPaketChiffre senden, IPaketChiffre empfangen) LeiteChiffrenAb(Aushandlungsergebnis ergebnis, KexErgebnis kex)
    {
        var sendeLaengen = PaketChiffren.Laengen(ergebnis.ChiffreClientServer, ergebnis.MacClientServer);
        var empfangsLaengen = PaketChiffren.Laengen(ergebnis.ChiffreServerClient, ergebnis.MacServerClient);
        var geheimnisse = new byte[6][];
        try
        {
            // Letters A to F follow RFC 4253: A, C, E for client to server, B, D, F for server to
            // client; a length of 0 gives an empty field.
            geheimnisse[0] = Leite(kex, (byte)'A', sendeLaengen.Iv);
            geheimnisse[1] = Leite(kex, (byte)'B', empfangsLaengen.Iv);
            geheimnisse[2] = Leite(kex, (byte)'C', sendeLaengen.Schluessel);
            geheimnisse[3] = Leite(kex, (byte)'D', empfangsLaengen.Schluessel);
            geheimnisse[4] = Leite(kex, (byte)'E', sendeLaengen.Mac);
            geheimnisse[5] = Leite(kex, (byte)'F', empfangsLaengen.Mac);
            var sende = PaketChiffren.Erzeuge(ergebnis.ChiffreClientServer, ergebnis.MacClientServer, geheimnisse[2], geheimnisse[0], geheimnisse[4]);
            var empfang = PaketChiffren.Erzeuge(ergebnis.ChiffreServerClient, ergebnis.MacServerClient, geheimnisse[3], geheimnisse[1], geheimnisse[5]);
            return (sende, empfang);
        }
        finally
        {
            // The derived bytes are zeroed once PaketChiffren.Erzeuge has used them, also when it
            // throws.
            foreach (var geheim in geheimnisse)
            {
                if (geheim is not null)
                    CryptographicOperations.ZeroMemory(geheim);
            }
        }
    }

    /// <summary>Leitet eine Schlüsselgröße der gegebenen Länge ab; die Länge null ergibt ein leeres Feld.</summary>
    private byte[] Leite(KexErgebnis kex, byte buchstabe, int laenge)
    {
        if (laenge == 0)
            return [];
        var ergebnis = new byte[laenge];
        Schluesselableitung.Ableite(kex.Hash, kex.KMpint, kex.H, buchstabe, _sitzungsId!, ergebnis);
        return ergebnis;
    }

    // --- Einzelne Nachrichten ---

    /// <summary>Verarbeitet SSH_MSG_EXT_INFO aus RFC 8308: gesammelt werden vor allem die server-sig-algs.</summary>
    private void LiesExtInfo(ReadOnlySpan<byte> nachricht)
    {
        var leser = new SshLeser(nachricht);
        leser.Byte();
        var anzahl = leser.Zahl32();
        // Caps a server-given count at 64 before looping over it; server-sig-algs is capped at
        // 1024 names.
        if (anzahl > 64)
            throw new ProtokollException("SSH_MSG_EXT_INFO mit zu vielen Erweiterungen.");
        var neu = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        for (var i = 0u; i < anzahl; i++)
        {
            var name = leser.TextAscii();
            var wert = leser.Text();
            neu[name] = wert.ToArray();
            if (name == "server-sig-algs")
            {
                var namen = System.Text.Encoding.ASCII.GetString(wert)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (namen.Length > SshLeser.MaxNamen)
                    throw new ProtokollException("server-sig-algs mit zu vielen Namen.");
                ServerSignaturalgorithmen = namen;
            }
        }
        // A later EXT_INFO replaces the whole set of extensions, while ServerSignaturalgorithmen
        // keeps its last value unless server-sig-algs appears again.
        Erweiterungen = neu;
    }

    /// <summary>Baut aus einer SSH_MSG_DISCONNECT-Nachricht die Ausnahme; die Begründung wird gekürzt, Steuerzeichen werden ersetzt.</summary>
    private static SshGetrenntException LiesDisconnect(ReadOnlySpan<byte> nachricht)
    {
        try
        {
            var leser = new SshLeser(nachricht);
            leser.Byte();
            var code = leser.Zahl32();
            // The reason text is cut to 1024 characters and control characters become '?', so a
            // server message cannot inject line breaks into logs.
            var text = new string(leser.TextUtf8().Take(1024).Select(z => char.IsControl(z) ? '?' : z).ToArray());
            return new SshGetrenntException(code, text);
        }
        catch (ProtokollException)
        {
            // A malformed DISCONNECT still ends the connection, reported with code 0.
            return new SshGetrenntException(0u, "(fehlerhafte SSH_MSG_DISCONNECT)");
        }
    }

    private void Melde(string text)
    {
        _optionen.Protokoll?.Invoke(text);
        if (_mitschnitt.IstAktiv)
            _mitschnitt.Schreibe(Richtung.Innen, "ereignis", System.Text.Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Nachrichtenkanal nur für den Schlüsseltausch: die Nachrichten seiner Nummern werden hindurchgereicht,
    /// alle anderen abgewiesen, weil sie zu dieser Zeit einen Protokollfehler bedeuten.
    /// </summary>
    private sealed class KexKanal(SshTransport transport) : IKexKanal
    {
        public async ValueTask SendeAsync(ReadOnlyMemory<byte> nutzlast, CancellationToken abbruch)
        {
            await transport._sendeSperre.WaitAsync(abbruch).ConfigureAwait(false);
            try
            {
                await transport.SendeUnterSperreAsync(nutzlast, abbruch).ConfigureAwait(false);
            }
            finally
            {
                transport._sendeSperre.Release();
            }
        }

        public async ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(CancellationToken abbruch)
        {
            while (true)
            {
                var nachricht = await transport._paket.EmpfangeAsync(abbruch).ConfigureAwait(false);
                if (nachricht.IsEmpty)
                    throw new ProtokollException("Leere SSH-Nachricht.");
                var typ = nachricht.Span[0];
                if (typ == SshNachricht.Disconnect)
                {
                    transport._getrennt = true;
                    throw LiesDisconnect(nachricht.Span);
                }
                if (typ is SshNachricht.Ignore or SshNachricht.Debug or SshNachricht.Unimplemented)
                {
                    // Bei Strict KEX während des ersten Tauschs nicht zugelassen.
                    if (transport._strictKex && transport._ersterKex)
                        throw new ProtokollException($"Strict KEX: Nachricht {typ} während des ersten Schlüsseltauschs.");
                    continue;
                }
                // Zugelassen sind nur die Nummern 21 bis 49: NEWKEYS und die Nachrichten des Verfahrens.
                if (typ < SshNachricht.NewKeys || typ >= 50)
                    throw new ProtokollException($"Nachricht {typ} während des Schlüsseltauschs.");
                return nachricht;
            }
        }
    }
}
