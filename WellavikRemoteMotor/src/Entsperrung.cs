namespace Wellavik.Remote.Motor;

using System.Runtime.InteropServices;

/// <summary>Removes the download markings from delivered files.</summary>
/// <remarks>
/// <para>Both systems mark an item that came from the internet: Windows writes an alternate data stream
/// <c>:Zone.Identifier</c>, macOS sets the extended attribute <c>com.apple.quarantine</c>.</para>
/// </remarks>
public static partial class Entsperrung {

    /// <summary>Reads an extended attribute.</summary>
    /// <param name="pfad">The path.</param>
    /// <param name="name">The name of the attribute.</param>
    /// <param name="wert">The buffer, or zero to query only the size.</param>
    /// <param name="groesse">The size of the buffer.</param>
    /// <param name="position">The offset within the attribute.</param>
    /// <param name="schalter">The options, for instance <see cref="XattrNofollow"/>.</param>
    /// <returns>The size of the value, or <c>-1</c> on failure.</returns>
    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial IntPtr getxattr(
        String pfad,
        String name,
        IntPtr wert,
        IntPtr groesse,
        UInt32 position,
        Int32 schalter);

    /// <summary>Removes an extended attribute.</summary>
    /// <param name="pfad">The path.</param>
    /// <param name="name">The name of the attribute.</param>
    /// <param name="schalter">The options, for instance <see cref="XattrNofollow"/>.</param>
    /// <returns><c>0</c> on success, otherwise <c>-1</c>.</returns>
    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial Int32 removexattr(
        String pfad,
        String name,
        Int32 schalter);

    /// <summary>The name of the alternate data stream of the download marking under Windows.</summary>
    private const String Datenstrom = ":Zone.Identifier";

    /// <summary>The name of the attribute under macOS.</summary>
    private const String Quarantaene = "com.apple.quarantine";

    /// <summary>XATTR_NOFOLLOW: a final symbolic link is not followed.</summary>
    private const int XattrNofollow = 0x0001;

    /// <summary>Whether markings can be removed on this operating system.</summary>
    public static Boolean Moeglich => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>The folder of the executable; for a macOS bundle the bundle folder above it.</summary>
    /// <remarks>
    /// <para>Under macOS the executable lies inside <c>Contents/MacOS</c> of the bundle, so the bundle
    /// folder is delivered in order to cover the whole bundle.</para>
    /// </remarks>
    public static String Programmordner {
        get {

            // Trims the trailing separator so that GetFileName yields the last folder name instead
            // of an empty string.
            String ordner = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

            if (OperatingSystem.IsMacOS() && Path.GetFileName(ordner) == "MacOS") {

                // Goes up two levels from Contents/MacOS to the bundle. For example,
                // /Programme/X.app/Contents/MacOS gives /Programme/X.app.
                String? bundle = Path.GetDirectoryName(Path.GetDirectoryName(ordner));

                // The bundle is used only if its name ends in ".app", compared case-sensitively.
                // Otherwise the executable's own folder is returned.
                if (bundle != null && bundle.EndsWith(".app", StringComparison.Ordinal))
                    return bundle;
            }

            return ordner;
        }
    }

    /// <summary>Whether a path is marked as downloaded.</summary>
    /// <param name="pfad">The path of a file.</param>
    /// <returns><see langword="true"/> if the path carries a marking.</returns>
    public static Boolean IstMarkiert(String pfad) {

        // Paths must be non-empty.
        ArgumentException.ThrowIfNullOrEmpty(pfad);

        // Appending the stream name makes File.Exists test for the alternate data stream instead
        // of the file itself.
        if (OperatingSystem.IsWindows())
            return File.Exists(pfad + Datenstrom);

        // A null buffer with size zero only asks for the value's size. Any result of 0 or more
        // means the attribute exists, including an empty value. With XattrNofollow, a symbolic
        // link is tested itself, not its target. Other systems always report false.
        return OperatingSystem.IsMacOS() && getxattr(pfad, Quarantaene, IntPtr.Zero, IntPtr.Zero, 0, XattrNofollow) >= 0;
    }

    /// <summary>Removes the markings from all files under a folder.</summary>
    /// <param name="ordner">The folder.</param>
    /// <returns>The number of the removed and of the failed markings.</returns>
    public static (Int32 entfernt, Int32 fehlgeschlagen) Entsperre(String ordner) {

        ArgumentException.ThrowIfNullOrEmpty(ordner);

        Int32 entfernt = 0;
        Int32 fehlgeschlagen = 0;

        // On an unsupported system or a missing folder nothing is counted, so the result is (0,
        // 0).
        if (!Moeglich || !Directory.Exists(ordner))
            return (0, 0);

        // under macOS the quarantine marking rests not only on files but also on folders,
        // so the folders are checked as well; under Windows only files carry the marking.
        IEnumerable<String> pfade = OperatingSystem.IsMacOS()
            ? [ordner, .. Directory.EnumerateFileSystemEntries(ordner, "*", SearchOption.AllDirectories)]
            : Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories);

        foreach (String pfad in pfade) {

            // Unmarked paths count neither as removed nor as failed.
            if (!IstMarkiert(pfad))
                continue;

            // A failure is counted and the walk continues with the next path.
            if (EntferneMarkierung(pfad)) entfernt++;
            else fehlgeschlagen++;
        }

        return (entfernt, fehlgeschlagen);
    }

    /// <summary>Removes the download marking of a path.</summary>
    /// <param name="pfad">The path of a file.</param>
    /// <returns><see langword="true"/> on success.</returns>
    private static Boolean EntferneMarkierung(String pfad) {

        // On macOS, failure shows as a nonzero return, not as an exception.
        if (OperatingSystem.IsMacOS())
            return removexattr(pfad, Quarantaene, XattrNofollow) == 0;

        try {
            // Deletes only the Zone.Identifier stream; the file itself stays.
            File.Delete(pfad + Datenstrom);
            return true;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return false;
        }
    }
}
