namespace Wellavik.Remote.Ssh;

using System.Text;

using Wellavik.Remote.Gemeinsam;

/// <summary>
/// Der erste Schritt einer SSH-Verbindung (RFC 4253 §4.2): jede Seite schickt eine Zeile
/// mit ihrer Kennung.
/// </summary>
/// <remarks>
/// <para>
/// Dafür und nur dafür darf der Paketrahmen (<see cref="SshPaket"/>) noch nicht eingerichtet
/// sein. Sie ist die einzige Stelle des Transports, an der noch Text statt Paketen fließt.
/// </para>
/// <para>
/// Vor der Kennung eines Servers können weitere Zeilen stehen. Der Client liest sie
/// weg – ohne eine Grenze wäre das eine Einladung, unbegrenzt zu puffern.
/// </para>
/// </remarks>
public static class Versionsaustausch
{
    /// <summary>Längste erlaubte Kennung. Die Norm schreibt 255 vor.</summary>
    public const int MaxKennung = 255;

    /// <summary>Wie viele Bytes bis zum Ende der Kennungszeile insgesamt gelesen werden dürfen.</summary>
    public const int MaxGesamt = 65536;

    /// <summary>Wie viele Vorzeilen der Server schicken darf.</summary>
    public const int MaxVorzeilen = 1024;

    /// <summary>Die Kennung dieses Clients.</summary>
    public static string EigeneKennung { get; } = "SSH-2.0-Wellavik.Remote_0.1";

    /// <summary>
    /// Liest die Kennungszeile der Gegenseite; alles davor sind Vorzeilen.
    /// </summary>
    /// <remarks>
    /// Liest Byte für Byte: Pufferung über die Kennungszeile hinaus würde in die Pakete
    /// hineinlesen, die danach kommen.
    /// </remarks>
    /// <exception cref="ProtokollException">
    /// Die Gegenseite schickt keine freigegebene SSH-Kennung, oder die Verbindung endet vorzeitig.
    /// </exception>
    public static async Task<SshVersion> LiesAsync(Stream stream, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(stream);
        RemoteLizenz.Verlange("remote:ssh");
        var vorzeilen = new List<string>();
        var zeile = new List<byte>(128);
        // A one-byte buffer, so each read takes exactly one byte and never reaches the first
        // binary packet behind the identifier line.
        var ein = new byte[1];
        var gesamt = 0;

        while (true)
        {
            var gelesen = await stream.ReadAsync(ein, abbruch).ConfigureAwait(false);
            if (gelesen == 0)
            {
                throw new ProtokollException(
                    "Die Verbindung wurde vor der SSH-Versionskennung beendet.");
            }

            // Every byte read counts toward the limit, whether it belongs to a pre-line or to the
            // identifier. For example, 1024 pre-lines of 64 bytes each would already hit 65536.
            if (++gesamt > MaxGesamt)
            {
                throw new ProtokollException(
                    $"Keine SSH-Versionskennung in den ersten {MaxGesamt} Bytes.");
            }

            if (ein[0] != (byte)'\n')
            {
                // Pre-lines are not length-checked individually. Only MaxGesamt bounds them.
                zeile.Add(ein[0]);

                // Sobald die Zeile wie eine Kennung beginnt, wird ihre Länge begrenzt.
                if (IstKennung(zeile) && zeile.Count > MaxKennung - 1)
                {
                    // Reaching this throw means the line, including its trailing CR but not the
                    // LF, has grown past 254 bytes. Adding the LF gives the 255-byte limit.
                    throw new ProtokollException(
                        $"SSH-Versionskennung länger als {MaxKennung} Zeichen.");
                }

                continue;
            }

            // RFC 4253 §4.2: die Zeile endet mit CRLF – das LF ist schon abgetrennt,
            // hier fällt das CR weg.
            if (zeile.Count > 0 && zeile[^1] == (byte)'\r')
            {
                zeile.RemoveAt(zeile.Count - 1);
            }

            // The check is on the raw bytes, so any line beginning with "SSH-" ends the pre-lines,
            // even if it is malformed.
            if (IstKennung(zeile))
            {
                // A NUL is rejected only in the identifier. Pre-lines may contain one, and
                // Bereinige turns it into "?".
                if (zeile.Contains(0))
                {
                    throw new ProtokollException("SSH-Versionskennung enthält ein NUL-Zeichen.");
                }

                // The result holds the identifier with its CR already removed and no LF.
                return Zerlege(Encoding.ASCII.GetString(zeile.ToArray()), vorzeilen);
            }

            // The 1025th pre-line is refused before it is stored, so the list never exceeds
            // MaxVorzeilen entries.
            if (vorzeilen.Count >= MaxVorzeilen)
            {
                throw new ProtokollException(
                    $"Mehr als {MaxVorzeilen} Zeilen vor der SSH-Versionskennung.");
            }

            vorzeilen.Add(Bereinige(zeile));
            // This reuses the buffer for the next line. The bytes were already copied into a
            // string by Bereinige.
            zeile.Clear();
        }
    }

