using System.Reflection;
using Wellavik.Remote.Motor;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Ordner planen und abgleichen, von Hand und durch den Beobachter.</summary>
public sealed class SynchronisierungTests : IDisposable
{
    private static readonly LokalesDateisystem Lokal = LokalesDateisystem.Instanz;
    private static readonly DateTime Zeit = new(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
    private readonly Probeordner _l = new(), _r = new();

    public void Dispose()
    {
        _l.Dispose();
        _r.Dispose();
    }

    private async Task<string> PlaneAsync(SyncOptionen optionen) => string.Join(" ",
        (await Synchronisierung.PlaneAsync(Lokal, _l.Pfad, Lokal, _r.Pfad, optionen)).Select(a => $"{a.Art}:{a.Relativ}").Order(StringComparer.Ordinal));

    [Theory]
    [InlineData(SyncRichtung.NachEntfernt, SyncModus.Normal,
        "Hochladen:beide.txt Hochladen:nur-l.txt Hochladen:ordner-l/x.txt OrdnerEntferntAnlegen:ordner-l")]
    [InlineData(SyncRichtung.NachEntfernt, SyncModus.Spiegeln, "EntferntLoeschen:nur-r.txt EntferntLoeschen:ordner-r "
        + "Hochladen:beide.txt Hochladen:nur-l.txt Hochladen:ordner-l/x.txt OrdnerEntferntAnlegen:ordner-l")]
    [InlineData(SyncRichtung.NachEntfernt, SyncModus.NurVorhandene, "Hochladen:beide.txt")]
    [InlineData(SyncRichtung.NachLokal, SyncModus.Normal,
        "Herunterladen:nur-r.txt Herunterladen:ordner-r/y.txt OrdnerLokalAnlegen:ordner-r")]
    [InlineData(SyncRichtung.NachLokal, SyncModus.Spiegeln, "Herunterladen:beide.txt Herunterladen:nur-r.txt "
        + "Herunterladen:ordner-r/y.txt LokalLoeschen:nur-l.txt LokalLoeschen:ordner-l OrdnerLokalAnlegen:ordner-r")]
    [InlineData(SyncRichtung.Beide, SyncModus.Normal, "Herunterladen:nur-r.txt Herunterladen:ordner-r/y.txt "
        + "Hochladen:beide.txt Hochladen:nur-l.txt Hochladen:ordner-l/x.txt OrdnerEntferntAnlegen:ordner-l OrdnerLokalAnlegen:ordner-r")]
    public async Task Planen_und_ausfuehren_in_jeder_Richtung_und_Art(SyncRichtung richtung, SyncModus modus, string erwartet)
    {
        _l.Schreibe("beide.txt", "lokal neuer", Zeit, 60);
        _r.Schreibe("beide.txt", "alt", Zeit);
        _l.Schreibe("nur-l.txt", "l", Zeit);
        _l.Schreibe("ordner-l/x.txt", "x", Zeit);
        _r.Schreibe("nur-r.txt", "r", Zeit);
        _r.Schreibe("ordner-r/y.txt", "y", Zeit);
        SyncOptionen optionen = new() { Richtung = richtung, Modus = modus };
        Assert.Equal(erwartet, await PlaneAsync(optionen));

        var plan = await Synchronisierung.PlaneAsync(Lokal, _l.Pfad, Lokal, _r.Pfad, optionen);
        Assert.Equal(plan.Count, await Synchronisierung.FuehreAusAsync(plan, Lokal, _l.Pfad, Lokal, _r.Pfad));
        Assert.Equal("", await PlaneAsync(optionen));
        if (modus == SyncModus.Spiegeln || richtung == SyncRichtung.Beide)
            Assert.Equal(_l.Inhalt(), _r.Inhalt());
    }

    [Theory]
    [InlineData(SyncKriterium.Zeit | SyncKriterium.Groesse, SyncRichtung.NachEntfernt, SyncModus.Normal, 2, "ab", "")]
    [InlineData(SyncKriterium.Zeit | SyncKriterium.Groesse, SyncRichtung.NachEntfernt, SyncModus.Normal, 3, "ab", "Hochladen:f")]
    [InlineData(SyncKriterium.Zeit | SyncKriterium.Groesse, SyncRichtung.NachEntfernt, SyncModus.Normal, -60, "ab", "")]
    [InlineData(SyncKriterium.Zeit | SyncKriterium.Groesse, SyncRichtung.NachEntfernt, SyncModus.Spiegeln, -60, "ab", "Hochladen:f")]
    [InlineData(SyncKriterium.Zeit | SyncKriterium.Groesse, SyncRichtung.Beide, SyncModus.Normal, 0, "abc", "Herunterladen:f")]
    [InlineData(SyncKriterium.Groesse, SyncRichtung.NachEntfernt, SyncModus.Normal, 60, "xy", "")]
    [InlineData(SyncKriterium.Inhalt, SyncRichtung.NachEntfernt, SyncModus.Normal, 0, "xy", "Hochladen:f")]
    [InlineData(SyncKriterium.Inhalt, SyncRichtung.NachEntfernt, SyncModus.Normal, 0, "ab", "")]
    public async Task Entscheidung_nach_Zeit_Groesse_und_Inhalt(SyncKriterium kriterien, SyncRichtung richtung, SyncModus modus,
        int versatz, string lokal, string erwartet)
    {
        _l.Schreibe("f", lokal, Zeit, versatz);
        _r.Schreibe("f", "ab", Zeit);
        Assert.Equal(erwartet, await PlaneAsync(new() { Kriterien = kriterien, Richtung = richtung, Modus = modus }));
    }

    /// <summary>Das lokale Dateisystem, das wie unter Windows Groß- und Kleinschreibung nicht unterscheidet.</summary>
    public class OhneGrossKleinSystem : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? methode, object?[]? argumente) =>
            methode!.Name == "get_" + nameof(IDateisystem.OhneGrossKlein) ? true : methode.Invoke(Lokal, argumente);
    }

    [Fact]
    public async Task Zwei_Namen_nur_in_der_Schreibweise_verschieden_gelten_ohne_Gross_und_Klein_als_einer()
    {
        _r.Schreibe("A.txt", "a", Zeit);
        _r.Schreibe("a.txt", "b", Zeit);
        var plan = await Synchronisierung.PlaneAsync(DispatchProxy.Create<IDateisystem, OhneGrossKleinSystem>(), _l.Pfad,
            Lokal, _r.Pfad, new SyncOptionen { Richtung = SyncRichtung.NachLokal });
        Assert.Equal("herunterladen:a.txt", $"{Assert.Single(plan).Art}:{plan[0].Relativ}".ToLowerInvariant());
    }

    [Fact]
    public async Task Beobachter_laedt_neue_und_geaenderte_Dateien_hoch()
    {
        await using OrdnerBeobachter beobachter = new(_l.Pfad, Lokal, _r.Pfad,
            new SyncOptionen { ZeitToleranz = TimeSpan.Zero }, TimeSpan.FromMilliseconds(100));
        // Ein Bearbeiter, der wirft, beendet die Beobachtung nicht.
        bool geworfen = false;
        beobachter.Abgeglichen += (_, _) =>
        {
            if (geworfen) return;
            geworfen = true;
            throw new InvalidOperationException("Bearbeiter");
        };
        _l["unter/neu.txt"] = "eins";
        await Probeordner.WarteAsync(() => File.Exists(_r.Weg("unter/neu.txt")) && _r["unter/neu.txt"] == "eins");
        File.AppendAllText(_l.Weg("unter/neu.txt"), " zwei");
        await Probeordner.WarteAsync(() => _r["unter/neu.txt"] == "eins zwei");
        Assert.True(beobachter.Abgleiche >= 2);
    }
}
