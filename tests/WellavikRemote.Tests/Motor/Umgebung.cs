namespace Wellavik.Remote.Tests.Motor;

/// <summary>Tests, die prozessweite Umgebungsvariablen ändern, laufen allein.</summary>
[CollectionDefinition("Umgebung", DisableParallelization = true)]
public sealed class UmgebungSammlung;

/// <summary>Setzt Umgebungsvariablen für die Dauer eines Tests und stellt sie danach wieder her.</summary>
internal sealed class Umgebung : IDisposable
{
    private readonly List<(string Name, string? Alt)> _alt = [];

    public Umgebung(params (string Name, string? Wert)[] werte)
    {
        foreach (var (name, wert) in werte)
        {
            _alt.Add((name, Environment.GetEnvironmentVariable(name)));
            Environment.SetEnvironmentVariable(name, wert);
        }
    }

    public void Dispose()
    {
        foreach (var (name, alt) in _alt)
            Environment.SetEnvironmentVariable(name, alt);
    }
}
