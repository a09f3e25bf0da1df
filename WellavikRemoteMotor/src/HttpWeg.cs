using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.Remote.Motor;

/// <summary>Der Weg, auf dem die HTTP-Clients für S3 und WebDAV ihren Server erreichen.</summary>
internal static class HttpWeg
{
    /// <summary>
    /// Ein eigener Verbindungsweg (etwa ein Tunnel) geht vor dem Proxy; ohne Proxy geht es direkt, nicht
    /// über den des Systems. <paramref name="pruefen"/> entscheidet über das Zertifikat des Servers.
    /// </summary>
    public static SocketsHttpHandler Handler(IWebProxy? proxy, Func<string, int, CancellationToken, Task<Stream>>? verbinde,
        Func<X509Certificate2, SslPolicyErrors, bool>? pruefen)
    {
        SocketsHttpHandler handler = new() { Proxy = proxy, UseProxy = proxy is not null && verbinde is null };
        if (verbinde is not null)
        {
            handler.ConnectCallback = async (ziel, abbruch) =>
                await verbinde(ziel.DnsEndPoint.Host, ziel.DnsEndPoint.Port, abbruch).ConfigureAwait(false);
        }
        if (pruefen is not null)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = (_, zertifikat, _, fehler) =>
                zertifikat is X509Certificate2 z && pruefen(z, fehler);
        }
        return handler;
    }
}
