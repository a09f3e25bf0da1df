/*
 * Presents an SFTP session as an `IDateisystem`, turning the server's file attributes into
 * `Dateieintrag` records and sending writes such as times, permissions, owner, rename and delete
 * to the `SftpClient`. Listings and single lookups share one flow: fetch attributes, resolve uid
 * and gid to names through per-instance caches, convert them with `Wandle`, then ask the server
 * again for each symbolic link's target. The two caches fill lazily and only when the server
 * offers the users-groups-by-id extension. `Zeitversatz` is applied in both directions so that a
 * time read back matches the time that was written.
 */
using System.Globalization;
using Wellavik.Remote.Sftp;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Die entfernte Hälfte der Dualpane: eine `IDateisystem` auf einer
/// SFTP-Sitzung. Die `SshVerbindung` wird - wenn dieses Dateisystem sie
/// besitzt (`VerbindeAsync`) - mit entsorgt. Der Zeitversatz zwischen beiden
/// Seiten wird auf gelesene Zeiten aufgeschlagen und von geschriebenen
/// abgezogen.
/// </summary>
public sealed class SftpDateisystem : IDateisystem
{
    private readonly SshVerbindung? _verbindung;
    /// <summary>
    /// When true, `DisposeAsync` disposes `_verbindung` as well; only `VerbindeAsync` sets it.
    /// </summary>
    private readonly bool _verbindungGehoertMir;
    /// <summary>
    /// Caches uid to user name across calls, so each id is asked of the server at most once after a
    /// successful lookup.
    /// </summary>
    private readonly Dictionary<uint, string> _benutzer = new();
    private readonly Dictionary<uint, string> _gruppen = new();

    public SftpDateisystem(SftpClient client, string name, SshVerbindung? verbindung = null, bool verbindungGehoertMir = false)
    {
        ArgumentNullException.ThrowIfNull(client);
        Client = client;
        Name = name;
        _verbindung = verbindung;
        _verbindungGehoertMir = verbindungGehoertMir;
    }

    public SftpClient Client { get; }

    public SshVerbindung? Verbindung => _verbindung;

    public string Name { get; }

    public char Trenner => '/';

    public bool IstLokal => false;

    public bool OhneGrossKlein => false;

    /// <summary>
    /// Versatz der Serverzeit gegenüber der lokalen Zeit.
    /// </summary>
    public TimeSpan Zeitversatz { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Worked out from the extensions the server advertises each time it is read, so server-side
    /// copy and replace-on-rename appear only when supported.
    /// </summary>
    public Faehigkeiten Faehigkeiten => Faehigkeiten.Fortsetzen
        | (Client.HatErweiterung("copy-data") ? Faehigkeiten.ServerKopie : 0)
        | (Client.HatErweiterung("posix-rename@openssh.com") ? Faehigkeiten.UmbenennenErsetzt : 0)
        | Faehigkeiten.ZeitSetzen
        | Faehigkeiten.Rechte;

    /// <summary>
    /// Verbindet das SFTP-Subsystem einer `SshVerbindung`: dieses
    /// `SftpDateisystem` <i>gehört</i> die Verbindung - `DisposeAsync`
    /// entsorgt sie mit.
    /// </summary>
    public static async Task<SftpDateisystem> VerbindeAsync(SshClientOptionen optionen, CancellationToken abbruch, SftpOptionen? sftp = null)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        // The connection is opened first; the SFTP subsystem is then started on it.
        SshVerbindung verbindung = await SshClient.VerbindeAsync(optionen, abbruch).ConfigureAwait(false);
        try
        {
            SftpClient client = await SftpClient.StarteAsync(verbindung, abbruch, sftp).ConfigureAwait(false);
            return new SftpDateisystem(client, $"sftp://{optionen.Benutzer}@{optionen.Host}{(optionen.Port == 22 ? "" : $":{optionen.Port}")}", verbindung, true);
        }
        catch
        {
            // If starting SFTP fails, no `SftpDateisystem` exists to own the connection, so it is
            // closed here before the exception is rethrown.
            await verbindung.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public Task<string> HeimatAsync(CancellationToken abbruch)
        => Client.HeimatordnerAsync(abbruch);

    public Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch)
        => Client.RealPathAsync(pfad, abbruch);

    public async Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        IReadOnlyList<SftpEintrag> eintraege = await Client.ListeAsync(pfad, abbruch).ConfigureAwait(false);
        // Names are resolved before `Wandle` runs, so the cache already holds them when entries
        // are converted.
        await LadeNamenAsync(eintraege.Select(static e => e.Eigenschaften), abbruch).ConfigureAwait(false);
        var dateieintraege = new List<Dateieintrag>(eintraege.Count);
        var verknuepfungsStats = new List<(int Index, Task<SftpEigenschaften?> Ziel, Task<string> Linkziel)>();
        foreach (SftpEintrag e in eintraege)
        {
            // Avoids a double slash: "/" plus "a" gives "/a", while "/home" plus "a" gives
            // "/home/a".
            string kind = pfad.EndsWith('/') ? pfad + e.Name : pfad + "/" + e.Name;
            dateieintraege.Add(Wandle(e.Name, kind, e.Eigenschaften));
            if (e.Eigenschaften.Art == SftpDateiart.Verknuepfung)
            {
                // The stat and readlink calls are started here without being awaited, so the
                // requests for all links run at once. The index records which list slot to replace
                // later.
                verknuepfungsStats.Add((dateieintraege.Count - 1, StatOderNullAsync(kind, abbruch), LinkOderLeerAsync(kind, abbruch)));
            }
        }

        foreach (var (index, ziel, linkziel) in verknuepfungsStats)
        {
            SftpEigenschaften? z = await ziel.ConfigureAwait(false);
            // The link's entry gets its target's kind and size. A dangling link gets `ZielArt`
            // null and size 0.
            dateieintraege[index] = dateieintraege[index] with
            {
                ZielArt = z is null ? null : (z.IstOrdner ? EintragArt.Ordner : EintragArt.Datei),
                VerknuepfungsZiel = await linkziel.ConfigureAwait(false),
                Groesse = z?.Groesse ?? 0,
            };
        }

        return dateieintraege;
    }

