using System.Globalization;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ftp;

/// <summary>
/// Ein FTP-Client, ohne oder mit TLS (explizit oder implizit). Befehle gehen über die erste Steuerverbindung;
/// ist sie belegt, etwa von einem offenen Lesestrom, übernimmt eine zweite, die beim ersten Bedarf
/// angemeldet wird. So können ein Lese- und ein Schreibstrom zugleich offen sein.
/// </summary>
public sealed class FtpClient : IAsyncDisposable
{
    private readonly FtpOptionen _optionen;
    private readonly FtpSteuerung _erste;
    private readonly CancellationTokenSource _ende = new();
    private readonly Task _wach;
    private Task<FtpSteuerung>? _zweite;

    private FtpClient(FtpOptionen optionen, FtpSteuerung erste)
    {
        _optionen = optionen;
        _erste = erste;
        _wach = optionen.Keepalive > TimeSpan.Zero ? HalteWachAsync() : Task.CompletedTask;
    }

    /// <summary>Die Begrüßung des Servers (bei einem FTP-Proxy die des Proxys).</summary>
    public string Begruessung => _erste.Begruessung;

    /// <summary>Die Antwort auf SYST, etwa „UNIX Type: L8“; leer, wenn der Server sie verweigert.</summary>
    public string Systemtyp => _erste.Systemtyp;

    /// <summary>Das ausgehandelte TLS-Protokoll, etwa „Tls13“; ohne TLS <c>null</c>.</summary>
    public string? Tls => _erste.Tls;

    /// <summary>Die Merkmale aus FEAT, je das erste Wort in Großbuchstaben gleichgültig, etwa „MLST“, „MFMT“, „UTF8“.</summary>
    public IReadOnlySet<string> Merkmale => _erste.Merkmale;

    /// <summary>Verbindet sich mit dem Server und meldet sich an.</summary>
    /// <exception cref="FtpException">Der Server lehnt die Anmeldung oder einen Schritt davor ab.</exception>
    /// <exception cref="RemoteException">Keine Verbindung, kein TLS oder keine Antwort binnen des Zeitlimits.</exception>
    public static async Task<FtpClient> VerbindeAsync(FtpOptionen optionen, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        return new FtpClient(optionen, await FtpSteuerung.OeffneAsync(optionen, abbruch).ConfigureAwait(false));
    }

    /// <summary>Der aktuelle Ordner auf dem Server (PWD).</summary>
    public async Task<string> PwdAsync(CancellationToken abbruch)
    {
        // „257 "/home/ich" is the current directory“; ein Anführungszeichen im Namen ist verdoppelt.
        string text = (await BefehlAsync("PWD", abbruch, 257).ConfigureAwait(false)).Text;
        return text[(text.IndexOf('"') + 1)..text.LastIndexOf('"')].Replace("\"\"", "\"", StringComparison.Ordinal);
    }

