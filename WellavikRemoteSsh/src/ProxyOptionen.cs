using System.Net.Sockets;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Wo der Proxy für die SSH-Strecke steht und wie die Verbindung über ihn aufgebaut wird.
/// </summary>
public sealed class ProxyOptionen
{
    /// <summary>Rechnername des Proxys.</summary>
    public string Host { get; set; } = "";

    /// <summary>Port des Proxys.</summary>
    public int Port { get; set; }

    /// <summary>Art des Proxys.</summary>
    public ProxyArt Art { get; set; }

    /// <summary>Adressfamilie für den Verbindungsaufbau.</summary>
    public AddressFamily Adressfamilie { get; set; }

    /// <summary>Benutzername für die Proxyauthentifizierung.</summary>
    public string Benutzer { get; set; } = "";

    /// <summary>Kennwort für die Proxyauthentifizierung.</summary>
    public string Kennwort { get; set; } = "";

    /// <summary>Befehlsmuster mit den Platzhaltern <c>%host</c> und <c>%port</c>.</summary>
    public string Befehl { get; set; } = "connect %host %port\\n";

    /// <summary>Ob der Zielname am Proxy aufgelöst wird.</summary>
    public bool NamenAmProxyAufloesen { get; set; } = true;

    /// <summary>Ziele, die nicht über den Proxy gehen.</summary>
    public string Ausnahmen { get; set; } = "";
}
