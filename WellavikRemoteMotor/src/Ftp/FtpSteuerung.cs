using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Ftp;

/// <summary>
/// Eine angemeldete Steuerverbindung mit ihren Datenverbindungen. Wer sie benutzt, hält ihre
/// <see cref="Sperre"/>; ein offener Datenstrom hält sie bis zu seinem Schließen.
/// </summary>
internal sealed class FtpSteuerung : IAsyncDisposable
{
    private readonly FtpOptionen _o;
    private readonly string _host;
    /// <summary>
    /// The unwrapped connection; active mode reads the local address from it even after TLS wraps
    /// _strom.
    /// </summary>
    private readonly Stream _roh;
    private readonly SslClientAuthenticationOptions _tls;
    private Stream _strom;
    /// <summary>
    /// Bytes from _anfang to _ende are received but not yet returned as lines. They carry over
    /// between replies.
    /// </summary>
    private byte[] _puffer = new byte[4096];
    private int _anfang, _ende;
    /// <summary>
    /// Once EPSV or EPRT fails, this connection uses only PASV or PORT from then on.
    /// </summary>
    private bool _epsv = true, _eprt = true;

    private FtpSteuerung(FtpOptionen o, string host, Stream roh)
    {
        _o = o;
        _host = host;
        _roh = _strom = roh;
        Kodierung = o.Kodierung ?? Encoding.UTF8;
        // Dieselben Optionen für die Steuer- und jede Datenverbindung: so nimmt SslStream die TLS-Sitzung
        // wieder auf, was proftpd und vsftpd auf den Datenverbindungen verlangen. Unter Linux geschieht das
        // nur zu einem Rechnernamen, nicht zu einer Adresse, und nur mit TLS 1.2: eine Sitzung aus TLS 1.3
        // gilt für eine einzige Wiederaufnahme, danach hätte die nächste Datenverbindung keine mehr.
        _tls = new SslClientAuthenticationOptions
        {
            TargetHost = o.Host,
            EnabledSslProtocols = SslProtocols.Tls12,
            RemoteCertificateValidationCallback = (_, zertifikat, _, fehler) => zertifikat is not null
                && (o.ZertifikatPruefen?.Invoke(zertifikat as X509Certificate2 ?? new X509Certificate2(zertifikat), fehler)
                    ?? fehler == SslPolicyErrors.None),
        };
    }

