using Wellavik.Remote.Motor;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Eine entfernte Datei im Editor bearbeiten.</summary>
public sealed class BearbeitungTests
{
    [Fact]
    public async Task Editor_haengt_an_und_die_Datei_geht_einmal_hoch()
    {
        using Probeordner entfernt = new();
        entfernt["notiz.txt"] = "eins\n";
        Bearbeitung bearbeitung = await Bearbeitung.StarteAsync(
            LokalesDateisystem.Instanz, entfernt.Weg("notiz.txt"), "echo x >>", default);
        await using (bearbeitung)
        {
            await Probeordner.WarteAsync(() => bearbeitung.Hochgeladen == 1);
            // The 700 ms wait gives a second, unwanted upload time to show up before the count is
            // checked again.
            await Task.Delay(700);
            Assert.Equal(1, bearbeitung.Hochgeladen);
            Assert.Equal("eins\nx\n", entfernt["notiz.txt"]);
        }
        // Disposing the Bearbeitung removes the folder of the local copy.
        Assert.False(Directory.Exists(Path.GetDirectoryName(bearbeitung.LokalerPfad)));
    }
}
