/*
 * Reads, stores and deletes secrets in the desktop secret store over D-Bus. VerbindeAsync opens
 * the bus and a session, and the session's object path is passed with every secret transfer. Items
 * are found by an attribute dictionary, and locked items are unlocked on demand. When the service
 * returns a prompt path, the prompt is shown and its Completed signal is awaited before the result
 * is used. DisposeAsync closes the session and then the bus.
 */
using Wellavik.Global.Krypto;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor.DBus;
using Wellavik.Remote.Ssh;
using System.Text.Json;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Ein Dienst des Schlüsselbunds, der ein Geheimnis anhand seiner Felder findet und mit einer Bezeichnung ablegt
/// (<cite>Secret Service, freedesktop.org</cite>).
/// Die Sitzung nutzt <c>plain</c>: das Geheimnis geht unverschlüsselt über den Bus.
/// </summary>
internal sealed class SecretService : IAsyncDisposable
{
    private const string Dienst = "org.freedesktop.secrets";
    private const string Wurzel = "/org/freedesktop/secrets";
    /// <summary>
    /// The default alias stands for whichever collection the service treats as default, and new
    /// items are created there.
    /// </summary>
    private const string Standardsammlung = Wurzel + "/aliases/default";

    private readonly DBusBus _bus;
    /// <summary>
    /// Session object path returned by OpenSession; GetSecrets and CreateItem pass it, and
    /// DisposeAsync closes it.
    /// </summary>
    private readonly string _sitzung;

    private SecretService(DBusBus bus, string sitzung)
    {
        _bus = bus;
        _sitzung = sitzung;
    }

