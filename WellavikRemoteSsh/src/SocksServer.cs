using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Ein kleiner SOCKS-Server auf Seiten des Programms: Er verhandelt mit einem Programm, das SOCKS 4, 4A oder 5
/// spricht, das gewünschte Verbindungsziel (nur CONNECT, ohne Anmeldung) und antwortet ihm danach.
/// </summary>
public static class SocksServer
{
    /// <summary>
    /// Verhandelt das Schalten des Verbindungsziels eines SOCKS-Programms.
    /// </summary>
    /// <param name="stream">Der Zweig zum Programm.</param>
    /// <param name="abbruch">Ein Abbruchsignal.</param>
    /// <returns>Das gewünschte Ziel sowie die SOCKS-Fassung, in der zu antworten ist.</returns>
    /// <exception cref="ProtokollException">Das Programm spricht weder SOCKS 4 noch SOCKS 5.</exception>
    public static async Task<(string Ziel, int Port, int Version)> AushandelnAsync(
        Stream stream, CancellationToken abbruch)
    {
        // The first byte selects the protocol: 4 covers both SOCKS 4 and 4A, and 5 is SOCKS 5. Any
        // other value is rejected.
        ArgumentNullException.ThrowIfNull(stream);

        byte version = await ByteAsync(stream, abbruch).ConfigureAwait(false);

        if (version == 4)
        {
            byte[] kopf = await GenauAsync(stream, 1 + 2 + 4, abbruch).ConfigureAwait(false); // CD PORT IP
            if (kopf[0] != 0x01)
            {
                throw new ProtokollException("SOCKS 4: nur CONNECT.");
            }
            // The port is big-endian, so the bytes 0x1F 0x90 give 8080.
            int port = (kopf[1] << 8) | kopf[2];
            // Benutzerkennung bis zum Null-Byte; SOCKS 4A schickt danach den NAMEN selbst.
            await TextNullAsync(stream, abbruch).ConfigureAwait(false);
            string ziel;
            // In SOCKS 4A, an address of the form 0.0.0.x with x nonzero means the host name
            // follows the user id. That is why the user id has to be consumed first.
            if (kopf[3] == 0x00 && kopf[4] == 0x00 && kopf[5] == 0x00 && kopf[6] != 0x00)
            {
                ziel = await TextNullAsync(stream, abbruch).ConfigureAwait(false);
            }
            else
            {
                ziel = new System.Net.IPAddress(kopf.AsSpan(3, 4)).ToString();
            }
            return (ziel, port, 4);
        }

        if (version != 0x05)
        {
            throw new ProtokollException($"Unbekannte SOCKS-Version {version}.");
        }

        byte anzahl = await ByteAsync(stream, abbruch).ConfigureAwait(false);
        byte[] verfahren = await GenauAsync(stream, anzahl, abbruch).ConfigureAwait(false);
        // Method 0x00 means "no authentication". If it is missing, 0xFF tells the client that no
        // offered method is acceptable, and the call then throws.
        if (!verfahren.Contains((byte)0x00))
        {
            // Kein Verfahren ohne Anmeldung angeboten.
            await stream.WriteAsync(new byte[] { 0x05, 0xFF }, abbruch).ConfigureAwait(false);
            throw new ProtokollException("SOCKS 5: das Programm bietet keine Verbindung ohne Anmeldung an.");
        }
        await stream.WriteAsync(new byte[] { 0x05, 0x00 }, abbruch).ConfigureAwait(false);

        byte[] anfrage = await GenauAsync(stream, 4, abbruch).ConfigureAwait(false); // VERSION BEFEHL RSV ATYP
        if (anfrage[1] != 0x01)
        {
            // Reply code 0x07 means "command not supported". The reply carries an IPv4 bind
            // address of zeros, so it still has the full ten bytes.
            await stream.WriteAsync(new byte[] { 0x05, 0x07, 0x00, 0x01, 0, 0, 0, 0, 0, 0 }, abbruch).ConfigureAwait(false);
            throw new ProtokollException("SOCKS 5: nur CONNECT.");
        }
        // ATYP 1 is IPv4 (4 bytes), 4 is IPv6 (16 bytes), and 3 is a name with a one-byte length,
        // so at most 255 bytes.
        string host = anfrage[3] switch
        {
            0x01 => new System.Net.IPAddress(await GenauAsync(stream, 4, abbruch).ConfigureAwait(false)).ToString(),
            0x04 => new System.Net.IPAddress(await GenauAsync(stream, 16, abbruch).ConfigureAwait(false)).ToString(),
            0x03 => System.Text.Encoding.ASCII.GetString(
                await GenauAsync(stream, await ByteAsync(stream, abbruch).ConfigureAwait(false), abbruch).ConfigureAwait(false)),
            _ => throw new ProtokollException("SOCKS 5: unbekannte Adressart."),
        };
        byte[] portBytes = await GenauAsync(stream, 2, abbruch).ConfigureAwait(false);
        // The port follows the address and is big-endian here too.
        return (host, (portBytes[0] << 8) | portBytes[1], 5);
    }

