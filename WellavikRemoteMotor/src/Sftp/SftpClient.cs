using System.Buffers.Binary;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Sftp;

/// <summary>
/// SFTP Version 3 (draft-ietf-secsh-filexfer-02) auf einem Sitzungskanal einer <see cref="SshVerbindung"/>.
/// Mehrere Anfragen dürfen zugleich unterwegs sein: jede trägt eine eigene Nummer, eine Leseschleife
/// ordnet ihr die Antwort zu.
/// </summary>
public sealed class SftpClient : IAsyncDisposable
{
    private const byte FxpInit = 1, FxpVersion = 2, FxpOpen = 3, FxpClose = 4, FxpRead = 5, FxpWrite = 6, FxpLstat = 7,
        FxpSetstat = 9, FxpOpendir = 11, FxpReaddir = 12, FxpRemove = 13, FxpMkdir = 14, FxpRmdir = 15, FxpRealpath = 16,
        FxpStat = 17, FxpRename = 18, FxpReadlink = 19, FxpStatus = 101, FxpHandle = 102, FxpData = 103, FxpName = 104,
        FxpAttrs = 105, FxpExtended = 200, FxpExtendedReply = 201;

    private const uint FxOk = 0, FxEof = 1, FxNoSuchFile = 2, FxNoConnection = 6, FxConnectionLost = 7;

    private readonly SshKanal _kanal;
    private readonly Dictionary<uint, TaskCompletionSource<byte[]>> _offen = new();
    private uint _naechsteId;
    private bool _beendet;
    private Task _leser = Task.CompletedTask;

    private SftpClient(SshKanal kanal, int version, Dictionary<string, string> erweiterungen)
    {
        _kanal = kanal;
        Version = version;
        Erweiterungen = erweiterungen;
    }

    /// <summary>Die Protokollfassung, die der Server bestätigt hat.</summary>
    public int Version { get; }

    /// <summary>Die Erweiterungen aus der VERSION-Antwort des Servers, mit ihren Daten.</summary>
    public IReadOnlyDictionary<string, string> Erweiterungen { get; }

