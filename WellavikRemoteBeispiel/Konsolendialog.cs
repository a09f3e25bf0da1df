using System.Text;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Beispiel;

/// <summary>Die Abfragen einer Sitzung auf der Konsole: Kennwörter verdeckt, Schlüssel und Zertifikate zur Entscheidung,
/// Banner und Protokoll auf die Fehlerausgabe.</summary>
internal sealed class Konsolendialog : ISitzungsDialog
{
    /// <summary>
    /// Any answer other than "e" or "s" rejects the key, and so does Escape or the end of input,
    /// because Frage maps null to Abbrechen.
    /// </summary>
    public ValueTask<HostEntscheid> HostschluesselAsync(HostStatus status, HostschluesselPruefung pruefung, CancellationToken abbruch)
        => new(Frage($"Hostschlüssel {pruefung.Algorithmus} {pruefung.Schluessel.FingerabdruckSha256} von {pruefung.Host}:{pruefung.Port}: {status}."));

    public ValueTask<HostEntscheid> ZertifikatAsync(ZertifikatPruefung pruefung, CancellationToken abbruch)
        => new(Frage($"Zertifikat „{pruefung.Betreff}“ von {pruefung.Host}:{pruefung.Port} ({pruefung.Fehler}), SHA-256 {pruefung.FingerabdruckSha256}."));

    public ValueTask<string?> KennwortAsync(string aufforderung, CancellationToken abbruch) => new(Lies(aufforderung + ": ", verdeckt: true));

    public ValueTask<string[]?> TastaturAsync(TastaturAbfrage abfrage, CancellationToken abbruch)
    {
        if (abfrage.Anweisung.Length > 0)
            Console.Error.WriteLine(abfrage.Anweisung);
        List<string> antworten = [];
        foreach ((string text, bool anzeigen) in abfrage.Fragen)
        {
            // Fragen marked as not shown are read hidden. A null answer abandons the whole prompt
            // and drops the answers collected so far.
            if (Lies(text, !anzeigen) is not { } antwort)
                return new((string[]?)null);
            antworten.Add(antwort);
        }
        return new([.. antworten]);
    }

    public void Banner(string text) => Console.Error.Write(text);

    public void Protokoll(string text) => Console.Error.WriteLine("  " + text);

    private static HostEntscheid Frage(string text) =>
        Lies(text + " Annehmen? [e]inmal, [s]peichern, [n]ein: ", verdeckt: false)?.Trim().ToLowerInvariant() switch
        {
            "e" => HostEntscheid.EinmalAnnehmen,
            "s" => HostEntscheid.AnnehmenUndSpeichern,
            _ => HostEntscheid.Abbrechen,
        };

    /// <summary>Eine Zeile von der Konsole, verdeckt ohne Echo; null bei Escape oder Ende der Eingabe.</summary>
    private static string? Lies(string text, bool verdeckt)
    {
        Console.Error.Write(text);
        // Console.ReadKey cannot read redirected input, so hidden prompts then fall back to
        // reading a plain line.
        if (!verdeckt || Console.IsInputRedirected)
            return Console.ReadLine();
        StringBuilder zeile = new();
        // intercept: true keeps each key from being echoed, Enter included.
        for (ConsoleKeyInfo taste; (taste = Console.ReadKey(intercept: true)).Key != ConsoleKey.Enter;)
        {
            if (taste.Key == ConsoleKey.Escape)
                return null;
            if (taste.Key == ConsoleKey.Backspace)
                zeile.Length = Math.Max(0, zeile.Length - 1);
            else if (!char.IsControl(taste.KeyChar))
                zeile.Append(taste.KeyChar);
        }
        // Enter was not echoed, so the line break that ends the prompt is written here.
        Console.Error.WriteLine();
        return zeile.ToString();
    }
}
