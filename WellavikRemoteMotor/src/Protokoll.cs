/*
 * Lists the supported connection protocols and the available transport encryption choices.
 */
namespace Wellavik.Remote.Motor;

public enum Protokoll { Sftp, Scp, Ftp, FtpsImplizit, WebDav, S3, Ssh, Telnet, Rlogin, Raw, Supdup, Seriell }
public enum Verschluesselung { Keine, Tls, TlsImplizit }
