namespace Wellavik.Remote.Motor;

/// <summary>Der Ordnervergleich: welche Dateien ungleich oder nur einseitig vorhanden sind.</summary>
/// <remarks>
/// <para>Ob Einträge desselben Namens ohne Rücksicht auf Groß-/Kleinschreibung gleich gelten, bestimmt der
/// Aufrufer. Ordner werden nur auf ihr Vorhandensein verglichen; bei Dateien gilt die neuere Seite als
/// abweichend, und wahlweise zählt auch eine verschiedene Größe.</para></remarks>
public static class Ordnervergleich
{
    /// <summary>Vergleicht zwei Listen.</summary>
    /// <param name="links">Der Ordner von hier.</param>
    /// <param name="rechts">Der Ordner dort.</param>
    /// <param name="ohneGrossKlein">Ob die Namen ohne Schreibung gleich gelten.</param>
    /// <param name="nachGroesse">Ob gleiche Dateien auch an der Größe gemessen werden.</param>
    /// <param name="toleranz">Wie weit die Zeiten auseinander liegen dürfen.</param>
    /// <returns>Die abweichenden Namen hier und die abweichenden dort.</returns>
    public static (IReadOnlySet<string> Links, IReadOnlySet<string> Rechts) Vergleiche(
        IReadOnlyList<Dateieintrag> links, IReadOnlyList<Dateieintrag> rechts,
        bool ohneGrossKlein, bool nachGroesse, TimeSpan toleranz)
    {
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(rechts);
        StringComparer vergleich = ohneGrossKlein ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        Dictionary<string, Dateieintrag> andere = new(vergleich);
        // TryAdd keeps the first of several names that collide under the chosen comparison; later
        // duplicates are ignored.
        foreach(Dateieintrag eintrag in rechts) andere.TryAdd(eintrag.Name, eintrag);
        Dictionary<string, Dateieintrag> hier = new(vergleich);
        foreach(Dateieintrag eintrag in links) hier.TryAdd(eintrag.Name, eintrag);
        HashSet<string> hierAnders = new(vergleich), dortAnders = new(vergleich);
        foreach((string n, Dateieintrag eintrag) in hier)
        {
            if(!andere.TryGetValue(n, out Dateieintrag? anderer))
            {
                hierAnders.Add(n);
                continue;
            }
            // A name that is a folder on either side counts as present on both and is never
            // reported, even if the other side holds a file.
            if(eintrag.IstOrdnerArtig || anderer.IstOrdnerArtig) continue;
            // A missing time counts as the earliest possible one, so a dated file always counts as
            // newer than an undated one.
            TimeSpan d = (eintrag.Geaendert ?? DateTimeOffset.MinValue) - (anderer.Geaendert ?? DateTimeOffset.MinValue);
            // Example with a tolerance of 2 s: here 10:00:05 against there 10:00:02 gives 3 s, so
            // only the left side is marked; a 2 s difference falls through to the size check.
            if(d > toleranz) hierAnders.Add(n);
            else if(d < -toleranz) dortAnders.Add(anderer.Name);
            else if(nachGroesse && eintrag.Groesse != anderer.Groesse)
            {
                hierAnders.Add(n);
                // On a size mismatch within tolerance neither side is newer, so both are marked;
                // the right set uses that side's own spelling.
                dortAnders.Add(anderer.Name);
            }
        }
        // Names present only on the right are added last, so every one-sided entry appears in
        // exactly one set.
        foreach(string n in andere.Keys.Where(n => !hier.ContainsKey(n))) dortAnders.Add(n);
        return (hierAnders, dortAnders);
    }
}
