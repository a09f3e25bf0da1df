using System.Globalization;
using Wellavik.Remote.Scp;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Motor;

/// <summary>
/// <c>scp</c> als Dateisystem: die Übertragung läuft über <c>scp</c>, alles Übrige über
/// Shellbefehle; keine Fortsetzung.
/// </summary>
public sealed partial class ScpDateisystem : IDateisystem, IAsyncDisposable
{
    private readonly bool _verbindungGehoertMir;

    /// <summary>
    /// Umhüllt eine vorhandene Sitzung.
    /// </summary>
    public ScpDateisystem(ScpClient client, string name, bool verbindungGehoertMir)
    {
        _verbindungGehoertMir = verbindungGehoertMir;
        Client = client;
        Name = name;
    }

    /// <summary>
    /// Die Sitzung.
    /// </summary>
    public ScpClient Client { get; }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public char Trenner => '/';

    /// <inheritdoc />
    public bool IstLokal => false;

    /// <inheritdoc />
    public bool OhneGrossKlein => false;

    /// <inheritdoc />
    public Faehigkeiten Faehigkeiten => Faehigkeiten.Rechte | Faehigkeiten.ZeitSetzen |
        Faehigkeiten.Pruefsumme;

    /// <summary>
    /// Verbindet und öffnet die Sitzung.
    /// </summary>
    public static async Task<ScpDateisystem> VerbindeAsync(SshClientOptionen optionen,
        CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(optionen);

        var ssh = await SshClient.VerbindeAsync(optionen, abbruch).ConfigureAwait(false);

        return new ScpDateisystem(new ScpClient(ssh), $"scp://{optionen.Benutzer}@{optionen.Host}", true);
    }

    /// <inheritdoc />
    public async Task<string> HeimatAsync(CancellationToken abbruch)
    {
        var ausgabe = await Client.BefehlAsync("pwd", abbruch).ConfigureAwait(false);

        return ausgabe.Trim();
    }

