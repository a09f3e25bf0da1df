using System.Globalization;
using System.Text;

namespace Wellavik.Remote.Gemeinsam;

/// <summary>Füllt die Platzhalter in der Pfadvorlage einer Protokolldatei.</summary>
public static class Protokollpfad
{
    /// <summary>
    /// Ersetzt in <paramref name="vorlage"/> &amp;H durch den Host, &amp;P durch den Port, &amp;Y, &amp;M
    /// und &amp;D durch Jahr, Monat und Tag und &amp;T durch die Uhrzeit (hhmmss). Andere Zeichen hinter einem &amp; bleiben,
    /// wie sie sind.
    /// </summary>
    public static string Setze(string vorlage, string host, int port, DateTimeOffset zeit)
    {
        StringBuilder pfad = new(vorlage.Length + 16);
        for (int i = 0; i < vorlage.Length; i++)
        {
            if (vorlage[i] != '&' || i + 1 == vorlage.Length)
            {
                pfad.Append(vorlage[i]);
                continue;
            }
            string? wert = char.ToUpperInvariant(vorlage[i + 1]) switch
            {
                'H' => host,
                'P' => port.ToString(CultureInfo.InvariantCulture),
                'Y' => zeit.ToString("yyyy", CultureInfo.InvariantCulture),
                'M' => zeit.ToString("MM", CultureInfo.InvariantCulture),
                'D' => zeit.ToString("dd", CultureInfo.InvariantCulture),
                'T' => zeit.ToString("HHmmss", CultureInfo.InvariantCulture),
                _ => null,
            };
            if (wert is null)
            {
                pfad.Append('&');
                continue;
            }
            pfad.Append(wert);
            i++;
        }
        return pfad.ToString();
    }
}
