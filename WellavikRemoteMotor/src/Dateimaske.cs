/*
 * Parses a text file mask into inclusion and exclusion patterns and tests entries against them.
 * Lies splits the text via Woerter at commas, semicolons and a single pipe. It turns each piece
 * into a Teil and files it into _ein before the pipe or _aus after it. Each Teil holds a
 * lowercased wildcard pattern, whether it tests the name or the path, whether it targets folders,
 * and a list of size or time conditions. Passt rejects an entry when any exclusion of the same
 * kind (file or folder) matches. Otherwise it accepts the entry if there are no inclusions of that
 * kind or if any one of them matches.
 */
using System.Globalization;
using System.Text;

using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Dateimaske mit Platzhaltern und Bedingungen.
/// </summary>
/// <remarks>
/// Mehrere Masken trennt „,“ oder „;“; was in Anführungszeichen steht, bleibt beisammen.
///
/// Ausschlussmasken mit „|“ danach: „backup*.zip|*.detail.*“.
///
/// Muster ohne „/“ prüfen den Namen, mit „/“ den Pfad; „/“ am Ende macht es zur
/// Ordnermaske. Bedingungen vergleichen Größe oder Änderungszeit: „&lt;3M“ kleiner als 3 MiB,
/// „&gt;7D“ in den letzten 7 Tagen geändert, „&gt;=heute“ seit heute geändert. Wer nichts
/// schreibt, nimmt alles.
/// </remarks>
public sealed class Dateimaske
{
    /// <summary>
    /// Inclusion parts from before the pipe; an entry must match one of those of its own kind,
    /// unless there are none.
    /// </summary>
    private readonly List<Teil> _ein = [];

    /// <summary>
    /// Exclusion parts from after the pipe; matching any one of its own kind rejects the entry.
    /// </summary>
    private readonly List<Teil> _aus = [];

    private Dateimaske(string text)
    {
        Text = text;
    }

    /// <summary>Was Dateien oder Ordner tragen dürfen, leer heißt: alles.</summary>
    public static Dateimaske Alles { get; } = Lies("");

    /// <summary>Was in der Maske stand.</summary>
    public string Text { get; }

    /// <summary>Ob die Maske etwas für Ordner sagt.</summary>
    public bool HatOrdnermasken => _ein.Any(t => t.FuerOrdner);

    /// <summary>Ob die Maske etwas für Dateien sagt.</summary>
    public bool HatDateimasken => _ein.Any(t => !t.FuerOrdner);

    /// <summary>Macht aus „*.heic&lt;1D, *.mov, *.avi“ die Maske.</summary>
    public static Dateimaske Lies(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var m = new Dateimaske(text);
        // Parts go to the inclusion list until a pipe switches this reference to the exclusion
        // list; a second pipe finds it already switched and throws. Example: "*.heic<1D,
        // *.mov|*.tmp" yields two inclusions and one exclusion.
        List<Teil> gerade = m._ein;
        foreach ((var wort, var trenner) in Woerter(text))
        {
            // Empty pieces, such as those from an empty text or doubled separators, are skipped,
            // so Alles ends with no parts and accepts everything.
            if (wort.Length > 0)
            {
                gerade.Add(Teil.Lies(wort));
            }
            if (trenner == '|')
            {
                if (gerade == m._aus)
                {
                    throw new FormatException("Dateimaske mit mehr als einem „|“.");
                }
                gerade = m._aus;
            }
        }
        return m;
    }

    /// <summary>
    /// Ob ein Eintrag mit diesem Namen, Pfad, dieser Größe und Änderungszeit zur Maske passt.
    /// </summary>
    public bool Passt(string name, string pfad, bool istOrdner, long groesse, DateTimeOffset? geaendert,
        DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(pfad);
        foreach (Teil ausschluss in _aus)
        {
            // Exclusions apply only to entries of their own kind, so a folder mask after the pipe
            // never rejects a file.
            if (ausschluss.FuerOrdner == istOrdner && ausschluss.Passt(name, pfad, groesse, geaendert, jetzt))
            {
                return false;
            }
        }
        // With no inclusion of this kind, everything of that kind passes; a mask holding only file
        // patterns therefore lets every folder through.
        List<Teil> ein = _ein.Where(t => t.FuerOrdner == istOrdner).ToList();
        return ein.Count == 0 || ein.Any(t => t.Passt(name, pfad, groesse, geaendert, jetzt));
    }

    /// <summary>Wie Passt, nur mit dem, was Dateieintrag und relativer Pfad sagen.</summary>
    public bool Passt(Dateieintrag eintrag, string relativ, DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        // A link that points to a folder counts as a folder via IstOrdnerArtig; path patterns see
        // the given relative path, not eintrag.Pfad.
        return Passt(
            eintrag.Name, relativ, eintrag.IstOrdnerArtig, eintrag.Groesse, eintrag.Geaendert, jetzt);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return Text;
    }

