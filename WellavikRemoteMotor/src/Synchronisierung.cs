/*
 * Plans a synchronisation by comparing a local and a remote folder tree level by level, then
 * carries out the active actions of that plan in a separate step. PlaneAsync starts
 * VergleicheAsync at the roots; its local functions share one action list, the options and one
 * mask timestamp per level, and append to that list as they go. Planning only lists folders and,
 * for the content criterion, reads files to hash them. FuehreAusAsync orders creations and
 * transfers before deletions, builds both paths from each action's relative path, and passes file
 * copies to Uebertragung and deletions to LoescheBaumAsync.
 */
namespace Wellavik.Remote.Motor;

/// <summary>
/// Planung und Ausführung einer Synchronisierung.
/// Kriterien: Vorhandensein, Änderungszeit mit Toleranz, Größe und auf
/// Wunsch Prüfsumme; Modi Aktualisieren, Spiegeln und nur Vorhandene;
/// Richtungen ← → und ⇄. Die Planung verändert nichts; die Ausführung
/// benutzt Dateioperationen.
/// </summary>
public static class Synchronisierung
{
    /// <summary>Obergrenze der zu vergleichenden Einträge, gegen übergroße Bäume.</summary>
    public const int MaxEintraege = 5_000_000;

    /// <summary>Plant rekursiv von den Wurzeln aus.</summary>
    public static async Task<IReadOnlyList<SyncAktion>> PlaneAsync(
        IDateisystem lokal,
        string lokalerOrdner,
        IDateisystem entfernt,
        string entfernterOrdner,
        SyncOptionen optionen,
        CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(lokal);
        ArgumentNullException.ThrowIfNull(entfernt);
        ArgumentNullException.ThrowIfNull(optionen);
        // The one list every recursion level appends to; its count also feeds the MaxEintraege
        // check on each level.
        List<SyncAktion> plan = [];
        // An empty relative path marks the root; deeper levels join names onto it with '/'.
        await VergleicheAsync(lokal, lokalerOrdner, entfernt, entfernterOrdner, "",
            optionen, plan, abbruch).ConfigureAwait(false);
        return plan;
    }

