namespace Wellavik.Remote.Motor;

/// <summary>
/// Pfade: lokal nach der Art dieses Systems, sonst mit „/“ getrennt.
/// </summary>
public static class Pfade
{
    /// <summary>Hängt einen Namen an den Ordner, lokal oder mit „/“.</summary>
    public static string Verbinde(this IDateisystem system, string ordner, string name)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(ordner);
        if (system.IstLokal)
        {
            return System.IO.Path.Combine(ordner, name);
        }
        return ordner.EndsWith('/') ? ordner + name : ordner + "/" + name;
    }

    /// <summary>Der Ordner über einem mit „/“ getrennten Pfad, sonst „/“.</summary>
    public static string Eltern(string pfad)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        // Trailing slashes are ignored except when the path is just "/", so "/a/b/" has parent
        // "/a".
        var stumpf = pfad.Length > 1 ? pfad.TrimEnd('/') : pfad;
        int schnitt = stumpf.LastIndexOf('/');
        // Paths with a single level, like "/a" or "a", get "/" as parent.
        return schnitt > 0 ? stumpf[..schnitt] : "/";
    }

    /// <summary>Was am Ende des Weges steht, also der Name des Eintrags.</summary>
    public static string Name(string pfad)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        // Trailing slashes are ignored, so "/a/b/" gives "b"; a path without "/" is its own name.
        var stumpf = pfad.Length > 1 ? pfad.TrimEnd('/') : pfad;
        return stumpf[(stumpf.LastIndexOf('/') + 1)..];
    }
}
