namespace Wellavik.Remote.Ssh;

/// <summary>
/// Die Terminalmodi für ein <c>pty-req</c> (RFC 4254, Abschnitt 8): Byte-Codes aus RFC 4250,
/// Abschnitt 4.
/// </summary>
public static class TerminalModi
{
    /// <summary>Terminiert die Liste der Modi (RFC 4250, Abschnitt 4).</summary>
    public const byte Ende = 0;
    /// <summary>Das Zeichen, das den letzten Buchstaben löscht.</summary>
    public const byte Verase = 3;
    /// <summary>CRs auf der Eingabe als NLs abbilden (RFC 4254, Abschnitt 8).</summary>
    public const byte Icrnl = 36;
    /// <summary>UTF-8-Eingabe erwarten.</summary>
    public const byte Iutf8 = 42;
    /// <summary>Die Eingabe in den Ausgabepuffer wiederholen.</summary>
    public const byte Echo = 53;
    /// <summary>Die Eingabebaudrate (TTY_OP_ISPEED; RFC 4254, Abschnitt 8).</summary>
    public const byte Ispeed = 128;
    /// <summary>Die Ausgabebaudrate (TTY_OP_OSPEED; RFC 4254, Abschnitt 8).</summary>
    public const byte Ospeed = 129;

    /// <summary>
    /// Die Vorgabe: Löschzeichen DEL oder Ctrl-H, UTF-8 nach Wahl, Echo an, CRs als NLs,
    /// 38400 Baud in beide Richtungen.
    /// </summary>
    public static byte[] Vorgabe(bool loeschenAlsCtrlH = false, bool utf8 = true)
    {
        var s = new SshSchreiber(64);
        // 0x7F is DEL and 0x08 is Ctrl-H; each mode is an opcode byte followed by a uint32.
        Setze(s, Verase, loeschenAlsCtrlH ? (byte)0x08 : (byte)0x7F);
        Setze(s, Iutf8, utf8 ? 1u : 0);
        Setze(s, Echo, 1);
        Setze(s, Icrnl, 1);
        Setze(s, Ispeed, 38400);
        Setze(s, Ospeed, 38400);
        // The list must end with opcode 0; without it the peer reads on past the modes.
        s.Byte(Ende);
        return s.Inhalt.ToArray();
    }

    private static void Setze(SshSchreiber schreiber, byte opcode, uint wert)
    {
        schreiber.Byte(opcode);
        schreiber.Zahl32(wert);
    }
}
