using System.Security.Cryptography;
using System.Text;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>Schlüsseldateien, erzeugte und öffentliche Schlüssel gegen ssh-keygen, openssl und puttygen.</summary>
public sealed class SchluesselTests : IDisposable
{
    internal const string Pw = "Geheim 16";
    private static readonly string[] Arten = ["ed25519", "ecdsa 256", "ecdsa 384", "ecdsa 521", "rsa 2048"];
    private readonly string _ordner = Programm.TempOrdner();

    public void Dispose() => Directory.Delete(_ordner, recursive: true);

    /// <summary>Ein Schlüssel von ssh-keygen; <paramref name="art"/> ist Typ und wahlweise Bits.</summary>
    internal static string Keygen(string ordner, string art, string passphrase = "", string zusatz = "")
    {
        string datei = Path.Combine(ordner, "k" + Guid.NewGuid().ToString("N")[..8]);
        string[] typ = art.Split(' ');
        Programm.Lauf("ssh-keygen", ["-q", "-t", typ[0], .. typ.Length > 1 ? ["-b", typ[1]] : Array.Empty<string>(),
            "-N", passphrase, "-a", "4", .. zusatz.Split(' ', StringSplitOptions.RemoveEmptyEntries), "-f", datei]);
        return datei;
    }

    /// <summary>Die ersten beiden Felder einer Zeile: Typ und Base64.</summary>
    internal static string Kern(string zeile) => string.Join(' ', zeile.Trim().Split(' ').Take(2));

    /// <summary>Prüft eine Signatur von <c>ssh-keygen -Y sign</c> nach PROTOCOL.sshsig mit dem Schlüssel.</summary>
    internal static bool PruefeSshSig(OeffentlicherSchluessel schluessel, string armor, byte[] nachricht, string bereich)
    {
        byte[] sig = Convert.FromBase64String(string.Concat(armor.Split('\n').Where(z => !z.StartsWith("-----"))));
        SshLeser leser = new(sig);
        Assert.Equal("SSHSIG"u8.ToArray(), leser.Roh(6).ToArray());
        leser.Zahl32();
        Assert.True(OeffentlicherSchluessel.Lies(leser.Text()).IstGleich(schluessel));
        Assert.Equal(bereich, leser.TextAscii());
        leser.Text();
        string hash = leser.TextAscii();
        byte[] signatur = leser.Text().ToArray();
        SshSchreiber daten = new();
        daten.Roh("SSHSIG"u8);
        daten.Text(bereich);
        daten.Text("");
        daten.Text(hash);
        daten.Text(hash == "sha256" ? SHA256.HashData(nachricht) : SHA512.HashData(nachricht));
        return schluessel.PruefeSignatur(daten.Inhalt, signatur);
    }

    public static TheoryData<string, string, string> KeygenDateien()
    {
        TheoryData<string, string, string> daten = [];
        (string, string)[] formen = [("", ""), ("", Pw), ("-Z aes256-gcm@openssh.com", Pw), ("-Z aes128-cbc", Pw),
            ("-m PEM", ""), ("-m PEM", Pw), ("-m PKCS8", ""), ("-m PKCS8", Pw)];
        foreach (string art in Arten)
            foreach (var (zusatz, pw) in formen.Where(f => art != "ed25519" || !f.Item1.StartsWith("-m")))
                daten.Add(art, zusatz, pw);
        return daten;
    }

    [Theory]
    [MemberData(nameof(KeygenDateien))]
    public void Liest_was_ssh_keygen_schreibt(string art, string zusatz, string pw)
    {
        string datei = Keygen(_ordner, art, pw, zusatz);
        string text = File.ReadAllText(datei);
        Assert.Equal(pw.Length > 0, Schluesseldatei.IstVerschluesselt(text));
        using PrivaterSchluessel schluessel = Schluesseldatei.LiesDatei(datei, pw.Length > 0 ? pw : null);
        Assert.Equal(Kern(File.ReadAllText(datei + ".pub")), schluessel.Oeffentlich.AlsOpenSshZeile());
        if (pw.Length > 0)
        {
            Assert.Throws<KennwortException>(() => Schluesseldatei.Lies(text));
            Assert.Throws<KennwortException>(() => Schluesseldatei.Lies(text, "falsch"));
        }
    }

