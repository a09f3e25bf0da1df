using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Die Optionen der Transportschicht: angebotene Algorithmen, Kompression, Neuverschlüsselung, Mitschnitt.</summary>
public sealed class SshTransportOptionen
{
    /// <summary>Der Rechner, zu dem verbunden wird; für die Prüfung des Hostschlüssels.</summary>
    public string Host { get; set; } = "";

    /// <summary>Sein Port.</summary>
    public int Port { get; set; } = 22;

    /// <summary>Die Schlüsseltauschverfahren, das bevorzugte zuerst.</summary>
    public IReadOnlyList<string> Kex { get; set; } = Schluesseltausch.Verfahren;

    /// <summary>Die Hostschlüssel-Algorithmen, der bevorzugte zuerst.</summary>
    public IReadOnlyList<string> HostSchluessel { get; set; } = SshAlgorithmen.HostSchluessel;

    /// <summary>Die Chiffren, die bevorzugte zuerst.</summary>
    public IReadOnlyList<string> Chiffren { get; set; } = PaketChiffren.Chiffren;

    /// <summary>Die MACs, der bevorzugte zuerst.</summary>
    public IReadOnlyList<string> Macs { get; set; } = PaketChiffren.Macs;

    /// <summary>Ob <c>zlib@openssh.com</c> angeboten wird.</summary>
    public bool Kompression { get; set; }

    /// <summary>Nach welcher Zeit neu verschlüsselt wird.</summary>
    public TimeSpan NeuverschluesselnNachZeit { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Nach wie vielen Bytes in einer Richtung neu verschlüsselt wird.</summary>
    public long NeuverschluesselnNachBytes { get; set; } = 1L << 30;

    /// <summary>Der Mitschnitt der Pakete; <c>null</c> für keinen.</summary>
    public IMitschnitt? Mitschnitt { get; set; }

    /// <summary>Ob der Transport den Mitschnitt mit sich schließt.</summary>
    public bool MitschnittGehoertMir { get; set; }

    /// <summary>Entscheidet über den Hostschlüssel; ohne ihn wird jeder abgelehnt.</summary>
    public Func<HostschluesselPruefung, CancellationToken, ValueTask<bool>>? PruefeHostschluessel { get; set; }

    /// <summary>Protokollmeldungen.</summary>
    public Action<string>? Protokoll { get; set; }
}
