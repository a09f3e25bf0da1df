namespace Wellavik.Remote.Motor;

using System.Text;

using Wellavik.Remote.Gemeinsam;

/// <summary>Exports a list of session profiles.</summary>
public static class Exportliste {

    /// <summary>Writes the profiles as a table in the CSV format.</summary>
    /// <remarks>
    /// <para>Each column is filled from the respective counterpart of the profile.</para>
    /// </remarks>
    /// <param name="profile">The profiles.</param>
    /// <param name="kennwort">Supplies the secret of a profile; optional.</param>
    /// <param name="mitKennwort">Whether the secrets are contained.</param>
    /// <returns>The table.</returns>
    public static String AlsCsv(IEnumerable<Sitzungsprofil> profile, Func<Sitzungsprofil, String?>? kennwort = null, Boolean mitKennwort = true) {

        ArgumentNullException.ThrowIfNull(profile);

        StringBuilder csv = new();

        // The header order must match the field order in the loop below.
        Zeile(csv, "Title", "Protokoll", "Host", "Port", "Username", "Password", "KeyFile", "URL", "Notes");

        // For a serial profile, the Host column holds the serial line instead of the host.
        foreach (Sitzungsprofil p in profile)
            Zeile(csv,
                  p.Name,
                  Protokollname(p.Protokoll),
                  p.Protokoll == Protokoll.Seriell ? p.SerielleLeitung : p.Host,
                  p.WirksamerPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                  p.Benutzer,
                  mitKennwort ? kennwort?.Invoke(p) ?? "" : "",
                  p.Schluesseldatei ?? "",
                  p.AlsAdresse(),
                  p.Notiz);

        // Every line, the header included, ends with CRLF.
        return csv.ToString();
    }

    /// <summary>The name of a protocol, as it is read during the import.</summary>
    /// <param name="protokoll">The protocol.</param>
    /// <returns>The name.</returns>
    public static String Protokollname(Protokoll protokoll)
        => protokoll switch {
            Protokoll.Sftp => "SFTP",
            Protokoll.Scp => "SCP",
            Protokoll.Ftp => "FTP",
            Protokoll.FtpsImplizit => "FTPS",
            Protokoll.WebDav => "WebDAV",
            Protokoll.S3 => "S3",
            Protokoll.Ssh => "SSH",
            Protokoll.Telnet => "Telnet",
            Protokoll.Rlogin => "Rlogin",
            Protokoll.Raw => "Raw",
            Protokoll.Supdup => "SUPDUP",
            _ => "Seriell"
        };

    /// <summary>Appends a line of fields.</summary>
    /// <param name="csv">The table being built.</param>
    /// <param name="felder">The fields.</param>
    private static void Zeile(StringBuilder csv, params String[] felder) {

        for (Int32 i = 0; i < felder.Length; i++) {
            if (i > 0) csv.Append(',');
            csv.Append(Feld(felder[i]));
        }

        // CRLF is the line break the CSV convention prescribes.
        csv.Append("\r\n");
    }

    /// <summary>Quotes a field according to the CSV conventions.</summary>
    /// <param name="wert">The value.</param>
    /// <returns>The field.</returns>
    private static String Feld(String wert) {

        // a field beginning with one of these characters would be taken for a formula by a
        // spreadsheet program; a leading apostrophe keeps it plain text.
        String sicher = wert.Length > 0 && "+-=@".Contains(wert[0]) ? "'" + wert : wert;

        // The prefix is added before the quoting test. A field stays unquoted only if it holds no
        // comma, quote or line break and has no leading or trailing white space. For example,
        // "=1+2" becomes "'=1+2" without quotes.
        if (sicher.IndexOfAny([',', '"', '\n', '\r']) < 0 && sicher.Trim() == sicher)
            return sicher;

        // Inner quotes are doubled. For example, a"b becomes "a""b".
        return '"' + sicher.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
    }
}