    private static IEnumerable<(string Wort, char Trenner)> Woerter(string text)
    {
        var aktuell = new StringBuilder();
        var inAnfuehrung = false;
        foreach (char c in text)
        {
            switch (c)
            {
                case '"':
                    // The quote characters themselves are dropped; only their grouping effect
                    // remains.
                    inAnfuehrung = !inAnfuehrung;
                    break;
                // The guard covers all three separators, so inside quotes they are kept as
                // ordinary text.
                case ',' or ';' or '|' when !inAnfuehrung:
                    yield return (aktuell.ToString().Trim(), c);
                    aktuell.Clear();
                    break;
                default:
                    aktuell.Append(c);
                    break;
            }
        }
        // The last piece is yielded with '\0' as its separator, so it is added without switching
        // lists.
        yield return (aktuell.ToString().Trim(), '\0');
    }

    /// <summary>Ein einzelnes Muster samt seinen Bedingungen.</summary>
    private sealed class Teil
    {
        /// <summary>
        /// Defaults to "*" and is lowercased, as is the tested text, so matching ignores case.
        /// </summary>
        private string _muster = "*";

        private readonly List<(string Vergleich, long? Wert, DateTimeOffset? Datum, TimeSpan? Spanne, int? Monate)>
            _bedingungen = [];

        /// <summary>
        /// True when the pattern contains '/', so it is matched against the path instead of the
        /// name.
        /// </summary>
        private bool _istPfad;

        public bool FuerOrdner { get; private set; }

        public static Teil Lies(string wort)
        {
            var t = new Teil();
            // The pattern ends at the first comparison character; everything after it is a chain
            // of conditions.
            int ende = wort.IndexOfAny(['<', '>', '=']);
            var name = ende < 0 ? wort : wort[..ende];
            if (name.EndsWith('/') || name.EndsWith('\\'))
            {
                t.FuerOrdner = true;
                name = name[..^1];
            }
            name = name.Replace('\\', '/');
            t._istPfad = name.Contains('/', StringComparison.Ordinal);
            // Empty and "*.*" both become "*", so "*.*" also matches names without a dot; a
            // leading '/' is removed because the tested path is trimmed the same way.
            t._muster = name.Length == 0 || name == "*.*" ? "*" : name.TrimStart('/').ToLowerInvariant();
            var rest = ende < 0 ? "" : wort[ende..];
            while (rest.Length > 0)
            {
                // Two-character operators are checked first so ">=" is not read as ">" with a
                // value starting at "=". Example: ">1K<=2M" gives (">", "1K") and then ("<=",
                // "2M").
                string op = rest.StartsWith(">=", StringComparison.Ordinal) ||
                    rest.StartsWith("<=", StringComparison.Ordinal) ||
                    rest.StartsWith("<>", StringComparison.Ordinal)
                        ? rest[..2]
                        : rest[..1];
                rest = rest[op.Length..];
                int n = rest.IndexOfAny(['<', '>', '=']);
                var wert = (n < 0 ? rest : rest[..n]).Trim();
                rest = n < 0 ? "" : rest[n..];
                t._bedingungen.Add(Bedingung(op, wert));
            }
            return t;
        }

        public bool Passt(string name, string pfad, long groesse, DateTimeOffset? geaendert, DateTimeOffset jetzt)
        {
            var text = _istPfad ? pfad.TrimStart('/').ToLowerInvariant() : name.ToLowerInvariant();
            if (!Platzhalter(_muster, text))
            {
                return false;
            }
            // All conditions must hold. A size condition compares groesse, and any other condition
            // compares the change time; an entry without a change time fails every time condition.
            foreach (var (vergleich, wert, datum, spanne, monate) in _bedingungen)
            {
                int c;
                if (wert is not null)
                {
                    c = groesse.CompareTo(wert.Value);
                }
                else if (geaendert is null)
                {
                    return false;
                }
                else
                {
                    // Fixed dates are used as they are; otherwise the limit lies before jetzt by
                    // whole months or by a span. For ">7D" the limit is jetzt minus 7 days, and c
                    // > 0 means the entry changed later, so within the last 7 days.
                    var grenze = datum ?? (monate is not null ? jetzt.AddMonths(-monate.Value) : jetzt - spanne!.Value);
                    c = geaendert.Value.CompareTo(grenze);
                }
                var passt = vergleich switch
                {
                    ">" => c > 0,
                    "<" => c < 0,
                    "=" => c == 0,
                    ">=" => c >= 0,
                    "<=" => c <= 0,
                    "<>" => c != 0,
                    _ => false,
                };
                if (!passt)
                {
                    return false;
                }
            }
            return true;
        }

