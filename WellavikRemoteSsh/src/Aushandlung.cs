/*
 * Negotiates the algorithms for one SSH key exchange from the client's and server's KEXINIT lists.
 * Waehle runs each category through Erster, which takes the first client name the server also
 * offers, so the client's order decides. Pseudo names (ext-info-*, kex-strict-*) are removed
 * before key exchange matching. They are still read from the raw lists to set the StrictKex and
 * ServerSendetExtInfo flags. A MAC name is only negotiated for a direction whose cipher IstAead
 * does not recognise.
 */
using System.Linq;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Ergebnis der Algorithmus-Aushandlung (RFC 4253 § 7.1).</summary>
public sealed record Aushandlungsergebnis(
    string Kex,
    string HostSchluessel,
    string ChiffreClientServer,
    string ChiffreServerClient,
    string MacClientServer,
    string MacServerClient,
    string KompressionClientServer,
    string KompressionServerClient,
    bool StrictKex,
    bool ServerSendetExtInfo);

/// <summary>
/// Wählt aus zwei Algorithmenlisten je den ersten Client-Wunsch, den auch der Server unterstützt.
/// Die Wünsche-Reihenfolge entscheidet (RFC 4253 § 7.1); Mehrheiten zwischen Listen gibt es nicht.
/// Nach AEAD-Verfahren entfallen die MAC-Namen.
/// </summary>
public static class Aushandlung
{
    /// <summary>Strict KEX — Client-Seite.</summary>
    public const string StrictKexClient = "kex-strict-c-v00@openssh.com";
    /// <summary>
    /// The server puts this marker in its kex list. Together with StrictKexClient from the client
    /// it switches on StrictKex in Waehle.
    /// </summary>
    public const string StrictKexServer = "kex-strict-s-v00@openssh.com";
    public const string ExtInfoClient = "ext-info-c";

    public static Aushandlungsergebnis Waehle(KexInit client, KexInit server, bool ersterAustausch)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(server);

        var kexClient = client.Kex.Where(name => !IstPseudo(name)).ToList();
        var kexServer = server.Kex.Where(name => !IstPseudo(name)).ToList();

        // Example: client [curve25519-sha256, ecdh-sha2-nistp256], server [ecdh-sha2-nistp256,
        // curve25519-sha256]. The first entries differ, so Erster walks the client list and
        // returns curve25519-sha256.
        var kex = kexClient.Count > 0 && kexServer.Count > 0 && kexClient[0] == kexServer[0]
            ? kexClient[0]
            : Erster(kexClient, kexServer, "Schlüsseltausch");
        var chiffreClientServer = Erster(client.ChiffreClientServer, server.ChiffreClientServer, "Chiffre Client→Server");
        var chiffreServerClient = Erster(client.ChiffreServerClient, server.ChiffreServerClient, "Chiffre Server→Client");

        // For an AEAD cipher the MAC field stays empty instead of calling Erster, so a missing
        // common MAC does not throw for that direction. StrictKex also needs ersterAustausch to be
        // true.
        return new Aushandlungsergebnis(
            Kex: kex,
            HostSchluessel: Erster(client.HostSchluessel, server.HostSchluessel, "Hostschlüssel"),
            ChiffreClientServer: chiffreClientServer,
            ChiffreServerClient: chiffreServerClient,
            MacClientServer: IstAead(chiffreClientServer) ? "" : Erster(client.MacClientServer, server.MacClientServer, "MAC Client→Server"),
            MacServerClient: IstAead(chiffreServerClient) ? "" : Erster(client.MacServerClient, server.MacServerClient, "MAC Server→Client"),
            KompressionClientServer: Erster(client.KompressionClientServer, server.KompressionClientServer, "Kompression Client→Server"),
            KompressionServerClient: Erster(client.KompressionServerClient, server.KompressionServerClient, "Kompression Server→Client"),
            StrictKex: ersterAustausch && client.Kex.Contains(StrictKexClient) && server.Kex.Contains(StrictKexServer),
            ServerSendetExtInfo: server.Kex.Contains("ext-info-s"));
    }

    /// <summary>
    /// Verfahren, die den Integritätsschutz eingebaut haben (AEAD); für sie wird kein MAC ausgehandelt.
    /// </summary>
    public static bool IstAead(string chiffre) => chiffre is
        "chacha20-poly1305@openssh.com" or "aes128-gcm@openssh.com" or "aes256-gcm@openssh.com";

    // ext-info-* und kex-strict-* sind Pseudo-Namen — sie stehen in der KEXINIT-Liste,
    // sind aber kein Schlüsseltausch-Verfahren, also auch nicht wählbar.
    private static bool IstPseudo(string name) =>
        name.StartsWith("ext-info-", StringComparison.Ordinal) ||
        name.StartsWith("kex-strict-", StringComparison.Ordinal);

    /// <summary>
    /// Returns the first client entry that the server list also contains. An empty client list, or
    /// no overlap, throws ProtokollException naming the category and both lists.
    /// </summary>
    private static string Erster(
        System.Collections.Generic.IReadOnlyList<string> client,
        System.Collections.Generic.IReadOnlyList<string> server,
        string was)
    {
        foreach (var name in client)
        {
            if (server.Contains(name))
            {
                return name;
            }
        }

        throw new ProtokollException($"Kein gemeinsamer Algorithmus für {was} (Client: {string.Join(',', client)}; Server: {string.Join(',', server)}).");
    }
}
