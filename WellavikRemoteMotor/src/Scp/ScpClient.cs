using System.Globalization;
using System.Text;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Scp;

/// <summary>Ein Eintrag einer Ordnerliste aus <c>ls -l</c>.</summary>
public sealed record ScpEintrag(string Name, bool IstOrdner, long Groesse, DateTimeOffset? Geaendert, uint? Rechte);

/// <summary>Ein Befehl oder eine <c>scp</c>-Übertragung ist gescheitert; die Nachricht ist die Fehlerausgabe des Hosts.</summary>
public sealed class ScpException : RemoteException
{
    public ScpException(string message) : base(message)
    {
    }
}

/// <summary>
/// Befehle und Übertragungen auf einer <see cref="SshVerbindung"/>: jeder Befehl in einem eigenen
/// Sitzungskanal, Dateien über das Protokoll von <c>scp -f</c> und <c>scp -t</c>.
/// </summary>
public sealed class ScpClient(SshVerbindung verbindung)
{
    private static readonly byte[] Null = [0];

    public SshVerbindung Verbindung { get; } = verbindung;

    /// <summary>Schließt <paramref name="text"/> für die POSIX-Shell in einfache Anführungszeichen ein.</summary>
    public static string Shell(string text) => "'" + text.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>Führt einen Befehl aus und gibt seine Ausgabe; ein Status außer 0 wirft <see cref="ScpException"/> mit der Fehlerausgabe.</summary>
    public async Task<string> BefehlAsync(string befehl, CancellationToken abbruch)
    {
        await using SshKanal kanal = await StarteAsync(befehl, abbruch).ConfigureAwait(false);
        await kanal.SendeEofAsync(abbruch).ConfigureAwait(false);
        // Both streams are drained at once, so neither can stall the command on a full window.
        Task<string> fehler = new StreamReader(kanal.Fehlerausgabe, Encoding.UTF8).ReadToEndAsync(abbruch);
        string ausgabe = await new StreamReader(kanal.Ausgabe, Encoding.UTF8).ReadToEndAsync(abbruch).ConfigureAwait(false);
        string fehlertext = (await fehler.ConfigureAwait(false)).Trim();
        int? status = await kanal.ExitStatus.WaitAsync(abbruch).ConfigureAwait(false);
        if (status != 0)
        {
            throw new ScpException(fehlertext.Length > 0 ? fehlertext : $"{befehl}: Status {status?.ToString(CultureInfo.InvariantCulture) ?? kanal.ExitSignal}");
        }

        return ausgabe;
    }

