namespace Wellavik.Remote.Motor;

using System.Globalization;
using System.Text;
using Wellavik.Remote.Ssh;

/// <summary>
/// A name with two strings, Lokal and Entfernt; profiles keep these in Ortsprofile, and Kopie
/// copies that list but shares the record instances.
/// </summary>
public sealed record Ortsprofil(string Name, string Lokal, string Entfernt);

/// <summary>
/// Ein gespeichertes oder ad hoc angegebenes Ziel: Protokoll, Adresse, Benutzer und alle Einrichtungen.
/// </summary>
public sealed class Sitzungsprofil
{
    /// <summary>
    /// AusAdresse fills this from an x-name parameter, or else from "user@host" or the bare host.
    /// </summary>
    public string Name { get; set; } = "";
    public Protokoll Protokoll { get; set; } = Protokoll.Sftp;
    public Verschluesselung Verschluesselung { get; set; } = Verschluesselung.Keine;
    public string Host { get; set; } = "";
    /// <summary>
    /// Zero means "use the protocol default"; AusAdresse leaves it at zero when the address has no
    /// port, and WirksamerPort resolves it.
    /// </summary>
    public int Port { get; set; }
    public string Benutzer { get; set; } = "";

    // Anmelden
    public string? Schluesseldatei { get; set; }
    public bool AgentVerwenden { get; set; } = true;
    public bool AgentWeiterleiten { get; set; }
    public bool X11Weiterleiten { get; set; }
    public string? X11Display { get; set; }
    public bool Gssapi { get; set; }
    /// <summary>
    /// AusAdresse stores the fingerprint parameter here only for Ssh, Sftp and Scp, after
    /// SshFingerabdruck has normalised it to a "SHA256:" or "MD5:" form.
    /// </summary>
    public string? Hostschluessel { get; set; }
    public string? EntfernterOrdner { get; set; }
    public string? LokalerOrdner { get; set; }

    // Verbindung
    public ProxyOptionen? Proxy { get; set; }
    public string IpVersion { get; set; } = "Auto";
    public string? Sprunghost { get; set; }
    public bool Kompression { get; set; }
    public int KeepaliveSekunden { get; set; }
    public int ZeitversatzMinuten { get; set; }
    public string Farbe { get; set; } = "";
    public string Notiz { get; set; } = "";

    // Objektspeicher
    public string S3Region { get; set; } = "";
    public string S3Acl { get; set; } = "";
    public bool S3Fortsetzen { get; set; }

    // Terminalsitzung
    public string Terminaltyp { get; set; } = "xterm-256color";
    public string EntfernterBefehl { get; set; } = "";
    public string Zeichensatz { get; set; } = "UTF-8";
    public string SerielleLeitung { get; set; } = "";
    public int Baud { get; set; } = 9600;
    public int Datenbits { get; set; } = 8;
    public bool ZweiStoppbits { get; set; }
    public string Paritaet { get; set; } = "Keine";
    public string Fluss { get; set; } = "XonXoff";
    /// <summary>
    /// Init-only, so the list is filled in place; Kopie builds a new list with the same strings.
    /// </summary>
    public List<string> Weiterleitungen { get; init; } = [];

    // Anzeige
    public string TerminalFarbschema { get; set; } = "Dunkel";
    public string Cursorform { get; set; } = "Block";
    public int Schriftgroesse { get; set; } = 14;
    public int Rueckblick { get; set; } = 100_000;
    public string Glocke { get; set; } = "Blitz";
    public bool RuecktasteStrgH { get; set; }
    public bool Pos1EndeRxvt { get; set; }
    public string Funktionstasten { get; set; } = "Standard";
    public bool AltAlsEscape { get; set; } = true;
    public bool KopierenBeimMarkieren { get; set; } = true;
    public string Wortzeichen { get; set; } = "-_./~:@";
    public string FettAls { get; set; } = "Farbe";
    public bool BeiAusgabeNachUnten { get; set; }
    public string Fenstertitel { get; set; } = "";
    public bool TitelVomServer { get; set; } = true;
    public string BeimEndeSchliessen { get; set; } = "Sauber";
    public bool RueckblickLoeschenErlaubt { get; set; } = true;

