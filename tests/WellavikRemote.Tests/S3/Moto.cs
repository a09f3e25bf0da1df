using System.Collections.Concurrent;
using System.Diagnostics;
using Wellavik.Remote.S3;
using Wellavik.Remote.Tests.Hilfen;

namespace Wellavik.Remote.Tests.S3;

/// <summary>
/// Der moto_server des Images auf 127.0.0.1; flask_cors kommt aus Debians python3-flask-cors,
/// über einen Ordner, der nur darauf verweist. Eine Listenseite hält drei Schlüssel.
/// </summary>
public sealed class Moto : IDisposable
{
    private readonly Process _prozess;
    private readonly string _ordner = Programm.TempOrdner();

    /// <summary>Die Anfragen, die der Server gesehen hat, wie er sie protokolliert.</summary>
    public ConcurrentQueue<string> Anfragen { get; } = new();
    public int Port { get; } = Programm.FreierPort();

    public Moto()
    {
        // Das Programm aus pyenv, sonst das im PATH.
        string pyenv = Environment.GetEnvironmentVariable("PYENV_ROOT")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pyenv");
        string programm = (Directory.Exists(pyenv + "/versions")
            ? Directory.GetDirectories(pyenv + "/versions").Select(v => v + "/bin/moto_server").FirstOrDefault(File.Exists)
            : null) ?? "moto_server";
        Directory.CreateSymbolicLink(Path.Combine(_ordner, "flask_cors"), "/usr/lib/python3/dist-packages/flask_cors");
        ProcessStartInfo start = new(programm, ["-H", "127.0.0.1", "-p", Port.ToString()])
        {
            RedirectStandardError = true, RedirectStandardOutput = true,
            Environment = { ["PYTHONPATH"] = _ordner, ["MOTO_S3_DEFAULT_MAX_KEYS"] = "3" },
        };
        _prozess = Process.Start(start)!;
        _prozess.ErrorDataReceived += (_, e) => { if (e.Data is not null) Anfragen.Enqueue(e.Data); };
        _prozess.BeginErrorReadLine();
        _prozess.BeginOutputReadLine();
        Programm.WarteAufPort(Port, _prozess);
    }

    public S3Client Client(Action<S3Optionen>? einstellen = null)
    {
        S3Optionen optionen = new()
        {
            Endpunkt = new Uri($"http://127.0.0.1:{Port}"), Region = "us-east-1", Zugang = new S3Zugang("schluessel", "geheim"),
        };
        einstellen?.Invoke(optionen);
        return new S3Client(optionen);
    }

    public void Dispose()
    {
        _prozess.Kill(true);
        _prozess.WaitForExit();
        _prozess.Dispose();
        Directory.Delete(_ordner, true);
    }
}
