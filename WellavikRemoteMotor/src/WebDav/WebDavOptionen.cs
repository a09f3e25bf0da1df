using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.Remote.WebDav;

/// <summary>Wie der <see cref="WebDavClient"/> den Server erreicht und sich anmeldet.</summary>
public sealed class WebDavOptionen
{
    /// <summary>Die Adresse des Servers samt Startordner, etwa <c>https://host:443/dav/</c>.</summary>
    public Uri Basis { get; set; } = null!;

    /// <summary>Der Benutzer für die Basic-Anmeldung; leer meldet sich nicht an.</summary>
    public string Benutzer { get; set; } = "";

    public string Kennwort { get; set; } = "";

    /// <summary>Ein HTTP-Proxy; gilt nicht, wenn <see cref="Verbinde"/> gesetzt ist.</summary>
    public IWebProxy? Proxy { get; set; }

    /// <summary>Öffnet den Strom zu Host und Port selbst, etwa durch einen Tunnel; statt des Proxys.</summary>
    public Func<string, int, CancellationToken, Task<Stream>>? Verbinde { get; set; }

    /// <summary>Entscheidet über das Zertifikat des Servers; ohne sie gilt die Prüfung des Systems.</summary>
    public Func<X509Certificate2, SslPolicyErrors, bool>? ZertifikatPruefen { get; set; }

    /// <summary>Wie lange auf Verbindung und Antwort gewartet wird; ein Hochladen selbst darf länger dauern.</summary>
    public TimeSpan Zeitlimit { get; set; } = TimeSpan.FromSeconds(60);
}
