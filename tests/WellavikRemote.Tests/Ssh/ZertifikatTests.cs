using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>OpenSSH-Zertifikate von <c>ssh-keygen -s</c>: angehängt, geprüft und zur Anmeldung an sshd.</summary>
public sealed class ZertifikatTests : IDisposable
{
    private readonly string _ordner = Programm.TempOrdner();
    private readonly string _ca;

    /// <summary>
    /// Each test instance gets its own CA key in its own folder.
    /// </summary>
    public ZertifikatTests() => _ca = SchluesselTests.Keygen(_ordner, "ed25519");

    public void Dispose() => Directory.Delete(_ordner, recursive: true);

    /// <summary>Ein Schlüssel mit Zertifikat der CA; <paramref name="optionen"/> gehen an <c>ssh-keygen -s</c>.</summary>
    private string Bescheinigt(string art, string optionen)
    {
        string datei = SchluesselTests.Keygen(_ordner, art);
        // optionen are split on single spaces. -I sets the identity that Kennung later returns.
        Programm.Lauf("ssh-keygen", ["-q", "-s", _ca, "-I", "kennung", .. optionen.Split(' '), datei + ".pub"]);
        return datei;
    }

    /// <summary>
    /// -V -5m:+1h makes the certificate valid from five minutes ago to one hour ahead, so small
    /// clock differences do not matter.
    /// </summary>
    [Theory]
    [InlineData("ed25519")]
    [InlineData("rsa 2048")]
    public async Task Zertifikat_wird_angehaengt_geprueft_und_meldet_an(string art)
    {
        using PrivaterSchluessel schluessel = Schluesseldatei.LiesDatei(Bescheinigt(art, "-n " + Sshd.Benutzer + " -V -5m:+1h"));
        Zertifikat zertifikat = Assert.IsType<Zertifikat>(schluessel.Oeffentlich);
        Assert.True(zertifikat.IstGueltig(ZertifikatArt.Benutzer, Sshd.Benutzer, DateTimeOffset.UtcNow, out string grund), grund);
        Assert.Equal("kennung", zertifikat.Kennung);

        using Sshd sshd = Sshd.Starte($"TrustedUserCAKeys {_ca}.pub");
        SshClientOptionen optionen = sshd.Optionen();
        // Without a password, only the certified key can log in.
        optionen.Kennwort = null;
        optionen.Schluessel = [schluessel];
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
        Assert.Equal("ok\n", await AnmeldungTests.FuehreAusAsync(verbindung, "echo ok"));
    }

    /// <summary>
    /// Each case names text the rejection reason must contain: a window in the past, a window in
    /// the future, another principal, a host certificate (-h), and a broken signature.
    /// </summary>
    [Theory]
    [InlineData("-n wellavik -V 20200101:20200102", "abgelaufen")]
    [InlineData("-n wellavik -V +1d:+2d", "noch nicht")]
    [InlineData("-n jemand", "wellavik")]
    [InlineData("-n wellavik -h", "Host")]
    [InlineData("-n wellavik", "Signatur")]
    public void Ungueltiges_Zertifikat_wird_abgelehnt(string optionen, string erwartet)
    {
        string datei = Bescheinigt("ecdsa 256", optionen);
        Zertifikat zertifikat = (Zertifikat)Schluesseldatei.LiesDatei(datei).Oeffentlich;
        if (erwartet == "Signatur")
        {
            byte[] blob = zertifikat.Blob.ToArray();
            // The signature is the last field of the blob, so flipping the last bit breaks only
            // the signature.
            blob[^1] ^= 1;
            zertifikat = (Zertifikat)OeffentlicherSchluessel.Lies(blob);
        }
        Assert.False(zertifikat.IstGueltig(ZertifikatArt.Benutzer, Sshd.Benutzer, DateTimeOffset.UtcNow, out string grund));
        Assert.Contains(erwartet, grund);
    }
}
