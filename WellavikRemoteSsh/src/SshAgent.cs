/*
 * Implements the client side of the SSH agent protocol over a Unix socket or a Windows named pipe.
 * AgentNachricht frames messages as a four-byte big-endian length followed by the payload.
 * SshAgent connects to the agent and builds each request, such as listing keys, signing, adding or
 * removing keys, as a byte payload. It sends each one through AnfrageAsync, which holds a
 * semaphore across one write and one read so that every reply pairs with its request. Keys from
 * the agent come back as AgentSchluessel signers. Their signing calls go back through the SshAgent
 * that listed them, so they share its connection and lock.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Das SSH-Agent-Protokoll (draft-miller-ssh-agent), Client-Seite.</summary>
public static class AgentNachricht
{
    /// <summary>
    /// Message numbers of the agent protocol; the first byte of every payload is one of these.
    /// </summary>
    public const byte Failure = 5;
    public const byte Success = 6;
    public const byte RequestIdentities = 11;
    public const byte IdentitiesAnswer = 12;
    public const byte SignRequest = 13;
    public const byte SignResponse = 14;
    public const byte AddIdentity = 17;
    public const byte RemoveIdentity = 18;
    public const byte RemoveAllIdentities = 19;
    public const byte Lock = 22;
    public const byte Unlock = 23;
    public const byte AddIdConstrained = 25;
    public const byte Extension = 27;

    /// <summary>
    /// Flag bits for the flags field of a sign request; they choose the RSA hash, and SigniereAsync
    /// sends 0 for any other algorithm.
    /// </summary>
    public const uint RsaSha256 = 0x02;
    public const uint RsaSha512 = 0x04;

    /// <summary>
    /// Upper bound for an incoming payload length (262144 bytes), checked before the buffer is
    /// allocated.
    /// </summary>
    public const int MaxNachricht = 256 * 1024;

    /// <summary>Eine Nachricht (mit ihrer Vierbyte-Länge) lesen</summary>
    /// <remarks>null bei einem sauberen Verbindungsende vor der Länge</remarks>
    public static async Task<byte[]?> LiesAsync(Stream stream,
        CancellationToken abbruch = default)
    {
        // A stream that ends before the first header byte yields null; an end after part of the
        // header or body throws.
        ArgumentNullException.ThrowIfNull(stream);
        var kopf = new byte[4];
        if (!await LiesGenauAsync(stream, kopf, erlaubeEnde: true, abbruch).ConfigureAwait(false))
            return null;
        var laenge = BinaryPrimitives.ReadUInt32BigEndian(kopf);
        // A zero length is refused as well, because every payload needs at least its
        // message-number byte.
        if (laenge > MaxNachricht || laenge == 0)
            throw new ProtokollException($"Agent-Nachricht mit Länge {laenge}.");
        var nachricht = new byte[(int)laenge];
        await LiesGenauAsync(stream, nachricht, erlaubeEnde: false, abbruch)
            .ConfigureAwait(false);
        return nachricht;
    }

    /// <summary>Eine Nachricht schreiben</summary>
    public static async Task SchreibeAsync(Stream stream, ReadOnlyMemory<byte> nachricht,
        CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Header and payload go into one buffer so that they reach the stream in a single write,
        // followed by a flush.
        var puffer = new byte[4 + nachricht.Length];
        BinaryPrimitives.WriteUInt32BigEndian(puffer, (uint)nachricht.Length);
        nachricht.CopyTo(puffer.AsMemory(4));
        await stream.WriteAsync(puffer, abbruch).ConfigureAwait(false);
        await stream.FlushAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads until ziel is full, because ReadAsync may return fewer bytes than requested. Returns
    /// false only when the stream ends before any byte arrives and erlaubeEnde is set; an end at
    /// any later point throws.
    /// </summary>
    private static async Task<bool> LiesGenauAsync(Stream stream, Memory<byte> ziel,
        bool erlaubeEnde, CancellationToken abbruch)
    {
        var erstes = true;
        while (!ziel.IsEmpty)
        {
            var gelesen = await stream.ReadAsync(ziel, abbruch).ConfigureAwait(false);
            if (gelesen == 0)
            {
                if (erstes && erlaubeEnde) return false;
                throw new ProtokollException("Agent-Verbindung mitten in einer Nachricht beendet.");
            }
            // After the first successful read, an end of stream counts as a message cut off
            // mid-way.
            erstes = false;
            ziel = ziel[gelesen..];
        }
        return true;
    }
}

/// <summary>Ein verbundener SSH-Agent</summary>
public sealed class SshAgent : IAsyncDisposable
{
    private readonly Stream _stream;
    /// <summary>
    /// Lets only one request/reply exchange use the stream at a time.
    /// </summary>
    private readonly SemaphoreSlim _sperre = new(1, 1);

    private SshAgent(Stream stream, string ort) => (_stream, Ort) = (stream, ort);

    /// <summary>Wo der Agent lauscht</summary>
    public string Ort { get; }

    /// <summary>Der Ort aus der Umgebung (<c>SSH_AUTH_SOCK</c>, unter Windows die benannte Röhre)</summary>
    public static string? StandardOrt =>
        Environment.GetEnvironmentVariable("SSH_AUTH_SOCK") is { Length: > 0 } umgebung ? umgebung :
        OperatingSystem.IsWindows() ? @"\\.\pipe\openssh-ssh-agent" : null;

    /// <summary>Den Agenten anschließen</summary>
    /// <remarks>null, wenn kein Agent erreichbar ist</remarks>
    public static async Task<SshAgent?> VerbindeAsync(string? ort = null,
        CancellationToken abbruch = default)
    {
        // With no location given, the environment variable is used, and on Windows the named pipe
        // is the fallback. If neither exists, the method returns null and does not throw.
        ort ??= StandardOrt;
        if (string.IsNullOrEmpty(ort)) return null;
        const string pipePraefix = @"\\.\pipe\";
        try
        {
            // A location with the pipe prefix (matched case-insensitively) is opened as a named
            // pipe on the local machine, waiting up to 2000 ms. Any other location is treated as a
            // Unix domain socket path.
            if (ort.StartsWith(pipePraefix, StringComparison.OrdinalIgnoreCase))
            {
                var pipe = new NamedPipeClientStream(".", ort[pipePraefix.Length..],
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(2000, abbruch).ConfigureAwait(false);
                return new SshAgent(pipe, ort);
            }
            var buchse = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try { await buchse.ConnectAsync(new UnixDomainSocketEndPoint(ort), abbruch).ConfigureAwait(false); }
            catch { buchse.Dispose(); throw; }
            // ownsSocket: true makes disposing the stream also close the socket.
            return new SshAgent(new NetworkStream(buchse, ownsSocket: true), ort);
        }
        catch (SocketException) { return null; }
        catch (IOException) { return null; }
        catch (TimeoutException) { return null; }
    }

    /// <summary>Die geladenen Schlüssel</summary>
    public async Task<IReadOnlyList<ISigner>> SchluesselAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfrageAsync(new byte[] { AgentNachricht.RequestIdentities }, abbruch)
            .ConfigureAwait(false);
        var leser = new SshLeser(antwort);
        if (leser.Byte() != AgentNachricht.IdentitiesAnswer)
            throw new ProtokollException("Der Agent hat die Schlüsselliste verweigert.");
        var anzahl = leser.Zahl32();
        // The count is capped at 4096 before it sizes the list, so a bogus count cannot force a
        // huge allocation.
        if (anzahl > 4096) throw new ProtokollException("Der Agent meldet zu viele Schlüssel.");
        var schluessel = new List<ISigner>((int)anzahl);
        for (var i = 0; i < anzahl; i++)
        {
            var blob = leser.Text();
            // Key comments from the agent have control characters replaced by '?' and are cut to
            // 256 characters, line breaks included.
            var kommentar = SshAnmeldung.Bereinige(leser.TextUtf8(), 256, false);
            // A key whose blob makes OeffentlicherSchluessel.Lies throw ProtokollException is left
            // out, so the returned list can be shorter than the announced count.
            try { schluessel.Add(new AgentSchluessel(this, OeffentlicherSchluessel.Lies(blob), kommentar)); }
            // Ein Algorithmus, den dieses Paket nicht kennt, bleibt draußen
            catch (ProtokollException) { }
        }
        return schluessel;
    }

    /// <summary>Signieren lassen</summary>
    public async Task<byte[]> SigniereAsync(OeffentlicherSchluessel schluessel,
        string algorithmus, ReadOnlyMemory<byte> daten, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        // The extra 32 bytes cover the message byte, three length prefixes and the flags field.
        var anfrage = new SshSchreiber(daten.Length + schluessel.Blob.Length + 32);
        anfrage.Byte(AgentNachricht.SignRequest);
        anfrage.Text(schluessel.Blob);
        anfrage.Text(daten.Span);
        anfrage.Zahl32(algorithmus switch
        {
            "rsa-sha2-256" => AgentNachricht.RsaSha256,
            "rsa-sha2-512" => AgentNachricht.RsaSha512,
            _ => 0,
        });
        var antwort = await AnfrageAsync(anfrage.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
        var leser = new SshLeser(antwort);
        if (leser.Byte() != AgentNachricht.SignResponse)
            throw new AnmeldungException("Der Agent hat das Signieren verweigert.");
        var signatur = leser.Text().ToArray();
        // The signature is checked against the public key before it is returned, so a wrong reply
        // is caught here and not only later at the server.
        if (!schluessel.PruefeSignatur(daten.Span, signatur, algorithmus))
            throw new ProtokollException("Der Agent hat eine ungültige Signatur geliefert.");
        return signatur;
    }

    /// <summary>Einen Schlüssel in den Agenten laden</summary>
    public async Task<bool> FuegeHinzuAsync(PrivaterSchluessel schluessel, uint lebensdauerSekunden,
        bool bestaetigen, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        // The constrained message type is only used when a lifetime or confirmation is requested.
        var mitSchranken = lebensdauerSekunden != 0 || bestaetigen;
        var anfrage = new SshSchreiber(4096);
        anfrage.Byte(mitSchranken ? AgentNachricht.AddIdConstrained : AgentNachricht.AddIdentity);
        schluessel.SchreibeOpenSshPrivat(anfrage);
        anfrage.Text(schluessel.Kommentar);
        if (lebensdauerSekunden > 0)
        {
            // Constraint 1 is followed by the lifetime in seconds and constraint 2 stands alone;
            // both are appended after the key and comment.
            anfrage.Byte(1);
            anfrage.Zahl32(lebensdauerSekunden);
        }
        if (bestaetigen) anfrage.Byte(2);
        // The payload, which contains private key material, is copied out and the writer is
        // cleared at once. The copy is zeroed in the finally block even if the request fails.
        var nutzlast = anfrage.Inhalt.ToArray();
        anfrage.Leere();
        try
        {
            var antwort = await AnfrageAsync(nutzlast, abbruch).ConfigureAwait(false);
            // Any reply other than Success, including Failure or an empty payload, counts as
            // false.
            return antwort.Length > 0 && antwort[0] == AgentNachricht.Success;
        }
        finally { CryptographicOperations.ZeroMemory(nutzlast); }
    }

    /// <summary>Einen Schlüssel entfernen</summary>
    public async Task<bool> EntferneAsync(OeffentlicherSchluessel schluessel,
        CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        var anfrage = new SshSchreiber(schluessel.Blob.Length + 8);
        anfrage.Byte(AgentNachricht.RemoveIdentity);
        anfrage.Text(schluessel.Blob);
        var antwort = await AnfrageAsync(anfrage.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
        return antwort.Length > 0 && antwort[0] == AgentNachricht.Success;
    }

    /// <summary>Alle Schlüssel entfernen</summary>
    public async Task<bool> EntferneAlleAsync(CancellationToken abbruch = default)
    {
        var antwort = await AnfrageAsync(new byte[] { AgentNachricht.RemoveAllIdentities }, abbruch)
            .ConfigureAwait(false);
        return antwort.Length > 0 && antwort[0] == AgentNachricht.Success;
    }

    /// <summary>Eine rohe Anfrage, unter der Verbindungssperre abgewickelt</summary>
    public async Task<byte[]> AnfrageAsync(byte[] anfrage,
        CancellationToken abbruch = default)
    {
        // Writing and reading stay under one lock so that concurrent callers, such as several
        // AgentSchluessel signing at once, cannot get each other's replies.
        await _sperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            await AgentNachricht.SchreibeAsync(_stream, anfrage, abbruch).ConfigureAwait(false);
            // A clean end of the connection where a reply was expected is turned into an
            // exception.
            return await AgentNachricht.LiesAsync(_stream, abbruch).ConfigureAwait(false)
                ?? throw new ProtokollException("Der Agent hat die Verbindung beendet.");
        }
        finally { _sperre.Release(); }
    }

    /// <summary>Einen Schlüssel des Agenten</summary>
    private sealed class AgentSchluessel(SshAgent agent, OeffentlicherSchluessel oeffentlich,
        string kommentar) : ISigner
    {
        public OeffentlicherSchluessel Oeffentlich { get; } = oeffentlich;
        public string Kommentar { get; } = kommentar;

        public async ValueTask<byte[]> SigniereAsync(string algorithmus, ReadOnlyMemory<byte> daten,
            CancellationToken abbruch = default) =>
            await agent.SigniereAsync(Oeffentlich, algorithmus, daten, abbruch).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // The stream is disposed first, which also closes a socket it owns; the semaphore goes
        // afterwards.
        await _stream.DisposeAsync().ConfigureAwait(false);
        _sperre.Dispose();
    }
}
