using System.Collections.Concurrent;
using System.IO.Enumeration;

namespace Wellavik.Remote.Motor;

/// <summary>Findet die Konfigurationsdateien vorhandener Übertragungsprogramme auf diesem Rechner.</summary>
public static class Importsuche
{
    /// <summary>Die Ordnernamen, die die Suche überspringt.</summary>
    public static readonly IReadOnlySet<string> Uebersprungen =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // System und Müll.
            "Windows", "$Recycle.Bin", "System Volume Information", "$WinREAgent", "Recovery",
            // Programme.
            "WinSxS", "WindowsApps", "node_modules", ".git", ".svn", ".hg", "bin", "obj", ".vs", ".nuget",
            ".gradle", ".m2", ".cargo", ".rustup", ".npm", "packages", "site-packages", "__pycache__",
            // Zwischenspeicher.
            "Temp", "Temporary Internet Files", "INetCache", "Package Cache", "Installer", "Cache",
            "Code Cache", "GPUCache", "CacheStorage", "Service Worker", "IndexedDB", ".cache", "Packages",
            "proc", "sys", "dev", "System", "Library",
        };

    /// <summary>Ob ein Ordnereintrag ein Kandidat nach den Kennungen der Übertragungsprogramme ist.</summary>
    public static bool IstKandidat(ReadOnlySpan<char> ordner, ReadOnlySpan<char> name)
        => name.StartsWith("WinSCP", StringComparison.OrdinalIgnoreCase)
           && name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)
        || name.Equals("sitemanager.xml", StringComparison.OrdinalIgnoreCase)
        || name.Equals("config", StringComparison.OrdinalIgnoreCase)
           && Path.GetFileName(Path.TrimEndingDirectorySeparator(ordner)).Equals(".ssh", StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Wurzelordner der Suche: das Benutzerverzeichnis und unter Windows die fest eingebundenen Laufwerke.</summary>
    public static IReadOnlyList<string> Wurzeln()
    {
        string? heim = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!OperatingSystem.IsWindows()) return new[] { heim };
        List<string> wurzeln = [heim];
        wurzeln.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName));
        return wurzeln;
    }

    /// <summary>
    /// Durchsucht die Wurzelordner nach den Kennungen. Die Suche endet von selbst, wenn
    /// <paramref name="deckel"/> verstrichen ist.
    /// </summary>
    public static async Task<(IReadOnlyList<string> Funde, bool Abgelaufen)> SucheAsync(
        IReadOnlyList<string> wurzeln, TimeSpan deckel, IProgress<string>? fortschritt, CancellationToken abbruch)
    {
        // A null list throws; an empty list or one whose roots all do not exist returns no finds
        // and no timeout.
        ArgumentNullException.ThrowIfNull(wurzeln);
        using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        // The search cancels itself once the cap has elapsed, and caller cancellation still flows
        // through the linked source.
        frist.CancelAfter(deckel);
        ConcurrentDictionary<string, bool> gefunden = new(StringComparer.OrdinalIgnoreCase);
        ConcurrentDictionary<string, bool> besucht = new(StringComparer.OrdinalIgnoreCase);
        BlockingCollection<string> warteschlange = new(new ConcurrentQueue<string>());
        // Counts folders queued but not yet finished. It rises before each Add and falls in the
        // finally, so it reaches zero only when no work is left anywhere.
        int offen = 0;
        foreach (string wurzel in wurzeln.Where(Directory.Exists))
        {
            Interlocked.Increment(ref offen);
            // Every root ends in exactly one separator, so "C:" and "C:\" become the same queue
            // entry.
            warteschlange.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(wurzel)) + Path.DirectorySeparatorChar);
        }
        // Without any queued folder nothing would ever call CompleteAdding, and the workers would
        // wait until the cap ran out.
        if (offen == 0) return ([], false);

        long letzteMeldung = 0;
        async Task Arbeit(int _)
        {
            try
            {
                // The token ends the wait on an empty queue when the time cap or the caller
                // cancels; other workers may still add folders while one waits.
                foreach (string ordner in warteschlange.GetConsumingEnumerable(frist.Token))
                {
                    try
                    {
                        // Ein Ordner kann auf zwei Wegen in dieselbe Schlange geraten: als Wurzel und
                        // als Unterordner einer anderen Wurzel.
                        if (!besucht.TryAdd(Path.TrimEndingDirectorySeparator(ordner), true)) continue;
                        // Gemeldet wird höchstens alle 200 ms, die Meldung ist nur ein Lebenszeichen.
                        if (fortschritt is not null && Environment.TickCount64 - Interlocked.Read(ref letzteMeldung) > 200)
                        {
                            // Two workers can both pass the check and both report; that is
                            // acceptable for a sign of life.
                            Interlocked.Exchange(ref letzteMeldung, Environment.TickCount64);
                            fortschritt.Report(ordner);
                        }
                        EnumerationOptions optionen = new()
                        {
                            RecurseSubdirectories = false, IgnoreInaccessible = true,
                            AttributesToSkip = FileAttributes.System, ReturnSpecialDirectories = false,
                        };
                        // Only the full path and the directory flag are copied out of the entry,
                        // because FileSystemEntry is valid only inside the callback.
                        foreach ((string pfad, bool istOrdner) in new FileSystemEnumerable<(string Pfad, bool Ordner)>(
                            ordner, (ref FileSystemEntry e) => (e.ToFullPath(), e.IsDirectory), optionen)
                        {
                            // Skipped folder names are never queued, so nothing below them is
                            // searched.
                            ShouldIncludePredicate = (ref FileSystemEntry e) => e.IsDirectory
                                ? !Uebersprungen.Contains(e.FileName.ToString())
                                    // Verknüpfungen werden nicht verfolgt, andere Reparse-Punkte schon.
                                    && ((e.Attributes & FileAttributes.ReparsePoint) == 0
                                        || KeineVerknuepfung(e.ToFullPath()))
                                : IstKandidat(e.Directory, e.FileName),
                        })
                        {
                            // The count must rise before Add, or another worker could drop it to
                            // zero and close the queue while this folder is still being added.
                            // CancellationToken.None is used because the count has already been
                            // raised.
                            if (istOrdner) { Interlocked.Increment(ref offen); warteschlange.Add(pfad, CancellationToken.None); }
                            else gefunden.TryAdd(pfad, true);
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    finally
                    {
                        // This runs even when the folder was a duplicate or unreadable, so every
                        // increment is matched and the queue always closes.
                        if (Interlocked.Decrement(ref offen) == 0) warteschlange.CompleteAdding();
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        // At least 2 and at most 32 workers; on 8 cores there are 8.
        int arbeiter = Math.Clamp(Environment.ProcessorCount, 2, 32);
        await Task.WhenAll(Enumerable.Range(0, arbeiter).Select(i => Task.Run(() => Arbeit(i)))).ConfigureAwait(false);
        warteschlange.Dispose();
        // A caller cancellation throws; a lapse of the time cap alone returns the partial finds
        // with Abgelaufen set.
        abbruch.ThrowIfCancellationRequested();
        // Die zuletzt geänderten Funde zuerst.
        List<string> geordnet = [.. gefunden.Keys.OrderByDescending(Geaendert)];
        return (geordnet, frist.IsCancellationRequested);
    }

    /// <summary>
    /// When the link target cannot be read, the folder is treated as a link and skipped.
    /// </summary>
    private static bool KeineVerknuepfung(string ordner)
    {
        try { return new DirectoryInfo(ordner).LinkTarget is null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Der Änderungstag eines Funds; wo er nicht zu lesen ist, gilt der älteste.</summary>
    private static DateTime Geaendert(string pfad)
    {
        // Unreadable finds get DateTime.MinValue and so sort last.
        try { return File.GetLastWriteTimeUtc(pfad); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return DateTime.MinValue; }
    }
}
