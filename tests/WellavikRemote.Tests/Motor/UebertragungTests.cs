using System.Reflection;
using System.Security.Cryptography;
using Wellavik.Remote.Motor;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Dateien und Bäume übertragen, lokal nach lokal, nach jeder Regel der Optionen.</summary>
public sealed class UebertragungTests : IDisposable
{
    private static readonly LokalesDateisystem Lokal = LokalesDateisystem.Instanz;
    private static readonly DateTime Zeit = new(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
    private readonly Probeordner _q = new(), _z = new();

    public void Dispose()
    {
        _q.Dispose();
        _z.Dispose();
    }

    private async Task UebertrageAsync(UebertragungsOptionen optionen, IDateisystem? ziel = null) =>
        await new Uebertragung(Lokal, ziel ?? Lokal, optionen).UebertrageAsync(await Lokal.ListeAsync(_q.Pfad, default), _z.Pfad, default);

    [Fact]
    public async Task Baum_und_Datei_mit_Rechten_Zeit_Fortschritt_und_Rate()
    {
        _q.Schreibe("a.txt", "eins", Zeit);
        _q.Schreibe("unter/b.txt", "zwei", Zeit);
        Directory.CreateDirectory(_q.Weg("unter/leer"));
        await Lokal.SetzeRechteAsync(_q.Weg("a.txt"), 0b110_100_000, default);
        Mitschrift meldungen = [];
        await new Uebertragung(Lokal, Lokal, new() { RechteUebernehmen = true }) { Fortschritt = meldungen }
            .UebertrageAsync(await Lokal.ListeAsync(_q.Pfad, default), _z.Pfad, default);
        Assert.Equal("a.txt unter/ unter/b.txt unter/leer/", _z.Inhalt());
        Assert.Equal(0b110_100_000u, (await Lokal.InfoAsync(_z.Weg("a.txt"), default))!.Rechte);
        Assert.Equal(Zeit, File.GetLastWriteTimeUtc(_z.Weg("unter/b.txt")));
        Assert.Equal((8L, 8L, 2), (meldungen[^1].GesamtBytes, meldungen[^1].GesamtGroesse, meldungen[^1].Dateien));

        // Feste Rechte gehen vor übernommenen; ohne ZeitUebernehmen bleibt die Zeit des Schreibens.
        File.WriteAllBytes(_q.Weg("gross.bin"), new byte[50_000]);
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        await new Uebertragung(Lokal, Lokal, new()
        {
            RechteUebernehmen = true, FesteRechte = 0b110_000_000, ZeitUebernehmen = false, BytesJeSekunde = 100_000,
        }).UebertrageDateiAsync(_q.Weg("gross.bin"), _z.Weg("kopie.bin"), default);
        Assert.InRange(uhr.Elapsed.TotalSeconds, 0.4, 5);
        Assert.Equal(0b110_000_000u, (await Lokal.InfoAsync(_z.Weg("kopie.bin"), default))!.Rechte);
        Assert.Equal(50_000, new FileInfo(_z.Weg("kopie.bin")).Length);
        Assert.True(File.GetLastWriteTimeUtc(_z.Weg("kopie.bin")) > DateTime.UtcNow.AddMinutes(-1));
    }

    [Theory]
    [InlineData(Konfliktregel.Ueberschreiben, "alt", 60, "0123456789")]
    [InlineData(Konfliktregel.NurNeuere, "alt", 60, "alt")]
    [InlineData(Konfliktregel.NurNeuere, "alt", -60, "0123456789")]
    [InlineData(Konfliktregel.WennVerschieden, "abcdefghij", 0, "abcdefghij")]
    [InlineData(Konfliktregel.WennVerschieden, "abcdefghij", 1, "0123456789")]
    [InlineData(Konfliktregel.Fortsetzen, "ABCD", 0, "ABCD456789")]
    [InlineData(Konfliktregel.Fortsetzen, "ABCDEFGHIJ", 0, "ABCDEFGHIJ")]
    [InlineData(Konfliktregel.Ueberspringen, "alt", -60, "alt")]
    [InlineData(Konfliktregel.Fragen, "alt", -60, "alt")]
    public async Task Konfliktregeln(Konfliktregel regel, string vorhanden, int versatz, string erwartet)
    {
        _q.Schreibe("f.dat", "0123456789", Zeit);
        _z.Schreibe("f.dat", vorhanden, Zeit, versatz);
        await new Uebertragung(Lokal, Lokal, new() { Konflikt = regel })
            .UebertrageDateiAsync(_q.Weg("f.dat"), _z.Weg("f.dat"), default);
        Assert.Equal(erwartet, _z["f.dat"]);
        Assert.Equal("f.dat", _z.Inhalt());
    }

    [Fact]
    public async Task Fragen_entscheidet_je_Datei_auch_fuer_Umbenennen()
    {
        _q["a.txt"] = _q["b.txt"] = "neu";
        _z["a.txt"] = "alt";
        _z["b.txt"] = "alt!";
        List<string> gefragt = [];
        await UebertrageAsync(new()
        {
            Konflikt = Konfliktregel.Fragen,
            Frage = (konflikt, _) =>
            {
                gefragt.Add($"{konflikt.Quelle.Name}:{konflikt.Ziel.Groesse}");
                return ValueTask.FromResult(konflikt.Quelle.Name == "a.txt" ? Konfliktregel.Ueberschreiben : Konfliktregel.Umbenennen);
            },
        });
        Assert.Equal(["a.txt:3", "b.txt:4"], gefragt.Order());
        Assert.Equal("a.txt b (1).txt b.txt", _z.Inhalt());
        Assert.Equal(("neu", "neu", "alt!"), (_z["a.txt"], _z["b (1).txt"], _z["b.txt"]));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task Temporaerer_Name_und_Fortsetzen_nach_Abbruch(int versuche)
    {
        byte[] daten = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(_q.Weg("gross.bin"), daten);
        _q["klein.bin"] = "ab";
        _z["gross.bin"] = "alt";
        IDateisystem ziel = Stolpersystem.Neu(100_000, out Stolpersystem stolper);
        Task lauf = UebertrageAsync(new() { TemporaerAbGroesse = 10, Wiederholungen = versuche }, ziel);
        if (versuche == 1)
        {
            await Assert.ThrowsAsync<IOException>(() => lauf);
            Assert.Equal("alt", _z["gross.bin"]);
            Assert.Equal(100_000, new FileInfo(_z.Weg("gross.bin.teil")).Length);
            return;
        }
        await lauf;
        Assert.Equal(daten, File.ReadAllBytes(_z.Weg("gross.bin")));
        Assert.Equal("gross.bin klein.bin", _z.Inhalt());
        Assert.Equal(["gross.bin.teil@0", "gross.bin.teil@100000", "klein.bin@0"], stolper.Geschrieben.Order());
    }

    [Theory]
    [InlineData(true, "a.txt b.bin l.txt unter/ unter/c.txt")]
    [InlineData(false, "a.txt b.bin unter/ unter/c.txt")]
    public async Task Maske_Verknuepfungen_leere_Ordner_und_Textmodus(bool folgen, string erwartet)
    {
        _q["a.txt"] = _q["b.bin"] = "x\r\ny\rz\n";
        _q["unter/c.txt"] = _q["unter/d.log"] = _q["nurlog/e.log"] = _q["alt/f.txt"] = "-";
        Directory.CreateDirectory(_q.Weg("leer"));
        File.CreateSymbolicLink(_q.Weg("l.txt"), _q.Weg("a.txt"));
        await UebertrageAsync(new()
        {
            Maske = Dateimaske.Lies("*.txt;*.bin|alt/"), LeereOrdner = false, VerknuepfungenFolgen = folgen,
            Modus = Uebertragungsmodus.Automatisch,
        });
        Assert.Equal(erwartet, _z.Inhalt());
        Assert.Equal(("x\ny\nz\n", "x\r\ny\rz\n"), (_z["a.txt"], _z["b.bin"]));
        Assert.True(!folgen || (_z["l.txt"] == "x\ny\nz\n" && new FileInfo(_z.Weg("l.txt")).LinkTarget is null));
    }

    [Theory]
    [InlineData(false, "", "a.txt unter/ unter/b.txt")]
    [InlineData(true, "unter/ unter/b.txt", "a.txt")]
    public async Task Quelle_loeschen_und_nur_Vorhandene(bool nurVorhandene, string bleibt, string erwartet)
    {
        _q["a.txt"] = "neu";
        _q["unter/b.txt"] = "b";
        _z["a.txt"] = "alt";
        await UebertrageAsync(new() { QuelleLoeschen = true, NurVorhandene = nurVorhandene });
        Assert.Equal(bleibt, _q.Inhalt());
        Assert.Equal(erwartet, _z.Inhalt());
        Assert.Equal("neu", _z["a.txt"]);
    }

    private sealed class Mitschrift : List<UebertragungsFortschritt>, IProgress<UebertragungsFortschritt>
    {
        public void Report(UebertragungsFortschritt wert) => Add(wert);
    }

    /// <summary>Das lokale Dateisystem; schreibt die Schreibvorgänge mit, der erste bricht nach <see cref="Bruch"/> Bytes ab.</summary>
    public class Stolpersystem : DispatchProxy
    {
        public List<string> Geschrieben { get; } = [];
        public long Bruch { get; set; }

        public static IDateisystem Neu(long bruch, out Stolpersystem stolper)
        {
            IDateisystem system = Create<IDateisystem, Stolpersystem>();
            stolper = (Stolpersystem)system;
            stolper.Bruch = bruch;
            return system;
        }

        protected override object? Invoke(MethodInfo? methode, object?[]? argumente)
        {
            object? ergebnis = methode!.Invoke(Lokal, argumente);
            if (methode.Name != nameof(IDateisystem.OeffneSchreibenAsync))
                return ergebnis;
            Geschrieben.Add($"{Path.GetFileName((string)argumente![0]!)}@{argumente[1]}");
            return Task.FromResult<Stream>(new Bruchstrom(((Task<Stream>)ergebnis!).Result, this));
        }
    }

    private sealed class Bruchstrom(Stream innen, Stolpersystem system) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => innen.Length;
        public override long Position { get => innen.Position; set => throw new NotSupportedException(); }
        public override void Flush() => innen.Flush();
        public override int Read(byte[] puffer, int ab, int anzahl) => throw new NotSupportedException();
        public override long Seek(long ab, SeekOrigin ursprung) => throw new NotSupportedException();
        public override void SetLength(long laenge) => throw new NotSupportedException();

        public override void Write(byte[] puffer, int ab, int anzahl)
        {
            long rest = system.Bruch - innen.Position;
            innen.Write(puffer, ab, (int)Math.Clamp(rest, 0, anzahl));
            if (rest < anzahl)
            {
                system.Bruch = long.MaxValue;
                throw new IOException("Verbindung unterbrochen");
            }
        }

        protected override void Dispose(bool entsorgen)
        {
            if (entsorgen)
                innen.Dispose();
        }
    }
}