    /// <summary>
    /// Connects to the bus (null: the one in DBUS_SESSION_BUS_ADDRESS) and opens a plain session.
    /// Returns null when no bus can be reached. Any
    /// failure after connecting disposes the bus before rethrowing, so the caller never receives a
    /// half-built service.
    /// </summary>
    public static async Task<SecretService?> VerbindeAsync(string? adresse, CancellationToken abbruch)
    {
        var bus = await DBusBus.VerbindeAsync(adresse, null, abbruch).ConfigureAwait(false);
        if (bus is null)
        {
            return null;
        }

        try
        {
            // OpenSession takes the algorithm name and a variant input; for plain the input is an
            // empty string variant.
            var rumpf = new DBusSchreiber();
            rumpf.String("plain");
            rumpf.VarianteString("");
            var antwort = (await bus.RufeAsync(Dienst, Wurzel, "org.freedesktop.Secret.Service", "OpenSession",
                "sv", rumpf, abbruch).ConfigureAwait(false)).Leser();
            // The reply is (v output, o session): the variant's signature is read and its value
            // skipped by it, so the reader ends on the session path.
            antwort.Ueberspringe(antwort.Signatur().AsSpan(), 0);
            return new SecretService(bus, antwort.String());
        }
        catch
        {
            await bus.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<byte[]?> HoleAsync(IReadOnlyDictionary<string, string> attribute, CancellationToken abbruch)
    {
        var (frei, gesperrt) = await SucheAsync(attribute, abbruch).ConfigureAwait(false);
        // Locked matches are unlocked only when no unlocked match exists; if the unlock prompt is
        // dismissed the list stays empty and null is returned.
        if (frei.Count == 0 && gesperrt.Count > 0)
        {
            frei = await EntsperreAsync(gesperrt, abbruch).ConfigureAwait(false);
        }

        if (frei.Count == 0)
        {
            return null;
        }

        var rumpf = new DBusSchreiber();
        // Only the first unlocked match is read, in the order SearchItems returned them.
        Pfade(rumpf, [frei[0]]);
        rumpf.Pfad(_sitzung);
        var ergebnis = (await _bus.RufeAsync(Dienst, Wurzel, "org.freedesktop.Secret.Service", "GetSecrets",
            "aoo", rumpf, abbruch).ConfigureAwait(false)).Leser();
        // GetSecrets returns a{o(oayays)}; an empty dictionary means no secret came back.
        var ende = ergebnis.Feld(8);
        if (ergebnis.Stelle >= ende)
        {
            return null;
        }

        // Skips the entry start, the item path key, the struct start and the session path; the
        // first byte array is the parameters and the second, the secret value, is returned.
        ergebnis.Struktur();
        ergebnis.String();
        ergebnis.Struktur();
        ergebnis.String();
        Bytes(ref ergebnis);
        return Bytes(ref ergebnis);
    }

    public async Task SetzeAsync(string bezeichnung, IReadOnlyDictionary<string, string> attribute,
        ReadOnlyMemory<byte> geheimnis, CancellationToken abbruch)
    {
        // The default collection is unlocked first; the returned path list is not checked.
        await EntsperreAsync([Standardsammlung], abbruch).ConfigureAwait(false);
        var rumpf = new DBusSchreiber();
        // Properties a{sv}: the label as a string variant, then the attributes as a variant with
        // signature a{ss} and the dictionary itself.
        var eigenschaften = rumpf.BeginneFeld(8);
        rumpf.Struktur();
        rumpf.String("org.freedesktop.Secret.Item.Label");
        rumpf.VarianteString(bezeichnung);
        rumpf.Struktur();
        rumpf.String("org.freedesktop.Secret.Item.Attributes");
        rumpf.Signatur("a{ss}");
        Woerterbuch(rumpf, attribute);
        rumpf.BeendeFeld(eigenschaften);
        // Secret struct (oayays): session, empty parameters, value bytes, content type;
        // replace=true lets an item with the same attributes be replaced rather than duplicated.
        rumpf.Struktur();
        rumpf.Pfad(_sitzung);
        var parameter = rumpf.BeginneFeld(1);
        rumpf.BeendeFeld(parameter);
        var wert = rumpf.BeginneFeld(1);
        rumpf.Bytes(geheimnis.Span);
        rumpf.BeendeFeld(wert);
        rumpf.String("application/octet-stream");
        rumpf.Bool(true);

        var antwort = (await _bus.RufeAsync(Dienst, Standardsammlung, "org.freedesktop.Secret.Collection", "CreateItem",
            "a{sv}(oayays)b", rumpf, abbruch).ConfigureAwait(false)).Leser();
        // The reply is (o item, o prompt); the item path is dropped and only the prompt is
        // handled.
        antwort.String();
        await BestaetigeAsync(antwort.String(), abbruch).ConfigureAwait(false);
    }

    public async Task EntferneAsync(IReadOnlyDictionary<string, string> attribute, CancellationToken abbruch)
    {
        var (frei, gesperrt) = await SucheAsync(attribute, abbruch).ConfigureAwait(false);
        // Locked items are deleted as well, without unlocking first; a dismissed prompt throws and
        // leaves the remaining items in place.
        foreach (var pfad in frei.Concat(gesperrt))
        {
            var antwort = await _bus.RufeAsync(Dienst, pfad, "org.freedesktop.Secret.Item", "Delete", "", null,
                abbruch).ConfigureAwait(false);
            await BestaetigeAsync(antwort.Leser().String(), abbruch).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await _bus.RufeAsync(Dienst, _sitzung, "org.freedesktop.Secret.Session", "Close", "", null,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (RemoteException)
        {
            // Eine vom Dienst wieder abgebaute Sitzung ist bereits beendet.
        }

        // Reached only when Close succeeded or failed with RemoteException.
        await _bus.DisposeAsync().ConfigureAwait(false);
    }

    private async Task<(List<string> Frei, List<string> Gesperrt)> SucheAsync(
        IReadOnlyDictionary<string, string> attribute, CancellationToken abbruch)
    {
        var rumpf = new DBusSchreiber();
        Woerterbuch(rumpf, attribute);
        var leser = (await _bus.RufeAsync(Dienst, Wurzel, "org.freedesktop.Secret.Service", "SearchItems", "a{ss}", rumpf,
            abbruch).ConfigureAwait(false)).Leser();
        // SearchItems returns unlocked then locked paths; tuple elements are evaluated left to
        // right, so the reader consumes them in that order.
        return (Pfade(ref leser), Pfade(ref leser));
    }

    private async Task<List<string>> EntsperreAsync(IReadOnlyList<string> objekte, CancellationToken abbruch)
    {
        var rumpf = new DBusSchreiber();
        Pfade(rumpf, objekte);
        var antwort = (await _bus.RufeAsync(Dienst, Wurzel, "org.freedesktop.Secret.Service", "Unlock", "ao", rumpf,
            abbruch).ConfigureAwait(false)).Leser();
        // Unlock returns the already unlocked paths and a prompt path, where "/" means no prompt;
        // otherwise the paths come from the prompt's result, and a dismissed prompt gives an empty
        // list.
        var freigegeben = Pfade(ref antwort);
        var rueckfrage = antwort.String();
        return rueckfrage == "/" ? freigegeben :
            await RueckfrageAsync(rueckfrage, abbruch).ConfigureAwait(false) ?? [];
    }

    private async Task BestaetigeAsync(string rueckfrage, CancellationToken abbruch)
    {
        // "/" means no prompt was needed; a dismissed prompt becomes a KennwortException.
        if (rueckfrage != "/" &&
            await RueckfrageAsync(rueckfrage, abbruch).ConfigureAwait(false) is null)
        {
            throw new KennwortException("Der Schlüsselbund wurde nicht freigegeben.");
        }
    }

    /// <summary>Lässt den Dienst seine Rückfrage zeigen und wartet auf ihr Ergebnis;
    /// <c>null</c>, wenn sie abgebrochen wurde.</summary>
    private async Task<List<string>?> RueckfrageAsync(string pfad, CancellationToken abbruch)
    {
        var rumpf = new DBusSchreiber();
        // Passes an empty window id.
        rumpf.String("");
        await _bus.RufeAsync(Dienst, pfad, "org.freedesktop.Secret.Prompt", "Prompt", "s", rumpf, abbruch)
            .ConfigureAwait(false);
        // The Completed signal is matched by this prompt's object path, so signals from other
        // prompts are ignored.
        var signal = await _bus.WarteAufSignalAsync(
            s => s.Pfad == pfad && s.Methode == "Completed", abbruch).ConfigureAwait(false);
        var leser = signal.Leser();
        // Completed carries (b dismissed, v result); only an ao result yields paths, so a
        // CreateItem prompt whose result is a single object path returns an empty, non-null list.
        if (leser.Bool())
        {
            return null;
        }

        return leser.Signatur() == "ao" ? Pfade(ref leser) : [];
    }

    private static void Woerterbuch(DBusSchreiber rumpf, IReadOnlyDictionary<string, string> werte)
    {
        // The alignment argument follows the D-Bus element alignment: 8 for dict entries, 4 for
        // object paths, 1 for bytes.
        var feld = rumpf.BeginneFeld(8);
        foreach (var (schluessel, wert) in werte)
        {
            rumpf.Struktur();
            rumpf.String(schluessel);
            rumpf.String(wert);
        }

        rumpf.BeendeFeld(feld);
    }

    private static void Pfade(DBusSchreiber rumpf, IReadOnlyList<string> pfade)
    {
        var feld = rumpf.BeginneFeld(4);
        foreach (var pfad in pfade)
        {
            rumpf.Pfad(pfad);
        }

        rumpf.BeendeFeld(feld);
    }

    private static List<string> Pfade(ref DBusLeser leser)
    {
        var objekte = new List<string>();
        // Feld returns the end offset of the array, and paths are read until the reader reaches
        // it; object paths share the string wire encoding, so String reads them.
        var ende = leser.Feld(4);
        while (leser.Stelle < ende)
        {
            objekte.Add(leser.String());
        }

        return objekte;
    }

    private static byte[] Bytes(ref DBusLeser leser)
    {
        var ende = leser.Feld(1);
        // Bytes need no padding, so the length is end minus the current offset: position 40 and
        // end 72 give 32 bytes.
        var ergebnis = new byte[ende - leser.Stelle];
        for (var stelle = 0; stelle < ergebnis.Length; stelle++)
        {
            ergebnis[stelle] = leser.Byte();
        }

        return ergebnis;
    }
}