    // Fernsteuerung
    public string LokalesEcho { get; set; } = "Auto";
    public string LokaleZeilenbearbeitung { get; set; } = "Auto";
    public bool MausXterm { get; set; }
    public bool CursorBlinkt { get; set; }
    public bool ImplizitesCr { get; set; }
    public bool ImplizitesLf { get; set; }
    public string Rueckmeldung { get; set; } = "";
    public int NeuverschluesselnMinuten { get; set; } = 60;
    public int NeuverschluesselnMegabyte { get; set; } = 1024;
    public bool OhneShell { get; set; }
    /// <summary>
    /// Keys compare ordinally, and Kopie passes the same comparer so copies keep case-sensitive
    /// lookup.
    /// </summary>
    public Dictionary<string, string> EigeneFarben { get; set; } = new(StringComparer.Ordinal);

    // Dateiübertragung
    public string FtpZeichensatz { get; set; } = "";
    public bool FtpAktiv { get; set; }
    /// <summary>
    /// AusAdresse stores the fingerprint parameter here, unchanged, for every protocol outside the
    /// SSH family.
    /// </summary>
    public string? TlsFingerabdruck { get; set; }
    public int ZeitlimitSekunden { get; set; }

    public bool TastaturErlaubt { get; set; } = true;
    public bool MausErlaubt { get; set; } = true;
    public bool AlternativErlaubt { get; set; } = true;
    public bool AnwendungsTastenErlaubt { get; set; } = true;
    public bool GroesseVomServerErlaubt { get; set; } = true;
    public bool VollbildMitAltEnter { get; set; }
    public bool SshAltlasten { get; set; }
    public bool GlockeUeberlast { get; set; } = true;
    public bool VorSchliessenWarnen { get; set; } = true;

    public Uebertragungsvorgaben Uebertragung { get; set; } = new();
    public string ProtokollArt { get; set; } = "Aus";
    public string ProtokollDatei { get; set; } = "";
    public bool ProtokollAnhaengen { get; set; }
    public bool ProtokollOhneDaten { get; set; }
    public List<string> Lesezeichen { get; init; } = [];
    public int ParalleleUebertragungen { get; set; } = 2;
    public List<Ortsprofil> Ortsprofile { get; init; } = [];
    public string? SftpServer { get; set; }
    public Dictionary<string, string> Umgebung { get; init; } = new(StringComparer.Ordinal);
    public bool LetzteOrdnerMerken { get; set; }
    public string? LetzterTerminalOrdner { get; set; }

