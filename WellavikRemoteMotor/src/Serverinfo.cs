/*
 * Describes an open file-system connection as grouped name/value rows and reports disk space where
 * an SFTP server supports it. Caching, time-offset and tunnel wrappers are peeled off to reach the
 * protocol file system, and rows are built from its client's stored state. Lies fills the groups
 * in the order Protokoll, SSH, Tunnel and Fähigkeiten, and SshAngaben serves both the direct
 * connection and the tunnel. AlsText renders any row list as bracketed sections.
 */
using Wellavik.Remote.Ssh;
using System.Globalization;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Eine Zeile der aktuellen Verbindung: ihre Gruppe, ihr Name, ihr Wert.
/// </summary>
public sealed record Infozeile(string Gruppe, string Name, string Wert);

/// <summary>
/// Der belegte Speicherplatz des Laufwerks einer Verbindung.
/// </summary>
public sealed record Speicherplatz(ulong Gesamt, ulong Frei, ulong Verfuegbar, ulong Blockgroesse);

/// <summary>
/// Die Angaben zur Verbindung: welches Protokoll in welcher Fassung gesprochen wird, wie die Verbindung
/// gesichert ist und welche Fähigkeiten sie hat.
/// </summary>
public static class Serverinfo
{
    /// <summary>
    /// Group keys: Protokoll is also the row name for the protocol itself, and Ssh is SshAngaben's
    /// default group, replaced by Tunnel for the tunnel connection.
    /// </summary>
    public const string Protokoll = "Protokoll";
    public const string Ssh = "SSH";
    public const string Faehig = "Fähigkeiten";
    public const string Tunnel = "Tunnel";

    /// <summary>
    /// Das innerste Dateisystem einer geschichteten Kette: Zwischenspeicher, Zeitversatz und Tunnel werden übersprungen.
    /// </summary>
    public static IDateisystem Innerstes(IDateisystem system)
    {
        // Loops until a layer is none of the three wrappers; for example, cache over time offset
        // over SFTP returns the SFTP system.
        while (true)
        {
            switch (system)
            {
                case ZwischengespeichertesDateisystem zwischen:
                    system = zwischen.Innen;
                    break;
                case ZeitversetztesDateisystem zeit:
                    system = zeit.Innen;
                    break;
                case GetunneltesDateisystem getunnelt:
                    system = getunnelt.Innen;
                    break;
                default:
                    return system;
            }
        }
    }

    /// <summary>
    /// Die Angaben zum Dateisystem, in Gruppen: Protokoll, die darunterliegende SSH-Verbindung, der Tunnel und
    /// zuletzt die Fähigkeiten. Dafür werden keine Befehle an den Server geschickt.
    /// </summary>
    public static IReadOnlyList<Infozeile> Lies(IDateisystem system)
    {
        ArgumentNullException.ThrowIfNull(system);
        var innerstes = Innerstes(system);
        // The session row uses the outer system's name, while all later rows come from the
        // innermost system or the tunnel.
        var ergebnis = new List<Infozeile> { new(Protokoll, "Sitzung", system.Name) };

        // Other innermost types add no protocol rows, only the session row, any tunnel and the
        // capabilities.
        switch (innerstes)
        {
            case SftpDateisystem sftp:
                ergebnis.Add(new Infozeile(Protokoll, Protokoll, "SFTP"));
                ergebnis.Add(new Infozeile(Protokoll, "SFTP-Version",
                    sftp.Client.Version.ToString(CultureInfo.InvariantCulture)));
                // Extension names are sorted ordinally, so the listing does not depend on
                // dictionary order.
                if (sftp.Client.Erweiterungen.Count > 0)
                {
                    ergebnis.Add(new Infozeile(Protokoll, "SFTP-Erweiterungen",
                        string.Join(", ", sftp.Client.Erweiterungen.Keys.Order(StringComparer.Ordinal))));
                }

                // The SSH group is left out when the SFTP system has no SSH connection.
                if (sftp.Verbindung is { } sshSftp)
                {
                    ergebnis.AddRange(SshAngaben(sshSftp));
                }

                break;
            case ScpDateisystem scp:
                ergebnis.Add(new Infozeile(Protokoll, Protokoll, "SCP"));
                ergebnis.AddRange(SshAngaben(scp.Client.Verbindung));
                break;
            case FtpDateisystem ftp:
                // A null Tls means plain FTP; otherwise its description names the encryption.
                ergebnis.Add(new Infozeile(Protokoll, Protokoll, ftp.Client.Tls is null ? "FTP" : "FTPS"));
                ergebnis.Add(new Infozeile(Protokoll, "Begrüssung", ftp.Client.Begruessung));
                ergebnis.Add(new Infozeile(Protokoll, "Systemtyp", ftp.Client.Systemtyp));
                ergebnis.Add(new Infozeile(Protokoll, "Verschlüsselung", ftp.Client.Tls ?? "keine"));
                if (ftp.Client.Merkmale.Count > 0)
                {
                    ergebnis.Add(new Infozeile(Protokoll, "Merkmale (FEAT)",
                        string.Join(", ", ftp.Client.Merkmale.Order(StringComparer.Ordinal))));
                }

                break;
            case WebDavDateisystem webdav:
                ergebnis.Add(new Infozeile(Protokoll, Protokoll, "WebDAV"));
                ergebnis.Add(new Infozeile(Protokoll, "Adresse", webdav.Client.Basis.ToString()));
                break;
            case S3Dateisystem s3:
                ergebnis.Add(new Infozeile(Protokoll, Protokoll, "S3"));
                ergebnis.Add(new Infozeile(Protokoll, "Endpunkt", s3.Client.Optionen.Endpunkt.ToString()));
                ergebnis.Add(new Infozeile(Protokoll, "Region", s3.Client.Optionen.Region));
                break;
        }

        // The tunnel is searched from the outer system because Innerstes has already skipped the
        // tunnel wrapper.
        if (FindeTunnel(system) is { } tunnel)
        {
            ergebnis.AddRange(SshAngaben(tunnel, Tunnel));
        }

        // Each nonzero capability value gets a ja/nein row; zero is skipped because HasFlag(0) is
        // always true.
        foreach (var faehigkeit in Enum.GetValues<Faehigkeiten>().Where(f => f != 0))
        {
            ergebnis.Add(new Infozeile(Faehig, Bezeichnung(faehigkeit),
                innerstes.Faehigkeiten.HasFlag(faehigkeit) ? "ja" : "nein"));
        }

        return ergebnis;
    }

