using System.Diagnostics;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Motor.DBus;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Kennwörter im Secret Service eines eigenen Sitzungsbusses (gnome-keyring).</summary>
[Collection("Umgebung")]
public sealed class KennwortspeicherTests
{
    /// <summary>Ein eigener dbus-daemon mit HOME und XDG_RUNTIME_DIR in einem temporären Ordner.</summary>
    private sealed class Bus : IDisposable
    {
        /// <summary>
        /// The bus runs on its own socket in a temp folder, so the keyring of the logged-in user is
        /// never touched.
        /// </summary>
        private readonly Process _daemon;
        private readonly Umgebung _umgebung;
        public readonly Dictionary<string, string?> Env;

        public Bus()
        {
            string o = Programm.TempOrdner(), lauf = Path.Combine(o, "lauf");
            Directory.CreateDirectory(lauf);
            ProcessStartInfo start = new("dbus-daemon") { RedirectStandardOutput = true };
            foreach (string a in new[] { "--session", "--nofork", "--print-address", "--address=unix:path=" + Path.Combine(o, "bus") })
                start.ArgumentList.Add(a);
            start.Environment["HOME"] = o;
            start.Environment["XDG_RUNTIME_DIR"] = lauf;
            _daemon = Process.Start(start)!;
            // --print-address writes the address as the first line, so this ReadLine waits until
            // the daemon is ready.
            string adresse = _daemon.StandardOutput.ReadLine() ?? throw new InvalidOperationException("dbus-daemon nennt keine Adresse.");
            Env = new() { ["HOME"] = o, ["XDG_RUNTIME_DIR"] = lauf, ["DBUS_SESSION_BUS_ADDRESS"] = adresse };
            // Kennwortspeicher reads DBUS_SESSION_BUS_ADDRESS from the process environment. The
            // "Umgebung" collection keeps tests that change the environment from running in
            // parallel.
            _umgebung = new Umgebung(("DBUS_SESSION_BUS_ADDRESS", adresse));
        }

        /// <summary>Mit dem Bus enden auch die Schlüsselbunddienste an ihm.</summary>
        public void Dispose()
        {
            _umgebung.Dispose();
            _daemon.Kill();
            _daemon.WaitForExit();
            _daemon.Dispose();
        }
    }

    [Fact]
    public async Task KennwortAbgelegtGelesenUndEntfernt()
    {
        using Bus bus = new();
        // --unlock reads the keyring password from standard input, and --components=secrets starts
        // only the Secret Service.
        Programm.LaufMit("gnome-keyring-daemon", ["--unlock", "--components=secrets"], "Bundkennwort", 0, bus.Env);
        Sitzungsprofil p = new() { Host = "h.example", Benutzer = "anna" };
        string[] suche = ["lookup", "service", "Wellavik.Remote", "account", p.KennwortSchluessel];
        await Kennwortspeicher.SpeichereAsync(p, "erstes", default);
        // Storing twice checks that the second password replaces the first instead of being added
        // next to it.
        await Kennwortspeicher.SpeichereAsync(p, "geheim", default);
        Assert.Equal("geheim", Programm.LaufMit("secret-tool", suche, null, 0, bus.Env));
        Assert.Equal("geheim", await Kennwortspeicher.LiesAsync(p, default));
        await Kennwortspeicher.EntferneAsync(p, default);
        Assert.Null(await Kennwortspeicher.LiesAsync(p, default));
        // secret-tool exits with 1 when no entry matches.
        Programm.LaufMit("secret-tool", suche, null, 1, bus.Env);
    }

    [Fact]
    public async Task OhneSammlungOderBusScheitertDasAblegen()
    {
        using Bus bus = new();
        Sitzungsprofil p = new() { Host = "h.example" };
        // With no keyring daemon on the bus, reading gives null, but storing fails with the bus
        // error checked below.
        Assert.Null(await Kennwortspeicher.LiesAsync(p, default));
        var fehler = await Assert.ThrowsAsync<DBusFehlerException>(() => Kennwortspeicher.SpeichereAsync(p, "x", default));
        Assert.Equal("org.freedesktop.DBus.Error.UnknownMethod", fehler.Name);
        Assert.Contains("Object does not exist", fehler.Message);
        // With the bus address unset, reading throws instead of returning null.
        using (new Umgebung(("DBUS_SESSION_BUS_ADDRESS", null)))
            await Assert.ThrowsAsync<KennwortException>(() => Kennwortspeicher.LiesAsync(p, default));
    }

    [Fact]
    public void DBusLeserUeberspringtNachSignatur()
    {
        DBusSchreiber w = new();
        // This builds an a{sv} with one entry, an (nd) struct, an empty as and a byte. Skipping by
        // the signature must consume every byte, including the alignment padding.
        var feld = w.BeginneFeld(8);
        w.Struktur();
        w.String("a");
        w.VarianteZweiInt32(1, 2);
        w.BeendeFeld(feld);
        w.Struktur();
        w.Int16(3);
        w.Double(4);
        w.BeendeFeld(w.BeginneFeld(4));
        w.Byte(9);
        byte[] daten = w.Daten.ToArray();
        DBusLeser leser = new(daten);
        leser.UeberspringeAlle("a{sv}(nd)asy");
        Assert.True(leser.AmEnde);
        // Ein Feld von zwei Bytes kann kein Element der Art "i" halten.
        Assert.Throws<DBusFormatException>(() => new DBusLeser(new byte[] { 2, 0, 0, 0, 1, 0, 0, 0 }).UeberspringeAlle("ai"));
    }
}
