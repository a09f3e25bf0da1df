/*
 * Runs SSH user authentication over a transport. It first asks for the ssh-userauth service and
 * checks that the server accepts it. A per-call Lauf then sends a none probe and tries the
 * client's configured methods in its own order, but only those the server's latest failure message
 * offers. Every reply is read through EmpfangeAsync, which shows and skips banners. Werte updates
 * the shared offer list and partial-success flag from each failure message, and the loop in
 * AusfuehrenAsync uses both to choose the next method. Text from the server passes through
 * Bereinige before it reaches a callback. On success the transport is told and the winning
 * method's name is returned.
 */
using Wellavik.Global.Krypto;
using Wellavik.Remote.Gemeinsam;
using System.Net.Security;
using System.Security.Principal;

namespace Wellavik.Remote.Ssh;

/// <summary>SSH-Benutzeranmeldung (RFC 4252) mit Schlüssel, Tastatur, Kennwort und GSSAPI.</summary>
public static class SshAnmeldung
{
    /// <summary>
    /// User authentication message numbers; the method helpers compare against these.
    /// </summary>
    public const byte Request = 50, Failure = 51, Success = 52, Banner = 53;
    /// <summary>
    /// Numbers from 60 up mean different things depending on the method in progress. Both
    /// InfoResponse and GssapiToken are 61, and the code also tests 60 as a literal, with a
    /// different meaning in each method.
    /// </summary>
    public const byte InfoRequest = 60, InfoResponse = 61, GssapiToken = 61, GssapiFehler = 64, GssapiFehlertoken = 65, GssapiMic = 66;

    /// <summary>Der Kerberos-OID im ASN.1-Kodierungskopf (RFC 4462 §3.3).</summary>
    public static ReadOnlySpan<byte> KerberosOid => [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x12, 0x01, 0x02, 0x02];

    /// <summary>Höchstens so viele Runden pro Verfahren (Schutz gegen einen redseligen Server).</summary>
    public const int MaxTastaturRunden = 32;
    /// <summary>Höchstens so viele Fragen in einer Runde.</summary>
    public const int MaxFragen = 64;

    /// <summary>Meldet den Benutzer an; <c>SSH_MSG_SERVICE_ACCEPT</c> muss schon eingelesen sein.</summary>
    public static Task<string> MeldeAnAsync(SshTransport transport, AnmeldeOptionen optionen, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // The public overload only narrows the transport type and forwards to the interface
        // overload.
        return MeldeAnAsync((ISshAnmeldeTransport)transport, optionen, abbruch);
    }