    /// <summary>
    /// Das Ausgehandelte der SSH-Verbindung: Server, Algorithmen und der Fingerabdruck des Hostschlüssels.
    /// </summary>
    public static IReadOnlyList<Infozeile> SshAngaben(SshVerbindung verbindung, string gruppe = Ssh)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        var transport = verbindung.Transport;
        var algorithmen = transport.Algorithmen;
        var ergebnis = new List<Infozeile>
        {
            new(gruppe, "Server", transport.ServerVersion.Kennung),
            new(gruppe, "Schlüsseltausch", algorithmen.Kex),
            new(gruppe, "Hostschlüssel", algorithmen.HostSchluessel + " " +
                Basis(transport.HostSchluessel).FingerabdruckSha256),
            new(gruppe, "Chiffre", algorithmen.ChiffreClientServer == algorithmen.ChiffreServerClient
                ? algorithmen.ChiffreClientServer
                : $"{algorithmen.ChiffreClientServer} / {algorithmen.ChiffreServerClient}"),
            new(gruppe, "MAC", Mac(algorithmen.ChiffreClientServer, algorithmen.MacClientServer) ==
                Mac(algorithmen.ChiffreServerClient, algorithmen.MacServerClient)
                ? Mac(algorithmen.ChiffreClientServer, algorithmen.MacClientServer)
                : $"{Mac(algorithmen.ChiffreClientServer, algorithmen.MacClientServer)} / " +
                  $"{Mac(algorithmen.ChiffreServerClient, algorithmen.MacServerClient)}"),
            new(gruppe, "Kompression", algorithmen.KompressionClientServer ==
                algorithmen.KompressionServerClient
                ? algorithmen.KompressionClientServer
                : $"{algorithmen.KompressionClientServer} / {algorithmen.KompressionServerClient}"),
            new(gruppe, "Strict KEX", algorithmen.StrictKex ? "ja" : "nein"),
            new(gruppe, "Schlüsseltausche",
                transport.AnzahlSchluesseltausche.ToString(CultureInfo.InvariantCulture))
        };

        // Key ID, comma-joined principals and the CA key's fingerprint.
        if (transport.HostSchluessel is Zertifikat zertifikat)
        {
            ergebnis.Add(new Infozeile(gruppe, "Hostzertifikat", $"{zertifikat.Kennung} " +
                $"({string.Join(", ", zertifikat.Prinzipale)}), CA {zertifikat.Zertifizierungsstelle.FingerabdruckSha256}"));
        }

        if (transport.Erweiterungen.Count > 0)
        {
            ergebnis.Add(new Infozeile(gruppe, "Erweiterungen (EXT_INFO)",
                string.Join(", ", transport.Erweiterungen.Keys.Order(StringComparer.Ordinal))));
        }

