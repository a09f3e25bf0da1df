using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Wellavik.Remote.Tests.Hilfen;

/// <summary>Startet die Programme, gegen die die Tests laufen.</summary>
internal static class Programm
{
    /// <summary>Führt ein Programm aus und gibt seine Ausgabe; ein Fehlerstatus scheitert den Test.</summary>
    public static string Lauf(string datei, params string[] argumente) => LaufMit(datei, argumente, null, 0);

    /// <summary>Führt ein Programm mit Eingabe aus und prüft den erwarteten Status.</summary>
    public static string LaufMit(string datei, IEnumerable<string> argumente, string? eingabe, int? status,
        IDictionary<string, string?>? umgebung = null)
    {
        // Input is always redirected and then closed, so a program that reads input sees end of
        // file instead of waiting forever.
        ProcessStartInfo start = new(datei)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        foreach (string argument in argumente)
            start.ArgumentList.Add(argument);
        foreach (var (name, wert) in umgebung ?? new Dictionary<string, string?>())
            start.Environment[name] = wert;
        using Process prozess = Process.Start(start)!;
        // Standard error is drained in the background while standard output is read. Reading both
        // one after the other could block once the child fills the other pipe.
        Task<string> fehler = prozess.StandardError.ReadToEndAsync();
        if (eingabe is not null)
            prozess.StandardInput.Write(eingabe);
        prozess.StandardInput.Close();
        string ausgabe = prozess.StandardOutput.ReadToEnd();
        prozess.WaitForExit();
        // A null status accepts any exit code. Lauf passes 0.
        if (status is not null && prozess.ExitCode != status)
            throw new InvalidOperationException($"{datei} {string.Join(' ', argumente)}: Status {prozess.ExitCode}: {fehler.Result}");
        return ausgabe;
    }

    /// <summary>Startet einen Dienst im Vordergrund; er endet mit dem Test.</summary>
    public static Process Starte(string datei, params string[] argumente)
    {
        ProcessStartInfo start = new(datei) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string argument in argumente)
            start.ArgumentList.Add(argument);
        Process prozess = Process.Start(start)!;
        // Both streams are read with no handler attached, so the lines are discarded, but the
        // service never blocks on a full pipe.
        prozess.BeginErrorReadLine();
        prozess.BeginOutputReadLine();
        return prozess;
    }

    /// <summary>Ein freier Port auf 127.0.0.1.</summary>
    public static int FreierPort()
    {
        using TcpListener lauscher = new(IPAddress.Loopback, 0);
        // Port 0 lets the system choose. The listener is disposed on return, so another process
        // can take the port before the caller binds it.
        lauscher.Start();
        return ((IPEndPoint)lauscher.LocalEndpoint).Port;
    }

    /// <summary>Wartet, bis der Port Verbindungen annimmt.</summary>
    public static void WarteAufPort(int port, Process? prozess = null)
    {
        // 200 attempts 50 ms apart give about 10 seconds, plus the time of each refused connect.
        for (int versuch = 0; versuch < 200; versuch++)
        {
            if (prozess is { HasExited: true })
                throw new InvalidOperationException($"{prozess.StartInfo.FileName} endete mit {prozess.ExitCode}.");
            try
            {
                using TcpClient client = new();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        throw new TimeoutException($"Port {port} nimmt keine Verbindungen an.");
    }

    /// <summary>Ein frischer temporärer Ordner.</summary>
    public static string TempOrdner()
    {
        string pfad = Path.Combine(Path.GetTempPath(), "wellavik-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(pfad);
        return pfad;
    }
}
