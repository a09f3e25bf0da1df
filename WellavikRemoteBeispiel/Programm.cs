using System.Globalization;
using Wellavik.Remote.Beispiel;
using Wellavik.Remote.Motor;

// Öffnet die Adresse über Sitzung, listet ihren Ordner und lädt die lokale Datei dorthin hoch, wenn eine genannt ist.
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Aufruf: WellavikRemoteBeispiel <adresse> [lokale-datei]");
    // Exit codes: 2 for wrong usage, 1 for any failure, 0 on success.
    return 2;
}
using CancellationTokenSource abbruch = new();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the event keeps the process alive, so Ctrl+C only cancels the token. The awaits
    // then unwind through the catch, and the file system is still disposed.
    e.Cancel = true;
    abbruch.Cancel();
};
try
{
    Sitzungsprofil profil = Sitzungsprofil.AusAdresse(args[0], out string? kennwort);
    await using IDateisystem system = await Sitzung.OeffneDateisystemAsync(profil, new Konsolendialog(), kennwort, abbruch.Token);
    // If the address names no remote folder, the home folder is listed and used as the upload
    // target.
    string ordner = string.IsNullOrEmpty(profil.EntfernterOrdner) ? await system.HeimatAsync(abbruch.Token) : profil.EntfernterOrdner;
    Console.WriteLine(ordner + ":");
    foreach (Dateieintrag eintrag in await system.ListeAsync(ordner, abbruch.Token))
    {
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"  {(eintrag.IstOrdnerArtig ? "d" : "-")} {eintrag.Groesse,12} {eintrag.Geaendert?.LocalDateTime:yyyy-MM-dd HH:mm} {eintrag.Name}"));
    }
    if (args.Length == 2)
    {
        // Only the file name of the local path is kept, so the upload lands in the listed folder.
        string ziel = system.Verbinde(ordner, Path.GetFileName(args[1]));
        await new Uebertragung(LokalesDateisystem.Instanz, system, new UebertragungsOptionen())
            .UebertrageDateiAsync(Path.GetFullPath(args[1]), ziel, abbruch.Token);
        Console.WriteLine("Hochgeladen: " + ziel);
    }
    return 0;
}
catch (Exception fehler)
{
    Console.Error.WriteLine("Fehler: " + fehler.Message);
    return 1;
}