    [Theory]
    [InlineData("ED25519", "")]
    [InlineData("EC -pkeyopt ec_paramgen_curve:P-384", "-des3")]
    [InlineData("RSA -pkeyopt rsa_keygen_bits:2048", "-aes256")]
    public void Liest_PBES2_und_DEK_Info_von_openssl(string algorithmus, string traditionell)
    {
        string klar = Programm.Lauf("openssl", ["genpkey", "-algorithm", .. algorithmus.Split(' ')]);
        string datei = Path.Combine(_ordner, "klar.pem");
        File.WriteAllText(datei, klar);
        OeffentlicherSchluessel erwartet = Schluesseldatei.Lies(klar).Oeffentlich;
        List<string> texte = [Programm.Lauf("openssl", "pkey", "-in", datei, "-aes-256-cbc", "-passout", "pass:" + Pw)];
        if (traditionell.Length > 0)
            texte.Add(Programm.Lauf("openssl", "pkey", "-in", datei, "-traditional", traditionell, "-passout", "pass:" + Pw));
        foreach (string text in texte)
        {
            Assert.True(Schluesseldatei.IstVerschluesselt(text));
            Assert.True(Schluesseldatei.Lies(text, Pw).Oeffentlich.IstGleich(erwartet));
            Assert.Throws<KennwortException>(() => Schluesseldatei.Lies(text, "falsch"));
        }
    }

    [Theory]
    [InlineData("ed25519", "version=2")]
    [InlineData("ecdsa 384", "kdf=argon2id,passes=2")]
    [InlineData("rsa 2048", "kdf=argon2i,passes=2")]
    [InlineData("ecdsa 521", "kdf=argon2d,passes=2")]
    public void Liest_was_puttygen_schreibt(string art, string parameter)
    {
        string datei = Keygen(_ordner, art);
        File.WriteAllText(datei + ".pw", Pw);
        Programm.Lauf("puttygen", datei, "-O", "private", "-o", datei + ".ppk", "--new-passphrase", datei + ".pw", "--ppk-param", parameter);
        string text = File.ReadAllText(datei + ".ppk");
        Assert.True(Schluesseldatei.IstVerschluesselt(text));
        using PrivaterSchluessel schluessel = Schluesseldatei.Lies(text, Pw);
        Assert.Equal(Kern(File.ReadAllText(datei + ".pub")), schluessel.Oeffentlich.AlsOpenSshZeile());
        Assert.Throws<KennwortException>(() => Schluesseldatei.Lies(text, "falsch"));
    }

