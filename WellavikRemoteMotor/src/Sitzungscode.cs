using System.Globalization;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Die vorbereiteten Codes für eine Sitzung — die Adresse, ein Skript zum Verbinden sowie die
/// Aufrufe für ssh und scp. Das Skript enthält kein Kennwort: es lässt sich mit „-password="
/// eintragen oder wird beim Verbinden abgefragt.
/// </summary>
public sealed record Sitzungscodes(string Adresse, string Skript, string Ssh, string Scp);

/// <summary>
/// Erzeugt die Codes aus einem Sitzungsprofil. Reine Textarbeit — keine Programme werden
/// gestartet.
/// </summary>
public static class Sitzungscode
{
    /// <summary>
    /// Builds the address with its parameters (fingerprint, name), while the script uses the bare
    /// address and passes the fingerprint as a switch; ssh and scp stay empty for protocols they do
    /// not cover. No code holds the password.
    /// </summary>
    public static Sitzungscodes Erzeuge(Sitzungsprofil profil)
    {
        ArgumentNullException.ThrowIfNull(profil);

        var parameter = new List<string>();
        // Sftp, Scp and Ssh count as ssh-based: they get a host key check, and every other
        // protocol gets the TLS fingerprint check instead.
        bool sftpSsh = profil.Protokoll is Protokoll.Sftp or Protokoll.Scp or Protokoll.Ssh;
        if (sftpSsh && string.IsNullOrEmpty(profil.Hostschluessel) is false)
            parameter.Add($"-hostkey=\"{profil.Hostschluessel}\"");
        if (sftpSsh is false && string.IsNullOrEmpty(profil.TlsFingerabdruck) is false)
            parameter.Add($"-certificate=\"{profil.TlsFingerabdruck}\"");
        if (string.IsNullOrEmpty(profil.Schluesseldatei) is false)
            parameter.Add($"-privatekey=\"{profil.Schluesseldatei}\"");
        if (string.IsNullOrEmpty(profil.Sprunghost) is false)
            parameter.Add($"-jump=\"{profil.Sprunghost}\"");
        // An active FTP profile is expressed as "-passive=off"; without this flag the connection
        // would stay passive.
        if (profil.FtpAktiv) parameter.Add("-passive=off");
        // Zero or negative means no limit and adds no flag; invariant culture keeps the digits
        // free of locale formatting.
        if (profil.ZeitlimitSekunden > 0) parameter.Add("-timeout=" + profil.ZeitlimitSekunden.ToString(CultureInfo.InvariantCulture));

        string skript = $"# Kennwort mit -password=… oder beim Verbinden abfragen lassen\r\nopen \"{profil.AlsAdresse(mitParametern: false)}\"{(parameter.Count > 0 ? " " + string.Join(' ', parameter) : "")}\r\nls\r\nexit";

        // Port 22 and unset ports are left out; for example, port 2222 yields "-p 2222" for ssh
        // and "-P 2222" for scp.
        string? port = profil.Port is > 0 and not 22 ? profil.Port.ToString(CultureInfo.InvariantCulture) : null;
        string ssh = "";
        string scp = "";
        if (sftpSsh)
        {
            var aufruf = new List<string> { "kremote ssh" };
            if (port is not null) aufruf.Add($"-p {port}");
            if (profil.Benutzer.Length > 0) aufruf.Add($"-l {Zitiere(profil.Benutzer)}");
            if (string.IsNullOrEmpty(profil.Schluesseldatei) is false) aufruf.Add($"-i {Zitiere(profil.Schluesseldatei)}");
            if (string.IsNullOrEmpty(profil.Sprunghost) is false) aufruf.Add($"-J {Zitiere(profil.Sprunghost)}");
            if (string.IsNullOrEmpty(profil.Hostschluessel) is false) aufruf.Add($"-o HostKey={Zitiere(profil.Hostschluessel)}");
            aufruf.Add(Zitiere(profil.Host));
            ssh = string.Join(' ', aufruf);
        }
        // Ssh profiles get no scp call; only Scp and Sftp do, and Sftp leaves out the "-scp"
        // switch.
        if (profil.Protokoll is Protokoll.Scp or Protokoll.Sftp)
        {
            var aufruf = new List<string> { "kremote scp" };
            if (port is not null) aufruf.Add($"-P {port}");
            if (string.IsNullOrEmpty(profil.Hostschluessel) is false) aufruf.Add($"-hostkey {Zitiere(profil.Hostschluessel)}");
            if (string.IsNullOrEmpty(profil.Schluesseldatei) is false) aufruf.Add($"-i {Zitiere(profil.Schluesseldatei)}");
            if (profil.Protokoll is Protokoll.Scp) aufruf.Add("-scp");
            // Exactly one trailing slash: "/var/www//" becomes "/var/www/", and an empty folder
            // leaves the target as "host:".
            string ordner = string.IsNullOrEmpty(profil.EntfernterOrdner) ? "" : profil.EntfernterOrdner.TrimEnd('/') + "/";
            // A host containing a colon is bracketed so its colons are not read as the separator
            // before the remote folder, for example "[::1]:".
            string host = profil.Host.Contains(':', StringComparison.Ordinal) ? $"[{profil.Host}]" : profil.Host;
            const string beispiel = "datei.txt";
            aufruf.Add(beispiel);
            aufruf.Add(Zitiere((profil.Benutzer.Length > 0 ? profil.Benutzer + "@" : "") + $"{host}:{ordner}"));
            scp = string.Join(' ', aufruf);
        }
        return new Sitzungscodes(profil.AlsAdresse(mitParametern: true), skript, ssh, scp);
    }

    /// <summary>
    /// Text made only of letters, digits and the listed characters stays bare; anything else,
    /// including empty text, is put in single quotes, and each inner quote becomes '\'' so that
    /// "it's" turns into 'it'\''s'.
    /// </summary>
    private static string Zitiere(string text) =>
        text.Length > 0 && text.All(zeichen => char.IsAsciiLetterOrDigit(zeichen) || @"@%+=:,./-_[]~".Contains(zeichen, StringComparison.Ordinal))
            ? text : "'" + text.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
}