    /// <summary>Antwortet dem Programm, ob die Verbindung zustande kam.</summary>
    /// <param name="stream">Der Zweig zum Programm.</param>
    /// <param name="version">Die beim Aushandeln festgestellte SOCKS-Fassung.</param>
    /// <param name="erfolg">`true` bei Erfolg.</param>
    /// <param name="abbruch">Ein Abbruchsignal.</param>
    public static async Task AntworteAsync(Stream stream, int version, bool erfolg, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Die volle Antwort von acht (SOCKS 4) oder zehn (SOCKS 5) Bytes, auch im Fehlerfall.
        byte[] antwort = version == 4
            ? [0x00, erfolg ? (byte)0x5A : (byte)0x5B, 0, 0, 0, 0, 0, 0]
            : [0x05, erfolg ? (byte)0x00 : (byte)0x05, 0x00, 0x01, 0, 0, 0, 0, 0, 0];
        await stream.WriteAsync(antwort, abbruch).ConfigureAwait(false);
    }

    private static async Task<byte> ByteAsync(Stream stream, CancellationToken abbruch)
        => (await GenauAsync(stream, 1, abbruch).ConfigureAwait(false))[0];

    private static async Task<byte[]> GenauAsync(Stream stream, int anzahl, CancellationToken abbruch)
    {
        var puffer = new byte[anzahl];
        int gelesen = 0;
        while (gelesen < anzahl)
        {
            // ReadAsync may return fewer bytes than asked for, so the loop runs until the count is
            // reached. A return of zero means the stream has ended.
            int n = await stream.ReadAsync(puffer.AsMemory(gelesen), abbruch).ConfigureAwait(false);
            if (n == 0)
            {
                throw new ProtokollException("SOCKS-Verbindung vorzeitig beendet.");
            }
            gelesen += n;
        }
        return puffer;
    }

    /// <summary>
    /// Liest einen abschließend null-begrenzten Text.
    /// </summary>
    /// <remarks>Mehr als 255 Bytes ohne abschließendes Null werden abgelehnt.</remarks>
    private static async Task<string> TextNullAsync(Stream stream, CancellationToken abbruch)
    {
        var text = new System.Collections.Generic.List<byte>();
        while (true)
        {
            byte b = await ByteAsync(stream, abbruch).ConfigureAwait(false);
            if (b == 0x00)
            {
                return System.Text.Encoding.ASCII.GetString([.. text]);
            }
            // The length check runs after the terminator test, so 255 bytes plus the null are
            // accepted, while a 256th non-null byte throws.
            if (text.Count >= 255)
            {
                throw new ProtokollException("SOCKS 4: Text zu lang.");
            }
            text.Add(b);
        }
    }
}