    public async Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch)
    {
        SftpEigenschaften? e = await Client.ExistiertAsync(pfad, abbruch).ConfigureAwait(false);
        if (e is null)
        {
            return null;
        }

        await LadeNamenAsync([e], abbruch).ConfigureAwait(false);
        Dateieintrag d = Wandle(Pfade.Name(pfad), pfad, e);
        // Unlike `ListeAsync`, this keeps the link's own size and only adds the target's kind and
        // the link text.
        if (d.Art == EintragArt.Verknuepfung)
        {
            SftpEigenschaften? z = await StatOderNullAsync(pfad, abbruch).ConfigureAwait(false);
            d = d with
            {
                ZielArt = z is null ? null : (z.IstOrdner ? EintragArt.Ordner : EintragArt.Datei),
                VerknuepfungsZiel = await LinkOderLeerAsync(pfad, abbruch).ConfigureAwait(false),
            };
        }

        return d;
    }

    public async Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch)
        => await SftpDateiStream.OeffneLesenAsync(Client, pfad, ab, abbruch).ConfigureAwait(false);

    public async Task<Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte, CancellationToken abbruch)
        => await SftpDateiStream.OeffneSchreibenAsync(Client, pfad, ab, rechte is { } r ? new SftpEigenschaften { Rechte = r } : null, abbruch).ConfigureAwait(false);

    public Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
        => Client.ErstelleOrdnerAsync(pfad, abbruch);

    public Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        // A link has `Art` Verknuepfung, so even a link to a folder is removed as a file and not
        // as a directory.
        return eintrag.Art == EintragArt.Ordner ? Client.EntferneOrdnerAsync(eintrag.Pfad, abbruch) : Client.EntferneAsync(eintrag.Pfad, abbruch);
    }

    public Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
        => Client.UmbenenneAsync(alt, neu, ersetzen, abbruch);

    public Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch)
        => Client.SetzeEigenschaftenAsync(pfad, new SftpEigenschaften { Zugriff = zeit - Zeitversatz, Aenderung = zeit - Zeitversatz }, abbruch);

    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
        => Client.SetzeEigenschaftenAsync(pfad, new SftpEigenschaften { Rechte = rechte & 0b_1111_1111_1111 }, abbruch);

    public Task SetzeBesitzerAsync(string pfad, uint uid, uint gid, CancellationToken abbruch)
        => Client.SetzeEigenschaftenAsync(pfad, new SftpEigenschaften { Uid = uid, Gid = gid }, abbruch);

    public async ValueTask DisposeAsync()
    {
        // The client is closed before the connection it runs on. A connection passed in without
        // the ownership flag stays open for the caller.
        await Client.DisposeAsync().ConfigureAwait(false);
        if (_verbindungGehoertMir && _verbindung is not null)
        {
            await _verbindung.DisposeAsync().ConfigureAwait(false);
        }
    }

    private Dateieintrag Wandle(string name, string pfad, SftpEigenschaften e)
    {
        return new Dateieintrag
        {
            Name = name,
            Pfad = pfad,
            Art = e.Art switch
            {
                SftpDateiart.Ordner => EintragArt.Ordner,
                SftpDateiart.Verknuepfung => EintragArt.Verknuepfung,
                SftpDateiart.Datei or SftpDateiart.Spezial => EintragArt.Datei,
                _ => EintragArt.Anderes,
            },
            Groesse = e.Groesse ?? 0,
            Geaendert = e.Aenderung is { } m ? m + Zeitversatz : null,
            Rechte = e.Rechte is { } r ? r & 0b_1111_1111_1111u : null,
            Besitzer = e.Uid is { } u ? _benutzer.GetValueOrDefault(u) ?? u.ToString(CultureInfo.InvariantCulture) : null,
            Gruppe = e.Gid is { } g ? _gruppen.GetValueOrDefault(g) ?? g.ToString(CultureInfo.InvariantCulture) : null,
            BesitzerId = e.Uid,
            GruppeId = e.Gid,
            Versteckt = name.StartsWith('.'),
        };
    }

    private async Task LadeNamenAsync(IEnumerable<SftpEigenschaften> eigenschaften, CancellationToken abbruch)
    {
        // Without the extension no lookup is possible, and entries keep their numeric ids.
        if (!Client.HatErweiterung("users-groups-by-id@openssh.com"))
        {
            return;
        }

        var uids = new List<uint>();
        var gids = new List<uint>();
        foreach (SftpEigenschaften p in eigenschaften)
        {
            // Collects only ids that are not cached yet, without duplicates. The order matters
            // because the reply arrays are read by the same index as `uids` and `gids`.
            if (p.Uid is { } u && !_benutzer.ContainsKey(u) && !uids.Contains(u))
            {
                uids.Add(u);
            }

            if (p.Gid is { } g && !_gruppen.ContainsKey(g) && !gids.Contains(g))
            {
                gids.Add(g);
            }
        }

        // Avoids a server round trip when every id is already cached or none is present.
        if (uids.Count == 0 && gids.Count == 0)
        {
            return;
        }

        try
        {
            (string[] Benutzer, string[] Gruppen) namen = await Client.NamenZuIdsAsync(uids, gids, abbruch).ConfigureAwait(false);
            for (int i = 0; i < uids.Count; i++)
            {
                // An empty name is cached as the numeric text, so that id is not requested again.
                _benutzer[uids[i]] = string.IsNullOrEmpty(namen.Benutzer[i]) ? uids[i].ToString(CultureInfo.InvariantCulture) : namen.Benutzer[i];
            }

            for (int i = 0; i < gids.Count; i++)
            {
                _gruppen[gids[i]] = string.IsNullOrEmpty(namen.Gruppen[i]) ? gids[i].ToString(CultureInfo.InvariantCulture) : namen.Gruppen[i];
            }
        }
        catch (SftpException)
        {
            // Namen sind optional - ohne sie bleiben die Ids stehen.
        }
    }

    /// <summary>
    /// Follows the link to its target. Any SFTP error is treated as a missing target.
    /// </summary>
    private async Task<SftpEigenschaften?> StatOderNullAsync(string pfad, CancellationToken abbruch)
    {
        try
        {
            return await Client.StatAsync(pfad, abbruch).ConfigureAwait(false);
        }
        catch (SftpException)
        {
            return null; // Verknüpfung zeigt ins Leere
        }
    }

    /// <summary>
    /// An empty string marks a link whose text could not be read.
    /// </summary>
    private async Task<string> LinkOderLeerAsync(string pfad, CancellationToken abbruch)
    {
        try
        {
            return await Client.LiesVerknuepfungAsync(pfad, abbruch).ConfigureAwait(false);
        }
        catch (SftpException)
        {
            return "";
        }
    }
}