    /// <summary>
    /// Lists and dictionaries get new instances, dictionaries keep the ordinal comparer, and
    /// Uebertragung is copied through its own Kopie; Proxy and the Ortsprofil entries are assigned
    /// as the same references. Any property added to the class must also be added here, or copies
    /// silently fall back to its default.
    /// </summary>
    public Sitzungsprofil Kopie() => new()
    {
        Name = Name,
        Protokoll = Protokoll,
        Verschluesselung = Verschluesselung,
        Host = Host,
        Port = Port,
        Benutzer = Benutzer,
        Schluesseldatei = Schluesseldatei,
        AgentVerwenden = AgentVerwenden,
        AgentWeiterleiten = AgentWeiterleiten,
        X11Weiterleiten = X11Weiterleiten,
        X11Display = X11Display,
        Gssapi = Gssapi,
        Hostschluessel = Hostschluessel,
        EntfernterOrdner = EntfernterOrdner,
        LokalerOrdner = LokalerOrdner,
        Proxy = Proxy,
        IpVersion = IpVersion,
        Sprunghost = Sprunghost,
        Kompression = Kompression,
        KeepaliveSekunden = KeepaliveSekunden,
        ZeitversatzMinuten = ZeitversatzMinuten,
        Farbe = Farbe,
        Notiz = Notiz,
        S3Region = S3Region,
        S3Acl = S3Acl,
        S3Fortsetzen = S3Fortsetzen,
        Terminaltyp = Terminaltyp,
        EntfernterBefehl = EntfernterBefehl,
        Zeichensatz = Zeichensatz,
        SerielleLeitung = SerielleLeitung,
        Baud = Baud,
        Datenbits = Datenbits,
        ZweiStoppbits = ZweiStoppbits,
        Paritaet = Paritaet,
        Fluss = Fluss,
        Weiterleitungen = [.. Weiterleitungen],
        TerminalFarbschema = TerminalFarbschema,
        Cursorform = Cursorform,
        Schriftgroesse = Schriftgroesse,
        Rueckblick = Rueckblick,
        Glocke = Glocke,
        RuecktasteStrgH = RuecktasteStrgH,
        Pos1EndeRxvt = Pos1EndeRxvt,
        Funktionstasten = Funktionstasten,
        AltAlsEscape = AltAlsEscape,
        KopierenBeimMarkieren = KopierenBeimMarkieren,
        Wortzeichen = Wortzeichen,
        FettAls = FettAls,
        BeiAusgabeNachUnten = BeiAusgabeNachUnten,
        Fenstertitel = Fenstertitel,
        TitelVomServer = TitelVomServer,
        BeimEndeSchliessen = BeimEndeSchliessen,
        RueckblickLoeschenErlaubt = RueckblickLoeschenErlaubt,
        LokalesEcho = LokalesEcho,
        LokaleZeilenbearbeitung = LokaleZeilenbearbeitung,
        MausXterm = MausXterm,
        CursorBlinkt = CursorBlinkt,
        ImplizitesCr = ImplizitesCr,
        ImplizitesLf = ImplizitesLf,
        Rueckmeldung = Rueckmeldung,
        NeuverschluesselnMinuten = NeuverschluesselnMinuten,
        NeuverschluesselnMegabyte = NeuverschluesselnMegabyte,
        OhneShell = OhneShell,
        EigeneFarben = new(EigeneFarben, StringComparer.Ordinal),
        FtpZeichensatz = FtpZeichensatz,
        FtpAktiv = FtpAktiv,
        TlsFingerabdruck = TlsFingerabdruck,
        ZeitlimitSekunden = ZeitlimitSekunden,
        TastaturErlaubt = TastaturErlaubt,
        MausErlaubt = MausErlaubt,
        AlternativErlaubt = AlternativErlaubt,
        AnwendungsTastenErlaubt = AnwendungsTastenErlaubt,
        GroesseVomServerErlaubt = GroesseVomServerErlaubt,
        VollbildMitAltEnter = VollbildMitAltEnter,
        SshAltlasten = SshAltlasten,
        GlockeUeberlast = GlockeUeberlast,
        VorSchliessenWarnen = VorSchliessenWarnen,
        Uebertragung = Uebertragung.Kopie(),
        ProtokollArt = ProtokollArt,
        ProtokollDatei = ProtokollDatei,
        ProtokollAnhaengen = ProtokollAnhaengen,
        ProtokollOhneDaten = ProtokollOhneDaten,
        Lesezeichen = [.. Lesezeichen],
        ParalleleUebertragungen = ParalleleUebertragungen,
        Ortsprofile = [.. Ortsprofile],
        SftpServer = SftpServer,
        Umgebung = new(Umgebung, StringComparer.Ordinal),
        LetzteOrdnerMerken = LetzteOrdnerMerken,
        LetzterTerminalOrdner = LetzterTerminalOrdner,
    };

    /// <summary>
    /// Example: FtpsImplizit with Port 0 gives 990; the same profile with Port 2121 gives 2121.
    /// </summary>
    public int WirksamerPort => Port > 0 ? Port : Vorgabeport(Protokoll, Verschluesselung);

    public string KennwortSchluessel => $"{Protokoll}://{Benutzer}@{Host}:{WirksamerPort}".ToLowerInvariant();
    /// <summary>
    /// Sftp and Scp appear in both this list and HatTerminal, so such a profile reports both files
    /// and a terminal.
    /// </summary>
    public bool HatDateien => Protokoll is Protokoll.Sftp or Protokoll.Scp or Protokoll.Ftp or Protokoll.FtpsImplizit or Protokoll.WebDav or Protokoll.S3;
    public bool HatTerminal => Protokoll is Protokoll.Sftp or Protokoll.Scp or Protokoll.Ssh or Protokoll.Telnet or Protokoll.Rlogin or Protokoll.Raw or Protokoll.Supdup or Protokoll.Seriell;

