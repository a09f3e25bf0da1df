using System.Text;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Motor;

/// <summary>Der eigene Befehl: ein gesetzter Text, in dem Platzhalter vom Motor ersetzt werden.</summary>
/// <remarks>
/// <para>Die Platzhalter: „!“ die gewählte Datei, „!&amp;“ alle gewählten, „!/“ den aktiven Ordner, „!@“ den
/// Rechner, „!U“ den Benutzer, „!!“ ein „!“. Dateinamen und Ordner setzt der Motor zitiert ein.</para>
/// <para>Der Befehl wird auf dem Host im gewählten Ordner ausgeführt. Seine Ausgabe wird bis zu einer
/// Obergrenze gesammelt; was darüber hinausgeht, wird gelesen und verworfen.</para></remarks>
public static class EigenerBefehl
{
    /// <summary>So viele Bytes Ausgabe werden höchstens gesammelt; der Rest wird verworfen.</summary>
    public const int MaxAusgabe = 4 * 1024 * 1024;

    /// <summary>Setzt den Befehl für jede gewählte Datei einzeln zusammen, oder einmal, wenn er kein einzelnes „!“ enthält.</summary>
    /// <param name="vorlage">Der gesetzte Befehl.</param>
    /// <param name="namen">Die gewählten Dateien.</param>
    /// <param name="ordner">Der Ordner auf dem Host.</param>
    /// <param name="host">Der Zielrechner, sonst leer.</param>
    /// <param name="benutzer">Der angemeldete Benutzer.</param>
    /// <returns>Die Befehle, in der Reihenfolge der Auswahl.</returns>
    public static IReadOnlyList<string> Erzeuge(string vorlage, IReadOnlyList<string> namen, string ordner,
        string host, string benutzer)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        ArgumentNullException.ThrowIfNull(namen);
        bool einzeln = false;
        // This pass must skip two-character placeholders exactly as Setze does, or a lone "!"
        // would be detected differently from how it is replaced.
        for(int i = 0; i < vorlage.Length; i++)
        {
            if(vorlage[i] != '!') continue;
            char z = i + 1 < vorlage.Length ? vorlage[i + 1] : '\0';
            // Skipping the next character makes "!!&" mean a literal "!" followed by "&", not an
            // "!" and then "!&".
            if(z is '!' or '&' or '/' or '@' or 'U') i++;
            else einzeln = true;
        }
        if(einzeln && namen.Count == 0)
            throw new ArgumentException("Der Befehl braucht gewählte Dateien („!“).");
        // Without a single "!" the command runs once, even with no selection; "!&" then expands to
        // nothing.
        if(!einzeln) return [Setze(vorlage, null, namen, ordner, host, benutzer)];
        return [.. namen.Select(n => Setze(vorlage, n, namen, ordner, host, benutzer))];
    }

    /// <summary>Führt einen zusammengesetzten Befehl auf dem Host aus und sammelt seine Ausgabe.</summary>
    /// <param name="verbindung">Die SSH-Verbindung.</param>
    /// <param name="ordner">Der Ordner, in dem er läuft.</param>
    /// <param name="befehl">Der zusammengesetzte Befehl.</param>
    /// <param name="abbruch">Bricht das Warten ab.</param>
    /// <returns>Die Ausgabe, die Fehlerausgabe und der Rückgabewert, falls der Host ihn meldet.</returns>
    public static async Task<(string Ausgabe, string Fehler, int? Exit)> FuehreAusAsync(SshVerbindung verbindung,
        string ordner, string befehl, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        await using SshKanal kanal = await verbindung.OeffneSitzungAsync(abbruch).ConfigureAwait(false);
        // The folder is quoted but the command text is passed to the shell as written; the command
        // runs only if the cd succeeds.
        if(!await kanal.StarteBefehlAsync("cd " + Zitiere(ordner) + " && " + befehl, abbruch).ConfigureAwait(false))
            throw new Gemeinsam.RemoteException("Der Server hat den Befehl abgelehnt.");
        // Closing input right away keeps commands that read standard input from waiting forever.
        await kanal.SendeEofAsync(abbruch).ConfigureAwait(false);
        // Beide Kanäle werden gleichzeitig leer gelesen, damit keiner den anderen blockiert.
        Task<string> ausgabe = LiesBegrenztAsync(kanal.Ausgabe, abbruch);
        Task<string> fehler = LiesBegrenztAsync(kanal.Fehlerausgabe, abbruch);
        string ausgabeText = await ausgabe.ConfigureAwait(false);
        string fehlerText = await fehler.ConfigureAwait(false);
        // The exit status is awaited only after both streams are drained; it may be null when the
        // host reports none.
        int? exit = await kanal.ExitStatus.ConfigureAwait(false);
        return (ausgabeText, fehlerText, exit);
    }

    /// <summary>Schließt <paramref name="text"/> zu einem POSIX-Befehlstoken ein.</summary>
    public static string Zitiere(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Each single quote becomes quote, escaped quote, quote, so the text can contain anything;
        // for example it's becomes 'it'\''s'.
        return "'" + text.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }

    #region Ersetzung

    private static string Setze(string vorlage, string? name, IReadOnlyList<string> namen, string ordner,
        string host, string benutzer)
    {
        StringBuilder s = new();
        for(int i = 0; i < vorlage.Length; i++)
        {
            if(vorlage[i] != '!') { s.Append(vorlage[i]); continue; }
            char z = i + 1 < vorlage.Length ? vorlage[i + 1] : '\0';
            switch(z)
            {
            case '!': s.Append('!'); i++; break;
            case '&': s.AppendJoin(' ', namen.Select(Zitiere)); i++; break;
            case '/': s.Append(Zitiere(ordner)); i++; break;
            // Host and user are inserted unquoted, unlike file names and folders.
            case '@': s.Append(host); i++; break;
            case 'U': s.Append(benutzer); i++; break;
            // A trailing "!" or an "!" before any other character stands for the current file; the
            // next character is not consumed and is copied on the next round.
            default: s.Append(Zitiere(name ?? "")); break;
            }
        }
        return s.ToString();
    }

    private static async Task<string> LiesBegrenztAsync(Stream quelle, CancellationToken abbruch)
    {
        byte[] puffer = new byte[16384];
        using MemoryStream gesammelt = new();
        while(true)
        {
            int n = await quelle.ReadAsync(puffer, abbruch).ConfigureAwait(false);
            if(n == 0) break;
            // Reading continues past the limit so the remote side never stalls on a full window;
            // the cut can split a multi-byte character, which decodes as a replacement character.
            if(gesammelt.Length < MaxAusgabe)
                gesammelt.Write(puffer, 0, (int)Math.Min(n, MaxAusgabe - gesammelt.Length));
        }
        // GetBuffer avoids a copy; only the first Length bytes are valid, the rest is spare
        // capacity.
        return Encoding.UTF8.GetString(gesammelt.GetBuffer(), 0, (int)gesammelt.Length);
    }

    #endregion
}
