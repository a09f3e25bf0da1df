/*
 * Presents S3 as a path-based file system: the first path segment names a bucket, the rest is the
 * object key, and the root lists all buckets. Teile splits every path. Objekt and AclZiel build on
 * it and throw when a path lacks the parts they need. Folders exist only as keys ending in a slash
 * or as prefixes that a delimited listing reports, so folder renames copy and then delete each key
 * underneath. Writes collect in a Puffer that uploads on close, and disposing this object disposes
 * the client.
 */
using Wellavik.Remote.S3;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Amazon S3 als Dateisystem. Buckets stehen obenauf, die Schlüssel darunter; einen Trenner
/// kennt das Netz nicht, Ordner sind bloß Namen mit einem Schrägstrich am Ende.
/// </summary>
public sealed class S3Dateisystem(S3Client client) : IDateisystem, IAsyncDisposable
{
    /// <summary>
    /// DisposeAsync disposes this client, so it belongs to this file system from construction on.
    /// </summary>
    public S3Client Client { get; } = client;

    /// <summary>
    /// The display name is only the host of the configured endpoint.
    /// </summary>
    public string Name => Client.Optionen.Endpunkt.Host;
    public char Trenner => '/';
    public bool IstLokal => false;
    public bool OhneGrossKlein => false;

    /// <summary>
    /// S3 kann weder anhängen noch Rechte oder Zeiten setzen; dafür kopiert es auf dem Server.
    /// </summary>
    public Faehigkeiten Faehigkeiten => Faehigkeiten.ServerKopie | Faehigkeiten.UmbenennenErsetzt;