    /// <summary>
    /// Führt einen Plan aus, neue Dateien und Ordner zuerst (oberflächlich
    /// nach tief), Löschungen zuletzt. Übertragungen überschreiben jeweils
    /// die Gegenseite.
    /// </summary>
    public static async Task<int> FuehreAusAsync(
        IReadOnlyList<SyncAktion> plan,
        IDateisystem lokal,
        string lokalerOrdner,
        IDateisystem entfernt,
        string entfernterOrdner,
        UebertragungsOptionen? uebertragung = null,
        IProgress<UebertragungsFortschritt>? fortschritt = null,
        CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(lokal);
        ArgumentNullException.ThrowIfNull(entfernt);
        UebertragungsOptionen grund = uebertragung ?? new();
        // Copies the caller's transfer options but forces overwriting and taking over the source
        // time. Where the target can set times, the next plan then sees matching times. Frage,
        // Maske, QuelleLoeschen, NurVorhandene, LeereOrdner, VerknuepfungenFolgen,
        // TemporaerAbGroesse and Wiederholungen keep their defaults.
        UebertragungsOptionen ueberschreiben = new()
        {
            Konflikt = Konfliktregel.Ueberschreiben,
            ZeitUebernehmen = true,
            RechteUebernehmen = grund.RechteUebernehmen,
            FesteRechte = grund.FesteRechte,
            TemporaererName = grund.TemporaererName,
            Modus = grund.Modus,
            TextMaske = grund.TextMaske,
            BytesJeSekunde = grund.BytesJeSekunde,
        };
        int anzahl = 0;
        // Inactive actions are dropped. Non-deletions run first, shortest path first, so "a"
        // (length 1) is created before "a/x.txt" (length 7). Deletions run last, longest path
        // first, so "a/b" goes before "a". OrderBy is stable, so equal lengths keep their plan
        // order.
        foreach (SyncAktion aktion in plan
            .Where(a => a.Aktiv)
            .OrderBy(a => a.Art is SyncAktionArt.LokalLoeschen
                or SyncAktionArt.EntferntLoeschen ? 1 : 0)
            .ThenBy(a => a.Art is SyncAktionArt.LokalLoeschen
                or SyncAktionArt.EntferntLoeschen
                ? -a.Relativ.Length : a.Relativ.Length))
        {
            // Checked between actions only; actions already carried out stay done.
            abbruch.ThrowIfCancellationRequested();
            // Relative paths always use '/'; locally they are turned into the platform separator.
            string lokalPfad = Path.Combine(lokalerOrdner,
                aktion.Relativ.Replace('/', Path.DirectorySeparatorChar));
            // Remote paths are always joined with '/'. A root "/" trims to "" and gives "/a/b" for
            // "a/b"; an empty relative path addresses the root itself.
            string entferntPfad = aktion.Relativ.Length == 0
                ? entfernterOrdner
                : entfernterOrdner.TrimEnd('/') + "/" + aktion.Relativ;
            switch (aktion.Art)
            {
                case SyncAktionArt.Hochladen:
                    // Each transfer gets its own Uebertragung, so the totals in its progress
                    // reports cover only this one file.
                    await new Uebertragung(lokal, entfernt, ueberschreiben)
                    {
                        Fortschritt = fortschritt,
                    }.UebertrageDateiAsync(lokalPfad, entferntPfad, abbruch)
                        .ConfigureAwait(false);
                    break;
                case SyncAktionArt.Herunterladen:
                    await new Uebertragung(entfernt, lokal, ueberschreiben)
                    {
                        Fortschritt = fortschritt,
                    }.UebertrageDateiAsync(entferntPfad, lokalPfad, abbruch)
                        .ConfigureAwait(false);
                    break;
                case SyncAktionArt.OrdnerEntferntAnlegen:
                    await entfernt.ErstelleOrdnerAsync(entferntPfad, abbruch)
                        .ConfigureAwait(false);
                    break;
                case SyncAktionArt.OrdnerLokalAnlegen:
                    await lokal.ErstelleOrdnerAsync(lokalPfad, abbruch)
                        .ConfigureAwait(false);
                    break;
                // Deletion actions built by the planner always carry the entry of the side being
                // deleted, hence the non-null assertion.
                case SyncAktionArt.LokalLoeschen:
                    await LoescheBaumAsync(lokal, aktion.Lokal!, abbruch)
                        .ConfigureAwait(false);
                    break;
                case SyncAktionArt.EntferntLoeschen:
                    await LoescheBaumAsync(entfernt, aktion.Entfernt!, abbruch)
                        .ConfigureAwait(false);
                    break;
            }
            anzahl++;
        }
        return anzahl;
    }

