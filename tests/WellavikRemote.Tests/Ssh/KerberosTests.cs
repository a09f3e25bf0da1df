using System.Runtime.InteropServices;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.Tests.Hilfen;
using Wellavik.Remote.Tests.Motor;

namespace Wellavik.Remote.Tests.Ssh;

/// <summary>
/// gssapi-with-mic mit einem Wegwerf-Realm von Debians krb5-kdc. Die Kerberos-Variablen gelten für die
/// gestarteten Programme (verwaltete Umgebung) und für libgssapi_krb5 im Testprozess (setenv).
/// </summary>
[Collection("Umgebung")]
public sealed partial class KerberosTests
{
    private const string Realm = "WELLAVIK.TEST";

    [LibraryImport("libc", EntryPoint = "setenv", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int SetzeNativ(string name, string wert, int ueberschreiben);

    [LibraryImport("libc", EntryPoint = "unsetenv", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int LoescheNativ(string name);

    [Fact]
    public async Task Anmeldung_mit_Ticket_aus_kinit()
    {
        string ordner = Programm.TempOrdner();
        int kdcPort = Programm.FreierPort();
        File.WriteAllText($"{ordner}/krb5.conf", $"[libdefaults]\n default_realm = {Realm}\n dns_lookup_kdc = false\n rdns = false\n" +
            $"[realms]\n {Realm} = {{\n  kdc = 127.0.0.1:{kdcPort}\n }}\n");
        File.WriteAllText($"{ordner}/kdc.conf", $"[kdcdefaults]\n kdc_ports = {kdcPort}\n kdc_tcp_ports = {kdcPort}\n" +
            $"[realms]\n {Realm} = {{\n  database_name = {ordner}/principal\n  key_stash_file = {ordner}/stash\n }}\n");
        (string, string?)[] variablen = [("KRB5_CONFIG", $"{ordner}/krb5.conf"), ("KRB5_KDC_PROFILE", $"{ordner}/kdc.conf"),
            ("KRB5CCNAME", $"FILE:{ordner}/ccache"), ("KRB5_KTNAME", $"{ordner}/keytab")];
        var nativ = variablen.Select(v => (v.Item1, Alt: Environment.GetEnvironmentVariable(v.Item1))).ToList();
        using Umgebung umgebung = new(variablen);
        try
        {
            foreach (var (name, wert) in variablen)
                SetzeNativ(name, wert!, 1);
            Programm.Lauf("kdb5_util", "create", "-s", "-P", "Master-Pw-1", "-r", Realm);
            foreach (string befehl in new[] { $"addprinc -pw {Sshd.Kennwort} {Sshd.Benutzer}", "addprinc -randkey host/localhost",
                         $"ktadd -k {ordner}/keytab host/localhost" })
                Programm.Lauf("kadmin.local", "-r", Realm, "-q", befehl);
            using var kdc = Programm.Starte("krb5kdc", "-n");
            try
            {
                Programm.WarteAufPort(kdcPort, kdc);
                Programm.LaufMit("kinit", [Sshd.Benutzer], Sshd.Kennwort + "\n", 0);
                using Sshd gssapi = Sshd.Starte("GSSAPIAuthentication yes", "GSSAPIStrictAcceptorCheck no");
                List<string> protokoll = [];
                SshClientOptionen optionen = gssapi.Optionen();
                optionen.Host = "localhost";
                optionen.Kennwort = null;
                optionen.Gssapi = true;
                optionen.Protokoll = protokoll.Add;
                await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
                Assert.Contains("Angemeldet mit gssapi-with-mic.", protokoll);

                // Ein neuer Schlüssel des Dienstes: das gespeicherte Ticket passt nicht mehr, der sshd schickt ein
                // Fehlertoken und seine Ablehnung, und die Anmeldung geht mit dem Kennwort weiter.
                File.Delete($"{ordner}/keytab");
                Programm.Lauf("kadmin.local", "-r", Realm, "-q", $"ktadd -k {ordner}/keytab host/localhost");
                List<int> versuche = [];
                optionen.Kennwort = (versuch, _) =>
                {
                    versuche.Add(versuch);
                    return ValueTask.FromResult<string?>(Sshd.Kennwort);
                };
                protokoll.Clear();
                await (await HinterLizenz.VerbindeAsync(optionen)).DisposeAsync();
                Assert.Equal(["GSSAPI: Fehler vom Server.", "Angemeldet mit password."],
                    protokoll.Where(z => z.Contains("Fehler") || z.StartsWith("Angemeldet")));
                // Die Ablehnung gehörte zu GSSAPI: das erste Kennwort gilt schon.
                Assert.Equal([1], versuche);
            }
            finally
            {
                kdc.Kill();
            }
        }
        finally
        {
            foreach (var (name, alt) in nativ)
                _ = alt is null ? LoescheNativ(name) : SetzeNativ(name, alt, 1);
            Directory.Delete(ordner, true);
        }
    }
}
