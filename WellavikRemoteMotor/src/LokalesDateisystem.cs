using System.Runtime.InteropServices;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Der Rechner, auf dem die Anwendung läuft. Dass es ihn neben den Entfernten gibt, heißt nicht, dass er ein
/// Sonderfall wäre: er steht hinter derselben Schnittstelle.
/// </summary>
public sealed partial class LokalesDateisystem : IDateisystem
{
    /// Der Pfad eines bekannten Windows-Ordners.
    [LibraryImport("shell32.dll")]
    private static partial int SHGetKnownFolderPath(in Guid kennung, uint schalter, nint token, out nint pfad);

    /// Die gemeinsame Instanz.
    public static LokalesDateisystem Instanz { get; } = new();

    /// <summary>
    /// The local system always reports itself as local, with the platform's own path separator.
    /// </summary>
    public string Name => "Lokal";
    public char Trenner => Path.DirectorySeparatorChar;
    public bool IstLokal => true;
    /// Außerhalb von Windows kommen die Fähigkeiten hinzu, die Unix-Rechte voraussetzen.
    public Faehigkeiten Faehigkeiten =>
        Faehigkeiten.Fortsetzen | Faehigkeiten.ZeitSetzen |
        (OperatingSystem.IsWindows() ? Faehigkeiten.Keine : Faehigkeiten.Rechte);
    /// Windows unterscheidet bei Namen nicht zwischen Groß- und Kleinschreibung: ‚Readme.txt‘ ist dieselbe Datei wie
    /// ‚README.TXT‘. Auf dem Mac ist das Dateisystem bei der Voreinstellung genauso.
    public bool OhneGrossKlein => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// Der Downloadordner des Benutzers; wo es ihn nicht gibt, das Benutzerverzeichnis.
    public static string Downloadordner()
    {
        string heim = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string? ziel = null;
        if (OperatingSystem.IsWindows())
        {
            ziel = KnownFolderDownloads();
        }
        else if (!OperatingSystem.IsMacOS())
        {
            // An unset or empty XDG_CONFIG_HOME falls back to ~/.config.
            string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x
                ? x : Path.Combine(heim, ".config");
            string datei = Path.Combine(xdg, "user-dirs.dirs");
            try { ziel = File.Exists(datei) ? DownloadordnerAusXdg(File.ReadAllText(datei), heim) : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ziel = null; }
        }
        // macOS, and any platform where no folder was found, falls back to ~/Downloads.
        ziel ??= Path.Combine(heim, "Downloads");
        // A configured folder that does not exist falls back to the home directory.
        if (ziel != null && Directory.Exists(ziel)) return ziel;
        return heim;
    }

    /// <summary>
    /// Der Downloadordner aus dem Inhalt einer <c>user-dirs.dirs</c> Datei, oder <see langword="null"/>,
    /// wenn keiner angegeben ist oder er leer oder das Benutzerverzeichnis selbst ist.
    /// </summary>
    public static string? DownloadordnerAusXdg(string inhalt, string heim)
    {
        ArgumentNullException.ThrowIfNull(inhalt);
        // Eine Zeile sieht so aus: XDG_DOWNLOAD_DIR="$HOME/Downloads".
        foreach (string gelesen in inhalt.Split('\n'))
        {
            string z = gelesen.Trim();
            if (!z.StartsWith("XDG_DOWNLOAD_DIR=", StringComparison.Ordinal)) continue;
            // 17 is the length of "XDG_DOWNLOAD_DIR=". For example, "$HOME/Downloads" becomes
            // "/home/u/Downloads" with the home directory "/home/u".
            string wert = z[17..].Trim('"');
            // Only a leading $HOME is replaced; other variables are kept as written.
            if (wert.StartsWith("$HOME", StringComparison.Ordinal)) wert = heim + wert[5..];
            wert = wert.TrimEnd('/');
            // Das Benutzerverzeichnis selbst gilt nicht als Downloadordner.
            return wert.Length > 0 && wert != heim.TrimEnd('/') ? wert : null;
        }
        return null;
    }

    /// <summary>Fragt Windows nach dem Downloadordner über <see cref="SHGetKnownFolderPath"/>; wo es keinen gibt, <see langword="null"/>.</summary>
    private static string? KnownFolderDownloads()
    {
        Guid kennung = new("374DE290-123F-4565-9164-39C4925E467B");
        // A nonzero return is a failed HRESULT, and then nothing has to be freed.
        if (SHGetKnownFolderPath(in kennung, 0, 0, out nint k) != 0) return null;
        // The shell allocates the string with CoTaskMemAlloc, so it is freed here even if copying
        // it throws.
        try { return Marshal.PtrToStringUni(k); }
        finally { Marshal.FreeCoTaskMem(k); }
    }

    public Task<string> HeimatAsync(CancellationToken abbruch) =>
        Task.FromResult(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    public Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch) => Task.FromResult(Path.GetFullPath(pfad));

