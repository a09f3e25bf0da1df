using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Wellavik.Remote.Ssh;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Der macOS-Schlüsselbund unmittelbar in .NET: <c>[LibraryImport]</c> gegen
/// <c>Security</c> und <c>CoreFoundation</c>.
/// <para>
/// Es wird kein CLI-Werkzeug gestartet. Die Einträge sind generische Kennwörter, bestimmt
/// durch Dienst und Konto. Die gebrauchten <c>kSec*</c>-Konstanten werden einmalig zur
/// Laufzeit per <c>NativeLibrary.GetExport</c> aufgelöst.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class Schluesselbund
{
    private const string Sicherheit = "/System/Library/Frameworks/Security.framework/Security";
    private const string Kern = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary><c>errSecItemNotFound</c>.</summary>
    private const int NichtGefunden = -25300;

    /// <summary><c>errSecDuplicateItem</c>.</summary>
    private const int Doppelt = -25299;

    /// <summary><c>kCFStringEncodingUTF8</c> = <c>0x08000100</c>.</summary>
    private const uint Utf8 = 0x08000100;

    /// <summary>
    /// <c>SecItemAdd</c> als <c>LibraryImport</c>-stub.
    /// </summary>
    [LibraryImport(Sicherheit, SetLastError = false)]
    private static partial int SecItemAdd(nint attribute, nint ergebnis);

    /// <summary>
    /// <c>SecItemDelete</c> als <c>LibraryImport</c>-stub.
    /// </summary>
    [LibraryImport(Sicherheit, SetLastError = false)]
    private static partial int SecItemDelete(nint abfrage);

    [LibraryImport(Kern)]
    private static partial nint CFDataCreate(nint zuteiler, nint bytes, nint laenge);

    [LibraryImport(Kern)]
    private static partial nint CFDataGetLength(nint daten);

    [LibraryImport(Kern)]
    private static partial nint CFDataGetBytePtr(nint daten);

    [LibraryImport(Kern)]
    private static partial nint CFDictionaryCreate(nint zuteiler, nint schluessel,
        nint werte, nint anzahl, nint schluesselRueckrufe, nint wertRueckrufe);

    [LibraryImport(Kern)]
    private static partial void CFRelease(nint objekt);

    /// <summary>Die gebrauchten <c>CFType</c>-Konstanten der Wörterbücher.</summary>
    /// <param name="Klasse"><c>kSecClass</c>.</param>
    /// <param name="GenerischesKennwort"><c>kSecClassGenericPassword</c>.</param>
    /// <param name="Dienst"><c>kSecAttrService</c>.</param>
    /// <param name="Konto"><c>kSecAttrAccount</c>.</param>
    /// <param name="Wert"><c>kSecValueData</c>.</param>
    /// <param name="DatenLiefern"><c>kSecReturnData</c>.</param>
    /// <param name="Grenze"><c>kSecMatchLimit</c>.</param>
    /// <param name="GrenzeEins"><c>kSecMatchLimitOne</c>.</param>
    /// <param name="Wahr"><c>kCFBooleanTrue</c>.</param>
    /// <param name="SchluesselRueckrufe"><c>kCFTypeDictionaryKeyCallBacks</c>.</param>
    /// <param name="WertRueckrufe"><c>kCFTypeDictionaryValueCallBacks</c>.</param>
    private sealed record Konstanten(
        nint Klasse,
        nint GenerischesKennwort,
        nint Dienst,
        nint Konto,
        nint Wert,
        nint DatenLiefern,
        nint Grenze,
        nint GrenzeEins,
        nint Wahr,
        nint SchluesselRueckrufe,
        nint WertRueckrufe);

    /// <summary>Die hier gebrauchten <c>CFType</c>-Konstanten, einmalig aufgelöst.</summary>
    private static readonly Lazy<Konstanten> K = new(Lade);

    /// <summary>
    /// Runs once through the Lazy, whose default mode is thread safe. A missing export throws on
    /// first use of K.Value, and every later access throws the same way.
    /// </summary>
    private static Konstanten Lade()
    {
        nint Wert(nint bibliothek, string name)
        {
            var adresse = NativeLibrary.GetExport(bibliothek, name);

            // Each exported kSec* or kCFBooleanTrue symbol is a variable that holds a CFTypeRef,
            // so the pointer stored at the export address is read, not the address itself.
            return Marshal.ReadIntPtr(adresse);
        }

        var sicherheit = NativeLibrary.Load(Sicherheit);
        var kern = NativeLibrary.Load(Kern);

        return new Konstanten(
            Wert(sicherheit, "kSecClass"),
            Wert(sicherheit, "kSecClassGenericPassword"),
            Wert(sicherheit, "kSecAttrService"),
            Wert(sicherheit, "kSecAttrAccount"),
            Wert(sicherheit, "kSecValueData"),
            Wert(sicherheit, "kSecReturnData"),
            Wert(sicherheit, "kSecMatchLimit"),
            Wert(sicherheit, "kSecMatchLimitOne"),
            Wert(kern, "kCFBooleanTrue"),
            NativeLibrary.GetExport(kern, "kCFTypeDictionaryKeyCallBacks"),
            NativeLibrary.GetExport(kern, "kCFTypeDictionaryValueCallBacks"));
    }

    /// <summary>
    /// <c>SecItemCopyMatching</c> als <c>LibraryImport</c>-stub; <c>out nint</c>
    /// entspricht einem <c>CFTypeRef*</c>.
    /// </summary>
    [LibraryImport(Sicherheit)]
    private static partial int SecItemCopyMatching(nint abfrage, out nint ergebnis);

    /// <summary>
    /// <c>CFStringCreateWithCString</c> als <c>LibraryImport</c>-stub; der Text ist
    /// nullterminiert.
    /// </summary>
    [LibraryImport(Kern)]
    private static partial nint CFStringCreateWithCString(nint zuteiler, byte[] text, uint kodierung);

    /// <summary>
    /// Legt ein Geheimnis ab und ersetzt einen gleichnamigen Eintrag.
    /// </summary>
    public static void Setze(string dienst, string konto, ReadOnlySpan<byte> daten)
    {
        // An existing entry is deleted first so that SecItemAdd normally does not hit
        // errSecDuplicateItem. A writer that adds the same service and account between the two
        // calls still produces the duplicate case below.
        Entferne(dienst, konto);

        var cfDaten = Daten(daten);

        try
        {
            // The dictionary is built with the kCFType callbacks, so it retains cfDaten itself.
            // Releasing our own reference in the finally block therefore leaves the dictionary
            // valid until it is disposed.
            using var abfrage = Woerterbuch.Aus(dienst, konto, (K.Value.Wert, cfDaten));

            // Passing 0 as the result means SecItemAdd returns no reference, so there is nothing
            // to release here.
            var status = SecItemAdd(abfrage.Griff, 0);

            if (status == Doppelt)
            {
                throw new KennwortException("Der Eintrag im Schlüsselbund besteht schon.");
            }

            Pruefe(status, "anlegen");
        }
        finally
        {
            // The using above has already disposed the dictionary by this point. This release
            // drops the last reference that Daten created.
            CFRelease(cfDaten);
        }
    }

    /// <summary>
    /// Liest ein Geheimnis; bei fehlendem Eintrag <see langword="null"/>.
    /// </summary>
    public static byte[]? Hole(string dienst, string konto)
    {
        using var abfrage = Woerterbuch.Aus(dienst, konto,
            (K.Value.DatenLiefern, K.Value.Wahr), (K.Value.Grenze, K.Value.GrenzeEins));

        // The result follows the Copy rule, so the caller owns it and must release it. Because
        // kSecReturnData is set together with kSecMatchLimitOne, the result is a single CFData.
        var status = SecItemCopyMatching(abfrage.Griff, out var ergebnis);

        if (status == NichtGefunden)
        {
            return null;
        }

        Pruefe(status, "lesen");

        try
        {
            var laenge = (int)CFDataGetLength(ergebnis);
            var zeiger = CFDataGetBytePtr(ergebnis);

            var bytes = new byte[laenge];
            Marshal.Copy(zeiger, bytes, 0, laenge);

            return bytes;
        }
        finally
        {
            // Reached only when the status was 0, so ergebnis is always a valid reference here.
            CFRelease(ergebnis);
        }
    }

    /// <summary>
    /// Entfernt den Eintrag; ein fehlender ist kein Fehler.
    /// </summary>
    public static void Entferne(string dienst, string konto)
    {
        using var abfrage = Woerterbuch.Aus(dienst, konto);

        var status = SecItemDelete(abfrage.Griff);

        // errSecItemNotFound is swallowed so that deleting an absent entry, and the delete step at
        // the start of Setze, succeed.
        if (status != NichtGefunden)
        {
            Pruefe(status, "entfernen");
        }
    }

    private static void Pruefe(int status, string was)
    {
        // 0 is errSecSuccess. Every other OSStatus, including errSecItemNotFound where the caller
        // does not handle it, becomes a KennwortException.
        if (status != 0)
        {
            throw new KennwortException($"Der Schlüsselbund lehnt {was} ab (OSStatus {status}).");
        }
    }

    private static nint Text(string text)
    {
        // CFStringCreateWithCString reads up to the first zero byte, so the terminator is added
        // here. A string with an embedded "\0" ends at that character.
        var bytes = Encoding.UTF8.GetBytes(text + "\0");

        return CFStringCreateWithCString(0, bytes, Utf8);
    }

    private static unsafe nint Daten(ReadOnlySpan<byte> daten)
    {
        fixed (byte* zeiger = daten)
        {
            // The span is pinned only for this call. CFDataCreate copies the bytes, so the
            // returned object does not depend on the span afterwards.
            return CFDataCreate(0, (nint)zeiger, daten.Length);
        }
    }

    /// <summary>
    /// Ein <c>CFDictionary</c>, das beim <c>Dispose</c> die <c>CFType</c>-Objekte wieder
    /// freigibt, die es selbst besitzt (die Konstanten und übergebenen Werte nicht).
    /// </summary>
    private sealed class Woerterbuch : IDisposable
    {
        /// <summary>
        /// Holds the CFStrings this instance created. The dictionary retains its own references, so
        /// these must be released separately in Dispose.
        /// </summary>
        private readonly List<nint> _eigene = [];

        private Woerterbuch()
        {
        }

        public nint Griff { get; private set; }

        public static unsafe Woerterbuch Aus(string dienst, string konto,
            params (nint Schluessel, nint Wert)[] weitere)
        {
            var woerterbuch = new Woerterbuch();

            var dienstText = Text(dienst);
            var kontoText = Text(konto);

            woerterbuch._eigene.Add(dienstText);
            woerterbuch._eigene.Add(kontoText);

            var paare = new List<(nint Schluessel, nint Wert)>
            {
                (K.Value.Klasse, K.Value.GenerischesKennwort),
                (K.Value.Dienst, dienstText),
                (K.Value.Konto, kontoText),
            };

            paare.AddRange(weitere);

            var paareArr = paare.ToArray();
            // The key and value arrays are needed only during CFDictionaryCreate, which copies and
            // retains the entries. Stack memory is enough because the array holds three pairs plus
            // the extras.
            var schluessel = stackalloc nint[paareArr.Length];
            var werte = stackalloc nint[paareArr.Length];

            for (var i = 0; i < paareArr.Length; i++)
            {
                schluessel[i] = paareArr[i].Schluessel;
                werte[i] = paareArr[i].Wert;
            }

            woerterbuch.Griff = CFDictionaryCreate(0, (nint)schluessel, (nint)werte,
                paareArr.Length, K.Value.SchluesselRueckrufe, K.Value.WertRueckrufe);

            return woerterbuch;
        }

        public void Dispose()
        {
            // Resetting Griff to 0 and clearing the list make a second Dispose call do nothing
            // instead of releasing twice.
            if (Griff != 0)
            {
                CFRelease(Griff);
                Griff = 0;
            }

            foreach (var objekt in _eigene)
            {
                CFRelease(objekt);
            }

            _eigene.Clear();
        }
    }
}
