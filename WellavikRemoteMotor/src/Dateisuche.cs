using System.Runtime.CompilerServices;

namespace Wellavik.Remote.Motor;

/// <summary>Ein Treffer der Suche mit seinem Ordner.</summary>
/// <param name="Eintrag">Der getroffene Eintrag.</param>
/// <param name="Ordner">Sein Ordner, absolut.</param>
public sealed record Suchtreffer(Dateieintrag Eintrag, string Ordner);

/// <summary>Die Suche unter einem Ordner eines Dateisystems nach einer Maske.</summary>
public static class Dateisuche
{
    /// <summary>Wie weit die Suche in die Tiefe geht.</summary>
    public const int MaxTiefe = 64;

    /// <summary>Wie viele Ordner eine Suche höchstens liest.</summary>
    public const int MaxOrdner = 200000;

    /// <summary>Sucht unterhalb von <paramref name="start"/> nach den Einträgen an der Maske.</summary>
    /// <param name="system">Das Dateisystem.</param>
    /// <param name="start">Der Ordner, unter dem gesucht wird.</param>
    /// <param name="maske">Die Maske.</param>
    /// <param name="maxTreffer">Die Obergrenze an Treffern.</param>
    /// <param name="unlesbar">Wird für jeden Ordner aufgerufen, den die Suche nicht lesen kann.</param>
    /// <param name="abbruch">Bricht die Suche ab.</param>
    /// <returns>Die Treffer.</returns>
    /// <remarks>
    /// <para>Ein Ordner, der nicht zu lesen ist, beendet die Suche nicht: sie überspringt ihn und meldet ihn.
    /// Die Suche geht Ebene für Ebene vor, höchstens bis <see cref="MaxTiefe"/> und über höchstens
    /// <see cref="MaxOrdner"/> Ordner. Sie bleibt dabei lesend und verändert nichts.</para></remarks>
    public static async IAsyncEnumerable<Suchtreffer> SucheAsync(IDateisystem system, string start, Dateimaske maske,
        int maxTreffer, Action<string, Exception>? unlesbar,
        [EnumeratorCancellation] CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(maske);
        // One fixed reference time for the whole search, so relative age masks judge every entry
        // against the same moment.
        DateTimeOffset now = DateTimeOffset.Now;
        Queue<(string Pfad, string Rel, int Tiefe)> offen = new();
        // The empty relative path marks the start folder; entries directly in it get their bare
        // name as relative path.
        offen.Enqueue((start, "", 0));
        int treffer = 0, geholt = 0;
        // The post-increment counts every dequeued folder, including unreadable ones, so MaxOrdner
        // bounds network calls, not successful listings.
        while(offen.Count > 0 && treffer < maxTreffer && geholt++ < MaxOrdner)
        {
            abbruch.ThrowIfCancellationRequested();
            (string ordner, string rel, int tiefe) = offen.Dequeue();
            IReadOnlyList<Dateieintrag> liste;
            try
            {
                liste = await system.ListeAsync(ordner, abbruch).ConfigureAwait(false);
            }
            catch(Exception ex) when(ex is Gemeinsam.RemoteException or IOException or UnauthorizedAccessException)
            {
                unlesbar?.Invoke(ordner, ex);
                continue;
            }
            foreach(Dateieintrag eintrag in liste)
            {
                string relEintrag = rel.Length == 0 ? eintrag.Name : rel + "/" + eintrag.Name;
                // Folder-like entries are tested only when the mask has folder masks; files are
                // tested when it has file masks, or when it has no folder masks at all, so an
                // empty mask still matches files.
                if((eintrag.IstOrdnerArtig ? maske.HatOrdnermasken : maske.HatDateimasken || !maske.HatOrdnermasken)
                   && maske.Passt(eintrag, relEintrag, now))
                {
                    yield return new Suchtreffer(eintrag, ordner);
                    // The break stops at the hit limit before later subfolders in this listing are
                    // queued.
                    if(++treffer >= maxTreffer) break;
                }
                // Only real folders are descended into; folder-like entries of another kind, such
                // as links, can match but are never followed, which keeps link cycles out.
                if(eintrag.Art == EintragArt.Ordner && tiefe < MaxTiefe)
                    offen.Enqueue((eintrag.Pfad, relEintrag, tiefe + 1));
            }
        }
    }
}
