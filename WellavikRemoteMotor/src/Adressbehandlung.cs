using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Das Programm als Standardprogramm der Netzadressen (sftp://, scp:// …) eintragen.
///
/// Unter Windows je Schema ein eigener Schlüssel HKCU\Software\Classes\&lt;schema&gt; mit
/// shell\open\command. Eine eigene Kennung am Schlüssel zeigt beim Austragen, welche Einträge
/// uns gehören; fremde Einträge bleiben unberührt.
///
/// Unter Linux je Benutzer eine Desktop-Datei in $XDG_DATA_HOME/applications/
/// wellavik-remote.desktop. xdg-mime default setzt sie als Standardprogramm je
/// x-scheme-handler, update-desktop-database erneuert danach den Cache des Ordners.
///
/// Austragen nimmt nur die eigenen Einträge wieder weg; die Desktop-Datei gehört nur uns.
/// </summary>
public static class Adressbehandlung
{
    /// <summary>
    /// Die Schemata, die das Programm öffnet.
    /// </summary>
    public static readonly IReadOnlyList<string> Schemata =
        ["sftp", "scp", "ssh", "ftps", "ftpes", "davs", "telnet"];

    /// <summary>Dateiname der Desktop-Datei.</summary>
    public const string DesktopName = "wellavik-remote.desktop";

    /// <summary>
    /// Eigene Kennung an einer Zuordnung (Registrierungswert WellavikRemote).
    /// </summary>
    private const string Kennung = "Wellavik.Remote";

    /// <summary>
    /// Ob das Eintragen auf diesem Betriebssystem geht – Windows, Linux.
    /// </summary>
    public static bool Moeglich => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    /// <summary>
    /// Der Befehl, mit dem Windows das Programm mit der Adresse (%1) aufruft.
    /// </summary>
    public static string WindowsBefehl(string programm) => "\"" + programm + "\" \"%1\"";

    /// <summary>
    /// Der Inhalt der Desktop-Datei mit dem eigenen Programm; der Programmpfad wird für die
    /// Exec-Zeile maskiert.
    /// </summary>
    public static string DesktopDatei(string programm)
    {
        // A null or empty path would give an Exec line with nothing to run, so it is refused
        // before any text is built.
        ArgumentException.ThrowIfNullOrEmpty(programm);
        var text = new StringBuilder();
        text.Append("[Desktop Entry]\n")
            .Append("Type=Application\n")
            .Append("Name=Wellavik.Remote\n")
            .Append("Comment=SFTP, SCP, FTP, WebDAV, S3 und Terminal\n");
        // Backslashes are doubled first, so the backslashes added for quote, backtick and dollar
        // are not doubled again. For example, /opt/a$b becomes "/opt/a\$b". %u receives the
        // address being opened.
        text.Append($"Exec=\"{programm.Replace("\\", "\\\\", StringComparison.Ordinal)
                                      .Replace("\"", "\\\"", StringComparison.Ordinal)
                                      .Replace("`", "\\`", StringComparison.Ordinal)
                                      .Replace("$", "\\$", StringComparison.Ordinal)}\" %u\n")
            .Append("Terminal=false\n")
            .Append("Categories=Network;FileTransfer;RemoteAccess;\n");
        // Built from Schemata, so the declared types always match the schemes passed to xdg-mime,
        // e.g. "x-scheme-handler/sftp;x-scheme-handler/scp;…" with a ';' after every entry.
        text.Append("MimeType=")
            .Append(string.Concat(Schemata.Select(s => $"x-scheme-handler/{s};")))
            .Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// Wo die Desktop-Datei ihren Platz hat (einer je Benutzer).
    /// </summary>
    public static string LinuxOrdner
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An empty XDG_DATA_HOME counts as unset, and the path falls back to
            // ~/.local/share/applications.
            return Path.Combine(
                string.IsNullOrEmpty(xdg)
                    ? Path.Combine(Environment.GetFolderPath(
                          Environment.SpecialFolder.UserProfile), ".local", "share")
                    : xdg,
                "applications");
        }
    }

    /// <summary>
    /// Das Programm als Standardprogramm aller Netzadressen einrichten. Gibt unter Linux die
    /// Schemata zurück, für die xdg-mime nicht erfolgreich war.
    /// </summary>
    public static IReadOnlyList<string> Eintragen(string programm)
    {
        ArgumentException.ThrowIfNullOrEmpty(programm);
        if (OperatingSystem.IsWindows())
        {
            foreach (var schema in Schemata)
                TrageWindowsEin(schema, programm);
            // Windows never reports failed schemes; registry errors throw instead.
            return [];
        }

        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException(
                "Das Eintragen als Standardprogramm geht unter Windows und Linux.");

        Directory.CreateDirectory(LinuxOrdner);
        // Written without a BOM, so the file starts directly with "[Desktop Entry]". The folder
        // must already exist at this point.
        File.WriteAllText(Path.Combine(LinuxOrdner, DesktopName),
            DesktopDatei(programm), new UTF8Encoding(false));
        // ToList runs every xdg-mime call now, before the cache update. A lazy Where would run the
        // calls only when the caller enumerates the result, and again on each enumeration.
        var nichtGeschrieben = Schemata
            .Where(schema => !Starte("xdg-mime", "default", DesktopName,
                "x-scheme-handler/" + schema))
            .ToList();

        // The result is ignored, so a missing update-desktop-database does not fail the
        // registration.
        Starte("update-desktop-database", LinuxOrdner);
        return nichtGeschrieben;
    }

    /// <summary>
    /// Das Programm von den Netzadressen nehmen; unter Windows nur Schlüssel mit der eigenen
    /// Kennung.
    /// </summary>
    public static void Austragen()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var schema in Schemata)
            {
                using var vorhandene = Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\" + schema);
                // Skips both a missing key (null) and a key without our identifier, so only keys
                // written by TrageWindowsEin are removed.
                if (vorhandene?.GetValue("WellavikRemote") as string != Kennung)
                    continue;

                // The key may disappear between the check and the delete, so a missing key is not
                // an error.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + schema, throwOnMissingSubKey: false);
            }

            return;
        }

        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException(
                "Das Eintragen als Standardprogramm geht unter Windows und Linux.");

        // File.Delete does nothing if the file is missing, but it throws
        // DirectoryNotFoundException if the applications folder itself does not exist.
        File.Delete(Path.Combine(LinuxOrdner, DesktopName));
        Starte("update-desktop-database", LinuxOrdner);
    }

    [SupportedOSPlatform("windows")]
    private static void TrageWindowsEin(string schema, string programm)
    {
        // Opens an existing key or creates one. Registering again overwrites the values in place
        // and always marks the key with our identifier.
        using var zuordnung = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + schema)!;
        zuordnung.SetValue("", "URL:" + schema.ToUpperInvariant() + "-Protokoll");
        // The empty "URL Protocol" value is what makes Windows treat the key as a URL scheme.
        zuordnung.SetValue("URL Protocol", "");
        zuordnung.SetValue("WellavikRemote", Kennung);
        using (var symbol = zuordnung.CreateSubKey("DefaultIcon")!)
            symbol.SetValue("", $"\"{programm}\",0");

        using var befehl = zuordnung.CreateSubKey(@"shell\open\command")!;
        // Example: C:\x\r.exe gives "C:\x\r.exe" "%1", and Windows puts the address in place of
        // %1.
        befehl.SetValue("", WindowsBefehl(programm));
    }

    /// <summary>
    /// Ein Werkzeug starten und auf sein Ende warten (höchstens zehn Sekunden, sonst wird es
    /// beendet). Gibt zurück, ob es mit 0 endete; fehlt das Werkzeug, false.
    /// </summary>
    private static bool Starte(string programm, params string[] argumente)
    {
        try
        {
            var anlage = new ProcessStartInfo(programm)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            foreach (var argument in argumente)
                anlage.ArgumentList.Add(argument);

            using var werkzeug = Process.Start(anlage);
            if (werkzeug is null)
                return false;

            // A tool still running after ten seconds is killed and counts as failed.
            if (!werkzeug.WaitForExit(10_000))
            {
                werkzeug.Kill();
                return false;
            }

            return werkzeug.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