    /// <summary>Öffnet einen Sitzungskanal, startet darauf das Subsystem „sftp“ oder <see cref="SftpOptionen.Serverbefehl"/> und handelt Version 3 aus.</summary>
    public static async Task<SftpClient> StarteAsync(SshVerbindung verbindung, CancellationToken abbruch, SftpOptionen? optionen = null)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        SshKanal kanal = await verbindung.OeffneSitzungAsync(abbruch).ConfigureAwait(false);
        try
        {
            bool gestartet = optionen?.Serverbefehl is { } befehl
                ? await kanal.StarteBefehlAsync(befehl, abbruch).ConfigureAwait(false)
                : await kanal.StarteSubsystemAsync("sftp", abbruch).ConfigureAwait(false);
            if (!gestartet)
            {
                throw new SftpException("Der Server hat den SFTP-Dienst abgelehnt.", FxNoConnection);
            }

            // INIT and VERSION carry no request id; VERSION is read here, before the reader loop starts.
            try
            {
                await kanal.SendeAsync(new byte[] { 0, 0, 0, 5, FxpInit, 0, 0, 0, 3 }, abbruch).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // The server side has already ended and closed the channel; reading below reports that.
            }
            byte[] antwort = await LiesPaketAsync(kanal.Ausgabe, abbruch).ConfigureAwait(false)
                ?? throw new SftpException("Der SFTP-Server hat sich beendet.", FxConnectionLost);
            var client = new SftpClient(kanal, LiesVersion(antwort, out Dictionary<string, string> erweiterungen), erweiterungen);
            client._leser = client.LiesSchleifeAsync();
            return client;
        }
        catch
        {
            await kanal.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public bool HatErweiterung(string name) => Erweiterungen.ContainsKey(name);

    /// <summary>Der Heimatordner des angemeldeten Benutzers (home-directory), sonst der Startordner des Servers.</summary>
    public async Task<string> HeimatordnerAsync(CancellationToken abbruch)
    {
        if (HatErweiterung("home-directory"))
        {
            // An empty user name asks for the signed-in user's home. Some OpenSSH versions (Debian 12's 9.2)
            // refuse an empty name; like a server without the extension they then give their start folder.
            byte[] antwort = await AnfrageAsync(FxpExtended, s => { s.Text("home-directory"); s.Text(""); }, abbruch).ConfigureAwait(false);
            if (StatusAus(antwort) is null)
            {
                return EinName(antwort, "~");
            }
        }

        return await RealPathAsync(".", abbruch).ConfigureAwait(false);
    }

    public async Task<string> RealPathAsync(string pfad, CancellationToken abbruch)
        => EinName(await AnfrageAsync(FxpRealpath, s => s.Text(pfad), abbruch).ConfigureAwait(false), pfad);

    /// <summary>Die Einträge eines Ordners ohne „.“ und „..“; Verknüpfungen mit ihren eigenen Attributen.</summary>
    public async Task<IReadOnlyList<SftpEintrag>> ListeAsync(string pfad, CancellationToken abbruch)
    {
        var handle = new SftpHandle(HandleAus(await AnfrageAsync(FxpOpendir, s => s.Text(pfad), abbruch).ConfigureAwait(false), pfad));
        var eintraege = new List<SftpEintrag>();
        try
        {
            while (true)
            {
                byte[] antwort = await AnfrageAsync(FxpReaddir, s => s.Text(handle.Wert), abbruch).ConfigureAwait(false);
                if (StatusAus(antwort) == FxEof)
                {
                    return eintraege;
                }

                LiesNamen(antwort, pfad, eintraege);
            }
        }
        finally
        {
            await SchliesseAsync(handle, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Die Attribute des Eintrags selbst (LSTAT), <c>null</c>, wenn es ihn nicht gibt.</summary>
    public async Task<SftpEigenschaften?> ExistiertAsync(string pfad, CancellationToken abbruch)
    {
        byte[] antwort = await AnfrageAsync(FxpLstat, s => s.Text(pfad), abbruch).ConfigureAwait(false);
        return StatusAus(antwort) == FxNoSuchFile ? null : EigenschaftenAus(antwort, pfad);
    }

    /// <summary>Die Attribute des Ziels, Verknüpfungen gefolgt (STAT).</summary>
    public async Task<SftpEigenschaften> StatAsync(string pfad, CancellationToken abbruch)
        => EigenschaftenAus(await AnfrageAsync(FxpStat, s => s.Text(pfad), abbruch).ConfigureAwait(false), pfad);

    public async Task<string> LiesVerknuepfungAsync(string pfad, CancellationToken abbruch)
        => EinName(await AnfrageAsync(FxpReadlink, s => s.Text(pfad), abbruch).ConfigureAwait(false), pfad);

    /// <summary>Legt einen Ordner an; ein vorhandener ist kein Fehler.</summary>
    public async Task ErstelleOrdnerAsync(string pfad, CancellationToken abbruch)
    {
        byte[] antwort = await AnfrageAsync(FxpMkdir, s => { s.Text(pfad); s.Zahl32(0); }, abbruch).ConfigureAwait(false);
        // Version 3 has no status for "already exists": a refusal where a folder stands counts as done.
        if (StatusAus(antwort) != FxOk && await ExistiertAsync(pfad, abbruch).ConfigureAwait(false) is { IstOrdner: true })
        {
            return;
        }

        PruefeStatus(antwort, pfad);
    }

    public async Task EntferneOrdnerAsync(string pfad, CancellationToken abbruch)
        => PruefeStatus(await AnfrageAsync(FxpRmdir, s => s.Text(pfad), abbruch).ConfigureAwait(false), pfad);

    public async Task EntferneAsync(string pfad, CancellationToken abbruch)
        => PruefeStatus(await AnfrageAsync(FxpRemove, s => s.Text(pfad), abbruch).ConfigureAwait(false), pfad);

    /// <summary>Benennt um; mit <paramref name="ersetzen"/> über posix-rename@openssh.com, das ein vorhandenes Ziel ersetzt. Das RENAME von Version 3 weist ein vorhandenes Ziel ab.</summary>
    public async Task UmbenenneAsync(string alt, string neu, bool ersetzen, CancellationToken abbruch)
    {
        byte[] antwort = ersetzen && HatErweiterung("posix-rename@openssh.com")
            ? await AnfrageAsync(FxpExtended, s => { s.Text("posix-rename@openssh.com"); s.Text(alt); s.Text(neu); }, abbruch).ConfigureAwait(false)
            : await AnfrageAsync(FxpRename, s => { s.Text(alt); s.Text(neu); }, abbruch).ConfigureAwait(false);
        PruefeStatus(antwort, alt);
    }

    /// <summary>Setzt die Attribute, die in <paramref name="eigenschaften"/> nicht <c>null</c> sind (SETSTAT).</summary>
    public async Task SetzeEigenschaftenAsync(string pfad, SftpEigenschaften eigenschaften, CancellationToken abbruch)
        => PruefeStatus(await AnfrageAsync(FxpSetstat, s => { s.Text(pfad); SchreibeEigenschaften(s, eigenschaften); }, abbruch).ConfigureAwait(false), pfad);

    /// <summary>Die Namen zu Benutzer- und Gruppennummern (users-groups-by-id@openssh.com), in der Reihenfolge der Anfrage; unbekannte leer.</summary>
    public async Task<(string[] Benutzer, string[] Gruppen)> NamenZuIdsAsync(IReadOnlyList<uint> uids, IReadOnlyList<uint> gids, CancellationToken abbruch)
    {
        byte[] antwort = await AnfrageAsync(FxpExtended, s =>
        {
            s.Text("users-groups-by-id@openssh.com");
            s.Text(Nummern(uids));
            s.Text(Nummern(gids));
        }, abbruch).ConfigureAwait(false);
        SshLeser leser = Lies(antwort, FxpExtendedReply, null);
        return (Namen(leser.Text(), uids.Count), Namen(leser.Text(), gids.Count));
    }

    /// <summary>Die Belegung des Dateisystems, auf dem <paramref name="pfad"/> liegt (statvfs@openssh.com).</summary>
    public async Task<SftpStatVfs> StatVfsAsync(string pfad, CancellationToken abbruch)
    {
        byte[] antwort = await AnfrageAsync(FxpExtended, s => { s.Text("statvfs@openssh.com"); s.Text(pfad); }, abbruch).ConfigureAwait(false);
        SshLeser leser = Lies(antwort, FxpExtendedReply, pfad);
        return new SftpStatVfs(leser.Zahl64(), leser.Zahl64(), leser.Zahl64(), leser.Zahl64(), leser.Zahl64());
    }

    public async Task<SftpHandle> OeffneAsync(string pfad, SftpOeffnen modus, SftpEigenschaften? eigenschaften = null, CancellationToken abbruch = default)
    {
        byte[] antwort = await AnfrageAsync(FxpOpen, s =>
        {
            s.Text(pfad);
            s.Zahl32((uint)modus);
            SchreibeEigenschaften(s, eigenschaften);
        }, abbruch).ConfigureAwait(false);
        return new SftpHandle(HandleAus(antwort, pfad));
    }

    /// <summary>Kopiert auf dem Server von Anfang an (copy-data); <paramref name="laenge"/> 0 bis zum Ende der Quelle.</summary>
    public async Task KopiereAufServerAsync(SftpHandle quelle, SftpHandle ziel, ulong laenge, CancellationToken abbruch)
    {
        byte[] antwort = await AnfrageAsync(FxpExtended, s =>
        {
            s.Text("copy-data");
            s.Text(quelle.Wert);
            s.Zahl64(0);
            s.Zahl64(laenge);
            s.Text(ziel.Wert);
            s.Zahl64(0);
        }, abbruch).ConfigureAwait(false);
        PruefeStatus(antwort, null);
    }

    public async Task SchliesseAsync(SftpHandle handle, CancellationToken abbruch)
        => PruefeStatus(await AnfrageAsync(FxpClose, s => s.Text(handle.Wert), abbruch).ConfigureAwait(false), null);

    /// <summary>Liest bis zu <paramref name="laenge"/> Bytes ab <paramref name="ab"/>; <c>null</c> am Dateiende.</summary>
    internal async Task<byte[]?> LiesAsync(SftpHandle handle, long ab, int laenge, string pfad, CancellationToken abbruch)
    {
        byte[] antwort = await AnfrageAsync(FxpRead, s =>
        {
            s.Text(handle.Wert);
            s.Zahl64((ulong)ab);
            s.Zahl32((uint)laenge);
        }, abbruch).ConfigureAwait(false);
        return StatusAus(antwort) == FxEof ? null : Lies(antwort, FxpData, pfad).Text().ToArray();
    }

    /// <summary>Schreibt ab <paramref name="ab"/>. Die Bytes sind kopiert, bevor der Aufruf zum ersten Mal wartet.</summary>
    internal async Task SchreibeAsync(SftpHandle handle, long ab, ReadOnlyMemory<byte> daten, string pfad, CancellationToken abbruch)
    {
        byte[] antwort = await AnfrageAsync(FxpWrite, s =>
        {
            s.Text(handle.Wert);
            s.Zahl64((ulong)ab);
            s.Text(daten.Span);
        }, abbruch).ConfigureAwait(false);
        PruefeStatus(antwort, pfad);
    }

    /// <summary>Schließt den Kanal; offene Anfragen scheitern.</summary>
    public async ValueTask DisposeAsync()
    {
        await _kanal.DisposeAsync().ConfigureAwait(false);
        await _leser.ConfigureAwait(false);
    }

    /// <summary>Schickt eine Anfrage und wartet auf ihre Antwort (das ganze Paket ab dem Typ).</summary>
    private async Task<byte[]> AnfrageAsync(byte typ, Action<SshSchreiber> inhalt, CancellationToken abbruch)
    {
        // The packet is built before the first await, so callers may reuse their buffers once this returns a task.
        uint id = Interlocked.Increment(ref _naechsteId);
        var schreiber = new SshSchreiber(64);
        schreiber.Zahl32(0);
        schreiber.Byte(typ);
        schreiber.Zahl32(id);
        inhalt(schreiber);
        byte[] paket = schreiber.Inhalt.ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(paket, (uint)(paket.Length - 4));
        var antwort = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_offen)
        {
            if (_beendet)
            {
                throw new SftpException("Die SFTP-Sitzung ist beendet.", FxConnectionLost);
            }

            _offen.Add(id, antwort);
        }

        await _kanal.SendeAsync(paket, abbruch).ConfigureAwait(false);
        return await antwort.Task.WaitAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>Ordnet jede Antwort ihrer Anfrage zu; endet der Kanal, scheitern alle offenen Anfragen.</summary>
    private async Task LiesSchleifeAsync()
    {
        try
        {
            while (await LiesPaketAsync(_kanal.Ausgabe, CancellationToken.None).ConfigureAwait(false) is { Length: >= 5 } paket)
            {
                TaskCompletionSource<byte[]>? warter;
                lock (_offen)
                {
                    _offen.Remove(BinaryPrimitives.ReadUInt32BigEndian(paket.AsSpan(1)), out warter);
                }

                warter?.TrySetResult(paket);
            }
        }
        catch (Exception)
        {
            // A broken channel ends the session like a closed one; the waiting requests learn of it below.
        }

        TaskCompletionSource<byte[]>[] rest;
        lock (_offen)
        {
            _beendet = true;
            rest = [.. _offen.Values];
            _offen.Clear();
        }

        foreach (TaskCompletionSource<byte[]> warter in rest)
        {
            warter.TrySetException(new SftpException("Die SFTP-Sitzung ist beendet.", FxConnectionLost));
        }
    }

    /// <summary>Ein Paket ohne sein Längenfeld; <c>null</c>, wenn der Kanal an einer Paketgrenze endet.</summary>
    private static async Task<byte[]?> LiesPaketAsync(Stream ein, CancellationToken abbruch)
    {
        byte[] laenge = new byte[4];
        if (await ein.ReadAtLeastAsync(laenge, 4, throwOnEndOfStream: false, abbruch).ConfigureAwait(false) == 0)
        {
            return null;
        }

        byte[] paket = new byte[BinaryPrimitives.ReadUInt32BigEndian(laenge)];
        await ein.ReadExactlyAsync(paket, abbruch).ConfigureAwait(false);
        return paket;
    }

    private static int LiesVersion(byte[] paket, out Dictionary<string, string> erweiterungen)
    {
        var leser = new SshLeser(paket);
        if (leser.Byte() != FxpVersion)
        {
            throw new ProtokollException("Der SFTP-Server hat nicht mit VERSION geantwortet.");
        }

        int version = (int)leser.Zahl32();
        erweiterungen = new Dictionary<string, string>(StringComparer.Ordinal);
        while (!leser.IstAmEnde)
        {
            string name = leser.TextUtf8();
            erweiterungen[name] = leser.TextUtf8();
        }

        return version;
    }

    /// <summary>Der Status einer STATUS-Antwort, sonst <c>null</c>.</summary>
    private static uint? StatusAus(byte[] paket)
        => paket[0] == FxpStatus && paket.Length >= 9 ? BinaryPrimitives.ReadUInt32BigEndian(paket.AsSpan(5)) : null;

    /// <summary>Ein Leser hinter Typ und Nummer einer Antwort der erwarteten Art; ein Status außer OK wird als <see cref="SftpException"/> geworfen.</summary>
    private static SshLeser Lies(byte[] paket, byte erwartet, string? bezug)
    {
        var leser = new SshLeser(paket);
        byte typ = leser.Byte();
        leser.Zahl32();
        if (typ == FxpStatus)
        {
            uint status = leser.Zahl32();
            if (status == FxOk && erwartet == FxpStatus)
            {
                return leser;
            }

            string text = leser.IstAmEnde ? "" : leser.TextUtf8();
            throw new SftpException((bezug is null ? "" : bezug + ": ") + (text.Length > 0 ? text : $"SFTP-Status {status}"), status);
        }

        if (typ != erwartet)
        {
            throw new ProtokollException($"Unerwartete SFTP-Antwort {typ}.");
        }

        return leser;
    }

    private static void PruefeStatus(byte[] paket, string? bezug) => Lies(paket, FxpStatus, bezug);

    private static byte[] HandleAus(byte[] paket, string pfad) => Lies(paket, FxpHandle, pfad).Text().ToArray();

    private static string EinName(byte[] paket, string pfad)
    {
        SshLeser leser = Lies(paket, FxpName, pfad);
        leser.Zahl32();
        return leser.TextUtf8();
    }

    private static SftpEigenschaften EigenschaftenAus(byte[] paket, string pfad)
    {
        SshLeser leser = Lies(paket, FxpAttrs, pfad);
        return LiesEigenschaften(ref leser);
    }

    private static void LiesNamen(byte[] paket, string pfad, List<SftpEintrag> ziel)
    {
        SshLeser leser = Lies(paket, FxpName, pfad);
        for (uint anzahl = leser.Zahl32(); anzahl > 0; anzahl--)
        {
            string name = leser.TextUtf8();
            leser.Text(); // longname, the ls -l line
            SftpEigenschaften eigenschaften = LiesEigenschaften(ref leser);
            if (name is not "." and not "..")
            {
                ziel.Add(new SftpEintrag(name, eigenschaften));
            }
        }
    }

    /// <summary>Liest ATTRS: flags, dann nur die Felder, deren Flag gesetzt ist.</summary>
    private static SftpEigenschaften LiesEigenschaften(ref SshLeser leser)
    {
        uint flags = leser.Zahl32();
        long? groesse = (flags & 1) != 0 ? (long)leser.Zahl64() : null;
        uint? uid = null, gid = null;
        if ((flags & 2) != 0)
        {
            uid = leser.Zahl32();
            gid = leser.Zahl32();
        }

        uint? rechte = (flags & 4) != 0 ? leser.Zahl32() : null;
        DateTimeOffset? zugriff = null, aenderung = null;
        if ((flags & 8) != 0)
        {
            zugriff = DateTimeOffset.FromUnixTimeSeconds(leser.Zahl32());
            aenderung = DateTimeOffset.FromUnixTimeSeconds(leser.Zahl32());
        }

        if ((flags & 0x8000_0000) != 0)
        {
            for (uint anzahl = leser.Zahl32(); anzahl > 0; anzahl--)
            {
                leser.Text();
                leser.Text();
            }
        }

        return new SftpEigenschaften
        {
            // The type bits of st_mode; a server that sends none is taken to mean a plain file.
            Art = (rechte & 0xF000) switch
            {
                0x4000 => SftpDateiart.Ordner,
                0xA000 => SftpDateiart.Verknuepfung,
                null or 0 or 0x8000 => SftpDateiart.Datei,
                _ => SftpDateiart.Spezial,
            },
            Groesse = groesse,
            Uid = uid,
            Gid = gid,
            Rechte = rechte,
            Zugriff = zugriff,
            Aenderung = aenderung,
        };
    }

    /// <summary>Schreibt ATTRS mit den gesetzten Feldern; Besitzer nur mit Uid und Gid, Zeiten als Paar.</summary>
    private static void SchreibeEigenschaften(SshSchreiber s, SftpEigenschaften? e)
    {
        bool besitzer = e?.Uid is not null && e.Gid is not null;
        bool zeiten = e?.Zugriff is not null || e?.Aenderung is not null;
        s.Zahl32((besitzer ? 2u : 0) | (e?.Rechte is null ? 0 : 4u) | (zeiten ? 8u : 0));
        if (besitzer)
        {
            s.Zahl32(e!.Uid!.Value);
            s.Zahl32(e.Gid!.Value);
        }

        if (e?.Rechte is { } rechte)
        {
            s.Zahl32(rechte);
        }

        if (zeiten)
        {
            s.Zahl32((uint)(e!.Zugriff ?? e.Aenderung)!.Value.ToUnixTimeSeconds());
            s.Zahl32((uint)(e.Aenderung ?? e.Zugriff)!.Value.ToUnixTimeSeconds());
        }
    }

    private static byte[] Nummern(IReadOnlyList<uint> ids)
    {
        byte[] bytes = new byte[ids.Count * 4];
        for (int i = 0; i < ids.Count; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(i * 4), ids[i]);
        }

        return bytes;
    }

    private static string[] Namen(ReadOnlySpan<byte> daten, int anzahl)
    {
        var leser = new SshLeser(daten);
        string[] namen = new string[anzahl];
        for (int i = 0; i < anzahl; i++)
        {
            namen[i] = leser.TextUtf8();
        }

        return namen;
    }
}
