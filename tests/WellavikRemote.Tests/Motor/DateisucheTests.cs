using Wellavik.Remote.Motor;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Dateien mit Masken finden.</summary>
public sealed class DateisucheTests
{
    [Theory]
    [InlineData("*.txt", 9, "a.txt c.txt d.txt e.txt")]
    [InlineData("*.txt|alt/*", 9, "a.txt c.txt d.txt")]
    [InlineData("unter/*.txt", 9, "c.txt d.txt")]
    [InlineData("tief/;unter/", 9, "tief unter")]
    [InlineData(">1K", 9, "b.log")]
    [InlineData("*.txt<7D", 9, "e.txt")]
    [InlineData("*.txt", 1, "a.txt")]
    public async Task Suche_mit_Masken(string maske, int hoechstens, string erwartet)
    {
        using Probeordner ordner = new();
        // a.txt is at the top, c.txt is one level down, d.txt and e.txt are two levels down, and
        // e.txt sits under alt. b.log has 2000 bytes, more than 1K = 1024.
        ordner["a.txt"] = ordner["unter/c.txt"] = ordner["unter/tief/d.txt"] = ordner["alt/e.txt"] = "-";
        ordner["b.log"] = new string('b', 2000);
        // e.txt is 30 days old, so the "<7D" case finds only it.
        File.SetLastWriteTimeUtc(ordner.Weg("alt/e.txt"), DateTime.UtcNow.AddDays(-30));
        List<string> treffer = [];
        await foreach (Suchtreffer t in Dateisuche.SucheAsync(
            LokalesDateisystem.Instanz, ordner.Pfad, Dateimaske.Lies(maske), hoechstens, null, default))
            treffer.Add(t.Eintrag.Name);
        // Die Suche geht Ebene für Ebene: der erste Treffer liegt ganz oben.
        Assert.Equal(erwartet, string.Join(" ", treffer.Order(StringComparer.Ordinal)));
    }

    /// <summary>
    /// Per row: "*.*" matches a name without a dot, case is ignored, quotes protect ';', and
    /// folders pass name masks. 2048 bytes lies within 2K to 3K (2048 to 3072), while 4096 does
    /// not.
    /// </summary>
    [Theory]
    [InlineData("*.*", "LIESMICH", false, 0, 0, true)]
    [InlineData("*.TXT", "x.txt", false, 0, 0, true)]
    [InlineData("\"a;b\"*", "a;b.txt", false, 0, 0, true)]
    [InlineData("[a-c]?.log;[!x]*", "b1.log", false, 0, 0, true)]
    [InlineData("[!a-c]*", "abc", false, 0, 0, false)]
    [InlineData("*|x*", "xa", false, 0, 0, false)]
    [InlineData("*.txt", "ordner", true, 0, 0, true)]
    [InlineData("*>=2K<=3K", "f", false, 2048, 0, true)]
    [InlineData("*>=2K<=3K", "f", false, 4096, 0, false)]
    [InlineData("*>1D", "f", false, 0, 2, false)]
    [InlineData("*>=heute", "f", false, 0, 0, true)]
    public void Maskenregeln(string maske, string name, bool istOrdner, long groesse, int alterTage, bool erwartet)
    {
        DateTimeOffset jetzt = DateTimeOffset.Now;
        Assert.Equal(erwartet, Dateimaske.Lies(maske).Passt(name, name, istOrdner, groesse, jetzt.AddDays(-alterTage), jetzt));
    }

    /// <summary>
    /// These are invalid: two '|' separators, a comparison without a value, and the unknown unit Q.
    /// </summary>
    [Theory]
    [InlineData("a|b|c")]
    [InlineData("*<")]
    [InlineData("*>5Q")]
    public void Falsche_Masken(string maske) => Assert.Throws<FormatException>(() => Dateimaske.Lies(maske));
}
