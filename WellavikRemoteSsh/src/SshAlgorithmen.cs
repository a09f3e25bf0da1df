namespace Wellavik.Remote.Ssh;

/// <summary>Die Hostschlüssel-Algorithmen und was zu ihnen gehört.</summary>
public static class SshAlgorithmen
{
    private const string Zert = "-cert-v01@openssh.com";

    /// <summary>Die Hostschlüssel-Algorithmen in der bevorzugten Reihenfolge.</summary>
    public static IReadOnlyList<string> HostSchluessel { get; } =
    [
        "ssh-ed25519-cert-v01@openssh.com",
        "ecdsa-sha2-nistp256-cert-v01@openssh.com",
        "ecdsa-sha2-nistp384-cert-v01@openssh.com",
        "ecdsa-sha2-nistp521-cert-v01@openssh.com",
        "rsa-sha2-512-cert-v01@openssh.com",
        "rsa-sha2-256-cert-v01@openssh.com",
        "ssh-ed25519",
        "ecdsa-sha2-nistp256",
        "ecdsa-sha2-nistp384",
        "ecdsa-sha2-nistp521",
        "rsa-sha2-512",
        "rsa-sha2-256",
    ];

    /// <summary>Ältere Hostschlüssel-Algorithmen mit SHA-1, nur auf Verlangen.</summary>
    public static IReadOnlyList<string> HostSchluesselAltlasten { get; } =
    [
        "ssh-rsa-cert-v01@openssh.com",
        "ssh-rsa",
    ];

    /// <summary>Der Schlüsseltyp, den ein Server zu dem Algorithmus zeigen muss.</summary>
    public static string TypZu(string algorithmus) => algorithmus switch
    {
        "rsa-sha2-256" or "rsa-sha2-512" => "ssh-rsa",
        "rsa-sha2-256" + Zert or "rsa-sha2-512" + Zert => "ssh-rsa" + Zert,
        _ => algorithmus,
    };

    /// <summary>
    /// Der Signaturname, den die Signatur des Servers über den Schlüsseltausch tragen muss;
    /// bei einem Zertifikat der des zertifizierten Schlüssels.
    /// </summary>
    public static string? SignaturZu(string algorithmus) =>
        algorithmus.EndsWith(Zert, StringComparison.Ordinal) ? algorithmus[..^Zert.Length] : algorithmus;
}
