using System.Collections.Generic;
using Wellavik.Global.Krypto;
using Wellavik.Remote.Gemeinsam;

namespace Wellavik.Remote.Ssh;

/// <summary>ssh-ed25519 (RFC 8709): Kurvenpunkt A (32 Bytes).</summary>
public sealed class Ed25519Schluessel : OeffentlicherSchluessel
{
    /// <summary>
    /// An Ed25519 key accepts only the signature name matching its own type.
    /// </summary>
    private static readonly IReadOnlyList<string> _signaturalgorithmen = new[] { "ssh-ed25519" };

    private Ed25519Schluessel(byte[] blob, byte[] punkt) : base("ssh-ed25519", blob)
    {
        Punkt = punkt;
    }

    /// <summary>Der kompressierte Kurvenpunkt A (32 Bytes, RFC 8709), wie er auch im Schlüssel-Blob hinter dem Typnamen steht.</summary>
    public byte[] Punkt { get; }
    public override int Bits => 256;

    /// <summary>Baut den Schlüssel aus seinem rohen 32-Byte-Punkt — die Länge wird wie bei einem Blob geprüft.</summary>
    public static Ed25519Schluessel AusPunkt(ReadOnlySpan<byte> punkt)
    {
        // The point is wrapped into a normal blob so AusPunkt applies exactly the same length
        // check as Lies.
        var nutz = new SshSchreiber(64);
        nutz.Text("ssh-ed25519");
        nutz.Text(punkt);

        return (Ed25519Schluessel)Lies(nutz.Inhalt);
    }

    internal static Ed25519Schluessel LiesRest(ref SshLeser leser, byte[] blob)
    {
        var punkt = leser.Text();
        if (punkt.Length != 32)
        {
            throw new ProtokollException("Ed25519-Schlüssel muss 32 Bytes haben.");
        }

        return new Ed25519Schluessel(blob, punkt.ToArray());
    }

    public override IReadOnlyList<string> Signaturalgorithmen => _signaturalgorithmen;

    private protected override bool PruefeRoh(string algorithmus, ReadOnlySpan<byte> daten, ReadOnlySpan<byte> signatur)
    {
        // A raw Ed25519 signature is always 64 bytes; other lengths are refused before the curve
        // check.
        return signatur.Length == 64 && Ed25519.Pruefe(Punkt, daten, signatur);
    }
}
