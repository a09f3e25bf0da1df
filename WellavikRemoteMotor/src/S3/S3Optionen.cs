using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.Remote.S3;

/// <summary>Wie der <see cref="S3Client"/> seinen Server erreicht.</summary>
public sealed class S3Optionen
{
    /// <summary>Schema, Host und Port des Servers; die Buckets stehen im Pfad dahinter.</summary>
    public Uri Endpunkt { get; set; } = null!;
    /// <summary>Die Region, für die unterschrieben wird.</summary>
    public string Region { get; set; } = "";
    /// <summary>Der Schlüssel; ohne ihn gehen die Anfragen unsigniert hinaus.</summary>
    public S3Zugang? Zugang { get; set; }
    /// <summary>Die vorgefertigte ACL (x-amz-acl), mit der jedes Objekt geschrieben wird.</summary>
    public string? Acl { get; set; }
    public IWebProxy? Proxy { get; set; }
    /// <summary>Öffnet die Verbindung zu Host und Port selbst, etwa durch einen Tunnel; geht dem Proxy vor.</summary>
    public Func<string, int, CancellationToken, Task<Stream>>? Verbinde { get; set; }
    public Func<X509Certificate2, SslPolicyErrors, bool>? ZertifikatPruefen { get; set; }
    /// <summary>Ob ein abgebrochenes Hochladen in Teilen mit den Teilen auf dem Server weitergeht.</summary>
    public bool Fortsetzen { get; set; }
}

/// <summary>Access Key ID und Secret Access Key.</summary>
public sealed record S3Zugang(string Schluessel, string Geheimnis);

/// <summary>Ein Eintrag der ACL: Konto-ID, Gruppen-URI oder E-Mail-Adresse und das Recht.</summary>
public sealed record S3Berechtigung(string Empfaenger, string Recht);

public sealed record S3Bucket(string Name, DateTimeOffset? Erstellt);

/// <summary>Ein Objekt oder, mit <paramref name="IstPraefix"/>, ein gemeinsamer Präfix der Liste.</summary>
public sealed record S3Objekt(string Schluessel, bool IstPraefix, long Groesse, DateTimeOffset? Geaendert);