        private static (string Vergleich, long? Wert, DateTimeOffset? Datum, TimeSpan? Spanne, int? Monate)
            Bedingung(string op, string wert)
        {
            if (wert.Length == 0)
            {
                throw new FormatException($"Bedingung „{op}“ ohne Wert.");
            }
            var fix = wert.ToLowerInvariant();
            if (fix is "today" or "heute")
            {
                // Today and yesterday are local midnight, taken when the mask is read, not when
                // Passt runs.
                return (op, null, new DateTimeOffset(DateTime.Today), null, null);
            }
            if (fix is "yesterday" or "gestern")
            {
                return (op, null, new DateTimeOffset(DateTime.Today.AddDays(-1)), null, null);
            }
            if (DateTimeOffset.TryParseExact(wert,
                ["yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss"],
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset datum))
            {
                return (op, null, datum, null, null);
            }
            // The last character is the unit; if it is a digit, the whole value is a plain byte
            // count. Negative numbers are rejected.
            var einheit = char.ToUpperInvariant(wert[^1]);
            var zahl = char.IsDigit(wert[^1]) ? wert : wert[..^1];
            if (!double.TryParse(zahl, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || n < 0)
            {
                throw new FormatException($"Unbekannter Wert „{wert}“ in der Dateimaske.");
            }
            // Sizes use powers of 1024 and are truncated: "1.5K" gives 1536 bytes and "3M" gives
            // 3145728 bytes. Since 'M' means mebibytes, months are reachable only through 'Y' (n *
            // 12, truncated), and minutes use 'N'.
            return einheit switch
            {
                >= '0' and <= '9' => (op, (long)n, null, null, null),
                'K' => (op, (long)(n * 1024), null, null, null),
                'G' => (op, (long)(n * 1024 * 1024 * 1024), null, null, null),
                'T' => (op, (long)(n * 1024 * 1024 * 1024 * 1024), null, null, null),
                'Y' => (op, null, null, null, (int)(n * 12)),
                'D' => (op, null, null, TimeSpan.FromDays(n), null),
                'H' => (op, null, null, TimeSpan.FromHours(n), null),
                'N' => (op, null, null, TimeSpan.FromMinutes(n), null),
                'S' => (op, null, null, TimeSpan.FromSeconds(n), null),
                'M' => (op, (long)(n * 1024 * 1024), null, null, null),
                _ => throw new FormatException($"Unbekannte Einheit „{einheit}“ in der Dateimaske."),
            };
        }

        private static bool Platzhalter(string muster, string text)
        {
            // Wildcard match with single-star backtracking: stern remembers the last '*' and merk
            // the text position it began at. On a mismatch the pattern restarts after that star,
            // which then absorbs one more character, including '/'. Example: "*.log" against
            // "a.log" fails '.' against 'a', retries from t = 1 and then matches.
            int m = 0, t = 0, stern = -1, merk = 0;
            while (t < text.Length)
            {
                if (m < muster.Length && muster[m] == '*')
                {
                    stern = m++;
                    merk = t;
                }
                else if (m < muster.Length && EinZeichen(muster, ref m, text[t], out bool weiter) && weiter)
                {
                    t++;
                }
                else if (stern < 0)
                {
                    return false;
                }
                else
                {
                    m = stern + 1;
                    t = ++merk;
                }
            }
            // Trailing stars match an empty rest, so "abc*" accepts "abc"; an empty text passes
            // only an all-star pattern.
            while (m < muster.Length && muster[m] == '*')
            {
                m++;
            }
            return m == muster.Length;
        }

        private static bool EinZeichen(string muster, ref int m, char zeichen, out bool weiter)
        {
            weiter = false;
            // '?' takes any one character and '[...]' a set; anything else must be equal.
            switch (muster[m])
            {
                case '?':
                    m++;
                    weiter = true;
                    return true;
                case '[':
                    int zu = muster.IndexOf(']', m + 1);
                    // IndexOf returns -1 when no ']' follows, so an unclosed '[' falls through and
                    // is compared literally.
                    if (zu > m)
                    {
                        var satz = muster.AsSpan(m + 1, zu - m - 1);
                        // A leading '!' or '^' inverts the set; the character matches when the hit
                        // result differs from the inversion flag.
                        bool ausnahme = satz.Length > 0 && satz[0] is '!' or '^';
                        if (ausnahme)
                        {
                            satz = satz[1..];
                        }
                        var treffer = false;
                        for (int k = 0; k < satz.Length; k++)
                        {
                            // "a-z" forms an inclusive range, while a '-' at the start or end of
                            // the set stays literal.
                            if (k + 2 < satz.Length && satz[k + 1] == '-')
                            {
                                treffer |= zeichen >= satz[k] && zeichen <= satz[k + 2];
                                k += 2;
                            }
                            else
                            {
                                treffer |= zeichen == satz[k];
                            }
                        }
                        if (treffer != ausnahme)
                        {
                            m = zu + 1;
                            weiter = true;
                            return true;
                        }
                        return false;
                    }
                    break;
            }
            if (muster[m] == zeichen)
            {
                m++;
                weiter = true;
                return true;
            }
            return false;
        }
    }
}
