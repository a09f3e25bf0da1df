/*
 * Turns a saved session profile into connection options and opens a remote file system over
 * FTP/FTPS, S3, WebDAV, SCP or SFTP. The public OeffneDateisystemAsync first checks the Fabriken
 * registry. For FTP, S3 and WebDAV with a jump host, it connects over SSH to that host and reopens
 * a copy of the profile without one, so their TCP streams run through the tunnel; otherwise the
 * private overload picks the protocol. SCP and SFTP get their options from SshOptionenAsync, which
 * loads key files, routes prompts to the ISitzungsDialog and recurses for chained jump hosts.
 * Certificates are checked by a Zertifikatswache against BekannteZertifikateDatei, and Netz and
 * HttpProxy translate the profile's proxy settings.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Remote.Ftp;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.S3;
using Wellavik.Remote.Sftp;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.WebDav;

namespace Wellavik.Remote.Motor;

/// <summary>Baut aus einem <see cref="Sitzungsprofil"/> die Verbindungsoptionen und oeffnet das Dateisystem dazu.</summary>
public static class Sitzung
{
    /// <summary>Die Datei mit den bekannten Zertifikaten, nach der TLS-Verbindungen geprueft werden.</summary>
    public static string BekannteZertifikateDatei { get; set; } = BekannteZertifikate.StandardDatei;

    /// <summary>Fabriken fuer weitere Protokolle: gibt es eine zum <see cref="Sitzungsprofil.Protokoll"/> des
    /// Profils, oeffnet sie das Dateisystem.</summary>
    public static Dictionary<Protokoll, Func<Sitzungsprofil, ISitzungsDialog, string?, CancellationToken, Task<IDateisystem>>> Fabriken { get; } = [];

    /// <summary>Die SSH-Optionen zu einem Profil.
    /// <paramref name="kennwort"/> ist ein Kennwort, das der Aufrufer schon hat, sonst null.
    /// <paramref name="sprunghost"/> liefert das Profil zu einem Namen aus <see cref="Sitzungsprofil.Sprunghost"/>,
    /// wo er das Profil kennt — sonst gilt der Name als Adresse.
    /// Rueckgabe: optionen.</summary>
    public static async Task<SshClientOptionen> SshOptionenAsync(Sitzungsprofil profil,
        ISitzungsDialog dialog, string? kennwort, Func<string, Sitzungsprofil?>? sprunghost, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(profil);
        ArgumentNullException.ThrowIfNull(dialog);
        // Stays empty when the profile names no key file, leaving authentication to the agent, the
        // password or the other methods.
        List<ISigner> schluessel = [];
        if (!string.IsNullOrEmpty(profil.Schluesseldatei)) {
            // A leading ~ and environment variables in the stored path are resolved first, so the
            // profile can hold a portable path.
            string datei = ErweiterePfad(profil.Schluesseldatei);
            // The text is read only to test whether the key is encrypted; LiesDatei below reads
            // the file again by path.
            string inhalt = await File.ReadAllTextAsync(datei, abbruch).ConfigureAwait(false);
            string? kennwortDatei = null;
            // Up to three rounds (versuch 0, 1, 2): a wrong passphrase is caught only while
            // versuch is below 2, so the third KennwortException reaches the caller.
            for (int versuch = 0; ; versuch++) {
                // The passphrase is asked only for an encrypted key and only when none is held,
                // which is why a failed round resets kennwortDatei to null.
                if (Schluesseldatei.IstVerschluesselt(inhalt) && kennwortDatei == null) {
                    kennwortDatei = await dialog.KennwortAsync("Passphrase für Schlüssel " + Path.GetFileName(datei), abbruch).ConfigureAwait(false)
                        ?? throw new AnmeldungException("Anmeldung vom Benutzer abgebrochen.");
                }
                try {
                    schluessel.Add(Schluesseldatei.LiesDatei(datei, kennwortDatei));
                    break;
                } catch (KennwortException) when (versuch < 2) {
                    dialog.Protokoll("Passphrase falsch.");
                    kennwortDatei = null;
                }
            }
        }
        // Captured by the Kennwort callback below so the caller's password is offered once before
        // any prompt.
        string? erstesKennwort = kennwort;
        // An empty profile user falls back to the local account name, and this name is also used
        // in the prompts and the capture label.
        string benutzer = string.IsNullOrEmpty(profil.Benutzer) ? Environment.UserName : profil.Benutzer;
        // An empty host key in the profile becomes null, meaning no pinned fingerprint, so the
        // known-hosts file and the HostFragen dialog decide.
        var optionen = new SshClientOptionen {
            Gssapi = profil.Gssapi,
            Host = profil.Host, Port = profil.WirksamerPort,
            Benutzer = benutzer,
            Schluessel = schluessel,
            AgentVerwenden = profil.AgentVerwenden,
            ErwarteterFingerabdruck = profil.Hostschluessel is { Length: > 0 } hs ? hs : null,
            BekannteHostsDateien = [SshClient.StandardBekannteHosts],
            HostFragen = dialog.HostschluesselAsync,
            // Versuch 1 liefert das schon bekannte Kennwort, jeder weitere holt eines vom Aufrufer.
            Kennwort = async (versuch, a) =>
                versuch == 1 && erstesKennwort is not null
                    ? erstesKennwort
                    : await dialog.KennwortAsync("Kennwort für " + benutzer + "@" + profil.Host, a).ConfigureAwait(false),
            NeuesKennwort = (wechsel, a) => NeuesKennwortAsync(dialog, benutzer + "@" + profil.Host, wechsel, a),
            Tastatur = dialog.TastaturAsync,
            Banner = dialog.Banner,
            Protokoll = dialog.Protokoll,
            Proxy = Netz(profil),
            Transport = new SshTransportOptionen { Kompression = profil.Kompression },
            Verbindung = new VerbindungsOptionen { Keepalive = TimeSpan.FromSeconds(profil.KeepaliveSekunden) }
        };
        // Zero or a negative value leaves the library's default timeout in place.
        if (profil.ZeitlimitSekunden > 0) {
            optionen.Zeitlimit = TimeSpan.FromSeconds(profil.ZeitlimitSekunden);
        }
        optionen.Transport.NeuverschluesselnNachZeit =
            profil.NeuverschluesselnMinuten > 0 ? TimeSpan.FromMinutes(profil.NeuverschluesselnMinuten)
                                                : TimeSpan.MaxValue;       // nie
        // Megabytes are widened to long before the shift and capped at 2^36 bytes. Example: 100 MB
        // gives 100 << 20 = 104,857,600 bytes, and 100,000 MB gives 104,857,600,000, which is cut
        // to 68,719,476,736.
        optionen.Transport.NeuverschluesselnNachBytes =
            profil.NeuverschluesselnMegabyte > 0 ? Math.Min((long)profil.NeuverschluesselnMegabyte << 20, 1L << 36)
                                                 : 1L << 36;              // 64 Gigabyte
        // Removes only the "keyboard-interactive" entry and keeps the order of the remaining
        // methods.
        if (!profil.TastaturErlaubt) {
            optionen.Anmeldeverfahren = [.. optionen.Anmeldeverfahren.Where(v => v != "keyboard-interactive")];
        }
        // The legacy algorithms are appended after the existing entries of each list, so the
        // existing ones keep their earlier place.
        if (profil.SshAltlasten) {
            var t = optionen.Transport;
            t.Kex = [.. t.Kex, .. Schluesseltausch.Altlasten];
            t.HostSchluessel = [.. t.HostSchluessel, .. SshAlgorithmen.HostSchluesselAltlasten];
            t.Chiffren = [.. t.Chiffren, .. PaketChiffren.ChiffrenAltlasten];
            t.Macs = [.. t.Macs, .. PaketChiffren.MacsAltlasten];
        }
        // Only the setting "Pakete" opens a packet capture; the path comes from the profile's
        // template or the default, filled in with host, port and the current time.
        if (profil.ProtokollArt == "Pakete") {
            string vorlage = string.IsNullOrWhiteSpace(profil.ProtokollDatei) ? Sitzungsprofil.StandardProtokollDatei
                                                                              : profil.ProtokollDatei.Trim();
            optionen.Transport.Mitschnitt = Paketprotokoll.Oeffne(
                Protokollpfad.Setze(vorlage, profil.Host, profil.WirksamerPort, DateTimeOffset.Now),
                profil.ProtokollOhneDaten, optionen.Benutzer + "@" + profil.Host + ":" + profil.WirksamerPort,
                profil.ProtokollAnhaengen);
            optionen.Transport.MitschnittGehoertMir = true;      // schließt die Verbindung wieder mit
        }
        // The jump host name is first resolved through the caller's callback and otherwise parsed
        // as an address. Passing the same callback down lets a jump host have its own jump host.
        if (!string.IsNullOrEmpty(profil.Sprunghost)) {
            Sitzungsprofil? hostProfil = sprunghost?.Invoke(profil.Sprunghost)
                ?? Sitzungsprofil.AusAdresse(profil.Sprunghost, out _);
            try {
                // The jump host gets a null password, so any password for it comes from a prompt
                // rather than the one meant for the target.
                optionen.Sprunghost = await SshOptionenAsync(hostProfil, dialog, null, sprunghost, abbruch).ConfigureAwait(false);
            } catch {
                // Noch gehoert der Mitschnitt keinem Transport: ohne Optionen wird er hier geschlossen.
                (optionen.Transport.Mitschnitt as IDisposable)?.Dispose();
                // The capture opened above would otherwise stay open, because the options that
                // would own it are never returned.
                throw;
            }
        }
        return optionen;
    }

    /// <summary>Fragt ein neues Kennwort, bis beide Eingaben stimmen (hoechstens drei Versuche). dialog/wer zur
    /// Beschriftung; abbruch. Rueckgabe: das neue Kennwort, oder null, wenn der Benutzer abbricht.</summary>
    internal static async ValueTask<string?> NeuesKennwortAsync(ISitzungsDialog dialog, string wer,
        KennwortWechsel wechsel, CancellationToken abbruch)
    {
        // The server's prompt text, trimmed, is shown in parentheses in the first label; an empty
        // prompt leaves the parentheses out.
        string grund = wechsel.Aufforderung.Trim();
        // Three rounds of entry and confirmation. Cancelling either prompt returns null at once,
        // and a match returns the new password.
        for (int versuch = 0; versuch < 3; versuch++) {
            string ersteBeschriftung = string.IsNullOrEmpty(grund) ? "Neues Kennwort für " + wer
                                                                   : "Neues Kennwort für " + wer + " (" + grund + ")";
            string? neu = await dialog.KennwortAsync(ersteBeschriftung, abbruch).ConfigureAwait(false);
            if (neu is null) return null;                                                    // abgebrochen
            string? wiederholt = await dialog.KennwortAsync("Neues Kennwort für " + wer + " wiederholen", abbruch).ConfigureAwait(false);
            if (wiederholt is null) return null;
            // Ordinal, case-sensitive comparison, so "Abc" and "abc" count as a mismatch.
            if (string.Equals(neu, wiederholt)) return neu;
            dialog.Protokoll("Die neuen Kennwörter stimmen nicht überein.");
        }
        // Reached only after three mismatched pairs.
        throw new AnmeldungException("Die neuen Kennwörter stimmen nicht überein.");
    }

    /// <summary>Oeffnet das Dateisystem zum Profil. Gibt es in <see cref="Fabriken"/> eine Fabrik zum
    /// <see cref="Protokoll"/>, oeffnet sie es. Hat ein FTP-, S3- oder WebDAV-Profil einen
    /// <see cref="Sitzungsprofil.Sprunghost"/>, laeuft die Verbindung durch einen SSH-Tunnel ueber ihn.</summary>
    public static async Task<IDateisystem> OeffneDateisystemAsync(Sitzungsprofil profil, ISitzungsDialog dialog,
        string? kennwort, CancellationToken abbruch, Func<string, Sitzungsprofil?>? sprunghost = null)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // A registered factory wins over all built-in handling, including the jump host tunnel,
        // and gets the profile and password unchanged.
        if (Fabriken.TryGetValue(profil.Protokoll, out var fabrik)) {
            return await fabrik(profil, dialog, kennwort, abbruch).ConfigureAwait(false);
        }
        // SCP and SFTP are left out here because their jump host is handled inside
        // SshOptionenAsync as an SSH hop.
        if (profil.Protokoll is Protokoll.Ftp or Protokoll.FtpsImplizit or Protokoll.S3 or Protokoll.WebDav
            && !string.IsNullOrEmpty(profil.Sprunghost)) {
            Sitzungsprofil sprungProfil = sprunghost?.Invoke(profil.Sprunghost)
                                          ?? Sitzungsprofil.AusAdresse(profil.Sprunghost, out _);
            // The jump host connection is opened first; its options are built with a null password
            // and the same name-resolving callback.
            SshVerbindung verbindung = await SshClient.VerbindeAsync(await SshOptionenAsync(sprungProfil, dialog, null, sprunghost, abbruch).ConfigureAwait(false), abbruch).ConfigureAwait(false);
            try {
                // The copy is opened through the private overload with the tunnel's
                // OeffneTcpStromAsync as the connect function, so every TCP stream of the target
                // protocol is opened through the SSH connection.
                Sitzungsprofil ohneSprung = profil.Kopie();              // sonst oeffnet der Tunnel den naechsten
                ohneSprung.Sprunghost = null;
                return new GetunneltesDateisystem(await OeffneDateisystemAsync(ohneSprung, dialog, kennwort, verbindung.OeffneTcpStromAsync, abbruch).ConfigureAwait(false), verbindung);
            } catch {
                // Closes the SSH connection when the target cannot be opened, since no
                // GetunneltesDateisystem was built to hold it.
                await verbindung.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        // Without a tunnel the connect function is null, and the jump host callback goes on for
        // SCP and SFTP.
        return await OeffneDateisystemAsync(profil, dialog, kennwort, null, abbruch, sprunghost).ConfigureAwait(false);
    }

    private static async Task<IDateisystem> OeffneDateisystemAsync(Sitzungsprofil profil, ISitzungsDialog dialog,
        string? kennwort, Func<string, int, CancellationToken, Task<Stream>>? verbinde, CancellationToken abbruch,
        Func<string, Sitzungsprofil?>? sprunghost = null)
    {
        switch (profil.Protokoll) {
            case Protokoll.Ftp or Protokoll.FtpsImplizit: {
                // A supplied password wins. An empty or "anonymous" user logs in with "anonymous@"
                // without asking, and otherwise the dialog is asked, where cancelling aborts the
                // login.
                string kennwortFtp = kennwort ?? ((string.IsNullOrEmpty(profil.Benutzer) || profil.Benutzer == "anonymous")
                    ? "anonymous@"
                    : await dialog.KennwortAsync("Kennwort für " + profil.Benutzer + "@" + profil.Host, abbruch).ConfigureAwait(false)
                      ?? throw new AnmeldungException("Anmeldung vom Benutzer abgebrochen."));
                // The guard checks the server certificate against the known-certificates file. Its
                // VerbindeAsync runs the connect callback with the dialog at hand for certificate
                // questions.
                var wache = new Zertifikatswache(profil, BekannteZertifikateDatei);
                // Implicit FTPS is chosen by the protocol itself. For plain FTP, the Tls setting
                // gives explicit TLS and anything else gives none. A negative keepalive is clamped
                // to zero, and the timeout defaults to 30 seconds.
                FtpDateisystem system = await wache.VerbindeAsync(dialog, () => FtpDateisystem.VerbindeAsync(new FtpOptionen {
                    Host = profil.Host, Port = profil.Port, Benutzer = profil.Benutzer, Kennwort = kennwortFtp,
                    Tls = profil.Protokoll == Protokoll.FtpsImplizit ? FtpTls.Implizit
                        : profil.Verschluesselung == Verschluesselung.Tls ? FtpTls.Explizit : FtpTls.Keines,
                    Proxy = Netz(profil), Verbinde = verbinde, Aktiv = profil.FtpAktiv,
                    Keepalive = TimeSpan.FromSeconds(Math.Max(0, profil.KeepaliveSekunden)),
                    Kodierung = Sitzungsprofil.Kodierung(profil.FtpZeichensatz),
                    ZertifikatPruefen = wache.Pruefe,
                    Zeitlimit = profil.ZeitlimitSekunden > 0 ? TimeSpan.FromSeconds(profil.ZeitlimitSekunden) : TimeSpan.FromSeconds(30),
                    Protokoll = dialog.Protokoll
                }, abbruch), abbruch).ConfigureAwait(false);
                // Wrapped only when the profile sets a nonzero time offset.
                return Versetzt(profil, system);
            }
            case Protokoll.S3: {
                // With no access key ID in the profile, credentials are taken from AwsDateien. If
                // that yields none, or an ID is set, the secret is the supplied password or is
                // asked for.
                S3Zugang? zugang = string.IsNullOrEmpty(profil.Benutzer) ? AwsDateien.Zugang(null, null) : null;
                if (zugang is null) {
                    string secret = kennwort ?? (await dialog.KennwortAsync(
                        "Secret Access Key für " + profil.Benutzer, abbruch).ConfigureAwait(false)
                        ?? throw new AnmeldungException("Anmeldung vom Benutzer abgebrochen."));
                    zugang = new S3Zugang(profil.Benutzer, secret);
                }
                // Only the Keine setting gives plain HTTP; the TLS setting and any other value use
                // HTTPS.
                string schema = profil.Verschluesselung == Verschluesselung.Keine ? "http" : "https";
                var wacheS3 = new Zertifikatswache(profil, BekannteZertifikateDatei);
                // The endpoint defaults to s3.amazonaws.com. The region comes from the profile,
                // then AwsDateien, then "us-east-1". Listing buckets serves as the probe request.
                return await MitProbeAsync(wacheS3, dialog, schema == "https", () => new S3Dateisystem(
                    new S3Client(new S3Optionen {
                        Endpunkt = new Uri($"{schema}://{(string.IsNullOrEmpty(profil.Host) ? "s3.amazonaws.com" : profil.Host)}:{profil.WirksamerPort}"),
                        Region = !string.IsNullOrEmpty(profil.S3Region) ? profil.S3Region : AwsDateien.Region(null, null) ?? "us-east-1",
                        Zugang = zugang,
                        Acl = string.IsNullOrWhiteSpace(profil.S3Acl) ? null : profil.S3Acl.Trim(),
                        Proxy = HttpProxy(profil.Proxy), Verbinde = verbinde,
                        ZertifikatPruefen = wacheS3.Pruefe,
                        Fortsetzen = profil.S3Fortsetzen
                    })), s => s.Client.ListeBucketsAsync(abbruch), abbruch).ConfigureAwait(false);
            }
            case Protokoll.WebDav: {
                // Unlike FTP and S3, a cancelled prompt here goes on with an empty password
                // instead of aborting.
                string kennwortDav = kennwort ?? (await dialog.KennwortAsync(
                    "Kennwort für " + profil.Benutzer + "@" + profil.Host, abbruch).ConfigureAwait(false) ?? "");
                string schema = profil.Verschluesselung == Verschluesselung.Keine ? "http" : "https";
                // The remote folder is appended to scheme, host and effective port as the base
                // address, and "/" is used when it is empty.
                var basis = new Uri($"{schema}://{profil.Host}:{profil.WirksamerPort}" +
                    (string.IsNullOrEmpty(profil.EntfernterOrdner) ? "/" : profil.EntfernterOrdner));
                var wacheDav = new Zertifikatswache(profil, BekannteZertifikateDatei);
                // The probe asks for information on the base path, and the timeout defaults to 60
                // seconds.
                return await MitProbeAsync(wacheDav, dialog, schema == "https", () => new WebDavDateisystem(
                    new WebDavClient(new WebDavOptionen {
                        Basis = basis,
                        Benutzer = profil.Benutzer, Kennwort = kennwortDav, Proxy = HttpProxy(profil.Proxy), Verbinde = verbinde,
                        ZertifikatPruefen = wacheDav.Pruefe,
                        Zeitlimit = profil.ZeitlimitSekunden > 0 ? TimeSpan.FromSeconds(profil.ZeitlimitSekunden) : TimeSpan.FromSeconds(60)
                    })), s => s.InfoAsync(basis.AbsolutePath, abbruch), abbruch).ConfigureAwait(false);
            }
            case Protokoll.Scp: {
                var optionen = await SshOptionenAsync(profil, dialog, kennwort, sprunghost, abbruch).ConfigureAwait(false);
                var scp = await ScpDateisystem.VerbindeAsync(optionen, abbruch).ConfigureAwait(false);
                // SCP gets the time offset through the wrapper, while SFTP below sets it on the
                // file system itself, zero included.
                return Versetzt(profil, scp);
            }
            case Protokoll.Sftp: {
                var optionen = await SshOptionenAsync(profil, dialog, kennwort, sprunghost, abbruch).ConfigureAwait(false);
                var system = await SftpDateisystem.VerbindeAsync(optionen, abbruch, SftpOptionen(profil)).ConfigureAwait(false);
                system.Zeitversatz = TimeSpan.FromMinutes(profil.ZeitversatzMinuten);
                return system;
            }
            default:
                // Reached by any protocol without a built-in case and without a registered
                // factory.
                throw new RemoteException($"Für {profil.Protokoll} ist keine Dateiübertragung eingerichtet.");
        }
    }

    /// <summary>Die SFTP-Optionen zum Profil — bisher nur der externe Serverbefehl;
    /// ein leerer Befehl heisst kein externer Server.</summary>
    public static SftpOptionen SftpOptionen(Sitzungsprofil profil)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // A blank command becomes null and anything else is trimmed.
        return new SftpOptionen { Serverbefehl = string.IsNullOrWhiteSpace(profil.SftpServer) ? null : profil.SftpServer.Trim() };
    }

    /// <summary>Die ProxyOptionen zum Profil: ohne IP-Version gilt der Proxy des Profils, sonst eine Kopie davon
    /// mit der Adressfamilie aus dem Profil.</summary>
    public static ProxyOptionen? Netz(Sitzungsprofil profil)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // Only the exact strings "IPv4" and "IPv6" pick a family; any other value keeps the
        // profile's proxy object unchanged, null included.
        var familie = profil.IpVersion switch { "IPv4" => AddressFamily.InterNetwork, "IPv6" => AddressFamily.InterNetworkV6,
                                                _ => AddressFamily.Unspecified };
        if (familie == AddressFamily.Unspecified) return profil.Proxy;
        ProxyOptionen? p = profil.Proxy;
        // A new object is built even when the profile has no proxy, with the kind Keiner and empty
        // fields, so that the address family still reaches the connection.
        return new ProxyOptionen {
            Art = p?.Art ?? ProxyArt.Keiner, Host = p?.Host ?? "",
            Port = p?.Port ?? 0, Benutzer = p?.Benutzer ?? "", Kennwort = p?.Kennwort ?? "",
            Befehl = p?.Befehl ?? @"connect %host %port\n",
            NamenAmProxyAufloesen = p?.NamenAmProxyAufloesen ?? true, Ausnahmen = p?.Ausnahmen ?? "",
            Adressfamilie = familie
        };
    }

    /// <summary>Der Proxy fuer WebDAV und S3: HTTP bleibt HTTP, SOCKS bleibt SOCKS;
    /// andere Arten gehen nicht.</summary>
    internal static IWebProxy? HttpProxy(ProxyOptionen? proxy)
    {
        // Null means no proxy for the HTTP clients.
        if (proxy is null || proxy.Art == ProxyArt.Keiner) return null;
        // Only HTTP and SOCKS4/4a/5 map to a URI scheme; SOCKS4 becomes socks4a when the name is
        // resolved at the proxy. Any other kind throws.
        string schema = proxy.Art switch {
            ProxyArt.Http => "http",
            ProxyArt.Socks4 => proxy.NamenAmProxyAufloesen ? "socks4a" : "socks4",
            ProxyArt.Socks5 => "socks5",
            _ => throw new RemoteException($"Proxy-Art {proxy.Art} geht bei WebDAV und S3 nicht (nur HTTP und SOCKS)."),
        };
        // Credentials are attached only when a proxy user is set.
        var a = new WebProxy(new Uri($"{schema}://{proxy.Host}:{proxy.Port}"));
        if (!string.IsNullOrEmpty(proxy.Benutzer)) a.Credentials = new NetworkCredential(proxy.Benutzer, proxy.Kennwort);
        return a;
    }

    /// <summary>Prueft die Verbindung mit einer harmlosen Anfrage, bevor ein Lesen oder Schreiben still daran scheitert.
    /// Nur bei TLS; ohne Verschluesselung wird das Dateisystem ohne Probe erzeugt.</summary>
    private static async Task<IDateisystem> MitProbeAsync<T>(Zertifikatswache wache, ISitzungsDialog dialog, bool tls,
        Func<T> erzeuge, Func<T, Task> probe, CancellationToken abbruch) where T : IDateisystem
    {
        // Plain HTTP has no certificate to check, so the file system is created without a request.
        if (!tls) return erzeuge();
        // Creation and probe run inside the guard, so that a rejected certificate surfaces during
        // this call.
        return await wache.VerbindeAsync<IDateisystem>(dialog, async () => {
            T system = erzeuge();
            try { await probe(system).ConfigureAwait(false); }
            catch (Exception e) when (wache.Abgelehnt is not null || e is OperationCanceledException) {
                await system.DisposeAsync().ConfigureAwait(false);   // nicht liegenlassen
                throw;
            }
            catch (Exception e) when (e is not OperationCanceledException) { dialog.Protokoll("Probeanfrage: " + e.Message); }
            return system;
        }, abbruch).ConfigureAwait(false);
    }

    /// <summary>Versetzt die Zeiten des Dateisystems um den Zeitversatz des Profils, falls einer eingestellt ist.</summary>
    private static IDateisystem Versetzt(Sitzungsprofil profil, IDateisystem system)
        => profil.ZeitversatzMinuten != 0
            ? new ZeitversetztesDateisystem(system, TimeSpan.FromMinutes(profil.ZeitversatzMinuten))
            : system;

    /// <summary>Ersetzt ein ~ zu Beginn durch das Benutzerverzeichnis und Umgebungsvariablen durch ihren Wert.
    /// Rueckgabe: der erweiterte Pfad.</summary>
    public static string ErweiterePfad(string pfad)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        // Only a leading ~ is replaced with the profile folder, and the rest is kept as is, so
        // "~/id" becomes the home folder followed by "/id".
        if (pfad.StartsWith('~')) {
            pfad = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + pfad[1..];
        }
        // Environment variables are expanded after the tilde step, so a variable in the home
        // folder path is expanded too.
        return Environment.ExpandEnvironmentVariables(pfad);
    }
}
