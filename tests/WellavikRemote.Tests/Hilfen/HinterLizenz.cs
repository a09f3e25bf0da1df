using System.Runtime.CompilerServices;
using System.Text;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Tests.Hilfen;

/// <summary>
/// Baut SSH-Verbindungen hinter der Lizenzprüfung auf, nur für die Tests: die Kennungszeile des
/// Servers liest dieser Helfer selbst und setzt sie in den Transport; Schlüsseltausch, Prüfung des
/// Hostschlüssels, Anmeldung und Start der Verbindung sind die des Produkts.
/// </summary>
internal static class HinterLizenz
{
    [UnsafeAccessor(UnsafeAccessorKind.Constructor)]
    private static extern SshTransport NeuerTransport(Stream stream, SshTransportOptionen optionen);

    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_server")]
    private static extern ref SshVersion? Server(SshTransport transport);

    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_paket")]
    private static extern ref Paketschicht Paket(SshTransport transport);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "StarteKexAsync")]
    private static extern Task StarteKexAsync(SshTransport transport, CancellationToken abbruch);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "FuehreKexAsync")]
    private static extern Task FuehreKexAsync(SshTransport transport, KexInit server, CancellationToken abbruch);

    /// <summary>Verbindet nach den Optionen: direkt, über ihren Proxy oder ihre Kette von Sprunghosts.</summary>
    public static async Task<SshVerbindung> VerbindeAsync(SshClientOptionen optionen, CancellationToken abbruch = default)
    {
        using SshClient.Frist frist = new(optionen.Zeitlimit, abbruch);
        Stream stream = await SshClient.OeffneStromAsync(optionen, frist, VerbindeAsync, abbruch);
        return await VerbindeAsync(stream, optionen, abbruch);
    }

    /// <summary>Verbindet über einen schon offenen Strom, etwa durch einen Sprunghost.</summary>
    public static async Task<SshVerbindung> VerbindeAsync(Stream stream, SshClientOptionen optionen, CancellationToken abbruch = default)
    {
        using SshClient.Frist frist = new(optionen.Zeitlimit, abbruch);
        (SshTransport transport, _) = await TransportAsync(stream, SshClient.BereiteTransportVor(optionen, frist), frist.Token);
        try
        {
            return await SshClient.MeldeAnUndStarteAsync(transport, optionen, frist);
        }
        catch
        {
            await transport.DisposeAsync();
            throw;
        }
    }

    /// <summary>Der Transport nach dem ersten Schlüsseltausch, noch ohne Anmeldung.</summary>
    public static async Task<(SshTransport Transport, SshVersion Server)> TransportAsync(
        Stream stream, SshTransportOptionen optionen, CancellationToken abbruch = default)
    {
        SshTransport transport = NeuerTransport(stream, optionen);
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(Versionsaustausch.EigeneKennung + "\r\n"), abbruch);
            SshVersion server = Versionsaustausch.Zerlege(await LiesZeileAsync(stream, abbruch), []);
            Server(transport) = server;
            await StarteKexAsync(transport, abbruch);
            while (transport.AnzahlSchluesseltausche == 0)
            {
                ReadOnlyMemory<byte> nachricht = await Paket(transport).EmpfangeAsync(abbruch);
                if (nachricht.Span[0] == SshNachricht.KexInit)
                    await FuehreKexAsync(transport, KexInit.Lies(nachricht.Span), abbruch);
            }
            return (transport, server);
        }
        catch
        {
            transport.Dispose();
            throw;
        }
    }

    private static async Task<string> LiesZeileAsync(Stream stream, CancellationToken abbruch)
    {
        List<byte> zeile = [];
        byte[] ein = new byte[1];
        while (await stream.ReadAsync(ein, abbruch) == 1 && ein[0] != '\n')
            zeile.Add(ein[0]);
        return Encoding.ASCII.GetString([.. zeile]).TrimEnd('\r');
    }
}
