using System;
using System.IO;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Merkt sich den zuletzt verwendeten Downloadordner dieser Anwendung.
/// </summary>
public sealed class Downloadziel
{
    private readonly string _datei;

    public Downloadziel(string? ordner = null)
    {
        string verzeichnis = ordner ?? Sitzungsspeicher.StandardOrdner;
        // The directory is created here so that Merke can write without checking for it first.
        Directory.CreateDirectory(verzeichnis);
        _datei = Path.Combine(verzeichnis, "downloadordner.txt");
    }

    /// <summary>
    ///     Liefert den gemerkten Downloadordner.
    ///     Ist kein brauchbarer Ordner gemerkt, der Standardordner.
    /// </summary>
    public string Ordner()
    {
        // Read errors are ignored, and the default download folder is returned instead.
        try
        {
            string gemerkt = File.Exists(_datei) ? File.ReadAllText(_datei).Trim() : "";
            if (gemerkt.Length > 0
                && Path.IsPathFullyQualified(gemerkt)
                && Directory.Exists(gemerkt))
            {
                return gemerkt;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return LokalesDateisystem.Downloadordner();
    }

    /// <summary>
    ///     Merkt sich den gewählten Ordner als künftigen Standard.
    ///     Ein nicht vollständig qualifizierter Pfad wird nicht gemerkt.
    /// </summary>
    public void Merke(string ordner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ordner);
        // Relative paths are dropped silently, with no exception, so the file only ever holds an
        // absolute path.
        if (!Path.IsPathFullyQualified(ordner.Trim())) { return; }
        string temporaer = _datei + ".neu";
        // GetFullPath normalizes the path, so "C:\a\..\b" is stored as "C:\b".
        File.WriteAllText(temporaer, Path.GetFullPath(ordner.Trim()));
        // Writing to a side file and then moving it over the target means Ordner never reads a
        // half-written file.
        File.Move(temporaer, _datei, overwrite: true);
    }
}
