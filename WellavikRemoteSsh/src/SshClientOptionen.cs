using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

    /// <summary>Optionen eines SSH-Clients.</summary>
    public sealed class SshClientOptionen
    {
        /// <summary>Ort des SSH-Agenten.</summary>
        public string? AgentOrt { get; set; }
        public string Host { get; set; } = "";
        /// <summary>
        /// The standard secure-shell port.
        /// </summary>
        public int Port { get; set; } = 22;
        public string Benutzer { get; set; } = "";
        /// <summary>Eigene Schlüssel.</summary>
        public IReadOnlyList<ISigner> Schluessel { get; set; } = [];
        /// <summary>Den SSH-Agenten fragen.</summary>
        public bool AgentVerwenden { get; set; } = true;
        /// <summary>Verfahren, die der Client bietet, in der bevorzugten Reihenfolge.</summary>
        public IReadOnlyList<string> Anmeldeverfahren { get; set; } = ["gssapi-with-mic", "publickey",
            "keyboard-interactive", "password"];
        /// <summary>Dateien mit bekannten Hostschlüsseln (known_hosts).</summary>
        public IReadOnlyList<string> BekannteHostsDateien { get; set; } = [];
        /// <summary>
        /// Receives the attempt number starting at 1; returning null cancels the sign-in.
        /// </summary>
        public Func<int, CancellationToken, ValueTask<string?>>? Kennwort {get;set;}
        /// <summary>
        /// Called when the server demands a new password; returning null, or leaving this unset,
        /// ends the sign-in.
        /// </summary>
        public Func<KennwortWechsel, CancellationToken, ValueTask<string?>>? NeuesKennwort { get; set; }
        /// <summary>
        /// Must return one answer per question in order; null cancels the sign-in.
        /// </summary>
        public Func<TastaturAbfrage, CancellationToken, ValueTask<string[]?>>? Tastatur { get; set; }
        /// <summary>
        /// Receives server banners with control characters replaced except tab and line breaks.
        /// </summary>
        public Action<string>? Banner { get; set; }
        /// <summary>
        /// Anmeldung mit Kerberos über GSSAPI (RFC 4462).
        /// </summary>
        public bool Gssapi { get; set; }
        public bool HostsHashen { get; set; }
        public Func<HostStatus, HostschluesselPruefung, CancellationToken, ValueTask<HostEntscheid>>? HostFragen {get;set;}
        /// <summary>Der erwartete Hostschlüssel-Fingerabdruck.</summary>
        public string? ErwarteterFingerabdruck { get; set; }
        /// <summary>Proxy für den Verbindungsaufbau; <c>null</c> verbindet direkt.</summary>
        public ProxyOptionen? Proxy { get; set; }
        /// <summary>Optionen des Sprunghosts; <c>null</c> verbindet direkt.</summary>
        public SshClientOptionen? Sprunghost { get; set; }
        /// <summary>Die Verbindungsoptionen.</summary>
        public VerbindungsOptionen Verbindung { get; set; } = new VerbindungsOptionen();
        /// <summary>Die Optionen der Transportschicht.</summary>
        public SshTransportOptionen Transport { get; set; } = new SshTransportOptionen();
        /// <summary>Höchstdauer für den Verbindungsaufbau.</summary>
        public TimeSpan Zeitlimit { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>Protokollmeldungen.</summary>
        public Action<string>? Protokoll { get; set; }
    }
