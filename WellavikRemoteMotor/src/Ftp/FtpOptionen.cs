using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Ftp;

/// <summary>Ob und wie die FTP-Verbindung mit TLS gesichert wird.</summary>
public enum FtpTls
{
    /// <summary>Ohne TLS.</summary>
    Keines,
    /// <summary>TLS nach <c>AUTH TLS</c> auf der gewöhnlichen Verbindung (FTPES, Port 21).</summary>
    Explizit,
    /// <summary>TLS vom ersten Byte an (FTPS, Port 990).</summary>
    Implizit,
}

/// <summary>Wie der <see cref="FtpClient"/> den Server erreicht und sich anmeldet.</summary>
public sealed class FtpOptionen
{
    /// <summary>Rechnername oder Adresse des Servers.</summary>
    public string Host { get; set; } = "";

    /// <summary>Der Port; 0 nimmt 21, bei implizitem TLS 990.</summary>
    public int Port { get; set; }

    /// <summary>Der Benutzer; leer meldet sich als <c>anonymous</c> an.</summary>
    public string Benutzer { get; set; } = "";

    public string Kennwort { get; set; } = "";

    public FtpTls Tls { get; set; }

    /// <summary>Ein Proxy; die FTP-Arten (<see cref="ProxyArt.FtpBenutzerAmHost"/>, <see cref="ProxyArt.FtpSite"/>,
    /// <see cref="ProxyArt.FtpOpen"/>) meldet der Client selbst am Proxy an. Gilt nicht, wenn
    /// <see cref="Verbinde"/> gesetzt ist.</summary>
    public ProxyOptionen? Proxy { get; set; }

    /// <summary>Öffnet den Strom zu Host und Port selbst, etwa durch einen Tunnel; statt des Proxys.</summary>
    public Func<string, int, CancellationToken, Task<Stream>>? Verbinde { get; set; }

    /// <summary>Aktiver Modus: der Server verbindet sich für die Daten mit dem Client (EPRT oder PORT).</summary>
    public bool Aktiv { get; set; }

    /// <summary>In diesem Abstand geht ein NOOP über eine ruhende Steuerverbindung; null schaltet es ab.</summary>
    public TimeSpan Keepalive { get; set; }

    /// <summary>Die Kodierung der Befehle und Namen; ohne sie UTF-8.</summary>
    public Encoding? Kodierung { get; set; }

    /// <summary>Entscheidet über das Zertifikat des Servers, auf der Steuer- und jeder Datenverbindung; ohne sie
    /// gilt die Prüfung des Systems.</summary>
    public Func<X509Certificate2, SslPolicyErrors, bool>? ZertifikatPruefen { get; set; }

    /// <summary>Wie lange auf Verbindung und Antwort gewartet wird.</summary>
    public TimeSpan Zeitlimit { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Erhält jeden Befehl und jede Antwort der Steuerverbindung; Kennwörter verdeckt.</summary>
    public Action<string>? Protokoll { get; set; }
}