    /// <summary>
    /// At most one holder at a time. An open data stream keeps it until disposed.
    /// </summary>
    public SemaphoreSlim Sperre { get; } = new(1, 1);
    public Encoding Kodierung { get; }
    public string Begruessung { get; private set; } = "";
    public string Systemtyp { get; private set; } = "";
    public HashSet<string> Merkmale { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Das ausgehandelte TLS-Protokoll; ohne TLS <c>null</c>.</summary>
    public string? Tls { get; private set; }

    /// <summary>Verbindet, sichert mit TLS, meldet sich an (bei einem FTP-Proxy erst an ihm) und fragt SYST und FEAT.</summary>
    public static async Task<FtpSteuerung> OeffneAsync(FtpOptionen o, CancellationToken abbruch)
    {
        // The FTP proxy kinds apply only without Verbinde.
        ProxyOptionen? ftpProxy = o.Verbinde is null
            && o.Proxy is { Art: ProxyArt.FtpBenutzerAmHost or ProxyArt.FtpSite or ProxyArt.FtpOpen } p ? p : null;
        // Port 0 gives 21, or 990 with Implizit.
        int port = o.Port > 0 ? o.Port : o.Tls == FtpTls.Implizit ? 990 : 21;
        string host = ftpProxy?.Host ?? o.Host;
        FtpSteuerung s = new(o, host,
            await MitFristAsync(o, host, t => StromAsync(o, host, ftpProxy?.Port ?? port, t), abbruch).ConfigureAwait(false));
        try
        {
            // Implicit TLS comes before the greeting. Explicit TLS comes after it, upon AUTH TLS.
            if (o.Tls == FtpTls.Implizit)
            {
                await s.SichereAsync(abbruch).ConfigureAwait(false);
            }
            (int code, string text) = await s.AntwortAsync(abbruch).ConfigureAwait(false);
            s.Begruessung = code == 220 ? text : throw new FtpException(code, $"{host}: {code} {text}");
            if (o.Tls == FtpTls.Explizit)
            {
                await s.ErwarteAsync("AUTH TLS", abbruch, 234).ConfigureAwait(false);
                await s.SichereAsync(abbruch).ConfigureAwait(false);
            }
            string benutzer = o.Benutzer.Length == 0 ? "anonymous" : o.Benutzer;
            // The target as given to the proxy, with the port only when it is not 21, such as
            // "host:2121".
            string ziel = port == 21 ? o.Host : $"{o.Host}:{port}";
            if (ftpProxy?.Art == ProxyArt.FtpBenutzerAmHost)
            {
                benutzer += "@" + ziel;
            }
            else if (ftpProxy is not null)
            {
                await s.MeldeAnAsync(ftpProxy.Benutzer, ftpProxy.Kennwort, abbruch).ConfigureAwait(false);
                await s.ErwarteAsync((ftpProxy.Art == ProxyArt.FtpSite ? "SITE " : "OPEN ") + ziel, abbruch, 200, 220, 230, 250)
                    .ConfigureAwait(false);
            }
            await s.MeldeAnAsync(benutzer, o.Kennwort, abbruch).ConfigureAwait(false);
            if (o.Tls != FtpTls.Keines)
            {
                // PROT P needs PBSZ first. Both come after login.
                await s.ErwarteAsync("PBSZ 0", abbruch, 200).ConfigureAwait(false);
                await s.ErwarteAsync("PROT P", abbruch, 200).ConfigureAwait(false);
            }
            (code, text) = await s.BefehlAsync("SYST", abbruch).ConfigureAwait(false);
            // A refused SYST leaves Systemtyp empty and is not an error.
            s.Systemtyp = code == 215 ? text : "";
            (code, text) = await s.BefehlAsync("FEAT", abbruch).ConfigureAwait(false);
            // FEAT nennt je Zeile, eingerückt, ein Merkmal samt Angaben: „ MLST type*;size*;“ gibt „MLST“.
            foreach (string zeile in code == 211 ? text.Split('\n').Where(z => z.StartsWith(' ')) : [])
            {
                s.Merkmale.Add(zeile.Trim().Split(' ')[0]);
            }
            if (s.Merkmale.Contains("UTF8") && s.Kodierung.CodePage == Encoding.UTF8.CodePage)
            {
                // The reply is ignored; the configured encoding stays in use either way.
                await s.BefehlAsync("OPTS UTF8 ON", abbruch).ConfigureAwait(false);
            }
            // Binary mode, so sizes and REST offsets count bytes.
            await s.ErwarteAsync("TYPE I", abbruch, 200).ConfigureAwait(false);
            return s;
        }
        catch
        {
            await s.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>USER und, wenn der Server es verlangt, PASS.</summary>
    private async Task MeldeAnAsync(string benutzer, string kennwort, CancellationToken abbruch)
    {
        // 230 means logged in without a password.
        if ((await ErwarteAsync("USER " + benutzer, abbruch, 230, 331).ConfigureAwait(false)).Code == 331)
        {
            // 202 means the password was not needed.
            await ErwarteAsync("PASS " + kennwort, abbruch, 230, 202).ConfigureAwait(false);
        }
    }

    /// <summary>Schickt einen Befehl und gibt die Antwort, welche auch immer.</summary>
    public async Task<(int Code, string Text)> BefehlAsync(string befehl, CancellationToken abbruch)
    {
        _o.Protokoll?.Invoke("> " + (befehl.StartsWith("PASS ", StringComparison.Ordinal) ? "PASS ****" : befehl));
        await _strom.WriteAsync(Kodierung.GetBytes(befehl + "\r\n"), abbruch).ConfigureAwait(false);
        await _strom.FlushAsync(abbruch).ConfigureAwait(false);
        return await AntwortAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>Schickt einen Befehl; eine Antwort mit einem anderen als den erwarteten Codes wirft eine <see cref="FtpException"/>.</summary>
    public async Task<(int Code, string Text)> ErwarteAsync(string befehl, CancellationToken abbruch, params int[] erwartet)
    {
        (int code, string text) = await BefehlAsync(befehl, abbruch).ConfigureAwait(false);
        return erwartet.Contains(code) ? (code, text)
            : throw new FtpException(code, $"{(befehl.StartsWith("PASS ", StringComparison.Ordinal) ? "PASS" : befehl)}: {code} {text}");
    }

    /// <summary>Liest eine Antwort, auch eine mehrzeilige („123-“ bis „123 “); die Codes am Zeilenanfang fallen weg.</summary>
    public Task<(int Code, string Text)> AntwortAsync(CancellationToken abbruch) => MitFristAsync(_o, _host, async frist =>
    {
        string erste = await ZeileAsync(frist).ConfigureAwait(false);
        // A reply must begin with three digits, or the peer is not speaking FTP.
        if (erste.Length < 3 || !int.TryParse(erste.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out int code))
        {
            throw new ProtokollException($"{_host} antwortet nicht nach FTP: {erste}");
        }
        List<string> zeilen = [erste.Length > 4 ? erste[4..] : ""];
        // A reply is multi-line only if "-" follows the code. It ends at a line with the same code
        // and a space, or the bare code. Lines without the code are kept whole.
        for (bool ende = erste.Length < 4 || erste[3] != '-'; !ende;)
        {
            string zeile = await ZeileAsync(frist).ConfigureAwait(false);
            bool mitCode = zeile.StartsWith(erste[..3], StringComparison.Ordinal) && (zeile.Length == 3 || zeile[3] is ' ' or '-');
            ende = mitCode && (zeile.Length == 3 || zeile[3] == ' ');
            zeilen.Add(!mitCode ? zeile : zeile.Length > 4 ? zeile[4..] : "");
        }
        return (code, string.Join('\n', zeilen));
    }, abbruch);

    private async Task<string> ZeileAsync(CancellationToken abbruch)
    {
        while (true)
        {
            // Only the unread range is searched.
            int neu = Array.IndexOf(_puffer, (byte)'\n', _anfang, _ende - _anfang);
            if (neu >= 0)
            {
                string zeile = Kodierung.GetString(_puffer, _anfang, neu - _anfang).TrimEnd('\r');
                _anfang = neu + 1;
                _o.Protokoll?.Invoke("< " + zeile);
                return zeile;
            }
            // Unread bytes move to the front before more are read. The buffer doubles only when a
            // single unfinished line fills it.
            Buffer.BlockCopy(_puffer, _anfang, _puffer, 0, _ende -= _anfang);
            _anfang = 0;
            if (_ende == _puffer.Length)
            {
                Array.Resize(ref _puffer, _puffer.Length * 2);
            }
            int n = await _strom.ReadAsync(_puffer.AsMemory(_ende), abbruch).ConfigureAwait(false);
            // A read of 0 means the server closed the connection.
            _ende += n > 0 ? n : throw new RemoteException($"{_host} hat die Steuerverbindung beendet.");
        }
    }

    /// <summary>
    /// Öffnet die Datenverbindung für einen Übertragungsbefehl (RETR, STOR, APPE, MLSD, LIST): passiv oder
    /// aktiv, ab <paramref name="ab"/> > 0 nach REST, und nach der Zusage (125 oder 150) mit TLS, wenn die
    /// Steuerverbindung TLS hat.
    /// </summary>
    public async Task<Stream> DatenAsync(string befehl, long ab, CancellationToken abbruch)
    {
        // In active mode, daten stays null until the server connects back after the command is
        // accepted.
        Stream? daten = null;
        TcpListener? lauscher = null;
        try
        {
            if (_o.Aktiv)
            {
                lauscher = await LauscheAsync(abbruch).ConfigureAwait(false);
            }
            else
            {
                daten = await PassivAsync(abbruch).ConfigureAwait(false);
            }
            if (ab > 0)
            {
                // REST applies to the next command only, so it is sent directly before the
                // transfer command.
                await ErwarteAsync("REST " + ab.ToString(CultureInfo.InvariantCulture), abbruch, 350).ConfigureAwait(false);
            }
            await ErwarteAsync(befehl, abbruch, 125, 150).ConfigureAwait(false);
            // The server connects only after answering the command, so the accept waits until
            // then, bounded by Zeitlimit.
            daten ??= new NetworkStream(await MitFristAsync(_o, _host, t => lauscher!.AcceptSocketAsync(t).AsTask(), abbruch)
                .ConfigureAwait(false), ownsSocket: true);
            // Tls is set only when the control connection has TLS, and PROT P was sent then.
            if (Tls is not null)
            {
                SslStream ssl = new(daten);
                daten = ssl;
                await TlsAsync(ssl, abbruch).ConfigureAwait(false);
            }
            return daten;
        }
        catch
        {
            if (daten is not null)
            {
                await daten.DisposeAsync().ConfigureAwait(false);
            }
            throw;
        }
        finally
        {
            // The listener is closed in every case; the accepted socket does not depend on it.
            lauscher?.Dispose();
        }
    }

    /// <summary>EPSV, sonst PASV. Die Adresse aus PASV gilt nur ohne Stromöffner und Proxy; sonst wie bei
    /// EPSV der Rechner der Steuerverbindung.</summary>
    private async Task<Stream> PassivAsync(CancellationToken abbruch)
    {
        string host = _host;
        int port;
        (int code, string text) = _epsv ? await BefehlAsync("EPSV", abbruch).ConfigureAwait(false) : (0, "");
        if (code == 229)
        {
            // „229 Entering Extended Passive Mode (|||6446|)“
            port = int.Parse(text.Split('|')[^2], CultureInfo.InvariantCulture);
        }
        else
        {
            // EPSV failed or was skipped, so from now on only PASV is used.
            _epsv = false;
            (_, text) = await ErwarteAsync("PASV", abbruch, 227).ConfigureAwait(false);
            // „227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)“
            int[] z = Regex.Match(text, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)").Groups.Values.Skip(1)
                .Select(g => int.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
            if (z.Length != 6)
            {
                throw new ProtokollException($"PASV ohne Adresse: {text}");
            }
            // p1 25 and p2 46 give port 25 * 256 + 46 = 6446.
            port = z[4] * 256 + z[5];
            // The address from PASV is used only on a direct connection. Through a tunnel or
            // proxy, the control host is used instead.
            if (_o.Verbinde is null && _o.Proxy is null or { Art: ProxyArt.Keiner })
            {
                host = $"{z[0]}.{z[1]}.{z[2]}.{z[3]}";
            }
        }
        return await MitFristAsync(_o, _host, t => StromAsync(_o, host, port, t), abbruch).ConfigureAwait(false);
    }

    /// <summary>Aktiver Modus: lauscht auf der Adresse der Steuerverbindung und nennt sie mit EPRT, sonst PORT.</summary>
    private async Task<TcpListener> LauscheAsync(CancellationToken abbruch)
    {
        // An IPv4-mapped address becomes plain IPv4, so that PORT and EPRT family 1 get a dotted
        // address.
        IPAddress adresse = (_roh as NetworkStream)?.Socket.LocalEndPoint is IPEndPoint lokal
            ? (lokal.Address.IsIPv4MappedToIPv6 ? lokal.Address.MapToIPv4() : lokal.Address)
            : throw new RemoteException("Der aktive Modus braucht eine direkte Verbindung zum Server.");
        TcpListener lauscher = new(adresse, 0);
        try
        {
            // Port 0 lets the system choose. A backlog of 1 is enough, since one connection is
            // expected.
            lauscher.Start(1);
            int port = ((IPEndPoint)lauscher.LocalEndpoint).Port;
            // EPRT family 1 is IPv4 and 2 is IPv6.
            int familie = adresse.AddressFamily == AddressFamily.InterNetworkV6 ? 2 : 1;
            if (!_eprt || (await BefehlAsync($"EPRT |{familie}|{adresse}|{port}|", abbruch).ConfigureAwait(false)).Code != 200)
            {
                _eprt = false;
                // Port 6446 is sent as ",25,46".
                await ErwarteAsync($"PORT {adresse.ToString().Replace('.', ',')},{port >> 8},{port & 255}", abbruch, 200)
                    .ConfigureAwait(false);
            }
            return lauscher;
        }
        catch
        {
            lauscher.Dispose();
            throw;
        }
    }

    /// <summary>Der Strom zu Host und Port: über den Stromöffner, sonst über den Proxy (die FTP-Arten verbinden direkt).</summary>
    private static Task<Stream> StromAsync(FtpOptionen o, string host, int port, CancellationToken abbruch) =>
        o.Verbinde?.Invoke(host, port, abbruch) ?? ProxyVerbindung.VerbindeAsync(
            o.Proxy is { Art: ProxyArt.FtpBenutzerAmHost or ProxyArt.FtpSite or ProxyArt.FtpOpen } ? null : o.Proxy, host, port, abbruch);

    private async Task SichereAsync(CancellationToken abbruch)
    {
        SslStream ssl = new(_strom);
        _strom = ssl;
        await TlsAsync(ssl, abbruch).ConfigureAwait(false);
        // From now on, every data connection is wrapped in TLS as well.
        Tls = ssl.SslProtocol.ToString();
    }

    private Task TlsAsync(SslStream ssl, CancellationToken abbruch) => MitFristAsync(_o, _host, async t =>
    {
        try
        {
            // Steuer- and data connections share _tls, so the TLS session can be resumed.
            await ssl.AuthenticateAsClientAsync(_tls, t).ConfigureAwait(false);
        }
        catch (AuthenticationException e)
        {
            throw new RemoteException($"TLS mit {_o.Host} kam nicht zustande: {e.Message}", e);
        }
        return true;
    }, abbruch);

    /// <summary>Führt einen Schritt höchstens <see cref="FtpOptionen.Zeitlimit"/> lang aus.</summary>
    private static async Task<T> MitFristAsync<T>(FtpOptionen o, string host, Func<CancellationToken, Task<T>> schritt,
        CancellationToken abbruch)
    {
        using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        // The limit applies to each step on its own, not to a whole operation.
        frist.CancelAfter(o.Zeitlimit);
        try
        {
            return await schritt(frist.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!abbruch.IsCancellationRequested)
        {
            throw new RemoteException($"{host} antwortet nicht binnen {o.Zeitlimit.TotalSeconds} s.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // After SichereAsync this is the SslStream, which also closes the raw connection beneath
        // it.
        await _strom.DisposeAsync().ConfigureAwait(false);
    }
}