    [Theory]
    [InlineData(SchluesselArt.Ed25519)]
    [InlineData(SchluesselArt.EcdsaP256)]
    [InlineData(SchluesselArt.EcdsaP384)]
    [InlineData(SchluesselArt.EcdsaP521)]
    [InlineData(SchluesselArt.Rsa)]
    public async Task Erzeugt_schreibt_und_meldet_sich_an(SchluesselArt art)
    {
        using PrivaterSchluessel schluessel = PrivaterSchluessel.Erzeuge(art, kommentar: "neu");
        string zeile = schluessel.Oeffentlich.AlsOpenSshZeile();
        string datei = Path.Combine(_ordner, "neu");
        File.WriteAllText(datei + ".pw", Pw);

        File.WriteAllText(datei, Schluesseldatei.Schreibe(schluessel, SchluesselFormat.OpenSsh, Pw, 4));
        File.SetUnixFileMode(datei, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Assert.Equal(zeile, Kern(Programm.Lauf("ssh-keygen", "-y", "-P", Pw, "-f", datei)));

        string pkcs8Pw = art == SchluesselArt.Ed25519 ? "" : Pw;
        File.WriteAllText(datei, Schluesseldatei.Schreibe(schluessel, SchluesselFormat.Pkcs8, pkcs8Pw));
        string klar = Programm.Lauf("openssl", "pkey", "-in", datei, "-passin", "pass:" + pkcs8Pw);
        Assert.Equal(zeile, Schluesseldatei.Lies(klar).Oeffentlich.AlsOpenSshZeile());

        foreach (SchluesselFormat format in new[] { SchluesselFormat.PpkV2, SchluesselFormat.PpkV3 })
        {
            File.WriteAllText(datei, Schluesseldatei.Schreibe(schluessel, format, Pw));
            Assert.Equal(zeile, Kern(Programm.Lauf("puttygen", datei, "--old-passphrase", datei + ".pw", "-O", "public-openssh", "-o", "/dev/stdout")));
            Assert.Equal(zeile, Schluesseldatei.Lies(File.ReadAllText(datei), Pw).Oeffentlich.AlsOpenSshZeile());
        }

        using Sshd sshd = Sshd.Starte();
        sshd.Erlaube(schluessel.Oeffentlich);
        SshClientOptionen optionen = sshd.Optionen();
        optionen.Kennwort = null;
        optionen.Schluessel = [schluessel];
        await using SshVerbindung verbindung = await HinterLizenz.VerbindeAsync(optionen);
        Assert.Equal("ok\n", await AnmeldungTests.FuehreAusAsync(verbindung, "echo ok"));
    }

    [Theory]
    [InlineData("ed25519")]
    [InlineData("ecdsa 384")]
    [InlineData("ecdsa 521")]
    [InlineData("rsa 2048")]
    public void Oeffentliche_Zeile_Fingerabdruecke_und_Signatur_von_ssh_keygen(string art)
    {
        string datei = Keygen(_ordner, art);
        string pub = File.ReadAllText(datei + ".pub").Trim();
        OeffentlicherSchluessel schluessel = OeffentlicherSchluessel.LiesOpenSshZeile(pub, out string kommentar);
        Assert.Equal(pub, schluessel.AlsOpenSshZeile(kommentar));
        Assert.Contains(" " + schluessel.FingerabdruckSha256 + " ", Programm.Lauf("ssh-keygen", "-l", "-E", "sha256", "-f", datei + ".pub"));
        Assert.Contains(" " + schluessel.FingerabdruckMd5 + " ", Programm.Lauf("ssh-keygen", "-l", "-E", "md5", "-f", datei + ".pub"));

        byte[] nachricht = Encoding.UTF8.GetBytes("Nachricht " + art);
        string signatur = Programm.LaufMit("ssh-keygen", ["-Y", "sign", "-f", datei, "-n", "file"], Encoding.UTF8.GetString(nachricht), 0);
        Assert.True(PruefeSshSig(schluessel, signatur, nachricht, "file"));
        Assert.False(PruefeSshSig(schluessel, signatur, [.. nachricht, 0], "file"));
    }

    [Fact]
    public void Beschaedigte_und_unbekannte_Dateien()
    {
        string openSsh = File.ReadAllText(Keygen(_ordner, "ed25519"));
        string[] zeilen = openSsh.Split('\n');
        string gekuerzt = string.Join('\n', zeilen.Take(3).Concat(zeilen.TakeLast(2)));
        using PrivaterSchluessel schluessel = PrivaterSchluessel.Erzeuge(SchluesselArt.Ed25519);
        string ppk = Schluesseldatei.Schreibe(schluessel, SchluesselFormat.PpkV3);
        string veraendert = ppk.Replace("Comment: ", "Comment: x");
        foreach (string text in new[] { gekuerzt, veraendert, "-----BEGIN DSA PRIVATE KEY-----\nAAAA\n-----END DSA PRIVATE KEY-----\n", "ssh-ed25519 AAAA" })
            Assert.Throws<ProtokollException>(() => Schluesseldatei.Lies(text));
        string falscherTyp = "ssh-rsa " + Convert.ToBase64String(schluessel.Oeffentlich.Blob);
        Assert.Throws<ProtokollException>(() => OeffentlicherSchluessel.LiesOpenSshZeile(falscherTyp, out _));
    }
}
