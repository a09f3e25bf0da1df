/*
 * Presents an FTP server as an IDateisystem by wrapping an FtpClient. VerbindeAsync opens the
 * connection and names the file system after the TLS mode, user and host. Relative paths are
 * resolved against the working directory the server reports through PWD. Listing and info results
 * pass through Wandle, which turns them into Dateieintrag values with full paths. Changes are sent
 * as raw FTP commands through ErwarteAsync together with the reply codes each one must return.
 * Capabilities are derived from the client's advertised features and system type, and disposing
 * the file system disposes the client.
 */
namespace Wellavik.Remote.Motor;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Wellavik.Remote.Ftp;
using Wellavik.Remote.Gemeinsam;

/// <summary>A file system on an FTP server.</summary>
public sealed class FtpDateisystem(FtpClient client, String name) : IDateisystem {

    /// <summary>The client.</summary>
    public FtpClient Client { get; } = client;

    /// <inheritdoc />
    public String Name { get; } = name;

    /// <inheritdoc />
    public Char Trenner => '/';

    /// <inheritdoc />
    public Boolean IstLokal => false;

    /// <inheritdoc />
    /// <remarks>
    /// A server whose system type names Windows treats names without distinction of case.
    /// </remarks>
    public Boolean OhneGrossKlein => Client.Systemtyp.Contains("Windows", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public Faehigkeiten Faehigkeiten {
        // Recomputed on every read from Client.Merkmale and Client.Systemtyp, so the result
        // reflects whatever the client holds at that moment.
        get {

            // Resuming is assumed for every FTP server; each other flag is added only when the
            // server's features or system type support it.
            Faehigkeiten fae = Faehigkeiten.Fortsetzen;

            // MFMT is the command behind SetzeZeitAsync, so setting times is offered only when the
            // server advertises it.
            if (Client.Merkmale.Contains("MFMT"))
                fae |= Faehigkeiten.ZeitSetzen;

            // SetzeRechteAsync sends SITE CHMOD, so permissions are offered if SITE is advertised
            // or the system type begins with UNIX.
            if (Client.Merkmale.Contains("SITE") || Client.Systemtyp.StartsWith("UNIX", StringComparison.OrdinalIgnoreCase))
                fae |= Faehigkeiten.Rechte;

            // Any single one of these hash commands is enough to report checksum support.
            if (Client.Merkmale.Overlaps(["HASH", "XSHA256", "XSHA1", "XMD5", "XCRC"]))
                fae |= Faehigkeiten.Pruefsumme;

            return fae;
        }
    }

    /// <summary>Connects with an FTP server.</summary>
    /// <param name="optionen">The options.</param>
    /// <param name="abbruch">Cancels the connection.</param>
    /// <returns>The file system.</returns>
    public static async Task<FtpDateisystem> VerbindeAsync(FtpOptionen optionen, CancellationToken abbruch) {

        // Rejects missing options before any network work starts.
        ArgumentNullException.ThrowIfNull(optionen);

        // The wrapper is built only after the connection succeeds; a failed or cancelled connect
        // propagates its exception.
        FtpClient client = await FtpClient.VerbindeAsync(optionen, abbruch).ConfigureAwait(false);

        String tls = optionen.Tls switch { FtpTls.Explizit => "ftpes", FtpTls.Implizit => "ftps", _ => "ftp" };
        return new FtpDateisystem(client, $"{tls}://{optionen.Benutzer}@{optionen.Host}");
    }

    /// <inheritdoc />
    public Task<String> HeimatAsync(CancellationToken abbruch)
        => Client.PwdAsync(abbruch);

    /// <inheritdoc />
    public async Task<String> AbsoluterPfadAsync(String pfad, CancellationToken abbruch) {

        // Only null is rejected; an empty path is valid and resolves to the home folder.
        ArgumentNullException.ThrowIfNull(pfad);

        // Absolute paths need no server call and only lose trailing slashes, so "/a/b/" becomes
        // "/a/b" while "/" stays "/".
        if (pfad.StartsWith('/'))
            return pfad.Length > 1 ? pfad.TrimEnd('/') : pfad;

        // Each relative path costs a PWD round trip, because the working directory is not cached.
        String heimat = await Client.PwdAsync(abbruch).ConfigureAwait(false);
        // "" and "." mean the home folder itself; otherwise, with home "/home/u/", "docs" becomes
        // "/home/u/docs".
        return pfad is "" or "."
            ? heimat
            : heimat.TrimEnd('/') + "/" + pfad;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Dateieintrag>> ListeAsync(String pfad, CancellationToken abbruch) {

        // The path is handed to the client as given, without being resolved first.
        IReadOnlyList<FtpEintrag> roh = await Client.ListeAsync(pfad, abbruch).ConfigureAwait(false);

        // The full path is joined without doubling the separator: for the listed path "/", "x"
        // becomes "/x", and for "/a/", it becomes "/a/x".
        return roh.Select(e => Wandle(e, pfad.TrimEnd('/') + "/" + e.Name)).ToList();
    }

    /// <inheritdoc />
    public async Task<Dateieintrag?> InfoAsync(String pfad, CancellationToken abbruch) {

        FtpEintrag? roh = await Client.InfoAsync(pfad, abbruch).ConfigureAwait(false);
        // A null from the client means no entry was found and passes through; otherwise the
        // caller's path is kept unchanged as the entry's path.
        return roh == null ? null : Wandle(roh, pfad);
    }

    /// <inheritdoc />
    public Task<Stream> OeffneLesenAsync(String pfad, Int64 ab, CancellationToken abbruch)
        => Client.OeffneLesenAsync(pfad, ab, abbruch);

    /// <inheritdoc />
    public Task<Stream> OeffneSchreibenAsync(String pfad, Int64 ab, UInt32? rechte, CancellationToken abbruch)
        => Client.OeffneSchreibenAsync(pfad, ab > 0, abbruch);

    /// <inheritdoc />
    public async Task ErstelleOrdnerAsync(String pfad, CancellationToken abbruch) {

        // A refused MKD is no error when the folder is already there.
        try {
            // Both 257 and 250 count as success for MKD.
            await Client.ErwarteAsync("MKD " + pfad, abbruch, 257, 250).ConfigureAwait(false);
        } catch (FtpException) {
            // After a refusal, only an existing folder at that path swallows the error; a file or
            // a missing entry rethrows the original FtpException.
            if (await InfoAsync(pfad, abbruch).ConfigureAwait(false) is not { Art: EintragArt.Ordner })
                throw;
        }
    }

    /// <inheritdoc />
    public Task LoescheAsync(Dateieintrag eintrag, CancellationToken abbruch) {

        // The entry's type decides which command is sent, so it must not be null.
        ArgumentNullException.ThrowIfNull(eintrag);

        // RMD is sent for folders and DELE for files and links alike; both must answer 250.
        return Client.ErwarteAsync((eintrag.Art == EintragArt.Ordner ? "RMD " : "DELE ") + eintrag.Pfad, abbruch, 250);
    }

    /// <inheritdoc />
    public async Task UmbenenneAsync(String alt, String neu, Boolean ersetzen, CancellationToken abbruch) {

        // Without ersetzen, an existing target is left for the server to handle.
        if (ersetzen) {
            // The lookup costs an extra round trip and only happens when replacing.
            Dateieintrag? vorhanden = await InfoAsync(neu, abbruch).ConfigureAwait(false);
            // Only a plain file at the target is deleted; a folder or link there stays in place
            // before the rename.
            if (vorhanden is { Art: EintragArt.Datei })
                await LoescheAsync(vorhanden, abbruch).ConfigureAwait(false);
        }

        // RNFR must be answered with 350 before RNTO is sent; a different reply throws and RNTO is
        // never sent.
        await Client.ErwarteAsync("RNFR " + alt, abbruch, 350).ConfigureAwait(false);
        // RNTO completes the rename and must answer 250.
        await Client.ErwarteAsync("RNTO " + neu, abbruch, 250).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task SetzeZeitAsync(String pfad, DateTimeOffset zeit, CancellationToken abbruch)
        => Client.MfmtAsync(pfad, zeit, abbruch);

    /// <inheritdoc />
    public Task SetzeRechteAsync(String pfad, UInt32 rechte, CancellationToken abbruch)
        => Client.ErwarteAsync("SITE CHMOD " + Convert.ToString(rechte & 0xFFF, 8) + " " + pfad, abbruch, 200);

    /// <inheritdoc />
    public ValueTask DisposeAsync()
        => Client.DisposeAsync();

    /// <summary>Converts an FTP entry into a file-system entry.</summary>
    /// <param name="e">The entry.</param>
    /// <param name="pfad">Its full path.</param>
    /// <returns>The entry.</returns>
    private static Dateieintrag Wandle(FtpEintrag e, String pfad)
        => new() {
            Name = e.Name,
            Pfad = pfad,
            Art = e.IstVerknuepfung ? EintragArt.Verknuepfung : e.IstOrdner ? EintragArt.Ordner : EintragArt.Datei,
            Groesse = e.Groesse,
            Geaendert = e.Geaendert,
            Rechte = e.Rechte,
            Besitzer = e.Besitzer,
            Gruppe = e.Gruppe,
            Versteckt = e.Name.StartsWith('.')
        };
}
