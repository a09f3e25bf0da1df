using System.Text;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Die Kennwörter der Sitzungen im Schlüsselbund des Systems, abgelegt unter
/// <see cref="Sitzungsprofil.KennwortSchluessel"/>: unter Linux im Secret Service, unter macOS
/// im Schlüsselbund; anderswo gibt es keinen (<see cref="PlatformNotSupportedException"/>).
/// </summary>
public static class Kennwortspeicher
{
    /// <summary>Der Dienst, unter dem die Einträge stehen; das Konto ist der Kennwortschlüssel.</summary>
    private const string Dienst = "Wellavik.Remote";

    /// <summary>Liest das Kennwort der Sitzung; <see langword="null"/>, wenn keines abgelegt ist.</summary>
    public static async Task<string?> LiesAsync(Sitzungsprofil profil, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(profil);
        byte[]? daten;
        if (OperatingSystem.IsMacOS())
        {
            daten = Schluesselbund.Hole(Dienst, profil.KennwortSchluessel);
        }
        else
        {
            await using SecretService dienst = await VerbindeAsync(abbruch).ConfigureAwait(false);
            daten = await dienst.HoleAsync(Felder(profil), abbruch).ConfigureAwait(false);
        }
        return daten is null ? null : Encoding.UTF8.GetString(daten);
    }

    /// <summary>Legt das Kennwort der Sitzung ab und ersetzt ein vorhandenes.</summary>
    public static async Task SpeichereAsync(Sitzungsprofil profil, string kennwort, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(profil);
        ArgumentNullException.ThrowIfNull(kennwort);
        byte[] daten = Encoding.UTF8.GetBytes(kennwort);
        if (OperatingSystem.IsMacOS())
        {
            Schluesselbund.Setze(Dienst, profil.KennwortSchluessel, daten);
            return;
        }
        await using SecretService dienst = await VerbindeAsync(abbruch).ConfigureAwait(false);
        await dienst.SetzeAsync($"{Dienst}: {profil.KennwortSchluessel}", Felder(profil), daten, abbruch)
            .ConfigureAwait(false);
    }

    /// <summary>Entfernt das Kennwort der Sitzung; ein fehlendes ist kein Fehler.</summary>
    public static async Task EntferneAsync(Sitzungsprofil profil, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(profil);
        if (OperatingSystem.IsMacOS())
        {
            Schluesselbund.Entferne(Dienst, profil.KennwortSchluessel);
            return;
        }
        await using SecretService dienst = await VerbindeAsync(abbruch).ConfigureAwait(false);
        await dienst.EntferneAsync(Felder(profil), abbruch).ConfigureAwait(false);
    }

    /// <summary>Die Felder, an denen der Secret Service den Eintrag findet.</summary>
    private static Dictionary<string, string> Felder(Sitzungsprofil profil) => new()
    {
        ["service"] = Dienst,
        ["account"] = profil.KennwortSchluessel,
    };

    /// <summary>Der Secret Service am Sitzungsbus; außerhalb von Linux und macOS gibt es keinen Schlüsselbund.</summary>
    private static async Task<SecretService> VerbindeAsync(CancellationToken abbruch)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("Einen Schlüsselbund gibt es nur unter Linux und macOS.");
        }
        return await SecretService.VerbindeAsync(null, abbruch).ConfigureAwait(false)
            ?? throw new KennwortException("Kein D-Bus-Sitzungsbus für den Schlüsselbund erreichbar.");
    }
}
