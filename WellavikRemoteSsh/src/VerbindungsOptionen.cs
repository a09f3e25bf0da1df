using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Ein von der Gegenseite gewünschter Kanal.</summary>
/// <param name="Art">Die Art des gewünschten Kanals.</param>
/// <param name="Daten">Die artspezifischen Daten der Öffnungsanfrage, auf RFC-4254-Art kodiert; Auslegung nach <paramref name="Art"/>.</param>
public sealed record KanalWunsch(string Art, byte[] Daten);

/// <summary>Vorgaben für eine SSH-Verbindung und ihre Kanäle.</summary>
public sealed class VerbindungsOptionen
{
    /// <summary>Die Größe des Eingangsfensters, die eröffnete Kanäle anbieten, Vorgabe 2 Mebibyte.</summary>
    public int Fenster { get; set; } = 2097152;

    /// <summary>Die größte angenommene Datenmenge je Kanalpaket, Vorgabe 32 Kibibyte.</summary>
    public int MaxPaket { get; set; } = 32768;

    /// <summary>
    /// Entscheidet über einen von der Gegenseite gewünschten Kanal und liefert dazu die Behandlung
    /// des angenommenen Kanals.
    /// </summary>
    public Func<KanalWunsch, Func<SshKanal, Task>>? KanalAngefragt { get; set; }

    /// <summary>Beantwortet eine globale Anfrage der Gegenseite anhand ihres Namens und ihrer Daten.</summary>
    public Func<string, ReadOnlyMemory<byte>, bool>? GlobaleAnfrage { get; set; }

    /// <summary>Die größte Zahl gleichzeitig offener Kanäle je Verbindung, Vorgabe 1024.</summary>
    public int MaxKanaele { get; set; } = 1024;

    /// <summary>
    /// Der Abstand, in dem bei bestehender Verbindung ein Lebenszeichen gesendet wird;
    /// <see cref="TimeSpan.Zero"/> schaltet es ab.
    /// </summary>
    public TimeSpan Keepalive { get; set; } = TimeSpan.Zero;
}