    /// <summary>
    /// Ftp stays on 21 even with explicit TLS (ftpes); only WebDav and S3 choose between 80 and 443
    /// by encryption.
    /// </summary>
    public static int Vorgabeport(Protokoll protokoll, Verschluesselung verschluesselung) => protokoll switch
    {
        Protokoll.Sftp or Protokoll.Scp or Protokoll.Ssh => 22,
        Protokoll.Ftp => 21,
        Protokoll.FtpsImplizit => 990,
        Protokoll.WebDav => verschluesselung == Verschluesselung.Keine ? 80 : 443,
        Protokoll.S3 => verschluesselung == Verschluesselung.Keine ? 80 : 443,
        Protokoll.Telnet => 23,
        Protokoll.Rlogin => 513,
        Protokoll.Supdup => 95,
        _ => 0 // Roh und Seriell: jeder Wert
    };

    // Die Adresse als Zeichenkette, mit der ein gespeichertes Ziel aufgerufen wird; die Umkehrung von AlsAdresse
    public static Sitzungsprofil AusAdresse(string adresse, out string? kennwort)
    {
        ArgumentNullException.ThrowIfNull(adresse);
        kennwort = null;
        Sitzungsprofil profil = new();
        string rest = adresse.Trim();
        // A scheme is taken only when "://" occurs after at least one character; without one the
        // profile keeps its default Sftp with no encryption, so "host" alone parses as sftp to
        // host.
        int schema = rest.IndexOf("://", StringComparison.Ordinal);
        if (schema > 0)
        {
            // The scheme is matched case-insensitively, and any name not listed raises
            // FormatException before the rest is read.
            string art = rest[..schema].ToLowerInvariant();
            (profil.Protokoll, profil.Verschluesselung) = art switch
            {
                "sftp" => (Protokoll.Sftp, Verschluesselung.Keine),
                "scp" => (Protokoll.Scp, Verschluesselung.Keine),
                "ssh" => (Protokoll.Ssh, Verschluesselung.Keine),
                "ftp" => (Protokoll.Ftp, Verschluesselung.Keine),
                "ftpes" => (Protokoll.Ftp, Verschluesselung.Tls),
                "ftps" => (Protokoll.FtpsImplizit, Verschluesselung.TlsImplizit),
                "http" or "dav" => (Protokoll.WebDav, Verschluesselung.Keine),
                "davs" or "https" => (Protokoll.WebDav, Verschluesselung.Tls),
                "s3" => (Protokoll.S3, Verschluesselung.Tls),
                "s3http" => (Protokoll.S3, Verschluesselung.Keine),
                "telnet" => (Protokoll.Telnet, Verschluesselung.Keine),
                "rlogin" => (Protokoll.Rlogin, Verschluesselung.Keine),
                "raw" => (Protokoll.Raw, Verschluesselung.Keine),
                "supdup" => (Protokoll.Supdup, Verschluesselung.Keine),
                "serial" or "seriell" => (Protokoll.Seriell, Verschluesselung.Keine),
                _ => throw new FormatException($"Unbekanntes Protokoll „{art}“.")
            };
            // Skips the three characters of "://".
            rest = rest[(schema + 3)..];
        }
        // For serial addresses everything after the scheme is the line name, so no user, password,
        // port or folder is parsed and kennwort stays null.
        if (profil.Protokoll == Protokoll.Seriell)
        {
            profil.SerielleLeitung = Uri.UnescapeDataString(rest);
            profil.Host = profil.SerielleLeitung;
            profil.Name = profil.SerielleLeitung;
            return profil;
        }
        int schraegstrich = rest.IndexOf('/', StringComparison.Ordinal);
        if (schraegstrich >= 0)
        {
            profil.EntfernterOrdner = Uri.UnescapeDataString(rest[schraegstrich..]);
            rest = rest[..schraegstrich];
        }
        // The last '@' separates user info from host, so an unescaped '@' inside the user info
        // stays with the user part.
        int vorHost = rest.LastIndexOf('@');
        if (vorHost >= 0)
        {
            string benutzerinfo = rest[..vorHost];
            rest = rest[(vorHost + 1)..];
            // Text after the first ';' is a list of key=value parameters; a key without '=' gets
            // an empty value, and keys other than fingerprint and x-name are ignored.
            string[] teile = benutzerinfo.Split(';');
            string name = teile[0];
            string? namesteil = null;
            foreach (string teil in teile.Skip(1))
            {
                int gleich = teil.IndexOf('=', StringComparison.Ordinal);
                string schluessel = (gleich < 0 ? teil : teil[..gleich]).ToLowerInvariant();
                string wert = gleich < 0 ? "" : Uri.UnescapeDataString(teil[(gleich + 1)..]);
                switch (schluessel)
                {
                    // This guarded case must come before the plain fingerprint case, otherwise SSH
                    // fingerprints would land in TlsFingerabdruck.
                    case "fingerprint" when profil.Protokoll is Protokoll.Ssh or Protokoll.Sftp or Protokoll.Scp:
                        profil.Hostschluessel = SshFingerabdruck(wert);
                        break;
                    case "fingerprint":
                        profil.TlsFingerabdruck = wert;
                        break;
                    case "x-name":
                        namesteil = wert;
                        break;
                }
            }
            // Empty here when there is no x-name, so the fallback at the end can build a name.
            profil.Name = namesteil ?? "";
            // The first colon splits user from password; a user "a:b:c" becomes user "a" with
            // password "b:c", both unescaped.
            int doppelpunkt = name.IndexOf(':', StringComparison.Ordinal);
            if (doppelpunkt >= 0)
            {
                kennwort = Uri.UnescapeDataString(name[(doppelpunkt + 1)..]);
                name = name[..doppelpunkt];
            }
            profil.Benutzer = Uri.UnescapeDataString(name);
        }
        // Bracketed IPv6: "[::1]:2200" gives Host "::1" and Port 2200; text after ']' that does
        // not start with ':' is dropped.
        if (rest.StartsWith('['))
        {
            int klammer = rest.IndexOf(']', StringComparison.Ordinal);
            if (klammer < 0) throw new FormatException("IPv6-Adresse ohne „]“.");
            profil.Host = rest[1..klammer];
            rest = rest[(klammer + 1)..];
            if (rest.StartsWith(':')) profil.Port = LiesPort(rest[1..]);
        }
        else
        {
            // A colon counts as a port separator only when it is the only colon, so an unbracketed
            // "::1" becomes the whole host with Port 0.
            int doppelpunkt = rest.LastIndexOf(':');
            if (doppelpunkt >= 0 && rest.IndexOf(':', StringComparison.Ordinal) == doppelpunkt)
            {
                profil.Port = LiesPort(rest[(doppelpunkt + 1)..]);
                rest = rest[..doppelpunkt];
            }
            profil.Host = rest;
        }
        // Runs for every non-serial address, so a profile parsed without x-name is named
        // "user@host" or just the host.
        if (profil.Name.Length == 0) profil.Name = profil.Benutzer.Length > 0 ? profil.Benutzer + "@" + profil.Host : profil.Host;
        return profil;
    }