    /// <summary>Anmeldung über die für Tests entkoppelte Transportsicht.</summary>
    internal static async Task<string> MeldeAnAsync(ISshAnmeldeTransport transport, AnmeldeOptionen optionen,
        CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(optionen);

        // SSH_MSG_SERVICE_REQUEST
        var sw = new SshSchreiber(32);
        sw.Byte(SshNachricht.ServiceRequest);
        sw.Text("ssh-userauth");
        await transport.SendeAsync(sw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);

        // Banners that arrive before the service accept are shown and skipped here as well.
        var r = await EmpfangeAsync(transport, optionen, abbruch).ConfigureAwait(false);
        var ls = new SshLeser(r.Span);
        if (ls.Byte() != SshNachricht.ServiceAccept || ls.TextAscii() != "ssh-userauth")
            throw new ProtokollException("Der Server hat den Dienst ssh-userauth nicht angenommen.");

        // A new Lauf per call keeps the offer list and partial-success flag from being shared
        // between logins.
        return await new Lauf(transport, optionen).AusfuehrenAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Schreibt die zu signierenden Anmeldedaten (RFC 4252 §7).
    /// </summary>
    /// <param name="sitzungsId">Die ID aus dem Schlüsselaustausch.</param>
    /// <param name="benutzer">Der anzumeldende Benutzer.</param>
    /// <param name="blob">Der öffentliche Schlüssel, so wie in der Anfrage.</param>
    public static byte[] SignaturDaten(ReadOnlySpan<byte> sitzungsId, string benutzer, string algorithmus,
        ReadOnlySpan<byte> blob)
    {
        // Lays out the bytes the key signs: the session ID as a string, then the same fields as
        // the signed request (header, true, algorithm, key blob), without the signature. A change
        // here and in PublickeyAsync must stay in step, or the server's check fails.
        var sw = new SshSchreiber(blob.Length + 256);
        sw.Text(sitzungsId);
        SchreibeKopf(sw, benutzer, "publickey");
        sw.Bool(true);
        sw.Text(algorithmus);
        sw.Text(blob);
        return sw.Inhalt.ToArray();
    }

    /// <summary>Schreibt den Kopf einer Anmeldeanfrage (RFC 4252 §5).</summary>
    private static void SchreibeKopf(SshSchreiber schreiber, string benutzer, string verfahren)
    {
        // Every request starts with the same four fields; the method-specific fields follow.
        schreiber.Byte(Request);
        schreiber.Text(benutzer);
        schreiber.Text("ssh-connection");
        schreiber.Text(verfahren);
    }

    /// <summary>Liest die nächste Nachricht, zeigt Begrüßungstafeln an und überspringt sie.</summary>
    private static async ValueTask<ReadOnlyMemory<byte>> EmpfangeAsync(
        ISshAnmeldeTransport transport, AnmeldeOptionen optionen, CancellationToken abbruch)
    {
        while (true)
        {
            var r = await transport.EmpfangeAsync(abbruch).ConfigureAwait(false);
            // The first byte is the message number; any message except a banner goes back to the
            // caller.
            if (r.Span[0] != Banner) return r;
            var ls = new SshLeser(r.Span);
            ls.Byte();
            var text = ls.TextUtf8();
            // Banner text may be up to 65536 characters and keeps its line breaks; without a
            // Banner callback it is simply dropped.
            optionen.Banner?.Invoke(Bereinige(text, 65536, erlaubeZeilen: true));
        }
    }

    /// <summary>
    /// Ersetzt Steuerzeichen des Servers; ohne das könnten sie Terminals umkonfigurieren.
    /// </summary>
    internal static string Bereinige(string text, int deckel, bool erlaubeZeilen)
    {
        // Copies the text while replacing each control character with '?', keeping tab, LF and CR
        // only when erlaubeZeilen is set, and stops at deckel characters. For example, "a", ESC,
        // "[2Jb" with deckel 4 becomes "a?[2".
        var ausgabe = new System.Text.StringBuilder(Math.Min(text.Length, deckel));
        foreach (var zeichen in text)
        {
            if (ausgabe.Length >= deckel) break;
            if (char.IsControl(zeichen) && !(erlaubeZeilen && zeichen is '\t' or '\n' or '\r'))
                ausgabe.Append('?');
            else
                ausgabe.Append(zeichen);
        }
        return ausgabe.ToString();
    }

    /// <summary>Ein Anmeldegang: Verfahren nach der Reihenfolge des Clients und den Setzungen des Servers.</summary>
    private sealed class Lauf
    {
        private readonly ISshAnmeldeTransport _transport;
        private readonly AnmeldeOptionen _optionen;
        /// <summary>Was der Server zuletzt angeboten hat (RFC 4252 §5.1).</summary>
        private IReadOnlyList<string> _angeboten = [];
        /// <summary>
        /// Set from the partial-success field of the last failure message that Werte read.
        /// </summary>
        private bool _teilerfolg;

        public Lauf(ISshAnmeldeTransport transport, AnmeldeOptionen optionen)
        {
            _transport = transport;
            _optionen = optionen;
        }

        public async Task<string> AusfuehrenAsync(CancellationToken abbruch)
        {
            // Eine none-Anfrage zeigt den Server, was er bietet.
            var sw = new SshSchreiber(64);
            SchreibeKopf(sw, _optionen.Benutzer, "none");
            await _transport.SendeAsync(sw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
            // A server that needs no authentication answers the none probe with success.
            if (await ErgebnisAsync(abbruch).ConfigureAwait(false)) return Erfolg("none");

            // Verfahren nach der Reihenfolge des Clients, dann was der Server nachreicht.
            var versucht = new HashSet<string>(StringComparer.Ordinal);
            // A new round only starts after a partial success, and at most 16 rounds are run.
            for (int runde = 0; runde < 16; runde++)
            {
                var weiter = false;
                foreach (var verfahren in _optionen.Verfahren)
                {
                    // Skips methods the server did not offer in its latest list, and methods
                    // already tried.
                    if (!_angeboten.Contains(verfahren) || !versucht.Add(verfahren)) continue;
                    var teilerfolgAngekommen = _teilerfolg;
                    // The flag is cleared so that only a partial success reported during this
                    // method's attempt counts.
                    _teilerfolg = false;
                    bool erfolg = verfahren switch
                    {
                        "publickey" => await PublickeyAsync(abbruch).ConfigureAwait(false),
                        "keyboard-interactive" => await TastaturAsync(abbruch).ConfigureAwait(false),
                        "password" => await KennwortAsync(abbruch).ConfigureAwait(false),
                        "gssapi-with-mic" => await GssapiAsync(abbruch).ConfigureAwait(false),
                        _ => false,
                    };
                    if (erfolg) return Erfolg(verfahren);
                    // After a partial success the server has sent a new offer list, so the scan
                    // starts again at the top of the client's list.
                    if (_teilerfolg)
                    {
                        _optionen.Protokoll?.Invoke($"Teilerfolg mit {verfahren}; weiter mit " +
                                             string.Join(',', _angeboten));
                        weiter = true;
                        break;
                    }
                    // A plain failure must not wipe out a partial success that an earlier method
                    // reported.
                    _teilerfolg = teilerfolgAngekommen;   // ein Scheitern ohne Teilerfolg stellt den vorigen Stand her
                }
                if (!weiter) break;
            }
            // The exception carries the methods the server still offers.
            throw new AnmeldungException($"Anmeldung als „{_optionen.Benutzer}“ gescheitert; " +
                $"der Server bietet noch: {string.Join(", ", _angeboten)}.", _angeboten);
        }

        private string Erfolg(string verfahren)
        {
            // The transport is told first, before logging and returning.
            _transport.AnmeldungErfolgreich();
            _optionen.Protokoll?.Invoke("Angemeldet mit " + verfahren + ".");
            return verfahren;
        }

        /// <summary>Wertet die Antwort auf eine Anfrage aus; merkt sich Teilerfolg und Angebot.</summary>
        private async Task<bool> ErgebnisAsync(CancellationToken abbruch)
        {
            var r = await SshAnmeldung.EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
            // Any reply other than success or failure is a protocol error.
            return Werte(r.Span) ?? throw new ProtokollException(
                $"Unerwartete Nachricht {r.Span[0]} während der Anmeldung.");
        }

        /// <summary>Nachrichten 51 und 52 auswerten; sonst <see langword="null"/>.</summary>
        private bool? Werte(ReadOnlySpan<byte> nachricht)
        {
            var ls = new SshLeser(nachricht);
            var art = ls.Byte();
            // A failure message carries the methods that may continue, then the partial-success
            // flag; both replace the stored values.
            if (art == Failure) { _angeboten = ls.NamenListe(); _teilerfolg = ls.Bool(); return false; }
            if (art == Success) return true;
            return null;
        }

        // ---- publickey (RFC 4252 §7) ----

        private async Task<bool> PublickeyAsync(CancellationToken abbruch)
        {
            foreach (var sig in _optionen.Schluessel)
            {
                var schluessel = sig.Oeffentlich;
                // Zertifikate laufen technisch wie ihr Schlüssel, die Anfrage nennt aber den Zertifikatsnamen.
                var (anfrageAlgorithmus, signaturAlgorithmus) = WaehleAlgorithmus(schluessel);
                // Keys whose type the server cannot verify are skipped without sending anything.
                if (anfrageAlgorithmus is null) continue;   // der Server kann die Schlüsselart nicht prüfen

                // Erst nur fragen (try), das Private Key erst bei Bestätigung.
                var sw = new SshSchreiber(schluessel.Blob.Length + 128);
                SchreibeKopf(sw, _optionen.Benutzer, "publickey");
                // false marks a query: the server only says whether it would accept this key, so
                // no signature is needed yet.
                sw.Bool(false);
                sw.Text(anfrageAlgorithmus);
                sw.Text(schluessel.Blob);
                await _transport.SendeAsync(sw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);

                var r = await EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
                // Here 60 is the server's "key acceptable" reply.
                if (r.Span[0] != 60)   // kein PK_OK
                {
                    if (Werte(r.Span) is null)
                        throw new ProtokollException("Unerwartete Antwort auf die publickey-Abfrage.");
                    // A partial success on the query ends this method, so that the outer loop can
                    // act on the new offer list.
                    if (_teilerfolg) return false;
                    // Der Server will diesen Schlüssel nicht - weiter mit dem nächsten.
                    _optionen.Protokoll?.Invoke($"Schlüssel {schluessel.FingerabdruckSha256} abgelehnt.");
                    continue;
                }

                // Die Signatur bildet sich aus einem Puffer, den der Server nie schickt.
                var daten = SignaturDaten(_transport.SitzungsId, _optionen.Benutzer, anfrageAlgorithmus, schluessel.Blob);
                // The signer gets the algorithm without the certificate suffix.
                var signatur = await sig.SigniereAsync(signaturAlgorithmus, daten, abbruch).ConfigureAwait(false);
                var aw = new SshSchreiber(daten.Length + signatur.Length + 16);
                SchreibeKopf(aw, _optionen.Benutzer, "publickey");
                aw.Bool(true);
                aw.Text(anfrageAlgorithmus);
                aw.Text(schluessel.Blob);
                aw.Text(signatur);
                await _transport.SendeAsync(aw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);

                if (await ErgebnisAsync(abbruch).ConfigureAwait(false))
                {
                    _optionen.Protokoll?.Invoke($"Schlüssel {schluessel.Typ} {schluessel.FingerabdruckSha256} angenommen.");
                    return true;
                }
                // After a partial success the remaining keys are not tried here; the outer loop
                // decides what comes next.
                if (_teilerfolg) return false;
            }
            return false;
        }

        /// <summary>
        /// Das Algorithmusfeld nach Schlüssel- und Zertifikatart und nach server-sig-algs
        /// (RFC 8332); bei einem Zertifikat auch das Feld der Anfrage.
        /// </summary>
        /// <returns>
        /// Anfragealgorithmus im Schlüssel- oder Zertifikatnamen und Signaturalgorithmus ohne
        /// den Zertifikatszusatz - bei einem Zertifikat also nicht dieselben.
        /// <see langword="null"/>, wenn der Server die Schlüsselart nicht prüfen kann.
        /// </returns>
        private (string? Anfrage, string? Signatur) WaehleAlgorithmus(OeffentlicherSchluessel schluessel)
        {
            var zert = schluessel is Zertifikat;
            // For a certificate, the key inside it decides the signature algorithm.
            var nackt = zert ? ((Zertifikat)schluessel).Schluessel : schluessel;
            // RSA ist die einzige Schlüsselart mit mehreren Signaturalgorithmen; für die anderen
            // legt die Schlüsselart den Signaturalgorithmus fest.
            if (nackt is not RsaSchluessel)
                return (schluessel.Typ, nackt.Typ);

            // Null means the server sent no list, in which case the SHA-2 variants are assumed to
            // be accepted.
            var server = _transport.ServerSignaturalgorithmen;
            foreach (var algorithmus in new[] { "rsa-sha2-512", "rsa-sha2-256" })
                if (server is null || server.Contains(algorithmus))
                    return (zert ? algorithmus + "-cert-v01@openssh.com" : algorithmus, algorithmus);
            // Ohne die Liste (alter Server): ssh-rsa nur als letzte Zuflucht.
            if (server is null || server.Contains("ssh-rsa")) return (schluessel.Typ, "ssh-rsa");
            return (null, null);
        }

        // ---- password (RFC 4252 §8) ----

        private async Task<bool> KennwortAsync(CancellationToken abbruch)
        {
            // Without a password callback the method counts as failed, so the next one is tried.
            if (_optionen.Kennwort is null) return false;
            for (int versuch = 1; versuch <= _optionen.MaxKennwortVersuche; versuch++)
            {
                var kennwort = await _optionen.Kennwort(versuch, abbruch).ConfigureAwait(false);
                // A null from the callback ends the whole login and not just this method.
                if (kennwort is null) throw new AnmeldungException("Anmeldung vom Benutzer abgebrochen.");

                var sw = new SshSchreiber(128);
                SchreibeKopf(sw, _optionen.Benutzer, "password");
                // false means a plain login, not a password change.
                sw.Bool(false);
                sw.Text(kennwort);
                await _transport.SendeAsync(sw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
                // The writer holding the password is cleared right after sending.
                sw.Leere();

                var r = await EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
                int wechselVersuch = 0;
                // SSH_MSG_USERAUTH_PASSWD_CHANGEREQ (RFC 4252 §8)
                while (r.Span[0] == 60)
                {
                    // Up to three changes are sent; a fourth demand throws.
                    if (wechselVersuch == 3) throw new AnmeldungException(
                        "Der Server hat das neue Kennwort dreimal abgelehnt.");
                    var ls = new SshLeser(r.Span);
                    ls.Byte();
                    var meldung = Bereinige(ls.TextUtf8(), 1024, erlaubeZeilen: true);

                    var neu = _optionen.NeuesKennwort is null ? null
                        : await _optionen.NeuesKennwort(new KennwortWechsel(meldung), abbruch).ConfigureAwait(false);
                    // Without a callback, or when it returns null, a demanded change cannot be met
                    // and the login ends.
                    if (neu is null) throw new AnmeldungException("Der Server verlangt ein neues Kennwort.");

                    var wechsel = new SshSchreiber(128);
                    SchreibeKopf(wechsel, _optionen.Benutzer, "password");
                    wechsel.Bool(true);
                    wechsel.Text(kennwort);
                    wechsel.Text(neu);
                    await _transport.SendeAsync(wechsel.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
                    wechsel.Leere();
                    r = await EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
                    wechselVersuch++;
                }
                var e = Werte(r.Span) ?? throw new ProtokollException("Unerwartete Antwort auf die Kennwortanmeldung.");
                if (e) return true;
                // Another attempt is made only if the server still offers password and reported no
                // partial success.
                if (_teilerfolg || !_angeboten.Contains("password")) return false;
            }
            return false;
        }

        // ---- gssapi-with-mic (RFC 4462) ----

        private async Task<bool> GssapiAsync(CancellationToken abbruch)
        {
            // GSSAPI runs only when it is switched on and a target name is set.
            if (!_optionen.Gssapi || _optionen.GssapiZiel is null) return false;

            // userauth-request mit dem Kerberos-OID (RFC 4462 §3.2)
            var sw = new SshSchreiber(64);
            SchreibeKopf(sw, _optionen.Benutzer, "gssapi-with-mic");
            // Exactly one mechanism is offered: the Kerberos OID.
            sw.Zahl32(1);
            sw.Text(KerberosOid);
            await _transport.SendeAsync(sw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
            var r = await EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
            // Here 60 is the server accepting a mechanism; anything else should be a failure
            // message.
            if (r.Span[0] != 60)   // SSH_MSG_USERAUTH_GSSAPI_RESPONSE
            {
                _optionen.Protokoll?.Invoke("GSSAPI: Server lehnt Kerberos ab.");
                return Werte(r.Span) ?? throw new ProtokollException(
                    "Unerwartete Antwort bei gssapi-with-mic.");
            }
            // The reply must name the same OID byte for byte.
            if (!new SshLeser(r.Span[1..]).Text().SequenceEqual(KerberosOid))
                throw new ProtokollException("Der Server hat ein nicht angebotenes GSSAPI-Verfahren gewählt.");

            _optionen.Protokoll?.Invoke("GSSAPI: Server nimmt Kerberos an.");
            using var kontext = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
            {
                Package = "Kerberos",
                TargetName = _optionen.GssapiZiel,
                RequiredProtectionLevel = ProtectionLevel.Sign,
                RequireMutualAuthentication = true,
            });
            byte[]? token = null;
            // Each round feeds the last server token (null in the first round) into the context
            // and sends any output.
            for (int runde = 0; runde < MaxTastaturRunden; runde++)
            {
                var blob = kontext.GetOutgoingBlob(token, out var status);
                // Any status other than Completed or ContinueNeeded, such as a missing ticket,
                // ends the method as failed without contacting the server again.
                if (status is not (NegotiateAuthenticationStatusCode.Completed
                    or NegotiateAuthenticationStatusCode.ContinueNeeded))
                {
                    _optionen.Protokoll?.Invoke($"GSSAPI: {status} (kein Kerberos-Ticket für {_optionen.GssapiZiel}?)");
                    return false;
                }
                // An empty output token is not sent.
                if (blob is { Length: > 0 })
                {
                    var tw = new SshSchreiber(blob.Length + 16);
                    tw.Byte(GssapiToken);
                    tw.Text(blob);
                    await _transport.SendeAsync(tw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
                }
                // Once the context reports Completed, no further server token is read.
                if (status == NegotiateAuthenticationStatusCode.Completed) break;
                r = await EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
                switch (r.Span[0])
                {
                    case GssapiToken:
                        token = new SshLeser(r.Span[1..]).Text().ToArray();
                        break;
                    case GssapiFehler or GssapiFehlertoken:
                        _optionen.Protokoll?.Invoke("GSSAPI: Fehler vom Server.");
                        // Danach kommt die Ablehnung des Servers (RFC 4462 §3.8, §3.9); sie gehört noch zu diesem
                        // Verfahren und nicht zum nächsten.
                        do r = await EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
                        while (r.Span[0] is GssapiFehler or GssapiFehlertoken);
                        return Werte(r.Span) ?? throw new ProtokollException(
                            "Unerwartete Nachricht bei gssapi-with-mic.");
                    default:
                        return Werte(r.Span) ?? throw new ProtokollException(
                            "Unerwartete Nachricht bei gssapi-with-mic.");
                }
            }
            // Running out of rounds without completing the context also ends as a failure.
            if (!kontext.IsAuthenticated) return false;

            // SSH_MSG_USERAUTH_GSSAPI_MIC (RFC 4462 §3.5) sendet die Prüfsumme.
            var daten = new SshSchreiber(256);
            daten.Text(_transport.SitzungsId);
            // The integrity check covers the session ID and the request header; unlike the
            // publickey data, nothing follows the header.
            SchreibeKopf(daten, _optionen.Benutzer, "gssapi-with-mic");
            var prüfsumme = new System.Buffers.ArrayBufferWriter<byte>();
            kontext.ComputeIntegrityCheck(daten.Inhalt, prüfsumme);
            var mw = new SshSchreiber(prüfsumme.WrittenCount + 16);
            mw.Byte(GssapiMic);
            mw.Text(prüfsumme.WrittenSpan);
            await _transport.SendeAsync(mw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);

            // The final answer comes from the success or failure message that follows the
            // integrity check.
            return await ErgebnisAsync(abbruch).ConfigureAwait(false);
        }

        // ---- keyboard-interactive (RFC 4256) ----

        private async Task<bool> TastaturAsync(CancellationToken abbruch)
        {
            if (_optionen.Tastatur is null) return false;
            // Each pass runs a full keyboard-interactive exchange from a fresh request.
            for (int versuch = 1; ; versuch++)
            {
                var (erfolg, gescheitert) = await TastaturEinmalAsync(abbruch).ConfigureAwait(false);
                // Nur auf 52 oder 51 ohne Teilerfolg und mit keyboard-interactive noch angeboten darf
                // der Anmeldegang eine weitere userauth-request senden.
                if (erfolg || !gescheitert || _teilerfolg || versuch >= _optionen.MaxKennwortVersuche
                    || !_angeboten.Contains("keyboard-interactive")) return erfolg;
                _optionen.Protokoll?.Invoke("keyboard-interactive abgelehnt; erneut.");
            }
        }

        /// <summary>
        /// Gescheitert is true only if at least one prompt with questions was answered in this
        /// exchange.
        /// </summary>
        private async Task<(bool Erfolg, bool Gescheitert)> TastaturEinmalAsync(CancellationToken abbruch)
        {
            // Die erste Anfrage bleibt leer; der Server schickt die erste Aufforderung.
            var gefragt = false;
            var sw = new SshSchreiber(64);
            SchreibeKopf(sw, _optionen.Benutzer, "keyboard-interactive");
            sw.Text("");   // Sprache: immer leer
            sw.Text("");   // Untermenüs: keine
            await _transport.SendeAsync(sw.Inhalt.ToArray(), abbruch).ConfigureAwait(false);

            // The number of prompt rounds is capped; going past the cap throws.
            for (int runde = 0; runde < MaxTastaturRunden; runde++)
            {
                var r = await EmpfangeAsync(_transport, _optionen, abbruch).ConfigureAwait(false);
                // Any reply other than a prompt must be success or failure, and it ends the
                // exchange.
                if (r.Span[0] != InfoRequest)
                {
                    var e = Werte(r.Span) ?? throw new ProtokollException(
                        "Unerwartete Antwort bei keyboard-interactive.");
                    return (e, gefragt);
                }

                var ls = new SshLeser(r.Span);
                ls.Byte();
                var anweisung = Bereinige(ls.TextUtf8(), 256, erlaubeZeilen: false);
                var hinweis = Bereinige(ls.TextUtf8(), 4096, erlaubeZeilen: true);
                ls.Text();   // Sprache
                var anzahl = ls.Zahl32();
                // The question count is checked before it sizes the list.
                if (anzahl > MaxFragen)
                    throw new ProtokollException($"keyboard-interactive mit mehr als {MaxFragen} Fragen.");
                var fragen = new List<(string Text, bool Echo)>((int)anzahl);
                for (uint i = 0; i < anzahl; i++)
                    fragen.Add((Bereinige(ls.TextUtf8(), 1024, erlaubeZeilen: false), ls.Bool()));
                gefragt |= anzahl != 0;

                // Ohne Fragen wird der Aufrufer nicht gefragt; die Antwort bleibt leer.
                var antworten = anzahl == 0 ? []
                    : await _optionen.Tastatur(new TastaturAbfrage(anweisung, hinweis, fragen), abbruch)
                        .ConfigureAwait(false);
                if (antworten is null) throw new AnmeldungException("Anmeldung vom Benutzer abgebrochen.");
                // The callback must give exactly one answer per question; anything else throws
                // before a reply is sent.
                if (antworten.Length != anzahl)
                    throw new ArgumentException("Anzahl Antworten passt nicht zur Anzahl Fragen.");

                var antwort = new SshSchreiber(256);
                antwort.Byte(InfoResponse);
                antwort.Zahl32(anzahl);
                foreach (var a in antworten) antwort.Text(a);
                await _transport.SendeAsync(antwort.Inhalt.ToArray(), abbruch).ConfigureAwait(false);
                // The writer holding the answers is cleared after sending.
                antwort.Leere();
            }
            throw new ProtokollException($"keyboard-interactive mit mehr als {MaxTastaturRunden} Runden.");
        }
    }
}
