namespace Wellavik.Remote.Motor;

/// <summary>Eine Konfliktsituation: liegt der Zielname schon vor.</summary>
/// <param name="Quelle">Die zu schreibende Datei.</param>
/// <param name="Ziel">Vorhandener Gegeneintrag.</param>
public sealed record Konflikt(
    Dateieintrag Quelle,
    Dateieintrag Ziel);

/// <summary>Optionen einer Übertragung.</summary>
public sealed class UebertragungsOptionen
{
    /// <summary>Einheitsregel; eine Frage überschreibt sie für den einzelnen Fall.</summary>
    public Konfliktregel Konflikt { get; set; }

    /// <summary>Wird bei <see cref="Konfliktregel.Fragen"/> befragt.</summary>
    public Func<Konflikt, CancellationToken, ValueTask<Konfliktregel>>? Frage { get; set; }

    /// <summary>Zugriffsrechte vom Quelleintrag übernehmen, wo die Gegenseite sie hat.</summary>
    public bool RechteUebernehmen { get; set; }

    /// <summary>Rechte an der Gegenseite, alles übrige überschreibend.</summary>
    public uint? FesteRechte { get; set; }

    /// <summary>Zeitmarke übernehmen.</summary>
    public bool ZeitUebernehmen { get; set; } = true;

    /// <summary>Über einen temporären Namen schreiben.</summary>
    public bool TemporaererName { get; set; } = true;

    /// <summary>Mindestgröße für das Schreiben über einen temporären Namen.</summary>
    public long TemporaerAbGroesse { get; set; } = 100 * 1024;

    /// <summary>Art der Übertragung.</summary>
    public Uebertragungsmodus Modus { get; set; }

    /// <summary>Dateien, deren Name paßt, brauchen den Textmodus.</summary>
    public Dateimaske TextMaske { get; set; } = Dateimaske.Lies(
        "*.txt;*.htm;*.html;*.php;*.cgi;*.pl;*.js;*.css;*.xml;*.csv;"
        + "*.ini;*.cfg;*.conf;*.sh;*.bat;*.cmd;*.md");

    /// <summary>Obergrenze je Sekunde, null unbeschränkt.</summary>
    public long BytesJeSekunde { get; set; }

    /// <summary>Leere Unterordner mit nachbilden.</summary>
    public bool LeereOrdner { get; set; } = true;

    /// <summary>Verknüpfungen auf ihr Ziel folgen.</summary>
    public bool VerknuepfungenFolgen { get; set; } = true;

    /// <summary>Einträge, die <see cref="Dateimaske"/> nicht treffen, bleiben unberührt.</summary>
    public Dateimaske Maske { get; set; } = Dateimaske.Alles;

    /// <summary>Quelle nach der Übertragung löschen.</summary>
    public bool QuelleLoeschen { get; set; }

    /// <summary>Nur nachladen, fehlt das Ziel wird nichts angelegt.</summary>
    public bool NurVorhandene { get; set; }

    /// <summary>Versuche je Datei.</summary>
    public int Wiederholungen { get; set; } = 3;
}

/// <summary>
/// Fortschritt einer Übertragung zwischen zwei beliebigen
/// <see cref="IDateisystem"/>-Gegenstücken.
/// </summary>
/// <param name="Datei">Relativer Pfad unter der Kopierwurzel.</param>
/// <param name="DateiBytes">Übertragen in der aktuellen Datei.</param>
/// <param name="DateiGroesse">Gesamt der aktuellen Datei.</param>
/// <param name="GesamtBytes">Übertragen insgesamt.</param>
/// <param name="GesamtGroesse">Gesamt insgesamt.</param>
/// <param name="Dateien">Abgeschlossene Dateien.</param>
/// <param name="BytesJeSekunde">Übertragungsrate.</param>
public readonly record struct UebertragungsFortschritt(
    string Datei,
    long DateiBytes,
    long DateiGroesse,
    long GesamtBytes,
    long GesamtGroesse,
    int Dateien,
    double BytesJeSekunde);

/// <summary>
/// Der Übertragungsmotor: Dateien und Bäume von einem <see cref="IDateisystem"/> in ein anderes,
/// nach den <see cref="UebertragungsOptionen"/>.
/// </summary>
public sealed class Uebertragung
{
    private readonly IDateisystem _quelle;
    private readonly IDateisystem _ziel;
    private readonly UebertragungsOptionen _optionen;
    private readonly System.Diagnostics.Stopwatch _uhr = new();
    private long _gesamtGroesse;
    private long _gesamtBytes;
    private int _dateien;

