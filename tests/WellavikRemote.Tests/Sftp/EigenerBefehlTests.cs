using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Sftp;

/// <summary>Eigene Befehle zusammensetzen und über SSH ausführen.</summary>
public sealed class EigenerBefehlTests
{
    [Theory]
    [InlineData("cat ! !!", "cat 'a b' !|cat 'it'\\''s' !")]
    [InlineData("tar cf x.tar !&", "tar cf x.tar 'a b' 'it'\\''s'")]
    [InlineData("ls !/ !@ !U", "ls '/srv/x y' host ich")]
    public void Erzeuge_setzt_jeden_Platzhalter(string vorlage, string erwartet)
    {
        Assert.Equal(erwartet, string.Join("|", EigenerBefehl.Erzeuge(vorlage, ["a b", "it's"], "/srv/x y", "host", "ich")));
    }

    [Fact]
    public async Task FuehreAusAsync_mit_Ausgabe_Fehlern_Status_und_Obergrenze()
    {
        Assert.Throws<ArgumentException>(() => EigenerBefehl.Erzeuge("rm !", [], "/", "", ""));
        using Sshd sshd = Sshd.Starte();
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(sshd.Optionen());
        Assert.Equal(("/tmp\n", "falsch\n", 3), await EigenerBefehl.FuehreAusAsync(verbindung, "/tmp", "pwd; echo falsch >&2; exit 3", default));
        var (ausgabe, _, exit) = await EigenerBefehl.FuehreAusAsync(verbindung, "/", "head -c 5000000 /dev/zero", default);
        Assert.Equal((EigenerBefehl.MaxAusgabe, 0), (ausgabe.Length, exit));
    }
}
