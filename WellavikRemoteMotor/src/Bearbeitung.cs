using System.Diagnostics;
using System.Globalization;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Eine entfernte Datei in einem Editor bearbeiten und Änderungen hochladen.
///
/// Die Datei wird in einen eigenen temporären Ordner geladen und im Editor geöffnet; jedes
/// Mal, wenn sie gespeichert wurde, wird sie wieder hochgeladen.
/// </summary>
public sealed class Bearbeitung : IAsyncDisposable
{
    private readonly IDateisystem _entfernt;
    private readonly FileSystemWatcher _beobachter;
    private readonly Task _schleife;
    private DateTime _letzterStand;
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _ende = new();

    private Bearbeitung(IDateisystem entfernt, string entfernterPfad, string lokal)
    {
        _entfernt = entfernt;
        EntfernterPfad = entfernterPfad;
        LokalerPfad = lokal;
        // Baseline write time. Notifications that leave the file's write time unchanged do not
        // cause an upload.
        _letzterStand = File.GetLastWriteTimeUtc(lokal);

        // Only this one file name is watched. Renamed is included for editors that save by
        // renaming a new file over the old one.
        _beobachter = new FileSystemWatcher(Path.GetDirectoryName(lokal)!, Path.GetFileName(lokal))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _beobachter.Changed += (_, _) => _signal.Release();
        _beobachter.Created += (_, _) => _signal.Release();
        _beobachter.Renamed += (_, _) => _signal.Release();
        _beobachter.EnableRaisingEvents = true;

        _schleife = Task.Run(SchleifeAsync);
    }

    /// <summary>
    /// Die entfernte Datei.
    /// </summary>
    public string EntfernterPfad { get; }

    /// <summary>
    /// Die lokale Kopie.
    /// </summary>
    public string LokalerPfad { get; }

    /// <summary>
    /// Zahl der bisherigen Hochladevorgänge.
    /// </summary>
    public int Hochgeladen { get; private set; }

    /// <summary>
    /// Ein Vorfall der Bearbeitung (hochgeladen, Fehler).
    /// </summary>
    public event EventHandler<string>? Gemeldet;

    /// <summary>
    /// Die Datei holen und mit editor öffnen (Befehl mit {0} für den lokalen Pfad; "" öffnet
    /// keinen Editor, null öffnet die Datei mit dem Standardprogramm).
    /// </summary>
    public static async Task<Bearbeitung> StarteAsync(IDateisystem entfernt, string pfad, string? editor, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(entfernt);
        // Each edit gets its own folder, so DisposeAsync can delete the whole folder.
        var ordner = Directory.CreateTempSubdirectory("wellavik-remote-bearbeiten-");
        // Example: "a;b$.txt" becomes "a_b_.txt".
        var lokal = Path.Combine(ordner.FullName, SichererName(Pfade.Name(pfad)));

        try
        {
            await new Uebertragung(entfernt, LokalesDateisystem.Instanz,
                new UebertragungsOptionen { TemporaererName = false })
                .UebertrageDateiAsync(pfad, lokal, abbruch)
                .ConfigureAwait(false);
        }
        catch
        {
            // Ohne Datei gibt es nichts zu bearbeiten; der Ordner bleibt nicht liegen.
            ordner.Delete(true);
            throw;
        }

        var bearbeitung = new Bearbeitung(entfernt, pfad, lokal);

        try
        {
            if (editor is null)
            {
                var anlage = new ProcessStartInfo(lokal) { UseShellExecute = true };
                // The handle is released at once; the program is not waited for.
                Process.Start(anlage)?.Dispose();
            }
            // Der Editor ist ein Befehl des Benutzers und läuft über die Shell; {0} steht für den
            // lokalen Pfad, fehlt es, wird der Pfad in Anführungszeichen angehängt.
            else if (editor.Length > 0)
            {
                // Example: "code -w" gives code -w "/tmp/…/f.txt". Braces other than {0} in the
                // command make string.Format throw a FormatException.
                var zeile = string.Format(CultureInfo.InvariantCulture,
                    editor.Contains("{0}", StringComparison.Ordinal) ? editor : editor + " \"{0}\"", lokal);
                var anlage = OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", zeile } }
                    : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", zeile } };
                Process.Start(anlage)?.Dispose();
            }
        }
        catch
        {
            // Startet kein Editor, endet die Bearbeitung samt Beobachter und Ordner gleich wieder.
            await bearbeitung.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return bearbeitung;
    }

    /// <summary>
    /// Die lokale Kopie hochladen (ohne die Änderungszeit zu übernehmen).
    /// </summary>
    public async Task LadeHochAsync(CancellationToken abbruch)
    {
        await new Uebertragung(LokalesDateisystem.Instanz, _entfernt,
            new UebertragungsOptionen { ZeitUebernehmen = false })
            .UebertrageDateiAsync(LokalerPfad, EntfernterPfad, abbruch)
            .ConfigureAwait(false);
        Hochgeladen++;
        Gemeldet?.Invoke(this, EntfernterPfad + " hochgeladen");
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        _beobachter.EnableRaisingEvents = false;
        _beobachter.Dispose();
        await _ende.CancelAsync().ConfigureAwait(false);
        try
        {
            await _schleife.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _ende.Dispose();
        _signal.Dispose();

        try
        {
            // Recursive delete. An IOException, e.g. while the editor still holds the file open,
            // leaves the folder in place.
            Directory.Delete(Path.GetDirectoryName(LokalerPfad)!, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Der Dateiname kommt vom Server und landet in einer Shell-Zeile; Zeichen außer
    /// Buchstaben, Ziffern, Punkt, Bindestrich, Unterstrich und Leerzeichen werden ersetzt.
    /// </summary>
    private static string SichererName(string name)
    {
        // An empty name stays empty, and Path.Combine then gives the temporary folder itself.
        if (string.IsNullOrEmpty(name))
            return name;

        return new string(name
            .Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' or ' ' ? c : '_')
            .ToArray());
    }

    private async Task SchleifeAsync()
    {
        while (!_ende.IsCancellationRequested)
        {
            await _signal.WaitAsync(_ende.Token).ConfigureAwait(false);
            // Der Editor schreibt oft in mehreren Schritten – erst prüfen, wenn keine weiteren
            // Meldungen mehr anstehen.
            await Task.Delay(300, _ende.Token).ConfigureAwait(false);
            // Use up the notifications that piled up during the wait, so one save leads to at most
            // one check.
            while (_signal.CurrentCount > 0)
                await _signal.WaitAsync(_ende.Token).ConfigureAwait(false);

            // While the file is missing, e.g. in the middle of a rename, the old time is kept and
            // nothing is uploaded.
            var stand = File.Exists(LokalerPfad) ? File.GetLastWriteTimeUtc(LokalerPfad) : _letzterStand;
            if (stand == _letzterStand)
                continue;

            // Updated before the upload, so a failed upload is not retried until the write time
            // changes again.
            _letzterStand = stand;
            try
            {
                await LadeHochAsync(_ende.Token).ConfigureAwait(false);
            }
            catch (Exception fehler) when (fehler is RemoteException or IOException)
            {
                Gemeldet?.Invoke(this, "Fehler: " + fehler.Message);
            }
        }
    }
}