    /// <summary>Der Inhalt eines Ordners ohne „.“ und „..“; Zeiten sekundengenau.</summary>
    public async Task<IReadOnlyList<ScpEintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        // The trailing slash lists the folder a link points to rather than the link itself.
        string ausgabe = await BefehlAsync("LC_ALL=C ls -lA --full-time " + Shell(pfad + "/"), abbruch).ConfigureAwait(false);
        return LsZerleger.Zerlege(ausgabe, DateTimeOffset.UtcNow);
    }

    /// <summary>Holt eine Datei mit <c>scp -f</c> in <paramref name="ziel"/>.</summary>
    public async Task LadeHerunterAsync(string pfad, Stream ziel, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        await using SshKanal kanal = await StarteAsync("scp -f " + Shell(pfad), abbruch).ConfigureAwait(false);
        await kanal.SendeAsync(Null, abbruch).ConfigureAwait(false);
        // The source announces the file as "C<mode> <length> <name>".
        string kopf = await LiesZeileAsync(kanal.Ausgabe, abbruch).ConfigureAwait(false);
        string[] teile = kopf.Split(' ', 3);
        if (teile.Length < 3 || !kopf.StartsWith('C') || !long.TryParse(teile[1], NumberStyles.None, CultureInfo.InvariantCulture, out long rest))
        {
            throw new ScpException($"{pfad}: unerwartete Antwort von scp: {kopf}");
        }

        await kanal.SendeAsync(Null, abbruch).ConfigureAwait(false);
        byte[] puffer = new byte[65536];
        while (rest > 0)
        {
            int n = await kanal.Ausgabe.ReadAsync(puffer.AsMemory(0, (int)Math.Min(puffer.Length, rest)), abbruch).ConfigureAwait(false);
            if (n == 0)
            {
                throw new ScpException($"{pfad}: scp endete mitten in der Datei.");
            }

            await ziel.WriteAsync(puffer.AsMemory(0, n), abbruch).ConfigureAwait(false);
            rest -= n;
        }

        await PruefeAntwortAsync(kanal.Ausgabe, pfad, abbruch).ConfigureAwait(false);
        await kanal.SendeAsync(Null, abbruch).ConfigureAwait(false);
        await kanal.SendeEofAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>Schreibt <paramref name="laenge"/> Bytes aus <paramref name="quelle"/> mit <c>scp -t</c> nach <paramref name="pfad"/>; die Rechte gelten für eine neu angelegte Datei.</summary>
    public async Task LadeHochAsync(Stream quelle, long laenge, string pfad, uint rechte, IProgress<long>? fortschritt, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        await using SshKanal kanal = await StarteAsync("scp -t " + Shell(pfad), abbruch).ConfigureAwait(false);
        await PruefeAntwortAsync(kanal.Ausgabe, pfad, abbruch).ConfigureAwait(false);
        string modus = Convert.ToString(rechte & 4095, 8).PadLeft(4, '0');
        string kopf = FormattableString.Invariant($"C{modus} {laenge} {pfad[(pfad.LastIndexOf('/') + 1)..]}\n");
        await kanal.SendeAsync(Encoding.UTF8.GetBytes(kopf), abbruch).ConfigureAwait(false);
        await PruefeAntwortAsync(kanal.Ausgabe, pfad, abbruch).ConfigureAwait(false);
        byte[] puffer = new byte[65536];
        for (long gesendet = 0; gesendet < laenge;)
        {
            int n = await quelle.ReadAsync(puffer.AsMemory(0, (int)Math.Min(puffer.Length, laenge - gesendet)), abbruch).ConfigureAwait(false);
            if (n == 0)
            {
                throw new EndOfStreamException($"{pfad}: die Quelle ist kürzer als angekündigt.");
            }

            await kanal.SendeAsync(puffer.AsMemory(0, n), abbruch).ConfigureAwait(false);
            gesendet += n;
            fortschritt?.Report(gesendet);
        }

        await kanal.SendeAsync(Null, abbruch).ConfigureAwait(false);
        await PruefeAntwortAsync(kanal.Ausgabe, pfad, abbruch).ConfigureAwait(false);
        await kanal.SendeEofAsync(abbruch).ConfigureAwait(false);
    }

    private async Task<SshKanal> StarteAsync(string befehl, CancellationToken abbruch)
    {
        SshKanal kanal = await Verbindung.OeffneSitzungAsync(abbruch).ConfigureAwait(false);
        if (await kanal.StarteBefehlAsync(befehl, abbruch).ConfigureAwait(false))
        {
            return kanal;
        }

        await kanal.DisposeAsync().ConfigureAwait(false);
        throw new ScpException("Der Server hat den Befehl abgelehnt: " + befehl);
    }

    /// <summary>Liest die Quittung von <c>scp</c>: 0 ist gut, 1 und 2 leiten eine Fehlerzeile ein.</summary>
    private static async Task PruefeAntwortAsync(Stream ein, string pfad, CancellationToken abbruch)
    {
        string zeile = await LiesZeileAsync(ein, abbruch, quittung: true).ConfigureAwait(false);
        if (zeile.Length > 0)
        {
            throw new ScpException($"{pfad}: {zeile}");
        }
    }

    /// <summary>
    /// Liest eine Zeile des Protokolls. Beginnt sie mit 1 oder 2, ist sie eine Fehlermeldung und wird
    /// geworfen; mit <paramref name="quittung"/> ist ein einzelnes Nullbyte die leere Zeile.
    /// </summary>
    private static async Task<string> LiesZeileAsync(Stream ein, CancellationToken abbruch, bool quittung = false)
    {
        var zeile = new List<byte>();
        byte[] zeichen = new byte[1];
        while (true)
        {
            if (await ein.ReadAsync(zeichen, abbruch).ConfigureAwait(false) == 0)
            {
                throw new ScpException("scp endete unerwartet" + (zeile.Count > 0 ? ": " + Encoding.UTF8.GetString([.. zeile]) : "."));
            }

            if (zeile.Count == 0 && zeichen[0] is 1 or 2)
            {
                throw new ScpException((await LiesZeileAsync(ein, abbruch).ConfigureAwait(false)).TrimStart());
            }

            if (zeile.Count == 0 && quittung && zeichen[0] == 0)
            {
                return "";
            }

            if (zeichen[0] == '\n')
            {
                return Encoding.UTF8.GetString([.. zeile]);
            }

            zeile.Add(zeichen[0]);
        }
    }
}
