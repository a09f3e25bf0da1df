using System.Collections.Concurrent;
using System.Text;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>
/// Ein Mitschnitt der <c>ssh-nutzlast</c>-Pakete einer Verbindung in eine Datei. Geheime
/// Teile werden abgetrennt und als Geheimnis geschrieben: das Kennwort einer ausgehenden
/// <c>USERAUTH_REQUEST</c> (RFC 4252 §8), der Inhalt einer ausgehenden
/// <c>USERAUTH_INFO_RESPONSE</c> und, wenn <see cref="OhneSitzungsdaten"/> gesetzt ist,
/// die Daten von <c>CHANNEL_DATA</c> und <c>CHANNEL_EXTENDED_DATA</c> (RFC 4254).
/// </summary>
public sealed class Paketprotokoll : IMitschnitt, IDisposable
{
    /// <summary>
    /// Die geöffneten Schreiber je Pfad samt der Zahl ihrer Protokolle; mehrere Protokolle
    /// auf denselben Pfad teilen sich einen Schreiber.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (MitschnittSchreiber Schreiber, int Anzahl)> Offen =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The lock makes the lookup, the count update and the writer creation one step; the concurrent
    /// dictionary alone cannot guarantee that.
    /// </summary>
    private static readonly Lock OffenSperre = new();

    private readonly string _pfad;
    private readonly MitschnittSchreiber _innen;
    private bool _geschlossen;

    private Paketprotokoll(string pfad, MitschnittSchreiber innen, bool ohneSitzungsdaten)
    {
        _pfad = pfad;
        _innen = innen;
        OhneSitzungsdaten = ohneSitzungsdaten;
    }

    /// <summary>
    /// Ob die Daten der Kanäle nur als Geheimnis geschrieben werden; im Mitschnitt bleibt
    /// nur der Kopf jeder solchen Botschaft.
    /// </summary>
    public bool OhneSitzungsdaten { get; }

    public string Pfad => _pfad;
    public bool IstAktiv => !_geschlossen && _innen.IstAktiv;

    /// <summary>
    /// Öffnet ein Protokoll für den Pfad. Wird der Pfad bereits geschrieben, teilen sich die
    /// Protokolle denselben Schreiber. Als Erstes wird ein Ereignis mit
    /// <paramref name="verbindung"/> geschrieben.
    /// </summary>
    /// <param name="anhaengen">
    /// <see langword="true"/> (die Vorgabe) hängt an eine bestehende Datei an;
    /// <see langword="false"/> überschreibt sie.
    /// </param>
    public static Paketprotokoll Oeffne(
        string pfad, bool ohneSitzungsdaten, string verbindung, bool anhaengen = true)
    {
        // The full path is used as the key, so different spellings of the same file share one
        // writer.
        string kanon = System.IO.Path.GetFullPath(pfad);
        MitschnittSchreiber innen;
        using (OffenSperre.EnterScope())
        {
            if (Offen.TryGetValue(kanon, out var eintrag))
            {
                innen = eintrag.Schreiber;
                // Each further protocol on the same file raises the count; Dispose lowers it
                // again.
                Offen[kanon] = (innen, eintrag.Anzahl + 1);
            }
            else
            {
                _ = System.IO.Path.GetDirectoryName(kanon) is { } verzeichnis
                    ? Directory.CreateDirectory(verzeichnis) : null;
                innen = new MitschnittSchreiber(
                    new StreamWriter(kanon, anhaengen) { AutoFlush = true });
                Offen[kanon] = (innen, 1);
            }
        }

        Paketprotokoll protokoll = new(kanon, innen, ohneSitzungsdaten);
        innen.Schreibe(Richtung.Ausgabe, "ereignis",
            Encoding.UTF8.GetBytes("Verbindung: " + verbindung));
        return protokoll;
    }