    public Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        DirectoryInfo ordner = new(pfad);
        if (!ordner.Exists) throw new DirectoryNotFoundException($"Ordner nicht gefunden: {pfad}");
        List<Dateieintrag> eintraege = [];
        EnumerationOptions optionen = 
            new EnumerationOptions();
        optionen.IgnoreInaccessible = true;
        // None also lists hidden and system entries, which the default options would skip.
        optionen.AttributesToSkip = FileAttributes.None;
        foreach (FileSystemInfo info in ordner.EnumerateFileSystemInfos("*", optionen))
        {
            abbruch.ThrowIfCancellationRequested();
            eintraege.Add(Eintrag(info));
        }
        return Task.FromResult<IReadOnlyList<Dateieintrag>>(eintraege);
    }

    public Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch)
    {
        // LinkTarget findet auch Verknüpfungen, deren Ziel fehlt.
        FileSystemInfo info = Directory.Exists(pfad) ? new DirectoryInfo(pfad) : new FileInfo(pfad);
        // Without the LinkTarget check, a link whose target is missing would count as not
        // existing.
        return Task.FromResult(info.Exists || info.LinkTarget != null ? Eintrag(info) : null);
    }

    public Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch)
    {
        // A zero buffer size leaves buffering to the caller. The share flags let other processes
        // keep writing to or deleting the file being read.
        FileStreamOptions optionen = new()
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            BufferSize = 0,
        };
        FileStream stream = new(pfad, optionen);
        stream.Position = ab;
        return Task.FromResult<Stream>(stream);
    }

    public Task<Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte, CancellationToken abbruch)
    {
        FileStreamOptions optionen = new()
        {
            Mode = ab > 0 ? FileMode.OpenOrCreate : FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.Read,
            Options = FileOptions.Asynchronous,
            BufferSize = 0,
        };
        // Only the lower 12 bits count: setuid, setgid, the sticky bit and rwx; 0o100644 becomes
        // 0o644. The mode applies only when the file is newly created.
        if (rechte is uint r && !OperatingSystem.IsWindows()) optionen.UnixCreateMode = (UnixFileMode)(r & 0xFFF);
        FileStream stream = new(pfad, optionen);
        if (ab > 0)
        {
            // Beim Fortsetzen die Datei auf den Stand bringen, ab dem geschrieben wird, sonst stimmt der
            // Dateizeiger nicht mit der empfangenen Länge überein.
            stream.SetLength(ab);
            stream.Position = ab;
        }
        return Task.FromResult<Stream>(stream);
    }

    public Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
    {
        Directory.CreateDirectory(pfad);
        return Task.CompletedTask;
    }

    public Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        // Eine Verknüpfung wird nur als Verknüpfung gelöscht, nie rekursiv in ihr Ziel hinein. Unter Windows ist
        // eine Verknüpfung auf einen Ordner (auch eine Junction) selbst ein Ordner und geht nur so zu löschen.
        if (eintrag.Art == EintragArt.Ordner
            || (OperatingSystem.IsWindows() && File.GetAttributes(eintrag.Pfad).HasFlag(FileAttributes.Directory)))
            Directory.Delete(eintrag.Pfad, recursive: false);
        else File.Delete(eintrag.Pfad);
        return Task.CompletedTask;
    }

    public Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
    {
        // Directory.Move has no replace option, so ersetzen affects only files.
        if (Directory.Exists(alt)) Directory.Move(alt, neu);
        else File.Move(alt, neu, ersetzen);
        return Task.CompletedTask;
    }

    public Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch)
    {
        if (Directory.Exists(pfad)) Directory.SetLastWriteTimeUtc(pfad, zeit.UtcDateTime);
        else File.SetLastWriteTimeUtc(pfad, zeit.UtcDateTime);
        return Task.CompletedTask;
    }

    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
    {
        // Windows kennt keine Unix-Rechte, es gibt nichts zu setzen.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(pfad, (UnixFileMode)(rechte & 0xFFF));
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private static Dateieintrag Eintrag(FileSystemInfo info)
    {
        string? ziel = info.LinkTarget;
        EintragArt? zielArt = null;
        if (ziel != null)
        {
            // Following the whole chain gives the final target's type; a broken link leaves
            // ZielArt null.
            FileSystemInfo? aufgeloest = info.ResolveLinkTarget(returnFinalTarget: true);
            zielArt = aufgeloest is { Exists: true } ? aufgeloest is DirectoryInfo ? EintragArt.Ordner : EintragArt.Datei : null;
        }
        // Eine Verknüpfung zählt ohne Größe. Unix-Rechte gibt es nur außerhalb von Windows.
        return new Dateieintrag
        {
            Name = info.Name,
            Pfad = info.FullName,
            Art = ziel != null ? EintragArt.Verknuepfung : info is DirectoryInfo ? EintragArt.Ordner : EintragArt.Datei,
            Groesse = info is FileInfo f && ziel == null ? f.Length : 0,
            Geaendert = info.Exists ? new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) : null,
            Rechte = OperatingSystem.IsWindows() ? null : (uint)info.UnixFileMode,
            VerknuepfungsZiel = ziel,
            ZielArt = zielArt,
            Versteckt = info.Name.StartsWith('.') || (info.Attributes & FileAttributes.Hidden) != 0,
        };
    }
}