    /// <summary>Eine Übertragung von <paramref name="quelle"/> nach <paramref name="ziel"/>.</summary>
    public Uebertragung(IDateisystem quelle, IDateisystem ziel, UebertragungsOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(optionen);
        _quelle = quelle;
        _ziel = ziel;
        _optionen = optionen;
    }

    /// <summary>Empfängt den Fortschritt.</summary>
    public IProgress<UebertragungsFortschritt>? Fortschritt { get; set; }

    /// <summary>Überträgt eine Datei (oder einen Ordner samt Inhalt) auf den Zielpfad.</summary>
    public async Task UebertrageDateiAsync(string quelle, string ziel, CancellationToken abbruch)
    {
        Dateieintrag eintrag = await _quelle.InfoAsync(quelle, abbruch).ConfigureAwait(false)
            ?? throw new FileNotFoundException($"Nicht gefunden: {quelle}", quelle);
        List<(Dateieintrag Quelle, string Ziel, string Relativ)> plan = [];
        await PlaneAsync(eintrag, ziel, eintrag.Name, plan, DateTimeOffset.Now, abbruch).ConfigureAwait(false);
        await FuehreAusAsync(plan, abbruch).ConfigureAwait(false);
    }

    /// <summary>Überträgt Dateien und Ordner rekursiv in einen vorhandenen Zielordner.</summary>
    public async Task UebertrageAsync(IReadOnlyList<Dateieintrag> eintraege, string zielOrdner, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(eintraege);
        List<(Dateieintrag Quelle, string Ziel, string Relativ)> plan = [];
        DateTimeOffset jetzt = DateTimeOffset.Now;
        foreach (Dateieintrag eintrag in eintraege)
        {
            await PlaneAsync(eintrag, _ziel.Verbinde(zielOrdner, eintrag.Name), eintrag.Name, plan, jetzt, abbruch)
                .ConfigureAwait(false);
        }
        await FuehreAusAsync(plan, abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Nimmt einen Eintrag in den Plan auf, Ordner vor ihrem Inhalt. Was die Maske nicht trifft,
    /// Verknüpfungen, denen nicht gefolgt wird, und ohne <see cref="UebertragungsOptionen.LeereOrdner"/>
    /// Ordner ohne Dateien bleiben draußen.
    /// </summary>
    private async Task PlaneAsync(Dateieintrag eintrag, string ziel, string relativ,
        List<(Dateieintrag Quelle, string Ziel, string Relativ)> plan, DateTimeOffset jetzt, CancellationToken abbruch)
    {
        if ((eintrag.Art == EintragArt.Verknuepfung && (!_optionen.VerknuepfungenFolgen || eintrag.ZielArt is null))
            || !_optionen.Maske.Passt(eintrag, relativ, jetzt))
        {
            return;
        }
        int stelle = plan.Count;
        plan.Add((eintrag, ziel, relativ));
        if (!eintrag.IstOrdnerArtig)
        {
            return;
        }
        foreach (Dateieintrag kind in await _quelle.ListeAsync(eintrag.Pfad, abbruch).ConfigureAwait(false))
        {
            await PlaneAsync(kind, _ziel.Verbinde(ziel, kind.Name), relativ + "/" + kind.Name, plan, jetzt, abbruch)
                .ConfigureAwait(false);
        }
        if (!_optionen.LeereOrdner && plan.Count == stelle + 1)
        {
            plan.RemoveAt(stelle);
        }
    }

    private async Task FuehreAusAsync(List<(Dateieintrag Quelle, string Ziel, string Relativ)> plan,
        CancellationToken abbruch)
    {
        _gesamtGroesse = plan.Where(p => !p.Quelle.IstOrdnerArtig).Sum(p => p.Quelle.Groesse);
        _gesamtBytes = 0;
        _dateien = 0;
        _uhr.Restart();
        foreach ((Dateieintrag quelle, string ziel, string relativ) in plan)
        {
            abbruch.ThrowIfCancellationRequested();
            if (!quelle.IstOrdnerArtig)
            {
                await DateiAsync(quelle, ziel, relativ, abbruch).ConfigureAwait(false);
            }
            // NurVorhandene creates no folder; where one is missing, so are the files in it.
            else if (!_optionen.NurVorhandene)
            {
                await _ziel.ErstelleOrdnerAsync(ziel, abbruch).ConfigureAwait(false);
            }
        }
        // Source folders go deepest first, and only those left empty: skipped entries keep theirs.
        if (_optionen.QuelleLoeschen)
        {
            foreach ((Dateieintrag quelle, _, _) in Enumerable.Reverse(plan).Where(p => p.Quelle.IstOrdnerArtig))
            {
                if ((await _quelle.ListeAsync(quelle.Pfad, abbruch).ConfigureAwait(false)).Count == 0)
                {
                    await _quelle.LoescheAsync(quelle, abbruch).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>Überträgt eine Datei nach Konfliktregel, mit Wiederholungen, Rechten und Zeit.</summary>
    private async Task DateiAsync(Dateieintrag quelle, string ziel, string relativ, CancellationToken abbruch)
    {
        Dateieintrag? vorhanden = await _ziel.InfoAsync(ziel, abbruch).ConfigureAwait(false);
        if (vorhanden is null && _optionen.NurVorhandene)
        {
            return;
        }
        bool text = _optionen.Modus == Uebertragungsmodus.Text
            || (_optionen.Modus == Uebertragungsmodus.Automatisch
                && _optionen.TextMaske.Passt(quelle, relativ, DateTimeOffset.Now));
        // Converted line ends change the length, so a text file always starts again from the front.
        bool fortsetzbar = !text && _ziel.Faehigkeiten.HasFlag(Faehigkeiten.Fortsetzen);
        long ab = 0;
        if (vorhanden is not null)
        {
            Konfliktregel regel = _optionen.Konflikt;
            if (regel == Konfliktregel.Fragen)
            {
                // Without anyone to ask, and when the answer is to ask again, the file is skipped.
                regel = _optionen.Frage is null ? Konfliktregel.Ueberspringen
                    : await _optionen.Frage(new Konflikt(quelle, vorhanden), abbruch).ConfigureAwait(false);
            }
            switch (regel)
            {
                case Konfliktregel.NurNeuere when (quelle.Geaendert ?? DateTimeOffset.MinValue)
                    <= (vorhanden.Geaendert ?? DateTimeOffset.MinValue):
                case Konfliktregel.WennVerschieden when quelle.Groesse == vorhanden.Groesse
                    && quelle.Geaendert == vorhanden.Geaendert:
                case Konfliktregel.Fortsetzen when vorhanden.Groesse == quelle.Groesse:
                case Konfliktregel.Ueberspringen or Konfliktregel.Fragen:
                    return;
                // A longer target is not a part of this file and is overwritten from the front.
                case Konfliktregel.Fortsetzen when fortsetzbar && vorhanden.Groesse < quelle.Groesse:
                    ab = vorhanden.Groesse;
                    break;
                case Konfliktregel.Umbenennen:
                    ziel = await FreierNameAsync(ziel, abbruch).ConfigureAwait(false);
                    break;
            }
        }
        string schreiben = _optionen.TemporaererName && ab == 0 && quelle.Groesse >= _optionen.TemporaerAbGroesse
            ? ziel + ".teil" : ziel;
        uint? rechte = _ziel.Faehigkeiten.HasFlag(Faehigkeiten.Rechte)
            ? _optionen.FesteRechte ?? (_optionen.RechteUebernehmen ? quelle.Rechte : null) : null;
        long basis = _gesamtBytes;
        for (int versuch = 1; ; versuch++)
        {
            try
            {
                await KopiereAsync(quelle, schreiben, ab, text, rechte, relativ, basis, abbruch).ConfigureAwait(false);
                break;
            }
            catch (Exception fehler) when (versuch < _optionen.Wiederholungen
                && fehler is IOException or Gemeinsam.RemoteException)
            {
                // A new attempt continues after what already arrived, where the target can write
                // from an offset; otherwise it starts again.
                ab = fortsetzbar
                    ? (await _ziel.InfoAsync(schreiben, abbruch).ConfigureAwait(false))?.Groesse ?? 0 : 0;
            }
        }
        if (schreiben != ziel)
        {
            await _ziel.UmbenenneAsync(schreiben, ziel, ersetzen: true, abbruch).ConfigureAwait(false);
        }
        if (rechte is uint r)
        {
            await _ziel.SetzeRechteAsync(ziel, r, abbruch).ConfigureAwait(false);
        }
        if (_optionen.ZeitUebernehmen && quelle.Geaendert is DateTimeOffset zeit
            && _ziel.Faehigkeiten.HasFlag(Faehigkeiten.ZeitSetzen))
        {
            await _ziel.SetzeZeitAsync(ziel, zeit, abbruch).ConfigureAwait(false);
        }
        if (_optionen.QuelleLoeschen)
        {
            await _quelle.LoescheAsync(quelle, abbruch).ConfigureAwait(false);
        }
        _dateien++;
        Melde(relativ, quelle.Groesse, quelle.Groesse);
    }

    /// <summary>Kopiert die Bytes ab <paramref name="ab"/>, im Textmodus mit den Zeilenenden des Ziels.</summary>
    private async Task KopiereAsync(Dateieintrag quelle, string ziel, long ab, bool text, uint? rechte,
        string relativ, long basis, CancellationToken abbruch)
    {
        byte[] zeilenende = System.Text.Encoding.ASCII.GetBytes(_ziel.IstLokal ? Environment.NewLine : "\n");
        // With a rate limit no block holds more than a second's worth.
        byte[] puffer = new byte[_optionen.BytesJeSekunde is > 0 and < 81920 ? _optionen.BytesJeSekunde : 81920];
        byte[] umgesetzt = text ? new byte[puffer.Length * zeilenende.Length] : puffer;
        System.Diagnostics.Stopwatch uhr = System.Diagnostics.Stopwatch.StartNew();
        bool wagenruecklauf = false;
        long position = ab;
        await using Stream lesen = await _quelle.OeffneLesenAsync(quelle.Pfad, ab, abbruch).ConfigureAwait(false);
        await using Stream schreiben = await _ziel.OeffneSchreibenAsync(ziel, ab, rechte, abbruch).ConfigureAwait(false);
        int n;
        while ((n = await lesen.ReadAsync(puffer, abbruch).ConfigureAwait(false)) > 0)
        {
            int m = text ? Zeilenenden(puffer.AsSpan(0, n), umgesetzt, zeilenende, ref wagenruecklauf) : n;
            await schreiben.WriteAsync(umgesetzt.AsMemory(0, m), abbruch).ConfigureAwait(false);
            position += n;
            _gesamtBytes = basis + position;
            Melde(relativ, position, quelle.Groesse);
            if (_optionen.BytesJeSekunde > 0)
            {
                TimeSpan rest = TimeSpan.FromSeconds((double)(position - ab) / _optionen.BytesJeSekunde) - uhr.Elapsed;
                if (rest > TimeSpan.Zero)
                {
                    await Task.Delay(rest, abbruch).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>Setzt CR LF, CR und LF in das Zeilenende des Ziels um; ein CR am Blockende wirkt über ihn hinaus.</summary>
    private static int Zeilenenden(ReadOnlySpan<byte> ein, Span<byte> aus, byte[] zeilenende, ref bool wagenruecklauf)
    {
        int k = 0;
        foreach (byte b in ein)
        {
            bool nachCr = wagenruecklauf;
            wagenruecklauf = b == '\r';
            if (b == '\n' && nachCr)
            {
                continue;
            }
            if (b is (byte)'\r' or (byte)'\n')
            {
                zeilenende.CopyTo(aus[k..]);
                k += zeilenende.Length;
            }
            else
            {
                aus[k++] = b;
            }
        }
        return k;
    }

    /// <summary>Der erste freie Name „Name (n).ext“ neben dem Ziel.</summary>
    private async Task<string> FreierNameAsync(string ziel, CancellationToken abbruch)
    {
        int schnitt = ziel.LastIndexOfAny(['/', _ziel.Trenner]) + 1;
        int punkt = ziel.LastIndexOf('.');
        if (punkt <= schnitt)
        {
            punkt = ziel.Length;
        }
        for (int n = 1; ; n++)
        {
            string kandidat = $"{ziel[..punkt]} ({n}){ziel[punkt..]}";
            if (await _ziel.InfoAsync(kandidat, abbruch).ConfigureAwait(false) is null)
            {
                return kandidat;
            }
        }
    }

    private void Melde(string datei, long dateiBytes, long dateiGroesse)
    {
        double sekunden = _uhr.Elapsed.TotalSeconds;
        Fortschritt?.Report(new UebertragungsFortschritt(datei, dateiBytes, dateiGroesse, _gesamtBytes,
            _gesamtGroesse, _dateien, sekunden > 0 ? _gesamtBytes / sekunden : 0));
    }
}
