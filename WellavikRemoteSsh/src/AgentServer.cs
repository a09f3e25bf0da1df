/*
 * An in-memory SSH authentication agent keeps private keys and answers agent-protocol requests
 * over a Unix socket or, on Windows, a named pipe; a second class relays an SSH connection's agent
 * channels to such a local agent. Starte binds the listener and starts one accept loop. Each
 * accepted connection runs SitzungAsync, which reads framed messages, hands them to BearbeiteAsync
 * and writes the reply. BearbeiteAsync dispatches on the first byte and turns parse, argument and
 * crypto errors into a Failure reply. The key list and the lock hash and salt are shared under one
 * lock, and expired keys are purged whenever the list is read for listing or signing.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Der Authentifizierungsagent-Dämon: hält private Schlüssel im Speicher
/// und signiert damit, statt dass die Schlüssel den Prozess verlassen.</summary>
/// <remarks>Was der OpenSSH-ssh-agent auf dem Unix-Socket tut, ist hier in
/// .NET: Signaturanfragen entgegennehmen. Die Schlüssel bleiben im Speicher
/// des Agenten; weitergegeben werden sie nicht.</remarks>
public sealed class AgentServer : IAsyncDisposable
{
    /// <summary>
    /// Guards _schluessel, _sperrHash and _sperrSalz. Geaendert is always raised after this lock
    /// has been released.
    /// </summary>
    private readonly System.Threading.Lock _sperre = new();
    private readonly List<AgentEintrag> _schluessel = [];
    /// <summary>
    /// Cancelled by DisposeAsync; its token ends the accept loops and every session's reads and
    /// writes.
    /// </summary>
    private readonly CancellationTokenSource _ende = new();
    /// <summary>
    /// Holds only the accept loops started by Starte. Per-connection session tasks are started with
    /// Task.Run and are not added here.
    /// </summary>
    private readonly List<Task> _aufgaben = [];
    /// <summary>
    /// Non-null exactly while the agent is locked: the PBKDF2 hash of the lock password, salted
    /// with _sperrSalz.
    /// </summary>
    private byte[]? _sperrHash;
    private byte[]? _sperrSalz;
    private Socket? _socket;
    private string? _socketPfad;
    private bool _verworfen;

    /// <summary>Die Uhr für die Ablaufzeiten (zum Prüfen austauschbar).</summary>
    public TimeProvider Uhr { get; init; } = TimeProvider.System;

    /// <summary>Die Rückfrage, ob ein schlüsselweise bestätigungspflichtiger
    /// Schlüssel benutzt werden darf; Nein (oder keine Rückfrage gesetzt)
    /// heißt Agent-Failure.</summary>
    public Func<string, CancellationToken, Task<bool>>? Bestaetigung { get; set; }

    /// <summary>Entscheidungen des Agenten: hinzugefügte und entfernte Schlüssel,
    /// Signaturen, Sperren und Entsperren.</summary>
    public event EventHandler<string>? Geaendert;

    /// <summary>Der Ort des Sockets (oder der Pfad einer benannten Pipe).</summary>
    public string? Ort { get; private set; }

    /// <summary>Ob der Agent gesperrt ist.</summary>
    public bool Gesperrt
    {
        // The locked state is not stored separately; it is read from whether a lock hash exists.
        get { lock (_sperre) return _sperrHash != null; }
    }

    /// <summary>Die geladenen Schlüssel (ohne abgelaufene).</summary>
    public IReadOnlyList<AgentEintrag> Schluessel
    {
        // Purges expired entries first, disposing their keys, then returns a copy so callers can
        // enumerate it outside the lock.
        get { lock (_sperre) { RaeumeAuf(); return [.. _schluessel]; } }
    }

    /// <summary>Der Vorgabe-Ort: der Unix-Socket unter $XDG_RUNTIME_DIR (sonst
    /// dem Benutzerordner) bzw. die benannte Pipe unter Windows.</summary>
    public static string Vorgabeort()
    {
        if (OperatingSystem.IsWindows())
        {
            return @"\\.\pipe\openssh-ssh-agent";
        }

        // An unset or empty variable falls back to a folder in the user profile.
        var ordner = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrEmpty(ordner))
        {
            ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wellavik-remote");
        }

        return Path.Combine(ordner, "agent.sock");
    }

    /// <summary>Fügt einen Schlüssel hinzu (ein vorhandener mit demselben
    /// öffentlichen Teil wird ersetzt).</summary>
    /// <param name="schluessel">Der hinzuzufügende Schlüssel.</param>
    /// <param name="lebensdauer">Die Frist bis zum Entfernen (null: ohne Ablauf).</param>
    /// <param name="bestaetigen">True, wenn jede Signatur freizugeben ist.</param>
    public void FuegeHinzu(PrivaterSchluessel schluessel, TimeSpan? lebensdauer = null, bool bestaetigen = false)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        lock (_sperre)
        {
            // Disposes any entry with an equal public key inside the same lock as the Add, so
            // re-adding a key replaces it and never leaves two matching entries.
            Entferne(schluessel.Oeffentlich, verwerfen: true);
            // The expiry is stored as an absolute time: added at 12:00 with a 10-minute lifetime,
            // it expires at 12:10. Null means the key never expires.
            _schluessel.Add(new AgentEintrag(schluessel, lebensdauer is null ? null : Uhr.GetUtcNow() + lebensdauer, bestaetigen));
        }

        Geaendert?.Invoke(this, "Schlüssel hinzugefügt: " + schluessel.Kommentar + " " + schluessel.Oeffentlich.FingerabdruckSha256);
    }

    /// <summary>Entfernt den Schlüssel mit diesem öffentlichen Teil.</summary>
    /// <returns>True, wenn es ihn gab.</returns>
    public bool Entferne(OeffentlicherSchluessel oeffentlich)
    {
        bool gefunden;
        lock (_sperre)
        {
            gefunden = Entferne(oeffentlich, verwerfen: true);
        }

        if (gefunden)
        {
            // The null-conditional only affects the message text; whether anything was removed
            // depends on IstGleich.
            Geaendert?.Invoke(this, "Schlüssel entfernt: " + oeffentlich?.FingerabdruckSha256);
        }

        return gefunden;
    }

    /// <summary>Entfernt alle Schlüssel (verwirft sie).</summary>
    public void EntferneAlle()
    {
        lock (_sperre)
        {
            // Each key is disposed before the list is cleared, so removed key material does not
            // stay reachable through the entries.
            foreach (var eintrag in _schluessel)
            {
                eintrag.Schluessel.Dispose();
            }

            _schluessel.Clear();
        }

        Geaendert?.Invoke(this, "Alle Schlüssel entfernt.");
    }

    /// <summary>Startet den Agenten am Ort (Vorgabe: <see cref="Vorgabeort"/>,
    /// unter Windows mit <c>\\.\pipe\</c> davor als benannte Pipe).</summary>
    public void Starte(string? ort = null)
    {
        // After DisposeAsync the agent cannot be started again.
        ObjectDisposedException.ThrowIf(_verworfen, this);
        ort ??= Vorgabeort();
        Ort = ort;
        const string pipePraefix = @"\\.\pipe\";
        // The prefix is matched case-insensitively, and only the part after it is passed on as the
        // pipe name.
        if (ort.StartsWith(pipePraefix, StringComparison.OrdinalIgnoreCase))
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Benannte Pipes als Agent nur unter Windows.");
            }

#pragma warning disable CA1416 // der Windows-Zweig steht unmittelbar daneben
            _aufgaben.Add(PipeSchleifeAsync(ort[pipePraefix.Length..]));
#pragma warning restore CA1416
            return;
        }

        // The limit counts UTF-8 bytes, not characters. A 100-character path with two umlauts is
        // 102 bytes and passes; 104 bytes is rejected.
        if (Encoding.UTF8.GetByteCount(ort) > 103) // sockaddr_un: 108 Bytes, davon der Pfad
        {
            throw new IOException("Der Socket-Pfad ist zu lang (höchstens 103 Bytes): " + ort);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ort)!);
        // Tries a probe connection to an existing file. Success means a live agent, and the
        // IOException thrown then is not caught here. A SocketException means a leftover file,
        // which is deleted so Bind can succeed.
        if (File.Exists(ort))
        {
            using var taster = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                taster.Connect(new UnixDomainSocketEndPoint(ort));
                throw new IOException("An " + ort + " lauscht schon ein Agent.");
            }
            catch (SocketException)
            {
                File.Delete(ort); // der Rest eines Vorgängers
            }
        }

        // The file mode is narrowed to owner read and write after Bind and before Listen, so
        // connections are only accepted once the restriction is in place.
        _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _socket.Bind(new UnixDomainSocketEndPoint(ort));
        _socketPfad = ort;
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(ort, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        _socket.Listen(16);
        // The accept loop runs on the thread pool; Starte returns once listening has begun.
        _aufgaben.Add(Task.Run(SocketSchleifeAsync));
    }

    /// <summary>Bearbeitet eine Anfrage (Nachricht → Antwort). Unbekannte
    /// Anfragen (Smartcard-Schlüssel, Eigenerweiterungen) werden mit Failure
    /// beantwortet.</summary>
    public async Task<byte[]> BearbeiteAsync(byte[] anfrage, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        // Malformed or cryptographically invalid requests never end the session; every handled
        // exception becomes a single Failure byte.
        try
        {
            // A zero-length message has no type byte, so it is answered with Failure.
            if (anfrage.Length == 0)
            {
                return [AgentNachricht.Failure];
            }

            switch (anfrage[0])
            {
                case AgentNachricht.RequestIdentities:
                    return Liste();
                case AgentNachricht.SignRequest:
                    return await SigniereAsync(anfrage, abbruch).ConfigureAwait(false);
                case AgentNachricht.AddIdentity:
                case AgentNachricht.AddIdConstrained:
                    return Hinzufuegen(anfrage);
                case AgentNachricht.RemoveIdentity:
                    // While locked, removals are refused, additions are refused in Hinzufuegen,
                    // signing fails and listing returns no keys; only Lock and Unlock act
                    // normally.
                    return Gesperrt ? Ergebnis(false) : Ergebnis(Entferne(LiesOeffentlich(anfrage)));
                case AgentNachricht.RemoveAllIdentities:
                    if (Gesperrt)
                    {
                        return Ergebnis(false);
                    }

                    EntferneAlle();
                    return [AgentNachricht.Success];
                case AgentNachricht.Lock:
                    return Ergebnis(Sperre(LiesKennwort(anfrage)));
                case AgentNachricht.Unlock:
                    return Ergebnis(Entsperre(LiesKennwort(anfrage)));
                default:
                    return [AgentNachricht.Failure];
            }
        }
        catch (Wellavik.Remote.Gemeinsam.ProtokollException) { return [AgentNachricht.Failure]; }
        catch (ArgumentException) { return [AgentNachricht.Failure]; }
        catch (CryptographicException) { return [AgentNachricht.Failure]; }
    }

    /// <summary>Schließt den Horcher und räumt die Schlüssel aus dem Speicher
    /// (wartet vorher auf die Annahmeschleifen).</summary>
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (_verworfen)
        {
            return;
        }

        _verworfen = true;
        // Cancels first so the loops and sessions see the token, then disposes the socket to break
        // a pending AcceptAsync.
        await _ende.CancelAsync().ConfigureAwait(false);
        _socket?.Dispose();
        try
        {
            // Only the accept loops are awaited; the exceptions they can end with during shutdown
            // are expected and swallowed.
            await Task.WhenAll(_aufgaben).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }

        if (_socketPfad != null && File.Exists(_socketPfad))
        {
            File.Delete(_socketPfad);
        }

        // Keys are disposed last, after the accept loops have stopped.
        EntferneAlle();
        _ende.Dispose();
    }

    private async Task SocketSchleifeAsync()
    {
        while (!_ende.IsCancellationRequested)
        {
            Socket kunde;
            try
            {
                // Cancellation, a disposed socket or a socket error all end the loop without
                // rethrowing.
                kunde = await _socket!.AcceptAsync(_ende.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }

            // Each client is served on its own task without waiting for it. The NetworkStream owns
            // the socket, so disposing the stream closes the connection.
            _ = Task.Run(async () =>
            {
                await using var strom = new NetworkStream(kunde, ownsSocket: true);
                await SitzungAsync(strom).ConfigureAwait(false);
            });
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task PipeSchleifeAsync(string name)
    {
        while (!_ende.IsCancellationRequested)
        {
            // A fresh server instance is created for every connection; the maximum instance count
            // allows several concurrent clients, and CurrentUserOnly limits connections to the
            // same user.
            var pipe = new System.IO.Pipes.NamedPipeServerStream(
                name,
                System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
                System.IO.Pipes.PipeTransmissionMode.Byte,
                System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync(_ende.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the instance that never got a client is disposed here, since no
                // session task will take it over.
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }

            // Ownership of the connected pipe passes to this task, which disposes it when the
            // session ends.
            _ = Task.Run(async () =>
            {
                await using (pipe.ConfigureAwait(false))
                {
                    await SitzungAsync(pipe).ConfigureAwait(false);
                }
            });
        }
    }

    /// <summary>Die Eingabe-Ausgabe-Schleife einer Verbindung: Anfragen lesen,
    /// beantworten, bis die Gegenseite (oder der Abbruch) Schluss macht.</summary>
    private async Task SitzungAsync(Stream strom)
    {
        try
        {
            while (true)
            {
                var anfrage = await AgentNachricht.LiesAsync(strom, _ende.Token)
                    .ConfigureAwait(false);
                // Null is a clean end of stream from the other side, so the session ends without
                // an error.
                if (anfrage == null)
                {
                    return;
                }

                var antwort = await BearbeiteAsync(anfrage, _ende.Token).ConfigureAwait(false);
                // The request can hold private key material or a lock password, so it is zeroed
                // once it has been answered.
                CryptographicOperations.ZeroMemory(anfrage);
                await AgentNachricht.SchreibeAsync(strom, antwort, _ende.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is ProtokollException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            // eine kaputte oder abgerissene Verbindung: nur diese zu.
        }
    }

    private byte[] Liste()
    {
        // Reply layout: type byte, uint32 count, then for each key its public blob and its comment
        // as SSH strings.
        var schreiber = new SshSchreiber(1024);
        schreiber.Byte(AgentNachricht.IdentitiesAnswer);
        // A locked agent reports zero identities instead of failing.
        IReadOnlyList<AgentEintrag> schluessel = Gesperrt ? [] : Schluessel;
        schreiber.Zahl32((uint)schluessel.Count);
        foreach (var eintrag in schluessel)
        {
            schreiber.Text(eintrag.Schluessel.Oeffentlich.Blob);
            schreiber.Text(eintrag.Schluessel.Kommentar);
        }

        return schreiber.Inhalt.ToArray();
    }

    private async Task<byte[]> SigniereAsync(byte[] anfrage, CancellationToken abbruch)
    {
        // The request is parsed before the lock check, so a malformed request ends as Failure
        // through the catch in BearbeiteAsync.
        var (blob, daten, flags) = LiesSignieranfrage(anfrage);
        if (Gesperrt)
        {
            return [AgentNachricht.Failure];
        }

        AgentEintrag? eintrag;
        lock (_sperre)
        {
            // Purging before the lookup means an expired key can never be used to sign.
            RaeumeAuf();
            eintrag = _schluessel.FirstOrDefault(e => e.Schluessel.Oeffentlich.Blob.AsSpan().SequenceEqual(blob));
        }

        if (eintrag == null)
        {
            return [AgentNachricht.Failure];
        }

        var schluessel = eintrag.Schluessel;
        // A key added with confirmation is refused when no callback is set or the callback says
        // no; the callback is awaited outside the lock.
        if (eintrag.Bestaetigen
            && (Bestaetigung == null || !await Bestaetigung(
                $"Schlüssel {schluessel.Kommentar} ({schluessel.Oeffentlich.FingerabdruckSha256}) benutzen?",
                abbruch).ConfigureAwait(false)))
        {
            return [AgentNachricht.Failure];
        }

        // die gewünschte RSA-Signaturart (aus den Flags der Anfrage)
        var algorithmus = schluessel.Typ == "ssh-rsa"
            ? (flags & AgentNachricht.RsaSha512) != 0 ? "rsa-sha2-512"
               : (flags & AgentNachricht.RsaSha256) != 0 ? "rsa-sha2-256"
               : "ssh-rsa"
            : schluessel.Oeffentlich.Signaturalgorithmen[0];

        // For RSA keys, SHA-512 wins when both flag bits are set, so flags with both bits give
        // rsa-sha2-512 and flags 0 give ssh-rsa. Every other key type signs with the first
        // algorithm its public key lists.
        var signatur = schluessel.Signiere(algorithmus, daten);
        Geaendert?.Invoke(this, $"Signiert mit {schluessel.Kommentar} ({algorithmus})");
        // The reply is the SignResponse byte followed by the signature as an SSH string.
        var schreiber = new SshSchreiber(signatur.Length + 16);
        schreiber.Byte(AgentNachricht.SignResponse);
        schreiber.Text(signatur);
        return schreiber.Inhalt.ToArray();
    }

    /// <summary>Die Signieranfrage: der öffentliche Schlüssel, die zu
    /// signierenden Daten und (RFC-8332-RSA) die Signierforderungsflags.</summary>
    private static (byte[] Blob, byte[] Daten, uint Flags) LiesSignieranfrage(byte[] anfrage)
    {
        // Skips the type byte and reads the key blob and data strings. The flags word is optional,
        // and when absent it counts as 0.
        var leser = new SshLeser(anfrage.AsSpan(1));
        var blob = leser.Text().ToArray();
        var daten = leser.Text().ToArray();
        var flags = leser.IstAmEnde ? 0u : leser.Zahl32();
        return (blob, daten, flags);
    }

    private byte[] Hinzufuegen(byte[] anfrage)
    {
        if (Gesperrt)
        {
            return [AgentNachricht.Failure];
        }

        var leser = new SshLeser(anfrage.AsSpan(1));
        // The private key is read in OpenSSH wire format from the request, followed by its UTF-8
        // comment.
        var schluessel = Schluesseldatei.LiesOpenSshPrivat(ref leser);
        schluessel.Kommentar = leser.TextUtf8();

        TimeSpan? lebensdauer = null;
        var bestaetigen = false;
        // Constraints follow until the end of the message: type 1 carries a uint32 lifetime in
        // seconds (3600 gives one hour), type 2 asks for confirmation. Any other type disposes the
        // parsed key and fails the whole request.
        if (anfrage[0] == AgentNachricht.AddIdConstrained)
        {
            while (!leser.IstAmEnde)
            {
                switch (leser.Byte())
                {
                    case 1: // constrain-lifetime
                        lebensdauer = TimeSpan.FromSeconds(leser.Zahl32());
                        break;
                    case 2: // constrain-confirm
                        bestaetigen = true;
                        break;
                    default:
                        schluessel.Dispose();
                        return [AgentNachricht.Failure]; // unbekannte Zwangsbedingung
                }
            }
        }

        // An existing entry with the same public key is replaced, not duplicated.
        FuegeHinzu(schluessel, lebensdauer, bestaetigen);
        return [AgentNachricht.Success];
    }

    private static OeffentlicherSchluessel LiesOeffentlich(byte[] anfrage)
    {
        var leser = new SshLeser(anfrage.AsSpan(1));
        return OeffentlicherSchluessel.Lies(leser.Text());
    }

    private static byte[] LiesKennwort(byte[] anfrage)
    {
        var leser = new SshLeser(anfrage.AsSpan(1));
        // The password is copied out of the request; Sperre and Entsperre zero the copy.
        return leser.Text().ToArray();
    }

    private bool Sperre(byte[] kennwort)
    {
        lock (_sperre)
        {
            // Locking an agent that is already locked fails and keeps the existing password.
            if (_sperrHash != null)
            {
                return false;
            }

            // A new random 16-byte salt is chosen on every lock; the hash is PBKDF2-SHA256 with
            // 100000 iterations and 32 bytes of output.
            _sperrSalz = RandomNumberGenerator.GetBytes(16);
            _sperrHash = Rfc2898DeriveBytes.Pbkdf2(
                kennwort,
                _sperrSalz,
                100000,
                HashAlgorithmName.SHA256,
                32);
        }

        CryptographicOperations.ZeroMemory(kennwort);
        Geaendert?.Invoke(this, "Agent gesperrt.");
        return true;
    }

    private bool Entsperre(byte[] kennwort)
    {
        lock (_sperre)
        {
            if (_sperrHash == null)
            {
                return false;
            }

            // Must use the same salt, iteration count, hash and length as Sperre, or no password
            // would ever match.
            var probe = Rfc2898DeriveBytes.Pbkdf2(kennwort, _sperrSalz!, 100000, HashAlgorithmName.SHA256, 32);
            CryptographicOperations.ZeroMemory(kennwort);
            // Compared in constant time, so the comparison time does not depend on how many bytes
            // match.
            if (!CryptographicOperations.FixedTimeEquals(probe, _sperrHash))
            {
                return false;
            }

            // Clearing the hash is what unlocks; Gesperrt reads only this field.
            _sperrHash = null;
            _sperrSalz = null;
        }

        Geaendert?.Invoke(this, "Agent entsperrt.");
        return true;
    }

    /// <summary>Entfernt den Eintrag mit diesem öffentlichen Teil; ohne
    /// <paramref name="verwerfen"/> wird er nur weggelegt (der Schlüssel bleibt).</summary>
    private bool Entferne(OeffentlicherSchluessel oeffentlich, bool verwerfen)
    {
        // Must be called with _sperre held; it reads and changes the list without locking.
        var index = _schluessel.FindIndex(e => e.Schluessel.Oeffentlich.IstGleich(oeffentlich));
        if (index < 0)
        {
            return false;
        }

        // Without disposal the entry is only dropped from the list, and the key object itself
        // stays usable.
        if (verwerfen)
        {
            _schluessel[index].Schluessel.Dispose();
        }

        _schluessel.RemoveAt(index);
        return true;
    }

    /// <summary>Räumt abgelaufene Einträge aus dem Speicher.</summary>
    private void RaeumeAuf()
    {
        var jetzt = Uhr.GetUtcNow();
        // Iterates backwards so RemoveAt does not shift entries that are still to be checked.
        for (var i = _schluessel.Count - 1; i >= 0; i--)
        {
            // A missing expiry yields a null comparison, which is never <= 0, so such keys stay.
            // An expiry equal to the current time counts as expired.
            if (_schluessel[i].Ablauf?.CompareTo(jetzt) <= 0)
            {
                _schluessel[i].Schluessel.Dispose();
                _schluessel.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Maps a boolean outcome to the one-byte Success or Failure reply.
    /// </summary>
    private static byte[] Ergebnis(bool ok) => [ok ? AgentNachricht.Success : AgentNachricht.Failure];
}

/// <summary>Leitet Kanäle der Art <c>auth-agent@openssh.com</c> an einen
/// lokalen Agenten weiter; verbunden wird mit <see cref="SshAgent"/>.</summary>
public static class AgentWeiterleitung
{
    /// <summary>Meldet die Kanalart <c>auth-agent@openssh.com</c> an, deren
    /// Kanäle je mit dem lokalen Agenten verbunden werden, und fordert in der
    /// Sitzung die Weiterleitung mit <c>auth-agent-req@openssh.com</c> an.</summary>
    /// <param name="verbindung">Die SSH-Verbindung.</param>
    /// <param name="sitzung">Die Sitzung, die den Agenten tragen soll.</param>
    /// <param name="agentOrt">Der Ort des lokalen Agenten (der Unix-Socket
    /// oder die benannte Pipe; null: der Vorgabe-Ort).</param>
    /// <param name="abbruch">Der Abbruch.</param>
    /// <returns>True, wenn die Gegenstelle den Auftrag angenommen hat.</returns>
    public static async Task<bool> EinrichtenAsync(SshVerbindung verbindung, SshKanal sitzung, string? agentOrt, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(sitzung);
        // The handler is registered before forwarding is requested, so channels the remote opens
        // afterwards already have one. Each channel connects to the local agent on its own,
        // returns at once if none is reachable, and relays framed messages until the channel ends.
        // The relay is not tied to the abbruch token.
        verbindung.MeldeKanalArtAn(
            "auth-agent@openssh.com",
            _ => async kanal =>
            {
                await using var agent = await SshAgent.VerbindeAsync(agentOrt, CancellationToken.None).ConfigureAwait(false);
                if (agent == null)
                {
                    return;
                }

                while (await AgentNachricht.LiesAsync(kanal.Ausgabe, CancellationToken.None).ConfigureAwait(false) is { } anfrage)
                {
                    var antwort = await agent.AnfrageAsync(anfrage, CancellationToken.None).ConfigureAwait(false);
                    await AgentNachricht.SchreibeAsync(kanal.Ausgabe, antwort, CancellationToken.None).ConfigureAwait(false);
                }
            });

        try
        {
            // Asks for a reply; a remote rejection reported as RemoteException becomes false.
            return await sitzung.AnfrageAsync("auth-agent-req@openssh.com", true, null, abbruch).ConfigureAwait(false);
        }
        catch (RemoteException)
        {
            return false;
        }
    }
}