    public void Schreibe(Richtung richtung, string art, ReadOnlySpan<byte> daten)
    {
        // Once this protocol or the shared writer is closed, entries are silently dropped.
        if (!IstAktiv) return;

        // Other kinds and empty payloads are written unchanged, because there is no type byte to
        // inspect.
        if (art != "ssh-nutzlast" || daten.IsEmpty)
        {
            _innen.Schreibe(richtung, art, daten);
            return;
        }

        byte nummer = daten[0];
        // Password and keyboard-interactive secrets are only searched for in outgoing payloads;
        // channel data is split in both directions.
        int geheim = richtung == Richtung.Ausgabe ? GeheimnisAnfang(nummer, daten) : -1;
        if (geheim < 0 && OhneSitzungsdaten) geheim = Datenkopf(nummer, daten);
        if (geheim < 0)
        {
            _innen.Schreibe(richtung, art, daten);
            return;
        }

        // The head stays readable and the rest goes out as a secret: types 94 and 95 are labelled
        // as session data, everything else as a password.
        _innen.Schreibe(richtung, "ssh-nutzlast-teil", daten[..geheim]);
        _innen.SchreibeGeheimnis(richtung,
            nummer is SshVerbindung.ChannelData or SshVerbindung.ChannelExtendedData ? "sitzungsdaten" : "kennwort", daten[geheim..]);
    }

    public void SchreibeGeheimnis(Richtung richtung, string art, ReadOnlySpan<byte> geheimnis)
    {
        if (IstAktiv) _innen.SchreibeGeheimnis(richtung, art, geheimnis);
    }

    /// <summary>
    /// Wo in einer ausgehenden <c>ssh-nutzlast</c> das Geheimnis beginnt: bei einer
    /// <c>USERAUTH_REQUEST</c> mit <c>password</c> (RFC 4252 §8) beim Kennwort, bei einer
    /// <c>USERAUTH_INFO_RESPONSE</c> gleich hinter dem Typbyte; -1, wenn nichts geheim ist.
    /// Lässt sich die Nutzlast nicht lesen, gilt alles hinter dem Typbyte als geheim.
    /// </summary>
    private static int GeheimnisAnfang(byte nummer, ReadOnlySpan<byte> daten)
    {
        try
        {
            // The reader starts after the type byte and skips the user name, the service and the
            // method name.
            SshLeser leser = new(daten[1..]);
            switch (nummer)
            {
                case SshAnmeldung.Request:
                    leser.Text();
                    leser.Text();
                    // The +1 also moves past the boolean after "password", so the head includes
                    // that flag and the secret starts at the password string.
                    return leser.Text().SequenceEqual("password"u8) ? daten.Length - leser.Rest + 1 : -1;
                case SshAnmeldung.InfoResponse:
                    return 1;
                default:
                    return -1;
            }
        }
        catch (ProtokollException)
        {
            // A payload that cannot be read is treated as all secret, apart from its type byte.
            return 1;
        }
    }

    /// <summary>
    /// Wie viel vom Anfang einer <c>CHANNEL_DATA</c> (Typ und Kanal) bzw.
    /// <c>CHANNEL_EXTENDED_DATA</c> (Typ, Kanal und Datenart) im Mitschnitt bleibt;
    /// -1 für alle anderen Typen.
    /// </summary>
    private static int Datenkopf(byte nummer, ReadOnlySpan<byte> daten) => nummer switch
    {
        SshVerbindung.ChannelData => Math.Min(daten.Length, 5),
        SshVerbindung.ChannelExtendedData => Math.Min(daten.Length, 9),
        _ => -1,
    };

    public void Dispose()
    {
        // A second Dispose does nothing, so the shared count is lowered only once.
        if (_geschlossen) return;
        _geschlossen = true;

        using (OffenSperre.EnterScope())
        {
            if (!Offen.TryGetValue(_pfad, out var eintrag)) return;

            // Only the last protocol on a path closes the writer and removes its entry.
            if (eintrag.Anzahl <= 1)
            {
                _ = Offen.TryRemove(_pfad, out _);
                eintrag.Schreiber.Dispose();
            }
            else
            {
                Offen[_pfad] = (eintrag.Schreiber, eintrag.Anzahl - 1);
            }
        }
    }
}
