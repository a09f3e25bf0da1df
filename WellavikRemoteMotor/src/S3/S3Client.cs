using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor;

namespace Wellavik.Remote.S3;

/// <summary>
/// Ein S3-Client über HTTP: Buckets im Pfad hinter dem Endpunkt (Pfad-Stil), jede Anfrage
/// nach AWS Signature Version 4 unterschrieben.
/// </summary>
public sealed class S3Client : IDisposable
{
    /// <summary>
    /// Used only for bodies sent out. Responses have their namespace stripped in XmlAsync.
    /// </summary>
    private const string Namensraum = "http://s3.amazonaws.com/doc/2006-03-01/";
    /// <summary>Der kleinste Teil, den S3 beim Hochladen in Teilen annimmt; nur der letzte darf kleiner sein.</summary>
    private const long MindestTeil = 5 * 1024 * 1024;
    private readonly HttpClient _http;

    public S3Client(S3Optionen optionen)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        Optionen = optionen;
        // The connection settings are fixed here. Later changes to Proxy, Verbinde or
        // ZertifikatPruefen do not reach this client.
        _http = new HttpClient(HttpWeg.Handler(optionen.Proxy, optionen.Verbinde, optionen.ZertifikatPruefen));
    }

    public S3Optionen Optionen { get; }

    public async Task<IReadOnlyList<S3Bucket>> ListeBucketsAsync(CancellationToken abbruch)
    {
        // An empty bucket name gives the path "/", which lists the buckets of the account.
        var xml = await XmlAsync(HttpMethod.Get, "", null, "", abbruch).ConfigureAwait(false);
        return [.. xml.Descendants("Bucket").Select(b =>
            new S3Bucket(b.Element("Name")!.Value, Zeit(b.Element("CreationDate"))))];
    }

    /// <summary>
    /// Alle Schlüssel unter dem Präfix, Seite für Seite; mit Trenner stehen die Unterordner
    /// als gemeinsame Präfixe darin, ohne ihn jeder Schlüssel darunter.
    /// </summary>
    public async Task<IReadOnlyList<S3Objekt>> ListeAsync(string bucket, string praefix, string? trenner,
        CancellationToken abbruch)
    {
        var liste = new List<S3Objekt>();
        string? weiter = null;
        do
        {
            // The order of the parameters does not matter for signing, because Unterschreibe sorts
            // them. Prefix and delimiter encode "/" as %2F.
            var abfrage = "list-type=2&prefix=" + Kodiere(praefix)
                + (trenner is null ? "" : "&delimiter=" + Kodiere(trenner))
                + (weiter is null ? "" : "&continuation-token=" + Kodiere(weiter));
            var xml = await XmlAsync(HttpMethod.Get, bucket, null, abfrage, abbruch).ConfigureAwait(false);
            foreach (var e in xml.Elements())
            {
                if (e.Name == "Contents")
                    liste.Add(new S3Objekt(e.Element("Key")!.Value, false,
                        long.Parse(e.Element("Size")!.Value, CultureInfo.InvariantCulture), Zeit(e.Element("LastModified"))));
                else if (e.Name == "CommonPrefixes")
                    liste.Add(new S3Objekt(e.Element("Prefix")!.Value, true, 0, null));
            }
            // Paging stops when IsTruncated is not "true" or no token comes back.
            weiter = xml.Element("IsTruncated")?.Value == "true" ? xml.Element("NextContinuationToken")?.Value : null;
        }
        while (weiter is not null);
        return liste;
    }

    public async Task<bool> BucketDaAsync(string bucket, CancellationToken abbruch)
    {
        using var antwort = await SendeAsync(HttpMethod.Head, bucket, null, "", null, abbruch).ConfigureAwait(false);
        // A HEAD response has no body, so only the status tells a missing bucket apart. Other
        // failures such as 403 throw.
        if (antwort.StatusCode == HttpStatusCode.NotFound) return false;
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
        return true;
    }

    /// <summary>Größe und Zeit eines Objekts; null, wenn es keines mit genau diesem Schlüssel gibt.</summary>
    public async Task<S3Objekt?> KopfAsync(string bucket, string schluessel, CancellationToken abbruch)
    {
        using var antwort = await SendeAsync(HttpMethod.Head, bucket, schluessel, "", null, abbruch).ConfigureAwait(false);
        if (antwort.StatusCode == HttpStatusCode.NotFound) return null;
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
        // A missing Content-Length is reported as size 0.
        return new S3Objekt(schluessel, false, antwort.Content.Headers.ContentLength ?? 0,
            antwort.Content.Headers.LastModified);
    }

    /// <summary>Liest ein Objekt ab dem Byte <paramref name="ab"/> (Range).</summary>
    public async Task<Stream> OeffneLesenAsync(string bucket, string schluessel, long ab, CancellationToken abbruch)
    {
        // The response is not disposed here, because the returned stream reads from it. Without a
        // Range header the whole object comes back.
        var antwort = await SendeAsync(HttpMethod.Get, bucket, schluessel, "", null, abbruch,
            a => { if (ab > 0) a.Headers.Range = new RangeHeaderValue(ab, null); },
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
        return await antwort.Content.ReadAsStreamAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Schreibt ein Objekt. Was nicht in einen Teil passt, geht in Teilen hoch; mit
    /// <see cref="S3Optionen.Fortsetzen"/> setzt das ein offenes Hochladen desselben Schlüssels fort,
    /// und Teile, die schon gleich auf dem Server liegen, werden nicht noch einmal gesendet.
    /// </summary>
    public async Task SchreibeAsync(string bucket, string schluessel, Stream inhalt, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(inhalt);
        // S3 nimmt höchstens 10 000 Teile; die Größe hängt nur von der Länge ab, damit ein
        // Fortsetzen dieselben Teile bildet.
        var puffer = new byte[Math.Max(MindestTeil, inhalt.CanSeek ? (inhalt.Length - inhalt.Position) / 10_000 + 1 : 0)];
        // Example: 100 GiB left in a seekable stream gives 107 374 182 400 / 10 000 + 1 = 10 737
        // 419 bytes per part. Below about 52 GB the 5 MiB minimum applies, as it does for every
        // stream that cannot seek.
        var n = await inhalt.ReadAtLeastAsync(puffer, puffer.Length, false, abbruch).ConfigureAwait(false);
        // A short first read means everything fits in one request, including empty content.
        // Content of exactly one buffer still goes up in parts.
        if (n < puffer.Length)
        {
            using var antwort = await SendeAsync(HttpMethod.Put, bucket, schluessel, "", puffer.AsMemory(0, n), abbruch,
                MitAcl).ConfigureAwait(false);
            await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
            return;
        }

        var vorhanden = new Dictionary<int, (string ETag, long Groesse)>();
        var upload = Optionen.Fortsetzen
            ? await OffenerUploadAsync(bucket, schluessel, vorhanden, abbruch).ConfigureAwait(false)
            : null;
        upload ??= (await XmlAsync(HttpMethod.Post, bucket, schluessel, "uploads", abbruch, kopf: MitAcl)
            .ConfigureAwait(false)).Element("UploadId")!.Value;
        var kennung = "uploadId=" + Kodiere(upload);
        try
        {
            var teile = new StringBuilder("<CompleteMultipartUpload>");
            // Parts are numbered from 1 and the loop ends on a read of zero bytes. Every read
            // fills the buffer unless the stream ends, so only the last part can be smaller.
            for (var nummer = 1; n > 0; nummer++)
            {
                // The local ETag is a quoted lowercase hex MD5, so it compares equal to what the
                // server lists for an unchanged part.
                var etag = "\"" + Convert.ToHexStringLower(MD5.HashData(puffer.AsSpan(0, n))) + "\"";
                if (!(vorhanden.TryGetValue(nummer, out var da) && da.Groesse == n && da.ETag == etag))
                {
                    using var antwort = await SendeAsync(HttpMethod.Put, bucket, schluessel,
                        $"partNumber={nummer}&{kennung}", puffer.AsMemory(0, n), abbruch).ConfigureAwait(false);
                    await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
                    // The server's ETag is preferred. The computed one stands in only when the
                    // header is absent.
                    etag = antwort.Headers.ETag?.Tag ?? etag;
                }
                // Part numbers ascend by construction, as the completion request requires.
                teile.Append(CultureInfo.InvariantCulture,
                    $"<Part><PartNumber>{nummer}</PartNumber><ETag>{etag}</ETag></Part>");
                n = await inhalt.ReadAtLeastAsync(puffer, puffer.Length, false, abbruch).ConfigureAwait(false);
            }
            teile.Append("</CompleteMultipartUpload>");
            await XmlAsync(HttpMethod.Post, bucket, schluessel, kennung, abbruch,
                Encoding.UTF8.GetBytes(teile.ToString())).ConfigureAwait(false);
        }
        catch when (!Optionen.Fortsetzen)
        {
            // Ohne Fortsetzen bleiben keine halben Uploads auf dem Server liegen.
            using var _ = await SendeAsync(HttpMethod.Delete, bucket, schluessel, kennung, null,
                CancellationToken.None).ConfigureAwait(false);
            // The abort uses no token, so it still runs after cancellation. Its status is not
            // checked, and the original exception is always rethrown. With Fortsetzen the upload
            // stays on the server for a later call.
            throw;
        }
    }

    public async Task ErstelleBucketAsync(string bucket, CancellationToken abbruch)
    {
        // Außerhalb von us-east-1 will S3 die Region im Inhalt.
        byte[]? ort = Optionen.Region is "" or "us-east-1" ? null : Encoding.UTF8.GetBytes(
            $"<CreateBucketConfiguration xmlns=\"{Namensraum}\"><LocationConstraint>{Optionen.Region}</LocationConstraint></CreateBucketConfiguration>");
        // For an empty Region or us-east-1 the request goes out without a body.
        using var antwort = await SendeAsync(HttpMethod.Put, bucket, null, "", ort, abbruch).ConfigureAwait(false);
        // Den eigenen Bucket gibt es schon: kein Fehler, wie bei jedem Ordner.
        if (antwort.StatusCode == HttpStatusCode.Conflict
            && (await antwort.Content.ReadAsStringAsync(abbruch).ConfigureAwait(false)).Contains("BucketAlreadyOwnedByYou"))
            return;
        // Any other conflict, such as a name held by another account, throws. The body was read in
        // full by default, so PruefeAsync can still read it.
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
    }

    public async Task LoescheBucketAsync(string bucket, CancellationToken abbruch)
    {
        using var antwort = await SendeAsync(HttpMethod.Delete, bucket, null, "", null, abbruch).ConfigureAwait(false);
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
    }

    public async Task LoescheAsync(string bucket, string schluessel, CancellationToken abbruch)
    {
        using var antwort = await SendeAsync(HttpMethod.Delete, bucket, schluessel, "", null, abbruch).ConfigureAwait(false);
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
    }

    /// <summary>Kopiert ein Objekt auf dem Server (CopyObject).</summary>
    public Task KopiereAsync(string quellBucket, string quellSchluessel, string zielBucket, string zielSchluessel,
        CancellationToken abbruch)
        => XmlAsync(HttpMethod.Put, zielBucket, zielSchluessel, "", abbruch, kopf: a =>
        {
            MitAcl(a);
            // The source bucket is fully encoded, while the source key keeps its "/".
            a.Headers.Add("x-amz-copy-source", "/" + Kodiere(quellBucket) + "/" + Kodiere(quellSchluessel, true));
        });

    /// <summary>Die ACL eines Buckets oder, mit Schlüssel, eines Objekts; Empfänger sind Konto-IDs,
    /// Gruppen-URIs oder E-Mail-Adressen.</summary>
    public async Task<(string Besitzer, IReadOnlyList<S3Berechtigung> Berechtigungen)> LiesAclAsync(
        string bucket, string? schluessel, CancellationToken abbruch)
    {
        var xml = await XmlAsync(HttpMethod.Get, bucket, schluessel, "acl", abbruch).ConfigureAwait(false);
        var berechtigungen = xml.Descendants("Grant").Select(g =>
        {
            var empfaenger = g.Element("Grantee");
            // ID is tried before URI, then EmailAddress. A grant with none of them gets an empty
            // recipient.
            return new S3Berechtigung((empfaenger?.Element("ID") ?? empfaenger?.Element("URI")
                ?? empfaenger?.Element("EmailAddress"))?.Value ?? "", g.Element("Permission")?.Value ?? "");
        }).ToList();
        return (xml.Element("Owner")?.Element("ID")?.Value ?? "", berechtigungen);
    }

    public async Task SetzeAclAsync(string bucket, string? schluessel, string besitzer,
        IReadOnlyList<S3Berechtigung> berechtigungen, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(berechtigungen);
        XNamespace s3 = Namensraum, xsi = "http://www.w3.org/2001/XMLSchema-instance";
        var xml = new XElement(s3 + "AccessControlPolicy", new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XElement(s3 + "Owner", new XElement(s3 + "ID", besitzer)),
            new XElement(s3 + "AccessControlList", berechtigungen.Select(b =>
            {
                // Die Art des Empfängers steht an seiner Form: URI einer Gruppe, E-Mail oder Konto-ID.
                var (art, feld) = b.Empfaenger.Contains("://", StringComparison.Ordinal) ? ("Group", "URI")
                    : b.Empfaenger.Contains('@') ? ("AmazonCustomerByEmail", "EmailAddress")
                    : ("CanonicalUser", "ID");
                // "://" is checked first, so a group URI containing "@" still counts as a group.
                return new XElement(s3 + "Grant",
                    new XElement(s3 + "Grantee", new XAttribute(xsi + "type", art), new XElement(s3 + feld, b.Empfaenger)),
                    new XElement(s3 + "Permission", b.Recht));
            })));
        // The Content-MD5 below is computed over exactly these unformatted bytes.
        var inhalt = Encoding.UTF8.GetBytes(xml.ToString(SaveOptions.DisableFormatting));
        // Content-MD5 is set through the header callback, which runs before signing, so it is
        // among the signed headers.
        using var antwort = await SendeAsync(HttpMethod.Put, bucket, schluessel, "acl", inhalt, abbruch,
            a => a.Content!.Headers.ContentMD5 = MD5.HashData(inhalt)).ConfigureAwait(false);
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Unterschreibt eine Anfrage nach AWS Signature Version 4: setzt x-amz-date,
    /// x-amz-content-sha256 und Authorization; unterschrieben werden Host und alle Kopfzeilen der Anfrage.
    /// </summary>
    internal static void Unterschreibe(HttpRequestMessage anfrage, string nutzlastHash, S3Zugang zugang,
        string region, DateTime zeit)
    {
        // The stamp appends a literal "Z" without converting, so zeit must already be UTC.
        var stempel = zeit.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        anfrage.Headers.Add("x-amz-date", stempel);
        anfrage.Headers.Add("x-amz-content-sha256", nutzlastHash);
        var adresse = anfrage.RequestUri!;
        // Authority includes the port only when it is not the scheme's default, as the host sent
        // on the wire does.
        var kopf = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["host"] = adresse.Authority };
        // Names are lowercased, values joined by "," and trimmed at the ends only. Authorization
        // is added after this, so it is never signed. A request must be signed only once, or
        // x-amz-date would be added twice.
        foreach (var (name, werte) in anfrage.Headers.NonValidated)
            kopf[name.ToLowerInvariant()] = string.Join(",", werte).Trim();
        if (anfrage.Content is not null)
            foreach (var (name, werte) in anfrage.Content.Headers.NonValidated)
                kopf[name.ToLowerInvariant()] = string.Join(",", werte).Trim();
        // The keys come out sorted, so this list matches the order of the canonical headers.
        var signiert = string.Join(";", kopf.Keys);
        // Die Abfrage nach Namen sortiert; ein Name ohne Wert bekommt ein leeres "=".
        var abfrage = string.Join("&", adresse.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(teil => teil.Split('=', 2)).OrderBy(t => t[0], StringComparer.Ordinal)
            .ThenBy(t => t.Length > 1 ? t[1] : "", StringComparer.Ordinal)
            .Select(t => t[0] + "=" + (t.Length > 1 ? t[1] : "")));
        // The path is used as sent. SendeAsync already encoded it and disables canonicalisation.
        var kanonisch = $"{anfrage.Method.Method}\n{adresse.AbsolutePath}\n{abfrage}\n"
            + string.Concat(kopf.Select(k => k.Key + ":" + k.Value + "\n")) + $"\n{signiert}\n{nutzlastHash}";

        // The scope uses the first eight characters of the stamp, its yyyyMMdd part.
        var bereich = $"{stempel[..8]}/{region}/s3/aws4_request";
        var zuSignieren = $"AWS4-HMAC-SHA256\n{stempel}\n{bereich}\n"
            + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(kanonisch)));
        var schluessel = Encoding.UTF8.GetBytes("AWS4" + zugang.Geheimnis);
        // The key is chained through date, region, service and "aws4_request" in exactly this
        // order.
        foreach (var teil in new[] { stempel[..8], region, "s3", "aws4_request" })
            schluessel = HMACSHA256.HashData(schluessel, Encoding.UTF8.GetBytes(teil));
        var signatur = Convert.ToHexStringLower(HMACSHA256.HashData(schluessel, Encoding.UTF8.GetBytes(zuSignieren)));
        anfrage.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential={zugang.Schluessel}/{bereich}, SignedHeaders={signiert}, Signature={signatur}");
    }

    private async Task<HttpResponseMessage> SendeAsync(HttpMethod methode, string bucket, string? schluessel,
        string abfrage, ReadOnlyMemory<byte>? inhalt, CancellationToken abbruch,
        Action<HttpRequestMessage>? kopf = null, HttpCompletionOption bis = HttpCompletionOption.ResponseContentRead)
    {
        // Pfad und Abfrage sind schon kodiert und gehen genau so hinaus, wie sie unterschrieben sind.
        var pfad = "/" + Kodiere(bucket) + (schluessel is null ? "" : "/" + Kodiere(schluessel, true));
        // Any path in Endpunkt is dropped; only scheme, host and port are kept.
        using var anfrage = new HttpRequestMessage(methode, new Uri(
            Optionen.Endpunkt.GetLeftPart(UriPartial.Authority) + pfad + (abfrage.Length > 0 ? "?" + abfrage : ""),
            new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true }));
        if (inhalt is { } daten) anfrage.Content = new ReadOnlyMemoryContent(daten);
        kopf?.Invoke(anfrage);
        // Headers set by kopf are added before signing, so they are signed too. Without Zugang the
        // request goes out unsigned.
        if (Optionen.Zugang is { } zugang)
            Unterschreibe(anfrage, Convert.ToHexStringLower(SHA256.HashData((inhalt ?? default).Span)),
                zugang, Optionen.Region, DateTime.UtcNow);
        return await _http.SendAsync(anfrage, bis, abbruch).ConfigureAwait(false);
    }

    /// <summary>Sendet und liest die XML-Antwort, ohne Namensraum.</summary>
    private async Task<XElement> XmlAsync(HttpMethod methode, string bucket, string? schluessel, string abfrage,
        CancellationToken abbruch, ReadOnlyMemory<byte>? inhalt = null, Action<HttpRequestMessage>? kopf = null)
    {
        using var antwort = await SendeAsync(methode, bucket, schluessel, abfrage, inhalt, abbruch, kopf)
            .ConfigureAwait(false);
        await PruefeAsync(antwort, abbruch).ConfigureAwait(false);
        var xml = XElement.Parse(await antwort.Content.ReadAsStringAsync(abbruch).ConfigureAwait(false));
        // With the namespace gone, lookups like Element("Key") match by local name.
        foreach (var e in xml.DescendantsAndSelf()) e.Name = e.Name.LocalName;
        // Kopieren und Zusammensetzen melden Fehler auch mit Status 200, im Inhalt.
        return xml.Name == "Error" ? throw new RemoteException(Meldung(200, xml)) : xml;
    }

    /// <summary>Wirft bei einem Fehlerstatus; 404 als <see cref="FileNotFoundException"/>.</summary>
    private static async Task PruefeAsync(HttpResponseMessage antwort, CancellationToken abbruch)
    {
        if (antwort.IsSuccessStatusCode) return;
        XElement? fehler = null;
        // The body may be empty or not XML; the message then carries only the status.
        try { fehler = XElement.Parse(await antwort.Content.ReadAsStringAsync(abbruch).ConfigureAwait(false)); }
        catch (System.Xml.XmlException) { }     // HEAD hat keinen Inhalt.
        var meldung = Meldung((int)antwort.StatusCode, fehler);
        // Disposed here because OeffneLesenAsync does not wrap its response in using.
        antwort.Dispose();
        // BucketDaAsync and KopfAsync check for 404 first, so they never get this exception for a
        // missing entry.
        throw antwort.StatusCode == HttpStatusCode.NotFound
            ? new FileNotFoundException(meldung)
            : new RemoteException(meldung);
    }

    private static string Meldung(int status, XElement? fehler)
        => $"S3 {status}: {fehler?.Element("Code")?.Value} {fehler?.Element("Message")?.Value}".TrimEnd();

    private void MitAcl(HttpRequestMessage anfrage)
    {
        if (Optionen.Acl is { } acl) anfrage.Headers.Add("x-amz-acl", acl);
    }

    private async Task<string?> OffenerUploadAsync(string bucket, string schluessel,
        Dictionary<int, (string ETag, long Groesse)> teile, CancellationToken abbruch)
    {
        var uploads = await XmlAsync(HttpMethod.Get, bucket, null, "uploads&prefix=" + Kodiere(schluessel), abbruch)
            .ConfigureAwait(false);
        // A prefix listing also returns longer keys, so the key is compared exactly. Of several
        // open uploads the last one listed is used.
        var upload = uploads.Elements("Upload").LastOrDefault(u => u.Element("Key")?.Value == schluessel)
            ?.Element("UploadId")?.Value;
        if (upload is null) return null;
        // A marker of "0" starts with the first part.
        string? marke = "0";
        do
        {
            var xml = await XmlAsync(HttpMethod.Get, bucket, schluessel,
                $"part-number-marker={marke}&uploadId={Kodiere(upload)}", abbruch).ConfigureAwait(false);
            foreach (var teil in xml.Elements("Part"))
                teile[int.Parse(teil.Element("PartNumber")!.Value, CultureInfo.InvariantCulture)] =
                    (teil.Element("ETag")!.Value, long.Parse(teil.Element("Size")!.Value, CultureInfo.InvariantCulture));
            marke = xml.Element("IsTruncated")?.Value == "true" ? xml.Element("NextPartNumberMarker")?.Value : null;
        }
        while (marke is not null);
        return upload;
    }

    private static DateTimeOffset? Zeit(XElement? wert)
        => wert is null ? null : DateTimeOffset.Parse(wert.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>Kodiert wie S3 es will (RFC 3986): nur Buchstaben, Ziffern und -_.~ bleiben, auf Wunsch auch „/“.</summary>
    private static string Kodiere(string text, bool schraegstrich = false)
    {
        var aus = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            // Bytes from 128 up are never ASCII letters or digits, so they are always escaped.
            // Example: "ä" becomes "%C3%A4" and a space "%20", with uppercase hex.
            if (char.IsAsciiLetterOrDigit((char)b) || b is (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~'
                || (schraegstrich && b == '/'))
                aus.Append((char)b);
            else
                aus.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return aus.ToString();
    }
}