    /// <summary>
    /// Values already carrying a "SHA256:" or "MD5:" prefix pass through. Otherwise the text after
    /// the last '-' or space is kept (the whole value if neither occurs): without a colon it is
    /// taken as SHA256 with trailing '=' removed, so "AbC=" gives "SHA256:AbC"; with colons it is
    /// taken as MD5 in lower case, so "ssh-rsa-AA:BB" gives "MD5:aa:bb".
    /// </summary>
    private static string SshFingerabdruck(string wert)
    {
        if (wert.StartsWith("SHA256:", StringComparison.Ordinal) || wert.StartsWith("MD5:", StringComparison.Ordinal)) return wert;
        string hinten = wert[(wert.LastIndexOfAny(['-', ' ']) + 1)..];
        return !hinten.Contains(':', StringComparison.Ordinal)
            ? "SHA256:" + hinten.TrimEnd('=')
            : "MD5:" + hinten.ToLowerInvariant();
    }

    /// <summary>
    /// Inverse of AusAdresse, but the password is never written. The port is left out when it
    /// equals the default, and the remote folder is written unescaped. Http and https profiles come
    /// back as "dav" or "davs", S3 without encryption as "s3http".
    /// </summary>
    public string AlsAdresse(bool mitParametern = false)
    {
        // The serial line is written without escaping, matching AusAdresse, which unescapes it.
        if (Protokoll == Protokoll.Seriell) return "serial://" + SerielleLeitung;
        string art = Protokoll switch
        {
            Protokoll.Sftp => "sftp",
            Protokoll.Scp => "scp",
            Protokoll.Ssh => "ssh",
            Protokoll.Ftp => Verschluesselung == Verschluesselung.Tls ? "ftpes" : "ftp",
            Protokoll.FtpsImplizit => "ftps",
            Protokoll.WebDav => Verschluesselung == Verschluesselung.Keine ? "dav" : "davs",
            Protokoll.S3 => Verschluesselung == Verschluesselung.Keine ? "s3http" : "s3",
            Protokoll.Telnet => "telnet",
            Protokoll.Rlogin => "rlogin",
            Protokoll.Raw => "raw",
            _ => "supdup"
        };
        // Any host containing a colon is bracketed so that AusAdresse reads it back as IPv6 rather
        // than host:port.
        string host = Host.Contains(':', StringComparison.Ordinal) ? "[" + Host + "]" : Host;
        string nach = "";
        if (mitParametern)
        {
            // Picks the same field AusAdresse fills for this protocol, so parameters survive a
            // round trip.
            string? fingerabdruck = Protokoll is Protokoll.Sftp or Protokoll.Scp or Protokoll.Ssh ? Hostschluessel : TlsFingerabdruck;
            nach = (string.IsNullOrEmpty(fingerabdruck) ? "" : ";fingerprint=" + Uri.EscapeDataString(fingerabdruck))
                + (string.IsNullOrEmpty(Name) ? "" : ";x-name=" + Uri.EscapeDataString(Name));
        }
        string name = Benutzer.Length > 0 || nach.Length > 0 ? Uri.EscapeDataString(Benutzer) + nach + "@" : "";
        // Port 0 and the default port are both left out: Sftp on 22 gives no ":22", Sftp on 2222
        // gives ":2222".
        string port = Port > 0 && Port != Vorgabeport(Protokoll, Verschluesselung) ? $":{Port}" : "";
        return $"{art}://{name}{host}{port}{EntfernterOrdner}";
    }