    /// <summary>
    /// The home directory is always the root, which lists the buckets.
    /// </summary>
    public Task<string> HeimatAsync(CancellationToken abbruch)
        => Task.FromResult("/");
    public Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        // Slashes on both ends are trimmed before one leading slash is added, so "a/b/" and "/a/b"
        // both give "/a/b", and an empty path gives "/".
        return Task.FromResult("/" + pfad.Trim('/'));
    }

    public async Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        // A null bucket means the path was the root, so buckets are listed instead of objects.
        var (bucket, schluessel) = Teile(pfad);
        if (bucket is null)
        {
            var buckets = await Client.ListeBucketsAsync(abbruch).ConfigureAwait(false);
            return buckets.Select(b => new Dateieintrag
            {
                Name = b.Name,
                Pfad = "/" + b.Name,
                Art = EintragArt.Ordner,
                Geaendert = b.Erstellt
            }).ToList();
        }

        // With the "/" delimiter, deeper keys fold into prefix entries. For the key "fotos" the
        // prefix is "fotos/", while an empty key lists the bucket's top level with prefix "".
        var praefix = schluessel.Length == 0 ? "" : schluessel + "/";
        var objekte = await Client.ListeAsync(bucket, praefix, "/", abbruch).ConfigureAwait(false);
        var liste = new List<Dateieintrag>();
        foreach (var objekt in objekte)
        {
            // Der Ordner selbst steht mit seinem eigenen Schlüssel in der Liste.
            if (objekt.Schluessel == praefix) continue;
            // Cutting the prefix and the trailing slash turns "fotos/urlaub/" under prefix
            // "fotos/" into "urlaub". A name that ends up empty is skipped.
            var name = objekt.Schluessel[praefix.Length..].TrimEnd('/');
            if (name.Length == 0) continue;
            liste.Add(new Dateieintrag
            {
                Name = name,
                Pfad = "/" + bucket + "/" + objekt.Schluessel.TrimEnd('/'),
                Art = objekt.IstPraefix ? EintragArt.Ordner : EintragArt.Datei,
                Groesse = objekt.Groesse,
                Geaendert = objekt.Geaendert,
                // Wie unter UNIX: ein Punkt vorn versteckt.
                Versteckt = name.StartsWith('.')
            });
        }
        return liste;
    }

    public async Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch)
    {
        // The path is normalised first so that the entry's Pfad always has the
        // single-leading-slash form.
        var absolut = await AbsoluterPfadAsync(pfad, abbruch).ConfigureAwait(false);
        // The name is everything after the last slash; for the root "/" it is empty.
        var name = absolut[(absolut.LastIndexOf('/') + 1)..];
        var (bucket, schluessel) = Teile(absolut);
        if (bucket is null)
            return new Dateieintrag { Name = "", Pfad = "/", Art = EintragArt.Ordner };
        // A path that names only a bucket exists exactly when the bucket does.
        if (schluessel.Length == 0)
            return await Client.BucketDaAsync(bucket, abbruch).ConfigureAwait(false)
                ? new Dateieintrag { Name = name, Pfad = absolut, Art = EintragArt.Ordner }
                : null;

        var objekt = await Client.KopfAsync(bucket, schluessel, abbruch).ConfigureAwait(false);
        if (objekt is not null)
            return new Dateieintrag
            {
                Name = name,
                Pfad = absolut,
                Art = EintragArt.Datei,
                Groesse = objekt.Groesse,
                Geaendert = objekt.Geaendert
            };
        // Ein Ordner ist kein Objekt, solange nichts drinsteht: Er ist nur ein Schlüssel mit
        // einem Schrägstrich am Ende. Die Liste antwortet auch auf Präfixe ohne eigenes Objekt.
        var unter = await Client.ListeAsync(bucket, schluessel + "/", "/", abbruch).ConfigureAwait(false);
        // The listing under key + "/" also returns a marker object "key/" on its own. That makes
        // an empty folder created by ErstelleOrdnerAsync count as existing.
        return unter.Count > 0
            ? new Dateieintrag { Name = name, Pfad = absolut, Art = EintragArt.Ordner }
            : null;
    }

    public Task<System.IO.Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch)
    {
        // Objekt throws IOException for the root or a bare bucket, which cannot be read as files.
        var (bucket, schluessel) = Objekt(pfad);
        return Client.OeffneLesenAsync(bucket, schluessel, ab, abbruch);
    }

    public Task<System.IO.Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte,
        CancellationToken abbruch)
    {
        // Only offset 0 is accepted, and the rights argument is ignored.
        if (ab > 0) throw new NotSupportedException(
            "S3 kann nicht anhängen; die Datei wird neu übertragen.");
        var (bucket, schluessel) = Objekt(pfad);
        // Nothing reaches S3 until the returned stream is closed.
        return Task.FromResult<System.IO.Stream>(new Puffer(Client, bucket, schluessel));
    }

    public async Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
    {
        var (bucket, schluessel) = Teile(pfad);
        if (bucket is null) throw new NotSupportedException("Die Wurzel kann nicht angelegt werden.");
        if (schluessel.Length == 0)
        {
            await Client.ErstelleBucketAsync(bucket, abbruch).ConfigureAwait(false);
            return;
        }
        // An empty object whose key ends in a slash stands in for the folder.
        await Client.SchreibeAsync(bucket, schluessel + "/", new MemoryStream(), abbruch)
            .ConfigureAwait(false);
    }

    public async Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        // A path with only a bucket deletes the whole bucket. For a folder, only its marker key
        // "x/" is deleted here, and objects under that prefix are not touched.
        var (bucket, schluessel) = Teile(eintrag.Pfad);
        if (bucket is null) throw new NotSupportedException("Die Wurzel kann nicht gelöscht werden.");
        if (schluessel.Length == 0)
        {
            await Client.LoescheBucketAsync(bucket, abbruch).ConfigureAwait(false);
            return;
        }
        // Ein Ordner ist nur ein Schlüssel mit dem Schrägstrich dran.
        await Client.LoescheAsync(bucket,
            eintrag.Art == EintragArt.Ordner ? schluessel + "/" : schluessel, abbruch)
            .ConfigureAwait(false);
    }

    public async Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
    {
        var (qb, qs) = Objekt(alt);
        var (zb, zs) = Objekt(neu);
        // Without ersetzen, an existing target object makes the call fail before anything is
        // copied.
        if (!ersetzen && await Client.KopfAsync(zb, zs, abbruch).ConfigureAwait(false) is not null)
            throw new IOException(neu + " gibt es schon.");

        // A file is copied before the source is deleted, so a failed copy leaves the source in
        // place.
        if (await Client.KopfAsync(qb, qs, abbruch).ConfigureAwait(false) is not null)
        {
            await Client.KopiereAsync(qb, qs, zb, zs, abbruch).ConfigureAwait(false);
            await Client.LoescheAsync(qb, qs, abbruch).ConfigureAwait(false);
            return;
        }
        // Kein Objekt dieses Namens, also ein Ordner: alles darunter mitnehmen, Schlüssel für
        // Schlüssel auf dem Server kopiert.
        var alle = await Client.ListeAsync(qb, qs + "/", null, abbruch).ConfigureAwait(false);
        if (alle.Count == 0) throw new FileNotFoundException(alt);
        foreach (var a in alle)
            await Client.KopiereAsync(qb, a.Schluessel, zb, zs + "/" + a.Schluessel[(qs.Length + 1)..],
                abbruch).ConfigureAwait(false);
        // Deletion starts only after all copies finish, so a failure during copying leaves the
        // whole source folder intact.
        foreach (var a in alle)
            await Client.LoescheAsync(qb, a.Schluessel, abbruch).ConfigureAwait(false);
    }

    // S3 kennt weder Rechte noch Zeiten.
    public Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch)
        => Task.CompletedTask;
    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
        => Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // The client is disposed synchronously, and the completed ValueTask only satisfies the
        // async signature.
        Client.Dispose();
        await ValueTask.CompletedTask;
    }

    /// <summary>Liest die ACL eines Buckets oder Objekts mitsamt Besitzer.</summary>
    public Task<(string Besitzer, IReadOnlyList<S3Berechtigung> Berechtigungen)>
        LiesAclAsync(string pfad, CancellationToken abbruch)
    {
        // A bare bucket path targets the bucket's own ACL through a null key, while the root
        // throws RemoteException.
        var (bucket, schluessel) = AclZiel(pfad);
        return Client.LiesAclAsync(bucket, schluessel, abbruch);
    }

    public Task SetzeAclAsync(string pfad, string besitzer,
        IReadOnlyList<S3Berechtigung> berechtigungen, CancellationToken abbruch)
    {
        var (bucket, schluessel) = AclZiel(pfad);
        return Client.SetzeAclAsync(bucket, schluessel, besitzer, berechtigungen, abbruch);
    }

    /// <summary>Bucket und Schlüssel; der Schlüssel ohne Schrägstriche drum herum.</summary>
    internal static (string? Bucket, string Schluessel) Teile(string pfad)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        var abgeschnitten = pfad.Trim('/');
        // Only slashes give an empty result, which means the root. "/b/x/y/" becomes bucket "b"
        // with key "x/y", and "/b" becomes bucket "b" with an empty key.
        if (abgeschnitten.Length == 0) return (null, "");
        var schnitt = abgeschnitten.IndexOf('/', StringComparison.Ordinal);
        return schnitt < 0
            ? (abgeschnitten, "")
            : (abgeschnitten[..schnitt], abgeschnitten[(schnitt + 1)..]);
    }

    /// <summary>
    /// Bucket und Schlüssel, an denen die ACL steht; ohne Schlüssel die des Buckets.
    /// </summary>
    private static (string Bucket, string? Schluessel) AclZiel(string pfad)
    {
        var (bucket, schluessel) = Teile(pfad);
        return bucket is null
            ? throw new Gemeinsam.RemoteException("Die Bucket-Liste hat keine ACL.")
            : (bucket, schluessel.Length == 0 ? null : schluessel);
    }

    private static (string Bucket, string Schluessel) Objekt(string pfad)
    {
        var (bucket, schluessel) = Teile(pfad);
        // Both a bucket and a non-empty key are required, otherwise IOException.
        return bucket is not null && schluessel.Length > 0
            ? (bucket, schluessel)
            : throw new IOException(pfad + " ist kein Objekt in einem Bucket.");
    }

    /// <summary>
    /// Puffert, was geschrieben wird, und lädt es erst beim Schließen hoch; S3 braucht die
    /// Länge im Voraus.
    /// </summary>
    private sealed class Puffer(S3Client client, string bucket, string schluessel) : Hochladepuffer
    {
        /// <summary>
        /// The upload runs with CancellationToken.None, so no caller token can interrupt it once
        /// closing starts.
        /// </summary>
        protected override Task LadeHochAsync()
            => client.SchreibeAsync(bucket, schluessel, this, CancellationToken.None);
    }
}