    /// <summary>Der Inhalt eines Ordners, mit MLSD, wenn FEAT MLST nennt, sonst mit LIST.</summary>
    public async Task<IReadOnlyList<FtpEintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        bool mlsd = Merkmale.Contains("MLST");
        string text;
        await using (Stream daten = await OeffneAsync((mlsd ? "MLSD " : "LIST -a ") + pfad, 0, false, abbruch).ConfigureAwait(false))
        {
            using StreamReader leser = new(daten, _erste.Kodierung, false, -1, leaveOpen: true);
            text = await leser.ReadToEndAsync(abbruch).ConfigureAwait(false);
        }
        return text.Split('\n').Select(z => z.TrimEnd('\r')).Select(z => mlsd ? FtpListe.AusMlsd(z) : FtpListe.AusList(z))
            .OfType<FtpEintrag>().Where(e => e.Name is not ("." or "..")).ToList();
    }

    /// <summary>Der Eintrag zum Pfad, mit MLST oder aus der LIST des übergeordneten Ordners; <c>null</c>, wenn es ihn nicht gibt.</summary>
    public async Task<FtpEintrag?> InfoAsync(string pfad, CancellationToken abbruch)
    {
        string rein = pfad.TrimEnd('/');
        int schnitt = rein.LastIndexOf('/');
        string name = rein[(schnitt + 1)..];
        if (Merkmale.Contains("MLST"))
        {
            (int code, string text) = await BefehlAsync("MLST " + pfad, abbruch, 250, 450, 550).ConfigureAwait(false);
            // Die Faktenzeile ist eingerückt und nennt den ganzen Pfad.
            return code != 250 ? null
                : FtpListe.AusMlsd(text.Split('\n').First(z => z.StartsWith(' '))[1..]) is { } e
                    ? e with { Name = name.Length > 0 ? name : "/" } : null;
        }
        if (name.Length == 0)
        {
            return new FtpEintrag("/", true, false, 0, null, null, null, null);
        }
        try
        {
            return (await ListeAsync(schnitt switch { < 0 => "", 0 => "/", _ => rein[..schnitt] }, abbruch).ConfigureAwait(false))
                .FirstOrDefault(e => e.Name == name);
        }
        catch (FtpException fehler) when (fehler.Code is 450 or 550)
        {
            return null;
        }
    }

    /// <summary>Liest eine Datei ab dem Byte <paramref name="ab"/> (REST, RETR).</summary>
    public Task<Stream> OeffneLesenAsync(string pfad, long ab, CancellationToken abbruch) =>
        OeffneAsync("RETR " + pfad, ab, false, abbruch);

    /// <summary>Schreibt eine Datei neu (STOR) oder hängt an ihr Ende an (APPE).</summary>
    public Task<Stream> OeffneSchreibenAsync(string pfad, bool anhaengen, CancellationToken abbruch) =>
        OeffneAsync((anhaengen ? "APPE " : "STOR ") + pfad, 0, true, abbruch);

    /// <summary>Schickt einen Befehl ohne Daten, etwa MKD, DELE, RNFR oder SITE CHMOD.</summary>
    /// <exception cref="FtpException">Die Antwort hat keinen der erwarteten Codes.</exception>
    public Task ErwarteAsync(string befehl, CancellationToken abbruch, params int[] erwartet) =>
        BefehlAsync(befehl, abbruch, erwartet);

    /// <summary>Setzt die Änderungszeit (MFMT).</summary>
    public Task MfmtAsync(string pfad, DateTimeOffset zeit, CancellationToken abbruch) =>
        BefehlAsync($"MFMT {zeit.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)} {pfad}", abbruch, 213);

    private async Task<(int Code, string Text)> BefehlAsync(string befehl, CancellationToken abbruch, params int[] erwartet)
    {
        FtpSteuerung steuerung = await NimmAsync(abbruch).ConfigureAwait(false);
        try
        {
            return await steuerung.ErwarteAsync(befehl, abbruch, erwartet).ConfigureAwait(false);
        }
        finally
        {
            steuerung.Sperre.Release();
        }
    }

    private async Task<Stream> OeffneAsync(string befehl, long ab, bool schreiben, CancellationToken abbruch)
    {
        FtpSteuerung steuerung = await NimmAsync(abbruch).ConfigureAwait(false);
        try
        {
            return new FtpDatenstrom(steuerung, await steuerung.DatenAsync(befehl, ab, abbruch).ConfigureAwait(false), schreiben, befehl);
        }
        catch
        {
            steuerung.Sperre.Release();
            throw;
        }
    }

    /// <summary>Die erste Steuerverbindung, wenn sie frei ist, sonst die zweite; sie wird beim ersten Bedarf aufgebaut.</summary>
    private async Task<FtpSteuerung> NimmAsync(CancellationToken abbruch)
    {
        if (_erste.Sperre.Wait(0))
        {
            return _erste;
        }
        FtpSteuerung zweite;
        try
        {
            zweite = await (_zweite ??= FtpSteuerung.OeffneAsync(_optionen, abbruch)).ConfigureAwait(false);
        }
        catch
        {
            _zweite = null;
            throw;
        }
        await zweite.Sperre.WaitAsync(abbruch).ConfigureAwait(false);
        return zweite;
    }

    private IEnumerable<FtpSteuerung> Steuerungen() =>
        _zweite is { IsCompletedSuccessfully: true } zweite ? [_erste, zweite.Result] : [_erste];

    /// <summary>Schickt im Takt von <see cref="FtpOptionen.Keepalive"/> ein NOOP über jede Steuerverbindung, die gerade ruht.</summary>
    private async Task HalteWachAsync()
    {
        using PeriodicTimer takt = new(_optionen.Keepalive);
        try
        {
            while (await takt.WaitForNextTickAsync(_ende.Token).ConfigureAwait(false))
            {
                foreach (FtpSteuerung steuerung in Steuerungen().Where(s => s.Sperre.Wait(0)))
                {
                    try
                    {
                        await steuerung.BefehlAsync("NOOP", _ende.Token).ConfigureAwait(false);
                    }
                    catch (Exception fehler) when (fehler is RemoteException or IOException)
                    {
                        // Eine tote Verbindung meldet der nächste Befehl.
                    }
                    finally
                    {
                        steuerung.Sperre.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Beendet jede Steuerverbindung mit QUIT, eine belegte ohne.</summary>
    public async ValueTask DisposeAsync()
    {
        await _ende.CancelAsync().ConfigureAwait(false);
        await _wach.ConfigureAwait(false);
        foreach (FtpSteuerung steuerung in Steuerungen())
        {
            if (steuerung.Sperre.Wait(0))
            {
                try
                {
                    await steuerung.BefehlAsync("QUIT", CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception fehler) when (fehler is RemoteException or IOException)
                {
                }
            }
            await steuerung.DisposeAsync().ConfigureAwait(false);
        }
        _ende.Dispose();
    }
}