    /// <summary>
    /// Zerlegt eine Kennungszeile ohne die abschließende Zeilenende-Markierung.
    /// </summary>
    /// <exception cref="ProtokollException">Die Zeile geht nicht vom SSH-2.0-Protokoll aus.</exception>
    public static SshVersion Zerlege(string zeile, IReadOnlyList<string> vorzeilen)
    {
        ArgumentNullException.ThrowIfNull(zeile);
        if (!zeile.StartsWith("SSH-", StringComparison.Ordinal))
        {
            throw new ProtokollException("SSH-Versionskennung beginnt nicht mit „SSH-“.");
        }

        // RFC 4253 §4.2: protoversion und softwareversion stehen mit einem Bindestrich
        // getrennt – die erste Trennung gehört zur Protokollversion.
        var ende = zeile.IndexOf('-', startIndex: 4);
        // A line such as "SSH-2.0" with no second hyphen has no software version at all.
        if (ende < 0)
        {
            throw new ProtokollException("SSH-Versionskennung ohne Softwareversion.");
        }

        var protokoll = zeile[4..ende];

        // RFC 4253 §5.1: „1.99“ meldet eine Gegenseite, die auch 2.0 spricht.
        if (protokoll is not ("2.0" or "1.99"))
        {
            throw new ProtokollException(
                $"SSH-Protokollversion „{protokoll}“ wird nicht unterstützt (nur 2.0).");
        }

        // RFC 4253 §4.2: nach einem Leerzeichen folgt ein Kommentar.
        var rest = zeile[(ende + 1)..];
        // Only the first space separates. Any later spaces remain part of the comment, and an
        // empty comment after a trailing space becomes "" rather than null.
        var leerzeichen = rest.IndexOf(' ', StringComparison.Ordinal);
        var software = leerzeichen < 0 ? rest : rest[..leerzeichen];
        var kommentar = leerzeichen < 0 ? null : rest[(leerzeichen + 1)..];

        if (software.Length == 0)
        {
            throw new ProtokollException("SSH-Versionskennung mit leerer Softwareversion.");
        }

        // RFC 4253 §4.2: nur druckbare US-ASCII-Zeichen, ohne Leerraum.
        foreach (var zeichen in software)
        {
            // This admits exactly 0x21 to 0x7E. Space, control characters and anything outside
            // ASCII fail.
            if (zeichen <= ' ' || zeichen > '~')
            {
                throw new ProtokollException("Softwareversion enthält ein ungültiges Zeichen.");
            }
        }

        return new SshVersion(
            Kennung: zeile,
            Protokoll: protokoll,
            Software: software,
            Kommentar: kommentar,
            Vorzeilen: vorzeilen);
    }

    /// <summary>
    /// This compares bytes ordinally, so "ssh-" in lowercase does not count as an identifier.
    /// </summary>
    private static bool IstKennung(List<byte> zeile) =>
        zeile.Count >= 4 && zeile[0] == 'S' && zeile[1] == 'S' && zeile[2] == 'H' && zeile[3] == '-';

    // Jedes Steuerzeichen außer dem Tabulator wird zu „?“ – auch ESC: die Zeile steht in
    // Ausgaben und Versionsberichten, und ein angekommenes \e[2J darf dort die Darstellung
    // nicht übernehmen.
    private static string Bereinige(List<byte> zeile)
    {
        // Pre-lines are decoded as UTF-8, and invalid bytes come back as replacement characters
        // rather than throwing.
        var text = Encoding.UTF8.GetString(zeile.ToArray());
        var puffer = new StringBuilder(text.Length);
        foreach (var zeichen in text)
        {
            puffer.Append(char.IsControl(zeichen) && zeichen != '\t' ? '?' : zeichen);
        }

        return puffer.ToString();
    }
}
