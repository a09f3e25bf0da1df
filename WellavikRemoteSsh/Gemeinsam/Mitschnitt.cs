using System.Globalization;
using System.Text;

namespace Wellavik.Remote.Gemeinsam;

/// <summary>Nimmt die Einträge eines Mitschnitts einer Verbindung entgegen.</summary>
public interface IMitschnitt
{
    /// <summary>Ob Einträge überhaupt geschrieben werden; sonst kann sich der Aufrufer die Arbeit sparen.</summary>
    bool IstAktiv { get; }

    /// <summary>Schreibt einen Eintrag mit seinen Daten.</summary>
    void Schreibe(Richtung richtung, string art, ReadOnlySpan<byte> daten);

    /// <summary>Schreibt einen geheimen Eintrag: nur seine Länge, nie seine Bytes.</summary>
    void SchreibeGeheimnis(Richtung richtung, string art, ReadOnlySpan<byte> geheimnis);
}

/// <summary>Der Mitschnitt, der nichts schreibt.</summary>
public sealed class KeinMitschnitt : IMitschnitt
{
    /// <summary>Die einzige Instanz.</summary>
    public static KeinMitschnitt Instanz { get; } = new();

    private KeinMitschnitt() { }

    public bool IstAktiv => false;

    public void Schreibe(Richtung richtung, string art, ReadOnlySpan<byte> daten) { }

    public void SchreibeGeheimnis(Richtung richtung, string art, ReadOnlySpan<byte> geheimnis) { }
}

/// <summary>
/// Schreibt die Einträge eines Mitschnitts als Text: je Eintrag eine Kopfzeile mit Zeit, Richtung,
/// Art und Länge, darunter ein Hexdump. Von einem Geheimnis steht nur die Länge im Text.
/// </summary>
public sealed class MitschnittSchreiber : IDisposable
{
    private readonly StreamWriter _ziel;
    private readonly Lock _sperre = new();
    private bool _geschlossen;

    /// <summary>Schreibt in <paramref name="ziel"/>; der Schreiber gehört danach diesem Objekt.</summary>
    public MitschnittSchreiber(StreamWriter ziel) => _ziel = ziel;

    public bool IstAktiv => !_geschlossen;

    public void Schreibe(Richtung richtung, string art, ReadOnlySpan<byte> daten)
    {
        StringBuilder text = Kopf(richtung, art, daten.Length);
        for (int i = 0; i < daten.Length; i += 16)
        {
            ReadOnlySpan<byte> zeile = daten.Slice(i, Math.Min(16, daten.Length - i));
            text.Append("  ").Append(i.ToString("x8", CultureInfo.InvariantCulture)).Append(' ');
            for (int j = 0; j < 16; j++)
            {
                text.Append(j < zeile.Length ? " " + zeile[j].ToString("x2", CultureInfo.InvariantCulture) : "   ");
            }
            text.Append("  ");
            foreach (byte b in zeile)
            {
                text.Append(b is >= 0x20 and < 0x7f ? (char)b : '.');
            }
            text.AppendLine();
        }
        SchreibeText(text);
    }

    public void SchreibeGeheimnis(Richtung richtung, string art, ReadOnlySpan<byte> geheimnis) =>
        SchreibeText(Kopf(richtung, art, geheimnis.Length).AppendLine("  (geheim, nicht geschrieben)"));

    private static StringBuilder Kopf(Richtung richtung, string art, int laenge) =>
        new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(' ').Append(richtung switch { Richtung.Eingabe => "<<", Richtung.Ausgabe => ">>", _ => "--" })
            .Append(' ').Append(art).Append(" (").Append(laenge.ToString(CultureInfo.InvariantCulture)).AppendLine(" Bytes)");

    private void SchreibeText(StringBuilder text)
    {
        using (_sperre.EnterScope())
        {
            if (!_geschlossen) _ziel.Write(text.ToString());
        }
    }

    public void Dispose()
    {
        using (_sperre.EnterScope())
        {
            if (_geschlossen) return;
            _geschlossen = true;
            _ziel.Dispose();
        }
    }
}
