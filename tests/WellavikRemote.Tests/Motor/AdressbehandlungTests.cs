using Wellavik.Remote.Motor;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Standardprogramm der Netzadressen unter Linux, in einem temporären HOME.</summary>
[Collection("Umgebung")]
public sealed class AdressbehandlungTests
{
    [Fact]
    public void EintragenUndAustragen()
    {
        string heim = Programm.TempOrdner();
        // XDG_CURRENT_DESKTOP is unset so the desktop of the surrounding session cannot change how
        // xdg-mime answers.
        using var _ = new Umgebung(("HOME", heim), ("XDG_DATA_HOME", Path.Combine(heim, "daten")),
            ("XDG_CONFIG_HOME", Path.Combine(heim, "konf")), ("XDG_CURRENT_DESKTOP", null));
        // The space and the '$' in the path test the escaping of the Exec line, which
        // desktop-file-validate then checks.
        Assert.Empty(Adressbehandlung.Eintragen("/opt/wellavik remote/$start"));
        string datei = Path.Combine(heim, "daten", "applications", Adressbehandlung.DesktopName);
        Programm.Lauf("desktop-file-validate", datei);
        foreach (string schema in Adressbehandlung.Schemata)
            Assert.Equal(Adressbehandlung.DesktopName, Programm.Lauf("xdg-mime", "query", "default", "x-scheme-handler/" + schema).Trim());

        Adressbehandlung.Austragen();
        Assert.False(File.Exists(datei));
        // After Austragen, xdg-mime prints nothing for the scheme.
        Assert.Equal("", Programm.Lauf("xdg-mime", "query", "default", "x-scheme-handler/sftp").Trim());
    }
}
