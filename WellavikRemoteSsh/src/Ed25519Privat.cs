/*
 * Holds an Ed25519 private key as its 32-byte seed, from which AusSaat derives the public point.
 * Signing and OpenSSH export both read the seed directly, and Dispose overwrites it with zeros.
 */
using System.Security.Cryptography;
using Wellavik.Global.Krypto;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>Ein privater Ed25519-Schlüssel. Hält die 32-Byte-Saat.</summary>
public sealed class Ed25519Privat : PrivaterSchluessel
{
    /// <summary>
    /// A private copy made in AusSaat, so the caller can wipe its own buffer independently.
    /// </summary>
    private readonly byte[] _saat;

    private Ed25519Privat(byte[] saat, Ed25519Schluessel oeffentlich, string kommentar)
        : base(oeffentlich, kommentar) => _saat = saat;

    /// <summary>Die 32-Byte-Saat; bestimmt den Schlüssel vollständig.</summary>
    public ReadOnlySpan<byte> Saat => _saat;

    /// <summary>Baut den Schlüssel aus seiner Saat.</summary>
    public static Ed25519Privat AusSaat(ReadOnlySpan<byte> saat, string kommentar = "")
    {
        if (saat.Length != 32)
        {
            throw new ProtokollException("Ed25519-Saat muss 32 Bytes haben.");
        }
        // The public point is also 32 bytes, so it fits on the stack until AusPunkt takes it.
        Span<byte> punkt = stackalloc byte[32];
        Ed25519.OeffentlicherSchluessel(saat, punkt);
        return new Ed25519Privat(saat.ToArray(), Ed25519Schluessel.AusPunkt(punkt), kommentar);
    }

    /// <inheritdoc />
    public override void SchreibeOpenSshPrivat(SshSchreiber schreiber)
    {
        ArgumentNullException.ThrowIfNull(schreiber);
        var punkt = Oeffentlich is Zertifikat zertifikat
            ? ((Ed25519Schluessel)zertifikat.Schluessel).Punkt
            : ((Ed25519Schluessel)Oeffentlich).Punkt;

        schreiber.Text("ssh-ed25519");
        schreiber.Text(punkt);
        // OpenSSH stores the private part as 64 bytes, the seed followed by the public point,
        // written as one string and wiped afterwards.
        var erweitert = new byte[64];
        _saat.CopyTo(erweitert, 0);
        punkt.CopyTo(erweitert, 32);
        schreiber.Text(erweitert);
        CryptographicOperations.ZeroMemory(erweitert);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing) => CryptographicOperations.ZeroMemory(_saat);

    private protected override byte[] SigniereRoh(string algorithmus, ReadOnlySpan<byte> daten)
    {
        // Ed25519 signatures are 64 bytes; algorithmus is not consulted here.
        var signatur = new byte[64];
        Ed25519.Signiere(_saat, daten, signatur);
        return signatur;
    }
}
