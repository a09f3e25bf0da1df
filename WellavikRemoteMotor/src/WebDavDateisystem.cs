using Wellavik.Remote.WebDav;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Ein WebDAV-Server als Dateisystem. Pfade sind die unmaskierten, absoluten Pfade auf dem Server;
/// der Startordner ist der Pfad der Adresse des Clients.
/// </summary>
public sealed class WebDavDateisystem(WebDavClient client) : IDateisystem
{
    public WebDavClient Client { get; } = client;

    public string Name => Client.Basis.Host;
    public char Trenner => '/';
    public bool IstLokal => false;
    public bool OhneGrossKlein => false;

    /// <summary>
    /// WebDAV kopiert auf dem Server (COPY) und ersetzt beim Verschieben auf Wunsch das Ziel; Rechte
    /// und Zeiten kennt es nicht, und ab einem Byte schreibt nicht jeder Server.
    /// </summary>
    public Faehigkeiten Faehigkeiten => Faehigkeiten.ServerKopie | Faehigkeiten.UmbenennenErsetzt;

    public Task<string> HeimatAsync(CancellationToken abbruch)
        => Task.FromResult(WebDavClient.Normalisiere(Uri.UnescapeDataString(Client.Basis.AbsolutePath)));

    /// <summary>Ein relativer Pfad gilt unter dem Startordner.</summary>
    public async Task<string> AbsoluterPfadAsync(string pfad, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        return WebDavClient.Normalisiere(pfad.StartsWith('/') ? pfad
            : await HeimatAsync(abbruch).ConfigureAwait(false) + "/" + pfad);
    }

    public async Task<IReadOnlyList<Dateieintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        IReadOnlyList<WebDavEintrag> eintraege = await Client.EigenschaftenAsync(pfad, 1, abbruch).ConfigureAwait(false)
            ?? throw new FileNotFoundException($"Nicht gefunden: {pfad}", pfad);
        // Der Ordner selbst steht mit in der Antwort.
        string selbst = WebDavClient.Normalisiere(pfad);
        return eintraege.Where(e => e.Pfad != selbst).Select(Eintrag).ToList();
    }

    public async Task<Dateieintrag?> InfoAsync(string pfad, CancellationToken abbruch)
        => await Client.EigenschaftenAsync(pfad, 0, abbruch).ConfigureAwait(false) is [var eintrag, ..]
            ? Eintrag(eintrag) : null;

    public Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch)
        => Client.LiesAsync(pfad, ab, abbruch);

    /// <summary>Schreiben ab einem Byte größer 0 lehnt mancher Server ab; dann scheitert das Schließen
    /// mit <see cref="NotSupportedException"/>.</summary>
    public Task<Stream> OeffneSchreibenAsync(string pfad, long ab, uint? rechte, CancellationToken abbruch)
        => Task.FromResult<Stream>(new Puffer(Client, pfad, ab));

    /// <summary>Ein vorhandener Ordner ist kein Fehler, eine vorhandene Datei schon.</summary>
    public async Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
    {
        if (!await Client.ErstelleOrdnerAsync(pfad, abbruch).ConfigureAwait(false)
            && (await InfoAsync(pfad, abbruch).ConfigureAwait(false))?.Art != EintragArt.Ordner)
        {
            throw new IOException(pfad + " gibt es schon als Datei.");
        }
    }

    /// <summary>WebDAV löscht einen Ordner samt Inhalt.</summary>
    public Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        return Client.LoescheAsync(eintrag.Pfad, eintrag.IstOrdnerArtig, abbruch);
    }

    public Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
        => Client.VerschiebeAsync(alt, neu, ersetzen, kopieren: false, abbruch);

    // WebDAV kennt weder Rechte noch setzbare Zeiten.
    public Task SetzeZeitAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch)
        => Task.CompletedTask;
    public Task SetzeRechteAsync(string pfad, uint rechte, CancellationToken abbruch)
        => Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        Client.Dispose();
        return ValueTask.CompletedTask;
    }

    private static Dateieintrag Eintrag(WebDavEintrag e)
    {
        string name = Pfade.Name(e.Pfad);
        return new Dateieintrag
        {
            Name = name,
            Pfad = e.Pfad,
            Art = e.IstOrdner ? EintragArt.Ordner : EintragArt.Datei,
            Groesse = e.Groesse,
            Geaendert = e.Geaendert,
            // Wie unter UNIX: ein Punkt vorn versteckt.
            Versteckt = name.StartsWith('.'),
        };
    }

    /// <summary>
    /// Puffert, was geschrieben wird, und lädt es erst beim Schließen hoch, mit bekannter Länge.
    /// </summary>
    private sealed class Puffer(WebDavClient client, string pfad, long ab) : Hochladepuffer
    {
        // No token reaches dispose, so the upload cannot be cancelled from here.
        protected override Task LadeHochAsync() => client.SchreibeAsync(pfad, this, ab, CancellationToken.None);
    }
}
