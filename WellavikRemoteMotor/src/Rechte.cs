using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Die Rechte einer Datei, gerechnet in die Weise ihrer Gegenseite: rwx für Benutzer, Gruppe und alle,
/// dreistellig oktal, wie <c>chmod</c> sie nimmt.
/// </summary>
public static class Rechte
{
    /// <summary>Die größte Zahl von Einträgen, die ein Aufruf verändert.</summary>
    public const int MaxEintraege = 1000000;

    /// <summary>
    /// Die Rechte für einen Ordner: wer lesen darf, darf auch eintreten, also kommt zu jedem r das x hinzu.
    /// </summary>
    public static uint FuerOrdner(uint rechte) => rechte | (rechte & 0b100_100_100) >> 2;

    /// <summary>
    /// Setzt die Rechte auf einem oder mehreren Einträgen, bei <paramref name="rekursiv"/> auch auf allen Nachkommen.
    /// <para>Verknüpfungen werden ausgelassen.</para>
    /// <para>Gibt die Anzahl der veränderten Einträge zurück, Verknüpfungen nicht mit gezählt.</para>
    /// </summary>
    public static async Task<int> SetzeAsync(IDateisystem system, IEnumerable<Dateieintrag> eintraege, uint rechte, bool rekursiv, bool ordnerAusfuehrbar, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(eintraege);
        return await DurchlaufeAsync(
            system, eintraege, rekursiv, (e, ordner, a) => system.SetzeRechteAsync(e.Pfad, ordner & ordnerAusfuehrbar ? FuerOrdner(rechte) : rechte, a), abbruch)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Setzt Benutzer und Gruppe auf einem oder mehreren Einträgen.
    /// </summary>
    public static async Task<int> SetzeBesitzerAsync(IDateisystem system, IEnumerable<Dateieintrag> eintraege, uint uid, uint gid, bool rekursiv, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(eintraege);
        // Serverinfo.Innerstes unwraps the system first. Anything other than SFTP fails before any
        // entry is touched.
        SftpDateisystem sftp = Serverinfo.Innerstes(system) as SftpDateisystem
            ?? throw new RemoteException("Besitzer und Gruppe lassen sich nur über SFTP ändern.");
        return await DurchlaufeAsync(
            system, eintraege, rekursiv, (e, _, a) => sftp.SetzeBesitzerAsync(e.Pfad, uid, gid, a), abbruch).ConfigureAwait(false);
    }

    /// <summary>Wendet <paramref name="aendere"/> auf jeden Eintrag und bei <paramref name="rekursiv"/> auf seine Nachkommen an. Mehr als <see cref="MaxEintraege"/> Einträge brechen mit einem Fehler ab.</summary>
    private static async Task<int> DurchlaufeAsync(IDateisystem system, IEnumerable<Dateieintrag> eintraege, bool rekursiv, Func<Dateieintrag, bool, CancellationToken, Task> aendere, CancellationToken abbruch)
    {
        int anzahl = 0;
        // The count is carried through every entry, so the limit applies to the whole call and not
        // to each entry separately.
        foreach (Dateieintrag eintrag in eintraege) anzahl = await EinenAsync(system, eintrag, rekursiv, aendere, anzahl, abbruch).ConfigureAwait(false);
        return anzahl;
    }

    private static async Task<int> EinenAsync(IDateisystem system, Dateieintrag e, bool rekursiv, Func<Dateieintrag, bool, CancellationToken, Task> aendere, int anzahl, CancellationToken abbruch)
    {
        abbruch.ThrowIfCancellationRequested();
        // Links are neither followed nor changed, and they do not count toward the total.
        if (e.Art == EintragArt.Verknuepfung) return anzahl;
        bool ordner = e.Art == EintragArt.Ordner;
        if (ordner && rekursiv)
            foreach (Dateieintrag eintrag in await system.ListeAsync(e.Pfad, abbruch).ConfigureAwait(false))
                anzahl = await EinenAsync(system, eintrag, rekursiv, aendere, anzahl, abbruch).ConfigureAwait(false);
        await aendere(e, ordner, abbruch).ConfigureAwait(false);
        // Changes already made stay in place when the limit throws.
        if (++anzahl > MaxEintraege) throw new InvalidOperationException($"Mehr als {MaxEintraege} Einträge.");
        return anzahl;
    }
}
