using System.Globalization;
using System.Text.RegularExpressions;

namespace Wellavik.Remote.Scp;

/// <summary>
/// Zerlegt die Ausgabe von <c>LC_ALL=C ls -l</c>: Zeiten im üblichen Format („May  6 07:08“, „May  6  2020“,
/// als UTC gelesen) oder mit <c>--full-time</c> („2020-05-06 07:08:09.000000000 +0000“).
/// </summary>
public static partial class LsZerleger
{
    private const string Monate = "JanFebMarAprMayJunJulAugSepOctNovDec";

    [GeneratedRegex(@"^(?<art>[-dlcbps])(?<rechte>[-rwxsStT]{9})\S*\s+\d+\s+\S+\s+\S+\s+(?:\d+,\s*)?(?<groesse>\d+)\s+"
        + @"(?:(?<iso>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)\S*\s(?<zone>[+-]\d{4})|(?<monat>[A-Z][a-z]{2})\s+(?<tag>\d{1,2})\s+(?<zeit>\d{1,2}:\d\d|\d{4}))\s(?<name>.+)$")]
    private static partial Regex Zeile();

    /// <summary>Die Einträge der Ausgabe; Zeilen anderer Form (etwa „total 12“) werden übergangen.</summary>
    /// <param name="jetzt">Ergänzt das Jahr bei Zeiten ohne Jahr: sie liegen im letzten halben Jahr.</param>
    public static IReadOnlyList<ScpEintrag> Zerlege(string ausgabe, DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(ausgabe);
        var eintraege = new List<ScpEintrag>();
        foreach (string zeile in ausgabe.Split('\n'))
        {
            Match m = Zeile().Match(zeile.TrimEnd('\r'));
            if (!m.Success)
            {
                continue;
            }

            string name = m.Groups["name"].Value;
            // A link shows as "name -> target"; the entry keeps the name.
            if (m.Groups["art"].Value == "l" && name.IndexOf(" -> ", StringComparison.Ordinal) is int pfeil and >= 0)
            {
                name = name[..pfeil];
            }

            eintraege.Add(new ScpEintrag(name, m.Groups["art"].Value == "d", long.Parse(m.Groups["groesse"].Value, CultureInfo.InvariantCulture),
                Zeit(m, jetzt), Rechte(m.Groups["rechte"].Value)));
        }

        return eintraege;
    }

    /// <summary>Die Zeit aus den Gruppen <c>iso</c> und <c>zone</c> oder <c>monat</c>, <c>tag</c> und <c>zeit</c>; auch für FTP-Listen.</summary>
    internal static DateTimeOffset Zeit(Match m, DateTimeOffset jetzt)
    {
        if (m.Groups["iso"].Success)
        {
            string zone = m.Groups["zone"].Value;
            var versatz = new TimeSpan(int.Parse(zone[1..3], CultureInfo.InvariantCulture), int.Parse(zone[3..], CultureInfo.InvariantCulture), 0);
            return new DateTimeOffset(DateTime.ParseExact(m.Groups["iso"].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                zone[0] == '-' ? -versatz : versatz);
        }

        int stelle = Monate.IndexOf(m.Groups["monat"].Value, StringComparison.OrdinalIgnoreCase);
        int monat = stelle % 3 == 0 ? stelle / 3 + 1 : throw new FormatException("Unbekannter Monat: " + m.Groups["monat"].Value);
        int tag = int.Parse(m.Groups["tag"].Value, CultureInfo.InvariantCulture);
        string zeit = m.Groups["zeit"].Value;
        if (!zeit.Contains(':'))
        {
            return new DateTimeOffset(int.Parse(zeit, CultureInfo.InvariantCulture), monat, tag, 0, 0, 0, TimeSpan.Zero);
        }

        // Without a year ls shows times of the last six months: one that would lie ahead is from last year.
        var uhr = TimeSpan.ParseExact(zeit, @"h\:mm", CultureInfo.InvariantCulture);
        var ergebnis = new DateTimeOffset(jetzt.Year, monat, tag, uhr.Hours, uhr.Minutes, 0, TimeSpan.Zero);
        return ergebnis > jetzt.AddDays(1) ? ergebnis.AddYears(-1) : ergebnis;
    }

    /// <summary>Die neun Zeichen rwx als Zahl, mit s/S/t/T als setuid, setgid und sticky.</summary>
    internal static uint Rechte(string zeichen)
    {
        uint rechte = 0;
        for (int i = 0; i < 9; i++)
        {
            if (zeichen[i] is 'r' or 'w' or 'x' or 's' or 't')
            {
                rechte |= 1u << (8 - i);
            }

            if (zeichen[i] is 's' or 'S' or 't' or 'T')
            {
                rechte |= 0x800u >> (i / 3);
            }
        }

        return rechte;
    }
}
