using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.WebDav;

/// <summary>Ein Eintrag aus der Antwort auf PROPFIND, mit unmaskiertem Pfad ohne Schrägstrich am Ende.</summary>
public sealed record WebDavEintrag(string Pfad, bool IstOrdner, long Groesse, DateTimeOffset? Geaendert);

/// <summary>
/// Ein Client für WebDAV (RFC 4918) über HTTP oder HTTPS. Pfade sind die unmaskierten, absoluten
/// Pfade auf dem Server, etwa <c>/dav/ein Ordner/ä.txt</c>; maskiert wird erst für die Adresse.
/// </summary>
public sealed class WebDavClient : IDisposable
{
    private static readonly XNamespace Dav = "DAV:";
    private const string Abfrage = """<?xml version="1.0" encoding="utf-8"?><D:propfind xmlns:D="DAV:"><D:prop>"""
        + "<D:resourcetype/><D:getcontentlength/><D:getlastmodified/></D:prop></D:propfind>";

    private readonly HttpClient _http;
    private readonly TimeSpan _zeitlimit;

    public WebDavClient(WebDavOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        Basis = optionen.Basis;
        _zeitlimit = optionen.Zeitlimit;
        SocketsHttpHandler handler = HttpWeg.Handler(optionen.Proxy, optionen.Verbinde, optionen.ZertifikatPruefen);
        handler.ConnectTimeout = optionen.Zeitlimit;
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // Basic gleich mit der ersten Anfrage, so muss kein Inhalt zweimal gesendet werden.
        if (optionen.Benutzer.Length > 0)
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(optionen.Benutzer + ":" + optionen.Kennwort)));
        }
    }

    /// <summary>Die Adresse des Servers samt Startordner.</summary>
    public Uri Basis { get; }

    /// <summary>PROPFIND: die Eigenschaften des Pfades (Tiefe 0), bei Tiefe 1 dazu die seines Inhalts;
    /// null, wenn es den Pfad nicht gibt.</summary>
    public async Task<IReadOnlyList<WebDavEintrag>?> EigenschaftenAsync(string pfad, int tiefe, CancellationToken abbruch)
    {
        using HttpRequestMessage anfrage = new(new HttpMethod("PROPFIND"), Adresse(pfad, false))
        {
            Content = new StringContent(Abfrage, Encoding.UTF8, "application/xml"),
        };
        anfrage.Headers.Add("Depth", tiefe.ToString(CultureInfo.InvariantCulture));
        using HttpResponseMessage antwort = await SendeAsync(anfrage, abbruch).ConfigureAwait(false);
        if (antwort.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        Pruefe(antwort, pfad);
        XDocument xml = await XDocument.LoadAsync(await antwort.Content.ReadAsStreamAsync(abbruch).ConfigureAwait(false),
            LoadOptions.None, abbruch).ConfigureAwait(false);
        // Eigenschaften, die der Server nicht kennt, stehen leer in einem eigenen propstat und ergeben
        // hier nichts.
        return xml.Descendants(Dav + "response").Select(eintrag => new WebDavEintrag(
            Normalisiere(Uri.UnescapeDataString(new Uri(anfrage.RequestUri!, (string?)eintrag.Element(Dav + "href") ?? "").AbsolutePath)),
            eintrag.Descendants(Dav + "collection").Any(),
            long.TryParse(eintrag.Descendants(Dav + "getcontentlength").FirstOrDefault()?.Value, CultureInfo.InvariantCulture,
                out long groesse) ? groesse : 0,
            DateTimeOffset.TryParse(eintrag.Descendants(Dav + "getlastmodified").FirstOrDefault()?.Value,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset zeit) ? zeit : null)).ToList();
    }

    /// <summary>GET ab dem Byte <paramref name="ab"/>.</summary>
    public async Task<Stream> LiesAsync(string pfad, long ab, CancellationToken abbruch)
    {
        using HttpRequestMessage anfrage = new(HttpMethod.Get, Adresse(pfad, false));
        if (ab > 0)
        {
            anfrage.Headers.Range = new RangeHeaderValue(ab, null);
        }
        HttpResponseMessage antwort = await SendeAsync(anfrage, abbruch).ConfigureAwait(false);
        try
        {
            Pruefe(antwort, pfad);
            // Wer den Bereich übergeht, schickt die Datei von vorn.
            if (ab > 0 && antwort.StatusCode != HttpStatusCode.PartialContent)
            {
                throw new NotSupportedException($"Der Server liest {pfad} nicht ab Byte {ab}.");
            }
            return await antwort.Content.ReadAsStreamAsync(abbruch).ConfigureAwait(false);
        }
        catch
        {
            antwort.Dispose();
            throw;
        }
    }

    /// <summary>PUT des übrigen <paramref name="inhalt"/>; ab einem Byte größer 0 mit Content-Range, was nicht
    /// jeder Server annimmt (dann <see cref="NotSupportedException"/>).</summary>
    public async Task SchreibeAsync(string pfad, Stream inhalt, long ab, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(inhalt);
        using HttpRequestMessage anfrage = new(HttpMethod.Put, Adresse(pfad, false)) { Content = new StreamContent(inhalt) };
        if (ab > 0)
        {
            anfrage.Content.Headers.ContentRange = new ContentRangeHeaderValue(ab, ab + inhalt.Length - inhalt.Position - 1);
        }
        using HttpResponseMessage antwort = await SendeAsync(anfrage, abbruch).ConfigureAwait(false);
        // Ein Server ohne Teil-PUT muss es mit 400 ablehnen (RFC 9110, 9.3.4).
        if (ab > 0 && antwort.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotImplemented)
        {
            throw new NotSupportedException($"Der Server schreibt {pfad} nicht ab Byte {ab}.");
        }
        Pruefe(antwort, pfad);
    }

    /// <summary>MKCOL; false, wenn es dort schon etwas gibt.</summary>
    public async Task<bool> ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
    {
        using HttpRequestMessage anfrage = new(new HttpMethod("MKCOL"), Adresse(pfad, false));
        using HttpResponseMessage antwort = await SendeAsync(anfrage, abbruch).ConfigureAwait(false);
        if (antwort.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            return false;
        }
        Pruefe(antwort, pfad);
        return true;
    }

    /// <summary>DELETE; ein Ordner samt Inhalt.</summary>
    public async Task LoescheAsync(string pfad, bool ordner, CancellationToken abbruch)
    {
        using HttpRequestMessage anfrage = new(HttpMethod.Delete, Adresse(pfad, ordner));
        using HttpResponseMessage antwort = await SendeAsync(anfrage, abbruch).ConfigureAwait(false);
        Pruefe(antwort, pfad);
    }

    /// <summary>MOVE, mit <paramref name="kopieren"/> COPY, auf dem Server; ein vorhandenes Ziel wird nur
    /// mit <paramref name="ersetzen"/> überschrieben, sonst <see cref="IOException"/>.</summary>
    public async Task VerschiebeAsync(string quelle, string ziel, bool ersetzen, bool kopieren, CancellationToken abbruch)
    {
        // Ordner tragen in der Adresse einen Schrägstrich am Ende, ohne ihn leiten manche Server um.
        WebDavEintrag eintrag = (await EigenschaftenAsync(quelle, 0, abbruch).ConfigureAwait(false))?.FirstOrDefault()
            ?? throw new FileNotFoundException($"Nicht gefunden: {quelle}", quelle);
        using HttpRequestMessage anfrage = new(new HttpMethod(kopieren ? "COPY" : "MOVE"), Adresse(quelle, eintrag.IstOrdner));
        anfrage.Headers.Add("Destination", Adresse(ziel, eintrag.IstOrdner).AbsoluteUri);
        anfrage.Headers.Add("Overwrite", ersetzen ? "T" : "F");
        using HttpResponseMessage antwort = await SendeAsync(anfrage, abbruch).ConfigureAwait(false);
        if (antwort.StatusCode == HttpStatusCode.PreconditionFailed)
        {
            throw new IOException(ziel + " gibt es schon.");
        }
        Pruefe(antwort, quelle);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Die Adresse zum Pfad, jeder Abschnitt für sich maskiert; ein Ordner mit „/“ am Ende.</summary>
    private Uri Adresse(string pfad, bool ordner)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        string weg = "/" + string.Join('/', pfad.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        return new Uri(Basis, ordner && weg.Length > 1 ? weg + "/" : weg);
    }

    /// <summary>„/“ und die Abschnitte dazwischen, ohne leere.</summary>
    internal static string Normalisiere(string pfad) => "/" + string.Join('/', pfad.Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Sendet; bis die Kopfzeilen der Antwort da sind, gilt das Zeitlimit, beim Hochladen nur fürs Verbinden.</summary>
    private async Task<HttpResponseMessage> SendeAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
    {
        using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        if (anfrage.Method != HttpMethod.Put)
        {
            frist.CancelAfter(_zeitlimit);
        }
        try
        {
            return await _http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, frist.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!abbruch.IsCancellationRequested)
        {
            throw new TimeoutException($"{anfrage.Method} {anfrage.RequestUri}: keine Antwort in {_zeitlimit}.");
        }
        catch (HttpRequestException fehler)
        {
            throw new RemoteException($"{anfrage.Method} {anfrage.RequestUri}: {fehler.Message}", fehler);
        }
    }

    /// <summary>Wirft zu einem Fehlerstatus: 401 als Anmeldefehler, 404 als fehlende Datei.</summary>
    private static void Pruefe(HttpResponseMessage antwort, string pfad)
    {
        if (antwort.IsSuccessStatusCode)
        {
            return;
        }
        string meldung = $"{antwort.RequestMessage?.Method} {pfad}: {(int)antwort.StatusCode} {antwort.ReasonPhrase}";
        throw antwort.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new AnmeldungException(meldung),
            HttpStatusCode.NotFound => new FileNotFoundException(meldung, pfad),
            _ => new RemoteException(meldung),
        };
    }
}
