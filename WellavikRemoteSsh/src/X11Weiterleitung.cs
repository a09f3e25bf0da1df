using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Das Ziel eines DISPLAY-Wertes.
/// </summary>
/// <param name="SocketPfad">Der Socket-Pfad bei einem `/…`-Wert, sonst `null`.</param>
/// <param name="Host">Der Rechnername, bei einem Socket-Wert `null`.</param>
/// <param name="Port">Der Anschluss bei einem Netz-Wert, sonst 0.</param>
/// <param name="Nummer">Die Anzeigenummer.</param>
/// <param name="Bildschirm">Die Schirmnummer (meist 0).</param>
public sealed record X11Display(string? SocketPfad, string? Host, int Port, int Nummer, int Bildschirm)
{
    /// <summary>
    /// Liest einen DISPLAY-Wert der Form `[host]:display[.screen]` oder `/pfad/socket:display[.screen]`.
    /// </summary>
    /// <param name="display">Der Wert.</param>
    /// <returns>Das Ziel.</returns>
    /// <exception cref="FormatException">Der Wert ist nicht lesbar.</exception>
    public static X11Display Lies(string display)
    {
        ArgumentException.ThrowIfNullOrEmpty(display);
        // The last colon is used so that a host part containing colons, such as an IPv6 address,
        // stays intact.
        int doppelpunkt = display.LastIndexOf(':');
        if (doppelpunkt < 0)
        {
            throw new FormatException("DISPLAY ohne Nummer: " + display);
        }
        string nummer = display[(doppelpunkt + 1)..];
        int punkt = nummer.IndexOf('.', StringComparison.Ordinal);
        // NumberStyles.None rejects signs and whitespace. For example, "10.2" gives display 10 and
        // screen 2, and "10" gives screen 0.
        int zahl = int.Parse(punkt < 0 ? nummer : nummer[..punkt], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        int schirm = punkt < 0 ? 0 : int.Parse(nummer[(punkt + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        string rechner = display[..doppelpunkt];

        // For "/tmp/.X11-unix/X0:0.1" the socket path is "/tmp/.X11-unix/X0:0", which keeps the
        // display number and drops the screen.
        if (rechner.StartsWith('/'))
        {
            // Der Socket-Pfad reicht bis einschließlich der Anzeigenummer, ohne die Schirmnummer.
            return new X11Display(display[..(doppelpunkt + 1 + (punkt < 0 ? nummer.Length : punkt))], null, 0, zahl, schirm);
        }
        if (rechner.Length == 0 || rechner == "unix")
        {
            if (!OperatingSystem.IsWindows())
            {
                // Ohne Rechnernamen gilt unter Unix der lokale Socket der Anzeige.
                return new X11Display($"/tmp/.X11-unix/X{zahl.ToString(System.Globalization.CultureInfo.InvariantCulture)}", null, 0, zahl, schirm);
            }
            // Unter Windows gilt `:n` als TCP-Anschluss 6000 + n auf dem eigenen Rechner.
        }
        // The TCP port is 6000 plus the display number, so ":2" becomes 6002. An empty host or
        // "unix" maps to 127.0.0.1.
        return new X11Display(null, rechner.Length == 0 || rechner == "unix" ? "127.0.0.1" : rechner, 6000 + zahl, zahl, schirm);
    }
}

/// <summary>
/// X11-Weiterleitung mit Cookie-Ersatz: Der Server erhält nie das echte Cookie, sondern einen zufälligen
/// Ersatzwert. Eingehende X11-Verbindungen werden nur mit diesem Ersatzwert angenommen; zum Anzeigeprogramm
/// geht dann das echte Cookie.
/// </summary>
public sealed class X11Weiterleitung
{
    private const string Protokoll = "MIT-MAGIC-COOKIE-1";
    private int _angenommen;
    private int _abgelehnt;
    /// <summary>
    /// Each instance draws 16 fresh random bytes, which is the value the server sees as 32 hex
    /// characters.
    /// </summary>
    private readonly byte[] _ersatz = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);

    private X11Weiterleitung(X11Display display, byte[]? echt)
    {
        Display = display;
        EchtesCookie = echt;
    }

    /// <summary>Das Display-Ziel des Anzeigeprogramms.</summary>
    public X11Display Display { get; }

    /// <summary>Das gelesene echte Cookie, oder `null`.</summary>
    public byte[]? EchtesCookie { get; }

    /// <summary>Der Ersatzwert, den der Server erhält, hex, 32 Zeichen.</summary>
    public string ErsatzHex => Convert.ToHexStringLower(this._ersatz);

    /// <summary>Die Anzahlen angenommener und abgelehnter Verbindungen.</summary>
    public (int Angenommen, int Abgelehnt) Zaehler => (this._angenommen, this._abgelehnt);

    /// <summary>
    /// Richtet die X11-Weiterleitung mit Ersatz-Cookie ein.
    /// </summary>
    /// <param name="verbindung">Die Verbindung.</param>
    /// <param name="sitzung">Der Sitzungskanal, auf den sich die Anfrage bezieht.</param>
    /// <param name="display">Der DISPLAY-Wert oder `null` für den aus der Umgebung.</param>
    /// <param name="xauthority">Der Pfad der Xauthority-Datei oder `null` für den üblichen.</param>
    /// <param name="abbruch">Ein Abbruchsignal.</param>
    /// <returns>Die Weiterleitung oder `null`, wenn kein DISPLAY gesetzt ist oder die Gegenstelle sie verweigert.</returns>
    public static async Task<X11Weiterleitung?> EinrichtenAsync(
        SshVerbindung verbindung, SshKanal sitzung, string? display, string? xauthority, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(sitzung);

        display ??= Environment.GetEnvironmentVariable("DISPLAY");
        if (string.IsNullOrEmpty(display))
        {
            return null;
        }
        var ziel = X11Display.Lies(display);

        var weiterleitung = new X11Weiterleitung(ziel, LiesCookie(xauthority, ziel));
        // The channel handler is registered before the request is sent, so channels opened right
        // after acceptance find it. It is removed again on refusal or on a remote error.
        Func<KanalWunsch, Func<SshKanal, Task>?> bearbeiter = _ => weiterleitung.BedieneAsync;
        verbindung.MeldeKanalArtAn("x11", bearbeiter);
        try
        {
            // The request asks for a reply, so a refusal arrives as false rather than being
            // silent.
            bool angenommen = await sitzung.AnfrageAsync("x11-req", true, s =>
            {
                s.Bool(false); // nicht nur eine einzige Verbindung
                s.Text(Protokoll);
                s.Text(weiterleitung.ErsatzHex);
                s.Zahl32((uint)ziel.Bildschirm);
            }, abbruch).ConfigureAwait(false);
            if (!angenommen)
            {
                verbindung.MeldeKanalArtAb("x11", bearbeiter);
            }
            return angenommen ? weiterleitung : null;
        }
        catch (RemoteException)
        {
            verbindung.MeldeKanalArtAb("x11", bearbeiter);
            return null;
        }
        catch
        {
            // Abgebrochen oder anders gescheitert: die Weiterleitung gibt es nicht, also auch ihren Bearbeiter nicht.
            verbindung.MeldeKanalArtAb("x11", bearbeiter);
            throw;
        }
    }

    /// <summary>
    /// Liest das echte Cookie aus `~/.Xauthority`.
    /// </summary>
    /// <param name="datei">Der Pfad oder `null`.</param>
    /// <param name="display">Das Ziel.</param>
    /// <returns>Der Wert oder `null`, wenn er nicht steht.</returns>
    public static byte[]? LiesCookie(string? datei, X11Display display)
    {
        ArgumentNullException.ThrowIfNull(display);
        datei ??= Environment.GetEnvironmentVariable("XAUTHORITY")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Xauthority");
        // A missing file or one larger than 1 MiB yields null and no cookie.
        if (!File.Exists(datei) || new FileInfo(datei).Length > 1 << 20)
        {
            return null;
        }
        byte[] daten = File.ReadAllBytes(datei);
        string nummer = display.Nummer.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string rechner = Environment.MachineName;
        byte[]? bester = null;
        int stelle = 0;
        try
        {
            // Each entry is a 2-byte big-endian family followed by four length-prefixed fields:
            // address, display number, protocol name and cookie.
            while (stelle + 2 <= daten.Length)
            {
                ushort art = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(daten.AsSpan(stelle));
                stelle += 2;
                byte[] adresse = Feld(daten, ref stelle);
                string anzeigenummer = System.Text.Encoding.ASCII.GetString(Feld(daten, ref stelle));
                string protokoll = System.Text.Encoding.ASCII.GetString(Feld(daten, ref stelle));
                byte[] cookie = Feld(daten, ref stelle);
                if (protokoll != Protokoll)
                {
                    continue;
                }
                // An empty display number in an entry matches any display.
                if (anzeigenummer == nummer || anzeigenummer == "")
                {
                    // An entry with family 65535 or a family 256 entry naming this machine is
                    // taken at once. Any other match is kept only as a fallback, and the first
                    // such match wins.
                    if (art == 65535 || (art == 256 && System.Text.Encoding.ASCII.GetString(adresse).Equals(rechner, StringComparison.OrdinalIgnoreCase)))
                    {
                        return cookie;
                    }
                    bester ??= cookie;
                }
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // Abgeschnittener Eintrag: Was bis dahin gefunden wurde, gilt.
        }
        return bester;
    }

    private static byte[] Feld(byte[] daten, ref int stelle)
    {
        // A truncated field makes AsSpan throw ArgumentOutOfRangeException, which the caller
        // catches.
        ushort länge = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(daten.AsSpan(stelle));
        stelle += 2;
        byte[] wert = daten.AsSpan(stelle, länge).ToArray();
        stelle += länge;
        return wert;
    }

    /// <summary>
    /// This rounds up to a multiple of 4, the X11 padding, so 5 becomes 8 and 16 stays 16.
    /// </summary>
    private static int Auf4(int n) => (n + 3) & ~3;

    /// <summary>X11-Anfrage: Nur das Anmeldepaar wird ersetzt.</summary>
    private async Task BedieneAsync(SshKanal kanal)
    {
        // Das erste Byte gibt die Byte-Reihenfolge an: 0x42 „MSB-first“, 0x6C „LSB-first“.
        byte[] kopf = await LiesGenauAsync(kanal.Ausgabe, 12).ConfigureAwait(false);
        bool gross = kopf[0] == 0x42;
        if (kopf[0] is not (0x42 or 0x6C))
        {
            Interlocked.Increment(ref this._abgelehnt);
            return;
        }

        ushort namenlänge = LiesZahl16(6, kopf, gross);
        ushort cookielänge = LiesZahl16(8, kopf, gross);
        // Capping both lengths bounds how much gets read before the cookie is checked.
        if (namenlänge > 256 || cookielänge > 256)
        {
            Interlocked.Increment(ref this._abgelehnt);
            return;
        }

        byte[] rest = await LiesGenauAsync(kanal.Ausgabe, Auf4(namenlänge) + Auf4(cookielänge)).ConfigureAwait(false);
        string protokoll = System.Text.Encoding.ASCII.GetString(rest, 0, namenlänge);
        // Only the substitute cookie is accepted. The comparison runs in fixed time, so its
        // duration does not depend on how many bytes match.
        if (protokoll != Protokoll || cookielänge != this._ersatz.Length
            || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(rest.AsSpan(Auf4(namenlänge), cookielänge), this._ersatz))
        {
            Interlocked.Increment(ref this._abgelehnt);
            return;
        }

        string? socket = Display.SocketPfad;
        System.Net.Sockets.Socket? buchse = null;
        try
        {
            if (socket is not null)
            {
                buchse = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
                await buchse.ConnectAsync(new System.Net.Sockets.UnixDomainSocketEndPoint(socket)).ConfigureAwait(false);
            }
            else
            {
                buchse = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
                {
                    NoDelay = true,
                };
                await buchse.ConnectAsync(Display.Host!, Display.Port).ConfigureAwait(false);
            }
        }
        catch
        {
            // Ist der X-Server nicht da, bleibt die Buchse nicht offen liegen.
            buchse?.Dispose();
            throw;
        }

        Stream strom = new System.Net.Sockets.NetworkStream(buchse, ownsSocket: true);
        await using (strom.ConfigureAwait(false))
        {
            byte[] echt = this.EchtesCookie ?? [];
            // Without a real cookie, only the 12-byte header with both lengths at zero is sent.
            // With one, the 18-byte name pads to 20 and a 16-byte cookie stays 16, giving 12 + 20
            // + 16 = 48 bytes.
            byte[] neu = new byte[12 + (echt.Length == 0 ? 0 : Auf4(Protokoll.Length) + Auf4(echt.Length))];
            // The first six bytes (byte order, padding and protocol version) are kept. The rest is
            // rewritten or left at zero.
            kopf.AsSpan(0, 6).CopyTo(neu);
            if (echt.Length > 0)
            {
                SchreibeZahl16(6, Protokoll.Length, neu, gross);
                SchreibeZahl16(8, echt.Length, neu, gross);
                System.Text.Encoding.ASCII.GetBytes(Protokoll).CopyTo(neu, 12);
                echt.CopyTo(neu, 12 + Auf4(Protokoll.Length));
            }
            await strom.WriteAsync(neu).ConfigureAwait(false);
            Interlocked.Increment(ref this._angenommen);
            // No cancellation token is passed, so pumping continues until one side closes.
            await Weiterleitung.PumpeAsync(strom, buchse, kanal, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static async Task<byte[]> LiesGenauAsync(Stream strom, int anzahl)
    {
        var puffer = new byte[anzahl];
        await strom.ReadExactlyAsync(puffer).ConfigureAwait(false);
        return puffer;
    }

    private static ushort LiesZahl16(int stelle, byte[] kopf, bool gross)
        => gross
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(kopf.AsSpan(stelle))
            : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(stelle));

    private static void SchreibeZahl16(int stelle, int wert, byte[] ziel, bool gross)
    {
        if (gross)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(ziel.AsSpan(stelle), (ushort)wert);
            return;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(ziel.AsSpan(stelle), (ushort)wert);
    }
}