    /// <inheritdoc />
    public async Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch)
    {
        // Das Ziel darf fehlen; <c>pwd -P</c> und <c>readlink -f</c> brauchen ein
        // existierendes Ziel, sonst kommt der Pfad unverändert zurück.
        var ausgabe = await Client.BefehlAsync("cd " + ScpClient.Shell(pfad) +
            " 2>/dev/null && pwd -P || readlink -f " + ScpClient.Shell(pfad) +
            " || echo " + ScpClient.Shell(pfad), abbruch).ConfigureAwait(false);

        return ausgabe.Trim();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad,
        CancellationToken abbruch)
    {
        var eintraege = await Client.ListeAsync(pfad, abbruch).ConfigureAwait(false);

        // Trimming the slash avoids doubling it. For example, "/a/" with "x" gives "/a/x", and "/"
        // with "x" gives "/x".
        return eintraege.Select(e => Wandle(e, pfad.TrimEnd('/') + '/' + e.Name)).ToList();
    }

    /// <inheritdoc />
    public async Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch)
    {
        try
        {
            // <c>LC_ALL=C</c> sorgt für englische Monatsnamen, die der Zerleger versteht.
            var inhalt = await Client.BefehlAsync(
                "LC_ALL=C ls -lad " + ScpClient.Shell(pfad), abbruch)
                .ConfigureAwait(false);

            var zeilen = LsZerleger.Zerlege(inhalt, DateTimeOffset.UtcNow);

            // ls -lad prints the name exactly as it was passed, so the name is replaced with the
            // last path segment.
            return zeilen.Count > 0 ? Wandle(zeilen[0] with { Name = Pfade.Name(pfad) }, pfad) : null;
        }
        catch (ScpException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch)
    {
        // <c>scp -f</c> kann nicht ab einer Stelle lesen: die Datei wird in eine temporäre
        // Datei geholt, die beim Schließen gelöscht wird.
        var temporaer = new FileStream(Path.GetTempFileName(), FileMode.Create,
            FileAccess.ReadWrite, FileShare.None, 65536,
            FileOptions.DeleteOnClose | FileOptions.Asynchronous);

        try
        {
            await Client.LadeHerunterAsync(pfad, temporaer, abbruch).ConfigureAwait(false);
        }
        catch
        {
            await temporaer.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // The position is set only after the whole file has been fetched. The returned stream
        // starts at byte ab of the local copy.
        temporaer.Position = ab;

        return temporaer;
    }

    /// <inheritdoc />
    public Task<Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte,
        CancellationToken abbruch)
    {
        // Fortsetzen ist nicht möglich; ohne Rechte gilt <c>0644</c>. Hochgeladen wird
        // beim Schließen.
        if (ab > 0)
        {
            throw new NotSupportedException("SCP kann nicht fortsetzen.");
        }

        // 420 is decimal for octal 0644.
        return Task.FromResult<Stream>(new SchreibPuffer(this, pfad, rechte ?? 420));
    }

    /// <inheritdoc />
    public Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
    {
        // With -p an existing folder is no error; missing parents are made too.
        return Client.BefehlAsync("mkdir -p " + ScpClient.Shell(pfad), abbruch);
    }

    /// <inheritdoc />
    public Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(eintrag);

        // rmdir removes only empty folders. rm -f reports no error for a missing file.
        var befehl = eintrag.Art == EintragArt.Ordner
            ? "rmdir " + ScpClient.Shell(eintrag.Pfad)
            : "rm -f " + ScpClient.Shell(eintrag.Pfad);

        return Client.BefehlAsync(befehl, abbruch);
    }

    /// <inheritdoc />
    public Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
    {
        // Ohne Ersetzen verhindert <c>-n</c> das Überschreiben eines vorhandenen Ziels.
        return Client.BefehlAsync($"mv {(ersetzen ? "-f" : "-n")} {ScpClient.Shell(alt)} {ScpClient.Shell(neu)}",
            abbruch);
    }

    /// <inheritdoc />
    public Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch)
    {
        // <c>touch -t</c> deutet <c>CCYYMMDDhhmm.ss</c> in der Ortszeit des Zielsystems;
        // <c>TZ=UTC</c> vor dem Befehl lässt die Zeit als UTC gelten.
        var marke = zeit.ToUniversalTime().ToString("yyyyMMddHHmm.ss",
            CultureInfo.InvariantCulture);

        // The prefix is placed before touch so that TZ applies to that command only.
        return Client.BefehlAsync($"TZ=UTC touch -t {marke} {ScpClient.Shell(pfad)}", abbruch);
    }

    /// <inheritdoc />
    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
    {
        // The mask 4095 is octal 07777. It keeps the permission bits plus setuid, setgid and
        // sticky, and drops the file-type bits. For example, 33188 (0100644) becomes "644".
        var nurRechte = Convert.ToString(rechte & 4095u, 8);

        return Client.BefehlAsync($"chmod {nurRechte} {ScpClient.Shell(pfad)}", abbruch);
    }

    /// <summary>
    /// Schließt die Sitzung, wenn sie nicht geliehen ist.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A borrowed session is left open for its owner.
        if (_verbindungGehoertMir)
        {
            await Client.Verbindung.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static Dateieintrag Wandle(ScpEintrag e, string pfad)
    {
        return new Dateieintrag
        {
            Name = e.Name,
            Pfad = pfad,
            Art = e.IstOrdner ? EintragArt.Ordner : EintragArt.Datei,
            Groesse = e.Groesse,
            Geaendert = e.Geaendert,
            Rechte = e.Rechte,
            Versteckt = e.Name.StartsWith('.'),
        };
    }

    /// <summary>
    /// Sammelt die Bytes in einer Datei und lädt sie erst beim Schließen hoch — die
    /// <c>scp -t</c>-Übertragung braucht die Länge vorab.
    /// </summary>
    private sealed partial class SchreibPuffer : Hochladepuffer
    {
        private readonly ScpDateisystem _fs;
        private readonly string _pfad;
        private readonly uint _rechte;

        public SchreibPuffer(ScpDateisystem fs, string pfad, uint rechte)
        {
            _fs = fs;
            _pfad = pfad;
            _rechte = rechte;
        }

        // After the flush, Length includes every byte written. CancellationToken.None is used
        // because closing has no token. The upload therefore cannot be cancelled once it has
        // started.
        protected override Task LadeHochAsync()
            => _fs.Client.LadeHochAsync(this, this.Length, _pfad, _rechte, null, CancellationToken.None);
    }
}
