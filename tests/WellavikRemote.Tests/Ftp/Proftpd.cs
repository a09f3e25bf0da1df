using System.Diagnostics;
using Wellavik.Remote.Ftp;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.Ftp;

/// <summary>
/// Debians proftpd auf freien Ports von 127.0.0.1 mit einem selbst signierten Zertifikat und dem virtuellen
/// Benutzer <see cref="Benutzer"/>, dessen Wurzel <see cref="Wurzel"/> ist. <see cref="Port"/> spricht ohne und
/// mit explizitem TLS, <see cref="PortImplizit"/> implizites TLS, <see cref="PortAlt"/> bietet weder MLST noch
/// EPSV/EPRT und nennt in PASV eine fremde Adresse.
/// </summary>
public sealed class Proftpd : IDisposable
{
    /// <summary>
    /// Die Sammlung der Testklassen, die mit TLS zu einem eigenen proftpd unter dem Namen localhost sprechen. Sie laufen
    /// nacheinander: SslStream hält unter Linux eine TLS-Sitzung je Rechnername, und eine Verbindung zum proftpd einer
    /// anderen Klasse ersetzte sonst die Sitzung, die die nächste Datenverbindung wieder aufnehmen muss (425).
    /// </summary>
    public const string Sammlung = "Proftpd";

    public const string Benutzer = "wellavik-ftp";
    public const string Kennwort = "Wellavik-Ftp-1";
    private readonly string _ordner = Programm.TempOrdner();
    private readonly Process _prozess;

    public Proftpd()
    {
        Wurzel = Directory.CreateDirectory(Path.Combine(_ordner, "wurzel")).FullName;
        Programm.Lauf("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=localhost", "-days", "2",
            "-keyout", $"{_ordner}/schluessel.pem", "-out", $"{_ordner}/zertifikat.pem");
        string hash = Programm.Lauf("openssl", "passwd", "-1", Kennwort).Trim();
        File.WriteAllText($"{_ordner}/passwd", $"{Benutzer}:{hash}:65534:65534::{Wurzel}:/bin/false\n");
        // Der Benutzer nobody schreibt in die Wurzel; proftpd liest nur eine Kennwortdatei, die sonst niemand lesen darf.
        Programm.Lauf("chmod", "777", Wurzel);
        Programm.Lauf("chmod", "600", $"{_ordner}/passwd");
        (Port, PortImplizit, PortAlt) = (Programm.FreierPort(), Programm.FreierPort(), Programm.FreierPort());
        int passiv = Programm.FreierPort();
        File.WriteAllText($"{_ordner}/proftpd.conf", $"""
            ModulePath /usr/lib/proftpd
            LoadModule mod_tls.c
            ServerType standalone
            Port {Port}
            DefaultAddress 127.0.0.1
            SocketBindTight on
            User nobody
            Group nogroup
            PidFile {_ordner}/pid
            ScoreboardFile {_ordner}/scoreboard
            SystemLog {_ordner}/log
            DelayEngine off
            WtmpLog off
            TransferLog none
            UseReverseDNS off
            <Global>
              AuthOrder mod_auth_file.c
              AuthUserFile {_ordner}/passwd
              RequireValidShell off
              DefaultRoot ~
              AllowOverwrite on
              AllowStoreRestart on
              PassivePorts {passiv} {passiv + 40}
              TLSEngine on
              TLSRSACertificateFile {_ordner}/zertifikat.pem
              TLSRSACertificateKeyFile {_ordner}/schluessel.pem
              TLSLog {_ordner}/tls.log
            </Global>
            <VirtualHost 127.0.0.1>
              Port {PortImplizit}
              TLSOptions UseImplicitSSL
            </VirtualHost>
            <VirtualHost 127.0.0.1>
              Port {PortAlt}
              FactsAdvertise off
              MasqueradeAddress 192.0.2.1
              <Limit EPSV EPRT>
                DenyAll
              </Limit>
            </VirtualHost>
            """);
        _prozess = Programm.Starte("/usr/sbin/proftpd", "-n", "-c", $"{_ordner}/proftpd.conf");
        foreach (int port in new[] { Port, PortImplizit, PortAlt })
            Programm.WarteAufPort(port, _prozess);
    }

    public string Wurzel { get; }
    public int Port { get; }
    public int PortImplizit { get; }
    public int PortAlt { get; }

    /// <summary>Die Zeilen von mod_tls, etwa ob eine Datenverbindung die TLS-Sitzung wieder aufnahm.</summary>
    public string TlsLog => File.ReadAllText($"{_ordner}/tls.log");

    /// <summary>Optionen für den Testbenutzer, die das selbst signierte Zertifikat annehmen; das Protokoll geht in <paramref name="protokoll"/>.</summary>
    public static FtpOptionen Optionen(int port, FtpTls tls = FtpTls.Keines, List<string>? protokoll = null) => new()
    {
        // Ein Name, keine Adresse: nur zu einem Namen nimmt SslStream unter Linux die TLS-Sitzung wieder auf.
        Host = "localhost",
        Port = port,
        Benutzer = Benutzer,
        Kennwort = Kennwort,
        Tls = tls,
        ZertifikatPruefen = (zertifikat, _) => zertifikat.Subject == "CN=localhost",
        Zeitlimit = TimeSpan.FromSeconds(10),
        Protokoll = protokoll is null ? null : zeile => { lock (protokoll) protokoll.Add(zeile); },
    };

    public void Dispose()
    {
        _prozess.Kill(entireProcessTree: true);
        _prozess.WaitForExit();
        _prozess.Dispose();
        Directory.Delete(_ordner, recursive: true);
    }
}