    /// <summary>
    /// Returns null for blank, "UTF-8" and names the runtime does not know, so callers cannot tell
    /// an unknown name from UTF-8. The code-pages provider is registered on each call so that names
    /// such as Windows-1252 or IBM437 resolve.
    /// </summary>
    public static Encoding? Kodierung(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Equals("UTF-8", StringComparison.OrdinalIgnoreCase)) return null;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            return Encoding.GetEncoding(name);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and only 1 to 65535 pass, so "", "0", "+22"
    /// and "65536" all throw FormatException.
    /// </summary>
    private static int LiesPort(string text) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port > 0 && port < 65536
        ? port
        : throw new FormatException($"Ungültiger Port „{text}“.");

    /// <summary>
    /// Lies in the user's Documents folder; the ampersand sequences are kept literally in this
    /// string.
    /// </summary>
    public static string StandardProtokollDatei { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "wellavik-&H-&Y&M&D-&T.log");

    /// <summary>
    /// Every entry except UTF-8 goes through Kodierung to a code-page encoding; UTF-8 maps to null
    /// there.
    /// </summary>
    public static IReadOnlyList<string> Zeichensaetze { get; } =
        ["UTF-8", "ISO-8859-1", "ISO-8859-15", "Windows-1252", "IBM437", "KOI8-R"];
}
