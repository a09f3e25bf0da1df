/*
 * Copies a file or folder within one remote file system, using a copy done by the server itself
 * where the innermost wrapped system supports it and a copy through the client otherwise.
 * KopiereAsync tries WebDAV first, then S3 and SFTP for single files only, and returns true as
 * soon as one of them copies on the server. If none applies, it moves the data with Uebertragung,
 * using the same system as both source and target, and returns false. Kopiename picks a target
 * name that does not clash with existing names.
 */
namespace Wellavik.Remote.Motor;

public static class Serverkopie
{
    public static async Task<bool> KopiereAsync(
        IDateisystem system, Dateieintrag quelle, string ziel,
        CancellationToken abbruch, bool ersetzen = false)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentException.ThrowIfNullOrWhiteSpace(ziel);

        // The type checks run against the unwrapped system, while the fallback below still uses
        // the outer system that was passed in.
        IDateisystem innen = Serverinfo.Innerstes(system);

        // WebDAV: COPY-Methode, nativ serverseitig.
        if (innen is WebDavDateisystem webdav)
        {
            await webdav.Client.VerschiebeAsync(
                quelle.Pfad, ziel, ersetzen, kopieren: true, abbruch).ConfigureAwait(false);
            return true;
        }

        // S3: CopyObject – aber nur für eine einzelne Datei, nicht für einen ganzen Prefix.
        if (innen is S3Dateisystem s3 && quelle.IstOrdnerArtig is false)
        {
            (string? quellBucket, string quellSchluessel) = S3Dateisystem.Teile(quelle.Pfad);
            (string? zielBucket, string zielSchluessel) = S3Dateisystem.Teile(ziel);

            // If either path yields no bucket or an empty key, the S3 branch is skipped and the
            // code falls through to the later branches.
            if (quellBucket is not null && zielBucket is not null
                && quellSchluessel.Length > 0 && zielSchluessel.Length > 0)
            {
                await s3.Client.KopiereAsync(
                    quellBucket, quellSchluessel, zielBucket, zielSchluessel, abbruch).ConfigureAwait(false);
                return true;
            }
        }

        // SFTP: wenn der Server die copy-data-Erweiterung anbietet, ganz ohne eigene Kopie.
        if (innen is SftpDateisystem sftp
            && quelle.IstOrdnerArtig is false
            && sftp.Client.HatErweiterung("copy-data"))
        {
            // The read handle is opened first and closed last. The nested finally blocks close
            // every handle already opened, even when opening the target or the copy itself throws.
            Wellavik.Remote.Sftp.SftpHandle lesen = await sftp.Client.OeffneAsync(
                quelle.Pfad, Wellavik.Remote.Sftp.SftpOeffnen.Lesen, abbruch: abbruch).ConfigureAwait(false);
            try
            {
                Wellavik.Remote.Sftp.SftpHandle schreiben = await sftp.Client.OeffneAsync(
                    ziel, Wellavik.Remote.Sftp.SftpOeffnen.Schreiben | Wellavik.Remote.Sftp.SftpOeffnen.Erstellen
                        | (ersetzen ? Wellavik.Remote.Sftp.SftpOeffnen.Abschneiden : Wellavik.Remote.Sftp.SftpOeffnen.Exklusiv),
                    abbruch: abbruch).ConfigureAwait(false);
                try
                {
                    await sftp.Client.KopiereAufServerAsync(lesen, schreiben, 0, abbruch).ConfigureAwait(false);
                }
                finally
                {
                    await sftp.Client.SchliesseAsync(schreiben, abbruch).ConfigureAwait(false);
                }
            }
            finally
            {
                await sftp.Client.SchliesseAsync(lesen, abbruch).ConfigureAwait(false);
            }
            return true;
        }

        // Without ersetzen an existing target is kept; with it, it is overwritten like on the server.
        UebertragungsOptionen optionen = new()
        {
            Konflikt = ersetzen ? Konfliktregel.Ueberschreiben : Konfliktregel.Ueberspringen
        };
        // Source and target are the same system, so the data passes through the client.
        Uebertragung uebertragung = new(system, system, optionen);

        if (quelle.IstOrdnerArtig is false)
        {
            await uebertragung.UebertrageDateiAsync(quelle.Pfad, ziel, abbruch).ConfigureAwait(false);
        }
        else
        {
            // For a folder, the target folder is created first, and then the listed children of
            // the source are transferred into it.
            await system.ErstelleOrdnerAsync(ziel, abbruch).ConfigureAwait(false);
            await uebertragung.UebertrageAsync(await system.ListeAsync(quelle.Pfad, abbruch).ConfigureAwait(false), ziel, abbruch).ConfigureAwait(false);
        }

        // false tells the caller the copy ran on the client, not on the server.
        return false;
    }

    /// <summary>Der Name im Ziel: vorn „Datei - Kopie.ext“, bei Kollision „Datei - Kopie (2).ext“.</summary>
    public static string Kopiename(string name, IReadOnlySet<string> vorhanden)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(vorhanden);

        // Because punkt must be greater than 0, a leading-dot name such as ".profile" keeps its
        // whole name as the stem. For example, "bericht.pdf" with "bericht - Kopie.pdf" already
        // present yields "bericht - Kopie (2).pdf".
        int punkt = name.LastIndexOf('.');
        (string stamm, string erweiterung) = punkt > 0 ? (name[..punkt], name[punkt..]) : (name, "");

        for (int n = 1; ; n++)
        {
            string kandidat = n == 1 ? $"{stamm} - Kopie{erweiterung}" : $"{stamm} - Kopie ({n}){erweiterung}";
            if (vorhanden.Contains(kandidat) is false) return kandidat;
        }
    }
}
