using Wellavik.Remote.Motor;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Downloadmarken und die Suche nach Konfigurationsdateien.</summary>
public sealed class RechnerTests
{
    [Fact]
    public void EntsperrungHatUnterLinuxNichtsZuTun()
    {
        string o = Programm.TempOrdner(), datei = Path.Combine(o, "geladen");
        File.WriteAllText(datei, "");
        Assert.False(Entsperrung.Moeglich);
        Assert.False(Entsperrung.IstMarkiert(datei));
        Assert.Equal((0, 0), Entsperrung.Entsperre(o));
    }

    [Fact]
    public async Task ImportsucheFindetDieKandidaten()
    {
        string heim = Programm.TempOrdner();
        string[] kandidaten = [".ssh/config", ".config/ablage/sitemanager.xml"];
        foreach (string pfad in kandidaten.Concat(["node_modules/.ssh/config", "notizen/config", ".ssh/known_hosts"]))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(heim, pfad))!);
            File.WriteAllText(Path.Combine(heim, pfad), "");
        }
        var (funde, abgelaufen) = await Importsuche.SucheAsync([heim], TimeSpan.FromSeconds(20), null, default);
        Assert.False(abgelaufen);
        Assert.Equal(kandidaten.Select(k => Path.Combine(heim, k)).Order(), funde.Order());
    }
}
