using Wellavik.Remote.Motor;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Speicher, Adressen, CSV, Sitzungscodes und Downloadziel.</summary>
public sealed class SpeicherTests
{
    [Fact]
    public void SpeicherLesenZurueckWasGesetztWurde()
    {
        string o = Programm.TempOrdner();
        new Sitzungsspeicher(o).Setze(new Sitzungsprofil
        {
            Name = "Web", Protokoll = Protokoll.Ftp, Host = "f.example", Port = 2121,
            Uebertragung = new() { Modus = "Text" }, Ortsprofile = { new("p", "/l", "/e") },
        });
        Sitzungsprofil web = new Sitzungsspeicher(o).Finde("web")!;
        Assert.Equal((Protokoll.Ftp, "f.example", 2121, "Text"), (web.Protokoll, web.Host, web.Port, web.Uebertragung.Modus));
        Assert.Equal(new Ortsprofil("p", "/l", "/e"), Assert.Single(web.Ortsprofile));
        Assert.Contains("\"Ftp\"", File.ReadAllText(Path.Combine(o, "sitzungen.json")));

        ArbeitsbereichReiter reiter = new("Web", "Dateien", "/l", null);
        new Arbeitsbereichspeicher(o).Setze(new Arbeitsbereich("Tag", [reiter]));
        Assert.Equal(reiter, Assert.Single(new Arbeitsbereichspeicher(o).Finde("tag")!.Reiter));

        Assert.Equal(["Binär", "Text", "Web-Upload"], new Vorlagenspeicher(o).Vorlagen.Select(v => v.Name).ToArray());
        // Ein Name mit Leerraum ersetzt die gleichnamige Vorlage, statt eine zweite anzulegen.
        new Vorlagenspeicher(o).Setze(new(" Text", new() { Modus = "Binaer", OhneRueckfrage = true }));
        Vorlagenspeicher vorlagen = new(o);
        Assert.Equal(3, vorlagen.Vorlagen.Count);
        Assert.Equal(new Uebertragungsvorgaben { Modus = "Binaer" }, vorlagen.Finde("Text")!.Vorgaben);

        File.WriteAllText(Path.Combine(o, "sitzungen.json"), "{kaputt");
        Assert.Empty(new Sitzungsspeicher(o).Sitzungen);
        Assert.True(File.Exists(Path.Combine(o, "sitzungen.json.defekt")));
    }

    [Theory]
    [InlineData("sftp://anna:pa%3Ass@host:2222/var/www", "pa:ss", "sftp://anna@host:2222/var/www")]
    [InlineData("ftpes://[::1]:21/pub", null, "ftpes://[::1]/pub")]
    [InlineData("https://dav.example/ordner", null, "davs://dav.example/ordner")]
    [InlineData("serial:///dev/ttyS0", null, "serial:///dev/ttyS0")]
    [InlineData("s3http://h:9000/b", null, "s3http://h:9000/b")]
    [InlineData("h.example", null, "sftp://h.example")]
    public void AdresseGelesenUndGeschrieben(string adresse, string? kennwort, string geschrieben)
    {
        Sitzungsprofil profil = Sitzungsprofil.AusAdresse(adresse, out string? gelesen);
        Assert.Equal(kennwort, gelesen);
        Assert.Equal(geschrieben, profil.AlsAdresse());
    }

    [Theory]
    [InlineData("gopher://h")]
    [InlineData("sftp://h:99999")]
    [InlineData("sftp://[::1")]
    public void FalscheAdresse(string adresse) =>
        Assert.Throws<FormatException>(() => Sitzungsprofil.AusAdresse(adresse, out _));

    [Fact]
    public void CsvExport()
    {
        Sitzungsprofil p = new() { Name = "=Summe", Protokoll = Protokoll.Ftp, Host = "f.example", Benutzer = "bob", Notiz = "a,b \"c\"" };
        const string kopf = "Title,Protokoll,Host,Port,Username,Password,KeyFile,URL,Notes\r\n";
        Assert.Equal(kopf + "'=Summe,FTP,f.example,21,bob,geheim,,ftp://bob@f.example,\"a,b \"\"c\"\"\"\r\n",
            Exportliste.AlsCsv([p], _ => "geheim"));
        Assert.DoesNotContain("geheim", Exportliste.AlsCsv([p], _ => "geheim", mitKennwort: false));
    }

    [Fact]
    public void Sitzungscodes()
    {
        Sitzungsprofil p = new()
        {
            Name = "Web", Host = "h.example", Port = 2222, Benutzer = "anna", Hostschluessel = "SHA256:abc", EntfernterOrdner = "/srv/",
        };
        Sitzungscodes c = Sitzungscode.Erzeuge(p);
        Assert.Equal("sftp://anna;fingerprint=SHA256%3Aabc;x-name=Web@h.example:2222/srv/", c.Adresse);
        Sitzungsprofil zurueck = Sitzungsprofil.AusAdresse(c.Adresse, out _);
        Assert.Equal(("Web", "SHA256:abc"), (zurueck.Name, zurueck.Hostschluessel));
        Assert.Contains("open \"sftp://anna@h.example:2222/srv/\" -hostkey=\"SHA256:abc\"\r\n", c.Skript);
        Assert.Equal("kremote ssh -p 2222 -l anna -o HostKey=SHA256:abc h.example", c.Ssh);
        Assert.Equal("kremote scp -P 2222 -hostkey SHA256:abc datei.txt anna@h.example:/srv/", c.Scp);
        // Ein Fingerabdruck mit Leerzeichen bleibt ein Argument.
        p.Hostschluessel = "ssh-ed25519 255 SHA256:abc";
        c = Sitzungscode.Erzeuge(p);
        Assert.Equal("kremote ssh -p 2222 -l anna -o HostKey='ssh-ed25519 255 SHA256:abc' h.example", c.Ssh);
        Assert.StartsWith("kremote scp -P 2222 -hostkey 'ssh-ed25519 255 SHA256:abc' datei.txt", c.Scp);
    }

    [Fact]
    public void DownloadzielMerktNurVollePfade()
    {
        string o = Programm.TempOrdner(), ziel = Programm.TempOrdner();
        Downloadziel d = new(o);
        d.Merke(ziel);
        d.Merke("relativ");
        Assert.Equal(ziel, new Downloadziel(o).Ordner());
    }
}
