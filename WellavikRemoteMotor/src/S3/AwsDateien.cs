namespace Wellavik.Remote.S3;

/// <summary>
/// Zugang und Region, wie die AWS-Werkzeuge sie ablegen: ~/.aws/credentials, ~/.aws/config
/// und die Umgebungsvariablen AWS_*.
/// </summary>
public static class AwsDateien
{
    /// <summary>Der Zugang eines Profils; null, wenn keiner eingerichtet ist.</summary>
    /// <param name="profil">Das Profil; ohne es AWS_PROFILE oder „default“.</param>
    /// <param name="datei">Die Datei mit den Schlüsseln; ohne sie AWS_SHARED_CREDENTIALS_FILE
    /// oder ~/.aws/credentials.</param>
    public static S3Zugang? Zugang(string? profil, string? datei)
    {
        // Ohne genanntes Profil gehen die Variablen vor, wie bei den AWS-Werkzeugen.
        if (profil is null && Variable("AWS_ACCESS_KEY_ID") is { } schluessel
            && Variable("AWS_SECRET_ACCESS_KEY") is { } geheimnis)
            return new S3Zugang(schluessel, geheimnis);
        var werte = Abschnitt(datei ?? Variable("AWS_SHARED_CREDENTIALS_FILE") ?? ImHeim("credentials"), Profil(profil));
        return werte.TryGetValue("aws_access_key_id", out var id) && werte.TryGetValue("aws_secret_access_key", out var geheim)
            ? new S3Zugang(id, geheim)
            : null;
    }

    /// <summary>Die Region eines Profils; null, wenn keine eingerichtet ist.</summary>
    /// <param name="profil">Das Profil; ohne es AWS_PROFILE oder „default“.</param>
    /// <param name="datei">Die config-Datei; ohne sie AWS_CONFIG_FILE oder ~/.aws/config.</param>
    public static string? Region(string? profil, string? datei)
    {
        if (profil is null && (Variable("AWS_REGION") ?? Variable("AWS_DEFAULT_REGION")) is { } region)
            return region;
        // In der config-Datei heißt jeder Abschnitt außer „default“ „profile NAME“.
        var name = Profil(profil);
        return Abschnitt(datei ?? Variable("AWS_CONFIG_FILE") ?? ImHeim("config"),
            name == "default" ? name : "profile " + name).GetValueOrDefault("region");
    }

    private static string Profil(string? profil) => profil ?? Variable("AWS_PROFILE") ?? "default";

    private static string? Variable(string name)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } wert ? wert : null;

    private static string ImHeim(string name)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".aws", name);

    /// <summary>Die Einträge eines Abschnitts der INI-Datei; leer ohne Datei oder Abschnitt.</summary>
    private static Dictionary<string, string> Abschnitt(string datei, string name)
    {
        var werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(datei)) return werte;
        string? abschnitt = null;
        foreach (var roh in File.ReadLines(datei))
        {
            var zeile = roh.Trim();
            if (zeile.StartsWith('[') && zeile.EndsWith(']'))
                abschnitt = zeile[1..^1].Trim();
            else if (abschnitt == name && !zeile.StartsWith('#') && !zeile.StartsWith(';')
                && zeile.IndexOf('=') is var gleich and > 0)
                werte[zeile[..gleich].Trim()] = zeile[(gleich + 1)..].Trim();
        }
        return werte;
    }
}
