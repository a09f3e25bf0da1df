using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;
using Wellavik.Remote.Tests.Motor;

namespace Wellavik.Remote.Tests.Sitzungen;

/// <summary>SSH-Optionen aus einem Sitzungsprofil.</summary>
public sealed class SshOptionenTests
{
    [Fact]
    public async Task Schluesseldatei_mit_Passphrase_Banner_und_Paketprotokoll()
    {
        using Probeordner ordner = new();
        ordner["banner"] = "Willkommen bei Wellavik\n";
        using Sshd sshd = Sshd.Starte("PasswordAuthentication no", "Banner " + ordner.Weg("banner"));
        string datei = ordner.Weg("schluessel");
        Programm.Lauf("ssh-keygen", "-q", "-t", "ed25519", "-N", "richtig", "-f", datei);
        sshd.Erlaube(OeffentlicherSchluessel.LiesOpenSshZeile(File.ReadAllText(datei + ".pub").Trim(), out _));
        Sitzungsprofil profil = new()
        {
            Host = "127.0.0.1", Port = sshd.Port, Benutzer = Sshd.Benutzer, Schluesseldatei = datei, AgentVerwenden = false,
            ProtokollArt = "Pakete", ProtokollDatei = ordner.Weg("log/&H-&P.log"),
        };

        // The first passphrase is wrong and the second is right. So the key file is asked for
        // twice and exactly one "Passphrase falsch." line is logged.
        Skriptdialog dialog = new("falsch", "richtig");
        await (await HinterLizenz.VerbindeAsync(await Sitzung.SshOptionenAsync(profil, dialog, null, null, default))).DisposeAsync();
        Assert.Equal(["Passphrase für Schlüssel schluessel", "Passphrase für Schlüssel schluessel"], dialog.Aufforderungen);
        Assert.Single(dialog.Zeilen, "Passphrase falsch.");
        Assert.Equal("Angemeldet mit publickey.", dialog.Zeilen[^1]);
        Assert.Equal("Willkommen bei Wellavik\n", string.Concat(dialog.Bannertexte));
        Assert.Contains("Verbindung: well", ordner[$"log/127.0.0.1-{sshd.Port}.log"]);

        // Die dritte falsche Passphrase beendet die Anmeldung, eine abgebrochene Abfrage ebenso.
        await Assert.ThrowsAsync<KennwortException>(() => Sitzung.SshOptionenAsync(profil, new Skriptdialog("a", "b", "c"), null, null, default));
        // An empty dialog returns null at the first prompt. That counts as a cancel and gives
        // AnmeldungException, not KennwortException.
        await Assert.ThrowsAsync<AnmeldungException>(() => Sitzung.SshOptionenAsync(profil, new Skriptdialog(), null, null, default));
    }

    [Fact]
    public async Task Altlasten_Neuverschluesselung_Tastatur_und_Sprunghosts()
    {
        Sitzungsprofil profil = new()
        {
            Host = "ziel", SshAltlasten = true, NeuverschluesselnMinuten = 0, NeuverschluesselnMegabyte = 100_000,
            TastaturErlaubt = false, Sprunghost = "erster",
        };
        Sitzungsprofil erster = new() { Host = "h1", Benutzer = "b1", Sprunghost = "b2@h2:2222" };
        Skriptdialog dialog = new("k");
        // The lookup knows only "erster"; every other name yields null.
        SshClientOptionen optionen = await Sitzung.SshOptionenAsync(profil, dialog, null, name => name == "erster" ? erster : null, default);

        SshTransportOptionen vorgabe = new(), t = optionen.Transport;
        Assert.Equal([.. vorgabe.Kex, .. Schluesseltausch.Altlasten], t.Kex);
        Assert.Equal([.. vorgabe.HostSchluessel, .. SshAlgorithmen.HostSchluesselAltlasten], t.HostSchluessel);
        Assert.Equal([.. vorgabe.Chiffren, .. PaketChiffren.ChiffrenAltlasten], t.Chiffren);
        Assert.Equal([.. vorgabe.Macs, .. PaketChiffren.MacsAltlasten], t.Macs);
        // NeuverschluesselnMinuten = 0 turns into TimeSpan.MaxValue, so there is no time-based
        // rekey. The 100_000 MB asked for ends up as 1L << 36 bytes (64 GiB).
        Assert.Equal((TimeSpan.MaxValue, 1L << 36), (t.NeuverschluesselnNachZeit, t.NeuverschluesselnNachBytes));
        // TastaturErlaubt = false removes only keyboard-interactive and keeps the order of the
        // other defaults.
        Assert.Equal([.. new SshClientOptionen().Anmeldeverfahren.Where(v => v != "keyboard-interactive")], optionen.Anmeldeverfahren);

        // Ohne Benutzer gilt der angemeldete, auch in der Kennwortabfrage.
        Assert.Equal("k", await optionen.Kennwort!(1, default));
        Assert.Equal([$"Kennwort für {Environment.UserName}@ziel"], dialog.Aufforderungen);

        // Der Sprunghost kommt aus der Nachschlagefunktion, seiner aus der Adresse, mit den Vorgaben des Profils.
        SshClientOptionen sprung = optionen.Sprunghost!, zweiter = sprung.Sprunghost!;
        Assert.Equal(("h1", "b1", "h2", 2222, "b2", null), (sprung.Host, sprung.Benutzer, zweiter.Host, zweiter.Port, zweiter.Benutzer, zweiter.Sprunghost));
        // The jump host uses its own profile, not the target's. It gets default Kex without legacy
        // algorithms, a rekey after 1 hour or 1L << 30 bytes, and keeps keyboard-interactive.
        Assert.Equal((vorgabe.Kex, TimeSpan.FromHours(1), 1L << 30), (sprung.Transport.Kex, sprung.Transport.NeuverschluesselnNachZeit, sprung.Transport.NeuverschluesselnNachBytes));
        Assert.Contains("keyboard-interactive", sprung.Anmeldeverfahren);
    }
}
