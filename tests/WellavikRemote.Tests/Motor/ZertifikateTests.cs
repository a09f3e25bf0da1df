using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Remote.Gemeinsam;
using Wellavik.Remote.Motor;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Motor;

/// <summary>Bekannte Zertifikate und die Rückfrage der Zertifikatswache.</summary>
public sealed class ZertifikateTests
{
    /// <summary>Ein Dialog, der Zertifikate mit der Vorgabe der Schnittstelle beantwortet.</summary>
    private class Dialog : ISitzungsDialog
    {
        public ValueTask<HostEntscheid> HostschluesselAsync(HostStatus s, HostschluesselPruefung p, CancellationToken a) => throw new NotSupportedException();
        public ValueTask<string?> KennwortAsync(string t, CancellationToken a) => new((string?)null);
        public ValueTask<string[]?> TastaturAsync(TastaturAbfrage t, CancellationToken a) => new((string[]?)null);
        public void Banner(string t) { }
        public void Protokoll(string t) { }
    }

    private sealed class Merkend : Dialog, ISitzungsDialog
    {
        public ValueTask<HostEntscheid> ZertifikatAsync(ZertifikatPruefung p, CancellationToken a) => new(HostEntscheid.AnnehmenUndSpeichern);
    }

    [Fact]
    public void BestandGespeichertUndGelesen()
    {
        string datei = Path.Combine(Programm.TempOrdner(), "ordner", "bekannt");
        BekannteZertifikate bestand = BekannteZertifikate.Lies(datei);
        Assert.False(bestand.Kennt("h", 443, "ab:cd"));
        bestand.FuegeHinzuUndSpeichere("h", 443, "AB:CD:EF");
        File.AppendAllText(datei, "# h:8443 ab:cd:ef\n");
        BekannteZertifikate gelesen = BekannteZertifikate.Lies(datei);
        Assert.True(gelesen.Kennt("H", 443, "abcdef"));
        Assert.False(gelesen.Kennt("h", 8443, "abcdef"));
        Assert.False(gelesen.Kennt("h", 443, "abcd00"));
    }

    [Fact]
    public async Task RueckfrageUndPin()
    {
        using ECDsa schluessel = ECDsa.Create();
        using X509Certificate2 zert = new CertificateRequest("CN=test", schluessel, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        string o = Programm.TempOrdner(), pem = Path.Combine(o, "z.pem"), datei = Path.Combine(o, "bekannt");
        File.WriteAllText(pem, zert.ExportCertificatePem());
        string openssl = Programm.Lauf("openssl", "x509", "-in", pem, "-noout", "-fingerprint", "-sha256");
        string fingerabdruck = BekannteZertifikate.Fingerabdruck(zert);
        Assert.Equal(BekannteZertifikate.Normalisiere(openssl.Split('=')[1]), fingerabdruck);

        string host = "z" + Guid.NewGuid().ToString("N");
        Task<int> Versuch(Zertifikatswache w) =>
            w.Pruefe(zert, SslPolicyErrors.RemoteCertificateChainErrors) ? Task.FromResult(1) : throw new IOException("abgelehnt");
        Zertifikatswache abgelehnt = new(new Sitzungsprofil { Host = host, Protokoll = Protokoll.FtpsImplizit }, datei);
        await Assert.ThrowsAsync<RemoteException>(() => abgelehnt.VerbindeAsync(new Dialog(), () => Versuch(abgelehnt), default));
        Zertifikatswache wache = new(new Sitzungsprofil { Host = host, Protokoll = Protokoll.FtpsImplizit }, datei);
        Assert.Equal(1, await wache.VerbindeAsync(new Merkend(), () => Versuch(wache), default));
        Assert.True(BekannteZertifikate.Lies(datei).Kennt(host, 990, fingerabdruck));

        Zertifikatswache gepinnt = new(new Sitzungsprofil { Host = "p", TlsFingerabdruck = fingerabdruck.ToUpperInvariant() }, datei);
        Assert.True(gepinnt.Pruefe(zert, SslPolicyErrors.RemoteCertificateChainErrors));
        Zertifikatswache falsch = new(new Sitzungsprofil { Host = "p", TlsFingerabdruck = "00" }, datei);
        Assert.False(falsch.Pruefe(zert, SslPolicyErrors.None));
    }
}
