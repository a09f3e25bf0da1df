using System.Text;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Dateiarbeiten auf dem eigenen Rechner.</summary>
[Collection("Umgebung")]
public sealed class LokalesDateisystemTests
{
    private static readonly LokalesDateisystem Fs = LokalesDateisystem.Instanz;

    private static async Task Schreibe(string pfad, long ab, string text, uint? rechte = null)
    {
        await using Stream s = await Fs.OeffneSchreibenAsync(pfad, ab, rechte, default);
        await s.WriteAsync(Encoding.UTF8.GetBytes(text));
    }

    private static async Task<string> Lies(string pfad, long ab)
    {
        await using Stream s = await Fs.OeffneLesenAsync(pfad, ab, default);
        return await new StreamReader(s).ReadToEndAsync();
    }

    [Fact]
    public async Task DateiOperationen()
    {
        string o = Programm.TempOrdner();
        string a = Path.Combine(o, "a.txt"), b = Path.Combine(o, "b.txt"), unter = Path.Combine(o, "unter");
        Assert.Equal(Faehigkeiten.Fortsetzen | Faehigkeiten.ZeitSetzen | Faehigkeiten.Rechte, Fs.Faehigkeiten);

        // 0b110_000_000 is octal 600, read and write for the owner only.
        await Schreibe(a, 0, "Hallo Welt", 0b110_000_000);
        Assert.Equal("Welt", await Lies(a, 6));
        // Writing "!!" from offset 5 leaves "Hallo!!", so writing from an offset cuts the file
        // there.
        await Schreibe(a, 5, "!!");
        Assert.Equal("Hallo!!", await Lies(a, 0));
        // & 0xFFF keeps the permission, setuid, setgid and sticky bits and drops the file type
        // bits.
        Assert.Equal(0b110_000_000u, (await Fs.InfoAsync(a, default))!.Rechte & 0xFFF);

        await Fs.ErstelleOrdnerAsync(unter, default);
        // Creating a folder that already exists does not throw.
        await Fs.ErstelleOrdnerAsync(unter, default);
        var liste = await Fs.ListeAsync(o, default);
        Assert.Equal(["a.txt:Datei:7", "unter:Ordner:0"], liste.Select(e => $"{e.Name}:{e.Art}:{e.Groesse}").Order());
        Assert.Null(await Fs.InfoAsync(Path.Combine(o, "fehlt"), default));

        await Fs.UmbenenneAsync(a, b, false, default);
        await Schreibe(a, 0, "neu");
        // Without overwrite, renaming onto an existing target throws IOException. With true, the
        // target is replaced.
        await Assert.ThrowsAsync<IOException>(() => Fs.UmbenenneAsync(a, b, false, default));
        await Fs.UmbenenneAsync(a, b, true, default);
        Assert.Equal("neu", await Lies(b, 0));

        DateTimeOffset zeit = new(2020, 5, 6, 7, 8, 9, TimeSpan.Zero);
        await Fs.SetzeZeitAsync(b, zeit, default);
        // 0b110_100_000 is octal 640.
        await Fs.SetzeRechteAsync(b, 0b110_100_000, default);
        Dateieintrag info = (await Fs.InfoAsync(b, default))!;
        Assert.Equal(zeit, info.Geaendert);
        Assert.Equal(0b110_100_000u, info.Rechte & 0xFFF);

        await Fs.LoescheAsync(info, default);
        await Fs.LoescheAsync((await Fs.InfoAsync(unter, default))!, default);
        Assert.Empty(await Fs.ListeAsync(o, default));
    }

    [Fact]
    public void DownloadordnerAusUserDirs()
    {
        string heim = Programm.TempOrdner();
        using var _ = new Umgebung(("HOME", heim), ("XDG_CONFIG_HOME", Path.Combine(heim, "cfg")));
        Directory.CreateDirectory(Path.Combine(heim, "cfg"));
        // $HOME in user-dirs.dirs is expanded to the temporary HOME, which gives heim/Ladeplatz.
        File.WriteAllText(Path.Combine(heim, "cfg", "user-dirs.dirs"), "# x\nXDG_DOWNLOAD_DIR=\"$HOME/Ladeplatz\"\n");
        Directory.CreateDirectory(Path.Combine(heim, "Ladeplatz"));
        Assert.Equal(Path.Combine(heim, "Ladeplatz"), LokalesDateisystem.Downloadordner());
        // Ein fehlender Ordner fällt auf das Benutzerverzeichnis zurück.
        Directory.Delete(Path.Combine(heim, "Ladeplatz"));
        Assert.Equal(heim, LokalesDateisystem.Downloadordner());
    }
}
