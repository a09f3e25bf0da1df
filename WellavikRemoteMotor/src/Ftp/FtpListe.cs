using System.Globalization;
using System.Text.RegularExpressions;
using Wellavik.Remote.Scp;

namespace Wellavik.Remote.Ftp;

/// <summary>Liest die Zeilen einer Auflistung: MLSD/MLST und LIST in der Unix- und der DOS-Form.</summary>
internal static partial class FtpListe
{
    /// <summary>„fakt=wert;fakt=wert; Name“; ohne Fakten <c>null</c>.</summary>
    public static FtpEintrag? AusMlsd(string zeile)
    {
        // Only the first space separates the facts from the name, so names may contain spaces. A
        // line with no space gives null.
        int leer = zeile.IndexOf(' ');
        if (leer < 0)
        {
            return null;
        }
        Dictionary<string, string> f = new(StringComparer.OrdinalIgnoreCase);
        // Facts without '=' are dropped. A repeated fact overwrites the earlier one, and fact
        // names match regardless of case.
        foreach (string[] fakt in zeile[..leer].Split(';').Select(t => t.Split('=', 2)).Where(t => t.Length == 2))
        {
            f[fakt[0]] = fakt[1];
        }
        // A missing type gives "", which counts as neither folder nor link. A missing or
        // unreadable size gives 0.
        string typ = f.GetValueOrDefault("type", "").ToLowerInvariant();
        return new FtpEintrag(zeile[(leer + 1)..], typ is "dir" or "cdir" or "pdir",
            typ.StartsWith("os.unix=slink", StringComparison.Ordinal) || typ.StartsWith("os.unix=symlink", StringComparison.Ordinal),
            long.TryParse(f.GetValueOrDefault("size"), CultureInfo.InvariantCulture, out long groesse) ? groesse : 0,
            DateTime.TryParseExact(f.GetValueOrDefault("modify"), ["yyyyMMddHHmmss", "yyyyMMddHHmmss.FFF"], CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime zeit) ? new DateTimeOffset(zeit) : null,
            f.TryGetValue("UNIX.mode", out string? modus) ? Convert.ToUInt32(modus, 8) : null,
            f.GetValueOrDefault("UNIX.ownername") ?? f.GetValueOrDefault("UNIX.owner"),
            f.GetValueOrDefault("UNIX.groupname") ?? f.GetValueOrDefault("UNIX.group"));
    }

    /// <summary>Eine LIST-Zeile in der Unix-Form („drwxr-xr-x 2 ich wir 4096 Jan  1 12:00 name“) oder der
    /// DOS-Form („01-31-24  09:15PM  &lt;DIR&gt;  name“); andere Zeilen, etwa „total 8“, geben <c>null</c>.</summary>
    public static FtpEintrag? AusList(string zeile)
    {
        if (Unix().Match(zeile) is { Success: true } u)
        {
            char art = u.Groups["art"].Value[0];
            string name = u.Groups["name"].Value;
            // For a link shown as "a -> b", only "a" is kept. Non-links keep " -> " in their name.
            return new FtpEintrag(art == 'l' && name.Contains(" -> ", StringComparison.Ordinal) ? name[..name.IndexOf(" -> ", StringComparison.Ordinal)] : name,
                art == 'd', art == 'l', long.Parse(u.Groups["groesse"].Value, CultureInfo.InvariantCulture),
                LsZerleger.Zeit(u, DateTimeOffset.UtcNow), LsZerleger.Rechte(u.Groups["rechte"].Value), u.Groups["besitzer"].Value, u.Groups["gruppe"].Value);
        }
        // The spaces inside the time are removed, so "09:15 PM" parses like "09:15PM". An
        // unreadable date gives null rather than failing.
        if (Dos().Match(zeile) is { Success: true } d)
        {
            bool ordner = d.Groups["groesse"].Value == "<DIR>";
            return new FtpEintrag(d.Groups["name"].Value, ordner, false,
                ordner ? 0 : long.Parse(d.Groups["groesse"].Value, CultureInfo.InvariantCulture),
                DateTime.TryParseExact(d.Groups["datum"].Value + " " + d.Groups["zeit"].Value.Replace(" ", ""), ["MM-dd-yy h:mmtt", "MM-dd-yyyy h:mmtt"],
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime zeit)
                    ? new DateTimeOffset(zeit) : null,
                null, null, null);
        }
        return null;
    }

    /// <summary>
    /// The time is either hours:minutes or a four-digit year. \S* accepts a marker after the nine
    /// permission characters. Only one blank comes before the name, so further leading spaces stay
    /// in it.
    /// </summary>
    [GeneratedRegex(@"^(?<art>[-dlbcps])(?<rechte>[-rwxsStT]{9})\S*\s+\d+\s+(?<besitzer>\S+)\s+(?<gruppe>\S+)\s+(?<groesse>\d+)\s+(?<monat>[A-Za-z]{3})\s+(?<tag>\d{1,2})\s+(?<zeit>\d{1,2}:\d{2}|\d{4})\s(?<name>.+)$")]
    private static partial Regex Unix();

    /// <summary>
    /// Both two- and four-digit years are accepted, as in "01-31-24" or "01-31-2024".
    /// </summary>
    [GeneratedRegex(@"^(?<datum>\d{2}-\d{2}-\d{2,4})\s+(?<zeit>\d{1,2}:\d{2}\s*[AaPp][Mm])\s+(?<groesse><DIR>|\d+)\s+(?<name>.+)$")]
    private static partial Regex Dos();
}