        return ergebnis;
    }

    /// <summary>
    /// Der Speicherplatz zum Pfad, nur wo der SFTP-Server die Erweiterung <c>statvfs</c> anbietet; sonst <c>null</c>.
    /// </summary>
    public static async Task<Speicherplatz?> SpeicherplatzAsync(IDateisystem system, string pfad, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(system);
        if (Innerstes(system) is not SftpDateisystem sftp || !sftp.Client.HatErweiterung("statvfs@openssh.com"))
        {
            return null;
        }

        var stat = await sftp.Client.StatVfsAsync(pfad, abbruch).ConfigureAwait(false);
        // Following statvfs, block counts are in fragment-size units, with the block size used
        // when the fragment size is zero; for example, 1000 blocks of 4096 give 4,096,000 bytes in
        // total.
        var blockchen = stat.Fragmentgroesse != 0 ? stat.Fragmentgroesse : stat.Blockgroesse;
        return new Speicherplatz(stat.Bloecke * blockchen, stat.FreieBloecke * blockchen,
            stat.VerfuegbareBloecke * blockchen, stat.Blockgroesse);
    }

    /// <summary>Die Angaben als reiner Text, nach Gruppen.</summary>
    public static string AlsText(IEnumerable<Infozeile> zeilen)
    {
        var ergebnis = new System.Text.StringBuilder();
        // GroupBy keeps groups in order of first appearance and rows in input order, so the order
        // from Lies survives; each section ends with a blank line and uses '\n' on every platform.
        foreach (var gruppe in zeilen.GroupBy(z => z.Gruppe))
        {
            ergebnis.Append('[').Append(gruppe.Key).Append("]\n");
            foreach (var zeile in gruppe)
            {
                ergebnis.Append(zeile.Name).Append(": ").Append(zeile.Wert).Append('\n');
            }

            ergebnis.Append('\n');
        }

        return ergebnis.ToString();
    }

    /// <summary>
    /// For a certificate this is the certified key; any other key is returned unchanged.
    /// </summary>
    private static OeffentlicherSchluessel Basis(OeffentlicherSchluessel schluessel) =>
        schluessel is Zertifikat zertifikat ? zertifikat.Schluessel : schluessel;

    /// <summary>Der SSH-Tunnel, über den die Verbindung läuft, in der ganzen Kette gesucht.</summary>
    private static SshVerbindung? FindeTunnel(IDateisystem system)
    {
        // Unlike Innerstes, this stops at the first tunnel wrapper whose Tunnel is an
        // SshVerbindung; a tunnel of another kind is passed over, and the search returns null when
        // it reaches a non-wrapper.
        while (true)
        {
            switch (system)
            {
                case GetunneltesDateisystem getunnelt:
                    if (getunnelt.Tunnel is SshVerbindung tunnel)
                    {
                        return tunnel;
                    }

                    system = getunnelt.Innen;
                    break;
                case ZwischengespeichertesDateisystem zwischen:
                    system = zwischen.Innen;
                    break;
                case ZeitversetztesDateisystem zeit:
                    system = zeit.Innen;
                    break;
                default:
                    return null;
            }
        }
    }

    /// <summary>In Chiffren, die das Paket selbst tragen, gibt es keinen eigenen MAC.</summary>
    private static string Mac(string chiffre, string mac)
    {
        // Ciphers containing "gcm" or starting with chacha20-poly1305 carry their own
        // authentication, so the negotiated MAC name is replaced.
        if (chiffre.Contains("gcm", StringComparison.Ordinal) ||
            chiffre.StartsWith("chacha20-poly1305", StringComparison.Ordinal))
        {
            return "(in der Chiffre)";
        }

        return mac;
    }

    /// <summary>
    /// Values without a listed label fall back to the enum member name.
    /// </summary>
    private static string Bezeichnung(Faehigkeiten faehigkeit) => faehigkeit switch
    {
        Faehigkeiten.Rechte => "Rechte ändern",
        Faehigkeiten.ZeitSetzen => "Änderungszeit setzen",
        Faehigkeiten.Verknuepfungen => "Verknüpfungen",
        Faehigkeiten.Fortsetzen => "Übertragung fortsetzen",
        Faehigkeiten.ServerKopie => "Kopieren auf dem Server",
        Faehigkeiten.UmbenennenErsetzt => "Umbenennen mit Ersetzen",
        Faehigkeiten.Besitzer => "Besitzer ändern",
        Faehigkeiten.Pruefsumme => "Prüfsumme",
        _ => faehigkeit.ToString()
    };
}