    /// <summary>Löscht rekursiv, bei Verknüpfungen die Verknüpfung selbst.</summary>
    public static async Task LoescheBaumAsync(
        IDateisystem system, Dateieintrag eintrag,
        CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(eintrag);
        // Only real folders are descended into; a link to a folder has the link kind, so only the
        // link is deleted, not what it points to.
        if (eintrag.Art == EintragArt.Ordner)
        {
            IReadOnlyList<Dateieintrag> kinder = await system.ListeAsync(
                eintrag.Pfad, abbruch).ConfigureAwait(false);
            foreach (Dateieintrag kind in kinder)
            {
                await LoescheBaumAsync(system, kind, abbruch).ConfigureAwait(false);
            }
        }
        // Runs after the loop, so a folder is deleted only once its contents have been handled.
        await system.LoescheAsync(eintrag, abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares one level of both trees and adds actions for each name. Folders present on both
    /// sides recurse through VergleichePaarAsync with the longer relative path.
    /// </summary>
    private static async Task VergleicheAsync(
        IDateisystem lokal, string lokalerOrdner,
        IDateisystem entfernt, string entfernterOrdner,
        string relativ, SyncOptionen optionen,
        List<SyncAktion> plan, CancellationToken abbruch)
    {
        // Names match case-insensitively only when the local file system says so; of two names
        // differing only in case, the first listed stands for both.
        StringComparer vergleich = lokal.OhneGrossKlein
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        IReadOnlyList<Dateieintrag> liste = await lokal.ListeAsync(
            lokalerOrdner, abbruch).ConfigureAwait(false);
        // Without DistinctBy, ToDictionary would throw on two names equal under the comparer.
        Dictionary<string, Dateieintrag> links = liste.DistinctBy(e => e.Name, vergleich).ToDictionary(
            e => e.Name, vergleich);
        liste = await entfernt.ListeAsync(entfernterOrdner, abbruch)
            .ConfigureAwait(false);
        Dictionary<string, Dateieintrag> rechts = liste.DistinctBy(e => e.Name, vergleich).ToDictionary(
            e => e.Name, vergleich);
        // Counts the actions so far plus both listings of this level. For example, 4,999,990 + 6 +
        // 5 = 5,000,001 throws. The cap is checked per level, not against the whole tree at once.
        if (plan.Count + links.Count + rechts.Count > MaxEintraege)
        {
            throw new InvalidOperationException(
                $"Mehr als {MaxEintraege} Einträge zu vergleichen.");
        }
        // One timestamp for every mask check on this level.
        DateTimeOffset jetzt = DateTimeOffset.Now;
        // Union keeps the first spelling it meets, the local one when both exist. Ordinal sorting
        // makes the plan order independent of listing order.
        foreach (string name in links.Keys.Union(rechts.Keys, vergleich)
            .Order(StringComparer.Ordinal))
        {
            links.TryGetValue(name, out var l);
            rechts.TryGetValue(name, out var r);
            string unter = relativ.Length == 0 ? name : relativ + "/" + name;
            // Kind checks and the mask use the local entry when there is one, otherwise the remote
            // one.
            Dateieintrag e = l ?? r!;
            // Links that are not folder-like and have no known target kind are left out of the
            // plan on both sides.
            if (e.Art == EintragArt.Verknuepfung && !e.IstOrdnerArtig
                && e.ZielArt is null)
            {
                continue;
            }
            if (!optionen.Maske.Passt(e, unter, jetzt))
            {
                continue;
            }
            // One folder-like side is enough to treat the name as a folder.
            bool ordner = l?.IstOrdnerArtig == true || r?.IstOrdnerArtig == true;
            if (ordner)
            {
                // Without Unterordner, folders are skipped completely, including ones that exist
                // on only one side.
                if (optionen.Unterordner)
                {
                    await VergleichePaarAsync(l, r, unter).ConfigureAwait(false);
                }
            }
            else
            {
                await VergleicheDateiAsync(l, r, unter).ConfigureAwait(false);
            }
        }

        async Task VergleichePaarAsync(
            Dateieintrag? l, Dateieintrag? r, string unter)
        {
            bool nachEntfernt = optionen.Richtung is SyncRichtung.NachEntfernt
                or SyncRichtung.Beide;
            bool nachLokal = optionen.Richtung is SyncRichtung.NachLokal
                or SyncRichtung.Beide;
            if (l is not null && r is not null)
            {
                await VergleicheAsync(lokal, l.Pfad, entfernt, r.Pfad, unter,
                    optionen, plan, abbruch).ConfigureAwait(false);
                return;
            }
            if (l is not null)
            {
                // In the "only present" mode nothing is created; in the two-way direction nothing
                // is deleted either.
                if (nachEntfernt && optionen.Modus != SyncModus.NurVorhandene)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.OrdnerEntferntAnlegen,
                        unter, l));
                    // The whole local subtree is queued, because the remote side has nothing to
                    // compare it against.
                    await PlaneRestAsync(lokal, l, unter, SyncAktionArt.Hochladen,
                        SyncAktionArt.OrdnerEntferntAnlegen, links: true)
                        .ConfigureAwait(false);
                }
                else if (optionen.Richtung == SyncRichtung.NachLokal
                    && optionen.Modus == SyncModus.Spiegeln)
                {
                    // Only mirroring toward local deletes; the planned deletion removes the folder
                    // with its whole tree.
                    plan.Add(new SyncAktion(SyncAktionArt.LokalLoeschen, unter,
                        Lokal: l));
                }
            }
            else if (r is not null)
            {
                if (nachLokal && optionen.Modus != SyncModus.NurVorhandene)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.OrdnerLokalAnlegen,
                        unter, Entfernt: r));
                    await PlaneRestAsync(entfernt, r, unter,
                        SyncAktionArt.Herunterladen,
                        SyncAktionArt.OrdnerLokalAnlegen, links: false)
                        .ConfigureAwait(false);
                }
                else if (optionen.Richtung == SyncRichtung.NachEntfernt
                    && optionen.Modus == SyncModus.Spiegeln)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.EntferntLoeschen,
                        unter, Entfernt: r));
                }
            }
        }

        // Walks one side only and queues every entry the mask admits, each folder before its
        // contents. The links flag decides whether the entry goes into the Lokal or the Entfernt
        // slot of the action.
        async Task PlaneRestAsync(
            IDateisystem system, Dateieintrag ordner, string unter,
            SyncAktionArt dateiArt, SyncAktionArt ordnerArt, bool links)
        {
            IReadOnlyList<Dateieintrag> kinder = await system.ListeAsync(
                ordner.Pfad, abbruch).ConfigureAwait(false);
            foreach (Dateieintrag kind in kinder)
            {
                string unterKind = unter + "/" + kind.Name;
                if (!optionen.Maske.Passt(kind, unterKind, jetzt))
                {
                    continue;
                }
                if (kind.IstOrdnerArtig)
                {
                    plan.Add(new SyncAktion(ordnerArt, unterKind,
                        links ? kind : null, links ? null : kind));
                    await PlaneRestAsync(system, kind, unterKind, dateiArt,
                        ordnerArt, links).ConfigureAwait(false);
                }
                else
                {
                    plan.Add(new SyncAktion(dateiArt, unterKind,
                        links ? kind : null, links ? null : kind));
                }
            }
        }

        async Task VergleicheDateiAsync(
            Dateieintrag? l, Dateieintrag? r, string unter)
        {
            bool nachEntfernt = optionen.Richtung is SyncRichtung.NachEntfernt
                or SyncRichtung.Beide;
            bool nachLokal = optionen.Richtung is SyncRichtung.NachLokal
                or SyncRichtung.Beide;
            if (l is not null && r is null)
            {
                if (nachEntfernt && optionen.Modus != SyncModus.NurVorhandene)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.Hochladen, unter, l));
                }
                else if (optionen.Richtung == SyncRichtung.NachLokal
                    && optionen.Modus == SyncModus.Spiegeln)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.LokalLoeschen, unter,
                        Lokal: l));
                }
                return;
            }
            if (r is not null && l is null)
            {
                if (nachLokal && optionen.Modus != SyncModus.NurVorhandene)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.Herunterladen, unter,
                        Entfernt: r));
                }
                else if (optionen.Richtung == SyncRichtung.NachEntfernt
                    && optionen.Modus == SyncModus.Spiegeln)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.EntferntLoeschen,
                        unter, Entfernt: r));
                }
                return;
            }
            (bool unterschiede, bool lokalNeuer, bool entferntNeuer) =
                Unterschied(l!, r!, optionen);
            // The hash is only computed when the other criteria found no difference. Unequal sizes
            // settle it without reading either file.
            if (!unterschiede && optionen.Kriterien.HasFlag(
                SyncKriterium.Inhalt))
            {
                unterschiede = l!.Groesse != r!.Groesse
                    || !await InhaltGleichAsync(lokal, l.Pfad, entfernt, r.Pfad,
                        abbruch).ConfigureAwait(false);
            }
            if (!unterschiede)
            {
                return;
            }
            if (optionen.Richtung == SyncRichtung.NachEntfernt)
            {
                // Toward remote, an older local file is uploaded only when time is not a criterion
                // or in mirror mode, which forces the source onto the target; equal times upload,
                // as they download toward local.
                if (lokalNeuer
                    || !entferntNeuer
                    || !optionen.Kriterien.HasFlag(SyncKriterium.Zeit)
                    || optionen.Modus == SyncModus.Spiegeln)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.Hochladen, unter, l, r));
                }
            }
            else if (optionen.Richtung == SyncRichtung.NachLokal)
            {
                // Toward local, a file is downloaded unless the local copy is newer by more than
                // the tolerance while time counts and the mode is not mirroring.
                if (!lokalNeuer
                    || !optionen.Kriterien.HasFlag(SyncKriterium.Zeit)
                    || optionen.Modus == SyncModus.Spiegeln)
                {
                    plan.Add(new SyncAktion(SyncAktionArt.Herunterladen, unter,
                        l, r));
                }
            }
            else if (optionen.Richtung == SyncRichtung.Beide)
            {
                // Uploads only when local is newer beyond the tolerance; ties and size-only
                // differences download. With a 2 s tolerance, local 10:00:05 against remote
                // 10:00:00 uploads.
                plan.Add(new SyncAktion(lokalNeuer
                    ? SyncAktionArt.Hochladen : SyncAktionArt.Herunterladen,
                    unter, l, r));
            }
        }
    }

    /// <summary>
    /// Entscheidung über Kriterien mit Toleranz: Betrag des Zeitunterschieds
    /// beim Kriterium Zeit, Größenunterschied beim Kriterium Größe; links
    /// neuer, wenn der Vorsprung die Toleranz übersteigt, rechts neuer ebenso.
    /// </summary>
    private static (bool Unterschied, bool LinksNeuer, bool RechtsNeuer) Unterschied(
        Dateieintrag l, Dateieintrag r, SyncOptionen optionen)
    {
        // A missing time counts as the earliest possible value, so a dated file is always "newer"
        // than an undated one. Both missing gives a difference of zero.
        TimeSpan zeitUnterschied = (l.Geaendert ?? DateTimeOffset.MinValue)
            - (r.Geaendert ?? DateTimeOffset.MinValue);
        // Strictly greater: with a 2 s tolerance, a lead of exactly 2 s makes neither side newer.
        bool linksNeuer = zeitUnterschied > optionen.ZeitToleranz;
        bool rechtsNeuer = -zeitUnterschied > optionen.ZeitToleranz;
        // Requires both times, so one missing time can set a "newer" flag but never counts as a
        // time difference by itself.
        bool zeitAnders = l.Geaendert is not null && r.Geaendert is not null
            && zeitUnterschied.Duration() > optionen.ZeitToleranz;
        bool anders = (optionen.Kriterien.HasFlag(SyncKriterium.Zeit) && zeitAnders)
            || (optionen.Kriterien.HasFlag(SyncKriterium.Groesse)
                && l.Groesse != r.Groesse);
        return (anders, linksNeuer, rechtsNeuer);
    }

    /// <summary>Vergleicht zwei Dateien über SHA-256 ihres Inhalts.</summary>
    public static async Task<bool> InhaltGleichAsync(
        IDateisystem a, string pfadA,
        IDateisystem b, string pfadB,
        CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Both files are read in full from offset 0, one after the other, before the digests are
        // compared.
        await using Stream sa = await a.OeffneLesenAsync(pfadA, 0, abbruch)
            .ConfigureAwait(false);
        await using Stream sb = await b.OeffneLesenAsync(pfadB, 0, abbruch)
            .ConfigureAwait(false);
        byte[] ha = await System.Security.Cryptography.SHA256
            .HashDataAsync(sa, abbruch).ConfigureAwait(false);
        byte[] hb = await System.Security.Cryptography.SHA256
            .HashDataAsync(sb, abbruch).ConfigureAwait(false);
        // Equal SHA-256 digests are taken as equal content.
        return ha.AsSpan().SequenceEqual(hb);
    }
}
